/*
 * Pauses, resumes and stops a backup run, and pulls single files out of a run in progress. Resume
 * releases the pause events, restarts the online handlers and plugins, and recounts the backup
 * cache. Stop takes one of two paths. A soft abort pauses the handlers, cancels XDelta, RSync and
 * VSS work and, under CSE, empties the backup cache. A full abort saves the pending list, stops
 * timers and handlers and terminates the list. The flag fields and mrePauseEvent carry state
 * between these calls: the soft path resets the event and Resume sets it again. The worker
 * handlers hand the backup thread over under _backupThreadDict and record completion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZetaLongPaths;
using LanreNor;
using System.Diagnostics;
using WINEXCEPTION = LanreNor.DalvoniaErrorCodes;
using System.Threading;
using System.Xml.Serialization;
using Dalvonia.CommonTypes;
using Xceed.Compression;
using Xceed.Archive;
using GenieLog;
using static Dalvonia.CommonTypes.CoreStaticMembers;

namespace Dalvonia.BackupManager
{
    #region BackupManager

    partial class BackupManager
    {




        #region Resume Methods
        /// <summary>
        /// Undoes a pause or soft abort. When bCheckNetworkConfig is true and
        /// bHandleNetworkConnection(true) returns true, only the paused flag is cleared and the
        /// method returns before any handler, plugin or counter is touched. Otherwise the pause
        /// events are set, the online handlers and plugins resume, and the cache counters are
        /// rebuilt.
        /// </summary>
        public void Resume(bool bCheckNetworkConfig = true , bool bResumeFromCSE = false)
        {
            ologger.LogToFile("BackupManager :::  Resume ... BEGIN ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

            try
            {

                bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
                // The soft-abort status is cleared on every call, including the early network
                // return, because Stop's soft path sets it.
                bBackupManagerSoftAbortedStatus = false;
                // bBackupManagerResumed is set only when CSE is disabled; under CSE it is left as
                // it was.
                if (!bCSEEnabled)
                {
                    bBackupManagerResumed = true;
                }
                // The file populator's pause event is set before the network check, so the
                // populator is released even when the method returns early.
                if (oFilesPopulator != null && oFilesPopulator.MrePauseEvent != null)
                {
                    oFilesPopulator.MrePauseEvent.Set();
                }
                // Because of short-circuit evaluation, bHandleNetworkConnection is called only
                // when the caller asks for the network check.
                if ( bCheckNetworkConfig && this.bHandleNetworkConnection(true) )
                {
                    bBackupManagerPaused = false;
                    return;
                }



                #region resume
                // Setting the shared pause event releases the threads that Stop's soft path
                // blocked by resetting it.
                if (mrePauseEvent != null)
                {
                    mrePauseEvent.Set();
                }
                vResumeOnlineHandlers(bResumeFromCSE);
                #endregion resume
                ologger.LogToFile("BackupManager :::  Resume ... bCSEEnabled value :" + bCSEEnabled.ToString(), LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                // Under CSE, a resume that does not come from CSE returns the whole backup list to
                // the not-processed state. This matches Stop's soft path, which deletes the cached
                // files under CSE, so those files are processed again.
                if (bCSEEnabled && !bResumeFromCSE)
                {
                    if (m_backupList != null)
                    {
                        m_backupList.vUpdateListToNotProcessedState();
                    }
                }
                // Plugin resume failures are swallowed so the flag and counter resets below still
                // run.
                try
                {
                    if (_ICompressorBackupPlugin != null) { _ICompressorBackupPlugin.vResume(); }
                    if (_IHashGeneratorPlugin != null) { _IHashGeneratorPlugin.vResume(); }

                }
                catch { }

                bBackupManagerPaused = false;
                // Both completion flags are set to true after every resume that gets this far.
                bDedupQueCompleteRecieved = true;
                bnewfolderCompleteRecieved = true;
                // Sets nLastCheckTime to the resume moment, so later comparisons against it count
                // from here and not from before the pause.
                nLastCheckTime = DateTime.Now;

                // The counters are zeroed just before vGetChachCountAndSize runs, so whatever it
                // records starts from zero rather than from the values held during the pause.
                lBackupCacheSize = 0;
                nBackupCacheFilesCount = 0;
                this.vGetChachCountAndSize();
            }
            catch(Exception e)
            {
                // Failures are logged and not rethrown, so the caller sees no error, and the flags
                // already changed before the failure stay changed.
                ologger.LogException("Could not resume backup", e);
            }
        }

        /// <summary>
        /// Resumes each online handler that exists. The upload handler is handled only when CSE is
        /// disabled: it resumes normally, or, when bResumeFromCSE is true, a fresh upload thread is
        /// started instead. The dedup, rename, purge, remove and thumbs handlers resume
        /// unconditionally. Stop's soft path does not pause the remove handler, so its vResume here
        /// has no matching pause in this class.
        /// </summary>
        public void vResumeOnlineHandlers(bool bResumeFromCSE = false)
        {
            ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... BEGIN ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

            bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;
          
            // With CSE enabled, the upload handler is neither resumed nor restarted here.
            if (this.oUploadOnlineHandler != null && !bCSEEnabled)
            {
                if(!bResumeFromCSE)
                    this.oUploadOnlineHandler.vResume();
                else
                {
                    ologger.LogToFile("STARTING UPLOAD INSTANCE ...... vResumeOnlineHandlers", LogActionStatus.MESSAGE, LogActionType.CREATE_INSTANCE);
                    // Starts a new upload thread instead of calling vResume on the existing
                    // handler.
                    this.vStartOnlineManagerUploadThread();

                }
            }
            if (this.oCheckDeDupOnlineHandler != null)
            {
                this.oCheckDeDupOnlineHandler.vResume();
            }
            if (this.oRenameOnlineHandler != null)
            {
                this.oRenameOnlineHandler.vResume();
            }
            if (this.oPurgeOnlineHandler != null)
            {
                this.oPurgeOnlineHandler.vResume();
            }
            if (this.oRemoveOnlineHandler != null)
            {
                this.oRemoveOnlineHandler.vResume();
            }
            if (this.oThumbsUploadOnlineHandler != null)
            {
                this.oThumbsUploadOnlineHandler.vResume();
            }
            ologger.LogToFile("BackupManager :::  vResumeOnlineHandlers ... END ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
        }
        #endregion Resume Methods




        #region VSS Stop

        /// <summary>
        /// Starts a new check-dedup thread while holding timerLockObject. That lock is shared with
        /// ResetnewfolderThread and ResetOnlineThreads, so two restarts cannot interleave.
        /// </summary>
        public void ResetDedupThread()
        {
            ologger.LogToFile("Entering reset lock");
            lock (timerLockObject)
            {
                ologger.LogToFile(" ENTER LOCKED ResetDedupThread ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);            
                ologger.LogToFile("STARTING CheckDeDup INSTANCE .... ResetOnlineThreads", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                this.vStartOnlineManagerCheckDeDupThread();
                ologger.LogToFile(" END LOCKED ResetDedupThread ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
            }
        }

        /// <summary>
        /// Starts a new newfolder thread under timerLockObject, the same lock the other Reset
        /// methods use, so restarts run one at a time.
        /// </summary>
        public void ResetnewfolderThread()
        {
            ologger.LogToFile("Entering reset lock");
            lock (timerLockObject)
            {
                ologger.LogToFile(" ENTER LOCKED ResetnewfolderThread ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                ologger.LogToFile("STARTING newfolder INSTANCE .... ResetOnlineThreads", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                this.vStartOnlineManagernewfolderThread();
                ologger.LogToFile(" END LOCKED ResetnewfolderThread ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
            }
        }

        /// <summary>
        /// Under timerLockObject, sets bRunCheckDeDupNow. If an upload handler exists, the method
        /// waits, aborts the handler and its thread, and starts a new upload thread. Without an
        /// upload handler, only the flag is set. The closing log line runs after the lock is
        /// released.
        /// </summary>
        public void ResetOnlineThreads()
        {
            ologger.LogToFile("Entering reset lock");
            lock (timerLockObject)
            {
                ologger.LogToFile(" ENTER LOCKED ResetOnlineThreads ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                bRunCheckDeDupNow = true;

                if (this.oUploadOnlineHandler != null)
                {
                    // The 500 ms sleep happens while timerLockObject is held, so any other Reset
                    // call waits at least that long.
                    System.Threading.Thread.Sleep(500);
                    ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... ResetOnlineThreads", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                    this.oUploadOnlineHandler.vAbrot();            
                    ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... ResetOnlineThreads", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                    if (oUploadThread != null)
                    {
                        try
                        {
                            // Thread.Abort can throw, for example when the thread has not started
                            // or when the runtime does not support it. The exception is ignored so
                            // the restart below always runs.
                            oUploadThread.Abort();

                        }
                        catch (Exception)
                        { }
                    }
                    ologger.LogToFile("STARTING UPLOAD INSTANCE .... ResetOnlineThreads", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                    this.vStartOnlineManagerUploadThread();
                }                
            }
            ologger.LogToFile(" END LOCKED ResetOnlineThreads ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

        }

        /// <summary>
        /// Signals a cross-process named event whose name comes from the settings key
        /// "mutexs:GUID_VSS_ABORT_MUTEX". Although the key says mutex, the handle is opened as an
        /// EventWaitHandle and set. An empty or missing name does nothing. If no event with that
        /// name exists, OpenExisting throws and the exception is swallowed.
        /// </summary>
        public void AbortVSS()
        {
            string strVssAbortMutex = "";
            strVssAbortMutex = Convert.ToString(Settings.GetInstance().GetValue("mutexs:GUID_VSS_ABORT_MUTEX"));
            if (!string.IsNullOrEmpty(strVssAbortMutex))
            {
                System.Threading.EventWaitHandle oMutexObjVssAbort = null;
                try
                {
                    // OpenExisting only attaches to an event that already exists; it never creates
                    // one. Closing our handle in finally leaves the event open for any other
                    // process that holds it.
                    oMutexObjVssAbort = System.Threading.EventWaitHandle.OpenExisting(strVssAbortMutex);
                    oMutexObjVssAbort.Set();
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (oMutexObjVssAbort != null)
                        oMutexObjVssAbort.Close();
                }
            }
        }

        #endregion

        #region Dump Pending Files
        /// <summary>
        /// Persists the backup list through DumpToDisk(false). A false return is logged as an error
        /// and not thrown. With no list, nothing happens.
        /// </summary>
        public void DumpPendingFiles()
        {
            if (this.m_backupList != null && !m_backupList.DumpToDisk(false))
            {
                ologger.LogError("Failed dumping backup list to disk");
            }
        }




        #endregion

        #region Stop

        /// <summary>
        /// All of Stop runs under _backupThreadLock, so two Stop calls never overlap. bSoftAbort
        /// chooses between pausing work and tearing it down. bStopFromCSE changes only the soft
        /// path: it spares the CSE upload thread and the cache cleanup. Any exception escaping a
        /// step is swallowed by the outer catch, and the steps after it are skipped.
        /// </summary>
        public void Stop(bool bSoftAbort = false,bool bStopFromCSE = false)
        {
            lock (_backupThreadLock)
            {
                ologger.LogToFile("Stop Backup");
                // The stack trace is written to the log so each stop can be traced back to its
                // caller.
                ologger.LogToFile("Trace: " + Environment.StackTrace);
                ologger.LogToFile("Soft Abort: " + bSoftAbort.ToString());
                try
                {
                    if (bSoftAbort)
                    {
                        bProcessingStarted = false;

                        if (mrePauseEvent != null)
                        {
                            // Resetting the pause event makes threads that wait on it block until
                            // Resume or a full Stop sets it again.
                            mrePauseEvent.Reset();
                        }
                        this.bBackupManagerSoftAbortedStatus = true;
                        bool bCSEEnabled = oSettings._DalvoniaCESConfig.CESEnabled;

                        ologger.LogToFile("OnlineHandlerSet: " + (this.oUploadOnlineHandler != null).ToString());
                        // There are three cases for the upload handler. With CSE enabled and the
                        // stop not from CSE, the handler and its thread are aborted. With CSE
                        // enabled and the stop from CSE, it is left running. With CSE disabled, it
                        // is only paused, so Resume can continue it.
                        if (this.oUploadOnlineHandler != null)
                        {
                            if (bCSEEnabled)
                            {
                                if (!bStopFromCSE)
                                {
                                    ologger.LogToFile(" oUploadOnlineHandler.vAbrot() BEGIN .... BackupManager Stop", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                                    this.oUploadOnlineHandler.vAbrot();
                                    ologger.LogToFile(" oUploadOnlineHandler.vAbrot() ENED .... BackupManager Stop", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                                    if (this.oUploadThread != null)
                                    {
                                        try
                                        {
                                            this.oUploadThread.Abort();
                                        }
                                        catch (Exception)
                                        { }
                                    }
                                }
                            }
                            else
                            {
                                ologger.LogToFile("Pausing online handler");
                                this.oUploadOnlineHandler.vPause();
                            }
                        }
                        if (this.oCheckDeDupOnlineHandler != null)
                        {
                            ologger.LogToFile("Pausing dedup handler");
                            this.oCheckDeDupOnlineHandler.vPause();
                        }

                        if (this.oPurgeOnlineHandler != null)
                        {
                            ologger.LogToFile("Pausing purge handler");
                            this.oPurgeOnlineHandler.vPause();
                        }

                        if (this.oThumbsUploadOnlineHandler != null)
                        {
                            ologger.LogToFile("Pausing thumbs handler");
                            this.oThumbsUploadOnlineHandler.vPause();
                        }

                        if (this.oRenameOnlineHandler != null)
                        {
                            ologger.LogToFile("Pausing rename handler");
                            this.oRenameOnlineHandler.vPause();
                        }

                        if (_ICompressorBackupPlugin != null)
                        {
                            ologger.LogToFile("Pausing compressor handler");
                            _ICompressorBackupPlugin.vPause();
                        }

                        if (_IHashGeneratorPlugin != null)
                        {
                            ologger.LogToFile("Pausing Hash generator handler");
                            _IHashGeneratorPlugin.vPause();
                        }




                        ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                        // Cancels in-flight XDelta and RSync work first, then signals the VSS
                        // abort event and disposes the snapshot. The disposal happens under
                        // VssInstanceLock, so it cannot overlap other snapshot use that takes the
                        // same lock.
                        if (_BlManager != null)
                            _BlManager.AbortXDeltaOPs();

                        if (_rsManager != null)
                            _rsManager.AbortRSyncOPs();

                        this.AbortVSS();
                        lock (VssInstanceLock)
                        {
                            if (_VSSManager != null)
                                _VSSManager.DisposeSnapshot();
                        }

                        if(_hybridDB != null)
                        {
                            try
                            {
                                // The field is cleared only after DisconnectDB returns. If
                                // DisconnectDB throws, _hybridDB still refers to the old object.
                                _hybridDB.DisconnectDB();
                                _hybridDB = null;
                            }
                            catch (Exception e)
                            {
                                ologger.LogException("Excpetion disconnecting Hybrid DB", e);
                            }
                        }

                        ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                        // Under CSE, a stop that does not come from CSE empties the backup cache
                        // directory. Each .gsxml file first sends its source path back to
                        // NotProcessed in the backup list, so that file is backed up again later.
                        if (bCSEEnabled && !bStopFromCSE && !string.IsNullOrEmpty(oSettings._DalvoniaPaths.BackupCacheDirectory))
                        {

                            // The file names are copied into a list before any deletion, so the
                            // loop works on a fixed snapshot of the directory.
                            ZlpFileInfo[] listOfFiles = ZlpIOHelper.GetFiles(oSettings._DalvoniaPaths.BackupCacheDirectory, "*.*");

                            List<string> fileNames = new List<string>();

                            foreach (var file in listOfFiles)
                            {
                                fileNames.Add(file.FullName);
                            }
                            foreach (var fileName in fileNames.ToArray())
                            {
                                try
                                {
                                    // The extension test ignores case, so ".GSXML" and ".gsxml"
                                    // both match. sGetFilePathFromGSXMl returns the source path,
                                    // and an empty result skips the status update.
                                    if (string.Equals(ZlpPathHelper.GetExtension(fileName), ".gsxml", StringComparison.OrdinalIgnoreCase))
                                    {

                                        string strFilePath = String.Empty;
                                        strFilePath = sGetFilePathFromGSXMl(fileName);
                                        if (strFilePath != String.Empty)
                                        {
                                            // If GetEntry or the assignment throws, the outer
                                            // catch logs the file, and the delete below is skipped
                                            // for that file.
                                            m_backupList.GetEntry(strFilePath, false).enumFileStatus = BackupItemStatus.NotProcessed;
                                        }
                                    }
                                    // Every file in the cache is deleted, whatever its extension.
                                    // A failed delete is ignored silently.
                                    try
                                    {
                                        ZlpIOHelper.DeleteFile(fileName);
                                    }
                                    catch { }

                                }
                                catch (Exception)
                                {
                                    ologger.LogToFile("BackupManager :::  Stop.... Exception while deleting file from backupcache : File Name " + fileName, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                                }
                            }
                        }
                    }
                    else
                    {
                        // Full abort. The pending list is saved to disk first, so the list state
                        // is written before any worker is stopped.
                        this.bProcessingStarted = false;

                        ologger.LogToFile("Dump Pending files Start");
                        this.DumpPendingFiles();
                        ologger.LogToFile("Dump Pending files END");

                        if (eventCahcelimitReached != null)
                        {
                            ologger.LogToFile("Set event cache limit Start");
                            // Setting the cache-limit event releases any thread that waits on it,
                            // so that thread does not stay blocked after the stop.
                            eventCahcelimitReached.Set();
                            ologger.LogToFile("Set event cache limit END");
                        }

                        if (oSendUIStatus != null)
                        {
                            ologger.LogToFile("Stop UI STATUS TIMER Start");
                            oSendUIStatus.Stop();
                            // Only the UI status timer is stopped and cleared to null. The other
                            // timers are stopped but kept, so they can be started again.
                            oSendUIStatus = null;
                            ologger.LogToFile("Stop UI STATUS TIMER END");
                        }

                        if (oOnlineDeleteTimer != null)
                        {
                            ologger.LogToFile("Stop Delete Timer");
                            oOnlineDeleteTimer.Stop();
                        }
                        if (oOnlineRenameTimer != null)
                        {
                            ologger.LogToFile("Stop Rename Timer");
                            oOnlineRenameTimer.Stop();
                        }
                        if (oFilesPopulator != null)
                        {
                            ologger.LogToFile("Cancel Files populator");
                            oFilesPopulator.Cancel();
                        }
                        if (oGlobalDeDupTimer != null)
                        {
                            ologger.LogToFile("Stop Dedup Timer");
                            oGlobalDeDupTimer.Stop();
                        }
                        if (CheckUploadArchiveTimer != null)
                        {
                            ologger.LogToFile("Stop Archive Upload Timer");
                            CheckUploadArchiveTimer.Stop();
                        }
                        if (_backupArchiveManager != null)
                        {
                            ologger.LogToFile("Abort Archive backup");

                            _backupArchiveManager.AbortArchive();
                        }
                        
                        // RunBackup receives true unless the manager is currently paused.
                        RunBackup(!bBackupManagerPaused);


                        // Marks the run as fully aborted and clears the soft-abort status, so
                        // Resume's soft-abort reset has nothing left to undo.
                        bBackupManagerAbortedStatus = true;
                        bBackupManagerSoftAbortedStatus = false;
                        bBackupManagerAborted = true;

                        if (this.oUploadOnlineHandler != null)
                        {
                            ologger.LogToFile("Abort Upload handler");
                            this.oUploadOnlineHandler.vAbrot();
                            ologger.LogToFile("Abort Upload handler -- DONE");

                            try
                            {
                                ologger.LogToFile("Abort Upload thread");
                                // If oUploadThread is null or cannot be aborted, the exception is
                                // caught and shutdown continues.
                                this.oUploadThread.Abort();
                                ologger.LogToFile("Abort Upload thread -- DONE");
                            }
                            catch (Exception)
                            { }

                        }
                        if (this.oCheckDeDupOnlineHandler != null)
                        {
                            ologger.LogToFile("Abort Check Dedup");
                            this.oCheckDeDupOnlineHandler.vAbrot();
                            ologger.LogToFile("Abort Check Dedup -- DONE");
                        }
                        if (this.oPurgeOnlineHandler != null)
                        {
                            ologger.LogToFile("Abort Purge");
                            this.oPurgeOnlineHandler.vAbrot();
                            ologger.LogToFile("Abort Purge -- DONE");
                        }

                        if (this.oRenameOnlineHandler != null)
                        {
                            ologger.LogToFile("Abort Online rename");
                            this.oRenameOnlineHandler.vAbrot();
                            ologger.LogToFile("Abort Online rename -- DONE");
                        }

                        // On this path, the compressor and hash plugins are stopped with vPause,
                        // the same call the soft path uses.
                        if (_ICompressorBackupPlugin != null)
                        {
                            ologger.LogToFile("Abort Compressor");
                            _ICompressorBackupPlugin.vPause();
                            ologger.LogToFile("Abort Compressor -- DONE");
                        }

                        if (_IHashGeneratorPlugin != null)
                        {
                            ologger.LogToFile("Abort Hash generator");
                            _IHashGeneratorPlugin.vPause();
                            ologger.LogToFile("Abort Hash generator -- DONE");
                        }

                        if (oWatcher != null)
                        {
                            ologger.LogToFile("Abort Watcher");
                            // After the watcher stops, its restart timer is stopped and set to
                            // null, so the watcher is not brought back.
                            oWatcher.vStopWatcher();
                            if (oCheckRestartWatcherTimer != null)
                            {
                                oCheckRestartWatcherTimer.Stop();
                                oCheckRestartWatcherTimer = null;
                            }
                            ologger.LogToFile("Abort Watcher -- DONE");
                        }

                        if (CoreStaticMembers.oVersioningManager != null)
                        {
                            ologger.LogToFile("Abort Versioning manager");
                            // The shared versioning manager is terminated and the static field set
                            // to null. Code that uses it later must handle null:
                            // VerifyBlockLevelFilesStorage ends in its catch, and vAbrotFile
                            // checks it on some paths.
                            CoreStaticMembers.oVersioningManager.vTerminateDBVersioningManager();
                            CoreStaticMembers.oVersioningManager = null;
                            ologger.LogToFile("Abort Versioning manager -- DONE");
                        }

                        if (oFilesPopulator != null)
                        {
                            // Resets the populated count so the next run counts from zero.
                            oFilesPopulator.nPopulatedCount = 0;
                        }

                        #region VSS Stop

                        // The semaphore is left open: a handler still finishing a file releases it, and
                        // under Mono a release of a closed semaphore aborts the process.

                        ologger.LogToFile("BackupManager :::  Stop.... BEGIN Abort XDelta Objects ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                        // The full path repeats the soft path's XDelta, RSync and VSS
                        // cancellation, so both paths release the snapshot.
                        if (_BlManager != null)
                        {
                            this._BlManager.AbortXDeltaOPs();
                        }

                        if (_rsManager != null)
                        {
                            this._rsManager.AbortRSyncOPs();
                        }
                        AbortVSS();
                        lock (VssInstanceLock)
                        {
                            if (_VSSManager != null)
                                _VSSManager.DisposeSnapshot();
                        }

                        ologger.LogToFile("BackupManager :::  Stop.... END Abort XDelta Objects ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                        #endregion

                        try
                        {
                            if (oFilesPopulator != null)
                            {
                                // The populator's pause event is set after Cancel was called on
                                // it, so a populator blocked on that event is released.
                                oFilesPopulator.MrePauseEvent.Set();
                            }
                        }
                        catch { }


                        #region abort background worker

                        try
                        {
                            this.AbortBackgroundWorker();

                        }
                        catch (Exception)
                        { 
                        }
                        #endregion

                        // The list is terminated under _backupThreadDict, the lock that
                        // OnBackupManager_DoWork holds while handing over the backup thread, so
                        // termination cannot interleave with that handover.
                        lock (_backupThreadDict)
                        {
                            if (this.m_backupList != null)
                            {
                                this.m_backupList.Terminate();
                                ologger.LogToFile("Backup list deinitialized");
                            }
                        }
                        if (mrePauseEvent != null)
                        {
                            // Setting the shared pause event last releases any thread still
                            // blocked on it.
                            mrePauseEvent.Set();
                        }
                    }
                }
                catch (Exception) { }
            }

        }
        #endregion

        #region public void vAbrotFile

        /// <summary>
        /// Removes each listed path from the current run. For every path, the plugins abort work on
        /// it, its temporary _GSXML files are deleted, the overlay or versioning state is updated,
        /// it leaves DicSkippedFiles, and the cache counters and cache-limit event are adjusted.
        /// The dedup handler is then paused while the upload handler drops the files and the cached
        /// copies are deleted, and resumed at the end. A failure on one path is logged and the loop
        /// moves on.
        /// </summary>
        public void vAbrotFile(List<string> lstFilePath, bool bExcludeFromWatcher)
        {
            ologger.LogToFile("BackupManager :::  vAbrotFile.... BEGIN REMOVE FILES ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

            // When excluding, the paths are removed from the versioning manager as a batch before
            // the loop runs.
            if (bExcludeFromWatcher && CoreStaticMembers.oVersioningManager != null)
            {
                CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstFilePath);
            }

            foreach (string strFilePath in lstFilePath)
            {
                try
                {
                    if (this._IHashGeneratorPlugin != null) { this._IHashGeneratorPlugin.vAbortFile(strFilePath); }
                    if (this._ICompressorBackupPlugin != null) { this._ICompressorBackupPlugin.vAbortFile(strFilePath); }

                    try
                    {
                        // The temporary name is the folder, plus Platform.ComputeHashEx of the
                        // full path, plus the original extension, plus "._GSXML". For
                        // "C:\docs\a.txt", that is hash + ".txt" + "._GSXML".
                        ZlpIOHelper.DeleteFile(oSettings._DalvoniaPaths.DeDupTempFolderPath + Platform.ComputeHashEx(strFilePath) + ZlpPathHelper.GetExtension(strFilePath) + "._GSXML");
                    }
                    catch (Exception)
                    {
                        ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the _GSXML for the file  :  " + strFilePath, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                    }

                    try
                    {
                        ZlpIOHelper.DeleteFile(oSettings._DalvoniaPaths.FoldersTempFolderPath + Platform.ComputeHashEx(strFilePath) + ZlpPathHelper.GetExtension(strFilePath) + "._GSXML");
                    }
                    catch (Exception)
                    {
                        ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the _GSXML for the file  :  " + strFilePath, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                    }

                    // When excluding, the overlay status is deleted. When not excluding,
                    // ForceUpdateManualWatchEntry is called so versioning keeps tracking the path.
                    if (bExcludeFromWatcher)
                    {
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(strFilePath);
                        }
                    }
                    else
                    {
                        CoreStaticMembers.oVersioningManager.ForceUpdateManualWatchEntry(strFilePath);
                    }

                    // DicSkippedFiles keys are lowercased, so the path is lowercased for the
                    // lookup and the removal. The lock guards the dictionary against concurrent
                    // use.
                    lock (DicSkippedFiles)
                    {
                        if (DicSkippedFiles.ContainsKey(strFilePath.ToLower()))
                            DicSkippedFiles.Remove(strFilePath.ToLower());
                    }


                    try
                    {
                        // A negative cache size is set back to zero. The file count drops by one
                        // for every path, whether or not the file was cached: three paths lower it
                        // by three.
                        if (lBackupCacheSize < 0)
                            Interlocked.Exchange(ref this.lBackupCacheSize, 0);
                            

                        Interlocked.Decrement(ref nBackupCacheFilesCount);



                    }
                    catch { }

                    // If bBackupCachelimitReached(false) returns false, the cache-limit event is
                    // set, releasing threads that wait on it.
                    if (this.bBackupCachelimitReached(false) == false)
                    {
                        this.eventCahcelimitReached.Set();
                    }

                }
                catch (Exception ex)
                {
                    ologger.LogToFile(" ---  Remove File : Exception  :  " + strFilePath + " Exc Message :::  " + ex.Message, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                }
            }
            ologger.LogToFile("BackupManager :::  vAbrotFile.... END REMOVE FILES ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

            // The dedup handler is paused here and resumed after the cache deletions below, so the
            // whole removal happens while dedup is paused.
            try
            {
                if (this.oCheckDeDupOnlineHandler != null)
                {
                    ologger.LogToFile("Pausing dedup handler");
                    this.oCheckDeDupOnlineHandler.vPause();
                }
                if (this.oUploadOnlineHandler != null)
                {
                    this.oUploadOnlineHandler.vAbortFile(lstFilePath);
                }

                // Watcher exclusion happens only when excluding and a watcher exists. Added
                // filters mean these paths are not picked up again.
                if (bExcludeFromWatcher && oWatcher != null)
                {
                    ologger.LogToFile("DalvoniaWatcher :::  vAddExcludeFileFilter.... BEGIN REMOVE FILES ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                    oWatcher.vAddExcludeFileFilter(lstFilePath);
                    ologger.LogToFile("DalvoniaWatcher :::  vAddExcludeFileFilter.... END REMOVE FILES ", LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

                }

            }
            catch (Exception ex)
            {
                ologger.LogToFile(" ---  Remove File : Exception  :    Exc Message :::  " + ex.Message, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);

            }

            try
            {

                foreach (string strFilePath in lstFilePath)
                {
                    try
                    {
                        // The cache copy uses the suffix ".GSXML", not the "._GSXML" used for the
                        // temporary files above. The dedup and folder temporary copies below carry
                        // no suffix at all, only hash + extension.
                        ZlpIOHelper.DeleteFile(oSettings._DalvoniaPaths.BackupCacheDirectory + Platform.ComputeHashEx(strFilePath) + ZlpPathHelper.GetExtension(strFilePath) + ".GSXML");
                    }
                    catch (Exception)
                    {
                        ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the GSXML for the file  :  " + strFilePath, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                    }

                    try
                    {
                        ZlpIOHelper.DeleteFile(oSettings._DalvoniaPaths.DeDupTempFolderPath + Platform.ComputeHashEx(strFilePath) + ZlpPathHelper.GetExtension(strFilePath));
                    }
                    catch (Exception)
                    {
                        ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the file  from cache:  " + strFilePath, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                    }

                    try
                    {
                        ZlpIOHelper.DeleteFile(oSettings._DalvoniaPaths.FoldersTempFolderPath + Platform.ComputeHashEx(strFilePath) + ZlpPathHelper.GetExtension(strFilePath));
                    }
                    catch (Exception)
                    {
                        ologger.LogToFile(" ---  Remove File : ........ Cannot Delete the file  from cache:  " + strFilePath, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
                    }
                }
            }
            catch (Exception)
            { }

            // The dedup resume runs even when the steps above failed, because every failure in
            // them is caught.
            if (this.oCheckDeDupOnlineHandler != null)
            {
                this.oCheckDeDupOnlineHandler.vResume();
            }
        }

        #endregion public void vAbrotFile



        /// <summary>
        /// Runs a backup on the background worker thread. It sets the invariant culture, since
        /// CultureInfo of an empty string is the invariant culture. It names the thread with a
        /// round-trip timestamp. Under _backupThreadDict it waits for a previous live backup
        /// thread, then registers itself as _backupThread and calls DoBackup.
        /// </summary>
        private void OnBackupManager_DoWork(object sender, DoWorkEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            workerThread = Thread.CurrentThread;

            workerThread.Name = "OnBackupManager_DoWork_" + DateTime.Now.ToString("o");
            ologger.LogError("OnBackupManager_DoWork thread name: " + workerThread.Name);

            lock (_backupThreadDict)
            {
                ologger.LogToFile("Starting new backup thread.");

                DateTime waitStart = DateTime.Now;
                // The wait polls once a second. After one of these one-second sleeps, it stops
                // waiting once five seconds have passed since waitStart or the old thread has no
                // name. Example: an old named thread that stays alive causes five sleeps before
                // the break; an unnamed one causes a single sleep. The old thread is not stopped
                // here.
                while (_backupThread != null && _backupThread.IsAlive && (_backupThread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId))
                {
                    Thread.Sleep(1000);
                    if ((DateTime.Now - waitStart).TotalSeconds >= 5 || string.IsNullOrEmpty(_backupThread.Name))
                    {
                        ologger.LogError("OLD BACKUP THREAD IS STILL RUNNING AFTER 10 SECONDS OF WAITING -- FORCE ABORT");
                        break;
                    }
                }
                // The current thread becomes _backupThread whether or not the old one has ended.
                _backupThread = Thread.CurrentThread;
                ologger.LogToFile("New backup thread Started. ");
            }

            // DoBackup runs after the lock is released, so _backupThreadDict guards only the
            // thread handover and not the whole backup.
            DoBackup();
        }

        /// <summary>
        /// Runs when the worker finishes. An error is logged with its inner exception, or with a
        /// placeholder exception when there is none, and is reported through
        /// BackupManagerErrorOcurredEvent with BACK_MANAGER_WORKER_FAIL_EX. bBackupManagerCompleted
        /// is set whether or not an error occurred.
        /// </summary>
        private void OnBackupManager_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ologger.LogException(("Error running backup: " + e.Error.Message + "\n" + e.Error.StackTrace), (e.Error.InnerException == null ? new Exception("No Exception found") : e.Error.InnerException));
                BackupManagerErrorOcurredEvent((WINEXCEPTION.BACK_MANAGER_WORKER_FAIL_EX), (e.Error.Message));
            }

            bBackupManagerCompleted = true;

            ologger.LogToFile("**************** Consumed   **************** ::: " + nConsumedFilesCount, LogActionStatus.MESSAGE, LogActionType.FILE_IN_OUT_PUT);
        }

        /// <summary>
        /// Gets the block-level files from the versioning manager and checks each one against a
        /// ColdStorageValidator built on the DataXMLPath. Any exception, including a null
        /// versioning manager after a full Stop, ends the method silently, and the remaining files
        /// are not checked.
        /// </summary>
        public void VerifyBlockLevelFilesStorage()
        {
            try
            {
                Dictionary<ulong, VersioningInfoEx> blockFiles = new Dictionary<ulong, VersioningInfoEx>();

                CoreStaticMembers.oVersioningManager.GetBlockLevelFiles(out blockFiles);

                ColdStorageValidator validator = new ColdStorageValidator(Settings.GetInstance()._DalvoniaPaths.DataXMLPath);

                foreach (var blockFile in blockFiles)
                {
                    VerifyBlockLevelSingleFileStorage(blockFile.Value, validator);
                }
            }
            catch (Exception)
            { 
            
            }
        }
    }
    #endregion BackupManager
}
