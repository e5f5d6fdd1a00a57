/*
 * Holds the literal element and attribute names of the XML configuration as string constants, so
 * callers share one spelling of each name. Values are matched exactly and XML names are
 * case-sensitive, so changing the case or spelling of a value changes which node is found. The
 * grouping comments only sort the constants.
 */
namespace SolmeRo.Config
{
    /// <summary>
    /// Being static with only const fields, the class is never instantiated, and each value is
    /// copied into the code that references it at compile time.
    /// </summary>
    static class XmlNodes
    {
        //Common
        public const string StrCommon = "Common";
        public const string StrAccount = "Account";
        public const string StrLang = "Language";
        public const string StrTimeZone = "TimeZone";
        /// <summary>
        /// These two, like stringInPhone and version, start with a lowercase letter unlike most
        /// values here, so keep their exact case.
        /// </summary>
        public const string StrNameInCfg = "nameInConfig";
        public const string StrIdInPhone = "idInPhone";

        //Account
        public const string StrPhoneNum = "PhoneNumber";
        public const string StrDispName = "DisplayName";
        public const string StrSipAddr = "SipAddr";
        public const string StrSipPort = "SipPort";
        public const string StrRegUser = "RegUser";
        public const string StrRegPwd = "RegPwd";
        public const string StrEnableReg = "EnableReg";
        public const string StrProxyAddr = "ProxyAddr";
        public const string StrProxyPort = "ProxyPort";
        public const string StrProxyUser = "ProxyUser";
        public const string StrProxyPwd = "ProxyPwd";
        public const string StrBakProxyAddr = "BakProxyAddr";
        public const string StrBakProxyPort = "BakProxyPort";
        public const string StrHotline = "Hotline";
        public const string StrEnableHotline = "EnableHotline";
        public const string StrEnableMwi = "EnableMwi";
        public const string StrLocalDomain = "LocalDomain";
        public const string StrMWINum = "MWINum";

        public const string StrSip = "SIP";
        public const string StrTone = "Tone";
        public const string StrDefWebPin = "DefWebPin";

        //Login
        public const string StrDefWebAccount = "DefWebAccount";

        //general
        public const string StrStringInPhone = "stringInPhone";
        public const string StrSysLanguage = "SysLanguage";

        //Model
        public const string StrModel = "Model";

        //version
        public const string StrVersion = "version";
       
        //Network
        public const string StrNetwork = "Network";
        /// <summary>
        /// The Network values separate words with underscores, unlike the Account group, and must
        /// be written exactly as shown.
        /// </summary>
        public const string StrWANMode = "WAN_Mode";
        public const string StrWANIP = "WAN_IP";
        public const string StrWANSubnetMask = "WAN_Subnet_Mask";
        public const string StrWANGateway = "WAN_Gateway";
        public const string StrPrimaryDNS = "Primary_DNS";
        public const string StrSecondaryDNS = "Secondary_DNS";
        public const string StrEnableDHCP = "Enable_DHCP";
        public const string StrEnLanBridge = "Enable_LAN_Bridge";
        public const string StrEnLanNAT = "Enable_NAT";
        /// <summary>
        /// DialPlan sits under the Network grouping but has no Str prefix, like the DialPlanList
        /// and MMIAccount constants below.
        /// </summary>
        public const string DialPlan = "DialPlan";

        //DialPlanList
        public const string DialPlanList = "DialPlanList";
        public const string DialPlanListEntry = "DialPlanListEntry";
        public const string DialPlanListID = "DialPlanListID";
        public const string DialPlanListRule = "DialPlanListRule";
        public const string DialPlanParent = "DialPlanParent";

        //MMIAccount
        public const string MMIAccount = "MMIAccount";
        public const string MMIAccountEntry = "MMIAccountEntry";
        /// <summary>
        /// These four values are plain words (ID, Name, Password, Level), so only the constant name
        /// shows that they belong to the MMIAccount group.
        /// </summary>
        public const string MMIAccountID = "ID";
        public const string MMIAccountName = "Name";
        public const string MMIAccountPwd = "Password";
        public const string MMIAccountLV = "Level";

        /// <summary>
        /// The pin constants map to the values MenuPwd and KLPwd, so their names and values differ;
        /// search by value when matching a config file.
        /// </summary>
        public const string PhoneAccount = "PhoneAccount";
        public const string PhoneAccountMenuPin = "MenuPwd";
        public const string PhoneAccountLockPin = "KLPwd";


        //Function key
        public const string StrFunctionKey = "Function_Key";
        public const string StrFunKeyEntry = "Function_Key_Entry";

        public const string StrNewTimeZone = "NewTimeZone";

        public const string StrNetModule = "NET_CONFIG_MODULE";

        public const string StrSelectTone = "Select_Your_Tone";

        public const string StrDefaultLang = "Default_Language ";
    }
}
