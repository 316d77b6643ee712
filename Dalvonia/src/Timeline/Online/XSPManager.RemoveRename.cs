/*
 * Asks the backup server to delete or rename stored files and reports the outcome through the
 * handler's callbacks. Both methods follow the same path: turn each local path into Windows form
 * (and, for a system backup, from a UNC path into a mapped drive path), build an XML list, POST it
 * with headers carrying a fresh timestamp and a password hash made from that timestamp, then read
 * the errorCode response header and route it. Done goes to the matching completion callback, other
 * codes go to ErrorOccurredInner, and InvalidTimeStamp corrects the clock offset through
 * FixTimeStamp and sends again. Network failures are retried after a five-second pause; both
 * retries stop once tries passes _maxNumberToTry.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using LanreNor;
using OnlineHandlerBase;
using GenieLog;
using System.Threading;
using Timeline.Online;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler
    {
        /// <summary>
        /// Sends one Remove request for every name in fileName and reports the result through
        /// RemoveMultiFilesCompleteInner or ErrorOccurredInner, never by return value or thrown
        /// exception, because every exception ends in one of the catch blocks below. Only fileName
        /// goes into the request body.
        /// </summary>
        public void RemoveFiles(string userName, string password, string serverName, string machineName, string GUID, string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize, int tries)
        {
            _logger.LogToFile("     XspManager Remove", LogActionStatus.Success, LogActionType.Error);
            _logger.LogToFile("     XspManager Remove URI: " + serverName, LogActionStatus.Info, LogActionType.Action	);
            try
            {
                // The same timestamp goes into the timeStamp header and into the SH1 password
                // hash, so the two must come from this one call; every resend calls this method
                // again and so gets a new timestamp and hash.
                string Time4 = GetTimeStamp();
                
                // Stays empty unless the server answers InvalidTimeStamp and sends a
                // TimeDifference header.
                string timeDifferenceInner = string.Empty;
                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format Start ", LogActionStatus.Info, LogActionType.Action);
                // Body shape: <Files><File>C:\a.txt</File><File>D:\b.doc</File></Files>, one File
                // element per name in array order. An empty fileName array still sends an empty
                // Files element.
                XmlDocument doc = new XmlDocument();
                XmlNode node = doc.CreateElement("Files");
                doc.AppendChild(node);

                for (int i = 0; i < fileName.Length; i++)
                {
                    XmlNode fileNode = doc.CreateElement("File");
                    // The mapped drive lookup below receives the path after LinuxToWindows has
                    // converted it, so the two steps must stay in this order.
                    string path = LinuxToWindows(fileName[i]);

                    if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                    {
                        path = Dalvonia.InvisibleConfig.InvisibleMappedDrives.GetInstance().UNCToMappedDrive(path);
                    }
                    fileNode.InnerText = path;
                    node.AppendChild(fileNode);
                }
                _logger.LogToFile("     XspManager Remove Convert Pahts from Linux to Windows Format End ", LogActionStatus.Info, LogActionType.Action);
                // serverName is the full request URI, not a host name. The action is chosen by the
                // Action header, not by the URL.
                HttpWebRequest UploadRequest = (HttpWebRequest)HttpWebRequest.Create(serverName);
                UploadRequest.Accept = "*/*";
                UploadRequest.Timeout = GetRequestTimeout(0);
                UploadRequest.Headers.Add("GUID", GUID);
                UploadRequest.Headers.Add("timeStamp", Time4);
                UploadRequest.Headers.Add("Action", "Remove");
                UploadRequest.Headers.Add("Email", userName);
                // The header holds the SH1 result built from the user name, password and this
                // request's timestamp, not the password itself.
                UploadRequest.Headers.Add("Password", SH1(userName, password, Time4, false));

                // True when CompareTo finds the user name and password strings equal.
                bool ADFSAccountRequest = userName.CompareTo(password) == 0;
                // && binds tighter than || and the conditional operator binds loosest, so this
                // reads as (IsDeployment() || (ADFSAccountRequest && IsADFSAccount)) ? "True" :
                // "False". Example: not a deployment, equal name and password, ADFS account set,
                // gives "True"; the same with the ADFS flag off gives "False".
                UploadRequest.Headers.Add("IsDeploy", Dalvonia.Settings.GetInstance().IsDeployment() || ADFSAccountRequest && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount ? "True" : "False");
               
                UploadRequest.Headers.Add("machineName", sEncodeBase64(machineName));
                UploadRequest.Headers.Add("MachineGUID", GUID);
                UploadRequest.Headers.Add("CheckDeletedStatus", "True");
                UploadRequest.Headers.Add("CheckUnConfirmed", "True");
                // ContentLength must be the UTF-8 byte count, not the string length: a path
                // containing "é" counts as one character but two bytes.
                byte[] documentBytes = Encoding.UTF8.GetBytes(doc.OuterXml.ToString());
                UploadRequest.Method = "POST";
                UploadRequest.ContentLength = documentBytes.Length;
                UploadRequest.ContentType = "text/xml";
                UploadRequest.UserAgent = _userAgent;
                UploadRequest.Headers.Add("Accept-Language", "en-us");
                // ContentLength, ContentType and all headers must be set before GetRequestStream,
                // because HttpWebRequest does not allow them to change once the body stream is
                // open.
                using (Stream requestStream = UploadRequest.GetRequestStream())
                {
                    requestStream.Write(documentBytes, 0, documentBytes.Length);
                }
                _logger.LogToFile("     XspManager Remove Start waitting Response", LogActionStatus.Success, LogActionType.Action);
                // GetResponse throws WebException on timeouts, connection failures and non-success
                // HTTP statuses. Those go to the outer WebException catch, not the one inside.
                using (WebResponse UploadResponse = UploadRequest.GetResponse())
                {
                    _logger.LogToFile("     XspManager Remove End waitting Response", LogActionStatus.Success, LogActionType.Action);
                    WebHeaderCollection header = UploadResponse.Headers;
                    LogHeaders(header);
                    // A missing errorCode header counts as GeneralError. A value that is not a
                    // number makes Convert.ToInt32 throw FormatException, which the final catch
                    // reports as GeneralError.
                    int errorCode = header["errorCode"] != null ? Convert.ToInt32(header["errorCode"]) : (int)DalvoniaErrorCodes.GeneralError;
                    string errorMessage = header["errorMessage"] != null ? header["errorMessage"] : "";
                    string ErrorCodeString = errorCode.ToString();
                    byte[] resBytes = new byte[Convert.ToInt32(header["Content-Length"])];
                    using (System.IO.Stream responseStream = UploadResponse.GetResponseStream())
                    {

                        if (responseStream != null)
                        {
                            using (System.IO.StreamReader sr = new System.IO.StreamReader(responseStream, Encoding.UTF8))
                            {
                                // The body is read to the end before the result code is handled,
                                // but only the headers decide what happens next.
                                String resString = sr.ReadToEnd();
                                try
                                {
                                    // Only the presence of the MachineStatus header is checked.
                                    // Its value is not parsed, and the callback receives
                                    // default(MachineStatusInfo).
                                    if (header["MachineStatus"] != null )
                                     {   
                                         MachineStatusInfoInner(default(MachineStatusInfo));
                                     }
                                     
                                    _logger.LogToFile("     XspManager Remove ErrorCode: " + ErrorCodeString, LogActionStatus.Info, LogActionType.Action);
                                    // The number is cast straight to the enum, so a code with no
                                    // case below still reaches default and is passed on unchanged.
                                    switch (((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(ErrorCodeString)))
                                    {
                                        case DalvoniaErrorCodes.Done:
                                            // Reports the caller's original names, not the
                                            // converted Windows or mapped drive paths.
                                            RemoveMultiFilesCompleteInner(DalvoniaErrorCodes.Done, errorMessage, fileName);
                                            break;
                                        
                                        case DalvoniaErrorCodes.IOError:
                                            _logger.LogToFile("     XspManager Remove IO Error (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner(DalvoniaErrorCodes.IOError, errorMessage);
                                            break;

                                        // The server rejected the timestamp. FixTimeStamp records
                                        // the offset the server reported, using _TempFolder, and
                                        // the resend then builds its timestamp with that
                                        // correction.
                                        case DalvoniaErrorCodes.InvalidTimeStamp:
                                            {
                                                _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                                _logger.LogToFile("     XspManager Remove InvalidTimeStamp (Server Side) TimeDifference: " + UploadResponse.Headers["TimeDifference"], LogActionStatus.Info, LogActionType.Error);
                                                if ( UploadResponse.Headers["TimeDifference"] != null )
                                                {
                                                    timeDifferenceInner = UploadResponse.Headers["TimeDifference"].ToString();
                                                }

                                                FixTimeStamp(timeDifferenceInner, _TempFolder);
                                                // The resend happens inside the open using blocks,
                                                // so this response stays open until the nested call
                                                // returns. The resend counts as a try.
                                                if (tries <= _maxNumberToTry)
                                                    RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, tries + 1);
                                                else
                                                    ErrorOccurredInner(DalvoniaErrorCodes.InvalidTimeStamp, errorMessage);
                                                break;
                                            }

                                        case DalvoniaErrorCodes.Settings:
                                            _logger.LogToFile("     XspManager Remove Settings Error (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner(DalvoniaErrorCodes.Settings, errorMessage);
                                            break;

                                        case DalvoniaErrorCodes.AuthenticationError:
                                            _logger.LogToFile("     XspManager Remove Authentication Error (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner(DalvoniaErrorCodes.AuthenticationError, errorMessage);
                                            break;
                                        case DalvoniaErrorCodes.GeneralError:
                                            _logger.LogToFile("     XspManager Remove Internal Exception (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner(DalvoniaErrorCodes.GeneralError, errorMessage);
                                            break;
                                        default:
                                            _logger.LogToFile("     XspManager Remove (Server Side) : " + ErrorCodeString, LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(ErrorCodeString), errorMessage);
                                            break;
                                    }
                                }
                                catch (WebException ex)
                                {
                                    _logger.LogToFile("     XspManager Remove Web Exception", LogActionStatus.Success, LogActionType.Action);
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Remove WebException Number of Tries: " + tries.ToString(), ex);
                                        // Thread.Sleep blocks the calling thread for the whole
                                        // five seconds.
                                        Thread.Sleep(5000);
                                        RemoveFiles(userName, password, serverName, machineName, GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, 0);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.WebError, errorMessage);
                                    }
                                }
                            }
                        }
                        responseStream.Close();
                    }
                    UploadResponse.Close();
                }
            }
            catch (IOException ex)
            {
                _logger.LogToFile("     XspManager Remove: " + ex.Message, LogActionStatus.Info, LogActionType.Error);
                ErrorOccurredInner(DalvoniaErrorCodes.IOError, ex.Message);
            }
            catch (WebException exc)
            {
                _logger.LogToFile("     XspManager Remove Web Exception", LogActionStatus.Success, LogActionType.Action);
                _logger.LogException("     XspManager Remove WebException ", exc);
                ErrorOccurredInner(DalvoniaErrorCodes.WebError, exc.Message);
            }
            catch (Exception eexc)
            {
                _logger.LogToFile("     XspManager Remove: " + eexc.Message, LogActionStatus.Info, LogActionType.Error);
                ErrorOccurredInner(DalvoniaErrorCodes.GeneralError, eexc.Message);
            }
        }

        /// <summary>
        /// Sends one Rename request for every old-to-new pair in Paths and reports through
        /// RenameMultiFilesCompleteInner or ErrorOccurredInner. Unlike RemoveFiles, it also retries
        /// network failures raised by the request itself.
        /// </summary>
        public void RenameFiles(string userName, string password, string serverName, string machineName, string GUID, Dictionary<String, String> Paths, int tries)
        {
            _logger.LogToFile("     XspManager Rename", LogActionStatus.Success, LogActionType.Error);
            _logger.LogToFile("     XspManager Rename URI: " + serverName, LogActionStatus.Info, LogActionType.Action	);
            try
            {
                // Holds the dictionary keys exactly as given, in enumeration order, for the
                // completion callback; its size equals Paths.Count, so every slot is filled.
                string[] real_paths = new string[Paths.Count];
                int realIndex = 0;

                string Time5 = GetTimeStamp();

                string timeDifferenceInner = string.Empty;
                _logger.LogToFile("     XspManager Rename Convert Pahts from Linux to Windows Format Start ", LogActionStatus.Info, LogActionType.Action);
                XmlDocument doc = new XmlDocument();
                XmlNode node = doc.CreateElement("Files");
                doc.AppendChild(node);

                // Each pair becomes <File Path="C:\old.txt" NewPath="C:\new.txt"/>, with both
                // sides converted and mapped in the same way as in RemoveFiles.
                foreach (KeyValuePair<string, string> kva in Paths)
                {
                    XmlNode fileNode = doc.CreateElement("File");
                    XmlAttribute att = doc.CreateAttribute("Path");
                    string path = LinuxToWindows(kva.Key);
                    if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                    {
                        path = Dalvonia.InvisibleConfig.InvisibleMappedDrives.GetInstance().UNCToMappedDrive(path);
                    }
                    att.Value = path;
                    fileNode.Attributes.Append(att);

                    XmlAttribute att2 = doc.CreateAttribute("NewPath");
                    string newPath = LinuxToWindows(kva.Value);
                    if (Dalvonia.Settings.GetInstance().IsSystemBackup())
                    {
                        newPath = Dalvonia.InvisibleConfig.InvisibleMappedDrives.GetInstance().UNCToMappedDrive(newPath);
                    }
                    att2.Value = newPath;
                    fileNode.Attributes.Append(att2);

                    node.AppendChild(fileNode);

                    // Stores the unconverted key, so the callback receives the caller's own paths.
                    real_paths[realIndex] = kva.Key;
                    realIndex++;
                }
                _logger.LogToFile("     XspManager Rename Convert Paths from Linux to Windows Format End ", LogActionStatus.Info, LogActionType.Action);
                HttpWebRequest UploadRequest = (HttpWebRequest)HttpWebRequest.Create(serverName);
                UploadRequest.Accept = "*/*";
                UploadRequest.Timeout = GetRequestTimeout(0);
                // Unlike Remove, this request sends BuildNumber and no GUID header; the machine
                // GUID is sent only as MachineGUID.
                UploadRequest.Headers.Add("BuildNumber", _BuildNumber.ToString());
                UploadRequest.Headers.Add("timeStamp", Time5);
                UploadRequest.Headers.Add("Email", userName);
                UploadRequest.Headers.Add("Password", SH1(userName, password, Time5, false));

                bool ADFSAccountRequest = userName.CompareTo(password) == 0;
                UploadRequest.Headers.Add("IsDeploy", Dalvonia.Settings.GetInstance().IsDeployment() || ADFSAccountRequest && Dalvonia.Settings.GetInstance()._OnlineSettings.IsADFSAccount ? "True" : "False");

                UploadRequest.Headers.Add("machineName", sEncodeBase64(machineName));
                UploadRequest.Headers.Add("MachineGUID", GUID);
                UploadRequest.Headers.Add("CheckDeletedStatus", "True");
                UploadRequest.Headers.Add("CheckUnConfirmed", "True");
                UploadRequest.Headers.Add("Action", "Rename");
                // documentBytes is a byte array.
                byte[] documentBytes = Encoding.UTF8.GetBytes(doc.OuterXml.ToString());
                //Method
                UploadRequest.Method = "POST";
                UploadRequest.ContentLength = documentBytes.Length;
                UploadRequest.ContentType = "text/xml";
                UploadRequest.UserAgent = _userAgent;
                UploadRequest.Headers.Add("Accept-Language", "en-us");
                using (Stream requestStream = UploadRequest.GetRequestStream())
                {
                    requestStream.Write(documentBytes, 0, documentBytes.Length);
                }
                 _logger.LogToFile("     XspManager Rename Start waitting Response", LogActionStatus.Success, LogActionType.Action);
                using (HttpWebResponse UploadResponse = (HttpWebResponse)UploadRequest.GetResponse())
                {
                    _logger.LogToFile("     XspManager Rename End waitting Response", LogActionStatus.Success, LogActionType.Action);
                    WebHeaderCollection header = UploadResponse.Headers;
                    LogHeaders(header);
                    int errorCode = header["errorCode"] != null ? Convert.ToInt32(header["errorCode"]) : (int)DalvoniaErrorCodes.GeneralError;
                    string errorMessage = header["errorMessage"] != null ? header["errorMessage"] : "";
                    string ErrorCodeString = errorCode.ToString();
                    byte[] resBytes = new byte[Convert.ToInt32(header["Content-Length"])];
                    using (System.IO.Stream responseStream = UploadResponse.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (System.IO.StreamReader sr = new System.IO.StreamReader(responseStream, Encoding.UTF8))
                            {
                                String resString = sr.ReadToEnd();
                                try
                                {
                                    if (header["MachineStatus"] != null )
                                     {   
                                         MachineStatusInfoInner(default(MachineStatusInfo));
                                     }
                                    _logger.LogToFile("     XspManager Rename ErrorCode: " + ErrorCodeString, LogActionStatus.Info, LogActionType.Action);
                                    switch (((LanreNor.DalvoniaErrorCodes)Convert.ToInt32(ErrorCodeString)))
                                    {
                                        case DalvoniaErrorCodes.Done:
                                            // real_paths lists only the old paths, in the order
                                            // they were written to the XML body.
                                            RenameMultiFilesCompleteInner(DalvoniaErrorCodes.Done, errorMessage, real_paths);
                                            break;
                                        
                                        case DalvoniaErrorCodes.IOError:
                                            _logger.LogToFile("     XspManager Rename IO Error (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner(DalvoniaErrorCodes.IOError, errorMessage);
                                            break;

                                        case DalvoniaErrorCodes.InvalidTimeStamp:
                                            {
                                                _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                                _logger.LogToFile("     XspManager Rename InvalidTimeStamp (Server Side) TimeDifference: " + UploadResponse.Headers["TimeDifference"], LogActionStatus.Info, LogActionType.Error);
                                                if ( UploadResponse.Headers["TimeDifference"] != null )
                                                {
                                                    timeDifferenceInner = UploadResponse.Headers["TimeDifference"].ToString();
                                                }

                                                FixTimeStamp(timeDifferenceInner, _TempFolder);
                                                // Sends again, as one more try, once the clock
                                                // offset has been corrected.
                                                if (tries <= _maxNumberToTry)
                                                    RenameFiles(userName, password, serverName, machineName, GUID, Paths, tries + 1);
                                                else
                                                    ErrorOccurredInner(DalvoniaErrorCodes.InvalidTimeStamp, errorMessage);
                                                break;
                                            }

                                        case DalvoniaErrorCodes.Settings:
                                            _logger.LogToFile("     XspManager Rename Settings Error (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner(DalvoniaErrorCodes.Settings, errorMessage);
                                            break;

                                        case DalvoniaErrorCodes.AuthenticationError:
                                            _logger.LogToFile("     XspManager Rename Authentication Error (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner(DalvoniaErrorCodes.AuthenticationError, errorMessage);
                                            break;
                                        case DalvoniaErrorCodes.GeneralError:
                                            _logger.LogToFile("     XspManager Rename Internal Exception (Server Side)", LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner(DalvoniaErrorCodes.GeneralError, errorMessage);
                                            break;
                                        default:
                                            _logger.LogToFile("     XspManager Rename (Server Side) : " + ErrorCodeString, LogActionStatus.Info, LogActionType.Error);
                                            ErrorOccurredInner((DalvoniaErrorCodes)Convert.ToInt32(ErrorCodeString), errorMessage);
                                            break;
                                    }
                                }
                                catch (WebException ex)
                                {
                                    _logger.LogToFile("     XspManager Rename Web Exception", LogActionStatus.Success, LogActionType.Action);
                                    if (tries <= _maxNumberToTry)
                                    {
                                        _logger.LogException("     XspManager Rename WebException Number of Tries: " + tries.ToString(), ex);
                                        Thread.Sleep(5000);
                                        // ++tries raises the count before the call. With tries 0
                                        // and _maxNumberToTry 3, resends go out with 1, 2, 3 and
                                        // 4, and the call that fails with 4 reports WebError,
                                        // which gives four retries after the first attempt.
                                        RenameFiles(userName, password, serverName, machineName, GUID, Paths, ++tries);
                                    }
                                    else
                                    {
                                        ErrorOccurredInner(DalvoniaErrorCodes.WebError, errorMessage);
                                    }
                                }
                            }
                            responseStream.Close();
                        }
                    }
                    UploadResponse.Close();
                }
            }
            catch (IOException ex)
            {
                _logger.LogToFile("     XspManager Rename: " + ex.Message, LogActionStatus.Info, LogActionType.Error);
                ErrorOccurredInner(DalvoniaErrorCodes.IOError, ex.Message);
            }
            catch (WebException exc)
            {
                 _logger.LogToFile("     XspManager Rename Web Exception: " + exc.Status,LogActionStatus.Success, LogActionType.Action);
                 if (tries <= _maxNumberToTry)
                 {
                     _logger.LogException("     XspManager Rename WebException Number of Tries: " + tries.ToString(), exc);
                     Thread.Sleep(5000);
                     RenameFiles(userName, password, serverName, machineName, GUID, Paths, ++tries);
                 }
                 else
                 {
                     ErrorOccurredInner(DalvoniaErrorCodes.WebError, exc.Message);
                 } 
            }
            catch (Exception eexc)
            {
                _logger.LogToFile("     XspManager Rename: " + eexc.Message, LogActionStatus.Info, LogActionType.Error);
                ErrorOccurredInner(DalvoniaErrorCodes.GeneralError, eexc.Message);
            }
        }

    }
}
