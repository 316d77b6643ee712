/*
 * Tells the backup server that a restore started or finished (action ReportJobStatus: the report's
 * type, its UTC date as a file time, and for a finished restore the count and size of what was
 * restored); raises eventStatusReportComplete with the server's code, or eventStatusReportError.
 */
using System;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class StatusReport
    {
        public enum ReportType
        {
            RestoreStarted = 1,
            RestoreCompleted = 2
        }

        public ReportType Type;
        public DateTime ReportDateUTC;
        public long JobRunCount;
        public long JobRunSize;
    }

    public class StatusReportOnlineHandler : OnlineHandlerBase
    {
        public delegate void StatusReportCompleteDelegate(DalvoniaErrorCodes code);
        public delegate void StatusReportErrorDelegate(DalvoniaErrorCodes code);
        public event StatusReportCompleteDelegate eventStatusReportComplete;
        public event StatusReportErrorDelegate eventStatusReportError;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        private readonly Settings _settings;
        private StatusReport _report;

        public StatusReportOnlineHandler(Settings settings)
        {
            _settings = settings;
        }

        public void SetStatus(StatusReport report)
        {
            _report = report;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (_settings == null || _report == null)
                throw new Exception("Invalid settings or report specified");
            oDalvoniaManager.MetaFunctionCompleteEvent -= OnComplete;
            oDalvoniaManager.ErrorOccurred -= OnError;
            oDalvoniaManager.MetaFunctionCompleteEvent += OnComplete;
            oDalvoniaManager.ErrorOccurred += OnError;
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(_settings, false, false), CreateActionXml(oMachineInfo) }, true);
        }

        private void OnError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (eventStatusReportError != null)
                eventStatusReportError(errorCode);
        }

        private void OnComplete(string result)
        {
            DalvoniaErrorCodes code = DalvoniaErrorCodes.OK;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(result);
                XmlNode error = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (error != null)
                    code = (DalvoniaErrorCodes)Convert.ToInt32(error.InnerText);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing status report response", ex);
                OnError(DalvoniaErrorCodes.RequestFailed, "");
                return;
            }
            if (code != DalvoniaErrorCodes.OK)
            {
                OnError(code, "");
                return;
            }
            if (eventStatusReportComplete != null)
                eventStatusReportComplete(code);
        }

        private XmlDocument CreateActionXml(MachineInfo info)
        {
            XmlDocument doc = xmlDocBuildActionHeader("MetaFunction", 1, string.Empty);
            XmlNode action = doc.SelectSingleNode("OnlineApi/Action");
            XmlElement clientXml = doc.CreateElement("ClientXml");
            StringBuilder sb = new StringBuilder();
            sb.Append("<Root><Settings>");
            sb.Append("<Action>ReportJobStatus</Action>");
            sb.Append("<AccountEmail><![CDATA[" + sEscapeCData(info.AccountEmail) + "]]></AccountEmail>");
            sb.Append("<AccountPassWord><![CDATA[" + sEscapeCData(info.AccountPassWord) + "]]></AccountPassWord>");
            sb.Append("<GUID><![CDATA[" + info.MachineGUID + "]]></GUID>");
            sb.Append("<ReportType>" + (int)_report.Type + "</ReportType>");
            sb.Append("<ReportDate>" + _report.ReportDateUTC.ToFileTimeUtc() + "</ReportDate>");
            sb.Append("<JobRunCount>" + _report.JobRunCount + "</JobRunCount>");
            sb.Append("<JobRunSize>" + _report.JobRunSize + "</JobRunSize>");
            sb.Append("</Settings></Root>");
            clientXml.InnerXml = sb.ToString();
            action.AppendChild(clientXml);
            return doc;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
