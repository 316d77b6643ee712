/*
 * Records the files of a CSE backup job in a per-job SQLite database and uploads the resulting
 * signature files. vCreateNewGUID starts a job by choosing a new GUID, clearing the in-memory list
 * and opening a database under the CESSignTemp folder. vGenerateMetaDataForFile turns each file's
 * GSXml metadata into a CSEFile, which vAddToCSEFilesList keeps in memory and writes as a row;
 * vUpdateFileIDFromServer later fills in the server ID. vGenerateCompleteSigXML closes the
 * database before further steps, and vUploadSigXMLzToServer uploads on a worker thread, raising
 * CSEFinializingCompleteEvent once enough files are reported.
 */
using GenieLog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Dalvonia.CommonTypes;
using DalvoniaManager;
using LanreNor;

namespace Dalvonia.BackupManager
{
    public class CSEHandler
    {
        /// <summary>
        /// Signature for progress reports raised through BackupManagerProgressEvent.
        /// </summary>
        public delegate void BackupManagerProgress(BackupProgressInfo oProgreesInfo);

        /// <summary>
        /// Signature for error reports, carrying both an error code and a message.
        /// </summary>
        public delegate void BackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, string sErrorMessage);

        /// <summary>
        /// Signature for the parameterless notification raised when the expected number of
        /// signature files has been reported as uploaded.
        /// </summary>
        public delegate void CSEFinializingComplete();

        #region Variables

        /// <summary>
        /// Starts as a random GUID string, so an instance has an HDGUID even before vCreateNewGUID
        /// is called.
        /// </summary>
        private string sHDGUID = Guid.NewGuid().ToString();

        /// <summary>
        /// A GUID with its dashes removed, which is 32 hexadecimal characters; it is written into
        /// the signature file's GSXml as CSEPWD.
        /// </summary>
        private string sSignutureXMLEncryPWD = Guid.NewGuid().ToString().Replace("-", "");
        /// <summary>
        /// Copied into every CSEFile built by vGenerateMetaDataForFile, so it must be set before
        /// metadata is read.
        /// </summary>
        private string sFilesEncryptionPWD = string.Empty;
        /// <summary>
        /// Next value handed out by FileSequeceONHD; vResetCSEJob puts it back to 1.
        /// </summary>
        private long lFileONHDSequece = 1;

        /// <summary>
        /// In-memory copy of the job's files, searched by oGetOnlineInfoForCSEFile and emptied by
        /// vCreateNewGUID.
        /// </summary>
        private List<CSEFile> lstCSFiles = new List<CSEFile>();

        /// <summary>
        /// Number of signature files the current upload expects, set by vUploadSigXMLzToServer.
        /// </summary>
        private int nSigFilesCount;

        /// <summary>
        /// Running total of files reported by upload-complete callbacks; reset to 0 once it reaches
        /// nSigFilesCount.
        /// </summary>
        private int nCompletedSigFilesCount;

        /// <summary>
        /// Path of the SQLite database file for the current job, set by vCreateNewGUID.
        /// </summary>
        private string sSignutureDBFilePath = string.Empty;

        /// <summary>
        /// Table name used by every SQL statement in this class.
        /// </summary>
        private string sSigDBTableFIleName = "CESFiles";

        /// <summary>
        /// Open connection to the job database; replaced on each vOpenConnection call and closed by
        /// vTerminateSigFileDB.
        /// </summary>
        private SQLiteConnection m_dbConn;

        #endregion Variables

        public CSEHandler()
        {
        }

        #region Events

        public virtual event BackupManagerProgress BackupManagerProgressEvent;

        public virtual event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;

        public virtual event CSEFinializingComplete CSEFinializingCompleteEvent;

        #endregion Events

        #region Properties

        /// <summary>
        /// Identifier of the current job; vCreateNewGUID replaces it and vResetCSEJob empties it.
        /// </summary>
        public string HDGUID
        {
            get { return sHDGUID; }
            set { sHDGUID = value; }
        }

        public string SignutureXMLEncryPWD
        {
            get
            {
                return sSignutureXMLEncryPWD;
            }
            set
            {
                sSignutureXMLEncryPWD = value;
            }
        }

        public string FilesEncryptionPWD
        {
            get
            {
                return sFilesEncryptionPWD;
            }
            set
            {
                sFilesEncryptionPWD = value;
            }
        }

