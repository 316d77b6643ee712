using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using LanreNor;
using OnlineHandlerBase;
using Timeline.Online;
using ZetaLongPaths;

namespace DalvoniaManager
{
    // Carries the online handlers' requests to the backup server through Timeline.Online.XSPManager,
    // and turns XSPManager's callbacks into the handlers' events.
    //
    // A request is a list of documents: [0] the settings (OnlineHandlerBase.xDocCreateSettingsXMLforOMCall:
    // server URL, account, machine, transfer sizes), then one or more actions
    // (<OnlineApi><Action Name="..">..</Action></OnlineApi>, OnlineHandlerBase.xmlDocBuildActionHeader):
    //   MetaFunction        the ClientXml goes to XSPManager.GeneralSOAPFunction; the reply is raised as
    //                       MetaFunctionCompleteEvent, shaped <OnlineApi><Response><ErrorCode/><Message/></Response></OnlineApi>
    //   Purge               the "<PurgeFilesDirectory>_*.PurgeGSXMl" files go to XSPManager.DeleteFiles (DeleteFilesComplete)
    //   Rename              Path@OldName -> Path@NewName go to XSPManager.RenameFiles (RenameFilesComplete)
    //   RemoveFiles         Path@Path go to XSPManager.RemoveFiles (reply as MetaFunctionCompleteEvent)
    //   NewFolder           the folders described by the .gsxml files of DeDupTempDirDirectory go to XSPManager.newfolder
    //   CheckDeDuplication  the files described by the .gsxml files of DeDupTempDirDirectory go to XSPManager.DeDuplicationCheck
    //   Upload              the files described by the .gsxml files of UploadDirectory go to XSPManager.UploadMultiFiles
    //                       (whole files, in groups) or XSPManager.UploadFile (in chunks), until none is left
    // Files the server holds or took are reported by UploadMultiFilesComplete, the others of a dedup or
    // folder check by FilesDeDuplicationCheck, and the end of a queue by CheckDeDupQueCompleteEvent.
    // A failure of the connection or of the account is raised as ErrorOccurred and stops the request.
    // The settings are taken from the first request, and again after ForceSettings.
    public class DalvoniaOnlineManager : SharedEvents
    {
        public delegate void FilesDeDuplicationCheckDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer);
        public delegate void CheckDeDupQueCompleteDelegate();
        public delegate void UploadMultiFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode);
        public delegate void WebDeletedFilesCompleteDelegate(List<string> lstWebDeletedFiles);
        public delegate void UserFlagsUpdateDelegate(int nFlags);
        public delegate void UploadProgressDelegate(string sFileName, long lTransferred, long lTotalSize, int nFileCount, long lBytesSinceLastUpdate, ulong lFileID, bool bIsVerify);

        public event DeleteFilesCompleteDelegate DeleteFilesComplete;
        public event RenameFilesCompleteDelegate RenameFilesComplete;
        public event FilesDeDuplicationCheckDelegate FilesDeDuplicationCheck;
        public event CheckDeDupQueCompleteDelegate CheckDeDupQueCompleteEvent;
        public event UploadMultiFilesCompleteDelegate UploadMultiFilesComplete;
        public event WebDeletedFilesCompleteDelegate WebDeletedFilesCompleteEvent;
        public event UserFlagsUpdateDelegate UserFlagsUpdateEvent;
        public event UploadProgressDelegate UploadProgressEvent;
        public event RemoveItemDelegate RemoveDeletedItemEvent;

        private const int DefaultChunkSize = 4 * 1024 * 1024;
        private const int DefaultBufferSize = 64 * 1024;
        private const int DefaultFilesPerGroup = 50;

        private XSPManager _xsp;
        private GenieLog.Logger _logger;

        private bool _bSettingsLoaded;
        private bool _bForceSettings;
        private string _sServerURL = string.Empty;
        private string _sEmail = string.Empty;
        private string _sPassword = string.Empty;
        private string _sMachineGUID = string.Empty;
        private string _sMachineName = string.Empty;
        private string _sUserID = string.Empty;
        private int _nChunkSize = DefaultChunkSize;
        private int _nBufferSize = DefaultBufferSize;
        private int _nFilesPerGroup = DefaultFilesPerGroup;

        private volatile bool _bAborted;
        // Set when the running action raised ErrorOccurred (the request goes no further).
        private bool _bErrorRaised;

        // The action being run and its per-file results (filled by XSPManager's callbacks).
        private string _sOperationResultMessage;
        private DalvoniaErrorCodes _operationResultCode;
        private string[] _operationResultFiles;
        private Dictionary<string, GSXmlEntry> _pendingEntries = new Dictionary<string, GSXmlEntry>();
        private HashSet<string> _abortedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<KeyValuePair<GSXmlEntry, DalvoniaErrorCodes>> _finishedEntries = new List<KeyValuePair<GSXmlEntry, DalvoniaErrorCodes>>();
        private string[] _checkFiles;
        private DalvoniaErrorCodes[] _checkCodes;
        private string[] _checkIDs;

        // One .gsxml document of a queue folder and the file it describes.
        private class GSXmlEntry
        {
            public string sGSXmlPath;
            public string sDataPath;
            public string sCallbackPath;
            public bool bIsSQLBackup;
            public GSFile oFile;
        }

        public DalvoniaOnlineManager()
        {
            _logger = Dalvonia.CommonTypes.CoreStaticMembers.ologger ?? new GenieLog.Logger("DalvoniaOnlineManager", null);
        }

        // The next request's settings document replaces the settings this manager holds.
        public void ForceSettings()
        {
            _bForceSettings = true;
        }

        public void vPrepareActions(XmlDocument[] xDocActions, bool bWaitForCompletion)
        {
            if (xDocActions == null || xDocActions.Length < 2)
            {
                vRaiseErrorOccurred(DalvoniaErrorCodes.InvalidFunctionParameter, "No action to send");
                return;
            }
            if (!_bSettingsLoaded || _bForceSettings)
            {
                if (!bApplySettings(xDocActions[0]))
                {
                    vRaiseErrorOccurred(DalvoniaErrorCodes.InvalidFunctionParameter, "Invalid settings");
                    return;
                }
                _bForceSettings = false;
            }

            ThreadStart run = delegate
            {
                for (int i = 1; i < xDocActions.Length; i++)
                {
                    if (!bRunAction(xDocActions[i]))
                        break;
                }
            };
            if (bWaitForCompletion)
            {
                run();
            }
            else
            {
                Thread thread = new Thread(run);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        // Stops the transfer under way; with bPause the files it was sending are not reported.
        public void vAbort(bool bPause)
        {
            _bAborted = true;
            if (_xsp != null)
                _xsp.Abort(bPause);
        }

        public void vResume()
        {
            _bAborted = false;
        }

        // Files the engine no longer backs up: an upload of one of them is stopped, and the queue
        // drops them (their .gsxml and cached copy).
        public void vAbortFiles(List<string> lstFilePaths)
        {
            bool bSending = false;
            lock (_abortedFiles)
            {
                foreach (string sPath in lstFilePaths)
                    _abortedFiles.Add(sPath);
                GSXmlEntry[] sending;
                lock (_pendingEntries)
                {
                    sending = new GSXmlEntry[_pendingEntries.Count];
                    _pendingEntries.Values.CopyTo(sending, 0);
                }
                foreach (GSXmlEntry entry in sending)
                    bSending |= entry.sCallbackPath != null && _abortedFiles.Contains(entry.sCallbackPath);
            }
            if (bSending && _xsp != null)
                _xsp.Abort(false);
        }

        #region Settings

        private bool bApplySettings(XmlDocument xDocSettings)
        {
            if (xDocSettings == null || xDocSettings.SelectSingleNode("OnlineApi/Settings") == null)
                return false;
            XmlNode xSettings = xDocSettings.SelectSingleNode("OnlineApi/Settings");
            _sServerURL = sChildText(xSettings, "ServerURL");
            _sEmail = sChildText(xSettings, "AccountEmail");
            _sPassword = sChildText(xSettings, "AccountPassWord");
            _sMachineGUID = sChildText(xSettings, "MachineGUID");
            _sMachineName = sChildText(xSettings, "MachineName");
            _sUserID = sChildText(xSettings, "UserID");
            _nChunkSize = nChildValue(xSettings, "ChunkSize", DefaultChunkSize);
            _nBufferSize = nChildValue(xSettings, "BufferSize", DefaultBufferSize);
            _nFilesPerGroup = nChildValue(xSettings, "MaxUploadedFilesPerGroup", DefaultFilesPerGroup);
            _bSettingsLoaded = true;
            return true;
        }

        private static string sChildText(XmlNode xNode, string sName)
        {
            XmlNode xChild = xNode == null ? null : xNode.SelectSingleNode(sName);
            return xChild == null ? string.Empty : xChild.InnerText.Trim();
        }

        private static int nChildValue(XmlNode xNode, string sName, int nDefault)
        {
            long value;
            if (long.TryParse(sChildText(xNode, sName), out value) && value > 0)
                return value > int.MaxValue ? int.MaxValue : (int)value;
            return nDefault;
        }

        #endregion

        #region Actions

        // Runs one action document; false when it raised ErrorOccurred (the request stops).
        private bool bRunAction(XmlDocument xDocAction)
        {
            XmlElement xAction = xDocAction == null ? null : xDocAction.SelectSingleNode("OnlineApi/Action") as XmlElement;
            if (xAction == null)
            {
                vRaiseErrorOccurred(DalvoniaErrorCodes.InvalidFunctionParameter, "Invalid action document");
                return false;
            }

            vInitXSPManager();
            _bErrorRaised = false;
            string sName = xAction.GetAttribute("Name");
            _logger.LogToFile("DalvoniaOnlineManager action: " + sName);
            try
            {
                switch (sName)
                {
                    case "MetaFunction":
                        vRunMetaFunction(xAction);
                        break;
                    case "Purge":
                        vRunPurge(xAction);
                        break;
                    case "Rename":
                        vRunRename(xAction);
                        break;
                    case "RemoveFiles":
                        vRunRemoveFiles(xAction);
                        break;
                    case "NewFolder":
                        vRunFilesCheck(xAction, true);
                        break;
                    case "CheckDeDuplication":
                        vRunFilesCheck(xAction, false);
                        break;
                    case "Upload":
                        vRunUpload(xAction);
                        break;
                    default:
                        vRaiseError(DalvoniaErrorCodes.InvalidFunctionParameter, "Unknown action: " + sName);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("DalvoniaOnlineManager action " + sName + " failed", ex);
                vRaiseError(DalvoniaErrorCodes.UnExpectedError, ex.Message);
            }
            return !_bErrorRaised;
        }

        private void vRaiseError(DalvoniaErrorCodes errorCode, string sMessage)
        {
            if (_bErrorRaised)
                return;
            _bErrorRaised = true;
            vRaiseErrorOccurred(errorCode, sMessage);
        }

        // The reply of a request as the handlers read it.
        public static string sBuildResponse(DalvoniaErrorCodes errorCode, string sMessage)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xRoot = xDoc.CreateElement("OnlineApi");
            xDoc.AppendChild(xRoot);
            XmlElement xResponse = xDoc.CreateElement("Response");
            xRoot.AppendChild(xResponse);
            XmlElement xCode = xDoc.CreateElement("ErrorCode");
            xCode.InnerText = ((int)errorCode).ToString();
            xResponse.AppendChild(xCode);
            XmlElement xMessage = xDoc.CreateElement("Message");
            xResponse.AppendChild(xMessage);
            try
            {
                xMessage.InnerXml = sMessage ?? string.Empty;
            }
            catch (XmlException)
            {
                xMessage.InnerText = sMessage;
            }
            return xDoc.OuterXml;
        }

        private void vRunMetaFunction(XmlElement xAction)
        {
            XmlNode xClientXml = xAction.SelectSingleNode("ClientXml");
            if (xClientXml == null)
            {
                vRaiseError(DalvoniaErrorCodes.InvalidFunctionParameter, "No ClientXml in the request");
                return;
            }
            DalvoniaErrorCodes errorCode;
            string sMessage;
            string sActionType;
            bool bReplied = _xsp.GeneralSOAPFunction(_sServerURL, xClientXml.InnerXml, out errorCode, out sMessage, out sActionType);
            if (_bErrorRaised)
                return;
            if (bReplied)
                vRaiseMetaFunctionComplete(sBuildResponse(errorCode, sMessage));
            else
                vRaiseError(errorCode, sMessage);
        }

        private void vRunPurge(XmlElement xAction)
        {
            string sPurgePath = sChildText(xAction, "PurgeFilesDirectory");
            string sFolder = Path.GetDirectoryName(sPurgePath);
            string sPrefix = Path.GetFileName(sPurgePath) + "_";
            Dictionary<string, bool> filesStates = new Dictionary<string, bool>();

            if (!string.IsNullOrEmpty(sFolder) && Directory.Exists(sFolder))
            {
                foreach (string sPurgeFile in Directory.GetFiles(sFolder, sPrefix + "*"))
                {
                    if (!sPurgeFile.EndsWith(".PurgeGSXMl", StringComparison.OrdinalIgnoreCase))
                        continue;
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(sPurgeFile);
                    XmlNodeList xPaths = xDoc.SelectNodes("OnlineApi/Action/Path");
                    string[] names = new string[xPaths.Count];
                    string[] hashes = new string[xPaths.Count];
                    long[] costs = new long[xPaths.Count];
                    long[] compressed = new long[xPaths.Count];
                    long[] uncompressed = new long[xPaths.Count];
                    for (int i = 0; i < xPaths.Count; i++)
                    {
                        XmlElement xPath = (XmlElement)xPaths[i];
                        names[i] = xPath.InnerText;
                        hashes[i] = xPath.GetAttribute("FileHash");
                        long.TryParse(xPath.GetAttribute("FileCost"), out costs[i]);
                        long.TryParse(xPath.GetAttribute("CompressedSize"), out compressed[i]);
                        long.TryParse(xPath.GetAttribute("UncompressedSize"), out uncompressed[i]);
                    }

                    _operationResultFiles = null;
                    if (names.Length > 0)
                        _xsp.DeleteFiles(_sEmail, _sPassword, _sServerURL, _sMachineName, _sMachineGUID, names, hashes, costs, compressed, uncompressed, 0);
                    if (_bErrorRaised)
                        return;
                    if (names.Length > 0 && _operationResultFiles == null)
                        continue;
                    foreach (string sName in names)
                        filesStates[sName] = _operationResultCode == DalvoniaErrorCodes.Success;
                    File.Delete(sPurgeFile);
                }
            }

            DeleteFilesCompleteDelegate handler = DeleteFilesComplete;
            if (handler != null)
                handler(filesStates);
        }

        private void vRunRename(XmlElement xAction)
        {
            Dictionary<string, string> paths = new Dictionary<string, string>();
            foreach (XmlElement xPath in xAction.SelectNodes("Path"))
            {
                string sOld = xPath.GetAttribute("OldName");
                if (!string.IsNullOrEmpty(sOld))
                    paths[sOld] = xPath.GetAttribute("NewName");
            }

            Dictionary<string, bool> filesStates = new Dictionary<string, bool>();
            if (paths.Count > 0)
            {
                _operationResultFiles = null;
                _xsp.RenameFiles(_sEmail, _sPassword, _sServerURL, _sMachineName, _sMachineGUID, paths, 0);
                if (_bErrorRaised)
                    return;
                foreach (string sOld in paths.Keys)
                    filesStates[sOld] = _operationResultFiles != null && _operationResultCode == DalvoniaErrorCodes.Success;
            }

            RenameFilesCompleteDelegate handler = RenameFilesComplete;
            if (handler != null)
                handler(filesStates);
        }

        private void vRunRemoveFiles(XmlElement xAction)
        {
            List<string> names = new List<string>();
            foreach (XmlElement xPath in xAction.SelectNodes("Path"))
            {
                string sPath = xPath.GetAttribute("Path");
                if (!string.IsNullOrEmpty(sPath))
                    names.Add(sPath);
            }

            _operationResultFiles = null;
            _operationResultCode = DalvoniaErrorCodes.Success;
            _sOperationResultMessage = string.Empty;
            if (names.Count > 0)
            {
                _xsp.RemoveFiles(_sEmail, _sPassword, _sServerURL, _sMachineName, _sMachineGUID, names.ToArray(),
                    new string[names.Count], new long[names.Count], new long[names.Count], new long[names.Count], 0);
                if (_bErrorRaised)
                    return;
                if (_operationResultFiles == null)
                {
                    vRaiseError(DalvoniaErrorCodes.RequestFailed, "No reply to the remove request");
                    return;
                }
            }

            StringBuilder sbMessage = new StringBuilder("<Files>");
            foreach (string sName in names)
                sbMessage.Append("<File Path=\"" + System.Security.SecurityElement.Escape(sName) + "\"/>");
            sbMessage.Append("</Files>");
            vRaiseMetaFunctionComplete(sBuildResponse(_operationResultCode, sbMessage.ToString()));
        }

        // NewFolder (bIsFolder) or CheckDeDuplication: the folders / files of the queue folder are
        // offered to the server in groups. Those it took (status 0) are reported as uploaded and
        // their .gsxml removed; the others are reported by FilesDeDuplicationCheck (a file the
        // server lacks must be compressed and uploaded, a folder it refused is dropped).
        private void vRunFilesCheck(XmlElement xAction, bool bIsFolder)
        {
            string sFolder = sChildText(xAction, "DeDupTempDirDirectory");
            List<GSXmlEntry> entries = lstLoadQueue(sFolder, bIsFolder);

            for (int nStart = 0; nStart < entries.Count && !_bAborted; nStart += _nFilesPerGroup)
            {
                List<GSXmlEntry> group = entries.GetRange(nStart, Math.Min(_nFilesPerGroup, entries.Count - nStart));
                GSFile[] files = new GSFile[group.Count];
                _pendingEntries.Clear();
                for (int i = 0; i < group.Count; i++)
                {
                    files[i] = group[i].oFile;
                    _pendingEntries[group[i].oFile.fileSource] = group[i];
                }

                _checkFiles = null;
                if (bIsFolder)
                    _xsp.newfolder(_sEmail, _sPassword, _sServerURL, _sMachineName, _sMachineGUID, files, 0);
                else
                    _xsp.DeDuplicationCheck(_sEmail, _sPassword, _sServerURL, _sMachineName, _sMachineGUID, files, 0);

                if (_checkFiles != null)
                    vReportFilesCheck(bIsFolder);
                if (_bErrorRaised)
                    return;
            }

            if (!_bAborted)
            {
                CheckDeDupQueCompleteDelegate handler = CheckDeDupQueCompleteEvent;
                if (handler != null)
                    handler();
            }
        }

        private void vReportFilesCheck(bool bIsFolder)
        {
            List<UploadedFileInfo> taken = new List<UploadedFileInfo>();
            List<DalvoniaErrorCodes> takenCodes = new List<DalvoniaErrorCodes>();
            List<GSXmlEntry> takenEntries = new List<GSXmlEntry>();
            List<string> missing = new List<string>();
            List<DalvoniaErrorCodes> missingCodes = new List<DalvoniaErrorCodes>();
            List<string> missingGUIDs = new List<string>();
            List<string> missingIDs = new List<string>();

            for (int i = 0; i < _checkFiles.Length; i++)
            {
                GSXmlEntry entry;
                if (_checkFiles[i] == null || !_pendingEntries.TryGetValue(_checkFiles[i], out entry))
                    continue;
                if (_checkCodes[i] == DalvoniaErrorCodes.Success)
                {
                    taken.Add(oUploadedFileInfo(entry));
                    takenCodes.Add(DalvoniaErrorCodes.Success);
                    takenEntries.Add(entry);
                }
                else
                {
                    missing.Add(bIsFolder ? entry.sCallbackPath : entry.sGSXmlPath);
                    missingCodes.Add(_checkCodes[i]);
                    missingGUIDs.Add(Path.GetFileNameWithoutExtension(entry.sGSXmlPath));
                    missingIDs.Add(_checkIDs != null && i < _checkIDs.Length ? _checkIDs[i] : null);
                    if (bIsFolder)
                        vDeleteFile(entry.sGSXmlPath);
                }
            }

            if (taken.Count > 0)
            {
                UploadMultiFilesCompleteDelegate handler = UploadMultiFilesComplete;
                if (handler != null)
                    handler(taken.ToArray(), takenCodes.ToArray());
                foreach (GSXmlEntry entry in takenEntries)
                    vDeleteFile(entry.sGSXmlPath);
            }
            if (missing.Count > 0)
            {
                FilesDeDuplicationCheckDelegate handler = FilesDeDuplicationCheck;
                if (handler != null)
                    handler(missing.ToArray(), missingCodes.ToArray(), missingGUIDs.ToArray(), missingIDs.ToArray());
            }
        }

        // Sends every file the .gsxml documents of the upload folder describe, again and again
        // until the folder holds none the run has not tried, then raises CheckDeDupQueCompleteEvent.
        private void vRunUpload(XmlElement xAction)
        {
            string sFolder = sChildText(xAction, "UploadDirectory");
            HashSet<string> tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (!_bAborted && !_bErrorRaised)
            {
                List<GSXmlEntry> entries = lstLoadQueue(sFolder, false);
                entries.RemoveAll(e => tried.Contains(e.sGSXmlPath));
                lock (_abortedFiles)
                {
                    foreach (GSXmlEntry entry in entries.FindAll(e => e.sCallbackPath != null && _abortedFiles.Contains(e.sCallbackPath)))
                    {
                        vDeleteFile(entry.sDataPath);
                        vDeleteFile(entry.sGSXmlPath);
                    }
                    entries.RemoveAll(e => e.sCallbackPath != null && _abortedFiles.Contains(e.sCallbackPath));
                }
                if (entries.Count == 0)
                    break;

                List<GSXmlEntry> whole = new List<GSXmlEntry>();
                List<GSXmlEntry> chunked = new List<GSXmlEntry>();
                foreach (GSXmlEntry entry in entries)
                {
                    tried.Add(entry.sGSXmlPath);
                    long lDataLength = File.Exists(entry.sDataPath) ? new FileInfo(entry.sDataPath).Length : 0;
                    if (lDataLength > 0 && lDataLength <= _nChunkSize && !entry.oFile.isDalvoniaDataArchive)
                        whole.Add(entry);
                    else
                        chunked.Add(entry);
                }

                for (int nStart = 0; nStart < whole.Count && !_bAborted && !_bErrorRaised; nStart += _nFilesPerGroup)
                {
                    List<GSXmlEntry> group = whole.GetRange(nStart, Math.Min(_nFilesPerGroup, whole.Count - nStart));
                    GSFile[] files = new GSFile[group.Count];
                    lock (_pendingEntries)
                    {
                        _pendingEntries.Clear();
                        _finishedEntries.Clear();
                        for (int i = 0; i < group.Count; i++)
                        {
                            files[i] = group[i].oFile;
                            _pendingEntries[group[i].oFile.fileSource] = group[i];
                        }
                    }
                    _xsp.UploadMultiFiles(_sServerURL, _sEmail, _sPassword, _sMachineName, _sMachineGUID, _nFilesPerGroup, _nBufferSize, files, _sMachineGUID, _sUserID);
                    vReportUploaded();
                }

                foreach (GSXmlEntry entry in chunked)
                {
                    if (_bAborted || _bErrorRaised)
                        break;
                    lock (_pendingEntries)
                    {
                        _pendingEntries.Clear();
                        _finishedEntries.Clear();
                        _pendingEntries[entry.oFile.fileSource] = entry;
                    }
                    _xsp.UploadFile(_sServerURL, _sEmail, _sPassword, _sMachineName, _sMachineGUID, _nChunkSize, _nBufferSize, entry.oFile, _sMachineGUID, _sUserID);
                    vReportUploaded();
                }
            }

            if (!_bAborted && !_bErrorRaised)
            {
                CheckDeDupQueCompleteDelegate handler = CheckDeDupQueCompleteEvent;
                if (handler != null)
                    handler();
            }
        }

        // Raises UploadMultiFilesComplete for the files the last upload call finished, then takes
        // them out of the queue folder (a file that failed is sent again by the engine's next run).
        private void vReportUploaded()
        {
            List<UploadedFileInfo> infos = new List<UploadedFileInfo>();
            List<DalvoniaErrorCodes> codes = new List<DalvoniaErrorCodes>();
            List<GSXmlEntry> done = new List<GSXmlEntry>();
            foreach (KeyValuePair<GSXmlEntry, DalvoniaErrorCodes> finished in _finishedEntries)
            {
                if (bIsInterruption(finished.Value))
                    continue;
                infos.Add(oUploadedFileInfo(finished.Key));
                codes.Add(finished.Value);
                done.Add(finished.Key);
            }
            _finishedEntries.Clear();
            if (infos.Count == 0)
                return;

            UploadMultiFilesCompleteDelegate handler = UploadMultiFilesComplete;
            if (handler != null)
                handler(infos.ToArray(), codes.ToArray());
            foreach (GSXmlEntry entry in done)
            {
                vDeleteFile(entry.sDataPath);
                vDeleteFile(entry.sGSXmlPath);
            }
        }

        private static bool bIsInterruption(DalvoniaErrorCodes errorCode)
        {
            return errorCode == DalvoniaErrorCodes.DalvoniaError_UserAbort || errorCode == DalvoniaErrorCodes.FileAborted
                || errorCode == DalvoniaErrorCodes.FilePaused;
        }

        private static void vDeleteFile(string sPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(sPath) && File.Exists(sPath))
                    File.Delete(sPath);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Queue folders

        private List<GSXmlEntry> lstLoadQueue(string sFolder, bool bIsFolder)
        {
            List<GSXmlEntry> entries = new List<GSXmlEntry>();
            if (string.IsNullOrEmpty(sFolder) || !Directory.Exists(sFolder))
                return entries;
            string[] files = Directory.GetFiles(sFolder);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string sFile in files)
            {
                if (!sFile.EndsWith(".gsxml", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    entries.Add(oLoadEntry(sFile, bIsFolder));
                }
                catch (Exception ex)
                {
                    _logger.LogException("DalvoniaOnlineManager: unreadable metadata file " + sFile, ex);
                }
            }
            return entries;
        }

        // A GSXml document (written by the engine beside each file to send):
        // <OnlineApi><GSXml><SourcePath/><DestinationPath/><CallbackPath/><VssPath/><UploadSize/>...</GSXml></OnlineApi>
        private static GSXmlEntry oLoadEntry(string sGSXmlPath, bool bIsFolder)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sGSXmlPath);
            XmlNode x = xDoc.SelectSingleNode("OnlineApi/GSXml");
            if (x == null)
                throw new InvalidDataException("No OnlineApi/GSXml");

            GSXmlEntry entry = new GSXmlEntry();
            entry.sGSXmlPath = sGSXmlPath;
            entry.sDataPath = sChildText(x, "SourcePath");
            if (string.IsNullOrEmpty(entry.sDataPath))
                entry.sDataPath = sGSXmlPath.Substring(0, sGSXmlPath.Length - ".gsxml".Length);
            entry.sCallbackPath = sChildText(x, "CallbackPath");
            entry.bIsSQLBackup = bChildFlag(x, "IsSQLBackup");

            GSFile f = new GSFile();
            f.fileDestination = sChildText(x, "DestinationPath");
            f.fileHash = sChildText(x, "FileHash");
            f.fileCost = lChildValue(x, "FileCost");
            f.fileUnCompressedSize = lChildValue(x, "UncompressedSize");
            f.fileCompressedSize = lChildValue(x, "CompressedSize");
            f.fileSize = lChildValue(x, "UploadSize");
            f.lModificationDate = lChildValue(x, "FileModificationDate");
            f.lCreationDate = lChildValue(x, "FileCreationDate");
            f.nFilesAttributes = lChildValue(x, "FileAttributes");
            f.nFileFlags = (ulong)lChildValue(x, "Flags");
            f.isSystemFile = bChildFlag(x, "IsSystemFile");
            f.IsThumbnail = bChildFlag(x, "IsThumbnail");
            f.IsSQLDBBackup = entry.bIsSQLBackup;
            f.isDalvoniaDataArchive = bChildFlag(x, "IsDalvoniaDataArchive");
            f.archiveType = (UploadArchiveType)(int)lChildValue(x, "DataArchiveType");
            f.machineKey = sChildText(x, "MachineKey");
            f.exifDataAsXML = sChildText(x, "ExifData");
            f.smallThumbHash = sChildText(x, "SmallThumbHash");
            f.largeThumbHash = sChildText(x, "LargeThumbHash");
            f.OCRLanguage = (Dalvonia.Core.OCR.Languages.LanguagesEnum)(int)lChildValue(x, "OCRLanguage");
            f.OCRPageCount = (int)lChildValue(x, "OCRPageCount");
            f.DriveType = (Dalvonia.DalvoniaDriveTypes)(int)lChildValue(x, "DriveType");
            f.sCallBackPath = entry.sCallbackPath;
            f.sCSEGGUID = string.Empty;
            f.sCSEEncPWD = string.Empty;
            f.fileData = new byte[0];

            string sOriginal = sChildText(x, "VssPath");
            if (string.IsNullOrEmpty(sOriginal))
                sOriginal = entry.sCallbackPath;
            f.FileName = string.IsNullOrEmpty(entry.sCallbackPath) ? Path.GetFileName(entry.sDataPath) : Path.GetFileName(entry.sCallbackPath.TrimEnd('/', '\\'));

            if (bIsFolder)
            {
                // A folder is offered by its own path.
                f.fileSource = entry.sCallbackPath;
                f.sBackupFileSource = entry.sCallbackPath;
            }
            else if (string.Equals(Path.GetDirectoryName(sGSXmlPath), Path.GetDirectoryName(entry.sDataPath), StringComparison.Ordinal))
            {
                // An upload queue: the file to send lies beside its .gsxml. An empty copy of a file
                // with content is compressed while it is sent, read from its original (or shadow
                // copy) path.
                f.fileSource = entry.sDataPath;
                bool bCached = File.Exists(entry.sDataPath) && new FileInfo(entry.sDataPath).Length > 0;
                f.sBackupFileSource = bCached || string.IsNullOrEmpty(sOriginal) ? entry.sDataPath : sOriginal;
            }
            else
            {
                // The dedup queue: the file has no cached copy yet and is named by its .gsxml.
                f.fileSource = sGSXmlPath;
                f.sBackupFileSource = sOriginal;
            }

            entry.oFile = f;
            return entry;
        }

        private static long lChildValue(XmlNode xNode, string sName)
        {
            long value;
            return long.TryParse(sChildText(xNode, sName), out value) ? value : 0;
        }

        private static bool bChildFlag(XmlNode xNode, string sName)
        {
            string s = sChildText(xNode, sName);
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string sEncode64(string sData)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sData ?? string.Empty));
        }

        // sFileName is the Base64 of the original path (for a SQL backup, of
        // "Base64(original path)|Base64(destination)", as the SQL backup manager reads it).
        private static UploadedFileInfo oUploadedFileInfo(GSXmlEntry entry)
        {
            UploadedFileInfo info = new UploadedFileInfo();
            info.sFileName = entry.bIsSQLBackup
                ? sEncode64(sEncode64(entry.sCallbackPath) + "|" + sEncode64(entry.oFile.fileDestination))
                : sEncode64(entry.sCallbackPath);
            info.sFileGUID = sEncode64(entry.sDataPath);
            info.sCachePath = entry.sDataPath;
            info.lFileSize = entry.oFile.fileUnCompressedSize;
            info.lModificationDate = entry.oFile.lModificationDate;
            info.nFileFlags = entry.oFile.nFileFlags;
            return info;
        }

        #endregion

        #region XSPManager callbacks

        private void vInitXSPManager()
        {
            if (_xsp != null)
                return;
            _xsp = new XSPManager();
            _xsp.ErrorOccurredInner = OnXspError;
            _xsp.UploadCompleteInner = OnXspUploadComplete;
            _xsp.UploadMultiFilesCompleteInner = OnXspUploadMultiFilesComplete;
            _xsp.UploadProgressInner = OnXspUploadProgress;
            _xsp.UserFlagsEventInner = OnXspUserFlags;
            _xsp.MachineStatusInfoInner = delegate { };
            _xsp.DeleteMultiFilesCompleteInner = OnXspFilesOperationComplete;
            _xsp.RemoveMultiFilesCompleteInner = OnXspFilesOperationComplete;
            _xsp.RenameMultiFilesCompleteInner = OnXspFilesOperationComplete;
            _xsp.FilesDeDuplicationCheckInner = OnXspFilesCheck;
            _xsp.NewFoldersCheckInner = OnXspFilesCheck;
            _xsp.RemoveItemEvent = OnXspRemoveItem;
            _xsp.RemoveDedupEntryInner = OnXspRemoveDedupEntry;
        }

        private void OnXspError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            _logger.LogToFile("DalvoniaOnlineManager: server error " + errorCode + " " + errorMessage);
            vRaiseError(errorCode, errorMessage);
        }

        private void OnXspUploadComplete(string fileName, bool succeeded, DalvoniaErrorCodes errorCode)
        {
            GSXmlEntry entry;
            lock (_pendingEntries)
            {
                if (fileName != null && _pendingEntries.TryGetValue(fileName, out entry))
                {
                    _finishedEntries.Add(new KeyValuePair<GSXmlEntry, DalvoniaErrorCodes>(entry,
                        succeeded ? DalvoniaErrorCodes.Success : (errorCode == DalvoniaErrorCodes.Success ? DalvoniaErrorCodes.Failed_Unknown : errorCode)));
                    _pendingEntries.Remove(fileName);
                }
            }
        }

        private void OnXspUploadMultiFilesComplete(string[] filesNames, bool[] filesStatuses, DalvoniaErrorCodes[] filesErrorCodes, int[] filesValues)
        {
            for (int i = 0; i < filesNames.Length; i++)
                OnXspUploadComplete(filesNames[i], filesStatuses[i], filesErrorCodes[i]);
        }

        private void OnXspUploadProgress(string fileName, long transferred, long totalSize, int fileCount, long bytesSinceLastUpdate, bool isVerify)
        {
            UploadProgressDelegate handler = UploadProgressEvent;
            if (handler == null)
                return;
            string sOriginal = fileName;
            List<GSXmlEntry> sending;
            lock (_pendingEntries)
                sending = new List<GSXmlEntry>(_pendingEntries.Values);
            foreach (GSXmlEntry entry in sending)
            {
                if (entry.oFile.fileSource == fileName || entry.oFile.sBackupFileSource == fileName)
                {
                    sOriginal = entry.sCallbackPath;
                    break;
                }
            }
            handler(sOriginal, transferred, totalSize, fileCount, bytesSinceLastUpdate, Dalvonia.Platform.ComputeHashEx(sOriginal ?? string.Empty), isVerify);
        }

        private void OnXspUserFlags(int nFlags)
        {
            UserFlagsUpdateDelegate handler = UserFlagsUpdateEvent;
            if (handler != null)
                handler(nFlags);
        }

        private void OnXspFilesOperationComplete(DalvoniaErrorCodes errorCode, string errorMessage, string[] filesNames)
        {
            _operationResultCode = errorCode;
            _sOperationResultMessage = errorMessage;
            _operationResultFiles = filesNames ?? new string[0];
        }

        private void OnXspFilesCheck(string[] filesNames, DalvoniaErrorCodes[] filesStatuses, string[] filesIDs)
        {
            _checkFiles = filesNames;
            _checkCodes = filesStatuses;
            _checkIDs = filesIDs;
        }

        // A file of the check queue no longer exists: the engine drops it from its lists.
        private void OnXspRemoveItem(GSFile file)
        {
            RemoveItemDelegate handler = RemoveDeletedItemEvent;
            if (handler != null)
                handler(file.sCallBackPath, Path.GetFileNameWithoutExtension(file.fileSource));
        }

        private void OnXspRemoveDedupEntry(string filePath, string guid)
        {
            if (filePath != null && filePath.EndsWith(".gsxml", StringComparison.OrdinalIgnoreCase))
                vDeleteFile(filePath);
        }

        #endregion
    }
}
