/*
 * Registers storage devices, given as serial number and volume info pairs, for a machine.
 * vSendOnlineHandlerRequest clears Success, attaches handlers to oDalvoniaManager, and queues a
 * settings document plus a RegisterStorageDevice action. The completion handler reports the
 * outcome by setting Success, and it raises only the error event, never the completion event, so
 * callers read the result from Success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using LanreNor;

namespace Dalvonia
{
    public class RegisterStorageDevice : OnlineHandlerBase
    {
        /// <summary>
        /// Maps each device serial number to its volume info. It must be set before sending, and
        /// entries with an empty key or empty value are left out of the request.
        /// </summary>
        public Dictionary<string, string> NewDevices { get; set; }
        public bool Success { get; set; }

        /// <summary>
        /// Sent to the server as the text "True" or "False" in an isForActivate element.
        /// </summary>
        public bool isForActivate = false;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            // Cleared first so that a stale true from an earlier request cannot survive a reply
            // that lacks an ErrorCode.
            this.Success = false;
            this.oDalvoniaManager.MetaFunctionCompleteEvent += this.oDalvoniaManager_MetaFunctionCompleteEvent;
            this.oDalvoniaManager.ErrorOccurred += this.oDalvoniaManager_ErrorOccurred;            
            this.oDalvoniaManager.vPrepareActions(new XmlDocument[] {
                this.xDocCreateSettingsXMLforOMCall(null, false, false),
                this.CreateActionXML(oMachineInfo)
            }, true);
        }

        /// <summary>
        /// Errors from the manager are not forwarded, so Success keeps the false set at send time.
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
        }

        /// <summary>
        /// Success becomes true only when the reply holds an ErrorCode equal to SUCCESS. When the
        /// node is missing, Success stays false and no event is raised.
        /// </summary>
        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            XmlDocument xDocResults = new XmlDocument();
            xDocResults.LoadXml(sMetaActionResult);
            DalvoniaErrorCodes nErrorCode = DalvoniaErrorCodes.EMPTY_PARENT_GUID;
            XmlNode xNodeError = xDocResults.SelectSingleNode("/OnlineApi/Response/ErrorCode");
            if (xNodeError != null)
            {
                nErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNodeError.InnerText);
                if (nErrorCode != DalvoniaErrorCodes.SUCCESS)
                {
                    this.Success = false;
                    OnlineHandlerErrorEvent(nErrorCode, "");
                    return;
                }
                
                this.Success = true;
            }
        }

        private XmlDocument CreateActionXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            XmlDocument xDocActionXml = null;           
            try
            {
                string sCurrentActionID = Guid.NewGuid().ToString();
                xDocActionXml = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xElementActionNode = (XmlElement)xDocActionXml.SelectSingleNode("OnlineApi/Action");
                XmlElement xElementClientXml = xDocActionXml.CreateElement("ClientXml");

                StringBuilder sRootInnerXml = new StringBuilder();
                sRootInnerXml.Append("<Root><Settings>");
                sRootInnerXml.Append("<Action>RegisterStorageDevice</Action>");
                sRootInnerXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sRootInnerXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sRootInnerXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sRootInnerXml.Append("<isForActivate><![CDATA[" + (this.isForActivate ? "True" : "False") + "]]></isForActivate>");
                sRootInnerXml.Append("<ArrayOfStorageDevices>");

                // For example, {"A1":"Vol1", "":"X"} yields one StorageDevice element, and an
                // empty dictionary yields an empty ArrayOfStorageDevices. If NewDevices is null,
                // the loop throws; the catch logs it and the header is returned without ClientXml.
                foreach (var device in NewDevices)
                {
                    if (string.IsNullOrEmpty(device.Key) || string.IsNullOrEmpty(device.Value))
                        continue;
                    sRootInnerXml.Append("<StorageDevice>");
                    // Serial numbers and volume info are placed in CDATA without going through
                    // sEscapeCData.
                    sRootInnerXml.Append("<SerialNumber><![CDATA[" + device.Key + "]]></SerialNumber>");
                    sRootInnerXml.Append("<VolumeInfo><![CDATA[" + device.Value + "]]></VolumeInfo>");
                    sRootInnerXml.Append("</StorageDevice>");
                }

                sRootInnerXml.Append("</ArrayOfStorageDevices>");
                sRootInnerXml.Append("</Settings></Root>");

                xElementClientXml.InnerXml = sRootInnerXml.ToString();
                xElementActionNode.AppendChild(xElementClientXml);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed creating action XML for GetCSV.", ex);
            }

            return xDocActionXml;
        }



        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
