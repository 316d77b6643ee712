/*
 * Copies or ZIP-compresses one source file at a time into a configured destination folder. When
 * compressing, it writes a single Deflate item through Xceed's ZipWriter, adding WinZip AES
 * encryption when encryption or CES is on. Each processing overload decides compression through
 * CompressFile and opens a direct or pre-compressed source stream. It then runs a block loop that
 * can feed an MD5 thread through a shared buffer and two static AutoResetEvents. Afterwards
 * bGenerateMetaDataFile may write a .gsxml record, and outcomes leave through the completion,
 * progress and error events. bSetSettings must run before any file, and vPause and vAbortFile set
 * flags that the loop polls once per block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Xceed.Compression;
using Xceed.Zip;
using Xceed.Zip.ReaderWriter;
using Xceed.FileSystem;
using ZetaLongPaths;
using DalvoniaManager;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Implements IBackupPlugin. All four processing entry points take oFileProcessingLock, so one
    /// instance handles one file at a time. The buffer counters and the two AutoResetEvents are
    /// static, however, and are shared by every instance. The per-file fields (fsiSourceFile,
    /// sHash, bIsStreamableFile, oOnlineFile) hold the state of the run in progress, and
    /// bGenerateMetaDataFile and vAbortFile read them.
    /// </summary>
    class FileCompressor : IBackupPlugin
    {
        #region "Variables"
        /// <summary>
        /// Passed as the grfMode of SHCreateStreamOnFile. It is read access (STGM_READ is zero)
        /// combined with STGM_SHARE_DENY_WRITE, so other handles may still read the source while it
        /// is open here, but writes to it are refused.
        /// </summary>
        private const uint STGM_READ_SHARE_DENY_WRITE = 0x20;
        /// <summary>
        /// Win32 error codes that the disk-full catch blocks compare with the low 16 bits of an
        /// IOException's HRESULT. For example, a full disk reported as HRESULT 0x80070070 masks to
        /// 0x70, which is 112.
        /// </summary>
        private const long ERROR_HANDLE_DISK_FULL_LONG = 39;
        private const long ERROR_DISK_FULL_LONG = 112;

        /// <summary>
        /// Block size for every read loop, set only by bSetSettings. While it is still 0 the buffer
        /// has zero length, so no Read can return more than zero bytes, and each loop takes that as
        /// the end of the data.
        /// </summary>
        private int nCopyBufferSize;
        /// <summary>
        /// Root folder for all destination files. bDiskOutOfSpace also takes its drive root to
        /// decide which volume to measure when not forced to the system drive.
        /// </summary>
        private string sDestinationFolderPath;
        /// <summary>
        /// When true, the non-CES paths name the destination after the source file. Otherwise they
        /// use the caller's destination name plus the source extension.
        /// </summary>
        private bool bPreserveSourceFileName;
        private ZlpFileInfo fsiSourceFile;
        private int nCompressionLevel;
        /// <summary>
        /// Read from settings. When true, CompressFile leans towards compression, files of 1024
        /// bytes or less are no longer forced to a raw copy, the ZIP header gets WinZipAes, and the
        /// metadata flags carry IsEncrypted.
        /// </summary>
        private bool bIsEncrypted;
        /// <summary>
        /// Password for the AES header on CES paths whose local encrypt flag stayed false. The
        /// other encrypted paths take the password from the online settings instead.
        /// </summary>
        private string sEncryptionPassWord;
        /// <summary>
        /// Free-space threshold in bytes. The default 524288000 is 500 × 1024 × 1024, or 500 MiB.
        /// bSetSettings replaces it, and bDiskOutOfSpace reports a full disk once the measured
        /// drive has this much space or less available.
        /// </summary>
        private long lDiskSpaceLimit = 524288000;

        /// <summary>
        /// Block buffer that each loop reallocates at nCopyBufferSize bytes. The copy loop fills it
        /// and the hash thread reads the same array. A new Read must therefore wait until
        /// mreHashCalculated says the hash thread is done with the previous block.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Set by a loop when Read returns zero or less, and read by the hash thread to finish the
        /// MD5. Being static and volatile, it is visible across threads and shared by all
        /// FileCompressor instances.
        /// </summary>
        private static volatile bool bIsFinalBlock = false;
        /// <summary>
        /// Count of valid bytes in buffer for the current block. The hash thread passes it to
        /// vComputeSubHash so that only that prefix of the array is hashed.
        /// </summary>
        private static int nBytesRead = 0;

        /// <summary>
        /// MD5 generator created per run when bCompressOnly is false and handed to the hash thread
        /// as its start argument. sCalculateEncryptedFileHash also replaces it with a fresh
        /// instance of its own.
        /// </summary>
        private HashGenerator oHashGenerator;
        /// <summary>
        /// Digest text written by the hash thread when it sees the final block. It is emptied at
        /// the start of each run, so an empty value means the current file has no hash yet.
        /// </summary>
        private string sHash = string.Empty;
        /// <summary>
        /// Thumbnail digests set from outside through the interface setters. The processing methods
        /// never write them.
        /// </summary>
        private string sSmallThumbnailHash = string.Empty;
        private string sLargeThumbnailHash = string.Empty;
        /// <summary>
        /// Background thread running vCalculateFileHash for the current run. The loop joins it
        /// after the final block so that sHash is set before metadata is built.
        /// </summary>
        private Thread oHashClculatorThread;

        /// <summary>
        /// Set by the hash thread after it consumes each block. The copy loop waits on it before
        /// the next Read so that the shared buffer is not overwritten while it is being hashed.
        /// </summary>
        private static readonly AutoResetEvent mreHashCalculated = new AutoResetEvent(false);
        /// <summary>
        /// Set by the copy loop after every Read, including the final zero-byte one, to wake the
        /// hash thread for that block.
        /// </summary>
        private static readonly AutoResetEvent mreBufferRead = new AutoResetEvent(false);
        /// <summary>
        /// Guards one instance only. The static fields above are shared with every other
        /// FileCompressor, and this lock does not cover them.
        /// </summary>
        private object oFileProcessingLock = new object();

        /// <summary>
        /// Time of the last free-space check. Each run resets it to DateTime(0), so the first
        /// bDiskOutOfSpace call for a file always measures the drive, and later calls are throttled
        /// to one every 10 seconds.
        /// </summary>
        private DateTime dtiCheckFreeSpaceTime = new DateTime(0); 
        /// <summary>
        /// Set by vPause or vAbortFile from another thread and polled at the top of every block.
        /// When the loop sees it, it closes its streams, deletes the partial destination and
        /// returns.
        /// </summary>
        bool bOperationPaused = false;
        /// <summary>
        /// True when the file is stored without compression for streaming. bGenerateMetaDataFile
        /// writes IsCompressed as its negation. It is reset per run, then set from the extension
        /// rule or from the 1024-byte rule.
        /// </summary>
        private bool bIsStreamableFile = false;
        /// <summary>
        /// Extension rules supplied through IBackupPlugin. Every overload looks up the lower-cased
        /// extension here to get the FilesExtensions entry that steers CompressFile.
        /// </summary>
        private Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes;

        /// <summary>
        /// Filled by bGenerateMetaDataFile with the values it writes to XML. The CompressorFileInfo
        /// overload then passes it to oCSHandler.vGenerateMetaDataForFile.
        /// </summary>
        private OnlineFile oOnlineFile = null;

        /// <summary>
        /// Tells an abort apart from a pause. vAbortFile sets it together with bOperationPaused,
        /// and vPause clears it. The loop reports bAborted true only for a pause; for an abort it
        /// also clears bOperationPaused so the next file can run.
        /// </summary>
        private bool bAbrotFileCalled = false;

        #endregion

        #region "Properties"

        /// <summary>
        /// When true (the default), no MD5 is computed, no hash thread starts and sHash stays
        /// empty. bGenerateMetaDataFile then refuses to write metadata unless its block-level
        /// exception applies.
        /// </summary>
        public bool bCompressOnly = true;

        /// <summary>
        /// Available only after a run with bCompressOnly false has reached its final block. sHash
        /// is emptied at each run start, so reading this during a run or after a compress-only run
        /// throws InvalidOperationException.
        /// </summary>
        string IBackupPlugin.Hash
        {
            get { if (sHash == "") throw new InvalidOperationException("Hash is not ready"); return sHash; }
        }
        /// <summary>
        /// Settable from outside. The getter throws until a non-empty value has been assigned.
        /// </summary>
        string IBackupPlugin.SmallThumbnailHash
        {
            get { if (sSmallThumbnailHash == "") throw new InvalidOperationException("ThumbnailHash is not ready"); return sSmallThumbnailHash; }
            set { sSmallThumbnailHash = value; }
        }

        /// <summary>
        /// Same contract as the small thumbnail hash: the getter throws while the stored value is
        /// empty.
        /// </summary>
        string IBackupPlugin.LargeThumbnailHash
        {
            get { if (sLargeThumbnailHash == "") throw new InvalidOperationException("ThumbnailHash is not ready"); return sLargeThumbnailHash; }
            set { sLargeThumbnailHash = value; }
        }

        /// <summary>
        /// Write-only through the interface. It must be set before processing, because every
        /// overload searches it for the file's extension rule.
        /// </summary>
        Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes
        {
            set { DicStreamingRulesExtensionsTypes = value; }
        }

        /// <summary>
        /// Non-CES paths do not read files larger than this. They get an empty destination file and
        /// a NoError completion instead. The 1048576 default (1 MiB) is replaced in the
        /// constructor.
        /// </summary>
        long maxFileSizeForOnTheFlyCompression = 1048576;  //1MB
        #endregion

        #region "File Compression Methods"
        /// <summary>
        /// Reads AppConfig:UploadMaxSize into the oversized-file limit with long.Parse. A setting
        /// that is not an integer makes construction throw.
        /// </summary>
        public FileCompressor()
        {
            //Get the MAX FileSize for Compression in configuration
            maxFileSizeForOnTheFlyCompression = long.Parse(Settings.GetInstance().GetValue("AppConfig:UploadMaxSize").ToString());
        }

        /// <summary>
        /// Returns true to compress and false to store raw. Example: with no extension rule, a 10
        /// MB file, MaxFileSizeToCompress at 5 MB and no encryption, the result is false. With a
        /// rule the checks run in order. An oversized unencrypted file follows bForceCompress, and
        /// forced types compress. With streaming off, a rule compresses unless it sets
        /// bSkipCompression. Non-streamable types compress. A streamable type compresses only when
        /// it wants a thumbnail that NeedGenerateThumb declines.
        /// </summary>
        public static bool CompressFile(FilesExtensions extensionType, ZlpFileInfo sourceInfo, bool isEncrypted)
        {
            // No rule for this extension. The file is compressed when it fits the configured size
            // limit or when encryption is on, because encryption is only applied on the
            // compressing path.
            if (extensionType == null)
            {
                if (sourceInfo.Length <= Settings.GetInstance().MaxFileSizeToCompress || isEncrypted)
                    return true;
                else
                    return false;
            }

            // Past the size limit, an unencrypted file skips every later rule, and only a
            // force-compress type still compresses.
            if (sourceInfo.Length > Settings.GetInstance().MaxFileSizeToCompress && !isEncrypted)
                return extensionType.bForceCompress;//will compress only if it is fore-compressed (jpg, mp3...etc)


            // Force-compress types compress at any size, encrypted or not.
            if (extensionType.bForceCompress)//if it is forecompress type file then always copress.
                return true;

            // With streaming disabled, a rule that does not ask to skip compression compresses. A
            // rule with bSkipCompression set falls through to the streamable checks below.
            if (!Settings.GetInstance()._Configurations.EnableStream)//if streaming is not enabled
            {
                if (!extensionType.bSkipCompression)
                    return true; //(return true to compress will start to thumbnail creation after warehousing) 
            }


            // Types that are not streamable compress. For streamable ones, the final check
            // compresses only when they generate thumbnails and NeedGenerateThumb rejects this
            // size; otherwise they are stored raw.
            if (!extensionType.bIsStreamable)//if the file is compressable to make streamable then do not compress before storing in Azure-UK.
                return true;
            //al files that needs to be streamed must not be compressed
            //while (thumbnails are supported as streamable files due to requirements 
            if (extensionType.bGenerateThumbnail && !Settings.NeedGenerateThumb(sourceInfo.Length))
                return true;
            else
                return false;

        }

        /// <summary>
        /// Processes a file read from sVolumePath while naming and reporting it by sFileName. Every
        /// return gives the destination path, including after failures, so callers learn the
        /// outcome from the completion event. bAborted is true only when a pause ended the run.
        /// There is no CES branch here, and encrypted files always use the online-settings
        /// password.
        /// </summary>
        public string vProcessFile(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData,
           out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            // Serialises runs on this instance. All the per-file fields below are overwritten at
            // the start of each run.
            lock (oFileProcessingLock)
            {
                try
                {
                    // A zero time forces this file's first free-space check to run at once, rather
                    // than waiting 10 seconds after the previous file's last check.
                    dtiCheckFreeSpaceTime = new DateTime(0);
                    // fsiSourceFile is what vAbortFile compares against and where metadata reads
                    // lengths, dates and attributes. The outer finally sets it back to null.
                    fsiSourceFile = new ZlpFileInfo(sFileName);
                    // Clears any abort marker from an earlier file. bOperationPaused is not
                    // cleared, so a pause still pending from vPause stops this file at its first
                    // block.
                    bAbrotFileCalled = false;
                    bIsStreamableFile = false;

                    CoreStaticMembers.ologger.LogToFile("BEGIN COMPRESSION  FILE :" + sFileName, GenieLog.LogActionStatus.LogStatusInfo);
                    // Rule lookup uses the lower-cased extension, so .JPG and .jpg find the same
                    // entry. A null result means the file has no rule.
                    FilesExtensions oStreamExtension = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), DicStreamingRulesExtensionsTypes);
                    // CompressFile returns true for compress. It is inverted here so that true
                    // means store raw.
                    bool bSkipCompression = !CompressFile(oStreamExtension, fsiSourceFile, bIsEncrypted);


                    // A file counts as streamable only if the rule says so and compression was
                    // actually skipped. A forced or oversized compress keeps it false.
                    if (oStreamExtension != null)
                        bIsStreamableFile = oStreamExtension.bIsStreamable && bSkipCompression;

                    // Files of 1024 bytes or less are always copied raw and marked streamable
                    // unless encryption is on. Example: a 900-byte unencrypted file gets
                    // bSkipCompression true and IsCompressed false in its metadata.
                    if (fsiSourceFile.Length <= 1024 && !bIsEncrypted)
                        bIsStreamableFile = bSkipCompression = true;

                    // Copy-only forces a raw write but leaves bIsStreamableFile as it was decided
                    // above.
                    if (bCopyOnly)
                        bSkipCompression = true;

                    // A fresh MD5 generator per run. The hash thread started before the copy loop
                    // owns it until the Join.
                    if (!bCompressOnly)
                    {
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                    }

                    // Example: with sDestinationFolderPath D:\Cache, sDestination abc and source
                    // report.pdf the result is D:\Cache\abc.pdf. With names preserved it is
                    // D:\Cache\report.pdf.
                    string sFinalDestinationPath = ZlpPathHelper.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiSourceFile.Name : sDestination + fsiSourceFile.Extension);
                    // Files over maxFileSizeForOnTheFlyCompression skip reading entirely. An empty
                    // destination file is created, NoError is reported and bAborted is false. With
                    // a limit of 1 MiB, a 2 MiB source leaves a zero-byte destination here and no
                    // hash or metadata.
                    if (fsiSourceFile.Length > maxFileSizeForOnTheFlyCompression)
                    {
                        // OpenCreate produces the destination file, which is closed again with
                        // nothing written to it.
                        FileStream streamDestStream = new ZlpFileInfo(sFinalDestinationPath).OpenCreate();
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                        bAborted = false;
                        if (streamDestStream != null)
                        {
                            streamDestStream.Close();
                        }

                        return sFinalDestinationPath;
                    }
                    FileStream streamFileStream = null;
                    ComStreamWrapper sourceCSW = null;
                    IStream iSourceStream = null;
                    FileStream streamDest = null;
                    ZipWriter writer = null;
                    // Cleared before the run so that a hash from the previous file cannot reach
                    // this file's metadata.
                    sHash = string.Empty;
                    if (!bCompressOnly)
                    {
                        // After a normal run the final mreHashCalculated.Set is never waited on,
                        // so it stays signalled into the next run. Resetting both events here
                        // stops the first WaitOne of this run from passing before its block has
                        // been hashed.
                        mreHashCalculated.Reset();
                        mreBufferRead.Reset();
                    }
                    // Setup phase: open the source and the destination and write the ZIP local
                    // header. The catches that follow turn the expected open failures into
                    // completion codes and return early.
                    try
                    {

                        //Open the file for reading


                        if (sVolumePath.Length > 250)
                        {
                            // Over 250 characters, the source is opened through ZlpFileInfo and
                            // wrapped. Either way the loop reads one ComStreamWrapper, which is a
                            // .NET Stream.
                            streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                            sourceCSW = new ComStreamWrapper(streamFileStream);
                        }
                        else
                        {
                            // Shorter paths go through SHCreateStreamOnFile with read access and
                            // deny-write sharing. The returned COM IStream is wrapped so that it
                            // can be read like a .NET Stream.
                            SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                            sourceCSW = new ComStreamWrapper(iSourceStream);
                        }

                        // The destination is either preserve file name or given name + source file extension (no compression/ compression and station with no thumbnail)
                        streamDest = new ZlpFileInfo(sFinalDestinationPath).OpenCreate();


                        // Only the compressing path creates a ZipWriter. The raw path writes
                        // blocks straight to streamDest, and the finish code closes the ZIP only
                        // when a writer exists.
                        if (!bSkipCompression)
                        {

                            // One ZIP item, named with a leading backslash plus the source file
                            // name, always at Normal level with the Deflate method.
                            ZipItemLocalHeader fileHeader = new ZipItemLocalHeader()
                            {
                                CompressionLevel = Xceed.Compression.CompressionLevel.Normal,
                                CompressionMethod = Xceed.Compression.CompressionMethod.Deflated,
                                FileName = "\\" + fsiSourceFile.Name
                            };


                            // Encryption is configured only on this compressing branch. A file
                            // stored raw is written unencrypted even when bIsEncrypted is set.
                            if (bIsEncrypted)
                            {
                                fileHeader.EncryptionMethod = EncryptionMethod.WinZipAes;
                                fileHeader.EncryptionPassword = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
                            }

                            // The writer wraps the destination stream, which stays referenced as
                            // streamDest for the closes that follow.
                            writer = new ZipWriter(streamDest, true);
                            // The password text is encoded as UTF-8 when the AES key material is
                            // derived.
                            writer.DefaultPasswordTextEncoding = Encoding.UTF8;
                            // The local header has to be written before the first WriteItemData
                            // call in the loop.
                            writer.WriteItemLocalHeader(fileHeader);

                        }
                    }
                    catch (FileNotFoundException fnf)
                    {
                        // FileNotFoundException derives from IOException, so this catch must stay
                        // above the IOException one to report SrcNotFound rather than
                        // ReadingError. The source is opened before the destination, so a missing
                        // source leaves nothing to delete.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fnf.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    catch (UnauthorizedAccessException uae)
                    {
                        // Access denied while opening reports FileUnAuthorized. Every setup catch
                        // closes the same three streams, because any subset of them may exist when
                        // the exception fires.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + uae.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();


                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    catch (Win32Exception win32ex) when (win32ex.NativeErrorCode == SharedWin32.ERROR_FILE_NOT_FOUND)
                    {
                        // The Win32Exception catches filter on NativeErrorCode, so only
                        // file-not-found and access-denied are handled. Any other Win32Exception
                        // leaves the method, after the outer finally has cleared fsiSourceFile and
                        // the lock is released.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    catch (Win32Exception win32Ex) when (win32Ex.NativeErrorCode == SharedWin32.ERROR_ACCESS_DENIED)
                    {
                        // Access denied reported through a Win32 error maps to the same
                        // FileUnAuthorized code as the managed UnauthorizedAccessException.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32Ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();


                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    catch (IOException ioException)
                    {
                        // Any other IOException during setup reports ReadingError. This is the
                        // only setup catch that deletes the destination, which may already have
                        // been created when the failure happened.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioException.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                        bAborted = false;
                        vDeleteFailedFile(sFinalDestinationPath);
                        return sFinalDestinationPath;
                    }

                    // Main phase: copy loop, closing, verification and metadata. Its catches and
                    // finally clean up whatever streams and threads this phase left open.
                    try
                    {
                        // Running byte total for progress. It is divided by the source length to
                        // give a percentage.
                        long lnBytesProcessed = 0;

                        // Allocated per run after setup, so a changed nCopyBufferSize takes effect
                        // on the next file.
                        buffer = new byte[nCopyBufferSize];

                        // Both statics are reset before the hash thread starts, so it never sees
                        // the previous file's final flag or byte count.
                        nBytesRead = 0;
                        bIsFinalBlock = false;
                        if (sourceCSW != null && streamDest != null)
                        {
                            // The hash thread exists only when hashing is on. Every later wait,
                            // Join and final signal is guarded by the same bCompressOnly test.
                            if (!bCompressOnly)
                            {
                                // Started only after the events are reset and the buffer is
                                // allocated. It receives the HashGenerator as its start argument.
                                oHashClculatorThread = new Thread(vCalculateFileHash);
                                oHashClculatorThread.Start(oHashGenerator);
                            }

                            // Per block: poll for a pause, read, signal the hash thread, write,
                            // check disk space, report progress, then wait for the hash thread.
                            // Waiting last keeps the next Read from overwriting the buffer while
                            // it is still being hashed.
                            while (true)
                            {
                                // Throttle: sleeps 50 ms per block unless the CPU mode is turbo.
                                ThMonitor();
                                // A pause or abort ends the file here without a completion event.
                                // The partial destination is deleted, and if a hash thread is
                                // waiting, the finally block releases it.
                                if (bOperationPaused)
                                {
                                    

                                    CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.LogStatusInfo);
                                
                                    // bAborted true means the run was paused through vPause. An
                                    // abort from vAbortFile returns false and clears the pause
                                    // flag so the next file is processed.
                                    if (!bAbrotFileCalled)
                                        bAborted = true;
                                    else
                                    {
                                        // After an abort the pause flag is cleared here, so only
                                        // vPause leaves it set across files.
                                        bAborted = false;
                                        bOperationPaused = false;
                                    }
                                    try
                                    {
                                        streamDest.Close();
                                        sourceCSW.Close();
                                        if (streamFileStream != null)
                                            streamFileStream.Close();
                                        ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                    }
                                    catch
                                    {
                                        //HEre we silent any exception like access volume shadow copy, slient exception and will complete the backup with useless thumb
                                    }


                                    return sFinalDestinationPath;
                                }

                                // Reads at most buffer.Length bytes. Zero or a negative count
                                // marks the end of the data.
                                nBytesRead = sourceCSW.Read(buffer, 0, buffer.Length);
                                if (nBytesRead <= 0)
                                    bIsFinalBlock = true;

                                // The hash thread is woken for every block, including the final
                                // empty one, because that call finalises the digest.
                                if (!bCompressOnly)
                                {
                                    mreBufferRead.Set();
                                }


                                // On the final block nothing is written, and the loop exits
                                // without waiting on mreHashCalculated. The Join after the loop
                                // waits for the digest instead.
                                if (bIsFinalBlock)
                                    break;
                                else
                                {
                                    // The compressing path streams the block into the open ZIP
                                    // item. The raw path writes it to the destination unchanged.
                                    if (!bSkipCompression)
                                        writer.WriteItemData(buffer, 0, nBytesRead);
                                    else
                                        streamDest.Write(buffer, 0, nBytesRead);
                                }


                                // Counts source bytes read, not bytes written. On the compressing
                                // path, progress therefore tracks input rather than output size.
                                lnBytesProcessed = lnBytesProcessed + nBytesRead;


                                // Checked after each written block, but bDiskOutOfSpace measures
                                // the drive only every 10 seconds, so most calls return false at
                                // once.
                                if (bDiskOutOfSpace())
                                {
                                    CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                    // The error event is raised asynchronously with BeginInvoke,
                                    // so its handlers run on a thread-pool thread while this
                                    // method goes on to close, delete and report DiskFull
                                    // synchronously.
                                    BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, "DISK FUll", null, null);

                                    if (streamDest != null)
                                        streamDest.Close();
                                    if (sourceCSW != null)
                                        sourceCSW.Close();
                                    if (streamFileStream != null)
                                        streamFileStream.Close();
                                    
                                    // Nulling these references makes the finally block skip them.
                                    // streamFileStream keeps its reference and is closed again
                                    // there, which FileStream allows.
                                    streamDest = null;
                                    sourceCSW = null;

                                    CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                    // The partial destination is removed before completion is
                                    // reported, so a DiskFull status never leaves a truncated file
                                    // behind.
                                    ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                    CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                                    // A full disk ends the file with DiskFull status and bAborted
                                    // false.
                                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                                    bAborted = false;
                                    return sFinalDestinationPath;
                                }

                                // Progress percentage: 300 bytes processed of a 1200-byte source
                                // gives 25. A zero-length source never reaches this line, because
                                // its first Read ends the loop.
                                ReportedProgressEvent(fsiSourceFile.FullName, (Convert.ToDouble(lnBytesProcessed) / Convert.ToDouble(fsiSourceFile.Length)) * 100, 100);

                                if (!bCompressOnly)
                                {
                                    // Blocks until the hash thread has consumed this buffer, so
                                    // the next Read cannot overwrite data it is still hashing.
                                    mreHashCalculated.WaitOne();
                                }
                            }
                        } 
                        //finish file writing and compression
                       
                            if (writer != null)
                                writer.CloseZipFile();

                        
                        // Streams are closed before the size check, so the destination is complete
                        // on disk when VerifyNormalCopyResult compares it with the source.
                        if (streamDest != null)
                            streamDest.Close();

                        if (sourceCSW != null)
                            sourceCSW.Close();

                        if (streamFileStream != null)
                            streamFileStream.Close();
                        // Waits for the hash thread to exit. It stores sHash before exiting, and
                        // bGenerateMetaDataFile needs that value.
                        if (!bCompressOnly)
                        {
                            oHashClculatorThread.Join();
                        }

                        // Only raw copies are verified. A mismatch throws into the general catch
                        // below, which reports Exception and deletes the destination.
                        if (bSkipCompression && !LanreNor.StaticHelpers.VerifyNormalCopyResult(fsiSourceFile.FullName, sFinalDestinationPath))
                        {
                            throw new Exception("File did not copy successfully, size mismatch detected");
                        }
                        // generate meta data only OR send it for other encryption
                        if (bGenerateMetaData)
                        {
                            bool isColdSt = false;
                            // Cold-storage status is computed only when a validator is passed. The
                            // boolean argument is the inverse of DontFollowJunctions, and
                            // Settings.ValidateColdStorageitem may then change the result.
                            if (CSVal != null)
                            {
                                isColdSt = CSVal.IsColdStorageFile(fsiSourceFile.FullName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                                isColdSt = Settings.ValidateColdStorageitem(isColdSt);
                            }
                            

                            // The .gsxml file sits beside the destination, for example
                            // D:\Cache\abc.pdf.gsxml. No ExtraFileInfo is passed, so the
                            // block-level flags stay unset and VssPath falls back to the source
                            // path.
                            if (bGenerateMetaDataFile(sFinalDestinationPath + ".gsxml", false, "",isColdSt, null,OCRVal))
                                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                            else
                            {
                                //all exceptions are already catched in the method
                            }


                        }
                        else
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                        // finish File Generation
                        bAborted = false;

                    }
                    catch (IOException ioException)
                    {
                        #region "Catch  handler - Disk full handling"

                        // For errors wrapped from Win32, the low 16 bits of the HRESULT hold the
                        // Win32 code. For example, 0x80070027 masks to 39, which is
                        // ERROR_HANDLE_DISK_FULL.
                        long HRForException = Marshal.GetHRForException(ioException) & 0xFFFF;
                        // Disk full: close the streams, delete the destination inside a try that
                        // ignores errors, and raise DiskFull asynchronously. Any other IOException
                        // skips this block and reports ReadingError.
                        if (HRForException == ERROR_HANDLE_DISK_FULL_LONG || HRForException == ERROR_DISK_FULL_LONG)
                        {
                            CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   Exception while Copying File: " + fsiSourceFile.FullName + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                            try
                            {
                                if (streamDest != null)
                                    streamDest.Close();
                                if (sourceCSW != null)
                                    sourceCSW.Close();
                                if (streamFileStream != null)
                                    streamFileStream.Close();

                                streamDest = null;
                                sourceCSW = null;

                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                // The deletion here comes before vDeleteFailedFile further down,
                                // which then finds no file and does nothing.
                                ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                            }
                            catch { }

                            // The asynchronous error event carries the exception message, while
                            // the completion event below carries only the code.
                            BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, ioException.Message, null, null);
                        }

                        // Either way exactly one completion event is raised, and its status comes
                        // from the same masked code.
                        if (HRForException == ERROR_HANDLE_DISK_FULL_LONG || HRForException == ERROR_DISK_FULL_LONG)
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                        else
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);


                        // Logs the full exception after the completion event has already gone out.
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + ioException.Message, ioException);


                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        streamDest = null;
                        sourceCSW = null;

                        // vDeleteFailedFile checks that the file exists first, so after the
                        // disk-full branch it does nothing.
                        vDeleteFailedFile(sFinalDestinationPath);
                        bAborted = false;
                        return sFinalDestinationPath;
                        #endregion
                    }
                    catch (Exception generalException)
                    {
                        // Every other failure reports Exception and removes the destination,
                        // including the size-mismatch exception above and validator errors during
                        // the metadata step.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.Exception, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + generalException.Message, generalException);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        streamDest = null;
                        sourceCSW = null;

                        // Deletion is the last cleanup step, after all handles on the destination
                        // are closed, so Windows can remove the file.
                        vDeleteFailedFile(sFinalDestinationPath);
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    finally
                    {
                        // Runs on every exit from the main try, returns included. References
                        // nulled earlier are skipped, so those streams are not closed twice on
                        // those paths.
                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        streamDest = null;
                        sourceCSW = null;

                        

                        // If the loop left early (pause, disk full or exception), the hash thread
                        // is still waiting on mreBufferRead. Setting the final flag and signalling
                        // lets it finish a digest and exit before the Join, so no thread is left
                        // blocked.
                        if (!bCompressOnly && oHashClculatorThread != null && oHashClculatorThread.IsAlive)
                        {
                            bIsFinalBlock = true;
                            mreBufferRead.Set();
                            oHashClculatorThread.Join();
                        }

                        // The END log line is written on every exit from the main phase, including
                        // pauses and failures.
                        CoreStaticMembers.ologger.LogToFile("END COMPRESSION  FILE :" + sFileName, GenieLog.LogActionStatus.LogStatusInfo);
                    }

                    return sFinalDestinationPath;
                }
                finally
                {
                    // Clearing fsiSourceFile after every run makes vAbortFile ignore requests for
                    // a file that is no longer in progress.
                    fsiSourceFile = null;
                }
            }
        }

        /// <summary>
        /// Variant that takes a CompressorFileInfo. It reads from sVolumeSource when that is set
        /// and otherwise from the file's own path, allows a custom extension, and supports CES.
        /// With CES the destination is named by a sequence number, and every file becomes an
        /// AES-encrypted ZIP item. When CES is on and encryption is off, streamCompressFile first
        /// compresses the source to a temporary file, and that file is what the loop reads.
        /// </summary>
        public string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData,
            out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            // Same per-instance serialisation as the other overloads. The shared statics are still
            // not covered.
            lock (oFileProcessingLock)
            {
                try
                {
                    dtiCheckFreeSpaceTime = new DateTime(0);
                    // fsiSourceFile is the original path, so events, abort matching and metadata
                    // all use the user-visible name even when the bytes come from sVolumeSource.
                    fsiSourceFile = new ZlpFileInfo(file.sOriginalFilePath);
                    bAbrotFileCalled = false;
                    bIsStreamableFile = false;
                    // Example: with sVolumeSource empty, the bytes come from
                    // SourceFileInfo.FullName. With it set, the volume path is read while every
                    // report still names sOriginalFilePath.
                    string sVolumePath = string.IsNullOrEmpty(file.sVolumeSource) ? file.SourceFileInfo.FullName : file.sVolumeSource;

                    CoreStaticMembers.ologger.LogToFile("BEGIN COMPRESSION  FILE :" + file.sOriginalFilePath, GenieLog.LogActionStatus.LogStatusInfo);
                    FilesExtensions oStreamExtension = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), DicStreamingRulesExtensionsTypes);
                    bool bSkipCompression = !CompressFile(oStreamExtension, fsiSourceFile, bIsEncrypted);


                    // Streamability follows the same rule as in the string overload, before CES
                    // overrides the compression decision.
                    if (oStreamExtension != null)
                        bIsStreamableFile = oStreamExtension.bIsStreamable && bSkipCompression;

                    // The 1024-byte raw rule applies here too, but CES cancels it a few lines
                    // below.
                    if (fsiSourceFile.Length <= 1024 && !bIsEncrypted)
                        bIsStreamableFile = bSkipCompression = true;

                    if (bCopyOnly)
                        bSkipCompression = true;

                    // Remains 0 when CES is off. It is used only to name CES destinations and in
                    // CES metadata.
                    long fileSequence = 0;
                    // CES is read once per run from the global configuration, so a change takes
                    // effect on the next file.
                    bool bCESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                    if (bCESEnabled)
                    {
                        // CES overrides every raw-copy decision above, including bCopyOnly and the
                        // 1024-byte rule, so each CES file goes through the ZipWriter.
                        bSkipCompression = false;
                        // The next sequence number comes from oCSHandler and becomes the
                        // destination file name.
                        fileSequence = CoreStaticMembers.oCSHandler.FileSequeceONHD;
                    }

                    if (!bCompressOnly)
                    {
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                    }

                    // Stays empty until one of the two branches below fills it in.
                    string sFinalDestinationPath = string.Empty;
                    if (!bCESEnabled)
                    {
                        // A non-empty sCustomExtension replaces the source extension. For example,
                        // abc with .enc gives abc.enc instead of abc.pdf.
                        sFinalDestinationPath = ZlpPathHelper.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiSourceFile.Name : sDestinationPath + (!string.IsNullOrEmpty(file.sCustomExtension) ? file.sCustomExtension : fsiSourceFile.Extension));
                        // For an oversized non-CES file, the .gsxml is written first when
                        // requested, and then the empty destination is created. Nothing is read,
                        // and bAborted is false.
                        if (fsiSourceFile.Length > maxFileSizeForOnTheFlyCompression)
                        {
                            // When metadata is requested, the completion event comes from the
                            // metadata branch below. Otherwise it comes from the else that
                            // follows.
                            if (bGenerateMetaData)
                            {
                                bool isColdSt = false;
                                if (CSVal != null)
                                {
                                    isColdSt = CSVal.IsColdStorageFile(fsiSourceFile.FullName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                                    isColdSt = Settings.ValidateColdStorageitem(isColdSt);
                                }

                                string sFileToGenerateMetaFor = string.Empty;
                                if (bCESEnabled)
                                {
                                    sFileToGenerateMetaFor = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, ZlpPathHelper.GetFileNameFromFilePath(sDestinationPath)) + ".gsxml";
                                }
                                else
                                {
                                    sFileToGenerateMetaFor = sFinalDestinationPath + ".gsxml";
                                }

                                // ExtraFileInfo is the CompressorFileInfo, so the block-level
                                // flags, the file cost and VssPath come from it.
                                if (bGenerateMetaDataFile(sFileToGenerateMetaFor, false, "", isColdSt, file, OCRVal))
                                {
                                    if (bCESEnabled)
                                    {
                                        string sEncryptedFileHash = sCalculateEncryptedFileHash(sFinalDestinationPath);
                                        CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(sFileToGenerateMetaFor, sEncryptedFileHash, fileSequence, file.sOriginalFilePath, sFileIDFromServer, oOnlineFile);
                                        bool addtoPreDuplicate = true;
                                        if ((!file.bIsBlockSource && !file.bIsBlockLevel))
                                        {
                                            addtoPreDuplicate = false;
                                        }
                                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, addtoPreDuplicate);
                                    }
                                    else
                                    {
                                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);

                                    }
                                }
                                else
                                {
                                    //all exceptions are already catched in the method
                                }


                            }
                            else
                                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);

                            // The empty destination is created after the completion event has
                            // already been raised.
                            FileStream streamDestStream = new ZlpFileInfo(sFinalDestinationPath).OpenCreate();
                            bAborted = false;
                            if (streamDestStream != null)
                            {
                                streamDestStream.Close();
                            }

                            return sFinalDestinationPath;
                        }
                    }
                    else
                    {

                        // A CES destination is the sequence number alone. Sequence 1057 gives
                        // D:\Cache\1057, with no extension.
                        sFinalDestinationPath = ZlpPathHelper.Combine(sDestinationFolderPath, fileSequence.ToString());
                        try
                        {
                            // Creates the parent folder when it is missing. Failures are ignored
                            // here; a folder that is still missing makes OpenCreate fail in the
                            // setup try, which reports ReadingError.
                            if (!ZlpIOHelper.DirectoryExists(ZlpPathHelper.GetParentPath(sFinalDestinationPath).ToString()))
                            {
                                ZlpIOHelper.CreateDirectory(ZlpPathHelper.GetParentPath(sFinalDestinationPath).ToString());
                            }
                        }
                        catch (Exception) { }

                    }
                    FileStream streamFileStream = null;
                    ComStreamWrapper sourceCSW = null;
                    IStream iSourceStream = null;
                    FileStream streamDest = null;
                    ZipWriter writer = null;

                    // Temporary pre-compressed stream returned by streamCompressFile on the CES
                    // unencrypted path. The loop reads it when sourceCSW is null.
                    FileStream fsStreamCompressed = null;
                    sHash = string.Empty;
                    if (!bCompressOnly)
                    {
                        mreHashCalculated.Reset();
                        mreBufferRead.Reset();
                    }
                    // True when a CES file is read directly and encrypted with the online
                    // password. When false, the AES header takes the local sEncryptionPassWord.
                    bool encrypt = false;
                    try
                    {

                        // With CES off, the source is always read directly, and bSkipCompression
                        // alone decides between the ZIP path and the raw path.
                        if (!bCESEnabled)
                        {
                            // The non CES stream does not handle long paths well from VirtualStream,
                            // Using the FailSafe OpenRead Command instead
                            if (sVolumePath.Length > 250)
                            {
                                streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                sourceCSW = new ComStreamWrapper(streamFileStream);
                            }
                            else
                            {
                                SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                sourceCSW = new ComStreamWrapper(iSourceStream);
                            }
                        }
                        else if (bIsEncrypted)
                        {
                            // CES with encryption reads the source directly, so the writer
                            // compresses and encrypts in one pass with the online password.
                            if (sVolumePath.Length > 250)
                            {
                                streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                sourceCSW = new ComStreamWrapper(streamFileStream);
                            }
                            else
                            {
                                SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                sourceCSW = new ComStreamWrapper(iSourceStream);
                            }
                            // Selects the online-settings password for the AES header below.
                            encrypt = true;
                        }
                        else
                        {
                            // CES without encryption compresses the whole source to a temporary
                            // file first. The loop then encrypts those archive bytes as the item
                            // data, so the destination is an encrypted ZIP whose single item is
                            // another ZIP. The call returns null on failure or pause, and the null
                            // check after setup catches that.
                            fsStreamCompressed = streamCompressFile(sVolumePath, file.sOriginalFilePath);
                        }
                        // The destination is opened after the source, so a source that fails to
                        // open never leaves an empty destination.
                        streamDest = new ZlpFileInfo(sFinalDestinationPath).OpenCreate();
                        // With CES on this is always true, because bSkipCompression was forced
                        // false above.
                        if (!bSkipCompression)
                        {
                            ZipItemLocalHeader fileHeader = new ZipItemLocalHeader()
                            {
                                CompressionLevel = Xceed.Compression.CompressionLevel.Normal,
                                CompressionMethod = Xceed.Compression.CompressionMethod.Deflated,
                                FileName = "\\" + fsiSourceFile.Name
                            };

                            // On bools, | is a logical OR that evaluates both operands. With CES
                            // on, every file gets AES.
                            if (bIsEncrypted | bCESEnabled)
                            {
                                fileHeader.EncryptionMethod = EncryptionMethod.WinZipAes;
                                // encrypt true selects the online password. CES files read for
                                // streaming, or read from the pre-compressed temp file, use
                                // sEncryptionPassWord.
                                fileHeader.EncryptionPassword = encrypt ? Settings.GetInstance()._OnlineSettings.EncryptionPassword : sEncryptionPassWord;
                            }


                            writer = new ZipWriter(streamDest, true);
                            writer.DefaultPasswordTextEncoding = Encoding.UTF8;
                            writer.WriteItemLocalHeader(fileHeader);
                        }
                    }
                    catch (FileNotFoundException fnfEx)
                    {
                        // FileNotFoundException stays above IOException so that it reports
                        // SrcNotFound. In this overload the completion event fires before the log
                        // entry and the stream closes.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fnfEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    catch (UnauthorizedAccessException uaeEx)
                    {
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + uaeEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    catch (Win32Exception win32ex) when (win32ex.NativeErrorCode == SharedWin32.ERROR_FILE_NOT_FOUND)
                    {
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    catch (Win32Exception w32Ex) when (w32Ex.NativeErrorCode == SharedWin32.ERROR_ACCESS_DENIED)
                    {
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + w32Ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    catch (IOException ioEx)
                    {
                        // Other setup IOExceptions report ReadingError and remove any destination
                        // created before the failure.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;
                        vDeleteFailedFile(sFinalDestinationPath);
                        return sFinalDestinationPath;
                    }

                    try
                    {
                        // Main phase, as in the string overload. It can also read from the
                        // pre-compressed temp stream.
                        long lnBytesProcessed = 0;

                        // Reallocating the buffer and resetting the statics here matters, because
                        // streamCompressFile has just used the same buffer and flags for its own
                        // pass.
                        buffer = new byte[nCopyBufferSize];

                        nBytesRead = 0;
                        bIsFinalBlock = false;
                        // There may be no reader: fsStreamCompressed is null when
                        // streamCompressFile failed or was paused. That case reports ReadingError
                        // and returns an empty string with bAborted true.
                        if ((sourceCSW == null && fsStreamCompressed == null) || streamDest == null)
                        {
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                            CoreStaticMembers.ologger.LogToFile("Exception while Copying ... one of the readers /writers ins NULL", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                            if (streamDest != null)
                                streamDest.Close();
                            if (sourceCSW != null)
                                sourceCSW.Close();
                            if (streamFileStream != null)
                                streamFileStream.Close();
                            if (fsStreamCompressed != null)
                                fsStreamCompressed.Close();
                            // This is the only non-pause exit in this overload that sets bAborted
                            // true.
                            bAborted = true;
                            return string.Empty;
                        }

                        // The hash thread starts only after the reader check, so an early return
                        // never leaves it waiting.
                        if (!bCompressOnly)
                        {
                            oHashClculatorThread = new Thread(vCalculateFileHash);
                            oHashClculatorThread.Start(oHashGenerator);
                        }

                        // The per-block order matches the string overload. Only the choice of
                        // reader differs.
                        while (true)
                        {
                            ThMonitor();
                            if (bOperationPaused)
                            {
                                CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.LogStatusInfo);
                                // A pause returns the destination path after deleting it. bAborted
                                // distinguishes vPause from vAbortFile.
                                if (!bAbrotFileCalled)
                                    bAborted = true;
                                else
                                {
                                    bAborted = false;
                                    bOperationPaused = false;
                                }
                                try
                                {
                                    streamDest.Close();
                                    if (sourceCSW != null)
                                        sourceCSW.Close();
                                    if (streamFileStream != null)
                                        streamFileStream.Close();
                                    if (fsStreamCompressed != null)
                                        fsStreamCompressed.Close();
                                    ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                }
                                catch
                                {
                                    //HEre we silent any exception like access volume shadow copy, silent exception and will complete the backup with useless thumb
                                }
                                return sFinalDestinationPath;
                            }


                            // sourceCSW is null on the pre-compressed path, so the temp archive is
                            // read instead.
                            if (sourceCSW != null)
                            {
                                nBytesRead = sourceCSW.Read(buffer, 0, buffer.Length);
                            }
                            else
                                nBytesRead = fsStreamCompressed.Read(buffer, 0, buffer.Length);
                            if (nBytesRead <= 0)
                                bIsFinalBlock = true;

                            if (!bCompressOnly)
                            {
                                mreBufferRead.Set();
                            }


                            if (bIsFinalBlock)
                                break;
                            else
                            {

                                if (!bSkipCompression)
                                    writer.WriteItemData(buffer, 0, nBytesRead);
                                else
                                    streamDest.Write(buffer, 0, nBytesRead);
                            }


                            lnBytesProcessed = lnBytesProcessed + nBytesRead;

                            // Disk-full handling here also closes the temp stream. The finally
                            // block below still deletes the temp file.
                            if (bDiskOutOfSpace())
                            {
                                CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, "DISK FUll", null, null);

                                if (streamDest != null)
                                    streamDest.Close();
                                if (sourceCSW != null)
                                    sourceCSW.Close();
                                if (streamFileStream != null)
                                    streamFileStream.Close();
                                // The temp stream is closed before the finally deletes its file,
                                // so the delete can proceed.
                                if (fsStreamCompressed != null)
                                    fsStreamCompressed.Close();

                                streamDest = null;
                                sourceCSW = null;

                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                                bAborted = false;
                                return sFinalDestinationPath;
                            }

                            ReportedProgressEvent(fsiSourceFile.FullName, (Convert.ToDouble(lnBytesProcessed) / Convert.ToDouble(fsiSourceFile.Length)) * 100, 100);

                            if (!bCompressOnly)
                            {
                                mreHashCalculated.WaitOne();
                            }
                        }

                        // finish file writing and compression
                        if (writer != null)
                            writer.CloseZipFile();


                        // The writer's ZIP is finished before the destination stream is closed.
                        if (streamDest != null)
                            streamDest.Close();

                        if (sourceCSW != null)
                            sourceCSW.Close();

                        if (streamFileStream != null)
                            streamFileStream.Close();

                        if (fsStreamCompressed != null)
                            fsStreamCompressed.Close();

                        // sHash is set once the Join returns, and it covers the bytes the loop
                        // read (on the pre-compressed path, the temp archive).
                        if (!bCompressOnly)
                        {
                            oHashClculatorThread.Join();
                        }

                        // Raw-copy verification never runs with CES on, because CES forced
                        // bSkipCompression false.
                        if (bSkipCompression && !LanreNor.StaticHelpers.VerifyNormalCopyResult(fsiSourceFile.FullName, sFinalDestinationPath))
                        {
                            throw new Exception("File did not copy successfully, size mismatch detected");
                        }
                        // generate meta data only OR send it for other encryption
                        if (bGenerateMetaData)
                        {
                            bool isColdSt = false;
                            if (CSVal != null)
                            {
                                isColdSt = CSVal.IsColdStorageFile(fsiSourceFile.FullName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                                isColdSt = Settings.ValidateColdStorageitem(isColdSt);
                            }

                            // The metadata location depends on CES and is chosen after the copy.
                            string sFileToGenerateMetaFor = string.Empty;
                            if (bCESEnabled)
                            {
                                // CES metadata goes to the dedup temp folder under the destination
                                // name rather than beside the sequence-numbered file.
                                // sDestinationPath abc gives <DeDupTempFolderPath>\abc.gsxml.
                                sFileToGenerateMetaFor = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, ZlpPathHelper.GetFileNameFromFilePath(sDestinationPath)) + ".gsxml";
                            }
                            else
                            {
                                sFileToGenerateMetaFor = sFinalDestinationPath + ".gsxml";
                            }

                            // On false, bGenerateMetaDataFile has either raised Exception itself
                            // or refused for lack of a hash, so no completion event is raised
                            // here.
                            if (bGenerateMetaDataFile(sFileToGenerateMetaFor, false, "", isColdSt, file, OCRVal))
                            {
                                if (bCESEnabled)
                                {
                                    // The hash sent with the CES metadata is a second MD5, taken
                                    // over the finished encrypted destination and uppercased. It
                                    // is separate from sHash.
                                    string sEncryptedFileHash = sCalculateEncryptedFileHash(sFinalDestinationPath);
                                    CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(sFileToGenerateMetaFor, sEncryptedFileHash, fileSequence, file.sOriginalFilePath, sFileIDFromServer, oOnlineFile);
                                    // addtoPreDuplicate is true only for block-level or
                                    // block-source files. bGenerateMetaDataFile applies the same
                                    // test when it decides whether to save the XML under CES.
                                    bool addtoPreDuplicate = true;
                                    if ((!file.bIsBlockSource && !file.bIsBlockLevel))
                                    {
                                        addtoPreDuplicate = false;
                                    }
                                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, addtoPreDuplicate);
                                }
                                else
                                {
                                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                                }
                            }
                            else
                            {
                                //all exceptions are already catched in the method
                            }


                        }
                        else
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                        // finish File Generation
                        bAborted = false;

                    }
                    catch (IOException ioException)
                    {
                        #region "Catch  handler - Disk full handling"

                        // The same low-16-bit disk-full test as the string overload, here also
                        // closing the temp stream.
                        long HRForException = Marshal.GetHRForException(ioException) & 0xFFFF;
                        if (HRForException == ERROR_HANDLE_DISK_FULL_LONG || HRForException == ERROR_DISK_FULL_LONG)
                        {
                            CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   Exception while Copying File: " + fsiSourceFile.FullName + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                            try
                            {
                                if (streamDest != null)
                                    streamDest.Close();
                                if (sourceCSW != null)
                                    sourceCSW.Close();
                                if (streamFileStream != null)
                                    streamFileStream.Close();
                                if (fsStreamCompressed != null)
                                    fsStreamCompressed.Close();

                                streamDest = null;
                                sourceCSW = null;

                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                            }
                            catch { }
                            // Asynchronous notification through BeginInvoke; the synchronous
                            // DiskFull completion follows.
                            BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, ioException.Message, null, null);
                        }

                        if (HRForException == ERROR_HANDLE_DISK_FULL_LONG || HRForException == ERROR_DISK_FULL_LONG)
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                        else
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);




                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + ioException.Message, ioException);


                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        streamDest = null;
                        sourceCSW = null;

                        // No-op when the disk-full branch has already removed the file.
                        vDeleteFailedFile(sFinalDestinationPath);
                        bAborted = false;
                        return sFinalDestinationPath;
                        #endregion
                    }
                    catch (Exception generalException)
                    {
                        // Reports Exception for all remaining failures, including the size
                        // mismatch.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.Exception, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + generalException.Message, generalException);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        streamDest = null;
                        sourceCSW = null;

                        vDeleteFailedFile(sFinalDestinationPath);
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    finally
                    {
                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        // The temp archive exists only when the pre-compressed path ran, so the
                        // delete happens only then.
                        if (fsStreamCompressed != null)
                        {
                            fsStreamCompressed.Close();
                            // The temp name is rebuilt exactly as streamCompressFile built it,
                            // CESTempFolder plus Platform.ComputeHash of sVolumePath. Both places
                            // must hash the same string for the file to be found.
                            ZlpIOHelper.DeleteFile(Settings.GetInstance()._DalvoniaPaths.CESTempFolder + Platform.ComputeHash(sVolumePath));
                        }
                        streamDest = null;
                        sourceCSW = null;
                        fsStreamCompressed = null;

                        CoreStaticMembers.ologger.LogToFile("END COMPRESSION  FILE :" + file.sOriginalFilePath, GenieLog.LogActionStatus.LogStatusInfo);
                    }

                    // Reached after normal completion and after the IOException and general
                    // catches' own returns are skipped.
                    return sFinalDestinationPath;
                } 
                finally
                {
                    fsiSourceFile = null;
                }
            }
        }

        /// <summary>
        /// Variant that takes a file-system entry, which must be a ZlpFileInfo because the cast
        /// throws otherwise. It reads the file by its own path through a FileStream, and on CES it
        /// uses the extension rule to choose between a direct read and pre-compression. Setup
        /// failures here return an empty string instead of the destination path.
        /// </summary>
        public string vProcessFile(IZlpFileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted,
         ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oFileProcessingLock)
            {
                try
                {
                    dtiCheckFreeSpaceTime = new DateTime(0);
                    // The cast throws InvalidCastException for an entry that is not a file. The
                    // outer finally still runs and clears fsiSourceFile.
                    fsiSourceFile = (ZlpFileInfo)fsiFile;
                    bAbrotFileCalled = false;
                    bIsStreamableFile = false;
                    CoreStaticMembers.ologger.LogToFile("BEGIN COMPRESSION  FILE :" + fsiFile.FullName, GenieLog.LogActionStatus.LogStatusInfo);
                    // The extension rule is looked up once and used both for the compression
                    // decision and for the CES reader choice below.
                    FilesExtensions oStreamExtension = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), DicStreamingRulesExtensionsTypes);
                    bool bSkipCompression = !CompressFile(oStreamExtension, fsiSourceFile, bIsEncrypted);


                    if (oStreamExtension != null)
                        bIsStreamableFile = oStreamExtension.bIsStreamable && bSkipCompression;

                    if (fsiSourceFile.Length <= 1024 && !bIsEncrypted)
                        bIsStreamableFile = bSkipCompression = true;

                    if (bCopyOnly)
                        bSkipCompression = true;



                    // Sequence 0 stands for no CES. With CES on, the number is taken from
                    // oCSHandler below.
                    long fileSequence = 0;
                    bool bCESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                    // CES forces the ZIP path and assigns the destination's sequence number, as in
                    // the CompressorFileInfo overload.
                    if (bCESEnabled)
                    {
                        bSkipCompression = false;
                        fileSequence = CoreStaticMembers.oCSHandler.FileSequeceONHD;
                    }
                    if (!bCompressOnly)
                    {
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                    }


                    string sFinalDestinationPath = string.Empty;
                    if (!bCESEnabled)
                    {
                        // Names come from fsiFile. There is no custom-extension option in this
                        // overload.
                        sFinalDestinationPath = ZlpPathHelper.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiFile.Name : sDestination + fsiFile.Extension);
                        // Oversized non-CES files get an empty destination and a NoError
                        // completion, without metadata.
                        if (fsiSourceFile.Length > maxFileSizeForOnTheFlyCompression)
                        {
                            FileStream streamDestStream = new ZlpFileInfo(sFinalDestinationPath).OpenCreate();
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                            bAborted = false;
                            if (streamDestStream != null)
                            {
                                streamDestStream.Close();
                            }

                            return sFinalDestinationPath;
                        }
                    }
                    else
                    {

                        // A CES destination is named by the sequence number, and its parent folder
                        // is created on demand with errors ignored.
                        sFinalDestinationPath = ZlpPathHelper.Combine(sDestinationFolderPath, fileSequence.ToString());
                        try
                        {
                            if (!ZlpIOHelper.DirectoryExists(ZlpPathHelper.GetParentPath(sFinalDestinationPath).ToString()))
                            {
                                ZlpIOHelper.CreateDirectory(ZlpPathHelper.GetParentPath(sFinalDestinationPath).ToString());
                            }
                        }catch (Exception)
                        {
                        }
                        
                    }
                    FileStream streamFileStream = null;
                    // Pre-compressed temp stream from streamCompressFile. The loop reads it only
                    // when streamFileStream is null.
                    FileStream streamSourceFile = null;

                    ZipWriter writer = null;
                    // Declared outside the try so the header stays available after setup; it is
                    // built only on the compressing path.
                    ZipItemLocalHeader fileHeader = null;

                    FileStream streamDest = null;

                    sHash = string.Empty;
                    if (!bCompressOnly)
                    {
                        mreHashCalculated.Reset();
                        mreBufferRead.Reset();
                    }
                    // Selects the online password for AES when true, and the local password when
                    // false.
                    bool encrypt = false;
                    try
                    {

                        // Without CES the source is opened as a plain FileStream by full path,
                        // with no IStream route.
                        if (!bCESEnabled)
                            streamFileStream = new ZlpFileInfo(fsiFile.FullName).OpenRead();
                        else
                        {
                            // With CES and an extension rule, the rule decides between a direct
                            // read and pre-compression.
                            if (oStreamExtension != null)
                            {
                                //to check extension if file will go to streaming path
                                if (!Settings.GetInstance()._Configurations.EnableStream || !oStreamExtension.bGenerateThumbnail || !Settings.NeedGenerateThumb(fsiSourceFile.Length))
                                {

                                    // Taken when streaming is off, the rule has no thumbnail, or
                                    // NeedGenerateThumb declines this size. The file is read
                                    // directly and encrypted with the online password. Example:
                                    // EnableStream false sends every file with a rule down this
                                    // branch.
                                    streamFileStream = new ZlpFileInfo(fsiFile.FullName).OpenRead();
                                    encrypt = true;
                                }
                                else if ((oStreamExtension.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length)) || oStreamExtension.bIsStreamable)
                                {
                                    // A thumbnail-bearing file that NeedGenerateThumb accepts is
                                    // read directly with encrypt false, so its AES password is
                                    // sEncryptionPassWord.
                                    streamFileStream = new ZlpFileInfo(fsiFile.FullName).OpenRead();
                                }
                                else if (bIsEncrypted)//encryption can only be done after compression
                                {
                                    streamFileStream = new ZlpFileInfo(fsiFile.FullName).OpenRead();
                                    encrypt = true;
                                }
                                else
                                    streamSourceFile = streamCompressFile(fsiFile.FullName);
                            }
                            else if (bIsEncrypted)//encryption can only be done after compression
                            {
                                // No rule and encryption on: read directly and encrypt with the
                                // online password. Without encryption the file is pre-compressed
                                // to a temp file named after fsiFile.FullName.
                                streamFileStream = new ZlpFileInfo(fsiFile.FullName).OpenRead();
                                encrypt = true;
                            }
                            else
                                streamSourceFile = streamCompressFile(fsiFile.FullName);
                        }
                        // The destination opens after the source reader, or after the whole
                        // pre-compression pass.
                        streamDest = new ZlpFileInfo(sFinalDestinationPath).OpenCreate();

                        // Always true under CES. Without CES it follows CompressFile and the size
                        // and copy-only rules.
                        if (!bSkipCompression)
                        {
                            fileHeader = new ZipItemLocalHeader()
                            {
                                CompressionLevel = Xceed.Compression.CompressionLevel.Normal,
                                CompressionMethod = Xceed.Compression.CompressionMethod.Deflated,
                                FileName = "\\" + fsiFile.Name
                            };

                            // Every CES file and every encrypted file gets a WinZipAes header.
                            if (bIsEncrypted | bCESEnabled)
                            {
                                fileHeader.EncryptionMethod = EncryptionMethod.WinZipAes;

                                // encrypt selects between the online password and the local one.
                                fileHeader.EncryptionPassword = encrypt ? Settings.GetInstance()._OnlineSettings.EncryptionPassword : sEncryptionPassWord;
                            }

                            writer = new ZipWriter(streamDest, true);
                            writer.DefaultPasswordTextEncoding = Encoding.UTF8;
                            writer.WriteItemLocalHeader(fileHeader);
                        }
                    }
                    catch (FileNotFoundException fnfEx)
                    {
                        // Reports SrcNotFound with the entry's full path and returns an empty
                        // string.
                        FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fnfEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;
                        // Setup failures in this overload return string.Empty rather than the
                        // destination path.
                        return string.Empty;
                    }
                    catch (UnauthorizedAccessException uaeEx)
                    {
                        FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + uaeEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;
                        return string.Empty;
                    }
                    catch (Win32Exception win32ex) when (win32ex.NativeErrorCode == SharedWin32.ERROR_FILE_NOT_FOUND)
                    {
                        FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;
                        return string.Empty;
                    }
                    catch (Win32Exception win32Ex) when (win32Ex.NativeErrorCode == SharedWin32.ERROR_ACCESS_DENIED)
                    {
                        FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32Ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;
                        return string.Empty;
                    }
                    catch (IOException ioEx)
                    {
                        // An IOException during setup reports ReadingError and removes any
                        // destination already created.
                        FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;
                        // Called after both handles are closed, so the file can be deleted.
                        vDeleteFailedFile(sFinalDestinationPath);
                        return string.Empty;
                    }

                    try
                    {
                        long lnBytesProcessed = 0;

                        // Reallocation and the counter resets follow any pre-compression pass,
                        // which used the same buffer and statics.
                        buffer = new byte[nCopyBufferSize];

                        nBytesRead = 0;
                        bIsFinalBlock = false;
                        // No reader means pre-compression failed or was paused. This reports
                        // ReadingError and returns empty with bAborted true.
                        if ((streamFileStream == null && streamSourceFile == null) || streamDest == null)
                        {
                            FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                            CoreStaticMembers.ologger.LogToFile("Exception while Copying ... one of the readers /writers ins NULL", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                            if (streamDest != null)
                                streamDest.Close();
                            if (streamFileStream != null)
                                streamFileStream.Close();
                            if (streamSourceFile != null)
                                streamSourceFile.Close();
                            // As in the CompressorFileInfo overload, this is the one non-pause
                            // exit that sets bAborted true.
                            bAborted = true;
                            return string.Empty;
                        }

                        if (!bCompressOnly)
                        {
                            // The hash thread starts only once both a reader and the destination
                            // are known to exist.
                            oHashClculatorThread = new Thread(vCalculateFileHash);
                            oHashClculatorThread.Start(oHashGenerator);
                        }

                        // Same block order as the other overloads: pause check, read, signal,
                        // write, disk check, progress, wait.
                        while (true)
                        {
                            ThMonitor();
                            if (bOperationPaused)
                            {
                                CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.LogStatusInfo);
                                // A pause returns an empty string here, while the other overloads
                                // return the destination path.
                                if (!bAbrotFileCalled)
                                    bAborted = true;
                                else
                                {
                                    bAborted = false;
                                    bOperationPaused = false;
                                }
                                try
                                {
                                    streamDest.Close();
                                    if (streamFileStream != null)
                                        streamFileStream.Close();
                                    if (streamSourceFile != null)
                                        streamSourceFile.Close();
                                    ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                }
                                catch
                                {
                                    //HEre we silent any exception like access volume shadow copy, slient exception and will complete the backup with useless thumb
                                }
                                // The partial destination has already been deleted, so no path is
                                // returned.
                                return string.Empty;
                            }

                            // The direct FileStream is preferred. The temp archive is read only on
                            // the pre-compression path.
                            if (streamFileStream != null)
                                nBytesRead = streamFileStream.Read(buffer, 0, buffer.Length);
                            else
                                nBytesRead = streamSourceFile.Read(buffer, 0, buffer.Length);

                            if (nBytesRead <= 0)
                                bIsFinalBlock = true;

                            if (!bCompressOnly)
                            {
                                mreBufferRead.Set();
                            }

                            if (bIsFinalBlock)
                                break;
                            else
                            {
                                if (!bSkipCompression)
                                    writer.WriteItemData(buffer, 0, nBytesRead);
                                else
                                    streamDest.Write(buffer, 0, nBytesRead);
                            }


                            lnBytesProcessed = lnBytesProcessed + nBytesRead;

                            // Throttled disk check on the destination drive, as in the other
                            // loops.
                            if (bDiskOutOfSpace())
                            {
                                CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, "DISK FUll", null, null);


                                if (streamDest != null)
                                    streamDest.Close();
                                if (streamFileStream != null)
                                    streamFileStream.Close();
                                if (streamSourceFile != null)
                                    streamSourceFile.Close();

                                // All three references are nulled, so the finally block closes
                                // nothing further on this path.
                                streamDest = null;
                                streamFileStream = null;
                                streamSourceFile = null;

                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                                bAborted = false;
                                return sFinalDestinationPath;
                            }

                            // Progress reports the entry's full path, scaled by the original file
                            // length.
                            ReportedProgressEvent(fsiFile.FullName, (Convert.ToDouble(lnBytesProcessed) / Convert.ToDouble(fsiSourceFile.Length)) * 100, 100);

                            if (!bCompressOnly)
                            {
                                mreHashCalculated.WaitOne();
                            }
                        }

                        // finish file writing and compression
                        if (writer != null)
                            writer.CloseZipFile();


                        if (streamDest != null)
                            streamDest.Close();

                        if (streamFileStream != null)
                            streamFileStream.Close();

                        if (streamSourceFile != null)
                            streamSourceFile.Close();

                        // The Join guarantees that sHash has been set before the metadata or CES
                        // hash steps run.
                        if (!bCompressOnly)
                        {
                            oHashClculatorThread.Join();
                        }

                        // Only non-CES raw copies reach the size check, since CES always
                        // compresses.
                        if (bSkipCompression && !LanreNor.StaticHelpers.VerifyNormalCopyResult(fsiFile.FullName, sFinalDestinationPath))
                        {
                            throw new Exception("File did not copy successfully, size mismatch detected");
                        }
                        // generate meta data only OR send it for other encryption
                        if (bGenerateMetaData)
                        {
                            bool isColdSt = false;
                            // Cold-storage detection as in the other overloads, only when a
                            // validator is passed.
                            if (CSVal != null)
                            {
                                isColdSt = CSVal.IsColdStorageFile(fsiFile.FullName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                                isColdSt = Settings.ValidateColdStorageitem(isColdSt);
                            }

                            // No ExtraFileInfo is passed, so the XML is written beside whatever
                            // destination was produced, including a sequence-numbered CES file.
                            if (bGenerateMetaDataFile(sFinalDestinationPath + ".gsxml", false, "", isColdSt, null, OCRVal))
                                FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                            else
                            {
                                //all exceptions are already catched in the method
                            }


                        }
                        else
                        {
                            // Without metadata generation, CES still records the encrypted file's
                            // hash, sequence number and source path through oCSHandler.
                            if (bCESEnabled)
                            {
                                string sEncryptedFileHash = sCalculateEncryptedFileHash(sFinalDestinationPath);
                                // The record path is the dedup temp folder plus the destination
                                // name, the source extension and ._gsxml. For abc and .pdf that
                                // gives <DeDupTempFolderPath>\abc.pdf._gsxml.
                                CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, sDestination) + fsiFile.Extension + "._gsxml", sEncryptedFileHash, fileSequence, fsiFile.FullName, sFileIDFromServer);

                            }
                            // Raised after the optional CES record is written, always with NoError
                            // and the pre-duplicate flag false.
                            FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                        }
                        // finish File Generation
                        bAborted = false;

                    }
                    catch (IOException ioException)
                    {
                        #region "Catch  handler - Disk full handling"

                        // This IOException catch has no return. After the finally, control reaches
                        // the return of the destination path at the end of the method.
                        long HRForException = Marshal.GetHRForException(ioException) & 0xFFFF;
                        if (HRForException == ERROR_HANDLE_DISK_FULL_LONG || HRForException == ERROR_DISK_FULL_LONG)
                        {
                            CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   Exception while Copying File: " + fsiFile.FullName + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                            try
                            {
                                if (streamDest != null)
                                    streamDest.Close();
                                if (streamFileStream != null)
                                    streamFileStream.Close();
                                if (streamSourceFile != null)
                                    streamSourceFile.Close();

                                // streamSourceFile is not nulled here, so the finally closes it
                                // again and deletes its temp file.
                                streamDest = null;
                                streamFileStream = null;

                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                            }
                            catch { }

                            BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, ioException.Message, null, null);
                        }

                        if (HRForException == ERROR_HANDLE_DISK_FULL_LONG || HRForException == ERROR_DISK_FULL_LONG)
                            FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                        else
                            FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);


                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiFile.FullName + ioException.Message, ioException);

                        if (streamDest != null)
                            streamDest.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        if (streamSourceFile != null)
                            streamSourceFile.Close();
                        streamDest = null;
                        streamFileStream = null;

                        // Removes the destination if the disk-full branch has not already done so.
                        vDeleteFailedFile(sFinalDestinationPath);
                        bAborted = false;
                        #endregion
                    }
                    catch (Exception generalException)
                    {
                        // Remaining failures report Exception, remove the destination and return
                        // its path.
                        FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.Exception, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiFile.FullName + generalException.Message, generalException);

                        if (streamDest != null)
                            streamDest.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        if (streamSourceFile != null)
                            streamSourceFile.Close();

                        vDeleteFailedFile(sFinalDestinationPath);
                        bAborted = false;
                        return sFinalDestinationPath;
                    }
                    finally
                    {
                        if (streamDest != null)
                            streamDest.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        // Closing the temp stream before deleting its file lets the delete
                        // proceed.
                        if (streamSourceFile != null)
                        {
                            streamSourceFile.Close();
                            // The temp name hashes fsiFile.FullName, the same string
                            // streamCompressFile received, so the right file is deleted.
                            ZlpIOHelper.DeleteFile(Settings.GetInstance()._DalvoniaPaths.CESTempFolder + Platform.ComputeHash(fsiFile.FullName));
                        }
                        streamDest = null;
                        streamFileStream = null;
                        streamSourceFile = null;

                        CoreStaticMembers.ologger.LogToFile("END COMPRESSION  FILE :" + fsiFile.FullName, GenieLog.LogActionStatus.LogStatusInfo);
                    }

                    // Normal completion and the IOException catch both return the destination path
                    // from here.
                    return sFinalDestinationPath;
                } 
                finally
                {
                    // Clears the current file so that vAbortFile stops matching it.
                    fsiSourceFile = null;
                }
            }
        }
        /// <summary>
        /// CES-aware variant of the path-pair overload. It reads sVolumePath but names and reports
        /// sFileName, and it has no oversized-file shortcut. On CES it follows the same extension
        /// rules as the FileSystemInfo overload. It reads through an IStream or a long-path
        /// FileStream and pre-compresses through the stream-taking streamCompressFile overloads.
        /// </summary>
        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oFileProcessingLock)
            {
                try
                {
                    // Per-run resets as in the other overloads. This variant writes no BEGIN log
                    // line.
                    dtiCheckFreeSpaceTime = new DateTime(0);
                    // fsiSourceFile is sFileName, which abort matching, progress scaling and the
                    // temp-file hash all use.
                    fsiSourceFile = new ZlpFileInfo(sFileName);
                    bAbrotFileCalled = false;
                    bIsStreamableFile = false;
                    // Same rule lookup and compression decision as the string overload before CES
                    // overrides them.
                    FilesExtensions oStreamExtension = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), DicStreamingRulesExtensionsTypes);
                    bool bSkipCompression = !CompressFile(oStreamExtension, fsiSourceFile, bIsEncrypted);


                    if (oStreamExtension != null)
                        bIsStreamableFile = oStreamExtension.bIsStreamable && bSkipCompression;

                    if (fsiSourceFile.Length <= 1024 && !bIsEncrypted)
                        bIsStreamableFile = bSkipCompression = true;

                    if (bCopyOnly)
                        bSkipCompression = true;

                    // Sequence 0 unless CES supplies one below.
                    long fileSequence = 0;
                    bool bCESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                    if (bCESEnabled)
                    {
                        bSkipCompression = false;
                        fileSequence = CoreStaticMembers.oCSHandler.FileSequeceONHD;
                    }
                    if (!bCompressOnly)
                    {
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                    }


                    // Files of any size are processed. No empty-destination branch exists in this
                    // variant.
                    string sFinalDestinationPath = string.Empty;
                    if (!bCESEnabled)
                    {
                        sFinalDestinationPath = ZlpPathHelper.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiSourceFile.Name : sDestination + fsiSourceFile.Extension);
                    }

                    else
                    {
                        // The CES destination is the sequence number, and a missing parent folder
                        // is created with errors ignored.
                        sFinalDestinationPath = ZlpPathHelper.Combine(sDestinationFolderPath, fileSequence.ToString());
                        try
                        {
                            if (!ZlpIOHelper.DirectoryExists(ZlpPathHelper.GetParentPath(sFinalDestinationPath).ToString()))
                            {
                                ZlpIOHelper.CreateDirectory(ZlpPathHelper.GetParentPath(sFinalDestinationPath).ToString());
                            }
                        }
                        catch (Exception) { }
                    }
                    // Long-path FileStream. On the pre-compression path it is handed to
                    // streamCompressFile and still closed here in finally.
                    System.IO.FileStream streamFileStream = null;
                    ComStreamWrapper sourceCSW = null;
                    IStream iSourceStream = null;
                    // Temp archive stream from the stream-taking streamCompressFile overloads.
                    System.IO.FileStream streamSourceFile = null;
                    ZipWriter writer = null;


                    FileStream streamDest = null;

                    sHash = string.Empty;
                    if (!bCompressOnly)
                    {
                        mreHashCalculated.Reset();
                        mreBufferRead.Reset();
                    }
                    // When true, the online password is used for AES. When false,
                    // sEncryptionPassWord is used.
                    bool encrypt = false;
                    try
                    {

                        // Without CES the reader choice matches the string overload: by path
                        // length only.
                        if (!bCESEnabled)
                        {
                            if (sVolumePath.Length > 250)
                            {
                                streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                sourceCSW = new ComStreamWrapper(streamFileStream);
                            }
                            else
                            {
                                SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                sourceCSW = new ComStreamWrapper(iSourceStream);
                            }
                        }
                        else
                        {
                            // With CES and a rule, the same three-way decision as the
                            // FileSystemInfo overload, here with the long-path choice inside each
                            // branch.
                            if (oStreamExtension != null)
                            {
                                //to check extension if file will go to streaming path
                                if (!Settings.GetInstance()._Configurations.EnableStream || !oStreamExtension.bGenerateThumbnail || !Settings.NeedGenerateThumb(fsiSourceFile.Length))
                                {

                                    // First rule branch: streaming off, no thumbnail, or
                                    // NeedGenerateThumb declines. Read directly and encrypt with
                                    // the online password.
                                    if (sVolumePath.Length > 250)
                                    {
                                        streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                        sourceCSW = new ComStreamWrapper(streamFileStream);
                                    }
                                    else
                                    {
                                        SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                        sourceCSW = new ComStreamWrapper(iSourceStream);
                                    }
                                    // Marks the online password for the AES header.
                                    encrypt = true;
                                }
                                else if ((oStreamExtension.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length)) || oStreamExtension.bIsStreamable)
                                {
                                    // Streamable or accepted-thumbnail files are read directly
                                    // with the local password.
                                    if (sVolumePath.Length > 250)
                                    {
                                        streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                        sourceCSW = new ComStreamWrapper(streamFileStream);
                                    }
                                    else
                                    {
                                        SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                        sourceCSW = new ComStreamWrapper(iSourceStream);
                                    }
                                }
                                else if (bIsEncrypted)//encryption can only be done after compression
                                {
                                    if (sVolumePath.Length > 250)
                                    {
                                        streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                        sourceCSW = new ComStreamWrapper(streamFileStream);
                                    }
                                    else
                                    {
                                        SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                        sourceCSW = new ComStreamWrapper(iSourceStream);
                                    }
                                    encrypt = true;
                                }
                                else if (sVolumePath.Length > 250)
                                {
                                    // Long path: the opened FileStream is compressed into the temp
                                    // file, and streamFileStream stays set so that this method's
                                    // finally closes it.
                                    streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                    streamSourceFile = streamCompressFile(streamFileStream, fsiSourceFile.FullName);
                                }
                                else
                                {
                                    // Short path: the IStream from SHCreateStreamOnFile is
                                    // compressed. The temp name hashes fsiSourceFile.FullName,
                                    // matching the delete in finally.
                                    SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                    streamSourceFile = streamCompressFile(iSourceStream, fsiSourceFile.FullName);
                                }
                            }
                            else if (bIsEncrypted)//encryption can only be done after compression
                            {
                                // No rule and encryption on: read directly and encrypt with the
                                // online password.
                                if (sVolumePath.Length > 250)
                                {
                                    streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                    sourceCSW = new ComStreamWrapper(streamFileStream);
                                }
                                else
                                {
                                    SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                    sourceCSW = new ComStreamWrapper(iSourceStream);
                                }
                                encrypt = true;
                            }
                            else if (sVolumePath.Length > 250)
                            {
                                // No rule and encryption off: pre-compress from a long-path
                                // FileStream.
                                streamFileStream = new ZlpFileInfo(sVolumePath).OpenRead();
                                streamSourceFile = streamCompressFile(streamFileStream, fsiSourceFile.FullName);
                            }
                            else
                            {
                                // No rule, encryption off and a short path: pre-compress from the
                                // IStream.
                                SharedWin32.SHCreateStreamOnFile(sVolumePath, STGM_READ_SHARE_DENY_WRITE, ref iSourceStream);
                                streamSourceFile = streamCompressFile(iSourceStream, fsiSourceFile.FullName);
                            }
                        }
                        // The destination is opened after the source and any pre-compression pass
                        // have finished.
                        streamDest = new ZlpFileInfo(sFinalDestinationPath).OpenCreate();

                        // Under CES this is always true, and AES is added below.
                        if (!bSkipCompression)
                        {
                            ZipItemLocalHeader fileHeader = new ZipItemLocalHeader()
                            {
                                CompressionLevel = Xceed.Compression.CompressionLevel.Normal,
                                CompressionMethod = Xceed.Compression.CompressionMethod.Deflated,
                                FileName = "\\" + fsiSourceFile.Name
                            };

                            // WinZipAes is applied to every CES file and to every encrypted file.
                            if (bIsEncrypted | bCESEnabled)
                            {
                                fileHeader.EncryptionMethod = EncryptionMethod.WinZipAes;
                                // encrypt picks the online or local password, as in the other CES
                                // variants.
                                fileHeader.EncryptionPassword = encrypt ? Settings.GetInstance()._OnlineSettings.EncryptionPassword : sEncryptionPassWord;
                            }

                            writer = new ZipWriter(streamDest, true);
                            writer.DefaultPasswordTextEncoding = Encoding.UTF8;
                            writer.WriteItemLocalHeader(fileHeader);
                        }
                    }
                    catch (FileNotFoundException fnfEx)
                    {
                        // Logs first, then closes the streams, sets bAborted and reports
                        // SrcNotFound. The destination path is still returned.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fnfEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        // bAborted is false for every setup failure in this variant.
                        bAborted = false;

                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                        return sFinalDestinationPath;
                    }
                    catch (UnauthorizedAccessException uaeEx)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + uaeEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;

                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                        return sFinalDestinationPath;
                    }
                    catch (Win32Exception win32ex) when (win32ex.NativeErrorCode == SharedWin32.ERROR_FILE_NOT_FOUND)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;

                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                        return sFinalDestinationPath;
                    }
                    catch (Win32Exception win32Ex) when (win32Ex.NativeErrorCode == SharedWin32.ERROR_ACCESS_DENIED)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32Ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;

                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                        return sFinalDestinationPath;
                    }
                    catch (IOException ioEx)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        bAborted = false;

                        // Other setup IOExceptions report ReadingError. This variant deletes no
                        // destination on this path.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                        return sFinalDestinationPath;
                    }

                    try
                    {
                        long lnBytesProcessed = 0;

                        // Reset after any pre-compression pass, which used the same buffer and
                        // statics.
                        buffer = new byte[nCopyBufferSize];

                        nBytesRead = 0;
                        bIsFinalBlock = false;
                        // No reader means the pre-compression failed or was paused. This reports
                        // ReadingError and returns empty with bAborted true.
                        if ((sourceCSW == null && streamSourceFile == null) || streamDest == null)
                        {
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                            CoreStaticMembers.ologger.LogToFile("Exception while Copying ... one of the readers /writers ins NULL", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                            if (streamDest != null)
                                streamDest.Close();
                            if (sourceCSW != null)
                                sourceCSW.Close();
                            if (streamSourceFile != null)
                                streamSourceFile.Close();
                            if (streamFileStream != null)
                                streamFileStream.Close();

                            // Marks the run as aborted so that the caller does not treat the empty
                            // path as a finished file.
                            bAborted = true;
                            return string.Empty;
                        }

                        if (!bCompressOnly)
                        {
                            // The hash thread starts only after the reader check.
                            oHashClculatorThread = new Thread(vCalculateFileHash);
                            oHashClculatorThread.Start(oHashGenerator);
                        }

                        // Same block order as the other loops.
                        while (true)
                        {
                            ThMonitor();
                            if (bOperationPaused)
                            {
                                CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.LogStatusInfo);
                                // vPause gives bAborted true. vAbortFile gives false and clears
                                // the pause flag.
                                if (!bAbrotFileCalled)
                                    bAborted = true;
                                else
                                {
                                    bAborted = false;
                                    bOperationPaused = false;
                                }
                                try
                                {
                                    streamDest.Close();
                                    if (sourceCSW != null)
                                        sourceCSW.Close();
                                    if (streamSourceFile != null)
                                        streamSourceFile.Close();
                                    if (streamFileStream != null)
                                        streamFileStream.Close();
                                    ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                }
                                catch
                                {
                                    //HEre we silent any exception like access volume shadow copy, slient exception and will complete the backup with useless thumb
                                }
                                // A pause returns an empty string after deleting the partial
                                // destination.
                                return string.Empty;
                            }


                            // sourceCSW is set on direct reads, and the temp archive stream is
                            // read otherwise.
                            if (sourceCSW != null)
                            {
                                nBytesRead = sourceCSW.Read(buffer, 0, buffer.Length);
                            }
                            else
                                nBytesRead = streamSourceFile.Read(buffer, 0, buffer.Length);
                            if (nBytesRead <= 0)
                                bIsFinalBlock = true;

                            if (!bCompressOnly)
                            {
                                mreBufferRead.Set();
                            }


                            if (bIsFinalBlock)
                                break;
                            else
                            {
                                if (!bSkipCompression)
                                    writer.WriteItemData(buffer, 0, nBytesRead);
                                else
                                    streamDest.Write(buffer, 0, nBytesRead);
                            }


                            lnBytesProcessed = lnBytesProcessed + nBytesRead;

                            // Throttled disk check on the destination drive. A full disk deletes
                            // the partial destination and reports DiskFull.
                            if (bDiskOutOfSpace())
                            {
                                CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, "DISK FUll", null, null);

                                if (streamDest != null)
                                    streamDest.Close();
                                if (sourceCSW != null)
                                    sourceCSW.Close();
                                if (streamSourceFile != null)
                                    streamSourceFile.Close();
                                if (streamFileStream != null)
                                    streamFileStream.Close();

                                streamDest = null;
                                sourceCSW = null;
                                // The finally skips nulled streams. streamFileStream keeps its
                                // reference and is closed again there.
                                streamSourceFile = null;

                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                                bAborted = false;
                                return sFinalDestinationPath;
                            }

                            // Progress for the reported name, scaled by the original file length.
                            ReportedProgressEvent(fsiSourceFile.FullName, (Convert.ToDouble(lnBytesProcessed) / Convert.ToDouble(fsiSourceFile.Length)) * 100, 100);

                            if (!bCompressOnly)
                            {
                                mreHashCalculated.WaitOne();
                            }
                        }

                        // finish file writing and compression
                        if (writer != null)
                            writer.CloseZipFile();


                        if (streamDest != null)
                            streamDest.Close();

                        if (sourceCSW != null)
                            sourceCSW.Close();
                        if (streamSourceFile != null)
                            streamSourceFile.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        // Join before metadata so that sHash is available.
                        if (!bCompressOnly)
                        {
                            oHashClculatorThread.Join();
                        }

                        // generate meta data only OR send it for other encryption
                        if (bGenerateMetaData)
                        {

                            // Cold-storage status only when a validator is supplied.
                            bool isColdSt = false;
                            if (CSVal != null)
                            {
                                isColdSt = CSVal.IsColdStorageFile(fsiSourceFile.FullName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                                isColdSt = Settings.ValidateColdStorageitem(isColdSt);
                            }

                            // Metadata beside the destination, with no ExtraFileInfo.
                            if (bGenerateMetaDataFile(sFinalDestinationPath + ".gsxml", false, "", isColdSt, null, OCRVal))
                                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                            else
                            {
                                //all exceptions are already catched in the method
                            }


                        }
                        else
                        {
                            // Without metadata generation, CES writes its own record through
                            // oCSHandler.
                            if (bCESEnabled)
                            {
                                // MD5 of the finished encrypted destination, uppercased, or empty
                                // if it cannot be read.
                                string sEncryptedFileHash = sCalculateEncryptedFileHash(sFinalDestinationPath);
                                // The record goes to the dedup temp folder under the destination
                                // name plus the source extension and ._gsxml.
                                CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, sDestination) + fsiSourceFile.Extension + "._gsxml", sEncryptedFileHash, fileSequence, fsiSourceFile.FullName, sFileIDFromServer);

                            }
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.NoError, false);
                        }
                        // finish File Generation
                        bAborted = false;

                    }
                    catch (IOException ioException)
                    {
                        #region "Catch  handler - Disk full handling"

                        // Disk-full detection from the HRESULT's low 16 bits, as in the other
                        // overloads.
                        long HRForException = Marshal.GetHRForException(ioException) & 0xFFFF;
                        if (HRForException == ERROR_HANDLE_DISK_FULL_LONG || HRForException == ERROR_DISK_FULL_LONG)
                        {
                            CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   Exception while Copying File: " + fsiSourceFile.FullName + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                            try
                            {
                                if (streamDest != null)
                                    streamDest.Close();
                                if (sourceCSW != null)
                                    sourceCSW.Close();
                                if (streamFileStream != null)
                                    streamFileStream.Close();

                                streamDest = null;
                                sourceCSW = null;

                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                                ZlpIOHelper.DeleteFile(sFinalDestinationPath);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sFinalDestinationPath + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                            }
                            catch { }

                            BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, ioException.Message, null, null);
                        }

                        if (HRForException == ERROR_HANDLE_DISK_FULL_LONG || HRForException == ERROR_DISK_FULL_LONG)
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                        else
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.ReadingError, false);




                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + ioException.Message, ioException);

                        // The finally block closes the other streams.
                        if (streamDest != null)
                            streamDest.Close();
                        // Removes the destination if it is still present.
                        vDeleteFailedFile(sFinalDestinationPath);
                        bAborted = false;

                        #endregion
                    }
                    catch (Exception generalException)
                    {
                        // Reports Exception and logs. Control continues to the final return, which
                        // gives the destination path.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.Exception, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + generalException.Message, generalException);
                        // No cleanup happens here. The finally block closes the streams.
                        bAborted = false;
                    }
                    finally
                    {
                        // Closes whatever the main phase left open and deletes the temp archive if
                        // one was made.
                        if (streamDest != null)
                            streamDest.Close();
                        if (sourceCSW != null)
                            sourceCSW.Close();
                        // The temp stream is closed before its file is deleted.
                        if (streamSourceFile != null)
                        {
                            streamSourceFile.Close();
                            // The temp name uses the hash of fsiSourceFile.FullName, matching the
                            // name streamCompressFile built.
                            ZlpIOHelper.DeleteFile(Settings.GetInstance()._DalvoniaPaths.CESTempFolder + Platform.ComputeHash(fsiSourceFile.FullName));
                        }
                        if (streamFileStream != null)
                            streamFileStream.Close();
                        streamDest = null;
                        sourceCSW = null;
                        streamSourceFile = null;
                    }

                    // Every path that does not return early ends here with the destination path.
                    return sFinalDestinationPath;
                } 
                finally
                {
                    fsiSourceFile = null;
                }
            }
        }
        // what to do when meta data file generation failes
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null,LanreNor.DataSelectionScaner.OCRValidator OCRVal = null)

        {
            // Builds an OnlineApi/GSXml document describing the source: paths, sizes, MD5, times,
            // attributes, flags, drive type and optional OCR data. Most values are also mirrored
            // into oOnlineFile. It returns false without writing when sHash is empty, unless the
            // block-level exception applies. On any exception it raises an Exception completion
            // and returns false. fsiSourceFile must be set, so it runs only inside a processing
            // call.
            try
            {
                #region "BackupResult GS Xml Generation"

                // A new OnlineFile per call. The CES callers pass it to vGenerateMetaDataForFile
                // right after this returns true.
                oOnlineFile = new OnlineFile();
                // When true, lets the XML be saved even though sHash is empty.
                bool bloglocblock = false;
                // Flag set that is combined into the Flags element further down.
                FileFlags flags = new FileFlags();
                flags.IsEncrypted = bIsEncrypted;
                // Raw, streamable files are flagged as not compressed. A 900-byte unencrypted file
                // gives IsCompressed false.
                flags.IsCompressed = !bIsStreamableFile;
                // The hybrid flag comes from global configuration, not from the file.
                flags.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup;
                // Evaluated only when ExtraFileInfo is given. It reads flags.IsBlockLevel as it
                // stands at this point, before the block-level values are copied in below. Without
                // ExtraFileInfo it stays false.
                if (ExtraFileInfo != null)
                {
                    bloglocblock = !flags.IsBlockLevel;
                }
                // create the xml dom

                XmlDocument doc = new XmlDocument();

                // XML declaration for version 1.0 in UTF-8.
                XmlNode rootNode = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                doc.AppendChild(rootNode);
                // Root element OnlineApi. Every data element goes into its single GSXml child.
                XmlElement rootElement = doc.CreateElement("OnlineApi");
                doc.AppendChild(rootElement);
                XmlElement gsElement = doc.CreateElement("GSXml");
                rootElement.AppendChild(gsElement);


                // create the source path element and set the value
                XmlElement child1 = null;
                child1 = doc.CreateElement("SourcePath");
                // SourcePath is the backup cache folder plus the metadata file name without its
                // last extension. D:\Dest\abc.pdf.gsxml gives <BackupCacheFolderPath>\abc.pdf.
                string sFileSource = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, ZlpPathHelper.GetFileNameWithoutExtension(sMetaDataFilePath));

                // we applied this code because when CBT is enabled we back up all the file
                if (ExtraFileInfo != null && ExtraFileInfo.bIsBlockLevel && !ExtraFileInfo.bIsBlockSource)
                {
                    // For a block-level file that is not a block source, the caller's
                    // sVolumeSource is overwritten with the file's own path, so VssPath below
                    // records that path.
                    ExtraFileInfo.sVolumeSource = ExtraFileInfo.SourceFileInfo.FullName;
                }

                // The cache-relative path, not the real source path, goes into SourcePath.
                child1.InnerText = sFileSource;

                gsElement.AppendChild(child1);
                // The same value is mirrored into the OnlineFile.
                oOnlineFile.FileSource = sFileSource;

                //sourcePath Element


                // create the destination path element and set the value
                XmlElement child2 = doc.CreateElement("DestinationPath");
                string destination;
                // Starts from the physical path of the source as resolved by PathHelper.
                destination = LanreNor.PathHelper.GetWindowsPhysicalPath(fsiSourceFile.FullName);
                // C:\Docs\a.txt becomes C/Docs/a.txt: separators become slashes, and every colon
                // is removed, not only the drive colon.
                child2.InnerText = destination.Replace(Path.DirectorySeparatorChar, '/').Replace(":", ""); //replaces '\' with '/' and removes ':' from destinationPath;
                gsElement.AppendChild(child2);
                oOnlineFile.FileDestination = child2.InnerText;

                // Create IsSystemFile element and set value
                XmlElement child3 = doc.CreateElement("IsSystemFile");
                // IsSystemFile is always written as False here.
                child3.InnerText = "False";
                gsElement.AppendChild(child3);
                // The three OnlineFile fields are set to the same fixed values again after
                // IsThumbnail.
                oOnlineFile.IsSystemFile = false;
                oOnlineFile.IsDalvoniaDataArchive = false;
                oOnlineFile.MachineKey = string.Empty;

                // IsThumbnail is always False in this method, and bIsThumbnail is not consulted.
                XmlElement child4 = doc.CreateElement("IsThumbnail");
                child4.InnerText = "False";
                gsElement.AppendChild(child4);
                oOnlineFile.IsSystemFile = false;
                oOnlineFile.IsDalvoniaDataArchive = false;
                oOnlineFile.MachineKey = string.Empty;

                //Create File Size element and set the file size value

                long upload;
                // UploadSize is the source length, the same value as UncompressedSize, whether or
                // not the file was compressed.
                upload = fsiSourceFile.Length;
                XmlElement child5 = doc.CreateElement("UploadSize");

                child5.InnerText = upload.ToString();
                gsElement.AppendChild(child5);
                oOnlineFile.FileSize = upload;

                //Create File cost element and set the file size value (sama as file size)
                XmlElement child6 = doc.CreateElement("FileCost");
                // An explicit cost from the CompressorFileInfo overrides the source length when
                // bUseThisFileCost is set.
                if (ExtraFileInfo != null && ExtraFileInfo.bUseThisFileCost)
                {
                    child6.InnerText = ExtraFileInfo.nFileCost.ToString();
                }
                else
                {
                    child6.InnerText = fsiSourceFile.Length.ToString();
                }

                gsElement.AppendChild(child6);
                // The cost is parsed back from the element text, so both sources give the same
                // long value.
                oOnlineFile.FileCost = Convert.ToInt64(child6.InnerText);

                // UncompressedSize is always the source length.
                XmlElement child7 = doc.CreateElement("UncompressedSize");

                child7.InnerText = fsiSourceFile.Length.ToString();
                gsElement.AppendChild(child7);
                oOnlineFile.FileUnCompressedSize = fsiSourceFile.Length;

                // create File Hash element and set the file size value
                XmlElement child8 = doc.CreateElement("FileHash");
                // The MD5 text from the hash thread. It may be empty here when bloglocblock let
                // the call continue.
                child8.InnerText = sHash;
                gsElement.AppendChild(child8);
                oOnlineFile.FileHash = sHash;

                // create the file modification date element and set the file modification date value
                XmlElement child9 = doc.CreateElement("FileModificationDate");
                // Last-write time as a FILETIME count of 100-nanosecond UTC ticks, written as a
                // decimal string.
                child9.InnerText = fsiSourceFile.LastWriteTime.ToUniversalTime().ToFileTimeUtc().ToString();
                gsElement.AppendChild(child9);
                oOnlineFile.FileModifcationDate = fsiSourceFile.LastWriteTime.ToUniversalTime().ToFileTimeUtc();

                // create the file creation date element and set the file creation date  value
                XmlElement child10 = doc.CreateElement("FileCreationDate");
                // Creation time in the same FILETIME form.
                child10.InnerText = fsiSourceFile.CreationTime.ToUniversalTime().ToFileTimeUtc().ToString();
                gsElement.AppendChild(child10);
                oOnlineFile.FileCreationDate = fsiSourceFile.CreationTime.ToUniversalTime().ToFileTimeUtc();

                // create the file atributes element set value
                XmlElement child11 = doc.CreateElement("FileAttributes");
                // File attributes as their integer value; Archive alone gives 32.
                child11.InnerText = Convert.ToInt32(fsiSourceFile.Attributes).ToString();
                gsElement.AppendChild(child11);
                // The same attribute value is cast to uint for the OnlineFile.
                oOnlineFile.FilesAttributes = (uint)Convert.ToInt32(fsiSourceFile.Attributes);

                // create the callback path element and set the file full path value
                XmlElement child12 = doc.CreateElement("CallbackPath");
                // CallbackPath is the reported source path, which can differ from the path the
                // bytes were read from.
                child12.InnerText = fsiSourceFile.FullName;
                gsElement.AppendChild(child12);
                oOnlineFile.CallBackPath = fsiSourceFile.FullName;
                if (ExtraFileInfo != null)
                {
                    // Block-level flags come only from a CompressorFileInfo. IsRSync needs both
                    // the rsync and block-level markers.
                    flags.IsBlockLevel = ExtraFileInfo.bIsBlockLevel;
                    flags.IsRSync = (ExtraFileInfo.bIsBlockLevelRSync && ExtraFileInfo.bIsBlockLevel);
                    flags.IsBlockSource = (ExtraFileInfo.bIsBlockSource);
                }
                // addd if premium user
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                {
                    // Default language, replaced through the out parameter when the validator
                    // accepts the file.
                    var lang = Dalvonia.Core.OCR.Languages.LanguagesEnum.English;

                    // OCR data is added only when IntelligentAndOCR is on, a validator was passed,
                    // and it accepts the file.
                    if (OCRVal != null && OCRVal.ISOCRFile(fsiSourceFile.FullName, out lang, !Settings.GetInstance()._Configurations.DontFollowJunctions))
                    {
                        //check if it was removed because of our CBT or Delta (Optimized) backup
                        if (Settings.GetInstance()._OnlineSettings.IsOCRFile(fsiSourceFile.FullName)
                        && !bIsColdStorage)
                        {
                            flags.IsOCR = true;

                            // Add the OCR language to the backupresult 
                            XmlElement childOCRLang = doc.CreateElement("OCRLanguage");

                            // The language enum is written as its integer value.
                            childOCRLang.InnerText = ((int)lang).ToString();
                            gsElement.AppendChild(childOCRLang);

                            //adding the pages count to the gs-xml for pp tp display

                            XmlElement childOCRPagesCount = doc.CreateElement("OCRPageCount");
                            // The page count comes from PageCounter for the source path.
                            childOCRPagesCount.InnerText = LanreNor.PageCounter.GetInstance().GetPageCount(fsiSourceFile.FullName).ToString();
                            gsElement.AppendChild(childOCRPagesCount);

                        }
                        else
                        {
                            // The file passed the validator but is not in the online OCR list, or
                            // it is a cold-storage file.
                            flags.IsOCR = false;
                        }
                    }
                }

                // Add Drivetype to backupresults
                XmlElement child7OCR = doc.CreateElement("DriveType");
                // Drive type as the integer value of the enum returned for the source path.
                child7OCR.InnerText = ((int)LocalDrivesEnumHandler.ForceGetDriveType(fsiSourceFile.FullName)).ToString();
                gsElement.AppendChild(child7OCR);


                // Cold storage and OCR exclude each other: an OCR file is never flagged cold, even
                // if the validator said so.
                flags.IsColdStorage = bIsColdStorage && !flags.IsOCR;


                XmlElement child18 = doc.CreateElement("Flags");
                // The combined Flags value is written as text and copied to the OnlineFile.
                child18.InnerText = flags.Flags.ToString();
                gsElement.AppendChild(child18);
                oOnlineFile.FileFlags = flags.Flags;

                // Logs the combined flags under the cache-relative source path.
                CoreStaticMembers.ologger.LogToFile(string.Format("Flags for file: {0} = {1}", sFileSource, oOnlineFile.FileFlags));

                XmlElement child13 = doc.CreateElement("VssPath");
                // VssPath is the volume source when one is given. Otherwise it is the reported
                // source path.
                if (ExtraFileInfo != null && !string.IsNullOrEmpty(ExtraFileInfo.sVolumeSource))
                {
                    child13.InnerText = ExtraFileInfo.sVolumeSource;
                }
                else
                {
                    child13.InnerText = fsiSourceFile.FullName;
                }
                gsElement.AppendChild(child13);

                // Without a hash the document is not saved unless bloglocblock is set. A
                // compress-only run with no ExtraFileInfo therefore returns false here.
                if (string.IsNullOrEmpty(sHash) && !bloglocblock)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to Generate GSXMl For File: " + fsiSourceFile.FullName, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionWarning);
                    return false;
                }
                // Under CES the XML is saved only for block-level or block-source files, or when
                // no ExtraFileInfo is given. True is returned either way.
                if (Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                {
                    bool addtoPreDuplicate = true;
                    // A CompressorFileInfo that is neither block-level nor block source skips the
                    // save.
                    if (ExtraFileInfo != null && !ExtraFileInfo.bIsBlockLevel && !ExtraFileInfo.bIsBlockSource)
                    {
                        addtoPreDuplicate = false;
                    }
                    if (addtoPreDuplicate)
                    {
                        Settings.SaveXml(doc, sMetaDataFilePath);
                    }

#endregion
                }
                else
                {
                    // Without CES the document is always saved once the hash test has passed.
                    Settings.SaveXml(doc, sMetaDataFilePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure raises an Exception completion itself and returns false, which is
                // why the callers raise nothing on false.
                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.Exception, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + fsiSourceFile.FullName + ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                return false;
            }
        }

        /// <summary>
        /// Loads the plugin settings from Root/Settings child elements. A missing node or an
        /// unparsable number throws, which is caught here: the error event is raised synchronously
        /// and false is returned. Fields read before the failure keep their new values.
        /// </summary>
        public bool bSetSettings(XmlDocument xdocSettings)
        {

            // Must succeed before processing, because it supplies nCopyBufferSize and the
            // destination folder.
            try
            {
                // read the specified settings
                nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                sDestinationFolderPath = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText;
                // Booleans are true only for the exact text True. Values such as true, TRUE or 1
                // give false.
                bPreserveSourceFileName = xdocSettings.SelectSingleNode("Root/Settings/PreserveSourceFileName").InnerText == "True" ? true : false;
                bIsEncrypted = xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True" ? true : false;
                nCompressionLevel = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CompressionLevel").InnerText);
                // The local AES password for CES files that do not use the online password.
                sEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText;
                // Replaces the 500 MiB default free-space threshold.
                lDiskSpaceLimit = Convert.ToInt64(xdocSettings.SelectSingleNode("Root/Settings/DiskSpaceLimit").InnerText);
                return true;
            }
            catch (Exception ex)
            {
                // Raised synchronously here, unlike the disk-full notifications, which use
                // BeginInvoke.
                BakupPluginErrorOcurredEvent(LanreNor.DalvoniaErrorCodes.SettingsException, ex.Message);

                return false;
            }
        }

        #endregion

        #region "Operation and Error Events"
        /// <summary>
        /// Declared for the interface. The processing methods never raise it.
        /// </summary>
        public event ReportSpeed ReportedSpeedEvent;
        /// <summary>
        /// Raised once per written block with the percentage of source bytes processed and a fixed
        /// 100.
        /// </summary>
        public event ReportProgress ReportedProgressEvent;
        /// <summary>
        /// Raised with the reported source path, a DalvoniaErrorCodes status and the pre-duplicate
        /// flag. It is not raised when a pause or abort ends the file.
        /// </summary>
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        /// <summary>
        /// Raised for settings errors, and asynchronously through BeginInvoke for disk-full
        /// conditions.
        /// </summary>
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
        #endregion

        #region "Helper methods"

        /// <summary>
        /// Method to calculate the buffer hash
        /// </summary>
        /// <param name="oHashGenerator"></param>
        private void vCalculateFileHash(object oHashGenerator)
        {
            // Invariant culture for this thread, so the digest text does not depend on the
            // machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            // The generator arrives as the thread's start argument, so this thread keeps using it
            // even if the field is later replaced.
            HashGenerator oLocalHashGenerator = (HashGenerator)oHashGenerator;
            // Each pass waits for a block, hashes nBytesRead bytes of the shared buffer and
            // signals back. It exits after the final block.
            while (true)
            {
                // Woken once per Read by the copy loop. It must not return before the loop has
                // filled buffer and nBytesRead.
                mreBufferRead.WaitOne();
                // The final call passes the zero-byte block with bIsFinalBlock true, which lets
                // the generator finish the digest.
                oLocalHashGenerator.vComputeSubHash(buffer, nBytesRead, bIsFinalBlock);
                mreBufferRead.Reset();
                if (bIsFinalBlock)
                {
                    // sHash is written before the last signal and before the thread ends, so it is
                    // set by the time the loop's Join returns.
                    sHash = oLocalHashGenerator.ToString();
                    mreHashCalculated.Set();
                    break;
                }
                else
                {
                    // Releases the copy loop to read the next block into the same buffer.
                    mreHashCalculated.Set();
                }
            }
        }

        /// <summary>
        /// Requests a pause of the current file. The loop sees it at the next block, deletes the
        /// partial output and reports bAborted true. The flag stays set until vResume, so a file
        /// started in the meantime stops at its first block.
        /// </summary>
        public void vPause()
        {
            bAbrotFileCalled = false;
            bOperationPaused = true;
        }

        /// <summary>
        /// Clears the pause flag only. A file already stopped by the pause is not restarted.
        /// </summary>
        public void vResume()
        {
            bOperationPaused = false;
        }

        /// <summary>
        /// Called once per block in every loop. In TurboMode it returns at once; otherwise it
        /// sleeps 50 ms. With a 64 KiB buffer a 1 MiB file takes 16 blocks, about 0.8 s of added
        /// sleep.
        /// </summary>
        public void ThMonitor()
        {
            // Turbo mode skips the delay completely.
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
            {
                return;
            }
            Thread.Sleep(50);
        }

        /// <summary>
        /// Measures free space at most once every 10 seconds, and returns false between checks and
        /// on any error. The forced variant, used by streamCompressFile, measures the system drive;
        /// otherwise the destination folder's drive is measured.
        /// </summary>
        private bool bDiskOutOfSpace(bool bForceCheckSystemDrive = false)
        {
            try
            {
                // Against dtiCheckFreeSpaceTime of DateTime(0) the elapsed time is enormous, so
                // the first call of each file always measures.
                var dt = DateTime.Now;
                var internal1 = dt - this.dtiCheckFreeSpaceTime;
                // The 10-second throttle window.
                TimeSpan checkTimeInterval = new TimeSpan(0, 0, 10);
                if (internal1 >= checkTimeInterval)
                {
                    long nAvailableFreeSpace;
                    bool result = false;
                    if (!result && bForceCheckSystemDrive)
                    {
                        // Drive root of the system directory, for the temporary compression pass.
                        string sSystemDrive = ZlpPathHelper.GetPathRoot(Environment.SystemDirectory);
                        nAvailableFreeSpace = new DriveInfo(sSystemDrive + Path.DirectorySeparatorChar).AvailableFreeSpace;
                    }
                    else
                    {
                        // Drive root of the destination folder, for the main copy loops.
                        string sDestinationDrive = ZlpPathHelper.GetPathRoot(sDestinationFolderPath);
                        nAvailableFreeSpace = new DriveInfo(sDestinationDrive + Path.DirectorySeparatorChar).AvailableFreeSpace;
                    }
                    this.dtiCheckFreeSpaceTime = DateTime.Now;
                    // The timestamp is updated only after a measurement. Free space equal to the
                    // limit counts as full, so 524288000 bytes free with the default limit returns
                    // true.
                    return nAvailableFreeSpace <= lDiskSpaceLimit;
                }
                else
                    return false;
            }
            catch
            {
                // A failed measurement, for example from an unreadable drive root, is treated as
                // enough space.
                return false;
            }
        }


        /// <summary>
        /// MD5 over the whole finished destination file, returned as uppercase text. It returns an
        /// empty string if the file cannot be opened or read.
        /// </summary>
        private string sCalculateEncryptedFileHash(string sEncryptedFilePath)
        {
            System.IO.FileStream fsEncryptedFileStream = null;
            try
            {
                // Replaces the shared oHashGenerator field with a fresh MD5 instance for this
                // whole-file pass.
                oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                fsEncryptedFileStream = new ZlpFileInfo(sEncryptedFilePath).OpenRead();
                oHashGenerator.byteArrComputeHash(fsEncryptedFileStream);
                // Uppercased, so it can differ in case from sHash, which is not uppercased.
                return oHashGenerator.ToString().ToUpper();
            }
            catch (Exception)
            {
                // Errors are swallowed. Callers pass the empty result on to the CES metadata.
                return string.Empty;
            }
            finally
            {
                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
            }
        }

        /// <summary>
        /// Compresses a whole file, read by path, into a temporary ZIP in CESTempFolder named by
        /// Platform.ComputeHash(sFilePath) in decimal. It returns that file's stream rewound to the
        /// start. The caller must close it and delete the file by recomputing the same name. It
        /// returns null on failure, pause or disk full, having raised a completion event in every
        /// case except the pause.
        /// </summary>
        private FileStream streamCompressFile(string sFilePath, string sOriginalFilePath = null)
        {

            FileStream fsEncryptedFileStream = null;
            FileStream streamFileStream = null;
            ZipWriter writer = null;
            // This local sDestinationFolderPath shadows the field, so the temp file goes to
            // CESTempFolder rather than the backup destination.
            string sDestinationFolderPath = Settings.GetInstance()._DalvoniaPaths.CESTempFolder;
            string sTempDestinationStreamCompressedFile;
            // The folder string is joined to the decimal hash with no separator added.
            ulong hashOfName = Platform.ComputeHash(sFilePath);
            sTempDestinationStreamCompressedFile = sDestinationFolderPath + hashOfName.ToString();
            try
            {
                streamFileStream = new ZlpFileInfo(sFilePath).OpenRead();

                // The temp file is opened only after the source has opened.
                fsEncryptedFileStream = new ZlpFileInfo(sTempDestinationStreamCompressedFile).OpenCreate();
                // The ZIP item uses the name from sOriginalFilePath when given, so a file read
                // from another path is stored under its original name.
                ZipItemLocalHeader fileHeader = new ZipItemLocalHeader()
                {
                    CompressionLevel = Xceed.Compression.CompressionLevel.Normal,
                    CompressionMethod = Xceed.Compression.CompressionMethod.Deflated,
                    FileName = "\\" + (string.IsNullOrEmpty(sOriginalFilePath) ? ZlpPathHelper.GetFileNameFromFilePath(sFilePath) : ZlpPathHelper.GetFileNameFromFilePath(sOriginalFilePath))
                };

                // The finished ZIP stays in fsEncryptedFileStream, which this method returns.
                writer = new ZipWriter(fsEncryptedFileStream, true);
                writer.DefaultPasswordTextEncoding = Encoding.UTF8;
                writer.WriteItemLocalHeader(fileHeader);
            }
            catch (FileNotFoundException fnfEx)
            {
                // The setup catches report sFilePath, the path being read, which can differ from
                // the name the calling overload reports.
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fnfEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamFileStream != null)
                    streamFileStream.Close();
                return null;
            }
            catch (UnauthorizedAccessException uaeEx)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + uaeEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamFileStream != null)
                    streamFileStream.Close();

                return null;
            }
            catch (Win32Exception win32ex) when (win32ex.NativeErrorCode == SharedWin32.ERROR_FILE_NOT_FOUND)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamFileStream != null)
                    streamFileStream.Close();

                return null;
            }
            catch (Win32Exception w32Ex) when (w32Ex.NativeErrorCode == SharedWin32.ERROR_ACCESS_DENIED)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + w32Ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamFileStream != null)
                    streamFileStream.Close();

                return null;
            }
            catch (IOException ioEx)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamFileStream != null)
                    streamFileStream.Close();

                return null;
            }

            // Single-threaded copy into the ZIP. No hash thread runs during this pass.
            try
            {
                long lnBytesProcessed = 0;

                // This pass reuses the instance buffer and the static counters. The calling
                // overload reallocates and resets them afterwards.
                buffer = new byte[nCopyBufferSize];

                nBytesRead = 0;
                bIsFinalBlock = false;

                if (streamFileStream != null && fsEncryptedFileStream != null)
                {
                    // Set when the forced system-drive check reports low space, ending the loop.
                    bool bDiskFull = false;

                    while (true)
                    {
                        ThMonitor();
                        // A pause deletes the temp file and returns null without a completion
                        // event. The caller then finds no reader and reports ReadingError.
                        if (bOperationPaused)
                        {

                            CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.LogStatusInfo);
                            try
                            {
                                fsEncryptedFileStream.Close();
                                streamFileStream.Close();

                                ZlpIOHelper.DeleteFile(sTempDestinationStreamCompressedFile);
                            }
                            catch
                            {
                                //HEre we silent any exception like access volume shadow copy, slient exception and will complete the backup with useless thumb
                            }
                            // Null tells the caller that no temp archive exists.
                            return null;
                        }


                        // A plain FileStream read. Zero bytes marks the end of the source.
                        nBytesRead = streamFileStream.Read(buffer, 0, buffer.Length);





                        if (nBytesRead <= 0)
                            bIsFinalBlock = true;


                        if (bIsFinalBlock)
                            break;
                        else

                            writer.WriteItemData(buffer, 0, nBytesRead);


                        lnBytesProcessed = lnBytesProcessed + nBytesRead;

                        // Progress is scaled by fsiSourceFile.Length, so the caller must set
                        // fsiSourceFile before calling.
                        ReportedProgressEvent(sOriginalFilePath == null ? sFilePath : sOriginalFilePath, (Convert.ToDouble(lnBytesProcessed) / Convert.ToDouble(fsiSourceFile.Length)) * 100, 100);
                        // Checks the system drive, not the destination drive.
                        if (bDiskOutOfSpace(bForceCheckSystemDrive: true))
                        {
                            bDiskFull = true;
                            break;
                        }
                    }
                    // A full disk ends the pass: both streams are closed, the temp file is deleted
                    // and DiskFull is reported for fsiSourceFile.
                    if (bDiskFull)
                    {
                        CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                        BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, "DISK FUll", null, null);


                        if (fsEncryptedFileStream != null)
                            fsEncryptedFileStream.Close();
                        if (streamFileStream != null)
                            streamFileStream.Close();

                        fsEncryptedFileStream = null;
                        streamFileStream = null;

                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sTempDestinationStreamCompressedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                        ZlpIOHelper.DeleteFile(sTempDestinationStreamCompressedFile);
                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sTempDestinationStreamCompressedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        // The completion uses fsiSourceFile's path, unlike the setup catches,
                        // which use sFilePath.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                        return null;

                    }

                    // finish file writing and compression
                    if (writer != null)
                        writer.CloseZipFile();
                    // Rewound so the caller's loop reads the archive from its first byte, after
                    // the writer has finished the ZIP.
                    fsEncryptedFileStream.Seek(0, SeekOrigin.Begin);
                    // Flushes buffered archive bytes to the temp file before the caller starts
                    // reading.
                    fsEncryptedFileStream.Flush();
                }

                // The caller owns the returned stream and closes it in its own finally.
                return fsEncryptedFileStream;
            }
            catch (IOException ioException)
            {
                // Read or write failures report ReadingError and delete the partial temp file.
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + ioException.Message, ioException);
                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                vDeleteFailedFile(sTempDestinationStreamCompressedFile);
                return null;
            }
            catch (Exception generalException)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.Exception, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + generalException.Message, generalException);
                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                vDeleteFailedFile(sTempDestinationStreamCompressedFile);
                return null;
            }
            finally
            {
                // Only the source is closed here. The temp stream stays open on success because it
                // is the return value.
                if (streamFileStream != null)
                    streamFileStream.Close();
                streamFileStream = null;
            }



        }// end of streamcompress

        /// <summary>
        /// Same pass as the path overload, but it reads an IStream the caller has already opened,
        /// through a ComStreamWrapper. sFilePath only names the temp file and the ZIP item.
        /// </summary>
        private FileStream streamCompressFile(System.Runtime.InteropServices.ComTypes.IStream VirtualStream, string sFilePath, string sOriginalFilePath = null)
        {
            FileStream fsEncryptedFileStream = null;
            Stream streamSourceCSWStream = null;
            ZipWriter writer = null;
            string sDestinationFolderPath = Settings.GetInstance()._DalvoniaPaths.CESTempFolder;
            string sTempDestinationStreamCompressedFile;
            ulong hashOfName = Platform.ComputeHash(sFilePath);
            sTempDestinationStreamCompressedFile = sDestinationFolderPath + hashOfName.ToString();
            try
            {
                // Wrapping the caller's IStream lets the loop read it as a .NET Stream.
                streamSourceCSWStream = new ComStreamWrapper(VirtualStream);

                fsEncryptedFileStream = new ZlpFileInfo(sTempDestinationStreamCompressedFile).OpenCreate();
                ZipItemLocalHeader fileHeader = new ZipItemLocalHeader()
                {
                    CompressionLevel = Xceed.Compression.CompressionLevel.Normal,
                    CompressionMethod = Xceed.Compression.CompressionMethod.Deflated,
                    FileName = "\\" + (string.IsNullOrEmpty(sOriginalFilePath) ? ZlpPathHelper.GetFileNameFromFilePath(sFilePath) : ZlpPathHelper.GetFileNameFromFilePath(sOriginalFilePath))
                };

                writer = new ZipWriter(fsEncryptedFileStream, true);
                writer.DefaultPasswordTextEncoding = Encoding.UTF8;
                writer.WriteItemLocalHeader(fileHeader);
            }
            catch (FileNotFoundException fnfEx)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fnfEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();
                return null;
            }
            catch (UnauthorizedAccessException uaeEx)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + uaeEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();

                return null;
            }
            catch (Win32Exception win32ex) when (win32ex.NativeErrorCode == SharedWin32.ERROR_FILE_NOT_FOUND)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();

                return null;
            }
            catch (Win32Exception w32Ex) when (w32Ex.NativeErrorCode == SharedWin32.ERROR_ACCESS_DENIED)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + w32Ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();

                return null;
            }
            catch (IOException ioEx)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();

                return null;
            }

            try
            {
                long lnBytesProcessed = 0;

                buffer = new byte[nCopyBufferSize];

                nBytesRead = 0;
                bIsFinalBlock = false;

                // The loop runs only when both the wrapper and the temp stream exist.
                if (streamSourceCSWStream != null && fsEncryptedFileStream != null)
                {
                    bool bDiskFull = false;

                    while (true)
                    {
                        ThMonitor();
                        if (bOperationPaused)
                        {


                            CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.LogStatusInfo);

                            try
                            {
                                fsEncryptedFileStream.Close();
                                streamSourceCSWStream.Close();

                                ZlpIOHelper.DeleteFile(sTempDestinationStreamCompressedFile);

                            }
                            catch
                            {
                                //HEre we silent any exception like access volume shadow copy, slient exception and will complete the backup with useless thumb
                            }
                            return null;
                        }


                        // Reads from the wrapped IStream, where zero bytes ends the copy.
                        nBytesRead = streamSourceCSWStream.Read(buffer, 0, buffer.Length);





                        if (nBytesRead <= 0)
                            bIsFinalBlock = true;


                        if (bIsFinalBlock)
                            break;
                        else

                            writer.WriteItemData(buffer, 0, nBytesRead);


                        lnBytesProcessed = lnBytesProcessed + nBytesRead;

                        // Progress is reported under sFilePath and scaled by fsiSourceFile.Length.
                        ReportedProgressEvent(sFilePath, (Convert.ToDouble(lnBytesProcessed) / Convert.ToDouble(fsiSourceFile.Length)) * 100, 100);
                        if (bDiskOutOfSpace(bForceCheckSystemDrive: true))
                        {
                            bDiskFull = true;
                            break;
                        }
                    }
                    if (bDiskFull)
                    {
                        CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                        BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, "DISK FUll", null, null);


                        if (fsEncryptedFileStream != null)
                            fsEncryptedFileStream.Close();
                        if (streamSourceCSWStream != null)
                            streamSourceCSWStream.Close();

                        fsEncryptedFileStream = null;
                        streamSourceCSWStream = null;

                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sTempDestinationStreamCompressedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                        ZlpIOHelper.DeleteFile(sTempDestinationStreamCompressedFile);
                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sTempDestinationStreamCompressedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                        return null;

                    }

                    // finish file writing and compression
                    if (writer != null)
                        writer.CloseZipFile();
                    fsEncryptedFileStream.Seek(0, SeekOrigin.Begin);
                    fsEncryptedFileStream.Flush();
                }

                // Returns the rewound temp stream for the caller's encrypt-and-copy loop.
                return fsEncryptedFileStream;
            }
            catch (IOException ioException)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + ioException.Message, ioException);
                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                vDeleteFailedFile(sTempDestinationStreamCompressedFile);
                return null;
            }
            catch (Exception generalException)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.Exception, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + generalException.Message, generalException);
                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                vDeleteFailedFile(sTempDestinationStreamCompressedFile);
                return null;
            }
            finally
            {
                // Closes only the wrapper, whether the pass succeeded or failed.
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();
                streamSourceCSWStream = null;
            }



        }// end of streamcompress

        /// <summary>
        /// Same pass for a FileStream the caller has already opened, wrapped in ComStreamWrapper.
        /// The caller closes its FileStream itself after this returns.
        /// </summary>
        private FileStream streamCompressFile(FileStream FileStream, string sFilePath, string sOriginalFilePath = null)
        {
            FileStream fsEncryptedFileStream = null;
            Stream streamSourceCSWStream = null;
            ZipWriter writer = null;
            string sDestinationFolderPath = Settings.GetInstance()._DalvoniaPaths.CESTempFolder;
            string sTempDestinationStreamCompressedFile;
            ulong hashOfName = Platform.ComputeHash(sFilePath);
            sTempDestinationStreamCompressedFile = sDestinationFolderPath + hashOfName.ToString();
            try
            {
                // The FileStream is read through the same wrapper type as the IStream overload.
                streamSourceCSWStream = new ComStreamWrapper(FileStream);

                fsEncryptedFileStream = new ZlpFileInfo(sTempDestinationStreamCompressedFile).OpenCreate();
                ZipItemLocalHeader fileHeader = new ZipItemLocalHeader()
                {
                    CompressionLevel = Xceed.Compression.CompressionLevel.Normal,
                    CompressionMethod = Xceed.Compression.CompressionMethod.Deflated,
                    FileName = "\\" + (string.IsNullOrEmpty(sOriginalFilePath) ? ZlpPathHelper.GetFileNameFromFilePath(sFilePath) : ZlpPathHelper.GetFileNameFromFilePath(sOriginalFilePath))
                };

                writer = new ZipWriter(fsEncryptedFileStream, true);
                writer.DefaultPasswordTextEncoding = Encoding.UTF8;
                writer.WriteItemLocalHeader(fileHeader);
            }
            catch (FileNotFoundException fnfEx)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fnfEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();
                return null;
            }
            catch (UnauthorizedAccessException uaeEx)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + uaeEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();

                return null;
            }
            catch (Win32Exception win32ex) when (win32ex.NativeErrorCode == SharedWin32.ERROR_FILE_NOT_FOUND)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.SrcNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + win32ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();

                return null;
            }
            catch (Win32Exception w32Ex) when (w32Ex.NativeErrorCode == SharedWin32.ERROR_ACCESS_DENIED)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.FileUnAuthorized, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + w32Ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();

                return null;
            }
            catch (IOException ioEx)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioEx.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();

                return null;
            }

            try
            {
                long lnBytesProcessed = 0;

                // Shares buffer and the static counters with the copy loops, which reset them
                // before their own pass.
                buffer = new byte[nCopyBufferSize];

                nBytesRead = 0;
                bIsFinalBlock = false;

                if (streamSourceCSWStream != null && fsEncryptedFileStream != null)
                {
                    bool bDiskFull = false;

                    while (true)
                    {
                        ThMonitor();
                        if (bOperationPaused)
                        {


                            CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.LogStatusInfo);

                            try
                            {
                                fsEncryptedFileStream.Close();
                                streamSourceCSWStream.Close();

                                ZlpIOHelper.DeleteFile(sTempDestinationStreamCompressedFile);

                            }
                            catch
                            {
                                //HEre we silent any exception like access volume shadow copy, slient exception and will complete the backup with useless thumb
                            }
                            return null;
                        }


                        // Each read comes from the caller's FileStream through the wrapper.
                        nBytesRead = streamSourceCSWStream.Read(buffer, 0, buffer.Length);





                        if (nBytesRead <= 0)
                            bIsFinalBlock = true;


                        if (bIsFinalBlock)
                            break;
                        else

                            writer.WriteItemData(buffer, 0, nBytesRead);


                        lnBytesProcessed = lnBytesProcessed + nBytesRead;

                        // Progress as in the other overloads, scaled by fsiSourceFile.Length.
                        ReportedProgressEvent(sFilePath, (Convert.ToDouble(lnBytesProcessed) / Convert.ToDouble(fsiSourceFile.Length)) * 100, 100);
                        if (bDiskOutOfSpace(bForceCheckSystemDrive: true))
                        {
                            bDiskFull = true;
                            break;
                        }
                    }
                    if (bDiskFull)
                    {
                        CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                        BakupPluginErrorOcurredEvent.BeginInvoke(LanreNor.DalvoniaErrorCodes.DiskFull, "DISK FUll", null, null);


                        if (fsEncryptedFileStream != null)
                            fsEncryptedFileStream.Close();
                        if (streamSourceCSWStream != null)
                            streamSourceCSWStream.Close();

                        fsEncryptedFileStream = null;
                        streamSourceCSWStream = null;

                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sTempDestinationStreamCompressedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
                        ZlpIOHelper.DeleteFile(sTempDestinationStreamCompressedFile);
                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sTempDestinationStreamCompressedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);

                        // DiskFull is reported for fsiSourceFile, the name the calling overload
                        // uses.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.DiskFull, false);
                        return null;

                    }

                    // finish file writing and compression
                    if (writer != null)
                        writer.CloseZipFile();
                    fsEncryptedFileStream.Seek(0, SeekOrigin.Begin);
                    fsEncryptedFileStream.Flush();
                }

                // The returned stream is positioned at offset 0.
                return fsEncryptedFileStream;
            }
            catch (IOException ioException)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.ReadingError, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + ioException.Message, ioException);
                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                vDeleteFailedFile(sTempDestinationStreamCompressedFile);
                return null;
            }
            catch (Exception generalException)
            {
                FileProcessingCompletedEvent(sFilePath, LanreNor.DalvoniaErrorCodes.Exception, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + generalException.Message, generalException);
                if (fsEncryptedFileStream != null)
                    fsEncryptedFileStream.Close();
                vDeleteFailedFile(sTempDestinationStreamCompressedFile);
                return null;
            }
            finally
            {
                // Closes the wrapper. The calling overload's finally closes the underlying
                // FileStream as well.
                if (streamSourceCSWStream != null)
                    streamSourceCSWStream.Close();
                streamSourceCSWStream = null;
            }



        }// end of streamcompress
        /// <summary>
        /// Deletes a partial destination or temp file if it exists. Missing files are skipped and
        /// deletion errors are only logged, so cleanup never throws into the caller's catch block.
        /// </summary>
        private void vDeleteFailedFile(string sFilePath)
        {
            try
            {
                // The existence check makes repeated calls for the same path harmless.
                if (ZlpIOHelper.FileExists(sFilePath))
                {
                    ZlpIOHelper.DeleteFile(sFilePath);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Cannot Delete the failed file : " + sFilePath + " Exc.Message ::: " + ex.Message, GenieLog.LogActionStatus.LogStatusFailure, GenieLog.LogActionType.LogActionError);
            }
        }

        /// <summary>
        /// Aborts only when sFilePath names the file being processed right now. It does not take
        /// oFileProcessingLock, so it can run while a file is in progress.
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            // fsiSourceFile is null outside a processing call, so a request between files does
            // nothing.
            if (fsiSourceFile != null)
            {
                // Compared case-insensitively through ToLower, so C:\DOCS\A.TXT matches
                // c:\docs\a.txt. The path must be the reported name (sFileName or
                // sOriginalFilePath), not the volume path being read.
                if (fsiSourceFile.FullName.ToLower() == sFilePath.ToLower())
                {
                    // Setting both flags makes the loop stop at its next block with bAborted false
                    // and clear the pause flag again.
                    this.bAbrotFileCalled = true;
                    this.bOperationPaused = true;

                }
            }
        }
        #endregion

    }
}
