/*
 * Packs the program's log files into one zip archive and sends it to the online service as an
 * exception-log upload. SendLogs is the entry point. CompressLogs must leave a zip on disk before
 * UploadLogs runs. UploadLogs writes system metadata for the archive and hands the archive's
 * directory to an Upload handler. The result then comes back through the event handlers: a
 * reported success stores the upload time in the archive config, and both the success and the
 * error path empty the archive temp path. SendLogs catches any exception, so callers never see
 * one.
 */
using System;
using System.Collections.Generic;
using Dalvonia.OnlineHandler;
using Xceed.Zip;
using Dalvonia.ContinueBackupManager;
using System.IO;
using Xceed.FileSystem;
using Xceed.Compression;
using ZetaLongPaths;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.LogsManager
{
    public class ForcedLogsManager
    {
        private string _compLogsFile { get; set; }
        /// <summary>
        /// The "temp" folder under the logs folder. The constructor creates it, and the zip always
        /// lives there under the fixed name "logs.zip", so each run writes to the same file.
        /// </summary>
        private string _compLogsDir { get; set; }
        /// <summary>
        /// Holds the handler made by the latest SendLogsToServer call. Each call replaces it and
        /// subscribes this instance's handlers on the new object.
        /// </summary>
        private Upload _uploadHandler;

        public ForcedLogsManager()
        {
            this._compLogsDir = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.LogsFolder, "temp");
            if (!ZlpIOHelper.DirectoryExists(this._compLogsDir))
            {
                ZlpIOHelper.CreateDirectory(this._compLogsDir);
            }
            this._compLogsFile = ZlpPathHelper.Combine(this._compLogsDir, "logs.zip");
        }

        /// <summary>
        /// Nothing is uploaded when compression reports no zip on disk. Returning without an upload
        /// is the only signal of that case, because the catch drops any exception.
        /// </summary>
        public void SendLogs()
        {
            try
            {
                if(!this.CompressLogs())
                    return;
                this.UploadLogs(this._compLogsFile);
            }
            catch (Exception e)
            {
                
            }
        }

        /// <summary>
        /// Returns true as soon as the upload request is sent, not when the upload ends; the
        /// outcome arrives later in OnUploadComplete or OnUploadError. A metadata failure is thrown
        /// into this method's own catch, so it is logged and returns false like any other
        /// exception.
        /// </summary>
        private bool UploadLogs(string compressedLogPath)
        {
            try
            {
                if (!BackupDataArchiveManager.GenerateSystemMetaData(compressedLogPath, UploadArchiveType.ExceptionLog))
                {
                    throw new Exception("Failed Generating Meta File");
                }
                else
                {
                    // Passes the folder that holds the zip, not the zip's own path.
                    this.SendLogsToServer(ZlpPathHelper.GetDirectoryPathNameFromFilePath(compressedLogPath));
                    return true;
                }
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogException("Exception uploading Dalvonia system archive");
                CoreStaticMembers.ologger.LogException("Reason: ", Ex);
                return false;
            }
        }

        /// <summary>
        /// The three handlers are subscribed before vSendOnlineHandlerRequest runs, so events
        /// raised during that call still reach them. The same directory is given both to the
        /// constructor and as the custom upload directory.
        /// </summary>
        private void SendLogsToServer(string CompressedLogsPath)
        {
            this._uploadHandler = new Upload(false, true, CompressedLogsPath);
            this._uploadHandler.OnlineHandlerErrorEvent += OnUploadError;
            this._uploadHandler.UploadFilesCompleteEvent += OnUploadComplete;
            this._uploadHandler.UploadProgress += this.OnUploadProgress;

            this._uploadHandler.SetCustomUploadDirectory(CompressedLogsPath);
            this._uploadHandler.vSendOnlineHandlerRequest(oMachineInfo: new MachineInfo());
        }

        /// <summary>
        /// The cleanup runs after logging, and a failure to empty the folder is ignored so the
        /// handler itself does not throw.
        /// </summary>
        private void OnUploadError(DalvoniaErrorCodes enumErrorCode, string sXmlResponse)
        {
            CoreStaticMembers.ologger.LogError("Error uploading backup data Archive: " + enumErrorCode.ToString());

            try
            {

                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception Ex2)
            {

            }
        }
        private void OnUploadProgress(string fileName, long transferred, long totalSize, int fileCount, long UploadedBuffer, ulong lFileID, bool isVerify)
        {

        }
        /// <summary>
        /// Only the first code decides success. For example, [EC_NoError, X] counts as a success.
        /// An empty array counts as a failure, because the length test is checked before indexing.
        /// Cleanup of the temp path runs in every case.
        /// </summary>
        private void OnUploadComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {

            if (errorCode.Length > 0 && DalvoniaErrorCodes.EC_NoError == errorCode[0])
            {
                Settings.GetInstance().archiveConfig.lastArchiveUploadDate = DateTime.Now;
                Settings.GetInstance().SaveArchiveConfig();
            }
            try
            {
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.ArchiveTempPath);
            }
            catch (Exception Ex2)
            {
            }
        }

        /// <summary>
        /// The old zip is deleted first so that the archive is built from scratch on each run.
        /// Returns false when an exception is logged.
        /// </summary>
        private bool CompressLogs()
        {
            try
            {
                if(ZlpIOHelper.FileExists(this._compLogsFile))
                    ZlpIOHelper.DeleteFile(this._compLogsFile);
                List<string> logFiles = new List<string>();
                // Every file in the logs folder is added, whatever its extension.
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(Settings.GetInstance()._DalvoniaPaths.LogsFolder, "*.*"))
                {
                    logFiles.Add(file.FullName);
                }

                // From the "Logs" folder under the root directory, only ".txt" files are added.
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles((ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.RootDirectory, "Logs")), "*.txt"))
                {
                    logFiles.Add(file.FullName);
                }

                ZipArchive zArchive = new ZipArchive(new DiskFile(this._compLogsFile));
                zArchive.DefaultCompressionLevel = CompressionLevel.Normal;
                zArchive.DefaultCompressionMethod = CompressionMethod.Deflated;
                zArchive.AllowSpanning = true;

                // Each file is copied in its own try, so a file that cannot be read is skipped and
                // the rest still go into the archive.
                foreach (string file in logFiles)
                {
                    try
                    {
                        DiskFile sourceFile = new DiskFile(file);
                        sourceFile.CopyTo(zArchive, true);
                    }
                    catch (Exception e)
                    {
                    }
                }
                // The result depends only on the zip existing on disk, not on how many files were
                // actually added.
                return ZlpIOHelper.FileExists(this._compLogsFile);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Failed compressing logs: ", e);
            }
            return false;
        }
    }
}
