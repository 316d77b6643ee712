using System;
using System.IO;
using System.Reflection;
using GenieLog;
using ZetaLongPaths;
namespace FreeCache
{
    public static class FreeLogger
    {
        static Logger _logger;

        public static void InitLog()
        {
            string filePath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(Assembly.GetExecutingAssembly().Location), "Logs");
            filePath = ZlpPathHelper.Combine(filePath, "FreeCacheLog.txt");
            LogSettings logSettings = new LogSettings(
             enable: true, //enable or disable log
             logActionType: LogActionType.LogOnCreation, //Log writing type, choose between LogOnCreation or LogAtClosing
             logFilePath: filePath, //Log File path
             clearLogFile: true, //Specifies if the old log file should be deleted before creating new log file
             impressLogDate: true, //specifies if current date and time should be written in each log or not
             impressStackTrace: true //Specifies if current stack trace should be written in each log or not
             );
            _logger = new Logger("FC", logSettings);
        }

        public static void InitLog(string fileName)
        {
            string filePath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(Assembly.GetExecutingAssembly().Location), "Logs");
            filePath = ZlpPathHelper.Combine(filePath, fileName);
            LogSettings logSettings = new LogSettings(
             enable: true, //enable or disable log
             logActionType: LogActionType.LogOnCreation, //Log writing type, choose between LogOnCreation or LogAtClosing
             logFilePath: filePath, //Log File path
             clearLogFile: true, //Specifies if the old log file should be deleted before creating new log file
             impressLogDate: true, //specifies if current date and time should be written in each log or not
             impressStackTrace: true //Specifies if current stack trace should be written in each log or not
             );
            _logger = new Logger("FC", logSettings);
        }

        public static void LogString(string message)
        {
            if (_logger != null)
                _logger.LogToFile(message);
        }
        public static void LogError(string message)
        {
            if (_logger != null)
                _logger.LogError(message);
        }
        public static void LogException(string message, Exception ex = null)
        {
            if (_logger == null)
                return;
            if (ex != null)
                _logger.LogException(message, ex);
            else
                _logger.LogException(message);
        }
    }
}
