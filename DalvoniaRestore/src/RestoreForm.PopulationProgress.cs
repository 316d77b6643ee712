/*
 * Drives the restore window from preparation to abort. StartPopulation and StartSQLPopulation
 * block in a polling loop and reach the form only through Invoke or BeginInvoke. They start a
 * hidden PopulateFiles form, retry or abort it on failure, and on success take over its finished
 * worker and launch StartRestore on a new thread. Progress records flow into ComputeProgress,
 * which under LockProgress turns per-file byte counts into weighted running totals. At a throttled
 * rate it hands them to UpdateProgressUI to redraw labels, the animated bar and the tray snapshot.
 * AbortRestoreAndClose sets the shared abort event that the polling loops check, then stops the
 * worker and the downloader.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using GenieLog;
using System.Threading;
using System.IO.Compression;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region Population
        /// <summary>
        /// Populates Restore files to be restored later
        /// </summary>
        private void StartPopulation(Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> filesToPopulate)
        {
            // Runs the whole file-restore preparation. It announces the start, shows the tray,
            // arms the cold-storage abort-files timer when needed and runs population with
            // retries. It then either finalizes an aborted restore, or computes totals, replays
            // the progress of an interrupted cold-storage job and starts StartRestore on its own
            // thread. The caller stays blocked for as long as population runs.
            CoreStaticMembers.ologger.LogToFile("StartPopulation -- BEGIN");
            // An empty culture name gives the invariant culture, so numbers formatted on this
            // thread do not depend on the user's regional settings.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            Settings.GetInstance().LoadState();

            // The event is raised with BeginInvoke, so its handler runs asynchronously and cannot
            // hold up population.
            if (RestoreStartedEvent != null)
            {
                RestoreStartedEvent.BeginInvoke(null, null);
            }

            QuavaNix.QuavaNixMain.ShowTray();

            if (_restoreWorker.bIsColdStorageRestore)
            {
                CheckStartCSAbortFilesTimer();
            }

            SetCalculatingState();

            // PopulateFiles receives the form's current worker and whether an interrupted
            // cold-storage restore is being continued; the form is kept invisible and used only
            // for its population job.
            PopulateFiles _Populate = new PopulateFiles(_ThisForm._restoreWorker, ContinueOldCSRestore)   // instantiate a new populate files object
            {
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                Visible = false
            };


            _Populate.SetFilesToPopulate(filesToPopulate);
            _Populate.SetUserInfo(_ThisForm._UserInfo);

            // Showing and then hiding the form creates its window handle while leaving it off
            // screen, before population is started on it.
            _Populate.Show();
            _Populate.Hide();

            // The first attempt never forces cancellation of previous jobs; only a retry after the
            // 2042 fail reason can.
            _Populate.StartPopulating(false);

            // Once set, this stays true, so every later retry in the loop also force-cancels
            // previous jobs.
            bool bForceCancelPreviousJobs = false;

            isPopulating = true; // mark it as begun and currently running
            // Polls every 500 ms and checks the shared abort event first, then the failure flag.
            // On a failure, system backups abort at once. Fail reason 2042 either switches to
            // force-cancel or aborts, depending on IsForceCancelPreviousJobs. Every other failure
            // is simply retried. Failed is reset only after the retry has been started, so the
            // next pass sees the new attempt's state.
            while (_Populate.IsRunning())   // while the task is still running, wait for it to finish
            {
                if (IsAbort())
                {
                    _Populate.AbortJob();
                    break;
                }

                if (_Populate.Failed)   // if it failed when populating
                {
                    if (Settings.GetInstance().IsSystemBackup())
                    {
                        _Populate.AbortJob();
                        break;
                    }

                    if ((int)_Populate.FailReason == 2042)
                    {
                        if (IsForceCancelPreviousJobs())
                        {
                            bForceCancelPreviousJobs = true;
                            // Replacing the job ID map with an empty one drops the stored
                            // cold-storage job IDs before the forced retry.
                            _restoreWorker.sColdStorageJobIDs = new Dictionary<string, string>();
                        }
                        else
                        {
                            _Populate.AbortJob();
                            break;
                        }
                    }

                    _Populate.StartPopulating(bForceCancelPreviousJobs);
                    _Populate.Failed = false;
                }

                // These three log lines are written on every pass, so every half second while
                // population runs.
                CoreStaticMembers.ologger.LogToFile("Population still running. Waiting to finish");
                CoreStaticMembers.ologger.LogToFile("Failed: " + _Populate.Failed);
                CoreStaticMembers.ologger.LogToFile("ExitCode: " + _Populate.GetExitCode());

                Thread.Sleep(500);  // sleep for a half second while waiting for the task to finish
            }

            CoreStaticMembers.ologger.LogToFile("Population finished");
            isPopulating = false;
            // The exit code is read however the loop ended, whether normally or by break, and any
            // value other than None takes the failure branch.
            PopulateFiles.ExitCode _exitCode = _Populate.GetExitCode();

            if (_exitCode.ExitError != PopulateFiles.PopulationError.None)    // if there is an error code returned
            {
                CoreStaticMembers.ologger.LogToFile("Population failed with error code: " + _exitCode.ExitError);

                // A resumed cold-storage job that fails its integrity check is handled in one of
                // two ways. Interactive sessions and system backups discard the worker and the
                // stored cold-storage data, then still fall through to mark the restore aborted
                // and finalize it. Non-interactive runs that are not system backups close the UI
                // and the application and return without calling FinalizeRestore.
                if (ContinueOldCSRestore && _Populate.IsFailIntegrity()) 
                {
                    if (QuavaNix.QuavaNixMain.IsInteractive() || Settings.GetInstance().IsSystemBackup())
                    {
                        _restoreWorker.ClearWorker();   // clears the worker before clearing its associated data on disk
                        ClearCSData();
                    }
                    else
                    {
                        // service startup
                        CoreStaticMembers.ologger.LogError("Failed verifying job integrity, exiting application");

                        ForceCloseUI(false, true);
                        QuavaNix.QuavaNixMain.CloseApp();

                        return;
                    }
                }

                // Set for every error exit code except the non-interactive integrity case, which
                // returned above.
                _bPopulationAborted = true;
                CoreStaticMembers.ologger.LogToFile("Failed to populate files: " + _exitCode.ExitError);
                FinalizeRestore();
            }
            else
            {
                // From here on the form works with the worker that population produced, replacing
                // the one it was constructed with.
                _ThisForm._restoreWorker = _Populate.GetFinishedWorker();

                CoreStaticMembers.ologger.LogToFile("Filtering delta list");
                // The delta list is filtered before the file count below, which subtracts its
                // size.
                _restoreWorker.FilterDeltaList(false);
                CoreStaticMembers.ologger.LogToFile("Delta list filteration completed");
                // Files counted are the restore list minus the delta list entries, e.g. 120 listed
                // items and 20 delta entries give 100 files.
                _totalFilesCount = (ulong)(_restoreWorker.GetRestoreListSize() - _restoreWorker.GetDeltaListSize());
                CoreStaticMembers.ologger.LogToFile("Total files count: " + _totalFilesCount);
                // Download bytes weigh 70% and copy bytes 30%, the same weights ComputeProgress
                // applies to processed bytes. Example: 1000 bytes to copy and 400 to download give
                // 300 + 280 = 580.
                _totalRestoreSize = (ulong)((float)(0.3 * _restoreWorker.nTotalCopySize) + (float)(0.7 * _restoreWorker.nTotalDownloadSize));
                CoreStaticMembers.ologger.LogToFile("total restore size: " + _totalRestoreSize);

                // before staring restore, set the progress to zero and currenfile to empty
                ProgressInfo p = new ProgressInfo();
                // An Invalid record changes no byte counter in ComputeProgress but still passes
                // through its clamping and refresh logic, starting the bar from zero.
                p.type = ProgressInfo.ProgressType.Invalid;
                ComputeProgressDelegate d = ComputeProgress;
                // Invoke runs ComputeProgress on the form's thread and waits, as the SQL path does.
                this.Invoke(d, new object[] { new object[] { p } });


                // When an interrupted cold-storage restore is resumed, progress for items finished
                // before the interruption is rebuilt from the worker's finished list, so the bar
                // does not restart from zero.
                if (ContinueOldCSRestore)
                {
                    // verify files to set progress
                    CoreStaticMembers.ologger.LogToFile("Verifying CS restore files");
                    ulong totalDownloadedBytes = 0;
                    ulong totalCopiedBytes = 0;
                    ulong totalBLRestored = 0;
                    _totalFailedCount = 0;

                    CoreStaticMembers.ologger.LogToFile("Verifying finished items");
                    // For each finished item, download bytes are the fill size for ranged files
                    // and the compressed size otherwise, and copy bytes are the flat size.
                    // Block-source items also add the flat sizes of both parts of their delta
                    // entry. Failed items are counted only for file restores.
                    foreach (ulong fileID in _restoreWorker.GetFinishedItemsKeys())
                    {
                        RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(fileID);
                        CoreStaticMembers.ologger.LogToFile("File restore done: " + item.FilePath);

                        // downloaded bytes
                        ulong iItemSize = item.IsRangedFile ? item.FillSize : item.FileSizeCompressed;
                        totalDownloadedBytes += iItemSize;
                        totalCopiedBytes += item.FileSizeFlat;

                        CoreStaticMembers.ologger.LogToFile("Total download bytes finished: " + totalDownloadedBytes);
                        CoreStaticMembers.ologger.LogToFile("Total copy bytes finished: " + totalCopiedBytes);
                        if (item.IsBlockSource)
                        {
                            RestoreWorkers.DeltaItem dItem = _restoreWorker.GetItemFromDeltaListByID(fileID);
                            totalBLRestored += dItem.BlockSourceItem.FileSizeFlat + dItem.BLockItem.FileSizeFlat;

                            CoreStaticMembers.ologger.LogToFile("Total BL bytes finished: " + totalBLRestored);
                        }

                        RestoreWorkers.FinishedItems finItem;
                        finItem = _restoreWorker.GetFinishedItemById(fileID);
                        if ((finItem != null) && (!finItem.IsSuccess))
                        {
                            CoreStaticMembers.ologger.LogToFile("File failed to restore: " + finItem.ItemPath);
                            if (FilesRestore)
                            {
                                _totalFailedCount++;
                            }
                        }
                    } // for each finished file

                    System.Threading.Thread.Sleep(1000);

                    CoreStaticMembers.ologger.LogToFile("Updating restore UI values");
                    // Each rebuilt total is sent as one completed record with equal progress and
                    // total and a forced refresh. Invoke waits for each call, so the shared record
                    // is not changed for the next total while the previous one is still being
                    // applied. Download is sent even at zero bytes when items are finished.
                    if (totalDownloadedBytes > 0 || _restoreWorker.GetFinishedItemsCount() > 0)
                    {
                        p.type = ProgressInfo.ProgressType.Download;
                        p.ProgressSizeBytes = totalDownloadedBytes;
                        p.TotalFileSizeBytes = totalDownloadedBytes;
                        p.bComplete = true;
                        p.bForceRefresh = true;
                        this.Invoke(d, new object[] { new object[] { p } });
                    }
                    if (totalCopiedBytes > 0)
                    {
                        p.type = ProgressInfo.ProgressType.Copy;
                        p.ProgressSizeBytes = totalCopiedBytes;
                        p.TotalFileSizeBytes = totalCopiedBytes;
                        p.bComplete = true;
                        p.bForceRefresh = true;
                        this.Invoke(d, new object[] { new object[] { p } });
                    }
                    if (totalBLRestored > 0)
                    {
                        p.type = ProgressInfo.ProgressType.BLRestore;
                        p.ProgressSizeBytes = totalBLRestored;
                        p.TotalFileSizeBytes = totalBLRestored;
                        p.bComplete = true;
                        p.bForceRefresh = true;
                        this.Invoke(d, new object[] { new object[] { p } });
                    }
                }

                // == population finished, start restore; handle UI stuff
                CoreStaticMembers.ologger.LogToFile("Populating files finished. Start restore process");

                // StartRestore runs on a separate thread kept in _startRestoreThread, so this
                // method returns as soon as it is started.
                this._startRestoreThread = new Thread(new ThreadStart(StartRestore));
                this._startRestoreThread.Start();
            }
        }
        /// <summary>
        /// Same flow as StartPopulation, but for a SQL database restore. A failure is not aborted
        /// just because this is a system backup, the item count is fixed at one, and the total size
        /// also weighs database-restore bytes. The reset record is sent with Invoke, which waits.
        /// </summary>
        private void StartSQLPopulation(Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> SQLfilesToPopulate)
        {
            CoreStaticMembers.ologger.LogToFile("StartPopulation -- BEGIN");
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            Settings.GetInstance().LoadState();

            if (RestoreStartedEvent != null)
            {
                RestoreStartedEvent.BeginInvoke(null, null);
            }

            QuavaNix.QuavaNixMain.ShowTray();

            if (_restoreWorker.bIsColdStorageRestore)
            {
                CheckStartCSAbortFilesTimer();
            }

            SetCalculatingState();

            PopulateFiles _Populate = new PopulateFiles(_ThisForm._restoreWorker, ContinueOldCSRestore)   // instantiate a new populate files object
            {
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                Visible = false
            };


            _Populate.SetSQLFilesToPopulate(SQLfilesToPopulate);
            _Populate.SetUserInfo(_ThisForm._UserInfo);

            _Populate.Show();
            _Populate.Hide();

            _Populate.StartPopulating(false);

            bool bForceCancelPreviousJobs = false;

            isPopulating = true; // mark it as begun and currently running
            while (_Populate.IsRunning())   // while the task is still running, wait for it to finish
            {
                if (IsAbort())
                {
                    _Populate.AbortJob();
                    break;
                }

                if (_Populate.Failed)   // if it failed when populating
                {
                    if ((int)_Populate.FailReason == 2042)
                    {
                        if (IsForceCancelPreviousJobs())
                        {
                            bForceCancelPreviousJobs = true;
                            _restoreWorker.sColdStorageJobIDs = new Dictionary<string, string>();
                        }
                        else
                        {
                            _Populate.AbortJob();
                            break;
                        }
                    }

                    _Populate.StartPopulating(bForceCancelPreviousJobs);
                    _Populate.Failed = false;
                }

                CoreStaticMembers.ologger.LogToFile("Population still running. Waiting to finish");
                CoreStaticMembers.ologger.LogToFile("Failed: " + _Populate.Failed);
                CoreStaticMembers.ologger.LogToFile("ExitCode: " + _Populate.GetExitCode());

                Thread.Sleep(500);  // sleep for a half second while waiting for the task to finish
            }

            CoreStaticMembers.ologger.LogToFile("Population finished");
            isPopulating = false;
            PopulateFiles.ExitCode _exitCode = _Populate.GetExitCode();

            if (_exitCode.ExitError != PopulateFiles.PopulationError.None)    // if there is an error code returned
            {
                CoreStaticMembers.ologger.LogToFile("Population failed with error code: " + _exitCode.ExitError);

                if (ContinueOldCSRestore && _Populate.IsFailIntegrity())
                {
                    if (QuavaNix.QuavaNixMain.IsInteractive() || Settings.GetInstance().IsSystemBackup())
                    {
                        _restoreWorker.ClearWorker();   // clears the worker before clearing its associated data on disk
                        ClearCSData();
                    }
                    else
                    {
                        // service startup
                        CoreStaticMembers.ologger.LogError("Failed verifying job integrity, exiting application");

                        ForceCloseUI(false, true);
                        QuavaNix.QuavaNixMain.CloseApp();

                        return;
                    }
                }

                _bPopulationAborted = true;
                CoreStaticMembers.ologger.LogToFile("Failed to populate files: " + _exitCode.ExitError);
                FinalizeRestore();
            }
            else
            {
                _ThisForm._restoreWorker = _Populate.GetFinishedWorker();

                CoreStaticMembers.ologger.LogToFile("Filtering delta list");
                _restoreWorker.FilterDeltaList(false);
                CoreStaticMembers.ologger.LogToFile("Delta list filteration completed");
                // The whole database counts as one item.
                _totalFilesCount = 1;
                CoreStaticMembers.ologger.LogToFile("Total files count: " + _totalFilesCount);
                // Weights are 40% copy, 20% download and 40% database restore, the same split
                // ComputeProgress uses when FilesRestore is false. Example: 1000 bytes to copy,
                // 500 to download and 1000 to restore give 400 + 100 + 400 = 900.
                _totalRestoreSize = (ulong)((float)(0.4 * _restoreWorker.nTotalCopySize) + (float)(0.2 * _restoreWorker.nTotalDownloadSize) + (float)(0.4 * _restoreWorker.nTotalDBRestoreSize));
                CoreStaticMembers.ologger.LogToFile("total restore size: " + _totalRestoreSize);

                // before staring restore, set the progress to zero and currenfile to empty
                ProgressInfo p = new ProgressInfo();
                p.type = ProgressInfo.ProgressType.Invalid;
                ComputeProgressDelegate d = ComputeProgress;
                // As in the file path, Invoke blocks until the reset record has been processed.
                this.Invoke(d, new object[] { new object[] { p } });


                if (ContinueOldCSRestore)
                {
                    // verify files to set progress
                    CoreStaticMembers.ologger.LogToFile("Verifying CS restore files");
                    ulong totalDownloadedBytes = 0;
                    ulong totalCopiedBytes = 0;
                    ulong totalBLRestored = 0;
                    _totalFailedCount = 0;

                    CoreStaticMembers.ologger.LogToFile("Verifying finished items");
                    foreach (ulong fileID in _restoreWorker.GetFinishedItemsKeys())
                    {
                        RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(fileID);
                        CoreStaticMembers.ologger.LogToFile("File restore done: " + item.FilePath);

                        // downloaded bytes
                        ulong iItemSize = item.IsRangedFile ? item.FillSize : item.FileSizeCompressed;
                        totalDownloadedBytes += iItemSize;
                        totalCopiedBytes += item.FileSizeFlat;

                        CoreStaticMembers.ologger.LogToFile("Total download bytes finished: " + totalDownloadedBytes);
                        CoreStaticMembers.ologger.LogToFile("Total copy bytes finished: " + totalCopiedBytes);
                        if (item.IsBlockSource)
                        {
                            RestoreWorkers.DeltaItem dItem = _restoreWorker.GetItemFromDeltaListByID(fileID);
                            totalBLRestored += dItem.BlockSourceItem.FileSizeFlat + dItem.BLockItem.FileSizeFlat;

                            CoreStaticMembers.ologger.LogToFile("Total BL bytes finished: " + totalBLRestored);
                        }

                        RestoreWorkers.FinishedItems finItem;
                        finItem = _restoreWorker.GetFinishedItemById(fileID);
                        if ((finItem != null) && (!finItem.IsSuccess))
                        {
                            CoreStaticMembers.ologger.LogToFile("File failed to restore: " + finItem.ItemPath);
                            if (FilesRestore)
                            {
                                _totalFailedCount++;
                            }
                        }
                    } // for each finished file

                    System.Threading.Thread.Sleep(1000);

                    CoreStaticMembers.ologger.LogToFile("Updating restore UI values");
                    if (totalDownloadedBytes > 0 || _restoreWorker.GetFinishedItemsCount() > 0)
                    {
                        p.type = ProgressInfo.ProgressType.Download;
                        p.ProgressSizeBytes = totalDownloadedBytes;
                        p.TotalFileSizeBytes = totalDownloadedBytes;
                        p.bComplete = true;
                        p.bForceRefresh = true;
                        this.Invoke(d, new object[] { new object[] { p } });
                    }
                    if (totalCopiedBytes > 0)
                    {
                        p.type = ProgressInfo.ProgressType.Copy;
                        p.ProgressSizeBytes = totalCopiedBytes;
                        p.TotalFileSizeBytes = totalCopiedBytes;
                        p.bComplete = true;
                        p.bForceRefresh = true;
                        this.Invoke(d, new object[] { new object[] { p } });
                    }
                    if (totalBLRestored > 0)
                    {
                        p.type = ProgressInfo.ProgressType.BLRestore;
                        p.ProgressSizeBytes = totalBLRestored;
                        p.TotalFileSizeBytes = totalBLRestored;
                        p.bComplete = true;
                        p.bForceRefresh = true;
                        this.Invoke(d, new object[] { new object[] { p } });
                    }
                }

                // == population finished, start restore; handle UI stuff
                CoreStaticMembers.ologger.LogToFile("Populating files finished. Start restore process");

                this._startRestoreThread = new Thread(new ThreadStart(StartRestore));
                this._startRestoreThread.Start();
            }
        }
        /// <summary>
        /// A zero timeout makes this a non-blocking check of whether the abort event has been set.
        /// </summary>
        private bool IsAbort()
        {
            return _abortEvent.WaitOne(0);
        }
        #endregion

        #region ProgressUpdate
        /// <summary>
        /// Folds one progress record into running byte totals. Each file's last reported download,
        /// copy and database-restore values are kept in _currentFilesProgress, and only the growth
        /// since then is added, so repeated reports of the same file do not count twice. The sum is
        /// weighted into _totalSizeProcessed, clamped, and pushed to the UI at a throttled rate.
        /// All work runs under LockProgress, and any exception is swallowed.
        /// </summary>
        private void ComputeProgress(object[] obj)
        {
            try
            {
                lock (LockProgress)
                {
                    ProgressInfo p = (ProgressInfo)obj[0];
                    if (p == null) return;
                    // A result of 0 means there is no mapped ID, and the record's own fileId is
                    // used instead.
                    ulong trueFileID = _restoreWorker.GetFileIdFromOffset(p.fileId);
                    if (trueFileID == 0)
                        trueFileID = p.fileId;
                    // Download records are kept under their own ID, the others under the mapped one.
                    ulong progressKey = p.type == ProgressInfo.ProgressType.Download ? p.fileId : trueFileID;

                    // _restoreStatusCount holds the record's Count minus one per file, added only
                    // the first time a Count of at least one is seen; a Count below one removes
                    // the file. UpdateProgressUI treats an empty map as no active cold-storage
                    // transfer when it shows the speed.
                    if (p.Count >= 1 && !_restoreStatusCount.ContainsKey(trueFileID))
                    {
                        _restoreStatusCount.Add(trueFileID, p.Count - 1);
                    }
                    else if (p.Count < 1)
                    {
                        try
                        {
                            if (_restoreStatusCount.ContainsKey(trueFileID))
                                _restoreStatusCount.Remove(trueFileID);
                        }
                        catch
                        {

                        }
                    }

                    // Such a record is dropped after the status map update but before any byte
                    // counter changes.
                    if (p.ProgressSizeBytes > p.TotalFileSizeBytes) // if the file is finished, do not do anything
                        return;

                    // For a known file, only the growth since its stored value is added. Example:
                    // a copy last reported at 300 bytes and now at 800 adds 500 to
                    // _currentCopyBytes and stores 800.
                    if (_currentFilesProgress.ContainsKey(progressKey))   // if the progress exists already
                    {
                        if (p.fileName != null)
                        {
                            try
                            {
                                string sFileName = p.fileName;
                                // Names of files still in progress are collected once each;
                                // completed records and empty names are not added. A non-empty
                                // _restoreNames keeps the bar below 100 percent further down.
                                lock (_restoreNames) // whether downloading or copying, update the filename if it does not exist already
                                {
                                    if (!_restoreNames.Contains(sFileName) && !p.bComplete && sFileName != "")
                                    {
                                        _restoreNames.Add(sFileName);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        switch (p.type)
                        {
                            case ProgressInfo.ProgressType.Copy:
                                {
                                    ProgressBytes tempProgress;
                                    _currentFilesProgress.TryGetValue(trueFileID, out tempProgress);
                                    if (tempProgress == null) tempProgress = new ProgressBytes();

                                    // copyphase progress
                                    long copiedSize = (long)(p.ProgressSizeBytes - tempProgress.LastCopyProgress);
                                    if (copiedSize < 0) // happens in restore to file with resume upload, reverse to file exists not resumable, /* seek to zero to start revert from zero */ ommited for better progress this time
                                        break;
                                    // A report below the stored value leaves both the total and
                                    // the stored value unchanged, so the next report is measured
                                    // against the older, higher value.
                                    _currentCopyBytes += (ulong)copiedSize;
                                    tempProgress.LastCopyProgress = p.ProgressSizeBytes;
                                    // A completed file leaves the map, so a later record for the
                                    // same ID would start as a new entry and add its full size.
                                    if (p.bComplete) // this is for files that are restored directly to hdd from otd files, their progress reaches 100% only here
                                    {
                                        try
                                        {
                                            _currentFilesProgress.Remove(trueFileID);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                        _currentFilesProgress[trueFileID] = tempProgress;
                                }
                                break;
                            case ProgressInfo.ProgressType.BLRestore:
                                {
                                    ProgressBytes tempProgress;
                                    _currentFilesProgress.TryGetValue(trueFileID, out tempProgress);
                                    if (tempProgress == null) tempProgress = new ProgressBytes();

                                    // copypase progress
                                    long copiedSize = (long)(p.ProgressSizeBytes - tempProgress.LastCopyProgress);
                                    if (copiedSize < 0) // happens in restore to file with resume upload, reverse to file exists not resumable, /* seek to zero to start revert from zero */ ommited for better progress this time
                                        break;

                                    _currentCopyBytes += (ulong)copiedSize;
                                    tempProgress.LastCopyProgress = p.ProgressSizeBytes;
                                    if (p.bComplete) // this is for files that are restored directly to hdd from otd files, their progress reaches 100% only here
                                    {
                                        try
                                        {
                                            _currentFilesProgress.Remove(trueFileID);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                        _currentFilesProgress[trueFileID] = tempProgress;
                                }
                                break;
                            case ProgressInfo.ProgressType.Download:
                                {
                                    ProgressBytes tempProgress;
                                    _currentFilesProgress.TryGetValue(p.fileId, out tempProgress);
                                    if (tempProgress == null) tempProgress = new ProgressBytes();

                                    // downloadphase progress

                                    long downloadSize = (long)(p.ProgressSizeBytes - tempProgress.LastDownloadProgress);
                                    // Unlike the copy and database cases, a zero difference also
                                    // stops here, so the stored value is written only when it
                                    // grows.
                                    if (downloadSize <= 0)
                                        break;

                                    _currentDownloadBytes += (ulong)downloadSize;
                                    tempProgress.LastDownloadProgress = p.ProgressSizeBytes;
                                    _currentFilesProgress[p.fileId] = tempProgress;
                                }
                                break;
                            case ProgressInfo.ProgressType.DBRestore:
                                {
                                    ProgressBytes tempProgress;
                                    _currentFilesProgress.TryGetValue(trueFileID, out tempProgress);
                                    if (tempProgress == null) tempProgress = new ProgressBytes();

                                    // copypase progress

                                    long dbrestoredSize = (long)(p.ProgressSizeBytes - tempProgress.LastDBRestoreProgress);
                                    if (dbrestoredSize < 0) // happens in restore to file with resume upload, reverse to file exists not resumable, /* seek to zero to start revert from zero */ ommited for better progress this time
                                        break;
                                    // Database-restore growth has its own counter, which the
                                    // weighting below uses only for database restores.
                                    _currentDBRestoredBytes += (ulong)dbrestoredSize;

                                    tempProgress.LastDBRestoreProgress = p.ProgressSizeBytes;
                                    if (p.bComplete) // this is for files that are restored directly to hdd from otd files, their progress reaches 100% only here
                                    {
                                        try
                                        {
                                            _currentFilesProgress.Remove(trueFileID);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                        _currentFilesProgress[trueFileID] = tempProgress;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    else    // if it does not exist, add a new record
                    {
                        // On the first record for a file, its whole reported size is added to the
                        // matching total, because nothing was counted for it before. The entry is
                        // stored only when the record is not complete, so a completed first report
                        // is counted once and leaves no entry. Invalid and other types add nothing
                        // but are still stored while incomplete.
                        ProgressBytes newProgress = new ProgressBytes();
                        if (p.type == ProgressInfo.ProgressType.Download)
                        {
                            newProgress.LastDownloadProgress = p.ProgressSizeBytes;
                            _currentDownloadBytes += p.ProgressSizeBytes;
                        }
                        else if (p.type == ProgressInfo.ProgressType.Copy)
                        {
                            newProgress.LastCopyProgress = p.ProgressSizeBytes;
                            _currentCopyBytes += p.ProgressSizeBytes;
                        }
                        else if (p.type == ProgressInfo.ProgressType.BLRestore)
                        {
                            newProgress.LastCopyProgress = p.ProgressSizeBytes;
                            _currentCopyBytes += p.ProgressSizeBytes;
                        }
                        else if (p.type == ProgressInfo.ProgressType.DBRestore)
                        {
                            newProgress.LastDBRestoreProgress = p.ProgressSizeBytes;
                            _currentDBRestoredBytes += p.ProgressSizeBytes;
                        }

                        if (!p.bComplete)
                            _currentFilesProgress[progressKey] = newProgress;
                    }

                    // compute the total percent processed
                    if (FilesRestore)
                    {
                        // File restores weigh download 70% and copy 30%, matching
                        // _totalRestoreSize from StartPopulation; e.g. 400 downloaded and 1000
                        // copied bytes give 280 + 300 = 580.
                        _totalSizeProcessed = (ulong)(float)(0.7 * _currentDownloadBytes);
                        _totalSizeProcessed += (ulong)(float)(0.3 * _currentCopyBytes);
                    }
                    else
                    {
                        // Database restores use 20% download, 40% copy and 40% database restore,
                        // matching StartSQLPopulation.
                        _totalSizeProcessed = (ulong)(float)(0.2 * _currentDownloadBytes);
                        _totalSizeProcessed += (ulong)(float)(0.4 * _currentCopyBytes);
                        _totalSizeProcessed += (ulong)(float)(0.4 * _currentDBRestoredBytes);
                    }

                    // calculate the current amount of files processed
                    if (p.bComplete) // if the file is finished, calculate the new progress
                    {
                        // The finished count is refreshed only on completed records. It is taken
                        // from the worker's finished list for file restores and is always 0 for
                        // database restores.
                        lock (FinishedCountLock)
                        {
                            if (!FilesRestore)
                            {
                                _totalItemsFinished = 0;
                            }
                            else
                            {
                                _totalItemsFinished = (ulong)(_restoreWorker == null ? 0 : _restoreWorker.GetFinishedItemsCount());
                            }
                        }
                    }


                    // make sure that the finished items total does not go beyond the count of files to restore
                    if ((_totalSizeProcessed > _totalRestoreSize) || (_totalItemsFinished > _totalFilesCount))
                    {
                        // Bytes beyond the total, or more finished items than files, pin the
                        // processed size to the total, which shows as 100 percent.
                        _totalSizeProcessed = _totalRestoreSize;
                    }

                    // cap the progress to 99 percent if all files are not finished
                    else if (_totalItemsFinished != _totalFilesCount || _restoreNames.Count > 0)
                    {
                        // While files are unfinished or names are still listed, progress above 98%
                        // is held at 99%. Example: a total of 10000 with 9850 processed gives
                        // 0.985, so 9900 is used.
                        if (((double)_totalSizeProcessed / _totalRestoreSize) > 0.98d)
                            _totalSizeProcessed = (ulong)(float)(0.99 * _totalRestoreSize);
                    }

                    #region Progress Refresh
                    // compute interval counter as not to compute all the time and so slow the system down
                    int records = ((2000) / (Environment.ProcessorCount > 4 ? 4 : Environment.ProcessorCount));
                    double intervalms = records;
                    DateTime now = DateTime.Now;
                    TimeSpan interval = new TimeSpan(0, 0, 0, 0, (int)intervalms);
                    if (now >= _lastProgress + interval || p.bForceRefresh)
                    {
                        // upon closing the form, do not update the UI

                        if (!_bFormClosing)
                        {
                            UpdateProgressDel d = UpdateProgressUI;
                            this.Invoke(d, new object[] { new object[] { _totalSizeProcessed, p } });
                            // _lastProgress advances only when the UI was actually updated, so a
                            // refresh skipped while the form closes does not restart the interval.
                            _lastProgress = now;
                        }
                    }
                    #endregion
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Keeps the latest speed under SpeedLock for UpdateProgressUI to read. Negative or NaN
        /// values become 0 and fractions are truncated, e.g. 1536.9 gives 1536.
        /// </summary>
        private void UpdateDownloadSpeed(double dSpeedinBytes)
        {
            try
            {
                lock (SpeedLock)
                {
                    if (dSpeedinBytes < 0 || Double.IsNaN(dSpeedinBytes))
                        dSpeedinBytes = 0;
                    _downloadSpeed = (ulong)dSpeedinBytes;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Redraws the labels, bar and tray from the processed size in obj[0] and the record in
        /// obj[1], which may be null, then refreshes the QuavaNix.RestoreProgress snapshot that
        /// GetProgressStats returns.
        /// </summary>
        private void UpdateProgressUI(object[] obj)
        {
            try
            {
                lock (LockProgress)
                {
                    ulong _progressSizeBytes = (ulong)obj[0];
                    ProgressInfo p = (ProgressInfo)obj[1];

                    // The size percent is processed times 100 over the total. With a total of 0
                    // the divisor becomes processed times 100, e.g. 500 processed gives
                    // 50000/50000 = 1 percent. Any processed bytes show at least 1 percent.
                    int iOverallProcessed = (int)(_progressSizeBytes * 100 / ((float)(_totalRestoreSize > 0 ? _totalRestoreSize : _progressSizeBytes * 100)));
                    if (iOverallProcessed < 0)
                        iOverallProcessed = 0;
                    if (iOverallProcessed == 0 && _totalSizeProcessed > 0)
                        iOverallProcessed = 1;
                    // The item percent is worked out the same way from finished and total file
                    // counts, e.g. 4 of 10 gives 40.
                    int iTotalItemsInOverallPercent = (int)(_totalItemsFinished * 100 / ((float)(_totalFilesCount > 0 ? _totalFilesCount : (_totalItemsFinished * 100))));
                    if (iTotalItemsInOverallPercent < 0)
                        iTotalItemsInOverallPercent = 0;
                    if (iTotalItemsInOverallPercent == 0 && _totalSizeProcessed > 0)
                        iTotalItemsInOverallPercent = 1;
                    // File restores blend 70% size and 30% items: 50% of bytes and 4 of 10 files
                    // give 0.35 + 0.12 = 0.47, shown as 47% and drawn as 47% of the inner panel
                    // width. Database restores use the size percent alone.
                    double progressVal;
                    if (FilesRestore)
                        progressVal = ((0.7) * (((double)iOverallProcessed) / 100)) + (((double)iTotalItemsInOverallPercent / 100) * (0.3));
                    else
                        progressVal = (((double)iOverallProcessed) / 100);
                    int refreshVal = (int)(progressVal * panelProgressBarInner.Width);
                    lblRestoreProgress.Text = string.Format("{0}%", (int)Math.Floor(progressVal * 100));
                    // For database restores the status shows the server name and the second cell
                    // of the first selected row in dgvDatabases instead of a file name.
                    if (p != null)
                    {
                        if (FilesRestore)
                            lblFileNameStatus.Text = GetStatusString(p.fileName);
                        else
                            lblFileNameStatus.Text = _restoreWorker.SQLOptions.ServerName + "/" + dgvDatabases.SelectedRows[0].Cells[1].Value;
                    }
                    // The size label and the snapshot use 99% of the processed size whenever it
                    // exceeds nTotalCopySize, and show it against nTotalCopySize as the total.
                    ulong llOverallProcessed = _totalSizeProcessed > _restoreWorker.nTotalCopySize ? (ulong)(_totalSizeProcessed * 0.99) : _totalSizeProcessed;
                    string sCountFinished = string.Format("{0}/{1}", _totalItemsFinished, _totalFilesCount);
                    lblRestoredFilesCount.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), sCountFinished);
                    lblRestoreSize.Text = string.Format("{0}/{1}", GHelper.SizeFormat(llOverallProcessed), GHelper.SizeFormat(_restoreWorker.nTotalCopySize));
                    // Speed is refreshed only on download records. For cold-storage restores it is
                    // forced to 0 when no status counts or file names are tracked or the job is
                    // idle, and a 0 speed shows the not-available text.
                    if ((p != null) && p.type == ProgressInfo.ProgressType.Download)
                    {
                        lock (SpeedLock)
                        {
                            if (_restoreWorker.bIsColdStorageRestore)
                            {
                                if (_restoreStatusCount.Count == 0 || _restoreNames.Count == 0 || _isColdStorageIdle)
                                    _downloadSpeed = 0;
                            }

                            lblRestoreSpeed.Text = (_downloadSpeed > 0) ? GHelper.SpeedFormat(_downloadSpeed) : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
                        }
                    }
                    lblFailedCount.Text = string.Format(GHelper.GetResourceString("IDS_FILES_COUNT", true), _totalFailedCount);
                    // Animates the bar over 200 ms, starting 10 px left of the inner panel and 10
                    // px wider than the computed width, so the extra width covers that offset.
                    Transitions.Transition transition = new Transitions.Transition(new Transitions.TransitionType_Linear(200));
                    transition.add(panelProgressBar, "Width", refreshVal + 10);
                    transition.add(panelProgressBar, "Left", panelProgressBarInner.Left - 10);
                    transition.run();

                    // The snapshot object is created here the first time if it is still null, and
                    // then filled on every update.
                    if (_progressSet == null)
                        _progressSet = new QuavaNix.RestoreProgress();
                    _progressSet.progressState = QuavaNix.RestoreProgressState.Running;
                    _progressSet.CurrentFile = p != null ? p.fileName : "";
                    _progressSet.FailedCount = _totalFailedCount;
                    _progressSet.FinishedCount = _totalItemsFinished;
                    _progressSet.TotalCount = _totalFilesCount;
                    _progressSet.ProgressPercentage = iOverallProcessed;
                    _progressSet.FinishedSize = llOverallProcessed;
                    _progressSet.TotalSize = _restoreWorker.nTotalCopySize;
                    lock (SpeedLock)
                    {
                        _progressSet.Speed = _downloadSpeed;
                    }
                }

                // The tray is refreshed after every UI update, outside LockProgress.
                QuavaNix.QuavaNixMain.ShowTray();
            }
            catch (Exception)
            {
            }
        }

        #endregion
        /// <summary>
        /// Returns true when the restore is already aborted or becomes aborted, and false when the
        /// user declines. System backups skip the confirmation. The shared event is set first,
        /// which ends the population polling loops on their next pass, and then the worker and the
        /// download handler are stopped.
        /// </summary>
        public bool AbortRestoreAndClose()
        {
            if (IsAbort()) return true;
            if (!Settings.GetInstance().IsSystemBackup())
            {
                if (DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ABORT_WARNING", true), GHelper.GetResourceString("APP_TITLE", true),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1))
                    return false;
            }

            if (_abortEvent != null)
            {
                _abortEvent.Set();
            }
            if (_restoreWorker != null)
            {
                _restoreWorker.AbortWorker();
            }
            if (_downloadHandler != null)
            {
                _downloadHandler.vDownloadAbort(false);
            }
            return true;
        }
        /// <summary>
        /// Returns the snapshot last filled by UpdateProgressUI, or null if none has been created
        /// yet.
        /// </summary>
        public QuavaNix.RestoreProgress GetProgressStats()
        {
            return _progressSet;
        }


    }
}
