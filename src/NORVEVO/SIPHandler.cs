/*
 * Singleton that owns a LumiSoft SIP stack on UDP port 5060 and a sending thread. The public
 * notify methods wrap their target and event text in INotify items with a priority and push them
 * onto a shared priority queue under queueLock. SendNotify pops the items and Send turns each into
 * a SIP NOTIFY. SUBSCRIBE requests, whether sent to the stack directly or received through
 * MulticastRcvr, are flattened into a key-value string for RequestHandler. Setup must run before
 * anything is sent, because until the stack exists Send pushes each popped item back onto the
 * queue.
 */
using SolmeRo.DB;
using SolmeRo.Log;
using LumiSoft.Net;
using LumiSoft.Net.SIP.Message;
using LumiSoft.Net.SIP.Stack;
using System;
using System.Text;
using System.Threading;

namespace SolmeRo.NORVEVO
{
    class SIPHandler : IDisposable
    {
        /// <summary>
        /// Number of NOTIFY sends started and not yet completed; the send loop waits while it is at
        /// 50 or more.
        /// </summary>
        private static int inProcNum = 0;

        private const int SIP_PORT = 5060;

        private static SIPHandler sipHandler = null;

        private Thread notifyProcess = null;

        private SIP_Stack sipStack = null;

        private RequestHandler reqHandler = null;
        
        private OnlineChecker checker = null;

        private MulticastRcvr multicastRcvr = null;

        /// <summary>
        /// Static, but replaced each time the constructor runs.
        /// </summary>
        private static PriorityQueue<INotify> priorityQueue = null;

        /// <summary>
        /// Guards every Push and Pop on priorityQueue, because producers call in from other threads
        /// while SendNotify consumes.
        /// </summary>
        private object queueLock = null;

        private SIPHandler()
        {
            // The thread is created here but is started only in Setup.
            notifyProcess = new Thread(SendNotify);
            queueLock = new object();
            priorityQueue = new PriorityQueue<INotify>(new NComparer());

            NetworkUtil.NetworkListenerInit();

            reqHandler = new RequestHandler();
            checker = new OnlineChecker();
            multicastRcvr = new MulticastRcvr();
            multicastRcvr.MulticastReceived += RecvMulticastMsg;
        }

        /// <summary>
        /// 设置sipstack
        /// </summary>
        private void SetupSipStack()
        {
            sipStack = new SIP_Stack();
            // Listens on every local IPv4 address over UDP only.
            sipStack.BindInfo = new IPBindInfo[] 
            { 
                new IPBindInfo("", BindInfoProtocol.UDP, System.Net.IPAddress.Any, SIP_PORT) 
            };
            sipStack.RequestReceived += RecvMsg;
            sipStack.Start();
        }

        private void TeardownSipStack()
        {
            if (sipStack == null) return;
            sipStack.Stop();
            sipStack.Dispose();
            sipStack = null;
        }

        /// <summary>
        /// 获取SIPHandler单例
        /// </summary>
        /// <returns></returns>
        public static SIPHandler GetInstance()
        {
            // Created lazily on the first call from either the window or the discovery page.
            if (sipHandler == null)
            {
                sipHandler = new SIPHandler();
            }

            return sipHandler;
        }

        /// <summary>
        /// 启动相关功能模块
        /// </summary>
        public void Setup()
        {
            // The send loop starts before the port check. If the check throws, the loop keeps
            // running with no stack, and Send keeps re-queuing the popped items.
            notifyProcess.Start();

            if (NetworkUtil.PortInUse(SIP_PORT))
            {
                throw new Exception(SIP_PORT + " " + Lang.GetDynamicString("strPortInUse"));
            }

            // The stack is started before the multicast receiver, the request handler and the
            // online checker.
            SetupSipStack();
            multicastRcvr.Setup();
            reqHandler.Setup();
            checker.Setup();
        }

