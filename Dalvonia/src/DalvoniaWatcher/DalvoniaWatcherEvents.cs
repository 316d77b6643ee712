using LanreNor;

namespace DalvoniaWatcher
{
    // The events the watcher raises for the backup manager.
    public class DalvoniaWatcherEvents
    {
        public delegate void FileChangeEventDelegate(FileChangeEvent oChangeEvent);
        public delegate void FolderChangeEventDelegate(FolderChangeEvent oChangeEvent);
        public delegate void FileDeletedEventDelegate(DeleteChangeEvent oDeleteEvent);
        public delegate void DriveConnectedEventDelegate(FolderChangeEvent oChangeEvent);

        public event FileChangeEventDelegate eventFileChanged;
        public event FolderChangeEventDelegate eventFolderChanged;
        public event FileDeletedEventDelegate eventFileDeleted;
        public event DriveConnectedEventDelegate eventDriveConected;

        protected void RaiseFileChanged(FileChangeEvent oChangeEvent)
        {
            FileChangeEventDelegate handler = eventFileChanged;
            if (handler != null)
                handler(oChangeEvent);
        }

        protected void RaiseFolderChanged(FolderChangeEvent oChangeEvent)
        {
            FolderChangeEventDelegate handler = eventFolderChanged;
            if (handler != null)
                handler(oChangeEvent);
        }

        protected void RaiseFileDeleted(DeleteChangeEvent oDeleteEvent)
        {
            FileDeletedEventDelegate handler = eventFileDeleted;
            if (handler != null)
                handler(oDeleteEvent);
        }

        protected void RaiseDriveConnected(FolderChangeEvent oChangeEvent)
        {
            DriveConnectedEventDelegate handler = eventDriveConected;
            if (handler != null)
                handler(oChangeEvent);
        }
    }
}
