/*
 * Builds Profile objects from a smart-selections XML definition file, and fills a shared static
 * map from location aliases such as FOLDERID_Documents to folder paths on the current machine. The
 * constructor loads the definition file, keeps the policy document in the base field, then runs
 * InitLocationValues, so the map is rebuilt whenever an instance is created. CreateProfile finds a
 * data element by name or plugin name and reads its sid and display name. It then adds masks and
 * locations from DalvoniaDataManager. Public folder paths come from GetAllUsersFolder and are
 * passed through AddBS so they end in a separator.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

using Dalvonia.Core;

using ZetaLongPaths;
using ZetaLongPaths.Native;
using LanreNor;

namespace Dalvonia
{
    class XmlProfileDataSource : ProfileDataSource
    {
        /// <summary>
        /// Smart-selections definition document, loaded in the constructor and queried by
        /// CreateProfile.
        /// </summary>
        private XmlDocument m_SmartSelectionsXML;

        /// <summary>
        /// Static, so every instance shares one map and each constructor call replaces it; it stays
        /// empty when a system backup is configured.
        /// </summary>
        public static Dictionary<string, string> m_mapLocAliasToActual;

        //picture and music defines
        private const int
            CSIDL_COMMON_PICTURES   = 0x0036,
            CSIDL_COMMON_MUSIC      = 0x0035,
            CSIDL_COMMON_VIDEO      = 0x0037,
            CSIDL_COMMON_DOCUMENTS  = 0x002e;
        /// <summary>
        /// Windows CSIDL shell folder ID used to look up the videos folder in InitLocationValues.
        /// </summary>
        private const int CSIDL_VIDS = 0x000E;

        public XmlProfileDataSource( string smartSelectionsDefFile, XmlDocument xDocPolicy)
        {
             m_SmartSelectionsXML = new XmlDocument();
             // Load throws if the file is missing or not valid XML, so construction fails before
             // the map is built.
             m_SmartSelectionsXML.Load(smartSelectionsDefFile);

             m_policyXML = xDocPolicy;
             
             InitLocationValues();
        }

        /// <summary>
        /// On Windows, passes the folder ID to Settings.SHGetFolderPath with a 32000-character
        /// buffer and returns the buffer's text, or an empty string if the call throws. On Mac,
        /// ignores the ID and returns the Shared folder beside the user's home folder, ending in a
        /// separator.
        /// </summary>
        private static string GetAllUsersFolder(int FolderID)
        {
            if(!Platform.IsMacRunning())
            {
                try
                {
                    int MAX_PATH = 32000;
                    StringBuilder sb = new StringBuilder(MAX_PATH);
                    Settings.SHGetFolderPath((IntPtr)0, FolderID, (IntPtr)0, 0, sb);
                    return (sb.ToString());
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            else
            {
                return ZlpPathHelper.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).ToString() + Path.DirectorySeparatorChar + "Shared" + Path.DirectorySeparatorChar;
            }
        }

        private void InitLocationValues()
        {
            m_mapLocAliasToActual = new Dictionary<string, string>(12);

            // Returns before any alias is added, so every lookup in the map finds nothing.
            if(Settings.GetInstance().IsSystemBackup())
                return;

            //windows locations
            m_mapLocAliasToActual["FOLDERID_Documents"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            m_mapLocAliasToActual["FOLDERID_Desktop"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); 
            m_mapLocAliasToActual["FOLDERID_Pictures"] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            m_mapLocAliasToActual["FOLDERID_Music"] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

            try
            {
                // Any exception while building this path maps the alias to an empty string
                // instead.
                m_mapLocAliasToActual["FOLDERID_Downloads"] = ZlpPathHelper.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), "Downloads");
            }
            catch(Exception)
            {
                m_mapLocAliasToActual["FOLDERID_Downloads"] = string.Empty;
            }

            string strFolderVideosPath = string.Empty;
            // A failure here leaves the videos path empty rather than stopping initialization.
            try
            {
                int MAX_PATH = 32000;
                StringBuilder sb = new StringBuilder(MAX_PATH);
                Settings.SHGetFolderPath((IntPtr)0, CSIDL_VIDS, (IntPtr)0, 0, sb);
                strFolderVideosPath = sb.ToString();
            }
            catch (Exception) { }

            if (!Platform.IsMacRunning())
            {
                m_mapLocAliasToActual["FOLDERID_Videos"] =  strFolderVideosPath;
            }
            else
            {
                m_mapLocAliasToActual["FOLDERID_Videos"] = strFolderVideosPath;
            }

            m_mapLocAliasToActual["FOLDERID_RoamingAppData"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            //all users
            m_mapLocAliasToActual["FOLDERID_PublicPictures"] = AddBS(GetAllUsersFolder(CSIDL_COMMON_PICTURES));
            m_mapLocAliasToActual["FOLDERID_PublicDocuments"] = AddBS(GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS));
            m_mapLocAliasToActual["FOLDERID_PublicMusic"] = AddBS(GetAllUsersFolder(CSIDL_COMMON_MUSIC));
            m_mapLocAliasToActual["FOLDERID_PublicVideos"] = AddBS(GetAllUsersFolder(CSIDL_COMMON_VIDEO));
            m_mapLocAliasToActual["FOLDERID_ProgramData"] = AddBS(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        /// <summary>
        /// Turns alternate separators into the platform separator and appends one trailing
        /// separator; null or empty input is returned unchanged. On Windows, "C:/Users/Public"
        /// becomes "C:\Users\Public\".
        /// </summary>
        private string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            string stNewPath = stPath;
            stNewPath = stNewPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!stNewPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                stNewPath += Path.DirectorySeparatorChar;
            }
            return stNewPath;
        }

		public override Profile CreateProfile(string sProfileUniqueName, bool bUsePluginName)
		{
			string sSearchString = string.Empty;
            if (bUsePluginName)
                sSearchString = "/smartdata/data[@pluginname=";
            else
                sSearchString = "/smartdata/data[@name=";

			// For the name "Email" with bUsePluginName false, the query becomes
			// /smartdata/data[@name= followed by Settings.XPathLiteral("Email") and a closing
			// bracket.
			sSearchString += Settings.XPathLiteral(sProfileUniqueName);
			sSearchString += "]";

			try
			{
				XmlElement datanode = (XmlElement)m_SmartSelectionsXML.SelectSingleNode(sSearchString);
				// int.Parse throws on a missing or non-numeric sid, which leads to the catch and a
				// null result.
				string sID = datanode.GetAttribute("sid");
				int id = int.Parse(sID);

				XmlElement itemNode = (XmlElement)datanode.GetElementsByTagName("item")[0];
				string sGUIName = itemNode.GetElementsByTagName("name")[0].InnerText;
				//added pluginname for backup report
				string sPluginName = datanode.GetAttribute("pluginname");

				Profile p = new Profile(id, sProfileUniqueName, "", sGUIName, "", sPluginName);
				DalvoniaDataManager dataManager = new DalvoniaDataManager();

				// The enum member is "Data_" plus the unique name even when the search was by
				// plugin name; an unknown member makes Enum.Parse throw, and the method then
				// returns null.
				List<DalvoniaDataManager.ZDataObj> dataObjs = dataManager.GetDataObject((DalvoniaDataManager.DalvoniaData)Enum.Parse(typeof(DalvoniaDataManager.DalvoniaData),
					"Data_" + sProfileUniqueName), null);

				// Each data object's mask string goes to SetMasksString, and each of its paths
				// goes to AddLocation.
				foreach(DalvoniaDataManager.ZDataObj dataObj in dataObjs)
				{
					p.SetMasksString(dataObj.Mask.stMask);
	
					foreach(DalvoniaDataManager.ZDataObj.ZPath zPath in dataObj.DataPaths)
					{
						p.AddLocation(zPath.stPath);
					}
				}

 				return p;
			}
			catch (Exception)
			{
			}

			// Reached when any step above throws, including a query that matched no element.
			return null;
		}
    }
}
