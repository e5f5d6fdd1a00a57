/*
 * Exercises the HTTP paths a Device uses toward a phone's web UI, using FakePhone, an HttpListener
 * on the phone address that records every POST body. GetConfig must refresh the stored name and
 * number and end with a logout post. Upgrade must end COMPLETE, LOGIN_FAIL or CONNECT_FAIL.
 * ResetConfig must fail on a missing config file and name that file. Uploads run in the
 * background, so Outcome waits until the device leaves the in-progress states and CURLHelper stops
 * processing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SolmeRo.CURL;
using SolmeRo.DB;
using Xunit;

namespace SolmeRo.Tests
{
    /// <summary>
    /// Transfers to and from a phone's web UI through CURLHelper, against a fake phone on
    /// 10.77.0.2:80.
    /// </summary>
    public class TransferTests
    {
        private const string DisplayName = "Room 101";
        private const string Number = "8101";

        public TransferTests()
        {
            Program.EnterWorkingFolder();
        }

        [Fact]
        public void GetConfigRefreshesNameAndNumber()
        {
            // The MAC is fixed, so repeated runs can add rows with the same MAC, and the lookup
            // below takes the last one.
            string mac = "77-00-00-06-00-01";
            DeviceHandler handler = DeviceHandler.GetInstance();
            handler.AddDevices(new List<Device> { Phone(Program.PhoneIp, "admin", mac) });
            // The store is queried again on each call, because GetConfig updates the stored row
            // after it returns.
            Func<Device> row = () => handler.GetAllDevices().Last(d => d.Mac == mac);
            Device dev = row();

            using (new FakePhone())
            {
                dev.GetConfig();
                // The expected values are the ones FakePhone's default ConfigBody carries.
                Assert.True(WaitFor(() => row().Name == DisplayName && row().Sip == Number));
            }

            // An empty config still ends with the logout.
            using (FakePhone phone = new FakePhone { ConfigBody = "" })
            {
                dev.GetConfig();
                // An empty config gives nothing to parse, yet the session must still post the
                // logout.
                Assert.True(WaitFor(() => phone.Posts().Contains("DefaultLogout=Logout")));
            }
        }

        [Fact]
        public void UpgradeOnSubnetUploadsTheFile()
        {
            // A GUID in the content keeps a post from another test from matching.
            string content = "image " + Guid.NewGuid();
            string file = ImageFile(content);
            using (FakePhone phone = new FakePhone())
            {
                Device dev = Phone(Program.PhoneIp, "admin", "77-00-00-06-00-02");
                dev.Upgrade(file);

                Assert.Equal(CURLConfig.UpgradeState.COMPLETE, Outcome(dev));
                // The image must go up in a multipart field named System.
                Assert.Contains(phone.Posts(), p => p.Contains("name=\"System\"") && p.Contains(content));
                Assert.Equal("DefaultLogout=Logout", phone.Posts().Last());
                Assert.Equal(1.0, dev.UpgradeProgress);
            }
        }

        [Fact]
        public void UpgradeEndsLoginFailOrConnectFail()
        {
            string content = "image " + Guid.NewGuid();
            string file = ImageFile(content);
            using (FakePhone phone = new FakePhone())
            {
                // FakePhone accepts only the hash built from account admin and pin admin, so pin
                // "wrong" cannot log in.
                Device dev = Phone(Program.PhoneIp, "wrong", "77-00-00-06-00-03");
                dev.Upgrade(file);

                Assert.Equal(CURLConfig.UpgradeState.LOGIN_FAIL, Outcome(dev));
                // A failed login must not be followed by the image upload.
                Assert.DoesNotContain(phone.Posts(), p => p.Contains(content));
            }

            // This host, on the subnet, where nothing listens on port 80.
            Device silent = Phone("10.77.0.1", "admin", "77-00-00-06-00-04");
            silent.Upgrade(file);
            // A refused connection must end in CONNECT_FAIL and not LOGIN_FAIL.
            Assert.Equal(CURLConfig.UpgradeState.CONNECT_FAIL, Outcome(silent));
        }

        [Fact]
        public void ResetConfigWithoutFileThrowsNamingIt()
        {
            Device dev = Phone(Program.PhoneIp, "admin", "77-00-00-06-00-05");

            FileNotFoundException x = Assert.Throws<FileNotFoundException>(() => dev.ResetConfig());
            // The expected path is configFiles, then the model, then the MAC without dashes with
            // .cfg.
            Assert.Equal("configFiles/X4/770000060005.cfg", x.FileName);
            Assert.Contains(x.FileName, x.Message);
        }

        private static Device Phone(string ip, string pin, string mac)
        {
            return new Device { Model = "X4", Mac = mac, Ip = ip, Account = "admin", Pin = pin, Name = "old", Sip = "100" };
        }

        private static string ImageFile(string content)
        {
            // Each test overwrites the same file in the working folder and passes its full path.
            string file = Path.GetFullPath("transfer-test.z");
            File.WriteAllText(file, content);
            return file;
        }

        /// <summary>
        /// The state an upload ends in, once CURLHelper is no longer processing.
        /// </summary>
        private static CURLConfig.UpgradeState Outcome(Device dev)
        {
            // These states mean the upload is still running, and 0 covers a device whose state was
            // never set.
            CURLConfig.UpgradeState[] passing = { 0, CURLConfig.UpgradeState.TRYING, CURLConfig.UpgradeState.LOGIN_DONE,
                CURLConfig.UpgradeState.UPLOADING };
            // The state alone is not enough, so the test also waits until CURLHelper has stopped
            // processing.
            Assert.True(WaitFor(() => !passing.Contains(dev.UpgradeState) && !CURLHelper.GetInstance().Processing));
            return dev.UpgradeState;
        }

        private static bool WaitFor(Func<bool> done)
        {
            // It polls every 50 ms for 20 s. The final check after the loop lets a condition met
            // at the deadline still count.
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(50))
            {
                if (done())
                    return true;
            }
            return done();
        }

        /// <summary>
        /// A phone's web UI: "/" gives the login page and the nonce in the auth cookie; a login
        /// post with the right hash gets the frameset page; /config.xml gives the config; every
        /// post body is kept.
        /// </summary>
        private sealed class FakePhone : IDisposable
        {
            /// <summary>
            /// The nonce is sent in the auth cookie and is part of the expected login hash.
            /// </summary>
            private const string Nonce = "0123456789abcdef";
            /// <summary>
            /// Latin-1 maps each byte to one character, so a multipart body decodes without loss
            /// and its text can be searched.
            /// </summary>
            private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

            private readonly HttpListener listener = new HttpListener();
            private readonly List<string> posts = new List<string>();

            /// <summary>
            /// This is a public field, so a test can swap in another body, as the empty-config case
            /// does.
            /// </summary>
            public string ConfigBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?><sysConf><SIP_CONFIG_MODULE><SIP_Account_List>"
                + "<SIP_Account_Entry><Display_Name>" + DisplayName + "</Display_Name><Phone_Number>" + Number
                + "</Phone_Number></SIP_Account_Entry></SIP_Account_List></SIP_CONFIG_MODULE></sysConf>";

            public FakePhone()
            {
                listener.Prefixes.Add("http://" + Program.PhoneIp + ":80/");
                listener.Start();
                // A background thread does not keep the test process alive once the tests finish.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public List<string> Posts()
            {
                lock (posts)
                {
                    // A copy is returned under the lock so callers can iterate while the server
                    // thread keeps adding posts.
                    return new List<string>(posts);
                }
            }

            private void Serve()
            {
                // The login is accepted only for the lowercase hex MD5 of "admin:admin:" followed
                // by the nonce.
                string hash = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("admin:admin:" + Nonce)))
                    .Replace("-", "").ToLower();
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once Dispose closes the listener, and that ends the
                        // thread.
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    HttpListenerRequest request = context.Request;
                    string body = new StreamReader(request.InputStream, Latin1).ReadToEnd();
                    // Unless a branch below changes it, every request gets the login page.
                    string answer = "<html><form>login</form></html>";
                    if (request.HttpMethod == "GET" && request.Url.AbsolutePath == "/config.xml")
                    {
                        answer = ConfigBody;
                    }
                    else if (request.HttpMethod == "GET")
                    {
                        // Any GET other than /config.xml gets the login page plus the nonce
                        // cookie.
                        context.Response.AppendHeader("Set-Cookie", "auth=" + Nonce + "; path=/");
                    }
                    else
                    {
                        lock (posts)
                        {
                            // Every post is recorded before it is checked, so failed logins and
                            // uploads can be asserted on too.
                            posts.Add(body);
                        }
                        // A post whose body starts with the correct encoded login gets the
                        // frameset page, which marks a successful login.
                        if (body.StartsWith("encoded=admin:" + hash + "&"))
                            answer = "<html><frameset></frameset></html>";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
