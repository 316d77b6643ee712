/*
 * Sends one batch of backup files to the storage server as a single HTTP POST whose body is an XML
 * list of the files followed by their raw bytes. The bytes are streamed in buffer-sized chunks,
 * with progress reports, throttling and an abort check between chunks. The method first scans the
 * files to build the XML and the per-file result arrays, then fills one in-memory body and sends
 * it. It then reads an error code and a per-file XML result list from the response. Results leave
 * through UploadMultiFilesCompleteInner and ErrorOccurredInner, and a failed-items record keyed by
 * destination and hash is updated per file. Network failures, and a stale time stamp reported by
 * the server, are handled by calling the same method again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using ZetaLongPaths;
using OnlineHandlerBase;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Runs the whole upload for gsFiles on the calling thread and blocks until the server
        /// answers or the method gives up. tries counts the attempts already made and grows by one
        /// on each retry after a WebException. sslChange is true when this call follows an
        /// http-to-https switch, and only then is the forced-SSL marker created after a response.
        /// Every exit ends in UploadMultiFilesCompleteInner, in ErrorOccurredInner, in a recursive
        /// call, or in a silent return when the abort signal is set or an IOException occurs during
        /// the transfer.
        /// </summary>
        private void SendFullFilesThread(String serverName, String userName, String password, String machineName, String GUID, int maxFilestoUpload,
            int bufferSize, OnlineHandlerBase.GSFile[] gsFiles, int tries, string sMachineID, string sUserID, bool sslChange = false)
        {
            _logger.LogToFile(
                "     XspManager Upload Full Files",
                GenieLog.LogActionStatus.ASINFO,
                GenieLog.LogActionType.ATLogic
                );

            _logger.LogToFile(
                "     XspManager Upload Full Files # of files: " + gsFiles.Length, GenieLog.LogActionStatus.ASINFO,
                GenieLog.LogActionType.ATLogic
                );

            _logger.LogToFile(
                "     XspManager Upload Full Files URI: " + serverName, GenieLog.LogActionStatus.ASSUCC,
                GenieLog.LogActionType.ATWin
                );

            if (serverName.StartsWith("http://") && Dalvonia.Settings.GetInstance().IsForcedSSL())
            {
                serverName = serverName.Replace("http://", "https://");
            }

            // Declared outside the try so the finally block can drop the reference. It later
            // becomes the chunk buffer, sized to the whole request body.
            Byte[] fileContentByteArray = null;
            try
            {
                // Starts at the batch size and drops by one for each file that cannot be opened.
                // After the scan it equals the number of files that made it into the XML, and the
                // result arrays below are cut to this length.
                int totalFilesPosted = gsFiles.Length;
                Object[] outputFiles = new Object[gsFiles.Length];
                String sTimeStamp = GetTimeStamp();
                // The first file's source path becomes mainFile, and that one name is passed with
                // every progress report for the whole batch, whatever file the bytes belong to.
                String mainFile = null;
                Boolean first = true;

                // Used for OnlineStatusManager.FileInfo
                String[] filesnames = new String[gsFiles.Length];
                // filesnames, filesStatuses, filesErrorCodes and filesNumTries are parallel arrays
                // handed to UploadMultiFilesCompleteInner, and entry i always refers to the same
                // file. Statuses start false and retry counts start 0, so a file the server does
                // not report on stays marked as not uploaded.
                Boolean[] filesStatuses = new Boolean[gsFiles.Length];
                LanreNor.DalvoniaErrorCodes[] filesErrorCodes = new LanreNor.DalvoniaErrorCodes[gsFiles.Length];
                Int32[] filesNumTries = new Int32[gsFiles.Length];

                // Holds copies of the accepted files with empty content and adjusted destination
                // paths. These copies are what gets serialized, and their order is the order in
                // which the server's File results are matched back by index.
                OnlineHandlerBase.GSFile[] modifiedGSFiles = new OnlineHandlerBase.GSFile[gsFiles.Length];
                // index advances only for accepted files, so skipped files leave no gaps in
                // modifiedGSFiles or filesnames.
                int index = 0;
                // Running total of the accepted files' sizes. Each new copy is given the total
                // from before it, so with sizes 100 and 50 the copies receive 0 and 100.
                int fullFileSize = 0;
                // Source paths of files that could not be opened, filled from slot 0 in the order
                // they fail.
                String[] notFoundFiles = new String[gsFiles.Length];
                // Sizes measured for the accepted files, in the same order as filesnames.
                long[] acceptedSizes = new long[gsFiles.Length];

                // Modify gsFiles to change the filesource
                foreach (var file in gsFiles)
                {
                    try
                    {
                        // Taken from the first file in the list before it is opened, so mainFile
                        // is set even when that file later fails the scan.
                        if (first)
                        {
                            mainFile = file.fileSource;
                            first = false;
                        }

                        // Opens the file only to learn its size and closes it at once, after
                        // LinuxToWindows converts the stored path. Any failure here, such as a
                        // missing file, no permission or a bad path, sends the file to the catch
                        // below instead of into the batch.
                        FileStream fs = new ZlpFileInfo(
                            LinuxToWindows(file.fileSource)).OpenRead();

                        long fileSizeLocal = fs.Length;
                        fs.Close();

                        // The copy carries an empty byte array, so the XML describes each file
                        // without its contents. The bytes are appended to the body separately in
                        // the second pass.
                        Byte[] empty = new Byte[0];
                        // Most fields are copied unchanged. The destination goes through
                        // LinuxToWindows, the size is the one just measured, fullFileSize is the
                        // sum for the accepted files before this one, and the two String.Empty
                        // arguments replace whatever those fields held.
                        OnlineHandlerBase.GSFile newGSFile = new OnlineHandlerBase.GSFile(file.fileSource, LinuxToWindows(file.fileDestination),
                            fileSizeLocal, empty, file.isSystemFile, fullFileSize, 0, file.fileHash, file.fileCost, file.fileUnCompressedSize,
                            file.fileCompressedSize, file.lModificationDate, file.lCreationDate, file.IsThumbnail, file.nFileFlags, file.smallThumbHash,
                            file.exifDataAsXML, file.nFilesAttributes, file.largeThumbHash, String.Empty, string.Empty, file.sCallBackPath, file.OCRLanguage, file.OCRPageCount, file.DriveType, file.IsSQLDBBackup);

                        // For a system backup, the destination is first turned from a UNC path
                        // into a mapped-drive path. Then every colon is removed and backslashes
                        // become forward slashes, so C:\Data\a.txt becomes C/Data/a.txt.
                        if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                        {
                            newGSFile.fileDestination = Dalvonia.InvisibleConfig.InvisibleMappedDrives.GetInstance().UNCToMappedDrive(newGSFile.fileDestination);
                            newGSFile.fileDestination = newGSFile.fileDestination.Replace(":", "").Replace(
                                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar
                            );
                        }
                        modifiedGSFiles[index] = newGSFile;

                        fullFileSize = fullFileSize + (int)fileSizeLocal;

                        // Records the original source path, not the converted one, as the name
                        // reported back to the completion callback.
                        filesnames[index] = file.fileSource;
                        acceptedSizes[index] = fileSizeLocal;
                        index += 1;
                    }
                    catch (Exception e)
                    {
                        // The file is logged and left out of the XML, the result arrays and the
                        // running size. Its path is kept so the success path can report it later
                        // as XSPS_CANT_OPEN_FILE.
                        _logger.LogError(
                           "Exception processing file: " + file.fileSource + " Ex: " + e.Message
                           );

                        // Decrementing first makes the slot index count failures from zero. With 5
                        // files, the first failure leaves totalFilesPosted at 4 and writes slot 5
                        // - 4 - 1 = 0, and the second failure writes slot 1.
                        totalFilesPosted -= 1;
                        notFoundFiles[gsFiles.Length - totalFilesPosted - 1] = file.fileSource;
                    }
                }

                // Resize the arrays just incase the user didn't have permission to one or more files
                Array.Resize(ref outputFiles, totalFilesPosted);
                // Cuts every per-file array to the accepted count, which keeps entries 0 to n-1
                // aligned because index only advanced for accepted files. With 5 files and 2
                // failures these arrays become length 3.
                Array.Resize(ref filesnames, totalFilesPosted);
                Array.Resize(ref filesStatuses, totalFilesPosted);
                Array.Resize(ref filesErrorCodes, totalFilesPosted);
                Array.Resize(ref filesNumTries, totalFilesPosted);
                Array.Resize(ref modifiedGSFiles, totalFilesPosted);
                // Keeps only the filled slots, which gives length 2 in the 5-file example and an
                // empty array when every file opened.
                Array.Resize(ref notFoundFiles, gsFiles.Length - totalFilesPosted);

                // Create an XML from the files list
                String filesToUpload = "";

                // The XML starts with a declaration naming utf-8, which matches the UTF-8 encoding
                // used when it is turned into bytes below.
                filesToUpload = "<?xml version='1.0' encoding='utf-8'?>";
                _logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder Start", GenieLog.LogActionStatus.ASINFO, GenieLog.LogActionType.ATWin);

                List<ulong> hashList;
                // ManualSerialization turns the accepted copies into the XML that follows the
                // declaration, so the server sees exactly the files held in modifiedGSFiles, in
                // that order.
                filesToUpload += ManualSerialization(modifiedGSFiles, out hashList);
                _logger.LogToFile("     XspManager Upload Full Files ManualSerialization/StringBuilder End", GenieLog.LogActionStatus.ASINFO, GenieLog.LogActionType.ATWin);

                _logger.LogToFile("     XspManager Upload Full Files filesToUpload/Serialized: " + filesToUpload.ToString(), GenieLog.LogActionStatus.ASINFO, GenieLog.LogActionType.ATWin);

                // The whole request body is assembled in memory before the connection is opened:
                // the UTF-8 XML first, then each file's bytes in list order.
                Stream myStream = new MemoryStream();

                // Write the file contents into an array of bytes
                Byte[] sendData = System.Text.Encoding.UTF8.GetBytes(filesToUpload.ToString());

                // The XML goes first, and its byte count travels in the FilesXMLLength header,
                // which marks where the file contents start in the body.
                myStream.Write(sendData, 0, sendData.Length);

                // This pass walks the accepted files in XML order, reads each file whole with
                // ConvFileToByte and appends it. fileCount counts the files whose bytes were
                // appended.
                int fileCount = 0;
                int filePosition = 0;
                foreach (var fileSource in filesnames)
                {
                    Byte[] tempArray = null;
                    try
                    {
                        tempArray = ConvFileToByte(LinuxToWindows(fileSource));
                    }
                    catch (System.IO.IOException)
                    {
                        // An IOException while reading ends the batch, since the body would no
                        // longer match the XML.
                        _logger.LogToFile(String.Format(
                            "Error reading file: {0}. SKIPPING", fileSource
                            ));
                        throw;
                    }

                    // A null result from ConvFileToByte counts as an empty file and is not
                    // counted. A size other than the one in the XML ends the batch.
                    long readLength = tempArray == null ? 0 : tempArray.Length;
                    if (readLength != acceptedSizes[filePosition++])
                        throw new IOException("File size changed while preparing upload: " + fileSource);
                    if (tempArray != null)
                    {
                        myStream.Write(tempArray, 0, tempArray.Length);
                        ++fileCount;
                    }
                }

                // 0 files to upload return success
                if (fileCount == 0)
                {
                    // With no bytes appended, nothing is sent. The completion callback gets four
                    // empty arrays, so files that failed the scan are not reported in this case,
                    // and the method returns before any request exists.
                    UploadMultiFilesCompleteInner(
                        new String[0],
                        new Boolean[0],
                        new LanreNor.DalvoniaErrorCodes[0],
                        new Int32[0]
                    );
                    return;
                }

                // The request is created only after the body is complete, and nothing goes over
                // the network until GetRequestStream below.
                HttpWebRequest sender = (HttpWebRequest)WebRequest.Create(new Uri(serverName));
                sender.Method = "POST";
                // HttpWebRequest.Timeout is in milliseconds and bounds both GetRequestStream and
                // GetResponse. Its value comes from GetRequestTimeout(0).
                sender.Timeout = GetRequestTimeout(0);

                sender.Headers.Add("Email", userName);
                // The Password header is computed by SH1 from the user name, the password and
                // sTimeStamp, which is also sent in the TimeStamp header, so both headers come
                // from the same stamp. Each recursive retry calls GetTimeStamp again and builds a
                // new pair.
                sender.Headers.Add("Password", SH1(userName, password, sTimeStamp, false));
                // A user whose name equals the password is treated as the ADFS case. IsDeploy is
                // True for deployment installs, or for that case when the online settings mark the
                // account as ADFS.
                bool IsADFSUser = userName.CompareTo(password) == 0;

                sender.Headers.Add("IsDeploy", (Dalvonia.Settings.GetInstance().IsDeployment() ||
                    (IsADFSUser && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount)) ? "True" : "False");
                sender.Headers.Add("FilesXMLLength", sendData.Length.ToString());
                // The machine name and machine ID are sent base64-encoded through sEncodeBase64,
                // while GUID and UserID are sent as given.
                sender.Headers.Add("machineName", sEncodeBase64(machineName));
                sender.Headers.Add("MachineGUID", GUID);
                sender.Headers.Add("CheckDeletedStatus", "True");
                sender.Headers.Add("CheckUnConfirmed", "True");
                sender.Headers.Add("TimeStamp", sTimeStamp);

                // The first file decides the action for the whole batch. A thumbnail first means
                // UploadThumbs, with that file's EXIF XML added as Exif64 when it is non-empty;
                // otherwise the action is PutFullFiles. gsFiles[0] exists here because fileCount
                // is above zero.
                if (!gsFiles[0].IsThumbnail)
                {
                    sender.Headers.Add("Action", "PutFullFiles");
                }
                else
                {
                    sender.Headers.Add("Action", "UploadThumbs");
                    string exifDataAsXML = gsFiles[0].exifDataAsXML;
                    if (!string.IsNullOrEmpty(exifDataAsXML))
                    {
                        sender.Headers.Add("Exif64", sEncodeBase64(exifDataAsXML));
                    }
                }

                sender.Headers.Add("UserID", sUserID);
                sender.Headers.Add("MachineID", sEncodeBase64(sMachineID));

                sender.ContentType = "application/octet-stream";
                sender.KeepAlive = true;
                sender.Accept = "*/*";
                sender.UserAgent = _userAgent;

                // The buffer is sized to the full body, but each read fills at most bufferSize
                // bytes, so only its front part holds data for any chunk.
                fileContentByteArray = new Byte[myStream.Length];

                #region UploadFullFilesAlgorithm

                try
                {

                    // Actual data size

                    myStream.Position = 0;

                    // ReadLocal is the size of the chunk waiting in the buffer, and ReadTotal is
                    // the number of bytes already written to the request.
                    Int32 ReadLocal = 0;
                    Int32 ReadTotal = 0;

                    // Chunk sizes

                    Int32 ChunkSizeLocal = bufferSize;

                    // previousTransmittedFileSize stays 0, so transmittedFileSize always equals
                    // ReadTotal.
                    long transmittedFileSize = 0;
                    long previousTransmittedFileSize = 0;

                    // The first chunk is the whole body when bufferSize exceeds its length, and
                    // otherwise exactly bufferSize bytes. Each later read asks for the size of the
                    // previous read.
                    if (ChunkSizeLocal > fileContentByteArray.Length)
                    {
                        ReadLocal = myStream.Read(fileContentByteArray, 0, fileContentByteArray.Length); // READ ;                       
                    }
                    else
                    {
                        myStream.Position = 0;
                        ReadLocal = myStream.Read(fileContentByteArray, 0, ChunkSizeLocal); // READ ;
                    }

                    // Counts down from the full body length and is the loop's only normal exit; an
                    // abort or an exception also ends it.
                    long BytesLeftLocal = myStream.Length;

                    using (Stream request = sender.GetRequestStream())
                    {
                        int bytesSent = 0;
                        // For a 10-byte body and bufferSize 4: write 4 (6 left), read 4; write 4
                        // (2 left), read 2; write 2 (0 left), read 0; the loop then ends. Every
                        // read is matched by one write, so the bytes written always add up to the
                        // body length.
                        while (BytesLeftLocal != 0)
                        {
                            // Writes the chunk already read, then reads the next one into the same
                            // buffer. This write-then-read order is why the first read happens
                            // before the loop.
                            request.Write(fileContentByteArray, 0, ReadLocal);

                            ReadTotal += ReadLocal;
                            BytesLeftLocal -= ReadLocal;
                            ReadLocal = myStream.Read(fileContentByteArray, 0, ReadLocal); //READ

                            transmittedFileSize = previousTransmittedFileSize + ReadTotal;

                            bytesSent += ReadLocal;
                            // Progress is reported only when more data was read, with the total
                            // written so far, the full body size, the accepted file count and the
                            // size of the chunk just read. In the 10-byte example, reports carry 4
                            // and 8, and the final write of 10 produces none.
                            if (ReadLocal > 0)
                            {
                                UploadProgressInner(mainFile, transmittedFileSize, myStream.Length, totalFilesPosted, ReadLocal, false);
                            }

                            // Throttle
                            ThrottleInner();

                            // check abort signal
                            if (_abortSignal)
                                break;
                        }
                    }

                    // An abort aborts the request and returns here, leaving no response read and
                    // no completion or error callback raised.
                    if (_abortSignal)
                    {
                        sender.Abort();
                        return;
                    }

                    myStream.Close();

                    // From here the request body is finished, and everything below depends on the
                    // single response to it.
                    _logger.LogToFile("     XspManager UploadFullFiles Start waitting Response", GenieLog.LogActionStatus.ASINFO, GenieLog.LogActionType.ATWin);

                    WebHeaderCollection headersResponse;
                    string strSendRespond = "";
                    // GetResponse throws WebException for HTTP error statuses as well as for
                    // network failures. A non-success reply is therefore handled by the
                    // WebException catch below and retried, not read here.
                    using (HttpWebResponse webResponse = (HttpWebResponse)sender.GetResponse())
                    {
                        _logger.LogToFile("     XspManager UploadFullFiles End waitting Response", GenieLog.LogActionStatus.ASINFO, GenieLog.LogActionType.ATWin);

                        // headersResponse keeps the header collection so it can be used after the
                        // using block ends.
                        headersResponse = webResponse.Headers;
                        LogHeaders(headersResponse);

                        using (Stream respStream = webResponse.GetResponseStream())
                        {
                        // strSendRespond stays null when the response has no stream, and the
                        // IsNullOrEmpty checks below treat that like an empty body.
                        strSendRespond = null;

                        if (respStream != null)
                        {
                            using (StreamReader oStreamReader = new StreamReader(respStream, Encoding.UTF8))
                            {
                                strSendRespond = oStreamReader.ReadToEnd();

                                oStreamReader.Close();
                            }

                            respStream.Close();
                        }
                        }

                        webResponse.Close();
                    }

                    

                    if (headersResponse == null)
                        throw new WebException("Failed fetching response headers");

                    String error_str = String.Empty;

                    // The server's errorMessage header is read only when the body is non-empty.
                    // Otherwise error_str stays empty and the error callbacks get an empty
                    // message.
                    if (!String.IsNullOrEmpty(strSendRespond))
                    {
                        try
                        {
                            error_str = headersResponse["errorMessage"];
                        }
                        catch (Exception) { }
                    }

                    // A reply without an errorCode header is treated as an internal server error.
                    // A non-numeric value makes Convert.ToInt32 throw below, which lands in the
                    // general catch and is reported as an internal exception.
                    String errorCode = headersResponse["errorCode"] == null ? ((int)LanreNor.DalvoniaErrorCodes.XSPS_ERROR_INTERNAL_EXEPTION).ToString() : headersResponse["errorCode"];

                    String timeDifference = String.Empty;

                    XmlDocument xml = new XmlDocument();
                    // The body is parsed as XML only for a success code with a non-empty body. In
                    // every other case xml stays an empty document with no File elements.
                    if (Convert.ToInt32(errorCode) == (int)LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS &&
                        !String.IsNullOrEmpty(strSendRespond))
                    {
                        try
                        {
                            // The body is split at the first blank line (CRLF CRLF) and only the
                            // part before it is loaded, so anything after that separator is
                            // ignored. A parse failure is logged and leaves xml empty, so no file
                            // is reported as uploaded.
                            String[] stringSeparator = new String[] { "\r\n\r\n" };
                            String[] result = null;
                            result = strSendRespond.Split(stringSeparator, StringSplitOptions.None);

                            xml.LoadXml(result[0]);
                        }
                        catch (Exception exc)
                        {
                            _logger.LogToFile(
                                "     XspManager UploadFullFiles Error while reading Deleted Files : " + exc.Message,
                                GenieLog.LogActionStatus.ASINFO,
                                GenieLog.LogActionType.ATWin);

                        }
                    }
                    try
                    {
                        // UserFlags, when present, is parsed as an integer and handed to
                        // UserFlagsEventInner asynchronously through BeginInvoke. A parse failure,
                        // or an exception from the call, is swallowed by the empty catch so result
                        // handling goes on.
                        if (headersResponse["UserFlags"] != null)
                        {
                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags from server: " +
                                headersResponse["UserFlags"].ToString(),
                                GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);
                            UserFlagsEventInner.BeginInvoke(int.Parse(headersResponse["UserFlags"].ToString()), null, null);
                        }
                        else
                        {
                            _logger.LogToFile("     XspManager UploadChunks ErrorCode Flags is null from server",
                                GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);
                        }
                    }
                    catch { }

                    // This should never be null .. but anyway
                    if (headersResponse["TimeDifference"] != null)
                        timeDifference = headersResponse["TimeDifference"];

                    // The forced-SSL marker is written only after an https retry got a response
                    // with headers, whatever error code that response carries.
                    if (sslChange == true)
                    {
                        Dalvonia.Settings.GetInstance().CreateForcedSSLMarker();
                    }

                    try
                    {
                        // ParseMachineInfo reads machine details from the headers. A failure is
                        // only logged and never stops the result handling below.
                        ParseMachineInfo(headersResponse);
                    }
                    catch (Exception exc)
                    {
                        _logger.LogToFile(
                                "     XspManager UploadChunks failed to read used space from headers: " + exc.Message,
                                GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);
                    }

                    if (errorCode != null)
                    {
                        _logger.LogToFile("     XspManager Upload Full Files ReturedErrorCode: " + errorCode.ToString(), GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATWin);
                    }
                    else
                    {
                        _logger.LogToFile("     XspManager Upload Full Files Missing ErrorCode From XSP Server.", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATWin);
                        ErrorOccurredInner(
                            LanreNor.DalvoniaErrorCodes.XSPS_ERROR_INTERNAL_EXEPTION,
                            "Missing ErrorCode From XSP Server.");
                    }

                    // On success, the completion callback is the only outcome. ErrorOccurredInner
                    // is not raised even when some files failed individually.
                    if (Convert.ToInt32(errorCode) == (int)LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS)
                    {
                        {
                            // Each File element holds one numeric result code and is matched to
                            // modifiedGSFiles by position. This relies on the server returning
                            // results in the order the files were serialized, with no more File
                            // elements than accepted files.
                            XmlNodeList filesTemp = xml.GetElementsByTagName("File");

                            for (int i = 0; i < filesTemp.Count; i++)
                            {
                                // InnerText is trimmed and parsed as an integer before the cast. A
                                // non-numeric value throws and is handled by the general catch as
                                // an internal exception.
                                LanreNor.DalvoniaErrorCodes fileErrorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(filesTemp[i].InnerText.Trim());
                                // The failed-items key is computed from the destination path and
                                // the content hash, so a later upload of the same destination with
                                // the same hash maps to the same entry.
                                ulong itemHash = Classes.FailedElasticDB.CalculateHash(modifiedGSFiles[i].fileDestination, modifiedGSFiles[i].fileHash);
                                _logger.LogToFile(String.Format("File: {0} -- ErrorCode: {1}", modifiedGSFiles[i].fileDestination, fileErrorCode));

                                // Success clears any earlier failed-items entry for the file, and
                                // a hash authentication failure adds one. Any other code only
                                // marks the file as failed and leaves the record alone.
                                if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS)
                                {
                                    filesStatuses[i] = true;
                                    Classes.FailedElasticDB.Instance().TryRemoveItem(itemHash);
                                }
                                else if(fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_HASH_AUTHENTICATION_FAILED)
                                {
                                    filesStatuses[i] = false;
                                    _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + modifiedGSFiles[i].fileDestination);
                                    Classes.FailedElasticDB.Instance().AddItem(itemHash);
                                }
                                else
                                {
                                    filesStatuses[i] = false;
                                }
                                // The raw code is stored for every reported file, so
                                // filesErrorCodes[i] is XSPS_SUCCESS for files that uploaded.
                                filesErrorCodes[i] = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(filesTemp[i].InnerText.Trim());
                             }

                            // We missed files that aren't found (user doesn't have permission to this file now)
                            if (notFoundFiles.Length != 0)
                            {
                                // Appending starts right after the last accepted entry. With 3
                                // accepted files and 2 missing ones, curArrLen starts at 2, the
                                // arrays grow to 5, and the missing files fill slots 3 and 4 with
                                // status false, XSPS_CANT_OPEN_FILE and 0 tries.
                                int curArrLen = filesnames.Length - 1;
                                Array.Resize(ref filesnames, filesnames.Length + notFoundFiles.Length);
                                Array.Resize(ref filesStatuses, filesStatuses.Length + notFoundFiles.Length);
                                Array.Resize(ref filesErrorCodes, filesErrorCodes.Length + notFoundFiles.Length);
                                Array.Resize(ref filesNumTries, filesNumTries.Length + notFoundFiles.Length);

                                foreach (String notFoundFile in notFoundFiles)
                                {
                                    filesnames[curArrLen + 1] = notFoundFile;
                                    filesStatuses[curArrLen + 1] = false;
                                    filesErrorCodes[curArrLen + 1] = LanreNor.DalvoniaErrorCodes.XSPS_CANT_OPEN_FILE;
                                    filesNumTries[curArrLen + 1] = 0;
                                    curArrLen += 1;
                                }

                            }

                            // Accepted files come first in server order, followed by files that
                            // could not be opened, and the method returns so none of the error
                            // handling below runs.
                            UploadMultiFilesCompleteInner(filesnames, filesStatuses, filesErrorCodes, filesNumTries);
                            return;
                        }
                    }

                    {
                        // The error path looks up File elements in the same xml document, and
                        // numFiles is their count. It bounds the per-file loops in the quota
                        // cases.
                        XmlNodeList filesTemp = xml.GetElementsByTagName("File");
                        int numFiles = filesTemp.Count;

                        // Reached for any code other than success. Each case raises
                        // ErrorOccurredInner with its own code, and only the quota cases also
                        // raise the completion callback.
                        switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(errorCode))
                        {
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_INVALID_TIMESTAMP:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files InvalidTimeStamp (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    // FixTimeStamp receives the server's TimeDifference header, or
                                    // an empty string if it was absent, together with _TempFolder.
                                    FixTimeStamp(timeDifference, _TempFolder);

                                    // The batch is sent again from the start with tries raised by
                                    // one, sslChange false and a fresh time stamp from GetTimeStamp.
                                    if (tries <= _maxNumberToTry)
                                        SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, false);
                                    else
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.XSPS_ERROR_INVALID_TIMESTAMP, error_str);
                                    return;
                                }
                            // This case, and the unknown-user, password, IP, suspension, expiry,
                            // deletion and unconfirmed cases below, only raise ErrorOccurredInner
                            // with the server's errorMessage text. No completion callback is made
                            // for the batch.
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_INTERNAL_EXEPTION:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files Internal Exeption (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_INTERNAL_EXEPTION,
                                        error_str);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_UNKNOWN_USER:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files AuthenticationError (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_UNKNOWN_USER,
                                        error_str);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_AUTHENTICATION_FAILED:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files InvalidPassword (Server Side)",
                                    GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_AUTHENTICATION_FAILED,
                                        error_str);

                                    break;
                                }                            
                            // The quota cases first raise the error, then still report per-file
                            // results. Each file's status and failed-items entry follow its own
                            // File code as on the success path, but its stored error code is
                            // overwritten with the quota code, and files that failed the scan are
                            // not appended.
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_MACHINE:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files MachineQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_MACHINE,
                                        error_str);


                                    // Entries beyond numFiles keep status false and the enum's
                                    // default error code in the arrays passed to the callback.
                                    for (int i = 0; i < numFiles; i++)
                                    {
                                        LanreNor.DalvoniaErrorCodes fileErrorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(filesTemp[i].InnerText.Trim());
                                        ulong itemHash = Classes.FailedElasticDB.CalculateHash(modifiedGSFiles[i].fileDestination, modifiedGSFiles[i].fileHash);
                                        _logger.LogToFile(String.Format("File: {0} -- ErrorCode: {1}", modifiedGSFiles[i].fileDestination, fileErrorCode));

                                        if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS)
                                        {
                                            filesStatuses[i] = true;
                                            Classes.FailedElasticDB.Instance().TryRemoveItem(itemHash);
                                        }
                                        else if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_HASH_AUTHENTICATION_FAILED)
                                        {
                                            filesStatuses[i] = false;
                                            _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + modifiedGSFiles[i].fileDestination);
                                            Classes.FailedElasticDB.Instance().AddItem(itemHash);
                                        }
                                        else
                                        {
                                            filesStatuses[i] = false;
                                        }
                                        filesErrorCodes[i] = LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_MACHINE;
                                    }

                                    UploadMultiFilesCompleteInner(
                                        filesnames,
                                        filesStatuses,
                                        filesErrorCodes,
                                        filesNumTries);

                                    break;
                                }
                            // Same handling as the machine quota case, with the machine cold-quota
                            // code stored for each reported file.
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_MACHINE:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files MachineColdQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_MACHINE,
                                        error_str);

                                    for (int i = 0; i < numFiles; i++)
                                    {
                                        LanreNor.DalvoniaErrorCodes fileErrorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(filesTemp[i].InnerText.Trim());
                                        ulong itemHash = Classes.FailedElasticDB.CalculateHash(modifiedGSFiles[i].fileDestination, modifiedGSFiles[i].fileHash);
                                        _logger.LogToFile(String.Format("File: {0} -- ErrorCode: {1}", modifiedGSFiles[i].fileDestination, fileErrorCode));

                                        if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS)
                                        {
                                            filesStatuses[i] = true;
                                            Classes.FailedElasticDB.Instance().TryRemoveItem(itemHash);
                                        }
                                        else if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_HASH_AUTHENTICATION_FAILED)
                                        {
                                            _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + modifiedGSFiles[i].fileDestination);
                                            filesStatuses[i] = false;
                                            Classes.FailedElasticDB.Instance().AddItem(itemHash);
                                        }
                                        else
                                        {
                                            filesStatuses[i] = false;
                                        }
                                        filesErrorCodes[i] = LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_MACHINE;
                                    }

                                    UploadMultiFilesCompleteInner(
                                        filesnames,
                                        filesStatuses,
                                        filesErrorCodes,
                                        filesNumTries);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_BLOCKED_BY_IP_RESTRICTION:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files BlockedIpAddress (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_BLOCKED_BY_IP_RESTRICTION,
                                        error_str);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_MACHINE_SUSPENDED:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files MachineSuspended (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_MACHINE_SUSPENDED,
                                        error_str);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_ACCOUNT_SUSPENDED:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files AccountSuspended (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_ACCOUNT_SUSPENDED,
                                        error_str);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_USER_SUSPENDED:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files UserSuspended (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_USER_SUSPENDED,
                                        error_str);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_ACCOUNT_EXPIRED:
                                {
                                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_ACCOUNT_EXPIRED,
                                        error_str);

                                    break;
                                }
                            // Same handling as the machine quota case, with the user quota code
                            // stored for each reported file.
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_USER:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files UserQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_USER,
                                        error_str);


                                    for (int i = 0; i < numFiles; i++)
                                    {
                                        LanreNor.DalvoniaErrorCodes fileErrorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(filesTemp[i].InnerText.Trim());
                                        ulong itemHash = Classes.FailedElasticDB.CalculateHash(modifiedGSFiles[i].fileDestination, modifiedGSFiles[i].fileHash);
                                        _logger.LogToFile(String.Format("File: {0} -- ErrorCode: {1}", modifiedGSFiles[i].fileDestination, fileErrorCode));

                                        if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS)
                                        {
                                            filesStatuses[i] = true;
                                            Classes.FailedElasticDB.Instance().TryRemoveItem(itemHash);
                                        }
                                        else if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_HASH_AUTHENTICATION_FAILED)
                                        {
                                            filesStatuses[i] = false;
                                            _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + modifiedGSFiles[i].fileDestination);
                                            Classes.FailedElasticDB.Instance().AddItem(itemHash);
                                        }
                                        else
                                        {
                                            filesStatuses[i] = false;
                                        }
                                        filesErrorCodes[i] = LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_USER;
                                    }

                                    UploadMultiFilesCompleteInner(
                                        filesnames,
                                        filesStatuses,
                                        filesErrorCodes,
                                        filesNumTries);

                                    break;
                                }
                            // Same handling as the machine quota case, with the user cold-quota
                            // code stored for each reported file.
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_USER:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files UserColdQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_USER,
                                        error_str);

                                    for (int i = 0; i < numFiles; i++)
                                    {
                                        LanreNor.DalvoniaErrorCodes fileErrorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(filesTemp[i].InnerText.Trim());
                                        ulong itemHash = Classes.FailedElasticDB.CalculateHash(modifiedGSFiles[i].fileDestination, modifiedGSFiles[i].fileHash);
                                        _logger.LogToFile(String.Format("File: {0} -- ErrorCode: {1}", modifiedGSFiles[i].fileDestination, fileErrorCode));

                                        if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS)
                                        {
                                            filesStatuses[i] = true;
                                            Classes.FailedElasticDB.Instance().TryRemoveItem(itemHash);
                                        }
                                        else if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_HASH_AUTHENTICATION_FAILED)
                                        {
                                            filesStatuses[i] = false;
                                            _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + modifiedGSFiles[i].fileDestination);
                                            Classes.FailedElasticDB.Instance().AddItem(itemHash);
                                        }
                                        else
                                        {
                                            filesStatuses[i] = false;
                                        }
                                        filesErrorCodes[i] = LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_USER;
                                    }

                                    UploadMultiFilesCompleteInner(
                                        filesnames,
                                        filesStatuses,
                                        filesErrorCodes,
                                        filesNumTries);

                                    break;
                                }
                            // Same handling as the machine quota case, with the account quota code
                            // stored for each reported file.
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_ACCOUNT:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files AccountQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_ACCOUNT,
                                        error_str);

                                    for (int i = 0; i < numFiles; i++)
                                    {
                                        LanreNor.DalvoniaErrorCodes fileErrorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(filesTemp[i].InnerText.Trim());
                                        ulong itemHash = Classes.FailedElasticDB.CalculateHash(modifiedGSFiles[i].fileDestination, modifiedGSFiles[i].fileHash);
                                        _logger.LogToFile(String.Format("File: {0} -- ErrorCode: {1}", modifiedGSFiles[i].fileDestination, fileErrorCode));

                                        if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS)
                                        {
                                            filesStatuses[i] = true;
                                            Classes.FailedElasticDB.Instance().TryRemoveItem(itemHash);
                                        }
                                        else if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_HASH_AUTHENTICATION_FAILED)
                                        {
                                            filesStatuses[i] = false;
                                            _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + modifiedGSFiles[i].fileDestination);
                                            Classes.FailedElasticDB.Instance().AddItem(itemHash);
                                        }
                                        else
                                        {
                                            filesStatuses[i] = false;
                                        }
                                        filesErrorCodes[i] = LanreNor.DalvoniaErrorCodes.XSPS_ERROR_QUOTA_EXEDEED_ACCOUNT;
                                    }

                                    UploadMultiFilesCompleteInner(
                                        filesnames,
                                        filesStatuses,
                                        filesErrorCodes,
                                        filesNumTries);

                                    break;
                                }
                            // Same handling as the machine quota case, with the account cold-quota
                            // code stored for each reported file.
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_ACCOUNT:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files AccountColdQuotaExceeded (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                        LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_ACCOUNT,
                                        error_str);

                                    for (int i = 0; i < numFiles; i++)
                                    {
                                        LanreNor.DalvoniaErrorCodes fileErrorCode = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(filesTemp[i].InnerText.Trim());
                                        ulong itemHash = Classes.FailedElasticDB.CalculateHash(modifiedGSFiles[i].fileDestination, modifiedGSFiles[i].fileHash);
                                        _logger.LogToFile(String.Format("File: {0} -- ErrorCode: {1}", modifiedGSFiles[i].fileDestination, fileErrorCode));

                                        if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_SUCCESS)
                                        {
                                            filesStatuses[i] = true;
                                            Classes.FailedElasticDB.Instance().TryRemoveItem(itemHash);
                                        }
                                        else if (fileErrorCode == LanreNor.DalvoniaErrorCodes.XSPS_HASH_AUTHENTICATION_FAILED)
                                        {
                                            filesStatuses[i] = false;
                                            _logger.LogToFile("*SendFullFilesThread* Adding file to failed elastic: " + modifiedGSFiles[i].fileDestination);
                                            Classes.FailedElasticDB.Instance().AddItem(itemHash);
                                        }
                                        else
                                        {
                                            filesStatuses[i] = false;
                                        }
                                        filesErrorCodes[i] = LanreNor.DalvoniaErrorCodes.XSPS_ERROR_COLD_QUOTA_EXEDEED_ACCOUNT;
                                    }

                                    UploadMultiFilesCompleteInner(
                                        filesnames,
                                        filesStatuses,
                                        filesErrorCodes,
                                        filesNumTries);

                                    break;
                                }
                            // A deleted machine and a general deletion are both reported as
                            // XSPS_ERROR_DELETED, so callers cannot tell the two apart from the
                            // code.
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_MACHINE_DELETED:
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_DELETED:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files DeletedMachine (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                         LanreNor.DalvoniaErrorCodes.XSPS_ERROR_DELETED,
                                         error_str);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_USER_DELETED:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files UserDeleted (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                         LanreNor.DalvoniaErrorCodes.XSPS_ERROR_USER_DELETED,
                                         error_str);

                                    break;
                                }
                            case LanreNor.DalvoniaErrorCodes.XSPS_ERROR_USER_UNCONFIRMED:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files UnconfirmedUser (Server Side)", GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);

                                    ErrorOccurredInner(
                                         LanreNor.DalvoniaErrorCodes.XSPS_ERROR_USER_UNCONFIRMED,
                                         error_str);

                                    break;
                                }
                            // Any other numeric code, including one with no named enum value, is
                            // cast and passed to ErrorOccurredInner unchanged.
                            default:
                                {
                                    _logger.LogToFile("     XspManager Upload Full Files Default Case (Server Side): " + errorCode.ToString(), GenieLog.LogActionStatus.ASSUCC, GenieLog.LogActionType.ATUI);
                                    ErrorOccurredInner(
                                        (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(errorCode),
                                        error_str);
                                    break;
                                }
                        }
                    }
                }
                catch (IOException genericException)
                {
                    // An IOException anywhere in the transfer or response handling aborts the
                    // request and is reported as a lost connection.
                    if (sender != null)
                        sender.Abort();

                    _logger.LogException("     XspManager Upload Full Files:" + genericException.Message, genericException);

                    ErrorOccurredInner(
                         LanreNor.DalvoniaErrorCodes.ERROR_CONNECTION_LOST,
                         genericException.Message.ToString());

                    return;
                }
                catch (WebException webException)
                {
                    // Covers connection, timeout and HTTP error-status failures from this request.
                    // The request is aborted before any retry so it is cancelled before a new one
                    // is built.
                    sender.Abort();

                    _logger.LogException("     XspManager Upload Full Files:" + webException.Message, webException);

                    Boolean isSslRequired = false;

                    _logger.LogException("Exception Status: " + webException.Status);

                    if (webException.Status == WebExceptionStatus.Timeout ||
                        webException.Status == WebExceptionStatus.ConnectionClosed ||
                        webException.Status == WebExceptionStatus.KeepAliveFailure)
                    {
                        if (serverName.StartsWith("http://"))
                        {
                            serverName = serverName.Replace("http://", "https://");
                            Uri targetServer = new Uri(serverName);
                            isSslRequired = true;
                        }
                    }

                    // Retries while tries <= _maxNumberToTry after a fixed 5000 ms pause, passing
                    // tries + 1. Starting from 0 with a limit of 3, attempts run with tries 0 to
                    // 4, and the fifth failure raises WEBEXCEPTION_ERROR.
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), webException);

                        //Wait for
                        Thread.Sleep(5000);

                        // The retry is a recursive call that rebuilds the body, the time stamp and
                        // the request from the original gsFiles. This thread sleeps first, and the
                        // call stack grows by one frame per retry.
                        SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, isSslRequired);
                    }
                    else
                    {
                        // Critical Error
                        ErrorOccurredInner(
                            LanreNor.DalvoniaErrorCodes.WEBEXCEPTION_ERROR,
                            webException.Message.ToString());
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure in the transfer or result handling, such as a bad number
                    // in a header or File element, is reported as an internal exception with the
                    // exception message.
                    sender.Abort();

                    _logger.LogException("     XspManager Upload Full Files:" + ex.Message, ex);

                    ErrorOccurredInner(
                         LanreNor.DalvoniaErrorCodes.XSPS_ERROR_INTERNAL_EXEPTION,
                         ex.Message.ToString());

                    return;
                }

                #endregion
            }
            catch (IOException genericException)
            {
                // The outer catches cover the scan, serialization, body assembly and request setup
                // before the transfer. An IOException there is reported as XSPS_CANT_OPEN_FILE.
                _logger.LogException("     XspManager Upload Full Files:" + genericException.Message, genericException);

                ErrorOccurredInner(
                        LanreNor.DalvoniaErrorCodes.XSPS_CANT_OPEN_FILE,
                        genericException.Message.ToString());


                return;
            }
            catch (WebException webException)
            {
                // Same retry rule as the inner WebException handler, but sender is out of scope
                // here, so nothing is aborted before the next attempt.
                _logger.LogException("     XspManager Upload Full Files:" + webException.Message, webException);

                Boolean isSslRequired = false;

                _logger.LogException("Exception Status: " + webException.Status);

                if (webException.Status == WebExceptionStatus.Timeout ||
                   webException.Status == WebExceptionStatus.ConnectionClosed ||
                   webException.Status == WebExceptionStatus.KeepAliveFailure)
                {
                    if (serverName.StartsWith("http://"))
                    {
                        serverName = serverName.Replace("http://", "https://");
                        isSslRequired = true;
                    }
                }

                // Uses the same limit and 5000 ms pause as the inner handler, so one tries counter
                // governs retries from both handlers.
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager Upload Full Files WebException Number of Tries: " + tries.ToString(), webException);

                    //Wait for
                    Thread.Sleep(5000);

                    SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, tries + 1, sMachineID, sUserID, isSslRequired);
                }
                else
                {
                    // Critical Error
                    ErrorOccurredInner(
                         LanreNor.DalvoniaErrorCodes.WEBEXCEPTION_ERROR,
                         webException.Message.ToString());
                }

                return;
            }
            catch (Exception ex)
            {
                // Failures before the transfer that are neither IO nor web errors, such as an
                // invalid server address, are reported as an internal exception.
                _logger.LogException("     XspManager Upload Full Files:" + ex.Message, ex);

                ErrorOccurredInner(
                     LanreNor.DalvoniaErrorCodes.XSPS_ERROR_INTERNAL_EXEPTION,
                     ex.Message.ToString());

                return;
            }
            finally
            {
                // Runs on every exit, including after a recursive retry returns, so each nesting
                // level clears its own reference to the body-sized buffer and forces a full
                // garbage collection.
                if (fileContentByteArray != null)
                {
                    fileContentByteArray = null;
                }

                GC.Collect();
            }
        }
    }
}
