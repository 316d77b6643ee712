using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;
using Xceed.Zip.ReaderWriter;
using Xunit;

namespace Dalvonia.Tests
{
    // The backup engine as the service starts it (DalvoniaBackupManager.InitLogAndSettings(…, isService: true),
    // new DalvoniaBackupManager(), vStartBackup) for a machine activated on the stand-in, on a folder the test makes.
    // Each run has a class of its own, so that its engine is alone in its process as in the service.
    public abstract class EngineRun : IDisposable
    {
        protected readonly Xsp xsp;
        protected readonly Settings s = Home.Settings;
        private readonly IDisposable env = Engine.Environment();
        protected readonly string data = Home.MakeDir("backup", Guid.NewGuid().ToString("N"));
        protected DalvoniaBackupManager engine;

        protected EngineRun(Xsp xsp)
        {
            this.xsp = xsp;
            Engine.Activate(xsp);
            // A selection not scanned yet, as after the activation: the engine's first run scans it.
            s._Configurations.LastSuccessScan = DateTime.MinValue;
            s.SaveConfig();
            File.WriteAllText(s._DalvoniaPaths.PolicyXMLPath, "<Policy><Data><CustomItems><item>" + data + "/</item></CustomItems></Data></Policy>");
        }

        public void Dispose()
        {
            if (engine != null)
                engine.vAbortbackup();
            new ActivationManager().SetEncryptionPassword("");
            s._Configurations.BackupInterval = 60;
            s._Configurations.EnableBackupInterval = true;
            s.SaveConfig();
            env.Dispose();
        }

        protected DalvoniaBackupManager Start()
        {
            DalvoniaBackupManager.InitLogAndSettings("ServiceLog.txt", true);
            engine = new DalvoniaBackupManager();
            engine._actionComplete += delegate { };
            engine._actionError += delegate { };
            engine._actionProgress += delegate { };
            engine._SendUIStatus += delegate { };
            engine._BackupProgress += delegate { };
            engine.vStartBackup();
            return engine;
        }

        protected string Write(string name, string text)
        {
            string path = Path.Combine(data, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected bool Waiting()
        {
            return engine.GetBackupManagerStatus() == BackupManagerStatus.WaitingFOrNextSchedule;
        }
    }

    public class BackupTests : EngineRun, IClassFixture<Xsp>
    {
        public BackupTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void ScheduleWindowTakesTheChosenDayBetweenStartAndEndAndAnEndBeforeTheStartIsTheNextDay()
        {
            DalvoniaBackupManager manager = new DalvoniaBackupManager();
            int now = (int)DateTime.Now.TimeOfDay.TotalMinutes, today = 1 << (int)DateTime.Now.DayOfWeek;
            Func<int, int, int, bool> run = (days, start, end) =>
            {
                s._Configurations.EnableBackupInterval = false;
                s._Configurations.ScheduleDays = days;
                s._Configurations.ScheduleStartTime = start;
                s._Configurations.ScheduleEndTime = end;
                return manager.IsRunBackupNow();
            };
            Assert.True(run(today, now - 10, now + 10));
            Assert.False(run(today, now + 10, now + 20));
            Assert.False(run(today == 64 ? 1 : today << 1, now - 10, now + 10));
            Assert.True(run(128, now - 10, 0));
            Assert.True(run(128, now - 10, now - 20));
            Assert.False(run(128, now - 20, now - 10));
            s._Configurations.EnableBackupInterval = true;
            Assert.True(manager.IsRunBackupNow());
        }

        [Fact]
        public void CpuModeSwitchesBetweenSmartAndTurboAndOnlySmartModeSlowsThePlugins()
        {
            DalvoniaBackupManager manager = new DalvoniaBackupManager();
            Dalvonia.BackupManager.FileCompressor compressor = new Dalvonia.BackupManager.FileCompressor();
            Func<double> blocks = () =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                for (int i = 0; i < 10; i++)
                    compressor.ThMonitor();
                return watch.Elapsed.TotalMilliseconds;
            };
            manager.SetBackupMode(eunmCPUMode.SmartMode);
            Assert.InRange(blocks(), 450, 5000);
            manager.vChangeCPUMode();
            Assert.Equal(eunmCPUMode.TurboMode, manager.vGetCurrentCPUMode());
            Assert.False(CoreStaticMembers.oSettings.UserForcedCPUMode);
            Assert.InRange(blocks(), 0, 100);
            manager.vChangeCPUMode(true);
            Assert.Equal(eunmCPUMode.SmartMode, manager.vGetCurrentCPUMode());
            Assert.True(CoreStaticMembers.oSettings.UserForcedCPUMode);
        }
    }

