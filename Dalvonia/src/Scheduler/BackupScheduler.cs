/*
 * Coordinates a file backup manager and an SQL backup manager: it builds each on a worker thread,
 * re-raises their callbacks on its own public events, and drives periodic runs from a
 * System.Timers.Timer. StartBackupThread loads the versioning database, rebuilds the pending list
 * and include handler, builds compressor and hash settings XML, then creates m_currentBM and
 * either arms the schedule timer or reads the Windows scheduler times. Most other public methods
 * forward to m_currentBM or m_sqlCurrentBM once these exist. Two static locks serialize setup and
 * teardown of each manager, the static eventBackupInitilaized gates pause and run-now calls, and a
 * second timer reapplies the filter rules after each completed main scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvonia.BackupManager;
using LanreNor;
using System.Windows.Forms;
using Dalvonia.DataXMlHandler;
using System.Timers;
using System.Xml;
using Dalvonia.CommonTypes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using ZetaLongPaths;
using Dalvonia.SQLBackupManager;
using System.IO;
using System.Collections;
using System.Linq.Expressions;
using Dalvonia.OnlineHandler;
using static Dalvonia.Scheduler.WindowsTaskScheduler;
using static LanreNor.SharedEvents;
using System.Reflection.Emit;
using System.Threading.Tasks;

namespace Dalvonia.Scheduler
{
    /// <summary>
    /// The two lock objects and eventBackupInitilaized are static, so every instance shares them,
    /// and constructing another instance replaces the event that existing callers wait on.
    /// </summary>
    public class BackupScheduler
    {
        /// <summary>
        /// Written by the constructor and by oSchedulerTimer_Elapsed: a tick that finds the
        /// previous run still going sets it true, and a tick that starts handling a run sets it
        /// false. IsBackupRunning returns it unchanged.
        /// </summary>
        bool m_bIsBackupRunning = false;
        /// <summary>
        /// Rules and filters built from the policy XML. StartBackupThread and RestartScanner
        /// replace it; vStartManualWatcherNow and ReloadFilters reparse it in place. The methods
        /// that use it assume initialization has already created it.
        /// </summary>
        private DataXMLHandler m_currentIncludeHandler;
        private BackupManager.BackupManager m_currentBM;
        private SQLBackupManager.SQLBackupManager m_sqlCurrentBM;
        /// <summary>
        /// Stays true until the first scheduler tick or vRunBackupNow clears it. While it is true,
        /// a tick starts a run even if m_currentBM has not reported finishing. StartBackupThread
        /// copies it into each new manager's IsFirstSchedule.
        /// </summary>
        private bool bIsFirstSchedule = true;
        /// <summary>
        /// Next delay for oSchedulerTimer in milliseconds, recomputed from the last finish time;
        /// 300000 ms is 5 minutes.
        /// </summary>
        private double dTimerInterval = 300000; /// 5 minutes
        /// <summary>
        /// Configured gap between runs in milliseconds. StartBackupThread overwrites it with
        /// BackupInterval minutes times 60000 when interval backups are enabled, so 30 minutes
        /// gives 1800000. It is the fallback whenever a computed delay is not positive.
        /// </summary>
        private double dSettingsInterval = 300000; /// 5 minutes settings
        /// <summary>
        /// Pending-item list shared with m_currentIncludeHandler and m_currentBM. RestartScanner
        /// deletes its dump data before replacing it with a new list.
        /// </summary>
        private BackupList m_backupList;
        /// <summary>
        /// Created on first need by StartBackupThread or ResumeCurrentBackup. Its Windows event
        /// listeners are started on initialization and on resume, and stopped in StopCurrentBackup.
        /// </summary>
        private CPUModesHandler oCPUModesHandler;
        /// <summary>
        /// Taken by InitializeAndStartBackup, StartBackupThread and StopCurrentBackup, so creating,
        /// replacing and stopping the file backup manager happen one at a time across all
        /// instances.
        /// </summary>
        private static readonly object _backupThreadLock = new object();
        /// <summary>
        /// Plays the same role for the SQL side. InitializeAndStartSQLBackup, the SQL worker body,
        /// StartSQLBackup, AbortSQLBackup, StopMSSQLBackup and IsSQLBackupInitialized all take it.
        /// </summary>
        private static readonly object _sqlBackupThreadLock = new object();
        /// <summary>
        /// Set by StartBackupThread once the compressor and hash settings documents are attached to
        /// the new manager; StopCurrentBackup resets it on a stop that is not an error abort.
        /// </summary>
        public AutoResetEvent eventCompressorSettingsLoaded = new AutoResetEvent(false);

        System.Timers.Timer oSchedulerTimer;
        Settings oSettings;

        /// <summary>
        /// Each constructor replaces it with a new unsignaled event. As an AutoResetEvent, a
        /// successful WaitOne in PauseCurrentBackup or vRunBackupNow consumes the signal. Only
        /// ResumeCurrentBackup and the end of vRunBackupNow set it again, and StopCurrentBackup
        /// resets it.
        /// </summary>
        public static AutoResetEvent eventBackupInitilaized;
        /// <summary>
        /// Created disabled by vInitializeManualWatcher, enabled when the main scanner completes,
        /// and disabled again at the end of vStartManualWatcherNow. In the normal path, each
        /// completed scan therefore leads to one rules reload.
        /// </summary>
        System.Timers.Timer oManualWatchTimer;
        
        /// <summary>
        /// These events re-publish callbacks from m_currentBM and m_sqlCurrentBM to the host. The
        /// private handlers near the end of the class forward into them.
        /// </summary>
        public event SendMessage SendMessageEvent;
        public event ActionCompeleteDelegate _actionComplete;
        public event ActionErrorDelegate _actionError;
        public event ActionProgressDelegate _actionProgress;
        public event BackupManagerSendUIStatusDelegate _SendUIStatus;
        public event BackupManagerSendUIStatusDelegate _SendSQLUIStatus;
        public event BackupProgressDelegate _SendBackupProgress;
        public event UserFlagsUpdate _UserFlagsUpdated;
        public event DeletedFilesFromWebRecieved _DeletedFilesFromWebRecievedEvent;

        /// <summary>
        /// This event checks if cache should be deleted, for dedup shit
        /// </summary>
        public event CheckCacheDelegate CheckCache;

        public delegate void SendMessage(string sMessage);

        /// <summary>
        /// Loads the feature flags through the Settings singleton. Creates the shared
        /// eventBackupInitilaized unsignaled and creates a fresh, disabled scheduler timer.
        /// vStartScheduler gives the timer its interval and Elapsed handler later.
        /// </summary>
        public BackupScheduler()
        {
            this.oSettings = Settings.GetInstance();
            this.oSettings.LoadFeaturesXML();
            eventBackupInitilaized = new AutoResetEvent(false);
            m_bIsBackupRunning = false;

            if (this.oSchedulerTimer != null)
            {
                this.oSchedulerTimer.Enabled = false;
                oSchedulerTimer = null;
            }

            this.oSchedulerTimer = new System.Timers.Timer();
        }

        /// <summary>
        /// Disables the scheduler timer when the runtime finalizes the instance.
        /// </summary>
        ~BackupScheduler()
        {
            if (this.oSchedulerTimer != null)
            {
                this.oSchedulerTimer.Enabled = false;
                oSchedulerTimer = null;
            }
        }

        /// <summary>
        /// Converts FullScanInterval minutes to milliseconds: 15 minutes gives 15 * 60 * 1000 =
        /// 900000 ms. Any previous timer is stopped and replaced. The new one stays disabled until
        /// m_currentBM_MainScannerCompletedEvent enables it.
        /// </summary>
        public void vInitializeManualWatcher()
        {
            double manualWatchInterval = (oSettings._Configurations.FullScanInterval * 60 * 1000);
            CoreStaticMembers.ologger.LogToFile("BackupScheduler ---- vINitializeManualWatcher ---- ManualWatcher Interval in MilliSeconds = " + manualWatchInterval);
            CoreStaticMembers.ologger.LogToFile("Manual Watcher Interval: " + manualWatchInterval);
            if (oManualWatchTimer != null)
            {
                oManualWatchTimer.Stop();
                oManualWatchTimer = null;
            }
            oManualWatchTimer = new System.Timers.Timer
            {
                Interval = manualWatchInterval
            };

            oManualWatchTimer.Elapsed += new ElapsedEventHandler(oManualWatchTimer_Elapsed);
            CoreStaticMembers.ologger.LogToFile("Manual watcher timer created, not started");
        }

        /// <summary>
        /// Disables and disposes the timer, then clears the field. After this, the
        /// scanner-completed handler finds null and leaves the watcher off until
        /// vInitializeManualWatcher runs again.
        /// </summary>
        public void vStopManualWatcher()
        {
            if (oManualWatchTimer != null)
            {
                oManualWatchTimer.Enabled = false;
                oManualWatchTimer.Dispose();
                oManualWatchTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. CultureInfo("") is the invariant culture, so formatting
        /// during the reload does not depend on the machine locale. The interval is read again
        /// afterwards, so a changed FullScanInterval applies to the next firing without recreating
        /// the timer.
        /// </summary>
        private void oManualWatchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            vStartManualWatcherNow();
            
            oManualWatchTimer.Interval = oSettings._Configurations.FullScanInterval * 60 * 1000;
        }

        /// <summary>
        /// Forwards only when a manager exists; before initialization the call does nothing.
        /// </summary>
        public void ReloadColdStorageRules()
        {
            if (m_currentBM != null)
            {
                m_currentBM.ReloadColdStorageRules();
            }
        }

        /// <summary>
        /// Requires m_currentBM to exist, which means StartBackupThread has progressed far enough
        /// to create it.
        /// </summary>
        public void ReloadExtensionsList()
        {
            m_currentBM.ReloadExtensionsList();
        }

        /// <summary>
        /// Like ReloadExtensionsList, this goes straight to m_currentBM and so needs the manager to
        /// be created first.
        /// </summary>
        public void vChangeBackupCacheDestination()
        {
            m_currentBM.vChangeBackupCacheDestination();
        }

        /// <summary>
        /// Forwards bIsCSEDestination to m_currentBM when a manager exists; otherwise the call does
        /// nothing.
        /// </summary>
        public void vResetCompressorBackupDestination(bool bIsCSEDestination, CSEStatus enumCurrentStatus = CSEStatus.Stopped)
        {
            if (this.m_currentBM != null)
            {
                this.m_currentBM.vResetCompressorBackupDestination(bIsCSEDestination);
            }
        }

        /// <summary>
        /// add items into backup queue
        /// </summary>
        /// <param name="AddedItems">dictionary of added items, key is the item path and the value is the item type</param>
        public void AddQueueItems(Dictionary<string, BackupManager.ItemType> AddedItems)
        {
            // Hands the dictionary straight to m_currentBM, which must already exist.
            m_currentBM.AddQueueItems(AddedItems);
        }

        /// <summary>
        /// Refreshes only the auto-exclude and filter sets, plus the OCR filters when
        /// IntelligentAndOCR is on. It does not reparse the policy XML or merge rules. It then
        /// assigns the handler's _autoExcludeAndFiltersPaths to the manager so the manager filters
        /// with the reloaded set.
        /// </summary>
        public void ReloadFilters()
        {
            this.m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
            {
                m_currentIncludeHandler.ReadOCRFilters();
            }
            this.m_currentBM._autoExcludeAndFiltersPaths = this.m_currentIncludeHandler._autoExcludeAndFiltersPaths;
        }

        /// <summary>
        /// Forwards to the manager. bForceAddDrives defaults to false, and that value is passed
        /// through as given.
        /// </summary>
        public void RestartWatcher(bool bForceAddDrives = false)
        {
            m_currentBM.RestartWatcher(bForceAddDrives);
        }

        /// <summary>
        /// Rebuilds the pending list and include handler from scratch in the same order
        /// StartBackupThread uses: reparse the policy XML, generate rules, read auto-excludes and
        /// filters, read OCR filters if enabled, merge, read extensions, load special-rule
        /// extensions, then load stream rules. The old list's dump data is deleted before the list
        /// is replaced.
        /// </summary>
        public void RestartScanner()
        {
            if (m_backupList != null)
            {
                m_backupList.DeleteDumpData();
            }
            m_backupList = new BackupList();


            m_currentIncludeHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
            m_currentIncludeHandler.ReparseDataXML();
            m_currentIncludeHandler.vGenerateRulesFromDataXMl();
            m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
            {
                m_currentIncludeHandler.ReadOCRFilters();
            }
            m_currentIncludeHandler.MergeRules();
            m_currentIncludeHandler.vReadExtenstionsFromDataXML();

            // If the rules file is missing, the Rules.xml in the root directory is copied over
            // with overwrite allowed. This happens before vFillSpecialRulesExtensions reads the
            // file.
            if (!ZlpIOHelper.FileExists(CoreStaticMembers.oSettings.RulesXMLFilePath))
            {
                ZlpIOHelper.CopyFile(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "Rules.xml", Settings.GetInstance()._DalvoniaPaths.RulesXMLPath, true);
            }
            m_currentIncludeHandler.vFillSpecialRulesExtensions(CoreStaticMembers.oSettings.RulesXMLFilePath);

            m_currentIncludeHandler.vLoadStreamRules();

            // Polls every 100 ms until a running StartBackupThread clears
            // BackupInitializationInProgress. The new handler and list then go to the manager that
            // initialization finished creating, not to one that is about to be replaced.
            while (BackupInitializationInProgress)
            {
                Thread.Sleep(100);
            }

            m_currentBM.RestartScanner(this.m_currentIncludeHandler, m_backupList);
        }

        /// <summary>
        /// Any exception is swallowed and reported as 0, including the NullReferenceException
        /// raised when m_currentBM is null.
        /// </summary>
        public int GetBackupCountSoFar(bool resetCount)
        {
            try
            {
                return this.m_currentBM.GetBackupCountSoFar(resetCount);
            }
            catch (Exception)
            { }

            return 0;
        }

        /// <summary>
        /// Forwards to m_currentBM, which must exist; InsertFailedBackedUpFiles below has the same
        /// requirement.
        /// </summary>
        public void SendFailedFiles()
        {
            this.m_currentBM.SendFailedFiles();
        }

        public void InsertFailedBackedUpFiles()
        {
            this.m_currentBM.InsertFailedBackedUpFiles();
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription however often this
        /// is called. The results come back through FailedFilesProgressCallBack, which re-raises
        /// them as FailedFilesProgressEvent.
        /// </summary>
        public void GetFailedBackedUpFiles()
        {
            if (m_currentBM != null)
            {
                this.m_currentBM.FailedFilesProgressEvent -= new BackupManager.BackupManager.FailedFilesProgressDelegate(FailedFilesProgressCallBack);
                this.m_currentBM.FailedFilesProgressEvent += new BackupManager.BackupManager.FailedFilesProgressDelegate(FailedFilesProgressCallBack);
                this.m_currentBM.GetFailedBackedUpFiles();
            }
        }

        public delegate void FailedFilesProgressDelegate(List<string> IgnoredFiles, List<GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles);
        public event FailedFilesProgressDelegate FailedFilesProgressEvent;

        /// <summary>
        /// Re-raises the manager's failed-files callback. Exceptions thrown by subscribers are
        /// swallowed here, so they do not propagate back into the manager's code that raised it.
        /// </summary>
        void FailedFilesProgressCallBack(List<string> IgnoredFiles, List<GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles)
        {
            try
            {
                if (this.FailedFilesProgressEvent != null)
                {
                    this.FailedFilesProgressEvent(IgnoredFiles, UnIgnoredFiles);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// This method and the next two forward the ignored and un-ignored lists from the
        /// failed-files flow to the manager. They do nothing when no manager has been created.
        /// </summary>
        public void vRemoveFilesIgnoredFromWebThread(List<string> IgnoredFiles)
        {
            if (this.m_currentBM != null)
            {
                this.m_currentBM.vRemoveFilesIgnoredFromWebThread(IgnoredFiles);
            }
        }

        public void vAddFilesUnIgnoredThread(List<GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles)
        {
            if (this.m_currentBM != null)
            {
                this.m_currentBM.vAddFilesUnIgnoredThread(UnIgnoredFiles);
            }
        }

        public void setMreFailedFilesEvent()
        {
            if (this.m_currentBM != null)
            {
                this.m_currentBM.setMreFailedFilesEvent();
            }
        }

        /// <summary>
        /// Checks in a fixed order. Database loading reports Scanning before anything else. Next,
        /// the SQL manager's paused, running, aborted and soft-aborted flags win over the file
        /// manager. Only when none of those is set does the file manager decide: paused beats
        /// processing, processing beats scanning, and a manager with no flag set counts as Running.
        /// Example: an idle SQL manager and a file manager with bScanningStarted give Scanning; a
        /// paused SQL manager and a processing file manager give Paused.
        /// </summary>
        public BackupManagerStatus GetBackupManagerStatus()
        {
            if (this.bLoadingDBStarted)
            {
                return BackupManagerStatus.Scanning;
            }

            // With neither manager present, nothing has been initialized yet or both have been
            // cleared by a forced termination.
            if (m_currentBM == null && m_sqlCurrentBM == null)
            {
                return BackupManagerStatus.WaitingFOrNextSchedule;
            }

            if (m_sqlCurrentBM != null)
            {
                if (m_sqlCurrentBM.bSQLBackupManagerPaused)
                {
                    return BackupManagerStatus.Paused;
                }
                if (m_sqlCurrentBM.bSQLBackupRunning)
                {
                    return BackupManagerStatus.Running;
                }
                if (m_sqlCurrentBM.bBackupManagerAbortedStatus)
                {
                    return BackupManagerStatus.Aborted;
                }
                if (m_sqlCurrentBM.bBackupManagerSoftAbortedStatus)
                {
                    return BackupManagerStatus.SoftAborted;
                }
            }
            if (m_currentBM != null)
            {
                if (m_currentBM.bBackupManagerPaused)
                {
                    return BackupManagerStatus.Paused;
                }
                if (m_currentBM.bProcessingStarted)
                {
                    return BackupManagerStatus.Running;
                }
                if (m_currentBM.bScanningStarted)
                {
                    return BackupManagerStatus.Scanning;
                }
                if (m_currentBM.bBackupManagerWaiting)
                {
                    return BackupManagerStatus.WaitingFOrNextSchedule;
                }
                if (m_currentBM.bBackupManagerAbortedStatus)
                {
                    return BackupManagerStatus.Aborted;
                }
                if (m_currentBM.bBackupManagerSoftAbortedStatus)
                {
                    return BackupManagerStatus.SoftAborted;
                }
                return BackupManagerStatus.Running;
            }
            // Reached only when the SQL manager exists without a file manager and none of its four
            // flags is set.
            return BackupManagerStatus.WaitingFOrNextSchedule;

        }

        /// <summary>
        /// Reapplies the policy XML, generated rules, auto-excludes, filters and optional OCR
        /// filters to the existing include handler. It then restarts the watcher and points the
        /// file populator at the handler. Unlike RestartScanner, it keeps the same handler and list
        /// and skips the extension and special-rules steps. A failure during the reload is only
        /// logged; the populator is still started with false and the manual watch timer is
        /// disabled.
        /// </summary>
        public void vStartManualWatcherNow()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... BEGIN Reload DataXML and Filters and Auto Exlude  ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
                this.m_currentIncludeHandler.ReparseDataXML();
                this.m_currentIncludeHandler.vGenerateRulesFromDataXMl();
                this.m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                {
                    m_currentIncludeHandler.ReadOCRFilters();
                }
                this.m_currentIncludeHandler.MergeRules();
                this.m_currentBM.RestartWatcher();
                this.m_currentBM.oFilesPopulator.m_currentIncludeHandler = this.m_currentIncludeHandler;

                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ... END Reload DataXML and Filters and Auto Exlude  ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("vStartManualWatcherNow  ...    Excpetion :::  " + ex.Message, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
            }
            this.m_currentBM.oFilesPopulator.Start(false);
            this.oManualWatchTimer.Enabled = false;
        }

        private void CheckLibraryChanges()
        {
        }

        /// <summary>
        /// Returns one page of pending entries. filter, viewMode, limit and marker are passed
        /// through to SearchPendingEntries, and the caller uses lastMarker and IsThereMore to ask
        /// for the next page. Both out values start at 0 and false, so they are defined on early
        /// return or on exception. A missing list or a failed search gives an empty list.
        /// </summary>
        public List<PendingViewItem> SearchPendingFiles(string filter, ViewMode viewMode, out long lastMarker, out bool IsThereMore, long marker = 0, int limit = 1000)
        {
            List<PendingViewItem> pendingFilesList = new List<PendingViewItem>();
            lastMarker = 0;
            IsThereMore = false;
            try
            {
                if (m_backupList == null)
                {
                    CoreStaticMembers.ologger.LogError("Backup list is not initialized yet");
                    return pendingFilesList;
                }
                // eventWaitForBulkProcessing is reset for the duration of the search and set again
                // in the finally block, whether the search returns normally or throws.
                if (m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Reset();

                pendingFilesList = m_backupList.SearchPendingEntries(filter, viewMode, out lastMarker, out IsThereMore, limit, marker);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed searching pending files", ex);
            }
            finally
            {
                if (m_backupList != null && m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Set();
            }
            return pendingFilesList;
        }

        /// <summary>
        /// Walks the whole pending list with FetchFirstWithReason and FetchNextWithReason. It keeps
        /// entries whose path, with the long-path prefix trimmed, matches the optional wildcard
        /// filter. Duplicate paths are found by a linear FindAll over the results gathered so far,
        /// and the walk stops once 1000 distinct entries are held. If an exception occurs, whatever
        /// was gathered is returned.
        /// </summary>
        public List<PendingViewItem> lstGetPendingFilesList(string filter = "")
        {
            List<PendingViewItem> pendingFilesInfo = new List<PendingViewItem>();
            try
            {
                if (m_backupList == null)
                {
                    CoreStaticMembers.ologger.LogError("Backup list is not initialized yet");
                    return pendingFilesInfo;
                }
                if (m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Reset();

                List<string> lstPendingFiles = new List<string>();
                PendingReason reason = PendingReason.NotBackedUp;

                m_backupList.GetCount();

                BackupItem currentItem = null;
                currentItem = m_backupList.FetchFirstWithReason(out reason);

                do
                {
                    if (currentItem != null)
                    {
                        string sFileName = PathHelper.TrimLongPathSymbol(currentItem.fsiFile.FullName);
                        // Inside a do-while, continue jumps to the loop condition. The item
                        // fetched here is therefore tested against null before the next pass, and
                        // the same item is not processed twice.
                        if (!string.IsNullOrEmpty(filter) && !WildcardMatch.IsLike(filter, sFileName))
                        {
                            currentItem = m_backupList.FetchNextWithReason(out reason);
                            continue;
                        }

                        PendingViewItem oPendingFilesInfo = new PendingViewItem(sFileName, reason);

                        List<PendingViewItem> tmp = pendingFilesInfo.FindAll(p => p.Path.CompareTo(sFileName) == 0);
                        if (tmp.Count == 0)
                        {
                            // This check is reached only for paths not already collected, so
                            // duplicates never count toward the limit. With 1000 entries held, the
                            // next new path ends the walk.
                            if (pendingFilesInfo.Count >= 1000)
                                break;
                            pendingFilesInfo.Add(oPendingFilesInfo);
                            lstPendingFiles.Add(sFileName);
                        }
                    }

                    currentItem = m_backupList.FetchNextWithReason(out reason);

                } while (currentItem != null);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("lstGetPendingFilesList Exception ....  " + ex.Message, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
            }
            finally
            {
                if (m_backupList != null && m_backupList.eventWaitForBulkProcessing != null)
                    m_backupList.eventWaitForBulkProcessing.Set();
            }

            return pendingFilesInfo;
        }

        /// <summary>
        /// Removes the paths from the pending list and has the manager abort them with false as the
        /// second argument. Unlike vRemoveFileFromBackup, it adds nothing to the auto-exclude list
        /// and starts no online removal.
        /// </summary>
        public void vSkipFileFromPendingList(List<string> sFilePaths)
        {
            CoreStaticMembers.ologger.LogToFile("vSkipFileFromPendingList .... BEGIN REMOVE FILES ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);

            this.m_backupList.vBulkRemove(sFilePaths);

            this.m_currentBM.vAbrotFile(sFilePaths, false);

            CoreStaticMembers.ologger.LogToFile("vSkipFileFromPendingList .... END REMOVE FILES ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
        }

        /// <summary>
        /// Feeds paths deleted on the web into the manager's online-handler completion routine;
        /// ignored when no manager exists.
        /// </summary>
        public void vPassDeletedFiles(List<string> sFilePath)
        {
            if (this.m_currentBM != null)
            {
                this.m_currentBM.OnlineHandler_WebDeletedFilesCompleteEvent(sFilePath);
            }
        }

        /// <summary>
        /// Remove file from backup DB after deleting it from portal
        /// </summary>
        /// <param name="fileIDs"></param>
        public void RemoveFilesFromDB(List<ulong> fileIDs)
        {
            // Works on the static versioning manager directly, so it does not depend on
            // m_currentBM having been created.
            CoreStaticMembers.oVersioningManager.RemoveMultiItemsHashIds(fileIDs);
        }

        /// <summary>
        /// Removes the given files and folders (with all their contents) from the backup
        /// </summary>
        /// <param name="Items">Items to remove, keyed by path with their item type</param>
        /// <param name="bAddToAutoExclude">Add the removed items to the auto-exclude list</param>
        /// <param name="bRemoveOnline">Also remove the items online</param>
        public void vRemoveFileFromBackup(Dictionary<string, ItemType> Items, bool bAddToAutoExclude = true, bool bRemoveOnline = true)
        {
            // The hybrid database is opened only when its file exists, hybrid backup is enabled
            // and a hybrid folder is set. Without the database file, hybrid files and folders are
            // still deleted from disk, but no database rows are touched.
            HybridBackup.HybridDBManager hybridDB = null;
            try
            {
                Settings settings = Settings.GetInstance();
                if (ZlpIOHelper.FileExists(settings._DalvoniaPaths.HybridDBPath) && settings._Configurations.EnbaleHybridBackup && !String.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
                {
                    hybridDB = new HybridBackup.HybridDBManager(settings._DalvoniaPaths.HybridDBPath);
                }

                if (hybridDB != null)
                {
                    // Connects, prepares writers and forces pending transactions to commit before
                    // any deletion. The finally block disconnects the database whatever happens in
                    // between.
                    hybridDB.ConnectDB();
                    hybridDB.CheckInitWriters();
                    hybridDB.ForceCommitTransactions(true);
                }

                // folderContentsToAutoExclude collects every path removed locally, including
                // directory descendants found in the versioning database and in the pending list.
                // onlineDeletionList receives only the top-level items the caller passed in.
                List<string> folderContentsToAutoExclude = new List<string>();
                List<string> dirsToDelete = new List<string>();
                List<string> onlineDeletionList = new List<string>();
                foreach (string item in Items.Keys)
                {
                    if (Items[item] == ItemType.TypeFile)
                    {
                        folderContentsToAutoExclude.Add(item);
                        onlineDeletionList.Add(item);

                        //Delete the hybrid file
                        if (settings._Configurations.EnbaleHybridBackup && !String.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
                        {
                            // The hybrid copy mirrors the source path with colons removed and the
                            // leading separator trimmed. C:\Docs\a.txt under hybrid folder
                            // D:\Hybrid becomes D:\Hybrid\C\Docs\a.txt; when that file is absent,
                            // the same name with .zip appended is deleted instead.
                            string hybridFileName = item.Replace(":", "").TrimStart(Path.DirectorySeparatorChar);
                            string filePath = ZlpPathHelper.Combine(settings._Configurations.HybridBackupFolder, hybridFileName);
                            if (!ZlpIOHelper.FileExists(filePath))
                                filePath += ".zip";

                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting Hybrid file: " + filePath);
                                ZlpIOHelper.DeleteFile(filePath);

                                // if is has a hybrid DB, delete it from there too
                                if (hybridDB != null)
                                {
                                    hybridDB.DeleteFile(item);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed hybrid delete is logged, and the loop continues with
                                // the next item, so one locked file does not stop the rest of the
                                // removal.
                                CoreStaticMembers.ologger.LogException("Failed deleting hybrid file:: ", ex);
                            }
                        }
                    }
                    else
                    {
                        // Directories go through PathHelper.AddBS, and that form is used for every
                        // later lookup. The overlay and shell calls below strip trailing
                        // backslashes first.
                        string sDir = PathHelper.AddBS(item);
                        folderContentsToAutoExclude.Add(sDir);
                        onlineDeletionList.Add(sDir);

                        //Also remove all children from DB
                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            Dictionary<ulong, VersioningInfoEx> dicFilesIDs;
                            // Every backed-up descendant the versioning database knows under sDir
                            // is added by full path. The cache abort, bulk removal and
                            // auto-exclude below then cover those files as well as the ones
                            // RemoveDirectoryListing returns from the pending list.
                            CoreStaticMembers.oVersioningManager.GetBackedUpDirectoryChildren(sDir, out dicFilesIDs);
                            folderContentsToAutoExclude.AddRange(dicFilesIDs.Select(CachedFile => CachedFile.Value.m_sItemFullPath));
                        }

                        List<string> fileList = new List<string>();

                        // RemoveDirectoryListing fills fileList through the ref parameter with the
                        // entries it removed for this directory.
                        m_backupList.RemoveDirectoryListing(sDir, ref fileList);
                        folderContentsToAutoExclude.AddRange(fileList);
                        dirsToDelete.Add(sDir);

                        // Remove the overlay and shell notification
                        if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                        {
                            CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(sDir.TrimEnd('\\'));
                            CoreStaticMembers.oShellNotifyHandler.vRemoveItem(sDir.TrimEnd('\\'));
                        }

                        if (settings._Configurations.EnbaleHybridBackup && !String.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
                        {
                            //Delete the hybrid DIR
                            string hybridDirName = sDir.Replace(":", "").TrimStart(Path.DirectorySeparatorChar);
                            string hybridPath = ZlpPathHelper.Combine(settings._Configurations.HybridBackupFolder, hybridDirName);
                            try
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting Hybrid Directory: " + hybridPath);
                                // The hybrid directory is emptied first and then deleted, with
                                // false passed as the second argument to DeleteDirectory. The
                                // database entry is then removed under the mirrored name with
                                // true.
                                PathHelper.EmptyDirectory(hybridPath);
                                ZlpIOHelper.DeleteDirectory(hybridPath, false);

                                // if is has a hybrid DB, delete it from there too
                                if (hybridDB != null)
                                {
                                    hybridDB.DeleteFile(hybridDirName, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException("Failed deleting hybrid Directory:: ", ex);
                            }
                        }
                    }
                }

                // The list is non-empty whenever Items had an entry, because each item adds
                // itself. The steps run in this order: abort cached work for the paths, remove
                // them from the pending list, optionally record them as auto-excludes, optionally
                // start online removal of the top-level items, then clear overlays below each
                // removed directory.
                if (folderContentsToAutoExclude.Count > 0)
                {
                    // Remove the file/folder from cache
                    m_currentBM.vAbrotFile(folderContentsToAutoExclude, true);

                    // Remove file/folder from Backup DB
                    m_backupList.vBulkRemove(folderContentsToAutoExclude);

                    if (bAddToAutoExclude)
                    {
                        // Add it to the auto-exclude xml
                        DataXMLGenerator generator = new DataXMLGenerator();
                        generator.vAddExcludeFile(folderContentsToAutoExclude);
                    }

                    if (bRemoveOnline)
                    {
                        m_currentBM.vStartOnlineManagerRemoveThread(onlineDeletionList);
                    }

                    foreach (var directory in dirsToDelete)
                    {
                        UpdateRemovedDirectoriesOverlay(directory);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Excpetion removing file from backup: ", ex);
            }
            finally
            {
                if (hybridDB != null)
                {
                    hybridDB.DisconnectDB();
                    hybridDB = null;
                }
            }
        }

        /// <summary>
        /// Walks depth-first with an explicit stack instead of recursion. For each subdirectory
        /// below sDirectory, it clears the overlay status and the shell notification; the caller
        /// has already handled the starting directory. A directory that cannot be listed because
        /// access is denied or it is gone is skipped together with its subtree.
        /// </summary>
        private void UpdateRemovedDirectoriesOverlay(string sDirectory)
        {
            try
            {
                Stack<string> dirs = new Stack<string>(20);
                dirs.Push(sDirectory);


                while (dirs.Count > 0)
                {
                    string currentDir = dirs.Pop();
                    string[] subDirs;
                    try
                    {

                        ZlpDirectoryInfo[] dicInfos = ZlpIOHelper.GetDirectories(currentDir, "*");
                        List<string> lstTmp = new List<string>();
                        foreach (ZlpDirectoryInfo dic in dicInfos)
                        {
                            lstTmp.Add(dic.FullName);
                        }
                        subDirs = lstTmp.ToArray();

                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }
                    foreach (string dirName in subDirs)
                    {
                        try
                        {
                            ZlpDirectoryInfo dInfo = new ZlpDirectoryInfo(dirName);
                            // When DontFollowJunctions is off and the entry is a reparse point,
                            // the overlay is cleared for the resolved target instead of the link,
                            // but the link path is still the one pushed for further walking. An
                            // inaccessible reparse point is skipped entirely, children included,
                            // because continue also bypasses the push.
                            if (!Settings.GetInstance()._Configurations.DontFollowJunctions && (dInfo.Attributes & ZetaLongPaths.Native.FileAttributes.ReparsePoint) == ZetaLongPaths.Native.FileAttributes.ReparsePoint)
                            {
                                try
                                {
                                    string target;
                                    if (JunctionPoint.IsReparsePointAccessible(dirName))
                                    {
                                        target = JunctionPoint.GetTarget(dirName, true);
                                        if (!string.IsNullOrEmpty(target))
                                        {
                                            dInfo = new ZlpDirectoryInfo(target);
                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + dInfo.FullName, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_FILTERING);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_FILTERING);
                                }
                            }
                            if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(dInfo.FullName);
                                CoreStaticMembers.oShellNotifyHandler.vRemoveItem(dInfo.FullName);
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + dirName, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_FILTERING);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_FILTERING);
                        }
                        //And enqueue it for sub-directory enumeration
                        dirs.Push(dirName);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_FILTERING);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_FILTERING);
            }
        }

        /// <summary>
        /// Path-list variant with no directory expansion or hybrid cleanup. It removes the paths
        /// from the pending list, aborts them with true, appends them to the auto-exclude list, and
        /// starts online removal last, after the end log line.
        /// </summary>
        public void vRemoveFileFromBackup(List<string> sFilePaths)
        {
            CoreStaticMembers.ologger.LogToFile("vRemoveFileFromBackup .... BEGIN REMOVE FILES ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);

            this.m_backupList.vBulkRemove(sFilePaths);

            //add excluded to files deleted from backup
            this.m_currentBM.vAbrotFile(sFilePaths, true);

            // Add it to the auto-exclude xml
            DataXMLGenerator generator = new DataXMLGenerator();
            generator.vAddExcludeFile(sFilePaths);


            CoreStaticMembers.ologger.LogToFile("vRemoveFileFromBackup .... END REMOVE FILES ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);

            // we will need this for now
            this.m_currentBM.vStartOnlineManagerRemoveThread(sFilePaths);
        }

        /// <summary>
        /// Disables the timer but keeps its handler and interval, so vStartScheduler or the tick
        /// handler's own restart can enable it again.
        /// </summary>
        public void vStopScheduleTimer()
        {
            if (this.oSchedulerTimer != null)
            {
                this.oSchedulerTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Aims the first tick at the last finish time plus dSettingsInterval. With a finish at
        /// 10:00, a 300000 ms setting and the time now 10:02, the delay is 180000 ms. At 10:07 the
        /// result is -120000, which falls back to the full 300000.
        /// </summary>
        void vStartScheduler()
        {
            try
            {
                // 2014-11-04 : now we calculate that, but settings interval after adding schedule interval to it.
                var nextInterval = this.m_currentBM.dtiBackupFinishTime.AddMilliseconds(this.dSettingsInterval) - DateTime.Now;
                this.dTimerInterval = nextInterval.TotalMilliseconds;
                if (this.dTimerInterval < 0)
                {
                    this.dTimerInterval = this.dSettingsInterval;
                }

                CoreStaticMembers.ologger.LogToFile("Settings Interval : " + this.dSettingsInterval / 1000 / 60 + " LastBackupDate : " + m_currentBM.dtiBackupFinishTime + " Schedule Interval : " + dTimerInterval / 1000 / 60
                            , GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);

                oSchedulerTimer.Interval = this.dTimerInterval;
                // Detaching before attaching keeps a single Elapsed subscription when
                // re-initialization calls this again on the same timer.
                oSchedulerTimer.Elapsed -= oSchedulerTimer_Elapsed;
                oSchedulerTimer.Elapsed += oSchedulerTimer_Elapsed;
                oSchedulerTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("vStartScheduler Excpetion .... Ex .Message : " + ex.Message
                            , GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
            }

        }

        /// <summary>
        /// Reloads the configuration, then makes sure each working folder exists: a custom cache
        /// folder when one is configured, then the backup cache, thumbnails, dedup, folder, online
        /// and the remaining temp and cache paths. Each creation failure is logged, and the method
        /// moves on to the next folder. The parent creation and attribute change for the custom
        /// folder have no such guard, so an exception there reaches StartBackupThread's catch and
        /// ends initialization.
        /// </summary>
        private void CheckCacheFolders()
        {
            Settings settings = Settings.GetInstance();
            settings.LoadConfigXML(null);

            CoreStaticMembers.ologger.LogToFile("Current Cache Folder: " + settings._DalvoniaPaths.BackupCacheDirectory);

            //check if we have any custom cache folder
            if (!string.IsNullOrEmpty(settings._Configurations.CacheFolder))
            {
                if (!ZlpIOHelper.DirectoryExists(settings._Configurations.CacheFolder))
                {
                    //Try to create the cache folder
                    try
                    {
                        ZlpIOHelper.CreateDirectory(settings._Configurations.CacheFolder);
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._Configurations.CacheFolder);
                    }

                    // Get the parent path
                    string parentPath = ZlpPathHelper.GetParentPath(settings._Configurations.CacheFolder);

                    // If there is a parent then we got the drive
                    if (parentPath != null && !String.IsNullOrEmpty(parentPath.ToString()))
                    {
                        ZlpDirectoryInfo info;
                        ZlpIOHelper.CreateDirectory(parentPath.ToString());
                        info = new ZlpDirectoryInfo(parentPath.ToString());
                        info.Attributes |= ZetaLongPaths.Native.FileAttributes.Hidden;
                        
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._Configurations.CacheFolder);
                }
            }

            // This and each block below follow the same pattern: create the folder when missing,
            // log and continue on failure, otherwise log that it exists.
            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.BackupCacheDirectory))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.BackupCacheDirectory);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.BackupCacheDirectory);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.BackupCacheDirectory);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.ThumbsCacheFolderPath))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.ThumbsCacheFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.ThumbsCacheFolderPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.ThumbsCacheFolderPath);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.DeDupTempFolderPath))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.DeDupTempFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.DeDupTempFolderPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.DeDupTempFolderPath);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.FoldersTempFolderPath))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.FoldersTempFolderPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.FoldersTempFolderPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.FoldersTempFolderPath);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.OnlineTempPath))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.OnlineTempPath);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.OnlineTempPath);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.OnlineTempPath);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.xDeltaTempFolder))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.xDeltaTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.xDeltaTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.xDeltaTempFolder);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.RSyncTempFolder))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.RSyncTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.RSyncTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.RSyncTempFolder);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.RAWImagesCach))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.RAWImagesCach);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.RAWImagesCach);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.RAWImagesCach);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.VSSCache))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.VSSCache);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.VSSCache);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.VSSCache);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.CESTempFolder))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.CESTempFolder);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.CESTempFolder);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.CESTempFolder);
            }
            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.CESSignTemp))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.CESSignTemp);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.CESSignTemp);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.CESSignTemp);
            }

            if (!ZlpIOHelper.DirectoryExists(settings._DalvoniaPaths.xDeltaBlocksTemp))
            {
                //Try to create the cache folder
                try
                {
                    ZlpIOHelper.CreateDirectory(settings._DalvoniaPaths.xDeltaBlocksTemp);
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed creating directory: " + settings._DalvoniaPaths.xDeltaBlocksTemp);
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Directory Exists: " + settings._DalvoniaPaths.xDeltaBlocksTemp);
            }
        }

        /// <summary>
        /// Counts the versioning manager's cached database records; returns 0 while that dictionary
        /// is null.
        /// </summary>
        public long GetTotalBackupCount()
        {
            if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords == null)
            {
                return 0;
            }
            return CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Count;
        }

        /// <summary>
        /// bLoadingDBStarted is true while StartBackupThread loads the versioning database; during
        /// that window GetBackupManagerStatus reports Scanning and IsBackupInitialized counts it as
        /// initialized. bLoadingDBFinished becomes true once loading completes.
        /// </summary>
        bool bLoadingDBStarted = false;
        bool bLoadingDBFinished = false;

        public bool IsBackupDBLoaded()
        {
            // Volatile.Read returns the latest value written by the backup thread instead of a
            // value the JIT may have kept from an earlier read.
            return Volatile.Read(ref bLoadingDBFinished);
        }

        public bool IsBackupInitialized()
        {
            // Counts database loading as initialized too, but only when m_currentBM is non-null.
            // During a first load the manager does not exist yet, so this stays false until
            // StartBackupThread creates it.
            return (this.BackupInitialized || this.bLoadingDBStarted) && (this.m_currentBM != null);
        }

        public bool IsSQLBackupInitialized()
        {
            lock (_sqlBackupThreadLock)
            {
                // Taking the SQL lock makes this wait while InitializeAndStartSQLBackup or the SQL
                // worker holds it, so a manager is never reported mid-build. An aborted manager
                // counts as not initialized.
                return this.SQLBackupInitialized && (this.m_sqlCurrentBM != null) && (!this.m_sqlCurrentBM.bBackupManagerAborted);
            }
        }

        private readonly object _countLock = new object();
        /// <summary>
        /// Called through LoadCounterEvent while the versioning database loads. It reports the
        /// running count as nTotalFileBackedUp in an otherwise neutral status: no pending files,
        /// Updated protection level, MinValue dates and zero speed. That status goes through the
        /// normal UI-status path. _countLock serializes overlapping callbacks.
        /// </summary>
        void OnDBLoadCount(int count)
        {
            lock (_countLock)
            {
                BackupStatus backupStatus = new BackupStatus();
                backupStatus.bPendingCountLimitReached = false;
                backupStatus.nPendingFilesCount = 0;
                backupStatus.enumCurrentPLevel = ProtectionLevel.Updated;
                backupStatus.dtiNextBackupRun = DateTime.MinValue;
                backupStatus.dtiLastBackupRun = DateTime.MinValue;
                backupStatus.nTotalFileBackedUp = count;
                backupStatus.dSpeedinBytes = 0;
                this.m_currentBM_BackupManagerSendUIStatusEvent(backupStatus);
            }
        }

        public bool IsBackupInitializing()
        {
            return BackupInitializationInProgress;
        }

        public bool IsSQLBackupInitializing()
        {
            return this.SQLBackupInitializationInProgress;
        }

        /// <summary>
        /// Passes true only when the manager is not paused, so a paused manager receives false and
        /// keeps its paused state.
        /// </summary>
        void RunBackup()
        {
            if (this.m_currentBM == null)
            {
                return;
            }

            this.m_currentBM.RunBackup(!this.m_currentBM.bBackupManagerPaused);
        }

        /// <summary>
        /// The SQL worker thread sets these flags under _sqlBackupThreadLock;
        /// InitializeAndStartSQLBackup clears them before starting a new worker.
        /// </summary>
        public bool SQLBackupInitialized = false;
        public bool SQLBackupInitializationInProgress = false;

        private Thread _sqlBackupThread;

        /// <summary>
        /// Tears down any previous SQL manager and worker, then starts a new worker. The worker's
        /// body takes the same lock, so it cannot begin until this method releases the lock after
        /// Start.
        /// </summary>
        public void InitializeAndStartSQLBackup()
        {
            lock (_sqlBackupThreadLock)
            {
                if (this._sqlBackupThread != null && this.m_sqlCurrentBM != null)
                {
                    try
                    {
                        // Stops the old manager, aborts its thread and waits up to 5000 ms; if the
                        // thread has still not exited, Interrupt is tried. Errors here are logged,
                        // and a new worker is created anyway.
                        this.m_sqlCurrentBM.Stop(false, false);
                        if (this._sqlBackupThread != null)
                        {
                            if (_sqlBackupThread.IsAlive)
                            {
                                try
                                {
                                    this._sqlBackupThread.Abort();
                                    if (!this._sqlBackupThread.Join(5000))
                                    {
                                        CoreStaticMembers.ologger.LogError("Failed aborting SQL backup thread");
                                        this._sqlBackupThread.Interrupt();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogException("Exception aborting old SQL backup thread", ex);
                                    //ignore this exception, failure here is a huge issue
                                }
                            }
                        }
                        // here the thread aborted successfully
                        this.m_sqlCurrentBM = null;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed aborting old sql backup thread", ex);
                    }
                }

                SQLBackupInitialized = false;
                SQLBackupInitializationInProgress = false;

                bool bStart = true;

                this._sqlBackupThread = new Thread(() =>
                    {
                        lock (_sqlBackupThreadLock)
                        {
                            try
                            {
                                // A worker that finds the SQL side already initialized, or another
                                // initialization in progress, exits without doing anything.
                                if (SQLBackupInitialized || SQLBackupInitializationInProgress)
                                {
                                    return;
                                }
                                SQLBackupInitializationInProgress = true;
                                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");

                                CoreStaticMembers.ologger.LogToFile("***************************** New SQL Backup Thread ***********************************");

                                // The worker builds a manager only when database backup is
                                // enabled. Otherwise it finishes with both flags false and
                                // m_sqlCurrentBM left as it was.
                                if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                                {
                                    if (m_sqlCurrentBM != null)
                                    {
                                        m_sqlCurrentBM.Stop(false, false);
                                        m_sqlCurrentBM = null;
                                    }

                                    this.m_sqlCurrentBM = new SQLBackupManager.SQLBackupManager();
                                    // SQL progress goes through the same throttling handler as
                                    // file progress. SQL UI status goes to _SendSQLUIStatus rather
                                    // than _SendUIStatus.
                                    this.m_sqlCurrentBM.SQLBackupManagerProgressEvent += new SQLBackupManager.SQLBackupManager.SQLBackupManagerProgress(this.m_currentBM_BackupManagerProgressEvent);
                                    this.m_sqlCurrentBM.SQLBackupManagerCompleteEvent += new SQLBackupManager.SQLBackupManager.SQLBackupManagerComplete(m_sqlCurrentBM_SQLBackupManagerCompleteEvent);
                                    this.m_sqlCurrentBM.SQLBackupManagerErrorOcurredEvent += new SQLBackupManager.SQLBackupManager.SQLBackupManagerErrorOcurred(m_sqlCurrentBM_SQLBackupManagerErrorOcurredEvent);
                                    this.m_sqlCurrentBM.SQLBackupManagerSendUIStatusEvent += new SQLBackupManager.SQLBackupManager.BackupManagerSendUIStatus(this.m_currentBM_SQLBackupManagerSendUIStatusEvent);

                                    CoreStaticMembers.ologger.LogToFile("Initializing SQL backup");
                                    // A false result from Initialize is turned into an exception,
                                    // so the shared catch below logs it and leaves
                                    // SQLBackupInitialized false.
                                    if (this.m_sqlCurrentBM.Initialize())
                                    {
                                        CoreStaticMembers.ologger.LogToFile("SQL backup Initialized successfully");
                                        m_sqlCurrentBM.StartSQLBkp();
                                        SQLBackupInitialized = true;
                                        CoreStaticMembers.ologger.LogToFile("SQL backup Started successfully");
                                    }
                                    else
                                    {
                                        throw new Exception("Failed to initialize backup in SQLBackupManager.Initialize()");
                                    }
                                }
                            }
                            catch (ThreadAbortException ex)
                            {
                                // An abort from InitializeAndStartSQLBackup or
                                // ForceTerminateBackupManager is logged, and the worker leaves;
                                // the finally block still clears the in-progress flag.
                                CoreStaticMembers.ologger.LogException("Aborting sql initialization", ex);
                                return;
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException("Exception initializing SQL Backup: ", ex);
                                bStart = false;
                                SQLBackupInitialized = false;
                            }
                            finally
                            {
                                SQLBackupInitializationInProgress = false;
                            }
                        }
                    });
                if (bStart)
                {
                    this._sqlBackupThread.Start();
                }
            }
        }

        /// <summary>
        /// Returns the current time when no manager exists, so a caller measuring time since the
        /// last upload progress gets roughly zero.
        /// </summary>
        public DateTime GetLastUploadProgressDate()
        {
            if (this.m_currentBM == null)
            {
                return DateTime.Now;
            }

            return this.m_currentBM.GetLastUploadProgress();
        }

        /// <summary>
        /// _backupThread runs StartBackupThread. BackupInitialized becomes true only at the very
        /// end of a successful pass, while BackupInitializationInProgress covers the whole attempt.
        /// </summary>
        private Thread _backupThread;
        public bool BackupInitialized = false;
        public bool BackupInitializationInProgress = false;

        /// <summary>
        /// Returns at once when the activation state is Locked, leaving
        /// BackupInitializationInProgress as it was. Otherwise the flag is raised before the lock
        /// is taken, so callers polling IsBackupInitializing, such as RestartScanner, see it even
        /// while this waits for the lock.
        /// </summary>
        public void InitializeAndStartBackup(ScanType scanType, bool startBackupNow)
        {
            this.BackupInitialized = false;
            CoreStaticMembers.ologger.LogToFile("Current logical Cores : " + CoreStaticMembers.oSettings.NumberofCPUCores, GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
            CoreStaticMembers.ologger.LogToFile("********************* Initialize and start backup *********************************************");

            if (Settings.GetInstance()._State == Settings.ActivationState.Locked)
            {
                return;
            }

            this.BackupInitializationInProgress = true;
            lock (_backupThreadLock)
            {
                if (this._backupThread != null)
                {
                    if (this._backupThread.IsAlive)
                    {
                        try
                        {
                            if (this.m_currentBM != null)
                            {
                                // StopCurrentBackup takes _backupThreadLock again. A C# lock is
                                // reentrant on the same thread, so this does not block. The old
                                // thread is then aborted and joined with no timeout.
                                this.StopCurrentBackup(false);
                            }

                            CoreStaticMembers.ologger.LogToFile("Aborting the thread \"_backupThread\" at function: InitializeAndStartBackup, thread id: " + this._backupThread.ManagedThreadId);
                            this._backupThread.Abort();
                            this._backupThread.Join();
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed stopping backup", ex);
                            //ignore, this exception is bad, bad exception
                        }

                    }
                    // Stops and drops the old manager even when its thread had already ended; any
                    // exception from Stop is ignored.
                    if (m_currentBM != null)
                    {
                        try
                        {
                            m_currentBM.Stop(false, true);
                            this.m_currentBM = null;
                        }
                        catch (Exception)
                        {
                            // ignore this exception, it is handled in the log
                        }
                    }
                }

                // Volumes are reloaded before the worker starts. The worker takes
                // _backupThreadLock first, so its body begins only after this method leaves the
                // lock.
                VolumesPopulator.Instance().LoadVolumes();

                var threadStart = new ThreadStart(() => this.StartBackupThread(scanType, startBackupNow));
                this._backupThread = new Thread(threadStart);
                this._backupThread.Start();
            }
        }

        /// <summary>
        /// Runs the full initialization on the worker thread: load and, if needed, migrate the
        /// versioning database; create the cache folders; rebuild the list and include handler;
        /// build compressor and hash settings; create and wire a new manager; schedule runs or read
        /// the Windows scheduler times; start scanning. Any exception is logged and leaves
        /// BackupInitialized false. The in-progress flag is cleared in finally either way.
        /// </summary>
        void StartBackupThread(ScanType scanType, bool startBackupNow)
        {
            lock (_backupThreadLock)
            {
                this.BackupInitializationInProgress = true;
                try
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");

                    CoreStaticMembers.ologger.LogToFile("***************************** New Backup Thread ***********************************");
                    this.bLoadingDBFinished = false;
                    this.bLoadingDBStarted = true;
                    BackupProgressInfo oProgressInfo = new BackupProgressInfo();
                    oProgressInfo.enumProgressState = BackupProgressState.LoadingDB;
                    // Tells the host that the database-loading stage has begun before the load,
                    // which may take a while.
                    this._SendBackupProgress(oProgressInfo);
                    CoreStaticMembers.ologger.LogToFile("Loading Data Base Start ...", GenieLog.LogActionStatus.STARTED, GenieLog.LogActionType.ACT_SETTINGS);
                    CoreStaticMembers.ologger.LogToFile("Database path: " + CoreStaticMembers.oSettings.DataBasePath);
                    // Whether the database file already existed decides how the versioning manager
                    // opens it and whether stale records are cleaned up during migration.
                    bool bDBCreated = ZlpIOHelper.FileExists(CoreStaticMembers.oSettings.DataBasePath);
                    CoreStaticMembers.oVersioningManager = new Dalvonia.Versioning.DBVersioningManager(CoreStaticMembers.oSettings.DataBasePath, bDBCreated);

                    bool bIsDBUpdated = false;
                    // Migration runs when the compression-engine version table is not current. The
                    // table is created with false; for a database that already existed, records
                    // are cleaned with DeleteCorruptPSTFiles; then the table is created again with
                    // true. A failure at any of these steps throws and ends initialization.
                    if (!CoreStaticMembers.oVersioningManager.IsNewCompressionEngineVersion(Dalvonia.Versioning.VersioningManager.CompEngEnum.FlatPST))
                    {
                        CoreStaticMembers.ologger.LogToFile("Old DB found... updating to latest version");
                        if (!CoreStaticMembers.oVersioningManager.CreateCompressionEngineVersionTable(Dalvonia.Versioning.VersioningManager.CompEngEnum.FlatPST, false))
                        {
                            throw new Exception("Failed updating DB with new compression engine table. Aborting backup...");
                        }
                        CoreStaticMembers.ologger.LogToFile("DB updated with new comp table");
                        bIsDBUpdated = true;
                    }

                    if (bIsDBUpdated)
                    {
                        if (bDBCreated)
                        {
                            CoreStaticMembers.ologger.LogToFile("Begin updating db records");
                            bool b = CoreStaticMembers.oVersioningManager.DeleteCorruptPSTFiles();
                            CoreStaticMembers.ologger.LogToFile("End updating db records. Success: " + b);
                            if (!b)
                            {
                                throw new Exception("Failed removing non xceed files from DB");
                            }
                        }
                        if (!CoreStaticMembers.oVersioningManager.CreateCompressionEngineVersionTable(Dalvonia.Versioning.VersioningManager.CompEngEnum.FlatPST, true))
                        {
                            throw new Exception("Failed updating DB with new compression engine table. Aborting backup...");
                        }
                        CoreStaticMembers.ologger.LogToFile("Updated compt table with latest version");
                    }

                    // Progress counts during deserialization go to OnDBLoadCount.
                    // WaitTillProcessingFinish blocks until loading completes, and only then are
                    // the two loading flags swapped.
                    CoreStaticMembers.oVersioningManager.LoadCounterEvent += new Dalvonia.Versioning.VersioningManager.LoadCounterDelegate(OnDBLoadCount);
                    CoreStaticMembers.oVersioningManager.DeserializeFrom(CoreStaticMembers.oSettings.DataBasePath);

                    CoreStaticMembers.oVersioningManager.WaitTillProcessingFinish();
                    CoreStaticMembers.ologger.LogToFile("Loading Data Base End ...", GenieLog.LogActionStatus.SUCCESS, GenieLog.LogActionType.ACT_SETTINGS);
                    this.bLoadingDBStarted = false;
                    this.bLoadingDBFinished = true;

                    CheckCacheFolders();

                    this.m_backupList = new BackupList();
                    this.m_currentIncludeHandler = new DataXMLHandler(CoreStaticMembers.oSettings.PolicyXMLFilePath, m_backupList);
                    this.m_currentIncludeHandler.ReparseDataXML();
                    this.m_currentIncludeHandler.vGenerateRulesFromDataXMl();
                    this.m_currentIncludeHandler.vReadAutoExcludeAndFiltersXMLz();
                    if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                    {
                        m_currentIncludeHandler.ReadOCRFilters();
                    }
                    this.m_currentIncludeHandler.MergeRules();
                    this.m_currentIncludeHandler.vReadExtenstionsFromDataXML();

                    if (!ZlpIOHelper.FileExists(CoreStaticMembers.oSettings.RulesXMLFilePath))
                    {
                        ZlpIOHelper.CopyFile(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "Rules.xml", Settings.GetInstance()._DalvoniaPaths.RulesXMLPath, true);
                    }
                    this.m_currentIncludeHandler.vFillSpecialRulesExtensions(CoreStaticMembers.oSettings.RulesXMLFilePath);

                    this.m_currentIncludeHandler.vLoadStreamRules();
                    //private compression tobject xml doc
                    XmlDocument oCompAlgoSettingDoc = new XmlDocument();
                    // Builds Root/Settings for the compressor plugin with these values: a 64 *
                    // 1024 = 65536-byte copy buffer, the backup cache as destination, source names
                    // not preserved, compression level 0, and the encryption password. IsEncrypted
                    // is True whenever a password string exists, even an empty one.
                    XmlNode docCompNode = oCompAlgoSettingDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                    oCompAlgoSettingDoc.AppendChild(docCompNode);

                    XmlElement elemRootComp = oCompAlgoSettingDoc.CreateElement("Root");
                    oCompAlgoSettingDoc.AppendChild(elemRootComp);

                    XmlElement elemSettingsRootComp = oCompAlgoSettingDoc.CreateElement("Settings");
                    elemRootComp.AppendChild(elemSettingsRootComp);

                    XmlElement elemCopyBufferSizeComp = oCompAlgoSettingDoc.CreateElement("CopyBufferSize");
                    elemCopyBufferSizeComp.InnerText = (64 * 1024).ToString();
                    elemSettingsRootComp.AppendChild(elemCopyBufferSizeComp);

                    XmlElement elemDestinationFolderPathComp = oCompAlgoSettingDoc.CreateElement("DestinationFolderPath");
                    elemDestinationFolderPathComp.InnerText = CoreStaticMembers.oSettings.BackupCacheFolderPath;
                    elemSettingsRootComp.AppendChild(elemDestinationFolderPathComp);

                    XmlElement elemPreserveSourceFileNameComp = oCompAlgoSettingDoc.CreateElement("PreserveSourceFileName");
                    elemPreserveSourceFileNameComp.InnerText = "False";
                    elemSettingsRootComp.AppendChild(elemPreserveSourceFileNameComp);

                    XmlElement elemIsEncryptedComp = oCompAlgoSettingDoc.CreateElement("IsEncrypted");
                    elemIsEncryptedComp.InnerText = this.oSettings._OnlineSettings.EncryptionPassword == null ? "False" : "True";
                    elemSettingsRootComp.AppendChild(elemIsEncryptedComp);

                    XmlElement elemCompressionLevelComp = oCompAlgoSettingDoc.CreateElement("CompressionLevel");
                    elemCompressionLevelComp.InnerText = "0";
                    elemSettingsRootComp.AppendChild(elemCompressionLevelComp);

                    XmlElement elemEncryptionPassWordComp = oCompAlgoSettingDoc.CreateElement("EncryptionPassWord");
                    elemEncryptionPassWordComp.InnerText = (this.oSettings._OnlineSettings.EncryptionPassword == null) ? string.Empty : this.oSettings._OnlineSettings.EncryptionPassword;
                    elemSettingsRootComp.AppendChild(elemEncryptionPassWordComp);

                    /// by default this Disk Space Limit = 100 MB ( 100 * 1024 * 1024 = 104857600 Byte).

                    string value = string.Empty;
                    // The default limit is 100 * 1024 * 1024 = 104857600 bytes. A non-empty user
                    // setting replaces it. A value that Convert.ToInt64 cannot parse throws, which
                    // ends initialization through the outer catch.
                    long limitDiskSpace = 100 * 1024 * 1024;
                    if ((value = (string)this.oSettings.GetValue("AppConfig:DiskSpaceLimit", Settings.SettingsType.User)) != string.Empty)
                    {
                        limitDiskSpace = Convert.ToInt64(value);
                    }
                    XmlElement elemDiskSpaceLimitComp = oCompAlgoSettingDoc.CreateElement("DiskSpaceLimit");
                    elemDiskSpaceLimitComp.InnerText = limitDiskSpace.ToString();
                    elemSettingsRootComp.AppendChild(elemDiskSpaceLimitComp);

                    //private hash xml doc
                    XmlDocument oHashAlgoSettingDoc = new XmlDocument();
                    // The hash plugin document uses a 1024 * 1024 = 1048576-byte buffer and
                    // carries both the plain and the hashed passwords, each written as empty when
                    // null.
                    XmlNode docnode = oHashAlgoSettingDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                    oHashAlgoSettingDoc.AppendChild(docnode);

                    XmlElement elemRoot = oHashAlgoSettingDoc.CreateElement("Root");
                    oHashAlgoSettingDoc.AppendChild(elemRoot);

                    XmlElement elemSettingsRoot = oHashAlgoSettingDoc.CreateElement("Settings");
                    elemRoot.AppendChild(elemSettingsRoot);

                    XmlElement elemCopyBufferSize = oHashAlgoSettingDoc.CreateElement("CopyBufferSize");
                    elemCopyBufferSize.InnerText = (1024 * 1024).ToString();
                    elemSettingsRoot.AppendChild(elemCopyBufferSize);

                    XmlElement elemIsEncrypted = oHashAlgoSettingDoc.CreateElement("IsEncrypted");
                    elemIsEncrypted.InnerText = (this.oSettings._OnlineSettings.EncryptionPassword == null) ? "False" : "True";
                    elemSettingsRoot.AppendChild(elemIsEncrypted);

                    XmlElement elemEncryptionPassWord = oHashAlgoSettingDoc.CreateElement("EncryptionPassWord");
                    elemEncryptionPassWord.InnerText = (this.oSettings._OnlineSettings.EncryptionPassword == null) ? string.Empty : this.oSettings._OnlineSettings.EncryptionPassword;
                    elemSettingsRoot.AppendChild(elemEncryptionPassWord);

                    XmlElement elemHasedEncryptionPassWord = oHashAlgoSettingDoc.CreateElement("HasedEncryptionPassWord");
                    elemHasedEncryptionPassWord.InnerText = (this.oSettings._OnlineSettings.HashedEncryptionPassword == null) ? string.Empty : this.oSettings._OnlineSettings.HashedEncryptionPassword;
                    elemSettingsRoot.AppendChild(elemHasedEncryptionPassWord);

                    // A manager still referenced at this point is stopped before it is replaced;
                    // errors from Stop are ignored.
                    if (m_currentBM != null)
                    {
                        try
                        {
                            m_currentBM.Stop(false, true);
                            this.m_currentBM = null;
                        }
                        catch (Exception)
                        {
                            // ignore this exception, it is handled in the log
                        }
                    }
                    // The new manager gets the freshly built handler and list. IsFirstSchedule
                    // carries over the scheduler's current flag.
                    m_currentBM = new BackupManager.BackupManager(this.m_currentIncludeHandler, m_backupList);
                    this.m_currentBM.IsFirstSchedule = this.bIsFirstSchedule;
                    // Each manager event is routed to a private handler in this class that
                    // re-raises it on the matching public event.
                    this.m_currentBM.BackupManagerCompleteEvent += new BackupManager.BackupManager.BackupManagerComplete(this.m_currentBM_BackupManagerCompleteEvent);
                    this.m_currentBM.BackupManagerProgressEvent += new BackupManager.BackupManager.BackupManagerProgress(this.m_currentBM_BackupManagerProgressEvent);
                    this.m_currentBM.BackupManagerSendUIStatusEvent += new BackupManager.BackupManager.BackupManagerSendUIStatus(this.m_currentBM_BackupManagerSendUIStatusEvent);
                    this.m_currentBM.BackupManagerErrorOcurredEvent += new BackupManager.BackupManager.BackupManagerErrorOcurred(this.m_currentBM_BackupManagerErrorOcurredEvent);
                    this.m_currentBM.BackupManagerBackupManagerUserFlagsUpdatedEvent += new BackupManager.BackupManager.BackupManagerUserFlagsUpdated(m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent);
                    this.m_currentBM.MainScannerCompletedEvent += new BackupManager.BackupManager.ScannerCompleted(m_currentBM_MainScannerCompletedEvent);
                    this.m_currentBM.WebDeletedfilesRecievedEvent += new BackupManager.BackupManager.DeletedFilesFromWebRecieved(m_currentBM_WebDeletedfilesRecievedEvent);
                    this.m_currentBM.CheckCache += new BackupManager.BackupManager.CheckCacheDelegate(m_currentBM_CheckCache);

                    this.m_currentBM.CompressorBackupPlugin = new BackupManager.FileCompressor();
                    this.m_currentBM.CompressorPluginSettings = oCompAlgoSettingDoc;

                    this.m_currentBM.HashGeneratorBackupPlugin = new BackupManager.FilesHashGenerator();
                    this.m_currentBM.HashGeneratorPluginSettings = oHashAlgoSettingDoc;

                    // The manager is handed the handler's filter paths and search directories.
                    this.m_currentBM._autoExcludeAndFiltersPaths = this.m_currentIncludeHandler._autoExcludeAndFiltersPaths;
                    this.m_currentBM.m_searchDirectories = this.m_currentIncludeHandler.m_searchDirectories;



                    CoreStaticMembers.ologger.LogToFile("DBFile Exist : bDBCreated :" + bDBCreated.ToString(), GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
                    // Signalled once the compressor and hash settings are attached, before
                    // RunBackup and Start are called.
                    this.eventCompressorSettingsLoaded.Set();

                    this.m_currentBM.dtiBackupStartTime = DateTime.Now;

                    if (Settings.GetInstance().IsSystemBackup())
                    {
                        NetworkCredentialsManager.Instance.ReloadCredentials();
                    }
                    
                    // With interval backups, the immediate run is optional, and the timer is then
                    // armed from the last finish time. BackupInterval minutes become milliseconds
                    // for both the scheduler and the manager, so 60 gives 3600000. Without
                    // interval backups, the next and last run times come from the Windows
                    // scheduler through StartBackupInstance, and any failure reading them is
                    // ignored.
                    if (this.oSettings._Configurations.EnableBackupInterval)
                    {
                        if (startBackupNow)
                        { //Only run backup if it is enabled
                            this.RunBackup();
                        }
                        this.dSettingsInterval = m_currentBM.dSettingsInterval = (this.oSettings._Configurations.BackupInterval * 60 * 1000);
                        this.vStartScheduler();
                    }
                    else
                    {
                        try
                        {
                            this.m_currentBM.dtiNextBackupTime = StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                            this.m_currentBM.dtiBackupFinishTime = StartBackupInstance.dtiGetWindowsSchedulerLastRun();
                        }
                        catch
                        {
                        }
                    }

                    // Start runs after RunBackup, so with startBackupNow the run is already
                    // requested when scanning begins. CPU-mode listeners start next, and
                    // BackupInitialized is set last, so it is true only when every step succeeded.
                    this.m_currentBM.Start(scanType);

                    if (this.oCPUModesHandler == null)
                        this.oCPUModesHandler = new CPUModesHandler();
                    this.oCPUModesHandler.vIntializeWindowsEventsListiners();
                    this.BackupInitialized = true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception initializing Backup: ", ex);
                }
                finally
                {
                    this.BackupInitializationInProgress = false;
                }
            }
        }


        /// <summary>
        /// Success is reported in the same dictionary shape as errors, with the text stored under
        /// the ErrorMessage key.
        /// </summary>
        void m_sqlCurrentBM_SQLBackupManagerCompleteEvent()
        {
            Dictionary<string, string> oStatusDic = new Dictionary<string, string>();
            oStatusDic.Add("ErrorMessage", "Backup completed !!!");
            this._actionComplete(DalvoniaErrorCodes.NoError, oStatusDic);
        }

        void m_sqlCurrentBM_SQLBackupManagerErrorOcurredEvent(DalvoniaErrorCodes enumErroCode, string sErrorMessage)
        {
            Dictionary<string, string> oStatusDic = new Dictionary<string, string>();
            oStatusDic.Add("ErrorMessage", "Error While Backing Up : " + sErrorMessage);
            CoreStaticMembers.ologger.LogError(sErrorMessage);
            this._actionError(enumErroCode, oStatusDic);
        }

        void m_sqlCurrentBM_SQLBackupManagerSendUIStatusEvent(BackupStatus oBackupStatus)
        {
            this._SendSQLUIStatus(oBackupStatus);
        }

        /// <summary>
        /// Re-raises the manager's cache check only when something has subscribed to CheckCache.
        /// </summary>
        void m_currentBM_CheckCache()
        {
            if (CheckCache != null)
                CheckCache();
        }

        /// <summary>
        /// Passes the list of files deleted on the web to the host, if subscribed.
        /// </summary>
        void m_currentBM_WebDeletedfilesRecievedEvent(List<string> lstWebDeletedfiles)
        {
            if (this._DeletedFilesFromWebRecievedEvent != null)
                this._DeletedFilesFromWebRecievedEvent(lstWebDeletedfiles);
        }

        /// <summary>
        /// Enables the manual watch timer after each main scan, so rule reloads start only once
        /// scanning has completed. It has no effect if the watcher was never initialized or has
        /// been stopped.
        /// </summary>
        void m_currentBM_MainScannerCompletedEvent()
        {
            if (this.oManualWatchTimer != null)
            {
                this.oManualWatchTimer.Enabled = true;
            }
        }

        void m_currentBM_BackupManagerBackupManagerUserFlagsUpdatedEvent(int nFlags)
        {
            if (this._UserFlagsUpdated != null)
                this._UserFlagsUpdated(nFlags);
        }

        /// <summary>
        /// True only when a manager exists and reports bBackupManagerAborted; each true result is
        /// also logged.
        /// </summary>
        private bool bCheckForAbortStatus()
        {
            if (this.m_currentBM != null && this.m_currentBM.bBackupManagerAborted)
            {
                CoreStaticMembers.ologger.LogToFile("BackupScheduler... bCheckForAbortStatus ...  Backup is Aborted", GenieLog.LogActionStatus.SUCCESS, GenieLog.LogActionType.ACT_SETTINGS);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reflects the last value oSchedulerTimer_Elapsed or the constructor wrote, not a live
        /// query of the manager.
        /// </summary>
        public bool IsBackupRunning()
        {
            return this.m_bIsBackupRunning;
        }

        /// <summary>
        /// These dump and verification calls forward to the manager and do nothing before it
        /// exists.
        /// </summary>
        public void DumpPendingFiles()
        {
            if (m_currentBM != null)
                m_currentBM.DumpPendingFiles();
        }

        public void VerifyBlockLevelFilesStorage()
        {
            if (m_currentBM != null)
                m_currentBM.VerifyBlockLevelFilesStorage();
        }

        public void VerifyBlockLevelSingleFileStorage(VersioningInfoEx info, ColdStorageValidator coldVal)
        {
            if (m_currentBM != null)
                m_currentBM.VerifyBlockLevelSingleFileStorage(info, coldVal);
        }

        /// <summary>
        /// Forcefully releases the backup manager object and all of its related objects if possible
        /// </summary>
        private void ForceTerminateBackupManager()
        {
            // Clears the manager reference first, then aborts the backup worker and waits up to
            // 5000 ms before trying Interrupt. The SQL manager and worker get the same treatment
            // inside their own try, so a failure there is logged separately and does not skip the
            // file side.
            try
            {
                this.m_currentBM = null;
                if (this._backupThread != null && this._backupThread.IsAlive)
                {
                    CoreStaticMembers.ologger.LogToFile("Aborting the thread \"_backupThread\" at function: ForceTerminateBackupManager, thread id: " + this._backupThread.ManagedThreadId);
                    this._backupThread.Abort();
                    if (!this._backupThread.Join(5000))
                    {
                        this._backupThread.Interrupt();
                    }
                }

                //Abort the SQL backup stuff
                try
                {
                    this.m_sqlCurrentBM = null;
                    if (this._sqlBackupThread != null && this._sqlBackupThread.IsAlive)
                    {
                        CoreStaticMembers.ologger.LogToFile("Aborting the thread \"_sqlBackupThread\" at function: ForceTerminateBackupManager, thread id: " + this._sqlBackupThread.ManagedThreadId);
                        this._sqlBackupThread.Abort();
                        if (!this._sqlBackupThread.Join(5000))
                        {
                            this._sqlBackupThread.Interrupt();
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed destroying sql backup manager", ex);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed terminating backup instance", ex);
            }
        }

        /// <summary>
        /// Queues a job on the existing SQL manager under the SQL lock. With no manager, the job is
        /// dropped without notice.
        /// </summary>
        public void StartSQLBackup(string jobID, SQLBackupManager.SharedClass.BackupType type)
        {
            lock (_sqlBackupThreadLock)
            {
                if (this.m_sqlCurrentBM != null)
                {
                    m_sqlCurrentBM.vAddJob(jobID, type);
                }
            }

        }

        /// <summary>
        /// Holding the SQL lock makes this and StopMSSQLBackup wait for any SQL initialization in
        /// progress before they act.
        /// </summary>
        public void AbortSQLBackup()
        {
            lock (_sqlBackupThreadLock)
            {
                if (this.m_sqlCurrentBM != null)
                {
                    m_sqlCurrentBM.StopSQLBkp(this.m_sqlCurrentBM.backupLocation);
                }
            }

        }

        public void StopMSSQLBackup(bool bErrorAbort, bool bStopFromCSE = false, bool bForceCloseCon = false)
        {
            lock (_sqlBackupThreadLock)
            {
                if (this.m_sqlCurrentBM != null)
                {
                    m_sqlCurrentBM.Stop(bErrorAbort, bForceCloseCon);
                }
            }

        }

        /// <summary>
        /// Runs under _backupThreadLock. The manager's Stop runs on a task and gets 30000 ms; on
        /// timeout or on an exception, ForceTerminateBackupManager drops the references and aborts
        /// the threads. The task's lambda reads m_currentBM when it runs, not when it is created.
        /// </summary>
        public void StopCurrentBackup(bool bErrorAbort, bool bStopFromCSE = false)
        {
            lock (_backupThreadLock)
            {
                try
                {
                    if (this.oCPUModesHandler != null)
                    {
                        this.oCPUModesHandler.vStopWindowsEventsListiners();
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed stopping event listeners", ex);
                }

                if (this.m_currentBM != null)
                {
                    try
                    {
                        //Teminate the manager in a task to cancel if it is taking too long
                        var task = Task.Factory.StartNew(() =>
                        {
                            this.m_currentBM.Stop(bErrorAbort, bStopFromCSE);
                        });

                        //Wait for 30 seconds before force quitting
                        if (task != null && !task.Wait(30000))
                        {
                            CoreStaticMembers.ologger.LogToFile("Forcefully terminating backup manager");
                            this.ForceTerminateBackupManager();
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed stopping backup", ex);
                        this.ForceTerminateBackupManager();
                    }
                }

                // A normal stop also shuts down the shell notification handler; an error abort
                // leaves it running.
                if (!bErrorAbort)
                {
                    try
                    {
                        if (CoreStaticMembers.oShellNotifyHandler != null)
                        {
                            CoreStaticMembers.oShellNotifyHandler.vStopShellNotifyHandler();
                        }
                    }
                    catch (Exception)
                    {
                        CoreStaticMembers.ologger.LogException("Failed terminating shell notification handler");
                    }
                }

                // After a forced termination m_currentBM is null, so these flag updates are
                // skipped.
                if (this.m_currentBM != null)
                {
                    this.m_currentBM.bBackupManagerFinished = true;
                    this.m_currentBM.bProcessingStarted = false;
                    this.m_currentBM.bScanningStarted = false;
                }
                try
                {
                    // Together the two checks reset both events exactly when bErrorAbort is false,
                    // whatever bStopFromCSE is. Once eventBackupInitilaized is reset,
                    // PauseCurrentBackup waits its full 10 seconds, and vRunBackupNow blocks until
                    // ResumeCurrentBackup sets it.
                    if (!bStopFromCSE && !bErrorAbort)  //reset only if running in normal mode
                    {
                        eventBackupInitilaized.Reset();
                    }
                    if (!bErrorAbort)
                    {
                        eventBackupInitilaized.Reset();
                        eventCompressorSettingsLoaded.Reset();
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("failed resetting events", ex);
                }
            }
        }

        /// <summary>
        /// Waits up to 10000 ms for eventBackupInitilaized and goes on either way. A successful
        /// wait consumes the signal, which stays cleared until ResumeCurrentBackup or the end of a
        /// vRunBackupNow call sets it. Each manager that exists is then paused.
        /// </summary>
        public void PauseCurrentBackup()
        {
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  Pause.... BEGIN  ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
            eventBackupInitilaized.WaitOne(10000);
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  PauseCurrentBackup ... AFTER WAIT ONE ()  ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);

            if (this.m_currentBM != null)
            {
                this.m_currentBM.Pause();
            }

            if (this.m_sqlCurrentBM != null)
            {
                this.m_sqlCurrentBM.Pause();
            }
            CoreStaticMembers.ologger.LogToFile("BackupShceduler :::  Pause.... END  ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
        }

        /// <summary>
        /// Resumes the existing file manager. With no manager and no initialization running, it
        /// starts a full initialization with ScanType.None and an immediate run. It then resumes
        /// the SQL manager, restarts the CPU-mode listeners and sets eventBackupInitilaized so that
        /// waiting pause and run-now calls can proceed.
        /// </summary>
        public void ResumeCurrentBackup(bool bResumeFromCSE = false)
        {
            CoreStaticMembers.ologger.LogToFile("BackupScheduler :::  ResumeCurrentBackup.... BEGIN  ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);

            if (this.m_currentBM != null)
            {
                this.m_currentBM.Resume(true, bResumeFromCSE);
            }
            else if (!this.BackupInitializationInProgress)
            {
                this.InitializeAndStartBackup(ScanType.None, true);
            }

            if (this.m_sqlCurrentBM != null)
            {
                this.m_sqlCurrentBM.Resume(true);
            }

            if (this.oCPUModesHandler == null)
            {
                this.oCPUModesHandler = new CPUModesHandler();
            }
            this.oCPUModesHandler.vIntializeWindowsEventsListiners();

            eventBackupInitilaized.Set();

            CoreStaticMembers.ologger.LogToFile("BackupScheduler :::  ResumeCurrentBackup.... END  ", GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
        }

        /// <summary>
        /// Forwards device-change window messages to the manager when it exists.
        /// </summary>
        public void vHandleDeviceChange(ref Message m)
        {
            if (this.m_currentBM != null)
            {
                this.m_currentBM.vHandleDeviceChange(ref m);
            }
        }

        public DateTime WhenNextBackup()
        {
            return default(DateTime);
        }

        /// <summary>
        /// steps inside this method should only happen only once but called many times
        /// </summary>
        public void vRunBackupNow()
        {
            // A WaitOne with no timeout paired with the Set at the end lets one caller through at
            // a time. Because the constructor creates the event unsignaled, a call blocks until
            // ResumeCurrentBackup or a previous call has set it.
            if (eventBackupInitilaized != null)
            {
                eventBackupInitilaized.WaitOne();
            }

            if (this.m_currentBM != null)
            {
                this.m_currentBM.bRunBackupNow = true;

                // Online threads are reset only when the manager is doing something other than
                // waiting for its next schedule.
                if (this.GetBackupManagerStatus() != BackupManagerStatus.WaitingFOrNextSchedule)
                {
                    this.m_currentBM.ResetOnlineThreads();
                }

                this.RunBackup();

                // After the run is requested, the first-schedule flag is cleared on both the
                // scheduler and the manager, the start time is stamped, and the manager is marked
                // completed.
                this.bIsFirstSchedule = false;
                this.m_currentBM.IsFirstSchedule = false;
                this.m_currentBM.dtiBackupStartTime = DateTime.Now;
                this.m_currentBM.bBackupManagerCompleted = true;
            }

            if (eventBackupInitilaized != null)
                eventBackupInitilaized.Set();
        }

        public delegate void HybridReindexProgressDelegate(int Percentage, long totalFiles, long totalSize);
        public event HybridReindexProgressDelegate HybridReindexProgressEvent;

        /// <summary>
        /// The -= then += pair keeps a single progress subscription across repeated calls. Progress
        /// comes back through HybridReindexProgressCallBack and is re-raised as
        /// HybridReindexProgressEvent.
        /// </summary>
        public void ReIndexHybridBackup()
        {
            if (this.m_currentBM == null)
            {
                CoreStaticMembers.ologger.LogError("Backup Manager is not initialized, aborting");
                return;
            }

            try
            {
                this.m_currentBM.HybridReindexProgressEvent -= new BackupManager.BackupManager.HybridReindexProgressDelegate(HybridReindexProgressCallBack);
                this.m_currentBM.HybridReindexProgressEvent += new BackupManager.BackupManager.HybridReindexProgressDelegate(HybridReindexProgressCallBack);
                this.m_currentBM.StartHybridReIndex();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception during Hybrid Re-Indexing", ex);
            }
        }

        /// <summary>
        /// False when no manager exists; otherwise the manager's own answer.
        /// </summary>
        public bool IsAnyItemFailed()
        {
            if (this.m_currentBM == null)
                return false;

            return this.m_currentBM.IsAnyItemFailed();
        }

        public void AbortHybridReIndexing()
        {
            if (this.m_currentBM != null)
            {
                this.m_currentBM.AbortHybridReIndexing();
            }
        }

        /// <summary>
        /// Exceptions thrown by subscribers are swallowed, so they do not reach the manager that
        /// raised the progress.
        /// </summary>
        void HybridReindexProgressCallBack(int Progress, long totalFiles, long totalSize)
        {
            try
            {
                if (this.HybridReindexProgressEvent != null)
                {
                    this.HybridReindexProgressEvent(Progress, totalFiles, totalSize);
                }
            }
            catch (Exception)
            { }
        }
        

        /// <summary>
        /// Logs the raw message, then reports it with a prefix under the ErrorMessage key together
        /// with the manager's error code.
        /// </summary>
        void m_currentBM_BackupManagerErrorOcurredEvent(DalvoniaErrorCodes enumErroCode, string sErrorMessage)
        {
            Dictionary<string, string> oStatusDic = new Dictionary<string, string>();
            oStatusDic.Add("ErrorMessage", "Error While Backing Up : " + sErrorMessage);
            CoreStaticMembers.ologger.LogError(sErrorMessage);
            this._actionError(enumErroCode, oStatusDic);
        }

        /// <summary>
        /// State for the progress throttle below: when the last top-priority and secondary file
        /// events were forwarded, the gate flag that lets other states through, and the current
        /// priority states.
        /// </summary>
        private bool bForceShowPreparing = true;
        private DateTime dtLastTopPriorotyProgress = new DateTime(0);
        private DateTime dtLastSecondaryPriorityProgress = new DateTime(0);
        private DateTime dtLastDBBackupProgress = new DateTime(0);
        private BackupProgressState enumTopPrirotyState = BackupProgressState.SendingEventLog;
        private BackupProgressState enumLastState;
        private BackupProgressState enumSecondaryPrirotyState = 0;

        /// <summary>
        /// Forwards backup progress with per-file events throttled by priority. The top-priority
        /// state depends on settings: SendingCES when CES is enabled; otherwise BackingUpHYBRd for
        /// hybrid backup; otherwise BackingUpSQLs, with SendingEventLog as secondary, when database
        /// backup is on; otherwise SendingEventLog with no secondary. In the CES and hybrid cases,
        /// the secondary state keeps whatever an earlier call set.
        /// </summary>
        private void m_currentBM_BackupManagerProgressEvent(BackupProgressInfo oProgressInfo)
        {
           if (this.oSettings._DalvoniaCESConfig.CESEnabled)
            {
                enumTopPrirotyState = BackupProgressState.SendingCES;
            }
            else
            {
                if (this.oSettings._Configurations.EnbaleHybridBackup)
                {
                    enumTopPrirotyState = BackupProgressState.BackingUpHYBRd;
                }
                else
                {
                    if (this.oSettings._OnlineSettings.IsDBBackupEnabled())
                    {
                        enumTopPrirotyState = BackupProgressState.BackingUpSQLs;
                        enumSecondaryPrirotyState = BackupProgressState.SendingEventLog;
                    }
                    else
                    {
                        enumTopPrirotyState = BackupProgressState.SendingEventLog;
                        enumSecondaryPrirotyState = 0;
                    }
                }

            }

            // Nothing is forwarded without a subscriber. Events without a file name are always
            // forwarded; file events follow the priority rules below.
            if (this._SendBackupProgress != null)
            {

                enumLastState = oProgressInfo.enumProgressState;
                if (!string.IsNullOrEmpty(oProgressInfo.sFileName))
                {
                    // Top-priority file events are forwarded immediately. Each one restarts the
                    // 5-second window during which lower-priority file events are held back, and
                    // closes the gate for other states.
                    if (oProgressInfo.enumProgressState == enumTopPrirotyState)
                    {                        
                        this._SendBackupProgress(oProgressInfo);
                        //if find any file in this state will reset timer dtLastTopPriorotyProgress
                        //means will check for old progress state "SendingEventLog" in 5 sec then.
                        if (oProgressInfo.enumProgressState == enumTopPrirotyState)
                        {
                            dtLastTopPriorotyProgress = DateTime.Now;
                            bForceShowPreparing = false;
                        }

                    }
                    else if (oProgressInfo.enumProgressState == enumSecondaryPrirotyState)
                    {
                        // if very backup running will wait 5 sec before show progree file, to garranty that last main state "SendingEventLog" is finished.
                        if (DateTime.Now - dtLastTopPriorotyProgress >= new TimeSpan(0, 0, 0, 5))
                        {
                            // Reached only 5 seconds after the last top-priority file event. With
                            // a top-priority event at 10:00:00, a secondary event at 10:00:03 is
                            // dropped and one at 10:00:06 is forwarded.
                            this._SendBackupProgress(oProgressInfo);
                            dtLastSecondaryPriorityProgress = DateTime.Now;
                            bForceShowPreparing = false;
                        }
                    }
                    else if (bForceShowPreparing == true)
                    {
                        // Other states pass only while the gate is open. enumLastState was just
                        // set to the current state, so BulkProcessing events always pass here. Any
                        // other state needs 5 seconds since the last forwarded secondary event,
                        // and then it closes the gate.
                        if (enumLastState == BackupProgressState.BulkProcessing)
                        {
                            this._SendBackupProgress(oProgressInfo);
                        }
                        else if (DateTime.Now - dtLastSecondaryPriorityProgress >= new TimeSpan(0, 0, 0, 5))
                        {
                            this._SendBackupProgress(oProgressInfo);
                            dtLastDBBackupProgress = DateTime.Now;
                            bForceShowPreparing = false;
                        }
                    }
                    else
                    {
                        // With the gate closed, file events in other states are dropped. The gate
                        // reopens once 5 seconds pass without a top-priority file event and the
                        // current event is not top priority.
                        if (DateTime.Now - dtLastTopPriorotyProgress >= new TimeSpan(0, 0, 0, 5)// not allowed "SendingEventLog" State if no find any one for 5 sec.
                            && enumLastState != enumTopPrirotyState)
                        {
                            bForceShowPreparing = true;
                        }
                    }
                }
                else
                {
                    // if you had received a state progress with file name empty.
                    // means that no file will be sent and progress state means other stage in caching, online or local protection,

                    this._SendBackupProgress(oProgressInfo);
                }
            }
        }

        /// <summary>
        /// Success is reported under the ErrorMessage key with NoError, matching the SQL completion
        /// handler.
        /// </summary>
        private void m_currentBM_BackupManagerCompleteEvent()
        {
            Dictionary<string, string> oStatusDic = new Dictionary<string, string>();
            oStatusDic.Add("ErrorMessage", "Backup completed !!!");
            this._actionComplete(DalvoniaErrorCodes.NoError, oStatusDic);
        }

        /// <summary>
        /// Publishes the file manager's status, and the database-load counts from OnDBLoadCount, on
        /// _SendUIStatus.
        /// </summary>
        private void m_currentBM_BackupManagerSendUIStatusEvent(BackupStatus oBackupStatus)
        {
            this._SendUIStatus(oBackupStatus);
        }

        /// <summary>
        /// Publishes status on _SendSQLUIStatus, kept separate from the file manager's
        /// _SendUIStatus.
        /// </summary>
        private void m_currentBM_SQLBackupManagerSendUIStatusEvent(BackupStatus oBackupStatus)
        {
            this._SendSQLUIStatus(oBackupStatus);
        }

        /// <summary>
        /// Stopping first keeps the timer from firing again while this tick is handled. Every path,
        /// including the catch, restarts it.
        /// </summary>
        private void oSchedulerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.oSchedulerTimer.Stop();
            try
            {
                // Sets the invariant culture for this thread-pool thread so the logging and date
                // arithmetic below do not depend on the machine locale.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");

                CoreStaticMembers.ologger.LogToFile("Backup Manager Finished: " + m_currentBM.bBackupManagerFinished.ToString());
                CoreStaticMembers.ologger.LogToFile("Is First Schedule: " + bIsFirstSchedule.ToString());
                CoreStaticMembers.ologger.LogToFile("Current BM soft abort: " + m_currentBM.bBackupManagerSoftAbortedStatus.ToString());
                CoreStaticMembers.ologger.LogToFile("Current BM paused: " + m_currentBM.bBackupManagerPaused.ToString());
                // A tick handles a run only when the manager has finished, this is the first tick,
                // or the run was soft-aborted. Otherwise the previous run is still going, so
                // m_bIsBackupRunning is set and the next tick comes one full dSettingsInterval
                // later.
                if (this.m_currentBM.bBackupManagerFinished || this.bIsFirstSchedule || this.m_currentBM.bBackupManagerSoftAbortedStatus)
                {
                    bIsFirstSchedule = false;
                    m_bIsBackupRunning = false;
                    this.m_currentBM.IsFirstSchedule = false;

                    if (this.m_currentBM.bBackupManagerFinished)
                    {
                        // Same formula as vStartScheduler, except that a delay of exactly zero
                        // also falls back to the full interval.
                        var nextInterval = this.m_currentBM.dtiBackupFinishTime.AddMilliseconds(this.dSettingsInterval) - DateTime.Now;
                        this.dTimerInterval = nextInterval.TotalMilliseconds;
                        if (this.dTimerInterval <= 0)
                        {
                            this.dTimerInterval = this.dSettingsInterval;
                        }
                    }

                    // NextRunSync belongs to the manager, so reading dtiNextBackupTime and acting
                    // on it do not interleave with manager code that holds the same lock.
                    lock (this.m_currentBM.NextRunSync)
                    {
                        CoreStaticMembers.ologger.LogToFile("Next Backup Run: " + this.m_currentBM.dtiNextBackupTime.ToString());

                        double waitseconds = (this.m_currentBM.dtiNextBackupTime - DateTime.Now).TotalSeconds;
                        CoreStaticMembers.ologger.LogToFile("Seconds to Wait: " + waitseconds.ToString());
                        // A run starts when the next run time has passed or is at most 30 seconds
                        // away. With the next run at 10:05:00 and the time now 10:04:40, the wait
                        // is 20 seconds, so the run starts now instead of on a later tick.
                        if (this.m_currentBM.dtiNextBackupTime <= DateTime.Now || waitseconds <= 30)
                        {
                            CoreStaticMembers.ologger.LogToFile("bBackupManagerSoftAbortedStatus: " + this.m_currentBM.bBackupManagerSoftAbortedStatus.ToString());
                            // Records which next-run time this tick acted on before the run is
                            // started.
                            this.m_currentBM.LastHandledIntervalTime = this.m_currentBM.dtiNextBackupTime;

                            // A soft-aborted run is resumed, along with the SQL manager, unless it
                            // is paused. Otherwise, for an unpaused manager, the online, dedup and
                            // new-folder threads are reset before the run.
                            if (this.m_currentBM.bBackupManagerSoftAbortedStatus)
                            {
                                if (!this.m_currentBM.bBackupManagerPaused)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Resuming backup due to interval rule");
                                    this.m_currentBM.Resume(true);
                                }

                                if (this.m_sqlCurrentBM != null)
                                {
                                    if (!this.m_sqlCurrentBM.bSQLBackupManagerPaused)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Resuming SQL backup due to interval rule");
                                        this.m_sqlCurrentBM.Resume(true);
                                    }
                                }
                            }
                            else
                            {
                                if (this.m_currentBM.bBackupManagerPaused)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Backup is paused, skipping this run");
                                }
                                else
                                {
                                    CoreStaticMembers.ologger.LogToFile("Resetting online threads");
                                    this.m_currentBM.ResetOnlineThreads();
                                    this.m_currentBM.ResetDedupThread();
                                    // This only resets the file enuemration thread that monitors new folders
                                    this.m_currentBM.ResetnewfolderThread();
                                }
                            }

                            // RunBackup passes false to a paused manager. bBackupManagerFinished
                            // is cleared, so a later tick starts again only after the manager
                            // reports finishing or soft-aborting.
                            this.m_currentBM.dtiBackupStartTime = DateTime.Now;
                            RunBackup();
                            this.m_currentBM.bBackupManagerFinished = false;
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Schedule Elapsed ...  Schedule Next Interval : " + dTimerInterval / 1000 / 60
                                    , GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);

                    this.oSchedulerTimer.Stop();
                    // A non-positive computed delay falls back to dSettingsInterval. When the
                    // manager had not finished, dTimerInterval keeps its previous value.
                    this.oSchedulerTimer.Interval = ((this.dTimerInterval <= 0) ? this.dSettingsInterval : this.dTimerInterval);
                    this.oSchedulerTimer.Start();
                }
                else
                {
                    // The previous run is still in progress, so the next check is one configured
                    // interval away instead of a delay computed from the finish time.
                    m_bIsBackupRunning = true;

                    dTimerInterval = this.dSettingsInterval;

                    this.oSchedulerTimer.Stop();
                    this.oSchedulerTimer.Interval = ((this.dTimerInterval <= 0) ? this.dSettingsInterval : this.dTimerInterval);
                    this.oSchedulerTimer.Start();



                }
            }
            catch (Exception ex)
            {
                // On any failure, the start time is stamped and the timer restarts with the plain
                // dSettingsInterval, so scheduling continues after an exception.
                CoreStaticMembers.ologger.LogToFile("Exception while oSchedulerTimer_Elapsed Ex Message " + ex.Message,
                                                    GenieLog.LogActionStatus.IN_PROGRESS, GenieLog.LogActionType.ACT_SETTINGS);
                if (this.m_currentBM != null)
                    this.m_currentBM.dtiBackupStartTime = DateTime.Now;
                this.oSchedulerTimer.Stop();
                this.oSchedulerTimer.Interval = this.dSettingsInterval;
                this.oSchedulerTimer.Start();

            }
        }
    }
}
