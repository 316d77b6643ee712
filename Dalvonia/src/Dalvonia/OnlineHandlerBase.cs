using System;
using System.Collections.Generic;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    // The base of every online handler: it builds the request documents (settings + action) that
    // DalvoniaManager.DalvoniaOnlineManager sends to the backup server, and declares the events the
    // handlers raise with the server's reply.
    public abstract class OnlineHandlerBase
    {
        public delegate void OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo);
        public delegate void OnlineHandlerActionComplete(string sXMLResponse);
        public delegate void OnlineHandlerError(DalvoniaErrorCodes errorCode, string sXMLResponse);
        public delegate void OnlineHandleDeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public delegate void OnlineHandleRenameFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public delegate void DeDuplicationCheckFailedDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsFolder);
        public delegate void UploadFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode);
        public delegate void OnlineHandlerWebDeletedFilesCompleteDelegate(List<string> lstWebDeletedFiles);
        public delegate void OnlineHandlerUserFlagsUpdated(int nFlags);
        public delegate void ReportSpeedDelegate(double dSpeedinBytes);

        public virtual event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public virtual event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public virtual event OnlineHandlerError OnlineHandlerErrorEvent;
        public virtual event OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;
        public virtual event OnlineHandleRenameFilesCompleteDelegate OnlineHandleRenameFilesCompleteEvent;
        public virtual event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;
        public virtual event UploadFilesCompleteDelegate UploadFilesCompleteEvent;
        public virtual event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;
        public virtual event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;
        public virtual event ReportSpeedDelegate ReportSpeedEvent;
        public virtual event SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;

        protected DalvoniaManager.DalvoniaOnlineManager oDalvoniaManager;
        protected GenieLog.Logger ologger
        {
            get { return CoreStaticMembers.ologger; }
        }

        protected OnlineHandlerBase()
        {
            oDalvoniaManager = new DalvoniaManager.DalvoniaOnlineManager();
        }

        public abstract void vSendOnlineHandlerRequest(MachineInfo oMachineInfo);

        public virtual bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        // True when the lock file is absent (the machine is not activated yet).
        public virtual bool bCheckStatus(string sLockFilePath)
        {
            return !ZetaLongPaths.ZlpIOHelper.FileExists(sLockFilePath);
        }

        public virtual void vDownloadAbort(bool bPause = false)
        {
            oDalvoniaManager.vAbort(bPause);
        }

        public virtual void vPause()
        {
            oDalvoniaManager.vAbort(true);
        }

        public virtual void vResume()
        {
            oDalvoniaManager.vResume();
        }

        public virtual void vAbrot()
        {
            oDalvoniaManager.vAbort(false);
        }

        // A value put in a CDATA section of a request: a "]]>" in it is split over two sections.
        protected static string sEscapeCData(string sValue)
        {
            return sValue == null ? string.Empty : sValue.Replace("]]>", "]]]]><![CDATA[>");
        }

        // Writes the credentials of the machine being activated into the temp credentials file
        // (the MachineInfo document that MachineInfo.bloadMachineInfoFromDisk reads until the
        // activation is complete), encrypted with the machine key.
        public void vCreateTempCredentialsFile(string sFilePath, string sEmail, string sPassword, string sMachineGUID, string sSystemAccount,
            string sEncryptionPassword, MachineInfo.ActivationType actType, string sActivationCode, string sEmail3)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.AppendChild(xDoc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement xRoot = xDoc.CreateElement("MachineInfo");
            xDoc.AppendChild(xRoot);
            vAppendElement(xDoc, xRoot, "IsBackupPaused", "0");
            vAppendElement(xDoc, xRoot, "IsHasPolicy", "0");
            vAppendElement(xDoc, xRoot, "State", ((int)Settings.ActivationState.AS_WAITING_ACTIVATION).ToString());
            vAppendElement(xDoc, xRoot, "MachineGUID", sMachineGUID);
            vAppendElement(xDoc, xRoot, "EncryptionPassWord", sEncryptionPassword);
            vAppendElement(xDoc, xRoot, "AccountPassWord", sPassword);
            vAppendElement(xDoc, xRoot, "AccountEmail", sEmail);
            vAppendElement(xDoc, xRoot, "SystemAccount", sSystemAccount);
            vAppendElement(xDoc, xRoot, "MachineName", Environment.MachineName);
            vAppendElement(xDoc, xRoot, "FullName", "");
            vAppendElement(xDoc, xRoot, "IsPasswordHashed", "0");
            vAppendElement(xDoc, xRoot, "IsSQLActivated", "0");
            vAppendElement(xDoc, xRoot, "ActivationType", ((int)actType).ToString());
            vAppendElement(xDoc, xRoot, "Email3", sEmail3);
            vAppendElement(xDoc, xRoot, "ActivationCode", sActivationCode);

            lock (Settings._machineInfoLock)
            {
                string sFolder = System.IO.Path.GetDirectoryName(sFilePath);
                if (!string.IsNullOrEmpty(sFolder) && !ZetaLongPaths.ZlpIOHelper.DirectoryExists(sFolder))
                    ZetaLongPaths.ZlpIOHelper.CreateDirectory(sFolder);
                Settings.SaveSecureFile(sFilePath, Settings.GetInstance()._MK, xDoc.InnerXml);
            }
        }

        private static void vAppendElement(XmlDocument xDoc, XmlElement xParent, string sName, string sValue)
        {
            XmlElement xElement = xDoc.CreateElement(sName);
            xElement.InnerText = sValue ?? string.Empty;
            xParent.AppendChild(xElement);
        }

        // The action document of one request: <OnlineApi><Action Name=".." Version=".." ID=".."/></OnlineApi>;
        // the handler appends the request's own elements to OnlineApi/Action.
        protected XmlDocument xmlDocBuildActionHeader(string sActionName, int nVersion, string sActionID)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xRoot = xDoc.CreateElement("OnlineApi");
            xDoc.AppendChild(xRoot);
            XmlElement xAction = xDoc.CreateElement("Action");
            xAction.SetAttribute("Name", sActionName);
            xAction.SetAttribute("Version", nVersion.ToString());
            xAction.SetAttribute("ID", string.IsNullOrEmpty(sActionID) ? Guid.NewGuid().ToString() : sActionID);
            xRoot.AppendChild(xAction);
            return xDoc;
        }

        // The settings document that goes first in every request: the server to talk to, the
        // account and machine the file actions run under, and the transfer sizes.
        // oSettings null means the process's settings (Settings.GetInstance()).
        protected XmlDocument xDocCreateSettingsXMLforOMCall(Settings oSettings, bool bForceSSL, bool bIsForActivate)
        {
            Settings settings = oSettings ?? Settings.GetInstance();
            OnlineSettings online = settings._OnlineSettings;

            string sServerURL = !string.IsNullOrEmpty(settings._Configurations.OnlineServiceURL)
                ? settings._Configurations.OnlineServiceURL : online.ServerURL;
            if (bForceSSL && !string.IsNullOrEmpty(sServerURL))
                sServerURL = sServerURL.Replace("http://", "https://");

            XmlDocument xDoc = new XmlDocument();
            XmlElement xRoot = xDoc.CreateElement("OnlineApi");
            xDoc.AppendChild(xRoot);
            XmlElement xSettings = xDoc.CreateElement("Settings");
            xRoot.AppendChild(xSettings);
            vAppendElement(xDoc, xSettings, "ServerURL", sServerURL);
            vAppendElement(xDoc, xSettings, "AccountEmail", online.Email);
            vAppendElement(xDoc, xSettings, "AccountPassWord", online.Password);
            vAppendElement(xDoc, xSettings, "MachineGUID", online.MachineGUID);
            vAppendElement(xDoc, xSettings, "MachineName", string.IsNullOrEmpty(online.MachineName) ? Environment.MachineName : online.MachineName);
            vAppendElement(xDoc, xSettings, "UserID", online.UserID.ToString());
            vAppendElement(xDoc, xSettings, "ChunkSize", online.ChunkSize.ToString());
            vAppendElement(xDoc, xSettings, "BufferSize", online.BufferSize.ToString());
            vAppendElement(xDoc, xSettings, "MaxUploadedFilesPerGroup", online.MaxUploadedFilesPerGroup.ToString());
            vAppendElement(xDoc, xSettings, "TempDir", online.TempDir);
            vAppendElement(xDoc, xSettings, "IsForActivate", bIsForActivate.ToString());
            return xDoc;
        }
    }
}
