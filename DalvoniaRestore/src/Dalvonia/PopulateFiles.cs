/*
 * Builds the list of files of a restore before it starts ("population"), on its own thread, while
 * the window waits for it. Files are listed on the server: ListFilesForDownload for a selection of
 * files, folders and versions, ListVersionsForDownload for a date range; a resumed Cold Storage
 * restore reads its list back from the job's database instead, and fails its integrity check when
 * that cannot be done. A SQL restore lists the selected backup files of the database the same way
 * and records them in ListDBForDownload. The window polls IsRunning and Failed; a failed listing
 * is retried by the window with StartPopulating (FailReason carries the server's code).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia
{
    public class PopulateFiles : Form
    {
        public enum PopulationError
        {
            None,
            Failed,
            Aborted,
            IntegrityFailed
        }

        public class ExitCode
        {
            public PopulationError ExitError = PopulationError.None;

            public override string ToString()
            {
                return ExitError.ToString();
            }
        }

        private RestoreWorkers _worker;
        private readonly bool _continueCS;
        private Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> _files;
        private Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> _sqlFiles;
        private GetFilesAndFolders.UserInfo _userInfo;
        private readonly ExitCode _exitCode = new ExitCode();
        private Thread _thread;
        private volatile bool _running;
        private volatile bool _aborted;
        private volatile bool _failIntegrity;
        private ListFilesForDownload _filesHandler;
        private ListVersionsForDownload _versionsHandler;

        public bool Failed { get; set; }
        public DalvoniaErrorCodes FailReason { get; private set; }

        public PopulateFiles(RestoreWorkers worker, bool continueCS)
        {
            _worker = worker;
            _continueCS = continueCS;
            Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");
        }

        public void SetFilesToPopulate(Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> files)
        {
            _files = files;
        }

        public void SetSQLFilesToPopulate(Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> files)
        {
            _sqlFiles = files;
        }

        public void SetUserInfo(GetFilesAndFolders.UserInfo userInfo)
        {
            _userInfo = userInfo;
        }

        /// <summary>
        /// Starts (or, after a failure, restarts) the listing; forceCancelPreviousJobs lets the
        /// server drop the account's earlier Cold Storage jobs.
        /// </summary>
        public void StartPopulating(bool forceCancelPreviousJobs)
        {
            _running = true;
            _thread = new Thread(() => Populate(forceCancelPreviousJobs));
            _thread.IsBackground = true;
            _thread.Name = "PopulateFiles";
            _thread.Start();
        }

        public bool IsRunning()
        {
            return _running;
        }

        public void AbortJob()
        {
            _aborted = true;
            if (_filesHandler != null)
                _filesHandler.AbortPopulation();
            if (_versionsHandler != null)
                _versionsHandler.AbortPopulation();
            _exitCode.ExitError = PopulationError.Aborted;
            _running = false;
        }

        public ExitCode GetExitCode()
        {
            return _exitCode;
        }

        public bool IsFailIntegrity()
        {
            return _failIntegrity;
        }

        public RestoreWorkers GetFinishedWorker()
        {
            return _worker;
        }

        private void Populate(bool forceCancelPreviousJobs)
        {
            try
            {
                if (_continueCS)
                {
                    // The list of a resumed Cold Storage restore is in the job's database (the worker reports the
                    // rows read through DBFileInfoProgressCbk).
                    _worker.DBFileInfoProgressCbk = delegate(long count) { };
                    if (!(_worker.ReadFileInfoFromDB() && _worker.ReadDeltaItemsFromDB() && _worker.ReadChunksItemsFromDB() &&
                          _worker.ReadFinishedItemsFromDB() && _worker.ReadLastReadyItems()))
                    {
                        CoreStaticMembers.ologger.LogError("Failed reading the Cold Storage restore job from its database");
                        _failIntegrity = true;
                        Finish(PopulationError.IntegrityFailed);
                        return;
                    }
                    Finish(PopulationError.None);
                    return;
                }

                MachineInfo machineInfo = _worker.GetMachineInfo();
                if (machineInfo == null)
                {
                    machineInfo = new MachineInfo();
                    machineInfo.AccountEmail = _userInfo.UserName;
                    machineInfo.AccountPassWord = _userInfo.Password;
                    machineInfo.MachineGUID = _userInfo.GUID;
                    machineInfo.Flags = _userInfo.MachineFlags;
                    _worker.SetMachineInfo(machineInfo);
                }
                Settings settings = Settings.GetInstance();
                settings.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, "", "", "", "");
                settings._Configurations.TempServiceURL = _worker.TempServer;

                Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> files = _files;
                if (_sqlFiles != null)
                    files = SQLFilesAsFiles();

                ManualResetEvent done = new ManualResetEvent(false);
                DalvoniaErrorCodes result = DalvoniaErrorCodes.NoError;
                bool listed = false;
                if (_worker.EnableDateRange && _sqlFiles == null)
                {
                    _versionsHandler = new ListVersionsForDownload();
                    _versionsHandler.ForceResetCSJobs = forceCancelPreviousJobs;
                    _versionsHandler.eventDownloadListFilesComplete += delegate(DalvoniaErrorCodes code, RestoreWorkers worker) { _worker = worker; listed = true; done.Set(); };
                    _versionsHandler.eventDownloadListFilesError += delegate(DalvoniaErrorCodes code) { result = code; done.Set(); };
                    _versionsHandler.eventDownloadListFilesProgress += delegate(long count) { };
                    _versionsHandler.SetSettings(settings);
                    _versionsHandler.GetVersionsList(machineInfo, files, _worker);
                }
                else
                {
                    _filesHandler = new ListFilesForDownload();
                    _filesHandler.ForceResetCSJobs = forceCancelPreviousJobs;
                    _filesHandler.eventDownloadListFilesComplete += delegate(DalvoniaErrorCodes code, RestoreWorkers worker) { _worker = worker; listed = true; done.Set(); };
                    _filesHandler.eventDownloadListFilesError += delegate(DalvoniaErrorCodes code) { result = code; done.Set(); };
                    _filesHandler.eventDownloadListFilesProgress += delegate(long count) { };
                    _filesHandler.SetSettings(settings);
                    _filesHandler.GetFilesList(machineInfo, ref files, _worker, _worker.bIsColdStorageRestore);
                }

                while (!done.WaitOne(200))
                {
                    if (_aborted)
                        return;
                }
                if (_aborted)
                    return;

                if (!listed)
                {
                    CoreStaticMembers.ologger.LogError("Listing the files to restore failed: " + result);
                    FailReason = result;
                    Failed = true;
                    return;
                }

                if (_sqlFiles != null)
                    RecordSQLFiles();
                Finish(PopulationError.None);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Population failed", ex);
                Finish(PopulationError.Failed);
            }
        }

        private void Finish(PopulationError error)
        {
            if (_aborted)
                return;
            _exitCode.ExitError = error;
            _running = false;
        }

        // A SQL restore downloads the chosen backup files of the database like any file.
        private Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> SQLFilesAsFiles()
        {
            Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> files = new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();
            foreach (KeyValuePair<string, RestoreWorkers.RestoreMachineSQLItemInfo> machine in _sqlFiles)
            {
                RestoreWorkers.RestoreMachineItemInfo info = new RestoreWorkers.RestoreMachineItemInfo();
                info.MachineFlags = machine.Value.MachineFlags;
                info.ColdJobID = machine.Value.ColdJobID;
                foreach (RestoreWorkers.RestoreSQLItemInfo item in machine.Value.Items)
                    info.Items.Add(new RestoreWorkers.RestoreItemInfo { Path = item.Path, Folder = false, Version = -1 });
                files[machine.Key] = info;
            }
            return files;
        }

        // Each listed backup file is recorded under its restore-list id, for the database restore
        // that runs once all of them are downloaded; it is copied into the download location under
        // its id (two logs of a database share a name) and restored from there.
        private void RecordSQLFiles()
        {
            ListDBForDownload._ListSQLBackupFiles = new Dictionary<ulong, RestoreWorkers.RestoreSQLItemInfo>();
            List<RestoreWorkers.RestoreSQLItemInfo> items = new List<RestoreWorkers.RestoreSQLItemInfo>();
            foreach (RestoreWorkers.RestoreMachineSQLItemInfo machine in _sqlFiles.Values)
                items.AddRange(machine.Items);
            items.Sort(delegate(RestoreWorkers.RestoreSQLItemInfo a, RestoreWorkers.RestoreSQLItemInfo b) { return a.BackupDate.CompareTo(b.BackupDate); });
            foreach (RestoreWorkers.RestoreSQLItemInfo item in items)
            {
                foreach (ulong key in _worker.GetRestoreListKeys())
                {
                    RestoreFileInfoItem file = _worker.GetItemInRestoreListByID(key);
                    if (file != null && string.Compare(file.FilePath.Replace('\\', '/').TrimStart('/'), item.Path.Replace('\\', '/').TrimStart('/'), true) == 0)
                    {
                        file.RestoreLocation = ZetaLongPaths.ZlpPathHelper.Combine(_worker.SQLOptions.DownloadLocation, key + "_" + ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(file.FilePath));
                        _worker.AddOrUpdateItemInRestoreList(key, file, false);
                        item.Path = file.RestoreLocation;
                        ListDBForDownload._ListSQLBackupFiles[key] = item;
                        break;
                    }
                }
            }
        }
    }
}
