/*
 * Drives the SQL restore options page of RestoreForm: it localizes and re-lays out the controls,
 * applies theme colours, and enables or disables inputs as the tail-log and recovery-state choices
 * change. When Next is clicked, SaveRestoreOptions first builds a new _restoreWorker from the
 * control values. Authentication then runs, either from the saved server file or from the
 * ServerAuthentication dialog, and both paths need that worker's _SQLRestore. The handler then
 * waits for the static DicRestoreCriteria to be filled and validates the chosen folders. It
 * flattens the criteria into one item list and starts population on a separate thread. Worker
 * events (DBRestoreComplete, DBRestorationProgress, DBRestoreError) then report back to the form,
 * and progress is marshalled to the UI thread with Invoke.
 */
using static Dalvonia.GetFilesAndFolders;
using GMessageBox;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Security.Permissions;
using System.Security;
using System.Security.AccessControl;

using LanreNor;
using ZetaLongPaths;

using Dalvonia;

using Dalvonia.CommonTypes;

using Dalvonia.Forms.SQLRunNow;

using QuavaNix;
using Dalvonia.Theme;

using Dalvonia.SQLBackupManager;


namespace Dalvonia
{
    public partial class RestoreForm : Form
    {

        /// <summary>
        /// Fills every caption from GHelper resource strings and then shifts inputs to the right of
        /// their translated labels. Resource text widths differ by language, so the placement is
        /// recomputed after the text is set rather than left at designer positions.
        /// </summary>
        public void initSQLOptionsFormResources()
        {
            lblSQLRestoreOptionsTitle.Text = GHelper.GetResourceString("RESTORE_TITLE"); 
            btnSQLRestoreOptionsDone.Text  = GHelper.GetResourceString("BTN_NEXT");
            btnSQLRestoreOptionsDone.Image = (System.Drawing.Image)GHelper.GetResourceImage("IMG_NEXT", this);
            btnSQLRestoreOptionsBack.Image = (System.Drawing.Image)GHelper.GetResourceImage("IMG_BACK", this);           
            btnSQLRestoreOptionsBack.Text  = GHelper.GetResourceString("BTN_BACK"); 

            // The order RECOVERY, NORECOVERY, STANDBY matters.
            // cmbRecoveryState_SelectedIndexChanged treats index 2 as standby, and
            // SaveRestoreOptions casts the selected index straight to SharedClass.RecoveryState.
            List<string> recoveryStateList = new List<string>();
            recoveryStateList.Add(GHelper.GetResourceString("RECOVERY")); 
            recoveryStateList.Add(GHelper.GetResourceString("NORECOVERY")); 
            recoveryStateList.Add(GHelper.GetResourceString("STANDBY")); 
            cmbRecoveryState.DataSource = recoveryStateList;

            btnBrowseStandbyFile.Text = GHelper.GetResourceString("ALL_SEL"); 
            btnBrowseBackupFile.Text  = GHelper.GetResourceString("ALL_SEL"); 
            lblSQLRestoreOptions.Text = GHelper.GetResourceString("RESTORE_OPTIONS_TITLE"); 
            ckbSQLOverwrite.Text      = GHelper.GetResourceString("OVERWRITE_EXISTING_DATABASE"); 
            ckbSQLPreserve.Text       = GHelper.GetResourceString("PRESERVE_REPLICATION_SETTINGS"); 
            ckbSQLRestrict.Text       = GHelper.GetResourceString("RESTRICT_ACCESS_DB"); 
            lblRecoveryState.Text     = GHelper.GetResourceString("RECOVERY_STATE");
            lblStandby.Text           = GHelper.GetResourceString("STANDBY_FILE"); 
            label1.Text               = GHelper.GetResourceString("RESTORE_OPTION_LONG_MESSAGE"); 
            lblTaillogBackup.Text     = GHelper.GetResourceString("TAIL_LOG_BACKUP"); 
            ckbTaillogRestore.Text    = GHelper.GetResourceString("TAKE_TAIL_LOG_BACKUP"); 
            ckbTaillogNoRecovery.Text = GHelper.GetResourceString("LEAVE_SOURCE_DATABASE"); 
            lblBackupFile.Text        = GHelper.GetResourceString("BACKUP_FILE") + ":"; 
            rbLocalPathRestore.Text   = GHelper.GetResourceString("LOCAL_DRIVE"); 
            lblDLocation.Text         = GHelper.GetResourceString("DOWNLOAD_LOCATION"); 
            rbManualPathRestore.Text  = GHelper.GetResourceString("CHOOSE_PATH"); 
            lblManualPathRestore.Text = GHelper.GetResourceString("TYPE_DOWNLOAD_LCOATION") + ":";
            ckbDeleteAfterRestore.Text= GHelper.GetResourceString("DELETE_BACKUP_FILE");

            //Fix after translation
            int controlsOffest = 2;
            // Each input's Left is placed 2 pixels past its label's Right edge; for example, a
            // label ending at 120 puts the combo at 122. A browse button is placed after its text
            // box has moved, because it reads the box's new Right value.
            cmbRecoveryState       .Left = lblRecoveryState  .Right + controlsOffest;
            txtBoxStandbyFile      .Left = lblStandby        .Right + controlsOffest;
            btnBrowseStandbyFile   .Left = txtBoxStandbyFile .Right + controlsOffest;

            txtBoxBackupFile       .Left = lblBackupFile     .Right + controlsOffest;
            btnBrowseBackupFile    .Left = txtBoxBackupFile  .Right + controlsOffest;

            cmbLocalDrivesRestore  .Left = lblDLocation      .Right + controlsOffest;

            // The manual path box is also aligned to its label's Top, so both share one row after
            // the resize.
            txtManualPathRestore   .Top = lblManualPathRestore.Top;
            txtManualPathRestore   .Left = lblManualPathRestore.Right + controlsOffest;

        }

