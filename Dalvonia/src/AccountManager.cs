/*
 * Handles this client's account-level calls to the server. Each public request method loads the
 * machine credentials from disk, or checks for an online setup, and pushes them into the shared
 * Settings singleton with LoadOnlineSettings. It then creates a fresh online handler, hooks its
 * complete and error events to private callbacks, and sends the request. Most callbacks parse the
 * XML reply and report through _actionComplete with a string dictionary, or through _actionError
 * on failure; the user-flags callbacks can also raise _syncCompleted once when NeedVerification is
 * set. IsAlive and the repeating mode of GetUserFlags block in loops until _abortFlags is
 * signalled, so they need their own thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Xml;
using ZetaLongPaths;

using Dalvonia;
using Dalvonia.OnlineHandler;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using LanreNor;

namespace Dalvonia
{
    public class AccountManager
    {
        #region Flags
        /// <summary>
        /// Bit flags: each member is a distinct power of two, so values combine with bitwise OR and
        /// are tested with AND; for example EnableExternalDrive | VideoStreaming is 0x01 | 0x04 =
        /// 0x05.
        /// </summary>
        public enum AccountFlags
        {
            EnableExternalDrive = 0x01,
            Imported = 0x02,
            VideoStreaming = 0x04,
            HideUpgrade = 0x08,
            IsLicense = 0x10,
            IsPromotionalEmailsEnabled = 0x20,
            EnableS3Glacier = 0x40,
            EnableDeepArchive = 0x80,
            EnableDalvoniaMaintenance = 0x100,
            EnableThrottling = 0x200,
            HasS3GlacierVault = 0x400,
            IsPolarSiteAccount = 0x800,
            Dalvonia_ULIMITED_USERS = 0x1000,
        }
        #endregion

        #region Events
        /// <summary>
        /// Process-wide settings instance shared with the rest of the client; it supplies every
        /// file path used here and receives the credentials through LoadOnlineSettings before each
        /// request.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();

        #endregion

        #region Online Handlers
        /// <summary>
        /// Each handler field holds the most recent request object of its kind; every call to the
        /// matching public method replaces it with a new instance and new event subscriptions.
        /// </summary>
        private OnlineHandlerBase AccountManagerObj;
        private OnlineHandlerBase SendEncryptionPasswordObj;
        private GetUserFlags getUserFlagsObj;
        private OnlineHandlerBase getDeletedFiles;
        private OnlineHandlerBase GetPolicyObj;
        #endregion
        /// <summary>
        /// To Abort this thread Suspended flags
        /// </summary>
        public ManualResetEvent _abortFlags = new ManualResetEvent(false);
        /// <summary>
        /// True while the last GetUserFlags call ran in once-only mode; the complete callback
        /// copies it into the "IsOnce" result entry.
        /// </summary>
        private bool _IsOnce;
        /// <summary>
        /// Set from isByUserRequest; whichever user-flags callback runs next clears it and raises
        /// _syncCompleted, so each user request produces at most one sync notification.
        /// </summary>
        public bool NeedVerification;
        /// <summary>
        /// Written by the IsAlive callbacks and read by the IsAlive loop right after each send, to
        /// decide whether to record a success time.
        /// </summary>
        private bool _isLastIsAliveSuccess = false;
        /// <summary>
        /// Set by the GetUserFlags polling loop and consumed by its complete callback, which ORs
        /// bit 2 into the returned flags and clears it; both sides touch it only under
        /// forceAccountInfoLock.
        /// </summary>
        private bool forceUpdateAccountInfo = false;
        private readonly object forceAccountInfoLock = new object();

        #region events
        public delegate void SyncCompletedDelegate(DalvoniaErrorCodes e);

        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        public event SyncCompletedDelegate _syncCompleted;

        /// <summary>
        /// Both counters start at -1 (set in the constructor) and are copied onto each user-flags
        /// request as they are, so the server receives -1 until a caller assigns real counts.
        /// </summary>
        public long TotalBackedUpFiles { get; set; }
        public long TotalPendingFiles { get; set; }
        #endregion

        public AccountManager()
        {
            TotalBackedUpFiles = -1;
            TotalPendingFiles = -1;
        }

        /// <summary>
        /// Signalling the event ends the IsAlive loop and the repeating GetUserFlags loop at their
        /// next check, which happens at least once a second while they wait.
        /// </summary>
        public void AbortFlags()
        {
            if (_abortFlags != null)
            {
                _abortFlags.Set();
            }
        }

        /// <summary>
        /// Clearing the flag keeps the IsAlive loop from recording a success time, so it retries
        /// after its five-minute wait instead of its six-hour one.
        /// </summary>
        private void OnIsAliveError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            this._isLastIsAliveSuccess = false;
        }


        /// <summary>
        /// A reply with no ErrorCode node counts as success; a non-zero code goes to the error
        /// path, and any parse exception is logged and treated as UnExpectedError.
        /// </summary>
        private void OnIsAliveComplete(string sMetaActionResult)
        {
            try
            {
                XmlDocument oXmlResponse = new XmlDocument();
                oXmlResponse.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes enumErrorCode = DalvoniaErrorCodes.NoError;

                XmlNode _node = oXmlResponse.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (_node != null)
                {
                    enumErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(_node.InnerText);
                    if (enumErrorCode != DalvoniaErrorCodes.NoError)
                    {
                        OnIsAliveError(enumErrorCode, sMetaActionResult);
                        return;
                    }
                }



                this._isLastIsAliveSuccess = true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing status report response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", e);
                OnIsAliveError(DalvoniaErrorCodes.UnExpectedError, sMetaActionResult);
            }
        }



        public void IsAlive()
        {
            // An empty name gives the invariant culture, so any number and date formatting on this
            // thread does not depend on the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            IsMachineAlive isMachineAlive = new IsMachineAlive();
            isMachineAlive.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnIsAliveComplete);
            isMachineAlive.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnIsAliveError);
            MachineInfo machineInfo = new MachineInfo();

            // Credentials come from either the machine info file or the temporary credentials
            // file; with neither present, the request proceeds only if the online setup is already
            // loaded.
            if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.MachineInfoPath) || ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                machineInfo.bloadMachineInfoFromDisk();
            }
            else
            {
                if (!machineInfo.bIsOnlineSetupLoaded)
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserFlags");
                    OnIsAliveError(DalvoniaErrorCodes.InvalidFunctionParameter, "");
                    return;
                }


            }
            // The event is recreated only when null, so a signal already set before this call
            // makes the loop exit at its first wait.
            if (_abortFlags == null)
            {
                _abortFlags = new ManualResetEvent(false);
            }
            _settingsObj.LoadOnlineSettings
             (machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord,"");

            // DateTime.MinValue marks "no success yet", so the first pass skips the six-hour wait
            // and sends at once.
            DateTime _lastSuccessTime = DateTime.MinValue;

            // Schedule: after each send the loop waits 300 seconds. If that send succeeded, later
            // passes keep waiting one second at a time until six hours have passed since the
            // success. So a success at t=0 gives the next send at about t=6h, while a failure at
            // t=0 retries at about t=5min.
            while (true)
            {
                try
                {
                    if ((DateTime.Now - _lastSuccessTime).TotalHours < 6 && _lastSuccessTime != DateTime.MinValue)
                    {
                        if (_abortFlags.WaitOne(1000))
                        {
                            break;
                        }
                        continue;
                    }

                    CoreStaticMembers.ologger.LogToFile("Send IsALive Request to Server", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
                    // Machine info is reloaded on every pass so changes written to disk since the
                    // last send are picked up.
                    machineInfo.bloadMachineInfoFromDisk();
                    isMachineAlive.vSendOnlineHandlerRequest(machineInfo);

                    if (_isLastIsAliveSuccess)
                    {
                        _lastSuccessTime = DateTime.Now;
                    }
                    if (_abortFlags.WaitOne(0))
                    {
                        break;
                    }

                    DateTime _lastRuntime = DateTime.Now;
                    // Waits in one-second slices so an abort is noticed within about a second;
                    // returning here ends the method just as the outer break does.
                    while ((DateTime.Now - _lastRuntime).TotalSeconds < 300)
                    {
                        if (_abortFlags.WaitOne(1000))
                        {
                            return;
                        }
                    }
                }
                catch (Exception exc)
                {
                    CoreStaticMembers.ologger.LogException("Failed sending is alive request", exc);
                }
            }
        }

        /// <summary>
        /// IsOnce must be a boxed bool: the unboxing cast throws NullReferenceException for null
        /// and InvalidCastException for any other type. With false it polls until aborted; with
        /// true it sends one request and returns. oBackupManager may be null, in which case the
        /// failed-file fetch is skipped.
        /// </summary>
        public void GetUserFlags(object IsOnce, bool isByUserRequest, DalvoniaBackupManager oBackupManager)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            CoreStaticMembers.ologger.LogToFile("ENTER GetUserFlags", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
            // A new handler is created on each call, so its callbacks are bound afresh and replies
            // are handled by the two private methods below.
            getUserFlagsObj = new GetUserFlags();
            getUserFlagsObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(getUserFlagsObj_OnlineHandlerActionCompleteEvent);
            getUserFlagsObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(getUserFlagsObj_OnlineHandlerErrorEvent);

            MachineInfo machineInfo = new MachineInfo();

            if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.MachineInfoPath) || ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                machineInfo.bloadMachineInfoFromDisk();
            }
            else
            {
                if (!machineInfo.bIsOnlineSetupLoaded)
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserFlags");
                    getUserFlagsObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.InvalidFunctionParameter, "");
                    return;
                }

            }
            _settingsObj.LoadOnlineSettings
              (machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord,"");

            NeedVerification = isByUserRequest;

            if ((bool)IsOnce == false)
            {
                // A fresh event is installed before polling starts, so only AbortFlags calls made
                // after this point stop this loop.
                _abortFlags = new ManualResetEvent(false);
                do
                {
                    _IsOnce = false;
                    CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
                    machineInfo.bloadMachineInfoFromDisk();


                    //default is 15 minutes repeating request
                    int _runTime = 900;

                    // If any of the five NonComp configuration lists is empty, or the settings ask
                    // for user info, the next reply is forced to carry bit 2 in its flags (see the
                    // complete callback).
                    var _isEmptyNonComp = string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompVideo)   ||
                                          string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompArchives) ||
                                          string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompAudio)    ||
                                          string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompDocuments)||
                                          string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompImages);

                    if (Settings.GetInstance()._OnlineSettings.IsNeedUserInfo || _isEmptyNonComp)
                    {
                        // The lock pairs with the one in the complete callback, which reads and
                        // resets this flag.
                        lock (forceAccountInfoLock)
                        {
                            forceUpdateAccountInfo = true;
                        }
                    }

                    getUserFlagsObj.TotalFilesBackedUp = TotalBackedUpFiles;
                    getUserFlagsObj.TotalPendingFiles = TotalPendingFiles;
                    getUserFlagsObj.vSendOnlineHandlerRequest(machineInfo);

                    string filePath = Path.Combine(_settingsObj._DalvoniaPaths.JobFolder, "PendingFilesIgnoredFromClient.xml");

                    // In Intelli mode, a leftover ignored-files list from the client is uploaded
                    // on a background thread; the file is deleted only after a successful upload,
                    // so it is retried on the next cycle.
                    if (Settings.GetInstance().IsIntelli() && ZlpIOHelper.FileExists(filePath))
                    {
                        SendFailedBackedUpFilesIgnoredFromClient();
                    }

                    if (Settings.GetInstance().IsIntelli() && oBackupManager != null)
                    {
                        oBackupManager.GetFailedBackedUpFiles();
                    }

                    // 900 one-second sleeps make the gap between requests about 15 minutes plus
                    // the request time; breaking out on abort lets the do-while condition end the
                    // loop.
                    for (int i = 0; i < _runTime; i++)
                    {
                        if (_abortFlags.WaitOne(0))
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                } while (!_abortFlags.WaitOne(0));

            }
            else
            {
                // Once-only mode sends a single request without touching _abortFlags or
                // forceUpdateAccountInfo, and the caller returns as soon as the send call does.
                _IsOnce = true;
                CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server ONCE", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
                machineInfo.bloadMachineInfoFromDisk();

                getUserFlagsObj.TotalFilesBackedUp = TotalBackedUpFiles;
                getUserFlagsObj.TotalPendingFiles = TotalPendingFiles;
                getUserFlagsObj.vSendOnlineHandlerRequest(machineInfo);
            }
        }

        /// <summary>
        /// Runs on a new thread and returns at once. It reads Data/Item elements (attributes path,
        /// Reason, Status) from the job folder file and sends them as an update. It makes up to
        /// five attempts 500 ms apart and deletes the file only after the server reports success.
        /// </summary>
        public void SendFailedBackedUpFilesIgnoredFromClient()
        {
            new Thread(() =>
            {
                bool _success = false;
                int _retryCounter = 0;
                string filePath = Path.Combine(_settingsObj._DalvoniaPaths.JobFolder, "PendingFilesIgnoredFromClient.xml");
                InsertFailedBackedUpFiles failedBackedupFiles = new InsertFailedBackedUpFiles();
                List<InsertFailedBackedUpFiles.FailedFileInfo> lstFailedFiles = new List<InsertFailedBackedUpFiles.FailedFileInfo>();

                XmlDocument xDoc = new XmlDocument();
                try
                {
                    xDoc.Load(filePath);
                    foreach (XmlNode node in xDoc.SelectNodes("Data/Item"))
                    {
                        // Items with an empty path are skipped; a missing attribute makes the
                        // indexer return null, and the resulting exception abandons the whole read
                        // through the catch below.
                        string _filePath = node.Attributes["path"].Value.ToString();
                        if (!string.IsNullOrEmpty(_filePath))
                        {
                            // Reason and Status are stored as integers and cast straight to their
                            // enums.
                            int _reason = Convert.ToInt32(node.Attributes["Reason"].Value.ToString());
                            int _status = Convert.ToInt32(node.Attributes["Status"].Value.ToString());

                            InsertFailedBackedUpFiles.FailedFileInfo failedFileInfo = new InsertFailedBackedUpFiles.FailedFileInfo() { FilePath = _filePath, Reason = (PendingReason)_reason, Status = (FailedBackedUpFilesStatus)_status };
                            lstFailedFiles.Add(failedFileInfo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed reading PendingFilesIgnoredFromClient file", ex);
                    return;
                }

                // With nothing to send the thread ends and the file is left in place.
                if (lstFailedFiles.Count == 0)
                    return;

                // Trace: if all five attempts fail, _retryCounter reaches 5, the loop stops and
                // the file stays for the next GetUserFlags cycle.
                do
                {
                    try
                    {
                        failedBackedupFiles.IsUpdate = true;
                        failedBackedupFiles.SetFiles(lstFailedFiles);
                        MachineInfo machineInfo = new MachineInfo();
                        machineInfo.bloadMachineInfoFromDisk();
                        failedBackedupFiles.vSendOnlineHandlerRequest(machineInfo);

                        // A false Success flag is turned into an exception so it shares the
                        // logging, counting and delay of the retry path.
                        if (!failedBackedupFiles.Success)
                        {
                            throw new Exception("return response error when UpdateFailedBackedUpFiles.");
                        }

                        lstFailedFiles.Clear();
                        _success = true;

                        ZlpIOHelper.DeleteFile(filePath);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while trying to SendFailedBackedUpFilesIgnoredFromClient ... Ex.Message " + ex.Message, GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.Error);
                        _success = false;
                        _retryCounter++;
                        CoreStaticMembers.ologger.LogToFile("SendFailedBackedUpFilesIgnoredFromClient Retries: " + _retryCounter);

                        Thread.Sleep(500);
                    }
                }
                while (!_success && _retryCounter < 5);
            }).Start();
        }

        /// <summary>
        /// Raises _syncCompleted once for a user-initiated request, then reports the error code
        /// through _actionComplete with no result dictionary. BeginInvoke is used here, so
        /// listeners run asynchronously, unlike the success path.
        /// </summary>
        private void getUserFlagsObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (NeedVerification)
            {
                NeedVerification = false;
                if (this._syncCompleted != null)
                {
                    this._syncCompleted(enumErrorCode);
                }
            }

            _actionComplete.BeginInvoke(enumErrorCode, null, null, null);
        }

        /// <summary>
        /// LoadXml sits outside the try, so malformed XML throws out of this handler. If
        /// OnlineApi/Response is absent, nothing goes to _actionComplete and only _syncCompleted
        /// (with NoError) may fire. ErrorCode and Message/Flags are required: if either is missing,
        /// the resulting exception is reported as UnExpectedError through _actionError.
        /// </summary>
        void getUserFlagsObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument oXmlResponse = new XmlDocument();
            oXmlResponse.LoadXml(sXMLResponse);
            CoreStaticMembers.ologger.LogToFile("Flags Response:"+sXMLResponse);
            DalvoniaErrorCodes enumErrorCode = DalvoniaErrorCodes.NoError;
            if (oXmlResponse.SelectSingleNode("OnlineApi/Response") != null)
            {
                try
                {
                    string buildNumber = String.Empty;
                    string URL = String.Empty;
                    string cap = String.Empty;
                    string coldCap = String.Empty;

                    enumErrorCode = (DalvoniaErrorCodes)int.Parse(oXmlResponse.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml);
                    var receivedFlags = oXmlResponse.SelectSingleNode("OnlineApi/Response/Message/Flags").InnerText;
                    bool isPasscodeRemoved = false;
                    try
                    {
                        // Each optional field has its own try, so a missing node leaves the
                        // default (false or an empty string) without failing the whole reply;
                        // bool.Parse accepts only "true"/"false" in any letter case.
                        isPasscodeRemoved = bool.Parse(oXmlResponse.SelectSingleNode("OnlineApi/Response/Message/IsPasscodeRemoved").InnerText);
                    }
                    catch { }

                    try
                    {
                        buildNumber = oXmlResponse.SelectSingleNode("OnlineApi/Response/Message/root/BuildNo").InnerText;
                    }
                    catch
                    {
                    }

                    try
                    {
                        URL = oXmlResponse.SelectSingleNode("OnlineApi/Response/Message/root/URL").InnerText;
                    }
                    catch
                    {
                    }

                    try
                    {
                        cap = oXmlResponse.SelectSingleNode("OnlineApi/Response/Message/root/IsCapacityAlmostFull").InnerText;
                    }
                    catch { }

                    try
                    {
                        coldCap = oXmlResponse.SelectSingleNode("OnlineApi/Response/Message/root/IsColdCapacityAlmostFull").InnerText;
                    }
                    catch { }

                    // When forced, bit 2 is set in the numeric flags: "5" becomes "7", while "6"
                    // stays "6". Both force markers are then cleared. If Int32.Parse throws,
                    // control jumps to the catch with the flag still set, so the next cycle tries
                    // again.
                    lock (forceAccountInfoLock)
                    {
                        if (forceUpdateAccountInfo)
                        {
                            var _flagInt = Int32.Parse(receivedFlags);
                            _flagInt |= 2;
                            receivedFlags = _flagInt.ToString();

                            Settings.GetInstance()._OnlineSettings.IsNeedUserInfo = false;
                            forceUpdateAccountInfo = false;
                        }
                    }


                    // Listeners read these exact keys; values are strings, and the optional ones
                    // are empty when the reply omitted them.
                    var results = new Dictionary<string, string>();
                    results.Add("Flags", receivedFlags);
                    results.Add("IsPasscodeRemoved", isPasscodeRemoved.ToString());
                    results.Add("BuildNumber", buildNumber);
                    results.Add("URL", URL);
                    results.Add("IsOnce", _IsOnce.ToString());
                    results.Add("IsCapacityAlmostFull", cap);
                    results.Add("IsColdCapacityAlmostFull", coldCap);
                    CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server Flags:" + receivedFlags.ToString(), GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);

                   
                    // Invoked synchronously, so listener exceptions land in the catch below and
                    // are reported as UnExpectedError.
                    _actionComplete.Invoke(enumErrorCode, results);
                }
                catch (Exception ex)
                {
                    enumErrorCode = DalvoniaErrorCodes.UnExpectedError;
                    CoreStaticMembers.ologger.LogException("Failed handling user flags response", ex);
                    if (_actionError != null)
                    {
                        _actionError(enumErrorCode, null);
                    }
                }

            }

            // Runs for every reply, including one without a Response node, reporting whichever
            // code was reached.
            if (NeedVerification)
            {
                NeedVerification = false;
                if (this._syncCompleted != null)
                {
                    this._syncCompleted(enumErrorCode);
                }
            }
        }

        /// <summary>
        /// Reads the encrypted machine info file if present, otherwise the temporary credentials
        /// file, decrypting with _MK. It throws if the content is empty, and returns true only when
        /// MachineInfo/IsHasPolicy is exactly "1"; a missing node throws NullReferenceException.
        /// </summary>
        public bool IshasPolicy()
        {
            XmlDocument oDoc = new XmlDocument();
            if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                string _machineInfo = string.Empty;
                // Settings._machineInfoLock serialises this read with other code in the client
                // that takes the same lock.
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(this._settingsObj._DalvoniaPaths.MachineInfoPath, _settingsObj._MK, ref _machineInfo);
                }
                if (string.IsNullOrEmpty(_machineInfo))
                {
                    throw new Exception("Failed to load temp credential file");
                }

                oDoc.LoadXml(_machineInfo);
            }
            else
            {
                string _machineInfo = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(this._settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref _machineInfo);
                }
                if (string.IsNullOrEmpty(_machineInfo))
                {
                    throw new Exception("Failed to load temp credential file");
                }

                oDoc.LoadXml(_machineInfo);
            }

            return oDoc.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText == "1";
        }

        /// <summary>
        /// Unlike the other request methods, this one checks no file existence or setup state
        /// before loading and sending.
        /// </summary>
        public void GetPolicy()
        {
            GetPolicyObj = new GetPolicy();
            GetPolicyObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(GetPolicyObj_OnlineHandlerActionCompleteEvent);
            GetPolicyObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(GetPolicyObj_OnlineHandlerErrorEvent);
            GetPolicyObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(GetPolicyObj_OnlineHandlerActionProgressEvent);
            MachineInfo machineInfo = new MachineInfo();
            machineInfo.bloadMachineInfoFromDisk();
            _settingsObj.LoadOnlineSettings
           (machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, "");
            GetPolicyObj.vSendOnlineHandlerRequest(machineInfo);
        }



        void GetPolicyObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {

        }

        void GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// Only a NoError reply is reported, with the Policy element's outer XML under "PolicyXML".
        /// Any other code raises no event at all, while a parse exception becomes UnExpectedError
        /// through the error handler.
        /// </summary>
        void GetPolicyObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument oXmlResponse = new XmlDocument();
                oXmlResponse.LoadXml(sXMLResponse);

                int errorCode = Convert.ToInt32(oXmlResponse.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);

                if (errorCode == (int)DalvoniaErrorCodes.NoError)
                {
                    string retVal = oXmlResponse.SelectSingleNode("OnlineApi/Response/Message/Policy").OuterXml;

                    if (errorCode == (int)DalvoniaErrorCodes.NoError)
                    {
                        Dictionary<string, string> results = new Dictionary<string, string>();
                        results.Add("PolicyXML", retVal);
                        this._actionComplete((DalvoniaErrorCodes)errorCode, results);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed handling policy response", ex);
                GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.UnExpectedError, sXMLResponse);
            }
        }

        public void GetUserMachinesInfo(object param = null)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetUserInfo", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
            AccountManagerObj = new GetUserMachinesInfo();
            AccountManagerObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(AccountManagerObj_OnlineHandlerActionCompleteEvent);
            AccountManagerObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(AccountManagerObj_OnlineHandlerErrorEvent);
            AccountManagerObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(AccountManagerObj_OnlineHandlerActionProgressEvent);

            MachineInfo machineInfo = new MachineInfo();

            // Same credential rule as IsAlive: either the temporary credentials file or the
            // machine info file will do, otherwise the online setup must already be loaded.
            if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.TempCredentialsPath) || ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                machineInfo.bloadMachineInfoFromDisk();
            }
            else
            {
                if (!machineInfo.bIsOnlineSetupLoaded)
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserMachinesInfo");
                    AccountManagerObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.InvalidFunctionParameter, "");
                    return;
                }

            }
            CoreStaticMembers.ologger.LogToFile("Load Online Settings", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
            _settingsObj.LoadOnlineSettings
              (machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord,"");
            CoreStaticMembers.ologger.LogToFile("Send Get User Machine Info Request to Server", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
            AccountManagerObj.vSendOnlineHandlerRequest(machineInfo);
        }

        void AccountManagerObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        void AccountManagerObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// The raw reply is passed on unparsed under "UserInfo" with NoError; listeners must check
        /// the ErrorCode inside it themselves.
        /// </summary>
        void AccountManagerObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {

            Dictionary<string, string> results = new Dictionary<string, string>();
            results.Add("UserInfo", sXMLResponse);
            _actionComplete(DalvoniaErrorCodes.NoError, results);
        }

        #region Get Deleted Files
        public void GetDeletedFiles(object param = null)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetDeletedFiles", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
            getDeletedFiles = new GetDeletedFiles();
            getDeletedFiles.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(getDeletedFiles_OnlineHandlerActionCompleteEvent);
            getDeletedFiles.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(getDeletedFiles_OnlineHandlerErrorEvent);
            getDeletedFiles.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(getDeletedFiles_OnlineHandlerActionProgressEvent);

            MachineInfo machineInfo = new MachineInfo();
            // Only the machine info file is checked here; the temporary credentials file alone
            // does not count.
            if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                machineInfo.bloadMachineInfoFromDisk();
            }
            else
            {
                if (!machineInfo.bIsOnlineSetupLoaded)
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetDeletedFiles");
                    getDeletedFiles_OnlineHandlerErrorEvent(DalvoniaErrorCodes.InvalidFunctionParameter, "");
                    return;
                }

            }
            CoreStaticMembers.ologger.LogToFile("Load Online Settings", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
            _settingsObj.LoadOnlineSettings
              (machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord,"");
            CoreStaticMembers.ologger.LogToFile("Get Deleted Files Request to Server", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
            getDeletedFiles.vSendOnlineHandlerRequest(machineInfo);
        }

        void getDeletedFiles_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        void getDeletedFiles_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// An event is raised only when the reply has a non-empty ErrorCode; otherwise the reply is
        /// dropped silently. The Files element's outer XML goes under "DeletedFiles" when present,
        /// so listeners may get an empty dictionary, and a non-numeric code makes int.Parse throw
        /// out of the handler.
        /// </summary>
        void getDeletedFiles_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument oXmlResponse = new XmlDocument();
            oXmlResponse.LoadXml(sXMLResponse);
            DalvoniaErrorCodes enumErrorCode = DalvoniaErrorCodes.NoError;
            XmlNode node = oXmlResponse.SelectSingleNode("OnlineApi/Response/ErrorCode");
            if (node != null && !String.IsNullOrEmpty(node.InnerXml))
            {
                XmlNode _errorCodeNode = oXmlResponse.SelectSingleNode("OnlineApi/Response/ErrorCode");
                if (_errorCodeNode != null)
                {
                    enumErrorCode = (DalvoniaErrorCodes)int.Parse(_errorCodeNode.InnerXml);
                }

                Dictionary<string, string> results = new Dictionary<string, string>();
                var _filesNode = oXmlResponse.SelectSingleNode("OnlineApi/Response/Message/Files");
                if (_filesNode != null)
                {
                    results.Add("DeletedFiles", _filesNode.OuterXml);
                }
                this._actionComplete(enumErrorCode, results);
            }
        }
        #endregion

        #region SendEncryptionPassword
        /// <summary>
        /// When no credentials file exists and no online setup is loaded, this only logs and
        /// returns, without raising any event.
        /// </summary>
        public void SendEncryptionPassword(string password)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER SendEncryptionPassword", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);
            SendEncryptionPasswordObj = new SendEncryptionPassword();
            SendEncryptionPasswordObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(SendEncryptionPasswordObj_OnlineHandlerActionCompleteEvent);
            SendEncryptionPasswordObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(SendEncryptionPasswordObj_OnlineHandlerErrorEvent);

            MachineInfo machineInfo = new MachineInfo();

            if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.TempCredentialsPath) || ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                machineInfo.bloadMachineInfoFromDisk();
            }
            else
            {
                if (!machineInfo.bIsOnlineSetupLoaded)
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for SendEncryptionPassword");
                    return;
                }

            }
            _settingsObj.LoadOnlineSettings
              (machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord,"");
            CoreStaticMembers.ologger.LogToFile("Send Encryption Password Request to Server", GenieLog.LogActionStatus.InProgress, GenieLog.LogActionType.General);

            // The new password is set after LoadOnlineSettings, so only the outgoing request
            // carries it and the settings keep the stored value.
            machineInfo.EncryptionPassWord = password;
            machineInfo.IsCustomEncryption = true;
            SendEncryptionPasswordObj.vSendOnlineHandlerRequest(machineInfo);

        }

        void SendEncryptionPasswordObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// Reports the parsed code with a null result dictionary; a missing ErrorCode node throws
        /// NullReferenceException, and an empty one raises no event.
        /// </summary>
        void SendEncryptionPasswordObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument oXmlResponse = new XmlDocument();
            oXmlResponse.LoadXml(sXMLResponse);

            if (!String.IsNullOrEmpty(oXmlResponse.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml))
            {

                DalvoniaErrorCodes enumErrorCode = (DalvoniaErrorCodes)int.Parse(oXmlResponse.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml);
                if (_actionComplete != null)
                {
                    _actionComplete(enumErrorCode, null);
                }

            }


        }
        #endregion

    }
}
