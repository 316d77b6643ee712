/*
 * Pages through a remote file listing for one machine and removes from a snapshot of locally
 * cached record hashes each file the server already holds at the same or a newer state.
 * GetFilesList sends the first request and polls a reset event. Meanwhile the manager's completion
 * callback parses each response, prunes the shared _filesRef list and re-sends with a raised
 * _Index until the server reports no more files. Errors and parse exceptions store _failure and
 * set the event, so the waiting caller throws them. VerifyDone follows GetFilesList and hands the
 * remaining hashes to eventVerifyComplete.
 */
namespace Dalvonia.DeleteFix
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Xml;
    using Dalvonia.CommonTypes;

    internal class Verify : OnlineHandlerBase
    {
        /// <summary>
        /// Batch counter sent as Index. It is reset to 0 for each listing and raised by one each
        /// time the server says more files remain.
        /// </summary>
        private long _Index;
        /// <summary>
        /// Sent unchanged as Limit with every request.
        /// </summary>
        private const long _Limit = 1000;

        private MachineInfo _info;

        /// <summary>
        /// Starts as every key of the cached DB records; whatever survives the listing is what
        /// VerifyDone reports.
        /// </summary>
        private List<ulong> _filesRef;
        private delegate void SendRequestDel(MachineInfo info);
        private bool isColdStorage;
        /// <summary>
        /// Set on completion, on a server or manager error, or on a parse exception; a malformed
        /// Files node re-sends the request instead of setting it.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;

        private Settings thisSettings;

        /// <summary>
        /// Cleared at the start of each listing; non-null after the wait means the listing failed.
        /// </summary>
        private Exception _failure;

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        public event VerifyComplete eventVerifyComplete; 

        public Verify()
        {
            // The keys are copied under the dictionary's lock, so later pruning works on a
            // separate list rather than on the shared cache.
            lock (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords)
            {
                _filesRef = new List<ulong>(CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.Keys);
            }
            oDalvoniaManager.MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            oDalvoniaManager.ErrorOccurred += oDalvoniaManager_ErrorOccurred;
            // Lets the response handler re-issue the request asynchronously through BeginInvoke
            // instead of calling it on the callback's thread.
            _delSendReq += vSendOnlineHandlerRequest;
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Settings are fetched again on every request, so a value passed in earlier through
            // SetSettings is replaced here.
            SetSettings(Settings.GetInstance());

            oDalvoniaManager.vPrepareActions(new[]
            {xDocCreateSettingsXMLforOMCall(thisSettings, false, false),
            xDocCreateListFilesViewsActionXML(oMachineInfo)
            }, true);
        }

        private event SendRequestDel _delSendReq;

        /// <summary>
        /// Blocks the caller until the whole paged listing finishes; passing Instant as false
        /// selects cold storage in the request.
        /// </summary>
        public void GetFilesList(MachineInfo Info, bool Instant)
        {
            _info = Info;
            _Index = 0;
            isColdStorage = !(Instant);
            _failure = null;
            _batchCompleteEvent.Reset();
            vSendOnlineHandlerRequest(Info);
            // Polls every 500 ms with no timeout, so a response that never arrives, or one that
            // keeps being re-sent as malformed, keeps this loop waiting.
            while (!_batchCompleteEvent.WaitOne(0))
            {
                Thread.Sleep(500);
            }
            // Raises the error event and then throws, keeping the stored exception as the inner
            // exception.
            if (_failure != null)
            {
                OnlineHandlerErrorEvent(LanreNor.DalvoniaErrorCodes.RequestFailed, _failure.Message);
                throw new InvalidOperationException("Listing files failed: " + _failure.Message, _failure);
            }
        }

        public void VerifyDone()
        {
            // Reports the hashes left in _filesRef: cached records with no matching remote file, a
            // newer local date, or the same date with another size.
            eventVerifyComplete(LanreNor.DalvoniaErrorCodes.Success, _filesRef);
        }

        private void oDalvoniaManager_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode,
            string errorMessage)
        {
            // With _info set a listing is under way, so the error goes to the waiting caller;
            // before any listing it goes straight to the error event.
            if (_info != null)
            {
                _failure = new Exception(errorCode + ": " + errorMessage);
                _batchCompleteEvent.Set();
            }
            else OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sMetaActionResult);

                var nErrorCode = doc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                // Any non-zero code fails the listing, and a missing ErrorCode node counts as
                // success. A non-numeric code throws into the catch below and also fails it.
                if (nErrorCode != null && Convert.ToInt32(nErrorCode.InnerText) != 0)
                {
                    if (_info != null)
                    {
                        _failure = new Exception("Server returned error code " + nErrorCode.InnerText);
                        _batchCompleteEvent.Set();
                    }
                    return;
                }

                var filesnode = doc.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (filesnode == null || filesnode.Attributes == null)
                {
                    CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    // Re-sends the same page, since _Index is left unchanged.
                    if (_info != null) _delSendReq.BeginInvoke(_info, null, null);
                    return;
                }

                bool isThereMore = false;
                // A missing IsThereMore, Path, O_Size or M_date attribute makes GetNamedItem
                // return null, so Value throws here or below and the whole listing fails through
                // the catch.
                isThereMore = Convert.ToBoolean(filesnode.Attributes.GetNamedItem("IsThereMore").Value);

                var files = filesnode.SelectNodes("File");
                if (files == null)
                {
                    CoreStaticMembers.ologger.LogError(
                        "Failed getting files node list, possible xml malformation");
                    if (_info != null) _delSendReq.BeginInvoke(_info, null, null);
                    return;
                }

                foreach (XmlNode file in files)
                {
                    if (file.Attributes != null)
                    {
                        var path = file.Attributes.GetNamedItem("Path").Value;
                        if (string.IsNullOrEmpty(path))
                        {
                            CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + path,
                                GenieLog.LogActionStatus.Error, GenieLog.LogActionType.FileUpload);
                            CoreStaticMembers.ologger.LogToFile("Skipping file: " + path,
                                GenieLog.LogActionStatus.Error, GenieLog.LogActionType.FileUpload);
                            continue;
                        }
                        // Collapses doubled slashes, e.g. "a//b" becomes "a/b".
                        path = path.Replace("//", "/");

                        path = VerifyRestoreRequirements.GetLocalPathFromRemotePath(path);
                        var pathHash = Platform.ComputeHashEx(path);

                        // verify same size and date
                        var remSize = Convert.ToUInt64(file.Attributes.GetNamedItem("O_Size").Value);
                        var remDt = Convert.ToInt64(file.Attributes.GetNamedItem("M_date").Value);
                        // A date of zero or less maps to DateTime.MaxValue, so a matching local
                        // record compares as older and is removed unless its own date is also
                        // MaxValue.
                        DateTime remModDate = DateTime.MaxValue;
                        // FromFileTimeUtc reads the value as a Windows file time: 100-nanosecond
                        // ticks since 1601 UTC.
                        if (remDt > 0)
                            remModDate = DateTime.FromFileTimeUtc(remDt);

                        // Only hashes still in the snapshot are compared; a hash already removed
                        // by an earlier page is skipped.
                        if (_filesRef.Contains(pathHash))
                        {
                            try
                            {
                                var local = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[pathHash];
                                // A newer remote date removes the hash. Equal dates remove it only
                                // when the sizes match too. A newer local date keeps it.
                                if (local.m_ModDate < remModDate)
                                {
                                    // local file is older
                                    _filesRef.Remove(pathHash);
                                    continue;
                                }
                                if (local.m_ModDate == remModDate)
                                {
                                    if (local.m_llSize == (long) remSize)
                                    {
                                        // only remove if size and date are identical
                                        _filesRef.Remove(pathHash);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                //can't find item
                            }
                        }
                    }
                    else
                    {
                        CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                        continue;
                    }
                } // foreach

                // More pages are requested only while a listing is under way; otherwise the event
                // ends the wait.
                if (isThereMore && _info != null)
                {
                    _Index++;
                    _delSendReq.BeginInvoke(_info, null, null);
                }
                else _batchCompleteEvent.Set();

            }
            catch (Exception en)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation",
                    GenieLog.LogActionStatus.Error, GenieLog.LogActionType.NotSpecified);
                CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult,
                    GenieLog.LogActionStatus.Error, GenieLog.LogActionType.NotSpecified);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + en.Message);

                // Any exception, including one from a missing attribute, ends the listing as a
                // failure instead of re-sending.
                _failure = en;
                _batchCompleteEvent.Set();
                return;
            }
        }

        /// <summary>
        /// Builds the MetaFunction request: a header document whose Action node receives a
        /// ClientXml element holding the ListAllFiles settings for this machine and page.
        /// </summary>
        private XmlDocument xDocCreateListFilesViewsActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xMasterDoc = null;
            try
            {
                xMasterDoc = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xNodeAction = (XmlElement)xMasterDoc.SelectSingleNode("OnlineApi/Action");

                if (xNodeAction == null)
                {
                    throw new Exception("No Action tag in master XML");
                }

                XmlElement xNodeClientData = xMasterDoc.CreateElement("ClientXml");

                var clientXml = new System.Text.StringBuilder();

                clientXml.Append("<Root><Settings>");

                clientXml.Append("<Action>ListAllFiles</Action>");
                // Email and password pass through sEscapeCData before being wrapped in CDATA,
                // while the GUID is wrapped as it is.
                clientXml.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                clientXml.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                clientXml.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // Reads isColdStorage and _Index as they stand, so GetFilesList must set them
                // before the request is built.
                clientXml.Append("<IsColdStorage><![CDATA[" + (isColdStorage ? "True" : "False") + "]]></IsColdStorage>");
                clientXml.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                clientXml.Append("<Limit><![CDATA[" + _Limit + "]]></Limit>");

                clientXml.Append("</Settings></Root>");

                // Assigning InnerXml parses the built string, so text that breaks the markup
                // throws here and is logged and rethrown below.
                xNodeClientData.InnerXml = clientXml.ToString();
                xNodeAction.AppendChild(xNodeClientData);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("ListFiles --- sCreateListMachinesActionXML Exception ::: " + e.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.NotSpecified);
                throw;
            }

            return xMasterDoc;
        }

        /// <summary>
        /// Signature of eventVerifyComplete; items is the list of hashes still in _filesRef.
        /// </summary>
        public delegate void VerifyComplete(LanreNor.DalvoniaErrorCodes code, List<ulong> items);
    }
}
