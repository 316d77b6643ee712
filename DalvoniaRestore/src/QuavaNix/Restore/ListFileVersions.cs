/*
 * The online handler of the versions dialog: asks the backup server for the stored versions of one
 * file of a machine (action ListFileVersions) and raises eventVersionsComplete with them, newest
 * first, or eventVersionsError with the server's error code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;

namespace QuavaNix.Restore
{
    public class ListFileVersions : Dalvonia.OnlineHandlerBase
    {
        public class VersionItem
        {
            public int Number;
            public long Size;
            public DateTime ModificationDate = DateTime.MinValue;
            public DateTime BackupDate = DateTime.MinValue;
        }

        public delegate void VersionsCompleteDelegate(List<VersionItem> versions);
        public delegate void VersionsErrorDelegate(DalvoniaErrorCodes code);
        public event VersionsCompleteDelegate eventVersionsComplete;
        public event VersionsErrorDelegate eventVersionsError;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        private Settings _settings;
        private string _path = string.Empty;
        private bool _isColdStorage;

        public void SetSettings(Settings settings)
        {
            _settings = settings;
        }

        public void GetVersions(MachineInfo info, string path, bool isColdStorage)
        {
            _path = (path ?? string.Empty).Replace(":", "").Replace('\\', '/');
            _isColdStorage = isColdStorage || _path.StartsWith("Cold Storage") || _path.StartsWith("Storage");
            vSendOnlineHandlerRequest(info);
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (_settings == null)
                throw new Exception("Invalid settings specified");
            oDalvoniaManager.MetaFunctionCompleteEvent -= OnComplete;
            oDalvoniaManager.ErrorOccurred -= OnError;
            oDalvoniaManager.MetaFunctionCompleteEvent += OnComplete;
            oDalvoniaManager.ErrorOccurred += OnError;
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(_settings, false, false), CreateActionXml(oMachineInfo) }, true);
        }

        private void OnError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (eventVersionsError != null)
                eventVersionsError(errorCode);
        }

        private void OnComplete(string result)
        {
            List<VersionItem> versions = new List<VersionItem>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(result);
                XmlNode error = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (error != null && (DalvoniaErrorCodes)Convert.ToInt32(error.InnerText) != DalvoniaErrorCodes.NoError)
                {
                    OnError((DalvoniaErrorCodes)Convert.ToInt32(error.InnerText), "");
                    return;
                }
                foreach (XmlNode node in doc.SelectNodes("/OnlineApi/Response/Message/Versions/Version"))
                {
                    VersionItem item = new VersionItem();
                    item.Number = Convert.ToInt32(node.Attributes.GetNamedItem("V").Value);
                    item.Size = Convert.ToInt64(node.Attributes.GetNamedItem("Size").Value);
                    long date = Convert.ToInt64(node.Attributes.GetNamedItem("M_Date").Value);
                    if (date > 0)
                        item.ModificationDate = DateTime.FromFileTime(date);
                    XmlNode backup = node.Attributes.GetNamedItem("B_Date");
                    if (backup != null && Convert.ToInt64(backup.Value) > 0)
                        item.BackupDate = DateTime.FromFileTime(Convert.ToInt64(backup.Value));
                    versions.Add(item);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing file versions", ex);
                OnError(DalvoniaErrorCodes.RequestFailed, "");
                return;
            }
            versions.Sort(delegate(VersionItem a, VersionItem b) { return b.Number.CompareTo(a.Number); });
            if (eventVersionsComplete != null)
                eventVersionsComplete(versions);
        }

        private XmlDocument CreateActionXml(MachineInfo info)
        {
            XmlDocument doc = xmlDocBuildActionHeader("MetaFunction", 1, string.Empty);
            XmlNode action = doc.SelectSingleNode("OnlineApi/Action");
            XmlElement clientXml = doc.CreateElement("ClientXml");
            StringBuilder sb = new StringBuilder();
            sb.Append("<Root><Settings>");
            sb.Append("<Action>ListFileVersions</Action>");
            sb.Append("<AccountEmail><![CDATA[" + sEscapeCData(info.AccountEmail) + "]]></AccountEmail>");
            sb.Append("<AccountPassWord><![CDATA[" + sEscapeCData(info.AccountPassWord) + "]]></AccountPassWord>");
            sb.Append("<GUID><![CDATA[" + info.MachineGUID + "]]></GUID>");
            sb.Append("<Path><![CDATA[" + _path + "]]></Path>");
            sb.Append("<IsForColdStorage>" + _isColdStorage + "</IsForColdStorage>");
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
