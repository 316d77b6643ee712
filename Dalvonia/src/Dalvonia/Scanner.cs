/*
 * Selects and totals files for a data selection: SearchDirectory walks a folder tree depth-first
 * and CheckFileInclusion tests one path, each passing items through GlobalOptions and then a
 * per-call ScanOptions of path rules, hidden and system flags, masks and size or date limits.
 * Files that survive add to the caller's ref totals, and progress goes out through _actionProgress
 * as string dictionaries. A static hash table, reset by InitFilesList, lets a path count once
 * across calls and remembers whether its first sighting was cold storage. Files in
 * m_dicCachedDBRecords with an unchanged UTC write time add only to realSize.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management;
using ZetaLongPaths;

using LanreNor;
using LanreNor.Logger;

namespace Dalvonia
{
    public class Scanner
    {
        private static object _lockObj = new object();

        /// <summary>
        /// Stands in for a null Opt in both scan methods. A fresh ScanOptions has empty rule
        /// tables, includes subdirectories and allows every drive type. It has no OCR extensions
        /// loaded, so IsFileOCR returns false for it.
        /// </summary>
        readonly ScanOptions DefaultOption = new ScanOptions();
        /// <summary>
        /// Checked before the per-call options for every directory and file. SearchDirectory
        /// applies only its path rules and its hidden and system flags; CheckFileInclusion also
        /// applies its excluded file names. Neither method reads its extension masks, regexes or
        /// size and date tables.
        /// </summary>
        public ScanOptions GlobalOptions = new ScanOptions();
        /// <summary>
        /// Extensions for which a changed cached file above MinBlSize adds only its size change to
        /// size. They are compared exactly as ZlpFileInfo.Extension returns them, not lower-cased.
        /// When this is null, the lookup throws inside the cache try block, and the changed file is
        /// counted in full instead.
        /// </summary>
        public List<String> BLExts;
        /// <summary>
        /// Records from an earlier scan, looked up by a HashGenerator path hash that is invariant
        /// or not according to Opt.m_Invariant. When this is null or empty, the cached-record check
        /// is off and every file that passes the filters counts in full.
        /// </summary>
        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords;
        /// <summary>
        /// Byte threshold of 5 × 1024 × 1024; a changed cached file must be strictly larger than
        /// this to be counted by its size difference.
        /// </summary>
        private const long MinBlSize = 5242880L;

        /// <summary>
        /// Shared by every recursion level of SearchDirectory, so the 200 ms throttle spans the
        /// whole walk rather than a single directory. CheckFileInclusion neither reads nor updates
        /// it, and the end-of-directory summary leaves it unchanged.
        /// </summary>
        DateTime _lastUpdate = DateTime.Now; //last time we send progress (the time in which we scan the last file)

        #region PRE_SELECTION RELATED
        /// <summary>
        /// Dictionary key that stands for every path. AddGlobalRule maps a "$ALL$" path to it, and
        /// global size and date rules are stored under it. IsGlobalRule compares against it
        /// case-insensitively.
        /// </summary>
        private static string _GlobalGUID = "962FB869-8795-4E99-AEC2-E0951F09B582";
        /// <summary>
        /// Guards creation, clearing and the look-up-then-add in IsFileScanned, because _FilesList
        /// is static and shared by all Scanner instances.
        /// </summary>
        private static object _DataLock = new object();
        /// <summary>
        /// Maps a path hash to whether that path's first sighting was cold storage. It stays null
        /// until InitFilesList runs. While it is null, IsFileScanned records nothing and reports
        /// every file as unseen, so a file met by several selections is counted again each time.
        /// </summary>
        private static Dictionary<ulong, bool> _FilesList = null;
        /// <summary>
        /// Selection types that IsFileScanned records as cold storage whenever IsSSColdStorage is
        /// set, whatever flag the caller passed.
        /// </summary>
        private static readonly List<DataSelectionType> SSTypes = new List<DataSelectionType>() 
        { 
            DataSelectionType.Bookmarks,
            DataSelectionType.Books,
            DataSelectionType.Desktop,
            DataSelectionType.Documents,
            DataSelectionType.Financial,
            DataSelectionType.Mail,
            DataSelectionType.Music,
            DataSelectionType.Office,
            DataSelectionType.Photos,
            DataSelectionType.Videos
        };
        /// <summary>
        /// Static, so setting it affects every Scanner instance; IsFileScanned reads it on each
        /// first sighting.
        /// </summary>
        public static bool IsSSColdStorage = false;
        /// <summary>
        /// Case-insensitive equality with _GlobalGUID; IsPathExcluded uses it to let a global
        /// folder rule match any path.
        /// </summary>
        private static bool IsGlobalRule(String sRulePath)
        {
            if (String.Compare(sRulePath, _GlobalGUID,true)==0)
                return true;
            return false;
        }
        /// <summary>
        /// Creates the table on first use and empties it on later calls, so each call starts a new
        /// deduplication pass. Call it before a group of scans whose files should count only once.
        /// </summary>
        public static void InitFilesList()
        {
            lock (_DataLock)
            {
                if (_FilesList == null)
                {
                    _FilesList = new Dictionary<ulong, bool>();
                }
                _FilesList.Clear();
            }
        }
        /// <summary>
        /// True only when the static switch is on and the type is one of SSTypes.
        /// </summary>
        private static bool IsForceItemColdStorage(DataSelectionType type)
        {
            return IsSSColdStorage && SSTypes.Contains(type);
        }
        /// <summary>
        /// On a path's first sighting, records its hash with the cold-storage flag and returns
        /// false. On later sightings, copies the recorded flag into IsColdStorage and returns true.
        /// The invarient argument chooses the invariant hash. An exception, or a table not created
        /// yet, gives false.
        /// </summary>
        public static Boolean IsFileScanned(string stFilePath, DataSelectionType type, Boolean bIsColdStorage, ref Boolean IsColdStorage,bool invarient)
        {
            try
            {
                if (_FilesList != null)
                {
                    lock (_DataLock)
                    {
                        // Both hash variants are taken after PathHelper.TrimLongPathSymbol, the
                        // same trimming the scan methods apply before their m_dicCachedDBRecords
                        // lookups.
                        UInt64 nHash = 0;
                        if (!invarient)
                        {
                            nHash = HashGenerator.sComputeHashForString(PathHelper.TrimLongPathSymbol(stFilePath));
                        }
                        else
                        {
                            nHash = HashGenerator.sComputeHashForStringInvariant(PathHelper.TrimLongPathSymbol(stFilePath));
                        }
                        bool _isColdStorage = false;
                        // Example: a cold-storage pass meets a file first, stores (hash, true) and
                        // gets false. A later pass for another type finds the hash, gets true and
                        // sees IsColdStorage set to true, so the file's size is not added twice.
                        if (_FilesList.TryGetValue(nHash, out _isColdStorage))
                        {
                            IsColdStorage = _isColdStorage;
                            return true;
                        }
                        else
                        {
                            // Force Cold Storage for Sharepoint items
                            if (IsForceItemColdStorage(type))
                                bIsColdStorage = true;
                            // Cannot hit an existing key: TryGetValue has just missed, and the
                            // lock stops any other caller from inserting between the two calls.
                            _FilesList.Add(nHash, bIsColdStorage);
                            return false;
                        }
                    }
                }
            }
            catch(Exception exc)
            {
                string sEXCMsg = exc.Message;
            }
            return false;
        }
        #endregion

        public event LanreNor.SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event LanreNor.SharedEvents.ActionErrorDelegate _actionError;
        /// <summary>
        /// SearchDirectory and CheckFileInclusion invoke this directly, so attach a handler before
        /// scanning. Each payload is a string dictionary that holds the selection type name under
        /// "Type" and sizes and counts as decimal strings.
        /// </summary>
        public event LanreNor.SharedEvents.ActionProgressDelegate _actionProgress;

        #region publics

        /// <summary>
        /// Scans each directory as its own top-level call, starting the file count at zero and
        /// discarding the count it returns. Totals keep accumulating in the ref arguments across
        /// the whole list.
        /// </summary>
        public void SearchDirectory(LanreNor.DataSelectionType DataSelectionType, List<ZlpDirectoryInfo> Directories, ref long size, ref long realSize, ref int NumberofFiles, ref int ConflictedCSCount, ScanOptions Opt = null, LanreNor.DataSelectionType coldSSType = DataSelectionType.INVALID)
        {
            foreach (ZlpDirectoryInfo dir in Directories)
            {
                SearchDirectory(DataSelectionType, dir, ref size, ref realSize, ref NumberofFiles, ref ConflictedCSCount, Opt, 0, false, coldSSType);
            }
        }
        /// <summary>
        /// Works depth-first: subdirectories that pass the filters are scanned first through
        /// recursion, then this directory's files. Totals live in the ref arguments, so every level
        /// adds to the caller's values. Returns nCount plus one for each file listed at this and
        /// deeper levels, including files the filters later reject.
        /// </summary>
        public ulong SearchDirectory(LanreNor.DataSelectionType DataType, ZlpDirectoryInfo dir_info, ref long size, ref long realSize, ref int NumberofFiles, ref int ConflictedCSCount, ScanOptions Opt = null, ulong nCount = 0, bool bIsSub = false, LanreNor.DataSelectionType coldSSType = DataSelectionType.INVALID)
        {
            // Null options fall back to DefaultOption, so the code below can use Opt without
            // further null checks.
            if (Opt == null)
                Opt = DefaultOption;

            // Size and datetime rule
            long nRuleSizeInBytes = Int64.MaxValue;  // int.MaxValue because we can possibly be having a value of '0' i.e. for empty folders selection.
            DateTime rModDateRule = DateTime.MinValue;
            // GetSizeRule returns the smallest limit among rule keys that are a prefix of this
            // directory's path, or 0 when none is. A value of 0 means no limit, because the file
            // check later applies only a positive limit.
            if (Opt.IsSizeLimitRulesCreated())
            {
                nRuleSizeInBytes = Opt.GetSizeRule(dir_info.FullName);
                if (nRuleSizeInBytes == Int64.MaxValue)
                    nRuleSizeInBytes = 0;
            }
            // GetModDateRule returns the latest date among matching keys, or DateTime.MinValue
            // when none matches; the file check treats MinValue as no rule.
            if (Opt.IsModDateLimitRulesCreated())
            {
                rModDateRule = Opt.GetModDateRule(dir_info.FullName);
            }

            // checking subdirs
            if (Opt.IsIncludeSubDir())
            {
                try
                {
                    // If GetDirectories itself throws, for example on a folder the process cannot
                    // list, the outer catch below drops every subdirectory of this folder, but its
                    // files are still scanned.
                    foreach (ZlpDirectoryInfo infoDirect in dir_info.GetDirectories())
                    {
                        // Any failure inside one subdirectory, including its whole recursion, is
                        // swallowed so that the next sibling is still scanned.
                        try
                        {
                            // Starts as the listed entry itself and is replaced only by a resolved
                            // junction target. It is a local variable, so dir_info still names the
                            // folder being walked.
                            ZlpDirectoryInfo infoDirectoryinfo = infoDirect;
                            //scan path for junction if mark junction is true for scan options
                            if (Opt.m_followJunctions)
                            {
                                // Only reparse points are resolved; other directories go straight
                                // to the filters.
                                if ((infoDirect.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                                {
                                    // If resolving the junction throws, infoDirectoryinfo stays on
                                    // the original entry, and the reparse point is then filtered
                                    // and scanned as an ordinary folder.
                                    try
                                    {
                                        // if reparsepoint is accessible then process else skip
                                        if (JunctionPoint.IsReparsePointAccessible(infoDirect.FullName))
                                        {
                                            //get reparsepoint target and scan from there                                        
                                            string targetScanPath = JunctionPoint.GetTarget(infoDirect.FullName);
                                            // An empty target also leaves infoDirectoryinfo on the
                                            // reparse point itself, which is then handled like a
                                            // normal folder.
                                            if (!string.IsNullOrEmpty(targetScanPath))
                                            {
                                                // The skip below compares the target with the first
                                                // target-length characters of the current folder,
                                                // ignoring case, because a target that is this
                                                // folder or one of its ancestors would recurse
                                                // without end. Example: inside "c:\docs\test1", a
                                                // junction to "c:\docs" matches the start of the
                                                // current path and is skipped.
                                                ZlpDirectoryInfo checkIsSubPath = new ZlpDirectoryInfo(targetScanPath);
                                                // do not replace dir_info as it when modified will affect all parents of junction
                                                // if sub path, then skip (modify to new dir info for target i.e. avoid c:\documents and settings\admin\docs\test1\test1 )
                                                if (String.Compare(checkIsSubPath.FullName, 0, dir_info.FullName, 0, checkIsSubPath.FullName.Length,true) == 0)
                                                    continue;
                                                // Only this child is redirected. Its subtree is
                                                // scanned under the target's path, so file paths,
                                                // hashes and rule lookups all use target paths.
                                                infoDirectoryinfo = new ZlpDirectoryInfo(targetScanPath);
                                            }
                                        }
                                        // no rights to access this reparse point, skip it
                                        else
                                            continue;
                                    }
                                    catch
                                    {
                                      //all errors will be ignored
                                    }
                                }
                                
                            }

                            // Exclude the path if been regex excluded
                            if (GlobalOptions.IsPathExcluded(infoDirectoryinfo.FullName, ExcludeRule.Folder))
                                continue;
                            // Global filters run before the per-call ones. The first filter that
                            // matches skips the folder together with its whole subtree, because
                            // the recursion for it never starts.
                            if (GlobalOptions.IsSkipHiddenItems() && ((infoDirectoryinfo.Attributes & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden))
                                continue;
                            if (GlobalOptions.IsSkipSystemItems() && ((infoDirectoryinfo.Attributes & System.IO.FileAttributes.System) == System.IO.FileAttributes.System))
                                continue;
                            // The per-call folder checks repeat the global ones, using Opt's own
                            // path rules and hidden and system flags.
                            if (Opt.IsPathExcluded(infoDirectoryinfo.FullName, ExcludeRule.Folder) )
                                continue;
                            if (Opt.IsSkipHiddenItems() && ((infoDirectoryinfo.Attributes & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden))
                                continue;
                            if (Opt.IsSkipSystemItems() && ((infoDirectoryinfo.Attributes & System.IO.FileAttributes.System) == System.IO.FileAttributes.System))
                                continue;
                            // nCount is passed into the recursion and reassigned from its result,
                            // so the value returned by the top call counts files at every depth.
                            nCount = SearchDirectory(DataType, infoDirectoryinfo, ref size, ref realSize, ref NumberofFiles, ref ConflictedCSCount, Opt, nCount, true, coldSSType);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception )
                {
                }
            }

            #region Foreach Files
            try
            {
                // Listed once. If this throws, the catch at the end of the method skips every file
                // in this folder and the folder's summary report; totals from subdirectories are
                // kept.
                var files = dir_info.GetFiles();
                Int32 nNumOfFilesTemp = 0;
                foreach (ZlpFileInfo fileInfo in files)
                {
                    // Counted before any filter runs, so the returned count includes files that
                    // are rejected below.
                    nCount++;
                    // A failure on one file skips the rest of that file's handling; any ref totals
                    // already updated for it keep their new values.
                    try
                    {

                    // Global path rules, then the global hidden and system flags, are applied to
                    // each file before the per-call checks.
                    if (GlobalOptions.IsPathExcluded(fileInfo.FullName, ExcludeRule.Folder))
                        continue;
                    if (GlobalOptions.IsSkipHiddenItems() && ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                        continue;
                    if (GlobalOptions.IsSkipSystemItems() && ((fileInfo.Attributes & FileAttributes.System) == FileAttributes.System))
                        continue;

                    // Per-call path rules receive the file as ExcludeRule.File, so file-only rules
                    // and their size, date and include-mask checks apply to it.
                    if (Opt.IsPathExcluded(fileInfo.FullName, ExcludeRule.File))
                        continue;
                    if (Opt.IsSkipHiddenItems() && ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                        continue;
                    if (Opt.IsSkipSystemItems() && ((fileInfo.Attributes & FileAttributes.System) == FileAttributes.System))
                        continue;

                    // Include mask is not empty
                    if ((Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0)
                        || (Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0)
                        || (Opt._sIncludeRegexMask != null && Opt._sIncludeRegexMask.Length > 0 && Opt.regexIncludeMatcher != null)
                        || (Opt._sExcludeRegexMask != null && Opt._sExcludeRegexMask.Length > 0 && Opt.regexExcludeMatcher != null))
                    {
                        // The file passes only when all four conditions hold: the include list is
                        // empty or holds ".*" or the lower-cased extension; the exclude list is
                        // empty or lacks that extension; the include regex is unset or matches the
                        // full path; the exclude regex is unset or does not match. Example:
                        // include [".pdf"] keeps "a.PDF" and skips "b.doc".
                        if ( (Opt.m_aIncludeExtMasks == null || Opt.m_aIncludeExtMasks.Count <= 0 || Opt.m_aIncludeExtMasks.Contains(".*") || Opt.m_aIncludeExtMasks.Contains(fileInfo.Extension.ToLower()))
                            && (Opt.m_aExcludeExtMasks == null || Opt.m_aExcludeExtMasks.Count <= 0 || !Opt.m_aExcludeExtMasks.Contains(fileInfo.Extension.ToLower()))
                            && (Opt._sIncludeRegexMask == null || Opt._sIncludeRegexMask.Length <= 0 || Opt.regexIncludeMatcher == null || (Opt.regexIncludeMatcher.IsMatch(fileInfo.FullName)))
                            && (Opt._sExcludeRegexMask == null || Opt._sExcludeRegexMask.Length <= 0 || Opt.regexExcludeMatcher == null || (!Opt.regexExcludeMatcher.IsMatch(fileInfo.FullName))))
                        { }
                        else
                            continue;
                    }

                    // we want to skip locked Outlook stuff during a backup
                    if (Opt.m_aExcludeFileMask.Contains(fileInfo.Name.ToLower()))
                        continue;



                    // Size Limits
                    if(Opt.IsSizeLimitRulesCreated() && nRuleSizeInBytes > 0 && fileInfo.Length >nRuleSizeInBytes)
                        continue;
                    // Date Limits
                    if (Opt.IsModDateLimitRulesCreated() && rModDateRule > DateTime.MinValue && rModDateRule.CompareTo(fileInfo.LastWriteTime)>0)
                        continue;
                    #region PRE_SELECTION RELATED
                    // The fourth argument of IsFileScanned receives the cold-storage flag stored
                    // for an earlier sighting. IsScanned therefore stays false on a first
                    // sighting, and also when the earlier sighting was not cold storage.
                    Boolean IsScanned = false;
                    // Holds Opt.m_Invariant and does nothing except choose the hash variant inside
                    // IsFileScanned.
                    Boolean IsColdStorage = Opt != null ? Opt.m_Invariant : false;
                    // True means an earlier call already counted this path, so nothing is added to
                    // size or realSize and the file is skipped after its type-specific
                    // bookkeeping. On a first sighting, a cold-storage pass is recorded as cold
                    // storage.
                    if (IsFileScanned(fileInfo.FullName, DataType, DataType == DataSelectionType.ColdStorage, ref IsScanned,IsColdStorage))
                    {
                        // In a cold-storage pass, a repeat whose earlier sighting was not cold
                        // storage adds one to ConflictedCSCount; a repeat of an earlier
                        // cold-storage sighting adds nothing.
                        if (DataType == DataSelectionType.ColdStorage)
                        {
                            if (!IsScanned)
                                ConflictedCSCount++;
                            TimeSpan progressInterval = new TimeSpan(0, 0, 0, 0, 200);             // update only after 200ms i.e. 5 times per secods
                            DateTime dtShortTimeNow = DateTime.Now;

                            // Example: if the last report was sent at time t, a repeat at t + 150
                            // ms sends nothing, while one at t + 200 ms sends a report and moves
                            // _lastUpdate to the current time.
                            if (_lastUpdate + progressInterval <= dtShortTimeNow)
                            {
                                Dictionary<string, string> dicSizes = new Dictionary<string, string>();
                                dicSizes.Add("Size", size.ToString());
                                dicSizes.Add("Type", DataType.ToString());
                                dicSizes.Add("RealSize", realSize.ToString());
                                if (DataType == DataSelectionType.ColdStorage)
                                {
                                    dicSizes.Add("CountPlusOne", (NumberofFiles).ToString());
                                    dicSizes.Add("ConflictCount", ConflictedCSCount.ToString());
                                }
                                // CSSType carries the numeric value of coldSSType and is sent only
                                // when the caller supplied a type other than INVALID.
                                if (coldSSType != DataSelectionType.INVALID)
                                    dicSizes.Add("CSSType", ((int)coldSSType).ToString());
                                _actionProgress(DalvoniaErrorCodes.Success, dicSizes);
                                dicSizes.Clear();
                                _lastUpdate = DateTime.Now;
                            }

                        }
                        else if (DataType == DataSelectionType.OCR && Opt.IsFileOCR(fileInfo.FullName))
                        {
                            // In an OCR pass, a repeated file whose extension is in the OCR list
                            // still adds its page count. In this branch ConflictedCSCount
                            // therefore holds pages, and the report is sent without throttling.
                            ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                            Dictionary<string, string> dicSizes = new Dictionary<string, string>();
                            dicSizes.Add("OCRCount", ConflictedCSCount.ToString());
                            dicSizes.Add("Type", DataType.ToString());
                            _actionProgress(DalvoniaErrorCodes.Success,dicSizes);
                        }
                       // Every repeat ends here, whatever the selection type.
                       continue;
                    }
                    else
                    {
                        // First sighting in an OCR pass: pages are added before the cached-record
                        // and size steps, so a file that the cache later skips still has its pages
                        // counted.
                        if (DataType == DataSelectionType.OCR && Opt.IsFileOCR(fileInfo.FullName))
                        {
                            ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                            TimeSpan progressInterval = new TimeSpan(0, 0, 0, 0, 200);             // update only after 200ms i.e. 5 times per secods
                            DateTime dtShortTimeNow = DateTime.Now;
                            if (_lastUpdate + progressInterval <= dtShortTimeNow)
                            {
                                Dictionary<string, string> dicSizes = new Dictionary<string, string>() 
                                {{"OCRSize",size.ToString()},
                                 {"Type",DataType.ToString()},
                                 {"RealSize",realSize.ToString()},
                                 {"OCRCount",ConflictedCSCount.ToString()},
                                 {"CountPlusOneOCR",NumberofFiles.ToString()}
                                 };
                                _actionProgress(DalvoniaErrorCodes.Success, dicSizes);
                                dicSizes.Clear();
                                _lastUpdate = DateTime.Now;
                            }
                        }

                    }
                    #endregion
                    #region check in scanned files database
                    // Found the file in scanned files database
                    UInt64 nHash = 0;
                    // Set only when the file was counted by its size difference, so that the
                    // full-size step below is skipped for it.
                    Boolean bDatabaseIncremental = false;
                    
                        // post scanned change detection
                        if (m_dicCachedDBRecords != null && m_dicCachedDBRecords != null && m_dicCachedDBRecords.Count > 0)
                        {
                            // The hash variant follows Opt.m_Invariant, the same choice that was
                            // passed to IsFileScanned above.
                            if(Opt != null && !Opt.m_Invariant)
                                nHash = HashGenerator.sComputeHashForString(PathHelper.TrimLongPathSymbol(fileInfo.FullName));
                            else
                                nHash = HashGenerator.sComputeHashForStringInvariant(PathHelper.TrimLongPathSymbol(fileInfo.FullName));
                            try
                            {
                                if (m_dicCachedDBRecords.ContainsKey(Convert.ToUInt64(nHash)))
                                {
                                    VersioningInfo foundRecord = new VersioningInfo();
                                    m_dicCachedDBRecords.TryGetValue(nHash, out foundRecord);
                                    // The file is unchanged since the record when the stored time
                                    // equals the file's write time converted to UTC. In that case
                                    // only realSize grows: the file adds nothing to size or
                                    // NumberofFiles and sends no progress.
                                    if (foundRecord.m_ModDate == fileInfo.LastWriteTime.ToUniversalTime())
                                    {
                                        realSize += fileInfo.Length;
                                        continue;
                                    }
                                    else
                                    {
                                        // A changed file is counted by difference only when its
                                        // extension is in BLExts and it is larger than MinBlSize.
                                        // Any other changed file falls through and is counted in
                                        // full below.
                                        if (BLExts.Contains(fileInfo.Extension) && fileInfo.Length >MinBlSize)
                                        {
                                            ulong diff;
                                            // The difference is computed in long before the cast,
                                            // so it is never negative. Example: stored 10,000,000
                                            // bytes and now 12,000,000 bytes: size grows by
                                            // 2,000,000, realSize by 12,000,000 and NumberofFiles
                                            // by 1.
                                            if (fileInfo.Length > foundRecord.m_llSize)
                                                diff = (ulong)(fileInfo.Length - foundRecord.m_llSize);
                                            else
                                                diff = (ulong)(foundRecord.m_llSize - fileInfo.Length);
                                            size += (long)diff;
                                            realSize += fileInfo.Length;
                                            bDatabaseIncremental = true;
                                            NumberofFiles += 1;

                                            TimeSpan progressInterval = new TimeSpan(0, 0, 0, 0, 200);             // update only after 200ms i.e. 5 times per secods
                                            DateTime dtShortTimeNow = DateTime.Now;

                                            if (_lastUpdate + progressInterval <= dtShortTimeNow)
                                            {
                                                Dictionary<string, string> dicSizes = new Dictionary<string, string>();
                                                // OCR passes report the size under OCRSize instead
                                                // of Size. Passes other than cold storage and OCR
                                                // report the count under CountPlusOneInstant.
                                                if (DataType != DataSelectionType.OCR)
                                                    dicSizes.Add("Size", size.ToString());
                                                dicSizes.Add("Type", DataType.ToString());
                                                dicSizes.Add("RealSize", realSize.ToString());
                                                if (DataType == DataSelectionType.ColdStorage)
                                                {
                                                    dicSizes.Add("CountPlusOne", (NumberofFiles).ToString());
                                                    dicSizes.Add("ConflictCount", ConflictedCSCount.ToString());
                                                }
                                                else if (DataType == DataSelectionType.OCR)
                                                {
                                                    dicSizes.Add("OCRSize", size.ToString());
                                                    dicSizes.Add("OCRCount", ConflictedCSCount.ToString());
                                                    dicSizes.Add("CountPlusOneOCR", NumberofFiles.ToString());
                                                }
                                                else
                                                    dicSizes.Add("CountPlusOneInstant", (NumberofFiles).ToString());
                                                if (coldSSType != DataSelectionType.INVALID)
                                                    dicSizes.Add("CSSType", ((int)coldSSType).ToString());
                                                _actionProgress(DalvoniaErrorCodes.Success, dicSizes);
                                                dicSizes.Clear();
                                                _lastUpdate = DateTime.Now;
                                            }

                                        }
                                    }
                                }

                            }
                            catch (Exception )
                            {
                            }
                        }
                    

                    // This file was already counted by its difference above; without this skip,
                    // the full-size step would add it a second time.
                    if (bDatabaseIncremental)
                        continue;

                    #endregion
                    #region Size calculations modifications
                    // Full count: size and realSize both grow by the file length, and
                    // NumberofFiles grows by one. Example: a 3,000-byte file added to totals of
                    // 10,000 and 12,000 leaves 13,000 and 15,000.
                    size += fileInfo.Length;
                    realSize += fileInfo.Length;
                    ++nNumOfFilesTemp;
                    NumberofFiles += 1;
                    TimeSpan sizeProgressInterval = new TimeSpan(0, 0, 0, 0, 200);             // update only after 200ms i.e. 5 times per secods
                    DateTime dtSizeTimeNow = DateTime.Now;

                    if (_lastUpdate + sizeProgressInterval <= dtSizeTimeNow)
                    {
                        Dictionary<string, string> dicSizes = new Dictionary<string, string>();
                        if (DataType != DataSelectionType.OCR)
                            dicSizes.Add("Size", size.ToString());
                        dicSizes.Add("Type", DataType.ToString());
                        dicSizes.Add("RealSize", realSize.ToString());
                        if (DataType == DataSelectionType.ColdStorage)
                        {
                            dicSizes.Add("CountPlusOne", (NumberofFiles).ToString());
                            dicSizes.Add("ConflictCount", ConflictedCSCount.ToString());
                        }
                        else if (DataType == DataSelectionType.OCR)
                        {
                            dicSizes.Add("OCRSize", size.ToString());
                            dicSizes.Add("OCRCount", ConflictedCSCount.ToString());
                            dicSizes.Add("CountPlusOneOCR", NumberofFiles.ToString());
                        }
                        else
                            dicSizes.Add("CountPlusOneInstant", (NumberofFiles).ToString());
                        if (coldSSType != DataSelectionType.INVALID)
                            dicSizes.Add("CSSType", ((int)coldSSType).ToString());
                        _actionProgress(DalvoniaErrorCodes.Success, dicSizes);
                        dicSizes.Clear();
                        _lastUpdate = DateTime.Now;
                    }
                    #endregion
                    }
                    catch (System.Exception)
                    {
                    }
                }
                // Summary for this directory, sent after its loop without throttling even when the
                // folder had no files. It reports the running totals, which already include the
                // deeper levels scanned earlier.
                Dictionary<string, string> dics = new Dictionary<string, string>();
                if (DataType != DataSelectionType.OCR)
                    dics.Add("Size", size.ToString());
                dics.Add("Type", DataType.ToString());
                dics.Add("RealSize", realSize.ToString());
                if (DataType == DataSelectionType.ColdStorage)
                {
                    dics.Add("CountPlusOne", (NumberofFiles).ToString());
                    dics.Add("ConflictCount", ConflictedCSCount.ToString());
                    // Unlike the throttled reports, the summary adds CSSType only in cold-storage
                    // passes.
                    if (coldSSType != DataSelectionType.INVALID)
                        dics.Add("CSSType", ((int)coldSSType).ToString());
                }
                else if (DataType == DataSelectionType.OCR)
                {
                    dics.Add("OCRSize", size.ToString());
                    dics.Add("OCRCount", ConflictedCSCount.ToString());
                    dics.Add("CountPlusOneOCR", NumberofFiles.ToString());
                }
                else
                    dics.Add("CountPlusOneInstant", (NumberofFiles).ToString());
                _actionProgress(DalvoniaErrorCodes.Success, dics);
                dics.Clear();

            }
            catch (System.Exception exc)
            {
                string stackSystemI = exc.StackTrace.Substring((exc.StackTrace.Length - 7), 7);
            }
            #endregion
            // Also returned when listing files failed; the value then carries the count from
            // subdirectories only.
            return nCount;
        }


        /// <summary>
        /// Single-file counterpart of SearchDirectory's file loop, using the same totals and the
        /// same deduplication. It differs in a few rules: global excluded file names also apply,
        /// each report is sent without throttling, and a write time equal to the rule date excludes
        /// the file. BLExts is not consulted, so changed cached files count in full.
        /// </summary>
        public void CheckFileInclusion(LanreNor.DataSelectionType DataType,String filePath, ref long size, ref long realSize, ref Int32 NumberOfFiles, ref int ConflictedCSCount, ScanOptions Opt, LanreNor.DataSelectionType coldStorageSSType = DataSelectionType.INVALID)
        {
            if (Opt == null)
                Opt = DefaultOption;
            ZlpFileInfo fileInfo = null;
            try
            {
                // A path that ZlpFileInfo cannot parse makes the method return without changing
                // any total.
                fileInfo = new ZlpFileInfo(filePath);
            }
            catch
            {
                return;
            }
            if (fileInfo == null)
                return;
            // Size and datetime rule
            long nRuleSizeInBytes = Int64.MaxValue;  // int.MaxValue because we can possibly be having a value of '0' i.e. for empty folders selection.
            DateTime rModDateRule = DateTime.MinValue;
            // Rules are looked up with the file path itself, so any directory rule whose key is a
            // prefix of the path applies. A result of 0 from GetSizeRule means no limit.
            if (Opt.IsSizeLimitRulesCreated())
            {
                nRuleSizeInBytes = Opt.GetSizeRule(filePath);
                if (nRuleSizeInBytes == Int64.MaxValue)
                    nRuleSizeInBytes = 0;
            }
            if (Opt.IsModDateLimitRulesCreated())
            {
                rModDateRule = Opt.GetModDateRule(filePath);
            }
           

            // we want to skip locked Outlook stuff during a backup
           if (GlobalOptions.m_aExcludeFileMask.Contains(fileInfo.Name.ToLower()))
                return;
            // After the global excluded-name check come the global path rules and the hidden and
            // system flags. Opt's own name, path and flag checks follow.
            if (GlobalOptions.IsPathExcluded(fileInfo.FullName, ExcludeRule.Folder))
                return;
            if (GlobalOptions.IsSkipHiddenItems() && ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                return;
            if (GlobalOptions.IsSkipSystemItems() && ((fileInfo.Attributes & FileAttributes.System) == FileAttributes.System))
                return;

            if (Opt.m_aExcludeFileMask.Contains(fileInfo.Name.ToLower()))
                return;
            if (Opt.IsPathExcluded(fileInfo.FullName, ExcludeRule.File))
                return;
            if (Opt.IsSkipHiddenItems() && ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                return;
            if (Opt.IsSkipSystemItems() && ((fileInfo.Attributes & FileAttributes.System) == FileAttributes.System))
                return;

            // Include mask is not empty
            if ((!string.IsNullOrEmpty(Opt._sIncludeRegexMask) && Opt.regexIncludeMatcher != null)
               || (!string.IsNullOrEmpty(Opt._sExcludeRegexMask) && Opt.regexExcludeMatcher != null)
               || (Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0)
               || (Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0))
            {
                // Each mask check returns on its own. Both regexes are matched against the full
                // path, and an include list holding ".*" accepts any extension.
                if (Opt._sIncludeRegexMask != null && Opt._sIncludeRegexMask.Length > 0 && Opt.regexIncludeMatcher != null && !Opt.regexIncludeMatcher.IsMatch(fileInfo.FullName))
                    return;
                if (Opt._sExcludeRegexMask != null && Opt._sExcludeRegexMask.Length > 0 && Opt.regexExcludeMatcher != null && Opt.regexExcludeMatcher.IsMatch(fileInfo.FullName))
                    return;

                if (Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0)
                {
                    if (!Opt.m_aIncludeExtMasks.Contains(".*") && !Opt.m_aIncludeExtMasks.Contains(fileInfo.Extension.ToLower()))
                        return;
                }

                if (Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0)
                {
                    // Here ".*" in the exclude list rejects every file. SearchDirectory instead
                    // compares that entry only as a literal extension.
                    if (Opt.m_aExcludeExtMasks.Contains(".*"))
                        return;
                    if (Opt.m_aExcludeExtMasks.Contains(fileInfo.Extension.ToLower()))
                        return;
                }
            }
            // Size Limits
            if (Opt.IsSizeLimitRulesCreated() && nRuleSizeInBytes > 0 && fileInfo.Length > nRuleSizeInBytes)
                return;
            // Date Limits
            if (Opt.IsModDateLimitRulesCreated() && rModDateRule > DateTime.MinValue && rModDateRule.CompareTo(fileInfo.LastWriteTime) >= 0)
                return;
            #region PRE_SELECTION RELATED
            // The arguments play the same roles as in SearchDirectory: IsScanned receives the
            // earlier sighting's cold-storage flag, and IsColdStorage only chooses the hash.
            Boolean IsScanned = false;
            Boolean IsColdStorage = Opt != null ? Opt.m_Invariant : false;
            // A repeat adds nothing to size or realSize. Cold-storage and OCR passes still send a
            // report as SearchDirectory does, and other types return silently.
            if (IsFileScanned(fileInfo.FullName, DataType,DataType == DataSelectionType.ColdStorage, ref IsScanned,IsColdStorage))
            {
                if (DataType == DataSelectionType.ColdStorage)
                {
                    if (!IsScanned)
                        ConflictedCSCount++;
                    Dictionary<string, string> dicSizes = new Dictionary<string, string>();
                    dicSizes.Add("Size", size.ToString());
                    dicSizes.Add("Type", DataType.ToString());
                    dicSizes.Add("RealSize", realSize.ToString());
                    if (DataType == DataSelectionType.ColdStorage)
                    {
                        dicSizes.Add("CountPlusOne", (NumberOfFiles).ToString());
                        dicSizes.Add("ConflictCount", ConflictedCSCount.ToString());
                        if (coldStorageSSType != DataSelectionType.INVALID)
                            dicSizes.Add("CSSType", ((int)coldStorageSSType).ToString());
                    }

                   _actionProgress(DalvoniaErrorCodes.Success, dicSizes);
                }
                else if (DataType == DataSelectionType.OCR && Opt.IsFileOCR(fileInfo.FullName))
                {
                    ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                    Dictionary<string, string> dicSizes = new Dictionary<string, string>();
                    dicSizes.Add("OCRSize", size.ToString());
                    dicSizes.Add("OCRCount", ConflictedCSCount.ToString());
                    dicSizes.Add("Type", DataType.ToString());
                    _actionProgress(DalvoniaErrorCodes.Success, dicSizes);
                }
                return;
            }
            #endregion

            // Found the file in scanned files database
            if (m_dicCachedDBRecords != null && m_dicCachedDBRecords != null && m_dicCachedDBRecords.Count > 0)
            {
                UInt64 nHash = (Opt != null && !Opt.m_Invariant) ? HashGenerator.sComputeHashForString(PathHelper.TrimLongPathSymbol(fileInfo.FullName)) : HashGenerator.sComputeHashForStringInvariant(PathHelper.TrimLongPathSymbol(fileInfo.FullName));
                try
                {
                    if (m_dicCachedDBRecords.ContainsKey(Convert.ToUInt64(nHash)))
                    {
                        VersioningInfo foundRecord = new VersioningInfo();
                        m_dicCachedDBRecords.TryGetValue(nHash, out foundRecord);
                        // Unchanged cached file: only realSize grows and NumberOfFiles stays the
                        // same, yet a progress report is still sent, and OCR files add their pages
                        // here too.
                        if (foundRecord.m_ModDate == fileInfo.LastWriteTime.ToUniversalTime())
                        {
                            realSize += fileInfo.Length;
                            
                           
                                Dictionary<string, string> dicSizes = new Dictionary<string, string>();
                                if (DataType != DataSelectionType.OCR)
                                    dicSizes.Add("Size", size.ToString());
                                dicSizes.Add("Type", DataType.ToString());
                                dicSizes.Add("RealSize", realSize.ToString());

                                if (DataType == DataSelectionType.ColdStorage)
                                {
                                    if (coldStorageSSType != DataSelectionType.INVALID)
                                        dicSizes.Add("CSSType", ((int)coldStorageSSType).ToString());
                                }
                                else if (DataType == DataSelectionType.OCR && Opt.IsFileOCR(fileInfo.FullName))
                                {
                                    ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                                    dicSizes.Add("OCRCount", ConflictedCSCount.ToString());
                                    dicSizes.Add("OCRSize", size.ToString());
                                }
                                 _actionProgress(DalvoniaErrorCodes.Success, dicSizes);
                                 dicSizes.Clear();
                            
                            return;
                        }
                    }

                }
                catch (Exception )
                {
                }
            }
            
            #region Size calculations modifications
            // If reading Length throws, both sizes stay as they were, but NumberOfFiles below
            // still grows by one.
            try
            {
                size += fileInfo.Length;
                realSize += fileInfo.Length;
            }
            catch
            {
            }
            #endregion
            NumberOfFiles += 1;
            Dictionary<string, string> dics = new Dictionary<string, string>();
            if (DataType != DataSelectionType.OCR)
                dics.Add("Size", size.ToString());
            dics.Add("Type", DataType.ToString());
            dics.Add("RealSize", realSize.ToString());

            if (DataType == DataSelectionType.ColdStorage)
            {
                dics.Add("CountPlusOne", (NumberOfFiles).ToString());
                dics.Add("ConflictCount", ConflictedCSCount.ToString());
                if (coldStorageSSType != DataSelectionType.INVALID)
                    dics.Add("CSSType", ((int)coldStorageSSType).ToString());
            }
            else if (DataType == DataSelectionType.OCR)
            {
                // A file in an OCR pass that lacks an OCR extension sends only Type and RealSize.
                if (Opt.IsFileOCR(fileInfo.FullName))
                {
                    ConflictedCSCount += PageCounter.GetInstance().GetPageCount(fileInfo.FullName);
                    dics.Add("OCRCount", ConflictedCSCount.ToString());
                    dics.Add("OCRSize", size.ToString());
                    dics.Add("CountPlusOneOCR", (NumberOfFiles).ToString());
                }
            }
            else
                dics.Add("CountPlusOneInstant", (NumberOfFiles).ToString());
            _actionProgress(DalvoniaErrorCodes.Success, dics);
            dics.Clear();
        }

        #endregion

        /// <summary>
        /// Formats a byte count with binary units, 1024 per step, and at most two decimals, using
        /// the current culture's decimal separator. Examples: 500 gives "500 B", 1536 gives "1.5
        /// KB", and 1048576 gives "1 MB".
        /// </summary>
        public static String ConvertSizeToString(UInt64 nSize)
        {
            string result;
            float reference;
            const ulong round = 1024;
            // The powers are computed as double and parsed back. 1024 to the second, third and
            // fourth power are exact in double, so the parsed limits are exact.
            ulong mb = UInt64.Parse(Math.Pow(round, 2).ToString());
            ulong gb = UInt64.Parse(Math.Pow(round, 3).ToString());
            ulong tb = UInt64.Parse(Math.Pow(round, 4).ToString());
            if (nSize >= tb)
            {
                // Float division keeps about seven significant digits, which is enough for the two
                // decimals shown.
                reference = (float)nSize / tb;
                result = String.Format("{0:0.##} TB", reference);
            }
            else if (nSize >= gb)
            {
                reference = (float)nSize / gb;
                result = String.Format("{0:0.##} GB", reference);
            }
            else if (nSize >= mb)
            {
                reference = (float)nSize / mb;
                result = String.Format("{0:0.##} MB", reference);
            }
            else if (nSize >= round)
            {
                reference = (float)nSize / round;
                result = String.Format("{0:0.##} KB", reference);
            }
            else
            {
                reference = nSize;


                // Below 1024 bytes the value is printed as a whole number.
                result = String.Format("{0} B", (long)reference);
            }
            return result;
        }

        /// <summary>
        /// Bit flags: FileFolder is File | Folder, which is 3. Invalid (255) marks a rule with no
        /// type, and AddGlobalRule rejects such rules. RemoveExcludedPath clears bits and drops a
        /// rule once it is left at 0.
        /// </summary>
        public enum ExcludeRule
        {
            File = 1,
            Folder = 2,
            FileFolder = 1 | 2,
            Invalid = 255
        }


        /// <summary>
        /// In IsPathExcluded, a MaskInclude rule leaves out files its masks do not match, while a
        /// MaskExclude rule leaves out the items its masks match.
        /// </summary>
        public enum MaskType
        {
            MaskInclude = 0,
            MaskExclude = 1
        }

        /// <summary>
        /// One path rule: its type bits, masks held as a regex and an extension list, include or
        /// exclude mode, whether it reaches subfolders, and date and size thresholds, where
        /// DateTime.MinValue and 0 mean none. A new instance is an exclude rule of Invalid type
        /// that includes subfolders.
        /// </summary>
        public class GlobalRuleObj
        {
            public String Path;
            public ExcludeRule RuleType;
            public List<string> ExtMasks;
            private String RegexMask;
            private Regex RuleMatch;
            public Scanner.MaskType maskType;
            public bool IncludeSubDir;
            public DateTime TimeRule;
            public long SizeRule;

            public GlobalRuleObj()
            {
            RuleType = ExcludeRule.Invalid;
            RegexMask = String.Empty;
            IncludeSubDir = true;
            Path = String.Empty;
            TimeRule = DateTime.MinValue;
            SizeRule = 0;
            maskType = Scanner.MaskType.MaskExclude;
            RuleMatch = null;
            ExtMasks = new List<string>();
            }

            /// <summary>
            /// False when no regex has been built, including after a mask that failed to compile in
            /// UpdateMask.
            /// </summary>
            public bool IsRegexRuleMatch(String sQuery)
            {
                if (RuleMatch == null)
                    return false;
                return RuleMatch.IsMatch(sQuery);
            }


            public Regex GetRegexRuleMatcher()
            {
                return RuleMatch;
            }
            /// <summary>
            /// Never returns null. RegexMask only ever holds String.Empty or a non-empty mask,
            /// which lets IsPathExcluded read Length without a null check.
            /// </summary>
            public String GetRegexMask()
            {
                if (!String.IsNullOrEmpty(RegexMask))
                    return RegexMask;
                return String.Empty;
            }
            private bool AddMask(String Mask, Scanner.MaskType type, bool isRegEx = false)
            {
                if (String.IsNullOrEmpty(Mask))
                    return false;
                bool bMadeRegEx = false;
                String stRegexResult;
                if (!isRegEx)
                {
                    bMadeRegEx = RegexMaker.MakeRegEx(Mask, out stRegexResult);
                }
                else
                {
                    bMadeRegEx = true;
                    stRegexResult = Mask;
                }
                if (!bMadeRegEx || (String.IsNullOrEmpty(stRegexResult)))
                    return false;
                // #5920        Update Rule.Mask
                //      we set the mask after being successfuly made in regex mode
                RegexMask = stRegexResult;
                RuleMatch = null;
                RuleMatch = new Regex(RegexMask);
                maskType = type;
                return true;
            }
            /// <summary>
            /// Appends a regex as an alternation and rebuilds the matcher. Example: mask "a" merged
            /// with "b" becomes "a|b". Null or empty input changes nothing.
            /// </summary>
            public void MergeMasks(String stMaskParam)
            {
                if (!String.IsNullOrEmpty(stMaskParam))
                {
                    new Regex(stMaskParam); // a mask that does not compile throws here, before this rule's own mask changes
                    if (RegexMask.Length > 0)
                    {
                        RegexMask += "|" + stMaskParam;
                    }
                    else
                    {
                        RegexMask = stMaskParam;
                    }
                    RuleMatch = null;
                    RuleMatch = new Regex(RegexMask);
                }
            }

            /// <summary>
            /// Appends the given extensions as they are, keeping duplicates; a null list throws
            /// from AddRange.
            /// </summary>
            public void UpdateMask(List<string> sExtensions)
            {
                ExtMasks.AddRange(sExtensions);
            }

            /// <summary>
            /// A regex is appended with "|" and recompiled. If the combined text fails to compile,
            /// the exception is swallowed and RuleMatch stays null while RegexMask keeps the text,
            /// so regex checks treat the rule as having no regex. Any other text becomes extensions
            /// through GenerateExtensionsList; for example, "*.PDF;*.doc" adds ".pdf" and ".doc".
            /// </summary>
            public void UpdateMask(String stMaskParam = null, bool isRegEx = false)
            {
                if (!String.IsNullOrEmpty(stMaskParam))
                {
                    if (isRegEx == true)
                    {
                        string stMask = stMaskParam;
                        if (!string.IsNullOrEmpty(stMask))
                        {
                            if (!string.IsNullOrEmpty(RegexMask))
                            {
                                RegexMask += "|";
                                RegexMask += stMask;
                            }
                            else
                            {
                                RegexMask = stMask;
                            }
                            try
                            {
                                RuleMatch = null;
                                RuleMatch = new Regex(RegexMask);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                        ExtMasks.AddRange(ScanOptions.GenerateExtensionsList(stMaskParam));
                    }
                }
            }
            /// <summary>
            /// Resets both kinds of mask and keeps the type, mode, subfolder flag and thresholds.
            /// </summary>
            public void ClearMasks()
            {
                RegexMask = String.Empty;
                RuleMatch = null;
                ExtMasks.Clear();
            }

        }


        /// <summary>
        /// Filter settings for one scan, plus three rule tables keyed by lower-cased paths:
        /// excluded or included paths with GlobalRuleObj values, size limits, and modification-date
        /// limits. Directory keys end with a separator, so the prefix comparison for "c:\data\"
        /// cannot match a sibling such as "c:\data2".
        /// </summary>
        public class ScanOptions
        {
            private System.Object lockO = new System.Object();

            public bool m_bSkipHidden;
            public bool m_bSkipSystem;
            public bool m_bIncludeSub;
            /// <summary>
            /// When false, IsPathExcluded excludes any path whose root is not among the local
            /// drives.
            /// </summary>
            public bool m_bAllowNonLocalDrives;
            /// <summary>
            /// Chooses the invariant path hash in the scan methods and turns on the
            /// _PlanMaximumFileSize check in IsPathExcluded.
            /// </summary>
            public bool m_Invariant;
            /// <summary>
            /// Lets SearchDirectory descend into junction targets; when false, reparse points are
            /// walked as ordinary folders.
            /// </summary>
            public bool m_followJunctions;
            /// <summary>
            /// Entries must be lower-cased and start with a dot to match IsFileOCR's comparison.
            /// The list is null until AddOCRRules runs, and IsFileOCR returns false while it is
            /// null.
            /// </summary>
            private List<String> _OCRExtensions;
            
            /// <summary>
            /// The regex file filters apply only when both the text and the compiled matcher are
            /// set; they match the full file path.
            /// </summary>
            public string _sIncludeRegexMask;
            public string _sExcludeRegexMask;
            public Regex regexIncludeMatcher;
            public Regex regexExcludeMatcher;
            /// <summary>
            /// Lower-cased extensions with a leading dot, where ".*" means any extension;
            /// CreateFileFilters fills them.
            /// </summary>
            public List<String> m_aIncludeExtMasks;
            public List<String> m_aExcludeExtMasks;
            /// <summary>
            /// Whole file names, compared with the lower-cased file name. CreateFileFilters moves
            /// exclude entries without a leading dot into this list.
            /// </summary>
            public List<String> m_aExcludeFileMask;
            /// <summary>
            /// Built with DepthComparer, which sets the order in which IsPathExcluded visits rules;
            /// the first rule that reaches a decision wins.
            /// </summary>
            private SortedDictionary<String, GlobalRuleObj> _dExcludedPaths;
            /// <summary>
            /// Both limit tables start empty in the constructor, so the size and date "Created"
            /// checks are true for every new instance.
            /// </summary>
            private SortedDictionary<String, long> _dSizeLimit;
            private SortedDictionary<String, DateTime> _dModDateLimit;
            /// <summary>
            /// 0 turns the check off; it applies only in invariant mode.
            /// </summary>
            public ulong _PlanMaximumFileSize;
            /// <summary>
            /// The local drive list loads on first use and is then kept, but an empty list is
            /// reloaded on each call.
            /// </summary>
            private bool _bIsLocalDrivesLoaded = false;
            private List<DriveInfo> localDrives = new List<DriveInfo>();
            /// <summary>
            /// m_Invariant and m_followJunctions start false, _PlanMaximumFileSize starts at 0 and
            /// _OCRExtensions starts null, so a new instance neither follows junctions nor treats
            /// any file as OCR.
            /// </summary>
            public ScanOptions()
            {
                m_bSkipHidden = false;
                m_bSkipSystem = false;
                m_bIncludeSub = true;
                m_bAllowNonLocalDrives = true;

                #region Masks Created
                _sIncludeRegexMask = String.Empty;
                _sExcludeRegexMask = String.Empty;
                m_aExcludeFileMask = new List<string>();
                m_aExcludeExtMasks = new List<string>();
                m_aIncludeExtMasks = new List<string>();
                regexIncludeMatcher = null;
                regexExcludeMatcher = null;
                // Creating pats list by default
                CreateExcludedPathsList();
                #endregion

                _dSizeLimit = new SortedDictionary<String, long>();
                _dModDateLimit = new SortedDictionary<String, DateTime>();
                _dExcludedPaths = new SortedDictionary<String, GlobalRuleObj>(new DepthComparer());
            }

            /// <summary>
            /// Creates the table when it is missing and otherwise empties it, so a call resets
            /// every date rule. A table created here orders its keys with DepthComparer.
            /// </summary>
            public void CreateModDateLimitRules()
            {
                if (_dModDateLimit == null)
                    _dModDateLimit = new SortedDictionary<String, DateTime>(new DepthComparer());
                else
                    ClearModDateLimitRules();
            }

            /// <summary>
            /// Same create-or-clear behaviour for size limits: a call always leaves an empty table.
            /// </summary>
            public void CreateSizeLimitRules()
            {
                if (_dSizeLimit == null)
                    _dSizeLimit = new SortedDictionary<String, long>(new DepthComparer());
                else
                    ClearSizeLimitRules();
            }

            public void CreateExcludedPathsList()
            {
                if (_dExcludedPaths == null)
                    _dExcludedPaths = new SortedDictionary<String, GlobalRuleObj>(new DepthComparer());
                else
                    ClearExcludedPathsList();
            }

            public void ClearSizeLimitRules()
            {
                _dSizeLimit.Clear();
            }
            public void ClearModDateLimitRules()
            {
                _dModDateLimit.Clear();
            }
            public void ClearExcludedPathsList()
            {
                _dExcludedPaths.Clear();
            }

            public bool IsExcludedPathsListInitialized()
            {
                return (_dExcludedPaths != null);
            }

            public bool IsSizeLimitRulesCreated()
            {
                return (_dSizeLimit != null);
            }

            public bool IsModDateLimitRulesCreated()
            {
                return (_dModDateLimit != null);
            }

            /// <summary>
            /// Turns the rule's path into a key: lower-cased, with "$ALL$" mapped to _GlobalGUID
            /// and a separator appended for folder rules. A new key gets a copy of the rule. On an
            /// existing key, an exclude rule arriving on an include rule is ignored. Otherwise type
            /// bits are OR-ed, regexes and extensions are appended, the subfolder flag comes from
            /// the new rule, and size and date are filled only where the old rule had none.
            /// </summary>
            public void AddGlobalRule(GlobalRuleObj Rule)
            {
                if (!IsExcludedPathsListInitialized())
                    return;
                // Rules without a path, or of Invalid type, are dropped without notice.
                if (String.IsNullOrEmpty(Rule.Path) || Rule.RuleType == ExcludeRule.Invalid)
                    return;
                
                String stPath = Rule.Path.ToLower();
                try
                {
                    // #7528        Global Regular expression exclusion bug
                    bool GlobalSymbol = false;
                    // Example: "$ALL$" in any case becomes the _GlobalGUID key with no separator
                    // added, while a folder rule for "C:\Folder" is stored under "c:\folder\".
                    if (String.Compare(stPath, "$ALL$", true) == 0)
                    {   
                        //lower-coasing is not possible if stPath changes to _GlobalGUID 
                        GlobalSymbol = true;
                        stPath = _GlobalGUID;
                    }
                    else if (((Rule.RuleType & ExcludeRule.Folder) == ExcludeRule.Folder) && (!stPath.EndsWith("\\")))
                    {
                        // case1:           Rule is a folder and we are in unregular expression mode ( c:\folder => c:\folder\)   
                        // if Rule is a dir (we can't check like before to check if it is a file due to type in regex mode)
                        stPath = AppendBS(stPath);
                    }
                    GlobalRuleObj old_Rule;

                    // Merging happens in place on the stored object. Type bits are OR-ed, so a
                    // File rule and a Folder rule on one key give FileFolder. A regex that fails
                    // to compile in MergeMasks throws into the catch below after the type bits
                    // have already been merged.
                    if (_dExcludedPaths.ContainsKey(stPath))// Path already exists
                    {
                        old_Rule = new GlobalRuleObj();
                        if (_dExcludedPaths.TryGetValue(stPath, out old_Rule))
                        {
                            // Finding type of masks | MaskInclude | MaskExclude
                            if (old_Rule.maskType == Scanner.MaskType.MaskExclude && Rule.maskType == Scanner.MaskType.MaskInclude)
                            {
                                //  if no extension masks and no size, date rules are available, overwrite it
                                if (Rule.ExtMasks.Count == 0 && old_Rule.ExtMasks.Count == 0)
                                {
                                    old_Rule.maskType = Rule.maskType;
                                }
                                //  if masks exist, overwrite for old masks.
                                //  if masks do not exist for the old but date, size rules exist then maintain old rules and return.
                                else if (Rule.ExtMasks.Count > 0 && old_Rule.ExtMasks.Count >= 0)
                                {
                                    // An include rule that carries extensions switches the old
                                    // exclude rule to include mode and replaces its extension
                                    // list.
                                    old_Rule.maskType = Rule.maskType;
                                    old_Rule.ExtMasks.Clear();
                                    old_Rule.ExtMasks.AddRange(Rule.ExtMasks);
                                }
                                //  if masks do not exist for this rule but exist for old rule then:
                                //  add only size and datetime rules (if not exist already) if available and then update the path
                                else if (Rule.ExtMasks.Count == 0 && old_Rule.ExtMasks.Count > 0)
                                {
                                    // An old rule that has extensions keeps them. Only missing
                                    // size and date thresholds are filled, and its mode, type,
                                    // regex and subfolder flag stay as they were.
                                    if (old_Rule.SizeRule == 0 && Rule.SizeRule > 0)
                                    {
                                        old_Rule.SizeRule = Rule.SizeRule;
                                    }

                                    if (old_Rule.TimeRule == DateTime.MinValue && Rule.TimeRule != DateTime.MinValue)
                                    {
                                        old_Rule.TimeRule = Rule.TimeRule;
                                    }
                                    // old_Rule is the stored object itself, so this assignment
                                    // keeps the same reference.
                                    _dExcludedPaths[stPath] = old_Rule;
                                    return;
                                }

                            }
                            else if (old_Rule.maskType == Scanner.MaskType.MaskInclude && Rule.maskType == Scanner.MaskType.MaskExclude)
                            {
                                // in case old rule is mask include and the new one comes with mask exclude we just won't accept it!
                                return;
                            }

                            //--------------------------------
                            // #6813 bug_fix
                            //--------------------------------

                             old_Rule.RuleType |= Rule.RuleType;
                            // Add our old mask to new mask
                             old_Rule.MergeMasks(Rule.GetRegexMask());

                            // Update the new extension masks with the old masks
                             old_Rule.UpdateMask(Rule.ExtMasks);

                            // recognizing include sub path
                            old_Rule.IncludeSubDir = Rule.IncludeSubDir;

                            //  if masks and rules for size,date don't exist for the old rule but exist for the new rule,
                            //  update the path with the date and size rule from the new rule. 
                            if (old_Rule.SizeRule == 0 && Rule.SizeRule > 0)
                            {
                                old_Rule.SizeRule = Rule.SizeRule;
                            }

                            if ( old_Rule.TimeRule==DateTime.MinValue && Rule.TimeRule != DateTime.MinValue)
                            {
                                old_Rule.TimeRule = Rule.TimeRule;
                            }

                            // update the new rule to the matched path
                            _dExcludedPaths[stPath] = old_Rule;
                        }
                        // Returns here even when TryGetValue fails, so an existing key never
                        // receives a replacement rule.
                        return;
                    }

                    // Path doesn't exists, new path to be added
                    GlobalRuleObj newRule = new GlobalRuleObj();
                    // A fresh object receives the caller's values, so later merges never change
                    // the caller's rule. Its Path stays empty unless the rule is global; lookups
                    // use the dictionary key.
                    newRule.RuleType = Rule.RuleType;
                    newRule.MergeMasks(Rule.GetRegexMask());

                        newRule.UpdateMask(Rule.ExtMasks);

                    // recognizing include sub path
                    newRule.IncludeSubDir = Rule.IncludeSubDir;
                    newRule.maskType = Rule.maskType;
                    newRule.TimeRule = Rule.TimeRule;
                    newRule.SizeRule = Rule.SizeRule;

                    // @bug_fix:    Path for all global rules must be set to _GlobalGUID  regardless of 
                    //              its initial "hardcoded" format value "$ALL$"
                    if (GlobalSymbol)  // we just want a global symbol
                        newRule.Path = _GlobalGUID;
                    
                    _dExcludedPaths[stPath] = newRule;
                    
                }
                catch 
                {
                    
                }
            }

            /// <summary>
            /// Keeps a copy of the list; a null argument throws from the List constructor.
            /// </summary>
            public void AddOCRRules(List<string> OCRExtensions)
            {
                _OCRExtensions = new List<string>(OCRExtensions);
            }

            /// <summary>
            /// Adds each rule in list order through AddGlobalRule, so later rules merge into
            /// earlier ones on the same key.
            /// </summary>
            public void AddGlobalRules(List<GlobalRuleObj> ExcludeRules)
            {
                if (ExcludeRules == null)
                    return;
                if (!IsExcludedPathsListInitialized())
                    return;

                foreach (GlobalRuleObj Rule in ExcludeRules)
                {
                     AddGlobalRule(Rule);
                }
            }

            /// <summary>
            /// Clears the given type bits from the rule stored at the normalized key and removes
            /// the entry once no bits remain. Example: FileFolder minus Folder leaves File, and
            /// removing File then deletes the rule. Nothing happens when the key is missing or the
            /// stored rule has none of the given bits.
            /// </summary>
            public void RemoveExcludedPath(String stPath, ExcludeRule Rule)
            {
                if (!IsExcludedPathsListInitialized())
                    return;
                if (String.IsNullOrEmpty(stPath))
                    return;

                String stPathKey = stPath.ToLower();
                try
                {
                    // Path class is not able to detect if its' a directory or a file. 
                    // For this reason if we have low case path without backslash at the end and the Rule is of a folder we can only check the .Path property directly
                    if (((Rule & ExcludeRule.Folder) == ExcludeRule.Folder) &&
                        (!stPathKey.EndsWith(Path.AltDirectorySeparatorChar.ToString())))
                    {
                        // Same normalization as AddGlobalRule for folder rules: "C:\Tmp" becomes
                        // "c:\tmp\".
                        stPathKey = AppendBS(stPathKey);
                    }
                    if (_dExcludedPaths.ContainsKey(stPathKey))
                    {
                        GlobalRuleObj RuleInfo = new GlobalRuleObj();
                        if (_dExcludedPaths.TryGetValue(stPathKey, out RuleInfo))
                        {
                            // Check to see if Rule type matches in the existing record.  Abort if missing
                            if ((RuleInfo.RuleType & Rule) == 0)
                                return;

                            RuleInfo.RuleType &= ~Rule; // remove from flag
                            if (RuleInfo.RuleType == ExcludeRule.Invalid || RuleInfo.RuleType == 0)
                                _dExcludedPaths.Remove(stPathKey);
                        }
                    }
                }
                catch
                {
                }
            }


            /// <summary>
            /// Stores a byte limit under the lower-cased path with a separator appended, or under
            /// _GlobalGUID when bGlobal is set. A later call for the same key replaces the value,
            /// and limits of 0 or less are ignored. Example: ("C:\Data", 1000) stores 1000 under
            /// "c:\data\".
            /// </summary>
            public void AddSizeRule(String stPath, long nSizeinBytes, bool bGlobal = false)
            {
                if (!IsSizeLimitRulesCreated())
                    return;
                if ((string.IsNullOrEmpty(stPath) && !bGlobal) || nSizeinBytes <= 0)
                    return;

                String stPathKey = bGlobal ? _GlobalGUID : stPath.ToLower();
                try
                {
                    if (!bGlobal)
                        stPathKey = AppendBS(stPathKey);

                    if (_dSizeLimit.ContainsKey(stPathKey))
                    {
                        _dSizeLimit[stPathKey] = nSizeinBytes;
                    }
                    else
                    {
                        _dSizeLimit.Add(stPathKey, nSizeinBytes);
                    }

                }
                catch
                {
                }
            }

            /// <summary>
            /// Removes the entry under the same key AddSizeRule builds; a missing key does nothing.
            /// </summary>
            public void RemoveSizeRule(String stPath, bool bGlobal = false)
            {
                if (!IsSizeLimitRulesCreated())
                    return;
                if ((string.IsNullOrEmpty(stPath) && !bGlobal))
                    return;

                String stPathKey = bGlobal ? _GlobalGUID : stPath.ToLower();
                try
                {
                    if (!bGlobal)
                        stPathKey = AppendBS(stPathKey);

                    _dSizeLimit.Remove(stPathKey);
                }
                catch
                {
                }
            }




            /// <summary>
            /// Uses the same key rules as AddSizeRule. DateTime.MinValue is rejected because the
            /// readers take it to mean no rule.
            /// </summary>
            public void AddModDateRule(String stPath, DateTime nModDate, bool bGlobal = false)
            {
                if (!IsModDateLimitRulesCreated())
                    return;
                if ((string.IsNullOrEmpty(stPath) && !bGlobal) || nModDate <= DateTime.MinValue)
                    return;

                String stPathKey = bGlobal ? _GlobalGUID : stPath.ToLower();
                try
                {
                    if (!bGlobal)
                        stPathKey = AppendBS(stPathKey);

                    if (_dModDateLimit.ContainsKey(stPathKey))
                    {
                        _dModDateLimit[stPathKey] = nModDate;
                    }
                    else
                    {
                        _dModDateLimit.Add(stPathKey, nModDate);
                    }

                }
                catch
                {
                }
            }

            /// <summary>
            /// Removes the entry under the same key AddModDateRule builds.
            /// </summary>
            public void RemoveModDateRule(String stPath, bool bGlobal = false)
            {
                if (!IsModDateLimitRulesCreated())
                    return;
                if (string.IsNullOrEmpty(stPath) && !bGlobal)
                    return;

                String stPathKey = bGlobal ? _GlobalGUID : stPath.ToLower();
                try
                {
                    if (!bGlobal)
                        stPathKey = AppendBS(stPathKey);

                    _dModDateLimit.Remove(stPathKey);
                }
                catch
                {
                }
            }


            /// <summary>
            /// Returns false and leaves the lists untouched when both mask strings are empty. A
            /// non-empty include string replaces m_aIncludeExtMasks. A non-empty exclude string
            /// replaces m_aExcludeExtMasks, and its entries without a leading dot then move to
            /// m_aExcludeFileMask. Example: exclude "*.tmp;cache.lock" leaves [".tmp"] and adds
            /// "cache.lock" to the name list.
            /// </summary>
            public bool CreateFileFilters(String stIncludeMasks = null, String stExcludeMasks = null)
            {
                if (String.IsNullOrEmpty(stIncludeMasks) && String.IsNullOrEmpty(stExcludeMasks))
                    return false;
                // Create regular exclude masks.

                if (!String.IsNullOrEmpty(stIncludeMasks))
                {
                    /// Handling double mask mode
                    /// Ex. 
                    /// in                  EX.    PDF,DOC; PDF;
                    /// ex                   --       ;PDF
                    /// final out           EX.     DOC;
                    
                    FilterExcludedExtensions(stIncludeMasks, stExcludeMasks);
                    m_aIncludeExtMasks = GenerateExtensionsList(stIncludeMasks);
                }
                if (!String.IsNullOrEmpty(stExcludeMasks))
                {
                    m_aExcludeExtMasks = GenerateExtensionsList(stExcludeMasks);
                    GenerateExcludedFileNamesList();
                }
                return true;
            }

            /// <summary>
            /// Moves each entry that does not start with a dot from the extension list to the
            /// file-name list. The index steps back after each removal, so the entry that slides
            /// into its place is examined too. Example: [".tmp", "a.db", ".log"] leaves [".tmp",
            /// ".log"] and adds "a.db".
            /// </summary>
            private void GenerateExcludedFileNamesList()
            {
                for (int i = 0; i < m_aExcludeExtMasks.Count; i++)
                {
                    if (!String.IsNullOrEmpty(m_aExcludeExtMasks[i]) && m_aExcludeExtMasks[i].IndexOf('.') != 0)
                    {
                        m_aExcludeFileMask.Add(m_aExcludeExtMasks[i]);
                        m_aExcludeExtMasks.Remove(m_aExcludeExtMasks[i]);
                        i--;
                    }
                }
            }

            /// <summary>
            /// Compares the trimmed, lower-cased extension with _OCRExtensions; any exception,
            /// including one from a null list, gives false.
            /// </summary>
            public bool IsFileOCR(string path)
            {
                try
                {
                    var info = new ZlpFileInfo(path);
                    if (_OCRExtensions.Contains(info.Extension.ToLower().Trim()))
                            return true;
                }
                catch(Exception)
                {
                }

                return false;
            }

            /// <summary>
            /// Returns true when the path should be left out. It checks non-local drives when those
            /// are disallowed, then the plan size limit for files, then the rules in table order. A
            /// folder, meaning Rule includes Folder, is matched with a trailing separator. A rule
            /// that matches but decides nothing passes to the next one, and no decision means the
            /// path is included.
            /// </summary>
            public bool IsPathExcluded(String stPath, ExcludeRule Rule, bool bInclusionRulePassed = true)
            {
                try
                {
                    if (!IsDriveTypeIncluded(stPath))
                        return true;

                    if (!IsExcludedPathsListInitialized())
                        return false;
                    bool isFolder = false;
                    String stPathKey = stPath.ToLower();

                    if ((Rule & ExcludeRule.Folder) == ExcludeRule.Folder)
                    {
                        isFolder = true; // It's folder
                        stPathKey = AppendBS(stPathKey);
                    }
                    // Applies only to file checks in invariant mode with a positive limit, on an
                    // existing path of at most 32000 characters. A larger file is logged and
                    // excluded before any rule is read.
                    if (m_Invariant && this._PlanMaximumFileSize > 0 && isFolder == false && stPathKey.Length <= 32000 && ZlpIOHelper.FileExists(stPathKey) && (ulong)new ZlpFileInfo(stPathKey).Length > _PlanMaximumFileSize)
                    {
                        //Log the file path
                        LanreNor.Logger.DrivesLogger.Instance.WriteLog("File Size is greater than Plan Maximum File Size: " + stPath);
                        return true;
                    }
                    // A rule applies when its key is a prefix of the path and either it is a
                    // Folder-only rule or the key is the whole path; a global Folder rule also
                    // applies. Folder rules therefore reach everything beneath them, while file or
                    // mixed rules reach only their exact key. Example: "c:\tmp\" as Folder matches
                    // "c:\tmp\a.txt", but as FileFolder it matches only "c:\tmp\".
                    foreach (KeyValuePair<String, GlobalRuleObj> pair in _dExcludedPaths)
                    {
                        // if base(Excluded) Path matches  [ c:\path  vs  c:\path\path\fields]  OR base path == _GlobalGUID (global item)
                        if (((String.Compare(pair.Key, 0, stPathKey, 0, pair.Key.Length, true) == 0) && (((pair.Value.RuleType) | ExcludeRule.Folder) == ExcludeRule.Folder || pair.Key.Length == stPathKey.Length)) //rules of sub folders and exact path
                            || (Scanner.IsGlobalRule(pair.Key) && (((pair.Value.RuleType) | ExcludeRule.Folder) == ExcludeRule.Folder))) // $All folders
                        {
                            // For paths that contain "desktop", the matching rule key and its date
                            // are written to the drives log.
                            if (stPathKey.Contains("desktop"))
                            {
                                LanreNor.Logger.DrivesLogger.Instance.WriteLog("Path: " + stPathKey);
                                LanreNor.Logger.DrivesLogger.Instance.WriteLog("Match Rule: " + pair.Key);
                                LanreNor.Logger.DrivesLogger.Instance.WriteLog("Rule Date: " + pair.Value.TimeRule.ToString());
                            }
                            if (pair.Value.RuleType != ExcludeRule.Invalid)
                            {
                                // The extension comes from the lower-cased key, so extension masks
                                // must be lower-case to match.
                                String strFileExtension = ZlpPathHelper.GetExtension(stPathKey);
                                bool bIsSizeRule = false;
                                bool bIsDateRule = false;
                                if (pair.Value.TimeRule > DateTime.MinValue)
                                    bIsDateRule = true;
                                if (pair.Value.SizeRule > 0)
                                    bIsSizeRule = true;
                                
                                // Datetime rule and Size rule
                                if (isFolder == false && stPathKey.Length <= 32000)
                                {
                                    // File-only checks: a date rule excludes files last written
                                    // before TimeRule, a size rule excludes files larger than
                                    // SizeRule, and an include rule excludes files that its regex
                                    // or extension list does not match. Folders skip all of these
                                    // checks.
                                    ZlpFileInfo fileInfo = new ZlpFileInfo(stPathKey);
                                    if (bIsDateRule)
                                    {
                                        LanreNor.Logger.DrivesLogger.Instance.WriteLog("File Modifiaction Date: " + fileInfo.LastWriteTime);                                        
                                        if (fileInfo.LastWriteTime < pair.Value.TimeRule)
                                        {
                                            LanreNor.Logger.DrivesLogger.Instance.WriteLog("File: " + stPathKey + " is excluded by date rule");
                                            return true;
                                        }
                                    }

                                    if (bIsSizeRule)
                                    {
                                        // in case sizeRule exists and it's  filesize < SizeRule then continue to the next step  else error
                                        if (fileInfo.Length > pair.Value.SizeRule)
                                        {
                                            return true;
                                        }
                                    }
                                    // Include mode tests the regex against the lower-cased key,
                                    // while the mask section below tests it against the path as
                                    // passed in.
                                    if (pair.Value.maskType == MaskType.MaskInclude)
                                    {
                                        // if regex exists in rule and doesn't match current path then skip this rule  Ex. ".*\\*\.mp3|.*\*\.jpg" | c:\test.txt
                                        if (pair.Value.GetRegexMask() != null && pair.Value.GetRegexMask().Length > 0 &&
                                            pair.Value.GetRegexRuleMatcher() != null && !pair.Value.IsRegexRuleMatch(stPathKey))
                                        {
                                            return true;
                                        }
                                        // for mask include, include only the mentioned extension masks.
                                        if (pair.Value.ExtMasks != null && pair.Value.ExtMasks.Count > 0 &&
                                            !pair.Value.ExtMasks.Contains(strFileExtension) && !pair.Value.ExtMasks.Contains(@".*"))
                                        {
                                            return true;
                                        }
                                    }
                                }


                                // Regular expression mask or extension masks are set
                                if ((pair.Value.GetRegexMask().Length > 0 && pair.Value.GetRegexRuleMatcher() != null)
                                    || (pair.Value.ExtMasks.Count > 0))
                                {
                                    // Rules with masks never decide for folders; the loop moves on
                                    // to the next rule.
                                    if (isFolder) // Folders can't pass this section. Only files!
                                        continue;

                                    // Regular expression mask that have been created.
                                    if (pair.Value.GetRegexMask().Length > 0 &&
                                           pair.Value.GetRegexRuleMatcher() != null &&
                                           pair.Value.IsRegexRuleMatch(stPath))
                                    {
                          
                                        // With subfolders on, a key that is a prefix of the path
                                        // and shares type bits with Rule decides by mask mode:
                                        // exclude gives true, include gives false. A global rule
                                        // also decides, and any other rule is passed over.
                                        if (pair.Value.IncludeSubDir)
                                        {
                                            // this is for files and sub dirs which have this Path among its parents
                                            if (string.Compare(pair.Key, 0, stPathKey, 0, pair.Key.Length, true) == 0 &&
                                                (Rule & pair.Value.RuleType) != ExcludeRule.Invalid)
                                            {
                                                if (pair.Value.maskType == MaskType.MaskExclude)
                                                    return true;
                                                else
                                                    return false;
                                            }
                                            if (String.Compare(pair.Key, _GlobalGUID, true) != 0)
                                                continue;
                                            else
                                            {
                                                if (pair.Value.maskType == MaskType.MaskExclude)
                                                    return true;
                                                else
                                                    return false;
                                            }
                                        }
                                        else
                                        {
                                            // Without subfolders, the key must equal the path
                                            // itself.
                                            if (String.Compare(pair.Key, stPathKey, true) != 0)
                                                continue;
                                            else
                                            {
                                                if (pair.Value.maskType == MaskType.MaskExclude)
                                                    return true;
                                                else
                                                    return false;
                                            }
                                        }
                                    }
                                    // No regular expression match, work with the extension masks.
                                    else
                                    {
                                        // The extension branch applies when the file's extension
                                        // or ".*" is in the list; otherwise the rule is passed
                                        // over.
                                        if (pair.Value.ExtMasks.Count > 0 && (pair.Value.ExtMasks.Contains(strFileExtension) || pair.Value.ExtMasks.Contains(@".*")))
                                        {
                                            if (pair.Value.IncludeSubDir)
                                            {
                                                // this is for files and sub dirs which have this Path among its parents
                                                if (string.Compare(pair.Key, 0, stPathKey, 0, pair.Key.Length, true) == 0 &&
                                                    (Rule & pair.Value.RuleType) != ExcludeRule.Invalid)
                                                {
                                                    if (pair.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                                if (String.Compare(pair.Key, _GlobalGUID, true) != 0)
                                                    continue;
                                                else
                                                {
                                                    if (pair.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                            }
                                            else
                                            {
                                                // Without subfolders, the file's parent folder must
                                                // equal the key. Example: rule "c:\docs\" with
                                                // [".pdf"] decides for "c:\docs\a.pdf" but not for
                                                // "c:\docs\x\a.pdf".
                                                string filePath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(stPathKey);

                                                filePath = AppendBS(filePath);
                                                if (String.Compare(pair.Key, filePath, true) != 0)
                                                    continue;
                                                else
                                                {
                                                    if (pair.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                            }
                                        }
                                    }

                                    continue; // Not match with this Rule
                                }

                                // if size and date rules do not exist and we are not matching any masks
                                if (!bIsSizeRule && !bIsDateRule)
                                {
                                    // both File Folder, Folder and both false
                                    // Does this rule refer to the file or is the rule subfolder is FALSE and we're checking a folder
                                    if (((!isFolder) && (pair.Value.RuleType & ExcludeRule.File) == ExcludeRule.File) ||
                                        ((!pair.Value.IncludeSubDir) & isFolder))
                                    {
                                        // it's matching another file
                                        if (String.Compare(pair.Key, stPathKey, true) == 0)
                                        {
                                            // #5947        Rule does not match exact path
                                            // returning result constantly if match was found!
                                            return pair.Value.maskType == MaskType.MaskExclude;
                                        }
                                    }


                                    // this is for files and sub dirs which have this Path among its parents
                                    if (!bInclusionRulePassed)
                                    {
                                        // With bInclusionRulePassed false, any exclude rule whose
                                        // key is a prefix of the path and shares a type bit
                                        // excludes it; otherwise the rule is passed over.
                                        if (String.Compare(pair.Key, 0, stPathKey, 0, pair.Key.Length, true) == 0 &&
                                            (Rule & pair.Value.RuleType) != ExcludeRule.Invalid &&
                                            pair.Value.maskType == MaskType.MaskExclude)
                                        {
                                            return true;
                                        }
                                        continue;
                                    }

                                    //this is for files and folders and in case regex rule all files and folders for single rules
                                    if (String.Compare(pair.Key, 0, stPathKey, 0, stPathKey.Length, true) == 0 &&
                                        (Rule & pair.Value.RuleType) != ExcludeRule.Invalid &&
                                        pair.Value.maskType == MaskType.MaskExclude)
                                    {
                                        // The test above compares only the first path-length
                                        // characters of the key. Since the key is already a prefix
                                        // of the path, it passes only when the two are equal, so a
                                        // plain exclude rule matches its own folder, and
                                        // SearchDirectory then never enters that folder.
                                        return true;
                                    }
                                }
                            }
                        }// end of if path contains Key
                    }// end of for ech
                    // Reached when no rule decided. For example, a rule that carries only size or
                    // date thresholds decides nothing for a path that passes them.
                    return false; // scan indicates that it's ok, not found in the list of excluded paths
                }
                catch (Exception)
                {
                    // cache the issue if exists while scanning against a massive filename list
                    // i.e windows/system32 folder with all dll's and tons of external named files
                    return (stPath.Length <= 32000);
                }
            }


            /// <summary>
            /// Returns the smallest limit among keys that are a prefix of the lower-cased path, or
            /// 0 when none matches or no table exists. Example: "c:\" at 5000 and "c:\data\" at
            /// 1000 give 1000 for "c:\data\x\" and 0 for "d:\x".
            /// </summary>
            public long GetSizeRule(String stDirPath)
            {
                if (!IsSizeLimitRulesCreated())
                    return 0;

                String stPathKey = stDirPath.ToLower();
                long nSizeinBytes = long.MaxValue;

                foreach (KeyValuePair<String, long> pair in _dSizeLimit)
                {
                    if (String.Compare(pair.Key, 0, stPathKey, 0, pair.Key.Length, true) == 0)
                    {
                        nSizeinBytes = Math.Min(nSizeinBytes, pair.Value);
                    }
                }
                if (nSizeinBytes == long.MaxValue) nSizeinBytes = 0;
                return nSizeinBytes;
            }

            /// <summary>
            /// Returns the latest date among keys that are a prefix of the path, so the strictest
            /// cutoff wins; returns DateTime.MinValue when none matches or no table exists.
            /// </summary>
            public DateTime GetModDateRule(String stDirPath)
            {
                if (!IsModDateLimitRulesCreated())
                    return DateTime.MinValue;

                String stPathKey = stDirPath.ToLower();
                DateTime rModDate = DateTime.MinValue;

                foreach (KeyValuePair<String, DateTime> pair in _dModDateLimit)
                {
                    if (String.Compare(pair.Key, 0, stPathKey, 0, pair.Key.Length, true) == 0)
                    {
                        rModDate = rModDate.CompareTo(pair.Value) > 0 ? rModDate : pair.Value;
                    }
                }
                return rModDate;
            }

            public bool IsSkipHiddenItems()
            {
                return m_bSkipHidden;
            }
            public bool IsDriveTypeIncluded(String path)
            {
                if (m_bAllowNonLocalDrives)
                    return true;
                return IsDriveLocal(path);
            }

            /// <summary>
            /// Loads the local drive list on first use, and again whenever it is empty. It then
            /// compares the path's root plus a separator with each drive name, ignoring case. A
            /// root that cannot be read counts as not local.
            /// </summary>
            public bool IsDriveLocal(String path)
            {
                if (!_bIsLocalDrivesLoaded || localDrives.Count == 0)
                {
                    localDrives = LocalDrivesDetection.GetLocalDrives();
                    _bIsLocalDrivesLoaded = true;
                }

                
                String sRootPath;
                try
                {
                    sRootPath = ZlpPathHelper.GetPathRoot(path) + Path.DirectorySeparatorChar;
                }
                catch (Exception)
                {
                    return false;   // for mapped network drives            
                }
                foreach (DriveInfo sDrive in localDrives)
                {
                    if (String.Compare(sRootPath, sDrive.Name, true) == 0)
                        return true;

                }

                return false;
            }

            public bool IsSkipSystemItems()
            {
                return m_bSkipSystem;
            }

            public bool IsIncludeSubDir()
            {
                return m_bIncludeSub;
            }

            #region Helper functions
            /// <summary>
            /// Null or empty input comes back unchanged. Example: "c:\data" becomes "c:\data\",
            /// while "c:\data\" stays as it is.
            /// </summary>
            private string AppendBS(String stPath)
            {
                if (String.IsNullOrEmpty(stPath)) return stPath;
                if (!stPath.EndsWith(Path.DirectorySeparatorChar.ToString())) stPath += Path.DirectorySeparatorChar;
                return stPath;
            }
            /// <summary>
            /// Turns a mask string into lower-cased extension entries: spaces are removed, "*."
            /// becomes ".", trailing semicolons are dropped, and the text is split on ";" with
            /// empty entries removed. Example: "*.PDF; *.Doc;;" gives [".pdf", ".doc"], and "*.*"
            /// gives [".*"], the any-extension entry. Returns null for null or empty input.
            /// </summary>
            public static List<string> GenerateExtensionsList(String stPattern)
            {
                if (String.IsNullOrEmpty(stPattern)) 
                    return null;
                
                stPattern = stPattern.Replace(" ", "");
                stPattern = stPattern.Replace("*.", ".");
                stPattern = TrimTrailingSemiColon(stPattern);
                String[] exts = stPattern.ToLower().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<String> result = new List<String>(exts.Length);
                result.AddRange(exts);
                return result;                
            }

            /// <summary>
            /// Counts the trailing ';' and ' ' characters from the end and cuts them off. Example:
            /// "a;b; ;" becomes "a;b".
            /// </summary>
            private static string TrimTrailingSemiColon(string value)
            {
                int length = 0;
                for (int i = value.Length - 1; i >= 0; i--)
                {
                    char c = value[i];
                    if (c != ';' && c != ' ')
                        break;
                    length++;
                }

                if (length > 0)
                {
                    return value.Substring(0, value.Length - length);
                }
                else
                    return value;
            }

            /// Handling double mask mode  (cpec: MSD_1.0_0213)
            /// Ex. 
            /// in                  EX.    PDF,DOC; PDF;
            /// ex                   --       ;PDF
            /// final out           EX.     DOC;
            /// 
            private String FilterExcludedExtensions(String stPattern, String stExcludePatten)
            {
                // Exclude entries are lower-cased and removed from the include text only where
                // they are followed by ";", with case compared exactly. Example: include
                // "mp3;wav;ogg;" with exclude "WAV" gives "mp3;ogg;".
                if (String.IsNullOrEmpty(stExcludePatten) || String.IsNullOrEmpty(stPattern)) 
                    return stPattern;

                String fltStr = stPattern;
                fltStr.TrimEnd(new char[]{';'});


                String[] Extensions = stExcludePatten.ToLower().Split(new char[]{';'});
                List<String> matchIgnores = new List<String>(Extensions.Length);
                matchIgnores.AddRange(Extensions);
                foreach (String extension in matchIgnores)
                {
                    if (!String.IsNullOrEmpty(extension))
                    {
                        String extensionHash = extension + ";";
                        fltStr = fltStr.Replace(extensionHash,"");
                    }
                }
                return fltStr;
            }
            #endregion
        }
    }
}
