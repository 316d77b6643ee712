/*
 * Sends two kinds of POST request to an XSP server: one downloads a batch of files in a single
 * response and writes them to disk, the other asks the server to delete a list of files. Both
 * build an XML body from the file list and attach authentication headers, including SH1's result
 * over the user name, password and a fresh timestamp. A numeric errorCode response header then
 * chooses what to report. Results leave through the class's callback methods
 * (MultiFilesCompleteInner, DeleteMultiFilesCompleteInner, ErrorOccurredInner,
 * DownloadProgressInner, DownloadAbortedInner) rather than return values. Retries are nested calls
 * with tries plus one, bounded by _maxNumberToTry, and the download reads the shared _abortSignal
 * flag between chunks.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using Dalvonia;
using System.Data.SQLite;
using System.Xml;
using OnlineHandlerBase;
using ZetaLongPaths;
using GenieLog;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Downloads every file in gsFiles with one request. The response is parsed as an XML list
        /// of file records, then two newline bytes, then raw file data, where each record's offset
        /// locates its bytes after the separator. Transport failures retry after five seconds while
        /// tries is at most _maxNumberToTry. For example, if the caller starts at 1 and the limit
        /// were 3, calls run with tries 1, 2, 3 and 4 before DownloadConnectionCloseError is
        /// reported. A retry reports its own outcome from inside the nested call, and this call
        /// then just returns.
        /// </summary>
        private void GetSmallFilesThread(string serverName, string userName, string password,
            string  machineName,string  GUID, GSFile[] gsFiles,int tries,string sUserID, string sMachineID)
        {
            _logger.LogToFile("     XspManager Download Full Files", LogActionStatus.None);
            _logger.LogToFile("     XspManager Download Full Files URI: " + serverName, LogActionStatus.Trace);
            _logger.LogToFile("     XspManager Download Full Files # of Files: " + gsFiles.Length, LogActionStatus.Trace);
            HttpWebRequest webRequest = null;
            try
            {
                // One timestamp is taken per attempt and used both in the timeStamp header and as
                // input to the SH1 password hash; each retry takes a new one, after FixTimeStamp
                // when the server rejected the old one.
                string timeStamp = GetTimeStamp();
                // OriginalPath and DestPath are filled in request order, and their two indices
                // always advance together. DestPath later supplies the write location for response
                // record i, so the server's list must keep the same order and count as the
                // request.
                string[] OriginalPath = new string[gsFiles.Length];
                string[] DestPath = new string[gsFiles.Length];
                Int32 iOrignalIndex = 0;
                Int32 iDestIndex = 0;
                // The first file's destination stands for the whole batch in the progress and
                // abort notifications.
                string sGlobalFilePath = null;

                string postData = string.Empty;
                foreach (GSFile gsFile in gsFiles)
                {
                    if (sGlobalFilePath == null)
                        sGlobalFilePath = gsFile.fileDestination;
                    // A file with data (fileSize above zero) whose nFileFlags has the bit with
                    // value 2 set must carry a nonzero compressed size. Otherwise the thrown
                    // Exception reaches the outer general handler, and the batch ends with
                    // GeneralDownloadFilesError before any request is sent.
                    if ((gsFile.fileCompressedSize == 0) && (gsFile.fileSize > 0) && ((gsFile.nFileFlags & 2UL) == 2UL))
                        throw new Exception("File compressed size is 0 bytes -- INAVLID --");
                    
                    OriginalPath[iOrignalIndex] = gsFile.fileSource;
                    DestPath[iDestIndex] = gsFile.fileDestination;
                    // Path values pass through LinuxToWindows, and every value passes through
                    // XmlConvert.EncodeLocalName, which rewrites characters not valid in an XML
                    // name (such as spaces or slashes) into _xHHHH_ escapes rather than entity
                    // references.
                    postData += "<File><Source>" + XmlConvert.EncodeLocalName(LinuxToWindows(gsFile.fileSource.ToString())) +
                        "</Source><Destination>" + XmlConvert.EncodeLocalName(LinuxToWindows(gsFile.fileDestination.ToString())) +
                        "</Destination><FileHash>" + XmlConvert.EncodeLocalName(gsFile.fileHash.ToString()) +
                        "</FileHash><fileCompressedSize>" + XmlConvert.EncodeLocalName(gsFile.fileCompressedSize.ToString()) +
                        "</fileCompressedSize><fileUnCompressedSize>" + XmlConvert.EncodeLocalName(gsFile.fileUnCompressedSize.ToString()) +
                        "</fileUnCompressedSize></File>";

                    iOrignalIndex += 1;
                    iDestIndex += 1;
                }


                StringBuilder strXmlOut = new StringBuilder();
                // The declaration and the Files root wrap the concatenated File elements; the text
                // is sent as UTF-8, and ContentLength below is the byte count, not the character
                // count.
                strXmlOut.Append("<?xml version='1.0' encoding='utf-8'?>");
                strXmlOut.Append("<Files>" + postData + "</Files>");
                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Trace);
                _logger.LogToFile("     XspManager Download Full Files XML Cliend to Server: " + strXmlOut.ToString(), LogActionStatus.Trace);
                _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Trace);
                // Once the body bytes exist, the remaining steps configure the request; headers
                // must be added before GetRequestStream is called.
                byte[] byteArray = UTF8Encoding.UTF8.GetBytes(strXmlOut.ToString());
                webRequest = (HttpWebRequest)WebRequest.Create(serverName);
                webRequest.Accept = "*/*";
                // HttpWebRequest.Timeout covers GetRequestStream and GetResponse; a timeout there
                // raises WebException and is retried by the outer handler.
                webRequest.Timeout = GetRequestTimeout(0);
                webRequest.Headers.Add("userName", userName);
                // The header carries SH1's result rather than the password argument itself.
                webRequest.Headers.Add("passWord", SH1(userName, password, timeStamp, false));
                // IsDeploy is True when the settings report a deployment, or when the user name
                // equals the password (a culture-aware CompareTo) and the online settings mark an
                // ADFS account.
                bool isDeploy = (userName.CompareTo(password) == 0);
                webRequest.Headers.Add("IsDeploy", (Settings.GetInstance().IsDeployment() || ((isDeploy == true) && (Settings.GetInstance()._OnlineSettings.IsADFSAccount))) ? ("True") : ("False"));
                // Machine name and machine ID are Base64-encoded through sEncodeBase64, while GUID
                // and UserID are sent as given; the Action header names the server operation.
                webRequest.Headers.Add("machineName", sEncodeBase64(machineName));
                webRequest.Headers.Add("GUID", GUID);
                webRequest.Headers.Add("BuildNumber", _BuildNumber.ToString());
                webRequest.Headers.Add("timeStamp", timeStamp);
                webRequest.Headers.Add("UserID", sUserID);
                webRequest.Headers.Add("MachineID", sEncodeBase64(sMachineID));
                webRequest.Headers.Add("Action", "DownloadMultipleFile");
                webRequest.Method = "POST";
                webRequest.ContentLength = byteArray.Length;
                webRequest.Headers.Add("SOAPAction", @"DorteDor/GetFiles");
                webRequest.ContentType = @"text/xml";
                webRequest.UserAgent = _userAgent;
                webRequest.Headers.Add("Accept-Language", "en-us");
                
                try
                {
                    // The body must be fully written before GetResponse. HttpWebRequest throws
                    // WebException for a non-success HTTP status, so such answers take the same
                    // retry path as connection failures.
                    using (Stream requestStream = webRequest.GetRequestStream())
                        requestStream.Write(byteArray, 0, byteArray.Length);

                    _logger.LogToFile("     XspManager DownloadFullFiles Start waitting Response", LogActionStatus.None, LogActionType.Debug);
                    using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                    {
                        _logger.LogToFile("     XspManager DownloadFullFiles End waitting Response", LogActionStatus.None, LogActionType.Debug);

                        #region Processing Response //except the actual file data.. only response
                        WebHeaderCollection mWebHeaderCollection = webResponse.Headers;
                        LogHeaders(mWebHeaderCollection);
                        // The whole response is buffered in memory, sized by the Content-Length
                        // header. A missing header converts to 0, so nothing is read and a claimed
                        // success later fails at the separator search; a non-numeric or
                        // out-of-range value throws into the general handler.
                        string tmp = mWebHeaderCollection["Content-Length"];
                        int iBufferLeft = Convert.ToInt32(tmp);
                        int iBytesRead = 0;
                        int iTotalRead = 0;
                        int iBufferOffset = 0;
                        int iBufferSize = 4096;
                        // lPrevTotalRead stays zero in this method, so the progress total equals
                        // iTotalRead.
                        long lTotalBytesSend = 0;
                        long lPrevTotalRead = 0;

                        byte[] rsp = new byte[Convert.ToInt32(tmp)];
                        // The chunk size starts at 4096 and never exceeds what is left, so Read
                        // cannot write past the end of rsp. With Content-Length 10000 and full
                        // reads, for example, the chunks are 4096, 4096 and 1808.
                        if (Convert.ToInt32(tmp) < iBufferSize)
                            iBufferSize = Convert.ToInt32(tmp);

                        using (Stream stream = webResponse.GetResponseStream())
                        {
                            #region Read response
                            while (iBufferLeft != 0)
                            {
                                try
                                {
                                    iBytesRead = stream.Read(rsp, iBufferOffset, iBufferSize);
                                }
                                catch (IOException xError)
                                {
                                    // A broken read closes the stream and aborts the request
                                    // before retrying. The return after the nested call keeps this
                                    // attempt from parsing a partial buffer, and the retry runs
                                    // while this response's using block is still open.
                                    stream.Close();
                                    if (webRequest != null)
                                    {
                                        webRequest.Abort();
                                    }
                                    _logger.LogException("     XspManager Download Full Files IOException: " + xError.Message, xError);
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), xError);
                                        System.Threading.Thread.Sleep(5000);
                                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles,tries+1,sUserID,sMachineID);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.DownloadConnectionCloseError, xError.Message);
                                    }
                                    return;
                                }

                                iTotalRead += iBytesRead;
                                iBufferOffset += iBytesRead;
                                iBufferLeft -= iBytesRead;

                                if (iBufferLeft < iBufferSize)
                                    iBufferSize = iBufferLeft;

                                lTotalBytesSend = lPrevTotalRead + iTotalRead;
                                // Progress reports cumulative bytes against Content-Length, which
                                // also counts the XML list and separator, not just file data. The
                                // call also passes the number of requested files and the size of
                                // this chunk.
                                DownloadProgressInner(sGlobalFilePath, lTotalBytesSend, Convert.ToInt32(tmp), OriginalPath.Length, iBytesRead, false);
                                // ThrottleInner runs after every chunk and again after every file
                                // write.
                                ThrottleInner();
                                
                                // _abortSignal is only checked between chunks, so an abort takes
                                // effect after the current Read returns. The method then reports
                                // DownloadAbortedInner and writes no files, because writing
                                // happens only after the whole body is read.
                                if (_abortSignal == true)
                                {
                                    stream.Close();
                                    _logger.LogToFile("     XspManager DownloadFullFiles User Abort", LogActionStatus.Trace);
                                    DownloadAbortedInner(sGlobalFilePath);
                                    return;
                                }
                            }
                            #endregion
                            stream.Close();

                        }

                        int iErrorCode = 0;
                        string sTimeDifference = string.Empty;
                        string sErrorMessage;
                        string sErrorCode;

                        // A response without errorCode is treated as a failure even when the body
                        // arrived complete.
                        if (mWebHeaderCollection["errorCode"] == null)
                        {
                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GeneralDownloadFilesError, "Missing ErrorCode From XSP Server.");
                            return;
                        }
                        else
                        {
                            // errorCode must be an integer string; anything else throws
                            // FormatException into the general handler.
                            iErrorCode = (mWebHeaderCollection["errorCode"] != null) ? Convert.ToInt32(mWebHeaderCollection["errorCode"]) : (int)LanreNor.DalvoniaErrorCodes.GeneralDownloadFilesError;
                            sErrorMessage = mWebHeaderCollection["errorMessage"] ?? "";
                            sErrorCode = iErrorCode.ToString();
                            // TimeDifference is used only by the InvalidTimeStampError branch,
                            // where FixTimeStamp receives it.
                            if (mWebHeaderCollection["TimeDifference"] != null)
                                sTimeDifference = mWebHeaderCollection["TimeDifference"].ToString();
                            // Only the presence of MachineStatus is checked:
                            // MachineStatusInfoInner receives a default MachineStatusInfo, not
                            // values read from the header.
                            if (mWebHeaderCollection["MachineStatus"] != null)
                            {
                                OnlineHandlerBase.MachineStatusInfo xStatusInfo = default(OnlineHandlerBase.MachineStatusInfo);
                                MachineStatusInfoInner(xStatusInfo);
                            }
                            switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode))
                            {
                                case LanreNor.DalvoniaErrorCodes.NoError:
                                    #region No Error
                                    try
                                    {
                                        Int32 iStartReadingIndex = 0;
                                        
                                        // Finds the first pair of consecutive newline bytes, which
                                        // ends the XML part. An int compared with null is always
                                        // unequal, so the bound is Content-Length minus one and
                                        // rsp[i + 1] stays in range. A lone newline also skips the
                                        // next byte, which is known not to be a newline. Example:
                                        // for the bytes <F/> followed by two newlines, the
                                        // newlines sit at 4 and 5, so reading starts at 6 and the
                                        // XML is the 4 bytes before index 4.
                                        for (int i = 0; i < (Convert.ToInt32(tmp) != null?Convert.ToInt32(tmp)-1:0);i++ )
                                        {
                                            if (rsp[i] == '\n')
                                            {
                                                _logger.LogToFile("     XspManager DownloadFullFiles Found the FIRST (\n)", LogActionStatus.None, LogActionType.Debug);
                                                if (rsp[(i + 1)] == '\n')
                                                {
                                                    _logger.LogToFile("     XspManager DownloadFullFiles Found the SECOND (\n)", LogActionStatus.None, LogActionType.Debug);
                                                    iStartReadingIndex = i + 2;
                                                    break;
                                                }
                                                else
                                                {
                                                    ++i;
                                                }
                                            }
                                        }
                                        // Zero means no separator was found (a separator at the
                                        // very start would give 2), so the batch fails without
                                        // touching the disk.
                                        if (iStartReadingIndex == 0)
                                        {
                                            _logger.LogToFile("     XspManager DownloadFullFiles (\n\n) is Missing " + UTF8Encoding.UTF8.GetString(rsp), LogActionStatus.None, LogActionType.Debug);
                                            ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GeneralDownloadFilesError, string.Empty);
                                            return;
                                        }

                                        MemoryStream ms = new MemoryStream();
                                        // The XML part is the bytes before the two newlines,
                                        // decoded as UTF-8.
                                        ms.Write(rsp, 0, iStartReadingIndex-2);
                                        string xmlText = UTF8Encoding.UTF8.GetString(ms.ToArray());
                                        _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Trace);
                                        _logger.LogToFile("     XspManager Download Full Files XML Server to Client: " + xmlText, LogActionStatus.Trace);
                                        _logger.LogToFile("     XspManager Download Full Files XML # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # # #", LogActionStatus.Trace);
                                        System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                                        // With XmlResolver set to null, LoadXml resolves no
                                        // external DTDs or entities. Malformed text throws
                                        // XmlException, which the general catch below turns into
                                        // GeneralDownloadFilesError.
                                        xmlDoc.XmlResolver = null;
                                        xmlDoc.LoadXml(xmlText);
                                        // DeserializeGSFiles parses the same text into records
                                        // whose errorCode, fileSize, offset and fileDestination
                                        // drive every step below.
                                        GSFile[] gsfiles = DeserializeGSFiles(xmlText);
                                        // lSize sums fileSize over every returned record,
                                        // including those with a nonzero errorCode. That many
                                        // bytes must follow the separator; otherwise
                                        // MemoryStream.Write throws ArgumentException into the
                                        // general handler.
                                        long lSize = 0;
                                        foreach (GSFile xGSFile in gsfiles)
                                        {
                                            lSize = lSize + xGSFile.fileSize;
                                        }


                                        string[] sXFilesPaths = new string[gsfiles.Length];
                                        Int32[] iXSizes = new Int32[gsfiles.Length];
                                        // These arrays are indexed like the response records and
                                        // are handed together to MultiFilesCompleteInner.
                                        bool[] bisSuccess = new bool[gsfiles.Length];
                                        LanreNor.DalvoniaErrorCodes[] ErrorCodes = new LanreNor.DalvoniaErrorCodes[gsfiles.Length];



                                        MemoryStream mMemoryStream = new MemoryStream();

                                        mMemoryStream.Write(rsp, iStartReadingIndex, (Int32)lSize);
                                        mMemoryStream.Position = 0;
                                        object[] filesData = new object[gsfiles.Length];
                                        // Records with errorCode 0 take fileSize bytes each from
                                        // the copy, in list order; failed records consume nothing
                                        // and get an empty array.
                                        for (int i = 0; i < gsfiles.Length; i++)
                                        {
                                            if (gsfiles[i].errorCode == 0)
                                            {
                                                byte[] templateData = new byte[gsfiles[i].fileSize];
                                                mMemoryStream.Read(templateData, 0,(int) gsfiles[i].fileSize);
                                                filesData[i] = templateData;
                                            }
                                            else
                                                filesData[i] = new byte[0];
                                        }
                                        

                                        _logger.LogToFile("     XspManager DownloadFullFiles START Writing on HD", LogActionStatus.None);

                                        // iFilesDataIndex advances in both branches, so it always
                                        // equals i.
                                        Int32 iFilesDataIndex = 0;
                                        for (int i = 0; i < filesData.Length; i++)
                                        {
                                            if ((Convert.ToInt32(gsfiles[i].errorCode)) == 0)
                                            {
                                                #region Write file

                                                // ZetaLongPaths helpers are used instead of
                                                // System.IO so that long destination paths can be
                                                // handled; any missing parent folder is created
                                                // first.
                                                string sPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(LinuxToWindows(DestPath[i].ToString()));
                                                if (!ZlpIOHelper.DirectoryExists(sPath))
                                                    ZlpIOHelper.CreateDirectory(sPath);

                                                // filesData supplies only the length here. The bytes
                                                // written come straight from rsp at the record's
                                                // offset past the separator: with offset 500, a
                                                // reading start of 120 and size 200, rsp[620]
                                                // through rsp[819] are written.
                                                byte[] xFileData = (byte[])filesData[iFilesDataIndex];

                                                using (FileStream newFile = new ZlpFileInfo(LinuxToWindows(DestPath[i].ToString())).OpenCreate())
                                                {
                                                    newFile.Write(rsp, (int)gsfiles[i].offset + iStartReadingIndex, xFileData.Length);
                                                    newFile.Close();
                                                }
                                                iFilesDataIndex += 1;
                                                bisSuccess[i] = true;
                                                ThrottleInner();
                                                #endregion

                                            }
                                            else
                                            {
                                                #region Set Global Error Set the File is not writen in HD
                                                _logger.LogToFile("     XspManager DownloadFullFiles isSuccess FALSE: " + LinuxToWindows(DestPath[i].ToString()), LogActionStatus.None);
                                                iFilesDataIndex += 1;
                                                bisSuccess[i] = false;
                                                // Any existing file at that destination is deleted,
                                                // and the entry is reported with success false.
                                                ZlpIOHelper.DeleteFile(LinuxToWindows(DestPath[i].ToString()));
                                                #endregion Set Global Error Set the File is not writen in HD
                                            }
                                            // The reported path comes from the response record,
                                            // converted like the others, and its size is narrowed
                                            // to Int32.
                                            sXFilesPaths[i] = LinuxToWindows(gsfiles[i].fileDestination.ToString());
                                            iXSizes[i] = (Int32)gsfiles[i].fileSize;
                                            ErrorCodes[i] = (LanreNor.DalvoniaErrorCodes)Convert.ToInt32(gsfiles[i].errorCode);
                                        }
                                        _logger.LogToFile("     XspManager DownloadFullFiles END Writing on HD", LogActionStatus.None);

                                        // One call reports the whole batch, with per-file success
                                        // flags and the server's per-file error codes.
                                        MultiFilesCompleteInner(sXFilesPaths, bisSuccess, ErrorCodes, iXSizes);
                                    }
                                    catch (IOException ex)
                                    {
                                        // Disk errors while creating folders or writing map to
                                        // DownloadWriteFileError. Any other failure here, such as
                                        // an index past DestPath when the server returns more
                                        // records than were requested, maps to
                                        // GeneralDownloadFilesError below.
                                        _logger.LogException("     XspManager Download Full Files : " + ex.Message, ex);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.DownloadWriteFileError, string.Empty);
                                        return;
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogException("     XspManager Download Full Files : " + ex.Message, ex);
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GeneralDownloadFilesError, string.Empty);
                                        return;
                                    }
                                    #endregion No Error
                                    break;
                                case LanreNor.DalvoniaErrorCodes.InvalidTimeStampError:
                                    #region InvalidTimeStampError
                                    _logger.LogToFile("     XspManager Download Full Files InvalidTimeStamp (Server Side)", LogActionStatus.Trace, LogActionType.Error);
                                    // FixTimeStamp applies the server's reported difference before
                                    // the retry. This retry has no five-second pause and runs
                                    // inside the current response's using block.
                                    FixTimeStamp(sTimeDifference, _TempFolder);
                                    if (tries <= _maxNumberToTry)
                                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1,sUserID,sMachineID);
                                    else
                                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InvalidTimeStampError, sErrorMessage);
                                    break;
                                #endregion InvalidTimeStampError
                                case LanreNor.DalvoniaErrorCodes.InternalExceptionError:
                                    #region InternalExceptionError
                                    _logger.LogToFile("     XspManager Download Full Files Internal Exception (Server Side)", LogActionStatus.Trace, LogActionType.Error);
                                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GeneralDownloadFilesError, sErrorMessage);
                                    break;
                                #endregion InternalExceptionError
                                case LanreNor.DalvoniaErrorCodes.MachineSuspended:
                                    #region MachineSuspended
                                    _logger.LogToFile("     XspManager Download Full Files Machine Suspended (Server Side)", LogActionStatus.Trace, LogActionType.Error);
                                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.MachineSuspended, sErrorMessage);
                                    break;
                                #endregion MachineSuspended
                                case LanreNor.DalvoniaErrorCodes.AccountSuspended:
                                    #region AccountSuspended
                                    _logger.LogToFile("     XspManager Download Full Files AccountSuspended (Server Side)", LogActionStatus.Trace, LogActionType.Error);
                                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountSuspended, sErrorMessage);
                                    break;
                                #endregion AccountSuspended
                                case LanreNor.DalvoniaErrorCodes.UserSuspended:
                                    #region UserSuspended
                                    _logger.LogToFile("     XspManager Download Full Files UserSuspended (Server Side)", LogActionStatus.Trace, LogActionType.Error);
                                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UserSuspended, sErrorMessage);
                                    break;
                                #endregion UserSuspended
                                case LanreNor.DalvoniaErrorCodes.AccountExpired:
                                    #region AccountExpired
                                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.Trace, LogActionType.Error);
                                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountExpired, sErrorMessage);
                                    break;
                                #endregion AccountExpired
                                default:
                                    #region Default
                                    // Any other code, including codes not named above and a
                                    // missing-header fallback, is passed unchanged to
                                    // ErrorOccurredInner together with the server message.
                                    _logger.LogToFile("     XspManager Download Full Files Default Case (Server Side) : " + sErrorCode.ToString(), LogActionStatus.Trace, LogActionType.Error);
                                    ErrorOccurredInner((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode), sErrorMessage);
                                    webResponse.Close();
                                    break;
                                    #endregion Default
                            }
                        }
                        #endregion Proccessing Response
                    }
                }
                catch (IOException xError)
                {
                    // IOExceptions from writing the body or getting the response are retried like
                    // read failures, but without aborting the request first; write errors inside
                    // the success branch never reach here because that branch catches them itself.
                    if (tries <= _maxNumberToTry)
                    {
                        _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), xError);
                        System.Threading.Thread.Sleep(5000);
                        GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1,sUserID,sMachineID);
                    }
                    else
                    {
                        ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.DownloadConnectionCloseError, xError.Message);
                    }
                }
            }
            catch (System.Net.WebException xError)
            {
                // WebException covers timeouts, name and connection failures, and non-success HTTP
                // statuses. The request is aborted before waiting five seconds and calling again.
                if (webRequest != null)
                {
                    webRequest.Abort();
                }
                _logger.LogException("     XspManager Download Full Files WebException: " + xError.Message, xError);
                if (tries <= _maxNumberToTry)
                {
                    _logger.LogException("     XspManager Download Chunks WebException Number of Tries: " + tries.ToString(), xError);
                    System.Threading.Thread.Sleep(5000);
                    GetSmallFilesThread(serverName, userName, password, machineName, GUID, gsFiles, tries + 1,sUserID,sMachineID);
                }
                else
                {
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.DownloadConnectionCloseError, xError.Message);
                }
            }
            catch (IOException IOError)
            {
                // IOExceptions not handled by the inner catches end the batch as
                // DownloadWriteFileError, without a retry.
                _logger.LogException("     XspManager Download Full Files IO Error", IOError);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.DownloadWriteFileError, IOError.Message);
            }
            catch (Exception xError)
            {
                // Everything else, including the compressed-size check and header parsing
                // failures, ends as GeneralDownloadFilesError with the exception message.
                _logger.LogException("     XspManager Download Full Files : " + xError.Message, xError);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.GeneralDownloadFilesError, xError.Message);
            }
        }


        /// <summary>
        /// Asks the server to delete the listed files. Every outcome, including server error codes
        /// and caught exceptions, ends with DeleteMultiFilesCompleteInner called with NoError,
        /// either here or in a retry; only the message differs, being the server's errorMessage or
        /// empty after an exception. fileHash, fileCost and the size arrays are not sent and are
        /// only handed on to the retry call.
        /// </summary>
        public void DeleteFiles(string userName, string password, string serverName,
            string machineName, string GUID,
            string[] fileName,  string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {
            _logger.LogToFile("     XspManager Delete", LogActionStatus.None);
            _logger.LogToFile("     XspManager Delete URI: " + serverName,
                LogActionStatus.Trace, LogActionType.Debug);
            try
            {
                string timeStamp = GetTimeStamp();
                string sTimeDifference = string.Empty;
                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format Start ", LogActionStatus.Trace, LogActionType.Debug);
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                System.Xml.XmlNode Files;
                // The body is a Files element with one File child per path, built through
                // XmlDocument so that InnerText escapes characters such as & and <. Unlike the
                // download, no XML declaration is written and names are not encoded with
                // EncodeLocalName.
                Files = xmlDoc.CreateElement("Files");
                xmlDoc.AppendChild(Files);
                for (int i = 0; i < fileName.Length; i++)
                {
                    System.Xml.XmlNode xFile = xmlDoc.CreateElement("File");
                    string sWindows = LinuxToWindows(fileName[i]);
                    // For system backups, UNC paths are rewritten to their mapped-drive form
                    // through InvisibleMappedDrives before they are sent.
                    if (Dalvonia.Settings.GetInstance().IsSystemBackup() == true)
                        sWindows = Dalvonia.InvisibleConfig.InvisibleMappedDrives.GetInstance().UNCToMappedDrive(sWindows);
                    xFile.InnerText = sWindows;
                    Files.AppendChild(xFile);
                }
                _logger.LogToFile("     XspManager Delete Convert Pahts from Linux to Windows Format End ", LogActionStatus.Trace, LogActionType.Debug);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(serverName);
                webRequest.Accept = "*/*";
                webRequest.Timeout = GetRequestTimeout(0);
                webRequest.Headers.Add("BuildNumber", _BuildNumber.ToString());
                webRequest.Headers.Add("timeStamp", timeStamp);
                webRequest.Headers.Add("Action", "Delete");
                // This request names the user in an Email header and the hash in Password, and
                // identifies the machine by MachineGUID; the download's UserID and MachineID
                // headers are not sent.
                webRequest.Headers.Add("Email", userName);
                webRequest.Headers.Add("Password", SH1(userName, password, timeStamp, false));
                bool isDeploy = (userName.CompareTo(password) == 0);
                webRequest.Headers.Add("IsDeploy", (Settings.GetInstance().IsDeployment() || ((isDeploy == true) && (Settings.GetInstance()._OnlineSettings.IsADFSAccount))) ? ("True") : ("False"));
                webRequest.Headers.Add("machineName", sEncodeBase64(machineName));
                webRequest.Headers.Add("MachineGUID", GUID);
                webRequest.Headers.Add("CheckDeletedStatus", "True");
                webRequest.Headers.Add("CheckUnConfirmed", "True");

                byte[] byteArray = UTF8Encoding.UTF8.GetBytes(xmlDoc.OuterXml.ToString());
                webRequest.Method = "POST";
                webRequest.ContentLength = byteArray.Length;
                webRequest.ContentType = @"text/xml";
                webRequest.UserAgent = _userAgent;
                webRequest.Headers.Add("Accept-Language", "en-us");
                using (Stream requestStream = webRequest.GetRequestStream())
                    requestStream.Write(byteArray, 0, byteArray.Length);
                _logger.LogToFile("     XspManager Delete Start waitting Response", LogActionStatus.None, LogActionType.Debug);
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    _logger.LogToFile("     XspManager Delete End waitting Response", LogActionStatus.None, LogActionType.Debug);
                    WebHeaderCollection mWebHeaderCollection = webResponse.Headers;
                    LogHeaders(mWebHeaderCollection);
                    // A missing errorCode header becomes GeneralDownloadFilesError, which none of
                    // the named cases lists, so the default branch handles it.
                    int iErrorCode = (mWebHeaderCollection["errorCode"] != null) ? Convert.ToInt32(mWebHeaderCollection["errorCode"]) : (int)LanreNor.DalvoniaErrorCodes.GeneralDownloadFilesError;
                    string sErrorMessage = mWebHeaderCollection["errorMessage"] ?? "";
                    string sErrorCode = iErrorCode.ToString();
                    byte[] rsp = new byte[Convert.ToInt32(mWebHeaderCollection["Content-Length"])];

                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        #region Read response
                        if (stream != null)
                        {
                            // The outcome is decided from the response headers alone; the body is
                            // drained to its end first.
                            using (StreamReader rdr = new StreamReader(stream, Encoding.UTF8))
                            {
                                string sReaded = rdr.ReadToEnd();
                                rdr.Close();
                                try
                                {
                                    if (mWebHeaderCollection["MachineStatus"] != null)
                                    {
                                        OnlineHandlerBase.MachineStatusInfo xStatusInfo = default(OnlineHandlerBase.MachineStatusInfo);
                                        MachineStatusInfoInner(xStatusInfo);
                                    }
                                    _logger.LogToFile("     XspManager Delete ErrorCode: " + sErrorCode, LogActionStatus.Trace, LogActionType.Debug);
                                    // Every case reports NoError to DeleteMultiFilesCompleteInner
                                    // with the server's errorMessage, so the case only changes
                                    // what is logged; only InvalidTimeStampError may retry
                                    // instead.
                                    switch ((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(sErrorCode))
                                    {
                                        case LanreNor.DalvoniaErrorCodes.NoError:
                                            DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, sErrorMessage, fileName);
                                            break;
                                        case LanreNor.DalvoniaErrorCodes.InputOutputError:
                                            #region InputOutputError
                                            _logger.LogToFile("     XspManager Delete IO Error (Server Side)", LogActionStatus.Trace);
                                            DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, sErrorMessage, fileName);
                                            break;
                                        #endregion InputOutputError
                                        case LanreNor.DalvoniaErrorCodes.InvalidTimeStampError:
                                            #region InvalidTimeStampError
                                            _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side)", LogActionStatus.Trace);
                                            _logger.LogToFile("     XspManager Delete InvalidTimeStamp (Server Side) TimeDifference: " + mWebHeaderCollection["TimeDifference"], LogActionStatus.Trace);
                                            // TimeDifference is read only here, for the clock
                                            // correction before the retry. The retry runs without
                                            // a pause and inside this response's using blocks, and
                                            // once tries passes _maxNumberToTry the list is
                                            // reported with NoError like the other cases.
                                            if (mWebHeaderCollection["TimeDifference"] != null)
                                                sTimeDifference = mWebHeaderCollection["TimeDifference"].ToString();
                                            FixTimeStamp(sTimeDifference, _TempFolder);
                                            if (tries <= _maxNumberToTry)
                                                DeleteFiles(userName, password, serverName, machineName, GUID, fileName,
                                                    fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                            else
                                                DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, sErrorMessage, fileName);
                                            break;
                                        #endregion InvalidTimeStampError
                                        case LanreNor.DalvoniaErrorCodes.SetttingException_OnlineSetting:
                                            #region SetttingException_OnlineSetting
                                            _logger.LogToFile("     XspManager Delete Settings Error (Server Side)", LogActionStatus.Trace);
                                            DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, sErrorMessage, fileName);
                                            break;
                                        #endregion SetttingException_OnlineSetting
                                        case LanreNor.DalvoniaErrorCodes.MisMatchAuthenticationError:
                                            #region MisMatchAuthenticationError
                                            _logger.LogToFile("     XspManager Delete Authentication Error (Server Side)", LogActionStatus.Trace);
                                            DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, sErrorMessage, fileName);
                                            break;
                                        #endregion MisMatchAuthenticationError
                                        case LanreNor.DalvoniaErrorCodes.InternalExceptionError:
                                            _logger.LogToFile("     XspManager Delete Internal Exception (Server Side)", LogActionStatus.Trace);
                                            DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, sErrorMessage, fileName);
                                            break;
                                        default:
                                            _logger.LogToFile("     XspManager Delete (Server Side) : " + sErrorCode, LogActionStatus.Trace);
                                            DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, sErrorMessage, fileName);
                                            break;
                                    }
                                }
                                catch (WebException xWebException)
                                {
                                    _logger.LogException("     XspManager Delete Web Exception", xWebException);
                                    DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, sErrorMessage, fileName);
                                }
                            }
                        }
                        stream.Close();
                        #endregion Read response
                    }
                    webResponse.Close();
                }
            }
            catch (IOException IOEx)
            {
                // IO, web and any other failures also report NoError, with an empty message, so
                // the caller's completion handling runs on every path.
                _logger.LogToFile("     XspManager Delete: " + IOEx.Message, LogActionStatus.Trace);
                DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, "", fileName);
            }
            catch (WebException XspEx)
            {
                _logger.LogToFile("     XspManager Delete Web Exception", LogActionStatus.None, LogActionType.Debug);
                _logger.LogException("     XspManager Delete WebException ", XspEx);
                DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, "", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager Delete: " + ex.Message, LogActionStatus.Trace);
                DeleteMultiFilesCompleteInner(LanreNor.DalvoniaErrorCodes.NoError, "", fileName);
            }
        }
    }
}
