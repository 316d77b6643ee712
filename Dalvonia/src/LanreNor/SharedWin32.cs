namespace LanreNor
{
    // Path tests of the Windows shell, written in managed code.
    public static class SharedWin32
    {
        // Win32 error codes the callers compare a Win32Exception's NativeErrorCode with.
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_ACCESS_DENIED = 5;

        // True for a \\server\share path (what shlwapi's PathIsUNC answers).
        public static bool PathIsUNC(string path)
        {
            return !string.IsNullOrEmpty(path) && (path.StartsWith(@"\\") || path.StartsWith("//")) && !path.StartsWith(@"\\?\");
        }

        // What shlwapi's SHCreateStreamOnFile gives: a COM IStream reading the file (mode 32 =
        // STGM_SHARE_DENY_WRITE: others may read the file but not write it meanwhile).
        public static int SHCreateStreamOnFile(string fileName, uint mode, ref System.Runtime.InteropServices.ComTypes.IStream stream)
        {
            stream = new FileComStream(new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read));
            return 0;
        }
    }
}
