/*
 * Asks the server which files of a cold-storage restore job are ready, and records each returned
 * file against the restore worker so it can be downloaded. After SetSettings and SetWorker, the
 * two-argument vSendOnlineHandlerRequest subscribes to the shared manager's events and queues a
 * ListCompletedCold request, which also carries the file IDs received in the previous reply. The
 * completion handler parses the reply's File nodes and updates the matching restore items,
 * including per-chunk ranges for partial downloads. It sorts their keys into success and failed
 * sets that callers read through GetSuccessKeys, GetFailedKeys and GetFailedCount. IsThereMore and
 * IsAnyDataReceived tell the caller whether to poll again, and errors are stored for GetLastError
 * rather than raised as events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using GenieLog;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.BackupManager;
using Xceed.Zip;

#region Dalvonia.CoreManager
namespace Dalvonia
{
    #region Handlers
    public class ColdStorageListCompleteHandler : OnlineHandlerBase
    {
        /// <summary>
        /// Carries the success and failed keys, the unknown-fails count and the more-batches flag,
        /// the same values the getters below return.
        /// </summary>
        public delegate void ColdStorageListCompleteDelegate
            (DalvoniaErrorCodes code, List<ulong> SuccessKeys, List<ulong> FailedKeys, ulong nUnknownFailsCount, Boolean isThereMore);
        public event ColdStorageListCompleteDelegate eventCSListFilesComplete;

        public delegate void ColdStorageListErrorDelegate
            (DalvoniaErrorCodes code);
        public event ColdStorageListErrorDelegate eventDownloadListFilesError;

        public override event OnlineHandlerBase.OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerBase.OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerBase.OnlineHandlerError OnlineHandlerErrorEvent;

        private delegate void SendRequestDel(MachineInfo info);
        private event SendRequestDel _delSendReq;

        /// <summary>
        /// Keys are flat file hashes, or chunk IDs for ranged files. The values are always 0, so
        /// the dictionaries act as sets, and a key seen twice is stored once.
        /// </summary>
        private Dictionary<ulong, int> _successKeys; 
        private Dictionary<ulong, int> _failedKeys; 
        /// <summary>
        /// Counts only files whose Path is empty after cleanup; every other failure goes into
        /// _failedKeys instead.
        /// </summary>
        private ulong _nFailedCount;

        /// <summary>
        /// Starts true and is set back to true on each send. Only an IsThereMore attribute in a
        /// reply can turn it false.
        /// </summary>
        private bool _bIsThereMore = true;

        /// <summary>
        /// Indicates whether the last response contained any files
        /// </summary>
        public Boolean IsAnyDataReceived { get; set; }

        private DalvoniaErrorCodes _LastError;
        /// <summary>
        /// Maps the cold job ID to the file IDs from the last reply. It is cleared at the start of
        /// each reply and sent in the next request's FileIDs element.
        /// </summary>
        private Dictionary<string, List<int>> _ReceivedIDs = new Dictionary<string, List<int>>();
        private string _coldJobId = "";
        
        private Settings thisSettings;
        private RestoreWorkers _worker;      //an obj carrying all the list of files needed to restore
        
        /// <summary>
        /// IsAnyDataReceived starts false, so it reads false until a reply containing File nodes
        /// arrives.
        /// </summary>
        public ColdStorageListCompleteHandler()
        {
            _delSendReq += this.vSendOnlineHandlerRequest;
            this._successKeys = new Dictionary<ulong, int>();
            this._failedKeys = new Dictionary<ulong, int>();
            this._nFailedCount = 0;
            this._LastError = DalvoniaErrorCodes.ERR_NONE;

            IsAnyDataReceived = false;
        }

        public void SetSettings(Settings settings)
        {
            this.thisSettings = settings;
        }

        public void SetWorker(RestoreWorkers worker)
        {
            this._worker = worker;
        }

        /// <summary>
        /// The key sets and the count persist across replies until this is called, so a caller that
        /// polls several batches accumulates keys from all of them.
        /// </summary>
        public void ResetCounts()
        {
            this._successKeys.Clear();
            this._failedKeys.Clear();
            this._nFailedCount = 0;
        }
         
        /// <summary>
        /// Returns a new list, so later replies and ResetCounts do not change what the caller
        /// holds.
        /// </summary>
        public List<ulong> GetSuccessKeys()
        {
            return new List<ulong>(this._successKeys.Keys);
        }

        public List<ulong> GetFailedKeys()
        {
            return new List<ulong>(this._failedKeys.Keys);
        }
        public ulong GetFailedCount()
        {
            return this._nFailedCount;
        }

        public DalvoniaErrorCodes GetLastError()
        {
            return this._LastError;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; the next reply clears and refills it.
        /// </summary>
        public Dictionary<string, List<int>> GetLastCSIDs()
        {
            return this._ReceivedIDs;
        }

        public Boolean IsThereMore()
        {
            return this._bIsThereMore;
        }

        /// <summary>
        /// Copies the outer dictionary, so a later Clear leaves the caller's dictionary intact. The
        /// inner lists are still shared with the caller.
        /// </summary>
        public void SetLastReceivedIDs(Dictionary<string, List<int>> lastrecieved)
        {
            this._ReceivedIDs = new Dictionary<string, List<int>>(lastrecieved);
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            
        }

        /// <summary>
        /// Unlike the abort handler, this method lets precondition failures throw to the caller.
        /// </summary>
        public void vSendOnlineHandlerRequest(MachineInfo oMachineInfo, String ColdJobID)
        {
            if (this.thisSettings == null)
            {
                throw new Exception("Invalid settings specified");
            }

            if (this._worker == null)
            {
                throw new Exception("No Worker is specified");
            }

            if (string.IsNullOrEmpty(ColdJobID))
            {
                throw new Exception("No JobID specified");
            }

            // Reset here so that a reply without a Files node, or without attributes on it, is
            // read as more batches may follow.
            this._bIsThereMore = true;//by default
            this._coldJobId = ColdJobID;

            oDalvoniaManager.MetaFunctionCompleteEvent -= this.oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred -= this.oDalvoniaManager_ErrorOccurred;

            oDalvoniaManager.MetaFunctionCompleteEvent += this.oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += this.oDalvoniaManager_ErrorOccurred;
            
            // The action document reads _coldJobId and _ReceivedIDs, so both must be current
            // before this call. The IDs from the previous reply are what get sent.
            oDalvoniaManager.vPrepareActions(new XmlDocument[] {
                this.xDocCreateSettingsXMLforOMCall(this.thisSettings, false, false),
                this.xDocCreateColdStorageListCompleteActionXML(oMachineInfo) }, true);      
          }
        
        /// <summary>
        /// Only stores the code, so callers must poll GetLastError. A later successful reply does
        /// not clear it.
        /// </summary>
        private void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this._LastError = errorCode;
        }

        private void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            CoreStaticMembers.ologger.LogToFile("received cold storage complete response");
            // Reset before parsing, so a failed or empty reply reports no data and no received
            // IDs.
            this.IsAnyDataReceived = false;
            this._ReceivedIDs.Clear();

            try
            {
                XmlDocument oDoc = new XmlDocument();
                oDoc.LoadXml(sMetaActionResult);

                //Check error
                DalvoniaErrorCodes resCode = DalvoniaErrorCodes.ERR_NONE;
                XmlNode resError = oDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                // A missing ErrorCode node counts as success. Any parsed value other than ERR_NONE
                // is stored as the last error, and the reply's files are ignored.
                if (resError != null)
                {
                    resCode = (DalvoniaErrorCodes)Convert.ToInt32(resError.InnerText);
                    if (resCode != DalvoniaErrorCodes.ERR_NONE)
                    {
                        this.oDalvoniaManager_ErrorOccurred(resCode, "Error List CS");
                        return;
                    }
                }

                //Get restore items (chunks or files), pass it back
                XmlNode xConfig = oDoc.SelectSingleNode("/OnlineApi/Response/Message/Files");

                if (xConfig != null)
                {
                    if (xConfig.Attributes != null)
                    {
                        // Any value other than "true", compared without regard to case, means no
                        // more batches follow. If the Files node has attributes but no IsThereMore
                        // attribute, GetNamedItem returns null, the access throws, and the outer
                        // catch handles it.
                        this._bIsThereMore = xConfig.Attributes.GetNamedItem("IsThereMore").Value.ToLower() == "true" ? true : false;
                    }
                }

                XmlNodeList fileNodes = xConfig != null ? xConfig.SelectNodes("File") : null;

                if (fileNodes != null)
                {
                    if (fileNodes.Count > 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Received new batch of ready files");
                        this.IsAnyDataReceived = true;
                    }

                    // Each node has its own try, so a bad File node is logged and skipped without
                    // stopping the rest of the batch.
                    foreach (XmlNode node in fileNodes)
                    {
                        try
                        {
                            string sFilePath = node.Attributes != null ? node.Attributes.GetNamedItem("Path").Value : "";
                            // Doubled slashes are collapsed and a leading NETWORK prefix is
                            // stripped before hashing. For example, "NETWORK//srv/a" becomes
                            // "NETWORK/srv/a" and then "/srv/a".
                            sFilePath = sFilePath.Replace("//", "/");
                            if (sFilePath.StartsWith("NETWORK"))
                            {
                                sFilePath = sFilePath.Remove(0, "NETWORK".Length);
                            }

                            if (string.IsNullOrEmpty(sFilePath))
                            {
                                CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                this._nFailedCount++;
                                continue;
                            }

                            CoreStaticMembers.ologger.LogToFile("###### " + sFilePath + " ############");

                            //Skip current iteration if true
                            bool bSkip = false;
                            bool bUpdateReadyStatus = true;
                            bool bSkipDeleted = false;
                            bool bIsExists = false;

                            // Flag is required. If it is missing, the lookup throws and the
                            // per-node catch skips the node.
                            FileFlags.FlagsNumbers flagNumber = (FileFlags.FlagsNumbers)Convert.ToInt64(node.Attributes.GetNamedItem("Flag").Value);

                            //If the file is deleted, restore deleted flag is off AND not version restore
                            if ((flagNumber & FileFlags.FlagsNumbers.Deleted) == FileFlags.FlagsNumbers.Deleted && !this._worker.bRestoreDeletedFiles && !this._worker.IsVersionRestore)
                            {
                                //We'll add the file to return list, but no need to do anything else
                                bSkipDeleted = true;
                            }

                            string testcsid = string.Empty;
                            testcsid = node.Attributes != null ? node.Attributes.GetNamedItem("Status").Value : "";

                            // Status "2" marks the file failed. Status "3" marks a file the server
                            // reports as not in cold storage: it is treated as present, needs no
                            // URL, and later gets FakeComplete. Any other value keeps the
                            // defaults.
                            if (testcsid == "2") //failed
                            {
                                CoreStaticMembers.ologger.LogToFile("Failed status from server for file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                bUpdateReadyStatus = false;
                                
                            }
                            else if (testcsid == "3")//non-cold storage
                            {
                                bIsExists = true;
                                bUpdateReadyStatus = true;

                            }

                            string sDownloadUrl = string.Empty;
                            sDownloadUrl = node.Attributes != null ? node.Attributes.GetNamedItem("URL").Value : "";
                            // A missing URL fails the file unless status "3" has already marked it
                            // present.
                            if (string.IsNullOrEmpty(sDownloadUrl) && !bIsExists)
                            {
                                CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                bUpdateReadyStatus = false;
                            }

                            string sFileId = string.Empty;
                            sFileId = node.Attributes != null ? node.Attributes.GetNamedItem("ID").Value : "";
                            // Without an ID, the file is neither recorded as received nor given a
                            // CSFileID, and bSkip keeps it out of both key sets.
                            if (string.IsNullOrEmpty(sFileId))
                            {
                                CoreStaticMembers.ologger.LogToFile("No ID specified for file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                CoreStaticMembers.ologger.LogToFile("Skipping file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                bSkip = true;
                            }
                            else
                            {
                                //collect the IDs received
                                CoreStaticMembers.ologger.LogToFile(string.Format("Adding FILEID {0} to received dict", sFileId));

                                // IDs of deleted files that are skipped are still recorded here,
                                // so the next request reports them even though nothing is restored
                                // for them.
                                if (!this._ReceivedIDs.ContainsKey(this._coldJobId))
                                {
                                    CoreStaticMembers.ologger.LogToFile("First record in new _ReceivedIDs batches, creating JobID: " + this._coldJobId);
                                    this._ReceivedIDs[this._coldJobId] = new List<int>() { Convert.ToInt32(sFileId) };
                                }
                                else
                                {
                                    CoreStaticMembers.ologger.LogToFile(string.Format("Adding FILEID {0} to job id {1}", sFileId, this._coldJobId));
                                    this._ReceivedIDs[this._coldJobId].Add(Convert.ToInt32(sFileId));
                                }

                                if (bSkipDeleted)
                                {
                                    continue;
                                }
                            }

                            // A missing range attribute leaves 0, and an End of 0 later means the
                            // whole file.
                            ulong nStartRange = 0;
                            ulong nEndRange = 0;

                            try
                            {
                                string sStartRange = node.Attributes != null ? node.Attributes.GetNamedItem("Start").Value : "";
                                if (string.IsNullOrEmpty(sStartRange))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No Start range specified for file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                    //Default wiil be zero
                                }
                                else
                                {
                                    nStartRange = Convert.ToUInt64(sStartRange);
                                }

                                string sEndRange = node.Attributes != null ? node.Attributes.GetNamedItem("End").Value : "";
                                if (string.IsNullOrEmpty(sEndRange))
                                {
                                    CoreStaticMembers.ologger.LogToFile("No End range specified for file: " + sFilePath, LogActionStatus.Fail, LogActionType.Other);
                                    //Default wiil be zero
                                }
                                else
                                {
                                    nEndRange = Convert.ToUInt64(sEndRange);
                                }

                                // An inverted range is only logged; processing goes on with the
                                // given values.
                                if (nStartRange >= nEndRange && nEndRange != 0)
                                {
                                    CoreStaticMembers.ologger.LogError("Specified ranges for file are invalid: " + sFilePath);
                                    CoreStaticMembers.ologger.LogError(string.Format("Start range: {0}\t End Range: {1}", nStartRange, nEndRange));
                                }
                            }
                            catch (Exception ex)
                            {
                                // A non-numeric Start or End marks the file failed, but it is
                                // still matched and recorded.
                                CoreStaticMembers.ologger.LogException("Failed reading a required info for file: " + sFilePath);
                                CoreStaticMembers.ologger.LogException("File will be skipped");
                                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                                bUpdateReadyStatus = false;
                                
                            }

                           if(!bSkip)
                           {
                                //The flat hash will be the file id
                                bool bBlockLevel = (flagNumber & FileFlags.FlagsNumbers.BlockLevel) == FileFlags.FlagsNumbers.BlockLevel;
                                bool bBlockSource = (flagNumber & FileFlags.FlagsNumbers.BlockSource) == FileFlags.FlagsNumbers.BlockSource;
                                ulong nFlatFileHash = 0; 

                                // Plain files and block-source files are keyed by the hash of
                                // their path. Other block-level files are keyed by the hash of the
                                // decimal text of ComputeHashEx of the path.
                                if (!bBlockLevel || bBlockSource)
                                {
                                    nFlatFileHash = Platform.ComputeHash(sFilePath);
                                }
                                else
                                {
                                    //Back from receiving block level backed up files
                                    nFlatFileHash = Platform.ComputeHash(Platform.ComputeHashEx(sFilePath).ToString());
                                }

                                //Look for the file in the current restore dictionary
                                RestoreFileInfoItem itemInRestoreList = this._worker.GetItemInRestoreListByID(nFlatFileHash);

                                //!!Not found, which is weird, but let's do nothing about this. coz we can't do much.
                                //Maybe the status just update the local database
                                if (itemInRestoreList.FileSizeFlat == 0)
                                {
                                    // An item with a flat size of 0 is treated as not found, and
                                    // the node is dropped without touching either key set.
                                    continue;
                                }

                                bool bIsInRestoreList = itemInRestoreList != null;
                                bool bSkipAdd = false;

                                if (bIsInRestoreList)
                                {
                                    // The item takes this reply's URL and file ID. Status "3" sets
                                    // FakeComplete and forces success, even if the URL check
                                    // failed.
                                    itemInRestoreList.DownloadURL = sDownloadUrl;
                                    itemInRestoreList.CSFileID = Convert.ToUInt64(sFileId);
                                    itemInRestoreList.FakeComplete = bIsExists;
                                    if (bIsExists)
                                    {
                                        bUpdateReadyStatus = true;
                                    }

                                    //Check if we're having a Ranged file, but the file is failed in restore
                                    if (itemInRestoreList.IsRangedFile && this._worker.IsItemRestoreFinished(nFlatFileHash))
                                    {
                                        // For a ranged file the worker already counts as finished,
                                        // this chunk goes into neither key set.
                                        CoreStaticMembers.ologger.LogError(string.Format("File: {0} has already failed restore, we'll skip this chunk", itemInRestoreList.FilePath));
                                        bSkipAdd = true;
                                    }
                                }

                                if (!bSkipAdd)
                                {
                                    if (bIsInRestoreList)
                                    {
                                        //Default chunkID, if we didnot have ranged file, we will check the flat file hash
                                        ulong nNewChunkID = 0;

                                        //There will be file paths if we have ranged info or not
                                        //To make sure the file is not being requested before
                                        if (!string.IsNullOrEmpty(itemInRestoreList.FilePath))
                                        {
                                            // A chunk is ranged when End is set and the range
                                            // either stops before the last compressed byte, or
                                            // starts after byte 0 and ends at or before it. For a
                                            // 1000-byte compressed file, 0–499 and 500–999 are
                                            // chunks, while 0–999 or an End of 0 means the whole
                                            // file.
                                            if (nEndRange != 0 && (nEndRange < itemInRestoreList.FileSizeCompressed - 1 || (nEndRange <= itemInRestoreList.FileSizeCompressed - 1 && nStartRange > 0)))
                                            {
                                                itemInRestoreList.IsRangedFile = true;
                                                RestoreChunkInfo itemInChunkInfo = new RestoreChunkInfo();
                                                itemInChunkInfo.RangeStart = nStartRange;
                                                itemInChunkInfo.RangeEnd = nEndRange;
                                                itemInChunkInfo.IsFinished = false;
                                                itemInChunkInfo.DownloadURL = sDownloadUrl;
                                                // The chunk ID is a hash of the flat hash and both
                                                // bounds joined as decimal text; hash 42 with range
                                                // 0–499 gives "420499". The same file and range
                                                // therefore always map to the same chunk ID.
                                                nNewChunkID = Platform.ComputeHash(string.Format("{0}{1}{2}", nFlatFileHash, nStartRange, nEndRange));

                                                //It will be a ranged file, so let's insert into the files DB, if not already exists
                                                itemInRestoreList.AddOrUpdateChunkInfo(nNewChunkID, itemInChunkInfo);

                                                //Add the chunk also to the chunkINfo database, for it to be verified later or not
                                                this._worker.InsertChunkItemInDB(nFlatFileHash, nNewChunkID, itemInChunkInfo);

                                                //Add the chunk to the chunks dictionary
                                                this._worker.AddChunkReference(nNewChunkID, nFlatFileHash);

                                                CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} has a range download", sFilePath));
                                                CoreStaticMembers.ologger.LogToFile(string.Format("Range Start: {0} >>> Range End: {1}", itemInChunkInfo.RangeStart, itemInChunkInfo.RangeEnd));
                                            }
                                            else
                                            {
                                                // A file that was ranged in an earlier batch but now
                                                // arrives without a range is failed. Its key falls
                                                // back to the flat hash.
                                                if (itemInRestoreList.IsRangedFile)
                                                {
                                                    //The file was given a range before and now no range info !!error
                                                    CoreStaticMembers.ologger.LogError("Error downloading file: " + sFilePath);
                                                    CoreStaticMembers.ologger.LogError("The file was previously given a range download and then got removed");
                                                    bUpdateReadyStatus = false;
                                                    nNewChunkID = nFlatFileHash;
                                                }
                                            }

                                            //Always add to the restore list
                                            this._worker.AddOrUpdateItemInRestoreList(nFlatFileHash, itemInRestoreList, true);
                                        }
                                        else
                                        {
                                            //Which is crazy
                                            CoreStaticMembers.ologger.LogError("File not found in restore list");
                                            // Items with an empty FilePath go into neither key
                                            // set.
                                            CoreStaticMembers.ologger.LogError("File: " + sFilePath);
                                            CoreStaticMembers.ologger.LogError("##### Skipping file #####");
                                            //No need to add it to the list, we can't recover !!
                                            continue;
                                        }

                                        // Ranged files are reported by chunk ID so each chunk is
                                        // tracked separately, while other files are reported once
                                        // by flat hash. In the fallback branch above, nNewChunkID
                                        // equals the flat hash, so both choices agree.
                                        ulong nListKey = itemInRestoreList.IsRangedFile ? nNewChunkID : nFlatFileHash;

                                        // The two sets never remove keys from each other. A key
                                        // that later arrives with the other outcome therefore sits
                                        // in both.
                                        if (bUpdateReadyStatus)
                                        {
                                            this._successKeys[nListKey] = 0;
                                        }
                                        else
                                        {
                                            this._failedKeys[nListKey] = 0;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", LogActionStatus.Fail, LogActionType.Exception);
                            CoreStaticMembers.ologger.LogToFile("Returned node: " + node.ToString(), LogActionStatus.Fail, LogActionType.Exception);
                            CoreStaticMembers.ologger.LogException(ex.Message, ex);
                           //catch specific node exception; move to next node
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures that affect the whole reply reach here, and they are stored as
                // ERR_SERVER_4xx.
                CoreStaticMembers.ologger.LogException("Failed parsing completed cold storage response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                this.oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes.ERR_SERVER_4xx, "Failed parsing completed cold storage response");
            }
        }

    #region Xml Build Functions

        /// <summary>
        /// Builds the ListCompletedCold action. Unlike the abort builder, a failure here is logged
        /// and null is returned instead of rethrown.
        /// </summary>
        private XmlDocument xDocCreateColdStorageListCompleteActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument oDoc = null;
            try
            {
                string sActionGuid = Guid.NewGuid().ToString();

                oDoc = this.xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement actionNode = (XmlElement)oDoc.SelectSingleNode("OnlineApi/Action");

                XmlElement clientXmlNode = oDoc.CreateElement("ClientXml");

                StringBuilder sXml = new StringBuilder();
                sXml.Append("<Root><Settings>");

                sXml.Append("<Action>ListCompletedCold</Action>");
                sXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sXml.Append("<JobID><![CDATA[" + this._coldJobId + "]]></JobID>");

                //Create the string of IDs

                StringBuilder sFileIDs = new StringBuilder();
                
                foreach (KeyValuePair<string, List<int>> kvp in this._ReceivedIDs)
                {
                    List<int> lstIds = new List<int>();

                    if (this._ReceivedIDs.TryGetValue(this._coldJobId.ToString(), out lstIds))
                    {
                        if (lstIds != null && lstIds.Count > 0)
                        {
                            foreach (int itemid in lstIds)
                            {
                                // Each ID stored under the current job ID is appended, with "|"
                                // before all but the first; IDs 12, 15 and 20 give "12|15|20". An
                                // empty dictionary leaves the FileIDs element empty.
                                sFileIDs.Append(sFileIDs.Length == 0 ? itemid.ToString() : "|" + itemid.ToString());
                            }
                        }
                    }
                }

                sXml.Append("<FileIDs><![CDATA[" + sFileIDs.ToString() + "]]></FileIDs>");

                sXml.Append("</Settings></Root>");
                // Assigning InnerXml parses the built string, and a parse failure ends in the
                // catch below.
                clientXmlNode.InnerXml = sXml.ToString();

                if (actionNode != null)
                {
                    actionNode.AppendChild(clientXmlNode);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: "
                    + ex.Message, LogActionStatus.Fail, LogActionType.Exception);
                oDoc = null;
            }

            return oDoc;
        }
        #endregion

        /// <summary>
        /// Accepts any policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }
    }
        #endregion
}
#endregion
