using System;
using System.Text;
using System.Xml;

using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.OnlineHandler
{
    // A meta-function request that carries the account credentials, this machine's GUID and a few
    // fields of its own, and hands the server's reply up unparsed (its callers read the reply).
    public abstract class AccountRequestHandler : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        private bool bEventsSubscribed = false;

        protected abstract string sActionName { get; }

        // The request's own fields, appended after AccountEmail / AccountPassWord / GUID.
        protected virtual void vAppendFields(StringBuilder sbClientXml, MachineInfo oMachineInfo)
        {
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;
                oDalvoniaManager.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
                oDalvoniaManager.ErrorOccurred += new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            }
            oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateActionXML(oMachineInfo) }, true);
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            if (OnlineHandlerActionCompleteEvent != null)
                OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (OnlineHandlerErrorEvent != null)
                OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        protected static string sCData(string sValue)
        {
            return "<![CDATA[" + sEscapeCData(sValue) + "]]>";
        }

        private XmlDocument xDocCreateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xActionDoc = null;
            try
            {
                xActionDoc = xmlDocBuildActionHeader(MetaActions.MetaFunction.ToString(), 1, "");
                XmlElement xActionNode = (XmlElement)xActionDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement xClientXml = xActionDoc.CreateElement("ClientXml");

                StringBuilder sb = new StringBuilder();
                sb.Append("<Root><Settings>");
                sb.Append("<Action>" + sActionName + "</Action>");
                sb.Append("<AccountEmail>" + sCData(oMachineInfo.AccountEmail) + "</AccountEmail>");
                sb.Append("<AccountPassWord>" + sCData(oMachineInfo.AccountPassWord) + "</AccountPassWord>");
                sb.Append("<GUID>" + sCData(oMachineInfo.MachineGUID) + "</GUID>");
                vAppendFields(sb, oMachineInfo);
                sb.Append("</Settings></Root>");

                xClientXml.InnerXml = sb.ToString();
                xActionNode.AppendChild(xClientXml);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed creating action XML for " + sActionName, e);
            }
            return xActionDoc;
        }
    }

    // Heartbeat of this machine (AccountManager.IsAlive).
    public class IsMachineAlive : AccountRequestHandler
    {
        protected override string sActionName { get { return "IsMachineAlive"; } }
    }

    // The account flags, build number and capacity warnings (AccountManager.GetUserFlags).
    public class GetUserFlags : AccountRequestHandler
    {
        public long TotalFilesBackedUp { get; set; }
        public long TotalPendingFiles { get; set; }

        protected override string sActionName { get { return "GetUserFlags"; } }

        protected override void vAppendFields(StringBuilder sbClientXml, MachineInfo oMachineInfo)
        {
            sbClientXml.Append("<TotalFilesBackedUp>" + TotalFilesBackedUp + "</TotalFilesBackedUp>");
            sbClientXml.Append("<TotalPendingFiles>" + TotalPendingFiles + "</TotalPendingFiles>");
        }
    }

    // This machine's policy (AccountManager.GetPolicy).
    public class GetPolicy : AccountRequestHandler
    {
        protected override string sActionName { get { return "GetPolicy"; } }
    }

    // The account's machines with their usage (AccountManager.GetUserMachinesInfo).
    public class GetUserMachinesInfo : AccountRequestHandler
    {
        protected override string sActionName { get { return "GetUserMachinesInfo"; } }
    }

    // The files deleted from the web site (AccountManager.GetDeletedFiles).
    public class GetDeletedFiles : AccountRequestHandler
    {
        protected override string sActionName { get { return "GetDeletedFiles"; } }
    }

    // The custom encryption password of this machine (AccountManager.SendEncryptionPassword).
    public class SendEncryptionPassword : AccountRequestHandler
    {
        protected override string sActionName { get { return "SetMachineEncryption"; } }

        protected override void vAppendFields(StringBuilder sbClientXml, MachineInfo oMachineInfo)
        {
            sbClientXml.Append("<EncryptionPassword>" + sCData(oMachineInfo.EncryptionPassWord) + "</EncryptionPassword>");
            sbClientXml.Append("<IsCustomEncryption>" + oMachineInfo.IsCustomEncryption + "</IsCustomEncryption>");
        }
    }
}

namespace Dalvonia
{
    // A new account and this machine on it (ActivationManager.Signup); the reply is an activation reply.
    public class Signup : OnlineHandler.AccountRequestHandler
    {
        protected override string sActionName { get { return "SignupAndActivate"; } }

        protected override void vAppendFields(StringBuilder sbClientXml, MachineInfo oMachineInfo)
        {
            sbClientXml.Append("<Email>" + sCData(oMachineInfo.AccountEmail) + "</Email>");
            sbClientXml.Append("<Password>" + sCData(oMachineInfo.AccountPassWord) + "</Password>");
            sbClientXml.Append("<Name>" + sCData(oMachineInfo.FullName) + "</Name>");
            sbClientXml.Append("<SystemAccount>" + sCData(oMachineInfo.SystemAccount) + "</SystemAccount>");
            sbClientXml.Append("<ComputerName>" + sCData(Environment.MachineName) + "</ComputerName>");
        }
    }
}
