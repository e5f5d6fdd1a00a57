using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolmeRo.DB;

namespace SolmeRo.Log
{
    /// <summary>
    /// Receives the phones' syslog datagrams on UDP 514; each one becomes a log row with the
    /// sender's address as user and the message as action.
    /// </summary>
    class SyslogServer
    {
        private const int PORT = 514;

        private static SyslogServer syslogServer = null;

        private UdpClient udpClient = null;
        private Thread recvThread = null;
        private object stateLock = new object();

        private SyslogServer()
        {
        }

        public static SyslogServer GetInstance()
        {
            if (syslogServer == null)
                syslogServer = new SyslogServer();
            return syslogServer;
        }

        /// <summary>
        /// Opens the socket on all addresses and starts the receive thread; a second call while
        /// running does nothing.
        /// </summary>
        public void Setup()
        {
            lock (stateLock)
            {
                if (udpClient != null) return;
                udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, PORT));
                recvThread = new Thread(Receive);
                recvThread.IsBackground = true;
                recvThread.Start(udpClient);
            }
        }

        /// <summary>
        /// Closing the socket ends the blocked receive, and with it the thread.
        /// </summary>
        public void Teardown()
        {
            lock (stateLock)
            {
                if (udpClient == null) return;
                udpClient.Close();
                udpClient = null;
                recvThread.Join();
                recvThread = null;
            }
        }

        private void Receive(object client)
        {
            UdpClient udp = (UdpClient)client;
            LogHandler logHandler = new LogHandler();
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] data;
                try
                {
                    data = udp.Receive(ref remoteEP);
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                LogInfo log = new LogInfo();
                log.Operater = remoteEP.Address.ToString();
                log.Action = Encoding.UTF8.GetString(data).TrimEnd('\0', '\r', '\n');
                logHandler.AddLog(log);
            }
        }
    }
}
