// Stands in for ZetaLongPaths.ZlpIOHelper of the ZetaLongPaths library:
// file and folder operations by path, over System.IO.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZetaLongPaths
{
    public static class ZlpIOHelper
    {
        public static bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public static bool DirectoryExists(string folderPath)
        {
            return Directory.Exists(folderPath);
        }

        public static void CreateDirectory(string folderPath)
        {
            Directory.CreateDirectory(folderPath);
        }

        public static void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        public static void DeleteDirectory(string folderPath, bool recursive)
        {
            Directory.Delete(folderPath, recursive);
        }

        public static void CopyFile(string sourceFilePath, string destinationFilePath, bool overwriteExisting)
        {
            File.Copy(sourceFilePath, destinationFilePath, overwriteExisting);
        }

        public static void MoveFile(string sourceFilePath, string destinationFilePath, bool overwriteExisting = false)
        {
            if (overwriteExisting && File.Exists(destinationFilePath))
            {
                File.Delete(destinationFilePath);
            }
            File.Move(sourceFilePath, destinationFilePath);
        }

        public static string ReadAllText(string filePath)
        {
            return File.ReadAllText(filePath);
        }

        // A null encoding writes UTF-8.
        public static void WriteAllText(string filePath, string text, Encoding encoding)
        {
            File.WriteAllText(filePath, text, encoding ?? new UTF8Encoding(false));
        }

        public static DateTime GetFileLastWriteTime(string filePath)
        {
            return File.GetLastWriteTime(filePath);
        }

        public static void SetFileLastWriteTime(string filePath, DateTime date)
        {
            File.SetLastWriteTime(filePath, date);
        }

        public static Native.FileAttributes GetFileAttributes(string filePath)
        {
            return (Native.FileAttributes)File.GetAttributes(filePath);
        }

        public static void SetFileAttributes(string filePath, Native.FileAttributes attributes)
        {
            File.SetAttributes(filePath, (System.IO.FileAttributes)attributes);
        }

        public static ZlpFileInfo[] GetFiles(string folderPath, string searchPattern)
        {
            return Directory.GetFiles(folderPath).Where(p => Matches(p, searchPattern)).Select(p => new ZlpFileInfo(p)).ToArray();
        }

        public static ZlpDirectoryInfo[] GetDirectories(string folderPath, string searchPattern)
        {
            return Directory.GetDirectories(folderPath).Where(p => Matches(p, searchPattern)).Select(p => new ZlpDirectoryInfo(p)).ToArray();
        }

        // Removes the Windows long path prefix: \\?\C:\a gives C:\a, \\?\UNC\server\share gives \\server\share.
        public static string ForceRemoveLongPathPrefix(string path)
        {
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                return @"\\" + path.Substring(8);
            }
            return path.StartsWith(@"\\?\") ? path.Substring(4) : path;
        }

        // Wildcard match of the name, ignoring case as Windows does; "*.*" takes every name.
        internal static bool Matches(string path, string searchPattern)
        {
            if (searchPattern == "*" || searchPattern == "*.*")
            {
                return true;
            }
            string regex = "^" + Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(Path.GetFileName(path), regex, RegexOptions.IgnoreCase);
        }
    }
}
