/*
 * Builds, sends and interprets the XML-over-HTTPS calls that the online backup client makes to its
 * server, along with helpers for headers, hashing and hand-built XML. GeneralSOAPFunction reads
 * the Action and the credentials from a settings document and strips the credentials from the
 * body. It turns the credentials and the action-specific fields into request headers, posts the
 * rest as text/xml, and then turns the response headers and body into an error code plus a message
 * made of XML fragments. Usage figures from every readable response go through ParseMachineInfo
 * into shared settings, which are saved at most once every 30 seconds under _lockObj. SH1 signs
 * the credentials with the same time stamp sent in the TimeStamp header, and the
 * ManualSerialization methods produce the file and folder XML bodies used by other calls.
 */
using GenieLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Timeline.Online.Classes;
using ZetaLongPaths;
using LanreNor;
using Dalvonia;
using System.Net;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using OnlineHandlerBase;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Returns true whenever the server answered with a readable body, even when errorCode
        /// carries a server error. It returns false only on exceptions or on a time-difference
        /// error without a TimeDifference header. The message is the response XML with sibling
        /// fragments such as &lt;SubErrorCode&gt; or &lt;JobID&gt; prepended, so it is not a
        /// single-rooted document. actionType echoes the Action element, or an empty string if
        /// parsing failed before it was read.
        /// </summary>
        public bool GeneralSOAPFunction(string serverName, string settingsAsXml, out LanreNor.DalvoniaErrorCodes errorCode, out string message, out string actionType)
        {
            //httpsyn replacement:http is changed to https (BBID:20130623)
            serverName = serverName.Replace("http://", "https://");
            // Logged before any parsing, so a malformed settingsAsXml still leaves a START entry
            // followed by the exception log from the catch blocks.
            _logger.LogToFile("     XspManager GeneralSOAPFunction", LogActionStatus.START, LogActionType.XSP);
            _logger.LogToFile("     XspManager GeneralSOAPFunction URI: " + serverName, LogActionStatus.INFO, LogActionType.XSP);
            // Declared outside the try so the catch blocks can abort a request that was created
            // before the failure.
            HttpWebRequest request = null;
            // Kept outside the try as well, because every catch block copies it into actionType;
            // it stays empty if LoadXml or the Action lookup throws.
            string _Action = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                // Malformed XML throws XmlException here, which falls through to the generic catch
                // and yields InternalExceptionRestart.
                doc.LoadXml(settingsAsXml);
                // Indexing [0] on a missing Action element throws, so every settings document must
                // carry one.
                _Action = doc.GetElementsByTagName("Action")[0].InnerText.Trim();
                actionType = _Action;
                string email = "", password = "";

                // The sign-up actions carry no account credentials, so neither element is required
                // for them; the same action lists are checked again later when the Email and
                // Password headers are added.
                if (_Action != "SignupAndActivate" && _Action != "SignupAndActivateByToken")
                 {
                     // Only GetServerURLByIPAddress needs no email; for every other non-sign-up
                     // action a missing AccountEmail element throws.
                     if (_Action != "GetServerURLByIPAddress")
                         email = doc.GetElementsByTagName("AccountEmail")[0].InnerText;

                     // Actions that only look up a server URL skip the password, so password stays
                     // empty for them and no Password header is built.
                     if (_Action != "GetUserServerURL" && _Action != "GetServerURLByAccountToken" && _Action != "GetServerURLByIPAddress")
                         password = doc.GetElementsByTagName("AccountPassWord")[0].InnerText;
                 }

                // isActivate changes which key SH1 signs with and forces the deployment half of
                // the IsDeploy header to false.
                bool isActivate = _Action == "Activate";
                bool isListMachinesSignin = false;
                #region ADFS
                bool isADFSMachine = _Action == "SignupAndActivateByToken";
                // For machine listing, both flags come from the document instead: IsSigninRequest
                // must equal "True" exactly, and DiffUser "1" makes the call sign like an
                // activation.
                if (_Action == "ListMachines" || _Action == "ListMachinesWithToken")
                {
                    isListMachinesSignin = doc.GetElementsByTagName("IsSigninRequest")[0].InnerText.CompareTo("True")==0;
                    isActivate = doc.GetElementsByTagName("DiffUser")[0].InnerText == "1";
                }
                #endregion
                _logger.LogToFile("     XspManager GeneralSOAPFunction Action: " + _Action, LogActionStatus.INFO, LogActionType.XSP);
                
                //connection settings
                string timeStamp = GetTimeStamp();
                XmlNode rootnode = doc.GetElementsByTagName("Settings")[0];

                #region Remove Username & Password
                // HTTPS
                try
                {
                    // The credentials are removed so they travel only in headers, never in the
                    // posted body. Any exception is swallowed, so if AccountEmail is missing the
                    // password node is not removed either and goes out in the body.
                    doc.SelectSingleNode("Root/Settings").RemoveChild(doc.SelectSingleNode("Root/Settings/AccountEmail"));
                    doc.SelectSingleNode("Root/Settings").RemoveChild(doc.SelectSingleNode("Root/Settings/AccountPassWord"));
                }
                catch { }
                #endregion

                // Captured after the removal above; later edits to doc would not reach the request
                // body.
                string strXML = doc.InnerXml.ToString();

                request = (HttpWebRequest)WebRequest.Create(serverName);
                request.Accept = "*/*";
                // Reading 0 from the timeout helper is the first attempt's setting; the recursive
                // retry below also passes through here.
                request.Timeout = GetRequestTimeout(0);

                #region 1) Set Request Headers 
                // The Action header is sent for every call, including sign-up, and is the server's
                // only way to tell the calls apart since the body is just the settings XML.
                request.Headers.Add("Action", _Action);

                // Everything in this block requires an existing account; the sign-up actions fall
                // to the else branch, which sends only IsDeploy.
                if (_Action != "SignupAndActivate" && _Action != "SignupAndActivateByToken")
                {
                    request.Headers.Add("TimeStamp", timeStamp);
                    request.Headers.Add("CheckDeletedStatus", "True");
                    request.Headers.Add("CheckUnConfirmed", "True");


                    if (_Action != "GetServerURLByIPAddress")
                        request.Headers.Add("Email", email);

                    if (_Action != "GetUserServerURL" && _Action != "GetServerURLByAccountToken" && _Action != "GetServerURLByIPAddress")
                        request.Headers.Add("Password", SH1(email, password, timeStamp, isActivate));


                    // Listing calls take the machine type from an optional IsDeploy element;
                    // without one, isADFSMachine keeps its earlier value, which is false for these
                    // actions.
                    if (_Action == "ListMachines"|| _Action == "ListMachinesWithToken")
                    {
                        #region ADFS
                        var isDeployment = doc.GetElementsByTagName("IsDeploy");
                        if (isDeployment != null && isDeployment.Count > 0)
                            isADFSMachine = isDeployment[0].InnerText.Trim() == "1";
                        #endregion
                        // && binds tighter than ||, so this reads (deployment and not activating)
                        // or (ADFS machine and ADFS account). For example, with deployment off,
                        // IsDeploy "1" and an ADFS account, the header is "True".
                        request.Headers.Add("IsDeploy", Dalvonia.Settings.GetInstance().IsDeployment() && !isActivate || isADFSMachine && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount ? "True" : "False");
                    }
                    else if (_Action != "Activate")
                    {
                        // Equal email and password strings mark the machine as ADFS here; with two
                        // different strings the ADFS half of the IsDeploy test is false.
                        isADFSMachine = email.CompareTo(password) == 0;
                        request.Headers.Add("IsDeploy", Dalvonia.Settings.GetInstance().IsDeployment() && !isActivate || isADFSMachine && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount ? "True" : "False");
                    }
                    else
                    {
                        #region ADFS
                        // Activate computes the same value as the branch above; isActivate is true
                        // here, so only the ADFS half can make IsDeploy "True".
                        isADFSMachine = email.CompareTo(password) == 0;
                        request.Headers.Add("IsDeploy", Dalvonia.Settings.GetInstance().IsDeployment() && !isActivate || isADFSMachine && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount ? "True" : "False");
                        #endregion
                    }

                    // MachineGUID is required for every account action except activation, listing
                    // and URL lookups, so a missing GUID element throws for those other actions.
                    if (_Action != "Activate" && _Action != "ListMachines" && _Action != "ListMachinesWithToken" && _Action != "GetUserServerURL" && _Action != "GetServerURLByAccountToken" && _Action != "GetServerURLByIPAddress")
                    {
                        string guid = doc.GetElementsByTagName("GUID")[0].InnerText.Trim();
                        request.Headers.Add("MachineGUID", guid);
                    }

                    // Only the first matching branch of this chain adds its headers; each action
                    // names at most one of them.
                    if (_Action == "GetServerURLByAccountToken")
                    {
                        string accountToken;
                        accountToken = doc.GetElementsByTagName("AccountToken")[0].InnerText;
                        request.Headers.Add("AccountToken", accountToken);
                    }

                    else if (_Action == "GetDeletedFiles")
                    {
                        request.Headers.Add("BuildChanges", "1");
                    }
                    else if (_Action == "Activate" && Settings.GetInstance().IsSystemBackup())
                    {
                        request.Headers.Add("ISTV", "1");
                    }
                    else if (_Action == "InsertDeploymentError")
                    {
                        string errCode = doc.GetElementsByTagName("ErrorCode")[0].InnerText.Trim();
                        string errMessage = doc.GetElementsByTagName("ErrorMessage")[0].InnerText.Trim();

                        request.Headers.Add("ErrorCode", errCode);
                        request.Headers.Add("ErrorMessage", errMessage);
                    }
                    else if (_Action == "DownloadRange" || _Action == "DownloadMultipleColdRange" || _Action == "DownloadMultipleCold" || _Action == "Download")
                    {
                        string markerID = doc.GetElementsByTagName("MarkerID")[0].InnerText.Trim();
                        request.Headers.Add("MarkerID", markerID);
                        if (Settings.GetInstance().IsSystemBackup())
                        {
                            string destMachGUID = doc.GetElementsByTagName("TVDestMachinGUID")[0].InnerText.Trim();
                            string restoreToken = doc.GetElementsByTagName("TVRestoreToken")[0].InnerText.Trim();
                            request.Headers.Add("DestinationMachineGUID", destMachGUID);
                            request.Headers.Add("Token", restoreToken);
                        }
                    }
                    else if (_Action == "ListFiles" || _Action == "ListFileVersions")
                    {
                        // Listing files sends no extra headers unless a system backup is active,
                        // in which case the same two restore elements become mandatory.
                        if (Settings.GetInstance().IsSystemBackup())
                        {
                            string destMachGUID = doc.GetElementsByTagName("TVDestMachinGUID")[0].InnerText.Trim();
                            string restoreToken = doc.GetElementsByTagName("TVRestoreToken")[0].InnerText.Trim();
                            request.Headers.Add("DestinationMachineGUID", destMachGUID);
                            request.Headers.Add("Token", restoreToken);
                        }
                    }
                    else if (_Action == "ListingSQLJobs")
                    {
                        string index = doc.GetElementsByTagName("Index")[0].InnerText.Trim();
                        string limit = doc.GetElementsByTagName("Limit")[0].InnerText.Trim();

                        request.Headers.Add("Index", index);
                        request.Headers.Add("Limit", limit);
                    }
                    else if (_Action == "ListSQLBackupFiles")
                    {
                        string index = doc.GetElementsByTagName("Index")[0].InnerText.Trim();
                        string limit = doc.GetElementsByTagName("Limit")[0].InnerText.Trim();
                        string jobID = doc.GetElementsByTagName("JobID")[0].InnerText.Trim();
                        string backupDate = doc.GetElementsByTagName("BackupDate")[0].InnerText.Trim();
                        string sqlServerName = doc.GetElementsByTagName("ServerName")[0].InnerText.Trim();
                        string DBName = doc.GetElementsByTagName("DBName")[0].InnerText.Trim();

                        request.Headers.Add("Index", index);
                        request.Headers.Add("Limit", limit);
                        request.Headers.Add("JobID", jobID);
                        request.Headers.Add("BackupDate", backupDate);
                        request.Headers.Add("ServerName", sqlServerName);
                        request.Headers.Add("DBName", DBName);
                    }
                    else if (_Action == "ChangeEmail")
                    {
                        string newEmail = doc.GetElementsByTagName("NewEmail")[0].InnerText.Trim();
                        request.Headers.Add("NewEmail", newEmail);
                    }
                }
                else
                {
                    #region ADFS
                    // For sign-up, isADFSMachine is true only for SignupAndActivateByToken, so
                    // plain SignupAndActivate always sends "False".
                    request.Headers.Add("IsDeploy", isADFSMachine && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount ? "True" : "False");
                    #endregion
                }

                // These headers sit outside the account/sign-up split and depend only on the
                // action name.
                if (_Action == "AbortJob")
                {
                    request.Headers.Add("IsNew", "True");
                }
                else if (_Action == "RegisterStorageDevice")
                {
                    // isForActivate is forwarded untrimmed, unlike the other element values.
                    string isForActivate = doc.GetElementsByTagName("isForActivate")[0].InnerText;
                    request.Headers.Add("isForActivate", isForActivate);
                }
                else if (_Action == "GetFailedBackedUpFiles")
                {
                    string index = doc.GetElementsByTagName("Index")[0].InnerText.Trim();
                    request.Headers.Add("Index", index);
                    string limit = doc.GetElementsByTagName("Limit")[0].InnerText.Trim();
                    request.Headers.Add("Limit", limit);
                }
                else if (_Action == "InsertFailedBackedUpFiles")
                {
                    string TotalFailedFiles = doc.GetElementsByTagName("TotalFailedFiles")[0].InnerText.Trim();
                    request.Headers.Add("TotalFailedFiles", TotalFailedFiles);
                }
                else if (_Action == "UpdateMachineFlags")
                {
                    string FlagNumber = doc.GetElementsByTagName("FlagNumber")[0].InnerText.Trim();
                    request.Headers.Add("FlagNumber", FlagNumber);

                    string IsSet = doc.GetElementsByTagName("IsSet")[0].InnerText.Trim();
                    request.Headers.Add("IsSet", IsSet);
                }

                // Sent on every call, defaulting to "False" for actions other than machine
                // listing.
                request.Headers.Add("IsSigninRequest", isListMachinesSignin ? "True" : "False");
                #endregion

                #region 2) Start sending request
                // The logged body no longer contains the credentials, because they were removed
                // from doc before strXML was taken.
                _logger.LogToFile("     XspManager GeneralSOAPFunction XML to send: " + strXML, LogActionStatus.INFO, LogActionType.ERROR);

                // ContentLength must be the UTF-8 byte count, not the string length: a body with
                // non-ASCII characters such as "é" yields more bytes than characters.
                byte[] sendData = System.Text.Encoding.UTF8.GetBytes(strXML);

                request.Method = "POST";
                request.ContentLength = sendData.Length;
                request.ContentType = "text/xml";
                request.UserAgent = _userAgent;
                request.Headers.Add("Accept-Language", "en-us");

                // The body has to be fully written and the stream closed before GetResponse is
                // called below.
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(sendData, 0, sendData.Length);
                }
                #endregion

                #region 3) Receive response from serever
                _logger.LogToFile("     XspManager GeneralSOAPFunction Start waitting Response", LogActionStatus.START, LogActionType.ERROR);
                // GetResponse throws WebException for failed connections and error statuses, which
                // lands in the NetWorkError catch rather than in the code paths below.
                using (WebResponse response = request.GetResponse())
                {
                    _logger.LogToFile("     XspManager GeneralSOAPFunction End waitting Response", LogActionStatus.START, LogActionType.ERROR);
                    System.Net.WebHeaderCollection headers = response.Headers;
                    // Response headers carry the error code, message and usage figures, so the
                    // body alone is not enough to interpret a reply.
                    LogHeaders(headers);

                    int _ServerCode;

                    // A reply without an ErrorCode header is treated as InternalExceptionRestart;
                    // a non-numeric value makes Convert.ToInt32 throw into the generic catch.
                    if (headers["ErrorCode"] != null)
                        _ServerCode = Convert.ToInt32(headers["ErrorCode"]);
                    else
                        _ServerCode = (int)LanreNor.DalvoniaErrorCodes.InternalExceptionRestart;

                    string _ServerMSG = headers["ErrorMessage"];
                    // A missing Content-Length header converts to 0 rather than throwing; the body
                    // is read to its end regardless of this value.
                    int receivedBytes = Convert.ToInt32(headers["Content-Length"]);
                    byte[] Respframes = new byte[receivedBytes];

                    using (Stream rspStream = response.GetResponseStream())
                    {
                        if (rspStream != null)
                        {
                            using (StreamReader rspStreamReader = new StreamReader(rspStream, System.Text.Encoding.UTF8))
                            {
                                string strRS = rspStreamReader.ReadToEnd();
                                _logger.LogToFile("     XspManager GeneralSOAPFunction ErrorCode From Server: " + _ServerCode.ToString(), LogActionStatus.START, LogActionType.ERROR);
                                _logger.LogToFile("     XspManager GeneralSOAPFunction Error Message From Server: " + _ServerMSG, LogActionStatus.START, LogActionType.ERROR);
                                _logger.LogToFile("     XspManager GeneralSOAPFunction Returned XML from Server: " + strRS.ToString(), LogActionStatus.START, LogActionType.ERROR);
                                
                                //get machine info now
                                try
                                {
                                    // Usage figures are applied before the action is interpreted,
                                    // so they update even on error replies; a bad figure is only
                                    // logged as a warning.
                                    this.ParseMachineInfo(headers);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogToFile("     XspManager GeneralSOAPFunction failed to read used space from headers: " + ex.Message, LogActionStatus.INFO, LogActionType.WARNING);
                                }

                                // Both outcomes return true; the caller has to tell success apart
                                // by errorCode, where message is either "Success" or the server's
                                // ErrorMessage.
                                if (_Action == "SetMachineEncryption")
                                {
                                    if (_ServerCode == 0)
                                    {
                                        errorCode = LanreNor.DalvoniaErrorCodes.Success;
                                        message = "Success";

                                        return true;
                                    }
                                    else
                                    {
                                        errorCode = (LanreNor.DalvoniaErrorCodes)_ServerCode;
                                        message = _ServerMSG;

                                        return true;
                                    }
                                }

                                else if (_Action == "GetUserFlags")
                                {
                                    if (_ServerCode == 0)
                                    {
                                        errorCode = LanreNor.DalvoniaErrorCodes.Success;

                                        _logger.LogToFile("     XspManager GeneralSOAPFunction Returned Flags from Server: " + headers["Flags"].ToString(), LogActionStatus.START, LogActionType.ERROR);
                                        // Flags and IsPasscodeRemoved come from headers and are
                                        // placed ahead of the body. A missing Flags header makes
                                        // ToString throw, which the generic catch reports.
                                        message = "<Flags>" + headers["Flags"].ToString() + "</Flags>" + "<IsPasscodeRemoved>" + headers["IsPasscodeRemoved"] + "</IsPasscodeRemoved>" + strRS;
                                        
                                        return true;
                                    }
                                    else
                                    {
                                        errorCode = (LanreNor.DalvoniaErrorCodes)_ServerCode;
                                        // On failure, the caller still receives parseable
                                        // defaults: no flags and the passcode not removed.
                                        message = "<Flags>0</Flags><IsPasscodeRemoved>False</IsPasscodeRemoved>";
                                        return true;
                                    }
                                }

                                else if (_ServerCode == 0)
                                {
                                    #region Get XML and Remove Declaration
                                    XmlDocument newDoc = new XmlDocument();

                                    // An empty success body is replaced with <Result>0</Result> so
                                    // that LoadXml has a root element to parse.
                                    if (string.IsNullOrEmpty(strRS))
                                        strRS = "<Result>" + _ServerCode + "</Result>";

                                    newDoc.LoadXml(strRS);


                                    // The declaration must go because fragments are prepended to
                                    // OuterXml below, and a declaration is only legal at the very
                                    // start. The loop breaks right after removal, so the
                                    // collection is not enumerated after it changes.
                                    foreach (XmlNode node in newDoc)
                                    {
                                        if (node.NodeType == XmlNodeType.XmlDeclaration)
                                        {
                                            newDoc.RemoveChild(node);
                                            break;
                                        }
                                    }
                                    #endregion


                                    #region Add JobID Database Backup & Restore
                                    string _JobID = "";
                                    try
                                    {
                                        // A missing JobID header makes ToString throw on null,
                                        // which is swallowed, leaving _JobID empty.
                                        _JobID = headers["JobID"].ToString();
                                    }
                                    catch (Exception)
                                    {

                                    }


                                    // JobID takes precedence: when it is present, none of the
                                    // action-specific prefixes below are added.
                                    if (!string.IsNullOrEmpty(_JobID))
                                    {
                                        strRS = "<JobID>" + _JobID + "</JobID>" + newDoc.OuterXml;
                                    }

#region ADFS
                                    else if (_Action.CompareTo("SignupAndActivateByToken")==0)
                                    {
                                        // Token sign-up returns the DeploymentResult header; a
                                        // missing header concatenates as an empty element.
                                        strRS = "<DeploymentResult>" + headers["DeploymentResult"] + "</DeploymentResult>" + newDoc.OuterXml;
                                    }
                                    else if (_Action.CompareTo("ActivateSQLMachine") == 0)
                                    {
                                        strRS = "<MachineGUID>" + headers["MachineGUID"] + "</MachineGUID>" + newDoc.OuterXml;
                                    }
                                    else if (_Action.CompareTo("Activate") == 0)
                                    {
                                        strRS = "<SubErrorCode>" + headers["SubErrorCode"] + "</SubErrorCode>" + newDoc.OuterXml;
                                    }
#endregion
                                    else
                                        strRS = newDoc.OuterXml;

                                    try
                                    {
                                        // MarkerID is added last, so for download actions it
                                        // becomes the outermost prefix ahead of any JobID
                                        // fragment.
                                        if (headers["MarkerID"] != null)
                                        {
                                            //MarkerID is added in case of : DownloadRange or DownloadMultipleColdRange or DownloadMultipleCold or Download
                                            if (_Action == "DownloadRange" || _Action == "DownloadMultipleColdRange" || _Action == "DownloadMultipleCold" || _Action == "Download")
                                            {
                                                strRS = "<MarkerID>" + headers["MarkerID"].ToString() + "</MarkerID>" + strRS;
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }
                                    #endregion
                                    
                                    errorCode = LanreNor.DalvoniaErrorCodes.Success;
                                    message = strRS;
                                    return true;
                                }
                                else if (_ServerCode == 4028) //Time difference error
                                {
                                    if (headers["TimeDifference"] != null)
                                    {
                                        _logger.LogToFile("     XspManager GeneralSOAPFunction TimeDiff: " + headers["TimeDifference"], LogActionStatus.START, LogActionType.ERROR);
                                        FixTimeStamp(headers["TimeDifference"].ToString(), _TempFolder);
                                        return GeneralSOAPFunction(serverName, settingsAsXml, out errorCode, out message, out actionType);
                                    }
                                    else
                                    {
                                        _logger.LogToFile("     XspManager GeneralSOAPFunction TimeDifference is NULL", LogActionStatus.START, LogActionType.ERROR);
                                        errorCode = LanreNor.DalvoniaErrorCodes.InternalExceptionRestart;
                                        message = "InternalException";
                                        // This is the only server reply that also raises
                                        // ErrorOccurredInner, besides returning false.
                                        ErrorOccurredInner.Invoke(LanreNor.DalvoniaErrorCodes.InternalExceptionRestart, "InternalException");
                                        return false;
                                    }
                                }
                                else//neither success nor timestamp error
                                {
                                    #region Remove Declaration
                                    // Same declaration handling as the success path. A non-empty
                                    // body that is not well-formed XML throws here and turns the
                                    // server's code into InternalExceptionRestart.
                                    XmlDocument newDoc = new XmlDocument();
                                    if (string.IsNullOrEmpty(strRS))
                                        strRS = "<Result>" + _ServerCode + "</Result>";
                                    
                                    newDoc.LoadXml(strRS);

                                    foreach (XmlNode node in newDoc)
                                    {
                                        if (node.NodeType == XmlNodeType.XmlDeclaration)
                                        {
                                            newDoc.RemoveChild(node);
                                            break;
                                        }
                                    }
                                    #endregion

                                    // Only activation and listing replies are rebuilt from newDoc.
                                    // For every other action, message keeps the raw body or the
                                    // <Result> fallback, declaration included.
                                    if (_Action.CompareTo("Activate") == 0 || _Action.CompareTo("ListMachines") == 0 || _Action.CompareTo("ListMachinesWithToken") == 0)
                                    {
                                        string subErrorCode = "<SubErrorCode>" + headers["SubErrorCode"] + "</SubErrorCode>";
#region ADFS
                                        // AD_NotTimeline replies carry an AD token in
                                        // ErrorMessage, forwarded as <ADToken>. BlockedUser is
                                        // added only for a wrong password that carries that
                                        // header.
                                        if (_ServerCode == (int)LanreNor.DalvoniaErrorCodes.AD_NotTimeline)
                                        {
                                            subErrorCode += "<ADToken>" + _ServerMSG + "</ADToken>";
                                        }
#endregion
                                        else if (_ServerCode == (int)LanreNor.DalvoniaErrorCodes.PasswordNotCorrect && headers["BlockedUser"] != null)
                                            subErrorCode += "<BlockedUser>" + headers["BlockedUser"].ToString() + "</BlockedUser>";

                                        strRS = subErrorCode + newDoc.OuterXml;
                                    }

                                    _logger.LogToFile("     XspManager GeneralSOAPFunction ErrorCode From Server", LogActionStatus.START, LogActionType.ERROR);
                                    // The server code is cast straight to the enum; a code without
                                    // a named member still passes through as its number.
                                    errorCode = (LanreNor.DalvoniaErrorCodes)_ServerCode;

                                    message = strRS;
                                    return true;
                                }
                            }
                            // Only reached when the inner using block exits without returning,
                            // which none of its branches do.
                            rspStream.Close();
                        }
                    }
                    // Explicit close alongside the using block; the using disposes the response on
                    // every path anyway.
                    response.Close();
                }
                #endregion
            }
            catch (WebException webEx)
            {
                // Network failures do not abort the request, unlike the two catches below.
                _logger.LogException("     XspManager GeneralSOAPFunction : " + webEx.Message, webEx);
                errorCode = LanreNor.DalvoniaErrorCodes.NetWorkError;
                message = webEx.Message;
                actionType = _Action;
                return false;
            }
            catch (ConfigurationException CoEx)
            {
                _logger.LogException("     XspManager GeneralSOAPFunction ... Machine Configuration Error  : " + CoEx.Message, CoEx);
                // Configuration failures are reported as SettingInitializationTimeOut.
                errorCode = LanreNor.DalvoniaErrorCodes.SettingInitializationTimeOut;
                message = CoEx.Message;
                actionType = _Action;
                if (request != null)
                {
                    request.Abort();
                }
                return false;
            }
            catch (Exception ex)
            {
                // Covers XML lookups on missing elements, header parse failures and any other
                // failure; all of them become InternalExceptionRestart with the exception message.
                _logger.LogException("XspManager GeneralSOAPFunction : " + ex.Message, ex);
                errorCode = LanreNor.DalvoniaErrorCodes.InternalExceptionRestart;
                message = ex.Message;
                actionType = _Action;
                if (request != null)
                {
                    request.Abort();
                }
                return false;
            }
            // Reached only when the response had no readable stream, since every branch that reads
            // a body returns; the call then reports success with this fixed message.
            _logger.LogToFile("     XspManager GeneralSOAPFunction", LogActionStatus.END, LogActionType.XSP);
            errorCode = LanreNor.DalvoniaErrorCodes.Success;
            message = "Success Error";
            return true;
        }

        
        #region Headers
        /// <summary>
        /// Copies the account, user and machine usage figures for hot and cold storage from
        /// response headers into the shared settings, then saves them at most once every 30
        /// seconds. A header that is absent leaves its setting unchanged.
        /// </summary>
        private void ParseMachineInfo(System.Net.WebHeaderCollection headers)
        {
            if (headers["MachineUsedSpace"] != null)
            {
                // Int64.Parse throws on non-numeric text. Figures stored before the bad header
                // stay stored, and the caller logs the failure.
                long value = Int64.Parse(headers["MachineUsedSpace"].ToString());
                // Zero and negative values are clamped to 0 before the cast, because casting, say,
                // -5 to ulong would wrap to a number near 18.4 quintillion.
                _settingsobj._OnlineSettings.UsedSpaceMachine = (ulong)((value > 0) ? value : 0);
            }

            if (headers["UserUsedSpace"] != null)
            {
                long value = Int64.Parse(headers["UserUsedSpace"].ToString());
                _settingsobj._OnlineSettings.UsedSpaceUser = (ulong)((value > 0) ? value : 0);
            }

            if (headers["AccountUsedSpace"] != null)
            {
                long value = Int64.Parse(headers["AccountUsedSpace"].ToString());
                _settingsobj._OnlineSettings.UsedSpaceAccount = (ulong)((value > 0) ? value : 0);
            }

            if (headers["MachineColdUsedSpace"] != null)
            {
                long value = Int64.Parse(headers["MachineColdUsedSpace"].ToString());
                _settingsobj._OnlineSettings.UsedColdStorageMachine = (ulong)((value > 0) ? value : 0);
            }

            if (headers["UserColdUsedSpace"] != null)
            {
                long value = Int64.Parse(headers["UserColdUsedSpace"].ToString());
                _settingsobj._OnlineSettings.UsedColdStorageUser = (ulong)((value > 0) ? value : 0);
            }

            if (headers["AccountColdUsedSpace"] != null)
            {
                long value = Int64.Parse(headers["AccountColdUsedSpace"].ToString());
                _settingsobj._OnlineSettings.UsedColdStorageAccount = (ulong)((value > 0) ? value : 0);
            }
            // The lock guards only the throttle timestamp and the save; the field writes above run
            // outside it.
            lock (_lockObj)
            {
                TimeSpan ts = new TimeSpan(0, 0, 0, 30);
                // A save happens only when at least 30 seconds have passed since the last one. If
                // the last save was 20 seconds ago, the new figures stay in memory until a later
                // call passes this check.
                if (_lastUpdate + ts <= DateTime.Now)
                {
                    _lastUpdate = DateTime.Now;
                    _settingsobj.SaveUserInfo();
                }
            }

        }
        #endregion
      
        /// <summary>
        /// Has the shape of a TLS certificate validation callback and returns true only when the
        /// platform reported no SSL policy errors.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        #region Utils
        /// <summary>
        /// Returns the address of the first adapter, in enumeration order, that is Ethernet or
        /// Wi-Fi and up. It returns an empty string when there is none or enumeration throws.
        /// </summary>
        private string GetMacAddress()
        {
            string _MacAddress = string.Empty;
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    //filter by Type to exclude Virtual Adapters
                    if ((nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up)
                     || (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && nic.OperationalStatus == OperationalStatus.Up))
                    {
                        _MacAddress = ConvertToMAC(nic.GetPhysicalAddress());
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager GetMacAddress: " + ex.Message, LogActionStatus.START, LogActionType.XSP);
                _MacAddress = "";
            }
            _logger.LogToFile("     XspManager GetMacAddress MAC: " + _MacAddress, LogActionStatus.START, LogActionType.XSP);
            return _MacAddress;
        }

        /// <summary>
        /// Resolves this host's own name through DNS and returns the first IPv4 address in the
        /// list. It returns an empty string when there is none or the lookup throws.
        /// </summary>
        private string GetIPAddress()
        {
            string _IPAddress = string.Empty;
            try
            {
                foreach (IPAddress ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)//ipv4
                    {
                        _IPAddress = ip.ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogToFile("     XspManager GetIPAddress: " + ex.Message, LogActionStatus.START, LogActionType.XSP);
                _IPAddress = "";
            }
            _logger.LogToFile("     XspManager GetIPAddress IPAddress: " + _IPAddress, LogActionStatus.START, LogActionType.XSP);
            return _IPAddress;
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits joined by dashes, so the bytes 0x0A, 0x1B
        /// become "0A-1B". A null address gives "Not Available" and an empty byte array gives an
        /// empty string.
        /// </summary>
        private string ConvertToMAC(PhysicalAddress address)
        {
            string _Phyaddres = string.Empty;
            if (address != null)
            {
                byte[] bytes = address.GetAddressBytes();

                for (int i = 0; i < bytes.Length; i++)
                {
                    _Phyaddres += bytes[i].ToString("X2");

                    // Prevents a trailing dash after the last byte.
                    if (i != bytes.Length - 1)
                    {
                        _Phyaddres += "-";
                    }
                }
            }
            else { _Phyaddres = "Not Available"; }

            return _Phyaddres;
        }

        /// <summary>
        /// Returns the path unchanged.
        /// </summary>
        private string LinuxToWindows(string Path)
        {
            return Path;
        }

        /// <summary>
        /// Returns the path unchanged.
        /// </summary>
        private string WindowsToLinux(string Path)
        {
            return Path;
        }

        /// <summary>
        /// Serializes with an XmlSerializer built for the object's runtime type and returns the
        /// text after the first "?&gt;", that is, the XML without its declaration.
        /// </summary>
        private static string ToXml(object objToXml, bool includeNameSpace)
        {
            StreamWriter sw = null;
            XmlSerializer xmlserializer = new XmlSerializer(typeof(GSFile[]));

            try
            {
                xmlserializer = new System.Xml.Serialization.XmlSerializer(objToXml.GetType());
                MemoryStream ms = new MemoryStream();
                sw = new StreamWriter(ms);
                if (!includeNameSpace)
                {
                    xmlserializer.Serialize(sw, objToXml);
                }
                else
                {
                    xmlserializer.Serialize(sw, objToXml);
                }
                sw.Flush();
                // GetBuffer can be larger than the data written, so only ms.Length bytes are
                // decoded. The StreamWriter's default UTF-8 matches this decoding.
                string xml = System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                // Index 1 requires a declaration in the output; without "?>" the split has one
                // element and this throws IndexOutOfRangeException.
                return xml.Split(new string[] { "?>" }, StringSplitOptions.None)[1];
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }
        /// <summary>
        /// Opens the file through ZlpFileInfo so long paths are accepted, and reads it into an
        /// array sized to the file's length.
        /// </summary>
        private byte[] ConvFileToByte(string filename)
        {
            FileStream fs = new ZlpFileInfo(filename).OpenRead();
            byte[] byteArr = new Byte[fs.Length];
            fs.Read(byteArr, 0, Convert.ToInt32(fs.Length));
            fs.Close();
            return byteArr;
        }

        /// <summary>
        /// Returns the segment after the last backslash. "a\b.txt" gives "b.txt", a path with no
        /// backslash is returned whole, and a trailing backslash gives an empty string.
        /// </summary>
        private string GetFileName(string fullPath)
        {
            string[] splitArr = new String[] { "\\" };
            string[] restArr = fullPath.Split(splitArr, StringSplitOptions.None);
            return restArr[restArr.Length - 1];
        }

        private string GetFilePath(string fullPath)
        {
            // Removes the single character at index 1, so "C:\dir" becomes "C\dir". A string
            // shorter than two characters throws ArgumentOutOfRangeException.
            return fullPath.Remove(1, 1);
        }

        /// <summary>
        /// Builds the Password header value: a Base64 HMAC-SHA1 over the user name and time stamp,
        /// keyed by the Base64 SHA-256 of a secret. The server has to derive the same key and text,
        /// so the newline separator and the 32-character cut must not change.
        /// </summary>
        private string SH1(string userName, string password, string timeStamp, bool isForActivate = false)
        {
            // Deployment sign-ins that are not activations use the user name as the secret;
            // everything else uses the password.
            string key = Settings.GetInstance().IsDeployment() && !isForActivate ? userName : password;
            // Only the first 32 characters count, so a 40-character password signs the same as its
            // first 32.
            if (key.Length > 32)
                key = key.Substring(0, 32);

            string k = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key)));
            HMACSHA1 mySHA = new HMACSHA1(Encoding.UTF8.GetBytes(k));
            string PlainText = userName + "\n" + timeStamp;
            byte[] byteData = System.Text.Encoding.UTF8.GetBytes(PlainText);
            return System.Convert.ToBase64String(mySHA.ComputeHash(byteData));
        }

        /// <summary>
        /// Hand-writes the GSFile array XML for the file upload body. Entries it cannot send are
        /// left out, and the hashes of their callback paths are reported through ToBeRemoved. An
        /// exception partway through leaves ToBeRemoved partly filled.
        /// </summary>
        private string ManualSerialization(OnlineHandlerBase.GSFile[] files, out List<ulong> ToBeRemoved)
        {
            // Bit 1 of nFileFlags marks an encrypted file whose compressed size has to be known
            // before sending.
            const ulong encryptedFlag = 0x2;

            StringBuilder xml = new StringBuilder();
            ToBeRemoved = new List<ulong>();

            xml.Append(
            "<ArrayOfGSFile xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema'>");

            for (int i = 0; i < files.Length; i++)
            {
                GSFile gs = files[i];
                // An entry is skipped when its callback file no longer exists (thumbnails
                // excepted) or when its source or destination is empty.
                if ( (!string.IsNullOrEmpty(gs.sCallBackPath) && !ZlpIOHelper.FileExists(gs.sCallBackPath) && !gs.IsThumbnail) || string.IsNullOrEmpty(gs.fileSource) || string.IsNullOrEmpty(gs.fileDestination))
                {
                    // Skipped entries without a callback path are dropped silently, with nothing
                    // added to ToBeRemoved.
                    if ( ! string.IsNullOrEmpty(gs.sCallBackPath))
                        ToBeRemoved.Add(Dalvonia.Platform.ComputeHashEx(gs.sCallBackPath));
                }
                else
                {
                    #region Check file size for EFs
                    // An encrypted file that reports a zero compressed size but a non-zero size
                    // takes its compressed size from the source file's length on disk. A missing
                    // or empty source stops the whole serialization with an exception.
                    if (gs.fileCompressedSize == 0 && gs.fileSize > 0 && (gs.nFileFlags & encryptedFlag) == encryptedFlag)
                    {
                        if (! ZlpIOHelper.FileExists(gs.fileSource))
                            throw new Exception("Invalid file size -- 0 bytes for file: " + gs.fileDestination);

                        gs.fileCompressedSize = new ZlpFileInfo(gs.fileSource).Length;
                        if (gs.fileCompressedSize == 0)
                            throw new Exception("Invalid file size -- 0 bytes for file: " + gs.fileDestination);
                            
                        // Writes gs back into the array, so the caller's array carries the
                        // corrected size whether GSFile is a struct or a class.
                        files[i] = gs;
                    }
                    #endregion

                    xml.Append("<GSFile>");
                    xml.Append("<fileSource>" + sEncodeBase64(gs.fileSource) + "</fileSource>");
                    xml.Append("<fileDestination>" + sEncodeBase64(gs.fileDestination) + "</fileDestination>");
                    xml.Append("<fileHash>" + gs.fileHash + "</fileHash>");
                    xml.Append("<fileSize>" + gs.fileSize + "</fileSize>");
                    xml.Append("<fileCost>" + gs.fileCost + "</fileCost>");
                    xml.Append("<offset>" + gs.offset + "</offset>");
                    // The file body is never embedded; fileData is always an empty element here.
                    xml.Append("<fileData/>");
                    // Lowercased to "true" or "false" for this element, whereas IsThumbnail below
                    // is written with the default "True" or "False".
                    xml.Append("<isSystemFile>" + gs.isSystemFile.ToString().ToLower() + "</isSystemFile>");
                    xml.Append("<errorCode>" + gs.errorCode + "</errorCode>");
                    xml.Append("<fileCompressedSize>" + gs.fileCompressedSize + "</fileCompressedSize>");
                    xml.Append("<fileUnCompressedSize>" + gs.fileUnCompressedSize + "</fileUnCompressedSize>");
                    xml.Append("<ModificationDate>" + gs.lModificationDate + "</ModificationDate>");
                    xml.Append("<CreationDate>" + gs.lCreationDate + "</CreationDate>");

                    #region 16/5/2013 D
                    // When the intelligent/OCR feature is off, the OCR bit is cleared from the
                    // sent flags only; gs.nFileFlags itself keeps it.
                    UInt64 flags = gs.nFileFlags;
                    if (! Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                        flags &= ~ocrFlag;

                    xml.Append("<FileFlags>" + flags + "</FileFlags>");
                    #endregion

                    #region OCR
                    // OCR details are added only when the feature is on and this file's OCR bit is
                    // set, matching the flags just sent.
                    if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR() && (gs.nFileFlags & ocrFlag) == ocrFlag)
                    {
                        xml.Append("<OCRLanguage>" + (int)gs.OCRLanguage + "</OCRLanguage>");
                        xml.Append("<OCRPageCount>" + gs.OCRPageCount + "</OCRPageCount>");
                    }
                    #endregion

                    #region DS
                    xml.Append("<DriveType>" + ((int)gs.DriveType).ToString() + "</DriveType>");
                    #endregion

                    #region IsThumbnail
                    xml.Append("<IsThumbnail>" + gs.IsThumbnail + "</IsThumbnail>");
                    #endregion
                    #region Thumbnail hashes
                    xml.Append("<SmallThumbHash>" + gs.smallThumbHash + "</SmallThumbHash>");
                    xml.Append("<LargeThumbHash>" + gs.largeThumbHash + "</LargeThumbHash>");
                    #endregion

                    xml.Append("<FileAttributes>" + gs.nFilesAttributes + "</FileAttributes>");

                    #region Is File Failed in ES
                    // Check if the file failed previously.
                    ulong hash = FailedElasticDB.CalculateHash(gs.fileDestination, gs.fileHash);
                    bool isFailed = FailedElasticDB.Instance().IsFileFailed(hash);
                    _logger.LogToFile("*ManualSerialization* Is Failed Elastic: " + isFailed.ToString());

                    // Sent as "1" or "0" instead of a boolean word.
                    xml.Append("<FailedES>" + (isFailed ? "1" : "0") + "</FailedES>");
                    #endregion                    

                    xml.Append("</GSFile>");
                }
            }

            // An empty array, or one where every entry is skipped, still yields a valid root
            // element with no children.
            xml.Append("</ArrayOfGSFile>");

            return xml.ToString();
        }
                
        /// <summary>
        /// Hand-writes the folder array XML. Unlike ManualSerialization, it keeps every entry with
        /// no existence checks and returns no removal list.
        /// </summary>
        private string ManualSerializationFolders(OnlineHandlerBase.GSFile[] files)
        {
            StringBuilder xml = new StringBuilder();
            
            xml.Append(
            "<ArrayOfGSFolder xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema'>");

            foreach (GSFile f in files)
            {
                xml.Append("<Folder>");
                xml.Append("<FolderPath>" + sEncodeBase64(f.fileDestination) + "</FolderPath>");
                // The folder hash uses Platform.ComputeHash on the destination, not the
                // ComputeHashEx used for skipped file entries.
                xml.Append("<FolderPathHash>" + Dalvonia.Platform.ComputeHash(f.fileDestination) + "</FolderPathHash>");
                xml.Append("<FolderFlags>" + f.nFileFlags + "</FolderFlags>");

                #region DS
                xml.Append("<DriveType>" + ((int)f.DriveType).ToString() + "</DriveType>");
                #endregion

                #region Is File Failed in ES
                // Folders go through the same failed-indexing lookup as files, keyed by
                // destination and fileHash.
                ulong hash = FailedElasticDB.CalculateHash(f.fileDestination, f.fileHash);
                bool isFailed = FailedElasticDB.Instance().IsFileFailed(hash);
                _logger.LogToFile("*ManualSerializationFolders* Is Failed Elastic: " + isFailed.ToString());

                xml.Append("<FailedES>" + (isFailed ? "1" : "0") + "</FailedES>");
                #endregion
                
                xml.Append("</Folder>");
            }

            xml.Append("</ArrayOfGSFolder>");

            return xml.ToString();
        }
        #endregion
    }
}
