/*
 * Periodically marks devices from DeviceHandler as offline and prompts them to report in. The
 * constructor loads the device list, subscribes to DevsChgEvent and prepares a 60-second timer.
 * Setup runs one check on the caller's thread and then starts the timer, whose later checks run on
 * thread-pool threads. A device-change event only sets a flag; the list is reloaded at the start
 * of the next check.
 */
using System;
using System.Timers;
using SolmeRo.DB;
using System.Collections.Generic;

namespace SolmeRo.NORVEVO
{

    internal class OnlineChecker : IDisposable
    {

        /// <summary>
        /// 检查设备在线的间隔
        /// </summary>
        private const int INTERVAL = 60000;
        private Timer chkTimer = null;
        private List<Device> devs = null;
        private DeviceHandler devHandler = null;

        public OnlineChecker()
        {
            devHandler = DB.DeviceHandler.GetInstance();
            devHandler.DevsChgEvent += DevsChg;


            // 获取数据库中的设备信息
            devs = devHandler.GetAllDevices();

            // 创建定时器监控设备是否在线
            chkTimer = new Timer();
            chkTimer.Interval = INTERVAL;
            chkTimer.Elapsed += OnlineChk;
        }

        /// <summary>
        /// 设置检查设备在线状态
        /// </summary>
        public void Setup()
        {
            OnlineChk(null, null);
            chkTimer.Start();
        }

        /// <summary>
        /// 关闭检查设备在线状态
        /// </summary>
        public void Teardown()
        {
            Dispose();
        }

        /// <summary>
        /// Static, so a change event seen by any instance makes every instance reload on its next
        /// check.
        /// </summary>
        private static bool dbChg = false;
        public void DevsChg()
        {
            dbChg = true;
        }

        /// <summary>
        /// 设置检查设备在线状态过程
        /// 1. 数据库修改就清空list更新devs
        /// 2. 如果devs不为空
        ///     2.1 新建待更新的设备list
        ///     2.2 设备的检查次数累加 并尝试发送在线通知
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">时间</param>
        private void OnlineChk(object sender, ElapsedEventArgs e)
        {
            if (dbChg)
            {
                if (devs != null) devs.Clear();
                devs = devHandler.GetAllDevices();
                dbChg = false;
            }

            if (devs != null)
            {
                ICollection<Device> updateDevs = new List<Device>();
                foreach (Device dev in devs)
                {
                    dev.ChkTimes = dev.ChkTimes + 1;
                    
                    // 不在同一网段或每检查5次，向设备发送在线通知
                    if (!NetworkUtil.IsSameLanNet(dev.Ip) || dev.ChkTimes % 5 == 0)
                    {
                        SIPHandler.GetInstance().OnlineNotify(dev.RouteIp, dev.RoutePort);
                    }
                    if (dev.ChkTimes > 5)
                    {
                        dev.Online = false;
                    }
                    // Devices whose ChkTimes has reached 719 are not passed to UpdateDevices.
                    if (dev.ChkTimes < 719)
                    {
                        updateDevs.Add(dev);
                    }
                }
                devHandler.UpdateDevices(updateDevs);
                updateDevs.Clear();
            }
        }

        public void Dispose()
        {
            if (chkTimer != null)
            {
                chkTimer.Stop();
                chkTimer.Dispose();
            }
        }
    }
}
