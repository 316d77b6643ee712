/*
 * Holds the restore window's state plus a few helpers shared by its pages. The fields cover the
 * signed-in session, the machine being browsed, several worker threads, timers and countdown
 * events, unsigned running totals, and the controls of each page panel. The theme helpers read
 * colours from ThemeLoader by ColorIds and paint one page at a time: its header, accent band, main
 * button and footer buttons. Key presses are routed by _CurrentPage, and only the sign-in page
 * acts on Enter. The two auth-state wrappers forward to the switch methods with no arguments.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using GenieLog;
using Newtonsoft.Json;
using Transitions;
using Dalvonia.Forms;
using static QuavaNix.SQLBrowserManager;
using Dalvonia.Theme;
using QuavaNix;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        RestoreWorkers _restoreWorker;
        private RestoreForm.SwitchToAuthenticationWorkingStateDelegate _delSwichAuthWork;
        private RestoreForm.SwitchToAuthenticationIdleStateDelegate _delSwichAuthIdle;
        private bool _restoreAndContinueSuccess;
        private QuavaNix.BrowserManage.MachineItem _CurrentMachine;
        private bool ManualCheck;
        private bool wait;
        private bool AutoCheck;
        /// <summary>
        /// SortOrder is the Windows Forms enum, so until it is assigned this field holds its zero
        /// value, SortOrder.None, meaning no sort direction is in effect.
        /// </summary>
        private SortOrder sorting;
        private bool _bIsColdStorageCurrentPath;
        private bool _bShowDeleted;
        /// <summary>
        /// Each Thread field holds one background thread and stays null until a thread is assigned,
        /// so code that reads it before then must handle null.
        /// </summary>
        private Thread _FetchFilesthread;
        private Thread _GetMachinesThread;
        private Thread _ServerURLThread;
        private Thread _tsortThread;
        private bool IsVersionRestore;
        private FileVersion _fileVersion;
        private Color _expandButtonColor;
        private RestoreForm.ShowOriginalDestinationRootErrorDelegate _delRootError;
        private RestoreForm.SetBrowserWorkingStateDelegate _delSetBrowseWork;
        private RestoreForm.SetBrowseIdleStateDelegate _delSetBrowseIdel;
        private GenieLog.Logger _RestoreLogger;
        /// <summary>
        /// Static, so one Settings object is shared by every RestoreForm instance in the process,
        /// and a write made by one form is seen by all of them.
        /// </summary>
        private static Settings _settingsObj;
        private bool sRestoreHybridCredentialsEnabled;
        private bool _bIsBackupPausedByRestore;
        private Thread _startPopulationThread;
        private Thread _downloadFeederThread;
        private Thread _csListCheckThread;
        private Thread _SQLRestoreThread;
        /// <summary>
        /// The two GCountdownEvent fields and the ManualResetEvent start out null. Once a
        /// ManualResetEvent is Set, it stays signalled and releases every waiter until Reset is
        /// called.
        /// </summary>
        private GCountdownEvent _downloadBatchEvent;
        private GCountdownEvent _restoreFinishEvent;
        private ManualResetEvent _sendCompleteResponse;
        private DownloadHandler _downloadHandler;
        private ColdStorageListCompleteHandler _csListCompHandler;
        private bool _bFormClosing;
        private RestoreForm _ThisForm;
        private RestoreForm.RefreshStateDelegate _delRefresh;
        private Thread _startRestoreThread;
        private bool _bIsNetBookMode;
        /// <summary>
        /// These counters are unsigned 64-bit values and start at zero. C# arithmetic is unchecked
        /// by default, so subtracting past zero wraps to a huge number instead of going negative.
        /// For example, 0 minus 1 becomes 18446744073709551615.
        /// </summary>
        private ulong _currentDownloadBytes;
        private ulong _currentCopyBytes;
        private ulong _currentDBRestoredBytes;
        private ulong _totalItemsFinished;
        private ulong _totalSizeProcessed;
        private ulong _totalFailedCount;
        private ulong _totalFilesCount;
        private ulong _totalRestoreSize;
        private ulong _downloadSpeed;
        private QuavaNix.RestoreProgress _progressSet;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread. Any
        /// handler that touches these controls must marshal back with Invoke or BeginInvoke.
        /// </summary>
        private System.Timers.Timer _coldStorageListCheckTimer;
        private System.Timers.Timer _retryTimer;
        private System.Timers.Timer _abortFilesTimer;
        private bool _startReportSent;
        private bool _stopReportSent;
        private RestoreForm.RestorePreset _backupContinueOpts;
        private Thread _statusReportThread;
        private bool _bIsCSJobAlreadyAborted;
        private bool isPopulating;
        private int _nLastCount;
        private int LastValue;
        private SimpleErrorMessage _simpleMsg;
        private SimpleErrorMessage _RstMsg;
        private RestoreForm.ShowNonBlockDel _nonBlockDel;
        private RestoreForm.HideNonBlock _nonBlockHideDel;
        private bool _isColdStorageIdle;
        /// <summary>
        /// Starts at zero with the form. It is an int, so a retry count can never exceed
        /// int.MaxValue without overflowing.
        /// </summary>
        private int _nConsecutiveListRetries;
        private long _ncdownloadCount;
        private bool _isAnyCSItemReceived;
        private Thread _downloadThread;
        /// <summary>
        /// Public and static, so every instance and any outside code shares a single Size. It
        /// starts as Size.Empty, that is 0 by 0.
        /// </summary>
        public static Size newArea;
        private bool _bHScrollBarAdded;
        private bool _bVScrollBarAdded;
        /// <summary>
        /// 15 is the Win32 WM_PAINT message id, the value a message handler compares against
        /// Message.Msg.
        /// </summary>
        private const int WmPaint = 15;
        private ScrollBar vScrollBarMain;
        private ScrollBar hScrollBarMain;
        private bool _FormHeightAdjusted;
        private bool _FormWidthAdjusted;
        /// <summary>
        /// Another System.Timers.Timer, so the thread-pool rule above applies to its Elapsed
        /// handler as well.
        /// </summary>
        private System.Timers.Timer _tWorkingAreaCheck;
        private RestoreForm.ShowLogDelegate _delShowLog;
        private bool _bPopulationAborted;
        private RestoreForm.FinalizeRestoreDelegate _delFinalize;
        private long _stopReportCount;
        private long _stopReportSize;
        private System.Timers.Timer _finTimer;
        /// <summary>
        /// Container for the form's non-control components, following the usual Windows Forms
        /// designer pattern.
        /// </summary>
        private IContainer components;
        private ColumnHeader _Name;
        private ColumnHeader Date;
        private ColumnHeader _Size;
        private ImageList CheckStates;
        private DalvoniaListViewLib.MyListView myListView1;
        private ComboBox MachinesCBox;
        private GetFilesAndFolders.UserInfo _UserInfo;
        /// <summary>
        /// The only public delegate field, so code outside the form can assign or invoke it. It is
        /// null until set, and invoking it unassigned throws NullReferenceException.
        /// </summary>
        public RestoreForm.ForceCloseUIDel DelForceClose;
        private Panel panelAuth;
        private Label lblRestoreTitleAuth;
        private Panel panelBrowse;
        private Button btnRefresh;
        private Panel panelNavServer;
        private TextBox txtPassword;
        private Label lblPassword;
        private TextBox txtUserName;
        private Label lblUserName;
        private Button btnLogin;
        private Button btnSignInDiff;
        private Panel panelOptions;
        private Panel panelResOptReplaceExpandable;
        private Label LblRestoreOptions;
        private Panel panelRestoreOptionsLocation;
        private Label lblRestoreLocation;
        private Button btnBrowse;
        private TextBox txtBoxAlteranteLoc;
        private RadioButton rbRestoreOriginal;
        private RadioButton rbRestoreAlternateLocation;
        private Label lblReplaceOptions;
        private RadioButton rbAlwaysReplace;
        private RadioButton rbDontReplace;
        private RadioButton rbNewOnly;
        private Label lblReplaceFileInfo;
        private Button btnRestoreViewNext;
        private Panel pnlBrowseFooter;
        private Panel pnlBrowseHeader;
        private Panel pnlOptionsFooter;
        private Button btnRestoreOptionsBack;
        private Button btnRestoreOptionsNext;
        /// <summary>
        /// Method_KeyDown switches on this value. Enter triggers sign-in only while it equals
        /// Pages.PageAuth, so it must change in step with the panel on screen.
        /// </summary>
        private RestoreForm.Pages _CurrentPage;
        private bool bIsRemoteRestore;
        private FolderBrowserDialog folderBrowserDialog1;
        private Panel pnlAuthFooter;
        private Panel pnlAuthHeader;
        private Panel panelRestoreProgress;
        private Button btnAbortRestore;
        private Panel panelProgressContainer;
        private Panel panelProgressBarInner;
        private Panel panelProgressBar;
        private Panel panelAuthControls;
        private Panel ColorBandAuth;
        private Button btnAuthBack;
        private Label lblSignIn;
        private TransparentLabel lblRestoreProgress;
        private Label lblComputerName;
        private Panel pnlBrowseAccent;
        private Label lblRestoreTitleBrowse;
        private Panel pnlOptionsHeader;
        private Label lblRestoreOptionsTitle;
        private Panel pnlOptionsAccent;
        private Label lblNoItems;
        private Panel panel9;
        private Label lblFailedCount;
        private Label lblFailedCountTitle;
        private Label lblRestoreSpeed;
        private Label lblRestoreSpeedTitle;
        private Label lblRestoreSize;
        private Label lblRestoreSizeTitle;
        private Label lblRestoredFilesCount;
        private Label lblRestoredCountTitle;
        private Label lblFileNameStatus;
        private Label lblRestoreStatusTitle;
        private Panel pnlProgressFooter;
        private Panel pnlProgressHeader;
        private Label lblPanelProgressRestoreTitle;
        private Panel pnlProgressAccent;
        private Panel panelRestoreFinished;
        private Panel panel14;
        private Label lblRestoreFinishedFailed;
        private Label lblRestoreFinishedFailedTitle;
        private Label lblRestoreFinishedSpeed;
        private Label lblRestoreFinishedSpeedTitle;
        private Label lblRestoreFinishedSize;
        private Label lblRestoreFinishedSizeTitle;
        private Label lblRestoreFinishedRestored;
        private Label lblRestoreFinishedRestoredTitle;
        private Label lblRestoreFinishedState;
        private Label lblRestoreFinishedStatusTitle;
        private Panel pnlFinishFooter;
        private Panel pnlFinishHeader;
        private Label lblRestoreFinishedPanelTitle;
        private Panel pnlFinishAccent;
        private Panel panel18;
        private Panel panalFinishProgBarContainer;
        private TransparentLabel lblFinishProgressPercent;
        private Panel panelFinishProgBar;
        private ToolTip RestoreTip;
        private Button btnRestoreOptionExpand;
        private Button btnFinish;
        private LinkLabel lnkSelectAll;
        private LinkLabel lnkClearAll;
        private Panel pnlNavContainer;
        private Panel pnlRight;
        private Panel pnlLeft;
        private Button btnBrowserClose;
        private Button btnShowLog;
        private PictureBox ImgRightBar;
        private PictureBox imgLeftCrumb;
        private CheckBox ckbShowDeleted;
        private PictureBox ImgRunningLoader;
        private ColumnHeader _versions;
        private Panel panel19;
        private DateTimePicker dateTimePickTo;
        private DateTimePicker dateTimePickFrom;
        private CheckBox ckbEnableDateRange;
        private Label lblDateRangeTitle;
        private CheckBox ckbRangeTo;
        private CheckBox ckbRangeFrom;
        private CheckBox ckbMultiThread;
        private Button btnHybridChange;
        private CheckBox ckbResOptHybrid;
        private RadioButton rdbUseLastBackupDate;
        private RadioButton rdbUseLastModDate;
        private int _breadCrumbSpeed;
        private bool _beginTrace;
        private int nLastY;
        private int nFirstY;
        private int nFirstMouseY;
        private Panel pnlSettingsLoader;
        private Panel panel13;
        private PictureBox ImgLoader;
        private Panel pnlRestoreType;
        private Panel pnlRestoreTypeHeader;
        private Panel ColorBandRestoreType;
        private Label lblRestoreTypeTitle;
        private Panel pnlRestoreTypeFooter;
        private Button btnRestoreTypeClose;
        private Button btnRestoreTypeSQL;
        private Button btnRestoreTypeFiles;
        private Label lblRestoreType;
        private Panel pnlSQLRestore;
        private Panel pnlSQLRestoreFooter;
        private Panel pnlSQLRestoreHeader;
        private Panel ColorBandSQLRestore;
        private Label lblSQLRestoreTitle;
        private DataGridView dgvDatabases;
        private Button btnSQLRestoreNext;
        private Button btnSQLRestoreBack;
        private TextBox lblSQLDBTitle;
        private Button btnRefresh2;
        private Label lblPCName;
        private ComboBox cmbMachines;
        private Panel pnlSQLLoader;
        private Panel panel1;
        private PictureBox imgSQLLoader;
        private Panel pnlSQLRestoreOptions;
        private Panel pnlSQLRestoreOptionsFooter;
        private Button btnSQLRestoreOptionsBack;
        private Button btnSQLRestoreOptionsDone;
        private Panel pnlSQLRestoreOptionsHeader;
        private Panel ColorBandSQLRestoreOptions;
        private Label lblSQLRestoreOptionsTitle;
        private Button btnBrowseStandbyFile;
        private TextBox txtBoxStandbyFile;
        private Label lblStandby;
        private ComboBox cmbRecoveryState;
        private Label lblRecoveryState;
        private CheckBox ckbSQLRestrict;
        private CheckBox ckbSQLPreserve;
        private CheckBox ckbSQLOverwrite;
        private Label lblSQLRestoreOptions;
        private Button btnBrowseBackupFile;
        private TextBox txtBoxBackupFile;
        private Label lblBackupFile;
        private CheckBox ckbTaillogNoRecovery;
        private CheckBox ckbTaillogRestore;
        private Label lblTaillogBackup;
        private Label label1;
        private Label lblDLocation;
        private CheckBox ckbDeleteAfterRestore;
        private Label lblSeparator;
        private ComboBox cmbLocalDrivesRestore;
        private Panel pnlSQLOptionsLoader;
        private Panel panel2;
        private PictureBox pictureBox1;
        private Label lblOR;
        private bool IsLocal;
        /// <summary>
        /// Null until an array is assigned, so code that reads it before then must check for null.
        /// </summary>
        private string[] sqlServerNames;
        private DataGridViewCheckBoxColumn Select;
        private DataGridViewTextBoxColumn DatabaseName;
        private DataGridViewTextBoxColumn LastBackup;
        private DataGridViewTextBoxColumn SelectedTime;
        private DataGridViewLinkColumn Timeline;
        private DataGridViewTextBoxColumn JobID;
        private DataGridViewTextBoxColumn Index;
        private RestoreForm.SetSQLOptionsBrowserWorkingStateDelegate _delSetSQLOptionsBrowseWork;
        private RestoreForm.SetSQLOptionsBrowseIdleStateDelegate _delSetSQLOptionsBrowseIdel;
        /// <summary>
        /// Protected rather than private, so types derived from RestoreForm can reach the
        /// authentication dialog.
        /// </summary>
        protected Dalvonia.Forms.SQLRunNow.ServerAuthentication dlgAuthentication;
        /// <summary>
        /// DialogResult defaults to None, its zero value, until it is assigned.
        /// </summary>
        private DialogResult dR;
        private Thread _GetSQLMachinesThread;
        private Thread _SQLServerURLThread;
        private MachineItem _SQLCurrentMachine;
        private RestoreForm.SetSQLBrowserWorkingStateDelegate _delSetSQLBrowseWork;
        private RestoreForm.SetSQLBrowseIdleStateDelegate _delSetSQLBrowseIdel;
        private Thread _FetchDatabasesThread;
        private bool _bSQLIsColdStorageCurrentPath;
        /// <summary>
        /// These four statics are shared by the whole process, not stored per form. A second
        /// RestoreForm would overwrite the values of the first. The DateTime fields read
        /// DateTime.MinValue until assigned.
        /// </summary>
        public static string dbName;
        /// <summary>
        /// Starts at 0, which is also a valid index, so a zero here cannot tell an unset value from
        /// a choice of the first entry.
        /// </summary>
        public static int DBIndex;
        public static DateTime lastBackupDate;
        public static DateTime selectedBackupDate;
        /// <summary>
        /// Nullable, so it stays null until a value is assigned. Unlike the static DBIndex, it can
        /// therefore tell an unset value from index 0.
        /// </summary>
        public int? TimeLineIndex;
        private Thread _FetchBackupTypesThread;
        private LinkLabel lnkForgetPasswordRestore;
        private PictureBox ImgSignInLoaderRestore;
        private Button btnGoogleSignin;
        private Button btnFacebook;
        private Panel pnlSocialMediaRestore;
        private Label lblSocialMediaRestore;
        private Label lblManualPathRestore;
        private TextBox txtManualPathRestore;
        private RadioButton rbManualPathRestore;
        private RadioButton rbLocalPathRestore;
        private TextBox txtResOptHybridPath;
        #region Dll Import

        /// <summary>
        /// Win32 call that asks Windows to bring the given window to the front. It returns false
        /// when Windows declines, so a caller cannot assume the window got focus.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);



        /// <summary>
        /// Win32 default window procedure, which performs the system's standard handling for a
        /// message the form does not handle itself.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "DefWindowProc")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, UInt32 uMsg, UIntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Win32 SendMessage is synchronous: it returns only after the target window's procedure
        /// has processed the message, and its return value is that procedure's result.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hwnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// WM_SYSCOMMAND and WM_NCLBUTTONDOWN are standard Win32 message ids, and HT_CAPTION is the
        /// hit-test code for a title bar. Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows
        /// act as if the caption were pressed, so a mouse drag moves the window.
        /// </summary>
        private const uint WM_SYSCOMMAND = 0x0112;
        private const uint MOUSE_MOVE = 0xF012;
        private const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        #endregion
        #region Theme

        /// <summary>
        /// Paints the sign-in page: header, accent band, sign-in button and footer back button.
        /// Each colour is read from ThemeLoader when the method runs, so calling it again reapplies
        /// the current theme.
        /// </summary>
        private void LoadAuthenticationColors()
        {
            pnlAuthHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderBackgroundColor);
            lblRestoreTitleAuth.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderFontColor);
            ColorBandAuth.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ColorBand1);
            // The sign-in button uses the Upload* colour set, the same set given to the main
            // button on the other pages.
            btnLogin.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonBackgroundColor);
            btnLogin.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonFontColor);
            // FlatAppearance colours only show when the button's FlatStyle is Flat. With any other
            // style, these two assignments have no visible effect.
            btnLogin.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseOverColor);
            btnLogin.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseDownColor);
            pnlAuthFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
            // Footer buttons take FooterBackgroundColor as their pressed colour, so while held
            // down they blend into the footer rather than showing a separate shade.
            btnAuthBack.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterFontColor);
            btnAuthBack.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterMouseOverBackgroundColor);
            btnAuthBack.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
        }

        /// <summary>
        /// Paints the browse page in the same order as the sign-in page: header, accent, primary
        /// button, then footer buttons.
        /// </summary>
        private void LoadBrowseColors()
        {
            pnlBrowseHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderBackgroundColor);
            lblRestoreTitleBrowse.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderFontColor);
            pnlBrowseAccent.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ColorBand1);
            // The settings loader panel shares ColorBand1 with the accent strip above it, so the
            // loader matches the page's accent colour.
            pnlSettingsLoader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ColorBand1);
            // The sign-in-different-user button uses the Upload* colours, which marks it as the
            // page's primary button.
            btnSignInDiff.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonBackgroundColor);
            btnSignInDiff.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonFontColor);
            btnSignInDiff.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseOverColor);
            btnSignInDiff.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseDownColor);
            pnlBrowseFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
            btnBrowserClose.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterFontColor);
            btnBrowserClose.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterMouseOverBackgroundColor);
            btnBrowserClose.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
            // The Next button is styled like the footer Close button: footer font, footer hover
            // colour and a pressed colour equal to the footer background.
            btnRestoreViewNext.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterFontColor);
            btnRestoreViewNext.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterMouseOverBackgroundColor);
            btnRestoreViewNext.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);


        }

        /// <summary>
        /// Paints the options page. Both the location Browse button and the hybrid Change button
        /// get the Upload* button colours, and the footer Back and Next buttons get the footer set.
        /// </summary>
        private void LoadOptionsColors()
        {
            pnlOptionsHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderBackgroundColor);
            lblRestoreOptionsTitle.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderFontColor);
            pnlOptionsAccent.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ColorBand1);
            btnBrowse.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonBackgroundColor);
            btnBrowse.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonFontColor);
            btnBrowse.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseOverColor);
            btnBrowse.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseDownColor);
            // The hybrid Change button is themed the same way as btnBrowse, so both action buttons
            // on this page look the same.
            btnHybridChange.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonBackgroundColor);
            btnHybridChange.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonFontColor);
            btnHybridChange.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseOverColor);
            btnHybridChange.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseDownColor);
            // Back and Next share identical footer colours, and each one's pressed colour equals
            // the footer background.
            pnlOptionsFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
            btnRestoreOptionsBack.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterFontColor);
            btnRestoreOptionsBack.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterMouseOverBackgroundColor);
            btnRestoreOptionsBack.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
            btnRestoreOptionsNext.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterFontColor);
            btnRestoreOptionsNext.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterMouseOverBackgroundColor);
            btnRestoreOptionsNext.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
        }

        /// <summary>
        /// Paints the progress page. The outer bar panel gets the base progress colour, the inner
        /// panel gets the current progress colour, and the percentage label gets the progress font
        /// colour.
        /// </summary>
        private void LoadProgressColors()
        {
            pnlProgressHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderBackgroundColor);
            lblPanelProgressRestoreTitle.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderFontColor);
            pnlProgressAccent.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ColorBand1);
            // The inner panel sits on top of the outer one, so the bar shows the current colour
            // over the base colour wherever the inner panel covers it.
            panelProgressBar.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ProgressBackgroundBaseColor);
            panelProgressBarInner.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ProgressBackgroundCurrentColor);
            lblRestoreProgress.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ProgressFontColor);
            pnlProgressFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
            btnAbortRestore.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterFontColor);
            btnAbortRestore.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterMouseOverBackgroundColor);
            btnAbortRestore.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
        }

        /// <summary>
        /// Paints the summary page: header and accent, the log button with Upload* colours, the
        /// finish progress bar panels and label, and the footer Finish button.
        /// </summary>
        private void LoadFinishColors()
        {
            pnlFinishHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderBackgroundColor);
            lblRestoreFinishedPanelTitle.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.HeaderFontColor);
            pnlFinishAccent.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ColorBand1);
            btnShowLog.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonBackgroundColor);
            btnShowLog.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonFontColor);
            btnShowLog.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseOverColor);
            btnShowLog.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.UploadButtonDownMouseDownColor);
            panelFinishProgBar.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ProgressBackgroundBaseColor);
            panalFinishProgBarContainer.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ProgressBackgroundCurrentColor);
            lblFinishProgressPercent.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.ProgressFontColor);
            // The Finish button follows the same footer pattern as the other pages, with a pressed
            // colour equal to the footer background.
            pnlFinishFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
            btnFinish.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterFontColor);
            btnFinish.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterMouseOverBackgroundColor);
            btnFinish.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
        }

        #endregion
        /// <summary>
        /// Handles key presses for the form, filtered by the page currently shown. e.Handled is
        /// never set here, so the key still reaches any other handler.
        /// </summary>
        private void Method_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the Authentication case does anything. On every other page this handler ignores
            // all keys; for example, Enter on the browse page has no effect here.
            switch (_CurrentPage)
            {
                case Pages.PageAuth:
                    // Keys.Return and Keys.Enter are the same value, so either name matches the
                    // main Enter key. Any other key on the sign-in page is ignored.
                    if (e.KeyCode == Keys.Return)
                        AuthenticateUser();

                    break;
                default:
                    break;
            }
        }

        #region SwitchWorkingState
        /// <summary>
        /// Parameterless wrapper around SwitchToAuthenticationWorkingState. It can be passed
        /// anywhere a no-argument method is needed.
        /// </summary>
        private void SetAuthWorkingState()
        {
            SwitchToAuthenticationWorkingState();
        }

        /// <summary>
        /// Parameterless wrapper around SwitchToAuthenticationIdleState, the counterpart of
        /// SetAuthWorkingState.
        /// </summary>
        private void SetAuthIdleState()
        {
            SwitchToAuthenticationIdleState();
        }
        #endregion
    }
}
