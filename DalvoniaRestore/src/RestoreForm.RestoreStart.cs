/*
 * Starts a restore from a wizard form and tracks its progress: option handlers turn dependent
 * controls on and off, and StartRestore begins the job, then blocks its calling thread until the
 * restore ends. StartRestore launches ReportStatusThread, then either a DownloadFeeder thread or,
 * for cold storage, a pre-check path: GetNonRestorableItems verifies each item,
 * PromptNonRestorableItems lets the user settle failures, and then a feeder, a list-check thread
 * or AbortColdStorageJob follows. ReportStatusThread sends a start report and then a completion
 * report, polling every 5 seconds; OnStatusReportSuccess sets the flags that end each of its
 * loops. Items that end up complete before download are recorded through DownloadComplete and
 * added to _abortList under _abortFileLock.
 */
using Dalvonia.CommonTypes;
using Dalvonia.Theme;
using LanreNor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;
using ZetaLongPaths;
using QuavaNix;
namespace Dalvonia
{
	public partial class RestoreForm : Form
	{
		/// <summary>
		/// Keeps the two location radio buttons exclusive by setting the other one explicitly. The
		/// alternate path box and browse button are enabled only for the alternate choice, and the
		/// button colour follows that enabled state.
		/// </summary>
		private void rbRestoreOriginalCheckChanged(object sender, EventArgs args)
		{
			if (this.rbRestoreOriginal.Checked)
			{
				this.rbRestoreAlternateLocation.Checked = false;
				this.txtBoxAlteranteLoc.Enabled = false;
				this.btnBrowse.Enabled = false;
				this.btnBrowse.BackColor = ThemeLoader.GetColor(ColorIds.ButtonDisable);
			}
			else
			{
				this.rbRestoreAlternateLocation.Checked = true;
				this.txtBoxAlteranteLoc.Enabled = true;
				this.btnBrowse.Enabled = true;
				this.btnBrowse.BackColor = ThemeLoader.GetColor(ColorIds.ButtonNormal);
			}
		}
		/// <summary>
		/// Each date picker needs both the master checkbox and its own checkbox. For example,
		/// master checked and From unchecked leaves the From picker disabled.
		/// </summary>
		private void ckbEnableDateRange_CheckedChanged(object sender, EventArgs e)
		{
			this.ckbRangeFrom.Enabled = this.ckbEnableDateRange.Checked;
			this.ckbRangeTo.Enabled = this.ckbEnableDateRange.Checked;
			this.dateTimePickFrom.Enabled = (this.ckbEnableDateRange.Checked && this.ckbRangeFrom.Checked);
			this.dateTimePickTo.Enabled = (this.ckbEnableDateRange.Checked && this.ckbRangeTo.Checked);
			this.rdbUseLastBackupDate.Enabled = this.ckbEnableDateRange.Checked;
			this.rdbUseLastModDate.Enabled = this.ckbEnableDateRange.Checked;
		}
		/// <summary>
		/// Reads only the From checkbox; the master checkbox already gates this one through its
		/// Enabled state, set above.
		/// </summary>
		private void ckbRangeFrom_CheckedChanged(object sender, EventArgs e)
		{
			this.dateTimePickFrom.Enabled = this.ckbRangeFrom.Checked;
		}
		private void ckbRangeTo_CheckedChanged(object sender, EventArgs e)
		{
			this.dateTimePickTo.Enabled = this.ckbRangeTo.Checked;
		}
		/// <summary>
		/// Shows a folder picker that opens at the current hybrid path when one is set.
		/// </summary>
		private void btnHybridBrowse_Click(object sender, EventArgs e)
		{
			CommonOpenFileDialog commonOpenFileDialog = new CommonOpenFileDialog();
			commonOpenFileDialog.IsFolderPicker = true;
			commonOpenFileDialog.Title = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
			if (!string.IsNullOrEmpty(this.txtResOptHybridPath.Text))
			{
				commonOpenFileDialog.InitialDirectory = this.txtResOptHybridPath.Text;
			}
			// The chosen folder is expanded to its long Windows name and the long-path prefix is
			// removed. An empty result or a cancelled dialog leaves the text box unchanged;
			// otherwise a trailing backslash is added.
			if (commonOpenFileDialog.ShowDialog() == CommonFileDialogResult.Ok && !string.IsNullOrEmpty(PathHelper.TrimLongPathSymbol(PathHelper.GetWindowsLongPathName(commonOpenFileDialog.FileName))))
			{
				this.txtResOptHybridPath.Text = PathHelper.AddBS(PathHelper.TrimLongPathSymbol(PathHelper.GetWindowsLongPathName(commonOpenFileDialog.FileName)));
			}
		}
		/// <summary>
		/// The change button's enabled state and theme colour both follow the hybrid checkbox.
		/// </summary>
		private void ckbResOptHybrid_CheckedChanged(object sender, EventArgs e)
		{
			this.btnHybridChange.Enabled = this.ckbResOptHybrid.Checked;
			this.btnHybridChange.BackColor = (this.btnHybridChange.Enabled ? ThemeLoader.GetColor(ColorIds.ButtonNormal) : ThemeLoader.GetColor(ColorIds.ButtonDisable));
		}
		/// <summary>
		/// Sets the backup-date button to the opposite of this one. The backup-date handler does
		/// nothing, so this handler drives both buttons.
		/// </summary>
		private void rdbUseLastModDate_CheckedChanged(object sender, EventArgs e)
		{
			this.rdbUseLastBackupDate.Checked = !this.rdbUseLastModDate.Checked;
		}
		private void rdbUseLastBackupDate_CheckedChanged(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// The first OK result marks the start report as sent, and every later OK marks the stop
		/// report. This relies on ReportStatusThread sending the start report before the stop
		/// report. Non-OK codes change nothing, so the polling loops keep retrying.
		/// </summary>
		private void OnStatusReportSuccess(DalvoniaErrorCodes code)
		{
			if (code == DalvoniaErrorCodes.OK)
			{
				if (!this._startReportSent)
				{
					this._startReportSent = true;
					return;
				}
				this._stopReportSent = true;
			}
		}
		private void OnStatusReportFailed(DalvoniaErrorCodes code)
		{
		}
		/// <summary>
		/// Runs two polling loops in sequence. The first resends the restore-start report until it
		/// is confirmed; the second resends the completion report until it is confirmed. Either
		/// loop ends early when the form is closing.
		/// </summary>
		private void ReportStatusThread()
		{
			// Uses the invariant culture for any formatting done on this thread.
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
			StatusReport report = null;
			StatusReport report2 = null;
			while (!this._startReportSent && !this._bFormClosing)
			{
				try
				{
					// The start report is sent only once the wizard shows the progress or finish
					// page. The report object is built once, so ReportDateUTC keeps the time of
					// the first attempt across retries.
					if (this._CurrentPage == RestoreForm.Pages.PageProgress || this._CurrentPage == RestoreForm.Pages.PageFinish)
					{
						if (report == null)
						{
							report = new StatusReport
							{
								Type = StatusReport.ReportType.RestoreStarted,
								ReportDateUTC = DateTime.UtcNow
							};
						}
						MachineInfo machineInfo = this._restoreWorker.GetMachineInfo();
						// Missing machine info or credentials jumps to the loop test. The continue
						// skips the 5-second sleep below, so machine info is polled again at once.
						if (machineInfo == null || string.IsNullOrEmpty(machineInfo.AccountEmail) || string.IsNullOrEmpty(machineInfo.AccountPassWord) || string.IsNullOrEmpty(machineInfo.MachineGUID))
						{
							continue;
						}
						// Before each send, the shared settings instance is reloaded with the
						// account credentials and the worker's temp server. A new handler is
						// created per attempt and wired to the success and failure callbacks.
						Settings instance = Settings.GetInstance();
						instance.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, "", "", "", "");
						instance._Configurations.TempServiceURL = this._restoreWorker.TempServer;
						StatusReportOnlineHandler statusReportOnlineHandler = new StatusReportOnlineHandler(instance);
						statusReportOnlineHandler.SetStatus(report);
						statusReportOnlineHandler.eventStatusReportComplete += new StatusReportOnlineHandler.StatusReportCompleteDelegate(this.OnStatusReportSuccess);
						statusReportOnlineHandler.eventStatusReportError += new StatusReportOnlineHandler.StatusReportErrorDelegate(this.OnStatusReportFailed);
						statusReportOnlineHandler.vSendOnlineHandlerRequest(machineInfo);
					}
				}
				catch (Exception exception)
				{
					CoreStaticMembers.ologger.LogException("Exception sending restore start report", exception);
				}
				// Waits 5 seconds between attempts unless the report is confirmed or the form is
				// closing.
				if (!this._startReportSent && !this._bFormClosing)
				{
					Thread.Sleep(5000);
				}
			}
			// This loop only begins after the start report is confirmed or the form starts
			// closing.
			while (!this._stopReportSent && !this._bFormClosing)
			{
				try
				{
					// WaitOne(0) polls without blocking. StartRestore creates this event as a
					// ManualResetEvent, so once it is set it stays set for every later poll.
					if (this._sendCompleteResponse.WaitOne(0))
					{
						if (report2 == null)
						{
							// The file count and size are captured on the first attempt and reused
							// on every retry.
							report2 = new StatusReport
							{
								Type = StatusReport.ReportType.RestoreCompleted,
								ReportDateUTC = DateTime.UtcNow,
								JobRunCount = this._stopReportCount,
								JobRunSize = this._stopReportSize
							};
						}
						MachineInfo machineInfo2 = this._restoreWorker.GetMachineInfo();
						if (machineInfo2 == null || string.IsNullOrEmpty(machineInfo2.AccountEmail) || string.IsNullOrEmpty(machineInfo2.AccountPassWord) || string.IsNullOrEmpty(machineInfo2.MachineGUID))
						{
							continue;
						}
						Settings instance2 = Settings.GetInstance();
						instance2.LoadOnlineSettings(machineInfo2.AccountEmail, machineInfo2.AccountPassWord, machineInfo2.MachineGUID, "", "", "", "");
						instance2._Configurations.TempServiceURL = this._restoreWorker.TempServer;
						StatusReportOnlineHandler statusReportOnlineHandler2 = new StatusReportOnlineHandler(instance2);
						statusReportOnlineHandler2.SetStatus(report2);
						statusReportOnlineHandler2.eventStatusReportComplete += new StatusReportOnlineHandler.StatusReportCompleteDelegate(this.OnStatusReportSuccess);
						statusReportOnlineHandler2.eventStatusReportError += new StatusReportOnlineHandler.StatusReportErrorDelegate(this.OnStatusReportFailed);
						statusReportOnlineHandler2.vSendOnlineHandlerRequest(machineInfo2);
					}
				}
				catch (Exception exception2)
				{
					CoreStaticMembers.ologger.LogException("Exception sending restore stop report", exception2);
				}
				if (!this._stopReportSent && !this._bFormClosing)
				{
					Thread.Sleep(5000);
				}
			}
		}
		/// <summary>
		/// Checks every restore-list key against a snapshot of the keys and returns the items that
		/// fail download verification, keyed by list key. An abort clears the result and stops the
		/// scan, so the caller gets an empty dictionary.
		/// </summary>
		private Dictionary<ulong, RestoreWorkers.NonRestorableItems> GetNonRestorableItems()
		{
			CoreStaticMembers.ologger.LogToFile("Verifying files download requirements");
			Dictionary<ulong, RestoreWorkers.NonRestorableItems> dictionary = new Dictionary<ulong, RestoreWorkers.NonRestorableItems>();
			ulong[] restoreListKeys = this._restoreWorker.GetRestoreListKeys().ToArray();
			for (int i = 0; i < restoreListKeys.Length; i++)
			{
				ulong num = restoreListKeys[i];
				if (this.IsAbort())
				{
					dictionary.Clear();
					break;
				}
				RestoreFileInfoItem itemInRestoreListByID = this._restoreWorker.GetItemInRestoreListByID(num);
				// When an old cold-storage restore is resumed, items already finished are only
				// logged.
				if (this.ContinueOldCSRestore && this._restoreWorker.IsItemRestoreFinished(num))
				{
					CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} has been restored", itemInRestoreListByID.RestoreLocation));
				}
				else
				{
					RestoreWorkers.DownloadVerificationError downloadVerificationError = RestoreWorkers.DownloadVerificationError.NoError;
					// Verification runs under _lockVerify. The item is passed by ref, and its
					// updated state is written back to the restore list right after.
					lock (this._lockVerify)
					{
						downloadVerificationError = this._restoreWorker.VerifyFileDownload(ref itemInRestoreListByID, false);
					}
					this._restoreWorker.AddOrUpdateItemInRestoreList(num, itemInRestoreListByID, true);
					// There are three outcomes. Any error other than AlreadyValid makes the item
					// non-restorable. AlreadyValid completes the item as already existing, unless
					// it is already finished, and queues it for abort. NoError goes on to the
					// hybrid-copy check.
					if (downloadVerificationError != RestoreWorkers.DownloadVerificationError.NoError)
					{
						if (downloadVerificationError != RestoreWorkers.DownloadVerificationError.AlreadyValid)
						{
							RestoreWorkers.NonRestorableItems nonRestorableItems = new RestoreWorkers.NonRestorableItems
							{
								Item = itemInRestoreListByID,
								ListKey = num,
								PreRestoreErr = downloadVerificationError
							};
							dictionary.Add(num, nonRestorableItems);
						}
						else if (!this._restoreWorker.IsItemRestoreFinished(num))
						{
							this.DownloadComplete(DalvoniaErrorCodes.OK, num, RestoreErrors.RestoreFileErrorAlreadyExisted, false);
							this.AddCSFileToAbortList(num);
						}
						else
						{
							this.AddCSFileToAbortList(num);
						}
					}
					else if (!this._restoreWorker.IsItemRestoreFinished(num))
					{
						Settings.GetInstance();
						// A local hybrid copy is used only when the hybrid option is on, a
						// location is set and this is not a version restore.
						if (this._restoreWorker.Options.sRestoreHybrid && !string.IsNullOrEmpty(this._restoreWorker.Options.sHybridLocation) && !this._restoreWorker.IsVersionRestore)
						{
							string hybridPath = this._restoreWorker.GetHybridPath(itemInRestoreListByID);
							// The hybrid file is accepted when its last write time is within 60
							// seconds of the item's ModDate. A 45-second gap passes; a 61-second
							// gap does not.
							if (ZlpIOHelper.FileExists(hybridPath) && Math.Abs((new ZlpFileInfo(hybridPath).LastWriteTime - itemInRestoreListByID.ModDate).TotalSeconds) <= 60.0)
							{
								itemInRestoreListByID.TempCacheLocation = hybridPath;
								// The hybrid file is served in place and is not deleted after
								// copying.
								itemInRestoreListByID.DeleteAfterCopy = false;
								if (itemInRestoreListByID.IsBlockFile || itemInRestoreListByID.IsBlockSource)
								{
									// Builds the delta repository path from the download cache
									// folder, "DeltaCache" and the list key. Key 42 gives
									// <cache>\DeltaCache\42\.
									itemInRestoreListByID.TempDeltaRepository = PathHelper.AddBS(PathHelper.AddBS(this._restoreWorker.Options.sDownloadCacheFolder) + "DeltaCache") + num.ToString();
									// A block source's delta entry is keyed by the list key, while
									// a block item's entry is keyed by the hash of its FilePath.
									// Either entry receives the same cache and repository paths.
									if (itemInRestoreListByID.IsBlockSource)
									{
										RestoreWorkers.DeltaItem deltaItem = this._restoreWorker.GetItemFromDeltaListByID(num);
										if (deltaItem != null)
										{
											deltaItem.BlockSourceItem.TempDeltaRepository = itemInRestoreListByID.TempDeltaRepository;
											deltaItem.BlockSourceItem.TempCacheLocation = itemInRestoreListByID.TempCacheLocation;
											this._restoreWorker.AddOrUpdateItemInDeltaList(num, deltaItem, true);
										}
									}
									else
									{
										ulong pathHash = Platform.ComputeHash(itemInRestoreListByID.FilePath);
										RestoreWorkers.DeltaItem deltaItem2 = this._restoreWorker.GetItemFromDeltaListByID(pathHash);
										if (deltaItem2 != null)
										{
											deltaItem2.BLockItem.TempDeltaRepository = itemInRestoreListByID.TempDeltaRepository;
											deltaItem2.BLockItem.TempCacheLocation = itemInRestoreListByID.TempCacheLocation;
											this._restoreWorker.AddOrUpdateItemInDeltaList(pathHash, deltaItem2, true);
										}
									}
								}
								// The item is reported as downloaded OK from the hybrid copy and,
								// like other items completed locally, added to the abort list.
								if (!this._restoreWorker.IsItemRestoreFinished(num))
								{
									this.DownloadComplete(DalvoniaErrorCodes.OK, num, RestoreErrors.RestoreFileErrorNone, true);
								}
								this.AddCSFileToAbortList(num);
							}
						}
					}
				}
			}
			return dictionary;
		}
		/// <summary>
		/// Shows the non-restorable items modally. Only when the dialog hands back a worker is
		/// anything applied: that worker replaces the current one before skipped and verified files
		/// are processed.
		/// </summary>
		private void PromptNonRestorableItems(Dictionary<ulong, RestoreWorkers.NonRestorableItems> nonRestorableList)
		{
			NonRestorableItemsDialog nonRestorableItemsDialog = new NonRestorableItemsDialog(nonRestorableList, this._restoreWorker)
			{
				StartPosition = FormStartPosition.CenterParent,
				ShowInTaskbar = true
			};
			nonRestorableItemsDialog.ShowDialog();
			RestoreWorkers finishedWorker = nonRestorableItemsDialog.GetFinishedWorker();
			if (finishedWorker != null)
			{
				this._restoreWorker = finishedWorker;
				foreach (ulong current in nonRestorableItemsDialog.GetSkippedFiles())
				{
					RestoreWorkers.NonRestorableItems nonRestorableItems;
					if (nonRestorableList.TryGetValue(current, out nonRestorableItems) && nonRestorableItems != null)
					{
						// Maps the verification error to a file status. InvalidPath and
						// NotEnoughSpace have their own statuses; any other error is reported as
						// CouldNotCopy.
						RestoreErrors status = RestoreErrors.RestoreFileErrorCouldNotCopy;
						switch (nonRestorableItems.PreRestoreErr)
						{
						case RestoreWorkers.DownloadVerificationError.InvalidPath:
							status = RestoreErrors.RestoreFileErrorInvalidPath;
							break;
						case RestoreWorkers.DownloadVerificationError.NotEnoughSpace:
							status = RestoreErrors.RestoreFileErrorNotEnoughSpaceOnDest;
							break;
						}
						// Skipped files are marked cancelled unless they are already finished;
						// either way they join the abort list.
						if (!this._restoreWorker.IsItemRestoreFinished(current))
						{
							this.DownloadComplete(DalvoniaErrorCodes.RestoreFileCancelled, current, status, false);
						}
						this.AddCSFileToAbortList(current);
					}
				}
				foreach (KeyValuePair<ulong, RestoreWorkers.DownloadVerificationError> verifiedFile in nonRestorableItemsDialog.GetVerifiedFiles())
				{
					// Only files that were re-verified as AlreadyValid are completed here, as
					// already existing.
					if (verifiedFile.Value == RestoreWorkers.DownloadVerificationError.AlreadyValid)
					{
						if (!this._restoreWorker.IsItemRestoreFinished(verifiedFile.Key))
						{
							this.DownloadComplete(DalvoniaErrorCodes.OK, verifiedFile.Key, RestoreErrors.RestoreFileErrorAlreadyExisted, false);
						}
						this.AddCSFileToAbortList(verifiedFile.Key);
					}
				}
			}
		}
		/// <summary>
		/// Re-invokes itself on the UI thread when called from another thread, then shows the
		/// cold-storage wait text.
		/// </summary>
		private void SetCSIdleState()
		{
			if (this.InvokeRequired)
			{
				RestoreForm.SetCSIdleDelegate method = new RestoreForm.SetCSIdleDelegate(this.SetCSIdleState);
				this.Invoke(method);
				return;
			}
			this.lblFileNameStatus.Text = string.Format(GHelper.GetResourceString("IDS_RESTORE_CS_WAIT", true), new object[0]);
		}
		/// <summary>
		/// Marshals to the UI thread first. If job IDs exist, it shows the AbortCSJob dialog, kept
		/// hidden when bHide is true. It then deletes the cold-storage job directory and sets
		/// _bIsCSJobAlreadyAborted even if the deletion failed.
		/// </summary>
		private void AbortColdStorageJob(bool bHide = false)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new RestoreForm.AbortCSJobDelegate(this.AbortColdStorageJob), new object[]
				{
					bHide
				});
				return;
			}
			if (this._restoreWorker.sColdStorageJobIDs.Any<KeyValuePair<string, string>>())
			{
				AbortCSJob abortCSJob = new AbortCSJob();
				if (bHide)
				{
					abortCSJob.Visible = false;
				}
				abortCSJob.SetWorker(this._restoreWorker);
				abortCSJob.StartPosition = FormStartPosition.CenterScreen;
				abortCSJob.IsHidden = bHide;
				abortCSJob.ShowDialog();
			}
			else
			{
				CoreStaticMembers.ologger.LogError("Cannot Abort CSJob, the job ID does not exist");
			}
			Settings instance = Settings.GetInstance();
			if (ZlpIOHelper.DirectoryExists(instance._DalvoniaPaths.CSRestoreJobPath))
			{
				int num = 0;
				bool flag = false;
				// Makes up to 5 deletion attempts. Three failures followed by a success end the
				// loop on the fourth try, while five failures give up. The registry write happens
				// only after a successful delete, and its errors are ignored.
				do
				{
					try
					{
						PathHelper.EmptyDirectory(instance._DalvoniaPaths.CSRestoreJobPath);
						Directory.Delete(instance._DalvoniaPaths.CSRestoreJobPath);
						flag = true;
						try
						{
							Policy.WriteRestoreRunCommandInRegistry(true);
						}
						catch (Exception)
						{
						}
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogException("Exception deleting CS job directory");
						CoreStaticMembers.ologger.LogException("Exception: ", ex);
						num++;
					}
				}
				while (num < 5 && !flag);
			}
			this._bIsCSJobAlreadyAborted = true;
		}
		/// <summary>
		/// Does nothing but finalize when the restore list is empty. Otherwise it starts the
		/// restore threads, waits for completion or abort, and then invokes FinalizeRestore.
		/// </summary>
		[STAThread]
		private void StartRestore()
		{
			CoreStaticMembers.ologger.LogToFile("StartRestore -- BEGIN");
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
			if (this._ThisForm._restoreWorker.GetRestoreListSize() > 0L)
			{
				if (this._progressSet == null)
				{
					this._progressSet = new RestoreProgress();
				}
				this._progressSet.progressState = RestoreProgressState.Running;
				// The event is created before the status thread starts, because that thread's
				// second loop polls it.
				this._sendCompleteResponse = new ManualResetEvent(false);
				this._statusReportThread = new Thread(new ThreadStart(this.ReportStatusThread));
				this._statusReportThread.Start();
				if (this._BrowserCache != null)
				{
					this._BrowserCache.Clear();
				}
				if (this.VisitedDirs != null)
				{
					this.VisitedDirs.Clear();
				}
				// The countdown starts at restore-list size minus delta-list size minus finished
				// items. For example, 100 items with 10 delta and 20 finished gives 70.
				this._ThisForm._restoreFinishEvent = new GCountdownEvent(this._ThisForm._restoreWorker.GetRestoreListSize() - this._restoreWorker.GetDeltaListSize() - this._restoreWorker.GetFinishedItemsCount());
				if (!this._ThisForm._restoreWorker.bIsColdStorageRestore)
				{
					this._ThisForm._downloadFeederThread = new Thread(new ThreadStart(this.DownloadFeeder));
					this._ThisForm._downloadFeederThread.Start();
				}
				else
				{
					// A new cold-storage restore sets the idle text, writes the job XML and
					// records the run command. A resumed restore skips all three.
					if (!this.ContinueOldCSRestore)
					{
						this.SetCSIdleState();
					}
					if (!this.ContinueOldCSRestore)
					{
						this._restoreWorker.CreateCSRestoreJobXml();
						try
						{
							Policy.WriteRestoreRunCommandInRegistry(false);
						}
						catch (Exception)
						{
						}
					}
					CoreStaticMembers.ologger.LogToFile("Getting non-restorable items");
					Dictionary<ulong, RestoreWorkers.NonRestorableItems> nonRestorableItems = this.GetNonRestorableItems();
					CoreStaticMembers.ologger.LogToFile("Non-restorableitems count: " + nonRestorableItems.Count);
					if (nonRestorableItems.Count > 0)
					{
						this.PromptNonRestorableItems(nonRestorableItems);
					}
					nonRestorableItems.Clear();
					if (!this.IsAbort())
					{
						// Pending transactions are committed before the ready IDs are checked.
						this._restoreWorker.ForceCommitAllPendingTransactions(true);
						if (this._restoreWorker.PendingCSReadyIDs.Count > 0)
						{
							this._ThisForm._downloadFeederThread = new Thread(new ThreadStart(delegate
							{
								this.ColdStorageDownloadFeeder(this._restoreWorker.PendingCSReadyIDs);
							}));
							this._ThisForm._downloadFeederThread.Start();
						}
						else
						{
							// When nothing remains, the cold-storage job is aborted and its data
							// cleared. Otherwise a list-check thread keeps watching.
							if (this._restoreFinishEvent.GetRemainCount() == 0L || this._restoreWorker.GetFinishedItemsCount() == this._restoreWorker.GetRestoreListSize())
							{
								this.AbortColdStorageJob(false);
								this.ClearCSData();
							}
							else
							{
								this._ThisForm._csListCheckThread = new Thread(new ThreadStart(this.CheckListThread));
								this._ThisForm._csListCheckThread.Start();
							}
						}
					}
				}
				ProgressInfo progressInfo = new ProgressInfo();
				progressInfo.type = ProgressInfo.ProgressType.GeneralProgress;
				progressInfo.bForceRefresh = true;
				object[] args = new object[]
				{
					progressInfo
				};
				// Forces a general progress refresh on the UI thread. ComputeProgress receives an
				// object[] that holds the ProgressInfo.
				base.Invoke(new RestoreForm.ComputeProgressDelegate(this.ComputeProgress), new object[] { args });
				if (this._restoreWorker.bIsColdStorageRestore)
				{
					// Polls the abort event every 500 ms. An abort returns index 0, which stops
					// the list timer, commits pending work and ends the do-while. Otherwise the
					// loop ends once the finished count equals the restore-list size.
					if (this._restoreFinishEvent.GetRemainCount() != 0L)
					{
						WaitHandle[] waitHandles = new WaitHandle[]
						{
							this._abortEvent
						};
						int waitResult = WaitHandle.WaitTimeout;
						do
						{
							bool aborted = false;
							waitResult = WaitHandle.WaitAny(waitHandles, 500);
							if (waitResult == 0)
							{
								this.StopColdStorageListTimer();
								this._restoreWorker.ForceCommitAllPendingTransactions(false);
								CoreStaticMembers.ologger.LogToFile("Restore Aborted/Done");
								aborted = true;
							}
							if (!aborted && this._restoreWorker.GetFinishedItemsCount() == this._restoreWorker.GetRestoreListSize())
							{
								break;
							}
						}
						while (waitResult == WaitHandle.WaitTimeout);
					}
				}
				else
				{
					// Blocks until the countdown reaches zero (index 0) or an abort is signalled
					// (index 1).
					int signaled = WaitHandle.WaitAny(new WaitHandle[]
					{
						this._restoreFinishEvent.GetHandle(),
						this._abortEvent
					});
					switch (signaled)
					{
					case 0:
						CoreStaticMembers.ologger.LogToFile("Restore Finished");
						break;
					case 1:
						CoreStaticMembers.ologger.LogToFile("Restore Aborted");
						break;
					}
				}
			}
			// FinalizeRestore runs on the UI thread unless the form is closing.
			if (!this._bFormClosing)
			{
				RestoreForm.FinishDelegate method = new RestoreForm.FinishDelegate(this.FinalizeRestore);
				base.Invoke(method);
			}
		}
		private bool IsRestoreDone()
		{
			// Returns true when no countdown exists yet or its handle is already signalled; it
			// checks without waiting.
			return this._restoreFinishEvent == null || this._restoreFinishEvent.GetHandle().WaitOne(0);
		}
		private void AddCSFileToAbortList(ulong fileid)
		{
			// _abortFileLock serializes every change to _abortList made through these helpers.
			lock (this._abortFileLock)
			{
				this._abortList.Add(fileid);
			}
		}
		private void AddCSFilesToAbortList(List<ulong> fileIds)
		{
			lock (this._abortFileLock)
			{
				this._abortList.AddRange(fileIds);
			}
		}
		/// <summary>
		/// The timer is created once with a 300000 ms (5-minute) interval and reused on later
		/// calls. System.Timers raises Elapsed on a thread-pool thread.
		/// </summary>
		private void CheckStartCSAbortFilesTimer()
		{
			if (this._abortFilesTimer == null)
			{
				this._abortFilesTimer = new System.Timers.Timer
				{
					Interval = 300000.0
				};
				this._abortFilesTimer.Elapsed += new ElapsedEventHandler(this.CSAbortFilesElapsed);
			}
			this._abortFilesTimer.Start();
		}
		private void CSAbortFilesElapsed(object sender, ElapsedEventArgs e)
		{
		}
		private void CSAbortFiles(List<ulong> files)
		{
		}
		private void StopAbortFilesTimer()
		{
			// Stops the timer without disposing it, so a later CheckStartCSAbortFilesTimer can
			// restart it; it does nothing when no timer exists.
			if (this._abortFilesTimer != null)
			{
				this._abortFilesTimer.Stop();
			}
		}
		/// <summary>
		/// Marshals to the UI thread, then shows calculating placeholders. The status text depends
		/// on whether this is a cold-storage restore, and the progress state becomes Calculating.
		/// </summary>
		private void SetCalculatingState()
		{
			if (this.InvokeRequired)
			{
				RestoreForm.SetCSCalculatingDelegate method = new RestoreForm.SetCSCalculatingDelegate(this.SetCalculatingState);
				this.Invoke(method);
				return;
			}
			this.lblFileNameStatus.Text = GHelper.GetResourceString(this._restoreWorker.bIsColdStorageRestore ? "IDS_RESTORE_CS_WAIT" : "RESTORE_STATUS_READYING", true);
			this.lblRestoredFilesCount.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
			this.lblRestoreSize.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
			this.lblRestoreSpeed.Text = GHelper.GetResourceString("IDS_NOT_AVAILABLE", true);
			this.lblFailedCount.Text = GHelper.GetResourceString("IDS_CALCULATING2", true);
			if (this._progressSet == null)
			{
				this._progressSet = new RestoreProgress();
			}
			this._progressSet.progressState = RestoreProgressState.Calculating;
		}
		private bool IsForceCancelPreviousJobs()
		{
			// Returns true only when the user answers Yes; the dialog is disposed afterwards.
			using (AbortPreviousJobsNotification abortPreviousJobsNotification = new AbortPreviousJobsNotification())
			{
				return abortPreviousJobsNotification.ShowDialog() == DialogResult.Yes;
			}
		}
	}
}
