/*
 * Loads two XML definition files with external resolution disabled, then fills a static map from
 * folder alias names such as FOLDERID_Documents to real paths on this machine. CreateProfile finds
 * a data element in the smart selections document by name or plugin name and builds a Profile from
 * its sid attribute and its first item's name. It then adds masks and locations taken from the
 * matching DalvoniaDataManager data objects. Failures in building the map or a profile are logged
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using GenieLog;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// The Data Source class for XML profiles which create Profiles instances.
    /// </summary>
    internal class XmlProfileDataSource : ProfileDataSource
    {
        // Private members
        private XmlDocument m_SmartSelectionsXML;
        /// <summary>
        /// Shared by all instances and replaced with a new dictionary by each constructor, so
        /// readers see whatever the latest instance built.
        /// </summary>
        public static Dictionary<string, string> m_mapLocAliasToActual;

        /// <summary>
        /// Shell folder identifiers passed to SHGetFolderPath, either directly or through
        /// GetAllUsersFolder.
        /// </summary>
        public const int CSIDL_COMMON_PICTURES = 0x0036;
        public const int CSIDL_COMMON_DOCUMENTS = 0x002E;
        public const int CSIDL_COMMON_MUSIC = 0x0035;
        public const int CSIDL_COMMON_VIDEO = 0x0037;
        public const int CSIDL_VIDS = 0x000E;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="policyXMLFile">Path to Policy.xml file.</param>
        public XmlProfileDataSource(string policyXMLFile, string smartSelectionsDefFile)
        {
            m_SmartSelectionsXML = new XmlDocument();
            // A null resolver keeps Load from fetching external resources referenced by the
            // document.
            m_SmartSelectionsXML.XmlResolver = null;
            // A load failure here throws out of the constructor, so the policy file is not read
            // and the location map is not rebuilt.
            m_SmartSelectionsXML.Load(smartSelectionsDefFile);

            m_policyXML = new XmlDocument();
            m_policyXML.XmlResolver = null;
            m_policyXML.Load(policyXMLFile);
            // Runs only after both documents have loaded.
            InitLocationValues();
        }

        /// <summary>
        /// Off Mac, asks SHGetFolderPath for FolderID and returns an empty string if the call
        /// throws. On Mac, FolderID is ignored and the result is the parent of the Personal folder
        /// followed by Users, Shared and a trailing separator.
        /// </summary>
        public static string GetAllUsersFolder(int FolderID)
        {
            const uint SHGFP_TYPE_CURRENT = 0;
            IntPtr TOKEN_CURRENT_DEFAULT = new IntPtr(0);
            string result;
            if (!Platform.IsMacRunning())
            {
                try
                {
                    // The buffer receives the path as written by the native call.
                    StringBuilder sb = new StringBuilder(32000);
                    Settings.SHGetFolderPath(IntPtr.Zero, FolderID, TOKEN_CURRENT_DEFAULT, SHGFP_TYPE_CURRENT, sb);
                    result = sb.ToString();
                }
                catch (Exception)
                {
                    result = string.Empty;
                }
            }
            else
            {
                result = ZlpPathHelper.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).ToString() +
                         Path.DirectorySeparatorChar.ToString() +
                         "Users" + Path.DirectorySeparatorChar.ToString() +
                         "Shared" + Path.DirectorySeparatorChar.ToString();
                return result;
            }
            return result;
        }


        /// <summary>
        /// Starts from an empty dictionary, so a system backup leaves the map with no aliases.
        /// After an exception, entries added before it remain and the error is logged.
        /// </summary>
        private void InitLocationValues()
        {
            try
            {
                m_mapLocAliasToActual = new Dictionary<string, string>(12);
                if (Settings.GetInstance().IsSystemBackup())
                {
                    return;
                }

                // user referenced folders
                ZlpDirectoryInfo userProfileDir;
                m_mapLocAliasToActual["FOLDERID_Documents"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal); 
                m_mapLocAliasToActual["FOLDERID_Desktop"] =
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                m_mapLocAliasToActual["FOLDERID_Pictures"] =
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                m_mapLocAliasToActual["FOLDERID_Music"] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

                // Takes the parent of USERPROFILE, or of the UserProfile special folder when that
                // variable is unset, and joins Downloads onto it.
                m_mapLocAliasToActual["FOLDERID_Downloads"] = ZlpPathHelper.Combine( ZlpPathHelper.GetParentPath(Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).ToString() ,"Downloads");

                string sTempPath = string.Empty;
                // If the native call throws, sTempPath stays empty and FOLDERID_Videos maps to an
                // empty string.
                try
                {
                    StringBuilder sb = new StringBuilder(32000);
                    const uint SHGFP_TYPE_CURRENT = 0;
                    IntPtr TOKEN_CURRENT_DEFAULT = new IntPtr(0);
                    Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_VIDS, TOKEN_CURRENT_DEFAULT, SHGFP_TYPE_CURRENT, sb);
                    sTempPath = sb.ToString();
                }
                catch (Exception)
                {
                }

                if (!Platform.IsMacRunning())
                {
                    
                    m_mapLocAliasToActual["FOLDERID_Videos"] = sTempPath;
                }
                else
                {
                    m_mapLocAliasToActual["FOLDERID_Videos"] = sTempPath;
                }

                m_mapLocAliasToActual["FOLDERID_RoamingAppData"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); 
                userProfileDir = new ZlpDirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                userProfileDir = new ZlpDirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));

                // The public folder entries pass through PathHelper.AddBS; the per-user entries
                // above do not.
                m_mapLocAliasToActual["FOLDERID_PublicPictures"] = PathHelper.AddBS(GetAllUsersFolder(CSIDL_COMMON_PICTURES));
                m_mapLocAliasToActual["FOLDERID_PublicDocuments"] = PathHelper.AddBS(GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS));
                m_mapLocAliasToActual["FOLDERID_PublicMusic"] = PathHelper.AddBS(GetAllUsersFolder(CSIDL_COMMON_MUSIC));
                m_mapLocAliasToActual["FOLDERID_PublicVideos"] = PathHelper.AddBS(GetAllUsersFolder(CSIDL_COMMON_VIDEO));
                m_mapLocAliasToActual["FOLDERID_ProgramData"] = PathHelper.AddBS(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- InitLocationValues Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.General);
            }
        }


        public override Profile CreateProfile(string sProfileUniqueName, bool bUsePluginName)
        {
            string searchPath = string.Empty;
            if (bUsePluginName)
                searchPath = "/smartdata/data[@pluginname='";
            else
                searchPath = "/smartdata/data[@name='";
            searchPath += sProfileUniqueName;
            searchPath += "']";

            try
            {
                // Get profile data element
                XmlElement profileDataElem
                    = (XmlElement)m_SmartSelectionsXML.SelectSingleNode(searchPath);

                // If no element matched, profileDataElem is null and the resulting exception ends
                // in the catch, returning null; a non-numeric sid fails the same way.
                int profileId = int.Parse(profileDataElem.GetAttribute("sid"));

                // Get profile description (gui name)
                XmlElement itemElem = (XmlElement)profileDataElem.GetElementsByTagName("item")[0];
                // Only the first item element and its first name element are read for the GUI
                // name.
                string sGUIName = itemElem.GetElementsByTagName("name")[0].InnerText;

                string pluginName = profileDataElem.GetAttribute("pluginname");

                Profile p = new Profile(profileId, sProfileUniqueName, "", sGUIName, "", pluginName);

                DalvoniaDataManager zdm = new DalvoniaDataManager();
                // The unique name must also be a member name of DalvoniaData, even when the
                // element was found by plugin name; otherwise Enum.Parse throws and no profile is
                // returned.
                DalvoniaDataManager.DalvoniaData zd = (DalvoniaDataManager.DalvoniaData)Enum.Parse(typeof(DalvoniaDataManager.DalvoniaData), sProfileUniqueName);

                var zdmResult = zdm.GetDataObject(zd, null);
                // Every returned data object passes its mask string to the profile and adds each
                // of its paths as a location.
                foreach (var zdObject in zdmResult)
                {
                    p.SetMasksString(zdObject.Mask.stMask);
                    foreach (var zPath in zdObject.DataPaths)
                    {
                        p.AddLocation(zPath.stPath);
                    }
                }

                return p;

            }
            catch (Exception ex)
            {
                // Any failure while building the profile is logged, and the method returns null
                // instead of a partial profile.
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- CreateProfile Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.General);
            }
            return null;
        }
    }
}
