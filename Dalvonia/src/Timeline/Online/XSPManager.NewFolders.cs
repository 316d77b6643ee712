/*
 * Registers new backup folders with the server and fetches a user's stored file list, turning each
 * server reply into callbacks. newfolder builds an XML body from the given files and posts it with
 * credential and machine headers. It then reads the errorCode response header and either reports
 * per-folder results through NewFoldersCheckInner or routes an error to ErrorOccurredInner.
 * GetUserListOfFiles calls a GetListFiles client and reads back an object array whose slots carry
 * the code, message, file XML, time difference and machine status, then hands the parsed GSFile
 * entries to ListFilesCompleteInner. On an invalid-timestamp reply, both methods pass the server's
 * time difference to FixTimeStamp and call themselves again. Abort only sets the shared static
 * _abortSignal and _bPause flags.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;

using Dalvonia;
using GenieLog;

using LanreNor;
using OnlineHandlerBase;

namespace Timeline.Online
{
    #region class and methods
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Responsible to send to the server the current list of files.
        /// The server will return a list of flags (indicating if each new file is the same as a file in the machine structure)
        /// </summary>
        /// <param name="userName">The user name</param>
        /// <param name="password">The human readable password</param>
        /// <param name="serverName">The server URI</param>
        /// <param name="machineName">The machine name</param>
        /// <param name="GUID">The unique ID of the machine</param>
        /// <param name="filesToCheck">The list of GSFiles to check if included in the cloud structure</param>
        public void newfolder(string userName, string password, string serverName, string machineName, string GUID, GSFile[] filesToCheck, int tries)
        {
            this._logger.LogToFile("     XspManager newfolder", LogActionStatus.Input, LogActionType.SUBFunction);
            this._logger.LogToFile("     XspManager newfolder URI: " + serverName, LogActionStatus.Informative, LogActionType.Info);
            try
            {
                // One timestamp is read here and reused for both the SH1 call and the TimeStamp
                // header, so both carry the same value within a single request; every recursive
                // resend calls GetTimeStamp again and gets its own value.
                string timestamp = this.GetTimeStamp();
                // Filled only in the INVALID_TIME_SINC branch, from the TimeDifference response
                // header.
                string timeDif = string.Empty;
                this._logger.LogToFile("     XspManager newfolder ManualSerialization START", LogActionStatus.Informative, LogActionType.Info);
                string foldersRequest = string.Empty;

                // The XML declaration is put in front of whatever ManualSerializationFolders
                // produces. The results loop below pairs the i-th Folder element of the reply with
                // filesToCheck[i], so the reply's order is read as the array's order.
                foldersRequest = "<?xml version='1.0' encoding='utf-8'?>";
                foldersRequest += this.ManualSerializationFolders(filesToCheck);
                this._logger.LogToFile("     XspManager newfolder ManualSerialization END", LogActionStatus.Informative, LogActionType.Info);

                // An invalid serverName makes WebRequest.Create throw a non-Web exception, which
                // the last catch reports as INTERNAL_ERROR_SERVER.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(serverName);

                req.Accept = "*/*";
                // HttpWebRequest.Timeout is in milliseconds; if it runs out, GetRequestStream or
                // GetResponse throws a WebException, which the first catch reports as
                // NETWORK_ERROR without calling newfolder again.
                req.Timeout = base.GetRequestTimeout(0);
                req.Headers.Add("Email", userName);
                req.Headers.Add("Password", SH1(userName, password, timestamp, false));

                // String.CompareTo returns 0 when the two strings compare equal under the current
                // culture, so a user name equal to the password marks the login as the ADFS case.
                bool isADFS = userName.CompareTo(password) == 0;
                // The header is "True" when the settings report a deployment, or when the ADFS
                // case holds and the online settings also flag the account as ADFS. For example,
                // user "a" with password "b" and no deployment gives "False".
                req.Headers.Add("IsDeploy", (Dalvonia.Settings.GetInstance().IsDeployment() || (isADFS && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount)) ? "True" : "False");
                // The machine name goes through sEncodeBase64 before it is placed in a header; the
                // GUID is sent unchanged.
                req.Headers.Add("machineName", sEncodeBase64(machineName));
                req.Headers.Add("MachineGUID", GUID);
                // Both check flags are always sent as "True"; the switch below has matching
                // DELETED_USER and UNCONFIRMED_USER cases.
                req.Headers.Add("CheckDeletedStatus", "True");
                req.Headers.Add("CheckUnConfirmed", "True");
                req.Headers.Add("TimeStamp", timestamp);
                var config = Dalvonia.Settings.GetInstance()._DalvoniaCESConfig;
                req.Headers.Add("Action", "NewFolder");

                // ContentLength must be the UTF-8 byte count, not the string length. For example,
                // a path containing "é" counts 1 character but 2 bytes, so the string length would
                // understate the body.
                byte[] postArray = Encoding.UTF8.GetBytes(foldersRequest.ToString());

                req.Method = "POST";
                req.ContentLength = postArray.Length;
                req.ContentType = "text/xml; charset=utf-8";
                req.UserAgent = this._userAgent;
                req.Headers.Add("Accept-Language", "en-us");

                // All headers and ContentLength must be set before this point, because
                // HttpWebRequest rejects header changes once the request stream has been obtained.
                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(postArray, 0, postArray.Length);
                }

                this._logger.LogToFile("     XspManager newfolder Start waitting Response", LogActionStatus.Input, LogActionType.Info);
                // GetResponse throws a WebException for HTTP error statuses such as 500. Those
                // replies never reach the errorCode parsing and end in the WebException catch.
                using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                {
                    this._logger.LogToFile("     XspManager newfolder End waitting Response", LogActionStatus.Input, LogActionType.Info);

                    WebHeaderCollection header = rsp.Headers;
                    LogHeaders(header);

                    // A missing errorCode header counts as INTERNAL_ERROR_SERVER, which sends
                    // control to the retry branch rather than the switch. A non-numeric header
                    // makes Convert.ToInt32 throw a FormatException, which the last catch reports
                    // as INTERNAL_ERROR_SERVER.
                    int errorCode = (header["errorCode"] != null) ? Convert.ToInt32(header["errorCode"]) : (int)DalvoniaErrorCodes.INTERNAL_ERROR_SERVER;
                    // Defaults to an empty string, so the error callbacks below never receive a
                    // null message.
                    string ErrorMessage = header["errorMessage"] ?? "";
                    string errCode = errorCode.ToString();

                    this._logger.LogToFile("     XspManager newfolder Returned Error Code:    " + errCode, LogActionStatus.Input, LogActionType.Info);
                    this._logger.LogToFile("     XspManager newfolder Returned Error Message: " + ErrorMessage, LogActionStatus.Input, LogActionType.Info);

                    byte[] buffer = new byte[Convert.ToInt32(header["Content-Length"])];

                    string resultXML;

                    using (Stream respStream = rsp.GetResponseStream())
                    {
                        resultXML = null;
                        // When GetResponseStream gives null, resultXML stays null, and the check
                        // below throws into the general catch.
                        if (respStream != null)
                        {
                            using (StreamReader readStream = new StreamReader(respStream, Encoding.UTF8))
                            {
                                resultXML = readStream.ReadToEnd();
                                readStream.Close();
                            }
                            respStream.Close();
                        }
                    }

                    string unparsedResult = resultXML;
                    // The body is cut at its first blank line (CRLF CRLF) and only the part before
                    // it is kept. For example, "<Folders>…</Folders>\r\n\r\nextra" becomes
                    // "<Folders>…</Folders>". A body with no blank line is kept whole, and an
                    // empty body stays empty.
                    string[] results = new string[1] { "\r\n\r\n" };

                    // A null body is turned into an exception, so the outer catch reports it as
                    // INTERNAL_ERROR_SERVER with an empty message.
                    if (unparsedResult == null)
                        throw new Exception("newfolder returned XML is empty");

                    resultXML = unparsedResult.Split(results, StringSplitOptions.None)[0];

                    // Every code except INTERNAL_ERROR_SERVER goes to the switch.
                    // INTERNAL_ERROR_SERVER, including the case of a missing errorCode header,
                    // goes to the delayed retry branch.
                    if (errorCode != (int)DalvoniaErrorCodes.INTERNAL_ERROR_SERVER)
                    {
                        try
                        {
                            if (header["UserFlags"] != null)
                            {
                                // BeginInvoke runs the UserFlags handler asynchronously on a
                                // thread-pool thread, so this method does not wait for it. A
                                // non-numeric value or an unassigned handler throws, and the empty
                                // catch swallows it so that the folder results are still
                                // processed.
                                this.UserFlagsEventInner.BeginInvoke(Int32.Parse(header["UserFlags"].ToString()), null, null);
                                this._logger.LogToFile("     XspManager newfolder ErrorCode Flags from server: " + header["UserFlags"].ToString(), LogActionStatus.Informative, LogActionType.Error);
                            }
                            else
                            {
                                this._logger.LogToFile("     XspManager newfolder ErrorCode Flags is null from server", LogActionStatus.Informative, LogActionType.Error);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // A failure while reading machine info from the headers is only
                            // logged; it never stops the error-code handling that follows.
                            this.ParseMachineInfo(header);
                        }
                        catch (Exception ex)
                        {
                            this._logger.LogToFile("     XspManager newfolder failed to read used space from headers: " + ex.Message, LogActionStatus.Informative, LogActionType.Error);
                        }


                        // errCode is the string form of errorCode, so this converts back to the
                        // same integer.
                        switch (Convert.ToInt32(errCode))
                        {
                            // Operation succeded
                            case (int)DalvoniaErrorCodes.OPERATION_SUCCEDED:
                                {
                                    XmlDocument _result = new XmlDocument();

                                    if (resultXML != null)
                                    {
                                        this._logger.LogToFile("     XspManager newfolder returned XML: " + resultXML, LogActionStatus.Input, LogActionType.Info);
                                        // Malformed XML makes LoadXml throw an XmlException, which
                                        // the outer catch reports as INTERNAL_ERROR_SERVER before
                                        // any folder callback runs.
                                        _result.LoadXml(resultXML);
                                    }
                                    else
                                    {
                                        this._logger.LogToFile("     XspManager newfolder Missing XML from Server", LogActionStatus.Informative, LogActionType.SUBFunction);
                                        this.ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_ERROR_SERVER, "Missing XML from Server");
                                        return;
                                    }
                                    // The Folder count sizes all three arrays. Because entry i is
                                    // paired with filesToCheck[i], a reply with more Folder
                                    // elements than files makes the indexing throw
                                    // IndexOutOfRangeException. That exception is caught outside
                                    // and reported as INTERNAL_ERROR_SERVER.
                                    int count = _result.GetElementsByTagName("Folder").Count;
                                    string[] fileList = new string[count];
                                    string[] backupFileNames = new string[count];
                                    DalvoniaErrorCodes[] folderResultFlags = new DalvoniaErrorCodes[count];
                                    // When several folders report a quota code, quotaException
                                    // keeps only the last one found.
                                    bool isQuotaExeeded = false;
                                    DalvoniaErrorCodes quotaException = DalvoniaErrorCodes.OPERATION_SUCCEDED;
                                    for (int i = 0; i < count; i++)
                                    {
                                        // Each Folder's inner text must be an integer error code.
                                        // Whitespace is trimmed first, and any non-integer text
                                        // throws a FormatException that the outer catch handles.
                                        folderResultFlags[i] = (DalvoniaErrorCodes)Convert.ToInt32(_result.GetElementsByTagName("Folder")[i].InnerText.Trim());
                                        // A quota-type code leaves fileList[i] null, so the
                                        // callback still gets the code at that index but no source
                                        // path. For example, codes [OPERATION_SUCCEDED,
                                        // USER_QUOTA_EXCEEDED] give fileList
                                        // [filesToCheck[0].fileSource, null] and set
                                        // quotaException to USER_QUOTA_EXCEEDED.
                                        if (folderResultFlags[i] == DalvoniaErrorCodes.MACHINE_QUOTA_EXCEEDED ||
                                            folderResultFlags[i] == DalvoniaErrorCodes.USER_QUOTA_EXCEEDED ||
                                            folderResultFlags[i] == DalvoniaErrorCodes.USER_DISK_QUOTA_EXCEEDED ||
                                            folderResultFlags[i] == DalvoniaErrorCodes.MACHINE_DISK_QUOTA_EXCEEDED ||
                                            folderResultFlags[i] == DalvoniaErrorCodes.DISK_QUOTA_EXCEEDED ||
                                            folderResultFlags[i] == DalvoniaErrorCodes.MAXIMUM_ALLOWED_COMPRESSED_SIZE_EXCEEDED)
                                        {
                                            isQuotaExeeded = true;
                                            quotaException = folderResultFlags[i];
                                        }
                                        else
                                        {
                                            fileList[i] = filesToCheck[i].fileSource;
                                            folderResultFlags[i] = (DalvoniaErrorCodes)Convert.ToInt32(_result.GetElementsByTagName("Folder")[i].InnerText.Trim());
                                        }
                                    }
                                    // Per-folder results, including quota codes, are delivered
                                    // before any quota error is raised. A handler that throws here
                                    // lands in the outer catch as INTERNAL_ERROR_SERVER.
                                    this.NewFoldersCheckInner(fileList, folderResultFlags, backupFileNames);

                                    // At most one quota error is raised per reply. The enum name
                                    // of the last quota code is used as the message text, for
                                    // example "USER_QUOTA_EXCEEDED".
                                    if (isQuotaExeeded)
                                    {
                                        this._logger.LogToFile("     XspManager newfolder isQuotaExeeded TRUE", LogActionStatus.Informative, LogActionType.SUBFunction);
                                        this.ErrorOccurredInner(quotaException, quotaException.ToString());
                                        return;
                                    }

                                    break;
                                }

                            // IO Error
                            case (int)DalvoniaErrorCodes.IO_ERROR:
                                {
                                    this._logger.LogToFile("     XspManager newfolder IO Error (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);
                                    // Server-side error replies are forwarded with the server's
                                    // errorMessage text unchanged; only the code chosen differs by
                                    // case.
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.IO_ERROR, ErrorMessage);
                                    break;
                                }

                            case (int)DalvoniaErrorCodes.IP_ADDRESS_BLOCKED:
                                {
                                    this._logger.LogToFile("     XspManager newfolder BlockedIpAddress (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.IP_ADDRESS_BLOCKED, ErrorMessage);
                                    break;
                                }

                            // TimeStamp difference
                            case (int)DalvoniaErrorCodes.INVALID_TIME_SINC:
                                {
                                    this._logger.LogToFile("     XspManager newfolder InvalidTimeStamp (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);

                                    // The server's offset is needed to resync; without the header,
                                    // no retry is attempted.
                                    if (header["TimeDifference"] != null)
                                    {
                                        timeDif = header["TimeDifference"].ToString();
                                        this._logger.LogToFile("     XspManager newfolder InvalidTimeStamp (Server Side) TimeDifference: " + timeDif, LogActionStatus.Informative, LogActionType.SUBFunction);
                                    }
                                    else
                                    {
                                        this._logger.LogToFile("     XspManager newfolder timeDifference Value from Server", LogActionStatus.Informative, LogActionType.SUBFunction);
                                        // A missing TimeDifference is reported under the
                                        // INVALID_USERNAMENOTEXIST code with a fixed message, not
                                        // the server's errorMessage.
                                        this.ErrorOccurredInner(DalvoniaErrorCodes.INVALID_USERNAMENOTEXIST, "Missing timeDifference Value from Server");
                                        return;
                                    }
                                    // FixTimeStamp gets the server's difference string and
                                    // _TempFolder before the resend. The recursive call counts
                                    // as a try and computes a new timestamp and Password header.
                                    this.FixTimeStamp(timeDif, this._TempFolder);
                                    if (tries <= this._maxNumberToTry)
                                        this.newfolder(userName, password, serverName, machineName, GUID, filesToCheck, tries + 1);
                                    else
                                        this.ErrorOccurredInner(DalvoniaErrorCodes.INVALID_TIME_SINC, ErrorMessage);
                                    break;
                                }

                            // Settings Error
                            case (int)DalvoniaErrorCodes.ERROR_SERVER:
                                {
                                    this._logger.LogToFile("     XspManager newfolder Settings Error (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.ERROR_SERVER, ErrorMessage);
                                    break;
                                }

                            // Authentication Error
                            case (int)DalvoniaErrorCodes.INVALID_USERNAMENOTEXIST:
                                {
                                    this._logger.LogToFile("     XspManager newfolder Authentication Error (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.INVALID_USERNAMENOTEXIST, ErrorMessage);
                                    break;
                                }

                            // Invalid Password
                            case (int)DalvoniaErrorCodes.INVALID_USERNAMERPASSWORD:
                                {
                                    this._logger.LogToFile("     XspManager newfolder InvalidPassword Error (Server Side)", LogActionStatus.Informative, LogActionType.Error);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.INVALID_USERNAMERPASSWORD, ErrorMessage);
                                    // Returning here has the same effect as break, since nothing
                                    // runs after the switch in this method.
                                    return;
                                }

                            // Internal Server Error
                            case (int)DalvoniaErrorCodes.INTERNAL_ERROR_SERVER:
                                {
                                    this._logger.LogToFile("     XspManager newfolder Internal Exception (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_ERROR_SERVER, ErrorMessage);
                                    break;
                                }

                            // Archive Machine
                            case (int)DalvoniaErrorCodes.ARCHIVE_MACHINE_ERROR:
                                {
                                    this._logger.LogToFile("     XspManager newfolder ArchiveMachine (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.ARCHIVE_MACHINE_ERROR, ErrorMessage);
                                    break;
                                }

                            // MachineSuspended
                            case (int)DalvoniaErrorCodes.ERROR_UPDATING_MACHINE:
                                {
                                    this._logger.LogToFile("     XspManager newfolder MachineSuspended (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.ERROR_UPDATING_MACHINE, ErrorMessage);
                                    break;
                                }

                            // DeletedMachine
                            case (int)DalvoniaErrorCodes.ERROR_UPDATING_DELETED_MACHINE:
                            // ERROR_UPDATING_DELETED_MACHINE shares this branch and is reported as
                            // INVALID_MACHINENAME, so handlers receive one code for both.
                            case (int)DalvoniaErrorCodes.INVALID_MACHINENAME:
                                {
                                    this._logger.LogToFile("     XspManager newfolder DeletedMachine (Server Side)", LogActionStatus.Informative, LogActionType.SUBFunction);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.INVALID_MACHINENAME, ErrorMessage);
                                    break;
                                }

                            // Deleted User
                            case (int)DalvoniaErrorCodes.DELETED_USER:
                                {
                                    this._logger.LogToFile("     XspManager newfolder UserDeleted (Server Side)", LogActionStatus.Informative, LogActionType.Error);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.DELETED_USER, ErrorMessage);
                                    break;
                                }

                            // UserUnconfirmed
                            case (int)DalvoniaErrorCodes.UNCONFIRMED_USER:
                                {
                                    this._logger.LogToFile("     XspManager newfolder UnconfirmedUser (Server Side)", LogActionStatus.Informative, LogActionType.Error);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.UNCONFIRMED_USER, ErrorMessage);
                                    break;
                                }

                            default:
                                this._logger.LogToFile("     XspManager newfolder default (Server Side) : " + errorCode.ToString(), LogActionStatus.Informative, LogActionType.SUBFunction);

                                // Codes without a case are forwarded as they arrive. A C# enum
                                // cast accepts any integer, even one with no named member.
                                this.ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(errCode), ErrorMessage);
                                break;
                        }
                    }
                    else
                    {
                        this._logger.LogToFile("     XspManager newfolder Web Exception", LogActionStatus.Input, LogActionType.Info);
                        // tries counts up from the caller's starting value. Starting at 0 with
                        // _maxNumberToTry equal to 3, the calls run with tries 0, 1, 2, 3 and 4,
                        // and only the call with 4 reports NETWORK_ERROR. That is _maxNumberToTry
                        // + 2 requests in all.
                        if (tries <= _maxNumberToTry)
                        {
                            this._logger.LogToFile("     XspManager newfolder WebException Number of Tries: " + tries.ToString(), LogActionStatus.Informative, LogActionType.Warning);
                            // Sleep blocks the calling thread for 5 seconds before each resend.
                            // The resend runs inside this using block, so the current response is
                            // not disposed until the nested call returns.
                            Thread.Sleep(5000);
                            this.newfolder(userName, password, serverName, machineName, GUID, filesToCheck, tries + 1);
                        }
                        else
                        {
                            // Once retries are used up, the failure is reported as NETWORK_ERROR,
                            // with the server's message when one was sent.
                            this.ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_ERROR, ErrorMessage);
                        }
                    }
                }

            }
            catch (WebException ex)
            {
                // Timeouts, name-resolution failures and HTTP error statuses end here. They are
                // reported once as NETWORK_ERROR with an empty message.
                this._logger.LogToFile("     XspManager newfolder WebException " + ex.Message, LogActionStatus.Informative, LogActionType.SUBFunction);
                this.ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_ERROR, string.Empty);
            }
            catch (Exception ex)
            {
                // Every other exception, including those thrown by callback handlers inside the
                // try, is reported as INTERNAL_ERROR_SERVER with an empty message. ex.Message is
                // only logged.
                this._logger.LogToFile("     XspManager newfolder " + ex.Message, LogActionStatus.Informative, LogActionType.SUBFunction);
                this.ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_ERROR_SERVER, string.Empty);
            }
        }

        /// <summary>
        /// Both fields are static, so a call on any XSPManager instance sets them for all
        /// instances. Neither method in this file reads them.
        /// </summary>
        public void Abort(bool bPause)
        {
            this._logger.LogToFile("     XspManager Abort START", LogActionStatus.Input, LogActionType.SUBFunction);
            XSPManager._abortSignal = true;
            XSPManager._bPause = bPause;
            this._logger.LogToFile("     XspManager Abort END", LogActionStatus.Output, LogActionType.SUBFunction);
        }

        // GetListFiles Process

        #region [Response Methods]

        public void GetUserListOfFiles(string userName
                            , string password
                            , string serverName
                            , string machineName
                            , string GUID
                            , string directory
                            , bool listSubdirectories)
        {
            this._logger.LogToFile("     XspManager GetUserListOfFiles", LogActionStatus.Input, LogActionType.SUBFunction);
            this._logger.LogToFile("     XspManager GetUserListOfFiles URI: " + serverName, LogActionStatus.Input, LogActionType.SUBFunction);
            try
            {
                // A new GetListFiles client is created for each call, pointed at serverName.
                GetListFiles objSC = new GetListFiles(serverName);

                string timestamp = this.GetTimeStamp();

                // The password parameter is reassigned to SH1's result, computed from the user
                // name, the plain password and this call's timestamp.
                string plainPassword = password;
                password = SH1(userName, password, timestamp, false);
                string timeDif = string.Empty;

                // The result slots are read below as follows: [0] error code, [1] message, [2]
                // file-list XML, [4] time difference, [5] machine-status XML. The directory passes
                // through LinuxToWindows before it is sent.
                object[] ret = objSC.GetUserListFiles(userName
                                                    , password
                                                    , machineName
                                                    , GUID
                                                    , timestamp
                                                    , LinuxToWindows(directory)
                                                    , listSubdirectories
                                                    , 123
                                                    , ""
                                                    , "");


                // A null result is only logged; no error or completion callback is raised, so the
                // caller hears nothing.
                if (ret == null)
                {
                    this._logger.LogToFile("     XspManager GetUserListOfFiles Result From Server is NULL", LogActionStatus.Input, LogActionType.Error);
                }
                else if (Int32.Parse(ret[0].ToString()) == (int)DalvoniaErrorCodes.INTERNAL_ERROR_SERVER)
                {
                    this._logger.LogToFile("     XspManager GetUserListOfFiles Web Exception", LogActionStatus.Input, LogActionType.Info);
                    this.ErrorOccurredInner(DalvoniaErrorCodes.NETWORK_ERROR, ret[1].ToString());
                }
                else
                {
                    this._logger.LogToFile("     XspManager GetUserListOfFiles From Server: " + ret[0].ToString(), LogActionStatus.Input, LogActionType.Info);

                    // Slot [5] is checked before the error code, so machine status is processed
                    // even for error replies. Malformed XML throws into the outer catch.
                    if( ret[5] != null )
                    {
                        this._logger.LogToFile("     XspManager GetUserListOfFiles MachineStatus exists", LogActionStatus.Input, LogActionType.Info);
                        XmlDocument _MachineXML = new XmlDocument();
                        _MachineXML.LoadXml(ret[5].ToString());
                        this._logger.LogToFile("     XspManager GetUserListOfFiles MachineStatus exists AND LOADED", LogActionStatus.Input, LogActionType.Info);
                        // If there is no MachineStatus element, the XmlNodeList indexer returns
                        // null and the InnerText access throws, which is caught below. When the
                        // element exists, MachineStatusInfoInner runs synchronously with a new
                        // MachineStatusInfo object.
                        if( _MachineXML.GetElementsByTagName("MachineStatus")[0].InnerText.Trim() != null )
                        {
                            this.MachineStatusInfoInner.Invoke(new MachineStatusInfo());
                        }
                    }

                    // Only OPERATION_SUCCEDED parses the file list; every other code goes to the
                    // switch.
                    if (Convert.ToInt32(ret[0].ToString()) == (int)DalvoniaErrorCodes.OPERATION_SUCCEDED)
                    {
                        this._logger.LogToFile("     XspManager GetUserListOfFiles errorCode: " + ((DalvoniaErrorCodes)Convert.ToInt32(ret[0].ToString())).ToString() , LogActionStatus.Input, LogActionType.Info);
                        string retString = (string)ret[2];

                        List<GSFile> list = new List<GSFile>();

                        XmlDocument xml = new XmlDocument();
                        xml.LoadXml(retString);

                        foreach (XmlNode xmlNode in xml.GetElementsByTagName("File"))
                        {
                            // Each File element must have FileName and FileSize children, or
                            // SelectSingleNode returns null and the access throws. FileSize must
                            // parse as a 64-bit integer. The name passes through WindowsToLinux,
                            // and all other GSFile arguments are fixed defaults.
                            GSFile gsFile = new GSFile(null
                                                        , WindowsToLinux(xmlNode.SelectSingleNode("FileName").InnerText.Trim())
                                                        , Convert.ToInt64(xmlNode.SelectSingleNode("FileSize").InnerText.Trim())
                                                        , null, false, 0, 0, "", 0, 0, 0, 0, 0, false, 0, "",
                                                        string.Empty, 0, string.Empty, string.Empty, string.Empty, string.Empty,
                                                        default(Dalvonia.Core.OCR.Languages.LanguagesEnum), 1, default(DalvoniaDriveTypes), false);


                            list.Add(gsFile);
                        }

                        // With no completion handler assigned, the parsed list is dropped and the
                        // method goes on to the final log line.
                        if (this.ListFilesCompleteInner != null)
                        {
                            this._logger.LogToFile("     XspManager GetUserListOfFiles (ListFilesCompleteInner != NULL)", LogActionStatus.Informative, LogActionType.Info);
                            this.ListFilesCompleteInner(list);
                            // This return skips the output log line at the end, which every other
                            // path reaches.
                            return;
                        }
                    }
                    else
                    {
                        switch (Convert.ToInt32(ret[0].ToString()))
                        {

                            // IO Error
                            case (int)DalvoniaErrorCodes.IO_ERROR:
                                {
                                    this._logger.LogToFile("     XspManager GetUserListOfFiles IO Error (Server Side)", LogActionStatus.Informative, LogActionType.Error);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.IO_ERROR, ret[1].ToString());
                                    break;
                                }

                            // TimeStamp difference
                            case (int)DalvoniaErrorCodes.INVALID_TIME_SINC:
                                {
                                    this._logger.LogToFile("     XspManager GetUserListOfFiles InvalidTimeStamp (Server Side)", LogActionStatus.Informative, LogActionType.Error);
                                    // If slot [4] is null, timeDif stays the empty string and
                                    // FixTimeStamp receives it unchanged.
                                    if (ret[4] != null)
                                    {
                                        timeDif = ret[4].ToString();
                                    }

                                    this.FixTimeStamp(timeDif, this._TempFolder);
                                    // The request is sent again with the same arguments, and the
                                    // new call builds a fresh GetListFiles client and timestamp.
                                    this.GetUserListOfFiles(userName, plainPassword, serverName, machineName, GUID, directory, listSubdirectories);
                                    break;
                                }

                            // Settings Error
                            case (int)DalvoniaErrorCodes.ERROR_SERVER:
                                {
                                    this._logger.LogToFile("     XspManager GetUserListOfFiles Settings Error (Server Side)" , LogActionStatus.Informative, LogActionType.Error);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.ERROR_SERVER, ret[1].ToString());
                                    break;
                                }

                            // Authentication Error
                            case (int)DalvoniaErrorCodes.INVALID_USERNAMENOTEXIST:
                                {
                                    this._logger.LogToFile("     XspManager GetUserListOfFiles Authentication Error (Server Side)" , LogActionStatus.Informative, LogActionType.Error);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.INVALID_USERNAMENOTEXIST, ret[1].ToString());
                                    break;
                                }

                            // Internal Server Error
                            default:
                                {
                                    // Any code without its own case is reported as
                                    // INTERNAL_ERROR_SERVER with the server's message. newfolder,
                                    // by contrast, forwards unknown codes as they arrive.
                                    this._logger.LogToFile("     XspManager GetUserListOfFiles Internal Exception (Server Side)" , LogActionStatus.Informative, LogActionType.Error);
                                    this.ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_ERROR_SERVER, ret[1].ToString());
                                    break;
                                }
                        }
                    }
                }

                this._logger.LogToFile("     XspManager GetUserListOfFiles", LogActionStatus.Output, LogActionType.SUBFunction);

            }
            catch (Exception ex)
            {
                this._logger.LogToFile("     XspManager GetUserListOfFiles InternalException", LogActionStatus.Informative, LogActionType.SUBFunction);
                // Unlike newfolder, the exception message is passed to the handlers instead of an
                // empty string.
                this.ErrorOccurredInner(DalvoniaErrorCodes.INTERNAL_ERROR_SERVER, ex.Message);
            }
        }

        #endregion

    }

    #endregion
}
