// Stand-in for LumiSoft.Net's SIP stack: requests, responses and their transport over UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LumiSoft.Net.SIP.Message;

namespace LumiSoft.Net.SIP.Stack
{
    public static class SIP_Methods
    {
        public const string NOTIFY = "NOTIFY";
    }

    public static class SIP_ResponseCodes
    {
        public const string x200_Ok = "200 OK";
    }

    public class SIP_RequestLine
    {
        public string Method { get; set; }
        public AbsoluteUri Uri { get; set; }
        public string Version { get; set; }
    }

    public class SIP_ContactField
    {
        private string mValue;

        internal SIP_ContactField(string value)
        {
            mValue = value;
        }

        /// <summary>
        /// The first of the contacts that one header may list, separated by commas.
        /// </summary>
        public SIP_t_ContactParam GetTopMostValue()
        {
            bool quoted = false;
            bool bracketed = false;
            for (int i = 0; i < mValue.Length; i++)
            {
                char c = mValue[i];
                if (c == '"') quoted = !quoted;
                else if (!quoted && (c == '<' || c == '>')) bracketed = c == '<';
                else if (!quoted && !bracketed && c == ',') return new SIP_t_ContactParam(mValue.Substring(0, i));
            }
            return new SIP_t_ContactParam(mValue);
        }
    }

    /// <summary>
    /// A message's header lines in order, with the compact names of RFC 3261 7.3.3 written out.
    /// </summary>
    internal class HeaderList : List<KeyValuePair<string, string>>
    {
        private static readonly Dictionary<string, string> compactNames = new Dictionary<string, string>
        {
            { "v", "Via" }, { "f", "From" }, { "t", "To" }, { "i", "Call-ID" }, { "m", "Contact" },
            { "l", "Content-Length" }, { "c", "Content-Type" }, { "o", "Event" },
        };

        /// <summary>
        /// Reads header lines up to the empty line that ends them; a line that starts with white
        /// space continues the header before it. A line without a colon throws.
        /// </summary>
        public static HeaderList Read(Stream stream)
        {
            HeaderList headers = new HeaderList();
            StreamLineReader reader = new StreamLineReader(stream);
            string line;
            while ((line = reader.ReadLineString()) != null && line.Length > 0)
            {
                if ((line[0] == ' ' || line[0] == '\t') && headers.Count > 0)
                {
                    KeyValuePair<string, string> last = headers[headers.Count - 1];
                    headers[headers.Count - 1] = new KeyValuePair<string, string>(last.Key, last.Value + " " + line.Trim());
                    continue;
                }
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon).Trim();
                string fullName;
                headers.Add(compactNames.TryGetValue(name.ToLower(), out fullName) ? fullName : name, line.Substring(colon + 1).Trim());
            }
            return headers;
        }

