/*
 * Wraps one BackupScheduler: its public methods mostly check that the scheduler exists and pass
 * the call on, and its private handlers re-raise the scheduler's events on matching public events.
 * The static InitLogAndSettings builds the process-wide settings, logger, icon overlay handler and
 * CSE handler in CoreStaticMembers once, under a lock; the constructor calls it before creating
 * the scheduler. Other members work out whether the current time falls inside the configured
 * backup window, switch the CPU mode, and re-index a hybrid backup while saving and then restoring
 * the backup state. Two server round-trips (LMF then CMF, and Verify then ConfirmVerify) run as
 * chains of steps. Each failed step restarts itself on a new thread after a five-minute timer, and
 * a ManualResetEvent reports whether the chain is still running.
 */
using System;
using System.Collections.Generic;
using LanreNor;
using Dalvonia.BackupManager;
using System.Reflection;
using Dalvonia.CommonTypes;
using GenieLog;
using Dalvonia.Scheduler;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.OnlineHandler;
using static Dalvonia.SQLBackupManager.SharedClass;
using static LanreNor.SharedEvents;
using System.Diagnostics;


namespace Dalvonia
{
    public class DalvoniaBackupManager
    {
        /// <summary>
        /// Assigned only in the constructor; the null checks throughout guard calls made on an
        /// instance whose scheduler was never set.
        /// </summary>
        BackupScheduler oScheduler;
        /// <summary>
        /// Starts at the enum's default value and is set to Running by vStartCESJob or Stopped by
        /// the CSE finalizing handler. vStartCESJob passes the old value to the scheduler before
        /// overwriting it.
        /// </summary>
        CSEStatus enumCurrentCSEStatus;

        /// <summary>
        /// Raised from HybridReindexProgress, which relays the scheduler's progress while
        /// ReIndexHybridBackup runs.
        /// </summary>
        public delegate void HybridReindexProgressDelegate(int Percentage, long totalFiles, long totalSize);
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;

        private delegate void PreogressDelegate(List<string> IgnoredFiles, List<Dalvonia.OnlineHandler.GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles);
        /// <summary>
        /// Filled lazily, on the first FailedFilesProgress call, with a delegate that points back
        /// at that same method.
        /// </summary>
        PreogressDelegate _delProgress = null;


        #region Variable declearation
        /// <summary>
        /// These events re-publish the scheduler events with the same signatures.
        /// _actionOnPendingsComplete is instead raised by this class after edits to the pending
        /// list.
        /// </summary>
        public event ActionCompeleteDelegate _actionComplete;
        public event ActionErrorDelegate _actionError;
        public event ActionProgressDelegate _actionProgress;
        public event BackupManagerSendUIStatusDelegate _SendUIStatus;
        public event BackupManagerSendUIStatusDelegate _SendSQLUIStatus;
        public event BackupProgressDelegate _BackupProgress;
        public event ActionCompeleteDelegate _actionOnPendingsComplete;
        public event UserFlagsUpdate _UserUpdateFlagsComplete;
        public event CheckCacheDelegate CheckCache;
        int nSigFileCount = 0;
        #endregion


        /// <summary>
        /// Shared static setup must run first so CoreStaticMembers.ologger exists before anything
        /// here logs. After that, every scheduler event this class relays is hooked.
        /// </summary>
        public DalvoniaBackupManager()
        {
            InitLogAndSettings();

            oScheduler = new BackupScheduler();
            // Most subscriptions route to a one-line relay. The deleted-files and CheckCache
            // handlers do their own work instead.
            oScheduler._actionError += new ActionErrorDelegate(oScheduler__actionError);
            oScheduler._actionComplete += new ActionCompeleteDelegate(oScheduler__actionComplete);
            oScheduler._actionProgress += new ActionProgressDelegate(oScheduler__actionProgress);
            oScheduler._SendUIStatus += new BackupManagerSendUIStatusDelegate(oScheduler___SendUIStatus);
            oScheduler._SendSQLUIStatus += new BackupManagerSendUIStatusDelegate(oScheduler___SendSQLStatus);
            oScheduler._SendBackupProgress += new BackupProgressDelegate(oScheduler__SendBackupProgress);
            oScheduler._UserFlagsUpdated += oScheduler__UserFlagsUpdated;
            oScheduler._DeletedFilesFromWebRecievedEvent += oScheduler__DeletedFilesFromWebRecievedEvent;

            oScheduler.CheckCache += oScheduler_CheckCache;
        }
        /// <summary>
        /// Runs on the finalizer thread at a time the garbage collector chooses, stopping the
        /// manual watcher and the schedule timer the scheduler may still be running.
        /// </summary>
        ~DalvoniaBackupManager()
        {
            if (oScheduler != null)
            {
                oScheduler.vStopManualWatcher();
                oScheduler.vStopScheduleTimer();
            }
        }

        /// <summary>
        /// BeginInvoke starts the subscriber asynchronously with no callback or state, so the
        /// scheduler's thread returns without waiting for the cache check.
        /// </summary>
        void oScheduler_CheckCache()
        {
            if (CheckCache != null)
                CheckCache.BeginInvoke(null, null);
        }

        /// <summary>
        /// The list of files deleted on the web is not read here. The handler only queues one item
        /// through a DataQueueHandler bound to this manager.
        /// </summary>
        void oScheduler__DeletedFilesFromWebRecievedEvent(List<string> lstWebDeletedfiles)
        {
            DataQueueHandler queHandler = new DataQueueHandler(this);
            queHandler.AddQueueItem();
        }

        void oScheduler__UserFlagsUpdated(int nFlags)
        {
            if (_UserUpdateFlagsComplete != null)
            {
                _UserUpdateFlagsComplete(nFlags);
            }
        }

        /// <summary>
        /// Does nothing when the overlay is disabled, because InitLogAndSettings leaves
        /// oIconOverlayhandler null in that case. Exceptions from the save are swallowed.
        /// </summary>
        public void vSaveOvelrayStatePath()
        {
            try
            {
                if (CoreStaticMembers.oIconOverlayhandler != null)
                {
                    CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
                }
            }
            catch (System.Exception ex)
            {


            }
        }

