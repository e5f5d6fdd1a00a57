using System.IO;
using SolmeRo.CURL;
using SolmeRo.Config;
using SolmeRo.HttpSrv;
using SolmeRo.NORVEVO;

namespace SolmeRo.DB
{
    /// <summary>
    /// One phone: the fields of its devices row, plus the state of the last transfer to it.
    /// </summary>
    public class Device
    {
        public int Id { get; set; }
        public string Model { get; set; }
        public string Mac { get; set; }
        public string RouteIp { get; set; }
        public int RoutePort { get; set; }
        public string RegStateSrv1 { get; set; }
        public string RegStateSrv2 { get; set; }
        public string Ip { get; set; }
        public string Version { get; set; }
        public string Sip { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Hotel { get; set; }
        public string Floor { get; set; }
        public string Room { get; set; }
        public string Account { get; set; }
        public string Pin { get; set; }
        public string Vendor { get; set; }
        public int ChkTimes { get; set; }
        public bool Online { get; set; }
        public string CreateTime { get; set; }

        /// <summary>
        /// DeviceUtils.VerCmp's result: 0 matching, 1 another version, -1 a model not listed.
        /// </summary>
        public int VerMatch { get; set; }
        public CURLConfig.UpgradeState UpgradeState { get; set; }
        public double UpgradeProgress { get; set; }

        /// <summary>
        /// The config file last written for this phone by the provision wizard.
        /// </summary>
        public string ConfigPath { get; set; }

        public Device Clone()
        {
            return (Device)MemberwiseClone();
        }

        /// <summary>
        /// Every field the devices grid can edit, so two snapshots compare equal exactly when no
        /// edit changed them.
        /// </summary>
        public override string ToString()
        {
            return string.Join(";", Id, Model, Mac, RouteIp, RoutePort, RegStateSrv1, RegStateSrv2, Ip, Version, Sip, Name,
                Alias, Hotel, Floor, Room, Account, Pin, Vendor, ChkTimes, Online, CreateTime, VerMatch, UpgradeState,
                UpgradeProgress, ConfigPath);
        }

        /// <summary>
        /// Fetches the phone's config over its web UI on a pool thread; name and number are
        /// refreshed from it.
        /// </summary>
        public void GetConfig()
        {
            CURLHelper.GetInstance().GetConfigFile(this);
        }

        /// <summary>
        /// A phone on this subnet gets the file over its web UI. Another is reached through its
        /// route: the file is published on the HTTP server, and the phone is told to fetch its
        /// upgrade config, which points at it.
        /// </summary>
        public void Upgrade(string file)
        {
            if (NetworkUtil.IsSameLanNet(Ip))
            {
                CURLHelper.GetInstance().Upload(this, file);
                return;
            }

            string cfg = CfgUtils.CreateFileIfNotExist(Model);
            string published = CfgUtils.CFG_DIR + "/" + Model + "/" + Path.GetFileName(file);
            CfgUtils.CopyFile(file, published);
            CfgUtils.SetUpgradeUrl(cfg, FileUrl(published));
            SIPHandler.GetInstance().UpgradeNotify(RouteIp, RoutePort,
                FileUrl(CfgUtils.CFG_DIR + "/" + Model + "/" + DeviceUtils.MacFormat(Mac) + ".cfg"));
        }

        public void Reboot()
        {
            SIPHandler.GetInstance().RebootNotify(RouteIp, RoutePort);
        }

        /// <summary>
        /// Tells the phone to fetch its file, configFiles/&lt;model&gt;/&lt;mac&gt;.cfg.
        /// </summary>
        public void UploadConfig()
        {
            UploadConfig(DeviceConfigFile());
        }

        /// <summary>
        /// Tells the phone to fetch file, a path under the working folder, from the HTTP server.
        /// </summary>
        public void UploadConfig(string file)
        {
            SIPHandler.GetInstance().UpgradeNotify(RouteIp, RoutePort, FileUrl(file));
        }

        /// <summary>
        /// Sends the phone its file again and reboots it; throws FileNotFoundException naming the
        /// file when there is none.
        /// </summary>
        public void ResetConfig()
        {
            string file = DeviceConfigFile();
            if (!CfgUtils.FileExist(file))
                throw new FileNotFoundException(file, file);
            UploadConfig(file);
            Reboot();
        }

        private string DeviceConfigFile()
        {
            return CfgUtils.DEV_CFGS_DIR + "/" + Model + "/" + DeviceUtils.MacFormat(Mac) + ".cfg";
        }

        private static string FileUrl(string file)
        {
            HttpSrvCtrl srv = HttpSrvCtrl.GetInstance();
            return "http://" + srv.ServerHost + ":" + srv.ServerPort + "/" + file;
        }
    }
}
