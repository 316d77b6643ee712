/*
 * Keeps a record of backed-up items in a SQLite snapshot table keyed by a hash of each full path,
 * mirrors it in in-memory caches held by the base class, and decides whether a file needs backing
 * up by comparing its current write time and size with that record. New and changed items are
 * written through AddItem. IsBackedup and IsBackupNeeded answer from the cache. The rename, delete
 * and bulk-remove methods change table rows and both caches together. The cache is filled from the
 * table on a background worker started by DeserializeFrom; completion and stop requests are
 * coordinated through two manual-reset events. The constructor must run first, because it opens
 * the connection every instance query uses and creates or upgrades the table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using LanreNor;
using Dalvonia.CommonTypes;
using GenieLog;
using System.Data;
using System.Globalization;
using System.Management;
using ZetaLongPaths;
using System.Data.Common;
using Dalvonia.DeltaManagers;

namespace Dalvonia.Versioning
{
    /// <summary>
    /// State shared across calls lives in base-class members used here: m_dicCachedDBRecords (path
    /// hash to record), m_dicBackedUpSnapshotPrev (hashes loaded from the table),
    /// DicManuallyWatchedFiles and DicSpecialRulesExetinsions. Methods that change the caches take
    /// a lock on the collection they change.
    /// </summary>
    public class DBVersioningManager : VersioningManager
    {
        /// <summary>
        /// Chooses which branch of SerializeDeserialize the worker runs.
        /// </summary>
        enum ProcessingType
        {
            PROCESS_SERIALIZE = 0,
            PROCESS_DESERIALIZE
        }

        /// <summary>
        /// Passed as the BackgroundWorker argument and unboxed in SerializeDeserialize;
        /// m_DBFileName names the file that the serialize branch opens.
        /// </summary>
        private struct WorkerData
        {
            public string m_DBFileName;
            public DBVersioningManager.ProcessingType m_type;
        };

        /// <summary>
        /// Replaced with a new worker on every SerializeInto or DeserializeFrom call.
        /// </summary>
        private BackgroundWorker BackgroundSerializeDeserialize = null;
        /// <summary>
        /// Set by StopProcessing and polled with a zero timeout after each row, so a running load
        /// or save stops at the next row boundary.
        /// </summary>
        private ManualResetEvent m_evtStopRequested = new ManualResetEvent(false);
        /// <summary>
        /// Set by the worker's DoWork and by its completion handler; StopProcessing and
        /// WaitTillProcessingFinish block on it, and IsProcessingComplete polls it.
        /// </summary>
        private ManualResetEvent m_evtProcessingCompleted = new ManualResetEvent(false);
        
        /// <summary>
        /// Inserted with string.Format into every snapshot query, because SQL parameters cannot
        /// stand for a table name.
        /// </summary>
        private static string s_sSnapshotTableName = "BackupSnapshot";
        /// <summary>
        /// Holds the result of creating or checking the table in the constructor, and is false when
        /// that step throws a SQLiteException.
        /// </summary>
        public bool m_bIsOK;
        /// <summary>
        /// Opened once by the constructor and shared by every instance query, including the
        /// background deserialize reader; it is closed by vTerminateDBVersioningManager or the
        /// finalizer.
        /// </summary>
        private SQLiteConnection m_dbConn = null;

        /// <summary>
        /// Shared by GetSkippedFilesFromDB and ClosePendingDBConnection; each call of
        /// GetSkippedFilesFromDB replaces it with a new connection.
        /// </summary>
        private static SQLiteConnection dbConnection = null;

        /// <summary>
        /// Holds one Version row that CreateCompressionEngineVersionTable writes and
        /// IsNewCompressionEngineVersion reads.
        /// </summary>
        private readonly string CompressionEngineTableName = "CompressionEngineVersion";

        /// <summary>
        /// Raised during deserialization with the number of records cached so far.
        /// </summary>
        public override event VersioningManager.LoadCounterDelegate LoadCounterEvent;

        /// <summary>
        /// This static method is used by garbage collection, we don't want to make another dbconnection in handleskippedfiles, so we save it here.
        /// </summary>
        public static List<string> GetSkippedFilesFromDB(string pendingDBPath)
        {
            SQLiteDataReader sqliteReader;
            List<string> skippedFilesList = new List<string>();

            try
            {
                // The connection is stored in the static field so that ClosePendingDBConnection
                // can reach it; the finally block below closes it on both success and failure.
                DbConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder();
                connectionString.Add("Data Source", pendingDBPath);

                dbConnection = new SQLiteConnection(connectionString.ConnectionString);
                dbConnection.Open();

                // Reads from a Files table in the database at pendingDBPath, not from the snapshot
                // table, and keeps only rows whose Reason column is 4.
                sqliteReader = new SQLiteCommand("SELECT Path FROM Files WHERE Reason = 4;", dbConnection).ExecuteReader();

                while (sqliteReader.Read())
                {
                    skippedFilesList.Add(sqliteReader.GetString(0));
                }

                // Returns an empty list when no row matches and null only after an exception, so
                // callers can tell "nothing skipped" from "could not read".
                return skippedFilesList;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception at getting skipped files: ", ex);
                return null;
            }
            finally
            {
                // Runs after the return value is fixed, so the reader has already been drained
                // into the list before the connection closes.
                dbConnection.Close();
            }
        }

        /// <summary>
        /// Closes the static connection left by GetSkippedFilesFromDB only when it is still open;
        /// any exception is logged, not thrown.
        /// </summary>
        public static void ClosePendingDBConnection()
        {
            /// this method triggered by webclient, so we save the connection and we want to close it in another place.
            try
            {
                if (dbConnection.State == ConnectionState.Open)
                {
                    dbConnection.Close();
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception at closing the \"pending.db\" connection: ", ex);
            }
        }

        /// <summary>
        /// Opens the instance connection and prepares the snapshot table. Only SQLiteException is
        /// caught; on that path m_bIsOK is false and the object still exists, so callers should
        /// check m_bIsOK before use.
        /// </summary>
        public DBVersioningManager(string DBFile, bool DBCreated)
        {
            if (!ZlpIOHelper.FileExists(DBFile))
            {
                bIsDBFileExists = true;
            }

            DbConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder();
            connectionString.Add("Data Source", DBFile);

            try
            {
                this.m_dbConn = new SQLiteConnection(connectionString.ConnectionString);
                this.m_dbConn.Open();

                // DBCreated false builds the table and the compression-version table from scratch;
                // true keeps existing rows and only adds the backupdate column when it is missing.
                if (!DBCreated)
                {
                    /// table does not exist, we need to create it with the current schema
                    m_bIsOK = CreateSnapshotsTable(s_sSnapshotTableName);
                }
                else
                {
                    /// table exists, we need to check on its current schema.
                    m_bIsOK = CheckTable(s_sSnapshotTableName);
                }
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DBVersioningManager Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
                m_bIsOK = false;
            }
        }

        /// <summary>
        /// Empties both caches under their locks and closes the instance connection if one was
        /// created.
        /// </summary>
        ~DBVersioningManager()
        {
            try
            {
                lock (this.m_dicBackedUpSnapshotPrev)
                {
                    this.m_dicBackedUpSnapshotPrev.Clear();
                }
                lock (this.m_dicCachedDBRecords)
                {
                    this.m_dicCachedDBRecords.Clear();
                }
                if (this.m_dbConn != null)
                {
                    this.m_dbConn.Close();
                    
                }
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~DBVersioningManager Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~DBVersioningManager Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
            }
        }

        /// <summary>
        /// Performs the same cleanup as the finalizer but expects m_dbConn to be set; only SQLite
        /// errors are caught here.
        /// </summary>
        public override void vTerminateDBVersioningManager()
        {
            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- Terminating theDBVersioningManager", LogActionStatus.Error, LogActionType.C);
            try
            {
                lock (this.m_dicBackedUpSnapshotPrev) 
                {
                    this.m_dicBackedUpSnapshotPrev.Clear();
                }
                lock (this.m_dicCachedDBRecords) 
                {
                    this.m_dicCachedDBRecords.Clear();
                }
                this.m_dbConn.Close();
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- ~vTerminateDBVersioningManager Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
            }
        }

        /// <summary>
        /// updates the manual watch alias in our dictionary, to tell the versioning when was the last backup for this file. so we wont go in a buggy loop.
        /// </summary>
        public override void ForceUpdateManualWatchEntry(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || this.DicManuallyWatchedFiles == null)
            {
                return;
            }

            try
            {
                // Keys are lower-cased full paths, so the lookup ignores case. Only paths already
                // registered by IsBackupNeeded are updated; stamping Now restarts the wait that
                // bBackupManuallyWatchedFile measures.
                if (DicManuallyWatchedFiles.ContainsKey(filePath.ToLower()))
                {
                    DicManuallyWatchedFiles[filePath.ToLower()] = System.DateTime.Now;
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Records one backed-up item in the cache and the table and returns whether the SQL write
        /// succeeded. A cached item gets an UPDATE that keeps its path column; an uncached one gets
        /// an INSERT OR REPLACE of the full row. On success the shell icon overlay is refreshed.
        /// </summary>
        public override bool AddItem(string sFullItemPath, DateTime ModDate, long ulItemSize, ulong fileFlags)
        {
            CoreStaticMembers.ologger.LogToFile("Adding item to DB: " + sFullItemPath);
            // This hash is the key in m_dicCachedDBRecords and, written as decimal text, the
            // primary key of the table; every other method finds the item by hashing the same path
            // the same way.
            ulong hash = Platform.ComputeHashEx(sFullItemPath);

            VersioningInfo vi1 = new VersioningInfo();
            // The branch is chosen by the cache, not by the table, so the cache must already have
            // been loaded by DeserializeFrom for existing rows to take the UPDATE path.
            if (m_dicCachedDBRecords.TryGetValue(hash, out vi1))
            {
                // When the flag with value 2 is set, another bit is added before storing; for
                // example fileFlags 2 becomes 2 | 17179869184 = 17179869186. The insert branch
                // below does not do this.
                if ((fileFlags & 2ul) == 2ul)
                {
                    fileFlags = fileFlags | 17179869184ul;
                }
                vi1.m_ModDate = ModDate;
                vi1.m_llSize = ulItemSize;
                vi1.m_flags = fileFlags;
                // The cache is changed before the SQL runs, so if the UPDATE throws, the cache
                // keeps the new values while the method returns false.
                lock (this.m_dicCachedDBRecords)
                {
                    this.m_dicCachedDBRecords[hash] = vi1;
                }

                try
                {
                    SQLiteCommand command = new SQLiteCommand(string.Format("UPDATE {0} SET moddate = @moddate, size = @size, flags = @flags, backupdate = @backupdate where hash = @hash", s_sSnapshotTableName), this.m_dbConn);
                    // Written as text because an unsigned 64-bit hash above long.MaxValue does not
                    // fit a signed SQLite INTEGER; readers convert it back with Convert.ToUInt64.
                    command.Parameters.AddWithValue("@hash", hash.ToString());
                    // Stored as a UTC file time, which readers turn back into a DateTime with
                    // FromFileTimeUtc.
                    command.Parameters.AddWithValue("@moddate", ModDate.ToFileTimeUtc());
                    command.Parameters.AddWithValue("@size", ulItemSize);
                    command.Parameters.AddWithValue("@backupdate", DateTime.Now.ToFileTimeUtc());
                    // Cast to long for storage; readers cast back to ulong, which restores the
                    // same bit pattern even when the top bit is set.
                    command.Parameters.AddWithValue("@flags", (long)fileFlags);
                    command.ExecuteNonQuery();

                    // A separate try/catch keeps an overlay or shell-notify failure from turning a
                    // completed database write into a false result.
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        try
                        {
                            BackupManager.FileFlags fileFlagsOvl = new BackupManager.FileFlags(fileFlags);
                            if (fileFlagsOvl.IsColdStorage)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            }
                            else
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                            }

                            // Notifies the shell about the parent folder so the folder view picks
                            // up the changed icon.
                            if (CoreStaticMembers.oShellNotifyHandler != null) CoreStaticMembers.oShellNotifyHandler.vAddItem(ZlpPathHelper.GetParentPath(sFullItemPath).ToString(), false);
                        }
                        catch { }
                    }
                    return true;

                }
                catch (SQLiteException ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
                    return false;
                }
                finally
                {
                    // Runs on both the success and the failure path, so a manually watched file
                    // gets a fresh timestamp even when the write failed.
                    if (DicManuallyWatchedFiles.ContainsKey(sFullItemPath.ToLower()))
                        DicManuallyWatchedFiles[sFullItemPath.ToLower()] = System.DateTime.Now;
                }

             }
             else 
             {
                 VersioningInfo vi = new VersioningInfo();
                 vi.m_ModDate = ModDate;
                 vi.m_llSize = ulItemSize;
                 vi.m_flags = fileFlags;
                 lock (this.m_dicCachedDBRecords) 
                 {
                     this.m_dicCachedDBRecords[hash] = vi;
                 }
                 try
                 {
                     // The VALUES list is positional and must follow the column order of
                     // CreateSnapshotsTable: hash, moddate, size, ItemPath, flags, backupdate.
                     SQLiteCommand command = new SQLiteCommand(string.Format("insert or replace into {0} values(@hash,@moddate,@size ,@ItemPath, @flags, @backupdate)", s_sSnapshotTableName), this.m_dbConn);
                     command.Parameters.AddWithValue("@hash", hash.ToString());
                     command.Parameters.AddWithValue("@moddate", ModDate.ToFileTimeUtc());
                     command.Parameters.AddWithValue("@backupdate", DateTime.Now.ToFileTimeUtc());
                     command.Parameters.AddWithValue("@size", ulItemSize);
                     command.Parameters.AddWithValue("@ItemPath", sFullItemPath);
                     command.Parameters.AddWithValue("@flags", fileFlags);
                     command.ExecuteNonQuery();

                     if (CoreStaticMembers.oIconOverlayhandler != null)
                     {
                         try
                         {
                             BackupManager.FileFlags fileFlagsOvl = new BackupManager.FileFlags(fileFlags);
                             if (fileFlagsOvl.IsColdStorage)
                             {
                                 CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                             }
                             else
                             {
                                 CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                             }

                             if (CoreStaticMembers.oShellNotifyHandler != null) CoreStaticMembers.oShellNotifyHandler.vAddItem(ZlpPathHelper.GetParentPath(sFullItemPath).ToString(), false);
                         }
                         catch { }
                     }
                     return true;

                 }
                 catch (SQLiteException ex)
                 {
                     CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
                     return false;
                 }
                 finally 
                 { 
                     if (DicManuallyWatchedFiles.ContainsKey(sFullItemPath.ToLower()))
                         DicManuallyWatchedFiles[sFullItemPath.ToLower()] = System.DateTime.Now; 
                 }
             }
        }

        /// <summary>
        /// Answers from the cache only; an item in the table but not yet loaded by DeserializeFrom
        /// reports false.
        /// </summary>
        public override bool IsBackedup(string sFullItemPath)
        {
            ulong hash = Platform.ComputeHashEx(sFullItemPath);
            VersioningInfo vi = new VersioningInfo();
            CoreStaticMembers.ologger.LogToFile(string.Format("Checking if file is already backed up: {0} -- Hash: {1}", sFullItemPath, hash));
            return m_dicCachedDBRecords.TryGetValue(hash, out vi) && vi != null;
        }

        /// <summary>
        /// Decides whether a path needs backing up: a cached item whose UTC write time or size
        /// differs counts as modified, and an uncached item counts as created. Either case then
        /// passes the manual-watch interval check. Unchanged items return false and only have their
        /// icon overlay refreshed.
        /// </summary>
        public override bool IsBackupNeeded(string sFullItemPath)
        {
            ZlpFileInfo fi = new ZlpFileInfo(sFullItemPath);
            ulong hash = Platform.ComputeHashEx(sFullItemPath);
            
            // Extensions in the forced block-level list are treated like special-rule extensions
            // and placed under manual watch.
            bool forced = Settings.GetInstance().GetForcedBlockLevelExts().Contains(fi.Extension);
            // The non-short-circuit | has the same result as || here, because forced was computed
            // on the line above.
            if (DicSpecialRulesExetinsions.ContainsKey(fi.Extension) | forced)
            {
                CoreStaticMembers.ologger.LogToFile("Extension is delayed: " + fi.Extension);
                try
                {
                    if (!DicManuallyWatchedFiles.ContainsKey(fi.FullName.ToLower()))
                    {
                        // A new entry starts at DateTime.MinValue, which
                        // bBackupManuallyWatchedFile treats as never backed up, so the first check
                        // lets the file through.
                        DicManuallyWatchedFiles.Add(fi.FullName.ToLower(), DateTime.MinValue);
                    }
                }
                catch (Exception e)
                {
                }
            }

            VersioningInfo vi = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(hash, out vi))
            {
                // Directories skip the size comparison and are judged by write time alone.
                bool isDir = (FileAttributes.Directory == (FileAttributes.Directory & fi.Attributes)) ? true : false;
                // Example: the cached record holds 10:00 UTC and 500 bytes, and the file now shows
                // 10:00 UTC and 620 bytes; the sizes differ, so the file counts as modified. The
                // cached date came from FromFileTimeUtc, so both sides are UTC.
                if (fi.LastWriteTime.ToUniversalTime() != vi.m_ModDate || (!isDir && fi.Length != vi.m_llSize))
                {
                    nModifedFilesCount++;
                    if (CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(fi.FullName, IconOverLyStatus.OLS_BACKEDUP_MODIFIED);
                    }
                    // A modified file under manual watch is held back until its interval has
                    // passed; the modified count and overlay have already been updated either way.
                    if (!bBackupManuallyWatchedFile(fi))
                    {
                        CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", fi.FullName));
                        return false;
                    }
                    return true;
                }
                else
                {
                    // Unchanged items only get their overlay refreshed from the stored flags, and
                    // this is skipped when IsIntelli is set.
                    if (!Dalvonia.Settings.GetInstance().IsIntelli() && CoreStaticMembers.oIconOverlayhandler != null)
                    {
                        try
                        {
                            BackupManager.FileFlags fileFlags = new BackupManager.FileFlags(vi.m_flags);
                            if (fileFlags.IsColdStorage)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_COLD_STORAGE);
                            }
                            else
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sFullItemPath, IconOverLyStatus.OLS_BACKEDUP);
                            }

                            if (CoreStaticMembers.oShellNotifyHandler != null) CoreStaticMembers.oShellNotifyHandler.vAddItem(ZlpPathHelper.GetParentPath(sFullItemPath).ToString(), false);
                        }
                        catch
                        {
                        }
                    }
                    return false;
                }
            }
            // Reached only when the hash is not cached, so the item counts as newly created.
            nCreatedFilesCount++;
            // Unlike the other overlay updates, this one needs both the overlay and the
            // shell-notify handler to be present.
            if (!Dalvonia.Settings.GetInstance().IsIntelli() && CoreStaticMembers.oIconOverlayhandler != null 
                && CoreStaticMembers.oShellNotifyHandler != null)
            {
                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(fi.FullName, IconOverLyStatus.OLS_NOTBACKEDUP);
                CoreStaticMembers.oShellNotifyHandler.vAddItem(ZlpPathHelper.GetParentPath(fi.FullName).ToString(), false);
            }
            if (!bBackupManuallyWatchedFile(fi))
            {
                CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", fi.FullName));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same modified-or-new test as the string overload and updates the same counters,
        /// but sets no overlays, registers nothing and applies no manual-watch gate.
        /// </summary>
        public override bool IsBackupNeeded(ref ZlpFileInfo fi)
        {
            ulong hash = Platform.ComputeHashEx(fi.FullName);

            VersioningInfo vi = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(hash, out vi))
            {
                bool isDir = (FileAttributes.Directory == (FileAttributes.Directory & fi.Attributes)) ? true : false;
                if (fi.LastWriteTime.ToUniversalTime() != vi.m_ModDate || (!isDir && fi.Length != vi.m_llSize))
                {
                    nModifedFilesCount++;
                    return true;
                }
                return false;
            }
            nCreatedFilesCount++;
            return true;
        }

        /// <summary>
        /// Starts a background write of every cached record into the database at sFileName and
        /// returns true at once, even if starting the worker failed. Completion is observed through
        /// WaitTillProcessingFinish or IsProcessingComplete.
        /// </summary>
        public override bool SerializeInto(string sFileName)
        {
            try
            {
                BackgroundSerializeDeserialize = new BackgroundWorker();
                BackgroundSerializeDeserialize.DoWork += new DoWorkEventHandler(OnVersioningProcessor_DoWork);
                BackgroundSerializeDeserialize.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnVersioningProcessor_Completed);
                WorkerData wdata;
                wdata.m_DBFileName = sFileName;
                wdata.m_type = ProcessingType.PROCESS_SERIALIZE;
                BackgroundSerializeDeserialize.RunWorkerAsync(wdata);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeInto Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
            }
            return true;
        }

        /// <summary>
        /// Starts a background load of the snapshot table into the caches and returns true
        /// immediately. Callers that need the cache filled must wait on WaitTillProcessingFinish
        /// before calling IsBackupNeeded or AddItem.
        /// </summary>
        public override bool DeserializeFrom(string sFileName)
        {
            try
            {
                BackgroundSerializeDeserialize = new BackgroundWorker();
                BackgroundSerializeDeserialize.DoWork -= new DoWorkEventHandler(OnVersioningProcessor_DoWork);
                BackgroundSerializeDeserialize.DoWork += new DoWorkEventHandler(OnVersioningProcessor_DoWork);
                BackgroundSerializeDeserialize.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnVersioningProcessor_Completed);
                WorkerData wdata;
                wdata.m_DBFileName = sFileName;
                wdata.m_type = ProcessingType.PROCESS_DESERIALIZE;
                BackgroundSerializeDeserialize.RunWorkerAsync(wdata);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DeserializeFrom Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
            }
            return true;
        }

        /// <summary>
        /// Probes for a column by selecting it: the query throws when the column or table does not
        /// exist, and the swallowed exception turns into false.
        /// </summary>
        private bool IsColumnExists(string columnName, string tableName)
        {
            try
            {
                SQLiteCommand command = new SQLiteCommand(this.m_dbConn);
                string cmdText = string.Format("select {0} from {1}", columnName, tableName);
                SQLiteCommand firsttimecommand = new SQLiteCommand(cmdText, this.m_dbConn);

                command.CommandText = cmdText;

                SQLiteDataReader firsttimereader = firsttimecommand.ExecuteReader();
                firsttimereader.Read();
                return true;
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        /// <summary>
        /// Adds a TEXT column whose default is '0', so rows that already exist read '0' in the new
        /// column.
        /// </summary>
        private bool AddColumn(string columnName, string tableName)
        {
            try
            {
                DbCommand command = new SQLiteCommand(this.m_dbConn);
                // Table and column names are formatted into the SQL text, because DDL cannot take
                // parameters.
                string cmdText = string.Format("ALTER TABLE {0} ADD COLUMN {1} TEXT DEFAULT '0';", tableName, columnName);

                command.CommandText = cmdText;

                command.ExecuteNonQuery();

                return true;
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddColumn Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
            }

            return false;
        }
        
        /// <summary>
        /// Upgrades an existing table in place: when backupdate is missing it is added and the
        /// result of that ALTER is returned; when it is present nothing changes and the result is
        /// true.
        /// </summary>
        private bool CheckTable(string sTableName)
        {
            try
            {
                bool result;
                if (this.IsColumnExists("backupdate", sTableName))
                {
                    result = true;
                }
                else
                {
                    result = this.AddColumn("backupdate", sTableName);
                }
                return result;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Creates the snapshot table if absent and then rewrites the compression-version table, so
        /// the result is true only when both steps succeed. The column order fixed here is what the
        /// positional INSERTs and the index-based reads (0 hash, 1 moddate, 2 size, 3 ItemPath, 4
        /// flags) depend on.
        /// </summary>
        private bool CreateSnapshotsTable(string sTableName)
        {
            CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- CreateSnapshotsTable", LogActionStatus.Error, LogActionType.C);
            try
            {
                DbCommand command = new SQLiteCommand(this.m_dbConn);
                string cmdText = string.Format("CREATE TABLE IF NOT EXISTS {0} (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER, backupdate TEXT)", sTableName);

                command.CommandText = cmdText;

                command.ExecuteNonQuery();

                // A newly created table is stamped with the FlatPST engine version as the latest
                // one.
                return CreateCompressionEngineVersionTable(CompEngEnum.FlatPST, true);
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- CreateSnapshotsTable Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
                return false;
            }
        }
        
        /// <summary>
        /// Runs on the worker thread; the result of SerializeDeserialize goes into e.Result for the
        /// completion handler.
        /// </summary>
        private void OnVersioningProcessor_DoWork(object sender, DoWorkEventArgs e)
        {
            // An empty culture name gives the invariant culture, so the Convert calls that parse
            // hashes and file times on this thread do not depend on the user's regional settings.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            e.Result = SerializeDeserialize(e);
            // Signalled here as well as in the completion handler, so waiters are released as soon
            // as the work returns.
            m_evtProcessingCompleted.Set();
        }

        /// <summary>
        /// Reads every table row whose flags include the bit with value 64, straight from the
        /// database without consulting the cache, keyed by path hash; the path column is not filled
        /// in. It always returns 0.
        /// </summary>
        public override int GetBlockLevelFiles(out Dictionary<ulong, VersioningInfoEx> result)
        {
            result = new Dictionary<ulong, VersioningInfoEx>();

            SQLiteDataReader sqliteReader = new SQLiteCommand(string.Format("SELECT * FROM {0} where ((flags & 64) = 64);", s_sSnapshotTableName), this.m_dbConn).ExecuteReader();

            while (sqliteReader.Read())
            {
                try
                {
                    VersioningInfoEx vi = new VersioningInfoEx();

                    // Columns are read by position, which relies on the column order in
                    // CreateSnapshotsTable; a row that fails to convert is skipped silently.
                    ulong hash = Convert.ToUInt64(sqliteReader.GetString((0)));
                    vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(sqliteReader.GetString((1))));
                    vi.m_llSize = sqliteReader.GetInt64((2));
                    vi.m_flags = (ulong)sqliteReader.GetInt64((4));

                    result[hash] = vi;
                }
                catch (Exception) { }
            }
            return 0;
        }

        /// <summary>
        /// Performs the work chosen by WorkerData. Serialize copies the cache into another database
        /// inside one transaction. Deserialize streams the instance table into both caches, raising
        /// a throttled progress event as it goes. Both poll the stop event after every row, and the
        /// method always returns 1.
        /// </summary>
        private int SerializeDeserialize(DoWorkEventArgs e)
        {
            WorkerData sdata = (WorkerData)e.Argument;
            SQLiteConnection dbConn = null;
            SQLiteDataReader sqliteReader = null;
            bool bStopRequested = false;

            DbConnectionStringBuilder dcs = new SQLiteConnectionStringBuilder();
            dcs.Add("Data Source", sdata.m_DBFileName);
            try
            {
                switch (sdata.m_type)
                {
                    case ProcessingType.PROCESS_SERIALIZE:
                        {
                            // Serialization uses its own connection to the target file, separate
                            // from m_dbConn, and the finally block closes it.
                            dbConn = new SQLiteConnection(dcs.ConnectionString);
                            dbConn.Open();
                            // One transaction wraps all inserts, so the target either receives
                            // every row or, after a stop request, none.
                            using (SQLiteTransaction sqliteTranscation = dbConn.BeginTransaction())
                            {
                                using (SQLiteCommand command = new SQLiteCommand(dbConn))
                                {
                                    // The parameters are created once and only their values change
                                    // per row, which avoids rebuilding the command for each cached
                                    // item.
                                    SQLiteParameter hashParam = new SQLiteParameter("@hash");
                                    SQLiteParameter modDateParam = new SQLiteParameter("@moddate");
                                    SQLiteParameter sizeParam = new SQLiteParameter("@size");
                                    SQLiteParameter ItemPathParam = new SQLiteParameter("@ItemPath");
                                    SQLiteParameter flagsParam = new SQLiteParameter("@flags");
                                    SQLiteParameter backupDateParam = new SQLiteParameter("@backupdate");

                                    // A plain INSERT throws on a duplicate hash in the target;
                                    // control then jumps to the outer catch, and disposing the
                                    // uncommitted transaction rolls it back.
                                    command.CommandText = string.Format("INSERT INTO {0} VALUES(@hash,@moddate,@size,@ItemPath,@flags,@backupdate)", s_sSnapshotTableName);

                                    command.Parameters.Add(hashParam);
                                    command.Parameters.Add(modDateParam);
                                    command.Parameters.Add(sizeParam);
                                    command.Parameters.Add(ItemPathParam);
                                    command.Parameters.Add(flagsParam);
                                    command.Parameters.Add(backupDateParam);

                                    foreach (ulong pathHash in m_dicCachedDBRecords.Keys)
                                    {
                                        VersioningInfo vInfo = m_dicCachedDBRecords[pathHash];

                                        hashParam.Value = pathHash.ToString();
                                        modDateParam.Value = vInfo.m_ModDate.ToFileTimeUtc();
                                        sizeParam.Value = vInfo.m_llSize;
                                        flagsParam.Value = (long)vInfo.m_flags;
                                        backupDateParam.Value = DateTime.Now.ToFileTimeUtc();

                                        command.ExecuteNonQuery();

                                        // Checking with a zero timeout never blocks; it only
                                        // notices whether StopProcessing has already been called.
                                        if (m_evtStopRequested.WaitOne(0))
                                        {
                                            bStopRequested = true;
                                            break;
                                        }
                                    }
                                }
                                // A stop request discards every row inserted so far, leaving the
                                // target file as it was.
                                if (bStopRequested)
                                {
                                    sqliteTranscation.Rollback();
                                }
                                else
                                {
                                    sqliteTranscation.Commit();
                                }
                            }
                            break;
                        }
                    case ProcessingType.PROCESS_DESERIALIZE:
                        {
                            // Deserialization reads through the instance connection opened by the
                            // constructor.
                            sqliteReader = new SQLiteCommand(string.Format("SELECT hash, moddate, size, flags FROM {0}", s_sSnapshotTableName), this.m_dbConn).ExecuteReader();

                            VersioningInfo tmpVi = null;
                            DateTime dtLastRefresh = DateTime.MinValue;
                            while (sqliteReader.Read())
                            {
                                try
                                {
                                    tmpVi = new VersioningInfo();

                                    // Columns are found by name here, so this query does not
                                    // depend on column order.
                                    ulong hash = Convert.ToUInt64(sqliteReader.GetString(sqliteReader.GetOrdinal("hash")));
                                    tmpVi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(sqliteReader.GetString(sqliteReader.GetOrdinal("moddate"))));
                                    tmpVi.m_llSize = sqliteReader.GetInt64(sqliteReader.GetOrdinal("size"));
                                    tmpVi.m_flags = (ulong)sqliteReader.GetInt64(sqliteReader.GetOrdinal("flags"));

                                    // Every loaded hash also goes into the previous-snapshot set,
                                    // which GetDeletedItems and HandleDeletedItems later walk to
                                    // find items that disappeared.
                                    lock (this.m_dicBackedUpSnapshotPrev)
                                    {
                                        this.m_dicBackedUpSnapshotPrev.Add(hash);
                                    }
                                    lock (this.m_dicCachedDBRecords)
                                    {
                                        this.m_dicCachedDBRecords[hash] = tmpVi;
                                    }

                                    // Throttles progress reports to about one per second. For
                                    // example, a first row read at 12:00:00.0 reports at once;
                                    // rows at 12:00:00.5 do not report; the first row after
                                    // 12:00:01.0 reports again.
                                    if (dtLastRefresh == DateTime.MinValue || (DateTime.Now - dtLastRefresh).TotalSeconds > 1)
                                    {
                                        if (LoadCounterEvent != null)
                                        {
                                            // BeginInvoke calls the handler asynchronously, so
                                            // loading does not wait for a progress subscriber.
                                            LoadCounterEvent.BeginInvoke(this.m_dicCachedDBRecords.Count, null, null);
                                        }
                                        dtLastRefresh = DateTime.Now;
                                    }

                                    if (m_evtStopRequested.WaitOne(0))
                                    {
                                        bStopRequested = true;
                                        break;
                                    }
                                    tmpVi = null;
                                }
                                catch (Exception ex)
                                {
                                    // A row that fails to parse is logged and skipped, and loading
                                    // carries on with the next row.
                                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception (continue loading other DB records ) ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- SerializeDeserialize Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, LogActionStatus.Error, LogActionType.C);
            }
            finally
            {
                // Closes the reader and any serialization connection on every path; m_dbConn stays
                // open for the instance.
                if (sqliteReader != null)
                {
                    sqliteReader.Close();
                    sqliteReader.Dispose();
                }
                if (dbConn != null)
                {
                    dbConn.Close();
                }
            }

            return 1;
        }

        /// <summary>
        /// Completion handler of the BackgroundWorker; it sets the same event as DoWork.
        /// </summary>
        private void OnVersioningProcessor_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            m_evtProcessingCompleted.Set();
        }

        /// <summary>
        /// Asks the worker to stop and blocks until the completion event is set; with no worker
        /// ever started, this waits indefinitely.
        /// </summary>
        public override bool StopProcessing()
        {
            m_evtStopRequested.Set();
            m_evtProcessingCompleted.WaitOne();
            return true;
        }

        /// <summary>
        /// Blocks the caller until the background load or save signals completion.
        /// </summary>
        public override void WaitTillProcessingFinish()
        {
            m_evtProcessingCompleted.WaitOne();
        }

        /// <summary>
        /// Zero-timeout wait: it reports the event state without blocking.
        /// </summary>
        public override bool IsProcessingComplete()
        {
            return m_evtProcessingCompleted.WaitOne(0);
        }

        /// <summary>
        /// Lists every previous-snapshot entry that still has a table row, without checking the
        /// disk and without deleting anything. Each key costs one lookup query through
        /// GetBackupItemByKey.
        /// </summary>
        public override List<DeletedFile> GetDeletedItems()
        {
            List<DeletedFile> lsDeletedFiles = new List<DeletedFile>();
            VersioningInfoEx VersioningInfoEx = new VersioningInfoEx();
            foreach (ulong key in m_dicBackedUpSnapshotPrev)
            {
                try
                {
                    GetBackupItemByKey(key, out VersioningInfoEx);

                    // A key with no table row leaves the lookup result without a path, so the path
                    // test drops hashes that were already removed from the table.
                    if ((!string.IsNullOrEmpty(VersioningInfoEx.m_sItemFullPath)) 
                        && VersioningInfoEx.m_ModDate != DateTime.MinValue)
                    {
                        // Both size arguments get the stored size, and the hash argument is the
                        // raw table key.
                        lsDeletedFiles.Add(new DeletedFile(VersioningInfoEx.m_sItemFullPath, 
                                                                         key.ToString(), 
                                                                         VersioningInfoEx.m_llSize, 
                                                                         VersioningInfoEx.m_llSize, 
                                                                         "", 
                                                                         0, 
                                                                         VersioningInfoEx.m_ModDate.ToFileTimeUtc(), 
                                                                         VersioningInfoEx.m_flags));
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return lsDeletedFiles;
        }

        /// <summary>
        /// Loads the table row for one hash. When several rows match, the last one wins. A missing
        /// row still returns 0 with vi left as a new empty object, and a row that fails to convert
        /// returns -1.
        /// </summary>
        public override int GetBackupItemByKey(ulong key, out VersioningInfoEx vi)
        {
            vi = new VersioningInfoEx();

            using (SQLiteCommand command = new SQLiteCommand(string.Format("SELECT * FROM {0} where hash = \"{1}\";", s_sSnapshotTableName, key), this.m_dbConn))
            using (SQLiteDataReader sqliteReader = command.ExecuteReader())
            while (sqliteReader.Read())
            {
                try
                {
                    vi.m_sItemFullPath = sqliteReader.GetString(sqliteReader.GetOrdinal("ItemPath"));
                    vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(sqliteReader.GetString(sqliteReader.GetOrdinal("moddate"))));
                    vi.m_llSize = sqliteReader.GetInt64(sqliteReader.GetOrdinal("size"));
                    vi.m_flags = (ulong)sqliteReader.GetInt64(sqliteReader.GetOrdinal("flags"));
                }
                catch (Exception eX)
                {
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// The first value after LIMIT is a row offset in SQLite, not a page number: page 200 with
        /// limit 100 returns rows 201 to 300. The caller must pass an offset.
        /// </summary>
        public override int PagedGet(int page, int limit, out Dictionary<ulong, VersioningInfoEx> result)
        {
            result = new Dictionary<ulong, VersioningInfoEx>();

            SQLiteDataReader sqliteReader = new SQLiteCommand(string.Format("SELECT * FROM {0} limit {1},{2};", s_sSnapshotTableName, page, limit), this.m_dbConn).ExecuteReader();
            while (sqliteReader.Read())
            {
                try
                {
                    // Reads by column position (3 path, 1 moddate, 2 size, 4 flags, 0 hash),
                    // matching CreateSnapshotsTable.
                    VersioningInfoEx vi = new VersioningInfoEx { m_sItemFullPath = sqliteReader.GetString(3) };
                    vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(sqliteReader.GetString(1)));
                    vi.m_llSize = sqliteReader.GetInt64(2);
                    vi.m_flags = (ulong)sqliteReader.GetInt64(4);

                    result[Convert.ToUInt64(sqliteReader.GetString(0))] = vi;
                }
                catch (Exception eX)
                {
                    // One bad row stops the read and returns -1 with the rows gathered so far
                    // still in result.
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Walks the previous snapshot and, for each item whose path no longer exists, deletes its
        /// table row and reports it as a DeletedFile. Items on volumes that are not mounted, or
        /// that AttachedDrives says to keep, are left alone. The caches are trimmed only after the
        /// walk, and null is returned if the whole pass fails.
        /// </summary>
        public override List<DeletedFile> HandleDeletedItems()
        {
            new AttachedDrives();//every time we make a new object, we can get the best current state of attached drives
            VolumesPopulator.Instance().LoadVolumes();

            CoreStaticMembers.ologger.LogToFile("VersioningManager ----  HandleDeletedItems ... m_dicBackedUpSnapshotPrev.Count = " + m_dicBackedUpSnapshotPrev.Count, LogActionStatus.Error, LogActionType.A);
            try
            {
                CoreStaticMembers.ologger.LogToFile("Init delete list");
                List<DeletedFile> lsDeletedFiles = new List<DeletedFile>();
                List<ulong> lsDeletedKeys = new List<ulong>();
                VersioningInfoEx VersioningInfoEx = new VersioningInfoEx();
                CoreStaticMembers.ologger.LogToFile("Iterate prev snapshot");
                // The set is only read during this loop; the keys to remove are gathered and
                // dropped afterwards.
                foreach (ulong key in m_dicBackedUpSnapshotPrev)
                {
                    try
                    {
                        GetBackupItemByKey(key, out VersioningInfoEx);

                        if (!ZlpIOHelper.FileExists(VersioningInfoEx.m_sItemFullPath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Backed up path does not exist: " + VersioningInfoEx.m_sItemFullPath);
                            
                            // If the root of the item's volume is itself missing, the drive is
                            // absent rather than the file deleted, so the entry is kept.
                            string sRootDir = ZlpPathHelper.GetPathRoot(VersioningInfoEx.m_sItemFullPath);
                            var sVolumePath = sRootDir + Path.DirectorySeparatorChar; 
                            if (!ZlpIOHelper.DirectoryExists(sVolumePath))
                            {
                                continue;
                            }
                            
                             bool bShouldDeletedOrScanFromUSB;
                             bool bShouldMD5Scan;
                             // Asks the attached-drive logic whether deletions on this volume
                             // should be acted on; only the first output is used below.
                             new AttachedDrives().bShouldDeletedOrScanFromUSB(sVolumePath.ToLower(), DataXMLGenerator.GetVolumeID(sVolumePath,false), out bShouldDeletedOrScanFromUSB, out bShouldMD5Scan);

                             if (!bShouldDeletedOrScanFromUSB)
                             {
                                 CoreStaticMembers.ologger.LogToFile("Should NOT Delete the following Path form USB ", LogActionStatus.Error, LogActionType.A);
                                 continue;
                             }
                            
                            SQLiteCommand deleteCommand = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), this.m_dbConn);
                            deleteCommand.Parameters.AddWithValue("@hash", key.ToString());
                            // The item is reported and removed from the caches only when a row was
                            // actually deleted.
                            if (deleteCommand.ExecuteNonQuery() > 0)
                            {
                                // The reported hash is computed from the network-normalized path
                                // (see FixNetworkPathPath), not taken from the table key.
                                lsDeletedFiles.Add(new DeletedFile(VersioningInfoEx.m_sItemFullPath, Platform.ComputeHashEx(FixNetworkPathPath(VersioningInfoEx.m_sItemFullPath)).ToString(), VersioningInfoEx.m_llSize, VersioningInfoEx.m_llSize, "", 0, VersioningInfoEx.m_ModDate.ToFileTimeUtc(), VersioningInfoEx.m_flags));
                                lsDeletedKeys.Add(key);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception processing deleted item: " + key, ex);
                    }
                }

                //remove deleted files from the dictionary
                foreach (ulong murder in lsDeletedKeys)
                {
                    // Removing entries while the foreach above was enumerating the set would
                    // throw, which is why removal happens in this second loop.
                    lock (this.m_dicBackedUpSnapshotPrev) { m_dicBackedUpSnapshotPrev.Remove(murder); }
                    lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Remove(murder); }
                }
                return lsDeletedFiles;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, LogActionStatus.Error, LogActionType.C);
                // Null means the pass failed; an empty list means nothing was deleted.
                return null;
            }
        }

        /// <summary>
        /// Applies each rename in turn; one exception stops the remaining renames and is logged.
        /// </summary>
        public override void HandleRenamedItems(List<Dalvonia.BackupManager.RenamedPath> lsRenamedFiles)
        {
            try
            {
                foreach (Dalvonia.BackupManager.RenamedPath renamed_path in lsRenamedFiles)
                {    
                    // Whether the rename is a folder rename is decided by the new path existing as
                    // a directory now.
                    HandleRenamedItems(renamed_path.sOldFilePath, renamed_path.sNewFilePath, ZlpIOHelper.DirectoryExists(renamed_path.sNewFilePath));
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleReanamedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, LogActionStatus.Error, LogActionType.C);
            }
        }

        /// <summary>
        /// Moves records from the old path's hash to the new one in the table and the cache. For a
        /// folder, every stored descendant is re-keyed and given its new path first. Then the entry
        /// for the path itself is moved if it is cached. When it is not cached, the table is left
        /// untouched and the miss is logged.
        /// </summary>
        public override void HandleRenamedItems(string sOldPath, string sNewPath, bool bFolderRename)
        {
            ulong oldHash = Platform.ComputeHashEx(sOldPath);
            ulong newHash = Platform.ComputeHashEx(sNewPath);

            if (bFolderRename)
            {
                List<ulong> hashes = new List<ulong>();
                Dictionary<ulong, VersioningInfo> children = new Dictionary<ulong, VersioningInfo>(10000);

                Dictionary<ulong, VersioningInfoEx> ChildrenList;
                // The cache lock is held only while the descendants are queried; the changes below
                // take the lock again for each step.
                lock (this.m_dicCachedDBRecords)
                {
                    CoreStaticMembers.ologger.LogToFile("Query localDB for files with path prefix: " + sOldPath);
                    // process children
                    GetBackedUpDirectoryChildren(sOldPath, out ChildrenList);
                    CoreStaticMembers.ologger.LogToFile("Found " + ChildrenList.Count + " Files");
                }
                foreach (KeyValuePair<ulong, VersioningInfoEx> kvp in ChildrenList)
                {
                    CoreStaticMembers.ologger.LogToFile("Begin rename process for entry: " + kvp.Key);
                    VersioningInfoEx VersioningInfoEx = kvp.Value;

                    string newFilePath = string.Empty;
                    CoreStaticMembers.ologger.LogToFile(string.Format("Comapring: {0} to {1}", LanreNor.PathHelper.TrimLongPathSymbol(ZlpPathHelper.GetParentPath(VersioningInfoEx.m_sItemFullPath).ToString()), sOldPath));
                    // The LIKE query also matches siblings that share the prefix, such as
                    // "C:\docs2\x" for "C:\docs". Comparing the parent folder with a trailing
                    // backslash, case-insensitively over the length of the old path, keeps only
                    // real descendants: "C:\docs\sub\" starts with "C:\docs\", and "C:\docs2\"
                    // does not.
                    if (string.Compare(LanreNor.PathHelper.AddBS(LanreNor.PathHelper.TrimLongPathSymbol(ZlpPathHelper.GetParentPath(VersioningInfoEx.m_sItemFullPath).ToString())), 0, LanreNor.PathHelper.AddBS(sOldPath), 0, LanreNor.PathHelper.AddBS(sOldPath).Length, true) == 0)
                    {
                        // Example: old "C:\docs", new "D:\papers", item "C:\docs\sub\a.txt".
                        // Removing 7 characters leaves "\sub\a.txt", trimming gives "sub\a.txt",
                        // and the new path is "D:\papers\sub\a.txt".
                        string renamedFile = VersioningInfoEx.m_sItemFullPath.Remove(0, sOldPath.Length).TrimStart('\\');
                        newFilePath = ZlpPathHelper.Combine(sNewPath, renamedFile);

                        ulong oldkey = kvp.Key;
                        ulong newkey = Platform.ComputeHashEx(newFilePath);

                        vUpdateRenameFileOnDB(oldkey.ToString(), newkey.ToString(), newFilePath);
                        lock (this.m_dicBackedUpSnapshotPrev) { m_dicBackedUpSnapshotPrev.Remove(oldkey); }
                        hashes.Add(oldkey);
                        VersioningInfo vcr = new VersioningInfo();
                        vcr.m_ModDate = VersioningInfoEx.m_ModDate;
                        vcr.m_llSize = VersioningInfoEx.m_llSize;
                        vcr.m_flags = VersioningInfoEx.m_flags;
                        // Re-keyed records are gathered here and applied to the cache after the
                        // loop, so the dictionary being enumerated is never changed during the
                        // loop.
                        children.Add(newkey, vcr);

                        CoreStaticMembers.ologger.LogToFile(string.Format("renamed entry: {0} --> {1}", kvp.Key, newFilePath));
                    }

                }
                // Old keys are removed before new ones are added, so a child whose new hash equals
                // another child's old hash is not rejected as a duplicate.
                foreach (ulong oldhash in hashes)
                {
                    lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Remove(oldhash); }
                }

                foreach (ulong newhash in children.Keys)
                {
                    lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Add(newhash, children[newhash]); }
                }
            }

            // Handles the renamed path itself, which is the whole job for a single file and the
            // folder's own entry after a folder rename.
            VersioningInfo vi = new VersioningInfo();
            if (m_dicCachedDBRecords.TryGetValue(oldHash, out vi))
            {
                vUpdateRenameFileOnDB(oldHash.ToString(), newHash.ToString(), sNewPath);
                lock (this.m_dicBackedUpSnapshotPrev) { m_dicBackedUpSnapshotPrev.Remove(oldHash); }
                lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Remove(oldHash); }
                lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords[newHash] = vi; }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleReanamedItems : Old File Path does not exists on Serialized Dictionary" + sOldPath, LogActionStatus.Error, LogActionType.C);
            }
        }

        /// <summary>
        /// Returns every row whose path starts with the given text, without adding a separator.
        /// LIKE in SQLite ignores ASCII case, and '%' or '_' inside the path also act as wildcards.
        /// It always returns 0; rows that fail to convert are skipped.
        /// </summary>
        public override int GetBackedUpDirectoryChildren(string path, out Dictionary<ulong, VersioningInfoEx> result)
        {
            result = new Dictionary<ulong, VersioningInfoEx>();

            SQLiteCommand childrenCommand = new SQLiteCommand(string.Format("SELECT * FROM {0} where ItemPath like @path;", s_sSnapshotTableName), this.m_dbConn);
            childrenCommand.Parameters.AddWithValue("@path", path + "%");
            SQLiteDataReader sqliteReader = childrenCommand.ExecuteReader();
            while (sqliteReader.Read())
            {
                try
                {
                    VersioningInfoEx vi = new VersioningInfoEx();

                    ulong hash = Convert.ToUInt64(sqliteReader.GetString((0)));
                    vi.m_sItemFullPath = sqliteReader.GetString((3));
                    vi.m_ModDate = DateTime.FromFileTimeUtc(Convert.ToInt64(sqliteReader.GetString((1))));
                    vi.m_llSize = sqliteReader.GetInt64((2));
                    vi.m_flags = (ulong)sqliteReader.GetInt64((4));

                    result[hash] = vi;
                }
                catch (Exception) { }
            }
            return 0;
        }

        /// <summary>
        /// Rewrites one row's hash and path. With UPDATE OR REPLACE, if another row already holds
        /// the new hash, SQLite deletes that row instead of failing on the primary key.
        /// </summary>
        void vUpdateRenameFileOnDB(string sOldPathHash, string sNewPathHash, string sNewNamepath)
        {
            SQLiteCommand command = new SQLiteCommand(string.Format("UPDATE OR REPLACE {0} SET ItemPath = @ItemPath , hash = @Newhash  where hash = @hash", s_sSnapshotTableName), this.m_dbConn);

            command.Parameters.AddWithValue("@hash", sOldPathHash);
            command.Parameters.AddWithValue("@ItemPath", sNewNamepath);
            command.Parameters.AddWithValue("@Newhash", sNewPathHash);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes rows and cache entries by hash inside one explicit transaction. A single
        /// prepared command is reused with a changing parameter, which keeps a large delete to one
        /// commit.
        /// </summary>
        public override void RemoveMultiItemsHashIds(List<ulong> ids)
        {
            bool began = false;
            try
            {
                // BEGIN and END are issued as plain statements on the shared connection rather
                // than through a transaction object.
                SQLiteCommand beginCmd = new SQLiteCommand("BEGIN", m_dbConn);
                beginCmd.ExecuteNonQuery();
                beginCmd.Dispose();
                began = true;

                SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), this.m_dbConn);

                SQLiteParameter parm = command.CreateParameter();
                parm.ParameterName = "@hash";
                command.Parameters.Add(parm);

                foreach (ulong id in ids)
                {
                    parm.Value = id.ToString();
                    command.ExecuteNonQuery();
                    lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Remove(id); }
                    lock (this.m_dicBackedUpSnapshotPrev) { m_dicBackedUpSnapshotPrev.Remove(id); }
                }
                command.Dispose();

                // END is COMMIT in SQLite, making all deletes visible at once.
                SQLiteCommand endCmd = new SQLiteCommand("END", m_dbConn);
                endCmd.ExecuteNonQuery();
                endCmd.Dispose();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, LogActionStatus.Error, LogActionType.C);

                // The error path also issues END, which commits the deletes that ran before the
                // failure instead of undoing them.
                if (began)
                {
                    try
                    {
                        SQLiteCommand endCmd = new SQLiteCommand("END", m_dbConn);
                        endCmd.ExecuteNonQuery();
                        endCmd.Dispose();
                    }
                    catch (Exception err)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + err.Message + "StackTrace ::: " + err.StackTrace, LogActionStatus.Error, LogActionType.C);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the rows for the given paths unless they carry the flag bit 67108864, inside one
        /// BEGIN/END transaction. It returns true only when the whole batch ran.
        /// </summary>
        public override bool DeleteNonOCRFiles(List<string> files)
        {
            bool began = false;
            bool success = false;

            try
            {
                SQLiteCommand beginCmd = new SQLiteCommand("BEGIN", m_dbConn);
                beginCmd.ExecuteNonQuery();
                beginCmd.Dispose();
                began = true;

                // The flag test is in SQL, so rows that have the bit survive in the table.
                SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = @hash AND ((flags & 67108864) <> 67108864);", s_sSnapshotTableName), this.m_dbConn);

                SQLiteParameter parm = command.CreateParameter();
                parm.ParameterName = "@hash";
                command.Parameters.Add(parm);

                foreach (string file in files)
                {
                    ulong hash = Platform.ComputeHashEx(file);
                    parm.Value = hash.ToString();
                    command.ExecuteNonQuery();
                    // The cache and snapshot-set entries are removed for every listed file,
                    // whether or not its row passed the flag test.
                    lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Remove(hash); }
                    lock (this.m_dicBackedUpSnapshotPrev) { if (this.m_dicBackedUpSnapshotPrev.Contains(hash)) { m_dicBackedUpSnapshotPrev.Remove(hash); } }
                }
                command.Dispose();

                SQLiteCommand endCmd = new SQLiteCommand("END", m_dbConn);
                endCmd.ExecuteNonQuery();
                endCmd.Dispose();

                success = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed deleting non OCR files", ex);

                if (began)
                {
                    try
                    {
                        SQLiteCommand endCmd = new SQLiteCommand("END", m_dbConn);
                        endCmd.ExecuteNonQuery();
                        endCmd.Dispose();
                    }
                    catch (Exception err)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + err.Message + "StackTrace ::: " + err.StackTrace, LogActionStatus.Error, LogActionType.C);
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// For each folder, deletes rows for .jpg, .jpeg, .pdf, .tif and .tiff files anywhere
        /// beneath it unless they carry the flag bit 67108864. Each statement runs on its own
        /// without a shared transaction, and the caches are not touched.
        /// </summary>
        public override bool DeleteNonOCRDirectories(List<string> directories)
        {
            bool success = false;

            try
            {
                foreach (string dir in directories)
                {
                    // The trailing backslash stops "C:\scans" from also matching a sibling such as
                    // "C:\scans2".
                    string bsDir = PathHelper.AddBS(dir);

                    // Example: "C:\scans\" builds the pattern "C:\scans\%.pdf", which matches
                    // "C:\scans\sub\a.PDF" because '%' spans folders and LIKE ignores ASCII case.
                    SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} where (ItemPath like @dir || '%.jpg' OR ItemPath like @dir || '%.jpeg' OR ItemPath like @dir || '%.pdf' OR ItemPath like @dir || '%.tif' OR ItemPath like @dir || '%.tiff') AND ((flags & 67108864) <> 67108864);", s_sSnapshotTableName), this.m_dbConn);
                    command.Parameters.AddWithValue("@dir", bsDir);
                    command.ExecuteNonQuery();
                    command.Dispose();
                }
                success = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed deleting non OCR files", ex);
            }

            return success;
        }

        /// <summary>
        /// Deletes rows and cache entries for the given paths inside one BEGIN/END transaction,
        /// with the same error handling as RemoveMultiItemsHashIds; failures are only logged.
        /// </summary>
        public override void RemoveMultiItems(List<string> Paths)
        {
            bool began = false;
            try
            {
                SQLiteCommand beginCmd = new SQLiteCommand("BEGIN", m_dbConn);
                beginCmd.ExecuteNonQuery();
                beginCmd.Dispose();
                began = true;

                SQLiteCommand command = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = @hash", s_sSnapshotTableName), this.m_dbConn);

                SQLiteParameter parm = command.CreateParameter();
                parm.ParameterName = "@hash";
                command.Parameters.Add(parm);

                foreach (string sPath in Paths)
                {
                    // Paths are hashed the same way as in AddItem, so they must be spelled
                    // identically to match.
                    ulong hash = Platform.ComputeHashEx(sPath);
                    parm.Value = hash.ToString();
                    command.ExecuteNonQuery();
                    lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Remove(hash); }
                    lock (this.m_dicBackedUpSnapshotPrev) { if (this.m_dicBackedUpSnapshotPrev.Contains(hash)) { m_dicBackedUpSnapshotPrev.Remove(hash); } }
                }
                command.Dispose();

                SQLiteCommand endCmd = new SQLiteCommand("END", m_dbConn);
                endCmd.ExecuteNonQuery();
                endCmd.Dispose();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, LogActionStatus.Error, LogActionType.C);

                if (began)
                {
                    try
                    {
                        SQLiteCommand endCmd = new SQLiteCommand("END", m_dbConn);
                        endCmd.ExecuteNonQuery();
                        endCmd.Dispose();
                    }
                    catch (Exception err)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to end transaction: " + err.Message + "StackTrace ::: " + err.StackTrace, LogActionStatus.Error, LogActionType.C);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the row for one cached path when the file is gone or bRemove is true, and
        /// returns a DeletedFile built from the cached record. It returns null when the path is not
        /// cached, when the file still exists without bRemove, or on an error.
        /// </summary>
        public override DeletedFile HandleDeletedItems(string sPath, bool bRemove)
        {
            DeletedFile deletedFile = new DeletedFile();
            ulong hash = Platform.ComputeHashEx(sPath);
            VersioningInfo skippedFile = new VersioningInfo();

            if (m_dicCachedDBRecords.TryGetValue(hash, out skippedFile))
            {
                try
                {
                    // The | evaluates both sides, which here gives the same result as ||.
                    if (!ZlpIOHelper.FileExists(sPath) | bRemove)
                    {
                        SQLiteCommand deleteCommand = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE hash = \"{1}\"", s_sSnapshotTableName, hash), this.m_dbConn);
                        deleteCommand.ExecuteNonQuery();

                        // As in HandleDeletedItems, the reported hash comes from the
                        // network-normalized path.
                        deletedFile.sPathHash = Platform.ComputeHashEx(FixNetworkPathPath(sPath)).ToString();
                        deletedFile.sFilePath = hash.ToString();
                        deletedFile.lFileCost = 0;
                        deletedFile.lCompressedSize = skippedFile.m_llSize;
                        deletedFile.lUnCompressedSize = skippedFile.m_llSize;
                        deletedFile.lModificationDate = skippedFile.m_ModDate.ToFileTimeUtc();
                        // This overwrites the hash text written to sFilePath above, so the result
                        // carries the real path.
                        deletedFile.sFilePath = sPath;
                        deletedFile.lFileFLags = skippedFile.m_flags;

                        lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Remove(hash); }
                        lock (this.m_dicBackedUpSnapshotPrev) { if (this.m_dicBackedUpSnapshotPrev.Contains(hash)) { m_dicBackedUpSnapshotPrev.Remove(hash); } }

                        return deletedFile;
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, LogActionStatus.Error, LogActionType.C);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds DeletedFile entries for every stored row under a folder, reading the table only;
        /// no rows or cache entries are removed. It returns null on failure.
        /// </summary>
        public override List<DeletedFile> HandleDeletedFolderItemsList(string path, bool remove)
        {
            List<DeletedFile> ret = new List<DeletedFile>();
            SQLiteDataReader sqlReader = null;
            SQLiteCommand commandRead = null;

            try
            {
                commandRead =
                       new SQLiteCommand(
                          string.Format("SELECT * FROM  {0} WHERE ItemPath like @path",
                                        s_sSnapshotTableName), this.m_dbConn);
                // Adding a backslash before the wildcard limits matches to items inside the
                // folder.
                commandRead.Parameters.AddWithValue("@path", PathHelper.AddBS(path) + "%");
                sqlReader = commandRead.ExecuteReader();

                DeletedFile deletedVer = null;
                while (sqlReader.Read())
                {
                    deletedVer = new DeletedFile();
                    long modDate = 0;

                    // Unlike the other deletion methods, the hash here is the stored table key,
                    // not a hash of the normalized path.
                    deletedVer.sPathHash = sqlReader.GetString(sqlReader.GetOrdinal("hash"));
                    deletedVer.sFilePath = sqlReader.GetString(sqlReader.GetOrdinal("ItemPath"));
                    deletedVer.lFileCost = 0;
                    deletedVer.lCompressedSize = sqlReader.GetInt64(sqlReader.GetOrdinal("size"));
                    deletedVer.lUnCompressedSize = deletedVer.lCompressedSize;
                    // A moddate that does not parse leaves the modification date at 0 instead of
                    // throwing.
                    long.TryParse(sqlReader.GetString(sqlReader.GetOrdinal("moddate")), out modDate);
                    deletedVer.lModificationDate = modDate;
                    deletedVer.lFileFLags = (ulong)sqlReader.GetInt64(sqlReader.GetOrdinal("flags"));

                    ret.Add(deletedVer);
                }

                return ret;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed at HandleDeletedFolderItemsList ", ex);
                return null;
            }
            finally
            {
                if (sqlReader != null) sqlReader.Close();
                if (commandRead != null) commandRead.Dispose();
            }
        }

        /// <summary>
        /// For a folder whose own hash is cached, deletes the rows of everything beneath it when
        /// the folder is gone or bRemove is set, and reports the folder's cached record. It returns
        /// null in the same cases as HandleDeletedItems(string, bool).
        /// </summary>
        public override DeletedFile HandleDeletedFolderItems(string sPath, bool bRemove)
        {
            DeletedFile deletedFile = new DeletedFile();
            ulong hash = Platform.ComputeHashEx(sPath);
            VersioningInfo skippedFile = new VersioningInfo();

            if (m_dicCachedDBRecords.TryGetValue(hash, out skippedFile))
            {
                try
                {
                    if (!ZlpIOHelper.FileExists(sPath) | bRemove)
                    {
                        // The pattern "path\%" matches only descendants, so the folder's own row
                        // is not deleted by this statement.
                        SQLiteCommand deleteCommand = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE ItemPath like @path", s_sSnapshotTableName), this.m_dbConn);
                        deleteCommand.Parameters.AddWithValue("@path", PathHelper.AddBS(sPath) + "%");
                        deleteCommand.ExecuteNonQuery();

                        deletedFile.sPathHash = Platform.ComputeHashEx(FixNetworkPathPath(sPath)).ToString();
                        deletedFile.sFilePath = hash.ToString();
                        deletedFile.lFileCost = 0;
                        deletedFile.lCompressedSize = skippedFile.m_llSize;
                        deletedFile.lUnCompressedSize = skippedFile.m_llSize;
                        deletedFile.lModificationDate = skippedFile.m_ModDate.ToFileTimeUtc();
                        deletedFile.sFilePath = sPath;
                        deletedFile.lFileFLags = skippedFile.m_flags;

                        // Only the folder's own hash is removed from the cache and the snapshot
                        // set.
                        lock (this.m_dicCachedDBRecords) { m_dicCachedDBRecords.Remove(hash); }
                        lock (this.m_dicBackedUpSnapshotPrev) { if (this.m_dicBackedUpSnapshotPrev.Contains(hash)) { m_dicBackedUpSnapshotPrev.Remove(hash); } }

                        return deletedFile;
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- HandleDeletedFolderItems Exception ::: " + ex.Message + "StackTrace ::: " + ex.StackTrace, LogActionStatus.Error, LogActionType.C);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a path into a slash-separated form before hashing. "\\host\share\a.txt" becomes
        /// "NETWORK/host/share/a.txt", and "C:\dir\f.txt" becomes "C/dir/f.txt" once backslashes
        /// become slashes and the colon is removed.
        /// </summary>
        private string FixNetworkPathPath(string path)
        {
            return path.Replace(@"\\", "NETWORK/").Replace(@"//", "NETWORK/").Replace(@"\", "/").Replace(@":", "");
        }

        /// <summary>
        /// Returns true when a path is not under manual watch or when enough time has passed since
        /// its last backup stamp. The interval comes from the special-rules table for its
        /// extension. Without a rule, forced block-level extensions use the configured number of
        /// minutes and every other extension uses 24 hours.
        /// </summary>
        public override bool bBackupManuallyWatchedFile(ZlpFileInfo oFileInfo)
        {
            if (DicManuallyWatchedFiles.ContainsKey(oFileInfo.FullName.ToLower()))
            {
                bool extensionTest = false; // the interval counts hours (also for network copy)

                BackupInterval interval;
                if (!DicSpecialRulesExetinsions.TryGetValue(oFileInfo.Extension, out interval))
                {
                    if (Settings.GetInstance().GetForcedBlockLevelExts().Contains(oFileInfo.Extension))
                    {
                        interval.enumIntervalDesc = IntervalDescription.Minutes;
                        interval.nInterval = Settings.GetInstance()._Configurations.BlockLevelInterval; 
                    }
                    else
                    {
                        interval.enumIntervalDesc = IntervalDescription.Hours;
                        interval.nInterval = 24;
                    }
                }

                // Any unit other than Minutes is measured in hours against nInterval.
                if (interval.enumIntervalDesc != IntervalDescription.Minutes)
                {
                    extensionTest = true;
                }

                // MinValue marks a file registered by IsBackupNeeded that has not been backed up
                // yet, so it passes at once.
                if (DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()] == DateTime.MinValue)
                {
                    return true;
                }

                // Example: a 24-hour interval with the last stamp 30 hours ago gives 30 >= 24, so
                // the file passes; at 10 hours it is held back. With a 15-minute interval, 20
                // minutes passes.
                if (((extensionTest)
                            ? ((DateTime.Now - DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()]).TotalHours)
                            : ((DateTime.Now - DicManuallyWatchedFiles[oFileInfo.FullName.ToLower()]).TotalMinutes)) >= interval.nInterval)
                {
                    return true;
                }
                return false;
            }
            // Files that are not under manual watch are never delayed.
            return true;
        }

        /// <summary>
        /// Returns true when the stored engine version equals compEngVer; a read error also gives
        /// false.
        /// </summary>
        public override bool IsNewCompressionEngineVersion(CompEngEnum compEngVer)
        {
            try
            {
                SQLiteCommand compEngCmd = new SQLiteCommand(string.Format("Select Version from {0}", CompressionEngineTableName), m_dbConn);
                int dbVersion = -1;
                SQLiteDataReader sqliteReader = compEngCmd.ExecuteReader();

                while (sqliteReader.Read())
                {
                    // The last row read wins; with no rows dbVersion stays -1 and can only match
                    // an enum value of -1.
                    dbVersion = sqliteReader.GetInt32(0);
                }
                return ((int)compEngVer) == dbVersion;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed checking compression engine version number.", ex);
            }

            return false; 
        }

        /// <summary>
        /// Creates the one-row version table if needed, then replaces its contents with compEngVer,
        /// or with -1 when updateWithLatestVersion is false. It returns true only when the insert
        /// changed at least one row.
        /// </summary>
        public override bool CreateCompressionEngineVersionTable(CompEngEnum compEngVer, bool updateWithLatestVersion)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Creating new comp table");
                SQLiteCommand compEngCmd = new SQLiteCommand(string.Format("CREATE TABLE IF NOT EXISTS {0} (Version INTEGER PRIMARY KEY)", CompressionEngineTableName), m_dbConn);

                var result = compEngCmd.ExecuteNonQuery();
                if (result >= 0)
                {
                    //Delete all data in table and add compression engine
                    compEngCmd = new SQLiteCommand(string.Format("DELETE FROM {0}; Insert or replace into {0} values (@Version);", CompressionEngineTableName), m_dbConn);
                    // Storing -1 makes IsNewCompressionEngineVersion report false for any real
                    // engine value.
                    compEngCmd.Parameters.AddWithValue("@Version", updateWithLatestVersion ? (int)compEngVer : -1);

                    result = compEngCmd.ExecuteNonQuery();

                    // The count covers both statements in the batch, so a successful insert makes
                    // it at least 1; the thrown exception is caught below and turns into false.
                    if (result <= 0)
                    {
                        throw new Exception("Failed inserting compression engine version. SQLite error: " + result);
                    }

                    return true;
                }
                    
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed inserting compression engine version number");
            }

            return false; 
        }

        /// <summary>
        /// Unless the edition setting is 1, deletes the signature file of every stored .pst item
        /// and then removes those rows and cache entries. It returns true on success or when the
        /// edition skips the cleanup, and false after any error.
        /// </summary>
        public override bool DeleteCorruptPSTFiles()
        {
            SQLiteDataReader sqliteReader = null;
            try
            {
                int iOnlineProductCode = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:EditionMode", Settings.SettingsType.MACHINE));
                if (iOnlineProductCode == 1)
                {
                    // we do not need to clean up if the product is ONLINE
                    return true;
                }

                // LIKE ignores ASCII case, so ".PST" paths match too.
                SQLiteCommand compEngCmd = new SQLiteCommand(string.Format("Select * from {0} where ItemPath LIKE '%.pst'", s_sSnapshotTableName), m_dbConn);
                sqliteReader = compEngCmd.ExecuteReader();
                List<ulong> idsToDelete = new List<ulong>();

                while (sqliteReader.Read())
                {
                    // get file path
                    string sPath = sqliteReader.GetString(sqliteReader.GetOrdinal("ItemPath"));
                    ulong itemHash = Convert.ToUInt64(sqliteReader.GetString(sqliteReader.GetOrdinal("hash")));

                    try
                    {
                        // delete signature file
                        string sigFile = RSyncManager.GetSignatureFilePath(sPath);
                        CoreStaticMembers.ologger.LogToFile("Checking file: " + sigFile);

                        if (ZlpIOHelper.FileExists(sigFile))
                        {
                            int logOperation = 0;
                            // Up to 5 delete attempts with a 500 ms pause after each, so one
                            // stubborn file can cost about 2.5 seconds before the loop gives up.
                            do
                            {
                                ZlpIOHelper.DeleteFile(sigFile);
                                System.Threading.Thread.Sleep(500);
                                logOperation++;
                            } while (ZlpIOHelper.FileExists(sigFile) && logOperation < 5);
                        }

                        CoreStaticMembers.ologger.LogToFile("Done checking file: " + sigFile + " Success: " + (!ZlpIOHelper.FileExists(sigFile)).ToString());
                    }
                    catch (Exception ex)
                    {
                        // Rethrowing sends control to the outer catch, so one failure aborts the
                        // whole pass before any row is removed.
                        throw ex;
                    }

                    idsToDelete.Add(itemHash);
                }

                // The reader is closed before RemoveMultiItemsHashIds runs deletes on the same
                // connection.
                sqliteReader.Close();
                if (idsToDelete.Count > 0)
                {
                    RemoveMultiItemsHashIds(idsToDelete);
                }

                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed deleting PST file entries from DB.", ex);
            }
            finally
            {
                if (sqliteReader != null) sqliteReader.Close();
            }

            return false;
        }

        /// <summary>
        /// Deletes rows matching the given exact paths from the snapshot table of another database
        /// file, using a connection of its own. The caches of any instance are not touched, and
        /// only SQLite errors are caught.
        /// </summary>
        public static void MigrateCS(string DBFile, List<string> files)
        {
            SQLiteConnectionStringBuilder connectionString = new SQLiteConnectionStringBuilder();
            connectionString.Add("Data Source", DBFile);
            SQLiteConnection dbConnection = null;
            try
            {
                dbConnection = new SQLiteConnection(connectionString.ConnectionString);

                StringBuilder sb = new StringBuilder();
                foreach (string path in files)
                {
                    // Each path is quoted with single quotes doubled. For example, a'b and c give
                    // "'a''b', 'c'" once the trailing comma and space are trimmed.
                    sb = sb.Append("'" + path.Replace("'", "''") + "', ");
                }
                string pathsString = sb.ToString().TrimEnd(new char[] { ',', ' ' });

                dbConnection.Open();

                using (SQLiteCommand sCommand = new SQLiteCommand(string.Format("DELETE FROM {0} where ItemPath in ({1});", s_sSnapshotTableName, pathsString), dbConnection))
                {
                    sCommand.ExecuteNonQuery();
                }

            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- DBVersioningManager Exception ::: " + ex.Message, LogActionStatus.Error, LogActionType.C);
            }
            finally
            {
                // Closes the private connection whether or not the delete succeeded.
                if (dbConnection != null) dbConnection.Close();
            }
        }
    }
}
