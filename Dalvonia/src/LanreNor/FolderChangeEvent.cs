using ZetaLongPaths;

namespace LanreNor
{
    // A change to a folder seen by the watcher: created, renamed, modified, or a drive connected.
    public class FolderChangeEvent
    {
        private ZlpDirectoryInfo _oldPath;
        private ZlpDirectoryInfo _newPath;
        private EventChangeType _event;

        public ZlpDirectoryInfo OldPath
        {
            get { return _oldPath; }
            set { _oldPath = value; }
        }

        public ZlpDirectoryInfo NewPath
        {
            get { return _newPath; }
            set { _newPath = value; }
        }

        public EventChangeType Event
        {
            get { return _event; }
            set { _event = value; }
        }

        public bool SelectionRootChanged
        {
            get; set;
        }

        public FolderChangeEvent(ZlpDirectoryInfo oldPath, EventChangeType e)
        {
            _oldPath = oldPath;
            _newPath = oldPath;
            _event = e;
            SelectionRootChanged = false;
        }

        public FolderChangeEvent(ZlpDirectoryInfo oldPath, ZlpDirectoryInfo newPath)
        {
            _oldPath = oldPath;
            _newPath = newPath;
            _event = EventChangeType.ChangeRenamed;
        }
    }
}
