/*
 * Turns a chosen data category into a list of ZDataObj entries. Each entry pairs file or folder
 * paths with an include or exclude extension mask. GetDataObject dispatches on a single category
 * value. Desktop, documents, email and bookmarks are built from OS special folders, email rules
 * and known browser files. Photos, videos, music, office, financial, misc, books and iPhone are
 * read from the editable smart-selection XML through GetSmartDataObjFromXML, where the policy
 * document held in _SPolicy can replace the XML's extension list. Callers must cope with a null
 * result, an empty list, or an entry whose path list is empty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using ZetaLongPaths;
using System.Xml;
using System.Runtime.InteropServices;

namespace Dalvonia {
    /// <summary>
    /// Gathers up the user data into subjectively selected types.
    /// </summary>
    public class DalvoniaDataManager {
        #region Data Members
        /// <summary>
        /// Used by SHGetFolderPath when trying to get the user paths
        /// </summary>
        const int CSIDL_COMMON_PICTURES = 0x36;
        /// <summary>
        /// Used by SHGetFolderPath when trying to get the user paths
        /// </summary>
        const int CSIDL_COMMON_DOCUMENTS = 0x2E;
        /// <summary>
        /// Used by SHGetFolderPath when trying to get the user paths
        /// </summary>
        const int CSIDL_COMMON_MUSIC = 0x35;
        /// <summary>
        /// Used by SHGetFolderPath when trying to get the user paths
        /// </summary>
        const int CSIDL_COMMON_VIDEO = 0x37;

        /// <summary>
        /// Used by SHGetFolderPath when trying to get the user paths
        /// </summary>
        const int CSIDL_VIDS = 0x000e;
        #endregion Data Members
        
        #region Data Generator Functions
        
        /// <summary>
        /// Policy XML used only by GetSmartDataObjFromXML, to look up an extension list under
        /// /Policy/Extensions. It stays null until it is set through the constructor or SetPolicy.
        /// While it is null, IsWebPolicy returns false and the smart-selection XML's own extensions
        /// are used.
        /// </summary>
        XmlDocument _SPolicy = null;

        public DalvoniaDataManager() { }

        public DalvoniaDataManager(XmlDocument Policy) {
            this._SPolicy = Policy;
        }

        /// <summary>
        /// Replaces the policy for later calls only; lists already returned keep the mask they were
        /// built with.
        /// </summary>
        public void SetPolicy(XmlDocument sPolicy) {
            _SPolicy = sPolicy;
        }

        /// <summary>
        /// Matches exact enum values, so a combined flag value such as Data_Desktop |
        /// Data_Documents, Data_None or Data_OCR hits no case and returns the empty list created
        /// below. sForceMask is passed on only to the smart-selection categories. It is ignored for
        /// desktop, documents, email, bookmarks and iPhone.
        /// </summary>
        public List<DalvoniaDataManager.ZDataObj> GetDataObject(DalvoniaData DataType, string sForceMask = null) {
            List<DalvoniaDataManager.ZDataObj> ret = new List<DalvoniaDataManager.ZDataObj>();
            switch (DataType) {
                case DalvoniaData.Data_Desktop:
                    ret = GetDesktopData();
                    break;
                case DalvoniaData.Data_Documents:
                    ret = GetDocumentsData();
                    break;
                case DalvoniaData.Data_Email:
                    ret = GetEmailData();
                    break;
                case DalvoniaData.Data_Photos:
                    ret = GetPhotosData(sForceMask);
                    break;
                case DalvoniaData.Data_Videos:
                    ret = GetVideosData(sForceMask);
                    break;
                case DalvoniaData.Data_Music:
                    ret = GetMusicData(sForceMask);
                    break;
                case DalvoniaData.Data_Office:
                    ret = GetOfficeData(sForceMask);
                    break;
                case DalvoniaData.Data_Bookmarks:
                    ret = GetBookmarksData();
                    break;
                case DalvoniaData.Data_Financial:
                    ret = GetFinancialData(sForceMask);
                    break;
                case DalvoniaData.Data_iPhone:
                    ret = GetiPhoneData();
                    break;
                case DalvoniaData.Data_Misc:
                    ret = GetMiscData(sForceMask);
                    break;
                case DalvoniaData.Data_Books:
                    ret = GetBooksData(sForceMask);
                    break;
                case DalvoniaData.Data_FilesFolders:
                    ret = GetFilesFoldersData(sForceMask);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Path: c:\users\user\Desktop
        /// </summary>
        private List<DalvoniaDataManager.ZDataObj> GetDesktopData() {
            // Returns one entry holding the current user's desktop folder with subfolders
            // included, and the default empty include mask from the ZDataObj constructor.
            DalvoniaDataManager.ZDataObj GenericDataO = new DalvoniaDataManager.ZDataObj();
            DalvoniaDataManager.ZDataObj.ZPath PathDO = new DalvoniaDataManager.ZDataObj.ZPath();

            PathDO.stPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            PathDO.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFolder;
            PathDO.bIncludeSub = true;

            GenericDataO.DataPaths.Add(PathDO);

            List<DalvoniaDataManager.ZDataObj> paths = new List<DalvoniaDataManager.ZDataObj>();
            paths.Add(GenericDataO);
            return paths;
        }

        /// <summary>
        /// Path: XP (C:\Documents and Settings\your_user_name\My Documents)
        ///       Win7 (C:\Users\your_user_name\My Documents)
        /// </summary>
        private List<DalvoniaDataManager.ZDataObj> GetDocumentsData() {
            // Version 6.1 and above is Windows 7 or later, so 6.0 and 5.x take the else branch. In
            // this branch every path comes from the documents library, all grouped in a single
            // entry. If GetFilteredPath yields no paths, the method still returns one entry, but
            // with no paths.
            if (Environment.OSVersion.Version.Major > 6 || (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1)) {//WIN7 or higher
                DalvoniaDataManager.ZDataObj GenericDataO = new DalvoniaDataManager.ZDataObj();

                List<string> UserLibraries = DataXMLGenerator.GetFilteredPath("LIBRARYID_DOCUMENTS");
                foreach (string UserLibrary in UserLibraries) {
                    DalvoniaDataManager.ZDataObj.ZPath PathDO = new DalvoniaDataManager.ZDataObj.ZPath();

                    PathDO.stPath = UserLibrary;
                    PathDO.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFolder;
                    PathDO.bIncludeSub = true;
                    // Marks the path as coming from a library and records which library, so
                    // consumers can tell it apart from a plain folder.
                    PathDO.IsLibrary = true;
                    PathDO.LibraryID = "LIBRARYID_DOCUMENTS";

                    GenericDataO.DataPaths.Add(PathDO);
                }

                List<DalvoniaDataManager.ZDataObj> paths = new List<DalvoniaDataManager.ZDataObj>();
                paths.Add(GenericDataO);
                return paths;
            } else {
                // Older systems use two recursive folders in one entry: the user's personal folder
                // and the all-users documents folder. The second path can be an empty string,
                // because GetAllUsersFolder returns String.Empty when the native call throws.
                DalvoniaDataManager.ZDataObj GenericDataO = new DalvoniaDataManager.ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath PathDO = new DalvoniaDataManager.ZDataObj.ZPath();
                PathDO.stPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                PathDO.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFolder;
                PathDO.bIncludeSub = true;

                DalvoniaDataManager.ZDataObj.ZPath PathDO2 = new DalvoniaDataManager.ZDataObj.ZPath();
                PathDO2.stPath = GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS);
                PathDO2.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFolder;
                PathDO2.bIncludeSub = true;

                GenericDataO.DataPaths.Add(PathDO);
                GenericDataO.DataPaths.Add(PathDO2);

                List<DalvoniaDataManager.ZDataObj> paths = new List<DalvoniaDataManager.ZDataObj>();
                paths.Add(GenericDataO);
                return paths;
            }
        }

        /// <summary>
        /// Path: Win7 (C:\Users\your_user_name\AppData\Local\Microsoft\Outlook)
        /// </summary>
        private List<DalvoniaDataManager.ZDataObj> GetEmailData() {
            // Each email rule becomes its own entry, unlike the documents case, so every rule
            // keeps its own mask.
            GEmailHandler GEHandler = new GEmailHandler();
            List<EmailPathInfo> EPIList = GEHandler.GetEmailRules();

            List<DalvoniaDataManager.ZDataObj> paths = new List<DalvoniaDataManager.ZDataObj>();

            foreach (EmailPathInfo EPI in EPIList) {
                // Rules without a path are dropped rather than producing an entry with an empty
                // path.
                if (string.IsNullOrEmpty(EPI.FullPath)) {
                    continue;
                }

                DalvoniaDataManager.ZDataObj GenericData = new DalvoniaDataManager.ZDataObj();
                DalvoniaDataManager.ZDataObj.ZPath ZP = new DalvoniaDataManager.ZDataObj.ZPath();

                ZP.stPath = EPI.FullPath;
                // Only a file rule maps to TypeFile; any other path type is treated as a folder.
                // Only folders include subfolders.
                ZP.type = EPI.pathType == EmailPathInfo.PathType.TypeFile ? DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile : DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFolder;
                ZP.bIncludeSub = EPI.pathType == EmailPathInfo.PathType.TypeFolder ? true : false;

                GenericData.DataPaths.Add(ZP);

                // A rule with no mask keeps the default empty include mask that the ZDataObj
                // constructor creates.
                if (!String.IsNullOrEmpty(EPI.Mask)) {
                    DalvoniaDataManager.ZDataObj.ZMask ZM = new DalvoniaDataManager.ZDataObj.ZMask();
                    ZM.stMask = EPI.Mask;
                    ZM.type = EPI.maskType == EmailPathInfo.MaskType.MaskInclude ? DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude : DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskExclude;

                    GenericData.Mask = ZM;
                }

                paths.Add(GenericData);
            }
            return paths;
        }

        /// <summary>
        /// Path: XP (C:\Documents and Settings\your_user_name\Application Data\Mozilla\Firefox\Profiles\{your_random_chars}.default\places.sqlite)
        ///       Win7 (C:\Users\your_user_name\AppData\Roaming\Mozilla\Firefox\Profiles\{your_random_chars}.default\places.sqlite)
        ///       
        ///       Win7 (C:\Users\your_user_name\AppData\Local\Google\Chrome\User Data\Default\Bookmarks)
        ///       
        ///       Win7 (C:\Users\your_user_name\AppData\Roaming\Opera\Opera\bookmarks.adr)
        ///       
        ///       Win7 (C:\Users\your_user_name\AppData\Roaming\Apple Computer\Safari\Bookmarks.plist)
        /// </summary>
        private List<DalvoniaDataManager.ZDataObj> GetBookmarksData() {
            // Each browser's bookmark store found on disk becomes its own single-path entry. Most
            // are checked for existence first, but the per-folder files under Opera Software are
            // added without any such check.
            List<DalvoniaDataManager.ZDataObj> ret = new List<DalvoniaDataManager.ZDataObj>();
            string strUserRootPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string strLocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            //Chrome
            string chromePath = strLocalAppData + @"\Google\Chrome\User Data\Default\Bookmarks";
            // Only the Chrome bookmarks entry sets bIsSkipWatch; every other bookmark path leaves
            // it false.
            if (ZlpIOHelper.FileExists(chromePath)) {
                DalvoniaDataManager.ZDataObj dataObj = new DalvoniaDataManager.ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath zPath = new DalvoniaDataManager.ZDataObj.ZPath();
                zPath.stPath = chromePath;
                zPath.bIncludeSub = false;
                zPath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile;
                zPath.bIsSkipWatch = true;

                dataObj.DataPaths.Add(zPath);

                ret.Add(dataObj);
            }
            //Firefox
            string foxProfilesIni = strUserRootPath + @"\Mozilla\Firefox\profiles.ini";
            if (ZlpIOHelper.FileExists(foxProfilesIni)) {
                IniFile profilesIni = new IniFile(foxProfilesIni);
                string profileSection = "Profile0";
                // Scans Profile0, Profile1, and so on until a section has no Path value, stopping
                // at the first one whose Default is 1. If none is marked, or Profile0 itself has
                // no Path, the section stays Profile0.
                for (int i = 0; !string.IsNullOrEmpty(profilesIni.IniReadValue("Profile" + i, "Path")); i++) {
                    if (profilesIni.IniReadValue("Profile" + i, "Default") == "1") { profileSection = "Profile" + i; break; }
                }
                string profilePath = profilesIni.IniReadValue(profileSection, "Path");
                // IsRelative equal to "0" means Path is absolute; any other value, including a
                // missing key, joins it to the roaming Mozilla\Firefox folder. For example,
                // Path=Profiles/ab12.default with IsRelative=1 gives
                // <roaming>\Mozilla\Firefox\Profiles/ab12.default\places.sqlite.
                string firefoxPath = (profilesIni.IniReadValue(profileSection, "IsRelative") == "0" ? profilePath : strUserRootPath + @"\Mozilla\Firefox\" + profilePath) + "\\places.sqlite";
                if (ZlpIOHelper.FileExists(firefoxPath)) {
                    DalvoniaDataManager.ZDataObj dataObj = new DalvoniaDataManager.ZDataObj();

                    DalvoniaDataManager.ZDataObj.ZPath zPath = new DalvoniaDataManager.ZDataObj.ZPath();
                    // Turns the forward slashes that profiles.ini can contain into the platform
                    // separator, so the example above becomes all backslashes on Windows.
                    firefoxPath = firefoxPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar); //normalize
                    zPath.stPath = firefoxPath;
                    zPath.bIncludeSub = false;
                    zPath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile;

                    dataObj.DataPaths.Add(zPath);

                    ret.Add(dataObj);
                }
            }
            //Safari
            string safariPath = strUserRootPath + @"\Apple Computer\Safari\Bookmarks.plist";
            if (ZlpIOHelper.FileExists(safariPath)) {
                DalvoniaDataManager.ZDataObj dataObj = new DalvoniaDataManager.ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath zPath = new DalvoniaDataManager.ZDataObj.ZPath();
                zPath.stPath = safariPath;
                zPath.bIncludeSub = false;
                zPath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile;

                dataObj.DataPaths.Add(zPath);

                ret.Add(dataObj);
            }
            //Opera
            string operaPath = strUserRootPath + @"\Opera\Opera\bookmarks.adr";
            if (ZlpIOHelper.FileExists(operaPath)) {
                DalvoniaDataManager.ZDataObj dataObj = new DalvoniaDataManager.ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath zPath = new DalvoniaDataManager.ZDataObj.ZPath();
                zPath.stPath = operaPath;
                zPath.bIncludeSub = false;
                zPath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile;

                dataObj.DataPaths.Add(zPath);

                ret.Add(dataObj);
            }

            //Opera
            string ApplDataFolder = ZlpPathHelper.Combine(strUserRootPath, "Opera Software");
            // For every subfolder of Opera Software, adds three file entries: favorites.db,
            // stash.db and Bookmarks. This happens whether or not those files exist.
            if (ZlpIOHelper.DirectoryExists(ApplDataFolder)) {
                ZlpDirectoryInfo OperaFolder = new ZlpDirectoryInfo(ApplDataFolder);
                ZlpDirectoryInfo[] OperaFolders = OperaFolder.GetDirectories();
                foreach (ZlpDirectoryInfo aOperaFolder in OperaFolders) {
                    string IndividualOperaFolder = ZlpPathHelper.Combine(aOperaFolder.FullName, "favorites.db");
                    DalvoniaDataManager.ZDataObj dataObj = new DalvoniaDataManager.ZDataObj();

                    DalvoniaDataManager.ZDataObj.ZPath zPath = new DalvoniaDataManager.ZDataObj.ZPath();
                    zPath.stPath = IndividualOperaFolder;
                    zPath.bIncludeSub = false;
                    zPath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile;

                    dataObj.DataPaths.Add(zPath);

                    ret.Add(dataObj);

                    string IndividualOperaFolder2 = ZlpPathHelper.Combine(aOperaFolder.FullName, "stash.db");
                    DalvoniaDataManager.ZDataObj dataObj2 = new DalvoniaDataManager.ZDataObj();

                    DalvoniaDataManager.ZDataObj.ZPath zPath2 = new DalvoniaDataManager.ZDataObj.ZPath();
                    zPath2.stPath = IndividualOperaFolder2;
                    zPath2.bIncludeSub = false;
                    zPath2.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile;

                    dataObj2.DataPaths.Add(zPath2);

                    ret.Add(dataObj2);

                    string IndividualOperaFolder3 = ZlpPathHelper.Combine(aOperaFolder.FullName, "Bookmarks");
                    DalvoniaDataManager.ZDataObj dataObj3 = new DalvoniaDataManager.ZDataObj();

                    DalvoniaDataManager.ZDataObj.ZPath zPath3 = new DalvoniaDataManager.ZDataObj.ZPath();
                    zPath3.stPath = IndividualOperaFolder3;
                    zPath3.bIncludeSub = false;
                    zPath3.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile;

                    dataObj3.DataPaths.Add(zPath3);

                    ret.Add(dataObj3);
                }
            }

            //IE
            string FavoritesFolder = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            // The Favorites folder is added as a recursive folder, so every shortcut file under it
            // is included.
            if (ZlpIOHelper.DirectoryExists(FavoritesFolder)) {
                DalvoniaDataManager.ZDataObj dataObj = new DalvoniaDataManager.ZDataObj();

                DalvoniaDataManager.ZDataObj.ZPath zPath = new DalvoniaDataManager.ZDataObj.ZPath();
                zPath.stPath = FavoritesFolder;
                zPath.bIncludeSub = true;
                zPath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFolder;

                dataObj.DataPaths.Add(zPath);

                ret.Add(dataObj);
            }

            return ret;
        }

        private List<DalvoniaDataManager.ZDataObj> GetiPhoneData() {
            // Both flags are false, so the iPhone profile always takes its extensions from the
            // XML's ext element, never from the policy or a forced mask.
            return GetSmartDataObjFromXML("iPhone", false, false);
        }

        private List<DalvoniaDataManager.ZDataObj> GetPhotosData(string sForceMask = null) {
            // The forced-mask flag is true only for a non-empty sForceMask. Even then, a web
            // policy takes precedence over it in GetSmartDataObjFromXML.
            return GetSmartDataObjFromXML("Photos", IsWebPolicy(), !String.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<DalvoniaDataManager.ZDataObj> GetVideosData(string sForceMask = null) {
            return GetSmartDataObjFromXML("Videos", IsWebPolicy(), !String.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<DalvoniaDataManager.ZDataObj> GetMusicData(string sForceMask = null) {
            return GetSmartDataObjFromXML("Music", IsWebPolicy(), !String.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<DalvoniaDataManager.ZDataObj> GetOfficeData(string sForceMask = null) {
            return GetSmartDataObjFromXML("Office Files", IsWebPolicy(), !String.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<DalvoniaDataManager.ZDataObj> GetFinancialData(string sForceMask = null) {
            return GetSmartDataObjFromXML("Financial Files", IsWebPolicy(), !String.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<DalvoniaDataManager.ZDataObj> GetMiscData(string sForceMask = null) {
            return GetSmartDataObjFromXML("Miscellaneous Files", IsWebPolicy(), !String.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<DalvoniaDataManager.ZDataObj> GetBooksData(string sForceMask = null) {
            return GetSmartDataObjFromXML("eBooks and PDF", IsWebPolicy(), !String.IsNullOrEmpty(sForceMask), sForceMask);
        }

        private List<DalvoniaDataManager.ZDataObj> GetFilesFoldersData(string sForceMask = null) {
            return null;
        }

        /// <summary>
        /// True only when the machine info reports IsHasPolicy=1 and a policy document has been
        /// set. IshasPolicy runs first, so its exceptions surface even when no policy was ever set.
        /// </summary>
        private bool IsWebPolicy() {
            if (IshasPolicy()) {
                if (this._SPolicy != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the secured machine-info file if it exists; otherwise it reads the temp
        /// credentials file, which also carries the MachineInfo data. Both reads hold
        /// Settings._machineInfoLock so they do not overlap with other users of that lock.
        /// </summary>
        private bool IshasPolicy() {
            XmlDocument xmldoc = new XmlDocument();
            Settings setting = Settings.GetInstance();
            if (ZlpIOHelper.FileExists(setting._DalvoniaPaths.MachineInfoPath)) {
                string strMachineInfo = string.Empty;
                lock (Settings._machineInfoLock) {
                    Settings.LoadSecureFile(setting._DalvoniaPaths.MachineInfoPath, setting._MK, ref strMachineInfo);
                }
                // An empty decrypted result is treated as a load failure and throws, rather than
                // parsing an empty document.
                if (String.IsNullOrEmpty(strMachineInfo)) {
                    throw new Exception("Failed to load temp credential file");
                }
                xmldoc.LoadXml(strMachineInfo);
            } else {
                //In Case of Policy, temp Credential.xsec holds the MachineInfo file too.
                string strMachineInfo = string.Empty;
                lock (Settings._machineInfoLock) {
                    Settings.LoadSecureFile(setting._DalvoniaPaths.TempCredentialsPath, setting._MK, ref strMachineInfo);
                }
                if (String.IsNullOrEmpty(strMachineInfo)) {
                    throw new Exception("Failed to load temp credential file");
                }
                xmldoc.LoadXml(strMachineInfo);
            }
            // Requires a MachineInfo/IsHasPolicy node; only the exact text "1" counts as having a
            // policy.
            return xmldoc.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText == "1";
        }

        /// <summary>
        /// Builds one entry from the &lt;data&gt; element whose name attribute equals sProfileName.
        /// That entry holds all folder paths found and a single include mask. It returns null when
        /// the XML file is missing or anything inside the try throws, such as a missing data, item
        /// or folders element. It returns an empty list when no paths resolve.
        /// </summary>
        private List<DalvoniaDataManager.ZDataObj> GetSmartDataObjFromXML(string sProfileName, bool bOnlinePolicy, bool bForcedMask, string sMask = null) {
            string xPath = string.Empty;
            // sProfileName is placed inside single quotes, so a name containing an apostrophe
            // would break the XPath.
            xPath = "/smartdata/data[@name='" + sProfileName + "']";

            Settings setting = Settings.GetInstance();
            string strXMLPath = setting._DalvoniaPaths.Editable_SmartSelectionXMLPath;
            
            if (!ZlpIOHelper.FileExists(strXMLPath)) {
                return null;
            }

            XmlDocument _zSSgets = new XmlDocument();
            // Loading sits outside the try below, so a malformed XML file throws to the caller
            // instead of returning null.
            _zSSgets.Load(strXMLPath);
            
            List<DalvoniaDataManager.ZDataObj> smartDatLst = new List<DalvoniaDataManager.ZDataObj>();
            try {
                XmlElement zeFlds = (XmlElement)_zSSgets.SelectSingleNode(xPath);
                XmlElement zeFoldersList = (XmlElement)(zeFlds.GetElementsByTagName("item"))[0];

                string sDatatype = string.Empty;
                // Mask source, in priority order: the policy's Extensions item named by this
                // profile's guihtml attribute; the forced mask; then the first ext element under
                // the first item. A missing policy item throws and ends in the catch, returning
                // null.
                if (bOnlinePolicy) {
                    string slist = "/Policy/Extensions/Item[@Name='";
                    slist += zeFlds.GetAttribute("guihtml");
                    slist += "']";
                    sDatatype = _SPolicy.SelectSingleNode(slist).InnerText;
                } else {
                    if (bForcedMask && !string.IsNullOrEmpty(sMask)) {
                        sDatatype = sMask;
                    } else {
                        XmlElement zeExt = (XmlElement)zeFoldersList.GetElementsByTagName("ext")[0];
                        sDatatype = zeExt.InnerText;
                    }
                }

                DalvoniaDataManager.ZDataObj smartDatObj = new DalvoniaDataManager.ZDataObj();
                // Each child of the first folders element is a path token, which GetFilteredPath
                // expands into zero or more concrete paths. A token starting with LIBRARYID_ marks
                // every path it yields as belonging to that library.
                foreach (XmlElement xSetting in zeFoldersList.GetElementsByTagName("folders")[0].ChildNodes) {
                    List<string> UserLibraries = DataXMLGenerator.GetFilteredPath(xSetting.InnerText);
                    bool IsLib = xSetting.InnerText.StartsWith("LIBRARYID_") ? true : false;
                    string LibID = IsLib ? xSetting.InnerText : "";

                    foreach (string aPath in UserLibraries) {
                        string ItemPath = aPath;

                        // When an expanded path is empty, the raw token is used as the path if it
                        // is non-empty. If the token is empty too, the path is skipped.
                        if (string.IsNullOrEmpty(ItemPath)) {
                            bool skipError = true;
                            string sPath = xSetting.InnerText;
                            try {
                                if (!string.IsNullOrEmpty(sPath))
                                    skipError = false;
                            }
                            catch (Exception) {
                            }

                            if (skipError) {
                                continue;
                            }
                            ItemPath = xSetting.InnerText;
                        }

                        DalvoniaDataManager.ZDataObj.ZPath ItemData = new DalvoniaDataManager.ZDataObj.ZPath();
                        ItemData.stPath = ItemPath;
                        // Existing directories, and any path ending in a slash or backslash even
                        // if it does not exist, become recursive folders. Everything else is
                        // treated as a single file.
                        if (ZlpIOHelper.DirectoryExists(ItemPath) || ItemPath.EndsWith("\\") || ItemPath.EndsWith("/")) {
                            ItemData.bIncludeSub = true;
                            ItemData.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFolder;
                        }
                        else {
                            ItemData.bIncludeSub = false;
                            ItemData.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.TypeFile;
                        }
                        ItemData.IsLibrary = IsLib;
                        ItemData.LibraryID = LibID;

                        smartDatObj.DataPaths.Add(ItemData);
                    }
                }

                // A profile with no resolved paths yields an empty list rather than an entry with
                // a mask but no paths.
                if (smartDatObj.DataPaths.Count > 0) {
                    DalvoniaDataManager.ZDataObj.ZMask matchMask = new DalvoniaDataManager.ZDataObj.ZMask();

                    // Asterisks are stripped from the extension list. For example, "*.jpg;*.png"
                    // becomes ".jpg;.png", and a policy or forced mask with no asterisks is kept
                    // as it is.
                    matchMask.stMask = sDatatype.Replace("*", "");
                    matchMask.type = DalvoniaDataManager.ZDataObj.ZMask.MaskType.MaskInclude;

                    smartDatObj.Mask = matchMask;
                    smartDatLst.Add(smartDatObj);
                }
                return smartDatLst;
            } catch (Exception) {
            }
            return null;
        }
        
        #endregion

        #region Helpers

        /// <summary>
        /// For Win7 & XP
        /// </summary>
        /// <param name="FolderID">KNOWN FOLDER ID </param>
        /// <returns>Path based on known folder ID</returns>
        private static string GetAllUsersFolder(int FolderID) {
            // On Windows this asks the shell through SHGetFolderPath for the CSIDL folder, ignores
            // the returned code, and returns whatever was written into the buffer. Any exception
            // gives an empty string.
            if (!Platform.IsMacRunning())
            {
                try {
                    StringBuilder builder = new StringBuilder(32000);
                    int result = Settings.SHGetFolderPath(IntPtr.Zero, FolderID, IntPtr.Zero, 0, builder);

                    return builder.ToString();
                }
                catch (Exception) {
                    return String.Empty;
                }
            } else {
                // On macOS there is no CSIDL lookup, so every FolderID maps to the same place: the
                // parent of the personal folder, plus Shared, plus a trailing separator.
                return ZlpPathHelper.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).ToString() + Path.DirectorySeparatorChar + "Shared" + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Replaces a leading known folder ID with its path.
        /// </summary>
        /// <param name="sID">Should start with: FOLDERID_SomePath
        /// FOLDERID_Documents: %USERPROFILE%
        /// FOLDERID_Desktop: %USERPROFILE%/Desktop/
        /// FOLDERID_Pictures: %USERPROFILE%/Pictures/
        /// FOLDERID_Music: %USERPROFILE%/Music/
        /// FOLDERID_Downloads: %USERPROFILE%/Downloads/
        /// FOLDERID_Videos: Win7: %USERPROFILE%/Videos/
        /// FOLDERID_RoamingAppData: Win7: %USERPROFILE%/AppData/Roaming/
        /// FOLDERID_PublicPictures: Win7: c:\Users\Public\Pictures\ XP ### c:\Documents and Settings\All Users\Documents\My Pictures\
        /// FOLDERID_PublicDocuments: Win7: c:\Users\Public\Documents\ XP ### c:\Documents and Settings\All Users\Documents\
        /// FOLDERID_PublicMusic: Win7: c:\Users\Public\Music\ XP ### c:\Documents and Settings\All Users\My Music\
        /// FOLDERID_PublicVideos: Win7: c:\Users\Public\Videos\ XP ### c:\Documents and Settings\All Users\My Videos\
        /// FOLDERID_ProgramData: Win7: c:\ProgramData XP ### c:\Documents and Settings\All Users\
        ///</param>
        private string GetSpecialFolderFromID(string sID) {
            // During a system backup the token is returned unchanged, and no folder lookup
            // happens.
            if (Settings.GetInstance().IsSystemBackup())
                return sID;

            // The user video folder is resolved on every call, before the prefix is known. A
            // failed lookup leaves it empty, so FOLDERID_Videos is then replaced with an empty
            // string.
            string sUserVideoFolder = string.Empty;
            try {
                StringBuilder builder = new StringBuilder(32000);
                int result = Settings.SHGetFolderPath(IntPtr.Zero, CSIDL_VIDS, IntPtr.Zero, 0, builder);
                sUserVideoFolder = builder.ToString();
            }
            catch (Exception) {
            }

            // Each test compares only the token's leading characters, case-sensitively. Replace
            // then substitutes every occurrence of the token, not just the leading one. For
            // example, "FOLDERID_Pictures\Trips" becomes "<My Pictures>\Trips".
            if (string.Compare(sID, 0, "FOLDERID_Documents", 0, "FOLDERID_Documents".Length, false) == 0) {
                return sID.Replace("FOLDERID_Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
            else if (string.Compare(sID, 0, "FOLDERID_Desktop", 0, "FOLDERID_Desktop".Length, false) == 0) {
                return sID.Replace("FOLDERID_Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            }
            else if (string.Compare(sID, 0, "FOLDERID_Pictures", 0, "FOLDERID_Pictures".Length, false) == 0) {
                return sID.Replace("FOLDERID_Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            }
            else if (string.Compare(sID, 0, "FOLDERID_Music", 0, "FOLDERID_Music".Length, false) == 0) {
                return sID.Replace("FOLDERID_Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            }
            else if (string.Compare(sID, 0, "FOLDERID_Downloads", 0, "FOLDERID_Downloads".Length, false) == 0) {
                // Downloads is taken as the Downloads folder beside the personal folder, under the
                // same parent, rather than from a shell lookup.
                return sID.Replace("FOLDERID_Downloads", ZlpPathHelper.Combine(ZlpPathHelper.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).ToString(), "Downloads"));
            }
            else if (string.Compare(sID, 0, "FOLDERID_Videos", 0, "FOLDERID_Videos".Length, false) == 0) {
                return sID.Replace("FOLDERID_Videos", sUserVideoFolder);
            }
            else if (string.Compare(sID, 0, "FOLDERID_RoamingAppData", 0, "FOLDERID_RoamingAppData".Length, false) == 0) {
                return sID.Replace("FOLDERID_RoamingAppData", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }
            else if (string.Compare(sID, 0, "FOLDERID_PublicPictures", 0, "FOLDERID_PublicPictures".Length, false) == 0) {
                // The public folders go through AddBS so their paths end in a separator; a
                // following token part that starts with its own separator would produce a doubled
                // one.
                return sID.Replace("FOLDERID_PublicPictures", AddBS(GetAllUsersFolder(CSIDL_COMMON_PICTURES)));
            }
            else if (string.Compare(sID, 0, "FOLDERID_PublicDocuments", 0, "FOLDERID_PublicDocuments".Length, false) == 0) {
                return sID.Replace("FOLDERID_PublicDocuments", AddBS(GetAllUsersFolder(CSIDL_COMMON_DOCUMENTS)));
            }
            else if (string.Compare(sID, 0, "FOLDERID_PublicMusic", 0, "FOLDERID_PublicMusic".Length, false) == 0) {
                return sID.Replace("FOLDERID_PublicMusic", AddBS(GetAllUsersFolder(CSIDL_COMMON_MUSIC)));
            }
            else if (string.Compare(sID, 0, "FOLDERID_PublicVideos", 0, "FOLDERID_PublicVideos".Length, false) == 0) {
                return sID.Replace("FOLDERID_PublicVideos", AddBS(GetAllUsersFolder(CSIDL_COMMON_VIDEO)));
            }
            else if (string.Compare(sID, 0, "FOLDERID_ProgramData", 0, "FOLDERID_ProgramData".Length, false) == 0) {
                return sID.Replace("FOLDERID_ProgramData", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
            else {
                // An unrecognised prefix gives an empty string, not the original token.
                return String.Empty;
            }
        }

        /// <summary>
        /// Null or empty input is returned as it is. Otherwise alternate separators are converted
        /// and one trailing separator is ensured. For example, on Windows "C:/Users/Public/Music"
        /// becomes "C:\Users\Public\Music\".
        /// </summary>
        private string AddBS(string stPath) {
            if (String.IsNullOrEmpty(stPath)) return stPath;

            string ret = stPath;

            ret = ret.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            if (!ret.EndsWith(Path.DirectorySeparatorChar.ToString()))
                ret += Path.DirectorySeparatorChar;

            return ret;
        }
        
        #endregion

        #region Structures
        /// <summary>
        /// Defines which data types are to be expected
        /// </summary>
        [Flags]
        public enum DalvoniaData : int {
            /// <summary>
            /// No selection
            /// </summary>
            Data_None = 0x00,
            /// <summary>
            /// Each category has its own bit, but GetDataObject accepts only one at a time;
            /// Data_OCR has no case there and yields an empty list.
            /// </summary>
            Data_Desktop = 0x01,
            Data_Documents = 0x02,
            Data_Email = 0x4,
            Data_Photos = 0x8,
            Data_Videos = 0x10,
            Data_Music = 0x20,
            Data_Office = 0x40,
            Data_Bookmarks = 0x80,
            Data_Financial = 0x100,
            Data_iPhone = 0x200,
            Data_Misc = 0x400,
            Data_Books = 0x800,
            Data_FilesFolders = 0x1000,
            Data_OCR = 0x2000,
            // The names the engine's data selection scanner and policy use for the same categories;
            // ColdStorage marks the files and folders chosen for cold storage.
            None = Data_None,
            /// <summary>
            /// Aliases share values with the Data_ members, so Enum.Parse accepts any of these
            /// names and the result equals the matching Data_ value.
            /// </summary>
            NONE = Data_None,
            Desktop = Data_Desktop,
            DESKTOP = Data_Desktop,
            Documents = Data_Documents,
            DOCUMENTS = Data_Documents,
            Email = Data_Email,
            MAIL = Data_Email,
            Pictures = Data_Photos,
            PHOTOS = Data_Photos,
            Videos = Data_Videos,
            Music = Data_Music,
            MUSIC = Data_Music,
            Office = Data_Office,
            OFFICE = Data_Office,
            Bookmarks = Data_Bookmarks,
            BOOKMARKS = Data_Bookmarks,
            FinancialAndTax = Data_Financial,
            FINANCIAL = Data_Financial,
            iPhone = Data_iPhone,
            Misc = Data_Misc,
            MISCELLANEOUS = Data_Misc,
            Books = Data_Books,
            BOOKS = Data_Books,
            ColdStorage = Data_FilesFolders,
        }

        /// <summary>
        /// One selection unit: paths to gather plus the mask that filters them. The constructor
        /// guarantees that DataPaths and Mask are never null on a new instance. The default mask is
        /// an empty include mask.
        /// </summary>
        public class ZDataObj {
            public List<ZPath> DataPaths;
            public ZMask Mask;

            public ZDataObj() {
                DataPaths = new List<ZPath>();
                Mask = new ZMask();
            }

            /// <summary>
            /// Defaults to a single non-recursive file with no library link and no skip-watch flag.
            /// Producers set type and bIncludeSub together, with folders recursive and files not.
            /// </summary>
            public class ZPath {
                public string stPath;
                public PathType type;
                public bool bIncludeSub;

                public bool bIsSkipWatch;

                public bool IsLibrary;
                public string LibraryID;

                /// <summary>
                /// File and Folder are aliases, so each alias compares equal to its TypeFile or
                /// TypeFolder value.
                /// </summary>
                public enum PathType { TypeFile, TypeFolder, File = TypeFile, Folder = TypeFolder, FOLDER = TypeFolder };

                public ZPath() {
                    stPath = string.Empty;
                    this.type = PathType.TypeFile;
                    this.bIncludeSub = false;
                    this.bIsSkipWatch = false;
                    this.IsLibrary = false;
                    this.LibraryID = string.Empty;
                }
            }

            /// <summary>
            /// stMask holds the extension text exactly as the producer set it, with no parsing or
            /// validation here.
            /// </summary>
            public class ZMask {
                public string stMask;
                public MaskType type;

                /// <summary>
                /// INCLUDE and ExtIncluded are aliases of MaskInclude, so only two distinct values
                /// exist.
                /// </summary>
                public enum MaskType { MaskInclude, MaskExclude, INCLUDE = MaskInclude, ExtIncluded = MaskInclude };

                public ZMask() {
                    stMask = string.Empty;
                    type = MaskType.MaskInclude;
                }
            }
        } 
        
        #endregion

        /// <summary>
        /// Groups a named cold-storage selection with its category and the ZDataObj entries it
        /// covers. The list is created empty by the constructor, while Name, Path and dataType are
        /// left for the caller to fill.
        /// </summary>
        public class ColdStorageDataObject {
            public List<DalvoniaDataManager.ZDataObj> dataObj;

            public string Name { get; set; }
            public string Path { get; set; }

            public DalvoniaDataManager.DalvoniaData dataType;

            public ColdStorageDataObject() {
                this.dataObj = new List<ZDataObj>();
            }
        }
    }
}
