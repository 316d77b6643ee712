/*
 * The browse layer of the restore window. It asks the backup server, through the library's online
 * handlers (GetServerURL, ListMachines, ListFilesForView), for the account's server, the
 * account's machines and the folders of one machine, and raises the window's events with the
 * answers turned into MachineItem, PlanInfo and Files rows. Each call runs on the caller's thread
 * (the window starts one thread per request; a request whose thread it aborts raises no error).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;
using FileFlags = Dalvonia.BackupManager.FileFlags.FlagsNumbers;

namespace QuavaNix
{
    public class BrowserManage
    {
        public delegate void ServerURLCompleteDelegate(string serverURL);
        public delegate void ServerURLErrorDelegate(DalvoniaErrorCodes code);
        public delegate void MachinesListCompleteDelegate(List<MachineItem> Machines, PlanInfo PlanInfo);
        public delegate void MachinesListErrorDelegate(DalvoniaErrorCodes code);
        public delegate void FilesListCompleteDelegate(ArrayList files, string sPath, bool bIsColdStorage);
        public delegate void FilesListErrorDelegate(DalvoniaErrorCodes code);

        public event ServerURLCompleteDelegate eventServerURLComplete;
        public event ServerURLErrorDelegate eventServerURLError;
        public event MachinesListCompleteDelegate eventListMachineComplete;
        public event MachinesListErrorDelegate eventMachinesListError;
        public event FilesListCompleteDelegate eventListFilesComplete;
        public event FilesListErrorDelegate eventListFilesError;

        /// <summary>
        /// One machine of the signed-in account, as the server lists it.
        /// </summary>
        public class MachineItem
        {
            public string MachineName { get; set; }
            public string MachineGUID { get; set; }
            public string ComputerName;
            public MachineInfo.MachineType MachineType;
            public MachineInfo.MachineSubType MachineSubType;
            public MachineInfo.MachineStatus MachineStatus;
            public MachineInfo.FlagsNumbers MachineFlags;
            public string EncPass;
            public Dictionary<RestoreOptions.MachinePaths, string> MachinePaths = new Dictionary<RestoreOptions.MachinePaths, string>();

            public bool IsEncrypted
            {
                get { return (MachineFlags & MachineInfo.FlagsNumbers.IsCustomEncryption) == MachineInfo.FlagsNumbers.IsCustomEncryption; }
            }

            public bool isMobile()
            {
                return MachineType == MachineInfo.MachineType.Mobile ||
                       MachineSubType == MachineInfo.MachineSubType.Android ||
                       (MachineFlags & MachineInfo.FlagsNumbers.IsAndroidDevice) == MachineInfo.FlagsNumbers.IsAndroidDevice;
            }

            public bool IsMac()
            {
                return (MachineFlags & MachineInfo.FlagsNumbers.IsMac) == MachineInfo.FlagsNumbers.IsMac;
            }

            public override string ToString()
            {
                return MachineName;
            }
        }

        /// <summary>
        /// What the account's plan allows, as the server lists it with the machines.
        /// </summary>
        public class PlanInfo
        {
            public bool IsADFS;
            public int Mobiles;

            public bool AllowMobileRestore()
            {
                return Mobiles != 0;
            }
        }

        private Dalvonia.OnlineHandlerBase _currentHandler;

        /// <summary>
        /// Loads the account into the settings the handlers send with each request; the account's
        /// own server, once known, is the one the request goes to.
        /// </summary>
        private static Settings PrepareSettings(GetFilesAndFolders.UserInfo info)
        {
            Settings settings = Settings.GetInstance();
            settings.LoadOnlineSettings(info.UserName, info.Password, info.GUID, "", "", "", "");
            settings._Configurations.TempServiceURL = info.Server;
            return settings;
        }

        private static MachineInfo ToMachineInfo(GetFilesAndFolders.UserInfo info)
        {
            MachineInfo mi = new MachineInfo();
            mi.AccountEmail = info.UserName;
            mi.AccountPassWord = info.Password;
            mi.MachineGUID = info.GUID;
            mi.Flags = info.MachineFlags;
            return mi;
        }

        /// <summary>
        /// Asks the entry server which server holds the account; raises eventServerURLComplete
        /// with its address (Region/ServerURL of the answer).
        /// </summary>
        public void GetServerURL(GetFilesAndFolders.UserInfo info)
        {
            try
            {
                Settings settings = PrepareSettings(info);
                settings._Configurations.TempServiceURL = null;
                foreach (KeyValuePair<int, ServerInfo> server in settings.Servers)
                {
                    if (server.Value != null && !string.IsNullOrEmpty(server.Value.ServerURL))
                    {
                        settings._Configurations.OnlineServiceURL = server.Value.ServerURL;
                        break;
                    }
                }

                Dalvonia.GetServerURL handler = new Dalvonia.GetServerURL();
                handler.OnlineHandlerActionCompleteEvent += delegate(string response)
                {
                    string url = null;
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(response);
                        XmlNode node = doc.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");
                        if (node != null)
                            url = node.InnerText;
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed parsing server url response", ex);
                    }
                    if (eventServerURLComplete != null)
                        eventServerURLComplete(url);
                };
                handler.OnlineHandlerErrorEvent += delegate(DalvoniaErrorCodes code, string response)
                {
                    if (eventServerURLError != null)
                        eventServerURLError(code);
                };
                handler.SetSettings(settings);
                _currentHandler = handler;
                handler.vSendOnlineHandlerRequest(ToMachineInfo(info));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("GetServerURL failed", ex);
                if (eventServerURLError != null)
                    eventServerURLError(DalvoniaErrorCodes.FailedToConnect);
            }
        }

        /// <summary>
        /// Lists the account's machines and its plan; raises eventListMachineComplete.
        /// </summary>
        public void GetMachinesList(GetFilesAndFolders.UserInfo info)
        {
            try
            {
                ListMachines handler = new ListMachines();
                handler.OnlineHandlerActionCompleteEvent += delegate(string response)
                {
                    List<MachineItem> machines = new List<MachineItem>();
                    PlanInfo plan = new PlanInfo();
                    try
                    {
                        ParseMachines(response, machines, plan);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Failed parsing machines list", ex);
                        if (eventMachinesListError != null && (Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
                            eventMachinesListError(DalvoniaErrorCodes.RequestFailed);
                        return;
                    }
                    if (eventListMachineComplete != null)
                        eventListMachineComplete(machines, plan);
                };
                handler.OnlineHandlerErrorEvent += delegate(DalvoniaErrorCodes code, string response)
                {
                    if (eventMachinesListError != null && (Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
                        eventMachinesListError(code);
                };
                handler.isManualLogin(info.IsManualLogin);
                handler.SetSettings(PrepareSettings(info));
                _currentHandler = handler;
                handler.vSendOnlineHandlerRequest(ToMachineInfo(info));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("GetMachinesList failed", ex);
                if (eventMachinesListError != null && (Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
                    eventMachinesListError(DalvoniaErrorCodes.FailedToConnect);
            }
        }

        private static void ParseMachines(string response, List<MachineItem> machines, PlanInfo plan)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            XmlNode account = doc.SelectSingleNode("/OnlineApi/Response/Message/Machines/Account");
            if (account != null && account.Attributes != null)
            {
                plan.IsADFS = string.Compare(Attribute(account, "IsADFSAccount"), "true", true) == 0 || Attribute(account, "IsADFSAccount") == "1";
                int mobiles;
                if (int.TryParse(Attribute(account, "Mobiles"), out mobiles))
                    plan.Mobiles = mobiles;
            }

            foreach (XmlNode node in doc.SelectNodes("/OnlineApi/Response/Message/Machines/Machine"))
            {
                string guid = Attribute(node, "GUID");
                if (string.IsNullOrEmpty(guid))
                    continue;

                MachineItem item = new MachineItem();
                item.MachineGUID = guid;
                item.ComputerName = Attribute(node, "ComputerName");
                item.MachineName = string.IsNullOrEmpty(Attribute(node, "MachineName")) ? item.ComputerName : Attribute(node, "MachineName");
                item.MachineType = (MachineInfo.MachineType)ToLong(Attribute(node, "MachineType"));
                item.MachineSubType = (MachineInfo.MachineSubType)ToLong(Attribute(node, "MachineSubType"));
                item.MachineStatus = (MachineInfo.MachineStatus)ToLong(Attribute(node, "Status"));
                item.MachineFlags = (MachineInfo.FlagsNumbers)ToLong(Attribute(node, "Flags"));
                item.EncPass = Attribute(node, "EncPass");

                AddPath(item, node, "DesktopPath", RestoreOptions.MachinePaths.Desktop);
                AddPath(item, node, "DocumentsPath", RestoreOptions.MachinePaths.MyDocuments);
                AddPath(item, node, "MusicPath", RestoreOptions.MachinePaths.MyMusic);
                AddPath(item, node, "PicturesPath", RestoreOptions.MachinePaths.MyPictures);
                AddPath(item, node, "VideosPath", RestoreOptions.MachinePaths.MyVideos);
                AddPath(item, node, "ProgramDataPath", RestoreOptions.MachinePaths.ProgramData);
                AddPath(item, node, "ProgramFilesX64Path", RestoreOptions.MachinePaths.ProgramFiles);
                AddPath(item, node, "ProgramFilesX86Path", RestoreOptions.MachinePaths.ProgramFilesX86);
                AddPath(item, node, "WindowsPath", RestoreOptions.MachinePaths.WindowsSystem32);

                machines.Add(item);
            }
        }

        private static void AddPath(MachineItem item, XmlNode node, string name, RestoreOptions.MachinePaths key)
        {
            string value = Attribute(node, name);
            if (!string.IsNullOrEmpty(value))
                item.MachinePaths[key] = value;
        }

        private static string Attribute(XmlNode node, string name)
        {
            XmlNode attr = node.Attributes == null ? null : node.Attributes.GetNamedItem(name);
            return attr == null ? null : attr.Value;
        }

        private static long ToLong(string value)
        {
            long result;
            return long.TryParse(value, out result) ? result : 0;
        }

        /// <summary>
        /// Lists one folder of the selected machine; raises eventListFilesComplete with a Files row
        /// for each entry.
        /// </summary>
        public void GetFilesToView(GetFilesAndFolders.UserInfo info, string path, bool bIsColdStorage, bool bIsMobile, bool bIsIos)
        {
            try
            {
                ListFilesForView handler = new ListFilesForView();
                handler.eventViewFilesComplete += delegate(DalvoniaErrorCodes code, string sCurrentPath, List<ListFilesForView.FileInfoItem> items)
                {
                    ArrayList files = new ArrayList();
                    foreach (ListFilesForView.FileInfoItem item in items)
                    {
                        files.Add(ToFiles(item, bIsColdStorage));
                    }
                    if (eventListFilesComplete != null)
                        eventListFilesComplete(files, sCurrentPath, bIsColdStorage);
                };
                handler.OnlineHandlerErrorEvent += delegate(DalvoniaErrorCodes code, string response)
                {
                    if (eventListFilesError != null)
                        eventListFilesError(code);
                };
                handler.SetSettings(PrepareSettings(info));
                _currentHandler = handler;
                handler.GetFilesList(ToMachineInfo(info), path, bIsColdStorage, bIsColdStorage, bIsMobile, bIsIos);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("GetFilesToView failed", ex);
                if (eventListFilesError != null)
                    eventListFilesError(DalvoniaErrorCodes.FailedToConnect);
            }
        }

        private static Files ToFiles(ListFilesForView.FileInfoItem item, bool bIsColdStorage)
        {
            Files file = new Files();
            string path = item.FilePath.TrimEnd('/', '\\');
            int slash = path.LastIndexOfAny(new char[] { '/', '\\' });
            file.Name = slash >= 0 ? path.Substring(slash + 1) : path;
            file.Text = file.Name;
            file.FilePath = item.FilePath;
            file.IsFile = !Has(item.fileFlags, FileFlags.Folder);
            file.Size = item.FileSize > 0 ? (ulong)item.FileSize : 0;
            file.ModificationDate = item.modDate;
            file.IsDesktop = Has(item.fileFlags, FileFlags.Desktop);
            file.IsDocuments = Has(item.fileFlags, FileFlags.Documents);
            file.IsPhotos = Has(item.fileFlags, FileFlags.Pictures);
            file.IsVideos = Has(item.fileFlags, FileFlags.Videos);
            file.IsMusic = Has(item.fileFlags, FileFlags.Music);
            file.IsNetwork = Has(item.fileFlags, FileFlags.Network);
            file.IsColdStorage = bIsColdStorage || Has(item.fileFlags, FileFlags.ColdStorage) ||
                                 item.FilePath.StartsWith("Cold Storage") || item.FilePath.StartsWith("Storage");
            file.IsDeleted = Has(item.fileFlags, FileFlags.Deleted) || Has(item.fileFlags, FileFlags.WebDeleted);
            return file;
        }

        private static bool Has(FileFlags flags, FileFlags flag)
        {
            return (flags & flag) == flag;
        }

        /// <summary>
        /// Stops the request in progress, if any.
        /// </summary>
        public void Abort()
        {
            Dalvonia.OnlineHandlerBase handler = _currentHandler;
            if (handler != null)
                handler.vAbrot();
        }
    }
}
