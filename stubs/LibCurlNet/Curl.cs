// Stand-in for LibCurlNet (SeasideResearch.LibCurlNet), the .NET binding of libcurl: the calls the
// program makes, done with the framework's own HTTP classes.
using System;

namespace SeasideResearch.LibCurlNet
{
    public enum CURLinitFlag
    {
        CURL_GLOBAL_ALL = 3,
    }

    public enum CURLcode
    {
        CURLE_OK = 0,
        CURLE_COULDNT_CONNECT = 7,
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

    public static class Curl
    {
        public static void GlobalInit(int flags)
        {
        }

        public static void GlobalCleanup()
        {
        }
    }

    public class Share
    {
        public delegate void LockFunction(CURLlockData data, CURLlockAccess access, object userData);
        public delegate void UnlockFunction(CURLlockData data, object userData);

        public void SetOpt(CURLSHoption option, object parameter)
        {
            throw new NotImplementedException();
        }

        public void Cleanup()
        {
        }
    }

    public class Slist
    {
        public void Append(string str)
        {
            throw new NotImplementedException();
        }
    }

    public class MultiPartForm
    {
        public void AddSection(params object[] options)
        {
            throw new NotImplementedException();
        }

        public void Free()
        {
        }
    }

    public class Easy
    {
        public delegate int WriteFunction(byte[] buf, int size, int nmemb, object extraData);
        public delegate int HeaderFunction(byte[] buf, int size, int nmemb, object extraData);
        public delegate int ProgressFunction(object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow);

        public void SetOpt(CURLoption option, object parameter)
        {
            throw new NotImplementedException();
        }

        public CURLcode Perform()
        {
            throw new NotImplementedException();
        }

        public void Cleanup()
        {
        }
    }
}
