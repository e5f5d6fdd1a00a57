/*
 * Wraps one SQLite configuration database under a "db" directory, reached through one lazily
 * created shared instance. Each executing method borrows the named connection from DBConnection,
 * runs its statements and releases it again before returning, except when no connection is
 * available. Execute reports through a DBResult whose State is 405 until the work succeeds and 200
 * afterwards, with any rows read placed in DataTable. InitDB creates the tables from
 * DBConfig.tables in one transaction, then either seeds an admin account or hashes stored
 * plain-text passwords and compacts the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data.SQLite;
using System.Data;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace SolmeRo.DB
{
    class DBHelpler : IDisposable
    {

        private const string DB_NAME = "CONFIG_DB"; //连接名称
        private const string DB_PATH = "db";//数据库路径
        private const string DB_FILE = "/" + DB_PATH + "/config.db";//db file
        private const string DB_PWD = "<DB_PASSWORD>"; //数据库密码
        /// <summary>
        /// Built once in the constructor; every connection is fetched and released through it by
        /// DB_NAME.
        /// </summary>
        DBConnection connectionUtil = null;
         
        /// <summary>
        /// Creates the relative "db" directory before building the DBConnection from the name,
        /// password and file. Only GetInstance calls it.
        /// </summary>
        private DBHelpler()
        {
            //确保路径存在
            if (!System.IO.Directory.Exists(DB_PATH))
                System.IO.Directory.CreateDirectory(DB_PATH);
          
            connectionUtil = new DBConnection(DB_NAME, DB_PWD, DB_FILE);
            
        }
         static DBHelpler dbHelper = null;
        /// <summary>
        /// Builds the instance on the first call and returns that same instance on every later
        /// call.
        /// </summary>
        public static DBHelpler GetInstance()
        {
            if (dbHelper == null)
                dbHelper = new DBHelpler();

            return dbHelper;
        }

        /// <summary>
        /// Runs the statements in order on one command inside one transaction and commits only
        /// after all of them succeed. If the second of three statements throws, the commit is
        /// skipped and false is returned. False is also returned when no connection is available.
        /// </summary>
        public bool ExecuteTransaction(string[] sqls)
        {
            bool result = true;
            SQLiteConnection conn = GetConnection();
            if (conn == null) return false;

            SQLiteTransaction transaction = conn.BeginTransaction();
            SQLiteCommand command = conn.CreateCommand();//创建Command
            command.Transaction = transaction;

            try
            {
                for (int i = 0; i < sqls.Length; i++)
                {
                    command.CommandText = sqls[i];
                    command.ExecuteNonQuery();
                }
                transaction.Commit();//执行提交
            }
            catch (Exception e) {
                result = false;
            }

            ReleaseConnection();
            return result;
        }

        /// <summary>
        /// 执行SQL
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public DBResult Execute(string sql)
        {
            DBResult dbResult =  new DBResult();
            // 405 marks failure and is kept when there is no connection or a statement throws.
            dbResult.State = 405;

            SQLiteConnection conn = GetConnection();
            if (conn == null) return dbResult;

            SQLiteCommand command = conn.CreateCommand();//创建Command

            try
            {
                command.CommandText = sql;

                // The test is a case-insensitive substring match, so any statement containing
                // "select" anywhere is run through a reader rather than as a non-query.
                if (sql.ToLower().Contains("select"))
                {
                    SQLiteDataReader sdr = command.ExecuteReader();

                    // DataTable stays null when the reader returns no columns.
                    if (sdr.FieldCount > 0)
                    {
                        DataTable table = new DataTable();
                        table.Load(sdr);
                        dbResult.DataTable = table;
                    }
                    dbResult.State = 200;
                    sdr.Close();
                }
                else
                {
                    try {
                        command.ExecuteNonQuery();
                        dbResult.State = 200;
                    }catch (Exception e) { 
                        //沉默忽略
                    }
                    

                }
            }
            catch (Exception e)
            {
                //沉默忽略
            }

            ReleaseConnection();
            return dbResult;
        }

        /// <summary>
        /// Runs sql once for each set of values, all in one transaction; a set gives @p0, @p1, ...
        /// in order, and null goes in as NULL. As with Execute, State is 200 only on success, and a
        /// SELECT leaves its rows, for the last set, in DataTable.
        /// </summary>
        public DBResult Execute(string sql, IEnumerable<object[]> valueSets)
        {
            DBResult dbResult = new DBResult();
            dbResult.State = 405;

            SQLiteConnection conn = GetConnection();
            if (conn == null) return dbResult;

            // This overload treats the SQL as a query only when it begins with SELECT once leading
            // whitespace is removed.
            bool query = sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase);
            try
            {
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                using (SQLiteCommand command = conn.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = sql;
                    foreach (object[] values in valueSets)
                    {
                        // Clearing before each set means a shorter set cannot keep earlier values.
                        // With {a, b} followed by {c}, the second run binds only @p0 = c.
                        command.Parameters.Clear();
                        for (int i = 0; i < values.Length; i++)
                        {
                            command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                        }
                        if (query)
                        {
                            DataTable table = new DataTable();
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                table.Load(reader);
                            }
                            // Each query run replaces the table, so only the rows from the last
                            // set remain.
                            dbResult.DataTable = table;
                        }
                        else
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                    // Set only after the commit. An empty valueSets still commits, giving 200 with
                    // DataTable left null.
                    dbResult.State = 200;
                }
            }
            catch (Exception)
            {
                // The transaction is rolled back as it is disposed uncommitted.
            }

            ReleaseConnection();
            return dbResult;
        }

        public SQLiteConnection GetConnection()
        {
            return connectionUtil.GetConnection(DB_NAME);
        }

        public void ReleaseConnection()
        {
            connectionUtil.ReleaseConnection(DB_NAME);
        }

        public bool InitDB()
        {
            bool result = true;

            // The assignment inside the condition stores the outcome of table creation in result.
            if (result = ExecuteTransaction(DBConfig.tables))
            {

                //当无管理员账户时,创建一个管理员账户
                if (Execute("SELECT username FROM users;").DataTable.Rows.Count == 0)
                {
                    // Local time formatted by the current culture, placed as text into the INSERT.
                    string time = DateTime.Now.ToString();
                    string sql = "INSERT INTO users (username,password,priority,create_time,allowDiscovery,allowUpgrade,allowProvision,allowReboot,allowDelLog,allowDelDev,allowGridEdit,allowSync,allowReprovision,allowPermissionEdit) "
                    + "VALUES ('admin',@p0,5,'" + time + "',1,1,1,1,1,1,1,1,1,1);";
                    // The hashed password is bound as @p0 through a single value set.
                    DBResult r = Execute(sql, new[] { new object[] { User.HashPassword("admin") } });
                    if (r.State != 200)
                        result = false;
                }
                else {
                    // Passwords that an earlier start stored in plain text are stored hashed.
                    UserHandler users = new UserHandler();
                    // Rewrites only the passwords that User.IsHashed does not recognise. Because
                    // of that check, a later start leaves already-hashed passwords unchanged.
                    foreach (User user in users.GetAllUser())
                    {
                        if (!User.IsHashed(user.Password))
                        {
                            user.Password = User.HashPassword(user.Password);
                            users.UpdateUser(user);
                        }
                    }
                    // Compaction runs only when users already existed, not on a first start.
                    DBVacuum();
                }
            }

            return result;
        }

        //整理碎片，节省空间
        private void DBVacuum()
        {
            // Empties tmp before VACUUM so that the freed pages are reclaimed.
            Execute("DELETE FROM tmp;");//清除所有
            Execute("VACUUM;");//消除数据碎片，节省空间
        }

        /// <summary>
        /// Does nothing; the connection stays owned by DBConnection.
        /// </summary>
        public void Dispose()
        {
        }

    }

    /// <summary>
    /// Carries the outcome of an Execute call. State is 0 here until Execute sets 405 or 200.
    /// </summary>
    class DBResult
    {
        public DBResult()
        {

        }
        private int _state;

        public int State
        {
            get { return _state; }
            set { _state = value; }
        }
        private DataTable _table;

        public DataTable DataTable
        {
            get { return _table; }
            set { _table = value; }
        }



    }


}
