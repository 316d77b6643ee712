/*
 * Runs background scans of a machine's data categories and tracks how many scans are still
 * outstanding. A Start overload launches one thread per category, or a single thread for a
 * requested type. Each thread gets its path sets from a DalvoniaDataManager, or builds them from a
 * path list, and hands them to SearchDataDirectory, which drives the one shared Scanner and raises
 * _actionComplete when the scan ends. The _counter field is raised before threads start and
 * lowered as scans finish, fail or are aborted, so IsAllScanersCompleted can report when it
 * reaches zero. The constructor loads filter rules and UpdateAutoExclude adds exclusion rules,
 * which every later scan applies, so both belong before Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZetaLongPaths;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// All scan threads started here share the single Scanner held in dataSelectionScaner, so
    /// concurrent category scans report through the same event handlers and the same cached
    /// database records.
    /// </summary>
    public class DataSelectionScanerManager
    {
        /// <summary>
        /// Per-category scan threads: othread is Desktop, othread1 Picture, othread2 Music,
        /// othread3 Video, othread4 financial and tax, othread5 Office, othread6 Books, othread7
        /// Bookmarks, othread8 Documents, othread9 Email, othread10 the files-and-folders list and
        /// othread11 cold storage. Each field holds only the most recent thread started for its
        /// type, and starting that type again overwrites the reference.
        /// </summary>
        Thread othread = null;
        Thread othread1 = null;
        Thread othread2 = null;
        Thread othread3 = null;
        Thread othread4 = null;
        Thread othread5 = null;
        Thread othread6 = null;
        Thread othread7 = null;
        Thread othread8 = null;
        Thread othread9 = null;
        Thread othread10 = null;
        Thread othread11 = null;
        /// <summary>
        /// Thread for the OCR path scan started by Start(DataSelectionType.OCR); only the
        /// parameterless Stop aborts it.
        /// </summary>
        Thread othreadOCR = null;
        /// <summary>
        /// One thread per CSS_SYNC category, chosen by the DalvoniaData value passed to Start.
        /// Unlike the fields above, Start aborts a still-running thread here before replacing it,
        /// so only one sync scan per category runs through these fields.
        /// </summary>
        Thread othreadCSSDesktop = null;
        Thread othreadCSSDocs = null;
        Thread othreadCSSMail = null;
        Thread othreadCSSOffice = null;
        Thread othreadCSSPictures = null;
        Thread othreadCSSMusic = null;
        Thread othreadCSSVideos = null;
        Thread othreadCSSBooks = null;
        Thread othreadCSSBookmarks = null;
        Thread othreadCSSFinc = null;
        /// <summary>
        /// Number of scans still outstanding. The Start methods raise it before any thread runs.
        /// SearchDataDirectory, the null-list branches of the DoScan methods, AbortScan and the
        /// default switch branches lower it with Interlocked calls. Stop resets it to zero, and
        /// IsAllScanersCompleted reads it as the completion signal.
        /// </summary>
        int _counter = 0;
        /// <summary>
        /// Raised with a parameter dictionary whose "DataType" key names the finished scan, either
        /// from SearchDataDirectory or from the null-list branches; completions forwarded from the
        /// Scanner carry the Scanner's own dictionary. The event is invoked directly, so a handler
        /// has to be attached before scans start.
        /// </summary>
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;
        /// <summary>
        /// Carries only progress forwarded from the Scanner, with the code forced to Success; this
        /// class reports no progress of its own.
        /// </summary>
        public event SharedEvents.ActionProgressDelegate _actionProgress;
        private Scanner dataSelectionScaner;
        /// <summary>
        /// Settings singleton read when options are built; some lines below call
        /// Settings.GetInstance() again instead of using this field.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();
        private Dictionary<string, long> _SizeFilter = new Dictionary<string, long>();
        /// <summary>
        /// Global rules applied to every scan: UpdateFilters and UpdateAutoExclude append to this
        /// list and SearchDataDirectory passes it to each ScanOptions. Nothing here clears it, so
        /// loading again adds duplicate rules. Because the scan threads read it, changes belong
        /// before Start.
        /// </summary>
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();
        /// <summary>
        /// Supplies the per-category lists of ZDataObj path sets through GetDataObject.
        /// </summary>
        private DalvoniaDataManager _dalvoniaDataMan = new DalvoniaDataManager();

        /// <summary>
        /// isSSColdStorage is written to a static Scanner property, so it applies to every Scanner,
        /// not only the one created here. UpdateFilters runs first, and a malformed filters file or
        /// attribute makes it throw out of the constructor.
        /// </summary>
        public DataSelectionScanerManager(bool isSSColdStorage)
        {
            UpdateFilters();
            dataSelectionScaner = new Scanner();
            // BLExts is filled from the settings' GetForcedBlockLevelExts list before any scan can
            // use the Scanner.
            dataSelectionScaner.BLExts = _settingsObj.GetForcedBlockLevelExts();
            Scanner.IsSSColdStorage = isSSColdStorage;
            // The versioning manager may not exist yet when this object is built; if it is null,
            // the cache stays unset until ForceSetDB is called.
            if(CoreStaticMembers.oVersioningManager != null)
            {
                dataSelectionScaner.m_dicCachedDBRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            }
            // Scanner errors go to an empty handler and are dropped, while completion and progress
            // are relayed to this class's events.
            dataSelectionScaner._actionError += new SharedEvents.ActionErrorDelegate(dataSelectionScaner__actionError);
            dataSelectionScaner._actionComplete += new SharedEvents.ActionCompeleteDelegate(dataSelectionScaner__actionComplete);
            dataSelectionScaner._actionProgress += new SharedEvents.ActionProgressDelegate(dataSelectionScaner__actionProgress);
        }

        /// <summary>
        /// True only when _counter is exactly zero. Example: after the batch Start the counter is
        /// 10; once seven category threads have finished it is 3, so this returns false. Any other
        /// nonzero value, including a negative one, also gives false.
        /// </summary>
        public bool IsAllScanersCompleted()
        {
            if (_counter == 0) return true;
            else return false;
        }

        /// <summary>
        /// Aborts every thread this class has started and treats all work as finished. The counter
        /// is zeroed before the aborts and AbortScan is not used here, so the aborted threads do
        /// not lower it. SearchDataDirectory also skips its decrement when it catches
        /// ThreadAbortException.
        /// </summary>
        public void Stop()
        {
            _counter = 0;
            if (othread != null)
                othread.Abort();

            if (othread1 != null)
                othread1.Abort();

            if (othread2 != null)
                othread2.Abort();

            if (othread3 != null)
                othread3.Abort();

            if (othread4 != null)
                othread4.Abort();

            if (othread5 != null)
                othread5.Abort();

            if (othread6 != null)
                othread6.Abort();

            if (othread7 != null)
                othread7.Abort();

            if (othread8 != null)
                othread8.Abort();

            if (othread9 != null)
                othread9.Abort();

            if (othread10 != null)
                othread10.Abort();

            if (othread11 != null)
                othread11.Abort();

            if (othreadOCR != null)
                othreadOCR.Abort();

            // The CSS_SYNC threads are aborted here as well; the per-type Stop below does not
            // reach them.
            if (othreadCSSBookmarks != null)
                othreadCSSBookmarks.Abort();
            if (othreadCSSBooks != null)
                othreadCSSBooks.Abort();
            if (othreadCSSDesktop != null)
                othreadCSSDesktop.Abort();
            if (othreadCSSDocs != null)
                othreadCSSDocs.Abort();
            if (othreadCSSFinc != null)
                othreadCSSFinc.Abort();
            if (othreadCSSMail != null)
                othreadCSSMail.Abort();
            if (othreadCSSMusic != null)
                othreadCSSMusic.Abort();
            if (othreadCSSOffice != null)
                othreadCSSOffice.Abort();
            if (othreadCSSPictures != null)
                othreadCSSPictures.Abort();
            if (othreadCSSVideos != null)
                othreadCSSVideos.Abort();
        }

        /// <summary>
        /// Aborts only the thread for the given category through AbortScan, which lowers _counter
        /// if that thread was still running. Only othread through othread11 are matched. OCR and
        /// CSS_SYNC threads keep running, and a type with no started thread does nothing.
        /// </summary>
        public void Stop(DataSelectionType DataType)
        {
            if (othread != null && DataType == DataSelectionType.DESKTOP)
            {
                AbortScan(othread);
            }

            if (othread1 != null && DataType == DataSelectionType.PICTURE)
            {
                AbortScan(othread1);
            }

            if (othread2 != null && DataType == DataSelectionType.MUSIC)
            {
                AbortScan(othread2);
            }

            if (othread3 != null && DataType == DataSelectionType.VIDEO)
            {
                AbortScan(othread3);
            }

            if (othread4 != null && DataType == DataSelectionType.FINCANDTAX)
            {
                AbortScan(othread4);
            }

            if (othread5 != null && DataType == DataSelectionType.OFFICE)
            {
                AbortScan(othread5);
            }

            if (othread6 != null && DataType == DataSelectionType.BOOKS)
            {
                AbortScan(othread6);
            }

            if (othread7 != null && DataType == DataSelectionType.BOOKMARKS)
            {
                AbortScan(othread7);
            }

            if (othread8 != null && DataType == DataSelectionType.DOCUMENTS)
            {
                AbortScan(othread8);
            }

            if (othread9 != null && DataType == DataSelectionType.EMAIL)
            {
                AbortScan(othread9);
            }

            if (othread10 != null && DataType == DataSelectionType.FILES_FOLDERS)
            {
                AbortScan(othread10);
            }

            // COLD_SS maps to the thread from Start(DataSelectionType.COLD_SS); cold-storage scans
            // run inline by a CSS_SYNC thread are not affected.
            if (othread11 != null && DataType == DataSelectionType.COLD_SS)
            {
                AbortScan(othread11);
            }
        }


        /// <summary>
        /// Repeats the constructor's cache assignment so the Scanner picks up m_dicCachedDBRecords
        /// from a versioning manager created after this object. Nothing changes while that manager
        /// is still null.
        /// </summary>
        public void ForceSetDB()
        {
            if (CoreStaticMembers.oVersioningManager != null)
            {
                dataSelectionScaner.m_dicCachedDBRecords = CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            }
        }
        /// <summary>
        /// Launches the ten fixed-category scans at once; FILES_FOLDERS, COLD_SS, OCR and CSS_SYNC
        /// need the other overload.
        /// </summary>
        public void Start()
        {
            // Scanner.InitFilesList is static and is called only by this overload, before any
            // thread runs.
            Scanner.InitFilesList();
            // The counter is raised by 10, one for each thread below, before any thread starts.
            // This way a fast thread cannot decrement first and let IsAllScanersCompleted report
            // true early.
            Interlocked.Add(ref _counter, 10);
            // The category scan methods ignore their argument; this dictionary is passed only
            // because ParameterizedThreadStart takes one.
            Dictionary<string, string> param = new Dictionary<string, string>();

            othread = new Thread(new ParameterizedThreadStart(DoScanDesktop));
            othread.Start(param);

            othread1 = new Thread(new ParameterizedThreadStart(DoScanPhotos));
            othread1.Start(param);

            othread2 = new Thread(new ParameterizedThreadStart(DoScanMusic));
            othread2.Start(param);

            othread3 = new Thread(new ParameterizedThreadStart(DoScanVideos));
            othread3.Start(param);

            othread4 = new Thread(new ParameterizedThreadStart(DoScanFinancial));
            othread4.Start(param);

            othread5 = new Thread(new ParameterizedThreadStart(DoScanOffice));
            othread5.Start(param);

            othread6 = new Thread(new ParameterizedThreadStart(DoScanBooks));
            othread6.Start(param);

            othread7 = new Thread(new ParameterizedThreadStart(DoScanBookmarks));
            othread7.Start(param);

            othread8 = new Thread(new ParameterizedThreadStart(DoScanDocuments));
            othread8.Start(param);

            othread9 = new Thread(new ParameterizedThreadStart(DoScanMail));
            othread9.Start(param);
        } // End Start() //

        /// <summary>
        /// Starts one scan of the requested type. FilesFoldersList is the path list for
        /// FILES_FOLDERS, COLD_SS and OCR and is passed on to CSS_SYNC scans. CSSSdataType picks
        /// the category for CSS_SYNC and is ignored otherwise.
        /// </summary>
        public void Start(DataSelectionType DataType, List<string> FilesFoldersList = null, DalvoniaDataManager.DalvoniaData CSSSdataType = DalvoniaDataManager.DalvoniaData.Data_None)
        {
            // Raised once up front for the single scan below; branches that start nothing take it
            // back in their default cases.
            Interlocked.Increment(ref _counter);
            Dictionary<string, object> param = new Dictionary<string, object>();
            switch (DataType)
            {
                case DataSelectionType.DESKTOP:
                    othread = new Thread(new ParameterizedThreadStart(DoScanDesktop));
                    othread.Start(param);
                    break;

                case DataSelectionType.PICTURE:
                    othread1 = new Thread(new ParameterizedThreadStart(DoScanPhotos));
                    othread1.Start(param);
                    break;

                case DataSelectionType.MUSIC:
                    othread2 = new Thread(new ParameterizedThreadStart(DoScanMusic));
                    othread2.Start(param);
                    break;

                case DataSelectionType.VIDEO:
                    othread3 = new Thread(new ParameterizedThreadStart(DoScanVideos));
                    othread3.Start(param);
                    break;

                case DataSelectionType.FINCANDTAX:
                    othread4 = new Thread(new ParameterizedThreadStart(DoScanFinancial));
                    othread4.Start(param);
                    break;

                case DataSelectionType.OFFICE:
                    othread5 = new Thread(new ParameterizedThreadStart(DoScanOffice));
                    othread5.Start(param);
                    break;

                case DataSelectionType.BOOKS:
                    othread6 = new Thread(new ParameterizedThreadStart(DoScanBooks));
                    othread6.Start(param);
                    break;

                case DataSelectionType.BOOKMARKS:
                    othread7 = new Thread(new ParameterizedThreadStart(DoScanBookmarks));
                    othread7.Start(param);
                    break;

                case DataSelectionType.DOCUMENTS:
                    othread8 = new Thread(new ParameterizedThreadStart(DoScanDocuments));
                    othread8.Start(param);
                    break;

                case DataSelectionType.EMAIL:
                    othread9 = new Thread(new ParameterizedThreadStart(DoScanMail));
                    othread9.Start(param);
                    break;

                case DataSelectionType.FILES_FOLDERS:
                    othread10 = new Thread(new ParameterizedThreadStart(DoScanFilesFolders));
                    // DoScanFilesFolders reads the list under the key "FilesFoldersList". A null
                    // list is allowed and ends that scan at once with a completion event.
                    param.Add("FilesFoldersList", FilesFoldersList);
                    othread10.Start(param);
                    break;

                // Each sync category first aborts its previous thread if that thread is alive.
                // AbortScan lowers the counter for the old scan, so together with the increment
                // above the count matches the one new thread.
                case DataSelectionType.CSS_SYNC:
                    switch (CSSSdataType)
                    {
                        case DalvoniaDataManager.DalvoniaData.Desktop:
                            if (othreadCSSDesktop != null)
                                AbortScan(othreadCSSDesktop);
                            // The lambda captures this call's CSSSdataType and FilesFoldersList,
                            // so the thread scans the category chosen here even if Start is called
                            // again before the thread runs.
                            othreadCSSDesktop = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSDesktop.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Documents:
                            if (othreadCSSDocs != null)
                                AbortScan(othreadCSSDocs);
                            othreadCSSDocs = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSDocs.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Email:
                            if (othreadCSSMail != null)
                                AbortScan(othreadCSSMail);
                            othreadCSSMail = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSMail.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Office:
                            if (othreadCSSOffice != null)
                                AbortScan(othreadCSSOffice);
                            othreadCSSOffice = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSOffice.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Pictures:
                            if (othreadCSSPictures != null)
                                AbortScan(othreadCSSPictures);
                            othreadCSSPictures = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSPictures.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Music:
                            if (othreadCSSMusic != null)
                                AbortScan(othreadCSSMusic);
                            othreadCSSMusic = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSMusic.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Videos:
                            if (othreadCSSVideos != null)
                                AbortScan(othreadCSSVideos);
                            othreadCSSVideos = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSVideos.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Books:
                            if (othreadCSSBooks != null)
                                AbortScan(othreadCSSBooks);
                            othreadCSSBooks = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSBooks.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.Bookmarks:
                            if (othreadCSSBookmarks != null)
                                AbortScan(othreadCSSBookmarks);
                            othreadCSSBookmarks = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSBookmarks.Start();
                            break;
                        case DalvoniaDataManager.DalvoniaData.FinancialAndTax:
                            if (othreadCSSFinc != null)
                                AbortScan(othreadCSSFinc);
                            othreadCSSFinc = new Thread(() => DoScanColdSS(CSSSdataType, FilesFoldersList));
                            othreadCSSFinc.Start();
                            break;
                        // DalvoniaData values without a thread field here, such as Data_None,
                        // start nothing, so the earlier increment is taken back.
                        default:
                            Interlocked.Decrement(ref _counter);
                            break;
                    }
                    break;
                // Unlike the sync categories, an earlier cold-storage thread is not aborted; the
                // field is pointed at the new thread and the old one keeps running.
                case DataSelectionType.COLD_SS:

                     
                     othread11 = null;
                     othread11 = new Thread(new ParameterizedThreadStart(DoScanColdStorage));
                     // DoScanColdStorage looks the list up with the indexer under
                     // "ColdStorageList", so the key must match exactly or that lookup throws.
                     param.Add("ColdStorageList", FilesFoldersList);
                     othread11.Start(param);

                    break;

                // As with COLD_SS, a running OCR thread is not aborted before the field is
                // replaced.
                case DataSelectionType.OCR:

                    othreadOCR = null;
                    othreadOCR = new Thread(new ParameterizedThreadStart(DoScanOCR));
                    // Key read by DoScanOCR; a null list there ends the scan at once with a
                    // completion event.
                    param.Add("OCRList", FilesFoldersList);
                    othreadOCR.Start(param);

                    break;

                // Types with no case here, such as NULL, start no thread, so the increment is
                // taken back.
                default:
                    Interlocked.Decrement(ref _counter);
                    break;
            }
        }//End Start(DataSelectionType)//

        /// <summary>
        /// Runs on a CSS_SYNC thread and scans every category whose flag bits are all present in
        /// dataType. Each scan goes through SearchDataDirectory with COLD_SS as the scan type and
        /// the category carried in coldSSType. Each category sits in its own try block, so a
        /// failure in one is logged and the rest still run. Every SearchDataDirectory call lowers
        /// _counter once, so the number of matching flags decides how many decrements follow the
        /// single increment in Start. The size totals add up across all categories of one call.
        /// </summary>
        void DoScanColdSS(DalvoniaDataManager.DalvoniaData dataType, List<string> FilesFoldersList = null)
        {
            try
            {
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                // No culture is set on this thread before these scans, unlike the other DoScan
                // methods.
                try
                {
                    // (flag & dataType) == flag is true when dataType contains every bit of flag,
                    // so a combined value selects several categories in one call.
                    if ((DalvoniaDataManager.DalvoniaData.Bookmarks & dataType) == DalvoniaDataManager.DalvoniaData.Bookmarks)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Bookmarks);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.BOOKMARKS);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Bookmarks");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.Books & dataType) == DalvoniaDataManager.DalvoniaData.Books)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Books);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.BOOKS);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Books");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }

                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.Desktop & dataType) == DalvoniaDataManager.DalvoniaData.Desktop)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Desktop);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.DESKTOP);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Desktop");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.Documents & dataType) == DalvoniaDataManager.DalvoniaData.Documents)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Documents);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.DOCUMENTS);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Documents");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.Email & dataType) == DalvoniaDataManager.DalvoniaData.Email)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Email);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.EMAIL);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Email");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.FinancialAndTax & dataType) == DalvoniaDataManager.DalvoniaData.FinancialAndTax)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.FinancialAndTax);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.FINCANDTAX);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Financial");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    // Misc has no category type of its own and passes FILES_FOLDERS as coldSSType;
                    // iPhone below does the same.
                    if ((DalvoniaDataManager.DalvoniaData.Misc & dataType) == DalvoniaDataManager.DalvoniaData.Misc)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Misc);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.FILES_FOLDERS);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Misc");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.Music & dataType) == DalvoniaDataManager.DalvoniaData.Music)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Music);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.MUSIC);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Music");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.Office & dataType) == DalvoniaDataManager.DalvoniaData.Office)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Office);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.OFFICE);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Office");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.Pictures & dataType) == DalvoniaDataManager.DalvoniaData.Pictures)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Pictures);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.PICTURE);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Photos");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.Videos & dataType) == DalvoniaDataManager.DalvoniaData.Videos)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Videos);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.VIDEO);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Videos");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    if ((DalvoniaDataManager.DalvoniaData.iPhone & dataType) == DalvoniaDataManager.DalvoniaData.iPhone)
                    {
                        List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.iPhone);
                        SearchDataDirectory(dataObj, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.FILES_FOLDERS);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS iPhone");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
                try
                {
                    // Cold-storage paths are scanned either when the ColdStorage flag is set or
                    // when dataType is None and a non-empty path list was given.
                    if ((DalvoniaDataManager.DalvoniaData.ColdStorage & dataType) == DalvoniaDataManager.DalvoniaData.ColdStorage || (dataType == DalvoniaDataManager.DalvoniaData.None && FilesFoldersList != null && FilesFoldersList.Count > 0))
                    {
                        Dictionary<string, object> param = new Dictionary<string, object>();
                        param.Add("ColdStorageList", FilesFoldersList);
                        // DoScanColdStorage runs synchronously on this same thread. It either
                        // makes its own SearchDataDirectory call or takes its null-list branch,
                        // and either way lowers _counter once more.
                        DoScanColdStorage(param);
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while scanning CS files");
                    CoreStaticMembers.ologger.LogException("Message: ", e);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Scans the Desktop category and reports under DESKTOP; the argument is unused. The
        /// category scans that follow differ only in the DalvoniaData value fetched and the
        /// DataSelectionType passed on.
        /// </summary>
        void DoScanDesktop(object _param)
        {
            try
            {
                // new CultureInfo("") is the invariant culture, so culture-sensitive formatting
                // and comparison on this scan thread do not depend on the user's locale.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                // If GetDataObject returns null, SearchDataDirectory throws and reports completion
                // through its own catch.
                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Desktop);
                SearchDataDirectory(dataObj, DataSelectionType.DESKTOP, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Pictures category, reported as PICTURE.
        /// </summary>
        void DoScanPhotos(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Pictures);
                SearchDataDirectory(dataObj, DataSelectionType.PICTURE, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Music category, reported as MUSIC.
        /// </summary>
        void DoScanMusic(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Music);
                SearchDataDirectory(dataObj, DataSelectionType.MUSIC, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Videos category, reported as VIDEO.
        /// </summary>
        void DoScanVideos(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Videos);
                SearchDataDirectory(dataObj, DataSelectionType.VIDEO, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// FinancialAndTax category, reported as FINCANDTAX.
        /// </summary>
        void DoScanFinancial(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.FinancialAndTax);
                SearchDataDirectory(dataObj, DataSelectionType.FINCANDTAX, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Office category, reported as OFFICE.
        /// </summary>
        void DoScanOffice(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Office);
                SearchDataDirectory(dataObj, DataSelectionType.OFFICE, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Books category, reported as BOOKS.
        /// </summary>
        void DoScanBooks(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Books);
                SearchDataDirectory(dataObj, DataSelectionType.BOOKS, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Bookmarks category, reported as BOOKMARKS.
        /// </summary>
        void DoScanBookmarks(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Bookmarks);
                SearchDataDirectory(dataObj, DataSelectionType.BOOKMARKS, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Documents category, reported as DOCUMENTS.
        /// </summary>
        void DoScanDocuments(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Documents);
                SearchDataDirectory(dataObj, DataSelectionType.DOCUMENTS, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Email category, reported as EMAIL.
        /// </summary>
        void DoScanMail(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> dataObj = _dalvoniaDataMan.GetDataObject(DalvoniaDataManager.DalvoniaData.Email);
                SearchDataDirectory(dataObj, DataSelectionType.EMAIL, ref dataSelectionSizeInBytes, ref realSize);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Scans an explicit list of files and folders that Start passes under "FilesFoldersList".
        /// All paths go into one ZDataObj, and a single SearchDataDirectory call scans them under
        /// FILES_FOLDERS.
        /// </summary>
        void DoScanFilesFolders(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                List<string> FilesFoldersList = new List<string>();


                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDataObjs = new List<DalvoniaDataManager.ZDataObj>();
                Dictionary<string, object> _param1 = (Dictionary<string, object>)_param;
                DalvoniaDataManager.ZDataObj zDataObj = new DalvoniaDataManager.ZDataObj();
                List<DalvoniaDataManager.ZDataObj.ZPath> zpaths = new List<DalvoniaDataManager.ZDataObj.ZPath>();
                if (_param1["FilesFoldersList"] != null)
                {
                    foreach (string localPath in (List<string>)_param1["FilesFoldersList"])
                    {
                        DalvoniaDataManager.ZDataObj.ZPath zpath = new DalvoniaDataManager.ZDataObj.ZPath();
                        {
                            // The stored path is the form returned by GetWindowsLongPathName,
                            // while the attribute lookup below still uses the path as given.
                            zpath.stPath = LanreNor.PathHelper.GetWindowsLongPathName(localPath);
                            ZetaLongPaths.Native.FileAttributes attr;
                            // Any failure to read attributes, such as a path that no longer
                            // exists, drops that entry without logging; the rest of the list is
                            // still scanned.
                            try
                            {
                                attr = ZlpIOHelper.GetFileAttributes(localPath);
                            }
                            catch
                            {
                                continue;//File not exist
                            }
                            // The Directory bit alone decides the type, and any other attribute
                            // value is treated as a file. Example: a folder with Directory and
                            // ReadOnly set becomes Folder, and a plain archived file becomes File.
                            if ((attr & ZetaLongPaths.Native.FileAttributes.Directory) == ZetaLongPaths.Native.FileAttributes.Directory)
                                zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder;
                            else
                            {
                                ZlpDirectoryInfo fileParentDirectory = new ZlpDirectoryInfo(localPath);
                                zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.File;
                            }
                            // Set for files too; SearchDataDirectory reads it only for folder
                            // entries.
                            zpath.bIncludeSub = true;
                            zpaths.Add(zpath);
                        }
                    }

                    // Even when no path survived, DataPaths is just empty and the call below still
                    // ends with a completion event.
                    zDataObj.DataPaths = zpaths;
                    _zDataObjs.Add(zDataObj);
                    SearchDataDirectory(_zDataObjs, DataSelectionType.FILES_FOLDERS, ref dataSelectionSizeInBytes, ref realSize);
                }
                else
                {
                    // A null list starts no scan, so the counter and the completion event are
                    // handled here instead, with DataType set to FILES_FOLDERS.
                    Interlocked.Decrement(ref _counter);
                    Dictionary<string, string> param = new Dictionary<string, string>();
                    param["DataType"] = DataSelectionType.FILES_FOLDERS.ToString();
                    _actionComplete(DalvoniaErrorCodes.Success, param);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Cold-storage counterpart of DoScanFilesFolders with the same path handling. The list
        /// comes under "ColdStorageList", and both the scan type and coldSSType are COLD_SS. It
        /// runs on its own thread from Start(COLD_SS) or inline from DoScanColdSS.
        /// </summary>
        void DoScanColdStorage(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                List<string> FilesFoldersList = new List<string>();


                long dataSelectionSizeInBytes = 0;

                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDataObjs = new List<DalvoniaDataManager.ZDataObj>();
                Dictionary<string, object> _param1 = (Dictionary<string, object>)_param;
                DalvoniaDataManager.ZDataObj zDataObj = new DalvoniaDataManager.ZDataObj();
                List<DalvoniaDataManager.ZDataObj.ZPath> zpaths = new List<DalvoniaDataManager.ZDataObj.ZPath>();
                if (_param1["ColdStorageList"] != null)
                {
                    foreach (string localPath in (List<string>)_param1["ColdStorageList"])
                    {
                        DalvoniaDataManager.ZDataObj.ZPath zpath = new DalvoniaDataManager.ZDataObj.ZPath();
                        {
                            zpath.stPath = LanreNor.PathHelper.GetWindowsLongPathName(localPath);
                            ZetaLongPaths.Native.FileAttributes attr;
                            try
                            {
                                attr = ZlpIOHelper.GetFileAttributes(localPath);
                            }
                            catch
                            {
                                continue;//File not exist
                            }
                            if ((attr & ZetaLongPaths.Native.FileAttributes.Directory) == ZetaLongPaths.Native.FileAttributes.Directory)
                                zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder;
                            else
                            {
                                ZlpDirectoryInfo fileParentDirectory = new ZlpDirectoryInfo(localPath);
                                zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.File;
                            }
                            zpath.bIncludeSub = true;
                            zpaths.Add(zpath);
                        }
                    }

                    zDataObj.DataPaths = zpaths;
                    _zDataObjs.Add(zDataObj);
                    // The category scans in DoScanColdSS pass the same COLD_SS scan type and
                    // differ from this call only in coldSSType.
                    SearchDataDirectory(_zDataObjs, DataSelectionType.COLD_SS, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.COLD_SS);
                }
                else
                {
                    // A null list completes immediately, reported as COLD_SS.
                    Interlocked.Decrement(ref _counter);
                    Dictionary<string, string> param = new Dictionary<string, string>();
                    param["DataType"] = DataSelectionType.COLD_SS.ToString();
                    _actionComplete(DalvoniaErrorCodes.Success, param);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        /// <summary>
        /// Collects OCR candidates from the list under "OCRList". It scans them under
        /// DataSelectionType.OCR with an include mask built from the online settings'
        /// OCRExtensions.
        /// </summary>
        void DoScanOCR(object _param)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
                
                long dataSelectionSizeInBytes = 0;
                long realSize = 0;

                List<DalvoniaDataManager.ZDataObj> _zDataObjs = new List<DalvoniaDataManager.ZDataObj>();
                Dictionary<string, object> _param1 = (Dictionary<string, object>)_param;
                DalvoniaDataManager.ZDataObj zDataObj = new DalvoniaDataManager.ZDataObj();
                List<DalvoniaDataManager.ZDataObj.ZPath> zpaths = new List<DalvoniaDataManager.ZDataObj.ZPath>();
                if (_param1["OCRList"] != null)
                {
                    foreach (string localPath in (List<string>)_param1["OCRList"])
                    {
                        DalvoniaDataManager.ZDataObj.ZPath zpath = new DalvoniaDataManager.ZDataObj.ZPath();
                        {
                            zpath.stPath = LanreNor.PathHelper.GetWindowsLongPathName(localPath);
                            ZetaLongPaths.Native.FileAttributes attr;
                            try
                            {
                                attr = ZlpIOHelper.GetFileAttributes(localPath);
                            }
                            catch
                            {
                                continue;//File not exist
                            }
                            // Only folders get bIncludeSub here; file entries keep the ZPath
                            // default, which SearchDataDirectory ignores for files anyway.
                            if ((attr & ZetaLongPaths.Native.FileAttributes.Directory) == ZetaLongPaths.Native.FileAttributes.Directory)
                            {
                                zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.Folder;
                                zpath.bIncludeSub = true;
                            }
                            else
                            {
                                ZlpDirectoryInfo fileParentDirectory = new ZlpDirectoryInfo(localPath);
                                zpath.type = DalvoniaDataManager.ZDataObj.ZPath.PathType.File;
                            }
                            zpaths.Add(zpath);
                        }
                    }
                    // The extensions are joined with semicolons into one include mask; for
                    // example, a list holding pdf and png gives "pdf;png". SearchDataDirectory
                    // turns an ExtIncluded mask into include filters, so only files matching those
                    // extensions are considered.
                    zDataObj.Mask = new DalvoniaDataManager.ZDataObj.ZMask { type = DalvoniaDataManager.ZDataObj.ZMask.MaskType.ExtIncluded, stMask = String.Join(";",Settings.GetInstance()._OnlineSettings.OCRExtensions.ToArray())};
                    zDataObj.DataPaths = zpaths;
                    _zDataObjs.Add(zDataObj);
                    SearchDataDirectory(_zDataObjs, DataSelectionType.OCR, ref dataSelectionSizeInBytes, ref realSize, DataSelectionType.OCR);
                }
                else
                {
                    // A null list completes immediately, reported as OCR.
                    Interlocked.Decrement(ref _counter);
                    Dictionary<string, string> param = new Dictionary<string, string>();
                    param["DataType"] = DataSelectionType.OCR.ToString();
                    _actionComplete(DalvoniaErrorCodes.Success, param);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
        }

        #region Private Methods

        /// <summary>
        /// Aborts the thread and lowers _counter only while the thread is alive. A finished thread
        /// has already decremented in SearchDataDirectory, so it is not counted twice.
        /// SearchDataDirectory's catch skips its own decrement for ThreadAbortException for the
        /// same reason.
        /// </summary>
        private void AbortScan(Thread scanThread)
        {
            if (scanThread.IsAlive)
            {
                scanThread.Abort();
                Interlocked.Decrement(ref _counter);
            }
        }

        /// <summary>
        /// Relays Scanner progress with the code replaced by Success; the Scanner's own code is
        /// discarded.
        /// </summary>
        void dataSelectionScaner__actionProgress(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            _actionProgress(DalvoniaErrorCodes.Success, param);
        }

        /// <summary>
        /// Relays Scanner completion with the code replaced by Success; _counter is not touched
        /// here.
        /// </summary>
        void dataSelectionScaner__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            _actionComplete(DalvoniaErrorCodes.Success, param);
        }

        /// <summary>
        /// Scanner errors end here; nothing is logged or raised.
        /// </summary>
        void dataSelectionScaner__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
        }

        /// <summary>
        /// Scans each ZDataObj in zDataobjs and raises one completion for the whole call. For every
        /// object it builds fresh ScanOptions from the object's mask, the current settings and the
        /// global rule list, then walks its paths. File entries go to the Scanner's
        /// CheckFileInclusion and folder entries to SearchDirectory, both adding into size,
        /// realSize and per-object file and folder counts. coldSSType defaults to NULL and is
        /// passed to the Scanner unchanged.
        /// </summary>
        private void SearchDataDirectory(List<DalvoniaDataManager.ZDataObj> zDataobjs, DataSelectionType DataType, ref long size, ref long realSize, DataSelectionType coldSSType = DataSelectionType.NULL)
        {
            // Records that _counter was already lowered, so an exception thrown afterwards, for
            // instance by a completion handler, does not lower it again.
            bool scanCounted = false;
            try
            {
                // A null list becomes an exception so the catch below reports the scan as finished
                // and keeps the counter balanced.
                if (zDataobjs == null)
                {
                    throw new Exception("zDataObjs is null");
                }

                foreach (var zDataobj in zDataobjs)
                {
                    // Null entries are logged and skipped, and the remaining objects are still
                    // scanned.
                    if (zDataobj == null)
                    {
                        CoreStaticMembers.ologger.LogError("A data object was null for type: " + DataType.ToString());
                        continue;
                    }

                    // Options are rebuilt for each object, so settings or global rules changed
                    // between objects take effect on the next one.
                    Scanner.ScanOptions options = new Scanner.ScanOptions();
                    // An ExtIncluded mask becomes the include filter; any other mask type is
                    // applied as the exclude filter.
                    if (zDataobj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.ExtIncluded)
                        options.CreateFileFilters(zDataobj.Mask.stMask, null);
                    else
                        options.CreateFileFilters(null, zDataobj.Mask.stMask);
                    // Hidden files are skipped unless the configuration allows them, and junctions
                    // are followed unless DontFollowJunctions is set.
                    options.m_bSkipHidden = !_settingsObj._Configurations.AllowHiddenFiles;
                    options.m_bAllowNonLocalDrives = _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup;
                    options.m_Invariant = Settings.GetInstance().IsIntelli();
                    options._PlanMaximumFileSize = _settingsObj._OnlineSettings.MaximumFileSize;
                    options.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;
                    
                    // The same global rule list is handed to every options instance, followed by
                    // OCR extension rules when IntelligentAndOCR reports true.
                    options.AddGlobalRules(_autoExcludeAndFiltersPaths);
                    if (_settingsObj._OnlineSettings.IntelligentAndOCR())
                        options.AddOCRRules(_settingsObj._OnlineSettings.OCRExtensions);

                    // File and folder totals restart for each object. size and realSize keep
                    // adding up across objects and, through ref, into the caller's totals.
                    int _TotalFilesNo = 0;
                    int _TotalFoldersNo = 0;

                    foreach (DalvoniaDataManager.ZDataObj.ZPath zPath in zDataobj.DataPaths)
                    {
                        if (zPath.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.File)
                            dataSelectionScaner.CheckFileInclusion(DataType, zPath.stPath, ref size, ref realSize, ref _TotalFilesNo, ref _TotalFoldersNo, options, coldSSType);
                        else
                        {
                            ZlpDirectoryInfo iRootDirectory = new ZlpDirectoryInfo(zPath.stPath);
                            // m_bIncludeSub is set on the shared options before each folder, so
                            // every folder entry uses its own setting.
                            options.m_bIncludeSub = zPath.bIncludeSub;
                            dataSelectionScaner.SearchDirectory(DataType, iRootDirectory, ref size, ref realSize, ref _TotalFilesNo, ref _TotalFoldersNo, options, 0, false, coldSSType);
                        }
                    }
                }
                // Reached only after every object has been scanned; the counter drops by one per
                // call, whatever the number of objects or paths.
                Interlocked.Decrement(ref _counter);
                scanCounted = true;
                Dictionary<string, string> param = new Dictionary<string, string>();
                param["DataType"] = DataType.ToString();
                // DataType here is the scan type, so all category scans from DoScanColdSS report
                // COLD_SS.
                _actionComplete(DalvoniaErrorCodes.Success, param);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Exception while scanning data: " + DataType.ToString());
                CoreStaticMembers.ologger.LogException("Message: ", ex);
                // A ThreadAbortException means AbortScan or Stop has already adjusted the counter,
                // so only other failures lower it and raise completion here. The runtime rethrows
                // ThreadAbortException at the end of this catch, so an aborted thread still ends.
                if (!scanCounted && !(ex is ThreadAbortException))
                {
                    Interlocked.Decrement(ref _counter);
                    Dictionary<string, string> param = new Dictionary<string, string>();
                    param["DataType"] = DataType.ToString();
                    _actionComplete(DalvoniaErrorCodes.Success, param);
                }
            }
        } // End SearchDataDirectory(Function) //

        /// <summary>
        /// Appends exclusion rules only when auto-exclude is enabled. The rules come from the main
        /// XML, the optional extra XML, the hybrid backup folder and the parent of the cache
        /// folder. A missing main file, a missing path or type attribute, or a malformed number
        /// there throws out of this method, and nothing is cleared first.
        /// </summary>
        public void UpdateAutoExclude()
        {
            if (_settingsObj._Configurations.EnableAutoExclude)
            {
                XmlDocument avaxmlDoc = new XmlDocument();
                // The main file is loaded without an existence check; only the extra file below is
                // checked.
                avaxmlDoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                // Each Data/Item node with a non-empty path becomes one rule.
                foreach (XmlNode node in avaxmlDoc.SelectNodes("Data/Item"))
                {
                    Scanner.GlobalRuleObj item = new Scanner.GlobalRuleObj();
                    // A missing path attribute throws here, and an empty value skips the item.
                    string value = node.Attributes["path"].Value.ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        item.Path = value;
                        // type "1" is a folder and reads includeSub, where only "1" means true;
                        // every other type gets no subfolder inclusion.
                        if (node.Attributes["type"].Value.ToString() == "1")//Folder
                        {
                            item.IncludeSubDir = (Convert.ToInt32(node.Attributes["includeSub"].Value.ToString()) == 1) ? true : false;
                        }
                        else
                        {
                            item.IncludeSubDir = false;
                        }
                        // Only type 0 is a file rule, and any other integer becomes a folder rule.
                        // Example: type="2" gives a Folder rule with IncludeSubDir false, because
                        // the includeSub branch above matched only "1". A non-numeric type throws.
                        item.RuleType = Convert.ToInt32(node.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.File : Scanner.ExcludeRule.Folder;
                        try
                        {
                            // The mask is applied with false for the flag that UpdateFilters fills
                            // from isRegEx. Mask errors are swallowed, so the rule is still added
                            // without a mask.
                            if (node.Attributes["mask"] != null && !String.IsNullOrEmpty(node.Attributes["mask"].Value.ToString()))
                                item.UpdateMask(node.Attributes["mask"].Value.ToString(), false);
                        }
                        catch { }
                        _autoExcludeAndFiltersPaths.Add(item);
                    }
                }
                // The extra file is optional and is parsed the same way except for includeSub.
                if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    avaxmlDoc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                    foreach (XmlNode node in avaxmlDoc.SelectNodes("Data/Item"))
                    {
                        Scanner.GlobalRuleObj item = new Scanner.GlobalRuleObj();
                        string value = node.Attributes["path"].Value.ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            item.Path = value;
                            if (node.Attributes["type"].Value.ToString() == "1")//Folder
                            {
                                try
                                {
                                    // Here a missing or unparsable includeSub falls back to
                                    // including subfolders, whereas the same input in the main
                                    // file throws.
                                    item.IncludeSubDir = (Convert.ToInt32(node.Attributes["includeSub"].Value.ToString()) == 1) ? true : false;
                                }
                                catch (Exception)
                                {
                                    item.IncludeSubDir = true;
                                }
                            }
                            else
                            {
                                item.IncludeSubDir = false;
                            }
                            item.RuleType = Convert.ToInt32(node.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.File : Scanner.ExcludeRule.Folder;
                            try
                            {
                                if (node.Attributes["mask"] != null && !String.IsNullOrEmpty(node.Attributes["mask"].Value.ToString()))
                                    item.UpdateMask(node.Attributes["mask"].Value.ToString(), false);
                            }
                            catch { }
                            _autoExcludeAndFiltersPaths.Add(item);
                        }
                    }
                }
                // Excludes the hybrid backup folder and everything under it when hybrid backup is
                // on and a folder is set.
                if (_settingsObj._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(_settingsObj._Configurations.HybridBackupFolder))
                {
                    Scanner.GlobalRuleObj item = new Scanner.GlobalRuleObj();
                    item.Path = _settingsObj._Configurations.HybridBackupFolder;
                    item.IncludeSubDir = true;
                    item.RuleType = Scanner.ExcludeRule.Folder;
                    _autoExcludeAndFiltersPaths.Add(item);
                }
                // Excludes the cache folder's parent with all its subfolders.
                if (!string.IsNullOrEmpty(_settingsObj._Configurations.CacheFolder))
                {
                    Scanner.GlobalRuleObj item = new Scanner.GlobalRuleObj();
                    string hybridBackupFolder = _settingsObj._Configurations.CacheFolder;
                    // Cuts at the last directory separator to get the parent: "C:\Data\Cache"
                    // becomes "C:\Data". A trailing separator removes only that character, and a
                    // path with no separator makes Remove throw.
                    hybridBackupFolder = hybridBackupFolder.Remove(hybridBackupFolder.LastIndexOf(Path.DirectorySeparatorChar));
                    item.Path = hybridBackupFolder;
                    item.IncludeSubDir = true;
                    item.RuleType = Scanner.ExcludeRule.Folder;
                    _autoExcludeAndFiltersPaths.Add(item);
                }
            }
        }
        /// <summary>
        /// Reads user filter rules from the filters XML when that file exists and appends one rule
        /// per Filter node with a non-empty Path. Each rule can carry a mask with its regex flag,
        /// an include or exclude mask type, a size rule and a time rule. The constructor calls it,
        /// so its exceptions surface there.
        /// </summary>
        public void UpdateFilters()
        {
            if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.FiltersPath))
            {
                XmlDocument avaxmlDoc = new XmlDocument();
                avaxmlDoc.Load(_settingsObj._DalvoniaPaths.FiltersPath);
                foreach (XmlNode node in avaxmlDoc.SelectNodes("Filters/Filter"))
                {
                    Scanner.GlobalRuleObj item = new Scanner.GlobalRuleObj();
                    string s_Mask = String.Empty;
                    string s_maskType = String.Empty;
                    bool s_isRegEx = false;
                    string s_Size = String.Empty;
                    DateTime s_Date = DateTime.MinValue;

                    // A missing Path attribute throws here, outside the try below.
                    string value = node.Attributes["Path"].Value.ToString();
                    // Optional attributes are read in the order Mask, MaskType, isRegEx, Size,
                    // Date. The first failure ends the block, so later attributes keep their
                    // defaults while earlier ones stay set. Example: a malformed Date still leaves
                    // Mask and Size in place.
                    try
                    {
                        if (node.Attributes["Mask"] != null)
                            s_Mask = node.Attributes["Mask"].Value.ToString();
                        if (node.Attributes["MaskType"] != null)
                            s_maskType = node.Attributes["MaskType"].Value.ToString();
                        // Any isRegEx value other than "0" sets the regex flag passed to
                        // UpdateMask.
                        if (node.Attributes["isRegEx"] != null)
                            s_isRegEx = (node.Attributes["isRegEx"].Value.ToString() != "0");
                        // A Size or Date of "0" is treated as no rule.
                        if (node.Attributes["Size"] != null && node.Attributes["Size"].Value != "0")
                            s_Size = node.Attributes["Size"].Value.ToString();
                        // Date holds a Windows file time, which DateTime.FromFileTime converts to
                        // local time.
                        if (node.Attributes["Date"] != null && node.Attributes["Date"].Value != "0")
                            s_Date = DateTime.FromFileTime(long.Parse(node.Attributes["Date"].Value.ToString()));
                    }
                    catch
                    {
                    }

                    // Nodes with an empty Path are dropped, whatever other attributes they carry.
                    if (!string.IsNullOrEmpty(value))
                    {
                        item.Path = value;
                        // Every filter becomes a folder rule that covers subfolders.
                        item.IncludeSubDir = true;
                        item.RuleType = Scanner.ExcludeRule.Folder;
                        if (!String.IsNullOrEmpty(s_Mask))
                            item.UpdateMask(s_Mask, s_isRegEx);
                        if (!String.IsNullOrEmpty(s_maskType))
                        {
                            // MaskType "0" means include, and any other non-empty value means
                            // exclude; when the attribute is absent, maskType keeps the
                            // GlobalRuleObj default.
                            item.maskType = s_maskType == "0" ? Scanner.MaskType.MaskInclude : Scanner.MaskType.MaskExclude;
                        }
                        if (!String.IsNullOrEmpty(s_Size))
                        {
                            // Parsed outside the try, so a non-numeric Size throws out of
                            // UpdateFilters and out of the constructor that calls it.
                            item.SizeRule = Int64.Parse(s_Size);
                        }
                        // DateTime.MinValue marks no date, so only a parsed Date sets TimeRule.
                        if (s_Date > DateTime.MinValue)
                        {
                            item.TimeRule = s_Date;
                        }
                        _autoExcludeAndFiltersPaths.Add(item);
                    }
                }

            }
        }

        /// <summary>
        /// Converts a size in the named unit to bytes, multiplying by 1024 for each step above
        /// bytes. Example: 5 with "MB" gives 5 * 1024 * 1024 = 5,242,880. Unit names are matched
        /// case-sensitively, so "mb" falls to the default and returns the size unchanged, as "Byte"
        /// does.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {

                case "Byte":

                    return size;

                case "KB":

                    return size * 1024;

                case "MB":

                    return (size * 1024) * 1024;

                case "GB":

                    // Values above about 8.6 billion GB exceed the range of long.
                    return ((size * 1024) * 1024) * 1024;

                default:
                    return size;


            }


        }
        #endregion


    } // End of Class //
}
