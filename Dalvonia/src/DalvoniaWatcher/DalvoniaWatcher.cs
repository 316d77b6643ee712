using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using LanreNor;
using ZetaLongPaths;

namespace DalvoniaWatcher
{
    // Watches the folders selected in Data.xml (one FileSystemWatcher a selected folder) and raises
    // the changes of the selected files as DalvoniaWatcherEvents: a file created or written, a file
    // or folder renamed or deleted, a folder created (its content is to be scanned), a drive
    // connected. Paths of the auto-exclude list and those given to vAddExcludeFileFilter are left out.
    public class DalvoniaWatcher : DalvoniaWatcherEvents
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;

        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private readonly List<string> _excludedPaths = new List<string>();
        private readonly List<string> _roots = new List<string>();
        private readonly HashSet<string> _knownDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private DataXmlSelection _selection;
        private readonly object _lock = new object();
        // Mono's FileSystemWatcher reports a rename as the new name created and the old one deleted: the
        // size and time of each watched file are kept, so that a file created with those of a known file
        // that is gone is raised as that file renamed, and the old name's deletion is then left out.
        private readonly Dictionary<string, KeyValuePair<long, DateTime>> _files = new Dictionary<string, KeyValuePair<long, DateTime>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _renamedFrom = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void vStartWatcher(string sDataXmlPath, string sAutoExcludeXmlPath, bool bForceAddDrives)
        {
            lock (_lock)
            {
                vStopWatcher();
                _selection = new DataXmlSelection(sDataXmlPath);
                LoadExcludedPaths(sAutoExcludeXmlPath);
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                    _knownDrives.Add(drive.Name);

                foreach (DataXmlSelection.Item item in _selection.Items)
                {
                    if (item.bExclude || !item.bFolder || !Directory.Exists(item.sPath) || IsUnderAny(item.sPath, _roots))
                        continue;
                    _roots.Add(PathHelper.AddBS(item.sPath));
                }

                foreach (string root in _roots)
                {
                    try
                    {
                        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                            Remember(file);
                        FileSystemWatcher watcher = new FileSystemWatcher(root);
                        watcher.IncludeSubdirectories = true;
                        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                        watcher.Created += OnCreated;
                        watcher.Changed += OnChanged;
                        watcher.Deleted += OnDeleted;
                        watcher.Renamed += (o, e) => OnRenamed(o, e.OldFullPath, e.FullPath);
                        watcher.EnableRaisingEvents = true;
                        _watchers.Add(watcher);
                    }
                    catch (Exception)
                    {
                        // a folder that cannot be watched is found by the next scan instead
                    }
                }
            }
        }

        public void vStopWatcher()
        {
            lock (_lock)
            {
                foreach (FileSystemWatcher watcher in _watchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                _watchers.Clear();
                _roots.Clear();
                _files.Clear();
            }
        }

        // A drive arrival (WM_DEVICECHANGE, DBT_DEVICEARRIVAL) raises eventDriveConected for each
        // drive not seen before.
        public void vHandleDriveChange(ref Message m)
        {
            if (m.Msg != WM_DEVICECHANGE || m.WParam.ToInt64() != DBT_DEVICEARRIVAL)
                return;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                bool bNew;
                lock (_lock)
                    bNew = _knownDrives.Add(drive.Name);
                if (bNew)
                    RaiseDriveConnected(new FolderChangeEvent(new ZlpDirectoryInfo(drive.Name), EventChangeType.ChangeDriveConnected));
            }
        }

        public void vAddExcludeFileFilter(List<string> lstFilePaths)
        {
            lock (_lock)
            {
                foreach (string path in lstFilePaths)
                {
                    if (!string.IsNullOrEmpty(path))
                        _excludedPaths.Add(path);
                }
            }
        }

