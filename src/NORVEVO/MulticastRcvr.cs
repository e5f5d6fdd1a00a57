/*
 * Receives SIP requests sent to a multicast group and passes them to MulticastReceived
 * subscribers. The constructor only creates two threads; Setup starts them. Teardown aborts both
 * threads, closes the socket and drops the queue, and the nulled thread fields rule out a later
 * Setup. The receiving thread copies each datagram into qPackets, and the processing thread drains
 * it, parses each packet with Parse and raises the event, so handlers run on the processing
 * thread. qPackets is the state the two threads share, and both Enqueue and Dequeue take its lock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using LumiSoft.Net;
using LumiSoft.Net.SIP.Stack;

namespace SolmeRo.NORVEVO
{
    internal class MulticastRcvr
    {
        /// <summary>
        /// Filled by the receive thread and emptied by the processing thread; the receive loop
        /// stops adding once it holds MAX_QUEUE_SIZE packets.
        /// </summary>
        private Queue<MulticastUdpPacket> qPackets = null;        
        private UdpClient udpClient = null;
        private Thread recvThread = null;
        private Thread procThread = null;

        /// <summary>
        /// 最大传输单元
        /// </summary>
        private const int MTU = 1400;

        /// <summary>
        /// SIP端口
        /// </summary>
        private const int PORT = 5060;

        /// <summary>
        /// SIP组播地址
        /// </summary>
        private const string MULTICAST_IP = "224.0.1.75";

        /// <summary>
        /// 最大队列数
        /// </summary>
        private const int MAX_QUEUE_SIZE = 200;

        /// <summary>
        /// Raised once for each datagram that parses as a SIP request, on the processing thread.
        /// </summary>
        public event EventHandler<MulticastRecvdEventArgs> MulticastReceived;


        /// <summary>
        /// 构造函数
        /// ThreadStart 表示 当某个线程启动时执行的方法。
        /// 
        /// recvThread  方法：ProcessIncomingMulticastUdp
        /// 
        /// procThread  方法：ProcessPackets 
        /// </summary>
        public MulticastRcvr()
        {
            qPackets = new Queue<MulticastUdpPacket>();            
            recvThread = new Thread(new ThreadStart(ProcessIncomingMulticastUdp));
            procThread = new Thread(new ThreadStart(ProcessPackets));
        }

        /// <summary>
        /// 启动两个线程
        /// </summary>
        public void Setup()
        {
            // Call this once: a Thread can be started only once, so a second call throws
            // ThreadStateException.
            recvThread.Start();
            procThread.Start();
        }

        /// <summary>
        /// 关闭Udp客户端  终止两个线程  置空
        /// </summary>
        public void Teardown()
        {
            if (recvThread != null)
            {
                recvThread.DisableComObjectEagerCleanup();
                // Both loops run without an exit condition, so Abort is the way the shown code
                // ends them.
                recvThread.Abort();
                recvThread = null;
            }

            if (procThread != null)
            {
                procThread.DisableComObjectEagerCleanup();
                procThread.Abort();
                procThread = null;
            }

            if (udpClient != null)
            {
                udpClient.Close();
                udpClient = null;
            }

            qPackets = null;
        }

        internal void OnMulticastReceived(MulticastRecvdEventArgs e)
        {
            if (MulticastReceived != null)
            {
                MulticastReceived(this, e);
            }
        }

        /// <summary>
        /// 接收组播数据
        /// 1. 创建Udp客户端，加入组播组
        /// 
        /// 2. 循环接收，没有数据的时候Receive会自动阻塞
        /// .... 接收完复制数据，加入队列；队列已满时等待
        /// </summary>
        private void ProcessIncomingMulticastUdp()
        {
            
            byte[] bytes = new byte[MTU];
            // Binds port 5060 on all local addresses. If another program holds the port, the
            // receive thread ends here and no multicast is received.
            try
            {
                udpClient = new UdpClient(PORT);
            }
            catch (SocketException)
            {
                return;
            }
            // remoteEP starts as the group address. Each Receive overwrites it with the sender of
            // that datagram, and that sender is what gets queued.
            IPAddress multicastIp = IPAddress.Parse(MULTICAST_IP);
            IPEndPoint remoteEP = new IPEndPoint(multicastIp, PORT);
            udpClient.JoinMulticastGroup(multicastIp);


            while (true)
            {

                /// <summary>
                /// 如果队列的长度小于最大队列数
                /// </summary>
                if (qPackets.Count < MAX_QUEUE_SIZE)
                {
                    bytes = udpClient.Receive(ref remoteEP);
                    int length = bytes.Length;
                    // A separate array sized to the datagram is queued, so each packet holds its
                    // own bytes.
                    byte[] copy = new byte[length];

                    /// <summary>
                    /// 拷贝读到的字节
                    /// </summary>
                    Array.Copy(bytes, copy, length);

                    lock (qPackets)
                    {
                        qPackets.Enqueue(new MulticastUdpPacket(remoteEP, copy)) ;
                    }
                }

                /// <summary>
                /// 线程挂起1毫秒
                /// </summary>
                else
                    Thread.Sleep(1);
            }
        }

        /// <summary>
        /// 处理包
        /// </summary>
        private void ProcessPackets()
        {
            while (true)
            {

                // Polls every millisecond while the queue is empty, because the two threads have
                // no signal between them.
                if (qPackets.Count == 0)
                {
                    Thread.Sleep(1);
                }
                else
                {

                    MulticastUdpPacket packet = null;
                    lock (qPackets)
                    {
                        packet = qPackets.Dequeue();
                    }

                    if (packet != null)
                    {
                        SIP_Request request = null;
                        try
                        {
                            // Any parse failure, including a malformed request line, drops the
                            // packet without raising the event.
                            request = this.Parse(new MemoryStream(packet.Data));
                        }
                        catch (Exception)
                        {
                            // 无法解析的数据包直接丢弃
                            continue;
                        }
                        this.OnMulticastReceived(new MulticastRecvdEventArgs(packet.RemoteEndPoint, request));
                    }
                }
            }
        }

        /// <summary>
        /// 将数据流解析为SIP Request
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private SIP_Request Parse(Stream stream)
        {
            
            // Reads the request line as UTF-8 and leaves the stream positioned after it, ready for
            // InternalParse.
            StreamLineReader r = new StreamLineReader(stream);
            r.Encoding = "utf-8";

            /// <summary>
            /// 通过空格切割
            /// </summary>
            string[] method = r.ReadLineString().Split(' ');

            // The line must split on single spaces into exactly three parts, for example "OPTIONS
            // sip:host SIP/2.0". Extra spaces or a missing version throw, and the caller drops the
            // packet.
            if (method.Length != 3)
            {
                throw new Exception("Invalid SIP request data ! Method line doesn't contain: SIP-Method SIP-URI SIP-Version.");
            }

            /*
             * #region RFC 3261 7 SIP Message              
             * # requestLine = Method s RequestURI s SIP_Version CRLF        
             */
            SIP_Request req = new SIP_Request(method[0]);
            req.RequestLine.Uri = AbsoluteUri.Parse(method[1]);
            req.RequestLine.Version = method[2];

            // Headers and body are read from the rest of the same stream.
            req.InternalParse(stream);
            return req;
        }

        /// <summary>
        /// Pairs the sender endpoint with the datagram bytes as they pass from the receive thread
        /// to the processing thread; both are set only in the constructor.
        /// </summary>
        private class MulticastUdpPacket
        {
            /// <summary>
            /// 终端设备的地址对象
            /// </summary>
            private IPEndPoint remoteEP;

            /// <summary>
            /// 接收到的数据
            /// </summary>
            private byte[] data;

            public MulticastUdpPacket(IPEndPoint remoteEP, byte[] data)
            {
                this.RemoteEndPoint = remoteEP;
                this.Data = data;
            }

            /// <summary>
            /// 远程端点
            /// </summary>
            public IPEndPoint RemoteEndPoint
            {
                get { return remoteEP; }
                private set { remoteEP = value; }
            }

            /// <summary>
            /// 取得设备传输byte
            /// </summary>
            public byte[] Data
            {
                get { return data; }
                private set { data = value; }
            }
        }
    }


    /// <summary>
    /// Carries the sender endpoint and the parsed request to MulticastReceived handlers; both are
    /// set only in the constructor.
    /// </summary>
    internal class MulticastRecvdEventArgs : EventArgs
    {
        /// <summary>
        /// 表示IP地址和端口号的网络终结点
        /// </summary>
        private IPEndPoint remoteEP;

        /// <summary>
        /// 包含请求方法信息(如SIP方法、Request URI)、所有请求头、内容以及请求类型信息的SIP请求消息。
        /// </summary>
        private SIP_Request request;

        public MulticastRecvdEventArgs(IPEndPoint remoteEP, SIP_Request request)
        {
            this.RemoteEndPoint = remoteEP;
            this.Request = request;
        }

        /// <summary>
        /// 远程端点
        /// </summary>
        public IPEndPoint RemoteEndPoint
        {
            get { return remoteEP; }
            private set { remoteEP = value; }
        }

        /// <summary>
        /// 返回请求
        /// </summary>
        public SIP_Request Request
        {
            get { return request; }
            private set { request = value; }
        }

    }
}
