// Stands in for ZetaLongPaths.ZlpPathHelper of the ZetaLongPaths library:
// path string helpers, over System.IO.Path, for the paths of the platform it runs on.
using System.IO;

namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        public static string Combine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        // The folder that holds the given file or folder; null for a root.
        public static string GetParentPath(string path)
        {
            return Path.GetDirectoryName(TrimEndSeparators(path));
        }

        // The root of the path without its closing separator ("C:" for "C:\a", "" for "/a").
        public static string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string GetDirectoryPathNameFromFilePath(string filePath)
        {
            return Path.GetDirectoryName(filePath);
        }

        public static string GetFileNameFromFilePath(string filePath)
        {
            return Path.GetFileName(filePath);
        }

        public static string GetFileNameWithoutExtension(string filePath)
        {
            return Path.GetFileNameWithoutExtension(filePath);
        }

        public static string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public static bool IsAbsolutePath(string path)
        {
            return Path.IsPathRooted(path);
        }

        public static string GetTempDirectoryPath()
        {
            return Path.GetTempPath();
        }

        // Drops closing separators, but leaves a root such as "/" or "C:\" whole.
        internal static string TrimEndSeparators(string path)
        {
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length < Path.GetPathRoot(path).Length ? Path.GetPathRoot(path) : trimmed;
        }
    }
}
