using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using LanreNor;
using Xunit;
using ZetaLongPaths;
using Rule = Dalvonia.Scanner.GlobalRuleObj;

namespace Dalvonia.Tests
{
    // The scanner as the data selection scanner manager drives it, drive detection, hashing and the LanreNor events.
    public class ScannerTests
    {
        private readonly string root = Home.MakeDir("scan", Guid.NewGuid().ToString("N"));
        private Dictionary<string, string> last;
        private long realSize;

        // a.txt 5, b.jpg 10, .h.jpg 3 (hidden), sub/c.jpg 20, skip/d.jpg 7, big/e.jpg 100, big/f.jpg 30 bytes
        public ScannerTests()
        {
            Assert.NotNull(Home.Settings);
            foreach (var file in new Dictionary<string, int> { { "a.txt", 5 }, { "b.jpg", 10 }, { ".h.jpg", 3 }, { "sub/c.jpg", 20 }, { "skip/d.jpg", 7 }, { "big/e.jpg", 100 }, { "big/f.jpg", 30 } })
                Home.MakeFile(Path.Combine(root, file.Key), file.Value);
        }

        private static Scanner.ScanOptions Options(string include, string exclude, params Rule[] rules)
        {
            Scanner.ScanOptions options = new Scanner.ScanOptions();
            options.CreateFileFilters(include, exclude);
            options.AddGlobalRules(rules.ToList());
            return options;
        }

        private static Rule Folder(string path, Scanner.MaskType type = Scanner.MaskType.MaskExclude)
        {
            return new Rule { Path = path, RuleType = Scanner.ExcludeRule.Folder, maskType = type };
        }

        private Scanner NewScanner()
        {
            Scanner scanner = new Scanner();
            scanner._actionProgress += (code, values) => last = new Dictionary<string, string>(values);
            return scanner;
        }

        // Returns the size to back up and the number of files, as the last progress reports them.
        private long Scan(Scanner.ScanOptions options, out int files, Scanner scanner = null)
        {
            long size = 0;
            int count = 0, conflicts = 0;
            realSize = 0;
            (scanner ?? NewScanner()).SearchDirectory(DataSelectionType.Photos, new ZlpDirectoryInfo(root), ref size, ref realSize, ref count, ref conflicts, options);
            files = count;
            Assert.Equal(size.ToString(), last["Size"]);
            Assert.Equal(count.ToString(), last["CountPlusOneInstant"]);
            return size;
        }

        [Fact]
        public void ScanCountsTheFilesToBackUpUnderTheRules()
        {
            Scanner.InitFilesList();
            Scanner.ScanOptions options = Options("*.jpg", null, Folder(Path.Combine(root, "skip")));
            options.m_bSkipHidden = true;
            int files;
            Assert.Equal(160, Scan(options, out files));
            Assert.Equal(4, files);
            Assert.Equal(DataSelectionType.Photos, Enum.Parse(typeof(DataSelectionType), last["Type"]));
            // With the folder's rule removed, its file counts again.
            Scanner.InitFilesList();
            options.RemoveExcludedPath(Path.Combine(root, "skip"), Scanner.ExcludeRule.Folder);
            Assert.Equal(167, Scan(options, out files));
            Scanner.InitFilesList();
            Assert.Equal(175, Scan(Options("*.*", null), out files));
        }

        [Fact]
        public void ExcludeMasksDropExtensionsAndFileNamesWhileHiddenFilesCountUnlessSkipped()
        {
            Scanner.InitFilesList();
            int files;
            Assert.Equal(160, Scan(Options(null, "*.TXT; b.jpg"), out files));
            Assert.Equal(5, files);
            Scanner.InitFilesList();
            Scanner.ScanOptions topOnly = Options("*.jpg;*.txt", null);
            topOnly.m_bIncludeSub = false;
            topOnly.m_bSkipHidden = true;
            Assert.Equal(15, Scan(topOnly, out files));
        }

        [Fact]
        public void FolderRuleWithAnIncludeMaskKeepsOnlyItsExtensionsBelowIt()
        {
            Scanner.InitFilesList();
            Rule onlyText = Folder(root, Scanner.MaskType.MaskInclude);
            onlyText.UpdateMask("*.txt", false);
            int files;
            Assert.Equal(5, Scan(Options(null, null, onlyText), out files));
            Assert.Equal(1, files);
            Scanner.InitFilesList();
            onlyText.UpdateMask("*.*", false);
            Assert.Equal(175, Scan(Options(null, null, onlyText), out files));
        }

