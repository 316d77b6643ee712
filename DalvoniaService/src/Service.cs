using System.ServiceProcess;
using Dalvonia;
using LanreNor;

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
            // ActivationManager.GetActivationState loads the account and machine the engine backs up for, on an
            // activated machine only: the engine and its scheduled SQL jobs start there alone (these by the plan
            // that the activation kept in the user info).
            Settings.GetInstance().LoadState();
            Settings.GetInstance().LoadUserInfo();
            Settings.GetInstance().LoadCESSettings();
            bool activated = false;
            ActivationManager activation = new ActivationManager();
            activation._actionComplete += (code, reply) => activated = code == DalvoniaErrorCodes.GET_ACTIVATION_STATUS_ACTIVATED;
            activation.GetActivationState(null);
            backupManager = new DalvoniaBackupManager();
            if (activated)
            {
                backupManager.vStartBackup();
                backupManager.vStartSQLBackup();
            }
        }

        protected override void OnStop()
        {
            backupManager.vAbortbackup();
            backupManager.vAbortSQLbackup();
        }
    }
}
