using System;
using System.Collections.Generic;
using System.Threading;
using LanreNor;
using Dalvonia.CommonTypes;
using Timeline.Online;

namespace Dalvonia
{
    /// <summary>
    /// Downloads the files of a restore (or an archive) from the backup server through
    /// Timeline.Online.XSPManager, one file at a time or, when MultiThreadedDownload is set, with as
    /// many threads as the download settings give. Each file is reported by eventDownloadComplete,
    /// progress by eventDownloadProgress and ReportSpeedEvent; a failure of the connection or of the
    /// account stops the batch and is reported by eventDownloadError.
    /// </summary>
    public class DownloadHandler : OnlineHandlerBase
    {
        public delegate void DownloadCompleteDelegate(DalvoniaErrorCodes code, ulong fileID, RestoreErrors error, bool bNeedCopy);
        public delegate void DownloadProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long uploadedBuffer, ulong fileID);
        public delegate void DownloadErrorDelegate(DalvoniaErrorCodes code);

        public event DownloadCompleteDelegate eventDownloadComplete;
        public event DownloadProgressDelegate eventDownloadProgress;
        public event DownloadErrorDelegate eventDownloadError;
        public override event ReportSpeedDelegate ReportSpeedEvent;

        public bool IsRestore { get; set; }
        public bool IsRemoteRestore { get; set; }
        public bool MultiThreadedDownload { get; set; }

        private const int _bufferSize = 64 * 1024;
        private Settings _settings;
        private volatile bool _bAborted;
        private readonly List<XSPManager> _managers = new List<XSPManager>();
        private readonly object _speedLock = new object();
        private long _bytesSinceSpeedReport;
        private DateTime _lastSpeedReport = DateTime.Now;

        public void SetSettings(Settings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Downloads every file of the list to its destination and returns when all are done, the
        /// download was aborted or an error stopped it.
        /// </summary>
        public void DoDownload(MachineInfo machineInfo, List<RestoreWorkers.DownloadFileInfo> files)
        {
            if (_settings == null)
                _settings = Settings.GetInstance();
            _bAborted = false;

            Queue<RestoreWorkers.DownloadFileInfo> queue = new Queue<RestoreWorkers.DownloadFileInfo>(files);
            int threadsCount = 1;
            if (MultiThreadedDownload)
            {
                _settings.SetDownloadThreadCount(_settings.GetDownloadThreadsCountFromSettings());
                threadsCount = Math.Max(1, Math.Min(_settings.GetDownloadThreadsCount(), files.Count));
            }

            List<Thread> threads = new List<Thread>();
            for (int i = 0; i < threadsCount; i++)
            {
                Thread thread = new Thread(() => DownloadThread(machineInfo, queue));
                thread.IsBackground = true;
                threads.Add(thread);
                thread.Start();
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
        }

        private void DownloadThread(MachineInfo machineInfo, Queue<RestoreWorkers.DownloadFileInfo> queue)
        {
            XSPManager manager = new XSPManager();
            lock (_managers)
            {
                _managers.Add(manager);
            }

            while (!_bAborted)
            {
                RestoreWorkers.DownloadFileInfo file;
                lock (queue)
                {
                    if (queue.Count == 0)
                        break;
                    file = queue.Dequeue();
                }
                DownloadFile(manager, machineInfo, file);
            }
        }

        /// <summary>
        /// One file: XSPManager reads it chunk by chunk from its URL into the destination and answers
        /// with exactly one of its callbacks (complete, error or aborted).
        /// </summary>
        private void DownloadFile(XSPManager manager, MachineInfo machineInfo, RestoreWorkers.DownloadFileInfo file)
        {
            manager.MachineStatusInfoInner = delegate { };
            manager.DownloadProgressInner = (name, transferred, total, count, bytesSinceLastUpdate, isVerify) =>
            {
                eventDownloadProgress?.Invoke(name, transferred, total, count, bytesSinceLastUpdate, file.fileID);
                ReportSpeed(bytesSinceLastUpdate);
            };
            manager.ProgressDownloadSingleCompleteInner = (name, succeeded, code, size) =>
            {
                if (succeeded)
                    eventDownloadComplete?.Invoke(DalvoniaErrorCodes.Success, file.fileID, RestoreErrors.NoError, true);
                else
                    eventDownloadComplete?.Invoke(code, file.fileID, code == DalvoniaErrorCodes.GENERAL_IO_ERROR ? RestoreErrors.OnlineFileNotFound : RestoreErrors.DownloadFail, false);
            };
            manager.ErrorOccurredInner = (code, message) =>
            {
                ologger.LogError(string.Format("Download of {0} failed: {1} {2}", file.sDownloadDestination, code, message));
                if (_bAborted)
                    return;
                _bAborted = true;
                eventDownloadError?.Invoke(code);
            };
            manager.DownloadAbortedInner = name =>
            {
                ologger.LogToFile("Download aborted: " + name);
            };

            ologger.LogToFile(string.Format("Downloading {0} to {1}", file.sURL, file.sDownloadDestination));
            Dictionary<string, string> names = new Dictionary<string, string> { { file.sURL, file.sDownloadDestination } };
            manager.GetNormalFiles(file.sURL, machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineName ?? string.Empty,
                machineInfo.MachineGUID, names, int.MaxValue, (long)file.size, 0, _bufferSize, string.Empty, (long)file.size, 0,
                _settings._OnlineSettings.UserID.ToString(), machineInfo.MachineGUID);
        }

        private void ReportSpeed(long bytes)
        {
            double speed = -1;
            lock (_speedLock)
            {
                _bytesSinceSpeedReport += bytes;
                double seconds = (DateTime.Now - _lastSpeedReport).TotalSeconds;
                if (seconds >= 1)
                {
                    speed = _bytesSinceSpeedReport / seconds;
                    _bytesSinceSpeedReport = 0;
                    _lastSpeedReport = DateTime.Now;
                }
            }
            if (speed >= 0)
                ReportSpeedEvent?.Invoke(speed);
        }

        /// <summary>
        /// Stops the running downloads; files not yet finished are not reported
        /// </summary>
        public override void vDownloadAbort(bool bPause = false)
        {
            _bAborted = true;
            lock (_managers)
            {
                foreach (XSPManager manager in _managers)
                {
                    manager.Abort(bPause);
                }
            }
        }

        // A download is started by DoDownload, not by an online request.
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            throw new NotSupportedException();
        }
    }
}
