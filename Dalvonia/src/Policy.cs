/*
 * Maintains the local policy XML that drives backup selection and settings. It reads, compares,
 * rewrites and resets that file, and turns its sections into the derived files the backup engine
 * reads: filters, hybrid filters, auto-exclude lists, rules, smart-selection extensions, the queue
 * GUI file and the data XML. ApplyPolicy is the main entry point; it loads settings into the
 * shared Settings singleton, saves the policy, then runs ApplyFilters, ApplyHybridFilters,
 * GenerateAutoExcludeXML, ApplyPolicyExtensions, vGenerateDataXML and UpdateManualSelections in
 * that order, so later steps read files earlier ones wrote. ComparePolicies classifies how an
 * incoming policy differs from the stored one, while ApplyDataonPolicy, ApplySettingsonPolicy and
 * the reset methods rebuild or clear sections. Static registry helpers manage the Run entries,
 * shell-extension registration and per-user lock values, and most methods work through the static
 * _settingsObj paths and configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Management;
using static Dalvonia.Scanner;
using System.Diagnostics;
using System.Threading;
using LanreNor;
using GenieLog;
using DalvoniaWatcher.GSFilters;
using System.Runtime.InteropServices;
using static Dalvonia.Scheduler.WindowsTaskScheduler;
using System.Text;
using Dalvonia.Core.OCR;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace Dalvonia
{
    public class Policy
    {
        /// <summary>
        /// Result of GetInstallationPolicy, derived from the InstallFlag value under the product's
        /// uninstall key. WriteRunCommandInRegistry uses it to pick the hive for the startup entry:
        /// PermissionError makes it change nothing, Undetermined and AllUsers select HKLM, and
        /// CurrentUser selects HKCU.
        /// </summary>
        private enum InstallationFlag
        {
            /// <summary>
            /// Returned when reading the registry throws, and also left in place when the stored
            /// InstallFlag text is present but is not an integer.
            /// </summary>
            PermissionError = -1,
            /// <summary>
            /// Client did not used the installer to install
            /// </summary>
            Undetermined = 0,
            /// <summary>
            /// Chosen when InstallFlag parses to any integer other than 0.
            /// </summary>
            CurrentUser = 1,
            /// <summary>
            /// Chosen when InstallFlag parses to exactly 0, so the stored number and the enum value
            /// do not match numerically.
            /// </summary>
            AllUsers = 2
        }
        public bool IsColdStorageSS = false;
        /// <summary>
        /// Native shlwapi PathCanonicalize, which collapses "." and ".." segments into dst. The
        /// caller must size dst; MyPathCanonicalize passes a builder with a capacity of 32000
        /// characters.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool PathCanonicalize([Out] StringBuilder dst, string src);

        /// <summary>
        /// Captured once when the type is initialised and shared by every instance and every static
        /// method here, so all of them read and write the same path set and configuration object
        /// that Settings.GetInstance returns.
        /// </summary>
        private static Settings _settingsObj = Settings.GetInstance();

        /// <summary>
        /// Clears the regular (non cold-storage) selection from the saved policy: every category
        /// flag under Policy/Data is set to "0", custom items and the Filters and OCRFilters
        /// sections are emptied, and the data-selection file is deleted before the policy is saved
        /// back. The cold-storage flag CSSS and the FiltersCS section are left untouched;
        /// RemoveColdStorageData handles those.
        /// </summary>
        public void RemoveHotStorageData()
        {
            XmlDocument xdoc = new XmlDocument();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            // Load throws if the policy file is missing or malformed; nothing in this method
            // catches it, so the caller sees the exception and no file is changed.
            xdoc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);

            // Each category flag is changed only when its node already exists; a missing category
            // is not created, so a policy lacking a node keeps lacking it after this method.
            XmlNode n = xdoc.SelectSingleNode("Policy/Data/Desktop");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Mail");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Documents");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Bookmarks");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Photos");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Music");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Videos");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Office");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Financial");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Books");
            if (n != null)
                n.InnerText = "0";

            // RemoveAll drops both the child nodes and the attributes of CustomItems, but the
            // empty element itself stays in the document, which ComparePolicies relies on when it
            // later reads Policy/Data/CustomItems.
            XmlNode CustomItems = xdoc.SelectSingleNode("Policy/Data/CustomItems");
            if(CustomItems!=null)
                CustomItems.RemoveAll();

            // Filters and OCRFilters are emptied in place, not removed, so a later ApplyFilters
            // finds them with no children and writes an empty filters file.
            XmlNode FiltersNode = xdoc.SelectSingleNode("Policy/Filters");
            if(FiltersNode!=null)
                FiltersNode.RemoveAll();

            FiltersNode = xdoc.SelectSingleNode("Policy/OCRFilters");
            if (FiltersNode != null)
                FiltersNode.RemoveAll();

           
            // The selection file is deleted before the policy is saved, so if DeleteFile throws,
            // the in-memory edits are lost and the policy file keeps its old content.
            ZetaLongPaths.ZlpIOHelper.DeleteFile(Settings.GetInstance()._DalvoniaPaths.DataSelectionPath);
            Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.PolicyXMLPath);
        }

        /// <summary>
        /// Cold-storage counterpart of RemoveHotStorageData: only the CSSS flag, the FiltersCS
        /// section and the free-account data-selection file are cleared, and the regular categories
        /// and filters stay as they are.
        /// </summary>
        public void RemoveColdStorageData()
        {
            XmlDocument xdoc = new XmlDocument();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            xdoc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);

            // CSSS holds the cold-storage smart-selection value written by ApplyDataonPolicy as
            // the integer of a DalvoniaData value; "0" here means no cold-storage categories.
            XmlNode n = xdoc.SelectSingleNode("Policy/Data/CSSS");
            if (n != null)
                n.InnerText = "0";

            XmlNode FiltersNode = xdoc.SelectSingleNode("Policy/FiltersCS");
            if(FiltersNode!=null)
                FiltersNode.RemoveAll();

            // Deleted before the save, so a failing delete leaves the policy file unchanged.
            ZetaLongPaths.ZlpIOHelper.DeleteFile(Settings.GetInstance()._DalvoniaPaths.DataSelectionFreePath);

            Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.PolicyXMLPath);
        }

        /// <summary>
        /// Returns the client to a default state. It clears every data category and custom item,
        /// resets the schedule, throttle and behaviour settings, empties all filter sections,
        /// deletes derived files (filters, hybrid filters, data selections, queue files,
        /// auto-exclude extension file), regenerates auto-exclude and rules from the install
        /// templates, reloads configuration, removes scheduled tasks, resets overlays, unregisters
        /// shell extensions and clears passcode and uninstall lock. Several steps catch and log
        /// their own errors, but the loads, the unguarded deletes and the final config save can
        /// throw out of the method.
        /// </summary>
        public void ResetPolicy()
        {
            XmlDocument xdoc = new XmlDocument();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            xdoc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);
            // Unlike RemoveHotStorageData, this also zeroes CSSS, so both hot and cold selections
            // are cleared.
            XmlNode n = xdoc.SelectSingleNode("Policy/Data/Desktop");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Mail");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Documents");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Bookmarks");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Photos");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Music");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Videos");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Office");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Financial");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/Books");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Data/CSSS");
            if (n != null)
                n.InnerText = "0";

            XmlNode CustomItems = xdoc.SelectSingleNode("Policy/Data/CustomItems");
            if(CustomItems!=null)
                CustomItems.RemoveAll();

            // Settings are set to fixed default texts, but again only for nodes that exist; a
            // policy missing, say, ThrottleStartTime keeps missing it.
            n = xdoc.SelectSingleNode("Policy/Settings/EnableBackupInterval");
            if (n != null)
                n.InnerText = "1";

            n = xdoc.SelectSingleNode("Policy/Settings/BackupInterval");
            if (n != null)
                n.InnerText = "120";

            n = xdoc.SelectSingleNode("Policy/Settings/ScheduleStartTime");
            if (n != null)
                n.InnerText = "-1";

            n = xdoc.SelectSingleNode("Policy/Settings/ScheduleEndTime");
            if (n != null)
                n.InnerText = "-1";

            n = xdoc.SelectSingleNode("Policy/Settings/PostBackupPowerActions");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Settings/BackupPowerActionsType");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Settings/ForceClose");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Settings/ThrottleEnabled");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Settings/EnableTimedThrottling");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Settings/ThrottleStartTime");
            if (n != null)
                n.InnerText = "-1";

            n = xdoc.SelectSingleNode("Policy/Settings/ThrottleEndTime");
            if (n != null)
                n.InnerText = "-1";

            n = xdoc.SelectSingleNode("Policy/Settings/ScheduleDays");
            if (n != null)
                n.InnerText = "127";

            n = xdoc.SelectSingleNode("Policy/Settings/AllowPause");
            if (n != null)
                n.InnerText = "1";

            n = xdoc.SelectSingleNode("Policy/Settings/AllowHiddenFiles");
            if (n != null)
                n.InnerText = "0";

            n = xdoc.SelectSingleNode("Policy/Settings/AllowAppExit");
            if (n != null)
                n.InnerText = "1";

            n = xdoc.SelectSingleNode("Policy/Settings/RunBackupNow");
            if (n != null)
                n.InnerText = "1";

            n = xdoc.SelectSingleNode("Policy/Settings/FullScanInterval");
            if (n != null)
                n.InnerText = "0";

            // First save of the reset settings; the filter sections are cleared afterwards on the
            // same in-memory document and saved again further down.
            Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.PolicyXMLPath);

            // The data XML is replaced by a document with an empty Data root, so the engine sees
            // no selected items even before vGenerateDataXML is run again.
            XmlDocument xdocData = new XmlDocument();
            XmlElement root = xdocData.CreateElement("Data");
            xdocData.AppendChild(root);
            Settings.SaveXml(xdocData, _settingsObj._DalvoniaPaths.DataXMLPath);

            // These edits happen after the first save, so they reach disk only through the second
            // SaveXml call below; removing that call would leave the old filters in the policy
            // file.
            XmlNode FiltersNode = xdoc.SelectSingleNode("Policy/Filters");
            if (FiltersNode != null)
                FiltersNode.RemoveAll();

            FiltersNode = xdoc.SelectSingleNode("Policy/FiltersCS");
            if (FiltersNode != null)
                FiltersNode.RemoveAll();

            FiltersNode = xdoc.SelectSingleNode("Policy/OCRFilters");
            if (FiltersNode != null)
                FiltersNode.RemoveAll();

            // Setting InnerText to "" already removes the children; RemoveAll then also strips any
            // attributes on GlobalExclude.
            FiltersNode = xdoc.SelectSingleNode("Policy/GlobalExclude");
            if (FiltersNode != null)
            {
                FiltersNode.InnerText = "";
                FiltersNode.RemoveAll();
            }
                

            // Hybrid filters are optional, so any failure here, from the node edit or from
            // deleting the hybrid filters file, is swallowed without a log entry.
            try
            {
                FiltersNode = xdoc.SelectSingleNode("Policy/HybridFilters");
                if (FiltersNode != null)
                {
                    FiltersNode.InnerText = "";
                    FiltersNode.RemoveAll();
                }
                    
                ZlpIOHelper.DeleteFile(_settingsObj._DalvoniaPaths.HybridFiltersPath);
            }
            catch (Exception) { }

            // The compiled filters file is deleted so no stale filter rules remain; a failure is
            // logged and the reset continues.
            try
            {
                ZlpIOHelper.DeleteFile(_settingsObj._DalvoniaPaths.FiltersPath);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.FiltersPath);
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
            }

            // Second save, which writes the emptied Filters, FiltersCS, OCRFilters, GlobalExclude
            // and HybridFilters sections.
            Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.PolicyXMLPath);

            // Both data-selection files (regular and free account) are deleted independently so
            // one failure does not stop the other.
            try
            {
                ZlpIOHelper.DeleteFile(_settingsObj._DalvoniaPaths.DataSelectionPath);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.DataSelectionPath);
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
            }

            try
            {
                ZlpIOHelper.DeleteFile(_settingsObj._DalvoniaPaths.DataSelectionFreePath);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed to delete: " + _settingsObj._DalvoniaPaths.DataSelectionFreePath);
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
            }

            // The editable smart-selection file is overwritten with the read-only base copy,
            // undoing extension edits made through EditSmartSelectionExclude; the copy is skipped
            // when either path is not configured.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath) && !string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath))
            {
                try
                {
                    ZlpIOHelper.CopyFile(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath, true);
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException(string.Format("Failed to Copy \"{0}\" to \"{1}\"", _settingsObj._DalvoniaPaths.SmartSelectionXMLPath, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath));
                    CommonTypes.CoreStaticMembers.ologger.LogException("Exception: ", ex);
                }
            }


            // The auto-exclude extension file (built by SaveExcludeFilters) is removed; errors are
            // ignored here, but the same path is deleted again further down without a try block.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                try
                {
                    ZlpIOHelper.DeleteFile(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }

                catch (System.Exception) { }
            }

            // Queue.xml and QueueGUI.xml in the job folder are removed, clearing manual selections
            // that UpdateManualSelections would otherwise merge back into the data XML; these
            // deletes are not wrapped in try blocks.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.JobFolder))
            {
                ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(_settingsObj._DalvoniaPaths.JobFolder, "Queue.xml"));
                ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(_settingsObj._DalvoniaPaths.JobFolder, "QueueGUI.xml"));
            }

            // Template files shipped in RootDirectory are used to rebuild the defaults.
            // RootDirectory is joined by plain concatenation, so it must end with a separator for
            // the file names to resolve.
            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.RootDirectory))
            {
                if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPath))
                {
                    try
                    {
                        // The whole AutoExclude.xml template document is passed;
                        // GenerateAutoExcludeXML uses its InnerXml, which still contains the
                        // AutoExclude root that the later "AutoExclude/Item" query needs.
                        XmlDocument throwaway = new XmlDocument();
                        throwaway.Load(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml");
                        this.GenerateAutoExcludeXML(throwaway, _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException(String.Format("Failed to generate auto exclude XML"));
                        CommonTypes.CoreStaticMembers.ologger.LogException("Exception: ", ex);
                    }
                }

                // Rules are restored by copying the shipped Rules.xml over the working copy,
                // overwriting it.
                if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.RulesXMLPath))
                {
                    try
                    {
                        ZlpIOHelper.CopyFile(_settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath, true);
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException(String.Format("Failed to Copy \"{0}\" to \"{1}\"", _settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath));
                        CommonTypes.CoreStaticMembers.ologger.LogException("Exception: ", ex);
                    }
                }
            }

            if (!string.IsNullOrEmpty(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                ZlpIOHelper.DeleteFile(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
            }

            // Reloads configuration from disk so the registry and scheduler steps below act on the
            // state just written; the arguments are passed as Settings expects and their meaning
            // is defined there.
            _settingsObj.LoadConfigXML(null, false, true);

            // Overlay and context-menu registration is first aligned with the reloaded
            // configuration; the later ApplyOnRegistry(false, false) call then unregisters both,
            // so the final state has neither registered.
            ApplyOnRegistry(_settingsObj._Configurations.AllowBackupMarkers, _settingsObj._Configurations.EnableContextMenu);
            // Task names come from app settings; GetValue results are converted with ToString, so
            // a missing key would throw here rather than yield an empty name.
            string beginTaskName = _settingsObj.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.AppSettings).ToString();
            string endTaskName = _settingsObj.GetValue("AppConfig:WindowsEndBackupSchedulerTaskName", Settings.SettingsType.AppSettings).ToString();
            string startThrottleTaskName = _settingsObj.GetValue("AppConfig:WindowsStartThrottleSchedulerTaskName", Settings.SettingsType.AppSettings).ToString();
            string endThrottleTaskName = _settingsObj.GetValue("AppConfig:WindowsEndThrottleSchedulerTaskName", Settings.SettingsType.AppSettings).ToString();
            // For branded builds every occurrence of the built-in brand string in each task name
            // is replaced by the brand's ProductName, so the names match the tasks that were
            // created under the branded name.
            if (_settingsObj._brandingVars.IsBranded)
            {
                beginTaskName = beginTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                endTaskName = endTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                startThrottleTaskName = startThrottleTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                endThrottleTaskName = endThrottleTaskName.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);           
            }            
            // All four removals share one try block: if one throws, the remaining tasks are not
            // removed and only one failure is logged.
            try
            {
                StartBackupInstance.vRemoveTask(beginTaskName);
                EndBackupInstance.vRemoveTask(endTaskName);
                StartBackupInstance.vRemoveTask(startThrottleTaskName);
                StartBackupInstance.vRemoveTask(endThrottleTaskName);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed reseting schedules: ", ex);
            }
            
                // Reset the Icons
            try
            {
                // The overlay handler is optional; when it exists its engine is reset so icons no
                // longer show backup state. Failures are only logged.
                if (CommonTypes.CoreStaticMembers.oIconOverlayhandler != null)
                {
                    CommonTypes.CoreStaticMembers.oIconOverlayhandler.bResetOvelryaEngine();
                }
            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while trying to Reset IconOverlyEngine EX.Message ..." + e.Message);
            }
           

            ApplyOnRegistry(false, false);

            // In-memory configuration is reset field by field; these values reach disk only
            // through the SaveConfig call at the end of the method.
            Settings.GetInstance()._Configurations.EnablePassCode = false;
            Settings.GetInstance()._Configurations.EnableSharing = false;
            Settings.GetInstance()._Configurations.PassCode = "";
            Settings.GetInstance()._Configurations.LastFailedClientAccess = DateTime.MinValue;
            Settings.GetInstance()._Configurations.ScheduleStartTime = -1;
            Settings.GetInstance()._Configurations.ScheduleEndTime = -1;
            Settings.GetInstance()._Configurations.EnableBackupInterval = true;
            Settings.GetInstance()._Configurations.ThrottleEndTime = -1;
            Settings.GetInstance()._Configurations.ThrottleStartTime = -1;
            Settings.GetInstance()._Configurations.ThrottleEnabled = false;

            Settings.GetInstance()._Configurations.IsThrottleEnabledNow = false;
            Settings.GetInstance()._Configurations.EnableTimedThrottling = false;

            // Registry values holding the passcode hash and the uninstall lock are deleted so
            // neither survives the reset.
            RemovePassCodeEntry();
            RemoveUninstallLock();

            Settings.GetInstance().SaveConfig();
        }

        /// <summary>
        /// Compares a newly received policy with the saved one and reports the first difference
        /// found, checked in a fixed order. Selection, filter, extension, rule, auto-exclude and
        /// core settings changes return Smartdata; schedule, connection and hybrid changes return
        /// CustomItemsData combined with Smartdata; other behaviour settings return CustomItemsData
        /// alone; None means no checked value differs. Many lookups call InnerText on
        /// SelectSingleNode directly, so both documents must contain those nodes or a
        /// NullReferenceException propagates to the caller.
        /// </summary>
        public LanreNor.PolicyErrors ComparePolicies(string newPolicyXML)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Comparing policies");

            // Stays None unless an earlier check returns; it is the value returned only when every
            // comparison passes.
            LanreNor.PolicyErrors retValue = LanreNor.PolicyErrors.None; // no change in policy
            XmlDocument localPolicy = new XmlDocument();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Loading local policy from file: " + _settingsObj._DalvoniaPaths.PolicyXMLPath);
            localPolicy.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);
            XmlDocument xdocNewPolicy = new XmlDocument();
            // LoadXml throws on malformed input, and that exception is not caught here.
            xdocNewPolicy.LoadXml(newPolicyXML);

            CommonTypes.CoreStaticMembers.ologger.LogToFile("Comparing Data selection");

            //Cold Storage
            XmlNode localSS3 = localPolicy.SelectSingleNode("Policy/Data/CSSS");
            // A local policy without CSSS always counts as a change; a new policy without CSSS
            // counts as unchanged. For example local "0" and new "0" pass, local "0" and new "3"
            // return Smartdata.
            XmlNode policySS3 = xdocNewPolicy.SelectSingleNode("Policy/Data/CSSS");
            if (localSS3 == null || (policySS3 != null && localSS3.InnerText != policySS3.InnerText))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Cold Smart selection change detected");
                return LanreNor.PolicyErrors.Smartdata;
            }

            // The ten category flags are compared as text, so "1" and " 1" differ. A missing node
            // on either side throws rather than being reported as a change.
            if (localPolicy.SelectSingleNode("Policy/Data/Desktop").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Desktop").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Mail").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Mail").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Documents").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Documents").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Bookmarks").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Bookmarks").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Photos").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Photos").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Music").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Music").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Videos").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Videos").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Office").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Office").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Financial").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Financial").InnerText ||
                localPolicy.SelectSingleNode("Policy/Data/Books").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/Books").InnerText)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Smart selection change detected");
                return LanreNor.PolicyErrors.Smartdata;
            }

            // Checked only when the new policy has CustomItems; the local policy must then have it
            // too. Items are compared by count and then pairwise by position, so the same two
            // items in swapped order count as a change.
            if (xdocNewPolicy.SelectSingleNode("Policy/Data/CustomItems") != null)
            {
                if (localPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count != xdocNewPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Custom Items change detected");
                    return LanreNor.PolicyErrors.Smartdata;
                }

                for (int i = 0; i < localPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes.Count; i++)
                {
                    if (localPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes[i].InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/CustomItems").ChildNodes[i].InnerText)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Custom Items change detected");
                        return LanreNor.PolicyErrors.Smartdata;
                    }
                }
            }

            // Same count-then-position comparison as for CustomItems, applied to the exclusion
            // list; ApplyDataonPolicy writes this node with one empty item.
            if (xdocNewPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems") != null)
            {
                if (localPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count != xdocNewPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Custom exclude item change detected");
                    return LanreNor.PolicyErrors.Smartdata;
                }

                for (int i = 0; i < localPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes.Count; i++)
                {
                    if (localPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes[i].InnerText != xdocNewPolicy.SelectSingleNode("Policy/Data/CustomExcludeItems").ChildNodes[i].InnerText)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Custom exclude item change detected");
                        return LanreNor.PolicyErrors.Smartdata;
                    }
                }
            }

            // InnerXml of each filter section is compared as raw markup, so attribute order or
            // whitespace differences count as a change. If either side lacks the node, the
            // property access throws, and the catch reports a change because one side is null.
            try
            {
                if (localPolicy.SelectSingleNode("Policy/Filters").InnerXml != xdocNewPolicy.SelectSingleNode("Policy/Filters").InnerXml)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters change detected");
                    return LanreNor.PolicyErrors.Smartdata;
                }
            }
            catch (Exception)
            {
                if (localPolicy.SelectSingleNode("Policy/Filters") == null || xdocNewPolicy.SelectSingleNode("Policy/Filters") == null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters change detected");
                    return LanreNor.PolicyErrors.Smartdata;
                }
            }

            //==================Cold Storage================
            try
            {
                // Cold-storage filters follow the same raw-markup rule; a missing section on
                // either side is reported as Smartdata through the catch.
                if (localPolicy.SelectSingleNode("Policy/FiltersCS").InnerXml != xdocNewPolicy.SelectSingleNode("Policy/FiltersCS").InnerXml)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters Cold Storage change detected");
                    return LanreNor.PolicyErrors.Smartdata;
                }
            }
            catch (Exception)
            {
                if (localPolicy.SelectSingleNode("Policy/FiltersCS") == null || xdocNewPolicy.SelectSingleNode("Policy/FiltersCS") == null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters Cold Storage change detected");
                    return LanreNor.PolicyErrors.Smartdata;
                }
            }
            //==============================================
            try
            {
                // Hybrid filters use the same pattern, so a policy gaining or losing HybridFilters
                // is always reported as a selection change.
                if (localPolicy.SelectSingleNode("Policy/HybridFilters").InnerXml != xdocNewPolicy.SelectSingleNode("Policy/HybridFilters").InnerXml)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Hybrid Filters change detected");
                    return LanreNor.PolicyErrors.Smartdata;
                }
            }
            catch (Exception)
            {
                if (localPolicy.SelectSingleNode("Policy/HybridFilters") == null || xdocNewPolicy.SelectSingleNode("Policy/HybridFilters") == null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Hybrid Filters change detected");
                    return LanreNor.PolicyErrors.Smartdata;
                }
            }
            // OCR filters are compared only for intelligent-archive accounts; other accounts
            // ignore differences in this section entirely.
            if (Settings.GetInstance()._OnlineSettings.IsIntelligentArchive)
            {
                try
                {
                    if (localPolicy.SelectSingleNode("Policy/OCRFilters").InnerXml != xdocNewPolicy.SelectSingleNode("Policy/OCRFilters").InnerXml)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("OCR Filters change detected");
                        return LanreNor.PolicyErrors.Smartdata;
                    }
                }
                catch (Exception)
                {
                    if (localPolicy.SelectSingleNode("Policy/OCRFilters") == null || xdocNewPolicy.SelectSingleNode("Policy/OCRFilters") == null)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Filters change detected");
                        return LanreNor.PolicyErrors.Smartdata;
                    }
                }
            }

            // Only the Office, Financial and Misc extension items are compared, although
            // ApplyPolicyExtensions also applies Photo, Music, Video and Custom; changes to those
            // four alone do not trigger Smartdata.
            if (localPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Office']").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Office']").InnerText ||
                localPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']").InnerText ||
                localPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']").InnerText)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Extensions change detected");
                return LanreNor.PolicyErrors.Smartdata;
            }

            // Rules and auto-exclude sections are compared by inner markup and must exist in both
            // documents.
            if (localPolicy.SelectSingleNode("Policy/Rulesxml").InnerXml != xdocNewPolicy.SelectSingleNode("Policy/Rulesxml").InnerXml)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Rules change detected");
                return LanreNor.PolicyErrors.Smartdata;
            }

            if (localPolicy.SelectSingleNode("Policy/AutoExcludeXML").InnerXml != xdocNewPolicy.SelectSingleNode("Policy/AutoExcludeXML").InnerXml)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Auto exclude change detected");
                return LanreNor.PolicyErrors.Smartdata;
            }

            // These settings affect which files are selected or how they are read, so they are
            // reported with the selection result Smartdata.
            if (localPolicy.SelectSingleNode("Policy/Settings/Compression").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/Compression").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/AllowHiddenFiles").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/AllowHiddenFiles").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/BlockLevelExt").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/BlockLevelExt").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ForcedVssExt").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ForcedVssExt").InnerText)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Settings change detected");
                return LanreNor.PolicyErrors.Smartdata;
            }

            // Schedule and power-action settings return both flags combined with a bitwise OR, so
            // callers testing either flag see this change.
            if (localPolicy.SelectSingleNode("Policy/Settings/EnableBackupInterval").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableBackupInterval").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/BackupInterval").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/BackupInterval").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleStartTime").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ScheduleStartTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleDays").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ScheduleDays").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ScheduleEndTime").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/PostBackupPowerActions").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/PostBackupPowerActions").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/BackupPowerActionsType").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/BackupPowerActionsType").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ForceClose").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ForceClose").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/BlockLevelInterval").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/BlockLevelInterval").InnerText)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Schedule change detected");
                return LanreNor.PolicyErrors.CustomItemsData | LanreNor.PolicyErrors.Smartdata;
            }

            // A connection node present in the new policy but missing locally is a change; the
            // reverse, a node only in the local file, is not treated as a change here.
            XmlNode localNode = localPolicy.SelectSingleNode("Policy/Settings/AllowAllWifi");
            XmlNode policyNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/AllowAllWifi");
            if (localNode == null && policyNode != null)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return LanreNor.PolicyErrors.CustomItemsData | LanreNor.PolicyErrors.Smartdata;
            }

            XmlNode localWifiListNode = localPolicy.SelectSingleNode("Policy/Settings/WifiSafelist");
            XmlNode policyWifiListNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/WifiSafelist");
            if (localWifiListNode == null && policyWifiListNode != null)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return LanreNor.PolicyErrors.CustomItemsData | LanreNor.PolicyErrors.Smartdata;
            }

            // For EnableSSL the check is the same as above: a change is reported when the new
            // policy has the node and the local file does not.
            XmlNode localSecureConnNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableSSL");
            XmlNode policySecureConnNode = localPolicy.SelectSingleNode("Policy/Settings/EnableSSL");
            if (policySecureConnNode == null && localSecureConnNode != null)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return LanreNor.PolicyErrors.CustomItemsData | LanreNor.PolicyErrors.Smartdata;
            }

            // Values are compared only when the new policy has the node; the earlier checks
            // guarantee the local node then exists, so the InnerText reads cannot hit null.
            if ((policyNode != null && localNode.InnerText != policyNode.InnerText) ||
                (policyWifiListNode != null && localWifiListNode.InnerText != policyWifiListNode.InnerText) ||
                (localSecureConnNode != null && policySecureConnNode.InnerText != localSecureConnNode.InnerText))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Connection settings change detected");
                return LanreNor.PolicyErrors.CustomItemsData | LanreNor.PolicyErrors.Smartdata;
            }

            //hybrid
            try
            {
                // Each hybrid setting must exist in both documents and match; the first missing or
                // differing node marks the whole hybrid block as changed, and the remaining checks
                // are skipped.
                bool bIsHybridDifferent = false;
                XmlNode localHybridEnableNode = localPolicy.SelectSingleNode("Policy/Settings/EnableHybrid");
                XmlNode policyHybridEnableNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableHybrid");
                XmlNode localHybridPathNode = localPolicy.SelectSingleNode("Policy/Settings/HybridPath");
                XmlNode policyHybridPathNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/HybridPath");
                XmlNode localHybridPwdProtectionNode = localPolicy.SelectSingleNode("Policy/Settings/EnabledHybridPasswordProtection");
                XmlNode policyHybridPwdProtectionNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/EnabledHybridPasswordProtection");
                XmlNode localHybridProtectionUserNode = localPolicy.SelectSingleNode("Policy/Settings/HybridPasswordProtectionUserName");
                XmlNode policyHybridProtectionUserNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/HybridPasswordProtectionUserName");
                XmlNode localHybridUserPasswordNode = localPolicy.SelectSingleNode("Policy/Settings/HybridPasswordProtectionPassword");
                XmlNode policyHybridUserPasswordNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/HybridPasswordProtectionPassword");
                XmlNode localHybridHasLimitNode = localPolicy.SelectSingleNode("Policy/Settings/HybridHasLimit");
                XmlNode policyHybridHasLimitNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/HybridHasLimit");
                XmlNode localHybridSizeLimitNode = localPolicy.SelectSingleNode("Policy/Settings/LimitHybridSize");
                XmlNode policyHybridSizeLimitNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/LimitHybridSize");

                // Missing on either side is treated the same as a different value, so a policy
                // without EnableHybrid always reports a hybrid change.
                if (localHybridEnableNode != null && policyHybridEnableNode != null)
                {
                    if (localHybridEnableNode.InnerText != policyHybridEnableNode.InnerText)
                    {
                        bIsHybridDifferent = true;
                    }
                }
                else { bIsHybridDifferent = true; }

                if (bIsHybridDifferent == false)
                {
                    if (localHybridPathNode != null && policyHybridPathNode != null)
                    {
                        if (localHybridPathNode.InnerText != policyHybridPathNode.InnerText)
                        {
                            bIsHybridDifferent = true;
                        }
                    }
                    else { bIsHybridDifferent = true; }
                }

                if (bIsHybridDifferent == false)
                {
                    if (localHybridPwdProtectionNode != null && policyHybridPwdProtectionNode != null)
                    {
                        if (localHybridPwdProtectionNode.InnerText != policyHybridPwdProtectionNode.InnerText)
                        {
                            bIsHybridDifferent = true;
                        }
                    }
                    else { bIsHybridDifferent = true; }
                }

                if (bIsHybridDifferent == false)
                {
                    if (localHybridProtectionUserNode != null && policyHybridProtectionUserNode != null)
                    {
                        if (localHybridProtectionUserNode.InnerText != policyHybridProtectionUserNode.InnerText)
                        {
                            bIsHybridDifferent = true;
                        }
                    }
                    else { bIsHybridDifferent = true; }
                }

                if (bIsHybridDifferent == false)
                {
                    if (localHybridUserPasswordNode != null && policyHybridUserPasswordNode != null)
                    {
                        if (localHybridUserPasswordNode.InnerText != policyHybridUserPasswordNode.InnerText)
                        {
                            bIsHybridDifferent = true;
                        }
                    }
                    else { bIsHybridDifferent = true; }
                }

                if (bIsHybridDifferent == false)
                {
                    if (localHybridHasLimitNode != null && policyHybridHasLimitNode != null)
                    {
                        if (localHybridHasLimitNode.InnerText != policyHybridHasLimitNode.InnerText)
                        {
                            bIsHybridDifferent = true;
                        }
                    }
                    else { bIsHybridDifferent = true; }
                }


                if (bIsHybridDifferent == false)
                {
                    if (localHybridSizeLimitNode != null && policyHybridSizeLimitNode != null)
                    {
                        if (localHybridSizeLimitNode.InnerText != policyHybridSizeLimitNode.InnerText)
                        {
                            bIsHybridDifferent = true;
                        }
                    }
                    else { bIsHybridDifferent = true; }
                }



                // Any difference in the hybrid block returns both flags, the same result as a
                // schedule change.
                if (bIsHybridDifferent)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Hybrid settings change detected");
                    return LanreNor.PolicyErrors.CustomItemsData | LanreNor.PolicyErrors.Smartdata;
                }
            }
            catch (System.Exception ex)
            {
                // An exception while reading hybrid nodes is treated as a possible change, so the
                // caller reapplies rather than risking a missed update.
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception Parsing hybrid settings: ", ex);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Hybrid settings possible change");
                return LanreNor.PolicyErrors.CustomItemsData | LanreNor.PolicyErrors.Smartdata;
            }

            
   
            // Behaviour-only settings return CustomItemsData without Smartdata, signalling that
            // data selection need not be rebuilt.
            if (localPolicy.SelectSingleNode("Policy/Settings/GameMode").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/GameMode").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/AllowPause").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/AllowPause").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/AllowBackupMarkers").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/AllowBackupMarkers").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/AllowBatteryMode").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/AllowBatteryMode").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/EnableContextMenu").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableContextMenu").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/EnableCMInclude").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableCMInclude").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/EnableCMExclude").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableCMExclude").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/RunBackupNow").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/RunBackupNow").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ThrottleEnabled").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ThrottleEnabled").InnerText ||
                localPolicy.SelectSingleNode("Policy/Settings/ThrottleSpeedBytes").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ThrottleSpeedBytes").InnerText ||
                 localPolicy.SelectSingleNode("Policy/Settings/EnableTimedThrottling").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableTimedThrottling").InnerText ||
                 localPolicy.SelectSingleNode("Policy/Settings/ThrottleStartTime").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ThrottleStartTime").InnerText ||
                 localPolicy.SelectSingleNode("Policy/Settings/ThrottleEndTime").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/ThrottleEndTime").InnerText)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Settings change detected");
                return LanreNor.PolicyErrors.CustomItemsData;
            }

            //Local access
            XmlNode localAccNode = localPolicy.SelectSingleNode("Policy/Settings/EnableClientPasscode");
            // From here each access setting must exist in both documents; a missing node returns
            // CustomItemsData instead of throwing, unlike the earlier checks.
            XmlNode policyAccNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableClientPasscode");
            if (localAccNode == null || policyAccNode == null)
                return LanreNor.PolicyErrors.CustomItemsData;
            if(localAccNode.InnerText!=policyAccNode.InnerText)
                return LanreNor.PolicyErrors.CustomItemsData;


            // The passcode text is compared as stored in the policy; no hashing is applied here.
            XmlNode localPassNode = localPolicy.SelectSingleNode("Policy/Settings/ClientPasscode");
            XmlNode policyPassNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/ClientPasscode");
            if (localPassNode == null || policyPassNode == null)
                return LanreNor.PolicyErrors.CustomItemsData;
            if(localPassNode.InnerText!=policyPassNode.InnerText)
                return LanreNor.PolicyErrors.CustomItemsData;

            XmlNode localShareNode = localPolicy.SelectSingleNode("Policy/Settings/EnableClientSharing");
            XmlNode policyShareNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableClientSharing");
            if (localShareNode == null || policyShareNode == null)
                return LanreNor.PolicyErrors.CustomItemsData;
            if(localShareNode.InnerText!=policyShareNode.InnerText)
                return LanreNor.PolicyErrors.CustomItemsData;

            XmlNode localUninstallNode = localPolicy.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");
            XmlNode policyUninstallNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableUninstallingDalvonia");
            if (localUninstallNode == null || policyUninstallNode == null)
                return LanreNor.PolicyErrors.CustomItemsData;
            if(localUninstallNode.InnerText!=policyUninstallNode.InnerText)
                return LanreNor.PolicyErrors.CustomItemsData;

            XmlNode localIImgNode = localPolicy.SelectSingleNode("Policy/Settings/GenerateImage");
            XmlNode policyIImgNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/GenerateImage");
            if (localIImgNode == null || policyIImgNode == null)
                return LanreNor.PolicyErrors.CustomItemsData;
            if(localIImgNode.InnerText!=policyIImgNode.InnerText)
                return LanreNor.PolicyErrors.CustomItemsData;

            XmlNode localLogNode = localPolicy.SelectSingleNode("Policy/Settings/MaxImgSize");
            XmlNode policyLogNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/MaxImgSize");
            if (localLogNode == null || policyLogNode == null)
                return LanreNor.PolicyErrors.CustomItemsData;
            if(localLogNode.InnerText!=policyLogNode.InnerText)
                return LanreNor.PolicyErrors.CustomItemsData;

            // Any exception in this group, including a missing node, is reported as
            // CustomItemsData.
            try
            {
                if (localPolicy.SelectSingleNode("Policy/Settings/AllowedConnectionsTypes").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/AllowedConnectionsTypes").InnerText ||
                        localPolicy.SelectSingleNode("Policy/Settings/FullScanInterval").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/FullScanInterval").InnerText ||
                        localPolicy.SelectSingleNode("Policy/Settings/EnableRAWProcessing").InnerText != xdocNewPolicy.SelectSingleNode("Policy/Settings/EnableRAWProcessing").InnerText
                        )
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Settings change detected");
                    return LanreNor.PolicyErrors.CustomItemsData;
                }
            }


            catch
            {
                return LanreNor.PolicyErrors.CustomItemsData;
            }


            try
            {
                // AllowAppExit missing on either side counts as a change.
                XmlNode localAppExitNode = localPolicy.SelectSingleNode("Policy/Settings/AllowAppExit");

                XmlNode policyAppExitNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/AllowAppExit");

                if (policyAppExitNode == null || localAppExitNode == null || localAppExitNode.InnerText != policyAppExitNode.InnerText)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Settings change detected");
                    return LanreNor.PolicyErrors.CustomItemsData;
                }

                // The startup option is compared with the live registry state rather than the
                // local policy file: "0" means off, any other text on. A new policy with "1" while
                // no Run entry exists reports a change.
                policyAppExitNode = xdocNewPolicy.SelectSingleNode("Policy/Settings/AllowOnWindowsStart");
                if (policyAppExitNode != null)
                {
                    bool bLocalStartupFlag = policyAppExitNode.InnerText != "0";
                    if (bLocalStartupFlag != Policy.IsRunDalvoniaOnStartup())
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Startup change detected");
                        return LanreNor.PolicyErrors.CustomItemsData;
                    }
                }
            }
            catch
            {
                return LanreNor.PolicyErrors.CustomItemsData;
            }

            // Reached only when no check above returned, so this is always None.
            return retValue;
        }

        /// <summary>
        /// Reads InstallFlag from the product's uninstall key in HKLM. Empty or missing value gives
        /// Undetermined, "0" gives AllUsers, any other integer gives CurrentUser, a non-integer
        /// keeps PermissionError, and any exception while reading also gives PermissionError.
        /// </summary>
        private static InstallationFlag GetInstallationPolicy()
        {
            InstallationFlag IstallationFlag = InstallationFlag.PermissionError;
            try
            {
                Settings appSetting = Settings.GetInstance();
                // The uninstall subkey name depends on the build; IsIntelli switches to the
                // alternate key name.
                string SubKey = "Dalvonia2";

                if (appSetting.IsIntelli())
                {
                    SubKey = "DalvoniaIntelli";
                }

                // ReadRegistery returns null both when the key is absent and when the value is
                // absent, and both cases land in the Undetermined branch below.
                string InstallFlagStr = ReadRegistery(Registry.LocalMachine, "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + SubKey, "InstallFlag");
                if (!string.IsNullOrEmpty(InstallFlagStr))
                {
                    try
                    {
                        // For example a stored "0" yields AllUsers and "1" or "2" yield
                        // CurrentUser; "abc" throws FormatException, is logged, and leaves the
                        // initial PermissionError.
                        IstallationFlag = int.Parse(InstallFlagStr) == 0 ? InstallationFlag.AllUsers : InstallationFlag.CurrentUser;
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Error parsing installationFlag: ", ex);
                    }
                }
                else
                {
                    // not found
                    IstallationFlag = InstallationFlag.Undetermined;
                }
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception while reading registry: ", ex);
                IstallationFlag = InstallationFlag.PermissionError;
            }
            return IstallationFlag;
        }
        /// <summary>
        /// Returns true when a Run value named TRAY_NAME exists and is non-empty in HKLM or HKCU.
        /// During system backup ReadRegistery redirects both reads to HKLM, so only that hive is
        /// consulted.
        /// </summary>
        public static bool IsRunDalvoniaOnStartup()
        {
            string trayName = Settings.GetInstance().TRAY_NAME;
            string local = ReadRegistery(Registry.LocalMachine, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", trayName);
            string current = ReadRegistery(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", trayName);
            if (string.IsNullOrEmpty(local) && string.IsNullOrEmpty(current))
                return false;
            return true;
        }

        #region Non-Core Client  --Setting Policy-- helper functions
        /// <summary>
        /// Collects exclude entries from a filters section: only nodes whose MaskType is 1 are
        /// kept. Nodes without a readable MaskType, including comment or text nodes that have no
        /// attributes, are skipped with a log entry. Each kept entry must have a Path and a Type of
        /// 1 or less; the first path returned by GetFilteredPath becomes the filter.
        /// </summary>
        List<FileFilter> ParseExcludedFiles(XmlNodeList info)
        {
            List<FileFilter> retVal = new List<FileFilter>();
            foreach (XmlNode node in info)
            {
                int MaskType;
                try
                {
                    // Convert.ToInt32 on a non-numeric value throws FormatException, which lands
                    // in the catch and skips the node.
                    MaskType = Convert.ToInt32(node.Attributes["MaskType"].Value);
                    if (MaskType != 1)
                        continue;
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Failed reading masktype. skipping entry", ex);
                    continue;
                }

                // A missing or unreadable Type stays -1, which passes the Type <= 1 test below and
                // produces a file filter, so untyped entries are treated as files.
                int Type = -1;
                try
                {
                    Type = Convert.ToInt32(node.Attributes["Type"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                string FolderPath = "";
                try
                {
                    FolderPath = node.Attributes["Path"].Value;
                }
                catch (Exception)
                {
                    // do nothing
                }

                // Types 2 and 3 are dropped here, as are entries with no Path attribute, because
                // FolderPath stays empty.
                if (Type <= 1 && !string.IsNullOrEmpty(FolderPath))
                {
                    List<string> allPaths = DataXMLGenerator.GetFilteredPath(FolderPath);
                    if (allPaths.Count == 0)
                    {
                        continue; // zero length FolderPath
                    }

                    // Only the first expansion is used; further paths produced by GetFilteredPath
                    // for the same entry are ignored.
                    FolderPath = allPaths[0];
                    FolderPath = FolderPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                    FolderPath = FolderPath.Replace("//", "/");

                    FileFilter item = new FileFilter
                    {
                        Path = FolderPath,
                        bIsFolder = (Type == 1)
                    };
                    retVal.Add(item);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Mirror of ParseExcludedFiles for include entries: nodes whose MaskType is 1 are skipped
        /// and every other readable MaskType is kept. Each filter is tagged with isColdStorage so
        /// AddSelectionsToTree can write the ColdStorage attribute.
        /// </summary>
        List<FileFilter> ParseIncludeFiles(XmlNodeList info, bool isColdStorage)
        {
            List<FileFilter> retVal = new List<FileFilter>();
            foreach (XmlNode node in info)
            {
                int MaskType;
                try
                {
                    MaskType = Convert.ToInt32(node.Attributes["MaskType"].Value);
                    // A node with no MaskType attribute is not treated as an include; it throws in
                    // the lookup and is skipped by the catch.
                    if (MaskType == 1)
                        continue;
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Failed reading masktype. skipping entry", ex);
                    continue;
                }

                int Type = -1;
                try
                {
                    Type = Convert.ToInt32(node.Attributes["Type"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                string FolderPath = "";
                try
                {
                    FolderPath = node.Attributes["Path"].Value;
                }
                catch (Exception)
                {
                    // do nothing
                }

                if (Type <= 1 && !string.IsNullOrEmpty(FolderPath))
                {
                    List<string> allPaths = DataXMLGenerator.GetFilteredPath(FolderPath);
                    if (allPaths.Count == 0)
                    {
                        continue; // zero length FolderPath
                    }

                    FolderPath = allPaths[0];
                    FolderPath = FolderPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                    FolderPath = FolderPath.Replace("//", "/");

                    // bIsFolder is true only for Type 1; an unreadable Type (-1) or 0 produces a
                    // file entry.
                    FileFilter item = new FileFilter
                    {
                        Path = FolderPath,
                        bIsFolder = (Type == 1),
                        bIsColdStorage = isColdStorage
                    };
                    retVal.Add(item);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Writes the exclude list to AutoExcludeXMLPathEx as a Data document of Item elements,
        /// each marked exclude="1". Folders get type and includeSub of "1", files "0", and Desc is
        /// left empty. The file is written even for an empty list, leaving an empty Data root.
        /// </summary>
        void SaveExcludeFilters(List<FileFilter> filters)
        {
            XmlDocument filtersXmlDoc = new XmlDocument();
            filtersXmlDoc = new XmlDocument();
            XmlElement root = filtersXmlDoc.CreateElement("Data");

            foreach (FileFilter item in filters)
            {
                XmlElement Item0 = filtersXmlDoc.CreateElement("Item");

                XmlAttribute pathAttrib = filtersXmlDoc.CreateAttribute("path");
                // Forward slashes become backslashes and doubled backslashes are collapsed once:
                // "C:/a//b" becomes "C:\a\\b" and then "C:\a\b".
                pathAttrib.InnerText = item.Path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(@"\\", @"\");
                Item0.Attributes.Append(pathAttrib);

                XmlAttribute excludeAttrib = filtersXmlDoc.CreateAttribute("exclude");
                excludeAttrib.InnerText = "1";
                Item0.Attributes.Append(excludeAttrib);

                XmlAttribute typeAttrib = filtersXmlDoc.CreateAttribute("type");
                typeAttrib.InnerText = item.bIsFolder ? "1" : "0";
                Item0.Attributes.Append(typeAttrib);

                // includeSub mirrors the folder flag, so every excluded folder also excludes its
                // subfolders.
                XmlAttribute subFolder = filtersXmlDoc.CreateAttribute("includeSub");
                subFolder.InnerText = item.bIsFolder ? "1" : "0";
                Item0.Attributes.Append(subFolder);

                XmlAttribute desAttrib = filtersXmlDoc.CreateAttribute("Desc");
                desAttrib.InnerText = "";
                Item0.Attributes.Append(desAttrib);

                root.AppendChild(Item0);
            }
            filtersXmlDoc.AppendChild(root);

            Settings.SaveXml(filtersXmlDoc, _settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
        }
        /// <summary>
        /// Writes include selections to QueueGUI.xml in the job folder, one Item per filter with
        /// type, path and ColdStorage attributes. A failure on a single item is logged and that
        /// item skipped; a failure building or saving the document returns false.
        /// UpdateManualSelections reads this same file back.
        /// </summary>
        bool AddSelectionsToTree(List<FileFilter> filters)
        {
            string filePath = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "QueueGUI.xml");
            XmlDocument filtersXmlDoc = new XmlDocument();
            try
            {
                XmlElement root = filtersXmlDoc.CreateElement("Data");
                foreach (FileFilter item in filters)
                {
                    string currentPath = item.Path;

                    try
                    {
                        XmlElement Item0 = filtersXmlDoc.CreateElement("Item");

                        XmlAttribute typeAttrib = filtersXmlDoc.CreateAttribute("type");
                        typeAttrib.InnerText = item.bIsFolder ? "1" : "0";
                        Item0.Attributes.Append(typeAttrib);

                        XmlAttribute pathAttrib = filtersXmlDoc.CreateAttribute("path");
                        // Trailing backslashes are trimmed, so "C:\a\" is written as "C:\a"; the
                        // type attribute still marks it as a folder.
                        pathAttrib.InnerText = currentPath.TrimEnd('\\');
                        Item0.Attributes.Append(pathAttrib);

                        XmlAttribute storageAttrib = filtersXmlDoc.CreateAttribute("ColdStorage");
                        storageAttrib.InnerText = item.bIsColdStorage ? "1" : "0";
                        Item0.Attributes.Append(storageAttrib);

                        root.AppendChild(Item0);
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + currentPath + "   Ex.Message ::: " + ex.Message, LogActionStatus.Failed, LogActionType.Log);
                    }
                }
                filtersXmlDoc.AppendChild(root);

                Settings.SaveXml(filtersXmlDoc, filePath);
                return true;
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + ex.Message, LogActionStatus.Failed, LogActionType.Log);

                return false;
            }
        }


        /// <summary>
        /// Compiles the policy's Filters, FiltersCS and OCRFilters sections into a single Filters
        /// document saved at FiltersPath, via ParseFilters for each child. Exclude entries from all
        /// three sections are gathered into one list for SaveExcludeFilters. When
        /// buildSelectionTree is set, include entries from Filters (not cold) and FiltersCS (cold)
        /// are also written to QueueGUI.xml.
        /// </summary>
        void ApplyFilters(XmlDocument PolicyDoc, bool buildSelectionTree = false, bool isColdStorageTree = false)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying policy filters");

            XmlDocument filtersXmlDoc = new XmlDocument();
            // GetElementsByTagName matches at any depth and only the first match of each name is
            // used, so a second Filters element elsewhere in the document is ignored.
            XmlNodeList filtersNode = PolicyDoc.GetElementsByTagName("Filters");
            XmlNodeList filtersNodeColdStorage = PolicyDoc.GetElementsByTagName("FiltersCS");
            XmlNodeList ocrFilters = PolicyDoc.GetElementsByTagName("OCRFilters");
            XmlNode FiltersElement = filtersXmlDoc.CreateElement("Filters");
            filtersXmlDoc.AppendChild(FiltersElement);

            List<FileFilter> Excludes = new List<FileFilter>();
            List<FileFilter> ExcludesCS = new List<FileFilter>();
            List<FileFilter> ExcludesOCR = new List<FileFilter>();
            List<FileFilter> IncludesList = new List<FileFilter>();
            // A missing or empty Filters section leaves Excludes empty; the later sections then
            // append to it.
            if (filtersNode.Count > 0)
            {
                XmlNode filters = filtersNode[0];
                if (filters.ChildNodes.Count > 0)
                {
                    foreach (XmlNode childNode in filters.ChildNodes)
                    {
                        ParseFilters(childNode, ref filtersXmlDoc, ref FiltersElement);
                    }
                    Excludes = ParseExcludedFiles(filters.ChildNodes);
                    if (buildSelectionTree)
                    {
                        IncludesList = ParseIncludeFiles(filters.ChildNodes, false);
                    }
                }
            }

            if (filtersNodeColdStorage.Count > 0)
            {
                XmlNode filters = filtersNodeColdStorage[0];
                if (filters.ChildNodes.Count > 0)
                {
                    foreach (XmlNode childNode in filters.ChildNodes)
                    {
                        ParseFilters(childNode, ref filtersXmlDoc, ref FiltersElement);
                    }
                    ExcludesCS = ParseExcludedFiles(filters.ChildNodes);
                    // Cold-storage excludes are merged into the same list, so the saved
                    // auto-exclude file does not distinguish them from regular excludes.
                    Excludes.AddRange(ExcludesCS);
                    if (buildSelectionTree)
                    {
                        List<FileFilter> IncludesListCS = ParseIncludeFiles(filters.ChildNodes, true);
                        IncludesList.AddRange(IncludesListCS);
                    }
                }
            }

            // OCR excludes are merged too, but OCR includes never reach the selection tree.
            if (ocrFilters != null && ocrFilters.Count > 0)
            {
                XmlNode filters = ocrFilters[0];
                if (filters.ChildNodes.Count > 0)
                {
                    foreach (XmlNode childNode in filters.ChildNodes)
                    {
                        ParseFilters(childNode, ref filtersXmlDoc, ref FiltersElement);
                    }
                    ExcludesOCR = ParseExcludedFiles(filters.ChildNodes);
                    Excludes.AddRange(ExcludesOCR);
                }
            }

            // Saved on every call, so an empty exclude list overwrites any previous auto-exclude
            // extension file.
            SaveExcludeFilters(Excludes);
            if (buildSelectionTree)
            {
                AddSelectionsToTree(IncludesList);
            }

            // ParseFilters appended into filtersXmlDoc through its ref arguments; this save writes
            // all three sections' rules in one file, even when every section was empty.
            Settings.SaveXml(filtersXmlDoc, _settingsObj._DalvoniaPaths.FiltersPath);
        }

        /// <summary>
        /// Builds the HybridFilters document from the policy section of that name and saves it to
        /// HybridFiltersPath, always, even when empty. If the section has any children,
        /// EnableHybridFilters is turned on and the configuration saved.
        /// </summary>
        void ApplyHybridFilters(XmlDocument PolicyDoc)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying policy hybrid filters");

            XmlDocument filtersXmlDoc = new XmlDocument();
            XmlNodeList filtersNode = PolicyDoc.GetElementsByTagName("HybridFilters");

            XmlNode FiltersElement = filtersXmlDoc.CreateElement("HybridFilters");
            filtersXmlDoc.AppendChild(FiltersElement);

            if (filtersNode.Count > 0)
            {
                XmlNode filters = filtersNode[0];
                if (filters.ChildNodes.Count > 0)
                {
                    // Set for every child visited, whether or not ParseHybridFilters actually
                    // appended a Filter, so a section whose entries are all skipped still enables
                    // hybrid filters.
                    bool bNodeAdded = false;
                    foreach (XmlNode childNode in filters.ChildNodes)
                    {
                        ParseHybridFilters(childNode, ref filtersXmlDoc, ref FiltersElement);
                        bNodeAdded = true;
                    }

                    if (bNodeAdded == true)
                    {
                        _settingsObj._Configurations.EnableHybridFilters = true;
                        _settingsObj.SaveConfig();
                    }
                }
            }

            Settings.SaveXml(filtersXmlDoc, _settingsObj._DalvoniaPaths.HybridFiltersPath);
        }

        /// <summary>
        /// Converts one hybrid filter node into a Filter element with the resolved path as text,
        /// Type always "1", and MaskType, Mask, IsRegEx, Size and Date attributes as present. Nodes
        /// with no mask, size or date rule are skipped. Any exception, including a missing Path
        /// attribute or an empty path expansion, is logged and the node skipped.
        /// </summary>
        void ParseHybridFilters(XmlNode info, ref XmlDocument xmldoc, ref XmlNode FiltersElement)
        {
            try
            {
                // Path is mandatory here; a missing attribute throws NullReferenceException and
                // lands in the catch.
                string FolderPath = info.Attributes["Path"].Value;
                FolderPath = FolderPath.Replace("//", "/");

                FolderPath = FolderPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                // An empty expansion is turned into an exception so it is logged through the
                // shared catch rather than producing an empty Filter.
                List<string> allPaths = DataXMLGenerator.GetFilteredPath(FolderPath);
                if (allPaths.Count == 0)
                {
                    throw new Exception("No paths found for Hybrid location: " + FolderPath);
                }

                FolderPath = allPaths[0]; // just pick the first path HybridFilter CANT create multiple paths
                FolderPath = FolderPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                FolderPath = FolderPath.Replace("//", "/");


                // Type is read and logged on failure, but the output element always gets Type "1"
                // regardless of this value.
                int Type = 0;
                try
                {
                    Type = Convert.ToInt32(info.Attributes["Type"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                string Mask = string.Empty;
                try
                {
                    Mask = info.Attributes["Mask"].Value;
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read mask from filters node, assuming no masks", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                int MaskType = 0;
                try
                {
                    MaskType = Convert.ToInt32(info.Attributes["MaskType"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read MaskType from filters node, assuming include", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                // Size 0 means no size rule; any parse failure also leaves 0 silently.
                UInt64 Size = 0;
                try
                {
                    Size = Convert.ToUInt64(info.Attributes["Size"].Value);
                }
                catch (Exception)
                {
                }

                // Date is a Windows file time. Unlike ParseFilters there is no 1970 cutoff here,
                // so a value of 0 becomes 1601-01-01, which is greater than MinValue and is kept
                // as a date rule.
                DateTime Date = DateTime.MinValue;
                try
                {
                    Date = DateTime.FromFileTimeUtc(Convert.ToInt64(info.Attributes["Date"].Value));
                }
                catch (Exception)
                {
                }

                // With no mask, no size and no date the entry carries no rule and nothing is
                // appended.
                if (string.IsNullOrEmpty(Mask) && Size == 0 && Date == DateTime.MinValue) //no rules mean fully exclude
                {
                    return; // nothing to do
                }

                XmlNode filterElement = xmldoc.CreateElement("Filter");
                filterElement.InnerText = FolderPath;

                XmlAttribute typeAttrib = xmldoc.CreateAttribute("Type");
                typeAttrib.Value = "1";
                filterElement.Attributes.Append(typeAttrib);

                if (!string.IsNullOrEmpty(Mask))
                {
                    XmlAttribute maskAttrib = xmldoc.CreateAttribute("Mask");
                    maskAttrib.Value = Mask;
                    filterElement.Attributes.Append(maskAttrib);


                    XmlAttribute maskTypeAttrib = xmldoc.CreateAttribute("MaskType");
                    // Any nonzero source MaskType is written as "2"; 0 stays "0". For example
                    // source 1 becomes "2".
                    maskTypeAttrib.Value = MaskType == 0 ? "0" : "2"; // include or exclude
                    filterElement.Attributes.Append(maskTypeAttrib);

                    bool isExpression = false;
                    try
                    {
                        // Convert.ToBoolean parses only "True" or "False" text
                        // (case-insensitively); a value like "1" throws and is logged, leaving
                        // isExpression false.
                        isExpression = Convert.ToBoolean(info.Attributes["IsExpression"].Value);
                    }
                    catch (Exception)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read if rule is a regular expression, assuming not", LogActionStatus.Failed, LogActionType.ReadFile);
                    }

                    XmlAttribute isRegExAttrib = xmldoc.CreateAttribute("IsRegEx");
                    isRegExAttrib.Value = isExpression ? "1" : "0";
                    filterElement.Attributes.Append(isRegExAttrib);
                }
                else
                {
                    XmlAttribute maskTypeAttrib = xmldoc.CreateAttribute("MaskType");
                    maskTypeAttrib.Value = MaskType == 0 ? "0" : "2"; // include or exclude
                    filterElement.Attributes.Append(maskTypeAttrib);
                }

                if (Size > 0)
                {
                    XmlAttribute sizeAttrib = xmldoc.CreateAttribute("Size");
                    sizeAttrib.Value = Size.ToString();
                    filterElement.Attributes.Append(sizeAttrib);
                }

                if (Date > DateTime.MinValue)
                {
                    XmlAttribute dateAttrib = xmldoc.CreateAttribute("Date");
                    // The UTC value read above round-trips through ToFileTime to the same
                    // file-time number.
                    dateAttrib.Value = Date.ToFileTime().ToString();
                    filterElement.Attributes.Append(dateAttrib);
                }

                FiltersElement.AppendChild(filterElement);

            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to parse hybrid filter node", LogActionStatus.Failed, LogActionType.ReadFile);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failed, LogActionType.ReadFile);
            }

        }

        /// <summary>
        /// Converts one filter node into a Filter element inside FiltersElement. It resolves
        /// FOLDERID_ tokens to local folders, normalises separators, reads Type, Mask, MaskType,
        /// Size and Date with logged defaults, and skips excluded entries (MaskType 1), empty paths
        /// and entries without any rule. Each emitted element gets a fresh ID. Any exception is
        /// logged and the node dropped.
        /// </summary>
        void ParseFilters(XmlNode info, ref XmlDocument xmldoc, ref XmlNode FiltersElement)
        {
            try
            {
                // The raw path goes through GetWindowsLongPathName and then the long-path prefix
                // is stripped, before separators are normalised.
                string FolderPath = LanreNor.PathHelper.TrimLongPathSymbol(PathHelper.GetWindowsLongPathName(info.Attributes["Path"].Value));
                FolderPath = FolderPath.Replace("//", "/");
                FolderPath = FolderPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                // Only the token at the start of the path is recognised, and only one branch runs;
                // an unknown FOLDERID_ name is left as literal text.
                if (FolderPath.StartsWith("FOLDERID_"))
                {
                    if (FolderPath.StartsWith("FOLDERID_Contacts"))
                    {
                        // Contacts is derived as the parent of the Desktop folder plus "Contacts",
                        // with a trailing backslash added.
                        string tepmFolderPath = EmailPathInfo.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                        tepmFolderPath += "Contacts";
                        tepmFolderPath = LanreNor.PathHelper.AddBS(tepmFolderPath);

                        FolderPath = FolderPath.Replace("FOLDERID_Contacts", tepmFolderPath);
                    }
                    else if (FolderPath.StartsWith("FOLDERID_ProgramData"))
                    {
                        string tepmFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        tepmFolderPath = LanreNor.PathHelper.AddBS(tepmFolderPath);
                        FolderPath = FolderPath.Replace("FOLDERID_ProgramData", tepmFolderPath);

                    }
                    else if (FolderPath.StartsWith("FOLDERID_Documents"))
                    {
                        string tepmFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        tepmFolderPath = LanreNor.PathHelper.AddBS(tepmFolderPath);
                        FolderPath = FolderPath.Replace("FOLDERID_Documents", tepmFolderPath);
                    }
                    else if (FolderPath.StartsWith("FOLDERID_Desktop"))
                    {
                        string tepmFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        tepmFolderPath = LanreNor.PathHelper.AddBS(tepmFolderPath);
                        FolderPath = FolderPath.Replace("FOLDERID_Desktop", tepmFolderPath);
                    }
                    else if (FolderPath.StartsWith("FOLDERID_Downloads"))
                    {
                        // Downloads is resolved only on Windows versions with a major version
                        // above 5; otherwise the node is dropped without a log entry.
                        if (Environment.OSVersion.Version.Major <= 5)
                            return;

                        IntPtr ptr;
                        // A return of 0 means success; the returned buffer is converted and then
                        // released with FreeCoTaskMem, and an empty result still drops the node.
                        if (Settings.SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, System.IntPtr.Zero, out ptr) == 0)
                        {
                            string tepmFolderPath = Marshal.PtrToStringUni(ptr);
                            tepmFolderPath = LanreNor.PathHelper.AddBS(tepmFolderPath);
                            Marshal.FreeCoTaskMem(ptr);
                            if (String.IsNullOrEmpty(tepmFolderPath))
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get downloads folder path", LogActionStatus.Failed, LogActionType.Connect);
                                return;
                            }
                            FolderPath = FolderPath.Replace("FOLDERID_Downloads", tepmFolderPath);
                            FolderPath = FolderPath.Replace("//", @"/");
                        }
                        else
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get downloads folder path", LogActionStatus.Failed, LogActionType.Connect);
                            return;
                        }
                    }
                    else if (FolderPath.StartsWith("FOLDERID_Favorites"))
                    {
                        string tepmFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
                        tepmFolderPath = LanreNor.PathHelper.AddBS(tepmFolderPath);
                        FolderPath = FolderPath.Replace("FOLDERID_Favorites", tepmFolderPath);
                    }
                    else if (FolderPath.StartsWith("FOLDERID_USERPROFILE"))
                    {
                        // USERPROFILE has its trailing backslash removed instead of added, because
                        // the token is followed by a separator in the template; when the variable
                        // is unset the token is left as is.
                        string tepmFolderPath = Environment.GetEnvironmentVariable("userprofile");
                        if (!string.IsNullOrEmpty(tepmFolderPath))
                        {
                            tepmFolderPath = LanreNor.PathHelper.RemoveBS(tepmFolderPath);
                            FolderPath = FolderPath.Replace("FOLDERID_USERPROFILE", tepmFolderPath);
                        }

                    }
                    else if (FolderPath.StartsWith("FOLDERID_Music"))
                    {
                        string tepmFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                        tepmFolderPath = LanreNor.PathHelper.AddBS(tepmFolderPath);
                        FolderPath = FolderPath.Replace("FOLDERID_Music", tepmFolderPath);
                    }
                    else if (FolderPath.StartsWith("FOLDERID_Pictures"))
                    {
                        string tepmFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                        tepmFolderPath = LanreNor.PathHelper.AddBS(tepmFolderPath);
                        FolderPath = FolderPath.Replace("FOLDERID_Pictures", tepmFolderPath);
                    }
                    else if (FolderPath.StartsWith("FOLDERID_Videos"))
                    {

                        // Videos is looked up with SHGetFolderPath and the numeric folder id
                        // below; an exception or an empty result drops the node with a log entry.
                        string tepmFolderPath = string.Empty;
                        try
                        {
                            StringBuilder sbr = new StringBuilder(32000);
                            const int ISHIDDEN = 0x0000000E;
                            Settings.SHGetFolderPath(IntPtr.Zero, ISHIDDEN, IntPtr.Zero, 0, sbr);
                            tepmFolderPath = sbr.ToString();
                        }
                        catch (System.Exception)
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get MyVideos/Videos folder path", LogActionStatus.Failed, LogActionType.Connect);
                            return;
                        }

                        if (String.IsNullOrEmpty(tepmFolderPath))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to get MyVideos/Videos folder path", LogActionStatus.Failed, LogActionType.Connect);
                            return;
                        }

                        FolderPath = FolderPath.Replace("FOLDERID_Videos", tepmFolderPath);
                    }
                }

                // Tokens were replaced with folders ending in a backslash, so doubled separators
                // are collapsed here. For example "FOLDERID_Documents\Work" with Documents at
                // "C:\Users\A\Documents" becomes "C:\Users\A\Documents\\Work" and then
                // "C:\Users\A\Documents\Work".
                FolderPath = FolderPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                FolderPath = FolderPath.Replace("//", "/");
                FolderPath = FolderPath.Replace(@"\\", @"\");

                if (String.IsNullOrEmpty(FolderPath))
                {
                    // ignore empty paths
                    return;
                }


                int Type = 0;
                try
                {
                    Type = Convert.ToInt32(info.Attributes["Type"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read item type from filters node, assuming file", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                string Mask = string.Empty;
                try
                {
                    Mask = info.Attributes["Mask"].Value;
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read mask from filters node, assuming no masks", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                Int32 MaskType = 0;
                try
                {
                    MaskType = Convert.ToInt32(info.Attributes["MaskType"].Value);
                    // Exclude entries are not compiled into the filters file; they are handled by
                    // ParseExcludedFiles and the auto-exclude extension file instead.
                    if (MaskType == 1)
                        return; // Exclude is removed now.
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read MaskType from filters node, assuming include", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                UInt64 Size = 0;
                try
                {
                    Size = Convert.ToUInt64(info.Attributes["Size"].Value);
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read size rule from filters node, assuming no size rule", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                DateTime Date = DateTime.MinValue;
                try
                {
                    Date = DateTime.FromFileTimeUtc(Convert.ToInt64(info.Attributes["Date"].Value));
                    // A file time of 0 converts to 1601, so this cutoff also treats a zero date as
                    // no date rule.
                    if (Date.Year <= 1970)
                        Date = DateTime.MinValue;
                }
                catch (Exception)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read date rule from filters node, assuming no date rule", LogActionStatus.Failed, LogActionType.ReadFile);
                }

                // An entry with only a path and no mask, size or date adds no rule and is skipped.
                if (string.IsNullOrEmpty(Mask) && Size == 0 && Date == DateTime.MinValue) //no rules mean fully exclude
                {
                    return; // nothing to do
                }

                XmlAttribute pathAttrib = xmldoc.CreateAttribute("Path");
                pathAttrib.Value = FolderPath;

                XmlNode filterElement = xmldoc.CreateElement("Filter");
                filterElement.Attributes.Append(pathAttrib);

                // Types 1 and 3 are both written as folder type 1 with includeSub="1"; any other
                // type is written unchanged.
                if (Type == 1 || Type == 3)
                {
                    FolderPath = LanreNor.PathHelper.AddBS(FolderPath);

                    XmlAttribute subFoldAttrib = xmldoc.CreateAttribute("includeSub");
                    subFoldAttrib.Value = "1";
                    filterElement.Attributes.Append(subFoldAttrib);

                    Type = 1; // convert 3 types
                }

                XmlAttribute typeAttrib = xmldoc.CreateAttribute("type");
                typeAttrib.Value = Type.ToString();
                filterElement.Attributes.Append(typeAttrib);

                if (!string.IsNullOrEmpty(Mask))
                {
                    XmlAttribute maskAttrib = xmldoc.CreateAttribute("Mask");
                    maskAttrib.Value = Mask;
                    filterElement.Attributes.Append(maskAttrib);


                    XmlAttribute maskTypeAttrib = xmldoc.CreateAttribute("MaskType");
                    // Any nonzero MaskType that got this far (1 returned earlier) is written as
                    // "2", so 2 or 3 both become "2".
                    maskTypeAttrib.Value = MaskType == 0 ? "0" : "2"; // include or exclude
                    filterElement.Attributes.Append(maskTypeAttrib);

                    bool isExpression = false;
                    try
                    {
                        isExpression = Convert.ToBoolean(info.Attributes["IsExpression"].Value);
                    }
                    catch (Exception)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to read if rule is a regular expression, assuming not", LogActionStatus.Failed, LogActionType.ReadFile);
                    }

                    XmlAttribute isRegExAttrib = xmldoc.CreateAttribute("isRegEx");
                    isRegExAttrib.Value = isExpression ? "1" : "0";
                    filterElement.Attributes.Append(isRegExAttrib);
                }
                else
                {
                    XmlAttribute maskTypeAttrib = xmldoc.CreateAttribute("MaskType");
                    maskTypeAttrib.Value = MaskType == 0 ? "0" : "2"; // include or exclude
                    filterElement.Attributes.Append(maskTypeAttrib);
                }

                if (Size > 0)
                {
                    XmlAttribute sizeAttrib = xmldoc.CreateAttribute("Size");
                    sizeAttrib.Value = Size.ToString();
                    filterElement.Attributes.Append(sizeAttrib);
                }

                if (Date > DateTime.MinValue)
                {
                    XmlAttribute dateAttrib = xmldoc.CreateAttribute("Date");
                    dateAttrib.Value = Date.ToFileTime().ToString();
                    filterElement.Attributes.Append(dateAttrib);
                }

                // A new 32-digit GUID without hyphens is generated on every run, so recompiling
                // the same policy gives different IDs.
                XmlAttribute guidAttrib = xmldoc.CreateAttribute("ID");
                guidAttrib.Value = Guid.NewGuid().ToString("N");
                filterElement.Attributes.Append(guidAttrib);

                FiltersElement.AppendChild(filterElement);

            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to parse filter node", LogActionStatus.Failed, LogActionType.ReadFile);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Failed, LogActionType.ReadFile);
            }
        }

        #endregion

        /// <summary>
        /// Applies a full policy document: settings go into configuration (or are filled from the
        /// current app settings when the policy has none), the policy is saved, then rules,
        /// filters, hybrid filters, auto-exclude, smart-selection extensions and data selection are
        /// written in order. isForKitting also makes ApplyFilters write the selection tree. Any
        /// exception returns false without logging, possibly after some files were already written.
        /// </summary>
        public bool ApplyPolicy(XmlDocument xdocActivationResult, bool isForKitting = false, bool isColdTree = false)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying policy");

            try
            {
                if (xdocActivationResult.SelectSingleNode("Policy/Settings") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying settings on config.xml");
                    // The Settings element is handed over as raw XML; the boolean flags and
                    // isForKitting are interpreted by LoadConfigXML.
                    _settingsObj.LoadConfigXML(xdocActivationResult.SelectSingleNode("Policy/Settings").OuterXml, true, false, isForKitting);

                    // Outside server mode the Run entry is brought in line with the policy: when
                    // AllowOnWindowsStart is on and no entry exists,
                    // WriteRunCommandInRegistry(false) writes one; when it is off and an entry
                    // exists, WriteRunCommandInRegistry(true) removes it.
                    if (!_settingsObj.IsServerMode())
                    {
                        XmlNode startUpNode = xdocActivationResult.SelectSingleNode("Policy/Settings/AllowOnWindowsStart");
                        if (startUpNode != null)
                        {
                            bool bLocalStartupFlag = startUpNode.InnerText != "0";
                            if (bLocalStartupFlag != Policy.IsRunDalvoniaOnStartup())
                            {
                                CommonTypes.CoreStaticMembers.ologger.LogError("Dalvonia startup option has changed");
                                Policy.WriteRunCommandInRegistry(!bLocalStartupFlag);
                            }
                        }
                    }
                }
                else
                {
                    // With no Settings in the policy, a Settings element is built from the current
                    // app settings and appended, so the saved policy and the later ComparePolicies
                    // have a Settings section to read.
                    XmlNode root = xdocActivationResult.CreateElement("Settings");

                    var compressionElement = xdocActivationResult.CreateElement("Compression");
                    compressionElement.InnerText = _settingsObj.GetValue("AppConfig:Compression", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(compressionElement);

                    var gameModeElement = xdocActivationResult.CreateElement("GameMode");
                    gameModeElement.InnerText = _settingsObj.GetValue("AppConfig:GameMode", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(gameModeElement);

                    var cdpModeElement = xdocActivationResult.CreateElement("CDPMode");
                    cdpModeElement.InnerText = _settingsObj.GetValue("AppConfig:CDPMode", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(cdpModeElement);

                    var allowPauseElement = xdocActivationResult.CreateElement("AllowPause");
                    allowPauseElement.InnerText = _settingsObj.GetValue("AppConfig:AllowPause", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(allowPauseElement);

                    var allowHiddenFilesElement = xdocActivationResult.CreateElement("AllowHiddenFiles");
                    allowHiddenFilesElement.InnerText = _settingsObj.GetValue("AppConfig:AllowHiddenFiles", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(allowHiddenFilesElement);

                    var allowBackupMarkersElement = xdocActivationResult.CreateElement("AllowBackupMarkers");
                    allowBackupMarkersElement.InnerText = _settingsObj.GetValue("AppConfig:AllowBackupMarkers", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(allowBackupMarkersElement);

                    var allowBatteryModeElement = xdocActivationResult.CreateElement("AllowBatteryMode");
                    allowBatteryModeElement.InnerText = _settingsObj.GetValue("AppConfig:AllowBatteryMode", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(allowBatteryModeElement);

                    var enableContextMenuElement = xdocActivationResult.CreateElement("EnableContextMenu");
                    enableContextMenuElement.InnerText = _settingsObj.GetValue("AppConfig:EnableContextMenu", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(enableContextMenuElement);

                    var enableCMIncludeElement = xdocActivationResult.CreateElement("EnableCMInclude");
                    enableCMIncludeElement.InnerText = _settingsObj.GetValue("AppConfig:EnableCMInclude", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(enableCMIncludeElement);

                    var enableCMExcludeElement = xdocActivationResult.CreateElement("EnableCMExclude");
                    enableCMExcludeElement.InnerText = _settingsObj.GetValue("AppConfig:EnableCMExclude", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(enableCMExcludeElement);

                    var runBackupNowElement = xdocActivationResult.CreateElement("RunBackupNow");
                    runBackupNowElement.InnerText = _settingsObj.GetValue("AppConfig:RunBackupNow", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(runBackupNowElement);

                    var blockLevelExtElement = xdocActivationResult.CreateElement("BlockLevelExt");
                    blockLevelExtElement.InnerText = _settingsObj.GetValue("AppConfig:BlockLevelExt", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(blockLevelExtElement);

                    var forcedVssExtElement = xdocActivationResult.CreateElement("ForcedVssExt");
                    forcedVssExtElement.InnerText = _settingsObj.GetValue("AppConfig:ForcedVssExt", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(forcedVssExtElement);

                    var throttleEnabledElement = xdocActivationResult.CreateElement("ThrottleEnabled");
                    throttleEnabledElement.InnerText = _settingsObj.GetValue("AppConfig:ThrottleEnabled", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(throttleEnabledElement);

                    var throttleSpeedBytesElement = xdocActivationResult.CreateElement("ThrottleSpeedBytes");
                    throttleSpeedBytesElement.InnerText = _settingsObj.GetValue("AppConfig:ThrottleSpeedBytes", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(throttleSpeedBytesElement);

                    var enableTimedThrottlingElement = xdocActivationResult.CreateElement("EnableTimedThrottling");
                    enableTimedThrottlingElement.InnerText = _settingsObj.GetValue("AppConfig:EnableTimedThrottling", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(enableTimedThrottlingElement);

                    var throttleStartTimeElement = xdocActivationResult.CreateElement("ThrottleStartTime");
                    throttleStartTimeElement.InnerText = _settingsObj.GetValue("AppConfig:ThrottleStartTime", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(throttleStartTimeElement);

                    var throttleEndTimeElement = xdocActivationResult.CreateElement("ThrottleEndTime");
                    throttleEndTimeElement.InnerText = _settingsObj.GetValue("AppConfig:ThrottleEndTime", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(throttleEndTimeElement);

                    var enableBackupIntervalElement = xdocActivationResult.CreateElement("EnableBackupInterval");
                    enableBackupIntervalElement.InnerText = _settingsObj.GetValue("AppConfig:EnableBackupInterval", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(enableBackupIntervalElement);

                    var backupIntervalElement = xdocActivationResult.CreateElement("BackupInterval");
                    backupIntervalElement.InnerText = _settingsObj.GetValue("AppConfig:BackupInterval", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(backupIntervalElement);

                    var scheduleStartTimeElement = xdocActivationResult.CreateElement("ScheduleStartTime");
                    scheduleStartTimeElement.InnerText = _settingsObj.GetValue("AppConfig:ScheduleStartTime", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(scheduleStartTimeElement);

                    XmlNode n = xdocActivationResult.CreateElement("BlockLevelInterval");
                    n.InnerText = _settingsObj.GetValue("AppConfig:BlockLevelInterval", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(n);

                    var _node2 = xdocActivationResult.CreateElement("ScheduleEndTime");
                    _node2.InnerText = _settingsObj.GetValue("AppConfig:ScheduleEndTime", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(_node2);

                    var scheduleDaysElement = xdocActivationResult.CreateElement("ScheduleDays");
                    scheduleDaysElement.InnerText = _settingsObj.GetValue("AppConfig:ScheduleDays", Settings.SettingsType.AppSettings).ToString();
                    root.AppendChild(scheduleDaysElement);

                    // Appends to the first Policy element; a document without one throws here and
                    // the method returns false.
                    xdocActivationResult.GetElementsByTagName("Policy")[0].AppendChild(root);

                    _settingsObj.LoadConfigXML(xdocActivationResult.SelectSingleNode("Policy/Settings").OuterXml, false, false, false);

                }

                if (xdocActivationResult.SelectSingleNode("Policy") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Saving Policy file to disk");
                    // The policy is written with a StreamWriter that overwrites the file; the
                    // writer is not closed if WriteLine throws.
                    StreamWriter policyFileSaver = new StreamWriter(_settingsObj._DalvoniaPaths.PolicyXMLPath, false);
                    policyFileSaver.WriteLine(xdocActivationResult.SelectSingleNode("Policy").OuterXml);
                    policyFileSaver.Close();
                }

                // A Rulesxml section replaces the rules file with its outer markup; without one,
                // the shipped Rules.xml is copied from the install directory.
                if (xdocActivationResult.SelectSingleNode("Policy/Rulesxml") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying rules xml");
                    StreamWriter rulesFileSaver = new StreamWriter(_settingsObj._DalvoniaPaths.RulesXMLPath, false);
                    rulesFileSaver.WriteLine(xdocActivationResult.SelectSingleNode("Policy/Rulesxml").OuterXml);
                    rulesFileSaver.Close();
                }
                else
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Copying Rules", LogActionStatus.Failed, LogActionType.Log);
                    ZlpIOHelper.CopyFile(_settingsObj._DalvoniaPaths.RootDirectory + "Rules.xml", _settingsObj._DalvoniaPaths.RulesXMLPath, true);
                }

                // Filters are compiled only when the policy has a Filters section; FiltersCS or
                // OCRFilters alone are not applied without it.
                if (xdocActivationResult.SelectSingleNode("Policy/Filters") != null)
                {
                    ApplyFilters(xdocActivationResult, isForKitting, isColdTree);
                }

                // Hybrid filter errors are logged and do not fail the policy.
                try
                {
                    if (xdocActivationResult.SelectSingleNode("Policy/HybridFilters") != null)
                    {
                        ApplyHybridFilters(xdocActivationResult);
                    }
                }
                catch (Exception e)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Could not apply policy hybrid filters", e);
                }

                // The AutoExcludeXML node itself is passed, so its inner markup must contain the
                // AutoExclude root that GenerateAutoExcludeXML queries.
                if (xdocActivationResult.SelectSingleNode("Policy/AutoExcludeXML") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Generating Auto Exclude file");
                    GenerateAutoExcludeXML(xdocActivationResult.SelectSingleNode("Policy/AutoExcludeXML"), _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                }
                else
                {
                    // Without a policy section the shipped template is used; a missing template
                    // file throws and the method returns false.
                    XmlDocument throwaway = new XmlDocument();
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Loading Auto Exclude from root", LogActionStatus.Failed, LogActionType.Log);
                    throwaway.Load(_settingsObj._DalvoniaPaths.RootDirectory + "AutoExclude.xml");
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Generating Auto Exclude from template", LogActionStatus.Failed, LogActionType.Log);
                    GenerateAutoExcludeXML(throwaway, _settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                }


                // JobFolder is joined by plain concatenation, so it must end with a separator. The
                // base SmartSelection.xml is copied only when absent, so earlier extension edits
                // in the job folder survive.
                if (!ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml"))
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Copying smart selection base");
                    ZlpIOHelper.CopyFile(_settingsObj._DalvoniaPaths.RootDirectory + "SmartSelection.xml", _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml", true);

                }

                // Runs after the copy above, because ApplyPolicyExtensions loads the job-folder
                // SmartSelection.xml and would throw if it were missing.
                if (xdocActivationResult.SelectSingleNode("Policy/Extensions") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying extensions");
                    ApplyPolicyExtensions(xdocActivationResult);
                }

                // Data XML generation reads the policy file saved above, so it must run after that
                // save.
                if (xdocActivationResult.SelectSingleNode("Policy/Data") != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Applying data selection");
                    vGenerateDataXML();
                }

                // Manual selections are merged last, on top of the freshly generated data and
                // auto-exclude files.
                UpdateManualSelections();
                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Merges the user's manual selections from QueueGUI.xml into the data XML and the
        /// auto-exclude extension file. Nothing happens when QueueGUI.xml is missing or yields no
        /// filters. Each target file is loaded only if it exists, and only documents that are
        /// non-null after MergeXmls are saved.
        /// </summary>
        void UpdateManualSelections()
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Updating user manual selections");
            string userManualSelectionsPath = LanreNor.PathHelper.AddBS(_settingsObj._DalvoniaPaths.JobFolder) + "QueueGUI.xml";
            if (!ZlpIOHelper.FileExists(userManualSelectionsPath))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Could not find file: " + userManualSelectionsPath);
                return;// nothing to update here
            }
            Dictionary<string, List<GsFilter>> ManSelections = new Dictionary<string, List<GsFilter>>();
            // LoadFilters fills the dictionary through ref; its keys and lists are defined by
            // DataQueueHandler.
            DataQueueHandler.LoadFilters(userManualSelectionsPath, ref ManSelections);

            if (ManSelections.Count > 0)
            {
                Dictionary<string, List<GsFilter>> ManExcludes = new Dictionary<string, List<GsFilter>>();
                XmlDocument xdocDataXml = null;
                if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.DataXMLPath))
                {
                    xdocDataXml = new XmlDocument();
                    xdocDataXml.Load(_settingsObj._DalvoniaPaths.DataXMLPath);
                }

                XmlDocument xdocAutoExlude = null;
                if (ZlpIOHelper.FileExists(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    xdocAutoExlude = new XmlDocument();
                    xdocAutoExlude.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }

                // Both documents are passed by ref and may be null when their files are missing;
                // the final true argument makes MergeXmls apply the selections without its usual
                // checks.
                DataQueueHandler.MergeXmls(ref xdocDataXml, ref xdocAutoExlude, ManSelections, true); // by pass all checks in merge xmls implicitly mean you user know selections you made
                if (xdocDataXml != null)
                {
                    Settings.SaveXml(xdocDataXml, _settingsObj._DalvoniaPaths.DataXMLPath);
                }

                if (xdocAutoExlude != null)
                {
                    Settings.SaveXml(xdocAutoExlude, _settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                }
            }
        }

        /// <summary>
        /// Copies extension lists from the policy's Extensions items into the matching plugin
        /// entries of the job-folder SmartSelection.xml. The policy names map as Office to
        /// Officefiles, Financial to financialfiles, Photo to imagefiles, Music to musicfiles,
        /// Video to videofiles, Misc to Miscellaneous and Custom to CustomFiles. A missing policy
        /// item or plugin node is skipped; the file is saved after each change and once more at the
        /// end.
        /// </summary>
        private bool ApplyPolicyExtensions(XmlDocument policyXml)
        {
            XmlDocument smartSelectionXMLDoc = new XmlDocument();
            // Load throws when the file does not exist, so callers must make sure it was copied
            // first, as ApplyPolicy does.
            smartSelectionXMLDoc.Load(_settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");

            if (smartSelectionXMLDoc == null)
                return false;

            XmlNode storeExtensionsNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Office']");
            if (storeExtensionsNode != null)
            {
                XmlNode NodeConfigExt = smartSelectionXMLDoc.SelectSingleNode("smartdata/data[@pluginname='Officefiles']/item/ext");
                if (NodeConfigExt != null)
                {
                    NodeConfigExt.InnerText = storeExtensionsNode.InnerText;
                    Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            storeExtensionsNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Financial']");
            if (storeExtensionsNode != null)
            {
                XmlNode NodeConfigExt = smartSelectionXMLDoc.SelectSingleNode("smartdata/data[@pluginname='financialfiles']/item/ext");
                if (NodeConfigExt != null)
                {
                    NodeConfigExt.InnerText = storeExtensionsNode.InnerText;
                    Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            storeExtensionsNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Photo']");
            if (storeExtensionsNode != null)
            {
                XmlNode NodeConfigExt = smartSelectionXMLDoc.SelectSingleNode("smartdata/data[@pluginname='imagefiles']/item/ext");
                if (NodeConfigExt != null)
                {
                    NodeConfigExt.InnerText = storeExtensionsNode.InnerText;
                    Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            storeExtensionsNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Music']");
            if (storeExtensionsNode != null)
            {
                XmlNode NodeConfigExt = smartSelectionXMLDoc.SelectSingleNode("smartdata/data[@pluginname='musicfiles']/item/ext");
                if (NodeConfigExt != null)
                {
                    NodeConfigExt.InnerText = storeExtensionsNode.InnerText;
                    Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            storeExtensionsNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Video']");
            if (storeExtensionsNode != null)
            {
                XmlNode NodeConfigExt = smartSelectionXMLDoc.SelectSingleNode("smartdata/data[@pluginname='videofiles']/item/ext");
                if (NodeConfigExt != null)
                {
                    NodeConfigExt.InnerText = storeExtensionsNode.InnerText;
                    Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            storeExtensionsNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Misc']");
            if (storeExtensionsNode != null)
            {
                XmlNode NodeConfigExt = smartSelectionXMLDoc.SelectSingleNode("smartdata/data[@pluginname='Miscellaneous']/item/ext");
                if (NodeConfigExt != null)
                {
                    NodeConfigExt.InnerText = storeExtensionsNode.InnerText;
                    Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }

                // The Misc list is also written to a plugin whose name ends with a space, so both
                // spellings receive the same extensions when present.
                NodeConfigExt = smartSelectionXMLDoc.SelectSingleNode("smartdata/data[@pluginname='Miscellaneous ']/item/ext");
                if (NodeConfigExt != null)
                {
                    NodeConfigExt.InnerText = storeExtensionsNode.InnerText;
                    Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }
            storeExtensionsNode = policyXml.SelectSingleNode("Policy/Extensions/Item[@Name='Custom']");
            if (storeExtensionsNode != null)
            {
                XmlNode NodeConfigExt = smartSelectionXMLDoc.SelectSingleNode("smartdata/data[@pluginname='CustomFiles']/item/ext");
                if (NodeConfigExt != null)
                {
                    NodeConfigExt.InnerText = storeExtensionsNode.InnerText;
                    Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
                }
            }


            // Saved once more unconditionally, so the file is rewritten even when no policy item
            // matched.
            Settings.SaveXml(smartSelectionXMLDoc, _settingsObj._DalvoniaPaths.JobFolder + "SmartSelection.xml");
            return true;
        }

        /// <summary>
        /// Lists "&lt;drive&gt;\Users\&lt;account&gt;\" folders that exist, for every WMI
        /// Win32_Account name on every logical drive. A failure for one combination is logged and
        /// skipped.
        /// </summary>
        string [] GetUsersDirectoriesSystem()
        {
            List<string> allUsersFiltered = new List<string>();
            // Win32_Account can return both user and group accounts; names are kept as long as
            // they are non-empty, and only existing folders survive the check below.
            ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_Account");
            foreach (ManagementObject envVar in query.Get())
            {
                string user = (string)envVar["Name"];
                if (!string.IsNullOrEmpty(user))
                {
                    allUsersFiltered.Add(user);
                }
            }


            string[] allDrives = Environment.GetLogicalDrives();
            List<string> allUsersPath = new List<string>();
            foreach (string drive in allDrives)
            {
                string tmpPath = string.Empty;
                foreach (string user in allUsersFiltered)
                {
                    try
                    {
                        tmpPath = string.Format("{0}\\Users\\{1}\\" , drive, user);
                        if (ZlpIOHelper.DirectoryExists(tmpPath))
                        {
                            allUsersPath.Add(tmpPath.Replace(@"\\", @"\"));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed determining path for user: " + user, ex);
                    }
                }
            }

            return allUsersPath.ToArray();
        }



        /// <summary>
        /// Builds the rename auto-exclude file from a comma-separated list of path templates.
        /// Placeholders are resolved first, then each entry becomes one or more exclude Items: all
        /// other user profiles, masked folders, per-drive entries or plain paths. Entries
        /// containing $$ALLPATHS$$ add nothing to the file and instead contribute extensions to
        /// RenameExcludedExtensions. A failure while building returns false before anything is
        /// written.
        /// </summary>
        public bool GenerateAutoExcludeRenameXML(string items)
        {

            items = ReplaceTemplatePaths(items);

            // Empty entries between commas are dropped, so "a,,b" yields two templates.
            string[] templates = items.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            string currentUserPath = Platform.GetUserProfilePath();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("User path: " + currentUserPath);

            // The parent of the current profile is taken as the users root and every subfolder of
            // it becomes a candidate for the all-other-users rule.
            string usersPath = ZlpPathHelper.GetParentPath(Platform.GetUserProfilePath()).ToString();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("User(s) path: " + usersPath);

            ZlpDirectoryInfo[] directories = ZlpIOHelper.GetDirectories(usersPath, "*");


            List<string> dirs = new List<string>();
            foreach (ZlpDirectoryInfo temp in directories)
            {
                dirs.Add(temp.FullName);
            }

            string[] usersFilteredPath = dirs.ToArray();

            string pathAllUsers = GetAllUsersFolder();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("All users path: " + pathAllUsers);

            // Only fixed drives are used for $$ALLDRIVES$$ expansion; removable and network drives
            // get no entries.
            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                if (d.DriveType == DriveType.Fixed)
                {
                    drives.Add(d);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Found Fixed Drive: " + d.Name + " | Root: " + d.RootDirectory);
                }
            }


            string winPath = Platform.GetWinPath();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Windows path: " + winPath);
            // sysDrive is the root of the Windows folder plus a separator; it becomes the folder
            // for mask templates that have no directory part.
            string driveRoot = ZlpPathHelper.GetPathRoot(winPath);
            string sysDrive = driveRoot + System.IO.Path.DirectorySeparatorChar;
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Sys Drive: " + sysDrive);

            string seperator = System.IO.Path.DirectorySeparatorChar.ToString();

            XmlDocument xdoc = new XmlDocument();
            XmlElement root = xdoc.CreateElement("Data");
            xdoc.AppendChild(root);


            List<string> AllowExt = new List<string>();

            try
            {
                foreach (string template in templates)
                {
                    // Entries are trimmed and canonicalised, so "." and ".." segments are
                    // collapsed before classification.
                    string path = MyPathCanonicalize(template.Trim());

                    // Entries starting with a backslash are dropped. This includes templates whose
                    // placeholder resolved to an empty string, for example "$$P_DESKTOP$$\x"
                    // becoming "\x" during system backup.
                    if (path.StartsWith("\\"))
                        continue;

                    // A trailing backslash marks a folder (type 1), anything else a file (type 0).
                    int type = 0;
                    if (path.EndsWith("\\"))
                        type = 1;

                    if (path.Contains(@"$$ALLPATHS$$"))
                    {
                        // The extension runs from the first dot to the end and is lower-cased, so
                        // "$$ALLPATHS$$\*.TMP" contributes ".tmp"; duplicates are added once.
                        int indexExt = path.IndexOf('.');
                        if (indexExt != -1)
                        {
                            string ext = path.Substring(indexExt, path.Length - indexExt).Trim().ToLower();
                            if (!AllowExt.Contains(ext))
                            {
                                AllowExt.Add(ext);
                            }                            
                        }
                    }
                    else if (path.Contains(@"$$ALL_USERS_EX_CURRENT_AND_ALL$$"))
                    {
                        // Produces one folder Item per other profile: the current user's folder
                        // and the all-users folder are skipped, and every other subfolder of the
                        // users root is excluded with its subfolders.
                        foreach (string p in usersFilteredPath)
                        {
                            if (p != currentUserPath && p != pathAllUsers)
                            {
                                XmlElement childs = xdoc.CreateElement("Item");

                                XmlAttribute attrPath = xdoc.CreateAttribute("path");
                                attrPath.Value = p + seperator;
                                childs.Attributes.Append(attrPath);


                                XmlAttribute attrType = xdoc.CreateAttribute("type");
                                attrType.Value = "1";
                                childs.Attributes.Append(attrType);

                                XmlAttribute attrSub = xdoc.CreateAttribute("includeSub");
                                attrSub.Value = "1";
                                childs.Attributes.Append(attrSub);

                                XmlAttribute attrExclude = xdoc.CreateAttribute("exclude");
                                attrExclude.Value = "1";
                                childs.Attributes.Append(attrExclude);

                                root.AppendChild(childs);
                            }
                        }
                    }
                    else if (path.Contains("*."))
                    {
                        if (path.Contains("$$ALLDRIVES$$"))
                        {
                            foreach (DriveInfo d in drives)
                            {
                                XmlElement child = xdoc.CreateElement("Item");

                                // The mask is the part after the last backslash. For
                                // "$$ALLDRIVES$$\*.crmlog" and drive "D:\", the path part
                                // "$$ALLDRIVES$$" becomes "D:\" and the mask is "*.crmlog".
                                int indexM = path.LastIndexOf("\\");

                                XmlAttribute attrPath = xdoc.CreateAttribute("path");
                                attrPath.Value = path.Substring(0, indexM).Replace(@"$$ALLDRIVES$$", d.Name).TrimStart();
                                child.Attributes.Append(attrPath);


                                XmlAttribute attrType = xdoc.CreateAttribute("type");
                                attrType.Value = "1";
                                child.Attributes.Append(attrType);

                                XmlAttribute attrMask = xdoc.CreateAttribute("mask");
                                attrMask.Value = path.Substring(indexM + 1);
                                child.Attributes.Append(attrMask);

                                XmlAttribute attrSub = xdoc.CreateAttribute("includeSub");
                                attrSub.Value = "0";
                                child.Attributes.Append(attrSub);

                                XmlAttribute attrExclude = xdoc.CreateAttribute("exclude");
                                attrExclude.Value = "1";
                                child.Attributes.Append(attrExclude);

                                root.AppendChild(child);
                            }
                        }
                        else
                        {
                            XmlElement child = xdoc.CreateElement("Item");

                            // The path keeps its trailing backslash, so "C:\Temp\*.log" gives path
                            // "C:\Temp\" and mask "*.log". With no backslash, as in "*.tmp",
                            // indexM is -1, the path part is empty and sysDrive is used.
                            int indexM = path.LastIndexOf("\\");

                            XmlAttribute attrPath = xdoc.CreateAttribute("path");
                            string pathOnly = path.Substring(0, indexM+1);
                            if (pathOnly == "")
                                pathOnly = sysDrive;
                            attrPath.Value = pathOnly;
                            child.Attributes.Append(attrPath);


                            XmlAttribute attrType = xdoc.CreateAttribute("type");
                            attrType.Value = "1";
                            child.Attributes.Append(attrType);

                            XmlAttribute attrMask = xdoc.CreateAttribute("mask");
                            attrMask.Value = path.Substring(indexM + 1);
                            child.Attributes.Append(attrMask);

                            XmlAttribute attrSub = xdoc.CreateAttribute("includeSub");
                            attrSub.Value = "0";
                            child.Attributes.Append(attrSub);

                            XmlAttribute attrExclude = xdoc.CreateAttribute("exclude");
                            attrExclude.Value = "1";
                            child.Attributes.Append(attrExclude);
                            root.AppendChild(child);
                        }
                    }
                    else
                    {

                        if (path.Contains("$$ALLDRIVES$$"))
                        {
                            // The type is recomputed from the trailing backslash.
                            // "$$ALLDRIVES$$\hiberfil.sys" on drive "D:\" becomes
                            // "D:\hiberfil.sys" with type 0 and includeSub "0".
                            type = 0;
                            if (path.EndsWith("\\"))
                                type = 1;
                            foreach (DriveInfo d in drives)
                            {
                                XmlElement child = xdoc.CreateElement("Item");

                                XmlAttribute attrPath = xdoc.CreateAttribute("path");
                                attrPath.Value = path.Replace(@"$$ALLDRIVES$$\", d.Name).TrimStart();
                                child.Attributes.Append(attrPath);

                                XmlAttribute attrType = xdoc.CreateAttribute("type");
                                attrType.Value = type.ToString();
                                child.Attributes.Append(attrType);

                                XmlAttribute attrSub = xdoc.CreateAttribute("includeSub");
                                attrSub.Value = type.ToString() == "1" ? "1" : "0";
                                child.Attributes.Append(attrSub);

                                XmlAttribute attrExclude = xdoc.CreateAttribute("exclude");
                                attrExclude.Value = "1";
                                child.Attributes.Append(attrExclude);

                                root.AppendChild(child);
                            }
                        }
                        else
                        {
                            // Plain entries are written as they are, with includeSub always "1",
                            // even for files.
                            XmlElement child = xdoc.CreateElement("Item");

                            XmlAttribute attrPath = xdoc.CreateAttribute("path");
                            attrPath.Value = path;
                            child.Attributes.Append(attrPath);

                            XmlAttribute attrType = xdoc.CreateAttribute("type");
                            attrType.Value = type.ToString();
                            child.Attributes.Append(attrType);

                            XmlAttribute attrSub = xdoc.CreateAttribute("includeSub");
                            attrSub.Value = "1";
                            child.Attributes.Append(attrSub);

                            XmlAttribute attrExclude = xdoc.CreateAttribute("exclude");
                            attrExclude.Value = "1";
                            child.Attributes.Append(attrExclude);

                            root.AppendChild(child);
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed creating rename exclude xml.", ex);
                return false;
            }


            CommonTypes.CoreStaticMembers.ologger.LogToFile("END Adding drives rules -- Now saving XML");

            // The file is overwritten; if WriteLine throws, the writer is not closed and the
            // exception escapes, because only the building loop is inside the try.
            TextWriter fileWriter = new StreamWriter(_settingsObj._DalvoniaPaths.RenameAutoExclude, false);
            fileWriter.WriteLine(xdoc.OuterXml);
            try { fileWriter.Close(); }
            catch { }

            // Collected extensions are stored joined by ";", for example ".tmp;.bak", and the
            // configuration is saved.
            _settingsObj._Configurations.RenameExcludedExtensions = string.Join(";", AllowExt.ToArray());
            _settingsObj.SaveConfig();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Done saving auto exclude xml");

            return true;
        }
        
        /// <summary>
        /// Resolves $$...$$ placeholders in an auto-exclude template to local folders and logs each
        /// value. Comment markers are removed, the text of a fixed note is deleted, and root-level
        /// entries for crmlog, hiberfil.sys, pagefile.sys and the cache folder are rewritten with
        /// an $$ALLDRIVES$$ prefix. Type element contents are wrapped in CDATA. During system
        /// backup the user-specific folders resolve to empty strings.
        /// </summary>
        string ReplaceTemplatePaths(string template)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("AEX template: " + template);

            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Desktop path: " + desktopPath);

            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("start menu path: " + startMenu);


            string commonProgramFilespath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Common prog files: " + commonProgramFilespath);

            string progFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("prog files: " + progFilesPath);

            string appDataLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("App data local: " + appDataLocalPath);

            string appDataRoamingPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("App data roaming: " + appDataRoamingPath);

            string currentUserPath = Platform.GetUserProfilePath();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("User path: " + currentUserPath);

            string usersPath = ZlpPathHelper.GetParentPath(Platform.GetUserProfilePath()).ToString();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("User(s) path: " + usersPath);

            // The users root and its subfolders are listed and logged here but not used in the
            // replacement below; listing can still throw if the root is unreadable.
            ZlpDirectoryInfo[] directories = ZlpIOHelper.GetDirectories(usersPath, "*");


            List<string> dirs = new List<string>();
            foreach (ZlpDirectoryInfo temp in directories)
            {
                dirs.Add(temp.FullName);
            }

            string[] usersFilteredPath = dirs.ToArray();

            string pathAllUsers = GetAllUsersFolder();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("All users path: " + pathAllUsers);

            string pathCookies = Environment.GetFolderPath(Environment.SpecialFolder.Cookies);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("cookies path: " + pathCookies);

            string pathInerntCache = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("internet cache: " + pathInerntCache);

            string pathPictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Pictures: " + pathPictures);

            string pathVideo = string.Empty;

            // The video folder is looked up with SHGetFolderPath and a numeric folder id; a
            // failure leaves the placeholder resolving to an empty string.
            try
            {
                StringBuilder sbr = new StringBuilder(32000);
                const int ISHIDDEN = 0x0000000E;
                Settings.SHGetFolderPath(IntPtr.Zero, ISHIDDEN, IntPtr.Zero, 0, sbr);
                pathVideo = sbr.ToString();
            }
            catch (System.Exception)
            {

            }
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Videos: " + pathVideo);


            string pathMusic = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Music: " + pathMusic);

            string pathWinTemp = ZlpPathHelper.GetTempDirectoryPath();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Win Temp path: " + pathWinTemp);

            List<DriveInfo> drives = new List<DriveInfo>();
            foreach (DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                if (d.DriveType == DriveType.Fixed)
                {
                    drives.Add(d);
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Found Fixed Drive: " + d.Name + " | Root: " + d.RootDirectory);
                }
            }

            string winPath = Platform.GetWinPath();
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Windows path: " + winPath);
            string driveRoot = ZlpPathHelper.GetPathRoot(winPath);
            string sysDrive = driveRoot + System.IO.Path.DirectorySeparatorChar;
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Sys Drive: " + sysDrive);

            // System backup blanks every per-user folder, so templates built on them produce paths
            // starting with a backslash, which the generators then skip.
            if (_settingsObj.IsSystemBackup())
            {
                desktopPath = "";
                startMenu = "";
                appDataLocalPath = "";
                appDataRoamingPath = "";
                currentUserPath = "";

                try { var temp = new string[0]; }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Failed getting users directories via WMI", ex);
                    var temp = new string[0];
                }
                pathAllUsers = "";
                pathCookies = "";
                pathInerntCache = "";
                pathPictures = "";
                pathVideo = "";
                pathMusic = "";
            }

            // Placeholders are replaced in this order. Removing "<!--" and "-->" turns
            // commented-out template text into live content. The root-level entries are rewritten
            // to $$ALLDRIVES$$ so the generators expand them for each fixed drive; the cache
            // folder name gets a trailing backslash so it is treated as a folder.
            string trimmedPath = template.Replace("$$P_DESKTOP$$", desktopPath)
               .Replace("$$NO_BACKUP_ZONE$$", _settingsObj._OnlineSettings.NoBackupZone)
               .Replace("$$NO_DALVONIA_ZONE$$", _settingsObj._OnlineSettings.NoDalvoniaZone)
               .Replace("$$P_STARTMENU$$", startMenu)
               .Replace("$$P_WIN$$", winPath)
               .Replace("$$P_COMMON_APPDATA$$", commonProgramFilespath)
               .Replace("$$P_PROGRAM_FILES$$", progFilesPath)
               .Replace("$$P_LOCAL_APPDATA$$", appDataLocalPath)
               .Replace("$$P_APPDATA$$", appDataRoamingPath)
               .Replace("$$P_COOKIES$$", pathCookies)
               .Replace("$$P_WINTEMP$$", pathWinTemp)
               .Replace("$$P_MYMUSIC$$", pathMusic)
               .Replace("$$P_MYVIDEOS$$", pathVideo)
               .Replace("$$P_MYPICTURES$$", pathPictures)
               .Replace("$$P_INTERNET_CACHE$$", pathInerntCache)
               .Replace("-->", "")
               .Replace("<!--", "")
                // fix for sysbackup
               .Replace(@"$$ALLDRIVES$$ is only valid in AutoEx file,", "")
               .Replace(@"\*.crmlog", @"$$ALLDRIVES$$\*.crmlog")
               .Replace(@"\hiberfil.sys", @"$$ALLDRIVES$$\hiberfil.sys")
               .Replace(@"\pagefile.sys", @"$$ALLDRIVES$$\pagefile.sys")
               .Replace(@"\$$CACHENAME$$", @"$$ALLDRIVES$$\" + LanreNor.PathHelper.AddBS(_settingsObj.DalvoniaCacheDirName));
               ;
            // CDATA wrapping lets Type values contain characters that would otherwise break the
            // XML parse in GenerateAutoExcludeXML; it is done after all replacements so inserted
            // paths are also covered.
            trimmedPath = trimmedPath.Replace("<Type>", "<Type><![CDATA[");
            trimmedPath = trimmedPath.Replace("</Type>", "]]></Type>");

            CommonTypes.CoreStaticMembers.ologger.LogToFile("AEX Adjusted: " + trimmedPath);


            return trimmedPath;
        }

        /// <summary>
        /// Builds the auto-exclude file at excludeXmlPath from an AutoExclude template node. Each
        /// Item's first child gives the path and its optional second child the description; Items
        /// are expanded with the same rules as GenerateAutoExcludeRenameXML, minus $$ALLPATHS$$,
        /// and each output Item carries a Desc. Returns false for an empty path or a null node;
        /// parse or build errors are not caught here and reach the caller.
        /// </summary>
        public bool GenerateAutoExcludeXML(XmlNode xml, string excludeXmlPath)
        {
            if (String.IsNullOrEmpty(excludeXmlPath))
                return false;

            string seperator = System.IO.Path.DirectorySeparatorChar.ToString();
            if (xml != null)
            {
                // InnerXml is used, so when a whole XmlDocument is passed its AutoExclude root is
                // kept, and when the policy's AutoExcludeXML element is passed its children must
                // include that root.
                string trimmedPath = ReplaceTemplatePaths(xml.InnerXml);


                string currentUserPath = Platform.GetUserProfilePath();
                CommonTypes.CoreStaticMembers.ologger.LogToFile("User path: " + currentUserPath);

                string usersPath = ZlpPathHelper.GetParentPath(Platform.GetUserProfilePath()).ToString();
                CommonTypes.CoreStaticMembers.ologger.LogToFile("User(s) path: " + usersPath);

                ZlpDirectoryInfo[] directories = ZlpIOHelper.GetDirectories(usersPath, "*");


                List<string> dirs = new List<string>();
                foreach (ZlpDirectoryInfo temp in directories)
                {
                    dirs.Add(temp.FullName);
                }

                string[] usersFilteredPath = dirs.ToArray();

                string pathAllUsers = GetAllUsersFolder();
                CommonTypes.CoreStaticMembers.ologger.LogToFile("All users path: " + pathAllUsers);

                List<DriveInfo> drives = new List<DriveInfo>();
                foreach (DriveInfo d in System.IO.DriveInfo.GetDrives())
                {
                    if (d.DriveType == DriveType.Fixed)
                    {
                        drives.Add(d);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Found Fixed Drive: " + d.Name + " | Root: " + d.RootDirectory);
                    }
                }

                string winPath = Platform.GetWinPath();
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Windows path: " + winPath);
                string driveRoot = ZlpPathHelper.GetPathRoot(winPath);
                string sysDrive = driveRoot + System.IO.Path.DirectorySeparatorChar;
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Sys Drive: " + sysDrive);

                XmlDocument xdoc = new XmlDocument();
                // LoadXml throws if the adjusted template is not well formed, for example when
                // removing comment markers exposes broken text.
                xdoc.LoadXml(trimmedPath);
                XmlDocument xmldoc1 = new XmlDocument();

                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding drives rules");
                XmlElement root = xmldoc1.CreateElement("Data");
                xmldoc1.AppendChild(root);

                // Only Item elements directly under the AutoExclude root are read; other elements
                // are ignored.
                foreach (XmlNode node in xdoc.SelectNodes("AutoExclude/Item"))
                {
                    // The first child is taken as the path regardless of its name, so Item
                    // children must keep their order.
                    string path = MyPathCanonicalize(node.ChildNodes[0].InnerText);
                    // get desc
                    string desc = string.Empty;
                    // The XmlNodeList indexer returns null for an index past the end, so an Item
                    // with only a path gets an empty description.
                    if (node.ChildNodes[1] != null)
                    {
                        desc = node.ChildNodes[1].InnerText;
                        // For branded builds the built-in brand string inside descriptions is
                        // replaced with the product name.
                        if (desc.Contains("Dalvonia") && _settingsObj._brandingVars.IsBranded)
                        {
                            desc = desc.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
                        }
                    }
                    // Same rule as in the rename generator: paths starting with a backslash are
                    // dropped, which removes entries whose placeholders resolved to empty.
                    if (path.StartsWith("\\"))
                        continue;

                    int type = 0;
                    if (path.EndsWith("\\"))
                        type = 1;

                    // Excludes every other profile folder with its subfolders; the current user's
                    // folder and the all-users folder are never excluded.
                    if (path.Contains(@"$$ALL_USERS_EX_CURRENT_AND_ALL$$"))
                    {
                        foreach (string p in usersFilteredPath)
                        {
                            if (p != currentUserPath && p != pathAllUsers)
                            {
                                XmlElement child = xmldoc1.CreateElement("Item");

                                XmlAttribute attrPath = xmldoc1.CreateAttribute("path");
                                attrPath.Value = p + seperator;
                                child.Attributes.Append(attrPath);


                                XmlAttribute attrType = xmldoc1.CreateAttribute("type");
                                attrType.Value = "1";
                                child.Attributes.Append(attrType);

                                XmlAttribute attrSub = xmldoc1.CreateAttribute("includeSub");
                                attrSub.Value = "1";
                                child.Attributes.Append(attrSub);

                                XmlAttribute attrExclude = xmldoc1.CreateAttribute("exclude");
                                attrExclude.Value = "1";
                                child.Attributes.Append(attrExclude);

                                XmlAttribute attrDesc = xmldoc1.CreateAttribute("Desc");
                                attrDesc.Value = desc;
                                child.Attributes.Append(attrDesc);

                                root.AppendChild(child);
                            }
                        }
                    }
                    else if (path.Contains("*."))
                    {
                        // Masked per-drive entries produce one folder Item per fixed drive, each
                        // with the same mask, includeSub "0" and the template's description.
                        if (path.Contains("$$ALLDRIVES$$"))
                        {
                            foreach (DriveInfo d in drives)
                            {
                                XmlElement child = xmldoc1.CreateElement("Item");

                                int indexM = path.LastIndexOf("\\");

                                XmlAttribute attrPath = xmldoc1.CreateAttribute("path");
                                attrPath.Value = path.Substring(0, indexM).Replace(@"$$ALLDRIVES$$", d.Name).TrimStart();
                                child.Attributes.Append(attrPath);


                                XmlAttribute attrType = xmldoc1.CreateAttribute("type");
                                attrType.Value = "1";
                                child.Attributes.Append(attrType);

                                XmlAttribute attrMask = xmldoc1.CreateAttribute("mask");
                                attrMask.Value = path.Substring(indexM + 1);
                                child.Attributes.Append(attrMask);

                                XmlAttribute attrSub = xmldoc1.CreateAttribute("includeSub");
                                attrSub.Value = "0";
                                child.Attributes.Append(attrSub);

                                XmlAttribute attrExclude = xmldoc1.CreateAttribute("exclude");
                                attrExclude.Value = "1";
                                child.Attributes.Append(attrExclude);

                                XmlAttribute attrDesc = xmldoc1.CreateAttribute("Desc");
                                attrDesc.Value = desc;
                                child.Attributes.Append(attrDesc);

                                root.AppendChild(child);
                            }
                        }
                        else
                        {
                            XmlElement child = xmldoc1.CreateElement("Item");

                            // A mask entry without a backslash falls back to sysDrive for its
                            // folder, as in the rename generator.
                            int indexM = path.LastIndexOf("\\");

                            XmlAttribute attrPath = xmldoc1.CreateAttribute("path");
                            string pathOnly = path.Substring(0, indexM+1);
                            if (pathOnly == "")
                                pathOnly = sysDrive;
                            attrPath.Value = pathOnly;
                            child.Attributes.Append(attrPath);


                            XmlAttribute attrType = xmldoc1.CreateAttribute("type");
                            attrType.Value = "1";
                            child.Attributes.Append(attrType);

                            XmlAttribute attrMask = xmldoc1.CreateAttribute("mask");
                            attrMask.Value = path.Substring(indexM + 1);
                            child.Attributes.Append(attrMask);

                            XmlAttribute attrSub = xmldoc1.CreateAttribute("includeSub");
                            attrSub.Value = "0";
                            child.Attributes.Append(attrSub);

                            XmlAttribute attrExclude = xmldoc1.CreateAttribute("exclude");
                            attrExclude.Value = "1";
                            child.Attributes.Append(attrExclude);

                            XmlAttribute attrDesc = xmldoc1.CreateAttribute("Desc");
                            attrDesc.Value = desc;
                            child.Attributes.Append(attrDesc);

                            root.AppendChild(child);
                        }
                    }
                    else
                    {
                        // Per-drive plain entries get includeSub "1" only when they are folders;
                        // files get "0".
                        if (path.Contains("$$ALLDRIVES$$"))
                        {
                            type = 0;
                            if (path.EndsWith("\\"))
                                type = 1;
                            foreach (DriveInfo d in drives)
                            {
                                XmlElement child = xmldoc1.CreateElement("Item");

                                XmlAttribute attrPath = xmldoc1.CreateAttribute("path");
                                attrPath.Value = path.Replace(@"$$ALLDRIVES$$\", d.Name).TrimStart();
                                child.Attributes.Append(attrPath);

                                XmlAttribute attrType = xmldoc1.CreateAttribute("type");
                                attrType.Value = type.ToString();
                                child.Attributes.Append(attrType);

                                XmlAttribute attrSub = xmldoc1.CreateAttribute("includeSub");
                                attrSub.Value = type.ToString() == "1" ? "1" : "0";
                                child.Attributes.Append(attrSub);

                                XmlAttribute attrExclude = xmldoc1.CreateAttribute("exclude");
                                attrExclude.Value = "1";
                                child.Attributes.Append(attrExclude);

                                XmlAttribute attrDesc = xmldoc1.CreateAttribute("Desc");
                                attrDesc.Value = desc;
                                child.Attributes.Append(attrDesc);

                                root.AppendChild(child);
                            }
                        }
                        else
                        {
                            XmlElement child = xmldoc1.CreateElement("Item");

                            XmlAttribute attrPath = xmldoc1.CreateAttribute("path");
                            attrPath.Value = path;
                            child.Attributes.Append(attrPath);

                            XmlAttribute attrType = xmldoc1.CreateAttribute("type");
                            attrType.Value = type.ToString();
                            child.Attributes.Append(attrType);

                            XmlAttribute attrSub = xmldoc1.CreateAttribute("includeSub");
                            attrSub.Value = "1";
                            child.Attributes.Append(attrSub);

                            XmlAttribute attrExclude = xmldoc1.CreateAttribute("exclude");
                            attrExclude.Value = "1";
                            child.Attributes.Append(attrExclude);

                            XmlAttribute attrDesc = xmldoc1.CreateAttribute("Desc");
                            attrDesc.Value = desc;
                            child.Attributes.Append(attrDesc);

                            root.AppendChild(child);
                        }
                    }
                }

                CommonTypes.CoreStaticMembers.ologger.LogToFile("END Adding drives rules -- Now saving XML");

                // The output is written with an overwriting StreamWriter; an exception in
                // WriteLine escapes and leaves the writer open.
                TextWriter fileWriter = new StreamWriter(excludeXmlPath, false);
                fileWriter.WriteLine(xmldoc1.OuterXml);
                try { fileWriter.Close(); }
                catch { }

                CommonTypes.CoreStaticMembers.ologger.LogToFile("Done saving auto exclude xml");
                return true;

            }

            return false;
        }


        /// <summary>
        /// Returns the non-empty paths DalvoniaDataManager reports for one smart-selection
        /// category, matched by name without regard to case. An unknown name returns an empty list,
        /// and duplicate paths from different data objects are kept.
        /// </summary>
        public static List<string> GetSmartSelectionPaths(string name)
        {
            List<string> paths = new List<string>();
            if (name.Equals("desktop", StringComparison.OrdinalIgnoreCase))
            {
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var desktopData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.DESKTOP);

                foreach (var desktop in desktopData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in desktop.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("mail", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding mail selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var mailData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.MAIL);

                foreach (var mail in mailData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in mail.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("documents", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding docs selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var docData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.DOCUMENTS);

                foreach (var doc in docData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in doc.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("bookmarks", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding bookmarks selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var bookmarksData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.BOOKMARKS);

                foreach (var bookmarks in bookmarksData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in bookmarks.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("Photos", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Photos selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var photosData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.PHOTOS);

                foreach (var photos in photosData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in photos.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("Music", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Music selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var musicData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.MUSIC);

                foreach (var music in musicData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in music.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("Videos", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Videos selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var videosData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.Videos);

                foreach (var videos in videosData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in videos.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("Office", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Office selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var officeData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.OFFICE);

                foreach (var office in officeData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in office.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("Financial", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Finc selection");
                var mEngine = new DalvoniaDataManager();
                var data = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.FINANCIAL);

                foreach (var fin in data)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in fin.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("Books", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Books selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var booksData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.BOOKS);

                foreach (var books in booksData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in books.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            else if (name.Equals("Miscellaneous", StringComparison.OrdinalIgnoreCase))
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Miscellaneous selection");
                DalvoniaDataManager mEngine = new DalvoniaDataManager();
                var miscData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.MISCELLANEOUS);

                foreach (var misc in miscData)
                {
                    foreach (DalvoniaDataManager.ZDataObj.ZPath p in misc.DataPaths)
                    {
                        if (!string.IsNullOrEmpty(p.stPath))
                        {
                            paths.Add(p.stPath);
                        }
                    }
                }
            }
            return paths;
        }

        /// <summary>
        /// Rebuilds the policy's Data section from the user's choices and regenerates the data XML.
        /// Category flags come from checkBoxes; custom files and folders, OCR items and
        /// cold-storage items are written under CustomItems, with cold-storage items skipped when
        /// an included category or folder already covers them. Branded cold-storage-only accounts
        /// and free accounts write every custom item as itemCS. Returns false when the policy
        /// cannot be updated or the data XML cannot be generated.
        /// </summary>
        public bool ApplyDataonPolicy(Dictionary<string, int> checkBoxes, List<string> FilesFoldersList, bool bIsFreeAccount = false, List<DalvoniaDataManager.ColdStorageDataObject>FilesFoldersListColdStorage = null, DalvoniaDataManager.DalvoniaData ColdStorageSSTypes = DalvoniaDataManager.DalvoniaData.Data_None, List<OCRObjects> ocrItems = null)
        {
            bool bColdStorage = false;
            // Only branded builds can be cold-storage-only: that applies when the account has
            // cold-storage space but no regular space, for example TotalColdStorageAccount 50 and
            // TotalSpaceAccount 0.
            if (_settingsObj._brandingVars.IsBranded)
            {
                if (_settingsObj._OnlineSettings.TotalColdStorageAccount > 0 && _settingsObj._OnlineSettings.TotalSpaceAccount == 0)
                    bColdStorage = true;
            }

            try
            {
                List<FileFilter> retFilters = new List<FileFilter>();
                try
                {
                    if (File.Exists(_settingsObj._DalvoniaPaths.PolicyXMLPath))
                    {
                        try
                        {
                            // ReadOnly and Hidden are cleared before the save below, since a
                            // hidden or read-only file may refuse being overwritten. All errors
                            // here are ignored.
                            ZetaLongPaths.Native.FileAttributes fileAttr = ZetaLongPaths.ZlpIOHelper.GetFileAttributes(_settingsObj._DalvoniaPaths.PolicyXMLPath);
                            if ((fileAttr & ZetaLongPaths.Native.FileAttributes.ReadOnly) == ZetaLongPaths.Native.FileAttributes.ReadOnly ||
                                (fileAttr & ZetaLongPaths.Native.FileAttributes.Hidden) == ZetaLongPaths.Native.FileAttributes.Hidden)
                            {
                                fileAttr = fileAttr & ~ZetaLongPaths.Native.FileAttributes.ReadOnly & ~ZetaLongPaths.Native.FileAttributes.Hidden;
                                ZetaLongPaths.ZlpIOHelper.SetFileAttributes(_settingsObj._DalvoniaPaths.PolicyXMLPath, fileAttr);
                            }

                        }
                        catch (Exception)
                        { }
                    }
                }
                catch (Exception)
                { }


                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);
                // The old Data section is removed entirely; everything below is rebuilt from the
                // arguments, so items not passed in are lost.
                if (xdoc.SelectSingleNode("Policy/Data") != null)
                {
                    xdoc.SelectSingleNode("Policy").RemoveChild(xdoc.SelectSingleNode("Policy/Data"));
                }
                XmlNode root = xdoc.CreateElement("Data");
                foreach (KeyValuePair<string, int> kvp in checkBoxes)
                {

                    // Each key becomes an element name, so keys must be valid XML names; an
                    // invalid key throws and the method returns false.
                    XmlElement item = xdoc.CreateElement(kvp.Key);
                    item.InnerText = kvp.Value.ToString();
                    root.AppendChild(item);

                    // Only a value of exactly 1 expands a category into filters; any other value
                    // is still stored as its number.
                    if (kvp.Value == 1)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding desktop selection");
                        if (kvp.Key.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                        {
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var desktopData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.DESKTOP);

                            foreach (var desktop in desktopData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in desktop.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        // Paths are lower-cased and folders get a trailing
                                        // backslash, so later coverage checks compare folder
                                        // prefixes consistently.
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        // A category mask is attached only for include masks; a
                                        // category with an exclude mask or no mask covers every
                                        // file under its folders.
                                        if (desktop.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(desktop.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(desktop.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("mail", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding mail selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var mailData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.MAIL);

                            foreach (var mail in mailData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in mail.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (mail.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(mail.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(mail.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("documents", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding docs selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var docData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.DOCUMENTS);

                            foreach (var doc in docData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in doc.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (doc.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(doc.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(doc.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("bookmarks", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding bookmarks selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var bookmarksData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.BOOKMARKS);

                            foreach (var bookmarks in bookmarksData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in bookmarks.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (bookmarks.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(bookmarks.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(bookmarks.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("Photos", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Photos selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var photosData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.PHOTOS);

                            foreach (var photos in photosData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in photos.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (photos.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(photos.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(photos.Mask.stMask);
                                        }

                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("Music", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Music selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var musicData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.MUSIC);

                            foreach (var music in musicData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in music.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (music.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(music.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(music.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("Videos", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Videos selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var videosData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.Videos);

                            foreach (var videos in videosData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in videos.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);

                                        }

                                        if (videos.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(videos.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(videos.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("Office", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Office selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var officeData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.OFFICE);

                            foreach (var office in officeData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in office.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (office.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(office.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(office.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("Financial", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Finc selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var financialData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.FINANCIAL);

                            foreach (var financial in financialData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in financial.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (financial.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(financial.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(financial.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("Books", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Books selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var booksData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.BOOKS);

                            foreach (var books in booksData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in books.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (books.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(books.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(books.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                        else if (kvp.Key.Equals("Miscellaneous", StringComparison.OrdinalIgnoreCase))
                        {
                            CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Miscellaneous selection");
                            DalvoniaDataManager mEngine = new DalvoniaDataManager();
                            var miscData = mEngine.GetDataObject(DalvoniaDataManager.DalvoniaData.MISCELLANEOUS);

                            foreach (var misc in miscData)
                            {
                                foreach (DalvoniaDataManager.ZDataObj.ZPath p in misc.DataPaths)
                                {
                                    if (!string.IsNullOrEmpty(p.stPath))
                                    {
                                        FileFilter filter = new FileFilter();
                                        filter.Path = p.stPath.ToLower();
                                        filter.bIsFolder = p.type == DalvoniaDataManager.ZDataObj.ZPath.PathType.FOLDER;
                                        if (filter.bIsFolder)
                                        {
                                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                        }

                                        if (misc.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.INCLUDE && !string.IsNullOrEmpty(misc.Mask.stMask))
                                        {
                                            filter.Mask = ScanOptions.GenerateExtensionsList(misc.Mask.stMask);
                                        }
                                        retFilters.Add(filter);
                                    }
                                }
                            }
                        }
                    }
                }

                // Root is attached to Policy here and appended again at the end; appending a node
                // that is already a child moves it to the end, so the section ends up last either
                // way.
                xdoc.SelectSingleNode("Policy").AppendChild(root);
                // Written with one empty item, which ComparePolicies reads as a list of count 1.
                XmlNode customExcludeItems = xdoc.CreateElement("CustomExcludeItems");
                XmlNode customExcludeItem = xdoc.CreateElement("item");
                customExcludeItem.InnerText = "";
                customExcludeItems.AppendChild(customExcludeItem);
                root.AppendChild(customExcludeItems);



                // The existing data XML is loaded only to look up item types by path; if it is
                // missing or invalid, throwable stays empty and HasChildNodes is false below.
                XmlNode customItems = xdoc.CreateElement("CustomItems");
                XmlDocument throwable = new XmlDocument();
                try
                {
                    throwable.Load(_settingsObj._DalvoniaPaths.DataXMLPath);
                }
                catch
                { }

                if (FilesFoldersList != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Files/Folders selection");

                    // The dictionary removes duplicate paths compared exactly, so "C:\A" and
                    // "c:\a" are both kept.
                    Dictionary<string, bool> paths = new Dictionary<string, bool>(FilesFoldersList.Count);
                    foreach (var file in FilesFoldersList)
                    {
                        bool alreadyExists = false;
                        if (!paths.TryGetValue(file, out alreadyExists))
                        {
                            paths[file] = true;
                            // Free and cold-storage-only accounts store every custom item as
                            // itemCS, and no filter is built for them.
                            XmlElement item = xdoc.CreateElement(bIsFreeAccount || bColdStorage ? "itemCS" : "item");
                            item.InnerText = file;
                            customItems.AppendChild(item);

                            // only allow non free accounts..
                            string tmpFilterItemPathNoSlash = Settings.XPathLiteral(file);
                            // Both spellings, with and without a trailing separator, are looked
                            // up, since the data XML may store folders either way.
                            string tempFilterItem = Settings.XPathLiteral(file + Path.DirectorySeparatorChar);

                            if (!bIsFreeAccount && !bColdStorage) // keep the prev reference out of xml notation for comparison for cold storage
                            {
                                bool isFolder = false;
                                // Type resolution order: an existing Item in the data XML wins,
                                // then a trailing separator, then an existing file, then an
                                // existing directory; anything else defaults to a file.
                                if (throwable.HasChildNodes && ((throwable.SelectSingleNode("Data/Item[@path=" + tmpFilterItemPathNoSlash + "]") != null) || (throwable.SelectSingleNode("Data/Item[@path=" + tempFilterItem + "]") != null)))
                                {
                                    CommonTypes.CoreStaticMembers.ologger.LogToFile("ApplyDataonPolicy Adding File/Folder (already exists in old data.xml");
                                    if (throwable.SelectSingleNode("Data/Item[@path=" + tmpFilterItemPathNoSlash + "]") != null)
                                    {
                                        XmlNode tmpNodeForItemTtypeFetch = throwable.SelectSingleNode("Data/Item[@path=" + tmpFilterItemPathNoSlash + "]");
                                        if (tmpNodeForItemTtypeFetch == null)
                                            continue;

                                        // An Item whose type attribute is missing throws here, and
                                        // the whole method returns false.
                                        isFolder = tmpNodeForItemTtypeFetch.Attributes["type"].Value != "0";
                                    }
                                    else
                                    {
                                        XmlNode tmpNodeForItemTtypeFetch = throwable.SelectSingleNode("Data/Item[@path=" + tempFilterItem + "]");
                                        if (tmpNodeForItemTtypeFetch == null || tmpNodeForItemTtypeFetch.Attributes == null)
                                            continue;

                                        isFolder = tmpNodeForItemTtypeFetch.Attributes["type"].Value != "0";
                                    }
                                }
                                else if (file.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()) || file.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                    isFolder = true;
                                else if (File.Exists(PathHelper.RemoveWindowsLongPathSymbol(file)))
                                {
                                    isFolder = false;
                                }
                                else
                                    if (file.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()) || file.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                        isFolder = true;
                                    else if (Directory.Exists(PathHelper.RemoveWindowsLongPathSymbol(file)))
                                    {
                                        isFolder = true;
                                    }

                                // due to Data and data selection have been seperated. data selection is handled directly
                                if (!string.IsNullOrEmpty(file))
                                {
                                    // Filters built here only feed the cold-storage coverage check
                                    // below; they are not written by this method.
                                    FileFilter filter = new FileFilter();
                                    filter.Path = file.ToLower();
                                    if (isFolder)
                                    {
                                        filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                    }
                                    filter.bIsFolder = isFolder;

                                    retFilters.Add(filter); // add the filter
                                }

                            }
                        }
                    }
                }

                // OCR items are deduplicated by path and stored as itemOCR elements whose language
                // attribute is the integer value of the language enum.
                if (ocrItems != null)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding OCR selection");

                    Dictionary<string, bool> paths = new Dictionary<string, bool>(ocrItems.Count);
                    List<string> filePathsToDeleteFromOcr = new List<string>();
                    List<string> folderPathsToDeleteFromOcr = new List<string>();
                    foreach (OCRObjects file in ocrItems)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding OCR path: " + file.Path);
                        bool alreadyExists = false;
                        if (!paths.TryGetValue(file.Path, out alreadyExists))
                        {
                            paths[file.Path] = true;
                            XmlElement itemOCR = xdoc.CreateElement("itemOCR");
                            itemOCR.InnerText = file.Path;
                            itemOCR.SetAttribute("language", ((int)file.Language).ToString());
                            customItems.AppendChild(itemOCR);

                            // due to Data and data selection have been seperated. data selection is handled directly
                            if (!string.IsNullOrEmpty(file.Path))
                            {
                                FileFilter filter = new FileFilter();
                                filter.Path = file.Path.ToLower();
                                if (file.IsFolder)
                                {
                                    filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                                }
                                filter.bIsFolder = file.IsFolder;

                                // OCR filters use the account's OCR extension list as mask, so a
                                // covered cold-storage file must match one of those extensions.
                                filter.bIsOCR = true;
                                filter.OCRlanguage = file.Language;
                                filter.Mask = _settingsObj._OnlineSettings.OCRExtensions;

                                retFilters.Add(filter);
                            }


                            if (file.IsFolder)
                                folderPathsToDeleteFromOcr.Add(file.Path);
                            else
                                filePathsToDeleteFromOcr.Add(file.Path);

                            CommonTypes.CoreStaticMembers.ologger.LogToFile("OCR path added successfully");
                        }
                    }

                    // Paths now selected for OCR are passed to the versioning manager; its
                    // failures are ignored, so the policy is still saved.
                    if (folderPathsToDeleteFromOcr.Count > 0)
                    {
                        try
                        {
                            CommonTypes.CoreStaticMembers.oVersioningManager.DeleteNonOCRDirectories(folderPathsToDeleteFromOcr);
                        }
                        catch (System.Exception) { }
                    }
                    if (filePathsToDeleteFromOcr.Count > 0)
                    {
                        try
                        {
                            CommonTypes.CoreStaticMembers.oVersioningManager.DeleteNonOCRFiles(filePathsToDeleteFromOcr);
                        }
                        catch (System.Exception) { }
                    }
                }

                // Cold-storage items are processed only for regular accounts; free and
                // cold-storage-only accounts already stored their items as itemCS above.
                if (FilesFoldersListColdStorage != null && !(bIsFreeAccount || bColdStorage))
                {
                    CommonTypes.CoreStaticMembers.ologger.LogToFile("Adding Cold Storage selection");


                    foreach (DalvoniaDataManager.ColdStorageDataObject file in FilesFoldersListColdStorage)
                    {
                        if (!string.IsNullOrEmpty(file.Path))
                        {
                            String realPath = file.Path;
                            bool alreadyExists = false;
                            bool isFolder = false;
                            // Type resolution follows the same order as for regular custom items,
                            // and folders get a trailing backslash before the coverage check.
                            string tmpFilterItemPathNoSlash = Settings.XPathLiteral(realPath);
                            string tempFilterItem = Settings.XPathLiteral(realPath + Path.DirectorySeparatorChar);
                            if (throwable.HasChildNodes && ((throwable.SelectSingleNode("Data/Item[@path=" + tmpFilterItemPathNoSlash + "]") != null) || (throwable.SelectSingleNode("Data/Item[@path=" + tempFilterItem + "]") != null)))
                            {
                                if (throwable.SelectSingleNode("Data/Item[@path=" + tmpFilterItemPathNoSlash + "]") != null)
                                {
                                    XmlNode tmpNodeForItemTtypeFetch = throwable.SelectSingleNode("Data/Item[@path=" + tmpFilterItemPathNoSlash + "]");
                                    if (tmpNodeForItemTtypeFetch == null)
                                        continue;

                                    isFolder = tmpNodeForItemTtypeFetch.Attributes["type"].Value != "0";
                                }
                                else
                                {
                                    XmlNode tmpNodeForItemTtypeFetch = throwable.SelectSingleNode("Data/Item[@path=" + tempFilterItem + "]");
                                    if (tmpNodeForItemTtypeFetch == null)
                                        continue;

                                    isFolder = tmpNodeForItemTtypeFetch.Attributes["type"].Value != "0";
                                }
                            }
                            else if (realPath.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()) || realPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                isFolder = true;
                            else if (File.Exists(PathHelper.RemoveWindowsLongPathSymbol(realPath)))
                            {
                                isFolder = false;
                            }
                            else
                                if (realPath.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()) || realPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                    isFolder = true;
                                else if (Directory.Exists(PathHelper.RemoveWindowsLongPathSymbol(realPath)))
                                {
                                    isFolder = true;
                                }

                            if (isFolder)
                            {
                                realPath = LanreNor.PathHelper.AddBS(realPath);
                            }

                            // An item is skipped when a filter already covers it: file filters
                            // need an exact path match ignoring case, folder filters need to be a
                            // prefix of the item path.
                            foreach (FileFilter f in retFilters)
                            {
                                if (!f.bIsFolder)
                                {
                                    if (string.Compare(f.Path, realPath, true) == 0)
                                    {
                                        alreadyExists = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (!(string.Compare(f.Path, 0, realPath, 0, f.Path.Length, true) == 0))
                                        continue;

                                    // A masked folder filter never covers a folder item; a file
                                    // item is covered only when its extension equals one of the
                                    // masks, ignoring case.
                                    if (f.Mask != null && f.Mask.Count > 0)
                                    {
                                        if (isFolder)
                                            continue;

                                        foreach (string mask in f.Mask)
                                        {
                                            if (!string.IsNullOrEmpty(mask))
                                            {
                                                string extension = ZlpPathHelper.GetExtension(realPath);
                                                if (string.Compare(mask, extension, true) == 0)
                                                {
                                                    alreadyExists = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        alreadyExists = true;
                                        break;
                                    }
                                }
                            }

                            if (!alreadyExists)
                            {
                                XmlElement item = xdoc.CreateElement("itemCS");
                                item.InnerText = realPath;
                                customItems.AppendChild(item);
                            }
                        }
                    }
                }

                root.AppendChild(customItems);
                try
                {
                    // CSSS is written as the integer of ColdStorageSSTypes and only when it
                    // differs from NONE; RemoveColdStorageData later sets it back to "0".
                    if (ColdStorageSSTypes != DalvoniaDataManager.DalvoniaData.NONE)
                    {
                        XmlElement CsSS = xdoc.CreateElement("CSSS");
                        CsSS.InnerText = Convert.ToInt32(ColdStorageSSTypes).ToString();
                        root.AppendChild(CsSS);
                    }
                }
                catch (Exception) { }


                // An empty GlobalExclude is always added, which is what ResetPolicy later clears.
                XmlNode head = xdoc.CreateElement("GlobalExclude");
                root.AppendChild(head);

                xdoc.GetElementsByTagName("Policy")[0].AppendChild(root);

                Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.PolicyXMLPath);

            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception applying data on policy: ", ex);
                return false;
            }

            // Data XML generation runs only after the policy was saved; its failure returns false
            // even though the policy file already holds the new selection.
            try
            {
                vGenerateDataXML();
                return true;
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Exception generating data xml: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces the policy's Settings section with one built from the current app settings,
        /// saves the policy, and reloads configuration from the new section. Load throws when the
        /// policy file is missing or malformed.
        /// </summary>
        public bool ApplySettingsonPolicy()
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(_settingsObj._DalvoniaPaths.PolicyXMLPath);
            XmlNode root = xdoc.CreateElement("Settings");

            var compressionElement = xdoc.CreateElement("Compression");
            compressionElement.InnerText = _settingsObj.GetValue("AppConfig:Compression", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(compressionElement);

            var gameModeElement = xdoc.CreateElement("GameMode");
            gameModeElement.InnerText = _settingsObj.GetValue("AppConfig:GameMode", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(gameModeElement);

            var cdpModeElement = xdoc.CreateElement("CDPMode");
            cdpModeElement.InnerText = _settingsObj.GetValue("AppConfig:CDPMode", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(cdpModeElement);

            var enableAutoExcludeElement = xdoc.CreateElement("EnableAutoExclude");
            enableAutoExcludeElement.InnerText = _settingsObj.GetValue("AppConfig:EnableAutoExclude", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(enableAutoExcludeElement);

            var allowPauseElement = xdoc.CreateElement("AllowPause");
            allowPauseElement.InnerText = _settingsObj.GetValue("AppConfig:AllowPause", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(allowPauseElement);

            var allowHiddenFilesElement = xdoc.CreateElement("AllowHiddenFiles");
            allowHiddenFilesElement.InnerText = _settingsObj.GetValue("AppConfig:AllowHiddenFiles", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(allowHiddenFilesElement);

            var allowBackupMarkersElement = xdoc.CreateElement("AllowBackupMarkers");
            allowBackupMarkersElement.InnerText = _settingsObj.GetValue("AppConfig:AllowBackupMarkers", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(allowBackupMarkersElement);            

            var allowBatteryModeElement = xdoc.CreateElement("AllowBatteryMode");
            allowBatteryModeElement.InnerText = _settingsObj.GetValue("AppConfig:AllowBatteryMode", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(allowBatteryModeElement);

            var enableContextMenuElement = xdoc.CreateElement("EnableContextMenu");
            enableContextMenuElement.InnerText = _settingsObj.GetValue("AppConfig:EnableContextMenu", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(enableContextMenuElement);

            var enableCMIncludeElement = xdoc.CreateElement("EnableCMInclude");
            enableCMIncludeElement.InnerText = _settingsObj.GetValue("AppConfig:EnableCMInclude", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(enableCMIncludeElement);

            var enableCMExcludeElement = xdoc.CreateElement("EnableCMExclude");
            enableCMExcludeElement.InnerText = _settingsObj.GetValue("AppConfig:EnableCMExclude", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(enableCMExcludeElement);

            var runBackupNowElement = xdoc.CreateElement("RunBackupNow");
            runBackupNowElement.InnerText = _settingsObj.GetValue("AppConfig:RunBackupNow", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(runBackupNowElement);

            var blockLevelExtElement = xdoc.CreateElement("BlockLevelExt");
            blockLevelExtElement.InnerText = _settingsObj.GetValue("AppConfig:BlockLevelExt", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(blockLevelExtElement);

            var forcedVssExtElement = xdoc.CreateElement("ForcedVssExt");
            forcedVssExtElement.InnerText = _settingsObj.GetValue("AppConfig:ForcedVssExt", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(forcedVssExtElement);

            var throttleEnabledElement = xdoc.CreateElement("ThrottleEnabled");
            throttleEnabledElement.InnerText = _settingsObj.GetValue("AppConfig:ThrottleEnabled", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(throttleEnabledElement);

            var throttleSpeedBytesElement = xdoc.CreateElement("ThrottleSpeedBytes");
            throttleSpeedBytesElement.InnerText = _settingsObj.GetValue("AppConfig:ThrottleSpeedBytes", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(throttleSpeedBytesElement);

            var enableTimedThrottlingElement = xdoc.CreateElement("EnableTimedThrottling");
            enableTimedThrottlingElement.InnerText = _settingsObj.GetValue("AppConfig:EnableTimedThrottling", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(enableTimedThrottlingElement);

            var throttleStartTimeElement = xdoc.CreateElement("ThrottleStartTime");
            throttleStartTimeElement.InnerText = _settingsObj.GetValue("AppConfig:ThrottleStartTime", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(throttleStartTimeElement);

            var throttleEndTimeElement = xdoc.CreateElement("ThrottleEndTime");
            throttleEndTimeElement.InnerText = _settingsObj.GetValue("AppConfig:ThrottleEndTime", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(throttleEndTimeElement);

            var enableBackupIntervalElement = xdoc.CreateElement("EnableBackupInterval");
            enableBackupIntervalElement.InnerText = _settingsObj.GetValue("AppConfig:EnableBackupInterval", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(enableBackupIntervalElement);

            var backupIntervalElement = xdoc.CreateElement("BackupInterval");
            backupIntervalElement.InnerText = _settingsObj.GetValue("AppConfig:BackupInterval", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(backupIntervalElement);

            var scheduleStartTimeElement = xdoc.CreateElement("ScheduleStartTime");
            scheduleStartTimeElement.InnerText = _settingsObj.GetValue("AppConfig:ScheduleStartTime", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(scheduleStartTimeElement);

            var _node2 = xdoc.CreateElement("ScheduleEndTime");
            _node2.InnerText = _settingsObj.GetValue("AppConfig:ScheduleEndTime", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(_node2);

            var scheduleDaysElement = xdoc.CreateElement("ScheduleDays");
            scheduleDaysElement.InnerText = _settingsObj.GetValue("AppConfig:ScheduleDays", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(scheduleDaysElement);

            XmlNode n = xdoc.CreateElement("BlockLevelInterval");
            n.InnerText = _settingsObj.GetValue("AppConfig:BlockLevelInterval", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(n);            

            // The previous Settings element is removed first, so the policy never holds two
            // Settings sections.
            XmlNode oldSettings = xdoc.SelectSingleNode("Policy/Settings");
            if (oldSettings != null)
                xdoc.GetElementsByTagName("Policy")[0].RemoveChild(oldSettings);
            xdoc.GetElementsByTagName("Policy")[0].AppendChild(root);
            Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.PolicyXMLPath);

                         
            // EnableLog is appended after the save, so it reaches LoadConfigXML below but is not
            // written to the policy file.
            XmlNode localAccNode = xdoc.CreateElement("EnableLog");
            localAccNode.InnerText = _settingsObj.GetValue("AppConfig:EnableLog", Settings.SettingsType.AppSettings).ToString();
            root.AppendChild(localAccNode);


            _settingsObj.LoadConfigXML(root.OuterXml, false);

            return true;
        }

        /// <summary>
        /// Sets the extension list of the smart-selection entry whose guihtml attribute equals the
        /// type name in the editable file; the file is saved even when no entry matched.
        /// </summary>
        public void EditSmartSelectionExclude(string ext, LanreNor.DataSelectionType type)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
            string tagType = Settings.XPathLiteral(type.ToString());
            // XPathLiteral quotes the name so it can be placed inside the XPath predicate.
            XmlNode node = xdoc.SelectSingleNode("smartdata/data[@guihtml=" + tagType + "]/item/ext");
            if (node != null)
            {
                node.InnerText = ext;
            }
            Settings.SaveXml(xdoc, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);

        }

        /// <summary>
        /// Returns the extension list for the type from the editable file, or an empty string when
        /// no entry matches.
        /// </summary>
        public string GetSmartSelectionExclude(LanreNor.DataSelectionType type)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
            string tagType = Settings.XPathLiteral(type.ToString());
            XmlNode node = xdoc.SelectSingleNode("smartdata/data[@guihtml=" + tagType + "]/item/ext");
            if (node != null)
            {
                return node.InnerText;
            }
            return "";
        }

        /// <summary>
        /// Restores one type's extension list by copying it from the read-only base file into the
        /// editable file. Nothing is saved when the base has no such entry; if only the editable
        /// file lacks it, the file is rewritten unchanged.
        /// </summary>
        public void ResetSmartSelectionExclude(LanreNor.DataSelectionType type)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(_settingsObj._DalvoniaPaths.SmartSelectionXMLPath); // only read from readable
            string tagType = Settings.XPathLiteral(type.ToString());
            XmlNode node = xdoc.SelectSingleNode("smartdata/data[@guihtml=" + tagType + "]/item/ext");
            if (node != null)
            {
                string ext = node.InnerText;
                XmlDocument adminSelections = new XmlDocument();
                adminSelections.Load(_settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
                XmlNode adminNode = adminSelections.SelectSingleNode("smartdata/data[@guihtml=" + tagType + "]/item/ext");
                if (adminNode != null)
                {
                    adminNode.InnerText = ext;
                }
                Settings.SaveXml(adminSelections, _settingsObj._DalvoniaPaths.Editable_SmartSelectionXMLPath);
            }
        }

        /// <summary>
        /// Regenerates the data XML from the saved policy: the policy is parsed, OCR rules are
        /// first passed to the versioning manager when the account has intelligent archive with
        /// OCR, and the data XML is then written.
        /// </summary>
        public static void vGenerateDataXML(bool bApplyOCRRules = true)
        {
            CommonTypes.CoreStaticMembers.ologger.LogToFile("Generating DataXML");
            DataXMLGenerator DataXMLGen = new DataXMLGenerator(true);
            DataXMLGen.vParsePolicy();
            // The OCR step runs before writing because it uses the rules parsed from the same
            // policy.
            if(Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
            {
                List<SingleRuleItem> ocrRules = DataXMLGen.GetOCRRules();
                if (ocrRules != null && ocrRules.Count > 0)
                {
                    ApplyOCROnDB(ocrRules);
                }
            }
            DataXMLGen.vGenerateDataXML(_settingsObj._DalvoniaPaths.DataXMLPath);
        }

        /// <summary>
        /// Splits OCR rules into unique file and folder paths and asks the versioning manager to
        /// delete its non-OCR entries for them. Errors from a single rule or from either delete
        /// call are ignored.
        /// </summary>
        private static void ApplyOCROnDB(List<SingleRuleItem> ocrRules)
        {
            List<string> FilesPaths = new List<string>();
            List<string> FoldersPaths = new List<string>();
            foreach (SingleRuleItem rule in ocrRules)
            {
                try
                {
                    if (rule.isDirectory())
                    {
                        if (!FoldersPaths.Contains(rule.m_sItemPath))
                            FoldersPaths.Add(rule.m_sItemPath);
                    }
                    else
                    {
                        if (!FilesPaths.Contains(rule.m_sItemPath))
                            FilesPaths.Add(rule.m_sItemPath);
                    }                    
                }
                catch (System.Exception) { }
            }

            if (FilesPaths != null && FilesPaths.Count > 0)
            {
                try
                {
                    CommonTypes.CoreStaticMembers.oVersioningManager.DeleteNonOCRFiles(FilesPaths);
                }
                catch (System.Exception) { }
            }
            if (FoldersPaths != null && FoldersPaths.Count > 0)
            {
                try
                {
                    CommonTypes.CoreStaticMembers.oVersioningManager.DeleteNonOCRDirectories(FoldersPaths);
                }
                catch (System.Exception) { }
            }

        }

        #region Registry

        /// <summary>
        /// On macOS returns the shared users folder. Elsewhere SHGetFolderPath is called with the
        /// numeric folder id below and the parent of the result is returned; any exception returns
        /// an empty string.
        /// </summary>
        static string GetAllUsersFolder()
        {
            if (Platform.IsMacRunning())
                return "/Users/Shared"; // as for web conformance

            try
            {
                StringBuilder sb = new StringBuilder(32000);
                const int ISHIDDENAll = 0x00000019;
                Settings.SHGetFolderPath(IntPtr.Zero, ISHIDDENAll, IntPtr.Zero, 0, sb);
                return ZlpPathHelper.GetParentPath(sb.ToString()).ToString();
            }
            catch (System.Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the canonical form of path, for example "C:\a\..\b" becomes "C:\b"; when the
        /// native call fails the input is returned unchanged.
        /// </summary>
        public static string MyPathCanonicalize(string path)
        {
            StringBuilder sbr = new StringBuilder(32000);
            if (PathCanonicalize(sbr, path) == false)
                return path;

            return sbr.ToString();
        }


        /// <summary>
        /// Registers or unregisters the overlay and context-menu shell extensions with regsvr32 so
        /// their presence matches the two flags, then restarts Explorer if anything was changed.
        /// Intelli builds return at once. Each regsvr32 call runs silently and is waited on; a
        /// failure is logged and does not stop the other steps.
        /// </summary>
        public static void ApplyOnRegistry(bool IsInstallOverLay, bool IsInstallContextMenu)
        {
            if (Settings.GetInstance().IsIntelli())
            {
                // return since intelli should not do anything.
                return;
            }

            //Overlay
            string tmpOverlayKey = Policy.ReadRegistery(Registry.ClassesRoot, @"CLSID\{9DB6687B-FDB2-4284-AF2A-4562D4EB371D}", "");
            // A null result means the CLSID key or its default value is absent, which is taken as
            // the extension not being registered.
            string tmpContextMenuKey = Policy.ReadRegistery(Registry.ClassesRoot, @"CLSID\{88DE42CC-760E-4BF4-B305-0B0B9374A7E3}", "");
            bool changed = false;
            // Registration runs only when the key is missing and the flag is set; a registered
            // extension with the flag set is left alone.
            if (tmpOverlayKey == null)
            {
                if (IsInstallOverLay == true)
                {
                    try
                    {
                        System.Diagnostics.Process p = System.Diagnostics.Process.Start("Regsvr32", string.Format("/s \"{0}Overlay.dll\"", _settingsObj._DalvoniaPaths.RootDirectory));
                        p.WaitForExit();
                        
                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed registering overlay", ex);
                    }
                }
            }
            else
            {
                // Unregistration (/u) runs only when the key exists and the flag is cleared.
                if (IsInstallOverLay == false)
                {
                    try
                    {
                        System.Diagnostics.Process.Start("Regsvr32", string.Format("/u /s \"{0}Overlay.dll\"", _settingsObj._DalvoniaPaths.RootDirectory)).WaitForExit();

                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed unregistering overlay", ex);
                    }
                }
            }

            //ContextMenu

            if (tmpContextMenuKey == null)
            {
                if (IsInstallContextMenu == true)
                {
                    try
                    {
                        System.Diagnostics.Process.Start("Regsvr32", string.Format("/s \"{0}ContextMenu.dll\"", _settingsObj._DalvoniaPaths.RootDirectory)).WaitForExit();
                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed registering context menu", ex);
                    }
                }
            }
            else
            {
                if (IsInstallContextMenu == false)
                {
                    try
                    {
                        System.Diagnostics.Process.Start("Regsvr32", string.Format("/u /s \"{0}ContextMenu.dll\"", _settingsObj._DalvoniaPaths.RootDirectory)).WaitForExit();
                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogException("Failed unregistering Context Menu", ex);
                    }
                }
            }

            if (changed)//Explorer.exe restart now
            {
                try
                {
                    // Explorer is restarted through the helper executables so it loads or drops
                    // the extensions; the wait is limited to 15000 milliseconds and a timeout is
                    // not treated as an error.
                    System.Diagnostics.Process.Start("\"" + _settingsObj._DalvoniaPaths.RootDirectory + "SetupHelper.exe\"", " -w -p \"" + _settingsObj._DalvoniaPaths.RootDirectory + "GSRunAsUser.exe\" -restart explorer.exe").WaitForExit(15000);
                }
                catch (Exception ex)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogException("Failed restarting explorer.exe", ex);
                }
            }

        }

        /// <summary>
        /// Returns the value's text, or null when the subkey or the value does not exist; a missing
        /// value makes ToString throw, and the catch turns that into null. During system backup the
        /// given hive is replaced by HKLM. The key is always closed in finally.
        /// </summary>
        public static string ReadRegistery(RegistryKey rk, string Application, string KeyName)
        {
            if (Settings.GetInstance().IsSystemBackup())
                rk = Registry.LocalMachine;

            RegistryKey _applicationKey = rk.OpenSubKey(Application);

            if (_applicationKey == null)
                return null;

            try
            {
                // Value names are not case-sensitive in the Windows registry, they are in Mono's: the name is
                // read as it is written.
                return _applicationKey.GetValue(KeyName).ToString();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                _applicationKey.Close();
            }
        }

        /// <summary>
        /// Writes or removes the restore app's Run entry, named "&lt;brand&gt; Restore". HKCU is
        /// used unless the client runs as system backup, where HKLM is used. Failures are logged,
        /// not thrown.
        /// </summary>
        static public void WriteRestoreRunCommandInRegistry(bool bRemoveEntry = false)
        {

            InstallationFlag installFlg = Policy.GetInstallationPolicy();
            RegistryKey rk = Registry.CurrentUser;
            if (Settings.GetInstance().IsSystemBackup())
                rk = Registry.LocalMachine;

            string displayName = Settings.GetInstance()._brandingVars.IsBranded ? Settings.GetInstance()._brandingVars.ProductName : "Dalvonia";
            // For an unbranded build the value name is built from the built-in brand string
            // followed by " Restore".
            string valueName = string.Format("{0} Restore", displayName);
            if (bRemoveEntry == true)
            {
                CommonTypes.CoreStaticMembers.ologger.LogError("Removing run command from registry");

                bool res = Policy.DeleteFromRegistry(rk, @"Software\Microsoft\Windows\CurrentVersion\Run", valueName);
                if (res == false)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("Failed removing restore launch command from registry");
                }
            }
            else
            {
                CommonTypes.CoreStaticMembers.ologger.LogError("Writing run command to registry");
                var launchPath = string.Format("\"{0}\" \"{1}\" -Delay", _settingsObj._DalvoniaPaths.DalvoniaLauncherPath, _settingsObj._DalvoniaPaths.RootDirectory + Settings.GetInstance().DalvoniaRestoreAppName);

                bool res = Policy.WriteToRegistry(rk, @"Software\Microsoft\Windows\CurrentVersion\Run", valueName, launchPath);
                if (res == false)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("Failed writing restore launch command to registry");
                }
            }
        }

        /// <summary>
        /// Writes or removes the main app's Run entry, named TRAY_NAME, in the hive chosen from the
        /// installation flag. Any exception is logged and swallowed.
        /// </summary>
        static public void WriteRunCommandInRegistry(bool bRemoveEntry = false)
        {

            try
            {
                InstallationFlag installFlg = Policy.GetInstallationPolicy();
                RegistryKey rk = Registry.LocalMachine;

                string valueName = Settings.GetInstance().TRAY_NAME;

                // A PermissionError result returns without touching the registry; Undetermined is
                // handled like an all-users install.
                switch (installFlg)
                {
                    case InstallationFlag.PermissionError:
                        CommonTypes.CoreStaticMembers.ologger.LogError("Failed to determine installation mode from registry... Possible permission error, Will do no change to registry");
                        return;
                    case InstallationFlag.Undetermined:
                    case InstallationFlag.AllUsers:
                        {
                            rk = Registry.LocalMachine;
                        }
                        break;
                    case InstallationFlag.CurrentUser:
                        {
                            rk = Registry.CurrentUser;
                        }
                        break;
                }
                // System backup always uses HKLM, overriding the installation flag.
                if (Settings.GetInstance().IsSystemBackup())
                    rk = Registry.LocalMachine;

                if (bRemoveEntry == true)
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("Removing run command from registry");

                    bool res = Policy.DeleteFromRegistry(rk, @"Software\Microsoft\Windows\CurrentVersion\Run", valueName);

                    if (res == false)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogError("Failed removing run command from registry");
                    }
                }
                else
                {
                    CommonTypes.CoreStaticMembers.ologger.LogError("Writing run command to registry");
                    // write run command 
                    var launchPath = string.Format("\"{0}\" \"{1}\" -Delay", _settingsObj._DalvoniaPaths.DalvoniaLauncherPath, _settingsObj._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                    // The launch string quotes both paths and adds -Delay. With launcher
                    // "C:\App\L.exe", root "C:\App\" and main exec "M.exe" it is "C:\App\L.exe"
                    // "C:\App\M.exe" -Delay, so RootDirectory must end with a separator.
                    bool res = Policy.WriteToRegistry(rk, @"Software\Microsoft\Windows\CurrentVersion\Run", valueName, launchPath);
                    if (res == false)
                    {
                        CommonTypes.CoreStaticMembers.ologger.LogError("Failed writing run command to registry");
                    }

                }
            }
            catch (System.Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed writing run command to registry: ", ex);
            }
        }


        /// <summary>
        /// Returns true when the subkey exists or was created. During system backup the hive is
        /// replaced by HKLM. Opening writable throws on missing permissions, and that exception is
        /// not caught here.
        /// </summary>
        public static bool CreateRegistryKey(RegistryKey rk, string path)
        {
            if (Settings.GetInstance().IsSystemBackup())
                rk = Registry.LocalMachine;

            RegistryKey checkKey = rk.OpenSubKey(path, true);
            if (checkKey != null)
            {
                checkKey.Close();
                return true;
            }

            RegistryKey key = rk.CreateSubKey(path, RegistryKeyPermissionCheck.Default);
            if (key != null)
            {
                key.Close();
            }
            return key != null;
        }

        /// <summary>
        /// Sets a string value in an existing subkey and returns false when the subkey is missing
        /// or SetValue throws; the subkey is not created. Under system backup HKLM is used.
        /// </summary>
        public static bool WriteToRegistry(RegistryKey rk, string Path, string KeyName, string value)
        {
            if (Settings.GetInstance().IsSystemBackup())
                rk = Registry.LocalMachine;

            RegistryKey _applicationKey = rk.OpenSubKey(Path, true);

            if (_applicationKey == null)
            {
                return false;
            }

            try
            {
                _applicationKey.SetValue(KeyName, value);
            }
            catch (Exception)
            {
                _applicationKey.Close();
                return false;
            }

            _applicationKey.Close();
            return true;
        }

        /// <summary>
        /// Deletes one value; returns false when the subkey is missing or the value cannot be
        /// deleted, since DeleteValue throws when the value does not exist.
        /// </summary>
        public static bool DeleteFromRegistry(RegistryKey rk, string Path, string KeyName)
        {
            if (Settings.GetInstance().IsSystemBackup())
                rk = Registry.LocalMachine;

            RegistryKey _applicationKey = rk.OpenSubKey(Path, true);

            if (_applicationKey == null)
            {
                return false;
            }

            try
            {
                _applicationKey.DeleteValue(KeyName);
            }
            catch (Exception)
            {
                _applicationKey.Close();
                return false;
            }

            _applicationKey.Close();
            return true;
        }

        /// <summary>
        /// Stores the passcode under the GZMK key as Pass; it is hashed with Settings.GetSHA unless
        /// alreadyConverted says it is already hashed. Returns false when the key cannot be created
        /// or the write fails.
        /// </summary>
        public static bool CreatePassCodeEntry(string passcode, bool alreadyConverted = false)
        {
            //to handle per user pass for management console
            bool res = Policy.CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool writeToRegistySucess = false;
            if (res)
            {
                writeToRegistySucess = Policy.WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", @"Pass", alreadyConverted ? passcode : Settings.GetSHA(passcode));

                CommonTypes.CoreStaticMembers.ologger.LogToFile("PCode written to registry: " + (writeToRegistySucess ? "Success" : "Failed"));
            }

            return writeToRegistySucess;

        }

        /// <summary>
        /// Removes the Pass value; the key is created first when missing, and then the delete
        /// reports false because there is no value.
        /// </summary>
        public static bool RemovePassCodeEntry()
        {
            bool res = Policy.CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool writeToRegistySucess = false;
            if (res)
            {
                writeToRegistySucess = Policy.DeleteFromRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "Pass");
                CommonTypes.CoreStaticMembers.ologger.LogToFile("PCode removed from registry: " + (writeToRegistySucess ? "Success" : "Failed"));
            }
            return writeToRegistySucess;
        }

        /// <summary>
        /// Writes UninstallLock = "1" under the GZMK key in HKCU; RemoveUninstallLock deletes it.
        /// </summary>
        public static bool CreateUninstallLock()
        {
            bool res = Policy.CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool writeToRegistySucess = false;
            if (res)
            {
                writeToRegistySucess = Policy.WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "UninstallLock", "1");
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Uninstall Lock written to registry: " + (writeToRegistySucess ? "Success" : "Failed"));
            }

            return writeToRegistySucess;
        }

        /// <summary>
        /// Records the required version as ForceUpdate under GZMK in HKLM. Returns false when no
        /// logger exists, when the key cannot be created or when the write fails; creating the HKLM
        /// key needs sufficient rights.
        /// </summary>
        public static bool CreateMandatoryUpdateLock(string versionNumber)
        {
            if (CommonTypes.CoreStaticMembers.ologger == null)
                return false;

            CommonTypes.CoreStaticMembers.ologger.LogToFile("Begin creating mandatory update flag in registry");
            CommonTypes.CoreStaticMembers.ologger.LogToFile(@"Checking if key Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK exists in HKLM");
            bool res = Policy.CreateRegistryKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool writeToRegistySucess = false;
            if (res)
            {
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Writing force update flag to registry");
                writeToRegistySucess = Policy.WriteToRegistry(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "ForceUpdate", versionNumber);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Mandatory update Lock written to registry: " + (writeToRegistySucess ? "Success" : "Failed"));
            }
            else
            {
                CommonTypes.CoreStaticMembers.ologger.LogError(@"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK DOES NOT EXIST IN HKLM... CANNOT CREATE MANDATORY UPDATE LOCK");
            }

            return writeToRegistySucess;
        }

        /// <summary>
        /// Returns true while a stored ForceUpdate version exists and the current version is not
        /// newer than it. When the current version is newer, the flag is deleted and the
        /// configuration's mandatory version and update level are reset. Missing or unparsable
        /// versions, a missing logger or any exception return false; the HKLM key is created if
        /// missing.
        /// </summary>
        public static bool IsMandatoryUpdate(string versionNumber)
        {
            try
            {
                if (CommonTypes.CoreStaticMembers.ologger == null)
                    return false;

                if (Policy.CreateRegistryKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK"))
                {
                    string mandatoryUpdateVersion = Policy.ReadRegistery(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "ForceUpdate");
                    Version mandatoryVersionObj, currentVersionObj;
                    if (!string.IsNullOrEmpty(mandatoryUpdateVersion) && Version.TryParse(mandatoryUpdateVersion, out mandatoryVersionObj) && Version.TryParse(versionNumber, out currentVersionObj))
                    {
                        // just to double check if client has updated 
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("Current version: " + currentVersionObj);
                        CommonTypes.CoreStaticMembers.ologger.LogToFile("saved version: " + mandatoryVersionObj);
                        // With a saved version of 2.1.0, a current version of 2.1.0 compares as 0
                        // and returns true; 2.2.0 compares as greater, clears the flag and falls
                        // through to false.
                        if (currentVersionObj.CompareTo(mandatoryVersionObj) > 0) // mandatory version less than current version 
                        {
                            // user has updated so remove flag
                            DeleteFromRegistry(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "ForceUpdate");

                            Settings.GetInstance().LoadConfigXML(null);
                            Settings.GetInstance()._Configurations.MandatoryUpdateVersionNumber = "";
                            Settings.GetInstance()._Configurations.updateLevel = Configurations.UpdateLevel.Autoupdate;
                            Settings.GetInstance().SaveConfig();
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // prevent crashes no big deal not updating is allready bad
            }
            return false;
        }

        /// <summary>
        /// Deletes the UninstallLock value; false when it was absent or could not be removed.
        /// </summary>
        public static bool RemoveUninstallLock()
        {
            bool res = Policy.CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
            bool writeToRegistySucess = false;
            if (res)
            {
                writeToRegistySucess = Policy.DeleteFromRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "UninstallLock");
                CommonTypes.CoreStaticMembers.ologger.LogToFile("Uninstall Lock removed from registry: " + (writeToRegistySucess ? "Success" : "Failed"));
            }

            return writeToRegistySucess;
        }


        /// <summary>
        /// Records a SQL backup task as a value named after the task (value "1") under
        /// GZMK\SQLTasks, creating the key when needed.
        /// </summary>
        public static bool AddSQLBackupTask(string taskName)
        {
            bool res = Policy.CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks");
            bool writeToRegistySucess = false;
            if (res)
            {
                writeToRegistySucess = Policy.WriteToRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks", taskName, "1");
                CommonTypes.CoreStaticMembers.ologger.LogToFile("SQL task written to registry: " + (writeToRegistySucess ? "Success" : "Failed"));
            }

            return writeToRegistySucess;
        }

        /// <summary>
        /// Deletes the task's value; false when it was absent or the key could not be opened.
        /// </summary>
        public static bool RemoveSQLBackupTask(string taskName)
        {
            bool res = Policy.CreateRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks");
            bool writeToRegistySucess = false;
            if (res)
            {
                writeToRegistySucess = Policy.DeleteFromRegistry(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks", taskName);
                CommonTypes.CoreStaticMembers.ologger.LogToFile("SQL task removed from registry: " + (writeToRegistySucess ? "Success" : "Failed"));
            }

            return writeToRegistySucess;
        }

        /// <summary>
        /// Returns the value names under SQLTasks in HKCU, which are the task names written by
        /// AddSQLBackupTask; a missing key gives an empty list.
        /// </summary>
        public static List<string> GetSQLBackupTasks()
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK\SQLTasks");

            List<string> tasks = new List<string>();
            if (regKey == null)
                return tasks;

            foreach (var name in regKey.GetValueNames())
            {
                tasks.Add(name);
            }
            regKey.Close();

            return tasks;
        }


        #endregion

    }
}
