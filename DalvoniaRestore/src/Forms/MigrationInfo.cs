/*
 * Asks, in a restore-and-continue run, whether the selected files of the old computer are to be
 * restored here (Yes) or not (No).
 */
using System.Windows.Forms;

namespace Dalvonia.Forms
{
    public class MigrationInfo : Form
    {
        public MigrationInfo(string computerName)
        {
            DialogLayout.Build(this, string.Format(GHelper.GetResourceString("IDS_MIGRATION_INFO"), computerName), null,
                DialogLayout.Button(GHelper.GetResourceString("IDS_YES"), DialogResult.Yes),
                DialogLayout.Button(GHelper.GetResourceString("IDS_NO"), DialogResult.No));
        }
    }
}
