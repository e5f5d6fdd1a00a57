using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolmeRo.Config;
using SolmeRo.DB;
using SolmeRo.HttpSrv;
using SolmeRo.NORVEVO;
using Xunit;

namespace SolmeRo.Tests
{
    /// <summary>
    /// SIP through the program's own code: the stack on 10.77.0.1:5060, the multicast
    /// receiver on 224.0.1.75:5060 and fake phones on 10.77.0.2 (each test its own port).
    /// </summary>
    public class SipTests
    {
        private const string HostIp = "10.77.0.1";

        [Fact]
        public void SubscribeIsAnsweredAndStoredByUnicastAndMulticast()
        {
            // StartSip sets up the SIP services only on the first call, so every test can call it.
            Program.StartSip();
            using (UdpClient phone = Phone(5070))
            {
                string mac = NewMac();
                Send(phone, Subscribe(mac, 5070), HostIp);
                // Receive skips any datagram that lacks the status line, such as a periodic online
                // check.
                string answer = Receive(phone, "SIP/2.0 200 OK");
                Assert.NotNull(answer);
                // The answer must echo the request's Call-ID and CSeq so the phone can match it to
                // its SUBSCRIBE.
                Assert.Contains("\r\nCall-ID: " + mac + "@" + Program.PhoneIp + "\r\n", answer);
                Assert.Contains("\r\nCSeq: 1 SUBSCRIBE\r\n", answer);

                Device dev = WaitForRow(mac);
                Assert.NotNull(dev);
                Assert.Equal("X3", dev.Model);
                Assert.Equal("2.0.1", dev.Version);
                Assert.Equal("Desk 1", dev.Name);
                Assert.Equal("1001", dev.Sip);
                Assert.Equal(Program.PhoneIp, dev.Ip);
                Assert.Equal(Program.PhoneIp, dev.RouteIp);
                Assert.Equal(5070, dev.RoutePort);

                string mac2 = NewMac();
                // The same request goes to the multicast group, and the stored route must still be
                // the phone's own address and port.
                Send(phone, Subscribe(mac2, 5070), "224.0.1.75");
                Device dev2 = WaitForRow(mac2);
                Assert.NotNull(dev2);
                Assert.Equal(Program.PhoneIp, dev2.RouteIp);
                Assert.Equal(5070, dev2.RoutePort);

                // A model that names other folders stays one folder name under configFiles.
                string mac3 = NewMac();
                Send(phone, Subscribe(mac3, 5070, "..\\..\\X3"), HostIp);
                // The stored model is "____X3", a single name with no path separators.
                Assert.Equal("____X3", WaitForRow(mac3).Model);
            }
        }

        [Fact]
        public void DatagramThatIsNotSipIsDropped()
        {
            Program.StartSip();
            using (UdpClient phone = Phone(5071))
            {
                // Plain text, an HTTP request and empty datagrams go to both the unicast and the
                // multicast receiver.
                Send(phone, "hello there", HostIp);
                Send(phone, "GET / HTTP/1.1\r\n\r\n", HostIp);
                Send(phone, "", HostIp);
                Send(phone, "hello there", "224.0.1.75");
                Send(phone, "", "224.0.1.75");

                string mac = NewMac();
                string mac2 = NewMac();
                // Subscribes sent after the junk are still stored, which shows both receivers kept
                // running.
                Send(phone, Subscribe(mac, 5071), HostIp);
                Send(phone, Subscribe(mac2, 5071), "224.0.1.75");
                Assert.NotNull(WaitForRow(mac));
                Assert.NotNull(WaitForRow(mac2));
            }
        }

