/*
 * Frees room in the hybrid backup folder before a file of a given size is copied in, by deleting
 * recorded backup files in ascending order of their date key until the file fits.
 * PurgeHybridBackup runs under PurgeLock. It skips the purge if the last one is within the
 * configured hour gap, then loads the hybrid DB and reads every record with the total backup size.
 * It measures free drive space and walks the records, deleting each file's hybrid copy (located
 * with GetHybridPath) and its DB row. It stops once the size limit or drive space and the minimum
 * purge amount are met, and stamps lastPurgeDate when it succeeds or empties the backup.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using System.Timers;

using ZetaLongPaths;


using Dalvonia.HybridBackup;
using LanreNor;
using Dalvonia.CommonTypes;
using System.Windows.Forms;
using Dalvonia.OnlineHandler;
using System.Linq;

#endregion

namespace Dalvonia.BackupManager
{
    #region BackupManager
    partial class BackupManager
    {
        #region Private Members

        private static System.Timers.Timer oOnlineRenameTimer = null;

        private static Dictionary<ulong, RenameObject> _lstWatcherRenamedFiles = new Dictionary<ulong, RenameObject>();
        private static int nMaxEntriesSize = 2000;

        public static Dictionary<string, Thread> _backupThreadDict = new Dictionary<string, Thread>();
        public static Thread _backupThread = null;
        public static bool _manualAbort = false;
        private static Object _backupThreadLock = new Object();
        private static DateTime lastReIndexProgressSent = DateTime.MinValue;
        /// <summary>
        /// Created on the first purge and reused by later calls; being static, it is shared by
        /// every BackupManager instance, and the DB path it was built with is not re-read
        /// afterwards.
        /// </summary>
        private static HybridDBManager _hybridDB = null;
        #endregion Private Members

        #region Public Members

        public enum AccessMode
        {
            Read = 0,
            Write = 1,
            ReadWrite = 2,

        }
        public enum VSSError
        {
            DoNotUseVSS = 0,
            ForceVSS = 1,
            SkipFile = 2,
            VSSFirst = 3
        }         
                
        #endregion Public Members

        public delegate void BackupManagerSendUIStatus(BackupStatus oBackupStatus);

        public delegate void BackupManagerProgress(BackupProgressInfo oProgreesInfo);

        public delegate void BackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, string sErrorMessage);

        public delegate void BackupManagerUserFlagsUpdated(int nFlags);
        public delegate void BackupManagerComplete();
        public delegate void CheckCacheDelegate();
        public delegate void ScannerCompleted();
        public delegate void DeletedFilesFromWebRecieved(List<string> lstWebDeletedfiles);
        public delegate void FailedFilesProgressDelegate(List<string> IgnoredFiles, List<GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles);
        public delegate void HybridReindexProgressDelegate(int Precentage, long totalCount, long totalSize);

        #region Private Methods
        /// <summary>
        /// Returns true both when the file may now go into hybrid backup and when there is nothing
        /// to purge (no DB file, no records, or zero total size). Returns false when the purge
        /// interval has not elapsed, drive space can't be read, the file can never fit, an abort or
        /// pause interrupts, or all records are exhausted without meeting the conditions;
        /// currentFileSize is in bytes.
        /// </summary>
        private bool PurgeHybridBackup(ulong currentFileSize)
        {
            // Serializes purges so two callers can't delete from the same record set and
            // double-count freed bytes.
            lock (PurgeLock)
            {
                #region Check Purge Timings And Interval
                CoreStaticMembers.ologger.LogToFile("Starting Purge Check (--Enter--)");
                Settings _oset = Settings.GetInstance();


                // Reloaded on every call so lastPurgeDate reflects a save made by an earlier
                // purge.
                _oset.LoadHybridConfig();

                // DateTime.MinValue means no purge has been recorded yet, so the interval check is
                // skipped entirely.
                if (_oset.hybridConfig.lastPurgeDate != DateTime.MinValue)
                {
                    CoreStaticMembers.ologger.LogToFile("Last Purge Time: " + _oset.hybridConfig.lastPurgeDate.ToShortDateString() + " " + _oset.hybridConfig.lastPurgeDate.ToShortTimeString());

                    int _purgeDelay = 0;
                    try
                    {
                        // If the conversion throws, the exception is swallowed and the delay stays
                        // 0, which makes the next purge time equal the last one.
                        _purgeDelay = Convert.ToInt32(_oset.GetValue("Hybrid:MinimumHoursBetweenPurges", Settings.SettingsType.Configurations));
                    }
                    catch (Exception e)
                    {

                    }

                    // Example: last purge at 10:00 with a 6-hour gap gives 16:00; a call at 14:00
                    // returns false and the caller skips the file.
                    DateTime nextPurgeTime = _oset.hybridConfig.lastPurgeDate.AddHours(_purgeDelay);
                    CoreStaticMembers.ologger.LogToFile("Next Time to Purge: " + nextPurgeTime.ToShortDateString() + " " + nextPurgeTime.ToShortTimeString());
                    if (DateTime.Now < nextPurgeTime)
                    {
                        CoreStaticMembers.ologger.LogToFile("Purge has already taken place within the time limit, no purge will be done and the file will be skipped");
                        return false;
                    }
                }
                #endregion
                CoreStaticMembers.ologger.LogToFile("Loading Hybrid DB");

                if (_hybridDB == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Creating new DB Manager instance");
                    _hybridDB = new HybridDBManager(_oset._DalvoniaPaths.HybridDBPath);
                }

                // A missing DB file means there are no records to purge, so the method reports
                // true and lets the caller proceed.
                if (!ZlpIOHelper.FileExists(_oset._DalvoniaPaths.HybridDBPath))
                {
                    CoreStaticMembers.ologger.LogError("Could not find the hybrid backup DB at the specified path: " + _oset._DalvoniaPaths.HybridDBPath);
                    return true;
                }

                _hybridDB.ConnectDB();
                _hybridDB.CheckInitWriters();

                ulong currentBackupsize = 0;
                ulong sizePurged = 0;

                // The commit is forced before ReadFileInfo and again after the loop, bracketing
                // the DeleteFile calls made during the purge.
                _hybridDB.ForceCommitTransactions(true);
                SortedDictionary<DateTime, HybridDBManager.HybridFileInfo> dictionary;
                // The SortedDictionary keeps records in ascending DateTime order, so the loop
                // below visits the earliest key first; the out size is the sum the purge
                // arithmetic starts from.
                if (_hybridDB.ReadFileInfo(out dictionary, out currentBackupsize))
                {
                    if (dictionary == null || dictionary.Count == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("No records were found in hybrid DB, NOTHING TO PURGE");
                        return true;
                    }

                    if (currentBackupsize == 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Total hybrid backup size = 0, NOTHING TO PURGE");
                        return true;
                    }

                    //getting drive space
                    CoreStaticMembers.ologger.LogToFile("Checking drive space");

                    ulong freeDriveSpace = 0;
                    string root = ZlpPathHelper.GetPathRoot(_oset._Configurations.HybridBackupFolder);
                    string HybridDriveRoot = root + Path.DirectorySeparatorChar;

                    // UNC paths have no drive letter for DriveInfo, so free space is asked of the
                    // share path itself.
                    if (SharedWin32.PathIsUNC(_oset._Configurations.HybridBackupFolder))
                    {
                        CoreStaticMembers.ologger.LogToFile("Hybrid path is UNC");
                        try
                        {
                            freeDriveSpace = Win32.GetFreeSpaceFromPath(_oset._Configurations.HybridBackupFolder);
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", HybridDriveRoot, e.Message), e);
                            return false;
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("Hybrid path is not UNC");
                        if (String.IsNullOrEmpty(HybridDriveRoot))
                        {
                            CoreStaticMembers.ologger.LogError("Could not determine hybrid drive root");
                            return false;
                        }

                        CoreStaticMembers.ologger.LogToFile("Checking available space for drive: " + HybridDriveRoot);

                        try
                        {
                            DriveInfo HybridDrive = new DriveInfo(HybridDriveRoot);
                            freeDriveSpace = (ulong)HybridDrive.AvailableFreeSpace;
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", HybridDriveRoot, e.Message), e);
                            return false;
                        }

                    }
                    CoreStaticMembers.ologger.LogToFile("End Checking drive space");

                    // Upper bound on what deleting every record could free. Example: 3 GB backed
                    // up plus 1 GB free cannot hold a 5 GB file, so nothing is deleted.
                    if (currentBackupsize + freeDriveSpace < currentFileSize)
                    {
                        CoreStaticMembers.ologger.LogError("The file will not fit the hybrid size even if we deleted all files");
                        return false;
                    }

                    //get max alllowed backup size

                    ulong desiredBackupsize = 0;
                    if (_oset._Configurations.LimitHybridBackupSize)
                    {
                        // Converts GB to bytes (2^30 per GB); a limit of 50 gives 53,687,091,200
                        // bytes.
                        desiredBackupsize = (ulong)_oset._Configurations.HybridSizeinGB * 1073741824UL;
                        if (desiredBackupsize < currentFileSize)
                        {
                            CoreStaticMembers.ologger.LogError("The file will not fit the hybrid size limit even if we deleted all files");
                            return false;
                        }
                    }
                    // An empty value leaves the minimum at 0, so the first deletion that makes the
                    // file fit ends the purge. A non-numeric value makes Convert.ToUInt64 throw,
                    // and nothing in this method catches it.
                    string minPurgeSize = (string)_oset.GetValue("Hybrid:MinimumSizeToPurgeGB", Settings.SettingsType.Configurations);
                    ulong minPurgeSizeUlong = 0;
                    if (!String.IsNullOrEmpty(minPurgeSize))
                    {
                        minPurgeSizeUlong = Convert.ToUInt64(minPurgeSize);
                    }
                    minPurgeSizeUlong = minPurgeSizeUlong * 1073741824UL;
                    CoreStaticMembers.ologger.LogToFile("Min purge size: " + minPurgeSize + " GB");

                    bool success = false;

                    CoreStaticMembers.ologger.LogToFile("Begin Purging files");

                    foreach (KeyValuePair<DateTime, HybridDBManager.HybridFileInfo> item in dictionary)
                    {
                        // While a reindex runs, only the reindex abort stops the purge; otherwise
                        // a backup abort or pause does. Either way success stays false and the
                        // records already deleted stay deleted.
                        if (_bHybridReIndexStarted && IsHybridReindexingAborted())
                        {
                            success = false;
                            break;
                        }
                        else if ((bBackupManagerAborted || bBackupManagerPaused) && (!_bHybridReIndexStarted))
                        {
                            success = false;
                            break;
                        }                        
                        CoreStaticMembers.ologger.LogToFile("Getting Hybrid path for: " + item.Value.Path);
                        HybridDBManager.HybridFileInfo currentFile = item.Value;

                        // An empty hybrid path skips the record, leaving both its file and its DB
                        // row in place.
                        string curHybridPath = GetHybridPath(currentFile.Path, currentFile.Flags);
                        if (!String.IsNullOrEmpty(curHybridPath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Hybrid Path: " + curHybridPath);

                            // Starts true so a record whose file is already gone is still dropped
                            // from the DB.
                            bool fileRemoved = true;
                            int counter = 0;

                            CoreStaticMembers.ologger.LogToFile("Deleting file: " + curHybridPath);

                            bool fileExist = false;
                            if (ZlpIOHelper.FileExists(curHybridPath))
                            {
                                fileExist = true;
                                // Up to five delete attempts with no wait between them; if the
                                // file survives, its DB row is kept and the loop moves to the next
                                // record.
                                do{
                                    ZlpIOHelper.DeleteFile(curHybridPath);
                                    fileRemoved = !ZlpIOHelper.FileExists(curHybridPath);
                                    counter++;
                                }while (!fileRemoved && counter < 5);

                            }


                            if (fileRemoved)
                            {
                                CoreStaticMembers.ologger.LogToFile("removing entry from DB: " + item.Value.Path);
                                _hybridDB.DeleteFile(item.Value.FileID);

                                // Sizes are subtracted only when a file was actually deleted,
                                // since dropping a stale row frees no disk space.
                                if (fileExist)
                                {
                                    currentBackupsize -= currentFile.FileSize;
                                    sizePurged += currentFile.FileSize;
                                    freeDriveSpace += currentFile.FileSize;
                                }

                                //check the purge
                                if (_oset._Configurations.LimitHybridBackupSize)
                                {
                                    // The ordering matters: currentBackupsize < desiredBackupsize
                                    // is tested first so the unsigned subtraction cannot wrap.
                                    // Example: limit 10 GB, 7 GB left after deletion, 2 GB file
                                    // and 4 GB free gives 3 GB headroom ≥ 2 and 4 > 2, so it
                                    // passes.
                                    if (currentBackupsize < desiredBackupsize && desiredBackupsize - currentBackupsize >= currentFileSize && freeDriveSpace > currentFileSize)
                                    {
                                        // Even when the file already fits, deletion continues
                                        // until at least the minimum has been purged, unless the
                                        // backup has been emptied. Example: minimum 5 GB with 3 GB
                                        // purged keeps the loop going.
                                        if (sizePurged >= minPurgeSizeUlong || currentBackupsize == 0) //if the purged size is larger than the minimum size required to purge
                                        {
                                            CoreStaticMembers.ologger.LogToFile("We have enough space, file will be taken to backup");
                                            success = true;
                                            break;
                                        }

                                    }
                                }
                                else
                                {
                                    // Without a size limit, actual free space is queried again
                                    // after every deletion instead of trusting the running
                                    // freeDriveSpace total.
                                    ulong freeDriveSpaceFromPath = 0;
                                    if (SharedWin32.PathIsUNC(_oset._Configurations.HybridBackupFolder))
                                    {
                                        try
                                        {
                                            freeDriveSpaceFromPath = Win32.GetFreeSpaceFromPath(_oset._Configurations.HybridBackupFolder);
                                        }
                                        catch (Exception e)
                                        {
                                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", HybridDriveRoot, e.Message), e);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            DriveInfo HybridDrive = new DriveInfo(HybridDriveRoot);
                                            freeDriveSpaceFromPath = (ulong)HybridDrive.AvailableFreeSpace;
                                        }
                                        catch (Exception e)
                                        {
                                            CoreStaticMembers.ologger.LogException("Failed getting information for hybrid drive, file will not be taken into hybrid backup");
                                            CoreStaticMembers.ologger.LogException(String.Format("Drive Root: {0} | Exception: {1}", HybridDriveRoot, e.Message), e);
                                            return false;
                                        }
                                    }

                                    // This branch accepts free space equal to the file size,
                                    // whereas the limited branch needs the tracked free space to
                                    // be strictly larger.
                                    if (freeDriveSpaceFromPath >= currentFileSize)
                                    {
                                        if (sizePurged >= minPurgeSizeUlong || currentBackupsize == 0) //if the purged size is larger than the minimum size required to purge
                                        {
                                            success = true;
                                            break;
                                        }
                                    }

                                }

                            }
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Purge Ended, Result: " + (success ? "Success" : "Failed"));
                    _hybridDB.ForceCommitTransactions(true);


                    // A failed purge leaves lastPurgeDate unchanged, so the next call is not held
                    // back by the interval; an emptied backup is stamped even on failure.
                    if (success || currentBackupsize == 0)
                    {
                        _oset.hybridConfig.lastPurgeDate = DateTime.Now;
                        _oset.SaveHybridConfig();
                    }

                    return success;
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Failed while purging files, could not read Files records");
                    return false;
                }

            }


        }
        #endregion

        /// <summary>
        /// Maps a source path to its location under HybridBackupFolder. Example: "C:\Data\a.txt"
        /// becomes "C\Data\a.txt" under that folder. A UNC path "\\srv\share\f" collapses to
        /// "\srv\share\f" and is trimmed to "srv\share\f".
        /// </summary>
        public string GetHybridPath(string filePath, ulong Flags)
        {
            string HPath = filePath.Replace(":", "");
            HPath = HPath.Replace(@"\\", @"\");
            // Leading separators are removed so Combine treats the rest as relative to the hybrid
            // folder rather than as a rooted path.
            HPath = HPath.TrimStart('\\', Path.DirectorySeparatorChar);
            string destDir = ZlpPathHelper.Combine(Settings.GetInstance()._Configurations.HybridBackupFolder, HPath);

            // Extensions are added from flag bits: bit 64 without bit 1024 adds ".zxd", and bit 2
            // adds ".zip", so Flags 66 yields ".zxd.zip" while 1090 (1024+64+2) yields only
            // ".zip".
            if ((Flags & 64UL) == 64UL &&
                                (Flags & 1024UL) != 1024UL)
                destDir += ".zxd";
            if ((2UL & Flags) == 2UL)
                destDir += ".zip";

            return destDir;
        }
    }
    #endregion
}
