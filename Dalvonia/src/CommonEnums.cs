/*
 * Shared enumerations for backup actions and manager states, overlay icon states, hybrid filter
 * rules and comparison results, plus two [Flags] enums that carry Windows shell
 * change-notification constants.
 */
using System;

namespace Dalvonia
{
    public enum ActionType
    {
        Start = 0,
        Pause = 1,
        Resume = 2,
        Abort = 3,
    }

    public enum BackupManagerStatus
    {
        Running = 0,
        Paused = 1,
        Aborted = 2,
        WaitingFOrNextSchedule = 3,
        Scanning = 4,
        SoftAborted = 5,
    }

    public enum CSEStatus
    {
        Stopped = 0,
        Running = 1,
        Finalizing = 2,
    }

    /// <summary>
    /// Each event is a distinct single bit, so several can be OR-ed together. SHCNE_ALLEVENTS sets
    /// all 31 low bits and so contains every other member.
    /// </summary>
    [Flags]
    internal enum HChangeNotifyEventID
    {
        SHCNE_ALLEVENTS = 0x7FFFFFFF,
        SHCNE_ASSOCCHANGED = 0x08000000,
        SHCNE_ATTRIBUTES = 0x00000800,
        SHCNE_CREATE = 0x00000002,
        SHCNE_DELETE = 0x00000004,
        SHCNE_DRIVEADD = 0x00000100,
        SHCNE_DRIVEADDGUI = 0x00010000,
        SHCNE_DRIVEREMOVED = 0x00000080,
        SHCNE_EXTENDED_EVENT = 0x04000000,
        SHCNE_FREESPACE = 0x00040000,
        SHCNE_MEDIAINSERTED = 0x00000020,
        SHCNE_MEDIAREMOVED = 0x00000040,
        SHCNE_MKDIR = 0x00000008,
        SHCNE_NETSHARE = 0x00000200,
        SHCNE_NETUNSHARE = 0x00000400,
        SHCNE_RENAMEFOLDER = 0x00020000,
        SHCNE_RENAMEITEM = 0x00000001,
        SHCNE_RMDIR = 0x00000010,
        SHCNE_SERVERDISCONNECT = 0x00004000,
        SHCNE_UPDATEDIR = 0x00001000,
        SHCNE_UPDATEIMAGE = 0x00008000,
        SHCNE_UPDATEITEM = 0x00002000,
    }

    /// <summary>
    /// Members 0 to 6 are type codes in the low bits rather than single bits, and SHCNF_FLUSH and
    /// SHCNF_FLUSHNOWAIT lie above them so they can be combined with one code. Because SHCNF_IDLIST
    /// is 0, HasFlag on it is always true.
    /// </summary>
    [Flags]
    public enum HChangeNotifyFlags
    {
        SHCNF_DWORD = 0x0003,
        SHCNF_IDLIST = 0x0000,
        SHCNF_PATHA = 0x0001,
        SHCNF_PATHW = 0x0005,
        SHCNF_PRINTERA = 0x0002,
        SHCNF_PRINTERW = 0x0006,
        SHCNF_FLUSH = 0x1000,
        SHCNF_FLUSHNOWAIT = 0x2000,
    }

    public enum HybridFilterMaskType
    {
        Include = 0,
        Exclude = 1,
    }

    public enum HybridFilterType
    {
        File = 0,
        Folder = 1,
    }

    /// <summary>
    /// default(IconOverLyStatus) is OLS_BACKEDUP, not NotFound.
    /// </summary>
    public enum IconOverLyStatus
    {
        OLS_BACKEDUP = 0,
        OLS_NOTBACKEDUP = 1,
        OLS_BACKEDUP_MODIFIED = 2,
        OLS_FOLDER_INCLOUD = 3,
        OLS_COLD_STORAGE = 4,
        NotFound = 5,
    }

    public enum DalvoniaComparingCodes
    {
        Same = 0,
        DataUpdated = 1,
        ConfigUpdate = 2,
    }
}
