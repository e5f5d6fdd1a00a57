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
            IP = ip;
            Port = port;
        }

        internal IPAddress IP { get; private set; }
        internal int Port { get; private set; }
    }

    public class StreamLineReader
    {
        private Stream mStream;

        public StreamLineReader(Stream stream)
        {
            mStream = stream;
            Encoding = "utf-8";
        }

        /// <summary>
        /// The name of the encoding the lines are decoded with.
        /// </summary>
        public string Encoding { get; set; }

        /// <summary>
        /// One line without its CR LF, or null at the end of the stream. Reads byte by byte, so
        /// the stream is left right after the line for the next reader.
        /// </summary>
        public string ReadLineString()
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = mStream.ReadByte()) != -1 && b != '\n')
            {
                line.WriteByte((byte)b);
            }
            if (b == -1 && line.Length == 0) return null;

            byte[] bytes = line.ToArray();
            int length = bytes.Length > 0 && bytes[bytes.Length - 1] == '\r' ? bytes.Length - 1 : bytes.Length;
            return System.Text.Encoding.GetEncoding(Encoding).GetString(bytes, 0, length);
        }
    }

    public class AbsoluteUri
    {
        internal string Scheme { get; private set; }

        /// <summary>
        /// The URI without its scheme, e.g. "user@host:port" for "sip:user@host:port".
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Throws ArgumentException for text that has no scheme.
        /// </summary>
        public static AbsoluteUri Parse(string value)
        {
            int colon = value.IndexOf(':');
            if (colon < 1)
            {
                throw new ArgumentException("Invalid URI: " + value);
            }
            AbsoluteUri uri = new AbsoluteUri();
            uri.Scheme = value.Substring(0, colon).ToLower();
            uri.Value = value.Substring(colon + 1);
            return uri;
        }

        public override string ToString()
        {
            return Scheme + ":" + Value;
        }
    }
}
