using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;
using OnlineHandlerBase;
using Timeline.Online;
using Xunit;

namespace Dalvonia.Tests
{
    // The stand-in with one activated machine whose files reach it through XSPManager.UploadFile, the engine's
    // upload call, compressed and encrypted on the fly with the machine's custom encryption password.
    public class Backed : IDisposable
    {
        public const string Key = "enc-pw";
        public readonly Xsp Xsp = new Xsp();
        public readonly MachineInfo Machine = new MachineInfo();
        private readonly Settings s = Home.Settings;
        private readonly string key = Home.Settings._OnlineSettings.EncryptionPassword;

        public Backed()
        {
            s.LoadConfigXML(null);
            s._Configurations.OnlineServiceURL = Xsp.Url;
            new ActivationManager().Activate(new Dictionary<string, string> { { "Email", Xsp.Email }, { "Password", Xsp.Password }, { "ActType", "0" }, { "Email3", "" }, { "ActCode", "" } });
            Home.Unactivate();
            s._OnlineSettings.EncryptionPassword = Key;
            Machine.AccountEmail = Xsp.Email;
            Machine.AccountPassWord = Xsp.Password;
            Machine.MachineGUID = s._OnlineSettings.MachineGUID;
        }

        public string Up(string path, FileFlags.FlagsNumbers flags = 0, string source = null)
        {
            XSPManager x = new XSPManager();
            bool done = false;
            x.UploadCompleteInner = (n, ok, c) => done = ok;
            x.ErrorOccurredInner = delegate { };
            x.UploadProgressInner = delegate { };
            x.MachineStatusInfoInner = delegate { };
            x.UserFlagsEventInner = delegate { };
            FileInfo fi = new FileInfo(source ?? path);
            GSFile g = new GSFile { fileSource = Platform.ComputeHashEx(path) + "", sBackupFileSource = fi.FullName, sCallBackPath = fi.FullName, FileName = fi.Name, fileDestination = path,
                fileSize = fi.Length, fileUnCompressedSize = fi.Length, fileData = new byte[0], lModificationDate = fi.LastWriteTimeUtc.ToFileTimeUtc(), lCreationDate = fi.LastWriteTimeUtc.ToFileTimeUtc(),
                nFilesAttributes = (long)fi.Attributes, nFileFlags = (ulong)(flags | FileFlags.FlagsNumbers.Compressed | FileFlags.FlagsNumbers.Encrypted), fileHash = Guid.NewGuid() + "",
                smallThumbHash = "", largeThumbHash = "", exifDataAsXML = "", sCSEGGUID = "", sCSEEncPWD = "" };
            x.UploadFile(Xsp.Url, Machine.AccountEmail, Machine.AccountPassWord, "vm", Machine.MachineGUID, 1 << 20, 65536, g, Machine.MachineGUID, s._OnlineSettings.UserID + "");
            Assert.True(done, "upload of " + path);
            return path;
        }

        // A file of the given text and modification date, backed up.
        public string File(string path, string text, DateTime? modified = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            System.IO.File.SetLastWriteTime(path, modified ?? DateTime.Now.AddMinutes(-10));
            return Up(path);
        }

        public void Dispose()
        {
            s._OnlineSettings.EncryptionPassword = key;
            Xsp.Dispose();
        }
    }

    // A file restore as the restore window runs it (btnRestoreOptionsNext_Click, PopulateFiles,
    // DownloadFeeder, DownloadComplete/CopyComplete/XDeltaComplete).
    public class Run
    {
        public readonly RestoreWorkers W = new RestoreWorkers();
        public readonly Dictionary<string, RestoreErrors> Done = new Dictionary<string, RestoreErrors>();
        private readonly MachineInfo machine;
        private readonly CountdownEvent left = new CountdownEvent(1);

        public Run(Backed b, RestoreOptions.RestoreLocation rl, RestoreOptions.ReplaceOptions ro, string alternative = null, string viewParent = "")
            : this(b.Xsp, b.Machine, rl, ro, alternative, viewParent)
        {
        }

