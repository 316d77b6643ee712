/*
 * Builds the list of backed-up files to restore by sending paged listing requests to an online
 * service and turning each XML reply into entries on a RestoreWorkers object. GetFilesList splits
 * each source machine's selection into folders, plain files and versioned files. It sends them in
 * batches through vSendOnlineHandlerRequestWithType and waits by polling _batchCompleteEvent every
 * 500 ms. Replies arrive in oDalvoniaManager_MetaFunctionCompleteEvent, which either re-sends
 * through _delSendReq (on errors, or with _Index advanced when more pages exist) or records the
 * outcome in _bLastResultSuccess and _lastErrorCode and sets the batch event. _abortEvent, set by
 * AbortPopulation, is checked between steps to stop early. For cold storage restores, file ids
 * filtered out during parsing go back to the server as a skip list, and an optional start request
 * per job follows the listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace Dalvonia
{
    /// <summary>
    /// Keeps per-listing state in fields shared between the caller's thread in GetFilesList and the
    /// reply handlers; SetSettings must be called before any request is sent.
    /// </summary>
    public class ListFilesForDownload : OnlineHandlerBase
    {
        /// <summary>
        /// Must be called before either send method, since both throw when no settings are stored;
        /// the settings XML is built from them on the first send and cached in _settingsDoc, so a
        /// later call here does not change a document already built.
        /// </summary>
        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Sets _abortEvent, which GetFilesList and the reply handler test with WaitOne(0);
        /// GetFilesList never resets it, so once set it stays signalled for this instance.
        /// </summary>
        public void AbortPopulation()
        {
            if(_abortEvent != null)
            {
                _abortEvent.Set();
            }
        }

        /// <summary>
        /// Page number of the current request, sent as Index; reset to 0 for each new batch and
        /// incremented by the reply handler when the server reports more results.
        /// </summary>
        private long _Index;
        /// <summary>
        /// Continuation marker sent as MarkerID; filled from the reply only when Settings reports
        /// IsIntelli, and reset to 0 together with _Index.
        /// </summary>
        private long _MarkerID;
        /// <summary>
        /// Maximum entries per request and also the number of files grouped into one file batch, so
        /// 4500 selected files go out as batches of 2000, 2000 and 500.
        /// </summary>
        private const long _Limit = 2000;
        /// <summary>
        /// Sent as the Limit instead of _Limit when the restore is a cold storage one.
        /// </summary>
        private const long _LimitCS = 2000;
        /// <summary>
        /// Within a page, progress events are raised at most once per _ProgressSpan (100 ms);
        /// MinValue makes the first accepted file report at once.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);
        /// <summary>
        /// Machine info of the current listing; most re-send paths in the handlers run only while
        /// it is non-null.
        /// </summary>
        private Dalvonia.CommonTypes.MachineInfo _info;
        private string _sourceMachineGUID = "";
        /// <summary>
        /// Paths of the batch in flight, mapped to true for folders and false for files; the
        /// request builder reads it and GetFilesList clears it after each batch.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest;
        /// <summary>
        /// Counts the file nodes that got through every filter, across all pages and batches of one
        /// GetFilesList call.
        /// </summary>
        private long _nTotalFilesProcessed;
        private readonly List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();
        private RestoreWorkers _RestoreWorker;
        /// <summary>
        /// Outcome of the last batch; set false at the start of each machine and set by the
        /// handlers before they signal _batchCompleteEvent.
        /// </summary>
        private bool _bLastResultSuccess = true;
        /// <summary>
        /// Both events are manual-reset and start unsignalled; _batchCompleteEvent is reset before
        /// each send and set by whichever handler ends the batch.
        /// </summary>
        private readonly ManualResetEvent _abortEvent;
        private readonly ManualResetEvent _batchCompleteEvent;
        /// <summary>
        /// Invoked asynchronously by the handlers to re-send; it points at the listing request
        /// during listing and is swapped to the start request afterwards, so retries repeat
        /// whichever phase is running.
        /// </summary>
        private event SendRequestDel _delSendReq;
        /// <summary>
        /// Rename targets keyed by Platform.ComputeHash of the selected path; GetFilesList adds to
        /// it but does not clear it, so entries remain for later calls on this instance.
        /// </summary>
        private Dictionary<ulong, string> AlternativeNames = new Dictionary<ulong, string>();
        private Settings thisSettings;
        /// <summary>
        /// Sent as ForceResetCSJobs in cold storage listing requests.
        /// </summary>
        public bool ForceResetCSJobs;
        /// <summary>
        /// Ids of files the parser filtered out, sent pipe-joined in the Skip element; created only
        /// for cold storage restores, so it stays null otherwise.
        /// </summary>
        private List<string> _filesToAbort;
        /// <summary>
        /// Folder flag of the batch in flight, reused when the handlers re-send.
        /// </summary>
        private bool _isFolder;
        private List<ulong> _versionsRequests = new List<ulong>();
        /// <summary>
        /// Files selected with a specific version, keyed by path; each is requested on its own with
        /// its version number.
        /// </summary>
        private Dictionary<string, RestoreWorkers.RestoreItemInfo> _versionsList = new Dictionary<string, RestoreWorkers.RestoreItemInfo>();
        /// <summary>
        /// Flags of the current source machine; the IsMac bit chooses the hash function used for
        /// requested paths.
        /// </summary>
        private Dalvonia.CommonTypes.MachineInfo.FlagsNumbers _sourceMachineFlags;
        /// <summary>
        /// Cold storage job id sent as JobID; "-1" goes out while it is empty, and the reply
        /// handler sets it from the reply's JobID, or to "0" for a vault reply without one.
        /// </summary>
        private string _coldRestoreJob = "";
        private bool _VersionRestore;
        /// <summary>
        /// Sent as V_Number while _VersionRestore is true; -1 means no version, and both are reset
        /// for each machine.
        /// </summary>
        private int _VersionNumber = -1;
        /// <summary>
        /// Number of folders per folder batch, so 12 folders are sent as batches of 5, 5 and 2.
        /// </summary>
        private int foldersLimit = 5;
        /// <summary>
        /// Built once on the first send and reused; the action document is rebuilt for every
        /// request.
        /// </summary>
        private XmlDocument _settingsDoc;
        private XmlDocument[] _ActionsDocs;
        /// <summary>
        /// Last error code stored by the handlers; 0 after a completed batch, and passed to the
        /// error and complete events.
        /// </summary>
        private LanreNor.DalvoniaErrorCodes _lastErrorCode;
        /// <summary>
        /// The events start unsignalled, so the first wait in GetFilesList blocks until a handler
        /// sets _batchCompleteEvent.
        /// </summary>
        public ListFilesForDownload()
            : base()
        {
            this._abortEvent = new ManualResetEvent(false);
            this._batchCompleteEvent = new ManualResetEvent(false);
        }



        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// Raised once at the end of a GetFilesList call that was not ended by an error or abort,
        /// with the last stored code and the worker holding the collected entries.
        /// </summary>
        public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete;
        public delegate void ListDownloadFilesCompleteDelegate(LanreNor.DalvoniaErrorCodes code, RestoreWorkers worker);

        /// <summary>
        /// Raised with the running count of accepted files, throttled within a page and once more
        /// at the end of every page.
        /// </summary>
        public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress;
        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);

        /// <summary>
        /// Raised when GetFilesList meets bad arguments, an exception or a failed batch, and by the
        /// reply handler on a non-zero error code in system backup mode.
        /// </summary>
        public event ListDownloadFilesErrorDelegate eventDownloadListFilesError;
        public delegate void ListDownloadFilesErrorDelegate(LanreNor.DalvoniaErrorCodes code);

        private delegate void SendRequestDel(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder);

        /// <summary>
        /// Does nothing; listing requests go through vSendOnlineHandlerRequestWithType, which also
        /// takes the folder flag.
        /// </summary>
        public override void vSendOnlineHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo)
        {

        }


        /// <summary>
        /// Returns the list object itself, not a copy; it is null unless a cold storage listing
        /// ran, and it is cleared at the start of each parsed page.
        /// </summary>
        public List<string> GetAbortList()
        {
            return this._filesToAbort;
        }

        /// <summary>
        /// Sends one listing request: the cached settings XML followed by an action XML built from
        /// the current fields (_ListfilesRequest, _Index, _MarkerID, version and cold storage
        /// state).
        /// </summary>
        public void vSendOnlineHandlerRequestWithType(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            if(thisSettings == null)
            {
                throw new Exception("Invalid settings");
            }

            //IPC
            if (_settingsDoc == null)
            {
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }
            _ActionsDocs = null;
            _ActionsDocs = new XmlDocument[] { this._settingsDoc, xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder) };
            // The action builder returns null when _ListfilesRequest is empty, after it has
            // already set _batchCompleteEvent with FilesListCompleted, so returning here still
            // ends the wait in GetFilesList.
            if(_ActionsDocs == null || _ActionsDocs.Length < 2 || _ActionsDocs[1] == null)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Could not build action XML for Download");
                return;
            }

            // Hands both documents to the manager; the reply comes back through whichever
            // MetaFunctionCompleteEvent and ErrorOccurred handlers are attached at that time.
            oDalvoniaManager.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Sends the cold storage start request for the job in _coldRestoreJob together with the
        /// current skip list.
        /// </summary>
        public void vSendStartHandlerRequest(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
            {
                throw new Exception("Invalid settings");
            }
            if (_settingsDoc == null)
            {
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            }
            _ActionsDocs = null;
            //IPC
            _ActionsDocs = new XmlDocument[] { this._settingsDoc, xDocCreateColdStorageStartXML(oMachineInfo, isFolder) };

            oDalvoniaManager.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// List all files/folders and put them in a list
        /// </summary>
        public void GetFilesList(Dalvonia.CommonTypes.MachineInfo Info, ref Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> machinesList, RestoreWorkers worker, bool startCS = false)
        {
            // Runs synchronously on the caller's thread: for each source machine it sends folder
            // batches, then file batches, then one request per versioned file, and after each send
            // waits for a handler to set _batchCompleteEvent. The entries themselves are added to
            // worker by the reply handler. Missing or empty arguments raise
            // FilesListInvalidArguments before any state is touched.
            if (machinesList == null || machinesList.Count == 0 || worker == null || Info == null)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Invalid argument specified to download");
                this.eventDownloadListFilesError(LanreNor.DalvoniaErrorCodes.FilesListInvalidArguments);
                return;
            }

            // Clears per-call state; _Index and _MarkerID start at 0 so the first request asks for
            // the first page.
            this._Files.Clear();

            this._info = Info;
            this._Index = 0;
            this._MarkerID = 0;
            this._nTotalFilesProcessed = 0;
            this._LastSentProgressDate = DateTime.MinValue;
            this._RestoreWorker = worker;
            this._ListfilesRequest = new Dictionary<string, bool>();

            // Removing before adding keeps exactly one subscription per handler when GetFilesList
            // is called again on the same manager.
            oDalvoniaManager.MetaFunctionCompleteEvent -= new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred -= new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);

            // Points the re-send delegate back at the listing request, replacing any start-request
            // target left by an earlier call.
            this._delSendReq = new SendRequestDel(vSendOnlineHandlerRequestWithType);

            // The skip list exists only for cold storage restores; AddToAbortList and
            // ClearAbortList check the same flag before touching it.
            if(_RestoreWorker.bIsColdStorageRestore)
            {
                _filesToAbort = new List<string>();
            }

            // Refilled for each source machine; dictionary keys collapse a path chosen twice.
            Dictionary<string, bool> foldersList = new Dictionary<string, bool>();
            Dictionary<string, bool> filesList = new Dictionary<string, bool>();

            try
            {
                foreach (KeyValuePair<string, RestoreWorkers.RestoreMachineItemInfo> sourceMachine in machinesList)
                {
                    // Assumed failed until a batch succeeds; with no folders it is set true below
                    // so that the file phase still runs.
                    this._bLastResultSuccess = false;
                    foldersList.Clear();
                    filesList.Clear();
                    this._versionsList.Clear();
                    this._VersionRestore = false;
                    this._VersionNumber = -1;
                    _sourceMachineGUID = sourceMachine.Key;
                    //Blackbird
                    this._sourceMachineFlags = sourceMachine.Value.MachineFlags;
                    _coldRestoreJob = sourceMachine.Value.ColdJobID;
                    foreach (RestoreWorkers.RestoreItemInfo restoreItem in sourceMachine.Value.Items)
                    {
                        //We don't want to list the same folder twice
                        if (restoreItem.Folder)
                        {
                            // Drops any already listed folder that lies inside the new one,
                            // comparing the PathHelper.AddBS forms case-insensitively. The first
                            // compare skips removal when the new path starts with the old one, and
                            // the second removes the old key when it starts with the new path, so
                            // a folder picked after one of its subfolders replaces that subfolder.
                            // The keys are copied with ToList so removal does not disturb the
                            // loop, and the new folder is always added below.
                            List<string> toRemove = foldersList.Keys.ToList();
                            for (int r = toRemove.Count - 1; r >= 0; r--)
                            {
                                string newPath = LanreNor.PathHelper.AddBS(restoreItem.Path);
                                string oldPath = LanreNor.PathHelper.AddBS(toRemove[r]);
                                if (string.Compare(newPath, 0, oldPath, 0, oldPath.Length, true) != 0)
                                {
                                    if (string.Compare(newPath, 0, oldPath, 0, newPath.Length, true) == 0)
                                    {
                                        foldersList.Remove(toRemove[r]);
                                    }
                                }
                            }
                            // Indexer assignment, so an exact repeat of a folder overwrites the
                            // entry instead of throwing.
                            foldersList[restoreItem.Path] = restoreItem.Folder;
                        }
                        else
                        {
                            // A file with a version of 0 or more is listed separately so that its
                            // request can carry V_Number; other files join the batched list.
                            if(restoreItem.Version > -1)
                            {
                                _versionsList[restoreItem.Path] = restoreItem;
								// Adds the ComputeHashEx value of the path to _versionsRequests,
								// which is not cleared between machines or calls.
								_versionsRequests.Add(Platform.ComputeHashEx(restoreItem.Path));
                            }
                            else
                            {
                                filesList[restoreItem.Path] = restoreItem.Folder;
                            }
                            // Stores the rename under ComputeHash of the selected path; the reply
                            // handler looks it up by the hash of the returned path, so the rename
                            // applies only when the two hash alike.
                            if (!string.IsNullOrEmpty(restoreItem.AlternativeName))
                            {
                                AlternativeNames[Dalvonia.Platform.ComputeHash(restoreItem.Path)] = restoreItem.AlternativeName;
                            }
                        }
                    }

                    if (foldersList.Count == 0)
                    {
                        this._bLastResultSuccess = true;
                    }
                    int folderCount = 0;
                    foreach (KeyValuePair<string, bool> item in foldersList)
                    {
                        // Checked before each folder is queued, so an abort between batches stops
                        // without sending more.
                        if (this._abortEvent.WaitOne(0))
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }

                        folderCount++;
                        // Add is used rather than the indexer: keys come from a dictionary and
                        // _ListfilesRequest is cleared after each send, so no key repeats within a
                        // batch.
                        this._ListfilesRequest.Add(item.Key, item.Value);
                        // Sends when five folders are queued or the last folder is reached; for
                        // example, 12 folders are sent after the 5th, the 10th and the 12th.
                        if (folderCount % this.foldersLimit == 0 || folderCount == foldersList.Keys.Count)
                        {
                            //manual control of folders
                            this._isFolder = true;
                            // Reset before sending, so that only a handler's Set for this batch
                            // ends the wait below.
                            _batchCompleteEvent.Reset();
                            this.vSendOnlineHandlerRequestWithType(Info, true);
                            // Polls every 500 ms instead of blocking so that an abort can end the
                            // wait; one batch may span several pages, each re-sent by the handler,
                            // before the event is set.
                            while (!this._batchCompleteEvent.WaitOne(0))
                            {
                                if (this._abortEvent.WaitOne(0))
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                    return;
                                }
                                Thread.Sleep(500);
                            }
                            // Any failure, from ErrorOccurred or from error code 2042, ends the
                            // whole listing with the stored code.
                            if (!this._bLastResultSuccess)
                            {
                                this.eventDownloadListFilesError(this._lastErrorCode);
                                return;
                            }
                            // Clears the batch and restarts paging so the next batch begins at
                            // page 0 with no marker.
                            this._ListfilesRequest.Clear();
                            this._Index = 0;
                            this._MarkerID = 0;
                        }
                    }
                    // Files and versions are listed only if the folder phase succeeded or there
                    // were no folders.
                    if (this._bLastResultSuccess)
                    {
                        this._ListfilesRequest.Clear();

                        int fileCount = 0;
                        foreach (KeyValuePair<string, bool> item in filesList)
                        {
                            if (this._abortEvent.WaitOne(0))
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }
                            fileCount++;
                            this._ListfilesRequest.Add(item.Key, item.Value);
                            // Same batching rule with _Limit: 4500 files are sent after the
                            // 2000th, the 4000th and the 4500th.
                            if (fileCount % _Limit == 0 || fileCount == filesList.Keys.Count)
                            {
                                // _isFolder also tells the handler's re-sends which flag to use
                                // for this batch.
                                this._isFolder = false;
                                _batchCompleteEvent.Reset();
                                this.vSendOnlineHandlerRequestWithType(Info, false);
                                while (!this._batchCompleteEvent.WaitOne(0))
                                {
                                    if (this._abortEvent.WaitOne(0))
                                    {
                                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                        return;
                                    }
                                    Thread.Sleep(500);
                                }
                                if (!this._bLastResultSuccess)
                                {
                                    this.eventDownloadListFilesError(this._lastErrorCode);
                                    return;
                                }
                                this._ListfilesRequest.Clear();
                                this._Index = 0;
                                this._MarkerID = 0;
                            }
                        }
                        this._ListfilesRequest.Clear();

                        //VERSIONS
                        foreach (KeyValuePair<string, RestoreWorkers.RestoreItemInfo> version in this._versionsList)
                        {
                            if (this._abortEvent.WaitOne(0))
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }
                            // Each versioned file is a request on its own, sent with V_Number
                            // taken from its Version.
                            this._ListfilesRequest.Add(version.Key, false);
                            this._isFolder = false;
                            this._VersionNumber = version.Value.Version;
                            // _VersionRestore stays true for the rest of this machine, but no
                            // other batch follows the versions; it is cleared at the start of the
                            // next machine.
                            this._VersionRestore = true;
                            _batchCompleteEvent.Reset();
                            this.vSendOnlineHandlerRequestWithType(Info, false);
                            while (!this._batchCompleteEvent.WaitOne(0))
                            {
                                if (this._abortEvent.WaitOne(0))
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                    return;
                                }
                                Thread.Sleep(500);
                            }
                            if (!this._bLastResultSuccess)
                            {
                                this.eventDownloadListFilesError(this._lastErrorCode);
                                return;
                            }
                            this._ListfilesRequest.Clear();
                            this._Index = 0;
                            this._MarkerID = 0;
                        }
                    }

                    // Writes back the job id recorded by the reply handler, so the caller's
                    // machine entry carries the cold storage job of this listing.
                    sourceMachine.Value.ColdJobID = _coldRestoreJob;
                }
            }
            catch (Exception e)
            {
                // Any exception in the machine loop ends the listing with FilesListException
                // instead of the complete event.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception listing files", e);
                this.eventDownloadListFilesError(LanreNor.DalvoniaErrorCodes.FilesListException);
                return;
            }
            //~Black Bird
            if (_RestoreWorker.bIsColdStorageRestore & startCS)
            {
                // One start request per job id that the reply handler collected in
                // sColdStorageJobIDs; the loop does not wait for a reply between them.
                foreach (KeyValuePair<string,string> csJob in _RestoreWorker.sColdStorageJobIDs)
                {
                    _coldRestoreJob = csJob.Key;
                    //create new manager
                    oDalvoniaManager = new DalvoniaManager.DalvoniaOnlineManager();
                    oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_CSStartSuccess);
                    oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_CSStrartError);
                    // Swaps the re-send delegate so the start handlers retry the start request
                    // rather than a listing.
                    this._delSendReq -= new SendRequestDel(vSendOnlineHandlerRequestWithType);
                    this._delSendReq += new SendRequestDel(vSendStartHandlerRequest);
                    _batchCompleteEvent.Reset();
                    // The folder flag passed is true when the last machine's plain file list was
                    // empty.
                    this.vSendStartHandlerRequest(Info, filesList.Count == 0);
                }
            }
            
            // Reports the last stored code: 0 after a normal final page, or FilesListCompleted
            // when the last request had nothing to send.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);

        }

        /// <summary>
        /// Ends the current batch as failed; after its wait GetFilesList sees _bLastResultSuccess
        /// false and raises the error event with this code.
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this._lastErrorCode = errorCode;
            this._bLastResultSuccess = false;
            this._batchCompleteEvent.Set();
        }
        /// <summary>
        /// Called when the response to the cold storage job has been revieved successfuly
        /// We want to acknowledge the job called so that we can download files
        /// </summary>
        /// <param name="sMetaActionResult"></param>
        private void oDalvoniaManager_CSStartSuccess(string sMetaActionResult)
        {
            // A non-zero ErrorCode re-sends through _delSendReq, which at this stage points at the
            // start request; a zero or absent code ends the exchange with no further action.
            try
            {
                XmlDocument xDocResult = new XmlDocument();

                xDocResult.LoadXml(sMetaActionResult);

                XmlNode errorCode = xDocResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (errorCode != null)
                {
                    if(Convert.ToInt32(errorCode.InnerText) != 0)
                    {
                        if (this._info != null)
                        {
                            this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A reply that fails to parse is retried the same way as an error code.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + e.Message);
                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
            }
        }

        /// <summary>
        /// Any manager error during the start phase re-sends the start request while _info is set.
        /// </summary>
        private void oDalvoniaManager_CSStrartError(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (this._info != null)
            {
                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
            }
        }

        /// <summary>
        /// Records a filtered-out cold storage file id once; repeats, a null list and other restore
        /// types are ignored. Keeping ids unique is what lets the Skip join compare each id with
        /// the last one.
        /// </summary>
        private void AddToAbortList(string id)
        {
            if(!_RestoreWorker.bIsColdStorageRestore || _filesToAbort == null || _filesToAbort.Contains(id))
            {
                return;
            }
            _filesToAbort.Add(id);
        }

        /// <summary>
        /// Called before each parsed page is filtered, so the Skip list of the next request carries
        /// only ids filtered from the page before it.
        /// </summary>
        private void ClearAbortList()
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
            {
                return;
            }
            _filesToAbort.Clear();
        }
        /// <summary>
        /// Handles file listing query results
        /// </summary>
        /// <param name="sMetaActionResult">result from data base</param>
        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // Parses one listing page. Error codes and missing or malformed parts lead to a
            // re-send of the same request through _delSendReq. File nodes that pass the filters
            // are added to _RestoreWorker, then either the next page is requested with _Index
            // advanced, or the batch is marked successful and _batchCompleteEvent is set.
            try
            {
                XmlDocument xDocResult = new XmlDocument();

                xDocResult.LoadXml(sMetaActionResult);

                XmlNode errorCode = xDocResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (errorCode != null)
                {
                    // Non-zero code: in system backup mode the error event is raised with the
                    // previously stored code and the method returns without setting
                    // _batchCompleteEvent; 2042 fails the batch; any other code re-sends the same
                    // request.
                    if (Convert.ToInt32(errorCode.InnerText) != 0)
                    {
                        if (Settings.GetInstance().IsSystemBackup())
                        {
                            eventDownloadListFilesError(this._lastErrorCode);
                            return;
                        }

                        // Code 2042 is stored as the error code and ends the batch as failed
                        // instead of being retried.
                        if (Convert.ToInt32(errorCode.InnerText) == 2042)
                        {
                            this._lastErrorCode = (LanreNor.DalvoniaErrorCodes)2042;
                            this._bLastResultSuccess = false;
                            this._batchCompleteEvent.Set();
                            return;
                        }

                        if (this._info != null)
                        {
                            this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                        }

                        return;
                    }
                }

                // MarkerID is required only under IsIntelli; a missing marker re-sends the request
                // with the old _MarkerID.
                if (Settings.GetInstance().IsIntelli())
                {
                    XmlNode MarkerIDNode = xDocResult.SelectSingleNode("/OnlineApi/Response/Message/MarkerID");
                    if (MarkerIDNode == null || string.IsNullOrEmpty(MarkerIDNode.InnerText))
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed to get MarkerIDNode for restore, the ID was not found in the response");
                        if (this._info != null)
                        {
                            this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                        }
                        return;
                    }
                    try
                    {
                        // Stored for the next request, so the following page continues from this
                        // marker.
                        this._MarkerID = Convert.ToInt64(MarkerIDNode.InnerText.Trim());
                    }
                    catch (Exception e)
                    {
                        // When _info is null the parse failure falls through and the page is still
                        // processed with the old marker.
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to parse MarkerID Node for restore, the ID is malformed", e);
                        if (this._info != null)
                        {
                            this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                            return;
                        }
                    }
                }

                //for CS restore
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    // Cold storage replies carry a job id; a new id is recorded in
                    // sColdStorageJobIDs against the current source machine for the start phase
                    // and becomes the JobID of later requests.
                    XmlNode jobIdNode = xDocResult.SelectSingleNode("/OnlineApi/Response/Message/JobID");

                    if (jobIdNode == null || string.IsNullOrEmpty(jobIdNode.InnerText))
                    {
                        // Without a JobID only a vault restore carries on, using job "0"; other
                        // cold storage restores re-send.
                        if(_RestoreWorker.bIsGlacierVault == false)
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
                            if (this._info != null)
                            {
                                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                            }
                            return;
                        }
                        _coldRestoreJob = "0";
                    }
                    else
                    {
                        if(!_RestoreWorker.sColdStorageJobIDs.ContainsKey(jobIdNode.InnerText))
                        {
                            _RestoreWorker.sColdStorageJobIDs.Add(jobIdNode.InnerText, this._sourceMachineGUID);
                        }
                        _coldRestoreJob = jobIdNode.InnerText;
                    }
                }

                // This node's IsThereMore attribute decides whether another page is requested; a
                // missing node or attribute set triggers a re-send.
                XmlNode fileListNode = xDocResult.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (fileListNode == null || fileListNode.Attributes == null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    if (this._info != null)
                    {
                        this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                    }
                    return;
                }

                Boolean bIsThereMore = false;

                // GetNamedItem returns null for an absent attribute, so a missing IsThereMore
                // throws here and the outer catch re-sends.
                bIsThereMore = Convert.ToBoolean(fileListNode.Attributes.GetNamedItem("IsThereMore").Value);

                XmlNodeList fileInfoNodeList = fileListNode.SelectNodes("File");

                if (fileInfoNodeList == null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
                    if (this._info != null)
                    {
                        this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
                    }
                    return;
                }

                ClearAbortList();
                foreach (XmlNode fileInfoNode in fileInfoNodeList)
                {
                    // Each node is parsed in its own try, so a bad node is logged and dropped
                    // without losing the rest of the page.
                    try
                    {
                        if (fileInfoNode.Attributes != null)
                        {
                            string id = "";
                            // ID is read only for cold storage; if it is missing, id stays empty
                            // and the file is still processed.
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                try
                                {
                                    id = fileInfoNode.Attributes.GetNamedItem("ID").Value;
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // A node without Path throws and is dropped by the per-node catch; an
                            // empty Path is skipped here.
                            string filePath = fileInfoNode.Attributes.GetNamedItem("Path").Value;
                            if(string.IsNullOrEmpty(filePath))
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + filePath, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.NONE);
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skipping file: " + filePath, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.NONE);
                                continue;
                            }
                            // Flag is parsed as a signed 64-bit number and reinterpreted as the
                            // unsigned flags enum, so a negative value keeps its bit pattern.
                            Dalvonia.BackupManager.FileFlags.FlagsNumbers fileFlags = (Dalvonia.BackupManager.FileFlags.FlagsNumbers)(ulong)Convert.ToInt64(fileInfoNode.Attributes.GetNamedItem("Flag").Value);

                            string url = "";

                            // A URL is required outside cold storage and for vault restores,
                            // except for files flagged ColdStorage, which keep an empty URL.
                            if(!_RestoreWorker.bIsColdStorageRestore || _RestoreWorker.bIsGlacierVault)
                            {
                                try
                                {
                                    url = fileInfoNode.Attributes.GetNamedItem("URL").Value;
                                }
                                catch { }

                                if (string.IsNullOrEmpty(url) && (fileFlags & Dalvonia.BackupManager.FileFlags.FlagsNumbers.ColdStorage) == 0)
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + filePath, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.NONE);
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skipping file: " + filePath, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.NONE);
                                    continue;
                                }
                            }
							

                            RestoreFileInfoItem fileInfoItem = new RestoreFileInfoItem(false);
                            // Collapses doubled slashes before the path is filtered, hashed and
                            // stored; for example, "/a//b" becomes "/a/b".
                            filePath = filePath.Replace("//", "/");

                            // Mobile and GCloud restores also drop paths not matched by
                            // AllowedMobilePaths, and these get no skip-list entry.
                            if (_RestoreWorker.IsMobile || _RestoreWorker.IsGCloud)
                            {
                                // show only Media files for mobile restore
                                if (!(Dalvonia.RestoreManager.MobilePathPatterns.AllowedMobilePaths.IsMatch(filePath)))
                                {
                                    continue;
                                }
                            }



                            fileInfoItem.FilePath = filePath;
                            fileInfoItem.DownloadURL = url;
                            // The hash of the returned path keys the rename lookup, the restore
                            // list and the delta list.
                            UInt64 fileHash = Platform.ComputeHash(fileInfoItem.FilePath);


                            //Rename case
                            if (AlternativeNames.ContainsKey(fileHash) && !_RestoreWorker.bIsColdStorageRestore)
                            {
                                // The rename replaces the last segment after '/', or the whole
                                // path when there is no '/'; for example, "/Docs/a.txt" with
                                // alternative name "b.txt" becomes "/Docs/b.txt". Cold storage
                                // restores keep the original name.
                                int spPos = fileInfoItem.FilePath.LastIndexOf('/');
                                if (spPos > -1)
                                {
                                    fileInfoItem.FilePath = fileInfoItem.FilePath.Substring(0, spPos + 1) + AlternativeNames[fileHash];
                                }
                                else
                                {
                                    fileInfoItem.FilePath = AlternativeNames[fileHash];
                                }

                                fileInfoItem.FilePath = fileInfoItem.FilePath.Replace("//", "/");

                            }

                            // Both dates are Windows file times that DateTime.FromFileTime
                            // converts to local time; if either is 0 or less, no dates are set and
                            // the range filter is skipped.
                            long mDate = Convert.ToInt64(fileInfoNode.Attributes.GetNamedItem("M_date").Value);
                            long bDate = Convert.ToInt64(fileInfoNode.Attributes.GetNamedItem("B_date").Value);

                            if (mDate > 0 && bDate > 0)
                            {
                                fileInfoItem.ModDate = DateTime.FromFileTime(mDate);
                                fileInfoItem.BackupDate = DateTime.FromFileTime(bDate);

                                //Check if we do have a regex for date ranges.
                                if (_RestoreWorker.EnableDateRange)
                                {
                                    // With EnableDateRange, files outside the inclusive range from
                                    // DateRangeStart to DateRangeEnd are skipped, and their ids go
                                    // on the skip list; with a range of 1 to 31 March, a file
                                    // modified on 2 April is dropped under ModificationDate.
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            {
                                                //Check if the date is not set in the range.
                                                if (fileInfoItem.ModDate > _RestoreWorker.DateRangeEnd || fileInfoItem.ModDate < _RestoreWorker.DateRangeStart)
                                                {
                                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", filePath));
                                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Format("The file's modification date does not fall within the specified range: {0}", fileInfoItem.ModDate.ToShortDateString()));
                                                    AddToAbortList(id);
                                                    continue;
                                                }
                                                break;
                                            }
                                        case RestoreWorkers.DateRangeOptions.BackupDate:
                                            {
                                                //Check if the date is not set in the range.
                                                if (fileInfoItem.BackupDate > _RestoreWorker.DateRangeEnd || fileInfoItem.BackupDate < _RestoreWorker.DateRangeStart)
                                                {
                                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Format("File: \"{0}\" will not be restored", filePath));
                                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Format("The file's backup date does not fall within the specified range: {0}", fileInfoItem.BackupDate.ToShortDateString()));
                                                    AddToAbortList(id);
                                                    continue;
                                                }
                                                break;
                                            }
                                    }
                                }
                            }


                            //Check if deleted
                            fileInfoItem.Flags = fileFlags;
                            // Deleted files are kept only when the job restores deleted files or
                            // is a version restore; otherwise they are skipped and their id goes
                            // on the skip list.
                            if ((fileInfoItem.Flags & Dalvonia.BackupManager.FileFlags.FlagsNumbers.Deleted) == Dalvonia.BackupManager.FileFlags.FlagsNumbers.Deleted)
                            {
                                if (!this._RestoreWorker.bRestoreDeletedFiles && !_RestoreWorker.IsVersionRestore)
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", filePath));
                                    AddToAbortList(id);
                                    continue;
                                }
                            }

                            fileInfoItem.FileAttributes = Convert.ToInt32(fileInfoNode.Attributes.GetNamedItem("Att").Value);
                            fileInfoItem.FileSizeCompressed = Convert.ToUInt64(fileInfoNode.Attributes.GetNamedItem("C_Size").Value);
                            fileInfoItem.FileSizeFlat = Convert.ToUInt64(fileInfoNode.Attributes.GetNamedItem("O_Size").Value);
                            // A zero on either size zeroes the other, so the totals below count
                            // the file as empty; for example, O_Size 100 with C_Size 0 counts as 0
                            // and 0.
                            if (fileInfoItem.FileSizeFlat == 0)
                            {
                                fileInfoItem.FileSizeCompressed = 0;
                            }
                            if (fileInfoItem.FileSizeCompressed == 0)
                            {
                                fileInfoItem.FileSizeFlat = 0;
                            }
                            // Vault files that arrived with a URL are tracked by their hash in
                            // PendingCSReadyIDs.
                            if(_RestoreWorker.bIsGlacierVault && (!string.IsNullOrEmpty(fileInfoItem.DownloadURL)))
                            {
                                fileInfoItem.CSFileID = fileHash;
                                _RestoreWorker.PendingCSReadyIDs.Add(fileHash);
                            }

                            //Black Bird 
                            if (fileInfoItem.IsBlockFile || fileInfoItem.IsBlockSource)
                            {
                                // Block items and their block sources share fileHash in the delta
                                // list. In the restore list the block item is keyed by altHash, a
                                // hash of the decimal string of fileHash, so the two do not
                                // overwrite each other.
                                try
                                {
                                    RestoreWorkers.DeltaItem deltaItem;
                                    if (fileInfoItem.IsBlockSource)
                                    {
                                        // An entry already in the restore list under this key
                                        // drops the node entirely, including its sizes and the
                                        // processed count.
                                        if (!string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(fileHash).FilePath))
                                        {
                                            continue;
                                        }

                                        // The entry is added before verification; a non-zero
                                        // result from VerifyFileDownload or VerifyHybridLocation
                                        // adds the id to the skip list.
                                        _RestoreWorker.AddOrUpdateItemInRestoreList(fileHash, fileInfoItem, true);
                                        if (_RestoreWorker.VerifyFileDownload(ref fileInfoItem, false) != 0)
                                        {
                                            this.AddToAbortList(id);
                                        }
                                        else
                                        {
                                            if (_RestoreWorker.VerifyHybridLocation(ref fileInfoItem) != 0)
                                            {
                                                AddToAbortList(id);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ulong altHash = Platform.ComputeHash(fileHash.ToString());
                                        if (!string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(altHash).FilePath))
                                        {
                                            continue;
                                        }
                                        _RestoreWorker.AddOrUpdateItemInRestoreList(altHash, fileInfoItem, true);
                                        if (_RestoreWorker.VerifyFileDownload(ref fileInfoItem, false) != 0)
                                        {
                                            this.AddToAbortList(id);
                                        }
                                        else
                                        {
                                            if(_RestoreWorker.VerifyHybridLocation(ref fileInfoItem) != 0)
                                            {
                                                AddToAbortList(id);
                                            }
                                        }
                                    }
                                    // The delta entry is fetched or created, given this node as
                                    // its block source, or as its block item with HasBlockItem
                                    // set, then stored back under fileHash; the two halves may
                                    // arrive in either order.
                                    deltaItem = _RestoreWorker.GetItemFromDeltaListByID(fileHash);
                                    if(deltaItem == null)
                                    {
                                        deltaItem = new RestoreWorkers.DeltaItem();
                                    }
                                    if (fileInfoItem.IsBlockSource)
                                    {
                                        deltaItem.BlockSourceItem = fileInfoItem;
                                    }
                                    else
                                    {
                                        deltaItem.BLockItem = fileInfoItem;
                                        deltaItem.HasBlockItem = true;
                                    }
                                    _RestoreWorker.AddOrUpdateItemInDeltaList(fileHash, deltaItem, true);
                                }
                                catch (Exception deltaException)
                                {
                                    // A failure here is logged but does not drop the node, so its
                                    // sizes are still added to the totals.
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + fileInfoItem.FilePath, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + deltaException.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
                                }
                            }
                            else
                            {
                                // Cold storage restores always add or update the entry; otherwise
                                // a path already listed, for example through an overlapping folder
                                // and file selection, is dropped without being counted.
                                if (_RestoreWorker.bIsColdStorageRestore || string.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(fileHash).FilePath))
                                {
                                    _RestoreWorker.AddOrUpdateItemInRestoreList(fileHash, fileInfoItem, true);
                                    if (_RestoreWorker.VerifyFileDownload(ref fileInfoItem, false) != 0)
                                    {
                                        this.AddToAbortList(id);
                                    } else
                                    {
                                        if(_RestoreWorker.VerifyHybridLocation(ref fileInfoItem) != 0)
                                        {
                                            AddToAbortList(id);
                                        }
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            // Totals use the units of O_Size and C_Size and accumulate over every
                            // page and batch of the worker.
                            _RestoreWorker.nTotalCopySize += fileInfoItem.FileSizeFlat;
                            _RestoreWorker.nTotalDownloadSize += fileInfoItem.FileSizeCompressed;
                        }
                        else
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                            continue;
                        }

                        // Only nodes that reach this point are counted; skipped ones do not
                        // advance the progress count.
                        this._nTotalFilesProcessed++;
                        // Throttles progress to one event per 100 ms; the event after the loop
                        // always reports the final count of the page.
                        if (DateTime.Now >= this._LastSentProgressDate.Add(this._ProgressSpan))
                        {
                            this._LastSentProgressDate = DateTime.Now;
                            this.eventDownloadListFilesProgress(this._nTotalFilesProcessed);
                        }
                    }
                    catch (Exception nodeEx)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned node: " + fileInfoNode.ToString(), GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + nodeEx.Message);
                    }
                }

                eventDownloadListFilesProgress(this._nTotalFilesProcessed);

                // On abort the batch event is set so the waiting loop wakes, and no further page
                // is requested; _bLastResultSuccess is left as it was.
                if (this._abortEvent.WaitOne(0))
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    this._batchCompleteEvent.Set();
                    return;
                }

                // More pages: advance _Index and re-send the same batch; for pages after the first
                // the request builder omits file entries and sends folder entries again.
                if (bIsThereMore)
                {
                    if (this._info != null)
                    {
                        this._Index++;

                        this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);

                        return;
                    }
                }
                // Last page of the batch: clear the error code, mark success and wake
                // GetFilesList.
                this._lastErrorCode = 0;
                this._bLastResultSuccess = true;
                this._batchCompleteEvent.Set();
            }
            catch (Exception e)
            {
                // Any failure to parse the whole reply re-sends the same request, even when _info
                // is null.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + e.Message);
                this._delSendReq.BeginInvoke(this._info, this._isFolder, null, null);
            }
        }

        /// <summary>
        /// Builds the StartRestoreCold action from account credentials and the machine GUID, plus,
        /// for cold storage restores, the current job id (or "-1") and the '|'-joined skip list.
        /// Errors are logged and the document built so far is returned.
        /// </summary>
        private XmlDocument xDocCreateColdStorageStartXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDocRequestXML = null;

            try
            {

                xDocRequestXML = this.xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xeAction = (XmlElement) xDocRequestXML.SelectSingleNode("OnlineApi/Action");
                if (xeAction == null)
                {
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");
                }

                XmlElement xeClientXml = xDocRequestXML.CreateElement("ClientXml");

                StringBuilder sbNewString = new StringBuilder();

                sbNewString.Append("<Root><Settings>");
                sbNewString.Append("<Action>StartRestoreCold</Action>");
                sbNewString.Append("<AccountEmail><![CDATA["+sEscapeCData(oMachineInfo.AccountEmail)+"]]></AccountEmail>");
                sbNewString.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");

                sbNewString.Append("<GUID><![CDATA["+oMachineInfo.MachineGUID+"]]></GUID>");

                if(_RestoreWorker.bIsColdStorageRestore)
                {
                    string csJobId = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                    {
                        csJobId = _coldRestoreJob;
                    }
                    sbNewString.Append("<JobID><![CDATA[" + csJobId + "]]></JobID>");

                    StringBuilder abortList = new StringBuilder();
                    // Joins ids with '|' between them, so ["11","12","13"] gives "11|12|13";
                    // comparing with the last id separates correctly because AddToAbortList keeps
                    // ids unique.
                    if (_filesToAbort.Count > 0)
                    {
                        string last = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (string fi in _filesToAbort)
                        {
                            abortList.Append(fi);
                            if (fi != last)
                            {
                                abortList.Append('|');
                            }
                        }
                    }
                    sbNewString.Append("<Skip><![CDATA[" + abortList.ToString() + "]]></Skip>");
                }


                sbNewString.Append("</Settings></Root>");

                xeClientXml.InnerXml = sbNewString.ToString();

                xeAction.AppendChild(xeClientXml);

            }
            catch (Exception e)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
            }

            return xDocRequestXML;
        }
        
        /// <summary>
        /// Builds the listing action from the current fields. When _ListfilesRequest is empty it
        /// ends the batch as complete with FilesListCompleted and returns null; an exception is
        /// logged and the document built so far is returned.
        /// </summary>
        private XmlDocument xDocCreateListFilesDownloadActionXML(Dalvonia.CommonTypes.MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDocRequestXML = null;

            try
            {

                xDocRequestXML = this.xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xeAction = (XmlElement) xDocRequestXML.SelectSingleNode("OnlineApi/Action");
                if (xeAction == null)
                {
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");
                }

                XmlElement xeClientXml = xDocRequestXML.CreateElement("ClientXml");

                StringBuilder sbNewString = new StringBuilder();

                sbNewString.Append("<Root><Settings>");
                // Cold storage uses DownloadMultipleCold except for vault restores, which use the
                // plain Download action like normal restores.
                sbNewString.Append(_RestoreWorker.bIsColdStorageRestore && !_RestoreWorker.bIsGlacierVault ?"<Action>DownloadMultipleCold</Action>" : "<Action>Download</Action>");
                sbNewString.Append("<AccountEmail><![CDATA["+sEscapeCData(oMachineInfo.AccountEmail)+"]]></AccountEmail>");
                sbNewString.Append("<AccountPassWord><![CDATA["+sEscapeCData(oMachineInfo.AccountPassWord)+"]]></AccountPassWord>");
                // Index and MarkerID select the page; both are 0 on the first request of a batch.
                sbNewString.Append("<Index><![CDATA[" + this._Index + "]]></Index>");
                sbNewString.Append("<MarkerID><![CDATA[" + this._MarkerID + "]]></MarkerID>");
                sbNewString.Append("<Limit><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? _LimitCS : _Limit).ToString() + "]]></Limit>");
                sbNewString.Append("<IsRemoteRestore><![CDATA[" + _RestoreWorker.IsRemoteRestore.ToString() + "]]></IsRemoteRestore>");
                

                //BlackBird
                if(_VersionRestore)
                {
                    sbNewString.Append("<V_Number><![CDATA[" + this._VersionNumber.ToString() + "]]></V_Number>");
                }
                // Under IsIntelli the GUID of the source machine currently being listed is sent.
                if (Settings.GetInstance().IsIntelli())
                {
                    sbNewString.Append("<SourceMachinGUID><![CDATA["+this._sourceMachineGUID+"]]></SourceMachinGUID>");
                }
                // System backups ask for tvSourceMachineGUID when it is set and otherwise the
                // local machine GUID; the destination GUID is sent only together with a restore
                // token.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    if (!string.IsNullOrEmpty(this._RestoreWorker.tvSourceMachineGUID))
                    {
                        sbNewString.Append("<GUID><![CDATA["+this._RestoreWorker.tvSourceMachineGUID+"]]></GUID>");
                    }
                    else
                    {
                        sbNewString.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                    }
                    sbNewString.Append("<TVDestMachinGUID><![CDATA[" + (!string.IsNullOrEmpty(this._RestoreWorker.tvRestoreToken) ? oMachineInfo.MachineGUID : "") + "]]></TVDestMachinGUID>");
                    sbNewString.Append("<TVRestoreToken><![CDATA["+this._RestoreWorker.tvRestoreToken+"]]></TVRestoreToken>");
                }
                else
                {
                    sbNewString.Append("<GUID><![CDATA["+oMachineInfo.MachineGUID+"]]></GUID>");
                }

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    // "-1" is sent while no job id is known; the reply's JobID then becomes the
                    // value for later pages and batches.
                    string csJobId = "-1";
                    if(!string.IsNullOrEmpty(_coldRestoreJob))
                    {
                        csJobId = _coldRestoreJob;
                    }
                    sbNewString.Append("<JobID><![CDATA["+csJobId+"]]></JobID>");

                    StringBuilder abortList = new StringBuilder();
                    if(_filesToAbort.Count > 0)
                    {
                        string last = _filesToAbort[_filesToAbort.Count - 1];
                        foreach(string fi in _filesToAbort)
                        {
                            abortList.Append(fi);
                            if(fi != last)
                            {
                                abortList.Append('|');
                            }
                        }
                    }
                    sbNewString.Append("<Skip><![CDATA["+abortList.ToString()+"]]></Skip>");
                    sbNewString.Append("<ForceResetCSJobs><![CDATA[" + ForceResetCSJobs.ToString() + "]]></ForceResetCSJobs>");
                }

                // IsFolder repeats the batch flag; each File element below carries a hash of one
                // path, not the path itself.
                sbNewString.Append("<IsFolder><![CDATA[" + isFolder.ToString() + "]]></IsFolder>");

                sbNewString.Append("<Files IsHash=\"1\">");
                if (this._ListfilesRequest == null || this._ListfilesRequest.Count == 0)
                {
                    //We are done here...
                    this._lastErrorCode = LanreNor.DalvoniaErrorCodes.FilesListCompleted;
                    this._bLastResultSuccess = true;
                    this._batchCompleteEvent.Set();
                    return null;
                }
                else
                {
                    foreach (KeyValuePair<string, bool> entry in this._ListfilesRequest)
                    {
                        if (string.IsNullOrEmpty(entry.Key))
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.NONE);
                            continue;
                        }

                        //black bird
                        if ((entry.Key.StartsWith("Cold Storage") || entry.Key.StartsWith("Storage")) && !_RestoreWorker.bIsColdStorageRestore)
                        {
                            // Entries under the "Cold Storage" or "Storage" roots are dropped
                            // outside cold storage restores.
                            continue;
                        }

                        string path = entry.Key;

                        // The source machine's IsMac flag picks the hash:
                        // HashGenerator.sComputeHashForString for Mac sources,
                        // Platform.ComputeHashEx for others.
                        bool isMac = (_sourceMachineFlags & Dalvonia.CommonTypes.MachineInfo.FlagsNumbers.IsMac) == Dalvonia.CommonTypes.MachineInfo.FlagsNumbers.IsMac;

                        // File entries are sent only on the first page of a batch; later pages
                        // carry none for them and rely on Index and MarkerID.
                        if (!entry.Value)
                        {
                            if (this._Index == 0)
                            {
                                //transform path into something like \storage\7\4\myfolderpath
                                path = path.Replace('\\', '/');

                                // Before hashing, backslashes become '/', colons are removed and,
                                // for cold storage, a leading "Cold Storage/" is stripped; for
                                // example, "C:\Data\a.txt" becomes "C/Data/a.txt".
                                path = path.Replace(":", "");

                                if (_RestoreWorker.bIsColdStorageRestore)
                                {
                                    if (path.StartsWith("Cold Storage/"))
                                    {
                                        path = path.Remove(0, "Cold Storage/".Length);
                                    }
                                }

                                sbNewString.Append("<File><![CDATA["+( isMac ? Dalvonia.HashGenerator.sComputeHashForString(path, isMac) : Dalvonia.Platform.ComputeHashEx(path))+"]]></File>");
                            }
                        }
                        else
                        {
                            // Folders are sent on every page and are normalized the same way; the
                            // cold storage root itself, named "Cold Storage" or "Storage" in any
                            // letter case, is sent as 0.
                            bool handleCS = false;
                            
                            path = path.Replace('\\', '/');

                            path = path.Replace(":", "");
                            
                            //blackbird
                            if(_RestoreWorker.bIsColdStorageRestore)
                            {
                                if (path.StartsWith("Cold Storage/"))
                                {
                                    path = path.Remove(0, "Cold Storage/".Length);
                                }
                                else if (string.Compare("Cold Storage", path, true) == 0 || string.Compare("Storage", path, true) == 0)
                                {
                                    handleCS = true;
                                }
                            }
                            //~blackbird

                            string desiredFilePath = isMac ? (Dalvonia.HashGenerator.sComputeHashForString(path, isMac)).ToString()
                                                            : (Dalvonia.Platform.ComputeHashEx(path)).ToString();
                            sbNewString.Append("<File><![CDATA[" + ((handleCS) ? (0).ToString() : desiredFilePath) + "]]></File>");
                        }

                    }
                }


                sbNewString.Append("</Files>");


                sbNewString.Append("</Settings></Root>");

                // Assigning InnerXml parses the string, so it must be well-formed XML; a parse
                // error is logged by the catch below.
                xeClientXml.InnerXml = sbNewString.ToString();

                xeAction.AppendChild(xeClientXml);

            }
            catch (Exception e)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.ERROR, GenieLog.LogActionType.UNKNOWN);
            }
            return xDocRequestXML;
        }

        /// <summary>
        /// Always accepts; this handler applies no policy check.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
}
