/*
 * Builds a restore list by asking the online manager which file versions exist under the chosen
 * folders and files of each source machine. It does this batch by batch, and each batch may span
 * several pages. GetVersionsList groups each machine's items, fills _ListfilesRequest with one
 * batch, sends it through vSendOnlineHandlerRequestWithType, then polls _batchCompleteEvent.
 * oDalvoniaManager_MetaFunctionCompleteEvent parses each reply page: it filters files by date,
 * flags and entries already held, adds them to the RestoreWorkers lists, and then either asks for
 * the next page through _delSendReq or marks the batch done. Cold storage restores also keep a
 * skip list of server IDs and end with a separate StartRestoreCold request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using GenieLog;
using Microsoft.Win32;
using LanreNor;
using Dalvonia.BackupManager;
using System.Threading;
using Dalvonia.RestoreManager;

namespace Dalvonia
{
    /// <summary>
    /// oDalvoniaManager, ologger, xmlDocBuildActionHeader, xDocCreateSettingsXMLforOMCall and
    /// sEscapeCData are not declared in this class and are reached through OnlineHandlerBase. This
    /// class supplies the batch state, the request content and the reply parsing.
    /// </summary>
    public class ListVersionsForDownload : OnlineHandlerBase
    {
        //Request vars
        private long _Index = 0;         //0 is the first frame
        /// <summary>
        /// Paging cursor sent next to _Index in every listing request. It is read back from replies
        /// only when Settings.IsIntelli() is true; otherwise it stays 0. Both values are reset to 0
        /// after each finished batch.
        /// </summary>
        private long _MarkerID = 0;
        /// <summary>
        /// Batch size for file paths: GetVersionsList sends a file request every 2000 paths. The
        /// same value goes in the Limit element of requests that are not cold storage.
        /// </summary>
        private const long _Limit = 2000;
        /// <summary>
        /// Sent as Limit instead of _Limit for cold storage restores. Batching of file paths on the
        /// client side still uses _Limit.
        /// </summary>
        private const long _LimitCS = 2000;//Limit for cold storage restore

        /// <summary>
        /// Folder paths are sent this many per request. For example, 12 folders go out as batches
        /// of 5, 5 and 2.
        /// </summary>
        private int foldersLimit = 5;
        /// <summary>
        /// Machine info of the current GetVersionsList call. The response handlers re-send or
        /// continue a request only while it is set, except in their outer catch blocks.
        /// </summary>
        private MachineInfo _info = null;
        /// <summary>
        /// Paths of the batch in flight, valued true for folders and false for files. The request
        /// builder hashes these keys. The dictionary stays unchanged across all pages of one batch
        /// and is cleared only after the batch ends.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest = null;

        /// <summary>
        /// Time of the last throttled progress event. MinValue makes the first parsed file report
        /// at once.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;
        /// <summary>
        /// 100 milliseconds: at most one per-file progress event is raised in each such span.
        /// </summary>
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);

        /// <summary>
        /// Key of the machine whose items are being listed. It is stored as the value for every
        /// cold storage job ID taken from a reply.
        /// </summary>
        private string _sourceMachineGUID = "";
        /// <summary>
        /// Cold storage job ID for the current machine. It starts from
        /// RestoreMachineItemInfo.ColdJobID and is then replaced by the JobID of each reply. It is
        /// sent as JobID, with -1 when empty.
        /// </summary>
        private string _coldRestoreJob = "";
        /// <summary>
        /// Count of file nodes that reached the end of parsing. This includes nodes kept in the
        /// list with a skip entry. It runs across all batches and machines of one GetVersionsList
        /// call.
        /// </summary>
        private long _nTotalFilesProcessed;

        /// <summary>
        /// Receives the restore list, delta list, size totals and cold storage job IDs. It also
        /// supplies the restore options that steer both parsing and request building.
        /// </summary>
        private RestoreWorkers _RestoreWorker;

        /// <summary>
        /// Cleared at the start of each GetVersionsList call.
        /// </summary>
        readonly private List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();

        /// <summary>
        /// Set by AbortPopulation and polled before each path, during every batch wait and after
        /// every parsed page. Nothing here resets it, so once set, a later GetVersionsList call on
        /// the same instance stops at its first check.
        /// </summary>
        readonly private ManualResetEvent _abortEvent;
        /// <summary>
        /// Reset before each batch request and set by a handler when the batch ends, whether it
        /// succeeded or failed. GetVersionsList polls it every 500 ms.
        /// </summary>
        readonly private ManualResetEvent _batchCompleteEvent;
        /// <summary>
        /// Outcome of the last batch. The handlers write it before they set _batchCompleteEvent, so
        /// the waiting loop reads a settled value.
        /// </summary>
        private bool _bLastResultSuccess = true;

        /// <summary>
        /// Built once from thisSettings on the first send and reused by every later request of this
        /// instance.
        /// </summary>
        private XmlDocument _settingsDoc;
        /// <summary>
        /// The document pair handed to vPrepareActions: the settings document first, then the
        /// action document.
        /// </summary>
        private XmlDocument[] _ActionsDocs;
        /// <summary>
        /// Error code from the last failure, or ONLINEAPI_SUCCESS after a batch's final page. It is
        /// passed to the error and completion events.
        /// </summary>
        private DalvoniaErrorCodes _lastErrorCode;

        /// <summary>
        /// Must be set through SetSettings before any request; both send methods throw while it is
        /// null.
        /// </summary>
        private Settings thisSettings = null;
        public void SetSettings(Settings settings)
        { thisSettings = settings; }

        /// <summary>
        /// Written into cold storage listing requests as the ForceResetCSJobs element. No other
        /// code in this class reads it.
        /// </summary>
        public bool ForceResetCSJobs = false;

        /// <summary>
        /// Server-side IDs of files that should not be restored from cold storage. They are sent as
        /// the pipe-joined Skip element of each cold storage request.
        /// </summary>
        private List<string> _filesToAbort = null;
        /// <summary>
        /// Replaces the skip list with a copy of abortList. A null argument leaves the current list
        /// as it is.
        /// </summary>
        public void SetAbortList(List<string> abortList)
        {
            if (abortList == null)
                return;

            _filesToAbort = new List<string>();
            _filesToAbort.AddRange(abortList);
        }

        #region Events

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// The three download events are raised without a null check, so callers attach handlers
        /// before calling GetVersionsList.
        /// </summary>
        public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete;
        public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress;
        public event ListDownloadFilesErrorDelegate eventDownloadListFilesError;

        #endregion
        #region Delegates

        /// <summary>
        /// Raised only when GetVersionsList runs to its end, with the last error code and the
        /// worker that now holds the list.
        /// </summary>
        public delegate void ListDownloadFilesCompleteDelegate(DalvoniaErrorCodes code, RestoreWorkers worker);

        /// <summary>
        /// Raised for an invalid argument or a failed batch; GetVersionsList returns right after
        /// raising it.
        /// </summary>
        public delegate void ListDownloadFilesErrorDelegate(DalvoniaErrorCodes code);

        /// <summary>
        /// Carries the running total of processed files, not the count of one page.
        /// </summary>
        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);

        /// <summary>
        /// Signature shared by both send methods, so _delSendReq can be re-pointed from listing
        /// requests to the cold storage start request.
        /// </summary>
        private delegate void SendRequestDel(MachineInfo info, bool isFolder);
        /// <summary>
        /// Used by the response handlers to re-send a page or request the next one asynchronously
        /// through BeginInvoke, with _info and _isFolder as arguments.
        /// </summary>
        private event SendRequestDel _delSendReq;

        #endregion

        /// <summary>
        /// Kind of the batch in flight, kept so that re-sent and follow-up pages use the same
        /// IsFolder value.
        /// </summary>
        private bool _isFolder = false;

        /// <summary>
        /// Flags of the current source machine, set for each machine in GetVersionsList.
        /// </summary>
        MachineInfo.FlagsNumbers _sourceMachineFlags = 0;

        #region Methods

        /// <summary>
        /// Both events start unsignalled.
        /// </summary>
        public ListVersionsForDownload()
        {
            _abortEvent = new ManualResetEvent(false);
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Signals the abort event. GetVersionsList and the reply handler see it at their next
        /// check and return without raising the completion event.
        /// </summary>
        public void AbortPopulation()
        {
            if (_abortEvent != null)
                _abortEvent.Set();
        }

        /// <summary>
        /// Left empty: every listing request here needs the folder-or-file flag that
        /// vSendOnlineHandlerRequestWithType takes.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {}

        /// <summary>
        /// Queues a listing request built from the current _ListfilesRequest, _Index and _MarkerID.
        /// The reply does not come back as a return value; it arrives later through the manager's
        /// events.
        /// </summary>
        public void vSendOnlineHandlerRequestWithType(MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings");

            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);

            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[]  {  _settingsDoc,
                                                 xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder)};
            oDalvoniaManager.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Queues the StartRestoreCold request. GetVersionsList calls it once at the end of a cold
        /// storage restore, and the cold storage handlers call it again through _delSendReq when
        /// that request fails.
        /// </summary>
        public void vSendStartHandlerRequest(MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings");

            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);

            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[]  {  _settingsDoc,
                                                 xDocCreateColdStorageStartXML(oMachineInfo, isFolder)};
            oDalvoniaManager.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Maps the hash of a requested file path to the name the file is restored under.
        /// GetVersionsList fills it and the reply parser reads it. Nothing in this class clears it,
        /// so entries remain across calls.
        /// </summary>
        private Dictionary<ulong, string> AlternativeNames = new Dictionary<ulong, string>();
        /// <summary>
        /// Blocks the calling thread while it walks machinesList. For each machine it sends folder
        /// batches first, then file batches, waiting on _batchCompleteEvent after each request. It
        /// returns early, without the completion event, on abort or on a failed batch.
        /// </summary>
        public void GetVersionsList(MachineInfo Info, Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> machinesList, RestoreWorkers worker)
        {
            // Any missing or empty argument is reported through the base error handler and the
            // error event, and nothing is sent.
            if ((machinesList == null) || machinesList.Count == 0 ||
                           (worker == null) || Info == null)
            {
                oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes.API_INVALIDARGUMENT, "Invalid argument specified to download");
                eventDownloadListFilesError(DalvoniaErrorCodes.API_INVALIDARGUMENT);
                return;
            }

            // Resets the page state, counters and progress throttle so a reused instance starts
            // again from the first page.
            _Files.Clear();
            _info = Info;
            _Index = 0;
            _MarkerID = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;

            _RestoreWorker = worker;

            _ListfilesRequest = new Dictionary<string, bool>();

            // Subscribed on every call. These handlers drive paging and signal
            // _batchCompleteEvent.
            oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
            // The delegate starts out pointing at the listing request, so retries and next pages
            // repeat the same kind of call.
            _delSendReq += vSendOnlineHandlerRequestWithType;

            // Cold storage requests always write the Skip element from this list, so it must exist
            // before the first request.
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                if (_filesToAbort == null)
                    _filesToAbort = new List<string>();
            }

            var _folders = new Dictionary<string, bool>();
            var _files = new Dictionary<string, bool>();

            foreach (KeyValuePair<string, RestoreWorkers.RestoreMachineItemInfo> item in machinesList)
            {
                // Cleared for each machine so one machine's result does not carry over. The folder
                // phase or the empty-folder check below sets it again.
                _bLastResultSuccess = false;
                _folders.Clear();
                _files.Clear();
                _sourceMachineGUID = item.Key;
                _sourceMachineFlags = item.Value.MachineFlags;
                _coldRestoreJob = item.Value.ColdJobID;
                foreach (RestoreWorkers.RestoreItemInfo restoreItem in item.Value.Items)
                {
                    if (restoreItem.Folder)
                    {
                        // Snapshot of the keys, because entries are removed from _folders inside
                        // the loop.
                        List<string> existingFolders = _folders.Keys.ToList();

                        for (int i = existingFolders.Count - 1; i >= 0; i--)
                        {
                            string tempPath = PathHelper.AddBS(restoreItem.Path);
                            string tempExistingPath = PathHelper.AddBS(existingFolders[i]);

                            // Drops an already collected folder that lies inside the new one. The
                            // first test finds that the new path does not begin with the existing
                            // folder; the second, case-insensitively, finds that the existing
                            // folder begins with the new path. For compared forms C:\Data\ (new)
                            // and C:\Data\Sub\ (existing), the first 8 characters match, so Sub is
                            // removed. Equal paths fail the first test and are kept.
                            if (string.Compare(tempPath, 0, tempExistingPath, 0, tempExistingPath.Length, true) != 0 &&
                                    string.Compare(tempPath, 0, tempExistingPath, 0, tempPath.Length, true) == 0)
                                _folders.Remove(existingFolders[i]);
                        }

                        // A repeated folder path overwrites its own key, so each folder is
                        // requested once per machine.
                        _folders[restoreItem.Path] = restoreItem.Folder;
                    }
                    else
                    {
                        // Files are kept apart from folders and go out in their own, larger
                        // batches after the folders.
                        _files[restoreItem.Path] = restoreItem.Folder;
                        // The alternative name is keyed by the hash of the requested path. It
                        // takes effect when a reply returns that same path.
                        if (!string.IsNullOrEmpty(restoreItem.AlternativeName))
                            AlternativeNames[Platform.ComputeHash(restoreItem.Path)] = restoreItem.AlternativeName;
                    }
                }

                // Counts paths added so far. A batch is sent when the count reaches a multiple of
                // the batch size or the last path.
                int nParsedCount = 0;

                //Send folder listing requests
                foreach (KeyValuePair<string, bool> _folder in _folders)
                {
                    // Abort is checked before each path is added, so a stop returns without
                    // sending the partial batch and without the completion event.
                    if (_abortEvent.WaitOne(0))
                    {
                        CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }
                    nParsedCount++;
                    _ListfilesRequest[_folder.Key] = _folder.Value;
                    // Sends when five folders have gathered or at the last folder. For example, 7
                    // folders send at the 5th and the 7th.
                    if (nParsedCount % foldersLimit == 0 || nParsedCount == _folders.Keys.Count)
                    {
                        _isFolder = true;
                        // Reset before sending so a signal left over from the previous batch
                        // cannot end this wait early.
                        _batchCompleteEvent.Reset();
                        vSendOnlineHandlerRequestWithType(Info, _isFolder); //hackish but will do for now

                        //wait for batch to complete
                        while (!_batchCompleteEvent.WaitOne(0))
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }

                            // Polling rather than blocking keeps the abort check live; the wait
                            // ends only when a handler sets the batch event.
                            Thread.Sleep(500);
                        }

                        // A batch failed by the code 2042 branch or by
                        // oDalvoniaManager_ErrorOccurred stops the whole call, and later machines
                        // are not listed.
                        if (_bLastResultSuccess == false)
                        {
                            eventDownloadListFilesError(_lastErrorCode);
                            return;
                        }

                        // Resetting the page state here makes the next batch start from its first
                        // page.
                        _ListfilesRequest.Clear();
                        _Index = 0;
                        _MarkerID = 0;
                    }
                } //done with folders

                // A machine with no folders sends no folder batch, so success is set here to let
                // its file phase run.
                if (_folders.Count == 0)
                    _bLastResultSuccess = true;

                if (_bLastResultSuccess)
                {
                    _ListfilesRequest.Clear();

                    nParsedCount = 0;
                    //Send file versions requests
                    foreach (KeyValuePair<string, bool> _file in _files)
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }
                        nParsedCount++;
                        _ListfilesRequest.Add(_file.Key, _file.Value);

                        // File batches hold up to 2000 paths. For example, 4500 files go out at
                        // the 2000th, 4000th and 4500th path.
                        if (nParsedCount % _Limit == 0 || nParsedCount == _files.Keys.Count)
                        {
                            _isFolder = false;
                            _batchCompleteEvent.Reset();
                            vSendOnlineHandlerRequestWithType(Info, _isFolder);

                            //wait for batch to complete
                            while (!_batchCompleteEvent.WaitOne(0))
                            {
                                if (_abortEvent.WaitOne(0))
                                {
                                    CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                    return;
                                }

                                Thread.Sleep(500);
                            }

                            if (_bLastResultSuccess == false)
                            {
                                eventDownloadListFilesError(_lastErrorCode);
                                return;
                            }

                            _ListfilesRequest.Clear();
                            _Index = 0;
                            _MarkerID = 0;
                        }
                    } //done with files
                }
            } //done with machine restore sets

            #region Cold Storage specific

            //If a CS is detected here, we don't need to send the last job and wait, it is perfrectly fine to send it in no parralel (on a new oDalvoniaManager)
            //while other jobs are still populating.
            //When a UI is present, the process is asynchrounous anyway and the UI response time will not be affected (or atleast until the CS job is sent)
            //When UI is NOT present, process is parallel, so no need to wait further
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                // The start request goes through a new manager whose only handlers are the cold
                // storage ones, so its reply is not parsed as a file listing.
                oDalvoniaManager = new DalvoniaManager.DalvoniaOnlineManager();
                oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_CSStartSuccess;
                oDalvoniaManager.ErrorOccurred += oDalvoniaManager_CSStrartError;
                // Re-pointing the delegate makes the cold storage handlers repeat the start
                // request rather than a listing page.
                _delSendReq -= vSendOnlineHandlerRequestWithType;
                _delSendReq += vSendStartHandlerRequest;
                _batchCompleteEvent.Reset();
                // The flag passed is true when the last machine processed had no individual files.
                vSendStartHandlerRequest(Info, (_files.Count == 0));
            }
            #endregion

            // Reached after every machine has been listed, and for cold storage after the start
            // request is queued. _lastErrorCode is ONLINEAPI_SUCCESS when the final batch ended
            // normally.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker); //call complete here
        }

        /// <summary>
        /// Marks the current batch failed and releases the GetVersionsList wait. Manager errors are
        /// not retried here.
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            _lastErrorCode = errorCode;
            _bLastResultSuccess = false;
            _batchCompleteEvent.Set();
        }
        /// <summary>
        /// Handles the StartRestoreCold reply. An error code other than success re-sends the start
        /// request through _delSendReq, and so does a reply that cannot be parsed. A success reply
        /// needs no further step.
        /// </summary>
        private void oDalvoniaManager_CSStartSuccess(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDocReturn = new XmlDocument();
                xDocReturn.LoadXml(sMetaActionResult);

                XmlNode xErrorNode = xDocReturn.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if ((xErrorNode != null) &&
                    (Convert.ToInt32(xErrorNode.InnerText) != (int)DalvoniaErrorCodes.ONLINEAPI_SUCCESS))
                {
                    if (_info != null)
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", GenieLog.LogActionStatus.NOTICE, GenieLog.LogActionType.ERROR);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, GenieLog.LogActionStatus.NOTICE, GenieLog.LogActionType.ERROR);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        /// <summary>
        /// Repeats the start request on any manager error, as long as machine info is set.
        /// </summary>
        private void oDalvoniaManager_CSStrartError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (_info != null)
            {
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        //Adds to abort list if our restore is cold
        private void AddToAbortList(string id)
        {
            // Only cold storage restores keep a skip list. IDs already present are not added
            // again, so each ID added here appears once in Skip.
            if (!_RestoreWorker.bIsColdStorageRestore)
                return;

            if (_filesToAbort == null)
                return;

            if (_filesToAbort.Contains(id))
                return;

            _filesToAbort.Add(id);
        }
        /// <summary>
        /// Called once per reply page, so the list then holds only the skips found in that page,
        /// and the next request sends exactly those.
        /// </summary>
        private void ClearAbortList()
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
                return;

            _filesToAbort.Clear();
        }

        /// <summary>
        /// Parses one page of a listing reply. An error reply repeats the same page, except code
        /// 2042, which fails the batch. A good page adds its files to the worker and then either
        /// asks for the next page with _Index plus one or marks the batch successful. Any exception
        /// while parsing re-sends the same page.
        /// </summary>
        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xDocReturn = new XmlDocument();
                xDocReturn.LoadXml(sMetaActionResult);

                XmlNode xErrorNode = xDocReturn.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if ((xErrorNode != null) &&
                    (Convert.ToInt32(xErrorNode.InnerText) != (int)DalvoniaErrorCodes.ONLINEAPI_SUCCESS))
                {
                    // Code 2042 is not repeated: it is stored as the error and the waiting loop
                    // reports it.
                    if (Convert.ToInt32(xErrorNode.InnerText) == 2042)
                    {
                        _lastErrorCode = (DalvoniaErrorCodes)2042;
                        _bLastResultSuccess = false;
                        _batchCompleteEvent.Set();
                        return;
                    }

                    // Any other error code repeats the identical request, with unchanged _Index
                    // and _MarkerID.
                    if (_info != null)
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);

                    return;
                }

                // In this mode each reply carries the MarkerID that the next page request sends
                // back.
                if (Settings.GetInstance().IsIntelli())
                {
                    XmlNode MarkerIDNode = xDocReturn.SelectSingleNode("/OnlineApi/Response/Message/MarkerID");
                    if (MarkerIDNode == null || string.IsNullOrEmpty(MarkerIDNode.InnerText))
                    {
                        ologger.LogError("Failed to get MarkerIDNode for restore, the ID was not found in the response");
                        if (_info != null)
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);

                        return;
                    }

                    try
                    {
                        // A malformed MarkerID logs and re-sends only when _info is set. Otherwise
                        // parsing goes on with the previous marker.
                        _MarkerID = Convert.ToInt64(MarkerIDNode.InnerText.Trim());
                    }
                    catch (Exception ex)
                    {
                        ologger.LogException("Failed to parse MarkerID Node for restore, the ID is malformed", ex);
                        if (_info != null)
                        {
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                            return;
                        }
                    }
                }

                // Each reply's JobID is recorded once in sColdStorageJobIDs, mapped to the machine
                // being listed. It also becomes the JobID of the next request.
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    XmlNode JobIDNode = xDocReturn.SelectSingleNode("/OnlineApi/Response/Message/JobID");
                    if (JobIDNode == null || string.IsNullOrEmpty(JobIDNode.InnerText))
                    {
                        ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
                        if (_info != null)
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);

                        return;
                    }

                    if (!_RestoreWorker.sColdStorageJobIDs.ContainsKey(JobIDNode.InnerText))
                        _RestoreWorker.sColdStorageJobIDs.Add(JobIDNode.InnerText, _sourceMachineGUID);

                    _coldRestoreJob = JobIDNode.InnerText;
                }

                XmlNode oFilesNode = xDocReturn.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (oFilesNode == null || oFilesNode.Attributes == null)
                {
                    ologger.LogError("Malformed incomplete Files xml node in response");
                    if (_info != null)
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);

                    return;
                }

                // IsThereMore decides whether another page of this batch follows. A missing
                // attribute throws, and the outer catch re-sends the page.
                bool bContinue = false;
                bContinue = Convert.ToBoolean(oFilesNode.Attributes.GetNamedItem("IsThereMore").Value);

                XmlNodeList _fileNodes = oFilesNode.SelectNodes("File");
                if (_fileNodes == null)
                {
                    ologger.LogError("Failed getting files node list, possible xml malformation");
                    if (_info != null)
                        _delSendReq.BeginInvoke(_info, _isFolder, null, null);

                    return;
                }

                ClearAbortList(); //we shall populate it again

                foreach (XmlNode nodeFile in _fileNodes)
                {
                    // A failure on one node is logged and the loop moves on, so a single bad node
                    // never stops the page.
                    try
                    {
                        if (nodeFile.Attributes != null)
                        {
                            // Server-side row ID used for the Skip list. It stays empty for
                            // restores that are not cold storage and when the attribute is
                            // missing.
                            string idInSQL = "";
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                try
                                {//this might be an old OM version that doesn't send the full list of files
                                    idInSQL = nodeFile.Attributes.GetNamedItem("ID").Value;
                                }
                                catch (Exception)
                                {
                                }
                            }

                            //retrieve attribs
                            string sFilePath = nodeFile.Attributes.GetNamedItem("Path").Value;
                            // A node without a Path is skipped and not counted.
                            if (string.IsNullOrEmpty(sFilePath))
                            {
                                ologger.LogToFile("No Path specified for file: " + sFilePath, LogActionStatus.NOTICE, LogActionType.INFORMATION);
                                ologger.LogToFile("Skipping file: " + sFilePath, LogActionStatus.NOTICE, LogActionType.INFORMATION);
                                continue;
                            }

                            // Flag is parsed as a signed 64-bit number and then reinterpreted as
                            // unsigned flags, so a negative value keeps its bit pattern.
                            FileFlags.FlagsNumbers fFl = (FileFlags.FlagsNumbers)(ulong)Convert.ToInt64(nodeFile.Attributes.GetNamedItem("Flag").Value);

                            string sFileURL = string.Empty;
                            // A download URL is required for ordinary restores and Glacier vaults
                            // unless the file carries the ColdStorage flag. Other cold storage
                            // restores read no URL at all.
                            if (!_RestoreWorker.bIsColdStorageRestore || _RestoreWorker.bIsGlacierVault)
                            {
                                try
                                {
                                    sFileURL = nodeFile.Attributes.GetNamedItem("URL").Value;
                                }
                                catch { }

                                if (string.IsNullOrEmpty(sFileURL) && (fFl & FileFlags.FlagsNumbers.ColdStorage) == 0)
                                {
                                    ologger.LogToFile("No download URL specified for file: " + sFilePath, LogActionStatus.NOTICE, LogActionType.INFORMATION);
                                    ologger.LogToFile("Skipping file: " + sFilePath, LogActionStatus.NOTICE, LogActionType.INFORMATION);
                                    continue;
                                }
                            }

                            RestoreFileInfoItem fInfo = new RestoreFileInfoItem(false);

                            // Doubled slashes are collapsed once; for example, /a//b becomes /a/b.
                            sFilePath = sFilePath.Replace("//", "/");

                            //check for mobile restore exceptions
                            if (_RestoreWorker.IsMobile || _RestoreWorker.IsGCloud)
                            {
                                //we know for sure, that the path contains /app_data/ or /Documents/dalvonia/ if this is the case
                                if (!MobilePathPatterns.AllowedMobilePaths.IsMatch(sFilePath))
                                {
                                    continue;
                                }
                            }

                            fInfo.FilePath = sFilePath;
                            fInfo.DownloadURL = sFileURL;

                            // This hash of the path, taken before any renaming, is the key for
                            // alternative names, the restore list and the delta list.
                            ulong ID = Platform.ComputeHash(fInfo.FilePath);
                            // The last path segment is replaced by the alternative name; for
                            // example, /Docs/a.txt with name b.txt becomes /Docs/b.txt. Cold
                            // storage restores keep the original name.
                            if (AlternativeNames.ContainsKey(ID) && !_RestoreWorker.bIsColdStorageRestore)
                            {
                                int index = fInfo.FilePath.LastIndexOf('/');
                                if (index > -1)
                                    fInfo.FilePath = fInfo.FilePath.Substring(0, index + 1) + AlternativeNames[ID];
                                else
                                    fInfo.FilePath = AlternativeNames[ID];
                                fInfo.FilePath = fInfo.FilePath.Replace("//", "/");
                            }

                            // M_date and B_date are Windows file times. A value of 0 or below
                            // leaves both dates unset and skips the date filter and the comparison
                            // with an existing entry.
                            long fmdate = Convert.ToInt64(nodeFile.Attributes.GetNamedItem("M_date").Value);
                            long fbdate = Convert.ToInt64(nodeFile.Attributes.GetNamedItem("B_date").Value);
                            //try and parse date was introuced by the client sending date as 0 not minvalue.
                            if (fmdate > 0 && fbdate > 0)
                            {
                                fInfo.ModDate = DateTime.FromFileTime(fmdate);
                                fInfo.BackupDate = DateTime.FromFileTime(fbdate);

                                #region Date filtering and file existence search

                                // check dates and correct them, not sure if they will be null or not
                                if (_RestoreWorker.EnableDateRange)
                                {
                                    // Files outside the range are dropped and, for cold storage,
                                    // added to the skip list. A date equal to either bound is
                                    // kept.
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            {
                                                //time to compare with the filter
                                                if (fInfo.ModDate > _RestoreWorker.DateRangeEnd ||
                                                    fInfo.ModDate < _RestoreWorker.DateRangeStart)
                                                {
                                                    ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", sFilePath));
                                                    ologger.LogToFile(string.Format("The file's modification date does not fall within the specified range: {0}", fInfo.ModDate.ToShortDateString()));
                                                    AddToAbortList(idInSQL);
                                                    continue;
                                                }
                                            }
                                            break;
                                        case RestoreWorkers.DateRangeOptions.BackUpDate:
                                            {
                                                if (fInfo.BackupDate > _RestoreWorker.DateRangeEnd ||
                                                    fInfo.BackupDate < _RestoreWorker.DateRangeStart)
                                                {
                                                    ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", sFilePath));
                                                    ologger.LogToFile(string.Format("The file's backup date does not fall within the specified range: {0}", fInfo.BackupDate.ToShortDateString()));
                                                    AddToAbortList(idInSQL);
                                                    continue;
                                                }
                                            }
                                            break;
                                    }
                                }

                                //find existing file
                                RestoreFileInfoItem rfExisting = _RestoreWorker.GetItemInRestoreListByID(ID);
                                // When the worker already holds this path with a newer date of the
                                // selected kind, this version is dropped without a skip entry.
                                // Equal dates let it through.
                                if (rfExisting != null)
                                {
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            {
                                                //only restore if the file available is newer
                                                if (rfExisting.ModDate > fInfo.ModDate)
                                                {
                                                    continue; //move on to the next file
                                                }
                                            }
                                            break;
                                        case RestoreWorkers.DateRangeOptions.BackUpDate:
                                            {
                                                //only restore if the file available is newer
                                                if (rfExisting.BackupDate > fInfo.BackupDate)
                                                {
                                                    continue; //move on to the next file
                                                }
                                            }
                                            break;
                                    }
                                }
                                #endregion
                            }

                            fInfo.Flags = fFl;

                            #region File Flag analysis block

                            // Deleted versions are dropped unless the job restores deleted files
                            // or is a version restore.
                            if ((fInfo.Flags & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted &&
                                !_RestoreWorker.bRestoreDeletedFiles && !_RestoreWorker.IsVersionRestore)
                            {
                                ologger.LogToFile(string.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", sFilePath));
                                AddToAbortList(idInSQL);
                                continue;
                            }

                            fInfo.FileAttributes = Convert.ToInt32(nodeFile.Attributes.GetNamedItem("Att").Value);
                            fInfo.FileSizeCompressed = Convert.ToUInt64(nodeFile.Attributes.GetNamedItem("C_Size").Value);
                            fInfo.FileSizeFlat = Convert.ToUInt64(nodeFile.Attributes.GetNamedItem("O_Size").Value);

                            // A zero-byte file adds no download size, whatever C_Size says.
                            if (fInfo.FileSizeFlat == 0)
                                fInfo.FileSizeCompressed = 0;

                            // Glacier files with a URL get their hash as CSFileID and are queued
                            // in PendingCSReadyIDs.
                            if (_RestoreWorker.bIsGlacierVault && !string.IsNullOrEmpty(fInfo.DownloadURL))
                            {
                                fInfo.CSFileID = ID;
                                _RestoreWorker.PendingCSReadyIDs.Add(ID);
                            }

                            // A block file and its block source share one path, so they are stored
                            // under two keys: the source under ID, and the block file under the
                            // hash of ID's decimal text. For example, ID 12345 gives key
                            // ComputeHash("12345"). The delta entry under ID then pairs the two.
                            if (fInfo.IsBlockFile || fInfo.IsBlockSource)
                            {
                                //more info we have to include in here
                                try
                                {
                                    if (fInfo.IsBlockSource)
                                    {
                                        RestoreFileInfoItem rfItemTemp;
                                        rfItemTemp = _RestoreWorker.GetItemInRestoreListByID(ID);
                                        if (!string.IsNullOrEmpty(rfItemTemp.FilePath))
                                        {
                                            continue;//got to this cosnition only if we have already added this item preivously
                                        }
                                        else
                                        {
                                            _RestoreWorker.AddOrUpdateItemInRestoreList(ID, fInfo, true);
                                            // A failed download check or hybrid-location check
                                            // leaves the item in the list but records its ID for
                                            // Skip. The hybrid check runs only when the download
                                            // check passes.
                                            if (_RestoreWorker.VerifyFileDownload(ref fInfo, false) != 0)
                                            {
                                                AddToAbortList(idInSQL);                                                
                                            }
                                            else if (_RestoreWorker.VerifyHybridLocation(ref fInfo) != 0)
                                            {
                                                AddToAbortList(idInSQL);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ulong ID_ = Platform.ComputeHash(ID.ToString());
                                        RestoreFileInfoItem rfItemTemp = _RestoreWorker.GetItemInRestoreListByID(ID_);
                                        if (!string.IsNullOrEmpty(rfItemTemp.FilePath))
                                        {
                                            continue;//got to this cosnition only if we have already added this item preivously
                                        }
                                        else
                                        {
                                            _RestoreWorker.AddOrUpdateItemInRestoreList(ID_, fInfo, true);
                                            if (_RestoreWorker.VerifyFileDownload(ref fInfo, false) != 0)
                                            {
                                                AddToAbortList(idInSQL);
                                            }
                                            else if (_RestoreWorker.VerifyHybridLocation(ref fInfo) != 0)
                                            {
                                                AddToAbortList(idInSQL);
                                            }
                                        }
                                    }

                                    // Reuses the delta entry already made for the other half of
                                    // the pair, if there is one.
                                    RestoreWorkers.DeltaItem dItem = _RestoreWorker.GetItemFromDeltaListByID(ID);
                                    if (dItem == null)
                                        dItem = new RestoreWorkers.DeltaItem();

                                    if (fInfo.IsBlockSource)
                                    {
                                        dItem.BlockSourceItem = fInfo;
                                    }
                                    else
                                    {
                                        dItem.BLockItem = fInfo;
                                        dItem.HasBlockItem = true;
                                    }

                                    _RestoreWorker.AddOrUpdateItemInDeltaList(ID, dItem, true);
                                }
                                catch (Exception ex)
                                {
                                    ologger.LogToFile("Failed to add item to restore list: " + fInfo.FilePath, LogActionStatus.NOTICE, LogActionType.ERROR);
                                    ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.NOTICE, LogActionType.ERROR);
                                }
                            }
                            else
                            {
                                // Outside cold storage, a path already in the list is left alone;
                                // cold storage restores overwrite it with this node.
                                RestoreFileInfoItem rfItemTemp = _RestoreWorker.GetItemInRestoreListByID(ID);
                                if (!_RestoreWorker.bIsColdStorageRestore && !string.IsNullOrEmpty(rfItemTemp.FilePath))
                                {
                                    continue;//got to this cosnition only if we have already added this item preivously
                                }

                                _RestoreWorker.AddOrUpdateItemInRestoreList(ID, fInfo, true);

                                if (_RestoreWorker.VerifyFileDownload(ref fInfo, false) != 0)
                                {
                                    AddToAbortList(idInSQL);
                                }
                                else if (_RestoreWorker.VerifyHybridLocation(ref fInfo) != 0)
                                {
                                    AddToAbortList(idInSQL);
                                }
                            }

                            // Sizes are added even when the item was put on the skip list above.
                            _RestoreWorker.nTotalCopySize += fInfo.FileSizeFlat;
                            _RestoreWorker.nTotalDownloadSize += fInfo.FileSizeCompressed;
                            #endregion
                        }
                        else
                        {
                            ologger.LogError("No node attributes specified, empty node detected in response");
                            continue;
                        }

                        // Only nodes that reach this point are counted. With one file every 10 ms,
                        // the 100 ms throttle raises about one event per 10 files.
                        _nTotalFilesProcessed++;
                        if (DateTime.Now >= _LastSentProgressDate.Add(_ProgressSpan))
                        {
                            _LastSentProgressDate = DateTime.Now;
                            eventDownloadListFilesProgress(_nTotalFilesProcessed);
                        }
                    }
                    catch (Exception ex)
                    {
                        ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", LogActionStatus.NOTICE, LogActionType.ERROR);
                        ologger.LogToFile("Returned node: " + nodeFile.ToString(), LogActionStatus.NOTICE, LogActionType.ERROR);
                        ologger.LogException(ex.Message, ex);

                        //File Node exception is pretty unlikely nor is it fatal
                        //Don't report this to the UI as an error
                    }
                }

                //Sending progress every request to notify the UI
                eventDownloadListFilesProgress(_nTotalFilesProcessed);

                // Abort is checked once per page. Setting the batch event releases a waiting
                // GetVersionsList, which also sees the abort itself.
                if (_abortEvent.WaitOne(0))
                {
                    ologger.LogToFile("Population Aborted");
                    _batchCompleteEvent.Set();
                    return;
                }

                // More pages remain: the same batch is requested again with the next _Index,
                // asynchronously, so this handler returns first.
                if (bContinue && _info != null)
                {
                    this._Index++;
                    _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                }
                else
                {
                    // Last page of the batch: success is recorded before the event is set, because
                    // the waiting loop reads it right after.
                    _lastErrorCode = DalvoniaErrorCodes.ONLINEAPI_SUCCESS;
                    _bLastResultSuccess = true;
                    _batchCompleteEvent.Set(); //so that the caller can proceed with either folder or file restore list
                }
            }
            catch (Exception ex)
            {
                ologger.LogToFile("Exception while parsing result, possible xml malformation", LogActionStatus.NOTICE, LogActionType.ERROR);
                ologger.LogToFile("Resturned xml: " + sMetaActionResult, LogActionStatus.NOTICE, LogActionType.ERROR);
                ologger.LogToFile("Exception message: " + ex.Message);
                // Any unexpected failure re-sends the current page unchanged.
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        #endregion

        #region XML

        /// <summary>
        /// Builds the StartRestoreCold action from the credentials, the machine GUID, the current
        /// cold job ID (-1 when none), the pipe-joined skip IDs and the date range. Unlike the
        /// listing request, it carries no file list and no page state.
        /// </summary>
        private XmlDocument xDocCreateColdStorageStartXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDocReturn = null;
            try
            {
                // The header must contain OnlineApi/Action, which is where the ClientXml element
                // is attached.
                xDocReturn = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement elActionList = (XmlElement)xDocReturn.SelectSingleNode("OnlineApi/Action");
                if (elActionList == null)
                    throw (new Exception("unexpected xml returned from method xmlDocBuildActionHeader"));

                XmlElement xClientXMLElement = xDocReturn.CreateElement("ClientXml");
                StringBuilder sbInnerXml = new StringBuilder();
                sbInnerXml.Append("<Root><Settings>");
                sbInnerXml.Append("<Action>StartRestoreCold</Action>");
                // Credentials pass through sEscapeCData before going into CDATA sections; the GUID
                // is written as it is.
                sbInnerXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbInnerXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbInnerXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    string s = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                        s = _coldRestoreJob;

                    sbInnerXml.Append("<JobID><![CDATA[" + s + "]]></JobID>");

                    //populate files to skip
                    StringBuilder sbIDs = new StringBuilder();
                    // IDs are joined with '|'; for example, [11, 12, 13] gives 11|12|13. An empty
                    // list gives an empty Skip element.
                    if (_filesToAbort.Count > 0)
                    {
                        string lastItem = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string strID in _filesToAbort)
                        {
                            sbIDs.Append(strID);
                            if (strID != lastItem)
                                sbIDs.Append('|');
                        }
                    }

                    sbInnerXml.Append("<Skip><![CDATA[" + sbIDs.ToString() + "]]></Skip>");
                }
                sbInnerXml.Append("<DATE_OPTION><![CDATA[" + ((int)_RestoreWorker.DateRangeOption) + "]]></DATE_OPTION>");
                // A MinValue bound is sent as 0; any other bound is sent as a UTC file time.
                sbInnerXml.Append("<DATE_FROM><![CDATA[" + (_RestoreWorker.DateRangeStart == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                sbInnerXml.Append("<DATE_TO><![CDATA[" + (_RestoreWorker.DateRangeEnd == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                sbInnerXml.Append("</Settings></Root>");

                xClientXMLElement.InnerXml = sbInnerXml.ToString();

                elActionList.AppendChild(xClientXMLElement);

            }
            catch (Exception ex)
            {
                // On failure the error is logged, and the document is returned as far as it was
                // built, or null if the header itself failed.
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, LogActionStatus.NOTICE, LogActionType.ERROR);
            }
            return xDocReturn;
        }
        /// <summary>
        /// Builds one listing request from the current batch and page state. It holds the action
        /// name, credentials, _Index, _MarkerID, page size, remote flag, date range, source GUID,
        /// cold storage job and skip data, and the hashed paths of _ListfilesRequest.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDocReturn = null;
            try
            {
                xDocReturn = this.xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement elActionList = (XmlElement)xDocReturn.SelectSingleNode("OnlineApi/Action");

                if (elActionList == null)
                    throw (new Exception("unexpected xml returned from method xmlDocBuildActionHeader"));

                XmlElement xClientXMLElement = xDocReturn.CreateElement("ClientXml");

                StringBuilder sbInnerXml = new StringBuilder();

                sbInnerXml.Append("<Root><Settings>");
                // Cold storage outside Glacier vaults uses the multi-file cold action; every other
                // restore, Glacier included, uses DownloadRange.
                sbInnerXml.Append(_RestoreWorker.bIsColdStorageRestore && !_RestoreWorker.bIsGlacierVault ? "<Action>DownloadMultipleColdRange</Action>" : "<Action>DownloadRange</Action>");
                sbInnerXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbInnerXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbInnerXml.Append("<Index><![CDATA[" + this._Index + "]]></Index>");
                sbInnerXml.Append("<MarkerID><![CDATA[" + this._MarkerID + "]]></MarkerID>");
                sbInnerXml.Append("<Limit><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? _LimitCS : _Limit) + "]]></Limit>");
                sbInnerXml.Append("<IsRemoteRestore><![CDATA[" + _RestoreWorker.IsRemoteRestore.ToString() + "]]></IsRemoteRestore>");
                sbInnerXml.Append("<DATE_OPTION><![CDATA[" + ((int)_RestoreWorker.DateRangeOption) + "]]></DATE_OPTION>");
                sbInnerXml.Append("<DATE_FROM><![CDATA[" + (_RestoreWorker.DateRangeStart == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                sbInnerXml.Append("<DATE_TO><![CDATA[" + (_RestoreWorker.DateRangeEnd == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                // For system backups, tvSourceMachineGUID is sent as GUID when set. The local GUID
                // goes in TVDestMachinGUID only when a restore token exists; otherwise that
                // element is empty.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    if (!string.IsNullOrEmpty(_RestoreWorker.tvSourceMachineGUID))
                        sbInnerXml.Append("<GUID><![CDATA[" + _RestoreWorker.tvSourceMachineGUID + "]]></GUID>");
                    else
                        sbInnerXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");

                    sbInnerXml.Append("<TVDestMachinGUID><![CDATA[" + (string.IsNullOrEmpty(_RestoreWorker.tvRestoreToken) ? "" : oMachineInfo.MachineGUID) + "]]></TVDestMachinGUID>");
                    sbInnerXml.Append("<TVRestoreToken><![CDATA[" + _RestoreWorker.tvRestoreToken + "]]></TVRestoreToken>");
                }
                else
                {
                    sbInnerXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                }

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    string s = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                        s = _coldRestoreJob;

                    sbInnerXml.Append("<JobID><![CDATA[" + s + "]]></JobID>");

                    //populate files to skip
                    StringBuilder sbIDs = new StringBuilder();
                    if (_filesToAbort.Count > 0)
                    {
                        string lastItem = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string strID in _filesToAbort)
                        {
                            sbIDs.Append(strID);
                            if (strID != lastItem)
                                sbIDs.Append('|');
                        }
                    }

                    sbInnerXml.Append("<Skip><![CDATA[" + sbIDs.ToString() + "]]></Skip>");
                    sbInnerXml.Append("<ForceResetCSJobs><![CDATA[" + ForceResetCSJobs.ToString() + "]]></ForceResetCSJobs>");
                }

                sbInnerXml.Append("<IsFolder><![CDATA[" + isFolder.ToString() + "]]></IsFolder>");

                sbInnerXml.Append("<Files IsHash=\"1\">");
                foreach (KeyValuePair<string, bool> entry in _ListfilesRequest)
                {

                    if (string.IsNullOrEmpty(entry.Key))
                    {
                        CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", LogActionStatus.NOTICE, LogActionType.INFORMATION);
                        continue;
                    }
                    if ((entry.Key.StartsWith("Cold Storage") || entry.Key.StartsWith("Storage")) && !_RestoreWorker.bIsColdStorageRestore)
                        continue; //skip this entry if this is not a CS restore and have this pattern in the path -> create issues with file size calculation on OM's end

                    string entryAdjusted = entry.Key;

                    // The hash function follows the worker's machine flags: Mac sources use
                    // HashGenerator, all others Platform.ComputeHashEx.
                    bool bIsMac = ((_RestoreWorker.GetMachineInfo().Flags & MachineInfo.FlagsNumbers.IsMac) == MachineInfo.FlagsNumbers.IsMac);

                    if (!entry.Value)
                    {
                        // File hashes are sent only on the first page of a batch. Since a batch
                        // holds only files or only folders, later pages of a file batch send an
                        // empty Files element.
                        if (_Index == 0)
                        {
                            entryAdjusted = entryAdjusted.Replace('\\', '/');
                            entryAdjusted = entryAdjusted.Replace(":", "");
                            //check for path starting with Cold Storage and strip it off
                            if (_RestoreWorker.bIsColdStorageRestore && entryAdjusted.StartsWith("Cold Storage/"))
                                entryAdjusted = entryAdjusted.Remove(0, "Cold Storage/".Length);
                            ulong uHashes = (bIsMac ? HashGenerator.sComputeHashForString(entryAdjusted, bIsMac) : Platform.ComputeHashEx(entryAdjusted));
                            sbInnerXml.Append("<File><![CDATA[" + uHashes + "]]></File>");
                        }
                    }
                    else
                    {
                        //It is a folder
                        bool bSkipRequest = false;
                        entryAdjusted = entryAdjusted.Replace('\\', '/');
                        entryAdjusted = entryAdjusted.Replace(":", "");

                        // For cold storage the Cold Storage/ prefix is removed before hashing, so
                        // Cold Storage/Docs is hashed as Docs.
                        if (_RestoreWorker.bIsColdStorageRestore)
                        {
                            //check for path starting with Cold Storage and strip it off
                            if (entryAdjusted.StartsWith("Cold Storage/"))
                                entryAdjusted = entryAdjusted.Remove(0, "Cold Storage/".Length);
                            else if (string.Compare("Cold Storage", entryAdjusted, true) == 0 || string.Compare("Storage", entryAdjusted, true) == 0)
                            {
                                //this is the root folder, no Hash must be sent or OM filters it out
                                bSkipRequest = true;
                            }
                        }

                        string hashes = (bIsMac ? HashGenerator.sComputeHashForString(entryAdjusted, bIsMac).ToString() : Platform.ComputeHashEx(entryAdjusted).ToString());

                        sbInnerXml.Append("<File><![CDATA[" + (bSkipRequest ? "0" : hashes) + "]]></File>");
                    }
                }
                sbInnerXml.Append("</Files>");
                sbInnerXml.Append("</Settings></Root>");

                xClientXMLElement.InnerXml = sbInnerXml.ToString();

                elActionList.AppendChild(xClientXMLElement);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListVersionsForDownload --- sCreateListMachinesActionXML Exception ::: " + ex.Message, LogActionStatus.NOTICE, LogActionType.ERROR);
            }

            return xDocReturn;
        }
        /// <summary>
        /// Accepts every policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
        #endregion
    }
}
