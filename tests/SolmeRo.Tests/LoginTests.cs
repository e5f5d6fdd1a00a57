/*
 * Checks that InitDB can run again without adding a second admin, and that it leaves the admin
 * password hashed. It also checks that a user added with a plain password comes out hashed after
 * the next InitDB and still accepts that password.
 */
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
            // Only the folder is set here, because the test calls InitDB itself and checks its
            // result.
            Environment.CurrentDirectory = Program.OutputFolder;
        }

        [Fact]
        public void InitDBCreatesAdminOnceAndStoresPasswordsHashed()
        {
            DBHelpler db = DBHelpler.GetInstance();
            Assert.True(db.InitDB());
            // A second start must also succeed, and the row count below shows it added no second
            // admin.
            Assert.True(db.InitDB());

            DataTable users = db.Execute("SELECT username, password FROM users WHERE username = 'admin';").DataTable;
            Assert.Equal(1, users.Rows.Count);
            Assert.True(User.IsHashed(users.Rows[0]["password"].ToString()));

            // A password an earlier start kept in plain text is hashed at the next start.
            UserHandler handler = new UserHandler();
            // A random suffix keeps the name unused even if an earlier run left its user behind.
            string name = "plain-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(handler.AddUser(new User { Username = name, Password = "secret" }));
            Assert.True(db.InitDB());
            User user = handler.GetUserByName(name);
            Assert.True(User.IsHashed(user.Password));
            Assert.True(user.CheckPassword("secret"));
            // The user is deleted so the database is left as it was found.
            Assert.True(handler.DeleteUser(user.Id));
        }
    }
}
