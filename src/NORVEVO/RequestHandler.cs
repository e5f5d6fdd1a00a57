/*
 * Turns semicolon-separated device reports containing "ua-profile" into Device objects. It queues
 * unseen devices as new and changed known devices as updates, and a timer started by Setup flushes
 * both queues to the device handler every second. Known devices are cached and reloaded after the
 * handler raises its change event. A report that also contains "get-config" copies the device's
 * id-named config file over its MAC-named one and triggers an upload.
 */
using System;
using System.Collections.Generic;
using SolmeRo.DB;
using SolmeRo.HttpSrv;

namespace SolmeRo.NORVEVO
{
	
	class RequestHandler : IDisposable
	{
		private const int INTERVAL = 1000;
		/// <summary>
		/// This is static, so all instances share the flag. The handler's change event sets it, and
		/// SaveDev clears it after reloading the cache.
		/// </summary>
		static bool dbChg = false;

		private System.Timers.Timer updateTimer = null;

		private DeviceHandler devHandler = null;

		/// <summary>
		/// newLock guards newDevs. updateLock guards updateDevs, existDevs and the reload of dbChg.
		/// </summary>
		private Object newLock = null;
		private Object updateLock = null;
		private List<Device> newDevs = null;
		private List<Device> existDevs = null;
		private List<Device> updateDevs = null;

		public RequestHandler()
		{
			devHandler = DeviceHandler.GetInstance();
			devHandler.DevsChgEvent += DevsChg;

			newLock = new Object();
			updateLock = new Object();
			newDevs = new List<Device>();
			updateDevs = new List<Device>();
			existDevs = devHandler.GetAllDevices();

			updateTimer = new System.Timers.Timer();
			updateTimer.Interval = INTERVAL;
			updateTimer.Elapsed += UpdateDB;
		}

		public void DevsChg()
		{
			dbChg = true;
		}

		public void Setup()
		{
			updateTimer.Start();
		}

		public void Teardown()
		{
			dbChg = false;
			Dispose();
		}

		/// <summary>
		/// This runs on a timer thread. Each queue is written and cleared under the same lock
		/// SaveDev uses to append, so no device is added between the write and the Clear.
		/// </summary>
		private void UpdateDB(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (newDevs.Count > 0)
			{
				lock (newLock)
				{
					devHandler.AddDevices(newDevs);
					newDevs.Clear();
				}
			}

			if (updateDevs.Count > 0)
			{
				lock (updateLock)
				{
					devHandler.UpdateDevices(updateDevs);
					updateDevs.Clear();
				}
			}
		}

		private void SaveDev(Device device)
		{
			bool processed = false;
			// The stack and the multicast receiver call this at once; one refreshes the list
			// only while no other walks it.
			lock (updateLock)
			{
				if (dbChg)
				{
					if (existDevs != null)
						existDevs.Clear();
					existDevs = devHandler.GetAllDevices();
					dbChg = false;
				}

				if (existDevs != null)
				{
					// Devices are matched by MAC, already normalized by Req2Dev. The cached entry
					// d is what gets queued, not the incoming object.
					foreach (Device d in existDevs)
					{
						if (d.Mac == device.Mac)
						{
							if (DeviceUtils.DeviceChange(d, device))
							{
								updateDevs.Add(d);
							}
							processed = true;
							break;
						}
					}
				}
			}

			// An unknown MAC is queued at most once per flush. A repeated report before the next
			// tick is dropped.
			if (!processed)
			{
				lock (newLock)
				{
					foreach (Device d in newDevs)
					{
						if (d.Mac == device.Mac)
						{
							processed = true;
							break;
						}
					}
					if (!processed)
						newDevs.Add(device);
				}
			}
		}

		public void HdlReq(String request)
		{
			// Reports without "ua-profile" are ignored. "get-config" counts only when it is found
			// after the first character.
			if (request.IndexOf("ua-profile") < 0)
				return;

			Device device = Req2Dev(request);
			if (device == null)
				return;

			SaveDev(device);

			if (request.IndexOf("get-config") > 0)
			{
				DispatchCfg(device);
			}

		}

