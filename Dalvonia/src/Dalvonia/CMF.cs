using System;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    // Confirms to the server that the marked files listed by LMF were taken out of the backup
    // (MetaFunction ConfirmMarkedFiles); CMFComplete carries the server's answer.
    public class CMF : OnlineHandlerBase
    {
        public delegate void ReauthConfirmCompleteDelegate(DalvoniaErrorCodes code);

        public event ReauthConfirmCompleteDelegate CMFComplete;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateConfirmActionXML(oMachineInfo) }, true);
        }

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            DalvoniaErrorCodes error = DalvoniaErrorCodes.ErrorProtocolNoError;
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                XmlNode parseResult = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (parseResult != null)
                    error = (DalvoniaErrorCodes)Convert.ToInt32(parseResult.InnerText);
                else
                    CoreStaticMembers.ologger.LogError("No error code specified in response from online manager");
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing marked files confirmation: " + sMetaActionResult, ex);
            }
            if (CMFComplete != null)
                CMFComplete(error);
        }

        private XmlDocument xDocCreateConfirmActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");
            XmlElement xElemAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");
            XmlElement xElemClientXml = xDocAction.CreateElement("ClientXml");

            System.Text.StringBuilder sBuilder = new System.Text.StringBuilder();
            sBuilder.Append("<Root><Settings>");
            sBuilder.Append("<Action>ConfirmMarkedFiles</Action>");
            sBuilder.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
            sBuilder.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
            sBuilder.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
            sBuilder.Append("</Settings></Root>");

            xElemClientXml.InnerXml = sBuilder.ToString();
            xElemAction.AppendChild(xElemClientXml);
            return xDocAction;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }
    }
}
