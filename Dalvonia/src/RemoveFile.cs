/*
 * Sends one removal request for a given list of file paths through the inherited oDalvoniaManager
 * and relays its outcome. vSendOnlineHandlerRequest attaches handlers for completion and errors,
 * then passes two XML documents: a settings packet and a RemoveFiles action packet built from the
 * stored list. The two handlers forward what the manager reports to this class's own events.
 * bCheckStatus reports readiness by whether a lock file is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanreNor;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using ZetaLongPaths;

namespace Dalvonia
{
    internal class RemoveFile : OnlineHandlerBase
    {
        /// <summary>
        /// Held by reference and only read when the packet is built, so changes made to the list
        /// before the request still take effect.
        /// </summary>
        List<string> _lstRemovedFiles = null;

        public RemoveFile(List<string> lstRemovedFiles)
        {
            _lstRemovedFiles = lstRemovedFiles;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Subscribe to events
            oDalvoniaManager.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            // Both handlers are attached before vPrepareActions so that events it raises reach
            // them.
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;

            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateSkipFileXML(oMachineInfo) }, true);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // This handler offers no policy comparison, so any call throws.
            throw new NotSupportedException();
        }

        void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        public override bool bCheckStatus(string sLockFilePath)
        {
            // True means the lock file is gone.
            if (!ZetaLongPaths.ZlpIOHelper.FileExists(sLockFilePath))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        private XmlDocument xDocCreateSkipFileXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            XmlDocument xDocActionPacket = xmlDocBuildActionHeader("RemoveFiles", 4, "");
            // Assumes the header has an OnlineApi/Action node; otherwise nodeAction is null and
            // the first AppendChild throws.
            XmlElement nodeAction = (XmlElement)xDocActionPacket.SelectSingleNode("OnlineApi/Action");
            // For ["a.txt","b.txt"] this appends two Path elements, each carrying the path in a
            // Path attribute; an empty list leaves the action with none.
            foreach (string lstdata in _lstRemovedFiles)
            {
                XmlElement path = xDocActionPacket.CreateElement("Path");
                nodeAction.AppendChild(path);
                XmlAttribute att = xDocActionPacket.CreateAttribute("Path");
                att.Value = lstdata;
                path.Attributes.Append(att);
            }
            return xDocActionPacket;
        }
    }
}
