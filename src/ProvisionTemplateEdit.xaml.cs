/*
 * Lets the user pick a template file and set its language, time zone and tone from option lists in
 * the system configuration. It then writes those choices into each device's config file and
 * uploads it. The picked file is copied into the config directory as "Template" plus its
 * extension. PrepareParameters fills the three combo boxes and preselects them from the template,
 * and it sets mIsXml from the extension. ApplyConfig2File writes the selected values into any
 * given file, using XML or text helpers according to mIsXml. Finish runs a background loop over
 * the accounts. For each device whose per-MAC .cfg file exists, it queues the apply, the optional
 * advanced settings and the upload onto the UI thread. Missing files are collected for a message,
 * and handled accounts are removed from the shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolmeRo.Config;
using System.ComponentModel;
using System.IO;
using System.Data.Sql;
using SolmeRo.DB;

using System.Windows.Threading;
using System.Threading;

namespace SolmeRo
{
    /// <summary>
    /// Interaction logic for ProvisionTemplateEdit.xaml
    /// </summary>
    public partial class ProvisionTemplateEdit : Page
    {
        /// <summary>
        /// System configuration loaded in the constructor, and the source of the option lists for
        /// each combo box.
        /// </summary>
        private CfgXmlUtils mLocalCfg = null;
        private AdvanceCfg mAdvanceCfg = null;
        /// <summary>
        /// Option nodes for the three combo boxes; FillComboBox adds items in list order, so combo
        /// index i maps to ItemList[i].
        /// </summary>
        private ConfigNode mLangItem = null;
        private ConfigNode mTimeZoneItem = null;
        private ConfigNode mToneItem = null;
        private ConfigWindow mWindow = null;
        /// <summary>
        /// Collects the paths of per-device config files that were not found; null or empty means
        /// every file was present.
        /// </summary>
        private string mMessage = null;

        private string mSystemCfgPath = null;
        /// <summary>
        /// Used only as the starting folder of the file dialog.
        /// </summary>
        private string mDirTemplate = Environment.CurrentDirectory + "\\templates";
        private string mDirConfigFiles = null;

        /// <summary>
        /// Accounts whose config file existed and whose work was queued in the last Finish run.
        /// </summary>
        private List<Account> mFinishedList = null;
        private List<Account> mAccountList = null;
        /// <summary>
        /// Set by PrepareParameters from the template extension; it picks the XML or text helper
        /// when files are written and which advanced-settings calls the worker makes.
        /// </summary>
        private bool mIsXml = false;
        
        public ProvisionTemplateEdit(ConfigWindow wind)
        {
            InitializeComponent();

            // These buttons stay disabled until a template has been chosen.
            BtnNaviNext.IsEnabled = false;
            BtnAdvance.IsEnabled = false;

            mWindow = wind;

            mDirConfigFiles = wind.DirConfigFiles;
            mSystemCfgPath = wind.SysConfigPath;
            mAccountList = wind.AccountList;
            try
            {
                mLocalCfg = new CfgXmlUtils(mSystemCfgPath);
            }
            catch (Exception ex)
            {
                // If the system configuration cannot be read, the error is shown and the page
                // still opens.
                UMessageBox.show( ex.Message);
            }
        }

        private void NaviNextButton_Click(object sender, RoutedEventArgs e)
        {
            // The current selections are saved into the template before moving on, so the account
            // page works from the updated file.
            ApplyConfig2File(mWindow.TemplateFilePath);
            try
            {
                mWindow.WorkSpace.NavigationService.GoForward();
            }
            catch
            {
                ProvisionAccountEdit pae = new ProvisionAccountEdit(mWindow);
                mWindow.WorkSpace.NavigationService.Navigate(pae);
            }
        }

        /// <summary>
        /// Each of the three settings writes the selected item's value under the key named by its
        /// node's NameInConfig. A setting is skipped when it has no node, no list or no selection
        /// (index -1). The file is saved once, at the end.
        /// </summary>
        private void ApplyConfig2File(string templateFilePath)
        {
            CfgXmlUtils xmlCfg = null;
            CfgTxtUtils txtCfg = null;
            if (mIsXml)
                xmlCfg = new CfgXmlUtils(templateFilePath);
            else
                txtCfg = new CfgTxtUtils(templateFilePath);

            //------Language-------------
            ConfigItem itemlang = null;

            if (mLangItem != null && mLangItem.ItemList != null && langComBox.SelectedIndex != -1)
            {
                itemlang = mLangItem.ItemList[langComBox.SelectedIndex];
                // On model X3 the language is written as the StringInPhone text. Every other case
                // writes the numeric IdInPhone, which matches the rule SelectComboBox uses when it
                // reads values back.
                if (mAccountList[0].Dev.Model.Equals("X3"))
                {

                    if (mIsXml)
                        xmlCfg.ModifyNodeValue(mLangItem.NameInConfig, itemlang.StringInPhone);
                    else
                        txtCfg.modifyLine(txtCfg.parseValue(mLangItem.NameInConfig), itemlang.StringInPhone);
                }
                else
                {
                    if (mIsXml)
                        xmlCfg.ModifyNodeValue(mLangItem.NameInConfig, itemlang.IdInPhone.ToString());
                    else
                        txtCfg.modifyLine(txtCfg.parseValue(mLangItem.NameInConfig), itemlang.IdInPhone.ToString());

                }
            }

            //---------timezone---------------
            ConfigItem itemTimeZone;
            if (mTimeZoneItem != null && mTimeZoneItem.ItemList != null && timeZoneComBox.SelectedIndex != -1)
            {
                itemTimeZone = mTimeZoneItem.ItemList[timeZoneComBox.SelectedIndex];
                if (mIsXml)
                    xmlCfg.ModifyNodeValue(mTimeZoneItem.NameInConfig, itemTimeZone.IdInPhone.ToString());
                else
                    txtCfg.modifyLine(txtCfg.parseValue(mTimeZoneItem.NameInConfig), itemTimeZone.IdInPhone.ToString());
            }
            //--------standard tone------------
            ConfigItem itemTone;
            if (mToneItem != null && mToneItem.ItemList != null && standardTone.SelectedIndex != -1)
            {
                itemTone = mToneItem.ItemList[standardTone.SelectedIndex];
                if (mIsXml)
                    xmlCfg.ModifyNodeValue(mToneItem.NameInConfig, itemTone.IdInPhone.ToString());
                else
                    txtCfg.modifyLine(txtCfg.parseValue(mToneItem.NameInConfig), itemTone.IdInPhone.ToString());
            }





            // XML is saved in place with formatting, and text is saved back to the same path.
            if (mIsXml)
                xmlCfg.FormatAndSave();
            else
                txtCfg.save(templateFilePath);
        }

        private void NaviPrevButton_Click(object sender, RoutedEventArgs e)
        {
            mWindow.WorkSpace.NavigationService.GoBack();
        }

     

        private void BtnFileBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            if (Directory.Exists(mDirTemplate))
                dlg.InitialDirectory = mDirTemplate;
            // A single localized filter entry covers both .xml and .txt files.
            dlg.Filter = Lang.GetDynamicString("strTemplateFile") + "|*" + ".xml;*" + ".txt";
            if (dlg.ShowDialog().Value)
            {
                string temp = System.IO.Path.GetExtension(dlg.FileName).ToLower();
                // For example, picking "Base.TXT" gives ".txt" and a destination of
                // mDirConfigFiles + "/Template.txt", and a later pick with the same extension
                // overwrites it.
                string fileName = mDirConfigFiles + "/Template" + temp;

                try
                {
                    // Setting Text fires TBoxFilePath_TextChanged, which points TemplateFilePath
                    // at the source file and runs PrepareParameters on it before the copy is made.
                    TBoxFilePath.Text = dlg.FileName;
                }
                catch { }

                try
                {
                    if (!Directory.Exists(mDirConfigFiles))
                    {
                        Directory.CreateDirectory(mDirConfigFiles);
                    }
                    System.IO.File.Copy(dlg.FileName, fileName, true);
                }
                catch (Exception ex)
                {
                    UMessageBox.show(ex.Message);
                    return;
                }
                // From here on, edits go to the copy; BtnTemplateApply_Click later copies it back
                // over the file named in the box.
                mWindow.TemplateFilePath = fileName;
                BtnAdvance.IsEnabled = true;
                BtnNaviNext.IsEnabled = true;
            }
        }
       
        /// <summary>
        /// Option lists are reloaded only when they are null or empty, and TextChanged empties
        /// them, so each new template reloads them. The language options depend on the first
        /// account's model, while time zone and tone come from the Common section.
        /// </summary>
        private void PrepareParameters()
        {

            this.Cursor = Cursors.Wait;
            string model = mAccountList[0].Dev.Model;
            if (mLangItem == null || mLangItem.ItemList.Count == 0)
            {
                mLangItem = mLocalCfg.GetXmlNode(model + "/Language");
                FillComboBox(langComBox, mLangItem);
            }

            if (mTimeZoneItem == null || mTimeZoneItem.ItemList.Count == 0)
            {
                mTimeZoneItem = mLocalCfg.GetXmlNode("Common/TimeZone");
                FillComboBox(timeZoneComBox, mTimeZoneItem);
            }

            if (mToneItem == null || mToneItem.ItemList.Count == 0)
            {
                mToneItem = mLocalCfg.GetXmlNode("Common/Tone");
                FillComboBox(standardTone, mToneItem);
            }

            string tmpStr = null;

            CfgXmlUtils xmlUtil = null;
            CfgTxtUtils txtUtil = null;
            // Any extension other than .xml is handled as a text template.
            if (Path.GetExtension(mWindow.TemplateFilePath).ToLower().Equals(".xml"))
            {
                mIsXml = true;
                try
                {
                    xmlUtil = new CfgXmlUtils(mWindow.TemplateFilePath);
                }
                catch(Exception ex)
                {
                    // Clearing the box re-enters TextChanged with empty text, which disables the
                    // action buttons before this call returns.
                    TBoxFilePath.Text = "";
                    this.Cursor = Cursors.Arrow;
                    UMessageBox.show(Lang.GetDynamicString("strWarning"), ex.Message, Lang.GetDynamicString("strOk"));
                    return;
                }
            }
            else
            {
                mIsXml = false;
                txtUtil = new CfgTxtUtils(mWindow.TemplateFilePath);
            }

            // If reading a value throws, that setting's combo items and option list are cleared.
            // The selection index then becomes -1, so ApplyConfig2File skips the setting, and the
            // next call reloads the list.
            try
            {
                if (mIsXml)
                    tmpStr = xmlUtil.GetXmlNode(mLangItem.NameInConfig).Value;
                else
                    tmpStr = txtUtil.getValue(txtUtil.parseValue(mLangItem.NameInConfig));

                SelectComboBox(langComBox, mLangItem, tmpStr);
            }
            catch
            {
                langComBox.Items.Clear();
                mLangItem.ItemList.Clear();
            }

            try
            {
                if (mIsXml)
                    tmpStr = xmlUtil.GetXmlNode(mTimeZoneItem.NameInConfig).Value;
                else
                    tmpStr = txtUtil.getValue(txtUtil.parseValue(mTimeZoneItem.NameInConfig));
                SelectComboBox(timeZoneComBox, mTimeZoneItem, tmpStr);
            }
            catch
            {
                timeZoneComBox.Items.Clear();
                mTimeZoneItem.ItemList.Clear();
            }
            try
            {
                if (mIsXml)
                    tmpStr = xmlUtil.GetXmlNode(mToneItem.NameInConfig).Value;
                else
                    tmpStr = txtUtil.getValue(txtUtil.parseValue(mToneItem.NameInConfig));
                SelectComboBox(standardTone, mToneItem, tmpStr);
            }
            catch
            {
                standardTone.Items.Clear();
                mToneItem.ItemList.Clear();
            }
            // Only an XML template is rewritten here, in formatted form; a text template is not
            // saved.
            if (mIsXml)
                xmlUtil.FormatAndSave();
            this.Cursor = Cursors.Arrow;

        }

        private void TBoxFilePath_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The window's template path always follows the box text, including when the text is
            // empty.
            mWindow.TemplateFilePath = TBoxFilePath.Text;
            if (TBoxFilePath.Text.Length > 0)
            {
                SetFunBtnStatus(true);

                if (mLangItem != null && mLangItem.ItemList != null)
                    mLangItem.ItemList.Clear();
                if (mTimeZoneItem != null && mTimeZoneItem.ItemList != null)
                    mTimeZoneItem.ItemList.Clear();
                if (mToneItem != null && mToneItem.ItemList != null)
                    mToneItem.ItemList.Clear();
            }
            else
            {
                SetFunBtnStatus(false);
            }
            // Runs whether or not the box is empty.
            PrepareParameters();
        }

        private void BtnAdvance_Click(object sender, RoutedEventArgs e)
        {
            // Any earlier advanced settings are cleared and replaced with a new object for the
            // current paths. The worker later reads the lists that the dialog fills into it.
            if (mAdvanceCfg != null)
            {
                mAdvanceCfg.CommCfgItemList.Clear();
                mAdvanceCfg.DialPlanCfgItemList.Clear();
                mAdvanceCfg = null;
            }
            mAdvanceCfg = new AdvanceCfg();
            mAdvanceCfg.TemplateFilePath = mWindow.TemplateFilePath;
            mAdvanceCfg.SysConfigPath = mWindow.SysConfigPath;
            mAdvanceCfg.DirConfigFiles = mWindow.DirConfigFiles;

            ProvisionAdvancePage pap = new ProvisionAdvancePage(mAdvanceCfg);
            pap.ShowDialog();
        }

        private void BtnTemplateApply_Click(object sender, RoutedEventArgs e)
        {
            if (!UMessageBox.show( Lang.GetDynamicString("strTips"),
                                    Lang.GetDynamicString("strSave2Template"),
                                    Lang.GetDynamicString("strYes"),
                                    Lang.GetDynamicString("strNo"), false))
            {
                return;
            }
            // change config file and copy to template path
            ApplyConfig2File(mWindow.TemplateFilePath);
            // The selections go into the working copy first, and then that copy overwrites the
            // file shown in the box.
            File.Copy(mWindow.TemplateFilePath, TBoxFilePath.Text, true);

        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            // Runs Worker_DoWork under a progress window. A false return is reported to the user
            // as an error.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += Worker_DoWork;

            // A false return is treated as a failure, and accounts are only removed after a
            // successful run.
            if (!BGWorkerWindow.BGWorker.show(Lang.GetDynamicString("strProcessing"), "", bw))
            {
                bw.Dispose();
                UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strMsgError"), Lang.GetDynamicString("strOk"));
            }
            else
            {
                bw.Dispose();
                foreach (Account item in mFinishedList)
                {
                    mWindow.AccountList.Remove(item);
                }
                if (mMessage != null)
                {
                    if (mMessage.Length > 0)
                    {
                        // If files were missing, an affirmative answer leaves the window open and
                        // goes through NaviNextButton_Click, which saves the template and opens
                        // the account edit page.
                        if (UMessageBox.show(Lang.GetDynamicString("strFileNotFound"),
                            mMessage, Lang.GetDynamicString("strOk"), Lang.GetDynamicString("strNo"), true))
                        {
                            // Null arguments are passed because NaviNextButton_Click does not use
                            // its sender or event args.
                            NaviNextButton_Click(null, null);
                            return;
                        }
                    }
                }
                mWindow.Result = true;
                mWindow.Close();
            }
        }

        /// <summary>
        /// Runs on a worker thread and reports progress as the share of accounts handled so far;
        /// with 4 accounts, the third one reports (2 / 4) * 100 = 50.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // The list is rebuilt on every run, so only accounts from this run are removed
            // afterwards.
            if (mFinishedList != null)
                mFinishedList.Clear();

            mFinishedList = new List<Account>();
            double counter = 0;

            mMessage = null;
            string modelDir = null;
            string configFileName = null;
            foreach (Account item in mAccountList)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                string configFilePath = null;
                try
                {
                    modelDir = mDirConfigFiles + "/" + item.Dev.Model;
                    if (!Directory.Exists(modelDir))
                    {
                        Directory.CreateDirectory(modelDir);
                    }
                    // Each file is expected at mDirConfigFiles/<model>/<formatted MAC>.cfg, and
                    // that path is stored on the device.
                    configFileName = DeviceUtils.MacFormat(item.Dev.Mac);
                    configFilePath = modelDir + "/" + configFileName + ".cfg";
                    item.Dev.ConfigPath = configFilePath;
                }
                catch
                {
                    // A failure while creating the folder or building the path cancels the whole
                    // run.
                    e.Cancel = true;
                    break;
                }
                worker.ReportProgress((int)((counter / mAccountList.Count) * 100), item.Dev.Mac);
                if (File.Exists(configFilePath))
                {
                    // ApplyConfig2File reads combo box selections, so it must run on the UI
                    // thread. Each loop pass has its own configFilePath, so a queued delegate
                    // keeps the path of its own device.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        ApplyConfig2File(configFilePath);
                        // Text files get account and dial plan settings through a text helper. XML
                        // files get the common settings and then dial plan entries under the path
                        // from the Common/DialPlan/DialPlanListEntry node.
                        if (mAdvanceCfg != null && !mIsXml)
                        {
                            CfgTxtUtils txtUtil = new CfgTxtUtils(configFilePath);
                            mAdvanceCfg.ApplyAccountCfgFile(mAdvanceCfg.CommCfgItemList, txtUtil, configFilePath);
                            mAdvanceCfg.ApplyDialPlanCfgFile(mAdvanceCfg.DialPlanCfgItemList, txtUtil, configFilePath);
                        }
                        else if (mAdvanceCfg != null)
                        {
                            CfgXmlUtils xmlUtil = new CfgXmlUtils(configFilePath);
                            if (xmlUtil != null)
                            {
                                mAdvanceCfg.ApplyCommCfg2File(mAdvanceCfg.CommCfgItemList, xmlUtil);
                            }
                            ConfigNode entryNode = mLocalCfg.GetXmlNode("Common/DialPlan/DialPlanListEntry");
                            if(entryNode != null)
                            {
                                string entryPath = entryNode.NameInConfig;
                                 mAdvanceCfg.ApplyDialPlanCfg2File(mAdvanceCfg.DialPlanModify, mAdvanceCfg.DialPlanCfgItemList, entryPath,xmlUtil);
                            }
                           
                        }

                        // The upload comes after every edit to the device's file has been made.
                        item.Dev.UploadConfig(configFilePath);

                    }));

                    // The account is recorded as soon as its work is queued, before the queued
                    // delegate has run.
                    mFinishedList.Add(item);
                }
                else
                {
                    // Each missing path is added on its own indented line.
                    mMessage = mMessage + "    " + configFilePath + "\n";
                }

                counter++;
                // Each account adds a 250 ms pause to the loop.
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Adds one item per option, showing its Description, in list order; a null node or list
        /// leaves the box empty.
        /// </summary>
        private void FillComboBox(ComboBox cBox, ConfigNode node)
        {
            cBox.Items.Clear(); 
            if (node != null && node.ItemList != null)
            {
                ComboBoxItem tmpItem;
                foreach (ConfigItem item in node.ItemList)
                {
                    tmpItem = new ComboBoxItem();
                    tmpItem.Content = item.Description;
                    cBox.Items.Add(tmpItem);
                }
            }
        }

        /// <summary>
        /// The four action buttons are always enabled or disabled together.
        /// </summary>
        private void SetFunBtnStatus(bool enable)
        {
            BtnNaviNext.IsEnabled = enable;
            BtnAdvance.IsEnabled = enable;
			BtnTemplateApply.IsEnabled = enable;
            BtnFinish.IsEnabled = enable;
        }

        /// <summary>
        /// Selects the first option whose phone value equals val; for example, "3" selects the
        /// option whose IdInPhone is 3. If nothing matches, the box keeps its current selection.
        /// </summary>
        private void SelectComboBox(ComboBox cBox, ConfigNode node, string val)
        {
            if (node != null && node.ItemList != null)
            {
                string tmp = null;
                for (int i = 0; i < node.ItemList.Count; i++)
                {
                    if(mAccountList[0].Dev.Model.Equals("X3") && node.Name.Equals("Language"))
                         tmp = node.ItemList[i].StringInPhone;   
                    else
                        tmp = node.ItemList[i].IdInPhone.ToString();
                    if (val.Equals(tmp))
                    {
                        cBox.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

    }
}
