/*
 * Asks the online service to run a ResetHashDeletedFlag action for one machine and, when the
 * service reports success, removes local hash-fix files through Settings.
 * vSendOnlineHandlerRequest attaches two handlers to the shared oDalvoniaManager, then gives it a
 * settings document followed by an action document carrying the account email, password and
 * machine GUID. The manager answers through MetaFunctionCompleteEvent with response XML. The
 * ErrorCode in that XML decides between raising OnlineHandlerErrorEvent and running the file
 * cleanup. Manager errors are forwarded unchanged.
 */
using System;
using System.Text;
using System.Xml;

using OnlineManager.CommonTypes;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class ResetHashFlag : OnlineHandlerBase
    {
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            // Handlers are attached before vPrepareActions runs, so a completion or error raised
            // during that call is not missed.
            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);

            XmlDocument[] oActions = { xDocCreateSettingsXMLforOMCall(null, false, false),
            CreateActionXML(oMachineInfo) };

            oDalvoniaManager.vPrepareActions(oActions, true);
        }

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            XmlDocument o = new XmlDocument();
            o.LoadXml(sMetaActionResult);
            // Preset code kept when the response has no ErrorCode node; in that case this value
            // alone decides whether the cleanup below runs.
            DalvoniaErrorCodes oErrorCode = (DalvoniaErrorCodes)2017;

            // Absolute path, so the response root must be OnlineApi; any other root leaves
            // errorNode null.
            XmlNode errorNode = o.SelectSingleNode("/OnlineApi/Response/ErrorCode");

            if (errorNode != null)
            {
                // InnerText must be an integer string; otherwise Convert.ToInt32 throws
                // FormatException, and nothing here catches it.
                oErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorNode.InnerText);

                if (oErrorCode != DalvoniaErrorCodes.Success)
                {
                    OnlineHandlerErrorEvent(oErrorCode, "");
                    return;
                }
            }
            // Reached either with a parsed Success code or with the preset when no ErrorCode node
            // exists.
            if (oErrorCode == DalvoniaErrorCodes.Success)
                Settings.GetInstance().RemoveCSHashFixFiles();
        }

        private XmlDocument CreateActionXML(MachineInfo oMachineInfo)
        {

            XmlDocument oModifyAccDoc = null;
            try
            {
                string guid = Guid.NewGuid().ToString();

                oModifyAccDoc = xmlDocBuildActionHeader(OnlineApiMetaFunction.MetaFunction.ToString(), 1, "");

                // If the header lacks OnlineApi/Action, the cast yields null and AppendChild
                // throws. The catch then returns the header document without ClientXml.
                XmlElement oActionElement = (XmlElement)oModifyAccDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement oClientX = oModifyAccDoc.CreateElement("ClientXml");

                StringBuilder oClientXml = new StringBuilder();

                oClientXml.Append("<Root><Settings>");
                oClientXml.Append("<Action>ResetHashDeletedFlag</Action>");
                oClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                oClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                oClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                oClientXml.Append("</Settings></Root>");

                // Assigning InnerXml parses the built string, so malformed content throws
                // XmlException here and lands in the catch.
                oClientX.InnerXml = oClientXml.ToString();

                oActionElement.AppendChild(oClientX);
            }
            catch (Exception oException)
            {
                CoreStaticMembers.ologger.LogException("Failed creating action XML for GetCSV.", oException);
            }
            return oModifyAccDoc;
        }

        /// <summary>
        /// Accepts every policy node without examining it.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

    }
}
