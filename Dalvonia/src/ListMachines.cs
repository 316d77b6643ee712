/*
 * Requests the list of machines registered to an account through a MetaFunction ListMachines call.
 * The response's error code is turned into either the handler's error event or its complete event,
 * which carries the raw response XML. SetSettings must be called first. The token, ADFS and
 * manual-login values set beforehand decide the deployment and sign-in fields of the request.
 * Manager events are detached and reattached on every send, so one instance can be reused without
 * duplicate callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalvonia.CommonTypes;
using System.Xml;
using LanreNor;

namespace Dalvonia
{
	/// <summary>
	/// Class For List Machines
	/// </summary>
	public class ListMachines : OnlineHandlerBase
	{
		private Settings thisSettings;
		/// <summary>
		/// Account token; when it is non-empty the request is marked as a deployment, the token is
		/// sent and manual login is cleared.
		/// </summary>
		private string _token;
		private bool _isManualLogin;
		public bool DeploymentAuthentication { get; set; }

		public void SetToken(string token)
		{
			_token = token;
		}
		public bool ADFS { get; set; }
		public ListMachines()
		{
			DeploymentAuthentication = false;
			ADFS = false;
		}

		public void isManualLogin(bool value)
		{
			_isManualLogin = value;
		}
		public void SetSettings(Settings settings)
		{
			thisSettings = settings;
		}
		public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
		{
			if (thisSettings == null)
			{
                throw new Exception("Invalid settings specified");
			}
			// Handlers are removed before being added so each send leaves exactly one subscription
			// of each.
			oDalvoniaManager.MetaFunctionCompleteEvent -= new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
			oDalvoniaManager.ErrorOccurred -= new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
			oDalvoniaManager.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
			oDalvoniaManager.ErrorOccurred += new SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
			oDalvoniaManager.ForceSettings();
			oDalvoniaManager.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(thisSettings, false, false), xDocCreateListMachinesActionXML(oMachineInfo) }, true);
		}

		private void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
		{
			OnlineHandlerErrorEvent(errorCode, errorMessage);
		}



		public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
		public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
		public override event OnlineHandlerError OnlineHandlerErrorEvent;

		void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
		{
			// Parse xml
			try
			{
				XmlDocument xDocResult = new XmlDocument();
				xDocResult.LoadXml(sMetaActionResult);
				DalvoniaErrorCodes eErrorCode = DalvoniaErrorCodes.NoError;

				// Get the error code
				System.Xml.XmlNode xNodeErrorCode = xDocResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
				// Outcome rules: a missing ErrorCode, NoError and MultipleMachinesFound all raise
				// the complete event. ObjectInexistant becomes UserBlockedByAdmin only when
				// BlockedUser reads "true" in any letter case; otherwise it also falls through to
				// the complete event. Every other code raises the error event with an empty
				// message.
				if (xNodeErrorCode != null)
				{
					// Convert to Enum
					eErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNodeErrorCode.InnerText);
					if (eErrorCode == DalvoniaErrorCodes.ObjectInexistant)
					{
						XmlNode blockedUserNode = xDocResult.SelectSingleNode("OnlineApi/Response/Message/BlockedUser");
						if (blockedUserNode != null && !string.IsNullOrEmpty(blockedUserNode.InnerText))
						{
							if (blockedUserNode.InnerText.ToLowerInvariant().CompareTo("true") == 0)
							{
								OnlineHandlerErrorEvent(DalvoniaErrorCodes.UserBlockedByAdmin, "");
								return;
							}
						}
					}
					else
					{
						switch (eErrorCode)
						{
							case DalvoniaErrorCodes.NoError:
							case DalvoniaErrorCodes.MultipleMachinesFound:
								// No error or Multiple machines found, do not exit. Machine name was not provided.
								break;
							default:
								OnlineHandlerErrorEvent(eErrorCode, "");
								return;
						}
					}
				}
				// Subscribers receive the unparsed response string and read the machine list from
				// it themselves.
				OnlineHandlerActionCompleteEvent(sMetaActionResult);
			}
			catch (Exception exp)
			{
				Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- MetaFunctionCompleteEvent Exception ::: " + exp.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.Exception);
				// Invalid XML or a non-numeric ErrorCode lands here and is reported as
				// RequestFailed with the exception message.
				OnlineHandlerErrorEvent(DalvoniaErrorCodes.RequestFailed, exp.Message);
			}
		}
		/// <summary>
		/// creates listmachines action xml
		/// </summary>
		/// <param name="oMachineInfo"></param>
		/// <returns></returns>
		private XmlDocument xDocCreateListMachinesActionXML(MachineInfo oMachineInfo)
		{
			// 1. Create an Xml message document
			// 2. Add Settings for this call

			XmlDocument xDocActionPacket = null;
			try
			{
				Guid sAction = Guid.NewGuid();
				// Call the base function to create the action xml and append the action tag in it
				xDocActionPacket = xmlDocBuildActionHeader("MetaFunction", 1, string.Empty);
				//Append Action tag details
				XmlNode nodAction = xDocActionPacket.SelectSingleNode("OnlineApi/Action");
				XmlElement xElementClientXml = xDocActionPacket.CreateElement("ClientXml");
				//Sticking the whole xml in as CDATA   
				StringBuilder xDocProductAuthenticationInfo = new StringBuilder();

				xDocProductAuthenticationInfo.Append("<Root>");
				xDocProductAuthenticationInfo.Append("<Settings>");
				xDocProductAuthenticationInfo.Append("<Action>ListMachines</Action>");
				xDocProductAuthenticationInfo.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
				xDocProductAuthenticationInfo.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
				// IsDeploy is "1" when a token is set or ADFS is on, and "0" otherwise.
				xDocProductAuthenticationInfo.Append("<IsDeploy><![CDATA[" + ((!string.IsNullOrEmpty(_token) || ADFS) ? "1" : "0") + "]]></IsDeploy>");
				xDocProductAuthenticationInfo.Append("<IsSigninRequest><![CDATA[" + _isManualLogin.ToString() + "]]></IsSigninRequest>");
				if (!string.IsNullOrEmpty(_token))
				{
					xDocProductAuthenticationInfo.Append("<AccountToken><![CDATA[" + sEscapeCData(_token) + "]]></AccountToken>");
				}
				if ((!string.IsNullOrEmpty(_token)) || ADFS)
				{
					// The clearing happens after IsSigninRequest has been written and persists in
					// the field. Example: with a token set and manual login true, the request
					// carries IsSigninRequest True and DiffUser 0, and later sends from this
					// instance carry IsSigninRequest False.
					_isManualLogin = false; 
				}
				xDocProductAuthenticationInfo.Append("<DiffUser><![CDATA[" + ((_isManualLogin) ? "1" : "0") + "]]></DiffUser>");
				xDocProductAuthenticationInfo.Append("</Settings>");
				xDocProductAuthenticationInfo.Append("</Root>");
				// end credentials

				xElementClientXml.InnerXml = xDocProductAuthenticationInfo.ToString();
				// The ClientXml element is attached only when the header has an Action node.
				if (nodAction != null)
				{
					nodAction.AppendChild(xElementClientXml);
				}
			}
			catch (Exception exXmlDocAccActionAsync)
			{
				// On failure the exception is logged and null or the partly built document is
				// returned.
				Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + exXmlDocAccActionAsync.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.Exception);
			}
			return xDocActionPacket;

		}

		/// <summary>
		/// Returns whether the job parameteres are compatible with policy parameters or not
		/// </summary>
		/// <param name="xNodeData"></param>
		/// <returns></returns>
		public override bool bComparePolicy(XmlNode xNodeData)
		{
			// Machine listing is not checked against policy; any data is accepted.
			return true;
		}
	}
}
