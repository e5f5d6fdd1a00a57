using System;
using System.Data;
using SolmeRo.DB;
using Xunit;

namespace SolmeRo.Tests
{
    public class LoginTests
    {
        public LoginTests()
        {
            Environment.CurrentDirectory = Program.OutputFolder;
        }

        [Fact]
        public void InitDBCreatesAdminOnce()
        {
            DBHelpler db = DBHelpler.GetInstance();
            Assert.True(db.InitDB());
            Assert.True(db.InitDB());

            DataTable users = db.Execute("SELECT username, password FROM users WHERE username = 'admin';").DataTable;
            Assert.Equal(1, users.Rows.Count);
            Assert.Equal("admin", users.Rows[0]["password"].ToString());
        }
    }
}
