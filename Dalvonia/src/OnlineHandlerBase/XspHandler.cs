using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;
using GenieLog;
using LanreNor;
using Dalvonia;

namespace OnlineHandlerBase
{
    // The base of Timeline.Online.XSPManager: its shared state (logger, abort/pause flags, retry
    // limit, time offset against the server) and the callbacks through which it reports results.
    // The owner (DalvoniaManager.DalvoniaOnlineManager) assigns the callbacks.
    public class XspHandler
    {
        public delegate void ErrorOccurredDelegate(DalvoniaErrorCodes errorCode, string errorMessage);
        public delegate void UploadCompleteDelegate(string fileName, bool succeeded, DalvoniaErrorCodes errorCode);
        public delegate void TransferProgressDelegate(string fileName, long transferred, long totalSize, int fileCount, long bytesSinceLastUpdate, bool isVerify);
        public delegate void MultiFilesCompleteDelegate(string[] filesNames, bool[] filesStatuses, DalvoniaErrorCodes[] filesErrorCodes, int[] filesValues);
        public delegate void UserFlagsDelegate(int nFlags);
        public delegate void ThrottleDelegate();
        public delegate void MachineStatusInfoDelegate(MachineStatusInfo statusInfo);
        public delegate void DownloadAbortedDelegate(string fileName);
        public delegate void ProgressDownloadSingleCompleteDelegate(string fileName, bool succeeded, DalvoniaErrorCodes errorCode, long fileSize);
        public delegate void FilesOperationCompleteDelegate(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames);
        public delegate void RemoveItemDelegate(GSFile file);
        public delegate void RemoveDedupEntryDelegate(string filePath, string guid);
        public delegate void FilesCheckDelegate(string[] filesNames, DalvoniaErrorCodes[] filesStatuses, string[] filesIDs);
        public delegate void ListFilesCompleteDelegate(List<GSFile> files);

        public ErrorOccurredDelegate ErrorOccurredInner;
        public UploadCompleteDelegate UploadCompleteInner;
        public TransferProgressDelegate UploadProgressInner;
        public MultiFilesCompleteDelegate UploadMultiFilesCompleteInner;
        public UserFlagsDelegate UserFlagsEventInner;
        public ThrottleDelegate ThrottleInner = delegate { };
        public MachineStatusInfoDelegate MachineStatusInfoInner;
        public TransferProgressDelegate DownloadProgressInner;
        public DownloadAbortedDelegate DownloadAbortedInner;
        public ProgressDownloadSingleCompleteDelegate ProgressDownloadSingleCompleteInner;
        public MultiFilesCompleteDelegate MultiFilesCompleteInner;
        public FilesOperationCompleteDelegate DeleteMultiFilesCompleteInner;
        public FilesOperationCompleteDelegate RemoveMultiFilesCompleteInner;
        public FilesOperationCompleteDelegate RenameMultiFilesCompleteInner;
        public RemoveItemDelegate RemoveItemEvent;
        public RemoveDedupEntryDelegate RemoveDedupEntryInner;
        public FilesCheckDelegate FilesDeDuplicationCheckInner;
        public FilesCheckDelegate NewFoldersCheckInner;
        public ListFilesCompleteDelegate ListFilesCompleteInner;

        // A reply whose errorCode is not success, or a local failure, of one upload request.
        public class ErrorInfo
        {
            public DalvoniaErrorCodes enumErrorCode;
            public string sErrorMessage;
            public GSFile gsfFile;

            public ErrorInfo(DalvoniaErrorCodes enumErrorCode, string sErrorMessage, GSFile gsfFile)
            {
                this.enumErrorCode = enumErrorCode;
                this.sErrorMessage = sErrorMessage;
                this.gsfFile = gsfFile;
            }
        }

        protected const ulong ocrFlag = 0x4000000UL;

        protected static bool _abortSignal;
        protected static bool _bPause;
        // Seconds to add to the local clock to get the server's clock (from its TimeDifference header).
        protected static long _timeDifference;

        protected Logger _logger;
        protected int _maxNumberToTry = 3;
        protected string _userAgent = "Dalvonia";
        protected string _TempFolder = string.Empty;
        protected string _BuildNumber = string.Empty;
        protected Settings _settingsobj;
        protected DateTime _lastUpdate = DateTime.MinValue;
        protected object _lockObj = new object();

