/*
 * Tells, at the end of a restore-and-continue run, that some files were not restored: Retry goes
 * back to the file selection, View log shows the restore log, Close ends.
 */
using System.Windows.Forms;

namespace Dalvonia.Forms
{
    public class MigrationRestoreFail : Form
    {
        public enum ExitCode
        {
            Close,
            Retry
        }

        public delegate void ShowLogDelegate();
        public event ShowLogDelegate eventShowLog;

        public ExitCode Code { get; private set; }

        public MigrationRestoreFail()
        {
            Code = ExitCode.Close;
            Button retry = DialogLayout.Button(GHelper.GetResourceString("IDS_RETRY"), DialogResult.OK);
            retry.Click += delegate { Code = ExitCode.Retry; };
            Button log = DialogLayout.Button(GHelper.GetResourceString("VIEW_LOG"), DialogResult.None);
            log.Click += delegate { if (eventShowLog != null) eventShowLog(); };
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_MIGRATION_RESTORE_FAIL"), null,
                retry, log, DialogLayout.Button(GHelper.GetResourceString("IDS_CLOSE"), DialogResult.Cancel));
        }
    }
}
