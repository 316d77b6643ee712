/*
 * Restores files by draining two queues of a RestoreWorkers object on two background threads that
 * the constructor starts. The copy thread takes each copy item, settles its destination and hash
 * id, and passes a CopyFileInfo to CopyFile. CopyFile stream-copies a plain file, extracts the
 * first zip entry, or, for ranged files, has CopyChunk write each chunk at its offset into a
 * pre-sized temp file until the filled bytes reach the compressed size. The delta thread rebuilds
 * files from a source and a patch with an rsync or xdelta patcher. Both threads report through the
 * events and busy flags, and stop once the worker aborts.
 */
using System;
using System.Threading;
using Xceed.Zip.ReaderWriter;
using System.Globalization;
using System.IO;
using System.Text;
using LanreNor;
using ZetaLongPaths;

namespace Dalvonia
{
    /// <summary>
    /// Holds no queue of its own. Every item, the encryption password, the options and the abort
    /// state come from the RestoreWorkers instance given to the constructor. Results go back out
    /// through the four events and through AddOrUpdateItemInRestoreList on that same worker.
    /// </summary>
    internal class RestoreCopyManager
    {
        #region Data Members

        // A delegate type for Copy Progress
        public delegate void CopyProgressDelegate(UInt64 fileId, UInt64 totalSize, UInt64 TransferredSize);

        // A delegate type for Copy complete
        public delegate void CopyCompleteDelegate(UInt64 fileId, Boolean bSuccess, RestoreErrors err);

        // A delegate type for Copy blob complete
        public delegate void CopyChunkCompleteDelegate(UInt64 offsetID, Boolean bSuccess, RestoreErrors err);

        // A delegate type for xdelta complete
        public delegate void XDeltaCompleteDelegate(UInt64 SourcefileId, Boolean bSuccess, RestoreErrors error);

        /// <summary>
        /// Per-copy parameter bag built by CopyFeederThread and passed by ref into CopyFile and
        /// CopyChunk. CopyChunk adds each chunk's length to FillSize, and CopyFile may replace
        /// FileSource, so the feeder reads both back afterwards. The range fields, OffsetID and
        /// FillSize only matter when IsRangedFile is set; the feeder leaves them at 0 otherwise.
        /// </summary>
        public class CopyFileInfo
        {
            //member variables
            private String _FileSource;
            private String _FileDestination;
            private String _EncryptionPassword;
            private UInt64 _FileId;
            private UInt64 _offsetId;
            private UInt64 _TotalSize;
            /// <summary>
            /// Byte offset in the cache temp file where a chunk is written. The matching end value
            /// is only ever written to the log.
            /// </summary>
            private UInt64 _StartRange;
            private UInt64 _EndRange;
            /// <summary>
            /// Size of the stored, compressed form. For ranged files it is also the target FillSize
            /// must reach before the assembled temp file counts as complete.
            /// </summary>
            private UInt64 _CompSize;
            /// <summary>
            /// Running count of chunk bytes already written into the cache temp file of a ranged
            /// restore. For example, after chunks of 2,000,000 and 1,500,000 bytes it holds
            /// 3,500,000.
            /// </summary>
            private UInt64 _FillSize;
            private Boolean _IsCompressed;
            private Boolean _isEncrypted;
            private Boolean _isRangedFile;
            private int _FileAttributes;
            private DateTime _ModificationDate;

            public CopyFileInfo()
            {
                FileSource = String.Empty;
                FileDestination = String.Empty;
                EncryptionPassword = String.Empty;
                IsCompressed = false;
                IsEncrypted = false;
                IsRangedFile = false;
                FileAttributes = 0;
                // Placeholder timestamp. The feeder overwrites it with the item's ModDate before
                // CopyFile runs, and only the feeder's final step applies it to the restored file.
                ModificationDate = DateTime.Now;
                FileId = 0;
                TotalSize = 0;
                StartRange = 0;
                EndRange = 0;
                CompressedSize = 0;
                _offsetId = 0;
                _FillSize = 0;
            }

            public String FileSource
            {
                get { return _FileSource; }
                set { _FileSource = value; }
            }

            public String FileDestination
            {
                get { return _FileDestination; }
                set { _FileDestination = value; }
            }

            public String EncryptionPassword
            {
                get { return _EncryptionPassword; }
                set { _EncryptionPassword = value; }
            }

            public Boolean IsCompressed
            {
                get { return _IsCompressed; }
                set { _IsCompressed = value; }
            }

            public Boolean IsEncrypted
            {
                get { return _isEncrypted; }
                set { _isEncrypted = value; }
            }

            public int FileAttributes
            {
                get { return _FileAttributes; }
                set { _FileAttributes = value; }
            }

            public DateTime ModificationDate
            {
                get { return _ModificationDate; }
                set { _ModificationDate = value; }
            }

            public UInt64 FileId
            {
                get { return _FileId; }
                set { _FileId = value; }
            }

            /// <summary>
            /// Chunk identifier that is passed back unchanged as the first argument of
            /// eventCopyChunkComplete after each chunk attempt.
            /// </summary>
            public UInt64 OffsetID
            {
                get { return _offsetId; }
                set { _offsetId = value; }
            }

            public UInt64 TotalSize
            {
                get { return _TotalSize; }
                set { _TotalSize = value; }
            }

            public UInt64 CompressedSize
            {
                get { return _CompSize; }
                set { _CompSize = value; }
            }

            public UInt64 StartRange
            {
                get { return _StartRange; }
                set { _StartRange = value; }
            }

            public UInt64 EndRange
            {
                get { return _EndRange; }
                set { _EndRange = value; }
            }

            public UInt64 FillSize
            {
                get { return _FillSize; }
                set { _FillSize = value; }
            }

            /// <summary>
            /// Selects the chunked path in CopyFile. When set, CopyFile first runs CopyChunk and
            /// only goes on to extract or copy once the chunks have filled CompressedSize bytes.
            /// </summary>
            public Boolean IsRangedFile
            {
                get { return _isRangedFile; }
                set { _isRangedFile = value; }
            }
        }

        // the copy progress event
        public event CopyProgressDelegate eventCopyProgress = null;

        // the copy complete event
        public event CopyCompleteDelegate eventCopyComplete = null;

        // the copy blob complete event
        public event CopyChunkCompleteDelegate eventCopyChunkComplete = null;

        // the xdelta complete event
        public event XDeltaCompleteDelegate eventXDeltaComplete = null;

