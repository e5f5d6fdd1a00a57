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

        public void ApplyCommCfg2File(List<CommCfgItem> items, CfgXmlUtils xml)
        {
            throw new NotImplementedException();
        }

        public void ApplyDialPlanCfg2File(bool modify, List<DialPlanCfgItem> items, string entryPath, CfgXmlUtils xml)
        {
            throw new NotImplementedException();
        }

        internal void ApplyAccountCfgFile(List<CommCfgItem> items, CfgTxtUtils txt)
        {
            throw new NotImplementedException();
        }

        internal void ApplyDialPlanCfgFile(List<DialPlanCfgItem> items, CfgTxtUtils txt)
        {
            throw new NotImplementedException();
        }

        internal void modifyAccountValue(CfgTxtUtils txt, ConfigNode accountNode, Account account, string sip)
        {
            throw new NotImplementedException();
        }
    }
}
