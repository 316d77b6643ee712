using System.Timers;

namespace Dalvonia.SQLBackupManager
{
    // The timer of one schedule of a SQL backup job: when it elapses the job is queued.
    public class DBBackupTimer : Timer
    {
        public string JobID { get; set; }
        public SharedClass.BackupType BkpType { get; set; }

        public void OnTimer(object sender, ElapsedEventArgs e)
        {
            SQLBackupManager.AddJobtoQ(new Job { JobID = JobID, BkpType = BkpType });
        }
    }
}
