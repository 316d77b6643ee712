/*
 * Carries one file system change as plain path strings. Each of the three constructors fixes which
 * fields are set: a general event with its type, a rename with its old and new paths, or a
 * deletion reported with its watch path. Fields a constructor does not use are null.
 */
using System.IO;

namespace LanreNor
{
    public class FileSystemEvent
    {
        private string _path;
        private string _oldPath;
        private string _watchPath;
        private EventChangeType _eventType;
        private FileSystemType _fileSystemType;
        
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public string OldPath
        {
            get { return _oldPath; }
            set { _oldPath = value; }
        }

        public string WatchPath
        {
            get { return _watchPath; }
            set { _watchPath = value; }
        }

        public EventChangeType EventType
        {
            get { return _eventType; }
            set { _eventType = value; }
        }

        public FileSystemType FileSystemType
        {
            get { return _fileSystemType; }
            set { _fileSystemType = value; }
        }

        public FileSystemEvent(string path, EventChangeType eventType, FileSystemType fileSystemType)
        {
            _path = path;
            _oldPath = null;
            _watchPath = null;
            _eventType = eventType;
            _fileSystemType = fileSystemType;
        }

        /// <summary>
        /// The old path comes first, and the new path is stored in Path.
        /// </summary>
        public FileSystemEvent(string oldPath, string newPath, FileSystemType fileSystemType)
        {
            _oldPath = oldPath;
            _path = newPath;
            _watchPath = null;
            _eventType = EventChangeType.RENAMED;
            _fileSystemType = fileSystemType;
        }
        /// <summary>
        /// Always produces a deletion with FileSystemType.UNKNOWN; the type can be changed
        /// afterwards through the FileSystemType setter.
        /// </summary>
        public FileSystemEvent(string path, string watchPath)
        {
            _path = path;
            _oldPath = null;
            _watchPath = watchPath;
            _eventType = EventChangeType.DELETED;
            _fileSystemType = LanreNor.FileSystemType.UNKNOWN;
        }
    }
}
