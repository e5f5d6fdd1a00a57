/*
 * Holds one open SQLite connection per database name and hands it out under an exclusive lock. The
 * constructor opens the connection for dbName at the current directory plus dbPath. GetConnection
 * takes that name's writer lock, waiting at most three seconds. Every non-null result must be
 * followed by ReleaseConnection with the same name so other threads can get the connection. The
 * finalizer closes any connections still open.
 */
using System;
using System.Data.SQLite;
using System.Threading;
using System.Collections.Generic;

namespace SolmeRo.DB
{
    public sealed class DBConnection
    {
        /// <summary>
        /// How many milliseconds GetConnection waits for the writer lock.
        /// </summary>
        private const int TIMEOUT = 3000;
        private Dictionary<string, SQLiteConnection> connectionPool = null;
        private Dictionary<string, ReaderWriterLock> rwLock = null;

        public DBConnection(string dbName, string dbPwd, string dbPath)
        {
            connectionPool = new Dictionary<string, SQLiteConnection>();
            rwLock = new Dictionary<string, ReaderWriterLock>();
            rwLock.Add(dbName, new ReaderWriterLock());
            connectionPool.Add(dbName, this.CreateConnection(dbPath, dbPwd));
        }

        ~DBConnection()
        {
            this.CloseConnection();
        }

        private SQLiteConnection CreateConnection(string dbPath, string pwd)
        {
            try
            {
                SQLiteConnectionStringBuilder connString = new SQLiteConnectionStringBuilder();
                SQLiteConnection conn = new SQLiteConnection();
                // The path is appended directly to the current directory, so dbPath needs its own
                // leading separator.
                connString.DataSource = Environment.CurrentDirectory + dbPath;
                conn.ConnectionString = connString.ToString();

                conn.Open();
                return conn;
            }
            catch (Exception e)
            {
                // Wraps any failure to open, so the constructor fails instead of storing a broken
                // connection.
                throw new InvalidOperationException("Create SQLiteConnection Fail.", e);
            }
        }

        private void CloseConnection()
        {
            foreach (KeyValuePair<string, SQLiteConnection> kvp in this.connectionPool)
            {
                SQLiteConnection conn = kvp.Value;
                if (conn != null && conn.State != System.Data.ConnectionState.Closed)
                {
                    try
                    {
                        conn.Close();
                    }
                    finally
                    {
                        conn = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the name is unknown or the lock is not granted
        /// within TIMEOUT, because both exceptions are swallowed. Every caller takes the writer
        /// lock, so at most one thread holds a given connection at a time.
        /// </summary>
        public SQLiteConnection GetConnection(string dbName)
        {
            try
            {
                SQLiteConnection conn = this.connectionPool[dbName];
                if (conn != null)
                {
                    this.rwLock[dbName].AcquireWriterLock(TIMEOUT);
                    return conn;
                }
            }
            catch
            {
            }
            return null;
        }

        public void ReleaseConnection(string dbName)
        {
            // ReleaseLock drops every level of the lock held by this thread, so nested
            // GetConnection calls on one thread are all released together.
            this.rwLock[dbName].ReleaseLock();
        }

    }
}
