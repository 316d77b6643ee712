/*
 * Starts, restarts and supports a backup run. Start works under _backupThreadLock: it stops a
 * still-running worker and rewires the compressor and hash plugins and the file watcher. It then
 * loads or clears the backup list and uses the ScanType and the last-scan time to decide whether
 * FilesPopulator scans, before launching BackgroundBackup and a set of timers. When the populator
 * finishes, oFilesPopulator_PopulatorCompletedEvent marks scanning done, raises the completion
 * events and hands deleted and renamed items to the online purge and rename threads.
 * RestartScanner swaps in a new backup list and populator, while a watcher timer periodically
 * calls RestartWatcher; in this file m_backupList is assigned only inside a lock on
 * _backupThreadDict.
 */
namespace Dalvonia.BackupManager
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Windows.Forms;
    using Dalvonia;
    using Dalvonia.CommonTypes;
    using Dalvonia.DataXMlHandler;
    using LanreNor;
    using Dalvonia.Versioning;
    using System.IO;

    internal partial class BackupManager
    {
        #region Startup

        /// <summary>
        /// Completion handler for FilesPopulator; RestartScanner subscribes it to each new
        /// populator. A count of zero raises BackupManagerCompleteEvent and sets
        /// bBackupManagerFinished, but it does not return, so deleted and renamed item handling
        /// below still runs for an empty scan.
        /// </summary>
        public void oFilesPopulator_PopulatorCompletedEvent(int nPopulationCount)
        {
            // The flags are set before MainScannerCompletedEvent is raised, so subscribers already
            // see the scan as finished and no longer in progress.
            this.bScanningStarted = false;
            this.bPopulationFinished = true;

            if (MainScannerCompletedEvent != null)
                MainScannerCompletedEvent();

            // An aborted run skips completion and versioning work, though
            // MainScannerCompletedEvent has already been raised above.
            if (this.bBackupManagerAborted)
            {
                return;
            }

            if (nPopulationCount == 0)
            {
                if (BackupManagerCompleteEvent != null)
                    BackupManagerCompleteEvent();

                this.bBackupManagerFinished = true;
            }

            // Without a versioning manager there is no deleted or renamed item handling, so the
            // handler ends here.
            if (CoreStaticMembers.oVersioningManager == null)
            {
                return;
            }

            // The rename block below runs only when lRenameLocalPath is non-null, and the rename
            // thread at the end only when lstTempRenameFolders is non-null.
            List<RenamedPath> lRenameLocalPath = null;
            List<RenamedPath> lstTempRenameFolders = null;
            CoreStaticMembers.oVersioningManager.GetDeletedItems();

            RenamedFilesDetector oFileRenameDetector = new RenamedFilesDetector();

            if (lRenameLocalPath != null)
            {
                // Versioning is told about the renames first, then vDetectRenamedFolder derives
                // the folder renames from the same list.
                CoreStaticMembers.oVersioningManager.HandleRenamedItems(lRenameLocalPath);
                lstTempRenameFolders = oFileRenameDetector.vDetectRenamedFolder(lRenameLocalPath);
                if (lstTempRenameFolders != null)
                {
                    #region-- Refining Rename events after scanning --

                    foreach (RenamedPath oRenamed in lstTempRenameFolders)
                    {
                        // A rename whose new folder exists on disk and already has an entry in the
                        // backup list is neutralised by blanking both paths rather than being
                        // removed, so the list length and the count logged below stay unchanged.
                        if (ZetaLongPaths.ZlpIOHelper.DirectoryExists(oRenamed.sNewFilePath) && m_backupList.GetEntry(oRenamed.sNewFilePath, true) != null)
                        {
                            oRenamed.sNewFilePath = "";
                            oRenamed.sOldFilePath = "";
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile(" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------", GenieLog.LogActionStatus.trace, GenieLog.LogActionType.log);
                            CoreStaticMembers.ologger.LogToFile(oRenamed.sNewFilePath + " ---> " + oRenamed.sOldFilePath, GenieLog.LogActionStatus.trace, GenieLog.LogActionType.log);
                            CoreStaticMembers.ologger.LogToFile(" -----------------------   REFINED RENAMED LIST WHILE SCANNING -------------------------------------------", GenieLog.LogActionStatus.trace, GenieLog.LogActionType.log);
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("**************** Renamed Files   **************** ::: " + lstTempRenameFolders.Count, GenieLog.LogActionStatus.trace, GenieLog.LogActionType.log);

                    #endregion
                }
            }
            // Deleted items are collected after renames are handled. The result may be null, in
            // which case nothing is logged and null is passed on to the purge thread.
            List<DeletedFile> temp = CoreStaticMembers.oVersioningManager.HandleDeletedItems(); // Get Deleted Items

            if (temp != null)
            {
                CoreStaticMembers.ologger.LogToFile("**************** Deleted Files   **************** ::: " + temp.Count, GenieLog.LogActionStatus.trace, GenieLog.LogActionType.log);
            }
            vStartOnlineManagerPurgeThread(temp);

            if (lstTempRenameFolders != null)
            {
                vStartOnlineManagerRenameThread(lstTempRenameFolders);
            }
        }
        /// <summary>
        /// Deletes orphaned cache files from the backup cache, dedup temp and thumbs cache folders.
        /// A file that is not itself a .gsxml or ._gsxml sidecar is kept only if a sidecar named
        /// after it exists in any of those three folders. For example, cache file a.dat survives if
        /// a.dat.gsxml is present in the thumbs cache. The folders temp folder is emptied outright,
        /// with no sidecar check.
        /// </summary>
        public void CleanCacheFolders()
        {
            ZetaLongPaths.ZlpDirectoryInfo backupCache = new ZetaLongPaths.ZlpDirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory);
            ZetaLongPaths.ZlpDirectoryInfo deDupTemp = new ZetaLongPaths.ZlpDirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath);
            ZetaLongPaths.ZlpDirectoryInfo thumbsCache = new ZetaLongPaths.ZlpDirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);
            ZetaLongPaths.ZlpDirectoryInfo foldersTemp = new ZetaLongPaths.ZlpDirectoryInfo(oSettings._DalvoniaPaths.FoldersTempFolderPath);
            // Candidates are gathered first and deleted in a second pass, so the sidecar lookups
            // see the folders before any cache file is removed.
            List<string> list = new List<string>();

            if (backupCache.Exists)
            {
                foreach (ZetaLongPaths.ZlpFileInfo cacheFile in backupCache.GetFiles("*.*"))
                {
                    // The third argument makes the comparison case-insensitive, so a file ending
                    // in .GSXML is also treated as a sidecar and kept out of the list.
                    if ((string.Compare(cacheFile.Extension, ".gsxml", true) != 0) && (string.Compare(cacheFile.Extension, "._gsxml", true) != 0))
                    {
                        list.Add(cacheFile.FullName);
                    }
                }
            }

            if (deDupTemp.Exists)
            {
                foreach (ZetaLongPaths.ZlpFileInfo deDupFile in deDupTemp.GetFiles("*.*"))
                {
                    if ((string.Compare(deDupFile.Extension, ".gsxml", true) != 0) && (string.Compare(deDupFile.Extension, "._gsxml", true) != 0))
                    {
                        list.Add(deDupFile.FullName);
                    }
                }
            }

            if (thumbsCache.Exists)
            {
                foreach (ZetaLongPaths.ZlpFileInfo thumbsFile in thumbsCache.GetFiles("*.*"))
                {
                    if ((string.Compare(thumbsFile.Extension, ".gsxml", true) != 0) && (string.Compare(thumbsFile.Extension, "._gsxml", true) != 0))
                    {
                        list.Add(thumbsFile.FullName);
                    }
                }
            }

            if (foldersTemp.Exists)
            {
                // These files are deleted immediately and outside the per-file try/catch below, so
                // a failure here propagates to the caller; Start and RestartScanner both catch and
                // log it.
                foreach (ZetaLongPaths.ZlpFileInfo df in foldersTemp.GetFiles("*.*"))
                {
                    ZetaLongPaths.ZlpIOHelper.DeleteFile(df.FullName);
                }
            }

            foreach (string str in list)
            {
                try
                {
                    // Sidecar names append the sidecar extension to the whole file name, keeping
                    // the file's own extension (a.dat becomes a.dat.gsxml).
                    string fileNameFromFilePath = ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(str);

                    if (fileNameFromFilePath == null)
                    {
                        continue;
                    }

                    // All six possible sidecars are checked across the three folders, regardless
                    // of which folder the candidate came from.
                    string cacheXml = ZetaLongPaths.ZlpPathHelper.Combine(backupCache.FullName, fileNameFromFilePath) + ".gsxml";
                    string cacheXmlTemp = ZetaLongPaths.ZlpPathHelper.Combine(backupCache.FullName, fileNameFromFilePath) + "._gsxml";
                    string deDupXml = ZetaLongPaths.ZlpPathHelper.Combine(deDupTemp.FullName, fileNameFromFilePath) + ".gsxml";
                    string deDupXmlTemp = ZetaLongPaths.ZlpPathHelper.Combine(deDupTemp.FullName, fileNameFromFilePath) + "._gsxml";
                    string thumbsXml = ZetaLongPaths.ZlpPathHelper.Combine(thumbsCache.FullName, fileNameFromFilePath) + ".gsxml";
                    string thumbsXmlTemp = ZetaLongPaths.ZlpPathHelper.Combine(thumbsCache.FullName, fileNameFromFilePath) + "._gsxml";

                    if (ZetaLongPaths.ZlpIOHelper.FileExists(cacheXml) || ZetaLongPaths.ZlpIOHelper.FileExists(cacheXmlTemp) || ZetaLongPaths.ZlpIOHelper.FileExists(deDupXml) || ZetaLongPaths.ZlpIOHelper.FileExists(deDupXmlTemp) || ZetaLongPaths.ZlpIOHelper.FileExists(thumbsXml) || ZetaLongPaths.ZlpIOHelper.FileExists(thumbsXmlTemp))
                    {
                        continue;
                    }

                    ZetaLongPaths.ZlpIOHelper.DeleteFile(str);
                }
                catch (Exception exception)
                {
                    // A failure on one file is logged and the loop moves on to the next candidate.
                    CoreStaticMembers.ologger.LogException(exception.Message);
                }
            }
        }

        /// <summary>
        /// Cancels the running populator, cleans the cache folders, installs BackupList as the
        /// current list and starts a fresh FilesPopulator over it with currentIncludeHandler. The
        /// completion handler is attached before Start is called so the new populator's completion
        /// reaches oFilesPopulator_PopulatorCompletedEvent. Any failure is logged and not rethrown.
        /// </summary>
        public void RestartScanner(DataXMLHandler currentIncludeHandler, BackupList BackupList)
        {
            try
            {
                oFilesPopulator.Cancel();
                try
                {
                    CleanCacheFolders();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed cleaning cache folders", ex);
                }
                // m_backupList is replaced under the same _backupThreadDict lock that Start uses
                // when it creates the list.
                lock (_backupThreadDict)
                {
                    CoreStaticMembers.ologger.LogToFile("Backup list resetted 2: " + BackupList);
                    this.m_backupList = BackupList;
                }

                oFilesPopulator = new FilesPopulator(currentIncludeHandler, BackupList);
                oFilesPopulator.PopulatorCompletedEvent += new FilesPopulator.PopulatorCompleted(oFilesPopulator_PopulatorCompletedEvent);
                oFilesPopulator.Start(true);
                CoreStaticMembers.ologger.LogToFile("Starting file scanner");
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed restarting file scanner: ", ex);
            }
            
        }

        /// <summary>
        /// Ensures oCheckRestartWatcherTimer exists and is running. A new timer is built only when
        /// none exists or bForceNew is true, and isForceStartNextTime records whether the next tick
        /// should rebuild it. Otherwise the existing timer is restarted with its previous interval.
        /// </summary>
        private void StartWatcherTimer(bool bForceNew = false)
        {
            if (this.oCheckRestartWatcherTimer == null || bForceNew)
            {
                if (this.oCheckRestartWatcherTimer != null)
                {
                    this.oCheckRestartWatcherTimer.Stop();
                    this.oCheckRestartWatcherTimer = null;
                }

                this.oCheckRestartWatcherTimer = new System.Timers.Timer();
                // Removing the handler before adding it keeps a single subscription; on a freshly
                // created timer the removal has no effect.
                this.oCheckRestartWatcherTimer.Elapsed -= new System.Timers.ElapsedEventHandler(oCheckRestartWatcherTimer_Elapsed);
                this.oCheckRestartWatcherTimer.Elapsed += new System.Timers.ElapsedEventHandler(oCheckRestartWatcherTimer_Elapsed);
                // Without a backup list yet, check again soon; otherwise wait a full day.
                if (m_backupList == null)
                {
                    this.oCheckRestartWatcherTimer.Interval = 60 * 1000; // 60 seconds
                    isForceStartNextTime = true;
                }
                else
                {
                    this.oCheckRestartWatcherTimer.Interval = 86400000; // 24 hours
                    isForceStartNextTime = false;
                }
            }

            this.oCheckRestartWatcherTimer.Start();
        }

        /// <summary>
        /// The timer is stopped while RestartWatcher runs so ticks cannot overlap, then restarted.
        /// After a 60-second tick taken with no backup list, isForceStartNextTime is true, so the
        /// timer is rebuilt and its interval chosen again; once a list exists it switches to the
        /// 24-hour interval.
        /// </summary>
        private void oCheckRestartWatcherTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (this.oCheckRestartWatcherTimer != null)
            {
                this.oCheckRestartWatcherTimer.Stop();
            }
            RestartWatcher(false);
            StartWatcherTimer(isForceStartNextTime);
        }
        #endregion

        #region StartStop
        /// <summary>
        /// Aborts _backupThread under the _backupThreadDict lock and waits up to 2000 ms for it to
        /// end. _manualAbort is true only during this step and is reset afterwards whether or not
        /// the thread ended within the wait. The attribute demands thread-control permission from
        /// callers.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, ControlThread = true)]
        private void KillBackupThread()
        {
            lock (_backupThreadDict)
            {
                _manualAbort = true;
                if (_backupThread != null && _backupThread.IsAlive)
                {
                    _backupThread.Abort();
                    _backupThread.Join(2000);
                }

                _manualAbort = false;

            }


        }

        /// <summary>
        /// Starts a backup run for scanType under _backupThreadLock, so two starts cannot
        /// interleave. It stops any previous worker first, then sets up plugins, watcher, cache
        /// limit and backup list and cleans orphan cache files. Next it makes the scan decision and
        /// starts BackgroundBackup. Timers, counters and the network subscription are set up only
        /// after the worker has started successfully.
        /// </summary>
        public void Start(ScanType scanType)
        {
            lock (_backupThreadLock)
            {
                #region Initial logs
                CoreStaticMembers.ologger.LogToFile("Start Backup");
                // The full stack trace is logged to show which caller triggered this start.
                CoreStaticMembers.ologger.LogToFile("Trace: " + Environment.StackTrace);
                CoreStaticMembers.ologger.LogToFile("Scan Type: " + scanType.ToString());
                #endregion

                #region vAbort running backup if any
                // A still-running worker is aborted and given 5000 ms to end, after which it is
                // interrupted. If the running check is true but no live worker thread is recorded,
                // Start returns without launching a second worker.
                if (IsBackupThreadRunning())
                {
                    CoreStaticMembers.ologger.LogError("Backup thread still running. Try aborting it first");
                    if (workerThread != null && workerThread.IsAlive)
                    {
                        CoreStaticMembers.ologger.LogError("Aborting OnBackupManager_DoWork thread named: " + workerThread.Name);
                        workerThread.Abort();
                        
                     if(!workerThread.Join(5000))
                        {
                            CoreStaticMembers.ologger.LogError("START Interrupting OnBackupManager_DoWork thread named: " + workerThread.Name);
                            workerThread.Interrupt();
                            CoreStaticMembers.ologger.LogError("DONE Interrupting OnBackupManager_DoWork thread named: " + workerThread.Name);
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Backup worker is running with no set thread. ABORTING START DUE TO INCONSISTANCY ISSUE");
                        return;
                    }
                }
                #endregion


                #region Shell Notify Restart
                // The shell notify handler is recreated on every start with an interval of 20000,
                // or cleared to null when overlays are disabled.
                if (Settings.GetInstance().EnableOverlay())
                {
                    CoreStaticMembers.oShellNotifyHandler = new ShellNotifyHandler();
                    CoreStaticMembers.oShellNotifyHandler.ShellNotifyTimeInterval = 20000;

                    CoreStaticMembers.oShellNotifyHandler.vStartShellNotifyHandler();
                }
                else
                {
                    CoreStaticMembers.oShellNotifyHandler = null;
                }

                #endregion

                #region Start refilling and resetting everything
                // Resetting MrePopulaterStart closes the populator's gate; each scan branch below
                // sets it again, including the branches that skip scanning.
                oFilesPopulator.MrePopulaterStart.Reset();
                #region Start Compressor and Hash Generator on Backup
                // The hash plugin's error event is routed to the same handler as the compressor's,
                // while completion, progress and speed events have separate handlers per plugin.
                this._ICompressorBackupPlugin.BakupPluginErrorOcurredEvent += new BakupPluginErrorOcurred(_ICompressorBackupPlugin_BakupPluginErrorOcurredEvent);
                this._ICompressorBackupPlugin.FileProcessingCompletedEvent += new FileProcessingCompleted(_ICompressorBackupPlugin_FileProcessingCompletedEvent);
                this._ICompressorBackupPlugin.ReportedProgressEvent += new ReportProgress(_ICompressorBackupPlugin_ReportedProgressEvent);
                this._ICompressorBackupPlugin.ReportedSpeedEvent += new ReportSpeed(_ICompressorBackupPlugin_ReportedSpeedEvent);
                // Both plugins receive their XML settings and the streaming-rule extension map
                // from oCurrentIncludeHandler.
                this._ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
                this._ICompressorBackupPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;

                this._IHashGeneratorPlugin.BakupPluginErrorOcurredEvent += new BakupPluginErrorOcurred(_ICompressorBackupPlugin_BakupPluginErrorOcurredEvent);
                this._IHashGeneratorPlugin.FileProcessingCompletedEvent += new FileProcessingCompleted(_IHashGeneratorPlugin_FileProcessingCompletedEvent);
                this._IHashGeneratorPlugin.ReportedProgressEvent += new ReportProgress(_IHashGeneratorPlugin_ReportedProgressEvent);
                this._IHashGeneratorPlugin.ReportedSpeedEvent += new ReportSpeed(_IHashGeneratorPlugin_ReportedSpeedEvent);
                this._IHashGeneratorPlugin.bSetSettings(xdoc_HashGeneratorPluginSettings);
                this._IHashGeneratorPlugin.DicStreamingRulesExtensionsTypes = oCurrentIncludeHandler.DicStreamRulesExtensions;

                #endregion
                this.bPopulationFinished = false;

                // A new watcher is created on every start. Its event handlers are attached only
                // when the watcher setting is enabled, but vStartWatcher is called in both cases.
                oWatcher = new DalvoniaWatcher.DalvoniaWatcher();
                if (Settings.GetInstance().EnableWatcher())
                {
                    oWatcher.eventFileChanged += new DalvoniaWatcher.DalvoniaWatcherEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
                    oWatcher.eventFolderChanged += new DalvoniaWatcher.DalvoniaWatcherEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
                    oWatcher.eventFileDeleted += new DalvoniaWatcher.DalvoniaWatcherEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
                    oWatcher.eventDriveConected += new DalvoniaWatcher.DalvoniaWatcherEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);
                }
                oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, false);
                #endregion

                #region initialize Cache Limit
                try
                {
                    // MaxCacheCount falls back to 10000 when the setting is missing, unparsable or
                    // not positive; for example, "0" and "abc" both give 10000.
                    MaximumAllowedCacheCount = long.Parse((string)Settings.GetInstance().GetValue("AppConfig:MaxCacheCount"));
                    if (MaximumAllowedCacheCount <= 0)
                    {
                        MaximumAllowedCacheCount = 10000;
                    }
                }
                catch (Exception)
                {
                    MaximumAllowedCacheCount = 10000;
                }
                #endregion
                #region Create backup list
                lock (_backupThreadDict)
                {
                    // An existing list, such as one installed by RestartScanner, is kept; a new
                    // BackupList is created only when none exists.
                    if (m_backupList == null)
                    {
                        m_backupList = new BackupList();
                    }
                    CoreStaticMembers.ologger.LogToFile("Backup list initialized");
                }
                #endregion

                // clean up the cache folders of orphan files. Orphan files have no source file backing them up.
                try
                {
                    CleanCacheFolders();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed cleaning cache folders", ex);
                }

                CoreStaticMembers.ologger.LogToFile("Checking scan options: " + scanType.ToString());
                // Continue reloads the list from disk and scans. Reset clears stored data and
                // scans, and ResetDontStart clears it without scanning. None reloads the list and
                // scans only on first run or once the full-scan interval has elapsed.
                switch (scanType)
                {
                    case ScanType.Continue:
                        {
                            // A failed load is only logged; the scan still starts with whatever
                            // the list currently holds.
                            if (!m_backupList.LoadFromDisk())
                            {
                                CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                            }
                            oFilesPopulator.MrePopulaterStart.Set();
                           
                            oFilesPopulator.Start(true);

                            bScanningStarted = true;

                            vSendGenericUIProgress(BackupProgressState.Scanning);
                            break;
                        }
                    case ScanType.Reset:
                    case ScanType.ResetDontStart:
                        {
                            // Both reset variants call DeleteDumpData before deciding whether to
                            // scan.
                            m_backupList.DeleteDumpData();
                            if (scanType == ScanType.Reset)
                            {
                                oFilesPopulator.Start(true);
                                oFilesPopulator.MrePopulaterStart.Set();
                                bScanningStarted = true;

                                vSendGenericUIProgress(BackupProgressState.Scanning);
                            }
                            else
                            {
                                // With no scan, the gate is still opened, the scan is marked
                                // finished and MainScannerCompletedEvent is raised directly, so
                                // listeners proceed as if a scan had completed.
                                CoreStaticMembers.ologger.LogToFile("No scan will occur");
                                oFilesPopulator.MrePopulaterStart.Set();
                                bScanningStarted = false;
                                bPopulationFinished = true;
                                if (MainScannerCompletedEvent != null)
                                    MainScannerCompletedEvent();
                            }
                            break;
                        }
                    case ScanType.None:
                        {
                            if (!m_backupList.LoadFromDisk())
                            {
                                CoreStaticMembers.ologger.LogError("Failed loading backup list from disk");
                            }
                            CoreStaticMembers.ologger.LogToFile("Last success scan: " + Settings.GetInstance()._Configurations.LastSuccessScan.ToLongDateString());
                            // A LastSuccessScan of DateTime.MinValue means no scan has ever
                            // succeeded, so a scan is forced.
                            if (Settings.GetInstance()._Configurations.LastSuccessScan == DateTime.MinValue)
                            {
                                oFilesPopulator.MrePopulaterStart.Set();
                                oFilesPopulator.Start(true);
                                bScanningStarted = true;
                                vSendGenericUIProgress(BackupProgressState.Scanning);
                            }
                            else
                            {
                                bool shouldStart = false;
                                if (Settings.GetInstance()._Configurations.EnableBackupInterval)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Checking scan interval");
                                    // Both values are in milliseconds. FullScanInterval is in
                                    // minutes, so an interval of 1440 gives 86,400,000 ms, and a
                                    // gap of 90,000,000 ms would force a scan. A gap of zero or
                                    // less also forces one.
                                    double scanGap = (DateTime.UtcNow - oSettings._Configurations.LastSuccessScan).TotalMilliseconds;
                                    double scanInterval = oSettings._Configurations.FullScanInterval * 60 * 1000;
                                    CoreStaticMembers.ologger.LogToFile("Milliseconds since last scan: " + scanGap);
                                    CoreStaticMembers.ologger.LogToFile("Scan Interval in milliseconds: " + scanInterval);
                                    if (scanGap > scanInterval || scanGap <= 0)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Forcing scanner");
                                        oFilesPopulator.MrePopulaterStart.Set();
                                        oFilesPopulator.Start(true);

                                        bScanningStarted = true;
                                        vSendGenericUIProgress(BackupProgressState.Scanning);
                                        shouldStart = true;
                                    }
                                }

                                // When interval backups are off or the interval has not yet
                                // passed, the run continues without scanning, signalled the same
                                // way as ResetDontStart.
                                if (!shouldStart)
                                {
                                    CoreStaticMembers.ologger.LogToFile("No scan will occur");
                                    oFilesPopulator.MrePopulaterStart.Set();
                                    bScanningStarted = false;
                                    bPopulationFinished = true;
                                    if (MainScannerCompletedEvent != null)
                                        MainScannerCompletedEvent();
                                }
                            }
                            break;
                        }
                }

                //Start background worker
                try
                {
                    // RunWorkerAsync throws if the worker is already busy. On any failure Start
                    // logs the error and returns before the timers, counters and network
                    // subscription below are set up.
                    this.BackgroundBackup.RunWorkerAsync();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed starting background backup worker", ex);
                    return;
                }


                // Start Scanner Timer
                StartWatcherTimer(true);

                #region Dispose previous timers if any
                // Any previous UI status timer is stopped and replaced by one that fires
                // oSendUIStatus_Elapsed every 1000 ms.
                if (oSendUIStatus != null)
                {
                    oSendUIStatus.Stop();
                    oSendUIStatus = null;
                }

                this.oSendUIStatus = new System.Timers.Timer();
                this.oSendUIStatus.Interval = 1000;
                this.oSendUIStatus.Elapsed += new System.Timers.ElapsedEventHandler(oSendUIStatus_Elapsed);
                this.oSendUIStatus.Enabled = true;
                #endregion

                #region backup cache count reset
                // eventCahcelimitReached starts unsignalled; bBackupCachelimitReached resets it
                // whenever the cache limit is hit.
                eventCahcelimitReached = new ManualResetEvent(false);
                #endregion

                #region Dispose previous timers if any
                if (oOnlineRenameTimer != null)
                {
                    try
                    {
                        oOnlineRenameTimer.Stop();
                        oOnlineRenameTimer = null;
                    }
                    catch (Exception)
                    { }
                }


                // Exceptions from stopping the old rename and delete timers are swallowed so the
                // replacements are always created.
                oOnlineRenameTimer = new System.Timers.Timer();
                oOnlineRenameTimer.Interval = 30000;  // 30 sec
                oOnlineRenameTimer.Elapsed += new System.Timers.ElapsedEventHandler(oRenameTimer_Elapsed);
                oOnlineRenameTimer.Enabled = true;

                if (oOnlineDeleteTimer != null)
                {
                    try
                    {
                        oOnlineDeleteTimer.Stop();
                        oOnlineDeleteTimer = null;
                    }
                    catch (Exception)
                    { }
                }

                oOnlineDeleteTimer = new System.Timers.Timer();
                oOnlineDeleteTimer.Interval = 5000; // 5 sec
                oOnlineDeleteTimer.Elapsed += new System.Timers.ElapsedEventHandler(oDeleteTimer_Elapsed);
                oOnlineDeleteTimer.Enabled = true;
                #endregion

                #region CHConnected online timer
                // ArchiveUploadCheckMins is in minutes and falls back to 60 if conversion throws;
                // 60 minutes gives an interval of 3,600,000 ms.
                int nMinutes = 60;
                try
                {
                    nMinutes = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:ArchiveUploadCheckMins"));
                }
                catch (Exception)
                {
                    nMinutes = 60;
                }
                CheckUploadArchiveTimer = new System.Timers.Timer();
                CheckUploadArchiveTimer.Interval = nMinutes * 60 * 1000;
                CheckUploadArchiveTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCheckUploadArchive);
                CheckUploadArchiveTimer.Enabled = true;
                #endregion

                #region Reset var

                nConsumedFilesCount = 0;
                nUploadedCountPerBackupRun = 0;
                // Releases nMaxEntriesSize - 1 slots on oDeDupTempLimitSemaphore; for example, an
                // nMaxEntriesSize of 100 releases 99.
                oDeDupTempLimitSemaphore.Release(nMaxEntriesSize - 1);

                if (oSettings._Configurations.EnableBackupInterval)
                {
                    // The next backup time is the last finish time plus the interval, but never in
                    // the past. For example, a finish at 10:00 with a one-hour interval and a
                    // start at 12:00 gives 13:00, counted from now.
                    dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);
                    if (DateTime.Now > dtiNextBackupTime)
                    {
                        dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                    }
                }


                DicSkippedFiles.Clear();

                bBackupManagerAbortedStatus = false;
                bBackupManagerSoftAbortedStatus = false;
                bBackupManagerAborted = false;
                nLastCheckTime = DateTime.Now;
                // Size and count are zeroed, then vGetChachCountAndSize recounts only the file
                // count, so lBackupCacheSize stays 0 here.
                lBackupCacheSize = 0;
                nBackupCacheFilesCount = 0;
                vGetChachCountAndSize();
                #endregion

                try
                {
                    // Network address changes are routed to NetworkAvailabilityChanged; a
                    // registration failure is logged and does not stop the start.
                    NetworkChange.NetworkAddressChanged += NetworkAvailabilityChanged;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed registering for network change events");
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                }
            }
        }

        /// <summary>
        /// Forwards a window message to the watcher's drive-change handling. The type check also
        /// skips the call when oWatcher is null.
        /// </summary>
        public void vHandleDeviceChange(ref Message m)
        {
            if (oWatcher is DalvoniaWatcher.DalvoniaWatcher)
                oWatcher.vHandleDriveChange(ref m);
        }

        /// <summary>
        /// Points the compressor plugin's DestinationFolderPath at the current backup cache
        /// directory and reapplies its settings, then reloads global settings. Any failure is only
        /// logged.
        /// </summary>
        public void vChangeBackupCacheDestination()
        {
            try
            {
                xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText = oSettings._DalvoniaPaths.BackupCacheDirectory;
                _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
                CoreStaticMembers.oSettings.nLoadGlobalSettings("MainLog.txt", false);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed changing backup cache destination", ex);
            }
        }

       

        /// <summary>
        /// Rewrites the compressor's destination and encryption settings and reapplies them. For a
        /// CES destination the path is CESDrive, then the product name (Dalvonia unless branded),
        /// then HDGUID, and that folder is created if needed and paired with the CES password.
        /// Otherwise the backup cache directory is used with the online encryption password, or an
        /// empty string when that is null. The chosen password is also stored on oCSHandler.
        /// </summary>
        public void vResetCompressorBackupDestination(bool bIsCESDestination)
        {
            string CESPath = string.Empty;

            if (bIsCESDestination)
            {

                // This local oSettings shadows the field; the CES path below reads this.oSettings
                // explicitly.
                Settings oSettings = Settings.GetInstance();

                string ProductVar = (oSettings._brandingVars.IsBranded) ? oSettings._brandingVars.ProductName : "Dalvonia";
                CESPath = ZetaLongPaths.ZlpPathHelper.Combine(ZetaLongPaths.ZlpPathHelper.Combine(this.oSettings._DalvoniaCESConfig.CESDrive, ProductVar), CoreStaticMembers.oCSHandler.HDGUID);
                CoreStaticMembers.ologger.LogToFile("BackupManager... vResetCompressorBackupDestination ... CESDrive : " + this.oSettings._DalvoniaCESConfig.CESDrive, GenieLog.LogActionStatus.debug, GenieLog.LogActionType.log);

                try
                {

                    ZetaLongPaths.ZlpIOHelper.CreateDirectory(CESPath);
                }
                catch (Exception)
                {
                    //catch directory already exist 
                }
            }

            //Encryption
            string CESPWD;
            CESPWD = this.oSettings._DalvoniaCESConfig.CESPass;
                
            string EncryptionPassword = string.Empty;


            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText = bIsCESDestination ? CESPath : this.oSettings._DalvoniaPaths.BackupCacheDirectory;
            // IsEncrypted is set from whether the online encryption password is null, in both
            // destination modes.
            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText = (this.oSettings._OnlineSettings.EncryptionPassword == null) ? "False" : "True";
            if (bIsCESDestination)
            {
                EncryptionPassword = CESPWD;
            }
            else
            {
                if (this.oSettings._OnlineSettings.EncryptionPassword == null)
                    EncryptionPassword = String.Empty;
                else
                    EncryptionPassword = this.oSettings._OnlineSettings.EncryptionPassword;
            }

            xdoc_CompressorPluginSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText = EncryptionPassword;
            _ICompressorBackupPlugin.bSetSettings(xdoc_CompressorPluginSettings);
            CoreStaticMembers.oCSHandler.FilesEncryptionPWD = EncryptionPassword;
        }

        /// <summary>
        /// Returns bBackupManagerAborted, logging at debug level when it is set.
        /// </summary>
        private bool bCheckForAbortStatus()
        {
            if (bBackupManagerAborted)
            {
                CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", GenieLog.LogActionStatus.debug, GenieLog.LogActionType.log);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether the backup cache is full and returns false whenever CES is enabled. When
        /// bWaitforMinute is true and the last check was at most 30 seconds ago, it also returns
        /// false without checking. Otherwise the size limit is half the free space on the cache
        /// drive, capped at 46170898432 bytes: with 100 GB free the cap applies, and with 20 GB
        /// free the limit is 10 GB. Reaching the size limit or MaximumAllowedCacheCount files
        /// resets eventCahcelimitReached and returns true; any exception returns false.
        /// </summary>
        private bool bBackupCachelimitReached(bool bWaitforMinute)
        {
            bool result;
            try
            {
                if (oSettings._DalvoniaCESConfig.CESEnabled)
                    result = false;
                else if (bWaitforMinute && DateTime.Now - nLastCheckTime <= new TimeSpan(0, 0, 30))
                    result = false;
                else
                {
                    // nLastCheckTime is updated before the drive query, so even a check that
                    // throws restarts the 30-second window.
                    nLastCheckTime = DateTime.Now;
                    long spaceLimit = 0;

                    var driveLetter = ZetaLongPaths.ZlpPathHelper.GetPathRoot(CoreStaticMembers.oSettings.BackupCacheFolderPath);
                    char directorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
                    var remainingSpace = new DriveInfo(driveLetter + directorySeparatorChar).AvailableFreeSpace;

                    if (remainingSpace > 46170898432) // 43GB
                    {
                        spaceLimit = 46170898432;
                    }
                    else
                    {
                        spaceLimit = remainingSpace / 2;
                    }

                    // backup cache limit reached...
                    if (lBackupCacheSize >= spaceLimit || nBackupCacheFilesCount >= MaximumAllowedCacheCount)
                    {
                        CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... FilesCount " + nBackupCacheFilesCount, GenieLog.LogActionStatus.trace, GenieLog.LogActionType.log);
                        CoreStaticMembers.ologger.LogToFile("bBackupCachelimitReached ..... lBackupCacheSize " + lBackupCacheSize, GenieLog.LogActionStatus.trace, GenieLog.LogActionType.log);
                        eventCahcelimitReached.Reset();
                        result = true;
                    }
                    else
                        result = false;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Adds the number of files directly in the backup cache folder whose extension is not
        /// exactly ".gsxml" to nBackupCacheFilesCount, using Interlocked increments on top of the
        /// current value; Start zeroes it first. The comparison is case-sensitive, so ._gsxml files
        /// are counted. On an exception the count keeps whatever had been added so far.
        /// </summary>
        private void vGetChachCountAndSize()
        {
            try
            {
                ZetaLongPaths.ZlpDirectoryInfo cacheDir = new ZetaLongPaths.ZlpDirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath);
                foreach (ZetaLongPaths.ZlpFileInfo folder in cacheDir.GetFiles())
                {
                    if (folder.Extension != ".gsxml")
                    {
                        Interlocked.Increment(ref nBackupCacheFilesCount);
                    }
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
