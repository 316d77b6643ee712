/*
 * Asks which local SQL Server instance a database is restored to and how to sign in to it:
 * Windows authentication, or SQL Server authentication with a login and password.
 */
using System.Drawing;
using System.Windows.Forms;
using Dalvonia.SQLBackupManager;

namespace Dalvonia.Forms.SQLRunNow
{
    public class ServerAuthentication : Form
    {
        private readonly ComboBox _cmbServer = new ComboBox();
        private readonly RadioButton _rbWindows = new RadioButton();
        private readonly RadioButton _rbSQL = new RadioButton();
        private readonly TextBox _txtLogin = new TextBox();
        private readonly TextBox _txtPassword = new TextBox();

        public ServerAuthentication(string[] servers)
        {
            _cmbServer.Width = 300;
            if (servers != null)
                _cmbServer.Items.AddRange(servers);
            if (_cmbServer.Items.Count > 0)
                _cmbServer.SelectedIndex = 0;
            _rbWindows.Text = GHelper.GetResourceString("IDS_WINDOWS_AUTHENTICATION");
            _rbWindows.AutoSize = true;
            _rbWindows.Checked = true;
            _rbSQL.Text = GHelper.GetResourceString("IDS_SQL_AUTHENTICATION");
            _rbSQL.AutoSize = true;
            _txtLogin.Width = 300;
            _txtPassword.Width = 300;
            _txtPassword.UseSystemPasswordChar = true;
            _rbSQL.CheckedChanged += delegate { _txtLogin.Enabled = _txtPassword.Enabled = _rbSQL.Checked; };
            _txtLogin.Enabled = _txtPassword.Enabled = false;

            DialogLayout.Build(this, GHelper.GetResourceString("IDS_SQL_SERVER_SIGNIN"),
                new Control[] { _cmbServer, _rbWindows, _rbSQL, Caption("IDS_LOGIN"), _txtLogin, Caption("PASSWORD"), _txtPassword },
                DialogLayout.Button(GHelper.GetResourceString("ID_OK"), DialogResult.OK),
                DialogLayout.Button(GHelper.GetResourceString("CANCEL"), DialogResult.Cancel));
        }

        private static Label Caption(string key)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.Text = GHelper.GetResourceString(key);
            return label;
        }

        public string Server
        {
            get { return _cmbServer.Text; }
        }

        public SharedClass.AuthenticationType Authentication
        {
            get { return _rbSQL.Checked ? SharedClass.AuthenticationType.SQLServerAuthentication : SharedClass.AuthenticationType.WindowsAuthentication; }
        }

        public string Login
        {
            get { return _txtLogin.Text; }
        }

        public string Password
        {
            get { return _txtPassword.Text; }
        }
    }
}
