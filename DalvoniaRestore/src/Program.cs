/*
 * The start of DalvoniaRestore.exe. It opens the restore log, loads the settings, waits a moment
 * when started at logon (-Delay, the command the Run key holds while a Cold Storage restore is
 * pending), and runs the restore window: resuming the pending Cold Storage restore when its job
 * file is there, or running the remote restore that remres.xml describes with no page shown.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using GenieLog;
using ZetaLongPaths;

namespace Dalvonia
{
    static class Program
    {
        // How long a start at logon (-Delay) waits before it opens the window.
        private const int StartDelayMilliseconds = 30000;

        [STAThread]
        static void Main(string[] args)
        {
            Arguments arguments = new Arguments(args);

            string logPath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(Assembly.GetExecutingAssembly().Location), "Logs");
            logPath = ZlpPathHelper.Combine(logPath, "RestoreLog.txt");
            CoreStaticMembers.ologger = new Logger("Restore", new LogSettings(true, LogActionType.LogOnCreation, logPath, true, true, true));
            CoreStaticMembers.ologger.LogToFile("Restore start");

            Settings settings = Settings.GetInstance();

            if (arguments.GetValue("Delay") == "true")
                Thread.Sleep(StartDelayMilliseconds);

            Application.EnableVisualStyles();

            bool continueCSJob = ZlpIOHelper.FileExists(ZlpPathHelper.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml"));
            bool remoteRestore = ZlpIOHelper.FileExists(settings._DalvoniaPaths.RemoteRestoreInfoPath);

            RestoreForm form = new RestoreForm(continueCSJob);
            form.IsRemoteRestoreInit = remoteRestore;
            QuavaNix.QuavaNixMain.Register(form, !remoteRestore);
            Application.Run(form);
        }
    }
}