        /// <summary>
        /// Suffix appended to two files: the cache temp file that collects chunks, named by file
        /// id, and the reserved file beside the final destination. CopyChunk, CopyFile and the
        /// feeder's cleanup each rebuild these names on their own, so all of them must use this
        /// same suffix.
        /// </summary>
        private const string _sTempExtension = ".zlztmp";

        /// <summary>
        /// Serializes directory creation in InsureDirectoryExistence. It is assigned in the
        /// constructor before either thread starts.
        /// </summary>
        private Object _FolderCreationLock;
        private RestoreWorkers _restoreWorker;
        /// <summary>
        /// Block size for every stream copy, 1,048,576 bytes. Each loop iteration reads at most
        /// this much and raises one progress event.
        /// </summary>
        private int _nCopyBufferSize = 1024 * 1024;
        /// <summary>
        /// Started in the constructor. It ends either when WaitForCopyToFinish aborts it or when
        /// its loop exits after the worker reports an abort.
        /// </summary>
        private Thread _threadCopyFeeder;
        private Thread _threadDeltaFeeder;
        /// <summary>
        /// Busy flags written by the feeder threads and read by IsProcessingFile. Each is set
        /// before an item is taken and cleared only when its queue is seen empty or its thread
        /// leaves the loop.
        /// </summary>
        private Boolean _bIsCopyProcessingFile;
        private Boolean _bIsXDeltaProcessingFile;
        #endregion Data Members

        #region Public Methods

        /// <summary>
        /// Creates the parent directory of FilePath if it is missing. Failures are logged and
        /// swallowed, so a directory that could not be created only shows up later, when CopyFile
        /// opens the destination stream and that throws.
        /// </summary>
        private void InsureDirectoryExistence(String FilePath)
        {
            lock (_FolderCreationLock)
            {
                var dirPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(FilePath);

                try
                {
                    if (!ZlpIOHelper.DirectoryExists(dirPath) && dirPath != null)
                    {
                        ZlpIOHelper.CreateDirectory(dirPath);
                    }
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to Create Folder: " + dirPath, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                }
            }
        }

        /// <summary>
        /// A null worker is rejected with a logged exception, because both threads call into the
        /// worker from their very first iteration. The lock is assigned before the threads start,
        /// since the copy thread reaches InsureDirectoryExistence through CopyFile.
        /// </summary>
        public RestoreCopyManager(RestoreWorkers worker)
        {
            if (worker == null)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Invalid restore worker object set in copy manager");
                throw new Exception("Invalid restore worker set");
            }

            _restoreWorker = worker;
            _FolderCreationLock = new Object();

            // Both threads start here, so queue processing begins as soon as the object exists.
            // Event handlers should be attached before items are queued, because the threads raise
            // the events as soon as they process a queued item.
            _threadCopyFeeder = new Thread(new ThreadStart(CopyFeederThread));
            _threadCopyFeeder.Start();

            _threadDeltaFeeder = new Thread(new ThreadStart(DeltaFeederThread));
            _threadDeltaFeeder.Start();
        }

        /// <summary>
        /// Leaves the worker, the folder lock and both threads unset. Only WaitForCopyToFinish,
        /// which checks the threads for null, and IsProcessingFile, which only reads the default
        /// false flags, handle that state.
        /// </summary>
        public RestoreCopyManager()
        {
        }

        /// <summary>
        /// Stops the threads rather than draining the queues. Each live feeder thread is aborted,
        /// which interrupts any copy in progress, then joined, so the call returns only after both
        /// threads have ended. Items still queued in the worker stay there.
        /// </summary>
        public void WaitForCopyToFinish()
        {
            if (_threadCopyFeeder != null && _threadCopyFeeder.IsAlive)
            {
                _threadCopyFeeder.Abort();
                _threadCopyFeeder.Join();
            }

            if (_threadDeltaFeeder != null && _threadDeltaFeeder.IsAlive)
            {
                _threadDeltaFeeder.Abort();
                _threadDeltaFeeder.Join();
            }
        }

        /// <summary>
        /// True while either feeder has taken an item and has not yet found its queue empty again.
        /// Between two back-to-back items it therefore stays true.
        /// </summary>
        public Boolean IsProcessingFile
        {
            get { return _bIsCopyProcessingFile || _bIsXDeltaProcessingFile; }
        }

        #region RestoreInternalThreadMethods

