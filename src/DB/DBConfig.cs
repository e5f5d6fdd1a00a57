/*
 * Holds SQLite schema statements for user accounts, devices, a tmp table of changed device ids,
 * and an action log, plus the triggers that maintain tmp and trim the log. The tables array lists
 * each table ahead of the triggers that refer to it. Every statement uses IF NOT EXISTS, so
 * running the list again on an existing database leaves it unchanged.
 */
using System;

namespace SolmeRo.DB
{
    class DBConfig
    {
        /// <summary>
        /// Each allow column is a required flag per user. SQLite gives any declared type containing
        /// "INT" integer affinity.
        /// </summary>
        static String TABLE_USERS = "CREATE TABLE IF NOT EXISTS users " +
            "(id INTEGER PRIMARY KEY AUTOINCREMENT," +
            "username CHAR(40) NOT NULL UNIQUE," +
            "password CHAR(40) NOT NULL," +
            "priority INTEGER NOT NULL DEFAULT 5," +
            "create_time CHAR(40)," +
            "allowDiscovery INTERGER NOT NULL," +
            "allowUpgrade INTERGER NOT NULL," +
            "allowProvision INTERGER NOT NULL," +
            "allowReboot INTERGER NOT NULL," +
            "allowDelLog INTERGER NOT NULL," +
            "allowDelDev INTERGER NOT NULL," +
            "allowGridEdit INTERGER NOT NULL," +
            "allowSync INTERGER NOT NULL," +
            "allowReprovision INTERGER NOT NULL," +  /*reprovision discover devices*/
            "allowPermissionEdit INTERGER NOT NULL" +
            ");";


        /// <summary>
        /// mac is unique, so a second device with the same mac is rejected by the constraint.
        /// </summary>
        static String TABLE_DEVICES = "CREATE TABLE IF NOT EXISTS devices " +
            "(id INTEGER PRIMARY KEY AUTOINCREMENT," +
            "model CHAR(30) NOT NULL," +
            "mac CHAR(40) NOT NULL UNIQUE," +
            "route_ip CHAR(40)," +
            "route_port CHAR(10)," +
            "reg_state_srv1 CHAR(10)," +
            "reg_state_srv2 CHAR(10)," +
            "ip CHAR(40) NOT NULL," +
            "version CHAR(40) NOT NULL," +
            "sip CHAR(30)," +
            "name CHAR(40)," +
            "alias CHAR(40)," +
            "hotel CHAR(40)," +
            "floor CHAR(40)," +
            "room CHAR(40)," +
            "account CHAR(40)," +
            "pin CHAR(40)," +
            "vendor TEXT DEFAULT \'unknown\'," +
            "chk_times INTEGER DEFAULT 0," +
            "online BOOLEAN DEFAULT 1," +
            "create_time CHAR(30))";


        /// <summary>
        /// Holds each changed device id at most once, because devId is UNIQUE.
        /// </summary>
        static String TABLE_CHANGED_DEVICES = "CREATE TABLE IF NOT EXISTS tmp "
        + "(id INTEGER PRIMARY KEY AUTOINCREMENT,"
        + "devId INTERGER NOT NULL UNIQUE)";


        /// <summary>
        /// Removes a device's tmp row before the device row is deleted, so tmp keeps no ids of
        /// deleted devices.
        /// </summary>
        static String DEVICE_TRIGGERS_DELETE = "CREATE TRIGGER IF NOT EXISTS devices_delete "
        + "BEFORE DELETE ON devices BEGIN "
        + "DELETE FROM tmp WHERE devId = OLD.id; "
        + "END;";

        static String DEVICE_TRIGGERS_INSERT = "CREATE TRIGGER IF NOT EXISTS devices_insert "
        + "AFTER INSERT ON devices BEGIN "
        + "INSERT INTO tmp(devId)  VALUES(NEW.id); "
        + "END;";

        /// <summary>
        /// REPLACE removes any existing row with the same devId before inserting, so repeated
        /// updates leave one tmp row per device.
        /// </summary>
        static String DEVICE_TRIGGERS_UPDATE = "CREATE TRIGGER IF NOT EXISTS devices_update "
        + "AFTER UPDATE ON devices BEGIN "
        + "REPLACE INTO tmp(devId)  VALUES(OLD.id); "
        + "END;";

        
        /// <summary>
        /// time defaults to local time as text in the form YYYY-MM-DD HH:MM:SS. Text in that form
        /// sorts in time order, which the trim trigger relies on.
        /// </summary>
        static String TABLE_LOGS = "CREATE TABLE IF NOT EXISTS logs " +
            "(id INTEGER PRIMARY KEY AUTOINCREMENT," +
            "time DATETIME NOT NULL DEFAULT (DATETIME('NOW', 'LOCALTIME'))," +
            "user CHAR(40) NOT NULL," +
            "action CHAR(200) NOT NULL," +
            "remark CHAR(200)" +
            ")";

        /// <summary>
        /// Before each insert, deletes log rows older than three days. 86400 * 3 = 259200 seconds
        /// is subtracted from the current Unix time, and the result is turned back into local time
        /// to match the column default.
        /// </summary>
        static String LOGS_DEL_TRIGGERS = "CREATE TRIGGER IF NOT EXISTS logs_del BEFORE INSERT ON logs BEGIN DELETE FROM logs WHERE time < " +
            "(datetime((strftime('%s', 'now') - (86400 * 3)), 'unixepoch', 'localtime'));" +
            "END;";

        /// <summary>
        /// Lists every username, and an empty result means no user exists yet.
        /// </summary>
        public const String userExist = "SELECT username FROM users;";
        
        public static String[] tables = {TABLE_USERS, 
                                         TABLE_DEVICES, 
                                         TABLE_LOGS,
                                         TABLE_CHANGED_DEVICES,
                                         DEVICE_TRIGGERS_DELETE,
                                         DEVICE_TRIGGERS_INSERT,
                                         DEVICE_TRIGGERS_UPDATE,
                                         LOGS_DEL_TRIGGERS,};

        public DBConfig()
        {
        }
    }
}
