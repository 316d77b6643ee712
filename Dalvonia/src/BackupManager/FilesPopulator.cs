/*
 * Scans the configured include directories on a BackgroundWorker. Start clears the shared
 * SearchDir cancel flag, wipes and saves LastSuccessScan, then runs the worker. The worker waits
 * for local drive enumeration, deletes cached .gsxml entries whose source lies in no include
 * directory (main scanner only), and starts a search on each directory whose drive should be
 * scanned. The static start event is set when the first search reports that it started, or after
 * the loop if none did, which releases any waiter. On completion the count is stored, listeners
 * are notified asynchronously, the backup list is dumped to disk and LastSuccessScan is saved.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.IO;
using Dalvonia.DataXMlHandler;
using GenieLog;
using ZetaLongPaths;
using System.Globalization;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    class FilesPopulator
    {
        #region Members

        /// <summary>
        /// Runs PopulateBackupList off the caller's thread. A second RunWorkerAsync while the
        /// worker is busy throws, and Start catches and logs that.
        /// </summary>
        BackgroundWorker BackgroundPopulateBackupList;
        public Dalvonia.DataXMlHandler.DataXMLHandler m_currentIncludeHandler;
        BackupList m_backupList;
        /// <summary>
        /// Static, so every FilesPopulator shares it. It starts unsignaled and this class only ever
        /// sets it, so once set it stays set for later runs.
        /// </summary>
        private static ManualResetEvent mrePopulaterStart = new ManualResetEvent(false);
        /// <summary>
        /// Static and created signaled; this class only exposes it through MrePauseEvent.
        /// </summary>
        private static ManualResetEvent mrePauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Set by the completion handler even when the worker ended with an error.
        /// </summary>
        public bool bPopulationFinished;
        /// <summary>
        /// Taken from the worker result only on a run that finished without an error.
        /// </summary>
        public int nPopulatedCount;
        public delegate void PopulatorCompleted(int nPopulationCount);
        /// <summary>
        /// Instance accessors over the static event, so setting it through one instance replaces it
        /// for every instance.
        /// </summary>
        public ManualResetEvent MrePopulaterStart
        {
            get { return FilesPopulator.mrePopulaterStart; }
            set { FilesPopulator.mrePopulaterStart = value; }
        }
        public ManualResetEvent MrePauseEvent
        {
            get { return FilesPopulator.mrePauseEvent; }
            set { FilesPopulator.mrePauseEvent = value; }
        }
        #endregion
        #region Events

        public event PopulatorCompleted PopulatorCompletedEvent;

        #endregion

        #region Constructor

        /// <summary>
        /// The handlers are wired once here, so the same worker and backup list are reused on every
        /// Start.
        /// </summary>
        public FilesPopulator(DataXMLHandler currentIncludeHandler, BackupList bl)
        {
            BackgroundPopulateBackupList = new BackgroundWorker();
            BackgroundPopulateBackupList.DoWork += new DoWorkEventHandler(OnBackupListPopulator_DoWork);
            BackgroundPopulateBackupList.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnBackupListPopulator_Completed);
            m_currentIncludeHandler = currentIncludeHandler;
            m_backupList = bl;
            bPopulationFinished = false;
        }

        #endregion
       
        #region Public Functions
        
        /// <summary>
        /// bMainScanner is stored in static SearchDir state and decides whether stale cache entries
        /// may be deleted.
        /// </summary>
        public void Start(bool bMainScanner)
        {
            try
            {
                SearchDir.bCancle = false;
                SearchDir.bIsMainScanner = bMainScanner;
                // The success time is cleared and saved before scanning, so a run that never
                // completes leaves MinValue on disk.
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();
                BackgroundPopulateBackupList.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to start files populator", LogActionStatus.Success, LogActionType.AddOperation);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Success, LogActionType.AddOperation);
                CoreStaticMembers.ologger.LogToFile("Trace: " +  ex.StackTrace, LogActionStatus.Success, LogActionType.AddOperation);
            }
        }

        public void Pause()
        { }
        public void Resume()
        { }

        /// <summary>
        /// Only sets static flags and zeroes the shared count; the worker is not stopped directly.
        /// RenamedFilesDetector checks its flag inside its matching loop, and the completion
        /// handler reads SearchDir.bCancle and stores MinValue as the success time.
        /// </summary>
        public void Cancel()
        {
            SearchDir.bCancle = true;
            DataXMLHandler.nPopulatedCount = 0;
            RenamedFilesDetector.bCancle = true; 
        }

        #endregion
     
        #region Background Thread

        /// <summary>
        /// population function run in background thread
        /// </summary>
        void OnBackupListPopulator_DoWork(object sender, DoWorkEventArgs e)        {
            // An empty culture name gives the invariant culture, so formatting on this thread does
            // not follow the machine's locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            e.Result = PopulateBackupList(e);        }

        /// <summary>
        /// Returns the shared DataXMLHandler.nPopulatedCount, which becomes e.Result for the
        /// completion handler.
        /// </summary>
        int PopulateBackupList(DoWorkEventArgs e)        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            // Both flags are cleared on each run, so the check at the end only reflects searches
            // started in this run.
            SearchDir.bEventSent = false;
            this.bEventSet = false;

            // Blocks the worker, polling once a second, until the drive list has finished loading.
            LocalDrivesEnumHandler.LoadLocalDrivesList(true);
            while (LocalDrivesEnumHandler.IsEnumerating)
            {
                Thread.Sleep(1000);
            }
            CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ...", LogActionStatus.Success, LogActionType.Unknown);
            Dictionary<string, SearchDir> lstSearchDir;

              lstSearchDir = m_currentIncludeHandler.GetSearchDirs();
            // Maps the CallbackPath of each cached file to the full path of its .gsxml.
            Dictionary<string, string> lstCachedFile = lstScanBackupCacheDir();

            CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  lstCachedFile Count ..." + lstCachedFile.Count, LogActionStatus.Success, LogActionType.Unknown);
            foreach (string sFileName in lstCachedFile.Keys)
            {
                bool bIsFileInAnyOfInclueDir = false;
                foreach (SearchDir dir in lstSearchDir.Values)
                {
                    // Removing the handler before adding it keeps a single subscription per
                    // directory, however often this runs.
                    dir.eventSearchStarted -= new SearchDir.delegateSearchStarting(dir_eventSearchStarted);
                    dir.eventSearchStarted += new SearchDir.delegateSearchStarting(dir_eventSearchStarted);
                    // A cached file is kept if any include directory claims it.
                    if (dir.bCheckForIncludeCacheFiles(sFileName))                        bIsFileInAnyOfInclueDir = true;                    
                }
                if (!bIsFileInAnyOfInclueDir)
                {
                   // Only the main scanner removes stale cache entries; other scanners leave them
                   // in place.
                   if (SearchDir.bIsMainScanner)
                   {
                    try
                    {
                        ZlpIOHelper.DeleteFile(lstCachedFile[sFileName]);
                        string sThumbsFolder = ZlpPathHelper.GetDirectoryPathNameFromFilePath(lstCachedFile[sFileName]);
                        // Also deletes the file that sits next to the .gsxml and has the same name
                        // without the extension; for example, a cache entry x.gsxml also removes x
                        // in the same folder.
                        ZlpIOHelper.DeleteFile(sThumbsFolder + Path.DirectorySeparatorChar + ZlpPathHelper.GetFileNameWithoutExtension(lstCachedFile[sFileName]));
                        CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... DELETE FILE FROM CACHE WHICH DOES NOT INCLUDED ON ANY OF SEARCH DIRECTORIES ;;; " + sFileName, LogActionStatus.Success, LogActionType.Unknown);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... CANNOT DELETE FILE FROM CACHE WHICH DOES NOT INCLUDED ON ANY IF SEARCH DIRECTORIES ;;; " + sFileName + "Ex Message :::" + ex.Message, LogActionStatus.Success, LogActionType.Unknown);                        
                    }
                   }
                }
            }
            CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... SeachDirecotries Count " + lstSearchDir.Values.Count, LogActionStatus.Success, LogActionType.Unknown);
            VolumesPopulator.Instance().LoadVolumes();
            foreach (SearchDir dir in lstSearchDir.Values)
            {
                dir.eventSearchStarted -= new SearchDir.delegateSearchStarting(dir_eventSearchStarted);
                dir.eventSearchStarted += new SearchDir.delegateSearchStarting(dir_eventSearchStarted);

                CoreStaticMembers.ologger.LogToFile("FilesPopulator  ..... TRY  Get Direcotry Root for :  + " + dir.m_sRootDirectory, LogActionStatus.Success, LogActionType.AddOperation);
                // A directory whose physical path resolves to null or empty is logged and skipped.
                String sCurrentDirectoryNameWindowsFormat = PathHelper.GetWindowsPhysicalPath(dir.m_sRootDirectory);

                if (String.IsNullOrEmpty(sCurrentDirectoryNameWindowsFormat))
                {
                    CoreStaticMembers.ologger.LogError("Scanner found empty path in selection.");
                    continue;
                }

                // The drive root plus a separator. It is lowered below and passed with its volume
                // ID to decide whether this drive is scanned.
                String sDirectoryRoot = ZlpPathHelper.GetPathRoot(sCurrentDirectoryNameWindowsFormat) + System.IO.Path.DirectorySeparatorChar;
                CoreStaticMembers.ologger.LogToFile("FilesPopulator  ..... SUCCESS  Get Direcotry Root for :  + " + dir.m_sRootDirectory, LogActionStatus.Success, LogActionType.AddOperation);

                bool bIsSpecialFolder ;
                bool bShouldScanDisk ;

                new AttachedDrives().bShouldDeletedOrScanFromUSB(sDirectoryRoot.ToLower(), DataXMLGenerator.GetVolumeID(sDirectoryRoot, false), out bIsSpecialFolder, out bShouldScanDisk);

                // A skipped drive starts no search and so never sets the start event through this
                // loop.
                if (!bShouldScanDisk)
                {
                    CoreStaticMembers.ologger.LogToFile("FilesPopulator  ..... Should not Scan the Disk  :::  " + sDirectoryRoot + "Current Include Dir ::: " + dir.m_sRootDirectory, LogActionStatus.Success, LogActionType.AddOperation);
                    continue;
                }

                dir.StartSearching(false);
            }
            // If no search raised its start event, the event is set anyway so anything waiting on
            // it is not left blocked.
            if (!bEventSet)
            {
                MrePopulaterStart.Set();
            }
            return DataXMLHandler.nPopulatedCount;        }

        /// <summary>
        /// Raised by a SearchDir when its search starts. The flag stops the end of
        /// PopulateBackupList from setting the event a second time.
        /// </summary>
        void dir_eventSearchStarted()
        {
            MrePopulaterStart.Set();
            this.bEventSet = true;
        }

        /// <summary>
        /// Instance flag, reset at the start of each run.
        /// </summary>
        private bool bEventSet = false;
        /// <summary>
        /// Returns an empty map unless the backup cache, de-dup temp and thumbs cache folders all
        /// exist. Add throws on a repeated key and the catch skips that file, so the first file
        /// found for a key wins, in the order backup cache, thumbs cache, de-dup temp.
        /// </summary>
        private Dictionary<string, string> lstScanBackupCacheDir()
        {
            Dictionary<string, string> lstCachedFile = new Dictionary<string, string>();
            Settings oSettings = Settings.GetInstance();
            
            ZlpDirectoryInfo backupCacheDirectory = new ZlpDirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory);
            ZlpDirectoryInfo tempDeDupDirectory = new ZlpDirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath);
            ZlpDirectoryInfo tempThumbsDirectory = new ZlpDirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);
            
            if (tempThumbsDirectory.Exists && tempDeDupDirectory.Exists && backupCacheDirectory.Exists)
            {
                foreach (ZlpFileInfo fileFromCache in backupCacheDirectory.GetFiles("*.gsxml"))
                {
                    try
                    {
                        lstCachedFile.Add(vExtractFileNameFromGSXML(fileFromCache.FullName), fileFromCache.FullName);
                    }
                    catch { }
                }
                foreach (ZlpFileInfo fileFromCache in tempThumbsDirectory.GetFiles("*.gsxml"))
                {
                    try
                    {
                        lstCachedFile.Add(vExtractFileNameFromGSXML(fileFromCache.FullName), fileFromCache.FullName);
                    }
                    catch { }
                }
                foreach (ZlpFileInfo fileFromCache in tempDeDupDirectory.GetFiles("*.gsxml"))
                {
                    try
                    {
                        lstCachedFile.Add(vExtractFileNameFromGSXML(fileFromCache.FullName), fileFromCache.FullName);
                    }
                    catch { }
                }
            }
            return lstCachedFile;
        }

        private string vExtractFileNameFromGSXML(string sSourceGSXMLFilePath)
        {
            XmlDocument xmlFileDocSource = new XmlDocument();
            // A null resolver keeps Load from fetching external DTDs or entities that the file
            // references.
            xmlFileDocSource.XmlResolver = null;
            try
            {
                xmlFileDocSource.Load(sSourceGSXMLFilePath);
                // A missing node makes SelectSingleNode return null. The resulting exception
                // becomes an empty string, as any load failure does.
                return xmlFileDocSource.SelectSingleNode("OnlineApi/GSXml/CallbackPath").InnerText;
            }
            catch (Exception)
            {
                return String.Empty;
            }

        }

        #endregion

        #region Background Thread Events

        /// <summary>
        /// Any exception thrown here is swallowed by the outer catch.
        /// </summary>
        void OnBackupListPopulator_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                bPopulationFinished = true;
                // On error only a log line is written, and LastSuccessScan keeps the MinValue that
                // Start saved.
                if (e.Error != null)
                {
                    if (CoreStaticMembers.ologger != null) { CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  OnBackupListPopulator_Completed ... Error : " + e.Error.Message, LogActionStatus.Success, LogActionType.Unknown); }
                }
                else if (!e.Cancelled)
                {
                    try
                    {
                        nPopulatedCount = Convert.ToInt32(e.Result);
                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            if (CoreStaticMembers.ologger != null) { CoreStaticMembers.ologger.LogToFile("**************** Populated  **************** ::: " + nPopulatedCount, LogActionStatus.Success, LogActionType.Unknown); }
                            if (CoreStaticMembers.ologger != null) { CoreStaticMembers.ologger.LogToFile("**************** Created Files   **************** ::: " + CoreStaticMembers.oVersioningManager.nCreatedFilesCount, LogActionStatus.Success, LogActionType.Unknown); }
                            if (CoreStaticMembers.ologger != null) { CoreStaticMembers.ologger.LogToFile("**************** Modified Files   **************** ::: " + CoreStaticMembers.oVersioningManager.nModifedFilesCount, LogActionStatus.Success, LogActionType.Unknown); }
                        }

                        // report files populated to anyone using this class
                        if (PopulatorCompletedEvent != null)
                        {
                            // BeginInvoke runs the listeners on a thread-pool thread, so this
                            // handler does not wait for them.
                            PopulatorCompletedEvent.BeginInvoke(nPopulatedCount, null, null);
                        }

                        m_backupList.DumpToDisk(false);
                        // Cancel does not mark the worker as cancelled, so this branch also runs
                        // after a Cancel; the static flag decides whether the scan counts as a
                        // success.
                        if (!SearchDir.bCancle)
                            Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.UtcNow;
                        else
                            Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                        Settings.GetInstance().SaveConfig();
                    }
                    catch (Exception ex)
                    {
                        if (CoreStaticMembers.ologger != null) { CoreStaticMembers.ologger.LogException(ex.Message, ex); }
                    }


                }
            }
            catch (Exception) { }
        }
        #endregion
    }
}
