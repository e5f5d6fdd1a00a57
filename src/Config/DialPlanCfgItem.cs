namespace SolmeRo.Config
{
    /// <summary>
    /// One dial plan rule and the element names it is written under: an entry named ListEntryName
    /// holding IdName = IdVal and RuleName = the rule, in the list at ListPath (named ListName,
    /// created under Parent when missing).
    /// </summary>
    public class DialPlanCfgItem
    {
        public string mRuleVal;

        /// <summary>
        /// The rule as the dial plan grid binds it.
        /// </summary>
        public string Rule
        {
            get { return mRuleVal; }
            set { mRuleVal = value; }
        }

        public string Parent { get; set; }
        public string ListPath { get; set; }
        public string ListName { get; set; }
        public string ListEntryName { get; set; }
        public string IdName { get; set; }
        public string IdVal { get; set; }
        public string RuleName { get; set; }
    }
}
