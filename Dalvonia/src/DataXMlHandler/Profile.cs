/*
 * Holds one profile's id, names, paths, file masks and locations. Masks can be added singly or
 * parsed from a delimited string, and they are joined back into one comma-separated string. Known
 * profiles are built through a static data source shared by every Profile, so that source must be
 * assigned before Create is called. Location queries hand back the profile's own list.
 */
using System.Collections.Generic;
using System.Xml;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using System.Text;
using GenieLog;


namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// This class represents a Profile.
    /// </summary>
    internal class Profile
    {
        public int m_id;
        public string m_name;
        public string m_vpath;
        public string m_GUIName;
        public string m_rootpath;
        public string m_PluginName;
        private List<string> m_masks;
        private List<string> m_profileLocations;
        /// <summary>
        /// Create calls through this shared field, so it must be set before any Create call; if it
        /// is null the call throws a NullReferenceException.
        /// </summary>
        public static ProfileDataSource s_DataSource;

        public Profile(int id, string name, string vpath, string sGUIName, string rootpath, string sPluginName)
        {
            m_id = id;
            m_name = name;
            m_vpath = vpath;
            m_GUIName = sGUIName;
            m_rootpath = rootpath;
            m_PluginName = sPluginName;
            m_masks = new List<string>(10);
            m_profileLocations = new List<string>(5);
        }


        public void AddMask(string mask)
        {
            m_masks.Add(mask);
        }

        public void AddLocation(string location)
        {
            m_profileLocations.Add(location); // Add at the end.
        }

        public void SetMasksString(string sMasks)
        {
            // Spaces, commas and semicolons all separate masks, and empty pieces are dropped. For
            // example, "*.doc, *.txt;;" adds exactly "*.doc" and "*.txt". Masks added earlier are
            // kept, not replaced.
            string[] saMasks = sMasks.Split(new char[] {' ', ',', ';'}, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string saMask in saMasks)
            {
                m_masks.Add(saMask);
            }
        }

        public string GetMasksString()
        {
            StringBuilder sbMasks = new StringBuilder();
            // For the masks "*.doc" and "*.txt" the builder first holds "*.doc,*.txt," and the
            // trailing comma is then trimmed. With no masks the result is an empty string.
            m_masks.ForEach(mask => sbMasks.Append(mask).Append(","));
            if (sbMasks.Length > 0)
                sbMasks.Remove(sbMasks.Length - 1, 1); // Remove last comma

            return sbMasks.ToString();
        }

        public void QueryLocations(ref List<string> locations)
        {
            // The caller's variable is pointed at the profile's own list rather than a copy, so
            // later changes through it alter this profile's locations.
            locations = m_profileLocations;
        }


        /// <summary>
        /// Creates known profile.
        /// </summary>
        /// <param name="name">Profile name.</param>
        /// <param name="bUsePluginName">If we using ProfileName or PluginName  for search</param>
        /// <returns>Profile class.</returns>
        public static Profile Create(string name, bool bUsePluginName)
        {
            return s_DataSource.CreateProfile(name, bUsePluginName);
        }
    }

    ///// <summary>
    ///// The Data Source class which create Profiles instances.
    ///// </summary>
    internal abstract class ProfileDataSource
    {
        protected XmlDocument m_policyXML;


        public abstract Profile
            CreateProfile(string name, bool bUsePluginName);
    }

}
