/*
 * Runs one backup worker from start to finish. It signals the scheduler that it is ready and waits
 * to be told to run. It then empties the backup cache folder, builds the cold storage and OCR
 * validators, the VSS manager and the network connection, and enters a loop that takes items from
 * m_backupList. Each file goes one of three ways: whole-file hashing, rsync block-level, or xdelta
 * block-level. Any of these can read either the live file or a VSS snapshot path. When the list
 * and the spool folders are empty, it closes the session, works out the next backup time, resets
 * VSS and waits for the next run signal inside the same loop. Abort, pause, finished and waiting
 * flags, several locks and a few wait handles are shared with the rest of the class and govern
 * every stage.
 */
using System;
using System.Threading;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using Dalvonia.Scheduler;
using Dalvonia.DeltaManagers;
using Dalvonia.ThumbnailsManager;
using Dalvonia.CommonTypes;
using Dalvonia.xDeltaManager;

using LanreNor;
using static LanreNor.DataSelectionScaner;

using GenieLog;

using Xceed.Zip;
using Xceed.FileSystem;
using Xceed.Compression;

using VSSManager;

using ZetaLongPaths;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        /// <summary>
        /// Returns only once bBackupManagerAborted is seen, either at its two early checks or at
        /// the top of the main loop, or when an exception escapes the outer try. Every exit after
        /// the early returns ends with the speed calculation and VSS being stopped and the current
        /// snapshot disposed.
        /// </summary>
        private void DoBackup()
        { 
            // An empty culture name gives the invariant culture, so numbers and dates turned into
            // strings on this thread come out the same on every machine, whatever its regional
            // settings. This covers the cache file names built from hash values and the log text.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            // An abort requested before the worker gets this far ends the method before any UI
            // progress is sent or the scheduler is signalled.
            if (bBackupManagerAborted)
            {
                return;
            }

            // Tells the UI that the manager is preparing to scan, before it blocks below waiting
            // for the run signal.
            vSendGenericUIProgress(BackupProgressState.InitilizingScan);

            // While blocked on eventRunBackupNow the manager reports itself finished. Other code
            // reading bBackupManagerFinished therefore sees it idle until a run is requested.
            bBackupManagerFinished = true;

            //Raising an event to the backup scheduler to indicate that the BackupManager is Initilized and the UI can 
            //request a scan now, if requested
            Scheduler.BackupScheduler.eventBackupInitilaized.Set();

            //Wait for RunBackupNow Event to start backup
            eventRunBackupNow.WaitOne();         
                      
            // Once released by the run signal, the manager is no longer finished or waiting. Both
            // flags are set again only in the session-complete branch near the end of the loop.
            bBackupManagerFinished = false;
            bBackupManagerWaiting = false;

            // An abort can be what released the wait above, so it is checked again before any work
            // starts.
            if (bBackupManagerAborted)
            {
                return;
            }

            // Refreshes the list of local drives. IsDriveLocal relies on this list later to decide
            // whether a VSS snapshot may be taken for a file's drive.
            LocalDrivesEnumHandler.LoadLocalDrivesList(false);                   

            string[] strPendingGsxmlFiles;
            DalvoniaErrorCodes[] arFailureErrorCodes;

            // Asks the recovery object for pending de-dup gsxml files and their failure codes.
            // This happens before the cache folder below is emptied.
            oRecoveryObject.sArrCheckForPendingCheckDeDupGSXML(out strPendingGsxmlFiles, out arFailureErrorCodes);

            //Delete the Backup Cache Folder Files at the Start of each BackupSession

            CoreStaticMembers.ologger.LogToFile("BEGIN DELETING ALL FILES FROM BACKUP CACHE");

            // Full names are copied into a separate list before any file is deleted, so the
            // deletions do not run over the array that enumerated the folder. The pattern "*.*"
            // takes every file in the folder.
            ZlpFileInfo[] cachlis = ZlpIOHelper.GetFiles(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory, "*.*");
            List<string> filestodel = new List<string>();
            foreach (ZlpFileInfo file in cachlis)
            {
                filestodel.Add(file.FullName);
            }
            foreach (string file in filestodel.ToArray())
            {
                // Each delete has its own try, so one locked or missing file is only logged and
                // the rest of the cache is still cleared.
                try
                {
                    ZlpIOHelper.DeleteFile(file);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DoBackup ... Unable to Delete the file : " + file + " ... Ex.Message ::: " + e.Message);
                }
            }

            CoreStaticMembers.ologger.LogToFile("END DELETING ALL FILES FROM BACKUP CACHE");
            
            // Reports Idling while the thread waits for the file populator to signal that
            // population has started.
            vSendGenericUIProgress(BackupProgressState.Idling);


            //Wait for the population thread to happen

            oFilesPopulator.MrePopulaterStart.WaitOne();

            //If cold storage is enabled, then initialize the cold storage validator object
            lock (_coldStorageLock)
            {
                // The validator is discarded and rebuilt at each start of DoBackup, so cold
                // storage settings changed since the last run take effect. It is built when cold
                // storage is switched on or when StorageType is above 1. It is swapped under
                // _coldStorageLock because the per-file checks and
                // VerifyBlockLevelSingleFileStorage read it under the same lock.
                _ColdStorageVal = null;
                Settings settings = Settings.GetInstance();
                if (settings._Configurations.EnableColdStorage || settings._Configurations.StorageType > 1) 
                {
                    _ColdStorageVal = new ColdStorageValidator(settings._DalvoniaPaths.DataXMLPath);
                }
            }
            //initialize ocr validator
            lock (_ocrLock)
            {
                // Same pattern as the cold storage validator. The OCR validator exists only when
                // the online settings report IntelligentAndOCR, and stays null otherwise. The hash
                // and compressor plugins then receive null for it.
                _ocrValidator = null;
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                {
                    _ocrValidator = new OCRValidator(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);
                }
            }
            //load the excluded and ocr extension list from xml
            ReloadExtensionsList();

            //need to reload hyrbid filters for attaching the extensions AFTER reload extensions list
            InitializeHybridFiltersManager();

            //Initlize VSS Manager...can't initilize at constructor as in case of SD Card attached system could lose connection to card and app will stop 
            lock (VssInstanceLock)
            {
                // The VSS manager is created lazily and only when none exists. A manager left from
                // an earlier call of DoBackup is reused.
                if (_VSSManager == null)
                {
                    _VSSManager = VSSManager.VSSSnapshotManager.GetInstance();
                    _VSSManager.SetLog(CoreStaticMembers.ologger);
                }

                // The snapshot handler is attached on each pass through here, outside the null
                // check. The session-complete branch detaches it with a new delegate for the same
                // method. .NET removes it because delegates compare equal by target and method.
                _VSSManager.CreatingVssSnapshtEvent += new VSSManager.VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
            }


            //Make the security connection to the task network location.
            bHandleNetworkConnection(false);


            // Any exception that escapes the per-item handling leaves the loop. It lands in the
            // outer catch at the end, which logs it and raises BackupManagerErrorOcurredEvent
            // unless the abort was manual.
            try
            {
                if (m_backupList == null)
                    CoreStaticMembers.ologger.LogError("Backup list is not initialized");

                // Seeds zlpFSI before the loop. It is overwritten at every pass by the item
                // fetched at that pass, and the inner catch uses it to find the item that failed.
                BackupItem oFirstItem = m_backupList.FetchFirst();
                IZlpFileSystemInfo zlpFSI = oFirstItem == null ? null : oFirstItem.fsiFile;
                // Counts files that reached processing. While paused, this index is read with
                // GetAt instead of fetching the next entry. It is stepped back by one when a
                // paused pass handed its item to the uploader, so the same position is read again.
                int nItemIndex = 0;
                // Set when an item is passed over because it is not a watched file or is still
                // being modified. The completion test below treats a skipped item as allowing the
                // session to finish even though the list still has entries.
                bool skipped = false;
                // Start of the 30-second interval after which the backup list is written to disk
                // during processing.
                DateTime previousDumpDateTime = DateTime.Now;
                // The existence of this file on disk is what pauses the manager. It is checked at
                // every pass of the loop.
                string sPauseStateFile = Settings.GetInstance()._DalvoniaPaths.PauseStateFile;

                // In Intelli mode the failed-files event is cleared before the loop, so the waits
                // on it below really block until something sets it.
                if (oSettings.IsIntelli())
                {
                    mreFailedFilesEvent.Reset();
                }
                
                // Each pass handles at most one item. A pass either processes a fetched item,
                // drops or skips it, or, when nothing was fetched, tests whether the session is
                // complete.
                while (!bBackupManagerAborted)
                {
                    // Reset at every pass. The plugins set it through their out parameters, and
                    // while it stays false the item is counted and marked processed at the end of
                    // the file branch.
                    bool toBeUploaded = false;
                    
                    // Pause is called only on the change from running to paused, so the file
                    // staying on disk does not call Pause again at every pass.
                    if (ZlpIOHelper.FileExists(sPauseStateFile) && !bBackupManagerPaused)
                    {
                        Pause();
                    }
                    try
                    {
                        if (oSettings.IsIntelli())
                        {
                            // In Intelli mode the thread waits, one second at a time, while the
                            // backup list still has entries. It gives up after 301 waits, about
                            // five minutes at most. Each wait returns early once
                            // mreFailedFilesEvent is signalled, so the 301-step cap still ends the
                            // loop quickly in that case.
                            int itemp = 0;
                            while (m_backupList.GetCount() > 0)
                            {
                                mreFailedFilesEvent.WaitOne(1000);
                                itemp++;
                                if (itemp > 300) { break; }
                            }
                        }

                        BackupItem oProgressFileInfo;
                        PendingReason enReason;
      
                        // While paused the list position must not move, so the item at nItemIndex
                        // is read in place. When running, FetchNextWithReason advances the list
                        // and also says why the item is pending, for example RetryVSS.
                        if (bBackupManagerPaused)
                        {
                            oProgressFileInfo = m_backupList.GetAt(nItemIndex, out enReason);
                        }
                        else
                        {
                            oProgressFileInfo = m_backupList.FetchNextWithReason(out enReason);
                        }
                        // A null item leaves zlpFSI null. The pass then goes to the completion
                        // test instead of processing anything.
                        zlpFSI = oProgressFileInfo == null ? null : oProgressFileInfo.fsiFile;

                        // A fetched item clears the skipped flag. The flag only stays set if this
                        // pass skips the item again.
                        if (oProgressFileInfo != null)
                        {
                            skipped = false;
                            // Items that no longer exist as a file or a folder are removed from
                            // the list and not counted. If the existence check itself throws, the
                            // failure is only logged and the item carries on to processing.
                            try
                            {
                                //Will check it the item exists
                                if(!ZlpIOHelper.DirectoryExists(oProgressFileInfo.fsiFile.FullName) && !ZlpIOHelper.FileExists(oProgressFileInfo.fsiFile.FullName))
                                {
                                    m_backupList.RemoveEntry(oProgressFileInfo.fsiFile);
                                    continue;
                                }
                            }
                            catch(Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException("Failed checking item existence: " + oProgressFileInfo.fsiFile.FullName, ex);
                            }
                            
                            //Bypass the already processed jobs
                            if (oProgressFileInfo.enumFileStatus == BackupItemStatus.Processed)
                            {
                                continue;
                            }
                        }

                        //Wait for Backup Manager to Resume if it's Paused
                        mrePauseEvent.WaitOne();

                        // When nothing was fetched this pass, the else branch further down runs
                        // the session-complete test instead.
                        if (zlpFSI != null)
                        {
                            //The Item here can be a file or a directory
                            if ((zlpFSI.Attributes & ZetaLongPaths.Native.FileAttributes.Directory) > 0)
                            {
                                //Now handle a directory which now is composed of metadata or as a Zero (No Child) Directory!.
                                ZlpDirectoryInfo zlpDirFSI = (ZlpDirectoryInfo)zlpFSI;

                                // A directory is processed only when it has no subfolders and no
                                // files. It goes to the hash plugin with an empty path, is counted
                                // and is marked processed. A directory with any children is simply
                                // removed from the list.
                                if (zlpDirFSI.GetDirectories().Length == 0 && zlpDirFSI.GetFiles().Length == 0)
                                {
                                    nConsumedFilesCount++;
                                    _IHashGeneratorPlugin.vProcessFile(zlpFSI, string.Empty, false, out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);
                                    oProgressFileInfo.enumFileStatus = BackupItemStatus.Processed;
                                }
                                else
                                {
                                    // Non-empty directories are taken out of the list and not
                                    // counted.
                                    m_backupList.RemoveEntry(zlpFSI);
                                }
                            }
                            else
                            {
                                #region Start Processing

                                //Verify whether this file has an Active Snapshot which should be updated
                                //with any new changes to file.

                                if (!CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile(zlpFSI as ZlpFileInfo))
                                {
                                    // Files the versioning manager declines to back up are flagged
                                    // as skipped and left out of this pass.
                                    skipped = true;
                                    continue;
                                }
                                // Marks that real file processing is under way and the session is
                                // not complete. nItemIndex advances only for files that get this
                                // far.
                                bProcessingStarted = true;
                                bBackupManagerCompleted = false;
                                nItemIndex++;

                                //First Generate the thumbnail/Meta Data for Image backup 
                                if (oCurrentIncludeHandler.isGenerateThumbExtension(zlpFSI.Extension.ToLower()) && Settings.NeedGenerateThumb(((ZlpFileInfo)zlpFSI).Length) && oSettings._Configurations.EnableStream && Settings.NeedGenerateThumb(((ZlpFileInfo)zlpFSI).Length))
                                {
                                    ThumbnailsManager.ThumbnailsManager thManager = new ThumbnailsManager.ThumbnailsManager(zlpFSI.FullName);
                                    thManager.vGenerateThumbs();
                                    vUploadThumbs();
                                    _IHashGeneratorPlugin.SmallThumbnailHash = thManager.sSmallThumbHash;
                                    _IHashGeneratorPlugin.LargeThumbnailHash = thManager.sLargeThumbHash;
                                }

                                // Two independent choices are made for each file. bUseVSS reads
                                // from a snapshot path instead of the live file, and bUseXDelta
                                // turns on block-level handling through rsync or xdelta. Their
                                // four combinations select the branches below.
                                bool bUseVSS = false;
                                bool bUseXDelta = false;
                                string szExtension = zlpFSI.Extension.ToLower();
                                CoreStaticMembers.ologger.LogToFile(("Checking VSS and BL rules for extension: " + szExtension) ?? string.Empty);

                                // Junctions are followed during the cold storage check unless
                                // DontFollowJunctions is set. The raw answer is then passed
                                // through Settings.ValidateColdStorageitem, and in this method the
                                // result is only logged.
                                bool IsColdStorageFile = false;
                                //Check if the file is under cold storage
                                lock (_coldStorageLock)
                                {
                                    if (_ColdStorageVal != null)
                                    {
                                        // Runs only when a cold storage validator was built at the
                                        // start, so the flag stays false when cold storage is off.
                                        IsColdStorageFile = _ColdStorageVal.IsColdStorageFile(zlpFSI.FullName, !(Settings.GetInstance()._Configurations.DontFollowJunctions));
                                        IsColdStorageFile = Settings.ValidateColdStorageitem(IsColdStorageFile);
                                    }
                                }
                                // Logs the cold storage result for the current file.
                                CoreStaticMembers.ologger.LogToFile("Is Cold Storage file: " + IsColdStorageFile.ToString());

                                //intially making the VSSError object to default error code so
                                //it will hold the default error code generated during verfication performed on file

                                VSSError VSSErr = VSSError.DoNotUseVSS;

                                // The VSS decision and the block-level extension test are made
                                // within one hold of extensionsLock, so both answers come from the
                                // same extension lists.
                                lock (extensionsLock)
                                {
                                    // The returned VSSError both chooses VSS and can say the file
                                    // must be skipped. VSSFirst also changes how a VSS failure is
                                    // handled later on.
                                    VSSErr = EnableVSSForFile(zlpFSI.FullName);

                                    // A file still being written is skipped for this pass.
                                    // continue leaves the lock block, and the lock is released as
                                    // the lock statement guarantees.
                                    if (VSSErr == VSSError.SkipFile)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File is being modified, skip");
                                        skipped = true;
                                        continue;
                                    }

                                    //Check if need VSS will give true in ForceVSS state, coulc have multiple other reasons .i.e user setting, always VSS list
                                    //cold storae item and negative list too.
                                    bUseVSS = (VSSErr == VSSError.ForceVSS || enReason == PendingReason.RetryVSS || VSSErr == VSSError.VSSFirst);

                                    // VSS is used for ForceVSS or VSSFirst, or whenever the item
                                    // was queued with PendingReason.RetryVSS, whatever
                                    // EnableVSSForFile returned. For example, DoNotUseVSS together
                                    // with a RetryVSS reason still gives true.
                                    CoreStaticMembers.ologger.LogToFile("Force VSS on file: " + bUseVSS.ToString());

                                    // Block-level handling needs the extension to be in
                                    // aBLExtensions. An empty extension never qualifies.
                                    if (!string.IsNullOrEmpty(szExtension) && aBLExtensions.Contains(szExtension))
                                    {
                                        var oFileInfo = zlpFSI as ZlpFileInfo;
                                        // The size test is strict. A file whose length equals
                                        // MinBlSize is processed whole, and only larger files go
                                        // block-level.
                                        if (oFileInfo == null || oFileInfo.Length > MinBlSize)
                                        {
                                            bUseXDelta = true;
                                        }
                                        else
                                        {
                                            CoreStaticMembers.ologger.LogToFile("File size is less than 5 MB, will not be taken as block level");
                                            bUseXDelta = false;
                                        }
                                    }
                                    CoreStaticMembers.ologger.LogToFile("Force xDelta on file: " + bUseXDelta.ToString());
                                }
                                // A snapshot is only possible on drives in the local drive list
                                // loaded at the start. For any other drive VSS is turned off and
                                // the file goes down the live path below.
                                if (bUseVSS && !LocalDrivesEnumHandler.IsDriveLocal(zlpFSI.FullName))
                                {

                                    CoreStaticMembers.ologger.LogToFile("Drive is not VSS supported, no VSS snapshot will be generated: " + zlpFSI.FullName);
                                    bUseVSS = false;
                                }

                                // Inside this branch filePath is the path the data is read from,
                                // while zlpFSI.FullName stays the file's identity for hashing,
                                // database lookups and cache names.
                                if (bUseVSS)
                                {
                                    try
                                    {
                                        // If the manager is missing, GetVssVolumePath throws, or
                                        // it returns nothing, filePath ends up as the live path.
                                        // The VSS branch then carries on using the original file.
                                        string filePath = null;

                                        try
                                        {
                                            lock (VssInstanceLock)
                                            {
                                                if (_VSSManager != null)
                                                {
                                                    _VSSManager.GetVssVolumePath(zlpFSI.FullName, out filePath);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            CoreStaticMembers.ologger.LogToFile("Failed to generate vss path, will try with normal path", LogActionStatus.Failure, LogActionType.Unknown);
                                            CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message, LogActionStatus.Failure, LogActionType.Unknown);
                                        }

                                        // Falls back to reading the live file when no snapshot
                                        // path was obtained.
                                        if (string.IsNullOrEmpty(filePath))
                                        {
                                            filePath = zlpFSI.FullName;
                                        }
                                        // Block-level processing through the snapshot. Every
                                        // failure inside it throws to the catch below, which
                                        // either reports the file or sends it to the live-file
                                        // branch.
                                        if (bUseXDelta)//changed for block level
                                        {

                                            #region VSS Block Level Processing

                                            //if which is still marked as block level even after this changes will
                                            //again be processed as block level 

                                            if (CoreStaticMembers.oVersioningManager != null)
                                            {
                                                // The item id is ComputeHashEx of the full path, the
                                                // same key used for m_dicCachedDBRecords. When a
                                                // record is cached, a copy of its path, modification
                                                // date, flags and size is handed to
                                                // VerifyBlockLevelSingleFileStorage under the cold
                                                // storage lock.
                                                ulong ulItemId = Platform.ComputeHashEx(zlpFSI.FullName);
                                                if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulItemId))
                                                {
                                                    VersioningInfo currentFileRecord = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulItemId];

                                                    //Create a clone of the version infomation structure
                                                    VersioningInfoEx zeroDeltaOriginalItemInfo = new VersioningInfoEx()
                                                    {
                                                        m_sItemFullPath = zlpFSI.FullName,
                                                        m_ModDate = currentFileRecord.m_ModDate,
                                                        m_flags = currentFileRecord.m_flags,
                                                        m_llSize = currentFileRecord.m_llSize,
                                                    };

                                                    if (currentFileRecord != null)
                                                    {
                                                        lock (_coldStorageLock)
                                                        {
                                                            VerifyBlockLevelSingleFileStorage(zeroDeltaOriginalItemInfo, _ColdStorageVal);
                                                        }
                                                    }
                                                }
                                            }

                                            // BlockLevelManager decides per file whether the rsync
                                            // method or the xdelta method is used.
                                            if (BlockLevelManager.GetBlockLevelType(zlpFSI.FullName) == BlockLevelManager.BlockLevelType.Rsync)
                                            {
                                                //send an event to the ui
                                                vSendXDeltaOPorogress(zlpFSI.FullName);
                                                // bDatabaseResident starts as whether the file has a
                                                // cached database record. It is forced back to false
                                                // when that record lacks the 8388608 flag bit while
                                                // a signature file exists.
                                                ulong uItemId = Platform.ComputeHashEx(zlpFSI.FullName);
                                                bool bDatabaseResident = false;
                                                if (CoreStaticMembers.oVersioningManager != null)
                                                {
                                                    bDatabaseResident = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(uItemId);
                                                    // Either DoRsync call reads from filePath, so a
                                                    // snapshot path is used as the data source when one
                                                    // was obtained.
                                                    if (bDatabaseResident
                                                        && (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[uItemId].m_flags & 8388608UL) != 8388608UL &&
                                                        ZlpIOHelper.FileExists(RSyncManager.GetSignatureFilePath(zlpFSI.FullName)))
                                                    {
                                                        bDatabaseResident = false;
                                                    }
                                                }
                                                // The delta path needs all three: a signature file,
                                                // a cached record that kept its resident status
                                                // above, and NeedNewSignature returning false. If
                                                // any is missing, a fresh signature is built and the
                                                // whole file is sent as a new block source.
                                                if (ZlpIOHelper.FileExists(RSyncManager.GetSignatureFilePath(zlpFSI.FullName))
                                                    & bDatabaseResident
                                                    && !RSyncManager.NeedNewSignature(zlpFSI.FullName))
                                                {
                                                    //We have a signature available, the delta is passed to the compressor

                                                    string sDestFilePath = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                        Platform.ComputeHashEx(zlpFSI.FullName).ToString());

                                                    // The delta is compressed to the cache as the path
                                                    // hash with .zxd appended. For example, a hash of 42
                                                    // gives "42.zxd" in the backup cache folder.
                                                    sDestFilePath = sDestFilePath + ".zxd";
                                                    // Leftovers from an earlier delta are cleared before
                                                    // a new one is made, and cleared again if the rsync
                                                    // step fails.
                                                    _rsManager.RemoveDeltaResidues(zlpFSI.FullName,
                                                         true);
                                                    var sDeltaOPFilePath = string.Empty;
                                                    // Only Success counts here, and the output path must
                                                    // also be non-empty and exist on disk. Anything else
                                                    // cleans up and throws.
                                                    RSyncManager.ErrorCodes errCode = _rsManager.DoRsync(zlpFSI.FullName, out sDeltaOPFilePath, filePath);
                                                    if (errCode != RSyncManager.ErrorCodes.Success
                                                        || string.IsNullOrEmpty(sDeltaOPFilePath)
                                                        || !ZlpIOHelper.FileExists(sDeltaOPFilePath))
                                                    {
                                                        //operation failed
                                                        _rsManager.RemoveDeltaResidues(zlpFSI.FullName,
                                                        true);
                                                        throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", zlpFSI.FullName, errCode.ToString()));
                                                    }

                                                    IZlpFileSystemInfo zlpDeltaOPFileInfo = new ZlpFileInfo(sDeltaOPFilePath);

                                                    // The compressor gets the delta file, not the
                                                    // original. The cost it uses is the delta's length,
                                                    // and bIsBlockSource is false because this is a
                                                    // change set, not a base.
                                                    CompressorFileInfo strucCompFi = new CompressorFileInfo()
                                                    {
                                                        SourceFileInfo = zlpDeltaOPFileInfo,

                                                        sOriginalFilePath = zlpFSI.FullName,
                                                        bIsBlockLevel = true,
                                                        bIsBlockLevelRSync = true,
                                                        bIsBlockSource = false,
                                                        bUseThisFileCost = true,
                                                        nFileCost = ((ZlpFileInfo)zlpDeltaOPFileInfo).Length
                                                    };

                                                    //Pass the calculated cost to the compressor
                                                    _ICompressorBackupPlugin.vProcessFile(strucCompFi,
                                                                                           sDestFilePath,
                                                                                             true,
                                                                                           out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);

                                                    // When the compressor hands the item to the
                                                    // uploader, delta residues are cleared through
                                                    // _BlManager and the cache output is deleted.
                                                    if (toBeUploaded)
                                                    {
                                                        //we're done with delta here, so remove the delta data ohterwise the old delta can take this file
                                                        //to be base file which is wrong, however we should consider this one case, with no failed case
                                                        _BlManager.RemoveDeltaResidues(zlpFSI.FullName, false);
                                                        ZlpIOHelper.DeleteFile(sDestFilePath);
                                                    }

                                                }
                                                else
                                                {

                                                    //A new signature is created and the whole file is passed to the compressor as block source

                                                    string sDestFilePath = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                        Platform.ComputeHashEx(zlpFSI.FullName).ToString());

                                                    // New-signature path. Earlier residues are cleared
                                                    // first with false, unlike the delta path, which
                                                    // uses true.
                                                    _rsManager.RemoveDeltaResidues(zlpFSI.FullName,
                                                        false);

                                                    // A resident record is removed from the versioning
                                                    // database, so the file is stored again as a new
                                                    // block source.
                                                    if (bDatabaseResident)
                                                    {
                                                        CoreStaticMembers.oVersioningManager.RemoveMultiItems(new List<String> { zlpFSI.FullName });
                                                    }


                                                    var sDeltaOPFilePath = string.Empty;
                                                    // Here DoRsync must report SuccessSignatureCreated.
                                                    // Plain Success is treated as a failure on this
                                                    // path.
                                                    RSyncManager.ErrorCodes errCode = _rsManager.DoRsync(zlpFSI.FullName, out sDeltaOPFilePath, filePath);
                                                    if (errCode != RSyncManager.ErrorCodes.SuccessSignatureCreated
                                                        || string.IsNullOrEmpty(sDeltaOPFilePath)
                                                        || !ZlpIOHelper.FileExists(sDeltaOPFilePath))
                                                    {
                                                        //operation failed
                                                        _rsManager.RemoveDeltaResidues(zlpFSI.FullName,
                                                            false);
                                                        throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", zlpFSI.FullName, errCode.ToString()));
                                                    }

                                                    IZlpFileSystemInfo originalFileInfo = new ZlpFileInfo(zlpFSI.FullName);

                                                    // The whole original file goes to the compressor as
                                                    // block source. sVolumeSource points at the snapshot
                                                    // path so the data is read from there, and
                                                    // bUseThisFileCost is false, so no precomputed cost
                                                    // is passed.
                                                    CompressorFileInfo strucCompFi = new CompressorFileInfo()
                                                    {
                                                        SourceFileInfo = originalFileInfo,
                                                        sVolumeSource = filePath,
                                                        sOriginalFilePath = zlpFSI.FullName,

                                                        bIsBlockLevel = true,
                                                        bIsBlockLevelRSync = true,
                                                        bIsBlockSource = true,
                                                        bUseThisFileCost = false,
                                                    };

                                                    _ICompressorBackupPlugin.vProcessFile(strucCompFi,
                                                                                           sDestFilePath,
                                                                                             true,
                                                                                           out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);


                                                    if (toBeUploaded)
                                                    {
                                                        //we're done with delta here, so remove the delta data ohterwise the old delta can take this file
                                                        //to be base file which is wrong, however we should consider this one case, with no failed case
                                                        _BlManager.RemoveDeltaResidues(zlpFSI.FullName, false);
                                                        ZlpIOHelper.DeleteFile(sDestFilePath);
                                                    }
                                                }

                                            }//if no rsync
                                            else
                                            {
                                                //using xdelta
                                                var szzeroDeltaFullPath = string.Empty;
                                                // When IsUseXdeltaOnFile does not return ErrSuccess,
                                                // xdelta is not run at all. The file is treated as
                                                // ErrStartNewVersion, so a new base is stored.
                                                xdeltaManager.ErrorCodes ePreviousScanCode;

                                                // Only in this VSS branch is xdelta first checked
                                                // with IsUseXdeltaOnFile. The live-file branch calls
                                                // DoxDelta directly.
                                                if (_BlManager.IsUseXdeltaOnFile(zlpFSI.FullName) == xdeltaManager.ErrorCodes.ErrSuccess)
                                                {
                                                    vSendXDeltaOPorogress(zlpFSI.FullName);
                                                    ePreviousScanCode = _BlManager.DoxDelta(zlpFSI.FullName,
                                                                out szzeroDeltaFullPath, filePath);
                                                }
                                                else
                                                {
                                                    ePreviousScanCode = xdeltaManager.ErrorCodes.ErrStartNewVersion;
                                                }

                                                // ErrSuccess means a delta file exists at
                                                // szzeroDeltaFullPath. It is compressed with a cost
                                                // equal to its own length and stored with the custom
                                                // .zxd extension.
                                                if (ePreviousScanCode == xdeltaManager.ErrorCodes.ErrSuccess)
                                                {
                                                    // The cache name here is the hash of the delta
                                                    // file's path plus the original file's extension,
                                                    // unlike the rsync names, which hash the original
                                                    // path.
                                                    string sDestFilePath = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                        Platform.ComputeHashEx(szzeroDeltaFullPath).ToString()
                                                        + ZlpPathHelper.GetExtension(zlpFSI.FullName));

                                                    IZlpFileSystemInfo fsiInfo = new ZlpFileInfo(szzeroDeltaFullPath);

                                                    CompressorFileInfo strucCompFi = new CompressorFileInfo()
                                                    {
                                                        SourceFileInfo = fsiInfo,

                                                        sOriginalFilePath = zlpFSI.FullName,
                                                        bIsBlockLevel = true,
                                                        bIsBlockSource = false,
                                                        sCustomExtension = ".zxd",
                                                        bUseThisFileCost = true,
                                                        nFileCost = ((ZlpFileInfo)fsiInfo).Length
                                                    };

                                                    //Pass the calculated cost to the compressor
                                                    _ICompressorBackupPlugin.vProcessFile(strucCompFi,
                                                                                           sDestFilePath,
                                                                                             true,
                                                                                           out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);

                                                    if (toBeUploaded)
                                                    {
                                                        ZlpIOHelper.DeleteFile(sDestFilePath);
                                                    }

                                                }
                                                else if (ePreviousScanCode == xdeltaManager.ErrorCodes.ErrFailFindBase ||
                                                        ePreviousScanCode == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                {
                                                    // The new-base destination in this branch is the
                                                    // hash of the original path with no extension added.
                                                    string sDestFilePath = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                            Platform.ComputeHashEx(zlpFSI.FullName).ToString());

                                                    // The base file path loses its last extension but
                                                    // keeps its folder. For example, "C:\b\file.bin"
                                                    // becomes "C:\b\file".
                                                    var sDestBaseFilePath = xdeltaManager.GetBaseFilePath(zlpFSI.FullName);
                                                    
                                                    // Residues are cleared before the new base is
                                                    // written, so an older delta cannot be applied
                                                    // against it.
                                                    sDestBaseFilePath = ZlpPathHelper.Combine(ZlpPathHelper.GetParentPath(sDestBaseFilePath).ToString(),
                                                        ZlpPathHelper.GetFileNameWithoutExtension(sDestBaseFilePath));
                                                    _BlManager.RemoveDeltaResidues(zlpFSI.FullName, false);

                                                    //The base file is stored in the cache, so check the free space of the cache drive first
                                                    bool bEnoughFreeSpace = true;
                                                    // The base file is spooled to the cache drive, so
                                                    // that drive's free space is compared with the
                                                    // file's length first. If the query itself throws,
                                                    // the flag stays true and processing goes on.
                                                    try
                                                    {
                                                        string sRootDirectory = ZlpPathHelper.GetPathRoot(oSettings._DalvoniaPaths.BackupCacheDirectory) + System.IO.Path.DirectorySeparatorChar;
                                                        System.IO.DriveInfo oCacheDrive = new System.IO.DriveInfo(sRootDirectory);
                                                        long nFileSize = ((ZlpFileInfo)zlpFSI).Length;
                                                        CoreStaticMembers.ologger.LogToFile("Root Directory: " + sRootDirectory);
                                                        CoreStaticMembers.ologger.LogToFile("File Size: " + nFileSize.ToString());
                                                        CoreStaticMembers.ologger.LogToFile("Free Space on Disk: " + oCacheDrive.AvailableFreeSpace);
                                                        // The test is inclusive. With a 10 GB file and
                                                        // exactly 10 GB free, the file is refused and the
                                                        // exception sends it to the catch below.
                                                        if (oCacheDrive.AvailableFreeSpace <= nFileSize)
                                                        {
                                                            bEnoughFreeSpace = false;
                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        CoreStaticMembers.ologger.LogToFile("Failed to get free space for backup cache drive", LogActionStatus.Failure, LogActionType.Unknown);
                                                        CoreStaticMembers.ologger.LogToFile("Current cache folder: " + oSettings._DalvoniaPaths.BackupCacheDirectory, LogActionStatus.Failure, LogActionType.Unknown);
                                                    }

                                                    // Refuses to write the base file when the cache
                                                    // drive has too little room.
                                                    if (!bEnoughFreeSpace)
                                                    {
                                                        throw new Exception("Not enough free space available in cache drive to store base file");
                                                    }

                                                    // The first compressor pass writes the base from
                                                    // filePath to sDestBaseFilePath and returns a spool
                                                    // file path. Its last argument is true here, where
                                                    // all other calls pass false.
                                                    string sFileSpoolFilePath = _ICompressorBackupPlugin.vProcessFile(zlpFSI.FullName, filePath, sDestBaseFilePath,
                                                                     false, out toBeUploaded, _ColdStorageVal, _ocrValidator, true, null);
                                                    
                                                    // A second pass is made only when the first did not
                                                    // already hand the item to the uploader and returned
                                                    // a spool file. The spool file is then compressed as
                                                    // a block source into sDestFilePath.
                                                    if (!toBeUploaded && !string.IsNullOrEmpty(sFileSpoolFilePath))
                                                    {
                                                        IZlpFileSystemInfo fsiBaseFile = new ZlpFileInfo(sFileSpoolFilePath);

                                                        CompressorFileInfo strucCompFi = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = fsiBaseFile,

                                                            sOriginalFilePath = zlpFSI.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockSource = true
                                                        };

                                                        //Do a normal Backup as Server Won't support more block-level
                                                        _ICompressorBackupPlugin.vProcessFile(strucCompFi,
                                                                                               sDestFilePath,
                                                                                                 true,
                                                                                               out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);
                                                    }

                                                    if (toBeUploaded)
                                                    {
                                                        //we're done with delta here, so remove the delta data ohterwise the old delta can take this file
                                                        //to be base file which is wrong, however we should consider this one case, with no failed case
                                                        _BlManager.RemoveDeltaResidues(zlpFSI.FullName, false);
                                                        ZlpIOHelper.DeleteFile(sDestFilePath);
                                                    }
                                                }
                                                else
                                                {
                                                    //Error in finding the base file
                                                    throw new Exception("Differential backup failed for file: " + zlpFSI.FullName);
                                                }
                                            }

                                            // Block-level items that were not handed to the
                                            // uploader are marked processed here. The file branch
                                            // below marks them again in the same case.
                                            if (!toBeUploaded)
                                            {
                                                oProgressFileInfo.enumFileStatus = BackupItemStatus.Processed;
                                            }

                                            #endregion
                                        }
                                        else
                                        {
                                            // Non-block VSS files go to the hash plugin with both
                                            // the identity path and the path the data is read
                                            // from.
                                            _IHashGeneratorPlugin.vProcessFile(zlpFSI.FullName, filePath, string.Empty, false, out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);
                                        }
                                    }
                                    catch (Exception e)
                                    {

                                        // For VSSFirst files a failure only turns VSS off, so the
                                        // live-file branch that follows processes the file again.
                                        // For all other files the failure is reported through the
                                        // completion handler with the VSS I/O error code.
                                        CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash from VSS path", LogActionStatus.Failure, LogActionType.Unknown);
                                        CoreStaticMembers.ologger.LogException("Exception: " + e.Message, e);
                                        // Splits VSSFirst from the other VSS cases, as described
                                        // above.
                                        if (VSSErr != VSSError.VSSFirst)
                                        {
                                            _IHashGeneratorPlugin_FileProcessingCompletedEvent(zlpFSI.FullName, DalvoniaErrorCodes.HashGeneratorPluginVSSIOException, true);
                                        }
                                        else
                                        {
                                            bUseVSS = false;
                                        }
                                    }
                                }

                                // Runs when VSS was never chosen, when the drive is not local, or
                                // after a VSSFirst attempt failed.
                                if (!bUseVSS)
                                {
                                    try
                                    {
                                        // Same block-level choices as the snapshot branch. Here
                                        // rsync and xdelta get null as the source path, so they
                                        // read the live file.
                                        if (bUseXDelta == true)
                                        {

                                            #region Normal Block Level Processing

                                            //The block level diff will be taken from both direction i.e 
                                            //it need not compulsorily be base=>newer, it could be in reversed direction as well

                                            if (CoreStaticMembers.oVersioningManager != null)
                                            {
                                                // Same cached-record copy as in the VSS branch,
                                                // taken before the block-level method is chosen.
                                                ulong ulItemId = Platform.ComputeHashEx(zlpFSI.FullName);
                                                if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(ulItemId))
                                                {
                                                    VersioningInfo currentFileRecord = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[ulItemId];

                                                    //Create a clone of the version infomation structure
                                                    VersioningInfoEx zeroDeltaOriginalItemInfo = new VersioningInfoEx()
                                                    {
                                                        m_sItemFullPath = zlpFSI.FullName,
                                                        m_ModDate = currentFileRecord.m_ModDate,
                                                        m_flags = currentFileRecord.m_flags,
                                                        m_llSize = currentFileRecord.m_llSize,
                                                    };
                                                    if (currentFileRecord != null)
                                                    {
                                                        lock (_coldStorageLock)
                                                        {
                                                            VerifyBlockLevelSingleFileStorage(zeroDeltaOriginalItemInfo, _ColdStorageVal);
                                                        }
                                                    }
                                                }
                                            }

                                            // Same rsync rules as the VSS branch: delta when a
                                            // signature exists, the record is resident and no new
                                            // signature is needed, otherwise a new signature and a
                                            // whole-file block source.
                                            if (BlockLevelManager.GetBlockLevelType(zlpFSI.FullName) == BlockLevelManager.BlockLevelType.Rsync)
                                            {
                                                //send an event to the ui
                                                vSendXDeltaOPorogress(zlpFSI.FullName);

                                                ulong nItemId = Platform.ComputeHashEx(zlpFSI.FullName);
                                                bool bDatabaseResident = false;
                                                if (CoreStaticMembers.oVersioningManager != null)
                                                {
                                                    bDatabaseResident = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(
                                                       nItemId);
                                                    if (bDatabaseResident
                                                        && (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[nItemId].m_flags & 8388608UL) != 8388608UL &&
                                                        ZlpIOHelper.FileExists(RSyncManager.GetSignatureFilePath(zlpFSI.FullName)))
                                                    {
                                                        bDatabaseResident = false;
                                                    }
                                                }


                                                if (ZlpIOHelper.FileExists(RSyncManager.GetSignatureFilePath(zlpFSI.FullName))
                                                    & bDatabaseResident
                                                    && !RSyncManager.NeedNewSignature(zlpFSI.FullName))
                                                {
                                                    //We have a signature available, the delta is passed to the compressor

                                                    string sDestFilePath = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                        Platform.ComputeHashEx(zlpFSI.FullName).ToString());

                                                    sDestFilePath = sDestFilePath + ".zxd";
                                                    _rsManager.RemoveDeltaResidues(zlpFSI.FullName,
                                                        true);
                                                    var sDeltaOPFilePath = string.Empty;
                                                    // A null source path makes DoRsync read the file at
                                                    // its own path rather than a snapshot.
                                                    RSyncManager.ErrorCodes errCode = _rsManager.DoRsync(zlpFSI.FullName, out sDeltaOPFilePath, null);
                                                    if (errCode != RSyncManager.ErrorCodes.Success
                                                        || string.IsNullOrEmpty(sDeltaOPFilePath)
                                                        || !ZlpIOHelper.FileExists(sDeltaOPFilePath))
                                                    {
                                                        //operation failed
                                                        _rsManager.RemoveDeltaResidues(zlpFSI.FullName,
                                                         true);
                                                        throw new Exception(string.Format("creating delta for file: \"{0}\" failed with error: {1}", zlpFSI.FullName, errCode.ToString()));
                                                    }

                                                    IZlpFileSystemInfo zlpDeltaOPFileInfo = new ZlpFileInfo(sDeltaOPFilePath);

                                                    CompressorFileInfo strucCompFi = new CompressorFileInfo()
                                                    {
                                                        SourceFileInfo = zlpDeltaOPFileInfo,

                                                        sOriginalFilePath = zlpFSI.FullName,
                                                        bIsBlockLevel = true,
                                                        bIsBlockLevelRSync = true,
                                                        bIsBlockSource = false,
                                                        bUseThisFileCost = true,
                                                        nFileCost = ((ZlpFileInfo)zlpDeltaOPFileInfo).Length
                                                    };

                                                    //Pass the calculated cost to the compressor
                                                    _ICompressorBackupPlugin.vProcessFile(strucCompFi,
                                                                                           sDestFilePath,
                                                                                             true,
                                                                                           out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);

                                                    if (toBeUploaded)
                                                    {
                                                        //we're done with delta here, so remove the delta data ohterwise the old delta can take this file
                                                        //to be base file which is wrong, however we should consider this one case, with no failed case
                                                        _BlManager.RemoveDeltaResidues(zlpFSI.FullName, false);
                                                        ZlpIOHelper.DeleteFile(sDestFilePath);
                                                    }

                                                }
                                                else
                                                {

                                                    //A new signature is created and the whole file is passed to the compressor as block source

                                                    string sDestFilePath = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                        Platform.ComputeHashEx(zlpFSI.FullName).ToString());

                                                    _rsManager.RemoveDeltaResidues(zlpFSI.FullName,
                                                        false);

                                                    if (bDatabaseResident)
                                                    {
                                                        CoreStaticMembers.oVersioningManager.RemoveMultiItems(new List<String> { zlpFSI.FullName });
                                                    }


                                                    var sDeltaOPFilePath = string.Empty;
                                                    // A new signature must again report
                                                    // SuccessSignatureCreated, with an existing output
                                                    // file.
                                                    RSyncManager.ErrorCodes errCode = _rsManager.DoRsync(zlpFSI.FullName, out sDeltaOPFilePath, null);
                                                    if (errCode != RSyncManager.ErrorCodes.SuccessSignatureCreated
                                                        || string.IsNullOrEmpty(sDeltaOPFilePath)
                                                        || !ZlpIOHelper.FileExists(sDeltaOPFilePath))
                                                    {
                                                        //operation failed
                                                        _rsManager.RemoveDeltaResidues(zlpFSI.FullName,
                                                         false);
                                                        throw new Exception(string.Format("creating signature for file: \"{0}\" failed with error: {1}", zlpFSI.FullName, errCode.ToString()));
                                                    }

                                                    IZlpFileSystemInfo originalFileInfo = new ZlpFileInfo(zlpFSI.FullName);

                                                    CompressorFileInfo strucCompFi = new CompressorFileInfo()
                                                    {
                                                        SourceFileInfo = originalFileInfo,

                                                        sOriginalFilePath = zlpFSI.FullName,
                                                        bIsBlockLevel = true,
                                                        bIsBlockLevelRSync = true,
                                                        bIsBlockSource = true,
                                                        bUseThisFileCost = false,
                                                    };

                                                    _ICompressorBackupPlugin.vProcessFile(strucCompFi,
                                                                                           sDestFilePath,
                                                                                             true,
                                                                                           out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);


                                                    if (toBeUploaded)
                                                    {
                                                        //we're done with delta here, so remove the delta data ohterwise the old delta can take this file
                                                        //to be base file which is wrong, however we should consider this one case, with no failed case
                                                        _BlManager.RemoveDeltaResidues(zlpFSI.FullName, false);
                                                        ZlpIOHelper.DeleteFile(sDestFilePath);
                                                    }
                                                }
                                            }//if no rsync
                                            else
                                            {
                                                //using xdleta
                                                var szzeroDeltaFullPath = string.Empty;

                                                //send an event to the ui
                                                vSendXDeltaOPorogress(zlpFSI.FullName);

                                                // xdelta is run straight away, with no
                                                // IsUseXdeltaOnFile check, reading the live file.
                                                xdeltaManager.ErrorCodes ePreviousScanCode = _BlManager.DoxDelta(zlpFSI.FullName,
                                                            out szzeroDeltaFullPath, null);

                                                // A delta was produced. It is compressed as a change
                                                // set, and on upload the residues are cleared with
                                                // true, where the other branches pass false.
                                                if (ePreviousScanCode == xdeltaManager.ErrorCodes.ErrSuccess)
                                                {
                                                    // The cache name is the hash of the delta file's
                                                    // path plus the original file's extension.
                                                    string sDestFilePath = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                        Platform.ComputeHashEx(szzeroDeltaFullPath).ToString()
                                                        + ZlpPathHelper.GetExtension(zlpFSI.FullName));

                                                    //here we need to find size of basefile and the delta file and then pass whichever is less
                                                    //to divert the complete spool file to intelligent algo, need to pass another stucture member variable

                                                    IZlpFileSystemInfo fsiInfo = new ZlpFileInfo(szzeroDeltaFullPath);

                                                    CompressorFileInfo strucCompFi = new CompressorFileInfo()
                                                    {
                                                        SourceFileInfo = fsiInfo,

                                                        sOriginalFilePath = zlpFSI.FullName,
                                                        bIsBlockLevel = true,
                                                        bIsBlockSource = false,
                                                        sCustomExtension = ".zxd",
                                                        bUseThisFileCost = true,
                                                        nFileCost = ((ZlpFileInfo) fsiInfo).Length
                                                    };

                                                    //Pass the calculated cost to the compressor
                                                    _ICompressorBackupPlugin.vProcessFile(strucCompFi,
                                                                                           sDestFilePath,
                                                                                             true,
                                                                                           out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);

                                                    if (toBeUploaded)
                                                    {
                                                        //we're done with delta here, so remove the delta data ohterwise the old delta can take this file
                                                        //to be base file which is wrong, however we should consider this one case, with no failed case
                                                        _BlManager.RemoveDeltaResidues(zlpFSI.FullName, true);
                                                        ZlpIOHelper.DeleteFile(sDestFilePath);
                                                    }

                                                }
                                                else if (ePreviousScanCode == xdeltaManager.ErrorCodes.ErrFailFindBase ||
                                                        ePreviousScanCode == xdeltaManager.ErrorCodes.ErrStartNewVersion)
                                                {
                                                    // In this branch the new-base destination keeps the
                                                    // original file's extension after the path hash.
                                                    string sDestFilePath = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.BackupCacheDirectory,
                                                            Platform.ComputeHashEx(zlpFSI.FullName).ToString()
                                                            + ZlpPathHelper.GetExtension(zlpFSI.FullName));

                                                    var sDestBaseFilePath = xdeltaManager.GetBaseFilePath(zlpFSI.FullName);

                                                    sDestBaseFilePath = ZlpPathHelper.Combine(ZlpPathHelper.GetParentPath(sDestBaseFilePath).ToString(),
                                                        ZlpPathHelper.GetFileNameWithoutExtension(sDestBaseFilePath));
                                                    _BlManager.RemoveDeltaResidues(zlpFSI.FullName, false);

                                                    string sFileSpoolFilePath = string.Empty;

                                                    // The compressor overload depends on CES. Without
                                                    // CES it takes the file info object; with CES it
                                                    // takes the full path twice, as both identity and
                                                    // source. No free-space check is made before either
                                                    // call.
                                                    if (Settings.GetInstance()._DalvoniaCESConfig.CESEnabled == false)
                                                    {
                                                        //Default Code Here 
                                                        sFileSpoolFilePath = _ICompressorBackupPlugin.vProcessFile(zlpFSI, sDestBaseFilePath,
                                                                            false, out toBeUploaded, _ColdStorageVal, _ocrValidator, true, null);
                                                    }
                                                    else
                                                    {
                                                        //New-CES Code here
                                                        sFileSpoolFilePath = _ICompressorBackupPlugin.vProcessFile(zlpFSI.FullName,
                                                                            zlpFSI.FullName, sDestBaseFilePath,
                                                                            false, out toBeUploaded, _ColdStorageVal, _ocrValidator, true, null);
                                                    }
                                                    
                                                    // As in the VSS branch, the returned spool file is
                                                    // compressed as a block source only when the first
                                                    // pass did not already queue the item for upload.
                                                    if (!toBeUploaded && !string.IsNullOrEmpty(sFileSpoolFilePath))
                                                    {
                                                        IZlpFileSystemInfo fsiBaseFile = new ZlpFileInfo(sFileSpoolFilePath);

                                                        CompressorFileInfo strucCompFi = new CompressorFileInfo()
                                                        {
                                                            SourceFileInfo = fsiBaseFile,

                                                            sOriginalFilePath = zlpFSI.FullName,
                                                            bIsBlockLevel = true,
                                                            bIsBlockSource = true
                                                        };

                                                        //Do a normal Backup as Server Won't support more block-level
                                                        _ICompressorBackupPlugin.vProcessFile(strucCompFi,
                                                                                               sDestFilePath,
                                                                                                 true,
                                                                                               out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);
                                                    }

                                                    if (toBeUploaded)
                                                    {
                                                        //we're done with delta here, so remove the delta data ohterwise the old delta can take this file
                                                        //to be base file which is wrong, however we should consider this one case, with no failed case
                                                        _BlManager.RemoveDeltaResidues(zlpFSI.FullName, false);
                                                        ZlpIOHelper.DeleteFile(sDestFilePath);
                                                    }
                                                }
                                                else
                                                {
                                                    //Error in finding the base file
                                                    throw new Exception("Differential backup failed for file: " + zlpFSI.FullName);
                                                }
                                            }

                                            if (!toBeUploaded)
                                            {
                                                oProgressFileInfo.enumFileStatus = BackupItemStatus.Processed;
                                            }


                                            #endregion


                                        }
                                        else
                                        {
                                            // Non-block files without VSS go to the hash plugin as
                                            // the file info object, with an empty second path.
                                            _IHashGeneratorPlugin.vProcessFile(zlpFSI, string.Empty, false, out toBeUploaded, _ColdStorageVal, _ocrValidator, false, null);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Failed to calculate File hash", LogActionStatus.Failure, LogActionType.Unknown);
                                        CoreStaticMembers.ologger.LogException("Exception: " + e.Message, e);
                                        // Every failure in the live-file branch is reported as a
                                        // completed item with the VSS I/O error code, whatever the
                                        // exception was.
                                        _IHashGeneratorPlugin_FileProcessingCompletedEvent(zlpFSI.FullName, DalvoniaErrorCodes.HashGeneratorPluginVSSIOException, true); 
                                    }
                                }
                                
                                #endregion End of Processing
                                
                                //Added to resume after the specified queue limit has been reached
                                //i.e. 2GB limit = 10 = 20GB Backedup...user will get almost all her files Backedup.
                                //Backup is not considered complete even if the queue is at the limit...more files to be processed after queue drains out completely
                                if (!toBeUploaded)
                                {
                                    // Items not handed to the uploader count as consumed. Before
                                    // the next item the thread waits on the de-dup temp limit
                                    // handle and then checks the cache limit.
                                    nConsumedFilesCount++;

                                    //need to check condition here to stop this large backup of upload from causing diskfull
                                    oDeDupTempLimitSemaphore.WaitOne();

                                    // When the cache holds too many temporary files, the thread
                                    // blocks until eventCahcelimitReached is signalled. This stops
                                    // a large backup from filling the disk before the uploader
                                    // drains the cache.
                                    if (bBackupCachelimitReached(true))//temp file count limit has reached
                                    {
                                        //Wait until the Server is Done Uploading
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... waiting for empty the cache by Uploader ", LogActionStatus.Failure, default(LogActionType));
                                        eventCahcelimitReached.WaitOne();
                                        CoreStaticMembers.ologger.LogToFile("Backup Cache limit Reached ... continue Backup", LogActionStatus.Failure, default(LogActionType));
                                    }

                                    // Marked processed only after any cache-limit wait, so an item
                                    // is never marked done while the thread is still blocked on
                                    // it.
                                    oProgressFileInfo.enumFileStatus = BackupItemStatus.Processed;
                                }
                            }
                        }
                        else
                        {
                            // Nothing was fetched. The session can finish only when no .gsxml
                            // files remain in the cache folder and no .gsxml or ._gsxml files
                            // remain in the de-dup temp folder.
                            int nCachCount = new ZlpDirectoryInfo(CoreStaticMembers.oSettings.BackupCacheFolderPath).GetFiles("*.gsxml").Length;
                            int nDeDupCount = new ZlpDirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*.gsxml").Length;
                            int nDeDupCount_gsml = new ZlpDirectoryInfo(CoreStaticMembers.oSettings.DeDupTempFolderPath).GetFiles("*._gsxml").Length;

                            // Besides empty spool folders, the list must be empty, or skipped
                            // files must be recorded, or this pass skipped an item while entries
                            // remain. The list limit must also not have been reached. For example,
                            // three entries left with skipped set and empty folders still finish
                            // the session.
                            if (nCachCount == 0 &&
                                    nDeDupCount == 0 && 
                                    nDeDupCount_gsml == 0 &&(m_backupList.GetCount() == 0 || this.DicSkippedFiles.Count > 0 || (skipped && m_backupList.GetCount()!=0)) &&
                                    !m_backupList.bBackupListLimitReached)
                            {
                                // With hybrid backup and hybrid password protection both on, the
                                // remote network location is disconnected as soon as the spool
                                // folders are empty.
                                if (Settings.GetInstance()._Configurations.EnbaleHybridBackup && Settings.GetInstance()._Configurations.EnabledHybridPasswordProtection)
                                {
                                    HybridBackup.HybridNetworkLocationsAccess.INSTANCE.DisconnectFromRemoteNetworkLocation();
                                }

                                // If scanning is still running, the pass reports Scanning, sleeps
                                // a second and loops, so the session cannot complete before
                                // population ends.
                                if (!bPopulationFinished)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes but still scanninng  ... bPopulationFinished  :" + bPopulationFinished, LogActionStatus.Failure, default(LogActionType));
                                    bProcessingStarted = false;
                                    vSendGenericUIProgress(BackupProgressState.Scanning);
                                    System.Threading.Thread.Sleep(1000);
                                }
                                else
                                {
                                    // Session complete. The finished flag is set, and
                                    // bRunBackupNow is cleared so a manual run afterwards starts a
                                    // backup instead of a scan.
                                    bBackupManagerFinished = true;

                                    bProcessingStarted = false;
                                    //Need this so that manual run after completion of backup starts backup again, instead that of starting scanning
                                    bRunBackupNow = false;
                                    if (oSettings.IsIntelli())
                                    {
                                        mreFailedFilesEvent.Reset();
                                    }


                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run ", LogActionStatus.Failure, default(LogActionType));
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nCachCount  :" + nCachCount, LogActionStatus.Failure, default(LogActionType));
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount :" + nDeDupCount, LogActionStatus.Failure, default(LogActionType));
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , nDeDupCount_gsml :" + nDeDupCount_gsml, LogActionStatus.Failure, default(LogActionType));
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , BackupListCount  :" + m_backupList.GetCount(), LogActionStatus.Failure, default(LogActionType));
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , DicSkippedFiles.Count " + this.DicSkippedFiles.Count, LogActionStatus.Failure, default(LogActionType));
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , bPopulationFinished " + bPopulationFinished, LogActionStatus.Failure, default(LogActionType));
                                    CoreStaticMembers.ologger.LogToFile("DoBackup --- backup Finishes ... Waiting for Next Schedule to Run , m_backupList.bBackupListLimitReached " + m_backupList.bBackupListLimitReached, LogActionStatus.Failure, default(LogActionType));

                                    // Hybrid transactions are committed before the list is reset.
                                    CheckCommitHybridTransactions();

                                    if (m_backupList != null)
                                    {
                                        // Resetting every item to NotProcessed lets the next
                                        // session process them again instead of skipping them as
                                        // Processed.
                                        m_backupList.vUpdateListToNotProcessedState();
                                    }   

                                    // Writes the list with false, where the periodic save during
                                    // processing passes true.
                                    m_backupList.DumpToDisk(false);
                                    dtiBackupFinishTime = DateTime.Now;

                                    //update this poperty for next run
                                    if (oSettings._Configurations.EnableBackupInterval)
                                    {
                                        // With an interval configured, the next run is the finish
                                        // time plus dSettingsInterval milliseconds. If that moment
                                        // has already passed, it is taken from the current time
                                        // instead.
                                        dtiNextBackupTime = dtiBackupFinishTime.AddMilliseconds(dSettingsInterval);

                                        // Keeps the next backup time from landing in the past.
                                        if(DateTime.Now > dtiNextBackupTime)
                                        {
                                            dtiNextBackupTime = DateTime.Now.AddMilliseconds(dSettingsInterval);
                                        }
                                    }
                                    else
                                    {
                                        // Without an interval the next run comes from the Windows
                                        // Task Scheduler entry.
                                        dtiNextBackupTime = WindowsTaskScheduler.StartBackupInstance.dtiGetWindowsSchedulerNextRun();
                                    }

                                    // VSS is stopped and the snapshot disposed. The handler is
                                    // then detached, a manager is fetched again with GetInstance
                                    // and the handler reattached, so the next session starts with
                                    // no snapshot held.
                                    AbortVSS();
                                    lock (VssInstanceLock)
                                    {
                                        if (_VSSManager != null)
                                        {
                                            _VSSManager.DisposeSnapshot();
                                            _VSSManager.CreatingVssSnapshtEvent -= new VSSManager.VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                                            _VSSManager = null;

                                            // Logging is set again and the handler reattached on
                                            // the manager fetched here.
                                            _VSSManager = VSSManager.VSSSnapshotManager.GetInstance();
                                            _VSSManager.SetLog(CoreStaticMembers.ologger);

                                            _VSSManager.CreatingVssSnapshtEvent += new VSSManager.VSSSnapshotManager.CreatingVSSSnapshot(_VSSManager_CreatingVssSnapshtEvent);
                                        }
                                    }

                                    // The last backup date and the overlay state are saved, and
                                    // skipped files go back into the main list before waiting, so
                                    // they are retried in the next session.
                                    vSaveLastBackupDate();
                                    bScanningStarted = false;
                                    bBackupManagerWaiting = true;
                                    if(CoreStaticMembers.oIconOverlayhandler != null)
                                    {
                                        CoreStaticMembers.oIconOverlayhandler.vSaveOverLayStateToDisk();
                                    }
                                    vSendGenericUIProgress(BackupProgressState.InitilizingScan);
                                    // Puts the items collected in DicSkippedFiles back into the
                                    // main backup list.
                                    vAddSkippedFilesToMainBackupList();

                                    // Waits for the next run signal in one-second slices and stops
                                    // the speed calculation at each timeout. After the signal the
                                    // loop goes on with the next session at its top; the setup
                                    // before the loop is not repeated.
                                    while (!eventRunBackupNow.WaitOne(1000))
                                    {
                                        //here do any maintainance work
                                        AbortSpeedCalculation();
                                    }
                                    // Reports Idling and clears the waiting flag once the run
                                    // signal arrives.
                                    vSendGenericUIProgress(BackupProgressState.Idling);
                                    bBackupManagerWaiting = false;
                                }
                            }
                        }//else

                        // When paused, an item handed to the uploader steps the index back and
                        // restarts the pass. GetAt then reads the same position again, and the
                        // periodic dump and sleep are skipped.
                        if (bBackupManagerPaused && toBeUploaded)
                        {
                            nItemIndex--;
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The item that caused the exception is taken off the list. If it still
                        // exists, it is recorded in DicSkippedFiles with FailedCopy, keyed by its
                        // lower-case path, so duplicates overwrite each other. It is re-added to
                        // the list when the session completes.
                        CoreStaticMembers.ologger.LogException("BackpManager --- DoBackup Exception Inner :: ", ex);

                        //For detecting the current backup item causing the exception
                        //and adding it to DicSkippedFilesList
                        if (zlpFSI != null && m_backupList != null)
                        {
                            // Removed first, so a failing item is not fetched again within the
                            // same session.
                            m_backupList.RemoveEntry(zlpFSI);
                            
                            // A file is recreated as a file object and a folder as a folder
                            // object, so the skipped entry keeps the right kind of item.
                            if (ZlpIOHelper.FileExists(zlpFSI.FullName) || ZlpIOHelper.DirectoryExists(zlpFSI.FullName))
                            {
                                //for processing only those items that has not been processed.
                                IZlpFileSystemInfo fis;
                                if (!ZlpIOHelper.DirectoryExists(zlpFSI.FullName))
                                {
                                    // this is a file
                                    fis = new ZlpFileInfo(zlpFSI.FullName);
                                }
                                else
                                {
                                    //this is a directory
                                    fis = new ZlpDirectoryInfo(zlpFSI.FullName);
                                }
                                
                                var skippedItemPath = new BackupItem(fis, BackupItemStatus.NotProcessed);
                                
                                // The lower-case key makes paths that differ only in case share
                                // one entry.
                                DicSkippedFiles[zlpFSI.FullName.ToLower()] = new SkippedItems(skippedItemPath, PendingReason.FailedCopy);
                            }
                        }
                    } 
                    // During processing the list is saved at most once every 30 seconds. For
                    // example, a pass 31 seconds after the last save writes it and restarts the
                    // timer.
                    if ((DateTime.Now - previousDumpDateTime).TotalSeconds >= 30 && m_backupList != null)
                    {
                        m_backupList.DumpToDisk(true); //Backup every 30 seconds
                        previousDumpDateTime = DateTime.Now;
                    }

                    // A pass that fetched an item goes straight to the next one. Only an empty
                    // fetch or an abort reaches the commit and the one-second sleep below.
                    if (zlpFSI != null && !bBackupManagerAborted)
                    {
                        continue;
                    }
                
                    // Commits hybrid transactions whenever the list gives nothing, before sleeping
                    // a second.
                    CheckCommitHybridTransactions();

                    Thread.Sleep(1000);

                } //While End Here

                // Reached after an abort ends the loop, so pending hybrid transactions are still
                // committed.
                CheckCommitHybridTransactions();
            }
            catch (Exception ex)
            {
                // A manual abort ends quietly. Any other escaping exception is logged and reported
                // through BackupManagerErrorOcurredEvent with its message.
                if (!_manualAbort)
                {
                    CoreStaticMembers.ologger.LogException("BackpManager --- DoBackup Exception :: ", ex);
                    BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.BackupManagerException, ex.Message);
                }
            }
            // From here on the code runs after the loop ends or the outer catch finishes. It stops
            // speed calculation and VSS and disposes any snapshot still held.
            CoreStaticMembers.ologger.LogToFile("BackpManager --- DoBackup END :: ", LogActionStatus.Failure, default(LogActionType));
            AbortSpeedCalculation();
            AbortVSS();
            lock (VssInstanceLock)
            {
                if (_VSSManager != null)
                {
                    _VSSManager.DisposeSnapshot();
                }
            }
        }        
    }
}
