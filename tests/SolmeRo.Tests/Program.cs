using System;
using System.IO;
using SolmeRo.DB;
using SolmeRo.NORVEVO;
using Xunit;

// The handlers are singletons over one database and one set of sockets, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeRo.Tests
{
    /// <summary>
    /// The program opens _sys/sysCfg.xml and db/config.db relative to its working folder; the
    /// tests share the output folder, which holds a copy of src/_sys. Tests that touch the network
    /// run only inside tests/run's private namespace: this host is 10.77.0.1 there, and the fake
    /// phones live on 10.77.0.2.
    /// </summary>
    static class Program
    {
        public const string PhoneIp = "10.77.0.2";

        private static readonly object startLock = new object();
        private static bool sipStarted = false;

        /// <summary>
        /// The build's output folder; the runner loads the test assembly from a shadow copy, so
        /// its Location is elsewhere.
        /// </summary>
        public static string OutputFolder
        {
            get { return Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath); }
        }

        /// <summary>
        /// Enters the working folder and creates the database, as LoginWindow does on load.
        /// </summary>
        public static void EnterWorkingFolder()
        {
            Environment.CurrentDirectory = OutputFolder;
            DBHelpler.GetInstance().InitDB();
        }

        /// <summary>
        /// Starts the SIP services once per test run, as MainWindow.OnLoaded does; SIPHandler
        /// can be set up only once, and its Teardown ends the process.
        /// </summary>
        public static SIPHandler StartSip()
        {
            EnterWorkingFolder();
            lock (startLock)
            {
                if (!sipStarted)
                {
                    SIPHandler.GetInstance().Setup();
                    sipStarted = true;
                }
            }
            return SIPHandler.GetInstance();
        }
    }
}
