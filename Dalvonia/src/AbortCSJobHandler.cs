/*
 * Sends a cold-storage abort request for one job to the server and turns the server's reply into
 * one of two events. A caller must first supply settings and a restore worker through SetSettings
 * and SetWorker. It then calls the three-argument vSendOnlineHandlerRequest, which stores the job
 * ID and source machine GUID, subscribes to the shared manager's completion and error events, and
 * queues a settings document followed by an AbortJob action document. When the manager reports
 * completion, the reply's ErrorCode decides whether eventAbortCSJobComplete or
 * eventAbortCSJobError fires. Manager errors and local exceptions go to eventAbortCSJobError.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;

using GenieLog;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using Xceed.Zip;

#region Dalvonia.CoreManager
namespace Dalvonia
{
    #region Handlers
    /// <summary>
    /// Handles one abort call at a time. The job ID and source GUID kept in fields are read later
    /// when the action XML is built, so they must be set before that build.
    /// </summary>
    public class AbortCSJobHandler : OnlineHandlerBase
    {
        public delegate void ColdStorageAbortJobCompleteDelegate
            (DalvoniaErrorCodes code);
        /// <summary>
        /// Raised once the server accepts the abort, with the reply's error code, which is ERR_NONE
        /// when the reply carries no ErrorCode node.
        /// </summary>
        public event ColdStorageAbortJobCompleteDelegate eventAbortCSJobComplete;

        public delegate void ColdStorageAbortJobErrorDelegate
            (DalvoniaErrorCodes code);
        /// <summary>
        /// Raised with the server's or the manager's error code, or with ERR_SERVER_4xx when
        /// sending or parsing throws locally.
        /// </summary>
        public event ColdStorageAbortJobErrorDelegate eventAbortCSJobError;

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        private delegate void SendRequestDel(MachineInfo info);
        /// <summary>
        /// Bound in the constructor to the one-argument overload, which has an empty body.
        /// </summary>
        private event SendRequestDel _delSendReq;

        /// <summary>
        /// Set by the three-argument send and read from there into the JobID element of the action
        /// XML.
        /// </summary>
        private string _coldJobID = "";
        private string _sourceMachineGUID = "";

        private Settings thisSettings;
        private RestoreWorkers _worker;      //an obj carrying all the list of files needed to restore
        
        public AbortCSJobHandler()
        {
            _delSendReq += this.vSendOnlineHandlerRequest;
        }

        public void SetSettings(Settings settings)
        {
            this.thisSettings = settings;
        }

        public void SetWorker(RestoreWorkers worker)
        {
            this._worker = worker;
        }

        /// <summary>
        /// Empty, because an abort needs a job ID and a source GUID; callers use the three-argument
        /// overload instead.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            
        }

        public void vSendOnlineHandlerRequest(MachineInfo oMachineInfo, String coldJobId, String sourceGUID)
        {
            try
            {
                // Each precondition failure is thrown here and caught below, so the caller never
                // sees an exception. It only receives eventAbortCSJobError with ERR_SERVER_4xx.
                if (this.thisSettings == null)
                {
                    throw new Exception("Invalid settings specified");
                }

                if (this._worker == null)
                {
                    throw new Exception("No Worker is specified");
                }

                if (string.IsNullOrEmpty(coldJobId))
                {
                    throw new Exception("No job ID specified to abort");
                }

                if (string.IsNullOrEmpty(sourceGUID))
                {
                    throw new Exception("No machine GUID specified to abort");
                }

                this._coldJobID = coldJobId;
                this._sourceMachineGUID = sourceGUID;

                // Removing before adding keeps one subscription per handler, even when the same
                // instance sends several requests. Removing a handler that is not attached has no
                // effect.
                oDalvoniaManager.MetaFunctionCompleteEvent -= this.oDalvoniaManager_MetaFunctionCompleteEvent;
                oDalvoniaManager.ErrorOccurred -= this.oDalvoniaManager_ErrorOccurred;

                oDalvoniaManager.MetaFunctionCompleteEvent += this.oDalvoniaManager_MetaFunctionCompleteEvent;
                oDalvoniaManager.ErrorOccurred += this.oDalvoniaManager_ErrorOccurred;

                // The settings document goes first and the abort action second. The action
                // document reads _coldJobID and _sourceMachineGUID, which is why they are stored
                // above.
                oDalvoniaManager.vPrepareActions(new XmlDocument[] {
                    this.xDocCreateSettingsXMLforOMCall(this.thisSettings, false, false),
                    this.xDocCreateCSAbortJobActionXml(oMachineInfo) }, true);        
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Exception sending abort request to server");
                CoreStaticMembers.ologger.LogException("Exception message: ", e);
                if (this.eventAbortCSJobError != null)
                {
                    this.eventAbortCSJobError.Invoke(DalvoniaErrorCodes.ERR_SERVER_4xx);
                }
            }
        }

        /// <summary>
        /// Forwards the manager's code unchanged; the message text is dropped.
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.eventAbortCSJobError.Invoke(errorCode);
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received abort job complete response");
            //All we need to know here is if the job is aborted or not
            //If the answer true it won't change, else return error

            try
            {
                XmlDocument oDoc = new XmlDocument();
                oDoc.LoadXml(sMetaActionResult);

                //Check error
                DalvoniaErrorCodes resCode = DalvoniaErrorCodes.ERR_NONE;
                // A missing ErrorCode node counts as success. A present node is parsed as an
                // integer and cast to the enum, and any value other than ERR_NONE ends the
                // handling with the error event.
                XmlNode resError = oDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (resError != null)
                {
                    resCode = (DalvoniaErrorCodes)Convert.ToInt32(resError.InnerText);
                    if (resCode != DalvoniaErrorCodes.ERR_NONE)
                    {
                        this.eventAbortCSJobError.Invoke(resCode);
                        return;
                    }
                }

                this.eventAbortCSJobComplete.Invoke(resCode);

            }
            catch (Exception ex)
            {
                // Malformed XML or a non-numeric ErrorCode lands here and is reported as
                // ERR_SERVER_4xx.
                CoreStaticMembers.ologger.LogException("Failed parsing abort cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                this.eventAbortCSJobError.Invoke(DalvoniaErrorCodes.ERR_SERVER_4xx);
            }
        }

    #region Xml Build Functions
        /// <summary>
        /// Builds the MetaFunction action with an AbortJob ClientXml block, wrapping each value in
        /// CDATA after passing it through sEscapeCData. The SourceMachinGUID element is added only
        /// when the global Settings instance, not thisSettings, reports IsIntelli.
        /// </summary>
        private XmlDocument xDocCreateCSAbortJobActionXml(MachineInfo oMachineInfo)
        {
            XmlDocument oDoc = null;
            try
            {
                string sActionGuid = Guid.NewGuid().ToString();

                oDoc = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement actionNode = (XmlElement)oDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement clientXmlNode = oDoc.CreateElement("ClientXml");

                StringBuilder sXml = new StringBuilder();
                sXml.Append("<Root><Settings>");

                sXml.Append("<Action>AbortJob</Action>");
                sXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sXml.Append("<GUID><![CDATA[" + sEscapeCData(oMachineInfo.MachineGUID) + "]]></GUID>");
                sXml.Append("<JobID><![CDATA[" + sEscapeCData(this._coldJobID) + "]]></JobID>");

                if (Settings.GetInstance().IsIntelli())
                {
                    sXml.Append("<SourceMachinGUID><![CDATA[" + sEscapeCData(this._sourceMachineGUID) + "]]></SourceMachinGUID>");
                }

                sXml.Append("</Settings></Root>");
                // Assigning InnerXml parses the built string, so markup that does not parse throws
                // here. The exception is rethrown, and the send method's catch reports it as an
                // error event.
                clientXmlNode.InnerXml = sXml.ToString();

                // If the header has no OnlineApi/Action node, the ClientXml block is left out and
                // the header document is returned alone.
                if (actionNode != null)
                {
                    actionNode.AppendChild(clientXmlNode);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: "
                    + ex.Message, LogActionStatus.Fail, LogActionType.Exception);
                throw;
            }

            return oDoc;
        }
        #endregion

        /// <summary>
        /// Accepts any policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
        #endregion
}
#endregion
