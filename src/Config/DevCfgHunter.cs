/*
 * Copies an account display name and phone number from a per-device XML file onto a Device, and
 * marks the device online. The element names to read are first looked up in a fixed system config
 * and then resolved in the device file. The device is saved only when some field changed. After
 * that, the device file is removed.
 */
using System;
using System.IO;

using SolmeRo;
using SolmeRo.DB;


namespace SolmeRo.Config {
    class DevCfgHunter {
	
		private const string SYS_CFG_FILE = "_sys/sysCfg.xml";
	
        private string mFile = null;

        public DevCfgHunter(string file) {
            mFile = file;
        }

        public void Fetch(Device device) {
			
			if( mFile == null || !File.Exists(mFile) )
				return;
			

			CfgXmlUtils sysCfg = new CfgXmlUtils(SYS_CFG_FILE);

			CfgXmlUtils xmlCfg = new CfgXmlUtils(mFile);
			
			// The lookup path is the mapped account element name, then "/", then the mapped field
			// name.
			string path = sysCfg.GetXmlNode("Common/Account").NameInConfig;
            string accountDispName = sysCfg.GetXmlNode("Common/Account/DisplayName").NameInConfig;
			string accountPhoneNumber = sysCfg.GetXmlNode("Common/Account/PhoneNumber").NameInConfig;
			
			string nDisplayName = (string)xmlCfg.GetNodeValue( path + "/" + accountDispName);
			string nPhoneNumber = (string)xmlCfg.GetNodeValue( path + "/" + accountPhoneNumber);
			
			bool needUpdate = false;
			
			if( nDisplayName != null)
			{
				// A null or empty Alias is refilled even when Name already matches.
				if( device.Name != nDisplayName || device.Alias == null || device.Alias.Length == 0)
				{
					device.Name = device.Alias = nDisplayName;
					needUpdate = true;
				}

			}
			
			if( nPhoneNumber != null )
			{
				if( device.Sip != nPhoneNumber )
				{
					device.Sip = nPhoneNumber;
					needUpdate = true;
				}
			}
			
			if( ! device.Online )
			{
				device.Online = true;
				needUpdate = true;
			}
			
			
			if( needUpdate )
			{
				DeviceHandler.GetInstance().UpdateDevice(device);
			}
			
			// 处理完毕了清除吧. 免得占用空间
			FinishFetch();
        }

		private void FinishFetch() {
			
			// Any failure to delete is swallowed, and the file stays in place.
			try {
				File.Delete(mFile);
			}
			catch(Exception) {
			}
		}
	}
}
