/*
 * Sends the server a list of user email addresses under an UpdateUsersStatus action for a machine.
 * With no emails, vSendOnlineHandlerRequest returns at once: nothing is queued and no event is
 * raised. Otherwise it attaches handlers to oDalvoniaManager and queues a settings document built
 * with null settings, followed by the action document. The first completion or error is forwarded
 * only if something subscribed, and both handlers are then detached.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using LanreNor;
using System.Security;

namespace Dalvonia
{
    public class UpdateUserState : OnlineHandlerBase
    {
        /// <summary>
        /// Addresses to send. A null or empty list suppresses the request entirely.
        /// </summary>
        public List<string> Emails { get; set; }
        public string sGetUserInfoXMLPath { get; set; }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #region abstract function implementation

        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            // This check comes before any subscription, so the early return leaves no handlers
            // attached.
            if (Emails == null || Emails.Count == 0)
                return;

            this.oDalvoniaManager.MetaFunctionCompleteEvent += this.oDalvoniaManager_MetaFunctionCompleteEvent;
            this.oDalvoniaManager.ErrorOccurred += this.oDalvoniaManager_ErrorOccurred;
            this.oDalvoniaManager.vPrepareActions(new XmlDocument[] {
                this.xDocCreateSettingsXMLforOMCall(null, false, false),
                this.xDocCreateListActiveAccountUsersActionXML(oMachineInfo)
            }, true);
        }

        /// <summary>
        /// Raises the error event only when it has subscribers, and detaches both handlers after
        /// logging.
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Error sending UpdateUserState request: " + errorCode + " " + errorMessage);
            if (OnlineHandlerErrorEvent != null) OnlineHandlerErrorEvent(errorCode, errorMessage);
            this.oDalvoniaManager.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            this.oDalvoniaManager.ErrorOccurred -= new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        /// <summary>
        /// Forwards the raw reply when the completion event has subscribers, then detaches both
        /// handlers so each request is answered once.
        /// </summary>
        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            if (OnlineHandlerActionCompleteEvent != null) OnlineHandlerActionCompleteEvent(sMetaActionResult);
            this.oDalvoniaManager.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            this.oDalvoniaManager.ErrorOccurred -= new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        /// <summary>
        /// Policy comparison is not supported; any call throws.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        #endregion abstract function implementation

        #region private methods

        /// <summary>
        /// Unlike the other builders here, this one also passes the machine GUID through
        /// sEscapeCData. Exceptions are logged, and the partly built document or null is returned.
        /// </summary>
        private XmlDocument xDocCreateListActiveAccountUsersActionXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            XmlDocument xDocActionXml = null;
            try
            {
                xDocActionXml = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xElementActionNode = (XmlElement)xDocActionXml.SelectSingleNode("OnlineApi/Action");
                XmlElement xElementClientXml = xDocActionXml.CreateElement("ClientXml");
                StringBuilder sRootInnerXml = new StringBuilder();
                sRootInnerXml.Append("<Root><Settings>");
                sRootInnerXml.Append("<Action>UpdateUsersStatus</Action>");
                sRootInnerXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sRootInnerXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sRootInnerXml.Append("<GUID><![CDATA[" + sEscapeCData(oMachineInfo.MachineGUID) + "]]></GUID>");
                sRootInnerXml.Append("<Users>");

                foreach (string email in Emails)
                {                    
                    sRootInnerXml.Append(string.Format("<User Email=\"{0}\" />", SecurityElement.Escape(email)));
                }

                sRootInnerXml.Append("</Users>");
                sRootInnerXml.Append("</Settings></Root>");
                xElementClientXml.InnerXml = sRootInnerXml.ToString();
                xElementActionNode.AppendChild(xElementClientXml);
            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("UpdateUserState --- sCreateGetUserInfoActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.log_DANGER, GenieLog.LogActionType.ACT_MACHINE_ADD);
            }

            return xDocActionXml;
        }

        #endregion private methods


    }
}
