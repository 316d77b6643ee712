using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Dalvonia.RestoreManager
{
    /// <summary>
    /// Paths of mobile device backups: a storage segment (1 internal, 2 external) followed by a
    /// library segment (documents, pictures, music, videos), each written as its number.
    /// </summary>
    public static class MobilePathPatterns
    {
        public enum MobileFolderIDs
        {
            INTERNAL_STORAGE = 1,
            EXTERNAL_STORAGE = 2,
            DOCUMENTS_FOLDER = 3,
            PICTURES_FOLDER = 4,
            MUSIC_FOLDER = 5,
            VIDEOS_FOLDER = 6
        }

        public static readonly Regex AllowedMobilePaths = LibraryPattern("[3-6]");
        public static readonly Regex DocumentsFolder = LibraryPattern(((int)MobileFolderIDs.DOCUMENTS_FOLDER).ToString());
        public static readonly Regex PhotosFolder = LibraryPattern(((int)MobileFolderIDs.PICTURES_FOLDER).ToString());
        public static readonly Regex MusicFolder = LibraryPattern(((int)MobileFolderIDs.MUSIC_FOLDER).ToString());
        public static readonly Regex VideosFolder = LibraryPattern(((int)MobileFolderIDs.VIDEOS_FOLDER).ToString());

        private static Regex LibraryPattern(string library)
        {
            return new Regex(@"^[/\\]?[12][/\\]" + library + @"([/\\]|$)", RegexOptions.Compiled);
        }

        /// <summary>
        /// Readable names of the numbered segments, set by the restore window
        /// </summary>
        public class MobileDirectoryNames
        {
            private static readonly MobileDirectoryNames _instance = new MobileDirectoryNames();
            private readonly Dictionary<string, string> _names = new Dictionary<string, string>();

            public static MobileDirectoryNames Instance()
            {
                return _instance;
            }

            public void AddName(MobileFolderIDs id, string name)
            {
                lock (_names)
                {
                    _names[((int)id).ToString()] = name;
                }
            }

            /// <summary>
            /// Replaces the storage and library numbers at the start of a path by their names
            /// </summary>
            public string GetReadableMobilePath(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return path;
                string[] segments = path.Split('/', '\\');
                int first = (segments.Length > 0 && segments[0].Length == 0) ? 1 : 0;
                lock (_names)
                {
                    for (int i = first; i < segments.Length && i < first + 2; i++)
                    {
                        string name;
                        if (_names.TryGetValue(segments[i], out name) && !string.IsNullOrEmpty(name))
                            segments[i] = name;
                    }
                }
                return string.Join("/", segments);
            }
        }
    }
}
