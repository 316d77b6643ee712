using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia
{
    // Turns the folder names that data selections hold (FOLDERID_* and LIBRARYID_* aliases,
    // environment variables, plain paths) into the paths of this machine.
    public partial class DataXMLGenerator
    {
        private static readonly Dictionary<string, Environment.SpecialFolder[]> libraries = new Dictionary<string, Environment.SpecialFolder[]>
        {
            { "LIBRARYID_DOCUMENTS", new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.CommonDocuments } },
            { "LIBRARYID_MUSIC", new[] { Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.CommonMusic } },
            { "LIBRARYID_PICTURES", new[] { Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.CommonPictures } },
            { "LIBRARYID_VIDEOS", new[] { Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.CommonVideos } }
        };

        private static readonly Dictionary<string, Func<string>> folders = new Dictionary<string, Func<string>>
        {
            { "FOLDERID_Desktop", () => Environment.GetFolderPath(Environment.SpecialFolder.Desktop) },
            { "FOLDERID_Documents", () => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) },
            { "FOLDERID_Downloads", () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") },
            { "FOLDERID_Favorites", () => Environment.GetFolderPath(Environment.SpecialFolder.Favorites) },
            { "FOLDERID_Contacts", () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Contacts") },
            { "FOLDERID_Music", () => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) },
            { "FOLDERID_Pictures", () => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) },
            { "FOLDERID_Videos", () => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) },
            { "FOLDERID_ProgramData", () => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) },
            { "FOLDERID_PublicDocuments", () => Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) },
            { "FOLDERID_PublicMusic", () => Environment.GetFolderPath(Environment.SpecialFolder.CommonMusic) },
            { "FOLDERID_PublicPictures", () => Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures) },
            { "FOLDERID_PublicVideos", () => Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos) },
            { "FOLDERID_RoamingAppData", () => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
            { "FOLDERID_USERPROFILE", () => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }
        };

        // The paths a selection entry stands for; empty when it names nothing on this machine.
        public static List<string> GetFilteredPath(string path)
        {
            List<string> paths = new List<string>();
            if (string.IsNullOrEmpty(path))
                return paths;
            Environment.SpecialFolder[] library;
            if (libraries.TryGetValue(path.ToUpperInvariant(), out library))
            {
                foreach (Environment.SpecialFolder folder in library)
                {
                    string libraryPath = Environment.GetFolderPath(folder);
                    if (!string.IsNullOrEmpty(libraryPath) && Directory.Exists(libraryPath) && !paths.Contains(libraryPath))
                        paths.Add(libraryPath);
                }
                return paths;
            }
            foreach (KeyValuePair<string, Func<string>> folder in folders)
            {
                if (path.StartsWith(folder.Key, StringComparison.OrdinalIgnoreCase))
                {
                    string folderPath = folder.Value();
                    if (string.IsNullOrEmpty(folderPath))
                        return paths;
                    path = folderPath + path.Substring(folder.Key.Length);
                    break;
                }
            }
            path = Environment.ExpandEnvironmentVariables(path);
            if (Path.IsPathRooted(path))
                paths.Add(path);
            return paths;
        }

        // Appends a trailing separator when the path has none.
        public static string AddBS(string path)
        {
            return LanreNor.PathHelper.AddBS(path);
        }
    }
}
