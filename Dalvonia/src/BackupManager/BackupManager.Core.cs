using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using System.Xml;
using GenieLog;
using LanreNor;
using ZetaLongPaths;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.DeltaManagers;
using Dalvonia.OnlineHandler;
using Dalvonia.Versioning;
using Dalvonia.ContinueBackupManager;

namespace Dalvonia.BackupManager
{
    // The core of the backup manager: its state, collaborators and events, the constructor the
    // scheduler calls, and the members the other pieces call but do not define.
    partial class BackupManager
    {
        #region Collaborators

        private Settings oSettings;
        private BackupList m_backupList;
        public FilesPopulator oFilesPopulator;
        private DataXMLHandler oCurrentIncludeHandler;
        private DataXMLHandler rulesHandler;
        private IBackupPlugin _ICompressorBackupPlugin;
        private IBackupPlugin _IHashGeneratorPlugin;
        private XmlDocument xdoc_CompressorPluginSettings;
        private XmlDocument xdoc_HashGeneratorPluginSettings;
        private DalvoniaWatcher.DalvoniaWatcher oWatcher;
        private VSSManager.VSSSnapshotManager _VSSManager;
        private xDeltaManager.xdeltaManager _BlManager;
        private RSyncManager _rsManager;
        private PreviousJobRecovery oRecoveryObject;
        private HybridFiltersManager _hybridFiltersManager;
        private FilesReportHelper _filesReportManager;
        private BackupDataArchiveManager _backupArchiveManager;
        private ColdStorageValidator _ColdStorageVal;
        private LanreNor.DataSelectionScaner.OCRValidator _ocrValidator;

        private Upload oUploadOnlineHandler;
        private Upload oThumbsUploadOnlineHandler;
        private GlobalDeDup oCheckDeDupOnlineHandler;
        private Dalvonia.newfolder onewfolderOnlineHandler;
        private RemoveFile oRemoveOnlineHandler;
        private Delete oPurgeOnlineHandler;
        private Rename oRenameOnlineHandler;

        private Thread oUploadThread;
        private Thread workerThread;
        private Thread _restartWatcherThread;
        private Thread _hybridReIndexThread;
        private readonly BackgroundWorker BackgroundBackup;

        #endregion

        #region Synchronisation

        private readonly ManualResetEvent mrePauseEvent = new ManualResetEvent(true);
        private readonly ManualResetEvent mreFailedFilesEvent = new ManualResetEvent(false);
        private ManualResetEvent eventCahcelimitReached = new ManualResetEvent(false);
        private readonly Semaphore oDeDupTempLimitSemaphore = new Semaphore(1, nMaxEntriesSize);

        private readonly object VssInstanceLock = new object();
        private readonly object PurgeLock = new object();
        private readonly object DBLock = new object();
        private readonly object extensionsLock = new object();
        private readonly object _coldStorageLock = new object();
        private readonly object _ocrLock = new object();
        private readonly object timerLockObject = new object();
        private readonly object ODeDupLockObject = new object();
        private readonly object OnewfolderLockObject = new object();
        public readonly object NextRunSync = new object();

        #endregion

        #region Timers

        private System.Timers.Timer oSendUIStatus;
        private System.Timers.Timer oOnlineDeleteTimer;
        private System.Timers.Timer oGlobalDeDupTimer;
        private System.Timers.Timer onewfolderTimer;
        private System.Timers.Timer oCheckRestartWatcherTimer;
        private System.Timers.Timer CheckUploadArchiveTimer;

        #endregion

        #region State

        public volatile bool bBackupManagerPaused;
        public volatile bool bBackupManagerResumed;
        public volatile bool bBackupManagerFinished;
        public volatile bool bBackupManagerWaiting;
        public volatile bool bBackupManagerCompleted;
        public volatile bool bBackupManagerAbortedStatus;
        public volatile bool bBackupManagerSoftAbortedStatus;
        public volatile bool bScanningStarted;
        public volatile bool bPopulationFinished;
        public volatile bool bProcessingStarted;
        public bool bRunBackupNow;
        public bool IsFirstSchedule;
        private bool bRunCheckDeDupNow;
        private bool bDedupQueCompleteRecieved = true;
        private bool bnewfolderCompleteRecieved = true;
        private bool bPopulatorEventSet;
        private bool bShouldStartOMForUpload = true;
        private bool bShouldStartOMForPurge = true;
        private bool bShouldStartOMForRename = true;
        private bool bShouldStartOMForCheckDeDup = true;
        private bool bShouldStartOMFornewfolder = true;
        private bool bLastCheckResult = true;
        private bool isForceStartNextTime;
        private volatile bool _bHybridReIndexStarted;
        private volatile bool _bHybridReIndexAborted;

