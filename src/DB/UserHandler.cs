/*
 * Maps rows of the users table to User objects and back, using the instance DBHelpler.GetInstance
 * returns. Each call hands DBHelpler.Execute one array of values whose positions line up with the
 * @p0, @p1 ... placeholders of its SQL, and a call counts as done only when the result's State is
 * 200. Writes turn the ten allow flags into 1 and 0 through AllowValues, in the column order of
 * ALLOW_COLUMNS, and Query turns each stored value back into a bool with IsSet.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SolmeRo.DB
{
    class UserHandler
    {
        private const string ALLOW_COLUMNS = "allowDiscovery,allowUpgrade,allowProvision,allowReboot,allowDelLog,"
            + "allowDelDev,allowGridEdit,allowSync,allowReprovision,allowPermissionEdit";

        private DBHelpler mDBHelper = null;

        public UserHandler()
        {
            this.mDBHelper = DBHelpler.GetInstance();
        }

        /// <summary>
        /// Null when no user has that name.
        /// </summary>
        public User GetUserByName(string name)
        {
            List<User> list = Query("SELECT * FROM users WHERE username = @p0;", name);
            // A name can match at most one row when username is unique, so the first row is the
            // only one.
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// Every user in id order, so a list index is stable between two calls.
        /// </summary>
        public List<User> GetAllUser()
        {
            return Query("SELECT * FROM users ORDER BY id;");
        }

        /// <summary>
        /// False when the name is taken, since username is UNIQUE.
        /// </summary>
        public bool AddUser(User user)
        {
            // Fourteen placeholders: four leading values, then the ten flags. create_time is
            // written as DateTime.Now's text in the current culture's format.
            string sql = "INSERT INTO users (username,password,priority,create_time," + ALLOW_COLUMNS + ") "
                + "VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13);";
            List<object> values = new List<object> { user.Username, user.Password, user.Priority, DateTime.Now.ToString() };
            values.AddRange(AllowValues(user));
            // Execute takes an array of value arrays; here it holds the one set for this
            // statement.
            return this.mDBHelper.Execute(sql, new[] { values.ToArray() }).State == 200;
        }

        /// <summary>
        /// Writes the password, the priority and every allow flag of the user with user.Id.
        /// </summary>
        public bool UpdateUser(User user)
        {
            // Username and create_time are left as stored. Id goes last, as @p12, after the two
            // leading values and the ten flags.
            string sql = "UPDATE users SET password=@p0,priority=@p1,allowDiscovery=@p2,allowUpgrade=@p3,"
                + "allowProvision=@p4,allowReboot=@p5,allowDelLog=@p6,allowDelDev=@p7,allowGridEdit=@p8,"
                + "allowSync=@p9,allowReprovision=@p10,allowPermissionEdit=@p11 WHERE id=@p12;";
            List<object> values = new List<object> { user.Password, user.Priority };
            values.AddRange(AllowValues(user));
            values.Add(user.Id);
            return this.mDBHelper.Execute(sql, new[] { values.ToArray() }).State == 200;
        }

        public bool DeleteUser(int id)
        {
            return this.mDBHelper.Execute("DELETE FROM users WHERE id=@p0;", new[] { new object[] { id } }).State == 200;
        }

        /// <summary>
        /// The flags in the order of ALLOW_COLUMNS, as the 1 and 0 the table stores.
        /// </summary>
        private static object[] AllowValues(User user)
        {
            bool[] flags = { user.AllowDiscovery, user.AllowUpgrade, user.AllowProvision, user.AllowReboot, user.AllowDelLog,
                             user.AllowDelDev, user.AllowGridEdit, user.AllowSync, user.AllowReprovision, user.AllowPermissionEdit };
            // Each flag becomes a boxed int, e.g. AllowSync true gives 1 at index 7 of the result.
            return Array.ConvertAll(flags, f => (object)(f ? 1 : 0));
        }

        private List<User> Query(string sql, params object[] values)
        {
            List<User> list = new List<User>();
            // With no arguments, as from GetAllUser, params makes values an empty array, which is
            // passed as the only parameter set.
            DBResult ret = this.mDBHelper.Execute(sql, new[] { values });
            // A failed query and an empty table both give an empty list, so GetUserByName reads
            // either one as no such user.
            if (ret.State != 200 || ret.DataTable == null) return list;

            foreach (DataRow row in ret.DataTable.Rows)
            {
                User user = new User();
                user.Id = Convert.ToInt32(row["id"]);
                user.Username = row["username"].ToString();
                user.Password = row["password"].ToString();
                user.Priority = Convert.ToInt32(row["priority"]);
                user.AllowDiscovery = IsSet(row["allowDiscovery"]);
                user.AllowUpgrade = IsSet(row["allowUpgrade"]);
                user.AllowProvision = IsSet(row["allowProvision"]);
                user.AllowReboot = IsSet(row["allowReboot"]);
                user.AllowDelLog = IsSet(row["allowDelLog"]);
                user.AllowDelDev = IsSet(row["allowDelDev"]);
                user.AllowGridEdit = IsSet(row["allowGridEdit"]);
                user.AllowSync = IsSet(row["allowSync"]);
                user.AllowReprovision = IsSet(row["allowReprovision"]);
                user.AllowPermissionEdit = IsSet(row["allowPermissionEdit"]);
                list.Add(user);
            }
            return list;
        }

        private static bool IsSet(object value)
        {
            // Any nonzero number counts as set, so 1 and -1 both give true. Convert.ToInt64 throws
            // on a DBNull column value.
            return Convert.ToInt64(value) != 0;
        }
    }
}
