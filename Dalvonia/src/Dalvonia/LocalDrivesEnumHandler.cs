/*
 * Caches the machine's drive lists in static fields and answers drive-type questions about paths
 * from them. LoadLocalDrivesList runs EnumList on a new thread and blocks the caller, polling
 * until that thread finishes. EnumList fills the three lists from LocalDrivesDetection under a
 * lock. IsDriveLocal and GetDriveType only read the cached lists, so they give false or Unknown
 * until a load has run. ForceGetDriveType reloads once when the type is Unknown and maps the
 * result to DalvoniaDriveTypes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ZetaLongPaths;
using LanreNor;
using LanreNor.Logger;

namespace Dalvonia
{
    public static class LocalDrivesEnumHandler
    {
        public static List<System.IO.DriveInfo> LocalDrivesList;
        public static List<DiskDrive> NonLocalDrivesList;
        public static List<DiskDrive> LocalDevicesListWithIDs;

        /// <summary>
        /// IsListLoaded becomes true only after an enumeration that found at least one local drive.
        /// IsEnumerating is the flag the loader polls.
        /// </summary>
        public static bool IsListLoaded = false;
        public static bool IsEnumerating = false;

        private static readonly object EnumLock = new object();

        /// <summary>
        /// Global method to run List enumeration in seperate thread
        /// </summary>
        public static void LoadLocalDrivesList(bool bforce=false)
        {
            // Without bforce, an earlier successful load is reused; a failed or empty load is
            // retried on every call.
            if (IsListLoaded && !bforce) return;

            IsEnumerating = true;
            var thr = new Thread(EnumList);
            thr.Start();

            // Checks every 200 ms. EnumList clears the flag in its finally block, so the wait ends
            // even when enumeration throws.
            while (IsEnumerating)
            {
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Local method to run List enumeration in seperate thread
        /// </summary>
        static void EnumList()
        {
            // An empty culture name gives the invariant culture for this worker thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            // The lock keeps two enumerations from writing the lists at the same time.
            lock(EnumLock)
            {
                try
                {
                    // The lists are assigned one after another. An exception leaves the earlier
                    // lists replaced and the later ones still holding the previous load.
                    LocalDrivesList = LocalDrivesDetection.GetLocalDrives();
                    NonLocalDrivesList = LocalDrivesDetection.GetNonLocalDrives();
                    LocalDevicesListWithIDs = LocalDrivesDetection.GetAvailableDisks(DiskDriveQueryType.Internal_Only).ToList();
                    IsListLoaded = LocalDrivesList.Count > 0;
                }
                catch (Exception ex)
                {
                    DrivesLogger.Instance.WriteLogException("Exception enumerating local drives", ex);
                }
                finally
                {
                    IsEnumerating = false;
                }
            }
        }

        /// <summary>
        /// returns whether the path is local on the local machine or not
        /// if path is network such \\server\sharename\public\file.txt then return false
        /// </summary>
        /// <returns>True if drive is fixed type drive</returns>
        static public bool IsDriveLocal(string path)
        {
            string driveLetter = string.Empty;
            try
            {
                // Returns false instead of loading when nothing is cached, so callers must run
                // LoadLocalDrivesList first.
                if (LocalDrivesList == null || LocalDrivesList.Count == 0)
                {
                    DrivesLogger.Instance.WriteLogError("Local drives list is not populated. Cannot determine drive type for path: " + path);
                    return false;
                }
                // The root plus a separator is compared, ignoring case, with DriveInfo.Name, which
                // ends in a separator, such as "C:\".
                driveLetter = ZlpPathHelper.GetPathRoot(path) + Path.DirectorySeparatorChar;
                DrivesLogger.Instance.WriteLog("Checking if drive is local for path: " + path + " Drive letter: " + driveLetter);

                foreach (DriveInfo drive in LocalDrivesList)
                {
                    DrivesLogger.Instance.WriteLog(String.Format("Comparing to local drive {0}", drive.Name));
                    if (String.Compare(driveLetter, drive.Name, true) == 0)
                    {
                        DrivesLogger.Instance.WriteLog(String.Format("Drive {0} is Local", driveLetter));

                        return true;
                    }
                }

                DrivesLogger.Instance.WriteLog(String.Format("Drive {0} is not found in the local drives list",driveLetter));

                return false;
            }
            catch (Exception ex)
            {
                DrivesLogger.Instance.WriteLogException("Exception determining drive type for path: " + path, ex);
            }
            return false;
        }

        /// <summary>
        /// returns the drive type based on the path give
        /// </summary>
        /// <param name="path">for example D:\folder\file.txt or  \\network-computer\public\file.txt</param>
        /// <returns>DriveType enum-type</returns>
        static DriveType GetDriveType(string path)
        {
            string driveLetter = string.Empty;
            try
            {
                // UNC paths are classified before the lists are read, so they count as Network
                // even while the caches are empty.
                if (SharedWin32.PathIsUNC(path))
                {
                    return DriveType.Network;
                }
                driveLetter = ZlpPathHelper.GetPathRoot(path) + Path.DirectorySeparatorChar;
                // A null list throws here, and the empty catch turns that into Unknown.
                foreach (DriveInfo drive in LocalDrivesList)
                {
                    if (String.Compare(driveLetter, drive.Name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return DriveType.Fixed;
                    }
                }
                
                // Non-local drives report the DriveType stored when the list was built.
                foreach (var disk in NonLocalDrivesList)
                {
                    if (String.Compare(driveLetter, disk.DriveLetter, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return disk.type;
                    }
                }
                
            }
            catch (Exception)
            {
            }
            return DriveType.Unknown;
        }

        /// <summary>
        /// Tries a normal method to get the drive type.
        /// If the method is not successful, he will reload the list and try again.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public static DalvoniaDriveTypes ForceGetDriveType(string path)
        {
            var driveType = GetDriveType(path);
            // Unknown triggers a blocking forced reload and one retry.
            if (driveType == DriveType.Unknown)
            {
                LoadLocalDrivesList(true);
                driveType = GetDriveType(path);
            }

            switch (driveType)
            {
                case DriveType.Fixed:
                    return DalvoniaDriveTypes.Local;
                case DriveType.Network:
                    return DalvoniaDriveTypes.Network;
                case DriveType.Removable:
                    return DalvoniaDriveTypes.Removable;                
                // Unknown and every type without a case, such as CDRom, fall back to Local.
                default:
                    return DalvoniaDriveTypes.Local;
            }            
        }
    }
}
