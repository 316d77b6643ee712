/*
 * Decides, for each item being restored, where it will be written and whether it still has to be
 * downloaded. BuildRestoreDestiantion maps the stored path either back to its original location or
 * under an alternative root. IsNeedDownloadItem then checks that target against the replace
 * options and creates zero-size files in place. For alternative targets it also asks
 * IsLocationAccessible, which proves a directory is writable by creating and deleting a probe
 * file. Those results are cached per directory or drive root in one instance dictionary, so
 * repeated items under one folder are probed once until ClearData empties the cache.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;
using ZetaLongPaths;
using Dalvonia.CommonTypes;
using LanreNor;
using Dalvonia.InvisibleConfig;
using System.Threading;
using System.Text.RegularExpressions;

namespace Dalvonia
{
    /// <summary>
    /// Holds the per-instance access cache; the static helpers below it do not touch that cache.
    /// </summary>
    public class VerifyRestoreRequirements
    {
        /// <summary>
        /// Maps Platform.ComputeHash of a location string to its last known access state. Keys are
        /// hashes rather than the strings themselves, and entries stay until ClearData is called.
        /// </summary>
        private Dictionary<UInt64, LocationAccess> _verifiedLocations = new Dictionary<ulong, LocationAccess>();
        public VerifyRestoreRequirements()
        {
            ClearData();
        }

        /// <summary>
        /// Forgets every cached access result, so the next IsLocationAccessible call probes the
        /// file system again.
        /// </summary>
        public void ClearData()
        {
            _verifiedLocations.Clear();
        }

        /// <summary>
        /// Creates an empty file at item.RestoreLocation, creating its directory first if needed.
        /// It then tries to apply the item's modification time and attributes. Returns false only
        /// when the directory or file could not be created; failures while setting the time or
        /// attributes are swallowed, and true is still returned.
        /// </summary>
        public bool CreateZeroByteFile(RestoreFileInfoItem item)
        {
            try
            {
                string dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(item.RestoreLocation);
                if (!ZlpIOHelper.DirectoryExists(dir))
                    ZlpIOHelper.CreateDirectory(dir);
                ZlpFileInfo fi = new ZlpFileInfo(item.RestoreLocation);
                // The stream is closed at once because only the file's existence matters here.
                fi.OpenCreate().Close();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to create file at specified destination: " + item.RestoreLocation, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                return false;
            }
            // Metadata is applied only after the file exists. Each step has its own try block, so
            // a failed timestamp does not stop the attributes from being set.
            try
            {
                ZlpIOHelper.SetFileLastWriteTime(item.RestoreLocation, item.ModDate);
            }
            catch { }
            try
            {
                ZlpIOHelper.SetFileAttributes(item.RestoreLocation, (ZetaLongPaths.Native.FileAttributes)item.FileAttributes);
            }
            catch { }
            return true;
        }


        /// <summary>
        /// Returns true only when the item must actually be downloaded. A false result means either
        /// the item was handled here or it failed, and bFailed tells the two apart. Handled covers
        /// a skip because of the replace option, which also sets IsRestoreSuccess, and a zero-size
        /// item recreated locally. bSkipCacheCheck forces a fresh access probe instead of a cached
        /// answer. restoreItem is passed by ref because BuildRestoreDestiantion fills in its
        /// RestoreLocation.
        /// </summary>
        public bool IsNeedDownloadItem(ref RestoreFileInfoItem restoreItem, RestoreOptions Options, ref bool bFailed, bool bSkipCacheCheck = false)
        {
            // Every later check uses RestoreLocation, so an empty result is treated as a failure
            // even when the builder returned true.
            bool bRet = BuildRestoreDestiantion(ref restoreItem, Options);
            if (!bRet || String.IsNullOrEmpty(restoreItem.RestoreLocation))
            {
                
                CoreStaticMembers.ologger.LogToFile("Failed to generate the restore destination for: " + restoreItem.FilePath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                bFailed = true;
                return false;
            }
            if (Options.RL == RestoreOptions.RestoreLocation.RL_ALTERNATIVE)
            {
                // Only alternative targets are probed. Original-location restores go straight to
                // the replace-option checks.
                if (!IsLocationAccessible(restoreItem.RestoreLocation, !bSkipCacheCheck))
                {
                    CoreStaticMembers.ologger.LogToFile("Restore destination drive or path is inaccessible: " + restoreItem.RestoreLocation, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                    bFailed = true;
                    return false;
                }
                // An item counts as zero-size when either the flat or the compressed size is zero
                // or negative. For example, FileSizeFlat 0 with FileSizeCompressed 12 still takes
                // this branch. bFailed is cleared here whatever CreateZeroByteFile returns.
                if ((restoreItem.FileSizeFlat <= 0 || restoreItem.FileSizeCompressed <= 0) && !ZlpIOHelper.FileExists(restoreItem.RestoreLocation))
                {
                    CoreStaticMembers.ologger.LogToFile("Skip download 0 byte file: " + restoreItem.FilePath);
                    CreateZeroByteFile(restoreItem);
                    bFailed = false;
                    return false;
                }
            }
            // With replace-newer, an existing destination whose last write time is equal to or
            // later than the item's ModDate is kept. For example, a local file written at 10:05
            // against a backed-up ModDate of 10:00 is skipped.
            if (Options.RO == RestoreOptions.ReplaceOptions.RO_REPLACE_NEWER_FILES)
            {
                try
                {
                    if (ZlpIOHelper.FileExists(restoreItem.RestoreLocation))
                    {
                        ZlpFileInfo fiInfo = new ZlpFileInfo(restoreItem.RestoreLocation);
                        if (fiInfo.LastWriteTime >= restoreItem.ModDate)
                        {
                            CoreStaticMembers.ologger.LogToFile("Skipping download for file: " + restoreItem.RestoreLocation);
                            CoreStaticMembers.ologger.LogToFile("File currently in destination is same or newer");
                            // A skipped item is reported as restored successfully, not as failed.
                            restoreItem.IsRestoreSuccess = true;
                            bFailed = false;
                            return false;
                        }
                    }
                    else if (restoreItem.FileSizeFlat <= 0 || restoreItem.FileSizeCompressed <= 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Skip download 0 byte file: " + restoreItem.FilePath);
                        CreateZeroByteFile(restoreItem);
                        bFailed = false;
                        return false;
                    }    
                }
                catch (Exception e)
                {
                    // If the existence or date check throws, the item is treated as already
                    // present and counted as a success rather than downloaded.
                    CoreStaticMembers.ologger.LogToFile("Failed to check existence or modification date of file: " + restoreItem.RestoreLocation, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    CoreStaticMembers.ologger.LogToFile("Treating it as if it exists" + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    restoreItem.IsRestoreSuccess = true;
                    bFailed = false;
                    return false;
                }
            }
            else if (Options.RO == RestoreOptions.ReplaceOptions.RO_DONT_REPLACE)
            {
                try
                {
                    // With don't-replace, any existing file at the destination is kept, regardless
                    // of its date.
                    if (ZlpIOHelper.FileExists(restoreItem.RestoreLocation))
                    {
                        CoreStaticMembers.ologger.LogToFile("Skipping download for file: " + restoreItem.RestoreLocation);
                        CoreStaticMembers.ologger.LogToFile("File currently in destination");
                        restoreItem.IsRestoreSuccess = true;
                        bFailed = false;
                        return false;
                    }
                    else if (restoreItem.FileSizeFlat <= 0 || restoreItem.FileSizeCompressed <= 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Skip download 0 byte file: " + restoreItem.FilePath);
                        CreateZeroByteFile(restoreItem);
                        bFailed = false;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to check existence of file: " + restoreItem.RestoreLocation, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    CoreStaticMembers.ologger.LogToFile("Treating it as if it exists" + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    restoreItem.IsRestoreSuccess = true;
                    bFailed = false;
                    return false;
                }
            }
            // This branch catches zero-size items that none of the earlier branches returned on.
            // Unlike the earlier zero-size branches, it reports a failed creation through bFailed.
            if (restoreItem.FileSizeFlat <= 0 || restoreItem.FileSizeCompressed <= 0)
            {
                CoreStaticMembers.ologger.LogToFile("Skip download 0 byte file: " + restoreItem.FilePath);
                bFailed = !CreateZeroByteFile(restoreItem);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns Undetermined when the location has never been cached, so callers compare against
        /// Undetermined to know whether they have an answer.
        /// </summary>
        private LocationAccess GetCachedLocationAccessState(string sLocation)
        {
            LocationAccess locAccess = LocationAccess.Undetermined;
            // The lookup key is the hash of the exact string passed in. The same directory written
            // with and without a trailing separator therefore gives different entries.
            UInt64 uHash = Platform.ComputeHash(sLocation);
            try
            {
                if (_verifiedLocations.ContainsKey(uHash))
                {
                    _verifiedLocations.TryGetValue(uHash, out locAccess);
                }
            }
            catch
            {

            }
            return locAccess;
        }

        /// <summary>
        /// Adds an entry or overwrites an earlier one for the same hash; the last result recorded
        /// wins.
        /// </summary>
        private void SetCacheLocationAccessState(string sLocation, LocationAccess accessRight)
        {
            UInt64 uHash = Platform.ComputeHash(sLocation);
            _verifiedLocations[uHash] = accessRight;
        }
        /// <summary>
        /// Undetermined is never stored in the shown code; it only signals a cache miss.
        /// </summary>
        public enum LocationAccess
        {
            Accessible,
            Inaccessible,
            Undetermined
        }

        /// <summary>
        /// Accepts UNC paths, rooted paths on platforms whose separator is '/', and paths that
        /// start with a drive letter, a colon and a backslash. For example, "C:\data\a.txt" passes
        /// because its first three characters "C:\" match. "C:data" and "C:" are rejected.
        /// </summary>
        private bool IsValidPath(string path)
        {
            if (SharedWin32.PathIsUNC(path)) 
                return true;
            // On platforms using '/' as the separator, any rooted path is accepted without the
            // drive-letter check below.
            if (Path.DirectorySeparatorChar == '/' && Path.IsPathRooted(path))
                return true;
            Regex driveCheck = new Regex(@"^[a-zA-Z]:\\$");
            if (String.IsNullOrWhiteSpace(path) || path.Length < 3)
                return false;
            // Only the first three characters are tested, so anything may follow the drive root.
            if (!driveCheck.IsMatch(path.Substring(0, 3))) 
                return false;
            return true;
        }

        /// <summary>
        /// Returns whether the directory of sLocation can be written to, and caches the answer. The
        /// order of checks is: path validation, an optional directory cache lookup, a
        /// drive-specific check, creation of the directory if needed, and finally a real probe
        /// file. Only the probe's outcome is cached as Accessible. Directory-creation and probe
        /// failures are cached as Inaccessible, and so are drives that are not ready.
        /// </summary>
        public bool IsLocationAccessible(string sLocation, bool UseCache = true)
        {
            string dir = "";
            // For system backups the location goes through MappedDriveToUNC before validation, so
            // the later checks and cache keys use that converted form.
            if (Settings.GetInstance().IsSystemBackup())
            {
                sLocation = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(sLocation);
            }
            if (!IsValidPath(sLocation))
            {
                return false;
            }
            // When the location has no directory part, the location itself is used as the
            // directory to test.
            dir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(sLocation);
            if (String.IsNullOrEmpty(dir))
                dir = sLocation;
            // dir, after AddBS, is both the cache key and the prefix that the probe file name is
            // appended to, so the two must stay the same form.
            dir = PathHelper.AddBS(dir);
            string fname;
            FileStream fs = null;

            // UseCache only controls this directory-level lookup. The drive-root and mapped-drive
            // lookups below are consulted even when UseCache is false.
            if (UseCache)
            {
                LocationAccess cacheAccess =  GetCachedLocationAccessState(dir);
                if (cacheAccess != LocationAccess.Undetermined)
                {
                    return cacheAccess == LocationAccess.Accessible ? true : false;
                }
            }

            if (IsLocalDrive(sLocation))
            {
                string strDriveRoot = ZlpPathHelper.GetPathRoot(sLocation);
                string drivePath = strDriveRoot + Path.DirectorySeparatorChar;
                // Only Inaccessible is ever stored under a drive-root key here. Once a drive has
                // been found not ready, every later path on it returns false until ClearData is
                // called.
                LocationAccess cacheAccess = GetCachedLocationAccessState(drivePath);
                if (cacheAccess != LocationAccess.Undetermined)
                {
                    return cacheAccess == LocationAccess.Accessible ? true : false;
                }
                try
                {
                    // A drive that is not ready is cached as Inaccessible, and the exception is
                    // then handled by the catch below, which caches, logs and returns false.
                    DriveInfo dInfo = new DriveInfo(drivePath);
                    if (!dInfo.IsReady)
                    {
                        SetCacheLocationAccessState(drivePath, LocationAccess.Inaccessible);
                        throw new Exception("Drive not Ready");
                    }
                }
                catch (Exception e)
                {
                    SetCacheLocationAccessState(drivePath, LocationAccess.Inaccessible);
                    CoreStaticMembers.ologger.LogToFile("Path does not exist or inaccessible: " + drivePath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    return false;
                }
            }
            else 
            {
                // UNC locations are only logged. Their accessibility is decided by the directory
                // creation and probe steps that follow.
                if (SharedWin32.PathIsUNC(sLocation))
                {
                    CoreStaticMembers.ologger.LogToFile("Location is UNC: " + sLocation, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_NETWORK_CONNECTION);
                }
                else
                {
                    // For a non-local drive letter the cache is checked for the location's
                    // directory. On a miss, a reconnect of the mapped drive is attempted before
                    // probing. The reconnect result is not used; the probe below decides.
                    string sMapDrivePath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(sLocation);
                    try
                    {
                        sMapDrivePath = PathHelper.AddBS(sMapDrivePath);
                        LocationAccess cacheAccess = GetCachedLocationAccessState(sMapDrivePath);
                        if (cacheAccess != LocationAccess.Undetermined)
                        {
                            return cacheAccess == LocationAccess.Accessible ? true : false;
                        }
                        TryReconnectDrive(sLocation);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + sLocation, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    }
                }                
            }
            // A missing target directory is created as part of the check. If that fails, the
            // directory is cached as Inaccessible.
            if (!ZlpIOHelper.DirectoryExists(dir))
            {
                try
                {
                    ZlpIOHelper.CreateDirectory(dir);
                }
                catch (Exception e)
                {
                    SetCacheLocationAccessState(dir, LocationAccess.Inaccessible);
                    CoreStaticMembers.ologger.LogToFile("Failed to create Directory: " + dir, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                    return false;
                }
            }
            // The probe file name gets a 32-character GUID in "N" format, so it never matches an
            // existing restored file and concurrent probes do not clash.
            fname = dir + "dummy" + Guid.NewGuid().ToString("N") + ".txt";
            fs = null;
            try
            {
                int iCount = 0;
                bool bSuccess = false;
                // Up to five attempts are made to create the probe file, 500 ms apart, so at worst
                // about 2.5 seconds pass here. An attempt counts as failed both when OpenCreate
                // throws and when the file still does not exist afterwards.
                do
                {
                    try
                    {
                        fs = new ZlpFileInfo(fname).OpenCreate();
                        // When the file cannot be seen right after creation, the stream is closed
                        // and cleared before the next attempt, so no handle is kept across
                        // retries.
                        if (!ZlpIOHelper.FileExists(fname))
                        {
                            iCount++;
                            Thread.Sleep(500);
                            try
                            {
                                fs.Close();
                                fs = null;
                            }
                            catch(Exception){}
                            continue;
                        }
                        else
                        {
                            ZlpFileInfo fInfo = new ZlpFileInfo(fname);
                            bSuccess = true;
                        }
                    }
                    catch (Exception)
                    {
                        bSuccess = false;
                        iCount++;
                        Thread.Sleep(500);
                    }
                }
                while (iCount < 5 && !bSuccess);

                // After the retries, the file's existence alone decides the result; a missing file
                // is turned into an exception for the outer catch.
                if (!ZlpIOHelper.FileExists(fname))
                {
                    throw new Exception("Failed to create file in desired location");
                }
                if (fs != null)
                {
                    fs.Close();
                }
                // The probe file is deleted with up to five checks 500 ms apart. A failure to
                // delete it does not change the result, because the directory has already proved
                // writable.
                try
                {
                    int k = 0;
                    bool bok = true;
                    do
                    {
                        ZlpIOHelper.DeleteFile(fname);
                        if (ZlpIOHelper.FileExists(fname))
                        {
                            k++;
                            bok = false;
                            Thread.Sleep(500);
                        }
                        else
                        {
                            bok = true;
                        }
                    }
                    while (k < 5 && !bok);
                }
                catch(Exception){}
            }
            catch (Exception e)
            {
                // Any failure to create the probe file marks the directory Inaccessible, and the
                // stream is closed if one is still open.
                SetCacheLocationAccessState(dir, LocationAccess.Inaccessible);
                CoreStaticMembers.ologger.LogToFile("Failed to create dummy file: " + fname, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                try
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
            bool ret = true;
            // Reached only after the probe file existed, so this is the only place a directory is
            // cached as Accessible.
            SetCacheLocationAccessState(dir, LocationAccess.Accessible);
            return ret;
        }

        

        /// <summary>
        /// Returns true when the path's root matches a drive reported by DriveInfo.GetDrives and
        /// that drive is not a network drive. Null or empty paths, roots matching no drive, and any
        /// exception all give false, with a log entry for the last two.
        /// </summary>
        public static bool IsLocalDrive(string sPath)
        {
            if (string.IsNullOrEmpty(sPath))
            {
                return false;
            }
            try
            {
                string strDriveRoot = ZlpPathHelper.GetPathRoot(sPath);
                ZlpDirectoryInfo zdi = new ZlpDirectoryInfo(strDriveRoot + Path.DirectorySeparatorChar);

                foreach (DriveInfo dInfo in DriveInfo.GetDrives())
                {
                    string driveRoot = ZlpPathHelper.GetPathRoot(zdi.FullName);
                    // Roots are compared case-insensitively against DriveInfo.Name after a
                    // separator is appended to the root, so a lower-case drive letter still
                    // matches.
                    if (string.Compare(driveRoot + Path.DirectorySeparatorChar, dInfo.Name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return dInfo.DriveType != DriveType.Network;
                    }
                }
                // Falling out of the loop means no drive matched. The throw routes that case to
                // the same log and false result as other errors.
                throw new DriveNotFoundException();
            }
            catch
            {
                CoreStaticMembers.ologger.LogToFile("Failed to determine drive type for path: " + sPath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
            }
            return false;
        }

        /// <summary>
        /// Turns a stored remote path into a local one. It normalizes separators and strips all
        /// leading separators, then chooses a form by where the first remaining separator is. For
        /// example, "/C/Users/a.txt" becomes "C\Users\a.txt", then "C:\Users\a.txt". A path such as
        /// "server/share/f" becomes "\\server\share\f". Returns an empty string when nothing is
        /// left after stripping, or when there is no separator and more than three characters
        /// remain.
        /// </summary>
        public static string GetLocalPathFromRemotePath(string RemotePath)
        {
            string strRet = RemotePath;            
            strRet = strRet.Replace('/', Path.DirectorySeparatorChar);
            int idx = -1;
            // idx is the position of the first separator in what remains. The loop repeats only
            // while that separator is at position 0, so it ends holding the position of the first
            // separator after the stripped prefix, or -1 if there is none.
            do
            {
                idx = strRet.IndexOf(Path.DirectorySeparatorChar);
                if (idx == 0)
                {
                    strRet = strRet.Remove(0, 1);
                    if (string.IsNullOrEmpty(strRet))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + RemotePath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                        return string.Empty;
                    }
                }
            } while (idx == 0);
            // On platforms using '/' the single stripped root separator is put back and no drive
            // or UNC form is built.
            if (Path.DirectorySeparatorChar == '/')
                return Path.DirectorySeparatorChar + strRet;
            string strDestination = string.Empty;
            if (idx == -1 && strRet.Length > 3)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + RemotePath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                return string.Empty;
            }
            // With no separator left, the remainder is read as a bare drive. For example, "C"
            // becomes "C:" and then goes through AddBS.
            if (idx == -1)
            {
                strRet = strRet.Insert(1, ":");
                strRet = PathHelper.AddBS(strRet);
                strDestination = strRet;
            }
            else if (idx == 1 || strRet.Length == 1)
            {
                // A separator at position 1 means a one-letter drive segment, so a colon is
                // inserted before it.
                strRet = strRet.Insert(idx, ":");
                strDestination = strRet;
            }
            else
            {
                // Any longer first segment is taken as a server name and given a UNC prefix.
                strRet = strRet.Insert(0, @"\\");
                strDestination = strRet;
            }
            return strDestination;
        }



        /// <summary>
        /// Tries to reconnect the mapped drive whose letter starts MapDrivePath, using the entries
        /// stored under the current user's Network registry key. Returns false at once for system
        /// backups. It returns true on success, when the drive is already assigned, or when the
        /// reconnect attempt throws. Only the first matching entry is used.
        /// </summary>
        public static bool TryReconnectDrive(string MapDrivePath)
        {
            if (Settings.GetInstance().IsSystemBackup())
            {
                return false;
            }
            bool bRet = false;

            // Each subkey of this key is named after a drive letter, and its RemotePath value is
            // the share the letter points to.
            RegistryKey netRegKey = Registry.CurrentUser.OpenSubKey("Network");
            if (netRegKey != null)
            {
                try
                {
                    var subKeyNames = netRegKey.GetSubKeyNames();
                    foreach (string sName in subKeyNames)
                    {
                        RegistryKey subMapedDriveKey = netRegKey.OpenSubKey(sName);
                        if (subMapedDriveKey != null)
                        {
                            // The subkey name plus a colon forms the drive root compared against
                            // the start of MapDrivePath. For example, subkey "Z" gives "Z:", which
                            // matches "z:\docs\a.txt" because the comparison ignores case.
                            string sRoot = String.Format("{0}:", sName);
                            if (!string.IsNullOrEmpty(sRoot) && string.Compare(MapDrivePath, 0, sRoot, 0, sRoot.Length, true) == 0)
                            {                                
                                var stringData = subMapedDriveKey.GetValue("RemotePath");
                                try
                                {
                                    Win32.NetResource nr;
                                    nr = new Win32.NetResource();
                                    nr.lpRemoteName = (string)stringData;
                                    nr.lpLocalName = sRoot;
                                    nr.dwType = Win32.RESOURCETYPE.RESOURCETYPE_DISK;
                                    // The connection uses the remote path read from the registry
                                    // and empty strings for user name and password. The
                                    // interactive and update-profile flags are passed together.
                                    Win32.ERRORS result = Win32.WNetAddConnection3(IntPtr.Zero, ref nr, "", "", Convert.ToInt32(Win32.CONNECTFLAGS.CONNECT_INTERACTIVE | Win32.CONNECTFLAGS.CONNECT_UPDATE_PROFILE));
                                    CoreStaticMembers.ologger.LogToFile("WNetAddConnection 3 returned with windows error: " + result.ToString());
                                    // An already assigned drive letter is treated the same as a
                                    // successful reconnect.
                                    if (result == Win32.ERRORS.ERROR_SUCCESS || result == Win32.ERRORS.ERROR_ALREADY_ASSIGNED)
                                    {
                                        bRet = true;
                                    }
                                    subMapedDriveKey.Close();
                                    break;
                                }
                                catch (Exception e)
                                {
                                    // An exception during the reconnect is logged and treated as
                                    // if the drive were connected, so the caller carries on to the
                                    // probe.
                                    CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + sRoot, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM); 
                                    CoreStaticMembers.ologger.LogToFile("########################### Assuming it is connected ################################", GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_FILE_SYSTEM);
                                    bRet = true;
                                    subMapedDriveKey.Close();
                                    break;
                                    
                                }
                            }
                            // Subkeys that do not match are closed here; matching ones are closed
                            // before the break.
                            subMapedDriveKey.Close();
                        }
                    } 
                }catch(Exception){}
                netRegKey.Close();      
            }            
            return bRet;

        }

 
        /// <summary>
        /// Replaces at most max occurrences of org in source, searching from start, and returns how
        /// many were replaced. source is updated only when at least one match exists. For example,
        /// source "a-b-c", org "-", replace "+", start 0 and max 1 give "a+b-c" and a return of 1.
        /// </summary>
        public static int MyReplace(ref string source, string org, string replace, int start, int max)
        {
            if (start < 0 || max <= 0) 
                return 0;
            // start is moved to the first match, so text before it can be copied in one piece.
            start = source.IndexOf(org, start);
            if (start < 0) 
                return 0;
            // The builder starts with source up to the first match and uses source.Length as its
            // initial capacity.
            StringBuilder sb = new StringBuilder(source, 0, start, source.Length);
            int num = 0;
            // Each pass copies the text between the previous match and the next one, appends the
            // replacement, then moves past the matched text.
            while (max-- > 0)
            {
                int index = source.IndexOf(org, start);
                if (index < 0)
                    break;
                sb.Append(source, start, index - start).Append(replace);
                start = index + org.Length;
                num++;
            }
            // Whatever follows the last replaced match, including any matches beyond max, is
            // copied unchanged.
            sb.Append(source, start, source.Length - start);
            source = sb.ToString();
            return num;
        }

        /// <summary>
        /// Rewrites a path recorded on another machine into the current machine's matching folder.
        /// It uses the first RestoreMachinePaths entry whose value is a case-insensitive prefix of
        /// the path. For example, with an entry "C:\Users\old" whose current value is
        /// "D:\Profiles\new", "C:\Users\old\doc.txt" becomes "D:\Profiles\new\doc.txt". The path
        /// comes back unchanged when no entry matches or the current value is missing. It is also
        /// unchanged when the current value equals the old one, ignoring case.
        /// </summary>
        private static string BuildPathBasedOnMachine(string path, RestoreOptions Options)
        {
            if (string.IsNullOrEmpty(path) || Options == null)
            {
                return path;
            }
            // Only the first matching entry is considered; every branch inside the match stops the
            // loop.
            foreach (KeyValuePair<RestoreOptions.MachinePaths, string> kvp in Options.RestoreMachinePaths)
            {
                //compare away for matching local path
                if (!string.IsNullOrEmpty(kvp.Value) && string.Compare(kvp.Value, 0, path, 0, kvp.Value.Length, true) == 0)
                {
                    string sCurrentPath = null;
                    // The same key is looked up in CurrentMachinePaths. A missing or empty current
                    // value leaves the path as it was.
                    Options.CurrentMachinePaths.TryGetValue(kvp.Key, out sCurrentPath);
                    if (string.IsNullOrEmpty(sCurrentPath))
                    {
                        break;
                    }
                    if (string.Compare(kvp.Value, sCurrentPath, true) != 0)
                    {
                        // The replacement count limit passed here is the old prefix's length.
                        // Later occurrences of that prefix further along the path are therefore
                        // replaced as well, up to that many in total.
                        if (MyReplace(ref path, kvp.Value, sCurrentPath, 0, kvp.Value.Length) > 0)
                        {
                            CoreStaticMembers.ologger.LogToFile(string.Format("File path converted from: {0} to: {1}", kvp.Value, path));
                            return path;
                        }
                        else
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to convert path to current machine context", GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                        }
                    }
                    break;
                }
            }
            return path;
        }


        /// <summary>
        /// Matches the characters : * ? " &lt; &gt; |. Callers replace them with '_' starting from
        /// index 2, so a drive colon at index 1 is kept.
        /// </summary>
        private static readonly Regex rxInvalidChars = new Regex(@"[:*?""<>|]", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Returns true when any segment split on '/' or '\' is longer than one character and made
        /// only of dots and spaces. For example, "a/../b" and "a/. /b" return true, while a single
        /// "." segment or an empty segment does not.
        /// </summary>
        private static bool HasParentSegment(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            foreach (string segment in path.Split('/', '\\'))
            {
                if (segment.Length > 1 && segment.Trim(' ', '.').Length == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets item.RestoreLocation for the chosen restore location and returns whether a
        /// destination was built. The item is left untouched on every false return. The
        /// original-location branch rebuilds a drive or UNC path from the stored FilePath. The
        /// alternative branch places the path under Options.sAlternativeLocation, falling back to a
        /// flat long-path folder when the result would exceed CoreStaticMembers.MAX_PATH.
        /// </summary>
        public static bool BuildRestoreDestiantion(ref RestoreFileInfoItem item, RestoreOptions Options)
        {
            bool bRet = false;
            // Any value other than RL_ALTERNATIVE, including unknown ones, is restored to the
            // original location.
            switch (Options.RL)
            {
                case RestoreOptions.RestoreLocation.RL_ORIGINAL:
                default:
                    {
                        // The stored path uses '/' and is converted to the platform separator
                        // before it is parsed.
                        string strDestination = item.FilePath;
                        strDestination = strDestination.Replace('/', Path.DirectorySeparatorChar);

                        if (Settings.GetInstance().IsSystemBackup())
                        {
                            strDestination = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(strDestination);
                        }

                        // All leading separators are removed. idx ends as the position of the
                        // first separator that remains, or -1 when there is none.
                        int idx = -1;
                        do
                        {
                            idx = strDestination.IndexOf(Path.DirectorySeparatorChar);
                            if (idx == 0)
                            {
                                try
                                {
                                    strDestination = strDestination.Remove(0, 1);
                                    if (string.IsNullOrEmpty(strDestination))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + item.FilePath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                                        return false;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    CoreStaticMembers.ologger.LogException(exc.Message, exc);
                                    return false;
                                }
                            }
                        } while (idx == 0);

                        // A path without any separator after stripping cannot be split into a root
                        // and a file, so it is rejected.
                        if (idx == -1)
                        {
                            CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + item.FilePath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                            return false;
                        }
                        else if (idx == 1 && Path.DirectorySeparatorChar != '/')
                        {
                            // A one-letter first segment on a backslash platform is a drive
                            // letter. For example, "C\Users\a.txt" becomes "C:\Users\a.txt".
                            strDestination = strDestination.Insert(idx, ":");
                            CoreStaticMembers.ologger.LogToFile("Destination before machine matching: " + strDestination);
                            // Only drive-letter paths go through machine path matching; UNC and
                            // '/'-platform paths keep their recorded root.
                            strDestination = BuildPathBasedOnMachine(strDestination, Options);
                            CoreStaticMembers.ologger.LogToFile("Destination after machine matching: " + strDestination);
                            // Scanning starts at index 2 so the colon just inserted survives. A
                            // count equal to the string length lets every later match be replaced,
                            // so "C:\a:b?.txt" becomes "C:\a_b_.txt".
                            strDestination = rxInvalidChars.Replace(strDestination, "_", strDestination.Length, 2);
                            item.RestoreLocation = strDestination;
                            bRet = true;
                        }
                        else
                        {
                            if (!strDestination.StartsWith(@"\\"))
                            {
                                // Longer first segments are treated as server names and get a "\\"
                                // prefix, or a single "/" on platforms using '/'.
                                strDestination = strDestination.Insert(0, Path.DirectorySeparatorChar == '/' ? "/" : @"\\");
                            }
                            strDestination = rxInvalidChars.Replace(strDestination, "_", strDestination.Length, 2);
                            item.RestoreLocation = strDestination;
                            bRet = true;
                        }
                        break;
                    }
                case RestoreOptions.RestoreLocation.RL_ALTERNATIVE:
                    {
                        string FilePath = item.FilePath;
                        // Mobile and cloud items have their stored path converted to a readable
                        // form first, and the view path below is converted the same way so the two
                        // still line up.
                        if (Options.IsMobile || Options.IsGCloud)
                        {
                            FilePath = Dalvonia.RestoreManager.MobilePathPatterns.MobileDirectoryNames.Instance().GetReadableMobilePath(FilePath);
                        }
                        string strDest = Options.sAlternativeLocation;
                        strDest = PathHelper.AddBS(strDest);
                        if (Settings.GetInstance().IsSystemBackup())
                        {
                            strDest = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(strDest);
                        }

                        // When the restore was started from a folder view, that folder's path is
                        // cut off the front of the item path. The item then lands relative to the
                        // chosen folder instead of under its full original path.
                        if (!string.IsNullOrEmpty(Options.sCurrentViewParentPath))
                        {
                            string viewLocation = Options.sCurrentViewParentPath;
                            if (Options.IsMobile || Options.IsGCloud)
                            {
                                viewLocation = Dalvonia.RestoreManager.MobilePathPatterns.MobileDirectoryNames.Instance().GetReadableMobilePath(viewLocation);
                            }

                            try
                            {
                                // Leading storage and network labels are dropped from the view
                                // path before it is compared with the item path.
                                if (viewLocation.StartsWith("Cold Storage"))
                                {
                                    viewLocation = viewLocation.Remove(0, "Cold Storage".Length);
                                }
                                else if (viewLocation.StartsWith("Storage"))
                                {
                                    viewLocation = viewLocation.Remove(0, "Storage".Length);
                                }
                                if (viewLocation.StartsWith("NETWORK"))
                                {
                                    viewLocation = viewLocation.Remove(0, "NETWORK".Length);
                                }
                                while (viewLocation.StartsWith("/") || viewLocation.StartsWith("\\"))
                                {
                                    viewLocation = viewLocation.Remove(0, 1);
                                }

                                while (FilePath.StartsWith("/") || FilePath.StartsWith("\\"))
                                {
                                    FilePath = FilePath.Remove(0, 1);
                                }
                                // The cut is by length only; the characters are not compared. For
                                // example, view "Storage/C/Users" reduces to "C/Users", which is 7
                                // characters. "/C/Users/docs/a.txt" becomes "C/Users/docs/a.txt",
                                // then "/docs/a.txt", then "docs/a.txt".
                                if (FilePath.Length >= viewLocation.Length)
                                    FilePath = FilePath.Remove(0, viewLocation.Length);
                                while (FilePath.StartsWith("/") || FilePath.StartsWith("\\")) 
                                    FilePath = FilePath.Remove(0, 1);
                            }
                            catch (Exception e)
                            {
                                CoreStaticMembers.ologger.LogException(e.Message, e);
                                FilePath = "";
                            }
                            // An empty remainder means the selected item is the view folder
                            // itself, which has no file path of its own to restore.
                            if (string.IsNullOrEmpty(FilePath))
                            {
                                CoreStaticMembers.ologger.LogToFile("Invalid item path specified: " + item.FilePath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                                CoreStaticMembers.ologger.LogToFile("Path specified was a parent folder", GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                                return false;
                            }
                        }
                        // Segments made only of dots and spaces are rejected so the relative path
                        // cannot climb out of the alternative root.
                        if (HasParentSegment(FilePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Invalid item path specified: " + item.FilePath, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                            return false;
                        }
                        strDest = strDest + FilePath;
                        strDest = strDest.Replace('/', Path.DirectorySeparatorChar);
                        // When the full destination is longer than CoreStaticMembers.MAX_PATH,
                        // only the file name is kept. It is placed in the LONG_PATH_FOLDER_NAME
                        // folder under the alternative root, so the folder structure is lost for
                        // this item.
                        if (strDest.Length > CoreStaticMembers.MAX_PATH)
                        {
                            CoreStaticMembers.ologger.LogToFile("Current destination path is too long, Reverting to long path structure", GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                            CoreStaticMembers.ologger.LogToFile("Long Path: " + strDest, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                            //restore to alt destination using longname functionality 
                            string sFileName = ZlpPathHelper.GetFileNameFromFilePath(strDest);
                            strDest = Options.sAlternativeLocation;
                            strDest = PathHelper.AddBS(strDest);
                            if (Settings.GetInstance().IsSystemBackup())
                            {
                                strDest = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(strDest);
                            }
                            strDest += CoreStaticMembers.LONG_PATH_FOLDER_NAME;
                            strDest = PathHelper.AddBS(strDest);
                            strDest += sFileName;
                            // If even the flat long-path destination is over the limit, the item
                            // cannot be placed and is rejected.
                            if (strDest.Length > CoreStaticMembers.MAX_PATH)
                            {
                                CoreStaticMembers.ologger.LogToFile("Path is too long", GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                                CoreStaticMembers.ologger.LogToFile("Path: " + strDest, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                                return false;
                            }
                            int iRetry = 0;
                            string sFileA = ZlpPathHelper.GetFileNameWithoutExtension(strDest);
                            string sExtA = ZlpPathHelper.GetExtension(strDest);
                            string sDirA = ZlpPathHelper.GetDirectoryPathNameFromFilePath(strDest);
                            if (!string.IsNullOrEmpty(sDirA))
                            {
                                // Name clashes in the flat folder are avoided by adding a counter
                                // before the extension, starting at 0: "a.txt" becomes "a(0).txt",
                                // then "a(1).txt", and so on, until a free name is found. This
                                // loop stops with false once a name reaches MAX_PATH characters,
                                // whereas the check above allows exactly MAX_PATH.
                                while (ZlpIOHelper.FileExists(strDest))
                                {
                                    strDest = ZlpPathHelper.Combine(sDirA, sFileA + "(" + iRetry + ")" + sExtA);
                                    if (strDest.Length >= CoreStaticMembers.MAX_PATH)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + strDest, GenieLog.LogActionStatus.SAS_FAILIURE, GenieLog.LogActionType.SAT_RESTORE);
                                        return false;
                                    }
                                    iRetry++;
                                }
                            }                            
                            // Marks the item as restored to the flattened long-path folder rather
                            // than its relative location.
                            item.UseLongPathAsDest = true;
                        }
                        // Invalid characters are replaced from index 2 onward, so a drive colon in
                        // the alternative root is kept.
                        strDest = rxInvalidChars.Replace(strDest, "_", strDest.Length, 2);
                        item.RestoreLocation = strDest;
                        bRet = true;
                        break;
                    }
            }
            // Logged only when the switch completes normally; early failure returns above skip
            // this line.
            CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will be restore to: \"{1}\"", item.FilePath, item.RestoreLocation));
            return bRet;
        }
    }
}
