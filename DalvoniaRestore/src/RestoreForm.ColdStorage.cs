/*
 * Handles restore error recovery and the cold storage download cycle for the restore form. On an
 * error, ShowNonBlockingErrorMessage shows a Retry/Cancel window to an interactive user and arms a
 * five-minute retry timer. When that timer fires, its handler either signals _retryEvent so a live
 * download feeder retries its batch, or, for a cold storage restore, starts a new list check. A
 * list check runs on its own thread: it waits for any feeder thread to end, asks the server per
 * job which files are ready, then starts ColdStorageDownloadFeeder for those keys, reschedules a
 * fifteen-minute list timer, or ends the restore. The feeder downloads in batches under
 * _feederLock and starts another list check when it finishes, so the cycle repeats until the
 * restore is aborted or ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using LanreNor;
using Dalvonia.Forms;
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Collections;
using System.Timers;
using System.Net.NetworkInformation;
using Dalvonia.CommonTypes;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        #region delegates
        /// <summary>
        /// Signature used to marshal ShowNonBlockingErrorMessage onto the UI thread when a timer or
        /// download thread calls it.
        /// </summary>
        delegate void ShowNonBlockDel(string message, int LinkID, string LinkText);

        /// <summary>
        /// Signature used to marshal HideNonBlockingErrorMessage onto the UI thread; the delegate
        /// is cached in _nonBlockHideDel after its first use.
        /// </summary>
        delegate void HideNonBlock();
        #endregion

        #region Retry Timer - wait for 5 minutes before retrying a failed connection attempt

        /// <summary>
        /// show non blocking restore error message on restore failure...
        /// </summary>
        /// <param name="message"></param>
        private void ShowNonBlockingErrorMessage(string message, int LinkID, string LinkText)
        {
            // Timer and download threads call this method, so the call is handed to the thread
            // that owns the form before any window is touched; Invoke blocks the calling thread
            // until the UI thread has run it.
            if (this.InvokeRequired)
            {
                // A new delegate is built on every cross-thread call here, while the hide path
                // reuses its cached one.
                _nonBlockDel = new ShowNonBlockDel(ShowNonBlockingErrorMessage);
                Invoke(_nonBlockDel, new object[] { message, LinkID, LinkText });
            }
            else
            {
                // Once the form is closing, no window is shown and no retry timer is started.
                if (_bFormClosing) return;

                // Without an interactive user nobody can answer a window, so the retry timer is
                // the only response.
                if (!QuavaNix.QuavaNixMain.IsInteractive())
                {
                    // Classic restore will just retry in 5 mins
                    CheckStartRetryTimer();
                    return;
                }

                // don't disturb user if a restore error message is already shown to user
                bool updateSimpleMessage = true;


                // show non blocking message to user if non exists or close the old one and show new...
                if (_simpleMsg == null || _simpleMsg.IsDisposed || _simpleMsg.Disposing)
                {
                    // The window is created on first use and rebuilt after it has been disposed.
                    // Its Retry and Cancel buttons go to RetryDownload and CancelError, so a click
                    // hides it and then either retries at once or aborts the restore.
                    _simpleMsg = new SimpleErrorMessage(SimpleErrorMessage.SimpleError.UserSpecifiedError, message,
                        SimpleErrorMessage.BlockMode.NonBlock, SimpleErrorMessage.MessageButtons.ButtonsRetryCancel, null);

                    _simpleMsg.RetryEvent += new SimpleErrorMessage.Delegate(RetryDownload);
                    _simpleMsg.CancelEvent += new SimpleErrorMessage.Delegate(CancelError);

                    _simpleMsg.StartPosition = FormStartPosition.CenterScreen;
                    _simpleMsg.ShowInTaskbar = true;
                    _simpleMsg.ShowIcon = true;

                    _simpleMsg.SetData(message, LinkID, LinkText);
                }
                else
                {
                    // If the same text, compared case-insensitively, is already visible, the
                    // window is left alone, so repeated identical errors do not re-show or
                    // re-focus it. Different text replaces the content.
                    if (_simpleMsg.Visible &&
                        string.Compare(message, _simpleMsg.GetLastData(), true) == 0)
                    {
                        updateSimpleMessage = false;
                    }
                    else
                    {
                        _simpleMsg.SetData(message, LinkID, LinkText);
                    }
                }

                // Show, Activate and Focus bring the window forward only when it is new or its
                // text changed. The retry timer below is armed in both cases.
                if (updateSimpleMessage == true)
                {
                    _simpleMsg.Show();
                    _simpleMsg.Activate();
                    _simpleMsg.Focus();
                }

                // then start timer
                CheckStartRetryTimer();
            }
        }

        /// <summary>
        /// Hides the error window without disposing it, so ShowNonBlockingErrorMessage can reuse
        /// the same instance, and stops the retry timer. It marshals to the UI thread the same way
        /// the show path does.
        /// </summary>
        private void HideNonBlockingErrorMessage()
        {
            if(this.InvokeRequired)
            {
                if (_nonBlockHideDel == null)
                {
                    _nonBlockHideDel = new HideNonBlock(HideNonBlockingErrorMessage);
                }
                
                Invoke(_nonBlockHideDel, null);
            }
            else
            {
                // A window that was never created is not hidden, but the timer is still stopped,
                // so any pending automatic retry is cancelled.
                if (_simpleMsg != null)
                    _simpleMsg.Hide();

                StopRetryTimer();
            }
        }

        /// <summary>
        /// Retry button handler: hiding the window also stops the timer, and the timer handler is
        /// then run directly, so the retry starts now instead of after the five-minute wait.
        /// RetryTimerElapsed reads neither argument, so passing null for both is enough.
        /// </summary>
        private void RetryDownload()
        {
            // hide the non blocking message
            HideNonBlockingErrorMessage();

            // raise timer event
            RetryTimerElapsed(null, null);
        }

        /// <summary>
        /// Cancel button handler: it hides the window and queues AbortRestore with BeginInvoke, so
        /// the abort runs later on the UI thread rather than inside the button event.
        /// </summary>
        public void CancelError()
        {
            // hide the non blocking message
            HideNonBlockingErrorMessage();

            BeginInvoke(new AbortRestoreDelegate(AbortRestore));
        }

        /// <summary>
        /// Runs the abort button logic on the UI thread, then clears the error window and retry
        /// timer again, but only if IsAbort reports that the abort took effect.
        /// </summary>
        public void AbortRestore()
        {
            if (this.InvokeRequired)
            {
                // Invoke blocks until the UI thread has finished the abort; the worker-thread call
                // then returns without running the rest.
                Invoke(new AbortRestoreDelegate(AbortRestore));
                return;
            }
            BtnAbortRestoreClick(null, null);
            if (IsAbort())
            {
                HideNonBlockingErrorMessage();
            }
        }

        /// <summary>
        /// Starts a non-essential non-blocking retry timer if restore error occurred
        /// </summary>
        private void CheckStartRetryTimer()
        {
            // Only one retry countdown runs at a time. A second error while the timer is enabled
            // neither restarts nor extends the five-minute wait.
            if (IsRetryTimerRunning())
            {
                CoreStaticMembers.ologger.LogToFile("Retry timer running, will not start a new instance");
                return;
            }

            if (_retryTimer == null)
            {
                // 300000 ms is five minutes. The timer and its Elapsed handler are created only
                // when _retryTimer is null, and later calls just re-enable it, so the handler is
                // attached once.
                _retryTimer = new System.Timers.Timer(300000);
                _retryTimer.Elapsed += new ElapsedEventHandler(RetryTimerElapsed);
            }

            // For System.Timers.Timer, Start also sets Enabled; Elapsed is raised on a thread-pool
            // thread, not the UI thread.
            _retryTimer.Enabled = true;
            _retryTimer.Start();

            CoreStaticMembers.ologger.LogToFile("Retry timer started");
        }

        private void StopRetryTimer()
        {
            // Only an enabled timer is stopped and logged, so calling this with no countdown
            // running does nothing.
            if (IsRetryTimerRunning())
            {
                CoreStaticMembers.ologger.LogToFile("Stopping retry timer");

                _retryTimer.Enabled = false;
                _retryTimer.Stop();
            }
        }

        /// <summary>
        /// Entered on a thread-pool thread when the retry timer fires, or directly from
        /// RetryDownload when the user clicks Retry.
        /// </summary>
        private void RetryTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // An empty culture name gives the invariant culture; the other thread entry points
            // here set it the same way, so formatting on these threads does not follow the user's
            // locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

            CoreStaticMembers.ologger.LogToFile("Retry timer signaled");

            // When a retry is already signalled or the restore is aborting, the handler returns
            // before StopRetryTimer, so an enabled timer stays enabled.
            if (IsRetryingDownload() || IsAbort())
            {
                CoreStaticMembers.ologger.LogToFile("In retry session or aborting restore... Do nothing");
                return;
            }

            // stop myself
            StopRetryTimer();

            // set event that will trigger retry running in download feeder thread
            if (_retryEvent != null &&
                _downloadBatchEvent != null &&
                (_downloadBatchEvent.GetRemainCount() > 0) &&
                _downloadFeederThread != null &&
                _downloadFeederThread.IsAlive)
            {
                // A retry only applies when a feeder thread is alive and its current batch still
                // has unfinished downloads. Setting _retryEvent wakes the feeder's WaitAny with
                // index 1, which drops finished files from the batch and downloads the rest again.
                _retryEvent.Set();
                return;
            }

            // With no live batch to retry, a cold storage restore repeats the server list check
            // now. The list timer is stopped first so it does not start a second check on its own.
            if (_restoreWorker.bIsColdStorageRestore)
            {
                StopColdStorageListTimer();
                ColdStorageCheckListElapsed(null, null);
            }
        }

        /// <summary>
        /// Enabled doubles as the running flag, because StopRetryTimer clears it.
        /// </summary>
        private bool IsRetryTimerRunning()
        {
            return (_retryTimer != null && _retryTimer.Enabled);
        }

        private bool IsProcessingOnlineRestoreError()
        {
            // WaitOne(0) reports whether the online-error event is signalled without blocking.
            return _eventProcessingOnlineError.WaitOne(0);
        }

        private bool IsRetryingDownload()
        {
            // Before a feeder has created _retryEvent, no retry can be in progress.
            if (_retryEvent == null)
            {
                return false;
            }

            // WaitOne(0) checks the signalled state without waiting; the feeder itself calls Reset
            // in its retry branch after acting on the signal.
            return _retryEvent.WaitOne(0);
        }
        #endregion

        #region Download Error / Retry Functions

        /// <summary>
        /// Error called from the download thread... this will raise the error request in the GUI thread
        /// </summary>
        /// <param name="code"></param>
        private void DownloadError(LanreNor.DalvoniaErrorCodes code)
        {
            // Called on the download handler's thread. The error code is wrapped in an object
            // array, which is passed as the single argument to DownloadErrorHandler on the UI
            // thread; Invoke blocks until that handler has run.
            try
            {
                // _globalDownloadEventsLock serialises this with other download events, so the
                // closing check and the Invoke happen as one step and errors reach the UI one at a
                // time.
                lock (_globalDownloadEventsLock)
                {

                    // Once the form is closing, errors are dropped rather than sent to a form that
                    // is shutting down.
                    if (!_bFormClosing)
                    {
                        object[] param = new object[1];
                        param[0] = code;
                        DownloadErrorHandlerDelegate d = new DownloadErrorHandlerDelegate(DownloadErrorHandler);
                        Invoke(d, new object[] { param });
                    }
                }

            }
            catch (Exception)
            { }

        }
        #endregion

        #region Cold Storage Functions
        /// <summary>
        /// start cold storage checklist timer... this timer will send list requests... this is on only when
        /// some cold access operations are pending...
        /// </summary>
        private void CheckStartColdStorageListTimer()
        {
            // A check that is already scheduled is left alone, so repeated calls do not reset its
            // countdown.
            if (IsColdStorageListTimerRunning()) return;

            CoreStaticMembers.ologger.LogToFile("Starting List Timer");
            if (_coldStorageListCheckTimer == null)
            {
                // 900000 ms is fifteen minutes. The timer is created once and re-enabled
                // afterwards; its handler, ColdStorageCheckListElapsed, only starts the list-check
                // thread.
                _coldStorageListCheckTimer = new System.Timers.Timer(900000);
                _coldStorageListCheckTimer.Elapsed += new ElapsedEventHandler(ColdStorageCheckListElapsed);
            }

            _coldStorageListCheckTimer.Enabled = true;
            _coldStorageListCheckTimer.Start();
        }

        /// <summary>
        /// Disables the list timer without touching a check that is already running. The null test
        /// lets this run before the timer exists.
        /// </summary>
        private void StopColdStorageListTimer()
        {
            if (_coldStorageListCheckTimer != null)
            {
                _coldStorageListCheckTimer.Enabled = false;
                _coldStorageListCheckTimer.Stop();
            }
        }

        private bool IsColdStorageListTimerRunning()
        {
            return (_coldStorageListCheckTimer != null && _coldStorageListCheckTimer.Enabled);
        }

        /// <summary>
        /// this thread make sure there is no download feeder thread working before sending a check list request
        /// </summary>
        private void CheckListThread()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

            // The timer is stopped first, so no second check is scheduled while this one waits for
            // the feeder.
            StopColdStorageListTimer();

            // Pending worker transactions are committed before the server is asked, so the work
            // recorded so far is stored before the list results are applied.
            _restoreWorker.ForceCommitAllPendingTransactions(true);

            // Polls every 500 ms until any previous feeder thread has ended. The feeder starts a
            // new check at the end of its run, so that check's thread waits here until the feeder
            // returns.
            while (_downloadFeederThread != null && _downloadFeederThread.IsAlive)
            {
                Thread.Sleep(500);
            }

            // The feeder holds _feederLock for its whole run, so the list request cannot overlap
            // it. A closing form skips the request.
            lock (_feederLock)
            {
                if (_bFormClosing) return;
                SendColdStorageListCheckRequest();
            }
        }

        /// <summary>
        /// Called when list check timer elapsed...
        /// Need to first list all completed jobs with remaining files... then send the list request if completed jobs are found
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ColdStorageCheckListElapsed(object sender, ElapsedEventArgs e)
        {
            // Each timer tick or direct call starts a new list-check thread and stores it in
            // _ThisForm._csListCheckThread. The handler returns as soon as the thread has started,
            // so the timer thread or caller does not wait for the check.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            _ThisForm._csListCheckThread = new Thread(CheckListThread);
            _ThisForm._csListCheckThread.Start();
        }

        /// <summary>
        /// Runs on the list-check thread while _feederLock is held. For each cold storage job it
        /// asks the server which files are ready, collecting ready keys, failed keys and a count of
        /// failures that have no key, and it stops at the first job whose request fails. The
        /// combined result then picks the next step: download ready files, check again at once,
        /// reschedule, end the restore, or show an error.
        /// </summary>
        private void SendColdStorageListCheckRequest()
        {
            CoreStaticMembers.ologger.LogToFile("Checking if any cold storage job has completed");

            // The shared Settings instance is reloaded with the account and machine identity that
            // the list requests use.
            Settings s = Settings.GetInstance();
            s.LoadOnlineSettings(_restoreWorker.GetMachineInfo().AccountEmail, _restoreWorker.GetMachineInfo().AccountPassWord,
                _restoreWorker.GetMachineInfo().MachineGUID, "", "", "", "");

            _csListCompHandler = null;

            // An empty download-type progress record (file id 0, no name, zero sizes) is posted to
            // ComputeProgress on the UI thread; BeginInvoke lets this thread go on without
            // waiting.
            ProgressInfo pinfo = new ProgressInfo();
            pinfo.type = ProgressInfo.ProgressType.PTYPE_DOWNLOAD; ;
            pinfo.fileId = 0;
            pinfo.fileName = string.Empty;
            pinfo.ProgressSizeBytes = 0;
            pinfo.TotalFileSizeBytes = 0;

            ComputeProgressDelegate d = new ComputeProgressDelegate(ComputeProgress);
            object[] param = new object[1];
            param[0] = pinfo;
            BeginInvoke(d, new object[] { param });

            List<ulong> successKeys = new List<ulong>();
            List<ulong> failedKeys = new List<ulong>();
            ulong nUnknownFailsCount = 0;
            // code starts as ERROR_NONE, so with no jobs at all the method takes the success
            // branch with empty lists.
            DalvoniaErrorCodes code = DalvoniaErrorCodes.ERROR_NONE;
            List<ulong> iSuccessKeys = new List<ulong>();
            List<ulong> iFailedKeys = new List<ulong>();
            Dictionary<string, System.Collections.Generic.List<int>> lastCSIDs = new Dictionary<string, System.Collections.Generic.List<int>>();
            ulong iFailedCount = 0;
            // bIsThereMore keeps the value from the last job processed. It starts as true, so a
            // run with no jobs reschedules the check instead of ending the restore.
            bool bIsThereMore = true; // expect there to be more files to list
            bool bDataReceived = false;

            // Each job is queried with a fresh handler. Its results go into the i-prefixed locals
            // and are added to the totals only when that job's code is ERROR_NONE.
            foreach (KeyValuePair<string, string> jobEntry in _restoreWorker.sColdStorageJobIDs) // foreach job
            {
                string jobID = jobEntry.Key;

                iSuccessKeys.Clear();
                iFailedKeys.Clear();
                iFailedCount = 0;

                _csListCompHandler = new ColdStorageListCompleteHandler();

                // The worker's temporary service URL is written into the shared settings before
                // the handler receives them.
                s._Configurations.TempServiceURL = _restoreWorker.TempServer;

                _csListCompHandler.SetSettings(s);
                _csListCompHandler.SetWorker(_restoreWorker);

                CoreStaticMembers.ologger.LogToFile("passing last confirmed IDs to method");
                
                // The count is read only for logging. A lookup that throws, for example for a job
                // without an entry, is caught and logged, and the request still goes ahead.
                try
                {
                    CoreStaticMembers.ologger.LogToFile (string.Format("PASSING -- Count for _lastNonConfirmedIDs of Job {0} = {1}", jobID, _lastNonConfirmedIDs[jobID].Count));
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogException("Exception counting number of last confirmed items for job id: " + jobID);
                }
                // The whole map of IDs carried over from the previous check is handed to the
                // handler, not only this job's entry.
                _csListCompHandler.SetLastReceivedIDs(_lastNonConfirmedIDs);

                // The getters below are read straight after this call returns and describe this
                // job's response.
                _csListCompHandler.vSendOnlineHandlerRequest(_restoreWorker.GetMachineInfo(), jobID);

                code = _csListCompHandler.GetLastError();
                iSuccessKeys = _csListCompHandler.GetSuccessKeys();
                iFailedKeys = _csListCompHandler.GetFailedKeys();
                iFailedCount = _csListCompHandler.GetFailedCount();
                lastCSIDs = _csListCompHandler.GetLastCSIDs();
                bIsThereMore = _csListCompHandler.IsThereMore();

                CoreStaticMembers.ologger.LogToFile("Error code from retrieving CS files: " + code);
                CoreStaticMembers.ologger.LogToFile("Last recieved jobIDs count: " + lastCSIDs.Count());
                CoreStaticMembers.ologger.LogToFile("bIsthereMore: " + bIsThereMore.ToString());

                // bDataReceived becomes true if any job reports data, and then stays true for the
                // rest of the loop.
                if (!bDataReceived)
                {
                    bDataReceived = _csListCompHandler.IsAnyDataReceived;
                }

                // A failed job stops the loop. The branch after the loop then looks only at code,
                // so keys gathered from earlier jobs are not used, although their carried-over IDs
                // have already been updated.
                if (code == DalvoniaErrorCodes.ERROR_NONE)
                {
                    successKeys.AddRange(iSuccessKeys);
                    failedKeys.AddRange(iFailedKeys);
                    nUnknownFailsCount += iFailedCount;

                    // The job's carried-over IDs are replaced, not added to: the list is rebuilt
                    // from this response's lastCSIDs, or left empty when the response has no entry
                    // for the job. Example: a previous entry of 40 IDs and a response listing 12
                    // leaves 12.
                    _lastNonConfirmedIDs[jobID] = new List<int>();

                    // Ensures the AddRange below has a list to read when the response carried
                    // nothing for this job.
                    if (!(lastCSIDs.ContainsKey(jobID)))
                    {
                        lastCSIDs[jobID] = new List<int>();
                    }

                    CoreStaticMembers.ologger.LogToFile(string.Format("Adding lr items of count {0} to _lastNonConfirmedIDs dict for jobID {1}",
                                                                                       lastCSIDs[jobID].Count, jobID));

                    _lastNonConfirmedIDs[jobID].AddRange(lastCSIDs[jobID]);
                    CoreStaticMembers.ologger.LogToFile(string.Format("Count for _lastNonConfirmedIDs of Job {0} = {1}", jobID, _lastNonConfirmedIDs[jobID].Count));
                }
                else
                {
                    break;
                }
            }

            // An abort during the requests drops all results; no timer is restarted and the error
            // window is left as it is.
            if (IsAbort()) return;

            if (code == DalvoniaErrorCodes.ERROR_NONE)
            {
                // A successful list clears any earlier error window and pending retry timer.
                HideNonBlockingErrorMessage();

                // Failures are applied before any download starts, so failed files are reported
                // finished and added to the abort list first.
                if (failedKeys.Count > 0 || nUnknownFailsCount > 0)
                {
                    UpdateCSFailedFiles(failedKeys, nUnknownFailsCount);
                }

                if (successKeys.Count > 0)
                {
                    // The list timer stays off while a feeder runs, because the feeder starts the
                    // next check itself when it finishes.
                    StopColdStorageListTimer();
                    // Start Download for the list of succeeded files selectively
                    _ThisForm._downloadFeederThread = new Thread(() => ColdStorageDownloadFeeder(successKeys));
                    // The feeder needs _feederLock, which this thread still holds, so it blocks
                    // until this method returns and CheckListThread releases the lock.
                    _ThisForm._downloadFeederThread.Start();

                    // Waits in 500 ms steps until the new thread reports alive, so a check thread
                    // started afterwards sees IsAlive and waits for this feeder.
                    while (_ThisForm._downloadFeederThread.IsAlive == false)
                    {
                        Thread.Sleep(500);
                    }
                }
                else
                {
                    // Data arrived but nothing is ready yet, so another check starts immediately
                    // instead of after fifteen minutes. Its thread blocks on _feederLock until
                    // this one returns.
                    if (bDataReceived)
                    {
                        ColdStorageCheckListElapsed(null, null);
                        return;
                    }

                    // No ready files, no data, and the server reports nothing more: the restore
                    // ends once local work drains. The loop waits in 500 ms steps until file
                    // processing stops and the copy and delta queues are empty, then signals
                    // _abortEvent and aborts the worker.
                    if (!bIsThereMore)
                    {
                        while (_restoreWorker.IsProcessingFiles() || _restoreWorker.GetCopyQueueCount() > 0 || _restoreWorker.GetDeltaQueueCount() > 0)
                        {
                            Thread.Sleep(500);
                        }

                        CoreStaticMembers.ologger.LogToFile("No more files to restore, server is done and no pending copy files found.... Aborting Restore!!!");
                        if (_abortEvent != null)
                        {
                            _abortEvent.Set();
                        }

                        if (_restoreWorker != null)
                        {
                            _restoreWorker.AbortWorker();
                        }
                    }
                    else
                    {
                        // The server still has more to come, so the next check is scheduled
                        // fifteen minutes from now.
                        CheckStartColdStorageListTimer();
                    }
                }
            }
            else
            {
                // Any job failure ends up here, even after earlier jobs succeeded. The error is
                // shown, or for a non-interactive user the five-minute retry timer is armed, and
                // the fifteen-minute list timer is started too, so whichever fires first repeats
                // the check.
                CoreStaticMembers.ologger.LogError("Failed to list completed Cold Storage files. Possible connection error");

                CoreStaticMembers.ologger.LogError("Error listing CS files: " + code.ToString());

                ShowNonBlockingErrorMessage(GetRestoreErrorString(code), GetRestoreErrorLinkID(code), GetRestoreErrorLinkString(code));

                CheckStartColdStorageListTimer();
            }
        }

        /// <summary>
        /// For each failed key it marks the file as not restored, reports it finished with a
        /// not-recoverable server error if it is not finished already, and puts it on the abort
        /// list. It then accounts for failures that arrived without a key.
        /// </summary>
        private void UpdateCSFailedFiles(IEnumerable<ulong> failedKeys, ulong nUnknownFailsCount)
        {
            foreach (ulong offset in failedKeys)
            {
                // A result of 0 means the key has no mapping, so the key itself is used as the
                // file ID. Example: a key of 7003 with no mapping keeps id 7003.
                ulong id = _restoreWorker.GetFileIdFromOffset(offset);
                if (id == 0)
                {
                    id = offset;
                }
                // abort this file!

                RestoreFileInfoItem info = _restoreWorker.GetItemInRestoreListByID(id);
                info.IsRestoreSuccess = false;
                // The failed flag is saved back to the restore list before completion is reported.
                _restoreWorker.AddOrUpdateItemInRestoreList(id, info, true);

                // DownloadComplete is called only for files that are not finished yet, so a file
                // is not reported complete twice.
                if (!_restoreWorker.IsItemRestoreFinished(id))
                {
                    DownloadComplete(DalvoniaErrorCodes.ERROR_CLOUD_NOT_RECOVERABLE, id, RestoreErrors.ERROR_RESTORE_SERVER_FAILED, false);
                }

                // Every failed key's file goes on the abort list, including files that were
                // already finished.
                AddCSFileToAbortList(id);
            }

            // Failures without a key add one to _totalFailedCount for the whole group, and only
            // for a files restore, while _restoreFinishEvent is signalled once per failure.
            // Example: nUnknownFailsCount 3 adds 1 to the failed count and signals the finish
            // countdown 3 times.
            if (nUnknownFailsCount > 0)
            {
                CoreStaticMembers.ologger.LogError("Unknown failed files detected");

                lock (FailedCountLock)
                {
                    if (RestoreForm.FilesRestore)
                    {
                        _totalFailedCount++;
                    }
                }

                for (ulong i = 0; i < nUnknownFailsCount; i++)
                {
                    _restoreFinishEvent.Signal();
                    CoreStaticMembers.ologger.LogToFile("Restore finished for unknown file.. Remaining files count: " + _restoreFinishEvent.GetRemainCount());
                }
            }
        }
        /// <summary>
        /// cold storage list completion... resets the consecutive list retries counter
        /// </summary>
        /// <param name="code"></param>
        /// <param name="successKeys"></param>
        /// <param name="failedKeys"></param>
        /// <param name="nUnknownFailsCount"></param>
        private void CSListComplete(DalvoniaErrorCodes code, List<ulong> successKeys, List<ulong> failedKeys, ulong nUnknownFailsCount, bool IsThereMore)
        {
            // file list successfully
            this._nConsecutiveListRetries = 0;
        }

        /// <summary>
        /// cold storage list error
        /// </summary>
        /// <param name="code"></param>
        private void CSListError(DalvoniaErrorCodes code)
        {

        }
        #endregion

        #region cold storage download feeder
        /// <summary>
        /// Download feeder for cold storage clients
        /// 
        /// 1) queue all files that are to be downloaded in batches
        /// 2) download each batch and wait for it to finish, retry or abort
        /// 3) check the list again when done
        /// </summary>
        /// <param name="keys"></param>
        private void ColdStorageDownloadFeeder(List<ulong> keys)
        {
            // Runs on the feeder thread started by SendColdStorageListCheckRequest, with the
            // invariant culture set as on the other worker threads.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            
            CoreStaticMembers.ologger.LogToFile("Begin Download feed");

            // Because the lock covers the whole run, a list request, which needs the same lock,
            // cannot run until this feeder has gone through every key and returned.
            lock (_feederLock) // we will need to stay locked until our wait is against the finish event so we can signal
            {
                List<RestoreWorkers.DownloadFileInfo> DownloadList = new List<RestoreWorkers.DownloadFileInfo>();

                // LastKey marks where the final, possibly partial batch is flushed. The only
                // caller starts this feeder only when successKeys has entries, and reading the
                // last element relies on that. Because keys are compared by value, a repeated key
                // value also flushes at its earlier position.
                ulong LastKey = keys[keys.Count - 1];

                Settings s = Settings.GetInstance();
                s.LoadOnlineSettings(_restoreWorker.GetMachineInfo().AccountEmail, _restoreWorker.GetMachineInfo().AccountPassWord, _restoreWorker.GetMachineInfo().MachineGUID, "", "", "", "");

                // _isAnyCSItemReceived is set as soon as any ready keys reach the feeder.
                _isAnyCSItemReceived = true;

                // All ready keys are recorded and committed in one step before any download is
                // queued.
                foreach (ulong key in keys)
                {
                    _restoreWorker.InsertCSReadyItemInDB(key);
                }
                _restoreWorker.ForceCommitAllPendingTransactions(true);

                foreach (ulong key in keys)
                {
                    ulong realID = _restoreWorker.GetFileIdFromOffset(key);
                    if (realID == 0)
                    {
                        realID = key;
                    }

                    RestoreFileInfoItem infoItem = _restoreWorker.GetItemInRestoreListByID(realID);

                    // A FakeComplete file is completed through CopyComplete with no download. It
                    // enters the block below only when it is the last key, so the pending batch
                    // still gets flushed.
                    if (infoItem.FakeComplete)
                    {
                        CopyComplete(realID, true, RestoreErrors.ERROR_RESTORE_NONE);
                    }
                    if (!infoItem.FakeComplete || key == LastKey)
                    {
                        string dUrl = infoItem.DownloadURL;
                        // For a ranged file the key names one chunk, and the chunk's own URL
                        // replaces the file URL when the chunk info is valid.
                        if (infoItem.IsRangedFile)
                        {
                            RestoreChunkInfo infoChunk = infoItem.GetChunkInfoFromId(key);
                            if (infoChunk.IsValid)
                            {
                                dUrl = infoChunk.DownloadURL;
                            }
                        }
                        // The destination is the key's decimal digits appended directly to
                        // sDownloadCacheFolder, so each key has its own cache entry.
                        RestoreWorkers.DownloadFileInfo dinfo = new RestoreWorkers.DownloadFileInfo
                        {
                            sURL = dUrl,
                            fileID = key,
                            size = infoItem.FileSizeCompressed,
                            sDownloadDestination = _restoreWorker.Options.sDownloadCacheFolder + key.ToString()
                        };

                        // Chunk details are recorded on the file item; a chunk with invalid info
                        // or no URL fails its whole file.
                        if (infoItem.IsRangedFile) // add chunk
                        {
                            RestoreChunkInfo infoChunk = infoItem.GetChunkInfoFromId(key);

                            // A missing chunk URL fails the whole file and skips the key. The last
                            // key falls through instead, so the pending batch is still flushed.
                            if (infoChunk.IsValid == false || string.IsNullOrEmpty(infoChunk.DownloadURL))
                            {
                                CoreStaticMembers.ologger.LogError("Could not get chunk download URL.... File: " + infoItem.FilePath);
                                CoreStaticMembers.ologger.LogError("Skipping File: " + infoItem.FilePath);

                                // abort this file!
                                if (!_restoreWorker.IsItemRestoreFinished(realID))
                                {
                                    DownloadComplete(DalvoniaErrorCodes.ERROR_CLOUD_NOT_RECOVERABLE, realID, RestoreErrors.ERROR_RESTORE_SERVER_FAILED, false);
                                }

                                AddCSFileToAbortList(realID);

                                if (key != LastKey) { continue; }
                            }

                            // setup temporary cache location, because it is needed after reboot to find chunks for extract and merge
                            infoChunk.TempCacheLocation = dinfo.sDownloadDestination;
                            infoItem.AddOrUpdateChunkInfo(key, infoChunk);
                        }
                        else
                        {
                            // Whole files follow the same rule: with no URL the file is failed,
                            // and only the last key falls through to flush the batch.
                            if (string.IsNullOrEmpty(dUrl))
                            {
                                CoreStaticMembers.ologger.LogError("File to be downloaded has no download URL: " + infoItem.FilePath);

                                // abort this file!
                                if (!_restoreWorker.IsItemRestoreFinished(realID))
                                {
                                    DownloadComplete(DalvoniaErrorCodes.ERROR_CLOUD_NOT_RECOVERABLE, realID, RestoreErrors.ERROR_RESTORE_SERVER_FAILED, false);
                                }

                                AddCSFileToAbortList(realID);

                                if (key != LastKey) { continue; }
                            }

                            // setup temporary cache location, because it is needed after reboot to find chunks for extract and merge
                            infoItem.TempCacheLocation = dinfo.sDownloadDestination;
                        }

                        #region var temp

                        //DELTA
                        if (infoItem.IsBlockFile || infoItem.IsBlockSource)
                        {
                            // Block-level files get a delta folder built from the cache folder,
                            // then DeltaCache, then the real file ID, with PathHelper.AddBS
                            // applied between the parts. Example: real ID 15 gives nested folders
                            // DeltaCache and 15 under the cache folder.
                            infoItem.TempDeltaRepository = _restoreWorker.Options.sDownloadCacheFolder;
                            infoItem.TempDeltaRepository = PathHelper.AddBS(infoItem.TempDeltaRepository);
                            infoItem.TempDeltaRepository += "DeltaCache";
                            infoItem.TempDeltaRepository = PathHelper.AddBS(infoItem.TempDeltaRepository);
                            infoItem.TempDeltaRepository += realID.ToString();

                            // store it in the delta cache as well
                            if (infoItem.IsBlockSource)
                            {
                                // A block source's delta entry is keyed by the real file ID. It
                                // receives the same delta and cache paths and is saved back; a
                                // missing entry is left alone.
                                RestoreWorkers.DeltaItem item = _restoreWorker.GetItemFromDeltaListByID(realID);
                                if (item != null)
                                {
                                    item.BlockSourceItem.TempDeltaRepository = infoItem.TempDeltaRepository;
                                    item.BlockSourceItem.TempCacheLocation = infoItem.TempCacheLocation;
                                    _restoreWorker.AddOrUpdateItemInDeltaList(realID, item, true);
                                }
                            }
                            else
                            {
                                // A block file's delta entry is keyed by a hash of its file path
                                // rather than its ID, so Platform.ComputeHash of FilePath is used
                                // to find it.
                                ulong id = Platform.ComputeHash(infoItem.FilePath);
                                RestoreWorkers.DeltaItem deltaItem = _restoreWorker.GetItemFromDeltaListByID(id);
                                if (deltaItem != null)
                                {
                                    deltaItem.BLockItem.TempDeltaRepository = infoItem.TempDeltaRepository;
                                    deltaItem.BLockItem.TempCacheLocation = infoItem.TempCacheLocation;
                                    _restoreWorker.AddOrUpdateItemInDeltaList(id, deltaItem, true);
                                }
                            }
                        }
                        #endregion

                        CoreStaticMembers.ologger.LogToFile(string.Format("Downloading file: \"{0}\" to \"{1}\"", infoItem.FilePath, infoItem.TempCacheLocation));
                        if (infoItem.IsBlockFile || infoItem.IsBlockSource)
                        {
                            CoreStaticMembers.ologger.LogToFile(string.Format("Block level file will be temporarily stored in: {0}", infoItem.TempDeltaRepository));
                        }

                        // The item is saved with its new paths even if it is already finished;
                        // only unfinished files are queued for download.
                        _restoreWorker.AddOrUpdateItemInRestoreList(realID, infoItem, true);
                        if (!_restoreWorker.IsItemRestoreFinished(realID))
                            DownloadList.Add(dinfo);

                        // A batch is flushed when it reaches MAX_FILES_PER_DOWNLOAD entries, or at
                        // the last key. An empty batch at the last key, for example when every key
                        // was skipped or already finished, starts no download.
                        if (DownloadList.Count == RestoreWorkers.MAX_FILES_PER_DOWNLOAD || key == LastKey)
                        {
                            if (DownloadList.Count > 0)
                            {
                                // The list timer is stopped again before each batch, so no
                                // scheduled check is started while this feeder waits.
                                StopColdStorageListTimer();
                                _restoreWorker.ForceCommitAllPendingTransactions(true);

                                // spin up a new DownloadHandler for every batch
                                bool bRetryNeeded = false;
                                // Each pass builds a fresh DownloadHandler with the current
                                // settings and event handlers for this batch, then waits for the
                                // batch to finish, a retry signal or an abort.
                                do
                                {
                                    // Any earlier download thread is asked to stop through its
                                    // handler, then aborted and joined, so none is still running
                                    // when the new one starts.
                                    if (_downloadThread != null && _downloadThread.IsAlive)
                                    {
                                        if (_downloadHandler != null)
                                        {
                                            _downloadHandler.vDownloadAbort(true);
                                        }

                                        _downloadThread.Abort();
                                        _downloadThread.Join();
                                    }

                                    _downloadHandler = null;
                                    GC.Collect();

                                    _downloadHandler = new DownloadHandler();
                                    _downloadHandler.IsRestore = true;
                                    _downloadHandler.IsRemoteRestore = _restoreWorker.IsRemoteRestore;

                                    _downloadHandler.MultiThreadedDownload = _restoreWorker.MultiThreadedDownload;

                                    s._Configurations.TempServiceURL = _restoreWorker.TempServer;
                                    _downloadHandler.SetSettings(s);

                                    // add events
                                    _downloadHandler.eventDownloadComplete += new DownloadHandler.DownloadCompleteDelegate(DownloadComplete);
                                    _downloadHandler.eventDownloadProgress += new DownloadHandler.DownloadProgressDelegate(DownloadProgress);
                                    // Download errors from the handler's thread reach the UI
                                    // thread through DownloadError.
                                    _downloadHandler.eventDownloadError += new DownloadHandler.DownloadErrorDelegate(DownloadError);
                                    _downloadHandler.ReportSpeedEvent += UpdateDownloadSpeed;

                                    lock (_ndownloadcountlock)
                                    {
                                        // _ncdownloadCount is set to the batch size under its lock
                                        // before the download thread starts.
                                        _ncdownloadCount = DownloadList.Count;
                                        CoreStaticMembers.ologger.LogToFile(string.Format("*********** Download Count: {0} *******************", _ncdownloadCount));
                                    }

                                    CoreStaticMembers.ologger.LogToFile("######## DUMPING DOWNLOAD LST BEGIN");

                                    foreach (RestoreWorkers.DownloadFileInfo item in DownloadList)
                                    {
                                        CoreStaticMembers.ologger.LogToFile(string.Format("{0} ***** {1}", item.fileID, item.sURL));
                                    }

                                    CoreStaticMembers.ologger.LogToFile("######## DUMPING DOWNLOAD LST END");

                                    // A new countdown is created for the batch size. WaitAny
                                    // treats its handle as index 0 (success), and
                                    // RetryTimerElapsed checks its remaining count before
                                    // signalling a retry.
                                    _downloadBatchEvent = new GCountdownEvent(DownloadList.Count);

                                    // begin batch download
                                    _downloadThread = new Thread(() => DoDownload(DownloadList, null));
                                    _downloadThread.Start();

                                    // Blocks this thread, still holding _feederLock, until a
                                    // handle is signalled. WaitAny returns the lowest signalled
                                    // index, so a finished batch takes priority over a retry or
                                    // abort signalled at the same time.
                                    int index = WaitHandle.WaitAny(new WaitHandle[] { _downloadBatchEvent.GetHandle(), _retryEvent, _abortEvent });

                                    switch (index)
                                    {
                                        // Batch done: finished IDs are cleared for the next batch,
                                        // the handler and thread are stopped, and the list is
                                        // emptied so the next batch starts from zero.
                                        case 0: // success
                                            lock (DownloadFinishLock)
                                            {
                                                _currentDownloadBatchFinishedIDs.Clear();
                                            }

                                            if (_downloadHandler != null)
                                            {
                                                _downloadHandler.vDownloadAbort(true);
                                            }

                                            if (_downloadThread.IsAlive)
                                            {
                                                _downloadThread.Abort();
                                                _downloadThread.Join();
                                            }

                                            DownloadList.Clear();

                                            // also make sure to clear the list of retained file names, so restore complete can be checked correctly
                                            lock (_restoreNames)
                                            {
                                                _restoreNames.Clear();
                                            }

                                            bRetryNeeded = false;

                                            _restoreWorker.ForceCommitAllPendingTransactions(true);

                                            break;

                                        // On retry, files that already finished are removed from
                                        // the batch; a copy of the list is iterated so the
                                        // original can change. The next pass then builds a
                                        // countdown for the remaining files only. Example: 10
                                        // queued and 4 finished leaves 6 to download, with a
                                        // countdown of 6.
                                        case 1: // retry
                                            CoreStaticMembers.ologger.LogToFile("Retrying download");

                                            lock (DownloadFinishLock) // remove all files in the current batch that has already finished from the paths to download
                                            {
                                                foreach (RestoreWorkers.DownloadFileInfo info in new List<RestoreWorkers.DownloadFileInfo>(DownloadList))
                                                {
                                                    if (_currentDownloadBatchFinishedIDs.Contains(info.fileID))
                                                    {
                                                        DownloadList.Remove(info);
                                                    }
                                                }
                                                _currentDownloadBatchFinishedIDs.Clear();
                                            }

                                            if (_downloadHandler != null)
                                            {
                                                _downloadHandler.vDownloadAbort(true);
                                                _downloadHandler = null;
                                            }

                                            if (_downloadThread.IsAlive)
                                            {
                                                _downloadThread.Abort();
                                                _downloadThread.Join();
                                            }

                                            // _retryEvent is reset so the next WaitAny does not
                                            // return index 1 at once, and so IsRetryingDownload
                                            // reports false again.
                                            _retryEvent.Reset();
                                            bRetryNeeded = true;

                                            // also make sure to clear the list of retained file names, so restore complete can be checked correctly
                                            lock (_restoreNames)
                                            {
                                                _restoreNames.Clear();
                                            }

                                            _restoreWorker.ForceCommitAllPendingTransactions(true);

                                            break;

                                        // Abort ends this batch loop without a retry; the key loop
                                        // still continues, and any later batch waits on the same
                                        // three handles.
                                        case 2: // abort
                                            CoreStaticMembers.ologger.LogToFile("Download aborted");

                                            if (_downloadHandler != null)
                                            {
                                                _downloadHandler.vDownloadAbort(true);
                                            }

                                            if (_downloadThread.IsAlive)
                                            {
                                                _downloadThread.Abort();
                                                _downloadThread.Join();
                                            }

                                            // also make sure to clear the list of retained file names, so restore complete can be checked correctly
                                            lock (_restoreNames)
                                            {
                                                _restoreNames.Clear();
                                            }

                                            bRetryNeeded = false;
                                            break;
                                    } // end switch
                                }
                                while (bRetryNeeded);
                            }
                        }
                    }
                } // end foreach

                // Unless the restore was aborted, finishing all keys starts the next list check at
                // once. Its thread waits for _feederLock and for this thread to end before asking
                // the server.
                if (!IsAbort())
                {
                    ColdStorageCheckListElapsed(null, null);
                    _restoreWorker.ForceCommitAllPendingTransactions(true);
                }

                // The last handler is told to stop its downloads whether or not the feed was
                // aborted.
                if (_downloadHandler != null)
                {
                    _downloadHandler.vDownloadAbort(true);
                }

                CoreStaticMembers.ologger.LogToFile("END Download feed");

            } // lock(_feederLock)
        } // end download feeder thread
        #endregion
    }
}