        [Fact]
        public void RebootAndUploadConfigReachThePhone()
        {
            Program.StartSip();
            using (UdpClient phone = Phone(5072))
            {
                // Only the route address and port are set, because these messages go there.
                Device dev = new Device { RouteIp = Program.PhoneIp, RoutePort = 5072 };

                dev.Reboot();
                string reboot = Receive(phone, "check-sync");
                Assert.NotNull(reboot);
                // The request line uses user 0000 at the route address and port.
                Assert.StartsWith("NOTIFY sip:0000@" + Program.PhoneIp + ":5072 SIP/2.0\r\n", reboot);
                Assert.Contains("\r\nEvent: check-sync; reboot=true\r\n", reboot);

                dev.UploadConfig("configFiles/X3/abc.cfg");
                string upload = Receive(phone, "application/url");
                Assert.NotNull(upload);
                HttpSrvCtrl srv = HttpSrvCtrl.GetInstance();
                // The URL is built from HttpSrvCtrl's host and port plus the relative path passed
                // in.
                string url = "http://" + srv.ServerHost + ":" + srv.ServerPort + "/configFiles/X3/abc.cfg";
                Assert.Contains("\r\nEvent: ua-profile\r\n", upload);
                Assert.Contains("\r\nContent-Type: application/url\r\n", upload);
                // The body is only the URL, so Content-Length equals its character count.
                Assert.Contains("\r\nContent-Length: " + url.Length + "\r\n", upload);
                Assert.EndsWith("\r\n\r\n" + url, upload);
            }
        }

        [Fact]
        public void UpgradeOfRoutedPhonePublishesTheImageAndNotifies()
        {
            Program.StartSip();
            using (UdpClient phone = Phone(5073))
            {
                // The namespace's network is a /8: 10.78.0.20 is on it, 192.168.9.20 is not.
                Assert.True(NetworkUtil.IsSameLanNet("10.78.0.20"));
                // The image is written to the working folder, and the test expects Upgrade to copy
                // it under CFG/X9.
                File.WriteAllText("routed.z", "image");
                // This removes any X9.cfg an earlier run left, so the version checked below does
                // not depend on it.
                File.Delete("CFG/X9/X9.cfg");
                // The phone's IP is off the /8 network and only the route is local, so the upgrade
                // must go out as a SIP notify through the route.
                Device dev = new Device { Model = "X9", Mac = "00-11-22-33-44-55", Ip = "192.168.9.20", RouteIp = Program.PhoneIp, RoutePort = 5073 };
                // The config version is written with a dot whatever the culture.
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // In de-DE the decimal separator is a comma, so this checks that "1.0001" is still
                // written with a dot.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    dev.Upgrade("routed.z");
                }
                finally
                {
                    // The thread's culture is restored in finally so later code on this thread is
                    // not affected.
                    Thread.CurrentThread.CurrentCulture = culture;
                }

                string notify = Receive(phone, "application/url");
                HttpSrvCtrl srv = HttpSrvCtrl.GetInstance();
                string url = "http://" + srv.ServerHost + ":" + srv.ServerPort + "/";
                Assert.NotNull(notify);
                // The per-phone config is named by the MAC with its dashes removed:
                // 00-11-22-33-44-55 gives 001122334455.cfg.
                Assert.EndsWith("\r\n\r\n" + url + "CFG/X9/001122334455.cfg", notify);
                Assert.Equal("image", File.ReadAllText("CFG/X9/routed.z"));
                // The model config's image URL must point at the copied image as served over HTTP.
                Assert.Equal(url + "CFG/X9/routed.z", new CfgXmlUtils("CFG/X9/X9.cfg").GetNodeValue("AUTOUPDATE_CONFIG_MODULE/Auto_Image_Url"));
                Assert.Equal("1.0001", new CfgXmlUtils("CFG/X9/X9.cfg").GetNodeValue("version"));
            }
        }

