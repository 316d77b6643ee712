/*
 * Asks the online service to send the account's authentication email again, through the shared
 * oDalvoniaManager. SetSettings must be called before vSendOnlineHandlerRequest, which throws
 * otherwise. The request pairs a settings document with a MetaFunction action whose ClientXml
 * holds the account email, the password and the machine GUID. The manager's callbacks become this
 * class's error and completion events, and ErrorCode keeps the latest code.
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
    public class ResendAuthenticationEmail : OnlineHandlerBase
    {
        #region Singelton

        /// <summary>
        /// Used to build the settings document. While it is null, sending throws.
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
        /// Starts as EC_ResendMessageException until a manager error or a response code replaces
        /// it.
        /// </summary>
        public DalvoniaErrorCodes ErrorCode { get; set; }



        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public ResendAuthenticationEmail()
        {
            ErrorCode = DalvoniaErrorCodes.EC_ResendMessageException;
        }

        /// <summary>
        /// Checks the settings before touching any subscriptions. The settings document goes first
        /// in the array given to vPrepareActions.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings specified");

            // Unsubscribing before subscribing keeps a single subscription per handler across
            // repeated sends.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);

            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            oDalvoniaManager.ForceSettings();

			XmlDocument xDocSettings = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            XmlDocument xDocResendAuth = this.CreateResendAuthDoc(oMachineInfo);
			oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocSettings, xDocResendAuth }, true);
        }
        

        #endregion

        #region Events Handling

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.ErrorCode = errorCode;
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// A present ErrorCode other than EC_NoError fires only the error event, with an empty
        /// message. A missing node counts as success and passes on the raw result. A malformed
        /// response or a non-numeric code is caught here, so it raises neither event and leaves
        /// ErrorCode as it was.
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
            catch { }
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Returns null if building the header throws. If the Action node is absent, the document
        /// is returned without ClientXml.
        /// </summary>
        private XmlDocument CreateResendAuthDoc(MachineInfo oMachineInfo)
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
                // The same credential layout as the other requests, but with no extra fields after
                // the GUID.
                sbClientXml.Append("<Action>ResendAuthenticationEmail</Action>");
                sbClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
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
        /// Always accepts the policy data.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
