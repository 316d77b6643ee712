using System;
using System.Collections.Generic;
using System.Xml;
using Dalvonia.CommonTypes;
using GenieLog;
using Dalvonia.BackupManager;
using LanreNor;

namespace Dalvonia.OnlineHandler
{
	public class InsertFailedBackedUpFiles : OnlineHandlerBase
	{
        /// <summary>
        /// provides structure holding one file`s info
        /// </summary>
        public struct FailedFileInfo
        {
            public string FilePath { get; set; }
            public PendingReason Reason { get; set; }
            public FailedBackedUpFilesStatus Status { get; set; }
        }

        public InsertFailedBackedUpFiles() { }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public bool Success { get; set; }

        /// <summary>
        /// list of files that will be used when making the request
        /// </summary>
        List<FailedFileInfo> _files;

        /// <summary>
        /// populates internal files collection with the passed in items , when request is fired using the function vSendOnlineHandlerRequest, all files will be considered which where populated previously by this function
        /// </summary>
        public void SetFiles(List<FailedFileInfo> files)
        {
            _files = new List<FailedFileInfo>();
            if (files == null)
                return;
            _files.AddRange(files);
        }

        /// <summary>
        /// favorable number of total files to calculate percentage
        /// </summary>
        long _TotalFailedFiles;
        public long TotalFailedFiles
        {
            get { return _TotalFailedFiles; }
            set { _TotalFailedFiles = value; }
        }
                

		public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
		{
            if(_files == null)
            {
                throw new System.Exception("files collection not initialized");
            }

            Success = false;

            oDalvoniaManager.MetaFunctionCompleteEvent -= oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= oDalvoniaManager_ErrorOccurred;
            oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;

            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), CreateInsertFailedBackedUpFilesActionXML(oMachineInfo) }, true);
		}

        /// <summary>
        /// hooked to error occured online manager event
        /// </summary>
        /// <param name="errorCode"> error code returned from the online manager</param>
        /// <param name="errorMessage"> error message returned from online manager</param>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerError handler = OnlineHandlerErrorEvent;
            if (handler != null)
                handler(errorCode, errorMessage);
        }

        /// <summary>
        /// xml doc response for assigned function
        /// </summary>
        /// <param name="sMetaActionResult">xml doc reponse for assigned function</param>
        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
		{
			XmlDocument xDoc = new XmlDocument();
			xDoc.LoadXml(sMetaActionResult);
			
			DalvoniaErrorCodes eErrorCode = DalvoniaErrorCodes.SUCCESS_INTERNAL_FAILURE;

			XmlNode xNode_ErrorCode = xDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
			if (xNode_ErrorCode != null)
			{
				eErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNode_ErrorCode.InnerText);
				if (eErrorCode != DalvoniaErrorCodes.OK_NoError)
				{
					Success = false;
					OnlineHandlerError handler = OnlineHandlerErrorEvent;
					if (handler != null)
						handler(eErrorCode, "");
					return;
				}
				Success = true;
			}
		}

        /// <summary>
        /// creates xml while handling, all the stuff and returns it to the caller
        /// </summary>
        private XmlDocument CreateInsertFailedBackedUpFilesActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDoc = null;
            try
            {
                xDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xNodeActionTag = (XmlElement)xDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement xNodeClientXmlTag = xDoc.CreateElement("ClientXml");

                //build the ClientXml in a string          
                System.Text.StringBuilder sbClientXml = new System.Text.StringBuilder();

                sbClientXml.Append("<Root><Settings>");

                if (IsUpdate)
                {
                    sbClientXml.Append("<Action>UpdateFailedBackedUpFiles</Action>");
                }
                else
                {
                    sbClientXml.Append("<Action>InsertFailedBackedUpFiles</Action>");
                }
                sbClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                if (!IsUpdate)
                {
                    sbClientXml.Append("<TotalFailedFiles><![CDATA[" + TotalFailedFiles + "]]></TotalFailedFiles>");
                }

                sbClientXml.Append("<ArrayOfGSFile>");

                foreach (FailedFileInfo info in _files)
                {
                    try
                    {
                        if (String.IsNullOrEmpty(info.FilePath))
                        {
                            continue;
                        }

                        sbClientXml.Append("<Files>");

                        string FilePath = String.Format("<FilePath><![CDATA[{0}]]></FilePath>", sEncodeBase64(info.FilePath));
                        sbClientXml.Append(FilePath);

                        string Reason = String.Format("<Reason><![CDATA[{0}]]></Reason>", Convert.ToInt32(info.Reason));
                        sbClientXml.Append(Reason);

                        string Status = String.Format("<Status><![CDATA[{0}]]></Status>", Convert.ToInt32(info.Status));
                        sbClientXml.Append(Status);

                        sbClientXml.Append("</Files>");
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed adding file to FailedBackedUpFiles, File path : " + info.FilePath, ex);
                    }
                }

                sbClientXml.Append("</ArrayOfGSFile>");

                sbClientXml.Append("</Settings></Root>");

                xNodeClientXmlTag.InnerXml = sbClientXml.ToString();

                //Add xml of the InsertFailedBackedUpFilesActionXML action to ROOTXML
                xNodeActionTag.AppendChild(xNodeClientXmlTag);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("CreateInsertFailedBackedUpFilesActionXML Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Entry);
            }

            return xDoc;
        }

        /// <summary>
        /// used to encode bytes to base 64
        /// </summary>
        /// <param name="sSoureString">passed in string to encode, should be in system original encoding</param>
        /// <returns>encoded base64 of the string</returns>
        private string sEncodeBase64(string sSoureString)
        {
            try
            {
                return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sSoureString));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" sEncodeBase64 ------------ Exception while Encoding File" + ex.Message, LogActionStatus.Failure, LogActionType.Entry);
                CoreStaticMembers.ologger.LogToFile(" sEncodeBase64 ------------ Exception while Encoding File" + ex.Message, LogActionStatus.Failure, LogActionType.Entry);
                return String.Empty;
            }
        }
        
        /// <summary>
        /// is not used, in fact it should never been called, as a result throws exception if it is called
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// set the request to be treated as an update request
        /// </summary>
        public bool IsUpdate { get; set; }
	}
}