        public Run(Xsp xsp, MachineInfo machine, RestoreOptions.RestoreLocation rl, RestoreOptions.ReplaceOptions ro, string alternative = null, string viewParent = "")
        {
            this.machine = machine;
            W.Options = new RestoreOptions { RL = rl, RO = ro, sAlternativeLocation = alternative, sCurrentViewParentPath = viewParent,
                sDownloadCacheFolder = Home.MakeDir("cache", Guid.NewGuid() + "") + "/" };
            W.SetMachineInfo(machine);
            W.TempServer = xsp.Url;
            W.IsCustomEncrypted = true;
            W.EncryptionPassword = Backed.Key;
            W.eventWorkerCopyComplete += Copied;
            W.eventWorkerXDeltaComplete += (id, ok, err) => Finish(W.GetItemFromDeltaListByID(id).BlockSourceItem, err);
            W.eventWorkerCopyProgress += delegate { };
            W.eventWorkerCopyChunkComplete += delegate { };
        }

        // Lists the selection on the server (ListVersionsForDownload for a date range, else ListFilesForDownload).
        public DalvoniaErrorCodes List(params RestoreWorkers.RestoreItemInfo[] items)
        {
            Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> files = new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();
            files[machine.MachineGUID] = new RestoreWorkers.RestoreMachineItemInfo();
            files[machine.MachineGUID].Items.AddRange(items);
            DalvoniaErrorCodes result = DalvoniaErrorCodes.UnExpectedError;
            if (W.EnableDateRange)
            {
                ListVersionsForDownload l = new ListVersionsForDownload();
                l.eventDownloadListFilesComplete += (c, w) => result = c;
                l.eventDownloadListFilesError += c => result = c;
                l.eventDownloadListFilesProgress += delegate { };
                l.SetSettings(Home.Settings);
                l.GetVersionsList(machine, files, W);
            }
            else
            {
                ListFilesForDownload l = new ListFilesForDownload();
                l.eventDownloadListFilesComplete += (c, w) => result = c;
                l.eventDownloadListFilesError += c => result = c;
                l.eventDownloadListFilesProgress += delegate { };
                l.SetSettings(Home.Settings);
                l.GetFilesList(machine, ref files, W, W.bIsColdStorageRestore);
            }
            W.FilterDeltaList(false);
            return result;
        }

        // A selected item, named as the server and the browse list name it (no leading '/').
        public static RestoreWorkers.RestoreItemInfo Item(string path, bool folder = false, int version = -1)
        {
            return new RestoreWorkers.RestoreItemInfo { Path = path.TrimStart('/'), Folder = folder, Version = version };
        }

        // Downloads and copies the listed files (or the given keys); returns false if they did not all finish.
        public bool Restore(IEnumerable<ulong> keys = null)
        {
            List<RestoreWorkers.DownloadFileInfo> batch = new List<RestoreWorkers.DownloadFileInfo>();
            foreach (ulong id in keys ?? W.GetRestoreListKeys())
            {
                RestoreFileInfoItem item = W.GetItemInRestoreListByID(id);
                RestoreWorkers.DownloadVerificationError error = W.VerifyFileDownload(ref item, false);
                W.AddOrUpdateItemInRestoreList(id, item, true);
                if (error != RestoreWorkers.DownloadVerificationError.Ok)
                {
                    Done[item.FilePath] = RestoreErrors.FileSkipped;
                    continue;
                }
                RestoreWorkers.DownloadFileInfo d = new RestoreWorkers.DownloadFileInfo { sURL = item.DownloadURL, fileID = id, size = item.FileSizeCompressed, sDownloadDestination = W.Options.sDownloadCacheFolder + id };
                item.TempCacheLocation = d.sDownloadDestination;
                if (item.IsBlockFile || item.IsBlockSource)
                {
                    item.TempDeltaRepository = W.Options.sDownloadCacheFolder + "DeltaCache/" + id;
                    RestoreWorkers.DeltaItem delta = W.GetItemFromDeltaListByID(item.IsBlockSource ? id : Platform.ComputeHash(item.FilePath));
                    RestoreFileInfoItem part = item.IsBlockSource ? delta.BlockSourceItem : delta.BLockItem;
                    part.TempDeltaRepository = item.TempDeltaRepository;
                    part.TempCacheLocation = item.TempCacheLocation;
                }
                W.AddOrUpdateItemInRestoreList(id, item, true);
                batch.Add(d);
                if (!item.IsBlockFile || item.IsBlockSource)
                    left.AddCount();
            }
            DownloadHandler handler = new DownloadHandler { IsRestore = true, MultiThreadedDownload = W.MultiThreadedDownload };
            handler.SetSettings(Home.Settings);
            handler.eventDownloadComplete += Downloaded;
            handler.eventDownloadProgress += delegate { };
            Starting?.Invoke(handler);
            handler.DoDownload(machine, batch);
            left.Signal();
            bool all = false;
            for (int i = 0; i < 300 && !(all = left.Wait(100)); i++)
                if (i > 5 && W.GetCopyQueueCount() == 0 && W.GetDeltaQueueCount() == 0 && !W.IsProcessingFiles())
                    break;
            W.AbortWorker();
            return all;
        }

