/*
 * Talks HTTP to one device through libcurl to log in, upload a firmware file or fetch a file, then
 * log out. UploadFile and DownloadFile follow the same flow on a single Easy handle. First a GET
 * of the entry page counts as already logged in if the body contains "frameset"; otherwise a nonce
 * is read from the body or headers and sent in a digest login POST. The transfer and a logout POST
 * follow. DataWriter and HeadWriter append each response to dataContent and headContent, which
 * CleanData empties before every request, so these fields hold only the latest response.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using SeasideResearch.LibCurlNet;
using SolmeRo.DB;
using SolmeRo.CURL;

namespace SolmeRo.CURL
{
    class CURLPerformer
    {        
        /// <summary>
        /// These hold the decoded body and the raw headers of the last request. Each stays null
        /// until its first chunk arrives, which is how callers detect an empty response.
        /// </summary>
        private string dataContent = null;
        private string headContent = null;
        private Device mDevice = null;
        private Share mShare = null;
        /// <summary>
        /// A stateful decoder, so body chunks split in the middle of a character still decode
        /// correctly; CleanData resets it.
        /// </summary>
        private Decoder dataDecoder = Encoding.UTF8.GetDecoder();

        public CURLPerformer(Share share, Device device)
        {
            this.mShare = share;
            this.mDevice = device;
        }

        /// <summary>
        /// Returns CONNECT_FAIL when no handle can be made or no nonce is found, and LOGIN_FAIL
        /// when the login POST errors or its reply lacks "frameset". UPLOAD_FAIL means the upload
        /// transfer failed; otherwise the result is COMPLETE. Along the way it sets
        /// mDevice.UpgradeState to LOGIN_DONE and then UPLOADING.
        /// </summary>
        public CURLConfig.UpgradeState UploadFile(string url, string model, string username, string pwd, string file)
        {
            Easy easy = null;
            try
            {
                easy = new Easy();
            }
            catch
            {
                return CURLConfig.UpgradeState.CONNECT_FAIL;
            }
            Easy.WriteFunction dataFun = new Easy.WriteFunction(DataWriter);
            Easy.HeaderFunction headFun = new Easy.HeaderFunction(HeadWriter);
            Easy.ProgressFunction progressFun = new Easy.ProgressFunction(OnProgress);
            easy.SetOpt(CURLoption.CURLOPT_URL, this.RedirectURL(url, model));
            easy.SetOpt(CURLoption.CURLOPT_HTTPHEADER, this.GetHead());
            easy.SetOpt(CURLoption.CURLOPT_SHARE, this.mShare);
            easy.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, dataFun);
            easy.SetOpt(CURLoption.CURLOPT_HEADERFUNCTION, headFun);
            // Using the same file as both cookie jar and cookie source carries the session cookie
            // across requests and across performers.
            easy.SetOpt(CURLoption.CURLOPT_COOKIEJAR, "cookiefile");
            easy.SetOpt(CURLoption.CURLOPT_COOKIEFILE, "cookiefile");
            easy.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, true);
            easy.SetOpt(CURLoption.CURLOPT_HTTPGET, true);
            this.CleanData();
            CURLcode ret = easy.Perform();
            string nonce = null;
            bool isLogined = false;
            if (ret == CURLcode.CURLE_OK)
            {
                if (dataContent != null && headContent != null)
                {
                    // A frameset page means the cookies already carry a valid session, so the
                    // login step is skipped.
                    if (dataContent.IndexOf("frameset") >= 0)
                    {
                        isLogined = true;
                    }
                    else
                    {
                        nonce = this.GetNonce(dataContent, headContent, model);
                    }
                }
            }
            if (!isLogined)
            {
                if(nonce == null)
                {
                    easy.Cleanup();
                    return CURLConfig.UpgradeState.CONNECT_FAIL;
                }
                string loginForm = this.GetLoginForm(username, pwd, model, nonce);
                // The login goes to the plain url, while the first GET used RedirectURL, which
                // differs for models in CURLConfig.SpecifyModel.
                easy.SetOpt(CURLoption.CURLOPT_URL, url);
                easy.SetOpt(CURLoption.CURLOPT_POST, true);
                easy.SetOpt(CURLoption.CURLOPT_POSTFIELDSIZE, loginForm.Length);
                easy.SetOpt(CURLoption.CURLOPT_POSTFIELDS, loginForm);
                this.CleanData();
                ret = easy.Perform();
                if (ret != CURLcode.CURLE_OK || this.dataContent == null || this.dataContent.IndexOf("frameset") < 0)
                {
                    easy.Cleanup();
                    return CURLConfig.UpgradeState.LOGIN_FAIL;
                }
            }

            mDevice.UpgradeState = CURLConfig.UpgradeState.LOGIN_DONE;

            MultiPartForm mpForm = new MultiPartForm();
            // The firmware is sent as form field "System", read from the local path given in file.
            mpForm.AddSection(CURLformoption.CURLFORM_COPYNAME, "System", CURLformoption.CURLFORM_FILE, file, CURLformoption.CURLFORM_CONTENTTYPE, "application/binary", CURLformoption.CURLFORM_END);
            easy.SetOpt(CURLoption.CURLOPT_PROGRESSFUNCTION, progressFun);
            // Progress callbacks are switched on only for the upload and feed OnProgress.
            easy.SetOpt(CURLoption.CURLOPT_NOPROGRESS, false);
            easy.SetOpt(CURLoption.CURLOPT_HTTPPOST, mpForm);
            mDevice.UpgradeState = CURLConfig.UpgradeState.UPLOADING;
            this.CleanData();
            
            ret = easy.Perform();
            mpForm.Free();
            // Logout runs on both outcomes, so the device session ends even after a failed upload.
            if (ret != CURLcode.CURLE_OK)
            {
                Logout(easy, url);   // logout
                easy.Cleanup();
                return CURLConfig.UpgradeState.UPLOAD_FAIL;
            }
            else
            {
                Logout(easy, url);   // logout
                easy.Cleanup();
                return CURLConfig.UpgradeState.COMPLETE;
            }
        }

        private void CleanData()
        {
            this.dataContent = null;
            this.headContent = null;
            this.dataDecoder.Reset();
        }

        /// <summary>
        /// Follows the same login flow as UploadFile but returns the file text. It gives null on
        /// any failure and an empty string when the transfer succeeds with an empty body.
        /// </summary>
        public string DownloadFile(string url, string model, string username, string pwd, string file)
        {
            Easy easy = null;
            try
            {
                easy = new Easy();
            }
            catch
            {
                return null;
            }
            Easy.WriteFunction dataFun = new Easy.WriteFunction(DataWriter);
            Easy.HeaderFunction headFun = new Easy.HeaderFunction(HeadWriter);
            easy.SetOpt(CURLoption.CURLOPT_URL, this.RedirectURL(url, model));
            easy.SetOpt(CURLoption.CURLOPT_HTTPHEADER, this.GetHead());
            easy.SetOpt(CURLoption.CURLOPT_SHARE, this.mShare);
            easy.SetOpt(CURLoption.CURLOPT_WRITEFUNCTION, dataFun);
            easy.SetOpt(CURLoption.CURLOPT_HEADERFUNCTION, headFun);
            easy.SetOpt(CURLoption.CURLOPT_WRITEDATA, this.dataContent);
            easy.SetOpt(CURLoption.CURLOPT_WRITEHEADER, this.headContent);
            easy.SetOpt(CURLoption.CURLOPT_COOKIEJAR, "cookiefile");
            easy.SetOpt(CURLoption.CURLOPT_COOKIEFILE, "cookiefile");
            easy.SetOpt(CURLoption.CURLOPT_FOLLOWLOCATION, true);
            easy.SetOpt(CURLoption.CURLOPT_HTTPGET, true);
            this.CleanData();
            CURLcode ret = easy.Perform();
            string nonce = null;
            bool isLogined = false;
            if (ret == CURLcode.CURLE_OK)
            {
                if (dataContent != null && headContent != null)
                {
                    if (dataContent.IndexOf("frameset") >= 0)
                    {
                        isLogined = true;
                    }
                    else
                    {
                        nonce = this.GetNonce(dataContent, headContent, model);
                    }
                }
            }
            if (!isLogined)
            {
                if (nonce == null)
                {
                    easy.Cleanup();
                    return null;
                }
                string loginForm = this.GetLoginForm(username, pwd, model, nonce);
                easy.SetOpt(CURLoption.CURLOPT_URL, url);
                easy.SetOpt(CURLoption.CURLOPT_POST, true);
                easy.SetOpt(CURLoption.CURLOPT_POSTFIELDSIZE, loginForm.Length);
                easy.SetOpt(CURLoption.CURLOPT_POSTFIELDS, loginForm);
                this.CleanData();
                ret = easy.Perform();
                if (ret != CURLcode.CURLE_OK || this.dataContent == null || this.dataContent.IndexOf("frameset") < 0)
                {
                    easy.Cleanup();
                    return null;
                }
            }
            // Fetches url + "/" + file, for example config.xml when called from CURLHelper.
            // CURLOPT_TIMEOUT is in seconds, so the whole download must finish within one second.
            easy.SetOpt(CURLoption.CURLOPT_URL, url + "/" + file);
            // HTTPGET switches the handle back from the login POST to a GET.
            easy.SetOpt(CURLoption.CURLOPT_HTTPGET, true);
            easy.SetOpt(CURLoption.CURLOPT_TIMEOUT, 1);
            this.CleanData();
            ret = easy.Perform();
            if (ret != CURLcode.CURLE_OK)
            {
                Logout(easy, url);   // logout
                easy.Cleanup();
                return null;
            }
            else
            {
                // dataContent is still null when the body was empty.
                string buff = dataContent == null ? string.Empty : dataContent;
                Logout(easy, url);   // logout
                easy.Cleanup();
                return buff;
            }
        }

        /// <summary>
        /// Stores the uploaded share of the total, so 512 of 2048 bytes gives 0.25; returning 0
        /// lets libcurl continue.
        /// </summary>
        private int OnProgress(object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow)
        {
            this.mDevice.UpgradeProgress = ulNow / ulTotal;
            return 0;
        }

        /// <summary>
        /// Builds the digest login body: the MD5 hex of "username:pwd:nonce", prefixed with
        /// "username:", with the whole string lower-cased, username included. Models in
        /// CURLConfig.SpecifyModel get the short form with ReturnPage, and the others also send the
        /// nonce and a goto field.
        /// </summary>
        private string GetLoginForm(string username, string pwd, string model, string nonce)
        {
            string data = username + ":" + pwd + ":" + nonce;
            string encoded = username + ":" + this.MD5Encrypt(data);
            if (Array.IndexOf<string>(CURLConfig.SpecifyModel, model.ToLower()) >= 0)
            {
                return "encoded=" + encoded.ToLower() + "&ReturnPage=/";
            }
            else
            {
                return "encoded=" + encoded.ToLower() + "&nonce=" + nonce + "&URL=/&goto=Logon";
            }
        }

        /// <summary>
        /// For SpecifyModel models the nonce is the first 16 characters of the body; for other
        /// models it is the 16 characters after "auth=" in the headers. The length check requires
        /// at least one character after the nonce. With "auth=" at index 10, the headers must be
        /// longer than 31 characters, and the nonce spans positions 15 to 30.
        /// </summary>
        private string GetNonce(string data, string head, string model)
        {
            if (data == null || head == null || model == null) return null;

            if (Array.IndexOf<string>(CURLConfig.SpecifyModel, model.ToLower()) >= 0)
            {
                if (data.Length < 16) return null;
                return data.Substring(0, 16);
            }
            else
            {
                int index = head.IndexOf("auth=");
                if (index >= 0 && head.Length > index + 21)  // 5 + 16
                {
                    return head.Substring(index + 5, 16);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reuses the caller's handle, and with it the session cookies, to post the logout form;
        /// the result of Perform is ignored.
        /// </summary>
        private void Logout(Easy easy, string url)
        {
            string logoutForm = "DefaultLogout=Logout";
            easy.SetOpt(CURLoption.CURLOPT_URL, url);
            easy.SetOpt(CURLoption.CURLOPT_POST, true);
            easy.SetOpt(CURLoption.CURLOPT_POSTFIELDSIZE, logoutForm.Length);
            easy.SetOpt(CURLoption.CURLOPT_POSTFIELDS, logoutForm);
            easy.Perform();
        }

        /// <summary>
        /// The model is lower-cased before the lookup, so only lower-case list entries can match. A
        /// url "u" becomes "u/key==nonce" for listed models and stays "u" for the others.
        /// </summary>
        private string RedirectURL(string url, string model)
        {
            string rUrl = url;
            if (Array.IndexOf<string>(CURLConfig.SpecifyModel, model.ToLower()) >= 0)
            {
                rUrl = url + "/key==nonce";
            }
            return rUrl;
        }

        /// <summary>
        /// Returning size * nmemb tells libcurl every byte was taken; a smaller count would make
        /// libcurl stop the transfer.
        /// </summary>
        private int DataWriter(byte[] buffer, int size, int nmemb, object userData)
        {
            // The decoder keeps the bytes of a UTF-8 character split across two chunks.
            char[] chars = new char[dataDecoder.GetCharCount(buffer, 0, buffer.Length)];
            dataDecoder.GetChars(buffer, 0, buffer.Length, chars, 0);
            this.dataContent += new string(chars);
            return size * nmemb;
        }

        private int HeadWriter(byte[] buffer, int size, int nmemb, object userData)
        {
            // Each header chunk is decoded on its own and appended in arrival order.
            this.headContent += UTF8Encoding.UTF8.GetString(buffer);
            return size * nmemb;
        }

        private Slist GetHead()
        {
            // A new list is built for each request and asks the device to keep the connection
            // open.
            Slist head = new Slist();
            head.Append("Connection: keep-alive");
            return head;
        }

        /// <summary>
        /// Returns 32 upper-case hex digits, which GetLoginForm lower-cases. The input bytes come
        /// from the system default encoding.
        /// </summary>
        private string MD5Encrypt(string data)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] from = Encoding.Default.GetBytes(data);
            byte[] result = md5.ComputeHash(from);
            return BitConverter.ToString(result).Replace("-", "");
        }
        
    }
}
