/*
 * Process-wide shared state: static references to the logger, global settings, versioning manager,
 * shell handlers and backup state that other code such as CPUModesHandler reads and writes. It
 * also holds fixed values for the path length limit (32000) and a long-path folder name. The
 * reference fields start null and must be assigned before use.
 */
using System;
using GenieLog;

namespace Dalvonia.CommonTypes
{
    public static class CoreStaticMembers
    {
        public static int MAX_PATH
        {
            get { return _MaxPath; }
        }
        public static string LONG_PATH_FOLDER_NAME
        {
            get { return _LongPath; }
        }
        public static BackupManagerStatus oCurrentBackupManagerState;
        public static Logger ologger;
        public static GlobalSettings oSettings;
        public static Dalvonia.Versioning.VersioningManager oVersioningManager;
        public static IconOverlyHandler oIconOverlayhandler;
        public static ShellNotifyHandler oShellNotifyHandler;
        public static Dalvonia.BackupManager.CSEHandler oCSHandler;
        private static Int32 _MaxPath = 32000;
        private static string _LongPath = "Long_Path";
    }
}
