/*
 * Feeds the restore's downloads in batches, sets up this form's restore panels and writes the HTML
 * restore report. DownloadFeeder walks the restore keys in order and verifies each item. It saves
 * the item's cache and delta locations back into the worker's lists, then either queues a server
 * download or points the item at a matching hybrid copy. When the queue reaches the per-batch cap
 * or the last key is seen, it starts a new DownloadHandler on its own thread running DoDownload.
 * It then blocks until the batch countdown, the retry event or the abort event fires. The panel
 * initializers reset the shared progress counters and fill labels from resource strings, and
 * BuildRestoreLog writes the report that BtnShowLogClick opens, which ShowLog reaches from other
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using LanreNor;
using GenieLog;
using ZetaLongPaths;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Runs on a worker thread and blocks on wait handles, so it must not be called on the UI
        /// thread. It returns after the last key's batch ends, or at once when the abort event wins
        /// the wait.
        /// </summary>
        private void DownloadFeeder()
        {
            // Sets the culture for this worker thread before anything is formatted, so the dates
            // and numbers written to the log below do not depend on the user's regional settings.
            Thread.CurrentThread.CurrentCulture= new CultureInfo(string.Empty);

            CoreStaticMembers.ologger.LogToFile("Begin Download feed");

            #region Variables

            // DownloadList holds the current batch of server downloads. HybridList holds items
            // served from a local hybrid copy, keyed by restore ID. The download thread gets both
            // as its input.
            var DownloadList = new List<RestoreWorkers.DownloadFileInfo>();
            var HybridList = new Dictionary<UInt64, RestoreFileInfoItem>();

            List<UInt64> TotalRestoreKeys = _restoreWorker.GetRestoreListKeys();

            // The last key marks where the final, partly filled batch must be flushed. An empty
            // key list makes this index -1, and it throws.
            var lastId = TotalRestoreKeys[TotalRestoreKeys.Count - 1];

            var settings = Settings.GetInstance();
            // Loads the shared settings instance with the machine's account credentials. Each new
            // DownloadHandler gets this instance through SetSettings.
            settings.LoadOnlineSettings(_restoreWorker.GetMachineInfo().AccountEmail,
                    _restoreWorker.GetMachineInfo().AccountPassWord,
                    _restoreWorker.GetMachineInfo().MachineGUID,
                    "",
                    String.Empty,
                    string.Empty,
                    null);

            #endregion

            CoreStaticMembers.ologger.LogToFile("Total files to restore: " + TotalRestoreKeys.Count);
            var currentCount = 0;
            foreach (var restoreId in TotalRestoreKeys)
            {
                CoreStaticMembers.ologger.LogToFile("Is last file reached: " + (restoreId == lastId));


                // Counts keys visited, including skipped ones, so the "processed"/"remaining" log
                // lines match positions in TotalRestoreKeys.
                currentCount++;
                var fileItem = _restoreWorker.GetItemInRestoreListByID(restoreId);

                // Added lock for the verification because ... some tests on bv result where bv was false and should have been true
                RestoreWorkers.DownloadVerificationError error;
                lock (_lockVerify)
                {
                    // VerifyFileDownload takes the item by ref, so fileItem may come back updated.
                    // That is why it is saved to the restore list just below when verification
                    // fails.
                    error = _restoreWorker.VerifyFileDownload(ref fileItem, false);
                }

                // Any non-Ok result means no download is queued for this key. The item is still
                // saved, and the key can still trigger a batch flush below.
                if (error != RestoreWorkers.DownloadVerificationError.Ok)
                {
                    // save or update
                    _restoreWorker.AddOrUpdateItemInRestoreList(restoreId, fileItem, true);

                    // A local file that changed or is newer counts as skipped. Every other failure
                    // is reported with code Ok but error ComputeHashFail. DownloadComplete is
                    // called only if the item is not already marked finished, so it is not
                    // reported twice.
                    var bv = error == RestoreWorkers.DownloadVerificationError.FileExistsAndChanged ||
                             error == RestoreWorkers.DownloadVerificationError.FileIsNewer;
                    if (!_restoreWorker.IsItemRestoreFinished(restoreId))
                        DownloadComplete(
                            bv ? DalvoniaErrorCodes.FileSkipped : DalvoniaErrorCodes.Ok,
                            restoreId,
                            bv ? RestoreErrors.FileSkipped : RestoreErrors.ComputeHashFail, false);

                    // Only skipped ranged files are added to the abort list.
                    if (bv && fileItem.IsRangedFile)
                        AddCSFileToAbortList(restoreId);

                    if (error == RestoreWorkers.DownloadVerificationError.HashExists) // no need to do anything with that file
                    {
                        CoreStaticMembers.ologger.LogToFile("No need to download file: " + fileItem.FilePath);
                        // Skipping straight to the next key is allowed only before the last key.
                        // The last key must fall through to the batch check so the pending batch
                        // is still sent.
                        if (restoreId != lastId)
                            continue;
                    }
                }
                // Even a verified item is not downloaded when its flat or compressed size is zero.
                // As above, the last key still falls through to flush the batch.
                if (error == RestoreWorkers.DownloadVerificationError.Ok && (fileItem.FileSizeFlat == 0 || fileItem.FileSizeCompressed == 0))
                {
                    CoreStaticMembers.ologger.LogError("0byte file found its way to download feeder. Skipping: " + fileItem.FilePath);
                    if (restoreId != lastId)
                        continue;
                }
                else if (error == RestoreWorkers.DownloadVerificationError.Ok)
                {
                    #region If file is available for download

                    // Downloads go to the cache folder under a file named after the restore ID,
                    // e.g. ID 42 is written to cache folder + "42".
                    var d = new RestoreWorkers.DownloadFileInfo
                    {
                        sURL = fileItem.DownloadURL,
                        fileID = restoreId,
                        size = fileItem.FileSizeCompressed,
                        sDownloadDestination = _restoreWorker.Options.sDownloadCacheFolder + restoreId.ToString()
                    };

                    // For a non-file restore the cache folder comes from SQLOptions instead,
                    // joined with a path combine rather than plain concatenation.
                    if (!_restoreWorker.IsFilesRestore) //this is for update !!!restore cache
                    {
                        d.sDownloadDestination = ZlpPathHelper.Combine(_restoreWorker.SQLOptions.sDownloadCacheFolder, restoreId.ToString());
                    }

                    //file restore destination
                    fileItem.TempCacheLocation = d.sDownloadDestination;

                    #region Block level

                    // Block items also get a per-item delta folder: the cache folder, then
                    // "DeltaCache", then the restore ID, with AddBS applied between the pieces.
                    if (fileItem.IsBlockFile || fileItem.IsBlockSource) // This is a filled file that will have to be rebuilt
                    {
                        fileItem.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                        fileItem.TempDeltaRepository = PathHelper.AddBS(fileItem.TempDeltaRepository);
                        fileItem.TempDeltaRepository += "DeltaCache";
                        fileItem.TempDeltaRepository = PathHelper.AddBS(fileItem.TempDeltaRepository);
                        fileItem.TempDeltaRepository += restoreId.ToString();

                        if (fileItem.IsBlockSource)
                        {
                            // A block source's delta entry is keyed by its own restore ID. Its
                            // BlockSourceItem gets the same cache and delta paths, and the entry
                            // is written back.
                            var delta = _restoreWorker.GetItemFromDeltaListByID(restoreId);
                            if (delta != null)
                            {
                                delta.BlockSourceItem.TempDeltaRepository = fileItem.TempDeltaRepository;
                                delta.BlockSourceItem.TempCacheLocation = fileItem.TempCacheLocation;
                                _restoreWorker.AddOrUpdateItemInDeltaList(restoreId, delta, true);
                            }
                        }
                        else if (fileItem.IsBlockFile) // Fill data from the delta list in the fileinfo item
                        {
                            // A block file's delta entry is keyed by a hash of the item's
                            // FilePath, not by its restore ID. The same hash is used to look the
                            // entry up and to write it back.
                            var blockSourceHash = Platform.ComputeHash(fileItem.FilePath);
                            var delta = _restoreWorker.GetItemFromDeltaListByID(blockSourceHash);
                            if (delta != null)
                            {
                                delta.BLockItem.TempDeltaRepository = fileItem.TempDeltaRepository;
                                delta.BLockItem.TempCacheLocation = fileItem.TempCacheLocation;
                                _restoreWorker.AddOrUpdateItemInDeltaList(blockSourceHash, delta, true);
                            }
                        }
                    }

                    #endregion

                    CoreStaticMembers.ologger.LogToFile(string.Format("Downloading file: \"{0}\" to \"{1}\"", fileItem.FilePath, fileItem.TempCacheLocation));
                    if (fileItem.IsBlockFile || fileItem.IsBlockSource)
                        CoreStaticMembers.ologger.LogToFile(string.Format("Block level file will be temporarily stored in: {0}", fileItem.TempDeltaRepository));
                    // Saves TempCacheLocation and, for block items, TempDeltaRepository on the
                    // restore list before the hybrid check may override the cache location.
                    _restoreWorker.AddOrUpdateItemInRestoreList(restoreId, fileItem, true);

                    #region File exists in Hybrid folder and is the same as on the server

                    var bv = false;
                    // Hybrid reuse needs the hybrid option on and a hybrid location set. Version
                    // restores are excluded.
                    if (_restoreWorker.Options.sRestoreHybrid && !String.IsNullOrEmpty(_restoreWorker.Options.sHybridLocation)) //hybrid !!!
                        if (!_restoreWorker.IsVersionRestore) // ignore if version restore (at the moment the following will not work since version restore dates will be different, set at the time of restore not drobox time)
                        {
                            var sHybridPath = _restoreWorker.GetHybridPath(fileItem);

                            if (ZlpIOHelper.FileExists(sHybridPath))
                            {
                                var hybridFi = new ZlpFileInfo(sHybridPath);
                                CoreStaticMembers.ologger.LogToFile("hybrid file Modification date:  " + hybridFi.LastWriteTime.ToShortDateString() + " " +
                                                                    hybridFi.LastWriteTime.ToShortTimeString());
                                CoreStaticMembers.ologger.LogToFile("server file Modification date:  " + fileItem.ModDate.ToShortDateString() + " " + fileItem.ModDate.ToShortTimeString());

                                // The hybrid copy is used only if its last write time is within
                                // 300 seconds of the server's ModDate, in either direction.
                                // Example: hybrid 10:00:00 vs server 10:04:10 gives 250 s, so it
                                // is used. Server 10:06:00 gives 360 s, so the server file is
                                // downloaded.
                                var secsdiff = Math.Abs((hybridFi.LastWriteTime - fileItem.ModDate).TotalSeconds);
                                CoreStaticMembers.ologger.LogToFile("Time diff in secs between files = " + secsdiff);

                                if (secsdiff <= 300) // 5 minutes
                                {
                                    bv = true;
                                    // The item's copy source becomes the hybrid file itself.
                                    // DeleteAfterCopy is cleared, and the item joins HybridList
                                    // instead of the download batch. HybridList.Add throws if the
                                    // same restore ID is added twice.
                                    fileItem.TempCacheLocation = sHybridPath;
                                    fileItem.DeleteAfterCopy = false;
                                    _restoreWorker.AddOrUpdateItemInRestoreList(restoreId, fileItem, true);
                                    HybridList.Add(restoreId, fileItem);
                                }
                                else
                                    CoreStaticMembers.ologger.LogToFile("Time difference between files is too high. Will revert to server file and skip hybrid");
                            }
                        }
                    #endregion

                    if (!bv) // skip if file already exists in hybrid
                    {
                        CoreStaticMembers.ologger.LogToFile("Adding file to download list: " + d.sDownloadDestination);
                        CoreStaticMembers.ologger.LogToFile("Download file size: " + d.size);
                        DownloadList.Add(d);
                        CoreStaticMembers.ologger.LogToFile("download list size: " + DownloadList.Count);
                    }

                    #endregion
                }

                // A batch is sent when the download queue reaches MAX_FILES_PER_DOWNLOAD or the
                // last key is reached. Hybrid items do not count toward the cap.
                if (DownloadList.Count == RestoreWorkers.MAX_FILES_PER_DOWNLOAD || restoreId == lastId)
                {
                    #region When we need to download files

                    if (DownloadList.Count > 0 || HybridList.Count > 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Batch download list count: " + DownloadList.Count);
                        CoreStaticMembers.ologger.LogToFile("Hybrid list count: " + HybridList.Count);

                        CoreStaticMembers.ologger.LogToFile("Total files processed so far: " + currentCount);
                        CoreStaticMembers.ologger.LogToFile("Total files remaining: " + (TotalRestoreKeys.Count - currentCount));

                        // redo current batch
                        var bRedo = false;
                        // Each pass runs the current batch once. A retry signal prunes finished
                        // items and repeats the loop with what is left.
                        do
                        {
                            #region Abort previous/initiate thread

                            // Only one download thread may run at a time. A live one is told to
                            // abort through its handler, then aborted and joined before a new
                            // handler replaces it.
                            if (_downloadThread != null && _downloadThread.IsAlive)
                            {
                                CoreStaticMembers.ologger.LogToFile("Aborting previous download thread");
                                if (_downloadHandler != null)
                                    _downloadHandler.vDownloadAbort(true);

                                _downloadThread.Abort();
                                _downloadThread.Join();

                                CoreStaticMembers.ologger.LogToFile("Done aborting previous download thread");
                            }

                            CoreStaticMembers.ologger.LogToFile("Initializing new download handler");
                            _downloadHandler = null;
                            GC.Collect(); // fix for out of memory exceptions

                            // Every pass gets a new handler with the restore flags, settings and
                            // event subscriptions. The old handler's subscriptions are not carried
                            // over, so events from the new batch reach this form through these
                            // handlers only.
                            _downloadHandler = new DownloadHandler();
                            _downloadHandler.IsRestore = true;
                            _downloadHandler.IsRemoteRestore = _restoreWorker.IsRemoteRestore;
                            _downloadHandler.MultiThreadedDownload = _restoreWorker.MultiThreadedDownload;
                            settings._Configurations.TempServiceURL = _restoreWorker.TempServer;
                            _downloadHandler.SetSettings(settings);
                            _downloadHandler.eventDownloadComplete += DownloadComplete;
                            _downloadHandler.eventDownloadProgress += DownloadProgress;
                            _downloadHandler.eventDownloadError += DownloadError;
                            _downloadHandler.ReportSpeedEvent += UpdateDownloadSpeed;
                            CoreStaticMembers.ologger.LogToFile("Done initializing new download handler");

                            // The countdown starts at the number of items handed to DoDownload,
                            // e.g. 20 downloads plus 3 hybrid items gives 23. Its handle is the
                            // first entry in the wait array, so WaitAny returning 0 means this
                            // batch has ended.
                            _downloadBatchEvent = new GCountdownEvent(DownloadList.Count + HybridList.Count);
                            CoreStaticMembers.ologger.LogToFile("Download batch event count: " + (DownloadList.Count + HybridList.Count));
                            // The lambda captures DownloadList and HybridList themselves, not
                            // copies. The feeder edits or clears them only after the batch has
                            // ended or the thread has been stopped.
                            _downloadThread = new Thread(() =>
                            {
                                DoDownload(DownloadList, HybridList); // service transactions are slow
                            });
                            _downloadThread.Start();

                            #endregion

                            //wait either for current batch to finish
                            //or retry for current batch
                            //or abort! abort = signal + end this processs

                            #region Wait action



                            var waitHandles = new[]
                            {
                                    _downloadBatchEvent.GetHandle(), 
                                    _retryEvent,
                                    _abortEvent
                                };

                            CoreStaticMembers.ologger.LogToFile("Beign waiting for download batch to finish. DOwnload batch count: " + _downloadBatchEvent.GetRemainCount());

                            // WaitAny has no timeout and returns the lowest signaled index, so a
                            // finished batch wins over a retry or abort signaled at the same
                            // moment.
                            int waitresult = WaitHandle.WaitAny(waitHandles);

                            CoreStaticMembers.ologger.LogToFile("Download batch completed. Waiting result: " + waitresult);
                            switch (waitresult)
                            {
                                case 0: // all downloads in batch completed
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Download batch completed successfully. Move on to next batch");
                                        #region Finalize

                                        lock (DownloadFinishLock)
                                        {
                                            // Finished IDs are tracked per batch only, so they are
                                            // cleared under the same lock that the retry branch
                                            // uses to read them.
                                            _currentDownloadBatchFinishedIDs.Clear();
                                        }

                                        DownloadList.Clear();

                                        // The handler is aborted even after success, so nothing
                                        // from this batch stays active. The next batch creates a
                                        // new handler anyway.
                                        if (_downloadHandler != null)
                                            _downloadHandler.vDownloadAbort(true);

                                        lock (_restoreNames)
                                        {
                                            _restoreNames.Clear();
                                        }

                                        bRedo = false;
                                        #endregion
                                    }
                                    break;
                                case 1: // retry signaled
                                    {
										CoreStaticMembers.ologger.LogToFile("Retrying download");

                                        #region Finalize Download batch abort
                                        lock (DownloadFinishLock)
                                        {
                                            // Iterates over a copy, because removing from
                                            // DownloadList while enumerating it would throw. Items
                                            // already finished are dropped, and the next pass's
                                            // countdown is sized from the shorter list.
                                            foreach (var dfi in new List<RestoreWorkers.DownloadFileInfo>(DownloadList))
                                            {
                                                if (_currentDownloadBatchFinishedIDs.Contains(dfi.fileID))
                                                {
                                                    DownloadList.Remove(dfi); // remove download items that were finished so that the retry doesnt redownload them
                                                }
                                            }
                                            _currentDownloadBatchFinishedIDs.Clear();
                                        }
                                        if (_downloadHandler != null)
                                        {
                                            _downloadHandler.vDownloadAbort(true);
                                            _downloadHandler = null;
                                        }

                                        if (_downloadThread.IsAlive)
                                        {
                                            _downloadThread.Abort();
                                            _downloadThread.Join();
                                        }

                                        lock (_restoreNames)
                                        {
                                            _restoreNames.Clear();
                                        }
                                        // The retry event is reset by hand. Otherwise the next
                                        // WaitAny would return 1 again at once and loop forever.
                                        _retryEvent.Reset();
                                        #endregion

                                        bRedo = true;

                                    }
                                    break;
                                case 2: // abort signaled
                                    {
										CoreStaticMembers.ologger.LogToFile("Download aborted");
                                        #region Abort		            
                                        // On abort the thread and handler are stopped and both
                                        // lists emptied, and the method returns without visiting
                                        // the remaining keys. The abort event is not reset here.
                                        if (_downloadThread.IsAlive)
                                        {
                                            _downloadThread.Abort();
                                            _downloadThread.Join();
                                        }
                                        if (_downloadHandler != null)
                                            _downloadHandler.vDownloadAbort(true);

                                        lock (_restoreNames)
                                        {
                                            _restoreNames.Clear();
                                        }

                                        bRedo = false;
                                        DownloadList.Clear();
                                        HybridList.Clear();
                                        return;

                                        #endregion
                                    }
                                    break;
                                default:
                                    // WaitAny without a timeout returns only 0, 1 or 2 for this
                                    // three-handle array, so this branch is not expected.
                                    Debug.Assert(false);
                                    break;
                            }

                            #endregion
                        } while (bRedo);
                    }
                    #endregion
                }
            }
        }

        #region Panel Init

        /// <summary>
        /// Fills the finished panel with resource text and zero counts. The progress bar is set to
        /// the container's full width and left edge to match the fixed "100%" label. Colors come
        /// last, from LoadFinishColors.
        /// </summary>
        private void InitializeRestoreFinishPanel()
        {
            lblRestoreFinishedPanelTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblRestoreFinishedStatusTitle.Text = GHelper.GetResourceString("RESTORE_STATUS_TITLE");
            lblRestoreFinishedState.Text = GHelper.GetResourceString("RESTORE_FINISHED");
            lblRestoreFinishedRestoredTitle.Text = GHelper.GetResourceString("LBL_RESTORED_TITLE");
            lblRestoreFinishedSizeTitle.Text = GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE");
            lblRestoreFinishedSpeedTitle.Text = GHelper.GetResourceString("LBL_SPEED_TITLE");
            lblRestoreFinishedFailedTitle.Text = GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE");

            lblRestoreFinishedRestored.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/0");
            lblRestoreFinishedSize.Text = GHelper.SizeFormat(0);
            lblRestoreFinishedSpeed.Text = GHelper.SpeedFormat(0);
            lblRestoreFinishedFailed.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0");

            lblFinishProgressPercent.Text = "100%";
            panelFinishProgBar.Width = panalFinishProgBarContainer.Width;
            panelFinishProgBar.Left = panalFinishProgBarContainer.Left;

            btnShowLog.Text = GHelper.GetResourceString("VIEW_LOG");
            btnFinish.Image = (Image)GHelper.GetResourceImage("IMG_DONE", this);
            btnFinish.Text = GHelper.GetResourceString("DONE");
            RestoreTip.SetToolTip(btnFinish, GHelper.GetResourceString("DONE"));

            LoadFinishColors();
        }

        /// <summary>
        /// Resets all per-restore progress state before a run. The bar goes to zero width, and the
        /// shared name, status, progress and finished-ID collections are emptied.
        /// </summary>
        private void InitializeRestoreProgressPanel()
        {
            panelProgressBar.Width = 0;
            panelProgressBar.Left = panelProgressBarInner.Left;
            // _restoreNames is also cleared under this lock by DownloadFeeder on its worker
            // thread, so the reset takes the same lock.
            lock (_restoreNames)
            {
                _restoreNames.Clear();
            }
            _restoreStatusCount.Clear();
            _currentFilesProgress.Clear();
            _currentDownloadBatchFinishedIDs.Clear();
            _currentDownloadBytes = 0;
            _currentCopyBytes = 0;
            // The finished and failed counters have their own locks, and they are zeroed under
            // them like every other write to them.
            lock (FinishedCountLock)
            {
                _totalItemsFinished = 0;
            }
            _totalSizeProcessed = 0;
            lock (FailedCountLock)
            {
                _totalFailedCount = 0;
            }

            lblPanelProgressRestoreTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblRestoreStatusTitle.Text = GHelper.GetResourceString("RESTORE_STATUS_TITLE");
            lblFileNameStatus.Text = GHelper.GetResourceString("RESTORE_STATUS_READYING");
            lblRestoredCountTitle.Text = GHelper.GetResourceString("LBL_RESTORED_TITLE");
            lblRestoredFilesCount.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/0");
            lblRestoreSizeTitle.Text = GHelper.GetResourceString("LBL_RESTORE_SIZE_TITLE");
            lblRestoreSize.Text = GHelper.SizeFormat(0);
            lblRestoreSpeedTitle.Text = GHelper.GetResourceString("LBL_SPEED_TITLE");
            lblRestoreSpeed.Text = GHelper.GetResourceString("IDS_NOT_AVAILABLE");
            lblFailedCountTitle.Text = GHelper.GetResourceString("LBL_FAILED_RESTORE_TITLE");
            lblFailedCount.Text = String.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0");


            lblRestoreProgress.Text = "0%";

            btnAbortRestore.Image = (Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
            btnAbortRestore.Text = GHelper.GetResourceString("LBL_ABORT");
            RestoreTip.SetToolTip(btnAbortRestore, GHelper.GetResourceString("LBL_ABORT"));

            ImgRunningLoader.Image = (Image)GHelper.GetResourceImage("DASH_LOADER_WHITE", this);
            ImgRunningLoader.SizeMode = PictureBoxSizeMode.Zoom;

            LoadProgressColors();
        }

        #endregion

        private delegate void ShowLogDelegate();

        /// <summary>
        /// Can be called from any thread. Off the UI thread it marshals itself through Invoke with
        /// a delegate kept in _delShowLog, and Invoke waits until the log has been built and
        /// launched.
        /// </summary>
        private void ShowLog()
        {
            if (InvokeRequired)
            {
                if(_delShowLog == null)
                    _delShowLog = ShowLog;
                Invoke(_delShowLog);
                return;
            }

            BtnShowLogClick(null, null);
        }

        //to create a more dynamic log
        private string GetErrorString(RestoreErrors err)
        {
            // Maps a restore error to its resource text for the report. NoError and any value not
            // listed give an empty string.
            switch (err)
            {
                case RestoreErrors.NoError:
                    return String.Empty;
                case RestoreErrors.CreateDestinationAccessIssue:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_DEST_ACCS");
                case RestoreErrors.DestinationTooLong:
                    return GHelper.GetResourceString("IDS_ERR_DEST_TOO_LONG");
                case RestoreErrors.BlockMergeFail:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_BL_FAIL");
                case RestoreErrors.CopyToDestinationAccessIssue:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_COPY_FAIL");
                case RestoreErrors.CopiedFileVerificationFailed:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_COPY_CHK_FAIL");
                case RestoreErrors.DownloadFail:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_DOWNLOAD_FAIL");
                case RestoreErrors.Aborted:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_ABORTED");
                case RestoreErrors.FileCorrupted:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_CORRUPTED");
                case RestoreErrors.OnlineFileNotFound:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_NOT_FOUND");
                case RestoreErrors.OnlineFileNfoNotFound:
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_MISSING_NFO");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Writes the report to RestoreLog.htm in the data folder and returns its full path, or an
        /// empty string if the folder is unknown, an old report cannot be deleted, or the write
        /// fails.
        /// </summary>
        private string BuildRestoreLog()
        {
            var applicationDataFolderFullPath = Settings.GetInstance()._DalvoniaPaths.DataFolderPath;

            if (string.IsNullOrEmpty(applicationDataFolderFullPath))
            {
                CoreStaticMembers.ologger.LogToFile("Failed to get data folder path, unable to generate log", LogActionStatus.Failed, LogActionType.FileMove);
                return "";
            }

            applicationDataFolderFullPath = PathHelper.AddBS(applicationDataFolderFullPath);
            applicationDataFolderFullPath += "RestoreLog.htm";

            if (ZlpIOHelper.FileExists(applicationDataFolderFullPath))
            {
                try
                {
                    ZlpIOHelper.DeleteFile(applicationDataFolderFullPath);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + applicationDataFolderFullPath, LogActionStatus.Failed, LogActionType.FileDelete);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.FileDelete);
                    return "";
                }
            }

            // Copies the key list so the loop works over a fixed set of keys.
            var TotalRestoreKeys = new List<ulong>(_restoreWorker.GetRestoreListKeys());

            var ContentBuilder = new StringBuilder();
            var RestoreList = new StringBuilder();
            var FailedList = new StringBuilder();

            ContentBuilder.Append(@"<!doctype html public ""-//w3c//dtd html 4.0 transitional//en""><html><head><title>");

            ContentBuilder.Append(GHelper.GetResourceString("RESTORE_REPORT_TITLE"));

            ContentBuilder.Append(@"</title><style>body{font-family:arial;margin:0px;padding:0px;}td{padding-left:15px;padding-top:5px;padding-bottom:5px;border-bottom:solid 1px #dddddd;font-size:14px;}span{color:#999999; font-size:12px; padding-left:10px;}</style></head><body><table style=""width:100%;"" cellpadding=""0"" cellspacing=""0""><tr><td colspan=""2"" style=""background-color:#3897d6;width:100%;height:40px;color:white;"">");
            ContentBuilder.Append(GHelper.GetResourceString("RESTORE_REPORT_TITLE"));
            ContentBuilder.Append(@"</td></tr>");

            foreach (var restoreID in TotalRestoreKeys)
            {
                var restoreItem = _restoreWorker.GetItemInRestoreListByID(restoreID);
                // Block files that are not also block sources are left out of the report.
                if (restoreItem.IsBlockFile && !restoreItem.IsBlockSource)
                    continue; // dont show partfiles in log

                // An item with no finished record is reported as Aborted, whatever its stored
                // state.
                var ER = _restoreWorker.IsItemRestoreFinished(restoreID) ? _restoreWorker.GetRestoreError(restoreID) : RestoreErrors.Aborted;

                var errString = GetErrorString(ER);

                var bSuccessful = restoreItem.IsRestoreSuccess;

                // Picks the path to show: the finished item's path first, then RestoreLocation,
                // then FilePath.
                var p = !String.IsNullOrEmpty(restoreItem.RestoreLocation)
                            ? restoreItem.RestoreLocation
                            : restoreItem.FilePath;

                if (_restoreWorker.IsItemRestoreFinished(restoreID))
                {
                    var finitem = _restoreWorker.GetFinishedItemById(restoreID);
                    if (!String.IsNullOrEmpty(finitem.ItemPath))
                        p = finitem.ItemPath;
                }

                if (bSuccessful)
                {
                    var pn = p;
                    // One pass of each Replace turns each pair of separators into one, e.g.
                    // "D:\Data\\a.txt" becomes "D:\Data\a.txt". Runs of four become two, not one.
                    pn = pn.Replace("\\\\", "\\");
                    pn = pn.Replace("//", "/");


                    RestoreList.Append(@"<tr><td>");
                    // Paths are HTML-encoded before they go into the markup, so characters such as
                    // & or < in file names show as text.
                    RestoreList.Append(WebUtility.HtmlEncode(pn));

                    // A successful item with no error is marked as success. A successful item with
                    // any other error, such as a skipped file, gets the skipped label instead.
                    if (ER == RestoreErrors.NoError)
                    {
                        RestoreList.Append(@" <span style=""color:green;"">(" + GHelper.GetResourceString("RESTORE_LOG_SUCCESS") + @")<span>&nbsp;<span></span></td>");
                    }
                    else
                    {
                        RestoreList.Append(@" <span style=""color:green;"">(" + GHelper.GetResourceString("IDS_ERR_RESTORE_SKIPPED") + @")<span>&nbsp;<span></span></td>");
                    }

                }
                else
                {
                    var pn = p;
                    pn = pn.Replace("\\\\", "\\");
                    pn = pn.Replace("//", "/");

                    FailedList.Append(@"<tr><td>");
                    FailedList.Append(WebUtility.HtmlEncode(pn));
                    // Failed rows add the GetErrorString text, which is empty for NoError and for
                    // unlisted errors.
                    FailedList.Append(@" <span style=""color:red;"" >(" + GHelper.GetResourceString("RESTORE_LOG_FAILED") + @")<span>&nbsp;<span style=""color:silver;"">(" + errString + @")</span></td>");
                }
            }
            // The closing tags go on the failed list because it is written last: header, then
            // successes, then failures.
            FailedList.Append(@"</table></body></html>");


            try
            {
                ZlpIOHelper.WriteAllText(applicationDataFolderFullPath, ContentBuilder + RestoreList.ToString() + FailedList, Encoding.UTF8);
                GC.Collect(); // force to collect memory junk
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to write to file: " + applicationDataFolderFullPath, LogActionStatus.Failed, LogActionType.FileDelete);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Failed, LogActionType.FileDelete);
                // On a write failure the returned path is emptied, so callers get the same empty
                // result as for the earlier failures.
                applicationDataFolderFullPath = "";
            }

            return applicationDataFolderFullPath;
        }

        /// <summary>
        /// Rebuilds the report on every click and opens it with the system handler. An empty path
        /// from a failed build is still passed on, and failures in either attempt are only logged.
        /// </summary>
        private void BtnShowLogClick(object sender, EventArgs e)
        {
            var LOG_FILE = BuildRestoreLog();

            var bLaunched = false;

            try
            {
                Process.Start(LOG_FILE);
                bLaunched = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception opening log file: ", ex);
            }

            if (!bLaunched)
            {
                try
                {
                    // Second attempt, only if the first threw. It uses shell execute with
                    // ErrorDialog set, so a failure to open the file can be shown to the user as a
                    // system error dialog.
                    var info = new ProcessStartInfo(LOG_FILE);
                    info.ErrorDialog = true;
                    info.UseShellExecute = true;

                    Process.Start(info);

                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception opening log file: ", ex);
                }
            }
        }

        public bool IsRestoreAndContinueSuccess()
        {
            return _restoreAndContinueSuccess;
        }

        private bool AllFilesProcessed()
        {
            // Returns false while the list is still populating, or when an abort happened before
            // all items finished. Example: aborted with 8 of 10 finished gives false. With no
            // abort and populating done it returns true, whatever the counts.
            return !((IsAbort() && (_totalItemsFinished != _totalFilesCount)) || isPopulating);
        }
    }
}