        /// <summary>
        /// Same guard and exception handling as vSaveOvelrayStatePath, applied to stopping the
        /// overlay engine.
        /// </summary>
        public void vStopOvelrayEngine()
        {
            try
            {
                if (CoreStaticMembers.oIconOverlayhandler != null)
                {
                    CoreStaticMembers.oIconOverlayhandler.vStopOvelrayEngine();
                }
            }
            catch (System.Exception ex)
            {

            }
        }

        public void vReloadLogSettings()
        {
            try
            {
                // Takes the same lock as InitLogAndSettings, so a reload cannot interleave with
                // first-time initialisation.
                lock (_LogInitLock)
                {

                    // The logger's enable flag is copied from the current configuration before the
                    // global settings are reloaded under the default log file name. Any failure is
                    // swallowed and the previous settings stay in place.
                    CoreStaticMembers.ologger._settings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;
                    CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt");
                }
            }
            catch
            {
            }
        }

        void oScheduler__SendBackupProgress(BackupProgressInfo oProgressInfo)
        {
            if (_BackupProgress != null)
                _BackupProgress(oProgressInfo);
        }

        /// <summary>
        /// Static, so one lock is shared by every instance and by the static initialiser.
        /// </summary>
        static object _LogInitLock = new object();

        /// <summary>
        /// Safe to call repeatedly: only the first call that finds both ologger and oSettings null
        /// does any work, so later constructors skip straight through. If settings loading throws,
        /// the catch resets oSettings because no logger exists yet, and the next call tries again.
        /// Once the logger has been created, a later exception leaves both fields set and the block
        /// never reruns.
        /// </summary>
        public static void InitLogAndSettings(string sLogFileName = "MainLog.txt", bool isService = false)
        {
            lock (_LogInitLock)
            {
                try
                {
                    // Both fields must be null; if only one of them is set, nothing here runs.
                    if (CoreStaticMembers.ologger == null && CoreStaticMembers.oSettings == null)
                    {
                        CoreStaticMembers.oSettings = new GlobalSettings();
                        // A return of -99 is treated as a failed load. The thrown exception is
                        // caught below, which resets oSettings so initialisation can be retried.
                        if (CoreStaticMembers.oSettings.nLoadGlobalSettings(sLogFileName, isService) == -99)
                        {
                            throw new Exception("Error While Reading Settings Ex Message ::: " + CoreStaticMembers.oSettings.ErrorMessage);
                        }

                        // The logger is built from the settings just loaded, so it must come after
                        // the load succeeds.
                        CoreStaticMembers.ologger = new GenieLog.Logger("DalvoniaCore", CoreStaticMembers.oSettings.logSettings);

                        CoreStaticMembers.ologger.LogToFile("Log Init");

                        // Machine details are written once per successful initialisation, right
                        // after the "Log Init" line.
                        CoreStaticMembers.ologger.LogToFile("OS Version: " + System.Environment.OSVersion.VersionString);
                        CoreStaticMembers.ologger.LogToFile("Machine Name: " + System.Environment.MachineName);
                        CoreStaticMembers.ologger.LogToFile("Processor Count: " + System.Environment.ProcessorCount.ToString());
                        CoreStaticMembers.ologger.LogToFile("Processor Architecture: " + System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
                        CoreStaticMembers.ologger.LogToFile("Processor Type: " + System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));

                        // The overlay engine starts only when it is enabled and not already
                        // created. A start failure is logged rather than rethrown, so the CSE
                        // handler is still created below.
                        if (Dalvonia.Settings.GetInstance().EnableOverlay())
                        {
                            if (CoreStaticMembers.oIconOverlayhandler == null)
                            {
                                try
                                {
                                    CoreStaticMembers.oIconOverlayhandler = new IconOverlyHandler();

                                    CoreStaticMembers.oIconOverlayhandler.vStartIconOvelyEngine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.OvelayStateXMLPath);
                                }
                                catch (Exception ee)
                                {

                                    CoreStaticMembers.ologger.LogToFile
                                        (
                                        "Error on starting IconOverly ..... " + ee.Message
                                        , GenieLog.LogActionStatus.Error
                                        , GenieLog.LogActionType.ThreadStarting
                                    );
                                }
                            }
                        }
                        else
                        {
                            // With the overlay disabled, the shared reference is cleared so the
                            // overlay save and stop methods become no-ops.
                            CoreStaticMembers.oIconOverlayhandler = null;
                        }

                        if (CoreStaticMembers.oCSHandler == null)
                        {
                            // Created once per process; vStartCESJob later calls vCreateNewGUID on
                            // it without a null check.
                            CoreStaticMembers.oCSHandler = new Dalvonia.BackupManager.CSEHandler();
                        }
                    }
                }
                catch
                {
                    // A failure before the logger exists leaves oSettings null as well, putting
                    // both fields back in the "not initialised" state that the guard above tests
                    // for.
                    if (CoreStaticMembers.ologger == null)
                        CoreStaticMembers.oSettings = null;
                }
            }
        }

        /// <summary>
        /// Returns 0 instead of throwing when there is no scheduler.
        /// </summary>
        public long GetTotalBackupCount()
        {
            if (oScheduler == null)
                return 0;

            return oScheduler.GetTotalBackupCount();
        }

        /// <summary>
        /// The short-circuit &amp;&amp; means the scheduler is only queried when it exists; with no
        /// scheduler the answer is false.
        /// </summary>
        public bool IsBackupDBLoaded()
        {
            return (oScheduler != null) && (oScheduler.IsBackupDBLoaded());
        }

        public bool IsBackupInitialized()
        {
            return (oScheduler != null) && (oScheduler.IsBackupInitialized());
        }

        public bool IsSQLBackupInitialized()
        {
            return (oScheduler != null) && (oScheduler.IsSQLBackupInitialized());
        }

