/*
 * Turns callbacks from the restore worker and the download handler into form state, status text
 * and progress updates. DoDownload hands files to the download handler. DownloadComplete puts each
 * downloaded file or chunk on the worker's copy queue. CopyComplete either finalises a plain file,
 * tracks SQL backup files, or pairs a block source with its block file and queues the pair for
 * delta processing, which XDeltaComplete finalises. Each result goes into the worker's finished
 * and restore lists and reaches the UI as a ProgressInfo passed to ComputeProgress on the form's
 * thread. Countdown events are signalled so waiting code knows when files (_restoreFinishEvent)
 * and download batches (_downloadBatchEvent) are done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;
using ZetaLongPaths;
using GMessageBox;
using System.Linq;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region status bar handling

        /// <summary>
        /// Builds the status-bar text. While aborting it is only the aborting string. Otherwise it
        /// formats the restoring string with fileName, or with the first non-empty name in
        /// _restoreNames when fileName is empty, then adds a suffix for the other files in
        /// progress. As side effects it stores the current count in _nLastCount and recomputes the
        /// shared _isColdStorageIdle flag.
        /// </summary>
        private string GetStatusString(string fileName)
        {
            // The count is read once, so the suffix below matches this single snapshot even if
            // _restoreStatusCount changes during the call.
            int nCount = _restoreStatusCount.Count;
            // if the title is empty, ad resource should appear, otherwise the name of the file + the count of files restoring

            string strStatus;
            if (IsAbort())
            {
                strStatus = GHelper.GetResourceString("RESTORE_STATUS_ABORTING");
            }
            else
            {
                _nLastCount = nCount;
                strStatus = String.Format(GHelper.GetResourceString("RESTORE_STATUS_RESTORING"), fileName);
                string strCount = String.Empty;

                // Calculate the number of remaining files that are not restored yet
                int totalRemains = _restoreWorker.GetCopyQueueCount() + _restoreWorker.GetDeltaQueueCount() + (int)(_downloadBatchEvent == null ? 0 : _downloadBatchEvent.GetRemainCount());
                _isColdStorageIdle = (totalRemains <= 0);

                bool needchangefilename = false;

                // get next name in list
                if (string.IsNullOrEmpty(fileName))
                {
                    // The name list is enumerated under its own lock, so code that changes it
                    // under the same lock cannot interleave with the search.
                    lock (_restoreNames)
                    {
                        foreach (string name in _restoreNames)
                        {
                            if (!string.IsNullOrEmpty(name))
                            {
                                fileName = name;
                                strStatus = String.Format(GHelper.GetResourceString("RESTORE_STATUS_RESTORING"), fileName);
                                break;
                            }
                        }
                    }
                    
                    if (string.IsNullOrEmpty(fileName))
                        needchangefilename = true;
                }

                // With nothing counted, nothing pending, or no name to show, a waiting or readying
                // message replaces the restoring text. strCount stays empty, so no count suffix is
                // added.
                if (((nCount == 0 || _isColdStorageIdle) || needchangefilename))
                {
                    // A cold-storage restore shows the cold-storage wait text when all queues are
                    // empty, or when no cold-storage item has arrived yet. Every other case shows
                    // the readying text.
                    if (_restoreWorker.bIsColdStorageRestore && _isColdStorageIdle)
                    {
                        strStatus = String.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT"));
                    }
                    else if (!_isAnyCSItemReceived && _restoreWorker.bIsColdStorageRestore)
                    {
                        strStatus = String.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT"));
                    }
                    else
                    {
                        strStatus = String.Format(GHelper.GetResourceString("RESTORE_STATUS_READYING"));
                    }

                }
                else if (nCount == 1)
                {
                    // One file in progress is the one already named, so no suffix is added.
                    strCount = String.Empty;
                }
                else if (nCount == 2)
                {
                    strCount = " ";
                    strCount += GHelper.GetResourceString("RESTOR_STATUS_RESTORING_ONE_MORE");
                }
                else if (nCount > 2)
                {
                    strCount = " ";
                    // The named file is part of nCount, so the suffix shows the others. Example:
                    // nCount 5 gives "4" more files.
                    strCount += String.Format(GHelper.GetResourceString("RESTOR_STATUS_RESTORING_MORE_FILES"), nCount - 1);
                }
                strStatus += strCount;
            }
            return strStatus;
        }

        #endregion

        #region Copy and download handling
        /// <summary>
        /// Reports copy progress for one file. The item is looked up by fileID, and a Copy-type
        /// ProgressInfo with the transferred and total byte counts is sent to ComputeProgress on
        /// the UI thread.
        /// </summary>
        private void CopyProgress(ulong fileID, ulong totalSize, ulong transferredSize)
        {

            RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(fileID);

            // An item with an empty FilePath is treated as not present. Nothing is reported while
            // the form is closing.
            if (!string.IsNullOrEmpty(item.FilePath) && !_bFormClosing)
            {
                ProgressInfo progInfo = new ProgressInfo();
                progInfo.type = ProgressInfo.ProgressType.Copy;
                progInfo.fileId = fileID;
                progInfo.fileName = ZlpPathHelper.GetFileNameFromFilePath(item.RestoreLocation);
                progInfo.ProgressSizeBytes = transferredSize;
                progInfo.TotalFileSizeBytes = totalSize;

                // Invoke blocks this worker thread until ComputeProgress has run on the UI thread.
                // The outer array is Invoke's argument list, so ComputeProgress receives a single
                // object[] that holds progInfo.
                Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { progInfo } });
            }
        }

        /// <summary>
        /// Finalises a block-source/block-file pair after delta processing. The delta item is found
        /// by sourceFileID. The result goes to the finished list under the hash of the source path,
        /// transient fields are cleared on the matching restore-list entries, and a FileComplete
        /// progress covering both files is sent. It also runs when CopyComplete takes the
        /// FakeComplete shortcut.
        /// </summary>
        private void XDeltaComplete(ulong sourceFileID, bool bSuccess, RestoreErrors error)
        {
            RestoreWorkers.DeltaItem delItem = _restoreWorker.GetItemFromDeltaListByID(sourceFileID);
            if (delItem != null && !_bFormClosing)
            {
                // btHash is the hash of the source's FilePath. It is the key for both the finished
                // list and the source's restore-list entry.
                ulong btHash = Dalvonia.Platform.ComputeHash(delItem.BlockSourceItem.FilePath);
                RestoreWorkers.FinishedItems finItem = new RestoreWorkers.FinishedItems();
                finItem.IsSuccess = bSuccess;
                // The finished entry names the restore location when one is set, and falls back to
                // the original file path otherwise.
                finItem.ItemPath = !string.IsNullOrEmpty(delItem.BlockSourceItem.RestoreLocation) ? delItem.BlockSourceItem.RestoreLocation : delItem.BlockSourceItem.FilePath;
                finItem.ItemPathHash = btHash;
                finItem.ErrorCode = error;
                _restoreWorker.AddFileToFinishedList(finItem.ItemPathHash, finItem, true);

                RestoreFileInfoItem restoreItem = _restoreWorker.GetItemInRestoreListByID(btHash);
                restoreItem.IsRestoreSuccess = bSuccess;
                // Download URL, cache and restore location are cleared before the entry is written
                // back, so the stored entry keeps only the outcome.
                restoreItem.TempCacheLocation = null;
                restoreItem.DownloadURL = null;
                restoreItem.RestoreLocation = null;
                
                restoreItem.ClearChunks();

                _restoreWorker.AddOrUpdateItemInRestoreList(btHash, restoreItem, true);

                // A second restore-list entry may exist under the hash of btHash's decimal text.
                // Example: if btHash were 42, the key is ComputeHash("42"). That entry is cleaned
                // the same way, but only when it has a FilePath.
                ulong btHashStr = Platform.ComputeHash(btHash.ToString());

                restoreItem = _restoreWorker.GetItemInRestoreListByID(btHashStr);
                if (!string.IsNullOrEmpty(restoreItem.FilePath))
                {
                    restoreItem.IsRestoreSuccess = bSuccess;
                    restoreItem.TempCacheLocation = null;
                    restoreItem.DownloadURL = null;
                    restoreItem.RestoreLocation = null; 
                    restoreItem.ClearChunks();
                    _restoreWorker.AddOrUpdateItemInRestoreList(btHashStr, restoreItem, true);
                }
                // Both cold-storage DB removals sit in separate try blocks, so a failure on the
                // first still lets the second run. Exceptions are logged and not rethrown.
                if (_restoreWorker.bIsColdStorageRestore)  // Added for remove any CS item(s) that has beed restored succesfully in this batch, from RestoreDB
                {
                    try
                    {
                        _restoreWorker.RemoveReadyCSItemFromDB(sourceFileID);
                    }
                    catch (Exception lexp)
                    {
                        CoreStaticMembers.ologger.LogException("Exception Message: ", lexp);
                    }
                    try
                    {
                        _restoreWorker.RemoveReadyCSItemFromDB(btHashStr);
                    }
                    catch (Exception lexp)
                    {
                        CoreStaticMembers.ologger.LogException("Exception Message: ", lexp);
                    }
                }
                if (!bSuccess)
                {
                    // _totalFailedCount is shared with CopyComplete, which updates it under the
                    // same lock. Failures are counted only in file-restore mode.
                    lock (FailedCountLock)
                    {
                        
                        if (FilesRestore)
                        {
                            _totalFailedCount++;
                        }
                    }
                }

                ProgressInfo progInfo = new ProgressInfo();
                progInfo.type = ProgressInfo.ProgressType.FileComplete;
                progInfo.fileId = sourceFileID;
                progInfo.fileName = ZlpPathHelper.GetFileNameFromFilePath(delItem.BlockSourceItem.RestoreLocation);
                // Progress and total are both the sum of the two files' flat sizes, so the pair is
                // shown as fully done.
                progInfo.ProgressSizeBytes = (delItem.BlockSourceItem.FileSizeFlat + delItem.BLockItem.FileSizeFlat);
                progInfo.TotalFileSizeBytes = (delItem.BlockSourceItem.FileSizeFlat + delItem.BLockItem.FileSizeFlat);
                progInfo.bComplete = true;
                progInfo.bSuccess = bSuccess;

                Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { progInfo } });
            }
            // The signal sits outside the if, so every call counts one file on
            // _restoreFinishEvent. This holds even when the delta item is missing or the form is
            // closing.
            _restoreFinishEvent.Signal();
            CoreStaticMembers.ologger.LogToFile("Restore finished for file: " + (delItem != null ? delItem.BlockSourceItem.RestoreLocation : string.Empty) + " Remaining files count: " + _restoreFinishEvent.GetRemainCount());
        }

        private void CopyChunkComplete(ulong offsetId, bool bSuccess, RestoreErrors err)
        {
            
        }

        /// <summary>
        /// Returns false at once for a null or empty path. Otherwise it asks
        /// VerifyRestoreRequirements whether the location can be reached. Callers in this class run
        /// it under _lockVerify.
        /// </summary>
        private bool VerfiyDestinationAccessibility(string destinationPath)
        {
            if (string.IsNullOrEmpty(destinationPath))
                return false;
            VerifyRestoreRequirements verify = new VerifyRestoreRequirements();
            return verify.IsLocationAccessible(destinationPath);
        }

        /// <summary>
        /// Handles the end of a copy, or a failure that DownloadComplete routes here. Plain files
        /// are recorded as finished. In non-file (SQL) mode the backup file is marked done, and
        /// RestoreSQLDB starts once all backup files are done. Block files wait for their paired
        /// half, then go to the delta queue or are recorded as failed. The method decides whether
        /// this call ends the file's restore and signals _restoreFinishEvent only then.
        /// </summary>
        private void CopyComplete(ulong fileID, bool bSuccess, RestoreErrors err)
        {
            RestoreFileInfoItem restoreItem = _restoreWorker.GetItemInRestoreListByID(fileID);
            // Cleared on paths where the file is not done yet, because its partner still has to
            // report or a delta step is pending. XDeltaComplete then does the signalling.
            bool isFileRestoreFinished = true;

            CoreStaticMembers.ologger.LogToFile("Copy complete event for file: " + restoreItem.FilePath);
            CoreStaticMembers.ologger.LogToFile("Copy queue count after completion: " + _restoreWorker.GetCopyQueueCount());
            // While the form is closing, no list is updated and no progress is sent. The finish
            // signal below still fires.
            if (_bFormClosing == false)
            {
                bool bIsFromCS = false;

                // Hash of the original path. It keys the finished list and the delta list for this
                // file.
                ulong btHash = Platform.ComputeHash(restoreItem.FilePath);

                // If file is finished by normal copy, change its status to restored succssfully in restore list
                if (restoreItem.IsBlockSource == false && restoreItem.IsBlockFile == false && FilesRestore == true)
                {
                    RestoreWorkers.FinishedItems finItem = new RestoreWorkers.FinishedItems();
                    finItem.IsSuccess = bSuccess;
                    finItem.ItemPath = !string.IsNullOrEmpty(restoreItem.RestoreLocation) ? restoreItem.RestoreLocation : restoreItem.FilePath;
                    finItem.ItemPathHash = btHash;
                    finItem.ErrorCode = err;
                    _restoreWorker.AddFileToFinishedList(finItem.ItemPathHash, finItem, true);
                    restoreItem.DownloadURL = null;
                    restoreItem.TempCacheLocation = null;
                    restoreItem.RestoreLocation = null;
                    restoreItem.TempDeltaRepository = null;
                    restoreItem.ClearChunks();
                    restoreItem.IsRestoreSuccess = bSuccess;
                    _restoreWorker.AddOrUpdateItemInRestoreList(fileID, restoreItem, true);
                    // Only this branch sets bIsFromCS, so only plain files trigger the
                    // cold-storage DB removal further down.
                    bIsFromCS = true;
                }
                else if (FilesRestore == false)
                {
                    // Unknown IDs are ignored. A known ID is marked completed whatever bSuccess
                    // is.
                    if (ListDBForDownload._ListSQLBackupFiles.ContainsKey(fileID))
                        ListDBForDownload._ListSQLBackupFiles[fileID].Completed = true;

                    bool bAllBackupFilesDownloaded = true;

                    #region update the bool var

                    // The scan stops at the first incomplete backup file. Example: with 3 files of
                    // which 2 are completed, the flag ends false and the SQL restore does not
                    // start yet.
                    foreach (KeyValuePair<ulong, RestoreWorkers.RestoreSQLItemInfo> list in ListDBForDownload._ListSQLBackupFiles)
                    {
                        if (!list.Value.Completed)
                        {
                            bAllBackupFilesDownloaded = false;
                            break;
                        }
                    }

                    #endregion

                    if (bAllBackupFilesDownloaded)
                    {

                        // RestoreSQLDB runs on its own thread, so this callback returns without
                        // waiting for the database restore. The thread is kept in
                        // _SQLRestoreThread.
                        _SQLRestoreThread = new Thread(RestoreSQLDB);
                        _SQLRestoreThread.Start();

                        restoreItem.DownloadURL = null;
                        restoreItem.TempCacheLocation = null;
                        restoreItem.RestoreLocation = null;
                        restoreItem.TempDeltaRepository = null;
                        restoreItem.ClearChunks();
                    }
                    restoreItem.IsRestoreSuccess = bSuccess;
                }
                else // File is downloaded, needs delta handling
                {
                    // The delta item is found by btHash. IsAnyItemFinished tells whether the other
                    // half of the pair has already reported.
                    RestoreWorkers.DeltaItem delItem = _restoreWorker.GetItemFromDeltaListByID(btHash);
                    if (delItem.IsAnyItemFinished)
                    {
                        // The pair goes on to delta processing only when the earlier half and this
                        // half both succeeded.
                        if (delItem.bIsLinkedItemRestoredSuccessfully && bSuccess)
                        {
                            isFileRestoreFinished = false;
                            var ok = true;

                            // In a cold-storage restore the source's destination is built when
                            // missing, then checked. While it is unreachable the user can retry or
                            // cancel.
                            if (_restoreWorker.bIsColdStorageRestore)
                            {
                                var dir_is_ok = false;
                                var retry = true;
                                do
                                {
                                    if (string.IsNullOrEmpty(delItem.BlockSourceItem.RestoreLocation))
                                    {
                                        // BuildRestoreDestiantion fills RestoreLocation through
                                        // the ref. The new path is then stored in both the restore
                                        // list and the delta list, so later lookups see it.
                                        VerifyRestoreRequirements.BuildRestoreDestiantion(ref delItem.BlockSourceItem, _restoreWorker.Options);

                                        var tmp = _restoreWorker.GetItemInRestoreListByID(btHash);
                                        tmp.RestoreLocation = delItem.BlockSourceItem.RestoreLocation;
                                        _restoreWorker.AddOrUpdateItemInRestoreList(btHash, tmp);
                                        _restoreWorker.AddOrUpdateItemInDeltaList(btHash, delItem, true);
                                    }

                                    // _lockVerify serialises accessibility checks with the same
                                    // check in DownloadComplete.
                                    lock (_lockVerify)
                                    {
                                        dir_is_ok = VerfiyDestinationAccessibility(delItem.BlockSourceItem.RestoreLocation);
                                    }
                                    if (!dir_is_ok)
                                    {
                                        // The Retry/Cancel box appears only when a path exists.
                                        // With no path the loop ends after one pass without
                                        // asking. The loop repeats only while the user picks
                                        // Retry.
                                        if (!string.IsNullOrEmpty(delItem.BlockSourceItem.RestoreLocation))
                                            retry = (GMessageBox.MsgBox.Show(string.Format(GHelper.GetResourceString("IDS_RESTORE_DESTINATION_ERR"), delItem.BlockSourceItem.RestoreLocation),
                                                                    GHelper.GetResourceString("IDS_RESTORE_APP_TITLE"), MessageBoxButtons.RetryCancel,
                                                                    MessageBoxIcon.Error, MessageBoxDefaultButton.Button1) == DialogResult.Retry);
                                        else
                                            retry = false;
                                    }
                                } while (!dir_is_ok && retry);

                                if (!dir_is_ok)
                                {
                                    // An unreachable destination records the file as canceled.
                                    // Setting bSuccess to false makes the failure count and abort
                                    // handling below apply.
                                    bSuccess = false;
                                    var finItem = new RestoreWorkers.FinishedItems
                                    {
                                        IsSuccess = false,
                                        ItemPath =
                                            !string.IsNullOrEmpty(restoreItem.RestoreLocation)
                                                ? restoreItem.RestoreLocation
                                                : restoreItem.FilePath,
                                        ItemPathHash = btHash,
                                        ErrorCode = RestoreErrors.RestoreCanceled
                                    };
                                    _restoreWorker.AddFileToFinishedList(finItem.ItemPathHash, finItem, true);

                                    restoreItem.IsRestoreSuccess = false;
                                    _restoreWorker.AddOrUpdateItemInRestoreList(fileID, restoreItem, true);

                                    ok = false;
                                }
                            }

                            if (ok)
                            {
                                // Items flagged FakeComplete skip the delta queue and are
                                // finalised at once as succeeded. That call signals
                                // _restoreFinishEvent itself.
                                if (!restoreItem.FakeComplete)
                                    _restoreWorker.AddItemToDeltaQueue(delItem);
                                else
                                    XDeltaComplete(btHash, true, RestoreErrors.RestoreSucceeded);
                            }
                        }
                        else
                        {
                            // One half of the pair failed, so the file is recorded as failed with
                            // the error passed in. isFileRestoreFinished stays true and the file
                            // is signalled as done below.
                            bSuccess = false;
                            RestoreWorkers.FinishedItems finItem = new RestoreWorkers.FinishedItems();
                            finItem.IsSuccess = false;
                            finItem.ItemPath = !string.IsNullOrEmpty(restoreItem.RestoreLocation) ? restoreItem.RestoreLocation : restoreItem.FilePath;
                            finItem.ItemPathHash = btHash;
                            finItem.ErrorCode = err;
                            _restoreWorker.AddFileToFinishedList(finItem.ItemPathHash, finItem, true);
                            restoreItem.IsRestoreSuccess = false;
                            _restoreWorker.AddOrUpdateItemInRestoreList(fileID, restoreItem, true);
                        }
                    }
                    else
                    {
                        // First half to report: its result is stored on the delta item and in the
                        // restore list, and the method waits for the partner without signalling
                        // completion.
                        isFileRestoreFinished = false;
                        delItem.IsAnyItemFinished = true;
                        delItem.bIsLinkedItemRestoredSuccessfully = bSuccess;
                        restoreItem.IsRestoreSuccess = bSuccess;
                        _restoreWorker.AddOrUpdateItemInRestoreList(fileID, restoreItem,true);
                        _restoreWorker.AddOrUpdateItemInDeltaList(btHash, delItem, true);
                    }
                }

                if (!bSuccess)
                {
                    lock (FailedCountLock)
                    {
                        // A failure is counted for anything except a block file that is not a
                        // block source. For a pair, only the source half adds to
                        // _totalFailedCount.
                        if (restoreItem.IsBlockFile == false || restoreItem.IsBlockSource == true)
                        {
                            if (FilesRestore == true)
                            {
                                _totalFailedCount++;
                            }
                        }
                    }

                    // A failed ranged file is passed to AddCSFileToAbortList.
                    if (restoreItem.IsRangedFile)
                        AddCSFileToAbortList(fileID);
                }

                if (_restoreWorker.bIsColdStorageRestore && bIsFromCS) // Added for remove any CS item(s) that has beed restored succesfully in this batch, from RestoreDB
                {
                    try
                    {
                        _restoreWorker.RemoveReadyCSItemFromDB(fileID);
                    }
                    catch (Exception lexp)
                    {
                        CoreStaticMembers.ologger.LogException("Exception Message: ", lexp);
                    }
                }

                // For ranged files in file-restore mode, pending transactions are committed
                // straight away, as the inline note says, so the file can be opened from the
                // restore list.
                if (restoreItem.IsRangedFile && _restoreWorker.IsFilesRestore) //commit as soon as possible for Opening files in restore list :(
                    _restoreWorker.ForceCommitAllPendingTransactions(true);

                ProgressInfo progInfo = new ProgressInfo();
                progInfo.type = ProgressInfo.ProgressType.FileComplete;
                progInfo.fileId = fileID;
                progInfo.fileName = ZlpPathHelper.GetFileNameFromFilePath(restoreItem.RestoreLocation);
                // Both sizes are the flat file size, so the file is shown as complete.
                progInfo.ProgressSizeBytes = restoreItem.FileSizeFlat;
                progInfo.TotalFileSizeBytes = restoreItem.FileSizeFlat;
                progInfo.bComplete = true;
                progInfo.bSuccess = bSuccess;

                Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { progInfo } });
            }
            // Completion is signalled once per finished file, and only in file-restore mode.
            if (isFileRestoreFinished && _restoreWorker.IsFilesRestore)
            {
                _restoreFinishEvent.Signal();
                CoreStaticMembers.ologger.LogToFile("Restore finished for file: " + restoreItem.FilePath + " Remaining files count: " + _restoreFinishEvent.GetRemainCount());
            }
        }

        /// <summary>
        /// Download progress callback. Under _globalDownloadEventsLock it hides any non-blocking
        /// error, resolves a chunk offset ID to its file, and posts a Download-type ProgressInfo to
        /// ComputeProgress.
        /// </summary>
        public void DownloadProgress(string fileName, long transferred, long totalSize, int fileCount, long uploadedBuffer, ulong fileID)
        {
            try
            {
                lock (_globalDownloadEventsLock)
                {

                    #region Error hide section
                    HideNonBlockingErrorMessage();
                    #endregion

                    // GetFileIdFromOffset returns 0 when fileID is not a chunk offset. In that
                    // case fileID already is the file's own ID.
                    ulong orgFileID = _restoreWorker.GetFileIdFromOffset(fileID);
                    if (orgFileID == 0)
                    {
                        orgFileID = fileID;
                    }
                    RestoreFileInfoItem restoreItem = _restoreWorker.GetItemInRestoreListByID(orgFileID);
                    if (restoreItem.FilePath != null && restoreItem.FilePath != string.Empty)
                    {
                        if (_bFormClosing == false)
                        {
                            ProgressInfo progInfo = new ProgressInfo();
                            progInfo.type = ProgressInfo.ProgressType.Download;
                            progInfo.fileId = fileID;
                            progInfo.fileName = ZlpPathHelper.GetFileNameFromFilePath(restoreItem.RestoreLocation);
                            progInfo.ProgressSizeBytes = (ulong)transferred;

                            // The total here is the compressed size, while copy and delta progress
                            // use the flat size.
                            progInfo.TotalFileSizeBytes = restoreItem.FileSizeCompressed;

                            progInfo.DownloadSpeed = (ulong)uploadedBuffer;
                            progInfo.Count = fileCount;

                            // BeginInvoke queues the update without waiting for the UI thread, so
                            // the download thread keeps going while the global lock is held.
                            BeginInvoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { progInfo } });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called for each finished download of a file or a chunk. It lowers the active download
        /// count, records the ID in the current batch, and routes the item either to the copy queue
        /// or straight to CopyComplete. The finally block signals _downloadBatchEvent whenever one
        /// exists, including after the early return or an exception, so the batch countdown
        /// advances once per call.
        /// </summary>
        private void DownloadComplete(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy = true)
        {
            try
            {
                lock (_globalDownloadEventsLock)
                {
                    #region reduce the count of active downloading items
                    lock (_ndownloadcountlock)
                    {
                        // The active-download count is only decremented while positive, so surplus
                        // callbacks cannot push it below zero.
                        if (_ncdownloadCount > 0)
                        {
                            _ncdownloadCount--;
                            CoreStaticMembers.ologger.LogToFile(string.Format("***********%%Download Complete%% Download Count: {0} *******************", _ncdownloadCount));
                        }
                    }
                    #endregion
                    bool bOffsetIDPassed = false;
                    // A non-zero result means fileID was a chunk offset. bOffsetIDPassed records
                    // this for the ranged-copy setup below.
                    ulong orgFileID = _restoreWorker.GetFileIdFromOffset(fileID);
                    if (orgFileID == 0)
                    {
                        orgFileID = fileID;
                    }
                    else
                    {
                        bOffsetIDPassed = true;
                    }

                    RestoreFileInfoItem restoreItem = _restoreWorker.GetItemInRestoreListByID(orgFileID);

                    CoreStaticMembers.ologger.LogToFile(string.Format("Download Completed for File: {0} ### Error: {1}", restoreItem.FilePath, code.ToString()));

                    if (_bFormClosing == false)
                    {
                        if (!string.IsNullOrEmpty(restoreItem.FilePath))
                        {
                            lock (DownloadFinishLock)
                            {

                                // IDs are added only once, and not at all when no batch ID list
                                // exists.
                                if (_currentDownloadBatchFinishedIDs != null && !_currentDownloadBatchFinishedIDs.Contains(fileID))
                                {
                                    _currentDownloadBatchFinishedIDs.Add(fileID);
                                }
                            }

                            if (bNeedCopy && code == DalvoniaErrorCodes.ReturnSuccess)
                            {

                                HideNonBlockingErrorMessage();

                                bool bNeedToChekCSPath = true;
                                RestoreWorkers.CopyItem item = new RestoreWorkers.CopyItem();
                                item.RestoreItem = restoreItem;
                                // A ranged chunk is copied using its range and temp location. If
                                // the chunk info is invalid, no copy is queued and CopyComplete is
                                // called with failure and RestoreUnknowError.
                                if (restoreItem.IsRangedFile && bOffsetIDPassed)
                                {
                                    RestoreChunkInfo ch = restoreItem.GetChunkInfoFromId(fileID);
                                    if (ch.IsValid)
                                    {
                                        item.IsRanged = true;
                                        item.RangeOffsetId = fileID;
                                        item.RangeStart = ch.RangeStart;
                                        item.RangeEnd = ch.RangeEnd;
                                        item.ChunkLocation = ch.TempCacheLocation;
                                    }
                                    else
                                    {
                                        bNeedToChekCSPath = false;
                                    }
                                }

                                // err is used only when the copy is not queued. It stays
                                // RestoreUnknowError unless the destination check below turns it
                                // into RestoreCanceled.
                                RestoreErrors err = RestoreErrors.RestoreUnknowError;
                                if (_restoreWorker.bIsColdStorageRestore && bNeedToChekCSPath)
                                {
                                    bool dir_is_ok = false;
                                    bool retry = true;
                                    do
                                    {
                                        if (string.IsNullOrEmpty(restoreItem.RestoreLocation))
                                        {
                                            // The destination is built when missing and saved to
                                            // the restore list under the original file ID before
                                            // the accessibility check.
                                            VerifyRestoreRequirements.BuildRestoreDestiantion(ref restoreItem, _restoreWorker.Options);

                                            _restoreWorker.AddOrUpdateItemInRestoreList(orgFileID, restoreItem, true);
                                        }
                                        lock (_lockVerify)
                                        {
                                            dir_is_ok = VerfiyDestinationAccessibility(restoreItem.RestoreLocation);
                                        }
                                        if (!dir_is_ok)
                                        {
                                            if (!string.IsNullOrEmpty(restoreItem.RestoreLocation))
                                                retry =
                                                    (GMessageBox.MsgBox.Show(
                                                        string.Format(GHelper.GetResourceString("IDS_RESTORE_DESTINATION_ERR"), restoreItem.RestoreLocation),
                                                        GHelper.GetResourceString("IDS_RESTORE_APP_TITLE"),
                                                        MessageBoxButtons.RetryCancel,
                                                        MessageBoxIcon.Error, MessageBoxDefaultButton.Button1) == DialogResult.Retry);
                                            else
                                                retry = false;
                                        }
                                    } while (!dir_is_ok && retry);

                                    if (!dir_is_ok)
                                    {
                                        bNeedToChekCSPath = false;
                                        err = RestoreErrors.RestoreCanceled;
                                        CoreStaticMembers.ologger.LogError("Destination is inaccessible: " + restoreItem.RestoreLocation);
                                    }
                                }
                                if (bNeedToChekCSPath)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Current copy queue count: " + _restoreWorker.GetCopyQueueCount());
                                    CoreStaticMembers.ologger.LogToFile("Adding file to copy queue: " + item.RestoreItem.FilePath);
                                    _restoreWorker.AddItemToCopyQueue(item);
                                    CoreStaticMembers.ologger.LogToFile("Copy queue count after addition: " + _restoreWorker.GetCopyQueueCount());
                                }
                                else
                                {
                                    CopyComplete(orgFileID, false, err);
                                }

                                

                                // Else: Wait for call-back function to set IsRestoreSuccess property for restoreitem
                            }
                            else
                            {
                                // A canceled error is kept as is. Otherwise the download code
                                // decides the error. Example: code NetworkError with error
                                // RestoreSucceeded becomes RestoreConnectionError.
                                if (error != RestoreErrors.RestoreCanceled)
                                    error = (code == DalvoniaErrorCodes.ReturnSuccess) ? RestoreErrors.RestoreSucceeded : RestoreErrors.RestoreConnectionError;
                                CopyComplete(orgFileID, (code == DalvoniaErrorCodes.ReturnSuccess),error);
                            }

                            ProgressInfo progInfo = new ProgressInfo();
                            progInfo.type = ProgressInfo.ProgressType.FileComplete;
                            progInfo.fileId = fileID;
                            progInfo.fileName = ZlpPathHelper.GetFileNameFromFilePath(restoreItem.RestoreLocation);

                            // Ranged files report FillSize, and whole files report their
                            // compressed size, as both done and total.
                            var tmp_sizefornow = (restoreItem.IsRangedFile) ? restoreItem.FillSize : restoreItem.FileSizeCompressed;

                            progInfo.ProgressSizeBytes = tmp_sizefornow;
                            progInfo.TotalFileSizeBytes = tmp_sizefornow;

                            Invoke(new ComputeProgressDelegate(ComputeProgress), new object[] { new object[] { progInfo } });

                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("Downloaded item cannot be found in restore list", GenieLog.LogActionStatus.Fail, GenieLog.LogActionType.Connectivity);
                            // An item missing from the restore list still counts as finished, so
                            // _restoreFinishEvent is signalled before returning. The finally block
                            // still runs.
                            _restoreFinishEvent.Signal();
                            CoreStaticMembers.ologger.LogToFile("Restore finished for file: " + restoreItem.FilePath + " Remaining files count: " + _restoreFinishEvent.GetRemainCount());
                            return;
                        }

                        if (code != DalvoniaErrorCodes.ReturnSuccess)
                        {
                            CoreStaticMembers.ologger.LogToFile("Downloaded Failed: " + restoreItem.FilePath, GenieLog.LogActionStatus.Fail, GenieLog.LogActionType.Connectivity);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception downloading file: " + fileID, e);
            }
            finally
            {
                if (_downloadBatchEvent != null)
                {
                    CoreStaticMembers.ologger.LogToFile("@@@@@@@@ SIGNALING COMPLETE EVENT COUNTDOWN");
                    _downloadBatchEvent.Signal();
                    CoreStaticMembers.ologger.LogToFile("Remaining files in batch: " + _downloadBatchEvent.GetRemainCount());
                }

            }
        }
        /// <summary>
        /// Runs a download batch on the calling thread with the invariant culture (an empty culture
        /// name). Entries of the hybrid list that are not yet restored are treated as already
        /// downloaded and go through DownloadComplete with success, which queues them for copy. The
        /// download list goes to the handler only when it is non-empty.
        /// </summary>
        private void DoDownload(List<RestoreWorkers.DownloadFileInfo> downloadList, Dictionary<ulong, RestoreFileInfoItem> hybridlist = null)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            if (hybridlist != null)
                foreach (var i in hybridlist)
                    if (_restoreWorker.IsItemRestoreFinished(i.Key) == false)
                        DownloadComplete(DalvoniaErrorCodes.ReturnSuccess, i.Key, RestoreErrors.RestoreSucceeded);


            if (downloadList.Count > 0)
            {
                _downloadHandler.DoDownload(_restoreWorker.GetMachineInfo(), downloadList);
            }
        }
        #endregion

        #region error and status message handling

        /// <summary>
        /// Shows an online download error once. Calls arriving while one is being processed, during
        /// an abort, or during a download retry are ignored. Otherwise the processing event is set,
        /// downloads are aborted, and a message with a help link is shown for the code in param[0].
        /// The event is reset afterwards.
        /// </summary>
        private void DownloadErrorHandler(object[] param)
        {
            try
            {
                if (param == null)
                    return;

                if (IsProcessingOnlineRestoreError() || IsAbort() || IsRetryingDownload())
                    return;

                _eventProcessingOnlineError.Set();
                if (_downloadHandler != null)
                    _downloadHandler.vDownloadAbort(true);

                // NetworkError is the fallback when param[0] is missing or is not a
                // DalvoniaErrorCodes value.
                LanreNor.DalvoniaErrorCodes code = DalvoniaErrorCodes.NetworkError;
                try { code = (DalvoniaErrorCodes)param[0]; }
                catch (Exception) { }

                ShowNonBlockingErrorMessage(GetRestoreErrorString(code), GetRestoreErrorLinkID(code), GetRestoreErrorLinkString(code));

                _eventProcessingOnlineError.Reset();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Maps an online error code to its message resource. Related authentication and suspension
        /// codes share one message, and any unlisted code gets the general error text.
        /// </summary>
        private string GetRestoreErrorString(LanreNor.DalvoniaErrorCodes code)
        {
            switch (code)
            {
                case DalvoniaErrorCodes.AccountExpired:
                    return GHelper.GetResourceString("IDS_ERR_ACCOUNT_EXPIRED_CONTACT");
                case DalvoniaErrorCodes.AccountDeactivated:
                    return GHelper.GetResourceString("IDS_ERR_ACCOUNT_SUSPENDED");
                case DalvoniaErrorCodes.AccountBlocked:
                    return GHelper.GetResourceString("IDS_ERR_ACCOUNT_SUSPENDED");
                case DalvoniaErrorCodes.InvalidUserID:
                    return GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION");
                case DalvoniaErrorCodes.UserIDNotExist:
                    return GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION");
                case DalvoniaErrorCodes.InvalidPassword:
                    return GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION");
                case DalvoniaErrorCodes.AccountArchived:
                    return GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_ARCHIVED");
                case DalvoniaErrorCodes.AccountIsDeleted:
                case DalvoniaErrorCodes.UserSessionNotFound:
                    return GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_DELETED");
                case DalvoniaErrorCodes.ConfirmEmailRequired:
                    return GHelper.GetResourceString("IDS_CONFIRM_EMAIL_STATUS");
                case DalvoniaErrorCodes.AccountUserIdNotAvailable:
                    return GHelper.GetResourceString("IDS_ERR_USER_SUSPENDED");
                case DalvoniaErrorCodes.NetworkError:
                    return GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
                case DalvoniaErrorCodes.SearchOnlyUserError:
                    return GHelper.GetResourceString("IDS_SEARCH_ONLY_USER_ERROR");
                default:
                    return GHelper.GetResourceString("IDS_ERR_GENERAL");
            }
        }

        /// <summary>
        /// Picks the help-link ID shown with the message. All account and session codes share
        /// LINK_DALVONIA2_UNSPECIFIED, AccountExpired has its own ID, and network and unlisted
        /// codes share another.
        /// </summary>
        private int GetRestoreErrorLinkID(LanreNor.DalvoniaErrorCodes code)
        {
            LinkBuilder builder = LinkBuilder.GetInstance();
            switch (code)
            {
                case DalvoniaErrorCodes.AccountExpired:
                    return 298;
                case DalvoniaErrorCodes.AccountDeactivated:
                case DalvoniaErrorCodes.AccountBlocked:
                case DalvoniaErrorCodes.InvalidUserID:
                case DalvoniaErrorCodes.UserIDNotExist:
                case DalvoniaErrorCodes.InvalidPassword:
                case DalvoniaErrorCodes.AccountArchived:
                case DalvoniaErrorCodes.AccountIsDeleted:
                case DalvoniaErrorCodes.UserSessionNotFound:
                case DalvoniaErrorCodes.AccountUserIdNotAvailable:
                case DalvoniaErrorCodes.ConfirmEmailRequired:
                    return LinkBuilder.LINK_DALVONIA2_UNSPECIFIED;
                case DalvoniaErrorCodes.NetworkError:
                    return 334;
                default:
                    return 334;
            }
        }

        /// <summary>
        /// Picks the link text. Account and session codes get an empty string. AccountExpired gets
        /// the contact-support text, and network and unlisted codes get the
        /// connection-troubleshooting text.
        /// </summary>
        private string GetRestoreErrorLinkString(LanreNor.DalvoniaErrorCodes code)
        {
            switch (code)
            {
                case DalvoniaErrorCodes.AccountExpired:
                    return GHelper.GetResourceString("IDS_LINK_CONTACT_SUPPORT");
                case DalvoniaErrorCodes.AccountDeactivated:
                case DalvoniaErrorCodes.AccountBlocked:
                case DalvoniaErrorCodes.InvalidUserID:
                case DalvoniaErrorCodes.UserIDNotExist:
                case DalvoniaErrorCodes.InvalidPassword:
                case DalvoniaErrorCodes.AccountArchived:
                case DalvoniaErrorCodes.AccountIsDeleted:
                case DalvoniaErrorCodes.UserSessionNotFound:
                case DalvoniaErrorCodes.AccountUserIdNotAvailable:
                case DalvoniaErrorCodes.ConfirmEmailRequired:
                    {
                        return string.Empty;
                    }
                case DalvoniaErrorCodes.NetworkError:
                    return GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
                default:
                    return GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
            }
        }

        #endregion
    }
}
