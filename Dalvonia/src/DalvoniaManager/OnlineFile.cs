using System;

namespace DalvoniaManager
{
    // Where a file stands in its transfer to the server.
    public enum OnlineFileStatus
    {
        Pending = 0,
        Uploading = 1,
        Uploaded = 2,
        Failed = 3
    }

    // What a transfer is for.
    public enum OnlineAction
    {
        Backup = 0,
        Restore = 1
    }

    // A file as it is sent to the server: what its metadata (.gsxml) says of it.
    [Serializable]
    public class OnlineFile
    {
        public string FileName;
        public string FileSource;
        public string FileDestination;
        public string CallBackPath;
        public long FileSize;
        public long FileCost;
        public long FileUnCompressedSize;
        public long FileCompressedSize;
        public string FileHash;
        public long FileModifcationDate;
        public long FileCreationDate;
        public uint FilesAttributes;
        public ulong FileFlags;
        public long FileOffset;
        public OnlineFileStatus FileStatus;
        public OnlineAction OnlineAction;
        public bool IsSystemFile;
        public bool IsThumbnailFile;
        public bool IsSQLDBBackup;
        public bool IsDalvoniaDataArchive;
        public string MachineKey;
        public string SmallThumbHash;
        public string LargeThumbHash;
        public string ExifInfostringsAsXML;
        public string CSEGGUID;
        public string CSEEncPWD;
    }
}
