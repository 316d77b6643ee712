/*
 * Keeps one Volume Shadow Copy snapshot set through the AlphaVSS API and turns live file paths
 * into paths inside that shadow copy, so callers can read files that are locked or changing.
 * GetVssVolumePath is the entry point. It calls CreateVSSSnapshot to start a snapshot set, adds
 * every supported ready drive with enough free space, asks VSS to take the snapshot, and then
 * rewrites the file's root to the snapshot device object. A snapshot set is reused across calls
 * until DisposeSnapshot tears it down on a worker thread. Volume GUIDs, validity flags and retry
 * counters are instance fields shared by these methods, so the order of calls affects each result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Timers;
using System.Runtime.InteropServices;
using Alphaleonis.Win32.Vss;
using GenieLog;
using Dalvonia;
using System.IO;
using System.IO.Compression;
using ZetaLongPaths;

namespace VSSManager
{
    /// <summary>
    /// Singleton reached through GetInstance. None of its fields are guarded by locks, except that
    /// disposal is serialized.
    /// </summary>
    public class VSSSnapshotManager
    {
        /// <summary>
        /// Factory and backup components of the current snapshot set. They are recreated on each
        /// new set and released by Dispose.
        /// </summary>
        private IVssFactory _VssImpl;
        private IVssBackupComponents _VssBComp;

        /// <summary>
        /// Identifier returned by StartSnapshotSet. Dispose uses it to delete the set.
        /// </summary>
        private Guid _GSnapshotSet = new Guid();
        private DateTime _snapshotCreationDate = DateTime.MinValue;
        /// <summary>
        /// True once StartSnapshotSet has succeeded. CreateVSSSnapshot then returns early, and
        /// Dispose clears it.
        /// </summary>
        private bool _bSnapshotValid = false;
        /// <summary>
        /// Set and cleared by StartSnapshotUse and EndSnapshotUse. WaitForSnapshotEndUse polls it.
        /// </summary>
        private bool _bSnapshotInUse = false;
        /// <summary>
        /// Maps a lower-cased drive root, as given by DriveInfo.Name, to the snapshot GUID that
        /// AddToSnapshotSet returned. A default Guid here marks a volume whose properties could not
        /// be read, and the next lookup rebuilds the set.
        /// </summary>
        private Dictionary<String, Guid> _aAddedVolumes = new Dictionary<String, Guid>();
        /// <summary>
        /// Length of the window, counted from _snapshotCreationTime, in which a failed snapshot may
        /// still be recreated. It is read from the ini file and is 60 when the setting cannot be
        /// read.
        /// </summary>
        private int snapshotValidationMins = 60;
        /// <summary>
        /// Counts calls to GetVssVolumePath that failed because CreateVSSSnapshot returned false.
        /// CreateVSSSnapshot compares it with _retryCount to decide when to stop trying.
        /// </summary>
        private int snapshotCreationTries = 0;
        /// <summary>
        /// Serializes DisposeSnapshot, so two teardown threads never run against the same
        /// components at once.
        /// </summary>
        private object _disposeLock=new object();
        private Logger _logger = null;

        static private VSSSnapshotManager _vssManager = null;
        /// <summary>
        /// Shared limit for three things: StartSnapshotSet attempts, loop passes in
        /// GetVssVolumePath, and the failure count in snapshotCreationTries.
        /// </summary>
        private const int _retryCount = 2;
        //It makes more sense, in my point of view, to have not less that 1GB
        private long minSpaceLimit = 1 * 1024 * 1024 * 1024;

        /// <summary>
        /// Signature of the event raised just before a snapshot set is built.
        /// </summary>
        public delegate void CreatingVSSSnapshot();

        //We should notify the Log Item Reader
        public event CreatingVSSSnapshot CreatingVssSnapshtEvent;

        //This is the start time
        private DateTime _snapshotCreationTime = DateTime.MinValue;

        #region Logging
        /// <summary>
        /// Optional logger. Until it is set, the WriteLog helpers do nothing.
        /// </summary>
        public void SetLog(Logger log)
        {
            _logger = log;
        }

        private void WriteLog(string message)
        {
            if (_logger != null)
                _logger.LogToFile(message);
        }

        private void WriteLogError(string message)
        {
            if (_logger != null)
                _logger.LogError(message);
        }

        /// <summary>
        /// Adds the exception's text to the message when an exception is given.
        /// </summary>
        private void WriteLogException(string message, Exception ex = null)
        {
            if (_logger != null)
                _logger.LogException(ex == null ? message : message + " " + ex);
        }
        #endregion

        /// <summary>
        /// Private so that GetInstance is the only way to build an instance.
        /// </summary>
        private VSSSnapshotManager()
        {
            Dalvonia.Settings settings = Dalvonia.Settings.GetInstance();
            try
            {
                // Any failure to read or convert the setting falls through to the catch block,
                // which keeps the 60-minute default.
                snapshotValidationMins = Convert.ToInt32((string)settings.GetValue("AppConfig:SnapshotValidationMins", Dalvonia.Settings.SettingsType.IniFile));
                snapshotCreationTries = 0;
            }
            catch (Exception)
            {
                snapshotValidationMins = 60;
            }             
        }

        /// <summary>
        /// Creates the instance lazily on the first call and returns the same object on every call
        /// after that.
        /// </summary>
        static public VSSSnapshotManager GetInstance()
        {
            if (_vssManager == null)
                _vssManager = new VSSSnapshotManager();

            return _vssManager;
        }

        /// <summary>
        /// Blocks the caller, checking every 100 ms, until EndSnapshotUse clears the in-use flag.
        /// </summary>
        private void WaitForSnapshotEndUse()
        {
            while (_bSnapshotInUse)
            {
                Thread.Sleep(100);
            }
        }

        /* <summary>
        This method is creating the VssDevice
        The VssDevice is a shadow copy from a drive or volume
        This returns true if this Device was already created, or if it was created successfully (We may have errors when trying to create the shadow copy, in which case it will return false)
        </summary>*/ 
        private bool CreateVSSSnapshot()
        {
            try
            {
                WriteLog("Creating VSS snapshot set");

                // A started set is reused, so repeated calls from GetVssVolumePath do not rebuild
                // it.
                if (_bSnapshotValid)
                {
                    WriteLog("Snapshot set already created, using existing");
                    return true;
                }

                // After more than _retryCount failed attempts (three with _retryCount at 2), it
                // gives up once the validation window that began at _snapshotCreationTime has
                // passed. If the creation time was never set, or the window is still open, the
                // counter is reset below and a new attempt is made.
                if (snapshotCreationTries > _retryCount)
                {
                    if ((_snapshotCreationTime + new TimeSpan(0, 0, snapshotValidationMins, 0)) < DateTime.Now && _snapshotCreationTime != DateTime.MinValue)
                    {
                        return false;
                    }                    
                }

                if (snapshotCreationTries > _retryCount)
                    snapshotCreationTries = 0;

                // Any components left over from an earlier set are torn down before new ones are
                // created.
                if (_VssBComp != null)
                {
                    DisposeSnapshot();
                }

                try
                {
                    WriteLog("Begin creating VSS snapshot set");

                    // Fire event before creating snapshot
                    // This is because VSS snapshot could take several seconds
                    if (CreatingVssSnapshtEvent != null)
                        CreatingVssSnapshtEvent();

                    // Subscribers are notified first because building the set below can take
                    // several seconds.
                    _VssImpl = VssFactoryProvider.Default.GetVssFactory();
                    _VssBComp = _VssImpl.CreateVssBackupComponents();

                    //Passing null as the xml document is equivalent to specifying the root drive("C:/")
                    _VssBComp.InitializeForBackup(null);

                    // Arguments in order: no component selection, bootable system state included,
                    // full backup type, no partial file support.
                    _VssBComp.SetBackupState(false, true, VssBackupType.Full, false);

                    // Waits at most two minutes for writer metadata. A timeout raises
                    // ExternalException, which the outer handler logs before disposing and
                    // returning false.
                    using (var asyncResult = _VssBComp.GatherWriterMetadataAsync())
                    {
                        if (!asyncResult.Wait(2 * 60 * 1000))
                            throw new ExternalException("Gether VSS Meta data wait time out");
                    }

                    // StartSnapshotSet is tried at most _retryCount times. With _retryCount at 2,
                    // the first "set in progress" failure waits about 10 seconds and tries once
                    // more. A second failure ends the loop, and the method throws "Could not
                    // start".
                    int startCreatingTries = 0;
                    bool isSnapshotCreated = false;
                    EventWaitHandle vssMutex = null;

                    do
                    {
                        try
                        {
                            // Create manual reset event shared with the calling process to check if the process has been stopped
                            string vssAbortGuid = (string)Settings.GetInstance().GetValue("mutexs:GUID_VSS_ABORT_MUTEX", Settings.SettingsType.IniFile);
                            // The abort event is opened once, by the name set in the ini file, and
                            // only if a name is configured. If it cannot be opened, the waits
                            // simply run without an abort check.
                            if (vssMutex == null && !String.IsNullOrEmpty(vssAbortGuid))
                            {
                                try
                                {
                                    vssMutex = new EventWaitHandle(false, EventResetMode.ManualReset, vssAbortGuid);
                                }
                                catch (Exception)
                                {
                                }
                            }


                            _GSnapshotSet = _VssBComp.StartSnapshotSet();
                            isSnapshotCreated = true;

                        }
                        catch (VssSnapshotSetInProgressException e)
                        {
                            // Waits out another snapshot set in progress, sleeping one second up
                            // to ten times. If the shared abort event is signalled, it stops at
                            // once and fails.
                            if (startCreatingTries < _retryCount)
                            {
                                int waitCounter = 10;
                                do
                                {
                                    // Check if abort event is set
                                    if (vssMutex != null && vssMutex.WaitOne(0))
                                    {
                                        vssMutex.Close();
                                        throw new Exception(e.Message);
                                    }

                                    Thread.Sleep(1000);
                                    waitCounter--;
                                } while (waitCounter > 0);                                
                            }
                            else
                            {
                                if (vssMutex != null)
                                    vssMutex.Close();

                                throw new Exception(e.Message);
                            }
                        }
                        catch (Exception e)
                        {
                            if (vssMutex != null)
                                vssMutex.Close();

                            throw new Exception(e.Message);
                        }
                        // Counted after both success and a waited failure. The while condition
                        // ends the loop on success or when the attempts run out.
                        startCreatingTries++;
                    } while (startCreatingTries < _retryCount && !isSnapshotCreated);

                    if (vssMutex != null)
                        vssMutex.Close();

                    // Reached only when every attempt hit the "set in progress" error without
                    // starting a set.
                    if (!isSnapshotCreated)
                        throw new Exception("Could not start VSS snapshot set, another snapshot set is in progress");
                }
                catch (ExternalException e)
                {
                    // VSS and timeout failures are logged twice. The partial set is then disposed,
                    // and disposal errors are ignored so that the caller still gets false.
                    WriteLogException("Failed to create VSS snapshot set", e);
                    WriteLogException("Exception: " + e.Message, e);
                    try 
	                {	        
                        DisposeSnapshot();
	                }
	                catch (Exception) 
	                {	
	                }
                    return false;

                }
                catch (Exception e)
                {
                    WriteLogException("Failed to create VSS snapshot set", e);
                    WriteLogException("Exception: " + e.Message, e);
                    try
                    {
                        DisposeSnapshot();
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }
                // Marked valid only after a set has started. Volumes are added later, in
                // GetVssVolumePath.
                _bSnapshotValid = true;
                return true;
            }
            catch (Exception e)
            {
                // Catches anything thrown outside the inner handlers, so this method reports
                // failure through its return value and never throws.
                WriteLogException("Failed creating VSS snapshot", e);
                return false;
            }
        }

        /// <summary>
        /// Runs on the worker thread started by DisposeSnapshot. Each VSS step is wrapped
        /// separately, so a failure in one step does not skip the steps after it.
        /// </summary>
        private void Dispose()
        {
            try
            {
                // User a non-Culture Specific culture to the currentThread, to avoid getting exceptions when disposing VSSBackupCompoents in different languages (like Italian)
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
                WriteLog("Disposing Snapshot Set");

                // _VssBComp is not set to null here, so a later CreateVSSSnapshot disposes these
                // same components again before building new ones.
                if (_VssBComp != null)
                {
                    #region Delete Snapshot
                    try
                    {
                        WriteLog("Deleting snapshot set");
                        // The set is force-deleted, then the backup is aborted, and the set is
                        // deleted a second time, because disposing alone does not remove the
                        // shadow copy.
                        _VssBComp.DeleteSnapshotSet(_GSnapshotSet, true);
                    }
                    catch (Exception ex)
                    {
                        WriteLogException("Failed deleting VSS snapshot");
                        WriteLogException("Exception message: ", ex);
                    }

                    #endregion // Delete Snapshot
                    #region Backup Abort
                    try
                    {
                        WriteLog("Aborting snapshot manager");
                        _VssBComp.AbortBackup();
                    }
                    catch (Exception ex)
                    {
                        WriteLogException("Failed aborting VSS backup");
                        WriteLogException("Exception message: ", ex);
                    }
                    #endregion // Backup Abort

                    #region Delete Snapshot
                    
                    // Disposing doesn't delete the VSS snapshot, so try deleting it again
                    
                    try
                    {
                        WriteLog("Deleting snapshot set");
                        _VssBComp.DeleteSnapshotSet(_GSnapshotSet, true);
                    }
                    catch (Exception ex)
                    {
                        WriteLogException("Failed deleting VSS snapshot");
                        WriteLogException("Exception message: ", ex);
                    }
                    #endregion //Delete Snapshot

                    #region Dispose VssBackupComponent
                    try
                    {
                        WriteLog("Disposing snapshot manager");
                        // Releases the backup components after the snapshot set has been deleted
                        // and the backup aborted.
                        _VssBComp.Dispose();
                    }
                    catch (Exception ex)
                    {
                        WriteLogException("Failed disposing VSS snapshot");
                        WriteLogException("Exception message: ", ex);
                    }
                    #endregion //Dispose VssBackupComponent
                }

                // Dropping the volume map and the valid flag makes the next CreateVSSSnapshot
                // build a new set and the next lookup add every volume again.
                _aAddedVolumes.Clear();
                _bSnapshotValid = false;
            }
            catch(Exception e)
            {
                WriteLogException("Failed to Dispose Snapshot set gracefully", e);
            }
        }

        /// <summary>
        /// Runs Dispose on its own thread and waits at most two minutes for it. If it takes longer,
        /// the thread is aborted and the timeout is logged, so a hanging VSS service cannot block
        /// the caller.
        /// </summary>
        public void DisposeSnapshot()
        {
            lock (_disposeLock)
            {
                Thread thread = new Thread(Dispose);
                thread.Start();
                if (!thread.Join(60 * 1000 * 2))
                {
                    WriteLogException("Disposing snapshot timed-out, possible VSS service is hanging");
                    thread.Abort();
                }
            }
        }

        /// <summary>
        /// Marks the snapshot as being read, so WaitForSnapshotEndUse holds off until
        /// EndSnapshotUse is called.
        /// </summary>
        public void StartSnapshotUse()
        {
            WriteLog("Setting InUse flag");
            _bSnapshotInUse = true;
        }

        public void EndSnapshotUse()
        {
            WriteLog("Resetting InUse flag");
            _bSnapshotInUse = false;
        }

        /// <summary>
        /// Matches the System.Timers elapsed signature and tears down the current snapshot set.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DisposeSnapshot();
        }

        /// <summary>
        /// Returns true with the shadow-copy path of an existing file. Otherwise it returns false,
        /// with the original name when the file is missing or VSS is disabled, or with an empty
        /// string on any VSS failure. It never throws.
        /// </summary>
        public bool GetVssVolumePath(String sFileName, out String sVolumePath)
        {
            try
            {
                // Check it is a file and not a folder
                if (!ZlpIOHelper.FileExists(sFileName))
                {
                    // Folders and missing paths are returned unchanged, with false.
                    sVolumePath = sFileName;
                    return false;
                }

                // When VSS is turned off in the settings, the caller gets its own path back.
                if (!Dalvonia.Settings.GetInstance().EnableVSS())
                {
                    sVolumePath = sFileName;
                    return false;
                }

                // Try gettig VSS path, recreate snapshot if no volume found
                if (CreateVSSSnapshot())
                {
                    string sOldRoot;
                    string sNewRoot;
                    Guid guidVolume = new Guid();
                    VssSnapshotProperties snapshotProperties = null;

                    // iTryNumber counts loop passes and raises ExternalException on the third.
                    // iRecreateSnapshotFlag allows only one recreation after an unexpected
                    // exception.
                    int iTryNumber = 0;
                    int iRecreateSnapshotFlag = 0;

                    #region Container For loop
                    // Starts the validation window at the first snapshot that works. Recreating a
                    // snapshot later restarts the window.
                    if (_snapshotCreationTime == DateTime.MinValue)
                        _snapshotCreationTime = DateTime.Now;

                    while (true)
                    {
                        try
                        {
                            iTryNumber++;
                            if (iTryNumber > _retryCount)
                            {
                                throw new ExternalException("Failed to create VSS snapshot.. retried " + _retryCount + " times. File: " + sFileName);
                            }

                            // The lower-cased root becomes the key into _aAddedVolumes, which the
                            // foreach below fills from DriveInfo.Name.
                            String sDrive = ZetaLongPaths.ZlpPathHelper.GetPathRoot(new ZlpFileInfo(sFileName).FullName);
                            sOldRoot = sDrive + Path.DirectorySeparatorChar;
                            String sKey = sOldRoot.ToLower();

                            Guid guidAddVolume = new Guid();
                            bool bVolumesAdded = false;
                            bool bRetryBuildVolumes = false;

                            // With an empty map, the code goes straight to adding every volume.
                            // With a filled map, a drive that is missing or marked invalid forces
                            // the whole set to be rebuilt, because volumes cannot be added to a
                            // set that has already been taken.
                            if (_aAddedVolumes.Count > 0)
                            {
                                if (_aAddedVolumes.TryGetValue(sKey, out guidAddVolume))
                                {
                                    // A drive mapped to a real GUID is used directly. A drive
                                    // reset to a default Guid, after its properties failed,
                                    // triggers a rebuild instead.
                                    if (guidAddVolume != new Guid())
                                    {
                                        bVolumesAdded = true;
                                        guidVolume = guidAddVolume;
                                    }
                                    else
                                    {
                                        bRetryBuildVolumes = true;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // A drive the map does not know is rebuilt only if VSS
                                        // supports it and it has at least 1 GB free. If the free
                                        // space cannot be read, the rebuild still goes ahead. Any
                                        // other case returns false with an empty path.
                                        if (!_VssBComp.IsVolumeSupported(sKey))
                                        {
                                            sVolumePath = "";
                                            return false;
                                        }
                                        else
                                        {
                                            // Avoid creating shadow copies if available space is below the limit
                                            try
                                            {
                                                DriveInfo info = new DriveInfo(sKey);
                                                if (info.AvailableFreeSpace < minSpaceLimit)
                                                {
                                                    sVolumePath = "";
                                                    return false;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                WriteLogException("COuld not determine drive free space, will not create shadow copy: " + sKey, ex);
                                            }
                                            // Recreate, retry to Refresh
                                            bRetryBuildVolumes = true;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLogException("Could not determine if drive is VSS supported: " + sKey, ex);
                                        // Could not determine if drive is VSS supported
                                        sVolumePath = "";
                                        return false;
                                    }
                                }
                            }

                            // The rebuild clears the map through Dispose and starts a new set. The
                            // continue then takes the empty-map path, which uses up a second loop
                            // pass.
                            if (bRetryBuildVolumes)
                            {
                                WriteLog("Need to create a new snapshot set, the requested path volume was not created before");
                                WriteLog("New Drive Added: " + sKey);
                                try
                                {
                                    DisposeSnapshot();
                                    if (CreateVSSSnapshot())
                                        _snapshotCreationTime = DateTime.Now;
                                }
                                catch (Exception ex)
                                {
                                    _bSnapshotValid = false;
                                    WriteLogException("Failed creating a new snapshot set", ex);
                                    sVolumePath = "";
                                    return false;
                                }

                                continue;
                            }

                            // Adds every ready, supported drive with at least 1 GB free, not just
                            // the requested one. A drive that fails to add is logged and skipped.
                            if (!bVolumesAdded)
                            {
                                foreach (DriveInfo _DriveInfo in DriveInfo.GetDrives())
                                {
                                    try
                                    {
                                        if (_DriveInfo.IsReady && _VssBComp.IsVolumeSupported(_DriveInfo.Name) && _DriveInfo.AvailableFreeSpace >= minSpaceLimit)
                                        {
                                            Guid guidVolumeAdded = _VssBComp.AddToSnapshotSet(_DriveInfo.Name);
                                            _aAddedVolumes[_DriveInfo.Name.ToLower()] = guidVolumeAdded;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLogException("Failed creating volume for drive: " + _DriveInfo.Name, ex);
                                        continue;
                                    }
                                }

                                // Both the prepare and snapshot steps wait at most two minutes. A
                                // timeout marks the set invalid and throws ExternalException, so
                                // the method returns false.
                                using (var asyncResult = _VssBComp.PrepareForBackupAsync())
                                {
                                    if (!asyncResult.Wait(2 * 60 * 1000))
                                    {
                                        _bSnapshotValid = false;
                                        throw new ExternalException("VSS Begin Prepare For Backup Timed out");
                                    }
                                }

                                using (var asyncResult2 = _VssBComp.DoSnapshotSetAsync())
                                {
                                    if (!asyncResult2.Wait(2 * 60 * 1000))
                                    {
                                        _bSnapshotValid = false;
                                        throw new ExternalException("VSS Begin Do Snapshot Set Timed out");
                                    }
                                }


                                bool bTryResolve = false;

                                // The requested drive may have been skipped, for example for low
                                // space. In that case there is no GUID to resolve, and the path
                                // cannot be mapped.
                                if (_aAddedVolumes.TryGetValue(sKey, out guidAddVolume))
                                {
                                    if (guidAddVolume != new Guid())
                                    {
                                        guidVolume = guidAddVolume;
                                        bTryResolve = true;
                                    }
                                }

                                if (!bTryResolve)
                                {
                                    sVolumePath = String.Empty;
                                    return false;
                                }
                            }
                            try
                            {
                                // If the properties are null, or reading them throws, the drive is
                                // marked with a default Guid, and the next pass rebuilds the set.
                                // If this happens on the second pass, the third pass hits the
                                // retry limit and returns false.
                                snapshotProperties = _VssBComp.GetSnapshotProperties(guidVolume);
                                if (snapshotProperties == null)
                                {
                                    bVolumesAdded = false;
                                    _aAddedVolumes[sKey] = new Guid();
                                    continue;
                                }
                            }
                            catch
                            {
                                bVolumesAdded = false;
                                _aAddedVolumes[sKey] = new Guid();
                                continue;   
                            }

                            // sNewRoot is the snapshot device object followed by a separator. The
                            // Replace swaps every occurrence of the old root in the file name.
                            // With an old root of C:\ and a device object D, C:\data\a.txt becomes
                            // D\data\a.txt.
                            sNewRoot = sOldRoot.Replace(sOldRoot, snapshotProperties.SnapshotDeviceObject + Path.DirectorySeparatorChar);
                            sVolumePath = sFileName.Replace(sOldRoot, sNewRoot);

                            WriteLog("Original Path: " + sFileName);
                            WriteLog("VSS Volume Path: " + sVolumePath);

                            return true;
                        }
                        catch (ExternalException e)
                        {
                            // ExternalException comes from the retry limit and from VSS timeouts.
                            // It ends the call with no attempt to recreate the snapshot.
                            WriteLogException("Failed getting VSS volume path", e);
                            sVolumePath = String.Empty;
                            return false;
                        }
                        catch (Exception e)
                        {
                            WriteLogException("Failed getting VSS volume path", e);
                            // Any other failure recreates the snapshot once and resets the pass
                            // counter, but only while the validation window is still open or has
                            // not yet started. Otherwise the call fails with an empty path.
                            if (_snapshotCreationTime + new TimeSpan(0, 0, this.snapshotValidationMins, 0) >= DateTime.Now || _snapshotCreationTime == DateTime.MinValue)
                            {
                                if (iRecreateSnapshotFlag == 0)
                                {
                                    WriteLog("Probably something wrong with the snapshot set, recreating...");
                                    DisposeSnapshot();
                                    if (CreateVSSSnapshot())
                                        _snapshotCreationTime = DateTime.Now;

                                    iRecreateSnapshotFlag++;
                                    iTryNumber = 0;
                                    continue;
                                }
                            }
                            sVolumePath = String.Empty;
                            return false;
                        }
                    }
                    #endregion //Container For loop
                }

                // Reached only when CreateVSSSnapshot returned false. The counter incremented
                // below lets CreateVSSSnapshot stop trying after more than _retryCount such
                // failures once the window has passed.
                WriteLogError("Failed getting VSS volume path due to snapshot creation failure");
                //Something is wrong with creating the shadow copy, so stop trying
                sVolumePath = String.Empty;
                snapshotCreationTries++;
                return false;
            }
            catch (Exception e)
            {
                // Catches failures outside the loop, for example while checking whether the file
                // exists or reading the settings.
                WriteLogException("Failed getting VSS path", e);
                sVolumePath = String.Empty;
                return false;
            }
        }

    }
}
