/*
 * Pairs deleted-file records with newly created files to detect renames. A created file that still
 * exists matches a deleted one when the two paths have the same depth and differ in exactly one
 * segment, and the size and last-write time are equal. Each match is recorded, the overlay state
 * is copied to the new path, and both entries leave their lists. vDetectRenamedFolder then groups
 * matches by parent folder and folds a group into one folder rename when it covers every file now
 * in the new folder. The static bCancle flag, set by FilesPopulator.Cancel, stops matching early.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using ZetaLongPaths;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;
using GenieLog;

namespace Dalvonia.BackupManager
{
    #region REnamed OBjcet

    /// <summary>
    /// Holds a rename with a hit count and its first and last times. The elapsed-seconds properties
    /// measure against UtcNow and truncate, so the stored times must be UTC; for example, 90.7
    /// seconds gives 90.
    /// </summary>
    public class RenameObject
    {
        public RenamedPath renamedPath { get; set; }
        public DateTime lastRenameTime { get; set; }
        public int HitsDetected { get; set; }
        public DateTime firstRenameTime { get; set; }
        public int SecondsSinceFirstRename
        {
            get { return (int)(DateTime.UtcNow - firstRenameTime).TotalSeconds; }
        }
        public int SecondsSinceLastRename
        {
            get { return (int)(DateTime.UtcNow - lastRenameTime).TotalSeconds; }
        }
    }

    public class RenamedPath
    {
        public string sOldFilePath;
        public string sNewFilePath;
        public DateTime RenameTime { get; set; }

        /// <summary>
        /// Hash and equality use only sNewFilePath, compared ordinally and case-sensitively. Two
        /// renames to the same new path are therefore equal whatever their old paths, and
        /// vDetectRenamedFolder relies on this to group by new parent folder.
        /// </summary>
        public override int GetHashCode()
        {
            if (sNewFilePath == null)
                return 0;
            return sNewFilePath.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            RenamedPath oRenamedPath = obj as RenamedPath;

            if (oRenamedPath != null)
                return oRenamedPath.sNewFilePath == this.sNewFilePath;

            return false;
        }

    }

    /// <summary>
    /// Orders renames by the depth of the new path, shallowest first.
    /// </summary>
    public class DepthComparer : IComparer<RenamedPath>
    {
        public int Compare(RenamedPath a, RenamedPath b)
        {            
            int aDepth = CountSlashes(a.sNewFilePath);
            int bDepth = CountSlashes(b.sNewFilePath);
            return aDepth.CompareTo(bDepth);
        }

        public int CountSlashes(string sPath)
        {
            int nCountSlashes = 0;
            // The last character is not checked, so a trailing separator is not counted: C:\a\b\
            // gives 2, the same as C:\a\b.
            for (int i = 0; i < sPath.Length - 1; i++)
            {
                if (sPath[i] == '/' || sPath[i] == '\\')
                {
                    nCountSlashes++;
                }
            }
            return nCountSlashes;
        }
    }

    #endregion

    class RenamedFilesDetector
    {
        /// <summary>
        /// Matches accumulate across calls on the same instance, and every call returns this same
        /// list.
        /// </summary>
        List<RenamedPath> lstRenamedFiles = new List<RenamedPath>();
        
        /// <summary>
        /// Static, so FilesPopulator.Cancel sets it for every detector; this class only reads it.
        /// </summary>
        public static bool bCancle = false;

        public List<RenamedPath> lstGetRenamedFilesList(List<DeletedFile> lstDeletedFiles, BackupList lstCreatedFiles)
        {
            // Iterates over a copy so entries can be removed from the backup list during the loop.
            foreach (string sCreatedFile in lstCreatedFiles.lstGetCopyOfList())
            {
                ZlpFileInfo fCreatedFileInfo = new ZlpFileInfo(sCreatedFile);
                if (fCreatedFileInfo.Exists)
                {
                    for (int nDFCount = 0; nDFCount < lstDeletedFiles.Count; nDFCount++)
                    {
                        DeletedFile oDeletedFile = lstDeletedFiles[nDFCount];
                        // A candidate must have the same depth and differ in exactly one path
                        // segment.
                        if (bIsOneSubRootOfPathChanged(oDeletedFile.sFilePath, fCreatedFileInfo.FullName.ToLower())) // one sub root directory is changed
                        {
                            // Size and last-write time must both match. The deleted record holds
                            // the time as a UTC Windows file time, the value ToFileTimeUtc
                            // returns.
                            if (oDeletedFile.lUnCompressedSize == fCreatedFileInfo.Length)
                                if (oDeletedFile.lModificationDate == fCreatedFileInfo.LastWriteTime.ToFileTimeUtc())
                                {
                                    RenamedPath oRenamedPath = new RenamedPath();
                                    oRenamedPath.sOldFilePath = oDeletedFile.sFilePath;
                                    oRenamedPath.sNewFilePath = fCreatedFileInfo.FullName;                                                                        
                                    lstRenamedFiles.Add(oRenamedPath);
                                    if (CoreStaticMembers.oIconOverlayhandler != null)
                                    {
                                        try
                                        {
                                            
                                         // The new path takes on the overlay state of the old
                                         // path; overlay failures are ignored so detection
                                         // continues.
                                         IconOverLyStatus enumCurrentState =CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oRenamedPath.sOldFilePath );
                                         CoreStaticMembers.ologger.LogToFile("Renamed files Detected While Scannig  ..... Renamed file .... Old file Path State ::: " + enumCurrentState.ToString(), LogActionStatus.Success, LogActionType.Unknown);
                                         CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oRenamedPath.sNewFilePath, enumCurrentState);
                                        }
                                        catch (Exception) { }
                                    }

                                    CoreStaticMembers.ologger.LogToFile("Renamed files Detected While Scannig ... Old FileName : " + oRenamedPath.sOldFilePath + " New FileName :" + oRenamedPath.sNewFilePath, LogActionStatus.Success, LogActionType.Unknown);

                                    // Decrementing keeps the index on the element that moved into
                                    // the removed slot.
                                    lstDeletedFiles.RemoveAt(nDFCount);
                                    nDFCount--;
                                    // remove from created list, copy should be ignored since files equal. there was a renamed. now unames folder were created.
                                    lstCreatedFiles.eventWaitForBulkProcessing.WaitOne();

                                    // The preceding wait blocks until the backup list's
                                    // bulk-processing event is signaled, and only then is the
                                    // created file dropped.
                                    lstCreatedFiles.RemoveEntry(fCreatedFileInfo);
                                }
                            // Pauses 10 ms after every candidate with one changed segment, whether
                            // it matched or not.
                            System.Threading.Thread.Sleep(10);
                        }
                        // Checked after each deleted record; cancelling returns the matches found
                        // so far.
                        if (bCancle)
                        {
                            return lstRenamedFiles;
                        }
                    }
                }
            }
            return lstRenamedFiles;
        }
        /// <summary>
        /// Returns folder renames first, then the file renames that were not folded in. Collapsed
        /// entries are also removed from the caller's list.
        /// </summary>
        public List<RenamedPath> vDetectRenamedFolder(List<RenamedPath> lstInputRenamedFiles) 
        {
            List<RenamedPath> lstRenamedFolders = new List<RenamedPath>();
            Dictionary<RenamedPath, List<RenamedPath>> dicRenamedFiles = new Dictionary<RenamedPath, List<RenamedPath>>(); //key: RenamedPath object with folder path as FilePath, Value: renamedpath involed in key.
            foreach (RenamedPath oRenamedPath in lstInputRenamedFiles)
            {
                // The key compares by new parent only. Files that reach one new folder from
                // different old folders therefore share a group, and the key keeps the old parent
                // of the first one.
                RenamedPath tmpOldPath = new RenamedPath();
                tmpOldPath.sNewFilePath = ZlpPathHelper.GetParentPath(oRenamedPath.sNewFilePath).ToString();
                tmpOldPath.sOldFilePath = ZlpPathHelper.GetParentPath(oRenamedPath.sOldFilePath).ToString();
                // Folder entries get the current time, while file entries from
                // lstGetRenamedFilesList keep the default RenameTime, DateTime.MinValue.
                tmpOldPath.RenameTime = DateTime.UtcNow;
                if (!dicRenamedFiles.ContainsKey(tmpOldPath))
                {
                    List<RenamedPath> renameList = new List<RenamedPath>();
                    if (!renameList.Contains(oRenamedPath))
                    {
                        renameList.Add(oRenamedPath);
                    }
                    dicRenamedFiles.Add(tmpOldPath, renameList);
                }
                else
                {
                    dicRenamedFiles[tmpOldPath].Add(oRenamedPath);
                }
            }
            bool bAllFiles = false;
            foreach (RenamedPath oKeyPair in dicRenamedFiles.Keys)
            {
                // Only files are listed, so subfolders of the new folder do not count against the
                // group.
                ZlpFileInfo[] allFilesInNewPath = ZlpIOHelper.GetFiles(oKeyPair.sNewFilePath, "*.*");
                List<string> tmplist = new List<string>();

                foreach (ZlpFileInfo oFilesInNewPath in allFilesInNewPath)
                {
                    tmplist.Add(oFilesInNewPath.FullName);
                }
                string[] allFilePath = tmplist.ToArray();
                List<RenamedPath> oTemp = dicRenamedFiles[oKeyPair];
                bAllFiles = true;


                // For example, if the new folder holds a.txt and b.txt and both were detected, the
                // pair becomes one folder rename. A third, undetected c.txt keeps them as two file
                // renames.
                if (oTemp.Count == allFilePath.Length)
                {
                    foreach (string allfile in allFilePath)
                    {
                        if (oTemp.Find(delegate(RenamedPath oPath) { return oPath.sNewFilePath == allfile; }) == null)
                        {
                            bAllFiles = false;
                            break;
                        }
                    }
                }
                else
                {
                    bAllFiles = false;
                }

                if (bAllFiles)
                {
                    for (int i = 0; i < lstInputRenamedFiles.Count; i++)
                    {
                        // Contains uses RenamedPath.Equals, so any input entry with the same new
                        // path is removed.
                        if (oTemp.Contains(lstInputRenamedFiles[i])) 
                        {
                            lstInputRenamedFiles.RemoveAt(i);
                            i--;
                        }
                    }
                    lstRenamedFolders.Add(oKeyPair);
                }
            }
            lstRenamedFolders.AddRange(lstInputRenamedFiles);          
            return lstRenamedFolders;
        }
        /// <summary>
        /// For example, c:\docs\old\a.txt and c:\docs\new\a.txt differ in one segment and match.
        /// c:\d\a.txt and c:\d\b.txt also match, because the file name is a segment. c:\x\a.txt and
        /// c:\y\b.txt differ in two and do not match.
        /// </summary>
        private bool bIsOneSubRootOfPathChanged(string sOldPath, string sNewPath)
        {
            if (nCountSlashes(sOldPath) != nCountSlashes(sNewPath)) return false; // so path shoule be equal.

            // Splits on backslash only and drops empty entries.
            string[] arrsOldPathSubDirs = sOldPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string[] arrsNewPathSubDirs = sNewPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            int nDiffSubDirs = 0;
            for (int i = 0; i < arrsOldPathSubDirs.Length; i++)
            {
                if (!arrsOldPathSubDirs[i].Equals(arrsNewPathSubDirs[i], StringComparison.OrdinalIgnoreCase))
                {
                    if (++nDiffSubDirs > 1)
                        return false;
                }
            }            
            if (nDiffSubDirs == 1) return true;
            return false;
        }
        private int nCountSlashes(string sPath)
        {
            int nSubDir=0;
            // Leading backslashes are trimmed so a UNC prefix is not counted, and, as in
            // CountSlashes, the last character is skipped: \\srv\share\a.txt gives 2.
            sPath = sPath.TrimStart('\\', '\\');
            for (int i = 0; i < sPath.Length - 1; i++)
            {
                if (sPath[i] == '/' || sPath[i] == '\\')
                {
                    nSubDir++;
                }
            }
            return nSubDir;
        }

        internal class AscendTimeCompare : IComparer<RenamedPath>
        {
            // Copmares the time stamp of rename operations to sorth list
            public int Compare(RenamedPath X, RenamedPath Y)
            {
                // Entries that keep the default RenameTime sort before timed folder entries.
                if (X.RenameTime < Y.RenameTime)
                {
                    return -1;
                }
                else if (X.RenameTime > Y.RenameTime)
                {
                    return 1;
                }
                else
                {
                    // Same values.
                    return 0;
                }
            }
        }

    }
}
