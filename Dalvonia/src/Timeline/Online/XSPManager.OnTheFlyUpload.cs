/*
 * Uploads a file to the server in pieces, compressing its bytes on the fly and cutting the
 * compressed output into pieces of chunkSize bytes. UploadCompressdOntheFlyChunkes reads the
 * source in raw blocks and feeds each block to an OntheflyZipStreamXceedClass. Whenever the
 * compressed buffer reaches or passes chunkSize, it sends one piece through
 * oUploadCompressedStream, numbering pieces with a running counter. Each server reply goes through
 * bParseResult, which turns the error code into completion or error events and tells the loop
 * whether to go on. A chunk offset loaded from disk at the start lets a resumed upload recompress
 * from the beginning yet not resend pieces numbered below that offset. UploadFile and
 * UploadMultiFiles clear _abortSignal and hand off to SendChunkes or SendFullFilesThread.
 */
using System;
using System.Linq;
using System.IO;
using OnlineHandlerBase;
using System.Xml;
using System.Xml.Serialization;
using LanreNor;
using System.Runtime.InteropServices.ComTypes;
using Timeline.Online.Classes;
using System.Security.Cryptography;
using ZetaLongPaths;
using System.Security.Principal;




namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Reads the source once from byte 0, compressing each raw block and uploading compressed
        /// pieces. The counter u numbers the pieces and is compared with _nCompressedChunckOffset
        /// to decide whether each piece is sent or skipped. Results are reported through
        /// UploadCompleteInner, ErrorOccurredInner or UploadProgressInner rather than returned. It
        /// returns early when the file changed since it was queued or when bParseResult says to
        /// stop. Exceptions inside the main try are logged and reported, and its finally block
        /// clears the zip stream.
        /// </summary>
        void UploadCompressdOntheFlyChunkes(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, GSFile gsFile, int tries, string sMachineID, string sUserID)
        {
            _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes ... FileName : " + gsFile.sBackupFileSource, GenieLog.LogActionStatus.DEBUG, GenieLog.LogActionType.ACTION);
            _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes URI: " + serverName, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.ACTION);

            // Thumbnails are read from fileSource; for other files sBackupFileSource stays as it
            // is. That path is the one opened for reading below.
            gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;
            
            // The masked value of nFileFlags with 4ul becomes the constructor's first flag: any
            // non-zero result gives true.
            OntheflyZipStreamXceedClass OntheflyZipStream = new OntheflyZipStreamXceedClass(Convert.ToBoolean(gsFile.nFileFlags & 4ul), gsFile.FileName);

            CompressedFileInfo compressedFileInfo = new CompressedFileInfo("", 0, 0, 0, "");
            // Loads any saved state for this file. The returned compressedFileInfo supplies the
            // saved file hash and chunk offset used below to decide where sending resumes.
            bool loadState = OntheflyZipStream.oReadRemaingFromDisk(gsFile.fileSource, out compressedFileInfo);

            XmlDocument xmlDocuemntComp = new XmlDocument();
            string oXMLFileHash = string.Empty;
            try
            {
                // The cached .gsxml for this file is looked up in the backup cache directory under
                // fileSource plus ".gsxml". Its OnlineApi/GSXml/FileHash node is compared with the
                // saved hash further down.
                xmlDocuemntComp.Load(ZlpPathHelper.Combine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory, gsFile.fileSource + ".gsxml"));
                oXMLFileHash = xmlDocuemntComp.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText;
            }
            catch (Exception)
            {
                // A missing file, unreadable XML or absent node all land here. "Not Found" then
                // differs from the saved hash unless that hash is the same text, so the offset is
                // reset and every piece is sent.
                oXMLFileHash = "Not Found";
            }

            long lastWriteDate = 0;
            try
            {
                // The time comes from sCallBackPath, not from the path that is read. It is turned
                // into a UTC file time, a count of 100-nanosecond intervals, so it can be compared
                // with lModificationDate.
                DateTime lastWriteTime = new ZlpFileInfo(gsFile.sCallBackPath).LastWriteTime;
                lastWriteTime = lastWriteTime.ToUniversalTime();
                lastWriteDate = lastWriteTime.ToFileTimeUtc();
            }
            catch (Exception) { lastWriteDate = 0; }

            // System files and SQL database backups skip this check. For any other file, a write
            // time that differs from lModificationDate ends the upload with FileIsModified before
            // the source is opened. A failed lookup gives 0, which also fails the check unless
            // lModificationDate is 0.
            if (!gsFile.isSystemFile && !gsFile.IsSQLDBBackup && lastWriteDate != gsFile.lModificationDate)
            {
                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.FileIsModified);
                return;
            }
            
            // A matching hash keeps the saved offset minus one. Example: a saved offset of 5
            // becomes 4; with the u >= 4 test, pieces 0 to 3 are recompressed but not sent, and
            // sending starts at piece 4. A saved offset of 0 becomes -1, which every u passes. A
            // mismatch sets 0, and the "== 0" tests below then send every piece.
            if (compressedFileInfo._sFileHash != oXMLFileHash)
            {
                compressedFileInfo._nCompressedChunckOffset = 0;
            }
            else
            {
                compressedFileInfo._nCompressedChunckOffset -= 1;
            }

            try
            {
                // Reading always starts at byte 0 and part 0, also when resuming; the offset only
                // suppresses uploads of pieces, not the reading or compressing that produces them.
                long iReadFrom = 0;
                long lReadRemaing = 0;
                int nRead = 0;
                long totalByteRead = 0;
                bool bIsEndOfStream = false;
                string sTempDir = string.Empty;
                int u = 0;                

                ComStreamWrapper oComStreamWrapper = null;
                IStream oComSourceFileStream = null;
                FileStream fs = null;

                // Paths longer than 250 characters are opened through ZlpFileInfo from
                // ZetaLongPaths; shorter ones through SHCreateStreamOnFile with the mode value
                // 32u. Both end up in a ComStreamWrapper, so the loop reads a single stream type.
                if (gsFile.sBackupFileSource.Length > 250)
                {
                    fs = new ZlpFileInfo(gsFile.sBackupFileSource).OpenRead();
                }
                else
                {                                        
                    SharedWin32.SHCreateStreamOnFile(gsFile.sBackupFileSource, 32u, ref oComSourceFileStream);
                }

                if (gsFile.sBackupFileSource.Length > 250)
                {
                    oComStreamWrapper = new ComStreamWrapper(fs);
                }
                else
                {
                    oComStreamWrapper = new ComStreamWrapper(oComSourceFileStream);
                }

                // Disposing the wrapper at the end of this using also covers the early returns
                // made inside it.
                using (oComStreamWrapper)
                {                    
                    #region While read

                    // added to avoid bad file or folder
                    bIsEndOfStream = (totalByteRead == oComStreamWrapper.Length);

                    // Counts raw blocks, not compressed pieces: a 10,485,760-byte file with
                    // chunkSize 4,194,304 gives ceil(2.5) = 3. The loop can run more passes than
                    // this, because it also continues while bIsEndOfStream is true.
                    long iNumberOfParts = (long)Math.Ceiling((double)oComStreamWrapper.Length / chunkSize);

                    MemoryStream fHashStream = new MemoryStream();

                    // An empty file is sent as one empty piece marked last. With the last flag
                    // set, bParseResult returns false for every code, so this branch always closes
                    // the source and ends the method.
                    if (oComStreamWrapper.Length == 0)
                    {
                        ErrorInfo oErrorInfo = oUploadCompressedStream(new MemoryStream(), new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, u, string.Empty, true, oComStreamWrapper.Length, false);

                        u++;

                        if (!bParseResult(oErrorInfo, true, OntheflyZipStream, oComStreamWrapper))
                        {
                            try
                            {
                                oComStreamWrapper.Close();
                                if (fs != null)
                                {
                                    fs.Close();
                                }
                            }
                            catch (Exception)
                            {

                            }
                            return;
                        }
                    }

                    _logger.LogToFile_DEBUG("Begin compressing file: " + gsFile.sBackupFileSource);

                    //initial values
                    _logger.LogToFile_DEBUG("Starting from part: " + iReadFrom);
                    _logger.LogToFile_DEBUG("Number of parts: " + iNumberOfParts);
                    _logger.LogToFile_DEBUG("Chunk size: " + chunkSize);

                    // Runs while raw parts remain or, once the source is fully read, until the
                    // leftover compressed bytes fit one chunk. Each end-of-stream pass that still
                    // holds more than chunkSize compressed bytes reads nothing and only splits off
                    // another piece.
                    for (long lLoopCounter = iReadFrom; lLoopCounter < iNumberOfParts || bIsEndOfStream; lLoopCounter++)
                    {
                        _logger.LogToFile_DEBUG("begin processing part/chunk: " + lLoopCounter);

                        // if endof stream and no more byte to read than upload what's left in compress stream.
                        if (bIsEndOfStream && OntheflyZipStream.oCompressedOutputStream.Position <= chunkSize)
                        {
                            _logger.LogToFile_DEBUG("Reached end of file");

                            _logger.LogToFile_DEBUG("Stream Position: " + OntheflyZipStream.oCompressedOutputStream.Position);


                            MemoryStream msRemainingStream = new MemoryStream();

                            // The returned stream is the piece to send and the out stream holds
                            // what follows it.
                            MemoryStream msCompressedStreamChunk = oSplitCompressedStream(OntheflyZipStream.oCompressedOutputStream, out msRemainingStream, chunkSize);

                            _logger.LogToFile("Compressed stream split, remaining stream position: " + msRemainingStream.Position + " bytes. And length: " + msRemainingStream.Length);

                            OntheflyZipStream.oCompressedOutputStream.Seek(0, SeekOrigin.End);
                            long currentMsPosition = OntheflyZipStream.oCompressedOutputStream.Position;

                            _logger.LogToFile_DEBUG("compressed stream position reset: " + currentMsPosition);

                            // Sets the compressed stream's length to the bytes of all earlier
                            // pieces plus this piece, then closes it. For u = 3, chunkSize =
                            // 4,194,304 and a 1,000-byte piece, the length set is 12,583,912.
                            // currentMsPosition, taken before the close, marks where any bytes
                            // added by vCloseCompressedStream begin.
                            OntheflyZipStream.oCompressedOutputStream.SetLength((long)u * chunkSize + msCompressedStreamChunk.Length);
                            OntheflyZipStream.vCloseCompressedStream();

                            //Weird, but work
                            OntheflyZipStream.oCompressedOutputStream.SetLength(-1);
                            // Seeking to the start and then to currentMsPosition leaves the stream
                            // at the recorded end. The copy below therefore starts there and goes
                            // into msCompressedStreamChunk.
                            OntheflyZipStream.oCompressedOutputStream.Seek(0, SeekOrigin.Begin);
                            OntheflyZipStream.oCompressedOutputStream.Seek(currentMsPosition, SeekOrigin.Begin);

                            vCopyStream(OntheflyZipStream.oCompressedOutputStream, ref msCompressedStreamChunk, true);
                            

                            // The closing bytes can push the final piece past chunkSize. It is
                            // then split again and sent as two pieces, the first not marked last
                            // and the second marked last, each with its own value of u.
                            if (msCompressedStreamChunk.Position > chunkSize)
                            {
                                _logger.LogToFile_DEBUG("XX Last chunk is larger than chunk size");
                                _logger.LogToFile_DEBUG("XX Last chunk size: " + msCompressedStreamChunk.Position);

                                MemoryStream msLastCompressedStreamChunk = new MemoryStream();

                                _logger.LogToFile_DEBUG("XX begin splitting compressed stream");
                                MemoryStream msTemp = oSplitCompressedStream(msCompressedStreamChunk, out msLastCompressedStreamChunk, chunkSize);

                                _logger.LogToFile_DEBUG("XX Compressed stream split, remaining stream position: " + msRemainingStream.Position + " bytes. And length: " + msRemainingStream.Length);

                                ErrorInfo oErrors = null;

                                // A piece whose number u is below the offset is not resent: the
                                // split piece is closed and progress is reported as chunkSize * u.
                                // For example, u = 2 with chunkSize 4,194,304 reports 8,388,608
                                // against the source length. An offset of 0 always sends.
                                if (u >= compressedFileInfo._nCompressedChunckOffset || compressedFileInfo._nCompressedChunckOffset == 0)
                                {
                                    _logger.LogToFile_DEBUG("XX Uploading compressed stream of size: " + msCompressedStreamChunk.Length + " bytes. And position: " + msCompressedStreamChunk.Position);

                                    oErrors = oUploadCompressedStream(msTemp, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, u, string.Empty, false, oComStreamWrapper.Length, false);
                                    
                                    _logger.LogToFile_DEBUG("XX Upload compressed stream finished, with error: " + oErrors.enumErrorCode.ToString());
                                }
                                else
                                {
                                    msTemp.Close();                                    
                                    UploadProgressInner(gsFile.sBackupFileSource, ((long)chunkSize * u), oComStreamWrapper.Length, 1, chunkSize, true);                                    
                                }

                                u++;

                                ////check result of uploaded chunk
                                if (oErrors != null)
                                {
                                    // For a piece not marked last, bParseResult returns true only
                                    // on Success, so any other code ends the upload here.
                                    if (!bParseResult(oErrors, false, OntheflyZipStream, oComStreamWrapper))
                                    {
                                        return;
                                    }
                                }
                                
                                ////end of stream, upload last chunk                                
                                ErrorInfo oLastChunkErrors = null;

                                if (u >= compressedFileInfo._nCompressedChunckOffset || compressedFileInfo._nCompressedChunckOffset == 0)
                                {
                                    _logger.LogToFile_DEBUG("XX Uploading remaining compressed stream of size: " + msLastCompressedStreamChunk.Length + " bytes. And position: " + msLastCompressedStreamChunk.Position);

                                    // The remainder goes out marked last, with u already advanced
                                    // past the piece just handled.
                                    oLastChunkErrors = oUploadCompressedStream(msLastCompressedStreamChunk, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, u, string.Empty, true, oComStreamWrapper.Length, false);

                                    _logger.LogToFile_DEBUG("XX Upload remaining compressed stream finished, with error: " + oLastChunkErrors.enumErrorCode.ToString());
                                }
                                else
                                {
                                    msLastCompressedStreamChunk.Close();                                    
                                    UploadProgressInner(gsFile.sBackupFileSource, ((long)chunkSize * u), oComStreamWrapper.Length, 1, chunkSize, true);
                                }

                                u++;
                                // vClear runs before the last result is checked. Because
                                // bParseResult returns false for every code when the last flag is
                                // set, a sent last piece always ends the method here.
                                OntheflyZipStream.vClear();

                                //check result of last chunk
                                if (oLastChunkErrors != null)
                                {
                                    if (!bParseResult(oLastChunkErrors, true, OntheflyZipStream, oComStreamWrapper))
                                    {
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                _logger.LogToFile_DEBUG("YY Last chunk is less or equal than chunk size");
                                _logger.LogToFile_DEBUG("YY Last chunk size: " + msCompressedStreamChunk.Position);
                                ////upload file
                                ErrorInfo oLastChunkErrors = null;
                                // The final piece fits in one chunk and, unless skipped by the
                                // offset test, is sent marked last.
                                if (u >= compressedFileInfo._nCompressedChunckOffset || compressedFileInfo._nCompressedChunckOffset == 0)
                                {
                                    _logger.LogToFile_DEBUG("YY Uploading compressed stream of size: " + msCompressedStreamChunk.Length + " bytes. And position: " + msCompressedStreamChunk.Position);

                                    oLastChunkErrors = oUploadCompressedStream(msCompressedStreamChunk, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, u, string.Empty, true, oComStreamWrapper.Length, false);

                                    _logger.LogToFile_DEBUG("YY Upload compressed stream finished, with error: " + oLastChunkErrors.enumErrorCode.ToString());
                                }
                                else
                                {
                                    msCompressedStreamChunk.Close();                                    
                                    UploadProgressInner(gsFile.sBackupFileSource, ((long)chunkSize * u), oComStreamWrapper.Length, 1, chunkSize, true);
                                }

                                u++;
                                OntheflyZipStream.vClear();

                                ////check result of last chunk
                                if (oLastChunkErrors != null)
                                {
                                    if (!bParseResult(oLastChunkErrors, true, OntheflyZipStream, oComStreamWrapper))
                                    {
                                        return;
                                    }
                                }
                            }
                            // The loop exits after the final piece whether or not it was sent.
                            // When that send was skipped, no result is parsed and no completion
                            // event is raised here.
                            break;
                        }
                        else
                        {
                            ////read bytes from file
                            lReadRemaing = oComStreamWrapper.Length - totalByteRead;

                            _logger.LogToFile_DEBUG("Total bytes read (flat): " + totalByteRead);
                            _logger.LogToFile_DEBUG("Remaining bytes: " + lReadRemaing);

                            byte[] baBuffer;
                            if (lReadRemaing >= chunkSize)
                            {
                                baBuffer = new byte[chunkSize];
                                _logger.LogToFile_DEBUG("Buffer size: " + chunkSize);
                            }
                            else
                            {
                                baBuffer = new byte[lReadRemaing];
                                _logger.LogToFile_DEBUG("buffer size: " + lReadRemaing);
                            }

                            if (lReadRemaing > 0)
                            {
                                nRead = oComStreamWrapper.Read(baBuffer, 0, baBuffer.Length);
                                totalByteRead += nRead;
                                _logger.LogToFile_DEBUG("Bytes read this run: " + nRead);
                                _logger.LogToFile_DEBUG("Total bytes read so far: " + totalByteRead);
                                // Turns true exactly when the running total equals the source
                                // length; a short read leaves it false and the next pass asks for
                                // the rest.
                                bIsEndOfStream = (totalByteRead == oComStreamWrapper.Length);
                                _logger.LogToFile_DEBUG("Reached EOS: " + bIsEndOfStream.ToString());

                                //chunk is ready for compression
                                _logger.LogToFile_DEBUG("Begin compressing buffer");
                                // vCompress gets nRead, not the buffer length, so only bytes
                                // actually read are compressed.
                                OntheflyZipStream.vCompress(baBuffer, nRead);
                                _logger.LogToFile_DEBUG("END compressing buffer");

                                _logger.LogToFile_DEBUG("Compressed stream length: " + OntheflyZipStream.oCompressedOutputStream.Position);
                            }
                            baBuffer = null;
                        }

                        // A full garbage collection runs on every pass of the loop.
                        GC.Collect();

                        //extract current chunk from memory and upload it
                        if (OntheflyZipStream.oCompressedOutputStream.Position > chunkSize)
                        {
                            _logger.LogToFile_DEBUG("Compressed stream is larger than chunk size. Must split compressed stream");
                            MemoryStream RemainingStream = new MemoryStream();
                            MemoryStream compressedStreamChunk = oSplitCompressedStream(OntheflyZipStream.oCompressedOutputStream, out RemainingStream, chunkSize);

                            _logger.LogToFile_DEBUG("Compressed stream split, remaining stream position: " + RemainingStream.Position + " bytes. And length: " + RemainingStream.Length);

                            ErrorInfo oErrors = null;

                            // This test uses u > offset while the others use u >= offset. With
                            // offset 4, a piece numbered 4 made here is skipped, while one
                            // numbered 4 made in another branch is sent. The same value is passed
                            // on to vResetZipMemoryStream.
                            bool isInteriorChunk = u > compressedFileInfo._nCompressedChunckOffset || compressedFileInfo._nCompressedChunckOffset == 0;
                            //upload compressed stream
                            if (isInteriorChunk)
                            {
                                _logger.LogToFile_DEBUG("Uploading compressed stream of size: " + compressedStreamChunk.Length + " bytes. And position: " + compressedStreamChunk.Position);
                                oErrors = oUploadCompressedStream(compressedStreamChunk, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, u, string.Empty, false, oComStreamWrapper.Length, false);
                                _logger.LogToFile_DEBUG("Upload compressed stream finished, with error: " + oErrors.enumErrorCode.ToString());
                            }
                            else
                            {
                                compressedStreamChunk.Close();                                
                                UploadProgressInner(gsFile.fileSource, ((long)chunkSize * u), oComStreamWrapper.Length, 1, chunkSize, true);                                
                            }

                            u++;

                            //check result of uploaded chunk
                            if (oErrors != null)
                            {                                
                                if (!bParseResult(oErrors, false, OntheflyZipStream, oComStreamWrapper))
                                {
                                    return;
                                }
                            }

                            // State at this point: the source name, the compressed position after
                            // the split, the raw bytes read so far, the already incremented u and
                            // the file hash. It is handed to vResetZipMemoryStream together with
                            // the leftover bytes.
                            CompressedFileInfo compressedFileInfoComp = new CompressedFileInfo(gsFile.fileSource, OntheflyZipStream.oCompressedOutputStream.Position, totalByteRead, u, gsFile.fileHash);

                            //move remaining compressed stream part to original stream                                  
                            _logger.LogToFile_DEBUG("Moving remaining of compressed stream to original stream");

                            OntheflyZipStream.vResetZipMemoryStream(0, RemainingStream, compressedFileInfoComp, isInteriorChunk);
                        }
                        else if (OntheflyZipStream.oCompressedOutputStream.Position >= chunkSize)
                        {
                            //exactly chunksize
                            if (OntheflyZipStream.oCompressedOutputStream.Position == chunkSize)
                            {//upload chunk
                                _logger.LogToFile_DEBUG("compressed stream reached chunk size: " + chunkSize);
                                ErrorInfo oErrors = null;
                                MemoryStream compressedStreamChunk = new MemoryStream();

                                if (u >= compressedFileInfo._nCompressedChunckOffset || compressedFileInfo._nCompressedChunckOffset == 0)
                                {
                                    // The whole compressed buffer, exactly chunkSize bytes, is
                                    // copied into compressedStreamChunk and sent as one piece not
                                    // marked last.
                                    vCopyStream(OntheflyZipStream.oCompressedOutputStream, ref compressedStreamChunk, false);

                                    _logger.LogToFile_DEBUG("Uploading compressed stream of size: " + compressedStreamChunk.Length + " bytes. And position: " + compressedStreamChunk.Position);
                                    oErrors = oUploadCompressedStream(compressedStreamChunk, new Uri(serverName), serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, u, string.Empty, false, oComStreamWrapper.Length, false);
                                    _logger.LogToFile_DEBUG("Upload compressed stream finished, with error: " + oErrors.enumErrorCode.ToString());
                                }
                                else
                                {
                                    // A piece skipped here is closed without an
                                    // UploadProgressInner call, unlike the other skip paths.
                                    compressedStreamChunk.Close();
                                }

                                u++;

                                //check result of uploaded chunk
                                if (oErrors != null)
                                {                                    
                                    if (!bParseResult(oErrors, false, OntheflyZipStream, oComStreamWrapper))
                                    {
                                        return;
                                    }
                                }
                                CompressedFileInfo compressedFileInfoComp = new CompressedFileInfo(gsFile.fileSource, OntheflyZipStream.oCompressedOutputStream.Position, totalByteRead, u, gsFile.fileHash);
                                // The compressed stream restarts empty, since the whole buffer
                                // became one piece. u has already been incremented, so the send
                                // test is computed for the next number.
                                OntheflyZipStream.vResetZipMemoryStream(0, new MemoryStream(), compressedFileInfoComp, u > compressedFileInfo._nCompressedChunckOffset || compressedFileInfo._nCompressedChunckOffset == 0);
                            }
                        }
                        // When fewer than chunkSize compressed bytes are buffered, neither branch
                        // above runs and the bytes carry over to the next pass.
                        nRead = 0;
                    }
                    #endregion
                }
            }
            catch (IOException ex)
            {

                // IO failures end this file with xspIOException. Any other exception is reported
                // as InternalException through ErrorOccurredInner, with no per-file completion
                // call.
                _logger.LogException("     XspManager UploadChunks IO Error " + ex.Message, ex);
                UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.xspIOException);
            }
            catch (Exception ex)
            {                
                _logger.LogException("     XspManager UploadChunks : " + ex.Message, ex);
                ErrorOccurredInner(DalvoniaErrorCodes.InternalException, ex.Message);
            }
            finally
            {
                // Clears the zip stream on every exit from the try, including the early returns
                // and after the final piece, which already cleared it.
                OntheflyZipStream.vClear();
            }
        }

        /// <summary>
        /// Maps one server reply to events. It returns true only when the code is Success and the
        /// piece is not the last one, meaning the loop should continue. Every other case returns
        /// false: a last piece that succeeded, or any failure. Per-file outcomes go through
        /// UploadCompleteInner, account- or machine-level ones through ErrorOccurredInner, and
        /// quota codes through both.
        /// </summary>
        bool bParseResult(ErrorInfo oErrorInfo, bool bisLastChunck, OntheflyZipStreamXceedClass OntheflyZipStream, ComStreamWrapper fsSource)
        {
            GSFile gsFile = oErrorInfo.gsfFile;
            string sErrorMsg = oErrorInfo.sErrorMessage;
            DalvoniaErrorCodes oDalvoniaErrorCode = oErrorInfo.enumErrorCode;

            switch (oDalvoniaErrorCode)
            {
                case DalvoniaErrorCodes.Success:
                    {
                        _logger.LogToFile("     XspManager UploadChunks .... Success", GenieLog.LogActionStatus.SUCCESS, GenieLog.LogActionType.ACTION);
                        if (bisLastChunck)
                        {
                            //check and remove completed file from DB | File might be failed uploading before only becasue sleep mode took place
                            try
                            {
                                // Closing the source can fail without stopping completion; the
                                // exception is ignored.
                                fsSource.Close();
                            }
                            catch (Exception)
                            {

                            }
                            // The failed-upload record is keyed by a hash of fileDestination and
                            // fileHash. Removing it here clears any entry left by an earlier
                            // failed attempt of the same file.
                            ulong fileHashUlong = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                            FailedElasticDB.Instance().TryRemoveItem(fileHashUlong);//delete record if exist, now it's done


                            string sFileSource = gsFile.fileSource;
                            UploadCompleteInner(sFileSource, true, DalvoniaErrorCodes.Success);
                            // Saved resume state is deleted only after success is reported, here
                            // and for DedupExist.
                            OntheflyZipStream.vDeleteStateFilesOnComplete(gsFile.fileSource);                                
                            return false;
                        }
                        break;
                    }
                case DalvoniaErrorCodes.xspIOException:
                    {
                        _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.xspIOException);
                        return false;
                    }
                case DalvoniaErrorCodes.AuthenticationError:
                    {
                        _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.AuthenticationError, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.InvalidPassword:
                    {
                        _logger.LogToFile("     XspManager ploadChunks InvalidPassword (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.InvalidPassword, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.AccessDenied:
                    {
                        _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.AccessDenied);
                        return false;
                    }
                case DalvoniaErrorCodes.InternalException:
                    {
                        _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.InternalException, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.MachineSuspended:
                    {
                        _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.MachineSuspended, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.AccountSuspended:
                    {
                        _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.AccountSuspended, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.UserSuspended:
                    {
                        _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.UserSuspended, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.AccountExpired:
                    {
                        _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.AccountExpired, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.MachineQuotaExceeded:
                    {
                        _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.MachineQuotaExceeded, sErrorMsg);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.MachineQuotaExceeded);
                        return false;
                    }
                case DalvoniaErrorCodes.MachineColdQuotaExceeded:
                    {
                        _logger.LogToFile("     XspManager UploadChunks MachineColdQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.MachineColdQuotaExceeded, sErrorMsg);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.MachineColdQuotaExceeded);
                        return false;
                    }
                case DalvoniaErrorCodes.BlockedIpAddress:
                    {
                        _logger.LogToFile("     XspManager UploadChunks BlockedIpAddress (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.BlockedIpAddress, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.MachineNotFound:
                // MachineNotFound is reported under the MachineDeleted code.
                case DalvoniaErrorCodes.MachineDeleted:
                    {
                        _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.MachineDeleted, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.UserDeleted:
                    {
                        _logger.LogToFile("     XspManager UploadChunks UserDeleted (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.UserDeleted, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.UserUnconfirmed:
                    {
                        _logger.LogToFile("     XspManager UploadChunks UnconfirmedUser (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(DalvoniaErrorCodes.UserUnconfirmed, sErrorMsg);
                        return false;
                    }
                case DalvoniaErrorCodes.UserQuotaExceeded:
                    {
                        _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(oDalvoniaErrorCode, sErrorMsg);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.UserQuotaExceeded);
                        return false;
                    }
                case DalvoniaErrorCodes.UserColdQuotaExceeded:
                    {
                        _logger.LogToFile("     XspManager UploadChunks UserColdQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(oDalvoniaErrorCode, sErrorMsg);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.UserColdQuotaExceeded);
                        return false;
                    }
                case DalvoniaErrorCodes.AccountQuotaExceeded:
                    {
                        _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(oDalvoniaErrorCode, sErrorMsg);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.AccountQuotaExceeded);
                        return false;
                    }
                case DalvoniaErrorCodes.AccountColdQuotaExceeded:
                    {
                        _logger.LogToFile("     XspManager UploadChunks AccountColdQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(oDalvoniaErrorCode, sErrorMsg);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.AccountColdQuotaExceeded);
                        return false;
                    }
                // DedupExist ends the file as a success with no further pieces sent. The source is
                // not closed and no failed-upload record is removed on this path.
                case DalvoniaErrorCodes.DedupExist:
                    {
                        _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        UploadCompleteInner(gsFile.fileSource, true, DalvoniaErrorCodes.Success);
                        OntheflyZipStream.vDeleteStateFilesOnComplete(gsFile.fileSource);
                        return false;
                    }
                case DalvoniaErrorCodes.FileAborted:
                    {
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.FileAborted);
                        _logger.LogToFile("     XspManager UploadChunks FileAborted ... ", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        return false;
                    }
                case DalvoniaErrorCodes.UploadIDNotExists:
                    {
                        _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        UploadCompleteInner(gsFile.fileSource, false, DalvoniaErrorCodes.UploadIDNotExists);
                        return false;
                    }
                case DalvoniaErrorCodes.UploadIDOverWritten:
                    {
                        ErrorOccurredInner(oDalvoniaErrorCode, sErrorMsg);
                        return false;
                    }
                // FilePaused stops the loop without any completion or error event, and the saved
                // state files are not deleted here.
                case DalvoniaErrorCodes.FilePaused:
                    {
                        _logger.LogToFile("     XspManager UploadChunks FilePaused ... ", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        return false;
                    }
                // Codes not listed are passed to ErrorOccurredInner unchanged.
                default:
                    {
                        _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.RESPONSE);
                        ErrorOccurredInner(oDalvoniaErrorCode, sErrorMsg);
                        return false;
                    }
            }
            // Reached only by Success on a piece that is not last.
            return true;
        }
       
        /// <summary>
        /// Starts a multi-file send: clears _abortSignal, then passes the file array to
        /// SendFullFilesThread with tries set to 0.
        /// </summary>
        public void UploadMultiFiles(string serverName, string userName, string password, string machineName, string GUID, int maxFilestoUpload, int bufferSize, GSFile[] gsFiles, string sMachineID, string sUserID)
        {
            _abortSignal = false;
            SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, 0, sMachineID, sUserID, false);
        }

        // Uploads one file in chunks of chunkSize (compressed on the fly when its flags say so);
        // the result comes back through UploadCompleteInner or ErrorOccurredInner.
        public void UploadFile(string serverName, string userName, string password, string machineName, string GUID, int chunkSize, int bufferSize, GSFile gsFile, string sMachineID, string sUserID)
        {
            // Clears _abortSignal first, as UploadMultiFiles does, then calls SendChunkes with
            // tries set to 0.
            _abortSignal = false;
            SendChunkes(serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, 0, sMachineID, sUserID, false);
        }

        
    }       
}
