/*
 * Answers HTTP GET by taking the URL path after the host as a file path under the working
 * directory and streaming that file back in blocks. POST is accepted and does nothing. Other
 * methods get no reply body. While a file is being sent, the shared Processing flag on the server
 * controller is set.
 */
using System;
using VDS.Web;
using VDS.Web.Handlers;
using SolmeRo.DB;
using System.IO;
using SolmeRo.NORVEVO;

namespace SolmeRo.HttpSrv
{
	public class RequestHandler : IHttpListenerHandler
	{
		const string GET = "GET";
		const string POST = "POST";
		const string HTTP = "http://";

		#region IHttpListenerHandler

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpServerContext context)
		{
			string method = context.Request.HttpMethod;
			switch (method)
			{
				case GET:
					DoGet(context);
					break;
				case POST:
					DoPost(context);
					break;
				default:
					return;
			}
		}

		#endregion

		public void DoGet(HttpServerContext context)
		{
			string url = context.Request.Url.OriginalString;

			if (url.IndexOf(HTTP) == 0)
			{
				url = url.Substring(HTTP.Length);
			}
			int pos = url.IndexOf("/");
			if (pos < 0)
				return;

			string fileName = url.Substring(pos + 1);
			
				WriteFileBlock(context.Response, fileName);
			
		}

		public void DoPost(HttpServerContext context)
		{
		}

		public void WriteFileBlock(System.Net.HttpListenerResponse response, String file)
		{
			if (response == null)
				return;

			String name = new FileInfo(file).Name;
			// For "CFG/T20/a.cfg" the file actually read is "CFG/T20/T20.cfg", but the download is
			// named "a.cfg". The check is case-sensitive on "cfg", and the first segment must be
			// exactly "CFG".
			if (file.Contains("cfg"))
			{
				String[] seps = file.Split('/');
				if (seps[0] == "CFG" && seps.Length > 2)
				{
					file = seps[0] + "/" + seps[1] + "/" + seps[1] + ".cfg";
					name = seps[2];
				}
			}

			file = file.Replace("/", "\\\\");
			// A request whose full path falls outside the working directory, for example one using
			// "..", or that names no existing file, gets no body.
			if (!IsInsideBaseDir(file))
				return;
			if (!File.Exists(file))
				return;
			
			using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// The file is sent in 512 KiB blocks, and each block is flushed. If a read or
				// write throws, remaining is set to -1, which ends the loop.
				Int64 blockSize = 512 * 1024;
                Int64 remaining = fileStream.Length;
                byte[] buffer = new byte[blockSize];
                
				response.ContentType = "application/x-compress";
				response.AddHeader("Content-Disposition", "attachement;filename=" + name);

				while (remaining > 0)
				{
                    HttpSrvCtrl.GetInstance().Processing = true;                    
					try
					{
                        int readlen = fileStream.Read(buffer, 0, Convert.ToInt32(blockSize));
						response.OutputStream.Write(buffer, 0, readlen);
						response.OutputStream.Flush();
                        remaining -= readlen;
					}
					catch
					{
						remaining = -1;
					}
				}
			}
            // The flag is cleared only on paths that opened the file. Early returns leave it
            // unchanged.
            HttpSrvCtrl.GetInstance().Processing = false; 
		}

		private static bool IsInsideBaseDir(String path)
		{
			try
			{
				// A separator is appended so that a sibling such as "C:\app2" does not pass as
				// inside "C:\app". Any exception from path resolution counts as outside.
				String baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
				if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
					baseDir += Path.DirectorySeparatorChar;
				String fullPath = Path.GetFullPath(path);
				return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}
	}
}
