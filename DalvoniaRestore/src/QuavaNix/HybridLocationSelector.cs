/*
 * Picks the hybrid location (the local or network folder holding a copy of the backup that a
 * restore copies from instead of downloading) and, for a network folder, the credentials to open
 * it with.
 */
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace QuavaNix
{
    public class HybridLocationSelector : Form
    {
        private readonly TextBox _txtPath = new TextBox();
        private readonly CheckBox _ckbCredentials = new CheckBox();
        private readonly TextBox _txtUser = new TextBox();
        private readonly TextBox _txtPassword = new TextBox();
        private readonly string _path;
        private readonly bool _credentialsEnabled;
        private readonly string _user;
        private readonly string _password;
        private bool _accepted;

        public HybridLocationSelector(string path, bool credentialsEnabled, string user, string password)
        {
            _path = path;
            _credentialsEnabled = credentialsEnabled;
            _user = user;
            _password = password;

            _txtPath.Width = 300;
            _txtPath.Text = path;
            Button browse = new Button();
            browse.Text = GHelper.GetResourceString("RESTORE_BTN_BROWSE");
            browse.AutoSize = true;
            browse.Click += delegate
            {
                CommonOpenFileDialog dlg = new CommonOpenFileDialog();
                dlg.IsFolderPicker = true;
                dlg.Title = GHelper.GetResourceString("IDS_HYBRID_LOCATION");
                if (!string.IsNullOrEmpty(_txtPath.Text))
                    dlg.InitialDirectory = _txtPath.Text;
                if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
                    _txtPath.Text = dlg.FileName;
            };
            _ckbCredentials.Text = GHelper.GetResourceString("IDS_HYBRID_CREDENTIALS");
            _ckbCredentials.AutoSize = true;
            _ckbCredentials.Checked = credentialsEnabled;
            _txtUser.Width = 300;
            _txtUser.Text = user;
            _txtPassword.Width = 300;
            _txtPassword.UseSystemPasswordChar = true;
            _txtPassword.Text = password;
            _ckbCredentials.CheckedChanged += delegate { _txtUser.Enabled = _txtPassword.Enabled = _ckbCredentials.Checked; };
            _txtUser.Enabled = _txtPassword.Enabled = credentialsEnabled;

            Button ok = DialogLayout.Button(GHelper.GetResourceString("ID_OK"), DialogResult.OK);
            ok.Click += delegate { _accepted = true; };
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_HYBRID_LOCATION"),
                new Control[] { _txtPath, browse, _ckbCredentials, Caption("IDS_LOGIN"), _txtUser, Caption("PASSWORD"), _txtPassword },
                ok, DialogLayout.Button(GHelper.GetResourceString("CANCEL"), DialogResult.Cancel));
        }

        private static Label Caption(string key)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Text = GHelper.GetResourceString(key);
            return label;
        }

        // Cancel keeps the values the dialog was opened with.
        public string HybridLocationPath
        {
            get { return _accepted ? _txtPath.Text : _path; }
        }

        public bool HybridCredentialsEnabled
        {
            get { return _accepted ? _ckbCredentials.Checked : _credentialsEnabled; }
        }

        public string HybridCredentialsUsername
        {
            get { return _accepted ? _txtUser.Text : _user; }
        }

        public string HybridCredentialsPassword
        {
            get { return _accepted ? _txtPassword.Text : _password; }
        }
    }
}
