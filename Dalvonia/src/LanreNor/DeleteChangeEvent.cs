/*
 * Records a deleted directory together with the watched directory it was reported under; its event
 * type is fixed.
 */
using ZetaLongPaths;

namespace LanreNor{
    public class DeleteChangeEvent
    {
        private ZlpDirectoryInfo _path;
        private const EventChangeType _event = EventChangeType.DELETED;
        private ZlpDirectoryInfo _watcherPath;

        public ZlpDirectoryInfo Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// Has no setter and always returns DELETED, whatever else the object holds.
        /// </summary>
        public EventChangeType Event
        {
            get { return EventChangeType.DELETED; }
        }

        public ZlpDirectoryInfo WatcherPath
        {
            get { return _watcherPath; }
            set { _watcherPath = value; }
        }

        public DeleteChangeEvent(ZlpDirectoryInfo path, ZlpDirectoryInfo watcherPath)
        {
            _path = path;
            _watcherPath = watcherPath;
        }
        
    }

}
