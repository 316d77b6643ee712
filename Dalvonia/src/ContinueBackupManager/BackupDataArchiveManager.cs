/*
 * Backs up the application's settings and database files to a server as one zip archive, and
 * restores them from a download URL. For a backup, ArchiveBackupData lets one caller at a time
 * through its lock. It copies the files into a "<product>Data" folder under the archive temp path
 * and zips them into ZArchive\ZArchive.zip. It then writes a .gsxml metadata file beside the zip
 * and hands that folder to an Upload handler. For a restore, RestoreData downloads to ZArchive.zip
 * on a worker thread and blocks on three ManualResetEvents (complete, retry, abort), which the
 * download callbacks, RetryDownload and AbortArchive set. After a good download it extracts and
 * checks the entries, rolls them back on failure, and writes the restored machine GUID to the
 * registry; the success flags and events are instance fields shared between the waiting thread and
 * those callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using Xceed.Zip.ReaderWriter;
using ZetaLongPaths;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.ContinueBackupManager;
using LanreNor;

namespace Dalvonia.ContinueBackupManager
{
    /// <summary>
    /// Holds the state of one restore or backup run at a time; RestoreData replaces its events and
    /// flags on every call, so one instance should not run two restores at once.
    /// </summary>
    public class BackupDataArchiveManager
    {
        /// <summary>
        /// Signature for ErrorEvent, which OnErrorEvent raises with the failing download's code
        /// before it releases RestoreData's wait.
        /// </summary>
        public delegate void RestoreDataErrorDelegate(DalvoniaErrorCodes code);

        /// <summary>
        /// Signature for ProgressEvent; the value is a whole percentage computed in
        /// OnProgressEvent, 0 to 100 for normal progress.
        /// </summary>
        public delegate void RestoreDataProgressDelegate(int percentageDone);

        /// <summary>
        /// Result of the last RestoreData call, including the registry update of the machine GUID,
        /// not just the download.
        /// </summary>
        private bool _bOperationSuccess;
        /// <summary>
        /// Written by the download callbacks on the download side and read by RestoreData after
        /// WaitAny returns; each callback sets it before signalling the completion event, so the
        /// reader sees the final value.
        /// </summary>
        private bool _bDownloadSuccess;
        /// <summary>
        /// Content-Length reported by a HEAD request, or 0 when the server gave no usable length;
        /// passed to the download as the expected size.
        /// </summary>
        private ulong _archiveSize;
        /// <summary>
        /// Last code seen from a download callback; kept for diagnostics.
        /// </summary>
        private DalvoniaErrorCodes _lastErrorCode;
        /// <summary>
        /// Index 0 of RestoreData's wait; set by OnDownloadComplete and OnErrorEvent.
        /// </summary>
        private ManualResetEvent _downloadCompleteEvent;
        /// <summary>
        /// Index 1 of RestoreData's wait; set by RetryDownload and reset by RestoreData before it
        /// starts the next attempt.
        /// </summary>
        private ManualResetEvent _retryDownloadEvent;
        /// <summary>
        /// Index 2 of RestoreData's wait; never reset within a run, so OperationAborted keeps
        /// reporting true once AbortArchive has set it.
        /// </summary>
        private ManualResetEvent _abortEvent;
        /// <summary>
        /// Private lock object, so ArchiveBackupData serializes only with itself and outside code
        /// cannot take this lock.
        /// </summary>
        private readonly object _archiveLock = new object();

        /// <summary>
        /// Handler of the current download attempt, replaced by each DoDownload so RestoreData can
        /// abort the latest one.
        /// </summary>
        private DownloadHandler _downloadHandler;
        /// <summary>
        /// Worker thread of the current attempt; a new thread is created for every retry.
        /// </summary>
        private System.Threading.Thread _downloadThread;
        /// <summary>
        /// Handler of the last upload started by SendArchiveToServer, kept so AbortArchive can stop
        /// it.
        /// </summary>
        private Upload _uploadHandler;

        /// <summary>
        /// Read buffer for copying source files into the zip: 1,048,576 bytes, 1 MiB per read.
        /// </summary>
        private const int BUFFER_SIZE = 1048576;

        public BackupDataArchiveManager()
        {
        }

        public string BackupDataURL { get; set; }
        public MachineInfo MachineInfo { get; set; }

        public event RestoreDataProgressDelegate ProgressEvent;
        public event RestoreDataErrorDelegate ErrorEvent;

        // Event handlers
        public void OnErrorEvent(DalvoniaErrorCodes code)
        {
            // Logs and records the code, notifies subscribers, then marks the download failed and
            // wakes RestoreData through the completion event; the null check covers a callback
            // arriving before RestoreData has created its events.
            CoreStaticMembers.ologger.LogToFile("Error downloading Archive: " + code.ToString());
            _lastErrorCode = code;
            if (ErrorEvent != null)
            {
                ErrorEvent(code);
            }
            // Must be cleared before the Set below, because RestoreData reads this flag as soon as
            // WaitAny returns index 0.
            _bDownloadSuccess = false;
            _lastErrorCode = code;
            if(_downloadCompleteEvent != null)
            {
                _downloadCompleteEvent.Set();
            }
            
        }

        public void OnProgressEvent(string fileName, long transferred, long totalSize, int fileCount,
                                    long uploadedBuffer, ulong fileID)
        {
            // Converts to double before dividing so the ratio isn't truncated to 0; for example
            // 250 of 1,000 bytes gives 0.25, times 100 is 25. A totalSize of 0 or less raises
            // nothing, avoiding a division by zero.
            if (ProgressEvent != null && totalSize > 0) ProgressEvent((int)(100 * (transferred / (double)totalSize)));
        }

        public void OnDownloadComplete(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy)
        {
            CoreStaticMembers.ologger.LogToFile("Download Completed: " + code.ToString());
            // Only a Success code counts; any other code still ends the wait but leads RestoreData
            // to skip extraction.
            _bDownloadSuccess = (code == DalvoniaErrorCodes.Success);
            _lastErrorCode = code;
            if (_downloadCompleteEvent != null)
            {
                _downloadCompleteEvent.Set();
            }
        }

        /// <summary>
        /// Wakes RestoreData with index 1, which makes it stop the current worker and start a fresh
        /// download attempt; does nothing before RestoreData has created its events.
        /// </summary>
        public void RetryDownload()
        {
            if(_retryDownloadEvent != null)
            {
                _retryDownloadEvent.Set();
            }
        }

        /// <summary>
        /// Stops whichever operation is in progress: a restore through the abort event, and an
        /// upload through its handler. Both checks allow it to be called when neither has started.
        /// </summary>
        public void AbortArchive()
        {
            if(_abortEvent != null)
            {
                _abortEvent.Set();
            }
            if (_uploadHandler != null)
            {
                _uploadHandler.vAbrot();
            }
        }

        /// <summary>
        /// Polls the abort event without blocking; returns false before any RestoreData call has
        /// created the event, so a backup run before any restore is never reported as aborted.
        /// </summary>
        public bool OperationAborted()
        {
            return _abortEvent != null && _abortEvent.WaitOne(0);
        }

        /// <summary>
        /// Returns false at once for a missing URL; otherwise downloads, extracts and checks the
        /// archive, then copies the restored machine GUID into the registry. The call blocks until
        /// the download completes, fails or is aborted, and the retry loop can repeat the download
        /// any number of times.
        /// </summary>
        public bool RestoreData()
        {
            // Validate URL for backup data
            if (string.IsNullOrEmpty(BackupDataURL))
            {
                CoreStaticMembers.ologger.LogError("Invalid or no URL specified for backup data");
                return false;
            }

            // A failed HEAD request only leaves the size at 0; it does not stop the restore.
            _archiveSize = GetArchiveSize();

            string destination = Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath;
            if(!ZlpIOHelper.DirectoryExists(destination))
            {
                ZlpIOHelper.CreateDirectory(destination);
            }
            // Clears leftovers from earlier runs so the folder holds only the archive about to be
            // downloaded.
            PathHelper.EmptyDirectory(destination);
            destination = ZlpPathHelper.Combine(destination, "ZArchive.zip");

            // Fresh unsignalled events for every run, so a signal left from a previous restore
            // cannot end this one early.
            _downloadCompleteEvent = new ManualResetEvent(false);
            _retryDownloadEvent = new ManualResetEvent(false);
            _abortEvent = new ManualResetEvent(false);

            bool bRetry = false;

            do
            {
                // The lambda captures destination and the current size; each pass of the loop
                // starts a new thread because a finished thread cannot be restarted.
                _downloadThread = new System.Threading.Thread(() => DoDownload(BackupDataURL, destination, _archiveSize));
                _downloadThread.Start();

                // When several events are signalled, WaitAny returns the lowest index, so a
                // completed download wins over a pending retry or abort.
                int ret = WaitHandle.WaitAny(new WaitHandle[] { _downloadCompleteEvent, _retryDownloadEvent, _abortEvent });
                switch (ret)
                {
                    // Completion or download error: leave the loop; whether it worked is read
                    // later from _bDownloadSuccess.
                    case 0:
                        bRetry = false;
                        break;
                    // Retry: the event is reset so the next WaitAny does not return at once on the
                    // same signal.
                    case 1:
                        bRetry = true;
                        _retryDownloadEvent.Reset();
                        break;
                    // Abort: leave the loop; OperationAborted then keeps extraction from running.
                    case 2:
                        bRetry = false;
                        break;
                }
                
                //Abort if required before the download is finished
                if (_downloadHandler != null)
                {
                    // Called after every wait, including a finished download, so no attempt keeps
                    // running once RestoreData moves on.
                    _downloadHandler.vDownloadAbort(true);
                }
                if (_downloadThread != null)
                {
                    //Make sure the download have stopped
                    if (_downloadThread.IsAlive)
                    {
                        _downloadThread.Abort();
                        _downloadThread.Join();
                    }
                }
                
            }
            while (bRetry);
            
            // Do extraction once the download is finished
            _bOperationSuccess = (_bDownloadSuccess && !OperationAborted() && ExtractBackupArchive(destination));
            if(_bOperationSuccess)
            {
                // A new MachineInfo is read from disk after extraction; failing to load it or
                // finding an empty GUID turns the whole restore into a failure even though the
                // files were extracted.
                MachineInfo oldMacInf = new MachineInfo();
                if(oldMacInf.bloadMachineInfoFromDisk())
                {
                    if(!string.IsNullOrEmpty(oldMacInf.MachineGUID))
                    {
                        // The registry update's own result becomes the restore result.
                        _bOperationSuccess = MachineInfo.MachineGUIDManager.GetInstance().UpdateMachineGUIDInRegistry(oldMacInf.MachineGUID);
                        CoreStaticMembers.ologger.LogError("Updated MGUID in registry: " + _bOperationSuccess.ToString());
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("Failed reading machine GUID from restored data");
                        _bOperationSuccess = false;
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Failed loading restored machine data");
                    _bOperationSuccess = false;
                }
            }

            return _bOperationSuccess;


        }
        /// <summary>
        /// Runs on the worker thread started by RestoreData, so the culture change applies only to
        /// that thread. It wires the handler's three events to this class's callbacks and requests
        /// a single file.
        /// </summary>
        private void DoDownload(string sourceURL, string destination, ulong size)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);

            // Stored in a field before the download starts so RestoreData can call vDownloadAbort
            // on it from the waiting thread.
            _downloadHandler = new DownloadHandler();
            _downloadHandler.MultiThreadedDownload = false;

            _downloadHandler.SetSettings(Settings.GetInstance());
            // These subscriptions are the only way the completion event gets set; without them
            // RestoreData would wait until a retry or abort.
            _downloadHandler.eventDownloadComplete += OnDownloadComplete;
            _downloadHandler.eventDownloadProgress += OnProgressEvent;
            _downloadHandler.eventDownloadError += OnErrorEvent;
            List<RestoreWorkers.DownloadFileInfo> fileList = new List<RestoreWorkers.DownloadFileInfo>();
            // The file ID is a hash of the URL, so repeated attempts for the same URL use the same
            // ID.
            RestoreWorkers.DownloadFileInfo downloadFile = new RestoreWorkers.DownloadFileInfo
            {
                fileID = Platform.ComputeHash(sourceURL),
                sDownloadDestination = destination,
                size = size,
                sURL = sourceURL
            };
            fileList.Add(downloadFile);

            _downloadHandler.DoDownload(MachineInfo, fileList);
        }

        /// <summary>
        /// Makes up to 10 extraction attempts; any exception, including a rejected entry name or a
        /// missing result, counts as one failed attempt. Afterwards it empties the temp folder,
        /// requires Config.xml, MachineInfo.xml and Snapshots.db among the entries, and on any
        /// failure deletes the files it recorded as extracted.
        /// </summary>
        private bool ExtractBackupArchive(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) return false;
            // Keep track of extracted files in case of failure
            List<string> extractedFiles = new List<string>();

            bool bResult;
            int retryCount = 0;
            ArchiveIntegrity archiveIntegrity = ArchiveIntegrity.None;
            do
            {
                try
                {
                    // GetItems(false) lists only the archive's top-level items; folders are
                    // checked recursively below.
                    ZipArchive zipFile = new ZipArchive(new DiskFile(sourcePath));
                    foreach (Xceed.FileSystem.FileSystemItem fsItem in zipFile.GetItems(false))
                    {
                        // Names are validated before anything is copied from this entry, so a bad
                        // name stops the attempt before it writes anything for that entry.
                        if (!IsPlainEntryName(fsItem.Name))
                        {
                            throw new Exception("Invalid archive entry name: " + fsItem.Name);
                        }
                        AbstractFolder entryFolder = fsItem as AbstractFolder;
                        if (entryFolder != null)
                        {
                            // Items nested in a folder are all checked too, since CopyTo below
                            // copies the whole folder with its contents.
                            foreach (Xceed.FileSystem.FileSystemItem subItem in entryFolder.GetItems(true))
                            {
                                if (!IsPlainEntryName(subItem.Name))
                                {
                                    throw new Exception("Invalid archive entry name: " + subItem.Name);
                                }
                            }
                        }
                        // Entries go to the job folder unless they are one of the database files
                        // below.
                        string destinationDirectory = Settings.GetInstance()._DalvoniaPaths.JobFolder;
                        // Special Handling for database files
                        if (string.Compare(fsItem.Name, "snapshots.db", true) == 0 || 
                            string.Compare(fsItem.Name, "hybrid.db", true) == 0  ||
                            string.Compare(fsItem.Name , "SQLBackup.db") == 0)
                        {
                            destinationDirectory = Settings.GetInstance()._DalvoniaPaths.DataFolderPath;
                            if (!ZlpIOHelper.DirectoryExists(destinationDirectory))
                            {
                                ZlpIOHelper.CreateDirectory(destinationDirectory);
                            }
                        }

                        // Integrity Flags
                        if (string.Compare(fsItem.Name, "Snapshots.db", true) == 0)
                        {
                            archiveIntegrity |= ArchiveIntegrity.SnapshotsExist;
                        }
                        else if (string.Compare(fsItem.Name, "Config.xml", true) == 0)
                        {
                            archiveIntegrity |= ArchiveIntegrity.ConfigExist;
                        }
                        else if (string.Compare(fsItem.Name, "machineinfo.xml", true) == 0)
                        {
                            archiveIntegrity |= ArchiveIntegrity.MacInfExist;
                        }
                        CoreStaticMembers.ologger.LogToFile("Extracting: " + destinationDirectory + "\\" + fsItem.Name);
                        string currentExtractedFile = ZlpPathHelper.Combine(destinationDirectory, fsItem.Name);
                        // The path is recorded before the copy so a half-written file from a
                        // failed CopyTo is still rolled back.
                        extractedFiles.Add(currentExtractedFile);
                        // Overwrite is true so existing settings files in the destination are
                        // replaced by the restored ones.
                        fsItem.CopyTo(new DiskFolder(destinationDirectory), true);
                        // Checks that the copy left a directory or file of that name, since that
                        // existence check is the only proof of success used here.
                        if ((fsItem.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                        {
                            if (!ZlpIOHelper.DirectoryExists(currentExtractedFile))
                            {
                                throw new Exception("Failed extracting directory: " + currentExtractedFile);
                            }
                        }
                        else
                        {
                            if (!ZlpIOHelper.FileExists(currentExtractedFile))
                            {
                                throw new Exception("Failed extracting file: " + currentExtractedFile);
                            }
                        }
                    }
                    bResult = true;
                }
                catch (Exception e)
                {
                    // The attempt restarts from the first entry; earlier entries are copied again
                    // with overwrite.
                    bResult = false;
                    retryCount++;
                    CoreStaticMembers.ologger.LogException("Failed extracting data from Backup Archive");
                    CoreStaticMembers.ologger.LogException("Reason: ", e);
                    CoreStaticMembers.ologger.LogToFile("Retry Count: " + retryCount);
                }
            } while (!bResult && retryCount < 10);
            // Cleanup temp directory, not really critical
            try
            {
                // Also deletes the downloaded zip; a failure here is ignored because the extracted
                // data is already in place.
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception) {}
            
            if (bResult)
            {
                // All three flags are required. For example, an archive with Config.xml and
                // MachineInfo.xml but no Snapshots.db reaches level 5 (1 + 4) and fails here
                // despite extracting without errors.
                if ((archiveIntegrity & ArchiveIntegrity.ConfigExist) != ArchiveIntegrity.ConfigExist ||
                    (archiveIntegrity & ArchiveIntegrity.MacInfExist) != ArchiveIntegrity.MacInfExist ||
                    (archiveIntegrity & ArchiveIntegrity.SnapshotsExist) != ArchiveIntegrity.SnapshotsExist)
                {
                    CoreStaticMembers.ologger.LogError("Data archive did not pass integrity check, current integrity level: " + archiveIntegrity);
                    bResult = false;
                }
            }
            // Runs for extraction errors and for a failed integrity check alike, deleting every
            // recorded path.
            if (!bResult) //ROLLBACK Extracted Files
            {
                foreach (string file in extractedFiles)
                {
                    // Each file gets up to 10 delete attempts, repeating while it still exists;
                    // failures are logged and do not stop the rest.
                    int attempCount = 0;
                    do
                    {
                        try
                        {
                            if (ZlpIOHelper.FileExists(file))
                            {
                                ZlpIOHelper.DeleteFile(file);
                            }

                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed to delete archived file: " + file, ex);
                        }
                        attempCount++;
                    } while (ZlpIOHelper.FileExists(file) && attempCount < 10);
                }
            }
            
            return bResult;
        }

        /// <summary>
        /// Accepts a name only if it is non-empty, is not "." or "..", and has no character that
        /// Path.GetInvalidFileNameChars lists. On Windows that list includes both slashes and the
        /// colon, so a name like "..\\x" or "C:x" is rejected and Combine with the destination
        /// stays directly inside it.
        /// </summary>
        private static bool IsPlainEntryName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".." &&
                   name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Serializes backups on this instance; a second caller waits until the first has finished
        /// copying, zipping and starting its upload.
        /// </summary>
        public void ArchiveBackupData()
        {
            lock (_archiveLock)
            {
                CreateDataArchive();
            }
        }

        /// <summary>
        /// Builds the staging folder, copies the app files into it, zips them and starts the
        /// upload, stopping with a log entry at the first failed step. The folder is
        /// ArchiveTempPath plus the product name, or "Dalvonia" when unbranded, plus "Data";
        /// unbranded that gives "DalvoniaData".
        /// </summary>
        private void CreateDataArchive()
        {
            // Take a copy to prevent corruption
            string dataPath = Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath;
            if (string.IsNullOrEmpty(dataPath))
            {
                CoreStaticMembers.ologger.LogToFile("Failed getting temp path");
                return;
            }
            string archiveDirectory = Settings.GetInstance()._brandingVars.IsBranded ? Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            archiveDirectory += "Data";
            dataPath = ZlpPathHelper.Combine(dataPath, archiveDirectory);
            // An existing staging folder is emptied, so files from an earlier backup cannot end up
            // in this archive.
            if (ZlpIOHelper.DirectoryExists(dataPath))
            {
                PathHelper.EmptyDirectory(dataPath);
            }
            else
            {
                ZlpIOHelper.CreateDirectory(dataPath);
            }
            // Checked again because CreateDirectory is not relied on to report failure here.
            if (!ZlpIOHelper.DirectoryExists(dataPath))
            {
                CoreStaticMembers.ologger.LogToFile("Failed creating temp directory");
                return;
            }
            if (!CopyAppData(dataPath))
            {
                CoreStaticMembers.ologger.LogError("Failed copying backup files to temp directory");
                return;
            }

            string destinationPath;
            // Both the result and the out path are checked; the path is set early in
            // CreateBackupArchive, so the boolean carries the failure.
            if(!CreateBackupArchive(dataPath, out destinationPath) || string.IsNullOrEmpty(destinationPath))
            {
                CoreStaticMembers.ologger.LogError("Failed creating archive of app data");
                return;
            }

            //Upload archive
            if(!OperationAborted())
            {
                UploadArchive(destinationPath);
            }
         
        }

        /// <summary>
        /// Reads the decimal string under HKCU ...\Explorer\GZMK, value MachineKey. Text that
        /// Convert.ToUInt64 rejects, such as "-1", "abc" or a number above ulong.MaxValue, falls
        /// back to 0 like a missing value.
        /// </summary>
        public static ulong ReadMachineKeyFromRegistry(out bool Result)
        {
            // Result is true only when a non-zero key was read
            string keystr = Policy.ReadRegistery(Registry.CurrentUser,
                                               "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\" + "GZMK",
                                               "MachineKey");
            ulong key = 0;
            if (!string.IsNullOrEmpty(keystr))
            {
                try
                {
                    key = Convert.ToUInt64(keystr);
                }
                catch (Exception)
                {
                    key = 0;
                }
            }
            Result = key != 0;
            return key;
        }

        /// <summary>
        /// Writes only when creating or opening the key reports success; the value is stored as
        /// decimal text, matching the parse in ReadMachineKeyFromRegistry.
        /// </summary>
        public static void SaveMachineKeyInRegistry(ulong MachineKey)
        {
            if (Policy.CreateRegistryKey(Registry.CurrentUser,
                                         "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\" + "GZMK"))
            {
                bool bSave = Policy.WriteToRegistry(Registry.CurrentUser,
                                                    "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\" +
                                                    "GZMK",
                                                    "MachineKey",
                                                    MachineKey.ToString());
                CoreStaticMembers.ologger.LogToFile("Machine Key written to registry: " + (bSave ? "Success" : "Failed"));
            }
        }

        /// <summary>
        /// Returns 0 when the GUID is empty or either Windows registry value is missing, so 0 means
        /// "no key" just as in ReadMachineKeyFromRegistry. Otherwise it hashes user name, GUID,
        /// InstallDate and ProductId joined in that order, so the key changes with any of the four.
        /// </summary>
        public static ulong BuildMachineKey(string machineGUID)
        {
            // Validation of input string
            if(string.IsNullOrEmpty(machineGUID))
            {
                return 0;
            }
            
            string algo = Policy.ReadRegistery(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallDate");
            string product = Policy.ReadRegistery(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductId");
            if(string.IsNullOrEmpty(algo) || string.IsNullOrEmpty(product))
            {
                return 0;
            }
            return Platform.ComputeHash(System.Environment.UserName + machineGUID + algo + product);
        }

        /// <summary>
        /// Copies the app's files into destinationDirectory under fixed names that
        /// ExtractBackupArchive later places and checks. MachineInfo, Snapshots, Config, HyCred,
        /// Data and Policy have no existence check, so a failed copy returns false. SQLBackup, the
        /// SQL job settings, DataSelection, DataSelectionCSTree, both AutoExclude files, Filters
        /// and SQLServerAuthentication are copied if present but also return false on error. The
        /// rest are only logged and skipped; a false return leaves the files already copied in
        /// place.
        /// </summary>
        private bool CopyAppData(string destinationDirectory)
        {
            Settings stt = Settings.GetInstance();
            #region PROTECTED FILES

                //MACHINE INFO (PROTECTED)
                try
                {
                    // Saved as MachineInfo.xml; extraction matches it against machineinfo.xml
                    // ignoring case to set MacInfExist.
                    ZlpIOHelper.CopyFile(stt._DalvoniaPaths.MachineInfoPath, ZlpPathHelper.Combine(destinationDirectory, "MachineInfo.xml"), true);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed copying MachineInfo.xml");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    return false;
                }

                //SNAPSHOT DB (PROTECTED)
                try
                {
                    // Saved as Snapshots.db so extraction routes it to the data folder and sets
                    // SnapshotsExist.
                    ZlpIOHelper.CopyFile(stt._DalvoniaPaths.DBPath, ZlpPathHelper.Combine(destinationDirectory, "Snapshots.db"), true);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed copying snapshots.db");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    return false;
                }

                //SQL BACKUP (PROTECTED)
                try
                {
                    if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.SQLBackupDBPath))
                        ZlpIOHelper.CopyFile(stt._DalvoniaPaths.SQLBackupDBPath, ZlpPathHelper.Combine(destinationDirectory, "SQLBackup.db"), true);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed copying SQLBackup.db");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    return false;
                }

                //SQL JOB SETTINGS (PROTECTED)
                try
                {
                    
                    // Job settings files are copied flat into an SQL subfolder, created only when
                    // there is at least one file; CreateBackupArchive adds that folder to the zip
                    // separately.
                    if (ZlpIOHelper.DirectoryExists(stt._DalvoniaPaths.SQLJobSettingsPath))
                    {
                        ZlpFileInfo[] filesList = ZlpIOHelper.GetFiles(stt._DalvoniaPaths.SQLJobSettingsPath, "*.*");

                        if (filesList.Length > 0)
                        {

                            string sqlDirectory = ZlpPathHelper.Combine(destinationDirectory, "SQL");
                            ZlpIOHelper.CreateDirectory(sqlDirectory);

                            for (int i = 0; i < filesList.Length; i++)
                            {
                                string tempDecryptFile = new ZlpFileInfo(filesList[i]).Name;

                                string tempSQLPath = ZlpPathHelper.Combine(sqlDirectory, tempDecryptFile);

                                ZlpIOHelper.CopyFile(filesList[i].FullName, tempSQLPath, true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed copying SQLBackup.db");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    return false;
                }
      
                //Hybrid DB (NOT PROTECTED)
                try
                {
                    // Hybrid.db is optional: a copy error is logged and the backup continues
                    // without it.
                    if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.HybridDBPath)) ZlpIOHelper.CopyFile(stt._DalvoniaPaths.HybridDBPath, ZlpPathHelper.Combine(destinationDirectory, "Hybrid.db"), true);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed copying Hybrid.db");
                    CoreStaticMembers.ologger.LogException("Reason: ", ex);
                    CoreStaticMembers.ologger.LogException("File will be skipped");
                }

            #endregion

            // CONFIG XML (PROTECTED)
            try
            {
                // Saved as Config.xml, one of the three files the restore integrity check
                // requires.
                ZlpIOHelper.CopyFile(stt._DalvoniaPaths.ConfigPath, ZlpPathHelper.Combine(destinationDirectory, "Config.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Config.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            // Hybrid Credentials XML (PROTECTED)
            try
            {
                ZlpIOHelper.CopyFile(stt._DalvoniaPaths.HybridPasswordProtectionFilePath, ZlpPathHelper.Combine(destinationDirectory, "HyCred.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying HyCred.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }
            // DATA XML (NOT PROTECTED, SMOOTH TRANSITION)
            try
            {
                ZlpIOHelper.CopyFile(stt._DalvoniaPaths.DataXMLPath, ZlpPathHelper.Combine(destinationDirectory, "Data.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Data.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            // POLICY XML (NOT PROTECTED, SMOOTH TRANSITION)
            try
            {
                ZlpIOHelper.CopyFile(stt._DalvoniaPaths.PolicyXMLPath, ZlpPathHelper.Combine(destinationDirectory, "Policy.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Policy.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            // DATA SELECTION XML (PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.DataSelectionPath)) ZlpIOHelper.CopyFile(stt._DalvoniaPaths.DataSelectionPath, ZlpPathHelper.Combine(destinationDirectory, "DataSelection.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            // DATASELECTION FREE CSTREE XML (PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.DataSelectionFreePath)) ZlpIOHelper.CopyFile(stt._DalvoniaPaths.DataSelectionFreePath, ZlpPathHelper.Combine(destinationDirectory, "DataSelectionCSTree.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }


            // AUTO EXCLUDE XML (PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.AutoExcludeXMLPath)) ZlpIOHelper.CopyFile(stt._DalvoniaPaths.AutoExcludeXMLPath,
                        ZlpPathHelper.Combine(destinationDirectory, "AutoExclude.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying AutoExclude.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            // AUTO EXCLUDE XML (PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.AutoExcludeXMLPathEx)) ZlpIOHelper.CopyFile(stt._DalvoniaPaths.AutoExcludeXMLPathEx,
                        ZlpPathHelper.Combine(destinationDirectory, "AutoExcludeEx.xml"), true);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying AutoExcludeEx.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            // FILTERS XML (PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.FiltersPath)) ZlpIOHelper.CopyFile(stt._DalvoniaPaths.FiltersPath,
                        ZlpPathHelper.Combine(destinationDirectory, "Filters.xml"), true);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Filters.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            
            // DYNAMIC SMART SELECTION XML (PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.Editable_SmartSelectionXMLPath))
                {
                    ZlpIOHelper.CopyFile(stt._DalvoniaPaths.Editable_SmartSelectionXMLPath,
                        ZlpPathHelper.Combine(destinationDirectory, "SmartSelection.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying SmartSelection.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // QueueGUIXML (PROTECTED)
            try
            {
                // Read from the job folder rather than a configured path; skipped if absent or on
                // error.
                string path = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "QueueGUI.xml");
                if (ZlpIOHelper.FileExists(path))
                {
                    ZlpIOHelper.CopyFile(path,
                        ZlpPathHelper.Combine(destinationDirectory, "QueueGUI.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying QueueGUI.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // CES Config XML (PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.CESConfigPath))
                {
                    ZlpIOHelper.CopyFile(stt._DalvoniaPaths.CESConfigPath,
                        ZlpPathHelper.Combine(destinationDirectory, "CESConfig.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying CESConfig.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // Overlay XML(PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.OvelayStateXMLPath))
                {
                    ZlpIOHelper.CopyFile(stt._DalvoniaPaths.OvelayStateXMLPath,
                        ZlpPathHelper.Combine(destinationDirectory, "Overlay.dat"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Overlay.dat");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }


            // Drives DAT (PROTECTED)
            try
            {
                if (ZlpIOHelper.FileExists(stt._DalvoniaPaths.DrivesInfoFilePath))
                {
                    ZlpIOHelper.CopyFile(stt._DalvoniaPaths.DrivesInfoFilePath,
                        ZlpPathHelper.Combine(destinationDirectory, "DriveInfo.dat"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying Overlay.dat");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // Missing drive config
            try
            {
                // The next four files are looked up by fixed names in the job folder and are all
                // optional.
                string path = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "DataSelection_MissingDrives.xml");
                if (ZlpIOHelper.FileExists(path))
                {
                    ZlpIOHelper.CopyFile(path,
                        ZlpPathHelper.Combine(destinationDirectory, "DataSelection_MissingDrives.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection_MissingDrives.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // Unmapped UNC file
            try
            {
                string path = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "DataSelection_MissingUNC.xml");
                if (ZlpIOHelper.FileExists(path))
                {
                    ZlpIOHelper.CopyFile(path,
                        ZlpPathHelper.Combine(destinationDirectory, "DataSelection_MissingUNC.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelection_MissingUNC.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // Unmapped CSTree UNC file
            try
            {
                string path = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "DataSelectionCSTree_MissingUNC.xml");
                if (ZlpIOHelper.FileExists(path))
                {
                    ZlpIOHelper.CopyFile(path,
                        ZlpPathHelper.Combine(destinationDirectory, "DataSelectionCSTree_MissingUNC.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree_MissingUNC.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // Missing CSTree drive config
            try
            {
                string path = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "DataSelectionCSTree_MissingDrives.xml");
                if (ZlpIOHelper.FileExists(path))
                {
                    ZlpIOHelper.CopyFile(path,
                        ZlpPathHelper.Combine(destinationDirectory, "DataSelectionCSTree_MissingDrives.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying DataSelectionCSTree_MissingDrives.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // Hybrid Filters XML (NOT PROTECTED)
            try
            {
                string path = Settings.GetInstance()._DalvoniaPaths.HybridFiltersPath;
                if (ZlpIOHelper.FileExists(path))
                {
                    ZlpIOHelper.CopyFile(path, ZlpPathHelper.Combine(destinationDirectory, "HyFilters.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying HyFilters.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                CoreStaticMembers.ologger.LogException("File will be skipped");
            }

            // SQL SERVER AUTHENTICATION (PROTECTED)
            try
            {
                // Copied only if present, but unlike the other optional files an error here fails
                // the whole copy.
                string path = Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath;
                if (ZlpIOHelper.FileExists(path))
                {
                    ZlpIOHelper.CopyFile(path, ZlpPathHelper.Combine(destinationDirectory, "SQLServerAuthentication.xml"), true);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed copying SQLServerAuthentication.xml");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the .gsxml metadata beside the zip, then sends the zip's whole folder, so both
        /// files are uploaded together. Any exception is logged and returns false; the upload
        /// itself finishes later through the callbacks.
        /// </summary>
        private bool UploadArchive(string archivePath)
        {
            try
            {
                if (!GenerateSystemMetaData(archivePath))
                {
                    throw new Exception("Failed Generating Meta File");
                }
                // Sending Data Archive to the server
                SendArchiveToServer(ZlpPathHelper.GetDirectoryPathNameFromFilePath(archivePath));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception uploading Dalvonia system archive");
                CoreStaticMembers.ologger.LogException("Reason: ", ex);
                return false;
            }
            return true;
        }

        private void SendArchiveToServer(string archiveDirectory)
        {
            // Kept in a field so AbortArchive can stop it; the handlers subscribed below empty the
            // temp folder when the upload ends either way.
            _uploadHandler = new Upload(false, true, archiveDirectory);
            _uploadHandler.OnlineHandlerErrorEvent += OnUploadError;
            _uploadHandler.UploadFilesCompleteEvent += OnUploadComplete;
            _uploadHandler.UploadProgress += OnUploadProgress;
            _uploadHandler.SetCustomUploadDirectory(archiveDirectory);
            _uploadHandler.vSendOnlineHandlerRequest(new MachineInfo());
            
        }

        /// <summary>
        /// Emptying the temp path removes both the staged copies and the archive; a cleanup failure
        /// is ignored.
        /// </summary>
        private void OnUploadError(DalvoniaErrorCodes enumErrorCode, string sXmlResponse)
        {
            CoreStaticMembers.ologger.LogError("Error uploading backup data Archive: " + enumErrorCode.ToString());
            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception) { }

        }

        private void OnUploadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isVerify)
        {
        }

        /// <summary>
        /// Only the first code is checked; Success there records the upload time and saves the
        /// archive config, while an empty array records nothing. The temp folder is emptied in
        /// every case.
        /// </summary>
        private void OnUploadComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            if (errorCode.Length > 0 && errorCode[0] == DalvoniaErrorCodes.Success)
            {
                Settings.GetInstance().archiveConfig.lastArchiveUploadDate = DateTime.Now;
                Settings.GetInstance().SaveArchiveConfig();
            }

            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Writes an XML file at archivePath + ".gsxml" with an OnlineApi/GSXml root describing the
        /// archive for upload. As a side effect it builds the machine key from the machine info on
        /// disk and saves it to the registry. Any exception, for instance while reading the
        /// archive's file info, is logged and gives false, which makes UploadArchive skip the
        /// upload.
        /// </summary>
        public static bool GenerateSystemMetaData(string archivePath, UploadArchiveType archive = UploadArchiveType.NoType)
        {
            const string DestinationPath = "SourcePath";
            try
            {
                FileFlags fileFlags = new FileFlags();
                // Create a XML document to hold GSXML data.
                XmlDocument XmlDoc = new System.Xml.XmlDocument();
                XmlNode xmlNode = XmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlDoc.AppendChild(xmlNode);
                // createion OnlineApi node
                XmlElement OnlineApi = XmlDoc.CreateElement("OnlineApi");
                XmlDoc.AppendChild(OnlineApi);
                // createion GSXML node
                XmlElement GSXmlRootNode = XmlDoc.CreateElement("GSXml");
                OnlineApi.AppendChild(GSXmlRootNode);

                // creation source path node
                XmlElement Srcpath = null;
                Srcpath = XmlDoc.CreateElement(DestinationPath);
                string path = (archivePath);
                Srcpath.InnerText = path;
                GSXmlRootNode.AppendChild(Srcpath);

                //  creation destinationpath node
                XmlElement Destpath = XmlDoc.CreateElement("DestinationPath");
                // Slashes are normalized and colons removed from the physical path; a path
                // C:\A\b.zip becomes C/A/b.zip.
                string propertyStr = PathHelper.GetWindowsPhysicalPath(archivePath);
                Destpath.InnerText = propertyStr.Replace(@"\", "/").Replace(":", "");
                GSXmlRootNode.AppendChild(Destpath);

                // Special Mark indicating that this file is a System File
                XmlElement isSystemfile = XmlDoc.CreateElement("IsSystemFile");
                isSystemfile.InnerText = "True";
                GSXmlRootNode.AppendChild(isSystemfile);

                // thumbnail node : mark false by default
                XmlElement Isthumbnail = XmlDoc.CreateElement("IsThumbnail");
                Isthumbnail.InnerText = "False";
                GSXmlRootNode.AppendChild(Isthumbnail);

                // Size, dates and attributes below all come from the archive file as it is on disk
                // now.
                ZlpFileInfo info = new ZlpFileInfo(path);
                XmlElement property = XmlDoc.CreateElement("UploadSize");
                property.InnerText = info.Length.ToString();
                GSXmlRootNode.AppendChild(property);

                // creation File Cost node
                XmlElement isZaxBrand = XmlDoc.CreateElement("FileCost");
                isZaxBrand.InnerText = "0";
                GSXmlRootNode.AppendChild(isZaxBrand);

                // creation File UnCompressedSize node
                XmlElement unCompressedSize = XmlDoc.CreateElement("UncompressedSize");
                unCompressedSize.InnerText = "0";
                GSXmlRootNode.AppendChild(unCompressedSize);

                // diableMerge
                XmlNode PropertyVal = XmlDoc.CreateElement("DisableMerge");
                PropertyVal.InnerText = "True";
                GSXmlRootNode.AppendChild(PropertyVal);

                // File hash node: keeping empty now
                property = XmlDoc.CreateElement("FileHash");
                property.InnerText = String.Empty;
                GSXmlRootNode.AppendChild(property);

                // FileModification node
                property = XmlDoc.CreateElement("FileModificationDate");
                // Dates are written as UTC FILETIME values, the count of 100-nanosecond ticks
                // since 1601, as decimal text.
                property.InnerText = info.LastWriteTime.ToUniversalTime().ToFileTimeUtc() + "";
                GSXmlRootNode.AppendChild(property);

                // FileCreation node
                property = XmlDoc.CreateElement("FileCreationDate");
                property.InnerText = info.CreationTime.ToUniversalTime().ToFileTimeUtc() + "";
                GSXmlRootNode.AppendChild(property);

                // FileAttribute node
                property = XmlDoc.CreateElement("FileAttributes");
                // Attributes are written as their integer value; a file with only the Archive
                // attribute gives 32.
                property.InnerText = Convert.ToInt32(info.Attributes) + "";
                GSXmlRootNode.AppendChild(property);

                // CallBack Elemnt should that repeats SourcePath in "properties" node
                XmlElement CallBackNode = XmlDoc.CreateElement("CallbackPath");
                CallBackNode.InnerText = archivePath;
                GSXmlRootNode.AppendChild(CallBackNode);

                // Dalvonia Data Archive Flags
                XmlElement DalvoniaDataArchive = XmlDoc.CreateElement("IsDalvoniaDataArchive");
                DalvoniaDataArchive.InnerText = "True";
                GSXmlRootNode.AppendChild(DalvoniaDataArchive);

                XmlElement DalvoniaDataArchiveType = XmlDoc.CreateElement("DataArchiveType");
                // The enum's integer value; callers that pass nothing get NoType.
                DalvoniaDataArchiveType.InnerText = ((int)archive).ToString();
                GSXmlRootNode.AppendChild(DalvoniaDataArchiveType);
                
                // Machine Key, this is needed in order to edit the machine guid in registry
                MachineInfo machineInfo = new MachineInfo();
                machineInfo.bloadMachineInfoFromDisk();
                // An empty GUID on disk gives 0, and that 0 is still saved to the registry and
                // sent.
                ulong MachineKey = BuildMachineKey(machineInfo.MachineGUID);
                SaveMachineKeyInRegistry(MachineKey);
                XmlElement DalvoniaMachineKey = XmlDoc.CreateElement("MachineKey");
                // The unsigned key is cast to long in an unchecked context, so keys above
                // long.MaxValue are written as negative numbers; ulong.MaxValue becomes -1.
                DalvoniaMachineKey.InnerText = ((long)MachineKey).ToString();
                GSXmlRootNode.AppendChild(DalvoniaMachineKey);

                // file flags
                XmlElement DalvoniaFileFlag = XmlDoc.CreateElement("Flags");
                DalvoniaFileFlag.InnerText = fileFlags.Flags.ToString();
                GSXmlRootNode.AppendChild(DalvoniaFileFlag);

                // Saved beside the archive so both sit in the folder that SendArchiveToServer
                // uploads.
                Settings.SaveXml(XmlDoc, archivePath + ".gsxml");
                return true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + archivePath + e.Message, GenieLog.LogActionStatus.Failed, GenieLog.LogActionType.Exception);
                return false;
            }
        }
        #region Archive Creation
        /// <summary>
        /// Creates an empty ZArchive subfolder and sets destination to ZArchive\ZArchive.zip inside
        /// it before any zipping, so the out value is set even on failure. It zips the folder's
        /// files, then adds the SQL subfolder; an empty file list makes AddFilesToArchive return
        /// false and fails the backup.
        /// </summary>
        private bool CreateBackupArchive(string sourceFolder, out string destination)
        {
            // First Create "ZArchive" folder inside source folder
            string folderName = ZlpPathHelper.Combine(sourceFolder, "ZArchive");
            if(ZlpIOHelper.DirectoryExists(folderName))
            {
                PathHelper.EmptyDirectory(folderName);
            }
            ZlpIOHelper.CreateDirectory(folderName);
            // Folder created, adjust destination path
            folderName = ZlpPathHelper.Combine(folderName, "ZArchive.zip");
            destination = folderName;

            // Add all files in source folder to backup archive
            ZlpFileInfo[] files = ZlpIOHelper.GetFiles(sourceFolder, "*.*");
            List<string> filePaths = new List<string>();
            foreach (ZlpFileInfo file in files)
            {
                filePaths.Add(file.FullName);
            }
            string[] fileSource = filePaths.ToArray();
            bool bResult = AddFilesToArchive(fileSource, destination);
            // And Sub folders
            if(bResult)
            {
                // Only a subfolder named SQL is added; the ZArchive subfolder that holds the zip
                // itself is not.
                ZlpDirectoryInfo[] relatedFolders = ZlpIOHelper.GetDirectories(sourceFolder, "SQL");
                List<string> folderPaths = new List<string>();
                foreach (ZlpDirectoryInfo folder in relatedFolders)
                {
                    folderPaths.Add(folder.FullName);
                }
                string[] folderSource = folderPaths.ToArray();
                bResult = AddFoldersToArchive(folderSource, destination);
            }
            
            return bResult;
        }

        /// <summary>
        /// Lower-cases the name and returns true for seven fixed file names; for example
        /// "Config.XML" matches, "Hybrid.db" does not.
        /// </summary>
        private static bool IsCriticalFile(string fileName)
        {
            string fixedFileName = fileName.ToLower();
            switch (fixedFileName)
            {
                case "machineinfo.xml":
                case "snapshots.db":
                case "data.xml":
                case "filters.xml":
                case "config.xml":
                case "autoexclude.xml":
                case "autoexcludeex.xml":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false for an empty list or destination; otherwise it replaces any existing file
        /// and writes a new zip with ZipWriter. Each file is stored as a Deflate entry at the
        /// highest level, streamed in 1 MiB chunks. Any exception is logged and returns false.
        /// </summary>
        private bool AddFilesToArchive(string[] fileSource, string destinationFile)
        {
            if (fileSource.Length < 1 || string.IsNullOrEmpty(destinationFile)) return false;
            ZipWriter zipWriter = null;
            try
            {
                // Delete destination if exists
                if (ZlpIOHelper.FileExists(destinationFile))
                {
                    ZlpIOHelper.DeleteFile(destinationFile);
                }
                using (FileStream fileStream = (new ZlpFileInfo(destinationFile)).OpenCreate())
                {
                    // create a new ZipFile instance
                    zipWriter = new ZipWriter(fileStream);
                    try
                    {
                        foreach (string entry in fileSource)
                        {

                            using (FileStream sourceFIleStream = (new ZlpFileInfo(entry)).OpenRead())
                            {
                                // set up some member fields of the entry
                                ZipItemLocalHeader entryLocalHeader = new ZipItemLocalHeader();
                                entryLocalHeader.CompressionLevel = CompressionLevel.Highest;
                                entryLocalHeader.CompressionMethod = CompressionMethod.Deflated;
                                // The leading backslash plus the bare file name puts each entry at
                                // the archive root, which is what ExtractBackupArchive expects
                                // when it validates plain names.
                                entryLocalHeader.FileName = "\\" + (new ZlpFileInfo(entry)).Name;

                                // write the local header for this entry
                                zipWriter.WriteItemLocalHeader(entryLocalHeader);

                                // write all the file content (stream)
                                int countBytesRead = 0;
                                byte[] buffer = new byte[BUFFER_SIZE];
                                // Read returns 0 only at end of stream, so each source file is
                                // copied completely.
                                while ((countBytesRead = sourceFIleStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    zipWriter.WriteItemData(buffer, 0, countBytesRead);
                                }

                                // close the source stream
                                if (sourceFIleStream != null)
                                {
                                    sourceFIleStream.Close();
                                }
                            }
                        }

                        // finalize the archive
                        if (zipWriter != null)
                        {
                            zipWriter.CloseZipFile();
                        }
                    }
                    catch (Exception)
                    {
                        // The writer is closed before rethrowing so the outer catch can log the
                        // failure and return false.
                        if (zipWriter != null)
                        {
                            zipWriter.CloseZipFile();
                        }
                        throw;
                    }
                    // close the destination stream
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed adding entry to backup archive: " + fileSource);
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// An empty list returns true, so a backup without SQL job settings still succeeds.
        /// Otherwise it opens the zip written by AddFilesToArchive and copies each folder that has
        /// files into it, overwriting existing entries.
        /// </summary>
        private bool AddFoldersToArchive(string[] folders, string destinationFile)
        {
            if (folders.Length < 1) return true;
            try
            {
                ZipArchive zipFile = new ZipArchive(new DiskFile(destinationFile));
                try
                {
                    foreach (string folder in folders)
                    {
                        // Do not create empty folders
                        if (ZlpIOHelper.GetFiles(folder, "*.*").Length > 0)
                        {
                            new DiskFolder(folder).CopyTo(zipFile, true);
                        }
                    }
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogException("Failed adding SQL job info to zip archive");
                    // Rethrown so the outer catch logs the reason and returns false.
                    throw;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed adding directories to backup archive");
                CoreStaticMembers.ologger.LogException("Reason: ", e);
                return false;
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Sends a HEAD request to BackupDataURL and returns its Content-Length. Only lengths from
        /// 1 to int.MaxValue are returned; a missing header, a larger value or any request error
        /// gives 0.
        /// </summary>
        private ulong GetArchiveSize()
        {
            try
            {
                System.Net.WebRequest webreq = System.Net.WebRequest.Create(BackupDataURL);
                webreq.Method = "HEAD";
                using (System.Net.WebResponse webres = webreq.GetResponse())
                {
                    int ContentLength;
                    if (int.TryParse(webres.Headers.Get("Content-Length"), out ContentLength) && ContentLength > 0)
                        return (ulong)ContentLength;
                    webres.Close();
                }
            }
            catch (Exception) { } // HEAD may not be supported, size stays unknown
            return 0;
        }

        // Archive integrity levels

        [Flags]
        private enum ArchiveIntegrity
        {
            /// <summary>
            /// Bit flags combined with OR during extraction; a complete archive reaches 7, all
            /// three bits.
            /// </summary>
            None = 0,
            ConfigExist = 0x0001,
            SnapshotsExist = 0x0002,
            MacInfExist = 0x0004,
        }
    }
}
