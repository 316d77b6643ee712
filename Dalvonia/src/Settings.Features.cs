/*
 * Loads the feature configuration into the shared settings dictionary, reads application-wide
 * names from it, and builds every per-job file and folder path from one job folder, creating the
 * working directories as it goes. LoadFeaturesXML reads the encrypted copy when LoadSecureFile
 * reports one, and the plain XML file otherwise. It then loads branding, sets the paths, reads
 * optional status settings from an install-level Policy.xml, and ends by calling LoadServers. The
 * marker-file checks, the repair marker and LoadErrorsXML all resolve their files through
 * _DalvoniaPaths, so they depend on LoadFeaturesXML having set those paths first. LoadErrorsXML
 * either reads stored error timestamps or writes a fresh all-zero error file through SaveXml.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using LanreNor;
using System.Security;

namespace Dalvonia
{
    public sealed partial class Settings
    {
        /// <summary>
        /// Returns true only when every step below completes. An exception not handled by an inner
        /// catch returns false at once, leaving any fields and paths assigned up to that point in
        /// place, so a failed load can leave partly updated settings.
        /// </summary>
        public bool LoadFeaturesXML()
        {
            try
            {
                string appPath = AppDomain.CurrentDomain.BaseDirectory;
                string XML = string.Empty;
                bool IsEncryptedSetting = false;

                // Only the secure-file read is done under _featuresLock. The parsing and every
                // field assignment that follow run outside the lock.
                lock (_featuresLock)
                {
                    // When LoadSecureFile returns true, XML holds the configuration text from the
                    // encrypted file. When it returns false, the plain file is loaded from disk
                    // instead, and if that file is also absent, Load throws and the whole method
                    // returns false.
                    IsEncryptedSetting = LoadSecureFile(appPath + OSSepChar + FeaturesNameEnc, _FK, ref XML);
                }

                XmlDocument doc = new XmlDocument();
                if (IsEncryptedSetting)
                {
                    doc.LoadXml(XML);
                }
                else
                {
                    doc.Load(appPath + OSSepChar + FeaturesName);
                }

                // The document is serialised and parsed again into docProduct, so the Option
                // selection runs the same way whichever source supplied the text.
                string outerXML = doc.OuterXml;

                Dictionary<string, object> read = new Dictionary<string, object>();
                XmlDocument docProduct = new XmlDocument();
                docProduct.LoadXml(outerXML);
                // Only Option elements directly under a root Features element are read.
                // ParseSubXML merges each one into the same dictionary.
                XmlNodeList nodeList = docProduct.SelectNodes("/Features/Option");
                foreach (XmlNode node in nodeList)
                {
                    ParseSubXML(node.OuterXml, ref read);
                }

                // The dictionary is swapped in as a whole after every Option is parsed, so all
                // GetValue calls below see the new values together.
                _FeaturesSetting = read;

                // These casts throw if a stored value is not a string, which aborts the load. A
                // null value passes through the cast unchanged.
                COMPANY_NAME_GENERIC = (string)GetValue("AppConfig:CompanyNameGeneric", SettingsType.FeaturesSetting);
                PRODUCT_NAME_GENERIC = (string)GetValue("AppConfig:ProductNameGeneric", SettingsType.FeaturesSetting);
                TRAY_NAME = (string)GetValue("AppConfig:TrayName", SettingsType.FeaturesSetting);

                APP_WINDOW_NAME = (string)GetValue("AppConfig:APP_WINDOW_NAME", SettingsType.FeaturesSetting);

                // The cache directory name is read in its own try, so a failure here falls through
                // to the default below instead of aborting the load.
                try
                {
                    DalvoniaCacheDirName = (string)GetValue("AppConfig:CacheDirName", SettingsType.FeaturesSetting);
                }
                catch (Exception)
                {
                }

                // An absent or empty cache directory name falls back to the built-in default.
                if (string.IsNullOrEmpty(DalvoniaCacheDirName)) DalvoniaCacheDirName = "_DalvoniaCache";

                // The AD-monitor check runs before LoadBrandingVars. Branding must be loaded here
                // because the path code below and LoadServers both read _brandingVars.
                bool isADmonitor = IsADMonitor();
                LoadBrandingVars();

                // The roaming per-user application data folder is the default root. System backup
                // and AD-monitor modes switch it to the machine-wide common application data
                // folder.
                string strDataBackupRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                if (IsSystemBackup() || isADmonitor)
                {
                    strDataBackupRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                }

                string companyName = (string)GetValue("AppConfig:DataCompanyName", SettingsType.FeaturesSetting);
                string productName = (string)GetValue("AppConfig:DataProductName", SettingsType.FeaturesSetting);
                string GUID = (string)GetValue("AppConfig:PathsGUID", SettingsType.FeaturesSetting);
                // Branding replaces each of the two names only when its branded value is
                // non-empty, so a branded install with a blank product name keeps the configured
                // one.
                if (_brandingVars.IsBranded)
                {
                    if (!string.IsNullOrEmpty(_brandingVars.CompanyName)) companyName = _brandingVars.CompanyName;
                    if (!string.IsNullOrEmpty(_brandingVars.ProductName)) productName = _brandingVars.ProductName;
                }

                // In AD-monitor mode the job folder is <CommonAppData>\<generic company>\<generic
                // product>\, and DataCompanyName, DataProductName and PathsGUID are not used.
                if (isADmonitor)
                {
                    string progDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string _c = ZlpPathHelper.Combine(progDataDir, COMPANY_NAME_GENERIC);
                    _DalvoniaPaths.JobFolder = ZlpPathHelper.Combine(_c, PRODUCT_NAME_GENERIC) + OSSepChar;
                }
                else
                {
                    // Example: with company Co, product Prod and GUID G, the job folder is
                    // <root>\Co\Prod\Jobs\G\. It ends in a separator, which lets the file names
                    // below be appended directly.
                    _DalvoniaPaths.JobFolder = strDataBackupRoot + OSSepChar + companyName + OSSepChar + productName + OSSepChar + "Jobs" + OSSepChar + GUID + OSSepChar;
                }

                // DataFolderPath is the Data subfolder of the job folder. Many paths below rebuild
                // the same Data prefix inline instead of using this field.
                _DalvoniaPaths.DataFolderPath = _DalvoniaPaths.JobFolder + OSSepChar + "Data" + OSSepChar;
                _DalvoniaPaths.RootDirectory = PathHelper.AddBS(appPath);

                // Plain concatenation works for these names only because JobFolder already ends
                // with OSSepChar. Some later paths use ZlpPathHelper.Combine instead.
                _DalvoniaPaths.DataXMLPath = _DalvoniaPaths.JobFolder + "Data.xml";
                _DalvoniaPaths.InvisibleClientDataSelectionPath = _DalvoniaPaths.JobFolder + "iDSPol.xml";
                _DalvoniaPaths.InvisibleClientSettingsPath = _DalvoniaPaths.JobFolder + "iSettingsPol.xml";
                _DalvoniaPaths.InvisibleClientFiltersPath = _DalvoniaPaths.JobFolder + "iFiltersPol.xml";
                _DalvoniaPaths.SQLJobSettingsPath = _DalvoniaPaths.JobFolder + OSSepChar + "SQL" + OSSepChar;
                _DalvoniaPaths.SQLServerAuthenticationXmlPath = _DalvoniaPaths.JobFolder + SQLServerAuthenticationFileName;
                _DalvoniaPaths.PolicyXMLPath = _DalvoniaPaths.JobFolder + "Policy.xml";
                _DalvoniaPaths.RulesXMLPath = _DalvoniaPaths.JobFolder + "Rules.xml";
                _DalvoniaPaths.FiltersPath = _DalvoniaPaths.JobFolder + "Filters.xml";
                _DalvoniaPaths.BackupRunSettingXMLFilePath = _DalvoniaPaths.JobFolder + "BackupRunSettings.xml";
                _DalvoniaPaths.DalvoniaErrorManagment = _DalvoniaPaths.JobFolder + "BackupErrors.xml";
                _DalvoniaPaths.PauseStateFile = _DalvoniaPaths.JobFolder + "_pause.lk";
                _DalvoniaPaths.DalvoniaLauncherPath = _DalvoniaPaths.RootDirectory + DalvoniaLauncherAppName;
                /// overlay state file
                _DalvoniaPaths.OvelayStateXMLPath = _DalvoniaPaths.JobFolder + "Overlay.dat";
                /// Drives Info file
                _DalvoniaPaths.DrivesInfoFilePath = _DalvoniaPaths.JobFolder + "DriveInfo.dat";
                _DalvoniaPaths.LastCrashDate = _DalvoniaPaths.JobFolder + "LastCrash.dat";
                _DalvoniaPaths.MappedDrivesFile = ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, "mapped.xml");
                _DalvoniaPaths.NetworkCredsFile = ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, "creds.enc");
                // The synced folder is placed in the user profile, outside the job folder.
                _DalvoniaPaths.SyncedFolderPath = ZlpPathHelper.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), syncedFolderName); 

                string driveGUIDName = string.Empty;
                driveGUIDName = (string)GetValue("AppConfig:DriveGUIDFileName", SettingsType.FeaturesSetting);
                // The built-in default name is used only when the configured value is exactly the
                // empty string.
                _DalvoniaPaths.DriveGUIDFileName = driveGUIDName == string.Empty ? ".Dalvonia_DONotDelete.GUID" : driveGUIDName;

                _DalvoniaPaths.OnlinePurgeTemp = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "OnlinePurge" + OSSepChar;

                _DalvoniaPaths.MachineInfoPath = _DalvoniaPaths.JobFolder + MachineInfoFileName;
                _DalvoniaPaths.TempCredentialsPath = _DalvoniaPaths.JobFolder + TempMachineInfoFileName;
                _DalvoniaPaths.CESConfigPath = _DalvoniaPaths.JobFolder + CESConfigFileName;
                _DalvoniaPaths.HybridPasswordProtectionFilePath = _DalvoniaPaths.JobFolder + HybridPasswordProtectionFileName;

                _DalvoniaPaths.HybridConfigFile = _DalvoniaPaths.JobFolder + HybridConfigFileName;
                _DalvoniaPaths.HybridFiltersPath = _DalvoniaPaths.JobFolder + HybridFiltersFileName;
                _DalvoniaPaths.ArchiveConfigFile = _DalvoniaPaths.JobFolder + ArchiveConfigFileName;
                _DalvoniaPaths.ArchiveTempPath = _DalvoniaPaths.JobFolder + "ZTemp";

                _DalvoniaPaths.AutoExcludeXMLPath = _DalvoniaPaths.JobFolder + "AutoExclude.xml";
                _DalvoniaPaths.AutoExcludeXMLPathEx = _DalvoniaPaths.JobFolder + "AutoExcludeEx.xml";

                _DalvoniaPaths.RenameAutoExclude = _DalvoniaPaths.JobFolder + "RenEx.xml";

                _DalvoniaPaths.ForceSSLMarker = _DalvoniaPaths.JobFolder + "EncStm.bin";

                // SmartSelection.xml has two locations: one shipped next to the application and an
                // editable copy in the job folder.
                _DalvoniaPaths.SmartSelectionXMLPath = _DalvoniaPaths.RootDirectory + "SmartSelection.xml";
                _DalvoniaPaths.Editable_SmartSelectionXMLPath = _DalvoniaPaths.JobFolder + "SmartSelection.xml";

                _DalvoniaPaths.ConfigPath = _DalvoniaPaths.JobFolder + "Config.xml";
                _DalvoniaPaths.UserInfoPath = _DalvoniaPaths.JobFolder + UserInfoFileName;
                _DalvoniaPaths.DataSelectionPath = _DalvoniaPaths.JobFolder + "DataSelection.xml";
                _DalvoniaPaths.DataSelectionFreePath = _DalvoniaPaths.JobFolder + "DataSelectionCSTree.xml";
                _DalvoniaPaths.LogsFolder = _DalvoniaPaths.JobFolder + "Logs" + OSSepChar;

                // The database files all sit under the job folder's Data subfolder, alongside the
                // temp and cache folders created below.
                _DalvoniaPaths.DBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "Snapshots.db";
                _DalvoniaPaths.FailedESDBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "FailedES.db";
                _DalvoniaPaths.SQLBackupDBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "SQLBackup.db";
                _DalvoniaPaths.PendingSQLBackupDBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "PendingSQLBackup.db";
                _DalvoniaPaths.HybridDBPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "Hybrid.db";

                // The reports file sits in a Reports subfolder of Data. That folder is created
                // explicitly below.
                _DalvoniaPaths.BackupStatusReportsPath = ZlpPathHelper.Combine(_DalvoniaPaths.DataFolderPath + "Reports", "_bkrep.xml");

                _DalvoniaPaths.NetworkInfoPath = ZlpPathHelper.Combine(_DalvoniaPaths.DataFolderPath, "net.xml");
                _DalvoniaPaths.RemoteRestoreInfoPath = ZlpPathHelper.Combine(_DalvoniaPaths.DataFolderPath, "remres.xml");
                _DalvoniaPaths.BackupCacheDirectory = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + BackupCacheDirectoryName + OSSepChar;
                _DalvoniaPaths.SQLBackupCacheDirectory = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + SQLBackupCacheDirectoryName + OSSepChar;

                _DalvoniaPaths.ThumbsCacheFolderPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + ThumbsCacheFolderName + OSSepChar;
                _DalvoniaPaths.DeDupTempFolderPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + DeDupTempFolderName + OSSepChar;
                _DalvoniaPaths.FoldersTempFolderPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + FoldersTempFolderName + OSSepChar;

                _DalvoniaPaths.OnlineTempPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + OnlineTempPathName + OSSepChar;

                _DalvoniaPaths.xDeltaTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + xDeltaTempFolderName + OSSepChar;
                _DalvoniaPaths.RSyncTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + RSyncTempFolderName + OSSepChar;

                _DalvoniaPaths.RAWImagesCach = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + RAWImagesCachName + OSSepChar;
                _DalvoniaPaths.VSSCache = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + VSSCacheName + OSSepChar;

                _DalvoniaPaths.CESTempFolder = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + CESTempFolderName + OSSepChar;
                _DalvoniaPaths.CESSignTemp = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + CESSignTempName + OSSepChar;

                // The block temp folders are nested inside their delta temp folders. Each one is
                // created just after its parent in the creation sequence below.
                _DalvoniaPaths.xDeltaBlocksTemp = _DalvoniaPaths.xDeltaTempFolder + OSSepChar + DeltaBlocksTempName + OSSepChar;
                _DalvoniaPaths.RSyncBlocksTemp = _DalvoniaPaths.RSyncTempFolder + OSSepChar + DeltaBlocksTempName + OSSepChar;

                // The external tool executables are expected in the application's root directory.
                _DalvoniaPaths.xDeltaExecPath = _DalvoniaPaths.RootDirectory + "xdelta3.exe";
                _DalvoniaPaths.RSyncExecPath = _DalvoniaPaths.RootDirectory + "rdiff.exe";

                _DalvoniaPaths.dcRawExePath = _DalvoniaPaths.RootDirectory + "dcraw.exe";

                _DalvoniaPaths.SyncedExecPath = _DalvoniaPaths.RootDirectory + "nextcloudcmd.exe";

                _DalvoniaPaths.OldMachineGUIDRef = _DalvoniaPaths.JobFolder + "OldGUID.xml";

                _DalvoniaPaths.CSRestoreJobPath = _DalvoniaPaths.JobFolder + "Data" + OSSepChar + "CSRestore" + OSSepChar;

                // UpdatePaths runs only after every path above has been assigned. The directories
                // below are created from the values as they stand once it returns.
                UpdatePaths();

                // These calls create the working folder tree. A failure in any of them throws out
                // to the outer catch, and the method returns false.
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.JobFolder);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.DeDupTempFolderPath);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.ThumbsCacheFolderPath);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.FoldersTempFolderPath);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.DataFolderPath + "Reports");
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.OnlineTempPath);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.BackupCacheDirectory);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.SQLBackupCacheDirectory);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.OnlineTempPath);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.RAWImagesCach);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.CESTempFolder);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.CESSignTemp);

                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.VSSCache);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.OnlinePurgeTemp);

                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.xDeltaTempFolder);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.xDeltaBlocksTemp);

                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.RSyncTempFolder);
                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.RSyncBlocksTemp);

                ZlpIOHelper.CreateDirectory(_DalvoniaPaths.LogsFolder);

                // JobFolder is passed through AddBS again after UpdatePaths, before it is used as
                // the fallback status directory.
                _DalvoniaPaths.JobFolder = PathHelper.AddBS(_DalvoniaPaths.JobFolder);
                // The install-level Policy.xml is optional. Any error while reading it is
                // swallowed, so it can never make the load fail.
                if (ZlpIOHelper.FileExists(ZlpPathHelper.Combine(_DalvoniaPaths.RootDirectory, "Policy.xml")))
                {
                    try
                    {
                        XmlDocument doc2 = new XmlDocument();
                        doc2.Load(ZlpPathHelper.Combine(_DalvoniaPaths.RootDirectory, "Policy.xml"));
                        // Status settings apply only when a Status element exists under Policy.
                        // Otherwise _kittingVars is not touched here.
                        if (doc2.SelectSingleNode("Policy/Status") != null)
                        {
                            try
                            {
                                // EnableStatusFetch is parsed as an integer, and any non-zero
                                // value enables status. For example, "1" gives true and "0" gives
                                // false, while a missing node or non-numeric text gives false.
                                _kittingVars.EnableStatus = int.Parse(doc2.SelectSingleNode("Policy/Status/EnableStatusFetch").InnerText) != 0;
                            }
                            catch (Exception)
                            {
                                _kittingVars.EnableStatus = false;
                            }

                            if (_kittingVars.EnableStatus)
                            {
                                try
                                {
                                    // An empty StatusDirPath falls back to the job folder. A
                                    // missing node throws, and the catch also falls back to the
                                    // job folder.
                                    string path = doc2.SelectSingleNode("Policy/Status/StatusDirPath").InnerText;
                                    if (string.IsNullOrEmpty(path))
                                    {
                                        path = _DalvoniaPaths.JobFolder;
                                    }
                                    _kittingVars.StatusDir = path;
                                    // The status directory is created if absent. A failure here is
                                    // caught and also resets StatusDir to the job folder.
                                    if (!ZlpIOHelper.DirectoryExists(_kittingVars.StatusDir))
                                    {
                                        ZlpIOHelper.CreateDirectory(_kittingVars.StatusDir);
                                    }
                                }
                                catch (Exception)
                                {
                                    _kittingVars.StatusDir = _DalvoniaPaths.JobFolder;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // LoadServers runs last because it reads the newly loaded feature settings and the
                // branding loaded above.
                LoadServers();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads Servers:SRV0, Servers:SRV1 and so on until the first key whose value is null or
        /// empty. A gap in the numbering therefore ends the scan, and later keys are ignored.
        /// </summary>
        public void LoadServers()
        {
            int i = 0;
            while (true)
            {
                string sKey = string.Format("Servers:SRV{0}", i);
                string _sServer = (string)GetValue(sKey, SettingsType.FeaturesSetting);

                if (string.IsNullOrEmpty(_sServer))
                {
                    break;
                }

                // The value is split at its first '|'. For example, "srvA|7" gives URL "srvA" and
                // source "7", while "srvA" alone gives URL "srvA" and an empty source.
                int SourceIndex = _sServer.IndexOf('|');
                string _sURL = SourceIndex != -1 ? _sServer.Remove(SourceIndex, _sServer.Length - SourceIndex) : _sServer;
                string _sSrc = SourceIndex != -1 ? _sServer.Remove(0, SourceIndex + 1) : "";

                ServerInfo _ServerInfo = new ServerInfo();
                _ServerInfo.ServerURL = _sURL;
                _ServerInfo.SourceID = _sSrc;

                // Each entry is stored at its scan index, so the server numbering matches the SRV
                // key numbers.
                Servers[i] = _ServerInfo;

                i++;
            }

            // The fallbacks apply only when no numbered server was found. A branded reseller URL
            // takes priority over ServerPageName, and if both are empty, no server is added.
            if (Servers.Count == 0)
            {
                if (IsReseller() && _brandingVars.IsBranded && !string.IsNullOrEmpty(_brandingVars.ResellerServiceURL))
                {
                    Servers[0] = new ServerInfo() { ServerURL = _brandingVars.ResellerServiceURL, SourceID = "" };
                }
                else
                {
                    string sURL = (string)GetValue("AppConfig:ServerPageName", SettingsType.FeaturesSetting);
                    if (!string.IsNullOrEmpty(sURL)) Servers[0] = new ServerInfo() { ServerURL = sURL, SourceID = "" };
                }
            }
        }

        /// <summary>
        /// The watcher is on unless the xwatch.bin marker exists in the job folder. Only the file's
        /// presence matters, not its content.
        /// </summary>
        public bool EnableWatcher()
        {
            return !ZlpIOHelper.FileExists(ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, "xwatch.bin"));
        }

        /// <summary>
        /// The overlay needs the xol.bin marker to be absent and all three mode checks to return
        /// false.
        /// </summary>
        public bool EnableOverlay()
        {
            return !ZlpIOHelper.FileExists(ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, "xol.bin")) && !IsIntelli() && !IsMarkersDisabled() && !IsCMDisabled();
        }

        /// <summary>
        /// VSS is on unless the xvss.bin marker exists in the job folder.
        /// </summary>
        public bool EnableVSS()
        {
            return !ZlpIOHelper.FileExists(ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, "xvss.bin"));
        }

        /// <summary>
        /// Compression is disabled only when the xcmp.bin marker exists and IsIntelli returns
        /// false. In that mode the marker has no effect.
        /// </summary>
        public bool DisableCompression()
        {
            return ZlpIOHelper.FileExists(ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, "xcmp.bin")) && !IsIntelli();
        }

        /// <summary>
        /// Writes a fixed marker text to the disaster file and retries while the file is still
        /// missing. The count check allows at most eleven write attempts in total: the check at
        /// count 10 ends the loop. Write errors are swallowed, and the method reports nothing, so
        /// callers confirm the result through IsCSHashesFixed.
        /// </summary>
        public void MarkCSFixCompletion()
        {
            var b = false;
            var path = ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, disasterFileName);
            int count = 0;
            do
            {
                try
                {
                    ZlpIOHelper.WriteAllText(path, "xdis" + "18878" + "89000" + "00000", null);
                }
                catch (Exception)
                {
                }

                // The loop continues only when the file is still absent and the attempt counter,
                // checked before it is incremented, is below 10.
                if (!ZlpIOHelper.FileExists(path))
                    b = count++ < 10;
                else
                    b = false;

            } while (b);
        }

        /// <summary>
        /// Tests only whether the marker file exists. Its content is not checked.
        /// </summary>
        public bool IsCSHashesFixed()
        {
            return ZlpIOHelper.FileExists(ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, disasterFileName));
        }

        /// <summary>
        /// Removes the marker, so IsCSHashesFixed returns false afterwards.
        /// </summary>
        public void RemoveCSHashFixFiles()
        {
            ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, disasterFileName));
        }

        /// <summary>
        /// Loads the stored error timestamps when the error file exists, or otherwise writes a new
        /// file with every value set to zero. Returns false if any step outside the inner try
        /// blocks throws.
        /// </summary>
        public bool LoadErrorsXML()
        {
            try
            {
                // Each stored value is a Windows file time, in 100-nanosecond ticks since 1601
                // UTC. Zero or a negative value is treated as "never" and maps to
                // DateTime.MinValue.
                Int64 Value;

                if (ZlpIOHelper.FileExists(_DalvoniaPaths.DalvoniaErrorManagment))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(_DalvoniaPaths.DalvoniaErrorManagment);

                    // This node and the required ones after it have no local try. A missing node
                    // or non-numeric text throws, returns false, and leaves the fields read so far
                    // already updated.
                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastAccountExpired").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastAccountExpired = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastAccountExpired = DateTime.MinValue;

                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastAccountSuspended").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastAccountSuspended = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastAccountSuspended = DateTime.MinValue;

                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastAccountQuotaExceeded").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastAccountQuotaExceeded = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastAccountQuotaExceeded = DateTime.MinValue;

                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastUserSuspended").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastUserSuspended = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastUserSuspended = DateTime.MinValue;

                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastInvalidUsername").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastInvalidUsername = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastInvalidUsername = DateTime.MinValue;

                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastInvalidPassword").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastInvalidPassword = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastInvalidPassword = DateTime.MinValue;

                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastUserQuotaExceeded").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastUserQuotaExceeded = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastUserQuotaExceeded = DateTime.MinValue;

                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastMachineSuspended").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastMachineSuspended = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastMachineSuspended = DateTime.MinValue;

                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastMachineArchived").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastMachineArchived = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastMachineArchived = DateTime.MinValue;

                    // The optional nodes are each read in their own try. When one is missing or
                    // malformed, the matching field keeps its previous value and loading
                    // continues.
                    try
                    {
                        Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastColdStorageExceeded").InnerText);
                        if (Value > 0) _DalvoniaErrors.LastColdStorageExceeded = DateTime.FromFileTimeUtc(Value);
                        else _DalvoniaErrors.LastColdStorageExceeded = DateTime.MinValue;
                    }
                    catch
                    {
                    }

                    try
                    {
                        Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastServerAuthCheck").InnerText);
                        if (Value > 0) _DalvoniaErrors.LastServerAuthCheck = DateTime.FromFileTimeUtc(Value);
                        else _DalvoniaErrors.LastServerAuthCheck = DateTime.MinValue;
                    }
                    catch
                    {
                    }

                    // LastMachineDeleted is required as well, but it is read after the two
                    // optional nodes above.
                    Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastMachineDeleted").InnerText);
                    if (Value > 0) _DalvoniaErrors.LastMachineDeleted = DateTime.FromFileTimeUtc(Value);
                    else _DalvoniaErrors.LastMachineDeleted = DateTime.MinValue;

                    try
                    {
                        Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastLowSpaceInstantError").InnerText);
                        if (Value > 0) _DalvoniaErrors.LastLowSpaceInstantError = DateTime.FromFileTimeUtc(Value);
                        else _DalvoniaErrors.LastLowSpaceInstantError = DateTime.MinValue;
                    }
                    catch
                    {
                    }

                    try
                    {
                        Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastLowSpaceColdError").InnerText);
                        if (Value > 0) _DalvoniaErrors.LastLowSpaceColdError = DateTime.FromFileTimeUtc(Value);
                        else _DalvoniaErrors.LastLowSpaceColdError = DateTime.MinValue;
                    }
                    catch
                    {
                    }

                    try
                    {
                        Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastCESDiskFull").InnerText);
                        if (Value > 0) _DalvoniaErrors.LastCESDiskFull = DateTime.FromFileTimeUtc(Value);
                        else _DalvoniaErrors.LastCESDiskFull = DateTime.MinValue;
                    }
                    catch
                    {
                    }
            
                    try
                    {
                        Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastBackupDisabledError").InnerText);
                        if (Value > 0) _DalvoniaErrors.LastBackupDisabledError = DateTime.FromFileTimeUtc(Value);
                        else _DalvoniaErrors.LastBackupDisabledError = DateTime.MinValue;
                    }
                    catch
                    {
                    }

                    try
                    {
                        Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastUnconfirmedEmail").InnerText);
                        if (Value > 0) _DalvoniaErrors.LastUnconfirmedEmail = DateTime.FromFileTimeUtc(Value);
                        else _DalvoniaErrors.LastUnconfirmedEmail = DateTime.MinValue;
                    }
                    catch
                    {
                    }

                    try
                    {
                        Value = Convert.ToInt64(doc.SelectSingleNode("DalvoniaErrors/LastHomeDeletion").InnerText);
                        if (Value > 0) _DalvoniaErrors.LastHomeDeletion = DateTime.FromFileTimeUtc(Value);
                        else _DalvoniaErrors.LastHomeDeletion = DateTime.MinValue;
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // A fresh file is built when none exists. The in-memory timestamps are not
                    // changed in this branch.
                    XmlDocument doc = new XmlDocument();

                    XmlNode topNode = doc.CreateElement("DalvoniaErrors");
                    XmlElement elem;

                    // Each element starts at "0", which the read branch maps to DateTime.MinValue.
                    // The file gets fifteen elements, covering every node the read branch
                    // requires, so the next load of this file can succeed.
                    elem = doc.CreateElement("LastAccountExpired");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastAccountSuspended");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastAccountQuotaExceeded");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastUserSuspended");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastInvalidUsername");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastInvalidPassword");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastUserQuotaExceeded");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastMachineSuspended");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastMachineArchived");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastMachineDeleted");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastLowSpaceInstantError");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastLowSpaceColdError");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastBackupDisabledError");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastUnconfirmedEmail");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    elem = doc.CreateElement("LastHomeDeletion");
                    elem.InnerText = "0";
                    topNode.AppendChild(elem);

                    doc.AppendChild(topNode);

                    // SaveXml swallows its own errors, so this branch returns true even if the
                    // file was not written.
                    SaveXml(doc, _DalvoniaPaths.DalvoniaErrorManagment);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes doc to path, first clearing the Hidden and ReadOnly attributes of an existing
        /// file so it can be overwritten. Does nothing when path is null or empty or doc is null.
        /// </summary>
        public static void SaveXml(XmlDocument doc, string path)
        {
            if (string.IsNullOrEmpty(path) || doc == null) return;
            if (ZlpIOHelper.FileExists(path))
            {
                try
                {
                    // A failure reading or changing the attributes is ignored, and the save is
                    // still attempted.
                    FileAttributes a = ZlpIOHelper.GetFileAttributes(path);
                    if ((a & FileAttributes.Hidden) == FileAttributes.Hidden || 
                        (a & FileAttributes.Readonly) == FileAttributes.Readonly)
                    {
                        // Only these two flags are cleared. All other attributes are written back
                        // unchanged, and the file stays visible and writable after the save.
                        a &= ~FileAttributes.Readonly;
                        a &= ~FileAttributes.Hidden;
                        ZlpIOHelper.SetFileAttributes(path, a);
                    }
                }
                catch (Exception)
                {
                }
            }
            try
            {
                // Save errors are swallowed, so callers cannot tell whether the file was written.
                doc.Save(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
