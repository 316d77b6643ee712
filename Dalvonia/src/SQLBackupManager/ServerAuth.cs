using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ZetaLongPaths;
using Dalvonia.CommonTypes;

namespace Dalvonia.SQLBackupManager
{
    // A SQL Server and the login used to reach it. The servers are kept in the secure file
    // SQLServerAuthentication.xml: <Servers><Server Name="MACHINE\INSTANCE"><AuthType>WindowsAuthentication
    // or SQLServerAuthentication</AuthType><Username/><Password/></Server>...</Servers>
    public class ServerAuth
    {
        public string ServerName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public SharedClass.AuthenticationType AuthType { get; set; }

        // The servers of the authentication file, or null when it can't be read.
        public List<ServerAuth> LoadServers()
        {
            try
            {
                XmlDocument xmlDoc = LoadXMLDocument();
                if (xmlDoc.DocumentElement == null)
                {
                    CoreStaticMembers.ologger.LogError("No SQL Server authentication file: " + Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath);
                    return null;
                }

                List<ServerAuth> servers = new List<ServerAuth>();
                foreach (XmlNode serverNode in xmlDoc.DocumentElement.SelectNodes("Server"))
                {
                    ServerAuth server = new ServerAuth();
                    server.ServerName = serverNode.Attributes["Name"].Value;
                    XmlNode authNode = serverNode.SelectSingleNode("AuthType");
                    server.AuthType = authNode != null && authNode.InnerText == "SQLServerAuthentication"
                        ? SharedClass.AuthenticationType.UserAuthentication
                        : SharedClass.AuthenticationType.WindowsAuthentication;
                    XmlNode userNode = serverNode.SelectSingleNode("Username");
                    server.Username = userNode != null ? userNode.InnerText : "";
                    XmlNode passwordNode = serverNode.SelectSingleNode("Password");
                    server.Password = passwordNode != null ? passwordNode.InnerText : "";
                    servers.Add(server);
                }
                return servers;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed loading SQL Server authentication file", ex);
                return null;
            }
        }

        // The authentication file as a document; an empty document when there is none yet.
        public XmlDocument LoadXMLDocument()
        {
            XmlDocument xmlDoc = new XmlDocument();
            string sAuthFile = Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath;
            string fileData = "";
            if (ZlpIOHelper.FileExists(sAuthFile) && Settings.LoadSecureFile(sAuthFile, Settings.GetInstance()._MK, ref fileData) && !string.IsNullOrEmpty(fileData))
            {
                xmlDoc.LoadXml(fileData);
            }
            return xmlDoc;
        }

        // Writes this login into the document as the Server element of serverName, replacing an older one.
        public void vSaveXML(string serverName, XmlDocument xmlDoc)
        {
            foreach (XmlNode oldNode in new List<XmlNode>(xmlDoc.DocumentElement.SelectNodes("Server").Cast<XmlNode>()))
            {
                if (oldNode.Attributes["Name"] != null && oldNode.Attributes["Name"].Value == serverName)
                {
                    xmlDoc.DocumentElement.RemoveChild(oldNode);
                }
            }

            XmlElement serverElement = xmlDoc.CreateElement("Server");
            serverElement.SetAttribute("Name", serverName);

            XmlElement authElement = xmlDoc.CreateElement("AuthType");
            authElement.InnerText = AuthType == SharedClass.AuthenticationType.UserAuthentication ? "SQLServerAuthentication" : "WindowsAuthentication";
            serverElement.AppendChild(authElement);

            XmlElement userElement = xmlDoc.CreateElement("Username");
            userElement.InnerText = Username ?? "";
            serverElement.AppendChild(userElement);

            XmlElement passwordElement = xmlDoc.CreateElement("Password");
            passwordElement.InnerText = Password ?? "";
            serverElement.AppendChild(passwordElement);

            xmlDoc.DocumentElement.AppendChild(serverElement);
        }
    }
}
