/*
 * Sends a request to archive the machine with the given GUID under the given account, and forwards
 * the reply without parsing it. vSendOnlineHandlerRequest subscribes to the manager's events and
 * gives it a settings document followed by an action document holding the account email, the
 * password and the GUID. Each handler raises its own event first and then removes both
 * subscriptions, so one reply or error ends the exchange.
 */
#region

using System;
using System.Diagnostics;
using System.Text;
using System.Xml;

using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;

using GenieLog;

using LanreNor;

#endregion

namespace Dalvonia
{
    public class ArchiveMachine : OnlineHandlerBase
    {
        #region OnlineHandlerBase Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Subscribes before preparing the actions so that an early reply still reaches the
        /// handlers.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
            // The builder's result is passed even if it is null or has no ClientXml.
            oDalvoniaManager.vPrepareActions(new[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }

        void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // The event is raised before unsubscribing, so an exception thrown by a subscriber
            // leaves both subscriptions attached.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
        }

        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // The reply is passed on raw; any error code inside it is left for the caller to read.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds the archive machine request
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <returns></returns>
        XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            // Stays null if the header cannot be built.
            XmlDocument xActionDoc = null;
            try
            {
                xActionDoc = xmlDocBuildActionHeader(MetaActions.MetaFunction.ToString(), 1, "");

                XmlElement xElAction = (XmlElement)xActionDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement xElClientXML = xActionDoc.CreateElement("ClientXml");

                StringBuilder sb = new StringBuilder();

                FileVersionInfo fileVersionObj = FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                sb.Append("<Root><Settings>");
                // The action sent is ArchiveMachine, with only the credentials and the GUID.
                sb.Append("<Action>" + DalvoniaRequestActions.ArchiveMachine + "</Action>");
                sb.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sb.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sb.Append("<GUID><![CDATA[" + sEscapeCData(oMachineInfo.MachineGUID) + "]]></GUID>");
                sb.Append("</Settings></Root>");

                // The text is parsed here in one step; a failure goes to the catch and ClientXml
                // is not attached.
                xElClientXML.InnerXml = sb.ToString();

                xElAction.AppendChild(xElClientXML);
            }

            catch (Exception exObj)
            {
                // Logs only the message and returns the document as it was built so far.
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + exObj.Message, LogActionStatus.Error, LogActionType.ExceptionOccured);
            }

            return xActionDoc;
        }

        #endregion

        #region Public methods

        public string sGetUserInfoXMLPath { get; set; }

        #endregion
    }
}