        public static bool Is(KeyValuePair<string, string> header, string name)
        {
            return string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase);
        }

        public void Add(string name, string value)
        {
            Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// The first value of the header, or null.
        /// </summary>
        public string Get(string name)
        {
            foreach (KeyValuePair<string, string> header in this)
            {
                if (Is(header, name)) return header.Value;
            }
            return null;
        }

        /// <summary>
        /// The top Via value split at ';': the protocol and sent-by first, then the parameters.
        /// </summary>
        public string[] TopVia()
        {
            string via = Get("Via");
            if (via == null) return new string[0];
            string[] parts = via.Split(',')[0].Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }
            return parts;
        }

        public string Branch()
        {
            foreach (string param in TopVia())
            {
                if (param.StartsWith("branch=", StringComparison.OrdinalIgnoreCase)) return param.Substring(7);
            }
            return null;
        }

        public byte[] ToBytes(string startLine, byte[] body)
        {
            StringBuilder text = new StringBuilder(startLine + "\r\n");
            foreach (KeyValuePair<string, string> header in this)
            {
                text.Append(header.Key + ": " + header.Value + "\r\n");
            }
            text.Append("Content-Length: " + (body == null ? 0 : body.Length) + "\r\n\r\n");

            MemoryStream bytes = new MemoryStream();
            byte[] head = Encoding.UTF8.GetBytes(text.ToString());
            bytes.Write(head, 0, head.Length);
            if (body != null) bytes.Write(body, 0, body.Length);
            return bytes.ToArray();
        }
    }

    public class SIP_Request
    {
        internal readonly HeaderList Headers = new HeaderList();
        internal IPEndPoint RemoteEndPoint;

        public SIP_Request(string method)
        {
            RequestLine = new SIP_RequestLine();
            RequestLine.Method = method;
        }

        public SIP_RequestLine RequestLine { get; private set; }

        /// <summary>
        /// The first Contact header, or null when there is none.
        /// </summary>
        public SIP_ContactField Contact
        {
            get
            {
                string value = Headers.Get("Contact");
                return value == null ? null : new SIP_ContactField(value);
            }
        }

        public SIP_t_Event Event { get; set; }
        public byte[] Data { get; set; }
        public string ContentType { get; set; }

        /// <summary>
        /// Reads the header lines and the body that follow the request line; the body is
        /// Content-Length bytes, or the rest of the stream without that header.
        /// </summary>
        public void InternalParse(Stream stream)
        {
            int length = int.MaxValue;
            foreach (KeyValuePair<string, string> header in HeaderList.Read(stream))
            {
                if (HeaderList.Is(header, "Event")) Event = new SIP_t_Event(header.Value);
                else if (HeaderList.Is(header, "Content-Type")) ContentType = header.Value;
                else if (HeaderList.Is(header, "Content-Length")) length = int.Parse(header.Value);
                else Headers.Add(header);
            }

            MemoryStream body = new MemoryStream();
            byte[] buffer = new byte[4096];
            int count;
            while (body.Length < length && (count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length - body.Length))) > 0)
            {
                body.Write(buffer, 0, count);
            }
            Data = body.Length > 0 ? body.ToArray() : null;
        }

        /// <summary>
        /// The sender of a received request; null for one built here.
        /// </summary>
        public IPEndPoint GetRemoteEndPoint()
        {
            return RemoteEndPoint;
        }

        internal byte[] ToBytes()
        {
            HeaderList headers = new HeaderList();
            headers.AddRange(Headers);
            if (Event != null) headers.Add("Event", Event.ToStringValue());
            if (ContentType != null) headers.Add("Content-Type", ContentType);
            return headers.ToBytes(RequestLine.Method + " " + RequestLine.Uri + " " + RequestLine.Version, Data);
        }
    }

    public class SIP_Response
    {
        internal readonly HeaderList Headers = new HeaderList();
        internal string StatusLine;
    }

    public class SIP_ServerTransaction
    {
        private Socket mSocket;
        private IPEndPoint mRemoteEP;

        internal SIP_ServerTransaction(Socket socket, IPEndPoint remoteEP)
        {
            mSocket = socket;
            mRemoteEP = remoteEP;
        }

        /// <summary>
        /// Sends the response to the request's sender from the socket the request came in on.
        /// </summary>
        public void SendResponse(SIP_Response response)
        {
            mSocket.SendTo(response.Headers.ToBytes(response.StatusLine, null), mRemoteEP);
        }
    }

    public class SIP_RequestReceivedEventArgs : EventArgs
    {
        internal SIP_RequestReceivedEventArgs(SIP_Request request, SIP_ServerTransaction serverTransaction)
        {
            Request = request;
            ServerTransaction = serverTransaction;
        }

        public SIP_Request Request { get; private set; }
        public SIP_ServerTransaction ServerTransaction { get; private set; }
    }

    /// <summary>
    /// A client transaction without retransmission: one send, then Completed once, on the first
    /// final response or after TIMEOUT ms.
    /// </summary>
    public class SIP_RequestSender
    {
        private const int TIMEOUT = 4000;

        private SIP_Stack mStack;
        private SIP_Request mRequest;
        private Timer mTimer;
        private int mCompleted = 0;

        internal SIP_RequestSender(SIP_Stack stack, SIP_Request request)
        {
            mStack = stack;
            mRequest = request;
        }

        public event EventHandler Completed;

        /// <summary>
        /// Sends the request to its URI's host and port (5060 by default) from the socket bound to
        /// the address its Via names. A request that cannot be sent completes at once.
        /// </summary>
        public void Start()
        {
            mTimer = new Timer(state => Complete(), null, TIMEOUT, Timeout.Infinite);
            try
            {
                string[] hostPort = SIP_Stack.HostPort(mRequest.RequestLine.Uri).Split(':');
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(hostPort[0]), hostPort.Length > 1 ? int.Parse(hostPort[1]) : 5060);
                string[] via = mRequest.Headers.TopVia();
                string sentBy = via.Length > 0 ? via[0].Substring(via[0].LastIndexOf(' ') + 1).Split(':')[0] : null;

                mStack.AddPending(mRequest.Headers.Branch(), this);
                mStack.GetSocket(sentBy).SendTo(mRequest.ToBytes(), remoteEP);
            }
            catch (Exception)
            {
                Complete();
            }
        }

        internal void Complete()
        {
            if (Interlocked.Exchange(ref mCompleted, 1) == 1) return;
            mTimer.Dispose();
            mStack.RemovePending(mRequest.Headers.Branch());
            if (Completed != null) Completed(this, EventArgs.Empty);
        }
    }

    public class SIP_Stack : IDisposable
    {
        private readonly List<Socket> mSockets = new List<Socket>();
        private readonly Dictionary<string, SIP_RequestSender> mPending = new Dictionary<string, SIP_RequestSender>();
        private volatile bool mRunning = false;

        public IPBindInfo[] BindInfo { get; set; }

        /// <summary>
        /// Raised on a receiving thread for each request that arrives.
        /// </summary>
        public event EventHandler<SIP_RequestReceivedEventArgs> RequestReceived;

        /// <summary>
        /// Binds a UDP socket, broadcast allowed, for each bind info. IPAddress.Any stands for each
        /// local IPv4 address, so that a socket of another part bound to the wildcard address on
        /// the same port (the multicast receiver) still gets the multicast, while unicast comes
        /// here. An address that cannot be bound is left out, unless none can. One thread receives
        /// on each socket.
        /// </summary>
        public void Start()
        {
            mRunning = true;
            foreach (IPBindInfo info in BindInfo)
            {
                SocketException error = null;
                int bound = 0;
                foreach (IPAddress ip in info.IP.Equals(IPAddress.Any) ? LocalAddresses() : new List<IPAddress> { info.IP })
                {
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.EnableBroadcast = true;
                    try
                    {
                        socket.Bind(new IPEndPoint(ip, info.Port));
                    }
                    catch (SocketException x)
                    {
                        socket.Close();
                        error = x;
                        continue;
                    }
                    bound++;
                    lock (mSockets)
                    {
                        mSockets.Add(socket);
                    }
                    Thread thread = new Thread(() => Receive(socket));
                    thread.IsBackground = true;
                    thread.Start();
                }
                if (bound == 0 && error != null) throw error;
            }
        }

        /// <summary>
        /// Closes the sockets, which ends their receiving threads.
        /// </summary>
        public void Stop()
        {
            mRunning = false;
            lock (mSockets)
            {
                foreach (Socket socket in mSockets)
                {
                    socket.Close();
                }
                mSockets.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// A request from the From address to the To address, with a new branch, tag and Call-ID.
        /// </summary>
        public SIP_Request CreateRequest(string method, SIP_t_NameAddress to, SIP_t_NameAddress from)
        {
            string sentBy = HostPort(from.Uri);
            SIP_Request request = new SIP_Request(method);
            request.RequestLine.Uri = to.Uri;
            request.RequestLine.Version = "SIP/2.0";
            request.Headers.Add("Via", "SIP/2.0/UDP " + sentBy + ";branch=z9hG4bK" + NewId());
            request.Headers.Add("Max-Forwards", "70");
            request.Headers.Add("From", "<" + from.Uri + ">;tag=" + NewId());
            request.Headers.Add("To", "<" + to.Uri + ">");
            request.Headers.Add("Call-ID", NewId() + "@" + sentBy.Split(':')[0]);
            request.Headers.Add("CSeq", "1 " + method);
            request.Headers.Add("Contact", "<" + from.Uri + ">");
            return request;
        }

        /// <summary>
        /// A response to request with its Via, From, To, Call-ID and CSeq; To gets a tag when it
        /// has none (RFC 3261 8.2.6.2).
        /// </summary>
        public SIP_Response CreateResponse(string statusCode_reasonText, SIP_Request request)
        {
            SIP_Response response = new SIP_Response();
            response.StatusLine = "SIP/2.0 " + statusCode_reasonText;
            foreach (string name in new string[] { "Via", "From", "To", "Call-ID", "CSeq" })
            {
                foreach (KeyValuePair<string, string> header in request.Headers)
                {
                    if (!HeaderList.Is(header, name)) continue;
                    bool tagged = name != "To" || header.Value.IndexOf(";tag=", StringComparison.OrdinalIgnoreCase) >= 0;
                    response.Headers.Add(name, tagged ? header.Value : header.Value + ";tag=" + NewId());
                }
            }
            return response;
        }

        public SIP_RequestSender CreateRequestSender(SIP_Request request)
        {
            return new SIP_RequestSender(this, request);
        }

        /// <summary>
        /// The host and port of a URI such as "sip:user@host:port;params".
        /// </summary>
        internal static string HostPort(AbsoluteUri uri)
        {
            string value = uri.Value.Split(';', '?')[0];
            return value.Substring(value.IndexOf('@') + 1);
        }

        internal void AddPending(string branch, SIP_RequestSender sender)
        {
            lock (mPending)
            {
                mPending[branch] = sender;
            }
        }

        internal void RemovePending(string branch)
        {
            lock (mPending)
            {
                mPending.Remove(branch);
            }
        }

        /// <summary>
        /// The socket bound to host, else the first not on loopback, else the first.
        /// </summary>
        internal Socket GetSocket(string host)
        {
            lock (mSockets)
            {
                foreach (Socket socket in mSockets)
                {
                    if (((IPEndPoint)socket.LocalEndPoint).Address.ToString() == host) return socket;
                }
                foreach (Socket socket in mSockets)
                {
                    if (!IPAddress.IsLoopback(((IPEndPoint)socket.LocalEndPoint).Address)) return socket;
                }
                return mSockets[0];
            }
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        private static List<IPAddress> LocalAddresses()
        {
            List<IPAddress> addresses = new List<IPAddress>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation info in ni.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork && !addresses.Contains(info.Address))
                    {
                        addresses.Add(info.Address);
                    }
                }
            }
            return addresses;
        }

        private void Receive(Socket socket)
        {
            byte[] buffer = new byte[65535];
            while (mRunning)
            {
                EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try
                {
                    count = socket.ReceiveFrom(buffer, ref remoteEP);
                }
                catch (SocketException)
                {
                    // Windows reports here an ICMP port unreachable for an earlier send; after
                    // Stop the loop ends.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                try
                {
                    Process(socket, (IPEndPoint)remoteEP, new MemoryStream(buffer, 0, count));
                }
                catch (Exception)
                {
                    // A datagram that is not SIP is dropped.
                }
            }
        }

        /// <summary>
        /// A request is raised with RequestReceived; a final response completes the sender whose
        /// branch its top Via carries. Anything else throws.
        /// </summary>
        private void Process(Socket socket, IPEndPoint remoteEP, Stream stream)
        {
            string[] first = new StreamLineReader(stream).ReadLineString().Split(' ');
            if (first[0] == "SIP/2.0")
            {
                int code = int.Parse(first[1]);
                string branch = HeaderList.Read(stream).Branch();
                SIP_RequestSender sender = null;
                lock (mPending)
                {
                    if (code >= 200 && branch != null) mPending.TryGetValue(branch, out sender);
                }
                if (sender != null) sender.Complete();
                return;
            }

            if (first.Length != 3 || first[2] != "SIP/2.0")
            {
                throw new FormatException("Not a SIP message.");
            }
            SIP_Request request = new SIP_Request(first[0]);
            request.RequestLine.Uri = AbsoluteUri.Parse(first[1]);
            request.RequestLine.Version = first[2];
            request.InternalParse(stream);
            request.RemoteEndPoint = remoteEP;
            if (RequestReceived != null)
            {
                RequestReceived(this, new SIP_RequestReceivedEventArgs(request, new SIP_ServerTransaction(socket, remoteEP)));
            }
        }
    }
}
