using Dalvonia;
using Dalvonia.Core.OCR;
using LanreNor;

namespace OnlineHandlerBase
{
    // One file (or folder) as XSPManager sends it to the backup server.
    public struct GSFile
    {
        public string fileSource;
        public string fileDestination;
        public long fileSize;
        public byte[] fileData;
        public bool isSystemFile;
        public long offset;
        public int errorCode;
        public string fileHash;
        public long fileCost;
        public long fileUnCompressedSize;
        public long fileCompressedSize;
        public long lModificationDate;
        public long lCreationDate;
        public bool IsThumbnail;
        public ulong nFileFlags;
        public string smallThumbHash;
        public string exifDataAsXML;
        public long nFilesAttributes;
        public string largeThumbHash;
        public string sCSEGGUID;
        public string sCSEEncPWD;
        public string sCallBackPath;
        public Languages.LanguagesEnum OCRLanguage;
        public int OCRPageCount;
        public DalvoniaDriveTypes DriveType;
        public bool IsSQLDBBackup;

        // The file actually read for the upload (the cached compressed copy, or the source itself).
        public string sBackupFileSource;
        public string machineKey;
        public bool isDalvoniaDataArchive;
        public UploadArchiveType archiveType;
        public string FileName;

        public GSFile(string fileSource, string fileDestination, long fileSize, byte[] fileData, bool isSystemFile, long offset,
            int errorCode, string fileHash, long fileCost, long fileUnCompressedSize, long fileCompressedSize,
            long lModificationDate, long lCreationDate, bool IsThumbnail, ulong nFileFlags, string smallThumbHash,
            string exifDataAsXML, long nFilesAttributes, string largeThumbHash, string sCSEGGUID, string sCSEEncPWD,
            string sCallBackPath, Languages.LanguagesEnum OCRLanguage, int OCRPageCount, DalvoniaDriveTypes DriveType, bool IsSQLDBBackup)
        {
            this.fileSource = fileSource;
            this.fileDestination = fileDestination;
            this.fileSize = fileSize;
            this.fileData = fileData;
            this.isSystemFile = isSystemFile;
            this.offset = offset;
            this.errorCode = errorCode;
            this.fileHash = fileHash;
            this.fileCost = fileCost;
            this.fileUnCompressedSize = fileUnCompressedSize;
            this.fileCompressedSize = fileCompressedSize;
            this.lModificationDate = lModificationDate;
            this.lCreationDate = lCreationDate;
            this.IsThumbnail = IsThumbnail;
            this.nFileFlags = nFileFlags;
            this.smallThumbHash = smallThumbHash;
            this.exifDataAsXML = exifDataAsXML;
            this.nFilesAttributes = nFilesAttributes;
            this.largeThumbHash = largeThumbHash;
            this.sCSEGGUID = sCSEGGUID;
            this.sCSEEncPWD = sCSEEncPWD;
            this.sCallBackPath = sCallBackPath;
            this.OCRLanguage = OCRLanguage;
            this.OCRPageCount = OCRPageCount;
            this.DriveType = DriveType;
            this.IsSQLDBBackup = IsSQLDBBackup;
            this.sBackupFileSource = fileSource;
            this.machineKey = null;
            this.isDalvoniaDataArchive = false;
            this.archiveType = UploadArchiveType.NoType;
            this.FileName = null;
        }
    }

    // The machine state the server reports in a MachineStatus header.
    public struct MachineStatusInfo
    {
    }

    // File flag bits XSPManager tests (the same bits as FileFlags Compressed / Encrypted).
    public enum GSFlags : ulong
    {
        fAddressCompression = 0x2,
        fAddressEncryption = 0x4
    }

    // The transfer state passed with upload progress.
    public enum DalvoniaStatusFlags
    {
        TRANSFERING = 1
    }
}