        public Action<DownloadHandler> Starting;

        private void Downloaded(DalvoniaErrorCodes code, ulong id, RestoreErrors error, bool needCopy)
        {
            RestoreFileInfoItem item = W.GetItemInRestoreListByID(id);
            if (needCopy && code == DalvoniaErrorCodes.ReturnSuccess)
                W.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = item });
            else
                Copied(id, false, error);
        }

        private void Copied(ulong id, bool ok, RestoreErrors err)
        {
            RestoreFileInfoItem item = W.GetItemInRestoreListByID(id);
            if (!item.IsBlockFile && !item.IsBlockSource)
            {
                Finish(item, err);
                return;
            }
            RestoreWorkers.DeltaItem delta = W.GetItemFromDeltaListByID(Platform.ComputeHash(item.FilePath));
            lock (delta)
            {
                if (!delta.IsAnyItemFinished)
                {
                    delta.IsAnyItemFinished = true;
                    delta.bIsLinkedItemRestoredSuccessfully = ok;
                }
                else if (delta.bIsLinkedItemRestoredSuccessfully && ok)
                    W.AddItemToDeltaQueue(delta);
                else
                    Finish(item, err);
            }
        }

        private void Finish(RestoreFileInfoItem item, RestoreErrors err)
        {
            lock (Done)
                Done[item.FilePath] = err;
            left.Signal();
        }
    }

    public class RestoreTests : IClassFixture<Backed>
    {
        private readonly Backed b;
        private readonly string data = Home.MakeDir("data", Guid.NewGuid() + "");

        public RestoreTests(Backed b)
        {
            this.b = b;
        }

        private string P(string name)
        {
            return Path.Combine(data, name);
        }

        // The server's name of a file.
        private string S(string name)
        {
            return P(name).TrimStart('/');
        }

        [Fact]
        public void FilesAndFoldersComeBackToTheirOriginalPlaceWithTheirDates()
        {
            DateTime when = new DateTime(2024, 3, 4, 5, 6, 7);
            b.File(P("a.txt"), "alpha", when);
            b.File(P("sub/b.txt"), "beta " + new string('b', 5000));
            File.WriteAllText(P("a.txt"), "changed");
            File.Delete(P("sub/b.txt"));

            Run run = new Run(b, RestoreOptions.RestoreLocation.Original, RestoreOptions.ReplaceOptions.ReplaceExisting);
            run.W.MultiThreadedDownload = true;
            Assert.Equal(DalvoniaErrorCodes.Success, run.List(Run.Item(P("a.txt")), Run.Item(P("sub"), true)));
            Assert.True(run.Restore());

            Assert.Equal("alpha", File.ReadAllText(P("a.txt")));
            Assert.Equal(when, File.GetLastWriteTime(P("a.txt")));
            Assert.Equal("beta " + new string('b', 5000), File.ReadAllText(P("sub/b.txt")));
            Assert.All(run.Done.Values, e => Assert.Equal(RestoreErrors.NoError, e));
        }

        [Theory]
        [InlineData(RestoreOptions.ReplaceOptions.ReplaceExisting, "server", "server")]
        [InlineData(RestoreOptions.ReplaceOptions.NewOnly, "server", "local")]
        [InlineData(RestoreOptions.ReplaceOptions.DoNotReplace, "local", "local")]
        public void AnotherFolderKeepsOrReplacesItsFilesByTheRule(RestoreOptions.ReplaceOptions rule, string older, string newer)
        {
            DateTime backedUp = DateTime.Now.AddDays(-1);
            b.File(P("old.txt"), "server", backedUp);
            b.File(P("new.txt"), "server", backedUp);
            string to = Home.MakeDir("to", Guid.NewGuid() + "");
            Directory.CreateDirectory(Path.Combine(to, Path.GetFileName(data)));
            string oldCopy = Path.Combine(to, Path.GetFileName(data), "old.txt"), newCopy = Path.Combine(to, Path.GetFileName(data), "new.txt");
            File.WriteAllText(oldCopy, "local");
            File.SetLastWriteTime(oldCopy, backedUp.AddDays(-1));
            File.WriteAllText(newCopy, "local");

            Run run = new Run(b, RestoreOptions.RestoreLocation.Alternate, rule, to, Path.GetDirectoryName(data));
            run.List(Run.Item(data, true));
            Assert.True(run.Restore());

            Assert.Equal(older, File.ReadAllText(oldCopy));
            Assert.Equal(newer, File.ReadAllText(newCopy));
        }

        [Fact]
        public void AnOlderVersionAndADeletedFileCanBeRestored()
        {
            b.File(P("v.txt"), "first");
            b.File(P("v.txt"), "second");
            b.File(P("gone.txt"), "deleted on the server");
            XSPManager x = new XSPManager { DeleteMultiFilesCompleteInner = delegate { }, ErrorOccurredInner = delegate { } };
            x.DeleteFiles(b.Machine.AccountEmail, b.Machine.AccountPassWord, b.Xsp.Url, "vm", b.Machine.MachineGUID, new[] { P("gone.txt") }, new[] { "" }, new long[1], new long[1], new long[1], 0);
            string to = Home.MakeDir("to", Guid.NewGuid() + "");

            Run version = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            version.W.IsVersionRestore = true;
            version.List(Run.Item(P("v.txt"), false, 1));
            Assert.True(version.Restore());
            Assert.Equal("first", File.ReadAllText(Path.Combine(to, "v.txt")));

            Run skipDeleted = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            skipDeleted.List(Run.Item(P("gone.txt")));
            Assert.Equal(0, skipDeleted.W.GetRestoreListSize());
            Run deleted = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            deleted.W.bRestoreDeletedFiles = true;
            deleted.List(Run.Item(P("gone.txt")));
            Assert.True(deleted.Restore());
            Assert.Equal("deleted on the server", File.ReadAllText(Path.Combine(to, "gone.txt")));
        }

        [Theory]
        [InlineData(RestoreWorkers.DateRangeOptions.ModificationDate)]
        [InlineData(RestoreWorkers.DateRangeOptions.BackupDate)]
        public void ADateRangeRestoresOnlyTheFilesInIt(RestoreWorkers.DateRangeOptions by)
        {
            b.File(P("2019.txt"), "old", new DateTime(2019, 6, 1));
            b.File(P("now.txt"), "recent");
            string to = Home.MakeDir("to", Guid.NewGuid() + "");

            Run run = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            run.W.EnableDateRange = true;
            run.W.DateRangeOption = by;
            run.W.DateRangeStart = by == RestoreWorkers.DateRangeOptions.ModificationDate ? new DateTime(2020, 1, 1) : DateTime.Today;
            run.W.DateRangeEnd = DateTime.Today;
            run.List(Run.Item(data, true));
            Assert.True(run.Restore());

            Assert.Equal(by == RestoreWorkers.DateRangeOptions.ModificationDate ? new[] { "now.txt" } : new[] { "2019.txt", "now.txt" },
                Directory.GetFiles(to).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void AColdStorageJobIsWrittenListedFetchedAndEnded()
        {
            File.WriteAllText(P("cold.txt"), "frozen");
            b.Up(P("cold.txt"), FileFlags.FlagsNumbers.ColdStorage);
            string to = Home.MakeDir("to", Guid.NewGuid() + "");
            Run run = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            run.W.bIsColdStorageRestore = true;
            Assert.True(run.W.InitCSRestoreJob(true) && run.W.InitCSRestoreDBForWriting());
            run.List(Run.Item("Cold Storage", true));
            Assert.True(run.W.CreateCSRestoreJobXml());
            Assert.True(File.Exists(Path.Combine(Home.Settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml")));
            string job = run.W.sColdStorageJobIDs.Keys.Single();

            ColdStorageListCompleteHandler ready = new ColdStorageListCompleteHandler();
            ready.SetSettings(Home.Settings);
            ready.SetWorker(run.W);
            ready.SetLastReceivedIDs(new Dictionary<string, List<int>>());
            ready.vSendOnlineHandlerRequest(b.Machine, job);
            Assert.Equal(DalvoniaErrorCodes.ERROR_NONE, ready.GetLastError());
            Assert.True(run.Restore(ready.GetSuccessKeys()));
            Assert.Equal("frozen", File.ReadAllText(Path.Combine(to, "cold.txt")));

            List<DalvoniaErrorCodes> ended = new List<DalvoniaErrorCodes>();
            AbortCSJobHandler abort = new AbortCSJobHandler();
            abort.SetSettings(Home.Settings);
            abort.SetWorker(run.W);
            abort.eventAbortCSJobComplete += ended.Add;
            abort.eventAbortCSJobError += ended.Add;
            abort.vSendOnlineHandlerRequest(b.Machine, job, b.Machine.MachineGUID);
            Assert.Equal(DalvoniaErrorCodes.Success, ended.Single());
            ready.vSendOnlineHandlerRequest(b.Machine, job);
            Assert.NotEqual(DalvoniaErrorCodes.ERROR_NONE, ready.GetLastError());
            run.W.ClearWorker();
            Directory.Delete(Home.Settings._DalvoniaPaths.CSRestoreJobPath, true);
        }

        [Fact]
        public void AnAbortedDownloadStopsAndAFailedOneIsReportedAndRetried()
        {
            Random random = new Random(1);
            byte[] big = new byte[6 << 20];
            random.NextBytes(big);
            File.WriteAllBytes(P("big.bin"), big);
            b.Up(P("big.bin"));
            b.File(P("small.txt"), "small");
            string to = Home.MakeDir("to", Guid.NewGuid() + "");

            Run failed = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            failed.List(Run.Item(data, true));
            ulong smallId = Platform.ComputeHash(S("small.txt"));
            RestoreFileInfoItem small = failed.W.GetItemInRestoreListByID(smallId);
            small.DownloadURL += "-missing";
            Assert.True(failed.Restore(new[] { smallId }));
            Assert.Equal(RestoreErrors.OnlineFileNotFound, failed.Done[S("small.txt")]);

            Run aborted = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            aborted.List(Run.Item(P("big.bin")));
            aborted.Starting = h => h.eventDownloadProgress += delegate { h.vDownloadAbort(); };
            Assert.False(aborted.Restore());
            Assert.Empty(aborted.Done);
            Assert.False(File.Exists(Path.Combine(to, "big.bin")));

            // An abort while the file is extracted (AbortWorker's first step, before it stops the copy thread) leaves it
            // failed, and no part of it stays.
            Run abortedCopy = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            abortedCopy.List(Run.Item(P("small.txt")));
            abortedCopy.W.eventWorkerCopyProgress += delegate { abortedCopy.W.GetAbortHandle().Set(); };
            Assert.True(abortedCopy.Restore());
            Assert.Equal(RestoreErrors.FileCopyError, abortedCopy.Done[S("small.txt")]);
            Assert.False(File.Exists(Path.Combine(to, "small.txt")));

            Run retry = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.ReplaceExisting, to, data);
            retry.List(Run.Item(data, true));
            Assert.True(retry.Restore());
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(to, "big.bin")));
        }

        [Fact]
        public void ABlockLevelFileIsItsBasePlusTheRdiffPatch()
        {
            string file = P("block.db"), first = P("block.base");
            File.WriteAllText(file, string.Concat(Enumerable.Range(0, 4000).Select(i => i + ",")));
            File.Copy(file, first);
            DeltaManagers.RSyncManager rsync = new DeltaManagers.RSyncManager();
            string signature, patch;
            Assert.Equal(DeltaManagers.RSyncManager.ErrorCodes.SuccessSignatureCreated, rsync.DoRsync(file, out signature));
            b.Up(file, FileFlags.FlagsNumbers.BlockLevel | FileFlags.FlagsNumbers.BlockSource | FileFlags.FlagsNumbers.RSyncDelta, first);
            File.AppendAllText(file, "changed");
            Assert.Equal(DeltaManagers.RSyncManager.ErrorCodes.Success, rsync.DoRsync(file, out patch));
            b.Up(file, FileFlags.FlagsNumbers.BlockLevel | FileFlags.FlagsNumbers.RSyncDelta, patch);
            string to = Home.MakeDir("to", Guid.NewGuid() + "");

            Run run = new Run(b, RestoreOptions.RestoreLocation.Alternate, RestoreOptions.ReplaceOptions.NewOnly, to, data);
            run.List(Run.Item(file));
            Assert.True(run.Restore());
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(to, "block.db")));
        }

        [Fact]
        public void TheTargetIsCheckedBeforeTheRestore()
        {
            Assert.Equal("/home/ann/a.txt", VerifyRestoreRequirements.GetLocalPathFromRemotePath("home/ann/a.txt"));
            string folder = Path.Combine(data, "new", "deeper");
            VerifyRestoreRequirements verify = new VerifyRestoreRequirements();
            Assert.True(verify.IsLocationAccessible(Path.Combine(folder, "a.txt")));
            Assert.Empty(Directory.GetFiles(folder));
            File.WriteAllText(Path.Combine(folder, "dummy.txt"), "the user's");
            Assert.True(verify.IsLocationAccessible(Path.Combine(folder, "b.txt"), false));
            Assert.Equal("the user's", File.ReadAllText(Path.Combine(folder, "dummy.txt")));
            File.WriteAllText(P("file"), "");
            Assert.False(verify.IsLocationAccessible(Path.Combine(P("file"), "a.txt")));
            Assert.False(verify.IsLocationAccessible("relative/a.txt"));
        }
    }
}

