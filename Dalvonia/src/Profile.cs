/*
 * A named backup profile with id, paths, plugin name, extension masks and locations;
 * ProfileRuleItem serializes it. Instances normally come from the static Create factory, which
 * forwards to whatever data source is assigned to s_DataSource, so that field must be set before
 * Create is called.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dalvonia
{
    class Profile
    {
		//needed to send xml item to HUB
        public int m_id;
        public string m_name;
        public string m_vpath;

		//needed to save report
        public string m_GUIName;
        
		//other needed info
        public string m_rootpath;
        public string m_PluginName;        
        
		private List<string> m_masks;
		private List<string> m_profileLocations;

		/// <summary>
		/// Shared by all profiles; Create calls through it, so it must be assigned first.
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
            m_profileLocations.Add(location);
        }

        public void SetMasksString(string sMasks)
        {
            // Splits on spaces, commas and semicolons and appends, so "*.doc; *.xls" adds two
            // masks to any already present.
            string[] aMasks = sMasks.Split(new char[] { ' ', ',', ';' },StringSplitOptions.RemoveEmptyEntries);

            foreach (string strMask in aMasks)
            {
                m_masks.Add(strMask);
            }
        }

        /// <summary>
        /// Joins masks with commas and trims the final one, so {"*.doc","*.xls"} gives
        /// "*.doc,*.xls" and no masks give "".
        /// </summary>
        public string GetMasksString()
        {
            StringBuilder s_masksString = new StringBuilder();

            m_masks.ForEach(mask => 
                {
                    s_masksString.Append(mask).Append(",");    
                }
            );

            if (s_masksString.Length > 0)
                s_masksString.Remove(s_masksString.Length - 1, 1);
            return s_masksString.ToString();
        }

		public void QueryLocations(ref List<string> locations)
		{
			// Hands out the internal list rather than a copy, so changes made by the caller change
			// this profile's locations.
			locations = m_profileLocations;
		}

        public static Profile Create(string name, bool bUsePluginName)
        {
            return s_DataSource.CreateProfile(name, bUsePluginName);
        }
    }
}
