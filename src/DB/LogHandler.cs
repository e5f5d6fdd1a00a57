/*
 * Reads and writes operator log rows in the logs table through the DBHelpler singleton, building
 * the SQL text by concatenation. String values pass through Escape, while ids are written as
 * numbers. Batch deletes and inserts run as one transaction, and single statements count as
 * successful only when the result State is 200.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SolmeRo.Log;

namespace SolmeRo.DB
{
    class LogHandler
    {
        private DBHelpler mDBHelper = null;

        public LogHandler()
        {
            this.mDBHelper = DBHelpler.GetInstance();
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside its quoted literal, turning "it's" into
        /// "it''s". A null result concatenates as an empty string.
        /// </summary>
        private static string Escape(object value)
        {
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Every element must be a LogInfo because foreach casts each one. A null or empty array
        /// returns false without touching the database.
        /// </summary>
        public bool DelLogs(object[] list)
        {
            if (list != null && list.Length > 0)
            {
                List<string> sqlList = new List<string>();
                foreach (LogInfo log in list)
                {
                    string sql = "DELETE FROM logs WHERE id = " + log.Id + ";";
                    sqlList.Add(sql);
                }
                return this.mDBHelper.ExecuteTransaction(sqlList.ToArray());
            }
            return false;
        }

        public bool AddLog(LogInfo log)
        {
            string sql = "INSERT INTO logs (user, action, remark) VALUES ('" + Escape(log.Operater) + "','" + Escape(log.Action) + "','" + Escape(log.Remark) + "');";
            DBResult ret = this.mDBHelper.Execute(sql);
            return ret.State == 200;
        }

        /// <summary>
        /// The transaction result is not passed back to the caller.
        /// </summary>
        public void AddLogs(List<LogInfo> list)
        {
            if (list == null || list.Count == 0) return;

            List<string> strList = new List<string>();
            foreach (LogInfo log in list)
            {
                string sql = "INSERT INTO logs (user, action, remark) VALUES ('" + Escape(log.Operater) + "','" + Escape(log.Action) + "','" + Escape(log.Remark) + "');";
                strList.Add(sql);
            }
            this.mDBHelper.ExecuteTransaction(strList.ToArray());
        }

        public bool UpdateLog(LogInfo log)
        {
            string sql = "UPDATE logs SET remark='" + Escape(log.Remark) + "' WHERE id=" + log.Id + ";";
            DBResult ret = this.mDBHelper.Execute(sql);
            return ret.State == 200;
        }

        /// <summary>
        /// Rows come newest first by id. Returns null both on a failed query and on an empty table,
        /// since Package gives null for zero rows.
        /// </summary>
        public List<LogInfo> GetLogs()
        {
            string sql = "SELECT * FROM logs ORDER BY id DESC;";
            DBResult ret = this.mDBHelper.Execute(sql);
            if (ret.State == 200)
            {
                return this.Package(ret.DataTable);
            }
            return null;
        }

        /// <summary>
        /// Expects the columns id, time, user, action and remark. The id is read with int.Parse, so
        /// a non-numeric value throws.
        /// </summary>
        private List<LogInfo> Package(DataTable table)
        {
            List<LogInfo> list = null;
            int rowCount = table.Rows.Count;
            if (rowCount > 0)
            {
                list = new List<LogInfo>();
                for (int i = 0; i < rowCount; i++)
                {
                    LogInfo log = new LogInfo(
                        int.Parse(table.Rows[i]["id"].ToString()),
                        table.Rows[i]["time"].ToString(),
                        table.Rows[i]["user"].ToString(),
                        table.Rows[i]["action"].ToString(),
                        table.Rows[i]["remark"].ToString()
                    );
                    list.Add(log);
                }
            }
            return list;
        }

    }
}
