using System;
using System.Reflection;
using ZetaLongPaths;
using GenieLog;

namespace Dalvonia
{
    class SessionLogger
    {
        static GenieLog.Logger _logger;

        public static void InitLog()
        {
            string _path = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(Assembly.GetExecutingAssembly().Location), "Logs");

            _path = ZlpPathHelper.Combine(_path, @"SessionLaunchLog.txt");

            LogSettings _settings = new LogSettings(true, LogActionType.Delete, _path, true, true, true);

            _logger = new Logger("SessMan", _settings);
        }

        public static void InitLog( string fileName , string path = "")
        {
            string _path = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(Assembly.GetExecutingAssembly().Location), "Logs");

            if (!string.IsNullOrEmpty(path))
            {
                _path = path;
            }

            _path = ZlpPathHelper.Combine(_path, fileName);

            LogSettings _settings = new LogSettings(true, LogActionType.Delete, _path, true, true, true);

            _logger = new Logger("SessMan", _settings);
        }

        public static void LogString(string message)
        {
            if (_logger != null)
            {
                _logger.LogToFile(message);
            }
        }


        public static void LogError(string message)
        {
            if (_logger != null)
            {
                _logger.LogError(message);
            }
        }


        public static void LogException(string message, Exception ex = null)
        {
            if (_logger != null)
            {
                if(ex != null)
                {
                    _logger.LogException(message, ex);
                }
                else
                {
                    _logger.LogException(message);
                }
            }
        }
    }
}
