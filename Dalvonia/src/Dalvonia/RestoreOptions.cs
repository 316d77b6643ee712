using System;
using System.Collections.Generic;
using Dalvonia.SQLBackupManager;

namespace Dalvonia
{
    /// <summary>
    /// Where and how a file restore writes its files. The names used by the restore engine
    /// and by the restore window for the same choice are aliases of one value.
    /// </summary>
    public class RestoreOptions
    {
        public enum RestoreLocation
        {
            RL_ORIGINAL = 0, Original = RL_ORIGINAL, eRestoreToOriginalLocations = RL_ORIGINAL,
            RL_ALTERNATIVE = 1, Alternate = RL_ALTERNATIVE, ALTERNATE_LOCATION = RL_ALTERNATIVE, eRestoreToAlternativeLocation = RL_ALTERNATIVE
        }

        public enum ReplaceOptions
        {
            RO_REPLACE_NEWER_FILES = 1, NewOnly = RO_REPLACE_NEWER_FILES, eReplaceOnlyNewer = RO_REPLACE_NEWER_FILES,
            RO_DONT_REPLACE = 2, DoNotReplace = RO_DONT_REPLACE,
            ReplaceExisting = 3
        }

        public enum MachinePaths
        {
            PathDesktop, eftDesktop = PathDesktop, Desktop = PathDesktop,
            PathDocuments, eftDocuments = PathDocuments, MyDocuments = PathDocuments,
            PathMusic, eftMusic = PathMusic, MyMusic = PathMusic,
            PathPictures, eftPictures = PathPictures, MyPictures = PathPictures,
            PathVideos, eftVideos = PathVideos, MyVideos = PathVideos,
            PathProgramData, eftProgramData = PathProgramData, ProgramData = PathProgramData,
            PathProgFiles64, eftProgramFilesX64 = PathProgFiles64, ProgramFiles = PathProgFiles64,
            PathProgFiles86, eftProgramFilesX86 = PathProgFiles86, ProgramFilesX86 = PathProgFiles86,
            PathWindows, eftWindows = PathWindows, WindowsSystem32 = PathWindows
        }

        public RestoreLocation RL;
        public ReplaceOptions RO;
        public string sDownloadCacheFolder;
        public string sAlternativeLocation;
        public string sCurrentViewParentPath;
        public string sHybridLocation;
        public bool sRestoreHybrid;
        public bool IsMobile;
        public bool IsGCloud;
        public Dictionary<MachinePaths, string> RestoreMachinePaths = new Dictionary<MachinePaths, string>();
        public Dictionary<MachinePaths, string> CurrentMachinePaths = new Dictionary<MachinePaths, string>();
    }

    /// <summary>
    /// Options of a SQL Server database restore.
    /// </summary>
    public class SQLRestoreOptions
    {
        public string ServerName;
        public string DBName;
        public bool ckbOverWriteDatabase;
        public bool ckbPreserveReplication;
        public bool ckbRestrictAccess;
        public SharedClass.RecoveryState RecoveryState;
        public string StandbyFile;
        public bool ckbTaillogBeforeRestore;
        public bool ckbMaintainRestoringState;
        public string BackupFile;
        public bool ckbDeleteBackup;
        public string sDownloadCacheFolder;
        public string DownloadLocation;
    }

    /// <summary>
    /// One database backup file chosen on the SQL restore timeline.
    /// </summary>
    public class TimelineSelection
    {
        public string Path { get; set; }
        public int BackupType { get; set; }
        public ulong FileSize { get; set; }
        public string MurmerHash { get; set; }
        public ulong FileID { get; set; }
        public DateTime BackupTime { get; set; }
    }
}
