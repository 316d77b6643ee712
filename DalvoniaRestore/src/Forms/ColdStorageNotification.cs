/*
 * Tells that Cold Storage items are restored on their own, not together with other items.
 */
using System.Windows.Forms;

namespace Dalvonia.Forms
{
    public class ColdStorageNotification : Form
    {
        public ColdStorageNotification()
        {
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_COLD_STORAGE_MIX_INFO"), null,
                DialogLayout.Button(GHelper.GetResourceString("ID_OK"), DialogResult.OK));
        }
    }
}
