/*
 * Lists the contents of a cloud folder for browsing, one page at a time. GetFilesList normalises
 * the path, resets the paging state and sends a MetaFunction ListFiles request built from the
 * account, path, page index and limit. Each response is parsed into FileInfoItem entries, which
 * are appended to _Files. While the server reports IsThereMore, the handler raises its private
 * request event to fetch the next page with an incremented _Index. Only when no pages remain does
 * it raise eventViewFilesComplete, once, with the whole list. SetSettings must be called before
 * GetFilesList, otherwise the send throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalvonia.CommonTypes;
using System.Xml;
using LanreNor;
using System.IO;

namespace Dalvonia
{
    /// <summary>
    /// class for handling listing a directory files in cloud
    /// </summary>
    public class ListFilesForView : OnlineHandlerBase
    {
        #region Eiditing preview
        /// <summary>
        /// One listed entry. FilePath is the browse path joined with the server path using forward
        /// slashes, and modDate stays DateTime.MinValue for folders or when no usable date was
        /// sent.
        /// </summary>
        public class FileInfoItem
        {
            public string FilePath = string.Empty;
            public long FileSize = 0;
            public DateTime modDate = DateTime.MinValue;
            public Dalvonia.BackupManager.FileFlags.FlagsNumbers fileFlags;
        }


        /// <summary>
        /// Raised once per listing, after the final page, with the error code, the normalised
        /// browse path and the accumulated items.
        /// </summary>
        public delegate void ListViewFilesComplete(LanreNor.DalvoniaErrorCodes code, string sCurrentPath, List<FileInfoItem> items);
        public event ListViewFilesComplete eventViewFilesComplete;
        private string _PathToBrowse = string.Empty;
        private bool _bIsColdStorage;
        private bool _isMobile;
        private bool _isGCloud;
        private string _sourceMachineGUID = "";
        private string _restoreToken = "";
        /// <summary>
        /// Page size, sent as Limit on every request of a listing.
        /// </summary>
        private long _Limit = 1000;
        /// <summary>
        /// Sent as Index; GetFilesList resets it to 0 and each further page request raises it by
        /// one.
        /// </summary>
        private long _Index = 0;
        /// <summary>
        /// Accumulates entries across pages. The same list instance is passed to
        /// eventViewFilesComplete and is cleared by the next GetFilesList, so a subscriber that
        /// keeps it will see it change.
        /// </summary>
        private List<FileInfoItem> _Files = new List<FileInfoItem>();
        /// <summary>
        /// Machine used for follow-up page requests; when null, the first response is reported as
        /// complete even if the server says more remain.
        /// </summary>
        private MachineInfo _info;

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        private Settings thisSettings;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // SetSettings must have been called first, because the settings document for the call
            // is built from thisSettings.
            if (thisSettings == null)
            {
                throw new Exception("Invalid Setttings specified");
            }
            // The action XML is rebuilt on every send, so each page request carries the current
            // _Index.
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(thisSettings, false, false), xDocCreateListFilesViewsActionXML(oMachineInfo) }, true);
        }



        /// <summary>
        /// sets the path to browse
        /// </summary>
        /// <param name="sPath"></param>
        public void GetFilesList(MachineInfo Info, string sPath, bool bIsColdStorage, bool forceColdStorage, bool isMobile, bool isGCloud, string sourceMachineGUID = "", string restoreToken = "")
        {
            // A null path becomes empty so the replacements below do not throw.
            if (string.IsNullOrEmpty(sPath))
            {
                sPath = string.Empty;
            }
            // Normalisation example: "C:\Users\a" becomes "C/Users/a". This form is stored, sent
            // as Path and used as the prefix of each returned entry.
            sPath = sPath.Replace(":", "");
            sPath = sPath.Replace('\\', '/');
            _PathToBrowse = sPath;
            // Cold storage is chosen when the normalised path begins with "Cold Storage" or
            // "Storage", or when forceColdStorage is set.
            if ((sPath.StartsWith("Cold Storage") || sPath.StartsWith("Storage")) | forceColdStorage)
            {
                _bIsColdStorage = true;
            }
            else
            {
                _bIsColdStorage = false;
            }
            // Paging state is reset before any request so a new listing does not append to a
            // previous one.
            _Files.Clear();
            _info = Info;
            this._Index = 0;
            this._isMobile = isMobile;
            this._isGCloud = isGCloud;
            _sourceMachineGUID = sourceMachineGUID;
            _restoreToken = restoreToken;
            // Each handler is removed before it is added, so repeated listings on one instance
            // keep exactly one subscription and one page callback; removing a handler that is not
            // attached does nothing.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
            _delSendReq -= new SendRequestDel(this.vSendOnlineHandlerRequest);
            oDalvoniaManager.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
            _delSendReq += new SendRequestDel(this.vSendOnlineHandlerRequest);
            vSendOnlineHandlerRequest(Info);

        }

        private void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }



        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        delegate void SendRequestDel(MachineInfo info);
        /// <summary>
        /// Private event holding vSendOnlineHandlerRequest, so the response handler can request the
        /// next page asynchronously through BeginInvoke.
        /// </summary>
        private event SendRequestDel _delSendReq;

        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Parse xml
            try
            {
                XmlDocument xDocResult = new XmlDocument();
                xDocResult.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes eErrorCode = DalvoniaErrorCodes.NoError;

                // Get the error code
                System.Xml.XmlNode xNodeErrorCode = xDocResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                System.Xml.XmlNode xNodeErrorDesc = xDocResult.SelectSingleNode("/OnlineApi/Response/Message");

                // A missing ErrorCode is treated as success. A non-zero code raises the error
                // event with the Message text, or an empty string, and stops parsing.
                if (xNodeErrorCode != null)
                {
                    // Convert to Enum
                    eErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNodeErrorCode.InnerText);
                    if (eErrorCode != DalvoniaErrorCodes.NoError)
                    {
                        OnlineHandlerErrorEvent(eErrorCode, xNodeErrorDesc != null ? xNodeErrorDesc.InnerText : "");
                        return;
                    }
                }
                // If the Files element or its IsThereMore attribute is absent, the resulting
                // exception is caught by the outer handler and reported as RequestFailed.
                XmlNode xNodes = xDocResult.SelectSingleNode("/OnlineApi/Response/Message/Files");
                bool m_IsThereMore = false;
                m_IsThereMore = Convert.ToBoolean(xNodes.Attributes.GetNamedItem("IsThereMore").Value);
                foreach (XmlNode xNodeFile in xNodes.SelectNodes("File"))
                {
                    // Each entry is parsed in its own try, so a malformed node is logged with its
                    // XML and skipped while the rest of the page is kept.
                    try
                    {
                        FileInfoItem item = new FileInfoItem();
                        string sCurrentFilePath = xNodeFile.Attributes.GetNamedItem("Path").Value;
                        string absolutePath = "";
                        try
                        {
                            // If Combine throws, the fallback joins the browse path and the entry
                            // path with a slash instead.
                            absolutePath = ZetaLongPaths.ZlpPathHelper.Combine(_PathToBrowse, sCurrentFilePath);
                        }
                        catch (Exception ex)
                        {
                            absolutePath = string.Format("{0}/{1}", _PathToBrowse, sCurrentFilePath);
                        }
                        absolutePath = absolutePath.Replace('\\', '/');
                       
                        // For mobile listings, an entry whose full path contains a separator is
                        // kept only when it matches the allowed mobile path pattern; an entry
                        // without a separator is kept unchecked.
                        if (_isMobile && (absolutePath.Contains(Path.AltDirectorySeparatorChar.ToString()) || absolutePath.Contains(Path.DirectorySeparatorChar.ToString())))
                        {
                            if (!RestoreManager.MobilePathPatterns.AllowedMobilePaths.IsMatch(absolutePath))
                            {
                                continue;
                            }
                        }
                         // For GCloud the first path segment is dropped before the pattern check.
                         // For example, "Drive/Photos/a.jpg" is checked as "Photos/a.jpg", while
                         // "Drive/a.jpg" becomes "a.jpg", has no separator and is kept without a
                         // check.
                         if (_isGCloud)
                        {
                            string tempAbsolutePath = absolutePath;
                             if(tempAbsolutePath.Contains(Path.AltDirectorySeparatorChar.ToString())){
                                 tempAbsolutePath = tempAbsolutePath.Remove(0, tempAbsolutePath.IndexOf(Path.AltDirectorySeparatorChar) + 1);
                             }else if(tempAbsolutePath.Contains(Path.DirectorySeparatorChar.ToString())){
                                 tempAbsolutePath = tempAbsolutePath.Remove(0, tempAbsolutePath.IndexOf(Path.DirectorySeparatorChar) + 1);
 
                             }
                             if (tempAbsolutePath.Contains(Path.AltDirectorySeparatorChar.ToString()) || tempAbsolutePath.Contains(Path.DirectorySeparatorChar.ToString()))
                             {
                                 if (!RestoreManager.MobilePathPatterns.AllowedMobilePaths.IsMatch(tempAbsolutePath))
                                 {
                                     continue;
                                 }
                             }
                        }
                        item.FilePath = absolutePath;
                        // Entries whose combined path is empty are logged and left out.
                        if (string.IsNullOrEmpty(item.FilePath))
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("File path found empty in result from server, skipping this entry",
                                    GenieLog.LogActionStatus.Error,
                                    GenieLog.LogActionType.DeviceIntegrity);

                            continue;
                        }
                        item.FileSize = Convert.ToInt64(xNodeFile.Attributes.GetNamedItem("Size").Value);
                        try
                        {
                            // M_Date is read as a Windows file time and converted to local time by
                            // DateTime.FromFileTime. A zero or negative value, a missing attribute
                            // or a bad number leaves DateTime.MinValue.
                            long m_Date = Convert.ToInt64(xNodeFile.Attributes.GetNamedItem("M_Date").Value);
                            if (m_Date > 0)
                            {
                                item.modDate = DateTime.FromFileTime(m_Date);
                            }
                        }
                        catch (Exception exc)
                        {
                            item.modDate = DateTime.MinValue;
                        }
                        // Flag is parsed as a number and cast to the flags enum. When the Folder
                        // bit is set, the date is reset to MinValue whatever the server sent.
                        item.fileFlags = (Dalvonia.BackupManager.FileFlags.FlagsNumbers)Convert.ToInt64(xNodeFile.Attributes.GetNamedItem("Flag").Value);
                        if ((item.fileFlags & BackupManager.FileFlags.FlagsNumbers.Folder) == BackupManager.FileFlags.FlagsNumbers.Folder)
                        {
                            // Folder node. 
                            item.modDate = DateTime.MinValue;
                        }

                        _Files.Add(item);
                    }
                    catch (Exception ex)
                    {

                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path",
                        GenieLog.LogActionStatus.Error,
                        GenieLog.LogActionType.Exception);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Returned node: " + xNodeFile.OuterXml,
                            GenieLog.LogActionStatus.Error,
                            GenieLog.LogActionType.Exception);

                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);

                        continue;
                    }
                }
                // The next page is requested only when more pages remain and a machine is known;
                // otherwise the complete event is raised with everything gathered across all
                // pages.
                if (m_IsThereMore && _info != null)
                {
                    // request for next set of files
                    _Index++;
                    // BeginInvoke returns at once, so this handler finishes before the next
                    // request goes out. The next response re-enters this method and keeps
                    // appending to _Files.
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else
                {
                    //fire complete event      
                    eventViewFilesComplete(eErrorCode, _PathToBrowse, _Files);
                }
            }
            catch (Exception ex)
            {
                //log
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation",
                 GenieLog.LogActionStatus.Error,
                 GenieLog.LogActionType.Exception);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult,
                 GenieLog.LogActionStatus.Error,
                 GenieLog.LogActionType.Exception);

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);

                // Any parse failure outside a single entry, such as invalid XML, ends the listing
                // with RequestFailed and an empty message instead of the complete event.
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.RequestFailed, "");

            }


        }
        /// <summary>
        /// creates list files action xml
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <returns></returns>
        private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
        {
            // 1. Create an Xml message document
            // 2. Add Settings for this call

            XmlDocument xDocActionPacket = null;
            try
            {
                Guid sAction = Guid.NewGuid();
                // Call the base function to create the action xml and append the action tag in it
                xDocActionPacket = xmlDocBuildActionHeader("MetaFunction", 1, string.Empty);
                //Append Action tag details
                XmlNode nodAction = xDocActionPacket.SelectSingleNode("OnlineApi/Action");
                // The request details are built as a string and set as this element's inner XML,
                // so they must form well-formed markup; a parse error there is caught below.
                XmlElement xElementClientXml = xDocActionPacket.CreateElement("ClientXml");



                //Sticking the whole xml in as CDATA   
                StringBuilder xDocProductAuthenticationInfo = new StringBuilder();
                
                xDocProductAuthenticationInfo.Append("<Root>");
                xDocProductAuthenticationInfo.Append("<Settings>");
                xDocProductAuthenticationInfo.Append("<Action>ListFiles</Action>");
                // Email and password pass through sEscapeCData before being placed inside CDATA
                // sections.
                xDocProductAuthenticationInfo.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                xDocProductAuthenticationInfo.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                xDocProductAuthenticationInfo.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                xDocProductAuthenticationInfo.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");
                xDocProductAuthenticationInfo.Append("<Path><![CDATA[" + _PathToBrowse + "]]></Path>");
                xDocProductAuthenticationInfo.Append("<IsForColdStorage>" + _bIsColdStorage.ToString() + "</IsForColdStorage>");

                // In system backup mode, a given source machine GUID replaces this machine's GUID,
                // so another machine can be listed. TVDestMachinGUID carries this machine's GUID
                // only when a restore token is present and is empty otherwise.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    // If its storage then get the value of specific machine from the function
                    // otherwise get it from device machine information
                    if (!string.IsNullOrEmpty(_sourceMachineGUID))
                        xDocProductAuthenticationInfo.Append("<GUID><![CDATA[" + _sourceMachineGUID + "]]></GUID>");
                    else
                        xDocProductAuthenticationInfo.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                    xDocProductAuthenticationInfo.Append("<TVDestMachinGUID><![CDATA[" + (!string.IsNullOrEmpty(_restoreToken) ? oMachineInfo.MachineGUID : "") + "]]></TVDestMachinGUID>");
                    xDocProductAuthenticationInfo.Append("<TVRestoreToken><![CDATA[" + _restoreToken + "]]></TVRestoreToken>");
                }
                else
                {
                    xDocProductAuthenticationInfo.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                }

                xDocProductAuthenticationInfo.Append("</Settings>");
                xDocProductAuthenticationInfo.Append("</Root>");
                
                // end credentials

                xElementClientXml.InnerXml = xDocProductAuthenticationInfo.ToString();
                nodAction.AppendChild(xElementClientXml);

            }
            catch (Exception exXmlDocAccActionAsync)
            {
                // On failure the exception is logged and the method returns null or the partly
                // built document.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + exXmlDocAccActionAsync.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.Exception);
            }
            return xDocActionPacket;

        }

        #endregion
        /// <summary>
        /// Returns whether the job parameteres are compatible with policy parameters or not
        /// </summary>
        /// <param name="xNodeData"></param>
        /// <returns></returns>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Listing has no policy constraints, so any job data is accepted.
            return true;
        }
    }
}
