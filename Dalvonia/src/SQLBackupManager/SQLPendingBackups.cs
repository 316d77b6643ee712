using System;
using System.Data.SQLite;
using System.IO;
using ZetaLongPaths;

namespace Dalvonia.SQLBackupManager
{
    // The local SQLite DB (PendingSQLBackup.db) of the SQL backups queued and not yet done: a row per
    // job, kind of backup and database (its ID hashes the three), flagged when the backup is done and then removed.
    public class SQLPendingBackups
    {
        private static SQLPendingBackups _instance = null;
        private static readonly object _instanceLock = new object();

        public SQLiteConnection myConnection;

        private SQLPendingBackups()
        {
            string dbPath = Settings.GetInstance()._DalvoniaPaths.PendingSQLBackupDBPath;
            string dbDirectory = Path.GetDirectoryName(dbPath);
            if (!ZlpIOHelper.DirectoryExists(dbDirectory))
            {
                ZlpIOHelper.CreateDirectory(dbDirectory);
            }

            SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
            connectionStringBuilder.Add("Data Source", dbPath);
            myConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
            myConnection.Open();
            using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS PendingBackups (ID TEXT PRIMARY KEY, JobID TEXT, BkpType INTEGER, Flag INTEGER);", myConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public static SQLPendingBackups Instance()
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new SQLPendingBackups();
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

        public static ulong CalculateHash(string JobID, int BkpType, string DB)
        {
            return Platform.ComputeHash(JobID + "|" + BkpType + "|" + DB);
        }

        public void InsertRow(string ID, string JobID, int BkpType)
        {
            lock (_instanceLock)
            {
                using (SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO PendingBackups (ID, JobID, BkpType, Flag) VALUES (@ID, @JobID, @BkpType, 0);", myConnection))
                {
                    cmd.Parameters.AddWithValue("@ID", ID);
                    cmd.Parameters.AddWithValue("@JobID", JobID);
                    cmd.Parameters.AddWithValue("@BkpType", BkpType);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void FlagRow(string JobID, int BkpType, string DB)
        {
            lock (_instanceLock)
            {
                using (SQLiteCommand cmd = new SQLiteCommand("UPDATE PendingBackups SET Flag = 1 WHERE ID = @ID;", myConnection))
                {
                    cmd.Parameters.AddWithValue("@ID", CalculateHash(JobID, BkpType, DB).ToString());
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void RemoveRow(string JobID, int BkpType, string DB)
        {
            lock (_instanceLock)
            {
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM PendingBackups WHERE ID = @ID;", myConnection))
                {
                    cmd.Parameters.AddWithValue("@ID", CalculateHash(JobID, BkpType, DB).ToString());
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