        [Fact]
        public void MulticastNotifyReachesTheBroadcastAddress()
        {
            SIPHandler sip = Program.StartSip();
            // The socket is bound to the /8 network's broadcast address on the SIP port, so it
            // receives what is sent there.
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Parse("10.255.255.255"), 5060)))
            {
                Assert.True(sip.MulticastNotify());
                string notify = Receive(listener, "check-online");
                Assert.NotNull(notify);
                Assert.StartsWith("NOTIFY sip:0000@10.255.255.255:5060 SIP/2.0\r\n", notify);
                // The notify names this host's SIP address and port as the server.
                Assert.Contains("\r\nEvent: check-online; server=\"" + HostIp + ":5060\"\r\n", notify);
            }
        }

        [Fact]
        public void PriorityQueuePopsHighestFirstAndEqualsInArrivalOrder()
        {
            PriorityQueue<INotify> queue = new PriorityQueue<INotify>(new NComparer());
            // Each item's index is passed as the second constructor argument and read back as
            // DestIp, so the pop order shows up as indices.
            Priority[] pushed = { Priority.LOW, Priority.HIGH, Priority.MID, Priority.HIGH, Priority.LOW, Priority.MID };
            for (int i = 0; i < pushed.Length; i++)
            {
                queue.Push(new INotify(pushed[i], "" + i, 5060, HostIp, 5060, null, null));
            }

            List<string> popped = new List<string>();
            while (queue.Count > 0)
            {
                popped.Add(queue.Pop().DestIp);
            }
            // The HIGH items 1 and 3 come first, then MID 2 and 5, then LOW 0 and 4, with equal
            // priorities kept in push order.
            Assert.Equal(new[] { "1", "3", "2", "5", "0", "4" }, popped);
        }

        /// <summary>
        /// Both veth ends are local, so a multicast sent out of the phone's own end (veth1) comes in
        /// on veth0 with a local source and is dropped; the phone sends it on veth0, whose looped
        /// copy reaches the group's member there.
        /// </summary>
        private static UdpClient Phone(int port)
        {
            // Binding to the phone address and the test's own port makes replies and NOTIFYs for
            // this phone arrive on this socket.
            UdpClient phone = new UdpClient(new IPEndPoint(IPAddress.Parse(Program.PhoneIp), port));
            phone.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Parse(HostIp).GetAddressBytes());
            return phone;
        }

        private static string NewMac()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// A SUBSCRIBE as a phone sends it, with the ua-profile fields RequestHandler reads.
        /// </summary>
        private static string Subscribe(string mac, int port, string model = "X3")
        {
            // Via, From and Contact all name the phone's address and port. Call-ID is mac@phone
            // IP, and the first test expects it back in the answer.
            string phone = Program.PhoneIp + ":" + port;
            return "SUBSCRIBE sip:" + mac + "@" + HostIp + ":5060 SIP/2.0\r\n"
                + "Via: SIP/2.0/UDP " + phone + ";branch=z9hG4bK" + mac + "\r\n"
                + "From: <sip:1001@" + phone + ">;tag=" + mac + "\r\n"
                + "To: <sip:" + mac + "@" + HostIp + ":5060>\r\n"
                + "Call-ID: " + mac + "@" + Program.PhoneIp + "\r\n"
                + "CSeq: 1 SUBSCRIBE\r\n"
                + "Contact: <sip:1001@" + phone + ">\r\n"
                + "Event: ua-profile;model=" + model + ";version=2.0.1;displayname=\"Desk 1\";number=1001\r\n"
                + "Content-Length: 0\r\n\r\n";
        }

        private static void Send(UdpClient client, string text, string ip)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // Every datagram goes to port 5060 at the given address.
            client.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(ip), 5060));
        }

        /// <summary>
        /// The first datagram within 5 s that contains text; others (a stray online check) are
        /// skipped.
        /// </summary>
        private static string Receive(UdpClient client, string text)
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (DateTime.Now < deadline)
            {
                // The socket timeout is set to the time left, at least 1 ms, because 0 would mean
                // waiting forever.
                client.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.Now).TotalMilliseconds);
                IPEndPoint remoteEP = null;
                try
                {
                    string received = Encoding.UTF8.GetString(client.Receive(ref remoteEP));
                    if (received.Contains(text)) return received;
                }
                catch (SocketException)
                {
                    // A receive timeout raises SocketException, which ends the wait with no match.
                    break;
                }
            }
            return null;
        }

        private static Device WaitForRow(string mac)
        {
            // Each Insert shifts what follows, so positions 2, 5, 8, 11 and 14 put a dash after
            // every pair: "3f2a9c01bd7e" becomes "3F-2A-9C-01-BD-7E".
            string stored = mac.ToUpper().Insert(2, "-").Insert(5, "-").Insert(8, "-").Insert(11, "-").Insert(14, "-");
            // It polls 50 times, 100 ms apart, and returns null after about 5 s.
            for (int i = 0; i < 50; i++)
            {
                foreach (Device dev in DeviceHandler.GetInstance().GetAllDevices())
                {
                    if (dev.Mac == stored) return dev;
                }
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