        /// <summary>
        /// Copy thread loop. When the queue is empty it polls every 100 ms; otherwise it takes one
        /// item, decides the destination and file id, runs CopyFile and, for non-block files,
        /// applies the timestamp and attributes. A ranged chunk that does not yet complete its file
        /// ends the iteration without eventCopyComplete. Other outcomes report through
        /// eventCopyComplete, either at the end or just before a deliberate throw.
        /// </summary>
        private void CopyFeederThread()
        {
            // Sets the invariant culture on this thread, so numbers formatted into log lines and
            // into id-based cache file names do not depend on regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            do
            {
                // When the queue is empty, the busy flag is cleared and the thread sleeps 100 ms,
                // leaving only if the worker has aborted. An abort is therefore noticed within
                // about 100 ms while idle.
                if (_restoreWorker.GetCopyQueueCount() == 0)
                {
                    _bIsCopyProcessingFile = false;
                    Thread.Sleep(100);

                    if (_restoreWorker.IsWorkerAborted())
                    {
                        break;
                    }

                    continue;
                }

                // Checked again when items remain, so an abort stops the thread even with work
                // still queued; those items are left unprocessed.
                if (_restoreWorker.IsWorkerAborted())
                {
                    break;
                }

                _bIsCopyProcessingFile = true;
                // Removes the next entry from the worker's copy queue. Ranged entries also carry
                // their chunk location, range bounds and offset id next to the file record.
                RestoreWorkers.CopyItem copyItem = _restoreWorker.GetRestoreItemFromCopyQueue();

                if (copyItem.RestoreItem == null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("File info is corrupted...");
                }
                RestoreFileInfoItem item = copyItem.RestoreItem;

                Boolean bSuccess = false;
                RestoreErrors error = RestoreErrors.FileCopyError;
                // Default destination. The branches below may replace it with the delta repository
                // path or a renamed long-path destination, and the finally block deletes whatever
                // this holds if the copy fails.
                String copyDestination = item.RestoreLocation;

                try
                {
                    // The file id is a hash of the source path. Block files that are not block
                    // sources hash that id's decimal string a second time, which gives them an id
                    // distinct from the source of the same path. Both kinds are copied into
                    // TempDeltaRepository instead of RestoreLocation, where the delta thread later
                    // reads them.
                    UInt64 fileID = Platform.ComputeHash(item.FilePath);
                    if (item.IsBlockFile || item.IsBlockSource)
                    {
                        if (!item.IsBlockSource)
                        {
                            fileID = Platform.ComputeHash(fileID.ToString());
                        }
                        copyDestination = item.TempDeltaRepository;
                    }
                    else if(item.UseLongPathAsDest)
                    {
                        // If the destination already exists, candidate names are built from the
                        // directory, the name part, "(n)" and the extension, with n counting up
                        // from 0 until a free name turns up. For example, if (0) is taken, (1) is
                        // chosen. Every candidate is derived from the original RestoreLocation,
                        // not from the previous candidate.
                        int counter = 0;
                        Boolean changed = false;
                        String tempDestination = item.RestoreLocation;
                        while (ZlpIOHelper.FileExists(tempDestination))
                        {
                            String filename = ZlpPathHelper.GetFileNameFromFilePath(item.RestoreLocation);
                            String ext = ZlpPathHelper.GetExtension(item.RestoreLocation);
                            String dirPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(item.RestoreLocation);
                            tempDestination = PathHelper.AddBS(dirPath) + filename + "(" + counter + ")" + ext;
                            // A candidate of MAX_PATH length or more ends the item. Completion is
                            // reported as GenericCopyError here because the throw skips the normal
                            // completion event. copyDestination is emptied so the failure cleanup
                            // in finally does not aim at the existing file.
                            if (tempDestination.Length >= CommonTypes.CoreStaticMembers.MAX_PATH)
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + tempDestination, GenieLog.LogActionStatus.error, GenieLog.LogActionType.dbQuery);
                                eventCopyComplete(fileID, false, RestoreErrors.GenericCopyError);
                                copyDestination = String.Empty;
                                throw new PathTooLongException(tempDestination);
                            }
                            else
                            {
                                counter++;
                                changed = true;
                            }
                        }
                        // A destination is written back only when it was renamed. The item is then
                        // updated in the worker's restore list under its path-hash id, so later
                        // steps see the new location.
                        if (changed && !String.IsNullOrEmpty(tempDestination))
                        {
                            item.RestoreLocation = tempDestination;
                            copyDestination = tempDestination;
                            fileID = Platform.ComputeHash(item.FilePath);
                            _restoreWorker.AddOrUpdateItemInRestoreList(fileID, item, true);
                        }
                    }

                    // Ranged items read from their chunk file and others from the cached download.
                    // The range fields stay 0 for non-ranged items, which keeps CopyFile off the
                    // chunk path.
                    CopyFileInfo fileInfo = new CopyFileInfo
                    {
                        FileSource = copyItem.IsRanged ? copyItem.ChunkLocation : item.TempCacheLocation,
                        FileDestination = copyDestination,                     
                        IsCompressed = item.IsFileCompressed,
                        IsEncrypted = item.IsFileEncrypted,
                        TotalSize = item.FileSizeFlat,
                        CompressedSize = item.FileSizeCompressed,
                        FileId = fileID,
                        StartRange = copyItem.IsRanged?copyItem.RangeStart : 0,
                        EndRange = copyItem.IsRanged ? copyItem.RangeEnd : 0,
                        IsRangedFile = copyItem.IsRanged,
                        OffsetID = copyItem.IsRanged ? copyItem.RangeOffsetId : 0,
                        FillSize = copyItem.IsRanged ? item.FillSize : 0
                    };

                    // The size check only applies to whole downloads, since a chunk is just a
                    // fragment of the file.
                    if (!copyItem.IsRanged)
                    {
                        ZlpFileInfo local = new ZlpFileInfo(fileInfo.FileSource);

                        // An uncompressed download must match one of the two recorded sizes. For
                        // example, with a flat size of 4096 and a compressed size of 4200, a 4096-
                        // or 4200-byte file passes and a 4100-byte file fails. A mismatch reports
                        // FileCorrupted before throwing, because the throw skips the completion
                        // event at the end.
                        if (item.IsFileCompressed == false &&
                            (long)item.FileSizeFlat != local.Length &&
                            (long)item.FileSizeCompressed != local.Length)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogError("Expected File Size (Flat): " + item.FileSizeFlat);
                            CommonTypes.CoreStaticMembers.ologger.LogError("Expected File Size (Compressed): " + item.FileSizeCompressed);
                            CommonTypes.CoreStaticMembers.ologger.LogError("Downloaded File Size: " + local.Length);
                            eventCopyComplete(fileInfo.FileId, false, RestoreErrors.FileCorrupted);
                            throw new Exception("Downloaded file differs in size from original");
                        }
                    }

                    // The password is fetched from the worker only for encrypted items, and
                    // CopyFile also passes it to the zip reader only when IsEncrypted is set.
                    if (fileInfo.IsEncrypted == true)
                    {
                        fileInfo.EncryptionPassword = _restoreWorker.EncryptionPassword;
                    }

                    fileInfo.FileAttributes = item.FileAttributes;
                    fileInfo.ModificationDate = item.ModDate;

                    CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("File will be copied from: {0} to {1}", fileInfo.FileSource, fileInfo.FileDestination));
                    // CopyFile catches its own exceptions and reports the outcome through its
                    // return value and error. For ranged items it may also have advanced FillSize
                    // and replaced FileSource in fileInfo.
                    bSuccess = CopyFile(ref fileInfo, ref error);

                    // A failed ranged copy discards the chunk, the id-named temp file in the cache
                    // folder and the reserved temp file beside the destination, then reports
                    // ServerRereadError. The continue still runs the finally block below, which
                    // also removes copyDestination if it exists, since bSuccess is false.
                    if (!bSuccess && item.IsRangedFile)
                    {
                        try
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogError("Failed to copy ranged file or one of its chunks: " + item.FilePath);

                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyItem.ChunkLocation);
                            ZlpIOHelper.DeleteFile(copyItem.ChunkLocation);
                            String tempDir= ZlpPathHelper.GetDirectoryPathNameFromFilePath(copyItem.ChunkLocation);

