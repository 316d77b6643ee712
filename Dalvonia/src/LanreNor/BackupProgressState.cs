namespace LanreNor
{
    // The stage a backup is in, as BackupProgressInfo reports it.
    public enum BackupProgressState
    {
        BackingUpHYBRd,
        BackingUpSQLs,
        BulkProcessing,
        Compressing,
        Copying,
        Downloading,
        HashGeneration,
        HybridUpload,
        ITEM_SUCCESSFULLY_COMPLETE,
        Idling,
        InitilizingScan,
        LoadingDB,
        Preparing,
        PreparingBackup,
        SQLBackupProgress,
        Scanning,
        ScanningFiles,
        SendingCES,
        SendingEventLog,
        Stopped,
        Uploaded,
        Uploading,
        WaitingForNextScheduleToRun
    }
}
