/*
 * Downloads files from the XSP server in offset-addressed chunks and writes them to local paths,
 * reporting progress, aborts, completion and errors through the handler's callbacks. The public
 * entry points clear the shared _abortSignal flag and run the worker on the caller's thread.
 * GetNormalFiles passes 2147483647 as the chunk size, so a download starting at offset 0 is
 * fetched with a single request. Each request carries a password header derived with SH1 from a
 * fresh timestamp, plus the chunk coordinates; the reply's errorCode header decides between
 * streaming the body to disk and one of several error paths. Obsolete timestamps and web
 * exceptions are retried by calling the worker recursively with tries + 1, resuming at the chunk
 * offset that was in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;
using GenieLog;
using OnlineHandlerBase;
using ZetaLongPaths;
using LanreNor;
namespace Timeline.Online
{
    public partial class XSPManager : OnlineHandlerBase.XspHandler
    {
        public void GetNormalFiles(string serverPageName, string userName, string password, string machineName, string GUID, Dictionary<string, string> files, int chunkSize, long fileSize, long offset, int bufferSize, string fileHash, long fileCompressedSize, long fileUnCompressedSize, string sUserID, string sMachineID)
        {
            // The flag is cleared only here and not in the worker, so recursive retries made by
            // the worker keep an abort that was requested during an earlier attempt.
            _abortSignal = false;
            // Passes 2147483647 as the chunk size whatever chunkSize holds, and starts the retry
            // counter at 0.
            GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, 2147483647, fileSize, offset, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, 0, sUserID, sMachineID);
        }

        /// <summary>
        /// files maps the name sent to the server to the local path the bytes are written to.
        /// fileSizeFromManager is only echoed in the fileSize request header; the size that drives
        /// the chunk loop comes from the server's reply. tries counts recursive retries and is
        /// compared with _maxNumberToTry.
        /// </summary>
        private void GetNormalFilesThread(string serverPageName, string userName, string password, string machineName, string GUID, Dictionary<string, string> files, int chunkSize, long fileSizeFromManager, long offset, int bufferSize, string fileHash, long fileCompressedSize, long fileUnCompressedSize, int tries, string sUserID, string sMachineID)
        {
            _logger.LogToFile("     XspManager DownloadChunks", GenieLog.LogActionStatus.ACTION_BEGIN, GenieLog.LogActionType.GE_LOG_NORMAL);
            _logger.LogToFile("     XspManager DownloadChunks URI: " + serverPageName, GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_NORMAL);
            // Removing before adding keeps repeated calls, including recursive retries, from
            // stacking duplicate copies of this handler on the process-wide validation callback.
            ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            // Holds the size from the server's fileSize header. It starts at 0, so the chunk loop
            // depends on firstRun to make its first request.
            long FileSize = 0;
            // Rounds offset down to a multiple of chunkSize by integer division: offset 5000 with
            // chunkSize 2048 gives 4096. With the 2147483647 chunk size from GetNormalFiles, any
            // offset below that gives 0.
            long chunckOffset = offset / chunkSize * chunkSize;
            // Absolute byte position handed to the progress callback, computed as chunckOffset
            // plus the bytes read so far in the current chunk.
            long tempOffSet = 0;

            foreach (KeyValuePair<string, string> file in files)
            {
                // Declared outside the try so the WebException handler below can restart the retry
                // from the chunk that was in progress.
                long ChunkOffSet = 0;
                try
                {
                    // The target folder is created first, because the file cannot be opened inside
                    // a folder that does not exist.
                    string directoryPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.Value);
                    if (!ZlpIOHelper.DirectoryExists(directoryPath))
                    {
                        ZlpIOHelper.CreateDirectory(directoryPath);
                    }
                    using (FileStream outputStream = new ZlpFileInfo(file.Value).OpenCreate())
                    {
                        bool firstRun = true;
                        // The first pass always runs; after that the loop continues while the next
                        // start is below the server-reported size. The step is chunkSize as
                        // narrowed inside the body, not the value passed in.
                        for (ChunkOffSet = offset; ChunkOffSet < FileSize || firstRun; ChunkOffSet += chunkSize)
                        {
                            _logger.LogToFile("     XspManager DownloadChunks FIRST line in Loop --------------------------------------- ", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_NORMAL);
                            _logger.LogToFile("     XspManager DownloadChunks Chunk offset: " + ChunkOffSet, GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_NORMAL);
                            // A new timestamp is taken for each request, and the same value is
                            // sent in the timeStamp header and mixed into the password header.
                            string timeStamp = GetTimeStamp();
                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 START ", LogActionStatus.ACTION_INFO, LogActionType.GE_LOG_NORMAL);

                            #region Base64 Convertion Section
                            // The server-side name is sent in a header, so it is encoded as Base64
                            // of its UTF-8 bytes, which keeps non-ASCII characters within what a
                            // header value can carry.
                            string returnValue = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(file.Key));
                            _logger.LogToFile("     XspManager DownloadChunks converting fileName to Base64 END ", LogActionStatus.ACTION_INFO, LogActionType.GE_LOG_NORMAL);
                            #endregion
                            firstRun = false;

                            #region Prepare the HttpWebRequest
                            _logger.LogToFile("     XspManager DownloadChunks filling headers START", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_NORMAL);
                            // Every chunk is fetched with its own request and response; nothing is
                            // reused between iterations.
                            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(serverPageName);
                            request.Accept = "*/*";
                            request.Timeout = GetRequestTimeout();
                            request.Headers.Add("userName", userName);
                            // The plain password is not sent; the header carries SH1 of the user
                            // name, the password and this request's timeStamp.
                            request.Headers.Add("passWord", SH1(userName, password, timeStamp, false));
                            
                            // IsDeploy is "True" when the settings report a deployment, or when
                            // the user name compares equal to the password and the online settings
                            // mark the account as ADFS.
                            bool tempIsDoployment = (userName.CompareTo(password) == 0);
                            request.Headers.Add("IsDeploy", (Dalvonia.Settings.GetInstance().IsDeployment() == true || (tempIsDoployment == true && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount == true)) ? "True" : "False");
                            
                            request.Headers.Add("machineName", machineName);
                            request.Headers.Add("GUID", GUID);
                            request.Headers.Add("FileHash", fileHash);
                            request.Headers.Add("fileCompressedSize", fileCompressedSize.ToString());
                            request.Headers.Add("fileUnCompressedSize", fileUnCompressedSize.ToString());
                            request.Headers.Add("BuildNumber", _BuildNumber.ToString());

                            request.Headers.Add("Action", "GetChunkOfFile");
                            request.Headers.Add("timeStamp", timeStamp);
                            request.Headers.Add("fileName", returnValue);
                            // chunkOffset is the loop position where this request's bytes are
                            // written; chunkSize is the current, possibly narrowed, value.
                            request.Headers.Add("chunkOffset", ChunkOffSet.ToString());
                            request.Headers.Add("chunkSize", chunkSize.ToString());
                            request.Headers.Add("fileSize", fileSizeFromManager.ToString());
                            request.Headers.Add("UserID", sUserID);
                            request.Headers.Add("MachineID", sMachineID); 
                            request.UserAgent = _userAgent;
                            #endregion

                            #region Read the Response
                            // Copied per request because the copy is shrunk below as the chunk
                            // runs out, while bufferSize must stay intact for later chunks and
                            // retries.
                            int bufferSizeForThisThread = bufferSize;
                            int offsetForCurrentThread = 0;

                            byte[] fileChunk = new byte[0];
                            string sTimeDifference = string.Empty;
                            _logger.LogToFile("     XspManager DownloadChunks filling headers END", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_NORMAL);
                            _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", LogActionStatus.ACTION_BEGIN, LogActionType.GE_LOG_THREAD);
                            // GetResponse throws WebException on a timeout or an error status.
                            // That exception reaches the outer catch, which retries.
                            using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                            {
                                _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", LogActionStatus.ACTION_BEGIN, LogActionType.GE_LOG_THREAD);
                                using (Stream responseStream = webResponse.GetResponseStream()) //read the returning stream from the Http request (take the returned file chunk)
                                {
                                    WebHeaderCollection responseHeaders = webResponse.Headers;
                                    LogHeaders(responseHeaders);
                                    _logger.LogToFile("     XspManager DownloadChunks after getting ResponseHeaders", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_NORMAL);
                                    DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.GENERAL_OK;

                                    #region Get Error Code
                                    // A reply without errorCode is treated as a server fault. The
                                    // return exits through the using blocks, which dispose the
                                    // response stream and the response.
                                    if (responseHeaders["errorCode"] != null)
                                    {
                                        // A non-numeric value makes long.Parse throw, and the
                                        // outer catch reports it as SERVER_ERROR_INTERNAL.
                                        errorCode = (DalvoniaErrorCodes)(long.Parse(responseHeaders.Get("errorCode")));
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_INTERNAL, "Missing ErrorCode From XSP Server.");
                                        return;
                                    }
                                    _logger.LogToFile("     XspManager DownloadChunks ErrorCode From Server: " + ((DalvoniaErrorCodes)(Convert.ToInt32(responseHeaders["errorCode"].ToString()))).ToString(), GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_NORMAL);
                                    
                                    // Only the presence of the header is checked; the callback
                                    // receives a newly constructed MachineStatusInfo and no value
                                    // taken from the header.
                                    if (responseHeaders["MachineStatus"] != null)
                                        MachineStatusInfoInner(new OnlineHandlerBase.MachineStatusInfo());

                                    #endregion

                                    if (Convert.ToInt32(responseHeaders["errorCode"].ToString()) == (int)DalvoniaErrorCodes.GENERAL_OK)
                                    {
                                        #region Reading Chunk
                                        // The header is optional. When it is absent, FileSize
                                        // keeps the value from an earlier reply, or 0 on the first
                                        // request.
                                        if (responseHeaders.Get("fileSize") != null)
                                        {
                                            FileSize = long.Parse(responseHeaders.Get("fileSize"));
                                        }
                                        int noOfReadedBytes = 0;

                                        // Two clamps shrink chunkSize to what is left of the file.
                                        // With chunkSize 2147483647, a reported FileSize of 10000
                                        // and chunckOffset 0, the first clamp gives 10000 and
                                        // currentChunkSize is also 10000, so the request reads
                                        // exactly 10000 bytes. The narrowed value stays for later
                                        // iterations and is passed on to retries.
                                        if (FileSize < chunkSize)
                                        {
                                            chunkSize = (int)FileSize;
                                        }
                                        long currentChunkSize = FileSize - chunckOffset;
                                        if (currentChunkSize <= chunkSize)
                                        {
                                            chunkSize = (int)currentChunkSize;
                                        }
                                        // A negative value means chunckOffset is already past the
                                        // size the server reports.
                                        if (chunkSize < 0)
                                        {
                                            ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_INTERNAL, "Invalid fileSize From XSP Server.");
                                            return;
                                        }
                                        // The read buffer is never larger than the chunk, so a
                                        // read never asks for bytes belonging to the next chunk.
                                        if (chunkSize < bufferSizeForThisThread)
                                            bufferSizeForThisThread = chunkSize;

                                        // Counts down to 0 as bytes arrive. For an empty file
                                        // chunkSize is 0, the read loop is skipped, ChunkOffSet
                                        // does not advance, and the outer loop ends because 0 < 0
                                        // is false.
                                        long dataLengthLeft = chunkSize;

                                        fileChunk = new byte[bufferSizeForThisThread];
                                        // Positions the write at this chunk's start, so data
                                        // received after a retry lands at its own offset in the
                                        // file.
                                        outputStream.Seek(ChunkOffSet, SeekOrigin.Begin);
                                        int totalBytesRead = 0;

                                        // Starting at DateTime(0) makes the first read always
                                        // report progress.
                                        DateTime timeOfDelayStart = new DateTime(0);
                                        int numberOfBytesSinceLastProgressUpdate = 0;
                                        while (dataLengthLeft != 0)
                                        {
                                            try
                                            {
                                                // Read may return fewer bytes than requested. A
                                                // return of 0 means the stream ended before the
                                                // chunk was complete, and it is turned into an
                                                // IOException so that it takes the same path as a
                                                // failed read.
                                                noOfReadedBytes = responseStream.Read(fileChunk, 0, bufferSizeForThisThread);
                                                if (noOfReadedBytes == 0)
                                                    throw new IOException("Connection closed before all data was received.");
                                            }
                                            catch (IOException e)
                                            {
                                                // On a read failure or an early end of stream, the
                                                // file is closed, the request is aborted and a
                                                // connection error is reported, with no retry.
                                                if (outputStream != null)
                                                    outputStream.Close();
                                                if (request != null)
                                                    request.Abort();
                                                _logger.LogException("     XspManager Download Chunks IOException: " + e.Message, e);
                                                ErrorOccurredInner(DalvoniaErrorCodes.GENERAL_CONNECTION_ERROR, e.Message);
                                                return;
                                            }
                                            // Writes only the bytes actually read, not the whole
                                            // buffer.
                                            outputStream.Write(fileChunk, 0, noOfReadedBytes);
                                            totalBytesRead += noOfReadedBytes;
                                            offsetForCurrentThread += noOfReadedBytes;
                                            dataLengthLeft = dataLengthLeft - noOfReadedBytes;
                                            // With a 10000-byte chunk and a 4096-byte buffer, the
                                            // reads ask for 4096, 4096 and then 1808 bytes, so the
                                            // last read stops exactly at the chunk's end.
                                            if (dataLengthLeft < bufferSizeForThisThread)
                                                bufferSizeForThisThread = (int)dataLengthLeft;

                                            tempOffSet = chunckOffset + totalBytesRead;
                                            numberOfBytesSinceLastProgressUpdate += noOfReadedBytes;
                                            // Progress is reported at most about every 250 ms,
                                            // plus once when the chunk finishes; the last argument
                                            // is the number of bytes received since the previous
                                            // report.
                                            if (DateTime.Now - timeOfDelayStart > new TimeSpan(0, 0, 0, 0, 250) || dataLengthLeft == 0)
                                            {
                                                DownloadProgressInner(file.Value.ToString(), tempOffSet, FileSize, 1, numberOfBytesSinceLastProgressUpdate, false);
                                                timeOfDelayStart = DateTime.Now;
                                                numberOfBytesSinceLastProgressUpdate = 0;
                                            }

                                            // Throttling runs after every buffer, before the abort
                                            // check.
                                            ThrottleInner();
                                            // The abort check runs after each buffer, so a stop
                                            // takes effect in the middle of a chunk. The partly
                                            // written file is closed and left on disk.
                                            if (_abortSignal == true)
                                            {
                                                #region User Abort
                                                if (outputStream != null) outputStream.Close();
                                                if (request != null) request.Abort();
                                                _logger.LogToFile("     XspManager Download Chunks User Abort", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_NORMAL);
                                                DownloadAbortedInner(file.Value);
                                                return;
                                                #endregion
                                            }
                                        }
                                        // Advances by the narrowed chunkSize, so the next
                                        // request's clamps measure what remains from the new
                                        // position.
                                        chunckOffset = chunckOffset + chunkSize;
                                        #endregion Reading Chunk
                                    }
                                    else //Check Error Code
                                    {
                                        // The file is closed before the switch, so its handle is
                                        // released before the delete calls below.
                                        if (outputStream != null)
                                            outputStream.Close();
                                        #region Check Error Codes from Server
                                        switch ((DalvoniaErrorCodes)(Convert.ToInt32(responseHeaders["errorCode"].ToString())))
                                        {
                                            // The server rejected the timestamp. The clock offset
                                            // is corrected, and the request is retried from the
                                            // current chunk.
                                            case DalvoniaErrorCodes.SERVER_ERROR_INVALID_TIME_STAMP_OBSOLETE_REQUEST:
                                                {
                                                    //Re Sync then re-send
                                                    responseStream.Close();
                                                    if (responseHeaders.Get("TimeDifference") != null)
                                                    {
                                                        sTimeDifference = responseHeaders.Get("TimeDifference").ToString();
                                                    }
                                                    _logger.LogToFile("     XspManager Download Chunks InvalidTimeStamp (Server Side)", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_DEBUG);
                                                    // The offset comes from the TimeDifference header,
                                                    // or is an empty string if the server did not send
                                                    // one.
                                                    FixTimeStamp(sTimeDifference, _TempFolder);
                                                    // With _maxNumberToTry at 3, the attempts with tries
                                                    // 0 to 3 each retry, and the attempt with tries 4
                                                    // reports the error. The retry restarts from the
                                                    // ChunkOffSet of this request.
                                                    if (tries <= _maxNumberToTry)
                                                        GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, chunkSize, fileSizeFromManager, ChunkOffSet, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                                                    else
                                                        ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_INVALID_TIME_STAMP_OBSOLETE_REQUEST, responseHeaders["errorMessage"]);
                                                    return;
                                                }
                                            case DalvoniaErrorCodes.GENERAL_IO_ERROR:
                                                {
                                                    #region 4003 IoError
                                                    ZlpIOHelper.DeleteFile(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks IoError (Server Side)", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_DEBUG);
                                                    // Unlike the other cases, this one reports through
                                                    // the single-file completion callback, invoked
                                                    // asynchronously with success false and a size of 0,
                                                    // instead of through ErrorOccurredInner.
                                                    ProgressDownloadSingleCompleteInner.BeginInvoke(file.Value.ToString(), false, DalvoniaErrorCodes.GENERAL_IO_ERROR, 0, null, null);
                                                    return;
                                                    #endregion
                                                }
                                            case DalvoniaErrorCodes.SERVER_ERROR_INTERNAL:
                                                {
                                                    #region 2017 InternalError
                                                    ZlpIOHelper.DeleteFile(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks Internal Exception (Server Side)", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_DEBUG);
                                                    ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_INTERNAL, responseHeaders["errorMessage"].ToString());
                                                    return;
                                                    #endregion
                                                }
                                            case DalvoniaErrorCodes.SERVER_ERROR_MACHINE_SUSPENDED:
                                                {
                                                    #region 2012 MachineSuspended
                                                    ZlpIOHelper.DeleteFile(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks MachineSuspended (Server Side)", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_DEBUG);
                                                    ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_MACHINE_SUSPENDED, responseHeaders["errorMessage"].ToString());
                                                    return;
                                                    #endregion
                                                }
                                            case DalvoniaErrorCodes.SERVER_ERROR_ACCOUNT_SUSPENDED:
                                                {
                                                    #region 2003 AccountSuspended
                                                    ZlpIOHelper.DeleteFile(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks AccountSuspended (Server Side)", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_DEBUG);
                                                    ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_ACCOUNT_SUSPENDED, responseHeaders["errorMessage"].ToString());
                                                    return;
                                                    #endregion
                                                }
                                            case DalvoniaErrorCodes.SERVER_ERROR_USER_SUSPENDED:
                                                {
                                                    #region 2005 UserSuspended
                                                    ZlpIOHelper.DeleteFile(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks UserSuspended (Server Side)", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_DEBUG);
                                                    ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_USER_SUSPENDED, responseHeaders["errorMessage"].ToString());
                                                    return;
                                                    #endregion
                                                }
                                            // This case reports the error without deleting the
                                            // local file.
                                            case DalvoniaErrorCodes.SERVER_ERROR_ACCOUNT_EXPIRED:
                                                {
                                                    #region 2002 SubscriptionExpired
                                                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_DEBUG);
                                                    ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_ACCOUNT_EXPIRED, responseHeaders["errorMessage"].ToString());
                                                    return;
                                                    #endregion
                                                }
                                            // Any other code deletes the partial file and forwards
                                            // the server's code and message unchanged.
                                            default:
                                                {
                                                    #region General Exception
                                                    ZlpIOHelper.DeleteFile(file.Value);
                                                    _logger.LogToFile("     XspManager Download Chunks Default Case (Server Side): " + responseHeaders["errorCode"].ToString(), GenieLog.LogActionStatus.ACTION_INFO, GenieLog.LogActionType.GE_LOG_DEBUG);
                                                    ErrorOccurredInner((DalvoniaErrorCodes)(Convert.ToInt32(responseHeaders["errorCode"].ToString())), responseHeaders["errorMessage"].ToString());
                                                    return;
                                                    #endregion
                                                }
                                        }
                                        #endregion
                                    }
                                }
                                webResponse.Close();
                            }
                            #endregion

                            #region Write Reas Data to File
                            try
                            {
                                // The chunk is flushed to disk before the next request, so a
                                // failure on write-out is reported before more data is fetched.
                                outputStream.Flush();
                            }
                            catch (IOException e)
                            {
                                _logger.LogException("     XspManager Download Chunks :: " + e.Message, e);
                                ErrorOccurredInner(DalvoniaErrorCodes.GENERAL_IO_ERROR, e.Message);
                                return;
                            }
                            catch (WebException e)
                            {
                                if (request != null) request.Abort();
                                _logger.LogException("     XspManager Download Chunks :: " + e.Message, e);
                                // The WebException path waits 5 seconds and retries recursively
                                // from the current chunk, within the same tries limit as the other
                                // retries.
                                if (tries <= _maxNumberToTry)
                                {
                                    #region Re Try
                                    _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries, e);
                                    Thread.Sleep(5000);
                                    GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, chunkSize, fileSizeFromManager, ChunkOffSet, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                                    #endregion Re Try
                                    return;
                                }
                                ErrorOccurredInner(DalvoniaErrorCodes.GENERAL_CONNECTION_ERROR, e.Message);
                                return;
                            }
                            catch (Exception e)
                            {
                                _logger.LogException("     XspManager Download Chunks :: " + e.Message, e);
                                ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_INTERNAL, e.Message);
                                return;
                            }
                            // A second abort check between chunks catches an abort that was
                            // requested after the last buffer of a chunk was read.
                            if (_abortSignal == true)
                            {
                                if (outputStream != null) outputStream.Close();
                                DownloadAbortedInner(file.Value);
                                return;
                            }

                            #endregion
                        }

                        #region After Each file Completes
                        // The file is closed before the completion callback, so the callback
                        // receives a complete file. The reported size is the one from the server's
                        // header.
                        if (outputStream != null) outputStream.Close();
                        ProgressDownloadSingleCompleteInner(file.Value.ToString(), true, DalvoniaErrorCodes.GENERAL_OK, FileSize);
                        // This return leaves the whole method, not just the current loop pass, as
                        // soon as this entry is written and reported.
                        return;
                        #endregion
                    }
                }
                catch (WebException e)
                {
                    // Failures of the request itself, such as a timeout or an error status from
                    // GetResponse, are retried here after 5 seconds, restarting from ChunkOffSet,
                    // until tries exceeds _maxNumberToTry.
                    _logger.LogException("     XspManager Download Chunks WebException: " + e.Message, e);
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries, e);
                        Thread.Sleep(5000);
                        GetNormalFilesThread(serverPageName, userName, password, machineName, GUID, files, chunkSize, fileSizeFromManager, ChunkOffSet, bufferSize, fileHash, fileCompressedSize, fileUnCompressedSize, tries + 1, sUserID, sMachineID);
                    }
                    else
                        ErrorOccurredInner(DalvoniaErrorCodes.GENERAL_CONNECTION_ERROR, e.Message);
                    return;
                }
                catch (IOException e)
                {
                    _logger.LogException("     XspManager Download Chunks IoError: " + e.Message, e);
                    ErrorOccurredInner(DalvoniaErrorCodes.GENERAL_IO_ERROR, e.Message);
                    return;
                }
                catch (Exception e)
                {
                    _logger.LogException("     XspManager Download Chunks Exception: " + e.Message, e);
                    ErrorOccurredInner(DalvoniaErrorCodes.SERVER_ERROR_INTERNAL, e.Message);
                    return;
                }
            }
            // This line is reached only when files is empty, because every path through the loop
            // body returns.
            _logger.LogToFile("     XspManager Download Chunks", GenieLog.LogActionStatus.ACTION_END, GenieLog.LogActionType.GE_LOG_NORMAL);
            return;
        }

        public void GetSmallFiles(string serverName, string userName, string password, string machineName, string GUID, OnlineHandlerBase.GSFile[] gsFiles, string sUserID, string sMachineID)
        {
            // The abort flag is cleared, and the arguments are handed to GetSmallFilesThread on
            // the caller's thread with a retry count of 0.
            _abortSignal = false;
            GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, 0, sUserID, sMachineID);
        }
    }
}
