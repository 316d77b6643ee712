namespace LanreNor
{
    // Path tests of the Windows shell, written in managed code.
    public static class SharedWin32
    {
        // True for a \\server\share path (what shlwapi's PathIsUNC answers).
        public static bool PathIsUNC(string path)
        {
            return !string.IsNullOrEmpty(path) && (path.StartsWith(@"\\") || path.StartsWith("//")) && !path.StartsWith(@"\\?\");
        }
    }
}
