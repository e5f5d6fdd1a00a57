// Stand-in for LibCurlNet (SeasideResearch.LibCurlNet), the .NET binding of libcurl: the calls the
// program makes, done with the framework's HttpWebRequest. As in libcurl, an Easy handle keeps its
// options between transfers, follows redirects itself when asked, reports an HTTP error status as a
// normal answer (CURLE_OK), and hands the write and header callbacks each chunk in an array of
// exactly its length. Cookies are kept in memory only: COOKIEFILE and COOKIEJAR turn the cookie
// engine on, but no file is read or written. No proxy is used.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SeasideResearch.LibCurlNet
{
    public enum CURLinitFlag
    {
        CURL_GLOBAL_ALL = 3,
    }

    public enum CURLcode
    {
        CURLE_OK = 0,
        CURLE_URL_MALFORMAT = 3,
        CURLE_COULDNT_RESOLVE_HOST = 6,
        CURLE_COULDNT_CONNECT = 7,
        CURLE_READ_ERROR = 26,
        CURLE_OPERATION_TIMEOUTED = 28,
        CURLE_RECV_ERROR = 56,
    }

    public enum CURLoption
    {
        CURLOPT_WRITEDATA,
        CURLOPT_URL,
        CURLOPT_POSTFIELDS,
        CURLOPT_HTTPPOST,
        CURLOPT_HTTPHEADER,
        CURLOPT_WRITEHEADER,
        CURLOPT_COOKIEFILE,
        CURLOPT_TIMEOUT,
        CURLOPT_POST,
        CURLOPT_FOLLOWLOCATION,
        CURLOPT_WRITEFUNCTION,
        CURLOPT_PROGRESSFUNCTION,
        CURLOPT_HEADERFUNCTION,
        CURLOPT_COOKIEJAR,
        CURLOPT_POSTFIELDSIZE,
        CURLOPT_HTTPGET,
        CURLOPT_SHARE,
        CURLOPT_NOPROGRESS,
    }

    public enum CURLSHoption
    {
        CURLSHOPT_SHARE,
        CURLSHOPT_LOCKFUNC,
        CURLSHOPT_UNLOCKFUNC,
    }

    public enum CURLlockData
    {
        CURL_LOCK_DATA_COOKIE = 2,
        CURL_LOCK_DATA_DNS = 3,
    }

    public enum CURLlockAccess
    {
        CURL_LOCK_ACCESS_SHARED = 1,
        CURL_LOCK_ACCESS_SINGLE = 2,
    }

    public enum CURLformoption
    {
        CURLFORM_COPYNAME,
        CURLFORM_FILE,
        CURLFORM_CONTENTTYPE,
        CURLFORM_END,
    }

    /// <summary>
    /// The framework's HTTP classes need no process-wide set-up or tear-down.
    /// </summary>
    public static class Curl
    {
        public static void GlobalInit(int flags)
        {
        }

        public static void GlobalCleanup()
        {
        }
    }

    /// <summary>
    /// Data shared by the Easy handles that use this share. Shared cookies are read and written
    /// only between the lock and unlock callbacks. The framework resolves and caches host names
    /// itself, so sharing DNS is only recorded.
    /// </summary>
    public class Share
    {
        public delegate void LockFunction(CURLlockData data, CURLlockAccess access, object userData);
        public delegate void UnlockFunction(CURLlockData data, object userData);

        private LockFunction mLock = null;
        private UnlockFunction mUnlock = null;
        private bool mSharesCookies = false;
        private CookieContainer mCookies = new CookieContainer();

        public void SetOpt(CURLSHoption option, object parameter)
        {
            switch (option)
            {
                case CURLSHoption.CURLSHOPT_LOCKFUNC:
                    mLock = (LockFunction)parameter;
                    break;
                case CURLSHoption.CURLSHOPT_UNLOCKFUNC:
                    mUnlock = (UnlockFunction)parameter;
                    break;
                case CURLSHoption.CURLSHOPT_SHARE:
                    if ((CURLlockData)parameter == CURLlockData.CURL_LOCK_DATA_COOKIE)
                        mSharesCookies = true;
                    break;
            }
        }

        /// <summary>
        /// Forgets the shared cookies.
        /// </summary>
        public void Cleanup()
        {
            // curl_share_cleanup refuses a share that is still set on a handle; here Cleanup
            // always goes ahead, and handles still using the share carry on with an empty cookie
            // store.
            mCookies = new CookieContainer();
        }

        internal bool SharesCookies
        {
            get { return mSharesCookies; }
        }

        internal void WithCookies(CURLlockAccess access, Action<CookieContainer> use)
        {
            if (mLock != null)
                mLock(CURLlockData.CURL_LOCK_DATA_COOKIE, access, null);
            try
            {
                use(mCookies);
            }
            finally
            {
                if (mUnlock != null)
                    mUnlock(CURLlockData.CURL_LOCK_DATA_COOKIE, null);
            }
        }
    }

    public class Slist
    {
        internal readonly List<string> Strings = new List<string>();

        public void Append(string str)
        {
            Strings.Add(str);
        }
    }

    /// <summary>
    /// A multipart/form-data body: one part per section, each a file sent under a field name.
    /// </summary>
    public class MultiPartForm
    {
        private class Section
        {
            public string Name = "";
            public string File = null;
            /// <summary>
            /// Without CURLFORM_CONTENTTYPE, every file part is sent as application/octet-stream
            /// here, whereas libcurl guesses the type from a few file extensions such as .txt or
            /// .jpg.
            /// </summary>
            public string ContentType = "application/octet-stream";
        }

        private readonly List<Section> mSections = new List<Section>();

        /// <summary>
        /// Options and their values in pairs, ending with CURLFORM_END.
        /// </summary>
        public void AddSection(params object[] options)
        {
            Section section = new Section();
            for (int i = 0; i < options.Length && (CURLformoption)options[i] != CURLformoption.CURLFORM_END; i += 2)
            {
                string value = (string)options[i + 1];
                switch ((CURLformoption)options[i])
                {
                    case CURLformoption.CURLFORM_COPYNAME:
                        section.Name = value;
                        break;
                    case CURLformoption.CURLFORM_FILE:
                        section.File = value;
                        break;
                    case CURLformoption.CURLFORM_CONTENTTYPE:
                        section.ContentType = value;
                        break;
                }
            }
            mSections.Add(section);
        }

        public void Free()
        {
            mSections.Clear();
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private byte[] Head(Section section, string boundary)
        {
            string fileName = section.File == null ? "" : "; filename=\"" + Path.GetFileName(section.File) + "\"";
            return Latin1.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + section.Name + "\""
                + fileName + "\r\nContent-Type: " + section.ContentType + "\r\n\r\n");
        }

        private byte[] Tail(string boundary)
        {
            return Latin1.GetBytes("--" + boundary + "--\r\n");
        }

        /// <summary>
        /// The body's length in bytes; throws as reading the files would when one is missing.
        /// </summary>
        internal long Length(string boundary)
        {
            long length = Tail(boundary).Length;
            foreach (Section section in mSections)
            {
                length += Head(section, boundary).Length + 2;
                if (section.File != null)
                    length += new FileInfo(section.File).Length;
            }
            return length;
        }

        /// <summary>
        /// Writes the body, telling sent how many bytes have gone after each block.
        /// </summary>
        internal void Write(Stream output, string boundary, Action<long> sent)
        {
            long done = 0;
            Action<byte[], int> put = (bytes, count) =>
            {
                output.Write(bytes, 0, count);
                done += count;
                sent(done);
            };
            byte[] buffer = new byte[64 * 1024];
            foreach (Section section in mSections)
            {
                byte[] head = Head(section, boundary);
                put(head, head.Length);
                if (section.File != null)
                {
                    using (FileStream file = System.IO.File.OpenRead(section.File))
                    {
                        int n;
                        while ((n = file.Read(buffer, 0, buffer.Length)) > 0)
                            put(buffer, n);
                    }
                }
                put(new byte[] { 13, 10 }, 2);
            }
            byte[] tail = Tail(boundary);
            put(tail, tail.Length);
        }
    }

    public class Easy
    {
        public delegate int WriteFunction(byte[] buf, int size, int nmemb, object extraData);
        public delegate int HeaderFunction(byte[] buf, int size, int nmemb, object extraData);
        public delegate int ProgressFunction(object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow);

        /// <summary>
        /// What the next Perform sends: the last of HTTPGET, POST, POSTFIELDS and HTTPPOST to be
        /// set decides, as in libcurl.
        /// </summary>
        private enum Method
        {
            Get,
            Post,
            Form,
        }

        private const int MAX_REDIRECTS = 50;
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        private string mUrl = null;
        private Method mMethod = Method.Get;
        private string mPostFields = null;
        private long mPostFieldSize = -1;
        private MultiPartForm mForm = null;
        private Slist mHeaders = null;
        private Share mShare = null;
        private WriteFunction mWrite = null;
        private object mWriteData = null;
        private HeaderFunction mHeader = null;
        private object mHeaderData = null;
        private ProgressFunction mProgress = null;
        private bool mNoProgress = true;
        private bool mCookieEngine = false;
        private CookieContainer mCookies = new CookieContainer();
        private bool mFollow = false;
        private int mTimeout = 0;

        public void SetOpt(CURLoption option, object parameter)
        {
            switch (option)
            {
                case CURLoption.CURLOPT_URL:
                    mUrl = (string)parameter;
                    break;
                case CURLoption.CURLOPT_HTTPGET:
                    if (Convert.ToBoolean(parameter))
                        mMethod = Method.Get;
                    break;
                case CURLoption.CURLOPT_POST:
                    mMethod = Convert.ToBoolean(parameter) ? Method.Post : Method.Get;
                    break;
                case CURLoption.CURLOPT_POSTFIELDS:
                    mPostFields = (string)parameter;
                    mMethod = Method.Post;
                    break;
                case CURLoption.CURLOPT_POSTFIELDSIZE:
                    mPostFieldSize = Convert.ToInt64(parameter);
                    break;
                case CURLoption.CURLOPT_HTTPPOST:
                    mForm = (MultiPartForm)parameter;
                    mMethod = Method.Form;
                    break;
                case CURLoption.CURLOPT_HTTPHEADER:
                    mHeaders = (Slist)parameter;
                    break;
                case CURLoption.CURLOPT_SHARE:
                    mShare = (Share)parameter;
                    break;
                case CURLoption.CURLOPT_WRITEFUNCTION:
                    mWrite = (WriteFunction)parameter;
                    break;
                case CURLoption.CURLOPT_WRITEDATA:
                    mWriteData = parameter;
                    break;
                case CURLoption.CURLOPT_HEADERFUNCTION:
                    mHeader = (HeaderFunction)parameter;
                    break;
                case CURLoption.CURLOPT_WRITEHEADER:
                    mHeaderData = parameter;
                    break;
                case CURLoption.CURLOPT_PROGRESSFUNCTION:
                    mProgress = (ProgressFunction)parameter;
                    break;
                case CURLoption.CURLOPT_NOPROGRESS:
                    mNoProgress = Convert.ToBoolean(parameter);
                    break;
                case CURLoption.CURLOPT_COOKIEFILE:
                case CURLoption.CURLOPT_COOKIEJAR:
                    mCookieEngine |= parameter != null;
                    break;
                case CURLoption.CURLOPT_FOLLOWLOCATION:
                    mFollow = Convert.ToBoolean(parameter);
                    break;
                case CURLoption.CURLOPT_TIMEOUT:
                    mTimeout = Convert.ToInt32(parameter);
                    break;
            }
        }

        /// <summary>
        /// One transfer with the options set so far. The progress callback, when set and switched
        /// on with CURLOPT_NOPROGRESS false, is told the upload's total and sent bytes after each
        /// block of a request body.
        /// </summary>
        public CURLcode Perform()
        {
            Stopwatch clock = Stopwatch.StartNew();
            Uri uri;
            if (mUrl == null || !Uri.TryCreate(mUrl.IndexOf("://") < 0 ? "http://" + mUrl : mUrl, UriKind.Absolute, out uri))
                return CURLcode.CURLE_URL_MALFORMAT;

            string boundary = "------------------------" + Guid.NewGuid().ToString("N").Substring(0, 16);
            long formLength = 0;
            if (mMethod == Method.Form)
            {
                try
                {
                    formLength = mForm.Length(boundary);
                }
                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
                {
                    return CURLcode.CURLE_READ_ERROR;
                }
            }

            Method method = mMethod;
            try
            {
                for (int hop = 0; ; hop++)
                {
                    using (HttpWebResponse response = Exchange(uri, method, boundary, formLength, clock))
                    {
                        ReportHead(response);
                        KeepCookies(uri, response);
                        int status = (int)response.StatusCode;
                        string location = response.Headers["Location"];
                        if (mFollow && status >= 300 && status < 400 && location != null && hop < MAX_REDIRECTS)
                        {
                            // Like libcurl, a POST answered by 301, 302 or 303 goes on as a GET.
                            if (status == 303 || ((status == 301 || status == 302) && method != Method.Get))
                                method = Method.Get;
                            uri = new Uri(uri, location);
                            continue;
                        }
                        ReadBody(response, clock);
                        return CURLcode.CURLE_OK;
                    }
                }
            }
            catch (Exception x) when (x is WebException || x is IOException || x is SocketException)
            {
                WebException web = x as WebException ?? x.InnerException as WebException;
                WebExceptionStatus reason = web == null ? WebExceptionStatus.UnknownError : web.Status;
                if (reason == WebExceptionStatus.ConnectFailure)
                    return CURLcode.CURLE_COULDNT_CONNECT;
                if (reason == WebExceptionStatus.NameResolutionFailure)
                    return CURLcode.CURLE_COULDNT_RESOLVE_HOST;
                if (reason == WebExceptionStatus.Timeout || (mTimeout > 0 && clock.ElapsedMilliseconds >= mTimeout * 1000L))
                    return CURLcode.CURLE_OPERATION_TIMEOUTED;
                // Every other failure, a TLS failure or an error while sending included, is
                // reported here as CURLE_RECV_ERROR, whereas libcurl has separate codes for them,
                // e.g. CURLE_SEND_ERROR.
                return CURLcode.CURLE_RECV_ERROR;
            }
        }

        /// <summary>
        /// Drops the handle's own cookies; the handle holds nothing else to free.
        /// </summary>
        public void Cleanup()
        {
            // curl_easy_cleanup frees the handle; this one keeps its options and can Perform
            // again.
            mCookies = new CookieContainer();
        }

        /// <summary>
        /// Milliseconds left of the whole-transfer limit; throws a timeout when none are.
        /// </summary>
        private int TimeLeft(Stopwatch clock)
        {
            if (mTimeout <= 0)
                return System.Threading.Timeout.Infinite;
            long left = mTimeout * 1000L - clock.ElapsedMilliseconds;
            if (left <= 0)
                throw new WebException("Operation timed out", WebExceptionStatus.Timeout);
            return (int)left;
        }

        private HttpWebResponse Exchange(Uri uri, Method method, string boundary, long formLength, Stopwatch clock)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = TimeLeft(clock);
            if (mHeaders != null)
            {
                foreach (string line in mHeaders.Strings)
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0)
                        continue;
                    string name = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                        request.KeepAlive = !value.Equals("close", StringComparison.OrdinalIgnoreCase);
                    else
                        request.Headers[name] = value;
                }
            }
            string cookies = null;
            WithCookies(CURLlockAccess.CURL_LOCK_ACCESS_SHARED, jar => cookies = jar.GetCookieHeader(uri));
            if (!string.IsNullOrEmpty(cookies))
                request.Headers[HttpRequestHeader.Cookie] = cookies;

            request.Method = method == Method.Get ? "GET" : "POST";
            if (method != Method.Get)
            {
                request.AllowWriteStreamBuffering = false;
                if (method == Method.Post)
                {
                    byte[] fields = Encoding.UTF8.GetBytes(mPostFields ?? "");
                    long size = mPostFieldSize >= 0 && mPostFieldSize < fields.Length ? mPostFieldSize : fields.Length;
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = size;
                    using (Stream output = request.GetRequestStream())
                    {
                        output.Write(fields, 0, (int)size);
                    }
                    Progress(size, clock)(size);
                }
                else
                {
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    request.ContentLength = formLength;
                    using (Stream output = request.GetRequestStream())
                    {
                        mForm.Write(output, boundary, Progress(formLength, clock));
                    }
                }
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException x) when (x.Response is HttpWebResponse)
            {
                return (HttpWebResponse)x.Response;
            }
        }

        /// <summary>
        /// Reports sent bytes of total to the progress callback and keeps to the time limit.
        /// </summary>
        private Action<long> Progress(long total, Stopwatch clock)
        {
            return done =>
            {
                TimeLeft(clock);
                // The callback's return value is ignored, so a nonzero return does not abort the
                // transfer as it does in libcurl. The download figures are always 0, and the
                // callback is not called while the response body is read.
                if (mProgress != null && !mNoProgress)
                    mProgress(null, 0, 0, total, done);
            };
        }

        /// <summary>
        /// The status line, each header line and the closing blank line, each with its CRLF.
        /// </summary>
        private void ReportHead(HttpWebResponse response)
        {
            if (mHeader == null)
                return;
            List<string> lines = new List<string>();
            lines.Add("HTTP/" + response.ProtocolVersion + " " + (int)response.StatusCode + " " + response.StatusDescription);
            WebHeaderCollection headers = response.Headers;
            for (int i = 0; i < headers.Count; i++)
            {
                foreach (string value in headers.GetValues(i))
                    lines.Add(headers.GetKey(i) + ": " + value);
            }
            lines.Add("");
            foreach (string line in lines)
            {
                byte[] bytes = Latin1.GetBytes(line + "\r\n");
                // The header lines are rebuilt from the parsed headers, not passed on as they
                // arrived. The callback's return value is ignored, whereas libcurl stops with
                // CURLE_WRITE_ERROR when a header callback returns anything other than size times
                // nmemb.
                mHeader(bytes, 1, bytes.Length, mHeaderData);
            }
        }

        private void KeepCookies(Uri uri, HttpWebResponse response)
        {
            string[] values = response.Headers.GetValues("Set-Cookie");
            if (values == null)
                return;
            WithCookies(CURLlockAccess.CURL_LOCK_ACCESS_SINGLE, jar =>
            {
                foreach (string value in values)
                {
                    try
                    {
                        jar.SetCookies(uri, value);
                    }
                    catch (CookieException)
                    {
                        // libcurl too drops a cookie it cannot parse.
                    }
                }
            });
        }

        /// <summary>
        /// Cookies are used only with the cookie engine on, from the share when it shares them.
        /// </summary>
        private void WithCookies(CURLlockAccess access, Action<CookieContainer> use)
        {
            if (!mCookieEngine)
                return;
            if (mShare != null && mShare.SharesCookies)
                mShare.WithCookies(access, use);
            else
                use(mCookies);
        }

        private void ReadBody(HttpWebResponse response, Stopwatch clock)
        {
            using (Stream body = response.GetResponseStream())
            {
                byte[] buffer = new byte[16 * 1024];
                int n;
                while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    TimeLeft(clock);
                    if (mWrite != null)
                    {
                        byte[] chunk = new byte[n];
                        Array.Copy(buffer, chunk, n);
                        // The returned count is ignored, whereas libcurl stops the transfer with
                        // CURLE_WRITE_ERROR when a write callback returns anything other than size
                        // times nmemb.
                        mWrite(chunk, 1, n, mWriteData);
                    }
                }
            }
        }
    }
}
