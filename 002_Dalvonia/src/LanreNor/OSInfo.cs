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
    }
}
