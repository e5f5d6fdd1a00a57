using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SolmeRo.Config;

namespace SolmeRo.DB
{
    /// <summary>
    /// The devices table. Every write raises DevsChgEvent, so the modules that keep their own
    /// device lists reload them.
    /// </summary>
    class DeviceHandler
    {
        private const string SYS_CFG_FILE = "_sys/sysCfg.xml";

        private const string FIELDS = "model=@p0,mac=@p1,route_ip=@p2,route_port=@p3,reg_state_srv1=@p4,reg_state_srv2=@p5,"
            + "ip=@p6,version=@p7,sip=@p8,name=@p9,alias=@p10,hotel=@p11,floor=@p12,room=@p13,account=@p14,pin=@p15,"
            + "vendor=@p16,chk_times=@p17,online=@p18";

        private static DeviceHandler devHandler = null;
        private static object instanceLock = new object();

        private DBHelpler mDBHelper = null;

        public event Action DevsChgEvent;

        private DeviceHandler()
        {
            mDBHelper = DBHelpler.GetInstance();

            CfgXmlUtils sysCfg = new CfgXmlUtils(SYS_CFG_FILE);
            DefaultWebAccount = (string)sysCfg.GetNodeValue("Common/DefWebAccount");
            DefaultWebPin = (string)sysCfg.GetNodeValue("Common/DefWebPin");
        }

        public static DeviceHandler GetInstance()
        {
            lock (instanceLock)
            {
                if (devHandler == null)
                    devHandler = new DeviceHandler();
            }
            return devHandler;
        }

        /// <summary>
        /// The phones' web login, given to every newly found device.
        /// </summary>
        public string DefaultWebAccount { get; set; }

        public string DefaultWebPin { get; set; }

        public List<Device> GetAllDevices()
        {
            return Query("SELECT * FROM devices ORDER BY id;");
        }

        /// <summary>
        /// The stored columns in one table named "Devices"; online reads back as a Boolean.
        /// </summary>
        public DataSet GetDeviceDataSet()
        {
            DataSet ds = new DataSet();
            DBResult ret = mDBHelper.Execute("SELECT * FROM devices ORDER BY id;", new[] { new object[0] });
            DataTable table = ret.DataTable ?? new DataTable();
            table.TableName = "Devices";
            ds.Tables.Add(table);
            return ds;
        }

        /// <summary>
        /// A new row starts with the table's defaults for chk_times and online: not yet checked,
        /// and online, since the phone has just reported.
        /// </summary>
        public void AddDevices(ICollection<Device> devices)
        {
            string sql = "INSERT INTO devices (model,mac,route_ip,route_port,reg_state_srv1,reg_state_srv2,ip,version,sip,"
                + "name,alias,hotel,floor,room,account,pin,vendor,create_time) VALUES "
                + "(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17);";
            List<object[]> rows = new List<object[]>();
            foreach (Device dev in devices)
            {
                List<object> values = new List<object>(Values(dev).Take(17));
                values.Add(DateTime.Now.ToString());
                rows.Add(values.ToArray());
            }
            Write(sql, rows);
        }

        public void UpdateDevice(Device device)
        {
            UpdateDevices(new List<Device> { device });
        }

        /// <summary>
        /// Writes every stored field of each device, found by its id.
        /// </summary>
        public void UpdateDevices(ICollection<Device> devices)
        {
            List<object[]> rows = new List<object[]>();
            foreach (Device dev in devices)
            {
                List<object> values = new List<object>(Values(dev));
                values.Add(dev.Id);
                rows.Add(values.ToArray());
            }
            Write("UPDATE devices SET " + FIELDS + " WHERE id=@p19;", rows);
        }

        /// <summary>
        /// Every element must be a Device, as the grid's selected items are.
        /// </summary>
        public void Delete(object[] devices)
        {
            Write("DELETE FROM devices WHERE id=@p0;", Ids(devices));
        }

        /// <summary>
        /// The devices written since their ids were last cleared from the tmp table, which the
        /// devices triggers fill.
        /// </summary>
        public ICollection<Device> GetAllChangedDevices()
        {
            return Query("SELECT * FROM devices WHERE id IN (SELECT devId FROM tmp) ORDER BY id;");
        }

        public void clearChangedDevices(ICollection<Device> devices)
        {
            mDBHelper.Execute("DELETE FROM tmp WHERE devId=@p0;", Ids(devices));
        }

        /// <summary>
        /// One value set per device: its id.
        /// </summary>
        private static List<object[]> Ids(IEnumerable devices)
        {
            List<object[]> rows = new List<object[]>();
            foreach (Device dev in devices)
            {
                rows.Add(new object[] { dev.Id });
            }
            return rows;
        }

        private void Write(string sql, List<object[]> rows)
        {
            if (rows.Count == 0) return;
            mDBHelper.Execute(sql, rows);
            if (DevsChgEvent != null) DevsChgEvent();
        }

        /// <summary>
        /// The stored fields in the order of FIELDS; a missing text for a NOT NULL column goes in
        /// as "".
        /// </summary>
        private static object[] Values(Device dev)
        {
            return new object[] { dev.Model ?? "", dev.Mac ?? "", dev.RouteIp, dev.RoutePort.ToString(), dev.RegStateSrv1,
                dev.RegStateSrv2, dev.Ip ?? "", dev.Version ?? "", dev.Sip, dev.Name, dev.Alias, dev.Hotel, dev.Floor,
                dev.Room, dev.Account, dev.Pin, dev.Vendor, dev.ChkTimes, dev.Online };
        }

        private List<Device> Query(string sql)
        {
            List<Device> list = new List<Device>();
            DBResult ret = mDBHelper.Execute(sql, new[] { new object[0] });
            if (ret.State != 200 || ret.DataTable == null) return list;

            foreach (DataRow row in ret.DataTable.Rows)
            {
                Device dev = new Device();
                dev.Id = Convert.ToInt32(row["id"]);
                dev.Model = row["model"].ToString();
                dev.Mac = row["mac"].ToString();
                dev.RouteIp = row["route_ip"].ToString();
                int port;
                Int32.TryParse(row["route_port"].ToString(), out port);
                dev.RoutePort = port;
                dev.RegStateSrv1 = row["reg_state_srv1"].ToString();
                dev.RegStateSrv2 = row["reg_state_srv2"].ToString();
                dev.Ip = row["ip"].ToString();
                dev.Version = row["version"].ToString();
                dev.Sip = row["sip"].ToString();
                dev.Name = row["name"].ToString();
                dev.Alias = row["alias"].ToString();
                dev.Hotel = row["hotel"].ToString();
                dev.Floor = row["floor"].ToString();
                dev.Room = row["room"].ToString();
                dev.Account = row["account"].ToString();
                dev.Pin = row["pin"].ToString();
                dev.Vendor = row["vendor"].ToString();
                dev.ChkTimes = Convert.ToInt32(row["chk_times"]);
                dev.Online = Convert.ToBoolean(row["online"]);
                dev.CreateTime = row["create_time"].ToString();
                list.Add(dev);
            }
            return list;
        }
    }
}
