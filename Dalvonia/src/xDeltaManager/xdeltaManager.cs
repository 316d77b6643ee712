using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.DeltaManagers;
using GenieLog;
using ZetaLongPaths;

namespace Dalvonia.xDeltaManager
{
    // Block-level deltas of a file against its base copy, made by the external xdelta3
    // (_DalvoniaPaths.xDeltaExecPath). The base copy of a file is kept in the xdelta temp folder
    // under the hash of its path (GetBaseFilePath); a delta goes to the xdelta blocks folder.
    public class xdeltaManager
    {
        public enum ErrorCodes
        {
            ErrSuccess = 0,
            ErrStartNewVersion = 1,
            ErrFailFindBase = 2,
            ErrFailed = 3
        }

        private Process _xdeltaProc;

        public static string GetBaseFilePath(string sFileLocation)
        {
            return ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.xDeltaTempFolder,
                Platform.ComputeHashEx(sFileLocation) + ZlpPathHelper.GetExtension(sFileLocation));
        }

        public static string GetDeltaFilePath(string sFileLocation)
        {
            return ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.xDeltaBlocksTemp,
                Platform.ComputeHashEx(sFileLocation) + ".zxd");
        }

        // A delta can be made when the file has a base copy.
        public ErrorCodes IsUseXdeltaOnFile(string sFileLocation)
        {
            return ZlpIOHelper.FileExists(GetBaseFilePath(sFileLocation)) ? ErrorCodes.ErrSuccess : ErrorCodes.ErrFailFindBase;
        }

        // Makes the delta of the file (read through sVolumePath when given) against its base. With no
        // base, ErrFailFindBase; when the base set has expired, the delta fails or is not smaller than
        // the file, ErrStartNewVersion: the whole file becomes the new base.
        public ErrorCodes DoxDelta(string sFileLocation, out string sDeltaFilePath, string sVolumePath)
        {
            sDeltaFilePath = string.Empty;
            string sBasePath = GetBaseFilePath(sFileLocation);
            if (!ZlpIOHelper.FileExists(sBasePath))
            {
                CoreStaticMembers.ologger.LogToFile("xdelta: no base file for: " + sFileLocation);
                return ErrorCodes.ErrFailFindBase;
            }

            if (NeedNewBase(sBasePath))
            {
                CoreStaticMembers.ologger.LogToFile("xdelta: base set period expired, new base for: " + sFileLocation);
                CoreStaticMembers.oVersioningManager.RemoveMultiItems(new List<string>() { sFileLocation });
                return ErrorCodes.ErrStartNewVersion;
            }

            RemoveDeltaResidues(sFileLocation, true);
            string sBlocksFolder = Settings.GetInstance()._DalvoniaPaths.xDeltaBlocksTemp;
            if (!ZlpIOHelper.DirectoryExists(sBlocksFolder))
                ZlpIOHelper.CreateDirectory(sBlocksFolder);

            string sSource = string.IsNullOrEmpty(sVolumePath) ? sFileLocation : sVolumePath;
            string sDeltaPath = GetDeltaFilePath(sFileLocation);
            string sArgs = string.Format("-e -f -s \"{0}\" \"{1}\" \"{2}\"", sBasePath, sSource, sDeltaPath);
            Settings oSettings = Settings.GetInstance();
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = oSettings._DalvoniaPaths.xDeltaExecPath,
                    Arguments = sArgs,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory
                };
                _xdeltaProc = Process.Start(startInfo);
                _xdeltaProc.WaitForExit();
                if (_xdeltaProc.ExitCode != 0 || !ZlpIOHelper.FileExists(sDeltaPath))
                {
                    CoreStaticMembers.ologger.LogToFile("xdelta failed with code " + _xdeltaProc.ExitCode + " for: " + sFileLocation, LogActionStatus.Warning, LogActionType.Create);
                    RemoveDeltaResidues(sFileLocation, true);
                    return ErrorCodes.ErrStartNewVersion;
                }
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed running xdelta with params: " + sArgs, e);
                RemoveDeltaResidues(sFileLocation, true);
                return ErrorCodes.ErrStartNewVersion;
            }
            finally
            {
                _xdeltaProc = null;
            }

            if (new ZlpFileInfo(sDeltaPath).Length >= new ZlpFileInfo(sSource).Length)
            {
                CoreStaticMembers.ologger.LogToFile("xdelta: delta not smaller than the file, new base for: " + sFileLocation);
                RemoveDeltaResidues(sFileLocation, true);
                return ErrorCodes.ErrStartNewVersion;
            }

            sDeltaFilePath = sDeltaPath;
            return ErrorCodes.ErrSuccess;
        }

        // Rebuilds a version from its base and delta into sDestinationFile (xdelta3 -d); stops when
        // the abort handle is set.
        public ErrorCodes MergeDeltaFiles(string sBaseFile, string sDeltaFile, string sDestinationFile, System.Threading.ManualResetEvent AbortHandle)
        {
            if (string.IsNullOrEmpty(sBaseFile) || !ZlpIOHelper.FileExists(sBaseFile))
                return ErrorCodes.ErrFailFindBase;
            if (string.IsNullOrEmpty(sDeltaFile) || !ZlpIOHelper.FileExists(sDeltaFile))
                return ErrorCodes.ErrFailed;

            string sArgs = string.Format("-d -f -s \"{0}\" \"{1}\" \"{2}\"", sBaseFile, sDeltaFile, sDestinationFile);
            Settings oSettings = Settings.GetInstance();
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = oSettings._DalvoniaPaths.xDeltaExecPath,
                    Arguments = sArgs,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory
                };
                _xdeltaProc = Process.Start(startInfo);
                while (!_xdeltaProc.WaitForExit(500))
                {
                    if (AbortHandle != null && AbortHandle.WaitOne(0))
                    {
                        AbortXDeltaOPs();
                        return ErrorCodes.ErrFailed;
                    }
                }
                return _xdeltaProc.ExitCode == 0 && ZlpIOHelper.FileExists(sDestinationFile) ? ErrorCodes.ErrSuccess : ErrorCodes.ErrFailed;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed running xdelta with params: " + sArgs, e);
                return ErrorCodes.ErrFailed;
            }
            finally
            {
                _xdeltaProc = null;
            }
        }

        // The backup set period of the features (days), counted from the base's last write.
        private static bool NeedNewBase(string sBasePath)
        {
            try
            {
                Settings settings = Settings.GetInstance();
                if (!settings.IsBlockLevelBackupSetsEnabled())
                    return false;
                int period = settings.GetBLBackupSetPeriod();
                if (period == Int32.MaxValue)
                    return false;
                return new ZlpFileInfo(sBasePath).LastWriteTime.ToUniversalTime().AddDays(period) < DateTime.UtcNow;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed comparing BL backup set due dates", e);
                return false;
            }
        }

        // Removes the file's delta and, unless bRemoveDeltaOnly, its base copy.
        public void RemoveDeltaResidues(string sFileLocation, bool bRemoveDeltaOnly)
        {
            List<string> paths = new List<string>() { GetDeltaFilePath(sFileLocation) };
            if (!bRemoveDeltaOnly)
                paths.Add(GetBaseFilePath(sFileLocation));
            foreach (string path in paths)
            {
                try
                {
                    if (ZlpIOHelper.FileExists(path))
                        ZlpIOHelper.DeleteFile(path);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogException("Failed to delete file: " + path, e);
                }
            }
        }

        public void AbortXDeltaOPs()
        {
            Process process = _xdeltaProc;
            try
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
            catch (Exception)
            {
            }
        }
    }
}
