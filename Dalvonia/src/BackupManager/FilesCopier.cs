/*
 * Copies one source file into a configured destination folder in buffer-sized chunks, reporting
 * progress per chunk, and can write an XML metadata sidecar beside the copy. bSetSettings must run
 * first, since it supplies the buffer size, destination folder and naming rule that vProcessFile
 * reads. vProcessFile stores the source in fsiSourceFile, which bGenerateMetaDataFile and
 * vAbortFile then read, so metadata describes whichever file was copied last. Results go out
 * mainly through the completion and progress events. vPause and a matching vAbortFile set a shared
 * flag that the copy loop checks before each read.
 */
using System;
using System.IO;
using System.Threading;
using Dalvonia.CommonTypes;
using System.Xml;
using ZetaLongPaths;
using System.ComponentModel;
using System.Security.Cryptography;
using Dalvonia.DataXMlHandler;
using System.Collections.Generic;
using LanreNor;

namespace Dalvonia.BackupManager
{
    partial class FilesCopier : IBackupPlugin
    {
        #region Private Properties
        /// <summary>
        /// Bytes per read. With a value of 0 the first read returns 0, so the loop ends at once and
        /// leaves an empty destination.
        /// </summary>
        private int nCopyBufferSize;
        private string sDestinationFolderPath;
        /// <summary>
        /// When false, vProcessFile names the copy as its sDestination argument plus the source
        /// extension: "abc" with ".txt" becomes abc.txt under the destination folder.
        /// </summary>
        private bool bPreserveSourceFileName;
        /// <summary>
        /// The file most recently passed to vProcessFile; its Length drives progress, and its path
        /// and dates fill the metadata.
        /// </summary>
        private ZlpFileInfo fsiSourceFile;

        //Boolean to indicate the Paused status
        private bool bOperationPaused;
        private Dictionary<FilesExtensionsTypes, FilesExtensions> _DicFilesExtensionsTypes;
        #endregion

        #region IBackupPlugin properties Implementation
        string IBackupPlugin.SmallThumbnailHash
        {

            get
            {
                // An empty string means the hash is not set yet, so the getter throws until a
                // non-empty value is assigned; assigning empty puts the property back into that
                // state.
                if (sSmallThumbnailHash == "")
                    throw new InvalidOperationException("ThumbnailHash is not ready");
                return sSmallThumbnailHash;
            }
            set
            {
                sSmallThumbnailHash = value;
            }
        }


        string IBackupPlugin.LargeThumbnailHash
        {
            get
            {
                if (sLargeThumbnailHash == "")
                    throw new InvalidOperationException("ThumbnailHash is not ready");
                return sLargeThumbnailHash;
            }
            set
            {
                sLargeThumbnailHash = value;
            }
        }

        Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes
        {
            set
            {
                _DicFilesExtensionsTypes = value;
            }

        }
        #endregion

        #region IBackupPlugin Events Implementation
        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;
        #endregion



        #region IBackupPlugin methods Implementation

        public string vProcessFile(IZlpFileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null,bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            // fsiFile must be a ZlpFileInfo. The cast runs before any try block, so any other type
            // throws InvalidCastException to the caller.
            fsiSourceFile = (ZlpFileInfo)fsiFile;

            // set the default value to Source filename (With extension)
            string sDstFileName = ZlpPathHelper.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiFile.Name : sDestination + fsiFile.Extension);

            // Declared outside the try blocks so that every catch, and the copy block after them,
            // can close whichever stream was opened.
            FileStream fsSrc = null;
            FileStream fsDst = null;