        /// <summary>
        /// 关闭相关功能模块
        /// </summary>
        public void Teardown()
        {
            TeardownSipStack();
            multicastRcvr.Teardown();

            if (notifyProcess != null)
            {
                notifyProcess.DisableComObjectEagerCleanup();
                notifyProcess.Abort();
            }

            if (reqHandler != null)
            {
                reqHandler.Teardown();
            }

            if (checker != null)
            {
                checker.Teardown();
            }

            Dispose();

            // Ends the process with exit code 0 once the modules are stopped.
            Environment.Exit(0);
        }

        private void RecvMulticastMsg(object o, MulticastRecvdEventArgs e)
        {
            SIP_Request req = e.Request;
            // Multicast requests other than SUBSCRIBE are ignored and get no reply.
            if (req.RequestLine.Method == "SUBSCRIBE")
            {
                ProcessSubscribe(e.RemoteEndPoint, req);
            }
        }

        private void RecvMsg(object o, SIP_RequestReceivedEventArgs e)
        {
            SIP_Request req = e.Request;
            // Every unicast request gets 200 OK, whatever its method, and a failure to send the
            // reply is swallowed.
            if (req.RequestLine.Method == "SUBSCRIBE")
            {
                ProcessSubscribe(req.GetRemoteEndPoint(), req);
            }

            try
            {
                e.ServerTransaction.SendResponse(sipStack.CreateResponse(SIP_ResponseCodes.x200_Ok, req));
            }
            catch { }
        }

        private void ProcessSubscribe(System.Net.IPEndPoint ep, SIP_Request request)
        {
            try
            {
                string mac = request.RequestLine.Uri.Value;
                string from = request.Contact.GetTopMostValue().Address.Uri.Value;
                int i = from.IndexOf("@");
                string reqValue = "rip:" + ep.Address + ";rport:" + ep.Port
                + ";mac:" + mac.Substring(0, mac.IndexOf("@"))
                + ";host:" + (from.Substring(i >= 0 ? i + 1 : 0)).Split(':')[0] + ";event:" + request.Event.ToStringValue();

                reqHandler.HdlReq(reqValue);
            }
            catch { }
        }

        /// <summary>
        /// 组网广播通知
        /// </summary>
        /// <returns></returns>
        public bool MulticastNotify()
        {
            // Returns false only when the network is down; true means queued, not delivered.
            if (!NetworkUtil.NetworkIsAvailable()) return false;

            String sourceIp = NetworkUtil.GetLocalIp();
            // The destination is a broadcast address that NetworkUtil derives from the local IP
            // and the subnet mask.
            String destIp = NetworkUtil.GetCalBroadIP(sourceIp,NetworkUtil.GetSubNetMask());
            String msg = "check-online; server=\"" + sourceIp + ":" + SIP_PORT + "\"";
            // A null message means the NOTIFY carries no body, only the Event header.
            INotify n = new INotify(Priority.HIGH, destIp, SIP_PORT, sourceIp, SIP_PORT, msg, null);

            lock (queueLock)
            {
                priorityQueue.Push(n);
            }

            return true;
        }

        /// <summary>
        /// 升级指令通知
        /// </summary>
        /// <param name="destIp"></param>
        /// <param name="destPort"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool UpgradeNotify(string destIp, int destPort, string msg)
        {
            if (!NetworkUtil.NetworkIsAvailable()) return false;

            String sourceIp = NetworkUtil.GetLocalIp();
            String eventValue = "ua-profile";
            // The upgrade text travels as the request body, which Send marks as application/url.
            INotify n = new INotify(Priority.HIGH, destIp, destPort, sourceIp, SIP_PORT, eventValue, msg);

            lock (queueLock)
            {
                priorityQueue.Push(n);
            }

            return true;
        }

        /// <summary>
        /// 指定IP的在线检查通知
        /// </summary>
        /// <param name="destIp"></param>
        /// <param name="destPort"></param>
        /// <returns></returns>
        public bool OnlineNotify(string destIp, int destPort)
        {
            if (!NetworkUtil.NetworkIsAvailable()) return false;

            String sourceIp = NetworkUtil.GetLocalIp();
            String eventValue = "check-online; server=\"" + sourceIp + ":" + SIP_PORT + "\"";
            // Queued as LOW, against MID for reboot and HIGH for broadcast and upgrade; NComparer
            // decides what these mean for the pop order.
            INotify n = new INotify(Priority.LOW, destIp, destPort, sourceIp, SIP_PORT, eventValue, null);

            lock (queueLock)
            {
                priorityQueue.Push(n);
            }

            return true;
        }

