/*
 * Shows a four-box passcode prompt that works in one of two modes, chosen by the constructor flag.
 * From preferences, the first OK stores the Settings.GetSHA result of the entered digits in
 * PassCode and asks for the code again. The second OK then closes with OK only if the two results
 * match. Otherwise the entry is hashed and compared with the configured PassCode, and wrong
 * entries count toward a limit that ends in Abort. Each box's TextChanged handler keeps one digit,
 * moves focus onward and calls EnableSubmit, which gates both the OK button and the Enter key.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Dalvonia;
using GMessageBox;
using Dalvonia.Theme;

namespace Dalvonia.Forms
{
    public partial class PIN : Form
    {
        /// <summary>
        /// Wrong tries allowed before the dialog closes with Abort; also used to show how many
        /// remain, e.g. after the first miss the warning shows 5 - 1 = 4.
        /// </summary>
        private const int _attemptsAllowed = 5;

        /// <summary>
        /// Re-entry guards: each handler sets its box's Text, which raises TextChanged again, so
        /// the flag makes that nested call return at once.
        /// </summary>
        private bool procdigit1, procdigit2, procdigit3, procdigit4;
        /// <summary>
        /// Matches any single character that is not 0-9; it is tested against the last typed
        /// character to reject it.
        /// </summary>
        private readonly Regex digitrgx = new Regex("[^0-9]");
        /// <summary>
        /// Last accepted text per box, compared in the handler so focus advances only when the box
        /// gets a new non-empty value, not when a rejected key leaves it unchanged.
        /// </summary>
        private string prevdigit1 = "", prevdigit2 = "", prevdigit3 = "", prevdigit4 = "";

        /// <summary>
        /// Counts failed checks against the configuration code; it is never reset and is not used
        /// in preferences mode.
        /// </summary>
        private int _attemptsSoFar;
        private bool _fromPreferences;

        /// <summary>
        /// In preferences mode holds the GetSHA result to confirm against, and the caller can read
        /// it after an OK result; null or empty means no code has been entered yet.
        /// </summary>
        public string PassCode { get; set; }

        public PIN(bool IsFromPreferences = false, string oldPassCode = null)
        {
            this._fromPreferences = IsFromPreferences;

            // Must be set before InitMain, which picks the prompt text by whether PassCode is
            // empty.
            this.PassCode = oldPassCode;
            InitializeComponent();
            InitFormFonts();
            InitForm();
            InitMain();
            LoadColors();

            if (this._fromPreferences)
            {
                // Opened over the preferences window: no taskbar entry, and centred on the parent
                // instead of the screen.
                this.ShowInTaskbar = false;
                this.StartPosition = FormStartPosition.CenterParent;
            }
        }

        private void LoadColors()
        {
            // Theme colours replace the designer's fixed colours; EnableSubmit later swaps
            // btnOK.BackColor between the primary and disabled colours.
            pnlHeader.BackColor = ThemeLoader.GetColor(ColorIds.SidebarHeaderColor);
            lblTitle.ForeColor = ThemeLoader.GetColor(ColorIds.SidebarHeaderForeColor);

            btnOK.BackColor = ThemeLoader.GetColor(ColorIds.PrimaryButtonColor);
            btnOK.ForeColor = ThemeLoader.GetColor(ColorIds.PrimaryButtonForeColor);
            btnOK.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.PrimaryButtonMouseOverBackColor);
            btnOK.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.PrimaryButtonMouseDownBackColor);
        }

        private void InitForm()
        {
            this.Text = GHelper.GetResourceString("APP_TITLE", true);
            this.Icon = (Icon)GHelper.GetResourceImage("CLOUD_MAIN", this);

            // Make the client area exactly the panel size: set the outer size to the panel, then
            // add back what the border and caption take from the client rectangle. For example, a
            // 350x240 panel with 16 and 39 pixels of chrome ends at 366x279 outside, leaving
            // 350x240 inside.
            this.Size = pnlMain.Size;
            int chrome = this.Height - this.ClientRectangle.Height;
            int wchrome = this.Width - this.ClientRectangle.Width;
            this.Width = this.Width + wchrome;
            this.Height = this.Height + chrome;

            this.pnlMain.Location = new Point(0, 0);
        }

        private void InitFormFonts()
        {
            var fontName = GHelper.GetFont();

            this.lblTitle.Font = new Font(fontName, 16f, FontStyle.Regular, GraphicsUnit.Point);
            this.lblInfo.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);

            this.digit1.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point);

            this.digit2.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point);

            this.digit3.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point);

            this.digit4.Font = new Font(fontName, 14f, FontStyle.Regular, GraphicsUnit.Point);

            this.btnOK.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
        }

        private void InitMain()
        {
            this.lblTitle.Text = GHelper.GetResourceString("APP_TITLE", true);
            // The prompt to set a new code shows only from preferences with no code given; passing
            // oldPassCode shows the ordinary prompt, and btnOK_Click goes straight to
            // confirmation.
            if (this._fromPreferences && string.IsNullOrEmpty(PassCode))
            {
                this.lblInfo.Text = GHelper.GetResourceString("IDS_PREFERENCESPASSCODE_INFO", true);
            }
            else
            {
                this.lblInfo.Text = GHelper.GetResourceString("IDS_PASSCODE_INFO", true);
            }

            this.btnOK.Text = GHelper.GetResourceString("ID_OK", true);

            //adjust char height to width
            if (digit1.Height > digit1.Width)
            {
                digit1.Width = digit1.Height;
                digit2.Width = digit2.Height;
                digit3.Width = digit3.Height;
                digit4.Width = digit4.Height;
            }
            else
            {
                // With the designer sizes of 30 wide by 29 high this branch runs, making each box
                // 30 square, so pinContainer becomes 4 x 30 + 10 = 130 wide and is centred at 175
                // - 65 = 110.
                digit1.Height = digit1.Width;
                digit2.Height = digit2.Width;
                digit3.Height = digit3.Width;
                digit4.Height = digit4.Width;
            }
            //set the label info position
            lblInfo.Left = (pnlMain.Width / 2) - (lblInfo.Width / 2);
            //center the pin container
            pinContainer.Width = (digit1.Width * 4) + 10;
            //fit the container in the require place
            pinContainer.Left = (pnlMain.Width / 2) - (pinContainer.Width / 2);

            //center the ok button
            btnOK.Left = (pnlMain.Width / 2) - (btnOK.Width / 2);

            // Don't select visible controls
            this.lblTitle.TabStop = false;
            this.lblInfo.TabStop = false;
            this.pinContainer.TabStop = false;
            // Tab order is renumbered 0-3 from left to right, since the designer gives the boxes
            // 65, 68, 67 and 66.
            this.digit1.TabIndex = 0;
            this.digit2.TabIndex = 1;
            this.digit3.TabIndex = 2;
            this.digit4.TabIndex = 3;
        }

        /// <summary>
        /// Enables OK and returns true only when all four boxes hold a character; otherwise it
        /// disables OK with the disabled colour. Called after every edit, on load, and before Enter
        /// submits.
        /// </summary>
        private bool EnableSubmit()
        {
            if (digit1.Text.Length > 0 && digit2.Text.Length > 0 && digit3.Text.Length > 0 && digit4.Text.Length > 0)
            {
                btnOK.Enabled = true;
                btnOK.BackColor = ThemeLoader.GetColor(ColorIds.PrimaryButtonColor);
                return true;
            }
            else
            {
                btnOK.Enabled = false;
                btnOK.BackColor = ThemeLoader.GetColor(ColorIds.PrimaryButtonDisabledColor);
            }
            return false;
        }

        private void ShowWarning()
        {
            // Preferences mode has no try limit, so only the other message is formatted with the
            // remaining count, _attemptsAllowed - _attemptsSoFar.
            if (this._fromPreferences)
                MsgBox.Show(GHelper.GetResourceString("IDS_INVALID_PREFERENCESPASSCODE_WARNING", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            else
                MsgBox.Show(string.Format(GHelper.GetResourceString("IDS_INVALID_PASSCODE_WARNING", true), _attemptsAllowed - _attemptsSoFar), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }

        #region[EVENTS]
        // OK
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (this._fromPreferences)
            {
                // First pass: store the hash of the new code and clear the boxes for the
                // confirming entry; the dialog stays open.
                if (string.IsNullOrEmpty(this.PassCode))
                {
                    this.PassCode = Settings.GetSHA(digit1.Text + digit2.Text + digit3.Text + digit4.Text);
                    lblInfo.Text = GHelper.GetResourceString("IDS_PREFERENCESCONFIRMPASSCODE_INFO", true);
                    digit1.Text = digit2.Text = digit3.Text = digit4.Text = "";
                    digit1.Focus();
                    return;
                }
                else
                {
                    // Confirming pass: on a mismatch the stored first hash is kept, so the user
                    // retries the confirmation rather than starting over.
                    if (this.PassCode.CompareTo(Settings.GetSHA(digit1.Text + digit2.Text + digit3.Text + digit4.Text)) != 0)
                    {
                        ShowWarning();
                        digit1.Text = digit2.Text = digit3.Text = digit4.Text = "";
                        digit1.Focus();
                        return;
                    }
                    else
                        this.PassCode = Settings.GetSHA(digit1.Text + digit2.Text + digit3.Text + digit4.Text);
                }
            }
            else if (Settings.GetSHA(digit1.Text + digit2.Text + digit3.Text + digit4.Text).CompareTo(Settings.GetInstance()._Configurations.PassCode) != 0)
            {
                // Count the miss; on the fifth one _attemptsSoFar reaches 5, so the warning is
                // skipped and the dialog closes with Abort.
                _attemptsSoFar++;
                if (_attemptsSoFar < _attemptsAllowed)
                {
                    ShowWarning();
                    digit1.Text = digit2.Text = digit3.Text = digit4.Text = "";
                    digit1.Focus();
                    return;
                }
                else
                {
                    this.DialogResult = DialogResult.Abort;
                    this.Close();
                    return;
                }
            }
            // Reached on a match in either mode.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        //TextChange
        private void digit1_TextChanged(object sender, EventArgs e)
        {
            // Skip the nested TextChanged raised by this handler's own Text assignments.
            if (procdigit1)
                return;

            procdigit1 = true;

            if (digit1.Text.Length > 0)
            {
                // Keep only the newest character. Typing 7 into a box holding 3 gives 37, which
                // leaves 7. Typing a into 3 gives 3a, so the non-digit is removed and 3 stays.
                string s = string.Format("{0}", digit1.Text[digit1.Text.Length - 1]);
                digit1.Text = digitrgx.IsMatch(s) ? digit1.Text.Remove(digit1.Text.Length - 1, 1) : s;
                if (digit1.Text.Length > 0)
                    digit1.Text = string.Format("{0}", digit1.Text[digit1.Text.Length - 1]);
            }
            // Keep the caret after the digit so the next key appends at the end, which the
            // last-character rule relies on.
            digit1.SelectionStart = digit1.Text.Length;

            procdigit1 = false;

            // Advance only on a new non-empty value, so deleting or a rejected key does not move
            // focus; clearing all boxes after a wrong code also leaves focus where btnOK_Click put
            // it.
            if (prevdigit1 != digit1.Text && !string.IsNullOrEmpty(digit1.Text))
            {
                digit2.Focus();
            }
            prevdigit1 = digit1.Text;

            EnableSubmit();
        }

        //TextChange
        private void digit2_TextChanged(object sender, EventArgs e)
        {
            if (procdigit2)
                return;

            procdigit2 = true;

            if (digit2.Text.Length > 0)
            {
                string s = string.Format("{0}", digit2.Text[digit2.Text.Length - 1]);
                digit2.Text = digitrgx.IsMatch(s) ? digit2.Text.Remove(digit2.Text.Length - 1, 1) : s;
                if (digit2.Text.Length > 0)
                    digit2.Text = string.Format("{0}", digit2.Text[digit2.Text.Length - 1]);
            }
            digit2.SelectionStart = digit2.Text.Length;

            procdigit2 = false;

            if (prevdigit2 != digit2.Text && !string.IsNullOrEmpty(digit2.Text))
            {
                digit3.Focus();
            }
            prevdigit2 = digit2.Text;

            EnableSubmit();
        }

        //TextChange
        private void digit3_TextChanged(object sender, EventArgs e)
        {
            if (procdigit3)
                return;

            procdigit3 = true;

            if (digit3.Text.Length > 0)
            {
                string s = string.Format("{0}", digit3.Text[digit3.Text.Length - 1]);
                digit3.Text = digitrgx.IsMatch(s) ? digit3.Text.Remove(digit3.Text.Length - 1, 1) : s;
                if (digit3.Text.Length > 0)
                    digit3.Text = string.Format("{0}", digit3.Text[digit3.Text.Length - 1]);
            }
            digit3.SelectionStart = digit3.Text.Length;

            procdigit3 = false;

            if (prevdigit3 != digit3.Text && !string.IsNullOrEmpty(digit3.Text))
            {
                digit4.Focus();
            }
            prevdigit3 = digit3.Text;

            EnableSubmit();
        }
        //TextChange
        private void digit4_TextChanged(object sender, EventArgs e)
        {
            if (procdigit4)
                return;

            procdigit4 = true;

            if (digit4.Text.Length > 0)
            {
                string s = string.Format("{0}", digit4.Text[digit4.Text.Length - 1]);
                digit4.Text = digitrgx.IsMatch(s) ? digit4.Text.Remove(digit4.Text.Length - 1, 1) : s;
                if (digit4.Text.Length > 0)
                    digit4.Text = string.Format("{0}", digit4.Text[digit4.Text.Length - 1]);
            }
            digit4.SelectionStart = digit4.Text.Length;

            procdigit4 = false;

            if (prevdigit4 != digit4.Text && !string.IsNullOrEmpty(digit4.Text))
            {
                // The last box wraps focus back to the first.
                digit1.Focus();
            }
            prevdigit4 = digit4.Text;

            EnableSubmit();
        }

        //KeyPress
        private void digit_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter submits only when all four boxes are filled, the same gate as the OK button.
            if (e.KeyChar == (char)Keys.Return)
            {
                if (EnableSubmit())
                    btnOK_Click(btnOK, null);
            }
        }

        private void PIN_Shown(object sender, EventArgs e)
        {
            // Calls Win32.SetForegroundWindow with this window's handle, then puts the caret in
            // the first box.
            GMessageBox.Win32.SetForegroundWindow(this.Handle);
            digit1.Focus();
        }

        private void PIN_Load(object sender, EventArgs e)
        {
            // The boxes start empty, so this disables OK before the user types.
            EnableSubmit();
        }
        #endregion
    }
}