        /// <summary>
        /// Gives both browse buttons the normal, hover and pressed control colours and colours the
        /// header and footer panels. The FlatAppearance hover and pressed colours only show when a
        /// button uses the flat style.
        /// </summary>
        public void RestoreOptionsLoadColors()
        {
            btnBrowseStandbyFile.BackColor = ThemeLoader.GetColor(ColorIds.DALVONIA_CONTROLS_BACKCOLOR_NORMAL);
            btnBrowseStandbyFile.ForeColor = ThemeLoader.GetColor(ColorIds.DALVONIA_CONTROLS_FORECOLOR_NORMAL);
            btnBrowseStandbyFile.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.DALVONIA_CONTROLS_BACKCOLOR_OVER);
            btnBrowseStandbyFile.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.DALVONIA_CONTROLS_BACKCOLOR_DOWN);

            btnBrowseBackupFile.BackColor = ThemeLoader.GetColor(ColorIds.DALVONIA_CONTROLS_BACKCOLOR_NORMAL);
            btnBrowseBackupFile.ForeColor = ThemeLoader.GetColor(ColorIds.DALVONIA_CONTROLS_FORECOLOR_NORMAL);
            btnBrowseBackupFile.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.DALVONIA_CONTROLS_BACKCOLOR_OVER);
            btnBrowseBackupFile.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.DALVONIA_CONTROLS_BACKCOLOR_DOWN);

            pnlSQLRestoreOptionsHeader.BackColor = ThemeLoader.GetColor(ColorIds.QUAVANIX_FORM_HEADER);
            pnlSQLRestoreOptionsFooter.BackColor = ThemeLoader.GetColor(ColorIds.QUAVANIX_FORM_FOOTER);
        }

        /// <summary>
        /// Returns to the SQL selection page. It unhooks the browser manager's completion and error
        /// handlers built from this form's RetrieveDefaultBackups and BackupTypesError; removing a
        /// handler that is not attached does nothing. ResetOptions then restores the page defaults
        /// for the next visit.
        /// </summary>
        private void btnSQLRestoreOptionsBack_Click(object sender, MouseEventArgs e)      
        {
            rbLocalPathRestore.Checked = true;
            this.sqlbrowserManager.eventListBackuptTypesComplete -= new SQLBrowserManager.BackupTypesListCompleteDelegate(this.RetrieveDefaultBackups);
            this.sqlbrowserManager.eventListBackupTypesError -= new SQLBrowserManager.BackupTypesListErrorDelegeate(this.BackupTypesError);

            ResetOptions();
            
            GotoPage(Pages.PageResSQL);
        }

        /// <summary>
        /// The tail-log choice controls which inputs are live. When checked, the backup folder
        /// input and the no-recovery box are enabled, and no-recovery is ticked. When unchecked,
        /// no-recovery is cleared before it is disabled. An Indeterminate state changes nothing.
        /// btnSQLRestoreOptionsDone_Click uses txtBoxBackupFile.Enabled to decide whether a backup
        /// folder must be supplied and checked.
        /// </summary>
        private void ckbTaillogRestore_CheckStateChanged(object sender, EventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;

            if (checkBox.CheckState == CheckState.Checked)
            {   
                txtBoxBackupFile.Enabled = true;        
                btnBrowseBackupFile.Enabled = true; 
                ckbTaillogNoRecovery.Enabled = true;
                ckbTaillogNoRecovery.CheckState = CheckState.Checked;
            }
            else if (checkBox.CheckState == CheckState.Unchecked)
            {
                txtBoxBackupFile.Enabled = false;
                btnBrowseBackupFile.Enabled = false;
                ckbTaillogNoRecovery.CheckState = CheckState.Unchecked;
                ckbTaillogNoRecovery.Enabled = false;
            }
        }

        /// <summary>
        /// Index 2 is the STANDBY entry added in initSQLOptionsFormResources, and only that entry
        /// enables the standby folder input. btnSQLRestoreOptionsDone_Click validates the standby
        /// folder only while txtBoxStandbyFile is enabled.
        /// </summary>
        private void cmbRecoveryState_SelectedIndexChanged(object sender, EventArgs e)
        {    
            if (((ComboBox)sender).SelectedIndex == 2)
            {
                txtBoxStandbyFile.Enabled = true;
                btnBrowseStandbyFile.Enabled = true;
            }
            else
            {
                txtBoxStandbyFile.Enabled = false;
                btnBrowseStandbyFile.Enabled = false;
            }

        }

        /// <summary>
        /// Opens a folder picker, since IsFolderPicker is set. On OK the path is expanded with
        /// GetWindowsLongPathName and then has its long-path prefix trimmed. On cancel the text box
        /// is left as it was.
        /// </summary>
        private void btnBrowseStandbyFile_Click(object sender, System.EventArgs e)
        {            
            Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog cofd = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            cofd.IsFolderPicker = true;
            if ((Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok == cofd.ShowDialog()))
                txtBoxStandbyFile.Text = PathHelper.TrimLongPathSymbol(PathHelper.GetWindowsLongPathName(cofd.FileName));
           
        }

        /// <summary>
        /// Same folder picker as the standby browse. The result fills the tail-log backup folder
        /// box.
        /// </summary>
        private void btnBrowseBackupFile_Click(object sender, System.EventArgs e)
        {
            Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog cofd = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            cofd.IsFolderPicker = true;
            if ((Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok == cofd.ShowDialog()))
                txtBoxBackupFile.Text = PathHelper.TrimLongPathSymbol(PathHelper.GetWindowsLongPathName(cofd.FileName));
            
        }
       
        /// <summary>
        /// Next handler, which runs on the UI thread. The order is: save options and create the
        /// worker, authenticate, fill the server list, wait for restore criteria, validate folders,
        /// hook worker events, build the item list, start population on a new thread, and show the
        /// progress page. Each failed check shows a message, sets the idle state where applicable,
        /// and returns without starting anything.
        /// </summary>
        void btnSQLRestoreOptionsDone_Click(object sender, EventArgs e)
        {
            bool bAuthDone = false;
            bool bConnectionOK = false;
            
            // A grid row must be selected. Its second cell holds slash-separated text such as
            // "HOST/SQLEXPRESS/Sales": parts 0 and 1 become the server "HOST\SQLEXPRESS" and part
            // 2 is the database name. Text with fewer than three parts makes the array indexing in
            // SaveRestoreOptions throw.
            string[] dbInfo = dgvDatabases.CurrentRow.Cells[1].Value.ToString().Split('/');          

            // The restore can go ahead only for a local drive target or a non-empty typed path;
            // otherwise RESTORE_EMPTY_PATH is shown.
            if (rbLocalPathRestore.Checked || !String.IsNullOrEmpty(txtManualPathRestore.Text))
            {
                // Must run before authentication, because it creates the _restoreWorker whose
                // _SQLRestore both authentication branches use.
                SaveRestoreOptions(dbInfo);

                // This branch runs when no saved authentication file exists, or when its SQL
                // Server credentials fail to connect. It lists local servers and asks the user
                // through the authentication dialog.
                if (!this.VerifyAuthenticationOnDisk())
                {

                    List<string> serverInstances = new List<string>();
                    // If findLocalServers returns null, sqlServerNames keeps its previous value.
                    serverInstances = this.objServer.findLocalServers();              

                    if (serverInstances != null)
                    {
                        this.sqlServerNames = serverInstances.ToArray();
                    }

                    // LoadAuthenticator sets _restoreWorker to null when the dialog is cancelled
                    // or aborted, so a null worker here means the user backed out and the page has
                    // already been switched.
                    this.LoadAuthenticator();
                    if (this._restoreWorker == null)
                        return;

                    bAuthDone = true;
                    
                }
                else
                {
                    // With saved credentials, the server name is rebuilt from the selected row,
                    // replacing the name read from the file, before the progress timer and
                    // connection string use it.
                    this.AuthObj.ServerName = dbInfo[0] + "\\" + dbInfo[1];

                    this._restoreWorker.InitializeProgressTimer(this.AuthObj.ServerName);

                    if (!this._restoreWorker._SQLRestore.BuildConnectionString(this.AuthObj))
                    {
                        CoreStaticMembers.ologger.LogError("Failed creating connection string");
                        return;
                    }

                    bAuthDone = true;
                }

                // Gives DBBackup the current credentials and the "machine\instance" name built
                // from the selected row.
                DBBackup.FillServersList(AuthObj, dbInfo[0] + "\\" + dbInfo[1]);

                 //We can continue oly if the connection to server is made
                SetSQLOptionsBrowserWorkingState();

                // Both authentication branches either return early or set bAuthDone, so execution
                // reaches the criteria wait only after authentication.
                if (bAuthDone)
                {      
                    //connection was made, but the list of BackupTypes is not obtained yet.
                    if (DicRestoreCriteria.Count == 0)
                    {
                        // Removing the handler before adding it keeps exactly one OnTimedEvent
                        // subscription, however many times Next is clicked. The 5000 ms interval
                        // is the wait allowed for the criteria to arrive.
                        aTimer.Elapsed -= new System.Timers.ElapsedEventHandler( OnTimedEvent );
                        aTimer.Elapsed += new System.Timers.ElapsedEventHandler( OnTimedEvent );
                        aTimer.Interval = 5000;
                        aTimer.Enabled = true;

                        //Wait until we got the criteria in the OnTimedEvent()
                        while (DicRestoreCriteria.Count == 0 ) 
                        {
                            // Polls without sleeping until DicRestoreCriteria has entries or
                            // OnTimedEvent turns the timer off. A timer-driven stop with no
                            // criteria ends the click here, after the error message has been
                            // shown.
                            if (aTimer.Enabled == false)
                            {
                                return;
                            }
                        }  
                    }
                    // Reached only when criteria exist, so the folder checks below always run on
                    // this path.
                    bConnectionOK = true;
                }
                else
                {
                    MsgBox.Show(GHelper.GetResourceString("SQL_CONNECTION_ERROR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                    SetSQLOptionsBrowserIdleState();
                    return;
                }
                                
                if (bConnectionOK)
                {    
                     // Apply restore options 
                    string fileNameExt = "";

                    // backup file
                    if (this.txtBoxBackupFile.Enabled)
                    {
                        // This check applies only while the tail-log option is ticked. An empty
                        // box stops with MISSING_BACKUP_FILE and returns the page to the idle
                        // state.
                        if (this.txtBoxBackupFile.Text == "")                        
                        {
                            MsgBox.Show(GHelper.GetResourceString("MISSING_BACKUP_FILE"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                            SetSQLOptionsBrowserIdleState();
                            return;
                        }
                        else
                        {
                            fileNameExt = txtBoxBackupFile.Text;
                            // The folder must exist and must pass the create-and-delete probe in
                            // CheckWriteAccess; otherwise DIRECTORY_ERROR is shown.
                            if (!ZlpIOHelper.DirectoryExists(fileNameExt) || !CheckWriteAccess(fileNameExt))
                            {
                                MsgBox.Show(GHelper.GetResourceString("DIRECTORY_ERROR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                                SetSQLOptionsBrowserIdleState();
                                return;
                            }
                        }                       
                    }
                    // standby file
                    if (this.txtBoxStandbyFile.Enabled)
                    {
                        // Applies only when STANDBY is the selected recovery state; it uses the
                        // same empty, existence and write checks as the backup folder.
                        if (this.txtBoxStandbyFile.Text == "")
                        {
                            MsgBox.Show(GHelper.GetResourceString("MISSING_STANDBY_FILE"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                            SetSQLOptionsBrowserIdleState();
                            return;
                        }
                        else
                        {
                            fileNameExt = txtBoxStandbyFile.Text;
                            if (!ZlpIOHelper.DirectoryExists(fileNameExt) || !CheckWriteAccess(fileNameExt))
                            {
                                MsgBox.Show(GHelper.GetResourceString("DIRECTORY_ERROR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                                SetSQLOptionsBrowserIdleState();
                                return;
                            }
                        }                      
                    }

                    // The write check for the restore target uses the drive combo's displayed Text
                    // when the combo is enabled, and the typed path otherwise. SaveRestoreOptions
                    // builds the actual download folder from the combo's SelectedValue.
                    fileNameExt = this.cmbLocalDrivesRestore.Enabled ? cmbLocalDrivesRestore.Text : txtManualPathRestore.Text;

                    // restore location
                    if (!CheckWriteAccess(fileNameExt))
                    {
                        MsgBox.Show(GHelper.GetResourceString("NO_ACCESS"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                        SetSQLOptionsBrowserIdleState();
                        return;
                    }
                }
                else  //Restore fail
                {
                    // Shows a generic restore error and returns without setting the idle state.
                    MsgBox.Show(GHelper.GetResourceString("RESTORE_OPERATION_ERROR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);                   
                    return;
                }
                     

                // These handlers are attached to the worker that SaveRestoreOptions created during
                // this click, so completion, progress and errors for this run reach this form.
                this._restoreWorker.eventWorkerDBRestoreComplete += new RestoreWorkers.WorkerDBRestoreCompleteDelegate(this.DBRestoreComplete);
                this._restoreWorker.eventWorkerDBRestoreProgress += new RestoreWorkers.WorkerDBRestoreProgressDelegate(this.DBRestorationProgress);
                this._restoreWorker.eventWorkerDBRestoreError += new RestoreWorkers.WorkerDBRestoreErrorDelegate(this.DBRestoreError);
                this._restoreWorker.eventWorkerCopyComplete += new RestoreWorkers.WorkerCopyCompleteDelegate(this.CopyComplete);
                this._restoreWorker.eventWorkerCopyProgress += new RestoreWorkers.WorkerCopyProgressDelegate(this.CopyProgress);


                // populate file backup 
                Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo> filesToPopulate = new Dictionary<string, RestoreWorkers.RestoreMachineSQLItemInfo>();

                // All selections are gathered under one machine entry.
                RestoreWorkers.RestoreMachineSQLItemInfo machineItemInfo = new RestoreWorkers.RestoreMachineSQLItemInfo();              

                List<RestoreWorkers.RestoreSQLItemInfo> lstSQLItems = new List<RestoreWorkers.RestoreSQLItemInfo>();

                // Flattens every TimelineSelection from every key of DicRestoreCriteria into one
                // list. Each item starts with Completed set to false and carries the path, size,
                // hash, file id and backup time of its selection.
                foreach (KeyValuePair<string,List<TimelineSelection>>  pair in RestoreForm.DicRestoreCriteria)
                {                    
                    foreach (TimelineSelection ts in pair.Value)
                    {
                        RestoreWorkers.RestoreSQLItemInfo item = new RestoreWorkers.RestoreSQLItemInfo();
                        item.Path = ts.Path;
                        item.Completed = false;
                        // BackupType is converted to an integer and then cast to
                        // SharedClass.RestorationType, so its numeric value must match that enum's
                        // numbering.
                        item.RestoreType =  (SharedClass.RestorationType)Convert.ToInt32( ts.BackupType);
                        item.FileSize = ts.FileSize;
                        item.MurmerHash = ts.MurmerHash;
                        item.FileID = ts.FileID;
                        item.BackupDate = ts.BackupTime;
                        lstSQLItems.Add(item);
                    }
                }

                machineItemInfo.Items = lstSQLItems;
                               
                // The dictionary is new, so its single entry is keyed by the current user's
                // machine GUID.
                filesToPopulate.Add(this._UserInfo.GUID, machineItemInfo);
                
                // The worker receives the account name, password, machine GUID and flags through
                // SetMachineInfo before population starts.
                MachineInfo currenMachineInfo = new MachineInfo();
                currenMachineInfo.AccountEmail = _UserInfo.UserName; 
                currenMachineInfo.AccountPassWord = _UserInfo.Password; 
                currenMachineInfo.MachineGUID = _UserInfo.GUID;
                currenMachineInfo.Flags = _UserInfo.MachineFlags;
                this._restoreWorker.SetMachineInfo(currenMachineInfo);

                // Population runs on its own thread so the click handler can return. The lambda
                // captures filesToPopulate, which nothing else touches after this point.
                Thread t1 = new Thread(() => 
                { 
                    this.StartSQLPopulation(filesToPopulate);
                });
                t1.Start();


                // The page returns to idle as soon as the thread starts; progress is then shown on
                // the progress page.
                this.SetSQLOptionsBrowserIdleState();


                this.panelRestoreProgress.BringToFront();
                this.GotoPage(Pages.PageProgress);
            }
            else
            {
                // Neither a local drive nor a typed path was provided.
                MsgBox.Show(GHelper.GetResourceString("RESTORE_EMPTY_PATH"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
            }

        }

        /// <summary>
        /// Runs on each Elapsed event of aTimer. It turns the timer off in both branches; in the
        /// empty case it does so only after the message box is closed, so the wait loop in
        /// btnSQLRestoreOptionsDone_Click keeps polling until then. If criteria arrived, the loop
        /// has usually already ended on the count check.
        /// </summary>
        void OnTimedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (DicRestoreCriteria.Count == 0)
            {
                MsgBox.Show(GHelper.GetResourceString("RESTORE_OPERATION_ERROR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                 aTimer.Enabled = false;
            }
            else
               aTimer.Enabled = false;
            
        }     
        
        /// <summary>
        /// Returns true only when two tests pass. First, a Write FileIOPermission for the path must
        /// be a subset of the current AppDomain's permission set. Second, a subfolder must actually
        /// be creatable and removable there. Access and I/O failures return false, while other
        /// exceptions, such as one for a null or malformed path, reach the caller.
        /// </summary>
        private bool CheckWriteAccess(string filename)
        {
            PermissionSet writePermissionSet = new PermissionSet(PermissionState.None);

            // Specify the application files path.
            FileIOPermission writePermission = new
                FileIOPermission(FileIOPermissionAccess.Write,
                filename);

            // Save the permission for the file.
            writePermissionSet.AddPermission(writePermission);

            // Test if writing will be allowed if it were requested.
            // It is not requested when this assembly is not fully trusted.
            if (writePermissionSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
            {
                try
                {
                    // A GUID in "N" format gives a 32-hex-digit folder name that will not match an
                    // existing folder.
                    string probeDir = System.IO.Path.Combine(filename, Guid.NewGuid().ToString("N"));
                    System.IO.Directory.CreateDirectory(probeDir);
                    // The probe folder is empty, so a non-recursive delete removes it.
                    System.IO.Directory.Delete(probeDir, false);
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                catch (System.IO.IOException)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the current control values into a SQLRestoreOptions object and creates a new
        /// RestoreWorkers that holds it. Each call replaces _restoreWorker, so handlers attached to
        /// an earlier worker do not carry over. It also makes sure the download cache folder and
        /// the restore target folder exist.
        /// </summary>
        private void SaveRestoreOptions(string[] _dbInfo)
        {
            SQLRestoreOptions sqlRestoreOptions = new SQLRestoreOptions();

            // Server is "part0\part1" and the database is part 2 of the selected row text split by
            // btnSQLRestoreOptionsDone_Click.
            sqlRestoreOptions.ServerName = _dbInfo[0] + "\\" + _dbInfo[1]; ;
            sqlRestoreOptions.DBName = _dbInfo[2]; ;            
            sqlRestoreOptions.ckbOverWriteDatabase = ckbSQLOverwrite.Checked;             
            sqlRestoreOptions.ckbPreserveReplication = ckbSQLPreserve.Checked;            
            sqlRestoreOptions.ckbRestrictAccess = ckbSQLRestrict.Checked;
            int index = cmbRecoveryState.SelectedIndex;
            // The combo index maps onto SharedClass.RecoveryState by position; with no selection
            // the index is -1 and is cast as is.
            sqlRestoreOptions.RecoveryState = (SharedClass.RecoveryState) index;                  
            sqlRestoreOptions.StandbyFile = this.txtBoxStandbyFile.Text; 
            
            sqlRestoreOptions.ckbTaillogBeforeRestore = this.ckbTaillogRestore.Checked;          
            sqlRestoreOptions.ckbMaintainRestoringState = this.ckbTaillogNoRecovery.Checked;    
            sqlRestoreOptions.BackupFile = this.txtBoxBackupFile.Text; 

            sqlRestoreOptions.ckbDeleteBackup = this.ckbDeleteAfterRestore.Checked;
                       
            // The cache folder is the job folder with a DownloadCache subfolder appended, and it
            // is created if missing.
            sqlRestoreOptions.sDownloadCacheFolder = RestoreForm._settingsObj._DalvoniaPaths.JobFolder;
            sqlRestoreOptions.sDownloadCacheFolder = PathHelper.AddBS(sqlRestoreOptions.sDownloadCacheFolder);
            sqlRestoreOptions.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");
            if (!ZlpIOHelper.DirectoryExists(sqlRestoreOptions.sDownloadCacheFolder))
                ZlpIOHelper.CreateDirectory(sqlRestoreOptions.sDownloadCacheFolder);

            // Name of the folder placed under the chosen drive or path; when branding is on, its
            // product prefix is replaced by the branded product name.
            string RestorePath = "Dalvonia_SQLRestore";
            if (RestoreForm._settingsObj._brandingVars.IsBranded == true)
                RestorePath = RestorePath.Replace("Dalvonia", RestoreForm._settingsObj._brandingVars.ProductName);     
             

            // With a local drive such as "E:\", the result is that drive combined with
            // RestorePath. Otherwise the typed path is used.
            string downloadLoc = null;

            //Restore operation on local drive location
            if (this.cmbLocalDrivesRestore.Enabled == true)
            {
                downloadLoc = ZlpPathHelper.Combine( this.cmbLocalDrivesRestore.SelectedValue.ToString(), RestorePath);
            }
            else if (this.txtManualPathRestore.Enabled == true)
            {
                downloadLoc = ZlpPathHelper.Combine( this.txtManualPathRestore.Text, RestorePath);
            }

            if(! ZlpIOHelper.DirectoryExists( downloadLoc))
            {
                ZlpIOHelper.CreateDirectory(downloadLoc);
            }
            sqlRestoreOptions.DownloadLocation = downloadLoc;
           
            
            // Each call creates a fresh worker and points its DicRestoreDBFiles at the static
            // DicRestoreCriteria.
            this._restoreWorker = new RestoreWorkers();
            this._restoreWorker.SQLOptions = sqlRestoreOptions;
            this._restoreWorker.DicRestoreDBFiles = RestoreForm.DicRestoreCriteria;
            // Marks this worker as a SQL restore, not a file restore.
            this._restoreWorker.IsFilesRestore = false; //assume SQL
                      
        }

        /// <summary>
        /// Puts the page back to its defaults and makes sure the download cache folder exists.
        /// Setting the recovery index and the tail-log CheckState raises the handlers above, which
        /// enable or disable the dependent inputs in step with the explicit assignments. The
        /// RestoreOptions object is used only to build the cache path.
        /// </summary>
        private void ResetOptions()
        {
            txtManualPathRestore.Text = "";
            cmbRecoveryState.SelectedIndex = 0;
            // Selecting index 0 needs at least one entry in the drive combo; an empty combo makes
            // this assignment throw.
            cmbLocalDrivesRestore.SelectedIndex = 0;
            txtBoxStandbyFile.Enabled = false;
            btnBrowseStandbyFile.Enabled = false;
            txtBoxBackupFile.Enabled = true;
            btnBrowseBackupFile.Enabled = true;
            ckbTaillogNoRecovery.Enabled = true;
            ckbTaillogRestore.Enabled = true;
            ckbTaillogNoRecovery.CheckState = CheckState.Checked;
            ckbTaillogRestore.CheckState = CheckState.Checked;

            RestoreOptions options = new RestoreOptions();
            options.sDownloadCacheFolder = RestoreForm._settingsObj._DalvoniaPaths.JobFolder;
            options.sDownloadCacheFolder = PathHelper.AddBS(options.sDownloadCacheFolder);
            options.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");
            if (!ZlpIOHelper.DirectoryExists(options.sDownloadCacheFolder))
                ZlpIOHelper.CreateDirectory(options.sDownloadCacheFolder);

            options = null;
        }

        delegate void SetSQLOptionsBrowserWorkingStateDelegate();
        /// <summary>
        /// Shows the loader panel over the page and disables Next and Back while connection work
        /// runs.
        /// </summary>
        private void SetSQLOptionsBrowserWorkingState()
        {
            if (InvokeRequired)
            {
                // Called from a non-UI thread, the method re-enters itself through Invoke on the
                // form's thread; Invoke blocks until that call finishes.
                _delSetSQLOptionsBrowseWork = new SetSQLOptionsBrowserWorkingStateDelegate(SetSQLOptionsBrowserWorkingState);
                Invoke(_delSetSQLOptionsBrowseWork, null);
                return;
            }

            pnlSQLOptionsLoader.BringToFront();
            pnlSQLOptionsLoader.Visible = true;
            btnSQLRestoreOptionsDone.Enabled = false;
            btnSQLRestoreOptionsBack.Enabled = false;
        }

        delegate void SetSQLOptionsBrowseIdleStateDelegate();
        /// <summary>
        /// Reverses the working state: it hides the loader and re-enables Next and Back, using the
        /// same Invoke re-entry for callers on other threads.
        /// </summary>
        private void SetSQLOptionsBrowserIdleState()
        {
            if (InvokeRequired)
            {
                _delSetSQLOptionsBrowseIdel = new SetSQLOptionsBrowseIdleStateDelegate(SetSQLOptionsBrowserIdleState);
                Invoke(_delSetSQLOptionsBrowseIdel, null);
                return;
            }

            pnlSQLOptionsLoader.Visible = false;
            btnSQLRestoreOptionsDone.Enabled = true;
            btnSQLRestoreOptionsBack.Enabled = true;
        }

        /// <summary>
        /// Shows the authentication dialog only when none is open, and keeps its result in dR. On
        /// OK it copies the chosen authentication into AuthObj, builds the connection string,
        /// starts the progress timer, records the server, and stores the server details in the
        /// authentication file. On Abort or Cancel it drops the worker and returns to the SQL page,
        /// which the caller detects through the null _restoreWorker.
        /// </summary>
        private void LoadAuthenticator()
        {
            if (dlgAuthentication == null)
            {
                dlgAuthentication = new ServerAuthentication(sqlServerNames);
                dlgAuthentication.StartPosition = FormStartPosition.CenterParent;
                dR = dlgAuthentication.ShowDialog();
            }

            if (dR == DialogResult.OK)
            {
                if (dlgAuthentication.Authentication == SharedClass.AuthenticationType.SQLServerAuthentication)
                {
                    AuthObj.AuthType = SharedClass.AuthenticationType.SQLServerAuthentication;
                    AuthObj.Username = dlgAuthentication.Login;
                    AuthObj.Password = dlgAuthentication.Password;
                }
                else
                {
                    AuthObj.AuthType = SharedClass.AuthenticationType.WindowsAuthentication;
                    AuthObj.Username = "";
                    AuthObj.Password = "";
                }

                // If the connection string cannot be built, the dialog is released but
                // _restoreWorker stays set.
                if (!this._restoreWorker._SQLRestore.BuildConnectionString(this.AuthObj))
                {
                    CoreStaticMembers.ologger.LogError("Failed creating connection string");
                    ReleaseAuthenticator();
                    return;
                }

                this._restoreWorker.InitializeProgressTimer(this.AuthObj.ServerName);
    
                // serversAuthDic is cleared first, so it holds only the server just chosen.
                this.serversAuthDic.Clear();
                this.serversAuthDic.Add(dlgAuthentication.Server, this.AuthObj);

               
                //save server data to XML               
                string sAuthFile = Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath;

                // If the loaded document has no root element, a new document with an empty Servers
                // root is used, so vSaveXML always has a root to write under.
                XmlDocument xmlDoc = AuthObj.LoadXMLDocument();

                if (xmlDoc.DocumentElement == null)
                {
                    xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml("<Servers></Servers>");
                }

                AuthObj.vSaveXML(dlgAuthentication.Server, xmlDoc);

                xmlDoc.PreserveWhitespace = true;

                // Written with Settings.SaveSecureFile and the settings' _MK value, the same pair
                // VerifyAuthenticationOnDisk passes to LoadSecureFile to read the file back.
                Settings.SaveSecureFile(sAuthFile, Settings.GetInstance()._MK, xmlDoc.InnerXml);
                
                ReleaseAuthenticator();
            }
            else if (dR == DialogResult.Abort || dR == DialogResult.Cancel)
            {
                ReleaseAuthenticator();
                this._restoreWorker = null;
                this.GotoPage(Pages.PageResSQL);
            }

        }

        /// <summary>
        /// Returns false when the authentication file is missing. Otherwise it loads every Server
        /// element that has children into AuthObj and ServerName, so a later Server element
        /// overwrites an earlier one. Windows authentication returns true without connecting. SQL
        /// Server authentication returns the result of a real connection attempt.
        /// </summary>
        private bool VerifyAuthenticationOnDisk()
        {
            string sAuthFile = Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath;
            
            
            var fiAuth = new ZlpFileInfo(sAuthFile);
            if (fiAuth.Exists)
            {
                string fileData = "";
                Settings.LoadSecureFile(sAuthFile, Settings.GetInstance()._MK, ref fileData);

                // load servers
                XmlDocument xmlDoc = new XmlDocument();
                // LoadXml throws on empty or malformed text, so a file that loads to nothing is
                // not handled here.
                xmlDoc.LoadXml(fileData);

                // browse every Server element from XML
                foreach (XmlNode xmlNode in xmlDoc.DocumentElement.ChildNodes)
                {
                    if (xmlNode.Name == "Server" && xmlNode.HasChildNodes)
                    {
                        // Each Server element needs a Name attribute; without it the Value access
                        // throws.
                        this.ServerName = xmlNode.Attributes["Name"].Value;
                        this.AuthObj.ServerName = xmlNode.Attributes["Name"].Value;
                      
                        // browse every element from a Server from XML
                        foreach (XmlNode node in xmlNode)
                        {
                            if (node.Name == "AuthType")
                            {
                                // Only the exact texts "WindowsAuthentication" and
                                // "SQLServerAuthentication" are recognised. Other text, or a
                                // missing AuthType element, leaves the previous AuthType in place.
                                if (node.InnerText == "WindowsAuthentication")
                                {
                                    this.AuthObj.AuthType = SharedClass.AuthenticationType.WindowsAuthentication;
                                    this.AuthObj.Username = "";
                                    this.AuthObj.Password = "";
                                }
                                else if (node.InnerText == "SQLServerAuthentication")
                                {
                                    this.AuthObj.AuthType = SharedClass.AuthenticationType.SQLServerAuthentication;
                                }
                            }
                            else if (node.Name == "Username")
                            {
                                this.AuthObj.Username = node.InnerText.ToString();
                            }
                            else if (node.Name == "Password")
                            {
                                this.AuthObj.Password = node.InnerText.ToString();
                            }
                        }
                    }
                }


                // Only SQL Server credentials are tested against the server here.
                if (this.AuthObj.AuthType == SharedClass.AuthenticationType.SQLServerAuthentication)
                {
                    if (!this._restoreWorker._SQLRestore.sConnectToServer(this.AuthObj).IsSucceeded)
                        return false;

                    return true;
                }
                else 
                    return true;


            }
            return false;
        }

        /// <summary>
        /// Requires an existing dialog. Resetting dR to None makes the next LoadAuthenticator call
        /// show a new dialog instead of reusing the old result.
        /// </summary>
        private void ReleaseAuthenticator()
        {
            dlgAuthentication.Dispose();
            dlgAuthentication = null;
            dR = System.Windows.Forms.DialogResult.None;
        }



        /// <summary>
        /// Deletes the file only if it exists. An IOException is written to the console and
        /// swallowed; other exceptions reach the caller.
        /// </summary>
        public void vDeleteBkpFile(string sFilePath)
        {
            if (ZlpIOHelper.FileExists(sFilePath))
            {
                try
                {
                    ZlpIOHelper.DeleteFile(sFilePath);
                }
                catch (System.IO.IOException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        //Use for: Restore and Search and restore
        void DBRestoreComplete(ulong fileID, bool bSuccess, string RestoreLocation)
        {
            // Signals _restoreFinishEvent before doing anything else. It then looks up the
            // finished item by id and records a FinishedItems entry keyed by the hash of the
            // item's FilePath. The recorded path prefers the restore location and falls back to
            // FilePath. ErrorCode is NONE in both the success and failure cases.
            _restoreFinishEvent.Signal();           

            RestoreFileInfoItem fileInfoItem = this._restoreWorker.GetItemInRestoreListByID(fileID);
            ulong pathHash = Platform.ComputeHash(fileInfoItem.FilePath);

            RestoreWorkers.FinishedItems result = new RestoreWorkers.FinishedItems();
            result.IsSuccess = bSuccess;
            result.ItemPath = !string.IsNullOrEmpty(fileInfoItem.RestoreLocation) ? fileInfoItem.RestoreLocation : fileInfoItem.FilePath;
            result.ItemPathHash = pathHash;
            result.ErrorCode = LanreNor.RestoreErrors.NONE;

            //Add the result for final display in restore order and in failed restores to the file list
            this._restoreWorker.AddFileToFinishedList(result.ItemPathHash, result);

            // When the delete option is ticked, the file at the RestoreLocation argument is
            // removed after each completion, whether or not it succeeded.
            if(ckbDeleteAfterRestore.Checked)
            {
                vDeleteBkpFile(RestoreLocation);
            }
        }

        /// <summary>
        /// Skips the update when the item has no file path or the form is closing. Otherwise it
        /// wraps the byte counts in a TYPE_RESUME ProgressInfo named after the restore location's
        /// file name.
        /// </summary>
        void DBRestorationProgress(ulong TotalDBProgress, ulong FileSize, ulong fileID)
        {
            RestoreFileInfoItem fileInfoItem = this._restoreWorker.GetItemInRestoreListByID(fileID);

           if (!string.IsNullOrEmpty(fileInfoItem.FilePath) && _bFormClosing == false)
           {
                ProgressInfo pi = new ProgressInfo();
                pi.type = ProgressInfo.ProgressType.TYPE_RESUME;
                pi.fileId = fileID;
                pi.fileName = ZlpPathHelper.GetFileNameFromFilePath(fileInfoItem.RestoreLocation);
                pi.ProgressSizeBytes = TotalDBProgress;
                pi.TotalFileSizeBytes = FileSize;

                ComputeProgressDelegate cpd = new ComputeProgressDelegate(ComputeProgress);
                // The outer array is Invoke's argument list and the inner array is the single
                // object[] parameter passed to ComputeProgress. The worker thread waits until the
                // UI thread has run it.
                this.Invoke(cpd, new object[] { new object[] { pi } });
            }
        }

        /// <summary>
        /// Logs the error code's name through the shared logger; nothing is shown to the user and
        /// nothing is added to the finished list.
        /// </summary>
        void DBRestoreError(ulong SourceFileID, bool bSuccess, RestoreErrors code)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties.Add("ErrorMessage", "Error While Restoring DB : " + code);
            CoreStaticMembers.ologger.LogError(code.ToString());
        }



    }
}
