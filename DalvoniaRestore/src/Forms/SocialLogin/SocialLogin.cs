/*
 * Sign-in through Facebook or Google. The sign-in services cannot be reached from here, so each
 * dialog is a plain stand-in that takes the account's user id as the service would return it:
 * OK gives ExitCode Success and the UserID, Cancel leaves the window's sign-in page as it was.
 */
using System.Windows.Forms;
using LanreNor;

namespace Dalvonia.Forms.SocialLogin
{
    public class SocialLoginDialog : Form
    {
        private readonly TextBox _txtUser = new TextBox();

        public DalvoniaErrorCodes ExitCode { get; private set; }
        public string UserID { get; private set; }

        protected SocialLoginDialog(string service)
        {
            ExitCode = DalvoniaErrorCodes.AuthFailed;
            _txtUser.Width = 300;
            Button ok = DialogLayout.Button(GHelper.GetResourceString("SIGN_IN"), DialogResult.OK);
            ok.Click += delegate
            {
                UserID = _txtUser.Text.Trim();
                ExitCode = string.IsNullOrEmpty(UserID) ? DalvoniaErrorCodes.AuthFailed : DalvoniaErrorCodes.Success;
            };
            DialogLayout.Build(this, string.Format(GHelper.GetResourceString("IDS_SOCIAL_SIGNIN_STANDIN"), service), new Control[] { _txtUser },
                ok, DialogLayout.Button(GHelper.GetResourceString("CANCEL"), DialogResult.Cancel));
        }
    }

    public class FacebookLogin : SocialLoginDialog
    {
        public FacebookLogin() : base(GHelper.GetResourceString("IDS_FACEBOOK"))
        {
        }
    }

    public class GoogleLogin : SocialLoginDialog
    {
        public GoogleLogin() : base(GHelper.GetResourceString("IDS_GPLUS"))
        {
        }
    }
}
