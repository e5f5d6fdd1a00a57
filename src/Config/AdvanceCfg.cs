using System;
using System.Collections.Generic;

namespace SolmeRo.Config
{
    /// <summary>
    /// The advanced settings chosen in ProvisionAdvancePage, and how they are written into an XML
    /// or a text config.
    /// </summary>
    public class AdvanceCfg
    {
        public AdvanceCfg()
        {
            CommCfgItemList = new List<CommCfgItem>();
            DialPlanCfgItemList = new List<DialPlanCfgItem>();
        }

        public string TemplateFilePath { get; set; }
        public string SysConfigPath { get; set; }
        public string DirConfigFiles { get; set; }
        public List<CommCfgItem> CommCfgItemList { get; set; }
        public List<DialPlanCfgItem> DialPlanCfgItemList { get; set; }
        public bool DialPlanModify { get; set; }

        /// <summary>
        /// Writes each item's Value at its XmlPath, then saves the file.
        /// </summary>
        public void ApplyCommCfg2File(List<CommCfgItem> items, CfgXmlUtils xml)
        {
            foreach (CommCfgItem item in items)
            {
                xml.ModifyNodeValue(item.XmlPath, item.Value);
            }
            xml.FormatAndSave();
        }

        /// <summary>
        /// When modify is set, the entries at entryPath are replaced by the items; then the file
        /// is saved.
        /// </summary>
        public void ApplyDialPlanCfg2File(bool modify, List<DialPlanCfgItem> items, string entryPath, CfgXmlUtils xml)
        {
            if (modify)
            {
                xml.DeleteChildNode(entryPath);
                foreach (DialPlanCfgItem item in items)
                {
                    xml.AddDialPlanChildNode(item);
                }
            }
            xml.FormatAndSave();
        }

        /// <summary>
        /// Writes each item's Value on the line of the key its XmlPath gives, then saves to file,
        /// or to TemplateFilePath when no file is given.
        /// </summary>
        internal void ApplyAccountCfgFile(List<CommCfgItem> items, CfgTxtUtils txt, string file = null)
        {
            foreach (CommCfgItem item in items)
            {
                txt.modifyLine(txt.parseValue(item.XmlPath), item.Value);
            }
            txt.save(file ?? TemplateFilePath);
        }

        /// <summary>
        /// When DialPlanModify is set, the "Item&lt;N&gt; Rule" lines are replaced by one line per item,
        /// in the place of the old ones, or under the dial plan module's header when there were
        /// none (with no header, nothing is added, as with the XML list); then saves as
        /// ApplyAccountCfgFile does.
        /// </summary>
        internal void ApplyDialPlanCfgFile(List<DialPlanCfgItem> items, CfgTxtUtils txt, string file = null)
        {
            if (DialPlanModify)
            {
                List<string> lines = new List<string>();
                foreach (DialPlanCfgItem item in items)
                {
                    lines.Add(txt.generateLine(item.IdVal + " " + item.RuleName, item.Rule));
                }

                int index = txt.getPosition("Item");
                if (index >= 0)
                {
                    txt.delRange(index, txt.AmountStartWith("Item"));
                }
                else if (items.Count > 0)
                {
                    // The module header is written with underscores on the new platform only.
                    string header = items[0].Parent;
                    if (!txt.IsNewPlatform(XmlNodes.StrNetModule))
                        header = txt.parseValue(header);
                    index = txt.getPosition("<" + header + ">");
                    if (index >= 0)
                        index++;
                }
                if (index >= 0)
                    txt.addRange(index, lines);
            }
            txt.save(file ?? TemplateFilePath);
        }

        /// <summary>
        /// Writes the account's fields on the lines "&lt;sip&gt; &lt;key&gt;", the key from each field's
        /// nameInConfig, field by field as CfgXmlUtils.ModifyAccountNodeValue does; EnableMwi and
        /// EnableHotLine are derived from MwiNum and HotLineNum on the way.
        /// </summary>
        internal void modifyAccountValue(CfgTxtUtils txt, ConfigNode accountNode, Account account, string sip)
        {
            foreach (ConfigItem item in accountNode.ItemList)
            {
                string key = sip + " " + txt.parseValue(item.NameInConfig);
                switch (item.Name)
                {
                    case XmlNodes.StrPhoneNum:
                    case XmlNodes.StrRegUser:
                    case XmlNodes.StrProxyUser:
                        txt.modifyLine(key, account.SipAccount);
                        break;
                    case XmlNodes.StrDispName:
                        txt.modifyLine(key, account.DisplayName);
                        break;
                    case XmlNodes.StrSipAddr:
                    case XmlNodes.StrProxyAddr:
                        txt.modifyLine(key, account.SipServer);
                        break;
                    case XmlNodes.StrSipPort:
                    case XmlNodes.StrProxyPort:
                        txt.modifyLine(key, account.SipPort);
                        break;
                    case XmlNodes.StrRegPwd:
                    case XmlNodes.StrProxyPwd:
                        txt.modifyLine(key, account.SipPasswd);
                        break;
                    case XmlNodes.StrEnableReg:
                        txt.modifyLine(key, Convert.ToInt32(account.EnableReg).ToString());
                        break;
                    case XmlNodes.StrBakProxyAddr:
                        txt.modifyLine(key, account.BackUpSipServer);
                        break;
                    case XmlNodes.StrBakProxyPort:
                        txt.modifyLine(key, account.BackUpSipSrvPort);
                        break;
                    case XmlNodes.StrLocalDomain:
                        txt.modifyLine(key, account.LocalDomain);
                        break;
                    case XmlNodes.StrMWINum:
                        txt.modifyLine(key, account.MwiNum);
                        account.EnableMwi = (account.MwiNum != null && account.MwiNum.Length > 0) ? 1 : 0;
                        break;
                    case XmlNodes.StrEnableMwi:
                        txt.modifyLine(key, account.EnableMwi.ToString());
                        break;
                    case XmlNodes.StrHotline:
                        txt.modifyLine(key, account.HotLineNum);
                        account.EnableHotLine = (account.HotLineNum != null && account.HotLineNum.Length > 0) ? 1 : 0;
                        break;
                    case XmlNodes.StrEnableHotline:
                        txt.modifyLine(key, account.EnableHotLine.ToString());
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
