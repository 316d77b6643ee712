/*
 * Asks the storage server which pending backup files it already holds, and reports each file's
 * status through the class's result and error callbacks. The request body is serialized first, and
 * the same step returns hashes of files that no longer exist. Those files are dropped from the
 * list, and their pending and dedup entries are removed before anything is sent. The server's
 * error code header picks the outcome: per-file statuses, a quota error, a clock-skew correction
 * followed by a retry, or a specific failure. A missing error code leads to a delayed retry,
 * counted by the tries argument. Per-file reliability failures are recorded in and cleared from
 * FailedElasticDB by hash.
 */
using GenieLog;
using Timeline.Online.Classes;
using OnlineHandlerBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Dalvonia;
using LanreNor;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Returns nothing: every outcome goes out through FilesDeDuplicationCheckInner or
        /// ErrorOccurredInner, sometimes after recursive calls. The tries argument counts retries
        /// after a response with no usable error code or a clock skew.
        /// </summary>
        public void DeDuplicationCheck(string userName, string password, string serverName, string machineName,
           string GUID, GSFile[] filesToCheck, int tries)
        {
            _logger.LogToFile("     XspManager DeDuplicationCheck", LogActionStatus.NONE, LogActionType.ERROR);
            _logger.LogToFile("     XspManager DeDuplicationCheck URI: " + serverName, LogActionStatus.PASS);
            try
            {
                /*************************************Build The Request********************************/
                //TimeStamp                           
                var timeStamp = GetTimeStamp();

                
                string timeDifference = string.Empty;

                _logger.LogToFile("     XspManager DeDuplicationCheck ManualSerialization START", LogActionStatus.PASS);

                //Dedup XML request
                string SendStringData = string.Empty;
                SendStringData = "<?xml version='1.0' encoding='utf-8'?>";



                List<ulong> nonExistedHashCode = new List<ulong>();

                // ManualSerialization both produces the XML body and fills nonExistedHashCode, so
                // the list assigned just above is replaced by the out value.
                SendStringData += ManualSerialization(filesToCheck, out nonExistedHashCode);

                // Each removed file is reported through RemoveItemEvent and also cleared from the
                // dedup store, so it is not offered again.
                if (nonExistedHashCode.Count > 0)
                {
                    // Delete files which exists in Pending Collection and does not exists in Files and remove DB entry
                    for (int i = filesToCheck.Length - 1; i >= 0; i--)
                    {
                        // Files are matched by Platform.ComputeHashEx of sCallBackPath, so a file
                        // is removed only if this hash equals the one ManualSerialization put in
                        // the list.
                        ulong fileHash = Platform.ComputeHashEx(filesToCheck[i].sCallBackPath);

                        // The loop walks backwards so that removing index i never shifts an index
                        // still to be visited. With three files where index 1 is gone, i=2 is
                        // kept, i=1 is removed leaving two entries, and i=0 still points at the
                        // same file.
                        if (nonExistedHashCode.Contains(fileHash))
                        {
                            _logger.LogToFile("File: " + filesToCheck[i].sCallBackPath + " does not exist anymore, remove from pending list");
                            List<GSFile> fileList = new List<GSFile>(filesToCheck);
                            // RemoveItemEvent and RemoveDedupEntryInner both read filesToCheck[i]
                            // from the old array, so the reassignment to the shortened array must
                            // stay after them.
                            RemoveItemEvent(filesToCheck[i]);
                            fileList.RemoveAt(i);
                            RemoveDedupEntryInner(filesToCheck[i].fileSource, "");
                            filesToCheck = fileList.ToArray();
                        }
                    }
                }
                // If every file was removed, empty result arrays are reported and no request is
                // sent.
                if(filesToCheck.Length == 0)
                {
                    FilesDeDuplicationCheckInner(new string[0], new DalvoniaErrorCodes[0], new string[0]);
                    return;
                }

                _logger.LogToFile("     XspManager DeDuplicationCheck ManualSerialization END", LogActionStatus.PASS);

                //Building The Request
                HttpWebRequest request = null;
                request = (HttpWebRequest)WebRequest.Create(serverName);
                request.Accept = "*/*";
                request.Timeout = GetRequestTimeout();


                _logger.LogToFile("UN: " + userName);
                request.Headers.Add("Email", userName);
                // The Password header carries the SH1 result rather than the password itself, and
                // the log line below masks it.
                string SH1_phrase = SH1(userName, password, timeStamp);

                _logger.LogToFile("PW: ***");
                request.Headers.Add("Password", SH1_phrase);

                // machine name added to request headers
                string machine_name = sEncodeBase64(machineName);
                _logger.LogToFile("MN: " + machine_name);
                request.Headers.Add("machineName", machine_name);

                // CompareTo on strings is culture-sensitive, and the result is zero only when the
                // user name and password compare equal.
                bool deployAccount = userName.CompareTo(password) == 0;
                // Because && binds tighter than ||, IsDeploy is True when the installation is a
                // deployment, or when the credentials match and the account is ADFS.
                request.Headers.Add("IsDeploy", (Dalvonia.Settings.GetInstance().IsDeployment() || deployAccount && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount) ? "True" : "False");

                _logger.LogToFile("GUID: " + GUID);
                request.Headers.Add("MachineGUID", GUID);
                request.Headers.Add("CheckDeletedStatus", "True");
                request.Headers.Add("CheckUnConfirmed", "True");
                // TimeStamp added To Headers
                _logger.LogToFile("TS: " + timeStamp);
                request.Headers.Add("TimeStamp", timeStamp);

                // The same body is sent under a different Action depending on whether CES is
                // enabled, so the server decides how to treat the file list.
                if (Dalvonia.Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                {
                    request.Headers.Add("Action", "AddPendingFiles");
                }
                else
                {
                    request.Headers.Add("Action", "CheckDeDuplication");
                }

                _logger.LogToFile("Sending CheckDedupXML to Server: " + SendStringData);
                // ContentLength must be the UTF-8 byte count, not the character count: a body
                // containing "é" has one character there but two bytes.
                byte[] datastream = Encoding.UTF8.GetBytes(SendStringData.ToString());

                // http settings
                request.Method = "POST";
                request.ContentLength = datastream.Length;
                request.ContentType = "text/xml; charset=utf-8";
                request.UserAgent = _userAgent;
                request.Headers.Add("Accept-Language", "en-us");

                // The body is written before GetResponse is called. A failed connection or a
                // non-success HTTP status throws WebException, which the outer catch handles
                // without retrying.
                using (Stream requestStream = request.GetRequestStream()) requestStream.Write(datastream, 0, datastream.Length);

                /*************************************Get Response********************************/

                _logger.LogToFile("     XspManager DeDuplicationCheck Start waitting Response", LogActionStatus.NONE, LogActionType.RELATIVE);

                HttpWebResponse response = null;
                int errorCode = 0;
                // The using block disposes the response even when a return or recursive call
                // happens inside it. A retry therefore runs while this response is still open.
                using (response = (HttpWebResponse)request.GetResponse())
                {
                    _logger.LogToFile("     XspManager DeDuplicationCheck End waitting Response", LogActionStatus.NONE, LogActionType.RELATIVE);

                    WebHeaderCollection myWebHeaderCollection = response.Headers;

                    LogHeaders(myWebHeaderCollection);

                    // A missing errorCode header counts as ERROR_OPERATION_SERVER, which sends
                    // control to the retry branch below. A non-numeric value throws and reaches
                    // the generic catch.
                    errorCode = (myWebHeaderCollection["errorCode"] != null) ? Convert.ToInt32(myWebHeaderCollection["errorCode"]) : (int)DalvoniaErrorCodes.ERROR_OPERATION_SERVER;
                    String errorMessage = myWebHeaderCollection["errorMessage"] ?? "";
                    string errorCode_string = errorCode.ToString();

                    _logger.LogToFile("     XspManager DeDuplicationCheck Returned Error Code:    " + errorCode_string, LogActionStatus.NONE, LogActionType.RELATIVE);
                    _logger.LogToFile("     XspManager DeDuplicationCheck Returned Error Message: " + errorMessage, LogActionStatus.NONE, LogActionType.RELATIVE);
                    byte[] content = new byte[Convert.ToInt32(myWebHeaderCollection["Content-Length"])];
                    string responseBody;
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        responseBody = null;
                        if (responseStream != null)
                        {
                            using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                responseBody = reader.ReadToEnd();
                                reader.Close();
                            }
                            responseStream.Close();
                        }
                    }

                    string XMLResponse = responseBody;
                    // Only the text before the first blank line (CRLF CRLF) is kept:
                    // "<Files>..</Files>\r\n\r\nextra" becomes "<Files>..</Files>". A null body
                    // makes Split throw, and the generic catch handles it.
                    XMLResponse = XMLResponse.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None)[0];


                    // ERROR_OPERATION_SERVER, whether sent by the server or defaulted because the
                    // header was missing, skips the switch and goes to the retry branch.
                    if (errorCode != (int)DalvoniaErrorCodes.ERROR_OPERATION_SERVER)
                    {
                        try
                        {
                            if (myWebHeaderCollection["UserFlags"] != null)
                            {
                                // BeginInvoke raises the user-flags event asynchronously without
                                // waiting for it. A UserFlags value that fails int.Parse is
                                // silently ignored by the empty catch.
                                UserFlagsEventInner.BeginInvoke(int.Parse(myWebHeaderCollection["UserFlags"].ToString()), null, null);
                                _logger.LogToFile("     XspManager DeDuplicationCheck ErrorCode Flags from server: " + myWebHeaderCollection["UserFlags"].ToString(), LogActionStatus.PASS, LogActionType.WARNING);
                            }
                            else
                            {
                                _logger.LogToFile("     XspManager DeDuplicationCheck ErrorCode Flags is null from server", LogActionStatus.PASS, LogActionType.WARNING);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // Machine info is parsed from the headers on a best-effort basis: a
                            // failure is only logged and never changes the outcome.
                            ParseMachineInfo(myWebHeaderCollection);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogToFile("     XspManager UploadChunks failed to read used space from headers: " + ex.Message, LogActionStatus.PASS, LogActionType.WARNING);
                        }

                        switch ((DalvoniaErrorCodes)Convert.ToInt32(errorCode_string))
                        {
                            case DalvoniaErrorCodes.ERROR_SUCCESS:
                                var myXmlDom = new System.Xml.XmlDocument();
                                if (XMLResponse != null)
                                {
                                    _logger.LogToFile("     XspManager DeDuplicationCheck returned XML: " + XMLResponse, LogActionStatus.NONE, LogActionType.RELATIVE);
                                    myXmlDom.LoadXml(XMLResponse);
                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager DeDuplicationCheck Missing XML from Server", LogActionStatus.PASS, LogActionType.ERROR);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERROR_OPERATION_SERVER, "Missing XML from Server");
                                    return;
                                }

                                // Three parallel arrays are sized by the number of File elements.
                                // Index i in each refers to the i-th File element and to
                                // filesToCheck[i].
                                string[] FilesSource = new string[myXmlDom.GetElementsByTagName("File").Count];
                                string[] FilesChunkID = new string[myXmlDom.GetElementsByTagName("File").Count];
                                DalvoniaErrorCodes[] filesStatus = new DalvoniaErrorCodes[myXmlDom.GetElementsByTagName("File").Count];
                                bool isQuotaExeeded = false;
                                DalvoniaErrorCodes isQuotaExeeded_ERROR = DalvoniaErrorCodes.ERROR_SUCCESS;

                                // The server's File elements are paired with the files by
                                // position, so they must be in the same order and no more numerous
                                // than the files. Otherwise indexing throws and the generic catch
                                // reports ERROR_OPERATION_SERVER.
                                for (int i = 0; i < myXmlDom.GetElementsByTagName("File").Count; i++)
                                {
                                    // timeout-reliability extra measurements
                                    ulong hashCode = FailedElasticDB.CalculateHash(filesToCheck[i].fileDestination, filesToCheck[i].fileHash);

                                    // Each File element's inner text is parsed as a numeric status
                                    // code. Text that is not a number throws FormatException.
                                    filesStatus[i] = (DalvoniaErrorCodes)Convert.ToInt32(myXmlDom.GetElementsByTagName("File")[i].InnerText.Trim());
                                    // Any storage-quota or fragmentation status sets the flag, and
                                    // only the last such code is kept for reporting.
                                    // FilesSource[i] stays null for these files: statuses [0,
                                    // quota, 0] give sources [a, null, c].
                                    if (filesStatus[i] == DalvoniaErrorCodes.ERROR_QUOTA_EXCEEDED ||
                                        filesStatus[i] == DalvoniaErrorCodes.ERROR_FileFragmentationIsNotAvailableInCurrentRegion ||
                                        filesStatus[i] == DalvoniaErrorCodes.ERROR_BackUpArchive_FragmentationIsNotActivated ||
                                        filesStatus[i] == DalvoniaErrorCodes.ERROR_EditedTimelineRecordsStorageQuotaExceeded ||
                                        filesStatus[i] == DalvoniaErrorCodes.ERROR_TimelineStorageQuotaExceeded ||
                                        filesStatus[i] == DalvoniaErrorCodes.ERROR_VaultStorageQuotaExceeded)
                                    {
                                        isQuotaExeeded = true;
                                        isQuotaExeeded_ERROR = filesStatus[i];
                                    }
                                    else
                                    {
                                        FilesSource[i] = filesToCheck[i].fileSource;
                                        filesStatus[i] = (DalvoniaErrorCodes)Convert.ToInt32(myXmlDom.GetElementsByTagName("File")[i].InnerText.Trim());
                                    }

                                    // FilesChunkID has an entry only for wrong-chunk statuses,
                                    // taken from the element's ID attribute, or null when that
                                    // attribute is absent. Every other index stays null.
                                    if (filesStatus[i] == DalvoniaErrorCodes.ERROR_RELIABILITY_DUAL_BLOG_WRONG_CHUNK)
                                    {
                                        if (myXmlDom.GetElementsByTagName("File")[i].Attributes["ID"] != null)
                                        {
                                            FilesChunkID[i] = myXmlDom.GetElementsByTagName("File")[i].Attributes["ID"].Value.Trim();
                                        }
                                        else
                                        {
                                            FilesChunkID[i] = null;
                                        }
                                    }
                                    // timeout-reliability : failed to update with new server 
                                    else if (filesStatus[i] == DalvoniaErrorCodes.ERROR_RELIABILITY_DUAL_BLOG_DB_ENTRY_NOT_FOUND)
                                    {
                                        // A file the server could not find in its reliability DB
                                        // is recorded in FailedElasticDB under its
                                        // destination-and-hash key.
                                        _logger.LogToFile("*DeduplicationCheck* Adding file to failed elastic: " + filesToCheck[i].fileDestination);
                                        FailedElasticDB.Instance().AddItem(hashCode);
                                    }

                                    // A status of 0 removes the file's hash from FailedElasticDB,
                                    // so an earlier reliability failure no longer applies once the
                                    // server answers 0.
                                    if (filesStatus[i] == 0)
                                    {
                                        FailedElasticDB.Instance().TryRemoveItem(hashCode);
                                    }
                                }

                                // The per-file results are delivered before the quota error is
                                // raised, so the caller gets the statuses of the other files even
                                // when a quota error follows.
                                FilesDeDuplicationCheckInner(FilesSource, filesStatus, FilesChunkID);

                                if (isQuotaExeeded)
                                {
                                    _logger.LogToFile("     XspManager DeDuplicationCheck isQuotaExeeded TRUE", LogActionStatus.PASS, LogActionType.ERROR);
                                    // Only one quota error is raised, with the last quota-type
                                    // code seen in the loop, however many files hit quotas.
                                    ErrorOccurredInner(isQuotaExeeded_ERROR, isQuotaExeeded_ERROR.ToString());
                                    return;
                                }

                                break;

                            // invalid ip address
                            case DalvoniaErrorCodes.ERROR_BLOCKED_IP_ADDRESS:
                                _logger.LogToFile("     XspManager DeDuplicationCheck BlockedIpAddress (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_BLOCKED_IP_ADDRESS, errorMessage);
                                break;

                            //IO Error
                            case DalvoniaErrorCodes.ERROR_OPERATION_IO:
                                _logger.LogToFile("     XspManager DeDuplicationCheck IO Error (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_OPERATION_IO, errorMessage);
                                break;

                            //Time Out Of Order
                            case DalvoniaErrorCodes.ERROR_INVALID_TIMESTAMP:
                                _logger.LogToFile("     XspManager DeDuplicationCheck InvalidTimeStamp (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                // The server reports the clock offset in TimeDifference. Without
                                // it the timestamp cannot be corrected, and the failure is
                                // reported as ERROR_WRONG_USER_OR_PASSWORD.
                                if (myWebHeaderCollection["TimeDifference"] != null)
                                {
                                    timeDifference = myWebHeaderCollection["TimeDifference"].ToString();
                                    _logger.LogToFile("     XspManager DeDuplicationCheck InvalidTimeStamp (Server Side) TimeDifference: " + timeDifference, LogActionStatus.PASS, LogActionType.ERROR);
                                }
                                else
                                {
                                    _logger.LogToFile("     XspManager DeDuplicationCheck timeDifference Value from Server", LogActionStatus.PASS, LogActionType.ERROR);
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERROR_WRONG_USER_OR_PASSWORD, "Missing timeDifference Value from Server");
                                    return;
                                }
                                // FixTimeStamp applies the offset first, so the recursive call's
                                // GetTimeStamp builds a corrected timestamp. The call counts as a try.
                                FixTimeStamp(timeDifference, _TempFolder);
                                // The already-filtered file list is passed on, so files removed
                                // above are not checked again.
                                if (tries <= _maxNumberToTry)
                                    DeDuplicationCheck(userName, password, serverName, machineName, GUID, filesToCheck, tries + 1);
                                else
                                    ErrorOccurredInner(DalvoniaErrorCodes.ERROR_INVALID_TIMESTAMP, errorMessage);
                                break;

                            //Settings File Problem
                            case DalvoniaErrorCodes.ERROR_SETTINGS_FILE:
                                _logger.LogToFile("     XspManager DeDuplicationCheck Settings Error (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_SETTINGS_FILE, errorMessage);
                                break;

                            case DalvoniaErrorCodes.ERROR_WRONG_USER_OR_PASSWORD:
                                _logger.LogToFile("     XspManager DeDuplicationCheck Authentication Error (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_WRONG_USER_OR_PASSWORD, errorMessage);
                                break;

                            //Wong Username or Password
                            case DalvoniaErrorCodes.ERROR_INVALID_PASSWORD:
                                _logger.LogToFile("     XspManager DeDuplicationCheck InvalidPassword Error (Server Side)", LogActionStatus.PASS, LogActionType.WARNING);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_INVALID_PASSWORD, errorMessage);
                                break;

                            case DalvoniaErrorCodes.ERROR_OPERATION_SERVER:
                                _logger.LogToFile("     XspManager DeDuplicationCheck Internal Exception (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_OPERATION_SERVER, errorMessage);
                                break;

                            case DalvoniaErrorCodes.ERROR_ARCHIVED_MACHINE:
                                _logger.LogToFile("     XspManager DeDuplicationCheck ArchiveMachine (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_ARCHIVED_MACHINE, errorMessage);
                                break;

                            case DalvoniaErrorCodes.ERROR_SUSPENDED_MACHINE:
                                _logger.LogToFile("     XspManager DeDuplicationCheck MachineSuspended (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_SUSPENDED_MACHINE, errorMessage);
                                break;

                            case DalvoniaErrorCodes.ERROR_DELETED_MACHINE:
                            // Deleted and non-existent machines are both reported as
                            // ERROR_NOTEXIST_MACHINE, so the caller cannot tell the two apart.
                            case DalvoniaErrorCodes.ERROR_NOTEXIST_MACHINE:
                                _logger.LogToFile("     XspManager DeDuplicationCheck DeletedMachine (Server Side)", LogActionStatus.PASS, LogActionType.ERROR);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_NOTEXIST_MACHINE, errorMessage);
                                break;

                            case DalvoniaErrorCodes.ERROR_DELETED_USER:
                                _logger.LogToFile("     XspManager DeDuplicationCheck UserDeleted (Server Side)", LogActionStatus.PASS, LogActionType.WARNING);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_DELETED_USER, errorMessage);
                                break;

                            case DalvoniaErrorCodes.ERROR_UNCONFIRMED_USER:
                                _logger.LogToFile("     XspManager DeDuplicationCheck UnconfirmedUser (Server Side)", LogActionStatus.PASS, LogActionType.WARNING);
                                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_UNCONFIRMED_USER, errorMessage);
                                break;

                            default:
                                _logger.LogToFile("     XspManager DeDuplicationCheck default (Server Side) : " + errorCode.ToString(), LogActionStatus.PASS, LogActionType.ERROR);
                                // Any code not listed above is passed to the caller unchanged,
                                // together with the server's message.
                                ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errorCode_string), errorMessage);
                                break;
                        }
                    }
                    else
                    {
                        _logger.LogToFile("     XspManager DeDuplicationCheck Web Exception", LogActionStatus.NONE, LogActionType.RELATIVE);
                        // Each retry waits five seconds and calls again with tries+1. If
                        // _maxNumberToTry were 3, a first call with tries=0 would lead to calls
                        // with tries 1 through 4, five requests in all, and the call at 4 reports
                        // ERROR_WEB_OPERATION.
                        if (tries <= _maxNumberToTry)
                        {
                            _logger.LogToFile("     XspManager DeDuplicationCheck WebException Number of Tries: " + tries.ToString(), LogActionStatus.PASS, LogActionType.CONNECTIONERROR);
                            Thread.Sleep(5000);
                            DeDuplicationCheck(userName, password, serverName, machineName, GUID, filesToCheck, tries + 1);
                        }
                        else
                        {
                            ErrorOccurredInner(DalvoniaErrorCodes.ERROR_WEB_OPERATION, errorMessage);
                        }
                    }
                    response.Close();
                }
            }
            catch (WebException ex)
            {
                // Connection failures, timeouts and HTTP error statuses end here and are reported
                // as ERROR_WEB_OPERATION with an empty message, without the delayed retry used
                // above.
                _logger.LogToFile("     XspManager DeDuplicationCheck WebException " + ex.Message, LogActionStatus.PASS, LogActionType.ERROR);
                if (ex.Response != null) ex.Response.Close();
                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_WEB_OPERATION, string.Empty);

            }
            catch (Exception ex)
            {
                // Other exceptions end here and are reported as ERROR_OPERATION_SERVER with an
                // empty message. These include parse errors in headers or XML, a null response
                // body and a File element without a matching file.
                _logger.LogToFile("     XspManager DeDuplicationCheck " + ex.Message, LogActionStatus.PASS, LogActionType.ERROR);
                ErrorOccurredInner(DalvoniaErrorCodes.ERROR_OPERATION_SERVER, string.Empty);
            }
        }
    }
}
