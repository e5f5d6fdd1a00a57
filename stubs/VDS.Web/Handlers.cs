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

    /// <summary>
    /// Verb and path are matched without regard to case; "*" matches every verb or path.
    /// </summary>
    public class HttpRequestMapping
    {
        private readonly string mVerb;
        private readonly string mPath;

        public HttpRequestMapping(string verb, string path, Type handlerType)
        {
            mVerb = verb;
            mPath = path;
            HandlerType = handlerType;
        }

        internal Type HandlerType { get; private set; }

        internal bool Matches(string verb, string path)
        {
            return (mVerb == "*" || string.Equals(mVerb, verb, StringComparison.OrdinalIgnoreCase))
                && (mPath == "*" || string.Equals(mPath, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class HttpListenerHandlerCollection
    {
        private readonly List<HttpRequestMapping> mMappings = new List<HttpRequestMapping>();

        public void AddMapping(HttpRequestMapping mapping)
        {
            mMappings.Add(mapping);
        }

        /// <summary>
        /// The handler type of the first mapping that matches, or null.
        /// </summary>
        internal Type Find(string verb, string path)
        {
            foreach (HttpRequestMapping mapping in mMappings)
            {
                if (mapping.Matches(verb, path))
                    return mapping.HandlerType;
            }
            return null;
        }
    }
}
