/*
 * Collects paths of items whose shell display should refresh. On a repeating timer it passes each
 * path and its ancestors to the icon overlay handler and asks the Windows shell to refresh the
 * path. vAddItem and vRemoveItem edit a dictionary shared with the timer thread under a lock; the
 * timer handler snapshots and clears it, then works on the snapshot outside the lock. Nothing is
 * processed until vStartShellNotifyHandler runs, and vStopShellNotifyHandler halts the timer.
 */
using System.Collections.Generic;
using System.Threading;
using Dalvonia.CommonTypes;
using ZetaLongPaths;
using System;

namespace Dalvonia
{
    public class ShellNotifyHandler
    {
        #region Properties
        bool bIsIconOvelryEngineEnabled;

        public bool IsIconOvelryEngineEnabled
        {
            get { return bIsIconOvelryEngineEnabled; }
            set { bIsIconOvelryEngineEnabled = value; }
        }

        /// <summary>
        /// Drives oShellNotifyTimer_Elapsed; it is created in the constructor but only started by
        /// vStartShellNotifyHandler.
        /// </summary>
        System.Timers.Timer oShellNotifyTimer;

        /// <summary>
        /// In milliseconds; read only when vStartShellNotifyHandler runs, so later changes do not
        /// affect a running timer.
        /// </summary>
        int nShellNotifyTimeInterval = 30000;

        public int ShellNotifyTimeInterval
        {
            get { return nShellNotifyTimeInterval; }
            set { nShellNotifyTimeInterval = value; }
        }

        /// <summary>
        /// True on Windows NT version 6 or later; SHChangeNotify is called only when this is set.
        /// </summary>
        bool bIsCallShellNotify;

        /// <summary>
        /// Pending items keyed by the string form of Platform.ComputeHashEx of the path, with the
        /// path itself as the value; the dictionary is also the lock object.
        /// </summary>
        Dictionary<string, string> DicCurrentlyBackedUpFilesParents;

        #endregion

        #region API
        /// <summary>
        /// Shell32 notification that tells the shell an item changed so it can refresh its display.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        static extern void SHChangeNotify(HChangeNotifyEventID wEventId,
           HChangeNotifyFlags uFlags,
            IntPtr dwItem1,
              IntPtr dwItem2);
        #endregion
        #region Consturctor
        public ShellNotifyHandler()
        {
            DicCurrentlyBackedUpFilesParents = new Dictionary<string, string>();
            OperatingSystem osInfo = Environment.OSVersion;

            bIsCallShellNotify = (osInfo.Platform == PlatformID.Win32NT) && (osInfo.Version.Major >= 6);

            oShellNotifyTimer = new System.Timers.Timer();
        }
        #endregion
        #region Public Functions

        public void vStartShellNotifyHandler()
        {
            oShellNotifyTimer.Interval = nShellNotifyTimeInterval;
            oShellNotifyTimer.Elapsed += oShellNotifyTimer_Elapsed;
            oShellNotifyTimer.Enabled = true;
        }

        /// <summary>
        /// Queues a path for the next tick; a path already queued under the same hash key is left
        /// as it is. Exceptions are logged, not thrown.
        /// </summary>
        public void vAddItem(string sItemPath, bool bRemoveIcon = false)
        {
            try
            {
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    string sItemKey = Platform.ComputeHashEx(sItemPath).ToString();

                    if (!DicCurrentlyBackedUpFilesParents.ContainsKey(sItemKey))
                        DicCurrentlyBackedUpFilesParents.Add(sItemKey, sItemPath);
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vAddItem Exception .... Ex Message " + ex.Message);
            }
        }

        /// <summary>
        /// Drops a queued path before the timer reaches it and logs the removal; unknown paths are
        /// ignored.
        /// </summary>
        public void vRemoveItem(string sItemPath, bool bRemoveIcon = false)
        {
            try
            {
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    string sItemKey = Platform.ComputeHashEx(sItemPath).ToString();

                    if (DicCurrentlyBackedUpFilesParents.ContainsKey(sItemKey))
                    {
                        DicCurrentlyBackedUpFilesParents.Remove(sItemKey);
                        CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vRemoveItem ::: " + sItemPath);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vRemoveItem Exception .... Ex Message " + ex.Message);
            }
        }