        private int nConsumedFilesCount;
        private int nUploadedCountPerBackupRun;
        private int nBackupCacheFilesCount;
        private long lBackupCacheSize;
        private long MaximumAllowedCacheCount = 10000;
        private int nFirstTime;
        private int _lastDedupCount;
        private int nBackupCountSoFar;
        private long _totalReIndexCount;
        private long _totalReindexCountProcessed;
        private long _totalReindexSize;
        private long _totalReindexSizeProcessed;

        private double dTotalProgress;
        private double dCurrentSpeed;
        private double dCalculatedUploadSpeed;
        public double dSettingsInterval;

        public DateTime dtiNextBackupTime;
        public DateTime dtiBackupFinishTime;
        public DateTime dtiBackupStartTime;
        public DateTime LastHandledIntervalTime;
        private DateTime nLastCheckTime = DateTime.Now;
        private DateTime lastCheckTime = DateTime.MinValue;
        private DateTime _lastDedupThreadCheck = DateTime.Now;

        private const int CopyBufferSize = 1048576;
        private const long MinBlSize = Settings.MinBlSize;

        private List<string> aForcedVSSExtensions = new List<string>();
        private List<string> aBLExtensions = new List<string>();
        private List<string> _rename_delete_excludedExtensions = new List<string>();
        private List<string> _renameAutoExclude = new List<string>();
        private Dictionary<string, SkippedItems> DicSkippedFiles = new Dictionary<string, SkippedItems>();
        private List<DeletedFile> lstWatcherDeletedFiles = new List<DeletedFile>();
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();
        public Dictionary<string, SearchDir> m_searchDirectories = new Dictionary<string, SearchDir>();

        #endregion

        #region Events

        public event BackupManagerComplete BackupManagerCompleteEvent;
        public event BackupManagerProgress BackupManagerProgressEvent;
        public event BackupManagerSendUIStatus BackupManagerSendUIStatusEvent;
        public event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;
        public event BackupManagerUserFlagsUpdated BackupManagerBackupManagerUserFlagsUpdatedEvent;
        public event ScannerCompleted MainScannerCompletedEvent;
        public event DeletedFilesFromWebRecieved WebDeletedfilesRecievedEvent;
        public event CheckCacheDelegate CheckCache;
        public event FailedFilesProgressDelegate FailedFilesProgressEvent;
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;

        #endregion

        #region Plugins and their settings, set by the scheduler before Start

        public IBackupPlugin CompressorBackupPlugin
        {
            get { return _ICompressorBackupPlugin; }
            set { _ICompressorBackupPlugin = value; }
        }

        public XmlDocument CompressorPluginSettings
        {
            get { return xdoc_CompressorPluginSettings; }
            set { xdoc_CompressorPluginSettings = value; }
        }

        public IBackupPlugin HashGeneratorBackupPlugin
        {
            get { return _IHashGeneratorPlugin; }
            set { _IHashGeneratorPlugin = value; }
        }

        public XmlDocument HashGeneratorPluginSettings
        {
            get { return xdoc_HashGeneratorPluginSettings; }
            set { xdoc_HashGeneratorPluginSettings = value; }
        }

        #endregion

        #region Constructor

        public BackupManager(DataXMLHandler currentIncludeHandler, BackupList backupList)
        {
            oSettings = Settings.GetInstance();
            oCurrentIncludeHandler = currentIncludeHandler;
            rulesHandler = currentIncludeHandler;
            m_backupList = backupList;

            eventRunBackupNow = new AutoResetEvent(false);

            oFilesPopulator = new FilesPopulator(currentIncludeHandler, backupList);
            oFilesPopulator.PopulatorCompletedEvent += new FilesPopulator.PopulatorCompleted(oFilesPopulator_PopulatorCompletedEvent);

            _BlManager = new xDeltaManager.xdeltaManager();
            _rsManager = new RSyncManager();
            oRecoveryObject = new PreviousJobRecovery();
            _hybridFiltersManager = new HybridFiltersManager();
            _filesReportManager = new FilesReportHelper();

            aForcedVSSExtensions = oSettings.GetForcedVSSExts();
            aBLExtensions = oSettings.GetForcedBlockLevelExts();
            _rename_delete_excludedExtensions = SplitList(oSettings._Configurations.RenameExcludedExtensions, true);
            _renameAutoExclude = SplitList(oSettings._Configurations.RenameExclude, false);

            BackgroundBackup = new BackgroundWorker();
            BackgroundBackup.WorkerSupportsCancellation = true;
            BackgroundBackup.DoWork += new DoWorkEventHandler(OnBackupManager_DoWork);
            BackgroundBackup.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnBackupManager_Completed);

