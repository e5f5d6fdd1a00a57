namespace SolmeRo.Config
{
    /// <summary>
    /// One value to write into a config file, at the node path (or, for text configs, the key)
    /// that XmlPath holds.
    /// </summary>
    public class CommCfgItem
    {
        public string XmlPath { get; set; }
        public string Value { get; set; }
    }
}
