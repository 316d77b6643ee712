/*
 * Keeps the pending backup list, the versioning database records and shell icon overlays in step
 * with file-system watcher events for deletions, renames, modifications and drive connections.
 * Delete events become DeletedFile entries in lstWatcherDeletedFiles. Renames are merged by path
 * hash in _lstWatcherRenamedFiles under a lock, and a folder rename also rewrites the stored paths
 * of queued entries beneath it. Modified folders, connected drives and added queue items are
 * rescanned through SearchDir with ScanOptions built from the settings at that moment. The rest
 * decides per file whether a shadow copy is needed, restarts the watcher with its four handlers
 * rewired, reloads rule sets and pauses each running component.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DalvoniaWatcher;
using ZetaLongPaths;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
	internal partial class BackupManager
	{
		/// <summary>
		/// Handles a delete notification. It skips volume roots, the job folder and paths that
		/// exist again, then removes the path from the pending list and asks versioning what it
		/// knows. A known file yields one queued DeletedFile. Otherwise database records are
		/// removed for either the exact cached path or a folder's contents, and a marker
		/// DeletedFile is queued. An extension in _rename_delete_excludedExtensions ends the
		/// handler before anything is queued for that path.
		/// </summary>
		private void oWatcher_eventFileDeleted(LanreNor.DeleteChangeEvent oFileDeleteEventParam)
		{
			CoreStaticMembers.ologger.LogToFile("Deleted File Event From Watcher : " + oFileDeleteEventParam.Path, GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);

			bool isDeleted = false;

			// A path whose ZlpDirectoryInfo has no parent is a volume root such as C:\, and its
			// event is ignored. If building the info throws, isDeleted stays false and the event
			// is processed normally.
			try
			{
				if (new ZlpDirectoryInfo(oFileDeleteEventParam.Path.FullName).Parent == null)
				{
					isDeleted = true;
				}
			}
			catch (Exception ee)
			{ }

			if (isDeleted)
			{
				CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileDeleted ..... skipping  Deleted event  ....  file Path  ::: " + oFileDeleteEventParam.Path.FullName, GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);
				return;
			}

			// The job folder test compares only the first JobFolder.Length characters and ignores
			// case, so the job folder and everything inside it return early. The trailing
			// separator from AddBS lies beyond the counted length.
			try
			{
				//Skip the Job Folder 
				if (string.Compare(LanreNor.PathHelper.AddBS(Settings.GetInstance()._DalvoniaPaths.JobFolder), 0, oFileDeleteEventParam.Path.FullName, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
				{
					return;
				}

				//Verify that this is not a previously created file... just make sure that
				//the file was actually created first otherwise we will fail in creating handkes
				if (ZlpIOHelper.FileExists(oFileDeleteEventParam.Path.FullName) || ZlpIOHelper.DirectoryExists(oFileDeleteEventParam.Path.FullName))
				{
					// Example: a path that is deleted and then recreated before this handler runs
					// exists again, so the delete is dropped.
					return;
				}

				//If the handle is still processing wait on it before proceeding
				m_backupList.eventWaitForBulkProcessing.WaitOne();

				// WaitOne has no timeout, so this handler blocks until eventWaitForBulkProcessing
				// is signalled. Only then is the entry removed from the pending list.
				m_backupList.RemoveEntry(oFileDeleteEventParam.Path);

				// A non-null result means versioning tracked this exact path. Null sends control
				// to the database lookup branch below.
				Versioning.DeletedFile delFile = CoreStaticMembers.oVersioningManager.HandleDeletedItems(oFileDeleteEventParam.Path.FullName, false);

				if (delFile != null)
				{
					// The extension is the text after the last dot of the full path, lowercased
					// and trimmed before the lookup. Example: C:\a\report.TMP gives "tmp".
					var lIndex = oFileDeleteEventParam.Path.FullName.LastIndexOf('.');
					if (lIndex != -1)
					{
						var extension = oFileDeleteEventParam.Path.FullName.Substring(lIndex + 1);
						if (_rename_delete_excludedExtensions.Contains(extension.ToLower().Trim()))
						{
							CoreStaticMembers.ologger.LogToFile("DELETE::Extension is excluded: " + oFileDeleteEventParam.Path.FullName);
							return;
						}
					}

					// This point is reached only when the extension is not excluded.
					lstWatcherDeletedFiles.Add(delFile);
				}
				else
				{
					//file was maybe created and then deleted before it was backed up
					//see if it exists in the db and remove it
					//multiple deletions may occur for the same file so we use a folder to track them

					List<string> successfulDeletedItems = new List<string>();

					if (CoreStaticMembers.oVersioningManager != null)
					{
						// Cached records are keyed by ComputeHashEx of the full path. A hit means
						// the deleted path itself has a record in the local database.
						ulong fileHash = Platform.ComputeHashEx(oFileDeleteEventParam.Path.FullName);
						if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(fileHash))
						{
							var lIndex = oFileDeleteEventParam.Path.FullName.LastIndexOf('.');
							if (lIndex != -1)
							{
								var extension = oFileDeleteEventParam.Path.FullName.Substring(lIndex + 1);
								if (_rename_delete_excludedExtensions.Contains(extension.ToLower().Trim()))
								{
									CoreStaticMembers.ologger.LogToFile("DELETE::Extension is excluded: " + oFileDeleteEventParam.Path.FullName);
									return;
								}
							}

							// Only the path is collected here. The hash-named marker added further
							// down stands for it in lstWatcherDeletedFiles.
							successfulDeletedItems.Add(oFileDeleteEventParam.Path.FullName);
							CoreStaticMembers.ologger.LogToFile("Add file to Deleted items  : " + oFileDeleteEventParam.Path.FullName + "  because it child of the watcher folder Path :::  " + oFileDeleteEventParam.Path.FullName, GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);
						}
						else
						{
							//add folder to queue ... maybe this is a folder

							CoreStaticMembers.ologger.LogToFile("Adding folder to delted list: " + oFileDeleteEventParam.Path.FullName);

							List<Versioning.DeletedFile> lstDeletedItems = null;
							// The exact path has no cached record, so it is treated as a possible
							// folder, and versioning is asked for the records stored beneath it.
							lstDeletedItems = CoreStaticMembers.oVersioningManager.HandleDeletedFolderItemsList(oFileDeleteEventParam.Path.FullName, false);

							//if there were items to be deleted add them to the rename delete backup list
							if (lstDeletedItems != null)
							{
								foreach (Versioning.DeletedFile delFiles in lstDeletedItems)
								{
									successfulDeletedItems.Add(delFiles.sFilePath);
								}

								// Each child DeletedFile is queued, and its path has already been
								// collected above for removal from the database.
								lstWatcherDeletedFiles.AddRange(lstDeletedItems);
							}

							//if there were no items present related to deleted folder than add folder alone to the rename delete
							if (lstDeletedItems == null || lstDeletedItems.Count == 0)
							{
								// A null or empty result still removes the folder path itself from
								// the database.
								successfulDeletedItems.Add(oFileDeleteEventParam.Path.FullName);
							}

							// This logs the size of the whole shared list, not only the items
							// added for this event.
							CoreStaticMembers.ologger.LogToFile("Deleted items count: " + lstWatcherDeletedFiles.Count);
						}
					}

					// When nothing was collected, no records are removed and no marker is queued.
					if (successfulDeletedItems.Count > 0)
					{
						//Remove the items from the local database
						CoreStaticMembers.oVersioningManager.RemoveMultiItems(successfulDeletedItems);

						//add a folder marker that would represent that someone deleted a folder... this folder wil be used to trigger the queue handlers
						string sFilePath = Platform.ComputeHashEx(FixNetworkPathPath(oFileDeleteEventParam.Path.FullName)).ToString();

						// The marker's two path fields hold the decimal hash of the normalized
						// path, not a real path, and all sizes and times are zero. Example:
						// C:\Docs normalizes to C/Docs, and the hash of that string is stored in
						// both fields.
						lstWatcherDeletedFiles.Add(new Versioning.DeletedFile(sFilePath, sFilePath, 0, 0, "", 0, 0, 0));
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure in the steps above is logged with its message only. The handler
				// never rethrows.
				CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventFileDeleted ..... Exception  " + ex.Message, GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DEBUGLOG);
			}
		}

		/// <summary>
		/// When a drive connects, this rescans every configured search directory on that drive.
		/// Each directory's root gets a separator appended and is compared with the event's OldPath
		/// string, ignoring case.
		/// </summary>
		private void oWatcher_eventDriveConected(LanreNor.FolderChangeEvent oChangeEventParam)
		{
			try
			{
				List<string> DirTobeScanned = new List<string>();

				foreach (string SearchDir in m_searchDirectories.Keys)
				{
					string Letter = ZlpPathHelper.GetPathRoot(SearchDir);

					if ((Letter + System.IO.Path.DirectorySeparatorChar).ToLower() == oChangeEventParam.OldPath.ToString().ToLower())
						DirTobeScanned.Add(SearchDir);
				}

				// The exclusions, global auto-exclude rules, non-local drive permission, maximum
				// file size and junction following all come from the settings read at this moment.
				Scanner.ScanOptions sop = new Scanner.ScanOptions();
				sop.CreateExcludedPathsList();
				sop.AddGlobalRules(_autoExcludeAndFiltersPaths);

				sop.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
				sop.m_Invariant = Settings.GetInstance().IsIntelli();
				sop._PlanMaximumFileSize = Settings.GetInstance()._OnlineSettings.MaximumFileSize;
				sop.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;

				foreach (string Directory in DirTobeScanned)
				{
					Dalvonia.DataXMlHandler.SearchDir Dir = new Dalvonia.DataXMlHandler.SearchDir(Directory, m_backupList);
					Dir.oScanOption = sop;
					// One SearchDir is started for each matching directory, and each one is given
					// m_backupList to fill.
					Dir.StartSearching(false);
				}
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogToFile("BackupManager ... oWatcher_eventDriveConected ..... Exception  " + ex.Message, GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DEBUGLOG);
			}
		}



		//Add to ListWatcherRenamedFiles .. Queue
		private void AddRenamedObjectToList(string newPath, string oldPath, bool isFolder = false)
		{
			// All access to _lstWatcherRenamedFiles in this method happens under a lock on the
			// dictionary itself. Entries are keyed by the hash of their newest path, so a chain of
			// renames collapses into one entry. Example: A→B stores key hash(B) with old A and new
			// B; then B→C finds hash(B), sets new C, raises hits to 2 and re-keys the entry to
			// hash(C), while old stays A.
			lock (_lstWatcherRenamedFiles)
			{

				if (isFolder)
				{
					// Folder paths get a trailing separator so that the prefix match below does
					// not catch a sibling such as C:\Data2 when C:\Data is renamed.
					newPath = LanreNor.PathHelper.AddBS(newPath);
					oldPath = LanreNor.PathHelper.AddBS(oldPath);
				}


				CoreStaticMembers.ologger.LogToFile("Adding renamed path to list: " + oldPath + " new path: " + newPath);

				ulong _oldFileHash = Platform.ComputeHashEx(oldPath);
				ulong _newFileHash = Platform.ComputeHashEx(newPath);

				RenameObject ro = null;

				if (_lstWatcherRenamedFiles.TryGetValue(_oldFileHash, out ro))
				{
					CoreStaticMembers.ologger.LogToFile("Old path found, updating entry");

					// The original sOldFilePath and firstRenameTime are kept, and only the latest
					// time and target change. HitsDetected counts the renames merged into this
					// entry.
					ro.lastRenameTime = DateTime.UtcNow;

					ro.renamedPath.sNewFilePath = newPath;
					ro.HitsDetected ++;

					CoreStaticMembers.ologger.LogToFile("Rename object updated" +
							   "#### Old path: " + ro.renamedPath.sOldFilePath + " new path: " + ro.renamedPath.sNewFilePath);

					// The entry is re-keyed from the old path's hash to the new one. Any other
					// entry already stored under the new hash is overwritten.
					_lstWatcherRenamedFiles.Remove(_oldFileHash);
					_lstWatcherRenamedFiles[_newFileHash] = ro;
				}
				else
				{
					ro = new RenameObject();
					ro.renamedPath = new RenamedPath();
					ro.renamedPath.sNewFilePath = newPath;
					ro.renamedPath.sOldFilePath = oldPath;
					// In a fresh entry, the first time, the last time and RenameTime all share the
					// same UTC instant.
					ro.lastRenameTime = ro.firstRenameTime = DateTime.UtcNow;
					ro.renamedPath.RenameTime = ro.firstRenameTime;
					ro.HitsDetected = 1;


					_lstWatcherRenamedFiles[_newFileHash] = ro;

					CoreStaticMembers.ologger.LogToFile("Rename object added" +
							   "#### Old path: " + ro.renamedPath.sOldFilePath + " new path: " + ro.renamedPath.sNewFilePath);
				}



				if (isFolder)
				{
					// For folders, a queued entry is a child when its current path starts with the
					// old folder path, ignoring case, and is longer than it. Changes are collected
					// in a separate dictionary because the dictionary being enumerated cannot be
					// modified inside the foreach.
					Dictionary<ulong, RenameObject> toBeUpdated = new Dictionary<ulong, RenameObject>();

					foreach (var entry in _lstWatcherRenamedFiles)
					{
						string p = entry.Value.renamedPath.sNewFilePath;
						if (string.Compare(p, 0, oldPath, 0, oldPath.Length, true) == 0 && p.Length != oldPath.Length)
						{
							RenameObject r = entry.Value;

							// Example: folder C:\A\ renamed to C:\B\. A child whose new path is
							// C:\A\x.txt becomes C:\B\x.txt, and its old path goes through the
							// same replacement.
							r.renamedPath.sNewFilePath = r.renamedPath.sNewFilePath.Replace(oldPath, newPath);
							r.renamedPath.sOldFilePath = r.renamedPath.sOldFilePath.Replace(oldPath, newPath);
							r.lastRenameTime = DateTime.UtcNow;
							// Each child gets a firstRenameTime 10 ms later than its
							// lastRenameTime.
							r.firstRenameTime = DateTime.UtcNow.AddMilliseconds(10);

							toBeUpdated[entry.Key] = r;
						}
					}

					foreach (var entry in toBeUpdated)
					{
						RenameObject r = entry.Value;
						ulong newHash = Platform.ComputeHashEx(r.renamedPath.sNewFilePath);

						// Each child is re-keyed by the hash of its rewritten new path, which
						// keeps the rule that keys follow the newest path.
						_lstWatcherRenamedFiles.Remove(entry.Key);
						_lstWatcherRenamedFiles[newHash] = r;

						CoreStaticMembers.ologger.LogToFile("child object updated" +
							   "#### Old path: " + r.renamedPath.sOldFilePath + " new path: " + r.renamedPath.sNewFilePath);
					}

					toBeUpdated.Clear();

				}
			}
		}

		/// <summary>
		/// Handles folder events. A rename updates the merged rename list, the pending entry and
		/// the overlay icons, then moves each child whose overlay was updated from its old path. A
		/// modification rescans the folder. Other event types are ignored, and in both handled
		/// cases the job folder is skipped.
		/// </summary>
		private void oWatcher_eventFolderChanged(LanreNor.FolderChangeEvent oChangeEventParam)
		{
			if (oChangeEventParam.Event == LanreNor.EventChangeType.ChangeRenamed)
			{
				CoreStaticMembers.ologger.LogToFile("Folder rename event received by backup manager");

				//Skip the Job Folder 
				if (string.Compare(LanreNor.PathHelper.AddBS(Settings.GetInstance()._DalvoniaPaths.JobFolder), 0, LanreNor.PathHelper.AddBS(oChangeEventParam.OldPath.FullName), 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
				{
					return;
				}

				RenamedPath oRenamedPath = new RenamedPath();


				//to add the rename folder add the backslash at the end else we might have some other folder
				//with a similar name where preceeding characters match
				oRenamedPath.sNewFilePath = LanreNor.PathHelper.AddBS(oChangeEventParam.NewPath.FullName);
				oRenamedPath.sOldFilePath = LanreNor.PathHelper.AddBS(oChangeEventParam.OldPath.FullName);

				// Passing isFolder true makes AddRenamedObjectToList also move queued renames of
				// items under the old folder.
				AddRenamedObjectToList(oRenamedPath.sNewFilePath, oRenamedPath.sOldFilePath, true);

				// The pending entry is moved only when the old folder has one.
				if (m_backupList.GetEntry(oRenamedPath.sOldFilePath, true) != null)
				{
					m_backupList.UpateEntryPath(oRenamedPath.sNewFilePath, oRenamedPath.sOldFilePath, PendingReason.NotBackedUp, true);
				}

				try
				{
					List<string> overlayUpdatedFiles = new List<string>();

					// Only the overlay handler fills overlayUpdatedFiles. With overlays disabled
					// or no handler present, the list stays empty and the path-update loop below
					// does nothing.
					if (Settings.GetInstance().EnableOverlay())
					{
						if (CoreStaticMembers.oIconOverlayhandler != null)
						{
							CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, IconOverLyStatus.OLS_FOLDER_INCLOUD);

							//this function will update the overlay icons and returns files/folders that have had their status updated
							CoreStaticMembers.oIconOverlayhandler.UpdateRemovedDirectoriesOverlay(oChangeEventParam.NewPath.FullName, ref overlayUpdatedFiles);

						}
					}
					else
					{
						// Clearing the shared reference makes every later null check on the
						// overlay handler skip overlay work.
						CoreStaticMembers.oIconOverlayhandler = null;
					}

					//Update the db and qdb to reflect the rename
					foreach (string path in overlayUpdatedFiles)
					{
						//get the old path of the file... could have been achieved by string remove.. but just to be safe
						string old = ZlpPathHelper.Combine(oChangeEventParam.OldPath.FullName,
							path.Remove(path.IndexOf(oChangeEventParam.NewPath.FullName), oChangeEventParam.NewPath.FullName.Length +1));

						// old is found by cutting the new folder path plus one separator out of
						// path at its first occurrence, then joining the remainder to the old
						// folder. Example: new C:\B, old C:\A, path C:\B\sub\f.txt leaves
						// sub\f.txt, which gives C:\A\sub\f.txt.
						m_backupList.UpateEntryPath(path, old, PendingReason.NotBackedUp, true);

						//overlays
						if (CoreStaticMembers.oIconOverlayhandler != null)
						{
							var oldStatus = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(old);
							CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + oldStatus.ToString(), GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);

							// Each child takes the overlay status recorded under its old path.
							CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(path, oldStatus);
						}
					}
				}
				catch (Exception ex)
				{
					CoreStaticMembers.ologger.LogToFile("oWatcher_eventDriveConected .....  Exception ::: " + ex.Message, GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);
				}



			}
			else if (oChangeEventParam.Event == LanreNor.EventChangeType.ChangeModifed)
			{
				//Skip the Job Folder 
				if (string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, oChangeEventParam.OldPath.FullName, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
				{
					return;
				}

				// A modified folder is rescanned from its own path, using options rebuilt from the
				// current settings.
				Scanner.ScanOptions sop = new Scanner.ScanOptions();
				sop.CreateExcludedPathsList();
				sop.AddGlobalRules(_autoExcludeAndFiltersPaths);

				sop.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
				sop.m_Invariant = Settings.GetInstance().IsIntelli();
				sop._PlanMaximumFileSize = Settings.GetInstance()._OnlineSettings.MaximumFileSize;
				sop.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;

				// We need to create a Directory object from a string
				Dalvonia.DataXMlHandler.SearchDir sDir = new Dalvonia.DataXMlHandler.SearchDir(oChangeEventParam.OldPath.ToString(), m_backupList);
				sDir.oScanOption = sop;
				sDir.StartSearching(false);
			}
		}


		/// <summary>
		/// Handles file events. A new or modified file that versioning says needs backup is added
		/// to the pending list, and the populator is woken. A rename moves the pending entry, the
		/// merged rename record, the overlay status and any block-level base file. A
		/// drive-connected event restarts the watcher on a background thread.
		/// </summary>
		private void oWatcher_eventFileChanged(LanreNor.FileChangeEvent oChangeEventParam)
		{
			if (oChangeEventParam.Event == LanreNor.EventChangeType.ChangeModifed || oChangeEventParam.Event == LanreNor.EventChangeType.ChangeNewfile)
			{
				//skip the jobs folder
				if (string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, oChangeEventParam.OldPath.FullName, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
				{
					return;
				}

				if (CoreStaticMembers.oVersioningManager.IsBackupNeeded(oChangeEventParam.OldPath.FullName))
				{
					//Save memory by not loading the persistant queue
					if (m_backupList.AddEntry(oChangeEventParam.OldPath, false, PendingReason.NotBackedUp) && oFilesPopulator != null)
					{
						oFilesPopulator.nPopulatedCount++;
					}

					// Once bPopulatorEventSet is true, this handler does not call Set again. The
					// flag is set even when oFilesPopulator is null.
					if (!bPopulatorEventSet)
					{
						if (oFilesPopulator != null) 
						{ 
							oFilesPopulator.MrePopulaterStart.Set();
						}  
						bPopulatorEventSet = true;
					}
				}
			}
			else if (oChangeEventParam.Event == LanreNor.EventChangeType.ChangeRenamed)
			{

				// If either the old or the new path is a volume root, the rename is skipped. An
				// exception while building ZlpDirectoryInfo leaves both flags false.
				bool bOldFilePathIsRoot = false;
				bool bNewFilePathIsRoot = false;

				try
				{
					//if using root directory... (for example C: /--future... if someone renames a folder in there we get confused
					if (new ZlpDirectoryInfo(oChangeEventParam.OldPath.FullName).Parent == null)
					{
						bOldFilePathIsRoot = true;
					}
					if (new ZlpDirectoryInfo(oChangeEventParam.NewPath.FullName).Parent == null)
					{
						bNewFilePathIsRoot = true;
					}
				}
				catch (Exception ee)
				{

				}

				if (bOldFilePathIsRoot | bNewFilePathIsRoot)
				{
					CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... skipping  Renamed event  .... Old file Path  ::: " + oChangeEventParam.OldPath.FullName
																+ " New File Path : " + oChangeEventParam.NewPath.FullName,
																GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);

					return;
				}


				//Skip the Job Folder 
				if (string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, oChangeEventParam.NewPath.FullName, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
				{
					CoreStaticMembers.ologger.LogToFile(string.Format("Skipping job directory rename event... Path: {0}", oChangeEventParam.NewPath.FullName));
					return;
				}


				// The pending entry is moved before the rename is recorded and before the overlay
				// is copied.
				m_backupList.UpateEntryPath(oChangeEventParam.NewPath.FullName, oChangeEventParam.OldPath.FullName, PendingReason.NotBackedUp, true);

				RenamedPath oRenamedPath = new RenamedPath();
				oRenamedPath.sNewFilePath = oChangeEventParam.NewPath.FullName;
				oRenamedPath.sOldFilePath = oChangeEventParam.OldPath.FullName;
				// A file rename passes isFolder false, so no separator is appended and no queued
				// child is rewritten.
				AddRenamedObjectToList(oRenamedPath.sNewFilePath, oRenamedPath.sOldFilePath);


				if (CoreStaticMembers.oIconOverlayhandler != null)
				{
					// The status is read from the old path before it is applied to the new one.
					var oldStatus = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oChangeEventParam.OldPath.FullName);
					CoreStaticMembers.ologger.LogToFile("oWatcher_eventFileChanged ..... Renamed file .... Old file Path State ::: " + oldStatus.ToString(), GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);
					CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oChangeEventParam.NewPath.FullName, oldStatus);
				}

				//move the block level base file along with the renamed file
				string renamedExtension = ZlpPathHelper.GetExtension(oRenamedPath.sOldFilePath);
				// This applies only to extensions in the forced block-level list. If an xdelta
				// base file exists for the old path, it is moved to the base path derived from the
				// new name.
				if (!string.IsNullOrEmpty(renamedExtension) && oSettings.GetForcedBlockLevelExts().Contains(renamedExtension))
				{
					string oldBaseFilePath = Dalvonia.xDeltaManager.xdeltaManager.GetBaseFilePath(oRenamedPath.sOldFilePath);
					if (ZlpIOHelper.FileExists(oldBaseFilePath))
					{
						string newBaseFilePath = Dalvonia.xDeltaManager.xdeltaManager.GetBaseFilePath(oRenamedPath.sNewFilePath);
						try
						{
							// A failed move is logged, and rename handling goes on to the
							// selection-root check.
							ZlpIOHelper.MoveFile(oldBaseFilePath, newBaseFilePath, false);
						}
						catch (Exception ex)
						{
							CoreStaticMembers.ologger.LogToFile("Failed to rename base file in temp", GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DEBUGLOG);
							CoreStaticMembers.ologger.LogToFile(string.Format("Failed to rename file from {0} to {1}", oldBaseFilePath, newBaseFilePath), GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DEBUGLOG);
							CoreStaticMembers.ologger.LogToFile("Rename Exception: " + ex.Message, GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DEBUGLOG);
						}
					}
				}

				// A change to a selection root rebuilds the cold-storage and OCR validators from
				// the data XML.
				if (oChangeEventParam.SelectionRootChanged)
				{
					ReloadColdStorageRules();
					ReloadOCRRules();
				}
			}
			else if (oChangeEventParam.Event == LanreNor.EventChangeType.ChangeDriveConnected)
			{
				// RestartWatcherAsync performs the restart on a new thread, so this handler does
				// not wait for the watcher to be replaced.
				RestartWatcherAsync();
			}
		}


        /// <summary>
        /// First waits for any earlier restart thread to finish. It then starts a thread that calls
        /// RestartWatcher(true) to force drives to be added, and starts the watcher timer on the
        /// calling thread without waiting for that new thread.
        /// </summary>
        private void RestartWatcherAsync()
		{
			if (this._restartWatcherThread != null)
			{
				this._restartWatcherThread.Join();
			}
			this._restartWatcherThread = new Thread(delegate ()
			{
				this.RestartWatcher(true);
			});
			this._restartWatcherThread.Start();
			this.StartWatcherTimer(true);
		}

		private string FixNetworkPathPath(string path)
		{
			// Turns a path into a slash-only key: every double backslash or double slash becomes
			// NETWORK/, the remaining backslashes become forward slashes, and colons are dropped.
			// Example: \\srv\share\f gives NETWORK/srv/share/f.
			return path.Replace("\\\\", "NETWORK/").Replace("//", "NETWORK/").Replace("\\", "/").Replace(":", "");
		}

		public void InitializeHybridFiltersManager()
		{
			_hybridFiltersManager.Init();
		}

		/// <summary>
		/// Checks run in order, and the first match wins: a non-local drive gets no VSS; a forced
		/// extension gets ForceVSS; a write within 300 s gets VSSFirst; a file that opens for
		/// writing gets no VSS. A file that is not read-only, cannot be written, matches a
		/// sharing-violation rule and was written within the hour gets SkipFile. A readable file
		/// gets no VSS, and anything else gets ForceVSS. Example: written 10 minutes ago, locked
		/// and matching a rule gives SkipFile.
		/// </summary>
		public VSSError EnableVSSForFile(string path)
		{
			CoreStaticMembers.ologger.LogToFile("Check Enable VSS");
			//No VSS for network drives
			if (!LocalDrivesEnumHandler.IsDriveLocal(path))
			{
				return VSSError.DoNotUseVSS;

			}

			//file ext specific VSS check
			ZlpFileInfo fileInfo = new ZlpFileInfo(path);
			// The lowercased extension from ZlpFileInfo is matched against aForcedVSSExtensions
			// exactly as that list stores its entries.
			string extension = fileInfo.Extension.ToLower();

			if (!String.IsNullOrEmpty(extension) && aForcedVSSExtensions.Contains(extension))
			{
				return VSSError.ForceVSS;
			}

			//if the file has been modified recently force VSS
			if (IsFileModifiedWithin(path, 300))
			{
				CoreStaticMembers.ologger.LogError("File has been modified recently. Force VSS: " + path);
				return VSSError.VSSFirst;
			}

			CoreStaticMembers.ologger.LogToFile("Check File accessibility");
			//VSS when file is accessible in any mode
			if (IsFileAccessible(path, AccessMode.ReadWrite))
			{
				return VSSError.DoNotUseVSS;
			}

			//VSS for inaccessible and sharing violations only. System files are not yet skipped.
			if (((fileInfo.Attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly) && !IsFileAccessible(path, AccessMode.Write) && IsFileSharingViolation(path))
			{
				//60 minutes... 1 hour
				if (this.IsFileModifiedWithin(path, 3600))
				{
					CoreStaticMembers.ologger.LogError("Silently (temporarily) inaccessible skipping file: " + path);
					return VSSError.SkipFile;
				}
			}

			if (this.IsFileAccessible(path, AccessMode.Read))
			{
				//file is readible, no VSS for reading.
				return VSSError.DoNotUseVSS;
			}

			return VSSError.ForceVSS;
		}

		public bool IsFileModifiedWithin(string path, uint seconds)
		{
			ZlpFileInfo fileInfo = new ZlpFileInfo(path);
			// Local DateTime.Now is compared with LastWriteTime. Example: written 200 s ago with
			// seconds=300 gives true. A write time in the future gives a negative difference,
			// which also counts as recent.
			return ((DateTime.Now - fileInfo.LastWriteTime).TotalSeconds <= seconds);
		}

		/// <summary>
		/// Returns true when the lowercased extension is in the sharing-violation extension set, or
		/// when the path starts with any entry of SharingViolationPaths, ignoring case. Otherwise
		/// it returns false.
		/// </summary>
		public bool IsFileSharingViolation(string path)
		{
			ZlpFileInfo fileInfo = new ZlpFileInfo(path);
			//sharing violation rules
			if (rulesHandler.DicSharingViolationExtensions.Contains(fileInfo.Extension.ToLower()))
			{
				return true;
			}

			foreach (string svp in rulesHandler.SharingViolationPaths)
			{
				if (String.Compare(svp, 0, path, 0, svp.Length, true) == 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Probes access by actually opening the file and closing it at once. Read uses OpenRead,
		/// while Write and ReadWrite share the OpenWrite probe. Any exception while opening is
		/// logged and gives false, and there is no retry.
		/// </summary>
		public bool IsFileAccessible(string path, AccessMode mode)
		{
			try
			{
				// An AccessMode value that none of the cases handles keeps the Read default.
				FileAccess fileAccess = FileAccess.Read;
				switch (mode)
				{
					case AccessMode.Read:
						fileAccess = FileAccess.Read;
						break;

					case AccessMode.Write:
						fileAccess = FileAccess.Write;
						break;

					case AccessMode.ReadWrite:
						fileAccess = FileAccess.ReadWrite;
						break;
				}

				try
				{
					switch (fileAccess)
					{
						case FileAccess.Read:
							{
								using (var fileStream = (new ZlpFileInfo(path)).OpenRead())
								{
									if (fileStream != null)
									{
										fileStream.Close();
									}
								}
								break;
							}

						case FileAccess.Write:
						case FileAccess.ReadWrite:
							{
								using (var fileStream = (new ZlpFileInfo(path)).OpenWrite())
								{
									if (fileStream != null)
									{
										fileStream.Close();
									}
								}
								break;
							}
					}
					return true;
				}
				catch (Exception exc)
				{
					CoreStaticMembers.ologger.LogException(exc.Message);
					return false;
				}
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException(ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Under extensionsLock, replaces the forced VSS and forced block-level extension lists
		/// from settings and logs each as a semicolon-terminated list. Example: entries x and y log
		/// as "Forced VSS extensions: x;y;". It then reloads the sharing-violation rules used by
		/// IsFileSharingViolation.
		/// </summary>
		public void ReloadExtensionsList()
		{
			lock (extensionsLock)
			{
				aForcedVSSExtensions = oSettings.GetForcedVSSExts();
				String extensions = "Forced VSS extensions: ";
				foreach (string ext in aForcedVSSExtensions)
				{
					string t = ext;
					t += ";";
					extensions += t;
				}
				CoreStaticMembers.ologger.LogToFile(extensions);

				extensions = String.Empty;

				aBLExtensions = oSettings.GetForcedBlockLevelExts();
				extensions = "Forced BL extensions: ";
				foreach (string ext in aBLExtensions)
				{
					string t = ext;
					t += ";";
					extensions += t;
				}

				CoreStaticMembers.ologger.LogToFile(extensions);

				//update blacklist sharing violation rules
				rulesHandler.LoadSharingViolationRules();
			}
		}

		/// <summary>
		/// The validator is rebuilt only when one already exists, so a null field stays null. If
		/// the constructor throws, the field has already been cleared and the exception leaves the
		/// method.
		/// </summary>
		public void ReloadColdStorageRules()
		{
			lock (_coldStorageLock)
			{
				if (_ColdStorageVal != null)
				{
					var _settings = Settings.GetInstance();
					_ColdStorageVal = null;

					_ColdStorageVal = new LanreNor.ColdStorageValidator(_settings._DalvoniaPaths.DataXMLPath);
				}
			}
		}

		/// <summary>
		/// This follows the same rule as the cold-storage reload: an existing OCR validator is
		/// replaced under _ocrLock, and a null one is left null.
		/// </summary>
		public void ReloadOCRRules()
		{
			lock (_ocrLock)
			{
				if (_ocrValidator != null)
				{
					var _settings = Settings.GetInstance();
					_ocrValidator = null;

					_ocrValidator = new LanreNor.DataSelectionScaner.OCRValidator(_settings._DalvoniaPaths.DataXMLPath);
				}
			}
		}

		/// <summary>
		/// Starts one scan for each key of addedItems, building a fresh ScanOptions from the
		/// current settings for each item.
		/// </summary>
		public void AddQueueItems(Dictionary<String, ItemType> addedItems)
		{
			foreach (string item in addedItems.Keys)
			{
				Scanner.ScanOptions sop = new Scanner.ScanOptions();
				sop.CreateExcludedPathsList();
				sop.AddGlobalRules(_autoExcludeAndFiltersPaths);


				sop.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;
				sop.m_Invariant = Settings.GetInstance().IsIntelli();
				sop._PlanMaximumFileSize = Settings.GetInstance()._OnlineSettings.MaximumFileSize;
				sop.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;
                

				// We need to create a Directory object from a string
				Dalvonia.DataXMlHandler.SearchDir sDir = new Dalvonia.DataXMlHandler.SearchDir(item, m_backupList);
				sDir.oScanOption = sop;
				sDir.StartSearching(false);
			}
		}

		/// <summary>
		/// Stops and drops any existing watcher, then always creates a new one. If m_backupList is
		/// null, it returns before wiring or starting the new watcher. The four handlers are
		/// attached only when the watcher is enabled in settings, but the watcher is started in
		/// either case.
		/// </summary>
		public void RestartWatcher(bool bForceAddDrives = false)
		{
			if (oWatcher != null)
			{
				oWatcher.vStopWatcher();
				oWatcher = null;
			}

			oWatcher = new DalvoniaWatcher.DalvoniaWatcher();
			if (m_backupList == null)
				return;


			if (Settings.GetInstance().EnableWatcher())
			{
				oWatcher.eventFileChanged -= new DalvoniaWatcherEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
				oWatcher.eventFolderChanged -= new DalvoniaWatcherEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
				oWatcher.eventFileDeleted -= new DalvoniaWatcherEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
				oWatcher.eventDriveConected -= new DalvoniaWatcherEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);

				oWatcher.eventFileChanged += new DalvoniaWatcherEvents.FileChangeEventDelegate(oWatcher_eventFileChanged);
				oWatcher.eventFolderChanged += new DalvoniaWatcherEvents.FolderChangeEventDelegate(oWatcher_eventFolderChanged);
				oWatcher.eventFileDeleted += new DalvoniaWatcherEvents.FileDeletedEventDelegate(oWatcher_eventFileDeleted);
				oWatcher.eventDriveConected += new DalvoniaWatcherEvents.DriveConnectedEventDelegate(oWatcher_eventDriveConected);
			}
			oWatcher.vStartWatcher(CoreStaticMembers.oSettings.DataXMLFilePath, CoreStaticMembers.oSettings.AutoExcludeXMLFilePath, bForceAddDrives);
		}
		/// <summary>
		/// Sets the paused flags, resets the populator's and its own pause events, and pauses the
		/// compressor, the hash generator and the three online handlers. It then aborts
		/// block-level, rsync and VSS work and disposes any snapshot under VssInstanceLock. If a
		/// step throws, the two flags get their earlier values back, but steps already done are not
		/// undone.
		/// </summary>
		public void Pause()
		{
			bool bPreviousBackupManagerPaused = bBackupManagerPaused;
			bool bPreviousBackupManagerResumed = bBackupManagerResumed;

			try
			{
				// Set the Pause + Resume flags.
				bBackupManagerPaused = true;
				bBackupManagerResumed = false;

				if (oFilesPopulator != null && oFilesPopulator.MrePauseEvent != null)
				{
					oFilesPopulator.MrePauseEvent.Reset();
				}

				if (mrePauseEvent != null)
				{
					mrePauseEvent.Reset();
				}

				if (_ICompressorBackupPlugin != null)
				{
					//Pause the compressor if running
					_ICompressorBackupPlugin.vPause();
				}

				if (this._IHashGeneratorPlugin != null)
				{
					//Pause the hash generator if running
					_IHashGeneratorPlugin.vPause();
				}

				if (oUploadOnlineHandler != null)
				{
					oUploadOnlineHandler.vPause();
				}

				if (oCheckDeDupOnlineHandler != null)
				{
					oCheckDeDupOnlineHandler.vPause();
				}

				if (oThumbsUploadOnlineHandler != null)
				{
					oThumbsUploadOnlineHandler.vPause();
				}


				CoreStaticMembers.ologger.LogToFile("BackupManager :::  Pause.... BEGIN Abort XDelta Objects ", GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);

				if (_BlManager != null)
				{
					_BlManager.AbortXDeltaOPs();
				}
				if (_rsManager != null)
				{
					_rsManager.AbortRSyncOPs();
				}

				//VSS + Packaging
				AbortVSS();

				lock (VssInstanceLock)
				{
					if (_VSSManager != null)
					{
						_VSSManager.DisposeSnapshot();
					}
				}

				CoreStaticMembers.ologger.LogToFile("BackupManager :::  Pause.... END Abort XDelta Objects ", GenieLog.LogActionStatus.BETA, GenieLog.LogActionType.DIAGNOSTIC);


			}
			catch (Exception ex)
			{
				bBackupManagerPaused = bPreviousBackupManagerPaused;
				bBackupManagerResumed = bPreviousBackupManagerResumed;

				CoreStaticMembers.ologger.LogException("Could not pause backup", ex);
			}
		}
	}
}
