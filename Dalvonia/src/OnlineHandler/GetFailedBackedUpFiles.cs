using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.IO;
using Dalvonia.CommonTypes;
using GenieLog;
using LanreNor;
using Dalvonia.BackupManager;

namespace Dalvonia.OnlineHandler
{
    /// <summary>
    /// used to list files that have failed a previous backup
    /// </summary>
    public class GetFailedBackedUpFiles : OnlineHandlerBase
    {
        /// <summary>
        /// all properties needed for the download response from the server for each file that has failed backup at least X times
        /// </summary>
        public struct FailedFileInfo
        {
            public string FilePath { get; set; }
            public PendingReason Reason {get;set;}
            public FailedBackedUpFilesStatus Status {get;set;}
        }

        public GetFailedBackedUpFiles()
        {

        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public bool Success { get; set; }

        /// <summary>
        /// delegate that will be called when the request is completed
        /// </summary>
        /// <param name="code">error code returned</param>
        /// <param name="items">the respond items</param>
        public delegate void ListFailedFilesComplete(DalvoniaErrorCodes code, List<FailedFileInfo> items);
        /// <summary>
        /// the event that will be fired when the request is completed
        /// </summary>
        public event ListFailedFilesComplete eventFailedFilesComplete;

        private delegate void SendRequestDel(MachineInfo info);

        /// <summary>
        /// prepare the request for the useful sever communiction and send the request
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            Success = false;

            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent; oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred; oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;

            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetFailedBackedUpFilesActionXML(oMachineInfo) }, true);
        }

        /// <summary>
        /// hooked to error occured online manager event
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        List<FailedFileInfo> _files;
        long _Index = 0;
        MachineInfo _info;
        private long _Limit = 1000;
        private event SendRequestDel _delSendReq;

        /// <summary>
        /// sets up all internal stuff needed for the request , and sends the request using the delegate stored currently in _delSendReq , prepare argument for the _delSendRequest delegate
        /// </summary>
        /// <param name="Info">info about the machine that will be used in the request preparation</param>
        public void GetFilesList(MachineInfo Info)
        {
            _files = new List<FailedFileInfo>();
            _info = Info;
            _Index = 0;
            _delSendReq -= vSendOnlineHandlerRequest;
            _delSendReq += vSendOnlineHandlerRequest;
            vSendOnlineHandlerRequest(Info);
        }

        /// <summary>
        /// listens to the event and parses the request xml, handles claiming for more request if hasmore is set , after more request returned all items in the fired event
        /// </summary>
        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes eErrorCode = DalvoniaErrorCodes.OK_NoError;

                XmlNode xNode_ErrorCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                XmlNode xNode_ErrorMessage = xDoc.SelectSingleNode("/OnlineApi/Response/Message");

                if (xNode_ErrorCode != null)
                {
                    eErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNode_ErrorCode.InnerText);
                    if (eErrorCode != DalvoniaErrorCodes.OK_NoError)
                    {
                        Success = false;
                        OnlineHandlerErrorEvent(eErrorCode, xNode_ErrorMessage != null ? xNode_ErrorMessage.InnerText : "");
                        return;
                    }
                    Success = true;
                }

                XmlNode fileListNode = xDoc.SelectSingleNode("/OnlineApi/Response/Message/FailedBackedupFiles");
                bool hasMore = false;
                hasMore = Convert.ToBoolean(fileListNode.Attributes.GetNamedItem("IsThereMore").Value);
                long nextMarker = 0;
                nextMarker = Convert.ToInt64(fileListNode.Attributes.GetNamedItem("NextMarker").Value);
                foreach (XmlNode node in fileListNode.SelectNodes("File"))
                {
                    try
                    {
                        FailedFileInfo info = new FailedFileInfo();

                        var decodedRemotePath = sDecodeFrom64(node.Attributes.GetNamedItem("Path").Value);
                        info.FilePath = GetLocalPathFromRemotePath(decodedRemotePath);

                        if (String.IsNullOrEmpty(info.FilePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("File path found empty in result from server, skipping this entry", LogActionStatus.Failure, LogActionType.Info);
                            continue;
                        }

                        info.Reason = (PendingReason)Convert.ToInt64(node.Attributes.GetNamedItem("Reason").Value);

                        info.Status = (FailedBackedUpFilesStatus)Convert.ToInt64(node.Attributes.GetNamedItem("Status").Value);
                      
                        if (!_files.Contains(info))
                        {
                            _files.Add(info);
                        }
                    }
                    catch(Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", LogActionStatus.Failure, LogActionType.Entry);
                        CoreStaticMembers.ologger.LogToFile("Returned node: " + node.ToString(), LogActionStatus.Failure, LogActionType.Entry);
                        CoreStaticMembers.ologger.LogException(e.Message, e);
                    }
                }

                if (hasMore && _info != null)
                {
                    _Index = nextMarker;
                    _delSendReq(_info);
                }
                else
                {
                    eventFailedFilesComplete(eErrorCode, _files);
                }
            }
            catch(Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.Failure, LogActionType.Entry);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.Failure, LogActionType.Entry);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + e.Message);
                
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.SUCCESS_INTERNAL_FAILURE, "");
            }
        }

        /// <summary>
        /// constructs the actual ROOTXML with the online action returns it to the caller
        /// </summary>
        private XmlDocument xDocCreateGetFailedBackedUpFilesActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xNodeActionTag = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xNodeClientXmlTag = xDoc.CreateElement("ClientXml");

                //build the ClientXml in a string
                StringBuilder sbClientXml = new StringBuilder();
                
                sbClientXml.Append("<Root><Settings>");

                sbClientXml.Append("<Action>GetFailedBackedUpFiles</Action>");
                sbClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                sbClientXml.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                sbClientXml.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");

                sbClientXml.Append("</Settings></Root>");

                xNodeClientXmlTag.InnerXml = sbClientXml.ToString();

                //put this node in apropriate place of xml file
                xNodeActionTag.AppendChild(xNodeClientXmlTag);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("GetFailedBackedUpFiles --- xDocCreateGetFailedBackedUpFilesActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Entry);
            }

            return xDoc;
        }

        /// <summary>
        /// decodes the passed in base64 path - returns the decoded value of the base64 argument 
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        /// <summary>
        /// gets the user`s local path from the remote path , does not verify if the file exists on the local machine , converts / -> \ and <drive> -> <drive>:
        /// </summary>
        public static string GetLocalPathFromRemotePath(string RemotePath)
        {
            string copyPath = RemotePath;

            copyPath = copyPath.Replace('/', Path.DirectorySeparatorChar);
            
            int indexOfFirstBS = -1;
            do
            {
                indexOfFirstBS = copyPath.IndexOf(Path.DirectorySeparatorChar);

                if (indexOfFirstBS == 0)
                {
                    copyPath = copyPath.Remove(0, 1);
                    if(String.IsNullOrEmpty(copyPath))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + RemotePath, LogActionStatus.Failure, LogActionType.Info);
                        return String.Empty;
                    }
                }
            }
            while (indexOfFirstBS == 0);
            if (Path.DirectorySeparatorChar == '/')
                return Path.DirectorySeparatorChar + copyPath;

            string localPath = String.Empty;

            if (indexOfFirstBS == -1 && copyPath.Length > 3)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + RemotePath, LogActionStatus.Failure, LogActionType.Info);
                return String.Empty;
            }
            else if (indexOfFirstBS == -1)
            {
                copyPath = copyPath.Insert(1, ":");
                copyPath = LanreNor.PathHelper.AddBS(copyPath);
                localPath = copyPath;
            }
            else
            {
                //search for 1st BSlash
                if (indexOfFirstBS == 1 || copyPath.Length == 1)
                {
                    copyPath = copyPath.Insert(indexOfFirstBS, ":");
                    localPath = copyPath;
                }
                else
                {
                    copyPath = copyPath.Insert(0, @"\\");
                    localPath = copyPath;
                }
            }

            return localPath;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

    }
}
