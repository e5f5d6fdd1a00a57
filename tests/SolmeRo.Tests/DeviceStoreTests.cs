/*
 * Checks how DeviceHandler stores devices. RequestHandler turns a phone's report into a row, and a
 * later report from the same MAC updates that row. Rows are also tracked as changed, deleted,
 * compared by version and marked offline by OnlineChecker. Each test makes a fresh MAC, so rows
 * that earlier runs left in the shared database cannot match. Reports are stored in the
 * background, so the report tests poll the store through WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using SolmeRo.DB;
using SolmeRo.NORVEVO;
using Xunit;

namespace SolmeRo.Tests
{
    public class DeviceStoreTests
    {
        private readonly DeviceHandler devices;

        public DeviceStoreTests()
        {
            // This comes before GetInstance because it sets the working folder and runs InitDB, so
            // the database the handler uses exists first.
            Program.EnterWorkingFolder();
            devices = DeviceHandler.GetInstance();
        }

        /// <summary>
        /// A unique MAC as phones report it, and as Req2Dev stores it.
        /// </summary>
        private static string NewMac(out string stored)
        {
            // These are the first 12 hex digits of a GUID with no dashes, for example
            // "3f2a9c01bd7e".
            string mac = Guid.NewGuid().ToString("N").Substring(0, 12);
            // The digits are cut into six pairs, joined with dashes and upper-cased:
            // "3f2a9c01bd7e" becomes "3F-2A-9C-01-BD-7E".
            stored = string.Join("-", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2))).ToUpper();
            return mac;
        }

        private static string Report(string ip, string mac, string extra)
        {
            // Fields are "key:value" pairs split by semicolons, and the event field carries model,
            // version, displayname and number as key=value. The report has no account field, yet
            // the first test expects "admin" on the row. The extra text is appended to the end.
            return "rip:" + ip + ";rport:5070;mac:" + mac + ";host:" + ip
                + ";event:ua-profile;model=X3;version=2.0.1;displayname=\"David\";number=1001" + extra;
        }

        private List<Device> WaitFor(string mac, Func<List<Device>, bool> done)
        {
            List<Device> found = null;
            // It polls up to 40 times, 100 ms apart, for about 4 s. If done never holds, it
            // returns the last list, so the caller's Single or Assert fails on the real row count.
            for (int i = 0; i < 40; i++)
            {
                found = devices.GetAllDevices().Where(d => d.Mac == mac).ToList();
                if (done(found)) break;
                Thread.Sleep(100);
            }
            return found;
        }

        [Fact]
        public void ReportBecomesRowAndLaterReportUpdatesIt()
        {
            string stored;
            string mac = NewMac(out stored);
            RequestHandler handler = new RequestHandler();
            handler.Setup();
            try
            {
                handler.HdlReq(Report(Program.PhoneIp, mac, ""));
                // Single also proves that one report made exactly one row.
                Device dev = WaitFor(stored, l => l.Count > 0).Single();
                Assert.Equal("X3", dev.Model);
                Assert.Equal("2.0.1", dev.Version);
                Assert.Equal(Program.PhoneIp, dev.Ip);
                Assert.Equal(5070, dev.RoutePort);
                Assert.Equal("David", dev.Name);
                Assert.Equal("1001", dev.Sip);
                Assert.Equal("admin", dev.Account);

                // DevicesPage reads the same row through the data set and parses it this way.
                DataRow row = devices.GetDeviceDataSet().Tables["Devices"].AsEnumerable().Single(r => r["mac"].ToString() == stored);
                // The data set holds the values as objects, so they are turned into strings and
                // parsed back, the same way a page reading the table would get them.
                Assert.True(Boolean.Parse(row["online"].ToString()));
                Assert.Equal(5070, Int32.Parse(row["route_port"].ToString()));

                handler.HdlReq(Report("10.77.0.9", mac, ""));
                // Waiting stops on a second row as well as on the new IP, so an insert in place of
                // an update fails fast at Single.
                List<Device> rows = WaitFor(stored, l => l.Count != 1 || l[0].Ip == "10.77.0.9");
                Assert.Equal("10.77.0.9", rows.Single().Ip);
                // The unchanged Id shows that the existing row was updated in place.
                Assert.Equal(dev.Id, rows[0].Id);
            }
            finally
            {
                // Teardown is in finally so the handler is released even when an assertion fails.
                handler.Teardown();
            }
        }

        [Fact]
        public void ReportWithoutProfileOrWithShortMacStoresNothing()
        {
            RequestHandler handler = new RequestHandler();
            handler.Setup();
            try
            {
                string stored;
                string mac = NewMac(out stored);
                // Changing the event to presence leaves no ua-profile in the report.
                handler.HdlReq(Report(Program.PhoneIp, mac, "").Replace("ua-profile", "presence"));
                // Dropping the first character leaves an 11-digit MAC.
                handler.HdlReq(Report(Program.PhoneIp, mac.Substring(1), ""));
                // Nothing is expected to appear, so there is no condition to poll and the test
                // waits a fixed 1.5 s.
                Thread.Sleep(1500);
                // It checks for the full stored MAC and for any row whose digits end with the
                // short MAC's 11 characters.
                Assert.DoesNotContain(devices.GetAllDevices(), d => d.Mac == stored || d.Mac.Replace("-", "").EndsWith(mac.Substring(1).ToUpper()));
            }
            finally
            {
                handler.Teardown();
            }
        }

        /// <summary>
        /// This adds a row straight to the store, reads it back by MAC, checks that it starts
        /// online, and writes the requested check count.
        /// </summary>
        private Device AddDevice(string model, string version, int chkTimes)
        {
            string stored;
            // Only the stored dashed form is needed, so the raw MAC is discarded.
            NewMac(out stored);
            devices.AddDevices(new List<Device> { new Device { Model = model, Mac = stored, Ip = Program.PhoneIp, Version = version,
                RouteIp = Program.PhoneIp, RoutePort = 5070 } });
            Device dev = devices.GetAllDevices().Single(d => d.Mac == stored);
            Assert.True(dev.Online);
            dev.ChkTimes = chkTimes;
            devices.UpdateDevice(dev);
            return dev;
        }

        [Fact]
        public void ChangedRowsAreListedUntilClearedAndDeleteRemovesRow()
        {
            Device dev = AddDevice("X4", "1.0", 0);
            // A newly added row is listed as changed.
            Assert.Contains(devices.GetAllChangedDevices(), d => d.Id == dev.Id);
            devices.clearChangedDevices(devices.GetAllChangedDevices());
            Assert.Empty(devices.GetAllChangedDevices());

            // Editing after the clear must list exactly this one row again.
            dev.Alias = "front desk";
            devices.UpdateDevice(dev);
            Assert.Equal("front desk", devices.GetAllChangedDevices().Single().Alias);

            devices.Delete(new object[] { dev });
            Assert.DoesNotContain(devices.GetAllDevices(), d => d.Id == dev.Id);
            // Deleting a row also drops it from the changed list.
            Assert.Empty(devices.GetAllChangedDevices());
        }

        [Fact]
        public void VersionIsComparedWithModelList()
        {
            // VerCmp returns 0 for X3 at 2.0.1 and 1 for X3 at 1.9. It returns -1 for model Z9,
            // even at the same version.
            Assert.Equal(0, DeviceUtils.VerCmp(new Device { Model = "X3", Version = "2.0.1" }));
            Assert.Equal(1, DeviceUtils.VerCmp(new Device { Model = "X3", Version = "1.9" }));
            Assert.Equal(-1, DeviceUtils.VerCmp(new Device { Model = "Z9", Version = "2.0.1" }));
        }

        [Fact]
        public void PhoneIsOfflineAfterItsSixthCheck()
        {
            // With a count of 5, one check cycle brings it to 6.
            Device dev = AddDevice("X5", "2.0.1", 5);
            OnlineChecker checker = new OnlineChecker();
            try
            {
                checker.Setup();
            }
            finally
            {
                checker.Teardown();
            }
            // The row is read right after Teardown with no polling, so the check must have run
            // within Setup.
            Device checkedDev = devices.GetAllDevices().Single(d => d.Id == dev.Id);
            Assert.Equal(6, checkedDev.ChkTimes);
            Assert.False(checkedDev.Online);
        }
    }
}