                            if(!String.IsNullOrEmpty(tempDir))
                            {
                                // Rebuilds the cache temp name CopyChunk uses: the chunk's
                                // directory, plus the file id, plus the temp extension.
                                tempDir =ZlpPathHelper.Combine( tempDir, fileID.ToString());
                                tempDir += _sTempExtension;

                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + tempDir);
                                ZlpIOHelper.DeleteFile(tempDir);
                            }

                            if (!String.IsNullOrEmpty(fileInfo.FileDestination))
                            {
                                String destination = fileInfo.FileDestination + _sTempExtension;
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in destination: " + destination);
                                ZlpIOHelper.DeleteFile(destination);
                            }

                            eventCopyComplete(fileID, false, RestoreErrors.ServerRereadError);
                            continue;
                        }
                        catch (Exception ex)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogException("Failed delete Chunk or filldestination");
                            CommonTypes.CoreStaticMembers.ologger.LogException("Chunk location: " + copyItem.ChunkLocation);
                            CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ",ex);
                        }
                    }

                    // After each successful chunk, the new fill count is stored in the item,
                    // written to the worker's restore list, and a commit of pending transactions
                    // is forced at once. A later run therefore sees how many bytes of this file
                    // are already filled.
                    if (bSuccess && item.IsRangedFile)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Copy Range Success");
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Old Filled Size= " + item.FillSize);
                        item.FillSize = fileInfo.FillSize;
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("New Filled Size= " + item.FillSize);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Ranged File: {0}, FillSize: {1} bytes",item.FilePath,item.FillSize));
                        _restoreWorker.AddOrUpdateItemInRestoreList(fileID, item, true);
                        _restoreWorker.ForceCommitAllPendingTransactions(true);

                        // If the file is still incomplete, only the consumed chunk is removed and
                        // the iteration ends without eventCopyComplete; eventCopyChunkComplete was
                        // already raised inside CopyFile. bSuccess is true here, so finally
                        // deletes nothing.
                        if (!IsRangeFileCompleted(fileInfo))
                        {
                            try
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Range File: {0} did not complete restore, waiting for more chunks from server",item.FilePath));
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyItem.ChunkLocation);
                                ZlpIOHelper.DeleteFile(copyItem.ChunkLocation);
                            }
                            catch (Exception ex)
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + copyItem.ChunkLocation, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                            }
                            continue;
                        }

                        // If the file is complete, CopyFile has already moved the assembled result
                        // into place, so the last chunk and the cache temp file are removed.
                        // Failures here are only logged and leave bSuccess unchanged.
                        try
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("All Chunks for file: " + item.FilePath + " were downloaded, time to restore it to its final destination");
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyItem.ChunkLocation);
                            ZlpIOHelper.DeleteFile(copyItem.ChunkLocation);
                            String tempDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(copyItem.ChunkLocation);
                            if (!String.IsNullOrEmpty(tempDir))
                            {
                                tempDir = ZlpPathHelper.Combine(tempDir, fileID.ToString());
                                tempDir += _sTempExtension;

                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + tempDir);
                                ZlpIOHelper.DeleteFile(tempDir);
                            }
                        }
                        catch (Exception ex)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                        }
                    }

                    // The timestamp and attributes are applied only to files restored to their
                    // final location. Block files go to the delta repository, and the delta thread
                    // applies the values to the patched result instead.
                    if (bSuccess && !item.IsBlockFile && !item.IsBlockSource)
                    {
                        // code for chnging the file attributes
                        int count = 0;
                        Boolean success = false;
                        // Up to five attempts, with a one-second pause between failures and none
                        // after the fifth. If all five fail, the problem is only logged and the
                        // copy still counts as successful. ModDate is converted to local time
                        // before it is set.
                        do
                        {
                            try
                            {
                                ZlpIOHelper.SetFileLastWriteTime(fileInfo.FileDestination, fileInfo.ModificationDate.ToLocalTime());
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                count++;

                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to Set file modification date: " + fileInfo.FileDestination, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);

                                if (count < 5)
                                {
                                    Thread.Sleep(1000);
                                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Retrying setting file modification date: " + count);
                                }
                            }
                        }
                        while (count < 5 && !success);

                        // The same five-attempt pattern is used for attributes. The stored integer
                        // is cast directly to the library's FileAttributes flags.
                        count = 0;
                        success = false;
                        do
                        {
                            try
                            {
                                ZlpIOHelper.SetFileAttributes(fileInfo.FileDestination, (ZetaLongPaths.Native.FileAttributes)fileInfo.FileAttributes);
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                count++;

                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to Set file attributes: " +
                                        fileInfo.FileDestination, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);

                                if (count < 5)
                                {
                                    Thread.Sleep(1000);
                                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Retrying setting file attributes: " + count);
                                }
                            }
                        }
                        while (count < 5 && !success);
                    }

                    try
                    {
                        // Runs whether or not the copy succeeded. For a completed ranged file,
                        // CopyFile switched FileSource to the assembled cache temp file, which the
                        // block above already tried to delete.
                        if (item.DeleteAfterCopy == true)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + fileInfo.FileSource);
                            ZlpIOHelper.DeleteFile(fileInfo.FileSource);
                        }
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + fileInfo.FileSource, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                    }

                    // this is the section to notify the core about file
                    // copy completion
                    eventCopyComplete(fileInfo.FileId, bSuccess, error);

                }
                catch (Exception ex)
                {
                    // This handler only logs. Of the failures that reach it, only the deliberate
                    // throws above have raised a completion event first.
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while copying file: " + (item != null ? copyDestination : String.Empty), GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                }
                finally
                {
                    // Delete the partially restored file if the copy failed
                    if (!String.IsNullOrEmpty(item.FilePath) && !bSuccess)
                    {
                        // Runs on every exit from the try, including the continue statements. On
                        // failure it removes whatever copyDestination names, which for block items
                        // is the copy in the delta repository.
                        if (ZlpIOHelper.FileExists(copyDestination))
                        {
                            try
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyDestination);
                                ZlpIOHelper.DeleteFile(copyDestination);
                            }
                            catch (Exception ex)
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + copyDestination, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                            }
                        }
                    }
                }
            }
            while (!_restoreWorker.IsWorkerAborted() || (_restoreWorker.GetCopyQueueCount() > 0 && !_restoreWorker.IsWorkerAborted()));
            // Reached only after the worker reports an abort, either through a break or through
            // the loop condition. Clearing the flag stops IsProcessingFile from counting this
            // thread.
            _bIsCopyProcessingFile = false;

        }

        /// <summary>
        /// Delta thread loop with the same polling and abort rules as the copy thread. Each item
        /// pairs a block source record with the block record of the real file. The source and patch
        /// are merged into the source record's restore location, using the rsync patcher when the
        /// RSyncDelta flag is set and xdelta otherwise. On success the block record's date and
        /// attributes are applied; the two inputs are then deleted, and eventXDeltaComplete reports
        /// under the source path's hash.
        /// </summary>
        private void DeltaFeederThread()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            do
            {
                if (_restoreWorker.GetDeltaQueueCount() == 0)
                {
                    _bIsXDeltaProcessingFile = false;
                    Thread.Sleep(100);

                    if (_restoreWorker.IsWorkerAborted())
                    {
                        break;
                    }

                    continue;
                }

                if (_restoreWorker.IsWorkerAborted())
                {
                    break;
                }

                _bIsXDeltaProcessingFile = true;
                RestoreWorkers.DeltaItem deltaItem = _restoreWorker.GetDeltaItemFromDeltaQueue();

                // item describes the base file and where the result goes. realfileItem supplies
                // the patch file plus the timestamp and attributes for the result.
                RestoreFileInfoItem item = deltaItem.BlockSourceItem;
                RestoreFileInfoItem realfileItem = deltaItem.BLockItem;

                String OriginalDestination = item.RestoreLocation;
                String sSourceFile = item.TempDeltaRepository;
                String sPatchFile = realfileItem.TempDeltaRepository;
                UInt64 SourcefileId = Platform.ComputeHash(item.FilePath);
                // Without a recorded repository path, the inputs are looked up in a DeltaCache
                // folder under the download cache. The source is found under its id, and the patch
                // under ComputeHashEx of that id's decimal string.
                if (String.IsNullOrEmpty(sSourceFile))
                {
                    String cachePath = _restoreWorker.Options.sDownloadCacheFolder;

                    cachePath = PathHelper.AddBS(cachePath);
                    cachePath = cachePath + "DeltaCache";
                    cachePath = PathHelper.AddBS(cachePath);

                    sSourceFile = cachePath + SourcefileId.ToString();
                }

                if (String.IsNullOrEmpty(sPatchFile))
                {
                    String cachePath = _restoreWorker.Options.sDownloadCacheFolder;

                    cachePath = PathHelper.AddBS(cachePath);
                    cachePath = cachePath + "DeltaCache";
                    cachePath = PathHelper.AddBS(cachePath);

                    sPatchFile = cachePath + Platform.ComputeHashEx(SourcefileId.ToString());
                }

                Boolean bSuccess = false;
                RestoreErrors error = RestoreErrors.NoError;

                try
                {
                    // Same collision renaming as in the copy thread, based on OriginalDestination.
                    // A name that is too long reports GenericCopyError, empties
                    // OriginalDestination so the finally block leaves the existing file alone, and
                    // throws.
                    if (item.UseLongPathAsDest)
                    {
                        int counter = 0;
                        Boolean changed = false;
                        String tempDestination = OriginalDestination;
                        while (ZlpIOHelper.FileExists(tempDestination))
                        {
                            String filename = ZlpPathHelper.GetFileNameFromFilePath(OriginalDestination);
                            String ext = ZlpPathHelper.GetExtension(OriginalDestination);
                            String dirPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(OriginalDestination);
                            tempDestination = PathHelper.AddBS(dirPath) + filename + "(" + counter + ")" + ext;
                            if (tempDestination.Length >= CommonTypes.CoreStaticMembers.MAX_PATH)
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + tempDestination, GenieLog.LogActionStatus.error, GenieLog.LogActionType.dbQuery);
                                eventXDeltaComplete(SourcefileId, false, RestoreErrors.GenericCopyError);
                                OriginalDestination = String.Empty;
                                throw new PathTooLongException(tempDestination);
                            }
                            else
                            {
                                counter++;
                                changed = true;
                            }
                        }
                        if (changed && !String.IsNullOrEmpty(tempDestination))
                        {
                            item.RestoreLocation = tempDestination;
                            OriginalDestination = tempDestination;
                            UInt64 fileID = Platform.ComputeHash(item.FilePath);
                            _restoreWorker.AddOrUpdateItemInRestoreList(fileID, item, true);
                        }
                    }

                    // The patchers write straight to OriginalDestination, so its directory must
                    // exist first. Unlike InsureDirectoryExistence, a failure here throws into the
                    // catch below.
                    String destDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(OriginalDestination);
                    if (!ZlpIOHelper.DirectoryExists(destDir))
                    {
                        ZlpIOHelper.CreateDirectory(destDir);
                    }
                    bSuccess = false;
                    // Both patchers receive the worker's abort handle, so an abort can end a long
                    // merge. Success requires the chosen patcher's own success code.
                    if ((item.Flags & BackupManager.FileFlags.FlagsNumbers.RSyncDelta) == BackupManager.FileFlags.FlagsNumbers.RSyncDelta)
                    {
                        DeltaManagers.RSyncManager rsyncManager = new DeltaManagers.RSyncManager();
                        bSuccess = (rsyncManager.PatchRSync(sSourceFile, sPatchFile, OriginalDestination, _restoreWorker.GetAbortHandle()) == DeltaManagers.RSyncManager.ErrorCodes.Success);
                    }
                    else
                    {
                        xDeltaManager.xdeltaManager manager = new xDeltaManager.xdeltaManager();
                        bSuccess = (manager.MergeDeltaFiles(sSourceFile, sPatchFile, OriginalDestination, _restoreWorker.GetAbortHandle()) ==
                            xDeltaManager.xdeltaManager.ErrorCodes.ErrSuccess);
                    }

                    // A success code alone is not enough; the output file must also exist,
                    // otherwise the item fails with DeltaError.
                    if (bSuccess && ZlpIOHelper.FileExists(OriginalDestination))
                    {
                        bSuccess = true;

                        // code for chnging the file attributes
                        Boolean success = false;
                        int count = 0;
                        // Timestamp retries work as in the copy thread: five attempts, one-second
                        // pauses, and a final failure is only logged.
                        do
                        {
                            try
                            {
                                ZlpIOHelper.SetFileLastWriteTime(OriginalDestination, realfileItem.ModDate.ToLocalTime());
                                success = true; // getting here means success
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                count++;

                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to Set file modification date: " + OriginalDestination
                                              , GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);

                                if (count < 5)
                                {
                                    Thread.Sleep(1000);
                                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Retrying setting file modification date " + count);
                                }
                            }
                        }
                        while (count < 5 && !success);

                        success = false;
                        count = 0;
                        // Attribute retries stop after the fifth failure through the break inside
                        // the loop, because the loop condition itself only checks success.
                        do
                        {
                            try
                            {
                                ZlpIOHelper.SetFileAttributes(OriginalDestination, (ZetaLongPaths.Native.FileAttributes)realfileItem.FileAttributes);
                                // getting here means success
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                count++;
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to Set file attributes: " +
                                    OriginalDestination, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                                if (count < 5)
                                {
                                    Thread.Sleep(1000);
                                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Retrying setting file attributes: " + count);
                                }
                            }
                            if (count >= 5)
                            {
                                break;
                            }
                        } while (!success);
                    }
                    else
                    {
                        bSuccess = false;
                        error = RestoreErrors.DeltaError;
                    }

                    // Both inputs are deleted after any patch attempt that returns, successful or
                    // not, so they are gone even when the delta failed. An exception thrown
                    // earlier skips this step.
                    try
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + sSourceFile);
                        ZlpIOHelper.DeleteFile(sSourceFile);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + sPatchFile);
                        ZlpIOHelper.DeleteFile(sPatchFile);
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Failed to delete file in cache: {0} OR {1}", sSourceFile ?? "", sPatchFile ?? ""), GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                    }

                    // this is the section to notify the core about file
                    // copy completion
                    eventXDeltaComplete(SourcefileId, bSuccess, error);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and reported through eventXDeltaComplete as
                    // DeltaError, passing the current bSuccess.
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while copying file: " + (item != null ? item.RestoreLocation : String.Empty), GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                    eventXDeltaComplete(SourcefileId, bSuccess, RestoreErrors.DeltaError); // because the item has an error
                }
                finally
                {
                    //Delete the cache file if restore failed
                    if ((deltaItem != null) && (!bSuccess) && (ZlpIOHelper.FileExists(OriginalDestination)))
                    {
                        try
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + OriginalDestination);
                            ZlpIOHelper.DeleteFile(OriginalDestination);
                        }
                        catch (Exception ex)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + OriginalDestination, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                        }
                    }


                }
            }
            while (!_restoreWorker.IsWorkerAborted() || (_restoreWorker.GetDeltaQueueCount() > 0 && !_restoreWorker.IsWorkerAborted()));
            // Cleared once the thread leaves the loop after an abort.
            _bIsXDeltaProcessingFile = false;
        }

        /// <summary>
        /// Writes one chunk into the cache temp file of a ranged restore; the temp file sits beside
        /// the chunk and is named by file id. On the first chunk, with FillSize 0, the temp file is
        /// sized to CompressedSize and a file of TotalSize is reserved at the destination plus the
        /// temp extension. The chunk is written at StartRange and FillSize grows by its length. Up
        /// to five attempts with 500 ms pauses, stopping early on abort.
        /// </summary>
        private Boolean CopyChunk(ref CopyFileInfo fileInfo, ref Boolean bCopyToFinalDestination, ref String FinalSource)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Copy Range File:: ENTER ::");
            FileStream fsOriginal = null;
            FileStream fsDestination = null;
            Boolean success = false;
            int numRetry = 0;
            do
            {
                try
                {
                    String tempDestin = ZlpPathHelper.GetDirectoryPathNameFromFilePath(fileInfo.FileSource);
                    if (!String.IsNullOrEmpty(tempDestin))
                    {
                        tempDestin = ZlpPathHelper.Combine(tempDestin, fileInfo.FileId.ToString());
                        tempDestin = tempDestin + _sTempExtension;
                    }
                    else
                    {
                        throw new Exception("Failed to determine the range destination for file: " + fileInfo.FileSource);
                    }

                    // FillSize 0 marks the first chunk. Later chunks require the temp file to
                    // exist; if it is gone, every retry fails the same way and the chunk is
                    // reported as failed.
                    if (fileInfo.FillSize == 0)
                    {
                        if (!ZlpIOHelper.FileExists(tempDestin))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Creating File: {0} for the first time (Reserving space in cache)", tempDestin));
                            ZlpFileInfo tempFileInfo = new ZlpFileInfo(tempDestin);
                            FileStream tempFileStream = tempFileInfo.OpenCreate();
                            tempFileStream.Seek(0, SeekOrigin.Begin);
                            // The temp file is sized to the full compressed length up front to
                            // reserve cache space, as the log text says. Each chunk then
                            // overwrites its own region of that file.
                            tempFileStream.SetLength((Int64)fileInfo.CompressedSize);
                            tempFileStream.Close();
                        }

                        //Reserve space in the destination drive
                        try
                        {
                            // Reserving space at the destination is best effort: a failure is
                            // logged and the chunk copy goes ahead. CopyFile later writes the
                            // finished file to this same name.
                            String destination = fileInfo.FileDestination + _sTempExtension;
                            if (!ZlpIOHelper.FileExists(destination))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Creating File: {0} for the first time (Reserving space in final destination)", destination));
                                ZlpFileInfo tempFileInfo = new ZlpFileInfo(destination);
                                FileStream tempFileStream = tempFileInfo.OpenCreate();
                                tempFileStream.Seek(0, SeekOrigin.Begin);
                                tempFileStream.SetLength((Int64)fileInfo.TotalSize);
                                tempFileStream.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogException("Failed to reserve space on destination drive for file: " + fileInfo.FileDestination);
                            CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                        }
                    }
                    else if (!ZlpIOHelper.FileExists(tempDestin))
                    {
                        throw new Exception("The temp file has been deleted. Unable to continue restore of file: " + fileInfo.FileDestination);
                    }

                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Starting the copy process");
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Range Start: " + fileInfo.StartRange);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Range End: " + fileInfo.EndRange);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Copying from: \"{0}\" to \"{1}\"", fileInfo.FileSource, tempDestin));
                    ZlpFileInfo fromFile = new ZlpFileInfo(fileInfo.FileSource);
                    ZlpFileInfo toFile = new ZlpFileInfo(tempDestin);
                    fsOriginal = fromFile.OpenRead();
                    fsDestination = toFile.OpenWrite();
                    // The write position is the chunk's absolute offset. For example, StartRange
                    // 2,097,152 puts the chunk's first byte at that offset in the temp file.
                    fsDestination.Seek((long)fileInfo.StartRange, SeekOrigin.Begin); // set the write position to the start 

                    byte[] buffer = new byte[_nCopyBufferSize];

                    int nReadSize = 0;
                    UInt64 TransferredSize = 0;
                    while ((nReadSize = fsOriginal.Read(buffer, 0, buffer.Length)) > 0)//Until end of file
                    {
                        fsDestination.Write(buffer, 0, nReadSize);//Write x number of bytes
                        TransferredSize += (UInt64)nReadSize;//Calculate the progress
                        // Progress reports half of the bytes written, rounded up, counted for this
                        // chunk only, not for the bytes already filled. For example, a
                        // 3,145,728-byte chunk ends at 1,572,864.
                        eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, (UInt64)Math.Ceiling((TransferredSize * 0.5)));//Notify the progress event in the calling thread
                        // Clear the buffer, ready for next read
                        buffer = new byte[_nCopyBufferSize];

                        // Abort is checked after every block. The exception is caught below as a
                        // failed attempt, and the loop condition then stops any further retry.
                        if (_restoreWorker.IsWorkerAborted())
                            throw (new Exception("Copy aborted by user"));
                    }

                    if (fsOriginal != null)
                        fsOriginal.Close();
                    if (fsDestination != null)
                        fsDestination.Close();

                    // update the fill size that we copy to the temp file destination
                    fileInfo.FillSize += TransferredSize;

                    // FillSize grows only after the whole chunk has been written, so a retry after
                    // a failed attempt rewrites the same region without counting it twice. When
                    // the count reaches CompressedSize, the out flag tells CopyFile to finish the
                    // file.
                    if (IsRangeFileCompleted(fileInfo))
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Ranegd file has completed, time to move to the final destination");
                        bCopyToFinalDestination = true;
                    }

                    // FinalSource is set after every successful chunk, but CopyFile only uses it
                    // when bCopyToFinalDestination is true.
                    FinalSource = tempDestin;
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Copy range operation was successful");
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Chunk Source: " + fileInfo.FileSource);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Chunk Size: " + TransferredSize);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Original File: " + fileInfo.FileDestination);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Final Source: " + FinalSource);
                    success = true;
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Exception while copying range file: " + fileInfo.FileSource);
                    CommonTypes.CoreStaticMembers.ologger.LogException("Exception message: ", ex);
                    if (fsOriginal != null)
                        fsOriginal.Close();
                    if (fsDestination != null)
                        fsDestination.Close();
                    success = false;
                    // A failed attempt clears both out values, so a failure never leaves behind a
                    // completion signal from an earlier attempt.
                    bCopyToFinalDestination = false;
                    FinalSource = "";
                    ++numRetry;
                    System.Threading.Thread.Sleep(500);
                }
            } while(numRetry < 5 && !_restoreWorker.IsWorkerAborted() && !success);

            return success;
        }

        /// <summary>
        /// Completion test for ranged files: the filled byte count must equal CompressedSize
        /// exactly. For example, with CompressedSize 5,000,000 and chunks of 2,000,000, 2,000,000
        /// and 1,000,000 bytes, it only turns true after the third chunk.
        /// </summary>
        private Boolean IsRangeFileCompleted(CopyFileInfo fileInfo)
        {
            return fileInfo.FillSize == fileInfo.CompressedSize;
        }

        /// <summary>
        /// Restores one file to its destination, returning true with NoError or false with an error
        /// code; exceptions are caught and reported as FileCopyError. Ranged items first go through
        /// CopyChunk and return early until the last chunk arrives. After that, an existing
        /// destination is deleted and the source is either unzipped or stream-copied. A completed
        /// ranged file is written next to the destination under the temp extension and moved over
        /// it at the end.
        /// </summary>
        public Boolean CopyFile(ref CopyFileInfo fileInfo, ref RestoreErrors error)
        {
            FileStream fsOriginal = null;
            FileStream fsDestination = null;
            try
            {
                // path is where the bytes are written. For system backups it is converted from a
                // mapped drive to its UNC form, while the existence checks and directory creation
                // still use FileDestination.
                String path = fileInfo.FileDestination;
                if (Settings.GetInstance().IsSystemBackup())
                {
                    path = InvisibleConfig.InvisibleMappedDrives.GetInstance().MappedDriveToUNC(path);
                }
               
                InsureDirectoryExistence(fileInfo.FileDestination); // make sure that the directory structure is present
                Boolean bCopyToFinalDestination = false;
                String copyFrom = String.Empty;

                if(fileInfo.IsRangedFile)
                {
                    Boolean result = CopyChunk(ref fileInfo, ref bCopyToFinalDestination, ref copyFrom);
                    // The chunk result is reported per chunk, before any file-level outcome, using
                    // ServerRereadError on failure.
                    eventCopyChunkComplete(fileInfo.OffsetID, result, result?RestoreErrors.NoError: RestoreErrors.ServerRereadError);
                    // When the chunk is stored but the file is still incomplete, the call counts
                    // as a success without touching the destination.
                    if (result && !bCopyToFinalDestination)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Range: {0} to {1} was restored successfully", fileInfo.StartRange, fileInfo.EndRange));
                        error = RestoreErrors.NoError;
                        return true;
                    }
                    else if (!result)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogError("Failed to copy ranged file");
                        error = RestoreErrors.ServerRereadError;
                        return false;
                    }
                    // On the last chunk, the assembled cache temp file becomes the source and
                    // output goes to the reserved temp file next to the destination. Moving it
                    // into place happens at the end of this method.
                    fileInfo.FileSource = copyFrom;
                    path = fileInfo.FileDestination + _sTempExtension;
                    CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Ranged File: \"{0}\" was completed.... Time to move it to the file destination", path));
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Copy Source: " + fileInfo.FileSource);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Copy Destination: " + path);
                }

                // An existing destination must be removed before writing. Up to five delete
                // attempts are made without pauses, and a file that still exists after deletion
                // counts as a failed attempt.
                if (ZlpIOHelper.FileExists(fileInfo.FileDestination))
                {
                    Boolean result = false;
                    int numTrials = 0;
                    do
                    {
                        try
                        {
                            ZlpIOHelper.DeleteFile(fileInfo.FileDestination);
                            if (ZlpIOHelper.FileExists(fileInfo.FileDestination))
                            {
                                throw new Exception("Failed deleting file: " + fileInfo.FileDestination);
                            }
                            result = true;
                        }
                        catch (Exception ex)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogException("Failed deleting old file in destination", ex);
                            ++numTrials;
                        }

                    } while (numTrials < 5 && !result);

                    if (!result)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogError("Failed to copy file: " + fileInfo.FileDestination + "Failed deleting file in destination");
                        error = RestoreErrors.FileCopyError;
                        return false;
                    }
                }

                // Compressed sources are read as zip archives, and only the data of the entry
                // whose local header is read first is extracted.
                if (fileInfo.IsCompressed)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("File is compressed");
                    Boolean bUnzipped = false;
                    int tryCounter = 0;

                    String exMessage = String.Empty;
                    // Each attempt reopens the source and recreates the output. Up to five
                    // attempts with 500 ms pauses, stopping early if the worker aborts; the last
                    // exception message is kept for the final error.
                    do
                    {
                        Stream source = null;
                        try
                        {
                            ZlpFileInfo zlpStream = new ZlpFileInfo(fileInfo.FileSource);
                            source = zlpStream.OpenRead();
                            String fileEncrpPassword = fileInfo.EncryptionPassword;
                            using (ZipReader zlpZip = new ZipReader(source, fileInfo.IsEncrypted ? fileEncrpPassword : ""))
                            {
                                zlpZip.ReadItemLocalHeader();
                                zlpZip.DefaultPasswordTextEncoding = UTF8Encoding.UTF8;//Include Encoding format for Japanese / Korean / Chinese symbols
                                byte[] buffer = new byte[_nCopyBufferSize];
                                int nReadSize;
                                UInt64 TransferredSize = 0;
                                ZlpFileInfo destinZlp = new ZlpFileInfo(path);
                                fsDestination = destinZlp.OpenCreate();
                                while ((nReadSize = zlpZip.ReadItemData(buffer, 0, buffer.Length)) > 0)
                                {
                                    fsDestination.Write(buffer, 0, nReadSize);
                                    TransferredSize += (UInt64)nReadSize;
                                    UInt64 progress = TransferredSize;
                                    // For a ranged file, extraction reports half of the extracted
                                    // bytes, rounded up, as chunk copies do. The closing event
                                    // below still reports the full TotalSize.
                                    if (fileInfo.IsRangedFile)
                                    {
                                        progress = (UInt64)(Math.Ceiling(progress * 0.5));
                                    }
                                    eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, progress);
                                    buffer = new byte[_nCopyBufferSize];
                                    if (_restoreWorker.IsWorkerAborted())
                                        throw (new Exception("Copy aborted by user"));
                                }

                                if (fsDestination != null)
                                    fsDestination.Close();
                                // A closing event reporting TotalSize marks completion, however
                                // many bytes were actually extracted.
                                eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, fileInfo.TotalSize);
                                bUnzipped = true;
                            }
                            if (source != null)
                                source.Close();
                        }
                        catch   (Exception ex)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogException("Exception while unzipping file");
                            CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                            if (source != null)
                                source.Close();
                            if (fsDestination != null)
                                fsDestination.Close();
                            bUnzipped = false;

                            tryCounter++;
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Unzip Retries: " + tryCounter);
                            exMessage = ex.Message;
                            System.Threading.Thread.Sleep(500);
                        }
                    } while (!_restoreWorker.IsWorkerAborted() && !bUnzipped && tryCounter < 5);

                    // Once the retries are used up, the failure becomes an exception, so the outer
                    // catch returns false with FileCopyError.
                    if (!bUnzipped)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile(exMessage, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                        throw new Exception("Failed to restore file: " + fileInfo.FileDestination + " Last exception message: " + exMessage);
                    }
                }
                else
                {
                    // For uncompressed sources, a plain block copy runs from the source to path,
                    // checking for abort after every block.
                    ZlpFileInfo fromFile = new ZlpFileInfo(fileInfo.FileSource);
                    ZlpFileInfo toFile = new ZlpFileInfo(path);
                    fsOriginal = fromFile.OpenRead();
                    fsDestination = toFile.OpenCreate();
                    byte[] buffer = new byte[_nCopyBufferSize];

                    int nReadSize = 0;
                    UInt64 TransferredSize = 0;
                    while ((nReadSize = fsOriginal.Read(buffer, 0, buffer.Length)) > 0)//Until end of file
                    {
                        fsDestination.Write(buffer, 0, nReadSize);//Write x number of bytes
                        TransferredSize += (UInt64)nReadSize;//calculate the progress
                        eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, TransferredSize);//Notify the progress event in the calling thread
                        // Clear the buffer, ready for next read
                        buffer = new byte[_nCopyBufferSize];

                        if (_restoreWorker.IsWorkerAborted())
                            throw (new Exception("Copy aborted by user"));
                    }

                    eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, fileInfo.TotalSize);

                    // Close and dispose failures are swallowed, so they do not turn a finished
                    // copy into a failure.
                    try
                    {
                        if (fsOriginal != null)
                        {
                            fsOriginal.Close();
                            fsOriginal.Dispose();
                            fsOriginal = null;
                        }
                        if (fsDestination != null)
                        {
                            fsDestination.Close();
                            fsDestination.Dispose();
                            fsDestination = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Finishing a ranged file: delete whatever is at the destination, then move the
                // temp file there. Up to ten attempts; only an exception triggers the two-second
                // pause, and the loop ends as soon as the destination exists.
                if (fileInfo.IsRangedFile)
                {
                    if (bCopyToFinalDestination)
                    {
                        int numTrials = 0;
                        do
                        {
                            try
                            {
                                ZlpIOHelper.DeleteFile(fileInfo.FileDestination);
                                CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("File {0} >>>>> {1}",path,ZlpIOHelper.FileExists(path)?"true":"false"));
                                CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Moving File: {0} to {1}", path, fileInfo.FileDestination));
                                ZlpIOHelper.MoveFile(path, fileInfo.FileDestination, false);
                            }
                            catch (Exception ex)
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogException(String.Format("Failed to finalize file rename file from: {0} to {1}", path, fileInfo.FileDestination));
                                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                                Thread.Sleep(2000);
                            }
                            ++numTrials;
                        } while (numTrials < 10 && !ZlpIOHelper.FileExists(fileInfo.FileDestination));

                        // Success is judged by whether the destination exists, not by the move
                        // call. If it is still absent after ten attempts, the copy fails with
                        // FileCopyError.
                        if (!ZlpIOHelper.FileExists(fileInfo.FileDestination))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogError("Failed renaming file from: "+ copyFrom + "to: " + fileInfo.FileDestination);
                            error = RestoreErrors.FileCopyError;
                            return false;
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception during copy/extract: " + fileInfo.FileDestination, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, GenieLog.LogActionStatus.error, GenieLog.LogActionType.generic);
                // Streams left open by an exception are closed here. The error is FileCopyError
                // regardless of what went wrong.
                if (fsOriginal != null)
                    fsOriginal.Close();
                if (fsDestination != null)
                    fsDestination.Close();
                error = RestoreErrors.FileCopyError;
                return false;
            }
            // Reached after a whole-file copy, an extraction, or a completed ranged move.
            error = RestoreErrors.NoError;
            return true;
        }

        #endregion RestoreInternalThreadMethods
        #endregion Public Methods
    }
}