		private void DispatchCfg(Device device)
		{
			// Example: model "T20" with Id 7 copies "configFiles/T20/7.cfg" over the file named
			// from the formatted MAC in the same folder. This happens only when the id file
			// exists.
			var mac = DeviceUtils.MacFormat(device.Mac);
			var model_dir = "configFiles/" + device.Model;
			var new_file = model_dir + "/" + device.Id + ".cfg";
			var old_file = model_dir + "/" + mac + ".cfg";
			if (CfgUtils.FileExist(new_file))
			{
                CfgUtils.CopyFile(new_file, old_file);
                device.UploadConfig();
			}
		}

		private Device Req2Dev(string request)
		{
			string[] netFields = request.Split(';');
			string[] keys = new string[] { "host", "mac", "model", "rip", "rport", "version", "vendor", "displayname", "number", "hotel", "floor", "room", "srv1reg", "srv2reg","id" };
			Dictionary<string, string> fields = new Dictionary<string, string>();
			foreach (string kv in netFields)
			{
				foreach (String key in keys)
				{
					// A field must start with the lower-case key itself, so a leading space stops
					// a match. The value is everything after one separator character, with quotes
					// turned into spaces and trimmed. For example, mac="ab12cd34ef56" gives
					// ab12cd34ef56.
					if (kv.ToLower().IndexOf(key) != 0)
					{
						continue;
					}
					if (kv.Length < key.Length + 1)
					{
						continue;
					}
					try
					{
						string value = kv.Substring(key.Length + 1);
						value = value.Replace('\"', ' ').Trim();
						// A key that appears twice makes Add throw, which is caught, so the first
						// value wins.
						fields.Add(key, value);
					}
					catch
					{
					}
				}
			}

			Device device = new Device();
			if (fields.ContainsKey("host"))
				device.Ip = fields["host"];
			if (fields.ContainsKey("mac"))
				device.Mac = fields["mac"];
			if (fields.ContainsKey("model"))
				device.Model = fields["model"];
			if (fields.ContainsKey("rip"))
				device.RouteIp = fields["rip"];
			// A non-numeric rport or id throws FormatException out of HdlReq.
			if (fields.ContainsKey("rport"))
				device.RoutePort = Int32.Parse(fields["rport"]);
			if (fields.ContainsKey("version"))
				device.Version = fields["version"];
			if (fields.ContainsKey("vendor"))
				device.Vendor = fields["vendor"];
			if (fields.ContainsKey("displayname"))
				device.Name = device.Alias = fields["displayname"];
			if (fields.ContainsKey("number"))
				device.Sip = fields["number"];
			if (fields.ContainsKey("hotel"))
				device.Hotel = fields["hotel"];
			if (fields.ContainsKey("floor"))
				device.Floor = fields["floor"];
			if (fields.ContainsKey("room"))
				device.Room = fields["room"];
			if (fields.ContainsKey("srv1reg"))
				device.RegStateSrv1 = fields["srv1reg"];
			if (fields.ContainsKey("srv2reg"))
				device.RegStateSrv2 = fields["srv2reg"];
			if (fields.ContainsKey("id"))
				device.Id = Int32.Parse(fields["id"]);

			if (device.Ip.Equals("0.0.0.0"))
				device.Ip = device.RouteIp;

			String mac = device.Mac;
			// Example: "ab12cd34ef56" becomes "AB-12-CD-34-EF-56". A longer value keeps only its
			// last 12 characters. A shorter one drops the report.
			if (mac.Length < 12)
				return null;

			if (mac.Length > 12)
				mac = mac.Substring(mac.Length - 12);

			mac = mac.Insert(2, "-").Insert(5, "-")
				.Insert(8, "-").Insert(11, "-").Insert(14, "-");
			mac = mac.ToUpper();
			device.Mac = mac;

			// The model becomes a directory name in DispatchCfg. Spaces, slashes, backslashes and
			// ".." become "_", so "T20 /P" turns into "T20__P".
			String model = device.Model;
			model = model.Replace(' ', '_');
			model = model.Replace("/", "_");
			model = model.Replace("\\", "_").Replace("..", "_");
			device.Model = model;

            // Every parsed device is given the device handler's default web account and PIN.
            device.Account = devHandler.DefaultWebAccount;
            device.Pin = devHandler.DefaultWebPin;

			return device;
		}

		public void Dispose()
		{
			if (updateTimer != null)
			{
				// Only the timer is stopped. Devices still queued are not flushed here.
				updateTimer.Stop();
				updateTimer.Dispose();
			}
		}
	}
}
