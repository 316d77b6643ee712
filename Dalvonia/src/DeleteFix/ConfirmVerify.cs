/*
 * Sends the account email, password and machine GUID to the online manager under an action named
 * FinishListingFiles, then reports the numeric error code from the reply.
 * vSendOnlineHandlerRequest attaches two handlers to the manager before queuing a settings
 * document and the action document. A reply is parsed and raised through CMFComplete. A manager
 * error is forwarded through OnlineHandlerErrorEvent, and both handlers are detached.
 */
using System;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.DeleteFix
{
    class ConfirmVerify : OnlineHandlerBase
    {
        public delegate void ReauthConfirmCompleteDelegate(DalvoniaErrorCodes code);

        public event ReauthConfirmCompleteDelegate CMFComplete;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public string sGetUserInfoXMLPath { get; set; }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // The handlers are attached before vPrepareActions queues the work, so any reply
            // raised from that call onward reaches them.
            oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;

            oDalvoniaManager.vPrepareActions(new[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending IsAlive request: " + errorCode + " " + errorMessage);
            OnlineHandlerErrorEvent.Invoke(errorCode, errorMessage);
            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;

        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {

            var xDoc = new XmlDocument();
            xDoc.LoadXml(sMetaActionResult);

            var error = DalvoniaErrorCodes.Success;
            // The absolute path requires an OnlineApi root with a Response child, and any other
            // shape falls to the else branch. Example:
            // <OnlineApi><Response><ErrorCode>0</ErrorCode></Response></OnlineApi> yields
            // (DalvoniaErrorCodes)0.
            var parseResult = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
            if (parseResult != null)
            {
                error = (DalvoniaErrorCodes)Convert.ToInt32(parseResult.InnerText);
                CMFComplete(error);
            }
            else
            {
                CoreStaticMembers.ologger.LogError("No error code specified in response from online manager");
                // A reply without an ErrorCode node is reported as ErrorProtocolNoError, not
                // Success.
                CMFComplete(DalvoniaErrorCodes.ErrorProtocolNoError);
            }

        }
        /// <summary>
        /// Builds a MetaFunction action header and appends a ClientXml element holding the
        /// settings. The catch only logs, so on an exception the caller gets the partly built
        /// document, or null if building the header failed.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
     
            XmlDocument xDocAction = null;

            try
            {
                xDocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");
                var xElemAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");
                if (xElemAction == null)
                    throw new Exception("Failed getting action node");


                var xElemClientXml = xDocAction.CreateElement("ClientXml");

                var sBuilder = new System.Text.StringBuilder();
                sBuilder.Append("<Root><Settings>");
                sBuilder.Append("<Action>FinishListingFiles</Action>");

                sBuilder.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sBuilder.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sBuilder.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sBuilder.Append("</Settings></Root>");

                // Assigning InnerXml parses the built string, so malformed text throws here and
                // ends in the catch below.
                xElemClientXml.InnerXml = sBuilder.ToString();

                xElemAction.AppendChild(xElemClientXml);
            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogToFile("FinishListingFiles --- sCreateGetUserInfoActionXML Exception ::: " + exc.Message, GenieLog.LogActionStatus.Fail, GenieLog.LogActionType.Backup);
            }

            return xDocAction;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // This handler does not compare policies, and every call throws.
            throw new NotSupportedException();
        }
    }
}
