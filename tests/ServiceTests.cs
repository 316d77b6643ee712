using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace Dalvonia.Tests
{
    // DalvoniaService.exe: its installer as installutil runs it, and the service under mono-service.
    public class ServiceTests : IClassFixture<Xsp>, IDisposable
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoniaService.exe");
        private static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.config");
        private readonly Xsp xsp;
        private readonly IDisposable env = Engine.Environment();

        public ServiceTests(Xsp xsp)
        {
            this.xsp = xsp;
        }

        public void Dispose()
        {
            File.Delete(Config);
            env.Dispose();
        }

        private static string Run(string program, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/" + program + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static ServiceInstaller Installer()
        {
            return new DalvoniaService.ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
        }

        [Fact]
        public void InstallerHasItsDefaultsAndTakesEachOverrideOfServiceConfig()
        {
            ServiceInstaller service = Installer();
            Assert.Equal(new object[] { "Dalvonia 2 Service", "Dalvonia Service", ServiceStartMode.Automatic, false },
                new object[] { service.ServiceName, service.DisplayName, service.StartType, service.DelayedAutoStart });
            Assert.StartsWith("Dalvonia Service, To backup", service.Description);
            Assert.Equal(ServiceAccount.LocalSystem, new DalvoniaService.ProjectInstaller().Installers.OfType<ServiceProcessInstaller>().Single().Account);
            Assert.Contains("OnCommitted", Run("installutil.exe", "DalvoniaService.exe"));

            File.WriteAllText(Config, "<root><name>Backup</name><displayname>Backup Service</displayname><description>Backs up.</description><delayedstart>1</delayedstart></root>");
            service = Installer();
            Assert.Equal(new object[] { "Backup", "Backup Service", "Backs up.", true }, new object[] { service.ServiceName, service.DisplayName, service.Description, service.DelayedAutoStart });
            File.WriteAllText(Config, "<root><name></name><delayedstart>0</delayedstart></root>");
            Assert.Equal("Dalvonia 2 Service", Installer().ServiceName);
            Assert.False(Installer().DelayedAutoStart);
            File.WriteAllText(Config, "<root><delayedstart>true</delayedstart></root>");
            Assert.Throws<FormatException>(() => Installer());
            Assert.Contains("Can not create installer", Run("installutil.exe", "DalvoniaService.exe"));
        }

        [Fact]
        public void MonoServiceStartsTheBackupOfTheSelectionAndStoppingEndsTheProcess()
        {
            Engine.Activate(xsp);
            string data = Home.MakeDir("service", Guid.NewGuid().ToString("N"));
            File.WriteAllText(Path.Combine(data, "a.txt"), "backed up by the service");
            File.WriteAllText(Home.Settings._DalvoniaPaths.PolicyXMLPath, "<Policy><Data><CustomItems><item>" + data + "/</item></CustomItems></Data></Policy>");
            string lockFile = Path.Combine(Home.Root, "service-" + Guid.NewGuid().ToString("N") + ".lock");
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/mono-service.exe -l:" + lockFile + " " + Exe) { UseShellExecute = false };
            // The service starts as on a newly activated machine: a copy of the job folder without the databases
            // that other tests' backups left.
            string config = Home.MakeDir("service-config-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Engine.Config, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/Data/")))
            {
                string copy = Path.Combine(config, file.Substring(Engine.Config.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
            using (Process service = Process.Start(start))
            {
                try
                {
                    Assert.True(Engine.Until(() => xsp.Stored(data).ContainsKey("a.txt")));
                    Assert.Equal(service.Id.ToString(), File.ReadAllText(lockFile).Trim());
                    Process.Start("kill", service.Id.ToString()).WaitForExit();
                    Assert.True(service.WaitForExit(60000));
                    Assert.False(File.Exists(lockFile));
                    Assert.Contains("Stop Backup", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog.txt")));
                }
                finally
                {
                    if (!service.HasExited)
                        service.Kill();
                }
            }
        }
    }
}
