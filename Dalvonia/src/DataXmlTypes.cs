/*
 * Defines backup rule items and turns each one into "Item" elements appended to a parent XML
 * element that the caller supplies. RuleItem is the abstract base that holds the shared state:
 * exclusion, extension lists, cold-storage and OCR settings. SingleRuleItem describes one path,
 * and ProfileRuleItem wraps a Profile and writes one element per location the profile reports. A
 * caller builds a rule, adds extensions, optionally sets bSkipWatch or bBackupAndOCR, and then
 * calls WriteToXML; the Query methods expose locations and extension lists to selection logic.
 * When a drive list is passed, both writers match the path's drive letter against it and add a
 * Volume attribute from the external-volume or mapped-drive lookups.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Dalvonia;

using ZetaLongPaths;
using ZetaLongPaths.Native;
using System.Text.RegularExpressions;
using LanreNor;
using Dalvonia.InvisibleConfig;
using static Dalvonia.Core.OCR.Languages;

namespace Dalvonia
{
    /// <summary>
    /// Base for every rule kind: holds the flags and lists that subclasses write out as XML
    /// attributes, and declares the location and extension queries used by smart selection.
    /// </summary>
    public abstract class RuleItem
    {
        /// <summary>
        /// The integer values (TypeFile 0, TypeFolder 1, TypeUndefined 2) are what ends up in the
        /// "type" attribute, because m_type stores the enum cast to int.
        /// </summary>
        public enum RuleType
        {
            TypeFile,
            TypeFolder,
            TypeUndefined
        }

        protected bool m_bExclude;
        /// <summary>
        /// Written as the "flags" attribute by ProfileRuleItem.
        /// </summary>
        protected ushort m_flags;

        /// <summary>
        /// SingleRuleItem's Add methods fill both lists with entries that start with '.' or '*.',
        /// and WriteToXML joins them with ';' into the "mask" attribute.
        /// </summary>
        protected List<string> m_excludedExtensions;
        protected List<string> m_IncludeExtensions;

        protected bool m_isColdStorage;
        protected bool m_isOCR;
        protected LanguagesEnum m_OCRLanguage;

        /// <summary>
        /// When true, the written element gets skipwatch="1".
        /// </summary>
        public bool bSkipWatch = false;
        /// <summary>
        /// Only read for OCR rules: true writes ocrb="1" and keeps the normal mask, while false
        /// replaces the mask with OCR-capable extensions.
        /// </summary>
        public bool bBackupAndOCR = false;

        /// <summary>
        /// Kept as an int so that WriteToXML can write it straight into the "type" attribute with
        /// ToString.
        /// </summary>
        protected int m_type;

        public abstract void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false,List<DiskDrive> drivesList = null);

        //---- interface for smart selection methods
        public abstract void QueryLocations(ref List<string> locations);
        /// <summary>
        /// Implementations either hand back a reference to their own list (SingleRuleItem) or clear
        /// the caller's list (ProfileRuleItem), so callers should read the ref after the call
        /// rather than expect their own list to be filled.
        /// </summary>
        public abstract void QueryExcludedExtensions(ref List<string> extensions);
        public abstract void QueryIncludedExtensions(ref List<string> extensions);
        
        /// <summary>
        /// The base versions of both Add methods do nothing, so calling them on a rule kind that
        /// has no extension lists is harmless.
        /// </summary>
        public virtual void AddExcludedExtension(string ext)
        {
        }
        public virtual void AddIncludeExtension(string ext)
        {
        }

        /// <summary>
        /// Base answer is false; SingleRuleItem returns its exclude flag instead.
        /// </summary>
        public virtual bool IsLocationExcluded()
        {
            return false;
        }

    }

    /// <summary>
    /// A rule for one file or folder path, with an optional exclude flag, an include or exclude
    /// extension mask, cold-storage and OCR options, library identity and a data-type tag.
    /// </summary>
    public class SingleRuleItem : RuleItem
    {
        //arbitrary path arbitrary path masks
        public string m_sItemPath;
		public bool m_IsLibrary;
		public string m_LibID;

        //new -data type
        DalvoniaDataManager.DalvoniaData m_DataType;

        /// <summary>
        /// Trims the long-path prefix, rewrites mapped drives to UNC in system-backup mode, and
        /// then settles the rule type: by path length, by the caller's ruleType, or by probing the
        /// filesystem.
        /// </summary>
        public SingleRuleItem(string itemPath, bool excluded, DalvoniaDataManager.DalvoniaData profile, bool IsLibrary = false, string LibID = "", RuleType ruleType = RuleType.TypeUndefined, 
			bool isColdStorage = false, bool isOCR = false, LanguagesEnum OCRLanguage = LanguagesEnum.None)
        {
			itemPath = PathHelper.TrimLongPathSymbol(itemPath);
            m_sItemPath = itemPath;
            m_bExclude = excluded;

            m_isColdStorage = isColdStorage;

            m_excludedExtensions = new List<string>(20);
            m_IncludeExtensions = new List<string>(20);

            //OCR
            m_isOCR = isOCR;
            m_OCRLanguage = OCRLanguage;
            m_IsLibrary = IsLibrary;
            m_LibID = LibID;
            m_DataType = profile;

            // This rewrite happens before the type probe, so the probe below runs against the UNC
            // form of the path.
            if (Settings.GetInstance().IsSystemBackup())
            {
                m_sItemPath = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(m_sItemPath);
            }
            
            // if a rule path is 250 chars or longer, the type is set to file
            if (itemPath.Length >= 250)
            {
                // The length test uses the trimmed input, not the possibly UNC-rewritten
                // m_sItemPath, so any input of 250 or more characters is typed as a file without
                // touching the filesystem.
                m_type = (int)RuleType.TypeFile;
            }
            else
            {
                // The filesystem is only consulted when the caller did not supply a type; an
                // explicit TypeFile or TypeFolder is stored unchanged.
                if (ruleType == RuleType.TypeUndefined)
                {
                    ZlpFileInfo zlFInfo = new ZlpFileInfo(m_sItemPath);
					FileAttributes fAttrib = zlFInfo.Attributes;
                    // Only the Directory bit decides: any other attribute combination makes the
                    // rule a file rule.
                    if ((fAttrib & FileAttributes.Directory) != 0)
                    {
                        m_type = (int)RuleType.TypeFolder;
                    }
                    else
                    {
                        m_type = (int)RuleType.TypeFile;
                    }
                }
                else
                {
                    m_type = (int)ruleType;
                }
            }
        }

        public bool isDirectory()
        {
            return (m_type == (int)RuleType.TypeFolder);
        }

        public bool isOCRRule()
        {
            return m_isOCR;
        }

        /// <summary>
        /// Normalizes to a leading dot unless the value already starts with "." or "*.": "txt"
        /// becomes ".txt", while ".doc" and "*.pdf" are kept. An empty string stays empty and is
        /// dropped, duplicates are added again, and a null argument throws at StartsWith.
        /// </summary>
        public override void AddExcludedExtension(string ext)
        {
            if (!ext.StartsWith(".") && !ext.StartsWith("*.") && ext.Length >= 1)
                ext = ext.Insert(0, ".");

            if (!string.IsNullOrEmpty(ext))
                m_excludedExtensions.Add(ext);         
        }

        /// <summary>
        /// Follows the same normalization and empty-string rule as AddExcludedExtension, but fills
        /// the include list.
        /// </summary>
        public override void AddIncludeExtension(string ext)
        {
            if (!ext.StartsWith(".") && !ext.StartsWith("*.") && ext.Length >= 1)
                ext = ext.Insert(0, ".");

            if (!string.IsNullOrEmpty(ext))
                m_IncludeExtensions.Add(ext);
        }

        /// <summary>
        /// Quotes a path for saving: double quotes unless it already contains one, then single
        /// quotes unless it contains one of those. A path containing both kinds comes back
        /// unchanged, so C:\a b becomes "C:\a b".
        /// </summary>
        private string sCorrectPathtoSave(string sPathToSave)
        {
            if (!sPathToSave.Contains("\""))
            {
                return "\"" + sPathToSave + "\"";
            }
            else if (!sPathToSave.Contains("'"))
            {
                return "'" + sPathToSave + "'";
            }
            return sPathToSave;
        }

        /// <summary>
        /// Builds one Item element in a fixed order: re-validate type and cold storage, write the
        /// base attributes, apply extension masks, let OCR settings override the mask, add library
        /// and volume data, and append last. Any exception along the way is logged and nothing is
        /// appended for this rule.
        /// </summary>
        public override void WriteToXML(ref XmlElement items, bool bManualExcludeRule = false, List<DiskDrive> drives = null)
        {
            try
            {
                 //fix and validate before writing to the xml
                try
                {
                    // Re-probes the disk at write time: a path that exists now overrides the type
                    // from the constructor, a missing path keeps it, and probe errors are
                    // swallowed so the stored type is used.
                    bool blnIsDirectory = ZlpIOHelper.DirectoryExists(m_sItemPath);

                    if (blnIsDirectory)
                    {
                        m_type = (int)RuleType.TypeFolder;
                    }
                    else
                    {
                        bool blnIsFile = ZlpIOHelper.FileExists(m_sItemPath);
                        if (blnIsFile)
                        {
                            m_type = (int)RuleType.TypeFile;
                        }
                    }
                }
                catch (Exception) { }

                //validate cold-storage

                try
                {
                    // Any exception during validation leaves the current cold-storage flag in
                    // place.
                    m_isColdStorage = Settings.ValidateColdStorageitem(m_isColdStorage);
                }
                catch (Exception) { }


                // The element is created from the parent's own document, which AppendChild at the
                // end requires.
                XmlElement itemSingle = items.OwnerDocument.CreateElement("Item");
                itemSingle.SetAttribute("type", m_type.ToString());
                itemSingle.SetAttribute("path", m_sItemPath);

                if (m_isColdStorage)
                {
                    itemSingle.SetAttribute("IsColdStorage", "1");
                }

                // Folder rules always include their subfolders.
                if (m_type == (int)RuleType.TypeFolder)
                    itemSingle.SetAttribute("includeSub", "1");
                if (m_bExclude)
                    itemSingle.SetAttribute("exclude", "1");

                //set extensions
                if (m_excludedExtensions.Count > 0)
                {
                    // The exclude list writes masktype 2. If the include list is also non-empty,
                    // the next block overwrites both attributes, so include wins: excluded ".tmp"
                    // plus included ".doc" gives masktype 0 with mask ".doc".
                    itemSingle.SetAttribute("masktype", "2");
                    itemSingle.SetAttribute("mask", string.Join(";", m_excludedExtensions.ToArray()));
                }

                if (m_IncludeExtensions.Count > 0)
                {
                    itemSingle.SetAttribute("masktype", "0");
                    itemSingle.SetAttribute("mask", string.Join(";", m_IncludeExtensions.ToArray()));
                }

                //ocr attributes
                if (m_isOCR)
                {
                    itemSingle.SetAttribute("ocr", "1");
                    // A missing language defaults to English, and the field itself is changed, so
                    // later writes also see English; "lang" holds the enum's integer value.
                    if (m_OCRLanguage == LanguagesEnum.None)
                    {
                        m_OCRLanguage = LanguagesEnum.English;
                    }
                    itemSingle.SetAttribute("lang", ((int)m_OCRLanguage).ToString());

                    if (bBackupAndOCR)
                    {
                        itemSingle.SetAttribute("ocrb", "1");
                    }
                    else
                    {
                        // Without bBackupAndOCR the rule becomes OCR-only: masktype is forced to
                        // include, and the mask written above is replaced by OCR-capable
                        // extensions.
                        itemSingle.SetAttribute("masktype", "0");
                        //check wether include or exclude rule
                        if (m_IncludeExtensions.Count > 0)
                        {
                            // Keeps only the include extensions that the OCR list supports; an
                            // include list that matches none of them yields an empty mask.
                            List<string> masks = new List<string>();
                            foreach (var inExt in m_IncludeExtensions)
                            {
                                foreach (var ocrExt in Settings.GetInstance()._OnlineSettings.OCRExtensions)
                                {
                                    // Matching ignores case and strips '*', so an include of
                                    // "*.PDF" matches an OCR entry written as ".pdf", and the OCR
                                    // list's own spelling goes into the mask.
                                    if (ocrExt.ToLower().CompareTo(inExt.ToLower().Replace("*", "")) == 0)
                                    {
                                        masks.Add(ocrExt);
                                        break;
                                    }
                                }
                            }
                            itemSingle.SetAttribute("mask", string.Join(";", masks.ToArray()));
                        }
                        else if (m_excludedExtensions.Count > 0)
                        {

                            // Starts from every OCR extension and removes each one that is
                            // excluded; Remove drops only the first occurrence.
                            List<string> masks = new List<string>(Settings.GetInstance()._OnlineSettings.OCRExtensions);
                            foreach (var exclude in m_excludedExtensions)
                            {
                                foreach (var ocrExt in Settings.GetInstance()._OnlineSettings.OCRExtensions)
                                {
                                    if (ocrExt.ToLower().CompareTo(exclude.ToLower().Replace("*", "")) == 0)
                                    {
                                        masks.Remove(ocrExt);
                                        break;
                                    }
                                }


                            }
                            itemSingle.SetAttribute("mask", string.Join(";", masks.ToArray()));
                        }
                        else
                        {
                            // With no extension lists at all, every OCR extension is used.
                            itemSingle.SetAttribute("mask", string.Join(";", Settings.GetInstance()._OnlineSettings.OCRExtensions.ToArray()));
                        }
                    }
                }

                if (bSkipWatch)
                {
                    itemSingle.SetAttribute("skipwatch", "1");
                }

                // Written for every rule as the integer value of the data type passed to the
                // constructor.
                itemSingle.SetAttribute("DataType", ((int)m_DataType).ToString());

                if (m_IsLibrary)
                {
                    itemSingle.SetAttribute("IsLib", "1");
                    itemSingle.SetAttribute("LibID", m_LibID);
                }

                // Volume tagging only runs when the caller passes a drive list.
                if (drives != null)
                {
                    
                    //look for external drives and netwotk drives in the specified path in case if it's an external or mapped drive
                    int colonIndex = m_sItemPath.IndexOf(':');

                    // Both lookup tables are fetched and logged on every call, before any drive is
                    // compared.
                    Dictionary<string, string> externalDrivesList = VolumesPopulator.Instance().GetVolumesLetterKey();
                    foreach (KeyValuePair<string, string> kvp in externalDrivesList)
                    {
                        Settings.GetInstance().WriteLog("Volume found: " + kvp);
                    }
                    Dictionary<string, string> NetDrivesList = LocalDrivesDetection.GetMappedDrivesWithPaths();
                    foreach (KeyValuePair<string, string> kvp in NetDrivesList)
                    {
                        Settings.GetInstance().WriteLog("mapped drive found: " + kvp);
                    }

                    string DriveLetterPart = m_sItemPath.Substring(0, colonIndex + 1);
                    string newDriveLetter = DataXMLGenerator.AddBS(DriveLetterPart);

                    Settings.GetInstance().WriteLog("Determining drive type: " + newDriveLetter);

                    foreach (DiskDrive drv in drives)
                    {
                        string newSourceDriveLetter = DataXMLGenerator.AddBS(drv.DriveLetter);
                        Settings.GetInstance().WriteLog("Comparing DiskDrive: " + newSourceDriveLetter + " To Drive: " + newDriveLetter);

                        if (string.Compare(newSourceDriveLetter, newDriveLetter, true) == 0)
                        {
                            // The external-volume table is keyed by the bare lowercase letter part
                            // ("d:"), while the mapped-drive table is keyed by the lowercase AddBS
                            // form. External is checked first, so a letter found in both tables
                            // gets the external volume id, and the stored value is lowercased.
                            if (externalDrivesList.ContainsKey(DriveLetterPart.ToLower()))
                            {
                                Settings.GetInstance().WriteLog("Drive: " + newDriveLetter + " is external. With volumeID: " + externalDrivesList[DriveLetterPart.ToLower()].ToLower());
                                itemSingle.SetAttribute("Volume", externalDrivesList[DriveLetterPart.ToLower()].ToLower());
                            }
                            else if (NetDrivesList.ContainsKey(newDriveLetter.ToLower()))
                            {
                                Settings.GetInstance().WriteLog("Drive: " + newDriveLetter + " is mapped. With volumeID: " + NetDrivesList[newDriveLetter.ToLower()].ToLower());
                                itemSingle.SetAttribute("Volume", NetDrivesList[newDriveLetter.ToLower()].ToLower());
                            }
                        }
                    }
						
					
                    //Check if the path is UNC, if so we need to add the volume
                    bool bIsUNC = SharedWin32.PathIsUNC(m_sItemPath);
                    // A UNC path uses the whole path as its Volume, which overwrites any value set
                    // by the drive-letter loop; this check is also only reached when a drive list
                    // was given.
                    if (bIsUNC)
                    {
                        Settings.GetInstance().WriteLog("Adding UNC Path with volume: " + m_sItemPath);
                        itemSingle.SetAttribute("Volume", m_sItemPath);
                    }
                }

                // Appending last means a failure in any earlier step leaves the parent without an
                // Item for this rule.
                items.AppendChild(itemSingle);
            }
            catch (Exception ex)
            {
                Settings.GetInstance().WriteLogException("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Clears the caller's list first, so it always ends up holding exactly this rule's path.
        /// </summary>
        public override void QueryLocations(ref List<string> locations)
        {
            locations.Clear();
            locations.Add(m_sItemPath);
        }

        public override bool IsLocationExcluded()
        {
            return m_bExclude;
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Replaces the caller's reference with the internal list rather than copying it, so
            // later changes through that reference alter this rule's extensions.
            extensions = m_excludedExtensions;
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            extensions = m_IncludeExtensions;
        }

        /// <summary>
        /// Validates a name or path with a regex and returns true on a match.
        /// </summary>
        public static bool IsValidFileName(string expression,
                                            bool platformIndependent = true)
        {
            string pattern;
            if (platformIndependent)
            {
                // Allows an optional "X:\" or "\" root, then segments of ".", "..", or names free
                // of \ / : * ? " | < > that do not start or end with a dot or space. So
                // "C:\dir\file.txt" passes, while "file." fails because its last character is a
                // dot.
                pattern = @"^(([a-zA-Z]:|\\)\\)?(((\.)|(\.\.)|([^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?))\\)*[^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?$";
            }
            else
            {
                // Validates a bare name, since backslash and slash are excluded. It rejects
                // control characters and \ ? * : " ; | /, and through the lookahead rejects names
                // starting with a dot and reserved device names with or without an extension:
                // "CON.txt" fails and "report.txt" passes.
                pattern = @"^(?!^(PRN|AUX|CLOCK\$|NUL|CON|COM\d|LPT\d|\..*)(\..+)?$)[^\x00-\x1f\\?*:\"";|/]+$";
            }
            return Regex.IsMatch(expression, pattern,
                    RegexOptions.CultureInvariant);
        }
    }

    /// <summary>
    /// Adapts a Profile to the rule interface; its Item elements take locations and masks from the
    /// profile instead of from this object's own fields.
    /// </summary>
    class ProfileRuleItem : RuleItem
    {
        private Profile m_profile;

        public ProfileRuleItem(Profile p)
        {
            m_profile = p;
        }

        /// <summary>
        /// Writes one Item per profile location, each with type "1" (the TypeFolder value),
        /// subfolders included, an include mask made from the profile's comma-joined masks, and the
        /// plugin name and id.
        /// </summary>
        public override void WriteToXML(ref XmlElement items,  bool bManualExcludeRule = false, List<DiskDrive> drives = null)
        {
            try
            {
                List<string> locations = new List<string>();
                // Profile.QueryLocations swaps in the profile's own list, so this loop walks that
                // list directly.
                m_profile.QueryLocations(ref locations);

                foreach (string location in locations)
                {
                    XmlElement itemProfile = items.OwnerDocument.CreateElement("Item");

                    itemProfile.SetAttribute("type", "1");
                    itemProfile.SetAttribute("path", location);
                    itemProfile.SetAttribute("pluginName", m_profile.m_PluginName);
                    itemProfile.SetAttribute("pluginId", m_profile.m_id.ToString());
                    itemProfile.SetAttribute("additionalInfo", "");
                    itemProfile.SetAttribute("includeSub", "1");
                    itemProfile.SetAttribute("masktype", "0");
                    itemProfile.SetAttribute("mask", m_profile.GetMasksString());
                    itemProfile.SetAttribute("flags", m_flags.ToString());

					if (drives != null)
					{
						int colonIndex = location.IndexOf(':');
						// Only locations containing a colon get a volume lookup; unlike
						// SingleRuleItem, UNC locations get no Volume attribute here.
						if (colonIndex != -1)
						{
							Dictionary<string, string> externalDrivesList = VolumesPopulator.Instance().GetVolumesLetterKey();
							Dictionary<string, string> NetDrivesList = LocalDrivesDetection.GetMappedDrivesWithPaths();

							string DriveLetterPart = location.Substring(0, colonIndex + 1);
							string newDriveLetter = DataXMLGenerator.AddBS(DriveLetterPart);

							Settings.GetInstance().WriteLog("Determining drive type: " + newDriveLetter);

							foreach (DiskDrive drv in drives)
							{
								string newSourceDriveLetter = DataXMLGenerator.AddBS(drv.DriveLetter);
								Settings.GetInstance().WriteLog("Comparing DiskDrive: " + newSourceDriveLetter + " To Drive: " + newDriveLetter);

								if (string.Compare(newSourceDriveLetter, newDriveLetter, true) == 0)
								{
									if (externalDrivesList.ContainsKey(DriveLetterPart.ToLower()))
									{
										Settings.GetInstance().WriteLog("Drive: " + newDriveLetter + " is external. With volumeID: " + externalDrivesList[DriveLetterPart.ToLower()].ToLower());
										itemProfile.SetAttribute("Volume", externalDrivesList[DriveLetterPart.ToLower()].ToLower());
									}
									else if (NetDrivesList.ContainsKey(newDriveLetter.ToLower()))
									{
										Settings.GetInstance().WriteLog("Drive: " + newDriveLetter + " is mapped. With volumeID: " + NetDrivesList[newDriveLetter.ToLower()].ToLower());
										itemProfile.SetAttribute("Volume", NetDrivesList[newDriveLetter.ToLower()].ToLower());
									}
								}
							}
						}
					}

                    items.AppendChild(itemProfile);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The caller's original list is emptied first and then the ref is pointed at the profile's
        /// internal list.
        /// </summary>
        public override void QueryLocations(ref List<string> locations)
        {
            locations.Clear();
            m_profile.QueryLocations(ref locations);
        }

        public override void QueryExcludedExtensions(ref List<string> extensions)
        {
            // Profiles carry no exclusions, so the result is always empty.
            extensions.Clear();
        }

        public override void QueryIncludedExtensions(ref List<string> extensions)
        {
            // GetMasksString joins with ',' and the split also accepts ';', dropping empty
            // entries. The results are appended without clearing, so anything already in the
            // caller's list is kept.
            string sMasksString = m_profile.GetMasksString();
            string[] masks = sMasksString.Split(new char[] { ';', ',' },StringSplitOptions.RemoveEmptyEntries);
            foreach (string mask in masks)
            {
                try
                {
                    extensions.Add(mask);
                }
                catch (Exception) { }
            }
        }
    }
}
