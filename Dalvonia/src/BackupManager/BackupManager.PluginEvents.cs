/*
 * Reacts to events raised by the online handlers, the compressor and hash-generator plugins, and
 * several timers, and moves each processed file through the backup list, the versioning manager,
 * the skipped-files dictionary and the files report. When the hash generator finishes a file, it
 * decides whether a fresh .gsxml metadata file is needed and may start the dedup-check and
 * new-folder online threads. Their upload-complete batches then take files off the backup list,
 * record them in versioning and advance the run progress. Failures put the file into
 * DicSkippedFiles and back onto the backup list with a pending reason. The handlers share
 * m_backupList, DicSkippedFiles (locked on itself), oDeDupTempLimitSemaphore and the progress
 * counters nUploadedCountPerBackupRun and oFilesPopulator.nPopulatedCount, and the timers poll the
 * temp folders to restart online work.
 */
using System;
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using LanreNor;
using Dalvonia.Versioning;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ZetaLongPaths;
using System.Linq;
namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        /// <summary>
        /// Takes a deleted item off the backup list and, if the versioning cache holds a record
        /// keyed by the hash of its path, removes it from versioning too. It then deletes the
        /// guid-named file and its .gsxml and ._gsxml siblings from both the dedup temp folder and
        /// the backup cache. The inner try logs file-deletion failures on their own, so they never
        /// reach the outer message about the lists.
        /// </summary>
        void OCheckDeDupOnlineHandler_RemoveItemEvent(string filePath, string guid)
        {
            try
            {
                m_backupList.RemoveEntryEx(filePath);

                // Holds at most the one path passed in, wrapped in a list because RemoveMultiItems
                // takes a collection.
                List<string> CheckedinFile = new List<string>();
                if (CoreStaticMembers.oVersioningManager != null)
                {
                    // The path hash is the key of m_dicCachedDBRecords, so a hit means the file
                    // was already recorded in versioning.
                    ulong nFileHash = Platform.ComputeHashEx(filePath);                
                    if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(nFileHash))
                    {
                        CheckedinFile.Add(filePath);
                        CoreStaticMembers.ologger.LogToFile("Add file to Deleted items  : " + filePath + "  because it child of the watcher folder Path :::  "+ filePath, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);
                    }
                }

                // Stays zero whenever the versioning manager is null, so RemoveMultiItems is only
                // reached with a non-null manager.
                if (CheckedinFile.Count > 0)
                {
                    CoreStaticMembers.oVersioningManager.RemoveMultiItems(CheckedinFile);
                }   

                //delete the gsxml from the Dedup temp and backup cache
                try
                {
                    // The guid is the file name inside both folders; for a guid "abc" this deletes
                    // abc, abc.gsxml and abc._gsxml in each folder.
                    string deDupfile = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, guid);
                    ZlpIOHelper.DeleteFile(deDupfile);
                    ZlpIOHelper.DeleteFile(deDupfile + ".gsxml");
                    ZlpIOHelper.DeleteFile(deDupfile + "._gsxml");

                    string backupcachfile = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory, guid);
                    ZlpIOHelper.DeleteFile(backupcachfile);
                    ZlpIOHelper.DeleteFile(backupcachfile + ".gsxml");
                    ZlpIOHelper.DeleteFile(backupcachfile + "._gsxml");
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogException("Failed deleting file and gsxml");
                }

            }
            catch (Exception )
            {
                CoreStaticMembers.ologger.LogException("Failed removing deleted file from pending and backup lists: " + filePath);
            }
        }

        #region START ONLINE INSTANCE

        /// <summary>
        /// Creates the new-folder online handler once and sends it a request on a fresh thread. It
        /// returns before starting any thread unless IsIntelli is true and the manager has not been
        /// aborted.
        /// </summary>
        void vStartOnlineManagernewfolderThread()
        {

            if (Settings.GetInstance().IsIntelli() == false)
                return;

            CoreStaticMembers.ologger.LogToFile("BEGIN  vStartOnlineManager newfolder Thread .... ", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);

            if (bBackupManagerAborted)
                return;

            new System.Threading.Thread(delegate()
            {
                try
                {
                    // CultureInfo(string.Empty) is the invariant culture, so formatting and
                    // parsing on this thread do not depend on the user's locale.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

                    // Checking and clearing the flag under the lock lets only one thread build the
                    // handler and timer; the catch at the end sets the flag back so a later call
                    // can retry creation.
                    lock (OnewfolderLockObject)
                    if (bShouldStartOMFornewfolder)
                    {
                        CoreStaticMembers.ologger.LogToFile("Create newfolder OnlinHandler Object ", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);

                        bShouldStartOMFornewfolder = false;

                        onewfolderOnlineHandler = new Dalvonia.newfolder();
                        onewfolderOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(onewfolderOnlineHandler_OnlineHandlerActionComplete);
                        onewfolderOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(onewfolderOnlineHandler_OnlineHandlerError);
                        // Progress and user-flag events reuse the upload and dedup-check handlers'
                        // methods, so all online handlers report through the same BackupManager
                        // events.
                        onewfolderOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                        onewfolderOnlineHandler.DeDuplicationFailedEvent += new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(onewfolderOnlineHandler_DeDuplicationFailedEvent);
                        onewfolderOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(onewfolderOnlineHandler_UploadFilesCompleteEvent);
                        onewfolderOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
                        onewfolderOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                        onewfolderOnlineHandler.RemoveDeletedItemEvent += new LanreNor.SharedEvents.RemoveItemDelegate(OCheckDeDupOnlineHandler_RemoveItemEvent);

                        //Start the newfolder timer
                        if (onewfolderTimer != null)
                            onewfolderTimer.Dispose();
                        // The previous timer is disposed first so only one new-folder timer fires
                        // its Elapsed callback.
                        onewfolderTimer = new System.Timers.Timer();
                        // 15000 ms is a 15-second poll; each tick runs onewfolderTimer_Elapsed,
                        // which may call this method again.
                        onewfolderTimer.Interval = 15000;
                        onewfolderTimer.Elapsed += new System.Timers.ElapsedEventHandler(onewfolderTimer_Elapsed);
                        onewfolderTimer.Enabled = true;
                    }

                    CoreStaticMembers.ologger.LogToFile("WAITING BIGIN  vStartOnlineManagernewfolderThread .... ", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);

                    // Taking the same lock again serializes request sending, so a thread from an
                    // overlapping call waits here until the earlier request returns.
                    System.Threading.Monitor.Enter(OnewfolderLockObject);
                    try
                    {

                        // Checked again after the lock is acquired because the wait can be long
                        // and the manager may have been aborted meanwhile.
                        if (bBackupManagerAborted)
                            return;

                        CoreStaticMembers.ologger.LogToFile("WAITING END  vStartOnlineManagernewfolderThread .... ", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);
                        CoreStaticMembers.ologger.LogToFile("Send newfolder Request to OM ", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);
                        onewfolderOnlineHandler.vSendOnlineHandlerRequest(new Dalvonia.CommonTypes.MachineInfo());
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(OnewfolderLockObject);
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {

                }
                catch (Exception Ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM newfolder instance ... Ex.Message " + Ex.Message, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Error);
                    // Lets the next call rebuild the handler after a failure anywhere in the
                    // creation or send steps.
                    bShouldStartOMFornewfolder = true;
                }
            }).Start();
        }
        #endregion

        #region Event Handlers my invoke from both IBackupPlugins and OnlineHandlerBase

        /// <summary>
        /// Forwards the user flags to BackupManager's own subscribers; the null check skips the
        /// call when nobody is subscribed.
        /// </summary>
        void oCheckDeDupOnlineHandler_UserFlagsUpdateEvent(int nFlags)
        {
            if (BackupManagerBackupManagerUserFlagsUpdatedEvent != null)
                BackupManagerBackupManagerUserFlagsUpdatedEvent(nFlags);
        }

        /// <summary>
        /// Handles a finished upload batch from the dedup-check handler. filesName and errorCode
        /// are parallel arrays read by the same index, so errorCode must be at least as long as
        /// filesName. File names and GUIDs arrive Base64-encoded and are decoded with
        /// sDecodeFrom64. Progress is recomputed once after the whole batch.
        /// </summary>
        void oCheckDeDupOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);

            for (int i = 0; i < filesName.Length; i++)
            {
                // Leaving on abort also skips the progress update for the batch.
                if (bBackupManagerAborted)
                    return;

                string sDecodedFilePath = sDecodeFrom64(filesName[i].sFileName);

                // Blocks until the backup list's bulk-processing event is signalled, so single
                // removals do not interleave with a bulk operation on the list.
                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(new ZlpFileInfo(sDecodedFilePath));

                // A GUID ending in .sgsthumb marks a thumbnail. Only its temp copy is deleted,
                // with no versioning record and no semaphore release.
                if(ZlpPathHelper.GetExtension(sDecodeFrom64(filesName[i].sFileGUID))==".sgsthumb")
                {
                    string _tempPath = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.TempFolderPath, ZlpPathHelper.GetFileNameFromFilePath(sDecodeFrom64(filesName[i].sFileGUID)));
                    ZlpIOHelper.DeleteFile(_tempPath);
                }
                else if (CoreStaticMembers.oVersioningManager != null)
                {
                    // lModificationDate is a Windows file time in 100-nanosecond ticks since 1601
                    // UTC, hence FromFileTimeUtc.
                    CoreStaticMembers.oVersioningManager.AddItem(sDecodedFilePath, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);

                    try
                    {
                        // Returns one slot to the semaphore that limits dedup temp use;
                        // SemaphoreFullException is swallowed so an extra release past the maximum
                        // count does no harm.
                        oDeDupTempLimitSemaphore.Release();
                    }
                    catch (SemaphoreFullException)
                    {
                    }
                }
                else
                    CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");

                // Zero is the success code; only successful files are written to the report and
                // offered to hybrid backup.
                if (errorCode[i] == 0)
                {
                    _filesReportManager.AddFile(sDecodedFilePath, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);

                    try
                    {
                        // Exceptions from hybrid backup are swallowed so one file cannot stop the
                        // rest of the batch.
                        if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
                        {
                            ApplyHybridBackup(filesName[i], sDecodedFilePath, false, false, true, "");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Adds the whole batch length, failed files included, to the per-run upload count.
            nUploadedCountPerBackupRun += filesName.Length;

            if (oFilesPopulator.nPopulatedCount > 0)
            {
                // Example: 150 uploaded of 200 populated gives 75. At exactly 100 both counters
                // reset for the next run. The positive check keeps the division from producing
                // infinity or NaN.
                dTotalProgress = (nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100;

                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;
                }
            }

            CoreStaticMembers.ologger.LogToFile("End  oCheckDeDupOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);
        }

        /// <summary>
        /// Handles a finished batch from the new-folder handler the same way as the dedup-check
        /// handler. It has no thumbnail branch, semaphore release or hybrid backup, and it does not
        /// add the batch to nUploadedCountPerBackupRun, so its progress figure uses only counts
        /// added by the other handlers.
        /// </summary>
        void onewfolderOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("Begin  onewfolderOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);

            for (int i = 0; i < filesName.Length; i++)
            {
                if (bBackupManagerAborted)
                    return;

                string sDecodedFilePath = sDecodeFrom64(filesName[i].sFileName);

                m_backupList.eventWaitForBulkProcessing.WaitOne();
                m_backupList.RemoveEntry(new ZlpFileInfo(sDecodedFilePath));

                if (CoreStaticMembers.oVersioningManager != null)
                    CoreStaticMembers.oVersioningManager.AddItem(sDecodedFilePath, DateTime.FromFileTimeUtc(filesName[i].lModificationDate), filesName[i].lFileSize, filesName[i].nFileFlags);
                else
                    CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");

                if (errorCode[i] == 0)
                {
                    _filesReportManager.AddFile(sDecodedFilePath, FilesReportHelper.FileState.Success, (FileFlags.FlagsNumbers)filesName[i].nFileFlags);
                }
            }

            if (oFilesPopulator.nPopulatedCount > 0)
            {
                dTotalProgress = (nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100;

                if (dTotalProgress == 100)
                {
                    nUploadedCountPerBackupRun = 0;
                    oFilesPopulator.nPopulatedCount = 0;
                }
            }

            CoreStaticMembers.ologger.LogToFile("End  onewfolderOnlineHandler_UploadFilesCompleteEvent " + filesName.Length, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);
        }

        void _ICompressorBackupPlugin_ReportedSpeedEvent(double dSpeed)
        {
            // Keeps only the latest reported compressor speed.
            dCurrentSpeed = dSpeed;
        }

        /// <summary>
        /// Turns a hybrid upload progress report into a single-file BackupProgressInfo in the
        /// HybridUpload state.
        /// </summary>
        void HybridProgress(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo progressInfo = new BackupProgressInfo();
            progressInfo.sFullFileName = sFileName;
            progressInfo.sFileName = ZlpPathHelper.GetFileNameFromFilePath(progressInfo.sFullFileName);
            progressInfo.enumProgressState = BackupProgressState.HybridUpload;
            progressInfo.dFileProgressPercentage = dPercentage;
            progressInfo.nFilesCount = 1;
            BackupManagerProgressEvent(progressInfo);
        }
        /// <summary>
        /// Turns compressor progress into a single-file BackupProgressInfo in the Compressing
        /// state.
        /// </summary>
        void _ICompressorBackupPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo progressInfo = new BackupProgressInfo();

            progressInfo.sFullFileName = sFileName;
            progressInfo.sFileName = ZlpPathHelper.GetFileNameFromFilePath(progressInfo.sFullFileName);
            progressInfo.enumProgressState = BackupProgressState.Compressing;
            progressInfo.dFileProgressPercentage = dPercentage;
            
            progressInfo.nFilesCount = 1;

            BackupManagerProgressEvent(progressInfo);
        }

        /// <summary>
        /// On success with CES enabled, takes the file off the backup list, records the CSE file's
        /// original path with its online metadata in versioning and counts one upload toward
        /// progress. Every successful file may then start the upload online thread and is cleared
        /// from the skipped list. On failure the file is added to the skipped list with FailedCopy
        /// and re-queued if it still exists; otherwise it is dropped from the backup list.
        /// </summary>
        void _ICompressorBackupPlugin_FileProcessingCompletedEvent(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bIsBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.Okay)
            {
                if (oSettings._DalvoniaCESConfig.CESEnabled == true)
                {
                    if (bBackupManagerAborted == true)
                        return;

                    if (bIsBlocklevel)
                    {
                        // A block-level result starts the dedup-check online thread before the
                        // list update.
                        vStartOnlineManagerCheckDeDupThread();
                    }

                    m_backupList.eventWaitForBulkProcessing.WaitOne();
                    m_backupList.RemoveEntry(new ZlpFileInfo(sFileName));

                    if (CoreStaticMembers.oVersioningManager != null)
                    {
                        // Looks up the online record by the name the compressor reported. A null
                        // result records nothing in versioning, but the upload is still counted
                        // below.
                        CSEFile onlineFile = CoreStaticMembers.oCSHandler.oGetOnlineInfoForCSEFile(sFileName);

                        if (onlineFile != null)
                        {
                            CoreStaticMembers.oVersioningManager.AddItem(onlineFile.sOriginalFilePath, DateTime.FromFileTimeUtc(onlineFile.OnlineFile.FileModifcationDate), onlineFile.OnlineFile.FileSize, onlineFile.OnlineFile.FileFlags);
                            CoreStaticMembers.ologger.LogToFile(" CES Succeded :" + onlineFile.sOriginalFilePath + "   ErrorCode : " + enumResultErrorCode.ToString(), GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);
                        }
                    }
                    else
                        CoreStaticMembers.ologger.LogError("Versioning Manager is NULL ###############FATAL####################");

                    // Adds one per file here, whereas the upload-complete handlers add a whole
                    // batch at once.
                    nUploadedCountPerBackupRun++;

                    if (oFilesPopulator.nPopulatedCount > 0)
                    {
                        dTotalProgress = (nUploadedCountPerBackupRun / (double)oFilesPopulator.nPopulatedCount) * 100;

                        if (dTotalProgress == 100)
                        {
                            nUploadedCountPerBackupRun = 0;
                            oFilesPopulator.nPopulatedCount = 0;
                        }
                    }

                }

                // The flag, kept outside this method, decides whether this completion starts the
                // upload online thread.
                if (bShouldStartOMForUpload == true)
                {
                    CoreStaticMembers.ologger.LogToFile("STARTING UPLOAD INSTANCE ... _ICompressorBackupPlugin_FileProcessingCompletedEvent", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Error);
                    vStartOnlineManagerUploadThread();
                }

                CoreStaticMembers.ologger.LogToFile("Copy Succeded : " + sFileName, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);
                //Remove the skipped files, because we are processing the file
                lock (DicSkippedFiles)
                {
                    // Keys are lower-cased paths, so entries differing only in letter case share
                    // one key.
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                        DicSkippedFiles.Remove(sFileName.ToLower());
                }

            }
            else
            {
                lock (DicSkippedFiles)
                {
                    // A file already in the skipped dictionary is left as it is, with no new entry
                    // and no change to the backup list.
                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        // A file that no longer exists is dropped from the backup list instead of
                        // being queued for retry.
                        if (ZlpIOHelper.FileExists(sFileName))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sFileName);

                            BackupItem bitem = new BackupItem(new ZlpFileInfo(sFileName), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(bitem, PendingReason.FailedCopy));

                            if(ZlpIOHelper.FileExists(bitem.fsiFile.FullName))
                                m_backupList.AddEntry(bitem.fsiFile, false, PendingReason.FailedCopy);
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new ZlpFileInfo(sFileName));
                        }
                    }
                }
            }
        }

        void _ICompressorBackupPlugin_BakupPluginErrorOcurredEvent(DalvoniaErrorCodes enumErrorCode, string sErrorMessage)
        {
            // Passes plugin errors straight through to BackupManager's error event.
            BackupManagerErrorOcurredEvent(enumErrorCode, sErrorMessage);
        }

        /// <summary>
        /// Hash-generator speed reports are ignored.
        /// </summary>
        void _IHashGeneratorPlugin_ReportedSpeedEvent(double dSpeed)
        {
        }

        /// <summary>
        /// Turns hash-generator progress into a single-file BackupProgressInfo in the
        /// HashGeneration state.
        /// </summary>
        void _IHashGeneratorPlugin_ReportedProgressEvent(string sFileName, double dPercentage, double dWholePercentage)
        {
            BackupProgressInfo progressInfo = new BackupProgressInfo();
            progressInfo.sFullFileName = sFileName;
            progressInfo.sFileName = ZlpPathHelper.GetFileNameFromFilePath(progressInfo.sFullFileName);
            progressInfo.enumProgressState = BackupProgressState.HashGeneration;
            progressInfo.dFileProgressPercentage = dPercentage;
            progressInfo.nFilesCount = 1;

            BackupManagerProgressEvent(progressInfo);
        }

        /// <summary>
        /// Decides whether a finished hash needs new metadata. Each candidate file is named
        /// hash-of-path plus original extension plus suffix; for C:\a\b.docx hashing to 123, the
        /// name is 123.docx.gsxml. On success it may start the online threads and clears the
        /// skipped entry. On failure it releases a semaphore slot and queues the file with a
        /// pending reason matched to the error code.
        /// </summary>
        void _IHashGeneratorPlugin_FileProcessingCompletedEvent(string sFileName, DalvoniaErrorCodes enumResultErrorCode, bool bisBlocklevel = false)
        {
            if (enumResultErrorCode == DalvoniaErrorCodes.Okay)
            {
                string sDedupTempPathToGsXml = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.DeDupTempFolderPath, Platform.ComputeHashEx(sFileName) + ZlpPathHelper.GetExtension(sFileName) + ".gsxml");
                string sBackupCachePathToGsXml = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Platform.ComputeHashEx(sFileName) + ZlpPathHelper.GetExtension(sFileName) + ".gsxml");
                string sBackupCachePathToGsxmlTemp = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Platform.ComputeHashEx(sFileName) + ZlpPathHelper.GetExtension(sFileName) + "._gsxml");

                // Directories keep their metadata in FoldersTempFolderPath, which the new-folder
                // timer scans, instead of the dedup temp folder.
                if (ZlpIOHelper.DirectoryExists(sFileName))
                {
                    sDedupTempPathToGsXml = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.FoldersTempFolderPath, Platform.ComputeHashEx(sFileName) + ZlpPathHelper.GetExtension(sFileName) + ".gsxml");
                }

                bool bGenerateDataInfo = false;

                // The first match wins. With none of the three files present, metadata is
                // generated. A dedup-temp .gsxml triggers regeneration only if its hashes differ.
                // A backup-cache .gsxml is deleted with its data file and regenerated. A ._gsxml
                // is either replaced or promoted, depending on the hash comparison.
                if (!ZlpIOHelper.FileExists(sDedupTempPathToGsXml) && !ZlpIOHelper.FileExists(sBackupCachePathToGsXml) && !ZlpIOHelper.FileExists(sBackupCachePathToGsxmlTemp))
                {
                    bGenerateDataInfo = true;
                }
                else if (ZlpIOHelper.FileExists(sDedupTempPathToGsXml))
                {
                    if (!bCompareFilesHashes(sDedupTempPathToGsXml, _IHashGeneratorPlugin.Hash))
                        bGenerateDataInfo = true;
                }
                else if (ZlpIOHelper.FileExists(sBackupCachePathToGsXml))
                {
                    // Removing the suffix gives the data file name, so 123.docx.gsxml also deletes
                    // 123.docx.
                    try { ZlpIOHelper.DeleteFile(sBackupCachePathToGsXml); ZlpIOHelper.DeleteFile(sBackupCachePathToGsXml.Replace(".gsxml", "")); }
                    catch (Exception) { CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its gsxml", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code); }
                    bGenerateDataInfo = true;
                    
                }
                else if (ZlpIOHelper.FileExists(sBackupCachePathToGsxmlTemp))
                {
                    if (!bCompareFilesHashes(sBackupCachePathToGsxmlTemp, _IHashGeneratorPlugin.Hash))
                    {
                        try { ZlpIOHelper.DeleteFile(sBackupCachePathToGsxmlTemp); ZlpIOHelper.DeleteFile(sBackupCachePathToGsxmlTemp.Replace("._gsxml", "")); }
                        catch (Exception) { CoreStaticMembers.ologger.LogToFile("Connot Delete the file on BackupChache: " + sFileName + " or its _gsxml", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code); }
                        bGenerateDataInfo = true;                   
                    }
                    else
                        ZlpIOHelper.MoveFile(sBackupCachePathToGsxmlTemp, sBackupCachePathToGsxmlTemp.Replace("._gsxml", "") + ".gsxml", false);
                    
                }
                if (bGenerateDataInfo)
                {
                    bool isColdstorage = false;
                    // The cold-storage check runs under _coldStorageLock and yields false when no
                    // validator is set.
                    lock (_coldStorageLock)
                    {
                        if (_ColdStorageVal != null)
                        {
                            // The second argument follows junctions unless DontFollowJunctions is
                            // configured.
                            isColdstorage = _ColdStorageVal.IsColdStorageFile(sFileName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                            isColdstorage = Settings.ValidateColdStorageitem(isColdstorage);
                        }
                    }
                    // The new metadata is always written to sDedupTempPathToGsXml, which is in the
                    // folders temp folder for directories.
                    _IHashGeneratorPlugin.bGenerateMetaDataFile(sDedupTempPathToGsXml, false, "", isColdstorage, null, _ocrValidator);
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Skipping Gnenerate Hash for the file: " + sFileName + "since its gsxml exists in DeDupTemp", GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);
                    // Reports progress for the skipped generation so listeners still see the file
                    // pass the hashing stage.
                    _IHashGeneratorPlugin_ReportedProgressEvent(sFileName, 1, 100);
                }

                // Interlocked gives each concurrent completion a distinct count, so nFirstTime
                // equals 1 for exactly one call, the first successful file.
                Interlocked.Increment(ref nFirstTime);

                // Online threads start on every 2000th consumed file (for example, at 4000), on
                // the first file, or when bRunCheckDeDupNow was set; that flag is then cleared.
                if ((nConsumedFilesCount % 2000 == 0 && nConsumedFilesCount > 0) || nFirstTime == 1 || bRunCheckDeDupNow)
                {
                    vStartOnlineManagerCheckDeDupThread();
                    vStartOnlineManagernewfolderThread();
                    bRunCheckDeDupNow = false;
                }

                //Remove the skipped files, because we are processing the file
                lock (DicSkippedFiles)
                {
                    if (DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                        DicSkippedFiles.Remove(sFileName.ToLower());
                }
            }
            else
            {
                // A slot is released on every failure, before the skipped check, so files already
                // on the skipped list still free their dedup temp slot.
                lock (DicSkippedFiles)
                {
                    //release DeDupTempLimitSemaphore
                    try { oDeDupTempLimitSemaphore.Release(); }
                    catch (SemaphoreFullException) { }

                    if (!DicSkippedFiles.ContainsKey(sFileName.ToLower()))
                    {
                        CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + sFileName, GenieLog.LogActionStatus.Information, GenieLog.LogActionType.Code);

                        if (ZlpIOHelper.FileExists(sFileName))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + sFileName);

                            BackupItem bitem = new BackupItem(new ZlpFileInfo(sFileName), BackupItemStatus.NotProcessed);

                            // Maps the error to a pending reason:
                            // FileDoesNotExistsInLocalRepository becomes AccessDenied,
                            // OutOfTempDiskSpace becomes DiskFullError, FileNotFound stays
                            // FileNotFound, and any other code becomes FailedCopy.
                            if (enumResultErrorCode == DalvoniaErrorCodes.FileDoesNotExistsInLocalRepository)
                            {
                                DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(bitem, PendingReason.AccessDenied));
                                m_backupList.AddEntry(bitem.fsiFile, false, PendingReason.AccessDenied);
                            }
                            else if (enumResultErrorCode == DalvoniaErrorCodes.OutOfTempDiskSpace)
                            {
                                DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(bitem, PendingReason.DiskFullError));
                                m_backupList.AddEntry(bitem.fsiFile, false, PendingReason.DiskFullError);
                            }
                            else if (enumResultErrorCode == DalvoniaErrorCodes.FileNotFound)
                            {
                                DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(bitem, PendingReason.FileNotFound));
                                m_backupList.AddEntry(bitem.fsiFile, false, PendingReason.FileNotFound);
                            }
                            else
                            {
                                DicSkippedFiles.Add(sFileName.ToLower(), new SkippedItems(bitem, PendingReason.FailedCopy));
                                m_backupList.AddEntry(bitem.fsiFile, false, PendingReason.FailedCopy);
                            }
                        }
                        else
                        {
                            m_backupList.RemoveEntry(new ZlpFileInfo(sFileName));
                        }
                    }
                }
            }
        }

        public bool IsAnyItemFailed()
        {
            // True whenever the skipped dictionary has at least one entry.
            return DicSkippedFiles.Count > 0 ? true : false;
        }

        /// <summary>
        /// Turns itself off while running so ticks do not overlap, then counts the .gsxml files
        /// waiting in dedup temp. It starts a dedup check only when a completion flag is set and
        /// records exist, clearing both flags so one completion causes one run. An aborted manager
        /// returns before the timer is turned off, so ticks keep arriving but do nothing.
        /// </summary>
        void oGlobalDeDupTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

            if (bBackupManagerAborted)
                return;

            oGlobalDeDupTimer.Enabled = false;
            ZlpDirectoryInfo zdf_DedupTemp = new ZlpDirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath);
            int recordsCount = zdf_DedupTemp.GetFiles("*.gsxml").Length;
            if ((bDedupQueCompleteRecieved || bBackupManagerCompleted) && recordsCount > 0)
            {
                bDedupQueCompleteRecieved = false;
                bBackupManagerCompleted = false;
                vStartOnlineManagerCheckDeDupThread();
                _lastDedupCount = 0;
                _lastDedupThreadCheck = DateTime.Now;
            }
            else
                _lastDedupCount = recordsCount;

            oGlobalDeDupTimer.Enabled = true;
        }

       
        /// <summary>
        /// Does the same for the folders temp folder and the new-folder thread.
        /// bBackupManagerCompleted is shared with the dedup timer, so whichever timer acts on it
        /// first clears it for both.
        /// </summary>
        void onewfolderTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

            if (bBackupManagerAborted)
                return;

            onewfolderTimer.Enabled = false;
            ZlpDirectoryInfo zdf_DedupTemp = new ZlpDirectoryInfo(CoreStaticMembers.oSettings.FoldersTempFolderPath);
            int recordsCount = zdf_DedupTemp.GetFiles("*.gsxml").Length;
            if ((bnewfolderCompleteRecieved || bBackupManagerCompleted) && recordsCount > 0 )
            {
                bnewfolderCompleteRecieved = false;
                bBackupManagerCompleted = false;
                vStartOnlineManagernewfolderThread();
            }

            onewfolderTimer.Enabled = true;
        }

        /// <summary>
        /// Takes a snapshot of the watcher's deleted files and empties the list under the lock, so
        /// the watcher can keep adding entries while the purge works on the copy.
        /// </summary>
        void oDeleteTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

            List<DeletedFile> lstCopy;
            lock (lstWatcherDeletedFiles)
            {
                lstCopy = new List<DeletedFile>(lstWatcherDeletedFiles);
                lstWatcherDeletedFiles.Clear();
            }

            if (lstCopy.Count > 0)
                if(bShouldStartOMForPurge == true)
                    vStartOnlineManagerPurgeThread(lstCopy);
        }

        #endregion

        #region Watcher Helper methods

        /// <summary>
        /// Returns renames ready to report and removes them from _lstWatcherRenamedFiles, keyed by
        /// the hash of the new path. Renames whose old extension is excluded are removed without
        /// being reported. Auto-excluded paths renamed within 600 seconds, folders already on the
        /// backup list and files never backed up stay in the dictionary for a later call.
        /// </summary>
        private List<RenamedPath> GetRenamedPaths()
        {
            List<RenamedPath> lstConfirmedRenamed = new List<RenamedPath>();
            List<ulong> lstToBeDeleted = new List<ulong>();

            lock (_lstWatcherRenamedFiles)
            {
                foreach (var item in _lstWatcherRenamedFiles.Values)
                {
                    bool bFound = false;
                    foreach (var _autoExcludedPath in _renameAutoExclude)
                    {
                        // Case-insensitive prefix test over the excluded path's length, so an
                        // exclusion of C:\Temp matches c:\temp\x.txt.
                        if (string.Compare(_autoExcludedPath, 0, item.renamedPath.sNewFilePath, 0, _autoExcludedPath.Length, true) == 0)
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (bFound && item.SecondsSinceFirstRename < 600)//we exclude files renamed within the first 10 minutes since added in our monitor list (i.e. bFound==true).
                        continue;

                    //skip folders that are already in the backup list
                    if (ZlpIOHelper.DirectoryExists(item.renamedPath.sNewFilePath) && m_backupList.GetEntry(item.renamedPath.sNewFilePath, true) != null)
                        continue;

                    bool bIsFolder = ZlpIOHelper.DirectoryExists(item.renamedPath.sNewFilePath);
                    // Assumes oVersioningManager is set; a file counts as backed up if either its
                    // old or its new path is known to versioning.
                    bool bIsPreviouslyBackedUp = CoreStaticMembers.oVersioningManager.IsBackedup(item.renamedPath.sOldFilePath) || CoreStaticMembers.oVersioningManager.IsBackedup(item.renamedPath.sNewFilePath);
                    if (!bIsFolder && !bIsPreviouslyBackedUp)
                        continue;

                    if(!bIsFolder)
                    {
                        // Takes the text after the last dot of the old path; report.tmp yields
                        // tmp, which is then lower-cased and trimmed before lookup.
                        int extindex = item.renamedPath.sOldFilePath.LastIndexOf('.');
                        if (extindex != -1)
                        {
                            string tempExtension = item.renamedPath.sOldFilePath.Substring(extindex + 1);
                            if (_rename_delete_excludedExtensions.Contains(tempExtension.ToLower().Trim()))
                            {
                                lstToBeDeleted.Add(Platform.ComputeHashEx(item.renamedPath.sNewFilePath));
                                continue;
                            }      
                        }
                    }

                    lstConfirmedRenamed.Add(item.renamedPath);
                    lstToBeDeleted.Add(Platform.ComputeHashEx(item.renamedPath.sNewFilePath));
                }

                // Removal is done after the loop because changing the dictionary while enumerating
                // its Values throws InvalidOperationException.
                foreach (ulong nHash in lstToBeDeleted)
                    _lstWatcherRenamedFiles.Remove(nHash);

            }
            return lstConfirmedRenamed;
        }
        #endregion
    }
}
