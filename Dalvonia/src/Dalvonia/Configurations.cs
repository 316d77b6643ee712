using System;

namespace Dalvonia
{
    // The configuration values that Settings loads from Config.xml (LoadConfigXML) and writes back (SaveConfig).
    public struct Configurations
    {
        public enum UpdateLevel
        {
            Regular = 0,
            Autoupdate = 1
        }

        public bool AllowAllWifi;
        public bool AllowBackupMarkers;
        public bool AllowBatteryMode;
        public bool AllowHiddenFiles;
        public int AllowedConnectionsTypes;
        public int BackupInterval;
        public bool BackupOnMeteredConnection;
        public int BackupPowerActionsType;
        public string BlockLevelExt;
        public int BlockLevelInterval;
        public string BrandUpgradeLink;
        public string CacheFolder;
        public bool Compression;
        public int DelayStartMinutes;
        public bool DontFollowJunctions;
        public bool EnableAddFiles;
        public bool EnableAppExit;
        public bool EnableAutoExclude;
        public bool EnableBackupInterval;
        public bool EnableColdStorage;
        public bool EnableContextMenu;
        public bool EnableHybridFilters;
        public bool EnableLog;
        public bool EnableMultiThreadedUpload;
        public bool EnablePassCode;
        public bool EnablePause;
        public bool EnableRAWProcessing;
        public bool EnableRemoveFiles;
        public bool EnableRunBackupNow;
        public bool EnableSSL;
        public bool EnableSharing;
        public bool EnableStream;
        public bool EnableTimedThrottling;
        public bool EnableUninstall;
        public bool EnabledHybridPasswordProtection;
        public bool EnbaleHybridBackup;
        public string ExceptionsLogServiceURL;
        public bool ExcludeEmptyFolders;
        public bool ForceClose;
        public string ForceCompressFiles;
        public string ForcedVssExt;
        public int FullScanInterval;
        public bool Gamemode;
        public string HybridBackupFolder;
        public string HybridPasswordProtectionPassword;
        public string HybridPasswordProtectionUserName;
        public int HybridSizeinGB;
        public bool IsColdSmartSelection;
        public bool IsDeploymentEmailVarified;
        public bool IsOldVersion;
        public bool IsThrottleEnabledNow;
        public DateTime LastFailedClientAccess;
        public DateTime LastForcedLogsSent;
        public DateTime LastForcedSSL;
        public DateTime LastOldVersionFlagReceived;
        public DateTime LastSuccessScan;
        public DateTime LastTrialExpiredPopupShown;
        public DateTime LastUpdateCheck;
        public bool LimitHybridBackupSize;
        public string LinkSourceID;
        public string MandatoryUpdateVersionNumber;
        public string NonCompArchives;
        public string NonCompAudio;
        public string NonCompDocuments;
        public string NonCompImages;
        public string NonCompVideo;
        public string OnlineServiceURL;
        public string PassCode;
        public bool PostBackupPowerActions;
        public string RenameExclude;
        public string RenameExcludedExtensions;
        public int ScheduleDays;
        public int ScheduleEndTime;
        public int ScheduleStartTime;
        public bool ShowBackgroundRunInfoBalloon;
        public bool ShowCESNotification;
        public bool ShowExitMessage;
        public bool ShowHiddenFiles;
        public bool ShowNoConfigToast;
        public int StorageType;
        public string TempServiceURL;
        public bool ThrottleEnabled;
        public int ThrottleEndTime;
        public int ThrottleSpeedBytes;
        public int ThrottleStartTime;
        public string WifiSafelist;
        public ulong nUploadSpeedMax;
        public ulong thumbSizeBytes;
        public UpdateLevel updateLevel;
    }
}
