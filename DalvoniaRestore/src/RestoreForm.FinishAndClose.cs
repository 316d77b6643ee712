/*
 * Finishes a file or database restore on the UI thread, fills the finish-page summary, resets the
 * shared counters and temporary caches, and then either exits the app (when not interactive) or
 * shows the finish page, which a timer keeps refreshing. The abort, finish and window-close
 * handlers all follow one sequence: stop the worker, cancel downloads and, for cold-storage
 * restores, clear the chunk cache and the job data. For database restores, RestoreSQLDB can take a
 * tail-log backup first and then replays each listed backup file in order. Every file except the
 * last is restored without recovery, and a Retry/Cancel dialog lets the user repeat a failed step.
 * The rest sets up the fonts, texts, colours and default options of the restore-type and
 * SQL-options screens.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

using ZLP = ZetaLongPaths;
using QuavaNix;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.SQLBackupManager;
using Dalvonia.HybridBackup;
using static Dalvonia.RestoreWorkers;
using Dalvonia.Forms;
using Dalvonia.Theme;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region FinalizeRestore
        private void FinalizeRestore()
        {
            // Callers may run on worker threads, so the method re-enters itself on the UI thread.
            // The delegate is cached in _delFinalize and is built only on the first cross-thread
            // call.
            if (InvokeRequired)
            {
                if (_delFinalize == null)
                    _delFinalize = new FinalizeRestoreDelegate(FinalizeRestore);
                Invoke(_delFinalize);
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Finalize Restore");

            QuavaNixMain.ShowTray();

            // For Database Restore. If File Restore then exit, since all is done.
            if (!FilesRestore)
            {
                // Recover the database (to make it usable again)
                _restoreWorker._SQLRestore.RecoverDatabase(_restoreWorker.SQLOptions.DBName, _restoreWorker.SQLOptions.ServerName);
            }

            // The event is raised through BeginInvoke, so this path does not wait for the
            // listeners to finish.
            if (RestoreCompletedEvent != null)
                RestoreCompletedEvent.BeginInvoke(null, null);

            // When every file was processed, the full total is reported; otherwise only the
            // finished count is. For example, with 10 files in total and 7 finished before the
            // end, the report count is 7.
            _stopReportCount = (long)(AllFilesProcessed() ? _totalFilesCount : _totalItemsFinished);

            // show last report
            var files = "";
            // A database restore counts as a single item, so the label reads "1/1" or "0/1". A
            // file restore shows finished/total, such as "7/10".
            if (!FilesRestore)
                files = string.Format("{0}/{1}", AllFilesProcessed() ? 1 : 0, 1);
            else
                files = string.Format("{0}/{1}", AllFilesProcessed() ? _totalFilesCount : _totalItemsFinished, _totalFilesCount);

            lblRestoreFinishedRestored.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), files);
            // The worker's nTotalCopySize is preferred when it is positive; otherwise the size
            // planned at the start (_totalRestoreSize) is used as the total.
            var downloadSumSize = _restoreWorker != null && _restoreWorker.nTotalCopySize > 0 ? _restoreWorker.nTotalCopySize : _totalRestoreSize;
            _stopReportSize = (long)(AllFilesProcessed() ? downloadSumSize : _totalSizeProcessed);
            lblRestoreFinishedSize.Text = string.Format("{0}/{1}", GHelper.SizeFormat(AllFilesProcessed() ? downloadSumSize : _totalSizeProcessed), GHelper.SizeFormat(downloadSumSize));
            lblRestoreFinishedSpeed.Text = GHelper.SpeedFormat(0);

            // For a database restore the failed label is 1 or 0. For files it is the recorded
            // failure count, or the unfinished remainder when the run stopped early: 10 total with
            // 7 finished gives 3.
            if (!FilesRestore)
                lblRestoreFinishedFailed.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), AllFilesProcessed() ? (_totalFailedCount > 0 ? 1 : 0) : (_totalFilesCount > _totalItemsFinished ? 1 : 0));
            else
                lblRestoreFinishedFailed.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), AllFilesProcessed() ? (_totalFailedCount) : (_totalFilesCount > _totalItemsFinished ? _totalFilesCount - _totalItemsFinished : 0));

            // The finish bar is forced to full width and to 100% whatever the real outcome,
            // because the summary labels above carry the actual counts.
            lblFinishProgressPercent.Text = "100%";
            panelFinishProgBar.Width = panalFinishProgBarContainer.Width;
            panelFinishProgBar.Left = panalFinishProgBarContainer.Left;

            // For system backups, the restore log is built now and its path is kept on the
            // progress set, so the finish page can point to it.
            if(Settings.GetInstance().IsSystemBackup())
            {
                if (_progressSet == null)
                    _progressSet = new RestoreProgress();
                _progressSet.LogPath = BuildRestoreLog();
            }

            #region InitProgressData

            // The progress set gets the same final numbers as the labels, with the state set to
            // Finished and the speed set to zero.
            if (_progressSet == null)
                _progressSet = new RestoreProgress();
            _progressSet.progressState = RestoreProgressState.Finished;
            _progressSet.CurrentFile = "";

            // If the run ended early, everything not finished counts as failed: 10 total minus 7
            // finished gives a FailedCount of 3.
            _progressSet.FailedCount = AllFilesProcessed() ? _totalFailedCount : _totalFilesCount - _totalItemsFinished;
            _progressSet.FinishedCount = AllFilesProcessed() ? _totalFilesCount : _totalItemsFinished;
            _progressSet.TotalCount = _totalFilesCount;
            _progressSet.ProgressPercentage = 100;
            _progressSet.FinishedSize = AllFilesProcessed() ? downloadSumSize : _totalSizeProcessed;
            _progressSet.TotalSize = downloadSumSize;
            _progressSet.Speed = 0;

            #endregion

            // These calls must come after the summary and the progress set are filled, because
            // ClearData zeroes _totalFilesCount, _totalItemsFinished, _totalSizeProcessed and
            // _totalFailedCount.
            var failedCount = _totalFailedCount;
            ClearData();
            ClearCSData();

            // When no user is watching (and this is not a system backup), the UI is force-closed
            // as a non-user abort and the whole app exits. The finish page is never shown in this
            // case.
            if (!QuavaNixMain.IsInteractive() && !Settings.GetInstance().IsSystemBackup())
            {
                ForceCloseUI(false, true);
                _bFormClosing = true;

                // All is done lets gracefully close the app
                QuavaNixMain.CloseApp();
                return;
            }

            // This applies only to a restore-and-continue run that was not aborted during
            // population and that has failures. Choosing Retry in the dialog sends the user back
            // to the browse page instead of the finish page.
            if (!Settings.GetInstance().IsSystemBackup() && _backupContinueOpts != null && _backupContinueOpts.IsRestoreAndContinue && !_bPopulationAborted && failedCount > 0)
            {
                var retryForm = new MigrationRestoreFail();
                retryForm.eventShowLog += ShowLog;
                retryForm.StartPosition = FormStartPosition.CenterParent;
                retryForm.ShowDialog();
                if (retryForm.Code == MigrationRestoreFail.ExitCode.Retry)
                {
                    ClearData();
                    GotoPage(Pages.PageBrowse);
                    return;
                }
            }
            ClearData();

            ClearCSData();

            // Signals whoever is waiting on _sendCompleteResponse that finalizing has completed.
            if (_sendCompleteResponse != null)
                _sendCompleteResponse.Set();

            GotoPage(Pages.PageFinish);

            // Making sure _progressSet is assigned once again
            if (_progressSet == null)
            {
                _progressSet = new RestoreProgress();
            }

            // Only reached in the interactive path, after the finish page is shown.
            StartFinsishedTimer();
        }
        #endregion

        #region Start Finish Timer
        /// <summary>
        /// Starts the timer that refreshes the finish page
        /// </summary>
        private void StartFinsishedTimer()
        {
            // A second call while the timer is running does nothing. Otherwise a new timer firing
            // every 5000 ms is created and started.
            if (_finTimer != null && _finTimer.Enabled)
                return;
            _finTimer = new System.Timers.Timer { Interval = 5000 };

            _finTimer.Elapsed += new System.Timers.ElapsedEventHandler(_finTimer_Elapsed);
            _finTimer.Start();
            return;
        }
        /// <summary>
        /// Every five seconds
        /// </summary>
        private void _finTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped while the page refreshes, so a slow GotoPage cannot overlap
            // with the next tick. It is restarted afterwards.
            _finTimer.Stop();
            GotoPage(Pages.PageFinish);
            _finTimer.Start();
            return;
        }
        #endregion
        /// <summary>
        /// Removes the cold-storage restore job folder, making up to five attempts with no pause
        /// between them. Each failure logs the exception and increments trial. The registry command
        /// is cleared only after the folder is gone, and an error there is ignored without counting
        /// as a failed attempt.
        /// </summary>
        private void ClearCSData()
        {
            if (ZLP.ZlpIOHelper.DirectoryExists(_settingsObj._DalvoniaPaths.CSRestoreJobPath))
            {
                var trial = 0;
                var done = false;
                do
                {
                    try
                    {
                        PathHelper.EmptyDirectory(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        Directory.Delete(_settingsObj._DalvoniaPaths.CSRestoreJobPath);

                        done = true;

                        // when successful, delete setting from registry
                        try
                        {
                            Policy.WriteRestoreRunCommandInRegistry(true);
                        }
                        catch (Exception)
                        {
                            // nothing but some failures are expected.
                        }
                    }
                    catch (Exception exxx)
                    {
                        CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
                        CoreStaticMembers.ologger.LogException("Exception: ", exxx);
                        trial++;
                    }
                } while (trial < 5 && !done);
            }
        }

        /// <summary>
        /// Stops the downloads and the cold-storage timers and empties both download caches. The
        /// caches are left in place when ContinueOldCSRestore is set. The remote restore info file
        /// is deleted, and any error doing so is ignored.
        /// </summary>
        private void RemoveJobTemp()
        {
            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort();
            StopColdStorageListTimer();
            StopAbortFilesTimer();

            // Reads _restoreWorker.Options without a null check, so _restoreWorker must already be
            // set.
            if (ZLP.ZlpIOHelper.DirectoryExists(_restoreWorker.Options.sDownloadCacheFolder) && !ContinueOldCSRestore)
            {
                PathHelper.EmptyDirectory(_restoreWorker.Options.sDownloadCacheFolder);
            }

            if (ZLP.ZlpIOHelper.DirectoryExists(_restoreWorker.SQLOptions.sDownloadCacheFolder) && !ContinueOldCSRestore)
            {
                PathHelper.EmptyDirectory(_restoreWorker.SQLOptions.sDownloadCacheFolder);
            }
            try
            {
                ZLP.ZlpIOHelper.DeleteFile(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);
            }catch(Exception)
            {

            }
        }

        /// <summary>
        /// Resets all per-run progress state, then does the same download stop and cache cleanup as
        /// RemoveJobTemp. The names list and the finished/failed counters are changed under the
        /// same locks that other threads use for them.
        /// </summary>
        private void ClearData()
        {
            lock (_restoreNames)
            {
                _restoreNames.Clear();
            }
            _restoreStatusCount.Clear();
            _currentFilesProgress.Clear();
            _currentDownloadBatchFinishedIDs.Clear();
            _currentDownloadBytes = 0;
            _currentCopyBytes = 0;
            _currentDBRestoredBytes = 0;

            _totalFilesCount = 0;
            lock (FinishedCountLock)
            {
                _totalItemsFinished = 0;
            }
            _totalSizeProcessed = 0;
            lock (FailedCountLock)
            {
                _totalFailedCount = 0;
            }

            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort();
            StopColdStorageListTimer();
            StopAbortFilesTimer();

            // As in RemoveJobTemp, the caches are kept when ContinueOldCSRestore is set, and
            // _restoreWorker must be non-null here.
            if (ZLP.ZlpIOHelper.DirectoryExists(_restoreWorker.Options.sDownloadCacheFolder) && !ContinueOldCSRestore)
            {
                PathHelper.EmptyDirectory(_restoreWorker.Options.sDownloadCacheFolder);
            }
            if (ZLP.ZlpIOHelper.DirectoryExists(_restoreWorker.SQLOptions.sDownloadCacheFolder) && !ContinueOldCSRestore)
            {
                PathHelper.EmptyDirectory(_restoreWorker.SQLOptions.sDownloadCacheFolder);
            }
            try
            {
                ZLP.ZlpIOHelper.DeleteFile(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);
            }catch(Exception)
            {

            }
        }

        /// <summary>
        /// Stops everything in a fixed order: it sets the closing flag, signals _abortEvent, aborts
        /// the worker, the downloads and the browser manager, then aborts both helper threads. The
        /// result is always true in this code.
        /// </summary>
        public bool ForceCloseUI(bool bAbortedByUser = true, bool bForceInvoke = true)
        {
            CoreStaticMembers.ologger.LogToFile("Force close UI detected");
            _bFormClosing = true;

            if (_abortEvent != null)
                _abortEvent.Set();

            // 1. Abort the worker thread.
            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();

            // 2. Cancel the download operatins.
            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort();

            // 3. Abort the browser manager
            if (browserManager != null)
                browserManager.Abort();

            // 4. Abort Fetching remote files
            if (_FetchFilesthread != null && _FetchFilesthread.IsAlive)
            {
                // Join blocks until the aborted thread has exited, so no fetch can still be
                // running once this method returns.
                _FetchFilesthread.Abort();
                _FetchFilesthread.Join();
            }

            // 5. Abort Assigning remote machines
            if (_GetMachinesThread != null && _GetMachinesThread.IsAlive)
            {
                _GetMachinesThread.Abort();
                _GetMachinesThread.Join();
            }

            #region Abort CS Job

            // Handle case if CS restore has been aborted.
            if (_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                // For a cold-storage restore that is not aborted by the user (forced shutdown or
                // automatic close), pending transactions are committed and the job data is kept. A
                // user abort clears the worker and deletes all restore data, including the
                // cold-storage job folder.
                if (!bAbortedByUser)
                {
                    if (_restoreWorker.IsDBConnected)
                    {
                        _restoreWorker.ForceCommitAllPendingTransactions();
                        _restoreWorker.ClearWorker();
                    }
                }
                else
                {
                    _restoreWorker.ClearWorker();

                    ClearData();
                    ClearCSData();
                }
            }
            #endregion
            return true;
        }

        /// <summary>
        /// Only the progress page counts as running; the browse, options and finish pages all
        /// return false.
        /// </summary>
        public bool IsRunning()
        {
            return _CurrentPage == Pages.PageProgress;
        }

        /// <summary>
        /// Handles closing the window. If the hybrid option with credentials is in use, the network
        /// location is disconnected first. On the progress page, a close by the user only hides the
        /// window and the restore carries on. A Windows shutdown or an application exit call
        /// force-closes it instead.
        /// </summary>
        private void OnFormClose(object sender, FormClosingEventArgs e)
        {
            if (ckbResOptHybrid.Checked && sRestoreHybridCredentialsEnabled)
            {
                HybridNetworkLocationsAccess.INSTANCE.DisconnectFromRemoteNetworkLocation(txtResOptHybridPath.Text);
            }

            if (_CurrentPage == Pages.PageProgress)
            {
                CoreStaticMembers.ologger.LogToFile("Close reason: " + e.CloseReason.ToString());
                // ask / dismiss the UI, but make sure to stop progress otherwise, expect a crash
                if (e.CloseReason != CloseReason.WindowsShutDown &&
                  e.CloseReason != CloseReason.ApplicationExitCall)
                {
                    // User is trying to dismiss the UI, which will continue in the back.
                    e.Cancel = true;
                    QuavaNixMain.UIClosing();
                }
                else
                {
                    // otherwise, when forced, abort the whole thing
                    ForceCloseUI(false, true);
                    _bFormClosing = true;
                    // All is done lets gracefully close the app
                    QuavaNixMain.CloseApp();
                }
                Hide();
                return;
            }

            // The abort warning is shown only when a user is present, this is not a system backup,
            // the restore is neither done nor aborting, and the close does not come from shutdown
            // or an exit call. Answering No cancels the close.
            if (!Settings.GetInstance().IsSystemBackup() && !IsRestoreDone() && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall && !IsAbort() && QuavaNixMain.IsInteractive() &&
                DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
            {
                e.Cancel = true;
                return;
            }

            Hide();

            // Get rif of any operations going on
            if (!ForceCloseUI(true, true)&& e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall)
            {
                e.Cancel = true;
                return;
            }

            // 1. Abort the worker thread.
            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();

            // 2. Cancel the download operatins.
            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort();

            // 3. Cancel the thread of download.
            if (_downloadThread != null && _downloadThread.IsAlive)
                _downloadThread.Abort();

            // All is done lets gracefully close the app
            _bFormClosing = true;
            QuavaNixMain.CloseApp();
        }

        /// <summary>
        /// Aborts restore and deletes incomplete files.
        /// </summary>
        private void BtnAbortRestoreClick(object sender, EventArgs e)
        {
            // Does nothing if an abort is already under way.
            if (IsAbort())
                return;

            // Outside system backups, the window is shown and brought to the foreground so the
            // confirmation dialog is visible even if the window was hidden during the restore.
            if (!Settings.GetInstance().IsSystemBackup())
            {
                Show();
                GMessageBox.Win32.SetForegroundWindow(this.Handle);

                if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING"),
                    GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                {
                    return;
                }
            }

            CoreStaticMembers.ologger.LogToFile("Aborting Restore");

            if (_abortEvent != null)
                _abortEvent.Set();

            // 1. Abort the worker thread.
            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();

            // 2. Cancel the download operatins.
            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort();

            #region Abort CS Job

            // Handle case if CS restore has been aborted.
            if (_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                // Forcing to clear bytes from chunk cache because we are deleting the files anyway.
                _restoreWorker.ClearChunkCache();

                // The restore job is not removed entirely here, since it may continue in another session. isForceDelete = false.
                AbortColdStorageJob(false);
                ClearCSData();
            }
            #endregion
        }

        /// <summary>
        /// Runs the same stop sequence even after a successful restore, so no worker or download
        /// outlives the form. The cold-storage job is aborted only if _bIsCSJobAlreadyAborted shows
        /// it was not aborted before.
        /// </summary>
        private void BtnFinishClick(object sender, EventArgs e)
        {
            // 1. Abort the worker thread.
            if (_restoreWorker != null)
                _restoreWorker.AbortWorker();

            // 2. Cancel the download operatins.
            if (_downloadHandler != null)
                _downloadHandler.vDownloadAbort();

            #region Abort CS Job

            // Handle case if CS restore has been aborted.
            if (_restoreWorker != null && _restoreWorker.bIsColdStorageRestore)
            {
                _restoreWorker.ClearChunkCache();
                // The restore job is not removed entirely here, since it may continue in another session. isForceDelete = false.
                if (!_bIsCSJobAlreadyAborted)
                    AbortColdStorageJob(false);
                ClearCSData();
            }
            #endregion

            if (ckbResOptHybrid.Checked && sRestoreHybridCredentialsEnabled)
            {
                HybridNetworkLocationsAccess.INSTANCE.DisconnectFromRemoteNetworkLocation(txtResOptHybridPath.Text);
            }
            // Close raises FormClosing, so OnFormClose runs next.
            Close();
        }

        /// <summary>
        /// To Show SQL Exceptions
        /// </summary>
        /// <param name="msg"></param>
        private void ShowSQLErrorMsg(string msg)
        {
            // The dialog is stored in _RstMsg so that, after the modal ShowDialog returns,
            // RestoreSQLDB's retry loops can read which button was pressed.
            _RstMsg = new SimpleErrorMessage(
                                 SimpleErrorMessage.SimpleError.SQLException,
                                 msg,
                                 SimpleErrorMessage.BlockMode.Blocking,
                                 SimpleErrorMessage.MessageButtons.ButtonsRetryCancel);

            _RstMsg.StartPosition = FormStartPosition.CenterScreen;
            _RstMsg.ShowDialog();
            return;
        }

        /// <summary>
        /// Restore the SQL DB
        /// </summary>
        private void RestoreSQLDB()
        {
            #region SQL Restore
            var rst = new Dalvonia.SQLBackupManager.SharedClass.BkpRstrResult();

            #region Tail Log
            // The tail-log file name is the target database name (the first key of
            // DicRestoreDBFiles) plus unpadded time parts. For example, hour 9 and minute 7 run
            // together as "97".
            if (_restoreWorker.SQLOptions.ckbTaillogBeforeRestore)
            {
                // File Name
                string sTimeDate = "_" + DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + "_" + DateTime.Now.Hour + DateTime.Now.Minute + "_" + DateTime.Now.Second;
                string sBackupFileName = (_restoreWorker.DicRestoreDBFiles.Keys.First() + "_Log" + sTimeDate + ".trn");

                // Check for errors
                do
                {
                    // A log backup is taken to BackupFile, with NoRecovery when "maintain
                    // restoring state" is checked. A failure shows the Retry/Cancel dialog: Retry
                    // repeats the backup, and success clears _RstMsg, which ends the loop.
                    rst = _restoreWorker._SQLRestore.BackupDatabase(_restoreWorker.SQLOptions.BackupFile, _restoreWorker.DicRestoreDBFiles.Keys.First(), Dalvonia.SQLBackupManager.SharedClass.BackupType.LogBackup, sBackupFileName, _restoreWorker.SQLOptions.ServerName, _restoreWorker.SQLOptions.ckbMaintainRestoringState ? Dalvonia.SQLBackupManager.SharedClass.RecoveryState.NoRecovery : Dalvonia.SQLBackupManager.SharedClass.RecoveryState.Recovery);
                    if (!rst.bSuccess)
                        new ShowSQLException(ShowSQLErrorMsg).Invoke(rst.sErrorMsg);
                    else
                        _RstMsg = null;

                } while (_RstMsg != null && _RstMsg.DialogResult == DialogResult.Retry);

                // Cancel was clicked
                if (_RstMsg != null && _RstMsg.DialogResult == DialogResult.Cancel)
                {
                    AbortRestoreAndClose();
                    return;
                }
            }
    #endregion
            // FirstID is the key of the first FullBackup entry in list order, or 0 if there is
            // none. The same value is passed to every RestoreDB call.
            UInt64 FirstID = 0; // to save the first File ID, so we can restore it correctly

            foreach (var item in ListDBForDownload._ListSQLBackupFiles)
                if (item.Value.RestoreType == Dalvonia.SQLBackupManager.SharedClass.RestorationType.FullBackup)
                {
                    FirstID = item.Key;
                    break;
                }

            foreach (var item in ListDBForDownload._ListSQLBackupFiles)
            {
                Dalvonia.SQLBackupManager.SharedClass.RecoveryState RecState;

                // Only the last file uses the chosen recovery state; all earlier ones stay in
                // NoRecovery so that later backups can still be applied. For a full, a
                // differential and a log file, the states are NoRecovery, NoRecovery, then the
                // chosen one.
                if (item.Equals(ListDBForDownload._ListSQLBackupFiles.Last()))
                    RecState = _restoreWorker.SQLOptions.RecoveryState;
                else
                    RecState = Dalvonia.SQLBackupManager.SharedClass.RecoveryState.NoRecovery;

                // Check for errors
                do
                {
                    // The undo file is placed in the StandbyFile folder. Its name joins the time
                    // parts with no separators and is rebuilt on each retry.
                    string RollbackUndoFile = _restoreWorker.SQLOptions.StandbyFile + "\\" + _restoreWorker.DicRestoreDBFiles.Keys.First() + "_RollbackUndo_" + + DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day + DateTime.Now.Hour + DateTime.Now.Minute + DateTime.Now.Second + ".bak";
                    // Each file is retried in the same way as the tail-log backup until it
                    // succeeds or the dialog closes with something other than Retry.
                    rst = _restoreWorker._SQLRestore.RestoreDB(item.Value.Path, _restoreWorker.DicRestoreDBFiles.Keys.First(), _restoreWorker.SQLOptions.ServerName, item.Value.RestoreType, _restoreWorker.SQLOptions.ckbOverWriteDatabase,
                        _restoreWorker.SQLOptions.ckbPreserveReplication, _restoreWorker.SQLOptions.ckbRestrictAccess, RecState, item.Value.FileSize, FirstID, RollbackUndoFile);
                    if (!rst.bSuccess)
                        new ShowSQLException(ShowSQLErrorMsg).Invoke(rst.sErrorMsg);
                    else
                        _RstMsg = null;

                } while (_RstMsg != null && _RstMsg.DialogResult == DialogResult.Retry);

                // Cancel was clicked
                if (_RstMsg != null && _RstMsg.DialogResult == DialogResult.Cancel)
                {
                    // Cancel aborts the restore and skips all the remaining backup files.
                    AbortRestoreAndClose();
                    break;
                }
            }

            // The list is reset to null after the loop, so the next run cannot replay these files
            // again.
            ListDBForDownload._ListSQLBackupFiles = null;

            CoreStaticMembers.ologger.LogToFile("All DB Files Restored Successfully");

            #endregion
        }

        #region NEW_DESIGN

        #region nitializeRestoreTypePanel

        /// <summary>
        /// Initiate the restore type panel Can't make a full use of RestoreWorker or Settings class as they have just been initialized with new path.
        /// </summary>
        public void InitializeRestoreTypePanel()
        {
            // The form stays hidden while the panel is set up. Fonts, texts and colours are then
            // applied in that order.
            Visible = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;

            initFormFonts();
            initFormStrings();
            LoadColors();
        }

        public void initFormFonts()
        {
            // All sizes are in points on the font family returned by GHelper.GetFont; the title
            // and the buttons use 16.
            string fontname = GHelper.GetFont();
            // First Panel
            lblRestoreType.Font = new Font(fontname, 14, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreTypeTitle.Font = new Font(fontname, 16, FontStyle.Regular, GraphicsUnit.Point);
            btnRestoreTypeFiles.Font = new Font(fontname, 16, FontStyle.Bold, GraphicsUnit.Point);
            btnRestoreTypeSQL.Font = new Font(fontname, 16, FontStyle.Bold, GraphicsUnit.Point);
        }
        public void initFormStrings()
        {
            // First Panel
            lblRestoreType.Text = GHelper.GetResourceString("RESTORE_OPTION_LBL");
            lblRestoreTypeTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            // The leading spaces keep the caption apart from the icon images assigned below.
            btnRestoreTypeFiles.Text = "  " + GHelper.GetResourceString("FILES");
            btnRestoreTypeSQL.Text = "  " + GHelper.GetResourceString("SQL");
            btnRestoreTypeFiles.Image = (Image)GHelper.GetResourceImage("RESTORE_FILES_ICON", this);
            btnRestoreTypeSQL.Image = (Image)GHelper.GetResourceImage("RESTORE_SQL_ICON", this);
            btnRestoreTypeClose.Text = GHelper.GetResourceString("ID_LATER");
        }
        /// <summary>
        /// Both restore-type buttons take the same theme colours for normal, hover and pressed
        /// states.
        /// </summary>
        public void LoadColors()
        {
            // SQL Restore Button
            btnRestoreTypeSQL.BackColor = ThemeLoader.GetColor(ColorIds.BTN_BACK_COLOR);
            btnRestoreTypeSQL.ForeColor = ThemeLoader.GetColor(ColorIds.RESTORE_BACKUP_BUTTONS_TEXT_COLOR);
            btnRestoreTypeSQL.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BTN_MOUSEOVER_COLOR);
            btnRestoreTypeSQL.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BTN_MOUSEDOWN_COLOR);

            // Files Restore Button
            btnRestoreTypeFiles.BackColor = ThemeLoader.GetColor(ColorIds.BTN_BACK_COLOR);
            btnRestoreTypeFiles.ForeColor = ThemeLoader.GetColor(ColorIds.RESTORE_BACKUP_BUTTONS_TEXT_COLOR);
            btnRestoreTypeFiles.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BTN_MOUSEOVER_COLOR);
            btnRestoreTypeFiles.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BTN_MOUSEDOWN_COLOR);
        }

        #endregion

        /// <summary>
        /// FinalizeRestore later reads FilesRestore to skip database recovery and to show file
        /// counts instead of the "0/1" or "1/1" database summary.
        /// </summary>
        private void btnRestoreTypeFiles_Click(object sender, EventArgs e)
        {
            FilesRestore = true;
            GetMachines();
            GotoPage(Pages.PageBrowse);
        }

        private void btnRestoreTypeSQL_Click(object sender, EventArgs e)
        {
            FilesRestore = false;
            // Rows from an earlier SQL session are cleared before the SQL machines are loaded
            // again.
            dgvDatabases.Rows.Clear();
            GetSQLMachines();

            // Bring SQL Restore panel to Front
            pnlSQLRestore.BringToFront();
            GotoPage(Pages.PageResSQL);
        }

        private void btnRestoreTypeClose_Click(object sender, EventArgs e)
        {
            // Closing here goes through OnFormClose like any other close.
            Close();
        }

        #region InitializeRestoreSQLOptionsPanel

        /// <summary>
        /// Initiate the Restore SQL Options Panel. Can't make full use of Settings class as it has just been initialized with new path for restore settings.
        /// </summary>
        public void InitializeRestoreSQLOptionsPanel()
        {
            // The standby file controls start disabled, while the tail-log backup options start
            // enabled with both boxes checked. The first recovery state and the first local drive
            // are selected as defaults.
            Visible = false;
            pnlSQLOptionsLoader.Visible = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;

            //Restore Options SQL Tab
            cmbRecoveryState.SelectedIndex = 0;
            cmbRecoveryState.DropDownStyle = ComboBoxStyle.DropDownList;

            btnBrowseStandbyFile.Cursor = Cursors.Hand;
            btnBrowseBackupFile.Cursor = Cursors.Hand;

            btnBrowseBackupFile.Text = btnBrowseStandbyFile.Text = "...";
            txtBoxStandbyFile.Enabled = false;
            btnBrowseStandbyFile.Enabled = false;

            txtBoxBackupFile.Enabled = true;
            btnBrowseBackupFile.Enabled = true;
            ckbTaillogNoRecovery.Enabled = true;
            ckbTaillogRestore.Enabled = true;

            ckbTaillogNoRecovery.CheckState = CheckState.Checked;
            ckbTaillogRestore.CheckState = CheckState.Checked;

            // Restore Options Local Path Restore
            cmbLocalDrivesRestore.DataSource = LocalDrivesDetection.GetLocalDrives();
            // Setting index 0 requires GetLocalDrives to return at least one drive.
            cmbLocalDrivesRestore.SelectedIndex = 0;

            initSQLOptionsFormFonts();
            initSQLOptionsFormResources();
            RestoreOptionsLoadColors();

            // The handler is called directly with null event args, so the local-path and
            // manual-path controls get their enabled state once at startup.
            rbLocalPathRestore_CheckedChanged(this, null);
        }

        /// <summary>
        /// Uses the same font family as the restore-type panel: 16 points for the title, 13 for the
        /// Done and Back buttons, 12 for the section headers and 10 for the options.
        /// </summary>
        public void initSQLOptionsFormFonts()
        {
            string fontname = GHelper.GetFont();
            lblSQLRestoreOptionsTitle.Font = new Font(fontname, 16, FontStyle.Regular, GraphicsUnit.Point);
            btnSQLRestoreOptionsDone.Font = new Font(fontname, 13, FontStyle.Regular, GraphicsUnit.Point);
            btnSQLRestoreOptionsBack.Font = new Font(fontname, 13, FontStyle.Regular, GraphicsUnit.Point);

            lblSQLRestoreOptions.Font = new Font(fontname, 12, FontStyle.Regular, GraphicsUnit.Point);
            lblTaillogBackup.Font = new Font(fontname, 12, FontStyle.Regular, GraphicsUnit.Point);
            ckbSQLOverwrite.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            ckbSQLPreserve.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            ckbSQLRestrict.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            lblRecoveryState.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            lblStandby.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            label1.Font = new Font(fontname, 8.25f, FontStyle.Regular, GraphicsUnit.Point);
            ckbTaillogRestore.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            ckbTaillogNoRecovery.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            lblBackupFile.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);

            rbLocalPathRestore.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            lblDLocation.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            rbManualPathRestore.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            lblManualPathRestore.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
            ckbDeleteAfterRestore.Font = new Font(fontname, 10, FontStyle.Regular, GraphicsUnit.Point);
        }
        #endregion
        #endregion
    }
}
