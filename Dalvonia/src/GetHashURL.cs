/*
 * Asks the server for a GetCSV download path and keeps the answer in the public DownloadLink
 * field. vSendOnlineHandlerRequest attaches this instance's handlers to oDalvoniaManager and
 * passes it a settings document built from null settings plus the action document from
 * CreateActionXML. The completion handler sets or clears DownloadLink from the reply, so callers
 * read the field rather than receive the link through an event.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class GetHashURL : OnlineHandlerBase
    {
        #region Attributes
        /// <summary>
        /// Holds the trimmed CSVPath from the last successful reply; emptied by manager errors and
        /// by replies that carry no usable link.
        /// </summary>
        public string DownloadLink = "";
        #endregion

        #region Events
        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;
        #endregion

        #region public prototypes

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            
            // Detaching before attaching stops repeated requests from registering the handlers
            // twice on the shared manager.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);

            // No settings object is passed here and ForceSettings is not called before the actions
            // are prepared.
            oDalvoniaManager.vPrepareActions(
                new System.Xml.XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(null,false, false),
                    CreateActionXML(oMachineInfo)
                }, true);

        }

        /// <summary>
        /// Clears the link without raising any event, so a caller sees the failure only as an empty
        /// DownloadLink.
        /// </summary>
        void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            DownloadLink = "";
        }

        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // With no try block here, unparsable XML or a non-numeric ErrorCode throws out to
            // whatever raised the completion event.
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sMetaActionResult);
            // Starting from Failed_Unknown means a reply with no ErrorCode element skips the link
            // lookup and falls through to clearing DownloadLink.
            DalvoniaErrorCodes returnedErrorCode = DalvoniaErrorCodes.Failed_Unknown;
            XmlNode errorCodeNode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
            if (errorCodeNode != null)
            {
                returnedErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(errorCodeNode.InnerText);
                // Any code other than None raises OnlineHandlerErrorEvent and returns, leaving
                // DownloadLink as it was before.
                if (returnedErrorCode != DalvoniaErrorCodes.None)
                {
                    OnlineHandlerErrorEvent(returnedErrorCode, "");
                    return;
                }
            }
            if (returnedErrorCode == DalvoniaErrorCodes.None)
            {
                XmlNode messageNode = xDoc.SelectSingleNode("/OnlineApi/Response/Message/DownloadLink");
                if (messageNode != null)
                {
                    // The path comes from the CSVPath attribute, not the element text:
                    // <DownloadLink CSVPath=" a.csv "/> sets DownloadLink to "a.csv" after
                    // trimming.
                    XmlNode xNodeAttribute = messageNode.Attributes.GetNamedItem("CSVPath");
                    if (xNodeAttribute != null)
                    {
                        DownloadLink = xNodeAttribute.Value.Trim();
                        return;
                    }
                }
            }
            DownloadLink = "";
        }

        #endregion

        #region private prototypes
        /// <summary>
        /// Builds a MetaFunction header and appends ClientXml carrying the GetCSV action,
        /// credentials and machine GUID. If OnlineApi/Action is missing, AppendChild throws, the
        /// exception is logged and the document is returned without ClientXml; a failed header
        /// returns null.
        /// </summary>
        private XmlDocument CreateActionXML(MachineInfo oMachineInfo)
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
                sbActionXML.Append("<Action>GetCSV</Action>");
                sbActionXML.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbActionXML.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbActionXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbActionXML.Append("</Settings></Root>");

                //Create the ActionDataNode Xmlnode and assign its InnerXml to the ClientData string

                xElemActionHolder.InnerXml = sbActionXML.ToString();
                actionNode.AppendChild(xElemActionHolder);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed creating action XML for GetCSV.", e);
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
