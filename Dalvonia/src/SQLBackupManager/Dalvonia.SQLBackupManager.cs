/*
 * Runs scheduled SQL database backups and queues the resulting files for upload. Job schedules are
 * read from XML files into the static LstAllJobs map. Run-now checks and interval timers place Job
 * entries on the static JobQueue, which BKPThreadDoWork drains by backing up each database and
 * writing a marker plus a .gsxml metadata file into the backup cache. The upload completion
 * handler parses each destination path back into server, database, job and date, and records them
 * through vAddSQLItem, which refreshes the dicSQLItems history that later runs consult. A second
 * thread sends the audit records queued by nDoBackup. Initialize must run before StartSQLBkp, and
 * the shared abort and pause events govern both worker loops.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Data.Common;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text;
using System.Globalization;

using Microsoft.Win32;

using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;

using GenieLog;

using static Dalvonia.SQLBackupManager.SharedClass;

using System.Linq.Expressions;
using LanreNor;
using ZetaLongPaths;
using System.Timers;
using Platform = Dalvonia.Platform;

namespace Dalvonia.SQLBackupManager
{
    public class SQLBackupManager
    {
        #region Private Data members
        
        /// <summary>
        /// Folder that holds the job schedule XML files. Initialize sets it from the configured SQL
        /// job settings path and passes it to vLoadXMLfiles.
        /// </summary>
        private string xmlFilesLoc = null;

        /// <summary>
        /// Does the actual database backups, reports their percentage and kills a server's session
        /// on pause or abort. Once the constructor subscribes, its progress event is re-raised
        /// through SQLBkpProgressEvent.
        /// </summary>
        private DBBackup DBBkpObj = null;
        /// <summary>
        /// Backup history keyed by job ID, where each entry holds a database name, a backup type
        /// and a last backup date. It is a copy of SQLBackupDB.SQLItems made in Initialize and
        /// again in vAddSQLItem, so repository changes show here only after one of those copies.
        /// The backup loop reads it to tell first-time databases apart and to require a complete
        /// backup before diff or trans ones.
        /// </summary>
        private Dictionary<string, List<DBLastBackupDate>> dicSQLItems = new Dictionary<string, List<DBLastBackupDate>>();

        /// <summary>
        /// Loads the server list in Initialize. Its ServerName is set to the server being backed
        /// up, so OnProgressTimer can query that server's backup percentage.
        /// </summary>
        private ServerAuth AuthObj = new ServerAuth();
        private SQLEnumerate SQLEnumObj = new SQLEnumerate();

        /// <summary>
        /// Server of the database currently in the backup loop. Pause, StopSQLBkp and the abort
        /// path pass it to KillSession.
        /// </summary>
        private string ServerName = "";
        private string modifiedServerName = "";

        /// <summary>
        /// Repository singleton taken in Initialize. vAddSQLItem copies its items, so that method
        /// needs Initialize to have run first.
        /// </summary>
        private SQLBackupDB SQLDBObj = null;
        /// <summary>
        /// Raises the UI status event once a second. It is recreated on every StartSQLBkp and
        /// stopped by Stop.
        /// </summary>
        private System.Timers.Timer UpdateUIStatusTimer;

        private object lockObj = new object();
        
        /// <summary>
        /// Manual-reset event. Once it is set, the backup loop, the audit loop and the
        /// upload-thread starter stop at their next non-blocking check. StopSQLBkp and a hard Stop
        /// set it, and Initialize resets it so the manager can run again.
        /// </summary>
        ManualResetEvent MreAbortEvent = new ManualResetEvent(false);
        /// <summary>
        /// Becomes true once a job is taken from the queue. It is cleared by Stop, or by the backup
        /// loop when the queue is empty and no .gsxml metadata files remain in the cache.
        /// </summary>
        public volatile bool bSQLBackupRunning = false;

        /// <summary>
        /// Polls the backup percentage once a second while a database backup is in progress. A hard
        /// Stop sets it to null and Resume recreates it.
        /// </summary>
        private System.Timers.Timer Progresstimer = new System.Timers.Timer();

        /// <summary>
        /// Static map from job ID to its schedules: the complete schedule first, then the diff and
        /// trans schedules when they are enabled. It is shared by every instance and cleared on
        /// each load and on a hard Stop.
        /// </summary>
        static public Dictionary<string, List<BkpScheduleClass>> LstAllJobs = new Dictionary<string, List<BkpScheduleClass>>();
        /// <summary>
        /// Static queue of jobs waiting for the backup thread. Enqueue and Dequeue run under a lock
        /// on the queue object itself, while the Count checks and bJobExistinQ read it without that
        /// lock.
        /// </summary>
        static public Queue<Job> JobQueue = new Queue<Job>();
        /// <summary>
        /// Holds the start and end audit records produced by nDoBackup until AuditThreadWork sends
        /// them.
        /// </summary>
        static private Queue<SQLAudit> AuditQueue = new Queue<SQLAudit>();


        /// <summary>
        /// Static lock that keeps StartSQLBkp, StopSQLBkp and Stop from running at the same time,
        /// across all instances.
        /// </summary>
        static private object _backupThreadLock = new object();
        /// <summary>
        /// InitializeBkpThread makes new thread objects on every start, because a finished Thread
        /// cannot be started again.
        /// </summary>
        private Thread BKPThread;
        private Thread AuditThread;
       
        /// <summary>
        /// Database and server named in progress reports. OnProgressTimer queries the percentage
        /// for InProgressDB.
        /// </summary>
        private string InProgressDB = "";
        private string InProgressServer = "";

        /// <summary>
        /// Lets the backup loop start the upload thread only once per run. It is cleared when the
        /// thread starts, and set again if starting the upload request throws and at the top of
        /// BKPThreadDoWork.
        /// </summary>
        private volatile bool bShouldStartOMForUpload = true;

        /// <summary>
        /// Set on a hard Stop, or when the upload starter finds the abort event set. The upload
        /// completion handler returns as soon as it sees it.
        /// </summary>
        public volatile bool bBackupManagerAborted = false;

        /// <summary>
        /// Latest upload speed in bytes reported by the upload handler. It is copied into each UI
        /// status update.
        /// </summary>
        private double dCalculatedUploadSpeed = 0;

        /// <summary>
        /// Static flag read by OnProgressTimer. The timer queries DBBackup for a percentage only
        /// while this flag is true.
        /// </summary>
        static public bool bIsDBBkpOperationInProgress = false;

        /// <summary>
        /// Files whose upload failed, keyed by lower-cased local path, so the same file is added
        /// once whatever its casing.
        /// </summary>
        private Dictionary<string, SkippedItems> DicSkippedFiles = new Dictionary<string, SkippedItems>();

        /// <summary>
        /// In-memory copy of the metadata last written by bGenerateMetaDataFile. Each call replaces
        /// it.
        /// </summary>
        private DalvoniaManager.OnlineFile oOnlineFile = null;
        private Thread oUploadThread = null;

        /// <summary>
        /// Upload handler created by vStartOnlineManagerUploadThread. Pause, Resume and Stop
        /// forward to it when it exists.
        /// </summary>
        private Upload SQLUploadOnlineHandler = null;

        /// <summary>
        /// Time of the last recorded backup. It is loaded in Initialize, set to the local current
        /// time by vAddSQLItem, and sent in UI status updates.
        /// </summary>
        public DateTime dtLastSQLBackup = DateTime.MinValue;
        /// <summary>
        /// Count of backed-up databases from the repository. It is refreshed in Initialize and
        /// after each recorded upload, and sent with every progress report.
        /// </summary>
        public static int DBsCount = 0;

        public volatile bool bProcessingStarted = false;

        /// <summary>
        /// Full path of the backup file being handled. It is cleared after its metadata is written,
        /// and passed to vAbortSQLBackup when the loop aborts so that a partial file is deleted.
        /// </summary>
        public string backupLocation = "";

        /// <summary>
        /// These three flags are checked right after each backup finishes. If any is set, the new
        /// file is deleted and the job requeued instead of being handed to upload.
        /// </summary>
        public volatile bool bBackupManagerSoftAbortedStatus = false;
        public volatile bool bBackupManagerAbortedStatus = false;
        public volatile bool bSQLBackupManagerPaused = false;

        /// <summary>
        /// The backup loop waits on this event at the end of every iteration. Resetting it (Pause,
        /// soft Stop) holds the loop until Resume or a hard Stop sets it again.
        /// </summary>
        public ManualResetEvent mrePauseEvent = new ManualResetEvent(true); //We want to start in a good state so we set it to true

        /// <summary>
        /// Distinct backup locations seen while loading jobs. Each was emptied on load, and
        /// CleanTempDirectories empties them again on a hard Stop.
        /// </summary>
        private List<string> _tempLocations = new List<string>();
        /// <summary>
        /// Interval timers built by vAddDBTimers. ClearTimers stops, disposes and forgets them
        /// before new ones are built.
        /// </summary>
        private List<DBBackupTimer> _timersList = new List<DBBackupTimer>();

        #endregion
        #region delegate events
        public delegate void SQLBackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, string sErrorMessage);
        /// <summary>
        /// Raised from the upload error handler after a hard Stop. The application server's
        /// file-limit code is mapped to the SQL manager's own code first.
        /// </summary>
        public event SQLBackupManagerErrorOcurred SQLBackupManagerErrorOcurredEvent;

        public delegate void SQLBackupManagerProgress(LanreNor.BackupProgressInfo oProgreesInfo);
        /// <summary>
        /// Raised from several threads: the progress timer, the backup thread, DBBackup's progress
        /// callback and the upload handler. Handlers run on whichever of those threads raised it.
        /// </summary>
        public event SQLBackupManagerProgress SQLBackupManagerProgressEvent;

        public delegate void SQLBackupManagerComplete();
        public event SQLBackupManagerComplete SQLBackupManagerCompleteEvent;

        public delegate void BackupManagerSendUIStatus(BackupStatus oBackupStatus);
        /// <summary>
        /// Receives the last backup time and the upload speed once a second from the UI status
        /// timer.
        /// </summary>
        public event BackupManagerSendUIStatus SQLBackupManagerSendUIStatusEvent;
        #endregion

        #region Inherited functions

        /// <summary>
        /// Creates the backup worker and subscribes to its progress before anything else runs.
        /// Jobs, connections, timers and threads are set up later by Initialize and StartSQLBkp.
        /// </summary>
        public SQLBackupManager()
        {
            this.DBBkpObj = new DBBackup();           
            InitializeManagerProgressEvent();
        }

        //this method subscribe ot the backupmanagerprogress event in the DBBackup class
        private void InitializeManagerProgressEvent()
        {
            //backupmanagerprogress event in the DBBackup class
            this.DBBkpObj.BackupManagerProgressEvent += new DBBackup.BackupManagerProgress(DBBkpObj_BackupManagerProgressEvent);
        }

        //this method calls SQLBkpProgressEvent which raises the progress event.
        private void DBBkpObj_BackupManagerProgressEvent(double Percent)
        {
            // DBBackup's percent is wrapped into a progress report naming the database currently
            // in progress.
            SQLBkpProgressEvent(Percent);
        }

        #endregion
        #region Functions

        #region JobQueue
        //////////////////////////////////////////////////////////////////////////
      
        static public void AddJobtoQ(Job JobObj)
        {
            // Locks the queue object itself, the same lock that GetJobfromQ and
            // AddJobtoQueueAndPendingJobs take, so concurrent adds and removes do not interleave.
            lock (JobQueue)
            {
                try
                {
                    JobQueue.Enqueue(JobObj);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed to add job to queue", ex);
                }

            }
        }

        /// <summary>
        /// On an empty queue, Dequeue throws InvalidOperationException, which is logged, and a new
        /// default Job is returned instead. The backup loop checks Count first, so this path is
        /// reached only if the queue empties between that check and this call.
        /// </summary>
        static public Job GetJobfromQ()
        {
            lock (JobQueue)
            {
                Job ReturnJob = new Job();
                try
                {
                    ReturnJob = JobQueue.Dequeue();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed to get job from queue", ex);
                }
                return ReturnJob;
            }                   
        }

        //////////////////////////////////////////////////////////////////////////

        //////////////////////////////////////////////////////////////////////////

        private static void AddJobtoAuditQ(SQLAudit JobObj)
        {
            // Uses the same locking scheme as the job queue, but on the audit queue object.
            lock (AuditQueue)
            {
                try
                {
                    AuditQueue.Enqueue(JobObj);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed to add job to queue", ex);
                }

            }
        }

        /// <summary>
        /// On an empty queue, the Dequeue failure is logged and a new SQLAudit with unset fields is
        /// returned.
        /// </summary>
        private static SQLAudit GetJobfromAuditQ()
        {
            lock (AuditQueue)
            {
                SQLAudit ReturnJob = new SQLAudit();
                try
                {
                    ReturnJob = AuditQueue.Dequeue();
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed to get job from queue", ex);
                }
                return ReturnJob;
            }
        }

        //////////////////////////////////////////////////////////////////////////
        #endregion
        #region Automatic backup thread
        /// <summary>
        /// Set data for GSXML file, which is located in SQLBackupCache
        /// Folder.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsColdStorage, string sourceBackupFile, string ServerName, string DatabaseName, SharedClass.BackupType BackupType, string JOBID, string OriginaDBName)
        {
            // Writes an XML document with an OnlineApi root and one GSXml element describing the
            // backup file for upload, mirrors each value into oOnlineFile, and saves it to
            // sMetaDataFilePath. Any exception, including a diff or trans backup with no earlier
            // complete backup, is logged and returns false with nothing saved.
            try
            {
                oOnlineFile = new DalvoniaManager.OnlineFile();

                // The file is flagged compressed and not encrypted, and the hybrid flag follows
                // the configuration. Cold storage is added later, before the packed Flags value is
                // read.
                FileFlags oFlag = new FileFlags();

                oFlag.IsEncrypted = false;
                oFlag.IsCompressed = true;
                oFlag.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup;

                XmlDocument GSXmlDoc = new XmlDocument();

                XmlNode GSXMLxmldeclaration = GSXmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                GSXmlDoc.AppendChild(GSXMLxmldeclaration);

                XmlElement GSXMLRootElement = GSXmlDoc.CreateElement("OnlineApi");
                GSXmlDoc.AppendChild(GSXMLRootElement);

                XmlElement GSXMLElement;
                GSXMLElement = GSXmlDoc.CreateElement("GSXml");
                GSXMLRootElement.AppendChild(GSXMLElement);

                XmlElement oInnerElement = null;

                oInnerElement = GSXmlDoc.CreateElement("SourcePath");
                
                // The upload source is the metadata path without its extension, inside the
                // configured cache folder. For "C:\cache\4711.gsxml" it is "C:\cache\4711", which
                // is the empty marker file the backup loop creates next to the metadata.
                string sourcePath = ZlpPathHelper.Combine(CoreStaticMembers.oSettings.SQLBackupCacheFolderPath, ZlpPathHelper.GetFileNameWithoutExtension(sMetaDataFilePath));

                oInnerElement.InnerText = sourcePath;
                GSXMLElement.AppendChild(oInnerElement);

                oOnlineFile.FileSource = sourcePath;

                string sBackupDestinationPath = "";

                long lCompleteLastBackupDate = 0;
                long lDiffLastBackupDate = 0;
                long lTransLastBackupDate = 0;

                // Collects the last complete, diff and trans dates recorded for this job and for
                // the original, unsanitized database name. If several entries share a type, the
                // last one in the list wins.
                if (dicSQLItems != null)
                {
                    if (dicSQLItems.Count != 0)
                    {
                        List<DBLastBackupDate> DBObj = null;
                        bool bEntry = dicSQLItems.TryGetValue(JOBID, out DBObj);

                        // A job with no history may only start with a complete backup. When
                        // dicSQLItems is entirely empty this check is skipped, and the zero-date
                        // checks below reject diff and trans instead.
                        if (!bEntry && BackupType != SharedClass.BackupType.Complete)
                        {
                            throw new Exception(String.Format("Could not find a previous job for current type: {0} -- JobID: {1} -- DBName: {2}",
                                BackupType, JOBID, DatabaseName));
                        }

                        if (bEntry)
                        {
                            foreach (DBLastBackupDate DBBkpObj in DBObj)
                            {
                                if (DBBkpObj.DBName == OriginaDBName && DBBkpObj.BkpType == SharedClass.BackupType.Complete)
                                {
                                    lCompleteLastBackupDate = DBBkpObj.LastBKPDate;
                                }
                                else if (DBBkpObj.DBName == OriginaDBName && DBBkpObj.BkpType == SharedClass.BackupType.Diff)
                                {
                                    lDiffLastBackupDate = DBBkpObj.LastBKPDate;
                                }
                                else if (DBBkpObj.DBName == OriginaDBName && DBBkpObj.BkpType == SharedClass.BackupType.Trans)
                                {
                                    lTransLastBackupDate = DBBkpObj.LastBKPDate;
                                }

                            }
                        }
                    }
                }

                // The current backup's own date is the present time as a UTC FILETIME
                // (100-nanosecond ticks since 1601). Diff and trans need a nonzero complete date
                // and throw otherwise, so no metadata is written for them.
                switch (BackupType)
                {
                    case SharedClass.BackupType.Complete:
                        lCompleteLastBackupDate = System.DateTime.Now.ToFileTimeUtc();
                        break;

                    case SharedClass.BackupType.Diff:
                        if (lCompleteLastBackupDate == 0)
                        {
                            throw new Exception("Trying to create differential backup without a previous complete backup");
                        }

                        lDiffLastBackupDate = System.DateTime.Now.ToFileTimeUtc();
                        break;

                    case SharedClass.BackupType.Trans:
                        if (lCompleteLastBackupDate == 0)
                        {
                            throw new Exception("Trying to create transactional backup without a previous complete backup");
                        }

                        lTransLastBackupDate = System.DateTime.Now.ToFileTimeUtc();
                        break;
                }
                
                // Destination paths nest each backup under the complete backup it depends on. With
                // server "SRV", database "Sales", job "J1" and complete date C, a complete backup
                // gives "SRV|Sales/J1/Full/C/J1.bak". A diff dated D gives
                // "SRV|Sales/J1/Full/C/Diff/D/J1.dif". The upload completion handler splits these
                // same positions to recover the dates.
                switch (BackupType)
                {
                    case SharedClass.BackupType.Complete:
                        sBackupDestinationPath = String.Format("{0}|{1}/{3}/Full/{2}/{3}.bak",
                     ServerName, DatabaseName, lCompleteLastBackupDate.ToString(), JOBID);
                        break;

                    case SharedClass.BackupType.Diff:
                        sBackupDestinationPath = String.Format("{0}|{1}/{3}/Full/{4}/Diff/{2}/{3}.dif",
                      ServerName, DatabaseName, lDiffLastBackupDate.ToString(), JOBID, lCompleteLastBackupDate.ToString());
                        break;

                    case SharedClass.BackupType.Trans:
                        // A trans backup goes under the latest diff only when that diff is newer
                        // than the complete backup. Otherwise it hangs directly under the complete
                        // one, for example "SRV|Sales/J1/Full/C/Trans/T/J1.tlog".
                        if (lDiffLastBackupDate > lCompleteLastBackupDate)
                        {
                            sBackupDestinationPath = String.Format("{0}|{1}/{5}/Full/{3}/Diff/{4}/Trans/{2}/{5}.tlog",
                                ServerName, DatabaseName, lTransLastBackupDate.ToString(), lCompleteLastBackupDate.ToString(),
                                lDiffLastBackupDate.ToString(), JOBID);
                        }
                        else
                        {
                            sBackupDestinationPath = String.Format("{0}|{1}/{4}/Full/{3}/Trans/{2}/{4}.tlog",
                                ServerName, DatabaseName, lTransLastBackupDate.ToString(), lCompleteLastBackupDate.ToString(),
                                JOBID);
                        }
                        break;
                }

                XmlElement oInnerElement1 = GSXmlDoc.CreateElement("DestinationPath");
                // Backslashes become slashes and colons are dropped, so a server "HOST\INST"
                // yields "HOST/INST|Sales/...". The '|' that separates the server from the rest is
                // kept.
                oInnerElement1.InnerText = sBackupDestinationPath.Replace("\\", "/").Replace(":", "");
                GSXMLElement.AppendChild(oInnerElement1);

                oOnlineFile.FileDestination = oInnerElement1.InnerText;

                XmlElement oInnerElement2 = GSXmlDoc.CreateElement("IsSystemFile");
                oInnerElement2.InnerText = false.ToString();
                GSXMLElement.AppendChild(oInnerElement2);

                oOnlineFile.IsSystemFile = false;
                oOnlineFile.IsDalvoniaDataArchive = false;
                oOnlineFile.MachineKey = string.Empty;

                XmlElement oIsThumbnail = GSXmlDoc.CreateElement("IsThumbnail");
                oIsThumbnail.InnerText = false.ToString();
                GSXMLElement.AppendChild(oIsThumbnail);

                oOnlineFile.IsSystemFile = false;
                oOnlineFile.IsDalvoniaDataArchive = false;
                oOnlineFile.MachineKey = string.Empty;

                ZlpFileInfo SourcefileInfo = new ZlpFileInfo(sourceBackupFile);
                // The backup file's size is used as the upload size, the cost, the uncompressed
                // size and the compressed size alike. No compression ratio is computed here.
                long lFileSize = SourcefileInfo.Length;

                XmlElement oInnerElement3 = GSXmlDoc.CreateElement("UploadSize");
                oInnerElement3.InnerText = lFileSize.ToString();
                GSXMLElement.AppendChild(oInnerElement3);

                oOnlineFile.FileSize = lFileSize;

                XmlElement oInnerElement4 = GSXmlDoc.CreateElement("FileCost");
                oInnerElement4.InnerText = lFileSize.ToString();
                GSXMLElement.AppendChild(oInnerElement4);

                oOnlineFile.FileCost = Convert.ToInt64(oInnerElement4.InnerText);

                XmlElement oInnerElement5 = GSXmlDoc.CreateElement("UncompressedSize");
                oInnerElement5.InnerText = lFileSize.ToString();
                GSXMLElement.AppendChild(oInnerElement5);

                oOnlineFile.FileUnCompressedSize = lFileSize;

                XmlElement oInnerElement6 = GSXmlDoc.CreateElement("CompressedSize");
                oInnerElement6.InnerText = lFileSize.ToString();
                GSXMLElement.AppendChild(oInnerElement6);

                // The FileHash is a fresh GUID reduced to its 32 hex digits, so it differs on
                // every call and does not depend on the file's content.
                string sSqliteFileHash = Guid.NewGuid().ToString().Replace("{", "").Replace("}", "").Replace("-", "");

                XmlElement oSqliteFileHash = GSXmlDoc.CreateElement("FileHash");
                oSqliteFileHash.InnerText = sSqliteFileHash;
                GSXMLElement.AppendChild(oSqliteFileHash);

                oOnlineFile.FileHash = sSqliteFileHash;

                XmlElement oInnerElement7 = GSXmlDoc.CreateElement("FileModificationDate");
                // Modification and creation times are written as UTC FILETIME values, the same
                // form as the dates in the destination path.
                oInnerElement7.InnerText = SourcefileInfo.LastWriteTime.ToUniversalTime().ToFileTimeUtc().ToString();
                GSXMLElement.AppendChild(oInnerElement7);

                oOnlineFile.FileModifcationDate = SourcefileInfo.LastWriteTime.ToUniversalTime().ToFileTimeUtc();

                XmlElement oInnerElement9 = GSXmlDoc.CreateElement("FileCreationDate");
                oInnerElement9.InnerText = SourcefileInfo.CreationTime.ToUniversalTime().ToFileTimeUtc().ToString();
                GSXMLElement.AppendChild(oInnerElement9);

                oOnlineFile.FileCreationDate = SourcefileInfo.CreationTime.ToUniversalTime().ToFileTimeUtc();

                #region IsSQLBackup Flag Setting
                XmlElement oInnerElement12 = GSXmlDoc.CreateElement("IsSQLBackup");
                oInnerElement12.InnerText = true.ToString();
                GSXMLElement.AppendChild(oInnerElement12);

                oOnlineFile.IsSQLDBBackup = true;
                #endregion IsSQLBackup Flag Setting

                #region Attribute Setting
                XmlElement oInnerElement13 = GSXmlDoc.CreateElement("FileAttributes");
                oInnerElement13.InnerText = "0";
                GSXMLElement.AppendChild(oInnerElement13);

                oOnlineFile.FilesAttributes = 0;
                #endregion Attribute Setting

                #region Callback path filling
                XmlElement oIsolatedFilePathElement = GSXmlDoc.CreateElement("CallbackPath");
                // The callback path and the VSS path both carry the full local path of the backup
                // file, the file that the marker stands for.
                oIsolatedFilePathElement.InnerText = SourcefileInfo.FullName;
                GSXMLElement.AppendChild(oIsolatedFilePathElement);

                oOnlineFile.CallBackPath = oIsolatedFilePathElement.InnerText;
                #endregion

                #region DriverType: SQL DB on Server Folder Tree
                XmlElement oInnerElement14 = GSXmlDoc.CreateElement("DriveType");
                oInnerElement14.InnerText = 2.ToString();
                GSXMLElement.AppendChild(oInnerElement14);
                #endregion DriverType: SQL DB on Server Folder Tree

                // Set before Flags is read, so the packed value and oOnlineFile.FileFlags both
                // include cold storage.
                oFlag.IsColdStorage = bIsColdStorage;
                #region Flags Element Filling

                XmlElement oSQLByteElement = GSXmlDoc.CreateElement("Flags");
                oSQLByteElement.InnerText = oFlag.Flags.ToString();
                GSXMLElement.AppendChild(oSQLByteElement);

                oOnlineFile.FileFlags = oFlag.Flags;

                CoreStaticMembers.ologger.LogToFile(String.Format("Flags for file: {0} = {1}", sourcePath, oOnlineFile.FileFlags));

                #endregion

                #region VSS Tag

                XmlElement oInnerElementVSS = GSXmlDoc.CreateElement("VssPath");
                oInnerElementVSS.InnerText = SourcefileInfo.FullName;
                GSXMLElement.AppendChild(oInnerElementVSS);

                #endregion


                // Saved through Settings.SaveXml. The method returns true only after this write
                // succeeds.
                Settings.SaveXml(GSXmlDoc, sMetaDataFilePath);

                return true;
            }

            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed generating GSXML for Database: " + ServerName + "/" + DatabaseName, ex);
                return false;
            }
        }

        public void AddJobtoQueueAndPendingJobs(Job job)
        {
            // Records a pending row for every database of the job's first schedule, keyed by a
            // hash of job ID, backup type and database name. It then enqueues the job unless the
            // queue already contains it by the Job type's equality. The pending rows come from the
            // first schedule's database list, whatever the job's type.
            lock (JobQueue)
            {
                try
                {
                    List<BkpScheduleClass> JobObj = new List<BkpScheduleClass>();

                    // If the job ID is not loaded, JobObj stays empty and JobObj[0] throws
                    // ArgumentOutOfRangeException. The exception is logged and the job is not
                    // queued.
                    if (LstAllJobs.ContainsKey(job.JobID))
                    {
                        JobObj = LstAllJobs[job.JobID];
                    }

                    foreach (var server in JobObj[0].ServerDBs)
                    {
                        foreach (var dbName in server.Value)
                        {
                            var ID = SQLPendingBackups.CalculateHash(job.JobID, (int)job.BkpType, dbName);

                            string SID = ID.ToString();

                            SQLPendingBackups.Instance().InsertRow(SID, job.JobID, (int)job.BkpType);
                        }

                    }
                    // A paused or aborted backup calls this with a job that may already be queued.
                    // Contains keeps one copy in the queue, though the pending rows are written
                    // again.
                    if (!JobQueue.Contains(job))
                        JobQueue.Enqueue(job);

                    
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed to add job to queue", ex);
                }

            }
        }
        //Backup thread changes
        private void BKPThreadDoWork()
        {
            // Body of the backup thread. It empties the cache folder, then loops until the abort
            // event is set: take a job, back up each database of its matching schedule, hand
            // finished files to upload, and wait on the pause event before the next round. Errors
            // in one round are logged and the loop goes on. The thread ends only on the abort
            // event, a ThreadAbortException, or an exception outside the loop.
            string DBBkpFileName = "";
            try
            {
                // first clean the cache directory if it has dangeling files that were not uploaded ...
                PathHelper.EmptyDirectory(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory);
                // Emptying the cache removed any earlier metadata, so the first finished backup of
                // this run starts an upload thread again.
                bShouldStartOMForUpload = true;

                while (true)
                {
                    try
                    {
                        // That event is set when the backup manager is aborted manuallu (by user)
                        if (MreAbortEvent.WaitOne(0))
                        {
                            // Reports a Stopped state before leaving. Subscriber failures are
                            // ignored so the thread still exits.
                            try
                            {
                                BackupProgressInfo oProgressInfo = new BackupProgressInfo();
                                oProgressInfo.enumProgressState = BackupProgressState.Stopped;
                                if (SQLBackupManagerProgressEvent != null)
                                {
                                    SQLBackupManagerProgressEvent(oProgressInfo);
                                }
                            }
                            catch (Exception) { }
                            break;
                        }                        

                        // wait until a job is added to the queue ...
                        if (JobQueue.Count != 0)
                        {
                            bSQLBackupRunning = true;

                            // Get job from queue
                            Job JobObj = GetJobfromQ();

                            List<BkpScheduleClass> JobArr = new List<BkpScheduleClass>();

                            // A job ID missing from LstAllJobs, for example after a hard Stop
                            // cleared it, throws KeyNotFoundException here. The inner catch logs
                            // it and the dequeued job is dropped.
                            JobArr = LstAllJobs[JobObj.JobID];

                            bool bAbortLoop = false;

                            foreach (BkpScheduleClass BkpSchdObj in JobArr)
                            {
                                CoreStaticMembers.ologger.LogToFile("jobID as it was retrieved from \"LstAllJobs\": " + BkpSchdObj.JobID);
                                CoreStaticMembers.ologger.LogToFile("Location as it was retrieved from \"LstAllJobs\": " + BkpSchdObj.Location);

                                // One job ID can hold complete, diff and trans schedules. Only the
                                // schedule whose type matches the queued job is run.
                                if (JobObj.BkpType == BkpSchdObj.BkpType )//To support multiple schedules
                                {
                                    foreach (KeyValuePair<string, List<string>> item in BkpSchdObj.ServerDBs)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("Server name as it was retrieved from \"LstAllJobs\": " + item.Key);
                                        // Setting ServerName and AuthObj.ServerName lets
                                        // KillSession and the progress timer target the server now
                                        // being backed up.
                                        InProgressServer = ServerName = item.Key;

                                        foreach (string DBname in item.Value)
                                        {
                                            InProgressDB = DBname;
                                            AuthObj.ServerName = item.Key;
                                            CoreStaticMembers.ologger.LogToFile("Database name as it was retrieved from \"LstAllJobs\": " + InProgressDB);

                                            // The sanitized name is used for file names and the
                                            // destination path. History lookups and pending-table
                                            // keys use the original DBname.
                                            string DatabaseName = sGenerateNameWithoutSpecialChars(DBname);

                                            // Checked before each database. Breaking here ends
                                            // only this server's database list. Each further
                                            // server breaks at its first database too, and the
                                            // schedule loop then aborts.
                                            if (MreAbortEvent.WaitOne(0))
                                            {
                                                bAbortLoop = true;
                                                break;
                                            }
                                            // A first-time run backs up every database when the
                                            // job has no history. Otherwise it backs up only
                                            // databases with no recorded entry of any type.
                                            if (JobObj.FirstTimeRun)
                                            {
                                                //check if the job is new
                                                if (dicSQLItems.ContainsKey(BkpSchdObj.JobID))
                                                {
                                                    //check if sql database is already backed up
                                                    bool bdbExist = false;

                                                    for (int iDB = 0; iDB < dicSQLItems[BkpSchdObj.JobID].Count; iDB++)
                                                    {
                                                        if (dicSQLItems[BkpSchdObj.JobID][iDB].DBName == DBname)
                                                        {
                                                            bdbExist = true;
                                                            break;
                                                        }
                                                    }

                                                    if (!bdbExist)
                                                    {
                                                        // The backup runs first, then the full backup path
                                                        // is derived. The cache marker is named by the text
                                                        // of a hash of that path, so one backup path always
                                                        // maps to the same marker and metadata names.
                                                        DBBkpFileName = sGetBkpFileName(DatabaseName, BkpSchdObj.BkpType);

                                                        nDoBackup(DBBkpFileName, BkpSchdObj, DBname, ServerName);

                                                        backupLocation = ZlpPathHelper.Combine(BkpSchdObj.Location, DBBkpFileName);
                                                        string sBackupLocationHash = Platform.ComputeHashEx(backupLocation).ToString();
                                                        string sCacheStoredPath = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory, sBackupLocationHash);

                                                        if (!ZlpIOHelper.DirectoryExists(BkpSchdObj.Location))
                                                        {
                                                            ZlpIOHelper.CreateDirectory(BkpSchdObj.Location);
                                                        }

                                                        // If no backup file exists, the job is requeued only
                                                        // while paused or aborted. Otherwise this database
                                                        // is passed over for this round and its pending row
                                                        // stays.
                                                        if (!ZlpIOHelper.FileExists(backupLocation))
                                                        {
                                                            if (bSQLBackupManagerPaused || this.bBackupManagerAbortedStatus || this.bBackupManagerSoftAbortedStatus)
                                                            {
                                                                AddJobtoQueueAndPendingJobs(JobObj);
                                                                CoreStaticMembers.ologger.LogToFile("After Adding Job to Queue if Backup Operation Pasued, Backup File doesn't exist, BKPThreadDoWork,first time run, Dic contains the job");
                                                            }
                                                        }
                                                        else if (!bSQLBackupManagerPaused && !this.bBackupManagerAbortedStatus && !this.bBackupManagerSoftAbortedStatus)
                                                        {
                                                             CoreStaticMembers.ologger.LogToFile("Status is not paused and not aborted, BKPThreadDoWork,first time run, Dic contains the job");
                                                            try
                                                            {
                                                                // The marker is created with OpenCreate and closed
                                                                // at once, leaving an empty file. Failures are only
                                                                // logged, and the metadata is still written.
                                                                FileStream fs = new ZlpFileInfo(sCacheStoredPath).OpenCreate();
                                                                if (fs != null)
                                                                    fs.Close();
                                                            }
                                                            catch (Exception exp)
                                                            {
                                                                CoreStaticMembers.ologger.LogException(exp.Message);
                                                            }
                                                            bGenerateMetaDataFile(sCacheStoredPath + ".gsxml", BkpSchdObj.ColdStorage, backupLocation, ServerName, DatabaseName, BkpSchdObj.BkpType, BkpSchdObj.JobID, DBname);
                                                            CoreStaticMembers.ologger.LogToFile("GSXML file added to SQLBackupCache folder, BKPThreadDoWork,first time run, Dic contains the job");

                                                            if (bShouldStartOMForUpload)
                                                            {
                                                                vStartOnlineManagerUploadThread(BkpSchdObj, DBname, item.Key, Convert.ToInt32(BkpSchdObj.BkpType));
                                                            }

                                                            CoreStaticMembers.ologger.LogToFile("DB added to jobs table, BKPThreadDoWork,first time run, Dic contains the job");
                                                            backupLocation = "";

                                                            // The pending row is flagged and then removed, so it
                                                            // is gone once the file has been handed to the
                                                            // upload cache.
                                                            SQLPendingBackups.Instance().FlagRow(BkpSchdObj.JobID, Convert.ToInt32(BkpSchdObj.BkpType), DBname);
                                                            SQLPendingBackups.Instance().RemoveRow(BkpSchdObj.JobID, Convert.ToInt32(BkpSchdObj.BkpType), DBname);
                                                            CoreStaticMembers.ologger.LogToFile("DB removed from Pending jobs table, BKPThreadDoWork,first time run, Dic contains the job");
                                                        }
                                                        else
                                                        {
                                                            // The file was produced while paused or aborted, so
                                                            // it is deleted and the whole job requeued. The
                                                            // database is then backed up again after Resume.
                                                            vDeleteBkpFile(backupLocation);
                                                            CoreStaticMembers.ologger.LogToFile("delete backup file, backup paused or aborted, BKPThreadDoWork,first time run, Dic contains the job");
                                                            AddJobtoQueueAndPendingJobs(JobObj);
                                                            CoreStaticMembers.ologger.LogToFile("add job to queue again, backup paused or aborted, BKPThreadDoWork,first time run, Dic contains the job");
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // A job with no history goes through the same steps
                                                    // as above, for every database of the schedule.
                                                    DBBkpFileName = sGetBkpFileName(DatabaseName, BkpSchdObj.BkpType);

                                                    nDoBackup(DBBkpFileName, BkpSchdObj, DBname, ServerName);

                                                    backupLocation = ZlpPathHelper.Combine(BkpSchdObj.Location, DBBkpFileName);
                                                    string sBackupLocationHash = Platform.ComputeHashEx(backupLocation).ToString();
                                                    string sCacheStoredPath = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory, sBackupLocationHash);

                                                    if (!ZlpIOHelper.DirectoryExists(BkpSchdObj.Location))
                                                    {
                                                        ZlpIOHelper.CreateDirectory(BkpSchdObj.Location);
                                                    }

                                                    if (!ZlpIOHelper.FileExists(backupLocation))
                                                    {
                                                        if (bSQLBackupManagerPaused || this.bBackupManagerAbortedStatus || this.bBackupManagerSoftAbortedStatus)
                                                        {
                                                            AddJobtoQueueAndPendingJobs(JobObj);
                                                            CoreStaticMembers.ologger.LogToFile("After Adding Job to Queue if Backup Operation Pasued, Backup File doesn't exist, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                        }
                                                    }
                                                    else if (!bSQLBackupManagerPaused && !this.bBackupManagerAbortedStatus && !this.bBackupManagerSoftAbortedStatus)
                                                    {
                                                        CoreStaticMembers.ologger.LogToFile("Status is not paused and not aborted, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                        try
                                                        {
                                                            FileStream fs = new ZlpFileInfo(sCacheStoredPath).OpenCreate();
                                                            if (fs != null)
                                                                fs.Close();
                                                        }
                                                        catch (Exception exp)
                                                        {
                                                            CoreStaticMembers.ologger.LogException(exp.Message);
                                                        }

                                                        CoreStaticMembers.ologger.LogToFile("DB added to jobs table, BKPThreadDoWork,first time run, Dic doesn't contain the job");

                                                        bGenerateMetaDataFile(sCacheStoredPath + ".gsxml", BkpSchdObj.ColdStorage, backupLocation, ServerName, DatabaseName, BkpSchdObj.BkpType, BkpSchdObj.JobID, DBname);
                                                        CoreStaticMembers.ologger.LogToFile("GSXML file added to SQLBackupCache folder, BKPThreadDoWork,first time run, Dic doesn't contain the job");

                                                        if (bShouldStartOMForUpload)
                                                        {
                                                            vStartOnlineManagerUploadThread(BkpSchdObj, DBname, item.Key, Convert.ToInt32(BkpSchdObj.BkpType));
                                                        }
                                                        backupLocation = "";

                                                        SQLPendingBackups.Instance().FlagRow(BkpSchdObj.JobID, Convert.ToInt32(BkpSchdObj.BkpType), DBname);

                                                        SQLPendingBackups.Instance().RemoveRow(BkpSchdObj.JobID, Convert.ToInt32(BkpSchdObj.BkpType), DBname);

                                                        
                                                        CoreStaticMembers.ologger.LogToFile("DB removed from Pending jobs table, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                    }
                                                    else
                                                    {
                                                        vDeleteBkpFile(backupLocation);
                                                        CoreStaticMembers.ologger.LogToFile("delete backup file, backup paused or aborted, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                        AddJobtoQueueAndPendingJobs(JobObj);
                                                        CoreStaticMembers.ologger.LogToFile("add job to queue again, backup paused or aborted, BKPThreadDoWork,first time run, Dic doesn't contain the job");
                                                    }
                                                }
                                            }
                                            else
                                            {


                                                //Incremental backup handling
                                                if (BkpSchdObj.BkpType == BackupType.Diff || BkpSchdObj.BkpType == BackupType.Trans)
                                                {
                                                    // check if the Database has already full bkp done
                                                    // if not, skip it
                                                    if (dicSQLItems.ContainsKey(BkpSchdObj.JobID))
                                                    {
                                                        // A diff or trans backup needs a recorded complete
                                                        // backup of the same database in this job. Databases
                                                        // without one are skipped with continue, and a job
                                                        // with no history at all leaves this server's
                                                        // database loop by break.
                                                        bool bComplBakExist = false;
                                                        for (int iDB = 0; iDB < dicSQLItems[BkpSchdObj.JobID].Count; iDB++)
                                                        {
                                                            if (dicSQLItems[BkpSchdObj.JobID][iDB].DBName == DBname &&
                                                               dicSQLItems[BkpSchdObj.JobID][iDB].BkpType == BackupType.Complete)
                                                            {
                                                                bComplBakExist = true;
                                                                break;
                                                            }
                                                        }
                                                        if (!bComplBakExist)
                                                            continue;

                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }

                                                // Scheduled, non-first-time runs back up every
                                                // eligible database. The steps after the backup
                                                // match the first-time branches.
                                                DBBkpFileName = sGetBkpFileName(DatabaseName, BkpSchdObj.BkpType);

                                                nDoBackup(DBBkpFileName, BkpSchdObj, DBname, ServerName);

                                                backupLocation = ZlpPathHelper.Combine(BkpSchdObj.Location, DBBkpFileName);
                                                string sBackupLocationHash = Platform.ComputeHashEx(backupLocation).ToString();
                                                string sCacheStoredPath = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory, sBackupLocationHash);


                                                if (!ZlpIOHelper.DirectoryExists(BkpSchdObj.Location))
                                                {
                                                    ZlpIOHelper.CreateDirectory(BkpSchdObj.Location);
                                                }

                                                if (!ZlpIOHelper.FileExists(backupLocation))
                                                {
                                                    if (bSQLBackupManagerPaused || this.bBackupManagerAbortedStatus || this.bBackupManagerSoftAbortedStatus)
                                                    {
                                                        AddJobtoQueueAndPendingJobs(JobObj);
                                                        CoreStaticMembers.ologger.LogToFile("After Adding Job to Queue if Backup Operation Pasued, Backup File doesn't exist, BKPThreadDoWork,not first time run");
                                                    }
                                                }
                                                else if (!bSQLBackupManagerPaused && !this.bBackupManagerAbortedStatus && !this.bBackupManagerSoftAbortedStatus)
                                                {
                                                     CoreStaticMembers.ologger.LogToFile("Status is not paused and not aborted, BKPThreadDoWork,not first time run");
                                                    try
                                                    {
                                                        FileStream fs = new ZlpFileInfo(sCacheStoredPath).OpenCreate();
                                                        if (fs != null)
                                                            fs.Close();
                                                    }
                                                    catch (Exception exp)
                                                    {
                                                        CoreStaticMembers.ologger.LogException(exp.Message);
                                                    }

                                                    CoreStaticMembers.ologger.LogToFile("DB added to jobs table, BKPThreadDoWork,not first time run");
                                                    bGenerateMetaDataFile(sCacheStoredPath + ".gsxml", BkpSchdObj.ColdStorage, backupLocation, ServerName, DatabaseName, BkpSchdObj.BkpType, BkpSchdObj.JobID, DBname);
                                                    CoreStaticMembers.ologger.LogToFile("GSXML file added to SQLBackupCache folder, BKPThreadDoWork,not first time run");

                                                    if (bShouldStartOMForUpload)
                                                    {
                                                        vStartOnlineManagerUploadThread(BkpSchdObj, DBname, item.Key, Convert.ToInt32(BkpSchdObj.BkpType));
                                                    }
                                                    backupLocation = "";
                                                    SQLPendingBackups.Instance().FlagRow(BkpSchdObj.JobID, Convert.ToInt32(BkpSchdObj.BkpType), DBname);
                                                    SQLPendingBackups.Instance().RemoveRow(BkpSchdObj.JobID, Convert.ToInt32(BkpSchdObj.BkpType), DBname);
                                                    CoreStaticMembers.ologger.LogToFile("DB removed from Pending jobs table, BKPThreadDoWork,not first time run");
                                                }
                                                else
                                                {
                                                    vDeleteBkpFile(backupLocation);
                                                    CoreStaticMembers.ologger.LogToFile("delete backup file, backup paused or aborted, BKPThreadDoWork,not first time run");
                                                    AddJobtoQueueAndPendingJobs(JobObj);
                                                    CoreStaticMembers.ologger.LogToFile("add job to queue again, backup paused or aborted, BKPThreadDoWork,not first time run");
                                                }
                                            }
                                        } // end foreach (string DBname in item.Value)
                                    }

                                }

                                // check if we should leave the job loop
                                if (bAbortLoop)
                                {
                                    // Kills the running session on the current server and deletes
                                    // the file at backupLocation, which holds the path of any
                                    // backup not yet handed to upload.
                                    DBBkpObj.KillSession(ServerName);
                                    vAbortSQLBackup(backupLocation);
                                    break;
                                }
                            } // end loop on BkpSchdObj in JobArr

                        }
                        else

                        {
                            // While idle, the running flag is cleared only when no .gsxml files
                            // remain in the cache, since those still await upload. The queue is
                            // polled every 500 ms.
                            ZlpDirectoryInfo di = new ZlpDirectoryInfo(CoreStaticMembers.oSettings.SQLBackupCacheFolderPath);
                            if (di.GetFiles("*.gsxml").Length == 0)
                                bSQLBackupRunning = false;

                            Thread.Sleep(500);
                        }

                        // The loop blocks here while the pause event is reset. This happens only
                        // after a whole job or an idle poll has finished, never midway through a
                        // job.
                        mrePauseEvent.WaitOne();

                    }
                    catch (ThreadAbortException ex)
                    {
                        CoreStaticMembers.ologger.LogException("Thread is aborted", ex);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure abandons the rest of the current job, and the loop
                        // keeps running.
                        CoreStaticMembers.ologger.LogException("Failed to backup job", ex);
                    }

                } // end while(true)
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside the loop, such as a failure to empty the
                // cache folder. The thread then ends.
                CoreStaticMembers.ologger.LogException("Failed to Backup DBs ", ex);
            }
        }
        //End of backup changes

        public void vAbortSQLBackup(string sFullBkpFilePath)
        {
            // Aborting here only deletes the given file. The callers stop the server-side work
            // through KillSession.
            vDeleteBkpFile(sFullBkpFilePath);
        }
        public string sGetBkpFileName(string DatabaseName, BackupType nBackupType)
        {
            // Builds "[name]_day_month_year_HourMinute_second" plus an extension chosen by type:
            // .trn for trans, .diff for diff and .bak otherwise. The parts are unpadded, so day 5,
            // month 3 at 14:07:09 gives "[Sales]_5_3_<year>_147_9.bak".
            DatabaseName = "[" + DatabaseName + "]";
            string sFileName = "";
            string appendedDT = "_" + DateTime.Now.Day.ToString() + "_" + DateTime.Now.Month.ToString() + "_" +
                DateTime.Now.Year.ToString() + "_" + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() +
                "_" + DateTime.Now.Second.ToString();

            if (nBackupType == BackupType.Trans)
            {
                sFileName = DatabaseName + appendedDT + ".trn";
            }
            else if (nBackupType == BackupType.Diff)
            {
                sFileName = DatabaseName + appendedDT + ".diff";
            }
            else
            {
                sFileName = DatabaseName + appendedDT + ".bak";
            }

            return sFileName;
        }

        /// <summary>
        /// Initialize SQL Backup
        /// </summary>
        public bool Initialize()
        {
            // Prepares a run in this order: clear the abort state and the job queue, load the
            // servers and build connection strings, copy the backup history, and load the job
            // files (which may queue run-now jobs and empty backup locations). It then starts the
            // progress timer and reads the counts. It returns false when the server list is null,
            // when building connection strings fails, or when anything throws.
            CoreStaticMembers.ologger.LogToFile("Begin intializing SQL backup");

            bool bJobsPrepared = false;
            if (MreAbortEvent != null)
            {
                // Clearing the abort event lets the loops started afterwards run. Without it, a
                // previous Stop would end them at once.
                MreAbortEvent.Reset();
            } 
            try
            {
                bBackupManagerAbortedStatus = false;
                bBackupManagerAborted = false;
                bBackupManagerSoftAbortedStatus = false;

                if (JobQueue.Count > 0)
                {
                     CoreStaticMembers.ologger.LogToFile("Clearing job queue");  
                    // Jobs left from an earlier run are dropped. vLoadXMLfiles re-adds the run-now
                    // jobs.
                    JobQueue.Clear();
                }

                List<ServerAuth> AuthObjList = AuthObj.LoadServers();
                if (AuthObjList == null)
                {
                    return false;
                }

                CoreStaticMembers.ologger.LogToFile("Servers list loaded. Count: " + AuthObjList.Count);  
                if (DBBkpObj.BuildConnectionString(AuthObjList) == false)
                {
                    CoreStaticMembers.ologger.LogError("Failed creating connection string");
                    return false;
                }                

                SQLDBObj = SQLBackupDB.Instance();

                CoreStaticMembers.ologger.LogToFile("SQL job settins path: " + Settings.GetInstance()._DalvoniaPaths.SQLJobSettingsPath);

                // A copy is taken, so later changes to the repository's dictionary do not show
                // here until vAddSQLItem copies it again.
                dicSQLItems = new Dictionary<string, List<DBLastBackupDate>>(SQLDBObj.SQLItems);
                xmlFilesLoc = Settings.GetInstance()._DalvoniaPaths.SQLJobSettingsPath;
                
                #region Job Intialization

                vLoadXMLfiles(xmlFilesLoc, false);

                #endregion                
                
                InitializeProgressTimer();

                if(AuthObj == null || LstAllJobs == null)
                {
                    bJobsPrepared = false;
                }
                else
                {
                    bJobsPrepared = true;
                }

                // The counts shown in progress and UI status start from the repository's current
                // values.
                DBsCount = SQLBackupDB.Instance().GetBackedupDBsCount();
                dtLastSQLBackup = SQLBackupDB.Instance().GetLastBackupDate();
                
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                bJobsPrepared = false;
            }

            CoreStaticMembers.ologger.LogToFile("Done intializing SQL backup");

            return bJobsPrepared;
        }

        /// <summary>
        /// Start SQL backup.
        /// </summary>
        public void StartSQLBkp()
        {
            // Under the shared lock, replaces the UI status timer, rebuilds the interval timers
            // from LstAllJobs, and starts new backup and audit threads. It relies on Initialize
            // having loaded the jobs and set up the connections.
            lock (_backupThreadLock)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("Starting SQL backup -- INNER --");

                    #region [ Stop Previous Timers ]
                    if (UpdateUIStatusTimer != null)
                    {
                        UpdateUIStatusTimer.Stop();
                        UpdateUIStatusTimer = null;
                    }
                    #endregion

                    #region [ Preparation for UI Update ]
                    // The UI status event fires every second on a timer thread.
                    UpdateUIStatusTimer = new System.Timers.Timer();
                    UpdateUIStatusTimer.Interval = 1000; // 1 second
                    UpdateUIStatusTimer.Elapsed += new ElapsedEventHandler(OnUIStatusTimer_Elapsed);
                    UpdateUIStatusTimer.Start();
                    #endregion


                    // Timers are built from the schedules that Initialize loaded, after any timers
                    // from an earlier start are cleared.
                    vAddDBTimers();

                    InitializeBkpThread();
                    BKPThread.Start();                                   
                    AuditThread.Start();

                    CoreStaticMembers.ologger.LogToFile("SQL backup -- INNER -- STARTED SUCCESSFULLY");
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed to Start SQL Backup ", ex);
                }
            }
        }
        public void StopSQLBkp(string sFullBkpFilePath)
        {
            // Sets the abort event so both loops exit at their next check, kills the session on
            // the current server and deletes the given file. Unlike a hard Stop, it neither waits
            // for the threads nor clears the jobs.
            lock (_backupThreadLock)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("Aborting SQL backup -- INNER --");
                    if (MreAbortEvent != null)
                    {
                        MreAbortEvent.Set();
                    }
                    DBBkpObj.KillSession(ServerName);
                    vAbortSQLBackup(sFullBkpFilePath);

                    CoreStaticMembers.ologger.LogToFile("SQL backup -- INNER -- ABORTED SUCCESSFULLY");
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed to Stop SQL Backup ", ex);
                }
            }
        }
        public void vLoadXMLfiles(string xmlFilesLoc,bool bLoadFilesOnly)
        {
            CoreStaticMembers.ologger.LogToFile("Begin loading SQL backup jobs from disk: " + xmlFilesLoc);
            // Reloads every schedule file in the folder into LstAllJobs, creating the folder when
            // it is missing. Each file yields one entry: its complete schedule plus the diff and
            // trans schedules when enabled. A file that fails to parse, or whose job ID is already
            // loaded (Dictionary.Add throws), is logged and skipped, so the first file with a
            // given ID wins.
            LstAllJobs.Clear();
            if (!ZlpIOHelper.DirectoryExists(xmlFilesLoc))
            {
                CoreStaticMembers.ologger.LogToFile("SQL backup jobs Directory does not exist: " + xmlFilesLoc);
                ZlpIOHelper.CreateDirectory(xmlFilesLoc);
                CoreStaticMembers.ologger.LogToFile("Created Job directory: " + xmlFilesLoc);
            }

            _tempLocations = new List<string>();

            // The paths are collected up front, so the directory listing is finished before any
            // file is loaded.
            ZlpFileInfo[] files = new ZlpDirectoryInfo(xmlFilesLoc).GetFiles();
            List<string> filesPaths = new List<string>();  
            foreach (ZlpFileInfo file in files)            
            {
                filesPaths.Add(file.FullName); 
            }            

            foreach (string file in filesPaths.ToArray()) 
            {
                string xmlFile = file;
                CoreStaticMembers.ologger.LogToFile("Loading sql backup job: " + file);
                
                try
                {
                    List<BkpScheduleClass> xmlBkpSchdObjs = new List<BkpScheduleClass>();

                    XmlDocument oDocument = new XmlDocument();
                    oDocument.Load(xmlFile);

                    BkpScheduleClass baseObj = new BkpScheduleClass();
                    // arrLoadXML may return several schedules. For each type the last one in the
                    // array is kept, and a type absent from the file keeps its default object.
                    BkpScheduleClass[] arrObj = baseObj.arrLoadXML(oDocument);

                    BkpScheduleComp CompObj = new BkpScheduleComp();
                    BkpScheduleDiff DiffObj = new BkpScheduleDiff();
                    BkpScheduleTrans TransObj = new BkpScheduleTrans();

                    for (int i = 0; i < arrObj.Length; i++)
                    {
                        switch (arrObj[i].BkpType)
                        {
                            case SharedClass.BackupType.Complete:
                                // A cast throws InvalidCastException when the object is not of
                                // that subclass. The per-file catch handles it.
                                CompObj = (BkpScheduleComp)arrObj[i];
                                break;
                            case SharedClass.BackupType.Diff:
                                DiffObj = (BkpScheduleDiff)arrObj[i];
                                break;
                            case SharedClass.BackupType.Trans:
                                TransObj = (BkpScheduleTrans)arrObj[i];
                                break;
                        }
                    }

                    xmlBkpSchdObjs.Add(CompObj);

                    // Diff and trans schedules are added only when their enable flags are set, so
                    // the list order is always complete, then diff, then trans.
                    if (DiffObj.IsDBDiff)
                    {
                        xmlBkpSchdObjs.Add(DiffObj);
                    }

                    if (TransObj.Trans)
                    {
                        xmlBkpSchdObjs.Add(TransObj);
                    }

                    CoreStaticMembers.ologger.LogToFile("Adding sql job to list: " + CompObj.JobID);
                    LstAllJobs.Add(CompObj.JobID, xmlBkpSchdObjs);
                    CoreStaticMembers.ologger.LogToFile("Added sql job to list: " + CompObj.JobID);


                    // When loading for a run rather than only reading, each distinct backup
                    // location is emptied once and the run-now jobs are queued.
                    if (!bLoadFilesOnly)
                    {
                        if (!_tempLocations.Contains(CompObj.Location))
                        {
                            _tempLocations.Add(CompObj.Location);
                            PathHelper.EmptyDirectory(CompObj.Location);
                        }
                        vAddJobstoQIfMustRunNow(CompObj);
                    }
                    
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed loading jobs xml files", ex);
                }
            }

            CoreStaticMembers.ologger.LogToFile("Done loading SQL backup jobs from disk");
        }

        private void CleanTempDirectories()
        {
            // Empties the backup locations recorded by the last load. A hard Stop calls it so that
            // leftover backup files are removed.
            foreach (var location in _tempLocations)
            {
                PathHelper.EmptyDirectory(location);
            }
        }

        public void vAddJobstoQIfMustRunNow(BkpScheduleComp CompObj)
        {
            // Only schedules flagged RunNow queue anything, as first-time jobs typed from the
            // complete schedule.
            if (CompObj.RunNow)
            {
                // When history exists, one first-time job is queued as soon as a database with no
                // recorded entry is found and the job is not already queued. The break ends only
                // that server's list, but bJobExistinQ then keeps later servers from queuing it
                // again.
                if (dicSQLItems.ContainsKey(CompObj.JobID))
                {
                    foreach (KeyValuePair<string, List<string>> item in CompObj.ServerDBs)
                    {
                        foreach (string DBname in item.Value)
                        {
                            string Name = sGenerateNameWithoutSpecialChars(DBname);

                            bool bJobExist = false;
                            for (int iDB = 0; iDB < dicSQLItems[CompObj.JobID].Count; iDB++)
                            {
                                // History names are compared with the sanitized name through
                                // CompareTo, which returns 0 on equality.
                                if (dicSQLItems[CompObj.JobID][iDB].DBName.CompareTo(Name) == 0)
                                {
                                    bJobExist = true;
                                    break;
                                }
                            }
                            if (!bJobExist && !bJobExistinQ(CompObj.JobID))
                            {
                                Job NewJob = new Job();
                                NewJob.JobID = CompObj.JobID;
                                NewJob.BkpType = CompObj.BkpType;
                                NewJob.FirstTimeRun = true;
                                AddJobtoQueueAndPendingJobs(NewJob);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // With no history at all, the job is queued directly without checking the
                    // queue first.
                    Job NewJob = new Job();
                    NewJob.JobID = CompObj.JobID;
                    NewJob.BkpType = CompObj.BkpType;
                    NewJob.FirstTimeRun = true;
                    AddJobtoQueueAndPendingJobs(NewJob);
                }
            }
        }

        private void ClearTimers()
        {
            // Errors while stopping or disposing a timer are ignored, so every timer is still
            // visited. The list is emptied afterwards.
            foreach (DBBackupTimer tTimerObj in _timersList)
            {
                try
                {
                    if (tTimerObj != null)
                    {
                        tTimerObj.Stop();
                        tTimerObj.Dispose();
                    }
                }
                catch { }
                    
            }
            _timersList.Clear();
        }

        private void vAddDBTimers()
        {
            try
            {
                // Builds one repeating timer for each schedule that has its run-every option set.
                // Each timer is tagged with the job ID and type and wired to its own OnTimer
                // handler. Any exception stops the building of the remaining timers and is logged.
                ClearTimers();

                BackupType Type = new BackupType();

                foreach (var job in LstAllJobs)
                {
                    foreach (BkpScheduleClass BkpObj in job.Value)
                    {
                        Type = BkpObj.BkpType;
                        switch (Type)
                        {
                            case BackupType.Complete:
                                BkpScheduleComp CompBkpObj;

                                CompBkpObj = (BkpScheduleComp)BkpObj;

                                if (CompBkpObj.RunEveryHours)
                                {
                                    DBBackupTimer oBackupTimer = new DBBackupTimer();
                                    oBackupTimer.JobID = CompBkpObj.JobID;
                                    oBackupTimer.BkpType = CompBkpObj.BkpType;                                    
                                    // The interval in milliseconds is 1000 × (hours × 3600 +
                                    // minutes × 60), so 2 hours 30 minutes gives 1000 × (7200 +
                                    // 1800) = 9,000,000 ms. A total of zero makes the
                                    // Timer.Interval setter throw ArgumentException, which ends
                                    // the loop through the outer catch.
                                    oBackupTimer.Interval = (1000 * ((Convert.ToInt32(CompBkpObj.EveryHours) * 60 * 60) + (Convert.ToInt32(CompBkpObj.EveryMins) * 60)));
                                    oBackupTimer.Elapsed += new ElapsedEventHandler(oBackupTimer.OnTimer);
                                    oBackupTimer.Start();                                    
                                    _timersList.Add(oBackupTimer);
                                }

                                break;
                            case BackupType.Diff:
                                BkpScheduleDiff DiffBkpObj;

                                DiffBkpObj = (BkpScheduleDiff)BkpObj;

                                if (DiffBkpObj.RunEveryHoursDiff)
                                {
                                    DBBackupTimer DiffTimer = new DBBackupTimer();
                                    DiffTimer.JobID = DiffBkpObj.JobID;
                                    DiffTimer.BkpType = DiffBkpObj.BkpType;
                                    // Uses the same millisecond formula, with the diff schedule's
                                    // hour and minute values.
                                    DiffTimer.Interval = (1000 * ((Convert.ToInt32(DiffBkpObj.RunEveryHoursDiffVal) * 60 * 60) +
                                        (Convert.ToInt32(DiffBkpObj.RunEveryMinsDiffVal) * 60)));
                                    DiffTimer.Elapsed += new ElapsedEventHandler(DiffTimer.OnTimer);
                                    DiffTimer.Start();
                                    _timersList.Add(DiffTimer);
                                }

                                break;
                            case BackupType.Trans:
                                BkpScheduleTrans TransBkpObj;

                                TransBkpObj = (BkpScheduleTrans)BkpObj;

                                if (TransBkpObj.RunEveryHoursTrans)
                                {
                                    DBBackupTimer TransTimer = new DBBackupTimer();
                                    TransTimer.JobID = TransBkpObj.JobID;
                                    TransTimer.BkpType = TransBkpObj.BkpType;
                                    // Uses the same millisecond formula, with the trans schedule's
                                    // hour and minute values.
                                    TransTimer.Interval = (1000 * ((Convert.ToInt32(TransBkpObj.RunEveryHoursTransVal) * 60 * 60) +
                                        (Convert.ToInt32(TransBkpObj.RunEveryMinsTrans) * 60)));
                                    TransTimer.Elapsed += new ElapsedEventHandler(TransTimer.OnTimer);
                                    TransTimer.Start();
                                    _timersList.Add(TransTimer);
                                }

                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed adding DB timers", ex);
            }
        }

        public void vDeleteBkpFile(string sFilePath)
        {

            // Missing files are skipped and delete failures are only logged, so callers can pass a
            // path whose file was already removed.
            if (ZlpIOHelper.FileExists(sFilePath))
            {
                try
                {
                    ZlpIOHelper.DeleteFile(sFilePath);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed deleting temp file: " + sFilePath, ex);
                }
            }
        }

        public void vAddJob(string sJobID, BackupType BkpType)
        {
            try
            {
                // Queues a job by ID and type. FirstTimeRun is not set here, unlike on the run-now
                // path.
                Job NewJob = new Job();
                NewJob.JobID = sJobID;
                NewJob.BkpType = BkpType;

                AddJobtoQueueAndPendingJobs(NewJob);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed to add job to queue", ex);
            }
        }

        public void nDoBackup(string sFileName, BkpScheduleClass BkpSchdObj, string DB, string serverName)
        {
            try
            {
                //ADD BKP AUDIT -- START
                string displayPath = String.Format("{0}/{1}", serverName, DB);

                // Queues a start audit record, runs the backup through DBBackup into the
                // schedule's location, and reports 0 percent and then, on success, 100 percent.
                // The end audit record is queued in finally, so each start is paired with an end
                // even when the backup throws. A failed backup is only logged; callers notice it
                // because no file exists.
                AddJobtoAuditQ(new SQLAudit
                {
                    ServerName = serverName,
                    DBName = displayPath.Replace('|', '/').Replace('\\', '/'),
                    Type = BkpSchdObj.BkpType,
                    ActionType = AuditActionTypes.ActionType.StartSQLBackup
                });
                //ADD BKP AUDIT -- END

                SQLBkpProgressEvent(0);

                bool bIsDBBkpSuccessfull = false;

                // Only the bSuccess part of the backup result is used here.
                bIsDBBkpSuccessfull = DBBkpObj.BackupDatabase(BkpSchdObj.Location, DB, BkpSchdObj.BkpType, sFileName, serverName, RecoveryState.WithRecovery).bSuccess;

                if (bIsDBBkpSuccessfull)
                {
                    SQLBkpProgressEvent(100);
                }
                
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed to backup DB: " + DB, ex);
            }
            finally
            {
                //ADD BKP AUDIT -- START
                string displayPath = String.Format("{0}/{1}", serverName, DB);
                // Audit names use slashes only, so server "HOST\INST" and database "Sales" give
                // "HOST/INST/Sales".
                AddJobtoAuditQ(new SQLAudit
                {
                    DBName = displayPath.Replace('|', '/').Replace('\\', '/'),
                    Type = BkpSchdObj.BkpType,
                    ActionType = AuditActionTypes.ActionType.EndSQLBackup
                });
                //ADD BKP AUDIT -- END
            }
        }

        public void vAddSQLItem(string JobID, string DB, string srv, int BkpType, long BackupDate)
        {
            // Stores a successful upload in the repository under a hash of job ID, database and
            // type, then refreshes the backed-up count. It also recopies the history so the backup
            // loop sees the new entry.
            ulong ID = SQLBackupDB.CalculateHash(JobID, DB, BkpType);

            SQLBackupDB.Instance().AddItem(ID, JobID, DB, srv, (BackupType)BkpType, BackupDate);

            DBsCount = SQLBackupDB.Instance().GetBackedupDBsCount();
            // The last backup time is the local current time, not the BackupDate that was stored.
            dtLastSQLBackup = DateTime.Now;

            dicSQLItems = new Dictionary<string, List<DBLastBackupDate>>(SQLDBObj.SQLItems);
        }

        public bool bJobExistinQ(string JobID)
        {
            // Scans a snapshot of the queue without its lock and matches on job ID only, whatever
            // the backup type.
            foreach (var job in JobQueue.ToList())
            {
                if (job.JobID == JobID)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool bDBExistinLst(DBLastBackupDate Obj, List<DBLastBackupDate> Lst)
        {
            // Besides reporting whether the list holds the same database and type, it copies Obj's
            // date into the matching entry, so a true result also means the list was updated.
            foreach (DBLastBackupDate DB in Lst)
            {
                if (DB.DBName == Obj.DBName && DB.BkpType == Obj.BkpType)
                {
                    DB.LastBKPDate = Obj.LastBKPDate;
                    return true;
                }
            }
            return false;
        }

        public string sGenerateNameWithoutSpecialChars(string sFileName)
        {
            // A backslash and each of / : * ? " < > | become underscores, so "a\b:c*d" becomes
            // "a_b_c_d". The result works in file names and contains no '|' or '/' that would
            // shift destination path segments.
            sFileName = sFileName.Replace('\\', '_');

            Regex ReplaceRegex = new Regex(@"[/:*?""<>|]");
            sFileName = ReplaceRegex.Replace(sFileName, @"_");

            return sFileName;
        }

        private void vStartOnlineManagerUploadThread(BkpScheduleClass BkpSchdObj, string DB, string srv, int BkpType)
        {
            // When the abort event is set, no upload is started and the manager is marked aborted.
            if (MreAbortEvent.WaitOne(0))
            {
                bBackupManagerAborted = true;
                return;
            }

            // Cleared before the thread starts, so later backups in this run only add metadata to
            // the cache directory this handler is pointed at.
            bShouldStartOMForUpload = false;

            // A new Upload handler is made on each start. Its completion, error, progress,
            // file-complete and speed events are wired to this manager.
            SQLUploadOnlineHandler = new Upload();

            SQLUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(SQLUploadOnlineHandler_OnlineHandlerActionComplete);
            SQLUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(SQLUploadOnlineHandler_OnlineHandlerError);
            SQLUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(SQLUploadOnlineHandler_OnlineHandlerActionProgress);
            SQLUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(SQLUploadOnlineHandler_UploadFilesCompleteEvent);
            SQLUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(SQLUploadOnlineHandler_ReportSpeedEvent);

            oUploadThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    // new CultureInfo(string.Empty) is the invariant culture, so numbers and dates
                    // on this thread are formatted independently of the machine's locale.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

                    CoreStaticMembers.ologger.LogToFile("Enter vStartSQLOnlineManagerUploadThread ", LogActionStatus.Success, LogActionType.Log);
                    SQLUploadOnlineHandler.SetCustomUploadDirectory(Settings.GetInstance()._DalvoniaPaths.SQLBackupCacheDirectory);
                    SQLUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
                catch (ThreadAbortException)
                {
                    // do nothing ... thread aborted ..
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.Log);                    
                    // A failed start sets the flag again, so the next finished backup retries.
                    bShouldStartOMForUpload = true;
                }
            }));

            oUploadThread.Name = "SQLUploadThread";

            oUploadThread.Start();
        }

        private void InitializeProgressTimer()
        {
            // Creates the timer if a hard Stop set it to null, and starts one-second ticks. Each
            // call adds another Elapsed subscription to the timer it uses.
            int seconds = 1;
            if (Progresstimer == null)
                Progresstimer = new System.Timers.Timer();
            Progresstimer.Interval = 1000 * seconds;
            Progresstimer.Elapsed += new ElapsedEventHandler(OnProgressTimer);
            Progresstimer.Start();// Start timer
        }

        private void OnUIStatusTimer_Elapsed(object sender, EventArgs e)
        {
            // Initialize Backup Status
            BackupStatus oBackupStatus = new BackupStatus();
            // Runs on a timer thread every second and sends the last backup time and the latest
            // upload speed.
            oBackupStatus.dtiLastDBBackupRun = dtLastSQLBackup;
            oBackupStatus.dSpeedinBytes = dCalculatedUploadSpeed;

            // Invoke backup status event
            SQLBackupManagerSendUIStatusEvent(oBackupStatus);
        }

        public void OnProgressTimer(object sender, EventArgs e)
        {
            // Locks this instance so ticks do not overlap. During a backup, the timer is stopped
            // while the percentage is queried, since the query may take longer than a second, and
            // restarted in finally. Outside a backup, the tick does nothing and the timer keeps
            // running.
            lock (this)
            {
                try
                {
                    if (bIsDBBkpOperationInProgress)
                    {
                        Progresstimer.Stop();
                        double dBc = DBBkpObj.GetBKPPercentComplete(InProgressDB, AuthObj.ServerName);
                        SQLBkpProgressEvent(dBc);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed getting Backup progress percentage: ", ex);
                }
                finally
                {
                    this.Progresstimer.Start();
                }
            }
        }

        public void SQLBkpProgressEvent(double dBcpProgress)
        {
            BackupProgressInfo info = new BackupProgressInfo();

            // Reports one file named "server\database", for example "SRV\Sales", at the given
            // percentage. The null-conditional invoke skips the report when nobody is subscribed.
            info.sFullFileName = InProgressServer + "\\" + InProgressDB;
            info.sFileName = InProgressDB;
            info.dFileProgressPercentage = dBcpProgress;
            info.nFilesCount = 1;
            info.enumProgressState = BackupProgressState.SQLBackupProgress;
            info.bIsXDeltaProgress = false;
            info.bIsVssProgress = false;
            info.bIsSQLBackupProgress = true;
            info.nDBsCount = DBsCount;
            this.SQLBackupManagerProgressEvent?.Invoke(info);
        }

        private void InitializeBkpThread()
        {
            // New thread objects are made each time, because StartSQLBkp may run again after the
            // previous threads ended.
            BKPThread = new Thread(new ThreadStart(BKPThreadDoWork));
            AuditThread = new Thread(new ThreadStart(()=>
            {
                this.AuditThreadWork();        
            }));
        }

        private void AuditThreadWork()
        {
            // Sets up one Audit sender and loads the machine info from disk. It then polls every
            // 500 ms and sends at most one queued record per pass until the abort event is set.
            // Records still queued at that point stay in the static queue.
            Audit AuditObject = new Audit();
            AuditObject.SetSettings(Settings.GetInstance());
            AuditObject.ActionCompelete += AuditHandler_ActionCompelete;
            AuditObject.ActionError += AuditHandler_ActionError;

            MachineInfo oMachineInfo = new MachineInfo();
            oMachineInfo.bloadMachineInfoFromDisk();


            while (true)
            {
                if (MreAbortEvent.WaitOne(0))
                {
                    break;
                }

                if (AuditQueue.Count != 0)
                {
                    SQLAudit oSQLAudit = GetJobfromAuditQ();
                    AuditObject.ActionType = oSQLAudit.ActionType;
                    AuditObject.FileName = oSQLAudit.DBName;
                    AuditObject.SQLBackupType = oSQLAudit.Type;

                    AuditObject.vSendOnlineHandlerRequest(oMachineInfo);
                }
                Thread.Sleep(500);
            }
        }



        private void AuditHandler_ActionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // nothing to log ...
            // no any thing else to do
        }

        private void AuditHandler_ActionCompelete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            // nothing to log ...
            // no any thing else to do
        }

        /// <summary>
        /// One audit record: the action, the database display path, the backup type and, for start
        /// records only, the server name.
        /// </summary>
        class SQLAudit
        {
            public string DBName { get; set; }
            public string ServerName { get; set; }
            public BackupType Type { get; set; }
            public AuditActionTypes.ActionType ActionType { get; set; }
        }

        private void SQLUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
            try
            {
                // Upload progress is relabelled as an uploaded SQL progress state and forwarded to
                // this manager's subscribers.
                oProgressInfo.enumProgressState = BackupProgressState.Uploaded;
                oProgressInfo.bIsSQLBackupProgress = true;
                this.SQLBackupManagerProgressEvent.Invoke(oProgressInfo);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("SQLBackupManager --- oOnlineHandler_OnlineHandlerActionProgress ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.Log);
            }
        }

        void SQLUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            // For each uploaded file, decodes its name, records a successful upload in the backup
            // history and deletes the local file, or adds a failed file to the skipped list. It
            // stops at once when a hard Stop has marked the manager aborted. errorCode is read at
            // the same index as filesName, so both arrays must line up.
            CoreStaticMembers.ologger.LogToFile(" ENTER SQLUploadOnlineHandler_UploadFilesCompleteEvent :", LogActionStatus.Success, LogActionType.Success);

            for (int iLoop = 0; iLoop < filesName.Length; iLoop++)
            {
                // if thread is aborted ... then get out immediatly
                if (this.bBackupManagerAborted){ return; }

                // The file name is Base64 text that decodes to two '|'-separated parts. Each part
                // is Base64 again: the first is the local file path and the second the destination
                // path.
                string[] DestFileParts = sDecodeFrom64(filesName[iLoop].sFileName).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                string filePath = sDecodeFrom64(DestFileParts[0]);
                string destFilePath = sDecodeFrom64(DestFileParts[1]);


                string DB, srv, jobID;

                int dbType;

                // Default date for entries whose path carries none, which are the trans backups.
                long bkpDate = DateTime.Now.ToFileTimeUtc();

                if (errorCode[iLoop] == DalvoniaErrorCodes.ERROR_SUCCESS)
                {
                    try
                    {
                        int flags = (int)filesName[iLoop].nFileFlags;

                        #region Add DB to SQLDB Repo

                        // Splits a destination such as "SRV|Sales/J1/Full/C/Diff/D/J1.dif". The
                        // server comes before '|'; after it, segment 0 is the database, segment 1
                        // the job, index 3 the complete date and index 5 the diff date.
                        string[] Metadata = destFilePath.Split('|');
                        string[] bkpLocations = Metadata[1].Split('/');

                        srv = Metadata[0];

                        DB = bkpLocations[0];
                        jobID = bkpLocations[1];

                        // The extension is the text after the first '.' in the last segment. "bak"
                        // means complete, "dif" means diff, and anything else means trans, which
                        // keeps the current time as its date.
                        string[] splitString = bkpLocations[bkpLocations.Length - 1].Split('.');

                        if (splitString[1] == "bak")
                        {
                            dbType = Convert.ToInt32(SharedClass.BackupType.Complete);
                            bkpDate = Convert.ToInt64(bkpLocations[3]);
                        }
                        else if (splitString[1] == "dif")
                        {
                            dbType = Convert.ToInt32(SharedClass.BackupType.Diff);
                            bkpDate = Convert.ToInt64(bkpLocations[5]);
                        }
                        else
                        {
                            dbType = Convert.ToInt32(SharedClass.BackupType.Trans);
                        }

                        vAddSQLItem(jobID, DB, srv, dbType, bkpDate);
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException(ex.Message, ex);
                    }
                    // The local file is deleted even when recording fails, since the upload itself
                    // succeeded.
                    vDeleteBkpFile(filePath);                    
                }
                else
                {
                    CoreStaticMembers.ologger.LogToFile(" Upload Failed :" + filePath + "   ErrorCode : " + errorCode[iLoop], LogActionStatus.Success, LogActionType.Success);

                    //case user is storage limited exceeded... Dele the local cached file to free space on disk
                    if (errorCode[iLoop] == DalvoniaErrorCodes.ERROR_STORAGE_LIMIT_EXCEEDED)
                    {
                        // delete file from cache directory
                        ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(CoreStaticMembers.oSettings.SQLBackupCacheFolderPath, Platform.ComputeHashEx(filePath) + ZlpPathHelper.GetExtension(filePath) + ".gsxml"));
                        ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(CoreStaticMembers.oSettings.SQLBackupCacheFolderPath, Platform.ComputeHashEx(filePath) + ZlpPathHelper.GetExtension(filePath) + "._gsxml"));
                        // A failed file still on disk is listed once, keyed by lower-cased path,
                        // with the reason FailedUpload. In the storage-limit case its cached
                        // metadata files are removed first.
                        if (ZlpIOHelper.FileExists(filePath) && !DicSkippedFiles.ContainsKey(filePath.ToLower()))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + filePath);
                            BackupItem oItem = new BackupItem(new ZlpFileInfo(filePath), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(filePath.ToLower(), new SkippedItems(oItem, PendingReason.FailedUpload));
                        }
                    }
                    else if (!DicSkippedFiles.ContainsKey(filePath.ToLower()) )
                    {
                         CoreStaticMembers.ologger.LogToFile(" try Adding to SkipList File ::: " + filePath, LogActionStatus.Success, LogActionType.Success);

                        if (ZlpIOHelper.FileExists(filePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Adding file to skipped list: " + filePath);
                            BackupItem oItem = new BackupItem(new ZlpFileInfo(filePath), BackupItemStatus.NotProcessed);
                            DicSkippedFiles.Add(filePath.ToLower(), new SkippedItems(oItem, PendingReason.FailedUpload));
                        }
                    }
                }
            }
            CoreStaticMembers.ologger.LogToFile(" EXIT SQLUploadOnlineHandler_UploadFilesCompleteEvent : ", LogActionStatus.Success, LogActionType.Success);
        }

        private string sDecodeFrom64(string encodedData)
        {
            // Converts Base64 to UTF-8 text. Invalid Base64 throws FormatException to the caller.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }        

        void SQLUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            try
            {
                // The application server's file-limit code is reported under the SQL manager's own
                // code. Any upload error hard-stops the manager before listeners are told.
                if(errorCode == DalvoniaErrorCodes.ERROR_APPLSERVER_FILE_LIMIT)
                {
                    errorCode = DalvoniaErrorCodes.ERROR_SQLBACKUPMANAGER_FILE_LIMIT;
                }
                this.Stop();
                CoreStaticMembers.ologger.LogError("OnlineHander Error: " + errorCode);
                SQLBackupManagerErrorOcurredEvent.Invoke(errorCode, sErrorMessage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("SQLBackupManager --- oOnlineHandler_OnlineHandlerError ... Ex.Message " + ex.Message, LogActionStatus.Success, LogActionType.Log);
            }
        }

        void SQLUploadOnlineHandler_OnlineHandlerActionComplete(string sXMLResponse)
        {
        }

        private void SQLUploadOnlineHandler_ReportSpeedEvent(double dSpeedinBytes)
        {
            // Stored for the UI status timer, which sends it with the next update.
            dCalculatedUploadSpeed = dSpeedinBytes;
        }

        public void Stop(bool bSoftAbort = false, bool bForceCloseCon = false)
        {
            // A soft stop (bSoftAbort) only holds the work: it sets the soft flag, resets the
            // pause event and pauses the upload handler, so Resume can continue later. A hard stop
            // tears everything down. Both kinds stop the UI status timer, and both run under the
            // lock shared with StartSQLBkp and StopSQLBkp.
            lock (_backupThreadLock)
            {
                CoreStaticMembers.ologger.LogToFile("Stop SQL Backup");
                CoreStaticMembers.ologger.LogToFile("SQL Trace: " + Environment.StackTrace);
                CoreStaticMembers.ologger.LogToFile("SQL Soft Abort: " + bSoftAbort);

                bSQLBackupRunning = false;
                
                if (bSoftAbort)
                {
                    this.bProcessingStarted = false;
                    // With the soft flag set, a backup that finishes now is deleted and its job
                    // requeued by the loop.
                    this.bBackupManagerSoftAbortedStatus = true;

                    if (mrePauseEvent != null)
                    {
                        mrePauseEvent.Reset();
                    }  

                    CoreStaticMembers.ologger.LogToFile("SQL OnlineHandlerSet: " + (SQLUploadOnlineHandler != null));
                    if (SQLUploadOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("SQL Pausing online handler");
                        SQLUploadOnlineHandler.vPause();
                    }
                }
                else
                {
                    this.bProcessingStarted = false;
                    this.bBackupManagerAbortedStatus = true;
                    this.bBackupManagerSoftAbortedStatus = false;

                    this.bBackupManagerAborted = true;
                    this.bSQLBackupManagerPaused = false;

                    if (Progresstimer != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Stop UI PROGRESS TIMER Start");
                        Progresstimer.Stop();
                        // Set to null so that Resume builds a fresh progress timer.
                        Progresstimer = null;
                        CoreStaticMembers.ologger.LogToFile("Stop UI PROGRESS TIMER END");
                    }

                    if (SQLUploadOnlineHandler != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("Abort Upload handler");
                        SQLUploadOnlineHandler.vAbrot();
                        CoreStaticMembers.ologger.LogToFile("Abort Upload handler -- DONE");                       

                        try
                        {
                            CoreStaticMembers.ologger.LogToFile("Abort Upload thread");
                            // The upload thread is aborted after the handler itself, and any
                            // failure is only logged.
                            oUploadThread.Abort();
                            CoreStaticMembers.ologger.LogToFile("Abort Upload thread -- DONE");
                        }

                        catch (Exception)
                        {
                            CoreStaticMembers.ologger.LogToFile("Error While Aborting Upload Thread");
                        }
                    }

                    if (bForceCloseCon)
                    {
                        try
                        {
                            // Forcing closes both repositories' connections and discards their
                            // singletons, so later Instance calls open new ones.
                            SQLBackupDB.Instance().m_dbConn.Close();
                            SQLBackupDB.DestroyedInstance();
                            SQLPendingBackups.Instance().myConnection.Close();
                            SQLPendingBackups.DestroyedInstance();
                        }
                        catch { }
                    }

                    try
                    {
                        // Clearing the static jobs, history, queue and timers keeps timers or a
                        // later loop pass from acting on old schedules.
                        LstAllJobs.Clear();
                        dicSQLItems.Clear();
                        JobQueue.Clear();
                        ClearTimers();
                    }
                    catch (Exception)
                    {
                    }

                    CleanTempDirectories();

                    if (mrePauseEvent != null)
                    {
                        // The pause event is set before the abort event, so a backup loop held by
                        // an earlier pause wakes up and then sees the abort.
                        mrePauseEvent.Set();
                    }

                    if (MreAbortEvent != null)
                    {
                        MreAbortEvent.Set();
                    }
                    
                    try
                    {
                        if (BKPThread != null)
                        {
                            if (BKPThread.IsAlive)
                            {
                                // Thread.Abort raises ThreadAbortException in the backup thread.
                                // Join waits up to 5000 ms for it to end, and Interrupt is tried
                                // if it has not.
                                BKPThread.Abort(); // Waits to shutdown.

                                if (!BKPThread.Join(5000)) // Wait 5 seconds to finish up tasks.
                                {
                                    CoreStaticMembers.ologger.LogError("Failed aborting SQL backup thread");   
                                    BKPThread.Interrupt();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogException("Exception aborting backup thread", ex);
                    }


                    try
                    {
                        // Stopped is reported after teardown. Subscriber failures are ignored.
                        BackupProgressInfo oProgressInfo = new BackupProgressInfo();
                        oProgressInfo.enumProgressState = BackupProgressState.Stopped;
                        if (SQLBackupManagerProgressEvent != null)
                        {
                            SQLBackupManagerProgressEvent(oProgressInfo);
                        }
                    }
                    catch (Exception) { }
                }

                if (UpdateUIStatusTimer != null)
                {
                    UpdateUIStatusTimer.Stop();
                    UpdateUIStatusTimer = null;
                }
            }
        }
      

        public void Pause()
        {
            // Sets the paused flag, stops progress polling, pauses uploads and resets the pause
            // event, then kills the session on the current server. The backup loop then finds the
            // paused flag, deletes any file the killed backup produced and requeues the job. After
            // that it waits on the pause event.
            try
            {
                this.bSQLBackupManagerPaused = true;

                if (Progresstimer != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pause UI PROGRESS TIMER Start");
                    Progresstimer.Stop();
                    CoreStaticMembers.ologger.LogToFile("Pause UI PROGRESS TIMER END");
                }

                if (SQLUploadOnlineHandler != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Pause Upload handler");
                    SQLUploadOnlineHandler.vPause();
                    CoreStaticMembers.ologger.LogToFile("Pause Upload handler -- DONE");
                }

                if (mrePauseEvent != null)
                {
                    mrePauseEvent.Reset();
                    CoreStaticMembers.ologger.LogToFile("Reset Pause Event");
                }

                DBBkpObj.KillSession(ServerName);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Could not pause backup", ex);
            }
        }

        public void Resume(bool bCheckNetworkConfig = true)
        {
            CoreStaticMembers.ologger.LogToFile("SQLBackupManager :::  Resume ... BEGIN ", LogActionStatus.Success, LogActionType.Success);
            try
            {

                // Clears the soft-abort, abort and paused flags before anything restarts, so files
                // from backups finishing after this point go to upload instead of being deleted.
                bBackupManagerSoftAbortedStatus = false;
                bBackupManagerAbortedStatus = false;
                bSQLBackupManagerPaused = false;               

                // After a hard Stop the timer is null and is rebuilt; after a Pause it is only
                // restarted.
                if (Progresstimer == null)
                    InitializeProgressTimer();
                else
                    Progresstimer.Start();


                if (SQLUploadOnlineHandler != null)
                {                  
                    CoreStaticMembers.ologger.LogToFile("Resume Upload handler");
                    SQLUploadOnlineHandler.vResume();
                    CoreStaticMembers.ologger.LogToFile("Resume Upload handler -- DONE");
                }

                if (mrePauseEvent != null)
                {
                    // Setting the event releases a backup loop that is waiting at the end of its
                    // iteration.
                    mrePauseEvent.Set();
                    CoreStaticMembers.ologger.LogToFile("Reset Pause Event");
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Could not resume SQL backup", ex);
            }
        }

        #region Destructor
        /// <summary>
        /// Destructor of SQLBackupManager class 
        /// </summary>
        ~SQLBackupManager()
        {
            // Runs on the finalizer thread and only stops the two timers. Threads and the upload
            // handler are left to Stop.
            try
            {
                if (Progresstimer != null)
                {
                    Progresstimer.Stop();
                    Progresstimer = null;
                }
                if (UpdateUIStatusTimer != null)
                {
                    UpdateUIStatusTimer.Stop();
                    UpdateUIStatusTimer = null;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.StackTrace.ToString(),ex);
            }
        }
        #endregion Destructor
        #endregion
        #endregion Functions

    }
}
