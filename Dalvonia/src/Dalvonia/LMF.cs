using System;
using System.Collections.Generic;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    // Lists the marked files: the items the server asks this machine to take out of its backup
    // (MetaFunction ListMarkedFiles, paged like ListAllFiles). The whole list is handed to
    // eventLMFComplete, keyed by local path with its item type.
    public class LMF : OnlineHandlerBase
    {
        public delegate void LMFComplete(DalvoniaErrorCodes code, Dictionary<string, Dalvonia.Scheduler.ItemType> items);

        private const long _Limit = 1000;
        private long _Index;
        private MachineInfo _info;
        private Dictionary<string, Dalvonia.Scheduler.ItemType> _items;

        public event LMFComplete eventLMFComplete;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public LMF()
        {
            oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
        }

        public void GetFilesList(MachineInfo Info)
        {
            _info = Info;
            _Index = 0;
            _items = new Dictionary<string, Dalvonia.Scheduler.ItemType>(StringComparer.OrdinalIgnoreCase);
            vSendOnlineHandlerRequest(Info);
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateListMarkedFilesActionXML(oMachineInfo) }, true);
        }

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sMetaActionResult);

                XmlNode nErrorCode = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (nErrorCode != null && Convert.ToInt32(nErrorCode.InnerText) != 0)
                {
                    if (OnlineHandlerErrorEvent != null)
                        OnlineHandlerErrorEvent((DalvoniaErrorCodes)Convert.ToInt32(nErrorCode.InnerText), sMetaActionResult);
                    return;
                }

                XmlNode filesNode = doc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (filesNode == null || filesNode.Attributes == null)
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    if (OnlineHandlerErrorEvent != null)
                        OnlineHandlerErrorEvent(DalvoniaErrorCodes.ErrorProtocolNoError, sMetaActionResult);
                    return;
                }

                foreach (XmlNode file in filesNode.SelectNodes("File"))
                {
                    XmlNode pathAttribute = file.Attributes == null ? null : file.Attributes.GetNamedItem("Path");
                    if (pathAttribute == null || string.IsNullOrEmpty(pathAttribute.Value))
                        continue;
                    string path = VerifyRestoreRequirements.GetLocalPathFromRemotePath(pathAttribute.Value.Replace("//", "/"));
                    XmlNode typeAttribute = file.Attributes.GetNamedItem("Type");
                    bool bFolder = typeAttribute != null && typeAttribute.Value == "1";
                    _items[path] = bFolder ? Dalvonia.Scheduler.ItemType.TypeFolder : Dalvonia.Scheduler.ItemType.TypeFile;
                }

                XmlNode moreAttribute = filesNode.Attributes.GetNamedItem("IsThereMore");
                if (moreAttribute != null && Convert.ToBoolean(moreAttribute.Value) && _info != null)
                {
                    _Index++;
                    vSendOnlineHandlerRequest(_info);
                }
                else if (eventLMFComplete != null)
                {
                    eventLMFComplete(DalvoniaErrorCodes.Success, _items);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing marked files list: " + sMetaActionResult, ex);
                if (OnlineHandlerErrorEvent != null)
                    OnlineHandlerErrorEvent(DalvoniaErrorCodes.ErrorProtocolNoError, sMetaActionResult);
            }
        }

        private XmlDocument xDocCreateListMarkedFilesActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xMasterDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
            XmlElement xNodeAction = (XmlElement)xMasterDoc.SelectSingleNode("OnlineApi/Action");
            XmlElement xNodeClientData = xMasterDoc.CreateElement("ClientXml");

            System.Text.StringBuilder clientXml = new System.Text.StringBuilder();
            clientXml.Append("<Root><Settings>");
            clientXml.Append("<Action>ListMarkedFiles</Action>");
            clientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
            clientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
            clientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
            clientXml.Append("<Index><![CDATA[" + _Index + "]]></Index>");
            clientXml.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");
            clientXml.Append("</Settings></Root>");

            xNodeClientData.InnerXml = clientXml.ToString();
            xNodeAction.AppendChild(xNodeClientData);
            return xMasterDoc;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
