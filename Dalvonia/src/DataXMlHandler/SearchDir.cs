/*
 * Walks a directory tree from a root and feeds the files that pass the exclusion and extension
 * filters into a shared backup list. Each accepted item is counted in
 * DataXMLHandler.nPopulatedCount and reported to the versioning manager through ConsumeItem. The
 * constructor fixes the root, the Add and Remove methods fill the filters, and StartSearching runs
 * an iterative, stack-based walk. bCheckForIncludeCacheFiles applies the same filters to a single
 * path. Junction points are followed or skipped according to Settings, and the static bCancle
 * flag, polled throughout, stops the work early.
 */
using System;
using System.Collections.Generic;
using GenieLog;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.DataXMlHandler
{
    class SearchDir
    {
        #region Public members

        /// <summary>
        /// Root of the walk; it ends with a backslash only when the constructor found it to be an
        /// existing directory.
        /// </summary>
        public string	m_sRootDirectory;
        /// <summary>
        /// When true, IsExtensionIncluded accepts every extension and ignores the include list.
        /// </summary>
        public					bool			isBackupAndOCR;
        /// <summary>
        /// Supplies the path exclusion rules used by IsExcluded, so it must be assigned before
        /// searching or checking cache files.
        /// </summary>
        public Scanner.ScanOptions oScanOption;

        #endregion

        #region Private members

        /// <summary>
        /// Keys compare without regard to case, but a key only matches an extension string with the
        /// same text, including a leading dot if there is one.
        /// </summary>
        private Dictionary<string, bool> m_excludedExtensions;
        /// <summary>
        /// Keys are stored lowercased and looked up lowercased, which gives case-insensitive
        /// matching with the default comparer. An empty dictionary means every extension is
        /// included.
        /// </summary>
        private Dictionary<string, bool> m_includedExtensions;

        /// <summary>
        /// Filled with lowercased paths by AddExcludedChild.
        /// </summary>
        private Dictionary<string, bool> m_excludedChilds;
        /// <summary>
        /// Every accepted file is appended here through AddEntry with the reason NotBackedUp.
        /// </summary>
        private Dalvonia.BackupManager.BackupList m_pBackupList; // Reference to CBackupData list not a copy

        #endregion

        #region Delegates

        public delegate void delegateSearchStarting();

        /// <summary>
        /// Raised right after the first entry is added to the backup list; later additions don't
        /// raise it while bEventSent is true.
        /// </summary>
        public event delegateSearchStarting eventSearchStarted;

        #endregion

        #region Static members

        #region static variables
        /// <summary>
        /// Static, so one raise of eventSearchStarted by any instance suppresses it for all
        /// instances; this class never sets it back to false.
        /// </summary>
        public static bool bEventSent = false;
        public static bool bIsMainScanner = false;
        /// <summary>
        /// Static cancel flag shared by all instances. The walk and the cache check poll it and
        /// return early when it is true.
        /// </summary>
        public static bool bCancle = false;
        #endregion

        #region static methods

        #endregion

        #endregion

        /// <summary>
        /// A path that isn't an existing directory, or whose existence check throws, is kept
        /// unchanged; an existing directory gets a trailing backslash through AddBS.
        /// </summary>
        public SearchDir(string sDir, Dalvonia.BackupManager.BackupList bl)
        {
            bool bValidPath = false;

            try
            {
                if (ZlpIOHelper.DirectoryExists(sDir))
                    bValidPath = true;
            }
            catch (Exception) { }


            m_sRootDirectory = (bValidPath == false) ? sDir : PathHelper.AddBS(sDir);

            m_includedExtensions = new Dictionary<string, bool>(12);
            m_excludedExtensions = new Dictionary<string, bool>(12, StringComparer.OrdinalIgnoreCase);

            m_excludedChilds = new Dictionary<string, bool>(12);
            m_pBackupList = bl;
            // Clears the shared cancel flag, which also affects any other instance that is still
            // searching.
            bCancle = false;
        }

        /// <summary>
        /// The split drops empty pieces, so ".tmp;;.bak" adds two keys. A duplicate, in any letter
        /// case, makes Add throw; that is only logged, and the first entry stays.
        /// </summary>
        public void AddExcludedExtensions( string semiColSeparatedWilds) // could be a semi column separated list
        {
            string[] sArr = semiColSeparatedWilds.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in sArr)
            {
                try
                {
                    m_excludedExtensions.Add(s, true);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedExtensions Exception :: " + e.Message, LogActionStatus.Success, LogActionType.ExceptionException);
                }
            }
        }

        /// <summary>
        /// Entries are lowercased before adding, so ".TMP" and ".tmp" collide and the second is
        /// logged as a duplicate.
        /// </summary>
        public void AddIncludedExtensions(string semiColSeparatedWilds) // could be a semi column separated list
        {
            string[] sArr = semiColSeparatedWilds.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in sArr)
            {
                try
                {
                    if (!string.IsNullOrEmpty(s))
						m_includedExtensions.Add(s.ToLower(), true);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddIncludedExtensions Exception :: " + e.Message, LogActionStatus.Success, LogActionType.ExceptionException);
                }
            }
        }

        /// <summary>
        /// Unlike the string overload, this one doesn't drop empty strings. A null entry makes Add
        /// throw, and it is logged and skipped.
        /// </summary>
        public void AddExcludedExtensions(ref List<string> extensionList)
        {
            foreach (string s in extensionList)
            {
                try
                {
                    m_excludedExtensions.Add(s, true);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedExtensions Exception :: " + e.Message, LogActionStatus.Success, LogActionType.ExceptionException);
                }
            }
        }

        public Boolean HasIncludedExtensions()
        {
            return (m_includedExtensions != null && m_includedExtensions.Count > 0);
        }

        /// <summary>
        /// Null or empty entries are skipped before adding; duplicates after lowercasing are
        /// logged.
        /// </summary>
        public void AddIncludedExtensions(ref List<string> extensionList)
        {
            foreach (string s in extensionList)
            {
                try
                {
                    if (!string.IsNullOrEmpty(s))
                        m_includedExtensions.Add(s.ToLower(), true);
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddIncludedExtensions Exception :: " + e.Message, LogActionStatus.Success, LogActionType.ExceptionException);
                }
            }
        }

        /// <summary>
        /// Stores the path lowercased; adding the same path twice is logged instead of thrown.
        /// </summary>
        public void AddExcludedChild(string childFullPath) // append child with root
        {
            try
            {
                m_excludedChilds.Add((childFullPath).ToLower(), true);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedChild Exception :: " + e.Message, LogActionStatus.Success, LogActionType.ExceptionException);
            }
        }

        public void RemoveIncludedExtensions()
        {
            m_includedExtensions.Clear();
        }

        public void RemoveExcludeExtensions()
        {
            m_excludedExtensions.Clear();
        }

        /// <summary>
        /// Accepts one path when it lies under the root, isn't excluded by the scan rules or the
        /// hidden attribute, and its extension passes both filters. An accepted path is queued only
        /// if the versioning manager says it needs backup, but it is counted and consumed either
        /// way. False covers both rejection and cancellation.
        /// </summary>
        public bool bCheckForIncludeCacheFiles(string sCacheFile)
        {
            bool bRes = false;
            string sCacheExtension = ZlpPathHelper.GetExtension(sCacheFile);

            // Only the first root-length characters are compared, ignoring case: with root
            // "C:\Data\", "c:\data\a.txt" matches.
            if ((System.String.Compare(sCacheFile, 0, m_sRootDirectory, 0, m_sRootDirectory.Length, true) == 0) &&
                (false == IsExcluded(sCacheFile, false))	&&
                (false == IsExtensionExcluded(sCacheExtension)))
            {
                if (IsExtensionIncluded(sCacheExtension))
			    {
				    if (bCancle == true)
                        return false;
				    ZlpFileInfo srcFile = new ZlpFileInfo(sCacheFile);
                    if (CoreStaticMembers.oVersioningManager != null && CoreStaticMembers.oVersioningManager.IsBackupNeeded(srcFile.FullName))
                    {
                        m_pBackupList.AddEntry(srcFile, false, BackupManager.PendingReason.NotBackedUp);
                        if (eventSearchStarted != null && bEventSent == false)
                        {
                            eventSearchStarted();
                            bEventSent = true;
                        }
                    }
                    DataXMLHandler.nPopulatedCount++;
                    CoreStaticMembers.oVersioningManager.ConsumeItem(srcFile.FullName);                    
                    bRes = true;
                }
            }
            return bRes;
        }
        /// <summary>
        /// Runs synchronously on the calling thread. With bSearchOnly true, files bypass the
        /// exclusion and extension filters and are only offered to the backup list, with no
        /// counting or ConsumeItem.
        /// </summary>
        public void StartSearching(bool bSearchOnly = false)
        {

			this.recursiveSearch( m_sRootDirectory,bSearchOnly);

        }
        
        /// <summary>
        /// Combines the scan-option rule for the item kind with a hidden-attribute check, and
        /// hidden items are excluded unless AllowHiddenFiles is set. Paths over 32000 characters
        /// skip the attribute check, and a failure reading attributes is logged and keeps the
        /// scan-option result.
        /// </summary>
        private bool IsExcluded(string sFullItemPath, bool bFolder)
        {
            bool bExcluded = false;

            bExcluded = oScanOption.IsPathExcluded(sFullItemPath, bFolder ? Scanner.ExcludeRule.Folder: Scanner.ExcludeRule.File, true);

            try
            {
                Settings oSettings = Settings.GetInstance();
                if (sFullItemPath.Length <= 32000 && ((ZlpIOHelper.GetFileAttributes(sFullItemPath) & FileAttributes.Hidden) == FileAttributes.Hidden) && oSettings._Configurations.AllowHiddenFiles == false)
                {
                    bExcluded = true;
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed to check file attributes: " + sFullItemPath, ex);
            }
            
            return bExcluded;
        }

        private bool IsExtensionExcluded(string ext)
        {	
			return m_excludedExtensions.ContainsKey(ext);
		}

        /// <summary>
        /// True when there is no include list, when isBackupAndOCR is set, or when the lowercased
        /// extension is listed; with the list {".doc"}, ".DOC" passes and ".txt" fails.
        /// </summary>
        private bool IsExtensionIncluded(string ext)
        {
            return (m_includedExtensions.Count <= 0) || isBackupAndOCR || (m_includedExtensions.ContainsKey(ext.ToLower()));
        }


        /// <summary>
        /// Asks the versioning manager using the path with the long-path marker trimmed, but adds
        /// the info object itself; the first addition raises eventSearchStarted once.
        /// </summary>
        private void vAddFileToBackupList(IZlpFileSystemInfo oFileInfo)
        {
            if (CoreStaticMembers.oVersioningManager.IsBackupNeeded(PathHelper.TrimLongPathSymbol(oFileInfo.FullName)))
            {
                this.m_pBackupList.AddEntry(oFileInfo, false, BackupManager.PendingReason.NotBackedUp);                
                if (eventSearchStarted != null && bEventSent == false)
                {
                    eventSearchStarted();
                    bEventSent = true;
                }
            }
        }

		/// <summary>
		/// Depth-first walk that uses an explicit stack, so deep trees don't deepen the call stack.
		/// Each popped path is handled inside its own try, so an error in one folder is logged and
		/// the loop goes on with the next.
		/// </summary>
		private void recursiveSearch(string curRoot,bool bSearchOnly)
		{	
            if (bCancle == true)
                return;

            CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch START ", LogActionStatus.Success, LogActionType.ExceptionException);

            try
            {
                Stack<string> directories = new Stack<string>(20);
                directories.Push(curRoot); 

				while (directories.Count > 0)
				{

					try
					{

                        #region Populate directories

                        // Pops and normalizes the path; it passes through GetWindowsPhysicalPath
                        // again when the directory info is built.
                        string currentDir = PathHelper.GetWindowsPhysicalPath(directories.Pop());
				    
                        ZlpDirectoryInfo path;
                        try
                        {
                            path = new ZlpDirectoryInfo(PathHelper.GetWindowsPhysicalPath(currentDir));
                        }
                        catch (Exception ex)
                        {

                            CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch skipping Iterating Folder :: " + currentDir + "Ex Message : " +  ex.Message, LogActionStatus.Success, LogActionType.ExceptionException);
                            continue;
                        }

                        CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch Iterating Folder :: " + path.FullName, LogActionStatus.Success, LogActionType.FileAccessible);
                        // Skips the job folder and everything under it. Both sides get a trailing
                        // backslash, and the first JobFolder-length characters are compared
                        // ignoring case, so JobFolder "C:\Jobs" matches "C:\Jobs\x".
                        if ((string.Compare(PathHelper.AddBS(Settings.GetInstance()._DalvoniaPaths.JobFolder), 0, PathHelper.AddBS(currentDir), 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0))
                        {
                            CoreStaticMembers.ologger.LogToFile("Skip populating job directory");
                            continue;
                        }

                        #endregion

                    /////////////// Files /////////////// 

                        if (((path.Attributes & System.IO.FileAttributes.Directory) == 0))	// not directory
					    {
                            // The popped path is a file, which happens when the constructor was
                            // given a file as root; a normal scan runs it through the same filters
                            // as folder contents.
                            if (!bSearchOnly)//normal Scan
                            {
						        /**
						         * Skip this file if it's an exclude extension.
						         * Note, we no longer check the wild card list. Extension may be empty for file without extension.
						         */
                                
							    if( IsExcluded(path.FullName, false) == false )
							    {
								    if(IsExtensionExcluded( path.Extension) == false)
								    {	
									    if(IsExtensionIncluded(path.Extension))
							            {	
                                            #region Add File
                                            if (bCancle == true)
                                                return;
                                            string windowsPhysicalPath = PathHelper.GetWindowsPhysicalPath(path.FullName);
                                            ZlpFileInfo srcFile = null;                                            
                                            srcFile = new ZlpFileInfo(windowsPhysicalPath);

                                            if (srcFile.Exists)
                                            { 
                                                vAddFileToBackupList(srcFile);
                                                DataXMLHandler.nPopulatedCount++;
                                                CoreStaticMembers.oVersioningManager.ConsumeItem(srcFile.FullName);                                                
                                            }
                                            else
                                            {
                                                CoreStaticMembers.ologger.LogToFile("File is inaccessible: " + srcFile.FullName);
                                            }

                                            #endregion
                                        }
                                    }
								    else
								    {
                                        CoreStaticMembers.ologger.LogToFile(string.Format("Extensions: {0} -- Excluded from backup",path.Extension));

								    }
							    }
							    else
							    {
                                    CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} -- Excluded from backup",path.FullName));
							    }
                            }
                            else //search only case
                            {
                                ZlpFileInfo srcFile = new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(path.FullName));
                                vAddFileToBackupList(srcFile);
                            }
                            // Returns from the whole walk, not just from this item.
                            return;
					    }
					    else
					    /////////////// Folders /////////////// 
					    {						
						    // is directory						
						    ZlpDirectoryInfo zDirInfo = new ZlpDirectoryInfo(currentDir);

                            // A junction is skipped outright when DontFollowJunctions is set;
                            // otherwise it is resolved to its target below.
                            if ((Settings.GetInstance()._Configurations.DontFollowJunctions == true) && ((zDirInfo.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint))
                            {
                                CoreStaticMembers.ologger.LogToFile("Skipping junction point due to user configuration: " + zDirInfo.FullName);
                                continue;
                            }
                            else if (Settings.GetInstance()._Configurations.DontFollowJunctions == false && ((zDirInfo.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint))
                            {
                                #region Junction Check

                                try
                                {   
                                    // An inaccessible junction is skipped. An exception while
                                    // resolving is logged, and the folder is then walked under its
                                    // own path.
                                    if (JunctionPoint.IsReparsePointAccessible(currentDir) == true)
                                    {
                                        string junctionDest = PathHelper.AddBS(JunctionPoint.GetTarget(currentDir, false));

                                        if (!string.IsNullOrEmpty(junctionDest))
                                        {
                                            ZlpDirectoryInfo tempDir = new ZlpDirectoryInfo(junctionDest);

                                            // Skips a junction that points at one of its own
                                            // ancestors, so the walk can't loop: with currentDir
                                            // "C:\A\B\Link" and target "C:\A\", the start of
                                            // currentDir equals the target.
                                            if (string.Compare(tempDir.FullName, 0, currentDir, 0, tempDir.FullName.Length, true) == 0)
                                            {
                                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch : Junction point pointing to one of  its parents, skip it DirName : " + currentDir + "  JunctionDestination : " + junctionDest, LogActionStatus.Success, LogActionType.ExceptionException);
                                                continue;
                                            }

                                            // From here on currentDir is the target, so the later
                                            // job folder check, isPartOfJunction and empty-folder
                                            // handling use the target, while the listings below
                                            // still read path.FullName.
                                            currentDir = junctionDest;
                                        }
                                    }
                                    else
                                    {
                                        continue; //not accessable junction point
                                    }
                                }
                                catch (Exception ex)
				                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch Excpetion when retriving junction point  ::: " + ex.Message + path.FullName, LogActionStatus.Success, LogActionType.ExceptionException);
                                }
                                #endregion
                            }

                            // A second job folder check against the possibly redirected
                            // currentDir, this time without added backslashes.
                            if ((string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, currentDir, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length,true) == 0))
                            {
                                CoreStaticMembers.ologger.LogToFile("Skip populating job directory");
                                continue;
                            }

                            string[] subDirs;
                            try
                            {
                                // Subfolder paths lose the long-path prefix here and get their
                                // physical form back when pushed. An access or not-found error
                                // skips the whole folder, its files included.
                                ZlpDirectoryInfo[] subDirsInfo = ZlpIOHelper.GetDirectories(path.FullName, "*");
                                List<string> temp = new List<string>();
                                foreach(ZlpDirectoryInfo dir in subDirsInfo )
                                {
                                    temp.Add(ZlpIOHelper.ForceRemoveLongPathPrefix(dir.FullName));
                                }
                                
                                subDirs = temp.ToArray();
                            }
                            catch (UnauthorizedAccessException)
                            {
                                continue;
                            }
                            catch (System.IO.DirectoryNotFoundException)
                            {
                                continue;
                            }

                            ZlpFileInfo []files = null;
                            try
                            {
                                files = path.GetFiles();
                            }
                            catch (UnauthorizedAccessException )
                            {
                                continue;
                            }
                            catch (System.IO.DirectoryNotFoundException)
                            {
                                continue;
                            }
                            // Computed once per folder: true if this folder or any ancestor below
                            // the drive root is a reparse point.
                            bool bIsJunction = isPartOfJunction(currentDir);                            

						    foreach(ZlpFileInfo f in files)
						    {             
                                try
                                {
                                    // Inside a junction tree each file is resolved through
                                    // GetTarget. When junctions are followed and a target comes
                                    // back, the target's info replaces the file; exclusion is
                                    // still checked on the listed path, while the extension comes
                                    // from the target.
                                    string junctionDest = (bIsJunction == true) ? JunctionPoint.GetTarget(ZlpIOHelper.ForceRemoveLongPathPrefix(f.FullName),false) : "";

                                    ZlpFileInfo srcFile = new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(f.FullName));
                                    
                                    if (!Settings.GetInstance()._Configurations.DontFollowJunctions && junctionDest != string.Empty)
                                    {
                                        srcFile = new ZlpFileInfo(PathHelper.GetWindowsPhysicalPath(junctionDest));
                                    }
                                    
									if (!bSearchOnly)//normal scan
									{
                                      
										if (!IsExcluded(PathHelper.GetWindowsPhysicalPath(f.FullName), false) && !IsExtensionExcluded(srcFile.Extension) && IsExtensionIncluded(srcFile.Extension))
										{
											// Cancel is checked both before and after the backup
											// list add, so a cancel raised during AddEntry stops
											// the walk before counting.
											if (bCancle == true)
												return;			

                                            vAddFileToBackupList(srcFile);
											
                                            if (bCancle == true)
												return;
                                            DataXMLHandler.nPopulatedCount++;
                                            // ConsumeItem gets the listed path, not a junction
                                            // target.
                                            CoreStaticMembers.oVersioningManager.ConsumeItem(PathHelper.GetWindowsPhysicalPath(f.FullName));                                                  
										}										
									}
									else //Search only
									{
										// Search-only mode skips the file filters and the counter.
										vAddFileToBackupList(srcFile);

									}
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch skipping File :: " + f.FullName + " Ex Message : " + ex.Message, LogActionStatus.Success, LogActionType.ExceptionException);
                                }
						    }

						    // Excluded subfolders are never pushed, so their whole subtree is
						    // skipped; since the stack is last-in, first-out, the last listed
						    // subfolder is walked first.
						    foreach(string d in subDirs)
						    {		
							    if (!IsExcluded(d,true)) // Just skip the dir + sub dirs if they are excluded
							    {
								    directories.Push(PathHelper.GetWindowsPhysicalPath(d));
							    }
						    }

						    // In Intelli mode with empty folders kept, a folder with no subfolders
						    // and no files becomes a backup entry itself, and a non-empty folder
						    // the versioning manager reports as backed up is counted and consumed.
						    if ((Settings.GetInstance().IsIntelli()) && (!Settings.GetInstance()._Configurations.ExcludeEmptyFolders))
						    {
							    if (subDirs.Length == 0 && files.Length == 0) // Empty Folder
							    {
								    if (false == IsExcluded(currentDir, true))
								    {	
									    if (bCancle == true)
										    return;
									    string windowsPhysicalPath = PathHelper.GetWindowsPhysicalPath(currentDir);
                                        vAddFileToBackupList(new ZlpDirectoryInfo(windowsPhysicalPath));
									    
                                        if (bCancle == true)
										    return;
                                        DataXMLHandler.nPopulatedCount++;
									    CoreStaticMembers.oVersioningManager.ConsumeItem(currentDir);
								    }
							    }	
							    else if (CoreStaticMembers.oVersioningManager.IsBackedup(currentDir)) //not empty folder, is it present in File versioning?
							    {
                                    CoreStaticMembers.ologger.LogToFile("File is already backed up: " + currentDir);
                                    DataXMLHandler.nPopulatedCount++;
								    CoreStaticMembers.oVersioningManager.ConsumeItem(currentDir);									
							    }
						    }			    					

                        }
                    }
					catch(Exception e1)
					{
                        CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch (contiue Next Direcotry ...) Exception Msg :: ", e1);
					}
                }//while
			}
			catch (Exception e)
			{
	            CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch Exception :: ", e);
			}	
		}

        /// <summary>
        /// Walks up by cutting off the last backslash segment and reports whether any level is a
        /// reparse point. For "C:\A\B" it checks "C:\A\B" and then "C:\A"; at "C:" the loop stops,
        /// so the drive root is never checked. Any exception gives false.
        /// </summary>
        private bool isPartOfJunction(string path)
        {
            string temp = path;

            try
            {
                    do
                    {
                        ZlpDirectoryInfo dir = new ZlpDirectoryInfo(temp);

                        if ((dir.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
                            return true;

                        temp = temp.Substring(0, temp.LastIndexOf('\\')).TrimEnd(new char[] { '\\' });
                    }
                    while (temp.IndexOf('\\') != -1);
            }
            catch (Exception)
            {
                
                
            }
            return false;
        }
	}
}
