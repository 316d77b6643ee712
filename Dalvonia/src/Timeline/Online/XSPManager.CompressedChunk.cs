/*
 * Uploads one in-memory compressed chunk of a file as a single HTTP POST. Account, machine, file
 * and chunk details travel in request headers, and the chunk bytes form the body.
 * oUploadCompressedStream writes the body in buffer-sized pieces, raises progress at most every
 * 250 ms, throttles, and checks the shared abort and pause flags after each piece. Transport
 * errors lead to a 5-second wait and a recursive retry, and timeouts or dropped connections
 * upgrade an http server name to https. After sending, the server's errorCode header becomes the
 * returned ErrorInfo. vCopyStream and oSplitCompressedStream are helpers that copy a stream and
 * cut its written part into a first piece and a remainder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;
using GenieLog;
using Ionic.Zlib;
using OnlineHandlerBase;
using Timeline;
using Timeline.Online.Classes;
using ZetaLongPaths;
using LanreNor;

namespace Timeline.Online
{
    public partial class XSPManager : OnlineHandlerBase.XspHandler
    {
        /// <summary>
        /// Copies input into output up to input's end, starting from the beginning, or from the
        /// current position when bDeontSeek is true, then flushes output. output is passed by ref
        /// but is only written to and never replaced.
        /// </summary>
        private void vCopyStream(MemoryStream input, ref MemoryStream output, bool bDeontSeek = false)
        {
            // Without this seek, copying starts wherever the caller last left input's position.
            if (!bDeontSeek)
                input.Seek(0, SeekOrigin.Begin);
            // The buffer is the remaining length capped at 32768. With 10,000 bytes left it is
            // 10,000 bytes and one read copies everything; with 100,000 left it is 32768 and four
            // reads copy 32768, 32768, 32768 and 1696.
            var buffer = new byte [(32768 > input.Length - input.Position) ? input.Length - input.Position : 32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
            output.Flush();
        }

        /// <summary>
        /// Sends the whole of oMemoryStream as one chunk and returns an ErrorInfo built from the
        /// server's code or from a local failure. nChunkOffset is a chunk index that is multiplied
        /// by chunkSize to give the byte offset. tries counts attempts against _maxNumberToTry.
        /// sslChange is true only on a retry made after switching http to https; once that attempt
        /// writes or gets a response, it creates the forced-SSL marker. The stream is always closed
        /// by the finally block before a normal return.
        /// </summary>
        private XSPManager.ErrorInfo oUploadCompressedStream(MemoryStream oMemoryStream, Uri uri,
            string serverName, string userName, string password, string machineName, string GUID, long chunkSize,
            int bufferSize, OnlineHandlerBase.GSFile gsFile, int tries, string sMachineID, string sUserID,
            long nChunkOffset, string sFileGUID, bool bIsLastChunck, long lTotalFileSize,
            bool sslChange = false)
        {
            // When settings force SSL, an http server name is rewritten to https and uri is
            // rebuilt from it, replacing the uri passed in. Retries also rebuild uri from
            // serverName.
            if (serverName.StartsWith("http://") && Dalvonia.Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
                uri = new Uri(serverName);
            }
            // Rewinding lets retries, which pass the same stream, send the chunk from its first
            // byte again.
            oMemoryStream.Seek(0, SeekOrigin.Begin);
            string timeStamp = GetTimeStamp();
            // The destination path goes out as Base64 of its UTF-8 bytes, so any character in the
            // path fits in a header value.
            string strFileName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(gsFile.fileDestination));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);

            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.KeepAlive = true;
            request.Accept = "*/*";
            request.UserAgent = _userAgent;
            // The timeout is derived from the chunk size, so larger chunks get whatever longer
            // limit GetRequestTimeout gives.
            request.Timeout = GetRequestTimeout((int)chunkSize);
            request.KeepAlive = true;
            request.AllowWriteStreamBuffering = true;

            request.Headers.Add("Email", userName);
            // The hashed password value depends on timeStamp, and the same timeStamp is sent in
            // the TimeStamp header below, so both must come from this one GetTimeStamp call.
            request.Headers.Add("passWord", SH1(userName, password, timeStamp, false));
            // IsDeploy is "True" when the deployment setting is on, or when userName and password
            // compare equal and the account is an ADFS account.
            bool isDeploy = (userName.CompareTo(password) == 0);
            request.Headers.Add("IsDeploy", (Dalvonia.Settings.GetInstance().IsDeployment() || (isDeploy && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount)) ? "True" : "False");
            request.Headers.Add("machineName", sEncodeBase64(machineName));
            request.Headers.Add("MachineGUID", GUID);
            request.Headers.Add("CheckDeletedStatus", "True");
            request.Headers.Add("CheckUnConfirmed", "True"); 

            request.Headers.Add("SmallThumbHash", gsFile.smallThumbHash.ToString());
            request.Headers.Add("LargeThumbHash", gsFile.largeThumbHash.ToString());
            request.Headers.Add("Exif", gsFile.exifDataAsXML);
            request.Headers.Add("fileCost", gsFile.fileCost.ToString());

            request.Headers.Add("fileGUID", sFileGUID.ToString());

            // A hash of destination path and file hash is looked up in the failed list, and the
            // FailedES header carries "1" when it is found, else "0".
            UInt64 nActualHash = Classes.FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
            bool IsFailed = Classes.FailedElasticDB.Instance().IsFileFailed(nActualHash);
            _logger.LogToFile("*oUploadCompressedStream* Is Failed Elastic: " + IsFailed.ToString());
            request.Headers.Add("FailedES", IsFailed ? "1" : "0");

            bool bCSEEnabled = Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
            // Action choice: a DataArchive archive sends PutData, plus MachineKey only when that
            // key is non-empty and not "0". A Logs archive sends SendLogs with name and empty
            // comments. An SQL backup sends UploadSQLBackupFiles. Any other file sends PutCSEFile
            // with its CSE GUID and encrypted password when CES is enabled, else PutChunkedFile.
            // An archive of any other type gets no Action header.
            if (gsFile.isDalvoniaDataArchive)
            {
                if (gsFile.archiveType == LanreNor.UploadArchiveType.DataArchive)
                {
                    request.Headers.Add("Action", "PutData");
                    if (!String.IsNullOrEmpty(gsFile.machineKey) && gsFile.machineKey != "0")
                    {
                        request.Headers.Add("MachineKey", gsFile.machineKey);
                    }
                }
                else if (gsFile.archiveType == LanreNor.UploadArchiveType.Logs)
                {
                    request.Headers.Add("Action", "SendLogs");
                    request.Headers.Add("Name", gsFile.FileName);
                    request.Headers.Add("Comments", "");                                      
                }
            }
            else if (gsFile.IsSQLDBBackup)
            {
                request.Headers.Add("Action", "UploadSQLBackupFiles");                
            }
            else
            {
                if (bCSEEnabled)
                {
                    request.Headers.Add("Action", "PutCSEFile");
                    request.Headers.Add("CSEGUID", gsFile.sCSEGGUID);
                    request.Headers.Add("CSEEncPWD", gsFile.sCSEEncPWD);
                }
                else
                {
                    request.Headers.Add("Action", "PutChunkedFile");
                }
            }
            
            _logger.LogToFile("File: " + gsFile.fileDestination);
            _logger.LogToFile("Upload Action: " + request.Headers["Action"]);
            _logger.LogToFile("Is MSSQL: " + gsFile.IsSQLDBBackup.ToString());

            _logger.LogToFile("TS: " + timeStamp);
            request.Headers.Add("TimeStamp", timeStamp);
            _logger.LogToFile("FS: " + gsFile.fileSize.ToString());
            request.Headers.Add("fileSize", gsFile.fileSize.ToString());
            _logger.LogToFile("FN: " + strFileName);
            request.Headers.Add("fileName", strFileName);
            _logger.LogToFile("FCS: " + gsFile.fileCompressedSize.ToString());
            request.Headers.Add("fileCompressedSize", gsFile.fileCompressedSize.ToString());
            _logger.LogToFile("FUCS: " + gsFile.fileUnCompressedSize.ToString());
            request.Headers.Add("fileUnCompressedSize", gsFile.fileUnCompressedSize.ToString());
            _logger.LogToFile("ISF: " + gsFile.isSystemFile.ToString());
            request.Headers.Add("isSystemFile", gsFile.isSystemFile.ToString());
            _logger.LogToFile("CKO: " + (nChunkOffset * chunkSize).ToString());
            // chunkOffset is a byte position. For example, chunk index 3 with a chunkSize of
            // 1,048,576 gives 3,145,728.
            request.Headers.Add("chunkOffset", (nChunkOffset * chunkSize).ToString());
            _logger.LogToFile("IL: " + bIsLastChunck.ToString());
            request.Headers.Add("isLast", bIsLastChunck.ToString());

            // When IntelligentAndOCR() is false, the single bit left out by this mask is cleared
            // in gsFile itself, before the flags are logged and sent.
            if (!Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                gsFile.nFileFlags &= 0xFBFFFFFFUL;
            _logger.LogToFile("FL: " + gsFile.nFileFlags.ToString());
            request.Headers.Add("FileFlags", gsFile.nFileFlags.ToString());
            // OCR language and page count are added only when the setting is on and every bit of
            // ocrFlag is set in the flags.
            if (Dalvonia.Settings.GetInstance()._OnlineSettings.IntelligentAndOCR() && ((gsFile.nFileFlags & ocrFlag) == ocrFlag))
            {
                request.Headers.Add("OCRLanguage", ((int)gsFile.OCRLanguage).ToString());
                request.Headers.Add("OCRPageCount", gsFile.OCRPageCount.ToString());
            }
            _logger.LogToFile("DT: " + ((int)gsFile.DriveType).ToString());
            request.Headers.Add("DriveType", ((int)gsFile.DriveType).ToString());
            _logger.LogToFile("FSH: " + gsFile.fileHash.ToString());
            request.Headers.Add("FileHash", gsFile.fileHash.ToString());
            _logger.LogToFile("ITH: " + gsFile.IsThumbnail.ToString());
            request.Headers.Add("IsThumbnail", gsFile.IsThumbnail.ToString());
            request.Headers.Add("isAbort", "False");
            // The SOAPAction header is the same whichever Action was chosen above.
            request.Headers.Add("SOAPAction", "DorteDor/PutChunkedFile");

            _logger.LogToFile("CHS: " + chunkSize.ToString());
            request.Headers.Add("ChunkSize", chunkSize.ToString());

            _logger.LogToFile("ATR: " + gsFile.nFilesAttributes.ToString());
            request.Headers.Add("FileAttributes", gsFile.nFilesAttributes.ToString());
            _logger.LogToFile("UID: " + sUserID);
            request.Headers.Add("UserID", sUserID);
            _logger.LogToFile("MID: " + sEncodeBase64(sMachineID));
            request.Headers.Add("MachineID", sEncodeBase64 (sMachineID));            
            _logger.LogToFile("     XspManager UploadChunks   ------------ FileModificationDate: " + gsFile.lModificationDate.ToString(), LogActionStatus.Information, LogActionType.Transfer);
            _logger.LogToFile("     XspManager UploadChunks   ------------ ChunkSize: " + chunkSize);

            request.Headers.Add("ModificationDate", gsFile.lModificationDate.ToString());
            request.Headers.Add("CreationDate", gsFile.lCreationDate.ToString());
           
            // ContentLength is the whole stream length, so the write loop below must send exactly
            // that many bytes; HttpWebRequest rejects a body longer or shorter than the declared
            // length.
            request.ContentLength = oMemoryStream.Length;


            byte[] buff = new byte[bufferSize];

            int bytes = 0;
            int totalBytes = 0; // temp
            int toRead;

            // The first piece is read before the network stream is opened. toRead becomes the size
            // of every later read: the whole stream when it is smaller than the buffer, else the
            // buffer length. A 5,000-byte stream with a 65,536-byte buffer is read once; a
            // 200,000-byte stream is read in pieces of 65,536.
            toRead = (int)oMemoryStream.Length;
            //Reading first time from stream           
            long lFileSize = lTotalFileSize;
            long lChunkOffset = nChunkOffset * chunkSize;
            long lSentBytes = 0;
            if (toRead < buff.Length)
            {
                bytes = oMemoryStream.Read(buff, 0, toRead);
            }
            else
            {
                bytes = oMemoryStream.Read(buff, 0, buff.Length);
                toRead = buff.Length;
            }

            // totalToRead counts down from the stream length by the bytes written, and the loop
            // ends when it reaches zero.
            long totalToRead = oMemoryStream.Length;
            // Starting at tick zero makes the first pass always report progress.
            DateTime DtPreviousTime = new DateTime(0);

            Stream s = null;
            _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() START", LogActionStatus.Start, LogActionType.Activity);

            try
            {
                // Opening the request stream connects to the server, so connection failures arrive
                // here as WebException and use the retry logic below.
                s = request.GetRequestStream();
                _logger.LogToFile("     XspManager UploadChunks request.GetRequestStream() END", LogActionStatus.Start, LogActionType.Activity);

                int llLocalSentBytes = 0;
                _logger.LogToFile("     XspManager UploadChunks BEGIN  WRITING ON NETWORK STREAM .....  ", LogActionStatus.Start, LogActionType.Activity);
                while (totalToRead != 0)
                {
                    // Each pass writes the piece read on the previous pass and then reads the next
                    // one, so one piece is always read ahead.
                    s.Write(buff, 0, bytes);
                    totalBytes += bytes;
                    // llLocalSentBytes adds the size of the piece just written and is reset after
                    // each report, so every report carries the increment since the previous one.
                    llLocalSentBytes += bytes;
                    totalToRead -= bytes;
                    try
                    {
                        // The read size stays fixed; Read returns fewer bytes near the end and 0
                        // once the stream is exhausted.
                        bytes = oMemoryStream.Read(buff, 0, toRead);

                    }
                    catch (Exception ex)
                    {
                        _logger.LogException("     XspManager UploadChunks Exception while reading "
                        + "from memory stream ****** :" + ex.Message, ex);
                    }

                    // lSentBytes is the position within the whole file: the chunk's byte offset
                    // plus the bytes written so far, which is what the progress event reports
                    // against lFileSize.
                    lSentBytes = lChunkOffset + totalBytes;
                    // Progress is raised when more than 250 ms have passed or when the last bytes
                    // are written. BeginInvoke runs the handler asynchronously so a slow listener
                    // does not hold up the upload.
                    if ((DateTime.Now - DtPreviousTime > new TimeSpan(0, 0, 0, 0, 250)) || (totalToRead == 0))
                    {
                        UploadProgressInner.BeginInvoke(gsFile.fileSource, lSentBytes, lFileSize, (int)DalvoniaStatusFlags.TRANSFERING, llLocalSentBytes, false, null, null);
                        DtPreviousTime = DateTime.Now;
                        llLocalSentBytes = 0;
                    }
                    // ThrottleInner runs between pieces so any rate limiting applies during the
                    // transfer.
                    ThrottleInner();
                    // _abortSignal is checked after every piece. On abort, the stream is closed
                    // and the request aborted without waiting for a reply, and _bPause decides
                    // whether the result is a pause or a cancel code.
                    if (_abortSignal == true)
                    {
                        _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Start, LogActionType.Activity);
                        if (oMemoryStream != null)
                        {
                            oMemoryStream.Close();

                        }

                        if (request != null)
                            request.Abort();
                        // on pause, we need to close the stream and dont wait for server response (because it will exceed its timeout and throw exception)
                        // otherwise void all the .close() calls in finnaly block
                        if (_bPause == false)
                        {
                            return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_UPLOAD_FILE_WAS_CANCELED, DalvoniaErrorCodes.ERROR_UPLOAD_FILE_WAS_CANCELED.ToString(), gsFile);
                        }
                        else
                        {
                            _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Error, LogActionType.Transfer);
                            return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_UPLOAD_FILE_WAS_PAUSE, DalvoniaErrorCodes.ERROR_UPLOAD_FILE_WAS_PAUSE.ToString(), gsFile);
                        }
                    }

                    // This is a very nasty way to switch in two steps from http to https
                    if (sslChange)
                        Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();
                }
            }
            // catch for IO Exception on reading file
            catch (IOException ex)
            {
                // An IOException while writing aborts the request and retries while tries is at
                // most _maxNumberToTry; past that limit the result is connection lost.
                if (request != null)
                    request.Abort();

                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager UploadChunks IOException 2" + " -- Number of Tries: "
                    + tries, ex);
                    // The 5-second wait gives the connection time to recover before the next
                    // attempt.
                    Thread.Sleep(5000);
                    gsFile.offset = nChunkOffset;
                    // The retry's result is returned as this call's result, with tries raised by
                    // one. The finally block runs only after that nested call returns, so the
                    // shared stream is still open for it.
                    return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password,
                        machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize, false);
                }
                else
                {
                    if (oMemoryStream != null)
                        oMemoryStream.Close();
                    if (request != null)
                        request.Abort();
                    // ErrorOccurredInner is raised before the connection-lost ErrorInfo is
                    // returned, so listeners hear of the failure even if the caller ignores the
                    // return value.
                    ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_CONNECTION_LOST, ex.Message.ToString());
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_CONNECTION_LOST, DalvoniaErrorCodes.ERROR_CONNECTION_LOST.ToString(), gsFile);
                }

            }
            catch (WebException ex)
            {
                if (request != null)
                    request.Abort();

                bool bNeedToRetry = false;

                _logger.LogException("Exception Status: " + ex.Status);
                if (ex.Status == System.Net.WebExceptionStatus.Timeout
                    || ex.Status == System.Net.WebExceptionStatus.ConnectionClosed
                    || ex.Status == System.Net.WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        uri = new Uri(serverName);
                        bNeedToRetry = true;
                    }
                }

                // bNeedToRetry is passed on as sslChange, so the forced-SSL marker is created only
                // if the https attempt gets further.
                if (tries <= _maxNumberToTry || bNeedToRetry)
                {
                    _logger.LogException("     XspManager UploadChunks WebException 3" + " -- Number of Tries: "
                    + tries, ex);
                    Thread.Sleep(5000);
                    gsFile.offset = nChunkOffset;
                    return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password,
                        machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize, bNeedToRetry);
                }
                else
                {
                    if (oMemoryStream != null)
                        oMemoryStream.Close();
                    if (request != null)
                        request.Abort();
                    ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_CONNECTION_LOST, ex.Message.ToString());
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_CONNECTION_LOST, DalvoniaErrorCodes.ERROR_CONNECTION_LOST.ToString(), gsFile);
                }
            }

            _logger.LogToFile("     XspManager UploadChunks END WRITING ON NETWORK STREAM .....  ", LogActionStatus.Start, LogActionType.Activity);
            s.Close();

            // This check runs after the loop too, catching an abort raised while the last piece
            // was being written, before waiting on a response that would never be read.
            if (_abortSignal == true)
            {
                _logger.LogToFile("     XspManager UploadChunks ABORT = TRUE ", LogActionStatus.Start, LogActionType.Activity);
                if (oMemoryStream != null)
                    oMemoryStream.Close();
                if (request != null)
                    request.Abort();

                // on pause, we need to close the stream and dont wait for server response (because it will exceed its timeout and throw exception)
                // otherwise void all the .close() calls in finnaly block
                if (_bPause == false)
                {
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_UPLOAD_FILE_WAS_CANCELED, DalvoniaErrorCodes.ERROR_UPLOAD_FILE_WAS_CANCELED.ToString(), gsFile);
                }
                else
                {
                    _logger.LogToFile("     XspManager UploadChunks ", LogActionStatus.Error, LogActionType.Transfer);
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_UPLOAD_FILE_WAS_PAUSE, DalvoniaErrorCodes.ERROR_UPLOAD_FILE_WAS_PAUSE.ToString(), gsFile);
                }
            }
            // Kept so the chunk bytes stay reachable after the finally block drops oMemoryStream.
            MemoryStream oSentStream = oMemoryStream;
            // These start empty and are filled only from response headers, so responseCode stays
            // empty when the server sends no errorCode.
            string responseCode = string.Empty;
            string responseMessage = string.Empty;
            string correctOffset = string.Empty;
            string timeDifference = string.Empty;

            try
            {
                _logger.LogToFile("     XspManager UploadChunks GetResponse BEGIN " + nChunkOffset, LogActionStatus.Start, LogActionType.Activity);
                // GetResponse waits for the server's reply to the body just sent. HTTP error
                // statuses surface as WebException and are handled below.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    _logger.LogToFile("     XspManager UploadChunks GetResponse END " + nChunkOffset, LogActionStatus.Start, LogActionType.Activity);
                    WebHeaderCollection responseHeaders = response.Headers;

                    LogHeaders(responseHeaders);

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader readStream = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            string sRes = readStream.ReadToEnd();
                            readStream.Close();
                            String[] seps = new string[] { "\r\n\r\n" };
                            String[] parts = sRes.Split(seps, StringSplitOptions.None);

                            // 6.2 : User flags
                            try
                            {
                                // UserFlags is parsed as an int and raised asynchronously. A
                                // missing or unparsable value is logged or swallowed and never
                                // changes the upload result.
                                if (responseHeaders["UserFlags"] != null)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " + responseHeaders["UserFlags"].ToString(), LogActionStatus.Start, LogActionType.OperationInformation);
                                    UserFlagsEventInner.BeginInvoke(int.Parse(responseHeaders["UserFlags"].ToString()), null, null);
                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server", LogActionStatus.Start, LogActionType.OperationInformation);
                                }
                            }
                            catch
                            { }

                            // Machine info is parsed only from the last chunk's response, and a
                            // parse failure is only logged.
                            if (bIsLastChunck)
                            {
                                try
                                {
                                    ParseMachineInfo(responseHeaders);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.Start, LogActionType.OperationInformation);
                                }
                            }


                            // errorCode decides the result. errorMessage, correctOffset and
                            // TimeDifference are taken alongside it, with the last two only when
                            // present.
                            if (responseHeaders["errorCode"] != null)
                            {
                                _logger.LogToFile("     XspManager UploadChunks ErrorCode From Server: " + responseHeaders["errorCode"].ToString(), LogActionStatus.Start, LogActionType.OperationInformation);
                                responseCode = responseHeaders["errorCode"];
                                responseMessage = responseHeaders["errorMessage"];
                                if (responseHeaders["correctOffset"] != null)
                                    correctOffset = responseHeaders["correctOffset"];

                                if (responseHeaders["TimeDifference"] != null)
                                    timeDifference = responseHeaders["TimeDifference"];
                            }
                            else
                            {
                                // A missing errorCode raises ERROR_UNKNOWN through
                                // ErrorOccurredInner and closes the stream, leaving responseCode
                                // empty.
                                _logger.LogToFile("     XspManager UploadChunks / Missing ErrorCode from Server", LogActionStatus.Start, LogActionType.OperationInformation);
                                if (oMemoryStream != null)
                                    oMemoryStream.Close();
                                ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_UNKNOWN, "Missing ErrorCode From XSP Server.");
                            }
                        }
                        responseStream.Close();
                    }
                    response.Close();
                }

                // This is a very nasty way to switch in two steps from http to https
                if (sslChange)
                    Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();
            }
            catch (WebException ex)
            {
                // Abort can itself throw here, so it is wrapped and any failure ignored before the
                // retry decision.
                try
                {
                    if (request != null)
                        request.Abort();
                }
                catch { }

                // In this phase bNeedToRetry does not extend the retry limit. It only switches the
                // address to https and becomes the retry's sslChange flag.
                bool bNeedToRetry = false;
                _logger.LogException("Exception Status: " + ex.Status);
                if (ex.Status == System.Net.WebExceptionStatus.Timeout
                    || ex.Status == System.Net.WebExceptionStatus.ConnectionClosed
                    || ex.Status == System.Net.WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        uri = new Uri(serverName);
                        bNeedToRetry = true;
                    }
                }

                _logger.LogToFile("     XspManager UploadChunks WebException: " + ex.Message, LogActionStatus.Start, LogActionType.OperationInformation);

                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager UploadChunks WebException 4" + " -- Number of Tries: "
                    + tries, ex);

                    Thread.Sleep(5000);
                    // Here gsFile.offset is set to the chunk's byte offset before retrying.
                    gsFile.offset = (nChunkOffset * chunkSize);
                    return oUploadCompressedStream(oMemoryStream, new Uri(serverName), serverName, userName, password,
                        machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize, bNeedToRetry);
                }
                else
                {
                    if (oMemoryStream != null)
                        oMemoryStream.Close();
                    if (request != null)
                        request.Abort();
                    ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_CONNECTION_LOST, ex.Message.ToString());
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_CONNECTION_LOST, DalvoniaErrorCodes.ERROR_CONNECTION_LOST.ToString(), gsFile);
                }
            }
            catch (IOException ex)
            {
                // An IOException while reading the response is not retried. Upload completion is
                // reported as failed with a drive read error, and ERROR_READ_FROM_DISK is
                // returned.
                oMemoryStream.Close();
                _logger.LogToFile("     XspManager UploadChunks IOException " + ex.Message, LogActionStatus.Start, LogActionType.OperationInformation);
                UploadCompleteInner.Invoke(gsFile.fileSource, false, DalvoniaErrorCodes.ERROR_UPLOAD_HALTED_DRIVE_READ_ERROR);
                return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_READ_FROM_DISK, DalvoniaErrorCodes.ERROR_READ_FROM_DISK.ToString(), gsFile);
            }
            catch (Exception ex)
            {
                oMemoryStream.Close();
                if (request != null)
                    request.Abort();
                _logger.LogToFile("     XspManager UploadChunks WebException: " + ex.Message, LogActionStatus.Start, LogActionType.OperationInformation);
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager UploadChunks Exception " + "Number of Tries: "
                    + tries, ex);
                    Thread.Sleep(5000);

                    try
                    {
                        if (oMemoryStream != null)
                            oMemoryStream.Close();
                    }
                    catch (Exception)
                    { }

                    try
                    {
                        if (request != null)
                            request.Abort();
                    }
                    catch { }
                    gsFile.offset = (nChunkOffset * chunkSize);
                    return oUploadCompressedStream(new MemoryStream(oMemoryStream.ToArray()), new Uri(serverName), serverName, userName, password,
                        machineName, GUID, chunkSize, bufferSize, gsFile, tries + 1, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize, false);
                }
                else
                {
                    ErrorOccurredInner.Invoke(DalvoniaErrorCodes.ERROR_UNKNOWN, ex.Message.ToString());
                    return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_UNKNOWN, DalvoniaErrorCodes.ERROR_UNKNOWN.ToString(), gsFile);
                }
            }
            finally
            {
                // The finally block runs on every exit from the response phase, including after a
                // nested retry returns. It always leaves the stream closed, the local reference
                // null and the request aborted, then forces a garbage collection.
                if (oMemoryStream != null)
                {
                    oMemoryStream.Close();
                    oMemoryStream = null;
                }

                if (buff != null)
                    buff = null;

                if (request != null)
                    request.Abort();
                GC.Collect();
            }

            // The server's errorCode string is converted to int and cast to the error enum, so the
            // numeric code maps directly to an enum member.
            DalvoniaErrorCodes zecRes = String.IsNullOrEmpty(responseCode) ? DalvoniaErrorCodes.ERROR_UNKNOWN : (DalvoniaErrorCodes)Convert.ToInt32(responseCode);

            // On ERROR_TIMESTAMP_CHANGING, the local time offset is corrected from the server's
            // TimeDifference and the send is called again with the unchanged tries count. That
            // call's result is not used; ERROR_TIMESTAMP_CHANGING is what this call returns.
            if (zecRes == DalvoniaErrorCodes.ERROR_TIMESTAMP_CHANGING)
            {
                _logger.LogToFile("     XspManager UploadChunks InvalidTimeStamp (Server Side): " + timeDifference.ToString(), LogActionStatus.Start, LogActionType.OperationInformation);
                FixTimeStamp(timeDifference, _TempFolder);
                gsFile.offset = (nChunkOffset * chunkSize);
                oUploadCompressedStream(new MemoryStream(oSentStream.ToArray()), new Uri(serverName), serverName, userName, password,
                    machineName, GUID, chunkSize, bufferSize, gsFile, tries, sMachineID, sUserID, nChunkOffset, sFileGUID, bIsLastChunck, lTotalFileSize, false);
                return new XSPManager.ErrorInfo(DalvoniaErrorCodes.ERROR_TIMESTAMP_CHANGING, DalvoniaErrorCodes.ERROR_TIMESTAMP_CHANGING.ToString(), gsFile);

            }
            // Any other code is returned with the server's errorMessage, which is empty when the
            // header is absent.
            return new XSPManager.ErrorInfo(zecRes, responseMessage, gsFile);
        }

        /// <summary>
        /// Treats the input's current position as the end of its written data. The first
        /// chunkSize-plus bytes go into the returned stream and the rest up to that position into
        /// oRemainingStream. The input is read up to its original position and is not closed.
        /// oRemainingStream is rewound but the returned stream is left at its end, so readers must
        /// seek first; oUploadCompressedStream does.
        /// </summary>
        private MemoryStream oSplitCompressedStream(MemoryStream oInputStream, out MemoryStream oRemainingStream, int chunkSize)
        {
            oRemainingStream = new MemoryStream();
            MemoryStream ms = new MemoryStream();

            oInputStream.Flush();
            var initialInputStreamPosition = oInputStream.Position;
            oInputStream.Seek(0, SeekOrigin.Begin);
            var buffer = new byte[32768];
            int read;
            // Chunk col
            int totalRead = 0;
            int toWriteOffest = 0;

            int desiredBytesToRead = 0;

            int readOffset = 0;
            while (totalRead < chunkSize)
            {
                // Reads are whole 32768-byte pieces capped at the data end, so the first part can
                // overshoot chunkSize. With chunkSize 50,000 and data end 100,000, it gets 65,536
                // bytes after two reads, and the remainder gets 32768 then 1696, which is 34,464.
                desiredBytesToRead = ((buffer.Length + totalRead) > initialInputStreamPosition) ? (int)(initialInputStreamPosition - totalRead) : buffer.Length;
                read = oInputStream.Read(buffer, readOffset, desiredBytesToRead);
                totalRead += read;
                // A read of 0 means the data ran out before chunkSize. Everything is then in the
                // first stream, and the second loop leaves the remainder empty.
                if (read == 0)
                {
                    ms.Flush();
                    break;
                }
                ms.Write(buffer, toWriteOffest, read);
            }
            // rimanente
            buffer = new byte[32768];
            // The same cap stops this loop at the original position: the request shrinks to the
            // bytes left and becomes 0 once totalRead reaches it.
            while ((read = oInputStream.Read(buffer, 0, ((buffer.Length + totalRead) > initialInputStreamPosition) ? (int)(initialInputStreamPosition - totalRead) : buffer.Length)) > 0)
            {
                oRemainingStream.Write(buffer, 0, read);
                totalRead += read;
            }
            // Rewinding the remainder lets the caller read or split it again from its start.
            oRemainingStream.Seek(0, SeekOrigin.Begin);
            oRemainingStream.Flush();

            ms.Flush();
            return ms;

        }
    }
}
