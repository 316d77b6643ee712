/*
 * The browse layer of the window's SQL pages: the account's server, its SQL machines, the databases
 * backed up from one of them and the backup files of one database. It goes through the same online
 * handlers as BrowserManage. The SQL backup job stores each backup of a database at
 * "<server>|<database>/<job>/Full/<time>/<job>.bak", its differentials under ".../Diff/<time>/"
 * (".dif") and its logs under ".../Trans/<time>/" (".tlog"), <time> being the backup's UTC file
 * time, <server> "host" or "host/instance".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.SQLBackupManager;
using LanreNor;

namespace QuavaNix
{
    public class SQLBrowserManager
    {
        public delegate void SQLMachinesListCompleteDelegate(List<MachineItem> Machines);
        public delegate void SQLMachinesListErrorDelegate(DalvoniaErrorCodes code);
        public delegate void DatabaseListCompleteDelegate(ArrayList databases);
        public delegate void DatabasesListErrorDelegeate(DalvoniaErrorCodes code);
        public delegate void SQLServerURLCompleteDelegate(string serverURL);
        public delegate void SQLServerURLErrorDelegate(DalvoniaErrorCodes code);
        public delegate void BackupTypesListCompleteDelegate(string database, List<TimelineSelection> backups);
        public delegate void BackupTypesListErrorDelegeate(DalvoniaErrorCodes code);

        public event SQLMachinesListCompleteDelegate eventListSQLMachineComplete;
        public event SQLMachinesListErrorDelegate eventSQLMachinesListError;
        public event DatabaseListCompleteDelegate eventListDatabasesComplete;
        public event DatabasesListErrorDelegeate eventListDatabasesError;
        public event SQLServerURLCompleteDelegate eventSQLServerURLComplete;
        public event SQLServerURLErrorDelegate eventSQLServerURLError;
        public event BackupTypesListCompleteDelegate eventListBackuptTypesComplete;
        public event BackupTypesListErrorDelegeate eventListBackupTypesError;

        /// <summary>
        /// One SQL machine of the account.
        /// </summary>
        public class MachineItem
        {
            public string MachineName { get; set; }
            public string MachineGUID { get; set; }
            public MachineInfo.FlagsNumbers MachineFlags;
            public MachineInfo.MachineStatus MachineStatus;
        }

        private readonly BrowserManage _browser = new BrowserManage();

        public SQLBrowserManager()
        {
            _browser.eventServerURLComplete += delegate(string url) { if (eventSQLServerURLComplete != null) eventSQLServerURLComplete(url); };
            _browser.eventServerURLError += delegate(DalvoniaErrorCodes code) { if (eventSQLServerURLError != null) eventSQLServerURLError(code); };
        }

        public void GetServerURL(GetFilesAndFolders.UserInfo info)
        {
            _browser.GetServerURL(info);
        }

        /// <summary>
        /// Lists the account's machines that back up SQL Server databases.
        /// </summary>
        public void GetSQLMachinesList(GetFilesAndFolders.UserInfo info)
        {
            BrowserManage browser = new BrowserManage();
            browser.eventListMachineComplete += delegate(List<BrowserManage.MachineItem> machines, BrowserManage.PlanInfo plan)
            {
                List<MachineItem> sqlMachines = new List<MachineItem>();
                foreach (BrowserManage.MachineItem machine in machines)
                {
                    if (machine.MachineType == MachineInfo.MachineType.SQL ||
                        machine.MachineSubType == MachineInfo.MachineSubType.SQLServer ||
                        (machine.MachineFlags & MachineInfo.FlagsNumbers.HasSQLBackup) == MachineInfo.FlagsNumbers.HasSQLBackup)
                    {
                        sqlMachines.Add(new MachineItem { MachineName = machine.MachineName, MachineGUID = machine.MachineGUID, MachineFlags = machine.MachineFlags, MachineStatus = machine.MachineStatus });
                    }
                }
                if (eventListSQLMachineComplete != null)
                    eventListSQLMachineComplete(sqlMachines);
            };
            browser.eventMachinesListError += delegate(DalvoniaErrorCodes code) { if (eventSQLMachinesListError != null) eventSQLMachinesListError(code); };
            browser.GetMachinesList(info);
        }
        /// <summary>
        /// Lists the databases backed up from the selected machine (info.GUID); raises
        /// eventListDatabasesComplete with one Files row per database, its FilePath being the
        /// database's folder and its Text "host/instance/database".
        /// </summary>
        public void GetDatabasesList(GetFilesAndFolders.UserInfo info)
        {
            ArrayList databases = new ArrayList();
            try
            {
                foreach (Files top in ListFolder(info, ""))
                {
                    if (top.IsFile) continue;
                    if (top.Name.Contains("|"))
                    {
                        AddDatabase(databases, top, "");
                        continue;
                    }
                    foreach (Files instance in ListFolder(info, top.FilePath))
                    {
                        if (!instance.IsFile && instance.Name.Contains("|"))
                            AddDatabase(databases, instance, top.Name + "/");
                    }
                }
            }
            catch (ListException ex)
            {
                if (eventListDatabasesError != null)
                    eventListDatabasesError(ex.Code);
                return;
            }
            if (eventListDatabasesComplete != null)
                eventListDatabasesComplete(databases);
        }

        private static void AddDatabase(ArrayList databases, Files folder, string host)
        {
            folder.Text = host + folder.Name.Replace('|', '/');
            databases.Add(folder);
        }

        /// <summary>
        /// Lists every backup file of one database (its folder), oldest first; raises
        /// eventListBackuptTypesComplete with them as timeline points.
        /// </summary>
        public void GetBackupTypesList(GetFilesAndFolders.UserInfo info, string databaseFolder)
        {
            List<TimelineSelection> backups = new List<TimelineSelection>();
            try
            {
                CollectBackups(info, databaseFolder, backups);
            }
            catch (ListException ex)
            {
                if (eventListBackupTypesError != null)
                    eventListBackupTypesError(ex.Code);
                return;
            }
            backups.Sort(delegate(TimelineSelection a, TimelineSelection b) { return a.BackupTime.CompareTo(b.BackupTime); });
            if (eventListBackuptTypesComplete != null)
                eventListBackuptTypesComplete(databaseFolder, backups);
        }

        private static void CollectBackups(GetFilesAndFolders.UserInfo info, string folder, List<TimelineSelection> backups)
        {
            foreach (Files file in ListFolder(info, folder))
            {
                if (!file.IsFile)
                {
                    CollectBackups(info, file.FilePath, backups);
                    continue;
                }
                SharedClass.RestorationType type;
                string name = file.Name.ToLowerInvariant();
                if (name.EndsWith(".bak")) type = SharedClass.RestorationType.Complete;
                else if (name.EndsWith(".dif")) type = SharedClass.RestorationType.Diff;
                else if (name.EndsWith(".tlog")) type = SharedClass.RestorationType.Trans;
                else continue;
                // The folder holding the file is named after the backup's time.
                string[] parts = file.FilePath.Replace('\\', '/').Split('/');
                long time;
                DateTime backupTime = parts.Length > 1 && long.TryParse(parts[parts.Length - 2], out time) ? DateTime.FromFileTimeUtc(time) : file.ModificationDate;
                backups.Add(new TimelineSelection { Path = file.FilePath, BackupType = (int)type, FileSize = file.Size, BackupTime = backupTime });
            }
        }

        private class ListException : Exception
        {
            public DalvoniaErrorCodes Code;
        }

        private static List<Files> ListFolder(GetFilesAndFolders.UserInfo info, string path)
        {
            List<Files> result = new List<Files>();
            DalvoniaErrorCodes error = DalvoniaErrorCodes.NoError;
            ManualResetEvent done = new ManualResetEvent(false);
            BrowserManage browser = new BrowserManage();
            browser.eventListFilesComplete += delegate(ArrayList files, string sPath, bool bIsColdStorage)
            {
                foreach (Files f in files) result.Add(f);
                done.Set();
            };
            browser.eventListFilesError += delegate(DalvoniaErrorCodes code) { error = code; done.Set(); };
            browser.GetFilesToView(info, path, false, false, false);
            done.WaitOne();
            if (error != DalvoniaErrorCodes.NoError)
                throw new ListException { Code = error };
            return result;
        }
    }
}