        /// <summary>
        /// This method and the two below call the scheduler directly, with no null guard.
        /// </summary>
        public int GetBackupRunCountSoFar(bool resetCount)
        {
            return oScheduler.GetBackupCountSoFar(resetCount);
        }
        public void SendFailedFiles()
        {
            oScheduler.SendFailedFiles();
        }
        public void InsertFailedBackedUpFiles()
        {
            oScheduler.InsertFailedBackedUpFiles();
        }
        public void GetFailedBackedUpFiles()
        {
            // Removing first and then adding keeps exactly one subscription across repeated calls.
            // Removing a handler that is not attached does nothing.
            oScheduler.FailedFilesProgressEvent -= new BackupScheduler.FailedFilesProgressDelegate(FailedFilesProgress);
            oScheduler.FailedFilesProgressEvent += new BackupScheduler.FailedFilesProgressDelegate(FailedFilesProgress);

            // Results arrive later through FailedFilesProgress, not as a return value.
            oScheduler.GetFailedBackedUpFiles();
        }

        /// <summary>
        /// Handles one batch of failed-file results. It queues an item through a DataQueueHandler,
        /// then has the scheduler drop files the web marked as ignored before it adds back the
        /// un-ignored ones. Any exception in this sequence is swallowed.
        /// </summary>
        private void FailedFilesProgress(List<string> IgnoredFiles, List<Dalvonia.OnlineHandler.GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles)
        {
            try
            {
                if (_delProgress == null)
                {
                    _delProgress = new PreogressDelegate(FailedFilesProgress);
                }

                DataQueueHandler ddd = new DataQueueHandler(this);
                ddd.AddQueueItem();


                oScheduler.vRemoveFilesIgnoredFromWebThread(IgnoredFiles);
                oScheduler.vAddFilesUnIgnoredThread(UnIgnoredFiles);
            }
            catch (Exception ex)
            {
            }
        }

        public void setMreFailedFilesEvent()
        {
            oScheduler.setMreFailedFilesEvent();
        }

        /// <summary>
        /// Besides returning the status, this stores it in
        /// CoreStaticMembers.oCurrentBackupManagerState, so other readers of that field see the
        /// last polled value.
        /// </summary>
        public BackupManagerStatus GetBackupManagerStatus()
        {
            return (CoreStaticMembers.oCurrentBackupManagerState = oScheduler.GetBackupManagerStatus());
        }

        /// <summary>
        /// A paged search. The view mode is read from BackupList.SelectedMode at call time, and the
        /// initial lastMarker of 0 is overwritten by the scheduler's out value.
        /// </summary>
        public List<PendingViewItem> lstGetPendingFilesListWithMarker(string filter, long marker, int limit, out long lastMarker, out bool IsThereMore)
        {
            lastMarker = 0;
            var vm = BackupList.SelectedMode;

            return oScheduler.SearchPendingFiles(filter, vm, out lastMarker, out IsThereMore, marker, limit);
        }

        /// <summary>
        /// Chooses between a capped search and the full list. In skipped mode, or with a non-empty
        /// filter, it searches from marker 0 with a limit of 1000 and drops the paging outputs.
        /// Only an empty filter in another mode returns the full list. Example: filter "" in
        /// skipped mode goes to the capped search, while filter "" in any other mode returns the
        /// full list.
        /// </summary>
        public List<PendingViewItem> lstGetPendingFilesList(string filter = "")
        {
            var vm = BackupList.SelectedMode;

            long lastMarker;
            bool IsThereMore;

            if (vm == ViewMode.skippedMode)
            {
                return oScheduler.SearchPendingFiles(filter, vm, out lastMarker, out IsThereMore, 0, 1000);
            }

            if (!string.IsNullOrEmpty(filter))
                return oScheduler.SearchPendingFiles(filter, vm, out lastMarker, out IsThereMore, 0, 1000);


            return oScheduler.lstGetPendingFilesList(filter);
        }



        /// <summary>
        /// The argument is typed object but must be a List&lt;string&gt;; any other type throws
        /// InvalidCastException at the cast.
        /// </summary>
        public void vSkipFileFromPending(object sFilePath)
        {
            if (oScheduler != null)
            {
                oScheduler.vSkipFileFromPendingList((List<string>)sFilePath);
            }

            // Completion is reported as Success even when there is no scheduler and nothing was
            // skipped.
            if (_actionOnPendingsComplete != null)
            {
                _actionOnPendingsComplete(DalvoniaErrorCodes.Success, null);
            }
        }

        public void vPassDeletedFiles(List<string> sFilePath)
        {
            if (oScheduler != null)
            {
                oScheduler.vPassDeletedFiles(sFilePath);
            }
        }

        /// <summary>
        /// Same contract as vSkipFileFromPending: the object must be a List&lt;string&gt;, and
        /// Success is always raised afterwards.
        /// </summary>
        public void vRemoveFileFromPending(object sFilePath)
        {
            if (oScheduler != null)
            {
                oScheduler.vRemoveFileFromBackup((List<string>)sFilePath);
            }

            if (_actionOnPendingsComplete != null)
            {
                _actionOnPendingsComplete(DalvoniaErrorCodes.Success, null);
            }
        }

        public void AddQueueItems(Dictionary<string, Dalvonia.BackupManager.ItemType> AddedItems)
        {
            if (oScheduler != null)
                oScheduler.AddQueueItems(AddedItems);
        }

        /// <summary>
        /// When any device change event reigstered - restart watcher thread 
        /// </summary>
        public void RestartWatcher(bool bForceAddDrives = false)
        {
            if (oScheduler != null)
                oScheduler.RestartWatcher(bForceAddDrives);
        }



        /// <summary>
        /// restart scannner thread after changing the exclude list
        /// </summary>
        public void RestartScanner()
        {
            if (oScheduler != null)
                oScheduler.RestartScanner();
        }

        /// <summary>
        /// AddToAutoExclude and bRemoveOnline go straight to the scheduler. The LMF chain calls
        /// this with both false, so items are removed locally only.
        /// </summary>
        public void RemoveItems(Dictionary<string, Dalvonia.Scheduler.ItemType> Items, bool AddToAutoExclude = false, bool bRemoveOnline = true)
        {
            if (oScheduler != null)
                oScheduler.vRemoveFileFromBackup(Items, AddToAutoExclude, bRemoveOnline);

            if (_actionOnPendingsComplete != null)
            {
                _actionOnPendingsComplete(DalvoniaErrorCodes.Success, null);
            }
        }

