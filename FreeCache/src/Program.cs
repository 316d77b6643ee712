/*
 * Runs a single cache or application-data maintenance job chosen by the first command-line
 * argument, with a log file recording each step. Drive-based jobs walk every ready fixed drive's
 * root, and profile-based jobs walk every folder beside the current user's profile. Each job
 * either deletes a folder, copies it to a new name and then deletes the source, or empties known
 * cache subfolders. EmptyDirectory, CopyDirectory and RemoveDirectory are the shared helpers, and
 * RemoveDirectory is built on EmptyDirectory. Failures in one drive or profile are caught inside
 * the loop, so the remaining drives or profiles are still processed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Permissions;
using System.Threading;

using Dalvonia;

using ZetaLongPaths;

namespace FreeCache
{
    /// <summary>
    /// Holds the entry point and the folder helpers, all static, so the class is used without an
    /// instance.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Turns off the Settings logging flag, which Main also does itself at start.
        /// </summary>
        public Program()
        {
            Settings.EnableLogging = false;
        }

        ////////////////////////////////////////////////////////////////////
        public static void EmptyDirectory(string DirectoryPath)
        {
            // Deletes everything inside the folder but keeps the folder itself, and returns at
            // once if the folder does not exist, so callers can pass paths that may be absent.
            // Each file or subfolder that fails is logged and skipped, so one locked item does not
            // stop the rest and no exception reaches the caller.
            if (!ZlpIOHelper.DirectoryExists(DirectoryPath))
                return;

            FreeLogger.LogString("Begin emptying directory: " + DirectoryPath);
            ZlpDirectoryInfo di = new ZlpDirectoryInfo(DirectoryPath);
            // Files go first, then subfolders, so the top level holds no loose files by the time
            // subfolders are handled.
            foreach (ZlpFileInfo file in di.GetFiles())
            {
                try
                {
                    FreeLogger.LogString("Deleting file: " + file.FullName);
                    file.Delete();
                }
                catch (Exception ex)
                {
                    FreeLogger.LogException("Failed deleting file: " + file.FullName, ex);
                }
            }
            foreach (ZlpDirectoryInfo dir in di.GetDirectories())
            {
                try
                {
                    FreeLogger.LogString("Deleting sub-directory: " + dir.FullName);
                    // The subfolder is emptied recursively first, so a failure on one nested item
                    // is logged and the other nested items are still removed before the recursive
                    // delete is tried.
                    EmptyDirectory(dir.FullName);
                    dir.Delete(true);
                }
                catch (Exception ex)
                {
                    FreeLogger.LogException("Failed deleting sub-directory: " + dir.FullName, ex);
                }
            }
            FreeLogger.LogString("Finished emptying directory: " + DirectoryPath);
        }
        /// <summary>
        /// Copies the source tree into the destination, creating the destination when missing and
        /// overwriting files that already exist there. Unlike EmptyDirectory, any failing file or
        /// subfolder is logged and then rethrown, so the whole copy stops at the first error.
        /// Callers rely on this: their RemoveDirectory of the source follows the copy, so when the
        /// copy throws the source is not deleted.
        /// </summary>
        private static void CopyDirectory(ZlpDirectoryInfo source, ZlpDirectoryInfo destination)
        {
            FreeLogger.LogString("Begin copying directory. Source: " + source.FullName + " - Destination: " + destination.FullName);
            if (!destination.Exists)
            {
                FreeLogger.LogString("Creating directory: " + destination.FullName);
                destination.Create();
            }

            // Copy all files.
            ZlpFileInfo[] files = source.GetFiles();
            foreach (ZlpFileInfo file in files)
            {
                try
                {
                    string dstFile = ZlpPathHelper.Combine(destination.FullName, file.Name);
                    FreeLogger.LogString("Copying file: " + file.FullName + " - Destination: " + dstFile);
                    file.CopyTo(dstFile, true);
                    ZlpFileInfo fInfo = new ZlpFileInfo(dstFile);
                    // Reads the copied file back from disk and logs whether it exists, as a check
                    // of the copy.
                    FreeLogger.LogString("File copied successfully: " + fInfo.Exists.ToString());
                }
                catch (Exception ex)
                {
                    FreeLogger.LogException("Failed copying file: " + file.FullName, ex);
                    throw;
                }
            }

            // Copy all sub-directories.
            ZlpDirectoryInfo[] dirs = source.GetDirectories();
            foreach (ZlpDirectoryInfo dir in dirs)
            {
                try
                {
                    string dstDir = ZlpPathHelper.Combine(destination.FullName, dir.Name);
                    // Recurses with the same name under the destination, so for example source\a\b
                    // ends up at destination\a\b.
                    CopyDirectory(dir, new ZlpDirectoryInfo(dstDir));
                }
                catch (Exception ex)
                {
                    FreeLogger.LogException("Failed copying directory: " + dir.FullName, ex);
                    throw;
                }
            }
            FreeLogger.LogString("Finished copying directory. Source: " + source.FullName + " - Destination: " + destination.FullName);
        }
        /// <summary>
        /// Removes a folder and its contents. It does nothing if the folder is missing, and any
        /// exception from the final delete is swallowed, so callers are never told about a failure
        /// except through the log.
        /// </summary>
        private static void RemoveDirectory(string path)
        {
            if (!ZlpIOHelper.DirectoryExists(path))
                return;
            FreeLogger.LogString("Begin removing directory: " + path);
            // The tree is emptied item by item first, so per-item failures get logged before the
            // recursive delete of the whole folder is tried.
            EmptyDirectory(path);
            try
            {
                FreeLogger.LogString("Attempting to delete directory: " + path);
                ZlpIOHelper.DeleteDirectory(path, true);
                // Logs True when the folder is gone after the delete and False when it is still
                // there.
                FreeLogger.LogString("Directory deleted successfully: "+(!ZlpIOHelper.DirectoryExists(path)).ToString());
            }
            catch (Exception)
            {
            }
        }

        //args: -clr 
        //args: -mvint 
        //args: -mvintappd
        //args: -mvbm
        //args: -mvbmappd
        //args: -rmappd
        //args: -cof
        static void Main(string[] args)
        {
            // Disables the Settings logging flag before Settings is used by any job below.
            Settings.EnableLogging = false;

            // The log is created next to the executable before any other step, because FreeLogger
            // silently drops messages until InitLog has run.
            FreeLogger.InitLog();
            FreeLogger.LogString("Start Free Cache");
            FreeLogger.LogString(":::::::::::::::::::::::::::::::::::::::::::::::");
            FreeLogger.LogString("Log object initialized successfully");
            FreeLogger.LogString("Log Init");
            FreeLogger.LogString("User: " + Environment.UserName);
            FreeLogger.LogString("Domain: " + Environment.UserDomainName);
            FreeLogger.LogString("OS Version: " + Environment.OSVersion.VersionString);
            FreeLogger.LogString("Machine Name: " + Environment.MachineName);
            FreeLogger.LogString("Processor Count: " + Environment.ProcessorCount);
            FreeLogger.LogString("Processor Architecture: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            FreeLogger.LogString("Processor Type: " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));

            // Sets the thread to the invariant culture, which CultureInfo("") creates, so any
            // culture-dependent work that follows does not depend on the machine's regional
            // settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("");
            // With no arguments, only the environment details are logged. Only args[0] is read, an
            // unknown value matches no branch, and the program exits without doing anything.
            if (args.Length == 0)
                return;

            // Deletes the configured cache folder from the root of every ready fixed drive.
            if (args[0] == "-clr")
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        // Drives that are not ready or are not fixed disks are skipped, so
                        // removable, network and optical drives are never touched.
                        if (!drive.IsReady)
                            continue;
                        if (drive.DriveType != DriveType.Fixed)
                            continue;

                        // remove dalvonia institional cache
                        string _tempPath = ZlpPathHelper.Combine(drive.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName);
                        // If combining the root with the configured folder name yields the root
                        // itself, the drive is skipped, so the job can never empty a whole drive.
                        if (String.Compare(_tempPath, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase) == 0)
                            continue;
                        if (ZlpIOHelper.DirectoryExists(_tempPath))
                        {
                            RemoveDirectory(_tempPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (args[0] == "-mvint")
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        if (!drive.IsReady)
                            continue;
                        if (drive.DriveType != DriveType.Fixed)
                            continue;

                        // Moves a fixed-named legacy cache folder at each drive root into the
                        // configured cache folder on the same drive. If the copy fails, the
                        // exception is caught below and the legacy folder is left in place.
                        string _tempPath = ZlpPathHelper.Combine(drive.RootDirectory.FullName, "_Dalvonia IntelligentCache");
                        if (String.Compare(_tempPath, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase) == 0)
                            continue;
                        if (ZlpIOHelper.DirectoryExists(_tempPath))
                        {
                            string dirPath = ZlpPathHelper.Combine(drive.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName);
                            CopyDirectory(new ZlpDirectoryInfo(_tempPath), new ZlpDirectoryInfo(dirPath));
                            RemoveDirectory(_tempPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (args[0] == "-mvintappd")
            {
                FreeLogger.LogString("Start Moving Intlli APPD to SeldaBex for all users");
                String CurrUserRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                FreeLogger.LogString("Current User profile path: " + CurrUserRoot);
                // Takes the parent of the current profile as the folder holding all user profiles,
                // for example C:\Users\someone gives C:\Users. Every subfolder there is then
                // treated as a profile.
                string UsersRoot = CurrUserRoot.Substring(0, CurrUserRoot.LastIndexOf(Path.DirectorySeparatorChar));
                FreeLogger.LogString("Users path: " + UsersRoot);
                foreach (ZlpDirectoryInfo userRoot in ZlpIOHelper.GetDirectories(UsersRoot, "*"))
                {


                    try
                    {
                        string dirBackupPath = ZlpPathHelper.Combine(userRoot.FullName, "AppData", "Roaming", "Zenmevio", "Dalvonia Intelligent");
                        if (ZlpIOHelper.DirectoryExists(dirBackupPath))
                        {
                            FreeLogger.LogString("Job path found, begin moving: " + dirBackupPath);
                            // The new path is formed by text replacement of the old product folder
                            // name with the branding product name inside the full path.
                            String tempnewbackpath = dirBackupPath.Replace("Dalvonia Intelligent", Settings.GetInstance()._brandingVars.ProductName);
                            FreeLogger.LogString("New job path: " + tempnewbackpath);
                            if (ZlpIOHelper.DirectoryExists(tempnewbackpath))
                            {
                                FreeLogger.LogString("SeldaBex directory already exist, Deleting old directory");
                                // Any existing target folder is deleted first, so the copy below
                                // produces a fresh copy of the old folder instead of a merge with
                                // leftover files.
                                RemoveDirectory(tempnewbackpath);
                            }
                            CopyDirectory(new ZlpDirectoryInfo(dirBackupPath), new ZlpDirectoryInfo(tempnewbackpath));
                            // The old folder is deleted only after CopyDirectory returns, because
                            // a copy failure throws and skips this line.
                            RemoveDirectory(dirBackupPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures are logged and also printed to the console, and the loop
                        // continues with the next profile.
                        FreeLogger.LogException("Exception moving Dalvonia Intelligent job directory in: " + userRoot, e);
                        Console.WriteLine(e);
                    }

                }
            }
            else if (args[0] == "-mvbm")
            {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        if (!drive.IsReady)
                            continue;
                        if (drive.DriveType != DriveType.Fixed)
                            continue;
                        // Does the same move as the -mvint branch, but the source is a different
                        // fixed-named folder at each drive root.
                        string _tempPath = ZlpPathHelper.Combine(drive.RootDirectory.FullName, "_SeldaBexCache");
                        if (String.Compare(_tempPath, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase) == 0)
                            continue;
                        if (ZlpIOHelper.DirectoryExists(_tempPath))
                        {
                            string dirPath = ZlpPathHelper.Combine(drive.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName);
                            CopyDirectory(new ZlpDirectoryInfo(_tempPath), new ZlpDirectoryInfo(dirPath));
                            RemoveDirectory(_tempPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (args[0] == "-mvbmappd")
            {
                FreeLogger.LogString("Start Moving SeldaBex APPD to Brand for all users");
                String CurrUserRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                FreeLogger.LogString("Current User profile path: " + CurrUserRoot);
                string UsersRoot = CurrUserRoot.Substring(0, CurrUserRoot.LastIndexOf(Path.DirectorySeparatorChar));
                FreeLogger.LogString("Users path: " + UsersRoot);
                foreach (ZlpDirectoryInfo userRoot in ZlpIOHelper.GetDirectories(UsersRoot, "*"))
                {
                    try
                    {
                        // Does the same as the -mvintappd branch for a second fixed product
                        // folder. In the new path, both the product folder name and the company
                        // folder name are replaced with the branding names.
                        string dirBackupPath = ZlpPathHelper.Combine(userRoot.FullName, "AppData", "Roaming", "Zenmevio", "SeldaBex");
                        if (ZlpIOHelper.DirectoryExists(dirBackupPath))
                        {
                            FreeLogger.LogString("Job path found, begin moving: " + dirBackupPath);
                            String tempnewbackpath = dirBackupPath.Replace("SeldaBex", Settings.GetInstance()._brandingVars.ProductName).Replace("Zenmevio", Settings.GetInstance()._brandingVars.CompanyName);
                            FreeLogger.LogString("New job path: " + tempnewbackpath);
                            if (ZlpIOHelper.DirectoryExists(tempnewbackpath))
                            {
                                FreeLogger.LogString("Brand directory already exist, Deleting old directory");
                                RemoveDirectory(tempnewbackpath);
                            }
                            CopyDirectory(new ZlpDirectoryInfo(dirBackupPath), new ZlpDirectoryInfo(tempnewbackpath));
                            RemoveDirectory(dirBackupPath);
                        }
                    }
                    catch (Exception e)
                    {
                        FreeLogger.LogException("Exception moving SeldaBex job directory in: " + userRoot, e);
                        Console.WriteLine(e);
                    }

                }
            }
            else if (args[0] == "-rmappd")
            {
                // Deletes, in every profile, the roaming application-data folder built from the
                // branding company and product names. Failures are ignored without any log entry.
                String CurrUserRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string UsersRoot = CurrUserRoot.Substring(0, CurrUserRoot.LastIndexOf(Path.DirectorySeparatorChar));
                // remove Brand appdata for each users
                foreach (ZlpDirectoryInfo userRoot in ZlpIOHelper.GetDirectories(UsersRoot, "*"))
                {
                    try
                    {
                        string dirBackupPath = ZlpPathHelper.Combine(userRoot.FullName, "AppData", "Roaming",
                                                            Settings.GetInstance()._brandingVars.CompanyName,
                                                            Settings.GetInstance()._brandingVars.ProductName);
                        if (ZlpIOHelper.DirectoryExists(dirBackupPath))
                        {
                            RemoveDirectory(dirBackupPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (args[0] == "-cof")
            {
                // Empties cache folders without deleting them. First, in each account folder under
                // the configured cache folder on every fixed drive, it empties three named
                // subfolders. EmptyDirectory skips any of them that do not exist.
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    try
                    {
                        if (!drive.IsReady)
                            continue;
                        if (drive.DriveType != DriveType.Fixed)
                            continue;
                        // Empty temp folders

                        string dirPath = ZlpPathHelper.Combine(drive.RootDirectory.FullName, Settings.GetInstance().DalvoniaCacheDirName);
                        if (String.Compare(dirPath, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase) == 0)
                            continue;
                        if (ZlpIOHelper.DirectoryExists(dirPath))
                        {
                            foreach (ZlpDirectoryInfo account in ZlpIOHelper.GetDirectories(dirPath, "*"))
                            {
                                EmptyDirectory(ZlpPathHelper.Combine(account.FullName, "BackupCache"));
                                EmptyDirectory(ZlpPathHelper.Combine(account.FullName, "DeDupTemp"));
                                EmptyDirectory(ZlpPathHelper.Combine(account.FullName, "ThumbsCache"));
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    // The second stage runs only when LoadFeaturesXML reports success. UpdatePaths
                    // is called before the three path properties are read, so the folders emptied
                    // are the ones set by that update.
                    if (Settings.GetInstance().LoadFeaturesXML())
                    {
                        Settings.GetInstance().UpdatePaths();

                        EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);
                        EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath);
                        EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
