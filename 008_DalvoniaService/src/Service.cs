using System.ServiceProcess;
using Dalvonia;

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
            backupManager = new DalvoniaBackupManager();
            backupManager.vStartBackup();
        }

        protected override void OnStop()
        {
            backupManager.vAbortbackup();
        }
    }
}
