/*
 * Holds one category of file extensions together with its handling flags (thumbnails, streaming,
 * compression) and finds which category an extension belongs to. Both lookups take a dictionary of
 * categories keyed by type and read the global Settings singleton. The GenerateThumbs category is
 * kept apart: the category search skips it, and only the thumbnail check reads it.
 */
using System.Collections.Generic;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
    class FilesExtensions
    {
        public FilesExtensionsTypes enumExtensiontype;
        public List<string> lstExtensions;
        public bool bGenerateThumbnail;
        public bool bIsStreamable;
        public bool bForceCompress;
        public bool bSkipCompression;

        /// <summary>
        /// Starts with type NotSet, an empty extension list and every flag false.
        /// </summary>
        public FilesExtensions()
        {
            this.enumExtensiontype = FilesExtensionsTypes.NotSet;
            this.lstExtensions = new List<string>();
        }
        /// <summary>
        /// Input that is empty after trimming spaces and leading dots, such as " . ", is dropped;
        /// any other input is stored exactly as given, dots and letter case included.
        /// </summary>
        public void vAddExtension(string sExtension)
        {
            if (string.IsNullOrEmpty(sExtension.Trim().TrimStart(new char[] { '.' })))
                return;
            this.lstExtensions.Add(sExtension);
        }

        public bool bIsExtensionIncluded(string sExtension)
        {
            return lstExtensions.Contains(sExtension);
        }

        /// <summary>
        /// Strips leading dots and lowercases before matching, so ".JPG" is looked up as "jpg"; the
        /// first non-thumbnail category whose list holds it wins, in dictionary enumeration order.
        /// </summary>
        public static FilesExtensions oSearchForExtensionOnFilesLists(string sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions> DicListToSearch)
        {
            if (string.IsNullOrEmpty(sExtension.Trim().TrimStart(new char[] { '.' })))
            {
                // With compression disabled, a file with no extension still gets a Custom category
                // marked streamable, with compression and thumbnails off; otherwise the caller
                // gets null.
                if (Settings.GetInstance().DisableCompression())				
					return new FilesExtensions() { bIsStreamable = true, bForceCompress = false, bGenerateThumbnail = false, lstExtensions = new List<string>(), enumExtensiontype = FilesExtensionsTypes.Custom };                
                else
					return null;
            }

            foreach (FilesExtensions f in DicListToSearch.Values)
            {
                // The GenerateThumbs list only decides whether thumbnails are made, so it never
                // counts as a file's category here.
                if(f.enumExtensiontype == FilesExtensionsTypes.GenerateThumbs) continue;
                if (f.lstExtensions.Contains(sExtension.TrimStart(new char[] { '.' }).ToLower()))
                    return f;
            }


            if (Settings.GetInstance().DisableCompression())                
				return new FilesExtensions() { bIsStreamable = true, bForceCompress = false, bGenerateThumbnail = false, lstExtensions = new List<string>(), enumExtensiontype = FilesExtensionsTypes.Custom };            
			else
				return null;

        }

        /// <summary>
        /// Returns true only outside Intelli mode and when the dot-stripped, lowercased extension
        /// is in the GenerateThumbs list. A missing GenerateThumbs key makes the indexer throw, and
        /// that exception is logged and yields false.
        /// </summary>
        public static bool isGenerateThumbExtension(string extension, Dictionary<FilesExtensionsTypes, FilesExtensions> DicListToSearch)
        {
            try
            {
                if (Settings.GetInstance().IsIntelli())
                    return false;//disabling thumbnail generation

                string temp = extension.TrimStart(new char[] { '.' }).ToLower();
                if (string.IsNullOrEmpty(temp))
                    return false;

                FilesExtensions tempObj = DicListToSearch[FilesExtensionsTypes.GenerateThumbs];
                if ((tempObj != null) && (tempObj.lstExtensions.Count != 0) && tempObj.lstExtensions.Contains(temp))                
                    return true;                
            }
            catch (System.Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed checking thumb rule for extension", ex);

            }                
            return false;
        }
    }
}
