using System;
using System.Collections.Generic;
using System.Xml;

using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    // Uploads the files described by the .gsxml documents of an upload directory (the backup
    // cache, a thumbnails folder, or a custom directory such as a system archive's) to the server.
    public class Upload : OnlineHandlerBase
    {
        public delegate void UploadProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isVerify);

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;
        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;
        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;
        public override event ReportSpeedDelegate ReportSpeedEvent;
        public override event SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;
        public event UploadProgressDelegate UploadProgress;

        private bool _bThumbnails;
        private bool _bSystemFiles;
        private string _sUploadDirectory;

        public DateTime LastProgressUpdate { get; private set; }

        public Upload() : this(false, false, "")
        {
        }

        public Upload(bool bThumbnails, bool bSystemFiles, string sUploadDirectory)
        {
            _bThumbnails = bThumbnails;
            _bSystemFiles = bSystemFiles;
            _sUploadDirectory = sUploadDirectory;
            LastProgressUpdate = DateTime.Now;
        }

        public void SetCustomUploadDirectory(string sUploadDirectory)
        {
            _sUploadDirectory = sUploadDirectory;
        }

        // The engine dropped these files from the backup: the one being sent is stopped, and none
        // of them is sent from the queue.
        public void vAbortFile(List<string> lstFilePath)
        {
            oDalvoniaManager.vAbortFiles(lstFilePath);
        }

        // No transfer is going on: the speed starts again from zero.
        public void AbortSpeed()
        {
            _bytesSinceSpeedReport = 0;
            _lastSpeedReport = DateTime.Now;
            if (ReportSpeedEvent != null)
                ReportSpeedEvent(0);
        }

        private bool bEventsSubscribed = false;

        // Sends the files waiting in the upload directory and returns when none is left (then
        // OnlineHandlerActionCompleteEvent), when it is paused or aborted, or on an error of the
        // connection or the account (OnlineHandlerErrorEvent).
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;
                oDalvoniaManager.UploadMultiFilesComplete += oDalvoniaManager_UploadMultiFilesComplete;
                oDalvoniaManager.UploadProgressEvent += oDalvoniaManager_UploadProgressEvent;
                oDalvoniaManager.CheckDeDupQueCompleteEvent += oDalvoniaManager_QueueCompleteEvent;
                oDalvoniaManager.UserFlagsUpdateEvent += oDalvoniaManager_UserFlagsUpdateEvent;
                oDalvoniaManager.WebDeletedFilesCompleteEvent += oDalvoniaManager_WebDeletedFilesCompleteEvent;
                oDalvoniaManager.RemoveDeletedItemEvent += oDalvoniaManager_RemoveDeletedItemEvent;
                oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
            }
            oDalvoniaManager.vResume();
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateUploadActionXML() }, true);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        private string sUploadDirectory()
        {
            if (!string.IsNullOrEmpty(_sUploadDirectory))
                return _sUploadDirectory;
            Settings settings = Settings.GetInstance();
            return _bThumbnails ? settings._DalvoniaPaths.ThumbsCacheFolderPath : settings._DalvoniaPaths.BackupCacheDirectory;
        }

        private XmlDocument xDocCreateUploadActionXML()
        {
            XmlDocument xDocActionPacket = null;
            try
            {
                xDocActionPacket = xmlDocBuildActionHeader("Upload", 1, "");
                XmlElement node = (XmlElement)xDocActionPacket.SelectSingleNode("OnlineApi/Action");
                XmlElement directoryNode = xDocActionPacket.CreateElement("UploadDirectory");
                directoryNode.InnerText = sUploadDirectory();
                node.AppendChild(directoryNode);
                XmlElement thumbnailsNode = xDocActionPacket.CreateElement("IsThumbnails");
                thumbnailsNode.InnerText = _bThumbnails.ToString();
                node.AppendChild(thumbnailsNode);
                XmlElement systemNode = xDocActionPacket.CreateElement("IsSystemFiles");
                systemNode.InnerText = _bSystemFiles.ToString();
                node.AppendChild(systemNode);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Upload --- xDocCreateUploadActionXML Exception", ex);
            }
            return xDocActionPacket;
        }

        private void oDalvoniaManager_UploadMultiFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            LastProgressUpdate = DateTime.Now;
            if (UploadFilesCompleteEvent != null)
                UploadFilesCompleteEvent(filesName, errorCode);
            if (OnlineHandlerActionProgressEvent != null && filesName.Length > 0)
            {
                BackupProgressInfo progressInfo = new BackupProgressInfo();
                progressInfo.sFullFileName = sDecodeFrom64(filesName[filesName.Length - 1].sFileName);
                progressInfo.sFileName = System.IO.Path.GetFileName(progressInfo.sFullFileName);
                progressInfo.enumProgressState = BackupProgressState.ITEM_SUCCESSFULLY_COMPLETE;
                progressInfo.dFileProgressPercentage = 100.0;
                progressInfo.nFilesCount = filesName.Length;
                OnlineHandlerActionProgressEvent(progressInfo);
            }
        }

        private DateTime _lastSpeedReport = DateTime.Now;
        private long _bytesSinceSpeedReport;

        private void oDalvoniaManager_UploadProgressEvent(string sFileName, long lTransferred, long lTotalSize, int nFileCount, long lBytesSinceLastUpdate, ulong lFileID, bool bIsVerify)
        {
            LastProgressUpdate = DateTime.Now;
            if (UploadProgress != null)
                UploadProgress(sFileName, lTransferred, lTotalSize, nFileCount, lBytesSinceLastUpdate, lFileID, bIsVerify);
            if (OnlineHandlerActionProgressEvent != null)
            {
                BackupProgressInfo progressInfo = new BackupProgressInfo();
                progressInfo.sFullFileName = sFileName;
                progressInfo.sFileName = System.IO.Path.GetFileName(sFileName ?? "");
                progressInfo.enumProgressState = BackupProgressState.Uploading;
                progressInfo.dFileProgressPercentage = lTotalSize > 0 ? Math.Min(100.0, lTransferred * 100.0 / lTotalSize) : 100.0;
                progressInfo.nFilesCount = nFileCount;
                OnlineHandlerActionProgressEvent(progressInfo);
            }
            _bytesSinceSpeedReport += lBytesSinceLastUpdate;
            double seconds = (DateTime.Now - _lastSpeedReport).TotalSeconds;
            if (seconds >= 1)
            {
                if (ReportSpeedEvent != null)
                    ReportSpeedEvent(_bytesSinceSpeedReport / seconds);
                _bytesSinceSpeedReport = 0;
                _lastSpeedReport = DateTime.Now;
            }
        }

        private void oDalvoniaManager_QueueCompleteEvent()
        {
            if (OnlineHandlerActionCompleteEvent != null)
                OnlineHandlerActionCompleteEvent("UploadComplete");
        }

        private void oDalvoniaManager_UserFlagsUpdateEvent(int nFlags)
        {
            if (OnlineHandlerUserFlagsUpdatedEvent != null)
                OnlineHandlerUserFlagsUpdatedEvent(nFlags);
        }

        private void oDalvoniaManager_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            if (OnlineHandlerWebDeletedFilesCompleteEvent != null)
                OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        private void oDalvoniaManager_RemoveDeletedItemEvent(string filePath, string guid)
        {
            if (RemoveDeletedItemEvent != null)
                RemoveDeletedItemEvent(filePath, guid);
        }

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private static string sDecodeFrom64(string encodedData)
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedData));
        }
    }

    // Asks the server which of the files waiting in the dedup folder it already holds, and
    // uploads those it lacks (the engine's global dedup pass).
    public class GlobalDeDup : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;
        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;
        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;
        public override event SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;

        private bool bEventsSubscribed = false;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;
                oDalvoniaManager.FilesDeDuplicationCheck += oDalvoniaManager_FilesDeDuplicationCheck;
                oDalvoniaManager.CheckDeDupQueCompleteEvent += oDalvoniaManager_CheckDeDupQueCompleteEvent;
                oDalvoniaManager.UploadMultiFilesComplete += oDalvoniaManager_UploadMultiFilesComplete;
                oDalvoniaManager.WebDeletedFilesCompleteEvent += oDalvoniaManager_WebDeletedFilesCompleteEvent;
                oDalvoniaManager.UserFlagsUpdateEvent += oDalvoniaManager_UserFlagsUpdateEvent;
                oDalvoniaManager.RemoveDeletedItemEvent += oDalvoniaManager_RemoveDeletedItemEvent;
                oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
            }
            oDalvoniaManager.vResume();
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateDeDupActionXML() }, true);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        private XmlDocument xDocCreateDeDupActionXML()
        {
            XmlDocument xDocActionXml = null;
            try
            {
                xDocActionXml = xmlDocBuildActionHeader("CheckDeDuplication", 1, "");
                XmlElement xElementActionNode = (XmlElement)xDocActionXml.SelectSingleNode("OnlineApi/Action");
                XmlElement xElementTempDir = xDocActionXml.CreateElement("DeDupTempDirDirectory");
                xElementTempDir.InnerText = CoreStaticMembers.oSettings.DeDupTempFolderPath;
                xElementActionNode.AppendChild(xElementTempDir);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("GlobalDeDup --- xDocCreateDeDupActionXML Exception", e);
            }
            return xDocActionXml;
        }

        private void oDalvoniaManager_FilesDeDuplicationCheck(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer)
        {
            if (DeDuplicationFailedEvent != null)
                DeDuplicationFailedEvent(filesName, errorCode, sArrFilesGUIDz, sArrFilesIDzFromServer, false);
        }

        private void oDalvoniaManager_CheckDeDupQueCompleteEvent()
        {
            if (OnlineHandlerActionCompleteEvent != null)
                OnlineHandlerActionCompleteEvent("CheckDeDupComplete");
        }

        private void oDalvoniaManager_UploadMultiFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            if (UploadFilesCompleteEvent != null)
                UploadFilesCompleteEvent(filesName, errorCode);
            if (OnlineHandlerActionProgressEvent != null && filesName.Length > 0)
            {
                BackupProgressInfo progressInfo = new BackupProgressInfo();
                progressInfo.sFullFileName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(filesName[filesName.Length - 1].sFileName));
                progressInfo.sFileName = System.IO.Path.GetFileName(progressInfo.sFullFileName);
                progressInfo.enumProgressState = BackupProgressState.ITEM_SUCCESSFULLY_COMPLETE;
                progressInfo.dFileProgressPercentage = 100.0;
                progressInfo.nFilesCount = filesName.Length;
                OnlineHandlerActionProgressEvent(progressInfo);
            }
        }

        private void oDalvoniaManager_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            if (OnlineHandlerWebDeletedFilesCompleteEvent != null)
                OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        private void oDalvoniaManager_UserFlagsUpdateEvent(int nFlags)
        {
            if (OnlineHandlerUserFlagsUpdatedEvent != null)
                OnlineHandlerUserFlagsUpdatedEvent(nFlags);
        }

        private void oDalvoniaManager_RemoveDeletedItemEvent(string filePath, string guid)
        {
            if (RemoveDeletedItemEvent != null)
                RemoveDeletedItemEvent(filePath, guid);
        }

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }
    }
}