        [Fact]
        public void RegexRuleFromWildcardsExcludesTheFilesItMatches()
        {
            string regex = RegexMaker.ConvertWildCardsToRegEx("*.JPG;");
            Assert.Equal(@"(?i:.*\.jpg$)", regex);
            Assert.Matches(regex, "/x/Song.jpg");
            Assert.DoesNotMatch(regex, "/x/a.jpg.bak");
            Assert.Matches(RegexMaker.ConvertWildCardsToRegEx("*.*"), "README");
            Assert.Matches(RegexMaker.ConvertWildCardsToRegEx("*.txt; *.png"), "/x/b.png");
            string unused;
            Assert.False(RegexMaker.MakeRegEx("", out unused));

            Scanner.InitFilesList();
            Rule noJpg = Folder(Path.Combine(root, "big"));
            noJpg.UpdateMask(regex, true);
            int files;
            Assert.Equal(45, Scan(Options(null, null, noJpg), out files));
            // A second rule on a folder whose mask does not compile leaves the first rule's mask in force.
            Scanner.InitFilesList();
            Rule noJpgHere = Folder(root), broken = Folder(root);
            noJpgHere.UpdateMask(regex, true);
            broken.UpdateMask("(", true);
            Assert.Equal(5, Scan(Options(null, null, noJpgHere, broken), out files));
        }

        [Fact]
        public void SizeAndDateRulesExcludeLargeAndOldFilesOfTheirFolder()
        {
            File.SetLastWriteTime(Path.Combine(root, "sub", "c.jpg"), new DateTime(2000, 1, 1));
            Rule small = Folder(Path.Combine(root, "big"));
            small.SizeRule = 50;
            Rule recent = Folder(Path.Combine(root, "sub"));
            recent.TimeRule = DateTime.Now.AddDays(-1);
            Scanner.InitFilesList();
            int files;
            Assert.Equal(55, Scan(Options(null, null, small, recent), out files));
            Assert.Equal(5, files);
        }

        [Fact]
        public void FilesAlreadyScannedOrUnchangedSinceTheBackupAreNotCountedAgain()
        {
            Scanner.InitFilesList();
            Scanner scanner = NewScanner();
            int files;
            Assert.Equal(175, Scan(Options(null, null), out files, scanner));
            Assert.Equal(0, Scan(Options(null, null), out files, scanner));
            bool cold = false;
            Assert.True(Scanner.IsFileScanned(Path.Combine(root, "a.txt"), DataSelectionType.Desktop, false, ref cold, false));

            Scanner.InitFilesList();
            string b = Path.Combine(root, "b.jpg");
            scanner.BLExts = new List<string>();
            scanner.m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo>
            {
                { HashGenerator.sComputeHashForString(b), new VersioningInfo { m_ModDate = File.GetLastWriteTime(b).ToUniversalTime(), m_llSize = 10 } }
            };
            Assert.Equal(165, Scan(Options(null, null), out files, scanner));
            Assert.Equal(6, files);
            Assert.Equal(175, realSize);
        }

        [Fact]
        public void SingleFileInclusionAppliesTheSameFilters()
        {
            Scanner.InitFilesList();
            Scanner scanner = NewScanner();
            Scanner.ScanOptions options = Options("*.jpg", null);
            long size = 0, real = 0;
            int files = 0, conflicts = 0;
            scanner.CheckFileInclusion(DataSelectionType.Photos, Path.Combine(root, "a.txt"), ref size, ref real, ref files, ref conflicts, options);
            scanner.CheckFileInclusion(DataSelectionType.Photos, Path.Combine(root, "big", "e.jpg"), ref size, ref real, ref files, ref conflicts, options);
            Assert.Equal(100, size);
            Assert.Equal(1, files);
            // The all-files mask takes every file, and a file unchanged since its backup adds to the real size alone.
            string kept = Home.MakeFile(Path.Combine(root, "sub", "Kept.jpg"), 20);
            scanner.m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo> { { HashGenerator.sComputeHashForString(kept), new VersioningInfo { m_ModDate = File.GetLastWriteTime(kept).ToUniversalTime() } } };
            scanner.CheckFileInclusion(DataSelectionType.Photos, Path.Combine(root, "a.txt"), ref size, ref real, ref files, ref conflicts, Options("*.*", null));
            scanner.CheckFileInclusion(DataSelectionType.Photos, kept, ref size, ref real, ref files, ref conflicts, Options("*.*", null));
            Assert.Equal(105, size);
            Assert.Equal(125, real);
        }

        [Fact]
        public void DrivesOfThisMachineAreDetectedWithoutWmi()
        {
            List<string> fixedDrives = LocalDrivesDetection.GetFixedDrives().Select(d => d.Name).ToList();
            Assert.Equal(DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Select(d => d.Name), fixedDrives);
            Assert.All(LocalDrivesDetection.GetNetworkAndRemovableDrives(), d => Assert.Contains(d.DriveType, new[] { DriveType.Removable, DriveType.Network }));
            Assert.Equal(fixedDrives, LocalDrivesDetection.GetLocalDrives().Select(d => d.Name));
            Assert.Empty(LocalDrivesDetection.GetVolumes());
            Assert.Empty(LocalDrivesDetection.GetMappedDrivesWithPaths());

            LocalDrivesEnumHandler.LoadLocalDrivesList(true);
            Assert.Equal(fixedDrives, LocalDrivesEnumHandler.LocalDrivesList.Select(d => d.Name));
            Assert.Equal(fixedDrives.Contains("/"), LocalDrivesEnumHandler.IsDriveLocal(root));
            Assert.Equal(DalvoniaDriveTypes.Local, LocalDrivesEnumHandler.ForceGetDriveType(root));
            Assert.Equal(DalvoniaDriveTypes.Network, LocalDrivesEnumHandler.ForceGetDriveType(@"\\srv\share\a.txt"));
        }