namespace Dalvonia.Tests
{
    // The rules the restore jobs rest on.
    public class RestoreRuleTests
    {
        private readonly string dir = Home.MakeDir("rules", Guid.NewGuid() + "");

        public RestoreRuleTests()
        {
            DalvoniaBackupManager.InitLogAndSettings();
        }

        private RestoreFileInfoItem Item(string path, ulong size = 5)
        {
            return new RestoreFileInfoItem(false) { FilePath = path, FileSizeFlat = size, FileSizeCompressed = size, ModDate = new DateTime(2024, 1, 2, 3, 4, 5) };
        }

        private RestoreOptions To(RestoreOptions.ReplaceOptions rule = RestoreOptions.ReplaceOptions.ReplaceExisting, string parent = "data")
        {
            return new RestoreOptions { RL = RestoreOptions.RestoreLocation.Alternate, RO = rule, sAlternativeLocation = dir, sCurrentViewParentPath = parent };
        }

        // Local file: none (null) or hours newer than the backed-up one.
        [Theory]
        [InlineData(RestoreOptions.ReplaceOptions.ReplaceExisting, null, true)]
        [InlineData(RestoreOptions.ReplaceOptions.ReplaceExisting, 1, true)]
        [InlineData(RestoreOptions.ReplaceOptions.NewOnly, null, true)]
        [InlineData(RestoreOptions.ReplaceOptions.NewOnly, -1, true)]
        [InlineData(RestoreOptions.ReplaceOptions.NewOnly, 0, false)]
        [InlineData(RestoreOptions.ReplaceOptions.NewOnly, 1, false)]
        [InlineData(RestoreOptions.ReplaceOptions.DoNotReplace, null, true)]
        [InlineData(RestoreOptions.ReplaceOptions.DoNotReplace, -1, false)]
        public void AFileIsDownloadedOnlyWhenItsReplaceRuleAsksForIt(RestoreOptions.ReplaceOptions rule, int? localHoursNewer, bool download)
        {
            RestoreFileInfoItem item = Item("data/a.txt");
            string local = Path.Combine(dir, "a.txt");
            if (localHoursNewer != null)
            {
                File.WriteAllText(local, "local");
                File.SetLastWriteTime(local, item.ModDate.AddHours(localHoursNewer.Value));
            }
            bool failed = false;
            Assert.Equal(download, new VerifyRestoreRequirements().IsNeedDownloadItem(ref item, To(rule), ref failed));
            Assert.False(failed);
            Assert.Equal(local, item.RestoreLocation);
        }

