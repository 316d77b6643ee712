namespace Dalvonia.SQLBackupManager
{
    // The kinds and results shared by the SQL Server backup and restore jobs. The names the restore
    // window uses for the same kind are aliases of one value.
    public static class SharedClass
    {
        public enum BackupType
        {
            Complete,
            Diff,
            Trans,
            LogBackup = Trans
        }

        public enum RecoveryState
        {
            WithRecovery,
            WithNoRecovery,
            WithStandBy,
            Recovery = WithRecovery,
            NoRecovery = WithNoRecovery
        }

        public enum RestorationType
        {
            Complete,
            Diff,
            Trans,
            FullBackup = Complete
        }

        public enum AuthenticationType
        {
            WindowsAuthentication,
            UserAuthentication,
            SQLServerAuthentication = UserAuthentication
        }

        public class BkpRstrResult
        {
            public bool bSuccess;
            public string sErrorMsg;
        }
    }
}
