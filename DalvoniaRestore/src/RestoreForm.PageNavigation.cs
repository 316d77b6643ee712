/*
 * Drives the restore wizard's page flow inside a partial form. LoadFormState picks the starting
 * page from the remote-restore state, a resumed earlier restore, system-backup mode and the saved
 * credentials. GotoPage then moves between pages by sliding one full-size panel out and the next
 * one in. Each page is a panel found through GetPanel, and _CurrentPage is the shared state that
 * GotoPage, TransitionComplete and the focus logic all read, so it must name the panel that ends
 * up on top. Animation is skipped during a remote restore and when the form was shrunk to fit the
 * screen; there the panels snap into place and scroll bars are shown. Worker threads slide the
 * breadcrumb bar while the mouse rests on its arrows, and a mouse-down on the main panel starts a
 * window drag whose end is checked in ResizeEnd.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Resources;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ZetaLongPaths;
using Dalvonia;
using Dalvonia.CommonTypes;
using QuavaNix;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Chooses the first page and lays out all panels. It sets _CurrentPage before calling
        /// GotoPage, so GotoPage takes its same-page branch and only shows the panel, without
        /// sliding.
        /// </summary>
        private void LoadFormState()
        {
            CoreStaticMembers.ologger.LogToFile("Load form state enter");
            // Starts from the auth panel's size and then adds the non-client border, so the client
            // area ends up as large as the panel. For example, an 800x600 panel with a 784x561
            // client area gives borders of 16x39 and a final form of 816x639.
            this.Size = this.panelAuth.Size;

            // add border width to the total
            // Calculate the borders.
            int borderWidth = (this.Width - this.ClientRectangle.Width);
            int borderHeight = (this.Height - this.ClientRectangle.Height);

            // Add the borders.
            this.Width = this.Width + borderWidth;
            this.Height = this.Height + borderHeight;

            // Need to move or start remote restore?

            bool bNeedToShowRestoreProgress = true;

            // A remote restore is recognised by its info file being present, but the job is only
            // built when IsRemoteRestoreInit is also set.
            bIsRemoteRestore = ZlpIOHelper.FileExists(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);
            if (bIsRemoteRestore && IsRemoteRestoreInit)           
            {
                // NO need to show UI while remote restore,
                // but I need to show it while restoring only the progress page
                this.Visible = false;

                // By design, we can only have 1 job folder when we are doing remote restore
                // initial check to make sure remote restore info file exists is done 
                // prior to calling this function. thus, no need to check again here
                CoreStaticMembers.ologger.LogToFile("Creating Remote restore Job");
                // If the job can't be created, the flags fall back to the normal wizard, and the
                // form stays hidden only for a system backup.
                if (!CreateRemoteRestoreJob())
                {
                    CoreStaticMembers.ologger.LogError("FAILED Creating Remote restore Job");

                    // we failed to create the job. We revert to the UI as a last solution
                    bIsRemoteRestore = false;
                    bNeedToShowRestoreProgress = true;

                    this.Visible = !Settings.GetInstance().IsSystemBackup();
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Remote restore Job created");
                    // On success the form stays hidden and QuavaNixMain is told the UI is closing,
                    // so the restore runs without the wizard on screen.
                    if (IsRemoteRestoreInit)
                    {
                        this.Hide();
                        QuavaNix.QuavaNixMain.UIClosing();
                    }
                }

            }
            else
            {
                // Outside a remote restore, the tray icon is shown.
                QuavaNixMain.ShowTray();
            }

            // A resumed earlier restore and a remote restore both open directly on the progress
            // page with every other panel hidden. Clearing bNeedToShowRestoreProgress then skips
            // the normal page choice below.
            if (ContinueOldCSRestore || bIsRemoteRestore)
            {
                SetPanelSizeAndDefProps(panelRestoreProgress, true, true, true);
                this._CurrentPage = Pages.PageProgress;

                SetPanelSizeAndDefProps(panelOptions, true, false, false);

                SetPanelSizeAndDefProps(panelRestoreFinished, true, false, false);

                SetPanelSizeAndDefProps(panelAuth, true, false, false);

                SetPanelSizeAndDefProps(panelBrowse, true, false, false);

                bNeedToShowRestoreProgress = false;
            }

            // On the normal path, a system backup goes straight to the finish page, missing
            // credentials lead to sign-in, and saved credentials skip sign-in.
            if (bNeedToShowRestoreProgress)
            {
                CoreStaticMembers.ologger.LogToFile("Revert to normal view");

                // After reading all the cases, we need to revert to the old way

                // If restore existing credentials are not found (they were deleted from Settings.xml file)
                // the user will be redirected to signin page to sign in again to enjoy file restore. 
                ContinueOldCSRestore = false;


                // FinalizeRestore runs before the finish panel is shown, so no other wizard page
                // is visited.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    // Restore is enforced, no need to ask user to login or choose anything
                    FinalizeRestore();
                    this._CurrentPage = Pages.PageFinish;
                    SetPanelSizeAndDefProps(panelRestoreFinished, true, true, true);
                }
                else
                {
                    // A null user, an empty name or an empty password each send the user to
                    // sign-in. The back button then becomes a "later" cancel button with Tag 1,
                    // while Tag 0 marks the ordinary back mode set in the else branch.
                    if (this._UserInfo == null || string.IsNullOrEmpty(this._UserInfo.UserName) ||
                        string.IsNullOrEmpty(this._UserInfo.Password))
                    {
                        panelAuth.Visible = true;
                        panelBrowse.Visible = false;
                        pnlRestoreType.Visible = false;
                        btnAuthBack.Image = (Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                        btnAuthBack.Text = GHelper.GetResourceString("ID_LATER");
                        RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER"));
                        btnAuthBack.Tag = 1;

                        SetAuthIdleState();

                        SetPanelSizeAndDefProps(panelAuth, true, true, true);

                        this._CurrentPage = Pages.PageAuth;
                    }
                    else 
                    {
                        // The saved credentials load the online settings and user info before any
                        // page that depends on them is shown.
                        Settings.GetInstance().LoadOnlineSettings(this._UserInfo.UserName, this._UserInfo.Password, this._UserInfo.GUID,
                                                                  "", "", "", "");
                        Settings.GetInstance().LoadUserInfo();

                        this.panelAuth.Visible = false;

                        btnAuthBack.Image = (Image)GHelper.GetResourceImage("IMG_BACK", this);
                        btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK");
                        RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK"));
                        btnAuthBack.Tag = 0;

                        // Added for database backup

                        if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                        {
                            // With database backup enabled, the user first chooses a restore type;
                            // otherwise the browse page opens and the machine list is loaded
                            // through GetMachines.
                            this._CurrentPage = Pages.PageResType;
                            pnlRestoreType.Visible = true;
                            pnlRestoreType.BringToFront();

                            panelBrowse.Visible = false;
                            SetPanelSizeAndDefProps(pnlRestoreType, true, true, true);
                            SetPanelSizeAndDefProps(panelBrowse, true, false, false);
                            GotoPage(Pages.PageResType);
                        }
                        else
                        {
                            this._CurrentPage = Pages.PageBrowse;

                            pnlRestoreType.Visible = false;
                            this.panelBrowse.Visible = true;
                            this.panelBrowse.BringToFront();

                            SetPanelSizeAndDefProps(panelBrowse, true, true, true);
                            SetPanelSizeAndDefProps(pnlRestoreType, true, false, false);
                            GotoPage(Pages.PageBrowse);
                            GetMachines();
                        }
                    }
                }


                // Whichever first page was chosen, the options, progress and finish panels start
                // hidden at the client origin.
                SetPanelSizeAndDefProps(panelOptions, true, false, false);

                SetPanelSizeAndDefProps(panelRestoreProgress, true, false, false);

                SetPanelSizeAndDefProps(panelRestoreFinished, true, false, false);
            }

            CoreStaticMembers.ologger.LogToFile("Load form state leave");
            // Fits the form to the primary screen's working area; netbook mode additionally needs
            // scroll bars.
            SizeFormToWorkingArea(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Size);

            if (_bIsNetBookMode)
            {
                ShowScrollBars();
            }

            this.StartPosition = FormStartPosition.CenterScreen;

            // Brings the restore type panel back above the others after the resizing steps.
            if (this._CurrentPage == Pages.PageResType)
            {
                pnlRestoreType.BringToFront();
            }
        }

        /// <summary>
        /// Runs when a slide ends and snaps the panel of _CurrentPage to the client origin.
        /// GotoPage sets _CurrentPage to the target right after starting the transition, so this
        /// places the new page rather than the old one.
        /// </summary>
        private void TransitionComplete(object sender, EventArgs e)
        {
            Panel p = GetPanel(this._CurrentPage);
            p.Top = 0;
            p.Left = 0;
            p.BringToFront();
            p.Focus();
            p.Refresh();

            this.Refresh();
        }

        /// <summary>
        /// Builds a two-image list for the list view's check boxes. Index 0 holds an unchecked box
        /// and index 1 a checked one, both drawn at offset (2,2) on square bitmaps sized for the
        /// screen DPI.
        /// </summary>
        public ImageList GenerateCheckedTriStateImageList()
        {
            int DPI = DpiChecker.Instance(this).dpiHorizontalResolution;
            CheckBoxState checkBoxStateUnchecked;
            Graphics graphics;
            Bitmap bitmap;
            ImageList image_list = new ImageList();
            checkBoxStateUnchecked = CheckBoxState.UncheckedNormal;
            int bitmapOnDpi = GetBitmapOnDpi(DPI);
            image_list.ImageSize = new Size(bitmapOnDpi, bitmapOnDpi);

            for (int i = 0; i <= 1; i++)
            {
                bitmap = new Bitmap(bitmapOnDpi, bitmapOnDpi);
                graphics = Graphics.FromImage(bitmap);

                switch (i)
                {
                    case 0:
                        checkBoxStateUnchecked = CheckBoxState.UncheckedNormal;
                        break;
                    case 1:
                        checkBoxStateUnchecked = CheckBoxState.CheckedNormal;
                        break;
                }

                CheckBoxRenderer.DrawCheckBox(graphics, new Point(2, 2), checkBoxStateUnchecked);
                graphics.Save();
                graphics.Dispose();
                image_list.Images.Add(bitmap);
            }

            return image_list;
        }

        /// <summary>
        /// Maps horizontal DPI to a square image size in steps of 4 pixels, with each range
        /// including its upper bound. For example, 96 or less gives 16, 120 gives 20, 144 gives 24,
        /// 150 gives 28 and 192 gives 32.
        /// </summary>
        public static int GetBitmapOnDpi(int dpi)
        {
            if (dpi > 96 && dpi <= 120)
                return 20;
            if (dpi > 120 && dpi <= 144)
                return 24;
            if (dpi > 144 && dpi <= 168)
                return 28;
            if (dpi > 168)
                return 32;

            return 16;
        }

        /// <summary>
        /// This function Navigates from the current page to any other page with an animation, for example when pressing the Next buttons
        /// </summary>
        /// <param name="page">The Target page</param>
        private delegate void GotoPageDel(Pages page);
        /// <summary>
        /// Re-invokes itself on the UI thread when called from another thread, because every step
        /// below changes controls.
        /// </summary>
        private void GotoPage(Pages page)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new GotoPageDel(GotoPage), page);
                return;
            }
            CoreStaticMembers.ologger.LogToFile(string.Format("Goto Page... {0}-->{1}", this._CurrentPage, page));

            // Second check, if the next page is same as current page, then do nothing
            if (this._CurrentPage == page)
            {
                // Asking for the page already shown only makes its panel visible and brings it to
                // front, with no transition; LoadFormState relies on this.
                CoreStaticMembers.ologger.LogToFile("Forcing current panel to front and enabling visibility");
                Panel thePanel = GetPanel(this._CurrentPage);
                CoreStaticMembers.ologger.LogToFile("Current panel visible(BEFORE): " + thePanel.Visible.ToString());
                thePanel.Visible = true;
                CoreStaticMembers.ologger.LogToFile("Current panel visible(AFTER): " + thePanel.Visible.ToString());
                thePanel.BringToFront();
                return;
            }

            Panel curPanel = GetPanel(this._CurrentPage);
            Panel nextPanel = GetPanel(page);

            // Just make sure
            if (nextPanel == this.panelBrowse)
            {
                // Opening the browse page always clears IsVersionRestore.
                this.IsVersionRestore = false;
            }

            // Enable the animation
            Transitions.Transition transition = new Transitions.Transition(new Transitions.TransitionType_Linear(300));
            // The slide is a 300 ms linear transition, and TransitionComplete does the final
            // placement when it ends.
            transition.TransitionCompletedEvent += new EventHandler<Transitions.Transition.Args>(TransitionComplete);

            CoreStaticMembers.ologger.LogToFile("is remote restore init: " + IsRemoteRestoreInit.ToString());
            // A remote restore never animates. A form in netbook mode or one shrunk to the screen
            // also turns animation off and shows scroll bars.
            bool bAnimate = !IsRemoteRestoreInit;

            CoreStaticMembers.ologger.LogToFile("Animate Transition: " + bAnimate.ToString());

            if ((this._bIsNetBookMode || this._FormHeightAdjusted || _FormWidthAdjusted))
            {
                ShowScrollBars();

                bAnimate = false;
            }

            // A page with a higher enum value counts as forward: the next panel starts one client
            // width to the right and both panels slide left. Going back mirrors this from the left
            // side.
            if (IsMovePanelForward(this._CurrentPage, page))
            {
                nextPanel.Left = this.ClientRectangle.Width;
                nextPanel.Top = this.ClientRectangle.Top;
                curPanel.Visible = true;
                nextPanel.BringToFront();
                nextPanel.Visible = true;

                // Without animation, the next panel takes the current panel's left edge at once,
                // and the old panel is pushed off the client area and hidden.
                if (!bAnimate)
                {
                    nextPanel.Left = curPanel.Left;
                    curPanel.Left = this.ClientRectangle.Width * -1;
                    curPanel.Visible = false;
                }
                else
                {
                    transition.add(curPanel, "Left", this.ClientRectangle.Width * -1);
                    transition.add(nextPanel, "Left", 0);
                }
                
            }
            else
            {
                nextPanel.Top = this.ClientRectangle.Top;
                nextPanel.Left = this.ClientRectangle.Width * -1;
                curPanel.Visible = true;
                nextPanel.BringToFront();
                nextPanel.Visible = true;

                if (!bAnimate)
                {
                    nextPanel.Left = curPanel.Left;
                    curPanel.Left = this.ClientRectangle.Width;
                    curPanel.Visible = false;
                }
                else 
                {
                    transition.add(curPanel, "Left", this.ClientRectangle.Width);
                    transition.add(nextPanel, "Left", 0);
                }
            }

            if (bAnimate)
            {
                CoreStaticMembers.ologger.LogToFile("Animated transition");
                transition.TransitionCompletedEvent += new EventHandler<Transitions.Transition.Args>(t_TransitionCompletedEvent);
                // Starts the slide; the panels reach their final positions in TransitionComplete
                // rather than here.
                transition.run();
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile("Static transition");

                if (_bIsNetBookMode || this._FormHeightAdjusted || _FormWidthAdjusted)
                {
                    // In the shrunk layouts, the new panel is forced to the origin and the old one
                    // is hidden directly.
                    SetPanelSizeAndDefProps(nextPanel, false, true, false);

                    ShowScrollBars();

                    nextPanel.Top = 0;
                    nextPanel.Left = 0;
                    nextPanel.BringToFront();
                    nextPanel.Visible = true;
                    curPanel.Visible = false;

                    // Scroll margins come from how far the browse panel exceeds the client area,
                    // and they are only ever raised. For example, a 900x700 browse panel in an
                    // 800x600 client area needs margins of 100x100.
                    int margin_width = panelBrowse.Width - this.ClientRectangle.Width;
                    int margin_height = panelBrowse.Height - this.ClientRectangle.Height;

                    if (nextPanel.AutoScrollMargin.Width < margin_width || nextPanel.AutoScrollMargin.Height < margin_height)
                    {
                        nextPanel.SetAutoScrollMargin(margin_width, margin_height);
                    }
                }


                // During a remote restore, the form is hidden again after each static page change.
                if (IsRemoteRestoreInit)
                {
                    this.Hide();
                }
            }
            
            this.Refresh();

            // _CurrentPage changes only after the panels are placed, so TransitionComplete and
            // later calls see the new page.
            this._CurrentPage = page;

            // Gives focus to the first control of the new page. On the options page, the
            // original-location choice gets focus only when EnableRestoreOriginal allows it;
            // otherwise the alternate-location choice does.
            switch (this._CurrentPage)
            {
                case Pages.PageAuth:
                    this.txtUserName.Focus();
                    break;
                case Pages.PageBrowse:
                    this.MachinesCBox.Focus();
                    break;
                case Pages.PageOption:
                    if (this.EnableRestoreOriginal()) 
                    {
                        this.rbRestoreOriginal.Focus(); 
                    }
                    else
                    {
                        this.rbRestoreAlternateLocation.Focus();
                    }
                    break;
                case Pages.PageProgress:
                    this.lblFileNameStatus.Focus();
                    break;
                case Pages.PageFinish:
                    this.btnShowLog.Focus();
                    break;
            }



            // formOrganizer runs only after a static switch; after a slide, TransitionComplete
            // does the final placement instead.
            if (!bAnimate)
            {
                this.formOrganizer();
            }
        }

        private delegate void t_TransitionCompletedEventDelegate(object sender, Transitions.Transition.Args e);
        private void t_TransitionCompletedEvent(object sender, Transitions.Transition.Args e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new t_TransitionCompletedEventDelegate(t_TransitionCompletedEvent), sender, e);
                return;
            }
        }

        /// <summary>
        /// Compares the pages' underlying enum values, so the declared order of Pages decides the
        /// slide direction.
        /// </summary>
        private bool IsMovePanelForward(Pages Currentpage, Pages NextPage)
        {
            return (int)NextPage > (int)Currentpage ? true : false;
        }

        /// <summary>
        /// Maps a page to its panel; any value not listed in the switch yields panelAuth.
        /// </summary>
        private Panel GetPanel(Pages page)
        {
            Panel ans = null;
            ans = this.panelAuth;
            switch (page)
            {
                case Pages.PageAuth:
                    ans = panelAuth;
                    break;
                case Pages.PageBrowse:
                    ans = panelBrowse;
                    break;
                case Pages.PageOption:
                    ans = panelOptions;
                    break;
                case Pages.PageProgress:
                    ans = panelRestoreProgress;
                    break;
                case Pages.PageFinish:
                    ans = panelRestoreFinished;
                    break;
                case Pages.PageResType:
                    ans = this.pnlRestoreType;
                    break;
                case Pages.PageResSQL:
                    ans = this.pnlSQLRestore;
                    break;
                case Pages.PageResSQLOptions:
                    ans = this.pnlSQLRestoreOptions;
                    break;
            }

            return ans;
        }

        /// <summary>
        /// Changes only what its flags ask for: with bSetVisibility false the visibility is left
        /// unchanged, and bSetLocation moves the panel to the client origin. AutoSize is always
        /// turned off.
        /// </summary>
        private void SetPanelSizeAndDefProps(Panel panel, bool bSetVisibility = false, bool bVisible = true, bool bSetLocation = false)
        {
            if (panel == null)
            {
                return;
            }


            // _FormSize is filled from _FormWidth and _FormHeight the first time through, which is
            // recognised by both dimensions still being zero.
            if (this._FormSize.Height == this._FormSize.Width && this._FormSize.Height == 0)
            {
                this._FormSize = new Size(this._FormWidth, this._FormHeight);
            }

            panel.AutoSize = false;

            if (bSetLocation)
            {
                panel.Location = this.ClientRectangle.Location;
            }

            if (bSetVisibility)
            {
                panel.Visible = bVisible;
            }
        }

        /// <summary>
        /// Returns to sign-in so other credentials can be used. If machines were already loaded,
        /// the back button returns to them (Tag 0); otherwise it becomes the "later" button (Tag
        /// 1).
        /// </summary>
        private void btnSignInDiff_Click(object sender, EventArgs e)
        {
            SetAuthIdleState();

            if (this.MachinesCBox.Items.Count > 0)
            {
                this.btnAuthBack.Image = (Image)GHelper.GetResourceImage("IMG_BACK", this);
                this.btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK");
                RestoreTip.SetToolTip(this.btnAuthBack, GHelper.GetResourceString("BTN_BACK"));
                this.btnAuthBack.Tag = 0;
            }
            else
            {
                this.btnAuthBack.Image = (Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                this.btnAuthBack.Text = GHelper.GetResourceString("ID_LATER");
                RestoreTip.SetToolTip(this.btnAuthBack, GHelper.GetResourceString("ID_LATER"));
                this.btnAuthBack.Tag = 1;
            }

            GotoPage(Pages.PageAuth);
        }

        /// <summary>
        /// Each page panel is initialised before the form is fitted to the working area. Scroll
        /// bars are needed only if that fitting changed the height or width.
        /// </summary>
        private void InitializeViewPanels()
        {
            InitializeAuthPanel();

            IntializeRestoreOptionsPanel();

            InitializeBrowserViewPanel();

            InitializeRestoreProgressPanel();

            InitializeRestoreFinishPanel();

            InitializeRestoreTypePanel();
            InitializeRestoreSQLPanel();
            InitializeRestoreSQLOptionsPanel();

            SizeFormToWorkingArea(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Size);

            if (_FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
            }
        }

        private volatile Thread _breadCrumbThread;

        /// <summary>
        /// When the bar's left edge is below x = 20, sets a positive speed and moves the bar right
        /// on a new worker thread.
        /// </summary>
        private void pnlBreadCrumbLeft_MouseEnter(object sender, EventArgs e)
        {
            int xLocation = this.panelNavServer.Location.X;
            int pnlWidth = this.panelNavServer.Width;

            if (xLocation < 20)
            {
                _breadCrumbSpeed = 5;
                _breadCrumbThread = new Thread(delegate ()
                {
                    MoveBreadCrumb(xLocation, pnlWidth);
                });
                _breadCrumbThread.Start();
            }
        }

        /// <summary>
        /// A zero speed ends the worker's loop at its next check.
        /// </summary>
        private void pnlBreadCrumbLeft_MouseLeave(object sender, EventArgs e)
        {
            _breadCrumbSpeed = 0;
        }

        private void pnlBreadCrumbRight_MouseEnter(object sender, EventArgs e)
        {
            int xLocation = this.panelNavServer.Location.X;
            int pnlWidth = this.panelNavServer.Width;

            // Slides left only while the bar's left edge is still right of 820 minus its width,
            // which is the lowest position MoveBreadCrumb allows.
            if (xLocation > (820 - pnlWidth))
            {
                _breadCrumbSpeed = -5;
                _breadCrumbThread = new Thread(delegate ()
                {
                    MoveBreadCrumb(xLocation, pnlWidth);
                });
                _breadCrumbThread.Start();
            }
        }

        private void pnlBreadCrumbRight_MouseLeave(object sender, EventArgs e)
        {
            _breadCrumbSpeed = 0;
        }

        /// <summary>
        /// Steps from the position captured on mouse-enter by _breadCrumbSpeed every 30 ms and
        /// posts each step to the UI thread. It clamps at pnlLeft.Right on one side and at 820
        /// minus the bar width on the other. For example, with a 1000-wide bar and speed -5
        /// starting at -170, it moves to -175, then -180, then clamps at -180 and stops.
        /// </summary>
        private void MoveBreadCrumb(int xLocation, int pnlWidth)
        {
            while (_breadCrumbSpeed != 0 && _breadCrumbThread == Thread.CurrentThread)
            {
                if (xLocation + _breadCrumbSpeed > this.pnlLeft.Right)
                {
                    xLocation = this.pnlLeft.Right;
                    _breadCrumbSpeed = 0;
                }
                else if (xLocation + _breadCrumbSpeed < (820 - pnlWidth))
                {
                    xLocation = (820 - pnlWidth);
                    _breadCrumbSpeed = 0;
                }
                else
                {
                    xLocation += _breadCrumbSpeed;
                }
                this.panelNavServer.Invoke(new VoidIntDelegate(SetBreadCrumbLocation), xLocation, true);
                Thread.Sleep(30);
            }
        }

        /// <summary>
        /// At pnlLeft.Right, pnlLeft is hidden; at 820 minus the bar width, pnlRight is hidden;
        /// anywhere between, both show. With ChangeVisibility false, the bar only moves.
        /// </summary>
        private void SetBreadCrumbLocation(int xLocation, bool ChangeVisibility = true)
        {
            this.panelNavServer.Location = new Point(xLocation, this.panelNavServer.Location.Y);

            if (!ChangeVisibility) return;

            if (xLocation == this.pnlLeft.Right)
            {
                this.pnlLeft.Visible = false;
                this.pnlRight.Visible = true;
            }
            else if (xLocation == (820 - this.panelNavServer.Width))
            {
                this.pnlRight.Visible = false;
                this.pnlLeft.Visible = true;
            }
            else
            {
                this.pnlLeft.Visible = this.pnlRight.Visible = true;
            }
        }

        /// <summary>
        /// With database backup enabled, closing the browser returns to the restore type page
        /// instead of closing the form. Otherwise _bFormClosing is set before Close.
        /// </summary>
        private void btnBrowserClose_Click(object sender, EventArgs e)
        {
            if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
            {
                this.GotoPage(Pages.PageResType);
                return;
            }

            this._bFormClosing = true;
            this.Close();
        }

        /// <summary>
        /// Sets _beginTrace so ResizeEnd treats the next move as this drag, then sends message 0xA1
        /// with 0x02 to the form's own window.
        /// </summary>
        public void DragMe()
        {
            _beginTrace = true;
            SendMessage(this.Handle, 0xA1, 0x02, 0);
        }

        /// <summary>
        /// On the left button only, records the form's Y and the mouse's Y under YLock, releases
        /// mouse capture from the pressed control and starts the drag.
        /// </summary>
        private void OnMainPanelMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                lock (YLock)
                {
                    nFirstY = Location.Y;
                    nFirstMouseY = Control.MousePosition.Y;
                }
                ((Control)sender).Capture = false;
                DragMe();
            }
        }

        /// <summary>
        /// After a traced drag, the new Y is the start Y shifted by the mouse's travel. For
        /// example, a start Y of 50 with the mouse moving from 300 to 200 gives a delta of 100 and
        /// a Y of -50. The result is applied only when it is negative and the working area is under
        /// 1024x768 in both dimensions; the flag is cleared either way.
        /// </summary>
        private void RestoreForm_ResizeEnd(object sender, EventArgs e)
        {
            if (_beginTrace)
            {
                int nNewY = Control.MousePosition.Y;
                int nDeltaY = nFirstMouseY - nNewY;

                int nFormY = nFirstY - nDeltaY;
                if (nFormY < 0)
                {
                    lock (YLock)
                    {
                        Size sz = Screen.PrimaryScreen.WorkingArea.Size;

                        // we cannot limit the Y position on newer devices
                        if (sz.Width < 1024 && sz.Height < 768)
                        {
                            Location = new Point(Location.X, nFormY);
                        }
                    }
                }
                _beginTrace = false;
            }
        }

        /// <summary>
        /// A click that would make an item indeterminate becomes a plain toggle, so this handler
        /// only moves items between checked and unchecked.
        /// </summary>
        private void myListView1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (e.NewValue == CheckState.Indeterminate)
            {
                switch (e.CurrentValue)
                {
                    case CheckState.Unchecked:
                        e.NewValue = CheckState.Checked;
                        break;
                    case CheckState.Checked:
                        e.NewValue = CheckState.Unchecked;
                        break;
                }
            }

            // Checking a file item calls SetCoupledExtension with its text. An item tagged
            // "Manual" is checked without that call and has its tag cleared, so the skip applies
            // only once.
            if (e.NewValue == CheckState.Checked)
            {
                DalvoniaListViewLib.MyListViewItem item = (DalvoniaListViewLib.MyListViewItem)myListView1.Items[e.Index];
                if ((string)item.Tag == "Manual")
                {
                    item.Tag = "";
                    return;
                }
                if (!item.IsFolder)
                {
                    SetCoupledExtension(item.Text);
                }
            }

        }

        /// <summary>
        /// Choosing a local drive enables the drive list and disables the manual path field; the
        /// manual option below does the reverse.
        /// </summary>
        private void rbLocalPathRestore_CheckedChanged(object sender, EventArgs e)
        {
            this.lblDLocation.Enabled = true;
            this.cmbLocalDrivesRestore.Enabled = true;

            this.lblManualPathRestore.Enabled = false;
            this.txtManualPathRestore.Enabled = false;
        }

        private void rbManualPathRestore_CheckedChanged(object sender, EventArgs e)
        {
            this.lblManualPathRestore.Enabled = true;
            this.txtManualPathRestore.Enabled = true;

            this.lblDLocation.Enabled = false;
            this.cmbLocalDrivesRestore.Enabled = false;
        }

        private void btnHybridChange_Click(object sender, EventArgs e)
        {
            // Opens the hybrid location selector with the current path and credentials. When it
            // closes, the form copies its path and credential values back into its own fields.
            using (QuavaNix.HybridLocationSelector hybridLocationSelector = new QuavaNix.HybridLocationSelector(this.txtResOptHybridPath.Text, this.sRestoreHybridCredentialsEnabled, this.sRestoreHybridCredentialsUsername, this.sRestoreHybridCredentialsPassword))
            {
                hybridLocationSelector.ShowDialog();
                this.txtResOptHybridPath.Text = hybridLocationSelector.HybridLocationPath;

                this.sRestoreHybridCredentialsEnabled = hybridLocationSelector.HybridCredentialsEnabled;
                this.sRestoreHybridCredentialsUsername = hybridLocationSelector.HybridCredentialsUsername;
                this.sRestoreHybridCredentialsPassword = hybridLocationSelector.HybridCredentialsPassword;
            }
        }

        /// <summary>
        /// Disposes the designer components when disposing, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
