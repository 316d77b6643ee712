/*
 * Rule items describe what a rule covers and append themselves as "Item" elements to a given XML
 * element. One kind wraps a single path. Its constructor probes the file system to record whether
 * the path is a directory, a file or missing, and it carries an exclude flag and extension lists.
 * The other kind wraps a Profile and writes one element per profile location, taking its mask from
 * the profile's joined mask string. Callers query locations and extensions through the shared
 * base, whose defaults ignore added extensions and report nothing as excluded. Errors while
 * writing XML are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GenieLog;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using Dalvonia.CommonTypes;



namespace Dalvonia.DataXMlHandler
{

    /// <summary>
    /// This base abstract class represents a Rule Item.
    /// </summary>
    internal abstract class RuleItem
    {
        protected bool m_bExclude;
        /// <summary>
        /// Written as the flags attribute of each element a profile item writes.
        /// </summary>
        protected ushort m_flags;
        protected List<string> m_excludedExtensions;
        protected List<string> m_IncludedExtensions;
        /// <summary>
        /// Holds an ITEM_TYPE value cast to ushort. It is written as the type attribute of
        /// single-path items.
        /// </summary>
        protected ushort m_type;

        public bool bIncludeAllExtensions = false;
        public bool bIsBackupAndOCR = false;


        public abstract void WriteToXML(ref XmlElement items);

        public abstract void QueryLocations(ref List<string> locations);
        public abstract void QueryExcludedExtensions(ref List<string> extensions);
        public abstract void QueryIncludedExtensions(ref List<string> extensions);

        /// <summary>
        /// The base version discards the extension; only the single-path item stores it.
        /// </summary>
        public virtual void AddExcludedExtension(string ext)
        {
        }

        public virtual void AddIncludeExtension(string ext)
        {
        }

        public virtual bool IsLocationExcluded()
        {
            return false;
        }

    }

    /// <summary>
    /// This base class represents a single Directory or File as Rule Item.
    /// </summary>
    internal class SignleDirRuleItem : RuleItem
    {
        private string m_sDir;

        public SignleDirRuleItem(string directory, bool excluded)
        {
            m_sDir = directory;
            m_bExclude = excluded;
            m_excludedExtensions = new List<string>(20);
            m_IncludedExtensions = new List<string>(20);

            ZetaLongPaths.Native.FileAttributes fileAttribs;
            // A path is checked as a directory only when it ends in a backslash; otherwise it is
            // only checked as a file.
            if (m_sDir.EndsWith("\\") && ZlpIOHelper.DirectoryExists(m_sDir))
            {
                ZlpDirectoryInfo dir = new ZlpDirectoryInfo(m_sDir);
                fileAttribs = dir.Attributes;
            }
            else if (ZlpIOHelper.FileExists(m_sDir))
            {
                ZlpFileInfo fi = new ZlpFileInfo(m_sDir);
                fileAttribs = fi.Attributes;
            }
            else
            {
                // Returning early leaves the type as NOT_EXISTS. The extension lists were created
                // above, so later adds and queries on a missing path still work.
                m_type = (ushort)ITEM_TYPE.NOT_EXISTS;
                return;
            }

            // The directory attribute bit, not the branch taken above, decides between DIR and
            // FILE.
            if (((fileAttribs & ZetaLongPaths.Native.FileAttributes.Directory) > 0))
                m_type = (ushort)ITEM_TYPE.DIR;
            else
                m_type = (ushort)ITEM_TYPE.FILE;
        }

        public override void AddExcludedExtension(string ext)
        {
            m_excludedExtensions.Add(ext);
        }

        public override void AddIncludeExtension(string ext)
        {
            m_IncludedExtensions.Add(ext);
        }

        public override void WriteToXML(ref XmlElement items) // virtual
        {
            try
            {
                XmlElement xmlElem = items.OwnerDocument.CreateElement("Item");

                //set type
                xmlElem.SetAttribute("type", m_type.ToString());

                //set path
                xmlElem.SetAttribute("path", m_sDir);

                //set includeSub if directory
                if (m_type == (ushort)ITEM_TYPE.DIR)
                    xmlElem.SetAttribute("includeSub", "1");

                if (m_bExclude)
                    xmlElem.SetAttribute("exclude", "1");

                // Only excluded extensions are written, joined by commas under masktype "2". For
                // example, ".tmp" and ".bak" give mask ".tmp,.bak". Included extensions are not
                // written here.
                if (m_excludedExtensions.Count > 0)
                {
                    xmlElem.SetAttribute("masktype", "2");
                    xmlElem.SetAttribute("mask", string.Join(",", m_excludedExtensions.ToArray()));
                }

                // add to items
                items.AppendChild(xmlElem);


            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so the caller carries on even though
                // this item's element may be missing from the document.
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.General);
            }
        }

        public override void QueryLocations(ref List<string> locations)
        {
            // The caller's list is emptied first, so it ends up holding exactly this one path.
            locations.Clear();
            locations.Add(m_sDir);
        }

        public override bool IsLocationExcluded()
        {
            return m_bExclude;
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Returns the item's internal list itself, so the caller's changes affect this item.
            extensions = m_excludedExtensions;
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            extensions = m_IncludedExtensions;
        }
    }

    /// <summary>
    /// This base class represents a Profile as Rule Item.
    /// ProfileRuleItem is single Profile object.
    /// </summary>
    internal class ProfileRuleItem : RuleItem
    {
        private Profile m_profile;

        public ProfileRuleItem(Profile p)
        {
            m_profile = p;
        }

        public override void WriteToXML(ref XmlElement items)
        {
            try
            {
                List<string> locations = new List<string>();
                m_profile.QueryLocations(ref locations);

                // A profile with three locations appends three elements, each with the same
                // plugin, mask and flags attributes and differing only in path.
                foreach (string s in locations)
                {
                    XmlElement xmlElem = items.OwnerDocument.CreateElement("Item");

                    xmlElem.SetAttribute("type", "1");
                    xmlElem.SetAttribute("path", s);
                    xmlElem.SetAttribute("pluginName", m_profile.m_PluginName);
                    xmlElem.SetAttribute("pluginId", m_profile.m_id.ToString());
                    xmlElem.SetAttribute("additionalInfo", "");
                    xmlElem.SetAttribute("includeSub", "1");
                    xmlElem.SetAttribute("masktype", "0");
                    xmlElem.SetAttribute("mask", m_profile.GetMasksString());
                    xmlElem.SetAttribute("flags", m_flags.ToString());

                    items.AppendChild(xmlElem);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.General);
            }
        }

        public override void QueryLocations(ref List<string> locations)
        {
            // This empties the list the caller passed in. The profile's query then points the
            // caller's variable at the profile's own list, so the caller ends up holding the
            // profile's locations rather than a filled copy.
            locations.Clear();
            m_profile.QueryLocations(ref locations);
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Profiles contribute no excluded extensions, so the caller's list is simply emptied.
            extensions.Clear();
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            // Re-splits the comma-joined mask string, so the masks "*.doc" and "*.txt" become two
            // entries. They are appended without clearing the list first, so existing entries
            // remain.
            string[] saExtensions = m_profile.GetMasksString().Split(new char[] { ';', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string saExt in saExtensions)
            {
                // A failure on one entry is logged, and the loop continues with the next
                // extension.
                try
                {
                    extensions.Add(saExt);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- QueryIncludedExtensions Exception :: " + ex.Message, LogActionStatus.Failure, LogActionType.General);
                }

            }
        }
    }
}