        /// <summary>
        /// 设备重启通知
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool RebootNotify(string ip, int port)
        {
            if (!NetworkUtil.NetworkIsAvailable()) return false;

            String sourceIp = NetworkUtil.GetLocalIp();
            String eventValue = "check-sync; reboot=true";
            INotify n = new INotify(Priority.MID, ip, port, sourceIp, SIP_PORT, eventValue, null);

            lock (queueLock)
            {
                priorityQueue.Push(n);
            }

            return true;
        }

        /// <summary>
        /// 消息发送线程
        /// </summary>
        private void SendNotify()
        {
            while (true)
            {
                // Count is read outside the lock. Only this thread pops, so a non-zero count stays
                // non-zero until the Pop below.
                if (priorityQueue.Count == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }

                // Items are left queued while the network is down or 50 sends are in flight, and
                // the loop sleeps 1 ms between checks.
                if (!NetworkUtil.NetworkIsAvailable() || inProcNum >= 50)
                {
                    Thread.Sleep(1);
                    continue;
                }

                INotify iNotify = null;
                lock (queueLock)
                {
                    iNotify = priorityQueue.Pop();
                }

                if (iNotify != null)
                {
                    Send(iNotify);
                }
            }
        }

        /// <summary>
        /// 发送信息到监听端口
        /// </summary>
        /// <param name="iNotify"></param>
        private void Send(INotify iNotify)
        {
            if (sipStack == null)
            {
                // The item goes back on the queue, so it is retried on later passes until
                // SetupSipStack has created the stack.
                lock (queueLock)
                {
                    priorityQueue.Push(iNotify);
                }
                return;
            }

            //From: <sip:0000@localip:port>
            SIP_t_NameAddress from = GetSipUri(iNotify.SourceIp, SIP_PORT);

            //To: <sip:0000@destip:destport>
            SIP_t_NameAddress to = GetSipUri(iNotify.DestIp, iNotify.DestPort);

            // An address that does not parse as a sip URI drops the item with no retry and leaves
            // inProcNum unchanged.
            if (from == null || to == null) return;

            SIP_Request req = sipStack.CreateRequest(SIP_Methods.NOTIFY, to, from);

            // The event type "FLM" is replaced by the item's text, so the Event header carries
            // values such as check-online or check-sync.
            SIP_t_Event e = new SIP_t_Event("FLM");
            e.EventType = iNotify.EventValue;
            req.Event = e;

            if (iNotify.Message != null)
            {
                // Encoding.ASCII turns any non-ASCII character into "?".
                req.Data = System.Text.Encoding.ASCII.GetBytes(iNotify.Message);
                req.ContentType = "application/url";
            }

            SIP_RequestSender sender = sipStack.CreateRequestSender(req);
            sender.Completed += new EventHandler((object o, EventArgs args) =>
            {
                // Paired with the increment after Start, so inProcNum counts the requests still
                // awaiting completion.
                Interlocked.Decrement(ref inProcNum);
            });
            sender.Start();
            Interlocked.Increment(ref inProcNum);
        }

        private SIP_t_NameAddress GetSipUri(String addr, int port)
        {
            // The user part is always 0000; an address that does not form a sip or sips URI
            // returns null.
            SIP_t_NameAddress sipUri = new SIP_t_NameAddress("sip:0000@" + addr + ":" + port);
            if (!sipUri.IsSipOrSipsUri) return null;
            return sipUri;
        }

        public void Dispose()
        {
            // Only the request handler is disposed here; the stack and the threads are stopped in
            // Teardown.
            if (reqHandler != null)
            {
                reqHandler.Dispose();
            }
        }
    }
}
