/*
 * Classifies the machine's drives into fixed local drives, network and removable drives, and
 * external disks by combining System.IO.DriveInfo with WMI queries through System.Management.
 * GetLocalDrives takes the fixed drives from DriveInfo and removes any whose letter matches a disk
 * that GetAvailableDisks reports as USB, external or removable media. GetNonLocalDrives appends
 * those same WMI external disks to the DriveInfo network and removable drives.
 * RemoveParentIdPrefix shortens each disk's PNP id before it is stored. GetMappedDrivesWithPaths
 * reads mapped drives from the current user's registry and fills gaps from WMI. None of the
 * methods keeps state, and most of them catch exceptions, log or ignore them, and return whatever
 * they had gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using LanreNor.Logger;

namespace Dalvonia
{
    public static class LocalDrivesDetection
    {
        /// <summary>
        /// returns the fixed drives on the local system (using drives info class)
        /// </summary>
        /// <returns>IEnumarable of DriveInfo</returns>
        public static IEnumerable<System.IO.DriveInfo> GetFixedDrives()
        {
            DrivesLogger.Instance.WriteLog("Begin enumerating Fixed Drives");
            List<System.IO.DriveInfo> drivesInfo = new List<DriveInfo>();

            foreach ( DriveInfo drive in System.IO.DriveInfo.GetDrives() )
            {
		        try
		        {
		            // IsReady is checked first, so a drive that is not ready is skipped before its
		            // type is read. Exceptions from either property are caught per drive, so one
		            // bad drive does not end the enumeration.
		            if ( !drive.IsReady )
		            {
		              DrivesLogger.Instance.WriteLog(String.Format("Drive {0} is not ready. Skip adding it to fixed drives list", drive.Name));
		              continue;
		            }
		            if ( drive.DriveType != System.IO.DriveType.Fixed )
		            {
		                DrivesLogger.Instance.WriteLog(String.Format("Drive {0} type is not fixed. Skip adding it to fixed drives list", drive.Name));
		                continue;
		            }
		
		            DrivesLogger.Instance.WriteLog(String.Format("Adding Drive {0} to Fixed Drives List", drive.Name));
		            drivesInfo.Add(drive);
		        }
		        catch(Exception ex)
		        {
		            // The drive is left out and the loop continues with the next one.
		            DrivesLogger.Instance.WriteLogException("Exception while checking Fixed Drive: " + drive, ex);
		        }
            }
            
            DrivesLogger.Instance.WriteLog("End enumerating local Drives");
            return drivesInfo;
        }

        /// <summary>
        /// returns the network and removable drives on the local system (using drives info class)
        /// </summary>
        /// <returns>IEnumarable of DriveInfo</returns>
        public static IEnumerable<DriveInfo> GetNetworkAndRemovableDrives()
        {
            // Unlike GetFixedDrives, this does not check IsReady, so a removable drive with no
            // media or a disconnected network drive is still returned.
            List<DriveInfo> drivesInfo = new List<DriveInfo>();
            foreach (DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    // Only the Removable and Network types pass; Fixed, CDRom, Ram and the rest
                    // are dropped. An exception silently leaves that drive out.
                    if ((drive.DriveType != DriveType.Removable) && (drive.DriveType != DriveType.Network))
                    {
                        continue;
                    }
		            drivesInfo.Add(drive);
                }
                catch (Exception)
                {
                }
            }
            return drivesInfo;
        }
        
        /// <summary>
        /// returns the drives mapping on the local system
        /// </summary>
        /// <returns>Dictionary of volume device id to drive letter</returns>
        public static Dictionary<string, string> GetVolumes()
        {
            // Maps the lowercased Win32_Volume DeviceID to the lowercased drive letter. If the
            // query fails, the map is returned empty or partly filled.
            var driveMapping = new Dictionary<string, string>();
            try
            {
                ObjectQuery logicalDriveQuery = new ObjectQuery("select DeviceID, DriveLetter from Win32_Volume");
                ManagementObjectSearcher volumeEnumerator = new ManagementObjectSearcher(logicalDriveQuery);

                foreach (ManagementObject managementObject in volumeEnumerator.Get())
                {
                   try
                   {
                        // If either property is null, ToString throws and the inner catch skips
                        // only that volume. The IsNullOrEmpty check below handles empty strings.
                        if (managementObject != null)
                        {
                            string driveLetter = managementObject["DriveLetter"].ToString();
                            string deviceID = managementObject["DeviceID"].ToString();

                            if (!String.IsNullOrEmpty(driveLetter) && !String.IsNullOrEmpty(deviceID))
                            {
                                // Uses indexer assignment, so a repeated device id overwrites the
                                // earlier entry instead of throwing.
                                driveMapping[deviceID.ToLower()] = driveLetter.ToLower();
                            }
                        }

                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            return driveMapping;
        }

        /// <summary>
        /// Shortens a PNP device id to its parent path plus the last two '&amp;'-separated fields
        /// of its final segment. For USB, external or removable media it also drops the last field.
        /// For example, "USBSTOR\DISK&amp;VEN_A&amp;PROD_B\AA&amp;BB&amp;CC" gives
        /// "USBSTOR\DISK&amp;VEN_A&amp;PROD_B\BB&amp;CC", and for a USB disk
        /// "USBSTOR\DISK&amp;VEN_A&amp;PROD_B\BB". Null or empty input is returned unchanged.
        /// </summary>
        public static string RemoveParentIdPrefix(string pnpDeviceId,string interfaceType,string mediaType)
        {
            if (string.IsNullOrEmpty(pnpDeviceId))
                return pnpDeviceId;

            // An id without a backslash gives -1 here, and Substring then throws
            // ArgumentOutOfRangeException to the caller. pnpId keeps its leading backslash, which
            // the Trim below removes.
            int indexOfLastBackSplash = pnpDeviceId.LastIndexOf("\\", StringComparison.InvariantCulture);
            string parent = pnpDeviceId.Substring(0,indexOfLastBackSplash);
            string pnpId = pnpDeviceId.Substring(indexOfLastBackSplash);

            int oldCounter = 0;
            // Scans right to left counting '&'. At the second one it keeps only the text after it;
            // with fewer than two '&' the segment is kept whole.
            for (int i = pnpId.Length - 1; i >= 0; i--)
            {
                if (pnpId[i]=='&')
                {
                    oldCounter++;
                }
                if (oldCounter==2) // stop on 2 &
                {
                    pnpId = pnpId.Substring(i + 1);
                    break;
                }
            }

            // Trim strips backslashes from both ends of each part, so exactly one separator joins
            // them.
            string newId = string.Format("{0}\\{1}", parent.Trim(new[] { '\\' }), pnpId.Trim(new[] { '\\' }));
            // This is the same case-insensitive USB/external/removable test that GetAvailableDisks
            // uses for External_Only.
            if(string.Compare(interfaceType,"USB",true) == 0 ||
                string.Compare(mediaType,"External hard disk media",true)==0 ||
                string.Compare(mediaType, "Removable media", true) == 0)
            {
                // If newId contains no '&', LastIndexOf returns -1 and Remove throws.
                int indexOfLastUSBStuffSeperator = newId.LastIndexOf('&');
                newId = newId.Remove(indexOfLastUSBStuffSeperator, newId.Length - indexOfLastUSBStuffSeperator);                
            }

            return newId;
        }

        /// <summary>
        /// Walks WMI from each Win32_DiskDrive to its partitions and from each partition to its
        /// logical disks. It then reads the Win32_LogicalDisk row by name to get the letter, free
        /// space, size and volume name. One DiskDrive entry is built per logical disk, so a disk
        /// with two lettered partitions appears twice. query_type then filters the entries by the
        /// USB/external/removable test.
        /// </summary>
        public static IEnumerable<DiskDrive> GetAvailableDisks(DiskDriveQueryType query_type=DiskDriveQueryType.External_Only)
        {
            DrivesLogger.Instance.WriteLog("Begin enumerating USB and External Drives");

            List<DiskDrive> drivesInfo = new List<DiskDrive>();
            try
            {
                ObjectQuery disks = new ObjectQuery("select DeviceID, MediaType,InterfaceType,PNPDeviceID,SerialNumber from Win32_DiskDrive");
                ManagementObjectSearcher diskEnumerator = new ManagementObjectSearcher(disks);

                foreach (ManagementObject managementObject in diskEnumerator.Get())
                {
                    try
                    {
                        // Any failure for this disk is caught at the partition level and logged,
                        // and the next disk is tried.
                        ObjectQuery partitions = new ObjectQuery(string.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass = Win32_DiskDriveToDiskPartition", managementObject["DeviceID"]));
                        ManagementObjectSearcher partitionsQuery = new ManagementObjectSearcher(partitions);

                        foreach (ManagementObject o in partitionsQuery.Get())
                        {
                            if (o != null)
                            {
                                try
                                {
                                    // A failure in this block is logged as "Failed enumerating
                                    // logical Collection" and skips only the remaining logical
                                    // disks of this partition.
                                    ObjectQuery logicalDrives = new ObjectQuery(string.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass= Win32_LogicalDiskToPartition", o["DeviceID"]));
                                    ManagementObjectSearcher logicalDriveQuery = new ManagementObjectSearcher(logicalDrives);

                                    foreach (ManagementObject volume in logicalDriveQuery.Get())
                                    {
                                        if (volume != null)
                                        {

                                            DrivesLogger.Instance.WriteLog("Begin volumeEnumerator: ");
                                            ObjectQuery partitions2 = new ObjectQuery(string.Format("select * from Win32_LogicalDisk where Name='{0}'", volume["Name"]));
                                            ManagementObjectSearcher partitionsQuery2 = new ManagementObjectSearcher(partitions2);
                                            // Only the first row returned for this name is read.
                                            var volumeEnumerator = partitionsQuery2.Get().GetEnumerator();
                                            volumeEnumerator.MoveNext();
                                            DrivesLogger.Instance.WriteLog("End volumeEnumerator: ");

                                            ManagementObject d = (ManagementObject)volumeEnumerator.Current;
                                            DrivesLogger.Instance.WriteLog("After (ManagementObject)volumeEnumerator.Current: ");

                                            // A null d is only logged here. The next read of d
                                            // throws and lands in the catch above, which skips
                                            // this partition's remaining volumes.
                                            if (d==null)
                                            {
                                                DrivesLogger.Instance.WriteLog("First line after volumeEnumerator.Current: volume = NULL");
                                            }

                                            DrivesLogger.Instance.WriteLog("Before disk = new DiskDrive: ");

                                            // A null property makes ToString throw. The unboxing
                                            // casts need Freespace and Size to be boxed UInt64,
                                            // otherwise they throw InvalidCastException. Both
                                            // cases go to the same catch.
                                            DrivesLogger.Instance.WriteLog("MediaType = " + managementObject["MediaType"].ToString());
                                            DrivesLogger.Instance.WriteLog("DeviceID = " + d["DeviceID"].ToString());
                                            DrivesLogger.Instance.WriteLog("Freespace = " + (UInt64)d["Freespace"]);
                                            DrivesLogger.Instance.WriteLog("Size = " + (UInt64)d["Size"]);
                                            DrivesLogger.Instance.WriteLog("InterfaceType = " + managementObject["InterfaceType"].ToString());
                                            DrivesLogger.Instance.WriteLog("PNPDeviceID = " + managementObject["PNPDeviceID"].ToString());
                                            DrivesLogger.Instance.WriteLog("RemoveParentIdPrefix = " + RemoveParentIdPrefix(managementObject["PNPDeviceID"].ToString(), managementObject["InterfaceType"].ToString(), managementObject["MediaType"].ToString()));
                                            DrivesLogger.Instance.WriteLog("SerialNumber = " + managementObject["SerialNumber"].ToString().Trim());

                                            // DriveLetter, the sizes and VolumeName come from the
                                            // logical disk; the other fields come from the
                                            // physical disk.
                                            DiskDrive disk = new DiskDrive
                                            {
                                                MediaType = managementObject["MediaType"].ToString(),
                                                DriveLetter = d["DeviceID"].ToString(),
                                                Freespace = (UInt64)d["Freespace"],
                                                Size = (UInt64)d["Size"],
                                                InterfaceType = managementObject["InterfaceType"].ToString(),
                                                VolumeName = d["VolumeName"].ToString(),
                                                PNPDeviceID = RemoveParentIdPrefix(managementObject["PNPDeviceID"].ToString(),managementObject["InterfaceType"].ToString(),managementObject["MediaType"].ToString()),
                                                SerialNumber = managementObject["SerialNumber"].ToString().Trim()
                                            };

                                          

                                            DrivesLogger.Instance.WriteLog("After disk = new DiskDrive: ");

                                            DrivesLogger.Instance.WriteLog("Found Disk: \nDriveLetter: " + disk.DriveLetter + "\nInterfaceType: " + disk.InterfaceType + "\nMediaType: " + disk.MediaType + "\nPNPDeviceID: " + disk.PNPDeviceID);

                                            // External_Only keeps a disk when its interface is USB
                                            // or its media type is external hard disk media or
                                            // removable media, compared without case.
                                            // Internal_Only keeps the complement, and any other
                                            // query_type keeps every disk.
                                            if (query_type == DiskDriveQueryType.External_Only)
                                            {
                                                if (String.Compare(disk.InterfaceType, "USB", true) == 0 ||
                                                    String.Compare(disk.MediaType, "External hard disk media", true) == 0 ||
                                                    String.Compare(disk.MediaType, "Removable media", true) == 0)
                                                {
                                                    DrivesLogger.Instance.WriteLog("Found External Drive: " + disk.DriveLetter);
                                                    drivesInfo.Add(disk);
                                                }
                                            }
                                            else if (query_type == DiskDriveQueryType.Internal_Only)
                                            {
                                                if (!(String.Compare(disk.InterfaceType, "USB", true) == 0 ||
                                                    String.Compare(disk.MediaType, "External hard disk media", true) == 0 ||
                                                    String.Compare(disk.MediaType, "Removable media", true) == 0))
                                                {
                                                    DrivesLogger.Instance.WriteLog("Found External Drive: " + disk.DriveLetter);
                                                    drivesInfo.Add(disk);
                                                }
                                            }
                                            else
                                            {
                                                DrivesLogger.Instance.WriteLog("Found Drive: " + disk.DriveLetter);
                                                drivesInfo.Add(disk);
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    DrivesLogger.Instance.WriteLogException("Failed enumerating logical Collection", ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DrivesLogger.Instance.WriteLogException("Failed enumerating partitions", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                DrivesLogger.Instance.WriteLogException("Failed enumerating drives", ex);
            }
            DrivesLogger.Instance.WriteLog("End enumerating USB and External Drives");
            return drivesInfo;
        }

        /// <summary>
        /// Appends the WMI external disks to DriveInfo's removable and network drives, which carry
        /// only a letter and a type. Entries are not deduplicated.
        /// </summary>
        public static List<DiskDrive> GetNonLocalDrives()
        {


            // Stays null when no such drive exists; the null checks below rely on this.
            List<DiskDrive> networkAndRemovableDrives = null;
                
            foreach (DriveInfo d in GetNetworkAndRemovableDrives())
            {
                if (networkAndRemovableDrives==null)
                {
                    networkAndRemovableDrives = new List<DiskDrive>();
                }
                DiskDrive dd = new DiskDrive();
                dd.DriveLetter = d.Name;
                // DriveInfo.Name keeps its trailing separator, e.g. "E:\", whereas the
                // GetAvailableDisks entries carry the logical disk's DeviceID.
                dd.type = d.DriveType;
                networkAndRemovableDrives.Add(dd);
            }

            // GetAvailableDisks always returns a list, possibly empty, so this is never null.
            IEnumerable<DiskDrive> externalDrives = GetAvailableDisks(DiskDriveQueryType.External_Only);

            List<DiskDrive> ret= new List<DiskDrive>();
            if (networkAndRemovableDrives == null && externalDrives == null)
            {
                return ret;
            }

            if (networkAndRemovableDrives!=null)
                foreach (var netAndRemovableDrive in networkAndRemovableDrives)
                {
                    ret.Add(netAndRemovableDrive);
                }
            if (externalDrives!=null)
                foreach (var netAndRemovableDrive in externalDrives)
                {
                    ret.Add(netAndRemovableDrive);
                }

            return ret;


        }
        /// <summary>
        /// returns the fixed drives that are not external drives
        /// </summary>
        /// <returns>returns list of drive info</returns>
        public static List<DriveInfo> GetLocalDrives()
        {
            DrivesLogger.Instance.WriteLog("Begin enumerating local Drives");


            // Both sources are enumerated in full on every call, which runs every WMI query in
            // GetAvailableDisks.
            IEnumerable<DriveInfo> fixedDrives = GetFixedDrives();
            IEnumerable<DiskDrive> externalDrives = GetAvailableDisks(DiskDriveQueryType.External_Only);

            List<DriveInfo> ret = new List<DriveInfo>();
            if (fixedDrives == null && externalDrives == null)
                return ret;
            

            foreach (DriveInfo driveInfo in fixedDrives)
            {
                try
                {
                    bool isExternal = false;
                    if (externalDrives != null)
                        foreach (var externalDrive in externalDrives)
                        {
                            // Only the first character of each letter is compared, ignoring case:
                            // an external disk with DriveLetter "E:" excludes the fixed drive
                            // whose root is "e:\". An empty DriveLetter throws here; the exception
                            // is logged and that fixed drive is left out.
                            string driveExternalLetter = externalDrive.DriveLetter[0].ToString();
                            string driveInfoLetter = driveInfo.RootDirectory.FullName[0].ToString();

                            if (String.Compare(driveExternalLetter, driveInfoLetter, true) == 0)
                            {
                                 DrivesLogger.Instance.WriteLog(String.Format("Drive {0} is External", driveInfoLetter));
                                isExternal = true;
                                break;
                            }
                        }

                    if (isExternal)
                        continue;

                    DrivesLogger.Instance.WriteLog(String.Format("Adding Drive {0} to local drives list", driveInfo.Name));
                    ret.Add(driveInfo);
                }
                catch (Exception ex)
                {
                    DrivesLogger.Instance.WriteLogException("Exceptiong determining drive type for drive: " + driveInfo, ex);
                }
            }
            DrivesLogger.Instance.WriteLog("End enumerating local Drives");
            return ret;
        }

        /// <summary>
        /// Returns Map of Mapped drives in the registry: drive name, Remote path
        /// Doesn't return the non mapped drives (even if they are network drives).
        /// </summary>
        /// <returns>Mapped drives with their paths.</returns>
        public static Dictionary<string, string> GetMappedDrivesWithPaths()
        {
            // Keys are lowercased drive roots such as "z:\"; values are the remote paths.
            var drives = new Dictionary<string, string>();

            try
            {
                Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;
                // Each subkey of HKCU\Network is named after a mapped drive letter. When this key
                // is absent, the empty map is returned and WMI is not consulted.
                Microsoft.Win32.RegistryKey network_root = hkcu.OpenSubKey("Network");
                if (network_root == null)
                {
                    return drives;
                }

                string[] subkeys = network_root.GetSubKeyNames();

                foreach (string subkey in subkeys)
                {
                    try
                    {
                        Microsoft.Win32.RegistryKey network_current = network_root.OpenSubKey(subkey);
                        if (network_current != null)
                        {
                            // Strips the parent key's full name to leave the subkey's own name, so
                            // "HKEY_CURRENT_USER\Network\Z" becomes "z:\".
                            String drive = network_current.Name.Replace(network_root.Name + "\\", "").ToLower() + ":\\";
                            // A missing RemotePath value makes ToString throw, and the per-subkey
                            // catch skips that drive.
                            String remotePath = network_current.GetValue("RemotePath").ToString();

                            if (String.IsNullOrEmpty(remotePath))
                            {
                                continue;
                            }

                            drives[drive] = remotePath;
                            try
                            {
                                network_current.Close();
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Registry entries take precedence; WMI adds only drive roots that are not already
                // present.
                foreach(var item in GetMappedDrivesWMI())
                {
                    if (!drives.ContainsKey(item.Key))
                    {
                        drives.Add(item.Key, item.Value);
                    }
                }
                
            }
            catch (Exception)
            {
            }


            return drives;
        }

        /// <summary>
        /// Builds keys in the same format as the registry path: a WMI name "Z:" becomes "z:\".
        /// </summary>
        private static Dictionary<string, string> GetMappedDrivesWMI()
        {
            var retVal = new Dictionary<string, string>();
            try
            {
                ObjectQuery logicalDriveQuery = new ObjectQuery("select name, providername from Win32_MappedLogicalDisk");
                ManagementObjectSearcher logicalDriveEnumerator = new ManagementObjectSearcher(logicalDriveQuery);

                foreach (ManagementObject managementObject in logicalDriveEnumerator.Get())
                {
                    try {
                        var driveName = managementObject["name"].ToString().ToLower().Replace(":", ":\\");
                        var remotePath = managementObject["providername"].ToString();
                        // Add throws on a repeated name and the catch swallows it, so the first
                        // entry wins.
                        retVal.Add(driveName, remotePath);
                    }catch(Exception)
                    {
                    }                    
                }
            }
            catch(Exception)
            {
            }
            return retVal;
        }        
    }
}
