/*
 * Keeps a SQLite table of pending file paths, keyed by a 64-bit hash of each lowercased path, and
 * serves it to backup code. CreateDB and VerifyDB set up and check the schema, InsertFile and the
 * DeleteFile overloads change rows, and the search and read methods page or stream rows out. Every
 * public call opens its own connection from GetConnection, does its work and closes it in a
 * finally block. All instances and the nested PendingFilesManager serialize on one static LockObj,
 * and writes go through a lazily created PendingFilesManager that counts successful statements.
 * Abort sets an event that stops the row-reading loops early.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using GenieLog;
using ZetaLongPaths;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Public methods report success as a bool and log or swallow exceptions instead of throwing,
    /// so callers must check the result. Every out parameter is assigned before any early return.
    /// </summary>
    internal class PendingDBManager
    {
        /// <summary>
        /// Path of the SQLite file, used as the connection string's Data Source. CreateDB refuses
        /// to run when it is null or empty.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Created on the first insert or delete, under LockObj, and reused afterwards.
        /// GetQueryCounts reads 0 while it is still null.
        /// </summary>
        private PendingFilesManager _filesManager = null;
        private const int _maxqueryCount = 5000;

        /// <summary>
        /// Static, so every PendingDBManager instance and the nested PendingFilesManager share one
        /// lock. .NET monitors are reentrant, so the nested class taking it again while the caller
        /// already holds it does not deadlock.
        /// </summary>
        public static readonly object LockObj = new object();
        /// <summary>
        /// Manual-reset, so once Abort sets it, it stays signalled. Nothing in this class resets
        /// it, so every later reading loop that reaches a row returns false.
        /// </summary>
        private ManualResetEvent _abortEvent = new ManualResetEvent(false);
        public bool _bTerminated = false;

        public delegate void ReadDelegate(string path, int index, PendingReason reason);
        public event ReadDelegate ReadEvent;
        public delegate void ReadLongPathDelegate(string longPath);
        public event ReadLongPathDelegate ReadLongPathEvent;

        public PendingDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Runs on the garbage collector's finalizer thread, so the logged stack trace shows that
        /// thread, not the code that created or released the instance.
        /// </summary>
        ~PendingDBManager()
        {
            CoreStaticMembers.ologger.LogToFile(String.Format("Destroying pending db manager instance"));
            CoreStaticMembers.ologger.LogToFile("Trace: " + System.Environment.StackTrace);
        }

        /// <summary>
        /// Builds a new, unopened connection on every call. Callers open it, and each method here
        /// closes it in its own finally block.
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder();
            connectionStringBuilder.Add("Data Source", _dbPath);
            return new SQLiteConnection(connectionStringBuilder.ConnectionString);
        }

        #region Create & Verify DB Methods

        /// <summary>
        /// Creates both tables if they are missing and returns true. Returns false for an empty
        /// path, or when any statement fails after logging. Because of IF NOT EXISTS, calling it on
        /// an existing database leaves its rows untouched.
        /// </summary>
        public bool CreateDB()
        {
            lock (LockObj)
            {
                if (String.IsNullOrEmpty(_dbPath))
                {
                    return false;
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile(String.Format("Creating Pending DB"));
                    SQLiteConnection conn = GetConnection();
                    try
                    {
                        conn.Open();

                        #region Files Table

                        DbCommand cmd = new SQLiteCommand(conn);
                        // fileID INTEGER PRIMARY KEY makes the column SQLite's 64-bit signed
                        // rowid, so the hashes cast to long by the insert code fit directly,
                        // including negative ones.
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Files (fileID INTEGER PRIMARY KEY, Path TEXT, Reason INTEGER);";
                        cmd.ExecuteNonQuery();
                        #endregion

                        #region Version Table

                        DbCommand cmdVersion = new SQLiteCommand(conn);
                        // Only the table is created; no version row is inserted here.
                        cmdVersion.CommandText = "CREATE TABLE IF NOT EXISTS Version (version INTEGER PRIMARY KEY);";
                        cmdVersion.ExecuteNonQuery();
                        #endregion

                        // The finally block still closes the connection after this return.
                        return true;
                    }
                    catch (Exception ex)
                    {

                        CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath, LogActionStatus.Error, LogActionType.Encountered);
                        CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Error, LogActionType.Encountered);
                    }
                    finally
                    {
                        // Close failures are ignored so they cannot replace the result already
                        // chosen.
                        try
                        {
                            conn.Close();
                        }
                        catch (Exception) { }
                    }
                }
                return false;
            }

        }

        /// <summary>
        /// Returns true only when sqlite_master lists at least one table and a SELECT on Version
        /// runs. The Version query succeeds even with no rows, while a missing Version table throws
        /// and is caught as false.
        /// </summary>
        public bool VerifyDB()
        {
            lock (LockObj)
            {
                SQLiteConnection conn = GetConnection();
                if (conn == null)
                {
                    CoreStaticMembers.ologger.LogError("Failed connecting DB, possible malformation");
                    return false;
                }

                CoreStaticMembers.ologger.LogToFile(String.Format("Checking DB integrity"));

                SQLiteCommand getVersion = null;
                SQLiteDataReader dbReader = null;

                try
                {
                    conn.Open();

                    //tables
                    getVersion = new SQLiteCommand("SELECT * FROM sqlite_master WHERE type='table';", conn);
                    // sqlite_master describes the schema, so HasRows is true when any table
                    // exists, whichever one it is.
                    dbReader = getVersion.ExecuteReader();
                    if (dbReader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing check tables query");
                        return false;
                    }
                    if (!dbReader.HasRows)
                    {
                        CoreStaticMembers.ologger.LogError("Database has no tables.");
                        return false;
                    }

                    //version
                    dbReader.Dispose();
                    getVersion.Dispose();
                    getVersion = new SQLiteCommand("SELECT * FROM Version;", conn);
                    dbReader = getVersion.ExecuteReader();
                    if (dbReader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing check version query");
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    return false;

                }
                finally
                {
                    try
                    {
                        if (dbReader != null)
                            dbReader.Dispose();
                        if (getVersion != null)
                            getVersion.Dispose();
                    }
                    catch (Exception) { }
                    if (conn != null)
                    {
                        try
                        {
                            conn.Close();
                        }
                        catch (Exception) { }
                    }
                }
            }

        }

        #endregion

        /// <summary>
        /// Signals _abortEvent. The search and read loops poll it once per row with WaitOne(0),
        /// which checks without blocking.
        /// </summary>
        public void Abort()
        {
            _abortEvent.Set();
        }

        #region Query Counts Methods

        /// <summary>
        /// Sums the files manager's count of successful insert and delete statements. It reads the
        /// count without taking LockObj.
        /// </summary>
        private int GetQueryCounts()
        {
            int queryCount = 0;

            if (_filesManager != null)
            {
                queryCount += _filesManager.QueryCount;
            }

            return queryCount;
        }

        /// <summary>
        /// Zeroes the counter under LockObj. It does nothing before the first insert or delete has
        /// created the files manager.
        /// </summary>
        private void ResetQueryCounts()
        {
            lock (LockObj)
            {
                if (_filesManager != null)
                {
                    _filesManager.ResetCount();
                }
            }
        }

        #endregion



        #region Delete Methods

        /// <summary>
        /// Deletes the single row whose fileID is the hash of the lowercased path. A call with only
        /// a path binds to this overload, because C# prefers the candidate that needs no omitted
        /// optional parameters. Returns false on any exception, including a failed Open.
        /// </summary>
        public bool DeleteFile(string path)
        {
            bool result = false;
            SQLiteConnection conn = GetConnection();
            try
            {
                lock (LockObj)
                {
                    conn.Open();

                    // Lazy creation runs under LockObj, so two threads cannot each create a
                    // manager and split the query count.
                    if (_filesManager == null)
                    {
                        _filesManager = new PendingFilesManager();
                    }

                    result = _filesManager.DeleteFile(path, conn);
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                try
                {
                    conn.Close();
                }
                catch (Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Deletes by matching the Path column instead of by hash. With bIsDirectory false the path
        /// must match as a whole. With true, every row whose Path starts with it goes, e.g.
        /// "C:\Data\" removes "C:\Data\a.txt" and "C:\Data\sub\b.txt". SQLite's LIKE ignores ASCII
        /// case by default.
        /// </summary>
        public bool DeleteFile(string path, bool bIsDirectory = false)
        {
            bool result = false;
            SQLiteConnection conn = GetConnection();
            try
            {
                lock (LockObj)
                {
                    conn.Open();

                    if (_filesManager == null)
                    {
                        _filesManager = new PendingFilesManager();
                    }

                    result = _filesManager.DeleteFile(path, conn, bIsDirectory);
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                try
                {
                    conn.Close();
                }
                catch (Exception) { }
            }
            return result;
        }

        #endregion

        #region Insert Methods

        /// <summary>
        /// Stores or replaces a row keyed by the hash of the path in invariant lowercase. The same
        /// path in any casing therefore maps to one row, and a second insert overwrites its Path
        /// and Reason. A null path throws inside the try and yields false.
        /// </summary>
        public bool InsertFile(string path, PendingReason reason)
        {
            bool result = false;
            SQLiteConnection conn = GetConnection();
            try
            {
                lock (LockObj)
                {
                    conn.Open();

                    if (_filesManager == null)
                    {
                        _filesManager = new PendingFilesManager();
                    }

                    // ComputeHash returns ulong. The nested manager casts it to long, which in the
                    // default unchecked context keeps the bits, so hashes above long.MaxValue
                    // become negative fileIDs.
                    ulong hashEntry = Platform.ComputeHash(path.ToLowerInvariant());
                    result = _filesManager.InsertFile(hashEntry, path, reason, conn);
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                try
                {
                    conn.Close();
                }
                catch (Exception) { }
            }
            return result;
        }

        #endregion

        #region Search

        /// <summary>
        /// Returns through MaxHash the largest fileID, optionally among paths containing the query.
        /// An empty table or no match leaves it 0, because max() yields NULL. Returns false only
        /// when the query throws.
        /// </summary>
        public bool GetMaxHash(string query, out long MaxHash)
        {
            lock (LockObj)
            {
                MaxHash = 0;

                if (query != null)
                {
                    // Wildcards * and ? are stripped rather than translated, and the rest is
                    // wrapped in % for a substring LIKE, so "*.doc" searches for ".doc" anywhere
                    // in the path.
                    query = query.Replace("*", "").Replace("?", "");
                }

                SQLiteCommand sqlCmd = null;
                SQLiteDataReader dbReader = null;
                SQLiteConnection connection = GetConnection();
                try
                {
                    connection.Open();

                    if (String.IsNullOrEmpty(query))
                    {
                        sqlCmd = new SQLiteCommand(String.Format("SELECT max(fileID) as LastHash FROM Files"), connection);
                    }
                    else
                    {
                        sqlCmd = new SQLiteCommand("SELECT max(fileID) as LastHash FROM Files WHERE Path like @QUERY", connection);
                        sqlCmd.Parameters.AddWithValue("QUERY", String.Format("%{0}%", query));
                    }

                    dbReader = sqlCmd.ExecuteReader();
                    while (dbReader.Read())
                    {
                        // An aggregate query without GROUP BY returns exactly one row, so this
                        // loop body runs once.
                        MaxHash = dbReader.IsDBNull(dbReader.GetOrdinal("LastHash")) ? 0 : dbReader.GetInt64(dbReader.GetOrdinal("LastHash"));
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading Files: ", ex);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (dbReader != null)
                            dbReader.Dispose();
                        if (sqlCmd != null)
                            sqlCmd.Dispose();
                    }
                    catch (Exception) { }
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception) { }
                }
                return true;
            }
        }

        /// <summary>
        /// marker: the last result from the read query. A marker of long.MaxValue allows for a new query.
        /// lastMark is set to long.MinValue before querying.
        /// </summary>
        public bool SearchPendingEntries(string query, ViewMode viewMode, out List<PendingViewItem> result, out long lastMark, int limit = 1000, long marker = 0)
        {
            // Pages rows in ascending fileID order, limit at a time, starting after marker.
            // lastMark reports the highest fileID returned, and the caller passes it back as the
            // next marker. E.g. with fileIDs -5, 3 and 9 and limit 2: marker 0 returns -5 and 3
            // with lastMark 3; marker 3 returns 9 with lastMark 9; marker 9 returns nothing with
            // lastMark long.MinValue.
            lock (LockObj)
            {
                if (query != null)
                {
                    query = query.Replace("*", "").Replace("?", "");
                }
                result = new List<PendingViewItem>();
                lastMark = long.MinValue;

                SQLiteCommand command = null;
                SQLiteDataReader dbReader = null;

                // Zero means start from the beginning. It is mapped to long.MinValue because hash
                // keys can be negative, so those rows are not skipped.
                if (marker == 0)
                {
                    marker = long.MinValue;
                }

                // long.MaxValue acts as an end-of-data marker: nothing is queried, and the empty
                // list is returned with success.
                if (marker == long.MaxValue)
                {
                    lastMark = long.MinValue; //allow new query
                    return true;
                }

                SQLiteConnection connection = GetConnection();
                try
                {
                    connection.Open();

                    if (String.IsNullOrEmpty(query))
                    {
                        // In skippedMode only rows with Reason 4 are listed, otherwise every other
                        // reason. The same split separates ReadLongPathFileInfo from ReadFileInfo.
                        if (viewMode == ViewMode.skippedMode)
                        {
                            command = new SQLiteCommand(
                            String.Format("SELECT fileID, Path,Reason  FROM Files where fileID > {0} AND Reason = 4 ORDER BY fileID ASC LIMIT {1}", marker, limit), connection);
                        }
                        else
                        {
                            command = new SQLiteCommand(
                            String.Format("SELECT fileID, Path,Reason  FROM Files where fileID > {0} AND Reason != 4 ORDER BY fileID ASC LIMIT {1}", marker, limit), connection);
                        }
                    }
                    else
                    {
                        if (viewMode == ViewMode.skippedMode)
                        {

                            command = new SQLiteCommand(
                            String.Format("SELECT fileID, Path,Reason  FROM Files WHERE Path like @QUERY and fileID > {0} AND Reason = 4 ORDER BY fileID ASC LIMIT {1}", marker, limit), connection);
                        }
                        else
                        {
                            command = new SQLiteCommand(
                            String.Format("SELECT fileID, Path,Reason  FROM Files WHERE Path like @QUERY and fileID > {0} AND Reason != 4 ORDER BY fileID ASC LIMIT {1}", marker, limit), connection);
                        }
                        // Only the search text is bound as a parameter; marker and limit are
                        // numbers formatted into the statement above.
                        command.Parameters.AddWithValue("QUERY", String.Format("%{0}%", query));
                    }

                    dbReader = null;
                    dbReader = command.ExecuteReader();

                    while (dbReader.Read())
                    {
                        try
                        {
                            // Abort ends the page with false, leaving the rows gathered so far in
                            // result. lastMark then reflects only those rows.
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }
                            string path = dbReader.GetString(dbReader.GetOrdinal("Path"));
                            // Reason is stored as an integer and cast back to the enum as read.
                            PendingReason reason = (PendingReason)dbReader.GetInt32(dbReader.GetOrdinal("Reason"));

                            // With ORDER BY fileID ASC the last row read holds the largest ID, so
                            // lastMark ends as that row's fileID. A failure reading the ID leaves
                            // lastMark unchanged but still adds the item.
                            try
                            {
                                //For bigger markers.
                                long rowID = dbReader.GetInt64(dbReader.GetOrdinal("fileID"));
                                if (rowID > lastMark)
                                {
                                    lastMark = rowID;
                                }
                            }
                            catch (Exception)
                            {
                            }

                            PendingViewItem item = new PendingViewItem(path, reason);
                            result.Add(item);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while reading Files: ", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table: ", ex);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (dbReader != null)
                            dbReader.Dispose();
                        if (command != null)
                            command.Dispose();
                    }
                    catch (Exception) { }
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception) { }
                }
            }
            return true;
        }

        /// <summary>
        /// Looks up one row by the hash of the invariant-lowercased path, the same key InsertFile
        /// writes. Returns true as soon as a row is read, and false when none exists or on error.
        /// </summary>
        public bool IsFilePending(string path)
        {
            lock (LockObj)
            {
                SQLiteCommand command = null;
                SQLiteDataReader dbReader = null;
                SQLiteConnection connection = GetConnection();
                try
                {
                    connection.Open();
                    command = new SQLiteCommand(
                        String.Format("SELECT * FROM Files WHERE fileID = {0}", (long)Platform.ComputeHash(path.ToLowerInvariant())), connection);

                    dbReader = null;
                    dbReader = command.ExecuteReader();

                    while (dbReader.Read())
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table: ", ex);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (dbReader != null)
                            dbReader.Dispose();
                        if (command != null)
                            command.Dispose();
                    }
                    catch (Exception) { }
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Collects every stored Path that starts with PathHelper.AddBS(path). Returns false, with
        /// whatever was collected so far, on Abort or a query failure. Per-row read errors are
        /// logged and skipped.
        /// </summary>
        public bool GetDirectoryReferences(string path, out List<string> paths)
        {
            lock (LockObj)
            {
                paths = new List<string>();
                SQLiteCommand command = null;
                SQLiteDataReader dbReader = null;
                SQLiteConnection connection = GetConnection();
                try
                {
                    connection.Open();
                    command = new SQLiteCommand("SELECT Path FROM Files WHERE Path like @Path", connection);
                    // The trailing % makes this a prefix match under LIKE, which in SQLite ignores
                    // ASCII case by default.
                    command.Parameters.AddWithValue("Path", PathHelper.AddBS(path) + "%");
                    dbReader = null;
                    dbReader = command.ExecuteReader();

                    while (dbReader.Read())
                    {
                        try
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }
                            string dbpath = dbReader.GetString(dbReader.GetOrdinal("Path"));

                            paths.Add(dbpath);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while reading Files: ", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table: ", ex);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (dbReader != null)
                            dbReader.Dispose();
                        if (command != null)
                            command.Dispose();
                    }
                    catch (Exception) { }
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception) { }
                }
            }
            return true;
        }

        #endregion

        #region ReadFileInfo Methods

        /// <summary>
        /// Streams every Reason 4 row to callback.OnReadLongPathEvent, in the order SQLite returns
        /// them, skipping empty paths. A null callback is tolerated: rows are still read and Abort
        /// is still honoured.
        /// </summary>
        public bool ReadLongPathFileInfo(BackupList callback)
        {
            lock (LockObj)
            {

                SQLiteCommand command = null;
                SQLiteDataReader dbReader = null;
                SQLiteConnection connection = GetConnection();
                try
                {
                    connection.Open();
                    string query = String.Format("SELECT Path, Reason FROM Files WHERE Reason = 4");
                    command = new SQLiteCommand(query, connection);

                    dbReader = null;
                    dbReader = command.ExecuteReader();

                    if (dbReader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing Files read query");
                        return false;
                    }
                    int index = 0;

                    while (dbReader.Read())
                    {
                        try
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }

                            string filePath = dbReader.GetString(dbReader.GetOrdinal("Path"));
                            if (String.IsNullOrEmpty(filePath))
                            {
                                continue;
                            }

                            if (callback != null)
                            {
                                callback.OnReadLongPathEvent(filePath);
                            }

                            ++index;

                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while reading Files: ", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading long path: ", ex);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (dbReader != null)
                            dbReader.Dispose();
                        if (command != null)
                            command.Dispose();
                    }
                    catch (Exception) { }
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception) { }
                }
            }
            return true;
        }
        /// <summary>
        /// Streams rows with any Reason other than 4 to callback.OnReadEvent, at most limit rows,
        /// unless limit is -1, which drops the LIMIT clause. Returns false on Abort or on a query
        /// failure; per-row errors are logged and the loop goes on.
        /// </summary>
        public bool ReadFileInfo(int limit, out Dictionary<int, FileIndexInfo> dicIdxToPath, out Dictionary<string, BackupItem> dicPathToItem, BackupList callback)
        {
            lock (LockObj)
            {
                dicIdxToPath = new Dictionary<int, FileIndexInfo>();
                dicPathToItem = new Dictionary<string, BackupItem>();

                SQLiteConnection conn = GetConnection();
                SQLiteCommand command = null;
                SQLiteDataReader dbReader = null;


                try
                {
                    conn.Open();

                    //get top view batch result from database
                    String query = limit == -1 ? "SELECT Path, Reason FROM Files WHERE Reason != 4" : String.Format("SELECT Path, Reason FROM Files WHERE Reason != 4 LIMIT {0}", limit);

                    // Any other negative limit reaches SQLite as a negative LIMIT, which SQLite
                    // treats as no upper bound.
                    command = new SQLiteCommand(query, conn);

                    dbReader = null;
                    dbReader = command.ExecuteReader();

                    if (dbReader == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed executing Files read query");
                        return false;
                    }
                    // index is the 0-based position among the non-empty paths passed to the
                    // callback: rows "a", "", "b" give a index 0 and b index 1. There is no ORDER
                    // BY, so which path gets which index follows SQLite's row order.
                    int index = 0;

                    while (dbReader.Read())
                    {
                        try
                        {
                            // Checked before each row, so Abort stops between callbacks, not
                            // during one.
                            if (_abortEvent.WaitOne(0))
                            {
                                return false;
                            }

                            string path = dbReader.GetString(dbReader.GetOrdinal("Path"));
                            PendingReason reason = (PendingReason)dbReader.GetInt32(dbReader.GetOrdinal("Reason"));

                            if (String.IsNullOrEmpty(path))
                            {
                                continue;
                            }

                            if (callback != null)
                            {
                                callback.OnReadEvent(path, index, reason);
                            }

                            ++index;

                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception while reading Files: ", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception reading from Files table: ", ex);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (dbReader != null)
                            dbReader.Dispose();
                        if (command != null)
                            command.Dispose();
                        conn.Close();
                    }
                    catch (Exception) { }
                }
            }
            return true;
        }

        #endregion

        #region PendingFileManager

        /// <summary>
        /// Runs write statements on a connection the caller has already opened, and counts each one
        /// that succeeds. It never opens or closes connections itself.
        /// </summary>
        private class PendingFilesManager
        {
            /// <summary>
            /// Incremented only after ExecuteNonQuery returns, so failed statements are not
            /// counted. ResetCount sets it back to zero.
            /// </summary>
            private int _queryCount;

            public int QueryCount { get { return _queryCount; } }

            public void ResetCount()
            {
                _queryCount = 0;
            }

            public PendingFilesManager(bool readOnly = false)
            {
                lock (LockObj)
                {
                    _queryCount = 0;
                }
            }

            ~PendingFilesManager()
            {
            }

            /// <summary>
            /// Builds a parameterized INSERT OR REPLACE. Because fileID is the primary key, an
            /// existing row with the same key is replaced, so the row keeps the newest Path and
            /// Reason. SQLite matches the column name FileId to fileID regardless of case.
            /// </summary>
            private SQLiteCommand GetInsertCommand(SQLiteConnection connection, long fileID,
                                                   string path, int reason)
            {
                lock (LockObj)
                {
                    SQLiteCommand command = new SQLiteCommand("INSERT OR REPLACE INTO Files(" +
                    "FileId, Path, Reason) values(@FileID, @Path, @Reason);", connection);

                    command.Parameters.AddWithValue("FileID", fileID);
                    command.Parameters.AddWithValue("Path", path);
                    command.Parameters.AddWithValue("Reason", reason);
                    return command;
                }
            }

            public bool InsertFile(ulong key, string path, PendingReason reason, SQLiteConnection connection)
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        // A null path is stored as an empty string. ReadFileInfo and
                        // ReadLongPathFileInfo skip rows whose Path is empty.
                        GetInsertCommand(connection, (long)key, path ?? "", (int)reason).ExecuteNonQuery();
                        ++_queryCount;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile(String.Format("Failed inserting into files table"), LogActionStatus.Error, LogActionType.Encountered);
                        CoreStaticMembers.ologger.LogException("Exception: " + ex.Message, ex);
                    }
                }
                return false;
            }

            /// <summary>
            /// Deletes by key: it hashes path.ToLower() and removes the row whose fileID equals
            /// that hash, cast to long and written into the SQL as an integer literal. Deleting a
            /// row that does not exist still returns true and counts.
            /// </summary>
            public bool DeleteFile(string path, SQLiteConnection connection)
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        ulong uhash = Platform.ComputeHash(path.ToLower());

                        // Execute delete command
                        DbCommand command = new SQLiteCommand(connection);
                        command.CommandText = string.Format("delete from files where fileID = {0};", (long)uhash);
                        command.ExecuteNonQuery();
                        ++_queryCount;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile(String.Format("Failed deleting from files table"), LogActionStatus.Error, LogActionType.Encountered);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Encountered);
                    }
                }
                return false;
            }

            /// <summary>
            /// Deletes by matching Path with LIKE; isDirectory appends % to turn the text into a
            /// prefix. The affected row count is not checked, so zero matches still return true.
            /// </summary>
            public bool DeleteFile(string path, SQLiteConnection connection, bool isDirectory = false)
            {
                lock (PendingDBManager.LockObj)
                {
                    try
                    {
                        SQLiteCommand command = new SQLiteCommand("delete from files where Path LIKE @Path;", connection);
                        command.Parameters.AddWithValue("Path", path + (isDirectory ? "%" : ""));
                        command.ExecuteNonQuery();
                        ++_queryCount;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile(String.Format("Failed deleting from files table"), LogActionStatus.Error, LogActionType.Encountered);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Encountered);
                    }
                }
                return false;
            }
        }

        #endregion
    }


    /// <summary>
    /// Marked Serializable so instances can go through .NET serialization. Pairs a file system
    /// entry with its backup status.
    /// </summary>
    [Serializable]
    public class BackupItem
    {
        public IZlpFileSystemInfo fsiFile;
        public BackupItemStatus enumFileStatus;

        public BackupItem() { }

        public BackupItem(IZlpFileSystemInfo _fsiFile, BackupItemStatus _enumFileStatus)
        {
            fsiFile = _fsiFile;
            enumFileStatus = _enumFileStatus;
        }
    }

    /// <summary>
    /// Pairs a BackupItem with a PendingReason. The parameterless constructor leaves both at their
    /// defaults.
    /// </summary>
    public class SkippedItems
    {
        public BackupItem Item;
        public PendingReason Reason;
        public SkippedItems()
        { }
        public SkippedItems(BackupItem item, PendingReason reason)
        {
            Item = item;
            Reason = reason;
        }
    }


    /// <summary>
    /// One row of a page as SearchPendingEntries builds it: the stored Path, and its Reason cast to
    /// PendingReason.
    /// </summary>
    public class PendingViewItem
    {
        public string Path;
        public PendingReason pendingReason;
        public PendingViewItem(string path, PendingReason reason)
        {
            Path = path;
            pendingReason = reason;
        }
    }



}
