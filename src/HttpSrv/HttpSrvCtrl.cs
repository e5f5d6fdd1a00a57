/*
 * A lazily created single instance picks the local IP and a port, then starts an HTTP server that
 * maps every method and path to RequestHandler. A static started flag stops Setup from starting a
 * second server until Teardown stops and disposes it.
 */
using System;
using VDS.Web;
using VDS.Web.Handlers;
using SolmeRo.NORVEVO;

namespace SolmeRo.HttpSrv
{
	class HttpSrvCtrl
	{
		static bool started = false;
		static HttpSrvCtrl httpSvrCtrl = null;

		public static HttpSrvCtrl GetInstance()
		{
			if (httpSvrCtrl == null)
			{
				httpSvrCtrl = new HttpSrvCtrl();
			}
			return httpSvrCtrl;
		}

		private HttpSrvCtrl()
		{
			ServerHost = NetworkUtil.GetLocalIp();
			ServerPort = PortManager.GetNextPort();
			// Each try takes a fresh number from the shared counter. For example, if 8080 is busy,
			// 8081 is tried next.
			while (NetworkUtil.PortInUse(ServerPort))
			{
				ServerPort = PortManager.GetNextPort();
			}
		}

		private HttpServer httpServer = null;

		public bool Processing { get; set; }

		public int ServerPort { get; private set; }

		public String ServerHost { get; private set; }

		public bool Setup()
		{
			// With no local IP, no server is started and the caller gets false.
			if (ServerHost == null)
				return false;

			if (!started)
			{
				HttpListenerHandlerCollection handlers = new HttpListenerHandlerCollection();
				handlers.AddMapping(new HttpRequestMapping("*", "*", typeof(RequestHandler)));
				httpServer = new HttpServer(ServerHost, ServerPort, handlers);

				httpServer.Start();
				started = true;
			}
			return true;
		}

		public void Teardown()
		{
			if (httpServer != null)
			{
				httpServer.Stop();
				httpServer.Dispose();
			}
			started = false;
		}
	}

	public static class PortManager
	{
		/// <summary>
		/// Interlocked.Increment returns the new value, so the first port handed out is 8080.
		/// Concurrent callers never get the same number.
		/// </summary>
		private static long _port = 8079;
		public static int GetNextPort()
		{
			return (int)System.Threading.Interlocked.Increment(ref _port);
		}
	}
}
