/*
 * Runs the restore window's sign-in page and the machine and file browser that follows it. Typed
 * credentials or a social login result are stored in _UserInfo, and GetServerURL then asks
 * browserManager for a server on a worker thread. The completion handler stores that server and
 * starts GetMachines on another thread. Results and errors come back through handlers that post to
 * the UI thread with BeginInvoke. UpdateMachines fills the machine box, MachineSelectionChanged
 * fetches that machine's files, and ListFilesInView caches, lists and sorts them before choosing
 * the next page. Error handlers restore _UserInfo from the _OriginalUserInfo snapshot and either
 * offer a retry or return to the sign-in page.
 */
#region Directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;
using Dalvonia.CommonTypes;
using ZetaLongPaths;
using Dalvonia.Forms;
using System.Threading;
using System.Net.NetworkInformation;
using QuavaNix;
using LanreNor;
using static QuavaNix.BrowserManage;
using Dalvonia.Forms.SocialLogin;
using Newtonsoft.Json.Linq;
using Xceed.Zip;
using Xceed.FileSystem;
using Dalvonia.Theme;

#endregion

namespace Dalvonia
{
    public partial class RestoreForm
    {
        /// <summary>
        /// Validates the typed email and password, stops at the first failure with a message and
        /// focus on the bad box, and otherwise starts the server lookup. The password must be 6 to
        /// 31 characters inclusive: 5 and 32 characters are rejected, while 6 and 31 pass.
        /// </summary>
        private void AuthenticateUser()
        {
            string strUserName = txtUserName.Text;

            if (string.IsNullOrEmpty(strUserName))
            {	// Email is empty
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_EMAIL"), GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                txtUserName.Focus();
                return;
            }
            string strPassword = txtPassword.Text;

            if (string.IsNullOrEmpty(strPassword))
            {	// Password is empty
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_PASSWORD"), GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                txtPassword.Focus();
                return;
            }
            else if (strPassword.Length > 31 || strPassword.Length < 6)
            {	// Password is invalid length
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_PASSWORD_EX"), GHelper.GetResourceString("APP_TITLE"),
                                   MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                txtPassword.Focus();
                return;
            }

            // The instance is created once and reused, so a later Clear keeps the same object that
            // worker lambdas read through the field.
            if (_UserInfo == null)
            {
                _UserInfo = new GetFilesAndFolders.UserInfo();
            }

            // Clear runs before the new values are written so it cannot wipe them. IsManualLogin
            // is set only on this path, not by the social login handlers.
            _UserInfo.Clear();

            _UserInfo.UserName = strUserName;
            _UserInfo.Password = strPassword;
            _UserInfo.IsManualLogin = true;

            // The UI is switched to its busy state before the worker thread starts, so the user
            // cannot submit a second request meanwhile.
            SetAuthWorkingState();
            GetServerURL();

        }

        /// <summary>
        /// Any dialog result other than Cancel goes on to the server lookup. If the exit code is
        /// not Success, _UserInfo keeps whatever it already held and the lookup still runs with it.
        /// Cancel only returns the page to idle.
        /// </summary>
        private void btnFacebook_Click(object sender, EventArgs e)
        {
            if (_UserInfo == null)
            {
                _UserInfo = new GetFilesAndFolders.UserInfo();
            }
            FacebookLogin fbLogin = new FacebookLogin();
            if (fbLogin.ShowDialog() != DialogResult.Cancel)
            {
                if (fbLogin.ExitCode == DalvoniaErrorCodes.Success)
                {
                    _UserInfo.Clear();
                    // The social user id fills both the user name and the password fields.
                    _UserInfo.UserName = fbLogin.UserID;
                    _UserInfo.Password = fbLogin.UserID;
                }

                SetAuthWorkingState();
                GetServerURL();
            }
            else
            {
                SetAuthIdleState();
            }
        }

