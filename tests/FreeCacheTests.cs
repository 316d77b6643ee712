using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dalvonia.Tests
{
    // FreeCache.exe run as the installer runs it: mono FreeCache.exe <switch>, with the branding file
    // where the installer puts it and HOME pointing at a user of a users' folder the test makes.
    public class FreeCacheTests : IDisposable
    {
        private readonly string users = Path.Combine(Path.GetTempPath(), "fc-users-" + Guid.NewGuid().ToString("N"));
        private readonly string root = Path.GetPathRoot(Path.GetTempPath());

        public FreeCacheTests()
        {
            Directory.CreateDirectory(Path.Combine(users, "me"));
            string brandFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CloudBackup", "Dalvonia");
            Directory.CreateDirectory(brandFolder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gbrd.genc"), Path.Combine(brandFolder, "gbrd.genc"), true);
        }

        public void Dispose()
        {
            Directory.Delete(users, true);
            foreach (string name in new[] { "_DalvoniaCache", "_Dalvonia IntelligentCache", "_SeldaBexCache" })
                if (Directory.Exists(Path.Combine(root, name)))
                    Directory.Delete(Path.Combine(root, name), true);
        }

        private void Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FreeCache.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = Path.Combine(users, "me");
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
            }
        }

        private static string MakeFile(params string[] parts)
        {
            string path = Path.Combine(parts);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "data");
            return path;
        }

        private string AppData(string user, params string[] parts)
        {
            return Path.Combine(Path.Combine(users, user, "AppData", "Roaming"), Path.Combine(parts));
        }

        [Fact]
        public void NoSwitchWritesTheLogAndEnds()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "FreeCacheLog.txt");
            File.Delete(log);
            Run();
            Assert.Contains("Start Free Cache", File.ReadAllText(log));
        }

        [Fact]
        public void ClrDeletesTheCacheFolderOfEachFixedDrive()
        {
            MakeFile(root, "_DalvoniaCache", "acc", "BackupCache", "a.bin");
            Run("-clr");
            Assert.False(Directory.Exists(Path.Combine(root, "_DalvoniaCache")));
        }

        [Fact]
        public void MvintMovesTheIntelligentCacheIntoTheCacheFolder()
        {
            MakeFile(root, "_Dalvonia IntelligentCache", "acc", "a.bin");
            Run("-mvint");
            Assert.True(File.Exists(Path.Combine(root, "_DalvoniaCache", "acc", "a.bin")));
            Assert.False(Directory.Exists(Path.Combine(root, "_Dalvonia IntelligentCache")));
        }

        [Fact]
        public void MvbmMovesTheOldCacheIntoTheCacheFolder()
        {
            MakeFile(root, "_SeldaBexCache", "acc", "a.bin");
            Run("-mvbm");
            Assert.True(File.Exists(Path.Combine(root, "_DalvoniaCache", "acc", "a.bin")));
            Assert.False(Directory.Exists(Path.Combine(root, "_SeldaBexCache")));
        }

        [Fact]
        public void MvintappdMovesEachUsersIntelligentJobToTheProductName()
        {
            MakeFile(AppData("other", "Zenmevio", "Dalvonia Intelligent", "Jobs", "job.xml"));
            Run("-mvintappd");
            Assert.True(File.Exists(AppData("other", "Zenmevio", "Dalvonia", "Jobs", "job.xml")));
            Assert.False(Directory.Exists(AppData("other", "Zenmevio", "Dalvonia Intelligent")));
        }

        [Fact]
        public void MvbmappdMovesEachUsersOldJobToTheBrand()
        {
            MakeFile(AppData("other", "Zenmevio", "SeldaBex", "Jobs", "job.xml"));
            Run("-mvbmappd");
            Assert.True(File.Exists(AppData("other", "Zenmevio", "Dalvonia", "Jobs", "job.xml")));
            Assert.False(Directory.Exists(AppData("other", "Zenmevio", "SeldaBex")));
        }

        [Fact]
        public void RmappdRemovesTheBrandFolderOfEveryUser()
        {
            MakeFile(AppData("me", "Zenmevio", "Dalvonia", "a.xml"));
            MakeFile(AppData("other", "Zenmevio", "Dalvonia", "a.xml"));
            Run("-rmappd");
            Assert.False(Directory.Exists(AppData("me", "Zenmevio", "Dalvonia")));
            Assert.False(Directory.Exists(AppData("other", "Zenmevio", "Dalvonia")));
            Assert.True(Directory.Exists(AppData("other", "Zenmevio")));
        }

        [Fact]
        public void CofEmptiesTheCacheFoldersOfEachAccountAndOfTheJob()
        {
            string cached = MakeFile(root, "_DalvoniaCache", "acc", "DeDupTemp", "sub", "a.bin");
            string kept = MakeFile(root, "_DalvoniaCache", "acc", "Other", "a.bin");
            string jobCached = MakeFile(users, "me", ".config", "Zenmevio", "Dalvonia", "Jobs", "default", "Data", "ThumbsCache", "t.jpg");
            Run("-cof");
            Assert.False(File.Exists(cached));
            Assert.False(File.Exists(jobCached));
            Assert.True(Directory.Exists(Path.Combine(root, "_DalvoniaCache", "acc", "DeDupTemp")));
            Assert.True(File.Exists(kept));
        }
    }
}
