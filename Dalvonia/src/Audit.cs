/*
 * Sends an InsertAudit request through the shared oDalvoniaManager and relays the server's reply
 * as events. A caller sets ActionType, FileName and SQLBackupType and calls SetSettings before
 * vSendOnlineHandlerRequest. That method attaches this instance's handlers to the manager and
 * hands it a settings document followed by the action document. The completion handler checks the
 * reply's ErrorCode and reports each outcome twice, through the base-class events and through
 * ActionCompelete or ActionError.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class Audit : OnlineHandlerBase
    {
        #region Events --------------------------------------------------------

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        public event SharedEvents.ActionCompeleteDelegate ActionCompelete;

        public event SharedEvents.ActionErrorDelegate ActionError;

        #endregion Events -----------------------------------------------------

        #region Variables -----------------------------------------------------

        /// <summary>
        /// Stays null until SetSettings runs, and vSendOnlineHandlerRequest refuses to start while
        /// it is null.
        /// </summary>
        private Settings thisSettings;

        #endregion Variables --------------------------------------------------

        #region Methods -------------------------------------------------------

        public AuditActionTypes.ActionType ActionType { get; set; }

        public string FileName { get; set; }

        public SQLBackupManager.SharedClass.BackupType SQLBackupType { get; set; }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // A request made before SetSettings throws here, before any handler is attached or any
            // document is built.
            if (thisSettings == null)
            {
                throw new Exception("Invalid settings specified");
            }
            // Detaching before attaching stops repeated requests on this instance from stacking
            // duplicate subscriptions, which would raise every event more than once per reply.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            oDalvoniaManager.ForceSettings();
            oDalvoniaManager.vPrepareActions(
                new System.Xml.XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(thisSettings,false, false),
                    xDocCreateServerURLActionXML(oMachineInfo)
                }, true);
        }

        /// <summary>
        /// Forwards a manager error to both event sets; ActionError receives only the code, with
        /// null in place of the message.
        /// </summary>
        void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent?.Invoke(errorCode, errorMessage);
            ActionError?.Invoke(errorCode, null);
        }

        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Malformed XML or a non-numeric ErrorCode throws inside this block, and the empty
            // catch then ends the handler with no event raised.
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(sMetaActionResult);
                // Stays 0 when the reply has no ErrorCode element, and that 0 is what
                // ActionCompelete then receives.
                DalvoniaErrorCodes returnedErrorCode = 0;
                XmlNode errorCodeNode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (errorCodeNode != null)
                {
                    // A reply holding <ErrorCode>5</ErrorCode> yields the code with value 5; any
                    // value other than None raises both error events and skips the completion
                    // events.
                    returnedErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCodeNode.InnerText);
                    if (returnedErrorCode != DalvoniaErrorCodes.None)
                    {
                        OnlineHandlerErrorEvent?.Invoke(returnedErrorCode, "");
                        ActionError?.Invoke(returnedErrorCode, null);
                        return;
                    }
                }
                OnlineHandlerActionCompleteEvent?.Invoke(sMetaActionResult);
                ActionCompelete?.Invoke(returnedErrorCode, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a MetaFunction header and appends a ClientXml element holding the InsertAudit
        /// settings under OnlineApi/Action. If building the header throws, null is returned; if a
        /// later step throws, the exception is logged and the header-only document is returned.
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
                sbActionXML.Append("<Action>InsertAudit</Action>");
                // The credentials pass through sEscapeCData before going inside CDATA, while GUID,
                // FileName and the two enum integers are inserted as they are.
                sbActionXML.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbActionXML.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbActionXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbActionXML.Append("<ActionType><![CDATA[" + (int)ActionType + "]]></ActionType>");
                sbActionXML.Append("<FileName><![CDATA[" + FileName + "]]></FileName>");
                sbActionXML.Append("<SQLType><![CDATA[" + (int)SQLBackupType + "]]></SQLType>");
                sbActionXML.Append("</Settings></Root>");

                //Create the ActionDataNode Xmlnode and assign its InnerXml to the ClientData string
                xElemActionHolder.InnerXml = sbActionXML.ToString();
                // Assigning InnerXml parses the assembled string, so it must be well-formed; a
                // missing Action node leaves the document without client settings.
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
        #endregion Methods ----------------------------------------------------
    }
}
