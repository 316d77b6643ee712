/*
 * Sends one Rename action to the online manager listing the old and new names for each renamed
 * path, preceded by a settings document built without explicit settings. Manager events are
 * attached on the first send only, and errors are forwarded to the handler's error event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanreNor;
using Dalvonia.BackupManager;
using System.Xml;
using Dalvonia.CommonTypes;
using ZetaLongPaths;

namespace Dalvonia
{
    internal class Rename : OnlineHandlerBase
    {
        /// <summary>
        /// Renames to send, kept by reference from the constructor and read when the action XML is
        /// built.
        /// </summary>
        List<RenamedPath> _lstRenamedFiles = null;
        bool bEventsSubscribed = false;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event OnlineHandleRenameFilesCompleteDelegate OnlineHandleRenameFilesCompleteEvent;

        public Rename(List<RenamedPath> lstRenamedFile)
        {
            _lstRenamedFiles = lstRenamedFile;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // The flag keeps repeated sends from attaching the handlers more than once.
            if (!bEventsSubscribed)
            {
                oDalvoniaManager.RenameFilesComplete += new SharedEvents.RenameFilesCompleteDelegate(oDalvoniaManager_RenameFilesComplete);
                oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
                bEventsSubscribed = true;
            }

            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xdocGenerateRenameGSXML() }, true);
        }

        void oDalvoniaManager_RenameFilesComplete(Dictionary<string, bool> filesStates)
        {
        }
        
        void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }
        
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Policy comparison is not offered for renames; calling it throws.
            throw new NotSupportedException();
        }

        /// <summary>Rename paths on storage via a Rename xml</summary>
        private XmlDocument xdocGenerateRenameGSXML()
        {
            XmlDocument xDocActionPacket = xmlDocBuildActionHeader("Rename", 4, "");
            XmlElement nodeAction = (XmlElement)xDocActionPacket.SelectSingleNode("OnlineApi/Action");
            
            foreach (RenamedPath renamedPath in _lstRenamedFiles)
            {
                // An entry is skipped only when both names are empty; if only one is empty, the
                // entry is still written.
                if (string.IsNullOrEmpty(renamedPath.sNewFilePath) && string.IsNullOrEmpty(renamedPath.sOldFilePath))
                {
                    continue;
                }
                XmlElement path = xDocActionPacket.CreateElement("Path");
                nodeAction.AppendChild(path);
                XmlAttribute attNewName = xDocActionPacket.CreateAttribute("NewName");
                attNewName.Value = renamedPath.sNewFilePath;
                path.Attributes.Append(attNewName);
                XmlAttribute attOldName = xDocActionPacket.CreateAttribute("OldName");
                attOldName.Value = renamedPath.sOldFilePath;
                // InsertAfter places OldName right after NewName, giving a fixed attribute order.
                path.Attributes.InsertAfter(attOldName, attNewName);
            }
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Rename request: " + xDocActionPacket.InnerText);

            // Each kept entry becomes one Path element under the single Action node; when no
            // entries are kept, the action has no Path children.
            return xDocActionPacket;
        }
    }
}