    // The rules the engine's run rests on, through the objects the scheduler makes for it: the versioning record
    // (backup needed or not, delayed extensions) and the backup manager's choice of reading a file through a snapshot.
    public class EngineRuleTests : IDisposable
    {
        private readonly Settings s = Home.Settings;
        private readonly IDisposable env = Engine.Environment();
        private readonly string dir = Home.MakeDir("rules", Guid.NewGuid().ToString("N"));
        private readonly Dalvonia.Versioning.VersioningManager engineRecord;
        private readonly int interval;
        private readonly string vss;

        public EngineRuleTests()
        {
            DalvoniaBackupManager.InitLogAndSettings("ServiceLog.txt", true);
            engineRecord = CoreStaticMembers.oVersioningManager;
            interval = s._Configurations.BlockLevelInterval;
            vss = s._Configurations.ForcedVssExt;
        }

        public void Dispose()
        {
            CoreStaticMembers.oVersioningManager = engineRecord;
            s._Configurations.BlockLevelInterval = interval;
            s._Configurations.ForcedVssExt = vss;
            env.Dispose();
        }

        private string Write(string name, string text, double hoursAgo = 0)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-hoursAgo));
            return path;
        }

        private Dalvonia.DataXMlHandler.DataXMLHandler Handler(Dalvonia.BackupManager.BackupList list)
        {
            File.WriteAllText(Path.Combine(dir, "Policy.xml"), "<Policy/>");
            return new Dalvonia.DataXMlHandler.DataXMLHandler(Path.Combine(dir, "Policy.xml"), list);
        }

        [Fact]
        public void ChangedSizeOrDateNeedsABackupAndDelayedExtensionsWaitTheirIntervalInItsUnit()
        {
            Dalvonia.Versioning.VersioningManager record = CoreStaticMembers.oVersioningManager = new Dalvonia.Versioning.DBVersioningManager(Path.Combine(dir, "Snapshots.db"), false);
            File.WriteAllText(Path.Combine(dir, "Rules.xml"), "<Rulesxml><Root><SpecialRules><Rule ext='.log' freq='2' ft='hours'/></SpecialRules></Root></Rulesxml>");
            Handler(new Dalvonia.BackupManager.BackupList()).vFillSpecialRulesExtensions(Path.Combine(dir, "Rules.xml"));
            s._Configurations.BlockLevelInterval = 30;
            string doc = Write("a.txt", "one", 1), log = Write("app.log", "log", 1), pst = Write("mail.pst", "pst", 1);
            DateTime date = File.GetLastWriteTimeUtc(doc);
            Assert.All(new[] { doc, log, pst }, path => Assert.True(record.IsBackupNeeded(path)));
            foreach (string path in new[] { doc, log, pst })
                record.AddItem(path, date, 3, 0); // as the upload's completion records a file
            Assert.All(new[] { doc, log, pst }, path => Assert.False(record.IsBackupNeeded(path)));
            File.WriteAllText(doc, "four");
            File.SetLastWriteTimeUtc(doc, date);
            Assert.True(record.IsBackupNeeded(doc));
            record.AddItem(doc, date, 4, 0);
            foreach (string path in new[] { doc, log, pst })
                File.SetLastWriteTimeUtc(path, date.AddMinutes(5));
            Assert.True(record.IsBackupNeeded(doc));
            // Changed, but a delayed file waits its interval since its last backup: the rule's 2 hours, the block-level 30 minutes.
            Assert.False(record.IsBackupNeeded(log));
            Assert.False(record.IsBackupNeeded(pst));
            record.DicManuallyWatchedFiles[log.ToLower()] = record.DicManuallyWatchedFiles[pst.ToLower()] = DateTime.Now.AddMinutes(-31);
            Assert.False(record.IsBackupNeeded(log));
            Assert.True(record.IsBackupNeeded(pst));
            record.DicManuallyWatchedFiles[log.ToLower()] = DateTime.Now.AddHours(-3);
            Assert.True(record.IsBackupNeeded(log));
            record.vTerminateDBVersioningManager();
        }

        [Fact]
        public void ASnapshotIsReadForForcedExtensionsAndFilesChangedInTheLastFiveMinutesOnLocalDrivesOnly()
        {
            s._Configurations.ForcedVssExt = ".db";
            LocalDrivesEnumHandler.LoadLocalDrivesList(true);
            Dalvonia.BackupManager.BackupList list = new Dalvonia.BackupManager.BackupList();
            Dalvonia.BackupManager.BackupManager manager = new Dalvonia.BackupManager.BackupManager(Handler(list), list);
            string old = Write("old.txt", "old", 1), fresh = Write("new.txt", "new"), db = Write("mail.db", "db", 1);
            // Linux has one root: it is local where the machine reports it as a fixed drive, else no file is read through a snapshot.
            bool local = LocalDrivesEnumHandler.IsDriveLocal(dir);
            Assert.Equal(Dalvonia.BackupManager.BackupManager.VSSError.DoNotUseVSS, manager.EnableVSSForFile(old));
            Assert.Equal(local ? Dalvonia.BackupManager.BackupManager.VSSError.VSSFirst : Dalvonia.BackupManager.BackupManager.VSSError.DoNotUseVSS, manager.EnableVSSForFile(fresh));
            Assert.Equal(local ? Dalvonia.BackupManager.BackupManager.VSSError.ForceVSS : Dalvonia.BackupManager.BackupManager.VSSError.DoNotUseVSS, manager.EnableVSSForFile(db));
        }
    }

    public class FullBackupTests : EngineRun, IClassFixture<Xsp>
    {
        public FullBackupTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void FullBackupSendsEveryFileEncryptedAndTheStoredBytesGiveTheFileBack()
        {
            string text = string.Concat(Enumerable.Repeat("a line of text to back up\n", 200));
            string big = string.Concat(Enumerable.Range(0, 150000).Select(i => i.ToString("D10")));
            Write("a.txt", text);
            Write("sub/b.doc", "bee");
            Write("big.log", big);
            new ActivationManager().SetEncryptionPassword("file key");
            Engine.Activate(xsp);
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 3), string.Join(",", xsp.Stored(data).Keys));
            Assert.Equal(text, Engine.Restore(xsp, xsp.Stored(data)["a.txt"]));
            Assert.Equal(big, Engine.Restore(xsp, xsp.Stored(data)["big.log"]));
            Assert.Equal(6ul, ulong.Parse(xsp.Stored(data)["a.txt"].GetAttribute("Flag")) & 6);
            Assert.True(Engine.Until(Waiting));
            Assert.DoesNotContain(Directory.GetFiles(data, "*", SearchOption.AllDirectories), CoreStaticMembers.oVersioningManager.IsBackupNeeded);
        }
    }

    public class NextRunTests : EngineRun, IClassFixture<Xsp>
    {
        public NextRunTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void NextRunSendsNewAndChangedFilesPurgesDeletedOnesAndRenamesOnTheServer()
        {
            Write("keep.txt", "same");
            Write("change.txt", "old");
            Write("gone.txt", "bye");
            Write("old.txt", string.Concat(Enumerable.Repeat("renamed file ", 300)));
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 4 && Waiting(), 120));
            string blob = xsp.Stored(data)["old.txt"].GetAttribute("Blob");
            Write("change.txt", "new text");
            File.Delete(Path.Combine(data, "gone.txt"));
            File.Move(Path.Combine(data, "old.txt"), Path.Combine(data, "new.txt"));
            Write("added.txt", "added");
            engine.vStartBackupNow();
            Assert.True(Engine.Until(() => string.Join(",", xsp.Stored(data).Keys.OrderBy(k => k)) == "added.txt,change.txt,keep.txt,new.txt"
                && xsp.Stored(data)["change.txt"].GetAttribute("V") == "2"));
            Dictionary<string, XmlElement> stored = xsp.Stored(data);
            Assert.Equal("1", stored["keep.txt"].GetAttribute("V"));
            Assert.Equal(blob, stored["new.txt"].GetAttribute("Blob"));
        }
    }

    public class VerificationTests : EngineRun, IClassFixture<Xsp>
    {
        public VerificationTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void VerificationDropsFromTheDatabaseWhatTheServerLacksAndMarkedFilesLeaveTheBackup()
        {
            string kept = Write("kept.txt", "kept"), lost = Write("lost.txt", "lost"), marked = Write("marked.txt", "marked");
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 3 && Waiting()));
            string lostPath = xsp.Stored(data)["lost.txt"].GetAttribute("Path"), markedPath = xsp.Stored(data)["marked.txt"].GetAttribute("Path");
            xsp.Edit(machine =>
            {
                machine.RemoveChild(machine.SelectSingleNode("File[@Path='" + lostPath + "']"));
                XmlElement mark = (XmlElement)machine.AppendChild(machine.OwnerDocument.CreateElement("Marked"));
                mark.SetAttribute("Path", markedPath);
                mark.SetAttribute("Type", "0");
            });
            engine.VerifyInit();
            Assert.True(Engine.Until(() => !engine.IsVerifyBackupRunning()));
            Assert.True(CoreStaticMembers.oVersioningManager.IsBackupNeeded(lost));
            Assert.False(CoreStaticMembers.oVersioningManager.IsBackupNeeded(kept));
            engine.LMFInit();
            Assert.True(Engine.Until(() => !engine.IsLMFRunning()));
            Assert.True(CoreStaticMembers.oVersioningManager.IsBackupNeeded(marked));
            Assert.False(CoreStaticMembers.oVersioningManager.IsBackupNeeded(kept));
            xsp.Edit(machine =>
            {
                Assert.NotEmpty(machine.GetAttribute("ListingFinished"));
                Assert.Null(machine.SelectSingleNode("Marked"));
            });
            Assert.Equal(DateTime.MinValue, s._Configurations.LastSuccessScan);
        }
    }

    public class CesJobTests : EngineRun, IClassFixture<Xsp>
    {
        public CesJobTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void CesJobWritesEachFileEncryptedToTheDriveAndRecordsItInTheSignatureDatabase()
        {
            string drive = Home.MakeDir("usb", Guid.NewGuid().ToString("N"));
            string text = string.Concat(Enumerable.Repeat("ces file ", 300));
            Write("a.txt", text);
            Write("b.txt", "bee");
            s._DalvoniaCESConfig = new CESConfig { CESConfigured = true, CESEnabled = true, CESDrive = drive, CESPass = "usb key" };
            s.SaveCESSettings();
            try
            {
                Start();
                string folder = Path.Combine(drive, "Dalvonia", CoreStaticMembers.oCSHandler.HDGUID);
                Assert.True(Engine.Until(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length == 2));
                // A sequence file is the file compressed, then zipped again encrypted with the drive's password.
                Assert.True(Engine.Until(() =>
                {
                    try
                    {
                        return Directory.GetFiles(folder).Select(f => Engine.Unzip(new MemoryStream(Engine.Unzip(File.OpenRead(f), "usb key")), "")).Select(System.Text.Encoding.UTF8.GetString).Contains(text);
                    }
                    catch (Exception)
                    {
                        return false; // still being written
                    }
                }));
                using (System.Data.SQLite.SQLiteConnection db = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(s._DalvoniaPaths.CESSignTemp, "Signature.xml_" + CoreStaticMembers.oCSHandler.HDGUID)))
                {
                    db.Open();
                    Assert.True(Engine.Until(() => Convert.ToInt32(new System.Data.SQLite.SQLiteCommand("select count(*) from CESFiles where FileDestination like '%/a.txt' or FileDestination like '%/b.txt'", db).ExecuteScalar()) == 2));
                }
                Assert.Empty(xsp.Stored(data));
            }
            finally
            {
                s._DalvoniaCESConfig = new CESConfig();
                s.SaveCESSettings();
            }
        }
    }

    public class PausedBackupTests : EngineRun, IClassFixture<Xsp>
    {
        public PausedBackupTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void PausedBackupSendsNothingUntilResumedAndRunNowAndStopControlIt()
        {
            Write("a.txt", "one");
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 1 && Waiting()));
            engine.vPauseBackup();
            Assert.Equal(BackupManagerStatus.Paused, engine.GetBackupManagerStatus());
            Write("b.txt", "two");
            Assert.False(Engine.Until(() => xsp.Stored(data).Count == 2, 10));
            engine.vResumeBackup();
            engine.vStartBackupNow();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 2));
            engine.vAbortbackup();
            Write("c.txt", "three");
            Assert.False(Engine.Until(() => xsp.Stored(data).Count == 3, 10));
            Assert.Equal(BackupManagerStatus.Aborted, engine.GetBackupManagerStatus());
        }
    }

    public class ScheduledRunTests : EngineRun, IClassFixture<Xsp>
    {
        public ScheduledRunTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void ScheduledRunComesAtTheNextRunTimeTheStatusGivesAndNotBefore()
        {
            s._Configurations.BackupInterval = 1;
            s.SaveConfig();
            BackupStatus status = null;
            Write("a.txt", "first");
            Start()._SendUIStatus += st => status = st;
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 1 && Waiting() && status != null));
            DateTime next = status.dtiNextBackupRun;
            Assert.InRange(next, DateTime.Now.AddSeconds(40), DateTime.Now.AddSeconds(61));
            Write("b.txt", "second");
            Assert.False(Engine.Until(() => xsp.Stored(data).Count == 2, (int)(next - DateTime.Now).TotalSeconds - 31));
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 2, 90));
        }
    }

    public class ArchiveTests : EngineRun, IClassFixture<Xsp>
    {
        public ArchiveTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void DataArchiveAndLogsReachTheServerAsTheMachinesDataAndALog()
        {
            Write("a.txt", "a");
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 1 && Waiting()));
            new Dalvonia.ContinueBackupManager.BackupDataArchiveManager().ArchiveBackupData();
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")); // the program's log folder, as installed
            new Dalvonia.LogsManager.ForcedLogsManager().SendLogs();
            string archive = null, logs = null;
            Assert.True(Engine.Until(() =>
            {
                xsp.Edit(machine =>
                {
                    archive = machine.GetAttribute("DataBlob");
                    logs = ((XmlElement)machine.SelectSingleNode("Log[@Name='logs.zip']"))?.GetAttribute("Blob");
                });
                return logs != null;
            }));
            Func<string, string[]> entries = blob =>
            {
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(Directory.GetFiles(xsp.Data, blob, SearchOption.AllDirectories).Single()))
                    return zip.Entries.Select(e => Path.GetFileName(e.FileName.TrimEnd('/'))).ToArray();
            };
            Assert.Subset(new HashSet<string>(entries(archive)), new HashSet<string> { "MachineInfo.xml", "Snapshots.db", "Config.xml", "Policy.xml" });
            Assert.Contains("Settings.log", entries(logs));

            bool read;
            Dalvonia.ContinueBackupManager.BackupDataArchiveManager.SaveMachineKeyInRegistry(1234567);
            Assert.Equal(1234567ul, Dalvonia.ContinueBackupManager.BackupDataArchiveManager.ReadMachineKeyFromRegistry(out read));
            Assert.True(read);
        }

    }

    public class BlockLevelTests : EngineRun, IClassFixture<Xsp>
    {
        public BlockLevelTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void BlockLevelFileGoesWholeWithASignatureThenAsAnRdiffDeltaThatPatchesItIntoTheChangedFile()
        {
            s._Configurations.BlockLevelInterval = 0;
            s.SaveConfig();
            string text = string.Concat(Enumerable.Range(0, 600000).Select(i => i.ToString("D10"))), changed = text.Insert(3000000, "new mail");
            Write("mail.pst", text);
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 1 && Waiting(), 120));
            XmlElement source = xsp.Stored(data)["mail.pst"];
            Write("mail.pst", changed);
            engine.vStartBackupNow();
            Assert.True(Engine.Until(() => xsp.Stored(data)["mail.pst"].GetAttribute("V") == "2", 120));
            XmlElement delta = xsp.Stored(data)["mail.pst"];
            Assert.Equal(64ul | 1024 | 8388608, ulong.Parse(source.GetAttribute("Flag")) & (64 | 1024 | 8388608));
            Assert.Equal(64ul | 8388608, ulong.Parse(delta.GetAttribute("Flag")) & (64 | 1024 | 8388608));
            Assert.InRange(long.Parse(delta.GetAttribute("C_Size")), 1, 100000);
            // Restored as the restore rebuilds a block-level file: the block source patched with the delta by rdiff.
            string restored = Path.Combine(Home.MakeDir("restore"), "mail.pst"), basis = restored + ".base", patch = restored + ".delta";
            File.WriteAllText(basis, Engine.Restore(xsp, source));
            File.WriteAllBytes(patch, Engine.Unzip(File.OpenRead(Directory.GetFiles(xsp.Data, delta.GetAttribute("Blob"), SearchOption.AllDirectories).Single()), ""));
            Assert.Equal(Dalvonia.DeltaManagers.RSyncManager.ErrorCodes.Success, new Dalvonia.DeltaManagers.RSyncManager().PatchRSync(basis, patch, restored, new ManualResetEvent(false)));
            Assert.Equal(changed, File.ReadAllText(restored));
        }
    }

    public class SelectionTests : EngineRun, IClassFixture<Xsp>
    {
        public SelectionTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void PhotosCategorySendsOnlyPhotosOfThePicturesFolderLessWhatAutoExcludeAndFiltersDrop()
        {
            Write("a.jpg", "photo");
            Write("sub/b.png", "png");
            Write("notes.txt", "text");
            Write("skip/c.jpg", "auto-excluded");
            Write("d.gif", "filtered");
            File.WriteAllText(s._DalvoniaPaths.PolicyXMLPath, "<Policy><Data><Photos>1</Photos></Data></Policy>");
            File.WriteAllText(s._DalvoniaPaths.AutoExcludeXMLPath, "<Data><Item path='" + data + "/skip/' type='1' includeSub='1' exclude='1'/></Data>");
            File.WriteAllText(s._DalvoniaPaths.FiltersPath, "<Filters><Filter Path='" + data + "' type='1' Mask='*.gif' MaskType='2' isRegEx='0'/></Filters>");
            s._Configurations.EnableAutoExclude = true;
            s.SaveConfig();
            using (Home.Env("XDG_PICTURES_DIR", data))
            {
                Start();
                Assert.True(Engine.Until(() => xsp.Stored(data).Count == 2 && Waiting()), string.Join(",", xsp.Stored(data).Keys));
                Assert.Equal("a.jpg,sub/b.png", string.Join(",", xsp.Stored(data).Keys.OrderBy(k => k)));
                // The folder aliases of the categories are mapped past Downloads (which reads USERPROFILE, unset here).
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Dalvonia.DataXMlHandler.XmlProfileDataSource.m_mapLocAliasToActual["FOLDERID_RoamingAppData"]);
            }
        }
    }

    public class SuspendedTests : EngineRun, IClassFixture<Xsp>
    {
        public SuspendedTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void SuspendedMachineStartsNoBackupUntilItsStateIsActivatedAgain()
        {
            Write("a.txt", "one");
            // The state the service reads on start (Settings.LoadState) is the State of the machine info file.
            string text = "";
            Settings.LoadSecureFile(s._DalvoniaPaths.MachineInfoPath, s._MK, ref text);
            XmlDocument info = new XmlDocument();
            info.LoadXml(text);
            info.SelectSingleNode("MachineInfo/State").InnerText = ((int)Settings.ActivationState.Suspended).ToString();
            Settings.SaveSecureFile(s._DalvoniaPaths.MachineInfoPath, s._MK, info.InnerXml);
            s.LoadState();
            Start();
            Assert.False(Engine.Until(() => xsp.Stored(data).Count > 0, 15));
            Assert.Equal(BackupManagerStatus.WaitingFOrNextSchedule, engine.GetBackupManagerStatus());
            Assert.True(s.SetState(Settings.ActivationState.AS_FULLY_ACTIVATED));
            engine.vStartBackup();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 1 && Waiting()));
        }
    }

    public class HybridTests : EngineRun, IClassFixture<Xsp>
    {
        public HybridTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void EachBackedUpFileIsCopiedIntoTheHybridFolderAndItsDatabaseAndRemovalAndReIndexKeepThemInStep()
        {
            string hybrid = Home.MakeDir("hybrid", Guid.NewGuid().ToString("N"));
            s._Configurations.EnbaleHybridBackup = true;
            s._Configurations.HybridBackupFolder = hybrid;
            s.SaveConfig();
            string text = string.Concat(Enumerable.Repeat("hybrid copy ", 300));
            string a = Write("a.txt", text), b = Write("sub/b.txt", "bee");
            string copyA = Path.Combine(hybrid, a.TrimStart('/')) + ".zip", copyB = Path.Combine(hybrid, b.TrimStart('/')) + ".zip";
            Func<string> recorded = () =>
            {
                using (System.Data.SQLite.SQLiteConnection db = new System.Data.SQLite.SQLiteConnection("Data Source=" + s._DalvoniaPaths.HybridDBPath))
                {
                    db.Open();
                    using (System.Data.SQLite.SQLiteDataReader rows = new System.Data.SQLite.SQLiteCommand("select Path from Files order by Path", db).ExecuteReader())
                        return string.Join(",", Enumerable.Range(0, 10).TakeWhile(i => rows.Read()).Select(i => rows.GetString(0)));
                }
            };
            new ActivationManager().SetEncryptionPassword("file key");
            Engine.Activate(xsp);
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 2 && Waiting() && File.Exists(s._DalvoniaPaths.HybridDBPath)));
            // Both were sent compressed (b too, small as it is, as the file key applies only inside a zip): each copy is zipped, encrypted with the file key.
            Assert.Equal(text, System.Text.Encoding.UTF8.GetString(Engine.Unzip(File.OpenRead(copyA), "file key")));
            Assert.Equal("bee", System.Text.Encoding.UTF8.GetString(Engine.Unzip(File.OpenRead(copyB), "file key")));
            Assert.True(Engine.Until(() => recorded() == a + "," + b), recorded());
            engine.RemoveItems(new Dictionary<string, Dalvonia.Scheduler.ItemType> { { a, Dalvonia.Scheduler.ItemType.TypeFile } });
            Assert.False(File.Exists(copyA));
            Assert.True(File.Exists(a));
            Assert.Equal(b, recorded());
            File.Delete(copyB);
            engine.ReIndexHybridBackup();
            Assert.Equal("bee", System.Text.Encoding.UTF8.GetString(Engine.Unzip(File.OpenRead(copyB), "file key")));
            Assert.True(Engine.Until(Waiting)); // the engine restarted after the re-index, before it is stopped
        }
    }

    public class PendingListTests : EngineRun, IClassFixture<Xsp>
    {
        public PendingListTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void WaitingFilesAreListedAndSearchedOnesSkippedOrRemovedAreNotSentAndARescanBringsBackOnlyTheSkipped()
        {
            Write("a.txt", "one");
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 1 && Waiting()));
            engine.vPauseBackup();
            string skipped = Write("b.txt", "two"), log = Write("c.log", "three"), removed = Write("d.txt", "four");
            Func<string> pending = () => string.Join(",", engine.lstGetPendingFilesList().Select(p => Path.GetFileName(p.Path)).OrderBy(n => n));
            Assert.True(Engine.Until(() => pending() == "b.txt,c.log,d.txt"), pending());
            Assert.Equal(new[] { log }, engine.lstGetPendingFilesList("*.log").Select(p => p.Path));
            // A search that matches nothing has no highest hash, which is no failure.
            long maxHash;
            Assert.True(new Dalvonia.BackupManager.PendingDBManager(Path.Combine(Home.Settings._DalvoniaPaths.DataFolderPath, "pending.db")).GetMaxHash("*.zip", out maxHash));
            engine.vSkipFileFromPending(new List<string> { skipped });
            engine.vRemoveFileFromPending(new List<string> { removed });
            Assert.Equal("c.log", pending());
            engine.vResumeBackup();
            engine.vStartBackupNow();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 2 && Waiting()));
            Assert.Equal("a.txt,c.log", string.Join(",", xsp.Stored(data).Keys.OrderBy(k => k)));
            // The removed file is in the auto-exclude list now, the skipped one is not.
            engine.RestartScanner();
            engine.vStartBackupNow();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 3 && Waiting()));
            Assert.Equal("a.txt,b.txt,c.log", string.Join(",", xsp.Stored(data).Keys.OrderBy(k => k)));
        }
    }

    public class SmallFileTests : EngineRun, IClassFixture<Xsp>
    {
        public SmallFileTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void AFileOfAFewBytesAndOneOfSomeKilobytesAreRestoredByteForByte()
        {
            string small = Write("report.txt", "tiny"), large = Write("notes.txt", string.Concat(Enumerable.Repeat("some kilobytes ", 400)));
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 2 && Waiting()));
            MachineInfo machine = new MachineInfo();
            machine.bloadMachineInfoFromDisk();
            string to = Home.MakeDir("to", Guid.NewGuid().ToString("N"));
            Run run = new Run(xsp, machine, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            run.List(Run.Item(data, true));
            Assert.True(run.Restore());
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(to, "report.txt")));
            Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Path.Combine(to, "notes.txt")));
        }
    }

    public class PendingRestartTests : EngineRun, IClassFixture<Xsp>
    {
        public PendingRestartTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void FilesPendingWhenTheEngineStopsInAFolderWithCapitalsAreSentAfterItStartsAgain()
        {
            Write("a.txt", "one");
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 1 && Waiting()));
            engine.vPauseBackup();
            string b = Write("My Reports/B.txt", "two");
            Write("My Reports/C.txt", "three");
            Assert.True(Engine.Until(() => engine.lstGetPendingFilesList().Count == 2));
            Assert.True(new Dalvonia.BackupManager.PendingDBManager(Path.Combine(Home.Settings._DalvoniaPaths.DataFolderPath, "pending.db")).IsFilePending(b));
            engine.vAbortbackup();
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 3 && Waiting()), string.Join(",", xsp.Stored(data).Keys));
            Assert.Equal("My Reports/B.txt,My Reports/C.txt,a.txt", string.Join(",", xsp.Stored(data).Keys.OrderBy(k => k, StringComparer.Ordinal)));
        }
    }

    public class QueueItemsTests : EngineRun, IClassFixture<Xsp>
    {
        public QueueItemsTests(Xsp xsp) : base(xsp)
        {
        }

        [Fact]
        public void QueueXmlAddsAFolderWhichIsWatchedAndSentAndTakesARemovedFileOffTheServerAndTheDatabase()
        {
            // The only file, so the last one hashed when the queue removes it.
            string gone = Write("gone.txt", "gone");
            Start();
            Assert.True(Engine.Until(() => xsp.Stored(data).Count == 1 && Waiting()));
            string added = Home.MakeDir("added", Guid.NewGuid().ToString("N"));
            File.WriteAllText(Path.Combine(added, "queued.txt"), "queued");
            File.WriteAllText(Home.Job("Queue.xml"), "<Data><Item type=\"1\" path=\"" + added + "\" /><Item type=\"0\" path=\"" + gone + "\" exclude=\"1\" /></Data>");
            new DataQueueHandler(engine).AddQueueItem();
            File.WriteAllText(Path.Combine(added, "watched.txt"), "watched");
            Assert.True(Engine.Until(() => engine.lstGetPendingFilesList().Count == 2));
            engine.vStartBackupNow();
            Assert.True(Engine.Until(() => xsp.Stored(added).Count == 2 && Waiting()), string.Join(",", xsp.Stored(added).Keys));
            Assert.Empty(xsp.Stored(data));
            Assert.True(CoreStaticMembers.oVersioningManager.IsBackupNeeded(gone));
            // A Queue.xml.tmp left by a stop while it was read keeps a queue with no items where it lies, to be read once.
            File.WriteAllText(Home.Job("Queue.xml.tmp"), "<Data />");
            File.WriteAllText(Home.Job("Queue.xml"), "<Data />");
            Assert.True(System.Threading.Tasks.Task.Run(() => new DataQueueHandler(engine).AddQueueItem()).Wait(30000));
        }
    }

    // What the engine tests share: the environment the engine runs in, the machine activated on the stand-in,
    // waiting for a condition and reading what the stand-in stores.
    public static class Engine
    {
        public static readonly string Config = Path.Combine(Home.Root, "config");

        // The engine reads its job folder under XDG_CONFIG_HOME each time it loads the features, and Mono reads
        // the certificates it trusts there: the tests' config folder gets a copy of the user's.
        public static IDisposable Environment()
        {
            string mono = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), ".mono");
            foreach (string file in Directory.GetFiles(mono, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(Config, ".mono", file.Substring(mono.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
            return Home.Env("XDG_CONFIG_HOME", Config);
        }

        // This machine activated on the stand-in's account, its server address kept in Config.xml, and the
        // account loaded into the settings as the service loads it on start.
        public static void Activate(Xsp xsp)
        {
            Settings s = Home.Settings;
            if (!xsp.Activated || !File.Exists(s._DalvoniaPaths.MachineInfoPath))
            {
                s.LoadConfigXML(null);
                s._Configurations.OnlineServiceURL = xsp.Url;
                ActivationManager a = new ActivationManager();
                a._actionComplete += delegate { };
                a._actionError += delegate { };
                a.Activate(new Dictionary<string, string> { { "Email", Xsp.Email }, { "Password", Xsp.Password }, { "ActType", "0" }, { "Email3", "" }, { "ActCode", "" } });
                s.SetState(Settings.ActivationState.AS_FULLY_ACTIVATED);
                s._Configurations.OnlineServiceURL = xsp.Url;
                s.SaveConfig();
                xsp.Activated = true;
            }
            s.LoadState();
            MachineInfo m = new MachineInfo();
            m.bloadMachineInfoFromDisk();
            s.LoadOnlineSettings(m.AccountEmail, m.AccountPassWord, m.MachineGUID, m.MachineName, m.SystemAccount, m.EncryptionPassWord, "");
        }

        // Changes this machine's record in the stand-in's account.xml (the stand-in reads it on each request).
        public static void Edit(this Xsp xsp, Action<XmlElement> change)
        {
            string account = Directory.GetFiles(xsp.Data, "account.xml", SearchOption.AllDirectories).Single();
            XmlDocument doc = new XmlDocument();
            doc.Load(account);
            change((XmlElement)doc.SelectSingleNode("//Machine[@GUID='" + Home.Settings._OnlineSettings.MachineGUID + "']"));
            doc.Save(account);
        }

        public static bool Until(Func<bool> done, int seconds = 60)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (done())
                    return true;
            return done();
        }

        // The newest stored version of each file of this machine under folder, by its path relative to folder
        // (deleted ones left out).
        public static Dictionary<string, XmlElement> Stored(this Xsp xsp, string folder)
        {
            Dictionary<string, XmlElement> files = new Dictionary<string, XmlElement>();
            string account = Directory.GetFiles(xsp.Data, "account.xml", SearchOption.AllDirectories).FirstOrDefault();
            if (account == null)
                return files;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(account));
            string prefix = folder.Trim('/') + "/";
            foreach (XmlElement f in doc.SelectNodes("//Machine[@GUID='" + Home.Settings._OnlineSettings.MachineGUID + "']/File[not(@Thumb)]"))
                if (f.GetAttribute("Path").TrimStart('/').StartsWith(prefix) && (ulong.Parse(f.GetAttribute("Flag")) & 8) == 0)
                    files[f.GetAttribute("Path").TrimStart('/').Substring(prefix.Length)] = f;
            return files;
        }

        // The text of a stored file, read back from its stored (zipped, encrypted with the machine's encryption
        // password when it has one) bytes as the restore reads them.
        public static string Restore(Xsp xsp, XmlElement file)
        {
            string blob = Directory.GetFiles(xsp.Data, file.GetAttribute("Blob"), SearchOption.AllDirectories).Single();
            return System.Text.Encoding.UTF8.GetString(Unzip(File.OpenRead(blob), Home.Settings._OnlineSettings.EncryptionPassword ?? ""));
        }

        // The bytes of the one entry of a zip.
        public static byte[] Unzip(Stream stream, string password)
        {
            using (stream)
            using (ZipReader zip = new ZipReader(stream, password))
            using (MemoryStream text = new MemoryStream())
            {
                zip.ReadItemLocalHeader();
                byte[] buffer = new byte[4096];
                for (int n; (n = zip.ReadItemData(buffer, 0, buffer.Length)) > 0;)
                    text.Write(buffer, 0, n);
                return text.ToArray();
            }
        }
    }
}