        /// <summary>
        /// Post-increment read: the first read returns 1 and leaves 2 stored, so each read hands
        /// out a new number and changes state.
        /// </summary>
        public long FileSequeceONHD
        {
            get
            {
                return lFileONHDSequece++;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Should be called by CSEManager. It will generate a new random GUID and set it as HDGUID
        /// </summary>
        public void vCreateNewGUID()
        {
            // A new GUID makes a new database file name below, so each job writes to its own
            // database.
            sHDGUID = Guid.NewGuid().ToString();
            // Clearing here keeps lookups from finding files recorded for an earlier job.
            lstCSFiles.Clear();
            // The file name takes the HDGUID of CoreStaticMembers.oCSHandler; it matches the GUID
            // set on the line above only when this object is that shared instance.
            sSignutureDBFilePath = ZetaLongPaths.ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.CESSignTemp, "Signature.xml_" + CoreStaticMembers.oCSHandler.HDGUID);
            // Opening also creates the table when the file is new, so rows can be inserted right
            // after this call.
            vOpenConnection(sSignutureDBFilePath);
        }

        /// <summary>
        /// Should be called by CSEManager when all files are done. Call for each service that needs Signature.xml to be sent
        /// </summary>
        public void vGenerateCompleteSigXML(string sXMLFilePath, string sSigXMLGUID)
        {
            // Closing the connection first means the database file is no longer held open by this
            // object while it is processed below.
            vTerminateSigFileDB();
            // GSXml metadata is written only when the encryption step reports success; otherwise
            // this method ends after closing the database.
            if (bEncryptSigXMLFile(sXMLFilePath))
            {
                bGenerateMetaDataForSignitureXMLFile(sXMLFilePath, sSigXMLGUID);
            }
        }

        /// <summary>
        /// Should be called by CSEManager. It will upload the content of the path to server
        /// </summary>
        public void vUploadSigXMLzToServer(string sSigXMLFilesDir, int nSigXMLFilesCount)
        {
            // Set before the thread starts so the completion handler compares against this job's
            // count.
            nSigFilesCount = nSigXMLFilesCount;
            // The upload runs off the calling thread, so this method returns at once and
            // completion is reported only through CSEFinializingCompleteEvent.
            Thread oUploadThread = new Thread(() =>
            {
                vSendSignXMLtoServer(sSigXMLFilesDir);
            });
            oUploadThread.Start();
        }

        private bool bEncryptSigXMLFile(string sXMLFilePath)
        {
            return false;
        }

        /// <summary>
        /// Generates new GSXML from available file attributes
        /// </summary>
        /// <param name="sXMLFilePath"></param>
        /// <returns></returns>
        private bool bGenerateMetaDataForSignitureXMLFile(string sXMLFilePath, string sSigXMLGUID)
        {
            // Any failure while building or saving the XML is logged and reported as false instead
            // of being thrown.
            try
            {
                // A default-constructed FileFlags; only its Flags value is written out below.
                FileFlags oFileFlags = new FileFlags();
                XmlDocument oAPIDoc = new XmlDocument();
                // Declares XML 1.0 with utf-8 encoding at the top of the document.
                XmlNode oDeclarationNode = oAPIDoc.CreateXmlDeclaration("1.0", "utf-8", null);

                oAPIDoc.AppendChild(oDeclarationNode);
                // The root OnlineApi element with a single GSXml child holding every field;
                // vGenerateMetaDataForFile reads files of this same shape.
                XmlElement osec_OnlineApi = oAPIDoc.CreateElement("OnlineApi");
                oAPIDoc.AppendChild(osec_OnlineApi);
                XmlElement osec_GSXml = oAPIDoc.CreateElement("GSXml");
                osec_OnlineApi.AppendChild(osec_GSXml);

                XmlElement oSubXmlNode = null;
                oSubXmlNode = oAPIDoc.CreateElement("SourcePath");
                // The uploaded source is the encrypted copy named by adding _Enc to the path; the
                // same value is used as CallbackPath later.
                string sCallbackPath = sXMLFilePath + "_Enc";
                oSubXmlNode.InnerText = sCallbackPath;
                osec_GSXml.AppendChild(oSubXmlNode);

                XmlElement osec_DestinationPath = oAPIDoc.CreateElement("DestinationPath");
                osec_DestinationPath.InnerText = sXMLFilePath.Replace("\\", "/").Replace(":", "");
                osec_GSXml.AppendChild(osec_DestinationPath);

                XmlElement osec_IsSysFile = oAPIDoc.CreateElement("IsSystemFile");
                osec_IsSysFile.InnerText = "True";
                osec_GSXml.AppendChild(osec_IsSysFile);

                XmlElement osec_IsThumbnail = oAPIDoc.CreateElement("IsThumbnail");
                osec_IsThumbnail.InnerText = "False";
                osec_GSXml.AppendChild(osec_IsThumbnail);

                // Size, times and attributes below are read from the file at sXMLFilePath itself,
                // not from the _Enc copy.
                ZetaLongPaths.ZlpFileInfo oFileInfo = new ZetaLongPaths.ZlpFileInfo(sXMLFilePath);
                XmlElement osec_UploadSize = oAPIDoc.CreateElement("UploadSize");
                // Length in bytes of that file, written as plain decimal text.
                osec_UploadSize.InnerText = oFileInfo.Length.ToString();
                osec_GSXml.AppendChild(osec_UploadSize);

                XmlElement osec_Cost = oAPIDoc.CreateElement("FileCost");
                osec_Cost.InnerText = "0";
                osec_GSXml.AppendChild(osec_Cost);

                XmlElement osec_UncompressedSize = oAPIDoc.CreateElement("UncompressedSize");
                osec_UncompressedSize.InnerText = "0";
                osec_GSXml.AppendChild(osec_UncompressedSize);

                //This is needed for Signiturexml b/c all xml messes up
                XmlNode oSubx = oAPIDoc.CreateElement("DisableMerge");
                oSubx.InnerText = "True";
                osec_GSXml.AppendChild(oSubx);


                XmlElement osec_FileHash = oAPIDoc.CreateElement("FileHash");
                // Left empty so FileHash exists in the document but carries no value.
                osec_FileHash.InnerText = string.Empty; //for Sig.xml no hash needed
                osec_GSXml.AppendChild(osec_FileHash);

                XmlElement osec_LMT = oAPIDoc.CreateElement("FileModificationDate");
                // ToFileTimeUtc gives 100-nanosecond intervals since 1601-01-01 UTC, written as a
                // decimal integer.
                osec_LMT.InnerText = oFileInfo.LastWriteTime.ToUniversalTime().ToFileTimeUtc().ToString();
                osec_GSXml.AppendChild(osec_LMT);

                XmlElement osec_CreationDate = oAPIDoc.CreateElement("FileCreationDate");
                osec_CreationDate.InnerText = oFileInfo.CreationTime.ToUniversalTime().ToFileTimeUtc().ToString();
                osec_GSXml.AppendChild(osec_CreationDate);

                XmlElement osec_FileAttributes = oAPIDoc.CreateElement("FileAttributes");
                // The FileAttributes flags converted to their integer value, as
                // vGenerateMetaDataForFile reads back with Convert.ToInt32.
                osec_FileAttributes.InnerText = Convert.ToInt32(oFileInfo.Attributes).ToString();
                osec_GSXml.AppendChild(osec_FileAttributes);

                XmlElement osec_FileCallbackPath = oAPIDoc.CreateElement("CallbackPath");
                osec_FileCallbackPath.InnerText = sCallbackPath;
                osec_GSXml.AppendChild(osec_FileCallbackPath);

                //Added for Signature file
                XmlElement osec_CSEPWD = oAPIDoc.CreateElement("CSEPWD");
                // The signature password from this instance goes into the XML, so it must be set
                // to its final value before this runs.
                osec_CSEPWD.InnerText = sSignutureXMLEncryPWD;
                osec_GSXml.AppendChild(osec_CSEPWD);

                XmlElement osec_CSEGUID = oAPIDoc.CreateElement("CSEGUID");
                // The caller-supplied GUID, so one signature file can be described once for each
                // service that needs it.
                osec_CSEGUID.InnerText = sSigXMLGUID;
                osec_GSXml.AppendChild(osec_CSEGUID);

                XmlElement oFlags = oAPIDoc.CreateElement("Flags");
                oFlags.InnerText = oFileFlags.Flags.ToString();
                osec_GSXml.AppendChild(oFlags);

                CoreStaticMembers.ologger.LogToFile(string.Format("Flags for file: {0} = {1}", sCallbackPath, oFlags.InnerText));

                // Saved next to the source as path plus _Enc.gsxml, e.g. Signature.xml becomes
                // Signature.xml_Enc.gsxml.
                Settings.SaveXml(oAPIDoc, sXMLFilePath + "_Enc.gsxml");
                return true;
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + sXMLFilePath + exp.Message, LogActionStatus.Success, GenieLog.LogActionType.SystemLogs);
                return false;
            }
        }

