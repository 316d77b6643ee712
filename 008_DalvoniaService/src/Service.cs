using System.ServiceProcess;
using Dalvonia;
using Dalvonia.CommonTypes;

namespace DalvoniaService
{
    // The Windows service that ProjectInstaller installs: it runs the backup engine while it runs.
    public class Service : ServiceBase
    {
        private DalvoniaBackupManager backupManager;

        public Service()
        {
            ServiceName = "Dalvonia 2 Service";
        }

        public static void Main()
        {
            Run(new Service());
        }

        protected override void OnStart(string[] args)
        {
            DalvoniaBackupManager.InitLogAndSettings("ServiceLog.txt", true);
            // The account and machine the engine backs up for, from the activation's machine info, as
            // ActivationManager.GetActivationState loads them for an activated machine.
            Settings settings = Settings.GetInstance();
            settings.LoadState();
            MachineInfo machineInfo = new MachineInfo();
            if (machineInfo.bloadMachineInfoFromDisk())
                settings.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID,
                    machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, "");
            backupManager = new DalvoniaBackupManager();
            backupManager.vStartBackup();
        }

        protected override void OnStop()
        {
            backupManager.vAbortbackup();
        }
    }
}
