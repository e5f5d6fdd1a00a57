namespace SolmeRo.Comm
{
    /// <summary>
    /// Connection state of an inter-process pipe handle.
    /// </summary>
    public enum InterProcessConnectionState
    {
        NotSet = 0,
    }
}
