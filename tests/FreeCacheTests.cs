using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dalvonia.Tests
{
    // FreeCache.exe run as the installer runs it: mono FreeCache.exe <switch>.
    public class FreeCacheTests
    {
        private static string Run(string home, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FreeCache.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (home != null)
                start.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        [Fact]
        public void NoSwitchWritesTheLogAndEnds()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "FreeCacheLog.txt");
            File.Delete(log);
            Run(null);
            Assert.Contains("Start Free Cache", File.ReadAllText(log));
        }
    }
}
