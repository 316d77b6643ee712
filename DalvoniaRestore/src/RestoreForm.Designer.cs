namespace Dalvonia
{
    partial class RestoreForm
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RestoreForm));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle11 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle12 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle13 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle14 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle15 = new System.Windows.Forms.DataGridViewCellStyle();
            this.CheckStates = new System.Windows.Forms.ImageList(this.components);
            this.MachinesCBox = new System.Windows.Forms.ComboBox();
            this.panelAuth = new System.Windows.Forms.Panel();
            this.pnlAuthHeader = new System.Windows.Forms.Panel();
            this.ColorBandAuth = new System.Windows.Forms.Panel();
            this.lblRestoreTitleAuth = new System.Windows.Forms.Label();
            this.pnlSocialMediaRestore = new System.Windows.Forms.Panel();
            this.btnGoogleSignin = new System.Windows.Forms.Button();
            this.btnFacebook = new System.Windows.Forms.Button();
            this.lblSocialMediaRestore = new System.Windows.Forms.Label();
            this.panelAuthControls = new System.Windows.Forms.Panel();
            this.lnkForgetPasswordRestore = new System.Windows.Forms.LinkLabel();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblUserName = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.ImgSignInLoaderRestore = new System.Windows.Forms.PictureBox();
            this.btnLogin = new System.Windows.Forms.Button();
            this.pnlAuthFooter = new System.Windows.Forms.Panel();
            this.btnAuthBack = new System.Windows.Forms.Button();
            this.lblSignIn = new System.Windows.Forms.Label();
            this.panelOptions = new System.Windows.Forms.Panel();
            this.panel19 = new System.Windows.Forms.Panel();
            this.txtResOptHybridPath = new System.Windows.Forms.TextBox();
            this.rdbUseLastBackupDate = new System.Windows.Forms.RadioButton();
            this.rdbUseLastModDate = new System.Windows.Forms.RadioButton();
            this.ckbResOptHybrid = new System.Windows.Forms.CheckBox();
            this.btnHybridChange = new System.Windows.Forms.Button();
            this.ckbMultiThread = new System.Windows.Forms.CheckBox();
            this.ckbRangeTo = new System.Windows.Forms.CheckBox();
            this.ckbRangeFrom = new System.Windows.Forms.CheckBox();
            this.dateTimePickTo = new System.Windows.Forms.DateTimePicker();
            this.dateTimePickFrom = new System.Windows.Forms.DateTimePicker();
            this.ckbEnableDateRange = new System.Windows.Forms.CheckBox();
            this.lblDateRangeTitle = new System.Windows.Forms.Label();
            this.btnRestoreOptionExpand = new System.Windows.Forms.Button();
            this.pnlOptionsHeader = new System.Windows.Forms.Panel();
            this.lblRestoreOptionsTitle = new System.Windows.Forms.Label();
            this.pnlOptionsAccent = new System.Windows.Forms.Panel();
            this.pnlOptionsFooter = new System.Windows.Forms.Panel();
            this.btnRestoreOptionsBack = new System.Windows.Forms.Button();
            this.btnRestoreOptionsNext = new System.Windows.Forms.Button();
            this.panelRestoreOptionsLocation = new System.Windows.Forms.Panel();
            this.lblRestoreLocation = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.txtBoxAlteranteLoc = new System.Windows.Forms.TextBox();
            this.rbRestoreOriginal = new System.Windows.Forms.RadioButton();
            this.rbRestoreAlternateLocation = new System.Windows.Forms.RadioButton();
            this.lblReplaceOptions = new System.Windows.Forms.Label();
            this.panelResOptReplaceExpandable = new System.Windows.Forms.Panel();
            this.rbAlwaysReplace = new System.Windows.Forms.RadioButton();
            this.rbDontReplace = new System.Windows.Forms.RadioButton();
            this.rbNewOnly = new System.Windows.Forms.RadioButton();
            this.lblReplaceFileInfo = new System.Windows.Forms.Label();
            this.LblRestoreOptions = new System.Windows.Forms.Label();
            this.panelBrowse = new System.Windows.Forms.Panel();
            this.pnlSettingsLoader = new System.Windows.Forms.Panel();
            this.panel13 = new System.Windows.Forms.Panel();
            this.ImgLoader = new System.Windows.Forms.PictureBox();
            this.ckbShowDeleted = new System.Windows.Forms.CheckBox();
            this.pnlNavContainer = new System.Windows.Forms.Panel();
            this.pnlLeft = new System.Windows.Forms.Panel();
            this.imgLeftCrumb = new System.Windows.Forms.PictureBox();
            this.pnlRight = new System.Windows.Forms.Panel();
            this.ImgRightBar = new System.Windows.Forms.PictureBox();
            this.panelNavServer = new System.Windows.Forms.Panel();
            this.lnkClearAll = new System.Windows.Forms.LinkLabel();
            this.lnkSelectAll = new System.Windows.Forms.LinkLabel();
            this.lblNoItems = new System.Windows.Forms.Label();
            this.lblComputerName = new System.Windows.Forms.Label();
            this.btnSignInDiff = new System.Windows.Forms.Button();
            this.pnlBrowseFooter = new System.Windows.Forms.Panel();
            this.btnBrowserClose = new System.Windows.Forms.Button();
            this.btnRestoreViewNext = new System.Windows.Forms.Button();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.pnlBrowseHeader = new System.Windows.Forms.Panel();
            this.lblRestoreTitleBrowse = new System.Windows.Forms.Label();
            this.pnlBrowseAccent = new System.Windows.Forms.Panel();
            this.myListView1 = new DalvoniaListViewLib.MyListView();
            this._Name = new System.Windows.Forms.ColumnHeader();
            this.Date = new System.Windows.Forms.ColumnHeader();
            this._Size = new System.Windows.Forms.ColumnHeader();
            this._versions = new System.Windows.Forms.ColumnHeader();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.panelRestoreProgress = new System.Windows.Forms.Panel();
            this.ImgRunningLoader = new System.Windows.Forms.PictureBox();
            this.panel9 = new System.Windows.Forms.Panel();
            this.lblFailedCount = new System.Windows.Forms.Label();
            this.lblFailedCountTitle = new System.Windows.Forms.Label();
            this.lblRestoreSpeed = new System.Windows.Forms.Label();
            this.lblRestoreSpeedTitle = new System.Windows.Forms.Label();
            this.lblRestoreSize = new System.Windows.Forms.Label();
            this.lblRestoreSizeTitle = new System.Windows.Forms.Label();
            this.lblRestoredFilesCount = new System.Windows.Forms.Label();
            this.lblRestoredCountTitle = new System.Windows.Forms.Label();
            this.lblFileNameStatus = new System.Windows.Forms.Label();
            this.pnlProgressFooter = new System.Windows.Forms.Panel();
            this.btnAbortRestore = new System.Windows.Forms.Button();
            this.panelProgressContainer = new System.Windows.Forms.Panel();
            this.panelProgressBarInner = new System.Windows.Forms.Panel();
            this.lblRestoreProgress = new Dalvonia.TransparentLabel();
            this.panelProgressBar = new System.Windows.Forms.Panel();
            this.lblRestoreStatusTitle = new System.Windows.Forms.Label();
            this.pnlProgressHeader = new System.Windows.Forms.Panel();
            this.lblPanelProgressRestoreTitle = new System.Windows.Forms.Label();
            this.pnlProgressAccent = new System.Windows.Forms.Panel();
            this.panelRestoreFinished = new System.Windows.Forms.Panel();
            this.panel14 = new System.Windows.Forms.Panel();
            this.btnShowLog = new System.Windows.Forms.Button();
            this.lblRestoreFinishedFailed = new System.Windows.Forms.Label();
            this.lblRestoreFinishedFailedTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedSpeed = new System.Windows.Forms.Label();
            this.lblRestoreFinishedSpeedTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedSize = new System.Windows.Forms.Label();
            this.lblRestoreFinishedSizeTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedRestored = new System.Windows.Forms.Label();
            this.lblRestoreFinishedRestoredTitle = new System.Windows.Forms.Label();
            this.lblRestoreFinishedState = new System.Windows.Forms.Label();
            this.lblRestoreFinishedStatusTitle = new System.Windows.Forms.Label();
            this.pnlFinishFooter = new System.Windows.Forms.Panel();
            this.btnFinish = new System.Windows.Forms.Button();
            this.panel18 = new System.Windows.Forms.Panel();
            this.panalFinishProgBarContainer = new System.Windows.Forms.Panel();
            this.lblFinishProgressPercent = new Dalvonia.TransparentLabel();
            this.panelFinishProgBar = new System.Windows.Forms.Panel();
            this.pnlFinishHeader = new System.Windows.Forms.Panel();
            this.lblRestoreFinishedPanelTitle = new System.Windows.Forms.Label();
            this.pnlFinishAccent = new System.Windows.Forms.Panel();
            this.RestoreTip = new System.Windows.Forms.ToolTip(this.components);
            this.btnRefresh2 = new System.Windows.Forms.Button();
            this.pnlRestoreType = new System.Windows.Forms.Panel();
            this.lblOR = new System.Windows.Forms.Label();
            this.btnRestoreTypeSQL = new System.Windows.Forms.Button();
            this.btnRestoreTypeFiles = new System.Windows.Forms.Button();
            this.lblRestoreType = new System.Windows.Forms.Label();
            this.pnlRestoreTypeFooter = new System.Windows.Forms.Panel();
            this.btnRestoreTypeClose = new System.Windows.Forms.Button();
            this.pnlRestoreTypeHeader = new System.Windows.Forms.Panel();
            this.ColorBandRestoreType = new System.Windows.Forms.Panel();
            this.lblRestoreTypeTitle = new System.Windows.Forms.Label();
            this.pnlSQLRestore = new System.Windows.Forms.Panel();
            this.pnlSQLRestoreHeader = new System.Windows.Forms.Panel();
            this.lblSQLRestoreTitle = new System.Windows.Forms.Label();
            this.ColorBandSQLRestore = new System.Windows.Forms.Panel();
            this.pnlSQLLoader = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.imgSQLLoader = new System.Windows.Forms.PictureBox();
            this.lblPCName = new System.Windows.Forms.Label();
            this.cmbMachines = new System.Windows.Forms.ComboBox();
            this.lblSQLDBTitle = new System.Windows.Forms.TextBox();
            this.dgvDatabases = new System.Windows.Forms.DataGridView();
            this.Select = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.DatabaseName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.LastBackup = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SelectedTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Timeline = new System.Windows.Forms.DataGridViewLinkColumn();
            this.JobID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Index = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.pnlSQLRestoreFooter = new System.Windows.Forms.Panel();
            this.btnSQLRestoreBack = new System.Windows.Forms.Button();
            this.btnSQLRestoreNext = new System.Windows.Forms.Button();
            this.pnlSQLRestoreOptions = new System.Windows.Forms.Panel();
            this.pnlSQLRestoreOptionsHeader = new System.Windows.Forms.Panel();
            this.ColorBandSQLRestoreOptions = new System.Windows.Forms.Panel();
            this.lblSQLRestoreOptionsTitle = new System.Windows.Forms.Label();
            this.rbManualPathRestore = new System.Windows.Forms.RadioButton();
            this.rbLocalPathRestore = new System.Windows.Forms.RadioButton();
            this.lblManualPathRestore = new System.Windows.Forms.Label();
            this.txtManualPathRestore = new System.Windows.Forms.TextBox();
            this.pnlSQLOptionsLoader = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.cmbLocalDrivesRestore = new System.Windows.Forms.ComboBox();
            this.ckbDeleteAfterRestore = new System.Windows.Forms.CheckBox();
            this.lblSeparator = new System.Windows.Forms.Label();
            this.lblDLocation = new System.Windows.Forms.Label();
            this.btnBrowseBackupFile = new System.Windows.Forms.Button();
            this.txtBoxBackupFile = new System.Windows.Forms.TextBox();
            this.lblBackupFile = new System.Windows.Forms.Label();
            this.ckbTaillogNoRecovery = new System.Windows.Forms.CheckBox();
            this.ckbTaillogRestore = new System.Windows.Forms.CheckBox();
            this.lblTaillogBackup = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.btnBrowseStandbyFile = new System.Windows.Forms.Button();
            this.txtBoxStandbyFile = new System.Windows.Forms.TextBox();
            this.lblStandby = new System.Windows.Forms.Label();
            this.cmbRecoveryState = new System.Windows.Forms.ComboBox();
            this.lblRecoveryState = new System.Windows.Forms.Label();
            this.ckbSQLRestrict = new System.Windows.Forms.CheckBox();
            this.ckbSQLPreserve = new System.Windows.Forms.CheckBox();
            this.ckbSQLOverwrite = new System.Windows.Forms.CheckBox();
            this.lblSQLRestoreOptions = new System.Windows.Forms.Label();
            this.pnlSQLRestoreOptionsFooter = new System.Windows.Forms.Panel();
            this.btnSQLRestoreOptionsBack = new System.Windows.Forms.Button();
            this.btnSQLRestoreOptionsDone = new System.Windows.Forms.Button();
            this.panelAuth.SuspendLayout();
            this.pnlAuthHeader.SuspendLayout();
            this.pnlSocialMediaRestore.SuspendLayout();
            this.panelAuthControls.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgSignInLoaderRestore)).BeginInit();
            this.pnlAuthFooter.SuspendLayout();
            this.panelOptions.SuspendLayout();
            this.panel19.SuspendLayout();
            this.pnlOptionsHeader.SuspendLayout();
            this.pnlOptionsFooter.SuspendLayout();
            this.panelRestoreOptionsLocation.SuspendLayout();
            this.panelResOptReplaceExpandable.SuspendLayout();
            this.panelBrowse.SuspendLayout();
            this.pnlSettingsLoader.SuspendLayout();
            this.panel13.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgLoader)).BeginInit();
            this.pnlNavContainer.SuspendLayout();
            this.pnlLeft.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgLeftCrumb)).BeginInit();
            this.pnlRight.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgRightBar)).BeginInit();
            this.pnlBrowseFooter.SuspendLayout();
            this.pnlBrowseHeader.SuspendLayout();
            this.panelRestoreProgress.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgRunningLoader)).BeginInit();
            this.panel9.SuspendLayout();
            this.pnlProgressFooter.SuspendLayout();
            this.panelProgressContainer.SuspendLayout();
            this.panelProgressBarInner.SuspendLayout();
            this.pnlProgressHeader.SuspendLayout();
            this.panelRestoreFinished.SuspendLayout();
            this.panel14.SuspendLayout();
            this.pnlFinishFooter.SuspendLayout();
            this.panel18.SuspendLayout();
            this.panalFinishProgBarContainer.SuspendLayout();
            this.pnlFinishHeader.SuspendLayout();
            this.pnlRestoreType.SuspendLayout();
            this.pnlRestoreTypeFooter.SuspendLayout();
            this.pnlRestoreTypeHeader.SuspendLayout();
            this.pnlSQLRestore.SuspendLayout();
            this.pnlSQLRestoreHeader.SuspendLayout();
            this.pnlSQLLoader.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgSQLLoader)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDatabases)).BeginInit();
            this.pnlSQLRestoreFooter.SuspendLayout();
            this.pnlSQLRestoreOptions.SuspendLayout();
            this.pnlSQLRestoreOptionsHeader.SuspendLayout();
            this.pnlSQLOptionsLoader.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pnlSQLRestoreOptionsFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // CheckStates
            // 
            this.CheckStates.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("CheckStates.ImageStream")));
            this.CheckStates.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // MachinesCBox
            // 
            this.MachinesCBox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.MachinesCBox.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.MachinesCBox.Cursor = System.Windows.Forms.Cursors.Hand;
            this.MachinesCBox.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MachinesCBox.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.MachinesCBox.FormattingEnabled = true;
            this.MachinesCBox.Location = new System.Drawing.Point(170, 85);
            this.MachinesCBox.Name = "MachinesCBox";
            this.MachinesCBox.Size = new System.Drawing.Size(326, 24);
            this.MachinesCBox.TabIndex = 0;
            this.MachinesCBox.SelectedValueChanged += new System.EventHandler(this.MachineSelectionChanged);
            // 
            // panelAuth
            // 
            this.panelAuth.BackColor = System.Drawing.Color.White;
            this.panelAuth.Controls.Add(this.pnlAuthHeader);
            this.panelAuth.Controls.Add(this.pnlSocialMediaRestore);
            this.panelAuth.Controls.Add(this.panelAuthControls);
            this.panelAuth.Controls.Add(this.pnlAuthFooter);
            this.panelAuth.Controls.Add(this.lblSignIn);
            this.panelAuth.ForeColor = System.Drawing.Color.White;
            this.panelAuth.Location = new System.Drawing.Point(152, 8);
            this.panelAuth.MaximumSize = new System.Drawing.Size(850, 650);
            this.panelAuth.MinimumSize = new System.Drawing.Size(850, 650);
            this.panelAuth.Name = "panelAuth";
            this.panelAuth.Size = new System.Drawing.Size(850, 650);
            this.panelAuth.TabIndex = 22;
            // 
            // pnlAuthHeader
            // 
            this.pnlAuthHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlAuthHeader.Controls.Add(this.ColorBandAuth);
            this.pnlAuthHeader.Controls.Add(this.lblRestoreTitleAuth);
            this.pnlAuthHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlAuthHeader.Name = "pnlAuthHeader";
            this.pnlAuthHeader.Size = new System.Drawing.Size(850, 70);
            this.pnlAuthHeader.TabIndex = 34;
            // 
            // ColorBandAuth
            // 
            this.ColorBandAuth.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.ColorBandAuth.Location = new System.Drawing.Point(0, 60);
            this.ColorBandAuth.Name = "ColorBandAuth";
            this.ColorBandAuth.Size = new System.Drawing.Size(850, 10);
            this.ColorBandAuth.TabIndex = 36;
            // 
            // lblRestoreTitleAuth
            // 
            this.lblRestoreTitleAuth.AutoSize = true;
            this.lblRestoreTitleAuth.BackColor = System.Drawing.Color.Transparent;
            this.lblRestoreTitleAuth.Font = new System.Drawing.Font("Arial", 16F);
            this.lblRestoreTitleAuth.ForeColor = System.Drawing.Color.White;
            this.lblRestoreTitleAuth.Location = new System.Drawing.Point(12, 21);
            this.lblRestoreTitleAuth.Name = "lblRestoreTitleAuth";
            this.lblRestoreTitleAuth.Size = new System.Drawing.Size(89, 25);
            this.lblRestoreTitleAuth.TabIndex = 1;
            this.lblRestoreTitleAuth.Text = "Restore";
            this.lblRestoreTitleAuth.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlSocialMediaRestore
            // 
            this.pnlSocialMediaRestore.Controls.Add(this.btnGoogleSignin);
            this.pnlSocialMediaRestore.Controls.Add(this.btnFacebook);
            this.pnlSocialMediaRestore.Controls.Add(this.lblSocialMediaRestore);
            this.pnlSocialMediaRestore.Location = new System.Drawing.Point(188, 395);
            this.pnlSocialMediaRestore.Name = "pnlSocialMediaRestore";
            this.pnlSocialMediaRestore.Size = new System.Drawing.Size(482, 84);
            this.pnlSocialMediaRestore.TabIndex = 78;
            // 
            // btnGoogleSignin
            // 
            this.btnGoogleSignin.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(243)))), ((int)(((byte)(66)))), ((int)(((byte)(53)))));
            this.btnGoogleSignin.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnGoogleSignin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnGoogleSignin.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnGoogleSignin.ForeColor = System.Drawing.Color.White;
            this.btnGoogleSignin.Image = ((System.Drawing.Image)(resources.GetObject("btnGoogleSignin.Image")));
            this.btnGoogleSignin.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnGoogleSignin.Location = new System.Drawing.Point(248, 44);
            this.btnGoogleSignin.Name = "btnGoogleSignin";
            this.btnGoogleSignin.Size = new System.Drawing.Size(235, 35);
            this.btnGoogleSignin.TabIndex = 36;
            this.btnGoogleSignin.Text = "GOOGLE+";
            this.btnGoogleSignin.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnGoogleSignin.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnGoogleSignin.UseVisualStyleBackColor = false;
            this.btnGoogleSignin.Click += new System.EventHandler(this.btnGoogleSignin_Click);
            // 
            // btnFacebook
            // 
            this.btnFacebook.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(59)))), ((int)(((byte)(89)))), ((int)(((byte)(152)))));
            this.btnFacebook.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnFacebook.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnFacebook.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.btnFacebook.ForeColor = System.Drawing.Color.White;
            this.btnFacebook.Image = ((System.Drawing.Image)(resources.GetObject("btnFacebook.Image")));
            this.btnFacebook.ImageAlign = System.Drawing.ContentAlignment.TopRight;
            this.btnFacebook.Location = new System.Drawing.Point(3, 44);
            this.btnFacebook.Name = "btnFacebook";
            this.btnFacebook.Size = new System.Drawing.Size(235, 35);
            this.btnFacebook.TabIndex = 35;
            this.btnFacebook.Text = "FACEBOOK";
            this.btnFacebook.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnFacebook.UseVisualStyleBackColor = false;
            this.btnFacebook.Click += new System.EventHandler(this.btnFacebook_Click);
            // 
            // lblSocialMediaRestore
            // 
            this.lblSocialMediaRestore.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblSocialMediaRestore.Font = new System.Drawing.Font("Arial", 15.75F);
            this.lblSocialMediaRestore.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(71)))), ((int)(((byte)(71)))), ((int)(((byte)(71)))));
            this.lblSocialMediaRestore.Location = new System.Drawing.Point(0, 0);
            this.lblSocialMediaRestore.Name = "lblSocialMediaRestore";
            this.lblSocialMediaRestore.Size = new System.Drawing.Size(482, 35);
            this.lblSocialMediaRestore.TabIndex = 37;
            this.lblSocialMediaRestore.Text = "or sign in to your account using";
            this.lblSocialMediaRestore.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panelAuthControls
            // 
            this.panelAuthControls.Controls.Add(this.lnkForgetPasswordRestore);
            this.panelAuthControls.Controls.Add(this.txtPassword);
            this.panelAuthControls.Controls.Add(this.lblUserName);
            this.panelAuthControls.Controls.Add(this.txtUserName);
            this.panelAuthControls.Controls.Add(this.lblPassword);
            this.panelAuthControls.Controls.Add(this.ImgSignInLoaderRestore);
            this.panelAuthControls.Controls.Add(this.btnLogin);
            this.panelAuthControls.Location = new System.Drawing.Point(185, 170);
            this.panelAuthControls.Name = "panelAuthControls";
            this.panelAuthControls.Size = new System.Drawing.Size(503, 226);
            this.panelAuthControls.TabIndex = 0;
            // 
            // lnkForgetPasswordRestore
            // 
            this.lnkForgetPasswordRestore.ActiveLinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.lnkForgetPasswordRestore.AutoSize = true;
            this.lnkForgetPasswordRestore.Font = new System.Drawing.Font("Arial", 10F);
            this.lnkForgetPasswordRestore.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkForgetPasswordRestore.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.lnkForgetPasswordRestore.Location = new System.Drawing.Point(1, 137);
            this.lnkForgetPasswordRestore.Name = "lnkForgetPasswordRestore";
            this.lnkForgetPasswordRestore.Size = new System.Drawing.Size(122, 16);
            this.lnkForgetPasswordRestore.TabIndex = 76;
            this.lnkForgetPasswordRestore.TabStop = true;
            this.lnkForgetPasswordRestore.Text = "Forgot password?";
            this.lnkForgetPasswordRestore.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lnkForgetPasswordRestore.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkForgetPasswordRestore_LinkClicked);
            // 
            // txtPassword
            // 
            this.txtPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtPassword.Font = new System.Drawing.Font("Arial", 10F);
            this.txtPassword.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.txtPassword.ImeMode = System.Windows.Forms.ImeMode.Disable;
            this.txtPassword.Location = new System.Drawing.Point(3, 108);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(480, 23);
            this.txtPassword.TabIndex = 1;
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Method_KeyDown);
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Font = new System.Drawing.Font("Arial", 14F);
            this.lblUserName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblUserName.Location = new System.Drawing.Point(3, 4);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(57, 22);
            this.lblUserName.TabIndex = 26;
            this.lblUserName.Text = "Email";
            // 
            // txtUserName
            // 
            this.txtUserName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtUserName.Font = new System.Drawing.Font("Arial", 10F);
            this.txtUserName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.txtUserName.ImeMode = System.Windows.Forms.ImeMode.Disable;
            this.txtUserName.Location = new System.Drawing.Point(3, 35);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(480, 23);
            this.txtUserName.TabIndex = 0;
            this.txtUserName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Method_KeyDown);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Font = new System.Drawing.Font("Arial", 14F);
            this.lblPassword.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblPassword.Location = new System.Drawing.Point(3, 77);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(94, 22);
            this.lblPassword.TabIndex = 28;
            this.lblPassword.Text = "Password";
            // 
            // ImgSignInLoaderRestore
            // 
            this.ImgSignInLoaderRestore.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.ImgSignInLoaderRestore.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ImgSignInLoaderRestore.Image = ((System.Drawing.Image)(resources.GetObject("ImgSignInLoaderRestore.Image")));
            this.ImgSignInLoaderRestore.Location = new System.Drawing.Point(318, 185);
            this.ImgSignInLoaderRestore.Name = "ImgSignInLoaderRestore";
            this.ImgSignInLoaderRestore.Size = new System.Drawing.Size(26, 26);
            this.ImgSignInLoaderRestore.TabIndex = 37;
            this.ImgSignInLoaderRestore.TabStop = false;
            this.ImgSignInLoaderRestore.Click += new System.EventHandler(this.btnLogin_Click);
            // 
            // btnLogin
            // 
            this.btnLogin.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnLogin.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnLogin.FlatAppearance.BorderSize = 0;
            this.btnLogin.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnLogin.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnLogin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnLogin.Font = new System.Drawing.Font("Arial", 10F);
            this.btnLogin.ForeColor = System.Drawing.Color.White;
            this.btnLogin.Location = new System.Drawing.Point(3, 180);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new System.Drawing.Size(480, 35);
            this.btnLogin.TabIndex = 2;
            this.btnLogin.Text = "Signin";
            this.btnLogin.UseVisualStyleBackColor = false;
            this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
            // 
            // pnlAuthFooter
            // 
            this.pnlAuthFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.pnlAuthFooter.Controls.Add(this.btnAuthBack);
            this.pnlAuthFooter.Location = new System.Drawing.Point(0, 600);
            this.pnlAuthFooter.Name = "pnlAuthFooter";
            this.pnlAuthFooter.Size = new System.Drawing.Size(850, 50);
            this.pnlAuthFooter.TabIndex = 33;
            // 
            // btnAuthBack
            // 
            this.btnAuthBack.BackColor = System.Drawing.Color.Transparent;
            this.btnAuthBack.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnAuthBack.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnAuthBack.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnAuthBack.FlatAppearance.BorderSize = 0;
            this.btnAuthBack.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnAuthBack.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnAuthBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAuthBack.Font = new System.Drawing.Font("Arial", 13F);
            this.btnAuthBack.ForeColor = System.Drawing.Color.White;
            this.btnAuthBack.Image = ((System.Drawing.Image)(resources.GetObject("btnAuthBack.Image")));
            this.btnAuthBack.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnAuthBack.Location = new System.Drawing.Point(0, 0);
            this.btnAuthBack.Name = "btnAuthBack";
            this.btnAuthBack.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.btnAuthBack.Size = new System.Drawing.Size(200, 50);
            this.btnAuthBack.TabIndex = 1;
            this.btnAuthBack.Text = "Close";
            this.btnAuthBack.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnAuthBack.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnAuthBack.UseVisualStyleBackColor = false;
            this.btnAuthBack.Visible = false;
            this.btnAuthBack.Click += new System.EventHandler(this.btnAuthBack_Click);
            // 
            // lblSignIn
            // 
            this.lblSignIn.AutoSize = true;
            this.lblSignIn.Font = new System.Drawing.Font("Arial", 14F);
            this.lblSignIn.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblSignIn.Location = new System.Drawing.Point(353, 119);
            this.lblSignIn.Name = "lblSignIn";
            this.lblSignIn.Size = new System.Drawing.Size(140, 22);
            this.lblSignIn.TabIndex = 30;
            this.lblSignIn.Text = "Sign in to Dalvonia";
            // 
            // panelOptions
            // 
            this.panelOptions.BackColor = System.Drawing.Color.White;
            this.panelOptions.Controls.Add(this.panel19);
            this.panelOptions.Controls.Add(this.btnRestoreOptionExpand);
            this.panelOptions.Controls.Add(this.pnlOptionsHeader);
            this.panelOptions.Controls.Add(this.pnlOptionsFooter);
            this.panelOptions.Controls.Add(this.panelRestoreOptionsLocation);
            this.panelOptions.Controls.Add(this.lblReplaceOptions);
            this.panelOptions.Controls.Add(this.panelResOptReplaceExpandable);
            this.panelOptions.Controls.Add(this.LblRestoreOptions);
            this.panelOptions.ForeColor = System.Drawing.Color.White;
            this.panelOptions.Location = new System.Drawing.Point(550, 16);
            this.panelOptions.MaximumSize = new System.Drawing.Size(850, 650);
            this.panelOptions.MinimumSize = new System.Drawing.Size(850, 650);
            this.panelOptions.Name = "panelOptions";
            this.panelOptions.Size = new System.Drawing.Size(850, 650);
            this.panelOptions.TabIndex = 1;
            // 
            // panel19
            // 
            this.panel19.Controls.Add(this.txtResOptHybridPath);
            this.panel19.Controls.Add(this.rdbUseLastBackupDate);
            this.panel19.Controls.Add(this.rdbUseLastModDate);
            this.panel19.Controls.Add(this.ckbResOptHybrid);
            this.panel19.Controls.Add(this.btnHybridChange);
            this.panel19.Controls.Add(this.ckbMultiThread);
            this.panel19.Controls.Add(this.ckbRangeTo);
            this.panel19.Controls.Add(this.ckbRangeFrom);
            this.panel19.Controls.Add(this.dateTimePickTo);
            this.panel19.Controls.Add(this.dateTimePickFrom);
            this.panel19.Controls.Add(this.ckbEnableDateRange);
            this.panel19.Controls.Add(this.lblDateRangeTitle);
            this.panel19.Location = new System.Drawing.Point(32, 208);
            this.panel19.Name = "panel19";
            this.panel19.Size = new System.Drawing.Size(815, 214);
            this.panel19.TabIndex = 81;
            // 
            // txtResOptHybridPath
            // 
            this.txtResOptHybridPath.Enabled = false;
            this.txtResOptHybridPath.Location = new System.Drawing.Point(157, 40);
            this.txtResOptHybridPath.Name = "txtResOptHybridPath";
            this.txtResOptHybridPath.Size = new System.Drawing.Size(451, 20);
            this.txtResOptHybridPath.TabIndex = 93;
            // 
            // rdbUseLastBackupDate
            // 
            this.rdbUseLastBackupDate.AutoSize = true;
            this.rdbUseLastBackupDate.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rdbUseLastBackupDate.Font = new System.Drawing.Font("Arial", 10F);
            this.rdbUseLastBackupDate.ForeColor = System.Drawing.Color.Black;
            this.rdbUseLastBackupDate.Location = new System.Drawing.Point(79, 154);
            this.rdbUseLastBackupDate.Margin = new System.Windows.Forms.Padding(2);
            this.rdbUseLastBackupDate.Name = "rdbUseLastBackupDate";
            this.rdbUseLastBackupDate.Size = new System.Drawing.Size(132, 20);
            this.rdbUseLastBackupDate.TabIndex = 92;
            this.rdbUseLastBackupDate.Text = "Use backup date";
            this.rdbUseLastBackupDate.UseVisualStyleBackColor = true;
            this.rdbUseLastBackupDate.CheckedChanged += new System.EventHandler(this.rdbUseLastBackupDate_CheckedChanged);
            // 
            // rdbUseLastModDate
            // 
            this.rdbUseLastModDate.AutoSize = true;
            this.rdbUseLastModDate.Checked = true;
            this.rdbUseLastModDate.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rdbUseLastModDate.Font = new System.Drawing.Font("Arial", 10F);
            this.rdbUseLastModDate.ForeColor = System.Drawing.Color.Black;
            this.rdbUseLastModDate.Location = new System.Drawing.Point(79, 128);
            this.rdbUseLastModDate.Margin = new System.Windows.Forms.Padding(2);
            this.rdbUseLastModDate.Name = "rdbUseLastModDate";
            this.rdbUseLastModDate.Size = new System.Drawing.Size(187, 20);
            this.rdbUseLastModDate.TabIndex = 91;
            this.rdbUseLastModDate.TabStop = true;
            this.rdbUseLastModDate.Text = "Use last modification date";
            this.rdbUseLastModDate.UseVisualStyleBackColor = true;
            this.rdbUseLastModDate.CheckedChanged += new System.EventHandler(this.rdbUseLastModDate_CheckedChanged);
            // 
            // ckbResOptHybrid
            // 
            this.ckbResOptHybrid.AutoSize = true;
            this.ckbResOptHybrid.BackColor = System.Drawing.Color.Transparent;
            this.ckbResOptHybrid.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ckbResOptHybrid.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbResOptHybrid.ForeColor = System.Drawing.Color.Black;
            this.ckbResOptHybrid.Location = new System.Drawing.Point(14, 40);
            this.ckbResOptHybrid.Name = "ckbResOptHybrid";
            this.ckbResOptHybrid.Size = new System.Drawing.Size(137, 20);
            this.ckbResOptHybrid.TabIndex = 90;
            this.ckbResOptHybrid.Text = "Hybrid+ Location:";
            this.ckbResOptHybrid.UseVisualStyleBackColor = false;
            this.ckbResOptHybrid.CheckedChanged += new System.EventHandler(this.ckbResOptHybrid_CheckedChanged);
            // 
            // btnHybridChange
            // 
            this.btnHybridChange.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnHybridChange.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHybridChange.FlatAppearance.BorderSize = 0;
            this.btnHybridChange.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnHybridChange.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnHybridChange.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHybridChange.Font = new System.Drawing.Font("Arial", 10F);
            this.btnHybridChange.ForeColor = System.Drawing.Color.White;
            this.btnHybridChange.Location = new System.Drawing.Point(616, 38);
            this.btnHybridChange.Name = "btnHybridChange";
            this.btnHybridChange.Size = new System.Drawing.Size(150, 26);
            this.btnHybridChange.TabIndex = 5;
            this.btnHybridChange.Text = "Change";
            this.btnHybridChange.UseVisualStyleBackColor = false;
            this.btnHybridChange.Click += new System.EventHandler(this.btnHybridChange_Click);
            // 
            // ckbMultiThread
            // 
            this.ckbMultiThread.AutoSize = true;
            this.ckbMultiThread.BackColor = System.Drawing.Color.Transparent;
            this.ckbMultiThread.Checked = true;
            this.ckbMultiThread.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckbMultiThread.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ckbMultiThread.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbMultiThread.ForeColor = System.Drawing.Color.Black;
            this.ckbMultiThread.Location = new System.Drawing.Point(14, 7);
            this.ckbMultiThread.Margin = new System.Windows.Forms.Padding(2);
            this.ckbMultiThread.Name = "ckbMultiThread";
            this.ckbMultiThread.Size = new System.Drawing.Size(513, 20);
            this.ckbMultiThread.TabIndex = 88;
            this.ckbMultiThread.Text = "Use multithreaded download (consumes bandwidth and computer resources).";
            this.ckbMultiThread.UseVisualStyleBackColor = false;
            // 
            // ckbRangeTo
            // 
            this.ckbRangeTo.AutoSize = true;
            this.ckbRangeTo.BackColor = System.Drawing.Color.Transparent;
            this.ckbRangeTo.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ckbRangeTo.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbRangeTo.ForeColor = System.Drawing.Color.Black;
            this.ckbRangeTo.Location = new System.Drawing.Point(423, 184);
            this.ckbRangeTo.Name = "ckbRangeTo";
            this.ckbRangeTo.Size = new System.Drawing.Size(46, 20);
            this.ckbRangeTo.TabIndex = 87;
            this.ckbRangeTo.Text = "To:";
            this.ckbRangeTo.UseVisualStyleBackColor = false;
            this.ckbRangeTo.CheckedChanged += new System.EventHandler(this.ckbRangeTo_CheckedChanged);
            // 
            // ckbRangeFrom
            // 
            this.ckbRangeFrom.AutoSize = true;
            this.ckbRangeFrom.BackColor = System.Drawing.Color.Transparent;
            this.ckbRangeFrom.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ckbRangeFrom.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbRangeFrom.ForeColor = System.Drawing.Color.Black;
            this.ckbRangeFrom.Location = new System.Drawing.Point(80, 184);
            this.ckbRangeFrom.Name = "ckbRangeFrom";
            this.ckbRangeFrom.Size = new System.Drawing.Size(64, 20);
            this.ckbRangeFrom.TabIndex = 86;
            this.ckbRangeFrom.Text = "From:";
            this.ckbRangeFrom.UseVisualStyleBackColor = false;
            this.ckbRangeFrom.CheckedChanged += new System.EventHandler(this.ckbRangeFrom_CheckedChanged);
            // 
            // dateTimePickTo
            // 
            this.dateTimePickTo.Cursor = System.Windows.Forms.Cursors.Hand;
            this.dateTimePickTo.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.dateTimePickTo.Location = new System.Drawing.Point(477, 183);
            this.dateTimePickTo.Name = "dateTimePickTo";
            this.dateTimePickTo.Size = new System.Drawing.Size(250, 23);
            this.dateTimePickTo.TabIndex = 85;
            // 
            // dateTimePickFrom
            // 
            this.dateTimePickFrom.Cursor = System.Windows.Forms.Cursors.Hand;
            this.dateTimePickFrom.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.dateTimePickFrom.Location = new System.Drawing.Point(146, 183);
            this.dateTimePickFrom.Name = "dateTimePickFrom";
            this.dateTimePickFrom.Size = new System.Drawing.Size(250, 23);
            this.dateTimePickFrom.TabIndex = 84;
            // 
            // ckbEnableDateRange
            // 
            this.ckbEnableDateRange.AutoSize = true;
            this.ckbEnableDateRange.BackColor = System.Drawing.Color.Transparent;
            this.ckbEnableDateRange.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ckbEnableDateRange.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbEnableDateRange.ForeColor = System.Drawing.Color.Black;
            this.ckbEnableDateRange.Location = new System.Drawing.Point(47, 102);
            this.ckbEnableDateRange.Name = "ckbEnableDateRange";
            this.ckbEnableDateRange.Size = new System.Drawing.Size(453, 20);
            this.ckbEnableDateRange.TabIndex = 81;
            this.ckbEnableDateRange.Text = "Only restore files that were modified within the specified date range:";
            this.ckbEnableDateRange.UseVisualStyleBackColor = false;
            this.ckbEnableDateRange.CheckedChanged += new System.EventHandler(this.ckbEnableDateRange_CheckedChanged);
            // 
            // lblDateRangeTitle
            // 
            this.lblDateRangeTitle.AutoSize = true;
            this.lblDateRangeTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblDateRangeTitle.ForeColor = System.Drawing.Color.Black;
            this.lblDateRangeTitle.Location = new System.Drawing.Point(11, 76);
            this.lblDateRangeTitle.Name = "lblDateRangeTitle";
            this.lblDateRangeTitle.Size = new System.Drawing.Size(138, 16);
            this.lblDateRangeTitle.TabIndex = 80;
            this.lblDateRangeTitle.Text = "Restore Date Range";
            // 
            // btnRestoreOptionExpand
            // 
            this.btnRestoreOptionExpand.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRestoreOptionExpand.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRestoreOptionExpand.FlatAppearance.BorderSize = 0;
            this.btnRestoreOptionExpand.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnRestoreOptionExpand.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.btnRestoreOptionExpand.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreOptionExpand.Image = ((System.Drawing.Image)(resources.GetObject("btnRestoreOptionExpand.Image")));
            this.btnRestoreOptionExpand.Location = new System.Drawing.Point(40, 433);
            this.btnRestoreOptionExpand.Name = "btnRestoreOptionExpand";
            this.btnRestoreOptionExpand.Size = new System.Drawing.Size(20, 20);
            this.btnRestoreOptionExpand.TabIndex = 4;
            this.btnRestoreOptionExpand.TabStop = false;
            this.btnRestoreOptionExpand.Tag = "200";
            this.btnRestoreOptionExpand.UseVisualStyleBackColor = true;
            this.btnRestoreOptionExpand.Click += new System.EventHandler(this.btnRestoreOptionExpand_Click);
            // 
            // pnlOptionsHeader
            // 
            this.pnlOptionsHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlOptionsHeader.Controls.Add(this.lblRestoreOptionsTitle);
            this.pnlOptionsHeader.Controls.Add(this.pnlOptionsAccent);
            this.pnlOptionsHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlOptionsHeader.Name = "pnlOptionsHeader";
            this.pnlOptionsHeader.Size = new System.Drawing.Size(850, 70);
            this.pnlOptionsHeader.TabIndex = 79;
            // 
            // lblRestoreOptionsTitle
            // 
            this.lblRestoreOptionsTitle.AutoSize = true;
            this.lblRestoreOptionsTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblRestoreOptionsTitle.Font = new System.Drawing.Font("Arial", 16F);
            this.lblRestoreOptionsTitle.ForeColor = System.Drawing.Color.White;
            this.lblRestoreOptionsTitle.Location = new System.Drawing.Point(12, 21);
            this.lblRestoreOptionsTitle.Name = "lblRestoreOptionsTitle";
            this.lblRestoreOptionsTitle.Size = new System.Drawing.Size(89, 25);
            this.lblRestoreOptionsTitle.TabIndex = 38;
            this.lblRestoreOptionsTitle.Text = "Restore";
            this.lblRestoreOptionsTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlOptionsAccent
            // 
            this.pnlOptionsAccent.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.pnlOptionsAccent.Location = new System.Drawing.Point(0, 60);
            this.pnlOptionsAccent.Name = "pnlOptionsAccent";
            this.pnlOptionsAccent.Size = new System.Drawing.Size(850, 10);
            this.pnlOptionsAccent.TabIndex = 37;
            // 
            // pnlOptionsFooter
            // 
            this.pnlOptionsFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.pnlOptionsFooter.Controls.Add(this.btnRestoreOptionsBack);
            this.pnlOptionsFooter.Controls.Add(this.btnRestoreOptionsNext);
            this.pnlOptionsFooter.Location = new System.Drawing.Point(0, 600);
            this.pnlOptionsFooter.Name = "pnlOptionsFooter";
            this.pnlOptionsFooter.Size = new System.Drawing.Size(850, 50);
            this.pnlOptionsFooter.TabIndex = 35;
            // 
            // btnRestoreOptionsBack
            // 
            this.btnRestoreOptionsBack.BackColor = System.Drawing.Color.Transparent;
            this.btnRestoreOptionsBack.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRestoreOptionsBack.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRestoreOptionsBack.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnRestoreOptionsBack.FlatAppearance.BorderSize = 0;
            this.btnRestoreOptionsBack.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnRestoreOptionsBack.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnRestoreOptionsBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreOptionsBack.Font = new System.Drawing.Font("Arial", 13F);
            this.btnRestoreOptionsBack.ForeColor = System.Drawing.Color.White;
            this.btnRestoreOptionsBack.Image = ((System.Drawing.Image)(resources.GetObject("btnRestoreOptionsBack.Image")));
            this.btnRestoreOptionsBack.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnRestoreOptionsBack.Location = new System.Drawing.Point(0, 0);
            this.btnRestoreOptionsBack.Name = "btnRestoreOptionsBack";
            this.btnRestoreOptionsBack.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.btnRestoreOptionsBack.Size = new System.Drawing.Size(200, 50);
            this.btnRestoreOptionsBack.TabIndex = 9;
            this.btnRestoreOptionsBack.Text = "Back";
            this.btnRestoreOptionsBack.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnRestoreOptionsBack.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnRestoreOptionsBack.UseVisualStyleBackColor = false;
            this.btnRestoreOptionsBack.Click += new System.EventHandler(this.btnRestoreOptionsBack_Click);
            // 
            // btnRestoreOptionsNext
            // 
            this.btnRestoreOptionsNext.BackColor = System.Drawing.Color.Transparent;
            this.btnRestoreOptionsNext.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRestoreOptionsNext.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRestoreOptionsNext.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnRestoreOptionsNext.FlatAppearance.BorderSize = 0;
            this.btnRestoreOptionsNext.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnRestoreOptionsNext.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnRestoreOptionsNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreOptionsNext.Font = new System.Drawing.Font("Arial", 13F);
            this.btnRestoreOptionsNext.ForeColor = System.Drawing.Color.White;
            this.btnRestoreOptionsNext.Image = ((System.Drawing.Image)(resources.GetObject("btnRestoreOptionsNext.Image")));
            this.btnRestoreOptionsNext.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRestoreOptionsNext.Location = new System.Drawing.Point(650, 0);
            this.btnRestoreOptionsNext.Name = "btnRestoreOptionsNext";
            this.btnRestoreOptionsNext.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.btnRestoreOptionsNext.Size = new System.Drawing.Size(200, 50);
            this.btnRestoreOptionsNext.TabIndex = 10;
            this.btnRestoreOptionsNext.Text = "Next";
            this.btnRestoreOptionsNext.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRestoreOptionsNext.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnRestoreOptionsNext.UseVisualStyleBackColor = false;
            this.btnRestoreOptionsNext.Click += new System.EventHandler(this.btnRestoreOptionsNext_Click);
            // 
            // panelRestoreOptionsLocation
            // 
            this.panelRestoreOptionsLocation.Controls.Add(this.lblRestoreLocation);
            this.panelRestoreOptionsLocation.Controls.Add(this.btnBrowse);
            this.panelRestoreOptionsLocation.Controls.Add(this.txtBoxAlteranteLoc);
            this.panelRestoreOptionsLocation.Controls.Add(this.rbRestoreOriginal);
            this.panelRestoreOptionsLocation.Controls.Add(this.rbRestoreAlternateLocation);
            this.panelRestoreOptionsLocation.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panelRestoreOptionsLocation.Location = new System.Drawing.Point(32, 106);
            this.panelRestoreOptionsLocation.Name = "panelRestoreOptionsLocation";
            this.panelRestoreOptionsLocation.Size = new System.Drawing.Size(814, 99);
            this.panelRestoreOptionsLocation.TabIndex = 0;
            // 
            // lblRestoreLocation
            // 
            this.lblRestoreLocation.AutoSize = true;
            this.lblRestoreLocation.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoreLocation.ForeColor = System.Drawing.Color.Black;
            this.lblRestoreLocation.Location = new System.Drawing.Point(11, 10);
            this.lblRestoreLocation.Name = "lblRestoreLocation";
            this.lblRestoreLocation.Size = new System.Drawing.Size(111, 16);
            this.lblRestoreLocation.TabIndex = 0;
            this.lblRestoreLocation.Text = "Restore location";
            // 
            // btnBrowse
            // 
            this.btnBrowse.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnBrowse.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnBrowse.FlatAppearance.BorderSize = 0;
            this.btnBrowse.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnBrowse.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowse.Font = new System.Drawing.Font("Arial", 10F);
            this.btnBrowse.ForeColor = System.Drawing.Color.White;
            this.btnBrowse.Location = new System.Drawing.Point(616, 70);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(150, 26);
            this.btnBrowse.TabIndex = 4;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = false;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // txtBoxAlteranteLoc
            // 
            this.txtBoxAlteranteLoc.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtBoxAlteranteLoc.Font = new System.Drawing.Font("Arial", 10F);
            this.txtBoxAlteranteLoc.Location = new System.Drawing.Point(288, 71);
            this.txtBoxAlteranteLoc.Name = "txtBoxAlteranteLoc";
            this.txtBoxAlteranteLoc.Size = new System.Drawing.Size(320, 23);
            this.txtBoxAlteranteLoc.TabIndex = 3;
            // 
            // rbRestoreOriginal
            // 
            this.rbRestoreOriginal.Checked = true;
            this.rbRestoreOriginal.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rbRestoreOriginal.Font = new System.Drawing.Font("Arial", 10F);
            this.rbRestoreOriginal.ForeColor = System.Drawing.Color.Black;
            this.rbRestoreOriginal.Location = new System.Drawing.Point(32, 41);
            this.rbRestoreOriginal.Name = "rbRestoreOriginal";
            this.rbRestoreOriginal.Size = new System.Drawing.Size(720, 22);
            this.rbRestoreOriginal.TabIndex = 1;
            this.rbRestoreOriginal.TabStop = true;
            this.rbRestoreOriginal.Text = "Restore to original location\r\n";
            this.rbRestoreOriginal.UseVisualStyleBackColor = true;
            this.rbRestoreOriginal.CheckedChanged += new System.EventHandler(this.rbRestoreOriginalCheckChanged);
            // 
            // rbRestoreAlternateLocation
            // 
            this.rbRestoreAlternateLocation.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rbRestoreAlternateLocation.Font = new System.Drawing.Font("Arial", 10F);
            this.rbRestoreAlternateLocation.ForeColor = System.Drawing.Color.Black;
            this.rbRestoreAlternateLocation.Location = new System.Drawing.Point(32, 70);
            this.rbRestoreAlternateLocation.Name = "rbRestoreAlternateLocation";
            this.rbRestoreAlternateLocation.Size = new System.Drawing.Size(248, 22);
            this.rbRestoreAlternateLocation.TabIndex = 2;
            this.rbRestoreAlternateLocation.TabStop = true;
            this.rbRestoreAlternateLocation.Text = "Restore to an alternate location:";
            this.rbRestoreAlternateLocation.UseVisualStyleBackColor = true;
            // 
            // lblReplaceOptions
            // 
            this.lblReplaceOptions.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblReplaceOptions.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.lblReplaceOptions.ForeColor = System.Drawing.Color.Black;
            this.lblReplaceOptions.Location = new System.Drawing.Point(63, 434);
            this.lblReplaceOptions.Name = "lblReplaceOptions";
            this.lblReplaceOptions.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lblReplaceOptions.Size = new System.Drawing.Size(752, 20);
            this.lblReplaceOptions.TabIndex = 5;
            this.lblReplaceOptions.Text = "Replace existing file options";
            this.lblReplaceOptions.Click += new System.EventHandler(this.btnRestoreOptionExpand_Click);
            // 
            // panelResOptReplaceExpandable
            // 
            this.panelResOptReplaceExpandable.Controls.Add(this.rbAlwaysReplace);
            this.panelResOptReplaceExpandable.Controls.Add(this.rbDontReplace);
            this.panelResOptReplaceExpandable.Controls.Add(this.rbNewOnly);
            this.panelResOptReplaceExpandable.Controls.Add(this.lblReplaceFileInfo);
            this.panelResOptReplaceExpandable.Location = new System.Drawing.Point(32, 461);
            this.panelResOptReplaceExpandable.Name = "panelResOptReplaceExpandable";
            this.panelResOptReplaceExpandable.Size = new System.Drawing.Size(815, 133);
            this.panelResOptReplaceExpandable.TabIndex = 1;
            this.panelResOptReplaceExpandable.Tag = "Expanded";
            // 
            // rbAlwaysReplace
            // 
            this.rbAlwaysReplace.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rbAlwaysReplace.Font = new System.Drawing.Font("Arial", 10F);
            this.rbAlwaysReplace.ForeColor = System.Drawing.Color.Black;
            this.rbAlwaysReplace.Location = new System.Drawing.Point(32, 104);
            this.rbAlwaysReplace.Name = "rbAlwaysReplace";
            this.rbAlwaysReplace.Size = new System.Drawing.Size(728, 22);
            this.rbAlwaysReplace.TabIndex = 2;
            this.rbAlwaysReplace.TabStop = true;
            this.rbAlwaysReplace.Text = "Always replace the file";
            this.rbAlwaysReplace.UseVisualStyleBackColor = true;
            // 
            // rbDontReplace
            // 
            this.rbDontReplace.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rbDontReplace.Font = new System.Drawing.Font("Arial", 10F);
            this.rbDontReplace.ForeColor = System.Drawing.Color.Black;
            this.rbDontReplace.Location = new System.Drawing.Point(32, 72);
            this.rbDontReplace.Name = "rbDontReplace";
            this.rbDontReplace.Size = new System.Drawing.Size(728, 22);
            this.rbDontReplace.TabIndex = 1;
            this.rbDontReplace.TabStop = true;
            this.rbDontReplace.Text = "Do not replace the file";
            this.rbDontReplace.UseVisualStyleBackColor = true;
            // 
            // rbNewOnly
            // 
            this.rbNewOnly.Checked = true;
            this.rbNewOnly.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rbNewOnly.Font = new System.Drawing.Font("Arial", 10F);
            this.rbNewOnly.ForeColor = System.Drawing.Color.Black;
            this.rbNewOnly.Location = new System.Drawing.Point(32, 40);
            this.rbNewOnly.Name = "rbNewOnly";
            this.rbNewOnly.Size = new System.Drawing.Size(728, 22);
            this.rbNewOnly.TabIndex = 0;
            this.rbNewOnly.TabStop = true;
            this.rbNewOnly.Text = "Replace the file only if backedup file is newer";
            this.rbNewOnly.UseVisualStyleBackColor = true;
            // 
            // lblReplaceFileInfo
            // 
            this.lblReplaceFileInfo.Font = new System.Drawing.Font("Arial", 10F);
            this.lblReplaceFileInfo.ForeColor = System.Drawing.Color.Black;
            this.lblReplaceFileInfo.Location = new System.Drawing.Point(24, 8);
            this.lblReplaceFileInfo.Name = "lblReplaceFileInfo";
            this.lblReplaceFileInfo.Size = new System.Drawing.Size(744, 18);
            this.lblReplaceFileInfo.TabIndex = 0;
            this.lblReplaceFileInfo.Text = "If the file already exists in the restore location, do the following:";
            // 
            // LblRestoreOptions
            // 
            this.LblRestoreOptions.AutoSize = true;
            this.LblRestoreOptions.Font = new System.Drawing.Font("Arial", 14F);
            this.LblRestoreOptions.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.LblRestoreOptions.Location = new System.Drawing.Point(14, 78);
            this.LblRestoreOptions.Name = "LblRestoreOptions";
            this.LblRestoreOptions.Size = new System.Drawing.Size(154, 22);
            this.LblRestoreOptions.TabIndex = 30;
            this.LblRestoreOptions.Text = "Restore Options:";
            this.LblRestoreOptions.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panelBrowse
            // 
            this.panelBrowse.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.panelBrowse.BackColor = System.Drawing.Color.White;
            this.panelBrowse.Controls.Add(this.pnlSettingsLoader);
            this.panelBrowse.Controls.Add(this.ckbShowDeleted);
            this.panelBrowse.Controls.Add(this.pnlNavContainer);
            this.panelBrowse.Controls.Add(this.lnkClearAll);
            this.panelBrowse.Controls.Add(this.lnkSelectAll);
            this.panelBrowse.Controls.Add(this.lblNoItems);
            this.panelBrowse.Controls.Add(this.lblComputerName);
            this.panelBrowse.Controls.Add(this.btnSignInDiff);
            this.panelBrowse.Controls.Add(this.pnlBrowseFooter);
            this.panelBrowse.Controls.Add(this.btnRefresh);
            this.panelBrowse.Controls.Add(this.MachinesCBox);
            this.panelBrowse.Controls.Add(this.pnlBrowseHeader);
            this.panelBrowse.Controls.Add(this.myListView1);
            this.panelBrowse.ForeColor = System.Drawing.Color.White;
            this.panelBrowse.Location = new System.Drawing.Point(608, 109);
            this.panelBrowse.MaximumSize = new System.Drawing.Size(850, 650);
            this.panelBrowse.MinimumSize = new System.Drawing.Size(850, 650);
            this.panelBrowse.Name = "panelBrowse";
            this.panelBrowse.Size = new System.Drawing.Size(850, 650);
            this.panelBrowse.TabIndex = 23;
            // 
            // pnlSettingsLoader
            // 
            this.pnlSettingsLoader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.pnlSettingsLoader.Controls.Add(this.panel13);
            this.pnlSettingsLoader.Font = new System.Drawing.Font("Arial", 10F);
            this.pnlSettingsLoader.Location = new System.Drawing.Point(320, 250);
            this.pnlSettingsLoader.Name = "pnlSettingsLoader";
            this.pnlSettingsLoader.Size = new System.Drawing.Size(150, 150);
            this.pnlSettingsLoader.TabIndex = 100;
            // 
            // panel13
            // 
            this.panel13.BackColor = System.Drawing.Color.White;
            this.panel13.CausesValidation = false;
            this.panel13.Controls.Add(this.ImgLoader);
            this.panel13.Font = new System.Drawing.Font("Arial", 10F);
            this.panel13.Location = new System.Drawing.Point(3, 3);
            this.panel13.Name = "panel13";
            this.panel13.Size = new System.Drawing.Size(144, 144);
            this.panel13.TabIndex = 0;
            // 
            // ImgLoader
            // 
            this.ImgLoader.Image = ((System.Drawing.Image)(resources.GetObject("ImgLoader.Image")));
            this.ImgLoader.Location = new System.Drawing.Point(40, 40);
            this.ImgLoader.Margin = new System.Windows.Forms.Padding(2);
            this.ImgLoader.Name = "ImgLoader";
            this.ImgLoader.Size = new System.Drawing.Size(64, 64);
            this.ImgLoader.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.ImgLoader.TabIndex = 0;
            this.ImgLoader.TabStop = false;
            // 
            // ckbShowDeleted
            // 
            this.ckbShowDeleted.AutoSize = true;
            this.ckbShowDeleted.Cursor = System.Windows.Forms.Cursors.Hand;
            this.ckbShowDeleted.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbShowDeleted.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.ckbShowDeleted.Location = new System.Drawing.Point(184, 566);
            this.ckbShowDeleted.Name = "ckbShowDeleted";
            this.ckbShowDeleted.Size = new System.Drawing.Size(141, 20);
            this.ckbShowDeleted.TabIndex = 101;
            this.ckbShowDeleted.Text = "Show deleted files";
            this.ckbShowDeleted.UseVisualStyleBackColor = true;
            this.ckbShowDeleted.CheckedChanged += new System.EventHandler(this.ckbShowDeleted_CheckedChanged);
            // 
            // pnlNavContainer
            // 
            this.pnlNavContainer.BackColor = System.Drawing.Color.Transparent;
            this.pnlNavContainer.Controls.Add(this.pnlLeft);
            this.pnlNavContainer.Controls.Add(this.pnlRight);
            this.pnlNavContainer.Controls.Add(this.panelNavServer);
            this.pnlNavContainer.Location = new System.Drawing.Point(4, 120);
            this.pnlNavContainer.Name = "pnlNavContainer";
            this.pnlNavContainer.Size = new System.Drawing.Size(840, 30);
            this.pnlNavContainer.TabIndex = 85;
            // 
            // pnlLeft
            // 
            this.pnlLeft.BackColor = System.Drawing.Color.White;
            this.pnlLeft.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlLeft.Controls.Add(this.imgLeftCrumb);
            this.pnlLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this.pnlLeft.Location = new System.Drawing.Point(0, 0);
            this.pnlLeft.Name = "pnlLeft";
            this.pnlLeft.Size = new System.Drawing.Size(20, 30);
            this.pnlLeft.TabIndex = 0;
            this.pnlLeft.Visible = false;
            this.pnlLeft.MouseEnter += new System.EventHandler(this.pnlBreadCrumbLeft_MouseEnter);
            this.pnlLeft.MouseLeave += new System.EventHandler(this.pnlBreadCrumbLeft_MouseLeave);
            // 
            // imgLeftCrumb
            // 
            this.imgLeftCrumb.BackColor = System.Drawing.Color.White;
            this.imgLeftCrumb.Image = ((System.Drawing.Image)(resources.GetObject("imgLeftCrumb.Image")));
            this.imgLeftCrumb.Location = new System.Drawing.Point(4, 0);
            this.imgLeftCrumb.Name = "imgLeftCrumb";
            this.imgLeftCrumb.Size = new System.Drawing.Size(16, 16);
            this.imgLeftCrumb.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.imgLeftCrumb.TabIndex = 1;
            this.imgLeftCrumb.TabStop = false;
            this.imgLeftCrumb.MouseEnter += new System.EventHandler(this.pnlBreadCrumbLeft_MouseEnter);
            this.imgLeftCrumb.MouseLeave += new System.EventHandler(this.pnlBreadCrumbLeft_MouseLeave);
            // 
            // pnlRight
            // 
            this.pnlRight.BackColor = System.Drawing.Color.White;
            this.pnlRight.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pnlRight.Controls.Add(this.ImgRightBar);
            this.pnlRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.pnlRight.Location = new System.Drawing.Point(820, 0);
            this.pnlRight.Name = "pnlRight";
            this.pnlRight.Size = new System.Drawing.Size(20, 30);
            this.pnlRight.TabIndex = 1;
            this.pnlRight.Visible = false;
            this.pnlRight.MouseEnter += new System.EventHandler(this.pnlBreadCrumbRight_MouseEnter);
            this.pnlRight.MouseLeave += new System.EventHandler(this.pnlBreadCrumbRight_MouseLeave);
            // 
            // ImgRightBar
            // 
            this.ImgRightBar.Image = ((System.Drawing.Image)(resources.GetObject("ImgRightBar.Image")));
            this.ImgRightBar.Location = new System.Drawing.Point(0, 0);
            this.ImgRightBar.Name = "ImgRightBar";
            this.ImgRightBar.Size = new System.Drawing.Size(16, 16);
            this.ImgRightBar.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.ImgRightBar.TabIndex = 0;
            this.ImgRightBar.TabStop = false;
            this.ImgRightBar.MouseEnter += new System.EventHandler(this.pnlBreadCrumbRight_MouseEnter);
            this.ImgRightBar.MouseLeave += new System.EventHandler(this.pnlBreadCrumbRight_MouseLeave);
            // 
            // panelNavServer
            // 
            this.panelNavServer.AutoSize = true;
            this.panelNavServer.BackColor = System.Drawing.Color.White;
            this.panelNavServer.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panelNavServer.Location = new System.Drawing.Point(20, 0);
            this.panelNavServer.MaximumSize = new System.Drawing.Size(0, 50);
            this.panelNavServer.MinimumSize = new System.Drawing.Size(800, 24);
            this.panelNavServer.Name = "panelNavServer";
            this.panelNavServer.Size = new System.Drawing.Size(800, 30);
            this.panelNavServer.TabIndex = 28;
            this.panelNavServer.Click += new System.EventHandler(this.panelNavServer_Click);
            // 
            // lnkClearAll
            // 
            this.lnkClearAll.ActiveLinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.lnkClearAll.AutoSize = true;
            this.lnkClearAll.Font = new System.Drawing.Font("Arial", 10F);
            this.lnkClearAll.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkClearAll.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.lnkClearAll.Location = new System.Drawing.Point(106, 568);
            this.lnkClearAll.Name = "lnkClearAll";
            this.lnkClearAll.Size = new System.Drawing.Size(60, 16);
            this.lnkClearAll.TabIndex = 84;
            this.lnkClearAll.TabStop = true;
            this.lnkClearAll.Text = "Clear all";
            this.lnkClearAll.VisitedLinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(128)))), ((int)(((byte)(176)))));
            this.lnkClearAll.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkClearAll_LinkClicked);
            // 
            // lnkSelectAll
            // 
            this.lnkSelectAll.ActiveLinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.lnkSelectAll.AutoSize = true;
            this.lnkSelectAll.Font = new System.Drawing.Font("Arial", 10F);
            this.lnkSelectAll.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lnkSelectAll.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.lnkSelectAll.Location = new System.Drawing.Point(26, 568);
            this.lnkSelectAll.Name = "lnkSelectAll";
            this.lnkSelectAll.Size = new System.Drawing.Size(65, 16);
            this.lnkSelectAll.TabIndex = 83;
            this.lnkSelectAll.TabStop = true;
            this.lnkSelectAll.Text = "Select all";
            this.lnkSelectAll.VisitedLinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(128)))), ((int)(((byte)(176)))));
            this.lnkSelectAll.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSelectAll_LinkClicked);
            // 
            // lblNoItems
            // 
            this.lblNoItems.AutoSize = true;
            this.lblNoItems.BackColor = System.Drawing.Color.Transparent;
            this.lblNoItems.Font = new System.Drawing.Font("Arial", 10F);
            this.lblNoItems.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblNoItems.Location = new System.Drawing.Point(275, 200);
            this.lblNoItems.Name = "lblNoItems";
            this.lblNoItems.Size = new System.Drawing.Size(252, 16);
            this.lblNoItems.TabIndex = 82;
            this.lblNoItems.Text = "There are no items to show in this view";
            // 
            // lblComputerName
            // 
            this.lblComputerName.AutoSize = true;
            this.lblComputerName.Font = new System.Drawing.Font("Arial", 10F);
            this.lblComputerName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblComputerName.Location = new System.Drawing.Point(25, 85);
            this.lblComputerName.Name = "lblComputerName";
            this.lblComputerName.Size = new System.Drawing.Size(114, 16);
            this.lblComputerName.TabIndex = 79;
            this.lblComputerName.Text = "Computer Name:";
            // 
            // btnSignInDiff
            // 
            this.btnSignInDiff.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnSignInDiff.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnSignInDiff.FlatAppearance.BorderSize = 0;
            this.btnSignInDiff.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnSignInDiff.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnSignInDiff.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSignInDiff.Font = new System.Drawing.Font("Arial", 10F);
            this.btnSignInDiff.ForeColor = System.Drawing.Color.White;
            this.btnSignInDiff.Location = new System.Drawing.Point(565, 560);
            this.btnSignInDiff.Name = "btnSignInDiff";
            this.btnSignInDiff.Size = new System.Drawing.Size(260, 28);
            this.btnSignInDiff.TabIndex = 4;
            this.btnSignInDiff.Text = "Restore from a different account";
            this.btnSignInDiff.UseVisualStyleBackColor = false;
            this.btnSignInDiff.Click += new System.EventHandler(this.btnSignInDiff_Click);
            // 
            // pnlBrowseFooter
            // 
            this.pnlBrowseFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.pnlBrowseFooter.Controls.Add(this.btnBrowserClose);
            this.pnlBrowseFooter.Controls.Add(this.btnRestoreViewNext);
            this.pnlBrowseFooter.Location = new System.Drawing.Point(0, 600);
            this.pnlBrowseFooter.Name = "pnlBrowseFooter";
            this.pnlBrowseFooter.Size = new System.Drawing.Size(850, 50);
            this.pnlBrowseFooter.TabIndex = 77;
            // 
            // btnBrowserClose
            // 
            this.btnBrowserClose.BackColor = System.Drawing.Color.Transparent;
            this.btnBrowserClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnBrowserClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnBrowserClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnBrowserClose.FlatAppearance.BorderSize = 0;
            this.btnBrowserClose.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnBrowserClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnBrowserClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowserClose.Font = new System.Drawing.Font("Arial", 13F);
            this.btnBrowserClose.ForeColor = System.Drawing.Color.White;
            this.btnBrowserClose.Image = ((System.Drawing.Image)(resources.GetObject("btnBrowserClose.Image")));
            this.btnBrowserClose.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnBrowserClose.Location = new System.Drawing.Point(0, 0);
            this.btnBrowserClose.Name = "btnBrowserClose";
            this.btnBrowserClose.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.btnBrowserClose.Size = new System.Drawing.Size(200, 50);
            this.btnBrowserClose.TabIndex = 6;
            this.btnBrowserClose.Text = "Close";
            this.btnBrowserClose.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnBrowserClose.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnBrowserClose.UseVisualStyleBackColor = false;
            this.btnBrowserClose.Click += new System.EventHandler(this.btnBrowserClose_Click);
            // 
            // btnRestoreViewNext
            // 
            this.btnRestoreViewNext.BackColor = System.Drawing.Color.Transparent;
            this.btnRestoreViewNext.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRestoreViewNext.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRestoreViewNext.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnRestoreViewNext.FlatAppearance.BorderSize = 0;
            this.btnRestoreViewNext.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnRestoreViewNext.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnRestoreViewNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreViewNext.Font = new System.Drawing.Font("Arial", 13F);
            this.btnRestoreViewNext.ForeColor = System.Drawing.Color.White;
            this.btnRestoreViewNext.Image = ((System.Drawing.Image)(resources.GetObject("btnRestoreViewNext.Image")));
            this.btnRestoreViewNext.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRestoreViewNext.Location = new System.Drawing.Point(650, 0);
            this.btnRestoreViewNext.Name = "btnRestoreViewNext";
            this.btnRestoreViewNext.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.btnRestoreViewNext.Size = new System.Drawing.Size(200, 50);
            this.btnRestoreViewNext.TabIndex = 5;
            this.btnRestoreViewNext.Text = "Next";
            this.btnRestoreViewNext.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRestoreViewNext.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnRestoreViewNext.UseVisualStyleBackColor = false;
            this.btnRestoreViewNext.Click += new System.EventHandler(this.btnRestoreViewNext_Click);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnRefresh.BackColor = System.Drawing.Color.Transparent;
            this.btnRefresh.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnRefresh.BackgroundImage")));
            this.btnRefresh.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRefresh.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRefresh.FlatAppearance.BorderSize = 0;
            this.btnRefresh.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnRefresh.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRefresh.Location = new System.Drawing.Point(504, 82);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(30, 30);
            this.btnRefresh.TabIndex = 1;
            this.RestoreTip.SetToolTip(this.btnRefresh, "Refresh");
            this.btnRefresh.UseVisualStyleBackColor = false;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click_1);
            // 
            // pnlBrowseHeader
            // 
            this.pnlBrowseHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlBrowseHeader.Controls.Add(this.lblRestoreTitleBrowse);
            this.pnlBrowseHeader.Controls.Add(this.pnlBrowseAccent);
            this.pnlBrowseHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlBrowseHeader.Name = "pnlBrowseHeader";
            this.pnlBrowseHeader.Size = new System.Drawing.Size(850, 70);
            this.pnlBrowseHeader.TabIndex = 78;
            // 
            // lblRestoreTitleBrowse
            // 
            this.lblRestoreTitleBrowse.AutoSize = true;
            this.lblRestoreTitleBrowse.BackColor = System.Drawing.Color.Transparent;
            this.lblRestoreTitleBrowse.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRestoreTitleBrowse.ForeColor = System.Drawing.Color.White;
            this.lblRestoreTitleBrowse.Location = new System.Drawing.Point(12, 21);
            this.lblRestoreTitleBrowse.Name = "lblRestoreTitleBrowse";
            this.lblRestoreTitleBrowse.Size = new System.Drawing.Size(89, 25);
            this.lblRestoreTitleBrowse.TabIndex = 38;
            this.lblRestoreTitleBrowse.Text = "Restore";
            this.lblRestoreTitleBrowse.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlBrowseAccent
            // 
            this.pnlBrowseAccent.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.pnlBrowseAccent.Location = new System.Drawing.Point(0, 60);
            this.pnlBrowseAccent.Name = "pnlBrowseAccent";
            this.pnlBrowseAccent.Size = new System.Drawing.Size(850, 10);
            this.pnlBrowseAccent.TabIndex = 37;
            // 
            // myListView1
            // 
            this.myListView1.BackColor = System.Drawing.SystemColors.Window;
            this.myListView1.CheckBoxes = true;
            this.myListView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this._Name,
            this.Date,
            this._Size,
            this._versions});
            this.myListView1.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.myListView1.FullRowSelect = true;
            this.myListView1.HideSelection = false;
            this.myListView1.Location = new System.Drawing.Point(25, 160);
            this.myListView1.MultiSelect = false;
            this.myListView1.Name = "myListView1";
            this.myListView1.SelectedItem = null;
            this.myListView1.Size = new System.Drawing.Size(800, 396);
            this.myListView1.TabIndex = 14;
            this.myListView1.TabStop = false;
            this.myListView1.UseCompatibleStateImageBehavior = false;
            this.myListView1.View = System.Windows.Forms.View.Details;
            this.myListView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ListView1_ColumnClick);
            this.myListView1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseClick);
            this.myListView1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseDoubleClick);
            this.myListView1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.myListView1_MouseMove);
            // 
            // _Name
            // 
            this._Name.Text = "      Name";
            this._Name.Width = 200;
            // 
            // Date
            // 
            this.Date.Text = "Date Modified";
            this.Date.Width = 200;
            // 
            // _Size
            // 
            this._Size.Text = "Size";
            this._Size.Width = 200;
            // 
            // _versions
            // 
            this._versions.Text = "Versions";
            this._versions.Width = 200;
            // 
            // panelRestoreProgress
            // 
            this.panelRestoreProgress.BackColor = System.Drawing.Color.White;
            this.panelRestoreProgress.Controls.Add(this.ImgRunningLoader);
            this.panelRestoreProgress.Controls.Add(this.panel9);
            this.panelRestoreProgress.Controls.Add(this.pnlProgressFooter);
            this.panelRestoreProgress.Controls.Add(this.panelProgressContainer);
            this.panelRestoreProgress.Controls.Add(this.lblRestoreStatusTitle);
            this.panelRestoreProgress.Controls.Add(this.pnlProgressHeader);
            this.panelRestoreProgress.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panelRestoreProgress.ForeColor = System.Drawing.Color.White;
            this.panelRestoreProgress.Location = new System.Drawing.Point(9, 118);
            this.panelRestoreProgress.MaximumSize = new System.Drawing.Size(850, 650);
            this.panelRestoreProgress.MinimumSize = new System.Drawing.Size(850, 650);
            this.panelRestoreProgress.Name = "panelRestoreProgress";
            this.panelRestoreProgress.Size = new System.Drawing.Size(850, 650);
            this.panelRestoreProgress.TabIndex = 35;
            // 
            // ImgRunningLoader
            // 
            this.ImgRunningLoader.Image = ((System.Drawing.Image)(resources.GetObject("ImgRunningLoader.Image")));
            this.ImgRunningLoader.Location = new System.Drawing.Point(23, 136);
            this.ImgRunningLoader.Name = "ImgRunningLoader";
            this.ImgRunningLoader.Size = new System.Drawing.Size(24, 24);
            this.ImgRunningLoader.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.ImgRunningLoader.TabIndex = 84;
            this.ImgRunningLoader.TabStop = false;
            // 
            // panel9
            // 
            this.panel9.Controls.Add(this.lblFailedCount);
            this.panel9.Controls.Add(this.lblFailedCountTitle);
            this.panel9.Controls.Add(this.lblRestoreSpeed);
            this.panel9.Controls.Add(this.lblRestoreSpeedTitle);
            this.panel9.Controls.Add(this.lblRestoreSize);
            this.panel9.Controls.Add(this.lblRestoreSizeTitle);
            this.panel9.Controls.Add(this.lblRestoredFilesCount);
            this.panel9.Controls.Add(this.lblRestoredCountTitle);
            this.panel9.Controls.Add(this.lblFileNameStatus);
            this.panel9.Font = new System.Drawing.Font("Arial", 10F);
            this.panel9.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.panel9.Location = new System.Drawing.Point(50, 120);
            this.panel9.Name = "panel9";
            this.panel9.Size = new System.Drawing.Size(750, 376);
            this.panel9.TabIndex = 83;
            // 
            // lblFailedCount
            // 
            this.lblFailedCount.AutoSize = true;
            this.lblFailedCount.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblFailedCount.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblFailedCount.Location = new System.Drawing.Point(120, 280);
            this.lblFailedCount.Name = "lblFailedCount";
            this.lblFailedCount.Size = new System.Drawing.Size(16, 16);
            this.lblFailedCount.TabIndex = 8;
            this.lblFailedCount.Text = "0";
            // 
            // lblFailedCountTitle
            // 
            this.lblFailedCountTitle.AutoSize = true;
            this.lblFailedCountTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblFailedCountTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblFailedCountTitle.Location = new System.Drawing.Point(10, 280);
            this.lblFailedCountTitle.Name = "lblFailedCountTitle";
            this.lblFailedCountTitle.Size = new System.Drawing.Size(51, 16);
            this.lblFailedCountTitle.TabIndex = 7;
            this.lblFailedCountTitle.Text = "Failed:";
            // 
            // lblRestoreSpeed
            // 
            this.lblRestoreSpeed.AutoSize = true;
            this.lblRestoreSpeed.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblRestoreSpeed.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreSpeed.Location = new System.Drawing.Point(120, 240);
            this.lblRestoreSpeed.Name = "lblRestoreSpeed";
            this.lblRestoreSpeed.Size = new System.Drawing.Size(16, 16);
            this.lblRestoreSpeed.TabIndex = 6;
            this.lblRestoreSpeed.Text = "0";
            // 
            // lblRestoreSpeedTitle
            // 
            this.lblRestoreSpeedTitle.AutoSize = true;
            this.lblRestoreSpeedTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoreSpeedTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreSpeedTitle.Location = new System.Drawing.Point(10, 240);
            this.lblRestoreSpeedTitle.Name = "lblRestoreSpeedTitle";
            this.lblRestoreSpeedTitle.Size = new System.Drawing.Size(53, 16);
            this.lblRestoreSpeedTitle.TabIndex = 5;
            this.lblRestoreSpeedTitle.Text = "Speed:";
            // 
            // lblRestoreSize
            // 
            this.lblRestoreSize.AutoSize = true;
            this.lblRestoreSize.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblRestoreSize.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreSize.Location = new System.Drawing.Point(120, 200);
            this.lblRestoreSize.Name = "lblRestoreSize";
            this.lblRestoreSize.Size = new System.Drawing.Size(16, 16);
            this.lblRestoreSize.TabIndex = 4;
            this.lblRestoreSize.Text = "0";
            // 
            // lblRestoreSizeTitle
            // 
            this.lblRestoreSizeTitle.AutoSize = true;
            this.lblRestoreSizeTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoreSizeTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreSizeTitle.Location = new System.Drawing.Point(10, 200);
            this.lblRestoreSizeTitle.Name = "lblRestoreSizeTitle";
            this.lblRestoreSizeTitle.Size = new System.Drawing.Size(38, 16);
            this.lblRestoreSizeTitle.TabIndex = 3;
            this.lblRestoreSizeTitle.Text = "Size:";
            // 
            // lblRestoredFilesCount
            // 
            this.lblRestoredFilesCount.AutoSize = true;
            this.lblRestoredFilesCount.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblRestoredFilesCount.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoredFilesCount.Location = new System.Drawing.Point(120, 160);
            this.lblRestoredFilesCount.Name = "lblRestoredFilesCount";
            this.lblRestoredFilesCount.Size = new System.Drawing.Size(16, 16);
            this.lblRestoredFilesCount.TabIndex = 2;
            this.lblRestoredFilesCount.Text = "0";
            // 
            // lblRestoredCountTitle
            // 
            this.lblRestoredCountTitle.AutoSize = true;
            this.lblRestoredCountTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoredCountTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoredCountTitle.Location = new System.Drawing.Point(10, 160);
            this.lblRestoredCountTitle.Name = "lblRestoredCountTitle";
            this.lblRestoredCountTitle.Size = new System.Drawing.Size(70, 16);
            this.lblRestoredCountTitle.TabIndex = 1;
            this.lblRestoredCountTitle.Text = "Restored:";
            // 
            // lblFileNameStatus
            // 
            this.lblFileNameStatus.Font = new System.Drawing.Font("Arial", 10F);
            this.lblFileNameStatus.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblFileNameStatus.Location = new System.Drawing.Point(3, 16);
            this.lblFileNameStatus.MaximumSize = new System.Drawing.Size(740, 140);
            this.lblFileNameStatus.Name = "lblFileNameStatus";
            this.lblFileNameStatus.Padding = new System.Windows.Forms.Padding(1);
            this.lblFileNameStatus.Size = new System.Drawing.Size(740, 140);
            this.lblFileNameStatus.TabIndex = 0;
            this.lblFileNameStatus.Text = "Readying files for restore...";
            // 
            // pnlProgressFooter
            // 
            this.pnlProgressFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.pnlProgressFooter.Controls.Add(this.btnAbortRestore);
            this.pnlProgressFooter.Location = new System.Drawing.Point(0, 600);
            this.pnlProgressFooter.Name = "pnlProgressFooter";
            this.pnlProgressFooter.Size = new System.Drawing.Size(850, 50);
            this.pnlProgressFooter.TabIndex = 81;
            // 
            // btnAbortRestore
            // 
            this.btnAbortRestore.BackColor = System.Drawing.Color.Transparent;
            this.btnAbortRestore.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnAbortRestore.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnAbortRestore.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnAbortRestore.FlatAppearance.BorderSize = 0;
            this.btnAbortRestore.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnAbortRestore.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnAbortRestore.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAbortRestore.Font = new System.Drawing.Font("Arial", 13F);
            this.btnAbortRestore.ForeColor = System.Drawing.Color.White;
            this.btnAbortRestore.Image = ((System.Drawing.Image)(resources.GetObject("btnAbortRestore.Image")));
            this.btnAbortRestore.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAbortRestore.Location = new System.Drawing.Point(650, 0);
            this.btnAbortRestore.Name = "btnAbortRestore";
            this.btnAbortRestore.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.btnAbortRestore.Size = new System.Drawing.Size(200, 50);
            this.btnAbortRestore.TabIndex = 77;
            this.btnAbortRestore.Text = "Abort";
            this.btnAbortRestore.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAbortRestore.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnAbortRestore.UseVisualStyleBackColor = false;
            this.btnAbortRestore.Click += new System.EventHandler(this.BtnAbortRestoreClick);
            // 
            // panelProgressContainer
            // 
            this.panelProgressContainer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelProgressContainer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelProgressContainer.Controls.Add(this.panelProgressBarInner);
            this.panelProgressContainer.Location = new System.Drawing.Point(50, 507);
            this.panelProgressContainer.Name = "panelProgressContainer";
            this.panelProgressContainer.Size = new System.Drawing.Size(750, 36);
            this.panelProgressContainer.TabIndex = 35;
            // 
            // panelProgressBarInner
            // 
            this.panelProgressBarInner.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelProgressBarInner.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(215)))), ((int)(((byte)(215)))), ((int)(((byte)(215)))));
            this.panelProgressBarInner.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelProgressBarInner.Controls.Add(this.lblRestoreProgress);
            this.panelProgressBarInner.Controls.Add(this.panelProgressBar);
            this.panelProgressBarInner.Location = new System.Drawing.Point(2, 3);
            this.panelProgressBarInner.Name = "panelProgressBarInner";
            this.panelProgressBarInner.Size = new System.Drawing.Size(744, 28);
            this.panelProgressBarInner.TabIndex = 0;
            // 
            // lblRestoreProgress
            // 
            this.lblRestoreProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblRestoreProgress.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Bold);
            this.lblRestoreProgress.Location = new System.Drawing.Point(0, 0);
            this.lblRestoreProgress.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.lblRestoreProgress.Name = "lblRestoreProgress";
            this.lblRestoreProgress.Size = new System.Drawing.Size(742, 26);
            this.lblRestoreProgress.TabIndex = 0;
            this.lblRestoreProgress.TabStop = false;
            this.lblRestoreProgress.Text = "100%";
            this.lblRestoreProgress.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panelProgressBar
            // 
            this.panelProgressBar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.panelProgressBar.Location = new System.Drawing.Point(0, 0);
            this.panelProgressBar.Name = "panelProgressBar";
            this.panelProgressBar.Size = new System.Drawing.Size(372, 32);
            this.panelProgressBar.TabIndex = 0;
            // 
            // lblRestoreStatusTitle
            // 
            this.lblRestoreStatusTitle.AutoSize = true;
            this.lblRestoreStatusTitle.Font = new System.Drawing.Font("Arial", 14F);
            this.lblRestoreStatusTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreStatusTitle.Location = new System.Drawing.Point(14, 90);
            this.lblRestoreStatusTitle.Name = "lblRestoreStatusTitle";
            this.lblRestoreStatusTitle.Size = new System.Drawing.Size(136, 22);
            this.lblRestoreStatusTitle.TabIndex = 82;
            this.lblRestoreStatusTitle.Text = "Restore Status";
            // 
            // pnlProgressHeader
            // 
            this.pnlProgressHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlProgressHeader.Controls.Add(this.lblPanelProgressRestoreTitle);
            this.pnlProgressHeader.Controls.Add(this.pnlProgressAccent);
            this.pnlProgressHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlProgressHeader.Name = "pnlProgressHeader";
            this.pnlProgressHeader.Size = new System.Drawing.Size(850, 70);
            this.pnlProgressHeader.TabIndex = 80;
            // 
            // lblPanelProgressRestoreTitle
            // 
            this.lblPanelProgressRestoreTitle.AutoSize = true;
            this.lblPanelProgressRestoreTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblPanelProgressRestoreTitle.Font = new System.Drawing.Font("Arial", 16F);
            this.lblPanelProgressRestoreTitle.ForeColor = System.Drawing.Color.White;
            this.lblPanelProgressRestoreTitle.Location = new System.Drawing.Point(12, 21);
            this.lblPanelProgressRestoreTitle.Name = "lblPanelProgressRestoreTitle";
            this.lblPanelProgressRestoreTitle.Size = new System.Drawing.Size(89, 25);
            this.lblPanelProgressRestoreTitle.TabIndex = 38;
            this.lblPanelProgressRestoreTitle.Text = "Restore";
            this.lblPanelProgressRestoreTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlProgressAccent
            // 
            this.pnlProgressAccent.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.pnlProgressAccent.Location = new System.Drawing.Point(0, 60);
            this.pnlProgressAccent.Name = "pnlProgressAccent";
            this.pnlProgressAccent.Size = new System.Drawing.Size(850, 10);
            this.pnlProgressAccent.TabIndex = 37;
            // 
            // panelRestoreFinished
            // 
            this.panelRestoreFinished.BackColor = System.Drawing.Color.White;
            this.panelRestoreFinished.Controls.Add(this.panel14);
            this.panelRestoreFinished.Controls.Add(this.lblRestoreFinishedStatusTitle);
            this.panelRestoreFinished.Controls.Add(this.pnlFinishFooter);
            this.panelRestoreFinished.Controls.Add(this.panel18);
            this.panelRestoreFinished.Controls.Add(this.pnlFinishHeader);
            this.panelRestoreFinished.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panelRestoreFinished.ForeColor = System.Drawing.Color.White;
            this.panelRestoreFinished.Location = new System.Drawing.Point(650, 48);
            this.panelRestoreFinished.MaximumSize = new System.Drawing.Size(850, 650);
            this.panelRestoreFinished.MinimumSize = new System.Drawing.Size(850, 650);
            this.panelRestoreFinished.Name = "panelRestoreFinished";
            this.panelRestoreFinished.Size = new System.Drawing.Size(850, 650);
            this.panelRestoreFinished.TabIndex = 84;
            // 
            // panel14
            // 
            this.panel14.Controls.Add(this.btnShowLog);
            this.panel14.Controls.Add(this.lblRestoreFinishedFailed);
            this.panel14.Controls.Add(this.lblRestoreFinishedFailedTitle);
            this.panel14.Controls.Add(this.lblRestoreFinishedSpeed);
            this.panel14.Controls.Add(this.lblRestoreFinishedSpeedTitle);
            this.panel14.Controls.Add(this.lblRestoreFinishedSize);
            this.panel14.Controls.Add(this.lblRestoreFinishedSizeTitle);
            this.panel14.Controls.Add(this.lblRestoreFinishedRestored);
            this.panel14.Controls.Add(this.lblRestoreFinishedRestoredTitle);
            this.panel14.Controls.Add(this.lblRestoreFinishedState);
            this.panel14.Font = new System.Drawing.Font("Arial", 10F);
            this.panel14.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.panel14.Location = new System.Drawing.Point(50, 120);
            this.panel14.Name = "panel14";
            this.panel14.Size = new System.Drawing.Size(750, 376);
            this.panel14.TabIndex = 83;
            // 
            // btnShowLog
            // 
            this.btnShowLog.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnShowLog.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnShowLog.FlatAppearance.BorderSize = 0;
            this.btnShowLog.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnShowLog.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnShowLog.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnShowLog.Font = new System.Drawing.Font("Arial", 10F);
            this.btnShowLog.ForeColor = System.Drawing.Color.White;
            this.btnShowLog.Location = new System.Drawing.Point(504, 254);
            this.btnShowLog.Name = "btnShowLog";
            this.btnShowLog.Size = new System.Drawing.Size(192, 32);
            this.btnShowLog.TabIndex = 10;
            this.btnShowLog.Text = "View Log";
            this.btnShowLog.UseVisualStyleBackColor = false;
            this.btnShowLog.Click += new System.EventHandler(this.BtnShowLogClick);
            // 
            // lblRestoreFinishedFailed
            // 
            this.lblRestoreFinishedFailed.AutoSize = true;
            this.lblRestoreFinishedFailed.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblRestoreFinishedFailed.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedFailed.Location = new System.Drawing.Point(120, 264);
            this.lblRestoreFinishedFailed.Name = "lblRestoreFinishedFailed";
            this.lblRestoreFinishedFailed.Size = new System.Drawing.Size(16, 16);
            this.lblRestoreFinishedFailed.TabIndex = 8;
            this.lblRestoreFinishedFailed.Text = "0";
            // 
            // lblRestoreFinishedFailedTitle
            // 
            this.lblRestoreFinishedFailedTitle.AutoSize = true;
            this.lblRestoreFinishedFailedTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoreFinishedFailedTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedFailedTitle.Location = new System.Drawing.Point(10, 264);
            this.lblRestoreFinishedFailedTitle.Name = "lblRestoreFinishedFailedTitle";
            this.lblRestoreFinishedFailedTitle.Size = new System.Drawing.Size(51, 16);
            this.lblRestoreFinishedFailedTitle.TabIndex = 7;
            this.lblRestoreFinishedFailedTitle.Text = "Failed:";
            // 
            // lblRestoreFinishedSpeed
            // 
            this.lblRestoreFinishedSpeed.AutoSize = true;
            this.lblRestoreFinishedSpeed.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblRestoreFinishedSpeed.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedSpeed.Location = new System.Drawing.Point(120, 224);
            this.lblRestoreFinishedSpeed.Name = "lblRestoreFinishedSpeed";
            this.lblRestoreFinishedSpeed.Size = new System.Drawing.Size(16, 16);
            this.lblRestoreFinishedSpeed.TabIndex = 6;
            this.lblRestoreFinishedSpeed.Text = "0";
            // 
            // lblRestoreFinishedSpeedTitle
            // 
            this.lblRestoreFinishedSpeedTitle.AutoSize = true;
            this.lblRestoreFinishedSpeedTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoreFinishedSpeedTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedSpeedTitle.Location = new System.Drawing.Point(10, 224);
            this.lblRestoreFinishedSpeedTitle.Name = "lblRestoreFinishedSpeedTitle";
            this.lblRestoreFinishedSpeedTitle.Size = new System.Drawing.Size(53, 16);
            this.lblRestoreFinishedSpeedTitle.TabIndex = 5;
            this.lblRestoreFinishedSpeedTitle.Text = "Speed:";
            // 
            // lblRestoreFinishedSize
            // 
            this.lblRestoreFinishedSize.AutoSize = true;
            this.lblRestoreFinishedSize.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblRestoreFinishedSize.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedSize.Location = new System.Drawing.Point(120, 184);
            this.lblRestoreFinishedSize.Name = "lblRestoreFinishedSize";
            this.lblRestoreFinishedSize.Size = new System.Drawing.Size(16, 16);
            this.lblRestoreFinishedSize.TabIndex = 4;
            this.lblRestoreFinishedSize.Text = "0";
            // 
            // lblRestoreFinishedSizeTitle
            // 
            this.lblRestoreFinishedSizeTitle.AutoSize = true;
            this.lblRestoreFinishedSizeTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoreFinishedSizeTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedSizeTitle.Location = new System.Drawing.Point(10, 184);
            this.lblRestoreFinishedSizeTitle.Name = "lblRestoreFinishedSizeTitle";
            this.lblRestoreFinishedSizeTitle.Size = new System.Drawing.Size(38, 16);
            this.lblRestoreFinishedSizeTitle.TabIndex = 3;
            this.lblRestoreFinishedSizeTitle.Text = "Size:";
            // 
            // lblRestoreFinishedRestored
            // 
            this.lblRestoreFinishedRestored.AutoSize = true;
            this.lblRestoreFinishedRestored.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.lblRestoreFinishedRestored.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedRestored.Location = new System.Drawing.Point(120, 144);
            this.lblRestoreFinishedRestored.Name = "lblRestoreFinishedRestored";
            this.lblRestoreFinishedRestored.Size = new System.Drawing.Size(16, 16);
            this.lblRestoreFinishedRestored.TabIndex = 2;
            this.lblRestoreFinishedRestored.Text = "0";
            // 
            // lblRestoreFinishedRestoredTitle
            // 
            this.lblRestoreFinishedRestoredTitle.AutoSize = true;
            this.lblRestoreFinishedRestoredTitle.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoreFinishedRestoredTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedRestoredTitle.Location = new System.Drawing.Point(10, 144);
            this.lblRestoreFinishedRestoredTitle.Name = "lblRestoreFinishedRestoredTitle";
            this.lblRestoreFinishedRestoredTitle.Size = new System.Drawing.Size(70, 16);
            this.lblRestoreFinishedRestoredTitle.TabIndex = 1;
            this.lblRestoreFinishedRestoredTitle.Text = "Restored:";
            // 
            // lblRestoreFinishedState
            // 
            this.lblRestoreFinishedState.AutoSize = true;
            this.lblRestoreFinishedState.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRestoreFinishedState.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedState.Location = new System.Drawing.Point(10, 16);
            this.lblRestoreFinishedState.MaximumSize = new System.Drawing.Size(670, 80);
            this.lblRestoreFinishedState.Name = "lblRestoreFinishedState";
            this.lblRestoreFinishedState.Padding = new System.Windows.Forms.Padding(1);
            this.lblRestoreFinishedState.Size = new System.Drawing.Size(129, 18);
            this.lblRestoreFinishedState.TabIndex = 0;
            this.lblRestoreFinishedState.Text = "Restore completed";
            // 
            // lblRestoreFinishedStatusTitle
            // 
            this.lblRestoreFinishedStatusTitle.AutoSize = true;
            this.lblRestoreFinishedStatusTitle.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRestoreFinishedStatusTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreFinishedStatusTitle.Location = new System.Drawing.Point(14, 90);
            this.lblRestoreFinishedStatusTitle.Name = "lblRestoreFinishedStatusTitle";
            this.lblRestoreFinishedStatusTitle.Size = new System.Drawing.Size(136, 22);
            this.lblRestoreFinishedStatusTitle.TabIndex = 82;
            this.lblRestoreFinishedStatusTitle.Text = "Restore Status";
            // 
            // pnlFinishFooter
            // 
            this.pnlFinishFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.pnlFinishFooter.Controls.Add(this.btnFinish);
            this.pnlFinishFooter.Location = new System.Drawing.Point(0, 600);
            this.pnlFinishFooter.Name = "pnlFinishFooter";
            this.pnlFinishFooter.Size = new System.Drawing.Size(850, 50);
            this.pnlFinishFooter.TabIndex = 81;
            // 
            // btnFinish
            // 
            this.btnFinish.BackColor = System.Drawing.Color.Transparent;
            this.btnFinish.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnFinish.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnFinish.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnFinish.FlatAppearance.BorderSize = 0;
            this.btnFinish.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnFinish.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnFinish.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnFinish.Font = new System.Drawing.Font("Arial", 13F);
            this.btnFinish.ForeColor = System.Drawing.Color.White;
            this.btnFinish.Image = ((System.Drawing.Image)(resources.GetObject("btnFinish.Image")));
            this.btnFinish.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnFinish.Location = new System.Drawing.Point(650, 0);
            this.btnFinish.Name = "btnFinish";
            this.btnFinish.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.btnFinish.Size = new System.Drawing.Size(200, 50);
            this.btnFinish.TabIndex = 0;
            this.btnFinish.Text = "Close";
            this.btnFinish.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnFinish.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnFinish.UseVisualStyleBackColor = false;
            this.btnFinish.Click += new System.EventHandler(this.BtnFinishClick);
            // 
            // panel18
            // 
            this.panel18.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel18.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel18.Controls.Add(this.panalFinishProgBarContainer);
            this.panel18.Location = new System.Drawing.Point(50, 507);
            this.panel18.Name = "panel18";
            this.panel18.Size = new System.Drawing.Size(750, 36);
            this.panel18.TabIndex = 35;
            // 
            // panalFinishProgBarContainer
            // 
            this.panalFinishProgBarContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panalFinishProgBarContainer.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(215)))), ((int)(((byte)(215)))), ((int)(((byte)(215)))));
            this.panalFinishProgBarContainer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panalFinishProgBarContainer.Controls.Add(this.lblFinishProgressPercent);
            this.panalFinishProgBarContainer.Controls.Add(this.panelFinishProgBar);
            this.panalFinishProgBarContainer.Location = new System.Drawing.Point(2, 3);
            this.panalFinishProgBarContainer.Name = "panalFinishProgBarContainer";
            this.panalFinishProgBarContainer.Size = new System.Drawing.Size(744, 28);
            this.panalFinishProgBarContainer.TabIndex = 0;
            // 
            // lblFinishProgressPercent
            // 
            this.lblFinishProgressPercent.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblFinishProgressPercent.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFinishProgressPercent.Location = new System.Drawing.Point(335, -2);
            this.lblFinishProgressPercent.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.lblFinishProgressPercent.Name = "lblFinishProgressPercent";
            this.lblFinishProgressPercent.Size = new System.Drawing.Size(75, 37);
            this.lblFinishProgressPercent.TabIndex = 0;
            this.lblFinishProgressPercent.TabStop = false;
            this.lblFinishProgressPercent.Text = "100%";
            this.lblFinishProgressPercent.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            // 
            // panelFinishProgBar
            // 
            this.panelFinishProgBar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.panelFinishProgBar.Location = new System.Drawing.Point(0, 0);
            this.panelFinishProgBar.Name = "panelFinishProgBar";
            this.panelFinishProgBar.Size = new System.Drawing.Size(688, 32);
            this.panelFinishProgBar.TabIndex = 0;
            // 
            // pnlFinishHeader
            // 
            this.pnlFinishHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlFinishHeader.Controls.Add(this.lblRestoreFinishedPanelTitle);
            this.pnlFinishHeader.Controls.Add(this.pnlFinishAccent);
            this.pnlFinishHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlFinishHeader.Name = "pnlFinishHeader";
            this.pnlFinishHeader.Size = new System.Drawing.Size(850, 70);
            this.pnlFinishHeader.TabIndex = 80;
            // 
            // lblRestoreFinishedPanelTitle
            // 
            this.lblRestoreFinishedPanelTitle.AutoSize = true;
            this.lblRestoreFinishedPanelTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblRestoreFinishedPanelTitle.Font = new System.Drawing.Font("Arial", 16F);
            this.lblRestoreFinishedPanelTitle.ForeColor = System.Drawing.Color.White;
            this.lblRestoreFinishedPanelTitle.Location = new System.Drawing.Point(12, 21);
            this.lblRestoreFinishedPanelTitle.Name = "lblRestoreFinishedPanelTitle";
            this.lblRestoreFinishedPanelTitle.Size = new System.Drawing.Size(89, 25);
            this.lblRestoreFinishedPanelTitle.TabIndex = 38;
            this.lblRestoreFinishedPanelTitle.Text = "Restore";
            this.lblRestoreFinishedPanelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlFinishAccent
            // 
            this.pnlFinishAccent.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.pnlFinishAccent.Location = new System.Drawing.Point(0, 60);
            this.pnlFinishAccent.Name = "pnlFinishAccent";
            this.pnlFinishAccent.Size = new System.Drawing.Size(850, 10);
            this.pnlFinishAccent.TabIndex = 37;
            // 
            // btnRefresh2
            // 
            this.btnRefresh2.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnRefresh2.BackColor = System.Drawing.Color.Transparent;
            this.btnRefresh2.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnRefresh2.BackgroundImage")));
            this.btnRefresh2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRefresh2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRefresh2.FlatAppearance.BorderSize = 0;
            this.btnRefresh2.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnRefresh2.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.btnRefresh2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRefresh2.Location = new System.Drawing.Point(537, 106);
            this.btnRefresh2.Name = "btnRefresh2";
            this.btnRefresh2.Size = new System.Drawing.Size(30, 30);
            this.btnRefresh2.TabIndex = 90;
            this.RestoreTip.SetToolTip(this.btnRefresh2, "Refresh");
            this.btnRefresh2.UseVisualStyleBackColor = false;
            this.btnRefresh2.Click += new System.EventHandler(this.btnRefresh2_Click);
            // 
            // pnlRestoreType
            // 
            this.pnlRestoreType.Controls.Add(this.lblOR);
            this.pnlRestoreType.Controls.Add(this.btnRestoreTypeSQL);
            this.pnlRestoreType.Controls.Add(this.btnRestoreTypeFiles);
            this.pnlRestoreType.Controls.Add(this.lblRestoreType);
            this.pnlRestoreType.Controls.Add(this.pnlRestoreTypeFooter);
            this.pnlRestoreType.Controls.Add(this.pnlRestoreTypeHeader);
            this.pnlRestoreType.Location = new System.Drawing.Point(27, 76);
            this.pnlRestoreType.MaximumSize = new System.Drawing.Size(850, 650);
            this.pnlRestoreType.MinimumSize = new System.Drawing.Size(850, 650);
            this.pnlRestoreType.Name = "pnlRestoreType";
            this.pnlRestoreType.Size = new System.Drawing.Size(850, 650);
            this.pnlRestoreType.TabIndex = 85;
            this.pnlRestoreType.Visible = false;
            // 
            // lblOR
            // 
            this.lblOR.AutoSize = true;
            this.lblOR.Font = new System.Drawing.Font("Arial", 18.25F, System.Drawing.FontStyle.Bold);
            this.lblOR.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblOR.Location = new System.Drawing.Point(413, 331);
            this.lblOR.Name = "lblOR";
            this.lblOR.Size = new System.Drawing.Size(50, 30);
            this.lblOR.TabIndex = 87;
            this.lblOR.Text = "OR";
            // 
            // btnRestoreTypeSQL
            // 
            this.btnRestoreTypeSQL.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRestoreTypeSQL.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnRestoreTypeSQL.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRestoreTypeSQL.FlatAppearance.BorderSize = 0;
            this.btnRestoreTypeSQL.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnRestoreTypeSQL.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnRestoreTypeSQL.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreTypeSQL.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Bold);
            this.btnRestoreTypeSQL.ForeColor = System.Drawing.Color.White;
            this.btnRestoreTypeSQL.Image = ((System.Drawing.Image)(resources.GetObject("btnRestoreTypeSQL.Image")));
            this.btnRestoreTypeSQL.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRestoreTypeSQL.Location = new System.Drawing.Point(249, 379);
            this.btnRestoreTypeSQL.Name = "btnRestoreTypeSQL";
            this.btnRestoreTypeSQL.Size = new System.Drawing.Size(386, 88);
            this.btnRestoreTypeSQL.TabIndex = 86;
            this.btnRestoreTypeSQL.Text = "  SQL";
            this.btnRestoreTypeSQL.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnRestoreTypeSQL.UseVisualStyleBackColor = false;
            this.btnRestoreTypeSQL.MouseClick += new System.Windows.Forms.MouseEventHandler(this.btnRestoreTypeSQL_Click);
            // 
            // btnRestoreTypeFiles
            // 
            this.btnRestoreTypeFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRestoreTypeFiles.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnRestoreTypeFiles.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRestoreTypeFiles.FlatAppearance.BorderSize = 0;
            this.btnRestoreTypeFiles.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnRestoreTypeFiles.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnRestoreTypeFiles.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreTypeFiles.Font = new System.Drawing.Font("Arial", 16F, System.Drawing.FontStyle.Bold);
            this.btnRestoreTypeFiles.ForeColor = System.Drawing.Color.White;
            this.btnRestoreTypeFiles.Image = ((System.Drawing.Image)(resources.GetObject("btnRestoreTypeFiles.Image")));
            this.btnRestoreTypeFiles.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRestoreTypeFiles.Location = new System.Drawing.Point(249, 219);
            this.btnRestoreTypeFiles.Name = "btnRestoreTypeFiles";
            this.btnRestoreTypeFiles.Size = new System.Drawing.Size(386, 88);
            this.btnRestoreTypeFiles.TabIndex = 85;
            this.btnRestoreTypeFiles.Text = "  Files";
            this.btnRestoreTypeFiles.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnRestoreTypeFiles.UseVisualStyleBackColor = false;
            this.btnRestoreTypeFiles.Click += new System.EventHandler(this.btnRestoreTypeFiles_Click);
            // 
            // lblRestoreType
            // 
            this.lblRestoreType.AutoSize = true;
            this.lblRestoreType.Font = new System.Drawing.Font("Arial", 14F);
            this.lblRestoreType.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.lblRestoreType.Location = new System.Drawing.Point(62, 116);
            this.lblRestoreType.Name = "lblRestoreType";
            this.lblRestoreType.Size = new System.Drawing.Size(399, 22);
            this.lblRestoreType.TabIndex = 84;
            this.lblRestoreType.Text = "Select the type of restore you want to perform:";
            // 
            // pnlRestoreTypeFooter
            // 
            this.pnlRestoreTypeFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.pnlRestoreTypeFooter.Controls.Add(this.btnRestoreTypeClose);
            this.pnlRestoreTypeFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlRestoreTypeFooter.Location = new System.Drawing.Point(0, 600);
            this.pnlRestoreTypeFooter.Name = "pnlRestoreTypeFooter";
            this.pnlRestoreTypeFooter.Size = new System.Drawing.Size(850, 50);
            this.pnlRestoreTypeFooter.TabIndex = 83;
            // 
            // btnRestoreTypeClose
            // 
            this.btnRestoreTypeClose.BackColor = System.Drawing.Color.Transparent;
            this.btnRestoreTypeClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRestoreTypeClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRestoreTypeClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnRestoreTypeClose.FlatAppearance.BorderSize = 0;
            this.btnRestoreTypeClose.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnRestoreTypeClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnRestoreTypeClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRestoreTypeClose.Font = new System.Drawing.Font("Arial", 13F);
            this.btnRestoreTypeClose.ForeColor = System.Drawing.Color.White;
            this.btnRestoreTypeClose.Image = ((System.Drawing.Image)(resources.GetObject("btnRestoreTypeClose.Image")));
            this.btnRestoreTypeClose.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRestoreTypeClose.Location = new System.Drawing.Point(650, 0);
            this.btnRestoreTypeClose.Name = "btnRestoreTypeClose";
            this.btnRestoreTypeClose.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.btnRestoreTypeClose.Size = new System.Drawing.Size(200, 50);
            this.btnRestoreTypeClose.TabIndex = 77;
            this.btnRestoreTypeClose.Text = "Close";
            this.btnRestoreTypeClose.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnRestoreTypeClose.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnRestoreTypeClose.UseVisualStyleBackColor = false;
            this.btnRestoreTypeClose.Click += new System.EventHandler(this.btnRestoreTypeClose_Click);
            // 
            // pnlRestoreTypeHeader
            // 
            this.pnlRestoreTypeHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlRestoreTypeHeader.Controls.Add(this.ColorBandRestoreType);
            this.pnlRestoreTypeHeader.Controls.Add(this.lblRestoreTypeTitle);
            this.pnlRestoreTypeHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlRestoreTypeHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlRestoreTypeHeader.Name = "pnlRestoreTypeHeader";
            this.pnlRestoreTypeHeader.Size = new System.Drawing.Size(850, 70);
            this.pnlRestoreTypeHeader.TabIndex = 48;
            // 
            // ColorBandRestoreType
            // 
            this.ColorBandRestoreType.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.ColorBandRestoreType.Location = new System.Drawing.Point(0, 60);
            this.ColorBandRestoreType.Name = "ColorBandRestoreType";
            this.ColorBandRestoreType.Size = new System.Drawing.Size(850, 10);
            this.ColorBandRestoreType.TabIndex = 36;
            // 
            // lblRestoreTypeTitle
            // 
            this.lblRestoreTypeTitle.AutoSize = true;
            this.lblRestoreTypeTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblRestoreTypeTitle.Font = new System.Drawing.Font("Arial", 16F);
            this.lblRestoreTypeTitle.ForeColor = System.Drawing.Color.White;
            this.lblRestoreTypeTitle.Location = new System.Drawing.Point(12, 21);
            this.lblRestoreTypeTitle.Name = "lblRestoreTypeTitle";
            this.lblRestoreTypeTitle.Size = new System.Drawing.Size(89, 25);
            this.lblRestoreTypeTitle.TabIndex = 1;
            this.lblRestoreTypeTitle.Text = "Restore";
            this.lblRestoreTypeTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlSQLRestore
            // 
            this.pnlSQLRestore.Controls.Add(this.pnlSQLRestoreHeader);
            this.pnlSQLRestore.Controls.Add(this.pnlSQLLoader);
            this.pnlSQLRestore.Controls.Add(this.btnRefresh2);
            this.pnlSQLRestore.Controls.Add(this.lblPCName);
            this.pnlSQLRestore.Controls.Add(this.cmbMachines);
            this.pnlSQLRestore.Controls.Add(this.lblSQLDBTitle);
            this.pnlSQLRestore.Controls.Add(this.dgvDatabases);
            this.pnlSQLRestore.Controls.Add(this.pnlSQLRestoreFooter);
            this.pnlSQLRestore.Location = new System.Drawing.Point(53, 37);
            this.pnlSQLRestore.MaximumSize = new System.Drawing.Size(850, 650);
            this.pnlSQLRestore.MinimumSize = new System.Drawing.Size(850, 650);
            this.pnlSQLRestore.Name = "pnlSQLRestore";
            this.pnlSQLRestore.Size = new System.Drawing.Size(850, 650);
            this.pnlSQLRestore.TabIndex = 86;
            this.pnlSQLRestore.Visible = false;
            // 
            // pnlSQLRestoreHeader
            // 
            this.pnlSQLRestoreHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlSQLRestoreHeader.Controls.Add(this.lblSQLRestoreTitle);
            this.pnlSQLRestoreHeader.Controls.Add(this.ColorBandSQLRestore);
            this.pnlSQLRestoreHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlSQLRestoreHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlSQLRestoreHeader.Name = "pnlSQLRestoreHeader";
            this.pnlSQLRestoreHeader.Size = new System.Drawing.Size(850, 70);
            this.pnlSQLRestoreHeader.TabIndex = 49;
            // 
            // lblSQLRestoreTitle
            // 
            this.lblSQLRestoreTitle.AutoSize = true;
            this.lblSQLRestoreTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblSQLRestoreTitle.Font = new System.Drawing.Font("Arial", 16F);
            this.lblSQLRestoreTitle.ForeColor = System.Drawing.Color.White;
            this.lblSQLRestoreTitle.Location = new System.Drawing.Point(12, 21);
            this.lblSQLRestoreTitle.Name = "lblSQLRestoreTitle";
            this.lblSQLRestoreTitle.Size = new System.Drawing.Size(89, 25);
            this.lblSQLRestoreTitle.TabIndex = 1;
            this.lblSQLRestoreTitle.Text = "Restore";
            this.lblSQLRestoreTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ColorBandSQLRestore
            // 
            this.ColorBandSQLRestore.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.ColorBandSQLRestore.Location = new System.Drawing.Point(0, 60);
            this.ColorBandSQLRestore.Name = "ColorBandSQLRestore";
            this.ColorBandSQLRestore.Size = new System.Drawing.Size(850, 10);
            this.ColorBandSQLRestore.TabIndex = 36;
            // 
            // pnlSQLLoader
            // 
            this.pnlSQLLoader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.pnlSQLLoader.Controls.Add(this.panel1);
            this.pnlSQLLoader.Font = new System.Drawing.Font("Arial", 10F);
            this.pnlSQLLoader.Location = new System.Drawing.Point(350, 250);
            this.pnlSQLLoader.Name = "pnlSQLLoader";
            this.pnlSQLLoader.Size = new System.Drawing.Size(150, 150);
            this.pnlSQLLoader.TabIndex = 101;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.White;
            this.panel1.CausesValidation = false;
            this.panel1.Controls.Add(this.imgSQLLoader);
            this.panel1.Font = new System.Drawing.Font("Arial", 10F);
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(144, 144);
            this.panel1.TabIndex = 0;
            // 
            // imgSQLLoader
            // 
            this.imgSQLLoader.Image = ((System.Drawing.Image)(resources.GetObject("imgSQLLoader.Image")));
            this.imgSQLLoader.Location = new System.Drawing.Point(40, 40);
            this.imgSQLLoader.Margin = new System.Windows.Forms.Padding(2);
            this.imgSQLLoader.Name = "imgSQLLoader";
            this.imgSQLLoader.Size = new System.Drawing.Size(64, 64);
            this.imgSQLLoader.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.imgSQLLoader.TabIndex = 0;
            this.imgSQLLoader.TabStop = false;
            // 
            // lblPCName
            // 
            this.lblPCName.AutoSize = true;
            this.lblPCName.Font = new System.Drawing.Font("Arial", 10F);
            this.lblPCName.Location = new System.Drawing.Point(40, 115);
            this.lblPCName.Name = "lblPCName";
            this.lblPCName.Size = new System.Drawing.Size(110, 16);
            this.lblPCName.TabIndex = 88;
            this.lblPCName.Text = "Computer Name";
            // 
            // cmbMachines
            // 
            this.cmbMachines.Cursor = System.Windows.Forms.Cursors.Hand;
            this.cmbMachines.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMachines.Font = new System.Drawing.Font("Arial", 10F);
            this.cmbMachines.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.cmbMachines.FormattingEnabled = true;
            this.cmbMachines.Location = new System.Drawing.Point(168, 112);
            this.cmbMachines.Name = "cmbMachines";
            this.cmbMachines.Size = new System.Drawing.Size(361, 24);
            this.cmbMachines.TabIndex = 87;
            this.cmbMachines.SelectedValueChanged += new System.EventHandler(this.SQLMachineSelectionChanged);
            // 
            // lblSQLDBTitle
            // 
            this.lblSQLDBTitle.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lblSQLDBTitle.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSQLDBTitle.Location = new System.Drawing.Point(16, 78);
            this.lblSQLDBTitle.Name = "lblSQLDBTitle";
            this.lblSQLDBTitle.Size = new System.Drawing.Size(805, 22);
            this.lblSQLDBTitle.TabIndex = 86;
            this.lblSQLDBTitle.Text = "Restore Databases from Server";
            // 
            // dgvDatabases
            // 
            this.dgvDatabases.BackgroundColor = System.Drawing.Color.White;
            dataGridViewCellStyle11.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle11.BackColor = System.Drawing.SystemColors.MenuBar;
            dataGridViewCellStyle11.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle11.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle11.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle11.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle11.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgvDatabases.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle11;
            this.dgvDatabases.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dgvDatabases.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Select,
            this.DatabaseName,
            this.LastBackup,
            this.SelectedTime,
            this.Timeline,
            this.JobID,
            this.Index});
            this.dgvDatabases.EnableHeadersVisualStyles = false;
            this.dgvDatabases.GridColor = System.Drawing.Color.White;
            this.dgvDatabases.Location = new System.Drawing.Point(37, 143);
            this.dgvDatabases.Name = "dgvDatabases";
            this.dgvDatabases.ReadOnly = true;
            this.dgvDatabases.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.dgvDatabases.RowHeadersVisible = false;
            this.dgvDatabases.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dgvDatabases.Size = new System.Drawing.Size(771, 448);
            this.dgvDatabases.TabIndex = 85;
            this.dgvDatabases.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvDatabases_CellClick);
            this.dgvDatabases.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvDatabases_CellContentClick);
            this.dgvDatabases.CellMouseEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvDatabases_CellMouseEnter);
            this.dgvDatabases.CellMouseLeave += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvDatabases_CellMouseLeave);
            this.dgvDatabases.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dgvDatabases_ColumnHeaderMouseClick);
            // 
            // Select
            // 
            this.Select.HeaderText = "";
            this.Select.Name = "Select";
            this.Select.ReadOnly = true;
            this.Select.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.Select.Width = 35;
            // 
            // DatabaseName
            // 
            this.DatabaseName.DataPropertyName = "DatabaseName";
            dataGridViewCellStyle12.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.DatabaseName.DefaultCellStyle = dataGridViewCellStyle12;
            this.DatabaseName.HeaderText = "Database Name";
            this.DatabaseName.Name = "DatabaseName";
            this.DatabaseName.ReadOnly = true;
            this.DatabaseName.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.DatabaseName.Width = 300;
            // 
            // LastBackup
            // 
            this.LastBackup.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.LastBackup.DataPropertyName = "LastBackup";
            dataGridViewCellStyle13.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.LastBackup.DefaultCellStyle = dataGridViewCellStyle13;
            this.LastBackup.HeaderText = "Last Backup";
            this.LastBackup.Name = "LastBackup";
            this.LastBackup.ReadOnly = true;
            this.LastBackup.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // SelectedTime
            // 
            this.SelectedTime.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.SelectedTime.DataPropertyName = "SelectedTime";
            dataGridViewCellStyle14.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.SelectedTime.DefaultCellStyle = dataGridViewCellStyle14;
            this.SelectedTime.HeaderText = "Selected Time";
            this.SelectedTime.Name = "SelectedTime";
            this.SelectedTime.ReadOnly = true;
            this.SelectedTime.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // Timeline
            // 
            this.Timeline.ActiveLinkColor = System.Drawing.Color.White;
            this.Timeline.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Timeline.DataPropertyName = "Timeline";
            dataGridViewCellStyle15.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            this.Timeline.DefaultCellStyle = dataGridViewCellStyle15;
            this.Timeline.HeaderText = "Point in Time";
            this.Timeline.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.Timeline.Name = "Timeline";
            this.Timeline.ReadOnly = true;
            this.Timeline.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.Timeline.VisitedLinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            // 
            // JobID
            // 
            this.JobID.DataPropertyName = "JobID";
            this.JobID.HeaderText = "JobID";
            this.JobID.Name = "JobID";
            this.JobID.ReadOnly = true;
            this.JobID.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.JobID.Visible = false;
            // 
            // Index
            // 
            this.Index.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Index.DataPropertyName = "Index";
            this.Index.HeaderText = "Index";
            this.Index.Name = "Index";
            this.Index.ReadOnly = true;
            this.Index.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.Index.Visible = false;
            // 
            // pnlSQLRestoreFooter
            // 
            this.pnlSQLRestoreFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.pnlSQLRestoreFooter.Controls.Add(this.btnSQLRestoreBack);
            this.pnlSQLRestoreFooter.Controls.Add(this.btnSQLRestoreNext);
            this.pnlSQLRestoreFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlSQLRestoreFooter.Location = new System.Drawing.Point(0, 600);
            this.pnlSQLRestoreFooter.Name = "pnlSQLRestoreFooter";
            this.pnlSQLRestoreFooter.Size = new System.Drawing.Size(850, 50);
            this.pnlSQLRestoreFooter.TabIndex = 84;
            // 
            // btnSQLRestoreBack
            // 
            this.btnSQLRestoreBack.BackColor = System.Drawing.Color.Transparent;
            this.btnSQLRestoreBack.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnSQLRestoreBack.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnSQLRestoreBack.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnSQLRestoreBack.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnSQLRestoreBack.FlatAppearance.BorderSize = 0;
            this.btnSQLRestoreBack.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnSQLRestoreBack.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnSQLRestoreBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSQLRestoreBack.Font = new System.Drawing.Font("Arial", 13F);
            this.btnSQLRestoreBack.ForeColor = System.Drawing.Color.White;
            this.btnSQLRestoreBack.Image = ((System.Drawing.Image)(resources.GetObject("btnSQLRestoreBack.Image")));
            this.btnSQLRestoreBack.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSQLRestoreBack.Location = new System.Drawing.Point(0, 0);
            this.btnSQLRestoreBack.Name = "btnSQLRestoreBack";
            this.btnSQLRestoreBack.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.btnSQLRestoreBack.Size = new System.Drawing.Size(200, 50);
            this.btnSQLRestoreBack.TabIndex = 78;
            this.btnSQLRestoreBack.Text = "Back";
            this.btnSQLRestoreBack.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSQLRestoreBack.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnSQLRestoreBack.UseVisualStyleBackColor = false;
            this.btnSQLRestoreBack.MouseClick += new System.Windows.Forms.MouseEventHandler(this.btnSQLRestoreBack_Click);
            // 
            // btnSQLRestoreNext
            // 
            this.btnSQLRestoreNext.AutoSize = true;
            this.btnSQLRestoreNext.BackColor = System.Drawing.Color.Transparent;
            this.btnSQLRestoreNext.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnSQLRestoreNext.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnSQLRestoreNext.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnSQLRestoreNext.FlatAppearance.BorderSize = 0;
            this.btnSQLRestoreNext.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnSQLRestoreNext.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnSQLRestoreNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSQLRestoreNext.Font = new System.Drawing.Font("Arial", 13F);
            this.btnSQLRestoreNext.ForeColor = System.Drawing.Color.White;
            this.btnSQLRestoreNext.Image = ((System.Drawing.Image)(resources.GetObject("btnSQLRestoreNext.Image")));
            this.btnSQLRestoreNext.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnSQLRestoreNext.Location = new System.Drawing.Point(650, 0);
            this.btnSQLRestoreNext.Name = "btnSQLRestoreNext";
            this.btnSQLRestoreNext.Padding = new System.Windows.Forms.Padding(0, 0, 12, 0);
            this.btnSQLRestoreNext.Size = new System.Drawing.Size(200, 50);
            this.btnSQLRestoreNext.TabIndex = 77;
            this.btnSQLRestoreNext.Text = "Next";
            this.btnSQLRestoreNext.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnSQLRestoreNext.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnSQLRestoreNext.UseVisualStyleBackColor = false;
            this.btnSQLRestoreNext.MouseClick += new System.Windows.Forms.MouseEventHandler(this.btnSQLRestoreOptionsNext_Click);
            // 
            // pnlSQLRestoreOptions
            // 
            this.pnlSQLRestoreOptions.Controls.Add(this.pnlSQLRestoreOptionsHeader);
            this.pnlSQLRestoreOptions.Controls.Add(this.rbManualPathRestore);
            this.pnlSQLRestoreOptions.Controls.Add(this.rbLocalPathRestore);
            this.pnlSQLRestoreOptions.Controls.Add(this.lblManualPathRestore);
            this.pnlSQLRestoreOptions.Controls.Add(this.txtManualPathRestore);
            this.pnlSQLRestoreOptions.Controls.Add(this.pnlSQLOptionsLoader);
            this.pnlSQLRestoreOptions.Controls.Add(this.cmbLocalDrivesRestore);
            this.pnlSQLRestoreOptions.Controls.Add(this.ckbDeleteAfterRestore);
            this.pnlSQLRestoreOptions.Controls.Add(this.lblSeparator);
            this.pnlSQLRestoreOptions.Controls.Add(this.lblDLocation);
            this.pnlSQLRestoreOptions.Controls.Add(this.btnBrowseBackupFile);
            this.pnlSQLRestoreOptions.Controls.Add(this.txtBoxBackupFile);
            this.pnlSQLRestoreOptions.Controls.Add(this.lblBackupFile);
            this.pnlSQLRestoreOptions.Controls.Add(this.ckbTaillogNoRecovery);
            this.pnlSQLRestoreOptions.Controls.Add(this.ckbTaillogRestore);
            this.pnlSQLRestoreOptions.Controls.Add(this.lblTaillogBackup);
            this.pnlSQLRestoreOptions.Controls.Add(this.label1);
            this.pnlSQLRestoreOptions.Controls.Add(this.btnBrowseStandbyFile);
            this.pnlSQLRestoreOptions.Controls.Add(this.txtBoxStandbyFile);
            this.pnlSQLRestoreOptions.Controls.Add(this.lblStandby);
            this.pnlSQLRestoreOptions.Controls.Add(this.cmbRecoveryState);
            this.pnlSQLRestoreOptions.Controls.Add(this.lblRecoveryState);
            this.pnlSQLRestoreOptions.Controls.Add(this.ckbSQLRestrict);
            this.pnlSQLRestoreOptions.Controls.Add(this.ckbSQLPreserve);
            this.pnlSQLRestoreOptions.Controls.Add(this.ckbSQLOverwrite);
            this.pnlSQLRestoreOptions.Controls.Add(this.lblSQLRestoreOptions);
            this.pnlSQLRestoreOptions.Controls.Add(this.pnlSQLRestoreOptionsFooter);
            this.pnlSQLRestoreOptions.Location = new System.Drawing.Point(75, 22);
            this.pnlSQLRestoreOptions.MaximumSize = new System.Drawing.Size(850, 650);
            this.pnlSQLRestoreOptions.MinimumSize = new System.Drawing.Size(850, 650);
            this.pnlSQLRestoreOptions.Name = "pnlSQLRestoreOptions";
            this.pnlSQLRestoreOptions.Size = new System.Drawing.Size(850, 650);
            this.pnlSQLRestoreOptions.TabIndex = 87;
            // 
            // pnlSQLRestoreOptionsHeader
            // 
            this.pnlSQLRestoreOptionsHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlSQLRestoreOptionsHeader.Controls.Add(this.ColorBandSQLRestoreOptions);
            this.pnlSQLRestoreOptionsHeader.Controls.Add(this.lblSQLRestoreOptionsTitle);
            this.pnlSQLRestoreOptionsHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlSQLRestoreOptionsHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlSQLRestoreOptionsHeader.Name = "pnlSQLRestoreOptionsHeader";
            this.pnlSQLRestoreOptionsHeader.Size = new System.Drawing.Size(850, 70);
            this.pnlSQLRestoreOptionsHeader.TabIndex = 49;
            // 
            // ColorBandSQLRestoreOptions
            // 
            this.ColorBandSQLRestoreOptions.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.ColorBandSQLRestoreOptions.Location = new System.Drawing.Point(0, 60);
            this.ColorBandSQLRestoreOptions.Name = "ColorBandSQLRestoreOptions";
            this.ColorBandSQLRestoreOptions.Size = new System.Drawing.Size(850, 10);
            this.ColorBandSQLRestoreOptions.TabIndex = 36;
            // 
            // lblSQLRestoreOptionsTitle
            // 
            this.lblSQLRestoreOptionsTitle.AutoSize = true;
            this.lblSQLRestoreOptionsTitle.BackColor = System.Drawing.Color.Transparent;
            this.lblSQLRestoreOptionsTitle.Font = new System.Drawing.Font("Arial", 16F);
            this.lblSQLRestoreOptionsTitle.ForeColor = System.Drawing.Color.White;
            this.lblSQLRestoreOptionsTitle.Location = new System.Drawing.Point(12, 21);
            this.lblSQLRestoreOptionsTitle.Name = "lblSQLRestoreOptionsTitle";
            this.lblSQLRestoreOptionsTitle.Size = new System.Drawing.Size(89, 25);
            this.lblSQLRestoreOptionsTitle.TabIndex = 1;
            this.lblSQLRestoreOptionsTitle.Text = "Restore";
            this.lblSQLRestoreOptionsTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // rbManualPathRestore
            // 
            this.rbManualPathRestore.AutoSize = true;
            this.rbManualPathRestore.Font = new System.Drawing.Font("Arial", 10F);
            this.rbManualPathRestore.Location = new System.Drawing.Point(35, 516);
            this.rbManualPathRestore.Name = "rbManualPathRestore";
            this.rbManualPathRestore.Size = new System.Drawing.Size(108, 20);
            this.rbManualPathRestore.TabIndex = 111;
            this.rbManualPathRestore.TabStop = true;
            this.rbManualPathRestore.Text = "Choose Path";
            this.rbManualPathRestore.UseVisualStyleBackColor = true;
            this.rbManualPathRestore.CheckedChanged += new System.EventHandler(this.rbManualPathRestore_CheckedChanged);
            // 
            // rbLocalPathRestore
            // 
            this.rbLocalPathRestore.AutoSize = true;
            this.rbLocalPathRestore.Checked = true;
            this.rbLocalPathRestore.Font = new System.Drawing.Font("Arial", 10F);
            this.rbLocalPathRestore.Location = new System.Drawing.Point(35, 459);
            this.rbLocalPathRestore.Name = "rbLocalPathRestore";
            this.rbLocalPathRestore.Size = new System.Drawing.Size(104, 20);
            this.rbLocalPathRestore.TabIndex = 110;
            this.rbLocalPathRestore.TabStop = true;
            this.rbLocalPathRestore.Text = "Local Drives";
            this.rbLocalPathRestore.UseVisualStyleBackColor = true;
            this.rbLocalPathRestore.CheckedChanged += new System.EventHandler(this.rbLocalPathRestore_CheckedChanged);
            // 
            // lblManualPathRestore
            // 
            this.lblManualPathRestore.AutoSize = true;
            this.lblManualPathRestore.Font = new System.Drawing.Font("Arial", 10F);
            this.lblManualPathRestore.Location = new System.Drawing.Point(62, 540);
            this.lblManualPathRestore.Name = "lblManualPathRestore";
            this.lblManualPathRestore.Size = new System.Drawing.Size(163, 16);
            this.lblManualPathRestore.TabIndex = 109;
            this.lblManualPathRestore.Text = "Type Download Location";
            // 
            // txtManualPathRestore
            // 
            this.txtManualPathRestore.Font = new System.Drawing.Font("Arial", 10F);
            this.txtManualPathRestore.Location = new System.Drawing.Point(229, 534);
            this.txtManualPathRestore.Name = "txtManualPathRestore";
            this.txtManualPathRestore.Size = new System.Drawing.Size(463, 23);
            this.txtManualPathRestore.TabIndex = 108;
            // 
            // pnlSQLOptionsLoader
            // 
            this.pnlSQLOptionsLoader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(217)))), ((int)(((byte)(75)))), ((int)(((byte)(31)))));
            this.pnlSQLOptionsLoader.Controls.Add(this.panel2);
            this.pnlSQLOptionsLoader.Font = new System.Drawing.Font("Arial", 10F);
            this.pnlSQLOptionsLoader.Location = new System.Drawing.Point(350, 250);
            this.pnlSQLOptionsLoader.Name = "pnlSQLOptionsLoader";
            this.pnlSQLOptionsLoader.Size = new System.Drawing.Size(150, 150);
            this.pnlSQLOptionsLoader.TabIndex = 107;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.White;
            this.panel2.CausesValidation = false;
            this.panel2.Controls.Add(this.pictureBox1);
            this.panel2.Font = new System.Drawing.Font("Arial", 10F);
            this.panel2.Location = new System.Drawing.Point(3, 3);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(144, 144);
            this.panel2.TabIndex = 0;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(40, 40);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(2);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(64, 64);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // cmbLocalDrivesRestore
            // 
            this.cmbLocalDrivesRestore.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLocalDrivesRestore.Font = new System.Drawing.Font("Arial", 10F);
            this.cmbLocalDrivesRestore.FormattingEnabled = true;
            this.cmbLocalDrivesRestore.Location = new System.Drawing.Point(202, 487);
            this.cmbLocalDrivesRestore.Name = "cmbLocalDrivesRestore";
            this.cmbLocalDrivesRestore.Size = new System.Drawing.Size(73, 24);
            this.cmbLocalDrivesRestore.TabIndex = 106;
            // 
            // ckbDeleteAfterRestore
            // 
            this.ckbDeleteAfterRestore.AutoSize = true;
            this.ckbDeleteAfterRestore.Checked = true;
            this.ckbDeleteAfterRestore.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ckbDeleteAfterRestore.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbDeleteAfterRestore.Location = new System.Drawing.Point(35, 569);
            this.ckbDeleteAfterRestore.Name = "ckbDeleteAfterRestore";
            this.ckbDeleteAfterRestore.Size = new System.Drawing.Size(226, 20);
            this.ckbDeleteAfterRestore.TabIndex = 105;
            this.ckbDeleteAfterRestore.Text = "Delete backup file after restore.";
            this.ckbDeleteAfterRestore.UseVisualStyleBackColor = true;
            // 
            // lblSeparator
            // 
            this.lblSeparator.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblSeparator.Location = new System.Drawing.Point(35, 448);
            this.lblSeparator.Name = "lblSeparator";
            this.lblSeparator.Size = new System.Drawing.Size(735, 2);
            this.lblSeparator.TabIndex = 104;
            // 
            // lblDLocation
            // 
            this.lblDLocation.AutoSize = true;
            this.lblDLocation.Font = new System.Drawing.Font("Arial", 10F);
            this.lblDLocation.Location = new System.Drawing.Point(65, 490);
            this.lblDLocation.Name = "lblDLocation";
            this.lblDLocation.Size = new System.Drawing.Size(128, 16);
            this.lblDLocation.TabIndex = 101;
            this.lblDLocation.Text = "Download Location";
            // 
            // btnBrowseBackupFile
            // 
            this.btnBrowseBackupFile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowseBackupFile.Font = new System.Drawing.Font("Arial", 10F);
            this.btnBrowseBackupFile.Location = new System.Drawing.Point(698, 404);
            this.btnBrowseBackupFile.Name = "btnBrowseBackupFile";
            this.btnBrowseBackupFile.Size = new System.Drawing.Size(75, 28);
            this.btnBrowseBackupFile.TabIndex = 100;
            this.btnBrowseBackupFile.UseVisualStyleBackColor = true;
            this.btnBrowseBackupFile.Click += new System.EventHandler(this.btnBrowseBackupFile_Click);
            // 
            // txtBoxBackupFile
            // 
            this.txtBoxBackupFile.Font = new System.Drawing.Font("Arial", 10F);
            this.txtBoxBackupFile.Location = new System.Drawing.Point(181, 407);
            this.txtBoxBackupFile.Name = "txtBoxBackupFile";
            this.txtBoxBackupFile.Size = new System.Drawing.Size(448, 23);
            this.txtBoxBackupFile.TabIndex = 99;
            // 
            // lblBackupFile
            // 
            this.lblBackupFile.AutoSize = true;
            this.lblBackupFile.Font = new System.Drawing.Font("Arial", 10F);
            this.lblBackupFile.Location = new System.Drawing.Point(69, 410);
            this.lblBackupFile.Name = "lblBackupFile";
            this.lblBackupFile.Size = new System.Drawing.Size(82, 16);
            this.lblBackupFile.TabIndex = 98;
            this.lblBackupFile.Text = "Backup File";
            // 
            // ckbTaillogNoRecovery
            // 
            this.ckbTaillogNoRecovery.AutoSize = true;
            this.ckbTaillogNoRecovery.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbTaillogNoRecovery.Location = new System.Drawing.Point(72, 366);
            this.ckbTaillogNoRecovery.Name = "ckbTaillogNoRecovery";
            this.ckbTaillogNoRecovery.Size = new System.Drawing.Size(461, 20);
            this.ckbTaillogNoRecovery.TabIndex = 97;
            this.ckbTaillogNoRecovery.Text = "Leave source Database in the restoring state (WITH NORECOVERY)";
            this.ckbTaillogNoRecovery.UseVisualStyleBackColor = true;
            // 
            // ckbTaillogRestore
            // 
            this.ckbTaillogRestore.AutoSize = true;
            this.ckbTaillogRestore.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbTaillogRestore.Location = new System.Drawing.Point(42, 335);
            this.ckbTaillogRestore.Name = "ckbTaillogRestore";
            this.ckbTaillogRestore.Size = new System.Drawing.Size(255, 20);
            this.ckbTaillogRestore.TabIndex = 96;
            this.ckbTaillogRestore.Text = "Take Tail-Log backup before restore";
            this.ckbTaillogRestore.UseVisualStyleBackColor = true;
            this.ckbTaillogRestore.CheckStateChanged += new System.EventHandler(this.ckbTaillogRestore_CheckStateChanged);
            // 
            // lblTaillogBackup
            // 
            this.lblTaillogBackup.AutoSize = true;
            this.lblTaillogBackup.Font = new System.Drawing.Font("Arial", 12F);
            this.lblTaillogBackup.Location = new System.Drawing.Point(23, 302);
            this.lblTaillogBackup.Name = "lblTaillogBackup";
            this.lblTaillogBackup.Size = new System.Drawing.Size(120, 18);
            this.lblTaillogBackup.TabIndex = 95;
            this.lblTaillogBackup.Text = "Tail-Log Backup";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.label1.Location = new System.Drawing.Point(43, 259);
            this.label1.MaximumSize = new System.Drawing.Size(750, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(742, 13);
            this.label1.TabIndex = 94;
            this.label1.Text = "Leave the database in read-only mode. Undo uncommitted transactions but save the undo actions in a standby file so that recovery effects can be reversed.";
            // 
            // btnBrowseStandbyFile
            // 
            this.btnBrowseStandbyFile.Enabled = false;
            this.btnBrowseStandbyFile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBrowseStandbyFile.Font = new System.Drawing.Font("Arial", 10F);
            this.btnBrowseStandbyFile.Location = new System.Drawing.Point(698, 226);
            this.btnBrowseStandbyFile.Name = "btnBrowseStandbyFile";
            this.btnBrowseStandbyFile.Size = new System.Drawing.Size(75, 28);
            this.btnBrowseStandbyFile.TabIndex = 93;
            this.btnBrowseStandbyFile.UseVisualStyleBackColor = true;
            this.btnBrowseStandbyFile.Click += new System.EventHandler(this.btnBrowseStandbyFile_Click);
            // 
            // txtBoxStandbyFile
            // 
            this.txtBoxStandbyFile.Enabled = false;
            this.txtBoxStandbyFile.Font = new System.Drawing.Font("Arial", 10F);
            this.txtBoxStandbyFile.Location = new System.Drawing.Point(155, 229);
            this.txtBoxStandbyFile.Name = "txtBoxStandbyFile";
            this.txtBoxStandbyFile.Size = new System.Drawing.Size(537, 23);
            this.txtBoxStandbyFile.TabIndex = 92;
            // 
            // lblStandby
            // 
            this.lblStandby.AutoSize = true;
            this.lblStandby.Font = new System.Drawing.Font("Arial", 10F);
            this.lblStandby.Location = new System.Drawing.Point(56, 229);
            this.lblStandby.Name = "lblStandby";
            this.lblStandby.Size = new System.Drawing.Size(87, 16);
            this.lblStandby.TabIndex = 91;
            this.lblStandby.Text = "Standby File";
            // 
            // cmbRecoveryState
            // 
            this.cmbRecoveryState.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbRecoveryState.Font = new System.Drawing.Font("Arial", 10F);
            this.cmbRecoveryState.FormattingEnabled = true;
            this.cmbRecoveryState.Items.AddRange(new object[] {
            "RESTORE WITH RECOVERY",
            "RESTORE WITH NO RECOVERY",
            "RESTORE WITH STANDBY"});
            this.cmbRecoveryState.Location = new System.Drawing.Point(155, 198);
            this.cmbRecoveryState.Name = "cmbRecoveryState";
            this.cmbRecoveryState.Size = new System.Drawing.Size(592, 24);
            this.cmbRecoveryState.TabIndex = 90;
            this.cmbRecoveryState.SelectedIndexChanged += new System.EventHandler(this.cmbRecoveryState_SelectedIndexChanged);
            // 
            // lblRecoveryState
            // 
            this.lblRecoveryState.AutoSize = true;
            this.lblRecoveryState.Font = new System.Drawing.Font("Arial", 10F);
            this.lblRecoveryState.Location = new System.Drawing.Point(43, 201);
            this.lblRecoveryState.Name = "lblRecoveryState";
            this.lblRecoveryState.Size = new System.Drawing.Size(105, 16);
            this.lblRecoveryState.TabIndex = 89;
            this.lblRecoveryState.Text = "Recovery State";
            // 
            // ckbSQLRestrict
            // 
            this.ckbSQLRestrict.AutoSize = true;
            this.ckbSQLRestrict.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbSQLRestrict.Location = new System.Drawing.Point(42, 162);
            this.ckbSQLRestrict.Name = "ckbSQLRestrict";
            this.ckbSQLRestrict.Size = new System.Drawing.Size(285, 20);
            this.ckbSQLRestrict.TabIndex = 88;
            this.ckbSQLRestrict.Text = "Restrict access to the restored Database";
            this.ckbSQLRestrict.UseVisualStyleBackColor = true;
            // 
            // ckbSQLPreserve
            // 
            this.ckbSQLPreserve.AutoSize = true;
            this.ckbSQLPreserve.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbSQLPreserve.Location = new System.Drawing.Point(42, 141);
            this.ckbSQLPreserve.Name = "ckbSQLPreserve";
            this.ckbSQLPreserve.Size = new System.Drawing.Size(230, 20);
            this.ckbSQLPreserve.TabIndex = 87;
            this.ckbSQLPreserve.Text = "Preserve the replication settings";
            this.ckbSQLPreserve.UseVisualStyleBackColor = true;
            // 
            // ckbSQLOverwrite
            // 
            this.ckbSQLOverwrite.AutoSize = true;
            this.ckbSQLOverwrite.Font = new System.Drawing.Font("Arial", 10F);
            this.ckbSQLOverwrite.Location = new System.Drawing.Point(42, 120);
            this.ckbSQLOverwrite.Name = "ckbSQLOverwrite";
            this.ckbSQLOverwrite.Size = new System.Drawing.Size(227, 20);
            this.ckbSQLOverwrite.TabIndex = 86;
            this.ckbSQLOverwrite.Text = "Overwrite the existing Database";
            this.ckbSQLOverwrite.UseVisualStyleBackColor = true;
            // 
            // lblSQLRestoreOptions
            // 
            this.lblSQLRestoreOptions.AutoSize = true;
            this.lblSQLRestoreOptions.Font = new System.Drawing.Font("Arial", 12F);
            this.lblSQLRestoreOptions.Location = new System.Drawing.Point(23, 89);
            this.lblSQLRestoreOptions.Name = "lblSQLRestoreOptions";
            this.lblSQLRestoreOptions.Size = new System.Drawing.Size(121, 18);
            this.lblSQLRestoreOptions.TabIndex = 85;
            this.lblSQLRestoreOptions.Text = "Restore Options";
            // 
            // pnlSQLRestoreOptionsFooter
            // 
            this.pnlSQLRestoreOptionsFooter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.pnlSQLRestoreOptionsFooter.Controls.Add(this.btnSQLRestoreOptionsBack);
            this.pnlSQLRestoreOptionsFooter.Controls.Add(this.btnSQLRestoreOptionsDone);
            this.pnlSQLRestoreOptionsFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlSQLRestoreOptionsFooter.Location = new System.Drawing.Point(0, 600);
            this.pnlSQLRestoreOptionsFooter.Name = "pnlSQLRestoreOptionsFooter";
            this.pnlSQLRestoreOptionsFooter.Size = new System.Drawing.Size(850, 50);
            this.pnlSQLRestoreOptionsFooter.TabIndex = 84;
            // 
            // btnSQLRestoreOptionsBack
            // 
            this.btnSQLRestoreOptionsBack.BackColor = System.Drawing.Color.Transparent;
            this.btnSQLRestoreOptionsBack.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnSQLRestoreOptionsBack.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnSQLRestoreOptionsBack.Dock = System.Windows.Forms.DockStyle.Left;
            this.btnSQLRestoreOptionsBack.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnSQLRestoreOptionsBack.FlatAppearance.BorderSize = 0;
            this.btnSQLRestoreOptionsBack.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.btnSQLRestoreOptionsBack.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnSQLRestoreOptionsBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSQLRestoreOptionsBack.Font = new System.Drawing.Font("Arial", 13F);
            this.btnSQLRestoreOptionsBack.ForeColor = System.Drawing.Color.White;
            this.btnSQLRestoreOptionsBack.Image = ((System.Drawing.Image)(resources.GetObject("btnSQLRestoreOptionsBack.Image")));
            this.btnSQLRestoreOptionsBack.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSQLRestoreOptionsBack.Location = new System.Drawing.Point(0, 0);
            this.btnSQLRestoreOptionsBack.Name = "btnSQLRestoreOptionsBack";
            this.btnSQLRestoreOptionsBack.Padding = new System.Windows.Forms.Padding(10, 0, 0, 0);
            this.btnSQLRestoreOptionsBack.Size = new System.Drawing.Size(200, 50);
            this.btnSQLRestoreOptionsBack.TabIndex = 79;
            this.btnSQLRestoreOptionsBack.Text = "Back";
            this.btnSQLRestoreOptionsBack.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSQLRestoreOptionsBack.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnSQLRestoreOptionsBack.UseVisualStyleBackColor = false;
            this.btnSQLRestoreOptionsBack.MouseClick += new System.Windows.Forms.MouseEventHandler(this.btnSQLRestoreOptionsBack_Click);
            // 
            // btnSQLRestoreOptionsDone
            // 
            this.btnSQLRestoreOptionsDone.BackColor = System.Drawing.Color.Transparent;
            this.btnSQLRestoreOptionsDone.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnSQLRestoreOptionsDone.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnSQLRestoreOptionsDone.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnSQLRestoreOptionsDone.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(38)))), ((int)(((byte)(38)))));
            this.btnSQLRestoreOptionsDone.FlatAppearance.BorderSize = 0;
            this.btnSQLRestoreOptionsDone.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnSQLRestoreOptionsDone.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(56)))), ((int)(((byte)(56)))));
            this.btnSQLRestoreOptionsDone.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSQLRestoreOptionsDone.Font = new System.Drawing.Font("Arial", 13F);
            this.btnSQLRestoreOptionsDone.ForeColor = System.Drawing.Color.White;
            this.btnSQLRestoreOptionsDone.Image = ((System.Drawing.Image)(resources.GetObject("btnSQLRestoreOptionsDone.Image")));
            this.btnSQLRestoreOptionsDone.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnSQLRestoreOptionsDone.Location = new System.Drawing.Point(650, 0);
            this.btnSQLRestoreOptionsDone.Name = "btnSQLRestoreOptionsDone";
            this.btnSQLRestoreOptionsDone.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.btnSQLRestoreOptionsDone.Size = new System.Drawing.Size(200, 50);
            this.btnSQLRestoreOptionsDone.TabIndex = 77;
            this.btnSQLRestoreOptionsDone.Text = "Done";
            this.btnSQLRestoreOptionsDone.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnSQLRestoreOptionsDone.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnSQLRestoreOptionsDone.UseVisualStyleBackColor = false;
            this.btnSQLRestoreOptionsDone.Click += new System.EventHandler(this.btnSQLRestoreOptionsDone_Click);
            // 
            // RestoreForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(1370, 749);
            this.Controls.Add(this.pnlSQLRestoreOptions);
            this.Controls.Add(this.panelRestoreProgress);
            this.Controls.Add(this.panelBrowse);
            this.Controls.Add(this.panelRestoreFinished);
            this.Controls.Add(this.panelOptions);
            this.Controls.Add(this.pnlRestoreType);
            this.Controls.Add(this.panelAuth);
            this.Controls.Add(this.pnlSQLRestore);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "RestoreForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Dalvonia";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClose);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.RestoreForm_Shown);
            this.ResizeEnd += new System.EventHandler(this.RestoreForm_ResizeEnd);
            this.panelAuth.ResumeLayout(false);
            this.panelAuth.PerformLayout();
            this.pnlAuthHeader.ResumeLayout(false);
            this.pnlAuthHeader.PerformLayout();
            this.pnlSocialMediaRestore.ResumeLayout(false);
            this.panelAuthControls.ResumeLayout(false);
            this.panelAuthControls.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgSignInLoaderRestore)).EndInit();
            this.pnlAuthFooter.ResumeLayout(false);
            this.panelOptions.ResumeLayout(false);
            this.panelOptions.PerformLayout();
            this.panel19.ResumeLayout(false);
            this.panel19.PerformLayout();
            this.pnlOptionsHeader.ResumeLayout(false);
            this.pnlOptionsHeader.PerformLayout();
            this.pnlOptionsFooter.ResumeLayout(false);
            this.panelRestoreOptionsLocation.ResumeLayout(false);
            this.panelRestoreOptionsLocation.PerformLayout();
            this.panelResOptReplaceExpandable.ResumeLayout(false);
            this.panelBrowse.ResumeLayout(false);
            this.panelBrowse.PerformLayout();
            this.pnlSettingsLoader.ResumeLayout(false);
            this.panel13.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ImgLoader)).EndInit();
            this.pnlNavContainer.ResumeLayout(false);
            this.pnlNavContainer.PerformLayout();
            this.pnlLeft.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgLeftCrumb)).EndInit();
            this.pnlRight.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ImgRightBar)).EndInit();
            this.pnlBrowseFooter.ResumeLayout(false);
            this.pnlBrowseHeader.ResumeLayout(false);
            this.pnlBrowseHeader.PerformLayout();
            this.panelRestoreProgress.ResumeLayout(false);
            this.panelRestoreProgress.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ImgRunningLoader)).EndInit();
            this.panel9.ResumeLayout(false);
            this.panel9.PerformLayout();
            this.pnlProgressFooter.ResumeLayout(false);
            this.panelProgressContainer.ResumeLayout(false);
            this.panelProgressBarInner.ResumeLayout(false);
            this.pnlProgressHeader.ResumeLayout(false);
            this.pnlProgressHeader.PerformLayout();
            this.panelRestoreFinished.ResumeLayout(false);
            this.panelRestoreFinished.PerformLayout();
            this.panel14.ResumeLayout(false);
            this.panel14.PerformLayout();
            this.pnlFinishFooter.ResumeLayout(false);
            this.panel18.ResumeLayout(false);
            this.panalFinishProgBarContainer.ResumeLayout(false);
            this.pnlFinishHeader.ResumeLayout(false);
            this.pnlFinishHeader.PerformLayout();
            this.pnlRestoreType.ResumeLayout(false);
            this.pnlRestoreType.PerformLayout();
            this.pnlRestoreTypeFooter.ResumeLayout(false);
            this.pnlRestoreTypeHeader.ResumeLayout(false);
            this.pnlRestoreTypeHeader.PerformLayout();
            this.pnlSQLRestore.ResumeLayout(false);
            this.pnlSQLRestore.PerformLayout();
            this.pnlSQLRestoreHeader.ResumeLayout(false);
            this.pnlSQLRestoreHeader.PerformLayout();
            this.pnlSQLLoader.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgSQLLoader)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvDatabases)).EndInit();
            this.pnlSQLRestoreFooter.ResumeLayout(false);
            this.pnlSQLRestoreFooter.PerformLayout();
            this.pnlSQLRestoreOptions.ResumeLayout(false);
            this.pnlSQLRestoreOptions.PerformLayout();
            this.pnlSQLRestoreOptionsHeader.ResumeLayout(false);
            this.pnlSQLRestoreOptionsHeader.PerformLayout();
            this.pnlSQLOptionsLoader.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pnlSQLRestoreOptionsFooter.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
