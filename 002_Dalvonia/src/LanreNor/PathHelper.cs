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

        // Appends a trailing separator when the path has none.
        public static string AddBS(string path)
        {
            if (string.IsNullOrEmpty(path) || path.EndsWith("\\") || path.EndsWith("/"))
                return path;
            return path + (path.Contains("\\") ? '\\' : Path.DirectorySeparatorChar);
        }
    }
}