        /// <summary>
        /// Same flow as the Facebook handler, using the Google dialog. Cancel returns to idle. Any
        /// other result starts the lookup, with _UserInfo replaced only when the exit code is
        /// Success.
        /// </summary>
        private void btnGoogleSignin_Click(object sender, EventArgs e)
        {
            if (_UserInfo == null)
            {
                _UserInfo = new GetFilesAndFolders.UserInfo();
            }

            GoogleLogin gLogin = new GoogleLogin();
            if (gLogin.ShowDialog() != DialogResult.Cancel)
            {
                if (gLogin.ExitCode == DalvoniaErrorCodes.Success)
                {
                    _UserInfo.Clear();
                    _UserInfo.UserName = gLogin.UserID;
                    _UserInfo.Password = gLogin.UserID;
                }

                SetAuthWorkingState();

                GetServerURL();
            }
            else
            {
                SetAuthIdleState();
            }

        }

        /// <summary>
        /// Locks the sign-in inputs and shows the loader. When called from a worker thread it calls
        /// itself again on the UI thread through a delegate that is created once and cached. Invoke
        /// blocks until that call finishes. Any exception is logged, not thrown.
        /// </summary>
        private void SwitchToAuthenticationWorkingState()
        {
            try
            {
                if (InvokeRequired)
                {

                    if (_delSwichAuthWork == null)
                        _delSwichAuthWork = new SwitchToAuthenticationWorkingStateDelegate(SwitchToAuthenticationWorkingState);
                    Invoke(_delSwichAuthWork);
                    return;
                }

                ImgSignInLoaderRestore.Visible = true;
                txtUserName.Enabled = false;
                txtPassword.Enabled = false;
                btnLogin.Enabled = false;
                btnAuthBack.Enabled = false;
                btnFacebook.Enabled = false;
                btnGoogleSignin.Enabled = false;

                btnLogin.BackColor = ThemeLoader.GetColor(ColorIds.BTN_GET_NOW_RED_STATIC);
                btnLogin.Cursor = Cursors.Default;

                // The loader's background is given the same colour as the disabled sign-in button
                // so that the two look like one control.
                ImgSignInLoaderRestore.BackColor = this.ImgSignInLoaderRestore.BackColor = ThemeLoader.GetColor(ColorIds.BTN_GET_NOW_RED_STATIC);
                btnAuthBack.Image = (Image)GHelper.GetResourceImage("IMG_BACK_DISABLED", this);

                // AuthIdle records which of the two states was applied last.
                // SwitchToAuthenticationIdleState sets it back to true.
                AuthIdle = false;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reverses the working state: it enables every input, hides the loader, and restores the
        /// button colour, cursor and cancel image. It uses the same cached-delegate marshalling to
        /// the UI thread and the same logging of exceptions.
        /// </summary>
        private void SwitchToAuthenticationIdleState()
        {
            try
            {
                if (InvokeRequired)
                {
                    if (_delSwichAuthIdle == null)
                        _delSwichAuthIdle = new SwitchToAuthenticationIdleStateDelegate(SwitchToAuthenticationIdleState);
                    Invoke(_delSwichAuthIdle);
                    return;
                }
                txtUserName.Enabled = true;
                txtPassword.Enabled = true;
                btnAuthBack.Enabled = true;
                btnLogin.Enabled = true;
                btnFacebook.Enabled = true;
                btnGoogleSignin.Enabled = true;
                ImgSignInLoaderRestore.Visible = false;


                btnLogin.BackColor = ThemeLoader.GetColor(ColorIds.BTN_LOGIN_BK);
                btnLogin.Cursor = Cursors.Hand;

                btnAuthBack.Image = (Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                AuthIdle = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }

        }

        private void lnkForgetPasswordRestore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LinkBuilder.GetInstance().GoLinkId(297);
        }

        /// <summary>
        /// Server lookup errors can arrive on the worker thread. BeginInvoke posts
        /// ListMachinesErrorHandler to the UI thread without waiting, so the worker is not held
        /// while a message box is open.
        /// </summary>
        void browserManager_eventServerURLError(DalvoniaErrorCodes code)
        {
            LisMachinesErrorDelegate EndInvoke = new LisMachinesErrorDelegate(ListMachinesErrorHandler);
            BeginInvoke(EndInvoke, code);
        }

        /// <summary>
        /// Does the same for the SQL server lookup, routing the error to
        /// SQLListMachinesErrorHandler on the UI thread.
        /// </summary>
        void sqlbrowserManager_eventSQLServerURLError(DalvoniaErrorCodes code)
        {
            SQLListMachinesErrorDelegate EndInvoke = new SQLListMachinesErrorDelegate(SQLListMachinesErrorHandler);
            BeginInvoke(EndInvoke, code);
        }

        /// <summary>
        /// Runs on whatever thread raised the event. An empty or null URL is treated as a
        /// FailedToConnect error. Any other value becomes the session's server before the machine
        /// list is requested.
        /// </summary>
        void browserManager_eventServerURLComplete(string serverURL)
        {
            if (string.IsNullOrEmpty(serverURL))
            {
                browserManager_eventServerURLError(DalvoniaErrorCodes.FailedToConnect);
                return;
            }
            _UserInfo.Server = serverURL;
            GetMachines();
        }

        /// <summary>
        /// SQL counterpart. An empty URL is reported as FailedToConnect, and otherwise the server
        /// is stored and GetSQLMachines runs.
        /// </summary>
        void sqlbrowserManager_eventSQLServerURLComplete(string serverURL)
        {
            if (string.IsNullOrEmpty(serverURL))
            {
                sqlbrowserManager_eventSQLServerURLError(DalvoniaErrorCodes.FailedToConnect);
                return;
            }
            _UserInfo.Server = serverURL;
            GetSQLMachines();
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            AuthenticateUser();

        }

        /// <summary>
        /// Loads the sign-in page's localized text and images, places the social panel and centres
        /// the title.
        /// </summary>
        private void InitializeAuthPanel()
        {
            lblRestoreTitleAuth.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblSignIn.Text = GHelper.GetResourceString("IDS_SIGNIN_TO_DALVONIA");
            lblUserName.Text = GHelper.GetResourceString("EMAIL") + ":";
            lblPassword.Text = GHelper.GetResourceString("PASSWORD") + ":";
            btnLogin.Text = GHelper.GetResourceString("SIGN_IN");
            lnkForgetPasswordRestore.Text = GHelper.GetResourceString("FORGETPASS_DALVONIA");

            btnAuthBack.Visible = true;

            RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK"));

            // Tag 0 makes the Back button go back to an earlier page. UpdateMachines sets it to 1
            // when the account has no machines, and then the same button closes the form.
            btnAuthBack.Tag = 0;
            btnAuthBack.Image = (Image)GHelper.GetResourceImage("IMG_BACK", this);
            btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK");


            btnFacebook.Text = "  " + GHelper.GetResourceString("IDS_FACEBOOK");
            btnGoogleSignin.Text = "  " + GHelper.GetResourceString("IDS_GPLUS");

            lblSocialMediaRestore.Text = GHelper.GetResourceString("IDS_SIGNIN_SOCIAL_INFO");
            btnFacebook.Image = (Image)GHelper.GetResourceImage("FB", this);
            btnGoogleSignin.Image = (Image)GHelper.GetResourceImage("GPLUS", this);
            ImgSignInLoaderRestore.Image = (Image)GHelper.GetResourceImage("SIGNIN_MINI_LOADER", this);

            // When social login is allowed, its panel is placed directly under panelAuthControls,
            // aligned to its left edge.
            if (Settings.GetInstance().AllowSocialLogin())
            {
                pnlSocialMediaRestore.Visible = true;
                pnlSocialMediaRestore.Top = panelAuthControls.Bottom;
                pnlSocialMediaRestore.Left = panelAuthControls.Left;

            }
            else
            {
                pnlSocialMediaRestore.Visible = false;
            }

            // Centres the label horizontally. For example, a 400-pixel panel and a 120-pixel label
            // give 200 - 60 = 140.
            lblSignIn.Left = (panelAuth.Width / 2) - (lblSignIn.Width / 2);

            LoadAuthenticationColors();
        }

        /// <summary>
        /// The Tag is read as an int. With 0, the target page depends on whether database backup is
        /// enabled. With any other value, the form closes.
        /// </summary>
        private void btnAuthBack_Click(object sender, EventArgs e)
        {
            if ((int)btnAuthBack.Tag == 0)
            {
                if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                {
                    GotoPage(Pages.PageResType);
                }
                else
                {
                    GotoPage(Pages.PageBrowse);
                }
            }
            else
            {
                Close();
            }
        }


        #region BrowserPanel

        /// <summary>
        /// Builds the browser page: its texts, the tri-state checkbox images, the file icon list,
        /// the list columns and the row of links.
        /// </summary>
        private void InitializeBrowserViewPanel()
        {

            lblRestoreTitleBrowse.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblComputerName.Text = GHelper.GetResourceString("LBL_COMPUTER_NAME") + ":";
            btnRefresh.BackgroundImage = (Image)GHelper.GetResourceImage("BTN_REFRESH", this);
            lblNoItems.Text = GHelper.GetResourceString("ERR_NO_ITEMS_IN_VIEW");
            lblNoItems.Visible = false;
            ImgLoader.Image = (Image)GHelper.GetResourceImage("RESTORE_LOADER", this);

            lnkSelectAll.Text = GHelper.GetResourceString("SELECT_ALL");
            lnkClearAll.Text = GHelper.GetResourceString("CLEAR_ALL");

            btnSignInDiff.Text = GHelper.GetResourceString("RESTORE_DIFF_LOCATION");

            ImageList imageList = GenerateCheckedTriStateImageList();

            myListView1.StateImageList = imageList;


            btnRestoreViewNext.Image = (Image)GHelper.GetResourceImage("IMG_NEXT", this);
            btnRestoreViewNext.Text = GHelper.GetResourceString("BTN_NEXT");

            RestoreTip.SetToolTip(btnRestoreViewNext, GHelper.GetResourceString("BTN_NEXT"));
            RestoreTip.SetToolTip(btnRefresh, GHelper.GetResourceString("REFRESH"));

            // The close button's role follows the database backup setting. When backup is enabled
            // it is a Back button; otherwise it is a cancel button with the "later" text.
            if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
            {
                btnBrowserClose.Image = (Image)GHelper.GetResourceImage("IMG_BACK", this);
                btnBrowserClose.Text = GHelper.GetResourceString("BTN_BACK");
                RestoreTip.SetToolTip(btnBrowserClose, GHelper.GetResourceString("BTN_BACK"));
            }
            else
            {
                btnBrowserClose.Image = (Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                btnBrowserClose.Text = GHelper.GetResourceString("ID_LATER");
                RestoreTip.SetToolTip(btnBrowserClose, GHelper.GetResourceString("ID_LATER"));
            }

            #region "ListView"

            Image _Folder = (Image)GHelper.GetResourceImage("FOLDER_ICON", this);
            Image _uFile = (Image)GHelper.GetResourceImage("FILE_ICON", this);

            Image _desktop = (Image)GHelper.GetResourceImage("DESKTOP_ICO_LIST", this);
            Image _documents = (Image)GHelper.GetResourceImage("DOCS_ICO_LIST", this);
            Image _pictures = (Image)GHelper.GetResourceImage("PIC_ICO_LIST", this);
            Image _video = (Image)GHelper.GetResourceImage("VID_ICO_LIST", this);
            Image _music = (Image)GHelper.GetResourceImage("MUSIC_ICO_LIST", this);
            Image _network = (Image)GHelper.GetResourceImage("NET_ICO_LIST", this);
            Image _coldStorage = (Image)GHelper.GetResourceImage("COLDSTORAGE_ICO_LIST", this);

            // The order of the Add calls fixes each icon's index: folder 0, file 1, desktop 2,
            // documents 3, pictures 4, video 5, music 6, network 7, cold storage 8.
            ImageList SmallImageList = new ImageList();

            SmallImageList.Images.Add(_Folder);
            SmallImageList.Images.Add(_uFile);
            SmallImageList.Images.Add(_desktop);
            SmallImageList.Images.Add(_documents);
            SmallImageList.Images.Add(_pictures);
            SmallImageList.Images.Add(_video);
            SmallImageList.Images.Add(_music);
            SmallImageList.Images.Add(_network);
            SmallImageList.Images.Add(_coldStorage);

            // The icon size is square and is derived from the horizontal DPI through
            // GetBitmapOnDpi.
            int bitmap = GetBitmapOnDpi(DpiChecker.Instance(this).dpiHorizontalResolution);

            myListView1.SmallImageList = SmallImageList;
            myListView1.SmallImageList.ImageSize = new Size(bitmap, bitmap);

            // Columns are cleared first, so calling this method again does not add duplicate
            // headers.
            myListView1.Columns.Clear();

            ColumnHeader Name = new ColumnHeader();
            Name.Name = "_Name";
            Name.Text = GHelper.GetResourceString("LISTVIEW_NAME_HEADER");
            Name.Width = 300;
            Name.TextAlign = HorizontalAlignment.Left;

            ColumnHeader DateModified = new ColumnHeader();
            DateModified.Name = "Date";
            DateModified.Text = GHelper.GetResourceString("LISTVIEW_DATEMOD_HEADER");
            DateModified.Width = 200;
            DateModified.TextAlign = HorizontalAlignment.Left;

            ColumnHeader _Size = new ColumnHeader();
            _Size.Name = "_Size";
            _Size.Text = GHelper.GetResourceString("LISTVIEW_SIZE_HEADER");
            _Size.Width = 100;
            _Size.TextAlign = HorizontalAlignment.Left;

            ColumnHeader versions = new ColumnHeader();
            versions.Name = "_versions";
            versions.Text = "";
            versions.Width = 150;
            versions.TextAlign = HorizontalAlignment.Left;

            myListView1.Columns.Add(Name);
            myListView1.Columns.Add(DateModified);
            myListView1.Columns.Add(_Size);
            myListView1.Columns.Add(versions);

            // Lays out the row left to right: Select All at the list's left edge, Clear All 5
            // pixels after it, and the show-deleted checkbox 50 pixels after that.
            lnkSelectAll.Left = myListView1.Left;
            lnkClearAll.Left = lnkSelectAll.Right + 5;

            ckbShowDeleted.Left = lnkClearAll.Right + 50;
            ckbShowDeleted.CheckState = CheckState.Unchecked;
            ckbShowDeleted.Text = GHelper.GetResourceString("IDS_SHOW_DELETED_RESTORE");
            #endregion

            imgLeftCrumb.Image = (Image)GHelper.GetResourceImage("rLeft", this);
            imgLeftCrumb.SizeMode = PictureBoxSizeMode.Zoom;
            ImgRightBar.Image = (Image)GHelper.GetResourceImage("rRight", this);
            ImgRightBar.SizeMode = PictureBoxSizeMode.Zoom;


            // The machine box and the refresh button follow the computer-name label with 2-pixel
            // gaps.
            MachinesCBox.Left = lblComputerName.Right + 2;
            btnRefresh.Left = MachinesCBox.Right + 2;
            btnSignInDiff.Visible = Settings.GetInstance().AllowRestoreFromDifferentAccount();

            if (_bIsNetBookMode || _FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
            }

            // These widths are set last and override the ones given when the columns were created,
            // so the size column ends at 75 and the versions column at 100.
            myListView1.Columns[0].Width = 300;
            myListView1.Columns[1].Width = 200;
            myListView1.Columns[2].Width = 75;
            myListView1.Columns[3].Width = 100;

            LoadBrowseColors();
        }

        private void LoadBrowsePanel()
        {
            btnSignInDiff.Visible = Settings.GetInstance().AllowRestoreFromDifferentAccount();
        }

        /// <summary>
        /// Runs the server lookup on a new thread. A lookup that is still running is aborted and
        /// joined first, so at most one is live at a time. The lambda reads the _UserInfo field
        /// when the thread runs, not when it is created.
        /// </summary>
        void GetServerURL()
        {
            SetBrowserWorkingState();

            if (_ServerURLThread != null && _ServerURLThread.IsAlive)
            {
                _ServerURLThread.Abort();
                _ServerURLThread.Join();
            }

            _ServerURLThread = new Thread(() => browserManager.GetServerURL(_UserInfo));
            _ServerURLThread.Name = "GetServerURL";
            _ServerURLThread.Start();

        }

        /// <summary>
        /// Requests the machine list on its own thread, with the same rule of aborting and joining
        /// any live request first. The result arrives through PopulateMachineListView or
        /// PopulateMachinesError.
        /// </summary>
        void GetMachines()
        {
            SetBrowserWorkingState();

            if (_GetMachinesThread != null && _GetMachinesThread.IsAlive)
            {
                _GetMachinesThread.Abort();
                _GetMachinesThread.Join();
            }


            _GetMachinesThread = new Thread(() => browserManager.GetMachinesList(_UserInfo));
            _GetMachinesThread.Name = "GetMachines";
            _GetMachinesThread.Start();
        }

        /// <summary>
        /// The selected value is the item's MachineGUID because of ValueMember. Only a 32-character
        /// value is treated as a machine, and anything else returns the browser to idle. An
        /// exception thrown anywhere, for example by a null SelectedValue, also ends in the idle
        /// state.
        /// </summary>
        void MachineSelectionChanged(object senders, EventArgs args)
        {
            try
            {
                string guid = (MachinesCBox).SelectedValue.ToString();
                if (guid.Length == 32)
                {
                    try //now that you have selected a machine mark that machine as current machine.
                    {
                        _machinesList.TryGetValue(guid, out _CurrentMachine);
                    }
                    catch (Exception ex)
                    {
                    }
                    SetBrowserWorkingState();
                    _UserInfo.GUID = guid;
                    _UserInfo.MachineFlags = _CurrentMachine.MachineFlags;
                    _UserInfo.MachineStatus = _CurrentMachine.MachineStatus;
                    // The snapshot is taken after the machine's GUID, flags and status are set.
                    // ListMachinesErrorHandler later restores _UserInfo from this copy.
                    _OriginalUserInfo = new GetFilesAndFolders.UserInfo(_UserInfo);
                    // Cached listings belong to the previous machine, so they are dropped before
                    // this machine's top level is fetched with an empty path.
                    _BrowserCache.Clear();
                    FetchViewFiles("", false, true);
                }
                else
                {
                    SetBrowserIdleState();
                }
            }
            catch (Exception ex)
            {
                SetBrowserIdleState();
            }

        }

        #endregion

        /// <summary>
        /// Runs on the UI thread, posted by PopulateFilesListView. args holds the file list, the
        /// folder path and the cold-storage flag, in that order.
        /// </summary>
        private void ListFilesInView(object[] args)
        {
            ArrayList files = (ArrayList)args[0];
            string sPath = (string)args[1];
            bool bIsColdStorage = (bool)args[2];

            // Update List-View
            myListView1.Items.Clear();

            if (files.Count > 0)
            {
                // Listings are cached under a hash of their folder path. The indexer overwrites
                // any earlier entry for the same path, and an empty listing is neither cached nor
                // sorted.
                ulong Hash = Platform.ComputeHash(sPath);
                try
                {
                    CacheItems cachedItems = new CacheItems();
                    cachedItems.FolderPath = sPath;
                    cachedItems.files = files;
                    _BrowserCache[Hash] = cachedItems;
                }
                catch (Exception ex)
                {

                }

                myListView1.BeginUpdate();

                foreach (Files file in files)
                {
                    AddItemstoList(file, sPath);
                }

                myListView1.EndUpdate();

                // Columns 1 to 3 are fitted to their content for each item whose third cell (index
                // 2) has text. A list where all such cells are empty keeps the fixed widths.
                foreach (ListViewItem item in myListView1.Items)
                {
                    if (item.SubItems[2].Text != "")
                    {
                        myListView1.Columns[1].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                        myListView1.Columns[2].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                        myListView1.Columns[3].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);

                    }
                }

                // The default sort is ascending on column 0. A sort direction or column chosen
                // earlier is kept.
                if (sorting == SortOrder.None)
                {
                    sorting = SortOrder.Ascending;
                }
                if (sortColumn == -1)
                {
                    sortColumn = 0;
                }
                // A previous sort gets up to 5 seconds to finish and is aborted if it is still
                // running after that. The new thread then marshals the sort back to the UI thread.
                if (_tsortThread != null)
                {
                    if (_tsortThread.IsAlive)
                        if (!_tsortThread.Join(5000))
                            _tsortThread.Abort();
                }
                _tsortThread = new Thread(ForceSortThread);
                _tsortThread.Start();

            }
            // The path and cold-storage flag are recorded even for an empty listing, so
            // ListFilesErrorHandler can retry the same folder.
            _sCurrentParentPath = sPath;
            _bIsColdStorageCurrentPath = bIsColdStorage;
            SetBrowserIdleState();


            if (files.Count > 0)
            {
                lblNoItems.Visible = false;
            }
            else
            {
                lblNoItems.Visible = true;
            }

            txtPath = _sCurrentParentPath;


            makeNavButtons();
            // Page navigation happens only while the sign-in page is still showing, which means
            // the first listing after sign-in. The restore-type page is chosen only when MSSQL is
            // installed, restore is enabled and a machine list exists; every other case opens the
            // browser page.
            if (_CurrentPage == Pages.PageAuth)
            {
                if (LanreNor.MSSQLVerifier.IsMSSQLInstalled())
                {
                    if (Settings.GetInstance()._OnlineSettings.IsRestoreEnabled() && _machinesList != null)
                    {
                        GotoPage(Pages.PageResType);
                    }
                    else
                    {
                        GotoPage(Pages.PageBrowse);
                    }
                }
                else
                {
                    GotoPage(Pages.PageBrowse);
                }
            }

        }

        /// <summary>
        /// Exists so a sort can be queued from a worker thread. When off the UI thread it re-enters
        /// itself through Invoke and then sorts with the current column and order.
        /// </summary>
        void ForceSortThread()
        {
            if (InvokeRequired)
            {
                try
                {
                    this.Invoke(new ForceSortDelegate(ForceSortThread));
                }
                catch (InvalidOperationException)
                {
                    // The window closed while its list came in: there is nothing left to sort.
                }
                return;
            }
            ForceSort(sortColumn, sorting);
        }

        /// <summary>
        /// The three values are packed into one object[], which is then wrapped in another array.
        /// Without the wrapper, BeginInvoke's params array would spread them as three arguments,
        /// and ListFilesInView takes a single object[].
        /// </summary>
        private void PopulateFilesListView(ArrayList files, string sPath, bool bIsColdStorage)
        {
            Object[] psaram = new Object[3];
            psaram[0] = files;
            psaram[1] = sPath;
            psaram[2] = bIsColdStorage;
            UpdateFilesListDel EndInvoke = new UpdateFilesListDel(ListFilesInView);
            BeginInvoke(EndInvoke, new object[] { psaram });
        }

        /// <summary>
        /// Runs on the UI thread with the machine list result.
        /// </summary>
        private void UpdateMachines(List<MachineItem> Machines, PlanInfo PlanInfo)
        {
            // With no machines, an ADFS plan retries with the user name as the password on a fresh
            // thread. Otherwise the Back button becomes a "later" button (Tag 1, which closes the
            // form), and the user returns to sign-in with a notice.
            if (Machines.Count == 0)
            {
                if (PlanInfo != null)
                {
                    _UserInfo.PlanInfo = PlanInfo;
                    if (PlanInfo.IsADFS)
                    {
                        _UserInfo.Password = _UserInfo.UserName;

                        _GetMachinesThread = new Thread(() => browserManager.GetMachinesList(_UserInfo));
                        _GetMachinesThread.Name = "ListMachines";
                        _GetMachinesThread.Start();
                        return;
                    }
                }


                btnAuthBack.Image = (Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                btnAuthBack.Text = GHelper.GetResourceString("ID_LATER");

                RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER"));

                btnAuthBack.Tag = 1;
                SetAuthIdleState();
                GotoPage(Pages.PageAuth);
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_NO_MACHINES"), GHelper.GetResourceString("APP_TITLE"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return;
            }
            // The handler is detached while the data source and members are set, so the binding
            // does not run the selection logic on a half-configured box.
            MachinesCBox.SelectedValueChanged -= MachineSelectionChanged;
            MachinesCBox.DataSource = Machines;
            MachinesCBox.DisplayMember = "MachineName";
            MachinesCBox.ValueMember = "MachineGUID";

            MachinesCBox.SelectedValueChanged += MachineSelectionChanged;
            if (!string.IsNullOrEmpty(_UserInfo.GUID))
            {
                foreach (MachineItem item in MachinesCBox.Items)
                {
                    // GUIDs are matched without regard to case. When nothing matches, the
                    // selection stays wherever the binding left it.
                    if (string.Compare(_UserInfo.GUID, item.MachineGUID, true) == 0)
                    {
                        MachinesCBox.SelectedItem = item;
                        break;
                    }
                }
            }
            else
            {
                MachinesCBox.SelectedItem = MachinesCBox.Items[0];
            }

            // If Add throws for an item, as a dictionary does for a repeated key, that item is
            // skipped and the earlier entry stays.
            _machinesList.Clear();
            foreach (var item in Machines)
            {
                try {
                    _machinesList.Add(item.MachineGUID, item);
                } catch (Exception ex) { }
            }
            // This explicit call runs the selection logic after _machinesList has been rebuilt,
            // whether or not changing the selection already raised the event.
            MachineSelectionChanged(this, null);
        }

        /// <summary>
        /// Runs on the UI thread. It first puts back the _UserInfo snapshot, then maps account
        /// errors to their own messages and returns to sign-in.
        /// </summary>
        private void ListMachinesErrorHandler(DalvoniaErrorCodes code)
        {
            SetBrowserIdleState();
            _UserInfo = new GetFilesAndFolders.UserInfo(_OriginalUserInfo);
            switch (code)
            {

                case DalvoniaErrorCodes.AuthFailed:
                case DalvoniaErrorCodes.DeletedPolicyNameDoesntMatch:
                case DalvoniaErrorCodes.PolicyDoesntMatch:
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION"), GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case DalvoniaErrorCodes.UserBlockedError:
                    GHelper.GMessageBox(GHelper.GetResourceString("IDS_USER_BLOCKED"), GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case DalvoniaErrorCodes.UserExpired:
                    new QuavaNix.Restore.AccountExpiredMessage() { ShowInTaskbar = true, StartPosition = FormStartPosition.CenterScreen }.ShowDialog();
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case DalvoniaErrorCodes.UserSupended:
                case DalvoniaErrorCodes.PackageSuspended:
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_SUSPENDED"), GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case DalvoniaErrorCodes.SearchOnlyUserError:
                    GHelper.GMessageBox(GHelper.GetResourceString("IDS_SEARCH_ONLY_USER_ERROR"), GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case DalvoniaErrorCodes.ACCOUNTBLOCKED_IP_ADDRESS_ERROR:
                    GHelper.GMessageBox(GHelper.GetResourceString("IDS_STATUS_ACCOUNT_BLOCKED_IP_ADDRESS"), GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                // Unlisted codes offer a retry. On the browser page the machine list is requested
                // again; elsewhere the whole sign-in runs again from the text boxes, which are
                // validated once more. Cancel returns to the idle sign-in page.
                default:
                    if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"), GHelper.GetResourceString("APP_TITLE"),
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1))
                    {
                        if (_CurrentPage == Pages.PageBrowse)
                        {
                            GetMachines();
                        }
                        else
                        {
                            AuthenticateUser();
                        }
                    }
                    else
                    {
                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                    }
                    break;
            }
        }

        /// <summary>
        /// A failed file listing offers a retry of the folder recorded by ListFilesInView. Choosing
        /// Cancel closes the whole form.
        /// </summary>
        private void ListFilesErrorHandler(DalvoniaErrorCodes code)
        {
            SetBrowserIdleState();

            if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"), GHelper.GetResourceString("APP_TITLE"),
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1))
            {
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Posts ListFilesErrorHandler to the UI thread without blocking the thread that reported
        /// the error.
        /// </summary>
        private void ListFilesError(DalvoniaErrorCodes code)
        {
            ListFilesErrorDelegate EndInvoke = new ListFilesErrorDelegate(ListFilesErrorHandler);
            BeginInvoke(EndInvoke, code);
        }

        /// <summary>
        /// Posts ListMachinesErrorHandler to the UI thread, the same way as the server lookup error
        /// handler.
        /// </summary>
        private void PopulateMachinesError(DalvoniaErrorCodes code)
        {
            LisMachinesErrorDelegate EndInvoke = new LisMachinesErrorDelegate(ListMachinesErrorHandler);
            BeginInvoke(EndInvoke, code);
        }

        /// <summary>
        /// Hands the worker's result to UpdateMachines on the UI thread. The two values travel as
        /// separate BeginInvoke arguments to match the delegate's two parameters.
        /// </summary>
        private void PopulateMachineListView(List<MachineItem> Machines, PlanInfo PlanInfo)
        {
            UpdateMachinesListDel EndInvoke = new UpdateMachinesListDel(UpdateMachines);
            BeginInvoke(EndInvoke, Machines, PlanInfo);
        }
    }
}
