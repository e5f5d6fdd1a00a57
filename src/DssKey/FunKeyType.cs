namespace SolmeRo.DssKey
{
    /// <summary>
    /// dsskey type
    /// </summary>
    public enum FunKeyType
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 is not a named key type.
        /// </summary>
        MemoryKey = 1,
        Line,
        KeyEvent,
    };
}
