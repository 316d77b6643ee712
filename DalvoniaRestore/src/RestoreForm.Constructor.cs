/*
 * Holds the restore window's shared state and builds the window. The constructor first picks the
 * account credentials, either from a preset or from machine info saved on disk. It then subscribes
 * to the completion and error events of the file browser and the SQL browser managers. Only after
 * that does it create the controls, set their fonts, size the window to the screen and start a
 * two-second working-area timer. The fields below keep browse caches, navigation state, restore
 * progress, locks and signals, and SQL server logins, all shared by the handlers that those events
 * and timers invoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;
using Xceed.Compression;
using Xceed.Zip;
using GenieLog;
using System.Drawing.Drawing2D;
using Dalvonia.CommonTypes;
using Dalvonia.SQLBackupManager;
using QuavaNix;
using Timer = System.Timers.Timer;
using Newtonsoft.Json;
using System.Web;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Starts true; nothing in this part of the class changes it.
        /// </summary>
        private bool AuthIdle = true;
        /// <summary>
        /// Cache of browse results keyed by a ulong id, so a listing can be reused instead of
        /// requested again.
        /// </summary>
        private Dictionary<ulong, CacheItems> _BrowserCache = new Dictionary<ulong, CacheItems>();
        /// <summary>
        /// Machines from the file browser, keyed by string; SQL machines are kept apart in
        /// _SQLmachinesList.
        /// </summary>
        private Dictionary<string, QuavaNix.BrowserManage.MachineItem> _machinesList = new Dictionary<string, QuavaNix.BrowserManage.MachineItem>();
        private string txtPath = string.Empty;
        private string NextMarker = "";
        private ArrayList _FilesInfo = new ArrayList();
        private ArrayList VisitedDirs = new ArrayList();
        /// <summary>
        /// Starts at -1, which is not a valid index into VisitedDirs, so no visited entry is
        /// current yet.
        /// </summary>
        private int CurrentIndex = -1;
        /// <summary>
        /// Starts at -1, which matches no list column, so no sort column is chosen yet.
        /// </summary>
        private int sortColumn = -1;
        private string _sCurrentParentPath = String.Empty;
        /// <summary>
        /// Maps each LinkLabel to the string it was created for, so a click on a label can look up
        /// its value.
        /// </summary>
        private Dictionary<LinkLabel, string> _navDic = new Dictionary<LinkLabel, string>();
        private Dictionary<long, QuavaNix.BrowserManage.MachineItem> UserMachines = new Dictionary<long, QuavaNix.BrowserManage.MachineItem>();
        /// <summary>
        /// Near-black (RGB 38, 38, 38) used for dark button styling.
        /// </summary>
        private Color _ColorButtonBlack = Color.FromArgb(38, 38, 38);
        /// <summary>
        /// The constructor hooks the machine, file-list and server-URL events of this manager, so
        /// its results come back through those handlers.
        /// </summary>
        private BrowserManage browserManager = new BrowserManage();
        /// <summary>
        /// Public, so code outside the form can reach the SQL browser; its machine, database and
        /// server-URL events are hooked in the constructor.
        /// </summary>
        public SQLBrowserManager sqlbrowserManager = new SQLBrowserManager();
        #region constructors
        /// <summary>
        /// bContinueCSJob is stored in ContinueOldCSRestore and Opts in _backupContinueOpts.
        /// startHidden only hides the window after all setup is done.
        /// </summary>
        public RestoreForm(bool bContinueCSJob = false, RestorePreset Opts = null, bool startHidden = false)
        {
            // The try block covers only credential setup and event wiring. If any of it throws,
            // the constructor logs and goes on to InitializeComponent, so the form still gets its controls.
            try
            {
                _settingsObj = Settings.GetInstance();
                IsRemoteRestoreInit = false;
                MachineInfo mi = new MachineInfo();
                // Preset credentials win only when both email and password are non-empty.
                // Otherwise the saved machine info is tried. If neither is available,
                // _OriginalUserInfo keeps the instance created by its field initializer.
                if (Opts != null && !string.IsNullOrEmpty(Opts.Email) && !string.IsNullOrEmpty(Opts.Password))
                {
                    // Field initializers run before the constructor body, so _OriginalUserInfo is
                    // already set here and the check only guards the assignment.
                    if (_OriginalUserInfo == null) _OriginalUserInfo = new GetFilesAndFolders.UserInfo();
                    _OriginalUserInfo.UserName = Opts.Email;
                    _OriginalUserInfo.Password = Opts.Password;
                }
                else if (mi.bloadMachineInfoFromDisk())
                {
                    if (_OriginalUserInfo == null) _OriginalUserInfo = new GetFilesAndFolders.UserInfo();
                    _OriginalUserInfo.UserName = mi.AccountEmail;
                    _OriginalUserInfo.Password = mi.AccountPassWord;
                    // Only the disk path sets GUID; a preset supplies just email and password.
                    _OriginalUserInfo.GUID = mi.MachineGUID;
                }
                // The working _UserInfo is built by passing _OriginalUserInfo to the UserInfo
                // constructor that takes another UserInfo; the original stays in its own field.
                _UserInfo = new GetFilesAndFolders.UserInfo(_OriginalUserInfo);
                _backupContinueOpts = Opts;
                ContinueOldCSRestore = bContinueCSJob;
                // All twelve handlers are attached before the form starts any request, so every
                // completion and error raised later reaches this form.
                browserManager.eventListMachineComplete += new QuavaNix.BrowserManage.MachinesListCompleteDelegate(PopulateMachineListView);
                sqlbrowserManager.eventListSQLMachineComplete += new QuavaNix.SQLBrowserManager.SQLMachinesListCompleteDelegate(SQLPopulateMachineListView);
                browserManager.eventMachinesListError += new QuavaNix.BrowserManage.MachinesListErrorDelegate(PopulateMachinesError);
                sqlbrowserManager.eventSQLMachinesListError += new QuavaNix.SQLBrowserManager.SQLMachinesListErrorDelegate(SQLPopulateMachinesError);
                browserManager.eventListFilesComplete += new QuavaNix.BrowserManage.FilesListCompleteDelegate(PopulateFilesListView);
                sqlbrowserManager.eventListDatabasesComplete += new QuavaNix.SQLBrowserManager.DatabaseListCompleteDelegate(PopulateDatabasesListView);
                browserManager.eventListFilesError += new QuavaNix.BrowserManage.FilesListErrorDelegate(ListFilesError);
                sqlbrowserManager.eventListDatabasesError += new QuavaNix.SQLBrowserManager.DatabasesListErrorDelegeate(ListDatabasesError);
                browserManager.eventServerURLComplete += new QuavaNix.BrowserManage.ServerURLCompleteDelegate(browserManager_eventServerURLComplete);
                sqlbrowserManager.eventSQLServerURLComplete += new QuavaNix.SQLBrowserManager.SQLServerURLCompleteDelegate(sqlbrowserManager_eventSQLServerURLComplete);
                browserManager.eventServerURLError += new QuavaNix.BrowserManage.ServerURLErrorDelegate(browserManager_eventServerURLError);
                sqlbrowserManager.eventSQLServerURLError += new QuavaNix.SQLBrowserManager.SQLServerURLErrorDelegate(sqlbrowserManager_eventSQLServerURLError);
            }
            catch (Exception ex)
            {
                // Logs only when the shared logger exists, because this path can run before the
                // rest of the application has set it up.
                if (CoreStaticMembers.ologger != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Form Init failed:" + ex.Message, LogActionStatus.FAILURE, LogActionType.SYSTEM);
                }
            }
            // Creates the designer controls; everything below depends on them existing.
            InitializeComponent();

            // A primary-list screen 600 px high or less (for example 1024x600) switches on netbook
            // mode, which shows scroll bars because the full layout may not fit.
            if (Screen.AllScreens[0].Bounds.Height <= 600)
            {
                _bIsNetBookMode = true;
                ShowScrollBars();
            }
            if (_bIsNetBookMode) { ShowScrollBars(); }

            // Applies the stored or default size, the icon and the title; it must run after
            // InitializeComponent because it reads panelBrowse.
            InitializeForm();//form related initialization
            /* font settings */
            InitFormFonts();
            /* the components which are visible for duration of restore process are initialised*/
            InitializeViewPanels();
            /* adding events on panel */
            panelBrowse.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            // Every page panel, header and footer sends mouse-down to the same handler, so a press
            // anywhere on the window background is handled alike.
            panelAuth.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelAuthControls.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelOptions.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreOptionsLocation.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelResOptReplaceExpandable.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreProgress.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel9.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreFinished.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel14.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlProgressHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlProgressFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlBrowseHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlBrowseFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlOptionsHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlOptionsFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlAuthHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlAuthFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlFinishHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlFinishFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);

            _ThisForm = this;
            // Fits the window to the primary screen's working area, the screen minus the taskbar.
            SizeFormToWorkingArea(Screen.PrimaryScreen.WorkingArea.Size);
            LoadCoupledExtesnions();
            FillMobilePaths();
            // Set after layout, so a hidden form is still fully sized and ready to be shown later.
            if (startHidden)
            {
                Visible = false;
            }
            // Records the working area seen at start-up. The timer below fires every 2000 ms on a
            // thread-pool thread, since it is a System.Timers.Timer, and its handler can compare
            // against this size.
            _currentWorkingArea = Screen.PrimaryScreen.WorkingArea.Size;
            _tWorkingAreaCheck = new System.Timers.Timer(2000);
            _tWorkingAreaCheck.Elapsed += new ElapsedEventHandler(_tWorkingAreaCheck_Elapsed);
            _tWorkingAreaCheck.Start();

            // Progress bookkeeping object created last, once the UI exists.
            _progressSet = new RestoreProgress();

        }
        #endregion
        #region ToLogFile

        /// <summary>
        /// Passes the form's window handle with message 0x0F and zero arguments to SendMessage.
        /// Reading Handle creates the window handle if it does not exist yet.
        /// </summary>
        public static void ForcePaint(Form form)
        {
            SendMessage(form.Handle, 0x0F, 0, 0);
        }
        #endregion
        #region Windows Events

        /// <summary>
        /// Resizes to the new working area first. A visible window is then invalidated, updated and
        /// refreshed in full, and ForcePaint is sent as well. DoEvents runs in every case, so
        /// pending window messages are handled before the event returns.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            SizeFormToWorkingArea(Screen.PrimaryScreen.WorkingArea.Size);
            if (Visible)
            {
                Invalidate();
                Update();
                Refresh();
                Rectangle rc = new Rectangle(0, 0, Width, Height);
                Invalidate(rc);
                ForcePaint(this);
            }
            Application.DoEvents();
        }
        #endregion
        #region Form Init

        /// <summary>
        /// Every font uses the family from GHelper.GetFont. Body text is 10 pt, wizard buttons 13
        /// pt, titles 14 pt and page titles 16 pt. lblUserName and lblPassword are first set to 10
        /// pt and later reassigned to 14 pt, so 14 pt is what they show.
        /// </summary>
        private void InitFormFonts()
        {
            string fontName = GHelper.GetFont();
            btnRestoreOptionsBack.Font = new Font(fontName, 13f, FontStyle.Regular, GraphicsUnit.Point);
            btnRestoreOptionsNext.Font = new Font(fontName, 13f, FontStyle.Regular, GraphicsUnit.Point);
            btnAuthBack.Font = new Font(fontName, 13f, FontStyle.Regular, GraphicsUnit.Point);
            btnBrowserClose.Font = new Font(fontName, 13f, FontStyle.Regular, GraphicsUnit.Point);
            btnRestoreViewNext.Font = new Font(fontName, 13f, FontStyle.Regular, GraphicsUnit.Point);
            btnAbortRestore.Font = new Font(fontName, 13f, FontStyle.Regular, GraphicsUnit.Point);
            btnFinish.Font = new Font(fontName, 13f, FontStyle.Regular, GraphicsUnit.Point);
            myListView1.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            MachinesCBox.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            txtPassword.Font = new Font(fontName, 10f);
            lblUserName.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            txtUserName.Font = new Font(fontName, 10f);
            btnLogin.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblPassword.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblSignIn.Font = new Font(fontName, 14f);
            lblRestoreTitleAuth.Font = new Font(fontName, 16f);
            lblRestoreOptionsTitle.Font = new Font(fontName, 14f);
            panelRestoreOptionsLocation.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblRestoreLocation.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            btnBrowse.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            txtBoxAlteranteLoc.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            rbRestoreOriginal.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            rbRestoreAlternateLocation.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblReplaceOptions.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            rbAlwaysReplace.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            rbDontReplace.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            rbNewOnly.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblReplaceFileInfo.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            LblRestoreOptions.Font = new Font(fontName, 12f, FontStyle.Regular, GraphicsUnit.Point);
            panelNavServer.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lnkClearAll.Font = new Font(fontName, 10f);
            lnkSelectAll.Font = new Font(fontName, 10f);
            panelNavServer.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblNoItems.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblComputerName.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnSignInDiff.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblRestoreTitleBrowse.Font = new Font(fontName, 16f, FontStyle.Regular, GraphicsUnit.Point, 0);
            panelRestoreProgress.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            panel9.Font = new Font(fontName, 10f);
            lblFailedCount.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblFailedCountTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreSpeed.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreSpeedTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreSize.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreSizeTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoredFilesCount.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoredCountTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblFileNameStatus.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreStatusTitle.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblPanelProgressRestoreTitle.Font = new Font(fontName, 16f);
            lblRestoreProgress.Font = new Font("Arial Narrow", 20f, FontStyle.Bold, GraphicsUnit.Point, 0);
            panelRestoreFinished.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            panel14.Font = new Font(fontName, 10f);
            lblRestoreFinishedFailed.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedFailedTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedSpeed.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedSpeedTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedSize.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedSizeTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedRestored.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedRestoredTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedState.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreFinishedStatusTitle.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblRestoreFinishedPanelTitle.Font = new Font(fontName, 16f);
            lblFinishProgressPercent.Font = new Font("Arial Narrow", 20f, FontStyle.Bold, GraphicsUnit.Point, 0);
            btnShowLog.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            ckbShowDeleted.Font = new Font(fontName, 10f);
            lblDateRangeTitle.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            ckbEnableDateRange.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            dateTimePickFrom.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            dateTimePickTo.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            ckbRangeFrom.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            ckbRangeTo.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            ckbMultiThread.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            ckbResOptHybrid.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            txtResOptHybridPath.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnHybridChange.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            rdbUseLastModDate.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            rdbUseLastBackupDate.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
            lblUserName.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblPassword.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnFacebook.Font = new Font(fontName, 14f, FontStyle.Bold, GraphicsUnit.Point, 0);
            btnGoogleSignin.Font = new Font(fontName, 14f, FontStyle.Bold, GraphicsUnit.Point, 0);
        }

        /// <summary>
        /// A 0x0 _FormSize means no size was stored, so the 855x675 defaults are used. For example,
        /// the field initial (0,0) passes both checks and gives 855x675.
        /// </summary>
        private void InitializeForm()
        {
            if (_FormSize.Height == _FormSize.Width && _FormSize.Height == 0)
            {
                _FormSize = new Size(_FormWidth, _FormHeight);
            }
            Size = _FormSize;
            // Logs the applied window size and panelBrowse's size, so layout problems on unusual
            // screens can be traced.
            if (CoreStaticMembers.ologger != null)
            {
                CoreStaticMembers.ologger.LogToFile(string.Format("Init... Width:{0}, Height:{1}", Size.Width, Size.Height));
                CoreStaticMembers.ologger.LogToFile(string.Format("Init Panel... Width:{0}, Height:{1}", panelBrowse.Width, panelBrowse.Height));
            }
            Icon = (Icon)GHelper.GetResourceImage("ICO_RESTORE_MAIN", this);
            Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
        }
        #endregion
        #region PublicProperties
        private int _FormWidth = 855;
        private int _FormHeight = 675;
        /// <summary>
        /// A width and height of 0 both mean unset; InitializeForm then falls back to _FormWidth
        /// and _FormHeight.
        /// </summary>
        private Size _FormSize = new Size(0, 0);
        private Point _FormLocation = new Point(0, 0);
        #endregion

        #region coupled extensions handling
        /// <summary>
        /// Each inner list is one group of strings; the group lists start empty here.
        /// </summary>
        private List<List<string>> _coupledExtensions = new List<List<string>>();
        #endregion

        #region Vars
        /// <summary>
        /// Empty until the user enters credentials for the hybrid restore path.
        /// </summary>
        private string sRestoreHybridCredentialsUsername = string.Empty;
        private string sRestoreHybridCredentialsPassword = string.Empty;
        private Size _savedWorkingArea = new Size(0, 0);
        private DateTime _timerStarted = DateTime.MinValue;
        private int z = 1;

        #endregion

        #region Restore Location Wizard

        /// <summary>
        /// Created at declaration, so the constructor always finds a UserInfo to fill in.
        /// </summary>
        private GetFilesAndFolders.UserInfo _OriginalUserInfo = new GetFilesAndFolders.UserInfo();
        private Size _currentWorkingArea = new System.Drawing.Size(0, 0);
        /// <summary>
        /// Brings the window back in normal state. It is visible and in the taskbar only when
        /// Settings does not report a system backup.
        /// </summary>
        public void WakeRemoteRestoreUI()
        {
            //fix forms coordinates
            Visible = !Settings.GetInstance().IsSystemBackup();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = !Settings.GetInstance().IsSystemBackup();
            // Sets the outer size to the auth panel's size and then adds the frame size measured
            // from it. For example, with a panel of 855x675 and a frame of 16x39 the client area
            // first becomes 839x636, and adding 16 and 39 gives 871x714, whose client area is
            // 855x675.
            Size = panelAuth.Size;
            int borderWidth = Width - ClientRectangle.Width;
            int borderHeight = Height - ClientRectangle.Height;
            Width += borderWidth;
            Height += borderHeight;
            // StartPosition only affects where the form appears the next time it is shown, not its
            // current position.
            StartPosition = FormStartPosition.CenterScreen;
            // Shows the finished page once AllFilesProcessed reports true; otherwise it shows the
            // progress page.
            SetPanelSizeAndDefProps(AllFilesProcessed() ?panelRestoreFinished : panelRestoreProgress, true, true, true);
        }

        #endregion
        #region Folder Browser Form

        private GetFilesAndFolders _GetFilesAndFolders = new GetFilesAndFolders();

        #endregion

        #region Restore State

        private object YLock = new object();
        private object next_click_lock = new object();
        /// <summary>
        /// Both events start unsignalled (false), so anything waiting on them blocks until they are
        /// Set.
        /// </summary>
        private readonly ManualResetEvent _retryEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _abortEvent = new ManualResetEvent(false);
        /// <summary>
        /// Defaults to true, but the constructor overwrites it with bContinueCSJob, which itself
        /// defaults to false.
        /// </summary>
        public bool ContinueOldCSRestore = true;
        private DateTime _lastProgress = DateTime.Now;
        /// <summary>
        /// The readonly collections here keep the same object for the form's life; only their
        /// contents change.
        /// </summary>
        private readonly List<string> _restoreNames = new List<string>();
        private readonly Dictionary<ulong, int> _restoreStatusCount = new Dictionary<ulong, int>();
        /// <summary>
        /// Download progress in bytes for each file currently in progress, keyed by ulong id.
        /// </summary>
        private readonly Dictionary<ulong, ProgressBytes> _currentFilesProgress = new Dictionary<ulong, ProgressBytes>();
        private readonly List<ulong> _currentDownloadBatchFinishedIDs = new List<ulong>();
        /// <summary>
        /// Starts unsignalled; waiters block until it is Set.
        /// </summary>
        private readonly ManualResetEvent _eventProcessingOnlineError = new ManualResetEvent(false);
        private readonly object _feederLock = new object();
        private readonly object _abortFileLock = new object();
        /// <summary>
        /// Not readonly, unlike the neighbouring collections, so the whole list can be replaced;
        /// _abortFileLock sits beside it for guarding it.
        /// </summary>
        private List<ulong> _abortList = new List<ulong>();
        private object _lockVerify = new object();
        private object _globalDownloadEventsLock = new object();
        /// <summary>
        /// For each string key, a list of int ids kept until they are confirmed.
        /// </summary>
        private Dictionary<string, List<int>> _lastNonConfirmedIDs = new Dictionary<string, List<int>>();
        private readonly object _ndownloadcountlock = new object();
        /// <summary>
        /// Timer is the alias for System.Timers.Timer declared in the usings, which avoids a clash
        /// with System.Threading.Timer.
        /// </summary>
        private Timer aTimer = new Timer();

        #endregion

        #region SQL Restore

        private SQLEnumerate objServer = new SQLEnumerate();
        private ServerAuth AuthObj = new ServerAuth();
        private string ServerName = "";
        /// <summary>
        /// Public map from server name key to its ServerAuth login, so each SQL server keeps its
        /// own credentials.
        /// </summary>
        public Dictionary<string, ServerAuth> serversAuthDic = new Dictionary<string, ServerAuth>();
        /// <summary>
        /// SQL machines keyed by string, using the SQL browser's own MachineItem type, separate
        /// from the file machines in _machinesList.
        /// </summary>
        private Dictionary<string, QuavaNix.SQLBrowserManager.MachineItem> _SQLmachinesList = new Dictionary<string, QuavaNix.SQLBrowserManager.MachineItem>();
        /// <summary>
        /// Public untyped list; its items are not shown being added here.
        /// </summary>
        public ArrayList Databases = new ArrayList();

        #endregion
    }
}
