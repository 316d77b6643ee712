/*
 * Asks whether the account's earlier Cold Storage restore jobs, still open on the server, are to be
 * aborted so that this restore can start (Yes) or not (No).
 */
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.Forms;

namespace QuavaNix
{
    public class AbortPreviousJobsNotification : Form
    {
        public AbortPreviousJobsNotification()
        {
            StartPosition = FormStartPosition.CenterScreen;
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_ABORT_PREVIOUS_JOBS"), null,
                DialogLayout.Button(GHelper.GetResourceString("IDS_YES"), DialogResult.Yes),
                DialogLayout.Button(GHelper.GetResourceString("IDS_NO"), DialogResult.No));
        }
    }
}