        [Fact]
        public void AnEmptyFileIsMadeInPlaceWithoutADownload()
        {
            RestoreFileInfoItem item = Item("data/empty.txt", 0);
            bool failed = false;
            Assert.False(new VerifyRestoreRequirements().IsNeedDownloadItem(ref item, To(), ref failed));
            Assert.Equal(0, new FileInfo(Path.Combine(dir, "empty.txt")).Length);
            Assert.Equal(item.ModDate, File.GetLastWriteTime(Path.Combine(dir, "empty.txt")));
            // A file of that name kept by the replace rule keeps its content.
            File.WriteAllText(Path.Combine(dir, "kept.txt"), "local");
            item = Item("data/kept.txt", 0);
            Assert.False(new VerifyRestoreRequirements().IsNeedDownloadItem(ref item, To(RestoreOptions.ReplaceOptions.DoNotReplace), ref failed));
            Assert.Equal("local", File.ReadAllText(Path.Combine(dir, "kept.txt")));
        }

        [Fact]
        public void TheDownloadCheckNamesWhyAFileIsNotDownloaded()
        {
            RestoreWorkers w = new RestoreWorkers { Options = To(RestoreOptions.ReplaceOptions.DoNotReplace) };
            RestoreFileInfoItem corrupted = new RestoreFileInfoItem(false), blocked = Item("data/x/a.txt"), there = Item("data/b.txt");
            File.WriteAllText(Path.Combine(dir, "x"), "a file where a folder should be");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "there");
            Assert.Equal(RestoreWorkers.DownloadVerificationError.ItemCorrupted, w.VerifyFileDownload(ref corrupted));
            Assert.Equal(RestoreWorkers.DownloadVerificationError.InvalidPath, w.VerifyFileDownload(ref blocked));
            Assert.Equal(RestoreWorkers.DownloadVerificationError.AlreadyValid, w.VerifyFileDownload(ref there));
            w.AbortWorker();
        }

