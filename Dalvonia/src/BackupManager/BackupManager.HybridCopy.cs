/*
 * Copies single files into the hybrid repository and keeps track of its size and database records.
 * Both copy methods use the same pattern: make the destination directory, delete any earlier copy,
 * stream the data in CopyBufferSize chunks while checking the abort and pause flags, close the
 * streams, and check the size. When the size check passes, they set the destination's timestamp to
 * the source modification time; otherwise they delete the destination. CopyHybridFileEx can also
 * read from a VSS snapshot and can wrap the data in a zip entry, with AES-256 encryption if asked.
 * AllowFileHybridBackup works under PurgeLock and shares bLastCheckResult, lastCheckTime and
 * _hybridDB with the record-insert and free-space helpers. When space or the size limit runs
 * short, it calls PurgeHybridBackup.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;


using System.Windows.Forms;

using System.Security.AccessControl;
using System.Security.Principal;

using System.Runtime.InteropServices.ComTypes;

using System.Threading;

using Microsoft.Win32;
using System.Management;

using ZetaLongPaths;
using LanreNor;

using Dalvonia.CommonTypes;

using Xceed.Zip.ReaderWriter;
using Xceed.FileSystem;

using VSSManager;

using Dalvonia.HybridBackup;
namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {        
        /// <summary>
        /// Plain byte-for-byte copy that returns true only if every chunk was written without an
        /// abort and the destination length then matched the source length. originalPath is used
        /// only as the key for HybridProgress reports. Exceptions from making the directory,
        /// deleting the old copy or opening either file reach the caller. Exceptions while reading
        /// or writing are logged and become a false result.
        /// </summary>
        bool CopyHybridFile(string source, string destination, string originalPath, DateTime modificationDateInUTC)
        {


            // A destination with no directory part gives an empty string here, and the method
            // returns false before touching the file system.
            string Dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(destination);

            if (string.IsNullOrEmpty(Dir))
                return false;

            ZlpIOHelper.CreateDirectory(Dir);

            // Checking again after CreateDirectory turns a silent creation failure into a false
            // return rather than a later open error.
            if (!new ZlpDirectoryInfo(Dir).Exists)
                return false;

            //clear previous version
            if (ZlpIOHelper.FileExists(destination))
            {
                CoreStaticMembers.ologger.LogToFile("Deleting old version in hybrid repo");
                // Deletion is tried at most five times, stopping as soon as the file is gone. If
                // it still exists afterwards, only an error is logged and the method goes on to
                // open the destination for creation.
                int i = 0;
                do
                {
                    ZlpIOHelper.DeleteFile(destination);
                    i++;
                }
                while (ZlpIOHelper.FileExists(destination) && i < 5);

                if (ZlpIOHelper.FileExists(destination))
                    CoreStaticMembers.ologger.LogError(string.Format("Failed deleting \"{0}\"", destination));
            }


            // The source is opened before the destination, so if the destination cannot be opened
            // the catch below closes the source before rethrowing, and no handle is left open.
            var sourceDB = new ZlpFileInfo(source).OpenRead();

            FileStream destinationDB = null;
            try
            {
                destinationDB = new ZlpFileInfo(destination).OpenCreate();
            }
            catch (Exception)
            {
                sourceDB.Close();
                sourceDB.Dispose();
                throw;
            }

            // bFailed gathers every failure: an abort, a read or write exception, or a size
            // mismatch. It decides both the cleanup branch and the return value.
            bool bFailed = false;

            ZlpFileInfo fiSource = null;

            byte[] buffer = new byte[CopyBufferSize];
            int read = 0;
            ulong sourceSize = 0;

            try
            {
                fiSource = new ZlpFileInfo(source);
                while ((read = sourceDB.Read(buffer, 0, buffer.Length)) > 0)
                {

                    //should abort or pause and we are not running a DB ReIndex
                    if (((_bHybridReIndexStarted && IsHybridReindexingAborted()) || (bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                    {
                        // The test above depends on the mode. During a hybrid reindex
                        // (_bHybridReIndexStarted), only IsHybridReindexingAborted can stop the
                        // copy, and the manager's aborted and paused flags are ignored. Outside a
                        // reindex, either of those flags stops it. A pause is handled the same way
                        // as an abort: the partial destination is deleted further down instead of
                        // being resumed later.
                        bFailed = true;
                        break;
                    }

                    destinationDB.Write(buffer, 0, read);
                    // sourceSize counts the bytes actually written, which gives the numerator of
                    // the progress percentage.
                    sourceSize += (ulong)read;

                    // Worked example: after 250,000 bytes of a 1,000,000-byte source, percent is
                    // 25. An empty source never enters the loop, because the first Read returns 0,
                    // so this division does not run for it.
                    double percent = (sourceSize / (double)fiSource.Length) * 100;
                    HybridProgress(originalPath, percent, 100);
                    buffer = new byte[CopyBufferSize];
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying hybrid file: " + destination);
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                bFailed = true;
            }

            // The final 100% report is sent only on success, so an aborted copy is never shown as
            // complete.
            if (!bFailed)
                HybridProgress(originalPath, 100, 100);

            // Both streams are closed before verification. Closing the FileStream flushes its
            // buffered writes, so the length read next reflects all the data, and the file is no
            // longer held open when its timestamp is set. Errors while closing are ignored.
            try
            {
                sourceDB.Close();
                sourceDB.Dispose();

                destinationDB.Close();
                destinationDB.Dispose();
            }
            catch (Exception)
            {

            }

            if (!bFailed)
            {
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File done");

                bool bVerificationSuccessful = true;

                try
                {
                    ZlpFileInfo fiDest = new ZlpFileInfo(destination);

                    int iAttempts = 0;
                    // Compares the length now on disk with the source length. On a mismatch the
                    // copy counts as failed, and the destination is deleted in up to five
                    // attempts, with each delete exception swallowed.
                    if (fiSource == null || fiDest.Length != fiSource.Length)
                    {
                        bVerificationSuccessful = false;
                        bFailed = true;
                        CoreStaticMembers.ologger.LogError("Failed copying hybrid file, the destination file differs in size");
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                            try
                            {
                                ZlpIOHelper.DeleteFile(destination);
                            }
                            catch (Exception)
                            {
                            }

                            iAttempts++;
                        } while (ZlpIOHelper.FileExists(destination) && iAttempts < 5);
                    }
                }
                catch (Exception)
                {
                }

                if (bVerificationSuccessful)
                {
                    // Sets the destination's last write time to the source modification time,
                    // converted from UTC to local time. The loop tries up to five times, waiting
                    // 500 ms after each failure, then gives up. A failed timestamp is logged but
                    // does not change bFailed, so the method still returns true.
                    int iAttempts = 0;
                    bool bSucceeded = false;
                    do
                    {
                        try
                        {
                            ZlpIOHelper.SetFileLastWriteTime(destination, modificationDateInUTC.ToLocalTime());
                            bSucceeded = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed setting hybrid modification date for file: " + destination);
                            CoreStaticMembers.ologger.LogException("Exception: ", ex);
                            Thread.Sleep(500);
                            iAttempts++;
                        }

                        if (iAttempts >= 5)
                            break; //timeout

                    } while (!bSucceeded);
                }
            }
            else
            {
                // Reached on abort or on a read/write exception: the partial destination is
                // deleted so the repository never keeps a truncated file.
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File aborted");
                CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                //cleanup the mess!
                try
                {
                    ZlpIOHelper.DeleteFile(destination);
                }
                catch (Exception)
                {

                }
            }

            // The return value covers the copy and the size check, not the timestamp step.
            return !bFailed;
        }

        /// <summary>
        /// Same contract as CopyHybridFile, with three additions. It may read a VSS shadow copy
        /// instead of the live file. It can store the data as one Deflate level-6 zip entry,
        /// AES-256 encrypted with encryptionPassword when isEncrypted is set. During a hybrid
        /// reindex it reports to the reindex totals instead of per-file progress. Errors in the VSS
        /// setup and in stream setup are logged and give false rather than being thrown.
        /// </summary>
        bool CopyHybridFileEx(string source, string destination, string originalPath, DateTime modificationDateInUTC, bool isCompressed, bool isEncrypted, string encryptionPassword)
        {
            string Dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(destination);

            if (string.IsNullOrEmpty(Dir))
                return false;

            ZlpIOHelper.CreateDirectory(Dir);

            if (!new ZlpDirectoryInfo(Dir).Exists)
                return false;

            bool bEnableVSS = true;

            string VSSSource = "";

            ZlpFileInfo oSourceFile = null;

            try
            {
                oSourceFile = new ZlpFileInfo(source);

                // Three outcomes from EnableVSSForFile. SkipFile abandons the file and returns
                // false. ForceVSS maps the source to its snapshot path. Any other result reads the
                // live file directly.
                var nVSSError = EnableVSSForFile(source);

                if (nVSSError == VSSError.SkipFile)
                {
                    CoreStaticMembers.ologger.LogToFile("File is being written to by another process, skipping Hybrid backup: " + source);
                    return false;
                }
                else if (nVSSError == VSSError.ForceVSS)
                {
                    // VssInstanceLock guards the lazy creation of the shared _VSSManager and the
                    // path lookup, so concurrent copies create a single manager and get it with
                    // its logger already set.
                    lock (VssInstanceLock)
                    {
                        if (_VSSManager == null)
                        {
                            _VSSManager = VSSSnapshotManager.GetInstance();
                            _VSSManager.SetLog(CoreStaticMembers.ologger);
                        }
                        _VSSManager.GetVssVolumePath(source, out VSSSource);
                    }

                    // If no snapshot path could be resolved, the copy falls back to the live
                    // source and skips the VSS log lines below.
                    if (string.IsNullOrEmpty(VSSSource))
                    {
                        bEnableVSS = false;
                        VSSSource = source;
                    }
                }
                else
                {
                    bEnableVSS = false;
                    VSSSource = source;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed initializing Hybrid+ for file: " + source, ex);
                return false;
            }

            // Every path above either returns or sets VSSSource, so it is empty here only when
            // source itself was empty.
            if (string.IsNullOrEmpty(VSSSource))
            {
                CoreStaticMembers.ologger.LogError("No source file specified to copy Hybrid+ from");
                return false;
            }

            //clear previous version
            if (ZlpIOHelper.FileExists(destination))
            {
                CoreStaticMembers.ologger.LogToFile("Deleting old version in hybrid repo");
                int i = 0;
                do
                {
                    ZlpIOHelper.DeleteFile(destination);
                    i++;
                }
                while (ZlpIOHelper.FileExists(destination) && i < 5);

                if (ZlpIOHelper.FileExists(destination))
                    CoreStaticMembers.ologger.LogError(string.Format("Failed deleting \"{0}\"", destination));
            }

            bool bFailed = false;
            byte[] buffer = new byte[CopyBufferSize];
            int read = 0;
            ulong sizeRead = 0;

            // fiSource describes the live path, not the snapshot. Its length is the denominator
            // for progress.
            ZlpFileInfo fiSource = new ZlpFileInfo(source);

            if (bEnableVSS)
            {
                CoreStaticMembers.ologger.LogToFile("Using VSS on Hybrid file: " + source);
                CoreStaticMembers.ologger.LogToFile("VSS Path: " + VSSSource);
            }

            FileStream fileDestination = null;

            ComStreamWrapper Source = null;

            System.Runtime.InteropServices.ComTypes.IStream Source2 = null;

            FileStream fsSource = null;

            ZipWriter ZipDestination = null;

            try
            {
                // Paths longer than 250 characters are opened through the long-path-aware
                // ZlpFileInfo stream and wrapped. Shorter paths are opened with
                // SHCreateStreamOnFile using the flag value shown. Either way, Source offers the
                // same Read used by the copy loop.
                if (VSSSource.Length > 250)
                {
                    fsSource = new ZlpFileInfo(VSSSource).OpenRead();
                    Source = new ComStreamWrapper(fsSource);
                }
                else
                {
                    SharedWin32.SHCreateStreamOnFile(VSSSource, 32u, ref Source2);
                    Source = new ComStreamWrapper(Source2);
                }

                // The destination is opened after the source, so the setup catch below only has to
                // release whatever got opened before the failure.
                fileDestination = new ZlpFileInfo(destination).OpenCreate();

                if (isCompressed)
                {
                    // In compressed mode the file holds a single entry, named with a leading
                    // backslash plus the source file name. A local header is written before any
                    // data.
                    ZipItemLocalHeader itemHeader = new ZipItemLocalHeader();
                    itemHeader.CompressionLevel = Xceed.Compression.CompressionLevel.Level6;

                    itemHeader.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;

                    itemHeader.FileName = "\\" + oSourceFile.Name;

                    if (isEncrypted)
                    {
                        itemHeader.EncryptionMethod = Xceed.Zip.EncryptionMethod.AES256;
                        itemHeader.EncryptionPassword = encryptionPassword;
                    }


                    //create zip destination
                    ZipDestination = new ZipWriter(fileDestination, true);
                    // Passwords are turned into bytes as UTF-8, so anything that reads these
                    // archives must use the same encoding for non-ASCII passwords to match.
                    ZipDestination.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8;

                    //write temp header to stream
                    ZipDestination.WriteItemLocalHeader(itemHeader);
                }
            }
            catch (Exception ex)
            {
                // A setup failure releases the destination and source streams and marks the copy
                // failed. The copy loop is then skipped, and the deletion branch at the end
                // removes any destination file that was created.
                CoreStaticMembers.ologger.LogException("Exception while Copying Hybrid File: " + source, ex);
                if (fileDestination != null)
                {
                    fileDestination.Close();
                    fileDestination.Dispose();
                }

                if (Source != null)
                {
                    Source.Close();
                    Source.Dispose();

                }

                if (fsSource != null)
                {
                    fsSource.Close();
                }

                bFailed = true;
            }


            if (!bFailed)
            {
                try
                {
                    // The abort and pause rule is the same as in CopyHybridFile: only the reindex
                    // abort counts while a reindex runs.
                    while ((read = Source.Read(buffer, 0, buffer.Length)) > 0)
                    {


                        //should abort or pause and we are not running a DB ReIndex
                        if (((_bHybridReIndexStarted && IsHybridReindexingAborted()) || (bBackupManagerAborted || bBackupManagerPaused) && !_bHybridReIndexStarted))
                        {
                            bFailed = true;
                            break;
                        }

                        // sizeRead counts uncompressed source bytes. The later size check
                        // therefore works in compressed mode too, even though the file on disk is
                        // smaller.
                        sizeRead += (ulong)read;

                        // Compressed data goes through the ZipWriter, which writes into
                        // fileDestination. Uncompressed data is written straight to
                        // fileDestination.
                        if (isCompressed)
                        {
                            ZipDestination.WriteItemData(buffer, 0, read);
                        }
                        else
                        {
                            fileDestination.Write(buffer, 0, read);
                        }

                        double percent = (sizeRead / (double)fiSource.Length) * 100;

                        //check we are not reindexing
                        if (!_bHybridReIndexStarted)
                            HybridProgress(originalPath, percent, 100);
                        else
                        {
                            // During a reindex, each chunk adds to _totalReindexSizeProcessed, and
                            // ReindexProgress gets the running totals instead of the per-file
                            // percentage computed above.
                            _totalReindexSizeProcessed += read;
                            ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception copying Hybrid+ file: " + source, ex);
                    bFailed = true;
                }


                // The zip writer is closed before the file stream so that its closing archive data
                // goes into fileDestination first. A failure here, or while closing the
                // destination, fails the copy because the file may be incomplete.
                try
                {
                    if (ZipDestination != null)
                    {
                        ZipDestination.CloseZipFile();
                        ZipDestination.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception finalizing Hybrid+ file: " + source, ex);
                    bFailed = true;
                }

                try
                {
                    fileDestination.Close();
                    fileDestination.Dispose();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Exception closing Hybrid+ file: " + destination, ex);
                    bFailed = true;
                }

                // Errors while closing the source are ignored, since by this point all the data
                // has been read.
                try
                {
                    Source.Close();
                    Source.Dispose();
                }
                catch (Exception)
                {

                }

                try
                {
                    if (fsSource != null)
                    {
                        fsSource.Close();
                    }
                }
                catch (Exception)
                {

                }
            }

            // The byte-level comparison in VerifyNormalCopyResult applies only to plain copies. A
            // compressed or encrypted file never matches the source byte for byte, so for those
            // only the sizeRead check below applies.
            if (!bFailed && !isCompressed)
            {
                if (!StaticHelpers.VerifyNormalCopyResult(source, destination))
                    bFailed = true;
            }
            if (!bFailed)
            {
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File done");
                //again check if we are reindexing
                if (!_bHybridReIndexStarted)
                    HybridProgress(originalPath, 100, 100);
                else
                    ReindexProgress(_totalReindexCountProcessed, _totalReindexSizeProcessed, _totalReIndexCount, _totalReindexSize, false);

                bool bVerificationSuccessful = true;

                try
                {
                    int iAttempts = 0;
                    // Compares the length at the live source path with the number of bytes read.
                    // For a snapshot copy this compares the live file with what was read from the
                    // snapshot. A mismatch deletes the destination in up to five attempts.
                    if (oSourceFile.Length != (long)sizeRead)
                    {
                        bVerificationSuccessful = false;
                        bFailed = true;
                        CoreStaticMembers.ologger.LogError("Failed copying hybrid file, the destination file differs in size");
                        do
                        {
                            CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                            try
                            {
                                ZlpIOHelper.DeleteFile(destination);
                            }
                            catch (Exception)
                            {
                            }

                            iAttempts++;
                        } while (ZlpIOHelper.FileExists(destination) && iAttempts < 5);
                    }
                }
                catch (Exception)
                {
                }

                if (bVerificationSuccessful)
                {
                    // Same five-attempt timestamp retry as in CopyHybridFile, with a 500 ms wait.
                    // A failure here does not change the return value.
                    int iAttempts = 0;
                    bool bSucceeded = false;
                    do
                    {
                        try
                        {
                            ZlpIOHelper.SetFileLastWriteTime(destination, modificationDateInUTC.ToLocalTime());
                            bSucceeded = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed setting hybrid modification date for file: " + destination);
                            CoreStaticMembers.ologger.LogException("Exception: ", ex);
                            Thread.Sleep(500);
                            iAttempts++;
                        }

                        if (iAttempts >= 5)
                            break; //timeout

                    } while (!bSucceeded);
                }
            }
            else
            {
                // Covers aborts, setup failures, close failures and failed verification of a plain
                // copy. Any destination file is deleted.
                CoreStaticMembers.ologger.LogToFile("Copy hybrid File aborted");
                CoreStaticMembers.ologger.LogToFile("deleting file: " + destination);
                //cleanup the mess!
                try
                {
                    ZlpIOHelper.DeleteFile(destination);
                }
                catch (Exception)
                {

                }
            }

            return !bFailed;
        }


        /// <summary>
        /// Records a copied file in the hybrid database while holding DBLock, so callers never
        /// touch _hybridDB at the same moment. On every call it creates the database file if it is
        /// missing, then connects and initialises writers before inserting. An insert that fails is
        /// only logged, and the caller gets no result.
        /// </summary>
        void InsertHybridRecord(ulong hash, string path, int Flags, ulong fileSize)
        {
            lock (DBLock)
            {
                var settings = Settings.GetInstance();

                // _hybridDB is created lazily and shared with AllowFileHybridBackup and
                // CheckCommitHybridTransactions.
                if (_hybridDB == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                    _hybridDB = new HybridBackup.HybridDBManager(settings._DalvoniaPaths.HybridDBPath);
                }

                if (!ZlpIOHelper.FileExists(settings._DalvoniaPaths.HybridDBPath))
                {
                    _hybridDB.CreateDB();
                }

                _hybridDB.ConnectDB();

                _hybridDB.CheckInitWriters();

                CoreStaticMembers.ologger.LogToFile(string.Format("Inersting Hybrid file:{0} - Size: {1}", path, fileSize));

                if (!_hybridDB.InsertFile(hash, path, fileSize, Flags))
                    CoreStaticMembers.ologger.LogError("Failed inserting file in HybridDB: " + path);
            }
        }

        /// <summary>
        /// Decides whether a file of currentFileSize bytes may go into the hybrid repository,
        /// purging old content when needed if purgeWhenNecessary is true. PurgeLock serialises
        /// callers because the result and check time are cached in shared fields.
        /// </summary>
        bool AllowFileHybridBackup(ulong currentFileSize, bool purgeWhenNecessary = true)
        {
            lock (PurgeLock)
            {
                TimeSpan ts = (DateTime.Now - lastCheckTime);

                Settings settings = Settings.GetInstance();

                string sMinSize = (string)settings.GetValue("Hybrid:MinFileSizeCheck", Settings.SettingsType.OnlyRead);
                ulong iMinSize = 0;
                if (!string.IsNullOrEmpty(sMinSize))
                {
                    try
                    {
                        // A value that cannot be parsed is logged and becomes 0, which turns off
                        // the minimum-size rule.
                        iMinSize = Convert.ToUInt64(sMinSize);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed getting minimum file size to purge, will only check date rule", ex);
                        iMinSize = 0;
                    }
                }

                int minSecs = 0;

                string sIsMinValue = (string)settings.GetValue("Hybrid:MinSizeCheckSecs", Settings.SettingsType.OnlyRead);

                if (!string.IsNullOrEmpty(sIsMinValue))
                {
                    try
                    {
                        // An unparseable interval becomes 0, which turns off the time rule.
                        minSecs = Convert.ToInt32(sIsMinValue);
                    }
                    catch (Exception)
                    {
                        minSecs = 0;
                    }
                }

                // Shortcut to the cached bLastCheckResult. Example: with minSecs 60 and a last
                // full check 20 seconds ago, the cached answer is returned. With iMinSize
                // 1,048,576 and a 4,096-byte file, the cached answer is also returned. Before the
                // first full check lastCheckTime is DateTime.MinValue, so the time rule cannot
                // apply then.
                if ((ts.TotalSeconds < minSecs && lastCheckTime != DateTime.MinValue) || (currentFileSize < iMinSize && iMinSize != 0))
                {
                    return bLastCheckResult;
                }

                // Without a configured hybrid folder, no drive can be checked. The negative result
                // is cached for later shortcut calls.
                if (string.IsNullOrEmpty(settings._Configurations.HybridBackupFolder))
                {
                    CoreStaticMembers.ologger.LogError("Could not determine hybrid drive path");
                    bLastCheckResult = false;
                    return false;
                }

                var HybridDriveRootPath = ZlpPathHelper.GetPathRoot(settings._Configurations.HybridBackupFolder);

                var lastchar = System.IO.Path.DirectorySeparatorChar;

                var DriveRoot = HybridDriveRootPath + lastchar;

                if (string.IsNullOrEmpty(DriveRoot))
                {
                    CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                    bLastCheckResult = false;
                    return false;
                }

                // GetHybridDriveFreeSpace returns 0 when it cannot read the drive, so the next
                // check handles that case the same as a full drive.
                ulong realAvailableSpace = GetHybridDriveFreeSpace();

                CoreStaticMembers.ologger.LogToFile("Available free space on disk: " + realAvailableSpace + " bytes");
                CoreStaticMembers.ologger.LogToFile("File size: " + currentFileSize + " bytes");

                // This early return does not update bLastCheckResult or lastCheckTime, so the next
                // call repeats the full check.
                if (realAvailableSpace <= 0)
                {
                    CoreStaticMembers.ologger.LogError("Drive seems to be full or no space is avaialable");
                    return false;
                }


                bool sizeviolation = false;
                //check limit in gbs
                if (settings._Configurations.LimitHybridBackupSize)
                {
                    // The value is cast to ulong before multiplying, so the product is computed in
                    // 64 bits. For example, 50 GB gives 53,687,091,200 bytes.
                    ulong hybridLimit = (ulong)settings._Configurations.HybridSizeinGB * 1024 * 1024 * 1024;

                    CoreStaticMembers.ologger.LogToFile(string.Format("Hybrid Limit: {0} bytes", hybridLimit));

                    // A single file larger than the whole limit can never fit, even after a purge,
                    // so it is rejected outright.
                    if (currentFileSize > hybridLimit)
                    {
                        CoreStaticMembers.ologger.LogError("File size is larger than hybrid limit, file will be skipped");
                        bLastCheckResult = false;
                        return false;
                    }

                    if (_hybridDB == null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                        _hybridDB = new HybridBackup.HybridDBManager(settings._DalvoniaPaths.HybridDBPath);
                    }

                    if (!ZlpIOHelper.FileExists(settings._DalvoniaPaths.HybridDBPath))
                    {
                        _hybridDB.CreateDB();
                    }

                    ulong hybridTotalSize = 0;
                    _hybridDB.GetTotalSize(out hybridTotalSize);

                    CoreStaticMembers.ologger.LogToFile("Current hybrid size: " + hybridTotalSize);

                    // Example: with a 10 GB limit, 9.5 GB already recorded and a 1 GB file, the
                    // total of 10.5 GB exceeds the limit and sets sizeviolation.
                    sizeviolation = (currentFileSize + hybridTotalSize) > hybridLimit;
                }

                // lastCheckTime is updated only after a full space check, which starts the
                // MinSizeCheckSecs window used by the shortcut above.
                lastCheckTime = DateTime.Now;

                if (realAvailableSpace < currentFileSize || sizeviolation)
                {
                    // When purging is allowed, the cached result becomes whether PurgeHybridBackup
                    // managed to make room for currentFileSize. When it is not allowed, the method
                    // returns true without changing the cache.
                    if (purgeWhenNecessary)
                    {
                        bLastCheckResult = PurgeHybridBackup(currentFileSize);
                        CoreStaticMembers.ologger.LogToFile("Hybrid Purge result: " + (bLastCheckResult ? "Success" : "Failed"));
                        return bLastCheckResult;
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("Purge is disabled");
                        return true;
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("No Purge required, file will be copied to hybrid repo");
                    bLastCheckResult = true;
                    return true;
                }
            }
        }

        /// <summary>
        /// Adds up the lengths of every file under the hybrid folder, searching recursively.
        /// Returns 0 when hybrid backup is disabled, no folder is set, or the folder does not
        /// exist.
        /// </summary>
        private ulong GetHybridFolderSize()
        {
            var settings = Settings.GetInstance();

            string hybridFolder = settings._Configurations.HybridBackupFolder;


            if (!settings._Configurations.EnbaleHybridBackup || string.IsNullOrEmpty(hybridFolder))
                return 0;

            if (!ZlpIOHelper.DirectoryExists(hybridFolder))
                return 0;


            var dirinfo = new ZlpDirectoryInfo(hybridFolder);

            long total = 0;

            var files = dirinfo.GetFiles("*.*", System.IO.SearchOption.AllDirectories);

            foreach (var file in files)
            {
                total += file.Length;
            }

            return (ulong)total;
        }

        /// <summary>
        /// Returns the free bytes on the hybrid folder's volume. UNC paths are queried through
        /// Win32.GetFreeSpaceFromPath. Local paths use DriveInfo on the path root with a separator
        /// appended. A query failure is logged, sets bLastCheckResult to false and returns 0.
        /// </summary>
        private ulong GetHybridDriveFreeSpace()
        {
            var settings = Settings.GetInstance();

            string rootPath = ZlpPathHelper.GetPathRoot(settings._Configurations.HybridBackupFolder);

            var lastchar = System.IO.Path.DirectorySeparatorChar;

            var DriveRoot = rootPath + lastchar;

            if (string.IsNullOrEmpty(DriveRoot))
            {
                CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                bLastCheckResult = false;
                return 0;
            }

            ulong hybridFreeSpaceBytes = 0;
            //get hybrid drive information
            if (SharedWin32.PathIsUNC(settings._Configurations.HybridBackupFolder))
            {
                try
                {
                    hybridFreeSpaceBytes = Win32.GetFreeSpaceFromPath(settings._Configurations.HybridBackupFolder);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                    CoreStaticMembers.ologger.LogException(string.Format("Drive Root: {0} | Exception: {1}", DriveRoot, ex.Message), ex);
                    bLastCheckResult = false;
                    return 0;
                }
            }
            else
            {
                try
                {
                    var hybridDrive = new DriveInfo(DriveRoot);
                    hybridFreeSpaceBytes = (ulong)hybridDrive.TotalFreeSpace;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                    CoreStaticMembers.ologger.LogException(string.Format("Drive Root: {0} | Exception: {1}", DriveRoot, ex.Message), ex);
                    bLastCheckResult = false;
                    return 0;
                }
            }

            return hybridFreeSpaceBytes;
        }
        /// <summary>
        /// Forces any pending hybrid database transactions to commit. It does nothing when hybrid
        /// backup is disabled or no database manager has been created yet.
        /// </summary>
        void CheckCommitHybridTransactions()
        {
            if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
            {
                if (_hybridDB != null)
                {
                    _hybridDB.ForceCommitTransactions(true);
                }
            }
        }

    }
}
