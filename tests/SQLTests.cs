using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Dalvonia.CommonTypes;
using Dalvonia.SQLBackupManager;
using LanreNor;
using Xunit;
using static Dalvonia.SQLBackupManager.SharedClass;
using Manager = Dalvonia.SQLBackupManager.SQLBackupManager;

namespace Dalvonia.Tests
{
    // The SQL Server jobs as the service, the scheduler and the restore drive them. SQL Server is not run here:
    // each job goes up to SqlConnection.Open, which fails, and on from there. A test registers the instance in
    // Mono's registry as SQL Server's installer does, saves its login as the restore window does, and makes its
    // own job XMLs and backup records. The account is on the backup-server stand-in with a plan that has DB backup.
    public class SQLTests : IClassFixture<Xsp>, IDisposable
    {
        private const string Instances = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        private readonly Settings s = Home.Settings;
        private readonly Xsp xsp;
        private readonly string server = Environment.MachineName + "\\SQLEXPRESS";
        private readonly string job = Guid.NewGuid().ToString("N");
        private readonly string location = Home.MakeDir("sql", Guid.NewGuid().ToString("N"));
        private readonly List<BackupProgressInfo> progress = new List<BackupProgressInfo>();
        private DalvoniaBackupManager service;
        private Manager manager;

        public SQLTests(Xsp xsp)
        {
            this.xsp = xsp;
            Engine.Activate(xsp);
            s._OnlineSettings.planType = OnlineSettings.PlanType.Business;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Instances))
                key.SetValue("SQLEXPRESS", "MSSQL15.SQLEXPRESS");
            if (Directory.Exists(s._DalvoniaPaths.SQLJobSettingsPath))
                Directory.Delete(s._DalvoniaPaths.SQLJobSettingsPath, true);
            File.Delete(s._DalvoniaPaths.SQLServerAuthenticationXmlPath);
            Login(server, AuthenticationType.SQLServerAuthentication, "sa", "pw");
            // The server a restore in the window chose (the window runs in a process of its own).
            typeof(DBBackup).GetField("RestoreServer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public void Dispose()
        {
            if (service != null)
                service.vAbortSQLbackup();
            if (manager != null)
                manager.Stop();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Instances))
                foreach (string name in new[] { "SQLEXPRESS", "SALES" })
                    key.DeleteValue(name, false);
            Features(false);
        }

        // The brand's feature switches that DB backup needs (Features.xml of a business edition).
        private static void Features(bool on)
        {
            Dictionary<string, object> features = (Dictionary<string, object>)typeof(Settings).GetField("_FeaturesSetting", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            features["AppConfig:EnableSQLBackup"] = on ? "1" : "0";
            features["AppConfig:IntelligentArchive"] = on ? "1" : "0";
        }

        // A login saved as the restore window's ServerAuthentication dialog saves it.
        private void Login(string name, AuthenticationType type, string user, string password)
        {
            ServerAuth auth = new ServerAuth { AuthType = type, Username = user, Password = password };
            XmlDocument doc = auth.LoadXMLDocument();
            if (doc.DocumentElement == null)
                doc.LoadXml("<Servers></Servers>");
            auth.vSaveXML(name, doc);
            Settings.SaveSecureFile(s._DalvoniaPaths.SQLServerAuthenticationXmlPath, s._MK, doc.InnerXml);
        }

        // A job XML (format at the top of BkpScheduleClass.cs): schedules, then "server=db,db" items.
        private void Job(string schedules, params string[] servers)
        {
            string xml = "<SQLBackupJob><JobID>" + job + "</JobID><Location>" + location + "</Location><ColdStorage>False</ColdStorage><Servers>";
            foreach (string item in servers)
                xml += "<Server Name=\"" + item.Split('=')[0] + "\"><Database>" + item.Split('=')[1].Replace(",", "</Database><Database>") + "</Database></Server>";
            Directory.CreateDirectory(s._DalvoniaPaths.SQLJobSettingsPath);
            File.WriteAllText(Path.Combine(s._DalvoniaPaths.SQLJobSettingsPath, job + ".xml"), xml + "</Servers>" + schedules + "</SQLBackupJob>");
        }

        private const string FullNow = "<Complete><RunNow>True</RunNow><RunEveryHours>True</RunEveryHours><EveryHours>24</EveryHours><EveryMins>0</EveryMins></Complete>";

        // A backup of the job uploaded before, as the upload's completion records it.
        private void Uploaded(string db, BackupType type, DateTime date)
        {
            SQLBackupDB.Instance().AddItem(SQLBackupDB.CalculateHash(job, db, (int)type), job, db, server.Replace('\\', '/'), type, date.ToFileTimeUtc());
        }

        // The job's rows in the pending-backups DB: "type db flag".
        private List<string> Pending()
        {
            List<string> rows = new List<string>();
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT ID, BkpType, Flag FROM PendingBackups WHERE JobID = @job", SQLPendingBackups.Instance().myConnection))
            {
                cmd.Parameters.AddWithValue("@job", job);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        foreach (string db in new[] { "sales", "hr", "a", "c", "d" })
                            if (r.GetString(0) == SQLPendingBackups.CalculateHash(job, r.GetInt32(1), db).ToString())
                                rows.Add((BackupType)r.GetInt32(1) + " " + db + " " + r.GetInt32(2));
            }
            rows.Sort();
            return rows;
        }

        // The audits the stand-in holds for the account: "action database".
        private List<string> Audits()
        {
            foreach (string file in Directory.GetFiles(xsp.Data, "account.xml", SearchOption.AllDirectories))
            {
                XmlDocument account = new XmlDocument();
                for (int tries = 0; account.DocumentElement == null; tries++)
                {
                    try
                    {
                        account.Load(file);
                    }
                    catch (Exception) when (tries < 20)
                    {
                        Thread.Sleep(50); // the stand-in is writing it
                    }
                }
                if (account.DocumentElement.GetAttribute("Email") == Xsp.Email)
                    return account.SelectNodes("//Audit").Cast<XmlElement>().Select(a => (AuditActionTypes.ActionType)int.Parse(a.GetAttribute("ActionType")) + " " + a.GetAttribute("FileName")).ToList();
            }
            return new List<string>();
        }

        private static void Wait(Func<bool> done, int seconds = 40)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
                Thread.Sleep(200);
            Assert.True(done());
        }

        // The service's backup engine, made as the service makes it.
        private DalvoniaBackupManager Service()
        {
            using (Home.Env("XDG_CONFIG_HOME", Path.Combine(Home.Root, "config")))
            {
                service = new DalvoniaBackupManager();
                Features(true);
                return service;
            }
        }

        // The SQL backup manager as BackupScheduler.InitializeAndStartSQLBackup makes it.
        private Manager Scheduled()
        {
            Features(true);
            manager = new Manager();
            manager.SQLBackupManagerProgressEvent += p => { lock (progress) progress.Add(p); };
            manager.SQLBackupManagerSendUIStatusEvent += st => { };
            Assert.True(manager.Initialize());
            return manager;
        }

        // The name an audit gives a database of the job's server.
        private string Db(string db)
        {
            return server.Replace('\\', '/') + "/" + db;
        }

        [Fact]
        public void ScheduledFullBackupGoesUpToTheServerAndIsAudited()
        {
            Job(FullNow, server + "=sales,hr");
            Uploaded("hr", BackupType.Complete, DateTime.Now.AddDays(-1));
            Service();
            int before = Audits().Count;
            service.vStartSQLBackup();
            Wait(() => Audits().Contains("EndSQLBackup " + Db("sales")));
            service.vAbortSQLbackup();
            Assert.Equal(new[] { "StartSQLBackup " + Db("sales"), "EndSQLBackup " + Db("sales") }, Audits().Skip(before));
            Assert.Equal(new[] { "Complete hr 0", "Complete sales 0" }, Pending());
            Assert.Empty(Directory.GetFiles(s._DalvoniaPaths.SQLBackupCacheDirectory));
        }

        [Fact]
        public void RunNowWaitsWhilePausedAndStopEndsTheJob()
        {
            string other = Environment.MachineName + "\\SALES";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Instances))
                key.SetValue("SALES", "MSSQL15.SALES");
            Login(other, AuthenticationType.WindowsAuthentication, "", "");
            Job(FullNow.Replace("True", "False") + "<Diff><IsDBDiff>True</IsDBDiff></Diff>", server + "=a", other + "=c,d");
            Uploaded("d", BackupType.Complete, DateTime.Now.AddDays(-1));
            Manager m = Scheduled();
            m.StartSQLBkp();
            m.Pause();
            Thread.Sleep(1000); // the job thread comes to its pause
            int before = Audits().Count;
            m.vAddJob(job, BackupType.Diff);
            Assert.Equal(new[] { "Diff a 0", "Diff c 0", "Diff d 0" }, Pending());
            Thread.Sleep(1000);
            Assert.Contains(Manager.JobQueue, q => q.JobID == job);
            // Resumed, the differential backup is made only of d, the database that has a full backup.
            m.Resume(true);
            Wait(() => Audits().Count > before);
            m.Stop(false, false);
            Assert.Equal("StartSQLBackup " + other.Replace('\\', '/') + "/d", Audits()[before]);
            Assert.Empty(Manager.JobQueue);
            Assert.Contains(progress, p => p.enumProgressState == BackupProgressState.Stopped);
        }

        // Paused while a job's databases are being backed up, the job is queued again once; after a stop, a pause
        // and a resume release the job thread's pause.
        [Fact]
        public void AJobPausedHalfwayIsQueuedAgainOnceAndResumesAfterAStop()
        {
            Job(FullNow.Replace("True", "False") + "<Diff><IsDBDiff>True</IsDBDiff></Diff>", server + "=sales,hr");
            Uploaded("sales", BackupType.Complete, DateTime.Now.AddDays(-1));
            Uploaded("hr", BackupType.Complete, DateTime.Now.AddDays(-1));
            Manager m = Scheduled();
            m.SQLBackupManagerProgressEvent += p => { if (p.enumProgressState == BackupProgressState.SQLBackupProgress) m.Pause(); };
            m.StartSQLBkp();
            m.vAddJob(job, BackupType.Diff);
            Wait(() => { lock (progress) return progress.Count(p => p.enumProgressState == BackupProgressState.SQLBackupProgress) >= 2; });
            Thread.Sleep(1000);
            Assert.Single(Manager.JobQueue, q => q.JobID == job);
            m.Stop(false, false);
            m.Pause();
            m.Resume(true);
            Assert.True(m.mrePauseEvent.WaitOne(0));
        }

        [Fact]
        public void RestoreGoesUpToTheServerAndReportsItsError()
        {
            DBBackup db = new DBBackup();
            List<string> events = new List<string>();
            db.DBRestoreEventError += (id, ok, error) => events.Add(id + " " + ok + " " + error);
            db.DBRestoreEventCompleted += (id, ok, at) => events.Add("completed");
            Assert.True(db.BuildConnectionString(new ServerAuth { ServerName = server, AuthType = AuthenticationType.SQLServerAuthentication, Username = "sa", Password = "pw" }));
            BkpRstrResult result = db.RestoreDB(System.IO.Path.Combine(location, "sales.bak"), "sales", server, RestorationType.Complete, true, false, false, RecoveryState.WithNoRecovery, 100, 7);
            Assert.False(result.bSuccess);
            Assert.Equal(new[] { "7 False DB_CantRestore" }, events);
            Assert.False(RestoreWorkers.bIsDBRstrOperationInProgress);
            Assert.Equal(7UL, RestoreWorkers.FileID);
        }

        [Fact]
        public void DBBackupOffForTheAccountKeepsTheJobsFromStarting()
        {
            Job(FullNow, server + "=sales");
            Service();
            s._OnlineSettings.planType = OnlineSettings.PlanType.Home;
            service.vStartSQLBackup();
            service.StartSQLBackup(job, BackupType.Complete);
            Thread.Sleep(1500);
            Assert.False(Manager.LstAllJobs.ContainsKey(job));
            Assert.Empty(Pending());
        }

        // Which backup is due: run-now makes a full backup until each database of the job has one; the
        // differential and log schedules count only when they are switched on.
        [Fact]
        public void RunNowQueuesAFullBackupUntilEachDatabaseHasOne()
        {
            Job(FullNow + "<Diff><IsDBDiff>False</IsDBDiff></Diff><Trans><Trans>True</Trans></Trans>", server + "=sales,hr");
            Func<string> queued = () =>
            {
                Manager m = Scheduled();
                string q = string.Join(",", Manager.JobQueue.Where(j => j.JobID == job).Select(j => j.BkpType + " " + j.FirstTimeRun));
                Assert.Equal(new[] { BackupType.Complete, BackupType.Trans }, Manager.LstAllJobs[job].Select(b => b.BkpType).ToArray());
                m.Stop();
                return q;
            };
            Assert.Equal("Complete True", queued());
            Uploaded("sales", BackupType.Complete, DateTime.Now);
            Assert.Equal("Complete True", queued());
            Uploaded("hr", BackupType.Complete, DateTime.Now);
            Assert.Equal("", queued());
        }

        [Fact]
        public void BackupFilesAreNamedAfterTheDatabaseAndKind()
        {
            Manager m = new Manager();
            string stamp = "_" + DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + "_";
            Assert.StartsWith("[sales]" + stamp, m.sGetBkpFileName("sales", BackupType.Complete));
            Assert.EndsWith(".bak", m.sGetBkpFileName("sales", BackupType.Complete));
            Assert.EndsWith(".diff", m.sGetBkpFileName("sales", BackupType.Diff));
            Assert.EndsWith(".trn", m.sGetBkpFileName("sales", BackupType.Trans));
            Assert.Equal("a_b_c_d", m.sGenerateNameWithoutSpecialChars("a\\b/c:d"));
        }

        // The upload path of a backup (its .gsxml DestinationPath): a differential goes under the last full
        // backup, a log backup under the last differential taken after that full backup, or else under the full.
        [Fact]
        public void UploadPathPutsEachBackupUnderTheOneItBuildsOn()
        {
            Job(FullNow, server + "=sales");
            Func<BackupType, string> destination = type =>
            {
                Manager m = Scheduled();
                string file = Home.MakeFile(System.IO.Path.Combine(location, m.sGetBkpFileName("sales", type)));
                string gsxml = System.IO.Path.Combine(s._DalvoniaPaths.SQLBackupCacheDirectory, type + ".gsxml");
                File.Delete(gsxml);
                bool made = m.bGenerateMetaDataFile(gsxml, false, file, server, "sales", type, job, "sales");
                m.Stop();
                if (!made)
                    return null;
                XmlDocument doc = new XmlDocument();
                doc.Load(gsxml);
                File.Delete(gsxml);
                return System.Text.RegularExpressions.Regex.Replace(doc.SelectSingleNode("OnlineApi/GSXml/DestinationPath").InnerText, "[0-9]{18}",
                    d => DateTime.UtcNow - DateTime.FromFileTimeUtc(long.Parse(d.Value)) < TimeSpan.FromHours(1) ? "now" : d.Value);
            };
            string at = server.Replace('\\', '/') + "|sales/" + job;
            Assert.Null(destination(BackupType.Diff));
            Assert.Equal(at + "/Full/now/" + job + ".bak", destination(BackupType.Complete));
            DateTime full = new DateTime(2024, 1, 1), diff = new DateTime(2024, 1, 2), newerFull = new DateTime(2024, 1, 3);
            Uploaded("sales", BackupType.Complete, full);
            Uploaded("sales", BackupType.Diff, diff);
            Assert.Equal(at + "/Full/" + full.ToFileTimeUtc() + "/Diff/now/" + job + ".dif", destination(BackupType.Diff));
            Assert.Equal(at + "/Full/" + full.ToFileTimeUtc() + "/Diff/" + diff.ToFileTimeUtc() + "/Trans/now/" + job + ".tlog", destination(BackupType.Trans));
            Uploaded("sales", BackupType.Complete, newerFull);
            Assert.Equal(at + "/Full/" + newerFull.ToFileTimeUtc() + "/Trans/now/" + job + ".tlog", destination(BackupType.Trans));
        }

        // A queued job has a pending row per database and kind until that backup is done.
        [Fact]
        public void PendingBackupsKeepOneRowPerDatabaseUntilDone()
        {
            Job(FullNow.Replace("True", "False"), server + "=sales,hr");
            Manager m = Scheduled();
            m.vAddJob(job, BackupType.Trans);
            m.vAddJob(job, BackupType.Trans);
            Assert.Equal(new[] { "Trans hr 0", "Trans sales 0" }, Pending());
            SQLPendingBackups.Instance().FlagRow(job, (int)BackupType.Trans, "sales");
            Assert.Equal(new[] { "Trans hr 0", "Trans sales 1" }, Pending());
            SQLPendingBackups.Instance().RemoveRow(job, (int)BackupType.Trans, "sales");
            Assert.Equal(new[] { "Trans hr 0" }, Pending());
            m.Stop();
        }

        // Logins saved as the restore window saves them load back, and make the connection strings of both
        // kinds of authentication (a default instance is reached by the machine name alone).
        [Fact]
        public void SavedLoginsLoadBackAndMakeTheConnectionStrings()
        {
            string main = Environment.MachineName + "\\MSSQLSERVER";
            Login(main, AuthenticationType.WindowsAuthentication, "", "");
            Login(server, AuthenticationType.SQLServerAuthentication, "sa", "new");
            Assert.Equal(new[] { main + " WindowsAuthentication  ", server + " UserAuthentication sa new" },
                new ServerAuth().LoadServers().Select(a => a.ServerName + " " + a.AuthType + " " + a.Username + " " + a.Password));
            DBBackup db = new DBBackup();
            Assert.Equal("Server=" + server + ";Initial Catalog=master;User ID =sa; Password =new", db.GetConnectionString(server));
            Assert.Equal("Server=" + Environment.MachineName + "; Initial Catalog=master;Integrated Security = SSPI;", db.GetConnectionString(main));
            // The restore window's chosen server serves every name in its process.
            DBBackup.FillServersList(new ServerAuth { AuthType = AuthenticationType.WindowsAuthentication }, "SQLHOST\\INST");
            Assert.Equal("Server=SQLHOST\\INST; Initial Catalog=master;Integrated Security = SSPI;", new DBBackup().GetConnectionString("SQLHOST/INST"));
            ConnectingData noPassword = db.sConnectToServer(new ServerAuth { ServerName = server, AuthType = AuthenticationType.SQLServerAuthentication, Username = "sa", Password = "" });
            Assert.Equal("Failed creating connection string", noPassword.ResultMessage);
            Assert.False(noPassword.IsSucceeded);
        }
    }
}
