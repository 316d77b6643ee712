namespace LanreNor
{
    /// <summary>
    /// Result of restoring one file. The names used by the restore engine and by the
    /// restore window for the same outcome are aliases of one value.
    /// </summary>
    public enum RestoreErrors
    {
        NoError = 0, NONE = NoError, ERROR_RESTORE_NONE = NoError, RestoreFileErrorNone = NoError, RestoreSucceeded = NoError,
        CreateDestinationAccessIssue, RestoreFileErrorInvalidPath = CreateDestinationAccessIssue,
        DestinationTooLong, GenericCopyError = DestinationTooLong,
        BlockMergeFail, DeltaError = BlockMergeFail,
        CopyToDestinationAccessIssue, FileCopyError = CopyToDestinationAccessIssue, RestoreFileErrorCouldNotCopy = CopyToDestinationAccessIssue,
        CopiedFileVerificationFailed, ComputeHashFail = CopiedFileVerificationFailed,
        DownloadFail, NOT_DOWNLOADED = DownloadFail, RestoreConnectionError = DownloadFail, ERROR_RESTORE_SERVER_FAILED = DownloadFail,
        Aborted, RestoreCanceled = Aborted,
        FileCorrupted, ServerRereadError = FileCorrupted,
        OnlineFileNotFound,
        OnlineFileNfoNotFound,
        FileSkipped, RestoreFileErrorAlreadyExisted = FileSkipped,
        RestoreFileErrorNotEnoughSpaceOnDest,
        DB_CantRestore,
        UNKNOWN, RestoreUnknowError = UNKNOWN
    }
}
