using System;

namespace Dalvonia
{
    // When each server error was last shown, kept in BackupErrors.xml (LoadErrorsXML / SaveDalvoniaErrors).
    public struct DalvoniaErrors
    {
        public DateTime LastAccountExpired;
        public DateTime LastAccountQuotaExceeded;
        public DateTime LastAccountSuspended;
        public DateTime LastBackupDisabledError;
        public DateTime LastCESDiskFull;
        public DateTime LastColdStorageExceeded;
        public DateTime LastHomeDeletion;
        public DateTime LastInvalidPassword;
        public DateTime LastInvalidUsername;
        public DateTime LastLowSpaceColdError;
        public DateTime LastLowSpaceInstantError;
        public DateTime LastMachineArchived;
        public DateTime LastMachineDeleted;
        public DateTime LastMachineSuspended;
        public DateTime LastServerAuthCheck;
        public DateTime LastUnconfirmedEmail;
        public DateTime LastUserQuotaExceeded;
        public DateTime LastUserSuspended;
    }
}
