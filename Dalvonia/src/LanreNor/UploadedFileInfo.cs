namespace LanreNor
{
    // One file the upload path finished with, as the online handlers report it
    // (sFileName is the Base64 of the file's UTF-8 path).
    public class UploadedFileInfo
    {
        public string sFileName;
        public string sFileGUID;
        public string sCachePath;
        public long lFileSize;
        public long lModificationDate;
        public ulong nFileFlags;
    }
}
