namespace Dalvonia
{
    /// <summary>
    /// One progress report of a restore (download, copy, block-level merge or database restore).
    /// </summary>
    public class ProgressInfo
    {
        public enum ProgressType
        {
            Invalid,
            Download, PTYPE_DOWNLOAD = Download,
            Copy,
            BLRestore,
            DBRestore, TYPE_RESUME = DBRestore,
            FileComplete,
            GeneralProgress
        }

        public ProgressType type;
        public ulong fileId;
        public string fileName;
        public ulong ProgressSizeBytes;
        public ulong TotalFileSizeBytes;
        public ulong DownloadSpeed;
        public int Count;
        public bool bComplete;
        public bool bForceRefresh;
        public bool bSuccess;
    }

    /// <summary>
    /// Bytes of one file already counted by the restore progress, per phase.
    /// </summary>
    public class ProgressBytes
    {
        public ulong LastCopyProgress;
        public ulong LastDownloadProgress;
        public ulong LastDBRestoreProgress;
    }
}
