/*
 * Sends a SetADP action that carries the account credentials plus an RSA-encrypted copy of the
 * account password, then relays the service's answer to this handler's subscribers.
 * vSendOnlineHandlerRequest builds a settings document and the action document first. It then
 * attaches handlers to the shared oDalvoniaManager and passes both documents to vPrepareActions.
 * EncryptPass reads an RSA key from an encrypted file through Settings and returns the password
 * encrypted with it as Base64. The first manager event, completion or error, is forwarded with
 * null-conditional invocation, and both handlers are then detached.
 */
using System;
using System.Xml;
using System.Text;
using System.Data;
using OnlineManager.CommonTypes;
using ZetaLongPaths;
using LanreNor;
using System.Security.Cryptography;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class UpdatePassword : OnlineHandlerBase
    {
        #region Global Vars
        public string sGetUserInfoXMLPath { get; set; }

        #endregion

        #region Events Region

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion
        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {
            // The builder catches its own exceptions, including those from EncryptPass, so
            // building both documents before subscribing does not throw here.
            XmlDocument[] oActions = { xDocCreateSettingsXMLforOMCall(null, false, false),
                                        xDocCreateGetUserInfoActionXML(oMachineInfo)};

            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);

            oDalvoniaManager.vPrepareActions(oActions, true);
        }

        private void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending UpdatePassword request: " + errorCode + " " + errorMessage);
            // The null-conditional invoke skips the call when nobody subscribed, so the detach
            // lines below still run.
            OnlineHandlerErrorEvent?.Invoke(errorCode, errorMessage);
            // A new delegate with the same target and method compares equal, so this removes the
            // handler added in vSendOnlineHandlerRequest.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent?.Invoke(sMetaActionResult);
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new System.NotSupportedException();
        }

        #region Online Comm Utils

        /// <summary>
        /// Returns null if the header build throws; on a later failure it returns the header
        /// without ClientXml.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument oModifyAccDoc = null;
            try
            {
                oModifyAccDoc = xmlDocBuildActionHeader(OnlineApiMetaFunction.MetaFunction.ToString(), 1, "");

                XmlElement oActionElement = (XmlElement)oModifyAccDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement oClientX = oModifyAccDoc.CreateElement("ClientXml");

                StringBuilder oClientXml = new StringBuilder();

                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo
                                                                     (Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                oClientXml.Append("<Root><Settings>");
                oClientXml.Append("<Action>SetADP</Action>");
                oClientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                oClientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                oClientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                // EncryptPass returns Base64, which has no ']' character and so cannot close the
                // CDATA early. If EncryptPass throws, control jumps to the catch before InnerXml
                // or AppendChild run.
                oClientXml.Append("<DeploymentPassword><![CDATA[" + EncryptPass(oMachineInfo.AccountPassWord) + "]]></DeploymentPassword>");

                oClientXml.Append("</Settings></Root>");

                oClientX.InnerXml = oClientXml.ToString();
                oActionElement.AppendChild(oClientX);
            }
            catch (Exception e)
            {
                // Only e.Message is logged; for EncryptPass failures that is the wrapper text, not
                // the inner cause.
                CoreStaticMembers.ologger.LogToFile("UpdatePassword --- sCreateGetUserInfoActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.Undefined);
            }
            return oModifyAccDoc;
        }

        /// <summary>
        /// Loads the RSA key text, encrypts the UTF-8 bytes of the password with it and returns the
        /// result as Base64. Every failure surfaces as an Exception whose inner exception holds the
        /// cause.
        /// </summary>
        private string EncryptPass(string password)
        {
            string sKey = string.Empty;
            try
            {
                // LoadSecureFile decrypts dppk.enc from the application base directory using _DK
                // and fills sKey through ref; any failure is rethrown with the original as inner
                // exception.
                Settings.LoadSecureFile(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "dppk.enc"), Settings.GetInstance()._DK, ref sKey);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed reading DPPK", ex);
            }

            // A load that succeeds but yields no key text is treated as a failure too.
            if (string.IsNullOrEmpty(sKey))
                throw new Exception("Failed reading DPPK. Key is null or empty");

            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                // FromXmlString expects RSA key XML; malformed text throws CryptographicException,
                // which the catch below wraps.
                rsa.FromXmlString(sKey);
                byte[] src = Encoding.UTF8.GetBytes(password);

                // Passing false selects PKCS#1 v1.5 padding, which limits plaintext to the modulus
                // size minus 11 bytes. With a 2048-bit key that is 256 − 11 = 245 UTF-8 bytes; a
                // longer password throws. The 256-byte ciphertext becomes 344 Base64 characters
                // and differs on each call because the padding is random.
                string dppkdx = Convert.ToBase64String(rsa.Encrypt(src, false));

                // An exception thrown here is caught by the catch below and rewrapped.
                if (string.IsNullOrEmpty(dppkdx))
                    throw new Exception("Failed reading DPPK DX or its simply empty");

                return dppkdx;
            }
            catch (Exception ex)
            {

                // Wraps any encryption failure, keeping the original as inner exception for the
                // caller.
                throw new Exception("Failed reading DPPK DX", ex);
            }

        }
        #endregion
    }
}
