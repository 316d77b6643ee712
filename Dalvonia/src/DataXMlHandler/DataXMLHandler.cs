/*
 * Loads backup policy and rule XML files into in-memory tables that drive scanning and backup. The
 * constructor loads the policy document, and separate calls then fill the file-category extension
 * table, the stream-rule table (from server configuration or from the rules file), the
 * sharing-violation paths and extensions, the special versioning intervals, the OCR extension list
 * and the global exclude and filter rules. vGenerateRulesFromDataXMl turns each Item of the data
 * XML into a RuleItem. MergeRules then folds m_rules into m_searchDirectories keyed by location
 * and gives each location one ScanOptions built from settings and _autoExcludeAndFiltersPaths, so
 * it reflects only rules and global filters loaded before it runs.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using LanreNor;
using Dalvonia.CommonTypes;
using static Dalvonia.Scanner;
using System.Management;
using System.Linq;
using ZetaLongPaths;
using Dalvonia.BackupManager;
using Dalvonia;
using Dalvonia.Versioning;

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// Instance fields hold the parsed tables for one policy; the static library identifiers and
    /// the counter are shared by every instance.
    /// </summary>
    class DataXMLHandler
    {
        
        /// <summary>
        /// Library identifier strings; none of them is read by the methods of this class, and they
        /// are public, static and reassignable.
        /// </summary>
        public static string   LibDocID         = "LIBRARYID_DOCUMENTS";
        public static string   LibMusicID       = "LIBRARYID_MUSIC";
        public static string   LibPicturesID    = "LIBRARYID_PICTURES";
        public static string   LibRecordedTVID  = "LIBRARYID_RECTV";
        public static string   LibSavedPicsID   = "LIBRARYID_SAVEDPICS";
        public static string   LibVideosID      = "LIBRARYID_VIDEOS";
        public static int      nPopulatedCount  = 0;
        
        /// <summary>
        /// Loaded once in the constructor; vReadExtenstionsFromDataXML is the only method that
        /// reads it.
        /// </summary>
        XmlDocument m_policyXML;

        /// <summary>
        /// Filled by vGenerateRulesFromDataXMl and vAddCustomFolderRules and consumed by
        /// MergeRules; nothing here clears it, so repeated loads append.
        /// </summary>
        List<RuleItem>                              m_rules;
        /// <summary>
        /// Keyed by location with any "\\?\" prefix removed; MergeRules adds to it without
        /// clearing, so entries from earlier merges stay.
        /// </summary>
        public Dictionary<string, SearchDir>        m_searchDirectories;
        /// <summary>
        /// Created empty in the constructor; vAddCustomFolderRules copies every entry into each
        /// rule it creates.
        /// </summary>
        List<string>                                m_globallyExcludedExt;
        /// <summary>
        /// Lowercased extensions with '*' and spaces removed, appended by
        /// LoadSharingViolationRules.
        /// </summary>
        public List<string> DicSharingViolationExtensions = new List<string>();
        /// <summary>
        /// Backslash-separated paths appended by LoadSharingViolationRules; repeated calls add
        /// duplicates because the list is not cleared.
        /// </summary>
        public List<string> SharingViolationPaths = new List<string>();
        BackupList m_pBackupList;
        Settings oSettings;
        /// <summary>
        /// Replaced by each vGenerateRulesFromDataXMl call and holds one ZDataObj per successfully
        /// parsed Item, in the same order as the rules it adds.
        /// </summary>
        List<DalvoniaDataManager.ZDataObj> zDataobjs;

        #region Handling Extensions
        /// <summary>
        /// One entry per file category from the policy's Extensions element; for a repeated
        /// category the first element wins.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicFilesTypesExtensions;
        /// <summary>
        /// Stream-rule extensions per category; the load methods also use this object as their
        /// lock.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamRulesExtensions;

        /// <summary>
        /// Cleared and rebuilt by vReadAutoExcludeAndFiltersXMLz, then handed to the shared
        /// ScanOptions in MergeRules.
        /// </summary>
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();

        /// <summary>
        /// Loads the policy file at once, so a missing or malformed file throws from the
        /// constructor and no instance is created; the settings singleton is captured for later
        /// reads.
        /// </summary>
        public DataXMLHandler(string sPolicyXMLPath,BackupList bl) 
        {
            m_policyXML = new XmlDocument();
            m_policyXML.Load(sPolicyXMLPath);
            m_rules = new List<RuleItem>();
            m_searchDirectories  = new Dictionary<string, SearchDir>();
            m_globallyExcludedExt = new List<string>();
            m_pBackupList = bl;
            this.DicFilesTypesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            this.DicStreamRulesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            oSettings = Settings.GetInstance();
        }

        /// <summary>
        /// Reads the first Extensions element of the policy and builds one FilesExtensions per
        /// child, choosing the category from the Name attribute compared case-insensitively. A
        /// child without a Name attribute makes the lookup throw, and the exception leaves the
        /// method with the children processed so far already stored.
        /// </summary>
        public void vReadExtenstionsFromDataXML()
        {
            XmlNodeList types = m_policyXML.GetElementsByTagName("Extensions");

            // With no Extensions element the dictionary is left unchanged.
            if (types.Count != 0)
            {
                FilesExtensions eExtensions;
                string[] split;

                // Only the first Extensions element is read; any later one is ignored.
                foreach (var node in types[0].ChildNodes)
                {
                    eExtensions = new FilesExtensions();

                    switch (((XmlNode)node).Attributes["Name"].Value.ToLower())
                    {
                        case "office":
                            {
                                eExtensions.enumExtensiontype = FilesExtensionsTypes.OfficeFiles;

                                // RemoveEmptyEntries drops the gaps, so ".doc;;.xls;" yields
                                // ".doc" and ".xls"; entries go to vAddExtension as written, with
                                // no trimming of dots or case folding.
                                split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                foreach (var ext in split)
                                    eExtensions.vAddExtension(ext);

                                break;
                            }
                        case "financial":
                            {
                                eExtensions.enumExtensiontype = FilesExtensionsTypes.FinancialFiles;

                                split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                foreach (var ext in split)
                                    eExtensions.vAddExtension(ext);

                                break;
                            }
                        case "photo":
                            {
                                eExtensions.enumExtensiontype = FilesExtensionsTypes.Photoes;
                                // Photo is the only category from the policy that turns on
                                // thumbnail generation.
                                eExtensions.bGenerateThumbnail = true;

                                split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                foreach (var ext in split)
                                    eExtensions.vAddExtension(ext);

                                break;
                            }
                        case "music":
                            {
                                eExtensions.enumExtensiontype = FilesExtensionsTypes.Music;

                                split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                foreach (var ext in split)
                                    eExtensions.vAddExtension(ext);

                                break;
                            }
                        case "video":
                            {
                                eExtensions.enumExtensiontype = FilesExtensionsTypes.Videos;

                                split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                foreach (var ext in split)
                                    eExtensions.vAddExtension(ext);

                                break;
                            }
                        case "misc":
                            {
                                eExtensions.enumExtensiontype = FilesExtensionsTypes.Misc;

                                split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                foreach (var ext in split)
                                    eExtensions.vAddExtension(ext);

                                break;
                            }
                        case "custom":
                            {
                                eExtensions.enumExtensiontype = FilesExtensionsTypes.Custom;

                                split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                foreach (var ext in split)
                                    eExtensions.vAddExtension(ext);

                                break;
                            }
                        // Unknown names are logged and marked NotSet, which keeps them out of the
                        // dictionary below.
                        default:
                            {
                                eExtensions.enumExtensiontype = FilesExtensionsTypes.NotSet;
                                CoreStaticMembers.ologger.LogToFile("Invalid Name specified: " + ((XmlNode)node).Attributes["Name"].Value
                                , GenieLog.LogActionStatus.Error
                                , GenieLog.LogActionType.InformationalMessage);
                                break;
                            }
                    }

                    //Add to the dictionary
                    if (eExtensions.enumExtensiontype != FilesExtensionsTypes.NotSet)
                        try
                        {
                            // Add throws on a category already present; the empty catch discards
                            // the later duplicate so the first element for a category stays.
                            this.DicFilesTypesExtensions.Add(eExtensions.enumExtensiontype, eExtensions);
                        }
                        catch (Exception)
                        {

                        }

                }//end foreach Node in rules.xml
            }//end if node count greater than zero
        }


        /// <summary>
        /// Reloads the rules file at the settings path on every call and appends to the two
        /// sharing-violation lists. Path children are all collected, but only the last non-empty
        /// Ext child is kept. If the SharingViolation node is absent the method returns with both
        /// lists unchanged; a load failure throws to the caller.
        /// </summary>
        public void LoadSharingViolationRules()
        { 
            XmlDocument rulesXmlDoc = new XmlDocument();
            rulesXmlDoc.Load(oSettings._DalvoniaPaths.RulesXMLPath);

            XmlNode node = rulesXmlDoc.SelectSingleNode("Rulesxml/Root/SharingViolation");
            if (node == null)
                return;
            
            string sExtensions = "";
            List<string> lstPaths = new List<string>();

            foreach (XmlNode item in node.ChildNodes)
            {
                if (string.IsNullOrEmpty(item.InnerText))
                    continue;

                // CompareTo is case-sensitive, so only elements named exactly "Path" or "Ext" are
                // used; others are skipped.
                if (item.Name.CompareTo("Path") == 0)
                {
                    lstPaths.Add(item.InnerText);
                }
                else if (item.Name.CompareTo("Ext") == 0)
                {
                    // Each later Ext element overwrites the previous one.
                    sExtensions = item.InnerText;
                }
            }
            
            foreach (string pathItem in lstPaths)
            {
                // GetFilteredPath returns a list for each configured path, and every returned
                // entry is normalized and stored on its own.
                List<string> paths = DataXMLGenerator.GetFilteredPath(pathItem);
                foreach (string p in paths)
                {
                    string filteredPath = p.Replace("//", "/");
                    filteredPath = filteredPath.Replace("/", "\\");
                    filteredPath = filteredPath.Replace("\\\\", "\\");
                    if (!string.IsNullOrEmpty(filteredPath))
                    {
                        SharingViolationPaths.Add(filteredPath);
                    }
                }
            }
            if (!string.IsNullOrEmpty(sExtensions))
            {
                // "*.TMP; *.LOG" becomes ".tmp;.log" and then splits into ".tmp" and ".log",
                // keeping the leading dot.
                sExtensions = sExtensions.Replace("*", "").ToLower();
                sExtensions = sExtensions.Replace(" ", "").ToLower();
                string[] wordsExts = sExtensions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DicSharingViolationExtensions.AddRange(wordsExts);
            }
        }

		/// <summary>
		/// 
		/// </summary>
		/// <param name="ruleSet">Comma seperated extensions</param>
		/// <param name="type"></param>
		/// <param name="streamable"></param>
        private void AddSmartStreamRules(string ruleSet, FilesExtensionsTypes type, bool streamable = true)
        {
            // The list splits on both ',' and ';'; each entry is trimmed, lowercased and stripped
            // of leading dots, so " .MP3, ;wav" yields "mp3" and "wav". Add throws if the category
            // is already in the dictionary, and that exception goes to the catch in
            // vLoadStreamRules, which logs it and skips the remaining loads.
            CoreStaticMembers.ologger.LogToFile("Begin adding stream rule of type: " + type + " -- Rule Set: " + ruleSet);
            string[] rules = ruleSet.Split(new char[]{',', ';'}, StringSplitOptions.RemoveEmptyEntries);
            // Server-driven stream rules never generate thumbnails and always skip compression;
            // only streamability comes from the argument.
            FilesExtensions filesExt = new FilesExtensions() 
            {
                bIsStreamable = streamable , 
                enumExtensiontype = type, 
                bGenerateThumbnail = false, 
                bSkipCompression = true
            };

            foreach (var rule in rules)
            {
                string extension = rule.Trim().ToLower().TrimStart(new char[]{'.'});
                
                if(string.IsNullOrEmpty(extension))
                    continue;
                
                filesExt.vAddExtension(extension);
            }

            CoreStaticMembers.ologger.LogToFile(string.Format("Begin Adding {0} key to dictionary", type));
            // Add rather than the indexer, so a second call for the same category throws.
            this.DicStreamRulesExtensions.Add(type, filesExt);
            CoreStaticMembers.ologger.LogToFile(string.Format("Done Adding {0} key to dictionary", type));
            CoreStaticMembers.ologger.LogToFile(string.Format("New Dictionary size: {0}" , this.DicStreamRulesExtensions.Count));
        }

        /// <summary>
        /// Returns true only when the lowercased extension without leading dots is in the
        /// GenerateThumbs entry; ".JPG" is checked as "jpg". It returns false when settings report
        /// IsIntelli, when the extension is empty after trimming, when there is no GenerateThumbs
        /// entry, when that entry is empty, and after any logged exception.
        /// </summary>
        public bool isGenerateThumbExtension(string extension)
        {
            try
            {
                if (Settings.GetInstance().IsIntelli())
                    return false;

                string ext = extension.TrimStart(new char[] { '.' }).ToLower();

                if (string.IsNullOrEmpty(ext))
                    return false;

                try
                {
                    // A missing GenerateThumbs key makes the indexer throw KeyNotFoundException,
                    // which the inner catch logs before the method falls through to false.
                    FilesExtensions extTemp = DicStreamRulesExtensions[FilesExtensionsTypes.GenerateThumbs];
                    if (extTemp == null || extTemp.lstExtensions.Count == 0)
                        return false;

			        return extTemp.lstExtensions.Contains(ext); 
                }
                catch (Exception dicEx)
                {
                    CoreStaticMembers.ologger.LogException("Exception checking stream rule for extension: " + extension, dicEx);
                    CoreStaticMembers.ologger.LogException("DicStreamRulesExtensions size: " + DicStreamRulesExtensions.Count);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception checking stream rule", ex);
            }

            return false;
        }

        /// <summary>
        /// Builds the GenerateThumbs entry from the Images and RawImages elements of the rules
        /// file, and a separate RAWImage entry from RawImages alone. vLoadStreamRules calls this
        /// while already holding the same lock; Monitor locks are re-entrant on one thread, so the
        /// nested lock does not block.
        /// </summary>
        private void LoadThumbsRules()
        {
            lock(DicStreamRulesExtensions)
            {
                CoreStaticMembers.ologger.LogToFile("Begin loading thumbs rules");
                XmlDocument rulesXmlDoc = new XmlDocument();
			    rulesXmlDoc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
				
                //load images extensions
			    XmlNode imgNode = rulesXmlDoc.SelectSingleNode("Rulesxml/Root/StreamRules/Images");
				//load raw images extensions
				XmlNode rawImgNode = rulesXmlDoc.SelectSingleNode("Rulesxml/Root/StreamRules/RawImages");
				// Raw image extensions are added to this entry too, so thumbnail checks cover both
				// ordinary and raw images.
				FilesExtensions fNode = new FilesExtensions() 
					{
						bForceCompress = false, 
						bGenerateThumbnail = true, 
						bIsStreamable = true, 
						enumExtensiontype = FilesExtensionsTypes.GenerateThumbs
					};

				// Image extensions are stored trimmed of leading dots and lowercased, matching how
				// isGenerateThumbExtension normalizes its argument.
				if (imgNode != null && !string.IsNullOrEmpty(imgNode.InnerText))
				{
					string[] list = imgNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string ext in list)
						fNode.vAddExtension(ext.TrimStart(new char[]{'.'}).ToLower());
				}
                CoreStaticMembers.ologger.LogToFile("New thumbs extensions: " + String.Join(",", fNode.lstExtensions.ToArray()));

				// An absent or empty RawImages element leaves any existing RAWImage entry as it
				// was.
				if (rawImgNode != null && !string.IsNullOrEmpty(rawImgNode.InnerText))
				{
					FilesExtensions fNodeRaw = new FilesExtensions() 
						{ 
							bForceCompress = false , 
							bGenerateThumbnail = true, 
							bIsStreamable = true, 
							enumExtensiontype = FilesExtensionsTypes.RAWImage
						};

					string[] list = rawImgNode.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string ext in list)
					{
						fNode.vAddExtension(ext.TrimStart(new char[]{'.'}).ToLower());
						fNodeRaw.vAddExtension(ext.TrimStart(new char[]{'.'}).ToLower());
						// The settings list receives each raw extension as written, with its dot
						// and case kept.
						oSettings.lstRWAImagesExtensions.Add(ext);
					}
					if (fNodeRaw.lstExtensions.Count > 0)
					{
						CoreStaticMembers.ologger.LogToFile(string.Format("Adding {0} key to dictionary", fNodeRaw.enumExtensiontype));
						// The indexer replaces an existing entry instead of throwing, so a
						// RAWImage entry already built from the rules file is overwritten here.
						this.DicStreamRulesExtensions[fNodeRaw.enumExtensiontype] = fNodeRaw;
						CoreStaticMembers.ologger.LogToFile(string.Format("Done Adding {0} key to dictionary", fNodeRaw.enumExtensiontype));
						CoreStaticMembers.ologger.LogToFile(string.Format("New Dictionary size: {0}" , this.DicStreamRulesExtensions.Count));
					}
				}				
                
				// The GenerateThumbs entry is stored only when it has at least one extension;
				// otherwise any earlier entry stays.
				if (fNode.lstExtensions.Count > 0)
				{
					CoreStaticMembers.ologger.LogToFile(string.Format("Adding {0} key to dictionary", fNode.enumExtensiontype));
					this.DicStreamRulesExtensions[fNode.enumExtensiontype] = fNode;
					CoreStaticMembers.ologger.LogToFile(string.Format("Done Adding {0} key to dictionary", fNode.enumExtensiontype));
					CoreStaticMembers.ologger.LogToFile(string.Format("New Dictionary size: {0}" , this.DicStreamRulesExtensions.Count));
				}
                
                CoreStaticMembers.ologger.LogToFile("End loading thumbs rules");
            }
        }

        /// <summary>
        /// Fills the stream-rule table from one of two sources. When LoadNonCompressionExtensions
        /// returns true, six configured extension lists are mapped to categories, with the
        /// force-compress list stored as Custom and not streamable; otherwise the StreamRules
        /// element of the rules file is parsed. Both paths end with LoadThumbsRules. The dictionary
        /// is not cleared, and any exception is logged and ends the load.
        /// </summary>
        public void vLoadStreamRules()
        {
            // Reset before either branch so the raw extension list holds only what this load adds.
            oSettings.lstRWAImagesExtensions = new System.Collections.Generic.List<string>();
            try
            {
                // Same lock object LoadThumbsRules takes; its nested lock on this thread succeeds
                // because Monitor locks are re-entrant.
                lock (DicStreamRulesExtensions)
                {
                    if (oSettings.LoadNonCompressionExtensions())
                    {
                        CoreStaticMembers.ologger.LogToFile("Begin loading rules from server");
                        AddSmartStreamRules(oSettings._Configurations.NonCompArchives, FilesExtensionsTypes.Misc, true);
                        AddSmartStreamRules(oSettings._Configurations.NonCompAudio, FilesExtensionsTypes.Music, true);
                        AddSmartStreamRules(oSettings._Configurations.NonCompDocuments, FilesExtensionsTypes.OfficeFiles, true);
                        AddSmartStreamRules(oSettings._Configurations.NonCompImages, FilesExtensionsTypes.Photoes, true);
                        AddSmartStreamRules(oSettings._Configurations.NonCompVideo, FilesExtensionsTypes.Videos, true);
                        // Force-compress extensions are stored under Custom with streamable set to
                        // false, while the other five lists are streamable.
                        AddSmartStreamRules(oSettings._Configurations.ForceCompressFiles, FilesExtensionsTypes.Custom, false); 
                        LoadThumbsRules();
                        CoreStaticMembers.ologger.LogToFile("End loading rules from server");
                    }
                    else
                    {

                        CoreStaticMembers.ologger.LogToFile("Begin loading rules.xml from: " + oSettings._DalvoniaPaths.RulesXMLPath);
                        XmlDocument rulesXmlDoc = new XmlDocument();
                        rulesXmlDoc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
                        CoreStaticMembers.ologger.LogToFile("Rules.xml loaded successfully");

                        // Without a StreamRules element link is null and the loop throws; the
                        // outer catch logs it and LoadThumbsRules is not reached.
                        XmlNode link = rulesXmlDoc.SelectSingleNode("Rulesxml/Root/StreamRules");
                        string[] split;
                        FilesExtensions eExtensions;

                        // The element name of each child picks the category, compared
                        // case-insensitively: images, music, videos or rawimages.
                        foreach (var node in link.ChildNodes)
                        {
                            eExtensions = new FilesExtensions();
                            eExtensions.bIsStreamable = true;
                            eExtensions.bForceCompress = false;

                            switch (((XmlNode)node).Name.ToLower())
                            {

                                case "images":
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Begin filling images rules");
                                        eExtensions.enumExtensiontype = FilesExtensionsTypes.Photoes;
                                        // Image thumbnails are generated only when the online
                                        // intelligent-archive setting is off.
                                        eExtensions.bGenerateThumbnail = !oSettings._OnlineSettings.IsIntelligentArchive;
                                        split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                        foreach (var ext in split)
                                            eExtensions.vAddExtension(ext.TrimStart(new char[]{'.'}).ToLower());

                                        CoreStaticMembers.ologger.LogToFile("End filling images rules");
                                        CoreStaticMembers.ologger.LogToFile("New Images extensions: " + String.Join(",", eExtensions.lstExtensions.ToArray()));
                                        break;
                                    }
                                case "music":
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Begin filling music rules");
                                        eExtensions.enumExtensiontype = FilesExtensionsTypes.Music;
                                        split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                        foreach (var ext in split)
                                            eExtensions.vAddExtension(ext.TrimStart(new char[]{'.'}).ToLower());

                                        CoreStaticMembers.ologger.LogToFile("End filling music rules");
                                        CoreStaticMembers.ologger.LogToFile("New music extensions: " + String.Join(",", eExtensions.lstExtensions.ToArray()));
                                        break;
                                    }
                                case "videos":
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Begin filling video rules");
                                        eExtensions.enumExtensiontype = FilesExtensionsTypes.Videos;
                                        split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                        foreach (var ext in split)
                                            eExtensions.vAddExtension(ext.TrimStart(new char[]{'.'}).ToLower());

                                        CoreStaticMembers.ologger.LogToFile("End filling video rules");
                                        CoreStaticMembers.ologger.LogToFile("New video extensions: " + String.Join(",", eExtensions.lstExtensions.ToArray()));
                                        break;
                                    }
                                case "rawimages":
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Begin filling raw images rules");
                                        eExtensions.enumExtensiontype = FilesExtensionsTypes.RAWImage;
                                        eExtensions.bGenerateThumbnail = true;
                                        split = ((XmlNode)node).InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                        foreach (var ext in split)
                                        {
                                            eExtensions.vAddExtension(ext.TrimStart(new char[]{'.'}).ToLower());
                                            // The settings list receives each raw extension as
                                            // written, with its dot and case kept.
                                            oSettings.lstRWAImagesExtensions.Add(ext);
                                        }

                                        CoreStaticMembers.ologger.LogToFile("End filling raw images rules");
                                        CoreStaticMembers.ologger.LogToFile("New raw images extensions: " + String.Join(",", eExtensions.lstExtensions.ToArray()));

                                        break;
                                    }
                                default:
                                    // NotSet is not filtered out below, so the first unrecognized
                                    // child, such as a comment node, is stored under the NotSet
                                    // key with no extensions added.
                                    eExtensions.enumExtensiontype = FilesExtensionsTypes.NotSet;
                                    break;
                            }

                            //Add to the dictionary
                            if (!this.DicStreamRulesExtensions.ContainsKey(eExtensions.enumExtensiontype))
                            {
                                // The first element for a category is added; later ones for that
                                // category are ignored, except images.
                                CoreStaticMembers.ologger.LogToFile(string.Format("Adding {0} key to dictionary", eExtensions.enumExtensiontype));
                                try
                                {
                                    this.DicStreamRulesExtensions.Add(eExtensions.enumExtensiontype, eExtensions);
                                }
                                catch (Exception) { }
                                CoreStaticMembers.ologger.LogToFile(string.Format("Done Adding {0} key to dictionary", eExtensions.enumExtensiontype));
                                CoreStaticMembers.ologger.LogToFile(string.Format("new Dictionary size: {0}", this.DicStreamRulesExtensions.Count));
                            }
                            else
                            {
                                if (eExtensions.enumExtensiontype == FilesExtensionsTypes.Photoes)
                                { //join photo extensions
                                    CoreStaticMembers.ologger.LogToFile(string.Format("appending photos extensions"));
                                    try
                                    {
                                        // A repeated images element replaces the stored Photoes
                                        // entry wholesale, so the last one wins and the earlier
                                        // extensions are not kept.
                                        this.DicStreamRulesExtensions[eExtensions.enumExtensiontype] = eExtensions;
                                    }
                                    catch (Exception) { }
                                    CoreStaticMembers.ologger.LogToFile(string.Format("finished appending photos extensions"));

                                }
                            }
                        }

                        // Runs after the loop so its RAWImage and GenerateThumbs entries overwrite
                        // any built above.
                        this.LoadThumbsRules();
                        CoreStaticMembers.ologger.LogToFile("End loading rules.xml");
                    }
                }//end of lock
            }
            catch (Exception ex)
            {

                CoreStaticMembers.ologger.LogException("Failed loading stream rules", ex);
            }
        }
        #endregion

        #region Special Rules Extensions
        /// <summary>
        /// Reads every Rule element in the given file into the versioning manager's interval table
        /// keyed by the ext attribute. Rules without ext, and ".pst" in any case, are skipped.
        /// ext=".doc" freq="2" ft="hours" stores a 2-hour interval under ".doc". A missing freq or
        /// ft attribute, or a non-numeric freq, throws to the outer catch, which logs it and drops
        /// the remaining rules.
        /// </summary>
        public void vFillSpecialRulesExtensions(string sRulesXMLFilePath)
        {
            try
            {
                XmlDocument policyDoc = new XmlDocument();
                policyDoc.Load(sRulesXMLFilePath);

                XmlNodeList types = policyDoc.GetElementsByTagName("Rule");

                if (types.Count != 0)
                {
                    foreach (XmlNode node in types)
                    {
                        if (node.Attributes == null
                           || node.Attributes["ext"] == null
                           || node.Attributes["ext"].Value.ToLower() == ".pst")
                            continue;

                        BackupInterval versioningInterval = new BackupInterval();

                        versioningInterval.nInterval = Convert.ToInt32(node.Attributes["freq"].Value);
                        // Only the exact text "hours" selects hours; any other value, including
                        // "Hours", means minutes.
                        if (node.Attributes["ft"].Value == "hours")
                        {
                            versioningInterval.enumIntervalDesc = IntervalDescription.Hours;
                        }
                        else
                            versioningInterval.enumIntervalDesc = IntervalDescription.Minutes;

                        //Add to Versioning Manager Dictionary
                        try
                        {
                            // The key keeps the attribute's original case; a duplicate key makes
                            // Add throw and the catch discards it, so the first rule for an
                            // extension wins.
                            CoreStaticMembers.oVersioningManager.DicSpecialRulesExetinsions.Add(node.Attributes["ext"].Value, versioningInterval);
                        }
                        catch (Exception) { }
                    }//end foreach node in special rules
                }//end if special rules node count greater than zero 

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed loading special rules extensoins", ex);
            }
        }
        #endregion

        #region Parsing DataXML
        /// <summary>
        /// Skips regeneration on Windows NT versions below 6.1: 6.0 returns at once, while 6.1 or
        /// 10.0 go on. Non-NT platforms also go on.
        /// </summary>
        public void ReparseDataXML()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && (Environment.OSVersion.Version.Major < 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 1)))//windows7
            {
                return;
            }

            Policy.vGenerateDataXML(false);
        }
        #endregion

        #region Creating RuleItems
        /// <summary>
        /// Create a backup rule per each DataXml rule
        /// </summary>
        public void vGenerateRulesFromDataXMl()
        {
            try
            {
                // A load failure of the data XML goes to the outer catch, which logs it and leaves
                // m_rules unchanged.
                XmlDocument DataDoc = new XmlDocument();
                DataDoc.Load(oSettings._DalvoniaPaths.DataXMLPath);
                XmlNodeList itemList = DataDoc.GetElementsByTagName("Item");
                RuleItem item = null;

                // Replaces the static Profile data source on each call, using the policy and
                // smart-selection paths from the shared settings.
                Profile.s_DataSource = new XmlProfileDataSource(Dalvonia.CommonTypes.CoreStaticMembers.oSettings.PolicyXMLFilePath, Dalvonia.CommonTypes.CoreStaticMembers.oSettings.SmartSelectionsFilePath);

                // zDataobjs is replaced here, while m_rules is appended to, so calling this twice
                // leaves each rule in m_rules twice.
                this.zDataobjs = new List<DalvoniaDataManager.ZDataObj>();

                // Each Item is parsed in its own try, so a bad item is logged and skipped while
                // the others still produce rules.
                foreach (XmlNode node in itemList)
                {
                    try
                    { 
                        DalvoniaDataManager.ZDataObj obj = new DalvoniaDataManager.ZDataObj();
                        List<DalvoniaDataManager.ZDataObj.ZPath> paths = new List<DalvoniaDataManager.ZDataObj.ZPath>();

                        bool bIsExcludeRule = false;

                        // An item is an exclude rule only when exclude is exactly "1"; a missing
                        // attribute or any other value means include.
                        if (node.Attributes["exclude"] == null)
                            bIsExcludeRule = false;
                        else
                            bIsExcludeRule = node.Attributes["exclude"].Value == "1" ? true : false;

                        // A missing path attribute throws and the item is skipped by the per-item
                        // catch.
                        string path = node.Attributes["path"].Value;
                        /***********************convert Volume*******************/
                        if (LanreNor.VolumesPopulator.Instance().IsVolumePath(path))
						{
							// Volume-style paths are converted once, and the converted path is
							// used for both the rule and the ZPath.
							string pathTemp = LanreNor.VolumesPopulator.Instance().GetPath(path);
                            CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", path, pathTemp));

                            path = pathTemp;
						}

                        item = new SignleDirRuleItem(path, bIsExcludeRule);

						//0: Whitelist
						//1: Blacklist
						int maskType = 0;
						// masktype 1 or 2 treats the mask as excluded extensions; any other value
						// treats it as included extensions, and an empty mask then means all
						// extensions. With masktype="0" and mask="*.doc;*.xls" the rule gets two
						// included extensions. Without a masktype attribute neither list is
						// touched and include-all is not set.
						if (node.Attributes["masktype"] != null)
						{
							maskType = Convert.ToInt32(node.Attributes["masktype"].Value);
							if (maskType == 1 || maskType == 2)
							{
								// When masktype is present the mask attribute must be too, or the
								// item throws and is skipped.
								string extensions = node.Attributes["mask"].Value;
								foreach (string ext in extensions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
								{
									item.AddExcludedExtension(ext);
								} 
							}
							else
							{
								string extensions = node.Attributes["mask"].Value;
								if(extensions == string.Empty)
								{
									item.bIncludeAllExtensions = true;
								}
								else
								{
									foreach (string ext in extensions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
										item.AddIncludeExtension(ext);
								}
							}
						}

                        // A missing type attribute gives 0; the number is cast directly to
                        // PathType.
                        int type = 0;
                        if (node.Attributes["type"] != null)
                            type = Convert.ToInt32(node.Attributes["type"].Value);

                        // Only the presence of ocrb counts, so even ocrb="0" turns OCR on.
                        item.bIsBackupAndOCR = node.Attributes["ocrb"] != null;

                        DalvoniaDataManager.ZDataObj.ZPath zPath = new DalvoniaDataManager.ZDataObj.ZPath();
                        zPath.stPath = path;
                        zPath.type = (DalvoniaDataManager.ZDataObj.ZPath.PathType)type;
                        // Every ZPath built here includes subfolders.
                        zPath.bIncludeSub = true;

                        paths.Add(zPath);

                        //Create Manager Obj for Backup Manager
                        obj.DataPaths = paths;        //add the stpath to the list of paths for further sync

                        // The data object and the rule are added only after every attribute has
                        // parsed, so a failing item adds neither.
                        this.zDataobjs.Add(obj);

                        this.m_rules.Add(item);
                    }
                    catch (Exception exd)
                    {
                        CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception on one of the DataXML Tags ::: " + exd.Message,
                           GenieLog.LogActionStatus.Error,
                           GenieLog.LogActionType.ExceptionMessage);
                        continue;
                    }
                }//end foreach Item in DataXML
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception ::: " + ex.Message,
                  GenieLog.LogActionStatus.Error,
                  GenieLog.LogActionType.ExceptionMessage);
            }
        }
        #endregion

        #region OCR Filters
        /// <summary>
        /// Remains null until ReadOCRFilters finds OCR enabled.
        /// </summary>
        public List<string> _OcrList;
        /// <summary>
        /// Copies the OCR extensions into a new list when IntelligentAndOCR is true; otherwise the
        /// previous list, or null, is left in place.
        /// </summary>
        public void ReadOCRFilters()
        {
            if (oSettings._OnlineSettings.IntelligentAndOCR())
            {
                _OcrList = new List<string>(oSettings._OnlineSettings.OCRExtensions);
            }
        }
        #endregion

        #region Auto Exclude
        /// <summary>
        /// Clears the global rule list and rebuilds it from up to five sources in this order: the
        /// auto-exclude file when enabled and present, the second auto-exclude file when present,
        /// the filters file when present, the hybrid backup folder and the parent of the cache
        /// folder. No try surrounds the file loads or the required attributes, so a malformed file
        /// or an item without path or type throws to the caller with the list partly rebuilt.
        /// </summary>
        public void vReadAutoExcludeAndFiltersXMLz()
        {
            this._autoExcludeAndFiltersPaths.Clear();

            #region Read from auto exclude.xml
            if (oSettings._Configurations.EnableAutoExclude && ZlpIOHelper.FileExists(this.oSettings._DalvoniaPaths.AutoExcludeXMLPath))
            {
                XmlDocument GlobalAutoExcldeXml = new XmlDocument();
                GlobalAutoExcldeXml.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPath);

                foreach (XmlNode GlobalRuleNode in GlobalAutoExcldeXml.SelectNodes("Data/Item"))
                {
                    GlobalRuleObj glRuleObj = new GlobalRuleObj();
                    // The path attribute is required; items with an empty path are skipped.
                    string path = GlobalRuleNode.Attributes["path"].Value.ToString();
                    if (!string.IsNullOrEmpty(path))
                    {

                        /***********************convert Volume*******************/
                        if (LanreNor.VolumesPopulator.Instance().IsVolumePath(path))
                        {
                            string pathTemp = LanreNor.VolumesPopulator.Instance().GetPath(path);
                            CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", path, pathTemp));

                            path = pathTemp;
                        }
                        
                        glRuleObj.Path = path;
                        
                        // includeSub="1" gives true, any other number gives false, and non-numeric
                        // text throws.
                        if (GlobalRuleNode.Attributes["includeSub"] != null)
                            glRuleObj.IncludeSubDir = Convert.ToInt32(GlobalRuleNode.Attributes["includeSub"].Value.ToString()) == 1 ? true : false;
                        else
                            glRuleObj.IncludeSubDir = false;

                        // type="0" gives ExcludeRule, and any other number, such as type="2",
                        // gives ExludeRuleWithNoSearachDataXML.
                        glRuleObj.RuleType = Convert.ToInt32(GlobalRuleNode.Attributes["type"].Value.ToString()) == 0 ? ScanRule.ExcludeRule : ScanRule.ExludeRuleWithNoSearachDataXML;

                        try
                        {
                            // A non-empty mask forces the second rule type whatever the type
                            // attribute said; if UpdateMask throws, the catch keeps the rule and
                            // its earlier type.
                            if (GlobalRuleNode.Attributes["mask"] != null && !string.IsNullOrEmpty(GlobalRuleNode.Attributes["mask"].Value.ToString()))
                            {
                                glRuleObj.UpdateMask(GlobalRuleNode.Attributes["mask"].Value.ToString(), false);
                                glRuleObj.RuleType = ScanRule.ExludeRuleWithNoSearachDataXML;
                            }
                        }
                        catch
                        {
                        }

                        this._autoExcludeAndFiltersPaths.Add(glRuleObj);
                    }
                }
            }
            #endregion
            #region Read from auto exclude 2.xml
            if (ZlpIOHelper.FileExists(this.oSettings._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                XmlDocument GlobalAutoExcldeXml = new XmlDocument();
                GlobalAutoExcldeXml.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);

                foreach (XmlNode GlobalRuleNode in GlobalAutoExcldeXml.SelectNodes("Data/Item"))
                {
                    GlobalRuleObj glRuleObj = new GlobalRuleObj();
                    // Paths in the second file are used as written, without the volume-path
                    // conversion applied to the other sources.
                    string path = GlobalRuleNode.Attributes["path"].Value.ToString();
                    if (!string.IsNullOrEmpty(path))
                    {
                        glRuleObj.Path = path;

                        if (GlobalRuleNode.Attributes["includeSub"] != null)
                            glRuleObj.IncludeSubDir = Convert.ToInt32(GlobalRuleNode.Attributes["includeSub"].Value.ToString()) == 1 ? true : false;
                        else
                            glRuleObj.IncludeSubDir = false;

                        glRuleObj.RuleType = Convert.ToInt32(GlobalRuleNode.Attributes["type"].Value.ToString()) == 0 ? ScanRule.ExcludeRule : ScanRule.ExludeRuleWithNoSearachDataXML;

                        try
                        {
                            // A non-empty mask is applied without regular expressions and forces
                            // the second rule type; UpdateMask failures are swallowed and the rule
                            // is still added.
                            if (GlobalRuleNode.Attributes["mask"] != null && !string.IsNullOrEmpty(GlobalRuleNode.Attributes["mask"].Value.ToString()))
                            {
                                glRuleObj.UpdateMask(GlobalRuleNode.Attributes["mask"].Value.ToString(), false);
                                glRuleObj.RuleType = ScanRule.ExludeRuleWithNoSearachDataXML;
                            }
                        }
                        catch
                        {
                        }

                        this._autoExcludeAndFiltersPaths.Add(glRuleObj);
                    }
                }
            }
            #endregion
            #region Read from zoolzfilters.xml
            if (ZlpIOHelper.FileExists(this.oSettings._DalvoniaPaths.FiltersPath))
            {
                XmlDocument GlobalFiltersXml = new XmlDocument();
                GlobalFiltersXml.Load(this.oSettings._DalvoniaPaths.FiltersPath);

                // Each Filter element becomes one rule that always includes subfolders; every
                // filter property that is set moves the rule to the second rule type.
                foreach (XmlNode FilterNode in GlobalFiltersXml.SelectNodes("Filters/Filter"))
                {
                    GlobalRuleObj glRuleObj = new GlobalRuleObj();

                    string mask = string.Empty;
                    string maskType = string.Empty;
                    bool isRegEx = false;
                    string Size = string.Empty;
                    DateTime date = DateTime.MinValue;

                    // Path is read outside the try, so a Filter without it throws out of the
                    // method.
                    string path = FilterNode.Attributes["Path"].Value.ToString();


                    // The optional attributes are read in order; a non-numeric Date makes
                    // long.Parse throw and the catch leaves date at MinValue, so no time rule is
                    // set, while the attributes before it are already read.
                    try
                    {
                        if (FilterNode.Attributes["Mask"] != null)
                            mask = FilterNode.Attributes["Mask"].Value.ToString();
                        if (FilterNode.Attributes["MaskType"] != null)
                            maskType = FilterNode.Attributes["MaskType"].Value.ToString();
                        if (FilterNode.Attributes["isRegEx"] != null)
                            isRegEx = FilterNode.Attributes["isRegEx"].Value.ToString() != "0" ? true : false;
                        if (FilterNode.Attributes["Size"] != null && FilterNode.Attributes["Size"].Value != "0")
                            Size = FilterNode.Attributes["Size"].Value.ToString();
                        if (FilterNode.Attributes["Date"] != null && FilterNode.Attributes["Date"].Value != "0")
                            date = DateTime.FromFileTime(long.Parse(FilterNode.Attributes["Date"].Value.ToString()));
                    }
                    catch { }

                    if (!string.IsNullOrEmpty(path))
                    {
                        /***********************convert Volume*******************/
                        if (LanreNor.VolumesPopulator.Instance().IsVolumePath(path))
                        {
                            string pathTemp = LanreNor.VolumesPopulator.Instance().GetPath(path);
                            CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", path, pathTemp));

                            path = pathTemp;
                        }
                        glRuleObj.Path = path;
                        
                        glRuleObj.IncludeSubDir = true;

                        // A type value other than "0" selects the second rule type; a missing type
                        // attribute or "0" gives ExcludeRule.
                        if (FilterNode.Attributes["type"] != null && FilterNode.Attributes["type"].Value != "0")
                        {
                            glRuleObj.RuleType = ScanRule.ExludeRuleWithNoSearachDataXML;
                        }
                        else
                            glRuleObj.RuleType = ScanRule.ExcludeRule;
                        
                        if (!string.IsNullOrEmpty(mask))
                        {
                            glRuleObj.UpdateMask(mask, isRegEx);
                            glRuleObj.RuleType = ScanRule.ExludeRuleWithNoSearachDataXML;
                        }

                        if (!string.IsNullOrEmpty(maskType))
                        {
                            // MaskType "0" means an include mask and any other non-empty value an
                            // exclude mask.
                            glRuleObj.maskType = maskType == "0" ? MaskType.MaskInclude : MaskType.MaskExclude;
                        }
                        if (!string.IsNullOrEmpty(Size))
                        {
                            // Size is parsed outside any try, so a non-numeric Size throws out of
                            // the method; the value is stored unconverted.
                            glRuleObj.SizeRule = long.Parse(Size);
                            glRuleObj.RuleType = ScanRule.ExludeRuleWithNoSearachDataXML;
                        }
                        // date stays at MinValue unless a non-zero Date parsed, so only a real
                        // date adds a time rule.
                        if (date > DateTime.MinValue)
                        {
                            glRuleObj.TimeRule = date;
                            glRuleObj.RuleType = ScanRule.ExludeRuleWithNoSearachDataXML;
                        }

                        this._autoExcludeAndFiltersPaths.Add(glRuleObj);
                    }

                }
            }
            #endregion
            #region Hybrid Folder E:
            // The hybrid backup folder and its subfolders are excluded when hybrid backup is
            // enabled and a folder is set.
            if (oSettings._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
            {
                GlobalRuleObj glRuleObj = new GlobalRuleObj();
                glRuleObj.Path = oSettings._Configurations.HybridBackupFolder;
                glRuleObj.IncludeSubDir = true;
                glRuleObj.RuleType = ScanRule.ExludeRuleWithNoSearachDataXML;
                
                this._autoExcludeAndFiltersPaths.Add(glRuleObj);
            }
            #endregion
            #region Exclude Cache folder
            if (!string.IsNullOrEmpty(oSettings._Configurations.CacheFolder))
            {
                GlobalRuleObj glRuleObj = new GlobalRuleObj();
                string path = oSettings._Configurations.CacheFolder;
                // Drops the last backslash segment so the parent of the cache folder is excluded:
                // "D:\Data\Cache" becomes "D:\Data". A path with no backslash gives -1 and Remove
                // throws.
                path = path.Remove(path.LastIndexOf('\\'));
                glRuleObj.Path = path;
                glRuleObj.IncludeSubDir = true;
                glRuleObj.RuleType = ScanRule.ExludeRuleWithNoSearachDataXML;

                this._autoExcludeAndFiltersPaths.Add(glRuleObj);
            }
            #endregion
        }

        /// <summary>
        /// Converts a size in the named unit to bytes by powers of 1024: 5 with "MB" gives 5 × 1024
        /// × 1024 = 5,242,880. The unit match is case-sensitive, so "kb" or any unknown unit
        /// returns the size unchanged.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte":
                    {
                        return size;
                    }
                case "KB":
                    {
                        return (size * 1024);
                    }
                case "MB":
                    {
                        return (size * 1024 * 1024);
                    }
                case "GB":
                    {
                        return (size * 1024 * 1024 * 1024);
                    }
                default:
                    {
                        return size;
                    }
            }
        }
        #endregion

        #region Creating Rules
        /// <summary>
        /// Adds one rule for each child whose text names an existing directory or file, using the
        /// given exclude flag and copying every globally excluded extension into it; children
        /// naming nothing that exists are skipped without logging.
        /// </summary>
        private void vAddCustomFolderRules(XmlNode xNodeCustomFolder, bool bExcludeRule)
        {
            RuleItem item = null;

#pragma warning disable 219, 168
            foreach (XmlNode node in xNodeCustomFolder.ChildNodes)
            {
                if (ZlpIOHelper.DirectoryExists(node.InnerText) || ZlpIOHelper.FileExists(node.InnerText))
                {
                    item = new SignleDirRuleItem(node.InnerText, bExcludeRule);
                    foreach (string excludedExtension in this.m_globallyExcludedExt)
                    {
                        item.AddExcludedExtension(excludedExtension);
                    }
                    this.m_rules.Add(item);
                }
            }
#pragma warning restore 219, 168
        }
        #endregion

        #region Searching Helpers
        /// <summary>
        /// Returns the live dictionary rather than a copy, so changes by the caller show up here
        /// and later merges show up for the caller.
        /// </summary>
        public Dictionary<string, SearchDir> GetSearchDirs()
        {
            return m_searchDirectories;
        }

        private bool IncludeDir(string path)
        {
            return true;
        }
        private bool IncludeExt(string starDotExt)
        {
            return true;
        }
        private bool ExcludeDir(string path)
        {
            return true;
        }
        private bool ExludeExt(string starDotExt)
        {
            return true;
        }
        private bool IsIncluded(string path)
        {
            return true;
        }
        private bool IsExluded(string path)
        {
            return true;
        }
        #endregion

        #region Merging
        /// <summary>
        /// Folds m_rules into m_searchDirectories, one SearchDir per location, and returns the
        /// number of directories or -99 after a logged exception. All directories touched by one
        /// call share the single ScanOptions built here from settings and the global exclude rules.
        /// Run it after vGenerateRulesFromDataXMl and vReadAutoExcludeAndFiltersXMLz so their
        /// results are included.
        /// </summary>
        public int MergeRules()
        {
            try
            {
                List<string> lstExcludedExtensions;
                List<string> lstIncludedExtensions;

                ScanOptions searchOptions = new ScanOptions();
                searchOptions.CreateExcludedPathsList();
                searchOptions.AddGlobalRules(this._autoExcludeAndFiltersPaths);
                searchOptions.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
                // The invariant scan flag follows IsIntelli, the same setting that turns off
                // thumbnail checks.
                searchOptions.m_Invariant = Settings.GetInstance().IsIntelli();
                searchOptions._PlanMaximumFileSize = Settings.GetInstance()._OnlineSettings.MaximumFileSize;
                searchOptions.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;

                List<string> CompleteIncludeDirs = new List<string>();

                foreach (RuleItem rule in this.m_rules)
                {
                    // QueryLocations fills this list with the rule's locations; reassigning the
                    // variable at the start of the loop body does not change the loop, because
                    // foreach keeps enumerating the list it began with.
                    lstExcludedExtensions = new List<string>(5);
                    rule.QueryLocations(ref lstExcludedExtensions);

                    StringBuilder sb = new StringBuilder();
                    foreach (string mountPoint in lstExcludedExtensions)
                    {
                        // sb is cleared at the end of each pass, so it holds only this location;
                        // removing "\\?\" turns "\\?\C:\Data" into "C:\Data", so the prefixed and
                        // plain forms share one key.
                        sb.Append(mountPoint);
                        sb.Replace(@"\\?\", "");


                        lstExcludedExtensions = new List<string>(10);
                        lstIncludedExtensions = new List<string>(10);
                        // The rule's extension lists are fetched again for every location, so each
                        // location of a rule gets the same lists.
                        rule.QueryExcludedExtensions(ref lstExcludedExtensions);
                        rule.QueryIncludedExtensions(ref lstIncludedExtensions);


                        // Include-all locations are only recorded here; their include lists are
                        // removed after every rule has been merged.
                        if (rule.bIncludeAllExtensions)
                        {
                            CompleteIncludeDirs.Add(sb.ToString());
                        }

                        SearchDir location = null;

                        // For an existing location, excluded extensions are always added, but
                        // included ones change only if the location already has some: this rule's
                        // includes are added, or, when it has none, the location's includes are
                        // removed so it takes all extensions.
                        if (m_searchDirectories.TryGetValue(sb.ToString(), out location))
                        {
                            location.AddExcludedExtensions(ref lstExcludedExtensions);
                            if (location.HasIncludedExtensions())
                            {
                                if (lstIncludedExtensions.Count > 0)
                                {
                                    location.AddIncludedExtensions(ref lstIncludedExtensions);
                                }
                                else
                                {
                                    location.RemoveIncludedExtensions();
                                }
                            }

                            // The OCR flag is overwritten, so the last rule merged into a location
                            // decides it.
                            location.isBackupAndOCR = rule.bIsBackupAndOCR;
                        }
                        else
                        {
                            location = new SearchDir(sb.ToString(),this.m_pBackupList);

                            location.AddExcludedExtensions(ref lstExcludedExtensions);
                            location.AddIncludedExtensions(ref lstIncludedExtensions);
                            location.isBackupAndOCR = rule.bIsBackupAndOCR;
                            location.oScanOption = searchOptions;

                            this.m_searchDirectories.Add(sb.ToString(), location);
                        }

                        // Existing and new locations alike end up pointing at this call's options
                        // object.
                        location.oScanOption = searchOptions;

                        sb.Clear();
                    } //end foreach "mountpoint" in "lstExcludedExtensions"
                } //end foreach "rule" in "m_rules"

                //Include Hundle
                foreach (string dir in CompleteIncludeDirs)
                {
                    // Because this runs after all rules, include-all wins whatever the order: a
                    // rule including ".doc" at C:\Data followed or preceded by an include-all rule
                    // for C:\Data leaves C:\Data with no include list.
                    m_searchDirectories[dir].RemoveIncludedExtensions();
                }

                // The count includes directories added by earlier calls, since the dictionary is
                // not cleared.
                return this.m_searchDirectories.Count;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- MergeRules Exception ::: " + ex.Message,
                   GenieLog.LogActionStatus.Error,
                   GenieLog.LogActionType.ExceptionMessage);

                // -99 signals failure; directories merged before the exception stay in the
                // dictionary.
                return -99;
            }
        }
        #endregion

    }
}
