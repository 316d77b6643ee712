using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GenieLog
{
    // How a Logger writes: where, whether at all, and what each line carries.
    public class LogSettings
    {
        public bool LoggingEnabled;
        public LogActionType MinLogLevel;
        public string FilePath;
        public bool ClearLogFile;
        public bool ImpressLogDate = true;
        public bool ImpressStackTrace;
        public bool MultiInstance;
        public bool bIsServerLog;
        public bool bForceFlush;

        public LogSettings()
        {
        }

        public LogSettings(bool enable, LogActionType logActionType, string logFilePath, bool clearLogFile, bool impressLogDate, bool impressStackTrace)
        {
            LoggingEnabled = enable;
            MinLogLevel = logActionType;
            FilePath = logFilePath;
            ClearLogFile = clearLogFile;
            ImpressLogDate = impressLogDate;
            ImpressStackTrace = impressStackTrace;
        }
    }

    // Writes the log lines of one component to its log file.
    public class Logger
    {
        private static readonly object fileLock = new object();
        private readonly string _name;
        public readonly LogSettings _settings;

        public Logger(string name, LogSettings settings)
        {
            _name = name;
            _settings = settings ?? new LogSettings();
            if (_settings.LoggingEnabled && !string.IsNullOrEmpty(_settings.FilePath))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settings.FilePath)));
                    if (_settings.ClearLogFile && File.Exists(_settings.FilePath))
                        File.Delete(_settings.FilePath);
                }
                catch
                {
                }
            }
        }

        public void LogToFile(string message, LogActionStatus status = default(LogActionStatus), LogActionType type = default(LogActionType))
        {
            Write(status.ToString(), type.ToString(), message, false);
        }

        public void LogToFile_DEBUG(string message)
        {
            Write("DEBUG", string.Empty, message, false);
        }

        public void LogError(string message, LogActionStatus status = default(LogActionStatus), LogActionType type = default(LogActionType))
        {
            Write("ERROR", type.ToString(), message, true);
        }

        public void LogException(string message, Exception ex = null, LogActionStatus status = default(LogActionStatus), LogActionType type = default(LogActionType))
        {
            Write("EXCEPTION", type.ToString(), ex == null ? message : message + " " + ex, true);
        }

        private void Write(string status, string type, string message, bool withStack)
        {
            if (!_settings.LoggingEnabled || string.IsNullOrEmpty(_settings.FilePath))
                return;
            StringBuilder line = new StringBuilder();
            if (_settings.ImpressLogDate)
                line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ');
            line.Append('[').Append(_name).Append("] ").Append(status);
            if (type.Length > 0)
                line.Append(' ').Append(type);
            line.Append(": ").Append(message);
            if (withStack && _settings.ImpressStackTrace)
                line.Append(Environment.NewLine).Append(new StackTrace(2, false));
            try
            {
                lock (fileLock)
                    File.AppendAllText(_settings.FilePath, line.Append(Environment.NewLine).ToString());
            }
            catch
            {
            }
        }
    }
}
