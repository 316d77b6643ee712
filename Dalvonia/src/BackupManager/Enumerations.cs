/*
 * Enumerations shared by the backup manager for view mode, ignore state of failed files, scan
 * start behaviour, pending reasons, item kinds and processing state, plus a struct that pairs a
 * path with the reason it is pending.
 */
namespace Dalvonia.BackupManager
{
    public enum ViewMode
    {
        defaultMode = 0,
        skippedMode = 1
    }

    public enum FailedBackedUpFilesStatus
    {
        Failed = 0,
        IgnoredFromCilent = 1,
        IgnoredFromWeb = 2,
        UnIgnored = 3
    }

    public enum ScanType
    {
        Reset = 0,
        ResetDontStart = 1,
        Continue = 2,
        None = 3
    }

    public enum PendingReason
    {
        NotBackedUp = 0,
        FailedCopy = 1,
        FailedUpload = 2,
        RetryVSS = 3,
        LongPath = 4,
        AccessDenied = 5,
        DiskFullError = 6,
        FileNotFound = 7,
    }

    public enum ItemType
    {
        TypeFile = 0,
        TypeFolder = 1,
    }

    public enum BackupItemStatus
    {
        Processed = 0,
        NotProcessed = 1
    }

    /// <summary>
    /// A default instance has a null path and reason NotBackedUp, the zero member.
    /// </summary>
    public struct FileIndexInfo 
    {
        public string lowPath;
        public PendingReason reason;
       
    }
}
