/*
 * Helpers that compare and merge Device records and normalise MAC strings. DeviceChange copies
 * newly observed values from dest into the stored src and reports whether anything changed.
 * DeviceUIChange reports whether any of a wider set of fields differs. VerCmp checks a device's
 * version against the model list in _sys/sysCfg.xml.
 */
using SolmeRo.Config;

namespace SolmeRo.DB
{
    class DeviceUtils
    {
        /// <summary>
        /// Network, version and registration fields are copied as a group when any of them differs,
        /// when src.ChkTimes exceeds 3, or when src is offline, which also resets ChkTimes to 0 and
        /// marks src online. Name and Sip change only when dest has a non-empty value, so a blank
        /// report never erases them. An empty Alias is filled from the new Name. Returns true if
        /// anything was copied.
        /// </summary>
        public static bool DeviceChange(Device src, Device dest)
        {
            bool change = false;
            if (src.Ip != dest.Ip || src.RouteIp != dest.RouteIp || src.RoutePort != dest.RoutePort || src.Version != dest.Version
                || src.RegStateSrv1 != dest.RegStateSrv1 || src.RegStateSrv2 != dest.RegStateSrv2 || src.VerMatch != dest.VerMatch || src.ChkTimes > 3 || !src.Online)
            {
                src.Ip = dest.Ip;
                src.RouteIp = dest.RouteIp;
                src.RoutePort = dest.RoutePort;
                src.Version = dest.Version;
                src.RegStateSrv1 = dest.RegStateSrv1;
                src.RegStateSrv2 = dest.RegStateSrv2;
                src.ChkTimes = 0;
                src.VerMatch = dest.VerMatch;
                src.Online = true;
                change = true;
            }
            if (src.Name != dest.Name && dest.Name != null && dest.Name.Length > 0)
            {
                src.Name = dest.Name;
                if (src.Alias == null || src.Alias.Length == 0)
                {
                    src.Alias = dest.Name;
                }
                change = true;
            }
            if (src.Sip != dest.Sip && dest.Sip != null && dest.Sip.Length > 0)
            {
                src.Sip = dest.Sip;
                change = true;
            }
            return change;
        }

        /// <summary>
        /// Lower-cases, removes every '-' and then trims, so "AA-BB-CC-DD-EE-FF " becomes
        /// "aabbccddeeff". Other separators such as ':' are kept.
        /// </summary>
        public static string MacFormat(string mac)
        {
            mac = mac.ToLower();
            int index = mac.IndexOf('-');
            while (index >= 0)
            {
                mac = mac.Remove(index, 1);
                index = mac.IndexOf('-');
            }
            mac = mac.Trim();
            return mac;
        }

        /// <summary>
        /// Unlike DeviceChange, this also compares Alias, Hotel, Floor and Room and ignores
        /// RouteIp, RoutePort and ChkTimes. It changes neither device.
        /// </summary>
        public static bool DeviceUIChange(Device src, Device dest)
        {
            if (dest.Ip != src.Ip || dest.Name != src.Name || dest.Alias != src.Alias || dest.Version != src.Version
                || dest.Hotel != src.Hotel || dest.Floor != src.Floor || dest.Room != src.Room || dest.VerMatch != src.VerMatch
                || dest.Online != src.Online || dest.Sip != src.Sip || dest.RegStateSrv1 != src.RegStateSrv1 || dest.RegStateSrv2 != src.RegStateSrv2)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Finds the first entry with a non-blank version and description whose trimmed Description
        /// equals dev.Model. It returns 0 if that entry's trimmed ModelVersion equals dev.Version,
        /// 1 if it differs, and -1 if no entry matches. All comparisons are exact and
        /// case-sensitive.
        /// </summary>
        public static int VerCmp(Device dev)
        {
            CfgXmlUtils util = new CfgXmlUtils("_sys/sysCfg.xml");
            ConfigNode node = util.GetXmlNode("Model");
            if (node != null && node.ItemList != null)
            {
                foreach (ConfigItem item in node.ItemList)
                {
                    if (item.ModelVersion != null && item.ModelVersion.Trim().Length > 0 && item.Description != null && item.Description.Trim().Length > 0)
                    {
                        if (item.Description.Trim() == dev.Model)
                        {
                            if (item.ModelVersion.Trim() == dev.Version) return 0;
                            return 1;
                        }
                    }
                }
            }
            return -1;
        }

    }
}
