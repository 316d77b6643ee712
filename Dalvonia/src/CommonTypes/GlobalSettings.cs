/*
 * Holds process-wide settings: file and folder paths, logging configuration, CPU core count and
 * the current CPU mode. Nothing is filled until nLoadGlobalSettings runs. That method copies the
 * paths from the Dalvonia.Settings singleton, resets the CPU mode to SmartMode, builds the
 * LogSettings, and returns 0 on success or -99 on failure with the exception message in
 * ErrorMessage. Most path properties have no setter, so they change only through another load.
 * CPUMode, UserForcedCPUMode, PortNumber, logSettings, ErrorMessage and SettingsFilePath can be
 * set directly, and CPUModesHandler writes CPUMode through CoreStaticMembers.oSettings.
 */
using System;
using System.Windows.Forms;
using GenieLog;
namespace Dalvonia.CommonTypes
{
    public class GlobalSettings
    {
        /// <summary>
        /// All path fields stay null until nLoadGlobalSettings runs, and a failure partway through
        /// leaves the earlier ones set and the later ones null.
        /// </summary>
        private string sAppDataRootPath = null;
        private string sTempFolderPath = null;

        private LogSettings ologSettings = null;

        /// <summary>
        /// Starts at 0 and changes only through the PortNumber setter, since the load does not
        /// touch it.
        /// </summary>
        private int nPortNumber = 0;

        private string sErrorMessage = null;

        private string sSettingsFilePath = null;
        private string sDataXMLFilePath = null;
        private string sRuleXMLFilePath = null;
        private string sAutoExcludeXMLFilePath = null;
        private string sPolicyXMLFilePath = null;
        private string sSmartSelectionsFilePath = null;
        private string sBackupCacheFolderPath = null;
        private string sSQLBackupCacheFolderPath = null;
        private string sThumbnailsCacheFolder = null;
        private string sOnlinePurgeFolderPath = null;
        private string sDeDupTempFolderPath = null;
        private string sFoldersTempFolderPath = null;
        private string sDataBasePath = null;


        /// <summary>
        /// Stays 0 if Environment.ProcessorCount throws during loading.
        /// </summary>
        private int nNumberofCPUCores = 0;
        /// <summary>
        /// Current CPU mode, reset to SmartMode by each load and switched by CPUModesHandler.
        /// </summary>
        private eunmCPUMode _CPUMode;
        /// <summary>
        /// Plain flag that nothing in this class reads.
        /// </summary>
        private bool _userForceCPUMode = false;

        public string AppDataRootPath
        {
            get
            {
                return sAppDataRootPath;
            }
        }
        public string TempFolderPath
        {
            get
            {
                return sTempFolderPath;
            }
        }
        public LogSettings logSettings
        {
            get
            {
                return ologSettings;
            }
            set
            {
                ologSettings = value;
            }
        }
        public int PortNumber
        {
            get
            {
                return nPortNumber;
            }
            set
            {
                nPortNumber = value;
            }
        }
        public string ErrorMessage
        {
            get
            {
                return sErrorMessage;
            }
            set
            {
                sErrorMessage = value;
            }
        }

        public string SettingsFilePath
        {
            get
            {
                return sSettingsFilePath;
            }
            set
            {
                sSettingsFilePath = value;
            }
        }
        public string DataXMLFilePath
        {
            get
            {
                return sDataXMLFilePath;
            }
        }
        public string RulesXMLFilePath
        {
            get
            {
                return sRuleXMLFilePath;
            }
        }
        public string AutoExcludeXMLFilePath
        {
            get
            {
                return sAutoExcludeXMLFilePath;
            }
        }
        public string PolicyXMLFilePath
        {
            get
            {
                return sPolicyXMLFilePath;
            }
        }
        public string SmartSelectionsFilePath
        {
            get
            {
                return sSmartSelectionsFilePath;
            }
        }
        public string BackupCacheFolderPath
        {
            get
            {
                return sBackupCacheFolderPath;
            }
        }

        public string SQLBackupCacheFolderPath
        {
            get
            {
                return sSQLBackupCacheFolderPath;
            }
        }

