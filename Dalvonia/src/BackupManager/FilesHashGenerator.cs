/*
 * Computes an MD5 hash of one file at a time for the backup pipeline and writes the XML metadata
 * file that describes it. A caller configures the plugin through bSetSettings and the
 * extension-rule dictionary. It then calls one of the vProcessFile overloads, which opens either a
 * path directly or a volume copy through a COM stream, feeds fixed-size blocks to a HashGenerator,
 * and raises progress and completion events. The finished hash is kept in sHash, which the Hash
 * property and bGenerateMetaDataFile read, along with the streamable flag and volume path stored
 * by the last vProcessFile call. Pause and abort requests arrive from other calls through the
 * bOperationPaused and bAbrotFileCalled flags, which the read loop checks before every block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;
using System.ComponentModel;
using ZetaLongPaths;
using System.Runtime.InteropServices.ComTypes;
using GenieLog;
using DalvoniaManager;
using LanreNor;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Each vProcessFile call overwrites the per-file fields below, and bGenerateMetaDataFile reads
    /// several of them afterwards.
    /// </summary>
    class FilesHashGenerator : IBackupPlugin
    {
        #region Interface_Properties
        /// <summary>
        /// Hash of the last processed file; it is left empty after a directory, a failed open or a
        /// read error.
        /// </summary>
        string sHash = string.Empty;
        string sSmallThumbnailHash = string.Empty;
        string sLargeThumbnailHash = string.Empty;
        /// <summary>
        /// Volume path from the volume-path overload; bGenerateMetaDataFile writes it once as
        /// VssPath and then clears it.
        /// </summary>
        string sVssSourcePath = string.Empty;

        string IBackupPlugin.Hash
        {
            get
            {
                // Empty means no hash was produced, e.g. for a directory or after a failed read,
                // so callers get an exception instead of an empty value.
                if (sHash == "")
                    throw new InvalidOperationException("Hash is not ready");

                return sHash;
            }//get
        }//Hash

        /// <summary>
        /// Set by the caller; bGenerateMetaDataFile uses it as the FileHash of a thumbnail metadata
        /// file and as the condition for the has-thumb flag.
        /// </summary>
        string IBackupPlugin.SmallThumbnailHash
        {
            get
            {
                return sSmallThumbnailHash;
            }//get
            set
            {
                sSmallThumbnailHash = value;
            }//set
        }//SmallThumbnailHash

        /// <summary>
        /// Written into the LargeThumbHash element when the file needs a thumbnail.
        /// </summary>
        string IBackupPlugin.LargeThumbnailHash
        {
            get
            {
                return sLargeThumbnailHash;
            }//get
            set
            {
                sLargeThumbnailHash = value;
            }//set
        }//LargeThumbnailHash

        /// <summary>
        /// Extension rules read by both hashing overloads and by bGenerateMetaDataFile to decide
        /// streaming and thumbnails.
        /// </summary>
        Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes
        {
            set { _DicStreamingRulesExtensionsTypes = value; }
        }
        #endregion

        #region IBackupPlugin Members
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint STGM_DELETEONRELEASE = 0x04000000;
        /// <summary>
        /// Passed to SHCreateStreamOnFile on its own; STGM_READ is zero, so this mode opens the
        /// stream for reading while refusing other writers.
        /// </summary>
        private const uint STGM_SHARE_DENY_WRITE = 0x00000020;
        private const uint STGM_SHARE_DENY_NONE = 0x00000040;
        private const uint STGM_READ = 0x00000000;

        /// <summary>
        /// With PreserveSig false, a failing HRESULT is thrown as a .NET exception, so open
        /// failures surface through the catch clauses of the volume-path overload.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "SHCreateStreamOnFileW", ExactSpelling = true, CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateStreamOnFile(string fileName, uint mode,
            ref IStream stream);

        public event ReportSpeed ReportedSpeedEvent;
        public event ReportProgress ReportedProgressEvent;
        public event FileProcessingCompleted FileProcessingCompletedEvent;
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        /// <summary>
        /// Hashes a file opened directly by path. Returns the hash, also stored in sHash, or an
        /// empty string for a directory, an open failure, a pause or an abort. bAborted is true
        /// only when a pause stopped the read without an abort request.
        /// </summary>
        public string vProcessFile(IZlpFileSystemInfo fsiFile, string sDestination,
            bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null,
            bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            // Per-call state is reset first so values from the previous file do not reach this
            // file's metadata.
            bIsStreamableFile = false;
            sVssSourcePath = string.Empty;
            CoreStaticMembers.ologger.LogToFile("BEGIN Generating Hash for the file : " + fsiFile.FullName, LogActionStatus.Successful, LogActionType.NA);
            // Stored so vAbortFile can match this path while the read loop runs.
            fsiSourceFile = fsiFile;
            // Directories have nothing to hash: they are reported as a success with an empty hash.
            if ((fsiFile.Attributes & System.IO.FileAttributes.Directory) > 0)
            {
                sHash = string.Empty;
                bAborted = false;
                FileProcessingCompletedEvent(fsiFile.FullName, LanreNor.DalvoniaErrorCodes.Success, false);
                return string.Empty;
            }
            else
            {
                bAbrotFileCalled = false;
                // A file is streamable only if its extension rule says so. An extension that asks
                // for thumbnails stays streamable only when NeedGenerateThumb also accepts the
                // file length.
                FilesExtensions cExtension = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes);
                bool needsThumb = false;
                needsThumb = FilesExtensions.isGenerateThumbExtension(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes) && Settings.NeedGenerateThumb(((ZlpFileInfo)fsiSourceFile).Length);
                if (cExtension != null)
                {
                    bIsStreamableFile = cExtension.bIsStreamable;
                    if (cExtension.bGenerateThumbnail && !needsThumb)
                        bIsStreamableFile = false;
                }

                // A new hasher for each file, so no state from an earlier file reaches this hash.
                oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());

                FileStream fsrSourceStream = null;
                string sFileHash = string.Empty;

                try
                {
                    ReportedProgressEvent(fsiSourceFile.FullName, 0, 100);
                    fsrSourceStream = new ZlpFileInfo(fsiSourceFile.FullName).OpenRead();
                }//try
                catch (FileNotFoundException exNotFound)
                {
                    // Each open failure is logged and reported once through
                    // FileProcessingCompletedEvent with its own error code, then returns an empty
                    // hash with bAborted false.
                    CoreStaticMembers.ologger.LogToFile("Exception while Hashing :::  exNotFound" + exNotFound.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                    if (fsrSourceStream != null)
                        fsrSourceStream.Close();
                    sHash = sFileHash;
                    bAborted = false;
                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.FileNotFoundError, false);
                    return string.Empty;
                }//catch
                catch (UnauthorizedAccessException exAccess)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while Hashing :: UnauthorizedAccessException  " + exAccess.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                    if (fsrSourceStream != null)
                        fsrSourceStream.Close();
                    
                    bAborted = false;
                    sHash = sFileHash;
                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.HashingAcessDenied, false);
                    return string.Empty;
                }//catch
                catch (Win32Exception ex) when (ex.NativeErrorCode == 2)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while Hashing :::  Notfound" + ex.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                    if (fsrSourceStream != null)
                        fsrSourceStream.Close();
                    sHash = sFileHash;
                    bAborted = false;
                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.FileNotFoundError, false);
                    return string.Empty;
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 5)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while Hashing :: UnauthorizedAccessException  " + ex.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                    if (fsrSourceStream != null)
                        fsrSourceStream.Close();
                    
                    bAborted = false;
                    sHash = sFileHash;
                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.HashingAcessDenied, false);
                    return string.Empty;
                }//catch
                catch (IOException ioex)
                {
                    // Any other I/O failure on open. This catch has to follow
                    // FileNotFoundException, because that type derives from IOException.
                    CoreStaticMembers.ologger.LogToFile("Exception while Hashing ::: IOException " + ioex.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                    if (fsrSourceStream != null)
                        fsrSourceStream.Close();
                    sHash = sFileHash;
                    bAborted = false;
                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.IOError, false);
                    return string.Empty;
                }//catch
                
                try
                {
                    
                    if (fsrSourceStream != null)
                    {
                        long iTotalBytesRead = 0;
                        // The buffer size comes from CopyBufferSize in bSetSettings; each read
                        // fills at most this many bytes.
                        buffer = new byte[nCopyBufferSize];
                        nBytesRead = 0;
                        bIsFinalBlock = false;
                        while (true)
                        {
                            // Throttles each block (see ThMonitor), then checks the pause flag,
                            // which vPause and vAbortFile set from outside.
                            ThMonitor();
                            if (bOperationPaused)
                            {
                                // A plain pause reports bAborted true. An abort reports false and
                                // clears the pause flag itself, so the next file is not stopped at
                                // once.
                                if (!bAbrotFileCalled)
                                    bAborted = true;
                                else
                                {
                                    bAborted = false;
                                    bOperationPaused = false;
                                }
                                fsrSourceStream.Close();
                                return string.Empty;
                            }
                            // A read of zero bytes marks the end; the hasher is still called once
                            // with zero bytes and the final flag set before the loop exits.
                            nBytesRead = fsrSourceStream.Read(buffer, 0, buffer.Length);
                            if (nBytesRead <= 0)
                                bIsFinalBlock = true;
                            oHashGenerator.vComputeSubHash(buffer, nBytesRead, bIsFinalBlock);
                            if (bIsFinalBlock)
                                break;
                            // Bytes are counted only after the end check, so an empty file leaves
                            // the loop before the progress division by a zero length.
                            iTotalBytesRead += nBytesRead;

                            // Progress is the share of the file length read so far, e.g. 4096 of
                            // 16384 bytes gives 25.
                            if (ZlpIOHelper.DirectoryExists(fsiSourceFile.FullName)) {
                                ReportedProgressEvent(fsiSourceFile.FullName, 100, 100);
                            }
                            else
                                ReportedProgressEvent(fsiSourceFile.FullName, ((double)iTotalBytesRead / ((ZlpFileInfo)fsiSourceFile).Length) * 100, 100);
                        }//while
                    }//if (fsrSourceStream != null)

                    if (fsrSourceStream != null)
                        fsrSourceStream.Close();
                    // The hash text comes from HashGenerator.ToString after the final block.
                    sHash = oHashGenerator.ToString();

                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.Success, false);
                    bAborted = false;
                }//try
                catch (IOException ioex)
                {
                    // A read failure clears the hash, so the Hash property throws and
                    // bGenerateMetaDataFile returns false for a non-folder.
                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.IOError, false);
                    CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + ioex.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                    bAborted = false;
                    sHash = string.Empty;
                }//catch
                catch (Exception ex)
                {
                    // Any other failure while reading is reported with the metadata-generator
                    // error code.
                    FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.GSXMLGeneratorError, false);
                    CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + ex.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                    bAborted = false;
                    sHash = string.Empty;
                }//catch
                finally
                {
                    // Runs on every exit from the read try, including the pause return, and clears
                    // fsiSourceFile so vAbortFile no longer matches this path.
                    if (fsrSourceStream != null)
                        fsrSourceStream.Close();
                    fsrSourceStream = null;
                    fsiSourceFile = null;
                    CoreStaticMembers.ologger.LogToFile("END Generating Hash for the file : " + fsiFile.FullName, LogActionStatus.Successful, LogActionType.NA);
                }//finally
                // Returns the stored hash, which is empty if a catch above cleared it.
                return sHash;
            }//else
        }//vProcessFile

        /// <summary>
        /// Hashes a file read from sVolumePath while naming and reporting it by sOriginalFilePath.
        /// The hash is left in sHash for the Hash property; the method itself returns an empty
        /// string on every path.
        /// </summary>
        public string vProcessFile(string sOriginalFilePath, string sVolumePath, string sDestination,
            bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null,
            bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            bIsStreamableFile = false;
            // Kept for bGenerateMetaDataFile, which writes it as VssPath.
            sVssSourcePath = sVolumePath;
            CoreStaticMembers.ologger.LogToFile("BEGIN Generating Hash for the file : " + sOriginalFilePath, LogActionStatus.Successful, LogActionType.NA);
            // Events, abort matching and the progress percentage all use the original path and its
            // length, not the volume path.
            fsiSourceFile = new ZlpFileInfo(sOriginalFilePath);
            bAbrotFileCalled = false;
            FilesExtensions cExtension = FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes);
            bool needsThumb = FilesExtensions.isGenerateThumbExtension(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes) && Settings.NeedGenerateThumb(((ZlpFileInfo)fsiSourceFile).Length);
            if (cExtension != null)
            {
                bIsStreamableFile = cExtension.bIsStreamable;
                if (!needsThumb && cExtension.bGenerateThumbnail)
                    bIsStreamableFile = false;
            }

            oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());

            ComStreamWrapper cswSourceStream = null;
            IStream isSourceStream = null;
            FileStream fsrLongPathStream = null;
            string sFileHash = string.Empty;

            try
            {
                ReportedProgressEvent(fsiSourceFile.FullName, 0, 100);
                // Paths longer than 250 characters are opened through ZetaLongPaths as a
                // FileStream and wrapped, so both branches read through the same ComStreamWrapper.
                if (sVolumePath.Length > 250)
                {
                    fsrLongPathStream = new ZlpFileInfo(sVolumePath).OpenRead();
                    cswSourceStream = new ComStreamWrapper(fsrLongPathStream);
                }
                else
                {
                    SHCreateStreamOnFile(sVolumePath, STGM_SHARE_DENY_WRITE, ref isSourceStream);
                    cswSourceStream = new ComStreamWrapper(isSourceStream);
                }
            }//try
            catch (FileNotFoundException exNotFound)
            {
                // vReportOpenFailure raises the completion event with the given code, logs, and
                // closes whatever was opened.
                vReportOpenFailure(LanreNor.DalvoniaErrorCodes.FileNotFoundError, exNotFound.Message, cswSourceStream, fsrLongPathStream);
                sHash = sFileHash;
                bAborted = false;
                return string.Empty;
            }//catch
            catch (UnauthorizedAccessException exAccess)
            {
                vReportOpenFailure(LanreNor.DalvoniaErrorCodes.HashingAcessDenied, exAccess.Message, cswSourceStream, fsrLongPathStream);
                bAborted = false;
                sHash = sFileHash;
                return string.Empty;
            }//catch
            catch (Win32Exception ex) when (ex.NativeErrorCode == 2)
            {
                vReportOpenFailure(LanreNor.DalvoniaErrorCodes.FileNotFoundError, ex.Message, cswSourceStream, fsrLongPathStream);
                sHash = sFileHash;
                bAborted = false;
                return string.Empty;
            }//catch
            catch (Win32Exception ex) when (ex.NativeErrorCode == 5)
            {
                vReportOpenFailure(LanreNor.DalvoniaErrorCodes.HashingAcessDenied, ex.Message, cswSourceStream, fsrLongPathStream);
                bAborted = false;
                sHash = sFileHash;
                return string.Empty;
            }//catch
            catch (IOException ioex)
            {
                vReportOpenFailure(LanreNor.DalvoniaErrorCodes.IOError, ioex.Message, cswSourceStream, fsrLongPathStream);
                sHash = sFileHash;
                bAborted = false;
                return string.Empty;
            }//catch

            try
            {
                if (cswSourceStream != null)
                {
                    long iTotalBytesRead = 0;
                    // This is the same read loop as the path overload, except that blocks come
                    // from the COM stream wrapper.
                    buffer = new byte[nCopyBufferSize];
                    nBytesRead = 0;
                    bIsFinalBlock = false;
                    while (true)
                    {
                        ThMonitor();
                        if (bOperationPaused)
                        {
                            if (!bAbrotFileCalled)
                                bAborted = true;
                            else
                            {
                                bAborted = false;
                                bOperationPaused = false;
                            }
                            // Both the wrapper and the long-path FileStream are closed here, since
                            // either one may hold the file.
                            cswSourceStream.Close();
                            if (fsrLongPathStream != null)
                                fsrLongPathStream.Close();
                            return string.Empty;
                        }
                        nBytesRead = cswSourceStream.Read(buffer, 0, buffer.Length);
                        if (nBytesRead <= 0)
                            bIsFinalBlock = true;
                        oHashGenerator.vComputeSubHash(buffer, nBytesRead, bIsFinalBlock);
                        if (bIsFinalBlock)
                            break;
                        iTotalBytesRead += nBytesRead;

                        if (ZlpIOHelper.DirectoryExists(fsiSourceFile.FullName))
                            ReportedProgressEvent(fsiSourceFile.FullName, 100, 100);
                        else
                            ReportedProgressEvent(fsiSourceFile.FullName, ((double)iTotalBytesRead / ((ZlpFileInfo)fsiSourceFile).Length) * 100, 100);
                    }//while
                }//if (cswSourceStream != null)

                if (cswSourceStream != null)
                    cswSourceStream.Close();
                if (fsrLongPathStream != null)
                    fsrLongPathStream.Close();
                sHash = oHashGenerator.ToString();
                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.Success, false);
                bAborted = false;
            }//try
            catch (IOException ioex)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.IOError, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + ioex.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                bAborted = false;
                sHash = string.Empty;
            }//catch
            catch (Exception ex)
            {
                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.GSXMLGeneratorError, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Hashing " + ex.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                bAborted = false;
                sHash = string.Empty;
            }//catch
            finally
            {
                // The finally block closes the streams on the pause return and after the error
                // catches, as well as after the normal close.
                if (cswSourceStream != null)
                    cswSourceStream.Close();
                cswSourceStream = null;
                if (fsrLongPathStream != null)
                    fsrLongPathStream.Close();
                fsrLongPathStream = null;
                fsiSourceFile = null;
                CoreStaticMembers.ologger.LogToFile("END Generating Hash for the file : " + sOriginalFilePath, LogActionStatus.Successful, LogActionType.NA);
            }//finally

            return string.Empty;
        }//vProcessFile

        /// <summary>
        /// Used by the open-failure catches of the volume-path overload. fsiSourceFile is already
        /// set by then, so the event carries the original path.
        /// </summary>
        void vReportOpenFailure(LanreNor.DalvoniaErrorCodes eErrorCode, string sMessage, ComStreamWrapper cswSourceStream, FileStream fsrLongPathStream)
        {
            FileProcessingCompletedEvent(fsiSourceFile.FullName, eErrorCode, false);
            CoreStaticMembers.ologger.LogToFile("Exception while Copying " + sMessage, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
            if (cswSourceStream != null)
                cswSourceStream.Close();
            if (fsrLongPathStream != null)
                fsrLongPathStream.Close();
        }//vReportOpenFailure

        #endregion
        /// <summary>
        /// Set by vPause and vAbortFile, and read by the read loops between blocks.
        /// </summary>
        bool bOperationPaused;

        /// <summary>
        /// Not supported by this plugin; every call throws.
        /// </summary>
        public string vProcessFile(Dalvonia.CommonTypes.CompressorFileInfo file, string sDestination,
            bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null,
            bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported by this plugin; every call throws.
        /// </summary>
        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination,
            bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null,
            LanreNor.DataSelectionScaner.OCRValidator OCRVal = null,
            bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a GSXml metadata document for the current source file and saves it to
        /// sMetaDataFilePath, or to a derived path for thumbnails. Returns false without saving
        /// when a non-folder has no hash, and returns false after raising the completion event when
        /// any step throws.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo info = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null)
        {
            
            try
            {
                XmlDocument xdocMetaData = new XmlDocument();

                XmlNode xnodeDeclaration = xdocMetaData.CreateXmlDeclaration("1.0", "utf-8", null);
                xdocMetaData.AppendChild(xnodeDeclaration);

                // The root OnlineApi holds a single GSXml element, and every field below is
                // appended to GSXml in order.
                XmlElement xelemOnlineApi = xdocMetaData.CreateElement("OnlineApi");
                xdocMetaData.AppendChild(xelemOnlineApi);

                XmlElement xelemGsxml = xdocMetaData.CreateElement("GSXml");
                xelemOnlineApi.AppendChild(xelemGsxml);

                XmlElement xelemNewNode = null;

                bool isFolder = false;

                // Folders get zero sizes, no compression or encryption flags and no CompressFile
                // check.
                if (ZlpIOHelper.DirectoryExists(fsiSourceFile.FullName))
                    isFolder = true;

                /////////////

                xelemNewNode = xdocMetaData.CreateElement("SourcePath");
                // Thumbnail metadata points at a cache file named by the ComputeHashEx value of
                // the full path with a .Sgsthumb extension. Regular metadata uses the metadata
                // file's own name without its extension.
                string smallPath = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.BackupCacheFolderPath, Platform.ComputeHashEx(fsiSourceFile.FullName) + ".Sgsthumb");
                xelemNewNode.InnerText = bIsThumbnail ? smallPath : ZlpPathHelper.GetFileNameWithoutExtension(sMetaDataFilePath);
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("DestinationPath");
                string s = PathHelper.GetWindowsPhysicalPath(fsiSourceFile.FullName);
                // Backslashes become slashes and colons are dropped. If PathHelper returns
                // C:\Docs\a.txt, the result is C/Docs/a.txt, with the thumbnail extension added
                // for thumbnails.
                xelemNewNode.InnerText = s.Replace(@"\", "/").Replace(":", "") + (bIsThumbnail ? sThumbnailExtension : string.Empty);
                xelemGsxml.AppendChild(xelemNewNode);

                
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("IsSystemFile");
                xelemNewNode.InnerText = "False";
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("IsThumbnail");
                xelemNewNode.InnerText = bIsThumbnail.ToString();
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                bool needsThumb = false;
                // Recomputed with the same rule as in vProcessFile, from the extension and the
                // file length.
                needsThumb = FilesExtensions.isGenerateThumbExtension(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes) && Settings.NeedGenerateThumb (((ZlpFileInfo)fsiSourceFile).Length);
                // Only the main file's metadata carries thumbnail data. Inside this block
                // needsThumb is true, so GenerateThumb is always True and both stored thumbnail
                // hashes are written.
                if (needsThumb && !bIsThumbnail)
                {
                    XmlElement xelemNewNodeBoolean = xdocMetaData.CreateElement("GenerateThumb");
                    xelemNewNodeBoolean.InnerText = needsThumb ? "True" : "False";
                    xelemGsxml.AppendChild(xelemNewNodeBoolean);

                    XmlElement xelemNewNodeSmallThumbHash = xdocMetaData.CreateElement("SmallThumbHash");
                    xelemNewNodeSmallThumbHash.InnerText = needsThumb ? sSmallThumbnailHash : string.Empty;
                    xelemGsxml.AppendChild(xelemNewNodeSmallThumbHash);

                    XmlElement xelemNewNodeBigThumbHash = xdocMetaData.CreateElement("LargeThumbHash");
                    xelemNewNodeBigThumbHash.InnerText = needsThumb ? sLargeThumbnailHash : string.Empty;
                    xelemGsxml.AppendChild(xelemNewNodeBigThumbHash);
                }
                ///////////////////

                        xelemNewNode = xdocMetaData.CreateElement("UploadSize");
                // UploadSize, UncompressedSize, CompressedSize and FileCost all carry the plain
                // file length, or 0 for a folder.
                xelemNewNode.InnerText = isFolder ? "0" : ((ZlpFileInfo)fsiSourceFile).Length.ToString();
                xelemGsxml.AppendChild(xelemNewNode);
                
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("UncompressedSize");
                xelemNewNode.InnerText = isFolder ? "0" : ((ZlpFileInfo)fsiSourceFile).Length.ToString();
                xelemGsxml.AppendChild(xelemNewNode);
                
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("CompressedSize");
                xelemNewNode.InnerText = isFolder ? "0" : ((ZlpFileInfo)fsiSourceFile).Length.ToString();
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("FileCost");
                xelemNewNode.InnerText = isFolder ? "0" : ((ZlpFileInfo)fsiSourceFile).Length.ToString();
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("FileHash");
                // Thumbnails use the upper-cased small thumbnail hash. Otherwise, with encryption
                // on and the file not streamed (not streamable, or streaming disabled), the hashed
                // password is appended: hash ab12 and password hash xyz give AB12_xyz. All other
                // cases use the upper-cased hash.
                xelemNewNode.InnerText = bIsThumbnail ? sSmallThumbnailHash.ToUpper() : (bIsMachineEncrypted && (bIsStreamableFile == false || Settings.GetInstance()._Configurations.EnableStream == false) ? (sHash.ToUpper() + "_" + sHashedEncryptionPassWord) : sHash.ToUpper());
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("FileModificationDate");
                // Dates are written in decimal as UTC Windows file times.
                xelemNewNode.InnerText = fsiSourceFile.LastWriteTime.ToUniversalTime().ToFileTimeUtc().ToString();
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("FileCreationDate");
                xelemNewNode.InnerText = fsiSourceFile.CreationTime.ToUniversalTime().ToFileTimeUtc().ToString();
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("FileAttributes");
                // Attributes are written as their integer value.
                xelemNewNode.InnerText = Convert.ToInt32(fsiSourceFile.Attributes).ToString();
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                XmlElement xelemNewNodeFlags = xdocMetaData.CreateElement("Flags");
                FileFlags fFlags = new FileFlags();
                // First pass: streamable files are neither compressed nor encrypted. The
                // streaming-disabled branch below replaces these values.
                fFlags.IsEncrypted = bIsMachineEncrypted == true && bIsStreamableFile == false && isFolder == false;
                fFlags.IsCompressed = bIsStreamableFile == false && isFolder == false;
                fFlags.IsHybrid = (Settings.GetInstance()._Configurations.EnbaleHybridBackup && isFolder == false);

                fFlags.IsHasThumb = false;
                fFlags.IsFolder = isFolder;
                // The has-thumb flag needs both a thumbnail requirement and a non-empty small
                // thumbnail hash.
                if (needsThumb && string.IsNullOrEmpty(sSmallThumbnailHash) == false)
                {
                    fFlags.IsHasThumb = true;
                }

                bool bCompRes = false;
                if (isFolder == false)
                {
                    // bCompRes is the inverse of CompressFile's result: it is true when
                    // CompressFile returns false.
                    bCompRes = FileCompressor.CompressFile(FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), _DicStreamingRulesExtensionsTypes),
                     new ZlpFileInfo(fsiSourceFile.FullName), bIsMachineEncrypted) == true ? false : true;
                }

                // With streaming off, compression and encryption depend only on CompressFile
                // having returned true, and the thumbnail flag is cleared.
                if (!Settings.GetInstance()._Configurations.EnableStream)
                {
                    fFlags.IsCompressed = isFolder == false && !bCompRes;
                    fFlags.IsHasThumb = false;
                    fFlags.IsEncrypted = bIsMachineEncrypted == true && isFolder == false && !bCompRes;
                    
                }

                // Set the same way as above: true for every non-folder when hybrid backup is
                // enabled.
                fFlags.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup && isFolder == false;

                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                {
                    // OCR data is added only when the online settings enable it and a validator
                    // was passed; ISOCRFile supplies the language as an out value.
                    if (OCRVal != null)
                    {
                        Dalvonia.Core.OCR.Languages.LanguagesEnum oLang = Dalvonia.Core.OCR.Languages.LanguagesEnum.Unknown;

                        if (OCRVal.ISOCRFile(fsiSourceFile.FullName, out oLang, !Settings.GetInstance()._Configurations.DontFollowJunctions))
                        {
                            // Both the validator and the online settings must accept the file, and
                            // cold-storage files are left without OCR elements.
                            if ((Settings.GetInstance()._OnlineSettings.IsOCRFile(fsiSourceFile.FullName)) && (!bIsColdStorage))
                            {
                                fFlags.IsOCR = true;
                                XmlElement xelemOCRLanguage = xdocMetaData.CreateElement("OCRLanguage");
                                // The language is written as the enum's integer value, next to the
                                // page count from PageCounter.
                                xelemOCRLanguage.InnerText = ((int)oLang).ToString();
                                xelemGsxml.AppendChild(xelemOCRLanguage);

                                XmlElement xelemOCRPageCount = xdocMetaData.CreateElement("OCRPageCount");
                                xelemOCRPageCount.InnerText = PageCounter.GetInstance().GetPageCount(fsiSourceFile.FullName).ToString();
                                xelemGsxml.AppendChild(xelemOCRPageCount);
                            }//if (OCRVal.IsOCRFile(fsiSourceFile.FullName))
                            else //Should not mark as OCR by this API call but by the Settings page only
                            {
                                fFlags.IsOCR = false;
                            }
                        }//if (OCRVal.ISOCRFile(fsiSource.FullName, out oLang))
                    }//if (OCRVal != null)
                }
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("DriveType");
                // The drive type is written as the integer of the enum returned by
                // ForceGetDriveType.
                xelemNewNode.InnerText = ((int)LocalDrivesEnumHandler.ForceGetDriveType(fsiSourceFile.FullName)).ToString();
                xelemGsxml.AppendChild(xelemNewNode);

                fFlags.IsColdStorage = bIsColdStorage && !(fFlags.IsOCR ); //do not mark a file for OCR and Cold at the same time
                // The combined Flags value is written only after every bit, including the cold
                // flag, is settled, which places it after DriveType in the document.
                xelemNewNodeFlags.InnerText = fFlags.Flags.ToString();
                xelemGsxml.AppendChild(xelemNewNodeFlags);
                CoreStaticMembers.ologger.LogToFile("Flags for the file :" + fsiSourceFile.FullName + " --- " + fFlags.Flags.ToString(), LogActionStatus.Fail, LogActionType.Error);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("CallbackPath");
                xelemNewNode.InnerText = fsiSourceFile.FullName;
                xelemGsxml.AppendChild(xelemNewNode);
                /////////////
                xelemNewNode = xdocMetaData.CreateElement("VssPath");
                // sVssSourcePath is used once and cleared, so a later metadata file without a new
                // volume path falls back to the full source path.
                if (!string.IsNullOrEmpty(sVssSourcePath))
                {
                    xelemNewNode.InnerText = sVssSourcePath;
                    sVssSourcePath = string.Empty;
                }//if (!string.IsNullOrEmpty(sVssSourcePath))
                else
                    xelemNewNode.InnerText = fsiSourceFile.FullName;
                xelemGsxml.AppendChild(xelemNewNode);

                string sFileToHash = string.Empty;
                // A file needs a computed hash; a folder passes without one.
                if ((!string.IsNullOrEmpty(sHash)) || isFolder)
                {
                    if (bIsThumbnail == true)
                    {
                        // Thumbnail metadata is saved beside the requested path under the cache
                        // file name plus .gsxml, e.g. dir\name.Sgsthumb.gsxml.
                        sMetaDataFilePath = ZlpPathHelper.Combine(ZlpPathHelper.GetDirectoryPathNameFromFilePath(sMetaDataFilePath), ZlpPathHelper.GetFileNameFromFilePath(smallPath)) + ".gsxml";
                    }
                }//if (string.IsNullOrEmpty(sHash) == false)
                else
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to calculate hash for file:" + fsiSourceFile.FullName, LogActionStatus.Fail, LogActionType.Error);
                    return false;
                }

                Settings.SaveXml(xdocMetaData, sMetaDataFilePath);

                return true;
            }//try
            catch (Exception exProcess)
            {
                // Any exception while building or saving is reported as a metadata-generator
                // error.
                FileProcessingCompletedEvent(fsiSourceFile.FullName, LanreNor.DalvoniaErrorCodes.GSXMLGeneratorError, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for File: " + fsiSourceFile.FullName + exProcess.Message, LogActionStatus.Fail, LogActionType.ChunkCreationFail);
                return false;
            }//catch
        }//bGenerateMetaDataFile

        /// <summary>
        /// Reads the copy buffer size, the encryption switch, and the plain and hashed passwords
        /// from Root/Settings. A missing node or a non-numeric size throws; this is reported
        /// through BakupPluginErrorOcurredEvent and returns false, and fields read before the
        /// failure keep their new values.
        /// </summary>
        public bool bSetSettings(XmlDocument xdocSettings)
        {
            try
            {
                nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                // Only the exact text True turns encryption on; any other value, including
                // lower-case true, turns it off.
                bIsMachineEncrypted = (xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True") ? true : false;
                sFlatEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText;
                // The hashed password is appended to FileHash for encrypted files that are not
                // streamed.
                sHashedEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/HasedEncryptionPassWord").InnerText;
                return true;
            }//try
            catch (Exception excpSetSettings)
            {
                BakupPluginErrorOcurredEvent(LanreNor.DalvoniaErrorCodes.BackupPluginInvalidParameters, excpSetSettings.Message);
                return false;
            }//catch
        }//bSetSettings

        int nCopyBufferSize;
        bool bIsMachineEncrypted;
        string sFlatEncryptionPassWord;
        string sHashedEncryptionPassWord;
        IZlpFileSystemInfo fsiSourceFile;
        byte[] buffer;
        HashGenerator oHashGenerator;
        /// <summary>
        /// Static, so this field and nBytesRead are shared by every instance of the class.
        /// </summary>
        static volatile bool bIsFinalBlock;
        static Int32 nBytesRead;

        bool bIsStreamableFile;
        Dictionary<FilesExtensionsTypes, FilesExtensions> _DicStreamingRulesExtensionsTypes;

        /// <summary>
        /// Requests a pause. The read loop stops at its next block and reports bAborted true, since
        /// the abort flag is cleared here.
        /// </summary>
        public void vPause()
        {
            bAbrotFileCalled = false;
            bOperationPaused = true;
        }//vPause

        /// <summary>
        /// Clears the pause flag. Without this, a later vProcessFile call would find the flag still
        /// set and return before its first read.
        /// </summary>
        public void vResume()
        {
            bOperationPaused = false;
        }//vResume

        /// <summary>
        /// Adds a 50 ms sleep per block unless the CPU mode is TurboMode, so 1000 blocks add about
        /// 50 seconds.
        /// </summary>
        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
                return;

            System.Threading.Thread.Sleep(50);
        }

        /// <summary>
        /// True when vAbortFile, rather than vPause, set the pause flag; each vProcessFile call
        /// resets it.
        /// </summary>
        bool bAbrotFileCalled;

        /// <summary>
        /// Acts only on the file being processed, comparing both paths in lower case, and does
        /// nothing when no file is current. The loop then returns with bAborted false and clears
        /// the pause flag itself.
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            if (fsiSourceFile != null)
            {
                if (fsiSourceFile.FullName.ToLower() == sFilePath.ToLower())
                {
                    bAbrotFileCalled = true;
                    bOperationPaused = true;
                }//if (fsiSourceFile.FullName == sFilePath)
            }//if (fsiSourceFile != null)
        }//vAbortFile
        ////////

    }//FilesHashGenerator
}//namespace