        /// <summary>
        /// Used by Verify_eventComplete to drop the IDs of files the server reported missing.
        /// </summary>
        public void DeleteFilesFromDB(List<ulong> fileIDs)
        {
            if (oScheduler != null)
                oScheduler.RemoveFilesFromDB(fileIDs);
        }

        #region Backup Manager Events

        void oScheduler___SendUIStatus(BackupStatus oBackupStatus)
        {
            if (_SendUIStatus != null)
                _SendUIStatus(oBackupStatus);
        }

        void oScheduler___SendSQLStatus(BackupStatus oBackupStatus)
        {
            if (_SendSQLUIStatus != null)
                _SendSQLUIStatus(oBackupStatus);
        }

        /// <summary>
        /// These three relays invoke the public events without a null check, so each needs a
        /// subscriber before the scheduler raises it.
        /// </summary>
        void oScheduler__actionProgress(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            _actionProgress(errorCode, param);
        }

        void oScheduler__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            _actionComplete(errorCode, param);
        }

        void oScheduler__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            _actionError(errorCode, param);
        }
        #endregion

        /// <summary>
        /// Reports false, meaning not initialising, when no scheduler exists.
        /// </summary>
        public bool IsBackupInitializing()
        {
            if (oScheduler == null)
                return false;

            return oScheduler.IsBackupInitializing();
        }

        public bool IsSQLBackupInitializing()
        {
            if (oScheduler == null)
                return false;

            return oScheduler.IsSQLBackupInitializing();
        }

        /// <summary>
        /// With no scheduler, the current time is returned, so a caller measuring time since the
        /// last upload progress gets roughly zero.
        /// </summary>
        public DateTime GetLastUploadProgressDate()
        {
            if (oScheduler == null)
                return DateTime.Now;

            return oScheduler.GetLastUploadProgressDate();
        }

        #region Backup Service Function Calls

        public void vStartSQLBackup()
        {
            try
            {
                // A suspended activation state or disabled DB backup makes this return silently,
                // with no log entry.
                if (Dalvonia.Settings.GetInstance()._State == Dalvonia.Settings.ActivationState.Suspended)
                {
                    return;
                }

                if (!Dalvonia.Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                {
                    return;
                }

                if (oScheduler != null)
                {
                    // Exceptions from starting the SQL backup are logged and not rethrown.
                    oScheduler.InitializeAndStartSQLBackup();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed starting SQL backup thread", ex);
            }

        }

        /// <summary>
        /// Dalvonia Backup Manager, Exposed Function By Which Backup Process Is Started
        /// </summary>
        public void vStartBackup(ScanType scanType = ScanType.None, bool startBackupNow = true)
        {
            try
            {
                // The BEGIN marker is written before the suspension check, so a suspended call
                // logs BEGIN but neither the stack trace nor the END marker.
                CoreStaticMembers.ologger.LogToFile("BackupScheduler ...  vStartBackup() ... Call Stack BEGIN", LogActionStatus.Information);
                if (Settings.GetInstance()._State == Settings.ActivationState.Suspended)
                {
                    return;
                }
                // Builds a caller trace, one "Type::Method" line per frame, skipping frames named
                // vStartBackup, so the log shows which path asked for the backup to start.
                StackTrace st = new StackTrace();
                string stackTrace = string.Empty;
                foreach (StackFrame frame in st.GetFrames())
                {
                    MethodBase method = frame.GetMethod();
                    if (!method.Name.Equals("vStartBackup"))
                    {
                        stackTrace +=
                            String.Format("{0}::{1}",
                                          method.ReflectedType != null ? method.ReflectedType.Name : String.Empty,
                                          method.Name) + Environment.NewLine;
                    }
                }
                CoreStaticMembers.ologger.LogToFile(stackTrace);
                CoreStaticMembers.ologger.LogToFile("BackupScheduler ...  vStartBackup() ... Call Stack END", LogActionStatus.Information);
                // Initialisation is skipped while one is already in progress, so overlapping start
                // requests do not restart it. The watcher and CES steps below still run.
                if (oScheduler != null && !oScheduler.BackupInitializationInProgress)
                {
                    oScheduler.InitializeAndStartBackup(scanType, startBackupNow);
                }

                // In interval mode the manual watcher is started. Otherwise both the schedule
                // timer and the manual watcher are stopped.
                if (Dalvonia.Settings.GetInstance()._Configurations.EnableBackupInterval == true)
                {
                    if (oScheduler != null)
                    {
                        oScheduler.vInitializeManualWatcher();
                    }
                }
                else
                {
                    if (oScheduler != null)
                    {
                        oScheduler.vStopScheduleTimer();
                        oScheduler.vStopManualWatcher();
                    }
                }
                if (Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                {
                    // Passes false so the CES job does not start the backup and watcher a second
                    // time.
                    vStartCESJob(false);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }

        }

        /// <summary>
        /// Resets the compressed backup destination around a stopped backup. It makes a new GUID
        /// and waits until eventCompressorSettingsLoaded is signalled. It then stops the current
        /// backup, resets the destination using the previous CSE status, resumes, and signals the
        /// event again so the next waiter can pass. Only then is the status recorded as Running.
        /// </summary>
        public void vStartCESJob(bool startBackupThread = true)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStartCESJob ... BEGIN  ");
                CoreStaticMembers.oCSHandler.vCreateNewGUID();
                oScheduler.eventCompressorSettingsLoaded.WaitOne();
                oScheduler.StopCurrentBackup(true, false);
                oScheduler.vResetCompressorBackupDestination(true, enumCurrentCSEStatus);
                oScheduler.ResumeCurrentBackup(false);
                oScheduler.eventCompressorSettingsLoaded.Set();
                enumCurrentCSEStatus = CSEStatus.Running;
                // When startBackupThread is true, backup is started and watchers are set up here.
                // Unlike vStartBackup, the non-interval branch stops only the manual watcher, not
                // the schedule timer.
                if (startBackupThread)
                {
                    if (oScheduler != null)
                    {
                        oScheduler.InitializeAndStartBackup(ScanType.None, true);
                    }

                    if (Dalvonia.Settings.GetInstance()._Configurations.EnableBackupInterval == true)
                    {
                        if (oScheduler != null)
                        {
                            oScheduler.vInitializeManualWatcher();
                        }
                    }
                    else
                    {
                        if (oScheduler != null)
                        {
                            oScheduler.vStopManualWatcher();
                        }
                    }
                }
                CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager ....vStartCESJob ... END  ");

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("DalvoniaBackupManager ....vStartCESJob ... Ex.Message  ", ex);
            }
        }

        public void vStopCESJob()
        {
        }

        /// <summary>
        /// Clears the CES drive, password and flags, saves them, and then resumes the backup with
        /// true before recording the status as Stopped.
        /// </summary>
        void oCSHandler_CSEFinializingCompleteEvent()
        {
            Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESConfigured = false;
            Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESDrive = String.Empty;
            Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESEnabled = false;
            Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESPass = String.Empty;

            Dalvonia.Settings.GetInstance().SaveCESSettings();
            if (oScheduler != null)
            {
                oScheduler.ResumeCurrentBackup(true);
            }
            enumCurrentCSEStatus = CSEStatus.Stopped;
        }

        /// <summary>
        /// Returns only the last status recorded in this instance; the CSE handler is not queried.
        /// </summary>
        public CSEStatus enumGetCSEStatus()
        {
            return enumCurrentCSEStatus;
        }

        /// <summary>
        /// The window message is passed by reference, so the scheduler's changes to it reach the
        /// caller.
        /// </summary>
        public void vHandleDeviceChanged(ref Message m)
        {
            if (oScheduler != null)
            {
                oScheduler.vHandleDeviceChange(ref m);
            }
        }

        public void vStartManualWatcherNow()
        {
            if (oScheduler != null)
            {
                oScheduler.vStartManualWatcherNow();
            }
        }
        public void vStopWatcher()
        {
            if (oScheduler != null)
            {
                oScheduler.vStopManualWatcher();
            }
        }


        public void vChangeBackupCacheDestination()
        {
            if (oScheduler != null)
            {
                oScheduler.vChangeBackupCacheDestination();
            }
        }

        public void vPauseBackup()
        {

            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  Pause.... BEGIN  ", LogActionStatus.Error);
            if (oScheduler != null)
                oScheduler.PauseCurrentBackup();

            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  Pause.... END  ", LogActionStatus.Error);



        }

        /// <summary>
        /// If the SQL backup was never initialised, it is started first; vStartSQLBackup applies
        /// its own suspension and DB-backup checks. The file backup is then resumed with false.
        /// </summary>
        public void vResumeBackup()
        {
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  vResumeBackup.... BEGIN  ", LogActionStatus.Error);
            if (oScheduler != null)
            {
                if (!oScheduler.IsSQLBackupInitialized())
                {
                    vStartSQLBackup();
                }

                oScheduler.ResumeCurrentBackup(false);
            }
            CoreStaticMembers.ologger.LogToFile("DalvoniaBackupManager :::  vResumeBackup.... END  ", LogActionStatus.Error);
        }

        public void VerifyBlockLevelFilesStorage()
        {
            if (oScheduler != null)
            {
                oScheduler.VerifyBlockLevelFilesStorage();
            }
        }

        public void VerifyBlockLevelSingleFileStorage(VersioningInfoEx info, ColdStorageValidator coldVal)
        {
            if (oScheduler != null)
            {
                oScheduler.VerifyBlockLevelSingleFileStorage(info, coldVal);
            }
        }


        public void DumpPendingFiles()
        {
            if (oScheduler != null)
                oScheduler.DumpPendingFiles();
        }

        /// <summary>
        /// ErrorAbort becomes the scheduler's first argument; the second is always false here.
        /// </summary>
        public void vAbortbackup(bool ErrorAbort = false)
        {
            if (oScheduler != null)
                oScheduler.StopCurrentBackup(ErrorAbort, false);
        }

        /// <summary>
        /// ForceCloseCon is passed through as the third argument, after a fixed false.
        /// </summary>
        public void vAbortSQLbackup(bool ErrorAbort = false, bool ForceCloseCon = false)
        {
            if (oScheduler != null)
                oScheduler.StopMSSQLBackup(ErrorAbort, false, ForceCloseCon);
        }

        public void StartSQLBackup(string jobID, Dalvonia.SQLBackupManager.SharedClass.BackupType type)
        {
            if (oScheduler != null)
                oScheduler.StartSQLBackup(jobID, type);
        }

        public void AbortSQLBackup()
        {
            if (oScheduler != null)
                oScheduler.AbortSQLBackup();
        }

        public void ReloadColdStorageRules()
        {
            if (oScheduler != null)
                oScheduler.ReloadColdStorageRules();
        }

        public void ReloadFilters()
        {
            if (oScheduler != null)
                oScheduler.ReloadFilters();
        }

        /// <summary>
        /// Interval mode always answers true. Otherwise the schedule is a window measured in
        /// minutes after today's midnight, with an end of 0 meaning no end (DateTime.MaxValue).
        /// Both bounds are exclusive, so a call exactly at the start time returns false.
        /// </summary>
        public bool IsRunBackupNow()
        {
            Configurations _configurations = Settings.GetInstance()._Configurations;
            if (_configurations.EnableBackupInterval == false)
            {
                DateTime TimeNow = DateTime.Now.Date;
                DateTime _startTime = TimeNow.AddMinutes(_configurations.ScheduleStartTime);
                // Example: ScheduleStartTime 540 and ScheduleEndTime 1080 give a window from 09:00
                // to 18:00 today.
                DateTime _endTime = _configurations.ScheduleEndTime > 0 ? TimeNow.AddMinutes(_configurations.ScheduleEndTime) : DateTime.MaxValue;

                CoreStaticMembers.ologger.LogToFile("Time Origin Today: " + TimeNow.ToLongTimeString());
                CoreStaticMembers.ologger.LogToFile("Backup Start Time: " + _startTime.ToLongTimeString());
                CoreStaticMembers.ologger.LogToFile("Backup End Time: " + _endTime.ToLongTimeString());

                // Handles a window that crosses midnight, for example start 1320 (22:00) and end
                // 360 (06:00). At 03:00, now is before 06:00, so the start moves back to 22:00
                // yesterday. At 23:00 the end moves forward to 06:00 tomorrow. Either way the
                // current time lands inside the window.
                if ((_startTime > _endTime) && _endTime != DateTime.MinValue)
                {
                    if (DateTime.Now < _endTime)
                        _startTime = _startTime.AddDays(-1);
                    else
                        _endTime = _endTime.AddDays(1);
                }
                CoreStaticMembers.ologger.LogToFile("Backup End Time: " + _endTime.ToLongTimeString());

                // ScheduleDays is cast directly to the enum. Only the seven single days and
                // AllDays can match; any other value leaves the day check false.
                DaysOfWeek.enumDaysOfTheWeek DaysToRun = (DaysOfWeek.enumDaysOfTheWeek)_configurations.ScheduleDays;
                bool IsTodayOneOfTheSelectedDays = false;

                switch (DaysToRun)
                {
                    case DaysOfWeek.enumDaysOfTheWeek.Friday:
                        IsTodayOneOfTheSelectedDays = (TimeNow.DayOfWeek == DayOfWeek.Friday);
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Saturday:
                        IsTodayOneOfTheSelectedDays = (TimeNow.DayOfWeek == DayOfWeek.Saturday);
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Sunday:
                        IsTodayOneOfTheSelectedDays = (TimeNow.DayOfWeek == DayOfWeek.Sunday);
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Monday:
                        IsTodayOneOfTheSelectedDays = (TimeNow.DayOfWeek == DayOfWeek.Monday);
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Tuesday:
                        IsTodayOneOfTheSelectedDays = (TimeNow.DayOfWeek == DayOfWeek.Tuesday);
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Wednesday:
                        IsTodayOneOfTheSelectedDays = (TimeNow.DayOfWeek == DayOfWeek.Wednesday);
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.Thursday:
                        IsTodayOneOfTheSelectedDays = (TimeNow.DayOfWeek == DayOfWeek.Thursday);
                        break;
                    case DaysOfWeek.enumDaysOfTheWeek.AllDays:
                        IsTodayOneOfTheSelectedDays = true;
                        break;
                    default:
                        break;
                }



                // Both conditions must hold: today is a scheduled day and the current time lies
                // strictly between the adjusted bounds.
                if ((IsTodayOneOfTheSelectedDays) && (DateTime.Now > _startTime && DateTime.Now < _endTime))
                {
                    return true;
                }

                return false;
            }
            return true;
        }

        public void vStartBackupNow()
        {
            if (oScheduler != null)
                oScheduler.vRunBackupNow();
        }

        public void ReloadExtensionLists()
        {
            if (oScheduler != null)
                oScheduler.ReloadExtensionsList();
        }

        #endregion

        #region Backup Schedulerer Calls
        public void vReloadBackupSettings()
        {
        }

        #endregion

        /// <summary>
        /// Switch between turbo and smart (save battery) mode; bUserForce records whether the user made the switch
        /// </summary>
        public void vChangeCPUMode(bool bUserForce = false)
        {
            // Toggles the mode: SmartMode becomes TurboMode, and any other mode becomes SmartMode.
            // The stack trace is logged only on the switch to Turbo, to record who requested it.
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.SmartMode)
            {
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;
                CoreStaticMembers.ologger.LogToFile("CPU mode changed to Turbo: " + Environment.StackTrace);
            }
            else
            {
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.SmartMode;
            }

            CoreStaticMembers.oSettings.UserForcedCPUMode = bUserForce;
        }

        /// <summary>
        /// Unlike vChangeCPUMode, an explicit mode is always recorded as user-forced.
        /// </summary>
        public void SetBackupMode(eunmCPUMode mode)
        {
            CoreStaticMembers.oSettings.CPUMode = mode;
            CoreStaticMembers.oSettings.UserForcedCPUMode = true;
        }

        public eunmCPUMode vGetCurrentCPUMode()
        {
            return CoreStaticMembers.oSettings.CPUMode;
        }

        public void ReIndexHybridBackup()
        {
            CoreStaticMembers.ologger.LogToFile("Re-index Hybrid Backup Begin");
            if (oScheduler == null)
            {
                CoreStaticMembers.ologger.LogError("Scheduler not initialized.. Aborting");
                return;
            }
            CoreStaticMembers.ologger.LogToFile("Hybrid Reindex Aborting Backup");
            // The status is captured before aborting so it can be restored once re-indexing ends.
            BackupManagerStatus status = GetBackupManagerStatus();
            // Both file and SQL backups are stopped with ErrorAbort true before re-indexing
            // starts.
            vAbortbackup(true);
            vAbortSQLbackup(true);
            CoreStaticMembers.ologger.LogToFile("Hybrid Reindex Backup Aborted");

            oScheduler.HybridReindexProgressEvent -= new BackupScheduler.HybridReindexProgressDelegate(HybridReindexProgress);
            // Detach-then-attach leaves exactly one progress subscription even after repeated
            // re-indexes.
            oScheduler.HybridReindexProgressEvent += new BackupScheduler.HybridReindexProgressDelegate(HybridReindexProgress);

            CoreStaticMembers.ologger.LogToFile("Starting Re-Index Process");
            oScheduler.ReIndexHybridBackup();
            CoreStaticMembers.ologger.LogToFile("Ending Re-Index Process");

            // Restarting goes through the normal start paths, so the suspension and DB-backup
            // checks apply again.
            vStartBackup(ScanType.None, true);
            vStartSQLBackup();

            // Returns the backup to its earlier state. Scanning or Running triggers an immediate
            // run, Paused pauses again, and any other status leaves the freshly started backup as
            // it is.
            switch (status)
            {
                case BackupManagerStatus.Scanning:
                case BackupManagerStatus.Running:
                    vStartBackupNow();
                    break;
                case BackupManagerStatus.Paused:
                    vPauseBackup();
                    break;
                default:
                    break;
            }
            CoreStaticMembers.ologger.LogToFile("Re-index Hybrid Backup End");

        }

        /// <summary>
        /// Relays progress to subscribers; exceptions thrown by subscribers are swallowed so the
        /// scheduler's re-index keeps going.
        /// </summary>
        private void HybridReindexProgress(int Progress, long totalFiles, long totalSize)
        {
            try
            {
                if (HybridReindexProgressEvent != null)
                {
                    HybridReindexProgressEvent(Progress, totalFiles, totalSize);
                }
            }
            catch (Exception ex)
            { }
        }
        public bool IsAnyItemFailed()
        {
            if (oScheduler == null)
                return false;
            return oScheduler.IsAnyItemFailed();
        }
        public void AbortHybridReIndexing()
        {
            if (oScheduler != null)
                oScheduler.AbortHybridReIndexing();
        }

        #region LMF
        public bool IsLMFRunning()
        {
            // WaitOne(0) tests the event without blocking. The answer is true only after LMFInit
            // has created the event and before the CMF confirmation sets it; a null event means
            // the chain never started or failed at once.
            return _reauthSuccess != null && !_reauthSuccess.WaitOne(0);
        }

        /// <summary>
        /// The confirmation step of the LMF chain, run on its own thread. A synchronous exception
        /// is routed to the error handler, which schedules a retry.
        /// </summary>
        private void CMFInit()
        {
            try
            {
                CMF _CMF = new CMF();
                _CMF.CMFComplete += CMF_ReauthConfirmComplete;
                _CMF.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(CMF_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();

                oMachineInfo.bloadMachineInfoFromDisk();

                _CMF.vSendOnlineHandlerRequest(oMachineInfo);

            }
            catch (Exception ex)
            {
                CMF_OnlineHandlerErrorEvent(default(DalvoniaErrorCodes), null);
            }
        }
        /// <summary>
        /// Each step of the LMF chain has its own retry timer, and _reauthSuccess marks the end of
        /// the whole chain.
        /// </summary>
        System.Timers.Timer _reauthRetryTimer;
        System.Timers.Timer _reauthConfirmRetryTimer;
        System.Threading.ManualResetEvent _reauthSuccess;

        /// <summary>
        /// Starts the LMF chain with a fresh unsignalled event, so IsLMFRunning reports true until
        /// CMF confirms. The chain runs the file list, then LMF_eventComplete, then CMFInit on a
        /// new thread, then CMF_ReauthConfirmComplete. An exception here nulls the event and
        /// schedules no retry.
        /// </summary>
        public void LMFInit()
        {
            try
            {
                _reauthSuccess = new ManualResetEvent(false);
                LMF _LMF = new LMF();
                _LMF.eventLMFComplete += new LMF.LMFComplete(LMF_eventComplete);
                _LMF.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(LMF_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();

                oMachineInfo.bloadMachineInfoFromDisk();

                _LMF.GetFilesList(oMachineInfo);

            }
            catch (Exception ex)
            {
                _reauthSuccess = null;
            }
        }

        /// <summary>
        /// Any existing confirm-retry timer is stopped and dropped before a new one is created, so
        /// only one retry is pending at a time.
        /// </summary>
        private void CMF_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_reauthConfirmRetryTimer != null)
            {
                _reauthConfirmRetryTimer.Stop();
                _reauthConfirmRetryTimer = null;
            }
            // System.Timers.Timer takes milliseconds, so 300000 sets a five-minute retry delay.
            _reauthConfirmRetryTimer = new System.Timers.Timer(300000);
            _reauthConfirmRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_CMFRetryTimer_Elapsed);
            _reauthConfirmRetryTimer.Start();
        }

        /// <summary>
        /// On success the chain is marked finished and LastSuccessScan is reset to
        /// DateTime.MinValue and saved. Any other code schedules the same five-minute confirm retry
        /// as the error handler.
        /// </summary>
        void CMF_ReauthConfirmComplete(DalvoniaErrorCodes code)
        {
            if (code == DalvoniaErrorCodes.Success)
            {
                if (_reauthSuccess != null)
                    _reauthSuccess.Set();
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();
            }
            else
            {
                if (_reauthConfirmRetryTimer != null)
                {
                    _reauthConfirmRetryTimer.Stop();
                    _reauthConfirmRetryTimer = null;
                }
                _reauthConfirmRetryTimer = new System.Timers.Timer(300000);
                _reauthConfirmRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_CMFRetryTimer_Elapsed);
                _reauthConfirmRetryTimer.Start();
            }
        }

        /// <summary>
        /// Stopping matters because System.Timers.Timer repeats by default; without the stop, the
        /// confirmation would be re-sent every five minutes. Elapsed fires on a thread-pool thread,
        /// and the step runs on a new thread of its own.
        /// </summary>
        private void _CMFRetryTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _reauthConfirmRetryTimer.Stop();
            Thread CMFSemd = new Thread(CMFInit);
            CMFSemd.Start();
        }

        /// <summary>
        /// On success the listed items are removed locally only (no auto-exclude, no online
        /// removal), and then the confirmation step runs on a new thread. Failure schedules a
        /// five-minute retry of the whole LMF step.
        /// </summary>
        void LMF_eventComplete(DalvoniaErrorCodes code, Dictionary<string, Dalvonia.Scheduler.ItemType> items)
        {
            if (code == DalvoniaErrorCodes.Success)
            {
                RemoveItems(items, false, false);
                Thread CMFSemd = new Thread(CMFInit);
                CMFSemd.Start();
            }
            else
            {
                if (_reauthRetryTimer != null)
                {
                    _reauthRetryTimer.Stop();
                    _reauthRetryTimer = null;
                }
                _reauthRetryTimer = new System.Timers.Timer(300000);
                _reauthRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_LMFRetry_Elapsed);
                _reauthRetryTimer.Start();
            }
        }

        /// <summary>
        /// Stops the repeating timer before rerunning LMFInit on a new thread. LMFInit also
        /// replaces _reauthSuccess with a fresh unsignalled event.
        /// </summary>
        private void _LMFRetry_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _reauthRetryTimer.Stop();
            Thread LMFTh = new Thread(LMFInit);
            LMFTh.Start();
        }

        /// <summary>
        /// Replaces any pending LMF retry timer with a new five-minute one.
        /// </summary>
        private void LMF_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_reauthRetryTimer != null)
            {
                _reauthRetryTimer.Stop();
                _reauthRetryTimer = null;
            }
            _reauthRetryTimer = new System.Timers.Timer(300000);
            _reauthRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_LMFRetry_Elapsed);
            _reauthRetryTimer.Start();
        }
        #endregion LMF

        #region Verify

        public bool IsVerifyBackupRunning()
        {
            // Same non-blocking test as IsLMFRunning, applied to the Verify chain's event.
            return _verifySuccess != null && !_verifySuccess.WaitOne(0);
        }

        System.Timers.Timer _verifyRetryTimer;
        System.Timers.Timer _verifyConfirmRetryTimer;
        System.Threading.ManualResetEvent _verifySuccess;
        /// <summary>
        /// Starts the Verify chain with a fresh unsignalled event. It requests the file list twice,
        /// first with true and then with false, before calling VerifyDone. The results arrive in
        /// Verify_eventComplete, and an exception here nulls the event without scheduling a retry.
        /// </summary>
        public void VerifyInit()
        {
            try
            {
                _verifySuccess = new ManualResetEvent(false);
                Dalvonia.DeleteFix.Verify _Verify = new Dalvonia.DeleteFix.Verify();
                _Verify.eventVerifyComplete += new Dalvonia.DeleteFix.Verify.VerifyComplete(Verify_eventComplete);
                _Verify.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(Verify_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();

                oMachineInfo.bloadMachineInfoFromDisk();

                _Verify.GetFilesList(oMachineInfo, true);
                _Verify.GetFilesList(oMachineInfo, false);
                _Verify.VerifyDone();


            }
            catch (Exception ex)
            {
                _verifySuccess = null;
            }
        }

        /// <summary>
        /// On success the IDs of missing files are deleted from the local DB, and then the
        /// confirmation runs on a new thread. Any other code schedules a five-minute retry of
        /// VerifyInit.
        /// </summary>
        void Verify_eventComplete(DalvoniaErrorCodes code, List<ulong> missingFiles)
        {
            if (code == DalvoniaErrorCodes.Success)
            {
                DeleteFilesFromDB(missingFiles);
                Thread CMFSemd = new Thread(VerifyConfirmInit);
                CMFSemd.Start();
            }
            else
            {
                if (_verifyRetryTimer != null)
                {
                    _verifyRetryTimer.Stop();
                    _verifyRetryTimer = null;
                }
                _verifyRetryTimer = new System.Timers.Timer(300000);
                _verifyRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_VerifyRetry_Elapsed);
                _verifyRetryTimer.Start();
            }
        }

        /// <summary>
        /// Replaces any pending verify retry timer with a new five-minute one.
        /// </summary>
        private void Verify_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_verifyRetryTimer != null)
            {
                _verifyRetryTimer.Stop();
                _verifyRetryTimer = null;
            }
            _verifyRetryTimer = new System.Timers.Timer(300000);
            _verifyRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_VerifyRetry_Elapsed);
            _verifyRetryTimer.Start();
        }

        /// <summary>
        /// Stops the repeating timer first so VerifyInit is rerun only once for this failure.
        /// </summary>
        private void _VerifyRetry_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _verifyRetryTimer.Stop();
            Thread VerTh = new Thread(VerifyInit);
            VerTh.Start();
        }

        /// <summary>
        /// The confirmation step of the Verify chain. A synchronous exception goes to the confirm
        /// error handler, which schedules a retry.
        /// </summary>
        private void VerifyConfirmInit()
        {
            try
            {
                Dalvonia.DeleteFix.ConfirmVerify _ConfirmVerify = new Dalvonia.DeleteFix.ConfirmVerify();
                _ConfirmVerify.CMFComplete += VerifyConfirm_ReauthConfirmComplete;
                _ConfirmVerify.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(VerifyConfirm_OnlineHandlerErrorEvent);

                MachineInfo oMachineInfo = new MachineInfo();

                oMachineInfo.bloadMachineInfoFromDisk();

                _ConfirmVerify.vSendOnlineHandlerRequest(oMachineInfo);

            }
            catch (Exception ex)
            {
                VerifyConfirm_OnlineHandlerErrorEvent(default(DalvoniaErrorCodes), null);
            }
        }

        /// <summary>
        /// Keeps at most one pending confirm-verify retry by stopping and replacing the old timer.
        /// </summary>
        private void VerifyConfirm_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_verifyConfirmRetryTimer != null)
            {
                _verifyConfirmRetryTimer.Stop();
                _verifyConfirmRetryTimer = null;
            }
            _verifyConfirmRetryTimer = new System.Timers.Timer(300000);
            _verifyConfirmRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_VerifyConfirmRetryTimer_Elapsed);
            _verifyConfirmRetryTimer.Start();
        }

        /// <summary>
        /// Success signals _verifySuccess, ending IsVerifyBackupRunning, and resets and saves
        /// LastSuccessScan as the LMF confirmation does. Any other code schedules a five-minute
        /// confirm retry.
        /// </summary>
        void VerifyConfirm_ReauthConfirmComplete(DalvoniaErrorCodes code)
        {
            if (code == DalvoniaErrorCodes.Success)
            {
                if (_verifySuccess != null)
                    _verifySuccess.Set();
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();
            }
            else
            {
                if (_verifyConfirmRetryTimer != null)
                {
                    _verifyConfirmRetryTimer.Stop();
                    _verifyConfirmRetryTimer = null;
                }
                _verifyConfirmRetryTimer = new System.Timers.Timer(300000);
                _verifyConfirmRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(_VerifyConfirmRetryTimer_Elapsed);
                _verifyConfirmRetryTimer.Start();
            }
        }

        /// <summary>
        /// Stops the repeating timer and reruns only the confirmation step on a new thread, without
        /// repeating the file verification.
        /// </summary>
        private void _VerifyConfirmRetryTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _verifyConfirmRetryTimer.Stop();
            Thread CMFSemd = new Thread(VerifyConfirmInit);
            CMFSemd.Start();
        }
        #endregion Verify
    }
}
