/*
 * Uploads one backup file to an HTTP server as a series of POST requests, one per fixed-size
 * chunk. Each request carries the file's metadata and credentials in headers, and the server's
 * verdict comes back in response headers. SendChunkes opens the source as a stream and walks chunk
 * positions from the resume offset held in the GSFile. It writes each chunk body in buffer-sized
 * slices while reporting progress, throttling and watching the shared _abortSignal and _bPause
 * flags, then maps the returned errorCode header to a completion or error callback. Network
 * failures and a rejected timestamp lead to a recursive call with tries incremented and the offset
 * set to the failing chunk, so the retry resumes there.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using GenieLog;
using Timeline.Online.Classes;
using Xceed.Zip.Licensing;
using Xceed.Zip.Lite;
using ZetaLongPaths;
using Dalvonia;
using Dalvonia.InvisibleConfig;
using OnlineHandlerBase;
using LanreNor;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Sends gsFile starting at gsFile.offset and reports the outcome only through callbacks:
        /// UploadProgressInner, UploadCompleteInner and ErrorOccurredInner. It returns nothing.
        /// tries counts attempts and is compared with _maxNumberToTry before each recursive retry.
        /// sslChange is true only on a retry made after an http address was switched to https; a
        /// successful response then calls CreateForcedSSLMarker. chunkSize sets the byte length of
        /// each POST body, and bufferSize sets the slice size written to the request stream at a
        /// time.
        /// </summary>
        private void SendChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, OnlineHandlerBase.GSFile gsFile, int tries, string sMachineID, string sUserID, bool sslChange = false)
        {
            // The forced-SSL setting upgrades a plain http address before anything else, so every
            // request built in this call, and every retry passed this serverName, goes to https.
            if (serverName.StartsWith("http://") && Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
            }

            // For system backups the destination is first turned from UNC form into mapped-drive
            // form. The colon is then removed and native separators are replaced by the alternate
            // one, so on Windows "D:\Data\a.txt" becomes "D/Data/a.txt".
            if (Settings.GetInstance().IsSystemBackup())
            {
                gsFile.fileDestination = InvisibleMappedDrives.GetInstance().UNCToMappedDrive(gsFile.fileDestination);
                gsFile.fileDestination = gsFile.fileDestination.Replace(":", "").Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            // Flags are single bits of nFileFlags; Convert.ToBoolean on the masked ulong is true
            // for any nonzero result.
            bool isBackupCompressed = Convert.ToBoolean(gsFile.nFileFlags & (ulong)GSFlags.fAddressCompression);
            bool isBackupEncrypted = Convert.ToBoolean(gsFile.nFileFlags & (ulong)GSFlags.fAddressEncryption);
            // Compressed files that are not data archives go to the on-the-fly compression upload,
            // and this call ends. Past this point the compression bit can be set only for a data
            // archive.
            if (!gsFile.isDalvoniaDataArchive && isBackupCompressed)
            {
                UploadCompressdOntheFlyChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID);
                return;
            }
            // Thumbnails are read from fileSource and every other file from sBackupFileSource. The
            // chosen path is the one logged and opened below.
            gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;

            _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.LogActionStatus_Success, LogActionType.LogActionType_XSP);
            _logger.LogToFile("     XspManager UploadChunks URI: " + serverName, LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_XSP);
            _logger.LogToFile("     XspManager UploadChunks fileName : " + gsFile.sBackupFileSource, LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_XSP);

            try
            {
                ComStreamWrapper streamwrapperObject = null;
                IStream stream = null;
                FileStream strm = null;

                // Paths longer than 250 characters are opened through ZlpFileInfo from the
                // long-path library. Shorter ones go through SHCreateStreamOnFile, which fills the
                // COM stream by ref. Exactly one of strm and stream ends up set, and the same
                // length test at 79 picks the matching wrapper constructor.
                if (gsFile.sBackupFileSource.Length > 250)
                {
                    strm = new ZlpFileInfo(gsFile.sBackupFileSource).OpenRead();
                }
                else
                {
                    SharedWin32.SHCreateStreamOnFile(gsFile.sBackupFileSource, 32u, ref stream);
                }

                // When the compression bit is set but the compressed size is still 0 for a
                // non-empty file, the size is taken from fileSource on disk. A missing or empty
                // file throws here, and the generic outer handler at 848 reports it as
                // DalvoniaError_InternalException.
                if (gsFile.fileCompressedSize == 0 && gsFile.fileSize > 0 && (gsFile.nFileFlags & (ulong)GSFlags.fAddressCompression) == (ulong)GSFlags.fAddressCompression)
                {
                    if (ZlpIOHelper.FileExists(gsFile.fileSource))
                    {
                        gsFile.fileCompressedSize = new ZlpFileInfo(gsFile.fileSource).Length;
                        if (gsFile.fileCompressedSize == 0)
                        {
                            throw new Exception("Invalid file size -- 0 bytes for file: " + gsFile.fileDestination);
                        }
                    }
                    else
                    {
                        throw new Exception("Invalid file size -- 0 bytes for file: " + gsFile.fileDestination);
                    }
                }

                if (gsFile.sBackupFileSource.Length > 250)
                {
                    streamwrapperObject = new ComStreamWrapper(strm);
                }
                else
                {
                    streamwrapperObject = new ComStreamWrapper(stream);
                }

                // The using block disposes the wrapper on every exit, including the many early
                // returns inside the loop, in addition to the explicit Close calls along each
                // path.
                using (streamwrapperObject)
                {

                    bool fileuploaded = false;
                    // Chunk count rounds up. A 2,500,000-byte stream with chunkSize 1,000,000
                    // gives 3 chunks at offsets 0, 1,000,000 and 2,000,000; an empty stream gives
                    // 0.
                    long numOfChunks = (long)Math.Ceiling(streamwrapperObject.Length / (double)chunkSize);
                    long chunkOffset = gsFile.offset;
                    // Retries set gsFile.offset to iPosition * chunkSize, so this division
                    // recovers the chunk index to restart from. An offset of 2,000,000 with
                    // chunkSize 1,000,000 restarts at chunk 2.
                    long chunkNum = (gsFile.offset / chunkSize);
                    long FileSoFarSent = 0;
                    bool isLast = false;
                    // Starts at a full chunk and is shrunk for the final chunk, either at 129/138
                    // on the first pass or at 600 after a chunk is accepted.
                    int actualChunkLength = chunkSize;
                    // Total stream length, used as the progress denominator and, at 388, to detect
                    // that the last byte has been written.
                    long actualBackupLength = streamwrapperObject.Length;

                    // File position where the current chunk begins, rounded down to a chunk
                    // boundary. Adding the bytes written within the chunk gives absolute progress
                    // for the callbacks.
                    long chunkStart = (gsFile.offset / chunkSize) * chunkSize;
                    long current = 0;

                    Uri uriObj = null;
                    uriObj = new Uri(serverName);
                    _logger.LogToFile("     XspManager UploadChunks Number of Chunks: " + numOfChunks, LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_XSP);
                    _logger.LogToFile("Chunk Size: " + chunkSize);
                    // The bare file name of fileSource, sent in the fileGUID header of every
                    // chunk.
                    string sFileName = ZlpPathHelper.GetFileNameFromFilePath(gsFile.fileSource);

                    //Start sending all chunks
                    for (int iPosition = (int)chunkNum; iPosition < numOfChunks || (streamwrapperObject.Length == 0 && !isLast); iPosition++)
                    {

                        // Each pass sends one chunk as its own POST, from the resume chunk up to
                        // numOfChunks. For an empty stream numOfChunks is 0, and the extra loop
                        // condition allows one pass, which sends a zero-length chunk marked last.
                        _logger.LogToFile("     XspManager UploadChunks First line in the loop ----------------------------------------------------------------------", LogActionStatus.LogActionStatus_Success, LogActionType.LogActionType_XSP);
                        _logger.LogToFile("     XspManager UploadChunks Chunk Number (0,1,2...): " + iPosition.ToString(), LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_XSP);
                        // One timestamp per request feeds both the SH1 password hash and the
                        // TimeStamp header, so the two agree. A server-side rejection comes back
                        // as DalvoniaError_InvalidTimeStamp, handled at 630.
                        string timeStamp = GetTimeStamp();

                        //Create Request/Headers
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriObj);
                        // A fresh HttpWebRequest is created for every chunk because a request
                        // object cannot be reused once its response has been obtained.
                        request.Method = "POST";
                        request.ContentType = "application/octet-stream";
                        request.KeepAlive = true;
                        request.Accept = "*/*";
                        request.UserAgent = _userAgent;

                        //Get Bytes of the Chunk

                        byte[] pText;

                        // The whole stream fits in one chunk, for example 300,000 bytes with
                        // chunkSize 1,000,000. The chunk length becomes the stream length, and the
                        // single request is marked last.
                        if (actualChunkLength >= streamwrapperObject.Length) // Only one chunck exist
                        {
                            pText = new byte[streamwrapperObject.Length];
                            actualChunkLength = (int)streamwrapperObject.Length;
                            isLast = true;

                        }
                        else if (gsFile.offset + actualChunkLength >= streamwrapperObject.Length) //Last chunck
                        {
                            // This covers a resumed call whose starting offset leaves less than a
                            // chunk. For 2,500,000 bytes resumed at 2,000,000, the length becomes
                            // 500,000. gsFile.offset does not move inside the loop, so this test
                            // depends on where the call started.
                            isLast = true;
                            actualChunkLength = (int)(streamwrapperObject.Length - gsFile.offset);
                            pText = new byte[actualChunkLength];
                            _logger.LogToFile("     XspManager UploadChunks / Sending LAST chunk", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_XSP);

                        }
                        // The buffer is allocated again at the final length whatever branch ran
                        // above, so it always matches actualChunkLength.
                        pText = new byte[actualChunkLength];
                        // The offset comes from the chunk index, not from a running sum. It is
                        // both the seek position and the chunkOffset header.
                        chunkOffset = (long)iPosition * chunkSize;
                        streamwrapperObject.Seek(chunkOffset, SeekOrigin.Begin);
                        // Loads this chunk's bytes into pText. The same array later serves as both
                        // the source and the staging area for the network writes.
                        streamwrapperObject.Read(pText, 0, actualChunkLength);
                        byte[] result = new byte[gsFile.fileDestination.Length];

                        // The destination path goes in the fileName header as Base64 of its UTF-8
                        // bytes, so characters outside what a header value allows still get
                        // through.
                        string encodedFileName = Convert.ToBase64String(Encoding.UTF8.GetBytes(gsFile.fileDestination));

                        _logger.LogToFile("     XspManager UploadChunks fileCompressedSize: " + gsFile.fileCompressedSize.ToString(), LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_XSP);
                        _logger.LogToFile("     XspManager UploadChunks fileUnCompressedSize: " + gsFile.fileUnCompressedSize.ToString(), LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_XSP);

                        //Writting Headers

                        try
                        {
                            // The timeout comes from GetRequestTimeout for this chunk size. It is
                            // set per request because each chunk is a separate request.
                            request.Timeout = GetRequestTimeout(chunkSize); // Adjust Timeout for this request
                            request.KeepAlive = true;

                            // With write buffering off, the body is streamed straight to the
                            // connection. ContentLength must then be set before GetRequestStream,
                            // which is done at 248.
                            request.AllowWriteStreamBuffering = false;
                            request.Headers.Add("Email", userName);
                            // The passWord header carries SH1 computed over the user name, the
                            // password and this request's timestamp, not the password itself.
                            request.Headers.Add("passWord", SH1(userName, password, timeStamp));
                            bool passwordEmail = userName.CompareTo(password) == 0;
                            // IsDeploy is "True" when the deployment setting is on, or when the
                            // user name equals the password on an ADFS account.
                            request.Headers.Add("IsDeploy", Settings.GetInstance().IsDeployment() || (passwordEmail && Settings.GetInstance()._OnlineSettings.IsADFSAccount) ? "True" : "False");
                            request.Headers.Add("machineName", sEncodeBase64(machineName));
                            request.Headers.Add("MachineGUID", GUID);
                            request.Headers.Add("CheckDeletedStatus", "True");
                            request.Headers.Add("CheckUnConfirmed", "True");
                            request.Headers.Add("SmallThumbHash", gsFile.smallThumbHash.ToString());
                            request.Headers.Add("LargeThumbHash", gsFile.largeThumbHash.ToString());
                            request.Headers.Add("Exif", gsFile.exifDataAsXML);
                            request.Headers.Add("fileCost", gsFile.fileCost.ToString());
                            request.Headers.Add("fileGUID", sFileName.ToString());
                            // This ID, built from destination and hash, is the key added to
                            // FailedElasticDB at 623 when the server reports
                            // DalvoniaError_ElasticInsertFailed and removed at 608 when a chunk
                            // succeeds. FailedES therefore tells the server whether an earlier
                            // attempt for this file failed that way.
                            ulong fileID = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                            bool elasticFailed = FailedElasticDB.Instance().IsFileFailed(fileID);
                            _logger.LogToFile("*SendChunks* Is Failed Elastic: " + elasticFailed);
                            request.Headers.Add("FailedES", elasticFailed ? "1" : "0");

                            // Data archives send PutData or SendLogs according to archiveType.
                            // Other files send PutCSEFile when CES is enabled,
                            // UploadSQLBackupFiles for SQL backups, and PutChunkedFile otherwise.
                            // CES is tested first, so a SQL backup with CES enabled goes as
                            // PutCSEFile.
                            if (gsFile.isDalvoniaDataArchive)
                            {
                                if (gsFile.archiveType == UploadArchiveType.UploadArchiveType_DATA)
                                {
                                    request.Headers.Add("Action", "PutData");
                                    // MachineKey is sent only when it is non-empty and not the
                                    // string "0".
                                    if (!string.IsNullOrEmpty(gsFile.machineKey) && gsFile.machineKey != "0")
                                    {
                                        request.Headers.Add("MachineKey", gsFile.machineKey);
                                    }
                                }
                                else if (gsFile.archiveType == UploadArchiveType.UploadArchiveType_LOG)
                                {
                                    request.Headers.Add("Action", "SendLogs");
                                    request.Headers.Add("Name", gsFile.FileName);
                                    request.Headers.Add("Comments", "");
                                }
                            }
                            else
                            {
                                if (Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                                {
                                    request.Headers.Add("Action", "PutCSEFile");
                                    request.Headers.Add("CSEGUID", gsFile.sCSEGGUID);
                                    request.Headers.Add("CSEEncPWD", gsFile.sCSEEncPWD);
                                }
                                else if (gsFile.IsSQLDBBackup)
                                {
                                    request.Headers.Add("Action", "UploadSQLBackupFiles");
                                }
                                else
                                {
                                    request.Headers.Add("Action", "PutChunkedFile");
                                }

                                // Assigning through the indexer replaces the Exif value added at
                                // 173 rather than adding a second one.
                                request.Headers["Exif"] = gsFile.exifDataAsXML;
                            }

                            request.Headers.Add("TimeStamp", timeStamp);
                            // fileSize is the length of the whole opened stream, repeated on every
                            // chunk. The size of this chunk travels as ContentLength.
                            request.Headers.Add("fileSize", streamwrapperObject.Length.ToString());
                            request.Headers.Add("fileName", encodedFileName);
                            request.Headers.Add("fileCompressedSize", gsFile.fileCompressedSize.ToString());
                            request.Headers.Add("fileUnCompressedSize", gsFile.fileUnCompressedSize.ToString());
                            request.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
                            request.Headers.Add("chunkOffset", chunkOffset.ToString());
                            // isLast tells the server that this chunk completes the file. The same
                            // flag decides at 447 whether machine info is read from the response.
                            request.Headers.Add("isLast", isLast.ToString());
                            if (!Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                            {
                                // With IntelligentAndOCR off, bit 0x4000000 is cleared in
                                // gsFile.nFileFlags itself. The change therefore persists into the
                                // FileFlags header of every later chunk and every retry that
                                // receives this gsFile.
                                gsFile.nFileFlags &= ~0x4000000UL;
                            }
                            request.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());
                            // OCR language and page count are sent only when the setting is on and
                            // every bit of ocrFlag is set in the flags.
                            if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR() && (gsFile.nFileFlags & ocrFlag) == ocrFlag)
                            {
                                request.Headers.Add("OCRLanguage", ((int)(gsFile.OCRLanguage)).ToString());
                                request.Headers.Add("OCRPageCount", gsFile.OCRPageCount.ToString());
                            }
                            request.Headers.Add("DriveType", ((int)(gsFile.DriveType)).ToString());
                            request.Headers.Add("FileHash", gsFile.fileHash.ToString());
                            request.Headers.Add("IsThumbnail", (gsFile.IsThumbnail.ToString()));
                            request.Headers.Add("isAbort", "False");
                            request.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");
                            request.Headers.Add("ChunkSize", chunkSize.ToString());
                            request.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
                            request.Headers.Add("UserID", sUserID);
                            request.Headers.Add("MachineID", sEncodeBase64(sMachineID));
                            _logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate " + gsFile.lModificationDate.ToString(), LogActionStatus.LogActionStatus_Success, LogActionType.LogActionType_XSP);
                            request.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());
                            request.Headers.Add("CreationDate", gsFile.lCreationDate.ToString());
                            // ContentLength equals the chunk length, 0 for an empty file. It must
                            // be exact because buffering is off and the body is written in slices.
                            request.ContentLength = pText.Length;

                        }
                        catch (Exception e)
                        {
                            // Any failure while building headers closes the streams and completes
                            // the upload as DalvoniaError_IOError, with no retry.
                            if (streamwrapperObject != null)
                                streamwrapperObject.Close();
                            if (strm != null)
                                strm.Close();
                            _logger.LogException("     XspManager UploadChunks Filling headers Exception  " + e.Message, e);

                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_IOError);
                            return;
                        }
                        _logger.LogToFile("     XspManager UploadChunks DONE Filling Headers", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_Trace);
                        //Start sending data
                        string errorCode = string.Empty;
                        string errorMessage = string.Empty;
                        string correctOffset = string.Empty;
                        string timeDifference = string.Empty;
                        // The MemoryStream wraps pText itself. Each Read below copies the next
                        // slice of the chunk into the front of the same array, and rs.Write sends
                        // from the front. Overwriting the front is harmless because the slice held
                        // there has already been written and later slices are read from further
                        // on.
                        Stream reqStream = new MemoryStream(pText);
                        try
                        {
                            int i = 0;
                            int ReadBytesCount = 0;
                            int readmaxSize = bufferSize;
                            // The slice size is bufferSize, capped at the chunk length. A
                            // 1,000,000-byte chunk with bufferSize 65,536 goes out as 15 slices of
                            // 65,536 and one of 16,960.
                            if (readmaxSize < pText.Length)
                            {
                                i = reqStream.Read(pText, 0, readmaxSize);
                            }
                            else
                            {
                                i = reqStream.Read(pText, 0, pText.Length);
                                readmaxSize = pText.Length;
                            }
                            long length = reqStream.Length;
                            // Starting at DateTime(0) makes the elapsed-time test at 362 true on
                            // the first slice, so progress is reported at once.
                            DateTime lTimeStart = new DateTime(0);
                            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_Trace);
                            // GetRequestStream opens the connection. Failures here surface as
                            // WebException and are handled at the catch that follows the send
                            // block.
                            Stream rs = request.GetRequestStream();
                            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_Trace);
                            int totalWrote = 0;
                            // length counts down the bytes of the memory stream, and the loop ends
                            // once every slice of this chunk has been written.
                            while (length != 0)
                            {
                                // The abort flag is checked before each write. Streams are closed
                                // and the request aborted, and a UserAbort completion is raised
                                // only when not paused, so a pause stops the upload with no
                                // completion callback.
                                if (_abortSignal)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_Trace);
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    reqStream.Close();
                                    if (request != null)
                                    {
                                        request.Abort();
                                    }
                                    if (!_bPause)
                                    {
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_UserAbort);
                                    }
                                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.LogActionStatus_Fail, LogActionType.LogActionType_XSP);
                                    return;
                                }

                                try
                                {
                                    rs.Write(pText, 0, i);
                                }
                                catch (IOException ioe)
                                {
                                    // A failed write closes everything and, while tries is within
                                    // _maxNumberToTry, waits 5 seconds and resends from the start
                                    // of this chunk through a recursive call. This call then
                                    // returns, so the outcome comes from the innermost call. Past
                                    // the limit the failure becomes DalvoniaError_NetworkError.
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    if (request != null)
                                    {
                                        request.Abort();
                                    }
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException(ioe.Message);
                                        _logger.LogException("     XspManager UploadChunks IOException 1 -- Number of Tries: " + tries.ToString(), ioe);
                                        System.Threading.Thread.Sleep(5000);
                                        if (streamwrapperObject != null)
                                            streamwrapperObject.Close();
                                        if (strm != null)
                                            strm.Close();
                                        if (request != null)
                                        {
                                            request.Abort();
                                        }
                                        gsFile.offset = (long)iPosition * chunkSize;

                                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_NetworkError, ioe.Message.ToString());
                                    }
                                    return;
                                }
                                // ReadBytesCount adds each written slice until it reaches the
                                // chunk length and then stays there.
                                if (ReadBytesCount < actualChunkLength)
                                {
                                    ReadBytesCount += i;
                                }
                                length -= i;
                                try
                                {
                                    // A failure reading the next slice is only logged; the loop
                                    // carries on with the current value of i.
                                    i = reqStream.Read(pText, 0, readmaxSize);
                                }
                                catch (Exception e)
                                {
                                    _logger.LogException("     XspManager UploadChunks Exception while reading from memory stream ****** :" + e.Message, e);
                                }

                                // Absolute position for progress. With chunkStart 2,000,000 and
                                // one 65,536-byte slice written, current is 2,065,536.
                                current = chunkStart + ReadBytesCount;
                                totalWrote += i;
                                // Progress is raised at most about every 250 ms, and always when
                                // the chunk's last slice is done. totalWrote holds the bytes
                                // counted since the previous report and is reset after each one.
                                // BeginInvoke runs the handler asynchronously, so the upload does
                                // not wait on it.
                                if ((DateTime.Now - lTimeStart) > new TimeSpan(0, 0, 0, 0, 250) || length == 0)
                                {
                                    UploadProgressInner.BeginInvoke(gsFile.fileSource, current, actualBackupLength, 1, totalWrote, false, null, null);
                                    lTimeStart = DateTime.Now;
                                    totalWrote = 0;
                                }
                                // ThrottleInner runs after every slice, which paces the upload
                                // slice by slice.
                                ThrottleInner();
                                // Second abort check, made after throttling, with the same cleanup
                                // and the same rule that no completion is raised while paused.
                                if (_abortSignal)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_Trace);
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    reqStream.Close();
                                    if (request != null)
                                    {
                                        request.Abort();
                                    }
                                    if (!_bPause)
                                    {
                                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_UserAbort);
                                    }
                                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.LogActionStatus_Fail, LogActionType.LogActionType_XSP);
                                    return;
                                }

                                // fileuploaded becomes true once the last byte of the file has
                                // been written. The check at 791 uses it to report success when an
                                // abort arrives after that point.
                                if (current == actualBackupLength)
                                {
                                    fileuploaded = true;
                                }
                            }
                            // Final abort check before the response is read, so an abort during
                            // the last slice skips waiting on the server.
                            if (_abortSignal)
                            {
                                _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_Trace);
                                streamwrapperObject.Close();
                                if (strm != null)
                                    strm.Close();
                                reqStream.Close();
                                if (request != null)
                                {
                                    request.Abort();
                                }
                                if (!_bPause)
                                {
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_UserAbort);
                                }
                                _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.LogActionStatus_Fail, LogActionType.LogActionType_XSP);
                                return;
                            }
                            // Closing the request stream finishes the body; only then does
                            // GetResponse wait for the server's reply to this chunk.
                            rs.Close();
                            // Close the request memory stream
                            reqStream.Close();

                            _logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + iPosition, LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_Trace);
                            // GetResponse throws WebException for failed connections and for
                            // non-success HTTP statuses; those go to the WebException handler
                            // below.
                            using (WebResponse wresp = request.GetResponse())
                            {
                                _logger.LogToFile("     XspManager UploadChunks GetResponse END " + iPosition, LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_Trace);

                                WebHeaderCollection rHeader = wresp.Headers;

                                LogHeaders(rHeader);

                                Stream sresp = wresp.GetResponseStream();
                                StreamReader reader = new StreamReader(sresp, Encoding.UTF8);
                                // The body is read to the end and closed; only the response
                                // headers decide the outcome below.
                                string res = reader.ReadToEnd();
                                reader.Close();

                                string[] stringSeparators = new string[] { "\r\n\r\n" };
                                res.Split(stringSeparators, StringSplitOptions.None);

                                // read the UserFlags Header
                                try
                                {
                                    // UserFlags is parsed as an int and raised asynchronously. A
                                    // missing header is only logged, and a parse failure is
                                    // swallowed by the empty catch.
                                    if (rHeader["UserFlags"] != null)
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + rHeader["UserFlags"].ToString(), LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                        UserFlagsEventInner.BeginInvoke(int.Parse(rHeader["UserFlags"].ToString()), null, null);
                                    }
                                    else
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    }
                                }
                                catch { }

                                // Machine info is parsed only from the response to the last chunk.
                                // A failure there is logged and does not fail the upload.
                                if (isLast)
                                {
                                    try
                                    {
                                        ParseMachineInfo(rHeader);
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + e.Message, LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    }
                                }

                                // Every response must carry errorCode. Without it the streams are
                                // closed, DalvoniaError_InternalException is raised and the upload
                                // stops.
                                if (rHeader["errorCode"] != null)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + rHeader["errorCode"].ToString(), LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    errorCode = rHeader["errorCode"];
                                    errorMessage = rHeader["errorMessage"];
                                    if (rHeader["correctOffset"] != null)
                                    {
                                        string OffsetFromServer = rHeader["correctOffset"];
                                    }
                                    // The server's TimeDifference is kept for FixTimeStamp when
                                    // the code is DalvoniaError_InvalidTimeStamp.
                                    if (rHeader["TimeDifference"] != null)
                                    {
                                        timeDifference = rHeader["TimeDifference"];
                                    }
                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_InternalException, "Missing ErrorCode From XSP Server.");
                                    return;
                                }
                                sresp.Close();
                            }
                            // When this call is a retry after an http-to-https switch, a
                            // successful response records the forced-SSL marker through
                            // CreateForcedSSLMarker.
                            if (sslChange)
                            {
                                Settings.GetInstance().CreateForcedSSLMarker();
                            }
                        } // End Try Getting Reponse Stream
                        catch (WebException e)
                        {
                            streamwrapperObject.Close();
                            if (strm != null)
                                strm.Close();
                            if (request != null)
                            {
                                request.Abort();
                            }
                            _logger.LogException("Exception Status: " + e.Status);

                            // Timeout, ConnectionClosed and KeepAliveFailure against an http
                            // address switch the address to https. SwitchEndPoint goes to the
                            // retry as sslChange, so a later success there records the marker.
                            // Other statuses retry on the same address.
                            bool SwitchEndPoint = false;

                            //WebException 1 -require SSL End-point
                            if (e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.ConnectionClosed || e.Status == WebExceptionStatus.KeepAliveFailure)
                            {
                                if (serverName.StartsWith("http://"))
                                {
                                    serverName = serverName.Replace("http://", "https://");
                                    uriObj = new System.Uri(serverName);
                                    SwitchEndPoint = true;
                                }
                            }
                            _logger.LogToFile("     XspManager UploadChunks WebException: " + e.Message, LogActionStatus.LogActionStatus_InProgress, GenieLog.LogActionType.LogActionType_ErrorCode);
                            // Cleanup here swallows its own exceptions so the retry still happens.
                            // The wait is 5 seconds, and the offset points at the chunk that
                            // failed, so the recursive call resumes with it.
                            if (tries <= _maxNumberToTry)
                            {
                                _logger.LogException("     XspManager UploadChunks WebException 1 Number of Tries: " + tries.ToString(), e);
                                try
                                {
                                    if (streamwrapperObject != null)
                                        streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    if (request != null)
                                    {
                                        request.Abort();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                System.Threading.Thread.Sleep(5000);
                                gsFile.offset = (long)iPosition * chunkSize;
                                SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, SwitchEndPoint);
                            }
                            else
                            {
                                // Once tries exceeds _maxNumberToTry, the WebException is reported
                                // as DalvoniaError_NetworkError and no completion callback is
                                // raised here.
                                ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_NetworkError, e.Message.ToString());
                            }
                            return;
                        }
                        catch (IOException ex)
                        {
                            // An IOException anywhere in sending or reading the response is not
                            // retried; the upload completes as DalvoniaError_IOError.
                            streamwrapperObject.Close();
                            if (strm != null)
                                strm.Close();
                            _logger.LogToFile("     XspManager UploadChunks IOException " + ex.Message, LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                            UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_IOError);
                            return;
                        }
                        catch (Exception e)
                        {
                            _logger.LogException("     XspManager UploadChunks :" + e.Message, e);
                            streamwrapperObject.Close();
                            if (strm != null)
                                strm.Close();
                            // An exception whose message exactly matches this text is reported as
                            // DalvoniaError_NetworkError. Every other one becomes
                            // DalvoniaError_InternalException.
                            if (e.Message == "Unable to connect to the remote server")
                            {
                                ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_NetworkError, e.Message.ToString());
                            }
                            else
                            {
                                ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_InternalException, e.Message.ToString());
                            }
                            return;
                        }
                        finally
                        {
                            // The finally block runs on every exit from the try, including the
                            // returns above. It releases the memory stream, drops the chunk buffer
                            // and forces a collection, so a large chunk buffer is not kept alive
                            // into the next chunk.
                            if (reqStream != null)
                            {
                                reqStream.Close();
                                reqStream = null;
                            }
                            if (pText != null)
                            {
                                pText = null;
                            }
                            GC.Collect();
                        }

                        // FileSoFarSent is the number of bytes left after this chunk, Length -
                        // (iPosition + 1) * chunkSize. Both branches compute the same value, since
                        // the index-0 case is Length - chunkSize.
                        if (iPosition == 0)
                        {
                            FileSoFarSent = streamwrapperObject.Length - chunkSize;
                        }
                        else
                        {
                            FileSoFarSent = streamwrapperObject.Length - ((long)(iPosition + 1) * chunkSize);
                        }
                        // Same marker call as at 484, repeated after the finally block for a retry
                        // that followed an https switch.
                        if (sslChange)
                        {
                            Settings.GetInstance().CreateForcedSSLMarker();
                        }
                        // "0" means accepted. With 2,500,000 bytes and chunkSize 1,000,000, chunk
                        // 0 leaves 1,500,000, so the next chunk stays full. Chunk 1 leaves
                        // 500,000, so the next length becomes 500,000 and it is marked last. With
                        // exactly 2,000,000 bytes, chunk 0 leaves 1,000,000, so chunk 1 goes out
                        // full and marked last.
                        if (errorCode == "0")
                        {
                            chunkStart += actualChunkLength;
                            if (FileSoFarSent <= chunkSize)
                            {
                                actualChunkLength = (int)FileSoFarSent;
                                isLast = true;
                            }

                            try
                            {
                                // A successful chunk clears this file's entry in FailedElasticDB.
                                // Any error from that removal is ignored.
                                FailedElasticDB.Instance().TryRemoveItem(FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash));
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            // errorCode is parsed as an int. A non-numeric header throws
                            // FormatException, which the outer generic handler reports as
                            // DalvoniaError_InternalException.
                            switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCode))
                            {
                                // The file's ID is recorded in FailedElasticDB so the next attempt
                                // sends FailedES as "1". This call reports the error and does not
                                // retry.
                                case DalvoniaErrorCodes.DalvoniaError_ElasticInsertFailed:
                                    _logger.LogToFile("     XspManager UploadChunks ElasticInsertFailed (Server Side): " + errorCode, LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    _logger.LogToFile("Adding file to failed elastic: " + gsFile.fileDestination);
                                    {
                                        ulong Fileid = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                                        FailedElasticDB.Instance().AddItem(Fileid);
                                    }
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                    return;
                                // The client clock offset is corrected through FixTimeStamp with
                                // the server's TimeDifference. The same chunk is then retried at
                                // once with tries + 1, with no wait, and gets a fresh timestamp
                                // from GetTimeStamp.
                                case DalvoniaErrorCodes.DalvoniaError_InvalidTimeStamp:
                                    _logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + timeDifference.ToString(), LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    FixTimeStamp(timeDifference, _TempFolder);

                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    gsFile.offset = (long)iPosition * chunkSize;
                                    if (tries <= _maxNumberToTry)
                                    {
                                        SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                    }
                                    return;
                                // A server-side IO error completes the upload as failed rather
                                // than raising ErrorOccurredInner.
                                case DalvoniaErrorCodes.DalvoniaError_IOError:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_IOError);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_InvalidUser:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_InvalidUser, errorMessage);
                                    return;
                                // Invalid-password and the suspension and expiry cases below only
                                // log and raise ErrorOccurredInner.
                                case DalvoniaErrorCodes.DalvoniaError_InvalidPassword:
                                    _logger.LogToFile("     XspManager UploadChunks InvalidPassword (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_InvalidPassword, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_AccessDenied:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_AccessDenied);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_InternalException:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_InternalException, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_MachineSuspended:
                                    _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_MachineSuspended, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_AccountSuspended:
                                    _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_AccountSuspended, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_UserSuspended:
                                    _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_UserSuspended, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_AccountExpired:
                                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_AccountExpired, errorMessage);
                                    return;
                                // Quota cases raise both ErrorOccurredInner and a failed
                                // UploadCompleteInner carrying the same code.
                                case DalvoniaErrorCodes.DalvoniaError_MachineQuotaExceeded:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_MachineQuotaExceeded, errorMessage);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_MachineQuotaExceeded);

                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_MachineColdQuotaExceeded:
                                    streamwrapperObject.Close();
                                    _logger.LogToFile("     XspManager UploadChunks MachineColdQuotaExceeded (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_MachineColdQuotaExceeded, errorMessage);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_MachineColdQuotaExceeded);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_BlockedIpAddress:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks BlockedIpAddress (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_BlockedIpAddress, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_MachineDeleted:
                                case DalvoniaErrorCodes.DalvoniaError_DeletedMachine:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_DeletedMachine, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_UserDeleted:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks UserDeleted (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_UserDeleted, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_UnconfirmedUser:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks UnconfirmedUser (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_UnconfirmedUser, errorMessage);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_UserQuotaExceeded:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_UserQuotaExceeded);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_UserColdQuotaExceeded:
                                    streamwrapperObject.Close();
                                    _logger.LogToFile("     XspManager UploadChunks UserColdQuotaExceeded (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_UserColdQuotaExceeded);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_AccountQuotaExceeded:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_AccountQuotaExceeded);
                                    return;
                                case DalvoniaErrorCodes.DalvoniaError_AccountColdQuotaExceeded:
                                    streamwrapperObject.Close();
                                    _logger.LogToFile("     XspManager UploadChunks AccountColdQuotaExceeded (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_AccountColdQuotaExceeded);
                                    return;
                                // The server already holds identical content, so the upload is
                                // completed as a success without sending the remaining chunks.
                                case DalvoniaErrorCodes.DalvoniaError_DedupExist: //XSP Deduplication
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.DalvoniaError_Success);
                                    return;
                                // The server has no upload under the CES resume ID; the upload
                                // completes as failed with that code.
                                case DalvoniaErrorCodes.DalvoniaError_UploadIDNotExists: // CES resuming upload requested ID not found in server
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_UploadIDNotExists);
                                    return;
                                // Any other code is passed through to ErrorOccurredInner
                                // unchanged, with the server's message.
                                default:
                                    streamwrapperObject.Close();
                                    if (strm != null)
                                        strm.Close();
                                    _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.LogActionStatus_InProgress, LogActionType.LogActionType_ErrorCode);
                                    ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode), errorMessage);
                                    return;
                            }

                        }
                        // An abort seen after the server accepts a chunk ends the loop. If the
                        // last byte was already written this counts as success; otherwise a
                        // UserAbort completion is raised unless paused.
                        if (_abortSignal)
                        {
                            streamwrapperObject.Close();
                            if (strm != null)
                                strm.Close();
                            if (fileuploaded)
                            {
                                UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.DalvoniaError_Success);
                            }
                            else if (!_bPause)
                            {
                                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_UserAbort);
                            }
                            return;
                        }
                    } // End Of For Loop
                    // The loop finished with every chunk accepted and no early return, so the
                    // upload is completed as a success.
                    streamwrapperObject.Close();
                    if (strm != null)
                        strm.Close();
                    _logger.LogToFile("     XspManager UploadChunks", LogActionStatus.LogActionStatus_Fail, LogActionType.LogActionType_XSP);


                    UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.DalvoniaError_Success);
                }
            }
            catch (WebException ex)
            {
                // A WebException that escapes the per-chunk handlers retries the whole call. The
                // address switch follows the same rule as at 500, and gsFile.offset is left as it
                // was, so the retry resumes from this call's starting chunk.
                _logger.LogException("     XspManager UploadChunks WebException " + ex.Message, ex);

                bool SwitchEndPoint = false;

                //WebException 2 -require SSL End-point
                _logger.LogException("Exception Status: " + ex.Status);
                if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        SwitchEndPoint = true;
                    }
                }
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager UploadChunks WebException 2 -- Number of Tries: " + tries.ToString(), ex);
                    System.Threading.Thread.Sleep(5000);
                    SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, SwitchEndPoint);
                }
                else
                {
                    // Past _maxNumberToTry the escaped WebException is reported as
                    // DalvoniaError_NetworkError.
                    ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_NetworkError, ex.Message.ToString());
                }
            }
            catch (IOException ex)
            {
                // An IOException escaping the loop, for example while opening or reading the
                // source, completes the upload as DalvoniaError_IOError without retry.
                _logger.LogException("     XspManager UploadChunks IO Error " + ex.Message, ex);
                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.DalvoniaError_IOError);
            }
            catch (Exception e)
            {
                // All other failures are reported as DalvoniaError_InternalException. These
                // include the zero-size exceptions thrown at 70 and 75 and a non-numeric
                // errorCode.
                _logger.LogException("     XspManager UploadChunks : " + e.Message, e);
                ErrorOccurredInner(DalvoniaErrorCodes.DalvoniaError_InternalException, e.Message.ToString());
            }
        }
    }
}
