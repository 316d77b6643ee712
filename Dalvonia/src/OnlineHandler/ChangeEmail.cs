/*
 * Asks the online service to change the account's email address, through the shared
 * oDalvoniaManager from OnlineHandlerBase. Callers must call SetSettings and SetNewEmail before
 * vSendOnlineHandlerRequest, which throws if either is missing. The request is two XML documents,
 * in order: a settings document and a MetaFunction action. The action's ClientXml carries the
 * account credentials, the machine GUID and the new address. The manager's completion and error
 * callbacks are turned into this class's events, and the ErrorCode property keeps the latest
 * outcome.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using GenieLog;
using System.Xml.XPath;
using LanreNor;

namespace Dalvonia.OnlineHandler
{
    public class ChangeEmail : OnlineHandlerBase
    {
        #region Singelton

        /// <summary>
        /// Source for the settings document. While it is null, sending throws.
        /// </summary>
        private Settings thisSettings;

        #endregion

        #region Events

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts as EC_ResendMessageException. It is then overwritten by a manager error, by a
        /// code in the server response, or by a failure to parse the response.
        /// </summary>
        public DalvoniaErrorCodes ErrorCode { get; set; }

        public ChangeEmail()
        {
            ErrorCode = DalvoniaErrorCodes.EC_ResendMessageException;
        }

        /// <summary>
        /// The new address; it must be non-empty before sending.
        /// </summary>
        private string _newEmail;
        public void SetNewEmail(string newMail)
        {
            _newEmail = newMail;
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Fails fast on missing input, before any subscription changes. The settings document is
        /// placed ahead of the action document in the array given to vPrepareActions.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            if (string.IsNullOrEmpty(_newEmail))
                throw new Exception("No new email specified");

            // Removing the handlers first means repeated sends keep exactly one subscription each.
            // Removing a delegate with the same target and method is a no-op if it was never
            // added.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);

            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            oDalvoniaManager.ForceSettings();

			XmlDocument xDocSettings = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            XmlDocument xDocChangeEmail = this.CreateChangeEmailDoc(oMachineInfo);
			oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocSettings, xDocChangeEmail }, true);
        }
        

        #endregion

        #region Events Handling

        /// <summary>
        /// Records the manager's code and forwards both the code and the message unchanged.
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.ErrorCode = errorCode;
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Parses the raw result. If an ErrorCode node is present with a code other than
        /// EC_NoError, only the error event fires, with an empty message. A response with no
        /// ErrorCode node counts as success and is passed on whole to the completion event.
        /// </summary>
        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument response = new XmlDocument();
                response.LoadXml(sMetaActionResult);

                DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.EC_NoError;
                XmlNode ECode = response.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (ECode != null)
                {
                    // Non-numeric text makes Convert.ToInt32 throw. That lands in the catch below,
                    // just like malformed XML.
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(ECode.InnerText);
                    this.ErrorCode = errorCode;
                    if (errorCode != DalvoniaErrorCodes.EC_NoError)
                    {
                        if (OnlineHandlerErrorEvent != null)
                            OnlineHandlerErrorEvent(errorCode, "");
                        return;
                    }
                }

                if (OnlineHandlerActionCompleteEvent != null)
                    OnlineHandlerActionCompleteEvent(sMetaActionResult);
            }
            catch (Exception Ex)
            {
                // Any parse failure is reported as EC_ResendMessageException, with the exception's
                // message.
                this.ErrorCode = DalvoniaErrorCodes.EC_ResendMessageException;
                if (OnlineHandlerErrorEvent != null)
                    OnlineHandlerErrorEvent(this.ErrorCode, Ex.Message);
            }
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// If building the header throws, the method logs and returns null. If the
        /// "OnlineApi/Action" node is not found, the document is returned without ClientXml.
        /// </summary>
        private XmlDocument CreateChangeEmailDoc(MachineInfo oMachineInfo)
        {
            XmlDocument xdoc = null;
            try
            {
                string messageID = Guid.NewGuid().ToString();
                xdoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
				XmlElement xEleAction = (XmlElement)(xdoc.SelectSingleNode("OnlineApi/Action"));
				XmlElement xEleClientXml = xdoc.CreateElement("ClientXml");

				StringBuilder sbClientXml = new StringBuilder();
				sbClientXml.Append("<Root><Settings>");
                sbClientXml.Append("<Action>ChangeEmail</Action>");
                // The email and password pass through sEscapeCData before being wrapped in CDATA
                // sections.
                sbClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbClientXml.Append("<NewEmail><![CDATA[" + _newEmail + "]]></NewEmail>");
                sbClientXml.Append("</Settings></Root>");

                xEleClientXml.InnerXml = sbClientXml.ToString();
                if (xEleAction != null)
                    xEleAction.AppendChild(xEleClientXml);
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile("ChangeEmail --- CreateChangeEmailDoc Exception ::: " + Ex.Message, LogActionStatus.MinorFailure, LogActionType.GenericStatusInformation);
            }
            return xdoc;
        } 
        #endregion

        /// <summary>
        /// Always accepts the policy data, whatever it contains.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

    }
}
