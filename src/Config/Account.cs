using SolmeRo.DB;

namespace SolmeRo.Config
{
    /// <summary>
    /// One row of the account grids: the SIP account and addresses written into one config file.
    /// </summary>
    public class Account
    {
        public Account()
        {
        }

        /// <summary>
        /// Provisioning starts from the phone's current address, which the IP step writes into
        /// its file.
        /// </summary>
        public Account(Device dev)
        {
            Dev = dev;
            Ip = dev.Ip;
        }

        public Device Dev { get; set; }
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public string SipAccount { get; set; }
        public string SipPasswd { get; set; }
        public string SipServer { get; set; }
        public string SipPort { get; set; }
        public string BackUpSipServer { get; set; }
        public string BackUpSipSrvPort { get; set; }
        public string LocalDomain { get; set; }
        public string Ip { get; set; }
        public string HotLineNum { get; set; }
        public string MwiNum { get; set; }

        /// <summary>
        /// Registration is on exactly when the row has a SIP account.
        /// </summary>
        public bool EnableReg
        {
            get { return SipAccount != null && SipAccount.Length > 0; }
        }

        /// <summary>
        /// 1 or 0; set from MwiNum while the account is written.
        /// </summary>
        public int EnableMwi { get; set; }

        /// <summary>
        /// 1 or 0; set from HotLineNum while the account is written.
        /// </summary>
        public int EnableHotLine { get; set; }
    }
}
