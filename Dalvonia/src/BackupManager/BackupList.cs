/*
 * Tracks the files still waiting for backup, split between a capped in-memory window and a pending
 * database file on disk. Adds, renames and removals update the two dictionaries and the hash list
 * under a lock on the instance, then mirror the change into the database under a static lock;
 * where both locks are held, the instance lock is taken first. Callers walk the window in
 * ascending index order with FetchFirst/FetchNext, or read one slot with GetAt. When removals
 * shrink the window to the reload threshold while the hash list still counts more entries, a
 * background thread clears the window and refills it from the database. Terminate raises an abort
 * flag that makes the per-item database helpers and the search return early until RecreateDB
 * deletes the file, clears the flag and creates a fresh database.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Dalvonia.CommonTypes;

using ZetaLongPaths;

using LanreNor;

using GenieLog;
using System.Configuration;
using System.IO;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Three collections describe the same pending set. The index map gives the walk order and each
    /// entry's reason, the path map holds the BackupItem objects, and the hash list counts
    /// everything known, including entries that are only in the database. Every mutating method
    /// keeps them in step while holding lock(this).
    /// </summary>
    public class BackupList
    {
        /// <summary>
        /// Maps a sequence index to the lower-cased path and its pending reason. FetchFirst,
        /// FetchNext and AddEntry sort a copy of the keys on each call, so gaps left by removals
        /// are allowed.
        /// </summary>
        private Dictionary<int, FileIndexInfo> m_dicIndexToItemPath;
        /// <summary>
        /// Keyed by lower-cased path. A value may be null; each reader turns a null into a new
        /// NotProcessed BackupItem the first time it is read, choosing directory or file info by
        /// what exists on disk.
        /// </summary>
        private Dictionary<string, BackupItem> m_dicItemPathToInfo;
        /// <summary>
        /// Hashes of every pending path, whether or not it is loaded into the two dictionaries.
        /// Adds are guarded by Contains, so each hash appears once and the single Remove calls in
        /// the removal methods drop it fully; GetCount reports its size.
        /// </summary>
        private List<ulong> m_quickReferenceSet;

        /// <summary>
        /// Read only by the constructor to presize the collections, and the constructor body runs
        /// before any object initializer, so changing it after construction has no effect.
        /// </summary>
        public int InitialCapacity = 10000;
      
        #region Public Members
        public static ViewMode SelectedMode;
        /// <summary>
        /// Hashes of long paths. They are filled from AddLongPath and from database reads, and
        /// cleared whenever the list is reloaded or the database is rebuilt.
        /// </summary>
        public List<ulong> LongPathFilesHashes;

        /// <summary>
        /// Upper bound on entries kept in memory; entries past it go only to the database and the
        /// hash list. The MaxBackuplistEntriesSize app setting overrides it in the constructor.
        /// </summary>
        public int nMaxEntriesSize = 100000;
        
        /// <summary>
        /// Reload threshold: once the index map holds this many entries or fewer, and the hash list
        /// holds more than the index map, CheckLoadFilesInMemory refills the window from disk.
        /// </summary>
        public int nMinSizeToLoad = 10000;

        #endregion

        #region Private Members
        /// <summary>
        /// Cursor for FetchNext. It holds the index of the next entry to return, and FetchFirst
        /// sets it to the smallest index.
        /// </summary>
        private int m_nCurrentIndex;

        public bool bBackupListLimitReached = false;
        private string _pendingDBPath = "";
        /// <summary>
        /// Static, so every BackupList instance serializes its database work on this one object.
        /// </summary>
        private static object DBLock = new object();
        /// <summary>
        /// Created lazily by whichever database method first finds it null, and set back to null by
        /// Terminate and RecreateDB.
        /// </summary>
        private PendingDBManager _dbManager;
        private const string pendingDBname = "pending.db";
        /// <summary>
        /// Manual-reset flag checked with WaitOne(0), which never blocks. Once Terminate sets it,
        /// the database helpers return false or an empty result until RecreateDB resets it.
        /// </summary>
        private ManualResetEvent _abortDBOperations = new ManualResetEvent(false);
        /// <summary>
        /// Starts signaled. vBulkRemove resets it for the length of a bulk removal, so AddEntry and
        /// AddLongPath wait at their entry until the batch is done.
        /// </summary>
        public readonly ManualResetEvent eventWaitForBulkProcessing = new ManualResetEvent(true);
        #endregion
        #region Construction & Destruction

        /// <summary>
        /// Only builds empty collections and the database path; no database manager exists until
        /// LoadFromDisk or one of the database helpers needs one.
        /// </summary>
        public BackupList()
        {
            if (ConfigurationManager.AppSettings["MaxBackuplistEntriesSize"] != null)
            {
                // Convert.ToInt32 throws FormatException for non-numeric text, so a malformed
                // setting makes construction fail.
                nMaxEntriesSize = Convert.ToInt32(ConfigurationManager.AppSettings["MaxBackuplistEntriesSize"].ToString());
            }
            
            m_dicIndexToItemPath = new Dictionary<int, FileIndexInfo>(InitialCapacity);
            m_dicItemPathToInfo = new Dictionary<string, BackupItem>(InitialCapacity);

            m_quickReferenceSet = new List<ulong>(InitialCapacity);

            m_nCurrentIndex = 0;
            LongPathFilesHashes = new List<ulong>();
            Settings settings = Settings.GetInstance();
            // The pending database is the fixed file name inside the configured data folder, and
            // every database method in this class uses this one path.
            _pendingDBPath = ZlpPathHelper.Combine(settings._DalvoniaPaths.DataFolderPath, pendingDBname);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the abort flag first, so database calls made after this point bail out even when no
        /// manager was ever created. The flag stays set until RecreateDB clears it.
        /// </summary>
        public void Terminate()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Terminating Pending DB connection");
                _abortDBOperations.Set();
                if (_dbManager == null)
                    return;
                _dbManager._bTerminated = true;
                _dbManager.Abort();
                // Only the null assignment is done under DBLock. A concurrent database helper
                // therefore either finishes with the old manager or sees null and creates a new
                // one.
                lock (DBLock)
                    _dbManager = null;
                CoreStaticMembers.ologger.LogToFile("Pending DB connection terminated");
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed terminating pending db instance", e);
            }
        }

        /// <summary>
        /// Always returns true without writing anything. The database is already kept current one
        /// item at a time by AddItemToDB and RemoveItemFromDB.
        /// </summary>
        public bool DumpToDisk(bool startNew = false)
        {
            return true;
        }

        /// <summary>
        /// Returns at once after starting the loader thread. The thread's first step is lock(this),
        /// so when a caller already holds that lock, as CheckLoadFilesInMemory does, the reload
        /// runs only after the caller releases it.
        /// </summary>
        public bool LoadFromDisk(int limit = -1)
        {
            System.Threading.Thread threadLoad =
                new Thread(() =>
                {
                    LoadListThread(limit);
                });
            threadLoad.Start();
            return true;
        }

        /// <summary>
        /// Handler for the database manager's long-path read event. It records the path's hash
        /// once, and any exception is logged so it cannot stop the read.
        /// </summary>
        public void OnReadLongPathEvent(string longPath)
        {
            lock (this)
            {
                try
                {
                    ulong lngPathHash = Platform.ComputeHashEx(longPath);
                    if (!LongPathFilesHashes.Contains(lngPathHash))
                        LongPathFilesHashes.Add(lngPathHash);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Exception at event \"OnReadLongPathEvent\": ", e);
                }
            }
        }

        /// <summary>
        /// Handler for each pending row the database manager reads. The row's own index becomes the
        /// key in the index map, and a path already present is not added twice.
        /// </summary>
        public void OnReadEvent(string path, int index, PendingReason reason)
        {
            lock (this)
            {
                try
                {
                    string strPath = path.ToLower();
                    // The cap is checked against the index map, so once nMaxEntriesSize rows are
                    // loaded, later rows only reach the hash list below.
                    if (m_dicIndexToItemPath.Count < nMaxEntriesSize)  // means the list is not full i.e should fetch all the items
                    {
                        FileIndexInfo fileNode = new FileIndexInfo();
                        fileNode.lowPath = strPath;
                        fileNode.reason = reason;

                        if (!m_dicItemPathToInfo.ContainsKey(strPath))
                        {
                            m_dicIndexToItemPath[index] = fileNode;
                            // The entry is stored with the caller's path casing, while the key is
                            // lower-cased; directory or file info is picked by what exists on disk
                            // right now.
                            m_dicItemPathToInfo[strPath] = new BackupItem(ZlpIOHelper.DirectoryExists(path) ? new ZlpDirectoryInfo(path) : new ZlpFileInfo(path), BackupItemStatus.NotProcessed);
                        }
                    }

                    // The hash is recorded even past the cap, which is how GetCount and
                    // CheckLoadFilesInMemory learn that the database holds more than the window.
                    ulong fileHash = Platform.ComputeHashEx(path);
                    if (!m_quickReferenceSet.Contains(fileHash))
                        m_quickReferenceSet.Add(fileHash);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Background body of LoadFromDisk. It empties the window, opens the database (rebuilding
        /// it if verification fails), and refills the window and the long-path hashes from it.
        /// </summary>
        void LoadListThread(int limit = -1)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            // Instance lock then DBLock, the same order the removal paths use when they reach
            // RemoveItemFromDB, so the two orders cannot deadlock against each other.
            lock (this)
            {
                lock (DBLock)
                {
                    // The hash list is not cleared here; OnReadEvent adds only hashes that are
                    // missing, so hashes for entries already known survive the reload.
                    m_dicIndexToItemPath.Clear();
                    m_dicItemPathToInfo.Clear();
                    LongPathFilesHashes.Clear();
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    // A database that fails verification is discarded. The manager is aborted and
                    // the file deleted, then a fresh manager is created on the same path.
                    if (_dbManager.VerifyDB() == false)
                    {
                        _dbManager.Abort();
                        _dbManager = null;
                        int maxCount = 0;
                        // maxCount++ < 10 allows ten delete attempts with no pause between them.
                        // Failures are only logged, so the loop can end with the file still
                        // present.
                        while (ZlpIOHelper.FileExists(_pendingDBPath) && maxCount++ < 10)
                        {
                            try
                            {
                                ZlpIOHelper.DeleteFile(_pendingDBPath);
                            }
                            catch (Exception de)
                            {
                                CoreStaticMembers.ologger.LogException("failed deleting pending DB", de);
                            }
                        }
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }

                    // Removing a handler built from the same method and target before adding it
                    // keeps exactly one subscription, even when this runs on every reload against
                    // a reused manager.
                    _dbManager.ReadEvent -= new PendingDBManager.ReadDelegate(OnReadEvent);
                    _dbManager.ReadEvent += new PendingDBManager.ReadDelegate(OnReadEvent);

                    _dbManager.ReadLongPathEvent -= new PendingDBManager.ReadLongPathDelegate(OnReadLongPathEvent);
                    _dbManager.ReadLongPathEvent += new PendingDBManager.ReadLongPathDelegate(OnReadLongPathEvent);
                    DateTime start = DateTime.Now;
                    // The out arguments replace both dictionaries with the ones the manager fills
                    // while reading. On failure the window is emptied and the database rebuilt
                    // from nothing.
                    if (!_dbManager.ReadFileInfo(limit, out m_dicIndexToItemPath, out m_dicItemPathToInfo, this))
                    {
                        m_dicIndexToItemPath.Clear();
                        m_dicItemPathToInfo.Clear();
                        RecreateDB();
                    }

                    // A failed long-path read also rebuilds the database, which wipes the pending
                    // entries just loaded as well.
                    if (!_dbManager.ReadLongPathFileInfo(this))
                    {
                        LongPathFilesHashes.Clear();
                        RecreateDB();
                    }

                    CoreStaticMembers.ologger.LogToFile("Time elapsed reading pending DB: " + (DateTime.Now - start).TotalSeconds);
                }
            }
        }

        /// <summary>
        /// Throws nothing: every failure is logged, so a caller cannot tell whether the new
        /// database was created.
        /// </summary>
        public void RecreateDB()
        {
            lock (DBLock)
            {
                try
                {
                    // DeleteDumpData calls Terminate, which sets the abort flag, so the Reset on
                    // the next line is what lets database calls work again.
                    DeleteDumpData();
                    _abortDBOperations.Reset();
                    _dbManager = null;
                    _dbManager = new PendingDBManager(_pendingDBPath);
                    _dbManager.CreateDB();
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed recreating pending DB", e);
                }
            }
        }

        /// <summary>
        /// Empties the in-memory maps and the long-path hashes and deletes the database file. The
        /// hash list and the cursor are left as they are.
        /// </summary>
        public void DeleteDumpData()
        {
            lock (DBLock)
            {
                // Terminate takes DBLock again; Monitor locks are re-entrant, so taking it inside
                // this lock does not block.
                if (_dbManager != null)
                    Terminate();
                int nExceptionCount = 0;
                try
                {
                    m_dicIndexToItemPath.Clear();
                    m_dicItemPathToInfo.Clear();
                    LongPathFilesHashes.Clear();
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("failed at clearing pending and skipped list", e);
                }

                // Retries only after a failed delete, sleeping one second each time. It gives up
                // after five failures, or as soon as the file no longer exists.
                do
                {
                    try
                    {
                        ZlpIOHelper.DeleteFile(_pendingDBPath);
                    }
                    catch (Exception de)
                    {
                        CoreStaticMembers.ologger.LogException("failed deleting pending DB", de);
                        Thread.Sleep(1000);
                        nExceptionCount++;
                    }
                }
                while ((ZlpIOHelper.FileExists(_pendingDBPath)) && (nExceptionCount < 5));
            }
        }

        /// <summary>
        /// Moves a pending entry from the old path to the new one in every structure and in the
        /// database. It returns true unless an exception is thrown, even when the old path was not
        /// found anywhere.
        /// </summary>
        public bool UpateEntryPath(string sNewFilePath, string sOldFilePath, PendingReason reason, bool isRename = false)
        {
            lock (this)
            {
                try
                {
                    // The keys are copied before the loop because the loop removes and re-adds
                    // keys, and a dictionary cannot be changed while its key collection is being
                    // enumerated.
                    int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                    Array.Sort(intArray);
                    bool updated = false;
                    for (int i = 0; i < intArray.Length; i++)
                    {
                        if (m_dicIndexToItemPath[intArray[i]].lowPath == sOldFilePath.ToLower())
                        {
                            m_dicIndexToItemPath.Remove(intArray[i]);
                            FileIndexInfo fileNode = new FileIndexInfo();
                            fileNode.lowPath = sNewFilePath.ToLower();
                            fileNode.reason = reason;
                            // The new path keeps the old index, so the entry's place in fetch
                            // order is preserved.
                            m_dicIndexToItemPath.Add(intArray[i], fileNode);
                            RemoveItemFromDB(sOldFilePath);
                            AddItemToDB(sNewFilePath, reason);
                            updated = true;
                        }
                    }
                    // When the old path is not in the window but the database still holds it, only
                    // the database rows are swapped. This check is skipped when the window is
                    // empty.
                    if (!updated && m_dicIndexToItemPath.Count > 0 && IsItemPendingInDB(sOldFilePath))
                    {
                        RemoveItemFromDB(sOldFilePath);
                        AddItemToDB(sNewFilePath, reason);
                    }
                    // The new hash is added only when the old one was known, so renaming an
                    // untracked path does not make it pending.
                    ulong oldPathHash = Platform.ComputeHashEx(sOldFilePath);
                    if (m_quickReferenceSet.Contains(oldPathHash))
                    {
                        m_quickReferenceSet.Remove(oldPathHash);
                        ulong newPathHash = Platform.ComputeHashEx(sNewFilePath);
                        if (!m_quickReferenceSet.Contains(newPathHash))
                            m_quickReferenceSet.Add(newPathHash);
                    }
                    // The path map is moved only if the old path was loaded. The new BackupItem is
                    // rebuilt from the physical path with status NotProcessed, discarding any
                    // status the old item had.
                    if (m_dicItemPathToInfo.ContainsKey(sOldFilePath.ToLower()))
                    {
                        m_dicItemPathToInfo.Remove(sOldFilePath.ToLower());
                        if (ZlpIOHelper.DirectoryExists(sNewFilePath))
                            m_dicItemPathToInfo.Add(sNewFilePath.ToLower(), new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(sNewFilePath)),
                                BackupItemStatus.NotProcessed));
                        else
                            m_dicItemPathToInfo.Add(sNewFilePath.ToLower(), new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(sNewFilePath)),
                                BackupItemStatus.NotProcessed));
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Inserts one pending row and returns false only when aborted or on an exception. A failed
        /// insert rebuilds the database, which also empties the in-memory maps and leaves this item
        /// out of it.
        /// </summary>
        private bool AddItemToDB(string path, PendingReason reason)
        {
            try
            {
                // The long-path prefix is stripped before storage, so rows hold the plain form of
                // the path.
                path = PathHelper.TrimLongPathSymbol(path);
                lock (DBLock)
                {
                    // WaitOne(0) only tests the flag; after Terminate this returns without
                    // touching the database.
                    if (_abortDBOperations.WaitOne(0))
                        return false;
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }
                    // A missing file is recreated before the insert, so adds keep working after
                    // the file has been deleted outside this class.
                    if (!ZlpIOHelper.FileExists(_pendingDBPath))
                        _dbManager.CreateDB();
                    if (!_dbManager.InsertFile(path, reason))
                        RecreateDB();
                }
            }
            catch (Exception)
            {
                RecreateDB();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false for any failure, abort, or missing database file, so false means either
        /// not pending or unknown.
        /// </summary>
        private bool IsItemPendingInDB(string path)
        {
            try
            {            
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                        return false;
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }
                    // No database file means nothing is pending, and unlike AddItemToDB this
                    // method does not create the file.
                    if (!ZlpIOHelper.FileExists(_pendingDBPath))
                        return false;
                    return _dbManager.IsFilePending(path);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when there is no database file, since there is nothing to remove. A failed
        /// delete or an exception rebuilds the whole database.
        /// </summary>
        private bool RemoveItemFromDB(string path)
        {
            try
            {
                path = PathHelper.TrimLongPathSymbol(path);
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                        return false;
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }
                    if (!ZlpIOHelper.FileExists(_pendingDBPath))
                        return true;
                    if (!_dbManager.DeleteFile(path))
                        RecreateDB();
                }
            }
            catch (Exception)
            {
                RecreateDB();
                return false;
            }
            return true;
        }

        /// <summary>
        /// deletedFiles is set to an empty list first, so callers get a list even when the method
        /// returns early or throws.
        /// </summary>
        private bool GetDirectoryReferences(string path, out List<string> deletedFiles)
        {
            deletedFiles = new List<string>();
            try
            {
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                        return false;
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }
                    if (!ZlpIOHelper.FileExists(_pendingDBPath))
                        return true;
                    // The manager fills the output with the database's entries under this
                    // directory path; nothing is removed here.
                    _dbManager.GetDirectoryReferences(path, out deletedFiles);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records a long path's hash and queues it in the database with reason LongPath. The path
        /// is not added to the in-memory window.
        /// </summary>
        public bool AddLongPath(string longPath)
        {
            // Blocks while vBulkRemove is running and before taking the instance lock, so a
            // waiting add does not hold up the removals.
            eventWaitForBulkProcessing.WaitOne();
            lock (this)
            {
                try
                {
                    ulong lngPathHash = Platform.ComputeHashEx(longPath) ;
                    if (!LongPathFilesHashes.Contains(lngPathHash))
                        LongPathFilesHashes.Add(lngPathHash);

                    AddItemToDB(longPath, PendingReason.LongPath);

                    return true;

                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---AddLongPath Exc: " + e.Message, e);
                    // On failure the row is taken back out of the database, and the return value
                    // reports false.
                    RemoveLongPathFromDB(longPath);
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds or refreshes a pending entry and mirrors it into the database. It returns true for
        /// every path that reaches the end without an exception, including entries past the cap and
        /// duplicates.
        /// </summary>
        public bool AddEntry(IZlpFileSystemInfo fsi, bool bForceNotProcessed = false, PendingReason reason = PendingReason.NotBackedUp)
        {
            bool fAdd = false;
            // Waits for any bulk removal to finish before locking, as AddLongPath does.
            eventWaitForBulkProcessing.WaitOne();
            lock (this)
            {                
                string strPath = fsi.FullName.ToLower();                
                try
                {
                    // The hash is recorded before any other step, so a path counts toward GetCount
                    // even if it goes only to the database.
                    ulong fileHash = Platform.ComputeHashEx(fsi.FullName);
                    if (!m_quickReferenceSet.Contains(fileHash))
                        m_quickReferenceSet.Add(fileHash);

                    // we should consider the case when we need to add the item to the list
                    // we need to consider two cases to do that :
                    // 1- AddEntry is invoked after FetchFirst and FetchNext.
                    //      - In this case we just need to set the state of the item to 
                    //          BackupItemStatus.NotProcessed        
                    // 2- AddEntry is invoked after GetAt
                    //      - In this case we don't have anything to fetch
                    //          so we need to add the item to our lists

                    if (!m_dicItemPathToInfo.ContainsKey(strPath))
                    {
                        // The cap here is checked against the path map, while OnReadEvent checks
                        // the index map; both maps normally grow together.
                        if (m_dicItemPathToInfo.Count < nMaxEntriesSize)
                        {
                            // case 2
                            //unprocessed item is added to the list (store in memory OR disk)
                            int nLastIndex = 0;

                            if (m_dicIndexToItemPath.Keys.Count > 0)
                            {
                                int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                                m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                                Array.Sort(intArray);
                                // The new index is one past the largest existing key, not the
                                // count. Keys {3, 5, 7} give index 8, and an empty map gives 0,
                                // which keeps new entries last in fetch order even with gaps.
                                nLastIndex = intArray[intArray.GetUpperBound(0)] + 1;
                            }

                            FileIndexInfo fileNode = new FileIndexInfo();
                            fileNode.lowPath = strPath;
                            fileNode.reason = reason;
                            m_dicIndexToItemPath.Add(nLastIndex, fileNode);
                            m_dicItemPathToInfo.Add(strPath, new BackupItem(fsi, BackupItemStatus.NotProcessed));
                            fAdd = true;
                        }
                        else
                        {
                            // Over the cap the entry is not put in memory; setting fAdd still
                            // sends it to the database below, and CheckLoadFilesInMemory later
                            // brings it in.
                            fAdd = true;
                        }
                    }
                    else
                    {
                        // For a known path, the stored item's info is used when one exists,
                        // otherwise fresh info is built from the path to compare against.
                        bool isDir = ZlpIOHelper.DirectoryExists(strPath);
                        var fsi2 = isDir
                                ? (m_dicItemPathToInfo[strPath] != null ? m_dicItemPathToInfo[strPath].fsiFile : new ZlpDirectoryInfo(strPath))
                                : (m_dicItemPathToInfo[strPath] != null ? m_dicItemPathToInfo[strPath].fsiFile : new ZlpFileInfo(strPath));

                        var dt1 = fsi.LastWriteTime;
                        var dt2 = fsi2.LastWriteTime;
                        // Size is compared only for files; directories use 0 on both sides, so for
                        // them only the write time decides.
                        var sz1 = isDir ? 0 : ((ZlpFileInfo)fsi).Length;
                        var sz2 = isDir ? 0 : ((ZlpFileInfo)fsi2).Length;
                        // Same write time and size means the same content, so only the status and
                        // the reason are refreshed; otherwise the entry is left as stored and only
                        // logged.
                        if (dt1 == dt2 && sz1 == sz2)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupList---Skipping AddEntry : Try to Add Same File Added to BackUpList " + strPath, GenieLog.LogActionStatus.Successful, LogActionType.Both);
                            // bForceNotProcessed puts an already processed item back to
                            // NotProcessed, or fills a null slot with a new NotProcessed item.
                            if (bForceNotProcessed)
                            {
                                if (m_dicItemPathToInfo[strPath] == null)
                                {
                                    if (isDir)
                                        m_dicItemPathToInfo[strPath] = new BackupItem(
                                            new ZlpDirectoryInfo(
                                                PathHelper.GetWindowsPhysicalPath(strPath)),
                                            BackupItemStatus.NotProcessed);
                                    else
                                        m_dicItemPathToInfo[strPath] = new BackupItem(
                                          new ZlpFileInfo(
                                              PathHelper.GetWindowsPhysicalPath(strPath)),
                                          BackupItemStatus.NotProcessed);
                                }
                                else
                                    m_dicItemPathToInfo[strPath].enumFileStatus = BackupItemStatus.NotProcessed;
                            }

                            // Every index slot holding this path gets a new node carrying the
                            // caller's reason; the index itself is unchanged.
                            int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                            m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                            Array.Sort(intArray);

                            string strPathlower = strPath.ToLower();
                            for (int i = 0; i < intArray.Length; i++)
                            {
                                if (String.Compare(m_dicIndexToItemPath[intArray[i]].lowPath, strPathlower, true) == 0)
                                {
                                    FileIndexInfo fileNode = new FileIndexInfo();
                                    fileNode.lowPath = strPath;
                                    fileNode.reason = reason;
                                    m_dicIndexToItemPath[intArray[i]] = fileNode;
                                }
                            }
                        }
                        else
                        {
                            // different size or modified date
                            CoreStaticMembers.ologger.LogToFile("BackupList---AddEntry : Try to Add Same File with Different MDate or Size  to BackUpList " + strPath, GenieLog.LogActionStatus.Successful, LogActionType.Both);
                        }
                        fAdd = true;
                    }                                       
                }
                catch (Exception e)
                {
                    // Any failure removes the path from memory and the database and returns false
                    // before the database insert below is reached.
                    CoreStaticMembers.ologger.LogException("BackupList---AddEntry Exc: " + e.Message, e);
                    try
                    {
                        RemoveEntry(fsi);
                    }
                    catch { }
                    return false;
                }
                // The database insert happens while still holding the instance lock, taking DBLock
                // second.
                if (fAdd)
                {
                    AddItemToDB(fsi.FullName, reason);
                }
            }

            if (fAdd)
                return true;
            return false;
        }

        /// <summary>
        /// In case of directory deletion lets get all the items in that directory
        /// </summary>
        /// <param name="sDirectoryPath"></param>
        /// <returns></returns>
        public void RemoveDirectoryListing(string sDirectoryPath, ref List<string> DeletedFiles)
        {
            // Only queries the database. The ref list is replaced with the directory's pending
            // entries, the in-memory maps are left unchanged, and exceptions leave whatever list
            // was assigned.
            lock (this)
            {
                try
                {
                    GetDirectoryReferences(sDirectoryPath, out DeletedFiles);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Deletes the long path's database row and may trigger a reload. LongPathFilesHashes keeps
        /// the hash.
        /// </summary>
        public void RemoveLongPathFromDB(string longpath)
        {
            lock (this)
            {
                this.RemoveFromDB(longpath);
            }
        }

        /// <summary>
        /// Removes the entry from memory and the database, including its long-path hash.
        /// </summary>
        public void RemoveEntry(IZlpFileSystemInfo fsi)
        {
            lock (this)
            {
                this.vRemoveFromList(fsi);
            }
        }
        /// <summary>
        /// Same as RemoveEntry, except that LongPathFilesHashes is left unchanged.
        /// </summary>
        public void RemoveEntryEx(string path)
        {
            lock (this)
            {
                this.vRemoveFromListEx(path);
            }
        }

        /// <summary>
        /// The instance lock is taken once per path rather than for the whole batch; the reset
        /// event is what keeps AddEntry and AddLongPath out until every path is removed.
        /// </summary>
        public void vBulkRemove(List<string> lstFilesPaths)
        {
            CoreStaticMembers.ologger.LogToFile("BackupList :::  vBulkRemove.... BEGIN REMOVE FILES ", LogActionStatus.Successful, LogActionType.Both);
            // The event is set again only if no removal throws; vRemoveFromList catches its own
            // exceptions, so in practice it is always set again.
            eventWaitForBulkProcessing.Reset();
            foreach (string fsi in lstFilesPaths)
            {
                this.vRemoveFromList(fsi);
            }
            eventWaitForBulkProcessing.Set();
            CoreStaticMembers.ologger.LogToFile("BackupList :::  vBulkRemove .... END REMOVE FILES ", LogActionStatus.Successful, LogActionType.Both);
        }

        /// <summary>
        /// After the database delete, the reload check runs because the window may now be at or
        /// below the threshold.
        /// </summary>
        private void RemoveFromDB(string longPath)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN Remove for the file with long path from DB : " + longPath, LogActionStatus.Successful, LogActionType.Info);

                    RemoveItemFromDB(longPath);

                    this.CheckLoadFilesInMemory();
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---RemoveEntry Exc: " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// Every index slot whose path matches ignoring case is removed, then the path entry and
        /// both hashes. The database removal and reload check in finally run even when the
        /// in-memory removal throws.
        /// </summary>
        private void vRemoveFromList(string fullName)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN RemoveEntry for the file : " + fullName, LogActionStatus.Successful, LogActionType.Info);

                    // The sorted key copy lets the loop remove from the index map while it walks
                    // it.
                    int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                    Array.Sort(intArray);

                    string strPathlower = fullName.ToLower();
                    for (int i = 0; i < intArray.Length; i++)
                    {
                        if (String.Compare(m_dicIndexToItemPath[intArray[i]].lowPath, strPathlower, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            m_dicIndexToItemPath.Remove(intArray[i]);
                        }
                    }                    
                    m_dicItemPathToInfo.Remove(fullName.ToLower());
                    // The hash is computed from the path as given, matching how the add paths hash
                    // it.
                    m_quickReferenceSet.Remove(Platform.ComputeHashEx(fullName));
                    LongPathFilesHashes.Remove(Platform.ComputeHashEx(fullName));
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---RemoveEntry Exc: " + e.Message, e);
                }
                finally
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- END RemoveEntry for the file : " + fullName, LogActionStatus.Successful, LogActionType.Info);
                    try
                    {
                        this.RemoveItemFromDB(fullName);

                        CheckLoadFilesInMemory();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Same steps as the string overload, with the path taken from fsi.FullName.
        /// </summary>
        private void vRemoveFromList(IZlpFileSystemInfo fsi)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN RemoveEntry for the file : " + fsi.FullName, LogActionStatus.Successful, LogActionType.Info);
                    
                    int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                    Array.Sort(intArray);

                    string strPathlower = fsi.FullName.ToLower();
                    for (int i = 0; i < intArray.Length; i++)
                    {
                        if (String.Compare(m_dicIndexToItemPath[intArray[i]].lowPath, strPathlower, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            m_dicIndexToItemPath.Remove(intArray[i]);
                        }
                    }                    
                    m_dicItemPathToInfo.Remove(fsi.FullName.ToLower());
                    m_quickReferenceSet.Remove(Platform.ComputeHashEx(fsi.FullName));
                    LongPathFilesHashes.Remove(Platform.ComputeHashEx(fsi.FullName));
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---RemoveEntry Exc: " + e.Message, e);
                }
                finally
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- END RemoveEntry for the file : " + fsi.FullName, LogActionStatus.Successful, LogActionType.Info);
                    try
                    {
                        this.RemoveItemFromDB(fsi.FullName);

                        CheckLoadFilesInMemory();
                    } 
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Same as vRemoveFromList(string) but leaves LongPathFilesHashes untouched, so a removed
        /// long path still has its hash recorded.
        /// </summary>
        private void vRemoveFromListEx(string filePath)
        {
            lock (this)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- BEGIN RemoveEntry for the file : " + filePath, LogActionStatus.Successful, LogActionType.Info);

                    int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                    m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                    Array.Sort(intArray);

                    string strPathlower = filePath.ToLower();
                    for (int i = 0; i < intArray.Length; i++)
                    {
                        if (String.Compare(m_dicIndexToItemPath[intArray[i]].lowPath, strPathlower, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            m_dicIndexToItemPath.Remove(intArray[i]);
                        }
                    }
                    m_dicItemPathToInfo.Remove(filePath.ToLower());
                    m_quickReferenceSet.Remove(Platform.ComputeHashEx(filePath));                    
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("BackupList---RemoveEntry Exc: " + e.Message, e);
                }
                finally
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList--- END RemoveEntry for the file : " + filePath, LogActionStatus.Successful, LogActionType.Info);
                    try
                    {
                        this.RemoveItemFromDB(filePath);

                        CheckLoadFilesInMemory();
                    }
                    catch (Exception) { }
                }
            }
        }
        /// <summary>
        /// Starts a background reload when the window is small and the hash list shows more entries
        /// than are in memory. Every fetch and removal calls it, so the window refills as it
        /// drains.
        /// </summary>
        void CheckLoadFilesInMemory()
        {
            lock (this)
            {
                if ((m_dicIndexToItemPath.Count <= nMinSizeToLoad) && (m_quickReferenceSet.Count > m_dicIndexToItemPath.Count))
                {
                    // The load limit is the room left under the cap. With nMaxEntriesSize 100000
                    // and 4000 entries in memory, up to 96000 rows are requested; Math.Abs keeps
                    // the limit non-negative if the cap was lowered below the current count.
                    int itemsToLoad = Math.Abs(nMaxEntriesSize - m_dicIndexToItemPath.Count);
                    // The reload is asynchronous and clears the window first, so a fetch that
                    // triggered it still reads the current window. The next fetch may see a
                    // different, reloaded set.
                    this.LoadFromDisk(itemsToLoad);
                }
            }
        }

        /// <summary>
        /// Only the status of each existing item changes, so the dictionary is not modified during
        /// the foreach. Null slots stay null and are created as NotProcessed when read.
        /// </summary>
        public void vUpdateListToNotProcessedState()
        {
            lock (this)
            {                
                try
                {                    
                    foreach (KeyValuePair<string, BackupItem> item in m_dicItemPathToInfo)
                    {
                        if (item.Value != null)
                            item.Value.enumFileStatus = BackupItemStatus.NotProcessed;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---vUpdateListToNotProcessedState Exc: " + e.Message, LogActionStatus.Successful, LogActionType.Info);
                }
            }
        }

        /// <summary>
        /// Counts every known pending path, including ones held only in the database, so it can be
        /// larger than the in-memory window.
        /// </summary>
        public int GetCount()
        {
            return m_quickReferenceSet.Count;
        }

        /// <summary>
        /// Returns the lowest-index entry whatever its status and sets the cursor to that index
        /// without moving past it. reason stays NotBackedUp when the window is empty or an error
        /// occurs.
        /// </summary>
        public BackupItem FetchFirstWithReason(out PendingReason reason)
        {
            lock (this)
            {
                reason = PendingReason.NotBackedUp;
                try
                {
                    CheckLoadFilesInMemory();

                    if (m_dicItemPathToInfo.Count == 0)
                        return null;

                    int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];

                    if (intArray.Length == 0)
                        return null;

                    m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                    Array.Sort(intArray);
                    // GetLowerBound(0) of a normal array is 0, so this picks the smallest key
                    // after sorting.
                    m_nCurrentIndex = intArray[intArray.GetLowerBound(0)];
                    string strfilepath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
                    reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;
                    // A null slot is replaced with a new item from the physical path, so later
                    // calls return the same object.
                    if (m_dicItemPathToInfo[strfilepath] == null)
                    {
                        if (ZlpIOHelper.DirectoryExists(strfilepath))
                            m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                        else
                            m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                    }
                    return m_dicItemPathToInfo[strfilepath];

                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchFirst Exc: " + e.Message, LogActionStatus.Successful, LogActionType.Info);
                    return null;
                }
            }
        }

        /// <summary>
        /// Same positioning as FetchFirstWithReason, but null is returned when the first item is
        /// not NotProcessed, as well as when the window is empty.
        /// </summary>
        public BackupItem FetchFirst()
        {
            lock (this)
            {
                try
                {
                    CheckLoadFilesInMemory();

                    if (m_dicItemPathToInfo.Count == 0)
                        return null;

                    int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];

                    if (intArray.Length == 0)
                        return null;

                    m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                    Array.Sort(intArray);
                    m_nCurrentIndex = intArray[intArray.GetLowerBound(0)];
                    string strfilepath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
                    if (m_dicItemPathToInfo[strfilepath] == null)
                    {
                        if (ZlpIOHelper.DirectoryExists(strfilepath))
                            m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                        else
                            m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                    }
                    return m_dicItemPathToInfo[strfilepath].enumFileStatus == BackupItemStatus.NotProcessed ? m_dicItemPathToInfo[strfilepath] : null;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchFirst Exc: " + e.Message, LogActionStatus.Successful, LogActionType.Info);
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the item at the cursor and moves the cursor one past it. When the cursor's slot
        /// was removed, it jumps to the next larger index instead, so gaps are skipped.
        /// </summary>
        public BackupItem FetchNextWithReason(out PendingReason reason)
        {
            lock (this)
            {
                reason = PendingReason.NotBackedUp;
                try
                {
                    CheckLoadFilesInMemory();

                    if (m_dicIndexToItemPath.Keys.Count > 0)
                    {
                        int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                        Array.Sort(intArray);
                        // The end test compares one less than the cursor with the largest key. For
                        // keys {0, 1, 2}, after returning 2 the cursor is 3 and 2 >= 2 holds, so
                        // the cursor goes back to 0 and null marks the end of a pass.
                        if ((m_nCurrentIndex - 1) >= intArray[intArray.GetUpperBound(0)])
                        {                            
                            m_nCurrentIndex = intArray[intArray.GetLowerBound(0)];                            
                            return null;
                        }
                            
                    }

                    // Returning the slot under the cursor and then incrementing walks consecutive
                    // indexes without sorting again.
                    if (m_dicIndexToItemPath.ContainsKey(m_nCurrentIndex))
                    {
                        string strfilepath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
                        if (m_dicItemPathToInfo[strfilepath] == null)
                        {
                            if (ZlpIOHelper.DirectoryExists(strfilepath))
                                m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                            else
                                m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                        }
                        reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;
                        m_nCurrentIndex++;
                        return m_dicItemPathToInfo[strfilepath];
                    }
                    else
                    {
                        // Gap case: with keys {0, 4, 9} and cursor 1, the first larger key is 4,
                        // which is returned, and the cursor becomes 5. When no key is larger, null
                        // is returned and the cursor is left where it was.
                        int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                        Array.Sort(intArray);

                        for (int i = 0; i < intArray.Length; i++)
                        {
                            if (m_nCurrentIndex < intArray[i])
                            {
                                m_nCurrentIndex = intArray[i];
                                string strfilepath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
                                if (m_dicItemPathToInfo[strfilepath] == null)
                                {
                                    if (ZlpIOHelper.DirectoryExists(strfilepath))
                                        m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                                    else
                                        m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                                }
                                reason = m_dicIndexToItemPath[m_nCurrentIndex].reason;
                                m_nCurrentIndex++;
                                return m_dicItemPathToInfo[strfilepath];
                            }
                        }
                        return null;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchNext Exc: " + e.Message, LogActionStatus.Successful, LogActionType.Info);
                    return null;
                }
            }
        }

        /// <summary>
        /// Same walk as FetchNextWithReason without the reason output. Unlike FetchFirst it returns
        /// items of any status.
        /// </summary>
        public BackupItem FetchNext()
        {
            lock (this)
            {
                try
                {
                    CheckLoadFilesInMemory();

                    if (m_dicIndexToItemPath.Keys.Count > 0)
                    {
                        int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                        Array.Sort(intArray);
                        if ((m_nCurrentIndex - 1) >= intArray[intArray.GetUpperBound(0)])
                        {                            
                            m_nCurrentIndex = intArray[intArray.GetLowerBound(0)];                            
                            return null;
                        }
                    }

                    if (m_dicIndexToItemPath.ContainsKey(m_nCurrentIndex))
                    {
                        string strfilepath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
                        m_nCurrentIndex++;
                        if (m_dicItemPathToInfo[strfilepath] == null)
                        {
                            if (ZlpIOHelper.DirectoryExists(strfilepath))
                                m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                            else
                                m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                        }

                        return m_dicItemPathToInfo[strfilepath];
                    }
                    else
                    {
                        int[] intArray = new int[m_dicIndexToItemPath.Keys.Count];
                        m_dicIndexToItemPath.Keys.CopyTo(intArray, 0);
                        Array.Sort(intArray);

                        for (int i = 0; i < intArray.Length; i++)
                        {
                            if (m_nCurrentIndex < intArray[i])
                            {
                                m_nCurrentIndex = intArray[i];
                                string strfilepath = m_dicIndexToItemPath[m_nCurrentIndex].lowPath;
                                m_nCurrentIndex++;
                                if (m_dicItemPathToInfo[strfilepath] == null)
                                {
                                    if (ZlpIOHelper.DirectoryExists(strfilepath))
                                        m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                                    else
                                        m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                                }
                                return m_dicItemPathToInfo[strfilepath];
                            }
                        }
                        return null;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---FetchNext Exc: " + e.Message, LogActionStatus.Successful, LogActionType.Info);
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads the slot at index n without moving the cursor. It returns null for a missing index
        /// or for an item not in NotProcessed status, and reason is set only when the slot exists.
        /// </summary>
        public BackupItem GetAt(int n, out PendingReason reason)
        {
            lock (this)
            {
                reason = PendingReason.NotBackedUp;
                try
                {
                    if (!m_dicIndexToItemPath.ContainsKey(n))
                        return null;

                    CoreStaticMembers.ologger.LogToFile("Fetching item from BackupList at index: " + n);
                    CoreStaticMembers.ologger.LogToFile("m_dicItemPathToInfo count: " + m_dicItemPathToInfo.Count);
                    CoreStaticMembers.ologger.LogToFile("m_dicIndexToItemPath count: " + m_dicIndexToItemPath.Count);

                    // This nested lock on the same object is re-entrant and adds nothing beyond
                    // the outer lock.
                    lock (this)
                    {
                        string strfilepath = m_dicIndexToItemPath[n].lowPath;
                        if (m_dicItemPathToInfo[strfilepath] == null)
                        {
                            if (ZlpIOHelper.DirectoryExists(strfilepath))
                                m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                            else
                                m_dicItemPathToInfo[strfilepath] = new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(strfilepath)), BackupItemStatus.NotProcessed);
                        }
                        reason = m_dicIndexToItemPath[n].reason;
                        return m_dicItemPathToInfo[strfilepath].enumFileStatus == BackupItemStatus.NotProcessed ? m_dicItemPathToInfo[strfilepath] : null;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---GetAt Exc: " + e.Message, LogActionStatus.Successful, LogActionType.Info);
                    return null;
                }
            }
        }

        /// <summary>
        /// Pages through the database, not the in-memory window. Pass the previous lastMark as
        /// marker to continue; results are capped at limit rows, and any exception returns what was
        /// gathered so far.
        /// </summary>
        public List<PendingViewItem> SearchPendingEntries(string query, ViewMode viewMode, out long lastMark, out bool IsThereMore, int limit = 1000, long marker = 0)
        {
            List<PendingViewItem> res = new List<PendingViewItem>();
            lastMark = 0;
            IsThereMore = false;
            try
            {
                lock (DBLock)
                {
                    if (_abortDBOperations.WaitOne(0))
                        return res;
                    if (_dbManager == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new pending DB Manager instance");
                        _dbManager = new PendingDBManager(_pendingDBPath);
                    }
                    if (!ZlpIOHelper.FileExists(_pendingDBPath))
                        _dbManager.CreateDB();
                    _dbManager.SearchPendingEntries(query, viewMode, out res, out lastMark, limit, marker);
                    long maxHash = 0;
                    _dbManager.GetMaxHash(query, out maxHash);
                    // More pages exist when the largest hash for the query lies beyond the last
                    // one returned. For lastMark 500 and maxHash 900 this is true; a lastMark of 0
                    // or long.MinValue is treated as no page returned, so it gives false.
                    IsThereMore = maxHash > lastMark && lastMark != 0 && lastMark != long.MinValue;
                }
            }
            catch (Exception) { }
            return res;
        }

        /// <summary>
        /// Returns the item for a path, creating and registering it when unknown. A created item
        /// goes into the path map and the hash list but gets no index, so FetchNext never visits
        /// it.
        /// </summary>
        public BackupItem GetEntry(string sFilePath, bool allowNoEntry = false)
        {
            lock (this)
            {
                try
                {
                    BackupItem val = null;
                    // TryGetValue yields null both for a missing key and for a stored null, so
                    // allowNoEntry returns null in either case.
                    m_dicItemPathToInfo.TryGetValue(sFilePath.ToLower(), out val);
                    if (allowNoEntry && val == null)
                        return null;
                    if (val == null)
                    {
                        if (ZlpIOHelper.DirectoryExists(sFilePath))
                            m_dicItemPathToInfo[sFilePath.ToLower()] = new BackupItem(new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(sFilePath)), BackupItemStatus.NotProcessed);
                        else
                            m_dicItemPathToInfo[sFilePath.ToLower()] = new BackupItem(new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(sFilePath)), BackupItemStatus.NotProcessed);
                    }
                    // Registering the hash makes GetCount include paths that were only looked up
                    // through this method.
                    ulong fileHash = Platform.ComputeHashEx(sFilePath);
                    if (!m_quickReferenceSet.Contains(fileHash))
                        m_quickReferenceSet.Add(fileHash);

                    return m_dicItemPathToInfo[sFilePath.ToLower()];
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupList---GetEntry Exc: " + e.Message, LogActionStatus.Successful, LogActionType.Info);
                    return null;
                }
            }
        }

        /// <summary>
        /// The copy is taken under the lock, so callers can enumerate it while other threads change
        /// the list.
        /// </summary>
        public string[] lstGetCopyOfList()
        {
            string[] strArray;
            lock (this)
            {
                strArray = new string[m_dicItemPathToInfo.Keys.Count];
                int i = 0;
                foreach (KeyValuePair<string, BackupItem> entry in m_dicItemPathToInfo)
                {
                    // Slots still null are named by rebuilding file info from the physical path of
                    // the lower-cased key, so their names come back in lower case.
                    strArray[i] = entry.Value == null ? new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(entry.Key)).FullName : entry.Value.fsiFile.FullName;
                    i++;
                }
            }
            return strArray;
        }
        #endregion
    }
}
