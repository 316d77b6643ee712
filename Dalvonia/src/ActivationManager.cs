/*
 * Runs the client's account onboarding against the online service: reporting the saved activation
 * state, finding the service URL, listing the account's machines, and activating or signing up
 * this machine. Each public request method builds a handler (Activate, ActivateWithToken, Signup,
 * ListMachines, GetServerURL or GetServerURLFromIP), wires its events to private callbacks here,
 * fills the shared machineInfo and the Settings singleton, then calls vSendOnlineHandlerRequest.
 * Completion callbacks parse the XML reply, write settings, files, registry values and scheduled
 * tasks, and report through _actionComplete or _actionError. Error callbacks only store a code,
 * which the sending method reads right after the send returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

using Dalvonia.CommonTypes;
using GenieLog;

using static Dalvonia.Settings;

using ZetaLongPaths;

using static Dalvonia.OnlineSettings;
using LanreNor;
using System.Threading;
using System.Globalization;
using System.Security.Cryptography;

namespace Dalvonia
{
    /// <summary>
    /// Per-request state lives in instance fields, so one instance handles one request at a time.
    /// Each public call replaces machineInfo and the handler fields that the callbacks later read.
    /// Subscribers must attach _actionComplete before any call, because most paths invoke it
    /// without a null check.
    /// </summary>
    public class ActivationManager
    {
        #region Internal members
        /// <summary>
        /// The settings singleton is shared with the whole program. Every request path here
        /// rewrites LoadOnlineSettings, _Configurations and _OnlineSettings on it, and SaveConfig
        /// persists them.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();

        /// <summary>
        /// Holds the handler for the last Activate or Signup call. GetActivationState also replaces
        /// it with a plain Activate, used only to call bCheckStatus and with no events wired.
        /// </summary>
        private OnlineHandlerBase ActivationgObj;
        /// <summary>
        /// Holds the handler for the last ActivateWithToken call. Its events feed the same
        /// callbacks as ActivationgObj, so one completion path serves both kinds of activation.
        /// </summary>
        private ActivateWithToken ActTok;
        private ListMachines ListMachinesObj;
        private GetServerURL GetServerURLObj;
        private GetServerURLFromIP GetServerURLFromIPObj;
        /// <summary>
        /// Machine and account data for the current request. The activation completion callback
        /// writes the decrypted password and bIsHasPolicy into it and saves it, so it must still be
        /// the object built by the call that sent the request.
        /// </summary>
        private MachineInfo machineInfo;
        /// <summary>
        /// Set by OnListMachinesError. The list-machine methods reset it to NO_ERROR before each
        /// send and read it right after, so a non-NO_ERROR value means that server's reply was
        /// stored as an error.
        /// </summary>
        private DalvoniaErrorCodes LastListMachineError;
        /// <summary>
        /// Follows the same pattern for the server URL lookups: reset before each send, set by
        /// OnGetServerURLError, and read after the send to decide whether to try the next server.
        /// </summary>
        private DalvoniaErrorCodes LasServerURLError;
        /// <summary>
        /// Set by ActivationgObj_OnlineHandlerErrorEvent. ActivateWithToken resets it and reports
        /// it; Activate and Signup do not read it after sending.
        /// </summary>
        private DalvoniaErrorCodes LastActError;
        /// <summary>
        /// True while the current activation came from ActivateWithToken, which makes the
        /// completion callback read and decrypt DeploymentResult. Activate clears it; Signup leaves
        /// the earlier value in place.
        /// </summary>
        private bool _activateWithToken;
        #endregion

        /// <summary>
        /// Raised with a result code and an optional string dictionary, for successes and for
        /// server-reported failures alike. The activation callback also routes its own exceptions
        /// here as SETTINGS_ERROR_LOGIN.
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        /// <summary>
        /// Raised for input validation failures, exhausted server lists and parse failures in the
        /// lookup callbacks. Every call in this class passes a null dictionary.
        /// </summary>
        public event SharedEvents.ActionErrorDelegate _actionError;

        #region Start activation methods
        /// <summary>
        /// Decides which onboarding screen to show and reports exactly one code through
        /// _actionComplete. It bases the choice on bCheckStatus for the machine info path, the
        /// saved user variables and the activation states. Example: state
        /// AS_WAITING_SETTINGS_SELECTION with email and password saved reports
        /// GET_ACTIVATION_SUCCESS_SETTINGS_SELECTION with an empty dictionary.
        /// </summary>
        public void GetActivationState(object ErrorCode)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetActivationState", LogActionStatus.Info, LogActionType.Info6);

            // These three user variables feed both the missing-setup test and the dictionary sent
            // with the unverified-account code. ToString needs GetValue to return a non-null value
            // for each key.
            string email = _settingsObj.GetValue("Email", SettingsType.FLAGS_USER_VARS).ToString();
            string password = _settingsObj.GetValue("Password", SettingsType.FLAGS_USER_VARS).ToString();
            string name = _settingsObj.GetValue("Name", SettingsType.FLAGS_USER_VARS).ToString();

            ActivationgObj = new Activate();
            

            // When bCheckStatus returns false for the machine info path, the code reloads the
            // saved machine info and reports GET_ACTIVATION_STATUS_ACTIVATED. When it returns
            // true, control falls to the not-activated handling below.
            if (!ActivationgObj.bCheckStatus(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                CoreStaticMembers.ologger.LogToFile("User is Activated", LogActionStatus.Info, LogActionType.Info6);

                machineInfo = new MachineInfo();
                // Loads the saved machine info so that LoadOnlineSettings can be primed with its
                // stored email, password, GUID, name, system account and encryption password
                // before the activated code is reported.
                machineInfo.bloadMachineInfoFromDisk();

                // Primes the online settings with the stored account so that later requests go out
                // with it. The last argument is an empty string in every LoadOnlineSettings call
                // in this class.
                _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord,
                    machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, "");

                _actionComplete(DalvoniaErrorCodes.GET_ACTIVATION_STATUS_ACTIVATED, null);
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("User is NOT Activated", LogActionStatus.Info, LogActionType.Info6);

                // The missing-setup branch is entered only when both email and password are empty.
                // With just one empty, for example an email but no password, control goes to the
                // else branch and ends in SETTINGS_ERROR_LOGIN, unless the settings state already
                // points at a selection screen.
                if (String.IsNullOrEmpty(email) && String.IsNullOrEmpty(password))
                {
                    CoreStaticMembers.ologger.LogToFile("Error Code: MissingOnlineSetup", LogActionStatus.Info, LogActionType.Info6);

                    // bFoundState stays false when machine info cannot be loaded or its ActState
                    // is AS_WAITING_ACTIVATION. Any other stored state counts as found.
                    Boolean bFoundState = false;
              
                    MachineInfo mi = new MachineInfo();
                    if (mi.bloadMachineInfoFromDisk())
                    {
                        bFoundState = (mi.ActState == ActivationState.AS_WAITING_ACTIVATION ? false : true);
                    }   

                    if (bFoundState)
                    {
                        // This check uses two sources: the machine info ActState for data
                        // selection, and the settings singleton _State for
                        // AS_WAITING_INSTALLATION. Each selection code is followed by a return, so
                        // the missing-credentials code below is reported only when neither
                        // matches.
                        if (mi.ActState == ActivationState.AS_WAITING_DATA_SELECTION || _settingsObj._State == ActivationState.AS_WAITING_INSTALLATION)
                        {
                            _actionComplete(DalvoniaErrorCodes.GET_ACTIVATION_SUCCESS_DATA_SELECTION, null);
                            return;
                        }
                        else if (mi.ActState == ActivationState.AS_WAITING_SETTINGS_SELECTION)
                        {
                            _actionComplete(DalvoniaErrorCodes.GET_ACTIVATION_SUCCESS_SETTINGS_SELECTION, null);
                            return;
                        }
                    }

                    // Reached when no state was found, or when the found state is neither
                    // selection screen.
                    _actionComplete(DalvoniaErrorCodes.GET_ACTIVATION_ERR_MISSING_CREDENTIALS, null); 
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Error Code: Success", LogActionStatus.Info, LogActionType.Info6);
                    
                    Dictionary<string, string> responseParams = new Dictionary<string, string>();
                    XmlDocument _responseXMLDoc = new XmlDocument();
                    
                    // With credentials present, the settings _State picks the screen first. Data
                    // selection and installation share the data selection code, and both selection
                    // codes carry an empty, non-null dictionary.
                    if (_settingsObj._State == ActivationState.AS_WAITING_DATA_SELECTION || _settingsObj._State == ActivationState.AS_WAITING_INSTALLATION)
                    {
                        CoreStaticMembers.ologger.LogToFile("Show Data Selection Panel", LogActionStatus.Info, LogActionType.Info6);
                        _actionComplete(DalvoniaErrorCodes.GET_ACTIVATION_SUCCESS_DATA_SELECTION, responseParams);
                    }
                    else if (_settingsObj._State == ActivationState.AS_WAITING_SETTINGS_SELECTION)
                    {
                        CoreStaticMembers.ologger.LogToFile("Show Settings Panel", LogActionStatus.Info, LogActionType.Info6);
                        _actionComplete(DalvoniaErrorCodes.GET_ACTIVATION_SUCCESS_SETTINGS_SELECTION, responseParams);
                    }
                    else
                    {
                        // Only one of email and password can be empty here, since the outer test
                        // already handled the case where both are empty.
                        if (String.IsNullOrEmpty(email) || String.IsNullOrEmpty(password))
                        {
                            _actionComplete(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
                            return;
                        }
                        else
                        {
                            // Name, Email and Password are handed to the verify-account screen in
                            // this fresh dictionary, so Add cannot hit a duplicate key.
                            responseParams.Add("Name", name);
                            responseParams.Add("Email", email);
                            responseParams.Add("Password", password);

                            CoreStaticMembers.ologger.LogToFile("Show Verify Your Account Panel", LogActionStatus.Info, LogActionType.Info6);
                            _actionComplete(DalvoniaErrorCodes.GET_ACTIVATION_ERR_UNVERIFIED_ACCOUNT, responseParams);
                        }
                    }
                }
            }
        }
        #endregion
    #region API methods

        /// <summary>
        /// Builds a fresh MachineInfo and saves only the given encryption password through it.
        /// Whatever the shared machineInfo field held before is dropped.
        /// </summary>
        public void SetEncryptionPassword(string password)
        {
            machineInfo = new MachineInfo();
            machineInfo.vSaveEncryptionPassword(password);
        }

        /// <summary>
        /// Handles a GetServerURL reply. A non-NO_ERROR ErrorCode is stored through
        /// OnGetServerURLError and nothing is reported, so GetServerURL moves on to the next
        /// server. Otherwise ServerURL and SourcID under Message/Region are copied into the
        /// configuration, saved, and GET_SERVER_URL_SUCCESS is reported. A reply with no ErrorCode
        /// node counts as success.
        /// </summary>
        void OnGetServerURLComplete(string sXMLResponse)
        {
            try
            {
                XmlDocument _responseXMLDoc = new XmlDocument();
                // LoadXml throws on malformed text, and that exception goes to the catch below.
                _responseXMLDoc.LoadXml(sXMLResponse);
                XmlNode node = _responseXMLDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (node != null)
                {
                    // Convert.ToInt32 throws on a non-numeric code, which lands in the catch and
                    // is reported as SETTINGS_ERROR_LOGIN. A numeric code outside the enum still
                    // casts and is treated as an error.
                    DalvoniaErrorCodes enumErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(node.InnerText);
                    if (enumErrorCode != DalvoniaErrorCodes.NO_ERROR)
                    {
                        OnGetServerURLError(enumErrorCode, string.Empty);
                        return;
                    }
                }

                XmlNode node_ServerURL = _responseXMLDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");

                if (node_ServerURL != null)
                {
                    // The URL is written to the in-memory configuration before the SourcID node is
                    // checked. A reply missing SourcID therefore leaves this new URL in memory but
                    // unsaved, because the throw skips SaveConfig below.
                    _settingsObj._Configurations.OnlineServiceURL = node_ServerURL.InnerText;
                }
                else
                {
                    throw new Exception("No Server URL specified in response or XML is malformed");
                }

                XmlNode node_SourceID = _responseXMLDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/SourcID");

                if (node_SourceID != null)
                {
                    if (node_SourceID.InnerText == "0") //Default SourceID
                    {
                        // The app config value is cast directly to string, so the stored value
                        // must be a string or null.
                        _settingsObj._Configurations.LinkSourceID = (string)_settingsObj.GetValue("AppConfig:LinkSourceID", SettingsType.FLAGS_APP_CONFIG);
                    }
                    else
                    {
                        _settingsObj._Configurations.LinkSourceID = node_SourceID.InnerText;
                    }
                }
                else
                {
                    throw new Exception("No Server URL specified in response or XML is malformed");
                }

                // SaveConfig runs only after both values are set, so a complete reply is persisted
                // as one unit before success is reported.
                _settingsObj.SaveConfig();
                _actionComplete(DalvoniaErrorCodes.GET_SERVER_URL_SUCCESS, null);

            }
            catch (Exception ex)
            {
                // A parse failure goes to _actionError, but LasServerURLError keeps the NO_ERROR
                // set before the send. The GetServerURL loop therefore treats this server as
                // answered and stops trying others.
                CoreStaticMembers.ologger.LogToFile("Failed parsing server url response...", LogActionStatus.Info, LogActionType.Info3);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Info, LogActionType.Info3);
                _actionError(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
            }
        }

        /// <summary>
        /// Parses replies to GetServerURLFromIP the same way OnGetServerURLComplete parses
        /// GetServerURL replies. Only the success code differs, GET_SERVER_URL_FROM_DNS_SUCCESS;
        /// errors are stored in the same LasServerURLError field, and parse failures are reported
        /// as SETTINGS_ERROR_LOGIN.
        /// </summary>
        void OnGetServerURLFromIPComplete(string sXMLResponse)
        {
            try
            {
                XmlDocument _responseXMLDoc = new XmlDocument();
                _responseXMLDoc.LoadXml(sXMLResponse);
                XmlNode node = _responseXMLDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (node != null)
                {
                    DalvoniaErrorCodes enumErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(node.InnerText);
                    if (enumErrorCode != DalvoniaErrorCodes.NO_ERROR)
                    {
                        OnGetServerURLError(enumErrorCode, string.Empty);
                        return;
                    }
                }

                XmlNode node_ServerURL = _responseXMLDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");

                if (node_ServerURL != null)
                {
                    _settingsObj._Configurations.OnlineServiceURL = node_ServerURL.InnerText;
                }
                else
                {
                    throw new Exception("No Server URL specified in response or XML is malformed");
                }

                XmlNode node_SourceID = _responseXMLDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/SourcID");

                if (node_SourceID != null)
                {
                    if (node_SourceID.InnerText == "0") //Default SourceID
                    {
                        _settingsObj._Configurations.LinkSourceID = (string)_settingsObj.GetValue("AppConfig:LinkSourceID", SettingsType.FLAGS_APP_CONFIG);
                    }
                    else
                    {
                        _settingsObj._Configurations.LinkSourceID = node_SourceID.InnerText;
                    }
                }
                else
                {
                    throw new Exception("No Server URL specified in response or XML is malformed");
                }

                _settingsObj.SaveConfig();
                _actionComplete(DalvoniaErrorCodes.GET_SERVER_URL_FROM_DNS_SUCCESS, null);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed parsing server url response...", LogActionStatus.Info, LogActionType.Info3);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Info, LogActionType.Info3);
                _actionError(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
            }
        }

        /// <summary>
        /// The shared error callback for both URL lookups. It only records the code, which the
        /// calling loop reads after vSendOnlineHandlerRequest returns.
        /// </summary>
        void OnGetServerURLError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            LasServerURLError = enumErrorCode;
        }

        /// <summary>
        /// Handles a ListMachines reply. An error code is either turned into an ADFS token result
        /// reported through _actionComplete, or stored for the caller's server loop. On success it
        /// reads the account limits, then scans Machine nodes for a default machine to suggest and
        /// for an active machine whose key matches this computer. It reports LIST_SUCCESS when a
        /// match was found and NO_RECORDS otherwise, along with the gathered dictionary.
        /// </summary>
        void OnListMachinesComplete(string sXMLResponse)
        {
            try
            {
                XmlDocument _responseXMLDoc = new XmlDocument();
                _responseXMLDoc.LoadXml(sXMLResponse);
                XmlNode node = _responseXMLDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (node != null)
                {
                    DalvoniaErrorCodes enumErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(node.InnerText);
                    if (enumErrorCode != DalvoniaErrorCodes.NO_ERROR)
                    {
                        Dictionary<string, string> responseParams = new Dictionary<string, string>();                        

                        // ADFS is the only error reported straight to the UI; the result carries
                        // the token when present plus an empty LM entry. It leaves
                        // LastListMachineError at NO_ERROR, so the calling loop treats this server
                        // as answered.
                        if (enumErrorCode == DalvoniaErrorCodes.ACTIVATION_ERR_LAST_MILE_ENFORCE_ADFS)
                        {
                            // The relative path from the document node selects the same OnlineApi
                            // root that the absolute paths elsewhere use.
                            XmlNode tokenNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/ADToken");
                            if (tokenNode != null && !string.IsNullOrEmpty(tokenNode.InnerText))
                            {
                                responseParams.Add("Token", tokenNode.InnerText);
                            }

                            responseParams.Add("LM", "");                    

                            _actionComplete(DalvoniaErrorCodes.ACTIVATION_ERR_LAST_MILE_ENFORCE_ADFS, responseParams);
                            return;
                        }
                        else if (enumErrorCode == DalvoniaErrorCodes.ACTIVATION_ERR_WRONG_USER_OR_PASS)
                        {
                            // BlockedUser is compared without regard to case, so True or TRUE
                            // turns wrong-credentials into ACTIVATION_ERR_BLOCKED_USER before it
                            // is stored for the caller.
                            XmlNode blockedNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/BlockedUser");
                            if (blockedNode != null && !string.IsNullOrEmpty(blockedNode.InnerText) && blockedNode.InnerText.ToLowerInvariant().CompareTo("true") == 0)
                            {
                                enumErrorCode = DalvoniaErrorCodes.ACTIVATION_ERR_BLOCKED_USER;
                            }

                            OnListMachinesError(enumErrorCode, string.Empty);
                            return;
                        }

                        OnListMachinesError(enumErrorCode, string.Empty);
                        return;
                    }
                }

                // Each account attribute is read in its own try, so a missing or bad attribute
                // only falls back for that one value. GetNamedItem returns null for a missing
                // attribute, and the InnerText access then throws.
                MiniUserInfo miniUserInfo = new MiniUserInfo();

                XmlNode node_Account = _responseXMLDoc.SelectSingleNode(@"/OnlineApi/Response/Message/Machines/Account");

                if (node_Account != null && node_Account.Attributes != null)
                {
                    try
                    {
                        int planType = Convert.ToInt32(node_Account.Attributes.GetNamedItem("PlanType").InnerText);
                        miniUserInfo.PlanType = ((OnlineSettings.PlanType)planType);                        
                    }
                    catch (Exception)
                    {
                        // An unreadable plan type falls back to ARCHIVE_LITE.
                        miniUserInfo.PlanType = OnlineSettings.PlanType.ARCHIVE_LITE;
                    }

                    try
                    {
                        String accountColdCapacity = node_Account.Attributes.GetNamedItem("AccountColdCapacity").InnerText;
                        // "-1" maps to ulong.MaxValue, any other number is parsed as is, and an
                        // unreadable value gives 0. For example, "5000" gives 5000.
                        miniUserInfo.ColdCap = (accountColdCapacity == "-1") ? ulong.MaxValue : Convert.ToUInt64(accountColdCapacity);                      
                    }
                    catch (Exception)
                    {
                        miniUserInfo.ColdCap = 0;
                    }

                    try
                    {
                        String UsedComputers = node_Account.Attributes.GetNamedItem("UsedComputers").InnerText;
                        // UsedComputers and ComputersCapacity fall back to 0 when they are missing
                        // or non-numeric.
                        miniUserInfo.UsedComputers = Convert.ToInt32(UsedComputers);
                    }
                    catch (Exception)
                    {
                        miniUserInfo.UsedComputers = 0;
                    }

                    try
                    {
                        String ComputersCapacity = node_Account.Attributes.GetNamedItem("ComputersCapacity").InnerText;
                        miniUserInfo.ComputersCapacity = Convert.ToInt32(ComputersCapacity);
                    }
                    catch (Exception)
                    {
                        miniUserInfo.ComputersCapacity = 0;
                    }
                }

                // When the registry machine key is present, it alone decides which machine
                // matches. Otherwise each machine's own key is compared with one rebuilt from that
                // machine's GUID.
                bool bRegistryMachineKeyFound = false;
                ulong currMachineKey = ContinueBackupManager.BackupDataArchiveManager.ReadMachineKeyFromRegistry(out bRegistryMachineKeyFound);
                XmlNode node_Machines = _responseXMLDoc.SelectSingleNode(@"/OnlineApi/Response/Message/Machines");

                if (node_Machines != null)
                {
                    // A relative name in SelectNodes takes only the direct Machine children of
                    // Machines.
                    XmlNodeList machineList = node_Machines.SelectNodes("Machine");
                    bool bMatchingMachineFound = false;
                    bool bDefaultFound = false;
                    // The plan and capacity values are stored as strings before the scan, so they
                    // appear in the reported dictionary whether or not any machine matches.
                    Dictionary<string, string> responseParams = new Dictionary<string, string>();
                    responseParams["PlanType"] = ((int)miniUserInfo.PlanType).ToString();
                    responseParams["ColdCap"] = miniUserInfo.ColdCap.ToString();
                    responseParams["UsedComputers"] = miniUserInfo.UsedComputers.ToString();
                    responseParams["ComputersCapacity"] = miniUserInfo.ComputersCapacity.ToString();

                    if (machineList != null)
                    {
                        DateTime maxLastActivity = DateTime.MinValue;
                        // Walks the list from last to first. The first usable machine visited
                        // becomes the default, and a machine visited later replaces it only when
                        // its LastActivityDate is strictly newer. Example: with C, B, A visited in
                        // that order and dates 10, 30, 20, C becomes the default, then B replaces
                        // it (30 > 10), and A (20) does not.
                        for (int iMachineIndex = machineList.Count - 1; iMachineIndex >= 0; iMachineIndex--)
                        {
                            XmlNode machineNode = machineList[iMachineIndex];
                            if (machineNode.Attributes != null)
                            {
                                XmlNode guidNode = machineNode.Attributes.GetNamedItem("GUID");
                                // A machine is skipped for both the default and the match if it
                                // has no GUID, a non-numeric Status, or status Archive or Deleted.
                                if (guidNode != null && !String.IsNullOrEmpty(guidNode.InnerText))
                                {
                                    XmlNode statusNode = machineNode.Attributes.GetNamedItem("Status");
                                    if (!String.IsNullOrEmpty(statusNode.InnerText))
                                    {
                                        MachineInfo.MachineStatus enumMachineState = MachineInfo.MachineStatus.Active;

                                        try
                                        {
                                            enumMachineState = (MachineInfo.MachineStatus)Convert.ToInt32(statusNode.InnerText);
                                        }
                                        catch (Exception)
                                        {
                                            continue;
                                        }

                                        // The continue statements here and further down advance
                                        // the for loop, not the switch.
                                        switch (enumMachineState)
                                        {
                                            case MachineInfo.MachineStatus.Archive:
                                            case MachineInfo.MachineStatus.Deleted:
                                                continue;
                                        }



                                        // InstantVault and ColdVault machines are excluded without
                                        // a continue, so they are neither offered as default nor
                                        // matched.
                                        if (enumMachineState != MachineInfo.MachineStatus.InstantVault && enumMachineState != MachineInfo.MachineStatus.ColdVault)
                                        {

                                            XmlNode compNameNode = machineNode.Attributes.GetNamedItem("ComputerName");
                                            XmlNode usedSpaceNode = machineNode.Attributes.GetNamedItem("UsedSpace");
                                            XmlNode usedSpaceColdNode = machineNode.Attributes.GetNamedItem("ColdUsedSpace");
                                            XmlNode lastActivityNode = machineNode.Attributes.GetNamedItem("LastActivityDate");
                                            bool bCurrentIsLatest = false;
                                            try
                                            {
                                                // LastActivityDate is read as a Windows file time
                                                // and converted to local time. A missing node or bad
                                                // number lands in the catch, which stops this
                                                // machine from replacing an existing default, though
                                                // it can still become the first default.
                                                DateTime currLastActivity = DateTime.FromFileTime(Convert.ToInt64(lastActivityNode.InnerText));
                                                if (currLastActivity > maxLastActivity)
                                                {
                                                    bCurrentIsLatest = true;
                                                    maxLastActivity = currLastActivity;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                bCurrentIsLatest = false;
                                            }

                                            // The def* keys are overwritten each time a newer
                                            // machine is found. A match found later ends the loop,
                                            // so machines after it in scan order are never weighed
                                            // for the default.
                                            if (!bDefaultFound || bCurrentIsLatest)
                                            {
                                                responseParams["defGUID"] = guidNode.InnerText;
                                                responseParams["defCompName"] = (compNameNode != null)? compNameNode.InnerText : "";
                                                responseParams["defBackupSize"] = (usedSpaceNode != null) ? usedSpaceNode.InnerText : "";
                                                responseParams["defBackupSizeCold"] = (usedSpaceColdNode != null) ? usedSpaceColdNode.InnerText : "";
                                                responseParams["defLastActivity"] = (lastActivityNode != null) ? lastActivityNode.InnerText : "";
                                                bDefaultFound = true;
                                            }

                                            // Only Active machines with a non-empty DataURL and a
                                            // non-empty MachineKey can match this computer.
                                            if (enumMachineState == MachineInfo.MachineStatus.Active)
                                            {

                                                XmlNode dataUrlNode = machineNode.Attributes.GetNamedItem("DataURL");

                                                if (dataUrlNode != null && !String.IsNullOrEmpty(dataUrlNode.InnerText))
                                                {
                                                    XmlNode machineKeyNode = machineNode.Attributes.GetNamedItem("MachineKey");

                                                    if (machineKeyNode != null && !String.IsNullOrEmpty(machineKeyNode.InnerText))
                                                    {

                                                        try
                                                        {
                                                            // The key is parsed as a signed 64-bit number and
                                                            // reinterpreted as unsigned, so "-1" becomes
                                                            // 18446744073709551615. The registry value and
                                                            // BuildMachineKey are compared in that unsigned
                                                            // form.
                                                            ulong machineKey = (ulong)Convert.ToInt64(machineKeyNode.InnerText);
                                                            ulong guidMachineKey = ContinueBackupManager.BackupDataArchiveManager.BuildMachineKey(guidNode.InnerText);
                                                            // With a registry key found, only the registry value
                                                            // counts. Without one, the machine's key must equal
                                                            // the key rebuilt from its own GUID. A mismatch
                                                            // skips the machine.
                                                            if (bRegistryMachineKeyFound ? machineKey != currMachineKey : machineKey != guidMachineKey)
                                                            {
                                                                continue;
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // A key that fails to parse is logged, the machine
                                                            // is skipped, and the search continues.
                                                            CoreStaticMembers.ologger.LogException("Failed parsing machine key", ex);
                                                            continue;
                                                        }

                                                        // The first match wins: its details go under the
                                                        // unprefixed keys and the break ends the scan.
                                                        bMatchingMachineFound = true;

                                                        responseParams["DataURL"] = dataUrlNode.InnerText;
                                                        responseParams["GUID"] = guidNode.InnerText;
                                                        responseParams["ComputerName"] = (compNameNode != null)? compNameNode.InnerText : "";
                                                        responseParams["BackupSize"] = (usedSpaceNode != null) ? usedSpaceNode.InnerText : "";
                                                        responseParams["BackupSizeCold"] = (usedSpaceColdNode != null) ? usedSpaceColdNode.InnerText : "";
                                                        responseParams["LastActivity"] = (lastActivityNode != null) ? lastActivityNode.InnerText : "";
                                                        break;
                                                    }
                                                }
                                            
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        
                    }

                    // Both outcomes go through _actionComplete, not _actionError. NO_RECORDS still
                    // carries the plan values and any default machine.
                    _actionComplete(bMatchingMachineFound ? DalvoniaErrorCodes.MACHINE_INFO_GET_MACHINES_LIST_SUCCESS : DalvoniaErrorCodes.MACHINE_INFO_GET_MACHINES_LIST_NO_RECORDS, responseParams);
                }
                else
                {
                    // Without a Machines node the dictionary is null, so the plan values are not
                    // passed on.
                    _actionComplete(DalvoniaErrorCodes.MACHINE_INFO_GET_MACHINES_LIST_NO_RECORDS, null);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including malformed XML, is reported as NO_RECORDS through
                // _actionError.
                CoreStaticMembers.ologger.LogToFile("Failed parsing machines list... Activating new machine", LogActionStatus.Info, LogActionType.Info3);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Info, LogActionType.Info3);
                _actionError(DalvoniaErrorCodes.MACHINE_INFO_GET_MACHINES_LIST_NO_RECORDS, null);
            }
        }

        /// <summary>
        /// Does nothing. It is also wired as the progress handler for both server URL lookups.
        /// </summary>
        void OnListMachinesProgress(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Records the code for the list-machine methods to read after their send returns.
        /// </summary>
        void OnListMachinesError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            LastListMachineError = enumErrorCode;
        }

        /// <summary>
        /// Lists machines on each configured server in turn, using an email, a password and a
        /// token. For each server with a URL, it resets the error, loads the credentials into
        /// settings, points OnlineServiceURL at that server and sends. The first server whose reply
        /// is not stored as an error has its URL and SourceID saved to config, and the loop ends.
        /// If every server fails, the last stored error goes to _actionError.
        /// </summary>
        public void ListMachinesWithToken(string username, string password, string token)
        {
            // CultureInfo(string.Empty) is the invariant culture, so number parsing in the reply
            // handlers does not depend on the user's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER List Machines", LogActionStatus.Info, LogActionType.Info6);

            // All three values are required. Any empty one is reported as SETTINGS_ERROR_LOGIN
            // before a handler is built.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(token))
            {
                CoreStaticMembers.ologger.LogToFile("Empty email and/or password received", LogActionStatus.Info, LogActionType.Error);
                _actionError(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
                return;
            }

            machineInfo = new MachineInfo();
            machineInfo.AccountEmail = username;
            machineInfo.AccountPassWord = password;

            // One handler is reused for every server, and its events are wired once, so each send
            // reports through the same callbacks.
            ListMachinesObj = new ListMachines();

            ListMachinesObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnListMachinesComplete);
            ListMachinesObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnListMachinesError);
            ListMachinesObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(OnListMachinesProgress);

            // An empty server list is reported here; the loop below then has nothing to visit.
            if (_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
            }

            foreach (KeyValuePair<int, ServerInfo> serverInfo in _settingsObj.Servers)
            {
                if (serverInfo.Value != null && !string.IsNullOrEmpty(serverInfo.Value.ServerURL))
                {
                    // Reset before each send so that the check below sees only an error stored by
                    // this server's reply.
                    LastListMachineError = DalvoniaErrorCodes.NO_ERROR;
                

                    // The credentials are loaded first and the server URL is written after.
                    // SetSettings then passes the combined settings to the handler.
                    _settingsObj.LoadOnlineSettings(username, password, null, null, null, null, "");
                    _settingsObj._Configurations.OnlineServiceURL = serverInfo.Value.ServerURL;

                    ListMachinesObj.SetSettings(_settingsObj);
                    ListMachinesObj.SetToken(token);
                    // The callback parses the reply and may raise _actionComplete during this
                    // call. Whether it stores an error decides if the loop continues.
                    ListMachinesObj.vSendOnlineHandlerRequest(machineInfo);

                    // Any reply not stored as an error ends the search and saves this server. That
                    // includes replies OnListMachinesComplete reported as NO_RECORDS or ADFS.
                    if (LastListMachineError == DalvoniaErrorCodes.NO_ERROR)
                    {
                        _settingsObj._Configurations.OnlineServiceURL = serverInfo.Value.ServerURL;
                        // The winning server's URL and its SourceID from the server list are
                        // saved, so later requests use that server.
                        _settingsObj._Configurations.LinkSourceID = serverInfo.Value.SourceID;

                        _settingsObj.SaveConfig();

                        break;
                    }
                }
            }

            // After the loop this holds the error from the last server tried. A server that
            // succeeded leaves NO_ERROR, and nothing is reported.
            if (LastListMachineError != DalvoniaErrorCodes.NO_ERROR)
            {
            	if(_actionError != null)
                {
            		_actionError(LastListMachineError, null);
            	}
            }
        }

        /// <summary>
        /// A single-request variant with no server loop and no token; the optional activation code
        /// travels in machineInfo. An empty password is rejected even though the parameter defaults
        /// to empty, so callers must pass one.
        /// </summary>
        public void ListMachines(string username, string password = "", string activationCode = "")
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER List Machines", LogActionStatus.Info, LogActionType.Info6);

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                CoreStaticMembers.ologger.LogToFile("Empty email and/or password received", LogActionStatus.Info, LogActionType.Error);
                _actionError(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
                return;
            }

            machineInfo = new MachineInfo();
            machineInfo.AccountEmail = username;
            machineInfo.AccountPassWord = password;
            machineInfo.ActivationCode = activationCode;

            ListMachinesObj = new ListMachines();

            ListMachinesObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnListMachinesComplete);
            ListMachinesObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnListMachinesError);
            ListMachinesObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(OnListMachinesProgress);

            ListMachinesObj.isManualLogin(true);
            
            LastListMachineError = DalvoniaErrorCodes.NO_ERROR;
            _settingsObj.LoadOnlineSettings(username, password, null, null, null, null, "");
            ListMachinesObj.SetSettings(_settingsObj);
            // OnListMachinesComplete handles the reply; only an error it stores is reported below.
            ListMachinesObj.vSendOnlineHandlerRequest(machineInfo);

            if (LastListMachineError != DalvoniaErrorCodes.NO_ERROR)
            {
            	if(_actionError != null)
                {
            		_actionError(LastListMachineError, null);
            	}
            }
        }

        /// <summary>
        /// Asks each configured server in turn for the account's service URL. Only an email is
        /// required; the password and deployment token may be empty. OnGetServerURLComplete saves
        /// the returned URL and SourceID, so this loop saves nothing itself and stops at the first
        /// server whose reply is not stored as an error.
        /// </summary>
        public void GetServerURL(string username, string password, string deploymentToken = "")
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER GetServerURL", LogActionStatus.Info, LogActionType.Info6);

            if (string.IsNullOrEmpty(username))
            {
                CoreStaticMembers.ologger.LogToFile("Empty email received", LogActionStatus.Info, LogActionType.Error);
                _actionError(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
                return;
            }

            machineInfo = new MachineInfo();
            machineInfo.AccountEmail = username;
            machineInfo.AccountPassWord = password;


            GetServerURLObj = new GetServerURL();

            GetServerURLObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnGetServerURLComplete);
            GetServerURLObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnGetServerURLError);
            // Progress is wired to the list-machines handler, which does nothing.
            GetServerURLObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(OnListMachinesProgress);

            if (_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
            }

            foreach (KeyValuePair<int, ServerInfo> serverInfo in _settingsObj.Servers)
            {
                if (serverInfo.Value != null && !string.IsNullOrEmpty(serverInfo.Value.ServerURL))
                {
                    // Reset for each server so that the break below reflects only this reply.
                    LasServerURLError = DalvoniaErrorCodes.NO_ERROR;


                    _settingsObj.LoadOnlineSettings(username, password, null, null, null, null, "");
                    _settingsObj._Configurations.OnlineServiceURL = serverInfo.Value.ServerURL;

                    GetServerURLObj.SetSettings(_settingsObj);
                    // The deployment token is set on every attempt, even when it is empty.
                    GetServerURLObj.SetToken(deploymentToken);
                    GetServerURLObj.vSendOnlineHandlerRequest(machineInfo);

                    if (LasServerURLError == DalvoniaErrorCodes.NO_ERROR)
                    {
                        break;
                    }
                }
            }

            // An error is reported only when the last server tried stored one.
            if (LasServerURLError != DalvoniaErrorCodes.NO_ERROR)
            {
            	if(_actionError != null)
                {
            		_actionError(LasServerURLError, null);
            	}
            }
        }

        /// <summary>
        /// A GetServerURL variant that takes no user input. Settings are loaded with every
        /// credential null, an empty MachineInfo is sent, and the reply goes to
        /// OnGetServerURLFromIPComplete. The server loop and error reporting match GetServerURL.
        /// </summary>
        public void GetServerURLFromIP()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER GetServerURL", LogActionStatus.Info, LogActionType.Info6);

            machineInfo = new MachineInfo();

            GetServerURLFromIPObj = new GetServerURLFromIP();

            GetServerURLFromIPObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnGetServerURLFromIPComplete);
            GetServerURLFromIPObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnGetServerURLError);
            GetServerURLFromIPObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(OnListMachinesProgress);

            if (_settingsObj.Servers.Count == 0 && _actionError != null)
            {
                CoreStaticMembers.ologger.LogError("Servers list is empty");
                _actionError(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
            }

            foreach (KeyValuePair<int, ServerInfo> serverInfo in _settingsObj.Servers)
            {
                if (serverInfo.Value != null && !string.IsNullOrEmpty(serverInfo.Value.ServerURL))
                {
                    LasServerURLError = DalvoniaErrorCodes.NO_ERROR;


                    // Every credential argument is null, since this lookup sends no account. The
                    // server URL is written after the load, as in the other loops.
                    _settingsObj.LoadOnlineSettings(null, null, null, null, null, null, "");

                    _settingsObj._Configurations.OnlineServiceURL = serverInfo.Value.ServerURL;

                    GetServerURLFromIPObj.SetSettings(_settingsObj);
                    GetServerURLFromIPObj.vSendOnlineHandlerRequest(machineInfo);

                    if (LasServerURLError == DalvoniaErrorCodes.NO_ERROR)
                    {
                        break;
                    }
                }
            }

            if (LasServerURLError != DalvoniaErrorCodes.NO_ERROR)
            {
            	if(_actionError != null)
                {
            		_actionError(LasServerURLError, null);
            	}
            }
        }

        /// <summary>
        /// Activates this machine using credentials from a Dictionary&lt;string,string&gt;, or from
        /// the temp credentials file when param is null and that file exists. It generates machine
        /// GUIDs, writes them with the credentials to the temp credentials file, primes the
        /// settings and sends the request. The result arrives in
        /// ActivationgObj_OnlineHandlerActionCompleteEvent. The dictionary must hold Email,
        /// Password, ActType, Email3 and ActCode, because the indexer throws KeyNotFoundException
        /// for a missing key.
        /// </summary>
        public void Activate(object param)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            _activateWithToken = false;
            CoreStaticMembers.ologger.LogToFile("ENTER Activate", LogActionStatus.Info, LogActionType.Info6);

            ActivationgObj = new Activate();
            ActivationgObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActivationgObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(ActivationgObj_OnlineHandlerErrorEvent);
            ActivationgObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(ActivationgObj_OnlineHandlerActionProgressEvent);

            machineInfo = new MachineInfo();

            if (param != null)
            {
                // A param of any other type throws InvalidCastException here.
                Dictionary<string, string> Params = (Dictionary<string, string>)param;
                if (!string.IsNullOrEmpty(Params["Email"]))
                {
                    machineInfo.AccountEmail = Params["Email"];
                }
                else
                {
                    // An empty email throws to the caller. An empty password or ActType is instead
                    // reported through the error events, and the method returns.
                    throw new Exception("Invalid or NO Email specified for activation");
                }
                if (!string.IsNullOrEmpty(Params["Password"]))
                {
                    machineInfo.AccountPassWord = Params["Password"];
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    // The handler call stores MACHINE_INFO_EMPTY_DATA in LastActError, then the
                    // same code goes to _actionError.
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, "");
                    if (_actionError != null)
                    {
                        _actionError(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, null);
                    }
                    return;
                }
                if (string.IsNullOrEmpty(Params["ActType"]))
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Activation type parameter specified for activation");
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, "");
                    if (_actionError != null)
                    {
                        _actionError(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, null);
                    }
                    return;
                }
                else
                {
                    // ActType is a numeric string cast to MachineInfo.ActivationType, so "1"
                    // becomes the enum value 1. A non-numeric value throws FormatException to the
                    // caller.
                    machineInfo.ActType = (MachineInfo.ActivationType)Convert.ToInt32(Params["ActType"]);
                }
                // A null Email3 value becomes an empty string. ActCode is copied only when
                // non-empty; otherwise the MachineInfo default stays.
                machineInfo.Email3 = (Params["Email3"] != null ? Params["Email3"] : "");
                if (!String.IsNullOrEmpty(Params["ActCode"]))
                {
                    machineInfo.ActivationCode = Params["ActCode"];
                }
            }
            else if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                // With no dictionary, the machine info saved on disk supplies the credentials.
                machineInfo.bloadMachineInfoFromDisk();
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, "");
                if (_actionError != null)
                {
                    _actionError(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, null);
                }
                return;
            }

            // GUIDs must be generated before the temp file is written, because MachineGUID is one
            // of the values stored in it. The completion callback later rewrites that file, so the
            // file must exist before the request goes out.
            machineInfo.vGenerateAuthenticationGUIDz();
            ActivationgObj.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, machineInfo.AccountEmail, machineInfo.AccountPassWord,
                machineInfo.MachineGUID, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, machineInfo.ActType, "", machineInfo.Email3);

            CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.Info, LogActionType.Info6);

            // The settings receive the same credentials and GUID that the handler will send.
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord,
                machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, "");

            CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", LogActionStatus.Info, LogActionType.Info6);
            ActivationgObj.vSendOnlineHandlerRequest(machineInfo);
        }

        /// <summary>
        /// Activates using an email, a pre-hashed password, a token, a policy name, and instant and
        /// cold limits. It follows Activate but uses the ActivateWithToken handler. It also sets
        /// _activateWithToken so the completion callback decrypts DeploymentResult, and it reports
        /// any error stored in LastActError once the send returns.
        /// </summary>
        public void ActivateWithToken(string email, string password, string token, string policyName, ulong instantLimit, ulong coldLimit)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            _activateWithToken = true;
            // Reset so that the checks below see only errors raised during this call.
            LastActError = DalvoniaErrorCodes.NO_ERROR;
            CoreStaticMembers.ologger.LogToFile("ENTER ActivateWithToken", LogActionStatus.Info, LogActionType.Info6);

            ActTok = new ActivateWithToken();
            ActTok.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActTok.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(ActivationgObj_OnlineHandlerErrorEvent);
            ActTok.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(ActivationgObj_OnlineHandlerActionProgressEvent);

            machineInfo = new MachineInfo();

            // When the fresh MachineInfo reports no loaded online setup, the credentials come from
            // the arguments. Otherwise the temp credentials file is used if it exists.
            if (!machineInfo.bIsOnlineSetupLoaded)
            {
                if (!string.IsNullOrEmpty(email))
                {
                    machineInfo.AccountEmail = email;
                }
                else
                {
                    // An empty email throws to the caller; the other missing values go through the
                    // error events.
                    throw new Exception("Invalid or NO Email specified for activation");
                }
                if (!string.IsNullOrEmpty(password))
                {
                    machineInfo.AccountPassWord = password;
                }
                else
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                    // Order matters here. The handler call stores MACHINE_INFO_EMPTY_DATA in
                    // LastActError first, so the _actionError call that follows reports that code
                    // rather than NO_ERROR.
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, "");
                    if (_actionError != null)
                    {
                        _actionError(LastActError, null);
                    }
                    return;
                }

                if (String.IsNullOrEmpty(token))
                {
                    CoreStaticMembers.ologger.LogError("Invalid or NO Token specified for activation");
                    ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, "");
                    if (_actionError != null)
                    {
                        _actionError(LastActError, null);
                    }
                    return;
                }

                // The password is flagged as already hashed, and the email is also used as the
                // full name.
                machineInfo.IsPasswordPreHashed = true;
                machineInfo.FullName = email;
               
            }
            else if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                machineInfo.bloadMachineInfoFromDisk();
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for activation");
                ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.MACHINE_INFO_EMPTY_DATA, "");
                if (_actionError != null)
                {
                    _actionError(LastActError, null);
                }
                return;
            }

            machineInfo.vGenerateAuthenticationGUIDz();
            // This writes the same temp file as Activate. On the argument path, ActType and Email3
            // keep their MachineInfo defaults.
            ActTok.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, machineInfo.AccountEmail, machineInfo.AccountPassWord,
                machineInfo.MachineGUID, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, machineInfo.ActType, "", machineInfo.Email3);

            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord,
                machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, "");

            // The token, policy name and both limits are set on the handler, followed by
            // SetSettings, before the send; Activate and Signup do not call SetSettings on their
            // handler.
            ActTok.SetParams(token, policyName, instantLimit, coldLimit);
            ActTok.SetSettings(_settingsObj);
            CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", LogActionStatus.Info, LogActionType.Info6);
            ActTok.vSendOnlineHandlerRequest(machineInfo);
            // Errors stored during the send are reported here. Successes and server-reported codes
            // arrive through _actionComplete from the completion callback.
            if (LastActError != DalvoniaErrorCodes.NO_ERROR)
            {
                if (_actionError != null)
                {
                    _actionError(LastActError, null);
                }
            }
        }

        /// <summary>
        /// Creates a new account and activates this machine with it, using the Signup handler but
        /// the same callbacks as Activate. The dictionary needs non-empty Email, Password and Name
        /// entries. Unlike Activate, every validation failure throws to the caller, including a
        /// null param with no temp credentials file; none raises _actionError.
        /// </summary>
        public void Signup(object param)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            CoreStaticMembers.ologger.LogToFile("ENTER Activate", LogActionStatus.Info, LogActionType.Info6);

            ActivationgObj = new Signup();
            ActivationgObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(ActivationgObj_OnlineHandlerActionCompleteEvent);
            ActivationgObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(ActivationgObj_OnlineHandlerErrorEvent);
            ActivationgObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(ActivationgObj_OnlineHandlerActionProgressEvent);

            machineInfo = new MachineInfo();

            if (param != null)
            {
                Dictionary<string, string> Params = (Dictionary<string, string>)param;
                if (!string.IsNullOrEmpty(Params["Email"]))
                {
                    machineInfo.AccountEmail = Params["Email"];
                }
                else
                {
                    throw new Exception("Invalid or NO Email specified for Signup");
                }
                if (!string.IsNullOrEmpty(Params["Password"]))
                {
                    machineInfo.AccountPassWord = Params["Password"];
                }
                else
                {
                    throw new Exception("Invalid or NO password specified for Signup");
                }
                if (!string.IsNullOrEmpty(Params["Name"]))
                {
                    machineInfo.FullName = Params["Name"];
                }
                else
                {
                    throw new Exception("Invalid or NO Full Name specified for Signup");
                }
            }
            else if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                machineInfo.bloadMachineInfoFromDisk();
            }
            else
            {
                throw new Exception("Invalid or NO Parameters specified for activation");
            }

            // Runs the same steps in the same order as Activate: GUIDs, the temp credentials file,
            // the settings, then the send.
            machineInfo.vGenerateAuthenticationGUIDz();
            ActivationgObj.vCreateTempCredentialsFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, machineInfo.AccountEmail, machineInfo.AccountPassWord,
                machineInfo.MachineGUID, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, machineInfo.ActType, "", machineInfo.Email3);

            CoreStaticMembers.ologger.LogToFile("Load Online Settings", LogActionStatus.Info, LogActionType.Info6);

            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord,
                machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, "");

            CoreStaticMembers.ologger.LogToFile("Send Activation Request to Server", LogActionStatus.Info, LogActionType.Info6);
            ActivationgObj.vSendOnlineHandlerRequest(machineInfo);
        }

        /// <summary>
        /// Does nothing. It is the progress handler shared by all activation handlers.
        /// </summary>
        void ActivationgObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Stores the code for the post-send check in ActivateWithToken. The validation paths also
        /// call it directly to set MACHINE_INFO_EMPTY_DATA.
        /// </summary>
        void ActivationgObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            LastActError = enumErrorCode;
        }

        /// <summary>
        /// Handles the reply to Activate, ActivateWithToken and Signup. After normalising the error
        /// code, a NO_ERROR reply leads it to decrypt a deployment password for token activations,
        /// copy user, account, plan, machine and storage-device values into the settings, derive
        /// the storage type, and save config and user info. It then applies either the server
        /// policy or a default local setup and reports the resulting state. Any exception,
        /// including a missing ErrorCode node, is reported as SETTINGS_ERROR_LOGIN through
        /// _actionComplete.
        /// </summary>
        void ActivationgObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("ENTER ActivationgObj_OnlineHandlerActionCompleteEvent", LogActionStatus.Info, LogActionType.Info6);
                XmlDocument _responseXMLDoc = new XmlDocument();
                _responseXMLDoc.LoadXml(sXMLResponse);

                XmlNode node_ErrorCode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/ErrorCode");

                DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)Convert.ToInt32(node_ErrorCode.InnerText);

                // A seat-limit error defaults to ACTIVATE_ERR_MAX_SEATS_EXCEEDED, and SubErrorCode
                // refines it. An unknown numeric sub code keeps the default, while a non-numeric
                // one throws and ends in SETTINGS_ERROR_LOGIN.
                if (errorCode == DalvoniaErrorCodes.ACTIVATION_ERR_SEAT_LICENSE_EXCEEDED)
                {
                    errorCode = DalvoniaErrorCodes.ACTIVATE_ERR_MAX_SEATS_EXCEEDED;
                    XmlNode subErrorCodeNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/SubErrorCode");

                    if (subErrorCodeNode != null && !string.IsNullOrEmpty(subErrorCodeNode.InnerText))
                    {
                        switch ((SeatsExceededSubError)Convert.ToInt32(subErrorCodeNode.InnerText))
                        {
                            case SeatsExceededSubError.SUB_ERRORCODE_MAX_SEATS_EXCEEDED:
                                errorCode = DalvoniaErrorCodes.ACTIVATE_ERR_MAX_SEATS_EXCEEDED;
                                break;
                            case SeatsExceededSubError.SUB_ERRORCODE_ARCHIVE_MAX_SEATS_EXCEEDED:
                                errorCode = DalvoniaErrorCodes.ACTIVATE_ERR_ARCHIVE_MAX_SEATS_EXCEEDED;
                                break;
                            case SeatsExceededSubError.SUB_ERRORCODE_VAULT_MAX_SEATS_EXCEEDED:
                                errorCode = DalvoniaErrorCodes.ACTIVATE_ERR_V_MAX_SEATS_EXCEEDED;
                                break;
                        }
                    }
                }
                else if (errorCode == DalvoniaErrorCodes.ACTIVATION_ERR_WRONG_USER_OR_PASS)
                {
                    XmlNode blockedNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/BlockedUser");
                    if (blockedNode != null && !string.IsNullOrEmpty(blockedNode.InnerText) && blockedNode.InnerText.ToLowerInvariant().CompareTo("true") == 0)
                    {
                        errorCode = DalvoniaErrorCodes.ACTIVATION_ERR_BLOCKED_USER;
                    }
                    else
                    {
                        // Without a true BlockedUser flag, the code stays wrong-credentials.
                        errorCode = DalvoniaErrorCodes.ACTIVATION_ERR_WRONG_USER_OR_PASS;
                    }
                }

                CoreStaticMembers.ologger.LogToFile("Activation Error Code: " + errorCode.ToString(), LogActionStatus.Info, LogActionType.Info6);

                // Everything from here up to the matching else runs only for a successful reply.
                // Any other code skips all settings changes.
                if (errorCode == DalvoniaErrorCodes.NO_ERROR)
                {
                    if (_activateWithToken)
                    {
                        // For token activations the server may return the account password
                        // encrypted in DeploymentResult. An absent or empty node leaves the
                        // password from the call unchanged.
                        XmlNode depresNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/DeploymentResult");
                        if (depresNode != null)
                        {
                            string pass = depresNode.InnerText;
                            if (!String.IsNullOrEmpty(pass))
                            {
                                string key = String.Empty;

                                try
                                {
                                    // The private key is an RSA key in XML form, read through
                                    // LoadSecureFile from dpk.enc in the application's base
                                    // directory, using the settings' _DK value. A failure here, or
                                    // an empty key, throws and ends the whole callback in
                                    // SETTINGS_ERROR_LOGIN, so none of the settings below are
                                    // written.
                                    Settings.LoadSecureFile(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "dpk.enc"), Settings.GetInstance()._DK, ref key);
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Failed reading DPK", ex);
                                }

                                if (String.IsNullOrEmpty(key))
                                {
                                    throw new Exception("Failed reading DPK. Key is null or empty");
                                }

                                try
                                {
                                    var rsa = new RSACryptoServiceProvider();
                                    rsa.FromXmlString(key);

                                    var ciphertext = Convert.FromBase64String(pass);
                                    // DeploymentResult is Base64 text. Passing false to RSA
                                    // Decrypt selects PKCS#1 v1.5 padding, and the resulting bytes
                                    // are read as UTF-8.
                                    var bytedecryptdata = rsa.Decrypt(ciphertext, false);

                                    string decryptdata = System.Text.Encoding.UTF8.GetString(bytedecryptdata);
                                    if (String.IsNullOrEmpty(decryptdata))
                                    {
                                        throw new Exception("Failed reading DPK DX or its simply empty");
                                    }

                                    pass = decryptdata;

                                    // The decrypted password replaces the one sent with the
                                    // request and is saved to the machine info on disk
                                    // immediately, before any settings are read.
                                    machineInfo.AccountPassWord = pass;
                                    machineInfo.vSaveMachineInfo();
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Failed reading DPK DX", ex);
                                }
                            }
                        }

                    }

                    // Successful reads in the groups below set this to true, and so does the
                    // AccountFlags fallback. SaveUserInfo runs only when it ends true, while
                    // SaveConfig runs on every successful reply.
                    bool saveOnlineSettings = false;

                    //read user info
                    CoreStaticMembers.ologger.LogToFile("Reading user info");
                    // The user group shares one try. The first missing or unparsable required node
                    // (UsedSpace, ColdUsedSpace, IsAdmin or Plan/SubFreq) skips every later field
                    // in the group, including the saveOnlineSettings flag, and the empty catch
                    // swallows the error.
                    if (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User") != null)
                    {
                        try
                        {
                            _settingsObj._OnlineSettings.UsedSpaceUser = ulong.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User/UsedSpace").InnerText);
                            
                            XmlNode node = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User/Capacity");
                            if (node != null)
                            {
                                // Under IsIntelli a capacity of "0" is stored as 1, which later
                                // forces the account total to 0. "-1" becomes 0 in both branches,
                                // and other values are parsed. Example: "0" gives 1 with IsIntelli
                                // and 0 without it.
                                if (_settingsObj.IsIntelli())
                                {
                                    if (node.InnerText == "0")
                                    {
                                        _settingsObj._OnlineSettings.TotalSpaceUser = 1;
                                    }
                                    else
                                    {
                                        _settingsObj._OnlineSettings.TotalSpaceUser = node.InnerText == "-1" ? 0 : ulong.Parse(node.InnerText);
                                    }
                                }
                                else
                                {
                                    _settingsObj._OnlineSettings.TotalSpaceUser = node.InnerText == "-1" ? 0 : ulong.Parse(node.InnerText);
                                }
                            }

                            _settingsObj._OnlineSettings.UsedColdStorageUser = ulong.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User/ColdUsedSpace").InnerText);

                            XmlNode nodeCold = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User/ColdCapacity");
                            if (nodeCold != null)
                            {
                                if (_settingsObj.IsIntelli())
                                {
                                    if (nodeCold.InnerText == "0")
                                    {
                                        _settingsObj._OnlineSettings.TotalColdStorageUser = 1;
                                    }
                                    else
                                    {
                                        _settingsObj._OnlineSettings.TotalColdStorageUser = nodeCold.InnerText == "-1" ? 0 : ulong.Parse(nodeCold.InnerText);
                                    }
                                }
                                else
                                {
                                    _settingsObj._OnlineSettings.TotalColdStorageUser = nodeCold.InnerText == "-1" ? 0 : ulong.Parse(nodeCold.InnerText);
                                }
                            }

                            // IsAdmin must read True or False in any letter case; any other text
                            // throws and skips the rest of the group.
                            _settingsObj._OnlineSettings.IsAdmin = bool.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User/IsAdmin").InnerText);

                            XmlNode allowNonLocalNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User/AllowNonLocalDrives");
                            try
                            {
                                // bool.Parse accepts only True or False, so "1" fails and the app
                                // config value is used instead. There, only "1" enables the
                                // setting, and an empty value disables it.
                                _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup = bool.Parse(allowNonLocalNode.InnerText);
                            }
                            catch (Exception)
                            {
                                string nonLocalSetting = (string)_settingsObj.GetValue("AppConfig:AllowNonLocalDrivesBackup", SettingsType.FLAGS_APP_CONFIG);
                                _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup = (!string.IsNullOrEmpty(nonLocalSetting)) && nonLocalSetting == "1";
                            }

                            if(_settingsObj._OnlineSettings.AllowNonLocalDrivesBackup)
							{
                                // The local drive list is reloaded only when non-local drives are
                                // allowed.
                                LocalDrivesEnumHandler.LoadLocalDrivesList(false);
							}

                            XmlNode allowCustomEncryptionNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User/AllowCustomEncryption");
                            try
                            {
                                // This fallback differs from the one above: an empty app config
                                // value, or "1", enables custom encryption.
                                _settingsObj._OnlineSettings.AllowCustomEncryption = bool.Parse(allowCustomEncryptionNode.InnerText);
                            }
                            catch (Exception)
                            {
                                string customEncryptionSetting = (string)_settingsObj.GetValue("AppConfig:AllowCustomEncryption", SettingsType.FLAGS_APP_CONFIG);
                                _settingsObj._OnlineSettings.AllowCustomEncryption = (String.IsNullOrEmpty(customEncryptionSetting)) || customEncryptionSetting == "1";
                            }

                            // SubFreq "0" marks a trial. The node sits under Plan but is read
                            // inside the user group, so a missing Plan/SubFreq node also stops the
                            // user group.
                            if (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/SubFreq").InnerText == "0")
                            {
                                _settingsObj._OnlineSettings.IsTrial = true;
                            }
                            else
                            {
                                _settingsObj._OnlineSettings.IsTrial = false;
                            }

                            XmlNode regEndNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/RegEndDate");

                            try
                            {
                                // RegEndDate is a UTC file time. A missing node or a bad value
                                // gives DateTime.MaxValue.
                                _settingsObj._OnlineSettings.registrationEndDate = (regEndNode != null) ? DateTime.FromFileTimeUtc(Convert.ToInt64(regEndNode.InnerText)) : DateTime.MaxValue;
                            }
                            catch (Exception)
                            {
                                _settingsObj._OnlineSettings.registrationEndDate = DateTime.MaxValue;
                            }



                            XmlNode planTypeNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Type");
                            if (planTypeNode != null)
                            {
                                // Int32.Parse throws on an empty or non-numeric Type, which skips
                                // the saveOnlineSettings flag and the UserID read below.
                                int planType = Int32.Parse(planTypeNode.InnerText);
                                _settingsObj._OnlineSettings.planType = ((OnlineSettings.PlanType)planType);
                                
                            }

                            // Set only after all required user values have parsed. UserID is
                            // optional and is read after this point.
                            saveOnlineSettings = true;


                            XmlNode userIDNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/User/UserID");
                            // When present, UserID must be an unsigned number, or the parse throws
                            // into the empty catch.
                            if (userIDNode != null)
                            {
                                ulong userID = ulong.Parse(userIDNode.InnerText);
                                _settingsObj._OnlineSettings.UserID = userID;
                            }

                        }
                        catch
                        {
                        }
                    }

                    //read account info
                    CoreStaticMembers.ologger.LogToFile("Reading account info");
                    // Account values are read in separate tries, so each missing node affects only
                    // its own field.
                    if (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account") != null)
                    {
                        try
                        {
                            // Only the account UsedSpace, the ADFS flag and the AccountFlags
                            // fallback mark the user info for saving in this group.
                            _settingsObj._OnlineSettings.UsedSpaceAccount = ulong.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/UsedSpace").InnerText);
                            saveOnlineSettings = true;
                        }
                        catch
                        {
                        }

                        try
                        {
                            AccountManager.AccountFlags accountFlags =
                                (AccountManager.AccountFlags)ulong.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/AccountFlags").InnerText);

                            // HideUpgradeButton is true when the Dalvonia_ULIMITED_USERS bit is
                            // set in AccountFlags, and false when the flags cannot be read.
                            _settingsObj._OnlineSettings.HideUpgradeButton = (accountFlags & AccountManager.AccountFlags.Dalvonia_ULIMITED_USERS) != 0;
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.HideUpgradeButton = false;
                        }
                        
                        try
                        {
                            _settingsObj._OnlineSettings.UsedColdStorageAccount = ulong.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/ColdUsedSpace").InnerText);
                        }
                        catch (Exception)
                        {
                        }

                        XmlNode adfsAccount = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/IsADFSAccount");
                        try
                        {
                            _settingsObj._OnlineSettings.IsADFSAccount = bool.Parse(adfsAccount.InnerText);
                            saveOnlineSettings = true;
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.IsADFSAccount = false;
                        }
                        
                        // IsOCREnabled depends on the IsIntelligentArchive value already held in
                        // the online settings; without it, OCR is forced off.
                        if (_settingsObj._OnlineSettings.IsIntelligentArchive)
                        {
                            try
                            {
                                _settingsObj._OnlineSettings.IsOCREnabled = (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/OCR").InnerText == "1");
                            }
                            catch (Exception)
                            {
                                _settingsObj._OnlineSettings.IsOCREnabled = false;
                            }
                        }
                        else
                        {
                            _settingsObj._OnlineSettings.IsOCREnabled = false;
                        }

                        try
                        {
                            _settingsObj._OnlineSettings.IsMSSQLEnabled = (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/SQL").InnerText == "1");
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.IsMSSQLEnabled = false;
                        }

                        try
                        {
                            // EnableForceCap is compared with "True" case-sensitively, so "true"
                            // or "1" leave capping off.
                            _settingsObj._OnlineSettings.IsCappingEnabled = (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/EnableForceCap").InnerText == "True");
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.IsCappingEnabled = false;
                        }

                        try
                        {
                            // The same AccountFlags text is parsed again, here through
                            // Convert.ToInt64. On failure the flags become NONE, and the user info
                            // is still marked for saving.
                            _settingsObj._OnlineSettings.AccountFlags = (AccountFlagsEnum)Convert.ToInt64(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/AccountFlags").InnerText);
                            CoreStaticMembers.ologger.LogToFile("Account flags: " + _settingsObj._OnlineSettings.AccountFlags.ToString());
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.AccountFlags = AccountFlagsEnum.NONE;
                            saveOnlineSettings = true;
                        }

                        try
                        {
                            // All five extension lists are read before any of them is stored, so
                            // one missing node leaves every NonComp setting unchanged.
                            String non_comp_archives = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/CompressedArchives").InnerText;
                            String non_comp_documents = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/Documents").InnerText;
                            String non_comp_audio = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/Audio").InnerText;
                            String non_comp_images = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/Images").InnerText;
                            String non_comp_video = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/UnCompressionExt/Video").InnerText;

                            _settingsObj._Configurations.NonCompArchives = non_comp_archives;
                            _settingsObj._Configurations.NonCompDocuments = non_comp_documents;
                            _settingsObj._Configurations.NonCompAudio = non_comp_audio;
                            _settingsObj._Configurations.NonCompImages = non_comp_images;
                            _settingsObj._Configurations.NonCompVideo = non_comp_video;
                        }
                        catch (Exception)
                        {
                            
                        }

                        try
                        {
                            String renameExclute = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/RenameExclude").InnerText;
                            // RenameExclude is compared without regard to case. The rename-exclude
                            // XML is regenerated, and the new value stored, only when it differs
                            // from the configured one.
                            if (String.Compare(_settingsObj._Configurations.RenameExclude, renameExclute, true) != 0)
                            {
                                Policy PolicyObj = new Policy();
                                PolicyObj.GenerateAutoExcludeRenameXML(renameExclute);
                                _settingsObj._Configurations.RenameExclude = renameExclute;
                            }
                        }
                        catch (Exception)
                        {
                            
                        }
                    }

                    //read plan
                    CoreStaticMembers.ologger.LogToFile("Reading plan info");
                    // In the plan limits, "-1" maps to ulong.MaxValue for file size and
                    // capacities, and bonus space is added on top. Example: Capacity 100 with
                    // HotBonusSpace 20 gives TotalSpaceAccount 120, while Capacity "-1" keeps
                    // MaxValue and skips the bonus.
                    if (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan") != null)
                    {
                        try
                        {
                            string maxSize = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/MaximumFileSize").InnerText;
                            _settingsObj._OnlineSettings.MaximumFileSize = maxSize == "-1" ? ulong.MaxValue : ulong.Parse(maxSize);
                            saveOnlineSettings = true;
                        }
                        catch (Exception)
                        {
                            // An unreadable maximum file size becomes 0.
                            _settingsObj._OnlineSettings.MaximumFileSize = 0;
                        }
                        try
                        {
                            _settingsObj._OnlineSettings.Mobiles = (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Mobiles").InnerText == "1");
                            saveOnlineSettings = true;
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.Mobiles = false;
                        }
                        try
                        {
                            string capacity = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Capacity").InnerText;
                            // An unreadable Capacity leaves TotalSpaceAccount at its earlier
                            // value, and the bonus below is added to that value.
                            _settingsObj._OnlineSettings.TotalSpaceAccount = capacity == "-1" ? ulong.MaxValue : ulong.Parse(capacity);
                            saveOnlineSettings = true;
                        }
                        catch
                        {
                        }

                        try
                        {
                            string accBonusSpace = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/HotBonusSpace").InnerText ;
                            // The MaxValue check stops the addition from wrapping around. A
                            // missing bonus node throws and leaves the total unchanged.
                            _settingsObj._OnlineSettings.TotalSpaceAccount += (_settingsObj._OnlineSettings.TotalSpaceAccount == ulong.MaxValue) ? 0 : ulong.Parse(accBonusSpace);
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            XmlNode node = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/ColdCapacity");
                            if (node != null)
                            {
                                _settingsObj._OnlineSettings.TotalColdStorageAccount = node.InnerText == "-1" ? ulong.MaxValue : ulong.Parse(node.InnerText);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            string accBonusColdSpace = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/ColdBonusSpace").InnerText ;
                            // Cold bonus space works the same way, on TotalColdStorageAccount.
                            _settingsObj._OnlineSettings.TotalColdStorageAccount += (_settingsObj._OnlineSettings.TotalColdStorageAccount == ulong.MaxValue) ? 0 : ulong.Parse(accBonusColdSpace);
                        }
                        catch (Exception)
                        {
                        }

                        //is archive lite
                        try
                        {
                            XmlNode node = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/Type");
                            if (node != null)
                            {
                                // TotalSpaceAccount is unsigned, so <= 0 means exactly 0: a free
                                // account is an ARCHIVE_LITE plan with no instant capacity after
                                // bonuses. IsPremium counts as true for any positive number and
                                // false when empty.
                                if (Int32.Parse(node.InnerText) == (int)OnlineSettings.PlanType.ARCHIVE_LITE && _settingsObj._OnlineSettings.TotalSpaceAccount <= 0)
                                {
                                    _settingsObj._OnlineSettings.IsFreeAccount = true;

                                    XmlNode premiumNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/IsPremium");
                                    if (premiumNode != null)
                                    {
                                        int isPremium = String.IsNullOrEmpty(premiumNode.InnerText) ? 0 : Int32.Parse(premiumNode.InnerText);
                                        _settingsObj._OnlineSettings.IsPremiumAccount = (isPremium > 0);
                                    }
                                    else
                                    {
                                        _settingsObj._OnlineSettings.IsPremiumAccount = false;
                                    }
                                }
                                else
                                {
                                    _settingsObj._OnlineSettings.IsFreeAccount = false;
                                    _settingsObj._OnlineSettings.IsPremiumAccount = false;
                                }

                                // isHardFlowCloudOnBoarding is true in the settings selection,
                                // signup and fully activated states. Outside those states, a free,
                                // non-premium account gets BackupInterval set to 720, saved at
                                // once.
                                bool isHardFlowCloudOnBoarding = (_settingsObj._State == ActivationState.AS_WAITING_SETTINGS_SELECTION || _settingsObj._State == ActivationState.AS_WAITING_SIGNUP || _settingsObj._State == ActivationState.AS_FULLY_ACTIVATED);
                                if (_settingsObj._OnlineSettings.IsFreeAccount && !_settingsObj._OnlineSettings.IsPremiumAccount && !isHardFlowCloudOnBoarding)
                                {
                                    _settingsObj._Configurations.BackupInterval = 720;
									// Ignore saveOnlineSettings variable.
                                    _settingsObj.SaveConfig();
                                }

                                    
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //read machine info
                    CoreStaticMembers.ologger.LogToFile("Reading machine info");
                    // Machine usage is read only from the first Machine node. UsedSpace and
                    // ColdUsedSpace share one try, and so do the two capacities, so one bad value
                    // skips its pair.
                    if (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine") != null)
                    {
                        try
                        {
                            _settingsObj._OnlineSettings.UsedSpaceMachine = ulong.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/UsedSpace").InnerText);
                            _settingsObj._OnlineSettings.UsedColdStorageMachine = ulong.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/ColdUsedSpace").InnerText);
                            saveOnlineSettings = true;
                        }
                        catch
                        {
                        }
                        try
                        {
                            string strBackupCapacity = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/Capacity").InnerText;
                            // The capacities follow the same rule as the user values: under
                            // IsIntelli "0" becomes 1, and "-1" becomes 0 in both branches.
                            if (_settingsObj.IsIntelli())
                            {
                                if (strBackupCapacity == "0")
                                {
                                    _settingsObj._OnlineSettings.TotalSpaceMachine = 1;
                                }
                                else
                                {
                                    _settingsObj._OnlineSettings.TotalSpaceMachine = strBackupCapacity == "-1" ? 0 : ulong.Parse(strBackupCapacity);
                                }
                            }
                            else
                            {
                                _settingsObj._OnlineSettings.TotalSpaceMachine = strBackupCapacity == "-1" ? 0 : ulong.Parse(strBackupCapacity);
                            }

                            string strColdCapacity = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/ColdCapacity").InnerText;
                            if (_settingsObj.IsIntelli())
                            {
                                if (strColdCapacity == "0")
                                {
                                    _settingsObj._OnlineSettings.TotalColdStorageMachine = 1;
                                }
                                else
                                {
                                    _settingsObj._OnlineSettings.TotalColdStorageMachine = strColdCapacity == "-1" ? 0 : ulong.Parse(strColdCapacity);
                                }
                            }
                            else
                            {
                                _settingsObj._OnlineSettings.TotalColdStorageMachine = strColdCapacity == "-1" ? 0 : ulong.Parse(strColdCapacity);
                            }

                            saveOnlineSettings = true;
                        }
                        catch
                        {
                        }
                    }

                    //read account storage device info
                    if (_settingsObj.IsPolar())
                    {
                        try
                        {
                            // Drives are stored by serial number with their volume info, and a
                            // repeated serial keeps the last value. A device missing either child
                            // throws and stops the loop, keeping the entries added so far.
                            if (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/StorageDevices") != null)
                            {
                                XmlNodeList storageDevicesList = _responseXMLDoc.SelectNodes("OnlineApi/Response/Message/root/Machines/Machine/StorageDevices/StorageDevice");
                                foreach (XmlNode storageDeviceNode in storageDevicesList)
                                {
                                    XmlNode serialNumberNode = storageDeviceNode.SelectSingleNode("SerialNumber");
                                    XmlNode VolumeInfoNode = storageDeviceNode.SelectSingleNode("VolumeInfo");
                                    _settingsObj._OnlineSettings.PolarAllowedDrives[serialNumberNode.InnerText] = VolumeInfoNode.InnerText;
                                }
                            }
                        }
                        catch
                        {
                        }

                        //read account storage device info
                        try
                        {
                            // The slot count, device limit and purchase link fall back to 0, false
                            // and empty respectively when they are missing.
                            _settingsObj._OnlineSettings.PolarAvailableDisksSlots = Int32.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/NumberOfAllowedStorageDevices").InnerText);
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.PolarAvailableDisksSlots = 0;
                        }

                        try
                        {
                            _settingsObj._OnlineSettings.IsStorageDevicesLimited = Boolean.Parse(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Plan/IsStorageDevicesLimited").InnerText);
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.IsStorageDevicesLimited = false;
                        }

                        try
                        {
                            _settingsObj._OnlineSettings.PolarStorageDevicesPurchaseURL = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Account/UpgradeLink").InnerText;
                        }
                        catch (Exception)
                        {
                            _settingsObj._OnlineSettings.PolarStorageDevicesPurchaseURL = "";
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Checking space");
                    // A total of 1 in the user or machine values, which the code above produces
                    // from a "0" capacity under IsIntelli, zeroes the matching account total.
                    // Example: user Capacity "0" gives TotalSpaceUser 1, so TotalSpaceAccount
                    // becomes 0 even if the plan gave 100.
                    if (_settingsObj._OnlineSettings.TotalColdStorageUser == 1 || _settingsObj._OnlineSettings.TotalColdStorageMachine == 1)
                    {
                        _settingsObj._OnlineSettings.TotalColdStorageAccount = 0;
                    }

                    if (_settingsObj._OnlineSettings.TotalSpaceMachine == 1 || _settingsObj._OnlineSettings.TotalSpaceUser == 1)
                    {
                        _settingsObj._OnlineSettings.TotalSpaceAccount = 0;
                    }


                    // With both account totals at 0, the user is marked search-only; this block
                    // only ever assigns true.
                    if (_settingsObj._OnlineSettings.TotalSpaceAccount == 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount == 0)
                    {
                        _settingsObj._OnlineSettings.IsSearchOnlyUser = true;
                    }


                    // StorageType follows which account totals are non-zero. When both are 0, no
                    // branch matches and the configured StorageType is kept.
                    if (_settingsObj._OnlineSettings.TotalSpaceAccount > 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount > 0)
                    {
                        _settingsObj._Configurations.StorageType = (int)StorageType.INSTANT_COLD;
                    }
                    else if (_settingsObj._OnlineSettings.TotalSpaceAccount > 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount <= 0)
                    {
                        _settingsObj._Configurations.StorageType = (int)StorageType.INSTANT;
                    }
                    else if (_settingsObj._OnlineSettings.TotalSpaceAccount <= 0 && _settingsObj._OnlineSettings.TotalColdStorageAccount > 0)
                    {
                        _settingsObj._Configurations.StorageType = (int)StorageType.COLD;
                    }

                    CoreStaticMembers.ologger.LogToFile("Saving config");
                    // SaveConfig runs for every successful reply, while the user info save below
                    // depends on saveOnlineSettings.
                    _settingsObj.SaveConfig();

                    CoreStaticMembers.ologger.LogToFile("Config saved");

                    if (saveOnlineSettings)
                    {
                        CoreStaticMembers.ologger.LogToFile("Saving User info");
                        _settingsObj.SaveUserInfo();
                        CoreStaticMembers.ologger.LogToFile("Saving User info - Done");
                    }

                    // A Policy node under the first Machine means the server supplies a policy.
                    // That policy is applied, the scheduled tasks are brought in line with the
                    // resulting configuration, and the machine is marked as having a policy.
                    // Without one, a default local setup is built instead.
                    if (_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/Policy") != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("User Has Policy from server", LogActionStatus.Info, LogActionType.Info6);
                        XmlDocument NewPolicyXML = new XmlDocument();
                        // The Policy element is copied into its own document, so ApplyPolicy and
                        // the XPath reads below work with Policy as the root.
                        NewPolicyXML.LoadXml(_responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/root/Machines/Machine/Policy").OuterXml);
                        Policy PolicyObj = new Policy();
                        PolicyObj.ApplyPolicy(NewPolicyXML, false, false);

                        // The registry is updated from the configuration as ApplyPolicy left it.
                        Policy.ApplyOnRegistry(_settingsObj._Configurations.AllowBackupMarkers, _settingsObj._Configurations.EnableContextMenu);

                        // The task names come from app config, and ToString requires each of them
                        // to be set.
                        string scheduleName = _settingsObj.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName",
                       SettingsType.FLAGS_APP_CONFIG).ToString();

                        string endScheduleName = _settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName",
                            SettingsType.FLAGS_APP_CONFIG).ToString();

                        string StartThrottlingName = _settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName",
                            SettingsType.FLAGS_APP_CONFIG).ToString();

                        string EndThrottlingName = _settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName",
                            SettingsType.FLAGS_APP_CONFIG).ToString();

                        // In branded builds, the product name replaces Dalvonia in all four task
                        // names, so the tasks removed are the ones created under that name.
                        if (_settingsObj._brandingVars.IsBranded)
                        {
                            scheduleName = scheduleName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            endScheduleName = endScheduleName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            StartThrottlingName = StartThrottlingName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                            EndThrottlingName = EndThrottlingName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                        }

                        // Timed throttling gets start and end throttle tasks. When throttling is
                        // off or not timed, both throttle tasks are removed by name.
                        if (_settingsObj._Configurations.ThrottleEnabled)
                        {
                            if (_settingsObj._Configurations.EnableTimedThrottling)
                            {
                                Scheduler.WindowsTaskScheduler.StartThrottleInstance.vSetWindowsThrottleScheduler(true);
                                Scheduler.WindowsTaskScheduler.EndThrottleInstance.vSetWindowsThrottleScheduler(false);
                            }
                            else
                            {
                                // No scheduled throttling.
                                Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(StartThrottlingName);
                                Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(EndThrottlingName);
                            }
                        }
                        else
                        {
                            // Throttling is not enabled.
                            Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(StartThrottlingName);
                            Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(EndThrottlingName);
                        }

                        // When EnableBackupInterval is set, both schedule tasks are removed.
                        // Otherwise the start task is set, and the end task is set only when
                        // ScheduleEndTime is 0 or more; if not, the end task is removed.
                        if (_settingsObj._Configurations.EnableBackupInterval)
                        {
                            Scheduler.WindowsTaskScheduler.StartBackupInstance.vRemoveTask(scheduleName);
                            Scheduler.WindowsTaskScheduler.EndBackupInstance.vRemoveTask(endScheduleName);
                        }
                        else
                        {
                            if (_settingsObj._Configurations.ScheduleEndTime >= 0)
                            {
                                Scheduler.WindowsTaskScheduler.EndBackupInstance.vSetWindowsScheduler(false);
                            }
                            else
                            {
                                Scheduler.WindowsTaskScheduler.EndBackupInstance.vRemoveTask(endScheduleName);
                            }

                            Scheduler.WindowsTaskScheduler.StartBackupInstance.vSetWindowsScheduler(true);
                        }


                        // bIsHasPolicy is saved with the machine info before the passcode,
                        // uninstall and encryption steps, so it persists even when a later step
                        // returns early.
                        machineInfo.bIsHasPolicy = true;

                        CoreStaticMembers.ologger.LogToFile("Saving Machine info (ActivationgObj_OnlineHandlerActionCompleteEvent)");
                        machineInfo.vSaveMachineInfo();

                        try
                        {
                            XmlNode EnableClientPasscode = NewPolicyXML.SelectSingleNode("Policy/Settings/EnableClientPasscode");
                            // Passcode changes apply only when EnableClientPasscode is "1". Then a
                            // non-empty ClientPasscode creates the entry, and an empty or missing
                            // one removes it. Any other value leaves the entry as it is.
                            if (EnableClientPasscode != null && EnableClientPasscode.InnerText == "1")
                            {
                                XmlNode ClientPasscode = NewPolicyXML.SelectSingleNode("Policy/Settings/ClientPasscode");
                                if (ClientPasscode != null && !string.IsNullOrEmpty(ClientPasscode.InnerText))
                                {

                                    Policy.CreatePassCodeEntry(ClientPasscode.InnerText, false);
                                }
                                else
                                {
                                    Policy.RemovePassCodeEntry();
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }

                        try
                        {
                            XmlNode EnableUninstallingDalvonia = NewPolicyXML.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");
                            if (EnableUninstallingDalvonia != null)
                            {
                                // A value of "0" creates the uninstall lock, and any other value
                                // removes it. A missing node leaves it unchanged.
                                if (EnableUninstallingDalvonia.InnerText == "0")
                                {
                                    Policy.CreateUninstallLock();
                                }
                                else
                                {
                                    Policy.RemoveUninstallLock();
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }

                        try
                        {
                            XmlNode AllowEncryptionPassword = NewPolicyXML.SelectSingleNode("Policy/Settings/AllowEncryptionPassword");

                            // When the policy allows an encryption password, EK_REQUIRED is
                            // reported and the method returns without setting AS_FULLY_ACTIVATED.
                            if (AllowEncryptionPassword != null && AllowEncryptionPassword.InnerText == "1")
                            {
                                _actionComplete(DalvoniaErrorCodes.ACTIVATION_BY_POLICY_STATE_SUCCESS_EK_REQUIRED, null);
                                return;
                            }
                        }
                        catch (Exception)
                        {

                        }

                        // If SetState returns false, the code throws, and the outer catch turns
                        // that into SETTINGS_ERROR_LOGIN.
                        if (_settingsObj.SetState(ActivationState.AS_FULLY_ACTIVATED))
                        {
                            _actionComplete(DalvoniaErrorCodes.ACTIVATION_BY_POLICY_STATE_SUCCESS, null);
                        }
                        else
                        {
                            throw new Exception("Failed to set Fully Activated state");
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogToFile("Entering machine lock");
                        // Holds Settings._machineInfoLock across the read, edit and write of the
                        // temp credentials file, so other holders of that lock cannot interleave
                        // with it.
                        lock (Settings._machineInfoLock)
                        {
                            CoreStaticMembers.ologger.LogToFile("User Has NO Policy from server", LogActionStatus.Info, LogActionType.Info6);
                            XmlDocument Machine = new XmlDocument();
                            string data = string.Empty;

                            CoreStaticMembers.ologger.LogToFile("Loading temp credential files", LogActionStatus.Info, LogActionType.Info6);
                            // The file is read with the settings' _MK value. Empty content throws,
                            // and so does a file without a MachineInfo/IsHasPolicy node, since
                            // InnerText is then set on null.
                            Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref data);
                            if (string.IsNullOrEmpty(data))
                            {
                                throw new Exception("Failed to load temp credential file");
                            }
                            CoreStaticMembers.ologger.LogToFile("setting temp credential files", LogActionStatus.Info, LogActionType.Info6);
                            // IsHasPolicy is set to "0" in the saved credentials, because the
                            // server sent no policy.
                            Machine.LoadXml(data);
                            Machine.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText = "0";

                            CoreStaticMembers.ologger.LogToFile("Saving temp credential files", LogActionStatus.Info, LogActionType.Info6);
                            Settings.SaveSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, Machine.InnerXml);
                        }

                        CoreStaticMembers.ologger.LogToFile("Writing Dummy Policy files", LogActionStatus.Info, LogActionType.Info6);
                        // A placeholder Policy document is written first.
                        // ApplyPolicyScheduledTasks later loads PolicyXMLPath, so the file must
                        // exist before a local policy is applied.
                        StreamWriter _StreamWriter = new StreamWriter(_settingsObj._DalvoniaPaths.PolicyXMLPath, false);
                        _StreamWriter.WriteLine("<Policy></Policy>");
                        _StreamWriter.Close();
                        CoreStaticMembers.ologger.LogToFile("Applying Policy settings", LogActionStatus.Info, LogActionType.Info6);
                        Policy PolicyObj = new Policy();
                        // The settings are applied while the placeholder policy is in place.
                        PolicyObj.ApplySettingsonPolicy();

                        CoreStaticMembers.ologger.LogToFile("Copying Auto Exclude", LogActionStatus.Info, LogActionType.Info6);
                        // The template paths are built by plain concatenation, so RootDirectory
                        // must end with a path separator. The copies overwrite existing files.
                        ZlpIOHelper.CopyFile(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml", _settingsObj._DalvoniaPaths.AutoExcludeXMLPath, true);
                        CoreStaticMembers.ologger.LogToFile("Copying Rules", LogActionStatus.Info, LogActionType.Info6);
                        ZlpIOHelper.CopyFile(_settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath, true);
                        CoreStaticMembers.ologger.LogToFile("Copying Smart Selection", LogActionStatus.Info, LogActionType.Info6);
                        ZlpIOHelper.CopyFile(_settingsObj._DalvoniaPaths.RootDirectory + "SmartSelection.xml", _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml", true);

                        XmlDocument objAutoExclude = new XmlDocument();

                        CoreStaticMembers.ologger.LogToFile("Loading Auto Exclude from root", LogActionStatus.Info, LogActionType.Info6);
                        // The auto-exclude template in the root directory drives
                        // GenerateAutoExcludeXML, which writes the job's auto-exclude file.
                        objAutoExclude.Load(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml");

                        CoreStaticMembers.ologger.LogToFile("Generating Auto Exclude from template", LogActionStatus.Info, LogActionType.Info6);
                        PolicyObj.GenerateAutoExcludeXML(objAutoExclude, _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);

                        bool bPolicyAppliedOnActivation = false;
                        // An optional policy.xml next to the templates is applied as the local
                        // policy. For a free account, or a branded build with no instant capacity,
                        // it is applied with search-only forced.
                        string sPolicyFile = (ZlpPathHelper.Combine(_settingsObj._DalvoniaPaths.RootDirectory, @"policy.xml"));
                        if (ZlpIOHelper.FileExists(sPolicyFile))
                        {
                            try
                            {
                                bool bForceSearchOnly = _settingsObj._OnlineSettings.IsFreeAccount || (Settings.GetInstance()._brandingVars.IsBranded && _settingsObj._OnlineSettings.TotalSpaceAccount == 0);

                                XmlDocument policyDocument = new XmlDocument();
                                policyDocument.Load(sPolicyFile);

                                Policy policyObj = new Policy();
                                policyObj.ApplyPolicy(policyDocument, true, bForceSearchOnly);

                                // This call runs before the save below, while PolicyXMLPath still
                                // holds the placeholder that ApplyPolicyScheduledTasks loads.
                                ApplyPolicyScheduledTasks(policyDocument);

                                policyDocument.Save(_settingsObj._DalvoniaPaths.PolicyXMLPath);

                                _actionComplete(DalvoniaErrorCodes.ACTIVATION_BY_POLICY_STATE_SUCCESS, null);
                                bPolicyAppliedOnActivation = true;
                            }
                            catch (Exception ex)
                            {
                                // A failure while applying the local policy is logged, and control
                                // falls through to the data selection state below.
                                CoreStaticMembers.ologger.LogException("Failed activating with local policy, will switch to manual selection", ex);
                            }
                        }

                        // Without an applied local policy, the machine moves to
                        // AS_WAITING_DATA_SELECTION and the UI receives the data selection code.
                        if (!bPolicyAppliedOnActivation)
                        {
                            CoreStaticMembers.ologger.LogToFile("Saving Machine info (ActivationgObj_OnlineHandlerActionCompleteEvent), Settings state: PendingDataSelection");
                            if (_settingsObj.SetState(ActivationState.AS_WAITING_DATA_SELECTION))
                            {
                                _actionComplete(DalvoniaErrorCodes.GET_ACTIVATION_SUCCESS_DATA_SELECTION, null);
                            }
                            else
                            {
                                throw new Exception("Failed to set Pending Data selection state");
                            }
                        }
                    }
                }
                else
                {
                    // Non-success codes are passed on through _actionComplete with a dictionary
                    // that is empty, except for an ADFS token when one is present.
                    Dictionary<string, string> responseParams = new Dictionary<string, string>();
                    if (errorCode == DalvoniaErrorCodes.ACTIVATION_ERR_LAST_MILE_ENFORCE_ADFS)
                    {
                        XmlNode tokenNode = _responseXMLDoc.SelectSingleNode("OnlineApi/Response/Message/ADToken");
                        if (tokenNode != null && !string.IsNullOrEmpty(tokenNode.InnerText))
                        {
                            responseParams.Add("Token", tokenNode.InnerText);
                        }
                    }

                    _actionComplete(errorCode, responseParams);
                }
            }
            catch (Exception ex)
            {
                // Every exception from this callback, whether from decryption, parsing or a state
                // change, is reported as SETTINGS_ERROR_LOGIN through _actionComplete, not
                // _actionError.
                CoreStaticMembers.ologger.LogException("Activation :: " + ex.Message, ex);
                _actionComplete(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, null);
            }
        }

        /// <summary>
        /// Copies the throttle and schedule values from a policy document into the configuration
        /// and updates the Windows scheduled tasks to match. The ThrottleEnabled,
        /// EnableTimedThrottling, and throttle speed, start and end nodes are required; a missing
        /// one throws to the caller. The existing file at PolicyXMLPath must load as XML, or Load
        /// throws before anything is changed.
        /// </summary>
        public void ApplyPolicyScheduledTasks(XmlDocument NewPolicyXML)
        {
            Settings settings = Settings.GetInstance();
            XmlDocument OldPolicyXML = new XmlDocument();
            OldPolicyXML.Load(settings._DalvoniaPaths.PolicyXMLPath);

            bool bNewThrottleEnabled = (NewPolicyXML.SelectSingleNode("Policy/Settings/ThrottleEnabled").InnerText == "1");
            bool bNewEnableTimedThrottling = (NewPolicyXML.SelectSingleNode("Policy/Settings/EnableTimedThrottling").InnerText == "1");

            CoreStaticMembers.ologger.LogToFile("Throttle settings change detected");

            settings._Configurations.ThrottleEnabled = (NewPolicyXML.SelectSingleNode("Policy/Settings/ThrottleEnabled").InnerText == "1");
            settings._Configurations.EnableTimedThrottling = (NewPolicyXML.SelectSingleNode("Policy/Settings/EnableTimedThrottling").InnerText == "1");
            // The throttle speed and times are stored as integers. The times are treated as
            // minutes after midnight, since the window check below compares them with hour times
            // 60 plus minute.
            settings._Configurations.ThrottleSpeedBytes = Convert.ToInt32(NewPolicyXML.SelectSingleNode("Policy/Settings/ThrottleSpeedBytes").InnerText);
            settings._Configurations.ThrottleStartTime = Convert.ToInt32(NewPolicyXML.SelectSingleNode("Policy/Settings/ThrottleStartTime").InnerText);
            settings._Configurations.ThrottleEndTime = Convert.ToInt32(NewPolicyXML.SelectSingleNode("Policy/Settings/ThrottleEndTime").InnerText);

            string StartThrottlingName = settings.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName",
                 SettingsType.FLAGS_APP_CONFIG).ToString();
            string EndThrottlingName = settings.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName",
                 SettingsType.FLAGS_APP_CONFIG).ToString();

            if (settings._brandingVars.IsBranded)
            {
                StartThrottlingName = StartThrottlingName.Replace("Dalvonia", settings._brandingVars.ProductName);
                EndThrottlingName = EndThrottlingName.Replace("Dalvonia", settings._brandingVars.ProductName);
            }

            // Throttle tasks are set only when throttling is both enabled and timed. Otherwise
            // this method leaves the throttle tasks and IsThrottleEnabledNow as they were.
            if (bNewThrottleEnabled && bNewEnableTimedThrottling)
            {
                Scheduler.WindowsTaskScheduler.StartThrottleInstance.vSetWindowsThrottleScheduler(true);
                Scheduler.WindowsTaskScheduler.EndThrottleInstance.vSetWindowsThrottleScheduler(false);

                // Define whether throttling should be enabled or not now.
                DateTime dtNow = DateTime.Now;
                // The current local time expressed in minutes after midnight, from 0 to 1439.
                int iNowMin = dtNow.Hour * 60 + dtNow.Minute;
                int iStartMin = settings._Configurations.ThrottleStartTime;
                // A window that crosses midnight is unrolled into one range by adding a day (1440
                // minutes) to the end time, and also to now when now falls before the start.
                // Example: start 1320, end 360 and now 60 become end 1800 and now 1500, which lies
                // between 1320 and 1800, so throttling is on now.
                int iEndMin = settings._Configurations.ThrottleEndTime;

                // Verify correct throttling time frame.
                if (iStartMin > iEndMin)
                {
                    iEndMin += 1440;
                    if (iNowMin < iStartMin)
                    {
                        iNowMin += 1440;
                    }
                }

                // Check if throttle speed should be enabled at the moment or not.
                if (iEndMin > iNowMin && iNowMin > iStartMin)
                {
                    // Both bounds are exclusive, so at exactly the start or end minute throttling
                    // counts as off.
                    settings._Configurations.IsThrottleEnabledNow = true;
                }
                else
                {
                    settings._Configurations.IsThrottleEnabledNow = false;
                }
            }

            XmlNode EnableBackupIntervalNode = NewPolicyXML.SelectSingleNode("Policy/Settings/EnableBackupInterval");
            // A missing EnableBackupInterval node counts as off, which leads to the fixed schedule
            // path below.
            bool bNewEnableBackupInterval = (EnableBackupIntervalNode != null && EnableBackupIntervalNode.InnerText == "1");

            CoreStaticMembers.ologger.LogToFile("Schedule settings change detected");

            // Only the fixed schedule path changes anything. With interval backups on, the
            // schedule values, tasks and power actions are left as they were.
            if (!bNewEnableBackupInterval)
            {
                // ScheduleStartTime and ScheduleDays are required on this path, and the start task
                // is set right after they are stored.
                settings._Configurations.ScheduleStartTime = Convert.ToInt32(NewPolicyXML.SelectSingleNode("Policy/Settings/ScheduleStartTime").InnerText);
                settings._Configurations.ScheduleDays = Convert.ToInt32(NewPolicyXML.SelectSingleNode("Policy/Settings/ScheduleDays").InnerText);
                Scheduler.WindowsTaskScheduler.StartBackupInstance.vSetWindowsScheduler(true);

                // A ScheduleEndTime of "-1" keeps the earlier configured end time and leaves the
                // end task alone. Failures while setting the end task are ignored.
                if (NewPolicyXML.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != "-1")
                {
                    settings._Configurations.ScheduleEndTime = Convert.ToInt32(NewPolicyXML.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText);
                    try
                    {
                        Scheduler.WindowsTaskScheduler.EndBackupInstance.vSetWindowsScheduler(false);
                    }
                    catch { }
                }

                try
                {
                    // The power action and force-close values default to false and 0 when they are
                    // missing or unreadable.
                    XmlNode postBackupPowerActions = NewPolicyXML.SelectSingleNode("Policy/Settings/PostBackupPowerActions");
                    bool bPostBackupPowerActions = (postBackupPowerActions != null && postBackupPowerActions.InnerText == "1");
                    settings._Configurations.PostBackupPowerActions = bPostBackupPowerActions;
                }
                catch (Exception)
                {
                    settings._Configurations.PostBackupPowerActions = false;
                }

                try
                {
                    settings._Configurations.BackupPowerActionsType = Convert.ToInt32(NewPolicyXML.SelectSingleNode("Policy/Settings/BackupPowerActionsType").InnerText); 
                }
                catch (Exception)
                {
                    settings._Configurations.BackupPowerActionsType = 0;
                }

                try
                {
                    XmlNode forceCloseCtrl = NewPolicyXML.SelectSingleNode("Policy/Settings/ForceClose");
                    bool bForceClose = (forceCloseCtrl != null && forceCloseCtrl.InnerText == "1");
                    settings._Configurations.ForceClose = bForceClose;
                }
                catch (Exception)
                {
                    settings._Configurations.ForceClose = false;
                }
            }
        }

        /// <summary>
        /// Writes a COFMileStone value of "1" once under this product's uninstall key in HKLM; an
        /// existing value is left as it is. It does nothing on a Mac, when machine info cannot be
        /// loaded, or when no account email is saved. Registry failures, such as lacking write
        /// access to HKLM, are logged rather than thrown.
        /// </summary>
        public static void WriteCOFMileStone()
        {
            if (Platform.IsMacRunning())
            {
                return;
            }
            MachineInfo machineInfo = new MachineInfo();
            if (!machineInfo.bloadMachineInfoFromDisk())
            {
                return;
            }
            if (String.IsNullOrEmpty(machineInfo.AccountEmail))
            {
                return;
            }
            Settings.GetInstance();
            // The subkey name is a fixed literal, and branding does not change it.
            String appName = "Dalvonia2";
            try
            {
                Microsoft.Win32.RegistryKey LocalMachineKey = Microsoft.Win32.Registry.LocalMachine;
                // The key is opened writable and created when absent. A null result from
                // CreateSubKey is logged and ends the method.
                Microsoft.Win32.RegistryKey UninstallKey = LocalMachineKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appName, true);
                if (UninstallKey == null)
                {
                    UninstallKey = LocalMachineKey.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appName);
                    if (UninstallKey == null)
                    {
                        CoreStaticMembers.ologger.LogError("Failed creating uninstall key in registry");
                        return;
                    }
                }

                // Checking for null first keeps an existing value from being overwritten, whatever
                // it holds.
                if (UninstallKey.GetValue("COFMileStone") == null)
                {
                    UninstallKey.SetValue("COFMileStone", "1");
                }

                if (UninstallKey != null)
                {
                    UninstallKey.Close();
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception while saving COFMileStone in registry");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
            }
        }
        #endregion
    }
}
