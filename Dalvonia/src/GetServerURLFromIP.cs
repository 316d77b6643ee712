/*
 * Sends a GetServerURLByIPAddress request through oDalvoniaManager and reports the reply through
 * the base-class events. After SetSettings, vSendOnlineHandlerRequest attaches this instance's
 * handlers, forces the manager's settings and passes a settings document followed by the action
 * document. The completion handler raises OnlineHandlerActionCompleteEvent with the raw reply on
 * success and OnlineHandlerErrorEvent for a code other than None, and it turns any exception into
 * an error event.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class GetServerURLFromIP : OnlineHandlerBase
    {
        /// <summary>
        /// Must be set through SetSettings first; vSendOnlineHandlerRequest throws while it is
        /// null.
        /// </summary>
        private Settings thisSettings;
        private string _deploymentToken;

        #region Events
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        public void SetToken(string token)
        {
            _deploymentToken = token;
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (thisSettings == null)
            {
                throw new Exception("Invalid settings specified");
            }
            // Detaching before attaching stops repeated requests from registering the handlers
            // twice on the shared manager.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);



            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            oDalvoniaManager.ForceSettings();
            // The settings document goes first and the action document second.
            oDalvoniaManager.vPrepareActions(
                new System.Xml.XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(thisSettings,false, false),
                    xDocCreateServerURLActionXML(oMachineInfo)
                }, true);
        }

        /// <summary>
        /// Passes manager errors straight through, message included.
        /// </summary>
        void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                // Stays 0 when ErrorCode is absent, and the reply is then treated as a success.
                DalvoniaErrorCodes returnedErrorCode = 0;
                XmlNode errorCodeNode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorCodeNode != null)
                {
                    // <ErrorCode>4</ErrorCode> becomes the code with value 4 and, unless that is
                    // None, raises the error event instead of completion.
                    returnedErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCodeNode.InnerText);
                    if (returnedErrorCode != DalvoniaErrorCodes.None)
                    {
                        OnlineHandlerErrorEvent(returnedErrorCode, "");
                        return;
                    }
                }
                // Subscribers get the raw reply text and must find the URL in it themselves.
                OnlineHandlerActionCompleteEvent(sMetaActionResult);
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from a subscriber is logged, then surfaced as
                // SETTINGS_ERROR_LOGIN carrying the exception's message.
                CoreStaticMembers.ologger.LogToFile("GetServerURLFromIP --- oDalvoniaManager_MetaFunctionCompleteEvent Exception ::: " + ex.Message);
                OnlineHandlerErrorEvent(DalvoniaErrorCodes.SETTINGS_ERROR_LOGIN, ex.Message);
            }
        }

        #region private prototypes
        /// <summary>
        /// Builds a MetaFunction header and, when OnlineApi/Action exists, appends ClientXml with
        /// Root/Settings/Action set to GetServerURLByIPAddress. A failure after the header is built
        /// is logged and the header-only document is returned; a failure while building the header
        /// returns null.
        /// </summary>
        private XmlDocument xDocCreateServerURLActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument oActionDocument = null;
            try
            {
                string sGUID = Guid.NewGuid().ToString();

                //Build the header for this action
                oActionDocument = xmlDocBuildActionHeader("MetaFunction", 1, "");

                //Locate the Action Node
                XmlElement actionNode = (XmlElement)oActionDocument.SelectSingleNode("OnlineApi/Action");

                //Make the data node that will hold InnerXml
                XmlElement xElemActionHolder = oActionDocument.CreateElement("ClientXml");

                //Write the client Xml into the A string builder
                StringBuilder sbActionXML = new StringBuilder();
                sbActionXML.Append("<Root><Settings>");
                sbActionXML.Append("<Action>GetServerURLByIPAddress</Action>");
                sbActionXML.Append("</Settings></Root>");
                //Create the ActionDataNode Xmlnode and assign its InnerXml to the ClientData string
                xElemActionHolder.InnerXml = sbActionXML.ToString();
                if (actionNode != null)
                {
                    actionNode.AppendChild(xElemActionHolder);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message);
            }
            return oActionDocument;
        }

        /// <summary>
        /// Accepts every policy node unconditionally.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
        #endregion
    }
}
