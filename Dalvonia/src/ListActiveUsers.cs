/*
 * Requests the list of active users on the account tied to a machine. vSendOnlineHandlerRequest
 * builds a settings document with null settings and a ListActiveAccountUsers action, attaches its
 * two handlers to oDalvoniaManager, and queues both documents. The first completion or error is
 * forwarded to this class's own events, and both handlers are then detached, so each request is
 * answered once.
 */
using System;
using System.Xml;
using LanreNor;
using System.Text;


namespace Dalvonia
{
    public class ListActiveUsers : OnlineHandlerBase
    {
        public string sGetUserInfoXMLPath { get; set; }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;


        #region abstract function implementation

        /// <summary>
        /// Both documents are built before any handler is attached. A build failure is rethrown, so
        /// it leaves no subscription behind.
        /// </summary>
        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            XmlDocument[] aActionDocs = new XmlDocument[] {
                this.xDocCreateSettingsXMLforOMCall(null, false, false),
                this.xDocCreateListActiveAccountUsersActionXML(oMachineInfo)
            };
            this.oDalvoniaManager.MetaFunctionCompleteEvent += this.oDalvoniaManager_MetaFunctionCompleteEvent;
            this.oDalvoniaManager.ErrorOccurred += this.oDalvoniaManager_ErrorOccurred;
            this.oDalvoniaManager.vPrepareActions(aActionDocs, true);
        }

        /// <summary>
        /// Logs the code and message, forwards them, then detaches both handlers. The -= lines work
        /// because a new delegate for the same method and target compares equal to the one
        /// attached.
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Error sending ListActiveUsers request: " + errorCode + " " + errorMessage);
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            this.oDalvoniaManager.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            this.oDalvoniaManager.ErrorOccurred -= new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        /// <summary>
        /// Passes the raw reply on without checking any ErrorCode inside it, then detaches both
        /// handlers.
        /// </summary>
        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
            this.oDalvoniaManager.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            this.oDalvoniaManager.ErrorOccurred -= new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        /// <summary>
        /// This handler does not support policy comparison; any call throws.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        #endregion abstract function implementation

        #region private methods

        /// <summary>
        /// The email and password go through sEscapeCData before being placed in CDATA sections,
        /// while the machine GUID is inserted as it is. Unlike the other builders here, an
        /// exception is rethrown after being logged.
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
                Settings thisSettings = Settings.GetInstance();
                sRootInnerXml.Append("<Root><Settings>");
                sRootInnerXml.Append("<Action>ListActiveAccountUsers</Action>");
                sRootInnerXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sRootInnerXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sRootInnerXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sRootInnerXml.Append("</Settings></Root>");
                xElementClientXml.InnerXml = sRootInnerXml.ToString();
                xElementActionNode.AppendChild(xElementClientXml);
            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("ListActiveUsers --- sCreateGetUserInfoActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.log_DANGER, GenieLog.LogActionType.ACT_MACHINE_ADD);
                throw;
            }

            return xDocActionXml;
        }

        #endregion private methods


    }
}
