using System;

namespace LanreNor
{
    // What operating system the engine runs on.
    public static class OSInfo
    {
        public static bool IsWin10
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10; }
        }

        // The operating system's name and version, as the activation requests report it.
        public static string Name
        {
            get { return Environment.OSVersion.VersionString; }
        }

        public static int Bits
        {
            get { return Environment.Is64BitOperatingSystem ? 64 : 32; }
        }
    }
}
