namespace SolmeRo.DssKey
{
    /// <summary>
    /// One DSS key as the config file and the key editor see it. Type holds the config's type
    /// number until FunctionKeyHelper.parsefunKeyVal turns it into display text.
    /// </summary>
    public class FunctionKey
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public string Title { get; set; }
        public string Sip { get; set; }
        public string Subtype { get; set; }

        /// <summary>
        /// The subtype code the config file gave, kept so a code whose display text another code
        /// shares is saved back as it was.
        /// </summary>
        public string SubtypeCode { get; set; }
    }
}
