/*
 * Runs the external rdiff executable to make per-file signatures, deltas against those signatures,
 * and patched files. The outputs go to temp folders under names built from a hash of each source
 * path. DoRsync is the main entry: it kills any leftover process, then creates a signature when
 * none exists or the block-level backup set period has passed, and otherwise writes a delta.
 * PatchRSync applies a delta and polls a wait handle so the run can be aborted. The current
 * process and a volatile running flag are shared, so AbortRSyncOPs on another thread can kill the
 * run; each new run disposes and replaces the previous process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GenieLog;
using Xceed.Zip;
using Dalvonia.CommonTypes;
using ZetaLongPaths;

namespace Dalvonia.DeltaManagers
{
    public class RSyncManager
    {
        // ReSharper disable once InconsistentNaming
        private volatile bool _bIsrdiffRunning;
        /// <summary>
        /// The last started rdiff process. Each run disposes the previous instance before replacing
        /// it, and AbortRSyncOPs reads it from another thread.
        /// </summary>
        private Process _rdiffProc;

        /// <summary>
        /// Mixes outcomes and decisions. UseRSync returns GenerateSignature or GenerateDelta as the
        /// next step, CreateSignature returns SuccessSignatureCreated or FailedRSync, and
        /// PatchRSync returns Success. DoRsync returns Success after a delta or passes on
        /// CreateSignature's code. Implicit numbering gives GenerateSignature 2,
        /// SuccessSignatureCreated 3 and GenerateDelta 4.
        /// </summary>
        public enum ErrorCodes
        {
            Success = 0,
            FailedRSync = 1,
            GenerateSignature,
            SuccessSignatureCreated,
            GenerateDelta
        }
        public void AbortRSyncOPs()
        {
            // Copied to a local, so the reference checked for null is the same one that gets
            // killed, even if a run replaces the field meanwhile.
            var proc = _rdiffProc;
            if(proc == null)
                return;

            // Kill is tried only while the flag shows a wait in progress.
            // InvalidOperationException, thrown when the process has already exited, and
            // Win32Exception from Kill are swallowed.
            if (IsrdiffRunning())
            {
                try
                {
                    proc.Kill();
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
        }
        public bool IsrdiffRunning()
        {
            return _bIsrdiffRunning;
        }
        /// <summary>
        /// The signature lives at RSyncTempFolder\&lt;hash of path&gt;.sig. UseRSync, DoRsync,
        /// CreateSignature, NeedNewSignature and RemoveDeltaResidues all look it up here, so they
        /// agree on the location.
        /// </summary>
        public static string GetSignatureFilePath(string sFileLocation)
        {
            var tempPath = Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder;

            var sSignatureFileName = Platform.ComputeHashEx(sFileLocation).ToString();
            sSignatureFileName += ".sig";

            return ZlpPathHelper.Combine(tempPath, sSignatureFileName);
        }
        /// <summary>
        /// Deltas use the same hash-of-path name with .zxd, but in RSyncBlocksTemp, a different
        /// folder from the signatures.
        /// </summary>
        public string GetDeltaFilePath(string sFileLocation)
        {
            var tempPath = Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp;

            var sBlockFileName = Platform.ComputeHashEx(sFileLocation).ToString();
            sBlockFileName += ".zxd";

            return ZlpPathHelper.Combine(tempPath, sBlockFileName);
        }
        /// <summary>
        /// Checks only whether a signature file exists: present means a delta can be made, absent
        /// means a signature must be made first. It skips the NeedNewSignature expiry check that
        /// DoRsync applies.
        /// </summary>
        public ErrorCodes UseRSync(string sCurrentFilePath)
        {
            CoreStaticMembers.ologger.LogToFile("Checking signature for file: " + sCurrentFilePath);
            bool bSigExists = ZlpIOHelper.FileExists(GetSignatureFilePath(sCurrentFilePath));
            if (bSigExists)
                return ErrorCodes.GenerateDelta;
            return ErrorCodes.GenerateSignature;
        }
        /// <summary>
        /// With removeDeltaOnly false, the signature is deleted as well as the delta, so the next
        /// DoRsync creates a new signature. DoRsync passes true to clear only the old delta before
        /// writing a new one.
        /// </summary>
        public void RemoveDeltaResidues(string sFileLocation, bool removeDeltaOnly)
        {
            CoreStaticMembers.ologger.LogToFile("Begin removing delta residues");

            if (!removeDeltaOnly)
            {
                var sSignatureFileLocation = GetSignatureFilePath(sFileLocation);
                CoreStaticMembers.ologger.LogToFile("Deleting signature file: " + sSignatureFileLocation);
                if (ZlpIOHelper.FileExists(sSignatureFileLocation))
                {
                    try
                    {
                        var counter = 0;
                        // Up to 10 delete attempts, with a 1 s pause after each attempt that
                        // leaves the file in place. counter runs 0 to 9 before the test fails, so
                        // a file that stays locked costs about 10 s before the error is logged.
                        while (ZlpIOHelper.FileExists(sSignatureFileLocation) && counter++ < 10)
                        {
                            ZlpIOHelper.DeleteFile(sSignatureFileLocation);
                            if (ZlpIOHelper.FileExists(sSignatureFileLocation))
                                Thread.Sleep(1000);
                        }
                        if (ZlpIOHelper.FileExists(sSignatureFileLocation))
                            CoreStaticMembers.ologger.LogError("***** FAILED DELETING SIGNATURE FILE *****");
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + sSignatureFileLocation, LogActionStatus.Fail, LogActionType.Backup);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Fail, LogActionType.Backup);
                    }
                    CoreStaticMembers.ologger.LogToFile("Signature file deleted: " + (!ZlpIOHelper.FileExists(sSignatureFileLocation)));
                }
                else
                    CoreStaticMembers.ologger.LogToFile("Cannot find signature file: " + sSignatureFileLocation);
            }

            // The delta gets one delete attempt whatever removeDeltaOnly is, and a failure is only
            // logged.
            var sDeltaLocation = GetDeltaFilePath(sFileLocation);
            if (ZlpIOHelper.FileExists(sDeltaLocation))
            {
                try
                {
                    ZlpIOHelper.DeleteFile(sDeltaLocation);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + sDeltaLocation, LogActionStatus.Fail, LogActionType.Backup);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Fail, LogActionType.Backup);
                }
            }
        }

        /// <summary>
        /// File name, inside JobFolder, of the marker that holds the last rdiff process id.
        /// </summary>
        private static string rdiffIdMark = "rdfpid";
        /// <summary>
        /// Writes the id as decimal text, replacing any earlier value, for KillLastRdiffSession to
        /// read back.
        /// </summary>
        private void SaveLastRdiffProcID(int procId)
        {
            var pathHash = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, rdiffIdMark);
            ZlpIOHelper.WriteAllText(pathHash, procId.ToString(), null);

            CoreStaticMembers.ologger.LogToFile("Current rdiff procID saved. ProcId: " + procId);
        }
        /// <summary>
        /// Reads the saved process id and kills that process. A missing or empty marker returns
        /// quietly. A non-numeric id, or an id with no running process (GetProcessById throws
        /// ArgumentException), is logged and ignored.
        /// </summary>
        public static void KillLastRdiffSession()
        {
            var pathHash = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, rdiffIdMark);
            if (!ZlpIOHelper.FileExists(pathHash))
                return;

            var procId = -1;
            try
            {
                var sProcId = ZlpIOHelper.ReadAllText(pathHash);
                if (string.IsNullOrEmpty(sProcId))
                    return;

                procId = int.Parse(sProcId);
                CoreStaticMembers.ologger.LogToFile("Found orphaned rdiff process running. ProcID: " + procId);
                var rProc = Process.GetProcessById(procId);
                if(rProc != null)
                    rProc.Kill();
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException(string.Format("Failed killing orphan rdiff process. Process ID: {0}", procId), e);
            }
        }
        /// <summary>
        /// Runs rdiff signature into a .tmp file and renames it to the final .sig path only after a
        /// zero exit code, so a failed run leaves nothing at the path DoRsync and UseRSync test.
        /// Every failure sets signaturePath to empty and returns FailedRSync.
        /// </summary>
        private ErrorCodes CreateSignature(string source, out string signaturePath, string VolumePath = null)
        {
            CoreStaticMembers.ologger.LogToFile("Begin creating signiture file");
            ErrorCodes rc = ErrorCodes.FailedRSync;

            var sigPath = GetSignatureFilePath(source);
            var originalSigPathValue = sigPath;

            sigPath = sigPath + ".tmp";
            // A .tmp left by an earlier run is removed first, and a failed delete is ignored.
            if (ZlpIOHelper.FileExists(sigPath))
            {
                try
                {
                    ZlpIOHelper.DeleteFile(sigPath);
                }
                catch (Exception)
                {
                }
            }

            // Value for rdiff's -c option: NumberofCPUCores 1 gives "0", 2 gives "1", and any
            // other count, such as 4, keeps the default "2".
            String cpuCores = "2";
            switch (CoreStaticMembers.oSettings.NumberofCPUCores)
            {
                case 1:
                    cpuCores = "0"; //rdiff configuration setting
                    break;
                case 2:
                    cpuCores = "1"; //rdiff configuration setting
                    break;
            }

            if (!ZlpIOHelper.DirectoryExists(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder))
                ZlpIOHelper.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder);

            CoreStaticMembers.ologger.LogToFile("Begin creating signature file: " + sigPath);

            // When VolumePath is set, rdiff reads that path instead of source. The signature is
            // still named from the hash of source, so later lookups by source find it.
            var sArgs = String.Format("signature -c {0} \"{1}\" \"{2}\"", cpuCores, string.IsNullOrEmpty(VolumePath) ? source : VolumePath, sigPath);
            // Releases the previous run's process object before _rdiffProc is replaced.
            if (_rdiffProc != null)
                _rdiffProc.Dispose();
            Settings oSettings = Settings.GetInstance();
            try
            {
                // With UseShellExecute true the output streams are not redirected. Success is
                // judged only from ExitCode and the presence of the output file.
                var startInfo = new ProcessStartInfo
                {
                    FileName = oSettings._DalvoniaPaths.RSyncExecPath,
                    Arguments = sArgs,
                    CreateNoWindow = true,
					WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory,

                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                _rdiffProc = Process.Start(startInfo);
                if (_rdiffProc == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArgs, LogActionStatus.Warning, LogActionType.Create);
                    CoreStaticMembers.ologger.LogToFile("Process instance is null", LogActionStatus.Warning, LogActionType.Create);
                    signaturePath = string.Empty;
                    if (ZlpIOHelper.FileExists(sigPath))
                    {
                        try
                        {
                            ZlpIOHelper.DeleteFile(sigPath);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    return ErrorCodes.FailedRSync;
                }

                // The flag covers only the blocking wait, so AbortRSyncOPs kills the process only
                // while this thread is waiting on it.
                _bIsrdiffRunning = true;
                _rdiffProc.WaitForExit();
                _bIsrdiffRunning = false;
                if (_rdiffProc.ExitCode != 0)
                {
                    CoreStaticMembers.ologger.LogToFile("Process returned code: "+_rdiffProc.ExitCode, LogActionStatus.Warning, LogActionType.Create);
                    signaturePath = string.Empty;
                    if (ZlpIOHelper.FileExists(sigPath))
                    {
                        try
                        {
                            ZlpIOHelper.DeleteFile(sigPath);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    return ErrorCodes.FailedRSync;
                }


                CoreStaticMembers.ologger.LogToFile(String.Format("Renaming signature file: {0} to {1}", sigPath, originalSigPathValue));
                // The rename is what puts the signature at its final path. If no file exists there
                // afterwards, the run counts as failed.
                ZlpIOHelper.MoveFile(sigPath, originalSigPathValue);
                if (!ZlpIOHelper.FileExists(originalSigPathValue))
                {
                    CoreStaticMembers.ologger.LogError("Failed renaming signature file.");
                    signaturePath = "";
                    return ErrorCodes.FailedRSync;
                }

            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArgs, LogActionStatus.Warning, LogActionType.Backup);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Warning, LogActionType.Backup);
                signaturePath = string.Empty;
                return ErrorCodes.FailedRSync;
            }


            // On success, the out value is the final .sig path and the code is
            // SuccessSignatureCreated; otherwise rc stays FailedRSync.
            if (!string.IsNullOrEmpty(originalSigPathValue) && ZlpIOHelper.FileExists(originalSigPathValue))
            {
                CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
                CoreStaticMembers.ologger.LogToFile("signature file generated: " + originalSigPathValue);

                var oFileInfo = new ZlpFileInfo(originalSigPathValue);
                CoreStaticMembers.ologger.LogToFile("signature creation date: " + oFileInfo.CreationTime.ToUniversalTime().ToShortDateString());
                rc = ErrorCodes.SuccessSignatureCreated;
                signaturePath = originalSigPathValue;
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(originalSigPathValue) ? "RSync signature completed but output path string got corrupted in memory" : "Rsync signature Completed but no signature file was generated", LogActionStatus.Fail, LogActionType.Create);
                signaturePath = string.Empty;
            }
            return rc;
        }
        /// <summary>
        /// Returns true only when block-level backup sets are enabled, the period is valid, and the
        /// signature's last write time plus the period in days is already past in UTC. Example:
        /// written 10 days ago with a 7-day period gives a due date 3 days ago, so true. Any
        /// exception returns false.
        /// </summary>
        public static bool NeedNewSignature(string source)
        {
            try
            {
                if (!Settings.GetInstance().IsBlockLevelBackupSetsEnabled())
                    return false;

                var period = Settings.GetInstance().GetBLBackupSetPeriod();
            
                // Int32.MaxValue is treated as an invalid period and turns the check off, so no
                // date is added.
                if (period == Int32.MaxValue)
                {
                    CoreStaticMembers.ologger.LogError("Invalid BL backup set period specified in features. Backup set feature will not apply");
                    return false;
                }

                CoreStaticMembers.ologger.LogToFile(String.Format("BL Backup sets are enabled with period of {0} days", period));

                var oSig = new ZlpFileInfo(GetSignatureFilePath(source));
                var sigLastDate = oSig.LastWriteTime.ToUniversalTime();

                CoreStaticMembers.ologger.LogToFile("Checking signature dates for file: " + source);
                CoreStaticMembers.ologger.LogToFile("Signature Creation Date: " + sigLastDate.ToShortDateString());
                var newSigDueDate = sigLastDate.AddDays(period);

                CoreStaticMembers.ologger.LogToFile("New Signature Due Date: " + newSigDueDate.ToShortDateString());
                return newSigDueDate < DateTime.UtcNow;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed comapring BL backup set due dates", e);
            }

            return false;
        }
        /// <summary>
        /// Returns FailedRSync for an empty or missing source. If the signature is missing or
        /// expired it returns CreateSignature's result; otherwise it runs rdiff delta. After a zero
        /// exit it returns Success even when no delta file appeared, with Output empty, so callers
        /// must check Output as well as the code.
        /// </summary>
        public ErrorCodes DoRsync(string source, out string Output, string VolumePath = null)
        {
            CoreStaticMembers.ologger.LogToFile("DoRsync.Begin");
            // Kills any process recorded in the JobFolder marker before a new run starts.
            KillLastRdiffSession();
            if (String.IsNullOrEmpty(source))
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", LogActionStatus.Warning, LogActionType.Create);
                CoreStaticMembers.ologger.LogToFile("DoRsync.End");
                Output = String.Empty;
                return ErrorCodes.FailedRSync;
            }
            if(!ZlpIOHelper.FileExists(source))
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, File not found: " + source, LogActionStatus.Warning, LogActionType.Create);
                CoreStaticMembers.ologger.LogToFile("DoRsync.End");
                Output = String.Empty;
                return ErrorCodes.FailedRSync;
            }

            var sigPath = GetSignatureFilePath(source);
            if (!ZlpIOHelper.FileExists(sigPath))
            {
                CoreStaticMembers.ologger.LogToFile("Cannot find signature file, creating a new file");
                return CreateSignature(source, out Output, VolumePath);
            }

            if (NeedNewSignature(source))
            {
                CoreStaticMembers.ologger.LogToFile("Signature expiery date passed. Will create a new signature for file: " + source);
                // On expiry, the source's entries are removed through oVersioningManager and the
                // old signature is deleted. This call then returns the result of creating the new
                // signature instead of a delta.
                CoreStaticMembers.oVersioningManager.RemoveMultiItems(new List<string>() { source });
                ZlpIOHelper.DeleteFile(sigPath);
                CoreStaticMembers.ologger.LogToFile("Cannot find signature file, creating a new file");
                return CreateSignature(source, out Output, VolumePath);
            }

            CoreStaticMembers.ologger.LogToFile("Removing old block files");
            // Clears only the previous delta and keeps the signature the new delta is computed
            // against.
            RemoveDeltaResidues(source, true);
            String cpuCores = "2";
            switch (CoreStaticMembers.oSettings.NumberofCPUCores)
            {
                case 1:
                    cpuCores = "0"; //rdiff configuration setting
                    break;
                case 2:
                    cpuCores = "1"; //rdiff configuration setting
                    break;
            }


            if (!ZlpIOHelper.DirectoryExists(Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp))
                ZlpIOHelper.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp);

            var deltaOutPath = GetDeltaFilePath(source);

            var sArgs = String.Empty;
            // Arguments run in this order: the signature, the file to read (VolumePath when set),
            // then the output path. The output is named from source, not from VolumePath.
            sArgs = String.Format("delta -c {0} \"{1}\" \"{2}\" \"{3}\"", cpuCores, sigPath, string.IsNullOrEmpty(VolumePath) ? source : VolumePath, deltaOutPath);
            if (_rdiffProc != null)
                _rdiffProc.Dispose();
            Settings oSettings = Settings.GetInstance();
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = oSettings._DalvoniaPaths.RSyncExecPath,
                    Arguments = sArgs,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
					WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory,

                };
                _rdiffProc = Process.Start(startInfo);
                if (_rdiffProc == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArgs, LogActionStatus.Warning, LogActionType.Create);
                    CoreStaticMembers.ologger.LogToFile("Process instance is null", LogActionStatus.Warning, LogActionType.Create);
                    CoreStaticMembers.ologger.LogToFile("Rsync.End");
                    Output = String.Empty;
                    return ErrorCodes.FailedRSync;
                }
                _bIsrdiffRunning = true;
                _rdiffProc.WaitForExit();
                _bIsrdiffRunning = false;
                if (_rdiffProc.ExitCode != 0)
                {
                    CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode, LogActionStatus.Warning, LogActionType.Create);
                    CoreStaticMembers.ologger.LogToFile("Rsync.End");
                    Output = String.Empty;
                    return ErrorCodes.FailedRSync;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArgs, LogActionStatus.Warning, LogActionType.Backup);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Warning, LogActionType.Backup);
                CoreStaticMembers.ologger.LogToFile("Rsync.End");
                Output = String.Empty;
                return ErrorCodes.FailedRSync;
            }

            if (!string.IsNullOrEmpty(deltaOutPath) && ZlpIOHelper.FileExists(deltaOutPath))
            {
                CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
                CoreStaticMembers.ologger.LogToFile("Delta file generated: " + deltaOutPath);
                Output = deltaOutPath;
            }
            else
            {
                CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(deltaOutPath) ? "rdiff completed but output delta path string got corrupted in memory" : "rdiff Completed but no delta file was generated", LogActionStatus.Fail, LogActionType.Create);
                Output = String.Empty;
            }



            return ErrorCodes.Success;
        }

        /// <summary>
        /// Runs rdiff patch with SourceFile as the base and DeltaFile as the delta, writing
        /// DestinationFile. AbortHandle is polled every 500 ms, and a signalled handle kills rdiff
        /// and yields FailedRSync.
        /// </summary>
        public ErrorCodes PatchRSync(string SourceFile, string DeltaFile, string DestinationFile, ManualResetEvent AbortHandle)
        {
            CoreStaticMembers.ologger.LogToFile("PatchRSync.Begin");

            if (string.IsNullOrEmpty(SourceFile) || string.IsNullOrEmpty(DeltaFile))
            {
                CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", LogActionStatus.Warning, LogActionType.Create);
                CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                return ErrorCodes.FailedRSync;
            }

            var longFilePath = String.Empty;
            // Destinations longer than 255 characters are patched into a cache folder at the root
            // of the destination's drive, then moved to the long path. Example: a 300-character
            // path on D: ending in report.docx is first written to
            // D:\<DalvoniaCacheDirName>\report.docx.
            if (DestinationFile.Length > 255)
            {
                longFilePath = DestinationFile;
                var dalvoniaPath = ZlpPathHelper.Combine(ZlpPathHelper.GetPathRoot(DestinationFile),
                    Settings.GetInstance().DalvoniaCacheDirName);
                if (!ZlpIOHelper.DirectoryExists(dalvoniaPath))
                {
                    try
                    {
                        ZlpIOHelper.CreateDirectory(dalvoniaPath);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile(
                            "Failed creating Dalvonia cashe for long path rdiff : " + e.Message,
                            LogActionStatus.Warning, LogActionType.Create);
                    }
                }
                DestinationFile = ZlpPathHelper.Combine(dalvoniaPath,
                    ZlpPathHelper.GetFileNameFromFilePath(longFilePath));
            }

            var sArgs = String.Empty;
            sArgs = String.Format("patch \"{0}\" \"{1}\" \"{2}\"", SourceFile, DeltaFile, DestinationFile);
            if (_rdiffProc != null)
                _rdiffProc.Dispose();
            Settings oSettings = Settings.GetInstance();
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = oSettings._DalvoniaPaths.RSyncExecPath,
                    Arguments = sArgs,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    // ReSharper disable once AssignNullToNotNullAttribute
                    WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory
                };
                _rdiffProc = Process.Start(startInfo);
                if (_rdiffProc == null)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArgs, LogActionStatus.Warning, LogActionType.Create);
                    CoreStaticMembers.ologger.LogToFile("Process instance is null", LogActionStatus.Warning, LogActionType.Create);
                    CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                    return ErrorCodes.FailedRSync;
                }
                _bIsrdiffRunning = true;

                bool bIsAborted = false;
                // Polls instead of calling WaitForExit so the abort handle can be checked.
                // WaitOne(0) tests the handle without blocking.
                while(!_rdiffProc.HasExited)
                {
                    if (AbortHandle.WaitOne(0))
                    {
                        _rdiffProc.Kill();
                        bIsAborted = true;
                        break;
                    }
                    Thread.Sleep(500);
                }

                _bIsrdiffRunning = false;
                // Either a non-zero exit code or an abort yields FailedRSync.
                if (_rdiffProc.ExitCode != 0 | bIsAborted)
                {
                    CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode, LogActionStatus.Warning, LogActionType.Create);
                    CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                    return ErrorCodes.FailedRSync;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + sArgs, LogActionStatus.Warning, LogActionType.Backup);
                CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Warning, LogActionType.Backup);
                CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                return ErrorCodes.FailedRSync;
            }

            if      (!string.IsNullOrEmpty(DestinationFile) && ZlpIOHelper.FileExists(DestinationFile))
            {
                // Only a long-path run sets longFilePath. Its output is moved from the cache
                // folder to the real destination; if the move fails, the cached copy is deleted
                // and the call fails.
                if (!string.IsNullOrEmpty(DestinationFile) && !string.IsNullOrEmpty(longFilePath))
                {
                    try
                    {
                        ZlpIOHelper.MoveFile(DestinationFile, longFilePath);
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed moving file to: " + longFilePath, LogActionStatus.Fail, LogActionType.Create);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, LogActionStatus.Fail, LogActionType.Create);
                        try
                        {
                            ZlpIOHelper.DeleteFile(DestinationFile);
                        }
                        catch (Exception)
                        {
                        }
                        CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
                        return ErrorCodes.FailedRSync;
                    }
                }

                CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
                CoreStaticMembers.ologger.LogToFile("File generated: " + DestinationFile);
            }
            else
            {
                // A zero exit with no destination file is still a failure here, unlike DoRsync,
                // which returns Success with an empty Output.
                CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(DestinationFile) ? "rdiff completed but output block path string got corrupted in memory" : "rdiff Completed but no block file was generated", LogActionStatus.Fail, LogActionType.Create);
                return ErrorCodes.FailedRSync;
            }

            return ErrorCodes.Success;
        }
    }
}
