/*
 * Shows a fixed-size warning dialog whose message, link and button row depend on the SimpleError
 * kind passed to the constructor. The constructor stores the error kind, block mode and buttons,
 * and routes the data string by kind. It then applies theme colors and calls InitForm, which fills
 * the texts, lays out the white panel and sizes the form around it through FitPanelToView, and for
 * some kinds FixDimensions. Load, VisibleChanged, Activated and Shown each call UpdateData, so
 * text given later through SetData is applied and the layout recomputed. Button clicks either
 * close the form with a DialogResult or raise a subscribed event, and the link either routes
 * through LinkBuilder by error kind or starts an external program.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using GMessageBox;
using Dalvonia.Theme;


namespace Dalvonia.Forms
{
	/// <summary>
	/// Callers pick the content with a SimpleError value and the button behavior with BlockMode and
	/// MessageButtons; all layout is done in code against the controls built in
	/// InitializeComponent.
	/// </summary>
	public class SimpleErrorMessage : Form
	{
		/// <summary>
		/// Signature of the Retry, Cancel and Ok events; handlers receive no arguments, so a
		/// handler that wants to close the dialog must hold its own reference to it.
		/// </summary>
		public delegate void Delegate();
		/// <summary>
		/// Blocking closes the form with a DialogResult on every button; NonBlock raises the
		/// matching event instead and falls back to closing when no handler is attached.
		/// </summary>
		public enum BlockMode
		{
			Blocking,
			NonBlock
		};

		/// <summary>
		/// Selects the message text, link text and link target; only ErrorServerAuthentication,
		/// UserSpecifiedError and SQLException use the constructor's data string.
		/// </summary>
		public enum SimpleError
		{
			/// <summary>
			/// With this value InitForm matches no case, so _currentPanel stays null and
			/// FitPanelToView returns early, leaving the form at its designer size.
			/// </summary>
			NoErrSpecified,

			ErrorSubscription,
			ErrorGoPremium,
			ErrorServerAuthentication,
			ConnectionError,
			FrameworkError,
			UserSpecifiedError,
			SQLException,
			PolarBuyDevices
		};

		public enum MessageButtons
		{
			ButtonsOk,
			ButtonsRetryCancel
		};

		/// <summary>
		/// Start values only; InitForm sets both before use, and FitPanelToView skips sizing only
		/// when both are zero.
		/// </summary>
		int _FormWidth = 400;
		int _FormHeight = 200;
		/// <summary>
		/// Message text for UserSpecifiedError, stored as passed, and for SQLException, prefixed
		/// with a resource title; it stays empty for ConnectionError, so InitForm skips
		/// FixDimensions for that kind.
		/// </summary>
		string _GeneralData = string.Empty;
		string _LinkText = string.Empty;
		/// <summary>
		/// Link target for UserSpecifiedError, set by SetData; while it equals
		/// LINK_DALVONIA2_UNSPECIFIED, UpdateData and Shown hide the link and a click falls back to
		/// id 334.
		/// </summary>
		int _linkID = LinkBuilder.LINK_DALVONIA2_UNSPECIFIED;
		/// <summary>
		/// Filled from the data argument only for ErrorServerAuthentication and formatted into the
		/// message once by InitForm; setting it later does not change the shown text.
		/// </summary>
		public string ServerUserName { get; set; }

		/// <summary>
		/// Panel that FitPanelToView sizes the form around and FixDimensions widens; every InitForm
		/// case sets it to pnlSubscriptionError.
		/// </summary>
		Panel _currentPanel				= null;
		SimpleError _thisError			= SimpleError.NoErrSpecified;
		GenieLog.Logger _logger			= null;
		/// <summary>
		/// Last process started by ShowServerAuthError, kept so that a second click while it still
		/// runs does not start another.
		/// </summary>
		Process ProcServerError			= null;
		BlockMode _blockMode			= BlockMode.Blocking;
		MessageButtons _buttons			= MessageButtons.ButtonsOk;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Panel pnlSubscriptionError;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.PictureBox ImgWarningSubscription;
		private System.Windows.Forms.Label lblSubscribeInfo;
		private System.Windows.Forms.LinkLabel lnkSubscribe;
		private System.Windows.Forms.Panel pnlOk;
		private System.Windows.Forms.Panel pnlRetryCancel;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnRetry;
		private System.Windows.Forms.TextBox txtErrorSelectable;

		/// <summary>
		/// Raised only in NonBlock mode; with no subscriber, the click closes the form as in
		/// Blocking mode.
		/// </summary>
		public event Delegate RetryEvent;
		public event Delegate CancelEvent;
		public event Delegate OkEvent;

		/// <summary>
		/// Fonts are set before InitForm so the auto-sized label widths measured there use the
		/// final font, and the data must be stored before InitForm reads _GeneralData and
		/// ServerUserName.
		/// </summary>
		public SimpleErrorMessage(SimpleError error, string data, BlockMode bmode = BlockMode.Blocking, MessageButtons buttons = MessageButtons.ButtonsOk, GenieLog.Logger log = null)
		{
			InitializeComponent();

			InitFormFonts();

			Text = GHelper.GetResourceString("APP_TITLE");
			Icon = (System.Drawing.Icon)GHelper.GetResourceImage("CLOUD_MAIN", this);

			// FitPanelToView makes the chosen panel visible again, so the panel stays hidden only
			// when no case picks it.
			pnlSubscriptionError.Visible = false;

			_thisError = error;
			_logger = log;
			_blockMode = bmode;
			_buttons = buttons;

			switch(_thisError)
			{
				case SimpleError.ErrorServerAuthentication:
					ServerUserName = data;
					break;
				case SimpleError.UserSpecifiedError:
					_GeneralData = data;
					break;
				case SimpleError.SQLException:
					// For example, data "timeout" becomes the SQL_ERROR_TITLE text, a blank line,
					// then "timeout", which InitForm puts in the read-only text box.
					_GeneralData = GHelper.GetResourceString("SQL_ERROR_TITLE") + "\r\n\r\n" + data;
					break;
			}

			LoadColors();
			InitForm( _thisError );
		}
		/// <summary>
		/// Loads color for all buttons
		/// *Note* Colors gathered from Theme files
		/// </summary>
		private void LoadColors()
		{
			//Ok
			btnOk.BackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackground);
			btnOk.ForeColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonTextDisabled);
			btnOk.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackgroundHover);
			btnOk.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackgroundClick);

			//Retry
			btnRetry.BackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackground);
			btnRetry.ForeColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonTextDisabled);
			btnRetry.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackgroundHover);
			btnRetry.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackgroundClick);

			//Cancel
			btnCancel.BackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackground);
			btnCancel.ForeColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonTextDisabled);
			btnCancel.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackgroundHover);
			btnCancel.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PrimaryButtonBackgroundClick);
		}

		/// <summary>
		/// Gets the last data.
		/// </summary>
		/// <returns>The last data.</returns>
		public string GetLastData()
		{
			// Returns the text as stored, so for SQLException it includes the title prefix added
			// by the constructor.
			return _GeneralData;
		}
		/// <summary>
		/// Set the data to be displayed with a spefic link.
		/// </summary>
		public void SetData(string data, int linkID = -1, string linkText = "")
		{
			// Has no effect for any kind but UserSpecifiedError; the new text reaches the label on
			// the next UpdateData, and an empty linkText later falls back to the troubleshoot
			// resource.
			if (_thisError == SimpleError.UserSpecifiedError)
			{
				_GeneralData = data;
				_linkID = linkID;
				_LinkText = linkText;
			}
		}

		/// <summary>
		/// Widens the current panel and the form so text and buttons fit, repositions the button
		/// panel and link, then shifts Left to keep the dialog's center in place; it reads current
		/// control sizes, so label text must be set first.
		/// </summary>
		public void FixDimensions()
		{
			int oldwidth = Width;
			//First make sure that the panel can fit the new contents
			int temp = lblSubscribeInfo.Width + ImgWarningSubscription.Width;
			int temp2 = lnkSubscribe.Visible ? lnkSubscribe.Width : 0;

			//If SQL Exception, we update labels but they're off set so we need to make sure width is correct
			if (_thisError == SimpleError.SQLException)
				temp = txtErrorSelectable.Width + ImgWarningSubscription.Width;

			// For example, a 518 label plus a 60 icon gives 578, which beats a 133 link, so the
			// panel becomes 578 + 40 = 618.
			int temp3 = (temp > temp2) ? temp : temp2;
			temp3 = temp3 + 20 + 20;
			int temp4 = pnlRetryCancel.Width;
			switch(_buttons)
			{
				case MessageButtons.ButtonsOk:
					temp4 = pnlOk.Width;
					break;
				case MessageButtons.ButtonsRetryCancel:
					temp4 = pnlRetryCancel.Width;
					break;
			}
			// The panel must also fit the visible button row with 20 pixels on each side; Retry
			// and Cancel need 330 + 40 = 370.
			if (temp3 < temp4 + 20 + 20)
			{
				temp3 = temp4 + 20 + 20;
			}
			_currentPanel.Width = temp3;
			// Outer width minus client width is the frame, which is added back so the client area,
			// not the outer form, matches the panel.
			int addwidth2 = this.Width - this.ClientRectangle.Width;
			this.Width = addwidth2 + temp3;

			// Do Positioning
			switch( _buttons )
			{
				case MessageButtons.ButtonsOk:
					pnlOk.Left = (pnlSubscriptionError.Width / 2) - (pnlOk.Width /2);
					if (lnkSubscribe.Visible)
						pnlOk.Top = lnkSubscribe.Bottom + 20;
					else
					{
						// With no link, the row goes below the panel but never at or above the
						// icon's bottom.
						pnlOk.Top = pnlSubscriptionError.Bottom + 20;
						if (pnlOk.Top <= ImgWarningSubscription.Bottom)
							pnlOk.Top = ImgWarningSubscription.Bottom + 20;
					}
					break;
				case MessageButtons.ButtonsRetryCancel:
					pnlRetryCancel.Left = (pnlSubscriptionError.Width / 2) - (pnlRetryCancel.Width /2);
					if (lnkSubscribe.Visible)
					{
						lnkSubscribe.Top = this.lblSubscribeInfo.Bottom + 5;
						pnlRetryCancel.Top = lnkSubscribe.Bottom + 20;
					}
					else
					{
						pnlRetryCancel.Top = pnlSubscriptionError.Bottom + 20;
						if (pnlRetryCancel.Top <= ImgWarningSubscription.Bottom)
							pnlRetryCancel.Top = ImgWarningSubscription.Bottom + 20;
					}
					break;
			}

			// When no link is shown, this second pass overrides the Top set above and places the
			// buttons 5 pixels under the message, or under the icon when the text ends above it.
			if (lnkSubscribe.Visible)
				lnkSubscribe.Left = (pnlSubscriptionError.Width / 2) - (lnkSubscribe.Width / 2);
			else
			{
				switch( _buttons )
				{
					case MessageButtons.ButtonsOk:
						if (_thisError == SimpleError.SQLException)
						{
							pnlOk.Top = this.txtErrorSelectable.Bottom + 5;
						}
						else
						{
							pnlOk.Top = this.lblSubscribeInfo.Bottom + 5;
							if (pnlOk.Top <= ImgWarningSubscription.Bottom)
								pnlOk.Top = ImgWarningSubscription.Bottom + 5;
						}
						break;
					case MessageButtons.ButtonsRetryCancel:
						if (_thisError == SimpleError.SQLException)
						{
							pnlRetryCancel.Top = this.txtErrorSelectable.Bottom + 5;
						}
						else
						{
							pnlRetryCancel.Top = lblSubscribeInfo.Bottom + 5;
							if (pnlRetryCancel.Top <= ImgWarningSubscription.Bottom)
								pnlRetryCancel.Top = ImgWarningSubscription.Bottom + 5;
						}
						break;
				}
			}

            // keep dialog centered
            int delta = Math.Abs(oldwidth - this.Width);
            if (delta > 0)
            {
                bool grew = false;
                if (this.Width > oldwidth)
                {
                    grew = true;
                }
                this.Left = grew == true ? this.Left - delta / 2 : this.Left + delta / 2;
            }
		}
		/// <summary>
		/// Fills the message, link text and icon for the error kind, shows one button panel, grows
		/// the height for tall SQL text and sizes the form around the panel; it runs once from the
		/// constructor.
		/// </summary>
		private void InitForm( SimpleError error )
		{
			_FormWidth = 625;
			_FormHeight = 190;

			txtErrorSelectable.ReadOnly = false;

			switch( error )
			{
				case SimpleError.ErrorSubscription:
					lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_SUBSCRIBE_WARNING_INFO");
					lnkSubscribe.Text = GHelper.GetResourceString("URL");
					ImgWarningSubscription.BackgroundImage = (System.Drawing.Image)GHelper.GetResourceImage("WARNING", this);
					lnkSubscribe.Left = ( pnlSubscriptionError.Width / 2 ) - (lnkSubscribe.Width / 2);
					_currentPanel = pnlSubscriptionError;

					break;
				case SimpleError.ConnectionError:
					lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
					lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
					ImgWarningSubscription.BackgroundImage = (System.Drawing.Image)GHelper.GetResourceImage("WARNING", this);
					lnkSubscribe.Left = ( pnlSubscriptionError.Width / 2 ) - (lnkSubscribe.Width / 2);
					_currentPanel = pnlSubscriptionError;

					break;
				case SimpleError.UserSpecifiedError:
					// Empty text falls back to the connection-failure message, so the label is
					// never blank.
					if (string.IsNullOrEmpty(_GeneralData))
						lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
					else
						lblSubscribeInfo.Text = _GeneralData;
					lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
					ImgWarningSubscription.BackgroundImage = (System.Drawing.Image)GHelper.GetResourceImage("WARNING", this);
					lnkSubscribe.Left = ( pnlSubscriptionError.Width / 2 ) - (lnkSubscribe.Width / 2);
					_currentPanel = pnlSubscriptionError;

					break;
				case SimpleError.SQLException:
					lblSubscribeInfo.Visible = false;
					txtErrorSelectable.ReadOnly = false;
					// The SQL text goes in a borderless multiline text box over the hidden label's
					// position, so the user can select and copy it.
					txtErrorSelectable.Location = lblSubscribeInfo.Location;
					txtErrorSelectable.Text = _GeneralData;
					txtErrorSelectable.ScrollBars = ScrollBars.Vertical;
					txtErrorSelectable.BackColor = pnlSubscriptionError.BackColor;
					// The text is measured without a width limit; its height plus 20 becomes both
					// Height and the MaximumSize height, and longer text scrolls vertically.
					System.Drawing.Size size = TextRenderer.MeasureText( txtErrorSelectable.Text, txtErrorSelectable.Font );
					txtErrorSelectable.MaximumSize = new System.Drawing.Size(txtErrorSelectable.MaximumSize.Width, size.Height + 20);
					txtErrorSelectable.Height = size.Height + 20;
					txtErrorSelectable.Visible = true;
					lnkSubscribe.Visible = false;
					ImgWarningSubscription.BackgroundImage = (System.Drawing.Image)GHelper.GetResourceImage("WARNING", this);
					_currentPanel = pnlSubscriptionError;
					txtErrorSelectable.ReadOnly = true;
					// The text box is a child of the form, not the panel, so it is raised above
					// the white panel to stay visible.
					txtErrorSelectable.BringToFront();
					break;
				case SimpleError.FrameworkError:
					_FormWidth = 625;
					_FormHeight = 220;
					lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_FRAMEWROK_CONFIGURATION_ERROR");
					lnkSubscribe.Text = GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION");
					btnOk.Text = GHelper.GetResourceString("ID_OK");
					ImgWarningSubscription.BackgroundImage = (System.Drawing.Image)GHelper.GetResourceImage("WARNING", this);
					lnkSubscribe.Left = ( pnlSubscriptionError.Width / 2 ) - (lnkSubscribe.Width / 2);
					_currentPanel = pnlSubscriptionError;

					break;
				case SimpleError.ErrorGoPremium:
				{
					lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_GO_PREMIUM_NOTIFICATION");
					lnkSubscribe.Text = GHelper.GetResourceString("IDS_GO_PREMIUM");
					ImgWarningSubscription.BackgroundImage = (System.Drawing.Image)GHelper.GetResourceImage("WARNING", this);
					// The icon, an 8-pixel gap and the label form one row centered in a panel with
					// 15 pixels of margin each side; for example, 60 + 8 + 518 = 586 gives a 616
					// panel with the icon at 308 - 293 = 15.
					int width = ImgWarningSubscription.Width + 8 + lblSubscribeInfo.Width;			
					pnlSubscriptionError.Width = width + 30;
					ImgWarningSubscription.Left = (pnlSubscriptionError.Width / 2) - (width / 2);
					lblSubscribeInfo.Left = ImgWarningSubscription.Right + 8;			
					lnkSubscribe.Left = (pnlSubscriptionError.Width / 2) - (lnkSubscribe.Width / 2);
					_FormWidth = pnlSubscriptionError.Width;
					_currentPanel = pnlSubscriptionError;

					break;
				}
				case SimpleError.ErrorServerAuthentication:
				{
					lblSubscribeInfo.Text = string.Format(GHelper.GetResourceString("IDS_GP_NOPERMISSION_SERVER"), ServerUserName);
					lnkSubscribe.Text = GHelper.GetResourceString("IDS_LINK_SERVER_AUTHENTICATION_CHANGE");
					ImgWarningSubscription.BackgroundImage = (System.Drawing.Image)GHelper.GetResourceImage("WARNING", this);
					int width = ImgWarningSubscription.Width + 8 + lblSubscribeInfo.Width;			
					// Same centering as ErrorGoPremium, but with 30 pixels of margin on each side.
					pnlSubscriptionError.Width = width + 60;
					ImgWarningSubscription.Left = (pnlSubscriptionError.Width / 2) - (width / 2);
					lblSubscribeInfo.Left = ImgWarningSubscription.Right + 8;			
					lnkSubscribe.Left = (pnlSubscriptionError.Width / 2) - (lnkSubscribe.Width / 2);
					_FormWidth = pnlSubscriptionError.Width;
					_currentPanel = pnlSubscriptionError;

					break;
				}
				case SimpleError.PolarBuyDevices:
					lblSubscribeInfo.Text = GHelper.GetResourceString("IDS_POLAR_INSUFFICIENT_DEVICES");
					lnkSubscribe.Text = GHelper.GetResourceString("IDS_BUY_NOW");
					// Replaces the 9-point link font from InitFormFonts with 12 points and forces
					// the link visible.
					lnkSubscribe.Font = new System.Drawing.Font( GHelper.GetFont(), 12.0f,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point);
					ImgWarningSubscription.BackgroundImage = (System.Drawing.Image)GHelper.GetResourceImage("WARNING", this);
					lnkSubscribe.Left = ( pnlSubscriptionError.Width / 2 ) - (lnkSubscribe.Width / 2);
					_currentPanel = pnlSubscriptionError;
					lnkSubscribe.Visible = true;
					break;
			}

			btnOk.Text = GHelper.GetResourceString("ID_OK");
			btnRetry.Text = GHelper.GetResourceString("IDS_RETRY");
			btnCancel.Text = GHelper.GetResourceString("CANCEL");
			// Both button panels start at the Ok panel's Top; only the visible one is then
			// centered horizontally.
			pnlRetryCancel.Top = pnlOk.Top;
			switch( _buttons )
			{
				case MessageButtons.ButtonsOk:
					pnlRetryCancel.Visible = false;
					pnlOk.Visible = true;
					pnlOk.Left = ( pnlSubscriptionError.Width / 2 ) - (pnlOk.Width /2);
					break;
				case MessageButtons.ButtonsRetryCancel:
					pnlRetryCancel.Visible = true;
					pnlOk.Visible = false;
					pnlRetryCancel.Left = ( pnlSubscriptionError.Width / 2 ) - (pnlRetryCancel.Width /2);
					break;
			}

			// A tall SQL box can overlap the buttons, so the overlap plus 5 is added to the button
			// Top, the form height and the panel height; for example, a box bottom of 200 and
			// buttons at 130 add 75.
			if (_thisError == SimpleError.SQLException)
			{
				switch( _buttons )
				{
					case MessageButtons.ButtonsOk:
						if (txtErrorSelectable.Bottom > pnlOk.Top)
						{
							int difference = txtErrorSelectable.Bottom - pnlOk.Top + 5;
							pnlOk.Top = pnlOk.Top + difference;

							_FormHeight = _FormHeight + difference;
							pnlSubscriptionError.Height = pnlSubscriptionError.Height + difference;
						}
						break;
					case MessageButtons.ButtonsRetryCancel:
						if (txtErrorSelectable.Bottom > pnlRetryCancel.Top)
						{
							int difference = txtErrorSelectable.Bottom - pnlRetryCancel.Top + 5;
							pnlRetryCancel.Top = pnlRetryCancel.Top + difference;
							_FormHeight = _FormHeight + difference;
							pnlSubscriptionError.Height = pnlSubscriptionError.Height + difference;
						}
						break;
				}
			}

			FitPanelToView( _currentPanel );
			// FixDimensions runs here only when _GeneralData holds text.
			if (_thisError == SimpleError.UserSpecifiedError || _thisError == SimpleError.SQLException || _thisError == SimpleError.ConnectionError)
			{
				if (!string.IsNullOrEmpty(_GeneralData))
				{
					FixDimensions();
				}
			}
		}
		/// <summary>
		/// Applies GHelper's font to the label, text box, link and Ok button; Retry and Cancel keep
		/// their designer font.
		/// </summary>
		private void InitFormFonts()
		{
			string sFontName = GHelper.GetFont();
			// Set fonts
			lblSubscribeInfo.Font = new System.Drawing.Font(sFontName, 10.0f,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point);
			txtErrorSelectable.Font = new System.Drawing.Font(sFontName, 10.0f,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point);
			lnkSubscribe.Font = new System.Drawing.Font(sFontName, 9.0f,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point);
			btnOk.Font = new System.Drawing.Font(sFontName,10.0f,System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
		}
		/// <summary>
		/// Makes the client area match the panel by setting the form to the panel size and then
		/// adding the frame width and height; it does nothing for a null panel.
		/// </summary>
		private void FitPanelToView(Panel panel)
		{
			if (panel == null)
				return;

			if (_FormHeight == _FormWidth && _FormHeight == 0)
				return;

			this.Width = panel.Width;
			this.Height = panel.Height;

			panel.AutoSize = false;
			panel.Left = this.ClientRectangle.Left;
			panel.Top = this.ClientRectangle.Top;
			panel.Visible = true;
			// The border style is set before the frame is measured, so the added width and height
			// match the final border.
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.Size = panel.Size;

			int addheight = this.Height - this.ClientRectangle.Height;
			int addwidth = this.Width - this.ClientRectangle.Width;
			this.Width = this.Width + addwidth;
			this.Height = this.Height + addheight;
		}

		/// <summary>
		/// Maps each kind to a link id, a URL from online settings, or the external checker
		/// program; NoErrSpecified and SQLException do nothing.
		/// </summary>
		private void lnkSubscribe_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			LinkBuilder linkBuilder = LinkBuilder.GetInstance();
			switch(_thisError)
			{
				case SimpleError.ErrorSubscription:
					linkBuilder.GoLinkId(317);//Subscribe URL
				break;
				case SimpleError.ErrorGoPremium:
					linkBuilder.GoLinkId(301);//Go premium URL
				break;
				case SimpleError.ConnectionError:
					linkBuilder.GoLinkId(334);//Connection troubleshoot URL
				break;
				case SimpleError.UserSpecifiedError:
					// Uses the id from SetData, or 334 when none was given.
					if (_linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED)
						linkBuilder.GoLinkId(334);//Connection troubleshoot URL
					else
						linkBuilder.GoLinkId(_linkID);
				break;
				case SimpleError.FrameworkError:
					linkBuilder.GoLinkId(335);//Compatibility URL
				break;
				case SimpleError.ErrorServerAuthentication:
					ShowServerAuthError();
				break;
				case SimpleError.PolarBuyDevices:
					linkBuilder.GoURL(Settings.GetInstance()._OnlineSettings.PolarStorageDevicesPurchaseURL);
				break;
			}
		}
		/// <summary>
		/// Starts the program named in settings through the shell from the root directory, then
		/// closes this dialog whether or not the start worked; failures are only logged.
		/// </summary>
		private void ShowServerAuthError()
		{
			Settings sets = Settings.GetInstance();

			// While the previously started process is still running, it only logs and returns,
			// leaving the dialog open.
			if (ProcServerError != null && !ProcServerError.HasExited)
			{
				if (_logger != null)
				{
					_logger.LogToFile("Server authentication app already running");
				}
				return;
			}

			try
			{
				string appName = GHelper.AddBS(sets._DalvoniaPaths.RootDirectory) + sets.DalvoniaPWCheckAppName;

				if (_logger != null)
				{
					_logger.LogToFile("Server Auth Path: " + appName);
				}

				ProcessStartInfo psi = new ProcessStartInfo();
				psi.FileName = appName;
				psi.CreateNoWindow = false;
				psi.UseShellExecute = true;
				psi.WindowStyle = ProcessWindowStyle.Normal;
				psi.WorkingDirectory = sets._DalvoniaPaths.RootDirectory;

				// With UseShellExecute, Process.Start can return null without throwing, so that
				// case is logged separately.
				ProcServerError = Process.Start(psi);

				if (ProcServerError == null)
				{
					if (_logger != null)
					{
						_logger.LogToFile("Failed to start Server Auth Path: " + appName);
					}
				}
			}
			catch (Exception e)
			{
				if (_logger != null)
				{
					_logger.LogException("Failed to start Server Auth app");
					_logger.LogException("Exception: ", e);
				}
			}

			Close();
		}
		/// <summary>
		/// In Blocking mode it sets DialogResult.OK and closes the form; in NonBlock mode the
		/// OkEvent handler decides, and the form stays open unless the handler closes it.
		/// </summary>
		private void btnOk_Click(object sender, EventArgs e)
		{
			switch( _blockMode )
			{
				case BlockMode.Blocking:
					this.DialogResult = DialogResult.OK;
					this.Close();
					break;
				case BlockMode.NonBlock:
					if (OkEvent != null)
						OkEvent.Invoke();
					else
					{
						this.DialogResult = DialogResult.OK;
						this.Close();
					}
					break;
			}
		}
		/// <summary>
		/// Brings the window to the front and refreshes the data, then sets link visibility for
		/// every kind, so these checks override what UpdateData chose.
		/// </summary>
		private void SimpleErrorMessage_Shown(object sender, EventArgs e)
		{
			GMessageBox.Win32.SetForegroundWindow(this.Handle);
			UpdateData();

			Settings sets = Settings.GetInstance();

			//If user is on polar and it's a buy device link, force it visible
			if (Settings.GetInstance().IsPolar() && _thisError == SimpleError.PolarBuyDevices)
				lnkSubscribe.Visible = true;
			else //Otherwise if everything is fine, show it
			{
				// When the brand setting hides links, the link is hidden and the remaining checks
				// are skipped.
				if (!Settings.GetInstance().IsShowLinkForBrand())
				{
					lnkSubscribe.Visible = false;
					return;
				}

				bool special = false;
				if( (!Settings.GetInstance().IsShowLinkForBrand()) && ((_linkID == 335) || (_linkID == 334)) )
				  special = true;
				// EditionMode 1, or a UserSpecifiedError with no link id, hides the link, and
				// SQLException never shows it; a non-numeric setting makes Convert.ToInt32 throw.
				if( Convert.ToInt32((String)sets.GetValue("AppConfig:EditionMode") ) == 1 ||
					(_thisError == SimpleError.UserSpecifiedError && _linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED ) || special)
					lnkSubscribe.Visible = false;
				else//Otherwise if it's non of the above situations, show the link visible
					lnkSubscribe.Visible = _thisError == SimpleError.SQLException ? false : true;
			}
		}
		/// <summary>
		/// Same pattern as btnOk_Click, with DialogResult.Retry and RetryEvent.
		/// </summary>
		private void btnRetry_Click(object sender, EventArgs e)
		{
			switch( _blockMode )
			{
				case BlockMode.Blocking:
					this.DialogResult = DialogResult.Retry;
					this.Close();
					break;
				case BlockMode.NonBlock:
					if (RetryEvent != null)
						RetryEvent.Invoke();
					else
					{
						this.DialogResult = DialogResult.Retry;
						this.Close();
					}
					break;
			}
		}
		/// <summary>
		/// Same pattern as btnOk_Click, with DialogResult.Cancel and CancelEvent.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			switch( _blockMode )
			{
				case BlockMode.Blocking:
					this.DialogResult = DialogResult.Cancel;
					this.Close();
					break;
				case BlockMode.NonBlock:
					if (CancelEvent != null)
						CancelEvent.Invoke();
					else
					{
						this.DialogResult = DialogResult.Cancel;
						this.Close();
					}
					break;
			}
		}
		/// <summary>
		/// UpdateData runs on Load, VisibleChanged and Activated, so SetData changes show up the
		/// next time the form appears or is activated.
		/// </summary>
		private void SimpleErrorMessage_Load(object sender, EventArgs e)
		{
			UpdateData();
		}
		private void SimpleErrorMessage_VisibleChanged(object sender, EventArgs e)
		{
			UpdateData();
		}
		/// <summary>
		/// Update Dialog data, corrects the position of text, adjust the dimentions, and show or hide links accordingly.
		/// </summary>
		private void UpdateData()
		{
			// Only UserSpecifiedError is refreshed; every other kind keeps the layout from
			// InitForm.
			if (_thisError == SimpleError.UserSpecifiedError)
			{
				if (string.IsNullOrEmpty(_GeneralData))
					lblSubscribeInfo.Text = GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION");
				else
					lblSubscribeInfo.Text = _GeneralData;

				//If user is on polar and it's a buy device link, force it visible
				if (Settings.GetInstance().IsPolar() && _thisError == SimpleError.PolarBuyDevices)
					lnkSubscribe.Visible = true;
				else //Otherwise if everything is fine, show it
				{
					if (!Settings.GetInstance().IsShowLinkForBrand())
					{
						lnkSubscribe.Visible = false;
					}
					else if (_linkID == LinkBuilder.LINK_DALVONIA2_UNSPECIFIED)
						lnkSubscribe.Visible = false;
					else
					{
						// Uses the link text from SetData, or the troubleshoot resource when none
						// was given.
						lnkSubscribe.Text = string.IsNullOrEmpty(_LinkText) ? GHelper.GetResourceString("IDS_LNK_TROUBLESHOOT_CONNECTION") : _LinkText;
						lnkSubscribe.Visible = _thisError == SimpleError.SQLException ? false : true;
					}
				}
				// Runs on every call, so each activation recomputes widths; when the width does
				// not change, delta is 0 and Left stays put.
				FixDimensions();
			}
		}
		private void SimpleErrorMessage_Activated(object sender, EventArgs e)
		{
			UpdateData();
		}

		/// <summary>
		/// Disposes the components container before the base form disposes its controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the controls with the designer sizes the layout code starts from: the panel is
		/// 625x190, the label's maximum width is 520, the Ok panel is 200 wide and the Retry/Cancel
		/// panel is 330 wide. The text box and the Retry/Cancel panel are children of the form,
		/// while the Ok panel, link, icon and label sit inside pnlSubscriptionError.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SimpleErrorMessage));
			this.pnlSubscriptionError = new System.Windows.Forms.Panel();
			this.pnlOk = new System.Windows.Forms.Panel();
			this.btnOk = new System.Windows.Forms.Button();
			this.lnkSubscribe = new System.Windows.Forms.LinkLabel();
			this.ImgWarningSubscription = new System.Windows.Forms.PictureBox();
			this.lblSubscribeInfo = new System.Windows.Forms.Label();
			this.pnlRetryCancel = new System.Windows.Forms.Panel();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnRetry = new System.Windows.Forms.Button();
			this.txtErrorSelectable = new System.Windows.Forms.TextBox();
			this.pnlSubscriptionError.SuspendLayout();
			this.pnlOk.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.ImgWarningSubscription)).BeginInit();
			this.pnlRetryCancel.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlSubscriptionError
			// 
			this.pnlSubscriptionError.BackColor = System.Drawing.Color.White;
			this.pnlSubscriptionError.Controls.Add(this.pnlOk);
			this.pnlSubscriptionError.Controls.Add(this.lnkSubscribe);
			this.pnlSubscriptionError.Controls.Add(this.ImgWarningSubscription);
			this.pnlSubscriptionError.Controls.Add(this.lblSubscribeInfo);
			this.pnlSubscriptionError.Location = new System.Drawing.Point(64, 56);
			this.pnlSubscriptionError.Name = "pnlSubscriptionError";
			this.pnlSubscriptionError.Size = new System.Drawing.Size(625, 190);
			this.pnlSubscriptionError.TabIndex = 1;
			// 
			// pnlOk
			// 
			this.pnlOk.Controls.Add(this.btnOk);
			this.pnlOk.Location = new System.Drawing.Point(212, 130);
			this.pnlOk.Name = "pnlOk";
			this.pnlOk.Size = new System.Drawing.Size(200, 50);
			this.pnlOk.TabIndex = 2;
			// 
			// btnOk
			// 
			this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnOk.BackColor = System.Drawing.Color.FromArgb(0, 114, 198);
			this.btnOk.Cursor = System.Windows.Forms.Cursors.Hand;
			this.btnOk.FlatAppearance.BorderSize = 0;
			this.btnOk.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(0, 114, 198);
			this.btnOk.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(43, 144, 219);
			this.btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnOk.Font = new System.Drawing.Font("Arial", 10F);
			this.btnOk.ForeColor = System.Drawing.Color.White;
			this.btnOk.Location = new System.Drawing.Point(40, 5);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(130, 40);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "Ok";
			this.btnOk.UseVisualStyleBackColor = false;
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// lnkSubscribe
			// 
			this.lnkSubscribe.ActiveLinkColor = System.Drawing.Color.FromArgb(43, 144, 219);
			this.lnkSubscribe.AutoSize = true;
			this.lnkSubscribe.Font = new System.Drawing.Font("Arial", 9F);
			this.lnkSubscribe.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
			this.lnkSubscribe.LinkColor = System.Drawing.Color.FromArgb(0, 114, 198);
			this.lnkSubscribe.Location = new System.Drawing.Point(235, 96);
			this.lnkSubscribe.Name = "lnkSubscribe";
			this.lnkSubscribe.Size = new System.Drawing.Size(133, 15);
			this.lnkSubscribe.TabIndex = 3;
			this.lnkSubscribe.TabStop = true;
			this.lnkSubscribe.Text = "Click here to subscribe";
			this.lnkSubscribe.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSubscribe_LinkClicked);
			// 
			// ImgWarningSubscription
			// 
			this.ImgWarningSubscription.BackColor = System.Drawing.Color.Transparent;
			this.ImgWarningSubscription.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("ImgWarningSubscription.BackgroundImage")));
			this.ImgWarningSubscription.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.ImgWarningSubscription.Location = new System.Drawing.Point(20, 12);
			this.ImgWarningSubscription.Name = "ImgWarningSubscription";
			this.ImgWarningSubscription.Size = new System.Drawing.Size(60, 60);
			this.ImgWarningSubscription.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.ImgWarningSubscription.TabIndex = 1;
			this.ImgWarningSubscription.TabStop = false;
			// 
			// lblSubscribeInfo
			// 
			this.lblSubscribeInfo.AutoSize = true;
			this.lblSubscribeInfo.Font = new System.Drawing.Font("Arial", 10F);
			this.lblSubscribeInfo.ForeColor = System.Drawing.Color.FromArgb(51, 51, 51);
			this.lblSubscribeInfo.Location = new System.Drawing.Point(88, 17);
			this.lblSubscribeInfo.MaximumSize = new System.Drawing.Size(520, 0);
			this.lblSubscribeInfo.Name = "lblSubscribeInfo";
			this.lblSubscribeInfo.Size = new System.Drawing.Size(518, 48);
			this.lblSubscribeInfo.TabIndex = 0;
			this.lblSubscribeInfo.Text = "Unfortunately, either your email is not registered on the Dalvonia free invitation list or your turn has not arrived yet.\r\nIf you haven't registered your email to our invitation list, please go to:";
			this.lblSubscribeInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// pnlRetryCancel
			// 
			this.pnlRetryCancel.BackColor = System.Drawing.Color.White;
			this.pnlRetryCancel.Controls.Add(this.btnCancel);
			this.pnlRetryCancel.Controls.Add(this.btnRetry);
			this.pnlRetryCancel.Location = new System.Drawing.Point(280, 312);
			this.pnlRetryCancel.Name = "pnlRetryCancel";
			this.pnlRetryCancel.Size = new System.Drawing.Size(330, 50);
			this.pnlRetryCancel.TabIndex = 3;
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnCancel.BackColor = System.Drawing.Color.FromArgb(0, 114, 198);
			this.btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
			this.btnCancel.FlatAppearance.BorderSize = 0;
			this.btnCancel.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(0, 114, 198);
			this.btnCancel.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(43, 144, 219);
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnCancel.Font = new System.Drawing.Font("Arial", 10F);
			this.btnCancel.ForeColor = System.Drawing.Color.White;
			this.btnCancel.Location = new System.Drawing.Point(180, 5);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(130, 40);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = false;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnRetry
			// 
			this.btnRetry.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnRetry.BackColor = System.Drawing.Color.FromArgb(0, 114, 198);
			this.btnRetry.Cursor = System.Windows.Forms.Cursors.Hand;
			this.btnRetry.FlatAppearance.BorderSize = 0;
			this.btnRetry.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(0, 114, 198);
			this.btnRetry.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(43, 144, 219);
			this.btnRetry.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnRetry.Font = new System.Drawing.Font("Arial", 10F);
			this.btnRetry.ForeColor = System.Drawing.Color.White;
			this.btnRetry.Location = new System.Drawing.Point(20, 5);
			this.btnRetry.Name = "btnRetry";
			this.btnRetry.Size = new System.Drawing.Size(130, 40);
			this.btnRetry.TabIndex = 2;
			this.btnRetry.Text = "Retry";
			this.btnRetry.UseVisualStyleBackColor = false;
			this.btnRetry.Click += new System.EventHandler(this.btnRetry_Click);
			// 
			// txtErrorSelectable
			// 
			this.txtErrorSelectable.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.txtErrorSelectable.Font = new System.Drawing.Font("Arial", 10F);
			this.txtErrorSelectable.Location = new System.Drawing.Point(155, 380);
			this.txtErrorSelectable.MaximumSize = new System.Drawing.Size(520, 0);
			this.txtErrorSelectable.Multiline = true;
			this.txtErrorSelectable.Name = "txtErrorSelectable";
			this.txtErrorSelectable.Size = new System.Drawing.Size(520, 0);
			this.txtErrorSelectable.TabIndex = 4;
			this.txtErrorSelectable.Text = "Unfortunately, either your email is not registered on the Dalvonia free invitation list or your turn has not arrived yet.";
			// 
			// SimpleErrorMessage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(781, 590);
			this.Controls.Add(this.txtErrorSelectable);
			this.Controls.Add(this.pnlRetryCancel);
			this.Controls.Add(this.pnlSubscriptionError);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SimpleErrorMessage";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "Dalvonia";
			this.Activated += new System.EventHandler(this.SimpleErrorMessage_Activated);
			this.Load += new System.EventHandler(this.SimpleErrorMessage_Load);
			this.Shown += new System.EventHandler(this.SimpleErrorMessage_Shown);
			this.VisibleChanged += new System.EventHandler(this.SimpleErrorMessage_VisibleChanged);
			this.pnlSubscriptionError.ResumeLayout(false);
			this.pnlSubscriptionError.PerformLayout();
			this.pnlOk.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.ImgWarningSubscription)).EndInit();
			this.pnlRetryCancel.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
