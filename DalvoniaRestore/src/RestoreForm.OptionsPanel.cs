/*
 * Drives the restore-options page of the restore wizard: it sets the page's defaults and localized
 * text, animates the collapsible replace-options panel, checks restore destinations, and on Next
 * turns the user's choices into a RestoreOptions and a RestoreWorkers before starting population
 * on a new thread. IntializeRestoreOptionsPanel must run before the page is used, because the
 * expand button and the Next handler read the state it sets up (panel Tag, hybrid credential
 * fields, radio and checkbox defaults). On Next, validation runs in a fixed order: the
 * running-thread guard, the version-restore data, the alternate location, the hybrid folder, and
 * then the original drives through IsAllDrivesExist, which calls ValidateOriginalPath and
 * ShowOriginalDestinationRootError. The handler and the population thread share _restoreWorker,
 * _startPopulationThread and _sCurrentParentPath.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DalvoniaListViewLib;
using GenieLog;
using Dalvonia.CommonTypes;
using Dalvonia.HybridBackup;
using Dalvonia.Theme;
using LanreNor;
using ZetaLongPaths;
namespace Dalvonia
{
    public partial class RestoreForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Toggles the replace-options panel by animating its Height over 300 ms with
        /// ease-in-ease-out. The panel's Tag string is the only record of its state. Any Tag other
        /// than "Expanded", including null, counts as collapsed and leads to expansion, so
        /// IntializeRestoreOptionsPanel has to set it first.
        /// </summary>
        private void btnRestoreOptionExpand_Click(object sender, EventArgs e)
        {
            Transitions.Transition tr = new Transitions.Transition(new Transitions.TransitionType_EaseInEaseOut(300));

            if ((string)panelResOptReplaceExpandable.Tag == "Expanded")
            {
                //Collapse \\
                btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceImage("EXPAND_CONTROL", this);
                // The Tag flips before the animation runs, so a second click during the animation
                // already sends it the other way.
                panelResOptReplaceExpandable.Tag = "Collapsed";
                tr.add(panelResOptReplaceExpandable, "Height", 0);
                tr.run();

                // Turning AutoSize off keeps the form from resizing itself to follow the panel's
                // changing height.
                this.AutoSize = false;
            }
            else
            {
                //Expand \\
                btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceImage("COLLAPSE_CONTROL", this);
                panelResOptReplaceExpandable.Tag = "Expanded";

                // The expanded height is a fixed 300 pixels, whatever the panel contains.
                tr.add(panelResOptReplaceExpandable, "Height", 300);

                this.AutoSize = false;

                tr.run();
            }
        }
        /// <summary>
        /// Resets every option to its default: restore to the original location, replace only newer
        /// files, date range off, and hybrid on only when settings enable it with a non-empty
        /// folder. It then applies localized text and layout, so calling it again throws away the
        /// user's earlier choices.
        /// </summary>
        void IntializeRestoreOptionsPanel()
        {
            // The height is set twice. The final value, 0, matches the "Collapsed" Tag and the
            // EXPAND_CONTROL image that btnRestoreOptionExpand_Click expects.
            panelResOptReplaceExpandable.Height = btnRestoreOptionExpand.Height;
            btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceImage("EXPAND_CONTROL", this);
            panelResOptReplaceExpandable.Tag = "Collapsed";
            panelResOptReplaceExpandable.Height = 0;

            //Restore Location

            rbRestoreOriginal.Checked = true;
            rbRestoreAlternateLocation.Checked = false;
            // The alternate-location box and Browse button start disabled. The GRADIENT_TO colour
            // marks a disabled button, the same scheme btnHybridChange uses below.
            txtBoxAlteranteLoc.Enabled = false;
            btnBrowse.Enabled = false;
            btnBrowse.BackColor = ThemeLoader.GetColor(ColorIds.IDC_PANEL_BACKGROUND_GRADIENT_TO);


            //Replace options

            rbNewOnly.Checked = true;
            rbDontReplace.Checked = false;
            rbAlwaysReplace.Checked = false;

            //Restore backup range
            ckbEnableDateRange.Checked = false;
            // Both bounds start checked but disabled, so they take effect only once the range is
            // enabled. In the Next handler an unchecked From becomes DateTime.MinValue and an
            // unchecked To becomes DateTime.MaxValue.
            ckbRangeFrom.Checked = true;
            ckbRangeTo.Checked = true;
            ckbRangeFrom.Enabled = false;
            ckbRangeTo.Enabled = false;
            rdbUseLastBackupDate.Enabled = false;
            rdbUseLastModDate.Enabled = false;

            // Capping MaxDate at the moment of initialization stops either picker from choosing a
            // future date.
            dateTimePickFrom.MaxDate = DateTime.Now;
            dateTimePickTo.MaxDate = DateTime.Now;
            dateTimePickFrom.Enabled = false;
            dateTimePickTo.Enabled = false;

            //Translation

            lblRestoreOptionsTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            LblRestoreOptions.Text = GHelper.GetResourceString("RESTORE_OPTIONS_TITLE");
            lblRestoreLocation.Text = GHelper.GetResourceString("RESTORE_LOCATION_TITLE");
            rbRestoreOriginal.Text = GHelper.GetResourceString("RESTORE_TO_ORG_RB");
            rbRestoreAlternateLocation.Text = GHelper.GetResourceString("RESTORE_TO_ALT_RB");
            btnBrowse.Text = GHelper.GetResourceString("RESTORE_BTN_BROWSE");
            lblReplaceOptions.Text = GHelper.GetResourceString("RESTORE_REPLACE_FILE_OPTIONS_TITLE");
            lblReplaceFileInfo.Text = GHelper.GetResourceString("RESTORE_REPLACE_FILE_OPTIONS_INFO");
            rbNewOnly.Text = GHelper.GetResourceString("RESTORE_REPLACE_NEWER_RB");
            rbDontReplace.Text = GHelper.GetResourceString("RESTORE_DONT_REPLACE_RB");
            rbAlwaysReplace.Text = GHelper.GetResourceString("RESTORE_ALWAYS_REPLACE_RB");

            //Images & Strings
            btnRestoreOptionsBack.Image = (Image)GHelper.GetResourceImage("IMG_BACK", this);
            btnRestoreOptionsBack.Text = GHelper.GetResourceString("BTN_BACK");
            RestoreTip.SetToolTip(btnRestoreOptionsBack, GHelper.GetResourceString("BTN_BACK"));
            btnRestoreOptionsNext.Text = GHelper.GetResourceString("BTN_NEXT");
            RestoreTip.SetToolTip(btnRestoreOptionsNext, GHelper.GetResourceString("BTN_NEXT"));
            btnRestoreOptionsNext.Image = (Image)GHelper.GetResourceImage("IMG_NEXT", this);

            //MultiThread
            ckbMultiThread.Text = GHelper.GetResourceString("IDS_MULTITHREAD_DOWNLOAD");

            lblDateRangeTitle.Text = GHelper.GetResourceString("IDS_RESTORE_RANGE");
            ckbEnableDateRange.Text = GHelper.GetResourceString("IDS_ENABLE_RESTORE_RANGE");
            rdbUseLastBackupDate.Text = GHelper.GetResourceString("IDS_RESTORE_USE_BACKUP_DATE");
            rdbUseLastModDate.Text = GHelper.GetResourceString("IDS_RESTORE_USE_MOD_DATE");
            ckbRangeFrom.Text = GHelper.GetResourceString("FROM");
            ckbRangeTo.Text = GHelper.GetResourceString("TO");

            ckbResOptHybrid.Text = GHelper.GetResourceString("IDS_HYBRID_LOCATION");
            btnHybridChange.Text = GHelper.GetResourceString("LINK_CHANGE");
            // The path box is filled only when hybrid backup is enabled in settings. When it stays
            // empty and the user checks the hybrid box, Next rejects it with
            // IDS_HYBRID_RESTORE_LOCATION_ERROR.
            txtResOptHybridPath.Text = Settings.GetInstance()._Configurations.EnbaleHybridBackup ? Settings.GetInstance()._Configurations.HybridBackupFolder : "";
            // The path box sits between the checkbox and the Change button, 2 px after the
            // checkbox and 4 px before the button. Worked example: checkbox Right 100 and button
            // Left 300 give Left 102, Width 300-100-6 = 194, and right edge 296.
            txtResOptHybridPath.Left = ckbResOptHybrid.Right + 2;
            txtResOptHybridPath.Width = btnHybridChange.Left - ckbResOptHybrid.Right - 6;
            // These credential fields are snapshots of settings taken here. The Next handler uses
            // them to connect to the hybrid path when protection is enabled and the folder isn't
            // reachable.
            sRestoreHybridCredentialsEnabled = Settings.GetInstance()._Configurations.EnabledHybridPasswordProtection;
            sRestoreHybridCredentialsUsername = Settings.GetInstance()._Configurations.HybridPasswordProtectionUserName;
            sRestoreHybridCredentialsPassword = Settings.GetInstance()._Configurations.HybridPasswordProtectionPassword;

            //---------------------------------------------------------------------------------------------------
            ckbResOptHybrid.Checked = false;

            // The checkbox ends up checked only when hybrid backup is enabled and a folder is
            // configured. In every other case it keeps the false set just above.
            if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
            {
                if (string.IsNullOrEmpty(Settings.GetInstance()._Configurations.HybridBackupFolder))
                {
                    ckbResOptHybrid.Checked = false;
                }
                else
                {
                    ckbResOptHybrid.Checked = true;
                }
            }

            // The Change button follows the checkbox: enabled with the GRADIENT_FROM colour, or
            // disabled with GRADIENT_TO.
            btnHybridChange.Enabled = ckbResOptHybrid.Checked;
            btnHybridChange.BackColor = btnHybridChange.Enabled ? ThemeLoader.GetColor(ColorIds.IDC_PANEL_BACKGROUND_GRADIENT_FROM) :
                          ThemeLoader.GetColor(ColorIds.IDC_PANEL_BACKGROUND_GRADIENT_TO);
            //---------------------------------------------------------------------------------------------------
            dateTimePickFrom.Left = ckbRangeFrom.Right + 1;
            // This lays out the date row left to right: From checkbox, its picker 1 px after it, a
            // 20 px gap, then the To checkbox and its picker.
            ckbRangeTo.Left = dateTimePickFrom.Right + 20;
            dateTimePickTo.Left = ckbRangeTo.Right + 1;

            btnBrowse.Top = txtBoxAlteranteLoc.Top;

            LoadOptionsColors();
        }

        /// <summary>
        /// Goes back to the browse page and leaves every option on this page as it was.
        /// </summary>
        private void btnRestoreOptionsBack_Click(object sender, EventArgs e)
        {
            GotoPage(Pages.PageBrowse);
        }

        
        /// <summary>
        /// Delegate with the same signature as ShowOriginalDestinationRootError, so the method can
        /// queue itself onto the UI thread.
        /// </summary>
        private delegate void ShowOriginalDestinationRootErrorDelegate(string RootDrive);
        /// <summary>
        /// Warns that a restore destination can't be reached. Off the UI thread it calls itself
        /// again through Invoke, which blocks the caller until the message box is closed, and the
        /// delegate is created once and cached in _delRootError. On the UI thread the message names
        /// only the path root plus a separator when that string is longer than one character. If
        /// the root comes back empty the string is just the separator, length 1, and the full text
        /// passed in is shown instead.
        /// </summary>
        private void ShowOriginalDestinationRootError(string RootDrive)
        {
            if (this.InvokeRequired)
            {
                if (_delRootError == null)
                {
                    _delRootError = new ShowOriginalDestinationRootErrorDelegate(ShowOriginalDestinationRootError);
                }

                this.Invoke(_delRootError, new object[] { RootDrive });
            }
            else
            {
                string root = ZlpPathHelper.GetPathRoot(RootDrive);
                string sRootDriveValue = root + Path.DirectorySeparatorChar;

                if (!string.IsNullOrEmpty(sRootDriveValue) && sRootDriveValue.Length > 1)
                    RootDrive = sRootDriveValue;

                GHelper.GMessageBox(string.Format(GHelper.GetResourceString("IDS_ERR_RESTORE_DRIVE_NOT_FOUND"), RootDrive),
                GHelper.GetResourceString("APP_TITLE"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1);
            }
        }

        /*
         * Trim NETWORK\\, Storage\\ or Cold Storage\\ from the RemotePath.
         * Determine the local path.
         * Verify that it exist:
         *      if it doesn't and is UNC path, try creating it.
         * return the local path if success or its parent if fail.
         */
        bool ValidateOriginalPath(string RemotePath, out string LocalPath)
        {
            // A leading container name is removed together with the next character, taken as the
            // separator. For example, "Storage\NETWORK\srv\share" becomes "NETWORK\srv\share"
            // after this step and "srv\share" after the NETWORK step. StartsWith here is
            // case-sensitive, so a lowercase prefix is left alone.
            if (RemotePath.StartsWith("Cold Storage"))
            {
                RemotePath = RemotePath.Remove(0, "Cold Storage".Length);
                if (!string.IsNullOrEmpty(RemotePath))
                    RemotePath = RemotePath.Remove(0, 1); //remove the back slash
            }
            else if (RemotePath.StartsWith("Storage"))
            {
                RemotePath = RemotePath.Remove(0, "Storage".Length);
                if (!string.IsNullOrEmpty(RemotePath))
                    RemotePath = RemotePath.Remove(0, 1); //remove the back slash
            }

            // The NETWORK check comes after the storage checks, so it handles network paths with
            // or without a storage prefix.
            if (RemotePath.StartsWith("NETWORK"))
            {
                RemotePath = RemotePath.Remove(0, "NETWORK".Length);
                if (!string.IsNullOrEmpty(RemotePath))
                    RemotePath = RemotePath.Remove(0, 1); //remove the back slash
            }

            // A path that was nothing but container names, for example "NETWORK" alone, leaves
            // nothing to check and passes with an empty LocalPath.
            if (string.IsNullOrEmpty(RemotePath))
            {
                LocalPath = string.Empty;
                return true;
            }
            //----------------------------------------------------------------------------------    
            string lPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(RemotePath);

            // When no local path can be derived the result is false with an empty LocalPath, and
            // callers then show the remote path in the error.
            if (string.IsNullOrEmpty(lPath))
            {
                LocalPath = string.Empty;
                return false;
            }

            // There are three branches: local drive, UNC path, and anything else, which is treated
            // as a mapped drive. On failure, LocalPath receives the part that could not be reached
            // so the error message can name it.
            if (VerifyRestoreRequirements.IsLocalDrive(lPath))
            {
                string root = ZlpPathHelper.GetPathRoot(lPath);
                string LocalDrive = root + Path.DirectorySeparatorChar;

                try
                {
                    // An invalid drive name can make DriveInfo throw. Both a throw and a not-ready
                    // drive report the drive root. A ready drive falls through to the final return
                    // with the full lPath, and the folder itself is never checked.
                    DriveInfo d = new DriveInfo(LocalDrive);
                    if (!d.IsReady)
                    {
                        LocalPath = LocalDrive;
                        return false;
                    }
                }
                catch (Exception)
                {
                    LocalPath = LocalDrive;
                    return false;
                }
            }
            else if (SharedWin32.PathIsUNC(lPath))
            {
                string root = ZlpPathHelper.GetPathRoot(lPath);
                string UNCDriveRoot = root + Path.DirectorySeparatorChar;

                if (string.IsNullOrEmpty(UNCDriveRoot))
                    UNCDriveRoot = lPath;

                // A missing share root is created. If creation throws, the error is logged and the
                // root is reported. A UNC path that exists or is created returns the full lPath at
                // once.
                if (!ZlpIOHelper.DirectoryExists(UNCDriveRoot))
                {
                    try
                    {
                        ZlpIOHelper.CreateDirectory(UNCDriveRoot);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to verify UNC destination: " + UNCDriveRoot, LogActionStatus.Error, LogActionType.Backup);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Error, LogActionType.Backup);
                        LocalPath = UNCDriveRoot;
                        return false;
                    }
                }

                LocalPath = lPath;
                return true;
            }
            else
            {
                //for mapped drive, validate the root directory
                string ParentOrLocalDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(lPath);
                // When no parent directory can be derived from the path, the path itself is
                // checked.
                if (string.IsNullOrEmpty(ParentOrLocalDir))
                {
                    ParentOrLocalDir = lPath;
                }

                try
                {
                    ParentOrLocalDir = PathHelper.AddBS(ParentOrLocalDir);
                    // A failed reconnect and a thrown exception both report the full lPath. The
                    // local-drive and UNC branches report only the root.
                    if (!VerifyRestoreRequirements.TryReconnectDrive(ParentOrLocalDir))
                    {
                        LocalPath = lPath;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + lPath, LogActionStatus.Error, LogActionType.Backup);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Error, LogActionType.Backup);

                    LocalPath = lPath;
                    return false;
                }
            }

            // Reached after a ready local drive or a successful mapped-drive reconnect.
            LocalPath = lPath;
            return true;
        }

        /// <summary>
        /// Checks that every original destination can be reached before restoring in place, and
        /// stops at the first failure, which is reported through ShowOriginalDestinationRootError.
        /// At the top level (_sCurrentParentPath empty) each checked list item is validated on its
        /// own. Inside a folder, the single parent path covers all items.
        /// </summary>
        bool IsAllDrivesExist()
        {
            if (string.IsNullOrEmpty(_sCurrentParentPath))
            {
                foreach (MyListViewItem item in _ThisForm.myListView1.Items)
                {
                    //if this item is not valid, stop restore
                    if (item.CheckState == CheckState.Checked)
                    {
                        string c;
                        // Items whose whole path is a container name ("NETWORK", "Cold Storage" or
                        // "Storage", compared case-insensitively) are skipped without validation.
                        if (string.Compare(item.ItemPath, "NETWORK", true) != 0 &&
                            string.Compare(item.ItemPath, "Cold Storage", true) != 0 &&
                            string.Compare(item.ItemPath, "Storage", true) != 0 &&
                            !ValidateOriginalPath(item.ItemPath, out c))
                        {
                            // Falls back to the item's own path when validation left no local
                            // path, as happens when no local mapping was found.
                            ShowOriginalDestinationRootError(c != null && !string.IsNullOrEmpty(c) ? c : item.ItemPath);
                            return false;
                        }
                    }
                }
            }
            else
            {
                string Lpath = string.Empty;
                //if this item is not valid, stop restore
                if (!ValidateOriginalPath(_sCurrentParentPath, out Lpath))
                {
                    ShowOriginalDestinationRootError(Lpath != null && !string.IsNullOrEmpty(Lpath) ? Lpath : _sCurrentParentPath);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fills the dictionary with this computer's special-folder paths. Each lookup has its own
        /// try, so one failure skips only that entry. Dictionary.Add throws on a duplicate key, so
        /// keys that are already present keep their earlier values and the throw is swallowed.
        /// </summary>
        private void FillCurrentMachinePaths(ref Dictionary<RestoreOptions.MachinePaths, string> Paths)
        {
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.Desktop, Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop));
            }
            catch
            {
            }
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.MyDocuments, Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
            }
            catch
            {
            }
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.MyPictures, Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures));
            }
            catch
            {
            }
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.MyMusic, Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic));
            }
            catch
            {
            }
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.ProgramData, Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData));
            }
            catch
            {
            }
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.ProgramFiles, Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
            }
            catch
            {
            }
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.ProgramFilesX86, Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
            }
            catch
            {
            }
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.WindowsSystem32, Environment.GetFolderPath(System.Environment.SpecialFolder.System));
            }
            catch
            {
            }
            try
            {
                // The return value of SHGetFolderPath is not checked. If the call fails, whatever
                // the buffer holds, possibly an empty string, is still added under MyVideos.
                StringBuilder sb = new StringBuilder(32000);
                int nFolder = 0x000e; // CSIDL_MYVIDEO
                Settings.SHGetFolderPath(IntPtr.Zero, nFolder, IntPtr.Zero, 0, sb);
                string path = sb.ToString();

                Paths.Add(RestoreOptions.MachinePaths.MyVideos, path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finds the hybrid backup folder for a chosen path. The expected folder name is
        /// "_DalvoniaHybrid", or on branded builds "_Hybrid" when the product name is exactly
        /// "Hybrid" and "_&lt;ProductName&gt;Hybrid" otherwise. The path itself is returned when it
        /// doesn't exist or already is that folder. Otherwise the first direct subfolder with that
        /// name is returned, or the input unchanged if none matches. Example: product "Vault" and a
        /// folder E:\Backups containing _VaultHybrid give E:\Backups\_VaultHybrid.
        /// </summary>
        private string UpdateHybridLocation(string currentPath)
        {
            if (!ZlpIOHelper.DirectoryExists(currentPath))
            {
                return currentPath;
            }

            var brandingVars = _settingsObj._brandingVars;
            var hybridFolderName = "_DalvoniaHybrid";
            if (brandingVars.IsBranded)
            {

                // This product-name comparison is case-sensitive, but the folder-name comparisons
                // below ignore case.
                hybridFolderName = string.Compare(brandingVars.ProductName, "Hybrid")==0? "_Hybrid" : string.Format("_{0}Hybrid", brandingVars.ProductName);
            }

            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(currentPath);
            // check if current path is the hybrid folder itself
            if (string.Compare(directory.Name, hybridFolderName, StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                return currentPath;
            }

            // check if a sub directory is the hybrid folder
            foreach (var subDirectory in directory.GetDirectories())
            {
                if (string.Compare(subDirectory.Name, hybridFolderName, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    return subDirectory.FullName;
                }
            }

            return currentPath;
        }


        /// <summary>
        /// Handles Next. It checks inputs in order and returns at the first problem, builds
        /// RestoreOptions and a new RestoreWorkers, collects the checked items, and starts
        /// StartPopulation on a new thread. Returns before the worker is created change nothing.
        /// Returns after it (no checked items, invalid date range) leave a new _restoreWorker in
        /// place and the download cache possibly emptied.
        /// </summary>
        void btnRestoreOptionsNext_Click(object sender, EventArgs e)
        {
            // Under the lock, a click is ignored and only logged while the population thread or
            // the restore thread is still alive. Because && binds tighter than ||, the condition
            // reads as "either thread alive".
            lock (next_click_lock)
            {
                if (_startPopulationThread != null && _startPopulationThread.IsAlive || _startRestoreThread != null && _startRestoreThread.IsAlive)
                {
                    CoreStaticMembers.ologger.LogToFile("Restore thread already running", LogActionStatus.Error, LogActionType.Message);
                    return;
                }

                // A version restore needs _fileVersion and a non-empty SelectedFile. Without them
                // the user is sent back to the browse page, and the error is only logged, with no
                // message box.
                if (IsVersionRestore && _fileVersion == null)
                {
                    CoreStaticMembers.ologger.LogError("Could not restore version, insufficient Data");
                    GotoPage(Pages.PageBrowse);
                    return;
                }

                if (IsVersionRestore && _fileVersion != null && string.IsNullOrEmpty(_fileVersion.SelectedFile))
                {
                    CoreStaticMembers.ologger.LogError("Could not restore version, insufficient Data");
                    GotoPage(Pages.PageBrowse);
                    return;
                }

                if (rbRestoreAlternateLocation.Checked)
                {
                    if (string.IsNullOrEmpty(txtBoxAlteranteLoc.Text))
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_SPICIFY_DESTINATION_ERR"),
                                GHelper.GetResourceString("APP_TITLE"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button1);
                        txtBoxAlteranteLoc.Focus();
                        return;
                    }

                    // A path longer than CoreStaticMembers.MAX_PATH gets the same message as an
                    // empty one, and focus goes back to the box.
                    if (txtBoxAlteranteLoc.Text.Length > CoreStaticMembers.MAX_PATH)
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_SPICIFY_DESTINATION_ERR"),
                                GHelper.GetResourceString("APP_TITLE"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button1);
                        txtBoxAlteranteLoc.Focus();
                        return;
                    }

                    #region Check for write access
                    // The alternate folder must pass IsLocationAccessible before anything else is
                    // built. On failure the user stays on this page.
                    VerifyRestoreRequirements veri = new VerifyRestoreRequirements();

                    if (!veri.IsLocationAccessible(txtBoxAlteranteLoc.Text, true))
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_CANT_ACCESS_DIRECTORY"),
                                GHelper.GetResourceString("APP_TITLE"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning,
                                MessageBoxDefaultButton.Button1);
                        txtBoxAlteranteLoc.Focus();
                        return;
                    }
                    #endregion
                }

                // A checked hybrid box needs a non-empty path that exists. With credential
                // protection on, a missing folder triggers a connection attempt with the stored
                // username and password, and any result other than NOERROR counts as missing. With
                // protection off there is no connection attempt. Every failure shows the same
                // message and leaves the user on this page.
                if (ckbResOptHybrid.Checked)
                {
                    if (!string.IsNullOrEmpty(txtResOptHybridPath.Text))
                    {
                        try
                        {
                            if (sRestoreHybridCredentialsEnabled)
                            {
                                if (!ZlpIOHelper.DirectoryExists(txtResOptHybridPath.Text))
                                {
                                    var result = HybridNetworkLocationsAccess.INSTANCE.ConnectToRemoteNetworkLocation(txtResOptHybridPath.Text, sRestoreHybridCredentialsPassword, sRestoreHybridCredentialsUsername, false);
                                    if (result != NetworkLocationsAccessErrorCodes.NOERROR)
                                    {
                                        throw new Exception("Hybrid directory does not exist");
                                    }
                                }
                            }
                            else if (!ZlpIOHelper.DirectoryExists(txtResOptHybridPath.Text))
                            {
                                throw new Exception("Hybrid directory does not exist");
                            }
                        }
                        catch (Exception)
                        {
                            GHelper.GMessageBox(GHelper.GetResourceString("IDS_HYBRID_RESTORE_LOCATION_ERROR"),
                            GHelper.GetResourceString("APP_TITLE"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1);
                            return;
                        }
                    }
                    else
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("IDS_HYBRID_RESTORE_LOCATION_ERROR"),
                            GHelper.GetResourceString("APP_TITLE"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1);
                        return;
                    }

                }

                // The options object is built only after all input checks above have passed.
                RestoreOptions ro = new RestoreOptions();
                ro.sCurrentViewParentPath = _sCurrentParentPath;

                if (rbRestoreOriginal.Checked)
                {
                    // For an in-place restore, IsAllDrivesExist has already shown the error when
                    // it returns false, so this just stops.
                    if (!IsAllDrivesExist())
                    {
                        return;
                    }

                    ro.RL = RestoreOptions.RestoreLocation.Original;
                }
                else
                {
                    ro.RL = RestoreOptions.RestoreLocation.Alternate;
                    ro.sAlternativeLocation = txtBoxAlteranteLoc.Text;
                    // Only a forward-slash prefix is stripped here, for example "Cold
                    // Storage/Docs/Work" becomes "Docs/Work". The original-location path check
                    // handles the other separator.
                    if (ro.sCurrentViewParentPath.StartsWith("Cold Storage/"))
                        ro.sCurrentViewParentPath = ro.sCurrentViewParentPath.Remove(0, "Cold Storage/".Length);
                }

                // When neither of the first two radio buttons is checked, the default is to
                // replace existing files.
                if (rbNewOnly.Checked)
                    ro.RO = RestoreOptions.ReplaceOptions.NewOnly;
                else if (rbDontReplace.Checked)
                    ro.RO = RestoreOptions.ReplaceOptions.DoNotReplace;
                else
                    ro.RO = RestoreOptions.ReplaceOptions.ReplaceExisting;

                // The download cache is a DownloadCache folder inside BackupCacheDirectory, joined
                // with PathHelper.AddBS at each step.
                ro.sDownloadCacheFolder = _settingsObj._DalvoniaPaths.BackupCacheDirectory;
                ro.sDownloadCacheFolder = PathHelper.AddBS(ro.sDownloadCacheFolder);
                ro.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");
                // sAlternativeLocation takes the textbox text again here, so it holds that text
                // for both location modes.
                ro.sAlternativeLocation = txtBoxAlteranteLoc.Text;

                if (ckbResOptHybrid.Checked)
                {
                    // The hybrid path is resolved to its hybrid subfolder where one exists, and
                    // any '/' is replaced with the platform separator.
                    ro.sHybridLocation = UpdateHybridLocation(txtResOptHybridPath.Text);
                    ro.sHybridLocation = ro.sHybridLocation.Replace('/', Path.DirectorySeparatorChar);
                }

                ro.sRestoreHybrid = ckbResOptHybrid.Checked;

                ro.IsMobile = _CurrentMachine.isMobile();
                ro.IsGCloud = _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.GCloud;

                // The cache folder is created if missing and then emptied, except when
                // ContinueOldCSRestore is set, in which case its current contents stay.
                if (!ZlpIOHelper.DirectoryExists(ro.sDownloadCacheFolder))
                {
                    ZlpIOHelper.CreateDirectory(ro.sDownloadCacheFolder);
                }
                if (!ContinueOldCSRestore)
                {
                    PathHelper.EmptyDirectory(ro.sDownloadCacheFolder);
                }
                // Each click that gets this far replaces _restoreWorker, and the four event
                // handlers below are attached to the new instance only.
                _restoreWorker = new RestoreWorkers();
                _restoreWorker.Options = ro;

                MachineInfo mi = new MachineInfo();
                mi.AccountEmail = _UserInfo.UserName;
                mi.AccountPassWord = _UserInfo.Password;
                mi.MachineGUID = _UserInfo.GUID;
                mi.Flags = _UserInfo.MachineFlags;

                // A new Settings instance loads the online settings for this account and machine
                // before the worker receives the same machine info.
                Settings.CreateNewInstance().LoadOnlineSettings(mi.AccountEmail, mi.AccountPassWord, mi.MachineGUID, "", "", "", "");

                _restoreWorker.SetMachineInfo(mi);

                _restoreWorker.TempServer = _UserInfo.Server;
                _restoreWorker.eventWorkerCopyComplete += new RestoreWorkers.WorkerCopyCompleteDelegate(CopyComplete);
                _restoreWorker.eventWorkerCopyProgress += new RestoreWorkers.WorkerCopyProgressDelegate(CopyProgress);
                _restoreWorker.eventWorkerXDeltaComplete += new RestoreWorkers.WorkerXDeltaCompleteDelegate(XDeltaComplete);
                _restoreWorker.eventWorkerCopyChunkComplete += new RestoreWorkers.WorkerCopyChunkCompleteDelegate(CopyChunkComplete);

                // The custom encryption password is passed only for encrypted accounts; otherwise
                // the worker's defaults are left as they are.
                if (_UserInfo.IsEncrypted)
                {
                    _restoreWorker.IsCustomEncrypted = true;
                    _restoreWorker.EncryptionPassword = _UserInfo.EncryptionPassword;
                }

                _restoreWorker.bRestoreDeletedFiles = (ckbShowDeleted.CheckState == CheckState.Checked ? true : false);
                _restoreWorker.IsMobile = _CurrentMachine.isMobile();
                _restoreWorker.IsGCloud = _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.GCloud;

                // This check runs after the worker exists. In a normal restore with nothing
                // checked, the user is sent back to browse and then shown the message.
                if (!_ThisForm.IsAnyItemCheckedInView() && !IsVersionRestore)
                {
                    GotoPage(Pages.PageBrowse);
                    GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED"),
                        GHelper.GetResourceString("APP_TITLE"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button1);

                    return;
                }

                // This computer's folders and the source machine's folders go into separate
                // dictionaries. Source entries whose key is already present are skipped by the
                // empty catch.
                FillCurrentMachinePaths(ref _restoreWorker.Options.CurrentMachinePaths);
                foreach (var path in _CurrentMachine.MachinePaths)
                {
                    try
                    {
                        _restoreWorker.Options.RestoreMachinePaths.Add(path.Key, path.Value);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Keyed by machine GUID, with only the current machine's entry created. Every
                // selected item is added under it.
                Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> filesToPopulate = new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();

                filesToPopulate[_UserInfo.GUID] = new RestoreWorkers.RestoreMachineItemInfo();
                filesToPopulate[_UserInfo.GUID].MachineFlags = _UserInfo.MachineFlags;

                if (!IsVersionRestore)
                {
                    foreach (MyListViewItem item in _ThisForm.myListView1.Items)
                    {
                        if (item.CheckState == CheckState.Checked)
                        {
                            // The status test passes only when all three flags (Failed, Paused and
                            // Resumed) are set: masking with their union must give back the whole
                            // union. A status with Failed and Paused but not Resumed fails the
                            // test. A Cold Storage or Storage prefix is enough on its own.
                            if (item.ItemPath.StartsWith("Cold Storage") ||
                                item.ItemPath.StartsWith("Storage") ||
                                (((int)_CurrentMachine.MachineStatus) & ((int)MachineInfo.CSMachineStates.Failed|
                                (int)MachineInfo.CSMachineStates.Paused | 
                                (int)MachineInfo.CSMachineStates.Resumed)) == ((int)MachineInfo.CSMachineStates.Failed |
                                (int)MachineInfo.CSMachineStates.Paused |
                                (int)MachineInfo.CSMachineStates.Resumed))
                            {
                                _restoreWorker.bIsColdStorageRestore = true;
                            }

                            // The Glacier flag depends only on the machine's flags, so it gives
                            // the same result for every item. When set, it also forces a
                            // cold-storage restore.
                            MachineInfo tempMachineInfo = new MachineInfo(_CurrentMachine.MachineFlags);

                            //check if machine is moved to enterprise
                            if (tempMachineInfo.VaultMovedToGlaicer)
                            {
                                _restoreWorker.bIsGlacierVault = true;
                                _restoreWorker.bIsColdStorageRestore = true;
                            }

                            try
                            {
                                // Ordinary items carry Version -1. A version restore passes the
                                // chosen version number instead. A failed add is swallowed and the
                                // item is skipped.
                                filesToPopulate[_UserInfo.GUID].Items.Add(new RestoreWorkers.RestoreItemInfo { Path = item.ItemPath, Folder = item.IsFolder, Version = -1 });
                            }
                            catch { }
                        }
                    }

                    // An unchecked bound becomes DateTime.MinValue or DateTime.MaxValue, so only
                    // the checked side limits the range. With only To checked, the range runs from
                    // MinValue to the To date. An end earlier than the start is rejected, and in
                    // that case no thread is started.
                    if (ckbEnableDateRange.Checked)
                    {
                        _restoreWorker.EnableDateRange = true;
                        _restoreWorker.DateRangeStart = ckbRangeFrom.Checked ? dateTimePickFrom.Value : DateTime.MinValue;
                        _restoreWorker.DateRangeEnd = ckbRangeTo.Checked ? dateTimePickTo.Value : DateTime.MaxValue;

                        if (_restoreWorker.DateRangeEnd < _restoreWorker.DateRangeStart)
                        {
                            GHelper.GMessageBox(GHelper.GetResourceString("IDS_DATE_RANGE_INVALID"),
                                    GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.None,
                                    MessageBoxDefaultButton.Button1);
                            return;
                        }

                        // Filtering uses the last backup date only when that radio button is
                        // checked; otherwise, including when neither is checked, it uses the
                        // modification date.
                        _restoreWorker.DateRangeOption = rdbUseLastBackupDate.Checked ? RestoreWorkers.DateRangeOptions.LastBackupDate : RestoreWorkers.DateRangeOptions.LastModificationDate;
                    }

                    // The multithread choice is applied only to normal restores. Version restores
                    // keep the worker's default.
                    _restoreWorker.MultiThreadedDownload = ckbMultiThread.Checked;
                }
                else
                {
                    // Same cold-storage test as for list items (path prefix or all three status
                    // flags), applied to the selected version's file.
                    if (_fileVersion.SelectedFile.StartsWith("Cold Storage") || _fileVersion.SelectedFile.StartsWith("Storage") || (((int)_CurrentMachine.MachineStatus) & ((int)MachineInfo.CSMachineStates.Failed |
                                (int)MachineInfo.CSMachineStates.Paused |
                                (int)MachineInfo.CSMachineStates.Resumed)) == ((int)MachineInfo.CSMachineStates.Failed |
                                (int)MachineInfo.CSMachineStates.Paused |
                                (int)MachineInfo.CSMachineStates.Resumed))
                    {
                        _restoreWorker.bIsColdStorageRestore = true;
                    }

                    MachineInfo tempMachineInfo = new MachineInfo(_CurrentMachine.MachineFlags);

                    //check if machine is moved to enterprise
                    if (tempMachineInfo.VaultMovedToGlaicer)
                    {
                        _restoreWorker.bIsGlacierVault = true;
                        _restoreWorker.bIsColdStorageRestore = true;
                    }

                    // A version restore sends exactly one non-folder item, the selected file with
                    // its version number.
                    _restoreWorker.IsVersionRestore = true;
                    _restoreWorker.FileVersion = _fileVersion.VersionNumber;
                    filesToPopulate[_UserInfo.GUID].Items.Add(new RestoreWorkers.RestoreItemInfo { Path = _fileVersion.SelectedFile, Folder = false, Version = _fileVersion.VersionNumber });
                }

                if (filesToPopulate.Count == 0)
                {
                    GotoPage(Pages.PageBrowse);
                    return;
                }

                // Cold-storage restores open their restore database before the population thread
                // starts.
                if (_restoreWorker.bIsColdStorageRestore)
                {
                    InitCSDB();
                }

                // The page switches to progress first. StartPopulation then runs on a new thread
                // with the captured filesToPopulate, and the thread is stored so the guard at the
                // top can refuse a second start.
                GotoPage(Pages.PageProgress);

                _startPopulationThread = new Thread(() => StartPopulation(filesToPopulate));
                _startPopulationThread.Start();
            }
        }

        /// <summary>
        /// Starts a new cold-storage restore job unless ContinueOldCSRestore is set, in which case
        /// the existing one is opened, and then opens its writers. Both failures are only logged,
        /// and the caller goes on regardless.
        /// </summary>
        private void InitCSDB()
        {
            if (!_restoreWorker.InitCSRestoreJob(!ContinueOldCSRestore))
            {
                CoreStaticMembers.ologger.LogError("Failed to create or open CS restore DB");
            }

            if (!_restoreWorker.InitCSRestoreDBForWriting())
            {
                CoreStaticMembers.ologger.LogError("Failed to open data base writers");
            }
        }

        /// <summary>
        /// Opens a folder picker that starts in the current alternate location when one has been
        /// typed. The chosen folder is converted to its long path name with the long-path symbol
        /// trimmed, and an empty result keeps the previous text.
        /// </summary>
        void btnBrowse_Click(object sender, EventArgs e)
        {
            CommonOpenFileDialog dlg = new CommonOpenFileDialog();
            dlg.IsFolderPicker = true;
            dlg.Title = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");

            if (!string.IsNullOrEmpty(txtBoxAlteranteLoc.Text))
                dlg.InitialDirectory = txtBoxAlteranteLoc.Text;

            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                if (!string.IsNullOrEmpty(PathHelper.TrimLongPathSymbol(PathHelper.GetWindowsLongPathName(dlg.FileName))))
                    txtBoxAlteranteLoc.Text = PathHelper.TrimLongPathSymbol(PathHelper.GetWindowsLongPathName(dlg.FileName));
            }
            dlg.Dispose();
        }
    }

}
