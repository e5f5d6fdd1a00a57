// Stand-in for VDS.Web's handler mappings: which handler type serves which verb and path.
using System;
using System.Collections.Generic;

namespace VDS.Web.Handlers
{
    public interface IHttpListenerHandler
    {
        bool IsReusable { get; }

        void ProcessRequest(HttpServerContext context);
    }

    public class HttpRequestMapping
    {
        public HttpRequestMapping(string verb, string path, Type handlerType)
        {
        }
    }

    public class HttpListenerHandlerCollection
    {
        public void AddMapping(HttpRequestMapping mapping)
        {
        }
    }
}
