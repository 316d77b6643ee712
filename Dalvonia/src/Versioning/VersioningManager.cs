using System;
using System.Collections.Generic;
using LanreNor;
using ZetaLongPaths;

namespace Dalvonia.Versioning
{
    // The record of what is backed up: the records of the last backup cached in memory by path hash,
    // the hashes not yet met by the running scan (what is left after it was deleted), and the
    // interval rules of delayed ("manually watched") files. DBVersioningManager keeps it in SQLite.
    public abstract class VersioningManager
    {
        public enum CompEngEnum
        {
            FlatPST = 1
        }

        public delegate void LoadCounterDelegate(int count);

        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo>();
        public HashSet<ulong> m_dicBackedUpSnapshotPrev = new HashSet<ulong>();
        public Dictionary<string, DateTime> DicManuallyWatchedFiles = new Dictionary<string, DateTime>();
        public Dictionary<string, BackupInterval> DicSpecialRulesExetinsions = new Dictionary<string, BackupInterval>(StringComparer.OrdinalIgnoreCase);
        public int nModifedFilesCount;
        public int nCreatedFilesCount;
        public bool bIsDBFileExists;

        // The scan met this path: it still exists, so it is not a deleted item.
        public void ConsumeItem(string sFullItemPath)
        {
            ulong hash = Platform.ComputeHashEx(sFullItemPath);
            lock (this.m_dicBackedUpSnapshotPrev)
            {
                this.m_dicBackedUpSnapshotPrev.Remove(hash);
            }
        }

        public abstract event VersioningManager.LoadCounterDelegate LoadCounterEvent;
        public abstract void vTerminateDBVersioningManager();
        public abstract void ForceUpdateManualWatchEntry(string filePath);
        public abstract bool AddItem(string sFullItemPath, DateTime ModDate, long ulItemSize, ulong fileFlags);
        public abstract bool IsBackedup(string sFullItemPath);
        public abstract bool IsBackupNeeded(string sFullItemPath);
        public abstract bool IsBackupNeeded(ref ZlpFileInfo fi);
        public abstract bool SerializeInto(string sFileName);
        public abstract bool DeserializeFrom(string sFileName);
        public abstract int GetBlockLevelFiles(out Dictionary<ulong, VersioningInfoEx> result);
        public abstract bool StopProcessing();
        public abstract void WaitTillProcessingFinish();
        public abstract bool IsProcessingComplete();
        public abstract List<DeletedFile> GetDeletedItems();
        public abstract int GetBackupItemByKey(ulong key, out VersioningInfoEx vi);
        public abstract int PagedGet(int page, int limit, out Dictionary<ulong, VersioningInfoEx> result);
        public abstract List<DeletedFile> HandleDeletedItems();
        public abstract void HandleRenamedItems(List<Dalvonia.BackupManager.RenamedPath> lsRenamedFiles);
        public abstract void HandleRenamedItems(string sOldPath, string sNewPath, bool bFolderRename);
        public abstract int GetBackedUpDirectoryChildren(string path, out Dictionary<ulong, VersioningInfoEx> result);
        public abstract void RemoveMultiItemsHashIds(List<ulong> ids);
        public abstract bool DeleteNonOCRFiles(List<string> files);
        public abstract bool DeleteNonOCRDirectories(List<string> directories);
        public abstract void RemoveMultiItems(List<string> Paths);
        public abstract DeletedFile HandleDeletedItems(string sPath, bool bRemove);
        public abstract List<DeletedFile> HandleDeletedFolderItemsList(string path, bool remove);
        public abstract DeletedFile HandleDeletedFolderItems(string sPath, bool bRemove);
        public abstract bool bBackupManuallyWatchedFile(ZlpFileInfo oFileInfo);
        public abstract bool IsNewCompressionEngineVersion(CompEngEnum compEngVer);
        public abstract bool CreateCompressionEngineVersionTable(CompEngEnum compEngVer, bool updateWithLatestVersion);
        public abstract bool DeleteCorruptPSTFiles();
    }
}
