/*
 * Asks the server which server URL an account should use. The caller must supply settings through
 * SetSettings, and may supply a deployment token through SetToken, before calling
 * vSendOnlineHandlerRequest. That call hooks this object to oDalvoniaManager and queues two
 * documents: the settings document, then the action document. The completion handler turns an
 * ErrorCode in the reply into an error event; otherwise it passes the raw reply on unchanged.
 */
using System;
using System.Xml;
using System.Text;
using LanreNor;
using ZetaLongPaths;

namespace Dalvonia
{
    public class GetServerURL : OnlineHandlerBase
    {
        /// <summary>
        /// Settings given through SetSettings and used for the settings document;
        /// vSendOnlineHandlerRequest throws while this is null.
        /// </summary>
        private Settings thisSettings;
        /// <summary>
        /// Optional token; whether it is null or empty decides which server action the request
        /// names.
        /// </summary>
        private string _deploymentToken;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public void SetToken(string token)
        {
            _deploymentToken = token;
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Detaching both handlers before attaching them means repeated calls leave a single
        /// subscription, because removing a delegate that is not attached does nothing. The
        /// settings document goes first in the array, ahead of the action document.
        /// </summary>
        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
            {
                throw new Exception("Invalid settings specified");
            }
            oDalvoniaManager.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            oDalvoniaManager.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            this.oDalvoniaManager.ForceSettings();
            this.oDalvoniaManager.vPrepareActions(new XmlDocument[] {
                this.xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
                this.xDocCreateServerURLActionXML(oMachineInfo)
            }, true);
        }
                #region Events

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// The server reports failure through /OnlineApi/Response/ErrorCode. If that node is
        /// absent, the reply counts as success and the full string goes to the completion event. If
        /// parsing fails or the code is not an integer, the exception lands in the catch.
        /// </summary>
        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDocResults = new XmlDocument();
                xDocResults.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes nErrorCode = DalvoniaErrorCodes.SUCCESS;
                XmlNode xNodeError = xDocResults.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeError != null)
                {
                    nErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNodeError.InnerText);
                    if (nErrorCode != DalvoniaErrorCodes.SUCCESS)
                    {
                        // A non-success code is forwarded with an empty message and stops here, so
                        // the completion event is not raised.
                        OnlineHandlerErrorEvent(nErrorCode, "");
                        return;
                    }
                }
                OnlineHandlerActionCompleteEvent(sMetaActionResult);
            

            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("GetServerURL --- oDalvoniaManager_MetaFunctionCompleteEvent Exception ::: " + ex.Message);
                // Every exception in this handler, including malformed reply XML, is reported as
                // SETTINGS_ERROR_LOGIN and carries the exception text.
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, ex.Message);
            }
           
        }
        #endregion Events

        #region private methods

        /// <summary>
        /// Builds a MetaFunction header and adds a ClientXml element with the request. If any step
        /// throws, the error is logged and the method returns what it had built, which is null if
        /// the header itself failed.
        /// </summary>
        private XmlDocument xDocCreateServerURLActionXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {

            XmlDocument xDocActionXml = null;
            try
            {
                string sCurrentActionID = Guid.NewGuid().ToString();
                xDocActionXml = this.xmlDocBuildActionHeader("MetaFunction", 1, "");


                XmlElement xElementActionNode = (XmlElement)xDocActionXml.SelectSingleNode("OnlineApi/Action");

                //create the client xml
                XmlElement xElementClientXml = xDocActionXml.CreateElement("ClientXml");

                StringBuilder sRootInnerXml = new StringBuilder();
                sRootInnerXml.Append("<Root><Settings>");
                // With no token the request is GetUserServerURL and holds the email only. With a
                // token it is GetServerURLByAccountToken and also holds an AccountToken element.
                if (String.IsNullOrEmpty(_deploymentToken))
                {
                    sRootInnerXml.Append("<Action>GetUserServerURL</Action>");
                }
                else
                {
                    sRootInnerXml.Append("<Action>GetServerURLByAccountToken</Action>");
                }
                

                sRootInnerXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                                                       
                if (!String.IsNullOrEmpty(_deploymentToken))
                {
                    sRootInnerXml.Append("<AccountToken><![CDATA[" + sEscapeCData(_deploymentToken) + "]]></AccountToken>");
                }
                
                sRootInnerXml.Append("</Settings></Root>");

                // Assigning InnerXml parses the assembled string, so a malformed fragment throws
                // XmlException here and control goes to the catch.
                xElementClientXml.InnerXml = sRootInnerXml.ToString();

                // If the header lacks an OnlineApi/Action node, the document is returned without
                // any ClientXml.
                if (xElementActionNode != null)
                {
                    xElementActionNode.AppendChild(xElementClientXml);
                }
            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.log_DANGER, GenieLog.LogActionType.ACT_MACHINE_ADD);
            }

            return xDocActionXml;
        }



        #endregion private methods

        /// <summary>
        /// Accepts every policy node unconditionally.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

    }
}
