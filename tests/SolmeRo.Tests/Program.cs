using System;
using System.IO;
using Xunit;

// The handlers are singletons over one database and one set of sockets, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeRo.Tests
{
    /// <summary>
    /// The program opens _sys/sysCfg.xml and db/config.db relative to its working folder; the
    /// tests share the output folder, which holds a copy of src/_sys.
    /// </summary>
    static class Program
    {
        public static void EnterWorkingFolder()
        {
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        }
    }
}
