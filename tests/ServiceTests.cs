using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml;
using LanreNor;
using Microsoft.Win32;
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

        // The repository root, where README's service commands run, and the service's log.
        private static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string ServiceLog = Path.Combine(Repo, "DalvoniaService/bin/Debug/net48/Logs/ServiceLog.txt");
        private const string SQLInstances = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        private static string Log()
        {
            return File.Exists(ServiceLog) ? File.ReadAllText(ServiceLog) : "";
        }

        // Activates this machine on the stand-in's account as a new user does; the state GetActivationState then reports.
        private DalvoniaErrorCodes Activate()
        {
            DalvoniaErrorCodes state = 0;
            ActivationManager a = new ActivationManager();
            a._actionComplete += (code, reply) => state = code;
            a._actionError += delegate { };
            Home.Settings.LoadConfigXML(null);
            Home.Settings._Configurations.OnlineServiceURL = xsp.Url;
            a.Activate(new Dictionary<string, string> { { "Email", Xsp.Email }, { "Password", Xsp.Password }, { "ActType", "0" }, { "Email3", "" }, { "ActCode", "" } });
            Home.Settings.SaveConfig();
            a.GetActivationState(null);
            return state;
        }

        // The account at the stand-in.
        private XmlElement Account()
        {
            XmlDocument account = new XmlDocument();
            account.Load(Path.Combine(xsp.Data, Xsp.Email, "account.xml"));
            return account.DocumentElement;
        }

        // Starts the service as README says (from the repository root, on a copy of the job folder without the
        // databases other runs left), stops it as README says once done holds, and returns its log.
        private string Service(Func<bool> done)
        {
            string lockFile = Path.Combine(Home.Root, "service-" + Guid.NewGuid().ToString("N") + ".lock");
            string config = Home.MakeDir("service-config-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Engine.Config, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/Data/")))
            {
                string copy = Path.Combine(config, file.Substring(Engine.Config.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
            File.Delete(ServiceLog);
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "-d:DalvoniaService/bin/Debug/net48 -l:" + lockFile + " DalvoniaService.exe") { UseShellExecute = false, WorkingDirectory = Repo };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
            start.EnvironmentVariables.Remove("MONO_IOMAP"); // README's command does not set it
            Process.Start(start).WaitForExit();
            Assert.True(Engine.Until(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != ""));
            string pid = File.ReadAllText(lockFile).Trim();
            try
            {
                Assert.True(Engine.Until(done));
                // OnStart may still be running (the unactivated run is done at once): a stop before it returns leaves the lock file.
                System.Threading.Thread.Sleep(2000);
            }
            finally
            {
                Process.Start(new ProcessStartInfo("sh", "-c 'kill $(cat " + lockFile + ")'") { UseShellExecute = false }).WaitForExit();
                bool ended = Engine.Until(() => !Directory.Exists("/proc/" + pid));
                if (!ended)
                    Process.Start("kill", "-9 " + pid).WaitForExit();
                Assert.True(ended);
            }
            Assert.False(File.Exists(lockFile));
            return Log();
        }

        [Fact]
        public void MonoServiceBacksUpAMachineOnceThePolicyActivatedItReportsTheBackupDateAndStartsTheSQLJobs()
        {
            string data = Home.MakeDir("service", Guid.NewGuid().ToString("N")), features = Path.Combine(Repo, "DalvoniaService/bin/Debug/net48/Features.xml"), shipped = File.ReadAllText(features);
            File.WriteAllText(Path.Combine(data, "a.txt"), "backed up by the service");
            Home.Unactivate();
            Assert.Equal(DalvoniaErrorCodes.GET_ACTIVATION_SUCCESS_DATA_SELECTION, Activate());
            Assert.DoesNotContain("vStartBackup", Service(() => Log().Contains("User is NOT Activated")));

            // The account's policy (its selection) comes with the activation's answer and finishes it; the plan is a business one.
            File.WriteAllText(Path.Combine(xsp.Data, Xsp.Email, "policy.xml"), "<Policy><Settings><EnableSSL>1</EnableSSL></Settings><Data><CustomItems><item>" + data + "/</item></CustomItems></Data></Policy>");
            XmlElement account = Account();
            account.SetAttribute("PlanType", "1");
            account.OwnerDocument.Save(Path.Combine(xsp.Data, Xsp.Email, "account.xml"));
            Assert.Equal(DalvoniaErrorCodes.GET_ACTIVATION_STATUS_ACTIVATED, Activate());
            Assert.Contains("Stop Backup", Service(() => xsp.Stored(data).ContainsKey("a.txt")
                && Account().SelectSingleNode("Machine[@GUID='" + Home.Settings._OnlineSettings.MachineGUID + "']/@BackupDate") != null));

            // With the external-drive copy that CESConfig.xml enables, the file, compressed then zipped with the drive's password, is in the drive's folder.
            string drive = Home.MakeDir("usb", Guid.NewGuid().ToString("N"));
            Home.Settings._DalvoniaCESConfig = new CESConfig { CESConfigured = true, CESEnabled = true, CESDrive = drive, CESPass = "usb key" };
            Home.Settings.SaveCESSettings();
            Service(() => Directory.Exists(Path.Combine(drive, "Dalvonia")) && Directory.GetFiles(Path.Combine(drive, "Dalvonia"), "*", SearchOption.AllDirectories).Any(f =>
            {
                try { return Engine.Unzip(new MemoryStream(Engine.Unzip(File.OpenRead(f), "usb key")), "").SequenceEqual(File.ReadAllBytes(Path.Combine(data, "a.txt"))); }
                catch (Exception) { return false; } // still being written
            }));
            File.Delete(Home.Settings._DalvoniaPaths.CESConfigPath);

            // A scheduled SQL job, on an instance of SQL Server, with a business edition's Features.xml (DB backup), goes up to
            // the SQL Server call, which fails here: the stand-in has its start and end audits.
            Directory.CreateDirectory(Home.Settings._DalvoniaPaths.SQLJobSettingsPath);
            File.WriteAllText(Path.Combine(Home.Settings._DalvoniaPaths.SQLJobSettingsPath, "job.xml"), "<SQLBackupJob><JobID>job</JobID><Location>" + data + "</Location><Servers><Server Name=\"" + Environment.MachineName
                + "\\SQLEXPRESS\"><Database>sales</Database></Server></Servers><Complete><RunNow>True</RunNow><RunEveryHours>True</RunEveryHours><EveryHours>24</EveryHours><EveryMins>0</EveryMins></Complete></SQLBackupJob>");
            Dalvonia.SQLBackupManager.ServerAuth login = new Dalvonia.SQLBackupManager.ServerAuth { AuthType = Dalvonia.SQLBackupManager.SharedClass.AuthenticationType.WindowsAuthentication };
            XmlDocument logins = new XmlDocument();
            logins.LoadXml("<Servers></Servers>");
            login.vSaveXML(Environment.MachineName + "\\SQLEXPRESS", logins); // as the restore window's login dialog saves it
            Settings.SaveSecureFile(Home.Settings._DalvoniaPaths.SQLServerAuthenticationXmlPath, Home.Settings._MK, logins.InnerXml);
            File.WriteAllText(features, shipped.Replace("<Item name=\"IntelligentArchive\" value=\"0\" />", "<Item name=\"IntelligentArchive\" value=\"1\" /><Item name=\"EnableSQLBackup\" value=\"1\" />"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SQLInstances))
                key.SetValue("SQLEXPRESS", "MSSQL15.SQLEXPRESS");
            try
            {
                Assert.Contains("SqlConnection.Open", Service(() => Account().SelectNodes("//Audit[contains(@FileName, 'SQLEXPRESS/sales')]").Count == 2));
            }
            finally
            {
                File.WriteAllText(features, shipped);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SQLInstances))
                    key.DeleteValue("SQLEXPRESS", false);
            }
        }
    }
}
