using System;
using System.Collections.Generic;
using System.IO;

namespace LanreNor
{
    // The drives attached when the object is made, and whether a drive may be scanned and its
    // missing files taken as deleted. A drive not attached is neither. A removable drive whose
    // volume cannot be identified is scanned but its missing files are not purged, since another
    // disk may sit at the same place.
    public class AttachedDrives
    {
        private readonly Dictionary<string, DriveInfo> _drives = new Dictionary<string, DriveInfo>(StringComparer.OrdinalIgnoreCase);

        public AttachedDrives()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady)
                        _drives[PathHelper.AddBS(drive.RootDirectory.FullName)] = drive;
                }
                catch (Exception)
                {
                }
            }
        }

        public void bShouldDeletedOrScanFromUSB(string sDriveRoot, string sVolumeID, out bool bShouldDelete, out bool bShouldScan)
        {
            DriveInfo drive;
            if (string.IsNullOrEmpty(sDriveRoot) || !_drives.TryGetValue(PathHelper.AddBS(sDriveRoot), out drive))
            {
                bShouldDelete = false;
                bShouldScan = false;
                return;
            }
            bShouldScan = true;
            bShouldDelete = drive.DriveType != DriveType.Removable || !string.IsNullOrEmpty(sVolumeID);
        }
    }
}