        [Fact]
        public void FileHashIsTheMd5OfItsChunksAndPathHashesIgnoreSeparatorsAndCase()
        {
            byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            string path = Path.Combine(root, "data.bin");
            File.WriteAllBytes(path, data);
            byte[] md5 = MD5.Create().ComputeHash(data);
            HashGenerator whole = new HashGenerator(new MD5CryptoServiceProvider());
            using (FileStream stream = File.OpenRead(path))
                Assert.Equal(md5, whole.byteArrComputeHash(stream));
            Assert.Equal(BitConverter.ToString(md5).Replace("-", "").ToLower(), whole.ToString());
            HashGenerator chunks = new HashGenerator(new MD5CryptoServiceProvider());
            chunks.vComputeSubHash(data.Take(4096).ToArray(), 4096, false);
            chunks.vComputeSubHash(data.Skip(4096).ToArray(), data.Length - 4096, true);
            Assert.Equal(md5, chunks.Hash);

            Assert.Equal(HashGenerator.sComputeHashForString(@"C:\Data\a.txt"), HashGenerator.sComputeHashForString("C/Data/a.txt"));
            Assert.NotEqual(HashGenerator.sComputeHashForString("/data/A.txt"), HashGenerator.sComputeHashForString("/data/a.txt"));
            Assert.Equal(HashGenerator.sComputeHashForStringInvariant("/data/A.txt"), HashGenerator.sComputeHashForStringInvariant(@"\data\a.txt"));
            Assert.NotEqual(HashGenerator.uComputeHashForString(@"a\b"), HashGenerator.uComputeHashForString("a/b"));
            Assert.Equal(HashGenerator.uComputeHashForStringInvariant("AB"), HashGenerator.uComputeHashForStringInvariant("ab"));
        }

        [Fact]
        public void WatcherEventsAndProgressCarryWhatTheirCallersGive()
        {
            ZlpFileInfo oldFile = new ZlpFileInfo("/d/a.txt"), newFile = new ZlpFileInfo("/d/b.txt");
            Assert.Equal(EventChangeType.RENAMED, new FileChangeEvent(oldFile, newFile).Event);
            FileChangeEvent modified = new FileChangeEvent(oldFile, EventChangeType.ChangeModifed);
            Assert.True(modified.Event == EventChangeType.ChangeModifed && modified.NewPath == null && !modified.SelectionRootChanged);
            Assert.Equal(EventChangeType.RESTART, new FileChangeEvent(true).Event);
            Assert.Equal(EventChangeType.DELETED, new DeleteChangeEvent(new ZlpDirectoryInfo("/d/x"), new ZlpDirectoryInfo("/d")).Event);
            FileSystemEvent renamed = new FileSystemEvent("/d/a", "/d/b", FileSystemType.UNKNOWN);
            Assert.True(renamed.EventType == EventChangeType.RENAMED && renamed.OldPath == "/d/a" && renamed.Path == "/d/b");
            FileSystemEvent deleted = new FileSystemEvent("/d/a", "/d");
            Assert.True(deleted.EventType == EventChangeType.DELETED && deleted.WatchPath == "/d" && deleted.FileSystemType == FileSystemType.UNKNOWN);

            Assert.Equal(" Uploading: a.txt ... 42.5 % ", new BackupProgressInfo("/d/a.txt", "a.txt", 42.5, BackupProgressState.Uploading, 1).sGenerateProgressString());
            Assert.Equal(" Uploading: a.txt and other 2 files ... 42.5 % ", new BackupProgressInfo("/d/a.txt", "a.txt", 42.5, BackupProgressState.Uploading, 3).sGenerateProgressString());
            Assert.Equal("Waiting for next schedule to Run ... ", new BackupProgressInfo { enumProgressState = BackupProgressState.WaitingForNextScheduleToRun }.sGenerateProgressString());
            BackupStatus status = new BackupStatus(2, ProtectionLevel.Updated, DateTime.MinValue, DateTime.MaxValue, 5, false, 1.5, 1);
            Assert.True(status.nPendingFilesCount == 2 && status.enumCurrentPLevel == ProtectionLevel.Updated && status.skippedFilesCount == 1);
        }
    }
}
