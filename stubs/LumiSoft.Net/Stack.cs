// Stand-in for LumiSoft.Net's SIP stack: requests, responses and their transport over UDP.
using System;
using System.IO;
using System.Net;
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
        public SIP_t_ContactParam GetTopMostValue()
        {
            throw new NotImplementedException();
        }
    }

    public class SIP_Request
    {
        public SIP_Request(string method)
        {
            RequestLine = new SIP_RequestLine();
            RequestLine.Method = method;
        }

        public SIP_RequestLine RequestLine { get; private set; }
        public SIP_ContactField Contact { get; private set; }
        public SIP_t_Event Event { get; set; }
        public byte[] Data { get; set; }
        public string ContentType { get; set; }

        public void InternalParse(Stream stream)
        {
            throw new NotImplementedException();
        }

        public IPEndPoint GetRemoteEndPoint()
        {
            throw new NotImplementedException();
        }
    }

    public class SIP_Response
    {
    }

    public class SIP_ServerTransaction
    {
        public void SendResponse(SIP_Response response)
        {
            throw new NotImplementedException();
        }
    }

    public class SIP_RequestReceivedEventArgs : EventArgs
    {
        public SIP_Request Request { get; private set; }
        public SIP_ServerTransaction ServerTransaction { get; private set; }
    }

    public class SIP_RequestSender
    {
        public event EventHandler Completed;

        public void Start()
        {
            throw new NotImplementedException();
        }
    }

    public class SIP_Stack : IDisposable
    {
        public IPBindInfo[] BindInfo { get; set; }

        public event EventHandler<SIP_RequestReceivedEventArgs> RequestReceived;

        public void Start()
        {
            throw new NotImplementedException();
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }

        public SIP_Request CreateRequest(string method, SIP_t_NameAddress to, SIP_t_NameAddress from)
        {
            throw new NotImplementedException();
        }

        public SIP_Response CreateResponse(string statusCode_reasonText, SIP_Request request)
        {
            throw new NotImplementedException();
        }

        public SIP_RequestSender CreateRequestSender(SIP_Request request)
        {
            throw new NotImplementedException();
        }
    }
}
