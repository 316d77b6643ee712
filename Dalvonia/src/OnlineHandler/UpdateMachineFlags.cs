/*
 * Sends one UpdateMachineFlags request to the online manager and reports its outcome through the
 * base handler events. A caller sets FlagNumber and IsSet, then calls vSendOnlineHandlerRequest,
 * which hooks the manager's completion and error events and queues a settings document plus the
 * action document built from those two properties. When a response or error arrives, the handlers
 * first unhook themselves, so each send handles one outcome. A successful response sets Success
 * and raises the complete event with the raw response XML; a non-OK error code raises the error
 * event instead.
 */
using System;
using System.Xml;
using Dalvonia.CommonTypes;
using GenieLog;
using LanreNor;

namespace Dalvonia.OnlineHandler
{
    public class UpdateMachineFlags : OnlineHandlerBase
    {
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public bool Success { get; set; }

        public long FlagNumber { get; set; }

        public bool IsSet { get; set; }

        /// <summary>
        /// prepares the needed xml , sends the request...
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Removing before adding keeps one subscription per handler, so repeated sends do not
            // process the same response twice.
            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
            oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
            
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocUpdateMachineFlagsActionXML(oMachineInfo) }, true);
        }

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Unhooking here as well as on completion means whichever outcome arrives first ends
            // this request; the next send subscribes again.
            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// handles the response
        /// </summary>
        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sMetaActionResult);

            DalvoniaErrorCodes eErrorCode = DalvoniaErrorCodes.SUCCESS_INTERNAL_FAILURE;

            XmlNode xNode_ErrorCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
            // When the response has no ErrorCode node, Success keeps its earlier value and the
            // complete event still fires.
            if (xNode_ErrorCode != null)
            {
                eErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNode_ErrorCode.InnerText);
                if (eErrorCode != DalvoniaErrorCodes.OK_NoError)
                {
                    Success = false;
                    OnlineHandlerErrorEvent(eErrorCode, "");
                    return;
                }
                Success = true;
            }
            // Only the raw response string is passed on; the flag result is not parsed here, so
            // listeners read it from that XML.
            if (OnlineHandlerActionCompleteEvent != null)
                OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        private XmlDocument xDocUpdateMachineFlagsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xNodeActionTag = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xNodeClientXmlTag = xDoc.CreateElement("ClientXml");

                //build the ClientXml in a string
                System.Text.StringBuilder sbClientXml = new System.Text.StringBuilder();

                // The settings are built as text and parsed by InnerXml below, so the credentials
                // go through sEscapeCData, while the GUID and numbers are written into CDATA as
                // they are.
                sbClientXml.Append("<Root><Settings>");

                sbClientXml.Append("<Action>UpdateMachineFlags</Action>");
                sbClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                sbClientXml.Append("<FlagNumber><![CDATA[" + FlagNumber + "]]></FlagNumber>");
                // bool.ToString writes "True" or "False", so IsSet = true sends
                // <IsSet><![CDATA[True]]></IsSet>.
                sbClientXml.Append("<IsSet><![CDATA[" + IsSet.ToString() + "]]></IsSet>");

                sbClientXml.Append("</Settings></Root>");

                xNodeClientXmlTag.InnerXml = sbClientXml.ToString();

                //Add xml of the UpdateMachineFlags action to ROOTXML
                xNodeActionTag.AppendChild(xNodeClientXmlTag);
            }
            catch (Exception ex)
            {
                // The exception is only logged, so the document returned may be null or lack
                // ClientXml, and it is still queued by the caller.
                CoreStaticMembers.ologger.LogToFile("UpdateMachineFlags --- xDocUpdateMachineFlagsActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Entry);
            }

            return xDoc;
        }


        /// <summary>
        /// not used
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            // Returning true makes any policy node compare as matching.
            return true;
        }

    }
}
