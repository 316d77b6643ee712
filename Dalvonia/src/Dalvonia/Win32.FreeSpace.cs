using System;
using System.IO;

namespace Dalvonia
{
    public static partial class Win32
    {
        // Free bytes available on the volume that holds the path (a network share mounted here).
        public static ulong GetFreeSpaceFromPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            DriveInfo best = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady)
                    continue;
                string root = drive.RootDirectory.FullName;
                if (fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (best == null || root.Length > best.RootDirectory.FullName.Length))
                    best = drive;
            }
            if (best == null)
                throw new IOException("No volume found for path: " + path);
            return (ulong)best.AvailableFreeSpace;
        }
    }
}
