namespace LanreNor
{
    // What changed in a file system event; the Change* names are the watcher's names for the same kinds.
    public enum EventChangeType
    {
        ChangeNewfile,
        ChangeModifed,
        ChangeRenamed,
        DELETED,
        ChangeDriveConnected,
        RESTART,
        RENAMED = ChangeRenamed
    }

    public enum FileSystemType
    {
        UNKNOWN
    }

    public enum DriveChangeType
    {
    }

    public enum ProtectionLevel
    {
        Updated
    }

    // The data categories of a data selection; the upper-case names are the scanner manager's names for the same ones.
    public enum DataSelectionType
    {
        INVALID,
        Bookmarks,
        Books,
        Desktop,
        Documents,
        Financial,
        Mail,
        Music,
        Office,
        Photos,
        Videos,
        ColdStorage,
        OCR,
        FILES_FOLDERS,
        CSS_SYNC,
        NULL = INVALID,
        BOOKMARKS = Bookmarks,
        BOOKS = Books,
        DESKTOP = Desktop,
        DOCUMENTS = Documents,
        FINCANDTAX = Financial,
        EMAIL = Mail,
        MUSIC = Music,
        OFFICE = Office,
        PICTURE = Photos,
        VIDEO = Videos,
        COLD_SS = ColdStorage
    }
}
