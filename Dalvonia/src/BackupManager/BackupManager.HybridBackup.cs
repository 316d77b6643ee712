/*
 * Copies backed-up files into a configured hybrid folder and handles several side jobs for the
 * backup run. ReIndexHybridBackup pages through every versioning record, queues those whose hybrid
 * copy is missing or stale, sorts them newest first and passes each to ApplyHybridBackup under
 * free-space and size-limit checks. ApplyHybridBackup finds the destination with GetHybridPath,
 * applies user filters and space rules, chooses the source (original file, block-level base from
 * cache, or rsync delta file), copies it with CopyHybridFileEx, records it in the hybrid DB, and
 * deletes the cache file and its .GSXml sidecar. The rest forwards online-handler errors and
 * progress, persists the last backup date as XML, base64-encodes file names, and stops or resumes
 * backup when the network or allowed connection changes.
 */
using System;
using GenieLog;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Collections.Concurrent;
using LanreNor;
using VSSManager;
using ZetaLongPaths;
using System.Net.NetworkInformation;
using Dalvonia.WifiManager;
using Dalvonia.HybridBackup;
using System.Drawing;
using Dalvonia.xDeltaManager;
using Dalvonia.DeltaManagers;
using Dalvonia.CommonTypes;
using System.Timers;
using Xceed.Zip;
using Xceed.FileSystem;
using Xceed.Compression;
using System.Xml.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        #region Hybrid Reindex

        /// <summary>
        /// Runs in two phases: the scan builds the queue and the
        /// _totalReIndexCount/_totalReindexSize totals, then the copy loop processes the queue. The
        /// outer catch only logs, and the finally always reports completion with the totals, so
        /// progress listeners see a finished state even after an exception.
        /// </summary>
        private void ReIndexHybridBackup()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Begin Hybrid Re-Index");
                // Runs before any ApplyHybridBackup call made by this method, because
                // ApplyHybridBackup asks _hybridFiltersManager whether each path is included by
                // the user's rules.
                InitializeHybridFiltersManager();
                // The limit is converted from GB to bytes by multiplying by 1073741824 (2^30). For
                // example, 5 becomes 5,368,709,120. It is cast to ulong before multiplying so
                // large values don't overflow int. It is 0 when limiting is off, and every later
                // limit check is gated on the same setting, so 0 never acts as a cap.
                var hybridLimit = Settings.GetInstance()._Configurations.LimitHybridBackupSize ? (ulong)Settings.GetInstance()._Configurations.HybridSizeinGB * 1073741824 : 0;
                CoreStaticMembers.ologger.LogToFile("Starting Cross-referencing backed up files with hybrid repo");
                Stop(true, false);
                // Reports zero progress with the finished flag false, so listeners see the
                // re-index start before the scan, which can be long.
                ReindexProgress(0, 0, 0, 0, false);
                var files = new List<LanreNor.VersioningInfoEx>();
                // Records are read in pages of 100,000 so the whole versioning table is never
                // loaded at once.
                const int pageSize = 100000;
                int offset = 0;
                Dictionary<ulong, LanreNor.VersioningInfoEx> dicVersionInfo;

                do
                {
                    // A non-zero result aborts the entire re-index through the outer catch. The
                    // finally block still reports completion.
                    var result = CoreStaticMembers.oVersioningManager.PagedGet(offset, pageSize, out dicVersionInfo);
                    if (result != 0)
                        throw new Exception("Failed reading from DB. Err: " + result);

                    foreach (var file in dicVersionInfo)
                    {
                        var path = file.Value.m_sItemFullPath;
                        // A local copy of the flags is changed here; the record's own m_flags
                        // stays as stored.
                        var flags = (file.Value).m_flags;
                        var isBlock = false;
                        // Any record with the RSyncDelta bit is treated as block-level. BlockLevel
                        // is ORed into the local flags so GetHybridPath computes the block-level
                        // destination for it.
                        if ((flags & (ulong)FileFlags.FlagsNumbers.RSyncDelta) == (ulong)FileFlags.FlagsNumbers.RSyncDelta)
                        {
                            // we know it is a Block-level file
                            flags = flags | (ulong)FileFlags.FlagsNumbers.BlockLevel;
                            isBlock = true;
                        }
                        var hybridPath = GetHybridPath(path, flags);
                        if (ZlpIOHelper.FileExists(hybridPath))
                        {
                            // file already exists in hybrid repo
                            // check modified date
                            bool skipAdding = false;
                            // The hybrid copy's last write time, converted to UTC, is compared
                            // with the recorded modification date. For example, a hybrid copy
                            // written at 10:00Z against a record dated 09:30Z means the file is
                            // skipped.
                            if (ZlpIOHelper.GetFileLastWriteTime(hybridPath).ToUniversalTime() >= file.Value.m_ModDate)
                            {
                                // modification time is same or newer, which mean original file wasn't modified after the last hybrid backup
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" already exists in Hybrid Repository in \"{1}\". And the hybrid version's modification date is either the same or newer than the one backed up... [Skipping File]", file.Value.m_sItemFullPath, hybridPath));
                                skipAdding = true;
                            }

                            // A block-level record whose hybrid file already exists is skipped
                            // whatever its dates, so the date check above only matters for
                            // ordinary files.
                            if (isBlock)
                            {
                                // we need to check if the block-level base file is also in the hybrid repository
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is a blockLevel file and the base file was found in the Hybrid repo at: \"{1}\"... [Skipping File]", file.Value.m_sItemFullPath, hybridPath));
                                skipAdding = true;
                            }

                            // The user rules in ShouldFileBeReIndexedInHybrid are consulted only
                            // when neither skip condition applied.
                            if (!skipAdding && ShouldFileBeReIndexedInHybrid(file.Value, path))
                            {
                                // file needs to be backed up
                                files.Add(file.Value);
                                // The total size sums the recorded m_llSize of queued records. It
                                // is the denominator for progress, not the bytes that will
                                // actually land in the hybrid folder.
                                _totalReindexSize += file.Value.m_llSize;
                            }
                        }
                        else
                        {
                            // hybrid file doesn't exist

                            // if this is a block file, check if the base file exists, if it does, add the block file to the hybrid index
                            if (isBlock)
                            {
                                // check if the base version exists in the cache, if it does, add it to the list to copy to hybrid
                                var baseFileName = xdeltaManager.GetBaseFilePath(path);
                                // A block-level record with no hybrid copy is queued only when its
                                // base file is present in the cache. ShouldFileBeReIndexedInHybrid
                                // is not consulted on this branch.
                                if (ZlpIOHelper.FileExists(baseFileName))
                                {
                                    files.Add(file.Value);
                                    _totalReindexSize += file.Value.m_llSize;
                                }
                            }
                            else
                            {
                                // this is not a block file, rules need to be checked
                                if (ShouldFileBeReIndexedInHybrid(file.Value, path))
                                {
                                    // file needs to be backed up
                                    files.Add(file.Value);
                                    _totalReindexSize += file.Value.m_llSize;
                                }
                            }
                        }
                    }// foreach

                    // The loop ends when a page comes back shorter than pageSize. For example,
                    // 250,000 records give pages of 100,000, 100,000 and 50,000, and the third
                    // stops the loop. Exactly 200,000 records need one extra, empty fetch to stop.
                    offset += pageSize;
                } while (dicVersionInfo.Count == pageSize);

                // Newest modification dates come first, so when the size limit or free space runs
                // out, the most recently changed files are the ones already copied.
                files.Sort(new VersioningInfo.CompareFilesByModDateDescending());

                // The current folder size is the baseline for limit checks. It grows only by the
                // sizes of files written in the loop below.
                var currentSize = GetHybridFolderSize();
                CoreStaticMembers.ologger.LogToFile("Current Hybrid Folder Size: " + currentSize + " bytes");
                CoreStaticMembers.ologger.LogToFile("Hybrid Limit Size: " + hybridLimit + " bytes");

                _totalReIndexCount = files.Count;
                CoreStaticMembers.ologger.LogToFile("Cross-referencing backed up files with hybrid repo completed");

                CoreStaticMembers.ologger.LogToFile("Begin copying non-referenced files");

                // When nothing needs copying, completion is reported here and again by the finally
                // block.
                if (files.Count == 0)
                {
                    CoreStaticMembers.ologger.LogToFile("Hybrid index is up to date, no files to move to repository --- Aborting");
                    ReindexProgress(_totalReIndexCount, _totalReindexSize, _totalReIndexCount, _totalReindexSize, true);
                    return;
                }

                foreach (var f in files)
                {
                    try
                    {
                        // Free space is re-read for every file. Once it is at or below 50 MiB
                        // (52,428,800 bytes), the whole copy loop stops rather than skipping just
                        // this file.
                        var freeSpace = GetHybridDriveFreeSpace();
                        ulong minimumFreeSpace = 50 * 1024 * 1024;
                        if (freeSpace <= minimumFreeSpace)
                        {
                            CoreStaticMembers.ologger.LogError("Not enough space to re-index hybrid files");
                            break;
                        }

                        if (Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                        {
                            // The size check uses the recorded size before copying. A file that
                            // would reach or pass the limit is skipped, but the loop continues so
                            // smaller files later in the list can still fit. For example, with a
                            // 10 GiB limit and 9.5 GiB used, a 1 GiB file is skipped and a 100 MiB
                            // file is not.
                            var newCalcSize = currentSize + (ulong)f.m_llSize;
                            if (newCalcSize >= hybridLimit)
                            {
                                //Hybrid limit reached
                                CoreStaticMembers.ologger.LogToFile(string.Format("File Size: " + f.m_llSize));
                                CoreStaticMembers.ologger.LogToFile(string.Format("Current Size: " + currentSize));
                                CoreStaticMembers.ologger.LogToFile(string.Format("New Size after file copy: " + newCalcSize));
                                CoreStaticMembers.ologger.LogToFile("File too big to move to hybrid: " + f.m_sItemFullPath);
                                continue;
                            }
                        }

                        var flags = (f).m_flags;
                        var isBlock = false;
                        // The flags are derived again the same way as in the scan, because the
                        // queued records still carry their original m_flags.
                        if ((flags & (ulong)FileFlags.FlagsNumbers.RSyncDelta) == (ulong)FileFlags.FlagsNumbers.RSyncDelta)
                        {
                            // we know it is a Block-level file
                            flags = flags | (ulong)FileFlags.FlagsNumbers.BlockLevel;
                            isBlock = true;
                        }
                        // sCachePath is left empty and isCached is passed as false below, so
                        // ApplyHybridBackup reads the original path. The name is base64-encoded
                        // because ApplyHybridBackup decodes it with sDecodeFrom64. The date is a
                        // UTC file time because it is decoded with DateTime.FromFileTimeUtc.
                        var uploadInfo = new LanreNor.UploadedFileInfo()
                        {
                            lFileSize = f.m_llSize,
                            lModificationDate = f.m_ModDate.ToFileTimeUtc(),
                            nFileFlags = flags,
                            sCachePath = "",   // we don't need to set the cache path since we're not using it here
                            sFileGUID = "", // the file doesn't need to be uploaded here, it's probably alreay uploaded, if it doesn't need to be uploaded, the file will be skipped on upload to hybrid
                            sFileName = sEncodeTo64(f.m_sItemFullPath)
                        };

                        bool shouldBackupUp = true;
                        string supportingFilePath = "";
                        // A block-level file can only be copied from its base in the cache.
                        // Without the base, the copy is skipped but the file still counts as
                        // processed below.
                        if (isBlock)
                        {
                            // Get the base file path from the cache
                            var baseFileName = xdeltaManager.GetBaseFilePath(f.m_sItemFullPath);
                            if (ZlpIOHelper.FileExists(baseFileName))
                                supportingFilePath = baseFileName;
                            else
                            {
                                CoreStaticMembers.ologger.LogError("Base file could not be found in cache");
                                CoreStaticMembers.ologger.LogError("Original Path: " + f.m_sItemFullPath);
                                CoreStaticMembers.ologger.LogError("Base Path: " + baseFileName);
                                shouldBackupUp = false;
                            }
                        }

                        if (shouldBackupUp)
                        {
                            // isCopyBLBase is set to isBlock so the cached base in
                            // supportingFilePath becomes the copy source. purgeWhenNecessary is
                            // false, and it is handed on to AllowFileHybridBackup as that call's
                            // second argument.
                            var path = ApplyHybridBackup(uploadInfo, f.m_sItemFullPath, false, isBlock, false, supportingFilePath);
                            // Uses the on-disk length of whatever file sits at the returned path,
                            // which can differ from m_llSize once compression or encryption is
                            // applied. ApplyHybridBackup can return the path even when it made no
                            // copy.
                            if (!string.IsNullOrEmpty(path) && ZlpIOHelper.FileExists(path) && Settings.GetInstance()._Configurations.LimitHybridBackupSize)
                            {
                                ZlpFileInfo fi = new ZlpFileInfo(path);
                                currentSize += (ulong)fi.Length;
                                // Unlike the pre-check, which skips, exceeding the limit after a
                                // real write ends the loop for all remaining files.
                                if (currentSize > hybridLimit)
                                {
                                    //Hybrid limit reached
                                    CoreStaticMembers.ologger.LogToFile("Hybrid limit reached");
                                    break;
                                }
                            }
                        }
                        // Only files whose processing raised no exception reach this line. An
                        // exception skips the count, so the processed count can end below
                        // _totalReIndexCount.
                        _totalReindexCountProcessed++;
                        ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize, false);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged and the loop continues with the next
                        // file.
                        CoreStaticMembers.ologger.LogException("Could not hybrid file: " + f.m_sItemFullPath, ex);
                    }
                }
            }
            catch (Exception ex2)
            {
                CoreStaticMembers.ologger.LogException(ex2.Message, ex2);
            }
            finally
            {
                // The completion report always uses the scan totals for both processed and total,
                // so listeners see 100% whether the loop finished, broke early or failed.
                ReindexProgress(_totalReIndexCount, _totalReindexSize, _totalReIndexCount, _totalReindexSize, true);
            }
        }
        #endregion
        #region Hybrid Backup
        /// <summary>
        /// Applies hybrid Backup on the specified file.
        /// </summary>
        /// <param name="info">The info of the file</param>
        /// <param name="fullName">The full path of the file.</param>
        public string ApplyHybridBackup(LanreNor.UploadedFileInfo info, string fullName, bool isCached, bool isCopyBLBase = false, bool purgeWhenNecessary = true, string BLCacheFileLocation = "")
        {
            // Returns the computed hybrid destination, or an empty string when hybrid backup is
            // disabled, the cache file is missing, the folder is unset or could not be created,
            // the file is a thumbnail, or user rules exclude it. A non-empty result does not prove
            // a copy happened: space refusal, an invalid source or an overlong path still return
            // it.
            Settings oSettings = Settings.GetInstance();
            string path = "";
            if (oSettings._Configurations.EnbaleHybridBackup)
            {
                // A cached upload needs its cache file to exist. A non-cached call reads the
                // original path, so the cache file is not checked.
                if (ZlpIOHelper.FileExists(info.sCachePath) || !isCached)
                {
                    bool bCreationSucceded = false;
                    if (!string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
                    {
                        try
                        {
                            // Creates the hybrid folder on demand. A failure leaves
                            // bCreationSucceded false, so the branch below falls to the "No path
                            // specified" error even though a folder is configured.
                            if (!ZlpIOHelper.DirectoryExists(oSettings._Configurations.HybridBackupFolder))
                            {
                                ZlpIOHelper.CreateDirectory(oSettings._Configurations.HybridBackupFolder);
                            }
                            bCreationSucceded = true;
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Failed creating hybrid repo.");
                            CoreStaticMembers.ologger.LogException("Reason: ", e);
                            bCreationSucceded = false;
                        }
                    }

                    try
                    {
                        if (!string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder) && bCreationSucceded)
                        {
                            // The DB key is hashed from fullName, not from the decoded sFileName,
                            // and is parsed back to UInt64 when the record is inserted.
                            string dbPathHash = Platform.ComputeHashEx(fullName).ToString();
                            FileFlags fileFlags = new FileFlags(info.nFileFlags);
                            // Small and large thumbnails are never copied to hybrid, and path
                            // stays empty for them.
                            if (!(fileFlags.IsSmallThumb || fileFlags.IsLargeThumb))
                            {
                                string originalPath = sDecodeFrom64(info.sFileName);
                                path = GetHybridPath(originalPath, info.nFileFlags);
                                ulong fileSize = 0;
                                // Returning here still runs the finally block, so the cache file
                                // and its .GSXml sidecar are deleted even for excluded files.
                                if (!_hybridFiltersManager.IsFileIncludedInHybrid(originalPath))
                                {
                                    CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" is excluded from hybrid backup due to user rules", originalPath));
                                    return "";
                                }
                                // The size comes from the cache file when the upload is cached,
                                // otherwise from the original file. Either read can throw, which
                                // the outer catch logs.
                                fileSize = (ulong)(isCached ? new ZlpFileInfo(info.sCachePath).Length : new ZlpFileInfo(originalPath).Length);

                                // Check if it already exists in hybrid -- if so, subtract file size
                                var alreadyExists = false;
                                // When the destination already exists, only the growth is charged
                                // against space. For example, an existing 30 MB copy replaced by
                                // 50 MB asks for 20 MB. An existing 60 MB copy replaced by 50 MB
                                // sets alreadyExists and skips the space check.
                                if (ZlpIOHelper.FileExists(path))
                                {
                                    var alreadyExistingFileSize = (ulong)new ZlpFileInfo(path).Length;
                                    // if new file size is < old file size -- skip this extra upfront check
                                    if (alreadyExistingFileSize > fileSize)
                                        alreadyExists = true;
                                    else
                                        fileSize = fileSize - alreadyExistingFileSize;
                                }

                                // Destinations longer than 32,000 characters are rejected before
                                // any copy is attempted.
                                if (!string.IsNullOrEmpty(path) && path.Length <= 32000)
                                {
                                    DateTime lastModifiedTime = DateTime.FromFileTimeUtc(info.lModificationDate);
                                    try
                                    {
                                        // An existing, larger copy bypasses AllowFileHybridBackup.
                                        // Otherwise that call decides from fileSize and
                                        // purgeWhenNecessary whether the copy may go ahead.
                                        if (alreadyExists || AllowFileHybridBackup(fileSize, purgeWhenNecessary))
                                        {
                                            // Each flag is tested as a single bit.
                                            // Convert.ToBoolean on the masked ulong is true for
                                            // any non-zero result.
                                            var compressed = Convert.ToBoolean(info.nFileFlags & (ulong)FileFlags.FlagsNumbers.Compressed);
                                            var encrypted = Convert.ToBoolean(info.nFileFlags & (ulong)FileFlags.FlagsNumbers.Encrypted);
                                            var isDelta = Convert.ToBoolean(info.nFileFlags & (ulong)FileFlags.FlagsNumbers.RSyncDelta);
                                            var isBlock = Convert.ToBoolean(info.nFileFlags & (ulong)FileFlags.FlagsNumbers.BlockLevel);
                                            var isDeltaInProgress = Convert.ToBoolean(info.nFileFlags & (ulong)FileFlags.FlagsNumbers.DeltaInProgress);
                                            CoreStaticMembers.ologger.LogToFile("\nHybrid File Info");
                                            CoreStaticMembers.ologger.LogToFile("######################################");
                                            CoreStaticMembers.ologger.LogToFile("Source: " + originalPath);
                                            CoreStaticMembers.ologger.LogToFile("Destination: " + path);
                                            CoreStaticMembers.ologger.LogToFile("Flags: " + info.nFileFlags);
                                            CoreStaticMembers.ologger.LogToFile("Is Compressed: " + compressed);
                                            CoreStaticMembers.ologger.LogToFile("Is Encrypted: " + encrypted);
                                            CoreStaticMembers.ologger.LogToFile("Size: " + fileSize);
                                            CoreStaticMembers.ologger.LogToFile("######################################\n");


                                            string password = "";
                                            // The encryption password is read only for files
                                            // flagged encrypted, and it is passed to
                                            // CopyHybridFileEx with the compressed and encrypted
                                            // flags.
                                            if (encrypted)
                                            {
                                                password = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
                                            }

                                            string sourceFile = originalPath;
                                            bool isValidCopy = true;

                                            // For a block-level base copy, the source switches to
                                            // the cached base file. While a delta is still in
                                            // progress the copy is deferred instead.
                                            if (isCopyBLBase)
                                            {
                                                if (isDeltaInProgress)
                                                {
                                                    // skip copy to hybrid here, copy after optimization
                                                    isValidCopy = false;
                                                }
                                                else
                                                {
                                                    if (!string.IsNullOrEmpty(BLCacheFileLocation) && ZlpIOHelper.FileExists(BLCacheFileLocation))
                                                    {
                                                        sourceFile = BLCacheFileLocation;
                                                    }
                                                    else
                                                    {
                                                        CoreStaticMembers.ologger.LogError("Could not find file: " + BLCacheFileLocation);
                                                        isValidCopy = false;
                                                    }
                                                }
                                            }

                                            //check for rsync
                                            if (isDelta && isDeltaInProgress && !isBlock)
                                            {
                                                RSyncManager rSyncManager = new RSyncManager();
                                                string delPath = rSyncManager.GetDeltaFilePath(originalPath);
                                                if (string.IsNullOrEmpty(delPath) || !ZlpIOHelper.FileExists(delPath))
                                                {
                                                    isValidCopy = false;
                                                }
                                                else
                                                {
                                                    isValidCopy = true;
                                                    sourceFile = delPath;
                                                }
                                            }

                                            // The hybrid DB record is inserted only after
                                            // CopyHybridFileEx reports success. It stores fileSize
                                            // as computed above, which is only the growth when a
                                            // smaller copy already existed.
                                            if (isValidCopy && CopyHybridFileEx(sourceFile, path, originalPath, lastModifiedTime, compressed, encrypted, password))
                                            {
                                                InsertHybridRecord(UInt64.Parse(dbPathHash), originalPath, (int)info.nFileFlags, fileSize);
                                            }
                                        }
                                    }
                                    catch (Exception e2)
                                    {
                                        CoreStaticMembers.ologger.LogError("Failed copying Hybrid file");
                                        CoreStaticMembers.ologger.LogException(e2.Message, e2);
                                    }
                                }
                                else
                                {
                                    CoreStaticMembers.ologger.LogError("Hybrid destination is longer than 32000 characters, file will be skipped from hybrid backup");
                                }
                            }
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogError("No path specified for hybrid backup");
                        }
                        try
                        {
                            // The cache file and sidecar are deleted whether or not the copy
                            // succeeded. Deletion errors are ignored, and the same cleanup is
                            // repeated in the finally block for paths that leave early.
                            ZlpIOHelper.DeleteFile(info.sCachePath);
                            ZlpIOHelper.DeleteFile(info.sCachePath + ".GSXml");
                        }
                        catch (Exception) { }
                    }
                    catch (Exception e3)
                    {
                        CoreStaticMembers.ologger.LogException("Failed taking file into hybrid backup");
                        CoreStaticMembers.ologger.LogException("File: " + fullName);
                        CoreStaticMembers.ologger.LogException("Reason: ", e3);
                    }
                    finally
                    {
                        // if we abort/pause the backup and the hybrid DB is still connected -- flush cache and disconnect
                        if (((_bHybridReIndexStarted && IsHybridReindexingAborted()) || ((bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted)) && _hybridDB != null)
                        {
                            CoreStaticMembers.ologger.LogToFile("Abort/Pause backup detected. Committing Hybrid DB entries and disconnecting");
                            _hybridDB.ForceCommitTransactions(false);
                            _hybridDB.DisconnectDB();
                            _hybridDB = null;
                        }

                        try
                        {
                            ZlpIOHelper.DeleteFile(info.sCachePath);
                            ZlpIOHelper.DeleteFile(info.sCachePath + ".GSXml");
                        }
                        catch (Exception) { }
                    }
                }
            }
            return path;
        }
        #endregion Hybrid Backup
        #region event's handlers
        /// <summary>
        /// Called when error occurs from UploadOnlineHandlers
        /// </summary>
        /// <param name="errorCode">The returned error code</param>
        /// <param name="sErrorMessage">Additional error description</param>
        void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                // Logs the error code, then forwards both arguments unchanged to
                // BackupManagerErrorOcurredEvent. The thumbnail upload handler is wired to this
                // same method.
                CoreStaticMembers.ologger.LogError("OnlineHander Error: " + errorCode);

                BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- " + "oOnlineHandler_OnlineHandlerError" + " ... " + "Ex.Message " + e.Message, LogActionStatus.Info, LogActionType.FILE_OPEN);
            }
        }

        /// <summary>
        /// Called when progress is reported from UploadOnlineHandlers
        /// </summary>
        /// <param name="oProgressInfo">The reported progress information</param>
        void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            try
            {
                // Forwards upload progress unchanged. An exception thrown by a subscriber is
                // logged here instead of propagating back into the upload handler.
                BackupManagerProgressEvent(oProgressInfo);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- " + "oOnlineHandler_OnlineHandlerActionProgress" + " ... " + "Ex.Message " + e.Message, LogActionStatus.Info, LogActionType.FILE_OPEN);
            }
        }



        /// <summary>
        /// oUploadThumbsOnlineHandler_OnlineHandlerActionProgress
        /// </summary>
        /// <param name="oProgressInfo"></param>
        void oThumbsUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            // no action needed for the thmbnails thread
        }

        /// <summary>
        /// oUploadThumbsOnlineHandler_UploadFilesCompleteEvent
        /// </summary>
        /// <param name="filesName"></param>
        /// <param name="errorCode"></param>
        void oThumbsUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile(" ENTER oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Info, LogActionType.file_upload);

            // errorCode is indexed in step with filesName, so both arrays are expected to have the
            // same length. Each name is base64-decoded only for logging.
            for (int nCount = 0; nCount < filesName.Length; nCount++)
            {
                string sFileName = sDecodeFrom64(filesName[nCount].sFileName);
                CoreStaticMembers.ologger.LogToFile(" Thumbs Files Upload .... File Name ::: " + sFileName + "  Error Code : " + errorCode[nCount], LogActionStatus.Info, LogActionType.file_upload);
            }

            CoreStaticMembers.ologger.LogToFile(" EXIT oThumbsUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Info, LogActionType.file_upload);
        }

        /// <summary>
        /// oCheckDeDupOnlineHandler_OnlineHandlerActionComplete
        /// </summary>
        /// <param name="sXMLResponse"></param>
        void oCheckDeDupOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile(" CheckDeDup Que Complete Rcecived ", LogActionStatus.Info, LogActionType.file_upload);
            // Only sets bDedupQueCompleteRecieved. The XML response is not read.
            bDedupQueCompleteRecieved = true;
        }

        /// <summary>
        /// onewfolderOnlineHandler_OnlineHandlerActionComplete
        /// </summary>
        /// <param name="sXMLResponse"></param>
        void onewfolderOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile(" newfolder Que Complete Rcecived ", LogActionStatus.Info, LogActionType.file_upload);
            // Only sets bnewfolderCompleteRecieved. The XML response is not read.
            bnewfolderCompleteRecieved = true;
        }

        /// <summary>
        /// oDedupOnlineHandler_OnlineHandlerError
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="sErrorMessage"></param>
        void oCheckDeDupOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                // Forwards the dedup error unchanged. Unlike the upload handler, the error code is
                // not logged first.
                BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- " + "oOnlineHandler_OnlineHandlerError" + " ... " + "Ex.Message " + e.Message, LogActionStatus.Info, LogActionType.FILE_OPEN);
            }
        }

        /// <summary>
        /// onewfolderOnlineHandler_OnlineHandlerError
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="sErrorMessage"></param>
        void onewfolderOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                // Forwards the new-folder error unchanged, with the same exception handling as the
                // dedup handler.
                BackupManagerErrorOcurredEvent(errorCode, sErrorMessage);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager --- " + "oOnlineHandler_OnlineHandlerError" + " ... " + "Ex.Message " + e.Message, LogActionStatus.Info, LogActionType.FILE_OPEN);
            }
        }
        #endregion event's handlers
        #region Helpers
        /// <summary>
        /// Overwrites the run-settings file with a single LastBackupDate element holding
        /// dtiBackupFinishTime as a local Windows file time. vLoadBackupSettings reads it back with
        /// DateTime.FromFileTime.
        /// </summary>
        private void vSaveLastBackupDate()
        {
            try
            {
                using (XmlWriter writer = XmlWriter.Create(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    writer.WriteStartElement("BackupRun");
                    writer.WriteElementString("LastBackupDate", dtiBackupFinishTime.ToFileTime().ToString());
                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vSaveLastBackupDate Exc: " + ex.Message, LogActionStatus.Info, LogActionType.FILE_OPEN);
            }
        }

        /// <summary>
        /// A missing file sets the finish time to now. A file that cannot be parsed leaves
        /// dtiBackupFinishTime unchanged and only logs the exception.
        /// </summary>
        private void vLoadBackupSettings()
        {
            try
            {
                if (ZlpIOHelper.FileExists(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(oSettings._DalvoniaPaths.BackupRunSettingXMLFilePath);
                    // Item(0) is null when no LastBackupDate element exists, and the resulting
                    // exception is caught and logged below.
                    string sLastBackupdate = doc.GetElementsByTagName("LastBackupDate").Item(0).InnerText;
                    dtiBackupFinishTime = DateTime.FromFileTime(Convert.ToInt64(sLastBackupdate));
                }
                else
                    dtiBackupFinishTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("BakupManager---vLoadBackupSettings Exc: " + ex.Message, LogActionStatus.Info, LogActionType.FILE_OPEN);
            }
        }

        /// <summary>
        /// Comares the two has passed a source XML file path with the new hash if they are equals or not.
        /// </summary>
        /// <param name="sSourceGSXMLFilePath">The syncronized XMl file path</param>
        /// <param name="sNewHash">The new hash value</param>
        /// <returns>True if the passed hash value of the file is the same with the hash value in the XML file</returns>
        bool bCompareFilesHashes(string sSourceGSXMLFilePath, string sNewHash)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sSourceGSXMLFilePath);
                // Only the stored hash is lowercased, so sNewHash must already be lowercase to
                // match. Any load or lookup failure, such as a missing node, returns false.
                return doc.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText.ToLower() == sNewHash;
            }
            catch (Exception)
            { return false; }
        }

        /// <summary>
        /// Extracts the file real path from the passed Sync XML 
        /// </summary>
        /// <param name="sSourceGSXMLFilePath">The requested XML file path</param>
        /// <returns>The real path of the file in the source machine</returns>
        string sGetFilePathFromGSXMl(string sSourceGSXMLFilePath)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sSourceGSXMLFilePath);
                // Reads the CallbackPath element. A missing node or an unreadable file is logged
                // and returns an empty string, so callers must treat an empty result as failure.
                XmlNode node = doc.SelectSingleNode("OnlineApi/GSXml/CallbackPath");
                if (node != null)
                    return node.InnerText;
                else
                    throw new Exception("Failed reading Callback path from GSXML");
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                return string.Empty;
            }
        }
        #endregion Helpers
        #region public BackupManager methods
        /// <summary>
        /// GetLastUploadProgress
        /// </summary>
        /// <returns></returns>
        public DateTime GetLastUploadProgress()
        {

            // Returns the current time when no upload handler exists, so a caller measuring time
            // since the last progress sees none elapsed.
            if (oUploadOnlineHandler == null)
                return DateTime.Now;

            return oUploadOnlineHandler.LastProgressUpdate;
        }

        /// <summary>
        /// vUploadThumbs
        /// </summary>
        private void vUploadThumbs()
        {
            try
            {
                // Subscriptions are attached before vSendOnlineHandlerRequest, so no event raised
                // by that request is missed. The completion, error, speed and remove-item events
                // share handlers with the main upload.
                oThumbsUploadOnlineHandler = new Upload(true, false, "");
                oThumbsUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
                oThumbsUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
                oThumbsUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oThumbsUploadOnlineHandler_OnlineHandlerActionProgress);
                oThumbsUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oThumbsUploadOnlineHandler_UploadFilesCompleteEvent);
                oThumbsUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);
                oThumbsUploadOnlineHandler.RemoveDeletedItemEvent += new SharedEvents.RemoveItemDelegate(OCheckDeDupOnlineHandler_RemoveItemEvent);
                oThumbsUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + e.Message, LogActionStatus.Info, LogActionType.FILE_OPEN);
            }
        }

        /// <summary>
        /// This method is responsible of firing events of backup main process, connected indirectly to the UI.
        /// </summary>
        /// <param name="enumState">The backup Enum state in which the main backup process is.</param>
        void vSendGenericUIProgress(BackupProgressState enumState)
        {
            try
            {
                BackupProgressInfo progressInfo = new BackupProgressInfo();
                progressInfo.enumProgressState = enumState;
                // Sends a progress object carrying only the state. Subscriber exceptions are
                // swallowed so reporting never interrupts the backup.
                BackupManagerProgressEvent(progressInfo);
            }
            catch (Exception e)
            {
                return;
            }
        }

        private void vAddSkippedFilesToMainBackupList()
        {
            try
            {
                // Re-queues previously skipped items with their skip reason. Entries whose path no
                // longer exists as a file or directory are removed from the backup list instead.
                foreach (SkippedItems oSkippedItemsObject in DicSkippedFiles.Values)
                {
                    try
                    {
                        if (oSkippedItemsObject.Item != null && oSkippedItemsObject.Item.fsiFile != null)
                        {
                            // we should not backup skipped files currently under manual watch, instead when they are ready, they will be added to the backup
                            if (oSkippedItemsObject.Item.fsiFile is ZlpFileInfo && !CoreStaticMembers.oVersioningManager.bBackupManuallyWatchedFile(oSkippedItemsObject.Item.fsiFile as ZlpFileInfo))
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} is under manual watch and is not ready for backup.. skip adding to backup list", oSkippedItemsObject.Item.fsiFile.FullName));
                                continue;
                            }

                            if (ZlpIOHelper.FileExists(oSkippedItemsObject.Item.fsiFile.FullName) || ZlpIOHelper.DirectoryExists(oSkippedItemsObject.Item.fsiFile.FullName))
                                m_backupList.AddEntry(oSkippedItemsObject.Item.fsiFile, true, oSkippedItemsObject.Reason);
                            else
                                m_backupList.RemoveEntry(oSkippedItemsObject.Item.fsiFile);
                        }
                    }
                    catch (Exception Exc) { }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Method is used to replace the COM component previously used in case backup were made without internet.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void NetworkAvailabilityChanged(object sender, EventArgs e)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Network change Occured ", LogActionStatus.Info, LogActionType.FILE_READ);
                // The connection-type and SSID checks run first. When they refuse the connection,
                // the backup has already been stopped and the handler returns.
                if (bHandleNetworkConnection())
                    return;

                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    CoreStaticMembers.ologger.LogToFile("Network change Occured .... Network Connected ", LogActionStatus.Info, LogActionType.FILE_READ);
                    // Online handlers are resumed only when a network is available and the user
                    // has not paused the backup. bHandleNetworkConnection may already have called
                    // Resume by this point.
                    if (!bBackupManagerPaused)
                    {
                        vResumeOnlineHandlers(false);
                    }
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Used to notify that backup needs to be fully aborted (stop and report to the user)
        /// </summary>
        /// <returns>Returns true if the connection is not allowed.</returns>
        public bool bHandleNetworkConnection(bool bCallResume = true)
        {
            // The connection-type rule is checked before the Wi-Fi SSID rule. Either refusal stops
            // the backup, raises its own error code and returns true without checking further.
            ConnectionsType oConnectionsType = new ConnectionsType();
            if (!oConnectionsType.bIsConnectionTypeAllowed())
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", LogActionStatus.Info, LogActionType.FILE_READ);
                Stop(true, false);
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.ERR_BACKUP_REACHED_INVALIDCONNECTION, "InvalidConnectionType");
                return true;
            }

            //Check for WIFI ESSIDs
            WifiManager.WifiManager wifiManager = new WifiManager.WifiManager();
            if (!wifiManager.IsSSIDAllowed())
            {
                CoreStaticMembers.ologger.LogToFile("SSID is not allowed");
                CoreStaticMembers.ologger.LogToFile("BackupManager ........  DisAllowed Connection Type  ", LogActionStatus.Info, LogActionType.FILE_READ);
                Stop(true, false);
                BackupManagerErrorOcurredEvent(DalvoniaErrorCodes.BACKUP_NETWORK_FAILED_SSID, "InvalidConnectionType");
                return true;
            }

            CoreStaticMembers.ologger.LogToFile("BackupManager ........  Allowed Connection Type", LogActionStatus.Info, LogActionType.FILE_READ);

            // Resume runs only when the connection is allowed, the caller asks for it, and the
            // user has not paused the backup.
            if (bCallResume && !bBackupManagerPaused)
                Resume(false, false);

            return false;
        }


        /// <summary>
        /// Decodes a the passed string using base64 encodiing method.
        /// </summary>
        /// <param name="encodedData">The stirng to be decoded has to be encoded first.</param>
        /// <returns>The decoded string.</returns>
        string sDecodeFrom64(string encodedData)
        {
            // Convert.FromBase64String throws on null or malformed input, and callers here do not
            // catch that exception themselves.
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        /// <summary>
        /// Encodes a text to Base64 value.
        /// </summary>
        /// <param name="data">A string to be encoded.</param>
        /// <returns>base64 encoded string.</returns>
        string sEncodeTo64(string data)
        {
            // Uses UTF-8, the same encoding sDecodeFrom64 uses, so paths with non-ASCII characters
            // round-trip unchanged.
            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// This method evokes xDelta progress event with all its necessary information.
        /// </summary>
        /// <param name="sFileName">The full path of the file</param>
        void vSendXDeltaOPorogress(String sFileName)
        {
            // Reports the xDelta step for one file as a scanning-state event. The progress
            // percentage is set to the same -99 used by the VSS snapshot event.
            LanreNor.BackupProgressInfo oProgressInfo = new BackupProgressInfo();
            oProgressInfo.sFullFileName = sFileName;
            oProgressInfo.sFileName = ZlpPathHelper.GetFileNameFromFilePath(oProgressInfo.sFullFileName);
            oProgressInfo.enumProgressState = BackupProgressState.ScanningFiles;
            oProgressInfo.dFileProgressPercentage = -99;
            oProgressInfo.nFilesCount = 1;
            oProgressInfo.bIsXDeltaProgress = true;
            BackupManagerProgressEvent(oProgressInfo);

        }

        void _VSSManager_CreatingVssSnapshtEvent()
        {
            // Reports VSS snapshot creation as a scanning-state event, with a fixed label in place
            // of a file name and bIsVssProgress set.
            LanreNor.BackupProgressInfo oProgressInfo = new BackupProgressInfo();
            oProgressInfo.sFullFileName = "VSS snapshot";
            oProgressInfo.sFileName = "VSS snapshot";
            oProgressInfo.enumProgressState = BackupProgressState.ScanningFiles;
            oProgressInfo.dFileProgressPercentage = -99;
            oProgressInfo.bIsVssProgress = true;
            BackupManagerProgressEvent(oProgressInfo);
        }

        #endregion public BackupManager methods
    }
}
