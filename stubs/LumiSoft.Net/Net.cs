// Stand-in for LumiSoft.Net's general types that the SIP code uses: line reading, URIs and the
// address a stack binds to.
using System;
using System.IO;
using System.Net;

namespace LumiSoft.Net
{
    public enum BindInfoProtocol
    {
        UDP,
    }

    public class IPBindInfo
    {
        public IPBindInfo(string hostName, BindInfoProtocol protocol, IPAddress ip, int port)
        {
        }
    }

    public class StreamLineReader
    {
        public StreamLineReader(Stream stream)
        {
        }

        public string Encoding { get; set; }

        public string ReadLineString()
        {
            throw new NotImplementedException();
        }
    }

    public class AbsoluteUri
    {
        public string Value { get; private set; }

        public static AbsoluteUri Parse(string value)
        {
            throw new NotImplementedException();
        }
    }
}
