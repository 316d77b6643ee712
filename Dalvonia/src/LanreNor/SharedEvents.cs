using System.Collections.Generic;

namespace LanreNor
{
    // The delegates that the engine's workers raise their events with, and the two events every
    // online request ends with (DalvoniaManager.DalvoniaOnlineManager derives from this class).
    public class SharedEvents
    {
        public delegate void ActionCompeleteDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void ActionErrorDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void ActionProgressDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void MetaFunctionsCompleteDelegate(string sMetaActionResult);
        public delegate void ErrorDelegate(DalvoniaErrorCodes errorCode, string errorMessage);
        public delegate void DeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public delegate void RenameFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public delegate void BackupManagerSendUIStatusDelegate(BackupStatus oBackupStatus);
        public delegate void BackupProgressDelegate(BackupProgressInfo oProgressInfo);
        public delegate void UserFlagsUpdate(int nFlags);
        public delegate void CheckCacheDelegate();
        public delegate void DeletedFilesFromWebRecieved(List<string> lstWebDeletedfiles);
        public delegate void RemoveItemDelegate(string filePath, string guid);

        public event MetaFunctionsCompleteDelegate MetaFunctionCompleteEvent;
        public event ErrorDelegate ErrorOccurred;

        protected void vRaiseMetaFunctionComplete(string sMetaActionResult)
        {
            MetaFunctionsCompleteDelegate handler = MetaFunctionCompleteEvent;
            if (handler != null)
                handler(sMetaActionResult);
        }

        protected void vRaiseErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            ErrorDelegate handler = ErrorOccurred;
            if (handler != null)
                handler(errorCode, errorMessage);
        }
    }
}
