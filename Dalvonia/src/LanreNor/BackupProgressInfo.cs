/*
 * Carries one backup progress snapshot and formats it as a status line chosen by
 * enumProgressState.
 */
namespace LanreNor
{
    public class BackupProgressInfo
    {
        public string sFullFileName;
        public string sFileName;
        public double dFileProgressPercentage;
        public int nFilesCount;
        public int nDBsCount;
        public BackupProgressState enumProgressState;

        /// <summary>
        /// Neither constructor sets these flags, so they start false.
        /// </summary>
        public bool bIsXDeltaProgress;              // is Xdelta check progress?
        public bool bIsVssProgress;                 // is vss prepare progress
        public bool bIsSQLBackupProgress;           // is SQL Backup progress 

        public BackupProgressInfo()
        {
        }

        /// <summary>
        /// _nDBsCount defaults to 0 when omitted.
        /// </summary>
        public BackupProgressInfo(string _sFullFileName, string _sFileName, double _dFileProgressPercentage, BackupProgressState _enumProgressState, int _nFilesCount,int _nDBsCount=0)
        {
            sFullFileName = _sFullFileName;
            sFileName = _sFileName;
            dFileProgressPercentage = _dFileProgressPercentage;
            enumProgressState = _enumProgressState;
            nFilesCount = _nFilesCount;
            nDBsCount = _nDBsCount;
        }

        /// <summary>
        /// The "#.0" format prints one decimal with no forced leading digit: 45.67 gives "45.7" and
        /// 0.5 gives ".5". Downloading, and any state without a case, returns an empty string.
        /// </summary>
        public string sGenerateProgressString()
        {
            string str = string.Empty;

            switch (enumProgressState)
            {
                case BackupProgressState.Preparing:
                    str = string.Format(" Preparing : {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    break;

                case BackupProgressState.Copying:
                     str = string.Format(" Copying: {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    break;

                case BackupProgressState.Uploading:
                    // Any count other than 1 uses the second form. With file "a.txt", count 3 and
                    // 45.7, it gives " Uploading: a.txt and other 2 files ... 45.7 % ".
                    if (nFilesCount == 1)
                        str = string.Format(" Uploading: {0} ... {1} % ", sFileName, dFileProgressPercentage.ToString("#.0"));
                    else
                        str = string.Format(" Uploading: {0} and other {1} files ... {2} % ", sFileName, nFilesCount - 1, dFileProgressPercentage.ToString("#.0"));
                    break;

                case BackupProgressState.WaitingForNextScheduleToRun:
                    str = "Waiting for next schedule to Run ... ";
                    break;

                case BackupProgressState.PreparingBackup:
                    str = "Preparing ... ";
                    break;

                case BackupProgressState.Downloading:
                    //Not implemented for application
                    break;
            }

            return str;
        }
    }
}
