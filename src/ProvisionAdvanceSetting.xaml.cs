/*
 * Runs the advanced provisioning window, which edits network, dial plan, account and DSS key
 * settings in a single template file that is either XML or plain text. Page_Loaded picks the
 * backend from the template's extension, and the section Loaded handlers depend on it having run.
 * Each handler looks up its settings' key names in the system configuration, reads their current
 * values from the template into the controls, and keeps the key names in fields. Applying turns
 * the checked sections into entries on the shared AdvanceCfg lists and hands them to the chosen
 * backend, while DSS keys are rewritten directly. The Apply button's enabled state doubles as the
 * unsaved-changes flag that Back and closing check.
 */
using C1.WPF.DataGrid;
using SolmeRo.Config;
using SolmeRo.DssKey;
using SolmeRo.tools;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace SolmeRo
{
    /// <summary>
    /// ProvisionAdvanceSetting.xaml 的交互逻辑
    /// </summary>
    public partial class ProvisionAdvancePage : MetroWindow
    {
        /// <summary>
        /// Reads the system configuration, which maps logical paths such as
        /// "Common/Network/WAN_Mode" to nodes whose NameInConfig is the key used inside the
        /// template.
        /// </summary>
        private CfgXmlUtils mSysXml = null;
        /// <summary>
        /// Template backend for any extension other than .txt; reads and writes branch on mIsXml to
        /// choose between this and cfgTxtUtils.
        /// </summary>
        private CfgXmlUtils cfgXmlUtils = null;
        /// <summary>
        /// Template backend for .txt files, also used to detect the new platform layout.
        /// </summary>
        private CfgTxtUtils cfgTxtUtils = null;
        /// <summary>
        /// Template key names recorded by Network_Loaded and written back by NetworkApply; each
        /// stays null when its system configuration node is absent.
        /// </summary>
        private String mPathNetMode = null;
        private String mPathSubMask = null;
        private String mPathDefGw = null;
        private String mPathPriDns = null;
        private String mPathSecDns = null;
        private String mPathEnDhcp = null;
        private String mPathLanBridge = null;
        private String mPathLanNAT = null;

        /// <summary>
        /// Dial plan layout names from the system configuration, read by DialPlan_Loaded and
        /// stamped onto every kept rule in DialPlanApply.
        /// </summary>
        private String mPathDialPlanList = null;
        private String mDialPlanList = null;
        private String mPathDialPlanListEntry = null;
        private String mDialPlanListEntry = null;
        private String mID = null;
        private String mRule = null;
        private String mPathDialPlanParent = null;

        /// <summary>
        /// Account and PIN key paths filled by AccountSetting_Loaded and used as the targets in
        /// AccountApply.
        /// </summary>
        private String mPathMMIAccountID = null;
        private String mPathMMIAccountName = null;
        private String mPathMMIAccountPwd = null;
        private String mPathMMIAccountLevel = null;
        private String mPathPhoneMenuPin = null;
        private String mPathPhoneLockPin = null;

        /// <summary>
        /// Default view over the dial plan list, refreshed after deletions so the grid redraws.
        /// </summary>
        private ICollectionView view = null;

        public AdvanceCfg mAdvanceCfg = null;

        /// <summary>
        /// DSS keys padded by DssKeyLoaded to a whole number of pages, so ShowFunKeyPage can index
        /// any page without running past the end.
        /// </summary>
        private List<FunctionKey> funKeyList = null;
        /// <summary>
        /// Pages are 1-based; AddPage only grows totalPage below MAX_PAGE_COUNT and DeletePage only
        /// shrinks it above MIN_PAGE_COUNT.
        /// </summary>
        private int totalPage = 0;
        private int currentPage = 1;
        /// <summary>
        /// mIsXml selects the template backend; mIsNewPlatform is set only for text templates and
        /// switches to 12 keys per page and a different DSS key section.
        /// </summary>
        private bool mIsXml = false;
        private bool mIsNewPlatform = false;
        private readonly int MAX_PAGE_COUNT = 10;
        private readonly int MIN_PAGE_COUNT = 2;
        /// <summary>
        /// Keys shown per page: 10, or 12 on the new platform as set in Page_Loaded.
        /// </summary>
        private int perPage = 10;

        /// <summary>
        /// With no configuration the window is closed at once; otherwise the handlers read paths
        /// and lists from the stored advCfg.
        /// </summary>
        public ProvisionAdvancePage(AdvanceCfg advCfg)
        {
            InitializeComponent();
            if (advCfg == null)
            {
                Close();
            }
            else
            {
                mAdvanceCfg = advCfg;
            }
        }

        /// <summary>
        /// Picks the template backend by extension: ".txt" in any letter case uses the text reader,
        /// anything else is parsed as XML. On text templates the new-platform check widens pages to
        /// 12 keys and hides the add and delete page buttons, so the page count is fixed there.
        /// Load errors are shown in a message box rather than thrown.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                mSysXml = new CfgXmlUtils(mAdvanceCfg.SysConfigPath);

                if (System.IO.Path.GetExtension(mAdvanceCfg.TemplateFilePath).ToLower().Equals(".txt"))
                {
                    cfgTxtUtils = new CfgTxtUtils(mAdvanceCfg.TemplateFilePath);
                    mIsNewPlatform = cfgTxtUtils.IsNewPlatform("NET_CONFIG_MODULE");
                    if (mIsNewPlatform)
                    {
                        perPage = 12;
                        AddPageBtn.Visibility = Visibility.Hidden;
                        DeletePageBtn.Visibility = Visibility.Hidden;
                    }
                }
                else
                {
                    cfgXmlUtils = new CfgXmlUtils(mAdvanceCfg.TemplateFilePath);
                    mIsXml = true;
                }
            }
            catch (Exception ex)
            {
                UMessageBox.show(ex.Message);
            }
        }

        /// <summary>
        /// Commits any pending grid edit first so it counts as a change, then offers to apply.
        /// Apply is disabled before Close so that AdvWindow_Closing, which runs on Close, does not
        /// ask the same question again.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            dgDialPlan.EndEditRow(true);
            dgDialPlan.EndNewRow(true);
            dgDialPlan.EndEdit(true);
            if (BtnApply.IsEnabled)
            {
                if (UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strChangesApply"), Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), false))
                {
                    // A null sender tells BtnApply_Click not to close the window itself.
                    BtnApply_Click(null, null);
                }
            }

            BtnApply.IsEnabled = false;
            Close();
        }

        /// <summary>
        /// Fills the network section. Each setting sits in its own try, so one missing or
        /// unreadable value only disables its own control. The mode combo box lists the system
        /// configuration's item descriptions in ItemList order, so a matched item index is also the
        /// combo box index.
        /// </summary>
        private void Network_Loaded(object sender, RoutedEventArgs e)
        {
            ConfigNode tConfigNodeNetMode = mSysXml.GetXmlNode("Common/Network/WAN_Mode");
            if (tConfigNodeNetMode != null && tConfigNodeNetMode.ItemList != null)
            {
                mPathNetMode = tConfigNodeNetMode.NameInConfig;
                foreach (ConfigItem item in tConfigNodeNetMode.ItemList)
                {
                    ComboBoxItem comboBoxItem = new ComboBoxItem();
                    comboBoxItem.Content = item.Description;
                    CBox_NetworkMode.Items.Add(comboBoxItem);
                }
                try
                {
                    int index = 0;
                    string cfgItemValue = null;
                    string setItemValue = null;
                    // XML reads the node value directly; older text templates resolve the key
                    // through parseValue first.
                    if (mIsXml)
                        setItemValue = cfgXmlUtils.GetXmlNode(tConfigNodeNetMode.NameInConfig).Value.ToString();
                    else
                    {
                        if (!mIsNewPlatform)
                            setItemValue = cfgTxtUtils.getValue(cfgTxtUtils.parseValue(mPathNetMode));
                        else
                        {
                            // New-platform text templates keep only a DHCP flag: the key becomes
                            // "Enable DHCP", and "0" maps to STATIC while any other value maps to
                            // DHCP. mPathNetMode then holds this key for NetworkApply.
                            mPathNetMode = "Enable_DHCP".Replace("_", " ");
                            setItemValue = cfgTxtUtils.getValue(mPathNetMode) == "0" ? "STATIC" : "DHCP";
                        }
                    }

                    // Matches against StringInPhone, the value as stored in the template; a
                    // template value of "DHCP" matching item 1 selects index 1 and disables the
                    // mask and gateway boxes.
                    for (index = 0; index < tConfigNodeNetMode.ItemList.Count; index++)
                    {
                        cfgItemValue = tConfigNodeNetMode.ItemList[index].StringInPhone.ToString();
                        if (setItemValue.Equals(cfgItemValue))
                        {
                            CBox_NetworkMode.SelectedIndex = index;
                            if (setItemValue.Equals("DHCP"))
                            {
                                TBox_SubMask.IsEnabled = false;
                                TBox_DefaultGW.IsEnabled = false;
                            }
                            break;
                        }
                    }
                }
                catch
                {
                    // Any read failure empties and disables the mode selector, and it also clears
                    // the ItemList of the system configuration node.
                    CBox_NetworkMode.SelectedIndex = -1;
                    CBox_NetworkMode.Items.Clear();
                    tConfigNodeNetMode.ItemList.Clear();
                    CBox_NetworkMode.IsEnabled = false;
                }
            }


            try
            {
                ConfigNode tConfigNodeSubMask = mSysXml.GetXmlNode("Common/Network/WAN_Subnet_Mask");
                if (tConfigNodeSubMask != null)
                {
                    mPathSubMask = tConfigNodeSubMask.NameInConfig;
                    if (mIsXml)
                        TBox_SubMask.Text = cfgXmlUtils.GetXmlNode(tConfigNodeSubMask.NameInConfig).Value.ToString();
                    else
                        TBox_SubMask.Text = cfgTxtUtils.getValue(cfgTxtUtils.parseValue(mPathSubMask));
                }
            }
            catch
            {
                TBox_SubMask.IsEnabled = false;
            }

            try
            {
                ConfigNode tConfigNodeDefaultGW = mSysXml.GetXmlNode("Common/Network/WAN_Gateway");
                if (tConfigNodeDefaultGW != null)
                {
                    mPathDefGw = tConfigNodeDefaultGW.NameInConfig;
                    if (mIsXml)
                        TBox_DefaultGW.Text = cfgXmlUtils.GetXmlNode(tConfigNodeDefaultGW.NameInConfig).Value.ToString();
                    else
                        TBox_DefaultGW.Text = cfgTxtUtils.getValue(cfgTxtUtils.parseValue(mPathDefGw));
                }
            }
            catch
            {
                TBox_DefaultGW.IsEnabled = false;
            }

            try
            {
                ConfigNode tConfigNodePriDNS = mSysXml.GetXmlNode("Common/Network/Primary_DNS");
                if (tConfigNodePriDNS != null)
                {
                    mPathPriDns = tConfigNodePriDNS.NameInConfig;
                    if (mIsXml)
                        TBox_PrimaryDNS.Text = cfgXmlUtils.GetXmlNode(tConfigNodePriDNS.NameInConfig).Value.ToString();
                    else
                        TBox_PrimaryDNS.Text = cfgTxtUtils.getValue(cfgTxtUtils.parseValue(mPathPriDns));
                }
            }
            catch
            {
                TBox_PrimaryDNS.IsEnabled = false;
            }

            try
            {
                ConfigNode tConfigNodeSecDNS = mSysXml.GetXmlNode("Common/Network/Secondary_DNS");
                if (tConfigNodeSecDNS != null)
                {
                    mPathSecDns = tConfigNodeSecDNS.NameInConfig;
                    if (mIsXml)
                        TBox_SecondDNS.Text = cfgXmlUtils.GetXmlNode(tConfigNodeSecDNS.NameInConfig).Value.ToString();
                    else
                        TBox_SecondDNS.Text = cfgTxtUtils.getValue(cfgTxtUtils.parseValue(mPathSecDns));
                }
            }
            catch
            {
                TBox_SecondDNS.IsEnabled = false;
            }

            try
            {
                ConfigNode tConfigNodeEnDHCP = mSysXml.GetXmlNode("Common/Network/Enable_DHCP");
                if (tConfigNodeEnDHCP != null)
                {
                    mPathEnDhcp = tConfigNodeEnDHCP.NameInConfig;
                }
            }
            catch
            {
            }

            try
            {
                // LAN mode always starts checked; for bridge and NAT only the key names are read,
                // not their template values.
                CBox_EnLanMode.IsChecked = true;
                ConfigNode tConfigNodeLanBridge = mSysXml.GetXmlNode("Common/Network/Enable_LAN_Bridge");
                if (tConfigNodeLanBridge != null)
                {
                    mPathLanBridge = tConfigNodeLanBridge.NameInConfig;
                }
                ConfigNode tConfigNodeLanNAT = mSysXml.GetXmlNode("Common/Network/Enable_NAT");
                if (tConfigNodeLanNAT != null)
                {
                    mPathLanNAT = tConfigNodeLanNAT.NameInConfig;
                }
            }
            catch
            {
            }
            // Writes the XML template back through FormatAndSave after loading, as DialPlan_Loaded
            // and AccountSetting_Loaded also do.
            if (mIsXml)
                cfgXmlUtils.FormatAndSave();
            // Filling the controls counts as no change, so the page opens with nothing pending.
            BtnApply.IsEnabled = false;
        }

        /// <summary>
        /// Compares the displayed description, not StringInPhone, with "DHCP" to decide whether
        /// mask and gateway can be edited.
        /// </summary>
        private void CBox_NetworkMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CBox_NetworkMode.SelectedItem == null) return;
            if (((ComboBoxItem)CBox_NetworkMode.SelectedItem).Content.ToString().Equals("DHCP"))
            {
                TBox_SubMask.IsEnabled = false;
                TBox_DefaultGW.IsEnabled = false;
            }
            else
            {
                TBox_SubMask.IsEnabled = true;
                TBox_DefaultGW.IsEnabled = true;
            }
        }

        /// <summary>
        /// Apply order matters. Grid edits are committed first so the dial plan list holds them.
        /// The shared CommCfgItemList is cleared so NetworkApply and AccountApply start from empty.
        /// DialPlanApply dedupes and numbers the rules before any backend writes them. DSS keys are
        /// saved directly by saveFunKeyXml, not through AdvanceCfg.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            dgDialPlan.EndEditRow(true);
            dgDialPlan.EndNewRow(true);
            dgDialPlan.EndEdit(true);

            mAdvanceCfg.CommCfgItemList.Clear();
            NetworkApply();
            DialPlanApply();
            AccountApply();
            if (ModifyDssKeyCBox.IsChecked == true)
                saveFunKeyXml();
            if (mIsXml)
            {
                // The XML branch writes the comm entries and the dial plan entries against
                // cfgXmlUtils; the dial plan call also receives the modify flag and the list entry
                // path.
                mAdvanceCfg.ApplyCommCfg2File(mAdvanceCfg.CommCfgItemList, cfgXmlUtils);
                mAdvanceCfg.ApplyDialPlanCfg2File(mAdvanceCfg.DialPlanModify, mAdvanceCfg.DialPlanCfgItemList, mPathDialPlanListEntry, cfgXmlUtils);
            }
            else
            {
                // The text branch passes the same comm list to the account writer and the dial
                // plan list to its own writer.
                mAdvanceCfg.ApplyAccountCfgFile(mAdvanceCfg.CommCfgItemList, cfgTxtUtils);
                mAdvanceCfg.ApplyDialPlanCfgFile(mAdvanceCfg.DialPlanCfgItemList, cfgTxtUtils);
            }

            BtnApply.IsEnabled = false;
            Cursor = System.Windows.Input.Cursors.Arrow;
            // The short pause happens after the save, just before the window closes; called from
            // Back or from closing, the window is closed by them.
            Thread.Sleep(500);
            if (sender != null)
                Close();
        }

        /// <summary>
        /// Queues eight path/value pairs, and only when the network section is checked. The mode
        /// entry carries the combo box's displayed text, and the DHCP flag is "1" for DHCP or "0"
        /// otherwise. Bridge and NAT both take the value of the single LAN mode checkbox. Paths not
        /// found on load are added as null.
        /// </summary>
        private void NetworkApply()
        {
            CommCfgItem commCfgItem;
            if (CBox_NetworkModify.IsChecked == true)
            {
                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathNetMode;
                commCfgItem.Value = ((ComboBoxItem)CBox_NetworkMode.SelectedItem).Content.ToString();
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathEnDhcp;
                commCfgItem.Value = ((ComboBoxItem)CBox_NetworkMode.SelectedItem).Content.ToString().Equals("DHCP") ? "1" : "0";
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathSubMask;
                commCfgItem.Value = TBox_SubMask.Text;
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathDefGw;
                commCfgItem.Value = TBox_DefaultGW.Text;
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathPriDns;
                commCfgItem.Value = TBox_PrimaryDNS.Text;
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathSecDns;
                commCfgItem.Value = TBox_SecondDNS.Text;
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathLanBridge;
                commCfgItem.Value = CBox_EnLanMode.IsChecked == true ? "1" : "0";
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathLanNAT;
                commCfgItem.Value = CBox_EnLanMode.IsChecked == true ? "1" : "0";
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);
            }
        }

        /// <summary>
        /// Runs only when its section is checked. It keeps the first occurrence of each rule value
        /// and drops later duplicates, then numbers the kept rules from Item1 and fills in the
        /// layout names. For rules A, B, A, C the result is A as Item1, B as Item2 and C as Item3.
        /// This method sets DialPlanModify to true and never clears it.
        /// </summary>
        private void DialPlanApply()
        {
            if (CBox_DialPlanModify.IsChecked == true)
            {
                mAdvanceCfg.DialPlanModify = true;
                List<DialPlanCfgItem> tempDialPlanList = new List<DialPlanCfgItem>();
                int i = 1;
                bool isDuplicated = false;
                foreach (DialPlanCfgItem addItem in mAdvanceCfg.DialPlanCfgItemList)
                {
                    isDuplicated = false;
                    foreach (DialPlanCfgItem keptItem in tempDialPlanList)
                    {
                        if (addItem.mRuleVal.Equals(keptItem.mRuleVal))
                        {
                            isDuplicated = true;
                            break;
                        }
                    }
                    if (!isDuplicated)
                    {
                        addItem.Parent = mPathDialPlanParent;
                        addItem.ListPath = mPathDialPlanList;
                        addItem.ListName = mDialPlanList;
                        addItem.ListEntryName = mDialPlanListEntry;
                        addItem.IdName = mID;
                        addItem.IdVal = "Item" + i;
                        addItem.RuleName = mRule;
                        i++;

                        tempDialPlanList.Add(addItem);
                    }
                }
                // The same list object is refilled rather than replaced, so the grid's ItemsSource
                // and view still refer to it.
                mAdvanceCfg.DialPlanCfgItemList.Clear();
                foreach (DialPlanCfgItem tempItem in tempDialPlanList)
                {
                    mAdvanceCfg.DialPlanCfgItemList.Add(tempItem);
                }
                tempDialPlanList.Clear();
            }
        }

        /// <summary>
        /// Queues account and PIN entries when its section is checked. ID is fixed at "Account1"
        /// and level at "10"; the other four values come from the text boxes as typed.
        /// </summary>
        private void AccountApply()
        {
            CommCfgItem commCfgItem;

            if (CBox_AccountModify.IsChecked == true)
            {
                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathMMIAccountID;
                commCfgItem.Value = "Account1";
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathMMIAccountName;
                commCfgItem.Value = TBox_webAccount.Text;
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathMMIAccountPwd;
                commCfgItem.Value = TBox_webPin.Text;
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathMMIAccountLevel;
                commCfgItem.Value = "10";
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathPhoneMenuPin;
                commCfgItem.Value = TBox_menuPin.Text;
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);

                commCfgItem = new CommCfgItem();
                commCfgItem.XmlPath = mPathPhoneLockPin;
                commCfgItem.Value = TBox_kLockPin.Text;
                mAdvanceCfg.CommCfgItemList.Add(commCfgItem);
            }
        }

        /// <summary>
        /// Clears the list first so reloading does not duplicate rules, then loads the dial plan
        /// layout names and the current rules. XML reads each list entry's rule child, and text
        /// takes the "Item" module properties. Each rule becomes a DialPlanCfgItem holding only its
        /// value; the layout fields are set later in DialPlanApply. Failures are swallowed, and the
        /// grid is left unbound if one happens before ItemsSource is set.
        /// </summary>
        private void DialPlan_Loaded(object sender, RoutedEventArgs e)
        {
            mAdvanceCfg.DialPlanCfgItemList.Clear();
            try
            {
                ConfigNode tDialPlanList = mSysXml.GetXmlNode("Common/DialPlan/DialPlanList");
                if (tDialPlanList != null)
                {
                    mPathDialPlanList = tDialPlanList.NameInConfig;
                    mDialPlanList = tDialPlanList.Value;
                }

                tDialPlanList = mSysXml.GetXmlNode("Common/DialPlan/DialPlanParent");
                if (tDialPlanList != null)
                {
                    mPathDialPlanParent = tDialPlanList.NameInConfig;
                }

                tDialPlanList = mSysXml.GetXmlNode("Common/DialPlan/DialPlanListEntry");
                if (tDialPlanList != null)
                {
                    mPathDialPlanListEntry = tDialPlanList.NameInConfig;
                    mDialPlanListEntry = tDialPlanList.Value;
                }

                tDialPlanList = mSysXml.GetXmlNode("Common/DialPlan/DialPlanListID");
                if (tDialPlanList != null)
                {
                    mID = tDialPlanList.NameInConfig;
                }

                tDialPlanList = mSysXml.GetXmlNode("Common/DialPlan/DialPlanListRule");
                if (tDialPlanList != null)
                {
                    mRule = tDialPlanList.NameInConfig;
                }


                List<String> tempRuleList = new List<String>();
                if (mIsXml)
                    tempRuleList = cfgXmlUtils.GetXmlNode(mPathDialPlanListEntry, mRule);
                else
                {
                    // Every value of every inner dictionary becomes a rule, whatever its key.
                    Dictionary<String, Dictionary<String, String>> propertyList = cfgTxtUtils.getModuleProperty("Item");
                    foreach (KeyValuePair<String, Dictionary<String, String>> kvp in propertyList)
                    {
                        foreach (KeyValuePair<String, String> kpItem in kvp.Value)
                            tempRuleList.Add(kpItem.Value);
                    }
                }

                DialPlanCfgItem tempItem;
                if (tempRuleList != null && tempRuleList.Count > 0)
                {
                    foreach (String ruleVal in tempRuleList)
                    {
                        tempItem = new DialPlanCfgItem();
                        tempItem.mRuleVal = ruleVal;
                        mAdvanceCfg.DialPlanCfgItemList.Add(tempItem);
                    }
                }

                dgDialPlan.ItemsSource = mAdvanceCfg.DialPlanCfgItemList;
                view = CollectionViewSource.GetDefaultView(mAdvanceCfg.DialPlanCfgItemList);
                if (mIsXml)
                    cfgXmlUtils.FormatAndSave();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Loads DSS keys from the chosen backend, pads them to whole pages and builds the pager;
        /// with no keys the whole DSS section is hidden. Padding keys get the localized "none" type
        /// and subtype.
        /// </summary>
        private void DssKeyLoaded(object sender, RoutedEventArgs e)
        {
            funKeyList = new List<FunctionKey>();

            if (mIsXml)
                funKeyList = cfgXmlUtils.getFunctionKeyEntry("Function_Key_Entry");
            else
                funKeyList = new FunctionKeyHelper().getFunKeyList(cfgTxtUtils);

            if (funKeyList.Count > 0)
            {
                // The page count rounds up and is at least 4. At 10 per page, 25 keys give 2
                // pages, then 3 for the remainder, then 4, so 15 blanks Fkey26 to Fkey40 are
                // added. 45 keys give 5 pages and 5 blanks.
                totalPage = funKeyList.Count / perPage;
                if (funKeyList.Count % perPage != 0) totalPage++;
                if (funKeyList.Count < 40) totalPage = 4;
                for (int i = funKeyList.Count; i < totalPage * perPage; i++)
                {
                    FunctionKey fun = new FunctionKey();
                    // Count has already grown by each earlier blank, so the ids continue in
                    // sequence.
                    fun.Id = "Fkey" + (funKeyList.Count + 1);
                    fun.Subtype = Lang.GetDynamicString("strNone");
                    fun.Type = Lang.GetDynamicString("strNone");
                    funKeyList.Add(fun);
                }

                // Paging is set up through the dispatcher, after the current load event has
                // finished.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    InstallPaging();
                    ShowFunKeyPage(currentPage);
                }));
            }
            else
            {
                this.DssKeyExpander.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Drops the last page of keys from the end of the list and shows the new last page; at
        /// MIN_PAGE_COUNT pages nothing happens. For example, 4 pages of 10 lose indices 30 to 39
        /// and page 3 is shown.
        /// </summary>
        private void DeletePage(object sender, RoutedEventArgs e)
        {
            if (totalPage > MIN_PAGE_COUNT)
            {
                funKeyList.RemoveRange(funKeyList.Count - perPage, perPage);
                currentPage = --totalPage;

                InstallPaging();
                ShowFunKeyPage(totalPage);
            }

        }

        /// <summary>
        /// Appends one page of blank keys, numbered after the current total; at 4 pages of 10 they
        /// are Fkey41 to Fkey50. Nothing happens at MAX_PAGE_COUNT pages.
        /// </summary>
        private void AddPage(object sender, RoutedEventArgs e)
        {
            if (totalPage < MAX_PAGE_COUNT)
            {
                for (int i = 1; i <= perPage; i++)
                {
                    FunctionKey fun = new FunctionKey();
                    fun.Id = "Fkey" + (totalPage * perPage + i);
                    fun.Type = Lang.GetDynamicString("strNone");
                    fun.Subtype = Lang.GetDynamicString("strNone");
                    funKeyList.Add(fun);
                }

                currentPage = ++totalPage;
                InstallPaging();
                ShowFunKeyPage(totalPage);
            }

        }

        /// <summary>
        /// Redraws the pager for the current totals and sets the page buttons: at MAX_PAGE_COUNT
        /// only Add is disabled, at MIN_PAGE_COUNT only Delete is disabled, and otherwise both are
        /// enabled.
        /// </summary>
        private void InstallPaging()
        {
            Paging.CurrentPageChange += PageChange;
            Paging.showPages(totalPage, currentPage);

            if (totalPage == MAX_PAGE_COUNT)
            {
                AddPageBtn.IsEnabled = false;
            }
            else if (totalPage == MIN_PAGE_COUNT)
            {
                DeletePageBtn.IsEnabled = false;
            }
            else
            {
                AddPageBtn.IsEnabled = true;
                DeletePageBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Pager callback; pageNum is 1-based, like currentPage.
        /// </summary>
        private void PageChange(int pageNum)
        {
            currentPage = pageNum;
            ShowFunKeyPage(currentPage);
        }

        /// <summary>
        /// Acts only on the menu item whose header equals the localized "strDelete" text; deleting
        /// counts as a pending change.
        /// </summary>
        private void DataGridMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)e.OriginalSource;
            if (menuItem.Header.Equals(Lang.GetDynamicString("strDelete")))
            {
                deleteSelectedItems();
                BtnApply.IsEnabled = true;
            }
        }

        /// <summary>
        /// Ends editing before reading the selection, and returns without change when nothing is
        /// selected. The selected rows are copied into a separate list before any item is removed
        /// from the dial plan list.
        /// </summary>
        private void deleteSelectedItems()
        {
            dgDialPlan.EndEdit(false);
            dgDialPlan.EndEditRow(true);
            dgDialPlan.EndNewRow(true);

            var listSelectedItems = new List<DialPlanCfgItem>();
            if (dgDialPlan.SelectedItems.Length > 0)
            {
                for (int i = 0; i < dgDialPlan.SelectedItems.Length; i++)
                {
                    listSelectedItems.Add((DialPlanCfgItem)dgDialPlan.SelectedItems[i]);
                }
            }
            else return;
            foreach (var item in listSelectedItems)
            {
                mAdvanceCfg.DialPlanCfgItemList.Remove(item);
            }
            // Refresh makes the grid drop the removed rows.
            view.Refresh();
        }

        /// <summary>
        /// Shows the same prompt as Back, but never cancels the close: either answer lets the
        /// window close, with or without saving.
        /// </summary>
        private void AdvWindow_Closing(object sender, CancelEventArgs e)
        {
            dgDialPlan.EndEditRow(true);
            dgDialPlan.EndNewRow(true);
            dgDialPlan.EndEdit(true);
            if (BtnApply.IsEnabled)
            {
                if (UMessageBox.show(Lang.GetDynamicString("strTips"), Lang.GetDynamicString("strChangesApply"), Lang.GetDynamicString("strYes"), Lang.GetDynamicString("strNo"), false))
                {
                    BtnApply_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Any checked section box marks a pending change; unchecking disables Apply only once all
        /// four section boxes are clear.
        /// </summary>
        private void CheckedCBox(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked == true)
            {
                BtnApply.IsEnabled = true;
            }
            else if (CBox_NetworkModify.IsChecked == false
                && CBox_AccountModify.IsChecked == false
                && CBox_DialPlanModify.IsChecked == false
                && ModifyDssKeyCBox.IsChecked == false)
            {
                BtnApply.IsEnabled = false;
            }
        }

        /// <summary>
        /// Leaves the click to the grid when Ctrl is held, for multi-select. Otherwise, a click on
        /// a row whose Rule equals that of any selected row keeps the current selection, and a
        /// click on any other row selects just that row.
        /// </summary>
        private void dgDialPlan_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) return;
            var cell = dgDialPlan.GetCellFromFrameworkElement(e.OriginalSource as System.Windows.FrameworkElement);
            if (cell != null)
            {
                var data = cell.Row.DataItem as DialPlanCfgItem;
                foreach (DialPlanCfgItem item in dgDialPlan.SelectedItems)
                {
                    if (item.Rule == data.Rule)
                    {
                        return;
                    }
                }
                this.dgDialPlan.Selection.Clear();
                this.dgDialPlan.Selection.Add(cell.Row, cell.Row);
                this.dgDialPlan.SelectedIndex = cell.Row.Index;
            }
        }

        /// <summary>
        /// A mouse down on the dial plan expander commits any open new-row, row or cell edit.
        /// </summary>
        private void exp_DialPlan_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dgDialPlan.EndNewRow(true);
            dgDialPlan.EndEditRow(true);
            dgDialPlan.EndEdit();
        }

        /// <summary>
        /// Toggling LAN mode marks a change only if the network, dial plan or account box is
        /// checked; the DSS key box is not considered here.
        /// </summary>
        private void CBox_EnLanMode_Click(object sender, RoutedEventArgs e)
        {
            if (CBox_NetworkModify.IsChecked == true
                || CBox_DialPlanModify.IsChecked == true
                || CBox_AccountModify.IsChecked == true)
                BtnApply.IsEnabled = true;
        }

        /// <summary>
        /// Any key released in the window counts as a possible edit, under the same condition as
        /// the LAN mode click.
        /// </summary>
        private void MetroWindow_KeyUp(object sender, KeyEventArgs e)
        {
            if (CBox_NetworkModify.IsChecked == true
                || CBox_DialPlanModify.IsChecked == true
                || CBox_AccountModify.IsChecked == true)
                BtnApply.IsEnabled = true;
        }

        /// <summary>
        /// Builds account paths as the entry path, "/" and the field name; if the entry node is
        /// missing, the null concatenates as empty and gives "/" plus the name. XML reads through
        /// GetNodeValue and skips null values. Text templates read the fixed keys "Account1 Name"
        /// and "Account1 Password" for the web account and parseValue-resolved keys for the PINs.
        /// Errors are swallowed, which leaves later fields unread.
        /// </summary>
        private void AccountSetting_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                String pathMMICommon = null;
                Object tmpObj = null;
                ConfigNode tMMIAccountParams = mSysXml.GetXmlNode("Common/MMIAccount/MMIAccountEntry");
                if (tMMIAccountParams != null)
                {
                    pathMMICommon = tMMIAccountParams.NameInConfig;
                }

                tMMIAccountParams = mSysXml.GetXmlNode("Common/MMIAccount/ID");
                if (tMMIAccountParams != null)
                {
                    mPathMMIAccountID = pathMMICommon + "/" + tMMIAccountParams.NameInConfig;
                }

                tMMIAccountParams = mSysXml.GetXmlNode("Common/MMIAccount/Name");
                if (tMMIAccountParams != null)
                {
                    mPathMMIAccountName = pathMMICommon + "/" + tMMIAccountParams.NameInConfig;
                    if (mIsXml)
                    {
                        tmpObj = cfgXmlUtils.GetNodeValue(mPathMMIAccountName);
                        if (tmpObj != null)
                            TBox_webAccount.Text = tmpObj.ToString();
                    }
                    else
                    {
                        TBox_webAccount.Text = cfgTxtUtils.getValue("Account1 Name");
                    }
                }

                tMMIAccountParams = mSysXml.GetXmlNode("Common/MMIAccount/Password");
                if (tMMIAccountParams != null)
                {
                    mPathMMIAccountPwd = pathMMICommon + "/" + tMMIAccountParams.NameInConfig;
                    if (mIsXml)
                    {
                        tmpObj = cfgXmlUtils.GetNodeValue(mPathMMIAccountPwd);
                        if (tmpObj != null)
                            TBox_webPin.Text = tmpObj.ToString();
                    }
                    else
                    {
                        TBox_webPin.Text = cfgTxtUtils.getValue("Account1 Password");
                    }
                }

                tMMIAccountParams = mSysXml.GetXmlNode("Common/MMIAccount/Level");
                if (tMMIAccountParams != null)
                {
                    mPathMMIAccountLevel = pathMMICommon + "/" + tMMIAccountParams.NameInConfig;
                }

                tMMIAccountParams = mSysXml.GetXmlNode("Common/PhoneAccount/MenuPwd");
                if (tMMIAccountParams != null)
                {
                    mPathPhoneMenuPin = tMMIAccountParams.NameInConfig;
                    if (mIsXml)
                    {
                        tmpObj = cfgXmlUtils.GetNodeValue(mPathPhoneMenuPin);
                        if (tmpObj != null)
                            TBox_menuPin.Text = tmpObj.ToString();
                    }
                    else
                    {
                        TBox_menuPin.Text = cfgTxtUtils.getValue(cfgTxtUtils.parseValue(mPathPhoneMenuPin));
                    }
                }

                tMMIAccountParams = mSysXml.GetXmlNode("Common/PhoneAccount/KLPwd");
                if (tMMIAccountParams != null)
                {
                    mPathPhoneLockPin = tMMIAccountParams.NameInConfig;
                    if (mIsXml)
                    {
                        tmpObj = cfgXmlUtils.GetNodeValue(mPathPhoneLockPin);
                        if (tmpObj != null)
                            TBox_kLockPin.Text = tmpObj.ToString();
                    }
                    else
                    {
                        TBox_kLockPin.Text = cfgTxtUtils.getValue(cfgTxtUtils.parseValue(mPathPhoneLockPin));
                    }

                }
                if (mIsXml)
                    cfgXmlUtils.FormatAndSave();

            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes DSS keys straight to the template, before the other applies run. For text, the
        /// key lines are rebuilt, the old block after the section tag is removed, the new lines are
        /// inserted at the same place, and the file is saved to TemplateFilePath. For XML, the
        /// entries are cleared and replaced from funKeyList.
        /// </summary>
        private void saveFunKeyXml()
        {

            if (!mIsXml)
            {
                List<string> keyLines = new FunctionKeyHelper().funKeyToLines(cfgTxtUtils, funKeyList, mIsNewPlatform);
                string tag = mIsNewPlatform ? "--Dsskey Config1--" : "--Function Key--";
                // Lines to remove: the AmountStartWith("Fkey") count, plus 4 more on the new
                // platform; a count of 40 there removes 44 lines after "--Dsskey Config1--".
                int amount = mIsNewPlatform ? cfgTxtUtils.AmountStartWith("Fkey") + 4 : cfgTxtUtils.AmountStartWith("Fkey");
                cfgTxtUtils.delRange(cfgTxtUtils.getPosition(tag) + 1, amount);
                cfgTxtUtils.addRange(cfgTxtUtils.getPosition(tag) + 1, keyLines);
                cfgTxtUtils.save(mAdvanceCfg.TemplateFilePath);
            }
            else
            {
                cfgXmlUtils.clearFunctionKeyEntry();
                cfgXmlUtils.addFunctionKeyEntry(funKeyList);
                cfgXmlUtils.Save();
            }
        }

        /// <summary>
        /// Shows the keys from index (pageNum-1)*perPage to the page's end; page 3 at 10 per page
        /// shows indices 20 to 29. This relies on the list being padded to whole pages.
        /// </summary>
        private void ShowFunKeyPage(int pageNum)
        {
            FunKeyPanel.Children.Clear();
            for (int i = 0; i < perPage; i++)
            {
                FunctionKey tempFunKey = funKeyList[(pageNum - 1) * perPage + i];
                FunKeyItem funKeyItem = new FunKeyItem(tempFunKey);
                FunKeyPanel.Children.Add(funKeyItem);
            }
        }
    }
}
