/*
 * Fills the shared _Configurations object from one of three sources and then saves it. The sources
 * are an existing config file on disk, the features file beside the executable, and a deployment
 * XML string passed in by the caller. LoadConfigXML picks the source from whether the config file
 * exists and from its flags. It reads each setting with its own fallback, forces both service URLs
 * to the protocol chosen by EnableSSL, and calls SaveConfig once all values are set. A setting
 * read without a guard aborts the load, and the catch retries once with bResetSettings set, which
 * lands in the features-file path. True means a load and save completed; false means even the
 * reset retry failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Xceed.Zip;
using System.Xml;
using ZetaLongPaths;

namespace Dalvonia
{
    public sealed partial class Settings
    {
        #region LoadingFiles

        /// <summary>
        /// This function loads the configuration files 
        /// </summary>
        /// <param name="XML">the content of the XML for the deployment</param>
        /// <param name="isForceFromXML">when set to true the function will ignore any existing .config in the folder and want to rebuild it from provided XML</param>
        /// <returns>false if something went wrong and true when ready</returns>
        public bool LoadConfigXML(string XML, bool isForceFromXML = false, bool bResetSettings = false, bool isKitting = false)
        {
            // Everything below runs inside this one try. A setting read without its own guard
            // throws straight to the catch at the end of the method, which either retries as a
            // reset load or returns false. SaveConfig is therefore not reached after a failed
            // read, but fields assigned before the failure stay changed in the in-memory
            // _Configurations.
            try
            {
                WriteLog("Loading config.xml");
                // These log lines record the three inputs that decide the branch below: whether
                // the config file exists, and the force and reset flags. FileExists is called
                // again in the branch test, so the log shows the state just before that test, not
                // the same call.
                WriteLog("Config file exists: " + ZlpIOHelper.FileExists(_DalvoniaPaths.ConfigPath).ToString() + " at location: " + _DalvoniaPaths.ConfigPath);
                
                WriteLog("Force from XML: " + isForceFromXML.ToString());
                WriteLog("Reset: " + bResetSettings.ToString());

                #region If config.xml exists
                // First branch: the existing config file is used only when it exists and neither
                // isForceFromXML nor bResetSettings is set. Example: file present, isForceFromXML
                // true and XML non-empty goes to the deployment-string branch; the same flags with
                // XML empty go to the features-file branch.
                if (ZlpIOHelper.FileExists(_DalvoniaPaths.ConfigPath) && !isForceFromXML && !bResetSettings)
                {
                    WriteLog("Reading config from file");

                    #region Load the xml from the file, we read values from the file in XML format and get all the values needed
                    XmlDocument doc = new XmlDocument();
                    // XmlDocument.Load throws on a missing or malformed file. That reaches the
                    // outer catch, which retries with bResetSettings set; the retry skips this
                    // branch and reads the features file instead.
                    doc.Load(_DalvoniaPaths.ConfigPath);

                    #region Getting values from .config xml , if can't be found default values will be assigned
                    #region video & music compression
                    try
                    {
                        // Pattern used for most settings here: SelectSingleNode returns null for a
                        // missing element, so .InnerText throws NullReferenceException and the
                        // catch assigns the default. Any text other than exactly "0" counts as
                        // true, so "1", "true", "false" and an empty element all give true.
                        _Configurations.Compression = (doc.SelectSingleNode("Config/Compression").InnerText != "0");
                    }
                    catch (Exception)
                    {
                        // Compression defaults to on when the element is missing; the
                        // deployment-string branch uses the same default.
                        _Configurations.Compression = true;
                    }
                    #endregion
                    // GameMode has no guard. If the element is missing, the NullReferenceException
                    // aborts this whole branch and the method falls back to a reset load from the
                    // features file, discarding every other value in this file.
                    _Configurations.Gamemode = (doc.SelectSingleNode("Config/GameMode").InnerText != "0");

                    #region Pause Button State
                    try
                    {
                        _Configurations.EnablePause = (doc.SelectSingleNode("Config/AllowPause").InnerText != "0");
                    }
                    catch
                    {
                        // EnablePause defaults to true in all three branches when its source value
                        // is missing.
                        _Configurations.EnablePause = true;
                    }
                    #endregion

                    #region Use SSL state
                    try
                    {
                        // EnableSSL defaults to false. The value read here later decides whether
                        // both service URLs are rewritten to https or to http, so a missing
                        // element switches the URLs to http.
                        _Configurations.EnableSSL = (doc.SelectSingleNode("Config/EnableSSL").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.EnableSSL = false;
                    }
                    #endregion

                    #region Upload speed limit
                    try
                    {
                        // MaxSpeedBytes is the only setting here checked for null explicitly
                        // instead of relying on the exception. Both a missing element and text
                        // that Convert.ToInt64 cannot parse end as 0; "1048576" becomes 1048576.
                        XmlNode nodeMaxSpeed = doc.SelectSingleNode("Config/MaxSpeedBytes");
                        if (nodeMaxSpeed != null)
                            _Configurations.nUploadSpeedMax = (ulong)Convert.ToInt64(nodeMaxSpeed.InnerText);
                        else
                        {
                            _Configurations.nUploadSpeedMax = 0;
                        }
                    }
                    catch
                    {
                        _Configurations.nUploadSpeedMax = 0;
                    }
                    #endregion

                    #region Show "service Stopped" message
                    try
                    {
                        // ShowExitMessage defaults to true here and in the deployment-string
                        // branch; the features-file branch sets it to true without reading
                        // anything.
                        _Configurations.ShowExitMessage = (doc.SelectSingleNode("Config/ShowExitMessage").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.ShowExitMessage = true;
                    }
                    #endregion

                    #region Show "service Running in the background" balloon
                    try
                    {
                        _Configurations.ShowBackgroundRunInfoBalloon = (doc.SelectSingleNode("Config/ShowBackgroundRunInfoBalloon").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.ShowBackgroundRunInfoBalloon = true;
                    }
                    #endregion


                    #region Enable Multithreaded Upload
                    try
                    {
                        // Multithreaded upload defaults to off; the features-file branch instead
                        // enables it only for an exact "1".
                        _Configurations.EnableMultiThreadedUpload = (doc.SelectSingleNode("Config/EnableMultiThreadedUpload").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.EnableMultiThreadedUpload = false;
                    }
                    #endregion

                    #region Enable Server Hybrid
                    try
                    {
                        // The element name EnbaleHybridBackup is spelled as shown and must match
                        // what the file contains. This flag also decides, near the end of this
                        // branch, whether the hybrid password protection fields are cleared.
                        _Configurations.EnbaleHybridBackup = (doc.SelectSingleNode("Config/EnbaleHybridBackup").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.EnbaleHybridBackup = false;
                    }
                    #endregion

                    #region Enable Server Filters
                    try
                    {
                        // Hybrid filters default to off here; the features-file branch always sets
                        // them off.
                        _Configurations.EnableHybridFilters = (doc.SelectSingleNode("Config/EnableHybridFilters").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.EnableHybridFilters = false;
                    }
                    #endregion

                    #region Limit Hybrid size
                    try
                    {
                        // LimitHybridBackupSize only switches the limit on or off; the size itself
                        // is read later from HybridSizeinGB with a default of 100.
                        _Configurations.LimitHybridBackupSize = (doc.SelectSingleNode("Config/LimitHybridBackupSize").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.LimitHybridBackupSize = false;
                    }
                    #endregion

                    #region Exit from the context menu
                    try
                    {
                        // AllowAppExit in the file maps to EnableAppExit, defaulting to true.
                        _Configurations.EnableAppExit = (doc.SelectSingleNode("Config/AllowAppExit").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.EnableAppExit = true;
                    }
                    #endregion

                    #region Allow Hidden Files
                    try
                    {
                        // The catch is empty, so when AllowHiddenFiles is missing the property
                        // keeps whatever value it had before this call, unlike the neighbouring
                        // settings that reset to a default.
                        _Configurations.AllowHiddenFiles = (doc.SelectSingleNode("Config/AllowHiddenFiles").InnerText != "0");
                    }
                    catch { }
                    #endregion

                    #region Show hidden files in backup page
                    try
                    {
                        // Same empty catch as above: a missing ShowHiddenFiles element leaves the
                        // current in-memory value unchanged.
                        _Configurations.ShowHiddenFiles = (doc.SelectSingleNode("Config/ShowHiddenFiles").InnerText != "0");
                    }
                    catch { }
                    #endregion

                    #region Backup Markers State
                    try
                    {
                        // Backup markers default to off when the element is missing.
                        _Configurations.AllowBackupMarkers = (doc.SelectSingleNode("Config/AllowBackupMarkers").InnerText != "0");
                    }
                    catch (Exception)
                    {
                        _Configurations.AllowBackupMarkers = false;
                    }
                    #endregion

                    #region Battery Mode Allowance State
                    // AllowBatteryMode has no guard; a missing element aborts the branch and
                    // causes the reset retry, like GameMode above.
                    _Configurations.AllowBatteryMode = (doc.SelectSingleNode("Config/AllowBatteryMode").InnerText != "0");
                    #endregion

                    #region Context menu State
                    try
                    {
                        // If EnableContextMenu is missing, the older inverted DisableContextMenu
                        // element is read instead: DisableContextMenu "1" gives false, "0" gives
                        // true. When neither element exists, the exception thrown inside this
                        // catch is not handled here and reaches the outer catch.
                        _Configurations.EnableContextMenu = (doc.SelectSingleNode("Config/EnableContextMenu").InnerText != "0");
                    }
                    catch 
                    {
                        _Configurations.EnableContextMenu = !(doc.SelectSingleNode("Config/DisableContextMenu").InnerText != "0");
                    }
                    #endregion

                    #region AddFiles State
                    try
                    {
                        // The file element EnableCMInclude maps to EnableAddFiles, defaulting to
                        // off.
                        _Configurations.EnableAddFiles = (doc.SelectSingleNode("Config/EnableCMInclude").InnerText != "0");
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableAddFiles = false;
                    }
                    #endregion

                    #region Enable password state
                    try
                    {
                        // EPC holds the passcode switch; a missing element leaves the passcode
                        // disabled.
                        _Configurations.EnablePassCode = (doc.SelectSingleNode("Config/EPC").InnerText != "0");
                    }
                    catch (Exception)
                    {
                        _Configurations.EnablePassCode = false;
                    }
                    #endregion

                    #region Enable Sharing state
                    try
                    {
                        // Sharing defaults to on when the element is missing.
                        _Configurations.EnableSharing = (doc.SelectSingleNode("Config/EnableSharing").InnerText != "0");
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableSharing = true;
                    }
                    #endregion

                    #region Enable Uninstall state
                    try
                    {
                        // Uninstall defaults to allowed when the element is missing.
                        _Configurations.EnableUninstall = (doc.SelectSingleNode("Config/EnableUninstall").InnerText != "0");
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableUninstall = true;
                    }
                    #endregion
                    #region Read Password if exists
                    try
                    {
                        // PC is stored as read, with no hashing at this point; only the
                        // deployment-string branch passes its passcode through GetSHA.
                        _Configurations.PassCode = doc.SelectSingleNode("Config/PC").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.PassCode = "";
                    }
                    #endregion

                    #region RemoveFiles State
                    try
                    {
                        // The file element EnableCMExclude maps to EnableRemoveFiles, defaulting
                        // to off.
                        _Configurations.EnableRemoveFiles = (doc.SelectSingleNode("Config/EnableCMExclude").InnerText != "0");
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableRemoveFiles = false;
                    }
                    #endregion

                    #region RunBackupNow State
                    try
                    {
                        // RunBackupNow defaults to true here, whereas the deployment-string branch
                        // defaults it to false.
                        _Configurations.EnableRunBackupNow = (doc.SelectSingleNode("Config/RunBackupNow").InnerText != "0");
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableRunBackupNow = true;
                    }
                    #endregion

                    // These seven flags have no guards; a missing element aborts the branch.
                    // IsThrottleEnabledNow is read as stored here, while the other two branches
                    // derive it from ThrottleEnabled and EnableTimedThrottling.
                    _Configurations.ThrottleEnabled = (doc.SelectSingleNode("Config/ThrottleEnabled").InnerText != "0");
                    _Configurations.IsThrottleEnabledNow = (doc.SelectSingleNode("Config/IsThrottleEnabledNow").InnerText != "0");
                    _Configurations.EnableTimedThrottling = (doc.SelectSingleNode("Config/EnableTimedThrottling").InnerText != "0");
                    _Configurations.EnableLog = (doc.SelectSingleNode("Config/EnableLog").InnerText != "0");
                    _Configurations.EnableAutoExclude = (doc.SelectSingleNode("Config/EnableAutoExclude").InnerText != "0");
                    _Configurations.EnableStream = (doc.SelectSingleNode("Config/EnableStream").InnerText != "0");
                    _Configurations.EnableColdStorage = (doc.SelectSingleNode("Config/EnableColdStorage").InnerText != "0");

                    // int.Parse throws FormatException on empty or non-numeric text and
                    // OverflowException outside the Int32 range; neither is caught locally, so a
                    // bad throttle value causes the reset retry.
                    _Configurations.ThrottleSpeedBytes = int.Parse(doc.SelectSingleNode("Config/ThrottleSpeedBytes").InnerText);
                    _Configurations.ThrottleStartTime = int.Parse(doc.SelectSingleNode("Config/ThrottleStartTime").InnerText);
                    _Configurations.ThrottleEndTime = int.Parse(doc.SelectSingleNode("Config/ThrottleEndTime").InnerText);

                    // BlockLevelExt is kept as raw text and is also unguarded; an empty element
                    // gives an empty string, but a missing one aborts the load.
                    _Configurations.BlockLevelExt = doc.SelectSingleNode("Config/BlockLevelExt").InnerText;

                    #region Read Forced VSS Extensions if exists
                    try
                    {
                        // Forced VSS extensions are optional and default to an empty string.
                        _Configurations.ForcedVssExt = doc.SelectSingleNode("Config/ForcedVssExt").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.ForcedVssExt = "";
                    }
                    #endregion

                    #region Read last saved copy of service URL and handle change made by zss overwriting stuff
                    // Service URL order here: the stored ServicePageName wins; an empty element
                    // uses the reseller URL when the install is branded and that URL is set,
                    // otherwise AppConfig:ServerPageName from the features settings. A missing
                    // element goes to the catch, which uses the features value without checking
                    // branding.
                    if (!bResetSettings)
                    {
                        try
                        {
                            _Configurations.OnlineServiceURL = doc.SelectSingleNode("Config/ServicePageName").InnerText;

                            if (string.IsNullOrEmpty(_Configurations.OnlineServiceURL))
                            {
                                if (_brandingVars.IsBranded && !string.IsNullOrEmpty(_brandingVars.ResellerServiceURL))
                                {
                                    _Configurations.OnlineServiceURL = _brandingVars.ResellerServiceURL;
                                }
                                else
                                {
                                    // GetValue returns an object; calling ToString on a null
                                    // result throws, so a missing features key here escapes into
                                    // the catch below, where the same call runs again.
                                    _Configurations.OnlineServiceURL = GetValue("AppConfig:ServerPageName", SettingsType.FeaturesSetting).ToString();
                                }    
                            }
                        }
                        catch
                        {
                            _Configurations.OnlineServiceURL = GetValue("AppConfig:ServerPageName", SettingsType.FeaturesSetting).ToString();
                        }

                        try
                        {
                            // The exceptions-log URL follows the same idea with no branding step:
                            // stored value first, AppConfig:ExceptionsLogServiceURL when it is
                            // empty or missing.
                            _Configurations.ExceptionsLogServiceURL = doc.SelectSingleNode("Config/ExceptionsLogServiceURL").InnerText;
                            if (string.IsNullOrEmpty(_Configurations.ExceptionsLogServiceURL))
                            {
                                _Configurations.ExceptionsLogServiceURL = GetValue("AppConfig:ExceptionsLogServiceURL", SettingsType.FeaturesSetting).ToString();
                            }
                        }
                        catch
                        {
                            _Configurations.ExceptionsLogServiceURL = GetValue("AppConfig:ExceptionsLogServiceURL", SettingsType.FeaturesSetting).ToString();
                        }
                    }
                    #endregion

                    try
                    {
                        // CacheFolder is optional. A non-empty value makes the method call
                        // UpdatePaths after the branches; an empty or missing one skips that call.
                        _Configurations.CacheFolder = doc.SelectSingleNode("Config/CacheFolder").InnerText;
                        if (string.IsNullOrEmpty(_Configurations.CacheFolder))
                        {
                            _Configurations.CacheFolder = "";
                        }
                    }
                    catch
                    {
                        _Configurations.CacheFolder = "";
                    }

                    #region Hybrid folder
                    try
                    {
                        // HybridBackupFolder is read as stored; only the deployment-string branch
                        // validates and rebuilds the path.
                        _Configurations.HybridBackupFolder = doc.SelectSingleNode("Config/HybridBackupFolder").InnerText;

                        if (string.IsNullOrEmpty(_Configurations.HybridBackupFolder))
                        {
                            _Configurations.HybridBackupFolder = "";
                        }
                    }
                    catch
                    {
                        _Configurations.HybridBackupFolder = "";
                    }
                    #endregion

                    #region LinkSourceID
                    try
                    {
                        // An empty or missing LinkSourceID falls back to the features value. The
                        // (string) cast throws InvalidCastException if GetValue returns a
                        // non-string object.
                        _Configurations.LinkSourceID = doc.SelectSingleNode("Config/LinkSourceID").InnerText;

                        if (string.IsNullOrEmpty(_Configurations.LinkSourceID))
                        {
                            _Configurations.LinkSourceID = (string)GetValue("AppConfig:LinkSourceID", SettingsType.FeaturesSetting);
                        }
                    }
                    catch
                    {
                        _Configurations.LinkSourceID = (string)GetValue("AppConfig:LinkSourceID", SettingsType.FeaturesSetting);
                    }
                    #endregion

                    #region Wifi Safelist
                    try
                    {
                        // AllowAllWifi defaults to true, and the safelist read further down can
                        // still force it back to true.
                        _Configurations.AllowAllWifi = doc.SelectSingleNode("Config/AllowAllWifi").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.AllowAllWifi = true;
                    }
                    #endregion

                    #region old version flag
                    try
                    {
                        // A missing IsOldVersion element clears the flag.
                        _Configurations.IsOldVersion = doc.SelectSingleNode("Config/IsOldVersion").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.IsOldVersion = false;
                    }
                    #endregion

                    #region deployment email varified
                    try
                    {
                        // The element name IsDeploymentEmailVarified is spelled as shown; a
                        // missing element leaves the flag false.
                        _Configurations.IsDeploymentEmailVarified = doc.SelectSingleNode("Config/IsDeploymentEmailVarified").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.IsDeploymentEmailVarified = false;
                    }
                    #endregion

                    #region Metered Connection
                    try
                    {
                        // When the element is missing, the fallback depends on the operating
                        // system: false on Windows 10, true on earlier versions.
                        _Configurations.BackupOnMeteredConnection = doc.SelectSingleNode("Config/BackupOnMeteredConnection").InnerText != "0";
                    }
                    catch
                    {
                        // true by default before win 10
                        _Configurations.BackupOnMeteredConnection = LanreNor.OSInfo.IsWin10 ? false : true;
                    }
                    #endregion

                    #region Dont Follow Junction
                    try
                    {
                        // A missing element leaves junction following enabled, since
                        // DontFollowJunctions becomes false.
                        _Configurations.DontFollowJunctions = doc.SelectSingleNode("Config/DontFollowJunctions").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.DontFollowJunctions = false;
                    }
                    #endregion
                    #region Wifi Safelist
                    try
                    {
                        // An empty safelist forces AllowAllWifi to true even when AllowAllWifi was
                        // stored as "0", so Wi-Fi restriction needs a non-empty list. Example:
                        // AllowAllWifi "0" with an empty WifiSafelist ends as AllowAllWifi true.
                        _Configurations.WifiSafelist = doc.SelectSingleNode("Config/WifiSafelist").InnerText;
                        if (string.IsNullOrEmpty(_Configurations.WifiSafelist))
                        {
                            _Configurations.AllowAllWifi = true;
                        }
                    }
                    catch
                    {
                        _Configurations.WifiSafelist = string.Empty;
                        _Configurations.AllowAllWifi = true;
                    }

                    try
                    {
                        // The mandatory update version is kept as raw text, with no parsing or
                        // comparison here.
                        _Configurations.MandatoryUpdateVersionNumber = doc.SelectSingleNode("Config/MandatoryUpdateVersionNumber").InnerText;
                    }
                    catch
                    {
                        _Configurations.MandatoryUpdateVersionNumber = string.Empty;
                    }

                    #region Read service URL and cancel failure to read
                    // A missing service URL is fatal. The throw reaches the outer catch, which
                    // retries as a reset load; that retry does not set the URL itself and still
                    // needs a non-empty URL in memory to succeed.
                    if (string.IsNullOrEmpty(_Configurations.OnlineServiceURL))
                    {
                        throw new Exception("Failed reading server URL");
                    }
                    #endregion
                    #endregion

                    #region Backup Interval or Scheduling
                    // Interval and schedule modes exclude each other. BackupInterval is always
                    // read and is unguarded; the schedule fields and power actions are read only
                    // when EnableBackupInterval is "0", and otherwise keep their earlier values.
                    _Configurations.EnableBackupInterval = doc.SelectSingleNode("Config/EnableBackupInterval").InnerText != "0";
                    _Configurations.BackupInterval = int.Parse(doc.SelectSingleNode("Config/BackupInterval").InnerText);

                    if (!_Configurations.EnableBackupInterval)
                    {
                        // In schedule mode, ScheduleStartTime, ScheduleEndTime and ScheduleDays
                        // have no guards; any one missing or non-numeric aborts the load and
                        // causes the reset retry.
                        _Configurations.ScheduleStartTime = int.Parse(doc.SelectSingleNode("Config/ScheduleStartTime").InnerText);
                        _Configurations.ScheduleEndTime = int.Parse(doc.SelectSingleNode("Config/ScheduleEndTime").InnerText);
                        _Configurations.ScheduleDays = int.Parse(doc.SelectSingleNode("Config/ScheduleDays").InnerText);
                        #region Post Backup Power Actions
                        try
                        {
                            _Configurations.PostBackupPowerActions = doc.SelectSingleNode("Config/PostBackupPowerActions").InnerText != "0";
                        }
                        catch (Exception)
                        {
                            _Configurations.PostBackupPowerActions = false;
                        }
                        #endregion
                        #region Backup Power Actions
                        try
                        {
                            // The power action type is an integer code that defaults to 0 when
                            // missing or unparsable.
                            _Configurations.BackupPowerActionsType = int.Parse(doc.SelectSingleNode("Config/BackupPowerActionsType").InnerText);
                        }
                        catch (Exception)
                        {
                            _Configurations.BackupPowerActionsType = 0;
                        }
                        #endregion
                        #region Force Close
                        try
                        {
                            // ForceClose is part of the schedule-only group and defaults to false.
                            _Configurations.ForceClose = doc.SelectSingleNode("Config/ForceClose").InnerText != "0";
                        }
                        catch (Exception)
                        {
                            _Configurations.ForceClose = false;
                        }
                        #endregion
                    }
                    #endregion

                    #region Block Level Interval
                    try
                    {
                        // Any parse failure, including a missing element, gives 1440 minutes (24 ×
                        // 60). A stored 0 or negative value is kept as is; no branch replaces it
                        // for this setting.
                        _Configurations.BlockLevelInterval =
                                int.Parse(doc.SelectSingleNode("Config/BlockLevelInterval").InnerText);
                    }
                    catch
                    {
                        _Configurations.BlockLevelInterval = 1440; // default to 1 day
                    }
                    #endregion
                    #region Data Block Level Connection Types
                    try
                    {
                        // A stored 0 is handled like a missing value and becomes
                        // AllowedConnectionsTypes.ALL, so on this path the field never stays 0.
                        // Example: "0" gives ALL; "abc" throws and also gives ALL.
                        _Configurations.AllowedConnectionsTypes = int.Parse(doc.SelectSingleNode("Config/AllowedConnectionsTypes").InnerText);
                        if (_Configurations.AllowedConnectionsTypes == 0)
                            _Configurations.AllowedConnectionsTypes = (int)AllowedConnectionsTypes.ALL;
                    }
                    catch
                    {
                        _Configurations.AllowedConnectionsTypes = (int)AllowedConnectionsTypes.ALL;
                    }

                    #endregion

                    #region Full File Scan Interval
                    try
                    {
                        // A stored 0 or negative scan interval is kept here; only the
                        // deployment-string branch replaces values ≤ 0 with 1440.
                        _Configurations.FullScanInterval = int.Parse(doc.SelectSingleNode("Config/FullScanInterval").InnerText);
                    }
                    catch
                    {
                        _Configurations.FullScanInterval = 1440; // default to 1 day
                    }

                    #endregion

                    #region Max Size of thumb image
                    try
                    {
                        // ulong.Parse rejects negative text, so "-5" falls to the default 40 ×
                        // 1024 × 1024 = 41,943,040 bytes. A stored "0" is kept here, unlike the
                        // deployment-string branch, which replaces 0 with the same default.
                        _Configurations.thumbSizeBytes = ulong.Parse(doc.SelectSingleNode("Config/MaxThumbImageBytes").InnerText);
                    }
                    catch (Exception)
                    {
                        _Configurations.thumbSizeBytes = 40 * 1024 * 1024; //40 mb by default
                    }
                    #endregion

                    #region Limit Hybrid size
                    try
                    {
                        // Hybrid size limit in GB defaults to 100 when missing or unparsable.
                        _Configurations.HybridSizeinGB = int.Parse(doc.SelectSingleNode("Config/HybridSizeinGB").InnerText);
                    }
                    catch
                    {
                        _Configurations.HybridSizeinGB = 100;
                    }
                    #endregion

                    #region Start Delay
                    try
                    {
                        // Start delay is in minutes and defaults to 5.
                        _Configurations.DelayStartMinutes = int.Parse(doc.SelectSingleNode("Config/DelayStartMinutes").InnerText);
                    }
                    catch
                    {
                        _Configurations.DelayStartMinutes = 5;
                    }
                    #endregion

                    #region Enable RAW File Processing
                    try
                    {
                        // RAW processing defaults to on.
                        _Configurations.EnableRAWProcessing = (doc.SelectSingleNode("Config/EnableRAWProcessing").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.EnableRAWProcessing = true;
                    }
                    #endregion

                    #region Block Level Smart Cold Selection
                    try
                    {
                        // Smart cold selection defaults to off and is read only in this branch.
                        _Configurations.IsColdSmartSelection = (doc.SelectSingleNode("Config/IsColdSmartSelection").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.IsColdSmartSelection = false;
                    }
                    #endregion

                    #region ShowNoConfigToast
                    try
                    {
                        // ShowNoConfigToast defaults to true; the features-file branch always sets
                        // it to true.
                        _Configurations.ShowNoConfigToast = (doc.SelectSingleNode("Config/ShowNoConfigToast").InnerText != "0");
                    }
                    catch
                    {
                        _Configurations.ShowNoConfigToast = true;
                    }
                    #endregion

                    #region LastTrialExpiredPopupShown
                    try
                    {
                        // The stored number is read as a Windows file time in UTC (100-nanosecond
                        // ticks). A missing element gives DateTime.MinValue directly; non-numeric
                        // text, or a negative number that FromFileTimeUtc rejects, throws and also
                        // gives MinValue.
                        XmlNode nodeLEdate = doc.SelectSingleNode("Config/LastTrialExpiredPopupShown");
                        _Configurations.LastTrialExpiredPopupShown = nodeLEdate != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeLEdate.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastTrialExpiredPopupShown = DateTime.MinValue;
                    }
                    #endregion                    

                    #region UpdateLevel
                    try
                    {
                        XmlNode nodeUL = doc.SelectSingleNode("Config/UpdateLevel");
                        // A missing UpdateLevel element casts 0 to the enum; unparsable text goes
                        // to the catch and uses UpdateLevel.Regular. Any other integer is cast as
                        // is, even without a matching enum member.
                        _Configurations.updateLevel = (Dalvonia.Configurations.UpdateLevel)(nodeUL != null ? Convert.ToInt32(nodeUL.InnerText) : 0);
                    }
                    catch
                    {
                        _Configurations.updateLevel = Dalvonia.Configurations.UpdateLevel.Regular;
                    }
                    #endregion                    

                    #region LastFailedClientAccess
                    try
                    {
                        // LSCA uses the same file-time pattern as above and feeds
                        // LastFailedClientAccess.
                        XmlNode nodeLEdate = doc.SelectSingleNode("Config/LSCA");
                        _Configurations.LastFailedClientAccess = nodeLEdate != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeLEdate.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastFailedClientAccess = DateTime.MinValue;
                    }
                    #endregion                    

                    #region LastOldVersionFlagReceived
                    try
                    {
                        // LSOVR uses the same file-time pattern and feeds
                        // LastOldVersionFlagReceived.
                        XmlNode nodeLEdate = doc.SelectSingleNode("Config/LSOVR");
                        _Configurations.LastOldVersionFlagReceived = nodeLEdate != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeLEdate.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastOldVersionFlagReceived = DateTime.MinValue;
                    }
                    #endregion                    

                    #region LastUpdateCheck
                    try
                    {
                        // LSUC uses the same file-time pattern and feeds LastUpdateCheck.
                        XmlNode nodeLEdate = doc.SelectSingleNode("Config/LSUC");
                        _Configurations.LastUpdateCheck = nodeLEdate != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeLEdate.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastUpdateCheck = DateTime.MinValue;
                    }
                    #endregion

                    #region LastForcedSSL
                    try
                    {
                        // LSSSLF uses the same file-time pattern and feeds LastForcedSSL.
                        XmlNode nodeLEdate = doc.SelectSingleNode("Config/LSSSLF");
                        _Configurations.LastForcedSSL = nodeLEdate != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeLEdate.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastForcedSSL = DateTime.MinValue;
                    }
                    #endregion

                    #region LastForcedLogsSent
                    try
                    {
                        // LastForcedLogsSent uses the same file-time pattern under its own element
                        // name.
                        XmlNode nodeLEdate = doc.SelectSingleNode("Config/LastForcedLogsSent");
                        _Configurations.LastForcedLogsSent = nodeLEdate != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(nodeLEdate.InnerText)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastForcedLogsSent = DateTime.MinValue;
                    }
                    #endregion

                    #region LastSuccessScan
                    try
                    {
                        XmlNode nodeLEdate = doc.SelectSingleNode("Config/LastSuccessScan");
                        // A stored "0" is swapped for "-1" so that FromFileTimeUtc throws
                        // ArgumentOutOfRangeException and the catch yields DateTime.MinValue;
                        // without the swap, 0 would convert to the file-time epoch rather than
                        // MinValue. Example: "0" becomes "-1", throws, and gives MinValue; a
                        // missing element gives MinValue through the ternary.
                        string strdtUtc = "-1";
                        if (nodeLEdate != null)
                        {
                            strdtUtc = nodeLEdate.InnerText;
                            if (strdtUtc == "0")
                                strdtUtc = "-1";
                        }

                        _Configurations.LastSuccessScan = nodeLEdate != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(strdtUtc)) : DateTime.MinValue;
                    }
                    catch
                    {
                        _Configurations.LastSuccessScan = DateTime.MinValue;
                    }
                    #endregion

                    #region Storage Type
                    try
                    {
                        // StorageType is stored as an integer code; when it is missing or
                        // non-numeric it is derived from the online account totals below.
                        _Configurations.StorageType = int.Parse(doc.SelectSingleNode("Config/StorageType").InnerText);
                    }
                    catch
                    {
                        // Derivation: instant total > 0 and cold ≠ 0 gives InstantAndColdStorage;
                        // instant > 0 and cold = 0 gives InstantStorage; instant ≤ 0 and cold ≠ 0
                        // gives ColdStorage. With instant ≤ 0 and cold = 0, no case applies and
                        // StorageType keeps its earlier value.
                        if (_OnlineSettings.TotalSpaceAccount > 0 && _OnlineSettings.TotalColdStorageAccount != 0)
                            _Configurations.StorageType = (int)StorageType.InstantAndColdStorage;
                        else if (_OnlineSettings.TotalSpaceAccount > 0 && _OnlineSettings.TotalColdStorageAccount == 0)
                            _Configurations.StorageType = (int)StorageType.InstantStorage;
                        else if (_OnlineSettings.TotalSpaceAccount <= 0 && _OnlineSettings.TotalColdStorageAccount != 0)
                            _Configurations.StorageType = (int)StorageType.ColdStorage;
                    }
                    #endregion

                    #region Cloud Entry Screen
                    try
                    {
                        // Stored as an integer, not the usual "0"/non-"0" flag: any value above 0
                        // shows the notification, 0 or negative hides it, and non-numeric or
                        // missing text falls back to showing it.
                        _Configurations.ShowCESNotification = int.Parse(doc.SelectSingleNode("Config/ShowCESNotification").InnerText) > 0;
                    }
                    catch (Exception)
                    {
                        _Configurations.ShowCESNotification = true;
                    }
                    #endregion

                    #region NonCompressed File Extensions
                    try
                    {
                        // The NonComp* lists and the related force-compress and rename lists below
                        // are kept as raw text and default to empty when missing; they are neither
                        // split nor validated here.
                        _Configurations.NonCompArchives = doc.SelectSingleNode("Config/NonCompArchives").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.NonCompArchives = string.Empty;
                    }

                    try
                    {
                        _Configurations.NonCompAudio = doc.SelectSingleNode("Config/NonCompAudio").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.NonCompAudio = string.Empty;
                    }                    

                    try
                    {
                        _Configurations.NonCompDocuments = doc.SelectSingleNode("Config/NonCompDocuments").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.NonCompDocuments = string.Empty;
                    }
                    
                    try
                    {
                        _Configurations.NonCompImages = doc.SelectSingleNode("Config/NonCompImages").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.NonCompImages = string.Empty;
                    }

                    try
                    {
                        _Configurations.NonCompVideo = doc.SelectSingleNode("Config/NonCompVideo").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.NonCompVideo = string.Empty;
                    }

                    try
                    {
                        _Configurations.ForceCompressFiles = doc.SelectSingleNode("Config/ForceCompressFiles").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.ForceCompressFiles = string.Empty;
                    }

                    try
                    {
                        _Configurations.RenameExclude = doc.SelectSingleNode("Config/RenameExclude").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.RenameExclude = string.Empty;
                    }

                    try
                    {
                        _Configurations.RenameExcludedExtensions = doc.SelectSingleNode("Config/RenameExcludedExtensions").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.RenameExcludedExtensions = string.Empty;
                    }
                    #endregion

                    #region force service paths to use same protocol
                    if (!bResetSettings)
                    {
                        _Configurations.OnlineServiceURL = (_Configurations.EnableSSL)
                        ? (_Configurations.OnlineServiceURL.Replace("http://", "https://"))
                        : (_Configurations.OnlineServiceURL.Replace("https://", "http://"));

                        _Configurations.ExceptionsLogServiceURL = (_Configurations.EnableSSL)
                            ? (_Configurations.ExceptionsLogServiceURL.Replace("http://", "https://"))
                            : (_Configurations.ExceptionsLogServiceURL.Replace("https://", "http://"));
                    }
                    #endregion

                    #region Brand Upgrade Link
                    try
                    {
                        // The brand upgrade link is optional text that defaults to empty.
                        _Configurations.BrandUpgradeLink = doc.SelectSingleNode("Config/BrandUpgradeLink").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.BrandUpgradeLink = string.Empty;
                    }
                    #endregion

                    #region Exclude Empty Folders
                    try
                    {
                        // Empty folders are included unless the element is present and not "0".
                        _Configurations.ExcludeEmptyFolders = doc.SelectSingleNode("Config/ExcludeEmptyFolders").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.ExcludeEmptyFolders = false;
                    }
                    #endregion

                    #region if hybrid nulled flags
                    // When hybrid backup is off, the hybrid password protection flag and
                    // credentials are cleared in memory before SaveConfig runs, so they are not
                    // kept alongside a disabled hybrid backup.
                    if (!_Configurations.EnbaleHybridBackup)
                    {
                        _Configurations.EnabledHybridPasswordProtection = false;
                        _Configurations.HybridPasswordProtectionUserName = string.Empty;
                        _Configurations.HybridPasswordProtectionPassword = string.Empty;
                    }
                    #endregion

                    #endregion
                    #endregion

                    #region Save All Values in the Class
                    // SaveConfig is called only after every field above has its final value, so it
                    // sees the defaults, the Wi-Fi override and the rewritten URLs rather than the
                    // raw file contents.
                    SaveConfig();

                    try
                    {
                        // Any error from LoadHybridPasswordProtectionFile is swallowed. Without
                        // this empty catch it would reach the outer catch and trigger a reset
                        // reload even though the config has already been saved.
                        LoadHybridPasswordProtectionFile();
                    }
                    catch (Exception)
                    {
                    }
                    #endregion
                }
                #endregion
                #region Else , the .xml file doesn't exist so we should get values from in memory Aesfeaturesfile.config string
                else if (string.IsNullOrEmpty(XML))
                {
                    // Second branch: reached when XML is empty and the config file is absent, or
                    // when the force or reset flag is set. The reset retry from the outer catch
                    // always lands here because it passes an empty string with bResetSettings
                    // true.
                    WriteLog("Reading config from provided XML");

                    #region get Aesfeaturesfile.config file name, and decrypt the text
                    // The encrypted features file name is joined to the application base directory
                    // with OSSepChar.
                    string sRunningPath = AppDomain.CurrentDomain.BaseDirectory;

                    string sAesfeaturesfileconfigDecText = string.Empty;
                    bool bIsDecOk = false;
                    // LoadSecureFile runs under _featuresLock, so it cannot overlap other code
                    // holding the same lock. It reports success through its return value and hands
                    // back the decrypted text through the ref parameter, using the _FK key.
                    lock (_featuresLock)
                    {
                        bIsDecOk = LoadSecureFile(sRunningPath + OSSepChar + Settings.FeaturesNameEnc, _FK,
                                                  ref sAesfeaturesfileconfigDecText);
                    }

                    XmlDocument doc = new XmlDocument();
                    // Load the decrypted xml of Features.Config.
                    if (bIsDecOk)
                    {
                        // On successful decryption the XML is parsed from the decrypted string; a
                        // parse error goes to the outer catch.
                        doc.LoadXml(sAesfeaturesfileconfigDecText);
                    }
                    else
                    {//LegacyFeaturesFile
                        // When decryption fails, the plain legacy features file is loaded instead;
                        // if that is missing or malformed as well, the exception goes to the outer
                        // catch.
                        doc.Load(sRunningPath + OSSepChar + Settings.FeaturesName);
                    }
                    #endregion

                    #region Getting values from .config xml , if can't be found default values will be assigned

                    #region video & music compression
                    // Values in this branch are read through GetValue with
                    // SettingsType.FeaturesSetting using AppConfig: keys. Several reads have no
                    // guard: a null from GetValue makes ToString throw, and a non-numeric value
                    // makes int.Parse throw, both aborting the load.
                    _Configurations.Compression = (GetValue("AppConfig:Compression", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region gaming mode
                    // Game mode, pause, hidden files, markers and battery mode below use the
                    // non-"0" rule with no fallback.
                    _Configurations.Gamemode = (GetValue("AppConfig:GameMode", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region Pause Button State
                    _Configurations.EnablePause = (GetValue("AppConfig:AllowPause", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region Allow Hidden Files
                    _Configurations.AllowHiddenFiles = (GetValue("AppConfig:AllowHiddenFiles", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region Show hidden files in backup page
                    _Configurations.ShowHiddenFiles = (GetValue("AppConfig:ShowHiddenFiles", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region Backup Markers State
                    _Configurations.AllowBackupMarkers = (GetValue("AppConfig:AllowBackupMarkers", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region Battery Mode
                    _Configurations.AllowBatteryMode = (GetValue("AppConfig:AllowBatteryMode", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region Use SSL state
                    try
                    {
                        // Unlike the non-"0" checks around it, EnableSSL,
                        // EnableMultiThreadedUpload, EnbaleHybridBackup, LimitHybridBackupSize and
                        // metered backup on Windows 10 are true only for exactly "1"; "true" or
                        // "2" gives false.
                        _Configurations.EnableSSL = (GetValue("AppConfig:EnableSSL", SettingsType.FeaturesSetting).ToString() == "1");
                    }
                    catch
                    {
                        _Configurations.EnableSSL = false;
                    }
                    #endregion

                    #region Enable Multithreaded Upload State
                    try
                    {
                        _Configurations.EnableMultiThreadedUpload = (GetValue("AppConfig:EnableMultiThreadedUpload", SettingsType.FeaturesSetting).ToString() == "1");
                    }
                    catch
                    {
                        _Configurations.EnableMultiThreadedUpload = false;
                    }
                    #endregion

                    #region Enable Server Hybrid
                    try
                    {
                        _Configurations.EnbaleHybridBackup = (GetValue("AppConfig:EnbaleHybridBackup", SettingsType.FeaturesSetting).ToString() == "1");
                    }
                    catch
                    {
                        _Configurations.EnbaleHybridBackup = false;
                    }
                    #endregion

                    #region Enable Server Filters
                    // Hybrid filters are always off when loading from the features file; no key is
                    // read.
                    _Configurations.EnableHybridFilters = false;
                    #endregion

                    #region Limit Hybrid size
                    try
                    {
                        _Configurations.LimitHybridBackupSize = (GetValue("AppConfig:LimitHybridBackupSize", SettingsType.FeaturesSetting).ToString() == "1");
                    }
                    catch
                    {
                        _Configurations.LimitHybridBackupSize = false;
                    }
                    #endregion

                    #region Exit from the context menu
                    try
                    {
                        // App exit defaults to allowed if the features key cannot be read.
                        _Configurations.EnableAppExit = (GetValue("AppConfig:AllowAppExit", SettingsType.FeaturesSetting).ToString() != "0");
                    }
                    catch
                    {
                        _Configurations.EnableAppExit = true;
                    }
                    #endregion

                    #region Show Context Menu State
                    try
                    {
                        // Same fallback as the first branch: a missing EnableContextMenu key falls
                        // back to the inverted DisableContextMenu key, and an error there escapes
                        // to the outer catch.
                        _Configurations.EnableContextMenu = (GetValue("AppConfig:EnableContextMenu", SettingsType.FeaturesSetting).ToString() != "0");
                    }
                    catch
                    {
                        _Configurations.EnableContextMenu = !(GetValue("AppConfig:DisableContextMenu", SettingsType.FeaturesSetting).ToString() != "0");
                    }
                    #endregion

                    #region AddFiles State
                    // Add files, remove files and run-now come straight from their features keys
                    // with no fallback.
                    _Configurations.EnableAddFiles = (GetValue("AppConfig:EnableCMInclude", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region RemoveFiles State
                    _Configurations.EnableRemoveFiles = (GetValue("AppConfig:EnableCMExclude", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region RunBackupNow State
                    _Configurations.EnableRunBackupNow = (GetValue("AppConfig:RunBackupNow", SettingsType.FeaturesSetting).ToString() != "0");
                    #endregion

                    #region ThrottleEnabled State
                    _Configurations.ThrottleEnabled = (GetValue("AppConfig:ThrottleEnabled", SettingsType.FeaturesSetting).ToString() != "0");
                    _Configurations.EnableTimedThrottling = (GetValue("AppConfig:EnableTimedThrottling", SettingsType.FeaturesSetting).ToString() != "0");

                    // IsThrottleEnabledNow is derived, not read: it is true only when throttling
                    // is on and not timed. Example: ThrottleEnabled 1 with EnableTimedThrottling 1
                    // gives false; ThrottleEnabled 1 with EnableTimedThrottling 0 gives true;
                    // ThrottleEnabled 0 gives false.
                    if (_Configurations.ThrottleEnabled)
                    {
                        if (_Configurations.EnableTimedThrottling)
                        {
                            _Configurations.IsThrottleEnabledNow = false;
                        }
                        else
                        {
                            _Configurations.IsThrottleEnabledNow = true;
                        }
                    }
                    else
                    {
                        _Configurations.IsThrottleEnabledNow = false;
                    }
                    #endregion

                    #region EnableLog State
                    try
                    {
                        // Logging, auto-exclude, streaming and cold storage each default to off
                        // here when their keys cannot be read.
                        _Configurations.EnableLog = (GetValue("AppConfig:EnableLog", SettingsType.FeaturesSetting).ToString() != "0");
                    }
                    catch
                    {
                        _Configurations.EnableLog = false;
                    }
                    #endregion

                    #region EnableAutoExclude State
                    try
                    {
                        _Configurations.EnableAutoExclude = (GetValue("AppConfig:EnableAutoExclude", SettingsType.FeaturesSetting).ToString() != "0");
                    }
                    catch
                    {
                        _Configurations.EnableAutoExclude = false;
                    }
                    #endregion

                    #region EnableStream State
                    try
                    {
                        _Configurations.EnableStream = (GetValue("AppConfig:EnableStream", SettingsType.FeaturesSetting).ToString() != "0");
                    }
                    catch
                    {
                        _Configurations.EnableStream = false;
                    }
                    #endregion

                    #region EnableColdStorage State
                    try
                    {
                        _Configurations.EnableColdStorage = (GetValue("AppConfig:EnableColdStorage", SettingsType.FeaturesSetting).ToString() != "0");
                    }
                    catch
                    {
                        _Configurations.EnableColdStorage = false;
                    }
                    #endregion

                    #region ThrottleSpeedBytes State
                    // The throttle speed and the start and end times are parsed without guards; a
                    // missing or non-numeric key aborts the load.
                    _Configurations.ThrottleSpeedBytes = int.Parse(GetValue("AppConfig:ThrottleSpeedBytes", SettingsType.FeaturesSetting).ToString());
                    #endregion
                    #region ThrottleStartTime State
                    _Configurations.ThrottleStartTime = int.Parse(GetValue("AppConfig:ThrottleStartTime", SettingsType.FeaturesSetting).ToString());
                    #endregion
                    #region ThrottleEndTime State
                    _Configurations.ThrottleEndTime = int.Parse(GetValue("AppConfig:ThrottleEndTime", SettingsType.FeaturesSetting).ToString());
                    #endregion

                    #region Data Block Level Extensions
                    // BlockLevelExt is unguarded here as well.
                    _Configurations.BlockLevelExt = GetValue("AppConfig:BlockLevelExt", SettingsType.FeaturesSetting).ToString();
                    #endregion

                    #region Data VSS Forced Versioning Extensions
                    try
                    {
                        _Configurations.ForcedVssExt = GetValue("AppConfig:ForcedVssExt", SettingsType.FeaturesSetting).ToString();
                    }
                    catch (Exception)
                    {
                        _Configurations.ForcedVssExt = "";
                    }
                    #endregion

                    #region Read last saved copy of service URL and handle change made by zss overwriting stuff
                    // On a reset load both service URLs are left as they already are in memory;
                    // the empty check below then decides whether the reset can succeed. Otherwise
                    // a branded install with a reseller URL uses that URL, and everything else
                    // uses the features value.
                    if (!bResetSettings)
                    {
                        if (_brandingVars.IsBranded && !string.IsNullOrEmpty(_brandingVars.ResellerServiceURL))
                        {
                            _Configurations.OnlineServiceURL = _brandingVars.ResellerServiceURL;
                        }
                        else
                        {
                            _Configurations.OnlineServiceURL = GetValue("AppConfig:ServerPageName", SettingsType.FeaturesSetting).ToString();
                        }
                        _Configurations.ExceptionsLogServiceURL = GetValue("AppConfig:ExceptionsLogServiceURL", SettingsType.FeaturesSetting).ToString();

                    }
                    #endregion
                    // The (string) cast throws InvalidCastException if the features value for
                    // LinkSourceID is not a string; that aborts the load.
                    _Configurations.LinkSourceID = (string)GetValue("AppConfig:LinkSourceID", SettingsType.FeaturesSetting);

                    #region Wifi Safelist
                    // No safelist is loaded from features: all Wi-Fi is allowed, and the
                    // old-version and deployment-email flags are cleared.
                    _Configurations.WifiSafelist = "";
                    _Configurations.AllowAllWifi = true;
                    _Configurations.IsOldVersion = false;
                    _Configurations.IsDeploymentEmailVarified = false;
                    #endregion

                    #region Metered Connection
                    // Before Windows 10, metered backup is always allowed; on Windows 10 it is
                    // allowed only when the features key is exactly "1".
                    if (!LanreNor.OSInfo.IsWin10)
                        _Configurations.BackupOnMeteredConnection = true;
                    else
                        _Configurations.BackupOnMeteredConnection = GetValue("AppConfig:BackupOnMeteredConnection", SettingsType.FeaturesSetting).ToString() == "1";
                    #endregion

                    #region Dont Follow Junction
                    _Configurations.DontFollowJunctions = false;
                    #endregion

                    #region Cache Folder
                    // CacheFolder is always empty after this branch, so the UpdatePaths call after
                    // the branches never runs for this source.
                    _Configurations.CacheFolder = string.Empty;
                    #endregion

                    #region Deployment Hybrid
                    // The hybrid folder is cleared too, so a hybrid backup enabled by features has
                    // no folder until another source provides one.
                    _Configurations.HybridBackupFolder = string.Empty;
                    #endregion

                    #region Read service URL and cancel failure to read
                    // On the reset retry, an empty in-memory URL makes this throw; the outer catch
                    // then returns false because bResetSettings is already set.
                    if (string.IsNullOrEmpty(_Configurations.OnlineServiceURL))
                    {
                        throw new Exception("Failed reading server URL");
                    }
                    #endregion

                    #region Backup Interval or Scheduling
                    // Same interval-versus-schedule rule as the first branch, with unguarded reads
                    // of BackupInterval and, in schedule mode, of the three schedule values.
                    _Configurations.EnableBackupInterval = GetValue("AppConfig:EnableBackupInterval", SettingsType.FeaturesSetting).ToString() != "0";
                    _Configurations.BackupInterval = int.Parse(GetValue("AppConfig:BackupInterval", SettingsType.FeaturesSetting).ToString());
                    if (!_Configurations.EnableBackupInterval)
                    {
                        _Configurations.ScheduleStartTime = int.Parse(GetValue("AppConfig:ScheduleStartTime", SettingsType.FeaturesSetting).ToString());
                        _Configurations.ScheduleEndTime = int.Parse(GetValue("AppConfig:ScheduleEndTime", SettingsType.FeaturesSetting).ToString());
                        _Configurations.ScheduleDays = int.Parse(GetValue("AppConfig:ScheduleDays", SettingsType.FeaturesSetting).ToString());
                        #region Post Backup Power Actions
                        try
                        {
                            _Configurations.PostBackupPowerActions = GetValue("AppConfig:PostBackupPowerActions", SettingsType.FeaturesSetting).ToString() != "0";
                        }
                        catch (Exception)
                        {
                            _Configurations.PostBackupPowerActions = false;
                        }
                        #endregion
                        #region Backup Power Actions Type
                        try
                        {
                            // The power action type defaults to 0 on any failure.
                            _Configurations.BackupPowerActionsType = int.Parse(GetValue("AppConfig:BackupPowerActionsType", SettingsType.FeaturesSetting).ToString());
                        }
                        catch (Exception)
                        {
                            _Configurations.BackupPowerActionsType = 0;
                        }
                        #endregion
                        #region Force Close
                        try
                        {
                            _Configurations.ForceClose = GetValue("AppConfig:ForceClose", SettingsType.FeaturesSetting).ToString() != "0";
                        }
                        catch (Exception)
                        {
                            _Configurations.ForceClose = false;
                        }
                        #endregion

                    }
                    #endregion
                    #region Block Level Interval
                    try
                    {
                        // Defaults below match the first branch: 1440 for the block-level and
                        // full-scan intervals, ALL for a 0 or unreadable connection type, 40 MB
                        // thumbnails, 100 GB hybrid limit and 5 minutes of start delay.
                        _Configurations.BlockLevelInterval = int.Parse(GetValue("AppConfig:BlockLevelInterval", SettingsType.FeaturesSetting).ToString());
                    }
                    catch
                    {
                        _Configurations.BlockLevelInterval = 1440; // default to 1 day
                    }
                    #endregion
                    #region Data Block Level Connection Types
                    try
                    {
                        // A 0 from features becomes ALL, as in the other branches.
                        _Configurations.AllowedConnectionsTypes = int.Parse(GetValue("AppConfig:AllowedConnectionsTypes", SettingsType.FeaturesSetting).ToString());
                        if (_Configurations.AllowedConnectionsTypes == 0)
                            _Configurations.AllowedConnectionsTypes = (int)AllowedConnectionsTypes.ALL;

                    }
                    catch
                    {
                        _Configurations.AllowedConnectionsTypes = (int)AllowedConnectionsTypes.ALL;
                    }

                    #endregion
                    #region Full File Scan Interval
                    try
                    {
                        _Configurations.FullScanInterval = int.Parse(GetValue("AppConfig:FullScanInterval", SettingsType.FeaturesSetting).ToString());
                    }
                    catch
                    {
                        _Configurations.FullScanInterval = 1440; // default to 1 day
                    }
                    #endregion

                    #region Max Size of thumb image
                    try
                    {
                        _Configurations.thumbSizeBytes = ulong.Parse(GetValue("AppConfig:MaxThumbImageBytes", SettingsType.FeaturesSetting).ToString());
                    }
                    catch
                    {
                        _Configurations.thumbSizeBytes = 40 * 1024 * 1024; //40 mb by default
                    }
                    #endregion

                    #region Limit Hybrid size
                    try
                    {
                        _Configurations.HybridSizeinGB = int.Parse(GetValue("AppConfig:HybridSizeinGB", SettingsType.FeaturesSetting).ToString());
                    }
                    catch
                    {
                        _Configurations.HybridSizeinGB = 100;
                    }
                    #endregion

                    #region Start Delay
                    try
                    {
                        _Configurations.DelayStartMinutes = int.Parse(GetValue("AppConfig:DelayStartMinutes", SettingsType.FeaturesSetting).ToString());
                    }
                    catch
                    {
                        _Configurations.DelayStartMinutes = 5;
                    }
                    #endregion

                    #region Enable RAW Processing
                    try
                    {
                        // RAW processing defaults to on when the features key cannot be read.
                        _Configurations.EnableRAWProcessing = (GetValue("AppConfig:EnableRAWProcessing", SettingsType.FeaturesSetting).ToString() != "0");
                    }
                    catch
                    {
                        _Configurations.EnableRAWProcessing = true;
                    }
                    #endregion

                    #region Disable system level settings
                    // These two notification settings are set on with no key read from features.
                    _Configurations.ShowExitMessage = true;
                    _Configurations.ShowBackgroundRunInfoBalloon = true;
                    #endregion
                    #region force service paths to use same protocol
                    // Same protocol rewrite as the first branch, but with no guard here, so an
                    // exception from either Replace call aborts the load.
                    _Configurations.OnlineServiceURL = (_Configurations.EnableSSL)
                        ? (_Configurations.OnlineServiceURL.Replace("http://", "https://"))
                        : (_Configurations.OnlineServiceURL.Replace("https://", "http://"));

                    _Configurations.ExceptionsLogServiceURL = (_Configurations.EnableSSL)
                        ? (_Configurations.ExceptionsLogServiceURL.Replace("http://", "https://"))
                        : (_Configurations.ExceptionsLogServiceURL.Replace("https://", "http://"));
                    #endregion

                    #region Brand Upgrade Link
                    try
                    {
                        // The brand upgrade link defaults to empty when the key is missing.
                        _Configurations.BrandUpgradeLink = GetValue("AppConfig:BrandUpgradeLink", SettingsType.FeaturesSetting).ToString();
                    }
                    catch (Exception)
                    {
                        _Configurations.BrandUpgradeLink = string.Empty;
                    }
                    #endregion

                    #region Exclude Empty Folders
                    try
                    {
                        // Empty folders are included unless the features key is present and not
                        // "0".
                        _Configurations.ExcludeEmptyFolders = GetValue("AppConfig:ExcludeEmptyFolders", SettingsType.FeaturesSetting).ToString() != "0";
                    }
                    catch
                    {
                        _Configurations.ExcludeEmptyFolders = false;
                    }
                    #endregion

                    #region if hybrid nulled flags
                    // Clears the hybrid password protection fields when hybrid backup ended up
                    // disabled, as in the first branch.
                    if (!_Configurations.EnbaleHybridBackup)
                    {
                        _Configurations.EnabledHybridPasswordProtection = false;
                        _Configurations.HybridPasswordProtectionUserName = string.Empty;
                        _Configurations.HybridPasswordProtectionPassword = string.Empty;
                    }
                    #endregion

                    // Fixed values for this source: the no-config toast is shown, there is no
                    // passcode, and sharing and uninstall are allowed.
                    _Configurations.ShowNoConfigToast = true;
                    _Configurations.EnablePassCode = false;
                    _Configurations.EnableSharing = true;
                    _Configurations.EnableUninstall = true;
                    _Configurations.PassCode = "";

                    #endregion

                    #region Save All Values in the Class
                    // Unlike the first branch, this branch writes the hybrid password protection
                    // file rather than loading it, and an error from either call is not caught
                    // locally.
                    SaveConfig();
                    SaveHybridPasswordProtectionFile();
                    #endregion
                }
                #endregion
                #region Load from setupdeployment.xml
                else
                {
                    // Third branch: a non-empty deployment XML string is used when the config file
                    // is absent, or when the force or reset flag is set.
                    WriteLog("Building config from features and intializing default values");
                    
                    #region Load the xml from XML string , we read values from the string in XML format and get all the values needed
                    XmlDocument doc = new XmlDocument();
                    // LoadXml throws XmlException for malformed text; the outer catch then retries
                    // as a reset load and the XML string is not used again.
                    doc.LoadXml(XML);

                    #region Getting Passcode related settings
                    #region Enable Passcode
                    try
                    {
                        // Deployment settings live under a Settings root element. EnablePassCode
                        // is read here and read again from the same element further down.
                        _Configurations.EnablePassCode = doc.SelectSingleNode("Settings/EnableClientPasscode").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnablePassCode = false;
                    }
                    #endregion

                    #region Read Password if exists
                    try
                    {
                        _Configurations.PassCode = doc.SelectSingleNode("Config/PC").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.PassCode = "";
                    }
                    #endregion
                    #endregion

                    #region getting values from setupdeploymentxml
                    XmlNode root = doc.DocumentElement;

                    #region video & music compression
                    try
                    {
                        // Compression defaults to on when the deployment omits it.
                        _Configurations.Compression = doc.SelectSingleNode("Settings/Compression").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.Compression = true;
                    }
                    #endregion

                    #region gaming mode
                    try
                    {
                        // GameMode is guarded here and defaults to true, whereas in the first
                        // branch a missing GameMode aborts the load.
                        _Configurations.Gamemode = doc.SelectSingleNode("Settings/GameMode").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.Gamemode = true;
                    }
                    #endregion

                    #region Pause Button State
                    try
                    {
                        _Configurations.EnablePause = doc.SelectSingleNode("Settings/AllowPause").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnablePause = true;
                    }
                    #endregion

                    #region Allow Hidden Files
                    try
                    {
                        // Hidden files default to not allowed when the deployment omits the
                        // element.
                        _Configurations.AllowHiddenFiles = doc.SelectSingleNode("Settings/AllowHiddenFiles").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.AllowHiddenFiles = false;
                    }
                    #endregion

                    #region Exit from the context menu
                    try
                    {
                        _Configurations.EnableAppExit = doc.SelectSingleNode("Settings/AllowAppExit").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnableAppExit = true;
                    }
                    #endregion

                    #region Use SSL state
                    try
                    {
                        // SSL defaults to off; this value drives the URL protocol rewrite later in
                        // this branch.
                        _Configurations.EnableSSL = doc.SelectSingleNode("Settings/EnableSSL").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnableSSL = false;
                    }
                    #endregion

                    #region Show "service Stopped" message
                    try
                    {
                        // Both notification settings default to true when missing.
                        _Configurations.ShowExitMessage = doc.SelectSingleNode("Settings/ShowExitMessage").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.ShowExitMessage = true;
                    }
                    #endregion

                    #region Show "service Running in the background" balloon
                    try
                    {
                        _Configurations.ShowBackgroundRunInfoBalloon = doc.SelectSingleNode("Settings/ShowBackgroundRunInfoBalloon").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.ShowBackgroundRunInfoBalloon = true;
                    }
                    #endregion

                    #region Enable Multithreaded Upload State
                    try
                    {
                        // Multithreaded upload uses the non-"0" rule here rather than the exact
                        // "1" used in the features branch.
                        _Configurations.EnableMultiThreadedUpload = doc.SelectSingleNode("Settings/EnableMultiThreadedUpload").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnableMultiThreadedUpload = false;
                    }
                    #endregion

                    #region Show hidden files in backup page
                    try
                    {
                        // Empty catch: a missing ShowHiddenFiles element keeps the current
                        // in-memory value.
                        _Configurations.ShowHiddenFiles = doc.SelectSingleNode("Settings/ShowHiddenFiles").InnerText != "0";
                    }
                    catch (Exception)
                    {
                    }
                    #endregion

                    #region Wifi Safelist
                    try
                    {
                        // Empty catch again: a missing AllowAllWifi keeps its current value unless
                        // the safelist read below also fails.
                        _Configurations.AllowAllWifi = doc.SelectSingleNode("Settings/AllowAllWifi").InnerText != "0";
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // A missing safelist gives an empty list and forces all Wi-Fi allowed.
                        // Unlike the first branch, an empty but present safelist does not override
                        // AllowAllWifi here.
                        _Configurations.WifiSafelist = doc.SelectSingleNode("Settings/WifiSafelist").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.WifiSafelist = "";
                        _Configurations.AllowAllWifi = true;
                    }
                    #endregion


                    #region Mandatory update version number
                    try
                    {
                        // The mandatory update version is kept as raw text, empty when missing.
                        _Configurations.MandatoryUpdateVersionNumber = doc.SelectSingleNode("Settings/MandatoryUpdateVersionNumber").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.MandatoryUpdateVersionNumber = "";
                    }
                    #endregion

                    #region Backup Markers State
                    try
                    {
                        // Backup markers default to off.
                        _Configurations.AllowBackupMarkers = doc.SelectSingleNode("Settings/AllowBackupMarkers").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.AllowBackupMarkers = false;
                    }
                    #endregion

                    #region Battery Mode
                    try
                    {
                        // Battery mode defaults to allowed when the element is missing.
                        _Configurations.AllowBatteryMode =
                                doc.SelectSingleNode("Settings/AllowBatteryMode").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.AllowBatteryMode = true;
                    }

                    #endregion

                    #region Context menu State
                    try
                    {
                        // The context menu defaults to off here, with no fallback to a
                        // DisableContextMenu element.
                        _Configurations.EnableContextMenu = doc.SelectSingleNode("Settings/EnableContextMenu").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnableContextMenu = false;
                    }
                    #endregion

                    #region AddFiles State
                    try
                    {
                        // EnableCMInclude and EnableCMExclude map to add-files and remove-files,
                        // both defaulting to off.
                        _Configurations.EnableAddFiles = doc.SelectSingleNode("Settings/EnableCMInclude").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableAddFiles = false;
                    }
                    #endregion

                    #region RemoveFiles State
                    try
                    {
                        _Configurations.EnableRemoveFiles = doc.SelectSingleNode("Settings/EnableCMExclude").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableRemoveFiles = false;
                    }
                    #endregion

                    #region Enable password state
                    try
                    {
                        // EnableClientPasscode is the deployment name for the passcode switch.
                        _Configurations.EnablePassCode = doc.SelectSingleNode("Settings/EnableClientPasscode").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnablePassCode = false;
                    }
                    #endregion

                    #region Enable Sharing state
                    try
                    {
                        // EnableClientSharing maps to EnableSharing, defaulting to on.
                        _Configurations.EnableSharing = doc.SelectSingleNode("Settings/EnableClientSharing").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableSharing = true;
                    }
                    #endregion

                    #region Enable Uninstall state
                    try
                    {
                        // The element EnableUninstallingDalvonia maps to EnableUninstall,
                        // defaulting to allowed.
                        _Configurations.EnableUninstall = doc.SelectSingleNode("Settings/EnableUninstallingDalvonia").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableUninstall = true;
                    }
                    #endregion

                    #region Hash of passcode
                    try
                    {
                        // PassCode holds the output of GetSHA applied to ClientPasscode, not the
                        // raw text. A missing element or a failing GetSHA gives an empty PassCode,
                        // which also keeps the lock-down block near the end of this branch from
                        // running.
                        _Configurations.PassCode = GetSHA(doc.SelectSingleNode("Settings/ClientPasscode").InnerText);
                    }
                    catch (Exception)
                    {
                        _Configurations.PassCode = "";
                    }
                    #endregion

                    #region RunBackupNow State
                    try
                    {
                        // Run-now defaults to off here, unlike the first branch, where it defaults
                        // to on.
                        _Configurations.EnableRunBackupNow = doc.SelectSingleNode("Settings/RunBackupNow").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableRunBackupNow = false;
                    }
                    #endregion

                    #region ThrottleEnabled State
                    try
                    {
                        // The throttle switches default to off and are read separately so each can
                        // fall back on its own.
                        _Configurations.ThrottleEnabled = doc.SelectSingleNode("Settings/ThrottleEnabled").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.ThrottleEnabled = false;
                    }
                    try
                    {
                        _Configurations.EnableTimedThrottling = doc.SelectSingleNode("Settings/EnableTimedThrottling").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableTimedThrottling = false;
                    }
                    // Same derivation as the features branch: IsThrottleEnabledNow is true only
                    // for ThrottleEnabled on and EnableTimedThrottling off.
                    if (_Configurations.ThrottleEnabled)
                    {
                        if (_Configurations.EnableTimedThrottling)
                        {
                            _Configurations.IsThrottleEnabledNow = false;
                        }
                        else
                        {
                            _Configurations.IsThrottleEnabledNow = true;
                        }
                    }
                    else
                    {
                        _Configurations.IsThrottleEnabledNow = false;
                    }
                    #endregion

                    #region EnableLog State
                    try
                    {
                        // Empty catch: a missing EnableLog element leaves logging as it was before
                        // the call.
                        _Configurations.EnableLog = doc.SelectSingleNode("Settings/EnableLog").InnerText != "0";
                    }
                    catch
                    {
                    }
                    #endregion

                    #region EnableAutoExclude State
                    try
                    {
                        // Auto-exclude defaults to on in this branch, while the features branch
                        // defaults it to off.
                        _Configurations.EnableAutoExclude = doc.SelectSingleNode("Settings/EnableAutoExclude").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnableAutoExclude = true;
                    }
                    #endregion

                    #region EnableStream State
                    try
                    {
                        // In this source the stream flag comes from the GenerateImage element and
                        // defaults to on.
                        _Configurations.EnableStream = doc.SelectSingleNode("Settings/GenerateImage").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnableStream = true;
                    }
                    #endregion

                    #region EnableColdStorage State
                    try
                    {
                        _Configurations.EnableColdStorage = doc.SelectSingleNode("Settings/EnableColdStorage").InnerText != "0";
                    }
                    catch
                    {
                        // A missing cold-storage element falls back to isKitting, the only place
                        // the method uses that parameter; the reset retry passes false.
                        _Configurations.EnableColdStorage = isKitting;
                    }
                    #endregion

                    #region Speed
                    try
                    {
                        // A missing or invalid throttle speed gives -1, and the throttle window
                        // times give 0.
                        _Configurations.ThrottleSpeedBytes = int.Parse(doc.SelectSingleNode("Settings/ThrottleSpeedBytes").InnerText);
                    }
                    catch (Exception)
                    {
                        _Configurations.ThrottleSpeedBytes = -1;
                    }
                    #endregion
                    #region ThrottleStartTime State
                    try
                    {
                        _Configurations.ThrottleStartTime = int.Parse(doc.SelectSingleNode("Settings/ThrottleStartTime").InnerText);
                    }
                    catch (Exception)
                    {
                        _Configurations.ThrottleStartTime = 0;
                    }
                    #endregion
                    #region ThrottleEndTime State
                    try
                    {
                        _Configurations.ThrottleEndTime = int.Parse(doc.SelectSingleNode("Settings/ThrottleEndTime").InnerText);
                    }
                    catch (Exception)
                    {
                        _Configurations.ThrottleEndTime = 0;
                    }
                    #endregion

                    #region Data Block Level Extentions
                    try
                    {
                        // BlockLevelExt defaults to an empty string here instead of aborting the
                        // load as in the other two branches.
                        _Configurations.BlockLevelExt = doc.SelectSingleNode("Settings/BlockLevelExt").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.BlockLevelExt = "";
                    }
                    #endregion
                    #region Data Block Level Extentions
                    try
                    {
                        // Forced VSS extensions default to an empty string.
                        _Configurations.ForcedVssExt = doc.SelectSingleNode("Settings/ForcedVssExt").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.ForcedVssExt = "";
                    }
                    #endregion

                    #region Cache Folder
                    try
                    {
                        // A deployment CacheFolder that is present and non-empty causes the
                        // UpdatePaths call after the branches.
                        _Configurations.CacheFolder = doc.SelectSingleNode("Settings/CacheFolder").InnerText;
                    }
                    catch
                    {
                        _Configurations.CacheFolder = string.Empty;
                    }
                    #endregion

                    #region Backup Interval or Scheduling
                    try
                    {
                        // Without these elements the deployment defaults to interval mode every
                        // 120, and the schedule fields below are not read.
                        _Configurations.EnableBackupInterval = doc.SelectSingleNode("Settings/EnableBackupInterval").InnerText != "0";
                    }
                    catch (Exception)
                    {
                        _Configurations.EnableBackupInterval = true;
                    }
                    try
                    {
                        _Configurations.BackupInterval = int.Parse(doc.SelectSingleNode("Settings/BackupInterval").InnerText);
                    }
                    catch (Exception)
                    {
                        _Configurations.BackupInterval = 120;
                    }
                    if (!_Configurations.EnableBackupInterval)
                    {
                        // In schedule mode, ScheduleStartTime and ScheduleDays have no guard, so a
                        // deployment that turns interval mode off without them aborts the load.
                        // ScheduleEndTime alone falls back to -1.
                        _Configurations.ScheduleStartTime = int.Parse(doc.SelectSingleNode("Settings/ScheduleStartTime").InnerText);

                        try
                        {
                            _Configurations.ScheduleEndTime = int.Parse(doc.SelectSingleNode("Settings/ScheduleEndTime").InnerText);
                        }
                        catch (Exception)
                        {
                            _Configurations.ScheduleEndTime = -1;
                        }

                        _Configurations.ScheduleDays = int.Parse(doc.SelectSingleNode("Settings/ScheduleDays").InnerText);
                        #region Post Backup Power Actions
                        try
                        {
                            _Configurations.PostBackupPowerActions = doc.SelectSingleNode("Settings/PostBackupPowerActions").InnerText != "0";
                        }
                        catch (Exception)
                        {
                            _Configurations.PostBackupPowerActions = false;
                        }
                        #endregion
                        #region Backup Power Actions Type
                        try
                        {
                            // Power action type defaults to 0 and ForceClose to false, as in the
                            // other branches.
                            _Configurations.BackupPowerActionsType = int.Parse(doc.SelectSingleNode("Settings/BackupPowerActionsType").InnerText);
                        }
                        catch (Exception)
                        {
                            _Configurations.BackupPowerActionsType = 0;
                        }
                        #endregion
                        #region Force Close
                        try
                        {
                            _Configurations.ForceClose = doc.SelectSingleNode("Settings/ForceClose").InnerText != "0";
                        }
                        catch (Exception)
                        {
                            _Configurations.ForceClose = false;
                        }
                        #endregion
                    }
                    #endregion

                    #region Block Level Interval
                    try
                    {
                        // Block-level interval defaults to 1440; a stored 0 or negative value is
                        // kept.
                        _Configurations.BlockLevelInterval =
                                int.Parse(doc.SelectSingleNode("Settings/BlockLevelInterval").InnerText);
                    }
                    catch
                    {
                        _Configurations.BlockLevelInterval = 1440; // default to 1 day
                    }
                    #endregion
                    #region Data Block Level Connection Types
                    try
                    {
                        // A 0 connection type becomes ALL here too.
                        _Configurations.AllowedConnectionsTypes = int.Parse(doc.SelectSingleNode("Settings/AllowedConnectionsTypes").InnerText);
                        if (_Configurations.AllowedConnectionsTypes == 0)
                            _Configurations.AllowedConnectionsTypes = (int)AllowedConnectionsTypes.ALL;

                    }
                    catch
                    {
                        _Configurations.AllowedConnectionsTypes = (int)AllowedConnectionsTypes.ALL;
                    }

                    #endregion

                    #region Hybrid Enable, filters, path, memory, size
                    #region Enable to false if updating from remote zss
                    try
                    {
                        // The deployment names the switch EnableHybrid; it defaults to off.
                        _Configurations.EnbaleHybridBackup = doc.SelectSingleNode("Settings/EnableHybrid").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnbaleHybridBackup = false;
                    }
                    #endregion

                    #region Enable Server Filters
                    try
                    {
                        // Hybrid filters default to off.
                        _Configurations.EnableHybridFilters = doc.SelectSingleNode("Settings/EnableHybridFilters").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnableHybridFilters = false;
                    }
                    #endregion

                    #region Path and validation
                    try
                    {
                        // HybridPath is normalized before use: alternate separators become the
                        // primary one, then doubled forward slashes are collapsed.
                        string sTempHybridPath = doc.SelectSingleNode("Settings/HybridPath").InnerText;
                        sTempHybridPath = sTempHybridPath.Replace(Path.AltDirectorySeparatorChar,
                                                                      Path.DirectorySeparatorChar);
                        sTempHybridPath = sTempHybridPath.Replace("//", "/");

                        // GetFilteredPath turns the text into candidate paths and the first one is
                        // used. An empty result throws, and the catch below clears
                        // HybridBackupFolder while leaving EnbaleHybridBackup as read.
                        List<string> validHybridPaths = DataXMLGenerator.GetFilteredPath(sTempHybridPath);
                        if (validHybridPaths.Count == 0)
                            throw new Exception("No path for Hybrid folder: " + sTempHybridPath);
                        sTempHybridPath = validHybridPaths[0];

                        // A path starting with a backslash is remembered as UNC, because the
                        // doubled-backslash collapse below would otherwise turn its leading "\\"
                        // into "\".
                        bool isStartsWithUnc = sTempHybridPath.StartsWith(@"\"); // UNC path

                        sTempHybridPath = sTempHybridPath.Replace("//", "/");
                        sTempHybridPath = sTempHybridPath.Replace(@"\\", @"\");

                        // Restores the UNC prefix after collapsing. Example: @"\\server\\share\"
                        // collapses to @"\server\share\", TrimStart gives @"server\share\", and
                        // the format gives @"\\server\share\"; the TrimEnd further down then gives
                        // @"\\server\share".
                        if (isStartsWithUnc)
                        {
                            sTempHybridPath = sTempHybridPath.TrimStart(new char[] {'\\'});
                            sTempHybridPath = string.Format(@"\\{0}", sTempHybridPath);
                        }

                        string existingSingleFolder = "";
                        // The folder already in memory is compared three levels above itself, so
                        // it is matched against the base path rather than the full stored path.
                        if (!string.IsNullOrEmpty(_Configurations.HybridBackupFolder))
                        {
                            #region Get the parent folder
                            try
                            {
                                existingSingleFolder = _Configurations.HybridBackupFolder;

                                bool isExistingSingleFolderStartsWithUnc = existingSingleFolder.StartsWith(@"\"); // UNC path

                                // Example: a stored @"D:\Backup\a\b\c" becomes @"D:\Backup" after
                                // three GetParentPath calls. With a deployment HybridPath of
                                // @"D:\Backup\", both trim to @"D:\Backup", compare equal, and the
                                // stored folder is kept.
                                string sTempPath = ZlpPathHelper.GetParentPath(existingSingleFolder);
                                sTempPath = ZlpPathHelper.GetParentPath(sTempPath);
                                sTempPath = ZlpPathHelper.GetParentPath(sTempPath);
                                existingSingleFolder = sTempPath;

                                existingSingleFolder = existingSingleFolder.Replace("//", "/");
                                existingSingleFolder = existingSingleFolder.Replace(@"\\", @"\");

                                if (isExistingSingleFolderStartsWithUnc)
                                {
                                    existingSingleFolder = existingSingleFolder.TrimStart(new char[] { '\\' });
                                    existingSingleFolder = string.Format(@"\\{0}", existingSingleFolder);
                                }
                            }
                            catch (Exception)
                            {                                
                            }
                            #endregion
                        }

                        if (!string.IsNullOrEmpty(existingSingleFolder))
                        {
                            // Trailing separators are trimmed from both sides so "X\" and "X"
                            // compare equal.
                            existingSingleFolder = existingSingleFolder.TrimEnd(new char[] { '\\', '/' });
                        }

                        if (!string.IsNullOrEmpty(sTempHybridPath))
                        {
                            sTempHybridPath = sTempHybridPath.TrimEnd(new char[] { '\\', '/' });
                        }

                        // string.Compare with ignoreCase true, so paths differing only in letter
                        // case count as the same and keep the existing folder unchanged.
                        if (string.Compare(existingSingleFolder, sTempHybridPath, true) != 0)
                        {
                            _Configurations.HybridBackupFolder = sTempHybridPath;
                            string sNewPath = "";
                            // A different path is passed to BuildHybridPath. When that call
                            // reports failure or yields an empty path, hybrid backup is switched
                            // off; the folder then holds whatever sNewPath BuildHybridPath
                            // produced.
                            if (!BuildHybridPath(_Configurations.HybridBackupFolder, out sNewPath) || string.IsNullOrEmpty(sNewPath))
                            {
                                _Configurations.EnbaleHybridBackup = false;
                                _Configurations.HybridBackupFolder = "";
                            }
                            _Configurations.HybridBackupFolder = sNewPath;
                        }
                    }
                    catch
                    {
                        // Any exception in path handling, including the empty GetFilteredPath
                        // result, leaves the hybrid folder empty.
                        _Configurations.HybridBackupFolder = string.Empty;
                    }
                    #endregion

                    #region Limit Hybrid size enable and limit
                    try
                    {
                        // HybridHasLimit and LimitHybridSize are the deployment names for the
                        // size-limit switch and its GB value, with defaults off and 100.
                        _Configurations.LimitHybridBackupSize = doc.SelectSingleNode("Settings/HybridHasLimit").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.LimitHybridBackupSize = false;
                    }
                    try
                    {
                        _Configurations.HybridSizeinGB = int.Parse(doc.SelectSingleNode("Settings/LimitHybridSize").InnerText);
                    }
                    catch
                    {
                        _Configurations.HybridSizeinGB = 100;
                    }
                    #endregion
                    #endregion

                    #region Start Delay
                    try
                    {
                        // Start delay defaults to 5 minutes.
                        _Configurations.DelayStartMinutes = int.Parse(doc.SelectSingleNode("Settings/DelayStartMinutes").InnerText);
                    }
                    catch
                    {
                        _Configurations.DelayStartMinutes = 5;
                    }
                    #endregion

                    #region Enable RAW Processing
                    try
                    {
                        // RAW processing defaults to on.
                        _Configurations.EnableRAWProcessing = doc.SelectSingleNode("Settings/EnableRAWProcessing").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.EnableRAWProcessing = true;
                    }
                    #endregion

                    #region File Scan Interval
                    try
                    {
                        // This is the only branch that rejects non-positive scan intervals: "0" or
                        // "-10" becomes 1440, as does unparsable text.
                        _Configurations.FullScanInterval = int.Parse(doc.SelectSingleNode("Settings/FullScanInterval").InnerText);
                        if (_Configurations.FullScanInterval <= 0)
                            _Configurations.FullScanInterval = 1440;
                    }
                    catch
                    {
                        _Configurations.FullScanInterval = 1440;
                    }
                    #endregion

                    #region Max Size of thumb image
                    try
                    {
                        // A stored 0 is replaced with the default, and negative text fails
                        // ulong.Parse and takes the same default.
                        _Configurations.thumbSizeBytes = ulong.Parse(doc.SelectSingleNode("Settings/MaxImgSize").InnerText);
                        if (_Configurations.thumbSizeBytes == 0)
                            _Configurations.thumbSizeBytes = 40 * 1024 * 1024; // by default the maximum file processing limit was 40 mb    

                    }
                    catch
                    {
                        _Configurations.thumbSizeBytes = 40 * 1024 * 1024;
                    }
                    #endregion

                    #region Get service domain from the xml and force it's protocol to otherone defined in .EnableSSL
                    try
                    {
                        // The deployment XML does not supply service URLs; the URLs already in
                        // memory are rewritten to match the EnableSSL read above. Any exception,
                        // such as from a null URL, is swallowed and both URLs are left as they
                        // were.
                        _Configurations.OnlineServiceURL = (_Configurations.EnableSSL)
                            ? (_Configurations.OnlineServiceURL.Replace("http://", "https://"))
                            : (_Configurations.OnlineServiceURL.Replace("https://", "http://"));

                        _Configurations.ExceptionsLogServiceURL = (_Configurations.EnableSSL)
                            ? (_Configurations.ExceptionsLogServiceURL.Replace("http://", "https://"))
                            : (_Configurations.ExceptionsLogServiceURL.Replace("https://", "http://"));
                    }
                    catch (Exception)
                    {
                    }
                    #endregion

                    #region Brand Upgrade Link
                    try
                    {
                        // Brand upgrade link defaults to empty.
                        _Configurations.BrandUpgradeLink = doc.SelectSingleNode("Settings/BrandUpgradeLink").InnerText;
                    }
                    catch (Exception)
                    {
                        _Configurations.BrandUpgradeLink = string.Empty;
                    }
                    #endregion

                    #region Exclude Empty Folders
                    try
                    {
                        // Empty folders are included by default.
                        _Configurations.ExcludeEmptyFolders = doc.SelectSingleNode("Settings/ExcludeEmptyFolders").InnerText != "0";
                    }
                    catch
                    {
                        _Configurations.ExcludeEmptyFolders = false;
                    }
                    #endregion                    

                    #region Password protection enabled
                    try
                    {
                        if (_Configurations.EnbaleHybridBackup)
                        {
                            // An empty element is handled as "0", so protection stays off; only
                            // non-empty text other than "0" turns it on, and only while hybrid
                            // backup is enabled. A missing element throws and also gives false.
                            _Configurations.EnabledHybridPasswordProtection = (string.IsNullOrEmpty(doc.SelectSingleNode("Settings/EnabledHybridPasswordProtection").InnerText) ? "0" : doc.SelectSingleNode("Settings/EnabledHybridPasswordProtection").InnerText) != "0";
                        }
                        else
                        {
                            _Configurations.EnabledHybridPasswordProtection = false;
                        }
                    }
                    catch
                    {
                        _Configurations.EnabledHybridPasswordProtection = false;                        
                    }
                    #endregion

                    #region Hybyrid password protection username
                    try
                    {
                        if (_Configurations.EnbaleHybridBackup)
                        {
                            // The username is taken only while hybrid backup is on, and is empty
                            // otherwise or when missing.
                            _Configurations.HybridPasswordProtectionUserName = doc.SelectSingleNode("Settings/HybridPasswordProtectionUserName").InnerText;
                        }
                        else
                        {
                            _Configurations.HybridPasswordProtectionUserName = string.Empty;
                        }
                    }
                    catch
                    {
                        _Configurations.HybridPasswordProtectionUserName = string.Empty;
                    }
                    #endregion

                    #region Hybyrid password protection password
                    try
                    {
                        if (_Configurations.EnbaleHybridBackup)
                        {
                            // A non-empty password is taken to be RSA-encrypted Base64 text and is
                            // decrypted below; an empty one is stored as empty.
                            string password = doc.SelectSingleNode("Settings/HybridPasswordProtectionPassword").InnerText;

                            if (!string.IsNullOrEmpty(password))
                            {
                                string decryptionKey = string.Empty;
                                try
                                {
                                    // The RSA key XML comes from the DPK file in the base
                                    // directory, read through LoadSecureFile with the instance's
                                    // _DK key. The return value is not checked; an empty key
                                    // string is what signals failure.
                                    LoadSecureFile(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, DPK),
                                                    GetInstance()._DK, ref decryptionKey);
                                }
                                catch (Exception exDK)
                                {
                                    throw new Exception("Failed reading DPK", exDK);
                                }

                                // A missing key throws, and the outer catch of this region leaves
                                // the password empty rather than aborting the load.
                                if (string.IsNullOrEmpty(decryptionKey))
                                {
                                    throw new Exception("Failed reading DPK. Key is null or empty");
                                }


                                try
                                {
                                    RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                                    // FromXmlString loads the private key; Decrypt with fOAEP
                                    // false uses PKCS#1 v1.5 padding, so the deployment must have
                                    // encrypted with the same padding. The decrypted bytes are
                                    // read as UTF-8.
                                    rsa.FromXmlString(decryptionKey);
                                    byte[] encryptedText = Convert.FromBase64String(password);
                                    byte[] decryptedText = rsa.Decrypt(encryptedText, false);
                                    string decryptedString = Encoding.UTF8.GetString(decryptedText);
                                    if (string.IsNullOrEmpty(decryptedString))
                                    {
                                        throw new Exception("Failed reading DPK DX or its simply empty");
                                    }
                                    password = decryptedString;
                                }
                                catch (Exception exDX)
                                {
                                    // Any decryption error, including bad Base64 and a key
                                    // mismatch, is wrapped and rethrown, ending in the catch below
                                    // with an empty password.
                                    throw new Exception("Failed reading DPK DX" , exDX);
                                }
                            }
                            // The password is kept in memory in decrypted form, ready for
                            // SaveHybridPasswordProtectionFile at the end of this branch.
                            _Configurations.HybridPasswordProtectionPassword = password;
                        }
                        else
                        {
                            _Configurations.HybridPasswordProtectionPassword = string.Empty;
                        }
                    }
                    catch
                    {
                        // Any failure above clears the password while leaving the protection flag
                        // and username as they were set.
                        _Configurations.HybridPasswordProtectionPassword = string.Empty;
                    }
                    #endregion

                    #region Disable remaining options if passcode enabled                    
                    // Runs only when a passcode is enabled and GetSHA produced a non-empty value.
                    // Add-files and sharing then follow EnableContextMenu, and exit, pause,
                    // remove, run-now and uninstall are turned on regardless of what the
                    // deployment said.
                    if (_Configurations.EnablePassCode && !string.IsNullOrEmpty(_Configurations.PassCode))
                    {
                        _Configurations.EnableAddFiles = _Configurations.EnableContextMenu;
                        _Configurations.EnableSharing = _Configurations.EnableContextMenu;
                        _Configurations.EnableAppExit = true;
                        _Configurations.EnablePause = true;
                        _Configurations.EnableRemoveFiles = true;
                        _Configurations.EnableRunBackupNow = true;
                        _Configurations.EnableUninstall = true;
                    }
                    #endregion
                    #endregion

                    #region Save All Values in the Class
                    // Saved only after every field, including the lock-down changes, has its final
                    // value.
                    SaveConfig();
                    #endregion
                    #region Save Hybzrid Password Protection config
                    // Written after SaveConfig so the file reflects the hybrid credentials decided
                    // above; errors here are not caught locally and reach the outer catch.
                    SaveHybridPasswordProtectionFile();
                    #endregion
                }
                #endregion
                #region Update Mutlidevice id
                // UpdatePaths is called only for a non-empty CacheFolder, which after the features
                // branch never happens.
                if(!string.IsNullOrEmpty(_Configurations.CacheFolder))
                {
                    UpdatePaths();
                }
                #endregion


                // True is returned once the chosen branch has saved and the optional path update
                // has run.
                return true;
            }
            #region Catch Exception while loading stuff
            catch (Exception e)
            {
                // Any exception that escaped the branches is logged with its details before
                // deciding what to do next.
                WriteLogException("Exception loading config.xml... " , e);
                // The retry passes an empty XML with bResetSettings true, so it always takes the
                // features branch. If the retry fails too, its own catch sees bResetSettings set
                // and returns false, so recursion is at most one level deep.
                if (!bResetSettings) return LoadConfigXML("", false, true, false);
                // Returns false when a reset load itself failed; any fields assigned before the
                // failure stay changed in memory.
                return false;
            }
            #endregion
            #endregion
        }
        #endregion

    }
}
