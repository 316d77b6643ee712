/*
 * Keeps a persistent set of ulong keys, each with an insertion time, in a SQLite table named Files
 * and mirrors it in an in-memory dictionary. Instance() lazily opens the database under a shared
 * lock, creates the table when the file is new, then fills the dictionary once through LoadTable.
 * AddItem and TryRemoveItem change the dictionary and the table together, while IsFileFailed
 * answers from the dictionary alone. CalculateHash derives the key from a path and an MD5 string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using GenieLog;
using ZetaLongPaths;
using Dalvonia;

namespace Timeline.Online.Classes
{
    class FailedElasticDB
    {
        /// <summary>
        /// True only after the connection opened and either the file already existed or the Files
        /// table was created; Instance() discards the object otherwise.
        /// </summary>
        public bool DBLoaded { get; set; }
        SQLiteConnection m_dbConn;
        /// <summary>
        /// Shared by every instance; while it is null, LogToFile and LogException drop messages, so
        /// SetLogger must run before Instance() for constructor errors to be recorded.
        /// </summary>
        static GenieLog.Logger _logger = null;
        static FailedElasticDB _instance = null;
        /// <summary>
        /// Guards creation of the singleton and access to _failedItems and the connection in
        /// Instance, AddItem, TryRemoveItem and IsFileFailed.
        /// </summary>
        static readonly object _syncLock = new object();

        /// <summary>
        /// In-memory copy of the Files table keyed by the parsed hash; lookups never query the
        /// database.
        /// </summary>
        Dictionary<ulong, DateTime> _failedItems;

        #region public functions
        public static FailedElasticDB Instance()
        {
            lock (_syncLock)
            {
                if (_instance != null)
                    return _instance;

                _instance = new FailedElasticDB(Dalvonia.Settings.GetInstance()._DalvoniaPaths.FailedESDBPath);
                // On a failed load the field is reset to null and null is returned, so callers
                // must check for null, and a later call tries to open the database again.
                if (_instance.DBLoaded == false)
                {
                    _instance = null;
                    return _instance;
                }

                // Runs inside the lock, so no caller can obtain the instance before its dictionary
                // is filled.
                _instance.LoadTable();

                return _instance;
            }
        }

        public static void SetLogger(Logger logger)
        {
            _logger = logger;
        }

        
        void LogToFile(string message)
        {
            if (_logger != null)
                _logger.LogToFile(message);
        }

        void LogException(string message, Exception ex)
        {
            if (_logger != null)
                _logger.LogException(message, ex);
        }
        #endregion public functions

        #region private functions

        private FailedElasticDB(string DBFile)
        {
            LogToFile("Creating new FailedElasticDB Instance");
            DBLoaded = false;

            // Checked before Open, because opening a missing SQLite file creates it and the check
            // afterwards would always be true.
            bool fileExist = ZlpIOHelper.FileExists(DBFile);

            SQLiteConnectionStringBuilder connString = new SQLiteConnectionStringBuilder();
            connString.Add("Data Source", DBFile);

            try
            {
                m_dbConn = new SQLiteConnection(connString.ConnectionString);
                m_dbConn.Open();

                // Short-circuit: CreateTable runs only for a new file; an existing file is assumed
                // to already hold the table.
                if (fileExist || CreateTable("Files"))
                {
                    DBLoaded = true;
                }
            }
            catch (SQLiteException dbE)
            {
                LogException("FailedElasticDB --- FailedElasticDB ctor Exception ::: " + dbE.Message, dbE);
                DBLoaded = false;
            }
        }

        bool CreateTable(string sTableName)
        {
            LogToFile("FailedElasticDB --- CreateTable");

            try
            {
                System.Data.Common.DbCommand com = new SQLiteCommand(m_dbConn);
                // hash is the primary key, so a repeated hash replaces its row through AddItem's
                // insert or replace rather than adding a second one.
                string sql = String.Format(@"CREATE TABLE IF NOT EXISTS {0} (hash TEXT PRIMARY KEY, insertdate TEXT)", sTableName);

                com.CommandText = sql;
                com.ExecuteNonQuery();

                return true;
            }
            catch (SQLiteException exSql)
            {
                LogException("FailedElasticDB --- CreateSnapshotsTable Exception ::: " + exSql.Message, exSql);
                return false;
            }
        }

        void LoadTable()
        {
            SQLiteConnectionStringBuilder connString = new SQLiteConnectionStringBuilder();
            connString.Add("Data Source", Dalvonia.Settings.GetInstance()._DalvoniaPaths.FailedESDBPath);

            try
            {
                // Created before the query so that, if the query throws, the dictionary is empty
                // rather than null and IsFileFailed still works.
                _failedItems = new Dictionary<ulong, DateTime>();

                using (SQLiteCommand sqlCommand = new SQLiteCommand(String.Format(@"SELECT hash, insertdate FROM Files"), m_dbConn))
                using (SQLiteDataReader sqlReader = sqlCommand.ExecuteReader())
                while (sqlReader.Read())
                {
                    // Per-row try: a row that fails to parse is logged and skipped while the
                    // remaining rows still load.
                    try
                    {
                        // The hash was written as a decimal string and the date as a Windows file
                        // time, both parsed back here; for example the text 132000000000000000
                        // becomes a UTC DateTime through FromFileTimeUtc.
                        ulong hash = Convert.ToUInt64(sqlReader.GetString(sqlReader.GetOrdinal("hash")));
                        DateTime dt =
                            System.DateTime.FromFileTimeUtc(
                                Convert.ToInt64(sqlReader.GetString(sqlReader.GetOrdinal("insertdate"))));

                        // Indexer assignment rather than Add, so a repeated hash keeps the last
                        // row's date instead of throwing.
                        _failedItems[hash] = dt;
                    }
                    catch (Exception e)
                    {
                        LogException("Failed reading item from Failed ES table.", e);
                    }
                }
            }
            catch (Exception e)
            {
                LogException("Failed reading from Failed ES table.", e);
            }
        }
        #endregion private functions

        #region Add, Remove, Query
        public bool AddItem(ulong hash)
        {
            lock (_syncLock)
            {
                try
                {
                    _failedItems[hash] = DateTime.Now;

                    using (SQLiteCommand com = new SQLiteCommand(String.Format(@"insert or replace into {0} values(@hash,@insertdate)", "Files"), m_dbConn))
                    {
                        // Written as decimal text because a ulong above long.MaxValue does not fit
                        // SQLite's signed 64-bit integer.
                        com.Parameters.AddWithValue("@hash", hash.ToString());
                        // The file-time integer lands in a TEXT column, so SQLite's text affinity
                        // stores it as text, matching LoadTable's GetString and Convert.ToInt64.
                        com.Parameters.AddWithValue("@insertdate", DateTime.Now.ToFileTimeUtc());

                        com.ExecuteNonQuery();
                    }

                    return true;
                }
                catch (Exception e)
                {
                    LogException("Failed adding Item to FailedESDB", e);
                }

                return false;
            }
        }

        public bool TryRemoveItem(ulong hash)
        {
            lock (_syncLock)
            {
                try
                {
                    // IsFileFailed takes the same lock again; C# locks are re-entrant on one
                    // thread, so this does not deadlock. A hash unknown in memory counts as
                    // already removed.
                    if (!IsFileFailed(hash)) // no item in db
                        return true;
                    using (System.Data.Common.DbCommand com = new SQLiteCommand(String.Format(@"DELETE FROM Files WHERE hash = @hash"), m_dbConn))
                    {
                        System.Data.Common.DbParameter p1 = com.CreateParameter();
                        p1.ParameterName = "@hash";
                        com.Parameters.Add(p1);
                        p1.Value = hash.ToString();

                        com.ExecuteNonQuery();
                    }

                    // Removed from memory only after the DELETE succeeds, so on an exception the
                    // hash is still reported as failed.
                    _failedItems.Remove(hash);
                    return true;
                }
                catch (Exception e)
                {
                    LogException("Failed removing Item from FailedESDB", e);
                }

                return false;
            }
        }

        public bool IsFileFailed(ulong hash)
        {
            lock (_syncLock)
            {
                try
                {
                    return _failedItems.ContainsKey(hash);
                }
                catch (Exception e)
                {
                    LogException("Failed checking for failed hash: " + hash, e);
                }

                return false;
            }
        }
        #endregion Add, Remove, Query

        /// <summary>
        /// Joins path and MD5 as path_MD5, for example C:\a.txt and abc give C:\a.txt_abc, and
        /// hashes that string; the result is the key AddItem, TryRemoveItem and IsFileFailed take.
        /// </summary>
        public static ulong CalculateHash(string path, string MD5)
        {
            return Dalvonia.HashGenerator.sComputeHashForString(string.Format("{0}_{1}", path, MD5), false);
        }
    }
}