        /// <summary>
        /// It send the property xml to server.
        /// </summary>
        private void vSendSignXMLtoServer(string sGUIDPath)
        {
            // An empty culture name gives the invariant culture, so number and date formatting on
            // this upload thread does not follow the user's locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            // The handler is given the folder path to upload; its events are wired before the
            // request is sent so no callback is missed.
            Upload oUploadOnlineHandler = new Upload(false, true, sGUIDPath);
            oUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
            oUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
            oUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
            oUploadOnlineHandler.RemoveDeletedItemEvent += new LanreNor.SharedEvents.RemoveItemDelegate(OUploadOnlineHandler_RemoveDeletedItemEvent);
            // Starts the upload; completion arrives later through
            // oUploadOnlineHandler_UploadFilesCompleteEvent.
            oUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
        }

        private void OUploadOnlineHandler_RemoveDeletedItemEvent(string filePath, string guid)
        {

        }

        #endregion Public Methods

        #region Event Handler

        /// <summary>
        /// Logs each reported file, adds the batch to the running total and raises the completion
        /// event when the total reaches the expected count.
        /// </summary>
        private void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName,
            DalvoniaErrorCodes[] errorCode)
        {
            foreach (UploadedFileInfo info in filesName)
            {
                CoreStaticMembers.ologger.LogToFile("Upload Sig.xml file completed for the file : " + info.sFileName,
                    LogActionStatus.Success, LogActionType.InformationLogs);
            }

            // Callbacks may report files in batches; e.g. with nSigFilesCount 3, batches of 2 then
            // 1 give 2 and then 3, and only the second callback raises the event.
            nCompletedSigFilesCount += filesName.Length;

            // An equality test, so the event fires only when the running total hits nSigFilesCount
            // exactly.
            if (nCompletedSigFilesCount == nSigFilesCount)
            {
                CoreStaticMembers.ologger.LogToFile("Sending  CSEFinializingCompleteEvent to Backup Manager ",
                    LogActionStatus.Success, LogActionType.InformationLogs);
                // Reset before raising so the next upload starts counting from zero.
                nCompletedSigFilesCount = 0;
                CSEFinializingCompleteEvent();
            }
        }

        private void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
        }

        private void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
        }

        /// <summary>
        /// Adds to the in-memory list first and then writes a database row; a failed insert is only
        /// logged, so the file stays in the list.
        /// </summary>
        public void vAddToCSEFilesList(CSEFile oCSEFile)
        {
            lstCSFiles.Add(oCSEFile);
            vSaveCSItemtoSigXML(oCSEFile);
        }

        /// <summary>
        /// Clears only the GUID and the sequence counter; the file list and database connection are
        /// left as they are.
        /// </summary>
        public void vResetCSEJob()
        {
            sHDGUID = string.Empty;
            lFileONHDSequece = 1;
        }

        /// <summary>
        /// Case-insensitive match on the original path; Find returns the first match or null when
        /// none matches.
        /// </summary>
        public CSEFile oGetOnlineInfoForCSEFile(string sFilePath)
        {
            try
            {
                // An exception, such as one raised by a null path, is caught below and also yields
                // null.
                return lstCSFiles.Find(file => file.sOriginalFilePath.ToLower() == sFilePath.ToLower());
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile(" CSEHandler --- oGetOnlineInfoForCSEFile Exeption while searching for online File " + exp.Message, LogActionStatus.Success, LogActionType.SystemLogs);
                return null;
            }
        }

        /// <summary>
        /// It reads the XML and generate CSE file.
        /// </summary>
        /// <param name="sMetaDataFilePath"></param>
        /// <param name="sEncyptedFileHash"></param>
        /// <param name="lFileSequeceNo"></param>
        /// <param name="sOriginalFilePath"></param>
        /// <param name="sFileIDFromServer"></param>
        public void vGenerateMetaDataForFile(string sMetaDataFilePath, string sEncyptedFileHash, long lFileSequeceNo,
            string sOriginalFilePath, string sFileIDFromServer, OnlineFile oParamOnlineFile = null)
        {
            // Without a metadata file and without a ready OnlineFile there is nothing to record,
            // so the call returns with no list entry and no log.
            if (!ZetaLongPaths.ZlpIOHelper.FileExists(sMetaDataFilePath) && oParamOnlineFile == null)
                return;

            try
            {
                // Filled from the XML only when no OnlineFile is passed in; otherwise the passed
                // object is used and this one is left unused.
                OnlineFile oFileOnline = new OnlineFile();
                if (oParamOnlineFile == null)
                {
                    XmlDocument oDoc = new XmlDocument();
                    // Load, a missing DestinationPath node and any failed Convert call all throw,
                    // are caught at the end, logged, and no CSEFile is added.
                    oDoc.Load(sMetaDataFilePath);

                    //Read Destination Path
                    oFileOnline.FileDestination = oDoc.SelectSingleNode("OnlineApi/GSXml/DestinationPath").InnerText.Trim().Replace(":", string.Empty);

                    //Read UploadSize
                    XmlNode oUploadSize = oDoc.SelectSingleNode("OnlineApi/GSXml/UploadSize");
                    oFileOnline.FileSize = oUploadSize == null ? new ZetaLongPaths.ZlpFileInfo(oFileOnline.FileName).Length : Convert.ToInt64(oUploadSize.InnerText.Trim().ToLower());

                    //Read UncompressedSize
                    XmlNode uncomp = oDoc.SelectSingleNode("OnlineApi/GSXml/UncompressedSize");
                    // A missing UncompressedSize node gives 0.
                    oFileOnline.FileUnCompressedSize = uncomp == null ? 0 : Convert.ToInt64(uncomp.InnerText.Trim().ToLower());

                    XmlNode comp = oDoc.SelectSingleNode("OnlineApi/GSXml/CompressedSize");
                    oFileOnline.FileCompressedSize = comp == null ? new ZetaLongPaths.ZlpFileInfo(oFileOnline.FileName).Length : Convert.ToInt64(comp.InnerText.Trim().ToLower());

                    //Read File Cost
                    XmlNode FileCost = oDoc.SelectSingleNode("OnlineApi/GSXml/FileCost");
                    // A missing FileCost node gives 0.
                    oFileOnline.FileCost = FileCost == null ? 0 : Convert.ToInt64(FileCost.InnerText.Trim().ToLower());

                    //Read IsSystemFile
                    XmlNode IsSystemFile = oDoc.SelectSingleNode("OnlineApi/GSXml/IsSystemFile");
                    // Convert.ToBoolean accepts true or false in any letter case; a missing node
                    // gives false.
                    oFileOnline.IsSystemFile = IsSystemFile == null ? false : Convert.ToBoolean(IsSystemFile.InnerText.Trim().ToLower());

                    //Read FileHash
                    XmlNode FileHash = oDoc.SelectSingleNode("OnlineApi/GSXml/FileHash");
                    // Missing or empty text both give an empty hash, matching the empty FileHash
                    // written for signature files.
                    oFileOnline.FileHash = FileHash == null ? string.Empty : (string.IsNullOrEmpty(FileHash.InnerText) ? string.Empty : FileHash.InnerText.Trim());

                    //Read FilesAttributes
                    XmlNode FilesAttributes = oDoc.SelectSingleNode("OnlineApi/GSXml/FileAttributes");
                    // Parsed as a signed integer and then cast to uint, so values are bounded by
                    // Int32 parsing.
                    oFileOnline.FilesAttributes = (uint)(FilesAttributes == null ? 0 : Convert.ToInt32(FilesAttributes.InnerText.Trim()));

                    XmlNode FlagsNode = oDoc.SelectSingleNode("OnlineApi/GSXml/Flags");
                    // Parsed as an unsigned 64-bit value; a missing node gives 0.
                    oFileOnline.FileFlags = FlagsNode == null ? 0 : Convert.ToUInt64(FlagsNode.InnerText.Trim());

                    // Every entry built from XML starts at offset 0, marked as Uploading and as a
                    // backup action.
                    oFileOnline.FileOffset = 0;
                    oFileOnline.FileStatus = OnlineFileStatus.Uploading;
                    oFileOnline.OnlineAction = OnlineAction.Backup;

                    XmlNode ModifcationDate = oDoc.SelectSingleNode("OnlineApi/GSXml/FileModificationDate");
                    // The file-time integer written by bGenerateMetaDataForSignitureXMLFile; a
                    // missing node gives 0.
                    oFileOnline.FileModifcationDate = ModifcationDate == null ? 0 : Convert.ToInt64(ModifcationDate.InnerText.Trim().ToLower()); ;

                    XmlNode CreationDate = oDoc.SelectSingleNode("OnlineApi/GSXml/FileCreationDate");
                    oFileOnline.FileCreationDate = CreationDate == null ? 0 : Convert.ToInt64(CreationDate.InnerText.Trim().ToLower()); ;

                    XmlNode IsThumnailNode = oDoc.SelectSingleNode("OnlineApi/GSXml/IsThumbnail");
                    oFileOnline.IsThumbnailFile = IsThumnailNode == null ? false : Convert.ToBoolean(IsThumnailNode.InnerText.Trim());

                    XmlNode SQLNode = oDoc.SelectSingleNode("OnlineApi/GSXml/IsSQLBackup");
                    oFileOnline.IsSQLDBBackup = SQLNode == null ? false : Convert.ToBoolean(SQLNode.InnerText.Trim());

                    XmlNode SmallThumbHashNode = oDoc.SelectSingleNode("OnlineApi/GSXml/SmallThumbHash");
                    oFileOnline.SmallThumbHash = SmallThumbHashNode == null ? string.Empty : SmallThumbHashNode.InnerText.Trim().ToString();

                    XmlNode LargeThumbHashNode = oDoc.SelectSingleNode("OnlineApi/GSXml/LargeThumbHash");
                    oFileOnline.LargeThumbHash = LargeThumbHashNode == null ? string.Empty : LargeThumbHashNode.InnerText.Trim().ToString();

                    XmlNode ExifInfoNode = oDoc.SelectSingleNode("OnlineApi/GSXml/ExifData");
                    // OuterXml keeps the ExifData element itself together with its children, not
                    // just its text.
                    oFileOnline.ExifInfostringsAsXML = ExifInfoNode == null ? string.Empty : ExifInfoNode.OuterXml.Trim();

                    XmlNode sCSEGUID = oDoc.SelectSingleNode("OnlineApi/GSXml/CSEGUID");
                    oFileOnline.CSEGGUID = sCSEGUID == null ? string.Empty : sCSEGUID.InnerText.Trim().ToString();

                    XmlNode sCSEEncPWD = oDoc.SelectSingleNode("OnlineApi/GSXml/CSEPWD");
                    // Signature GSXml carries CSEGUID and CSEPWD; when they are absent both fields
                    // become empty strings.
                    oFileOnline.CSEEncPWD = sCSEEncPWD == null ? string.Empty : sCSEEncPWD.InnerText.Trim().ToString();
                }

                CSEFile oCSEFile = new CSEFile();
                // A passed-in OnlineFile takes precedence over anything parsed from the XML.
                oCSEFile.OnlineFile = oParamOnlineFile == null ? oFileOnline : oParamOnlineFile;
                oCSEFile.sOriginalFilePath = sOriginalFilePath;
                oCSEFile.sCSEHash = sEncyptedFileHash;
                // Taken from this instance's FilesEncryptionPWD at the moment the entry is built.
                oCSEFile.sFileEncryptionPWD = sFilesEncryptionPWD;
                oCSEFile.lFileSequeceNumber = lFileSequeceNo;
                oCSEFile.sFileIDFromServer = sFileIDFromServer;
                // Recorded through the shared CoreStaticMembers.oCSHandler, which may be a
                // different instance from this one.
                CoreStaticMembers.oCSHandler.vAddToCSEFilesList(oCSEFile);
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Reading GSXMl for file: " + sMetaDataFilePath + exp.Message, LogActionStatus.Success, GenieLog.LogActionType.SystemLogs);
            }
        }

        #endregion Event Handler

        /// <summary>
        /// It will save the CSFile to Sig.xml
        /// </summary>
        /// <param name="oCSEFile"></param>
        private void vSaveCSItemtoSigXML(CSEFile oCSEFile)
        {
            // Both database errors and any other exception are logged and swallowed, so callers
            // never see a failed save.
            try
            {
                CoreStaticMembers.ologger.LogToFile("Saving file to Sig .xml , File Path  : " + sSignutureDBFilePath, LogActionStatus.Success, LogActionType.SystemLogs);
                try
                {
                    // VALUES is positional, so the parameter list must stay in the column order of
                    // vCreateSigTable; the table declares no key or unique column, so each call
                    // adds a row.
                    using (SQLiteCommand sqliteCmdForQuota = new SQLiteCommand(string.Format("insert or replace into {0} values(@FileHash,@lFileSequeceNumber,@sCSEHash,@sFileEncryptionPWD ,@FileFlags, @FileModifcationDate, @FileCreationDate,@FileUnCompressedSize , @FileCompressedSize , @FileDestination ,@FileIDFromServer)", sSigDBTableFIleName), m_dbConn))
                    {
                        // Parameters bind by name, so their order of addition does not have to
                        // follow the SQL text.
                        sqliteCmdForQuota.Parameters.AddWithValue("@FileFlags", oCSEFile.OnlineFile.FileFlags);
                        sqliteCmdForQuota.Parameters.AddWithValue("@FileDestination", oCSEFile.OnlineFile.FileDestination);
                        sqliteCmdForQuota.Parameters.AddWithValue("@FileUnCompressedSize", oCSEFile.OnlineFile.FileUnCompressedSize);
                        sqliteCmdForQuota.Parameters.AddWithValue("@FileCompressedSize", oCSEFile.OnlineFile.FileCompressedSize);
                        sqliteCmdForQuota.Parameters.AddWithValue("@FileModifcationDate", oCSEFile.OnlineFile.FileModifcationDate);
                        sqliteCmdForQuota.Parameters.AddWithValue("@FileCreationDate", oCSEFile.OnlineFile.FileCreationDate);
                        sqliteCmdForQuota.Parameters.AddWithValue("@sCSEHash", oCSEFile.sCSEHash);
                        sqliteCmdForQuota.Parameters.AddWithValue("@lFileSequeceNumber", oCSEFile.lFileSequeceNumber);
                        sqliteCmdForQuota.Parameters.AddWithValue("@sFileEncryptionPWD", oCSEFile.sFileEncryptionPWD);
                        sqliteCmdForQuota.Parameters.AddWithValue("@FileHash", oCSEFile.OnlineFile.FileHash);
                        sqliteCmdForQuota.Parameters.AddWithValue("@FileIDFromServer", oCSEFile.sFileIDFromServer);
                        // Runs on m_dbConn, which must already have been opened by vCreateNewGUID.
                        sqliteCmdForQuota.ExecuteNonQuery();
                    }
                }
                catch (SQLiteException ex)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + ex.Message, LogActionStatus.Success, LogActionType.SystemLogs);
                }
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while saving Signature file: Ex.Message : " + exp.Message, LogActionStatus.Success, GenieLog.LogActionType.SystemLogs);
            }
        }

        /// <summary>
        /// Update FileIDFromServer
        /// </summary>
        /// <param name="sFileIDFromServer"></param>
        /// <param name="sOrigianlFilePath"></param>
        public void vUpdateFileIDFromServer(string sFileIDFromServer, string sOrigianlFilePath)
        {
            CoreStaticMembers.ologger.LogToFile(" BEGIN Updating FileID for the file : " + sOrigianlFilePath, LogActionStatus.Success, LogActionType.InformationLogs);
            // Builds the same form as DestinationPath, e.g. C:\Data\a.txt becomes C/Data/a.txt, so
            // it matches the stored column exactly.
            string sCorrectedPath = sOrigianlFilePath.Replace("\\", "/").Replace(":", "");
            try
            {
                // Updates every row whose FileDestination equals the path; no matching row changes
                // nothing and raises no error.
                SQLiteCommand sqliteCmdForQuota = new SQLiteCommand((string.Format("UPDATE {0} SET FileIDFromServer = @FileIDFromServer  where FileDestination = @FileDestination", sSigDBTableFIleName)), m_dbConn);
                sqliteCmdForQuota.Parameters.AddWithValue("@FileIDFromServer", sFileIDFromServer);
                sqliteCmdForQuota.Parameters.AddWithValue("@FileDestination", sCorrectedPath);
                sqliteCmdForQuota.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("CESHandler  --- vUpdateFileIDFromServer Exception ::: " + ex.Message, LogActionStatus.Success, LogActionType.SystemLogs);
            }
            finally
            {
                // The END entry is logged whether or not the update failed.
                CoreStaticMembers.ologger.LogToFile(" END Updating FileID for the file : " + sOrigianlFilePath, LogActionStatus.Success, LogActionType.InformationLogs);
            }
        }

        #region DBFunctions

        /// <summary>
        /// Create Connection for database
        /// </summary>
        /// <param name="sDBFileName"></param>
        private void vOpenConnection(string sDBFileName)
        {
            // Existence is checked before Open because opening the connection creates a missing
            // file, after which the check could not tell a new database from an old one.
            bool isDBExist = false;
            SQLiteConnectionStringBuilder connectionBuilder = new SQLiteConnectionStringBuilder();
            connectionBuilder.Add("Data Source", sDBFileName);

            if (ZetaLongPaths.ZlpIOHelper.FileExists(sDBFileName))
            {
                isDBExist = true;
            }

            try
            {
                // Any earlier connection is disposed before being replaced, so one instance holds
                // at most one open connection.
                if (m_dbConn != null)
                    m_dbConn.Dispose();
                m_dbConn = new SQLiteConnection(connectionBuilder.ConnectionString);
                m_dbConn.Open();

                // The table is created only for a new file; an existing file is assumed to hold it
                // already.
                if (!isDBExist)
                {
                    vCreateSigTable(sSigDBTableFIleName);
                }
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("CESHandler --- vOpenConnection Exception ::: " + ex.Message, LogActionStatus.Success, LogActionType.SystemLogs);
            }
        }

        /// <summary>
        /// close the database conneciton
        /// </summary>
        public void vTerminateSigFileDB()
        {
            CoreStaticMembers.ologger.LogToFile("CESHandler --- Terminating vTerminateSigFileDB", LogActionStatus.Success, LogActionType.SystemLogs);
            try
            {
                // Only SQLiteException is caught here; the connection object is kept and can be
                // replaced by the next vOpenConnection.
                m_dbConn.Close();
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("CESHandler --- Terminating vTerminateSigFileDB Exception ::: " + ex.Message, LogActionStatus.Success, LogActionType.SystemLogs);
            }
        }

        /// <summary>
        /// create sig.xml table in SigDB
        /// </summary>
        /// <param name="sTableName"></param>
        /// <returns></returns>
        private bool vCreateSigTable(string sTableName)
        {
            // Creates the single table that holds one row per recorded file.
            CoreStaticMembers.ologger.LogToFile("CESHandler --- CreateSigTable", LogActionStatus.Success, LogActionType.InformationLogs);

            try
            {
                DbCommand cmd = new SQLiteCommand(m_dbConn);

                // IF NOT EXISTS makes repeated calls harmless; the column order here is the order
                // the insert in vSaveCSItemtoSigXML relies on.
                string query = string.Format("CREATE TABLE IF NOT EXISTS {0} ( FileHash TEXT ,lFileSequeceNumber INTEGER , sCSEHash TEXT , sFileEncryptionPWD TEXT ,FileFlags INTEGER , FileModifcationDate TEXT, FileCreationDate TEXT,FileUnCompressedSize INTEGER , FileCompressedSize INTEGER , FileDestination TEXT ,FileIDFromServer TEXT )", sTableName);
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SQLiteException ex)
            {
                CoreStaticMembers.ologger.LogToFile("CESHandler --- CreateSigTable excpetion Msg ::: " + ex.Message, LogActionStatus.Success, LogActionType.InformationLogs);
                // Failure is logged and reported as false instead of being thrown.
                return false;
            }
        }

        #endregion DBFunctions
    }

#pragma warning disable 0618

    /// <summary>
    /// One file in a CSE job, combining its OnlineFile metadata with sequence number, hash,
    /// password and server ID; marked Serializable so instances can be serialized.
    /// </summary>
    [Serializable]
    public class CSEFile
    {
        public OnlineFile OnlineFile;
        /// <summary>
        /// Defaults to 1, the same starting value as the handler's sequence counter.
        /// </summary>
        public long lFileSequeceNumber = 1;
        public string sOriginalFilePath = string.Empty;
        public string sCSEHash = string.Empty;
        public string sFileEncryptionPWD = string.Empty;
        /// <summary>
        /// Empty until the server supplies an ID; the stored copy in the database is changed by
        /// vUpdateFileIDFromServer.
        /// </summary>
        public string sFileIDFromServer = string.Empty;
    }

#pragma warning restore 0618
}
