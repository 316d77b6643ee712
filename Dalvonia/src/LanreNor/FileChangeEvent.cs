/*
 * Describes a file change: the old path, the new path for renames, the change type and a
 * SelectionRootChanged flag.
 */
using ZetaLongPaths;

namespace LanreNor
{
    public class FileChangeEvent
    {
        private ZlpFileInfo _oldPath;
        private ZlpFileInfo _newPath;
        private EventChangeType _event;
        
        public ZlpFileInfo OldPath
        {
            get { return _oldPath; }
            set { _oldPath = value; }
        }

        public ZlpFileInfo NewPath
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

        public FileChangeEvent(ZlpFileInfo oldPath, EventChangeType e)
        {
            _oldPath = oldPath;
            _newPath = null;
            _event = e;
            SelectionRootChanged = false;
        }

        /// <summary>
        /// Rename events keep both paths, and SelectionRootChanged keeps its default of false.
        /// </summary>
        public FileChangeEvent(ZlpFileInfo oldPath, ZlpFileInfo newPath)
        {
            _oldPath = oldPath;
            _newPath = newPath;
            _event = EventChangeType.RENAMED;
        }

        /// <summary>
        /// True marks a restart event. With false, every field keeps its default, including an
        /// event type of default(EventChangeType).
        /// </summary>
        public FileChangeEvent(bool bError)
        {
            if (bError) { _event = EventChangeType.RESTART; }
        }
    }

}
