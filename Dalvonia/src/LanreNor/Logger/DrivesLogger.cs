using System;
using Dalvonia;
using GenieLog;
using ZetaLongPaths;

namespace LanreNor.Logger
{
    // The log of drive detection, Drives.log in the settings' logs folder.
    public class DrivesLogger
    {
        private static DrivesLogger instance;
        private readonly GenieLog.Logger logger;

        private DrivesLogger()
        {
            logger = new GenieLog.Logger("Drives", new LogSettings(Settings.EnableLogging, LogActionType.SaveToFile,
                ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.LogsFolder ?? AppDomain.CurrentDomain.BaseDirectory, "Drives.log"), false, true, false));
        }

        public static DrivesLogger Instance
        {
            get { return instance ?? (instance = new DrivesLogger()); }
        }

        public void WriteLog(string message)
        {
            logger.LogToFile(message);
        }

        public void WriteLogError(string message)
        {
            logger.LogError(message);
        }

        public void WriteLogException(string message, Exception ex)
        {
            logger.LogException(message, ex);
        }
    }
}
