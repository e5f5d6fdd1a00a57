/*
 * xUnit tests run user storage, log storage and the syslog listener against the real database in
 * the working folder. Each test tags its rows with a fresh GUID so it can pick out its own data
 * among existing rows, and it deletes those rows at the end. The syslog test sends one UDP
 * datagram to loopback port 514 and polls the log table until the matching row appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolmeRo.DB;
using SolmeRo.Log;
using Xunit;

namespace SolmeRo.Tests
{
    public class UserLogTests
    {
        public UserLogTests()
        {
            // xUnit builds a new instance for every test, so this runs before each test creates
            // its handlers.
            Program.EnterWorkingFolder();
        }

        [Fact]
        public void LoginFindsAdminAndNoStranger()
        {
            UserHandler users = new UserHandler();
            User admin = users.GetUserByName("admin");
            Assert.True(admin.CheckPassword("admin"));
            // Only the case of one letter differs, so this shows the password check is
            // case-sensitive.
            Assert.False(admin.CheckPassword("Admin"));
            Assert.Equal((int)User.Priorities.administrator, admin.Priority);
            Assert.True(admin.AllowPermissionEdit);
            // A GUID suffix makes the name unique, so the lookup must return null.
            Assert.Null(users.GetUserByName("nobody-" + Guid.NewGuid()));
        }

        [Fact]
        public void UsersAreAddedUpdatedAndDeleted()
        {
            UserHandler users = new UserHandler();
            // Eight hex characters of a GUID keep the name unique across runs.
            string name = "user-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            User user = new User { Username = name, Password = "pw", Priority = (int)User.Priorities.user, AllowReboot = true };
            Assert.True(users.AddUser(user));
            // A second add with the same username must fail even though the password differs.
            Assert.False(users.AddUser(new User { Username = name, Password = "other" }));

            User stored = users.GetUserByName(name);
            Assert.True(stored.AllowReboot);
            Assert.False(stored.AllowDelLog);
            // The new user is expected to be last in the order GetAllUser returns.
            Assert.Equal(stored.Id, users.GetAllUser().Last().Id);

            stored.Password = "new";
            stored.AllowReboot = false;
            stored.AllowDelLog = true;
            Assert.True(users.UpdateUser(stored));
            User updated = users.GetUserByName(name);
            Assert.Equal("new", updated.Password);
            Assert.False(updated.AllowReboot);
            Assert.True(updated.AllowDelLog);

            Assert.True(users.DeleteUser(updated.Id));
            Assert.Null(users.GetUserByName(name));
        }

        [Fact]
        public void LogRowsComeNewestFirstAndAreEditedAndDeleted()
        {
            LogHandler logs = new LogHandler();
            string tag = Guid.NewGuid().ToString("N");
            // The apostrophe checks that quoting survives a store and read back.
            Assert.True(logs.AddLog(new LogInfo { Operater = "o'neil", Action = "first " + tag }));
            logs.AddLogs(new List<LogInfo> { new LogInfo { Operater = "admin", Action = "second " + tag } });

            List<LogInfo> rows = logs.GetLogs().Where(l => l.Action.EndsWith(tag)).ToList();
            // The second insert is listed first, so GetLogs returns the newest rows first.
            Assert.Equal(new[] { "second " + tag, "first " + tag }, rows.Select(l => l.Action));
            Assert.Equal("o'neil", rows[1].Operater);

            rows[1].Remark = "checked";
            Assert.True(logs.UpdateLog(rows[1]));
            Assert.Equal("checked", logs.GetLogs().Single(l => l.Id == rows[1].Id).Remark);

            Assert.True(logs.DelLogs(rows.ToArray()));
            // The fallback covers GetLogs returning null, for example when the table is empty
            // after the delete.
            Assert.DoesNotContain(logs.GetLogs() ?? new List<LogInfo>(), l => l.Action.EndsWith(tag));
        }

        [Fact]
        public void SyslogDatagramBecomesLogRow()
        {
            SyslogServer server = SyslogServer.GetInstance();
            server.Setup();
            // The repeated call checks that a second Setup is tolerated.
            server.Setup();
            try
            {
                // The Action column is expected to hold the whole text, including the "<14>"
                // priority prefix.
                string text = "<14>phone booted " + Guid.NewGuid().ToString("N");
                using (UdpClient phone = new UdpClient("127.0.0.1", 514))
                {
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    phone.Send(data, data.Length);
                }

                LogInfo row = null;
                // This polls up to 50 times, 100 ms apart, so it waits about 5 seconds in all.
                for (int i = 0; i < 50 && row == null; i++)
                {
                    Thread.Sleep(100);
                    row = (new LogHandler().GetLogs() ?? new List<LogInfo>()).FirstOrDefault(l => l.Action == text);
                }
                Assert.NotNull(row);
                // The operator is expected to be the sender's address.
                Assert.Equal("127.0.0.1", row.Operater);
            }
            finally
            {
                // This runs even when an assertion throws, so the shared instance is always torn
                // down.
                server.Teardown();
            }
        }
    }
}
