/*
 * Turns a queued change list into updates of the backup selection. AddQueueItem renames the job
 * folder's Queue.xml to a .tmp file and reads it into per-drive filter lists with LoadFilters,
 * which uses AddSingleFilter and vSortFiltersList. When non-local drives are not allowed, it drops
 * those drives' includes, marks them excluded in QueueGUI.xml and raises
 * NonAllowedDriveNotification. MergeXmls then writes the remaining includes and excludes into the
 * data XML and auto-exclude XML documents, and clears matching cold-storage entries from the
 * policy XML. Finally the added and removed paths go to the backup manager, which reloads its
 * cold-storage rules and filters and restarts its watcher; the loop repeats while a new Queue.xml
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using GenieLog;
using Dalvonia.CommonTypes;
using ZetaLongPaths;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// Only AddQueueItem and its private helpers use instance state; MergeXmls, AddSingleFilter,
    /// LoadFilters, vSortFiltersList and RemoveUnAuthorizedChanges are static and work only on the
    /// documents, dictionaries and files they are given or locate through the settings singleton.
    /// </summary>
    public class DataQueueHandler
    {
        /// <summary>
        /// Takes no arguments, so subscribers learn only that some include was dropped, not which
        /// paths were dropped.
        /// </summary>
        public delegate void NonAllowedDriveNotificationDelegate();
        /// <summary>
        /// Raised synchronously from AddQueueItem, at most once per pass of its loop, after all
        /// drives in that pass have been checked; it is skipped when nothing is subscribed.
        /// </summary>
        public event NonAllowedDriveNotificationDelegate NonAllowedDriveNotification;

        /// <summary>
        /// Receives the added and removed items at the end of each AddQueueItem pass; when it is
        /// null, AddQueueItem logs an error and returns before the queue file is touched.
        /// </summary>
        private DalvoniaBackupManager _backupManager;

        /// <summary>
        /// Captured once per instance from the singleton; the static members and some lines of
        /// AddQueueItem call Settings.GetInstance() again instead of using this field.
        /// </summary>
        private Dalvonia.Settings _settings = Dalvonia.Settings.GetInstance();

        /// <summary>
        /// The manager given here is the one AddQueueItem reports to; passing null has the same
        /// effect as the parameterless constructor.
        /// </summary>
        public DataQueueHandler(DalvoniaBackupManager Manager)
        {
            _backupManager = Manager;
        }

        /// <summary>
        /// With no manager, AddQueueItem logs an error and returns early, but the static helpers of
        /// this class still work.
        /// </summary>
        public DataQueueHandler()
        {
            _backupManager = null;
        }

        /// <summary>
        /// Deletes the pending Queue.xml from the job folder and leaves QueueGUI.xml on disk; a
        /// later AddQueueItem then finds no queue file, logs that, and returns.
        /// </summary>
        public static void RemoveUnAuthorizedChanges()
        {
            Settings settings = Dalvonia.Settings.GetInstance();
            string sPath = PathHelper.AddBS(settings._DalvoniaPaths.JobFolder) + "Queue.xml";
            string guiFilePath = ZlpPathHelper.Combine(settings._DalvoniaPaths.JobFolder, "QueueGUI.xml");
            ZlpIOHelper.DeleteFile(sPath);
        }

        /// <summary>
        /// Returns true at once when the online setting allows non-local drives. Otherwise the
        /// path's root, with one directory separator appended, must equal the Name of an entry in
        /// LocalDrivesList, ignoring case (for example "C:\"). Any exception while getting the root
        /// or walking the list is swallowed and gives false, so a path that cannot be parsed counts
        /// as not allowed.
        /// </summary>
        private bool IsDriveAllowed(string path)
        {
            if (Dalvonia.Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup)
            {
                return true;
            }
            string root = string.Empty;
            try
            {
                root = ZlpPathHelper.GetPathRoot(path) + Path.DirectorySeparatorChar;
                // LocalDrivesList is refreshed by LoadLocalDrivesList, which AddQueueItem calls
                // before it checks any key here, so the list reflects the drives present at that
                // pass.
                foreach (DriveInfo driveInfo in LocalDrivesEnumHandler.LocalDrivesList)
                {
                     if (string.Compare(root, driveInfo.Name, true) == 0)
                     {
                        return true;
                     }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Applies queued changes in passes. Each pass snapshots Queue.xml and loads its filters,
        /// then removes includes on disallowed drives, merges the rest into the data and exclude
        /// XML documents and saves them. It then deletes the snapshot and informs the backup
        /// manager. Any exception ends all passes and is logged, and the finally block removes the
        /// queue file.
        /// </summary>
        public void AddQueueItem()
        {
            // Built the same way as in RemoveUnAuthorizedChanges, so both refer to the same file
            // in the job folder.
            string sPath = PathHelper.AddBS(_settings._DalvoniaPaths.JobFolder) + "Queue.xml";
            if (!ZlpIOHelper.FileExists(sPath))
            {
                CoreStaticMembers.ologger.LogToFile("Could not find file: " + sPath);
                return;
            }

            // Checked only after the file test, so a missing queue file is logged as a plain
            // message while a missing manager is logged as a critical error.
            if (_backupManager == null)
            {
                CoreStaticMembers.ologger.LogToFile("null backup manager specified", LogActionStatus.Error, LogActionType.Critical);
                return;
            }
            // Its return value is ignored here.
            _backupManager.GetBackupManagerStatus();
                
            try
            {
                
                // The condition at the bottom repeats the pass whenever a Queue.xml is present
                // again after one has been processed, so changes queued during processing are
                // picked up in the same call.
                do
                {
                    string sFileToOpen = string.Empty;
                    try
                    {
                        // The rename to .tmp frees the Queue.xml name, so a new queue written
                        // meanwhile is seen by the loop condition. Overwrite is false, so when a
                        // .tmp is left from before, the move throws and this pass reads Queue.xml
                        // in place.
                        ZlpIOHelper.MoveFile(sPath, sPath + ".tmp", false);
                        sFileToOpen = sPath + ".tmp";
                    }
                    catch
                    {
                        sFileToOpen = sPath;
                    }
                    // Keys are drive roots in the lowercased root-plus-separator form built by
                    // AddSingleFilter, and each value holds every filter on that drive.
                    Dictionary<string, List<DalvoniaWatcher.GSFilters.GsFilter>> QueueFilters = new Dictionary<string, List<DalvoniaWatcher.GSFilters.GsFilter>>();

                    // The boolean result is ignored. When loading fails the dictionary stays
                    // empty, or holds the items read before the failure, and an empty one leads to
                    // the no-filter branch further down.
                    LoadFilters(sFileToOpen, ref QueueFilters);

                    if (!Dalvonia.Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup)
                    {
                        // Must run before IsDriveAllowed, which reads LocalDrivesList.
                        LocalDrivesEnumHandler.LoadLocalDrivesList(false);
                        List<string> nonLocalFilesList = new List<string>();

                        // A copy of the keys is iterated because QueueFilters.Remove runs inside
                        // the loop, and removing from a dictionary while enumerating its own Keys
                        // would throw.
                        List<string> DrivesInQueue = new List<string>(QueueFilters.Keys);

                        bool BAckupNonAllowed = false;
                        foreach (string sKey in DrivesInQueue)
                        {
                            List<DalvoniaWatcher.GSFilters.GsFilter> lstFilters = QueueFilters[sKey];
                            // The key is itself a root, so IsDriveAllowed decides for the whole
                            // drive at once rather than for each path.
                            if (!IsDriveAllowed(sKey))
                            {
                                bool bRemoved = false;
                                //remove all includes from queue filters
                                foreach (DalvoniaWatcher.GSFilters.GsFilter filter in lstFilters)
                                {
                                    if (filter.enumFilterMode == DalvoniaWatcher.GSFilters.FilterMode.Include)
                                    {
                                        BAckupNonAllowed = true;
                                        nonLocalFilesList.Add(filter.sItemPath);
                                        bRemoved = true;
                                    }
                                }

                                // The whole drive entry is removed, its exclude filters included,
                                // only when it held at least one include. A drive whose queued
                                // filters are all excludes stays in QueueFilters and is merged
                                // below.
                                if (bRemoved)
                                {
                                    QueueFilters.Remove(sKey);
                                }
                            }
                        }

                        // Fired once after every drive has been checked, no matter how many
                        // includes were dropped.
                        if (BAckupNonAllowed && NonAllowedDriveNotification != null)
                        {
                            NonAllowedDriveNotification();
                        }

                        // The GUI queue file is updated only when it already exists; the paths
                        // dropped above are marked there so it shows them as excluded.
                        string managuiQueueFilePath = ZlpPathHelper.Combine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.JobFolder, "QueueGUI.xml");
                        XmlDocument manaXml = new XmlDocument();
                        if (ZlpIOHelper.FileExists(managuiQueueFilePath))
                        {
                            manaXml.Load(managuiQueueFilePath);
                            foreach (string str in nonLocalFilesList)
                            {
                                // Empty paths are skipped because they cannot name a GUI item.
                                if (!string.IsNullOrEmpty(str))
                                {
                                    // The result is placed directly after "=" in the XPath
                                    // predicate, so it must already be a complete XPath literal,
                                    // quotes included.
                                    string sitm = Dalvonia.Settings.XPathLiteral(str);
                                    // Only the first Item whose path attribute equals the value
                                    // exactly is marked, with case taken into account by XPath.
                                    XmlNode nd = manaXml.SelectSingleNode("Data/Item[@path=" + sitm + "]");
                                    if (nd != null)
                                    {
                                        // XmlAttributeCollection.Append replaces an attribute of
                                        // the same name, so marking an item twice still leaves one
                                        // exclude attribute.
                                        XmlAttribute xa = manaXml.CreateAttribute("exclude");
                                        xa.InnerText = "1";
                                        nd.Attributes.Append(xa);

                                    }
                                }
                            }

                            Dalvonia.Settings.SaveXml(manaXml, managuiQueueFilePath);
                        }
                    }


                    Dictionary<string, List<DalvoniaWatcher.GSFilters.GsFilter>> ExistingItemsFilter = new Dictionary<string, List<DalvoniaWatcher.GSFilters.GsFilter>>() ;

                        XmlDocument DataXmlIs = null;                    

                        // A missing data XML leaves the document null; MergeXmls then creates the
                        // file and hands back a loaded document through its ref parameter.
                        if (ZlpIOHelper.FileExists(_settings._DalvoniaPaths.DataXMLPath))
                        {
                            DataXmlIs = new XmlDocument();
                            DataXmlIs.Load(_settings._DalvoniaPaths.DataXMLPath);
                        }

                        XmlDocument ExXmlIs = null;

                        // The auto-exclude XML follows the same rule: null when absent, created
                        // inside MergeXmls when an exclude needs it.
                        if (ZlpIOHelper.FileExists(_settings._DalvoniaPaths.AutoExcludeXMLPathEx))
                        {
                            ExXmlIs = new XmlDocument();
                            ExXmlIs.Load(_settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                        }
                       
                        // When no filters remain, because the queue was empty, unreadable or held
                        // only dropped includes, nothing is merged, saved or reported to the
                        // manager.
                        if (QueueFilters.Count > 0)
                        {
                            // Both documents are passed by ref because MergeXmls may replace a
                            // null one with a newly created document, and the saves below must
                            // write that new instance.
                            MergeXmls(ref DataXmlIs, ref ExXmlIs, QueueFilters);
                            if (DataXmlIs != null)
                            {
                                Dalvonia.Settings.SaveXml(DataXmlIs, _settings._DalvoniaPaths.DataXMLPath);
                            }
                            if (ExXmlIs != null)
                            {
                                Dalvonia.Settings.SaveXml(ExXmlIs, _settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                            }
                            //try to delete queue file
                            try
                            {
                                // Deletes whichever file this pass read, the .tmp snapshot or
                                // Queue.xml itself. A failure is only logged, and the loop still
                                // continues.
                                ZlpIOHelper.DeleteFile(sFileToOpen);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to delete Queue file: " + sFileToOpen, LogActionStatus.Error, LogActionType.Debug);
                                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                            }

                            if (_backupManager != null)
                            {
                                //prepare structs for removed and added items
                                Dictionary<string, Dalvonia.Scheduler.ItemType> RemovedFiles = new Dictionary<string, Dalvonia.Scheduler.ItemType>();
                                // The removed and added maps use two different ItemType enums,
                                // from Scheduler and BackupManager, so each filter's file or
                                // folder type is converted separately for each map.
                                Dictionary<string, Dalvonia.BackupManager.ItemType> AddedFiles = new Dictionary<string, BackupManager.ItemType>();

                                foreach (string sDirOrFilePath in QueueFilters.Keys)
                                {
                                    foreach (var Fltr in QueueFilters[sDirOrFilePath])
                                    {
                                        //if this filter is exclude, it means some items are removed
                                        if (Fltr.enumFilterMode == DalvoniaWatcher.GSFilters.FilterMode.Exclude)
                                        {
                                            //nothing needed for directories, because we do real time crawling while backup now!
                                            RemovedFiles[Fltr.sItemPath] = (Fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile ? Dalvonia.Scheduler.ItemType.TypeFile : Dalvonia.Scheduler.ItemType.TypeFolder);
                                        }
                                        //this filter is include, so some items are added
                                        else
                                        {
                                            // Add throws on a path queued twice as an include. The
                                            // outer catch then logs it and skips the rest of this
                                            // pass's manager calls, although the merged XML files
                                            // have already been saved by then.
                                            AddedFiles.Add(Fltr.sItemPath, (Fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile ? Dalvonia.BackupManager.ItemType.TypeFile : Dalvonia.BackupManager.ItemType.TypeFolder));
                                            // Each include is also written to the policy XML, with
                                            // one load and one save of that file per item.
                                            AddOnPolicy(Fltr.sItemPath, Fltr.enumItemType, Fltr.bIsColdStorage);
                                        }
                                    }
                                }
                                CoreStaticMembers.ologger.LogToFile("Reloading cold storage rules");
                                // Runs after the AddOnPolicy calls above, so the reloaded
                                // cold-storage rules include any itemCS entries they appended.
                                _backupManager.ReloadColdStorageRules();
                                CoreStaticMembers.ologger.LogToFile("Cold storage rules reloaded");
                                //this flag tells whether filters were already reloaded
                                bool bWatcherReloaded = false;
                                //reload filters for active watchers before adding new items
                                if (AddedFiles.Count > 0)
                                {
                                    // With bWatcherReloaded, ReloadFilters runs at most once per
                                    // pass: here when something was added, otherwise after
                                    // RestartWatcher below.
                                    _backupManager.ReloadFilters();
                                    bWatcherReloaded = true;
                                    _backupManager.AddQueueItems(AddedFiles);
                                }
                                if (RemovedFiles.Count > 0)
                                {
                                    _backupManager.RemoveItems(RemovedFiles, false, true);
                                }
                                //restart watchers only if any change in files
                                if (RemovedFiles.Count > 0 || AddedFiles.Count > 0)
                                {
                                    // A pass whose filters produced neither additions nor removals
                                    // leaves the watcher running as it is.
                                    _backupManager.RestartWatcher(true);
                                    if (!bWatcherReloaded)
                                    {
                                        _backupManager.ReloadFilters();
                                    }
                                }
                            }
                        }
                        else if (sFileToOpen == sPath)
                        {
                            break;
                        }
                } while (ZlpIOHelper.FileExists(sPath));
            }
            catch (Exception ex)
            {
                // Logged at debug level only. Anything saved by earlier passes, or earlier in this
                // pass, stays in place.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing added/removed items", LogActionStatus.Error, LogActionType.Debug);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
            }
            finally
            {
                //delete queue file
                try
                {
                    // Runs on every exit, early returns excepted. If deleting the .tmp throws,
                    // Queue.xml is deleted instead, and an exception from that second delete
                    // propagates out of AddQueueItem.
                    ZlpIOHelper.DeleteFile(sPath + ".tmp");
                }
                catch 
                {
                    ZlpIOHelper.DeleteFile(sPath);
                }
            }
        }

        /// <summary>
        /// Records one included path in the policy XML's CustomItems list as an item element, or as
        /// itemCS when cold storage is set, and saves the file. Any failure, such as a missing
        /// policy file, is logged with the path, and the policy file is left unsaved.
        /// </summary>
        private void AddOnPolicy(string path, DalvoniaWatcher.GSFilters.ItemType type, bool isCold)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath);

                XmlNode itmsXml = doc.SelectSingleNode("Policy/Data/CustomItems");
                // CustomItems is created under Policy/Data when absent. If Policy/Data is missing
                // as well, AppendChild is called on null, and the exception is logged by the catch
                // below.
                if (itmsXml == null)
                {
                    itmsXml = doc.CreateElement("CustomItems");
                    itmsXml = doc.SelectSingleNode("Policy/Data").AppendChild(itmsXml);
                }

                if (type == DalvoniaWatcher.GSFilters.ItemType.TypeFolder)
                {
                    // Folders get a trailing separator, the same form in which MergeXmls compares
                    // itemCS entries when it removes cold-storage items.
                    path = PathHelper.AddBS(path);
                }
                XmlElement xitem = doc.CreateElement(isCold ? "itemCS" : "item");
                xitem.InnerText = path;
                // No check for an existing entry is made before appending, and the element is
                // added at the end of CustomItems.
                itmsXml.AppendChild(xitem);
                Dalvonia.Settings.SaveXml(doc, Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed adding path to policy: " + path, ex);
            }
        }

        /// <summary>
        /// Case-insensitive prefix test that compares the first PresumedParent.Length characters of
        /// both strings. Example: "C:\Docs\a.txt" with "c:\docs\" compares eight characters and
        /// returns true, while "C:\Docsx\b" differs at the eighth and returns false. An empty
        /// PresumedParent compares zero characters and returns true.
        /// </summary>
        private bool IsParentAdded(string Path, string PresumedParent)
        {
            if (string.Compare(Path, 0, PresumedParent, 0, PresumedParent.Length, true) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recursively records every subdirectory below sDirectory as a TypeFolder entry in
        /// RemovedFiles; sDirectory itself and plain files are not added. Errors are logged at
        /// three levels (the whole listing, one subdirectory, one reparse point) so one failure
        /// does not stop the rest of the walk.
        /// </summary>
        private void RemovePendingFilesInDirectory(string sDirectory, ref Dictionary<string, Dalvonia.Scheduler.ItemType> RemovedFiles)
        {
            try
            {
                // GetDirectories lists only direct children; the deeper levels come from the
                // recursive call below.
                ZlpDirectoryInfo[] directories = new ZlpDirectoryInfo(sDirectory).GetDirectories();
                foreach (ZlpDirectoryInfo d in directories)
                {
                    try
                    {
                        ZlpDirectoryInfo finalDir = d;
                        // When DontFollowJunctions is set, reparse points are not resolved and are
                        // entered like ordinary directories.
                        if (!Settings.GetInstance()._Configurations.DontFollowJunctions)
                        {
                            // The attribute test is done on int values, so it holds when the
                            // ReparsePoint bit is set along with any other attributes.
                            if (((int)d.Attributes & (int)FileAttributes.ReparsePoint) == (int)FileAttributes.ReparsePoint)
                            {
                                try
                                {
                                    //if it's inaccessible reparse point, continue it's not accessible
                                    if (JunctionPoint.IsReparsePointAccessible(d.FullName))
                                    {

                                        //if reparse point has a target, add target to the rest of folders
                                        string sTarget = JunctionPoint.GetTarget(d.FullName, true);
                                        // A reparse point with no readable target keeps finalDir
                                        // as d, so the link itself is listed and walked.
                                        if (!string.IsNullOrEmpty(sTarget))
                                        {
                                            finalDir = new ZlpDirectoryInfo(sTarget);
                                        }
                                    }
                                    else
                                    {
                                        // Skips an inaccessible reparse point entirely: it is
                                        // neither recorded nor walked.
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // When resolving the target fails, finalDir keeps the link
                                    // itself, and the directory is still recorded and walked
                                    // below.
                                    CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + d.FullName, LogActionStatus.Error, LogActionType.Debug);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                                }
                            }
                        }
                        // Dictionary.Add throws when the path is already present, for example when
                        // two junctions resolve to the same target. The catch below logs it, and
                        // that directory is not walked again.
                        RemovedFiles.Add(finalDir.FullName, Scheduler.ItemType.TypeFolder);
                        RemovePendingFilesInDirectory(finalDir.FullName, ref RemovedFiles);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + d.FullName, LogActionStatus.Error, LogActionType.Debug);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, LogActionStatus.Error, LogActionType.Debug);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);               
            }
        }
        
        
        
        /// <summary>
        /// Applies each queued filter to two documents: the data XML of included items and the
        /// exclude XML of excluded items. An include replaces covered entries in the data XML and
        /// clears them from the exclude XML; an exclude does the opposite. Cold-storage removals
        /// also clean the policy XML. A null document is created on disk and reloaded through its
        /// ref parameter. Filters run in order, so later filters see the effects of earlier ones.
        /// </summary>
        public static void MergeXmls(ref XmlDocument xDataXml, ref XmlDocument xExcludeXml, Dictionary<string, List<DalvoniaWatcher.GSFilters.GsFilter>> QueueFilters, bool bCheckCMStates = false)
        {
            Settings settings = Settings.GetInstance();

            bool bEnableAddFiles = true;
            bool bEnableRemoveFiles = true;
            // With the default false, both adding and removing are enabled; with true, each comes
            // from the configuration.
            if (bCheckCMStates)
            {
                bEnableAddFiles = settings._Configurations.EnableAddFiles ;
                bEnableRemoveFiles = settings._Configurations.EnableRemoveFiles;
            }

            foreach (string str in QueueFilters.Keys)
            {
                foreach (var fltr in QueueFilters[str])
                {
                    // Filters with empty paths are skipped, because a folder prefix test on an
                    // empty path would match every item.
                    if (string.IsNullOrEmpty(fltr.sItemPath)) continue;

                    //include item
                    if (fltr.enumFilterMode == DalvoniaWatcher.GSFilters.FilterMode.Include && bEnableAddFiles)
                    {
                        bool bIsAdded = true;
                        //replace matching items in data XML with the new include
                        if (xDataXml != null)
                        {
                            // GetElementsByTagName returns a live list, so iterating backwards
                            // keeps the lower indexes valid while matched nodes are removed.
                            XmlNodeList xNodeList = xDataXml.GetElementsByTagName("Item");
                            for (int i = xNodeList.Count - 1; i >= 0; i--)
                            {
                                // An Item without a path or type attribute throws here. The
                                // exception leaves MergeXmls, and AddQueueItem's catch logs it
                                // before either document is saved.
                                string path = xNodeList[i].Attributes["path"].Value;
                                // Type "1" marks a folder, as written below. Its path gets a
                                // trailing separator so it can match folder filter paths, which
                                // LoadFilters also ends with a separator.
                                if (xNodeList[i].Attributes["type"].Value == "1")
                                {
                                    path = PathHelper.AddBS(path);
                                }
                                string sIsCold = "0";
                                try
                                {
                                    // A missing IsColdStorage attribute throws
                                    // NullReferenceException, which is swallowed, so the value
                                    // stays "0".
                                    sIsCold = xNodeList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                {
                                    
                                }
                                
                                bool bRemove = false;

                                // A file filter removes only the entry with the same path,
                                // ignoring case.
                                if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile)
                                {
                                    bRemove = string.Compare(path, fltr.sItemPath, true) == 0;
                                }
                                else
                                {
                                    // A folder filter removes every entry inside it. With filter
                                    // "C:\Docs\", the entries "C:\Docs\a.txt" and folder
                                    // "C:\Docs\Sub" (compared as "C:\Docs\Sub\") both match, but
                                    // "C:\Docsx\b.txt" does not, because of the trailing
                                    // separator.
                                    bRemove = string.Compare(path, 0, fltr.sItemPath, 0, fltr.sItemPath.Length, true) == 0;
                                }

                                if (bRemove && bIsAdded)
                                {
                                    xNodeList[i].ParentNode.RemoveChild(xNodeList[i]);
                                    //remove from policy coldstorage section
                                    try
                                    {
                                        // Only entries marked as cold storage need cleanup in the
                                        // policy XML, where they were stored as itemCS elements.
                                        if (sIsCold == "1")
                                        {
                                            XmlDocument doc = new XmlDocument();
                                            // The policy file is read again for each removed
                                            // entry, so changes saved by an earlier removal are
                                            // kept.
                                            if (ZlpIOHelper.FileExists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                doc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode items = doc.SelectSingleNode("Policy/Data/CustomItems");
                                                if (items != null)
                                                {
                                                    XmlNodeList itmlst = items.SelectNodes("itemCS");
                                                    // Iterating backwards keeps indexes valid while
                                                    // nodes are removed. The file is saved after each
                                                    // removal, and any failure is swallowed so the merge
                                                    // continues.
                                                    for (int imb = itmlst.Count - 1; imb >= 0; imb--)
                                                    {
                                                        XmlNode xnoe = itmlst[imb];
                                                        string sitmm = xnoe.InnerText;
                                                        // The comparison ignores case, and it uses the data
                                                        // entry's path after the trailing separator was
                                                        // added, matching how AddOnPolicy stores folders.
                                                        if (string.Compare(sitmm, path, true) == 0 && !string.IsNullOrEmpty(sitmm))
                                                        { 
                                                            xnoe.ParentNode.RemoveChild(xnoe);
                                                            Dalvonia.Settings.SaveXml(doc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }                                        
                                    }
                                    catch (Exception)
                                    { }
                                }  
                            }
                            //add the new item as include into data Xml (removing previous items before that)
                            if (bIsAdded)
                            {
                                try
                                {
                                    // The new include is appended at the root after the old
                                    // matches are gone, so a folder include replaces all narrower
                                    // entries below it. A document without a root element throws
                                    // here, and the error is logged.
                                    XmlElement eIncude = xDataXml.CreateElement("Item");
                                    eIncude.SetAttribute("type", fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile ? "0" : "1");
                                    eIncude.SetAttribute("path", fltr.sItemPath);
                                    if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFolder)
                                        eIncude.SetAttribute("includeSub", "1");
                                    if (fltr.bIsColdStorage)
                                    {
                                        eIncude.SetAttribute("IsColdStorage", "1");
                                    }
                                    xDataXml.DocumentElement.AppendChild(eIncude);
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                                }
                            }

                        }
                        else
                        {
                            // With no data document, a fresh one with a Data root and this single
                            // Item is built.
                            XmlDocument doc = new XmlDocument();
                            XmlElement root = doc.CreateElement("Data");
                            try
                            {
                                XmlElement eInclude = doc.CreateElement("Item");
                                eInclude.SetAttribute("type", fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile ? "0" : "1");
                                eInclude.SetAttribute("path", fltr.sItemPath);
                                if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFolder)
                                    eInclude.SetAttribute("includeSub", "1");
                                if (fltr.bIsColdStorage)
                                {
                                    eInclude.SetAttribute("IsColdStorage", "1");
                                }
                                root.AppendChild(eInclude);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                            }

                            //insert new data Xml file as new formed
                            doc.AppendChild(root);
                            // Saved first and then reloaded into the ref parameter, so the caller
                            // and every later filter in this call use the new document instead of
                            // null.
                            Settings.SaveXml(doc, settings._DalvoniaPaths.DataXMLPath);
                            //re-read the data XML file
                            xDataXml = new XmlDocument();
                            xDataXml.Load(settings._DalvoniaPaths.DataXMLPath);
                        }

                        //remove any excluded items from exclude Xml included items (because they're added now)
                        if (xExcludeXml != null)
                        {
                            // An item that is now included must not stay excluded, so exclude
                            // entries covered by the same file or folder test are removed here.
                            XmlNodeList xNodeList = xExcludeXml.GetElementsByTagName("Item");
                            for (int i = xNodeList.Count - 1; i >= 0; i--)
                            {
                                string path = xNodeList[i].Attributes["path"].Value;
                                if (xNodeList[i].Attributes["type"].Value == "1")
                                {
                                    path = PathHelper.AddBS(path);
                                }
                                string sIsCold = "0";
                                try
                                {
                                    sIsCold = xNodeList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                {

                                }
                                    
                                bool bRemove = false;

                                if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile)
                                {
                                    bRemove = string.Compare(path, fltr.sItemPath, true) == 0;
                                }
                                else
                                {
                                 bRemove = string.Compare(path, 0, fltr.sItemPath, 0, fltr.sItemPath.Length, true) == 0;
                                }

                                // Unlike the data XML loop, no replacement is appended here;
                                // matching exclude entries are only deleted, along with their
                                // cold-storage policy entries.
                                if (bRemove)
                                {
                                    xNodeList[i].ParentNode.RemoveChild(xNodeList[i]);
                                    //remove from policy coldstorage section
                                    try
                                    {
                                        if (sIsCold == "1")
                                        {
                                            XmlDocument doc = new XmlDocument();
                                            if (ZlpIOHelper.FileExists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                doc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode items = doc.SelectSingleNode("Policy/Data/CustomItems");
                                                if (items != null)
                                                {
                                                    XmlNodeList itmlst = items.SelectNodes("itemCS");
                                                    for (int imb = itmlst.Count - 1; imb >= 0; imb--)
                                                    {
                                                        XmlNode xnoe = itmlst[imb];
                                                        string sitmm = xnoe.InnerText;
                                                        if (string.Compare(sitmm, path, true) == 0 && !string.IsNullOrEmpty(sitmm))
                                                        {
                                                            xnoe.ParentNode.RemoveChild(xnoe);
                                                            Dalvonia.Settings.SaveXml(doc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                }  
                            }
                        }
                    }
                    //exclude item
                    else if(bEnableRemoveFiles)
                    {
                        if (xExcludeXml != null)
                        {
                            XmlNodeList xNodeList = xExcludeXml.GetElementsByTagName("Item");
                            // Set when a replacement entry has been appended inside the loop, so
                            // the single append after the loop is skipped.
                            bool bIsAdded = false;
                            //check possible conflicts first, remove already excluded or included items
                            for (int i = xNodeList.Count - 1; i >= 0; i--)
                            {
                                string path = xNodeList[i].Attributes["path"].Value;
                                if (xNodeList[i].Attributes["type"].Value == "1")
                                {
                                    path = PathHelper.AddBS(path);
                                }
                                string sIsCold = "0";
                                try
                                {
                                    sIsCold = xNodeList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                {

                                }
                                    
                                bool bRemove = false;
                                if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile)
                                {
                                    bRemove = string.Compare(path, fltr.sItemPath, true) == 0;
                                }
                                else
                                {
                                    bRemove = string.Compare(path, 0, fltr.sItemPath, 0, fltr.sItemPath.Length, true) == 0;
                                }

                                if (bRemove)
                                {
                                    // Each matching exclude entry is removed and a new exclude for
                                    // the filter path is appended in its place, carrying
                                    // exclude="1" and includeSub for folders.
                                    xNodeList[i].ParentNode.RemoveChild(xNodeList[i]);
                                    //add new exclude item here
                                    try
                                    {
                                        XmlElement eIncude = xExcludeXml.CreateElement("Item");
                                        eIncude.SetAttribute("type", fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile ? "0" : "1");
                                        eIncude.SetAttribute("path", fltr.sItemPath);
                                        eIncude.SetAttribute("exclude", "1");
                                        if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFolder)
                                            eIncude.SetAttribute("includeSub", "1");
                                        xExcludeXml.DocumentElement.AppendChild(eIncude);
                                        bIsAdded = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                                    }
                                    //remove from policy coldstorage section
                                    try
                                    {
                                        if (sIsCold == "1")
                                        {
                                            XmlDocument doc = new XmlDocument();
                                            if (ZlpIOHelper.FileExists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                doc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode items = doc.SelectSingleNode("Policy/Data/CustomItems");
                                                if (items != null)
                                                {
                                                    XmlNodeList itmlst = items.SelectNodes("itemCS");
                                                    for (int imb = itmlst.Count - 1; imb >= 0; imb-- )
                                                    {
                                                        XmlNode xnoe = itmlst[imb];
                                                        string sitmm = xnoe.InnerText;
                                                        if (string.Compare(sitmm, path, true) == 0 && !string.IsNullOrEmpty(sitmm))
                                                        {
                                                            xnoe.ParentNode.RemoveChild(xnoe);
                                                            Dalvonia.Settings.SaveXml(doc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                }
                            }
                            // When nothing matched, the exclude is appended once here instead.
                            if (!bIsAdded)
                            {
                                try
                                {
                                    XmlElement eIncude = xExcludeXml.CreateElement("Item");
                                    eIncude.SetAttribute("type", fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile ? "0" : "1");
                                    eIncude.SetAttribute("path", fltr.sItemPath);
                                    eIncude.SetAttribute("exclude", "1");
                                    if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFolder)
                                        eIncude.SetAttribute("includeSub", "1");
                                    xExcludeXml.DocumentElement.AppendChild(eIncude);
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                                }
                            }

                        }
                        else
                        {
                            // With no exclude document, a fresh one with a Data root and this
                            // single exclude Item is built, saved, and reloaded into the ref
                            // parameter.
                            XmlDocument doc = new XmlDocument();
                            XmlElement root = doc.CreateElement("Data");
                            try
                            {
                                XmlElement eIncude = doc.CreateElement("Item");
                                eIncude.SetAttribute("type", fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile ? "0" : "1");
                                eIncude.SetAttribute("path", fltr.sItemPath);
                                eIncude.SetAttribute("exclude", "1");
                                if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFolder)
                                    eIncude.SetAttribute("includeSub", "1");
                                root.AppendChild(eIncude);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                            }

                            //insert new exclude Xml file as new formed
                            doc.AppendChild(root);
                            // Saved to the auto-exclude path, and then loaded back so later
                            // filters and the caller's save work on the same document.
                            Settings.SaveXml(doc, settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                            //re-read the exclude XML file
                            xExcludeXml = new XmlDocument();
                            xExcludeXml.Load(settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                        }
                        //remove file from included file list
                        if (xDataXml != null)
                        {
                            // An item that is now excluded must leave the included list, so data
                            // XML entries covered by the file or folder test are removed, together
                            // with their cold-storage policy entries.
                            XmlNodeList xNodeList = xDataXml.GetElementsByTagName("Item");
                            //check possible conflicts first, remove already excluded or included items
                            for (int i = xNodeList.Count - 1; i >= 0; i--)
                            {
                                string path = xNodeList[i].Attributes["path"].Value;
                                if (xNodeList[i].Attributes["type"].Value == "1")
                                {
                                    path = PathHelper.AddBS(path);
                                }
                                string sIsCold = "0";
                                try
                                {
                                    sIsCold = xNodeList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                {

                                }
                                    
                                bool bRemove = false;
                                if (fltr.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFile)
                                {
                                    bRemove = string.Compare(path, fltr.sItemPath, true) == 0;
                                }
                                else
                                {
                                    bRemove = string.Compare(path, 0, fltr.sItemPath, 0, fltr.sItemPath.Length, true) == 0;
                                }

                                if (bRemove)
                                {
                                    xNodeList[i].ParentNode.RemoveChild(xNodeList[i]);
                                    //remove from policy coldstorage section
                                    try
                                    {
                                        if (sIsCold == "1")
                                        {
                                            XmlDocument doc = new XmlDocument();
                                            if (ZlpIOHelper.FileExists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                doc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                XmlNode items = doc.SelectSingleNode("Policy/Data/CustomItems");
                                                if (items != null)
                                                {
                                                    XmlNodeList itmlst = items.SelectNodes("itemCS");
                                                    for (int imb = itmlst.Count - 1; imb >= 0; imb--)
                                                    {
                                                        XmlNode xnoe = itmlst[imb];
                                                        string sitmm = xnoe.InnerText;
                                                        if (string.Compare(sitmm, path, true) == 0 && !string.IsNullOrEmpty(sitmm))
                                                        {
                                                            xnoe.ParentNode.RemoveChild(xnoe);
                                                            Dalvonia.Settings.SaveXml(doc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }                                        
                                    }
                                    catch (Exception)
                                    { }
                                }  
                            }
                        }
                    
                    }
                }
            }
        }

        /// <summary>
        /// Files a filter under its drive root key. For example "C:\Docs\" goes under the
        /// lowercased root with one separator appended, and all filters on the same drive share one
        /// list. If the root cannot be read, the failure is logged and the filter is dropped.
        /// </summary>
        public static void AddSingleFilter(DalvoniaWatcher.GSFilters.GsFilter Filter, ref Dictionary<string, List<DalvoniaWatcher.GSFilters.GsFilter>> DicFilters)
        {
            //find total parent directory for the filter
            string sParent = string.Empty;
            try
            {
                 // ToLower makes keys for the same drive compare equal whatever case the queue
                 // file used.
                 sParent = ZlpPathHelper.GetPathRoot(Filter.sItemPath).ToLower() + Path.DirectorySeparatorChar;
            }
            catch(Exception)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to get root directory for item: " + Filter.sItemPath, LogActionStatus.Error, LogActionType.Debug);
                return;
            }
            // An empty root adds nothing, but the root-plus-separator value always has at least
            // one character, so this check passes whenever no exception was thrown.
            if (sParent != string.Empty)
            {
                string str = sParent;

                // Locks the dictionary so concurrent callers sharing it do not add the same key
                // twice.
                lock (DicFilters)
                {
                    //check contains key ...
                    if (DicFilters.ContainsKey(str))
                    {
                        //if yes add the filter to the existing list
                        DicFilters[str].Add(Filter);
                        return;
                    }
                    else
                    {
                        //if not create a new List<GsFilter>, add the filter to it, then add the list under the sParent key
                        List<DalvoniaWatcher.GSFilters.GsFilter> lstFilters = new List<DalvoniaWatcher.GSFilters.GsFilter>();
                        lstFilters.Add(Filter);

                        // Monitor locks are re-entrant, so taking the same lock again on this
                        // thread does not block.
                        lock (DicFilters)
                        {
                            //check contains key ...
                            if (DicFilters.ContainsKey(str))
                            {
                                DicFilters[str].Add(Filter);
                                return;
                            }
                            else
                            {
                                DicFilters.Add(str, lstFilters);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads every Item element of a filter XML file into GsFilter objects and adds them to
        /// filtersList by drive root. Each drive's list is then sorted. Returns false when the file
        /// cannot be loaded or a value cannot be converted; items read before the failure stay in
        /// the dictionary, and no sort is done in that case.
        /// </summary>
        public static bool LoadFilters(string sXmLFilePath, ref Dictionary<string, List<DalvoniaWatcher.GSFilters.GsFilter>> filtersList)
        {
            try
            {
                // -99 is the value used when the document has no SizeMask or MDateMask element;
                // items without their own mask attributes inherit it.
                long lFileSizeMask = -99, lFileMDateMask = -99;
                string sBackupFolderName = string.Empty;

                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.Load(sXmLFilePath);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + ex.Message);
                    return false;
                }
                //backup folder
                XmlNode backupFileName = doc.GetElementsByTagName("BackupFolderName").Item(0);

                if (backupFileName != null)
                    sBackupFolderName = backupFileName.InnerText;
                else
                    sBackupFolderName = string.Empty;

                //---------------
                //filter native preferences ...
                //---------------
                //size mask
                XmlNode sizeMask = doc.GetElementsByTagName("SizeMask").Item(0);
                if (sizeMask != null)
                {
                    // Convert.ToInt64 throws on non-numeric text, which ends the whole load
                    // through the outer catch with false.
                    lFileSizeMask = Convert.ToInt64(sizeMask.InnerText);
                }
                else
                    lFileSizeMask = -99;

                //mdate mask
                XmlNode mDateMask = doc.GetElementsByTagName("MDateMask").Item(0);
                if (mDateMask != null)
                {
                    lFileMDateMask = Convert.ToInt64(mDateMask.InnerText);
                }
                else
                    lFileMDateMask = -99;
                
                
                // Matches Item elements at any depth of the document, not only under the root.
                XmlNodeList Items = doc.GetElementsByTagName("Item");

                

                bool bHasManualExclude = false;

                List<string> allExcludedDrives = new List<string>();
                
                foreach (XmlNode node in Items)
                {
                    //create an instance of filter
                    bHasManualExclude = false;

                    DalvoniaWatcher.GSFilters.GsFilter Filter = new DalvoniaWatcher.GSFilters.GsFilter();
                    //set path ...
                    Filter.sItemPath = node.Attributes["path"].Value;

                    //indicates if subdirs of the filter are included
                    XmlAttribute bIncludeSubAtt = node.Attributes["includeSub"];
                    if (bIncludeSubAtt != null)
                    {
                        // Only the value 1 turns the option on; any other number leaves it off,
                        // and non-numeric text throws.
                        Filter.bIncludeSub = (Convert.ToInt32(bIncludeSubAtt.Value) == 1 ? true : false);
                    }
                    else
                        Filter.bIncludeSub = false;
                    //exclude or include path
                    XmlAttribute bExcludeAtt = node.Attributes["exclude"];
                    if (bExcludeAtt != null)
                    {
                        // Only exclude="1" makes the filter a manual exclude; any other number, or
                        // no attribute at all, leaves it an include.
                        if (Convert.ToInt32(bExcludeAtt.Value) == 1)
                        {
                            Filter.enumFilterMode = DalvoniaWatcher.GSFilters.FilterMode.Exclude;
                            Filter.bManualExclude = true;
                            bHasManualExclude = true;
                        }
                        else
                            Filter.enumFilterMode = DalvoniaWatcher.GSFilters.FilterMode.Include;
                    }
                    else
                        Filter.enumFilterMode = DalvoniaWatcher.GSFilters.FilterMode.Include;
                    //item type, folder or file ...
                    Filter.enumItemType = (DalvoniaWatcher.GSFilters.ItemType)Convert.ToInt32(node.Attributes["type"].Value);
                    //if gsfilter is folder add directory separator character at the end to use with StartsWith in matching ...
                    if (Filter.enumItemType == DalvoniaWatcher.GSFilters.ItemType.TypeFolder)
                    {
                        // A trailing separator on folders lets MergeXmls and the matchers test
                        // membership by prefix without also matching siblings such as "C:\Docsx".
                        Filter.sItemPath = PathHelper.AddBS(Filter.sItemPath);
                    }

                    //masks, specific files or no mask significance for the filter
                    XmlAttribute nMaskTypeAtt = node.Attributes["masktype"];
                    if (nMaskTypeAtt != null)
                    {
                        Filter.nMaskType = Convert.ToInt32(nMaskTypeAtt.Value);
                    }
                    else
                        Filter.nMaskType = 0;
                    
                    XmlAttribute maskAtt = node.Attributes["mask"];
                    if (maskAtt != null)
                    {
                        // Masks are split on ';' with empty parts dropped, so "*.tmp;;*.log" gives
                        // two masks.
                        string[] masks = maskAtt.Value.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
                        Filter.sMasks = new List<string>(masks);
                    }
                    else
                        Filter.sMasks = new List<string>();

                    //size mask
                    XmlAttribute szAtt = node.Attributes["sizemask"];
                    if (szAtt != null)
                    {
                        Filter.lSizeMask = Convert.ToInt64(szAtt.Value);
                    }
                    else
                        Filter.lSizeMask = lFileSizeMask;

                    //mdate mask
                    XmlAttribute mdateAtt = node.Attributes["mdatemask"];
                    if (mdateAtt != null)
                    {
                        Filter.lMDateMask = Convert.ToInt64(mdateAtt.Value);
                    }
                    else
                        Filter.lMDateMask = lFileMDateMask;
                    //------------------------------------
                    //----------backup filter preferences ...
                    //------------------------------------

                    //skip watch for this one or not
                    XmlAttribute skipWatchAtt = node.Attributes["skipwatch"];
                    if (skipWatchAtt != null)
                    {
                        // Only the value 1 sets skip-watch.
                        Filter.bSkipWatch = (Convert.ToInt32(skipWatchAtt.Value) == 1 ? true : false);
                    }
                    else
                        Filter.bSkipWatch = false;

                    XmlAttribute isColdAtt = node.Attributes["ColdStorage"];
                    if (isColdAtt != null)
                    {
                        // Read from the ColdStorage attribute of the queue item; only the value 1
                        // sets it.
                        Filter.bIsColdStorage = (Convert.ToInt32(isColdAtt.Value) == 1 ? true : false);
                    }
                    else
                        Filter.bIsColdStorage = false;
                    /*
                     an item with a file matcher becomes an exclude for the matched files,
                     and a cloned include without masks is added so the rest of the item
                     stays included.
                     */
                    if (Filter.nMaskType == 2 /*MaskType.FileMatcher*/ && Filter.sMasks.Count > 0 && !bHasManualExclude)
                    {
                        DalvoniaWatcher.GSFilters.GsFilter clonedFilter = new DalvoniaWatcher.GSFilters.GsFilter()
                        {
                            bIncludeSub = Filter.bIncludeSub,
                            bManualExclude = Filter.bManualExclude,
                            enumFilterMode = Filter.enumFilterMode,
                            enumItemType = Filter.enumItemType,
                            nMaskType = Filter.nMaskType,
                            sMasks = Filter.sMasks,
                            sItemPath = Filter.sItemPath,
                            lSizeMask = Filter.lSizeMask,
                            lMDateMask = Filter.lMDateMask,
                            bIsColdStorage = Filter.bIsColdStorage
                        };

                        //swap filter items (effectively adding exclude)
                        Filter.enumFilterMode = DalvoniaWatcher.GSFilters.FilterMode.Exclude;
                        // The original filter becomes the manual exclude and keeps the mask list.
                        Filter.bManualExclude = true;

                        // The clone gets a new empty list rather than clearing the shared one,
                        // which would also empty the exclude's masks.
                        clonedFilter.sMasks = new List<string>();
                        clonedFilter.enumFilterMode = DalvoniaWatcher.GSFilters.FilterMode.Include;

                        // The clone is filed before the original, and both land in the same drive
                        // list; their final order comes from the sort done after all items are
                        // loaded.
                        Dalvonia.DataQueueHandler.AddSingleFilter(clonedFilter, ref filtersList);
                    }
                    //add GsFilter to the global filters structure ...
                    Dalvonia.DataQueueHandler.AddSingleFilter(Filter, ref filtersList);
                }

                //sort out filters after all load operations ...
                vSortFiltersList(ref filtersList);

                return true;
            }
            catch (Exception ex)
            {
                // Conversion and attribute errors end up here; filters added before the failing
                // item stay in filtersList unsorted.
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Sorts each drive's filter list in place with DepthComparer while holding the dictionary
        /// lock that AddSingleFilter also takes, so no filter is added to a list while it is being
        /// sorted.
        /// </summary>
        public static void vSortFiltersList(ref Dictionary<string, List<DalvoniaWatcher.GSFilters.GsFilter>> DicFilters)
        {
            lock (DicFilters)
            {
                foreach (List<DalvoniaWatcher.GSFilters.GsFilter> lstFilters in DicFilters.Values)
                {
                    //sort the filters by depth reported ...
                    lstFilters.Sort(new DalvoniaWatcher.GSFilters.DepthComparer());
                }
            }
        }
    }
}
