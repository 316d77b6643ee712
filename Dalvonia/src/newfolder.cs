/*
 * Handles a NewFolder online request by subscribing once to the shared manager's events and then
 * passing the manager two XML action documents to prepare. Manager callbacks are relayed to this
 * handler's own events. When an upload completes, the handler also raises a single progress report
 * marked complete. That report is built from the first uploaded file's Base64-decoded name and the
 * total file count. The bEventsSubscribed flag is the only state kept between requests.
 */
using System;
using System.Xml;
using System.Text; 
using LanreNor; 
using ZetaLongPaths; 
using System.Security.Cryptography;
using System.Collections.Generic;
using Xceed.Zip;



namespace Dalvonia
{
    class newfolder : OnlineHandlerBase
    {       
        #region abstract function implementation
        /// <summary>
        /// Stays true after the first request, so repeated requests do not attach the manager
        /// handlers again, which would raise every relayed event once per extra subscription.
        /// </summary>
        private bool bEventsSubscribed = false;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;
        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;
        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                // The flag is set before the handlers are attached, so the whole block runs at
                // most once per instance.
                bEventsSubscribed = true;
                this.oDalvoniaManager.FilesDeDuplicationCheck += oDalvoniaManager_Failednewfolder;
                this.oDalvoniaManager.CheckDeDupQueCompleteEvent += this.oDalvoniaManager_ChecknewfolderCompleteEvent;
                this.oDalvoniaManager.UploadMultiFilesComplete += this.oDalvoniaManager_newfolderComplete;
                this.oDalvoniaManager.WebDeletedFilesCompleteEvent += this.oDalvoniaManager_WebDeletedFilesCompleteEvent;
                this.oDalvoniaManager.UserFlagsUpdateEvent += this.oDalvoniaManager_UserFlagsUpdateEvent;
                this.oDalvoniaManager.ErrorOccurred += this.oDalvoniaManager_ErrorOccurred;

            }
            // The settings document comes first and the NewFolder action second. Both are rebuilt
            // on every call, so a changed temp folder setting is picked up by the next request.
            this.oDalvoniaManager.vPrepareActions(new XmlDocument[] {
                this.xDocCreateSettingsXMLforOMCall(null, false, false),
                this.xDocCreateFolderSyncActionXML()
            }, true);
        }

        private void oDalvoniaManager_UserFlagsUpdateEvent(int nFlags)
        {
            OnlineHandlerUserFlagsUpdatedEvent(nFlags);
        }

        private void oDalvoniaManager_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        private void oDalvoniaManager_ChecknewfolderCompleteEvent()
        {
            // Every de-duplication queue completion is reported with this fixed action name,
            // whatever files were involved.
            OnlineHandlerActionCompleteEvent("newfolderComplete");
        }

        void oDalvoniaManager_Failednewfolder(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer)
        {
            // Passes the manager's arrays through unchanged and adds false as the final argument.
            DeDuplicationFailedEvent(filesName, errorCode, sArrFilesGUIDz, sArrFilesIDzFromServer, false);
        }

        void oDalvoniaManager_newfolderComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("oDalvoniaManager_newfolderComplete - ENTER");
            // The raw upload result is forwarded before the progress report is raised, so
            // listeners see the file list first.
            UploadFilesCompleteEvent(filesName, errorCode);
            BackupProgressInfo bProgInfo;
            // The two branches differ only in nFilesCount. For example, three uploaded files give
            // the first file's name with nFilesCount 3, while one file gives nFilesCount 1.
            if (filesName.Length == 1)
            {
                bProgInfo = new BackupProgressInfo();
                // The uploaded name arrives Base64-encoded. It is decoded to a full path, and then
                // only the final file name is extracted for sFileName.
                bProgInfo.sFullFileName = sDecodeFrom64(filesName[0].sFileName);
                bProgInfo.sFileName = ZlpPathHelper.GetFileNameFromFilePath(bProgInfo.sFullFileName);
                //progress state completed so endpoint will prodessed it
                bProgInfo.enumProgressState = BackupProgressState.ITEM_SUCCESSFULLY_COMPLETE;
                bProgInfo.dFileProgressPercentage = 100.0;
                bProgInfo.nFilesCount = 1;
                OnlineHandlerActionProgressEvent(bProgInfo);
            }
            else
            {
                bProgInfo = new BackupProgressInfo();
                bProgInfo.sFullFileName = sDecodeFrom64(filesName[0].sFileName);
                bProgInfo.sFileName = ZlpPathHelper.GetFileNameFromFilePath(bProgInfo.sFullFileName);
                //progress state completed so endpoint will prodessed it
                bProgInfo.enumProgressState = BackupProgressState.ITEM_SUCCESSFULLY_COMPLETE;
                bProgInfo.dFileProgressPercentage = 100.0;
                bProgInfo.nFilesCount = filesName.Length;
                OnlineHandlerActionProgressEvent(bProgInfo);
            }
        }
        /// <summary>
        /// Converts Base64 text to bytes and reads them as UTF-8. Convert.FromBase64String throws
        /// FormatException if the input is not valid Base64.
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] toEncodeAsBytes
                  = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(toEncodeAsBytes);
        }


        void oDalvoniaManager_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
            
        }

        void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }



        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Policy comparison is not available for this action, so every call throws.
            throw new NotSupportedException();
        }
        #endregion abstract function implementation

        #region private methods

        /// <summary>
        /// Returns null if building the header fails. If a later step fails, it returns the header
        /// document without the temp directory element, and the exception is only logged.
        /// </summary>
        private XmlDocument xDocCreateFolderSyncActionXML()
        {
            XmlDocument xDocActionXml = null;
            try
            {
                xDocActionXml = this.xmlDocBuildActionHeader("NewFolder", 1, "");
                // Depends on the header containing an OnlineApi/Action node. Without it,
                // SelectSingleNode returns null and the AppendChild call below throws, which the
                // catch logs.
                XmlElement xElementActionNode = (XmlElement)xDocActionXml.SelectSingleNode("OnlineApi/Action");
                XmlElement xElementTempDir = xDocActionXml.CreateElement("DeDupTempDirDirectory");
                // The temp folder path is taken from the global settings at build time and written
                // as plain element text.
                xElementTempDir.InnerText = CommonTypes.CoreStaticMembers.oSettings.FoldersTempFolderPath;
                xElementActionNode.AppendChild(xElementTempDir);
            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("newfolder --- xDocCreateFolderSyncActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.log_DANGER, GenieLog.LogActionType.ACT_MACHINE_ADD);
            }

            return xDocActionXml;
        }

        #endregion private methods
    }
}
