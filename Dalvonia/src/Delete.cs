/*
 * Queues deletion of a list of files with the online manager. The list is split into batches of at
 * most 100, and each batch is written to disk as its own XML document of Path entries. A settings
 * document and then a Purge action naming the purge folder path are handed to the manager, in that
 * order. Results arrive through the manager's DeleteFilesComplete and ErrorOccurred events, which
 * this handler forwards to its own events. Subscription happens on the first send only, so one
 * instance can be sent again without duplicate forwarding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanreNor;
using Dalvonia.Versioning;
using System.Xml;
using Dalvonia.CommonTypes;
using ZetaLongPaths;

namespace Dalvonia
{
    internal class Delete : OnlineHandlerBase
    {
        /// <summary>
        /// Files to delete, kept by reference as passed to the constructor; batching reads it by
        /// index and Count, so it must not be null when a request is sent.
        /// </summary>
        List<DeletedFile> _lstDeletedFiles = null;
        /// <summary>
        /// Set after the first send so that later sends do not attach the same handlers again,
        /// which would forward each result more than once.
        /// </summary>
        bool bEventsSubscribed = false;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;

        public Delete(List<DeletedFile> lstDeletedFile)
        {
            _lstDeletedFiles = lstDeletedFile;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                oDalvoniaManager.DeleteFilesComplete += new SharedEvents.DeleteFilesCompleteDelegate(oDalvoniaManager_DeleteFilesComplete);
                oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
                bEventsSubscribed = true;
            }
            // The batch files are written before the actions are prepared, so they already exist
            // when the Purge action that points at the purge folder path is queued.
            vGeneratePurgeGSXMLz();
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false) ,xDocCreateDeleteActionXML() }, true);
        }

        void oDalvoniaManager_DeleteFilesComplete(Dictionary<string, bool> filesStates)
        {
            // BeginInvoke runs the subscriber on a thread pool thread and returns without waiting;
            // the file-state dictionary is passed through unchanged.
            OnlineHandleDeleteFilesCompleteEvent.BeginInvoke(filesStates, null, null);
        }
        
        void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }
        
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // This handler has no policy comparison; any caller reaching it gets
            // NotSupportedException.
            throw new NotSupportedException();
        }

        private XmlDocument xDocCreateDeleteActionXML()
        {
            XmlDocument xDocActionPacket = null;
            try
            {
                xDocActionPacket = xmlDocBuildActionHeader("Purge", 1, "");
                XmlElement node = (XmlElement)xDocActionPacket.SelectSingleNode("OnlineApi/Action");
                XmlElement purgeNode = xDocActionPacket.CreateElement("PurgeFilesDirectory");
                purgeNode.InnerText = Dalvonia.CommonTypes.CoreStaticMembers.oSettings.OnlinePurgeFolderPath;
                node.AppendChild(purgeNode);
            }
            catch (Exception exXmlDocPurgeActionAsync)
            {
                // On failure the exception is only logged, and the method returns null or the
                // header document without the folder element.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Upload --- xDocCreateDeleteActionXML Exception ::: " + exXmlDocPurgeActionAsync.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.Exception);
            }
            return xDocActionPacket;
        }

        private void vGeneratePurgeGSXML(List<DeletedFile> lstDeletedFiles)
        {
            string sPurgeFilesPath = Dalvonia.CommonTypes.CoreStaticMembers.oSettings.OnlinePurgeFolderPath;
            //Generate Gateway Server XML 
            XmlDocument xDocActionPacket = xmlDocBuildActionHeader("delete", 4, "");
            XmlElement nodeAction = (XmlElement)xDocActionPacket.SelectSingleNode("OnlineApi/Action");

            foreach (DeletedFile file in lstDeletedFiles)
            {
                // The Path element text is the file's path hash rather than a readable path; the
                // per-file metadata goes into the attributes below.
                string sFilePath = file.sPathHash;

                XmlElement purgeNodePath = xDocActionPacket.CreateElement("Path");
                purgeNodePath.InnerText = sFilePath;
                nodeAction.AppendChild(purgeNodePath);
                XmlAttribute attribRecursive = xDocActionPacket.CreateAttribute("recursive");
                attribRecursive.Value = false.ToString();
                purgeNodePath.Attributes.Append(attribRecursive);

                XmlAttribute attribFileHash = xDocActionPacket.CreateAttribute("FileHash");
                attribFileHash.Value = file.sFileHash;
                // InsertAfter keeps a fixed attribute order: recursive, FileHash, FileCost,
                // UncompressedSize, CompressedSize.
                purgeNodePath.Attributes.InsertAfter(attribFileHash, attribRecursive);

                XmlAttribute attribFileCost = xDocActionPacket.CreateAttribute("FileCost");
                attribFileCost.Value = file.lFileCost.ToString();
                purgeNodePath.Attributes.InsertAfter(attribFileCost, attribFileHash);

                XmlAttribute attribUncompressedSize = xDocActionPacket.CreateAttribute("UncompressedSize");
                attribUncompressedSize.Value = file.lUnCompressedSize.ToString();
                purgeNodePath.Attributes.InsertAfter(attribUncompressedSize, attribFileCost);

                XmlAttribute attribCompressedSize = xDocActionPacket.CreateAttribute("CompressedSize");
                attribCompressedSize.Value = file.lCompressedSize.ToString();
                purgeNodePath.Attributes.InsertAfter(attribCompressedSize, attribUncompressedSize);

            }

            // The name appends an underscore, a new GUID and the extension to the configured purge
            // path string, so each batch gets a distinct file.
            Settings.SaveXml(xDocActionPacket, sPurgeFilesPath + "_" + Guid.NewGuid().ToString() + ".PurgeGSXMl");
        }
        private void vGeneratePurgeGSXMLz()
        {
            // Batching example: 250 files give numOfPurges 2 and a remainder of 50, so the batches
            // cover indexes 0–99, 100–199 and 200–249. Exactly 100 files take the else branch and
            // yield one full batch with no remainder. An empty list takes the first branch and
            // still writes one document with no Path entries.
            int filePerPurge = 100;
            if (filePerPurge > _lstDeletedFiles.Count)
            {
                vGeneratePurgeGSXML(_lstDeletedFiles);
            }
            else
            {
               
                int numOfPurges = _lstDeletedFiles.Count / filePerPurge;
                bool reminder = _lstDeletedFiles.Count % filePerPurge == 0 ? false : true;
                int i = 0;
                for (i = 0; i < numOfPurges; i++)
                {
                    List<DeletedFile> purgeList = new List<DeletedFile>();
                    for (int j = 0; j < filePerPurge; j++)
                    {
                        purgeList.Add(_lstDeletedFiles[j + (i * filePerPurge)]);
                    }
                    vGeneratePurgeGSXML(purgeList);
                }
                if (reminder)
                {
                    List<DeletedFile> reminderlist = new List<DeletedFile>();
                    for (int j = 0; j < _lstDeletedFiles.Count % filePerPurge; j++)
                    {
                        // After the loop i equals numOfPurges, so the remainder starts right after
                        // the last full batch.
                        reminderlist.Add(_lstDeletedFiles[(filePerPurge * i) + j]);
                    }
                    vGeneratePurgeGSXML(reminderlist);
                }

            }
        }
    }
}
