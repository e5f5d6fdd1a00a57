/*
 * Caches the IPv4 settings of one active network adapter in a static dictionary and answers
 * questions about the local network from it. NetworkListenerInit fills the cache and subscribes to
 * address changes, which clear and rebuild it through ResetNetwork. GetLocalIp and GetSubNetMask
 * read the cache under the static mutex and rebuild it on demand while it is null. IsSameLanNet
 * combines those two with GetCalBroadIP to compare a device address with the local subnet.
 * PortInUse asks the OS for TCP and UDP endpoints.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Threading;

namespace SolmeRo.NORVEVO
{
    /// <summary>
    /// 网络工具，可以获取网络连接状态和网络配置
    /// </summary>
    internal class NetworkUtil : IDisposable
    {
        /// <summary>
        /// Holds the keys ip, mask, mac and routes (the adapter name). Null means no qualifying
        /// adapter was found or the cache was just reset.
        /// </summary>
        private static Dictionary<string, string> netInfo = null;
        /// <summary>
        /// Guards netInfo between ResetNetwork and the two getters, which may run on different
        /// threads.
        /// </summary>
        private static Mutex mutex = new Mutex();

        /// <summary>
        /// 初始化网络监听，网络地址变化时重置网络配置
        /// </summary>
        public static void NetworkListenerInit()
        {
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkAddressChanged);
            // The first fill runs without taking the mutex.
            GetNetInfo();
        }

        private static void NetworkAddressChanged(object sender, EventArgs e)
        {
            ResetNetwork();
        }

        /// <summary>
        /// 检测端口是否被Tcp连接、Tcp监听或Udp监听占用
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool PortInUse(int port)
        {
            // Only the port number is compared. A port used on any local address, by a TCP
            // connection's local end or by any TCP or UDP listener, counts as in use. The result
            // is a snapshot.
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipProperties.GetActiveTcpConnections();
            IPEndPoint[] tcpListeners = ipProperties.GetActiveTcpListeners();
            IPEndPoint[] udpListeners = ipProperties.GetActiveUdpListeners();

            foreach (TcpConnectionInformation tcpi in tcpConnInfoArray)
            {
                if (tcpi.LocalEndPoint.Port == port) return true;
            }

            foreach (IPEndPoint ep in tcpListeners)
            {
                if (ep.Port == port) return true;
            }

            foreach (IPEndPoint ep in udpListeners)
            {
                if (ep.Port == port) return true;
            }
            return false;
        }

        /// <summary>
        /// 重置网络类型，丢弃旧网络配置
        /// </summary>
        public static void ResetNetwork()
        {
            // Holding the mutex across the clear and the rebuild makes the getters wait for the
            // new cache.
            mutex.WaitOne();
            if (netInfo != null)
            {
                netInfo.Clear();
                netInfo = null;
            }
            GetNetInfo();
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// 获取无线网或有线网PC网卡配置，存储在Dictionary中
        /// 包含IP、掩码、MAC地址和网卡名称(routes)
        /// </summary>
        /// <returns>网络配置</returns>
        private static Dictionary<string, string> GetNetInfo()
        {
            // Rebuilds only when the cache is null; otherwise the cached dictionary is returned
            // unchanged.
            if (netInfo == null)
            {
                GatewayIPAddressInformation gateway;

                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {

                    gateway = ni.GetIPProperties().GatewayAddresses.FirstOrDefault();

                    if (gateway != null && !gateway.Address.ToString().Equals("0.0.0.0"))
                    {
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            if (ni.OperationalStatus == OperationalStatus.Up)
                            {
                                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                                {

                                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        // Builds a dictionary from the adapter's first IPv4
                                        // address and returns at once. With no match, netInfo
                                        // stays null and later calls scan again.
                                        netInfo = new Dictionary<string, string>();
                                        netInfo.Add("ip", ip.Address.ToString());
                                        netInfo.Add("mask", ip.IPv4Mask.ToString());
                                        netInfo.Add("mac", ni.GetPhysicalAddress().ToString());
                                        netInfo.Add("routes", ni.Name);
                                        return netInfo;
                                    }
                                }
                            }
                        }

                    }
                }
            }
            return netInfo;
        }

        /// <summary>
        /// IP是否位于同一网络
        /// </summary>
        /// <param name="ip">Ip地址</param>
        /// <returns>是否位于其中</returns>
        public static bool IsSameLanNet(string ip)
        {
            string broadcastIp = GetCalBroadIP(GetLocalIp(),GetSubNetMask());
            
            if (ip == "0.0.0.0")
                return true;

            IPAddress address;
            if (ip == null || broadcastIp == null || !IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                return false;

            string[] locBcast = broadcastIp.Split('.');
            // ip is compared by its broadcast address under the local mask, so a network wider
            // than /16 compares alike.
            string[] subBcast = GetCalBroadIP(ip, GetSubNetMask()).Split('.');
            if (locBcast[0] != subBcast[0] || locBcast[1] != subBcast[1] || (locBcast[2] != "255" && locBcast[2] != subBcast[2]))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 本地网络是否连接
        /// </summary>
        /// <returns>本地网络是否连接</returns>
        public static bool NetworkIsAvailable()
        {
            // Only tests whether a cache exists, without the mutex and without scanning adapters.
            if (netInfo != null)
                return true;
            return false;
        }

        /// <summary>
        /// 获取本地真实IP
        /// </summary>
        /// <returns>本地真实IP</returns>
        public static string GetLocalIp()
        {
            string ip = null;
            // If the cache is null, GetNetInfo rebuilds it while the mutex is held, so this call
            // may scan adapters.
            mutex.WaitOne();
            Dictionary<string, string> tNetInfo = GetNetInfo();
            if (tNetInfo != null)
                ip = tNetInfo["ip"];
            mutex.ReleaseMutex();
            return ip;
        }

        /// <summary>
        /// 获取子网掩码
        /// </summary>
        /// <returns>子网掩码</returns>
        public static string GetSubNetMask()
        {
            string mask = null;
            mutex.WaitOne();
            Dictionary<string, string> tNetInfo = GetNetInfo();
            if (tNetInfo != null)
                mask = tNetInfo["mask"];
            mutex.ReleaseMutex();
            return mask;
        }

        /// <summary>
        /// 广播IP 例如：192.168.9.23  255.255.255.0
        /// 计算得到最大广播IP 192.168.9.255
        /// </summary>
        /// <param name="ip">源IP</param>
        /// <param name="mask">为掩码</param>
        /// <returns>广播地址</returns>
        public static string GetCalBroadIP(string ip, string mask)
        {
            if (ip == null || mask == null)
                return null;

            byte[] ipBytes = IPAddress.Parse(ip).GetAddressBytes();
            byte[] maskBytes = IPAddress.Parse(mask).GetAddressBytes();
            for (int i = 0; i < ipBytes.Length; i++)
            {
                ipBytes[i] = (byte)(maskBytes[i] & ipBytes[i]);
            }
            for (int i = 0; i < ipBytes.Length; i++)
            {
                ipBytes[i] = (byte)(~maskBytes[i] | ipBytes[i]);
            }
            return new IPAddress(ipBytes).ToString();
        }

        public void Dispose()
        {
            // The mutex is static, so this disposes the one every static method uses.
            if (mutex != null)
            {
                mutex.Dispose();
            }
        }
    }

}
