/*
 * Wakes a waiting backup run, connects to password-protected hybrid network locations when both
 * hybrid settings are on, and can report the latest backup date to the online service on a
 * separate thread. RunBackup is the entry point, and it does nothing at all when eventRunBackupNow
 * is null. Only one reporting thread runs at a time, and none start once bBackupManagerAborted is
 * set. The reporting thread sends a request built from machine info loaded from disk, and two
 * handlers log its outcome. VerifyBlockLevelSingleFileStorage is separate: it deletes stale delta
 * files when a file's cold-storage state changes.
 */
using System;
using System.Threading;
using GenieLog;
using LanreNor;
using Dalvonia.CommonTypes;
using VSSManager;
using System.Security.Cryptography;
using Xceed.Zip;
using Dalvonia.DeltaManagers;
using Dalvonia.BackupManager;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        private UpdateBackupDate oUpdateBackupDate;
        /// <summary>
        /// Volatile so that a value set on another thread is seen by vStartOnlineSyncThread without
        /// locking.
        /// </summary>
        public volatile bool bBackupManagerAborted = false;

        // utilized to call synchronize backup
        private Thread _SyncBackupThread = null;
        /// <summary>
        /// Each Set wakes one waiting thread and then resets, so several RunBackup calls made
        /// before a waiter wakes count as one signal.
        /// </summary>
        public readonly AutoResetEvent eventRunBackupNow;

        public void VerifyBlockLevelSingleFileStorage(VersioningInfoEx info, ColdStorageValidator coldVal)
        {
            try
            {
                // b is the cold-storage state recorded in the item's flags, and a is the state
                // checked now; junctions are followed unless DontFollowJunctions is set.
                bool b = (info.m_flags & 262144UL) == 262144UL;
                bool a = Settings.ValidateColdStorageitem(coldVal.IsColdStorageFile(info.m_sItemFullPath, !Settings.GetInstance()._Configurations.DontFollowJunctions));
                // A file is deleted only when the two states differ. Another flag bit chooses
                // which one: the signature file when it is set, the base file when it is clear.
                if (b != a)
                    ZetaLongPaths.ZlpIOHelper.DeleteFile((info.m_flags & 8388608UL) == 8388608UL ? RSyncManager.GetSignatureFilePath(info.m_sItemFullPath) : xDeltaManager.xdeltaManager.GetBaseFilePath(info.m_sItemFullPath));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while verifying block level single file storage for " + info.m_sItemFullPath + " ... Ex.Message " + ex.Message, LogActionStatus.Error, LogActionType.Write);
            }
        }

        public void RunBackup(bool notifyServer)
        {
            if (eventRunBackupNow != null)
            {
                eventRunBackupNow.Set();
                #region [-- HybridBackup --]
                if (Settings.GetInstance()._Configurations.EnbaleHybridBackup && Settings.GetInstance()._Configurations.EnabledHybridPasswordProtection)
                    HybridBackup.HybridNetworkLocationsAccess.INSTANCE.ConnectToRemoteNetworkLocation(); 
                #endregion
                if (notifyServer)
                {
                    vStartOnlineSyncThread();
                }
            }
        }

        private void vStartOnlineSyncThread()
        {
            if (bBackupManagerAborted)
                return;

            // While an earlier report is still running, this request is dropped rather than
            // queued.
            if (_SyncBackupThread != null && _SyncBackupThread.IsAlive)
                return;

            _SyncBackupThread = new Thread(vCallOnlineBackupSync);
            _SyncBackupThread.Start();
        }

        private void vCallOnlineBackupSync()
        {
            try
            {
                // Handlers are attached before the request is sent so that both success and
                // failure are logged.
                oUpdateBackupDate = new UpdateBackupDate();
                oUpdateBackupDate.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oSyncBackup_OnlineHandlerActionCompleteEvent);
                oUpdateBackupDate.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oSyncBackup_OnlineHandlerErrorEvent);
                Dalvonia.CommonTypes.MachineInfo oMachineInfo = new MachineInfo();
                oMachineInfo.bloadMachineInfoFromDisk();
                oUpdateBackupDate.vSendOnlineHandlerRequest(oMachineInfo);
            }
            catch (Exception ex)
            {
                // Failures here are only logged and never reach RunBackup's caller.
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start UpdateBackupDate instance ... Ex.Message " + ex.Message, LogActionStatus.Error, LogActionType.Write);
            }
        }

        void oSyncBackup_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogError("UpdateBackupDate Failed with error: " + enumErrorCode);
        }

        void oSyncBackup_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("UpdateBackupDate Success");
        }
    }
}