        public XspHandler()
        {
            _logger = Dalvonia.CommonTypes.CoreStaticMembers.ologger ?? new Logger("XSPManager", null);
            _settingsobj = Settings.GetInstance();
            _TempFolder = System.IO.Path.GetTempPath();
            try
            {
                _BuildNumber = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
            }
        }

        // The request time stamp: seconds since 1970-01-01 UTC on the server's clock (the local
        // clock corrected by the last TimeDifference the server reported). It is sent in the
        // TimeStamp header and keys the password hash (XSPManager.SH1).
        protected string GetTimeStamp()
        {
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return (now + _timeDifference).ToString();
        }

        // Takes the server's TimeDifference header (server clock minus client clock, in seconds)
        // so that the next time stamps match the server's clock.
        protected void FixTimeStamp(string timeDifference, string tempFolder)
        {
            long difference;
            if (long.TryParse((timeDifference ?? "").Trim(), out difference))
            {
                _timeDifference += difference;
                _logger.LogToFile("     XspHandler FixTimeStamp: time difference now " + _timeDifference + " s");
            }
            else
            {
                _logger.LogToFile("     XspHandler FixTimeStamp: no usable time difference: " + timeDifference);
            }
        }

        // Milliseconds a request may take: 100 s, plus 1 s for each 100 KB of a chunk.
        protected int GetRequestTimeout(int chunkSize = 0)
        {
            long timeout = 100000L + (Math.Max(chunkSize, 0) / 102400L) * 1000L;
            return timeout > int.MaxValue ? int.MaxValue : (int)timeout;
        }

        protected string sEncodeBase64(string data)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data ?? string.Empty));
        }

        protected void LogHeaders(WebHeaderCollection headers)
        {
            if (headers == null)
                return;
            StringBuilder sb = new StringBuilder("     XspHandler response headers:");
            foreach (string key in headers.AllKeys)
                sb.Append(" " + key + "=" + headers[key] + ";");
            _logger.LogToFile(sb.ToString());
        }

        // Reads the <ArrayOfGSFile><GSFile>...</GSFile></ArrayOfGSFile> list the server puts before
        // the data of a multi-file download (the same elements XSPManager.ManualSerialization
        // writes; fileSource and fileDestination are Base64 of UTF-8, offset is the file's place in
        // the data that follows, errorCode 0 means the file's bytes are there).
        protected GSFile[] DeserializeGSFiles(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml.TrimEnd('\0'));
            XmlNodeList nodes = doc.GetElementsByTagName("GSFile");
            GSFile[] files = new GSFile[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNode n = nodes[i];
                GSFile f = new GSFile();
                f.fileSource = sDecodeBase64(sNodeText(n, "fileSource"));
                f.fileDestination = sDecodeBase64(sNodeText(n, "fileDestination"));
                f.sBackupFileSource = f.fileSource;
                f.fileHash = sNodeText(n, "fileHash");
                f.fileSize = lNodeValue(n, "fileSize");
                f.fileCost = lNodeValue(n, "fileCost");
                f.offset = lNodeValue(n, "offset");
                f.errorCode = (int)lNodeValue(n, "errorCode");
                f.isSystemFile = sNodeText(n, "isSystemFile").ToLower() == "true";
                f.fileCompressedSize = lNodeValue(n, "fileCompressedSize");
                f.fileUnCompressedSize = lNodeValue(n, "fileUnCompressedSize");
                f.lModificationDate = lNodeValue(n, "ModificationDate");
                f.lCreationDate = lNodeValue(n, "CreationDate");
                f.nFileFlags = (ulong)lNodeValue(n, "FileFlags");
                f.nFilesAttributes = lNodeValue(n, "FileAttributes");
                files[i] = f;
            }
            return files;
        }

        private static string sNodeText(XmlNode node, string name)
        {
            XmlNode child = node.SelectSingleNode(name);
            return child == null ? string.Empty : child.InnerText.Trim();
        }

        private static long lNodeValue(XmlNode node, string name)
        {
            long value;
            return long.TryParse(sNodeText(node, name), out value) ? value : 0;
        }

        private static string sDecodeBase64(string data)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(data ?? string.Empty));
        }
    }
}