        void oShellNotifyTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // An empty culture name gives the invariant culture for this thread-pool thread.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);

            // Disabled while working so ticks cannot overlap; the finally block re-enables it even
            // after an exception.
            oShellNotifyTimer.Enabled = false;
            try
            {
                string[] stItemPathsKeys;

                // Snapshot and clear under the lock, so items added during processing wait for the
                // next tick.
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    stItemPathsKeys = new string[DicCurrentlyBackedUpFilesParents.Count];
                    DicCurrentlyBackedUpFilesParents.Values.CopyTo(stItemPathsKeys, 0);
                    DicCurrentlyBackedUpFilesParents.Clear(); 
                }

                foreach (string stNewItems in stItemPathsKeys)
                {
                    List<string> lstSubParents = new List<string>();
                    lstSubParents = lstGetAllParentsonPath(stNewItems);

                    if (lstSubParents != null)
                    {
                        foreach (string stSubParents in lstSubParents)
                        {
                            if (CoreStaticMembers.oIconOverlayhandler != null)
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(stSubParents, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                        }
                    }

                    if (bIsCallShellNotify)
                    {
                        // Auto marshalling produces a UTF-16 copy on NT, matching SHCNF_PATHW; the
                        // finally block frees it even if the call throws.
                        IntPtr pItemPath = System.Runtime.InteropServices.Marshal.StringToHGlobalAuto(stNewItems);
                        try
                        {
                            SHChangeNotify(HChangeNotifyEventID.SHCNE_UPDATEITEM, HChangeNotifyFlags.SHCNF_PATHW | HChangeNotifyFlags.SHCNF_FLUSH, pItemPath, System.IntPtr.Zero);
                        }
                        finally
                        {
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(pItemPath);
                        }
                    }
                    // Removes the same path again if vAddItem queued it while it was being
                    // processed.
                    lock (DicCurrentlyBackedUpFilesParents)
                    {
                        DicCurrentlyBackedUpFilesParents.Remove(Platform.ComputeHashEx(stNewItems).ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ oShellNotifyTimer_Elapsed Exception .... Ex Message " + ex.Message);
            }
            finally
            {
                oShellNotifyTimer.Enabled = true;
            }
        }
        #endregion
        #region public functions
        /// <summary>
        /// Only stops the timer; queued items stay in the dictionary.
        /// </summary>
        public void vStopShellNotifyHandler()
        {
            if (oShellNotifyTimer != null)
                oShellNotifyTimer.Stop();
        }
        #endregion
        #region Private functions

        /// <summary>
        /// Returns the path followed by each ancestor, stopping before the drive root: C:\a\f.txt
        /// yields itself and then its parent folder, but not C:\. A root path yields an empty list,
        /// and on an exception the items gathered so far are returned.
        /// </summary>
        private List<string> lstGetAllParentsonPath(string sPath)
        {
            List<string> lstSubParents = new List<string>();
			try  {
            string stDrive = ZlpPathHelper.GetPathRoot(sPath);

            if ((stDrive + System.IO.Path.DirectorySeparatorChar.ToString()).ToLower() == sPath.ToLower())
                return lstSubParents;

            string sTempPath = sPath;

            while (true)
            {
                lstSubParents.Add(sTempPath);
                sTempPath = ZlpPathHelper.GetParentPath(sTempPath).ToString();

                if ((ZlpPathHelper.GetPathRoot(sTempPath) + System.IO.Path.DirectorySeparatorChar.ToString()).ToLower() == sTempPath.ToLower())
                    break;
            }
			}catch(Exception ex)
			{
				CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ lstGetAllParentsonPath Exceptiion ::: " + ex.Message);
			}
            return lstSubParents;
        }
        #endregion

    }

    /// <summary>
    /// Its only constructor is private, so instances can be created only inside this class.
    /// </summary>
    public class ShellNotifyItem
    {
        public string sItemPath;
        bool bRemoveIcon;
        #region Constructor
        private ShellNotifyItem(string _sItemType, bool _bRemoveIcon)
        {
            this.sItemPath = _sItemType;
            this.bRemoveIcon = _bRemoveIcon;
        }
        #endregion
    }
}