        private void LoadExcludedPaths(string sAutoExcludeXmlPath)
        {
            _excludedPaths.Clear();
            if (string.IsNullOrEmpty(sAutoExcludeXmlPath) || !File.Exists(sAutoExcludeXmlPath))
                return;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sAutoExcludeXmlPath);
                foreach (XmlNode item in doc.SelectNodes("Data/Item"))
                {
                    XmlAttribute path = item.Attributes["path"];
                    XmlAttribute mask = item.Attributes["mask"];
                    if (path != null && !string.IsNullOrEmpty(path.Value) && (mask == null || string.IsNullOrEmpty(mask.Value)))
                        _excludedPaths.Add(path.Value);
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool IsUnder(string sPath, string sParent)
        {
            string parent = sParent.TrimEnd('\\', '/');
            string path = sPath.TrimEnd('\\', '/');
            return string.Equals(path, parent, StringComparison.OrdinalIgnoreCase)
                || (path.Length > parent.Length && path.StartsWith(parent, StringComparison.OrdinalIgnoreCase) && (path[parent.Length] == '/' || path[parent.Length] == '\\'));
        }

        private static bool IsUnderAny(string sPath, List<string> lstParents)
        {
            foreach (string parent in lstParents)
            {
                if (IsUnder(sPath, parent))
                    return true;
            }
            return false;
        }

        // A path is watched when its nearest Data.xml item selects it and it is not excluded.
        private bool IsSelected(string sPath, bool bFolder)
        {
            lock (_lock)
            {
                if (_selection == null || IsUnderAny(sPath, _excludedPaths))
                    return false;
                DataXmlSelection.Item item = _selection.FindNearest(sPath, true);
                return item != null && !item.bExclude && (bFolder || item.TakesExtension(sPath));
            }
        }

        private bool IsSelectionRoot(string sPath)
        {
            lock (_lock)
            {
                foreach (DataXmlSelection.Item item in _selection.Items)
                {
                    if (string.Equals(item.sPath.TrimEnd('\\', '/'), sPath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (Directory.Exists(e.FullPath))
                {
                    if (IsSelected(e.FullPath, true))
                        RaiseFolderChanged(new FolderChangeEvent(new ZlpDirectoryInfo(e.FullPath), EventChangeType.ChangeModifed));
                }
                else if (IsSelected(e.FullPath, false))
                {
                    string sOldPath = RenamedFrom(e.FullPath);
                    if (sOldPath != null)
                    {
                        OnRenamed(sender, sOldPath, e.FullPath);
                        return;
                    }
                    Remember(e.FullPath);
                    RaiseFileChanged(new FileChangeEvent(new ZlpFileInfo(e.FullPath), EventChangeType.ChangeNewfile));
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (File.Exists(e.FullPath) && IsSelected(e.FullPath, false))
                {
                    Remember(e.FullPath);
                    RaiseFileChanged(new FileChangeEvent(new ZlpFileInfo(e.FullPath), EventChangeType.ChangeModifed));
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Mono raises the two events of a rename on two threads: a known file's deletion waits a
                // moment for the creation that makes it a rename.
                for (int i = 0; i < 10 && _files.ContainsKey(e.FullPath) && !_renamedFrom.Contains(e.FullPath); i++)
                    System.Threading.Thread.Sleep(100);
                lock (_lock)
                {
                    _files.Remove(e.FullPath);
                    if (_renamedFrom.Remove(e.FullPath))
                        return;
                }
                if (IsSelected(e.FullPath, true))
                    RaiseFileDeleted(new DeleteChangeEvent(new ZlpDirectoryInfo(e.FullPath), new ZlpDirectoryInfo(((FileSystemWatcher)sender).Path)));
            }
            catch (Exception)
            {
            }
        }

        private void Remember(string sPath)
        {
            FileInfo file = new FileInfo(sPath);
            lock (_lock)
                _files[sPath] = new KeyValuePair<long, DateTime>(file.Length, file.LastWriteTimeUtc);
        }

        // The known file, now gone, that has the size and time of a file just created; null when none.
        private string RenamedFrom(string sPath)
        {
            FileInfo file = new FileInfo(sPath);
            lock (_lock)
            {
                foreach (KeyValuePair<string, KeyValuePair<long, DateTime>> known in _files)
                {
                    if (known.Value.Key == file.Length && known.Value.Value == file.LastWriteTimeUtc && !File.Exists(known.Key))
                    {
                        _files.Remove(known.Key);
                        _files[sPath] = known.Value;
                        _renamedFrom.Add(known.Key);
                        return known.Key;
                    }
                }
            }
            return null;
        }

        private void OnRenamed(object sender, string sOldPath, string sNewPath)
        {
            try
            {
                bool bFolder = Directory.Exists(sNewPath);
                bool bOldSelected = IsSelected(sOldPath, bFolder);
                bool bNewSelected = IsSelected(sNewPath, bFolder);
                if (!bOldSelected && !bNewSelected)
                    return;
                if (!bNewSelected)
                {
                    // renamed out of the selection: gone from the backup's point of view
                    RaiseFileDeleted(new DeleteChangeEvent(new ZlpDirectoryInfo(sOldPath), new ZlpDirectoryInfo(((FileSystemWatcher)sender).Path)));
                    return;
                }
                if (bFolder)
                {
                    FolderChangeEvent folderEvent = new FolderChangeEvent(new ZlpDirectoryInfo(sOldPath), new ZlpDirectoryInfo(sNewPath));
                    folderEvent.SelectionRootChanged = IsSelectionRoot(sOldPath);
                    RaiseFolderChanged(folderEvent);
                }
                else if (!bOldSelected)
                {
                    // renamed into the selection: a new file for the backup
                    RaiseFileChanged(new FileChangeEvent(new ZlpFileInfo(sNewPath), EventChangeType.ChangeNewfile));
                }
                else
                {
                    FileChangeEvent fileEvent = new FileChangeEvent(new ZlpFileInfo(sOldPath), new ZlpFileInfo(sNewPath));
                    fileEvent.SelectionRootChanged = IsSelectionRoot(sOldPath);
                    RaiseFileChanged(fileEvent);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
