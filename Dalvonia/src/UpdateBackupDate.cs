/*
 * Sends an UpdateBackupDate action for one machine to the online service and relays the outcome to
 * this handler's subscribers. vSendOnlineHandlerRequest attaches a completion handler and an error
 * handler to the shared oDalvoniaManager. It then passes the manager a settings document and an
 * action document built from the account email, password and machine GUID. Whichever manager event
 * arrives is forwarded: the raw response string on completion, or the code and message on error.
 * Both handlers are then detached, so later manager events do not reach this instance.
 */
using System;
using System.Text;
using System.Xml;

using OnlineManager.CommonTypes;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    class UpdateBackupDate : OnlineHandlerBase
    {
        #region Global Vars
        public string sGetUserInfoXMLPath { get; set; }

        #endregion

        #region Events Region

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion
        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            // Subscribing before vPrepareActions ensures an event raised during that call reaches
            // this handler.
            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);

            XmlDocument[] oActions = { xDocCreateSettingsXMLforOMCall(null, false, false),
                                        xDocCreateGetUserInfoActionXML(oMachineInfo)};

            oDalvoniaManager.vPrepareActions(oActions, true);
        }

        private void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending SyncBackupRun request: " + errorCode + " " + errorMessage);
            // Subscribers are notified before the handlers detach, so they see the error while
            // this instance is still attached.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            // Removal with a fresh delegate works because delegates compare equal by target and
            // method, so this removes the one added in vSendOnlineHandlerRequest.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // The response string is passed on unparsed; checking any error code inside it is left
            // to the subscriber.
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        /// <summary>
        /// This handler does not compare policies; every call throws NotSupportedException.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new System.NotSupportedException();
        }

        #region Online Comm Utils

        /// <summary>
        /// Returns null if the header build throws. If a later step fails, it returns the header
        /// document without ClientXml.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument oModifyAccDoc = null;
            try
            {
                oModifyAccDoc = xmlDocBuildActionHeader(OnlineApiMetaFunction.MetaFunction.ToString(), 1, "");

                XmlElement oActionElement = (XmlElement)oModifyAccDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement oClientX = oModifyAccDoc.CreateElement("ClientXml");

                StringBuilder oClientXml = new StringBuilder();

                // GetVersionInfo throws FileNotFoundException when the executable path does not
                // exist, which sends control to the catch before any ClientXml is built.
                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo
                                                                     (Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                oClientXml.Append("<Root><Settings>");
                oClientXml.Append("<Action>UpdateBackupDate</Action>");
                // Email and password pass through sEscapeCData before being wrapped in CDATA; the
                // GUID is inserted as it is.
                oClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                oClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                oClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                oClientXml.Append("</Settings></Root>");

                oClientX.InnerXml = oClientXml.ToString();
                oActionElement.AppendChild(oClientX);
            }
            catch (Exception e)
            {
                // Only the message is logged; the document built so far, possibly null, is still
                // returned.
                CoreStaticMembers.ologger.LogToFile("UpdateBackupDate --- sCreateGetUserInfoActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.Undefined);
            }
            return oModifyAccDoc;
        }

        #endregion
    }
}
