// Stand-in for VDS.Web's HttpServer: serves the program's handlers over the framework's
// HttpListener.
using System;
using System.Net;
using System.Threading;
using VDS.Web.Handlers;

namespace VDS.Web
{
    public class HttpServerContext
    {
        internal HttpServerContext(HttpListenerContext context)
        {
            Request = context.Request;
            Response = context.Response;
        }

        public HttpListenerRequest Request { get; private set; }

        public HttpListenerResponse Response { get; private set; }
    }

    /// <summary>
    /// Listens on http://host:port/ and serves each request on a pool thread with a new handler of
    /// the first matching mapping's type; a request nothing maps gets 404, a handler that throws
    /// gets 500 where the status can still be set. The response is closed after the handler.
    /// </summary>
    public class HttpServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly HttpListenerHandlerCollection mHandlers;

        public HttpServer(string host, int port, HttpListenerHandlerCollection handlers)
        {
            mHandlers = handlers;
            mListener.Prefixes.Add("http://" + host + ":" + port + "/");
        }

        public void Start()
        {
            mListener.Start();
            Thread accept = new Thread(Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        private void Accept()
        {
            while (mListener.IsListening)
            {
                try
                {
                    ThreadPool.QueueUserWorkItem(Serve, mListener.GetContext());
                }
                catch (Exception)
                {
                    // Stop ends the wait for a request with an exception.
                }
            }
        }

        private void Serve(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            try
            {
                Type type = mHandlers.Find(context.Request.HttpMethod, context.Request.Url.AbsolutePath);
                if (type == null)
                    context.Response.StatusCode = 404;
                else
                    ((IHttpListenerHandler)Activator.CreateInstance(type)).ProcessRequest(new HttpServerContext(context));
            }
            catch (Exception)
            {
                try
                {
                    context.Response.StatusCode = 500;
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client has gone.
                }
            }
        }

        public void Stop()
        {
            mListener.Stop();
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
