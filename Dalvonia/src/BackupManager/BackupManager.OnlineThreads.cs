/*
 * Starts and wires the background workers that run the online handler requests for upload, remove,
 * purge, rename and global de-duplication, and records paths the server reports as deleted into
 * two queue XML files. Each start method returns at once when bBackupManagerAborted is set,
 * creates or reuses a handler, subscribes this class's callbacks before sending, and runs the
 * request on a new thread whose culture is the invariant culture. The bShouldStartOMFor... flags
 * are cleared while a handler is in use and set back when its request returns or throws, depending
 * on the worker. Paths from the server are in a slash-separated form, and unless fromFailedFiles
 * is set they are turned into drive or network paths by sConvertFilePathFromRelative before being
 * written. The check-de-dup worker takes ODeDupLockObject around handler creation and around
 * sending, so those steps do not interleave with other holders of that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Xml;
using GenieLog;
using ZetaLongPaths;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.BackupManager
{
    internal partial class BackupManager
    {
        /// <summary>
        /// Forwards an abort to the upload handler's speed measurement; the null check covers the
        /// case where vStartOnlineManagerUploadThread has not yet created a handler, for example
        /// because CESEnabled was true or the manager was aborted.
        /// </summary>
        private void AbortSpeedCalculation()
        {
            if (oUploadOnlineHandler != null)
            {
                oUploadOnlineHandler.AbortSpeed();
            }
        }

        /// <summary>
        /// Creates a fresh Upload handler on the calling thread and hooks every callback before the
        /// worker starts, so no event raised by the first request can be missed. When the manager
        /// is aborted or CESEnabled is true nothing is created, and oUploadOnlineHandler keeps
        /// whatever value it had.
        /// </summary>
        private void vStartOnlineManagerUploadThread()
        {
            if (bBackupManagerAborted)
                return;

            //--if CES is Enabled then no need to Start Online Manager for Upload[Sync service will do it 
            if (oSettings._DalvoniaCESConfig.CESEnabled)
                return;
            // Cleared before construction; only the general catch in the worker sets it back to
            // true, not a normal return and not a thread abort.
            bShouldStartOMForUpload = false;
            // The field is overwritten on each call, and handlers from an earlier call are not
            // unsubscribed here.
            oUploadOnlineHandler = new Upload();

            //Login Later Event Is Handled Through OnlineHandlerError
            oUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
            // Error events, including the login-later case noted above, all go to
            // oUploadOnlineHandler_OnlineHandlerError.
            oUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
            oUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
            oUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
            oUploadOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);

            // Each speed report replaces dCalculatedUploadSpeed; no averaging happens here.
            oUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);
            // The user-flags and removed-item callbacks are the same methods the check-de-dup
            // handler uses, so both handlers feed one set of callbacks.
            oUploadOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
            oUploadOnlineHandler.RemoveDeletedItemEvent += OCheckDeDupOnlineHandler_RemoveItemEvent;
            // The worker owns all error handling for the request, so exceptions from it never
            // reach the caller of this method.
            oUploadThread = new Thread(() =>
            {
                try
                {
                    // CultureInfo(string.Empty) is the invariant culture, so number and date
                    // formatting inside the request does not follow the machine's regional
                    // settings.
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                    CoreStaticMembers.ologger.LogToFile("Enter vStartOnlineManagerUploadThread ", LogActionStatus.Open, LogActionType.ERROR);
                    // A thread abort is swallowed silently and leaves bShouldStartOMForUpload
                    // false; any other exception is logged and sets the flag back to true.
                    oUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception oEx)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + oEx.Message, LogActionStatus.Open, LogActionType.ERROR);
                    //if OM instance get crashed //next time sync start new instance if it should
                    bShouldStartOMForUpload = true;
                }
            });

            // The thread is started without being joined, and its reference is kept in the
            // oUploadThread field.
            oUploadThread.Start();

        }

        /// <summary>
        /// Stores the latest speed value reported by the upload handler, in bytes as the handler
        /// reports it; it runs on whatever thread raises the event.
        /// </summary>
        private void oUploadOnlineHandler_ReportSpeedEvent(double dSpeedinBytes)
        {
            this.dCalculatedUploadSpeed = dSpeedinBytes;
        }

        /// <summary>
        /// Sends a one-off remove request for lstRemovedFiles on its own thread; unlike upload, no
        /// should-start flag is touched and the handler is built inside the worker. Each call
        /// replaces oRemoveOnlineHandler, so with two calls in flight the field refers only to the
        /// newer handler.
        /// </summary>
        public void vStartOnlineManagerRemoveThread(List<string> lstRemovedFiles)
        {
            if (bBackupManagerAborted)
                return;
            Thread oUplaodThread = new Thread(() =>
            {
                try
                {
                    // Same invariant culture as the upload worker, set before the handler is
                    // built.
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                    // Construction sits inside the try, so a failing constructor is logged instead
                    // of ending the thread with an unhandled exception.
                    oRemoveOnlineHandler = new RemoveFile(lstRemovedFiles);
                    oRemoveOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oRemoveHandler_OnlineHandlerActionCompleteEvent);
                    oRemoveOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRemoveHandler_OnlineHandlerErrorEvent);
                    // Success and failure only log through the two callbacks below; nothing is
                    // retried or requeued here.
                    oRemoveOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());


                }
                catch (Exception oEx)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Remove instance ... Ex.Message " + oEx.Message, LogActionStatus.Open, LogActionType.ERROR);
                }
            });

            // The thread reference is not stored in a field, so this worker is not reachable for
            // aborting once started.
            oUplaodThread.Start();
        }

        /// <summary>
        /// Success callback for the remove handler; it logs the server's XML response at the ERROR
        /// level, the same level used for failures.
        /// </summary>
        private void oRemoveHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerActionCompleteEvent --- Sucess Remove From Server  " + sXMLResponse, LogActionStatus.Open, LogActionType.ERROR);
        }

        /// <summary>
        /// Failure callback for the remove handler; the error code and raw response are logged and
        /// the file list is not retried.
        /// </summary>
        private void oRemoveHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " +
                enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Open, LogActionType.ERROR);
        }

        /// <summary>
        /// Handles the paths the server reports as deleted on the web: it marks them excluded in
        /// QueueGUI.xml, rebuilds Queue.xml with them, and then raises
        /// WebDeletedfilesRecievedEvent. Both the upload and the check-de-dup handlers are wired to
        /// it, so it can run on either worker's thread.
        /// </summary>
        public void OnlineHandler_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... BEGIN REMOVE FILES ", LogActionStatus.Open, LogActionType.IMPORTANT);
            // The GUI queue is merged first and the plain queue rebuilt second, so listeners of
            // the event see both files already written; both return values are ignored, so a
            // failed write does not stop the event.
            bAddtoQueGUIXML(lstWebDeletedFiles);
            AddToQueueXML(lstWebDeletedFiles);
            WebDeletedfilesRecievedEvent(lstWebDeletedFiles);
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... END REMOVE FILES ", LogActionStatus.Open, LogActionType.IMPORTANT);
        }

        /// <summary>
        /// Builds Queue.xml from scratch on every call, replacing any previous content, with one
        /// Data root holding an Item per path. Paths in lstPaths get exclude set to 1, entries of
        /// UnIgnoredFiles get 0, and a path present in both lists yields two separate Items.
        /// Returns false only when building or saving the whole document fails; a single bad path
        /// is logged and skipped.
        /// </summary>
        private bool AddToQueueXML(List<string> lstPaths, List<Dalvonia.OnlineHandler.GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles = null, bool fromFailedFiles = false)
        {
            // jobDir holds the full path of the Queue.xml file inside the job folder, not a
            // folder.
            string jobDir = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.JobFolder, "Queue.xml");
            XmlDocument backupItemsXMLDoc = new XmlDocument();
            try
            {
                XmlElement rootElement = backupItemsXMLDoc.CreateElement("Data");
                foreach (string path in lstPaths)
                {
                    // Example: "C/Data/a.txt" becomes "C:\Data\a.txt"; with fromFailedFiles set
                    // the path is taken as already local.
                    string _path = fromFailedFiles ? path : sConvertFilePathFromRelative(path);
                    try
                    {
                        XmlElement eachItemElement = backupItemsXMLDoc.CreateElement("Item");
                        XmlAttribute typeAttr = backupItemsXMLDoc.CreateAttribute("type");
                        // A trailing backslash marks a directory as type 1, and the backslash is
                        // then trimmed from the stored path, so "C:\Data\" is stored as path
                        // "C:\Data" with type 1.
                        typeAttr.InnerText = _path.EndsWith("\\") ? "1" : "0";//to check is it file or directory
                        eachItemElement.Attributes.Append(typeAttr);

                        XmlAttribute PathAttribute = backupItemsXMLDoc.CreateAttribute("path");
                        PathAttribute.InnerText = _path.TrimEnd(new char[] { '\\' });
                        eachItemElement.Attributes.Append(PathAttribute);

                        XmlAttribute ignorePathAttribute = backupItemsXMLDoc.CreateAttribute("exclude");
                        // Removed paths are written with exclude set to 1, the opposite of the
                        // UnIgnoredFiles entries below.
                        ignorePathAttribute.InnerText = "1";
                        eachItemElement.Attributes.Append(ignorePathAttribute);

                        rootElement.AppendChild(eachItemElement);
                    }
                    catch (Exception oEx)
                    {
                        CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + _path + "   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                        // The per-item catch keeps one malformed path from dropping the rest of
                        // the list.
                        continue;
                    }


                }

                // appending the unignored files as well
                #region appending the unignored files as well

                if (UnIgnoredFiles != null)
                {
                    // Failed-file entries are added after the removed paths, using their FilePath
                    // and the same conversion rule.
                    foreach (var UnIgnoreFile in UnIgnoredFiles)
                    {
                        string _UnIngignoreFile = UnIgnoreFile.FilePath;
                        string final_UnIgnoreFile = fromFailedFiles ? _UnIngignoreFile : sConvertFilePathFromRelative(_UnIngignoreFile);
                        try
                        {
                            XmlElement eachItemElement = backupItemsXMLDoc.CreateElement("Item");
                            XmlAttribute typeAttr = backupItemsXMLDoc.CreateAttribute("type");
                            typeAttr.InnerText = final_UnIgnoreFile.EndsWith("\\") ? "1" : "0";//to check is it file or directory
                            eachItemElement.Attributes.Append(typeAttr);

                            XmlAttribute PathAttribute = backupItemsXMLDoc.CreateAttribute("path");
                            PathAttribute.InnerText = final_UnIgnoreFile.TrimEnd(new char[] { '\\' });
                            eachItemElement.Attributes.Append(PathAttribute);

                            XmlAttribute ignorePathAttribute = backupItemsXMLDoc.CreateAttribute("exclude");
                            // These entries carry exclude set to 0.
                            ignorePathAttribute.InnerText = "0";
                            eachItemElement.Attributes.Append(ignorePathAttribute);

                            rootElement.AppendChild(eachItemElement);
                        }
                        catch (Exception oEx)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + final_UnIgnoreFile + "   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                            continue;
                        }
                    }
                }

                #endregion

                // The root is attached after all items are built, so an empty lstPaths and a null
                // UnIgnoredFiles still overwrite Queue.xml with an empty Data element.
                backupItemsXMLDoc.AppendChild(rootElement);
                Settings.SaveXml(backupItemsXMLDoc, jobDir);
                return true;
            }

            catch (Exception oEx)
            {
                // Reached for example when lstPaths is null or Settings.SaveXml throws; the caller
                // gets false.
                CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                return false;
            }
        }

        /// <summary>
        /// Keeps QueueGUI.xml in step with the same items, but merges instead of replacing. If the
        /// file exists it is loaded, and each path either updates the exclude value of the Item
        /// with the same path or gets a new Item; if it does not exist, a new document is built as
        /// in AddToQueueXML. Removed paths are processed before UnIgnoredFiles, so in the merge
        /// branch a path in both lists ends as a single Item with exclude 0.
        /// </summary>
        private bool bAddtoQueGUIXML(List<string> lstPaths, List<Dalvonia.OnlineHandler.GetFailedBackedUpFiles.FailedFileInfo> UnIgnoredFiles = null, bool fromFailedFiles = false)//for gui queue
        {
            // jobDir is the full path of QueueGUI.xml in the same job folder as Queue.xml.
            string jobDir = ZlpPathHelper.Combine(oSettings._DalvoniaPaths.JobFolder, "QueueGUI.xml");
            XmlDocument backupItemsXMLDoc = new XmlDocument();
            // A file that exists but fails to load falls into the catch below and returns false
            // without being rewritten.
            if (ZlpIOHelper.FileExists(jobDir))
            {
                try
                {
                    backupItemsXMLDoc.Load(jobDir);
                    foreach (string path in lstPaths)
                    {
                        string _path = fromFailedFiles ? path : sConvertFilePathFromRelative(path);
                        // The lookup key is the trimmed path, matching how paths are stored, so
                        // "C:\Data\" finds an Item stored as "C:\Data"; the value from
                        // Settings.XPathLiteral is spliced into the predicate as the literal.
                        string sPathLiteral = Settings.XPathLiteral(_path.TrimEnd(new char[] { '\\' }));
                        try
                        {
                            // For an existing Item only exclude changes, because appending an
                            // attribute whose name is already present replaces the old one; its
                            // type attribute stays as first written.
                            if (backupItemsXMLDoc.SelectSingleNode("Data/Item[@path=" + sPathLiteral + "]") != null)
                            {
                                XmlNode nodeExcludePath = backupItemsXMLDoc.SelectSingleNode("Data/Item[@path=" + sPathLiteral + "]");
                                XmlAttribute ignorePathAttribute = backupItemsXMLDoc.CreateAttribute("exclude");
                                ignorePathAttribute.InnerText = "1";
                                nodeExcludePath.Attributes.Append(ignorePathAttribute);
                            }
                            else
                            {
                                // New Items go under the existing Data root; if the loaded file
                                // has no Data root, root is null, the append throws, and that path
                                // is logged and skipped.
                                XmlNode root = backupItemsXMLDoc.SelectSingleNode("Data");
                                XmlElement eachItemElement = backupItemsXMLDoc.CreateElement("Item");
                                XmlAttribute typeAttr = backupItemsXMLDoc.CreateAttribute("type");
                                typeAttr.InnerText = _path.EndsWith("\\") ? "1" : "0";//to check is it file or directory
                                eachItemElement.Attributes.Append(typeAttr);

                                XmlAttribute PathAttribute = backupItemsXMLDoc.CreateAttribute("path");
                                PathAttribute.InnerText = _path.TrimEnd(new char[] { '\\' });
                                eachItemElement.Attributes.Append(PathAttribute);

                                XmlAttribute ignorePathAttribute = backupItemsXMLDoc.CreateAttribute("exclude");
                                ignorePathAttribute.InnerText = "1";
                                eachItemElement.Attributes.Append(ignorePathAttribute);
                                root.AppendChild(eachItemElement);
                            }
                        }
                        catch (Exception oEx)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + _path + "   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                            // A failure on one path does not stop the merge of the remaining
                            // paths.
                            continue;
                        }
                    }

                    // appending the unignored files as well
                    #region appending the unignored files as well

                    if (UnIgnoredFiles != null)
                    {
                        // Same upsert as above but with exclude 0, so an Item written earlier with
                        // exclude 1 is switched to 0.
                        foreach (var UnIgnoreFile in UnIgnoredFiles)
                        {
                            String _UnIngignoreFile = UnIgnoreFile.FilePath;

                            string final_UnIgnoreFile = fromFailedFiles ? _UnIngignoreFile : sConvertFilePathFromRelative(_UnIngignoreFile);
                            string sUnIgnoreLiteral = Settings.XPathLiteral(final_UnIgnoreFile.TrimEnd(new char[] { '\\' }));
                            try
                            {
                                if (backupItemsXMLDoc.SelectSingleNode("Data/Item[@path=" + sUnIgnoreLiteral + "]") != null)
                                {
                                    XmlNode nodeExcludePath = backupItemsXMLDoc.SelectSingleNode("Data/Item[@path=" + sUnIgnoreLiteral + "]");
                                    XmlAttribute ignorePathAttribute = backupItemsXMLDoc.CreateAttribute("exclude");
                                    ignorePathAttribute.InnerText = "0";
                                    nodeExcludePath.Attributes.Append(ignorePathAttribute);
                                }
                                else
                                {
                                    XmlNode root = backupItemsXMLDoc.SelectSingleNode("Data");
                                    XmlElement eachItemElement = backupItemsXMLDoc.CreateElement("Item");
                                    XmlAttribute typeAttr = backupItemsXMLDoc.CreateAttribute("type");
                                    typeAttr.InnerText = final_UnIgnoreFile.EndsWith("\\") ? "1" : "0";//to check is it file or directory
                                    eachItemElement.Attributes.Append(typeAttr);

                                    XmlAttribute PathAttribute = backupItemsXMLDoc.CreateAttribute("path");
                                    PathAttribute.InnerText = final_UnIgnoreFile.TrimEnd(new char[] { '\\' });
                                    eachItemElement.Attributes.Append(PathAttribute);

                                    XmlAttribute ignorePathAttribute = backupItemsXMLDoc.CreateAttribute("exclude");
                                    ignorePathAttribute.InnerText = "0";
                                    eachItemElement.Attributes.Append(ignorePathAttribute);
                                    root.AppendChild(eachItemElement);
                                }
                            }
                            catch (Exception oEx)
                            {
                                CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + final_UnIgnoreFile + "   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                                continue;
                            }
                        }
                    }

                    #endregion

                    // The merged document is saved back over the same QueueGUI.xml path.
                    Settings.SaveXml(backupItemsXMLDoc, jobDir);
                    return true;


                }
                #region catch
                catch (Exception oEx)
                {
                    // Load, lookup or save failures in the merge branch end here and return false.
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                    return false;
                }
                #endregion
            }
            else
            {
                // No GUI queue file yet: the document is built fresh exactly as in AddToQueueXML,
                // including two Items for a path that is in both lists.
                try
                {

                    XmlElement rootElement = backupItemsXMLDoc.CreateElement("Data");
                    foreach (string path in lstPaths)
                    {
                        string _path = fromFailedFiles ? path : sConvertFilePathFromRelative(path);
                        try
                        {
                            XmlElement eachItemElement = backupItemsXMLDoc.CreateElement("Item");
                            XmlAttribute typeAttr = backupItemsXMLDoc.CreateAttribute("type");
                            typeAttr.InnerText = _path.EndsWith("\\") ? "1" : "0";//to check is it file or directory
                            eachItemElement.Attributes.Append(typeAttr);

                            XmlAttribute PathAttribute = backupItemsXMLDoc.CreateAttribute("path");
                            PathAttribute.InnerText = _path.TrimEnd(new char[] { '\\' });
                            eachItemElement.Attributes.Append(PathAttribute);

                            XmlAttribute ignorePathAttribute = backupItemsXMLDoc.CreateAttribute("exclude");
                            ignorePathAttribute.InnerText = "1";
                            eachItemElement.Attributes.Append(ignorePathAttribute);

                            rootElement.AppendChild(eachItemElement);
                        }
                        catch (Exception oEx)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + _path + "   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                            continue;
                        }
                    }

                    // appending the unignored files as well
                    #region appending the unignored files as well

                    if (UnIgnoredFiles != null)
                    {
                        foreach (var UnIgnoreFile in UnIgnoredFiles)
                        {
                            String _UnIngignoreFile = UnIgnoreFile.FilePath;

                            string final_UnIgnoreFile = fromFailedFiles ? _UnIngignoreFile : sConvertFilePathFromRelative(_UnIngignoreFile);
                            try
                            {
                                XmlElement eachItemElement = backupItemsXMLDoc.CreateElement("Item");
                                XmlAttribute typeAttr = backupItemsXMLDoc.CreateAttribute("type");
                                typeAttr.InnerText = final_UnIgnoreFile.EndsWith("\\") ? "1" : "0";//to check is it file or directory
                                eachItemElement.Attributes.Append(typeAttr);

                                XmlAttribute PathAttribute = backupItemsXMLDoc.CreateAttribute("path");
                                PathAttribute.InnerText = final_UnIgnoreFile.TrimEnd(new char[] { '\\' });
                                eachItemElement.Attributes.Append(PathAttribute);

                                XmlAttribute ignorePathAttribute = backupItemsXMLDoc.CreateAttribute("exclude");
                                ignorePathAttribute.InnerText = "0";
                                eachItemElement.Attributes.Append(ignorePathAttribute);

                                rootElement.AppendChild(eachItemElement);
                            }
                            catch (Exception oEx)
                            {
                                CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + final_UnIgnoreFile + "   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                                continue;
                            }
                        }

                    }
                    #endregion


                    // The new file is created with the Data root holding every Item built above.
                    backupItemsXMLDoc.AppendChild(rootElement);
                    Settings.SaveXml(backupItemsXMLDoc, jobDir);
                    return true;
                }
                #region catch
                catch (Exception oEx)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + oEx.Message, LogActionStatus.Open, LogActionType.IMPORTANT);
                    return false;

                }
                #endregion
            }
        }

        //update all overlayicons for directories
        private void UpdateRemovedDirectoriesOverlay(string sDirectory)
        {
            // Walks the tree under sDirectory depth-first with an explicit stack instead of
            // recursion, and for every subdirectory found clears its overlay status and removes it
            // from the shell notify handler. sDirectory itself is only the starting point and is
            // not cleared here. The initial capacity of 20 is only a starting size; the stack
            // grows as needed.
            try
            {
                Stack<string> dirs = new Stack<string>(20);

                dirs.Push(sDirectory);

                while (dirs.Count > 0)
                {
                    string currentDir = dirs.Pop();
                    string[] subDirs;
                    try
                    {
                        // Listing failures from access rights or a vanished directory skip just
                        // that directory; any other exception leaves the loop and is caught by the
                        // outer handler, which ends the walk.
                        ZlpDirectoryInfo[] directories = ZlpIOHelper.GetDirectories(currentDir, "*");
                        List<string> dirsPath = new List<string>();
                        foreach (ZlpDirectoryInfo directory in directories)
                        {
                            dirsPath.Add(directory.FullName);
                        }
                        subDirs = dirsPath.ToArray();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        continue;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }

                    foreach (string dir in subDirs)
                    {
                        try
                        {
                            ZlpDirectoryInfo directory = new ZlpDirectoryInfo(dir);
                            // Reparse points are resolved only when DontFollowJunctions is false;
                            // the test masks the ReparsePoint bit out of the directory's
                            // attributes.
                            if (!Settings.GetInstance()._Configurations.DontFollowJunctions && ((int)directory.Attributes & (int)System.IO.FileAttributes.ReparsePoint) == (int)System.IO.FileAttributes.ReparsePoint)
                            {
                                try
                                {
                                    // An inaccessible reparse point is skipped entirely: continue
                                    // bypasses both the clearing and the push, so nothing below it
                                    // is visited.
                                    if (JunctionPoint.IsReparsePointAccessible(dir))
                                    {
                                        //Step 2) Extract target from link
                                        string sTArget = JunctionPoint.GetTarget(dir, true);
                                        if (!string.IsNullOrEmpty(sTArget))
                                        {
                                            // When a target is found, the target directory is the
                                            // one cleared, but the stack still receives the link
                                            // path dir, so the walk continues through the link.
                                            directory = new ZlpDirectoryInfo(sTArget);
                                        }
                                    }
                                    else
                                        continue;
                                }
                                catch (Exception ex)
                                {
                                    // A failure while resolving the link is logged, and the link
                                    // path itself is still cleared below.
                                    CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + directory.FullName, LogActionStatus.Open, LogActionType.ERROR);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Open, LogActionType.ERROR);
                                }
                            }
                            // Both handlers must be present; if either is null, no overlay or
                            // shell update happens but the walk still descends.
                            if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(directory.FullName);
                                CoreStaticMembers.oShellNotifyHandler.vRemoveItem(directory.FullName, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + dir, LogActionStatus.Open, LogActionType.ERROR);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Open, LogActionType.ERROR);
                        }
                        // Pushed even after a failure above, so children of a directory whose
                        // update failed are still visited.
                        dirs.Push(dir);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, LogActionStatus.Open, LogActionType.ERROR);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Open, LogActionType.ERROR);
            }
        }

        /// <summary>
        /// Turns a slash-separated path into a drive path or a network path: '/' becomes the
        /// separator, leading separators are stripped, and the index of the first remaining
        /// separator decides the form. On Windows, index 1 means a one-letter volume and gets ":"
        /// inserted, as "C/Data/a.txt" becomes "C:\Data\a.txt"; any other index gets a leading
        /// double backslash, as "/srv/share/a.txt" becomes "srv\share\a.txt" and then
        /// "\\srv\share\a.txt". A path with no separator after stripping, or made only of
        /// separators, is logged as FATAL and returned as an empty string.
        /// </summary>
        private string sConvertFilePathFromRelative(string sFilePath)
        {
            string sReturn = sFilePath;

            //convert / to Directory separetor ( \ as defualt Windows)
            sReturn = sReturn.Replace('/', Path.DirectorySeparatorChar);

            // i keeps the index of the first separator from the last loop pass, and the checks
            // after the loop rely on that value.
            int i = -1;

            //remove extraslash at the beginning of path
            do
            {
                // Each pass searches again from the start, so "//C/a" loses both leading
                // separators and then stops with i equal to 1.
                i = sReturn.IndexOf(Path.DirectorySeparatorChar);
                if (i == 0)
                {
                    sReturn = sReturn.Remove(0, 1);
                    // A path made only of separators ends here; for example "///" is emptied on
                    // the third pass.
                    if (string.IsNullOrEmpty(sReturn))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + sFilePath, LogActionStatus.Open, LogActionType.FATAL);
                        return string.Empty;
                    }
                }
            }
            while (i == 0);

            //check to see is there Directory separtor insidbe path
            if (i == -1)
            {
                // A bare name such as "a.txt" has no separator at all and is rejected here.
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + sFilePath, LogActionStatus.Open, LogActionType.FATAL);
                return string.Empty;
            }

            //insert : or slash after volume name
            if (i == 1)//add ":" after driver name like C
            {
                // Example: "C\Data" with i equal to 1 becomes "C:\Data".
                sReturn = sReturn.Insert(i, ":");
            }
            else//add leading double backslash for network path
            {
                // Example: "srv\share\a" with i equal to 3 becomes "\\srv\share\a".
                sReturn = sReturn.Insert(0, "\\\\");
            }

            return sReturn;
        }

        /// <summary>
        /// Sends a delete request for the given DeletedFile list on its own thread.
        /// bShouldStartOMForPurge is false while the Delete handler runs and true again once
        /// vSendOnlineHandlerRequest returns or throws. Unlike upload, the flag is cleared inside
        /// the worker, after the thread has started.
        /// </summary>
        private void vStartOnlineManagerPurgeThread(List<Dalvonia.Versioning.DeletedFile> lstDeletedFiles)
        {
            if (bBackupManagerAborted)
                return;
            Thread oPurgeThread = new Thread(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                    bShouldStartOMForPurge = false;
                    // Each call replaces oPurgeOnlineHandler, and its callbacks are attached
                    // before the request is sent.
                    oPurgeOnlineHandler = new Delete(lstDeletedFiles);
                    oPurgeOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                    oPurgeOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oPurgeOnlineHandler_OnlineHandlerErrorEvent);
                    // The completion callbacks wired here have empty bodies, so only errors leave
                    // a trace in the log.
                    oPurgeOnlineHandler.OnlineHandleDeleteFilesCompleteEvent += new OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate(oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent);
                    oPurgeOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    bShouldStartOMForPurge = true;//---purge finished and we can make a new instance of purge object
                }

                catch (Exception oEx)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Purge instance ... Ex.Message " + oEx.Message, LogActionStatus.Open, LogActionType.ERROR);
                    //if OM instance get crashed //next time sync start new instance if it should
                    bShouldStartOMForPurge = true;
                }

            });
            oPurgeThread.Start();

        }

        /// <summary>
        /// Runs vCallOnlineRename on a new thread with the invariant culture; the lambda has no try
        /// block of its own because vCallOnlineRename catches its exceptions.
        /// </summary>
        private void vStartOnlineManagerRenameThread(List<RenamedPath> lstRenamedFiles)
        {
            if (bBackupManagerAborted)
                return;
            Thread oPurgeThread = new Thread(() =>
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                vCallOnlineRename(lstRenamedFiles);
            });
            oPurgeThread.Start();
        }

        /// <summary>
        /// Builds a Rename handler for lstRenamedFiles and sends its request on the calling thread,
        /// keeping bShouldStartOMForRename false until the call returns or throws. It reuses the
        /// purge completion callbacks, which take no action, together with its own error callback,
        /// which logs.
        /// </summary>
        private void vCallOnlineRename(List<RenamedPath> lstRenamedFiles)
        {
            try
            {
                bShouldStartOMForRename = false;
                oRenameOnlineHandler = new Rename(lstRenamedFiles);
                oRenameOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                oRenameOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRenameOnlineHandler_OnlineHandlerErrorEvent);
                oRenameOnlineHandler.OnlineHandleDeleteFilesCompleteEvent += new OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate(oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent);
                oRenameOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                bShouldStartOMForRename = true;//---rename finished and we can make a new instance of rename object
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Rename instance ... Ex.Message " + oEx.Message, LogActionStatus.Open, LogActionType.ERROR);
                //if OM instance get crashed //next time sync start new instance if it should
                bShouldStartOMForRename = true;
            }
        }

        /// <summary>
        /// Logs purge errors with the code and the raw response; nothing is retried.
        /// </summary>
        void oPurgeOnlineHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " +
                enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Open, LogActionType.ERROR);
        }

        /// <summary>
        /// Logs rename errors with the code and the raw response in the same way.
        /// </summary>
        void oRenameOnlineHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Rename ErrorCode : " +
                enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.Open, LogActionType.ERROR);
        }

        /// <summary>
        /// Completion callback shared by the purge and rename handlers; it takes no action on the
        /// response.
        /// </summary>
        void oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
        }

        /// <summary>
        /// Per-file results from purge and rename arrive here as a dictionary from string to bool
        /// and are not acted on.
        /// </summary>
        private void oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent(Dictionary<string, bool> filesStates)
        {
        }

        /// <summary>
        /// Runs a global de-duplication check on a new thread. Under ODeDupLockObject a GlobalDeDup
        /// handler is built and wired only when bShouldStartOMForCheckDeDup is true; otherwise the
        /// existing oCheckDeDupOnlineHandler is reused. The worker then calls vResume outside the
        /// lock, and finally, under the lock again, sends the request unless the manager was
        /// aborted in the meantime.
        /// </summary>
        private void vStartOnlineManagerCheckDeDupThread()
        {
            // The begin line is logged even when the abort check right after it returns.
            CoreStaticMembers.ologger.LogToFile("BEGIN  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Open, LogActionType.IMPORTANT);
            if (bBackupManagerAborted)
                return;
            Thread oCheckDeDupThread = new Thread(() =>
                {
                    try
                    {
                        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);

                        // The lock governs only the following if statement, so handler creation
                        // and timer setup happen as one step with respect to other holders of
                        // ODeDupLockObject, while vResume below runs unlocked.
                        lock (ODeDupLockObject)
                        if (bShouldStartOMForCheckDeDup)
                        {
                            CoreStaticMembers.ologger.LogToFile("Create CheckDeDup OnlinHandler Object ", LogActionStatus.Open, LogActionType.IMPORTANT);
                            bShouldStartOMForCheckDeDup = false;
                            // The new handler gets the same web-deleted, user-flags and
                            // removed-item callbacks as the upload handler, and shares the upload
                            // progress callback.
                            oCheckDeDupOnlineHandler = new GlobalDeDup();
                            oCheckDeDupOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oCheckDeDupOnlineHandler_OnlineHandlerActionComplete);
                            oCheckDeDupOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oCheckDeDupOnlineHandler_OnlineHandlerError);
                            oCheckDeDupOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                            oCheckDeDupOnlineHandler.DeDuplicationFailedEvent += new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(oCheckDeDupOnlineHandler_DeDuplicationFailedEvent);
                            oCheckDeDupOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oCheckDeDupOnlineHandler_UploadFilesCompleteEvent);
                            oCheckDeDupOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
                            oCheckDeDupOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                            oCheckDeDupOnlineHandler.RemoveDeletedItemEvent += OCheckDeDupOnlineHandler_RemoveItemEvent;

                            //waiting for login
                            if (oGlobalDeDupTimer != null)
                                oGlobalDeDupTimer.Dispose();
                            // Any previous timer is disposed before the replacement, so this
                            // method leaves only one oGlobalDeDupTimer running; the new one raises
                            // Elapsed every 15000 ms (15 s) while enabled, since AutoReset
                            // defaults to true.
                            oGlobalDeDupTimer = new System.Timers.Timer();
                            oGlobalDeDupTimer.Interval = 15000;
                            oGlobalDeDupTimer.Elapsed += oGlobalDeDupTimer_Elapsed;
                            oGlobalDeDupTimer.Enabled = true;
                        }
                        CoreStaticMembers.ologger.LogToFile("WAITING BIGIN  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Open, LogActionType.IMPORTANT);
                        // Logged as the waiting step; it runs outside the lock, so other threads
                        // can take ODeDupLockObject while it runs.
                        oCheckDeDupOnlineHandler.vResume();
                        lock (ODeDupLockObject)
                        {
                            // Re-checked under the lock because the manager may have been aborted
                            // while vResume ran; returning here leaves bShouldStartOMForCheckDeDup
                            // false.
                            if (bBackupManagerAborted)
                                return;
                            CoreStaticMembers.ologger.LogToFile("WAITING END  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.Open, LogActionType.IMPORTANT);
                            CoreStaticMembers.ologger.LogToFile("Send CheckDeDup Request to OM ", LogActionStatus.Open, LogActionType.IMPORTANT);
                            // The request is sent while the lock is held, so another worker's
                            // creation step blocks until this call returns.
                            oCheckDeDupOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                        }

                    }
                    catch (ThreadAbortException)
                    {
                        //do nothing, thread aborted from outsite
                    }
                    catch (Exception oEx)
                    {
                        // Other failures are logged and set bShouldStartOMForCheckDeDup back to
                        // true, outside the lock, so the next run builds a new handler; a thread
                        // abort leaves the flag unchanged.
                        CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM CheckDeDup instance ... Ex.Message " + oEx.Message, LogActionStatus.Open, LogActionType.ERROR);
                        bShouldStartOMForCheckDeDup = true;
                    }
                });
            oCheckDeDupThread.Start();
        }
    }
}
