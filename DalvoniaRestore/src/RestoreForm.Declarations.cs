/*
 * The members of the restore window that its pieces use and that no piece declares: the page
 * enum (its order sets the slide direction in IsMovePanelForward), the restore-and-continue
 * preset, the shared restore-type and SQL-criteria state, the progress locks and the delegates
 * the pieces marshal through Invoke/BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Forms;
using LanreNor;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// The wizard's pages in the order a restore walks through them: sign-in, restore type,
        /// then files (browse, options) or SQL (databases, SQL options), then progress and finish.
        /// A page with a higher value slides in from the right.
        /// </summary>
        public enum Pages
        {
            PageAuth,
            PageResType,
            PageBrowse,
            PageOption,
            PageResSQL,
            PageResSQLOptions,
            PageProgress,
            PageFinish
        }

        /// <summary>
        /// Credentials handed to the window by its host for a restore-and-continue run.
        /// </summary>
        public class RestorePreset
        {
            public string Email;
            public string Password;
            public bool IsRestoreAndContinue;
        }

        /// <summary>
        /// True for a file restore, false for a SQL database restore (set on the restore-type page).
        /// </summary>
        public static bool FilesRestore = true;

        /// <summary>
        /// The backup points chosen per database on the SQL list page.
        /// </summary>
        public static Dictionary<string, List<TimelineSelection>> DicRestoreCriteria = new Dictionary<string, List<TimelineSelection>>();

        private readonly object LockProgress = new object();
        private readonly object SpeedLock = new object();
        private readonly object FinishedCountLock = new object();
        private readonly object FailedCountLock = new object();
        private readonly object DownloadFinishLock = new object();

        public delegate bool ForceCloseUIDel(bool bAbortedByUser, bool bForceInvoke);

        private delegate void SwitchToAuthenticationWorkingStateDelegate();
        private delegate void SwitchToAuthenticationIdleStateDelegate();
        private delegate void RefreshStateDelegate();
        private delegate void RefreshViewDelegate();
        private delegate void FinalizeRestoreDelegate();
        private delegate void FinishDelegate();
        private delegate void SetCSIdleDelegate();
        private delegate void SetCSCalculatingDelegate();
        private delegate void ForceSortDelegate();
        private delegate void AbortRestoreDelegate();
        private delegate void SetSQLBrowserWorkingStateDelegate();
        private delegate void SetSQLBrowseIdleStateDelegate();
        private delegate void AbortCSJobDelegate(bool bHide);
        private delegate void VoidIntDelegate(int xLocation, bool ChangeVisibility);
        private delegate void WorkAreaCheckDelegate(object sender, ElapsedEventArgs e);
        private delegate void ComputeProgressDelegate(object[] obj);
        private delegate void UpdateProgressDel(object[] obj);
        private delegate void UpdateFilesListDel(object[] args);
        private delegate void DownloadErrorHandlerDelegate(object[] param);
        private delegate void UpdateMachinesListDel(List<QuavaNix.BrowserManage.MachineItem> Machines, QuavaNix.BrowserManage.PlanInfo PlanInfo);
        private delegate void LisMachinesErrorDelegate(DalvoniaErrorCodes code);
        private delegate void ListFilesErrorDelegate(DalvoniaErrorCodes code);
        private delegate void SQLListMachinesErrorDelegate(DalvoniaErrorCodes code);
        private delegate void ShowSQLException(string msg);
    }

    public delegate void RestoreCompletedDelegate();
    public delegate void RestoreStartedDelegate();
    public delegate void AbortBackupDelegate();
    public delegate void ResumeBackupDelegate();
}
