namespace LanreNor
{
    // The kind of system archive an upload carries (GSXml DataArchiveType). The data archive is
    // generated with the default type (BackupDataArchiveManager.GenerateSystemMetaData), so the
    // default and the data archive share 0; the logs archive is 1.
    public enum UploadArchiveType
    {
        NoType = 0,
        DataArchive = 0,
        UploadArchiveType_DATA = 0,
        Logs = 1,
        ExceptionLog = 1,
        UploadArchiveType_LOG = 1
    }
}
