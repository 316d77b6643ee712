using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia.Tests
{
    // The one Settings of the process, built as the programs build it but with its job folder under a
    // config folder of the tests' own (XDG_CONFIG_HOME while it is built), and the folders a test makes.
    public static class Home
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dalvonia-" + Guid.NewGuid().ToString("N"));
        public static readonly Settings Settings = Build();

        private static Settings Build()
        {
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { if (Directory.Exists(Root)) Directory.Delete(Root, true); };
            using (Env("XDG_CONFIG_HOME", Path.Combine(Root, "config")))
                return Settings.GetInstance();
        }

        public static string Job(string name)
        {
            return Path.Combine(Settings._DalvoniaPaths.JobFolder, name);
        }

        public static string MakeFile(string path, int size = 4)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        public static string MakeDir(params string[] parts)
        {
            return Directory.CreateDirectory(Path.Combine(Root, Path.Combine(parts))).FullName;
        }

        // Sets environment variables (name, value, name, value ...) until disposed.
        public static IDisposable Env(params string[] pairs)
        {
            Dictionary<string, string> old = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                old[pairs[i]] = Environment.GetEnvironmentVariable(pairs[i]);
                Environment.SetEnvironmentVariable(pairs[i], pairs[i + 1]);
            }
            return new Restore(old);
        }

        private class Restore : IDisposable
        {
            private readonly Dictionary<string, string> old;

            public Restore(Dictionary<string, string> old)
            {
                this.old = old;
            }

            public void Dispose()
            {
                foreach (KeyValuePair<string, string> pair in old)
                    Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            }
        }

        // Removes the activation and account files a test wrote, so the next test starts unactivated.
        public static void Unactivate()
        {
            foreach (string path in new[] { Settings._DalvoniaPaths.MachineInfoPath, Settings._DalvoniaPaths.TempCredentialsPath, Settings._DalvoniaPaths.UserInfoPath })
                File.Delete(path);
        }

        // Writes MachineInfo.xml as the activation writes it.
        public static void MachineInfo(string path, int state, bool hasPolicy)
        {
            Settings.SaveSecureFile(path, Settings._MK, "<MachineInfo><IsHasPolicy>" + (hasPolicy ? 1 : 0) + "</IsHasPolicy><State>" + state +
                "</State><MachineGUID>g</MachineGUID><AccountPassWord>p</AccountPassWord><AccountEmail>a@b.c</AccountEmail></MachineInfo>");
        }
    }
}
