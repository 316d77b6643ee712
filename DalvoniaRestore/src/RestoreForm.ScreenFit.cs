/*
 * Handles part of a restore window: moving from file selection to the restore-options page,
 * building and following breadcrumb links over the browsed path, and keeping the form fitted to
 * the primary screen's working area with its own scroll bars. The Next button checks the
 * selection, the plan's mobile allowance, the encryption password and the cold-storage rule before
 * EnableRestoreOriginal and GotoPage(Pages.PageOption) run. Breadcrumb links map back to paths
 * through _navDic, and clicking one calls FetchViewFiles. A timer polls the working area; on a
 * change, SizeFormToWorkingArea resizes the form, sets the adjusted and netbook flags and calls
 * ShowScrollBars. Those bars then move the current page panel through vsb_ValueChanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Dalvonia.CommonTypes;
using Dalvonia.Theme;
using System.Diagnostics;
using QuavaNix;
using DalvoniaListViewLib;

namespace Dalvonia
{
    using System.Timers;
    using static Dalvonia.GetFilesAndFolders;
    using Dalvonia.Core;
    using Dalvonia.Forms;
    public partial class RestoreForm : System.Windows.Forms.Form
    {
        public event RestoreCompletedDelegate RestoreCompletedEvent;

        public event RestoreStartedDelegate RestoreStartedEvent;

        public event AbortBackupDelegate eventAbortBackup;

        public event ResumeBackupDelegate eventResumeBackup;

        /// <summary>
        /// conditions that throw the warning
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnRestoreViewNext_Click(object sender, EventArgs e)
        {
            // The manual path box is emptied on every Next click, before any of the checks below
            // can return early.
            txtManualPathRestore.Text = "";
            // A version restore may proceed with nothing checked. Any other restore needs at least
            // one checked item in the list; otherwise only the warning is shown and the page does
            // not change.
            if (this.IsAnyItemCheckedInView() == false && this.IsVersionRestore == false)
            {
                GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            }
            else
            {
                // With no current machine nothing further happens: no dialog and no page change.
                if (_CurrentMachine != null)
                {
                    // The mobile-plan block applies only when plan data is present, so a null
                    // PlanInfo lets a mobile machine through to the next checks.
                    if (_CurrentMachine.isMobile() && _UserInfo.PlanInfo != null && _UserInfo.PlanInfo.AllowMobileRestore() == false)
                    {
                        Dalvonia.Forms.SimpleErrorMessage simpleErrorMessage = new Dalvonia.Forms.SimpleErrorMessage(Dalvonia.Forms.SimpleErrorMessage.SimpleError.UserSpecifiedError, GHelper.GetResourceString("IDS_MOBILE_RESTORE_PLAN_ERR"), Dalvonia.Forms.SimpleErrorMessage.BlockMode.Blocking, Dalvonia.Forms.SimpleErrorMessage.MessageButtons.ButtonsOk, null);
                        simpleErrorMessage.SetData(GHelper.GetResourceString("IDS_MOBILE_RESTORE_PLAN_ERR"), 301, GHelper.GetResourceString("IDS_UPGRADE_NOW"));
                        simpleErrorMessage.StartPosition = FormStartPosition.CenterParent;
                        simpleErrorMessage.ShowDialog();
                        return;
                    }

                    // An encrypted machine needs the password re-entered, and PasswordCheck
                    // verifies it against the machine's EncPass before the restore may continue.
                    if (_CurrentMachine.IsEncrypted == true)
                    {
                        // Without EncPass the password cannot be checked, so the click is logged
                        // as an error and ends with no message to the user.
                        if (String.IsNullOrEmpty(_CurrentMachine.EncPass))
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Selected machine is encrypted yet password hash was not sent", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.Restore);
                            return;
                        }
                        else
                        {
                            using (PasswordCheck pc = new PasswordCheck(_CurrentMachine.EncPass))
                            {
                            pc.ShowInTaskbar = false;
                            pc.StartPosition = FormStartPosition.CenterParent;
                            pc.ShowDialog();

                            // A dialog closed without verification leaves the user on the browse
                            // page; only a verified password is copied into _UserInfo, together
                            // with the IsEncrypted flag.
                            if (!pc.IsPasswordVerified())
                                return;
                            else
                            {
                                _UserInfo.IsEncrypted = true;
                                _UserInfo.EncryptionPassword = pc.GetPassword();
                            }
                            }
                        }
                    }                   

                    bool bShowAltRestore = true;
                    // The cold-storage rule is checked only when _sCurrentParentPath is empty;
                    // inside any folder this block is skipped.
                    if (string.IsNullOrEmpty(_sCurrentParentPath))
                    {
                        int counter = 0;
                        bool containsColdFolder = false;
                        // Counts every checked item and notes whether any checked path starts with
                        // Cold Storage or Storage. Example: checking Cold Storage alone gives
                        // counter 1 and proceeds; checking Cold Storage and C: gives counter 2,
                        // shows the notice and blocks the page change.
                        foreach (MyListViewItem item in _ThisForm.myListView1.Items)
                        {
                            if (item.CheckState == CheckState.Checked)
                            {
                                if (item.ItemPath.StartsWith("Cold Storage") || item.ItemPath.StartsWith("Storage"))
                                {
                                    containsColdFolder = true;
                                }
                                counter++;
                            }
                        }

                        if (containsColdFolder && counter > 1)
                        {
                            // inform user that he cannot select 2 files from which 1 is part of cold storage:
                            using (ColdStorageNotification csNot = new ColdStorageNotification())
                            {
                                csNot.StartPosition = FormStartPosition.CenterParent;
                                csNot.ShowInTaskbar = false;
                                csNot.ShowDialog();
                            }

                            // False here keeps the user on the browse page unless the
                            // restore-and-continue dialog below answers Yes.
                            bShowAltRestore = false;
                        }
                    }

                    // In restore-and-continue mode the dialog answer replaces bShowAltRestore
                    // outright. A Yes therefore moves on to the options page even after the
                    // cold-storage notice set it to false, and any other answer stays on the
                    // browse page.
                    if (_backupContinueOpts != null && _backupContinueOpts.IsRestoreAndContinue)
                    {
                        // inform user that backup files are selected:
                        MigrationInfo info = new MigrationInfo(_CurrentMachine.ComputerName);

                        info.StartPosition = FormStartPosition.CenterParent;
                        bShowAltRestore = (info.ShowDialog() == System.Windows.Forms.DialogResult.Yes);
                        info.Dispose();
                       
                    }

                    if (bShowAltRestore)
                    {
                        // The original-location option is set up before the options page is shown,
                        // because it decides which radio button starts selected.
                        EnableRestoreOriginal();
                        GotoPage(Pages.PageOption);
                    }
                }
            }
        }
        /// <summary>
        /// Disables the restore to original location for retired, unchecked, network share, mobile and iOS machines
        /// </summary>
        /// <returns>false means restore to original location is disabled ; true means restore to original location is enabled </returns>
        private bool EnableRestoreOriginal()
        {
            // Any one of these conditions disables the original location: a retired or unchecked
            // machine, the IS_NETWORK_SHARE bit set in MachineFlags, a mobile machine or an iOS
            // subtype. The flag is tested with a mask, so other bits in MachineFlags do not affect
            // it.
            if (_CurrentMachine.MachineStatus == MachineInfo.MachineStatus.Retired || 
                _CurrentMachine.MachineStatus == MachineInfo.MachineStatus.Unchecked || 
                (_CurrentMachine.MachineFlags & MachineInfo.MachineFlag.IS_NETWORK_SHARE) == MachineInfo.MachineFlag.IS_NETWORK_SHARE ||
                _CurrentMachine.isMobile() ||
                _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone)
            {
                this.rbRestoreOriginal.Enabled = false;
                // Selecting the alternate button keeps a disabled option from being left as the
                // chosen one.
                this.rbRestoreAlternateLocation.Select();
                return false;
            }
            // The enabled branch turns the button back on as well, since a machine handled earlier
            // on this same form may have disabled it.
            rbRestoreOriginal.Enabled = true;
            rbRestoreOriginal.Select();
            return true;
        }
        /// <summary>
        /// Executes the refresh interface and reload the xml list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnRefresh_Click_1(object sender, EventArgs e)
        {
            try
            { 
                // Reloads the current folder with its own cold-storage flag; exceptions from the
                // reload are caught and discarded.
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Navigates to the path of the clicked breadcrumb link
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void lnklbl_Click(Object sender, EventArgs e)
        {
            // Each breadcrumb link and its separator are keys in _navDic, which holds the
            // cumulative path built by makeNavButtons, such as C:/Users/ for the second segment of
            // C:/Users/Docs.
            string path = _navDic[(LinkLabel)sender];

            // txtPath is set before fetching; makeNavButtons splits txtPath to build the trail.
            txtPath = path;

            // A case-insensitive match with the current folder reloads it and keeps its
            // cold-storage flag; any other target is fetched with the flag set to false.
            if (String.Compare(path, _sCurrentParentPath, true) == 0)
            {
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
                return;
            }

            FetchViewFiles(path, false, true);
        }

        private void panelNavServer_Click(object sender, EventArgs e)
        {
        }

        private void panelNavServer_Leave(object sender, EventArgs e)
        {
        }

        public void makeNavButtons()
        {
            // The panel is cleared and widened to 800 before the links are laid out from left to
            // right, starting at x = 0.
            panelNavServer.Visible = true;
            panelNavServer.Controls.Clear();
            panelNavServer.Width = 800;

            // SetBreadCrumbLocation runs synchronously through Invoke with pnlLeft.Right and
            // false. It is called both before the links are built and again after pnlLeft is
            // hidden.
            this.panelNavServer.Invoke(new RestoreForm.VoidIntDelegate(SetBreadCrumbLocation), new object[]
	{
		this.pnlLeft.Right,
		false
	});

            // _navDic is cleared along with the panel's controls, so it holds only the links of
            // the current trail.
            _navDic.Clear();
            string[] arrStr;
            arrStr = txtPath.Split('/');
            string font = GHelper.GetFont();
            int totalNavigationWidth = 0;

            // Index -1 adds the root link ahead of the path segments, and empty segments, such as
            // the one after a trailing slash, are skipped. Example: C:/Users/Docs gives links for
            // root, C:, Users and Docs, each followed by a separator.
            for (int i = -1; i < arrStr.Length; ++i)
            {
                if (i < 0 || !string.IsNullOrEmpty(arrStr[i]))
                {
                    int linksWidth = 0;
                    // The x position of the next link is the summed width of every link already in
                    // _navDic, separators included, so the links line up end to end.
                    foreach (LinkLabel link in _navDic.Keys)
                    {
                        linksWidth += link.Width;
                    }
                    string text = "";

                    // Builds the path up to and including segment i, with each part ending in a
                    // slash: the root gets an empty string, C: gets C:/ and Users gets C:/Users/.
                    for (int j = 0; j <= i; ++j)
                    {
                        text += arrStr[j] + "/";
                    }


                    LinkLabel linkLab = new System.Windows.Forms.LinkLabel();
                    if (i == -1)
                    {
                        linkLab.Text = GHelper.GetResourceString("BROWSER_BREADCRUMB_ROOT");
                    }
                    else
                    {
                        string toPrint = arrStr[i];
                        // Only the displayed text is translated. The value stored in _navDic keeps
                        // the raw segment, so navigation still uses the stored path names.
                        if (toPrint.CompareTo("Cold Storage") == 0)
                        {
                            toPrint = GHelper.GetResourceString("COLD_STORAGE");
                        }
                        else if (_CurrentMachine.isMobile() || _CurrentMachine.MachineSubType == MachineInfo.MachineSubType.IPhone)
                        {
                            if (toPrint.CompareTo("1") == 0)
                            {
                                toPrint = GHelper.GetResourceString("IDS_INTERNAL_STORAGE");
                            }
                            else if (toPrint.CompareTo("2") == 0)
                            {
                                toPrint = GHelper.GetResourceString("IDS_EXTERNAL_STORAGE");
                            }
                            else if (toPrint.CompareTo(((int)LibraryType.DOCUMENTS).ToString()) == 0)
                            {
                                toPrint = GHelper.GetResourceString("DOCUMENTS");
                            }
                            else if (toPrint.CompareTo(((int)LibraryType.MUSIC).ToString()) == 0)
                            {
                                toPrint = GHelper.GetResourceString("MUSIC");
                            }
                            else if (toPrint.CompareTo(((int)LibraryType.PHOTOS).ToString()) == 0)
                            {
                                toPrint = GHelper.GetResourceString("PHOTOS");
                            }
                            else if (toPrint.CompareTo(((int)LibraryType.VIDEOS).ToString()) == 0)
                            {
                                toPrint = GHelper.GetResourceString("VIDEOS");
                            }
                        }
                        linkLab.Text = toPrint;
                    }

                    linkLab.Click += new System.EventHandler(lnklbl_Click);
                    linkLab.AutoSize = true;
                    linkLab.LinkColor = ThemeLoader.GetColor(ColorIds.ControlForeBaseColor);
                    linkLab.ActiveLinkColor = ThemeLoader.GetColor(ColorIds.ControlForeActiveColor);
                    linkLab.Location = new System.Drawing.Point(linksWidth, 0);
                    linkLab.TabStop = false;
                    linkLab.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
                    _navDic.Add(linkLab, text);
                    this.panelNavServer.Controls.Add(linkLab);
                    linkLab.BringToFront();
                    // txtPath is emptied once the first link is made. arrStr already holds the
                    // split path, so the later iterations are unaffected.
                    txtPath = "";
                    // make seperator
                    LinkLabel linkLabSep = new System.Windows.Forms.LinkLabel();
                    linkLabSep.Font = new Font(font, 10, FontStyle.Regular, GraphicsUnit.Point);
                    linkLabSep.Text = ">";
                    linkLabSep.AutoSize = true;
                    linkLabSep.Click += new System.EventHandler(lnklbl_Click);
                    linkLabSep.Location = new System.Drawing.Point(linksWidth + linkLab.Width, 0);
                    linkLabSep.LinkBehavior = LinkBehavior.NeverUnderline;
                    linkLabSep.LinkColor = Color.Silver;
                    linkLabSep.TabStop = false;
                    _navDic.Add(linkLabSep, text);
                    this.panelNavServer.Controls.Add(linkLabSep);
                    // totalNavigationWidth ends as the right edge of the last separator, which is
                    // the full width of the breadcrumb trail.
                    totalNavigationWidth = linkLabSep.Right;
                }
            }
            panelNavServer.Location = new System.Drawing.Point(this.pnlLeft.Right, this.panelNavServer.Location.Y);
            pnlLeft.Visible = false;
            // pnlLeft is hidden, and pnlRight is shown only when the trail reaches pnlRight's left
            // edge; a shorter trail hides it.
            pnlRight.Visible = totalNavigationWidth >= pnlRight.Left;

            this.panelNavServer.Invoke(new RestoreForm.VoidIntDelegate(SetBreadCrumbLocation), new object[]
	{
		this.pnlLeft.Right,
		false
	});
        }
        /// <summary>
        /// If disable change the background to red otherwise change to white
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SetDisabledControlBackColor(object sender, System.EventArgs e)
        {
            // The sender's Enabled state decides the color, but myListView1 is the control that
            // gets recolored.
            if (((MyListView)sender).Enabled)
            {
                this.myListView1.BackColor = Color.White;
            }
            else
            {
                this.myListView1.BackColor = Color.Red;
            }
        }

        public void RefreshState()
        {
            // Callers off the UI thread are marshalled with Invoke, and the delegate is created
            // once and cached in _delRefresh.
            if (this.InvokeRequired)
            {
                if (_delRefresh == null)
                {
                    _delRefresh = new RefreshStateDelegate(RefreshState);
                }

                this.Invoke(_delRefresh, null);
            }
            else
            {
              // A minimized window is restored before it is raised; SetForegroundWindow is then
              // called with the form's handle.
              this.WindowState = FormWindowState.Normal;              
              this.BringToFront();
              this.Focus();
              GMessageBox.Win32.SetForegroundWindow(this.Handle);
            }
        }

        private void vsb_ValueChanged(object sender, EventArgs e)
        {
            // One handler serves both scroll bars and reads both each time, so a change on either
            // bar reapplies the full offset of the current page panel.
            ScrollBar myVScroll = this.vScrollBarMain;
            ScrollBar myHScroll = this.hScrollBarMain;

            try
            {
                if (myVScroll == null && myHScroll == null)
                    return;

                // The panel is moved rather than scrolled: its Top and Left become the negated bar
                // values. Example: a vertical value of 300 sets Top to -300.
                Panel panel = GetPanel(_CurrentPage);
                if (myVScroll != null)
                {
                    if (myVScroll.Value == 0)
                        panel.Top = 0;
                    else
                        panel.Top = 0 - myVScroll.Value;
                    // When the panel's bottom sits exactly at the client bottom while scrolled,
                    // the panel is pushed up by the horizontal bar's height. With a 17-pixel bar,
                    // Top goes from -300 to -317, so the last rows clear the bar.
                    if (panel.Bottom == this.ClientRectangle.Bottom && myVScroll.Value != 0 && myHScroll != null)
                    {
                        panel.Top = panel.Top - myHScroll.Height;
                    }
                }
                if (myHScroll != null)
                {
                    if (myHScroll.Value == 0)
                        panel.Left = 0;
                    else
                        panel.Left = 0 - myHScroll.Value;
                    // The horizontal case shifts the panel left by the vertical bar's width for
                    // the same reason.
                    if (panel.Right == this.ClientRectangle.Right && myHScroll.Value != 0 && myVScroll != null)
                    {
                        panel.Left -= myVScroll.Width;
                    }
                }
                panel.Refresh();
            }
            catch (Exception ex)
            {
                // Errors are only written to the debug output, and the panel keeps whatever
                // position it had reached.
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }

        private void StartAreaCheckTimer(bool force = false)
        {
            // Locks on the timer itself, the same object the Elapsed handler locks, so a restart
            // cannot interleave with a check in progress. Calling Stop and then Start restarts the
            // full interval.
            lock (_tWorkingAreaCheck)
            {
                _tWorkingAreaCheck.Stop();
                _tWorkingAreaCheck.Start();

                // Only a forced start records _timerStarted.
                if (force)
                    _timerStarted = DateTime.Now;
            }
        }

        // Handles the WorkingAreaCheck.Elapsed event.
        private void _tWorkingAreaCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps the timer from firing again while this check runs. Every path
            // below restarts it, so the check repeats as a polling loop.
            _tWorkingAreaCheck.Stop();

            // When raised off the UI thread, the handler runs itself again synchronously on the UI
            // thread and returns, because the code below touches the form and its controls.
            if (this.InvokeRequired)
            {
                this.Invoke(new WorkAreaCheckDelegate(_tWorkingAreaCheck_Elapsed), sender, e);
                return;
            }

            // StartAreaCheckTimer can take this same lock from inside here because a lock is
            // re-entrant for the thread that holds it.
            lock (_tWorkingAreaCheck)
            {
                // If this form not visible we don't need to resize it

                if (!this.Visible || this.WindowState == FormWindowState.Minimized)
                {
                    StartAreaCheckTimer(false);
                    return;
                }

                Size currentWorkingArea = Screen.PrimaryScreen.WorkingArea.Size;
                // The form is laid out again when the primary screen's working area differs from
                // the size stored after the last layout, or when ForceFormAdjustment finds the
                // form still shrunk although the screen now has room.
                if (this._savedWorkingArea != currentWorkingArea ||
                    ForceFormAdjustment(currentWorkingArea))
                {
                    InitializeForm();
                    SizeFormToWorkingArea(currentWorkingArea);
                    RefreshView();

                    // store some info about previous calculations
                    this._savedWorkingArea.Width = currentWorkingArea.Width;
                    this._savedWorkingArea.Height = currentWorkingArea.Height;
                }

                // In netbook mode the scroll bars are raised again on every tick, so controls
                // added since then cannot cover them.
                if (_bIsNetBookMode)
                {
                    if (vScrollBarMain != null)
                        vScrollBarMain.BringToFront();

                    if (hScrollBarMain != null)
                        hScrollBarMain.BringToFront();
                }
                StartAreaCheckTimer(false);
            }
        }
        // Check for window size changing:
        // ReSharper disable once InconsistentNaming
        private void formOrganizer()
        {
            // Layout is skipped when the working area equals newArea, which SizeFormToWorkingArea
            // sets at its end. Past that check, it continues when width or height was shrunk by
            // the last sizing and returns only if neither was.
            Size currentWorkingArea = Screen.PrimaryScreen.WorkingArea.Size;
            if (newArea == currentWorkingArea)
            {
                return;
            }

            // if no hide/show anything has been performed, do nothing.
            if (!_FormWidthAdjusted && !_FormHeightAdjusted)
                return;

            InitializeForm();
            SizeFormToWorkingArea(currentWorkingArea);
            RefreshView();
        }
        /// <summary>
        /// Check form object size
        /// </summary>
        /// <param name="workingArea">the working area size</param>
        /// <returns>true if the working area exceeds the panel by more than 20 while the client rectangle is smaller than the panel</returns>
        private bool ForceFormAdjustment(Size workingArea)
        {
            // The 20-pixel margin matches the one SizeFormToWorkingArea leaves when it shrinks the
            // form. Example: a working area 1366 wide, panelAuth 900 wide and a client width of
            // 850 give 1346 > 900 and 850 < 900, so the result is true because the form is still
            // shrunk although the screen now fits it.
            if (workingArea.Width - 20 > this.panelAuth.Width)
            {
                if (this.ClientRectangle.Width < this.panelAuth.Width)
                    return true;
            }

            if (workingArea.Height - 20 > panelAuth.Height)
            {
                if (this.ClientRectangle.Height < this.panelAuth.Height)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Refreshes the view use to refresh the visual elements
        /// </summary>
        private void RefreshView()
        {
            // Marshals to the UI thread, then invalidates the form, paints pending regions at once
            // and repaints the form and its children.
            if (this.InvokeRequired)
            {
                this.Invoke(new RefreshViewDelegate(RefreshView));
                return;
            }

            this.Invalidate();
            this.Update();
            this.Refresh();
        }

        public bool IsRemoteRestoreInit { get; set; }

        public void SizeFormToWorkingArea(Size workingArea)
        {
            // Check for the height first
            if (workingArea.Height < this.panelAuth.Height) // Screen too small
            {
                // A screen shorter than panelAuth gets a form 20 pixels shorter than the working
                // area, and both the height-adjusted and netbook flags are set; _bIsNetBookMode is
                // never cleared in this method.
                this.Height = workingArea.Height - 20;
                _FormHeightAdjusted = true;
                _bIsNetBookMode = true;
            }
            else
            {
                // When the height fits, any vertical bar is hidden and its reference dropped.
                if (vScrollBarMain != null)
                {
                    vScrollBarMain.Visible = false;
                    vScrollBarMain = null;
                }

                // Check if window properties have to be changed
                if (this.Height < this.panelAuth.Height ||
                    this.Height > this.panelAuth.Height)
                {
                    // Height is set to panelAuth's height and then grown by the title bar and
                    // borders. Example: with panelAuth 600 high, a form height of 600 gives a
                    // client height of 561, so diff is 39 and the final height of 639 leaves a
                    // 600-pixel client area.
                    this.Height = this.panelAuth.Height;

                    // Check if the client area is smaller than the size we need. If that's the case
                    // sum the delta.
                    int diff = Math.Abs(this.Size.Height - this.ClientRectangle.Height);
                    if (diff > 0)
                    {
                        this.Height += diff;
                    }
                }
                _FormHeightAdjusted = false;
            }

            // Now the width
            if (workingArea.Width < this.panelAuth.Width) // Screen too small
            {
                // Width follows the same rules as height, with the same 20-pixel margin and the
                // same correction for the borders.
                this.Width = workingArea.Width - 20;
                _FormWidthAdjusted = true;
                _bIsNetBookMode = true;
            }
            else
            {
                // if the scroll bar is already created, i have to destroy it
                if (hScrollBarMain != null)
                {
                    hScrollBarMain.Visible = false;
                    hScrollBarMain = null;
                }

                if (this.Width < this.panelAuth.Width ||
                    this.Width > this.panelAuth.Width)
                {
                    this.Width = this.panelAuth.Width;
                    // Check if the client area is smaller than the size we need. If that's the case
                    // sum the delta.
                    int diff = Math.Abs(this.Size.Width - this.ClientRectangle.Width);
                    if (diff > 0)
                    {
                        this.Width += diff;
                    }
                }
                _FormWidthAdjusted = false;
            }

            //in case a hScrollBar has been added, the vertical space is reduced. As a result, i need to readjust the width
            if (_FormWidthAdjusted != _FormHeightAdjusted)
            {
                // When only one direction was shrunk, the bar it needs takes room from the other
                // direction, so that dimension grows by the bar's thickness and is clamped if it
                // no longer fits. Example: with a 1024x768 area and panelAuth 1100x600, the width
                // becomes 1004 and the height of 639 grows by a 17-pixel bar to 656, which fits.
                if (_FormWidthAdjusted == true)
                {
                    this.Height += SystemInformation.HorizontalScrollBarHeight;  
                    if (this.Height > workingArea.Height)
                    {
                        this.Height = workingArea.Height - 20;
                        _FormHeightAdjusted = true;
                        _bIsNetBookMode = true;
                    }
                }
                else if (_FormHeightAdjusted == true)
                {
                    this.Width += SystemInformation.VerticalScrollBarWidth;
                    if (this.Width > workingArea.Width)
                    {
                        this.Width = workingArea.Width - 20;
                        _FormWidthAdjusted = true;
                        _bIsNetBookMode = true;
                    }
                }
            }

            if (_FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
            }

            // Every page panel is reset to the origin, because vsb_ValueChanged moves them by
            // negative offsets and the new bars start again from their own values.
            this.panelBrowse.Top = this.panelBrowse.Left = 0;
            this.panelAuth.Top = this.panelAuth.Left = 0;
            this.panelOptions.Top = this.panelOptions.Left = 0;
            this.panelRestoreProgress.Top = this.panelRestoreProgress.Left = 0;
            this.panelRestoreFinished.Top = this.panelRestoreFinished.Left = 0;

            if (this.Visible)
            {
                this.Invalidate();
                ForcePaint(this);                
            }
            // newArea takes _currentWorkingArea, which formOrganizer compares with the screen's
            // working area.
            newArea = _currentWorkingArea;
        }

        private void ShowScrollBars()
        {
            try
            {
                if (!_FormHeightAdjusted && !_FormWidthAdjusted)
                    return;

                if (_FormHeightAdjusted)
                {
                    if (vScrollBarMain != null)
                    {
                        try
                        {
                            // An existing bar is removed from Controls and dropped before a new
                            // one is built, so repeated calls do not stack bars.
                            this.Controls.Remove(vScrollBarMain);
                        }
                        catch (Exception) { }

                        vScrollBarMain = null;
                    }

                    if (!_bVScrollBarAdded || vScrollBarMain == null)
                    {
                        vScrollBarMain = new VScrollBar();
                        vScrollBarMain.Dock = DockStyle.Right;
                        // A scroll bar's highest reachable value is Maximum minus LargeChange plus
                        // one, so adding 300 to the overflow makes the reachable range match it.
                        // Example: panelBrowse 700 high in a 500-pixel client gives Maximum 500
                        // and values from 0 to 201.
                        vScrollBarMain.Maximum = Math.Abs(this.panelBrowse.Height - this.ClientRectangle.Height + 300);
                        vScrollBarMain.LargeChange = 300;
                        vScrollBarMain.SmallChange = 300;
                        // AutoScrollPosition is zero or negative, so Abs turns it into a valid bar
                        // value.
                        vScrollBarMain.Value = Math.Abs(this.panelBrowse.AutoScrollPosition.Y);
                        vScrollBarMain.ValueChanged += new EventHandler(vsb_ValueChanged);                       
                        this.Controls.Add(vScrollBarMain);
                        vScrollBarMain.Visible = true;
                        vScrollBarMain.BringToFront();
                        _bVScrollBarAdded = true;
                    }
                    else if (vScrollBarMain != null)
                    {
                        vScrollBarMain.BringToFront();
                        vScrollBarMain.Value = 0;
                    }
                }

                if(_FormWidthAdjusted)
                {
                    if( hScrollBarMain != null )
                    {
                        try
                        {
                            this.Controls.Remove(hScrollBarMain);
                        }
                        catch ( Exception ) {}

                        hScrollBarMain = null;
                    }
                    
                    if( !_bHScrollBarAdded || hScrollBarMain == null)
                    {
                        hScrollBarMain = new HScrollBar();
                        hScrollBarMain.Dock = DockStyle.Bottom;
                        // Uses the same scheme with 550 as the page size, so the reachable range
                        // is panelBrowse's width overflow plus one.
                        hScrollBarMain.Maximum = Math.Abs( this.panelBrowse.Width - this.ClientRectangle.Width + 550 );
                        hScrollBarMain.LargeChange = 550;
                        hScrollBarMain.SmallChange = 550;
                        hScrollBarMain.Value = Math.Abs( this.panelBrowse.AutoScrollPosition.X );
                        hScrollBarMain.ValueChanged += new EventHandler( vsb_ValueChanged );
                        this.Controls.Add( hScrollBarMain );
                        hScrollBarMain.Visible = true;
                        hScrollBarMain.BringToFront();
                        _bHScrollBarAdded = true;
                    }
                    else if( hScrollBarMain != null )
                    {
                        hScrollBarMain.BringToFront();
                        hScrollBarMain.Value = 0;
                    }
                }


                // With both bars docked, each one covers part of the other's direction, so each
                // Maximum grows by the other bar's thickness.
                if (vScrollBarMain != null && hScrollBarMain != null)
                {
                    vScrollBarMain.Maximum += hScrollBarMain.Height;
                    hScrollBarMain.Maximum += vScrollBarMain.Width;
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the debug output, which leaves in place whatever bars
                // were added before the failure.
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }
    }
}