            try
            {
                fsSrc = new ZlpFileInfo(fsiFile.FullName).OpenRead();
                // OpenCreate creates or overwrites the destination. If it fails, fsSrc is already
                // open, which is why each catch closes both.
                fsDst = new ZlpFileInfo(sDstFileName).OpenCreate();
            }
            catch (FileNotFoundException fexp)
            {
                // FileNotFoundException derives from IOException, so its clause must come before
                // the IOException clause; the compiler rejects the reverse order.
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.COR_ERR_File_Not_Found, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + fexp.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.SourceFileAccessing);
                if (fsDst != null) fsDst.Close();
                if (fsSrc != null) fsSrc.Close();
                bAborted = false;
                return string.Empty;
            }
            catch (UnauthorizedAccessException uexp)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.COR_ERR_You_Dont_Have_Permission_To_Access, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + uexp.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.SourceFileAccessing);
                if (fsDst != null) fsDst.Close();
                if (fsSrc != null) fsSrc.Close();
                bAborted = false;
                return string.Empty;
            }
            catch (Win32Exception wexp) when (wexp.NativeErrorCode == 2)
            {
                // Native code 2 is reported like FileNotFoundException, and the next clause
                // reports code 5 like UnauthorizedAccessException. A Win32Exception with any other
                // code reaches the bare catch and is rethrown.
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.COR_ERR_File_Not_Found, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + wexp.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.SourceFileAccessing);
                if (fsDst != null) fsDst.Close();
                if (fsSrc != null) fsSrc.Close();
                bAborted = false;
                return string.Empty;
            }
            catch (Win32Exception wexp) when (wexp.NativeErrorCode == 5)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.COR_ERR_You_Dont_Have_Permission_To_Access, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + wexp.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.SourceFileAccessing);
                if (fsDst != null) fsDst.Close();
                if (fsSrc != null) fsSrc.Close();
                bAborted = false;
                return string.Empty;
            }
            catch (IOException ioexp)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.COR_ERR_COPY_File, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioexp.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.SourceFileAccessing);
                if (fsDst != null) fsDst.Close();
                if (fsSrc != null) fsSrc.Close();
                bAborted = false;
                return string.Empty;
            }
            catch
            {
                // Any other exception closes the source and propagates unchanged, with no event
                // raised.
                if (fsSrc != null) fsSrc.Close();
                throw;
            }


            try
            {
                long lDone = 0;
                byte[] abyBuffer = new byte[nCopyBufferSize];
                int nRead = 0;
                if (fsSrc != null && fsDst != null)
                {
                    while (true)
                    {
                        // Runs before every read. Outside TurboMode each chunk costs 75 ms, so a 1
                        // MB file read in 65536-byte chunks sleeps at least 1.2 s.
                        ThMonitor();
                        // A pause is not resumed partway through a file. The partial destination
                        // is deleted, and bAborted is set true, which separates this case from the
                        // error paths, where it stays false.
                        if (bOperationPaused)
                        {
                            bAborted = true;
                            fsDst.Close();
                            fsSrc.Close();
                            ZlpIOHelper.DeleteFile(sDstFileName);
                            return string.Empty;
                        }
                        nRead = fsSrc.Read(abyBuffer, 0, abyBuffer.Length);
                        // A read of 0 means end of stream. For an empty source this happens on the
                        // first pass, before any progress report, so Length is never a zero
                        // divisor.
                        if (nRead <= 0)
                            break;

                        fsDst.Write(abyBuffer, 0, nRead);
                        // Percent done as a double: after 4096 of 16384 bytes the event receives
                        // 25, with 100 as the maximum.
                        lDone += nRead;
                        // Progress Monitor
                        ReportedProgressEvent(fsiFile.FullName, lDone / (double)fsiSourceFile.Length * 100, 100);

                    }

                }
                if (fsDst != null)
                    fsDst.Close();
                if (fsSrc != null)
                    fsSrc.Close();


                if (bGenerateMetaData)
                {
                    bool isColdStorageItem = false;
                    if (CSVal != null)
                    {
                        // The follow-junctions argument is the negation of DontFollowJunctions,
                        // and the validator's answer is then passed through
                        // Settings.ValidateColdStorageitem.
                        isColdStorageItem = CSVal.IsColdStorageFile(fsiFile.FullName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
                        isColdStorageItem = Settings.ValidateColdStorageitem(isColdStorageItem);
                    }

                    // The sidecar path adds .gsxml to the full destination name, so report.pdf
                    // gets report.pdf.gsxml. COR_SUCCESS is raised only when this write succeeds;
                    // with bGenerateMetaData false, a successful copy raises no completion event.
                    if (bGenerateMetaDataFile(sDstFileName + ".gsxml", false, "", isColdStorageItem, null, OCRVal))
                        FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.COR_SUCCESS, false);


                }
                bAborted = false;



            }
            catch (IOException ioexp)
            {
                // Failures after both streams open also delete the partial destination, which the
                // open-stage handlers leave alone.
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.COR_ERR_COPY_File, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ioexp.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.SourceFileAccessing);
                bAborted = false;
                if (fsDst != null) fsDst.Close();
                if (fsSrc != null) fsSrc.Close();
                ZlpIOHelper.DeleteFile(sDstFileName);
                return string.Empty;
            }
            catch (Exception exp)
            {
                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.BKP_ERR_FileFailed, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exp.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.SourceFileAccessing);
                bAborted = false;
                if (fsDst != null) fsDst.Close();
                if (fsSrc != null) fsSrc.Close();
                ZlpIOHelper.DeleteFile(sDstFileName);
                return string.Empty;
            }
            finally
            {
                fsDst = null;
                fsSrc = null;
            }

            return sDstFileName;
        }

        /// <summary>
        /// Writes OnlineApi/GSXml with one child per field, all taken from fsiSourceFile, so it
        /// describes the last file passed to vProcessFile.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileINfo = null, DataSelectionScaner.OCRValidator OCRVal = null)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                XmlNode xDeclearationNode = xdoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xdoc.AppendChild(xDeclearationNode);


                XmlElement xParentNode = xdoc.CreateElement("OnlineApi");


                xdoc.AppendChild(xParentNode);

                XmlElement xRequestMetadataNode = xdoc.CreateElement("GSXml");
                xParentNode.AppendChild(xRequestMetadataNode);

                XmlElement xItemNode = null;

                //SourcePath

                xItemNode = xdoc.CreateElement("SourcePath");
                xItemNode.InnerText = fsiSourceFile.FullName;
                xRequestMetadataNode.AppendChild(xItemNode);

                //DestinationPath
                xItemNode = xdoc.CreateElement("DestinationPath");
                string winPath = PathHelper.GetWindowsPhysicalPath(fsiSourceFile.FullName);
                // Adds a 0/ prefix and turns the Windows path into a slash path with colons
                // removed: C:\Docs\a.txt becomes 0/C/Docs/a.txt.
                xItemNode.InnerText = 0 + "/" + winPath.Replace(@"\", "/").Replace(":", "");
                xRequestMetadataNode.AppendChild(xItemNode);

                ////IsSystemFile
                xItemNode = xdoc.CreateElement("IsSystemFile");
                xItemNode.InnerText = "False";
                xRequestMetadataNode.AppendChild(xItemNode);

                ////IsThumbnail
                xItemNode = xdoc.CreateElement("IsThumbnail");
                xItemNode.InnerText = "False";
                xRequestMetadataNode.AppendChild(xItemNode);

                ////UploadSize

                xItemNode = xdoc.CreateElement("UploadSize");
                xItemNode.InnerText = fsiSourceFile.Length.ToString();
                xRequestMetadataNode.AppendChild(xItemNode);

                ////FileCost

                xItemNode = xdoc.CreateElement("FileCost");
                xItemNode.InnerText = fsiSourceFile.Length.ToString();
                xRequestMetadataNode.AppendChild(xItemNode);

                ////FileHash

                xItemNode = xdoc.CreateElement("FileHash");
                xItemNode.InnerText = string.Empty;
                xRequestMetadataNode.AppendChild(xItemNode);

                ////FileModificationDate
                xItemNode = xdoc.CreateElement("FileModificationDate");

                // Written as a Windows file time: the decimal count of 100-nanosecond intervals
                // since the file-time epoch, in UTC.
                xItemNode.InnerText = fsiSourceFile.LastWriteTime.ToUniversalTime().ToFileTimeUtc().ToString();
                xRequestMetadataNode.AppendChild(xItemNode);

                ////FileCreationDate
                xItemNode = xdoc.CreateElement("FileCreationDate");
                xItemNode.InnerText = fsiSourceFile.CreationTime.ToUniversalTime().ToFileTimeUtc().ToString();
                xRequestMetadataNode.AppendChild(xItemNode);

                ////Flags
                xItemNode = xdoc.CreateElement("Flags");
                xItemNode.InnerText = "0";
                xRequestMetadataNode.AppendChild(xItemNode);

                ////CallbackPath
                xItemNode = xdoc.CreateElement("CallbackPath");
                xItemNode.InnerText = fsiSourceFile.FullName;
                xRequestMetadataNode.AppendChild(xItemNode);

                Settings.SaveXml(xdoc, sMetaDataFilePath);
                return true;


            }
            catch (Exception exp)
            {
                // Any failure, including in SaveXml, raises BKP_ERR_FileFailed and returns false,
                // so vProcessFile then raises no success event.
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.BKP_ERR_FileFailed, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Gnerating GSXMl " + exp.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.SourceFileAccessing);
                return false;

            }





        }

        /// <summary>
        /// A missing node throws on InnerText and a non-numeric buffer size throws a
        /// FormatException; either way the error event fires with BKP_ERR_SettingFailed and the
        /// method returns false.
        /// </summary>
        public bool bSetSettings(XmlDocument xdocSettings)
        {

            try
            {
                nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                sDestinationFolderPath = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText;
                // Only the exact text True turns this on; values such as true or TRUE count as
                // false.
                bPreserveSourceFileName = (xdocSettings.SelectSingleNode("Root/Settings/PreserveSourceFileName").InnerText == "True") ? true : false;
                return true;
            }
            catch (Exception exp)
            {

                BakupPluginErrorOcurredEvent(DalvoniaErrorCodes.BKP_ERR_SettingFailed, exp.Message);

                return false;
            }
        }

        /// <summary>
        /// The running copy sees this flag at its next read and abandons the current file.
        /// </summary>
        public void vPause()
        {
            bOperationPaused = true;
        }

        /// <summary>
        /// Until this runs, vProcessFile stops at its first loop check, deletes the new
        /// destination, and returns with bAborted true.
        /// </summary>
        public void vResume()
        {
            bOperationPaused = false;
        }

        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode != eunmCPUMode.TurboMode)
                Thread.Sleep(75);
        }

        public void vAbortFile(string sFilePath)
        {
            // Compares full paths case-insensitively by lower-casing both. fsiSourceFile is null
            // before the first vProcessFile call, so calling this earlier throws.
            if (fsiSourceFile.FullName.ToLower() == sFilePath.ToLower())
                bOperationPaused = true;
        }
        #endregion

        #region Private Methods
        string sSmallThumbnailHash = string.Empty;
        string sLargeThumbnailHash = string.Empty;

        /// <summary>
        /// Returns the file's SHA-256 digest as 64 lower-case hex characters. The hash object and
        /// the stream are disposed before the digest is formatted.
        /// </summary>
        string sGenerateHash(string sFilePath)
        {
            string sFileHash = string.Empty;
            //Calculate File Hash
            byte[] abyFileSha256;
            using (SHA256 oSha256 = SHA256.Create())
            using (FileStream fsHash = new ZlpFileInfo(sFilePath).OpenRead())
                abyFileSha256 = oSha256.ComputeHash(fsHash);
            string sHashPart = "";
            foreach (Byte singleByte in abyFileSha256)
            {
                sHashPart = singleByte.ToString("X").ToLower();
                // ToString("X") gives a single digit for values below 16, so a zero is added: byte
                // 10 becomes a, padded to 0a.
                sFileHash += (sHashPart.Length == 1 ? "0" : "") + sHashPart;
            }
            return sFileHash;
        }
        #endregion
    }
}
