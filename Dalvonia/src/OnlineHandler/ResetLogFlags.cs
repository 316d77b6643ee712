/*
 * Sends a ResetLogsFlags MetaFunction request to the online service through the shared
 * oDalvoniaManager. The request carries the account email, the password and the machine GUID. It
 * is preceded by a settings document built with no Settings object. Each send subscribes both
 * manager callbacks. Whichever callback fires forwards the result to this class's matching event,
 * then removes both subscriptions.
 */
using System;
using System.Linq;
using System.Text;
using Dalvonia.CommonTypes;
using System.Xml;
using GenieLog;
using System.Diagnostics;
using LanreNor;

namespace Dalvonia.OnlineHandler
{
    public class ResetLogFlags : OnlineHandlerBase
    {
        #region Events

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        #region Public Methods

        /// <summary>
        /// This method Invoking to send online request after creating its XML requests.
        /// </summary>
        /// <param name="oMachineInfo">Contain necessary information for making a request, sucha as UserId, Password, MachineGuid, and MachineName.</param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Unlike the other handlers, this one adds its subscriptions without removing old ones
            // first. They are removed later, inside the callbacks.
            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            // The settings document is built from null settings and placed before the action
            // document.
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) }, true);
        }
        
        #endregion

        #region Events Handling

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending ResetLogFlags request: " + errorCode + " " + errorMessage);
            // Forwards the result first, then removes both subscriptions, so the first callback of
            // either kind ends this request's listening.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Passes on the raw result string unparsed, then unsubscribes both callbacks the same
            // way as the error path.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }
        #endregion

        /// <summary>
        /// If anything throws, including a missing executable in GetVersionInfo, the method logs
        /// and returns the header document without ClientXml. It returns null if the header itself
        /// fails.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xdoc = null;
            try
            {
                xdoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xEleAction = (XmlElement)(xdoc.SelectSingleNode("OnlineApi/Action"));
                XmlElement xEleClientXml = xdoc.CreateElement("ClientXml");

                StringBuilder sBuilderClientPath = new StringBuilder();

                // The path is the root directory and the executable name joined with plain string
                // concatenation.
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                
                sBuilderClientPath.Append("<Root><Settings>");
                // The action name sent to the service is "ResetLogsFlags".
                sBuilderClientPath.Append("<Action>ResetLogsFlags</Action>");
                // The email and password pass through sEscapeCData before being wrapped in CDATA
                // sections; the GUID is inserted as given.
                sBuilderClientPath.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sBuilderClientPath.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sBuilderClientPath.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                sBuilderClientPath.Append("</Settings></Root>");
                xEleClientXml.InnerXml = sBuilderClientPath.ToString();
                xEleAction.AppendChild(xEleClientXml);
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("IsMachineAlive --- sCreateGetUserInfoActionXML Exception ::: " + Ex.Message, LogActionStatus.MinorFailure, LogActionType.GenericStatusInformation);
            }

            return xdoc;
        }

        public string sGetUserInfoXMLPath { get; set; }

    }
}
