using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using ZetaLongPaths;
using Dalvonia.CommonTypes;

namespace Dalvonia.SQLBackupManager
{
    // The last backup date of a database for one kind of backup.
    public class DBLastBackupDate
    {
        public string DBName { get; set; }
        public SharedClass.BackupType BkpType { get; set; }
        public long LastBKPDate { get; set; }
    }

    // The local SQLite DB (SQLBackup.db) of the SQL backups uploaded: one row per job, database and
    // kind of backup, with the date of its last upload (a FileTimeUtc).
    public class SQLBackupDB
    {
        private static SQLBackupDB _instance = null;
        private static readonly object _instanceLock = new object();

        public SQLiteConnection m_dbConn;

        private SQLBackupDB()
        {
            string dbPath = Settings.GetInstance()._DalvoniaPaths.SQLBackupDBPath;
            string dbDirectory = Path.GetDirectoryName(dbPath);
            if (!ZlpIOHelper.DirectoryExists(dbDirectory))
            {
                ZlpIOHelper.CreateDirectory(dbDirectory);
            }

            SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
            connectionStringBuilder.Add("Data Source", dbPath);
            m_dbConn = new SQLiteConnection(connectionStringBuilder.ConnectionString);
            m_dbConn.Open();
            using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS SQLItems (ID TEXT PRIMARY KEY, JobID TEXT, DBName TEXT, Server TEXT, BkpType INTEGER, BackupDate INTEGER);", m_dbConn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public static SQLBackupDB Instance()
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new SQLBackupDB();
                }
                return _instance;
            }
        }

        // Forgets the instance (its connection is closed by the caller); the next Instance() opens the DB again.
        public static void DestroyedInstance()
        {
            lock (_instanceLock)
            {
                _instance = null;
            }
        }

        public static ulong CalculateHash(string JobID, string DB, int BkpType)
        {
            return Platform.ComputeHash(JobID + "|" + DB + "|" + BkpType);
        }

        // Job ID -> the databases of the job with their last backup date of each kind.
        public Dictionary<string, List<DBLastBackupDate>> SQLItems
        {
            get
            {
                Dictionary<string, List<DBLastBackupDate>> items = new Dictionary<string, List<DBLastBackupDate>>();
                lock (_instanceLock)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT JobID, DBName, BkpType, BackupDate FROM SQLItems ORDER BY BackupDate;", m_dbConn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string jobID = reader.GetString(0);
                            DBLastBackupDate item = new DBLastBackupDate();
                            item.DBName = reader.GetString(1);
                            item.BkpType = (SharedClass.BackupType)reader.GetInt32(2);
                            item.LastBKPDate = reader.GetInt64(3);

                            if (!items.ContainsKey(jobID))
                            {
                                items.Add(jobID, new List<DBLastBackupDate>());
                            }
                            if (!SQLBackupManager.bDBExistinLst(item, items[jobID]))
                            {
                                items[jobID].Add(item);
                            }
                        }
                    }
                }
                return items;
            }
        }

        public void AddItem(ulong ID, string JobID, string DB, string srv, SharedClass.BackupType BkpType, long BackupDate)
        {
            lock (_instanceLock)
            {
                using (SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO SQLItems (ID, JobID, DBName, Server, BkpType, BackupDate) VALUES (@ID, @JobID, @DBName, @Server, @BkpType, @BackupDate);", m_dbConn))
                {
                    cmd.Parameters.AddWithValue("@ID", ID.ToString());
                    cmd.Parameters.AddWithValue("@JobID", JobID);
                    cmd.Parameters.AddWithValue("@DBName", DB);
                    cmd.Parameters.AddWithValue("@Server", srv);
                    cmd.Parameters.AddWithValue("@BkpType", (int)BkpType);
                    cmd.Parameters.AddWithValue("@BackupDate", BackupDate);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // The number of databases (server and name) that have a backup.
        public int GetBackedupDBsCount()
        {
            lock (_instanceLock)
            {
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM (SELECT DISTINCT Server, DBName FROM SQLItems);", m_dbConn))
                {
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        // The local time of the last backup, DateTime.MinValue when there is none.
        public DateTime GetLastBackupDate()
        {
            lock (_instanceLock)
            {
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT MAX(BackupDate) FROM SQLItems;", m_dbConn))
                {
                    object lastDate = cmd.ExecuteScalar();
                    if (lastDate == null || lastDate == DBNull.Value)
                    {
                        return DateTime.MinValue;
                    }
                    return DateTime.FromFileTime(Convert.ToInt64(lastDate));
                }
            }
        }
    }
}
