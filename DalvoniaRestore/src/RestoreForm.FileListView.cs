/*
 * Shows the restore browser's file list for the current machine and keeps its controls usable
 * while work runs on background threads. FetchViewFiles starts a single "GetFiles" thread, which
 * either replays a cached listing keyed by a hash of the path or asks browserManager for the
 * listing. AddItemstoList turns each Files entry into a MyListViewItem, and AddItem adds it on the
 * UI thread. Mouse handlers open folders, toggle check images and open the Versions dialog. Column
 * clicks sort on a worker thread. SetBrowserWorkingState and SetBrowserIdleState disable and
 * re-enable the navigation controls around these operations, and both marshal to the UI thread
 * when needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Collections;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.Web;
using DalvoniaListViewLib;

using Dalvonia.CommonTypes;
using Dalvonia.RestoreManager;
using Dalvonia.Theme;

namespace Dalvonia
{
	public partial class RestoreForm : Form
	{
		/// <summary>
		/// Entry of _BrowserCache, stored under the hash of the trimmed folder path and holding
		/// that folder's file list.
		/// </summary>
		private class CacheItems
		{
			public ArrayList files = null;
			public string FolderPath;
		}

		/// <summary>
		/// Runs on the "GetFiles" thread. A cached listing is reused only when bForceRefresh is
		/// false, and FetchViewFiles defaults it to true. Any other failure is swallowed so the
		/// worker thread ends quietly.
		/// </summary>
		private void ThreadGetFiles(string PathtoBrowse, bool bForceRefresh, bool bIsColdStorage)
		{
			try
			{
				// An empty culture name gives the invariant culture, so formatting on this thread
				// does not depend on the user's locale.
				System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
				char[] delimits = { '/', '\\' };
				// Trailing separators are trimmed before hashing, so "a/b/" and "a/b" map to the
				// same cache key.
				PathtoBrowse = PathtoBrowse.TrimEnd(delimits);

				ulong ulHash = Platform.ComputeHash(PathtoBrowse);
				try
				{
					// On a hit the cached files go straight to PopulateFilesListView. On a miss,
					// or if the cache lookup throws, the listing is requested from browserManager
					// with the machine's mobile and iPhone flags.
					if (!bForceRefresh && _BrowserCache.ContainsKey(ulHash))
					{
						CacheItems cachedItem = _BrowserCache[ulHash];
						if (cachedItem != null) PopulateFilesListView(cachedItem.files, PathtoBrowse, bIsColdStorage);
					}
					else
					{
						browserManager.GetFilesToView(_UserInfo, PathtoBrowse, bIsColdStorage, _CurrentMachine.isMobile(), _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone);
					}
				}
				catch (System.Exception)
				{
					browserManager.GetFilesToView(_UserInfo, PathtoBrowse, bIsColdStorage, _CurrentMachine.isMobile(), _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone);
				}
			}
			catch
			{
			}
		}

		private delegate void SetBrowserWorkingStateDelegate();
		/// <summary>
		/// Puts the browser into its busy state: the loader panel is shown and navigation, refresh,
		/// select and clear links, machine choice and the sign-in button are disabled. It calls
		/// itself through Invoke when reached from a worker thread.
		/// </summary>
		private void SetBrowserWorkingState()
		{
			if (this.InvokeRequired)
			{
				_delSetBrowseWork = new SetBrowserWorkingStateDelegate(SetBrowserWorkingState);
				this.Invoke(_delSetBrowseWork);
			}
			else
			{
				btnRestoreViewNext.Enabled = false;
				lblNoItems.Visible = false;
				MachinesCBox.Enabled = false;
                panelNavServer.Enabled = false;
				btnRefresh.Enabled = false;
				pnlSettingsLoader.Visible = true;
				btnSignInDiff.Enabled = false;
                btnSignInDiff.BackColor = ThemeLoader.GetColor(ColorIds.f202_202_202_0);
				lnkSelectAll.Enabled = false;
				lnkClearAll.Enabled = false;
			}
		}

		private delegate void SetBrowseIdleStateDelegate();
		/// <summary>
		/// Reverses SetBrowserWorkingState, except that lblNoItems is left as it is. Its Invoke
		/// path lets the sort and fetch threads call it directly.
		/// </summary>
		private void SetBrowserIdleState()
		{
			if (this.InvokeRequired)
			{
				_delSetBrowseIdel = new SetBrowseIdleStateDelegate(SetBrowserIdleState);
				this.Invoke(_delSetBrowseIdel);
			}
			else
			{
				btnRestoreViewNext.Enabled = true;
                MachinesCBox.Enabled = true;
                panelNavServer.Enabled = true;
				btnRefresh.Enabled = true;
				pnlSettingsLoader.Visible = false;
				btnSignInDiff.Enabled = true;
                btnSignInDiff.BackColor = ThemeLoader.GetColor(ColorIds.f47_188_255_0);
				lnkSelectAll.Enabled = true;
				lnkClearAll.Enabled = true;
			}
		}

		/// <summary>
		/// When the browse page has checked items, the user is asked first, and answering No aborts
		/// the fetch and restores the idle state. A request made while a fetch thread is still
		/// alive is dropped without starting anything.
		/// </summary>
		private void FetchViewFiles(string PathtoBrowse, bool bIsColdStorage = false, bool bForceRefresh = true)
		{
			if (IsAnyItemCheckedInView() && _CurrentPage == Pages.PageBrowse &&
			DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RETORE_VIEW_CHECKED_WARNING", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
			{
				SetBrowserIdleState();
				return;
			}

			if (_FetchFilesthread == null || !_FetchFilesthread.IsAlive)
			{
				_FetchFilesthread = new System.Threading.Thread(delegate() { ThreadGetFiles(PathtoBrowse, bForceRefresh, bIsColdStorage); });
				_FetchFilesthread.Name = "GetFiles";
				_FetchFilesthread.Start();
				// The busy state is set after the thread starts and only when a thread was
				// actually started.
				SetBrowserWorkingState();
			}
		}

		/// <summary>
		/// Walks every item and stops at the first Checked one. Indeterminate items do not count.
		/// </summary>
		private bool IsAnyItemCheckedInView()
		{
			foreach (MyListViewItem item in myListView1.Items)
			{
				if (item.CheckState == CheckState.Checked)
					return true;
			}
			return false;
		}

		private void listView1_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			try
			{
				if (myListView1.SelectedItem != null && myListView1.SelectedItem.IsFolder)
				{
					// Only folders navigate. The folder's own cold-storage flag is passed so the
					// fetch targets the right store.
					FetchViewFiles(myListView1.SelectedItem.ItemPath, myListView1.SelectedItem.IsColdStorage);
				}
			}
			catch (System.Exception ex)
			{
			}
		}

		/// <summary>
		/// Builds one list row from a Files object and adds it through AddItem, so it may run off
		/// the UI thread. Deleted entries are skipped unless _bShowDeleted is set, and when shown
		/// they are grayed. Any exception drops the row silently.
		/// </summary>
		private void AddItemstoList(Object Info, string PATH)
		{
			MyListViewItem _ListItem = new MyListViewItem();
			try
			{
				Files _folder = (Files)Info;
				if (!_bShowDeleted && _folder.IsDeleted) return;

                // A cold-storage entry counts as the cold-storage root only at the top level (PATH
                // empty) and only when the machine is not cold-storage-only.
                bool isColdStorageRoot = _folder.IsColdStorage && 
                    string.IsNullOrEmpty( PATH ) && 
                _CurrentMachine.MachineStatus != MachineInfo.MachineStatus.ColdStorageOnly;

                if (isColdStorageRoot)
                {
                    // This is set before GetImageIndex runs, because GetImageIndex checks
                    // IsColdStorageRoot to pick image 8.
                    _folder.IsColdStorageRoot = true;
                }

                int imageIndex = GetImageIndex(_folder);
				if (!_folder.IsFile)
				{
					// Folders get three empty sub-items tagged "0" so the column count matches
					// file rows and column sorting reads a numeric tag for them.
					_ListItem.SubItems.Add("").Tag = "0";
					_ListItem.SubItems.Add("").Tag = "0";
					_ListItem.SubItems.Add("").Tag = "0";
				}
				else
				{
					string modificationDate = string.Empty;

					// DateTime.MinValue marks an unknown date. It leaves the date cell blank and
					// gives an empty sort tag.
					if (_folder.ModificationDate > DateTime.MinValue)
					{
						int ClockType = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:EditionMode", Settings.SettingsType.FeaturesSetting));
						// "%H" is the single-specifier form of the custom hour pattern and yields
						// 0 to 23.
						int sHour = Convert.ToInt32(_folder.ModificationDate.ToString("%H").Trim());

						string sAMPM = GHelper.GetResourceString("AM", true);
						// The hour is converted to a 12-hour clock: 0 becomes 12 AM, 12 stays 12
						// PM, and 13 becomes 1 PM, which is padded to "01" below.
						if (sHour == 0)
						{
							sHour = 12;
						}
						else if (sHour >= 12)
						{
							sHour %= 12;
							sAMPM = GHelper.GetResourceString("PM", true);
							if (sHour == 0)
							{
								sHour = 12;
							}
						}

						string day = "";

						int int_day = _folder.ModificationDate.Day;
						if (int_day < 10)
							day = String.Format("0{0}", int_day);
						else
							day = String.Format("{0}", int_day);

						string month = "";

						int int_month = _folder.ModificationDate.Month;
						if (int_month < 10)
							month = String.Format("0{0}", int_month);
						else
							month = String.Format("{0}", int_month);

						string year = String.Format("{0}", _folder.ModificationDate.Year);

						string hour = "";

						if (sHour < 10)
							hour = String.Format("0{0}", sHour);
						else
							hour = String.Format("{0}", sHour);

						string minute = "";

						if (_folder.ModificationDate.Minute < 10)
							minute = String.Format("0{0}", _folder.ModificationDate.Minute);
						else
							minute = String.Format("{0}", _folder.ModificationDate.Minute);

						string second = "";

						if (_folder.ModificationDate.Second < 10)
							second = String.Format("0{0}", _folder.ModificationDate.Second);
						else
							second = String.Format("{0}", _folder.ModificationDate.Second);

						// With ClockType 0, 13:05:09 is rendered as month/day/year followed by
						// "01:05:09 PM". Any other value puts year/month/day first, then the AM/PM
						// text before "01:05:09".
						if (ClockType == 0)
							modificationDate = String.Format("{0}/{1}/{2} {3}:{4}:{5} {6}", month, day, year, hour, minute, second, sAMPM);
						else
							modificationDate = String.Format("{0}/{1}/{2} {3} {4}:{5}:{6}", year, month, day, sAMPM, hour, minute, second);
					}
					else
					{
						modificationDate = "";
					}


					ListViewItem.ListViewSubItem sub = _ListItem.SubItems.Add(modificationDate);
					if (_folder.ModificationDate > DateTime.MinValue)
					{
						// The sort tag is the UTC file time as a string, so sorting does not
						// depend on the display text.
						sub.Tag = _folder.ModificationDate.ToFileTimeUtc().ToString();
					}
					else
					{
						sub.Tag = "";
					}

					// A negative size shows the not-available text, while the tag keeps the raw
					// number for sorting.
					_ListItem.SubItems.Add((_folder.Size >= 0 ? GHelper.SizeFormat(_folder.Size) : GHelper.GetResourceString("IDS_NOT_AVAILABLE", true))).Tag = _folder.Size.ToString();
                    // On non-Mac machines a fourth cell holds the show-versions link. Turning off
                    // UseItemStyleForSubItems lets its Highlight colour and later underline apply
                    // to that cell only.
                    if (!_CurrentMachine.IsMac())
                    { 
					    _ListItem.SubItems.Add(GHelper.GetResourceString("IDS_SHOW_VERSIONS", true));
					    _ListItem.SubItems[3].ForeColor = SystemColors.Highlight;
					    _ListItem.UseItemStyleForSubItems = false;
                    }
				}

				if (_folder.IsDesktop)
				{
					_ListItem.Text = GHelper.GetResourceString("DESKTOP", true);
				}
				else if (_folder.IsDocuments)
				{
					_ListItem.Text = GHelper.GetResourceString("DOCUMENTS", true);
				}
				else if (_folder.IsMusic)
				{
					_ListItem.Text = GHelper.GetResourceString("MUSIC", true);
				}
				else if (_folder.IsPhotos)
				{
					_ListItem.Text = GHelper.GetResourceString("PHOTOS", true);
				}
				else if (_folder.IsVideos)
				{
					_ListItem.Text = GHelper.GetResourceString("VIDEOS", true);
				}
				else if (_folder.IsNetwork)
				{
					_ListItem.Text = GHelper.GetResourceString("NETWORK", true);
				}
				else if (_folder.Name.CompareTo("Cold Storage") == 0)
				{
					_ListItem.Text = GHelper.GetResourceString("COLD_STORAGE", true);
				}
				else if (_CurrentMachine.isMobile()||(_CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone))
				{
					// On mobile machines folder names "1" and "2" are shown as internal and
					// external storage.
					if (_folder.Name.CompareTo("1") == 0)
					{
						_ListItem.Text = GHelper.GetResourceString("IDS_INTERNAL_STORAGE", true);
					}
					else if (_folder.Name.CompareTo("2") == 0)
					{
						_ListItem.Text = GHelper.GetResourceString("IDS_EXTERNAL_STORAGE", true);
					}
					else if (MobilePathPatterns.DocumentsFolder.IsMatch(_CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone ? _folder.FilePath.Remove(0, _folder.FilePath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) + 1) : _folder.FilePath))
					{
						_ListItem.Text = GHelper.GetResourceString("DOCUMENTS", true);
					}
					else if (MobilePathPatterns.MusicFolder.IsMatch(_CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone ? _folder.FilePath.Remove(0, _folder.FilePath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) + 1) : _folder.FilePath))
					{
						_ListItem.Text = GHelper.GetResourceString("MUSIC", true);
					}
					else if (MobilePathPatterns.PhotosFolder.IsMatch(_CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone ? _folder.FilePath.Remove(0, _folder.FilePath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) + 1) : _folder.FilePath))
					{
						_ListItem.Text = GHelper.GetResourceString("PHOTOS", true);
					}
					else if (MobilePathPatterns.VideosFolder.IsMatch(_CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone ? _folder.FilePath.Remove(0, _folder.FilePath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) + 1) : _folder.FilePath))
					{
						_ListItem.Text = GHelper.GetResourceString("VIDEOS", true);
					}
					else
					{
						_ListItem.Text = _folder.Text;      
					}
				}
				else
				{
					_ListItem.Text = _folder.Text;
					
				}

				// Tag keeps the display text, and Name keeps the raw name, which the scroll
				// handler reads.
				_ListItem.Tag = _ListItem.Text;
				_ListItem.Name = _folder.Name;
				_ListItem.ImageIndex = imageIndex;
				_ListItem.CheckState = CheckState.Unchecked;
				_ListItem.ItemPath = _folder.FilePath;
				_ListItem.IsFolder = !_folder.IsFile;
				// IsSpecial is true for well-known folders and for the cold-storage root, but not
				// for mobile folders recognised only by path pattern.
				_ListItem.IsSpecial = _folder.IsDesktop || _folder.IsDocuments || _folder.IsMusic || _folder.IsPhotos || _folder.IsVideos || _folder.IsNetwork || isColdStorageRoot;
				_ListItem.IsColdStorage = _folder.IsColdStorage;
				_ListItem.IsColdStorageRoot = isColdStorageRoot;

				if (_folder.IsDeleted)
				{
					_ListItem.ForeColor = Color.Gray;
				}
				AddItem(_ListItem);
			}
			catch (System.Exception ex)
			{
			}
		}

		/// <summary>
		/// Changing the filter reloads the current folder so deleted entries are added or removed.
		/// </summary>
		private void ckbShowDeleted_CheckedChanged(object sender, EventArgs e)
		{
			_bShowDeleted = ckbShowDeleted.CheckState == CheckState.Checked;
			FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath);
		}


		/// <summary>
		/// Returns the image-list index for the row. The checks are ordered, so the first match
		/// wins: desktop 2, documents 3, photos 4, videos 5, music 6, network 7, cold-storage root
		/// 8, file 1, otherwise folder 0.
		/// </summary>
		private int GetImageIndex(Files file)
		{
			try
			{
				if (file.IsDesktop)
				{
					// desktop
					return 2;
				}
				// Mobile folders match the pattern on the full path. iPhone folders match it after
				// the part up to the first '/' is removed, as in AddItemstoList.
				if (file.IsDocuments || (MobilePathPatterns.DocumentsFolder.IsMatch(file.FilePath) && _CurrentMachine.isMobile()) || (MobilePathPatterns.DocumentsFolder.IsMatch(file.FilePath.Remove(0, file.FilePath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) + 1)) && _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone))
				{
					// documents
					return 3;
				}
				if (file.IsPhotos || (MobilePathPatterns.PhotosFolder.IsMatch(file.FilePath) && _CurrentMachine.isMobile()) || (MobilePathPatterns.PhotosFolder.IsMatch(file.FilePath.Remove(0, file.FilePath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) + 1)) && _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone))
				{
					// photos
					return 4;
				}
				if (file.IsVideos || (MobilePathPatterns.VideosFolder.IsMatch(file.FilePath) && _CurrentMachine.isMobile()) || (MobilePathPatterns.VideosFolder.IsMatch(file.FilePath.Remove(0, file.FilePath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) + 1)) && _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone))
				{
					// videos
					return 5;
				}
				if (file.IsMusic || (MobilePathPatterns.MusicFolder.IsMatch(file.FilePath) && _CurrentMachine.isMobile()) || (MobilePathPatterns.MusicFolder.IsMatch(file.FilePath.Remove(0, file.FilePath.IndexOf(System.IO.Path.AltDirectorySeparatorChar) + 1)) && _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone))
				{
					// music
					return 6;
				}
				if (file.IsNetwork)
				{
					// network
					return 7;
				}
				if (file.IsColdStorageRoot)
				{
					return 8;
				}
				if (file.IsFile)
				{
					// file
					return 1;
				}

				// folder
				return 0;
			}
			catch (System.Exception ex)
			{
				// Any exception falls back to index 8, the same image as the cold-storage root.
				return 8;
			}
		}

		/// <summary>
		/// Loads further rows when the user scrolls near the end. While `wait` is true no new check
		/// runs, and it is cleared only when the end was not reached.
		/// </summary>
		private void myListView1_Scroll(object sender, ScrollEventArgs e)
		{
			try
			{
                if (e.Type == ScrollEventType.EndScroll || e.Type == ScrollEventType.SmallDecrement || e.Type == (ScrollEventType)40 || e.Type == (ScrollEventType)35)
				{
					if (!wait)
					{
						wait = true;
						int height = myListView1.ClientRectangle.Height;
						int width = myListView1.ClientRectangle.Width;
						int currentItem = 0;
						string currentFile = "";
						for (int i = 0; i < myListView1.Items.Count; i++)
						{
							// The chosen row is the first one whose top plus two row heights
							// passes the client height. Outside Details view its left edge plus
							// two widths must also pass the client width.
							if (myListView1.Items[i].Bounds.Y + 2 * (myListView1.Items[i].Bounds.Height) > height)
							{
								if ((myListView1.Items[i].Bounds.X + 2 * (myListView1.Items[i].Bounds.Width)) > width || myListView1.View == View.Details)
								{
									currentItem = i;
									currentFile = myListView1.Items[i].Name.ToString();
									break;
								}
							}
						}

						// If that row is the last one and NextMarker is not empty, the current
						// folder is fetched again with a forced refresh.
						if (currentItem == myListView1.Items.Count - 1)
						{
							if (NextMarker != "")
							{
								SetBrowserWorkingState();
								FetchViewFiles(VisitedDirs[CurrentIndex].ToString(), false, true);
							}
						}
						else
						{
							wait = false;
						}
					}
				}
			}
			catch (System.Exception ex)
			{
			}
		}

		private void lnkSelectAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			for (int i = 0; i < myListView1.Items.Count; i++)
			{
				// ManualCheck is true only while each single Checked assignment runs.
				ManualCheck = true;
				myListView1.Items[i].Checked = true;
				ManualCheck = false;
			}
		}

		private void lnkClearAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			for (int i = 0; i < myListView1.Items.Count; i++)
			{
				ManualCheck = true;
				myListView1.Items[i].Checked = false;
				ManualCheck = false;
			}
		}

		/// <summary>
		/// Gives hover feedback per row. Over the check area the cursor is default and the folder
		/// underline is removed. Within the first column a folder is underlined with a hand cursor.
		/// Over the last column of a file row on non-Mac machines the versions link is underlined.
		/// </summary>
		private void myListView1_MouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				bool hand = false;
				foreach (MyListViewItem item in myListView1.Items)
				{
					if (item.Bounds.Contains(e.Location))
					{
						if (e.X < item.Position.X && e.X > 3)
						{
							// `hand` stops a later row in the same loop from resetting a hand
							// cursor that an earlier row set.
							if (!hand) this.Cursor = System.Windows.Forms.Cursors.Default;
							if (item.IsFolder)
							{
								string font = GHelper.GetFont();
								Font myFont = item.Font;
								if (myFont.Underline)
								{
									item.Font = new Font(myFont.Name, myFont.Size, FontStyle.Regular, myFont.Unit);
								}
							}
						}
						else if (e.X < item.Bounds.Left + myListView1.Columns[0].Width)
						{
							if (item.IsFolder)
							{
								hand = true;
								this.Cursor = System.Windows.Forms.Cursors.Hand;
								string font = GHelper.GetFont();
								Font myFont = item.Font;
								if (!myFont.Underline)
								{
									item.Font = new Font(myFont.Name, myFont.Size, FontStyle.Underline, myFont.Unit);
								}
							}
						}
						else
						{
							if (!_CurrentMachine.IsMac())
							{
								// The versions cell is taken to be the column-3 width ending at
								// the row's right edge, so s is its left boundary.
								int s = item.Bounds.Right - myListView1.Columns[3].Width;
								if (e.X < s + myListView1.Columns[3].Width && e.X > s && !item.IsFolder)
								{
									hand = true;
									this.Cursor = System.Windows.Forms.Cursors.Hand;
									string font = GHelper.GetFont();
									Font myFont = item.SubItems[3].Font;
									if (!myFont.Underline)
									{
										item.SubItems[3].Font = new System.Drawing.Font(myFont.Name, myFont.Size, FontStyle.Underline, myFont.Unit);
									}
								}
							}
						}
					}
					else
					{
						// Rows not under the pointer lose any hover underline: the name for
						// folders, the versions cell for files.
						if (!hand) this.Cursor = System.Windows.Forms.Cursors.Default;
						if (item.IsFolder)
						{
							string font = GHelper.GetFont();
							Font myFont = item.Font;
							if (myFont.Underline)
							{
								item.Font = new Font(myFont.Name, myFont.Size, FontStyle.Regular, myFont.Unit);
							}
						}
						else
						{
							if (!_CurrentMachine.IsMac())
							{
								string font = GHelper.GetFont();
								Font myFont = item.SubItems[3].Font;
								if (myFont.Underline)
								{
									item.SubItems[3].Font = new Font(myFont.Name, myFont.Size, FontStyle.Regular, myFont.Unit);
								}
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
			}
		}

		/// <summary>
		/// Handles clicks on the list. A click in the check area sets StateImageIndex from the
		/// current check state. A click on a folder name opens it. A click on a file's versions
		/// cell opens the Versions dialog.
		/// </summary>
		private void listView1_MouseClick(object sender, MouseEventArgs e)
		{
			try
			{
				ManualCheck = true;
				foreach (MyListViewItem item in myListView1.Items)
				{
					if (item.Bounds.Contains(e.Location))
					{
						if (myListView1.View == System.Windows.Forms.View.LargeIcon)
						{
							// In LargeIcon view the check area is a box 13 pixels wide and from 17
							// to 31 pixels below the item position.
							if (e.Y > (item.Position.Y + 17) && e.Y < (item.Position.Y + 31) && e.X < item.Position.X + 13)
							{
								if (item.CheckState == CheckState.Checked)
								{
									item.StateImageIndex = 1;
								}
								else
								{
									item.StateImageIndex = 0;
								}
							}
							else if (e.X < item.Bounds.Left + myListView1.Columns[0].Width && item.IsFolder)
							{
								FetchViewFiles(item.ItemPath, item.IsColdStorage);
							}
						}
						else if (e.X < item.Position.X && e.X > 3)
						{
							if (item.CheckState == CheckState.Checked)
							{
								item.StateImageIndex = 1;
							}
							else
							{
								item.StateImageIndex = 0;
							}
						}
						else if (e.X < item.Bounds.Left + myListView1.Columns[0].Width)
						{
							if (item.IsFolder)
							{
								FetchViewFiles(item.ItemPath, item.IsColdStorage);
							}
						}
						else
						{
							if (!_CurrentMachine.IsMac())
							{
								int s = item.Bounds.Right - myListView1.Columns[3].Width;
								if (e.X > s && e.X < s + myListView1.Columns[3].Width && !item.IsFolder)
								{
									try
									{
										QuavaNix.Restore.Versions oVersions = new QuavaNix.Restore.Versions(_UserInfo, item.ItemPath, item.IsColdStorage);
										oVersions.StartPosition = FormStartPosition.CenterParent;
										// Accepting a version records the file and version number
										// and then continues the restore through the same handler
										// as the Next button.
										if (oVersions.ShowDialog() == DialogResult.OK)
										{
											IsVersionRestore = true;
											_fileVersion = new FileVersion();
											_fileVersion.SelectedFile = item.ItemPath;
											_fileVersion.VersionNumber = oVersions.SelectedVersion;
											btnRestoreViewNext_Click(this, null);
										}
									}
									catch (System.Exception ex)
									{
										CoreStaticMembers.ologger.LogException(ex.Message, ex);
									}
								}
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
			}
		}

		/// <summary>
		/// Sets visibility on the control's own thread. Only the invoked path also refreshes the
		/// control.
		/// </summary>
		public void setImageVisibilty(Control Control, bool msg)
		{
			if (Control.InvokeRequired)
			{
				Control.Invoke(new MethodInvoker(delegate
				{
					Control.Visible = msg;
					Control.Refresh();
				}));
			}
			else
			{
				Control.Visible = msg;
			}
		}
		
		private delegate void AddItemCallback(Object o);
		/// <summary>
		/// Adds one row on the UI thread and redraws the list after every add.
		/// </summary>
		private void AddItem(Object o)
		{
			if (this.myListView1.InvokeRequired)
			{
				AddItemCallback d = new AddItemCallback(AddItem);
				this.Invoke(d, new object[] { o });
			}
			else
			{
				this.myListView1.Items.Add((MyListViewItem)o);
				this.myListView1.Refresh();
			}
		}
		/// <summary>
		/// Reuses AddItemCallback because its single Object parameter fits, and the argument is
		/// cast to SortOrder.
		/// </summary>
		private void SetSorting(Object o)
		{
			if (this.myListView1.InvokeRequired)
			{
				AddItemCallback d = new AddItemCallback(SetSorting);
				this.Invoke(d, new object[] { o });
			}
			else
			{
				this.myListView1.Sorting = (SortOrder)o;
			}
		}
		private delegate int getCurrentItemCallBack(Object LV);
		/// <summary>
		/// Returns the checked item count, read on the UI thread.
		/// </summary>
		private int GetChechedItems(Object LV)
		{
			if (this.myListView1.InvokeRequired)
			{
				getCurrentItemCallBack d = new getCurrentItemCallBack(GetChechedItems);
				return (int)this.Invoke(d, new object[] { LV });
			}
			else
			{
				return myListView1.CheckedItems.Count;
			}
		}
		private delegate bool getIndeterminedItemCallBack(int Itemscount);
		/// <summary>
		/// Reports whether any row is Indeterminate, read on the UI thread.
		/// </summary>
		private bool GetIndeterminedItems(int Itemscount)
		{
			if (this.myListView1.InvokeRequired)
			{
				getIndeterminedItemCallBack d = new getIndeterminedItemCallBack(GetIndeterminedItems);
				return (bool)this.Invoke(d, new object[] { Itemscount });
			}
			else
			{
				foreach (MyListViewItem Item in myListView1.Items)
				{
					if (Item.CheckState == CheckState.Indeterminate)
					{
						return true;
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Installs the given ListViewItemComparer as the list's sorter on the UI thread.
		/// </summary>
		private void Compare(Object o)
		{
			if (this.myListView1.InvokeRequired)
			{
				AddItemCallback d = new AddItemCallback(Compare);
				this.Invoke(d, new object[] { o });
			}
			else
			{
				this.myListView1.ListViewItemSorter = (ListViewItemComparer)o;
			}
		}

		public void setCheckboxState(CheckBox Control, CheckState msg)
		{
			if (Control.InvokeRequired)
			{
				Control.Invoke(new MethodInvoker(delegate
				{
					Control.CheckState = msg;
				}));
			}
			else
			{
				Control.CheckState = msg;
			}
		}

		private void btnLargeIcons_Click(object sender, EventArgs e)
		{
			this.myListView1.View = View.LargeIcon;
			Point ItemStartPoint = new Point(13, 42);
		}

		private void btnDetails_Click(object sender, EventArgs e)
		{
			this.myListView1.View = View.Details;
			Point ItemStartPoint = new Point(18, 48);
		}

		/// <summary>
		/// Only the first three columns sort, since column 3 holds the versions link. Sorting runs
		/// on a new thread and sort() restores the idle state.
		/// </summary>
		private void ListView1_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			if (e.Column < 3)
			{
				SetBrowserWorkingState();
				Thread thread = new Thread(new ParameterizedThreadStart(sort));
				thread.Start(e);
			}
		}

		/// <summary>
		/// Applies a given column and order directly, using the same sequence as sort() without the
		/// toggle.
		/// </summary>
		private void ForceSort(int column, SortOrder order)
		{
			this.SetSorting(order);
			sorting = this.myListView1.Sorting;
			this.myListView1.Sort();
			sortColumn = column;
			ListViewItemComparer listeneri = new ListViewItemComparer(column, this.myListView1.Sorting);
			this.Compare(listeneri);
			this.SetSorting(SortOrder.None);
		}
		/// <summary>
		/// Clicking a new column sorts ascending, and clicking the same column again flips between
		/// ascending and descending. sortColumn and sorting keep that state between clicks. On
		/// failure the exception is logged and the idle state is still restored.
		/// </summary>
		private void sort(Object o)
		{
			try
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
				ColumnClickEventArgs e = (ColumnClickEventArgs)o;
				if (e.Column != sortColumn)
				{
					sortColumn = e.Column;
					this.SetSorting(SortOrder.Ascending);
					sorting = SortOrder.Ascending;
				}
				else
				{
					if (sorting == SortOrder.Ascending)
					{
						this.SetSorting(SortOrder.Descending);
						sorting = SortOrder.Descending;
					}
					else
					{
						this.SetSorting(SortOrder.Ascending);
						sorting = SortOrder.Ascending;
					}
				}
				// Sort is called through Invoke because the list belongs to the UI thread.
				this.myListView1.Invoke(new MethodInvoker(delegate { this.myListView1.Sort(); }));
				ListViewItemComparer listener = new ListViewItemComparer(e.Column, sorting);
				this.Compare(listener);
				this.SetSorting(SortOrder.None);
				SetBrowserIdleState();
			}
			catch (System.Exception ex)
			{
				CoreStaticMembers.ologger.LogException(ex.Message, ex);
				try { SetBrowserIdleState(); } catch { }
			}
		}
		/// <summary>
		/// Goes up one level by cutting the path at its last '/', so "a/b/c" becomes "a/b" and "a"
		/// becomes the empty root. The cold-storage flag carries over only when the parent is not
		/// the root.
		/// </summary>
		private void btnUP_Click(object sender, EventArgs e)
		{
			string parentPath = string.Empty;
			if (_sCurrentParentPath.LastIndexOf('/') != -1)
			{
				parentPath = _sCurrentParentPath.Remove(_sCurrentParentPath.LastIndexOf('/'));
			}
			SetBrowserWorkingState();
			FetchViewFiles(parentPath, !string.IsNullOrEmpty(parentPath) && _bIsColdStorageCurrentPath);
		}
	}
}