        public string ThumbnailsCacheFolder
        {
            get
            {
                return sThumbnailsCacheFolder;
            }
        }
        public string OnlinePurgeFolderPath
        {
            get
            {
                return sOnlinePurgeFolderPath;
            }
        }
        public string DeDupTempFolderPath
        {
            get
            {
                return sDeDupTempFolderPath;
            }
        }
        public string FoldersTempFolderPath
        {
            get
            {
                return sFoldersTempFolderPath;
            }
        }
        public string DataBasePath
        {
            get
            {
                return sDataBasePath;
            }
        }
        public int NumberofCPUCores
        {
            get
            {
                return nNumberofCPUCores;
            }
        }
        /// <summary>
        /// The setter only stores the value, with no check or notification, so the last writer
        /// wins.
        /// </summary>
        public eunmCPUMode CPUMode
        {
            get
            {
                return _CPUMode;
            }
            set
            {
                _CPUMode = value;
            }
        }
        public bool UserForcedCPUMode
        {
            get
            {
                return _userForceCPUMode;
            }
            set
            {
                _userForceCPUMode = value;
            }
        }
        /// <summary>
        /// With the defaults, the log goes to MainLog.txt in the configured logs folder. Returns 0
        /// and clears ErrorMessage on success, or -99 with ErrorMessage set to the exception
        /// message.
        /// </summary>
        public int nLoadGlobalSettings(string sLogFileName = "MainLog.txt", bool isService = false)
        {
            try
            {
                Dalvonia.Settings oClientSettings = Dalvonia.Settings.GetInstance();

                sTempFolderPath = oClientSettings._DalvoniaPaths.OnlineTempPath;
                sOnlinePurgeFolderPath = oClientSettings._DalvoniaPaths.OnlinePurgeTemp;
                sDataXMLFilePath = oClientSettings._DalvoniaPaths.DataXMLPath;
                sPolicyXMLFilePath = oClientSettings._DalvoniaPaths.PolicyXMLPath;
                sRuleXMLFilePath = oClientSettings._DalvoniaPaths.RulesXMLPath;
                sAutoExcludeXMLFilePath = oClientSettings._DalvoniaPaths.AutoExcludeXMLPath;
                sSmartSelectionsFilePath = oClientSettings._DalvoniaPaths.SmartSelectionXMLPath;
                sBackupCacheFolderPath = oClientSettings._DalvoniaPaths.BackupCacheDirectory;
                sSQLBackupCacheFolderPath = oClientSettings._DalvoniaPaths.SQLBackupCacheDirectory;
                sThumbnailsCacheFolder = oClientSettings._DalvoniaPaths.ThumbsCacheFolderPath;
                sDeDupTempFolderPath = oClientSettings._DalvoniaPaths.DeDupTempFolderPath;
                sFoldersTempFolderPath = oClientSettings._DalvoniaPaths.FoldersTempFolderPath;
                sDataBasePath = oClientSettings._DalvoniaPaths.DBPath;

                // Each load discards any mode chosen earlier, including one set by
                // CPUModesHandler.
                _CPUMode = eunmCPUMode.SmartMode;

                                         
                // The empty catch swallows any error here, so a failure to read the core count
                // does not fail the whole load.
                try
                {
                    nNumberofCPUCores = Environment.ProcessorCount;
                }
                catch
                {
                }

                ologSettings = new LogSettings();

                // The configured EnableLog flag applies only when not running as a service,
                // because the service branch below forces logging on.
                ologSettings.LoggingEnabled = oClientSettings._Configurations.EnableLog;
                ologSettings.MinLogLevel = LogActionType.Default;
                var logFile = ZetaLongPaths.ZlpPathHelper.Combine(oClientSettings._DalvoniaPaths.LogsFolder, sLogFileName);
                // For a service, the file goes to a Logs folder under the application base
                // directory instead of the configured logs folder, so the default name gives
                // Logs\MainLog.txt there.
                if (isService)
                {
                    ologSettings.LoggingEnabled = true;
                    logFile = ZetaLongPaths.ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", sLogFileName);
                }
                ologSettings.FilePath = logFile;
                // MultiInstance, bIsServerLog and bForceFlush are set true on every load, whatever
                // the caller passes.
                ologSettings.MultiInstance = true;
                ologSettings.bIsServerLog = true;
                ologSettings.bForceFlush = true;

                // Cleared only on success, so the message from an earlier failed load does not
                // remain.
                sErrorMessage = string.Empty;

                return 0;
            }
            catch (Exception ex)
            {
                // The exception can come from any step, so fields assigned before it keep their
                // new values.
                sErrorMessage = ex.Message;
                return -99;
            }
        }
    }
}