            vLoadBackupSettings();
        }

        // A ';' or ',' separated settings value as a list; extensions lose their leading dot and are lower case.
        private static List<string> SplitList(string value, bool bExtensions)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(value))
                return result;
            foreach (string part in value.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = part.Trim();
                if (bExtensions)
                    item = item.TrimStart('.').ToLower();
                if (item.Length > 0)
                    result.Add(item);
            }
            return result;
        }

        #endregion

        #region Backup thread

        private bool IsBackupThreadRunning()
        {
            return BackgroundBackup.IsBusy || (workerThread != null && workerThread.IsAlive);
        }

        // Wakes every wait of DoBackup so that it sees the abort, then ends its thread.
        private void AbortBackgroundWorker()
        {
            eventRunBackupNow.Set();
            mrePauseEvent.Set();
            if (eventCahcelimitReached != null)
                eventCahcelimitReached.Set();
            if (oFilesPopulator != null)
                oFilesPopulator.MrePopulaterStart.Set();

            Thread worker = workerThread;
            if (worker != null && worker.IsAlive && worker.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                if (!worker.Join(5000))
                {
                    CoreStaticMembers.ologger.LogError("Aborting backup worker thread: " + worker.Name);
                    worker.Abort();
                }
            }
        }

        #endregion

        #region Timers

        // Sends the status of the run to the UI once a second.
        private void oSendUIStatus_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (bBackupManagerAborted || BackupManagerSendUIStatusEvent == null)
                return;
            try
            {
                BackupStatus oBackupStatus = new BackupStatus();
                oBackupStatus.nPendingFilesCount = m_backupList == null ? 0 : m_backupList.GetCount();
                oBackupStatus.skippedFilesCount = DicSkippedFiles.Count;
                oBackupStatus.enumCurrentPLevel = ProtectionLevel.Updated;
                oBackupStatus.dtiLastBackupRun = dtiBackupFinishTime;
                oBackupStatus.dtiLastDBBackupRun = DateTime.MinValue;
                oBackupStatus.dtiNextBackupRun = dtiNextBackupTime;
                oBackupStatus.nTotalFileBackedUp = CoreStaticMembers.oVersioningManager == null ? 0 : CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Count;
                oBackupStatus.bPendingCountLimitReached = m_backupList != null && m_backupList.bBackupListLimitReached;
                oBackupStatus.dSpeedinBytes = dCalculatedUploadSpeed;
                BackupManagerSendUIStatusEvent(oBackupStatus);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed sending backup status", ex);
            }
        }

        // Renames seen by the watcher are applied to the versioning DB and sent to the server.
        private void oRenameTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            if (bBackupManagerAborted || CoreStaticMembers.oVersioningManager == null || m_backupList == null)
                return;

            System.Timers.Timer timer = sender as System.Timers.Timer;
            if (timer != null)
                timer.Enabled = false;
            try
            {
                List<RenamedPath> lstRenamed = GetRenamedPaths();
                if (lstRenamed.Count > 0)
                {
                    CoreStaticMembers.oVersioningManager.HandleRenamedItems(lstRenamed);
                    vStartOnlineManagerRenameThread(lstRenamed);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed handling renamed files", ex);
            }
            finally
            {
                if (timer != null && !bBackupManagerAborted)
                    timer.Enabled = true;
            }
        }

        // Uploads the archive of the application's own data once a day.
        private void OnCheckUploadArchive(object sender, ElapsedEventArgs e)
        {
            if (bBackupManagerAborted || bBackupManagerPaused)
                return;
            try
            {
                Settings settings = Settings.GetInstance();
                settings.LoadArchiveConfig();
                if ((DateTime.Now - settings.archiveConfig.lastArchiveUploadDate).TotalHours < 24)
                    return;

                CoreStaticMembers.ologger.LogToFile("Uploading the data archive");
                _backupArchiveManager = new BackupDataArchiveManager();
                _backupArchiveManager.ArchiveBackupData();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed uploading the data archive", ex);
            }
        }

        #endregion

        #region Upload and dedup handlers

        private void oUploadOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("Upload queue complete received", LogActionStatus.Info, LogActionType.file_upload);
            bShouldStartOMForUpload = true;
        }

        // Files uploaded from the cache: recorded in the versioning DB, copied to the hybrid folder,
        // and taken off the pending list; a failed upload goes back to the list as skipped.
        private void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  oUploadOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Information, LogActionType.Code);

            for (int i = 0; i < filesName.Length; i++)
            {
                if (bBackupManagerAborted)
                    return;

                string sDecodedFilePath = sDecodeFrom64(filesName[i].sFileName);

                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(new ZlpFileInfo(sDecodedFilePath));

                if (Interlocked.Decrement(ref nBackupCacheFilesCount) < 0)
                    Interlocked.Exchange(ref nBackupCacheFilesCount, 0);

                if (errorCode[i] == 0)
                {
                    if (CoreStaticMembers.oVersioningManager != null)
                        CoreStaticMembers.oVersioningManager.AddItem(sDecodedFilePath, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                    else
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");

                    _filesReportManager.AddFile(sDecodedFilePath, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                    Interlocked.Increment(ref nBackupCountSoFar);

                    try
                    {
                        if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
                            ApplyHybridBackup(filesName[i], sDecodedFilePath, true, false, true, "");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed hybrid copy of: " + sDecodedFilePath, ex);
                    }

                    lock (DicSkippedFiles)
                    {
                        DicSkippedFiles.Remove(sDecodedFilePath.ToLower());
                    }
                }
                else
                {
                    _filesReportManager.AddFile(sDecodedFilePath, FilesReportHelper.FileState.Failed, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                    lock (DicSkippedFiles)
                    {
                        if (ZlpIOHelper.FileExists(sDecodedFilePath) && !DicSkippedFiles.ContainsKey(sDecodedFilePath.ToLower()))
                        {
                            BackupItem bitem = new BackupItem(new ZlpFileInfo(sDecodedFilePath), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sDecodedFilePath.ToLower(), new SkippedItems(bitem, PendingReason.FailedUpload));
                            m_backupList.AddEntry(bitem.fsiFile, false, PendingReason.FailedUpload);
                        }
                    }
                }
            }

            nUploadedCountPerBackupRun += filesName.Length;
            if (oFilesPopulator.nPopulatedCount > 0)
            {
                dTotalProgress = (nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100;
                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;
                }
            }

            if (!bBackupCachelimitReached(false) && eventCahcelimitReached != null)
                eventCahcelimitReached.Set();

            if (CheckCache != null)
                CheckCache();

            CoreStaticMembers.ologger.LogToFile("End  oUploadOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, LogActionStatus.Information, LogActionType.Code);
        }

        private void oCheckDeDupOnlineHandler_DeDuplicationFailedEvent(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsFolder)
        {
            vCompressFilesNotOnServer(filesName, sArrFilesIDzFromServer, bIsFolder);
        }

        private void onewfolderOnlineHandler_DeDuplicationFailedEvent(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsFolder)
        {
            vCompressFilesNotOnServer(filesName, sArrFilesIDzFromServer, bIsFolder);
        }

        // The server does not hold these files: each is compressed (and encrypted) into the backup
        // cache, from where the upload handler sends it. A file is named by its metadata file in the
        // dedup (or folders) temp folder, which is removed once the file is handed on.
        private void vCompressFilesNotOnServer(string[] filesName, string[] sArrFilesIDzFromServer, bool bIsFolder)
        {
            for (int i = 0; i < filesName.Length; i++)
            {
                if (bBackupManagerAborted)
                    return;

                string sTempFolder = bIsFolder ? CoreStaticMembers.oSettings.FoldersTempFolderPath : CoreStaticMembers.oSettings.DeDupTempFolderPath;
                string sGsxmlPath = ZlpPathHelper.Combine(sTempFolder, ZlpPathHelper.GetFileNameFromFilePath(filesName[i]));
                if (!sGsxmlPath.EndsWith(".gsxml", StringComparison.OrdinalIgnoreCase))
                    sGsxmlPath += ".gsxml";

                string sFilePath = ZlpIOHelper.FileExists(sGsxmlPath) ? sGetFilePathFromGSXMl(sGsxmlPath) : filesName[i];
                if (string.IsNullOrEmpty(sFilePath))
                    continue;

                try
                {
                    if (bIsFolder || !ZlpIOHelper.FileExists(sFilePath))
                    {
                        if (!ZlpIOHelper.DirectoryExists(sFilePath) && !ZlpIOHelper.FileExists(sFilePath))
                            m_backupList.RemoveEntry(new ZlpFileInfo(sFilePath));
                        continue;
                    }

                    bool bAborted;
                    string sFileIDFromServer = (sArrFilesIDzFromServer != null && i < sArrFilesIDzFromServer.Length) ? sArrFilesIDzFromServer[i] : null;
                    CompressorFileInfo oFileInfo = new CompressorFileInfo() { SourceFileInfo = new ZlpFileInfo(sFilePath), sOriginalFilePath = sFilePath };
                    _ICompressorBackupPlugin.vProcessFile(oFileInfo, Platform.ComputeHashEx(sFilePath).ToString(), true, out bAborted, _ColdStorageVal, _ocrValidator, false, sFileIDFromServer);
                    if (!bAborted)
                        Interlocked.Increment(ref nBackupCacheFilesCount);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed compressing file for upload: " + sFilePath, ex);
                }
                finally
                {
                    if (!bIsFolder && ZlpIOHelper.FileExists(sGsxmlPath))
                    {
                        ZlpIOHelper.DeleteFile(sGsxmlPath);
                        try { oDeDupTempLimitSemaphore.Release(); }
                        catch (SemaphoreFullException) { }
                        catch (ObjectDisposedException) { }
                    }
                }
            }
        }

        #endregion

        #region Hybrid re-index

        public void StartHybridReIndex()
        {
            if (_bHybridReIndexStarted)
                return;
            _bHybridReIndexStarted = true;
            _bHybridReIndexAborted = false;
            _totalReIndexCount = 0;
            _totalReindexCountProcessed = 0;
            _totalReindexSize = 0;
            _totalReindexSizeProcessed = 0;

            _hybridReIndexThread = new Thread(() =>
            {
                try
                {
                    ReIndexHybridBackup();
                }
                finally
                {
                    _bHybridReIndexStarted = false;
                    if (!bBackupManagerAborted)
                        Resume();
                }
            });
            _hybridReIndexThread.Start();
            _hybridReIndexThread.Join();
        }

        public void AbortHybridReIndexing()
        {
            _bHybridReIndexAborted = true;
        }

        private bool IsHybridReindexingAborted()
        {
            return _bHybridReIndexAborted;
        }

        // A backed-up file goes to the hybrid folder when it still exists and the hybrid filters take it.
        private bool ShouldFileBeReIndexedInHybrid(VersioningInfoEx info, string path)
        {
            return ZlpIOHelper.FileExists(path) && _hybridFiltersManager.IsFileIncludedInHybrid(path);
        }

        // Reports the re-index progress by size (by count when sizes are zero), at most once a second.
        private void ReindexProgress(long countProcessed, long sizeProcessed, long totalCount, long totalSize, bool bFinished)
        {
            if (!bFinished && (DateTime.Now - lastReIndexProgressSent).TotalSeconds < 1)
                return;
            lastReIndexProgressSent = DateTime.Now;

            int nPercentage;
            if (bFinished)
                nPercentage = 100;
            else if (totalSize > 0)
                nPercentage = (int)Math.Min(100, sizeProcessed * 100 / totalSize);
            else if (totalCount > 0)
                nPercentage = (int)Math.Min(100, countProcessed * 100 / totalCount);
            else
                nPercentage = 0;

            HybridReindexProgressDelegate handler = HybridReindexProgressEvent;
            if (handler != null)
                handler(nPercentage, totalCount, totalSize);
        }

        #endregion

        #region Failed files

        // Files backed up by this run so far; the count starts again when resetCount is set.
        public int GetBackupCountSoFar(bool resetCount)
        {
            if (resetCount)
                return Interlocked.Exchange(ref nBackupCountSoFar, 0);
            return nBackupCountSoFar;
        }

        private List<InsertFailedBackedUpFiles.FailedFileInfo> GetSkippedFilesInfo()
        {
            List<InsertFailedBackedUpFiles.FailedFileInfo> files = new List<InsertFailedBackedUpFiles.FailedFileInfo>();
            lock (DicSkippedFiles)
            {
                foreach (SkippedItems item in DicSkippedFiles.Values)
                {
                    if (item.Item == null || item.Item.fsiFile == null)
                        continue;
                    InsertFailedBackedUpFiles.FailedFileInfo info = new InsertFailedBackedUpFiles.FailedFileInfo();
                    info.FilePath = item.Item.fsiFile.FullName;
                    info.Reason = item.Reason;
                    info.Status = FailedBackedUpFilesStatus.Failed;
                    files.Add(info);
                }
            }
            return files;
        }

        // Sends the files skipped by this run to the server's list of failed files.
        public void InsertFailedBackedUpFiles()
        {
            try
            {
                List<InsertFailedBackedUpFiles.FailedFileInfo> files = GetSkippedFilesInfo();
                if (files.Count == 0)
                    return;
                InsertFailedBackedUpFiles handler = new InsertFailedBackedUpFiles();
                handler.IsUpdate = false;
                handler.TotalFailedFiles = files.Count;
                handler.SetFiles(files);
                handler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oFailedFilesHandler_OnlineHandlerErrorEvent);
                MachineInfo oMachineInfo = new MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                handler.vSendOnlineHandlerRequest(oMachineInfo);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed sending failed files", ex);
            }
        }

        public void SendFailedFiles()
        {
            if (bBackupManagerAborted)
                return;
            new Thread(InsertFailedBackedUpFiles).Start();
        }

        // Lists the server's failed files; those ignored from the web and those un-ignored are
        // handed to FailedFilesProgressEvent.
        public void GetFailedBackedUpFiles()
        {
            new Thread(() =>
            {
                try
                {
                    GetFailedBackedUpFiles handler = new GetFailedBackedUpFiles();
                    handler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oFailedFilesHandler_OnlineHandlerErrorEvent);
                    handler.eventFailedFilesComplete += new GetFailedBackedUpFiles.ListFailedFilesComplete(oGetFailedFiles_Complete);
                    MachineInfo oMachineInfo = new MachineInfo();
                    oMachineInfo.bloadMachineInfoFromDisk();
                    handler.GetFilesList(oMachineInfo);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed listing failed files", ex);
                }
            }).Start();
        }

        private void oGetFailedFiles_Complete(DalvoniaErrorCodes code, List<GetFailedBackedUpFiles.FailedFileInfo> items)
        {
            List<string> lstIgnored = new List<string>();
            List<GetFailedBackedUpFiles.FailedFileInfo> lstUnIgnored = new List<GetFailedBackedUpFiles.FailedFileInfo>();
            foreach (GetFailedBackedUpFiles.FailedFileInfo item in items)
            {
                if (item.Status == FailedBackedUpFilesStatus.IgnoredFromWeb)
                    lstIgnored.Add(item.FilePath);
                else if (item.Status == FailedBackedUpFilesStatus.UnIgnored)
                    lstUnIgnored.Add(item);
            }

            FailedFilesProgressDelegate handler = FailedFilesProgressEvent;
            if (handler != null)
                handler(lstIgnored, lstUnIgnored);
        }

        private void oFailedFilesHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogError("Failed files request failed with error: " + enumErrorCode);
        }

        // Files ignored from the web are taken off the pending and skipped lists.
        public void vRemoveFilesIgnoredFromWebThread(List<string> IgnoredFiles)
        {
            if (IgnoredFiles == null || IgnoredFiles.Count == 0)
                return;
            new Thread(() =>
            {
                foreach (string path in IgnoredFiles)
                {
                    try
                    {
                        m_backupList.RemoveEntry(new ZlpFileInfo(path));
                        lock (DicSkippedFiles)
                        {
                            DicSkippedFiles.Remove(path.ToLower());
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed removing ignored file: " + path, ex);
                    }
                }
            }).Start();
        }

        // Files un-ignored from the web go back to the pending list with their reason.
        public void vAddFilesUnIgnoredThread(List<GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles)
        {
            if (UnIgnoredFiles == null || UnIgnoredFiles.Count == 0)
                return;
            new Thread(() =>
            {
                foreach (GetFailedBackedUpFiles.FailedFileInfo info in UnIgnoredFiles)
                {
                    try
                    {
                        if (ZlpIOHelper.FileExists(info.FilePath))
                            m_backupList.AddEntry(new ZlpFileInfo(info.FilePath), true, info.Reason);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed adding un-ignored file: " + info.FilePath, ex);
                    }
                }
            }).Start();
        }

        public void setMreFailedFilesEvent()
        {
            mreFailedFilesEvent.Set();
        }

        #endregion
    }
}
