namespace Dalvonia.SQLBackupManager
{
    // A SQL backup job queued to run: which job, which kind of backup, and whether it is the job's first run.
    public class Job
    {
        public string JobID { get; set; }
        public SharedClass.BackupType BkpType { get; set; }
        public bool FirstTimeRun { get; set; }
    }
}
