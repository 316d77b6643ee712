/*
 * Sends a request to activate an SQL machine and turns the reply into either a completion event or
 * an error event. vSendOnlineHandlerRequest subscribes to the manager's completion and error
 * events, then gives the manager a settings document followed by an action document. That document
 * carries the account credentials, the GUID, the system account, the machine name, the encoded OS
 * string and the build number. Each handler removes both subscriptions, so the first reply or
 * error ends the exchange. The completion handler reads the ErrorCode element of the reply and
 * raises the error event for any code other than NoError.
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
    public class ActivateSQLMachine : OnlineHandlerBase
    {
        #region OnlineHandlerBase Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Each call adds one pair of subscriptions, and either handler removes that pair when it
        /// runs.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            ((SharedEvents)oDalvoniaManager).MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            ((SharedEvents)oDalvoniaManager).ErrorOccurred += oDalvoniaManager_ErrorOccurred;

            oDalvoniaManager.vPrepareActions(new[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateActivateSQLMachineActionXML(oMachineInfo) }, true);
        }

        void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // The error is forwarded before the subscriptions are removed.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
            ((SharedEvents)oDalvoniaManager).MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            ((SharedEvents)oDalvoniaManager).ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
        }

        /// <summary>
        /// Unsubscribes first, so later manager events do not reach this handler even if parsing
        /// below fails.
        /// </summary>
        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            ((SharedEvents)oDalvoniaManager).MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            ((SharedEvents)oDalvoniaManager).ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // A reply that is not valid XML throws here. The empty catch then swallows it, and
                // neither event is raised.
                xDoc.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.NoError; // noerror
                XmlNode xNdResponceCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                // A reply with no ErrorCode element is treated as success and forwarded as is.
                if (xNdResponceCode != null)
                {
                    // Text that is not a number throws here, which ends the same way as a parse
                    // failure: no event is raised.
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNdResponceCode.InnerText);

                    if (errorCode != DalvoniaErrorCodes.NoError)
                    {
                        // report the error
                        OnlineHandlerErrorEvent(errorCode, "");
                        // An error code other than NoError is reported with an empty message, and
                        // the completion event is skipped.
                        return;
                    }
                }

                OnlineHandlerActionCompleteEvent(sMetaActionResult);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds the SQL machine activation request
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <returns></returns>
        XmlDocument xDocCreateActivateSQLMachineActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xActionDoc = null;
            try
            {
                // The header must contain an OnlineApi/Action node, because ClientXml is appended
                // to it.
                xActionDoc = xmlDocBuildActionHeader(MetaActions.MetaFunction.ToString(), 1, "");

                XmlElement xElAction = (XmlElement)xActionDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement xElClientXML = xActionDoc.CreateElement("ClientXml");

                StringBuilder sb = new StringBuilder();

                // Read before the string is built; a failure here skips the whole body and leaves
                // the document with no ClientXml.
                FileVersionInfo fileVersionObj = FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                sb.Append("<Root><Settings>");
                sb.Append("<Action>" + DalvoniaRequestActions.ActivateSQLMachine + "</Action>");
                sb.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sb.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sb.Append("<GUID><![CDATA[" + sEscapeCData(oMachineInfo.MachineGUID) + "]]></GUID>");
                sb.Append("<SystemAccount><![CDATA[" + sEscapeCData(oMachineInfo.SystemAccount) + "]]></SystemAccount>");
                // The machine name comes from oMachineInfo, not from the local environment.
                sb.Append("<MachineName><![CDATA[" + sEscapeCData(oMachineInfo.MachineName) + "]]></MachineName>");

                try
                {
                    // The OS string is Base64 encoded. If OSInfo throws, an empty WinVersion
                    // element is sent instead.
                    sb.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " " + OSInfo.Bits.ToString() + "-bit") + "]]></WinVersion>");
                }
                catch
                {
                    sb.Append("<WinVersion></WinVersion>");
                }

                sb.Append("<BuildNumber><![CDATA[" + fileVersionObj.FileVersion.ToString() + "]]></BuildNumber>");

                sb.Append("</Settings></Root>");

                // The string is parsed all at once, so one malformed part stops ClientXml from
                // being attached.
                xElClientXML.InnerXml = sb.ToString();

                xElAction.AppendChild(xElClientXML);
            }

            catch (Exception exObj)
            {
                // Only the exception message is logged; the document is returned as built so far,
                // or null if the header failed.
                CoreStaticMembers.ologger.LogToFile("getuserinfo --- sCreateGetUserInfoActionXML Exception ::: " + exObj.Message, LogActionStatus.Error, LogActionType.ExceptionOccured);
            }

            return xActionDoc;
        }

        /// <summary>
        /// UTF-8 bytes encoded as Base64; a null input throws.
        /// </summary>
        string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        #endregion

        #region Public methods

        public string sGetUserInfoXMLPath { get; set; }

        #endregion
    }
}
