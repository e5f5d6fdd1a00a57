namespace SolmeRo.NORVEVO
{
    class INotify
    {
        public INotify() { }
        /// <summary>
        /// Copies each argument into the matching property, while the parameterless constructor
        /// leaves every property at its initializer default of zero or null.
        /// </summary>
        public INotify(Priority priority, string destIp, int destPort, string srcIp, int srcPort, string eventVal, string msg)
        {
            // The enum is stored as its underlying integer, so Priority holds a number rather than
            // the enum value.
            Priority = (int)priority;  
            DestIp = destIp;
            DestPort = destPort;
            SourceIp = srcIp;
            SourcePort = srcPort;
            EventValue = eventVal;
            Message = msg;
        }

        public int Priority { get; set; } = 0;
        public string DestIp { get; set; } = null;
        public int DestPort { get; set; } = 0;
        public string SourceIp { get; set; } = null;
        public int SourcePort { get; set; } = 0;
        public string EventValue { get; set; } = null;
        public string Message { get; set; } = null;

        public override string ToString()
        {
            // Null string properties concatenate as empty text, so unset fields show blank after
            // their labels instead of throwing.
            return "Priority: " + Priority + "; Dest Ip: " + DestIp + "; Dest Port: " + DestPort + "; Source Ip: " + SourceIp + "; Source Port: " + SourcePort + "; Event Value: " + EventValue + "; Message: " + Message;
        }
    }
}
