/*
 * Tells that the account has expired, with a link to contact support.
 */
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.Forms;

namespace QuavaNix.Restore
{
    public class AccountExpiredMessage : Form
    {
        public AccountExpiredMessage()
        {
            LinkLabel link = new LinkLabel();
            link.AutoSize = true;
            link.Text = GHelper.GetResourceString("IDS_LINK_CONTACT_SUPPORT");
            link.LinkClicked += delegate { LinkBuilder.GetInstance().GoLinkId(298); };
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_ERR_ACCOUNT_EXPIRED_CONTACT"), new Control[] { link },
                DialogLayout.Button(GHelper.GetResourceString("ID_OK"), DialogResult.OK));
        }
    }
}
