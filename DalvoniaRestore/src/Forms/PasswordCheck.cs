/*
 * Asks for the personal encryption key of an encrypted machine before its files are restored. The
 * key is right when its hash (Settings.GetSHA) equals the machine's key hash sent by the server.
 */
using System.Windows.Forms;

namespace Dalvonia.Forms
{
    public class PasswordCheck : Form
    {
        private readonly string _encPass;
        private readonly TextBox _txtPassword = new TextBox();
        private bool _verified;

        public PasswordCheck(string encPass)
        {
            _encPass = encPass;
            _txtPassword.UseSystemPasswordChar = true;
            _txtPassword.Width = 300;
            Button ok = DialogLayout.Button(GHelper.GetResourceString("ID_OK"), DialogResult.None);
            ok.Click += delegate { Verify(); };
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_ENCRYPTION_PASSWORD_INFO"), new Control[] { _txtPassword },
                ok, DialogLayout.Button(GHelper.GetResourceString("CANCEL"), DialogResult.Cancel));
        }

        private void Verify()
        {
            if (!string.IsNullOrEmpty(_txtPassword.Text) && Settings.GetSHA(_txtPassword.Text) == _encPass)
            {
                _verified = true;
                DialogResult = DialogResult.OK;
                return;
            }
            GHelper.GMessageBox(GHelper.GetResourceString("IDS_ENCRYPTION_PASSWORD_WRONG"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            _txtPassword.SelectAll();
            _txtPassword.Focus();
        }

        public bool IsPasswordVerified()
        {
            return _verified;
        }

        public string GetPassword()
        {
            return _verified ? _txtPassword.Text : null;
        }
    }
}
