/*
 * Shows the owning window's accounts in an editable grid and, when Next has no forward page,
 * generates one config file per account. It copies the template to
 * DirConfigFiles/<model>/<formatted MAC>.cfg, then writes the account fields and the WAN IP into
 * that copy. Paths and the list are captured at construction, while the account node and the WAN
 * IP key are read in the Loaded handler, so the worker relies on Loaded having run. Delete and the
 * context menu clear the values of the selected cells, not the rows.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Input;
using System.Collections.Generic;
using System.ComponentModel;
using SolmeRo.Config;
using SolmeRo.DB;
using SolmeRo.BGWorkerWindow;


namespace SolmeRo
{
    public partial class ProvisionAccountEdit : Page
    {
        #region Private Element

        /// <summary>
        /// Captured from the window at construction.
        /// </summary>
        private string mTemplateFilePath = null;
        private string mDirConfigFiles = null;
        /// <summary>
        /// The same collection the grid is bound to, so grid edits change the items the worker
        /// writes.
        /// </summary>
        private ICollection<Account> mAccountList = null;

        private ConfigWindow mWindow = null;
        private string mSystemCfgPath = null;
        private CfgXmlUtils mSysConfig = null;
        /// <summary>
        /// "Common/Account" node from the system config, which maps account fields for both
        /// writers.
        /// </summary>
        private ConfigNode mCfgItems = null;
        /// <summary>
        /// Config key of the WAN IP setting.
        /// </summary>
        private string mWanIpCfgPath = null;

        /// <summary>
        /// Set in the worker when the template extension is exactly ".xml" (case-sensitive); it is
        /// never reset to false.
        /// </summary>
        private bool mIsXml = false;

        #endregion

        #region Construct Function

        public ProvisionAccountEdit(ConfigWindow wind)
        {
            InitializeComponent();

            mWindow = wind;
            mAccountList = wind.AccountList;
            mDirConfigFiles = wind.DirConfigFiles;
            mTemplateFilePath = wind.TemplateFilePath;
            mSystemCfgPath = wind.SysConfigPath;

            _accountGrid.ItemsSource = mAccountList;
        }

        #endregion

        #region IEvent Handler

        /// <summary>
        /// 下一步 
        /// </summary>
        private void NaviNextButton_Click(object sender, RoutedEventArgs e)
        {
            //End edit and row
            _accountGrid.EndEdit(true);
            // Pending edits are committed so the worker writes the edited values.
            _accountGrid.EndEditRow(true);

            try
            {
                // Reuses the next page if one exists; otherwise InvalidOperationException leads to
                // file generation. After a successful run the window closes with Result true if
                // the user agrees.
                mWindow.WorkSpace.NavigationService.GoForward();
            }
            catch (InvalidOperationException)
            {
                //create a background worker
                System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();

                worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
                if (!BGWorker.show(Lang.GetDynamicString("strProcessing"), string.Empty, worker))
                {
                    worker.Dispose();
                    UMessageBox.show(Lang.GetDynamicString("strTips"),
                        Lang.GetDynamicString("strMsgError"), Lang.GetDynamicString("strOk"));
                    return;
                }
                worker.Dispose();
                if (UMessageBox.show(Lang.GetDynamicString("strComplete"),
                        Lang.GetDynamicString("strMsgApplyCfg"),
                        Lang.GetDynamicString("strYes"),
                        Lang.GetDynamicString("strNo"),
                        false))
                {
                    mWindow.Result = true;
                    mWindow.Close();//返回界面
                }
            }
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // Progress is reported before the increment, so 3 accounts report 0, 33 and 66.
            double count = 0.0;
            string subPath = null;
            string destFile = null;
            string mac;

            foreach (Account item in mAccountList)
            {
                //Check the background task if has been canceled
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                //Copy file and record

                try
                {
                    // One subdirectory per model, created when missing.
                    subPath = mDirConfigFiles + "/" + item.Dev.Model;
                    if (!Directory.Exists(subPath))
                    {
                        Directory.CreateDirectory(subPath);
                    }

                    // The formatted MAC becomes the file name.
                    mac = DeviceUtils.MacFormat(item.Dev.Mac);
                    destFile = subPath + "/" + mac + ".cfg";
                    // Overwrite lets a rerun replace earlier files; the device then records its
                    // own file path.
                    File.Copy(mTemplateFilePath, destFile, true);
                    item.Dev.ConfigPath = destFile;
                    if (Path.GetExtension(mTemplateFilePath).Equals(".xml")) mIsXml = true;
                }
                catch
                {
                    // Any copy failure cancels the whole run; files already written remain.
                    e.Cancel = true;
                    break;
                }
                //Report the progress
                worker.ReportProgress((int)(count / mAccountList.Count * 100),
                                        item.Dev.Mac); //report the MAC address as a message

                // Apply account info to cfg file
                if (!ApplyAccount2Config(item, destFile))
                {
                    // A failed account write cancels the run; the IP write's result is not
                    // checked.
                    e.Cancel = true;
                    break;
                }

                ApplyIp2Config(item,destFile);
                count++;

                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// XML writes account slot 0 and returns the writer's result; text writes go through
        /// AdvanceCfg under "SIP1" and always return true. Each branch saves the file after
        /// modifying it.
        /// </summary>
        private bool ApplyAccount2Config(Account item, string configFilePath)
        {
            bool ret = true;

            //configs
            if (mIsXml)
            {
                CfgXmlUtils cfgUtils = new CfgXmlUtils(configFilePath);
                ret = cfgUtils.ModifyAccountNodeValue(mCfgItems, item, 0);
                cfgUtils.FormatAndSave();
            }
            else
            {
                CfgTxtUtils cfgUtils = new CfgTxtUtils(configFilePath);
                AdvanceCfg adCfg = new AdvanceCfg();
                adCfg.modifyAccountValue(cfgUtils, mCfgItems, item, "SIP1");
                cfgUtils.save(configFilePath);
            }

            return ret;
        }

        /// <summary>
        /// Writes the account's IP under the WAN IP key and returns the writer's result.
        /// </summary>
        private bool ApplyIp2Config(Account item, string configFilePath)
        {
            bool ret = false;

            //Modify IP Address
            if (mIsXml)
            {
                CfgXmlUtils cfgUtils = new CfgXmlUtils(configFilePath);
                ret = cfgUtils.ModifyNodeValue(mWanIpCfgPath, item.Ip);
                cfgUtils.FormatAndSave();
            }
            else
            {
                CfgTxtUtils cfgUtils = new CfgTxtUtils(configFilePath);
                ret = cfgUtils.modifyLine(cfgUtils.parseValue(mWanIpCfgPath), item.Ip);
                cfgUtils.save(configFilePath);
            }

            return ret;
        }

        /// <summary>
        /// Modify the selected cell text
        /// </summary>
        private void AccountGridMenu_Click(object sender, RoutedEventArgs e)
        {
            // Compares the menu header with the localized delete text.
            MenuItem item = (MenuItem)e.OriginalSource;

            //modify the selected value
            if (item.Header.Equals(Lang.GetDynamicString("strDelete")))
            {
                clearSelectedCells();
            }
        }

        /// <summary>
        /// Clear the selected cells on the Delete key
        /// </summary>
        private void AccountGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                clearSelectedCells();
                // Marked handled so the grid does not process the Delete key further.
                e.Handled = true;
            }
        }


        /// <summary>
        /// Finishes editing first, then, for each selected cell, matches the localized column
        /// header and empties that account property; columns not listed are left unchanged.
        /// </summary>
        private void clearSelectedCells()
        {
            //End edit
            _accountGrid.EndEdit(false);
            _accountGrid.EndEditRow(true);
            _accountGrid.EndNewRow(true);

            // Only delete the cell value
            foreach (C1.WPF.DataGrid.DataGridCell cell in _accountGrid.Selection.SelectedCells)
            {
                // Null if the row's item is not an Account.
                Account item = cell.Row.DataItem as Account;
                String column = cell.Column.GetColumnText();
                if (column.Equals(Lang.GetDynamicString("strDisplayName")))
                {
                    item.DisplayName = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strSipAccount")))
                {
                    item.SipAccount = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strSipPwd")))
                {
                    item.SipPasswd = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strSipSrv")))
                {
                    item.SipServer = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strSipPort")))
                {
                    item.SipPort = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strBackUpSipSrv")))
                {
                    item.BackUpSipServer = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strBackUpSrvPort")))
                {
                    item.BackUpSipSrvPort = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strLocalDomain")))
                {
                    item.LocalDomain = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strIpAddr")))
                {
                    item.Ip = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strHotLine")))
                {
                    item.HotLineNum = string.Empty;
                }
                else if (column.Equals(Lang.GetDynamicString("strMwi")))
                {
                    item.MwiNum = string.Empty;
                }
            }
        }

        /// <summary>
        /// Prepare the parameters
        /// </summary>
        private void AccountEdit_Loaded(object sender, RoutedEventArgs e)
        {
            // Load configs
            mSysConfig = new CfgXmlUtils(mSystemCfgPath);

            // Pre-load for config
            mCfgItems = mSysConfig.GetXmlNode("Common/Account");
            // GetXmlNode's result is dereferenced directly, so the WAN_IP node must exist in the
            // system config.
            mWanIpCfgPath = mSysConfig.GetXmlNode("Common/Network/WAN_IP").NameInConfig;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle the select event
        /// </summary>
        private void _accountGrid_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            // With Ctrl held the grid's own multi-selection is kept.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                return;
            var cell = _accountGrid.GetCellFromFrameworkElement((FrameworkElement)e.OriginalSource);
            if (cell != null)
            {
                // Clicking an already selected cell keeps the current multi-cell selection.
                if (_accountGrid.Selection.SelectedCells.Contains(cell))
                {
                    return;
                }
                // Otherwise the click selects only that cell.
                _accountGrid.Selection.Clear();
                _accountGrid.Selection.Add(cell);

            }
        }

        /// <summary>
        /// Commits pending edits, then goes back without generating files.
        /// </summary>
        private void NaviPrevButton_Click(object sender, RoutedEventArgs e)
        {
            //End edit and row
            _accountGrid.EndEdit(true);
            _accountGrid.EndEditRow(true);
            _accountGrid.EndNewRow(true);

            mWindow.WorkSpace.NavigationService.GoBack();
        }

        #endregion
    }
}
