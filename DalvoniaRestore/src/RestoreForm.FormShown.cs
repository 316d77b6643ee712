/*
 * Runs the restore window's startup. On show, it either resumes a saved cold-storage restore job
 * or sets up the normal wizard. When resuming, it loads the job from XML, checks the alternate
 * destination (prompting to retry), makes sure the download cache folder exists, attaches the
 * worker's progress events and starts populating files from the job database on a background
 * thread. Otherwise it opens the authentication page, the restore-type page or the browse page,
 * depending on stored credentials and the DB backup setting. A remote restore request keeps the
 * form hidden. It also parses coupled extensions, registers mobile folder names and auto-checks a
 * file's coupled partner in the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

using DalvoniaListViewLib;

using ZetaLongPaths;

using static Dalvonia.RestoreManager.MobilePathPatterns;




using LanreNor;

using Dalvonia.CommonTypes;

using static Dalvonia.GetFilesAndFolders;


namespace Dalvonia
{
    public partial class RestoreForm : System.Windows.Forms.Form
    {
        public void RestoreForm_Shown(object sender, EventArgs e)
        {
            // if a previous cold storage job found, we will override the UI and start DB population immediately
            CoreStaticMembers.ologger.LogToFile("Begin load UI");
            // Set true when no old job should be resumed or resuming it failed; it routes control
            // into the normal initialization block further down.
            bool bNoCsActionRequired = false;
            CoreStaticMembers.ologger.LogToFile("IsRemoteRestoreInit: " + IsRemoteRestoreInit.ToString());
            // For a remote request the form switches to the progress page and hides before any
            // other work, so the window is not shown.
            if (IsRemoteRestoreInit)
            {
                GotoPage(Pages.PageProgress);
                this.Visible = false; this.Hide();
            }
            if (ContinueOldCSRestore)
            {
                CoreStaticMembers.ologger.LogToFile("Old CS job found, begin verification process");
                _restoreWorker = new RestoreWorkers();
                // The && short-circuits, so InitCSRestoreJob(false) runs only after the XML info
                // loaded; if either fails, the else branch discards the saved job folder.
                if (_restoreWorker.LoadCSReastoreInfoFromXml() && _restoreWorker.InitCSRestoreJob(false))
                {
                    CoreStaticMembers.ologger.LogToFile("Info and DB were loaded successfully");
                    _restoreWorker.bIsColdStorageRestore = true;

                    // The glacier flag comes from the flags of the machine the saved job refers
                    // to.
                    MachineInfo m = new MachineInfo(_restoreWorker.GetMachineInfo().Flags);
                    if(m.VaultMovedToGlaicer)
                        _restoreWorker.bIsGlacierVault = true;

                    // Starts true so that restores to the original location skip the accessibility
                    // check and continue.
                    bool bIsAlternatLocationAccessible = true;
                    if (_restoreWorker.Options.RL ==  RestoreOptions.RestoreLocation.ALTERNATE_LOCATION)
                    {
                        CoreStaticMembers.ologger.LogToFile("Verifying restore destination accessibility");
                        DialogResult r = DialogResult.Retry;
                        // Repeats while the destination is unreachable and the user picks Retry.
                        // Cancel ends the loop with the flag false. For a system backup no dialog
                        // is shown and the break exits at once with the flag false.
                        do
                        {
                            if (!(new VerifyRestoreRequirements()).IsLocationAccessible(_restoreWorker.Options.sAlternativeLocation, true))
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed to access restore destination");
                                if (!Settings.GetInstance().IsSystemBackup())
                                {
                                    bIsAlternatLocationAccessible = false;
                                    r = GHelper.GMessageBox(string.Format("{0}: \"{1}\"", GHelper.GetResourceString("RESTORE_CANT_ACCESS_DIRECTORY", true), _restoreWorker.Options.sAlternativeLocation), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                                }
                                else
                                {
                                    bIsAlternatLocationAccessible = false;
                                    break;
                                }
                            }
                            else
                                bIsAlternatLocationAccessible = true;
                        } while (!bIsAlternatLocationAccessible && r == DialogResult.Retry); // in case of default location do not ask for retry, just fail silently
                    }

                    // FilesRestore selects whose cache folder is checked: SQLOptions for non-file
                    // restores, Options otherwise. A missing folder is logged and recreated rather
                    // than aborting the job.
                    if (!FilesRestore)
                    {
                        if (!ZlpIOHelper.DirectoryExists(_restoreWorker.SQLOptions.sDownloadCacheFolder))
                        {
                            CoreStaticMembers.ologger.LogError("Download cache location does not exist");
                            CoreStaticMembers.ologger.LogError("Some files might not restore correctly");
                            ZlpIOHelper.CreateDirectory(_restoreWorker.SQLOptions.sDownloadCacheFolder);
                        }
                    }
                    else
                    {
                        if (!ZlpIOHelper.DirectoryExists(_restoreWorker.Options.sDownloadCacheFolder))
                        {
                            CoreStaticMembers.ologger.LogError("Download cache location does not exist");
                            CoreStaticMembers.ologger.LogError("Some files might not restore correctly");
                            ZlpIOHelper.CreateDirectory(_restoreWorker.Options.sDownloadCacheFolder);
                        }
                    }

                    // An unreachable destination drops back to normal initialization; the worker's
                    // events are then never attached.
                    if (!bIsAlternatLocationAccessible)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to initialize old CS job, will revert to default mode");
                        bNoCsActionRequired = true;
                    }
                    else
                    {
                        // Handlers are attached before population starts, so progress and
                        // completion callbacks from the worker reach the form.
                        _restoreWorker.eventWorkerCopyComplete += new RestoreWorkers.WorkerCopyCompleteDelegate(CopyComplete);
                        _restoreWorker.eventWorkerCopyProgress += new RestoreWorkers.WorkerCopyProgressDelegate(CopyProgress);
                        _restoreWorker.eventWorkerXDeltaComplete += new RestoreWorkers.WorkerXDeltaCompleteDelegate(XDeltaComplete);
                        _restoreWorker.eventWorkerCopyChunkComplete += new RestoreWorkers.WorkerCopyChunkCompleteDelegate(CopyChunkComplete);                        
                        // bIsColdStorageRestore was set true earlier in this branch, so the job
                        // database is opened for read/write here before population begins.
                        if (_restoreWorker.bIsColdStorageRestore)
                        {
                            CoreStaticMembers.ologger.LogToFile("Initializing DB for read/write");
                            InitCSDB();
                        }
                        GotoPage(Pages.PageProgress);
                        CoreStaticMembers.ologger.LogToFile("Start populating files from DB");
                        // Population runs on its own thread so the Shown handler returns and the
                        // UI stays responsive; it starts from an empty machine-item dictionary.
                        Thread startPopulation=new Thread(()=>
                        {                            
                            StartPopulation(new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>());
                        });
                        startPopulation.Start();
                    }
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Could not verify CS job integrity");
                    GMessageBox.MsgBox.Show(GHelper.GetResourceString("IDS_ERR_RESTORE_INTEGRITY", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    // On an integrity failure the worker is cleared and the saved job directory is
                    // emptied and deleted, so the same job is not found again on the next start.
                    _restoreWorker.ClearWorker();
                    
                    if (ZlpIOHelper.DirectoryExists(_settingsObj._DalvoniaPaths.CSRestoreJobPath))
                    {
                        PathHelper.EmptyDirectory(_settingsObj._DalvoniaPaths.CSRestoreJobPath);
                        ZlpIOHelper.DeleteDirectory(_settingsObj._DalvoniaPaths.CSRestoreJobPath, false);
                    }
                    ContinueOldCSRestore = false;
                    bNoCsActionRequired = true;
                }
            }

            // Covers a plain start where neither a remote restore nor a resumed job was flagged.
            if (!IsRemoteRestoreInit && !ContinueOldCSRestore)
                bNoCsActionRequired = true;

            if (bNoCsActionRequired)
            {
                CoreStaticMembers.ologger.LogToFile("No or invalid previous CS job found... doing normal initialization");
                // If this is a system backup, exit
                if (Settings.GetInstance().IsSystemBackup() && !IsRemoteRestoreInit)
                {
                    // A system backup without a remote request has nothing to show here, so the
                    // form closes and the handler stops.
                    Close();
                    return;
                }
                pnlSQLRestoreOptions.Visible = false;
                pnlSQLRestore.Visible = false;
                pnlRestoreType.Visible = false;

                // Missing user info, user name or password leads to the authentication page. The
                // back button becomes a "later" button with the cancel image and Tag 1; the other
                // path sets the back image and Tag 0.
                if (_UserInfo == null || string.IsNullOrEmpty(_UserInfo.UserName) || string.IsNullOrEmpty(_UserInfo.Password))
                {
                    btnAuthBack.Image = (Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                    btnAuthBack.Text = GHelper.GetResourceString("ID_LATER", true);
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER", true));
                    btnAuthBack.Tag = 1;
                    SetAuthIdleState();
                    panelBrowse.Visible = false;
                    pnlRestoreType.Visible = false; // self and library
                    panelAuth.Visible = true;
                    GotoPage(Pages.PageAuth);
                }
                else
                {
                    panelAuth.Visible = false;
                    btnAuthBack.Image = (Image)GHelper.GetResourceImage("IMG_BACK", this);
                    btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK", true);
                    RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK", true)); ;
                    btnAuthBack.Tag = 0;

                    // With DB backup enabled the user first chooses a restore type; otherwise the
                    // browse page opens directly and the machine list is loaded.
                    if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                    {
                        pnlRestoreType.Visible = true; panelBrowse.Visible = false;
                        GotoPage(Pages.PageResType);
                    }
                    else
                    {
                        panelBrowse.Visible = true;
                        pnlRestoreType.Visible = false;
                        GotoPage(Pages.PageBrowse);
                        GetMachines();
                    }
                }
            }
            // this is a remote restore request so do not show the UI and process the request directly
            if (IsRemoteRestoreInit)
            {
                // Hides again because normal initialization may have switched pages. The flag is
                // reset so the request is handled once, and the return skips RefreshState.
                GotoPage(Pages.PageProgress);
                this.Hide();
                this.Visible = false;
                IsRemoteRestoreInit = false;
                return;
            }
            RefreshState();
        }
        /// <summary>
        /// Exceptions from loading state or the browse panel are logged and swallowed, so the form
        /// still opens.
        /// </summary>
        private void Form1_Load(object sender, System.EventArgs e)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Form Load Enter");
                LoadFormState();
                LoadBrowsePanel();
                CoreStaticMembers.ologger.LogToFile("Form Load Leave");
            }
            catch (System.Exception ex) { CoreStaticMembers.ologger.LogError("Form Load failed: " + ex.ToString()); }
        }
        /// <summary>
        /// The setting holds groups separated by ';' and extensions within a group separated by
        /// '|'; for example ".doc|.pdf;.jpg|.raw;" gives the groups [".doc", ".pdf"] and [".jpg",
        /// ".raw"]. Trailing separators and spaces are trimmed; the empty TrimStart array trims
        /// leading whitespace. Groups are appended to _coupledExtensions without clearing it first.
        /// </summary>
        private void LoadCoupledExtesnions()
        {
            List<string> coupledExtList = new List<string>(((string)_settingsObj.GetValue("Restore:CoupledExtensions", Settings.SettingsType.FeaturesSetting)).TrimEnd(new char[] { ';', ' ' }).TrimStart(new char[] { }).Split(';'));
            foreach (string coupledExt in coupledExtList)
            {
                List<string> cpldExt = new List<string>(coupledExt.TrimEnd(new char[] { '|', ' ' }).TrimStart(new char[] { }).Split('|'));
                _coupledExtensions.Add(cpldExt);
            }
        }
        /// <summary>
        /// Registers localized display names for each mobile folder ID in the shared
        /// MobileDirectoryNames instance.
        /// </summary>
        private void FillMobilePaths()
        {
            MobileDirectoryNames.Instance().AddName(MobileFolderIDs.INTERNAL_STORAGE, GHelper.GetResourceString("IDS_INTERNAL_STORAGE", true));
            MobileDirectoryNames.Instance().AddName(MobileFolderIDs.EXTERNAL_STORAGE, GHelper.GetResourceString("IDS_EXTERNAL_STORAGE", true));
            MobileDirectoryNames.Instance().AddName(MobileFolderIDs.DOCUMENTS_FOLDER, GHelper.GetResourceString("DOCUMENTS", true));
            MobileDirectoryNames.Instance().AddName(MobileFolderIDs.PICTURES_FOLDER, GHelper.GetResourceString("PHOTOS", true));
            MobileDirectoryNames.Instance().AddName(MobileFolderIDs.MUSIC_FOLDER, GHelper.GetResourceString("MUSIC", true));
            MobileDirectoryNames.Instance().AddName(MobileFolderIDs.VIDEOS_FOLDER, GHelper.GetResourceString("VIDEOS", true));
        }
        private void SetCoupledExtension(string itemName)
        {
            //Coupled Extension
            //1- not manual check
            //2- extension of the file
            //3- coupled extension of that file
            //4- Select item with name = fileName + coupledExtension
            if (string.IsNullOrEmpty(itemName) || !itemName.Contains("."))
                return;

            // find proper coupled extension
            string coupledExt = string.Empty;
            // The extension keeps its dot: "photo.jpg" yields ".jpg", which is compared
            // case-sensitively with CompareTo against each group entry.
            int endOfDotIndex = itemName.LastIndexOf('.');
            string foundedExtension = itemName.Substring(endOfDotIndex, itemName.Length - endOfDotIndex);
            foreach (List<string> cpldExtensions in _coupledExtensions)
            {
                int redirect = -1;
                // redirect ends as the index of the last entry in the group that matches the
                // extension, or -1 if none does.
                for (int i = 0; i < cpldExtensions.Count; ++i)
                {
                    if (foundedExtension.CompareTo(cpldExtensions[i]) == 0)
                        redirect = i;
                }
                if (redirect != -1)
                {
                    // Every other entry of a matching group is assigned in turn, so the result is
                    // the last non-matching entry of the last matching group. For example, with
                    // the group [".jpg", ".raw"] and "a.jpg", redirect is 0 and coupledExt becomes
                    // ".raw". A dot is prefixed if the entry has none.
                    for (int i = 0; i < cpldExtensions.Count; ++i)
                    {
                        if (i != redirect)
                        {
                            coupledExt = cpldExtensions[i];
                            if (!coupledExt.StartsWith("."))
                                coupledExt = string.Format(".{0}", coupledExt);
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(coupledExt))
                return;

            // Swaps the extension for the coupled one ("a.jpg" becomes "a.raw") and looks for an
            // item whose text equals it exactly.
            string coupledItemName = string.Format("{0}{1}", itemName.Remove(endOfDotIndex, itemName.Length - endOfDotIndex), coupledExt);
            for (int i = 0; i < myListView1.Items.Count; ++i)
            {
                MyListViewItem mlvi = (MyListViewItem)myListView1.Items[i];
                if (mlvi.Text.CompareTo(coupledItemName) == 0)
                {
                    // The partner is tagged "Manual", and ManualCheck is raised only while its
                    // Checked state is set, then lowered. Only the first matching item is checked
                    // before returning.
                    mlvi.Tag = "Manual";
                    this.ManualCheck = true;
                    myListView1.Items[i].Checked = true;
                    this.ManualCheck = false;
                    return;
                }
            }
        }
    }
}
