/*
 * Loads a template configuration file, which may be XML or plain text, and shows its language,
 * time-zone and tone values in three combo boxes whose choices come from a local system config;
 * the user's choices are then written back. Each combo box index maps directly to the ItemList of
 * the ConfigNode cached for that box, so reading (PrepareParameters) and writing
 * (ApplyConfig2File) both depend on those nodes being filled first. Choosing a file first runs
 * PrepareParameters on the chosen file, then copies it into the config directory as the working
 * template. Apply writes the working template and copies it back over the chosen file. Next writes
 * it and moves on, while Finish applies the same settings to every .cfg file under the current
 * model's subdirectory. mIsXml and mIsNewPlatform are set while the template is read, and they
 * steer which writer and which keys every later write uses.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Media;
using System.ComponentModel;
using System.Windows.Threading;
using SolmeRo.Config;
using SolmeRo.BGWorkerWindow;

namespace SolmeRo
{
    public partial class ConfigTemplateEdit : Page
    {

        /// <summary>
        /// Folder under the process's current directory, used only as the open dialog's starting
        /// folder when it exists.
        /// </summary>
        private string TMP_DIR = Environment.CurrentDirectory + "\\templates";
        /// <summary>
        /// Model name compared with mModel; for this model the language is read and written as the
        /// item's StringInPhone text instead of its numeric IdInPhone.
        /// </summary>
        private const string SP_MODEL = "X3";
        /// <summary>
        /// Key whose presence in the template switches the time-zone list from "Common/TimeZone" to
        /// "Common/NewTimeZone".
        /// </summary>
        private const string STR_LOCATION = "Location";

        #region Private Element

        /// <summary>
        /// Nodes cached from the local config; their ItemList order is the combo box order, so a
        /// SelectedIndex is used directly as an ItemList index.
        /// </summary>
        private ConfigNode mLangItem = null;
        private ConfigNode mToneItem = null;
        private ConfigNode mTimeZoneItem = null;

        /// <summary>
        /// Local system config, read in OnLoaded; it supplies the model list, the option lists and
        /// the dial plan entry path.
        /// </summary>
        private CfgXmlUtils mLocalCfg = null;
        private ConfigPage mWindow = null;
        private AdvanceCfg mAdvanceCfg = null;
        /// <summary>
        /// Selected model name, used both as a node path prefix ("&lt;model&gt;/Language") and as
        /// the subdirectory holding per-device files; null until a model is chosen.
        /// </summary>
        private String mModel = null;
        private bool mGoBackEnable = true;

        /// <summary>
        /// Set by PrepareParameters from the template's extension; selects the XML or the text
        /// writer in ApplyConfig2File and in the worker.
        /// </summary>
        private bool mIsXml = false;

        /// <summary>
        /// Reset to false at each PrepareParameters call and set true only for a text template the
        /// text reader reports as new platform; it then switches language and tone to fixed keys.
        /// </summary>
        private bool mIsNewPlatform = false; // Whether is the new hardware platform

        #endregion

        #region Construct & Load

        /// <summary>
        /// Keeps the owning page, which supplies the model, the paths, the template path and the
        /// navigation frame.
        /// </summary>
        public ConfigTemplateEdit(ConfigPage configWind)
        {
            mWindow = configWind;
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Next stays off until a template has been read; Advance is on only if a path is
            // already present.
            NextBtn.IsEnabled = false;
            AdvanceBtn.IsEnabled = FilePathTBox.Text.Length > 0;
            PrevBtn.IsEnabled = GoBackEnable;

            try
            {
                // Prepare cfg parameters
                mLocalCfg = new CfgXmlUtils(mWindow.SysConfigPath);
            }
            catch (Exception ex)
            {
                // Returns before any list is filled, leaving every combo box empty.
                UMessageBox.show(ex.Message);
                return;
            }

            // Models are filled before PrepareParameters because the language list path depends on
            // the chosen model.
            FillModels();

            PrepareParameters();
        }

        #endregion
        
        #region Private Methods

        /// <summary>
        /// Models
        /// </summary>
        private void FillModels()
        {
            // The "Model" node's items become the choices; a model chosen earlier is restored by
            // its text after the list is rebuilt.
            ConfigNode node = mLocalCfg.GetXmlNode("Model");
            FillComboBox(ModelCBox, node);

            if (mModel != null) ModelCBox.Text = mModel;
        }

        /// <summary>
        /// Language in XML config file
        /// </summary>
        private void FillLanguage()
        {
            // The language list is per model; with mModel null the concatenation gives the path
            // "/Language".
            mLangItem = mLocalCfg.GetXmlNode(mModel + "/Language");
            FillComboBox(LangCBox, mLangItem);
        }

        /// <summary>
        /// Time Zone
        /// </summary>
        /// <param name="nodePath">Node path in local config file</param>
        private void FillTimeZone(string nodePath)
        {
            // nodePath is "TimeZone" or "NewTimeZone", as chosen in PrepareParameters from the
            // template content.
            mTimeZoneItem = mLocalCfg.GetXmlNode("Common/" + nodePath);
            FillComboBox(TimeZoneCBox, mTimeZoneItem);
        }

        /// <summary>
        /// Standard Tone
        /// </summary>
        private void FillStandardTone()
        {
            mToneItem = mLocalCfg.GetXmlNode("Common/Tone");
            FillComboBox(ToneCBox, mToneItem);
        }

        /// <summary>
        /// Rebuilds the box from scratch with one entry per item showing its Description, so entry
        /// i matches node.ItemList[i]; a null node or null list leaves the box empty.
        /// </summary>
        private void FillComboBox(ComboBox cBox, ConfigNode node)
        {
            cBox.Items.Clear();
            if (node != null && node.ItemList != null)
            {
                foreach (ConfigItem item in node.ItemList)
                {
                    ComboBoxItem comboxItem = new ComboBoxItem();
                    comboxItem.Content = item.Description;
                    cBox.Items.Add(comboxItem);
                }
            }
        }

        /// <summary>
        /// Clear all the combo box's items
        /// </summary>
        /// <param name="cBox"></param>
        private void ClearComboBox(ComboBox cBox)
        {
            // Selection is reset before clearing so no stale index survives the emptied list.
            cBox.SelectedIndex = -1;
            if (cBox.Items != null)
                cBox.Items.Clear();
        }

        /// <summary>
        /// Select the node value in the conbo box
        /// </summary>
        private void SelectComboBox(ComboBox cBox, ConfigNode node, String val)
        {
            // Compares the stored template value with each item's phone-side form and selects the
            // first match; no match leaves the current selection unchanged. Example: template
            // value "3" selects the item whose IdInPhone is 3.
            for (int i = 0; i < node.ItemList.Count; i++)
            {
                string tmp = null;
                //Work Around for Socket Phone
                //because the "backlight" has no value, it is so wried
                if (mModel.Equals(SP_MODEL) && node.Name.Equals("Language"))
                {
                    // Language for this model is compared by its StringInPhone text; every other
                    // node uses IdInPhone.
                    tmp = node.ItemList[i].StringInPhone;
                }
                else
                {
                    if(mIsNewPlatform && node.Name.Equals("Language"))
                    {
                        tmp = node.ItemList[i].StringInPhone;
                    }
                    else
                    {
                            // Outside the two language cases the numeric id is compared as a
                            // string, so "03" would not match id 3.
                            tmp = node.ItemList[i].IdInPhone.ToString();
                    }
                }

                // String equality is ordinal and case-sensitive; a null val matches only an item
                // whose StringInPhone is null.
                if (val == tmp)
                {
                    cBox.SelectedIndex = i;
                    return;
                }
            }
        }

        #endregion

        #region Methods

        // Get/Set method
        public bool GoBackEnable
        {
            get { return mGoBackEnable; }
            set
            {
                // Stored as well as applied so that OnLoaded can reapply it to PrepareParameters'
                // PrevBtn when the page loads.
                mGoBackEnable = value;
                PrevBtn.IsEnabled = value;
            }
        }

        /// <summary>
        /// Apply base parameters settings 
        /// to the specified file
        /// </summary>
        private void ApplyConfig2File(String file)
        {
            //system config file
            mWindow.Model = mModel;

            // Only the writer matching mIsXml is created, so each later branch must test mIsXml
            // the same way to avoid using the null one. Each setting is written only when its list
            // is loaded and a selection exists; SelectedIndex -1 skips it.
            CfgXmlUtils cfgUtils = null;
            CfgTxtUtils cfgUtilsTxt = null;
            if (mIsXml)
                cfgUtils = new CfgXmlUtils(file);
            else
                cfgUtilsTxt = new CfgTxtUtils(file);

            ConfigItem selectedItem;

            // Language
            if (mLangItem != null && mLangItem.ItemList != null && LangCBox.SelectedIndex != -1)
            {
                selectedItem = mLangItem.ItemList[LangCBox.SelectedIndex];
                // Writes the same representation SelectComboBox reads: StringInPhone for this
                // model, IdInPhone otherwise.
                if (mModel.Equals(SP_MODEL))
                {
                    if (mIsXml)
                        cfgUtils.ModifyNodeValue(mLangItem.NameInConfig, selectedItem.StringInPhone);
                    else
                        cfgUtilsTxt.modifyLine(cfgUtilsTxt.parseValue(mLangItem.NameInConfig), selectedItem.StringInPhone);
                }
                else
                {
                    if (mIsXml)
                        cfgUtils.ModifyNodeValue(mLangItem.NameInConfig, selectedItem.IdInPhone.ToString());
                    else
                    {
                        // Old-platform text templates store the id under the node's key;
                        // new-platform ones store the text under the fixed key "Default Language "
                        // (trailing space included), which is the key PrepareParameters reads.
                        if (!mIsNewPlatform)
                            cfgUtilsTxt.modifyLine(cfgUtilsTxt.parseValue(mLangItem.NameInConfig), selectedItem.IdInPhone.ToString());
                        else
                            cfgUtilsTxt.modifyLine(cfgUtilsTxt.parseValue("Default Language "), selectedItem.StringInPhone);
                    }
                }
            }
            //Time Zone
            if (mTimeZoneItem != null && mTimeZoneItem.ItemList != null && TimeZoneCBox.SelectedIndex != -1)
            {
                // Time zone is always written as IdInPhone under the node's key, on both
                // platforms.
                selectedItem = mTimeZoneItem.ItemList[TimeZoneCBox.SelectedIndex];
                if (mIsXml)
                    cfgUtils.ModifyNodeValue(mTimeZoneItem.NameInConfig, selectedItem.IdInPhone.ToString());
                else
                    cfgUtilsTxt.modifyLine(cfgUtilsTxt.parseValue(mTimeZoneItem.NameInConfig), selectedItem.IdInPhone.ToString());
            }

            // Tone
            if (mToneItem != null && mToneItem.ItemList != null && ToneCBox.SelectedIndex != -1)
            {
                selectedItem = mToneItem.ItemList[ToneCBox.SelectedIndex];
                if (mIsXml)
                    cfgUtils.ModifyNodeValue(mToneItem.NameInConfig, selectedItem.IdInPhone.ToString());
                else
                {
                    // New-platform text templates use the fixed key "Select Your Tone", matching
                    // the key used when reading.
                    if (!mIsNewPlatform)
                        cfgUtilsTxt.modifyLine(cfgUtilsTxt.parseValue(mToneItem.NameInConfig), selectedItem.IdInPhone.ToString());
                    else
                        cfgUtilsTxt.modifyLine(cfgUtilsTxt.parseValue("Select Your Tone"), selectedItem.IdInPhone.ToString());
                }
            }

            // All changes are saved once at the end: XML through FormatAndSave, text by writing to
            // the same path.
            if (mIsXml)
                cfgUtils.FormatAndSave();
            else
                cfgUtilsTxt.save(file);
        }

        #endregion

        #region IEvent Handler

        /// <summary>
        /// Event Handling
        /// Get the config file to read
        /// </summary>
        private void FileBrowse(Object sender, RoutedEventArgs e)
        {
            // Opens a single-file picker limited to .xml and .txt templates.
            Microsoft.Win32.OpenFileDialog op = new Microsoft.Win32.OpenFileDialog();
            op.Multiselect = false;
            if (Directory.Exists(TMP_DIR))
                op.InitialDirectory = TMP_DIR;
            op.Filter = Lang.GetDynamicString("strTemplateFile") + "|*.xml;*.txt";
            // ShowDialog returns a nullable bool whose Value is true only when the user confirms.
            if (op.ShowDialog().Value)
            {
                // Setting Text raises FilePathChanged synchronously, which points TemplateFilePath
                // at the chosen file and runs PrepareParameters on it before the copy below.
                FilePathTBox.Text = op.FileName;
                // Action buttons come on only when a model is chosen and the logged-in user may
                // provision.
                if (mModel != null && mModel.Length != 0
                    && mWindow.MainWind.LoginUser.AllowProvision)
                {
                    AdvanceBtn.IsEnabled = true;
                    NextBtn.IsEnabled = true;
                }

                //Copy the file to config home directory
                try
                {
                    if (!Directory.Exists(mWindow.DirConfigFiles))
                        Directory.CreateDirectory(mWindow.DirConfigFiles);

                    // The extension is lowercased, so the copy is Template.xml or Template.txt and
                    // PrepareParameters' ".xml" test matches it.
                    String ext = Path.GetExtension(op.FileName).ToLower();
                    String destFile = mWindow.DirConfigFiles + "/Template" + ext;

                    // Overwrite is allowed so each browse replaces the previous copy; from here on
                    // the copy is the working template for Apply, Next and the advanced editor.
                    File.Copy(FilePathTBox.Text, destFile, true);
                    mWindow.TemplateFilePath = destFile;
                }
                catch (Exception ex)
                {
                    // If copying fails, TemplateFilePath keeps the chosen file's path set by
                    // FilePathChanged.
                    UMessageBox.show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Prepare the model configs to match up with the file
        /// </summary>
        private void PrepareParameters()
        {
            // Fill UI
            //fill all initial settings
            FillLanguage();
            // Language and tone lists are refilled on every call; the time-zone list waits until
            // the template is opened because its source depends on the template content.
            FillStandardTone();

            // Without a template only the lists are filled, and the time-zone box keeps its
            // previous content.
            if (mWindow.TemplateFilePath == null || mWindow.TemplateFilePath.Length == 0)
                return;

            // Prepare According the existed file

            string timeZoneProp = "TimeZone";
            // Set again below when this template is a new-platform text file.
            mIsNewPlatform = false;
            //check the config selected ,xml or txt--
            CfgXmlUtils cfgUtils = null;
            CfgTxtUtils cfgUtilsTxt = null;
            // The extension alone decides the format: ".xml" in any case is parsed as XML, and
            // anything else as text.
            if (Path.GetExtension(mWindow.TemplateFilePath).ToLower().Equals(".xml"))
            {
                mIsXml = true;
                try
                {
                    cfgUtils = new CfgXmlUtils(mWindow.TemplateFilePath);
                }
                catch (Exception e)
                {
                    // Clearing the path re-raises FilePathChanged, which disables the buttons and
                    // re-enters this method, where the empty path returns early.
                    FilePathTBox.Text = "";
                    UMessageBox.show(Lang.GetDynamicString("strWarning"), e.Message, Lang.GetDynamicString("strOk"));
                    return;
                }
                // A template containing the Location key gets the NewTimeZone list; for text
                // templates only a position greater than zero counts.
                if (cfgUtils.existXmlNode(STR_LOCATION)) timeZoneProp = "NewTimeZone";
            }
            else
            {
                mIsXml = false;
                cfgUtilsTxt = new CfgTxtUtils(mWindow.TemplateFilePath);
                if (cfgUtilsTxt.getPosition(STR_LOCATION) > 0) timeZoneProp = "NewTimeZone";
            }
            FillTimeZone(timeZoneProp);
            // Values are preselected only once a model is chosen, because the language list comes
            // from the model's node.
            if (mModel != null)
            {
                // Pre-load parameters
                string value = null;
                ConfigNode tmpNode = null;

                // The language block must run before the tone block: for text templates it decides
                // mIsNewPlatform, which the tone read and every later write depend on. If the
                // language list is not loaded, the flag stays false.
                if (mLangItem != null && mLangItem.ItemList != null)
                {
                    if (mIsXml)
                    {
                        tmpNode = cfgUtils.GetXmlNode(mLangItem.NameInConfig);
                        value = (tmpNode == null ? null : tmpNode.Value);
                    }
                    else
                    {
                        //Check is new 
                        if (!cfgUtilsTxt.IsNewPlatform("NET_CONFIG_MODULE")) //un-new
                            value = cfgUtilsTxt.getValue(cfgUtilsTxt.parseValue(mLangItem.NameInConfig));
                        else
                        {//new
                            // New-platform text templates keep the language under a fixed key
                            // instead of the node's key.
                            value = cfgUtilsTxt.getValue("Default Language ");
                            mIsNewPlatform = true;
                        }
                    }
                    //Select Language
                    SelectComboBox(LangCBox, mLangItem, value);
                }

                // The time-zone key is the same for both platforms.
                if (mTimeZoneItem != null && mTimeZoneItem.ItemList != null)
                {
                    if (mIsXml)
                    {
                        tmpNode = cfgUtils.GetXmlNode(mTimeZoneItem.NameInConfig);
                        value = (tmpNode == null ? null : tmpNode.Value);
                    }
                    else value = cfgUtilsTxt.getValue(cfgUtilsTxt.parseValue(mTimeZoneItem.NameInConfig));
                   
                    //Select Time Zone
                    SelectComboBox(TimeZoneCBox, mTimeZoneItem, value);
                }

                // Reads the tone from the key chosen by mIsNewPlatform, as set in the language
                // block above.
                if (mToneItem != null && mToneItem.ItemList != null)
                {
                    if (mIsXml)
                    {
                        tmpNode = cfgUtils.GetXmlNode(mToneItem.NameInConfig);
                        value = (tmpNode == null ? null : tmpNode.Value);
                    }
                    else
                    {
                        if (!mIsNewPlatform)
                            value = cfgUtilsTxt.getValue(cfgUtilsTxt.parseValue(mToneItem.NameInConfig));
                        else
                            value = cfgUtilsTxt.getValue("Select Your Tone");
                    }
                    //Select Standard Tone
                    SelectComboBox(ToneCBox, mToneItem, value);
                }

                // Next becomes usable once the template values have been preselected.
                if (FilePathTBox.Text.Length > 0)
                    NextBtn.IsEnabled = true;

                // The XML template is re-saved in formatted form even though nothing was changed
                // here.
                if (mIsXml)
                    cfgUtils.FormatAndSave();
            }
        }

        /// <summary>
        /// Event Handling
        /// </summary>
        private void FilePathChanged(Object sender, TextChangedEventArgs e)
        {
            // An empty path switches off all four action buttons; a path turns them on only with a
            // model and provisioning rights.
            if (FilePathTBox.Text.Length == 0)
            {
                SetFunBtnStatus(false);
            }
            else
            {

                if (mModel != null && mModel.Length != 0
                    && mWindow.MainWind.LoginUser.AllowProvision)
                {
                    // Enable buttons
                    SetFunBtnStatus(true);
                }
            }

            // The text box always drives TemplateFilePath, including the empty string, and the
            // template is then re-read.
            mWindow.TemplateFilePath = FilePathTBox.Text;
            PrepareParameters();
        }

        /// <summary>
        /// Switches the four action buttons on or off together.
        /// </summary>
        private void SetFunBtnStatus(bool enable)
        {
            NextBtn.IsEnabled = enable;
            AdvanceBtn.IsEnabled = enable;
            ApplyBtn.IsEnabled = enable;
            FinishBtn.IsEnabled = enable;
        }

        /// <summary>
        /// Event Handling
        /// </summary>
        private void ModelChanged(Object sender, SelectionChangedEventArgs e)
        {
            // Reads the model from the box text; re-selecting the current model does nothing.
            string selected = ModelCBox.Text;
            if (selected.Equals(mModel)) return;

            //Select another phone model, just stop other env related operating
            mModel = selected;

            // Buttons go off and come back only with a model, a path and provisioning rights, and
            // that case also resets the page.
            NextBtn.IsEnabled = false;
            AdvanceBtn.IsEnabled = false;
            if (mModel != null && mModel.Length != 0 && FilePathTBox.Text.Length > 0
                && mWindow.MainWind.LoginUser.AllowProvision)
            {
                NextBtn.IsEnabled = true;
                AdvanceBtn.IsEnabled = true;

                //Clear All
                FilePathTBox.Text = null;
                // Emptying the path above has already raised FilePathChanged, which disabled these
                // buttons again, cleared TemplateFilePath and refilled language and tone for the
                // new model; these lines then empty those boxes.
                ClearComboBox(LangCBox);
                ClearComboBox(TimeZoneCBox);
                ClearComboBox(ToneCBox);
                // The cached nodes' item lists are emptied too, so the old index mapping cannot be
                // applied to new selections.
                if (mLangItem != null && mLangItem.ItemList != null)
                    mLangItem.ItemList.Clear();
                if (mTimeZoneItem != null && mTimeZoneItem.ItemList != null)
                    mTimeZoneItem.ItemList.Clear();
                if (mToneItem != null && mToneItem.ItemList != null)
                    mToneItem.ItemList.Clear();
            }
        }

        /// <summary>
        /// Adapter for events carrying plain EventArgs; ModelChanged ignores its arguments.
        /// </summary>
        private void ModelChange(Object sender, EventArgs e)
        {
            ModelChanged(null, null);
        }

        /// <summary>
        /// Show Advanced Settings 
        /// </summary>
        private void ShowAdvanceEditor(Object sender, RoutedEventArgs e)
        {
            // The previous advanced settings are emptied and replaced. The new instance stays in
            // mAdvanceCfg, so Finish's worker applies whatever the modal dialog left in its lists.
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
            ProvisionAdvancePage advanceDialog = new ProvisionAdvancePage(mAdvanceCfg);
            advanceDialog.ShowDialog();
        }

        /// <summary>
        /// Apply configs into Template file
        /// </summary>
        private void Apply(Object sender, RoutedEventArgs e)
        {
            //Popup the tips window
            if (!UMessageBox.show(Lang.GetDynamicString("strTips"),
                Lang.GetDynamicString("strSave2Template"),
                Lang.GetDynamicString("strYes"),
                Lang.GetDynamicString("strNo"),
                false))
            {
                // If the user declines, nothing is written. Otherwise the settings go into the
                // working template, and the template is then copied over the file shown in the
                // path box.
                return;
            }

            //apply base config to file
            ApplyConfig2File(mWindow.TemplateFilePath);

            // copy the template file back to the selected file
            File.Copy(mWindow.TemplateFilePath, FilePathTBox.Text, true);
        }

        /// <summary>
        /// Apply configs 
        /// Exit the configs
        /// </summary>
        private void Finish(Object sender, RoutedEventArgs e)
        {
            //create a background worker
            System.ComponentModel.BackgroundWorker worker = new BackgroundWorker();
            // The result of BGWorker.show picks the error or the completion message; the worker is
            // disposed either way.
            worker.DoWork += new DoWorkEventHandler(WorkerDoWork);
            if (!BGWorker.show(Lang.GetDynamicString("strProcessing"), string.Empty, worker))
            {
                worker.Dispose();
                UMessageBox.show(Lang.GetDynamicString("strTips"),
                    Lang.GetDynamicString("strMsgError"), Lang.GetDynamicString("strOk"));
            }
            else
            {
                worker.Dispose();
                UMessageBox.show(Lang.GetDynamicString("strComplete") + "!");
            } 
        }

        private void Previous(Object sender, RoutedEventArgs e)
        {
            // Returns to the previous page without writing anything.
            mWindow.ConfigFrame.NavigationService.GoBack();
        }

        /// <summary>
        /// Writes the basic settings into the working template first. GoForward throws when there
        /// is no forward entry, and the catch then creates a new ConfigAccountEdit page instead.
        /// </summary>
        private void Next(Object sender, RoutedEventArgs e)
        {
            // Apply basic configs
            ApplyConfig2File(mWindow.TemplateFilePath);

            try
            {
                //Jump to the batch edit pave
                mWindow.ConfigFrame.NavigationService.GoForward();
            }
            catch
            {
                //Jump to the batch edit pave
                mWindow.ConfigFrame.NavigationService.Navigate(new ConfigAccountEdit(mWindow));
            }
        }

        #endregion

        #region Thread
         /// <summary>
        /// Apply settings into configuration file of each 
        /// selected devices dynamically 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Runs off the UI thread: it lists the .cfg files in the model's subdirectory and, for
            // each file, checks for cancellation, reports progress, queues the writes on the UI
            // dispatcher and pauses.
            BackgroundWorker worker = sender as BackgroundWorker;

            // A double avoids integer division; progress is reported before the increment, so 4
            // files report 0, 25, 50 and 75.
            double count = 0.0;

            // parse all the cfg files within the model subdirectory
            string[] files = Directory.GetFiles(mWindow.DirConfigFiles + "/" + mModel, "*.cfg");

            // Writes go through Dispatcher.BeginInvoke because ApplyConfig2File reads combo box
            // selections owned by the UI thread; BeginInvoke does not wait, so the loop can end
            // before the writes run.
            foreach (String file in files)
            {
                if (worker.CancellationPending)
                {
                    // Cancellation is checked before each file; writes already queued still run.
                    e.Cancel = true;
                    break;
                }

                //Report the progress
                worker.ReportProgress((int)(count / files.Length * 100),
                                        file); //report the file path as a message

                //dispatcher 
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    //Apply Basic Paramters
                    ApplyConfig2File(file);

                    //Apply Account Info
                    if (mAdvanceCfg != null && !mIsXml)
                    {
                        // Text files get account and dial plan settings after ApplyConfig2File has
                        // already saved the basic ones.
                        CfgTxtUtils cfgUtilsTxt = new CfgTxtUtils(file);
                        mAdvanceCfg.ApplyAccountCfgFile(mAdvanceCfg.CommCfgItemList, cfgUtilsTxt, file);
                        mAdvanceCfg.ApplyDialPlanCfgFile(mAdvanceCfg.DialPlanCfgItemList, cfgUtilsTxt, file);
                    }
                    else if (mAdvanceCfg != null)
                    {
                        // XML files get the common advanced settings, then dial plan entries under
                        // the path named by the local config's DialPlanListEntry node; without
                        // that node the dial plan is skipped.
                        CfgXmlUtils cfgUtils = new CfgXmlUtils(file);
                        if (cfgUtils != null)
                        {
                            //Apply Advanced Common Configs
                            mAdvanceCfg.ApplyCommCfg2File(mAdvanceCfg.CommCfgItemList, cfgUtils);
                        }

                        //Apply DialPlan Configs
                        ConfigNode node = mLocalCfg.GetXmlNode("Common/DialPlan/DialPlanListEntry");
                        if (node != null)
                        {
                            String entryPath = node.NameInConfig;
                            mAdvanceCfg.ApplyDialPlanCfg2File(mAdvanceCfg.DialPlanModify,
                                mAdvanceCfg.DialPlanCfgItemList, entryPath, cfgUtils);
                        }
                    }

                }));

                count++;

                // Pause between files.
                Thread.Sleep(250);
            }
        }

        #endregion
    }
}
