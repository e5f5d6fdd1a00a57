// Stand-in for VDS.Web's HttpServer: serves the program's handlers over the framework's
// HttpListener.
using System;
using System.Net;
using VDS.Web.Handlers;

namespace VDS.Web
{
    public class HttpServerContext
    {
        public HttpListenerRequest Request { get; private set; }

        public HttpListenerResponse Response { get; private set; }
    }

    public class HttpServer : IDisposable
    {
        public HttpServer(string host, int port, HttpListenerHandlerCollection handlers)
        {
        }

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
    }
}
