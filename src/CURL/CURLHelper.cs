/*
 * Runs device firmware uploads and config downloads on thread-pool workers through one
 * process-wide helper. The constructor starts libcurl globally and builds a Share that lets
 * transfers reuse DNS lookups and cookies, guarded by OnLock and OnUnlock. StopCURL, which the
 * finalizer also runs, frees the share and the global state, so no transfer should run after it.
 * Upload and GetConfigFile each hand a Device to a new CURLPerformer, retry up to three times, and
 * record the outcome on the Device.
 */
using System.IO;
using System.Text;
using System.Threading;
using SeasideResearch.LibCurlNet;
using SolmeRo.DB;
using SolmeRo.Config;

namespace SolmeRo.CURL
{
    class CURLHelper
    {
        /// <summary>
        /// The single instance, created lazily by GetInstance; the Upload worker reads it directly
        /// to set Processing.
        /// </summary>
        private static CURLHelper curlHelper = null;
        private bool processing;

        /// <summary>
        /// There is one monitor per kind of shared libcurl data, so DNS cache access and cookie
        /// access do not block each other.
        /// </summary>
        private object dnsLock = null;
        private object cookieLock = null;
        private object fileLock = null;
        private Share curlShare = null;

        private const string CFG_FILE = "config.xml";
        private const string CFG_DIR = "configTmp";

        /// <summary>
        /// The constructor is private, so instances come only from GetInstance. The lock objects
        /// are created before the share because OnLock and OnUnlock enter them as soon as any
        /// transfer uses the share.
        /// </summary>
        private CURLHelper()
        {
            dnsLock = new object();
            cookieLock = new object();
            fileLock = new object();
            Curl.GlobalInit((int)CURLinitFlag.CURL_GLOBAL_ALL);
            if (curlShare == null)
            {
                curlShare = new Share();
                curlShare.SetOpt(CURLSHoption.CURLSHOPT_LOCKFUNC, new Share.LockFunction(OnLock));
                curlShare.SetOpt(CURLSHoption.CURLSHOPT_UNLOCKFUNC, new Share.UnlockFunction(OnUnlock));
                // Only DNS and cookie data are shared, and each kind is registered by its own
                // SetOpt call.
                curlShare.SetOpt(CURLSHoption.CURLSHOPT_SHARE, CURLlockData.CURL_LOCK_DATA_DNS);
                curlShare.SetOpt(CURLSHoption.CURLSHOPT_SHARE, CURLlockData.CURL_LOCK_DATA_COOKIE);
            }
        }

        ~CURLHelper()
        {
            StopCURL();
        }

        /// <summary>
        /// The first call creates the instance, and later calls return that same object.
        /// </summary>
        public static CURLHelper GetInstance()
        {
            if (curlHelper == null)
            {
                curlHelper = new CURLHelper();
            }

            return curlHelper;
        }

        public bool Processing
        {
            get { return this.processing; }
            private set { this.processing = value; }
        }

        /// <summary>
        /// This is the lock callback installed on the share, which libcurl calls before touching
        /// shared data. Data kinds other than DNS or cookies take no lock here and none is released
        /// in OnUnlock, so every enter stays paired with an exit.
        /// </summary>
        private void OnLock(CURLlockData data, CURLlockAccess access, object extraData)
        {
            if (data == CURLlockData.CURL_LOCK_DATA_DNS)
            {
                Monitor.Enter(dnsLock);
            }
            else if (data == CURLlockData.CURL_LOCK_DATA_COOKIE)
            {
                Monitor.Enter(cookieLock);
            }
        }

        private void OnUnlock(CURLlockData data, object extraData)
        {
            if (data == CURLlockData.CURL_LOCK_DATA_DNS)
            {
                Monitor.Exit(dnsLock);
            }
            else if (data == CURLlockData.CURL_LOCK_DATA_COOKIE)
            {
                Monitor.Exit(cookieLock);
            }
        }

        /// <summary>
        /// Queues the upload and returns at once, so callers follow it through device.UpgradeState
        /// and Processing. CONNECT_FAIL and COMPLETE end the loop at once, while LOGIN_FAIL and
        /// UPLOAD_FAIL are retried. For example, LOGIN_FAIL, LOGIN_FAIL and then UPLOAD_FAIL stores
        /// UPLOAD_FAIL, because i == 2 is the last attempt, and that pass also clears Processing.
        /// </summary>
        public void Upload(Device device, string file)
        {
            ThreadPool.QueueUserWorkItem(
                delegate(object param)
                {
                    CURLHelper.curlHelper.Processing = true;
                    device.UpgradeState = SolmeRo.CURL.CURLConfig.UpgradeState.TRYING;
                    // One performer serves all attempts and clears its buffers before each
                    // request.
                    CURLPerformer performer = new CURLPerformer(curlShare, device);
                    int retryTimes = 3;
                    CURLConfig.UpgradeState state;
                    for (int i = 0; i < retryTimes; i++)
                    {
                        state = performer.UploadFile(device.Ip, device.Model, device.Account, device.Pin, file);
                        if (state == CURLConfig.UpgradeState.CONNECT_FAIL
                            || state == CURLConfig.UpgradeState.COMPLETE
                            || i == retryTimes - 1)
                        {
                            device.UpgradeState = state;
                            CURLHelper.curlHelper.Processing = false;
                            break;
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Queues a download of config.xml from the device. A null result is retried up to three
        /// times, and after three nulls nothing is written. On success the text is saved as
        /// configTmp/config&lt;Id&gt;.xml, so a device with Id 7 gets configTmp/config7.xml.
        /// </summary>
        public void GetConfigFile(Device device)
        {
            ThreadPool.QueueUserWorkItem(
                delegate(object param)
                {
                    CURLPerformer performer = new CURLPerformer(curlShare, device);
                    int retryTimes = 3;
                    string data;
                    for (int i = 0; i < retryTimes; i++)
                    {
                        data = performer.DownloadFile(device.Ip, device.Model, device.Account, device.Pin, CFG_FILE);
                        if (data != null)
                        {
                            if (!Directory.Exists(CFG_DIR))
                            {
                                Directory.CreateDirectory(CFG_DIR);
                            }
                            string fName = CFG_DIR + "/config" + device.Id + ".xml";
                            // Serialises writing and parsing across workers, so two downloads for
                            // the same Id cannot interleave in one file.
                            lock (this.fileLock)
                            {
                                bool written = false;
                                // FileMode.Create truncates any existing file, so each download
                                // replaces the previous copy.
                                using (FileStream fs = new FileStream(fName, FileMode.Create, FileAccess.Write, FileShare.Write))
                                {
                                    try
                                    {
                                        byte[] buffer = Encoding.GetEncoding("utf-8").GetBytes(data);
                                        fs.Write(buffer, 0, buffer.Length);
                                        written = true;
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Runs after the using block has closed the stream, so the parser
                                // sees the complete file; a file that could not be written is not
                                // parsed.
                                if (written)
                                    new DevCfgHunter(fName).Fetch(device);
                            }
                            break;
                        }
                    }
                }
            );
        }

        /// <summary>
        /// The share is cleaned up before the global cleanup; both the finalizer and direct callers
        /// reach this method.
        /// </summary>
        public void StopCURL()
        {
            curlShare.Cleanup();
            Curl.GlobalCleanup();
        }

    }
}
