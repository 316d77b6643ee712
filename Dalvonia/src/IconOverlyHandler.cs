/*
 * Wraps a CComWrapper built from a state file path and forwards overlay status updates, removals,
 * lookups, reset, save and stop to it. Caught exceptions are recorded in ErrorMessage instead of
 * being thrown, and some are also logged. vStartIconOvelyEngine must succeed first, since every
 * other wrapper call uses oWrapper, which is null until then. UpdateRemovedDirectoriesOverlay
 * walks a directory tree recursively, marking each subfolder through the shared static handler and
 * gathering every file path into the caller's list.
 */
using System.Collections.Generic;
using Dalvonia.CommonTypes;
using IconOverlayComm;
using ZetaLongPaths;
using System;
using LanreNor;
namespace Dalvonia
{
	public class IconOverlyHandler
	{
		#region Properties
		/// <summary>
		/// Message of the latest caught exception; each failure overwrites it and success never
		/// clears it.
		/// </summary>
		string sErrorMessage;

		/// <summary>
		/// Assigned only by vStartIconOvelyEngine; stays null if that never ran or its constructor
		/// threw.
		/// </summary>
		CComWrapper oWrapper;

		public string ErrorMessage
		{
			get { return sErrorMessage; }
			set { sErrorMessage = value; }
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Serializes bSetIconStatus, bDeleteStatus and bResetOvelryaEngine against each other; the
		/// get, save and stop methods don't take it.
		/// </summary>
		object lockObject = new object();
		public IconOverlyHandler()
		{
		}
		#endregion

		#region Public methods
		public void vStartIconOvelyEngine(string sStateFilePath)
		{
			try
			{
				oWrapper = new CComWrapper(sStateFilePath);
			}
			catch (Exception ex)
			{
				ErrorMessage = ex.Message;
				CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vStartIconOvelyEngine ..... EX message :::" + ex.Message);
			}
		}

		public bool bSetIconStatus(string sFilePath, IconOverLyStatus enumStatus)
		{
			lock (lockObject)
			{
				try
				{
					// The enum goes to the wrapper as its integer value.
					oWrapper.UpdateFileStatus(sFilePath, (int)enumStatus);
					return true;
				}
				catch (Exception ex)
				{
					ErrorMessage = ex.Message;
					return false;
				}
			}
		}

		public bool bDeleteStatus(string sFilePath)
		{
			lock (lockObject)
			{
				try
				{
					// Paths longer than 32000 characters are not passed to the wrapper, yet the
					// method still returns true for them.
					if (sFilePath.Length <= 32000)
						oWrapper.RemoveFileInfo(sFilePath);
					return true;
				}
				catch (Exception ex)
				{
					ErrorMessage = ex.Message;
					return false;
				}
			}
		}

		public bool bResetOvelryaEngine()
		{
			lock (lockObject)
			{
				try
				{
					CoreStaticMembers.ologger.LogToFile("START bResetOvelryaEngine");
					oWrapper.Reset();
					CoreStaticMembers.ologger.LogToFile("END bResetOvelryaEngine");
					return true;
				}
				catch (Exception ex)
				{
					ErrorMessage = ex.Message;
					return false;
				}
			}
		}

		public IconOverLyStatus enumGetFileStatus(string sFilePath)
		{
			try
			{
				// The wrapper's integer is cast straight back to the enum; any exception yields
				// NotFound.
				return (IconOverLyStatus)oWrapper.GetFileStatus(sFilePath);
			}
			catch (Exception ex)
			{
				ErrorMessage = ex.Message;
				return IconOverLyStatus.NotFound;
			}
		}

		public void vSaveOverLayStateToDisk()
		{
			try
			{
				CoreStaticMembers.ologger.LogToFile("START vSaveOverLayStateToDisk");
				oWrapper.SaveOverlayToDisk();
				CoreStaticMembers.ologger.LogToFile("END vSaveOverLayStateToDisk");
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vSaveOverLayStateToDisk ..... EX message :::" + ex.Message);
				ErrorMessage = ex.Message;
			}

		}

		public void vStopOvelrayEngine()
		{
			try
			{
				CoreStaticMembers.ologger.LogToFile("START vStopOvelrayEngine");
				oWrapper.Stop();
				CoreStaticMembers.ologger.LogToFile("END vStopOvelrayEngine");
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vStopOvelrayEngine ..... EX message :::" + ex.Message);
				ErrorMessage = ex.Message;
			}

		}

		/// <summary>
		/// Subdirectories are handled first, each marked and recursed into, then this directory's
		/// files are appended; because the same list is passed by ref at every level, all levels
		/// fill one list. Example: root holding f2 and subfolder A with f1 gives A marked and the
		/// list A\f1, then f2.
		/// </summary>
		public void UpdateRemovedDirectoriesOverlay(string sNewDirectoryName, ref List<string> lstFilesPaths)
		{

			try
			{

				ZlpDirectoryInfo theDirInfo = new ZlpDirectoryInfo(sNewDirectoryName);
				ZlpDirectoryInfo[] directories = theDirInfo.GetDirectories();

				foreach (ZlpDirectoryInfo dir in directories)
				{
					try
					{
						ZlpDirectoryInfo targetDir = dir;
						// Junctions are resolved only when DontFollowJunctions is false; otherwise
						// a reparse point is marked and walked as an ordinary folder.
						if (!Settings.GetInstance()._Configurations.DontFollowJunctions && ((dir.Attributes & ZetaLongPaths.Native.FileAttributes.ReparsePoint) == ZetaLongPaths.Native.FileAttributes.ReparsePoint))
						{
							try
							{
								// An inaccessible junction is skipped entirely.
								if (JunctionPoint.IsReparsePointAccessible(dir.FullName))
								{
									string normal = JunctionPoint.GetTarget(dir.FullName, true);
									if (!string.IsNullOrEmpty(normal))
									{
										// Both paths get a trailing separator before the prefix
										// test, so target C:\A matches current folder C:\A\B but
										// not C:\AB.
										targetDir = new ZlpDirectoryInfo(normal);
										// Skip junctions that point back to this folder or one of its ancestors
										if ((theDirInfo.FullName.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar).StartsWith(targetDir.FullName.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
											continue;
									}
								}
								else continue;
							}
							catch (Exception ex)
							{
								// After a resolution failure the loop still marks and recurses
								// into targetDir, whichever value it held when the exception
								// occurred.
								CoreStaticMembers.ologger.LogToFile(string.Concat("Failed to enumerate directory: ", dir.FullName), GenieLog.LogActionStatus.ACTION_FAILED, GenieLog.LogActionType.LOG_BACKUP);
								CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.ACTION_FAILED, GenieLog.LogActionType.LOG_BACKUP);
							}
						}
						// Marking goes through the static handler, not this instance; if that is
						// null, folders go unmarked but recursion still runs.
						if (CoreStaticMembers.oIconOverlayhandler != null)
							CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(targetDir.FullName, IconOverLyStatus.OLS_FOLDER_INCLOUD);
						// Recursing on the resolved target means files behind a followed junction
						// are listed under the target's path.
						this.UpdateRemovedDirectoriesOverlay(targetDir.FullName, ref lstFilesPaths);
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogToFile(string.Concat("Failed to enumerate directory: ", dir.FullName), GenieLog.LogActionStatus.ACTION_FAILED, GenieLog.LogActionType.LOG_BACKUP);
						CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.ACTION_FAILED, GenieLog.LogActionType.LOG_BACKUP);
					}
				}

				// Files are only collected here, not marked.
				foreach (ZlpFileInfo file in theDirInfo.GetFiles())
				{
					try
					{
						lstFilesPaths.Add(file.FullName);
					}
					catch (Exception ex)
					{
						CoreStaticMembers.ologger.LogToFile(string.Concat("Failed to Update Ovelrya for  file: ", file.FullName), GenieLog.LogActionStatus.ACTION_FAILED, GenieLog.LogActionType.LOG_BACKUP);
						CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.ACTION_FAILED, GenieLog.LogActionType.LOG_BACKUP);
					}
				}
			}
			catch (Exception ex)
			{
				// A failure here drops this folder's remaining entries, while the caller's loop
				// moves on to the next sibling.
				CoreStaticMembers.ologger.LogToFile(string.Concat("Failed to enumerate directory: ", sNewDirectoryName), GenieLog.LogActionStatus.ACTION_FAILED, GenieLog.LogActionType.LOG_BACKUP);
				CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, GenieLog.LogActionStatus.ACTION_FAILED, GenieLog.LogActionType.LOG_BACKUP);
			}

		}

		#endregion
	}
}