        [Theory]
        [InlineData("home/ann/docs/a.txt", RestoreOptions.RestoreLocation.Original, "", "/home/ann/docs/a.txt")]
        [InlineData("home/ann/docs/a.txt", RestoreOptions.RestoreLocation.Alternate, "home/ann", "docs/a.txt")]
        [InlineData("home/ann/docs/a.txt", RestoreOptions.RestoreLocation.Alternate, "Cold Storage/home/ann", "docs/a.txt")]
        [InlineData("home/ann/docs/a:b?.txt", RestoreOptions.RestoreLocation.Alternate, "home/ann", "docs/a_b_.txt")]
        [InlineData("home/ann/docs/a.txt", RestoreOptions.RestoreLocation.Alternate, "home/ann/docs/a.txt", null)]
        [InlineData("home/ann/../../etc/a.txt", RestoreOptions.RestoreLocation.Alternate, "home", null)]
        public void ARestoredFileIsPlacedByItsLocationAndTheViewedFolder(string path, RestoreOptions.RestoreLocation where, string viewed, string expected)
        {
            RestoreFileInfoItem item = Item(path);
            RestoreOptions options = To(parent: viewed);
            options.RL = where;
            Assert.Equal(expected != null, VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, options));
            if (expected != null)
                Assert.Equal(where == RestoreOptions.RestoreLocation.Original ? expected : Path.Combine(dir, expected), item.RestoreLocation);
        }

        [Fact]
        public void ATooLongTargetGoesToTheLongPathFolder()
        {
            RestoreFileInfoItem item = Item("data/" + new string('d', CoreStaticMembers.MAX_PATH) + "/a.txt");
            Assert.True(VerifyRestoreRequirements.BuildRestoreDestiantion(ref item, To()));
            Assert.Equal(Path.Combine(dir, CoreStaticMembers.LONG_PATH_FOLDER_NAME, "a.txt"), item.RestoreLocation);
            Assert.True(item.UseLongPathAsDest);
        }

        [Fact]
        public void TwoFilesSentToTheLongPathFolderUnderOneNameAreBothKept()
        {
            RestoreWorkers w = new RestoreWorkers { Options = To() };
            string target = Path.Combine(dir, CoreStaticMembers.LONG_PATH_FOLDER_NAME, "a.txt");
            CountdownEvent copied = new CountdownEvent(2);
            w.eventWorkerCopyComplete += delegate { copied.Signal(); };
            w.eventWorkerCopyProgress += delegate { };
            foreach (string text in new[] { "first", "second" })
            {
                RestoreFileInfoItem item = Item("data/" + text + "/a.txt", (ulong)text.Length);
                item.TempCacheLocation = Path.Combine(dir, text);
                File.WriteAllText(item.TempCacheLocation, text);
                item.RestoreLocation = target;
                item.UseLongPathAsDest = true;
                w.AddOrUpdateItemInRestoreList(Platform.ComputeHash(item.FilePath), item);
                w.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = item });
            }
            Assert.True(copied.Wait(10000));
            w.AbortWorker();
            Assert.Equal(new[] { "first", "second" }, Directory.GetFiles(Path.GetDirectoryName(target)).Select(File.ReadAllText).OrderBy(t => t));
        }

        // The chunks of a ranged file are written into one temporary file at their ranges, which becomes the file.
        [Fact]
        public void TheChunksOfARangedFileMakeItWhole()
        {
            RestoreWorkers w = new RestoreWorkers { Options = To() };
            List<bool> results = new List<bool>();
            CountdownEvent copied = new CountdownEvent(2);
            w.eventWorkerCopyComplete += (id, ok, err) => { lock (results) results.Add(ok); copied.Signal(); };
            w.eventWorkerCopyProgress += delegate { };
            w.eventWorkerCopyChunkComplete += delegate { };
            // A ranged file that cannot take its place, where a folder of its name stands, fails, once.
            RestoreFileInfoItem blocked = Item("data/blocked.txt");
            blocked.IsRangedFile = true;
            blocked.RestoreLocation = Path.Combine(dir, "blocked.txt");
            Directory.CreateDirectory(Path.Combine(blocked.RestoreLocation, "in"));
            w.AddOrUpdateItemInRestoreList(Platform.ComputeHash(blocked.FilePath), blocked);
            File.WriteAllText(Path.Combine(dir, "blocked"), "hello");
            w.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = blocked, IsRanged = true, ChunkLocation = Path.Combine(dir, "blocked"), RangeEnd = 4, RangeOffsetId = 100 });
            RestoreFileInfoItem item = Item("data/ranged.txt", 10);
            item.IsRangedFile = true;
            item.RestoreLocation = Path.Combine(dir, "ranged.txt");
            w.AddOrUpdateItemInRestoreList(Platform.ComputeHash(item.FilePath), item);
            foreach (string chunk in new[] { "hello", "world" })
            {
                string at = Path.Combine(dir, "chunks", chunk);
                Directory.CreateDirectory(Path.GetDirectoryName(at));
                File.WriteAllText(at, chunk);
                ulong start = chunk == "hello" ? 0UL : 5UL;
                w.AddItemToCopyQueue(new RestoreWorkers.CopyItem { RestoreItem = item, IsRanged = true, ChunkLocation = at, RangeStart = start, RangeEnd = start + 4, RangeOffsetId = start + 1 });
            }
            Assert.True(copied.Wait(60000));
            w.AbortWorker();
            Assert.Equal(new[] { false, true }, results);
            Assert.Equal("helloworld", File.ReadAllText(item.RestoreLocation));
        }

        [Fact]
        public void ADateRangeCoversWholeDaysUnlessTheDatesAreExplicit()
        {
            RestoreWorkers w = new RestoreWorkers { DateRangeStart = new DateTime(2024, 5, 1, 15, 0, 0), DateRangeEnd = new DateTime(2024, 5, 3, 9, 0, 0) };
            Assert.Equal(new DateTime(2024, 5, 1), w.DateRangeStart);
            Assert.Equal(new DateTime(2024, 5, 4), w.DateRangeEnd);
            w.UseExplicitDates = true;
            Assert.Equal(new DateTime(2024, 5, 3, 9, 0, 0), w.DateRangeEnd);
            w.UseExplicitDates = false;
            w.DateRangeEnd = DateTime.MaxValue;
            Assert.Equal(DateTime.MaxValue, w.DateRangeEnd);
            w.AbortWorker();
        }
    }
}
