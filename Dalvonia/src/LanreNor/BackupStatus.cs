/*
 * Holds a backup status snapshot: pending and skipped counts, the protection level, last and next
 * run times, the total of files backed up, the pending-limit flag and the speed.
 */
using System;

namespace LanreNor
{
    public class BackupStatus
    {
        public int nPendingFilesCount;
        public int skippedFilesCount;  
        public ProtectionLevel enumCurrentPLevel;
        public DateTime dtiLastBackupRun;
        /// <summary>
        /// The full constructor does not set this field, so it stays default(DateTime) unless
        /// assigned directly.
        /// </summary>
        public DateTime dtiLastDBBackupRun;
        public DateTime dtiNextBackupRun;
        public int nTotalFileBackedUp;
        public bool bPendingCountLimitReached;
        public double dSpeedinBytes;

        public BackupStatus()
        {
        }

        public BackupStatus(int _nPendingFilesCount, ProtectionLevel _enumCurrentPLevel, DateTime _dtiLastBackupRun, DateTime _dtiNextBackupRun, int _nTotalFileBackedUp, bool _bPendingCountLimitReached, double _dSpeedinBytes,int _skippedFilesCount)
        {
            nPendingFilesCount = _nPendingFilesCount;
            enumCurrentPLevel = _enumCurrentPLevel;
            dtiLastBackupRun = _dtiLastBackupRun;
            dtiNextBackupRun = _dtiNextBackupRun;
            nTotalFileBackedUp = _nTotalFileBackedUp;
            bPendingCountLimitReached = _bPendingCountLimitReached;
            dSpeedinBytes = _dSpeedinBytes;
            skippedFilesCount = _skippedFilesCount;
        }
    }
}
