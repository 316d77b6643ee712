/*
 * Keeps the state of one restore job and saves it to disk. It holds the restore list, delta list,
 * finished list and chunk-to-file references in memory, each guarded by its own lock object, plus
 * copy and delta work queues that callers fill and worker threads drain. For cold-storage
 * restores, job settings are written to and read back from an encrypted RestoreInfo.xml, and item
 * state is mirrored into CSRestore.db through CSDBManager, whose read callbacks refill the
 * dictionaries when a job resumes. Events from RestoreCopyManager and DBBackup pass through
 * private relays to this class's public events, and a finished chunk is cleared from the ready
 * table and marked finished before its event is raised. FilterDeltaList drops delta pairs that
 * cannot or need not be restored and then adjusts the byte totals used for progress, while a timer
 * turns the SQL restore percentage into byte progress.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using ZetaLongPaths;
using System.Management;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

using System.Xml;
using Databases;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.SQLBackupManager;
using Dalvonia.RestoreManager;
using LanreNor;
using GenieLog;

namespace Dalvonia
{
    /// <summary>
    /// One instance holds a whole restore session: the constructor binds the copy manager and the
    /// SQL restore object to this instance, passing itself to the copy manager, and every list,
    /// queue and total below belongs to that one session until ClearWorker empties the lists.
    /// </summary>
    public class RestoreWorkers
    {
        #region Worker Callback Events : provide event list for worker to callback restore client GUI

        // worker copy manager events
        public delegate void WorkerCopyProgressDelegate(ulong fileId, ulong totalSize, ulong TransferredSize);
        /// <summary>
        /// Carries the file id, its total size and the bytes moved so far, forwarded unchanged from
        /// RestoreCopyManager.eventCopyProgress.
        /// </summary>
        public event WorkerCopyProgressDelegate eventWorkerCopyProgress;// worker copy progress event

        /// <summary>
        /// Each private relay in this region forwards a copy-manager or SQL event to the matching
        /// public event of this class, invoking it directly.
        /// </summary>
        private void WorkerCopyProgress(ulong fileId, ulong totalSize, ulong TransferredSize)
        {
            eventWorkerCopyProgress(fileId, totalSize, TransferredSize);
        }

        /************************************************/

        public delegate void WorkerXDeltaCompleteDelegate(ulong SourcefileId, bool bSuccess, RestoreErrors code);
        /// <summary>
        /// Forwarded from the copy manager's xdelta completion with the source file id, the id
        /// under which the delta list stores the pair.
        /// </summary>
        public event WorkerXDeltaCompleteDelegate eventWorkerXDeltaComplete;// worker xdelta process complete event

        private void WorkerXDeltaComplete(ulong SourceFileId, bool bSuccess, RestoreErrors error)
        {
            eventWorkerXDeltaComplete(SourceFileId, bSuccess, error);
        }

        /************************************************/

        public delegate void WorkerCopyCompleteDelegate(ulong fileId, bool bSuccess, RestoreErrors err);
        /// <summary>
        /// Forwarded unchanged from RestoreCopyManager.eventCopyComplete; unlike the chunk path, no
        /// database bookkeeping happens before subscribers run.
        /// </summary>
        public event WorkerCopyCompleteDelegate eventWorkerCopyComplete;// worker copy process complete event

        private void WorkerCopyComplete(ulong fileId, bool bSuccess, RestoreErrors err)
        {
            eventWorkerCopyComplete(fileId, bSuccess, err);
        }

        /************************************************/

        public delegate void WorkerCopyChunkCompleteDelegate(ulong offsetId, bool bSuccess, RestoreErrors err);
        /// <summary>
        /// Raised only after WorkerCopyChunkComplete has updated the CS database and the chunk's
        /// in-memory state, so a subscriber reading the restore list sees the chunk as finished.
        /// </summary>
        public event WorkerCopyChunkCompleteDelegate eventWorkerCopyChunkComplete;// worker copy chunk complete event

        private void WorkerCopyChunkComplete(ulong offsetId, bool bSuccess, RestoreErrors err)
        {
            // after copying temp file to the actual place remove it entry
            // from database so if program crash it does not try it again
            RemoveReadyCSItemFromDB(offsetId);
            // Commits at once so the removal is on disk before the chunk is marked finished; if
            // the process stops between the two steps, the chunk is no longer listed as ready.
            // UpdateChunkInfo commits a second time after writing the chunk row.
            ForceCommitAllPendingTransactions(true);

            // update this chunks state/info and check if the whole file is read
            UpdateChunkInfo(offsetId, true);

            // The chunk is marked finished and its URL and temp location are cleared whatever
            // bSuccess says; the success flag and error code reach subscribers only through this
            // event.
            eventWorkerCopyChunkComplete(offsetId, bSuccess, err);
        }

        /************************************************/

        public delegate void WorkerDBRestoreCompleteDelegate(ulong fileID, bool bSuccess, string RestoreLocation);
        /// <summary>
        /// Reports one database file's SQL restore result with the location it was restored to,
        /// forwarded from DBBackup.DBRestoreEventCompleted.
        /// </summary>
        public event WorkerDBRestoreCompleteDelegate eventWorkerDBRestoreComplete;// worker db restore complete event
        private void WorkerDBRestoreComplete(ulong fileID, bool bSuccess, string RestoreLocation)
        {
            eventWorkerDBRestoreComplete(fileID, bSuccess, RestoreLocation);
        }

        /************************************************/

        public delegate void WorkerDBRestoreProgressDelegate(ulong TotalDBProgress, ulong FileSize, ulong FileId);
        /// <summary>
        /// Raised both by DBBackup's progress event through the relay and directly by
        /// OnProgressTimer, which passes cumulative restored bytes, the summed size of the files
        /// started so far and the current file id.
        /// </summary>
        public event WorkerDBRestoreProgressDelegate eventWorkerDBRestoreProgress;// worker restore progress event
        private void WorkerDBRestoreProgress(ulong TotalDBProgress, ulong FileSize, ulong FileId)
        {
            eventWorkerDBRestoreProgress(TotalDBProgress, FileSize, FileId);
        }

        /************************************************/

        public delegate void WorkerDBRestoreErrorDelegate(ulong SourcefileId, bool bSuccess, RestoreErrors code);
        /// <summary>
        /// Forwarded from DBBackup.DBRestoreEventError with its bSuccess argument passed through as
        /// DBBackup gives it.
        /// </summary>
        public event WorkerDBRestoreErrorDelegate eventWorkerDBRestoreError;// worker restore error event
        private void WorkerDBRestoreError(ulong SourceFileId, bool bSuccess, RestoreErrors error)
        {
            eventWorkerDBRestoreError(SourceFileId, bSuccess, error);
        }

        #endregion


        #region Public Members
        /// <summary>
        /// Read-only view of the private static cap of 2000 files; there is no setter and nothing
        /// in the class writes the field.
        /// </summary>
        public static int MAX_FILES_PER_DOWNLOAD
        {
            get
            {
                return _MAX_FILES_PER_DOWNLOAD_REQUEST;
            }
        }
        private static int _MAX_FILES_PER_DOWNLOAD_REQUEST = 2000;
        /// <summary>
        /// Static, so every RestoreWorkers instance locks on the same object:
        /// LoadCSReastoreInfoFromXml holds it while reading RestoreInfo.xml and
        /// CreateCSRestoreJobXml while writing it, so the two never overlap across instances.
        /// </summary>
        public static object _csjobxmlLock = new object();
        /// <summary>
        /// Static switch read by OnProgressTimer; while it is false a timer tick does nothing but
        /// restart the timer. All instances share it.
        /// </summary>
        public static bool bIsDBRstrOperationInProgress = false;
        /// <summary>
        /// Bytes of the current database file already credited to TotalDB by OnProgressTimer; the
        /// next tick adds only the growth beyond this value. Static and shared across instances.
        /// </summary>
        public static double TotalPerFile = 0;

        /// <summary>
        /// Aliases share numeric values, so AccessDenied equals InvalidPath and the five
        /// no-download names all equal 3. VerifyFileDownload returns AccessDenied when the target
        /// already exists and needs no download, and NoNeedToDownload when it needs no download for
        /// other reasons.
        /// </summary>
        public enum DownloadVerificationError
        {
            Success = 0, NoError = Success, Ok = Success,
            AccessDenied = 1, InvalidPath = AccessDenied,
            ItemCorrupted = 2,
            NoNeedToDownload = 3, AlreadyValid = NoNeedToDownload, FileExistsAndChanged = NoNeedToDownload, FileIsNewer = NoNeedToDownload, HashExists = NoNeedToDownload,
            NotEnoughSpace = 4
        }

        /// <summary>
        /// Two values with aliases: BackupDate is 0 and ModificationDate is 1, so every alias
        /// compares equal to its base name.
        /// </summary>
        public enum DateRangeOptions
        {
            BackupDate, BackUpDate = BackupDate, LastBackupDate = BackupDate,
            ModificationDate, eModificationDate = ModificationDate, LastModificationDate = ModificationDate
        }

        /// <summary>
        /// Unit of work for the copy queue. Being a struct, it is copied into and out of the queue,
        /// so changing a field of a local CopyItem after enqueueing leaves the queued copy as it
        /// was, though RestoreItem still refers to the same object.
        /// </summary>
        public struct CopyItem
        {
            public RestoreFileInfoItem RestoreItem;
            public bool IsRanged;
            public ulong RangeOffsetId;
            public ulong RangeStart;
            public ulong RangeEnd;
            public string ChunkLocation;

            /// <summary>
            /// Gives RestoreItem an empty item rather than null and ChunkLocation an empty string,
            /// with IsRanged false and every range value zero.
            /// </summary>
            public CopyItem(bool bInit = false)
            {
                RestoreItem = new RestoreFileInfoItem(false);
                RangeOffsetId = 0;
                RangeStart = 0;
                RangeEnd = 0;
                IsRanged = false;
                ChunkLocation = string.Empty;
            }
        }

        /// <summary>
        /// Per-file entry for a SQL restore: where the file is, whether it is done, the RestoreType
        /// to use, and its FileSize, MurmerHash, FileID and BackupDate.
        /// </summary>
        public class RestoreSQLItemInfo
        {
            public string Path { get; set; }
            public bool Completed { get; set; }
            public SharedClass.RestorationType RestoreType { get; set; }
            public ulong FileSize { get; set; }
            public string MurmerHash { get; set; }
            public ulong FileID { get; set; }
            public DateTime BackupDate { get; set; }
        }

        public class RestoreItemInfo
        {
            public string Path { get; set; }
            public bool Folder { get; set; }
            public int Version { get; set; }
            public string AlternativeName { get; set; }
        }
        /// <summary>
        /// Groups one machine's file selections; the constructor starts with an empty list, flags 0
        /// and ColdJobID "-1".
        /// </summary>
        public class RestoreMachineItemInfo
        {
            public RestoreMachineItemInfo()
            {
                Items = new List<RestoreItemInfo>();
                MachineFlags = 0;
                ColdJobID = "-1";
            }
            public List<RestoreItemInfo> Items { get; set; }
            public Dalvonia.CommonTypes.MachineInfo.FlagsNumbers MachineFlags { get; set; }
            public string ColdJobID { get; set; }
        }
        /// <summary>
        /// SQL counterpart of RestoreMachineItemInfo with the same defaults.
        /// </summary>
        public class RestoreMachineSQLItemInfo
        {
            public RestoreMachineSQLItemInfo()
            {
                Items = new List<RestoreSQLItemInfo>();
                MachineFlags = 0;
                ColdJobID = "-1";
            }
            public List<RestoreSQLItemInfo> Items { get; set; }
            public Dalvonia.CommonTypes.MachineInfo.FlagsNumbers MachineFlags { get; set; }
            public string ColdJobID { get; set; }
        }
        /// <summary>
        /// An item that failed a pre-restore check, kept with its list key and the check result;
        /// defaults are key 0 and Success.
        /// </summary>
        public class NonRestorableItems
        {
            public NonRestorableItems()
            {
                ListKey = 0;
                PreRestoreErr = DownloadVerificationError.Success;
            }
            public ulong ListKey;
            public RestoreFileInfoItem Item;
            public DownloadVerificationError PreRestoreErr;
        }
        /// <summary>
        /// Pairs a block source item with its block item for delta rebuilding; the delta list
        /// stores it under the source id. Both items start as empty objects, so FilterDeltaList can
        /// read FilePath on either side even when one was never found.
        /// </summary>
        public class DeltaItem
        {
            private bool _bHasBlock;
            /// <summary>
            /// When false, FilterDeltaList skips the RSyncDelta comparison and treats the pair as a
            /// plain item whose delta entry is dropped.
            /// </summary>
            public bool HasBlockItem
            {
                get
                {
                    return _bHasBlock;
                }
                set
                {
                    _bHasBlock = value;
                }
            }
            public RestoreFileInfoItem BlockSourceItem = new RestoreFileInfoItem(false);
            public RestoreFileInfoItem BLockItem = new RestoreFileInfoItem(false);
            public bool bIsLinkedItemRestoredSuccessfully;// whether the block item was successfully downloaded or not
            public bool IsAnyItemFinished;// this is for ranged delta items that a part can be done successfully while another entirely fails. IF ALL FAIL: this will not be restored at all
        }
        /// <summary>
        /// Outcome of one restored item, stored in the finished list under ItemPathHash;
        /// DBLastReadyItemsCallback fills that field with the file id itself.
        /// </summary>
        public class FinishedItems
        {
            public FinishedItems()
            {

            }
            public ulong ItemPathHash;
            public string ItemPath;
            public bool IsSuccess;
            public RestoreErrors ErrorCode;
        }
        /// <summary>
        /// Holds a download URL, its destination, the file id and the size.
        /// </summary>
        public class DownloadFileInfo
        {
            public DownloadFileInfo() { }
            public string sURL;
            public string sDownloadDestination;
            public ulong fileID;
            public ulong size;
        }
        #endregion

        #region Public variables
        public RestoreOptions Options;
        public SQLRestoreOptions SQLOptions;
        /// <summary>
        /// List of database files under restore,
        /// key is the local files names i.e [c1] [database_backup] and so on
        /// value is all restoreinfo items for both full and diff files (if any)
        /// </summary>
        public Dictionary<string, List<TimelineSelection>> DicRestoreDBFiles = new Dictionary<string, List<TimelineSelection>>();

        /// <summary>
        /// File ids that the CS database lists as ready, resolved from chunk offsets where a
        /// reference exists; filled by DBLastReadyItemsCallback during ReadLastReadyItems, once per
        /// ready key, so a file with several ready chunks appears once per chunk. It has no lock of
        /// its own.
        /// </summary>
        public List<ulong> PendingCSReadyIDs = new List<ulong>();
        /// <summary>
        /// When false the job is a database restore: DBFileInfoCallback, FilterDeltaList and
        /// UpdateRestoreSize also maintain nTotalDBRestoreSize, and VerifyFileDownload skips its
        /// destination check.
        /// </summary>
        public bool IsFilesRestore = true;

        /// <summary>
        /// Byte totals for progress: nTotalCopySize sums flat sizes and nTotalDownloadSize
        /// compressed sizes as DBFileInfoCallback reads rows, then FilterDeltaList and
        /// UpdateRestoreSize lower or raise them per delta pair. They are unsigned, so in the
        /// default unchecked context subtracting past zero wraps around instead of throwing.
        /// </summary>
        public ulong nTotalCopySize;
        public ulong nTotalDownloadSize;
        public ulong nTotalDBRestoreSize;
        public ulong nCurrentBytesDownloaded;
        public ulong nCurrentBytesCopied;
        public bool bRestoreDeletedFiles;
        /// <summary>
        /// Turns on the CS database mirror: list-changing methods write rows only while this is
        /// true, and the finalizer and ClearWorker disconnect the database only then. It also lets
        /// items without a FilePath into the restore list.
        /// </summary>
        public bool bIsColdStorageRestore;
        public bool bIsGlacierVault;
        public bool IsRemoteRestore;
        public bool IsMobile;
        public bool IsGCloud;
        /// <summary>
        /// Cold-storage job ids by key, saved in RestoreInfo.xml as "key|value;" pairs and rebuilt
        /// from that text on load.
        /// </summary>
        public Dictionary<string, string> sColdStorageJobIDs;
        public bool IsCustomEncrypted;
        /// <summary>
        /// Saved in the EncPass node; when written, IsEncrypted is derived from whether this is
        /// non-empty, and when read it must be non-empty if IsEncrypted is "1".
        /// </summary>
        public string EncryptionPassword;
        /// <summary>
        /// OnProgressTimer polls its GetRestorePercentComplete with the server name given to
        /// InitializeProgressTimer.
        /// </summary>
        public DBBackup _SQLRestore;
        /// <summary>
        /// Static size and id of the database file under restore, read by OnProgressTimer to turn a
        /// percentage into bytes; shared by every instance.
        /// </summary>
        public static ulong FileSize;
        public static ulong FileID;

        /// <summary>
        /// Read from and written to the Server node; a missing or empty node on load leaves it as
        /// an empty string.
        /// </summary>
        public string TempServer { get; set; }
        public bool IsVersionRestore { get; set; }
        /// <summary>
        /// Set to -1 on load when no usable VersionNumber is found, and only written to the XML
        /// when IsVersionRestore is true.
        /// </summary>
        public int FileVersion { get; set; }
        public bool EnableDateRange { get; set; }
        public bool MultiThreadedDownload { get; set; }
        public string tvSourceMachineGUID { get; set; }
        public string tvRestoreToken { get; set; }

        /// <summary>
        /// Unless UseExplicitDates is set, the time part is dropped, so a start of 14:30 reads back
        /// as 00:00 of that day and the range covers the whole first day.
        /// </summary>
        public DateTime DateRangeStart
        {
            get
            {
                if (UseExplicitDates)
                    return _dateStart;
                return _dateStart.Date;
            }
            set
            {
                _dateStart = value;
            }
        }

        /// <summary>
        /// Unless UseExplicitDates is set, returns midnight at the start of the day after the
        /// stored end, so an end of 09:15 becomes 00:00 on the next day and the whole end day falls
        /// inside the range. DateTime.MaxValue is returned as is, since adding a day to it would
        /// overflow.
        /// </summary>
        public DateTime DateRangeEnd
        {
            get
            {
                if (_dateEnd == DateTime.MaxValue || UseExplicitDates)
                    return _dateEnd;

                DateTime endDate;
                // AddDays throws when the stored end is on the last day DateTime can hold without
                // being MaxValue itself; the catch then returns that day's midnight instead of the
                // next day's.
                try
                {
                    endDate = _dateEnd.Date;
                    endDate = endDate.AddDays(1);
                }
                catch (Exception)
                {
                    endDate = _dateEnd.Date;
                }
                return endDate;
            }
            set
            {
                _dateEnd = value;
            }
        }

        public bool UseExplicitDates { get; set; }
        public DateRangeOptions DateRangeOption { get; set; }
        #endregion

        #region Private variables
        /// <summary>
        /// _RestoreList maps file id to item, _DeltaList maps source id to its pair and
        /// _FinishedItems maps id to outcome; each has its own lock object below, which the
        /// accessor methods take.
        /// </summary>
        private Dictionary<ulong, RestoreFileInfoItem> _RestoreList;
        private Dictionary<ulong, DeltaItem> _DeltaList;
        private Dictionary<ulong, FinishedItems> _FinishedItems;
        /// <summary>
        /// Maps a chunk offset id to the file id that owns it; AddChunkReference keeps the first
        /// mapping added for an offset.
        /// </summary>
        private Dictionary<ulong, ulong> _ChunksReferenceList;
        private MachineInfo _machineInfo;
        private List<string> _StatusList;
        private DateTime _dateStart;
        private DateTime _dateEnd;
        private RestoreCopyManager _CopyManager;
        private object _RestoreListLock;
        private object _BlockLvelListLock;
        private object _FinishedItemsLock;
        private object _ProgressStatusLock;
        private object _DeltaListLock;
        private object _CopyQueueLock;
        private object _DeltaQueueLock;
        private object _ChunkReferenceLock;
        /// <summary>
        /// Manual-reset, so once AbortWorker sets it IsWorkerAborted stays true; nothing in the
        /// class resets it.
        /// </summary>
        private ManualResetEvent _eventAbort;
        /// <summary>
        /// Created by InitCSRestoreJob; while it is null every Insert, Remove and Read wrapper
        /// returns false without doing anything.
        /// </summary>
        private CSDBManager _csDBManager;
        private string _csDBPath;
        /// <summary>
        /// Set by InitCSRestoreJob after connecting; the Read wrappers require it, while the Insert
        /// and Remove wrappers only need _csDBManager to be non-null.
        /// </summary>
        private bool _bIsCSDBInitialized;
        private Queue<CopyItem> _CopyQueue;
        private Queue<DeltaItem> _DeltaQueue;
        private string _serverName;
        /// <summary>
        /// Cumulative bytes restored across database files, advanced by OnProgressTimer by each
        /// tick's Diff.
        /// </summary>
        private ulong TotalDB;
        /// <summary>
        /// Sum of FileSize over the files OnProgressTimer has seen; _lastSizedFileID keeps the same
        /// file from being added on every tick.
        /// </summary>
        private ulong TotalFilesSize;
        private ulong _lastSizedFileID;
        private double Diff;
        /// <summary>
        /// Time of the last CreateBackupDB progress report, used to limit reports to one per 500
        /// ms.
        /// </summary>
        private DateTime _LastProgress = DateTime.Now;
        /// <summary>
        /// DBFileInfoCallback sends at most one progress callback per 100 ms; starting at MinValue
        /// makes the first row report at once.
        /// </summary>
        private DateTime _lastSentProgressDate = DateTime.MinValue;
        private readonly TimeSpan _progressSpan = new TimeSpan(0, 0, 0, 0, 100);
        /// <summary>
        /// Shared verifier used by VerifyFileDownload; FilterDeltaList creates its own instances
        /// instead.
        /// </summary>
        private VerifyRestoreRequirements _verify = new VerifyRestoreRequirements();
        private System.Timers.Timer Progresstimer = new System.Timers.Timer();
        #endregion

        #region Constructors
        /// <summary>
        /// Every collection and lock object is created here and never reassigned, so the locks can
        /// be used from any thread right after construction. The handlers attached below are the
        /// private relays above, so copy and SQL events reach subscribers of this class.
        /// </summary>
        public RestoreWorkers()
        {
            Options = new RestoreOptions();
            SQLOptions = new SQLRestoreOptions();
            _RestoreList = new Dictionary<ulong, RestoreFileInfoItem>();
            _DeltaList = new Dictionary<ulong, DeltaItem>();
            _FinishedItems = new Dictionary<ulong, FinishedItems>();
            _ChunksReferenceList = new Dictionary<ulong, ulong>();
            sColdStorageJobIDs = new Dictionary<string, string>();
            _StatusList = new List<string>();

            _machineInfo = null;
            _RestoreListLock = new Object();
            _BlockLvelListLock = new Object();
            _FinishedItemsLock = new Object();
            _ProgressStatusLock = new Object();
            _CopyQueueLock = new Object();
            _DeltaQueueLock = new Object();
            _DeltaListLock = new Object();
            _ChunkReferenceLock = new Object();

            _CopyQueue = new Queue<CopyItem>();
            _DeltaQueue = new Queue<DeltaItem>();

            _eventAbort = new ManualResetEvent(false);

            _CopyManager = new RestoreCopyManager(this);// handling restore copy manager events
            _CopyManager.eventCopyComplete += WorkerCopyComplete;
            _CopyManager.eventCopyProgress += WorkerCopyProgress;
            _CopyManager.eventXDeltaComplete += WorkerXDeltaComplete;
            _CopyManager.eventCopyChunkComplete += WorkerCopyChunkComplete;

            _SQLRestore = new DBBackup(); //handling restore SQL Manager events
            _SQLRestore.DBRestoreEventCompleted += WorkerDBRestoreComplete;
            _SQLRestore.DBRestoreEventProgress += WorkerDBRestoreProgress;
            _SQLRestore.DBRestoreEventError += WorkerDBRestoreError;
        }

        /// <summary>
        /// Runs on the finalizer thread; only cold-storage restores hold a CS database connection
        /// to close, so other jobs return at once.
        /// </summary>
        ~RestoreWorkers()
        {
            if (!bIsColdStorageRestore)
                return;// nothing to do
            
            if (_csDBManager != null)
                _csDBManager.DisconnectDB();
        }
        #endregion


        #region DB Connections

        /// <summary>
        /// Writes each restore-list item that has a FilePath into the database at DBPath inside one
        /// transaction, creating the file first if needed, and reports percentages through
        /// DBProgressEvent. Any failure is logged and gives false; the finally block undoes, in
        /// reverse order, only the steps that the three flags show were reached.
        /// </summary>
        public bool CreateBackupDB()
        {
            Settings settings = Settings.GetInstance();
            settings.LoadFeaturesXML();
            MiniDBManager dbm = new MiniDBManager(settings._DalvoniaPaths.DBPath);
            bool bRet = true;
            bool bConnect = false;
            bool bBeginTrans = false;
            bool bInitInsert = false;
            try
            {
                // create restore db if not exist
                if (!ZlpIOHelper.FileExists(settings._DalvoniaPaths.DBPath))
                {
                    if(!dbm.CreateDB())
                        throw new Exception("Failed creating database at path: " + settings._DalvoniaPaths.DBPath);
                }

                if (!dbm.ConnectDB())
                {
                    throw new Exception("Failed initializing DB connection");
                }
                bConnect = true;

                if (!dbm.BeginTransaction())
                {
                    throw new Exception("Failed beginning transaction");
                }
                bBeginTrans = true;

                if (!dbm.InitInsert())
                {
                    throw new Exception("Failed initializing Insert command");
                }
                bInitInsert = true;

                int nProcessedFiles = 0;

                foreach (ulong key in _RestoreList.Keys)
                {
                    RestoreFileInfoItem item = GetItemInRestoreListByID(key);
                    if (item != null && !string.IsNullOrEmpty(item.FilePath))
                    {
                        MiniDBManager.DBItem Item;
                        // Rows are keyed by a hash of RestoreLocation, not of FilePath, so two
                        // items restored to the same place get the same key.
                        Item.Hash = Platform.ComputeHashEx(item.RestoreLocation).ToString();
                        Item.ModDate = item.ModDate;
                        Item.Size = item.FileSizeFlat;
                        Item.Path = item.RestoreLocation;
                        Item.Flags = (long)item.Flags;

                        if (!dbm.InsertInDB(Item))
                        {
                            throw new Exception("Failed inserting into DB: " + item.RestoreLocation);
                        }
                    }

                    // The counter also counts entries skipped for having no path, so the
                    // percentage tracks keys visited: 250 of 1,000 keys gives 25.0, sent only if
                    // 500 ms have passed since _LastProgress.
                    nProcessedFiles++;
                    // Process progress
                    TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, 500);
                    DateTime dateCurrentTime = DateTime.Now;
                    if (dateCurrentTime >= _LastProgress + timeSpan)
                    {
                        double dPercentage = (nProcessedFiles / (double)_RestoreList.Keys.Count) * 100.0;
                        // BeginInvoke runs the handlers on a pool thread so the insert loop does
                        // not wait for the GUI; DBProgressEvent needs a subscriber, since calling
                        // BeginInvoke on a null event throws and the catch turns that into false.
                        DBProgressEvent.BeginInvoke(dPercentage, null, null);
                        _LastProgress = dateCurrentTime;
                    }
                }

                // A final 100 is sent after the loop, even when the list was empty and no timed
                // report fired.
                DBProgressEvent.BeginInvoke(100, null, null); // Let GUI know that we are done
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while creating the restore DB", LogActionStatus.ERORR, LogActionType.FILE_CREATE);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.ERORR, LogActionType.FILE_CREATE);
                bRet = false;
            }
            finally
            {
                if (bInitInsert)
                    dbm.DeInitInsert();
                if (bBeginTrans)
                    dbm.EndTransaction();
                if (bConnect)
                    dbm.DisconnectDB();
            }

            return bRet;
        }

        public bool IsDBConnected
        {
            get
            {
                return _bIsCSDBInitialized;
            }
        }
        /// <summary>
        /// This is called upon db read file info, adds manifest items to list and count total sizes
        /// </summary>
        /// <param name="key"></param>
        /// <param name="item"></param>
        public delegate void DBFileInfoProgressDelegate(long Count);
        /// <summary>
        /// Called from DBFileInfoCallback with the running row count; it is invoked without a null
        /// check, so it needs a value before rows are read.
        /// </summary>
        public DBFileInfoProgressDelegate DBFileInfoProgressCbk = null;
        private long _nTotalFilesProcessed = 0;
        /// <summary>
        /// Runs once per row read by ReadFileInfoFromDB. The item is stored with bAddToCSDB false,
        /// so a row that came from the database is not written back. Sizes are added even when
        /// bSuccess is false: a row of 10,000 flat and 4,000 compressed bytes adds those amounts to
        /// nTotalCopySize and nTotalDownloadSize.
        /// </summary>
        private void DBFileInfoCallback(ulong key, RestoreFileInfoItem item, bool bSuccess)
        {
            if (bSuccess)
            {
                AddOrUpdateItemInRestoreList(key, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from restorefileinfo table");
                CoreStaticMembers.ologger.LogError("Source ID: " + key.ToString());
            }

            nTotalCopySize += item.FileSizeFlat;
            nTotalDownloadSize += item.FileSizeCompressed;
            if (!IsFilesRestore)
                nTotalDBRestoreSize += item.FileSizeFlat;

            _nTotalFilesProcessed++;

            // report back progress to main window
            if (DateTime.Now >= (_lastSentProgressDate + _progressSpan))
            {
                _lastSentProgressDate = DateTime.Now;
                DBFileInfoProgressCbk(_nTotalFilesProcessed);
            }
        }

        /// <summary>
        /// This is called upon reading a delta item, add it to its dictionary and later some delta verification will be done
        /// </summary>
        /// <param name="sourceKey"></param>
        /// <param name="deltaKey"></param>
        /// <param name="bHasBlock"></param>
        /// <param name="bSuccess"></param>
        private void DBDeltaInfoCallback(ulong sourceKey, ulong deltaKey, bool bHasBlock, bool isLinkedRestored, bool isAnyItemFinished, bool bSuccess)
        {
            // Both ids are looked up in the restore list, so file info must be loaded first; an id
            // that is not there yields an empty item, which FilterDeltaList later treats as a
            // missing source or block. The pair is stored without writing it back to the database.
            if (bSuccess)
            {
                RestoreFileInfoItem sourceItem = GetItemInRestoreListByID(sourceKey);
                RestoreFileInfoItem deltaItem = GetItemInRestoreListByID(deltaKey);
                DeltaItem dItem = new DeltaItem
                {
                    BlockSourceItem = sourceItem,
                    BLockItem = deltaItem,
                    HasBlockItem = bHasBlock,
                    bIsLinkedItemRestoredSuccessfully = isLinkedRestored,
                    IsAnyItemFinished = isAnyItemFinished
                };
                AddOrUpdateItemInDeltaList(sourceKey, dItem, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from deltaitems table");
                CoreStaticMembers.ologger.LogError("Source ID: " + sourceKey.ToString());
            }
        }

        /// <summary>
        /// This is called upon reading a finished item, add it to its dictionary
        /// </summary>
        /// <param name="item"></param>
        /// <param name="bSuccess"></param>
        private void DBFinishedItemsCallback(FinishedItems item, bool bSuccess)
        {
            // Stores the outcome under ItemPathHash without writing it back; for a duplicate key
            // the first outcome stays, because AddFileToFinishedList ignores the failed Add.
            if (bSuccess)
            {
                AddFileToFinishedList(item.ItemPathHash, item, false);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Failed to read coherent item from finisheditems table");
                CoreStaticMembers.ologger.LogError("Source ID: " + item.ItemPathHash.ToString());
            }
        }

        /// <summary>
        /// This is called upon reading ready last item, if this is valid and there is a download
        /// url associated with this, the item will be added to pending list
        /// </summary>
        /// <param name="key"></param>
        /// <param name="bSuccess"></param>
        private void DBLastReadyItemsCallback(ulong key, bool bSuccess)
        {
            // The stored key may be a chunk offset id: it is mapped to its owning file through the
            // chunk references, so chunks must be read first, and the key itself is used when no
            // mapping exists. Ready items with a FilePath join PendingCSReadyIDs; the rest are
            // recorded as NOT_DOWNLOADED failures.
            ulong _id = GetFileIdFromOffset(key);
            if (_id == 0)
                _id = key;

            RestoreFileInfoItem item = GetItemInRestoreListByID(_id);

            if (bSuccess && item != null
                && !string.IsNullOrEmpty(item.FilePath))
            {
                PendingCSReadyIDs.Add(_id);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("No download url specified for file: " + item.FilePath);
                CoreStaticMembers.ologger.LogError("File will be added to failed list");

                // The failure is written to the database as well, so a later resume reads it back
                // as finished instead of queuing it again.
                FinishedItems toFinish = new FinishedItems();
                toFinish.ErrorCode = RestoreErrors.NOT_DOWNLOADED;
                toFinish.IsSuccess = false;
                toFinish.ItemPath = item.RestoreLocation;
                toFinish.ItemPathHash = _id;

                AddFileToFinishedList(toFinish.ItemPathHash, toFinish, true);
            }
        }

        /// <summary>
        /// This is called upon reading chunk items table
        /// </summary>
        /// <param name="fileID"></param>
        /// <param name="offsetID"></param>
        /// <param name="item"></param>
        private void ChunksItemsCallback(ulong fileID, ulong offsetID, RestoreChunkInfo item)
        {
            // Ignores offset 0 and files not yet in the restore list, so ReadFileInfoFromDB must
            // run first. The offset-to-file reference is recorded before the chunk info is merged
            // into the file item, and the item is stored again without a database write, since the
            // row came from there.
            RestoreFileInfoItem baseRestoreItem = GetItemInRestoreListByID(fileID);
            if (baseRestoreItem == null ||
                string.IsNullOrEmpty(baseRestoreItem.FilePath) ||
                offsetID == 0)
            {
                CoreStaticMembers.ologger.LogError("Invalid fileID for chunk item");
                CoreStaticMembers.ologger.LogError(string.Format("FileID: {0} ### OffsetID: {1}",fileID,offsetID));
                return;
            }

            // add a reference as well
            AddChunkReference(offsetID, fileID);

            baseRestoreItem.AddOrUpdateChunkInfo(offsetID, item);
            AddOrUpdateItemInRestoreList(fileID, baseRestoreItem, false);
        }

        /// <summary>
        /// Reads CSRestore info
        /// * must be called first before older load methods: Load restore lists -- Load user selections
        /// </summary>
        public bool LoadCSReastoreInfoFromXml()
        {
            // Rebuilds job settings from the encrypted RestoreInfo.xml written by
            // CreateCSRestoreJobXml. A missing required node throws inside the try and ends as a
            // logged false; optional nodes fall back to defaults. Values assigned before a failing
            // node stay assigned, while the machine info is set only after every node has been
            // read.
            Settings settings = Settings.GetInstance();
            if (string.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                CoreStaticMembers.ologger.LogError("Failed reading CSRestore folder path");
                return false;
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                CoreStaticMembers.ologger.LogError("CS Restore directory does not exist");
                return false;
            }

            string sCSInfoFilePath = ZlpPathHelper.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml");
            if (ZlpIOHelper.FileExists(sCSInfoFilePath)) 
            {
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, references to external resources in the decrypted text are not
                // fetched while it loads.
                xdoc.XmlResolver = null;
                try
                {
                    string jobInfoString = string.Empty;
                    // Shares the static lock with CreateCSRestoreJobXml, so a load never overlaps
                    // a write from any instance.
                    lock (_csjobxmlLock)
                    {
                        Settings.LoadSecureFile(sCSInfoFilePath, settings._MK, ref jobInfoString);
                    }

                    // An empty result is handled like a read failure and ends in false.
                    if (string.IsNullOrEmpty(jobInfoString))
                        throw new Exception("Failed to load temp credential file");

                    MachineInfo machineInfo = new MachineInfo();
                    // Read machine info
                    xdoc.LoadXml(jobInfoString);
                    XmlNode Node = xdoc.SelectSingleNode("JobInfo/Email");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        machineInfo.AccountEmail = Node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading email value from xml");
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/Password");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        machineInfo.AccountPassWord = Node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading AccountPassWord value from xml");
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/MachineGUID");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        machineInfo.MachineGUID = Node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading MachineGUID value from xml");
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/MachineFlags");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        // Written as a decimal 64-bit number by CreateCSRestoreJobXml; non-numeric
                        // text throws and fails the load.
                        machineInfo.Flags = (MachineInfo.FlagsNumbers)Convert.ToInt64(Node.InnerText);
                    }
                    else
                    {
                        throw new Exception("Failed reading MachineFlags value from xml");
                    }

                    // parse cold storage job ids
                    Node = xdoc.SelectSingleNode("JobInfo/CSJobID");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        try
                        {
                            // Expects "key|value;" pairs: "a|1;b|2;" gives two entries, and the
                            // empty piece after a trailing ';' is dropped. A pair without exactly
                            // two non-empty parts, or a key already present, fails the whole load,
                            // because Dictionary.Add throws on duplicates and the dictionary is
                            // not cleared first.
                            string[] id_pairs =
                                Node.InnerText.Split(new char[] { ';' },
                                StringSplitOptions.RemoveEmptyEntries);
                            foreach (string pair in id_pairs)
                            {
                                string[] split_pair = pair.Split(new char[] { '|' },
                                    StringSplitOptions.RemoveEmptyEntries);
                                if (split_pair.Length != 2)
                                    throw new Exception("Failed reading CSJobID value from xml");

                                sColdStorageJobIDs.Add(split_pair[0], split_pair[1]);
                            }
                        }
                        catch (Exception)
                        {
                            throw new Exception("Failed reading CSJobID value from xml");
                        }
                    }
                    else
                    {
                        throw new Exception("Failed reading CSJobID value from xml");
                    }

                    // look for RestoreDeleted value
                    Node = xdoc.SelectSingleNode("JobInfo/RestoreDeleted");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        // Only the text "1" counts as true; "true" or "0" both give false.
                        bRestoreDeletedFiles = (Node.InnerText == "1");
                    }
                    else // might be an older restorefileinfo
                    {
                        bRestoreDeletedFiles = false;
                        CoreStaticMembers.ologger.LogError("Failed reading RestoreDeleted value from xml, deleted files will be skipped if encountered");
                    }

                    // look for versioning options
                    Node = xdoc.SelectSingleNode("JobInfo/VersionRestore");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        IsVersionRestore = (Node.InnerText == "1");
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed reading version restore info from xml -- assuming normal restore");
                        IsVersionRestore = false;
                    }

                    // A missing or non-integer VersionNumber cancels version restore even if
                    // VersionRestore was "1", leaving FileVersion at -1.
                    Node = xdoc.SelectSingleNode("JobInfo/VersionNumber");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        try
                        {
                            FileVersion = Convert.ToInt32(Node.InnerText);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Exception parsing version info from CS XML, assuming normal restore", ex);
                            FileVersion = -1;
                            IsVersionRestore = false;
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Error parsing version info from CS XML, assuming normal restore");
                        FileVersion = -1;
                        IsVersionRestore = false;
                    }

                    // look for encryption flags
                    Node = xdoc.SelectSingleNode("JobInfo/IsEncrypted");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        IsCustomEncrypted = (Node.InnerText == "1");
                    }
                    else
                    {
                        throw new Exception("Failed reading IsEncrypted value from xml");
                    }

                    // look for server
                    Node = xdoc.SelectSingleNode("JobInfo/Server");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        TempServer = Node.InnerText;
                    }
                    else
                    {
                        TempServer = "";
                    }

                    // look for auto multi Thread
                    Node = xdoc.SelectSingleNode("JobInfo/MultiThread");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        MultiThreadedDownload = (Node.InnerText == "1");
                    }
                    else
                    {
                        MultiThreadedDownload = false;
                    }


                    // look for port restore options
                    Node = xdoc.SelectSingleNode("JobInfo/EncPass");
                    // The node must exist when IsEncrypted is "1" and then be non-empty; otherwise
                    // it may be absent or empty.
                    if (Node != null)
                    {
                        EncryptionPassword = Node.InnerText;
                        if (IsCustomEncrypted)
                        {
                            if (string.IsNullOrEmpty(EncryptionPassword))
                            {
                                throw new Exception("Empty encryption password specified in xml");
                            }
                        }
                    }
                    else if (IsCustomEncrypted)
                    {
                        throw new Exception("Failed reading EncPass value from xml");
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/RL");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        // An enum cast from int does no range check, so any integer is accepted
                        // here.
                        Options.RL = (RestoreOptions.RestoreLocation)Convert.ToInt32(Node.InnerText);
                    }
                    else
                    {
                        throw new Exception("Failed reading Restore location options value from xml");
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/RO");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        Options.RO = (RestoreOptions.ReplaceOptions)Convert.ToInt32(Node.InnerText);
                    }
                    else
                    {
                        throw new Exception("Failed reading Restore options value from xml");
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/CachePath");
                    if (Node != null && !string.IsNullOrEmpty(Node.InnerText))
                    {
                        Options.sDownloadCacheFolder = Node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading CachePath value from xml");
                    }

                    // The node itself is required, but its text may be empty unless RL is
                    // RL_ALTERNATIVE.
                    Node = xdoc.SelectSingleNode("JobInfo/AlternateRestorePath");
                    if (Node != null)
                    {
                        Options.sAlternativeLocation = Node.InnerText;
                        if (Options.RL == RestoreOptions.RestoreLocation.RL_ALTERNATIVE
                            && string.IsNullOrEmpty(Options.sAlternativeLocation))
                        {
                            throw new Exception("Could not read alternative restore location from xml");
                        }
                    }
                    else
                    {
                        throw new Exception("Failed reading AlternateRestorePath value from xml");
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/ViewPath");
                    if (Node != null)
                    {
                        Options.sCurrentViewParentPath = Node.InnerText;
                    }
                    else
                    {
                        throw new Exception("Failed reading ViewPath value from xml");
                    }

                    // Cleared before refilling, so machine paths whose nodes are missing are not
                    // carried over from an earlier load.
                    Options.RestoreMachinePaths.Clear();
                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathDesktop");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDesktop] = Node.InnerText;
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathDocuments");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathDocuments] = Node.InnerText;
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathMusic");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathMusic] = Node.InnerText;
                    }

                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathPictures");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathPictures] = Node.InnerText;
                    }
                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathProgramData");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgramData] = Node.InnerText;
                    }
                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathProgFiles64");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles64] = Node.InnerText;
                    }
                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathProgFiles86");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathProgFiles86] = Node.InnerText;
                    }
                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathVideos");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathVideos] = Node.InnerText;
                    }
                    Node = xdoc.SelectSingleNode("JobInfo/MachinePaths/PathWindows");
                    if (Node != null)
                    {
                        Options.RestoreMachinePaths[RestoreOptions.MachinePaths.PathWindows] = Node.InnerText;
                    }

                    // Reached only when every required node parsed.
                    SetMachineInfo(machineInfo);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception while reading restore info file");
                    CoreStaticMembers.ologger.LogException("Exception Message: ", ex);

                    return false;
                }

                return true;
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Could not find restore info file");
                return false;
            }
        }

        /// <summary>
        /// Creates the CS restore job xml that contains server,account info and job id
        /// </summary>
        public bool CreateCSRestoreJobXml()
        {
            // Writes the counterpart of LoadCSReastoreInfoFromXml, so element names here must
            // match the reader's XPaths. Everything, including directory creation, runs under the
            // static _csjobxmlLock. SetMachineInfo must be called first: a null _machineInfo
            // throws on the first element and the method returns false. The XML text is handed to
            // Settings.SaveSecureFile with settings._MK.
            lock (_csjobxmlLock)
            {
                // check directory exists first of
                Settings settings = Settings.GetInstance();
                if (!string.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
                }
                else
                {
                    return false;
                }

                string sCSInfoFilePath = ZlpPathHelper.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml");
                try
                {
                    XmlDocument xdoc = new XmlDocument();
                    System.Xml.XmlNode rootNode = xdoc.CreateElement("JobInfo");

                    // machine info
                    XmlElement node = xdoc.CreateElement("Email");
                    node.InnerText = _machineInfo.AccountEmail;
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("Password");
                    node.InnerText = _machineInfo.AccountPassWord;
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("MachineGUID");
                    node.InnerText = _machineInfo.MachineGUID;
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("MachineFlags");
                    node.InnerText = ((long)_machineInfo.Flags).ToString();
                    rootNode.AppendChild(node);

                    // cold storage jobs list
                    node = xdoc.CreateElement("CSJobID");
                    // Builds "key|value;" for each job id, the form the reader splits on ';' and
                    // then '|'; a key or value containing either character does not read back as
                    // one pair.
                    string s = "";
                    foreach (KeyValuePair<string, string> pair in sColdStorageJobIDs)
                    {
                        s += string.Format("{0}|{1};", pair.Key, pair.Value);
                    }
                    node.InnerText = s;
                    rootNode.AppendChild(node);

                    // restore deleted flag
                    node = xdoc.CreateElement("RestoreDeleted");
                    node.InnerText = (bRestoreDeletedFiles) ? "1" : "0";
                    rootNode.AppendChild(node);

                    // version restore flag
                    node = xdoc.CreateElement("VersionRestore");
                    node.InnerText = (IsVersionRestore) ? "1" : "0";
                    rootNode.AppendChild(node);

                    // version number
                    node = xdoc.CreateElement("VersionNumber");
                    // -1 is written when this is not a version restore, the same value the reader
                    // falls back to.
                    node.InnerText = IsVersionRestore ? FileVersion.ToString() : "-1";
                    rootNode.AppendChild(node);

                    // append server
                    node = xdoc.CreateElement("Server");
                    node.InnerText = TempServer;
                    rootNode.AppendChild(node);

                    // encryption info
                    node = xdoc.CreateElement("IsEncrypted");
                    // Follows EncryptionPassword rather than IsCustomEncrypted: a non-empty
                    // password is saved as "1", and the reader then requires EncPass to be
                    // non-empty.
                    node.InnerText = (!string.IsNullOrEmpty(EncryptionPassword)) ? "1" : "0";
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("EncPass");
                    // An empty element is written when no password is set, so the reader still
                    // finds the node.
                    node.InnerText = EncryptionPassword ?? "";
                    rootNode.AppendChild(node);

                    //restore info
                    node = xdoc.CreateElement("RL");
                    node.InnerText = ((Int32)Options.RL).ToString();
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("RO");
                    node.InnerText = ((Int32)Options.RO).ToString();
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("CachePath");
                    node.InnerText = Options.sDownloadCacheFolder;
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("MultiThread");
                    node.InnerText = MultiThreadedDownload ? "1" : "0";
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("AlternateRestorePath");
                    node.InnerText = Options.sAlternativeLocation;
                    rootNode.AppendChild(node);

                    node = xdoc.CreateElement("ViewPath");
                    node.InnerText = Options.sCurrentViewParentPath;
                    rootNode.AppendChild(node);

                    // append machine paths
                    XmlElement MPNode = xdoc.CreateElement("MachinePaths");

                    // Only the nine known keys get an element; any other key falls to default and
                    // is not saved, and it reads back as absent.
                    foreach (KeyValuePair<RestoreOptions.MachinePaths, string> pair in Options.RestoreMachinePaths)
                    {
                        switch (pair.Key)
                        {
                            case RestoreOptions.MachinePaths.PathDesktop:
                                XmlElement PathDesktopNode = xdoc.CreateElement("PathDesktop");
                                PathDesktopNode.InnerText = pair.Value;
                                MPNode.AppendChild(PathDesktopNode);
                                break;
                            case RestoreOptions.MachinePaths.PathDocuments:
                                XmlElement PathDocumentsNode = xdoc.CreateElement("PathDocuments");
                                PathDocumentsNode.InnerText = pair.Value;
                                MPNode.AppendChild(PathDocumentsNode);
                                break;
                            case RestoreOptions.MachinePaths.PathMusic:
                                XmlElement PathMusicNode = xdoc.CreateElement("PathMusic");
                                PathMusicNode.InnerText = pair.Value;
                                MPNode.AppendChild(PathMusicNode);
                                break;
                            case RestoreOptions.MachinePaths.PathPictures:
                                XmlElement PathPicturesNode = xdoc.CreateElement("PathPictures");
                                PathPicturesNode.InnerText = pair.Value;
                                MPNode.AppendChild(PathPicturesNode);
                                break;
                            case RestoreOptions.MachinePaths.PathProgFiles64:
                                XmlElement PathProgFiles64Node = xdoc.CreateElement("PathProgFiles64");
                                PathProgFiles64Node.InnerText = pair.Value;
                                MPNode.AppendChild(PathProgFiles64Node);
                                break;
                            case RestoreOptions.MachinePaths.PathProgFiles86:
                                XmlElement PathProgFiles86Node = xdoc.CreateElement("PathProgFiles86");
                                PathProgFiles86Node.InnerText = pair.Value;
                                MPNode.AppendChild(PathProgFiles86Node);
                                break;
                            case RestoreOptions.MachinePaths.PathProgramData:
                                XmlElement PathProgramDataNode = xdoc.CreateElement("PathProgramData");
                                PathProgramDataNode.InnerText = pair.Value;
                                MPNode.AppendChild(PathProgramDataNode);
                                break;
                            case RestoreOptions.MachinePaths.PathVideos:
                                XmlElement PathVideosNode = xdoc.CreateElement("PathVideos");
                                PathVideosNode.InnerText = pair.Value;
                                MPNode.AppendChild(PathVideosNode);
                                break;
                            case RestoreOptions.MachinePaths.PathWindows:
                                XmlElement PathWindowsNode = xdoc.CreateElement("PathWindows");
                                PathWindowsNode.InnerText = pair.Value;
                                MPNode.AppendChild(PathWindowsNode);
                                break;
                            default:
                                break;
                        }
                    }
                    rootNode.AppendChild(MPNode);

                    xdoc.AppendChild(rootNode);

                    // save as encrypted file
                    Settings.SaveSecureFile(sCSInfoFilePath, settings._MK, xdoc.InnerXml, null);
                }
                catch (System.Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed creating Restoreinfo.xml, the job cannot be resumed");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Read from database any restorable file
        /// Create 100% or connect to existing one
        /// </summary>
        public bool InitCSRestoreJob(bool forceNewJob = false)
        {
            // Points the job at CSRestore.db in the job folder and creates the file when it does
            // not exist. The five read callbacks are attached before connecting, so later Read
            // calls on this manager feed the in-memory lists. On any exception the method returns
            // false and _bIsCSDBInitialized keeps its earlier value.
            Settings settings = Settings.GetInstance();
            if (!string.IsNullOrEmpty(settings._DalvoniaPaths.CSRestoreJobPath))
            {
                ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.CSRestoreJobPath);
            }
            else
            {
                return false;
            }

            bool bRet = false;
            try
            {
                _csDBPath = ZlpPathHelper.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "CSRestore.db");
                // if db does not exist
                bool bExist = ZlpIOHelper.FileExists(_csDBPath);
                // With forceNewJob the old database file is deleted, so CreateDB below starts an
                // empty one and the earlier job state is gone.
                if (bExist && forceNewJob)
                {
                    ZlpIOHelper.DeleteFile(_csDBPath);
                    bExist = false;
                }

                _csDBManager = new CSDBManager(_csDBPath);
                _csDBManager.FInfoCallback += DBFileInfoCallback;
                _csDBManager.DeltaInfCbk += DBDeltaInfoCallback;
                _csDBManager.FinishedInfoCbk += DBFinishedItemsCallback;
                _csDBManager.LastReadyItemsCbk += DBLastReadyItemsCallback;
                _csDBManager.ChunksInfCbk += ChunksItemsCallback;

                if (!bExist)
                {
                    _csDBManager.CreateDB();
                }

                _csDBManager.ConnectDB();

                bRet = true;
                _bIsCSDBInitialized = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed connecting to restore DB");
                CoreStaticMembers.ologger.LogException("Exception: ", ex);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Reuses an initialized connection, otherwise runs InitCSRestoreJob without forcing a new
        /// job, then prepares the manager's writers; false if initialization failed or left no
        /// manager.
        /// </summary>
        public bool InitCSRestoreDBForWriting()
        {
            bool bRes = true;
            if(_csDBManager == null || !_bIsCSDBInitialized)
                bRes = InitCSRestoreJob();

            if(_csDBManager == null)
                return false;

            if(bRes)
                bRes = _csDBManager.InitWriters();

            return bRes;
        }

        /// <summary>
        /// Returns false only when no CS manager exists; it does not report whether the commit
        /// itself worked.
        /// </summary>
        public bool ForceCommitAllPendingTransactions(bool bStartNew = true)
        {
            if (_csDBManager != null)
            {
                _csDBManager.ForceCommitTransactions(bStartNew);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The Read wrappers return false unless the CS database is initialized. Their callbacks
        /// depend on each other: file info first, since the delta, chunk and ready callbacks look
        /// items up in the restore list, and chunks before ready items, since ready keys may be
        /// chunk offsets.
        /// </summary>
        public bool ReadFileInfoFromDB()
        {
            // Resets the row count passed to DBFileInfoProgressCbk, so a second read starts from
            // zero.
            _nTotalFilesProcessed = 0;

            bool bRes = false;
            if (_csDBManager != null
                && _bIsCSDBInitialized)
            {
                bRes = _csDBManager.ReadFileInfo();
            }

            return bRes;
        }

        public bool ReadDeltaItemsFromDB()
        {
            bool bRes = false;
            if (_csDBManager != null
                && _bIsCSDBInitialized)
            {
                bRes = _csDBManager.ReadDeltaItems();
            }

            return bRes;
        }

        public bool ReadChunksItemsFromDB()
        {
            bool bRes = false;
            if (_csDBManager != null
                && _bIsCSDBInitialized)
            {
                bRes = _csDBManager.ReadChunksItems();
            }

            return bRes;
        }

        public bool ReadFinishedItemsFromDB()
        {
            bool bRes = false;
            if (_csDBManager != null
                && _bIsCSDBInitialized)
            {
                bRes = _csDBManager.ReadFinishedItems();
            }

            return bRes;
        }

        public bool ReadLastReadyItems()
        {
            bool bRes = false;
            if (_csDBManager != null
                && _bIsCSDBInitialized)
            {
                bRes = _csDBManager.ReadLastReadyItems();
            }

            return bRes;
        }

        /// <summary>
        /// The Insert and Remove wrappers only check that a manager exists, not the initialized
        /// flag; before InitCSRestoreJob has created one they return false.
        /// </summary>
        public bool InsertFileInfoItemInDB(ulong key, RestoreFileInfoItem item)
        {
            bool bRes = false;
            if (_csDBManager != null)
            {
                bRes = _csDBManager.InsertFileInfo(key, item);
            }

            return bRes;
        }

        public bool InsertDeltaItemInDB(ulong key, DeltaItem item)
        {
            bool bRes = false;
            if (_csDBManager != null)
            {
                bRes = _csDBManager.InsertDeltaInfo(key, item);
            }

            return bRes;
        }

        public bool InsertFinishedItemInDB(ulong key, FinishedItems item)
        {
            bool bRes = false;
            if (_csDBManager != null)
            {
                bRes = _csDBManager.InsertFinishedItemInfo(key, item);
            }
            return bRes;
        }

        public bool InsertChunkItemInDB(ulong fileID, ulong offsetID, RestoreChunkInfo item)
        {
            bool bRes = false;
            if (_csDBManager != null)
            {
                bRes = _csDBManager.InsertChunkItem(fileID, offsetID, item);
            }

            return bRes;
        }

        public bool InsertCSReadyItemInDB(ulong key)
        {
            bool bRes = false;
            if (_csDBManager != null)
            {
                bRes = _csDBManager.InsertCSReadyItem(key);
            }

            return bRes;
        }

        /// <summary>
        /// WorkerCopyChunkComplete passes an offset id here, so a ready-table key may be an offset
        /// or a file id, matching how DBLastReadyItemsCallback reads it back.
        /// </summary>
        public bool RemoveReadyCSItemFromDB(ulong key)
        {
            bool bRes = false;
            if (_csDBManager != null)
            {
                bRes = _csDBManager.RemoveCSReadyItem(key);
            }

            return bRes;
        }
        #endregion

        #region External Worker Control Methods
        /// <summary>
        /// Use this to Abort the Download Progress
        /// </summary>
        public void AbortWorker()
        {
            // Sets the abort event first so loops polling IsWorkerAborted stop, then waits for the
            // copy manager to finish, and only after that deletes leftover chunk temp files.
            _eventAbort.Set();
            _CopyManager.WaitForCopyToFinish();
            RemoveChunkTempFiles();
        }

        /// <summary>
        /// Use this to check if Worker Aborted, it will return true after calling AbortWorker()
        /// </summary>
        /// <returns></returns>
        public bool IsWorkerAborted()
        {
            // A zero timeout makes this a non-blocking check of the event's state.
            return _eventAbort.WaitOne(0);
        }

        /// <summary>
        /// This method will Free the Worker to Start a New Lists,
        /// it should be called after finishing the Worker Successfully/Aborting
        /// </summary>
        public void ClearWorker()
        {
            // Each dictionary is cleared under its own lock, and the CS database is disconnected
            // only for cold-storage jobs. Queues, byte totals, PendingCSReadyIDs and the abort
            // event are left as they are.
            lock (_RestoreListLock)
            {
                _RestoreList.Clear();
            }
            lock (_DeltaListLock)
            {
                _DeltaList.Clear();
            }
            lock (_FinishedItemsLock)
            {
                _FinishedItems.Clear();
            }
            lock (_ChunkReferenceLock)
            {
                _ChunksReferenceList.Clear();
            }

            if (bIsColdStorageRestore && _csDBManager != null)
            {
                _csDBManager.DisconnectDB();
            }
        }

        public ManualResetEvent GetAbortHandle()
        {
            return _eventAbort;
        }

        public bool IsProcessingFiles()
        {
            // False when no copy manager exists; otherwise the copy manager's own flag for a file
            // in progress.
            if (_CopyManager != null)
            {
                return _CopyManager.IsProcessingFile;
            }
            else
                return false;
        }

        public int GetCopyQueueCount()
        {
            lock (_CopyQueueLock)
            {
                return _CopyQueue.Count;
            }
        }

        public int GetDeltaQueueCount()
        {
            lock (_DeltaQueueLock)
            {
                return _DeltaQueue.Count;
            }
        }

        #endregion

        #region Public methods

        public bool AddItemToCopyQueue(CopyItem item)
        {
            // Items without a FilePath are refused with false; the rest are enqueued under the
            // queue lock.
            if (string.IsNullOrEmpty(item.RestoreItem.FilePath))
                return false;
            lock (_CopyQueueLock)
            {
                _CopyQueue.Enqueue(item);
            }
            return true;
        }

        public bool AddItemToDeltaQueue(DeltaItem item)
        {
            if (item == null)
                return false;
            lock (_DeltaQueueLock)
            {
                _DeltaQueue.Enqueue(item);
            }
            return true;
        }

        public CopyItem GetRestoreItemFromCopyQueue()
        {
            lock (_CopyQueueLock)
            {
                // Queue.Dequeue throws InvalidOperationException on an empty queue, so callers
                // check GetCopyQueueCount first; the same holds for the delta queue.
                return _CopyQueue.Dequeue();
            }
        }

        public DeltaItem GetDeltaItemFromDeltaQueue()
        {
            lock (_DeltaQueueLock)
            {
                return _DeltaQueue.Dequeue();
            }
        }

        public string GetProgressStatusName()
        {
            lock (_ProgressStatusLock)
            {
                // Returns the first status entry, or an empty string when the list is empty.
                if (_StatusList.Count > 0)
                    return _StatusList[0];
                else
                    return string.Empty;
            }
        }

        public int GetProgressStatusCount()
        {
            lock (_ProgressStatusLock)
            {
                return _StatusList.Count;
            }
        }

        public bool AddOrUpdateItemInRestoreList(ulong key, RestoreFileInfoItem item, bool bAddToCSDB = true)
        {
            // Items without a FilePath are rejected except in cold-storage restores.
            if (string.IsNullOrEmpty(item.FilePath) && !bIsColdStorageRestore)
                return false;

            try
            {
                lock (_RestoreListLock)
                {
                    _RestoreList[key] = item;
                }

                // Written to the CS database only in cold-storage jobs and only when bAddToCSDB is
                // true; the database callbacks pass false. Exceptions are logged and the method
                // still returns true.
                if (bIsColdStorageRestore && bAddToCSDB)
                    InsertFileInfoItemInDB(key, item);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }

            return true;
        }

        public bool AddOrUpdateItemInDeltaList(ulong Sourcekey, DeltaItem item, bool bWriteToDB = true)
        {
            if (item == null)
                return false;
            try
            {
                lock (_DeltaListLock)
                {
                    // Overwrites any pair already stored for the source id; the database write,
                    // when enabled, happens outside the lock and its result is not checked.
                    _DeltaList[Sourcekey] = item;
                }
            }
            catch (Exception)
            {
            }

            if (bIsColdStorageRestore && bWriteToDB)
                InsertDeltaItemInDB(Sourcekey, item);
            return true;
        }

        public long GetDeltaListSize()
        {
            lock (_DeltaListLock)
            {
                return _DeltaList.Count;
            }
        }

        public DeltaItem GetItemFromDeltaListByID(ulong SourceId)
        {
            // Returns null for an unknown id, unlike GetItemInRestoreListByID, which returns an
            // empty item.
            DeltaItem item = null;
            lock (_DeltaListLock)
            {
                try
                {
                    if (_DeltaList.ContainsKey(SourceId))
                        _DeltaList.TryGetValue(SourceId, out item);
                }
                catch (Exception)
                {
                }
            }
            return item;
        }

        public Dictionary<ulong, RestoreFileInfoItem> GetRestoreList()
        {
            // Hands out the live dictionary, not a copy, and takes no lock; GetRestoreListKeys
            // returns a snapshot instead.
            return _RestoreList;
        }

        public RestoreFileInfoItem GetItemInRestoreListByID(ulong fileID)
        {
            // Starts with an empty item, so a missing id returns an object with an empty FilePath
            // rather than null; callers test FilePath to tell the cases apart.
            RestoreFileInfoItem item = new RestoreFileInfoItem(false);
            lock (_RestoreListLock)
            {
                try
                {
                    if (_RestoreList.ContainsKey(fileID))
                        _RestoreList.TryGetValue(fileID, out item);
                }
                catch (Exception)
                {
                }
            }
            return item;
        }

        public long GetRestoreListSize()
        {
            lock (_RestoreListLock)
            {
                return _RestoreList.Count;
            }
        }

        public List<ulong> GetRestoreListKeys()
        {
            lock (_RestoreListLock)
            {
                // Copies the keys under the lock, so the caller can iterate while other threads
                // change the list.
                return new List<ulong>(_RestoreList.Keys);
            }
        }

        public List<ulong> GetFinishedItemsKeys()
        {
            lock (_FinishedItemsLock)
            {
                return new List<ulong>(_FinishedItems.Keys);
            }
        }

        public void AddChunkReference(ulong offsetId, ulong fileId)
        {
            lock (_ChunkReferenceLock)
            {
                try
                {
                    // Dictionary.Add throws on a duplicate offset and the exception is swallowed,
                    // so the first file recorded for an offset stays.
                    _ChunksReferenceList.Add(offsetId, fileId);
                }
                catch (Exception)
                {
                }
            }
        }

        public void ClearChunkCache()
        {
            // For each chunk reference, rebuilds the owning file's destination and deletes the
            // ".zlztmp" file beside it, e.g. D:\out\a.bin gives D:\out\a.bin.zlztmp. Each file
            // gets up to five deletes with a 500 ms sleep after each failed one, so a file that
            // will not go can hold the loop for about 2.5 seconds; errors are logged per file.
            foreach (KeyValuePair<ulong, ulong> pair in _ChunksReferenceList)
            {
                try
                {
                    RestoreFileInfoItem baseRItem = GetItemInRestoreListByID(pair.Value);
                    if (baseRItem == null)
                        continue;

                    VerifyRestoreRequirements.BuildRestoreDestiantion(ref baseRItem, Options);
                    if (!string.IsNullOrEmpty(baseRItem.RestoreLocation))
                    {
                        string sTempFilePath = baseRItem.RestoreLocation + ".zlztmp";
                        CoreStaticMembers.ologger.LogToFile("Deleting file in destination: " + sTempFilePath);
                        int nTries = 0;
                        do
                        {
                            ZlpIOHelper.DeleteFile(sTempFilePath);
                            if (!ZlpIOHelper.FileExists(sTempFilePath))
                                break;
                            Thread.Sleep(500);
                            nTries++;
                        }
                        while (nTries < 5);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                }
            }
        }

        public void RemoveChunkTempFiles()
        {
            //any residual temp file remove them
            CoreStaticMembers.ologger.LogToFile("Remove Chunk Temp Files Begin");
            // Unlike ClearChunkCache, this holds the chunk reference lock throughout, reuses
            // RestoreLocation when it is already set and retries without waiting: the do-while
            // deletes, then repeats while the file exists and nTimes is at most 5, giving up to
            // six attempts. Errors for one file are swallowed and the loop moves on.
            lock (_ChunkReferenceLock)
            {
                foreach (KeyValuePair<ulong, ulong> pair in _ChunksReferenceList)
                {
                    try
                    {
                        RestoreFileInfoItem baseRItem = GetItemInRestoreListByID(pair.Value);
                        if (baseRItem == null)
                            continue;
                        string sFilePath = baseRItem.RestoreLocation;
                        // The || short-circuits, so BuildRestoreDestiantion runs only when the
                        // item has no location yet, filling it in through the ref argument.
                        if (!string.IsNullOrEmpty(sFilePath) || VerifyRestoreRequirements.BuildRestoreDestiantion(ref baseRItem, Options))
                        {
                            sFilePath = baseRItem.RestoreLocation + ".zlztmp";
                            int nTimes = 0;
                            do
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting file: " + sFilePath);
                                ZlpIOHelper.DeleteFile(sFilePath);
                                nTimes++;
                            }
                            while (ZlpIOHelper.FileExists(sFilePath) && nTimes <= 5);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            CoreStaticMembers.ologger.LogToFile("Remove Chunk Temp Files End");
        }

        /// <summary>
        /// This should be used with cold storage download since it is a parent of its own offset id.
        /// Normal restore items use this function too
        /// </summary>
        /// <param name="offSetID"></param>
        /// <returns></returns>
        public ulong GetFileIdFromOffset(ulong offSetID)
        {
            // Returns the owning file id, or 0 when the offset is unknown, so 0 also means not
            // found; DBLastReadyItemsCallback falls back to the key itself on 0.
            lock (_ChunkReferenceLock)
            {
                try
                {
                    if (_ChunksReferenceList.ContainsKey(offSetID))
                    {
                        ulong res = 0;
                        _ChunksReferenceList.TryGetValue(offSetID, out res);
                        return res;
                    }
                }
                catch (Exception)
                {

                }

                return 0;
            }
        }

        /// <summary>
        /// Called from *Download Thread* before item read, to update *this file*'s
        /// chunk status -- call events
        /// </summary>
        /// <param name="offsetId"></param>
        /// <param name="bResetValues"></param>
        public void UpdateChunkInfo(ulong offsetId, bool bResetValues = false)
        {
            // Marks the chunk finished, and with bResetValues also drops its URL and temp
            // location, then writes the chunk row, stores the item again (which writes file info
            // in cold-storage jobs) and commits. An unknown offset, a file without a path or an
            // invalid chunk is only logged.
            bool bFound = false;
            // get file by offsetId
            ulong retFileID = GetFileIdFromOffset(offsetId);
            // 0 here means the offset has no reference.
            if (retFileID > 0)
            {
                RestoreFileInfoItem item = GetItemInRestoreListByID(retFileID);
                if (item != null && !string.IsNullOrEmpty(item.FilePath))
                {
                    // reset values
                    RestoreChunkInfo chInfo = item.GetChunkInfoFromId(offsetId);
                    if (chInfo.IsValid)
                    {
                        chInfo.IsFinished = true;
                        if(bResetValues)
                        {
                            chInfo.DownloadURL = null; // clear url for restored item
                            chInfo.TempCacheLocation = null;
                        }
                        item.AddOrUpdateChunkInfo(offsetId, chInfo);
                        InsertChunkItemInDB(retFileID, offsetId, chInfo);
                        AddOrUpdateItemInRestoreList(retFileID, item);
                        ForceCommitAllPendingTransactions(true);
                        bFound = true;
                    }
                }
            }
            if (!bFound)
            {
                CoreStaticMembers.ologger.LogError(string.Format("Could not find offsetID {0} in array", offsetId));
            }
        }
        public void AddFileToFinishedList(ulong key, FinishedItems item, bool bWriteToDB = true)
        {
            // A duplicate key leaves the earlier in-memory outcome in place, yet in cold-storage
            // jobs the new item is still written to the database; that write happens while the
            // finished-list lock is held.
            lock (_FinishedItemsLock)
            {
                try
                {
                    _FinishedItems.Add(key, item);
                }
                catch
                {

                }

                if (bIsColdStorageRestore && bWriteToDB)
                    InsertFinishedItemInDB(key, item);
            }
        }

        public bool IsItemRestoreFinished(ulong fileID)
        {
            lock (_FinishedItemsLock)
            {
                // True for any recorded outcome, success or failure.
                return _FinishedItems.ContainsKey(fileID);
            }
        }

        public FinishedItems GetFinishedItemById(ulong fileId)
        {
            FinishedItems item = null;
            lock (_FinishedItemsLock)
            {
                try
                {
                    if (_FinishedItems.ContainsKey(fileId))
                        _FinishedItems.TryGetValue(fileId, out item);
                }
                catch (Exception)
                {
                }
            }
            return item;
        }

        public RestoreErrors GetRestoreError(ulong fileID)
        {
            // UNKNOWN covers both an unrecorded id and a null stored entry.
            lock (_FinishedItemsLock)
            {
                if (_FinishedItems.ContainsKey(fileID))
                {
                    FinishedItems item;
                    _FinishedItems.TryGetValue(fileID, out item);

                    if (item == null)
                        return RestoreErrors.UNKNOWN;
                    else
                        return item.ErrorCode;
                }
                else
                    return RestoreErrors.UNKNOWN;
            }
        }

        public long GetFinishedItemsCount()
        {
            lock (_FinishedItemsLock)
            {
                return _FinishedItems.Count;
            }
        }

        public void SetMachineInfo(MachineInfo info)
        {
            _machineInfo = info;
        }

        public MachineInfo GetMachineInfo()
        {
            return _machineInfo;
        }

        /// <summary>
        /// Useful for backup console
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public string GetHybridPath(RestoreFileInfoItem item)
        {
            // Turns the item's source path into a relative one and looks for it under the hybrid
            // folder, adding ".zxd" for block files that are not block sources and then ".zip" for
            // compressed ones. Colons are removed and doubled separators collapsed, so
            // C:\Data\a.txt becomes C\Data\a.txt before it is joined.
            string sHybridFilePath = item.FilePath.Replace(":", "");
            sHybridFilePath = sHybridFilePath.Replace("\\\\", "\\");
            sHybridFilePath = sHybridFilePath.Replace("//", "/");
            sHybridFilePath = sHybridFilePath.TrimStart(new char[] { '\\' });
            sHybridFilePath = sHybridFilePath.TrimStart(new char[] { '/' });

            string HybridLocation = Options.sHybridLocation;
            string sHybridModFile = ZlpPathHelper.Combine(HybridLocation, sHybridFilePath);
            if (item.IsBlockFile && !item.IsBlockSource)
                sHybridModFile += ".zxd";
            if (item.IsFileCompressed)
                sHybridModFile += ".zip";

            if (ZlpIOHelper.FileExists(sHybridModFile))
                return sHybridModFile;

            // If the first try misses, the folder is shortened one level at a time: D:\H\sub is
            // tried, then D:\H, and the loop stops once the last backslash sits at index 2 or
            // less, so the drive root is never tried and a folder written only with '/' stops at
            // once. A hit is saved to Options.sHybridLocation for later calls; with no hit, the
            // last path built is returned even though it does not exist.
            while (true)
            {
                HybridLocation = HybridLocation.TrimEnd(new char[] { '\\', '/' });
                int nPos = HybridLocation.LastIndexOf("\\");
                if (nPos <= 2)
                    break;
                HybridLocation = HybridLocation.Remove(nPos);
                sHybridModFile = ZlpPathHelper.Combine(HybridLocation, sHybridFilePath);
                if (item.IsBlockFile && !item.IsBlockSource)
                    sHybridModFile += ".zxd";
                if (item.IsFileCompressed)
                    sHybridModFile += ".zip";

                if (ZlpIOHelper.FileExists(sHybridModFile))
                {
                    CoreStaticMembers.ologger.LogToFile(string.Format("Hybrid+ location changed from \"{0}\" to \"{1}\"",Options.sHybridLocation, HybridLocation));
                    Options.sHybridLocation = HybridLocation;
                    break;
                }
            }

            return sHybridModFile;
        }

        /// <summary>
        /// For each delta pair, takes the absolute size difference between block item and source,
        /// flat and compressed. When the restore list holds the key derived from the source id, the
        /// block item's full size in each total is replaced by that difference. Every pair then
        /// adds 10% of the two flat sizes to nTotalCopySize. Example: source 100 MB, block 120 MB:
        /// nDiff is 20 MB, the copy total drops by 120, gains 20, then gains 22 more.
        /// </summary>
        private void UpdateRestoreSize()
        {
            // Keys are copied first, so the loop reads a snapshot rather than enumerating the
            // dictionary.
            List<ulong> keys = new List<ulong>(_DeltaList.Keys);
            foreach (ulong k in keys)
            {
                DeltaItem d = GetItemFromDeltaListByID(k);
                ulong nDiff;
                ulong nZDiff;
                nDiff = (d.BLockItem.FileSizeFlat > d.BlockSourceItem.FileSizeFlat) ? (d.BLockItem.FileSizeFlat - d.BlockSourceItem.FileSizeFlat) : (d.BlockSourceItem.FileSizeFlat - d.BLockItem.FileSizeFlat);
                nZDiff = (d.BLockItem.FileSizeCompressed > d.BlockSourceItem.FileSizeCompressed) ? (d.BLockItem.FileSizeCompressed - d.BlockSourceItem.FileSizeCompressed) : (d.BlockSourceItem.FileSizeCompressed - d.BLockItem.FileSizeCompressed);

                // The same hash of the source id's decimal text is the second restore-list key
                // that FilterDeltaList removes for a pair.
                ulong kValue = Platform.ComputeHash(k.ToString());
                RestoreFileInfoItem item = GetItemInRestoreListByID(kValue);
                if (item != null && !string.IsNullOrEmpty(item.FilePath))
                {
                    nTotalCopySize -= d.BLockItem.FileSizeFlat;
                    nTotalCopySize += nDiff;
                    nTotalDownloadSize -= d.BLockItem.FileSizeCompressed;
                    nTotalDownloadSize += nZDiff;
                    if (!IsFilesRestore)
                    {
                        nTotalDBRestoreSize -= d.BLockItem.FileSizeFlat;
                        nTotalDBRestoreSize += nDiff;
                    }
                }

                ulong X3 = d.BlockSourceItem.FileSizeFlat + d.BLockItem.FileSizeFlat;
                // The cast truncates: 10% of 1,005 bytes adds 100.
                nTotalCopySize += (ulong)(X3 * 0.1);
            }
        }

        /// <summary>
        /// Decides, pair by pair, whether each delta pair stays. Pairs whose source has no
        /// FilePath, or whose two items disagree on the RSyncDelta flag, are removed from both
        /// lists. Pairs with no block item lose their delta entry and stay as plain items only if
        /// they still need downloading. Under RO don't-replace or 0, pairs whose block item needs
        /// no download are removed. UpdateRestoreSize then adjusts the totals.
        /// </summary>
        public void FilterDeltaList(bool bContinueCSRestore = false)
        {
            List<ulong> keys = new List<ulong>(_DeltaList.Keys);
            foreach (ulong k in keys)
            {
                DeltaItem d = GetItemFromDeltaListByID(k);
                bool bDeltaAlgo = true;
                if (d.HasBlockItem)
                {
                    // Example: a source flagged RSyncDelta with a block not flagged compares true
                    // with false, so bDeltaAlgo is false and the pair is dropped even though the
                    // source exists.
                    bool bSourceAlgoRsync = ((d.BlockSourceItem.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta);
                    bool bDeltaAlgoRsync = ((d.BLockItem.Flags & FileFlags.FlagsNumbers.RSyncDelta) == FileFlags.FlagsNumbers.RSyncDelta);

                    bDeltaAlgo = (bSourceAlgoRsync == bDeltaAlgoRsync);

                }

                if (string.IsNullOrEmpty(d.BlockSourceItem.FilePath) || !bDeltaAlgo)
                {
                    try
                    {
                        _RestoreList.Remove(k);
                    }
                    catch(Exception)
                    {
                    }

                    // Removes the entry under the source id and the one under the key derived from
                    // it, the key UpdateRestoreSize also looks up.
                    ulong kValue = Platform.ComputeHash(k.ToString());
                    try
                    {
                        _RestoreList.Remove(kValue);
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        _DeltaList.Remove(k);
                    }
                    catch (Exception)
                    {
                    }

                    // remove block file size from total
                    if (!string.IsNullOrEmpty(d.BLockItem.FilePath) || !bDeltaAlgo)
                    {
                        // The block item's sizes come off every total because its download and
                        // copy are no longer planned.
                        nTotalCopySize -= d.BLockItem.FileSizeFlat;
                        nTotalDownloadSize -= d.BLockItem.FileSizeCompressed;
                        if (!IsFilesRestore)
                            nTotalDBRestoreSize -= d.BLockItem.FileSizeFlat;
                        if (!bDeltaAlgo)
                        {
                            CoreStaticMembers.ologger.LogToFile("Source and delta differ in Delta algorithm used: " + d.BLockItem.FilePath, LogActionStatus.ERORR, LogActionType.FILE_CREATE);
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("Server returned a block file without its source -- skipping file: " + d.BLockItem.FilePath, LogActionStatus.ERORR, LogActionType.FILE_CREATE);
                        }
                    }
                }
                else
                {
                    // if it does not have block due to (originaly incremental restore or server not returning one)
                    if (!d.HasBlockItem)
                    {
                        // The delta entry goes first; the item stays in the restore list unless
                        // the download check below says it is not needed.
                        _DeltaList.Remove(k);
                        // Case of restoring incrementals (list includes delta files as well) but the delta contains no data, possible reason is the file was changed with diff page = 0 (1+W Min Backup Time)
                        // should be downloaded
                        RestoreFileInfoItem kfile = GetItemInRestoreListByID(k);
                        if (kfile != null && !string.IsNullOrEmpty(kfile.FilePath))
                        {
                            // verify download requirements: need to download [resume / restore only if different / restore & replace]
                            bool bFileAlreadyExists = false;
                            VerifyRestoreRequirements vfy = new VerifyRestoreRequirements();
                            // The check is made on the pair's source item, passed by ref so the
                            // verifier may update it.
                            if (!vfy.IsNeedDownloadItem(ref d.BlockSourceItem, Options, ref bFileAlreadyExists))
                            {
                                try
                                {
                                    _RestoreList.Remove(k);
                                }
                                catch(Exception)
                                {
                                }

                                ulong kValue = Platform.ComputeHash(k.ToString());
                                try
                                {
                                    _RestoreList.Remove(kValue);
                                }
                                catch (Exception)
                                {
                                }

                                try
                                {
                                    _DeltaList.Remove(k);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                // just try to remove the modifier
                                kfile.Flags &= ~FileFlags.FlagsNumbers.RestoreSkipNonRanged;
                                // Clearing both RestoreSkip flags on the stored item before saving
                                // it back means it re-enters the restore list, and the CS database
                                // in cold-storage jobs, without them.
                                kfile.Flags &= ~FileFlags.FlagsNumbers.RestoreSkipRanged;

                                // if a restore packet has more block files than verification skus in deltalist
                                // this might be due to the re-instalation of the client and the loss of the 
                                // block management manifests table -- or the client is registred under another account
                                // we need then to manually remove the delta files that have no base file
                                AddOrUpdateItemInRestoreList(k, kfile);
                            }
                        }
                    }
                    else
                    {
                        // A replace option of 0 is handled like RO_DONT_REPLACE; only then is the
                        // block item checked, and the pair removed when the verifier says no
                        // download is needed.
                        if (Options.RO == RestoreOptions.ReplaceOptions.RO_DONT_REPLACE || (Options.RO == 0)) // not replace -- mostly coming from guid restore
                        {
                            // verify download requirements: need to download [resume / restore only if different / restore & replace]
                            bool bFileAlreadyExists = false; // false just for param
                            VerifyRestoreRequirements vfy = new VerifyRestoreRequirements();
                            if (!vfy.IsNeedDownloadItem(ref d.BLockItem, Options, ref bFileAlreadyExists))
                            {
                                try
                                {
                                    _RestoreList.Remove(k);
                                }
                                catch(Exception)
                                {
                                }

                                ulong kValue = Platform.ComputeHash(k.ToString());
                                try
                                {
                                    _RestoreList.Remove(kValue);
                                }
                                catch (Exception)
                                {
                                }

                                try
                                {
                                    _DeltaList.Remove(k);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }

                    // check for sql special restore, the destination of a delta file might differ from
                    // the destination of the block file, we need to force the source file use the blocks file's destination
                    if (!string.IsNullOrEmpty(d.BLockItem.FilePath))
                    {
                        // Short-circuits, so the destination is built only when the block item has
                        // none; when one is available it is copied to the source item, so the
                        // rebuilt file goes where the block item would.
                        if (!string.IsNullOrEmpty(d.BLockItem.RestoreLocation) || VerifyRestoreRequirements.BuildRestoreDestiantion(ref d.BLockItem, Options))
                            d.BlockSourceItem.RestoreLocation = d.BLockItem.RestoreLocation;
                    }
                }
            }

            // Runs after filtering, so only pairs still in the delta list affect the totals.
            UpdateRestoreSize();
        }

        /// <summary>
        /// An empty FilePath or any exception gives ItemCorrupted. Only plain files in a files
        /// restore are checked against the destination; block items and database restores pass as
        /// Success. When the verifier says no download is needed, an existing file gives
        /// AccessDenied, which shares its value with InvalidPath, and otherwise NoNeedToDownload.
        /// </summary>
        public DownloadVerificationError VerifyFileDownload(ref RestoreFileInfoItem item, bool bSkipCacheCheck = false)
        {
            DownloadVerificationError err = DownloadVerificationError.Success;
            try
            {
                if (string.IsNullOrEmpty(item.FilePath))
                {
                    CoreStaticMembers.ologger.LogToFile("Item is not assigned in restore list, skip");
                    err = DownloadVerificationError.ItemCorrupted;
                }
                else
                {
                    if (IsFilesRestore && !item.IsBlockSource && !item.IsBlockFile)
                    {
                        // verify download requirements: need to download [resume / restore only if different / restore & replace]
                        bool bFileAlreadyExists = false; // false just for param
                        if (!_verify.IsNeedDownloadItem(ref item, Options, ref bFileAlreadyExists, bSkipCacheCheck))
                        {
                            if (bFileAlreadyExists)
                                err = DownloadVerificationError.AccessDenied;
                            else
                                err = DownloadVerificationError.NoNeedToDownload;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                err = DownloadVerificationError.ItemCorrupted;
            }
            return err;
        }

        public DownloadVerificationError VerifyHybridLocation(ref RestoreFileInfoItem item)
        {
            // Returns Success without checking when hybrid restore is off, no hybrid folder is
            // set, or this is a version restore.
            if (!Options.sRestoreHybrid || string.IsNullOrEmpty(Options.sHybridLocation) || IsVersionRestore)
                return DownloadVerificationError.Success;

            string sHybridFilePath = GetHybridPath(item);

            if (ZlpIOHelper.FileExists(sHybridFilePath))
            {
                ZlpFileInfo fi = new ZlpFileInfo(sHybridFilePath);
                // A hybrid copy whose last write time is within 60 seconds of ModDate, in either
                // direction, means no download: 45 s apart gives NoNeedToDownload, 90 s gives
                // Success. GetHybridPath above may also have moved Options.sHybridLocation up a
                // folder.
                if (Math.Abs((fi.LastWriteTime - item.ModDate).TotalSeconds) <= 60)
                {
                    return DownloadVerificationError.NoNeedToDownload;
                }
            }

            return DownloadVerificationError.Success;
        }
        #endregion

        #region SQL Restore Progress
        /// <summary>
        /// Polls every 300 ms; each call attaches OnProgressTimer again and replaces the server
        /// name used for polling.
        /// </summary>
        public void InitializeProgressTimer(string serverName)
        {
            _serverName = serverName;
            Progresstimer.Interval = 300;
            Progresstimer.Elapsed += OnProgressTimer;
            Progresstimer.Start();
        }

        /// <summary>
        /// Locked on this instance, and the timer is stopped while polling so ticks do not pile up;
        /// the finally block restarts it even after an error or when no restore is running.
        /// Example: FileSize 1,000,000 with TotalPerFile 250,000 and 40% reported puts the file at
        /// 400,000, so Diff is 150,000 and TotalDB grows by that much.
        /// </summary>
        public void OnProgressTimer(object sender, System.EventArgs e)
        {
            lock (this)
            {
                try
                {
                    if (bIsDBRstrOperationInProgress)
                    {
                        Progresstimer.Stop();
                        double dPercentComplete = _SQLRestore.GetRestorePercentComplete(_serverName);
                        Diff = FileSize * (dPercentComplete / 100) - TotalPerFile;
                        TotalPerFile = FileSize * (dPercentComplete / 100);
                        // Convert.ToUInt64 rounds Diff to a whole number; if the percentage falls,
                        // Diff is negative, and when it rounds below zero the conversion throws
                        // OverflowException and the tick is only logged, with TotalPerFile already
                        // holding the lower value.
                        TotalDB += Convert.ToUInt64(Diff);
                        // A new FileID adds its size once to TotalFilesSize; since only the last
                        // id is remembered, returning to an earlier id after another adds it
                        // again.
                        if (FileID != _lastSizedFileID)
                        {
                            TotalFilesSize += FileSize;
                            _lastSizedFileID = FileID;
                        }
                        eventWorkerDBRestoreProgress(TotalDB, TotalFilesSize, FileID);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting Backup progress percentage: ", ex);
                }
                finally
                {
                    Progresstimer.Start();
                }
            }
        }
        #endregion

        #region SQL DB progress
        /// <summary>
        /// Receives percentages from CreateBackupDB, which invokes it asynchronously with
        /// BeginInvoke.
        /// </summary>
        public delegate void DBProgressDelegate(double dPercentageComplete);
        public event DBProgressDelegate DBProgressEvent;
        #endregion
    }
}
