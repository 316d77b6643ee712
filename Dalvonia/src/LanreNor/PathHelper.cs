using System.IO;

namespace LanreNor
{
    // Path helpers shared by the engine.
    public static class PathHelper
    {
        private const string LongPathSymbol = @"\\?\";

        // Removes the \\?\ long-path prefix (\\?\UNC\server\share becomes \\server\share).
        public static string TrimLongPathSymbol(string path)
        {
            if (path == null || !path.StartsWith(LongPathSymbol))
                return path;
            if (path.StartsWith(LongPathSymbol + @"UNC\"))
                return @"\\" + path.Substring(8);
            return path.Substring(4);
        }

        // The path as the file system names it (on Windows a mapped drive or subst becomes its target);
        // paths here are already physical, so only the long-path prefix is removed.
        public static string GetWindowsPhysicalPath(string path)
        {
            return TrimLongPathSymbol(path);
        }

        // The long form of a path given with 8.3 short names; paths here have no short names.
        public static string GetWindowsLongPathName(string path)
        {
            return path;
        }

        public static string RemoveWindowsLongPathSymbol(string path)
        {
            return TrimLongPathSymbol(path);
        }

        // Removes a trailing separator (but keeps a root).
        public static string RemoveBS(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            string trimmed = path.TrimEnd('\\', '/');
            return trimmed.Length == 0 || trimmed.EndsWith(":") ? path : trimmed;
        }

        // Appends a trailing separator when the path has none.
        public static string AddBS(string path)
        {
            if (string.IsNullOrEmpty(path) || path.EndsWith("\\") || path.EndsWith("/"))
                return path;
            return path + (path.Contains("\\") ? '\\' : Path.DirectorySeparatorChar);
        }

        // Deletes the files and subfolders of a folder, keeping the folder (Settings.EmptyDirectory).
        public static void EmptyDirectory(string path)
        {
            Dalvonia.Settings.EmptyDirectory(path);
        }
    }
}
