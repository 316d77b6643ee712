/*
 * Reads and writes small XML settings files and answers feature questions for the shared Settings
 * instance. CES settings and activation state go through LoadSecureFile and SaveSecureFile with
 * _MK, under _cesSettingsLock and _machineInfoLock. The hybrid and archive dates use plain SaveXml
 * and XmlDocument.Load instead. Most feature checks read one AppConfig or BlockLevel key through
 * GetValue with SettingsType.FeaturesSetting, compare it with a fixed string, and fall back to a
 * default when the read or cast throws. The server-mode part locates machine-wide files under
 * CommonApplicationData, trying the generic company and product folders first. It also decides
 * once whether the logged-on Windows user matches the user stored in the server config, and caches
 * that answer.
 */
using System.IO;
using System;
using Xceed.Zip;
using ZetaLongPaths;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dalvonia
{
    public sealed partial class Settings
    {
        #region Members


        #endregion

        #region Methods

        #region Main Methods

        /// <summary>
        /// Serializes the four CES fields as child elements of a Config root and writes them in one
        /// SaveSecureFile call. Booleans are written through ToString, giving "True" or "False",
        /// which LoadCESSettings accepts because it compares case-insensitively. A failed save is
        /// logged, not thrown. Exceptions, such as a null CESDrive or CESPass reaching ToString,
        /// are caught and logged as well, so callers get no signal of failure.
        /// </summary>
        public void SaveCESSettings()
        {
            // Holding _cesSettingsLock keeps a save from interleaving with LoadCESSettings, which
            // takes the same lock while it changes _DalvoniaCESConfig.
            lock (_cesSettingsLock)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode node = doc.CreateElement("Config");

                    XmlElement nodechild = doc.CreateElement("CESConfigured");
                    nodechild.InnerText = _DalvoniaCESConfig.CESConfigured.ToString();
                    node.AppendChild(nodechild);

                    nodechild = doc.CreateElement("CESEnabled");
                    nodechild.InnerText = _DalvoniaCESConfig.CESEnabled.ToString();
                    node.AppendChild(nodechild);

                    nodechild = doc.CreateElement("CESDrive");
                    nodechild.InnerText = _DalvoniaCESConfig.CESDrive.ToString();
                    node.AppendChild(nodechild);

                    // The password is stored as element text like the other fields; the document
                    // as a whole is handed to SaveSecureFile with _MK.
                    nodechild = doc.CreateElement("CESPass");
                    nodechild.InnerText = _DalvoniaCESConfig.CESPass.ToString();
                    node.AppendChild(nodechild);

                    // The Config element becomes the document root only after its children are
                    // added, so InnerXml holds one root with four children in the order
                    // Configured, Enabled, Drive, Pass.
                    doc.AppendChild(node);
                    // A false return is logged here on its own; exceptions are logged with details
                    // by the catch below.
                    if (!SaveSecureFile(_DalvoniaPaths.CESConfigPath, _MK, doc.InnerXml))
                        WriteLog("Failed to save CES config file");
                }
                catch (Exception exp)
                {
                    WriteLogException("Failed saving CES settings", exp);
                }
            }

        }

        /// <summary>
        /// Restores _DalvoniaCESConfig from the CES config file, resetting all four fields to empty
        /// or false when the file is missing, unreadable, empty or not valid XML. Each field is
        /// read in its own try block, so one bad element does not stop the others, but a missing
        /// CESDrive or CESPass element clears all four. Because the blocks run in order, a missing
        /// drive with a present password leaves only the password set: the drive block clears
        /// everything, then the CESPass block assigns the password.
        /// </summary>
        public void LoadCESSettings()
        {
            lock (_cesSettingsLock)
            {
                // A missing file is not an error; it falls through to the reset branch at the
                // bottom.
                if (ZlpIOHelper.FileExists(_DalvoniaPaths.CESConfigPath))
                {
                    XmlDocument tempXML = new XmlDocument();
                    try
                    {

                        string xmlstring = string.Empty;
                        lock (_cesSettingsLock)
                        {
                            // Failure is detected from the result string: an empty string raises
                            // below and lands in the outer catch, which resets every field.
                            LoadSecureFile(_DalvoniaPaths.CESConfigPath, _MK, ref xmlstring);
                        }
                        if (string.IsNullOrEmpty(xmlstring))
                        {
                            throw new Exception("Failed to load temp credential file");
                        }
                        // LoadXml throws on malformed text, which the outer catch also turns into
                        // a full reset.
                        tempXML.LoadXml(xmlstring);


                        try
                        {
                            // Only "true" in any letter case sets CESConfigured; other text such
                            // as "1" or "yes" leaves it false, as does a missing element.
                            XmlNode child = tempXML.SelectSingleNode("Config/CESConfigured");
                            if (child != null)
                                _DalvoniaCESConfig.CESConfigured = (string.Compare(child.InnerText, "true", true) == 0 ? true : false);
                            else
                            {
                                _DalvoniaCESConfig.CESConfigured = false;
                            }
                        }
                        catch (Exception exp)
                        {
                            _DalvoniaCESConfig.CESConfigured = false;
                        }
                        try
                        {
                            // Parsed the same way as CESConfigured, so a missing or non-"true"
                            // value disables CES without touching the other fields.
                            XmlNode child = tempXML.SelectSingleNode("Config/CESEnabled");
                            if (child != null)
                                _DalvoniaCESConfig.CESEnabled = (string.Compare(child.InnerText, "true", true) == 0 ? true : false);
                            else
                            {
                                _DalvoniaCESConfig.CESEnabled = false;
                            }
                        }
                        catch (Exception exp)
                        {
                            _DalvoniaCESConfig.CESEnabled = false;
                        }
                        try
                        {
                            // The drive is copied verbatim; an empty element yields an empty
                            // string, which is not treated as missing.
                            XmlNode child = tempXML.SelectSingleNode("Config/CESDrive");
                            if (child != null)
                                _DalvoniaCESConfig.CESDrive = child.InnerText;
                            else
                            {
                                // Throwing here routes a missing element into the catch below, so
                                // the whole config is reset and CES is marked unconfigured.
                                throw new Exception("invalid drive value in xml");
                            }
                        }
                        catch (Exception exp)
                        {
                            _DalvoniaCESConfig.CESDrive = string.Empty;
                            _DalvoniaCESConfig.CESPass = string.Empty;
                            _DalvoniaCESConfig.CESConfigured = false;
                            _DalvoniaCESConfig.CESEnabled = false;
                        }
                        try
                        {
                            XmlNode child = tempXML.SelectSingleNode("Config/CESPass");
                            if (child != null)
                                _DalvoniaCESConfig.CESPass = child.InnerText;
                            else
                            {
                                // Because this block runs last, a missing password also clears a
                                // drive that was just loaded, leaving nothing configured.
                                throw new Exception("invalid password value in xml");
                            }
                        }
                        catch (Exception exp)
                        {
                            _DalvoniaCESConfig.CESDrive = string.Empty;
                            _DalvoniaCESConfig.CESPass = string.Empty;
                            _DalvoniaCESConfig.CESConfigured = false;
                            _DalvoniaCESConfig.CESEnabled = false;
                        }
                    }
                    catch (Exception exp)
                    {
                        // Catches failures that happen before field parsing: an empty load result
                        // or malformed XML.
                        _DalvoniaCESConfig.CESDrive = string.Empty;
                        _DalvoniaCESConfig.CESPass = string.Empty;
                        _DalvoniaCESConfig.CESConfigured = false;
                        _DalvoniaCESConfig.CESEnabled = false;
                    }
                }
                else
                {
                    _DalvoniaCESConfig.CESDrive = string.Empty;
                    _DalvoniaCESConfig.CESPass = string.Empty;
                    _DalvoniaCESConfig.CESConfigured = false;
                    _DalvoniaCESConfig.CESEnabled = false;
                }
            }
        }


        /// <summary>
        /// Stores hybridConfig.lastPurgeDate as a Windows file time integer under
        /// Config/LastPurgeDate via SaveXml. ToFileTime converts to UTC and throws for dates before
        /// the file-time epoch, which includes the DateTime.MinValue that LoadHybridConfig assigns
        /// as its fallback. The empty catch swallows that and any SaveXml error, so in those cases
        /// nothing is written and nothing is reported.
        /// </summary>
        public void SaveHybridConfig()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement node = doc.CreateElement("Config");

                XmlElement nodechild = doc.CreateElement("LastPurgeDate");
                // The value is a 64-bit count of 100-nanosecond intervals in UTC, written as
                // decimal text; LoadHybridConfig turns it back with FromFileTime, which yields
                // local time.
                nodechild.InnerText = this.hybridConfig.lastPurgeDate.ToFileTime().ToString();
                node.AppendChild(nodechild);

                doc.AppendChild(node);

                // SaveXml gets the finished document and target path; no lock guards this file,
                // unlike the CES file.
                SaveXml(doc, _DalvoniaPaths.HybridConfigFile);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the purge date back. lastPurgeDate stays at DateTime.MinValue when the file is
        /// absent, cannot be parsed, lacks the element, or holds a value that Convert.ToInt64 or
        /// FromFileTime rejects. MinValue is the single fallback for every failure path.
        /// </summary>
        public void LoadHybridConfig()
        {
            if (ZlpIOHelper.FileExists(_DalvoniaPaths.HybridConfigFile))
            {
                try
                {
                    XmlDocument tempXML = new XmlDocument();
                    // Unlike the CES file, this one is read as plain XML straight from disk, with
                    // no secure-load step.
                    tempXML.Load(_DalvoniaPaths.HybridConfigFile);
                    try
                    {
                        // Convert.ToInt64 throws on non-numeric text and FromFileTime throws on
                        // negative values; both land in the inner catch.
                        XmlNode child = tempXML.SelectSingleNode("Config/LastPurgeDate");
                        if (child != null)
                            this.hybridConfig.lastPurgeDate = DateTime.FromFileTime(Convert.ToInt64(child.InnerText));
                        else
                        {
                            this.hybridConfig.lastPurgeDate = DateTime.MinValue;
                        }
                    }
                    catch (Exception)
                    {
                        this.hybridConfig.lastPurgeDate = DateTime.MinValue;
                    }
                }
                catch (Exception)
                {
                    this.hybridConfig.lastPurgeDate = DateTime.MinValue;
                }
            }
            else
            {
                this.hybridConfig.lastPurgeDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Same scheme as SaveHybridConfig, here for archiveConfig.lastArchiveUploadDate under
        /// Config/LastArchiveDate, with the same silent skip when the date cannot be converted or
        /// saving fails.
        /// </summary>
        public void SaveArchiveConfig()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement node = doc.CreateElement("Config");

                XmlElement nodechild = doc.CreateElement("LastArchiveDate");
                nodechild.InnerText = this.archiveConfig.lastArchiveUploadDate.ToFileTime().ToString();
                node.AppendChild(nodechild);

                doc.AppendChild(node);

                SaveXml(doc, _DalvoniaPaths.ArchiveConfigFile);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mirror of LoadHybridConfig for the archive upload date; every failure path sets
        /// lastArchiveUploadDate to DateTime.MinValue.
        /// </summary>
        public void LoadArchiveConfig()
        {
            if (ZlpIOHelper.FileExists(_DalvoniaPaths.ArchiveConfigFile))
            {
                try
                {
                    XmlDocument tempXML = new XmlDocument();
                    // XmlDocument.Load throws if the file is malformed or vanished after the
                    // existence check, sending control to the outer catch.
                    tempXML.Load(_DalvoniaPaths.ArchiveConfigFile);
                    try
                    {
                        XmlNode child = tempXML.SelectSingleNode("Config/LastArchiveDate");
                        if (child != null)
                            this.archiveConfig.lastArchiveUploadDate = DateTime.FromFileTime(Convert.ToInt64(child.InnerText));
                        else
                        {
                            this.archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
                        }
                    }
                    catch (Exception)
                    {
                        this.archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
                    }
                }
                catch (Exception)
                {
                    this.archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
                }
            }
            else
            {
                this.archiveConfig.lastArchiveUploadDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Sets _State from the machine info file, or from the temp credentials file when machine
        /// info is absent, and to NotActivated when neither exists. The State element holds the
        /// integer value of ActivationState. Any failure is swallowed and leaves _State as it was:
        /// an empty load, bad XML, a missing State element causing a null dereference, or a
        /// non-integer value.
        /// </summary>
        public void LoadState()
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                if (ZlpIOHelper.FileExists(_DalvoniaPaths.MachineInfoPath))
                {
                    // Once the final machine info file exists, a leftover temp credentials file is
                    // deleted; a failed delete is ignored so the state still loads.
                    if (ZlpIOHelper.FileExists(this._DalvoniaPaths.TempCredentialsPath))
                    {
                        try
                        {
                            ZlpIOHelper.DeleteFile(this._DalvoniaPaths.TempCredentialsPath);
                        }
                        catch (System.Exception ex)
                        {
                        }
                    }
                    string xmlstring = string.Empty;
                    lock (_machineInfoLock)
                    {
                        // The secure read runs under _machineInfoLock so it does not overlap a
                        // SetState write to the same files.
                        LoadSecureFile(_DalvoniaPaths.MachineInfoPath, _MK, ref xmlstring);
                    }
                    if (string.IsNullOrEmpty(xmlstring))
                    {
                        throw new Exception("Failed to load credential file");
                    }

                    doc.LoadXml(xmlstring);
                    // Convert.ToInt32 accepts any integer, and the cast to ActivationState does
                    // not check that it names a defined member.
                    _State = (ActivationState)(System.Convert.ToInt32(doc.SelectSingleNode("MachineInfo/State").InnerText));
                }
                else if (ZlpIOHelper.FileExists(this._DalvoniaPaths.TempCredentialsPath))
                {
                    // Reached only when machine info is absent; the temp file uses the same
                    // MachineInfo/State layout and the same key.
                    string xmlstring = string.Empty;
                    lock (_machineInfoLock)
                    {
                        LoadSecureFile(this._DalvoniaPaths.TempCredentialsPath, _MK, ref xmlstring);
                    }
                    if (string.IsNullOrEmpty(xmlstring))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    doc.LoadXml(xmlstring);
                    _State = (ActivationState)(System.Convert.ToInt32(doc.SelectSingleNode("MachineInfo/State").InnerText));
                }
                else
                {
                    this._State = ActivationState.NotActivated;
                }
            }
            catch (System.Exception exp)
            {
            }
        }

        //---------------------------------------------
        // Function: SetState() 
        // Returns:  bool 
        // Parameters: ActivationState state.. the new state to set
        // Description: sets the state to the new given state, if new state is given as Fully Activated, it saves the temp credentials as the machine info file and deletes the temp file.
        //----------------------------------------------
        public bool SetState(ActivationState state)
        {
            // Writes the new state into the stored MachineInfo XML before updating _State, so
            // _State changes only after the file write succeeded. Any exception returns false and
            // leaves _State untouched.
            lock (_machineInfoLock)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // For FullyActivated, the source is the machine info file if present,
                    // otherwise the temp file, and the result is saved as machine info.
                    if (state == ActivationState.FullyActivated)
                    {
                        string xmlstring = string.Empty;
                        // Loading the existing XML first keeps its other elements; only the State
                        // text is rewritten.
                        if (ZlpIOHelper.FileExists(_DalvoniaPaths.MachineInfoPath))
                        {
                            lock (_machineInfoLock)
                            {
                                LoadSecureFile(_DalvoniaPaths.MachineInfoPath, _MK, ref xmlstring);
                            }
                            if (string.IsNullOrEmpty(xmlstring))
                            {
                                throw new Exception("Failed to load temp credential file");
                            }
                            doc.LoadXml(xmlstring);
                            // A missing State element makes SelectSingleNode return null and this
                            // assignment throw, which returns false. The reads below throw the
                            // same way if AccountEmail, AccountPassWord or MachineGUID is missing,
                            // so all three must exist for the call to succeed.
                            doc.SelectSingleNode("MachineInfo/State").InnerText = Convert.ToInt32(state).ToString();
                            string strUserEmail = doc.SelectSingleNode("MachineInfo/AccountEmail").InnerText;
                            string strUserPass = doc.SelectSingleNode("MachineInfo/AccountPassWord").InnerText;
                            string strMachineGUID = doc.SelectSingleNode("MachineInfo/MachineGUID").InnerText;
                        }
                        else
                        {
                            if (ZlpIOHelper.FileExists(_DalvoniaPaths.TempCredentialsPath))
                            {
                                lock (_machineInfoLock)
                                {
                                    LoadSecureFile(_DalvoniaPaths.TempCredentialsPath, _MK, ref xmlstring);
                                }
                                if (string.IsNullOrEmpty(xmlstring))
                                {
                                    throw new Exception("Failed to load temp credential file");
                                }
                                doc.LoadXml(xmlstring);
                                doc.SelectSingleNode("MachineInfo/State").InnerText = Convert.ToInt32(state).ToString();

                                string strUserEmail = doc.SelectSingleNode("MachineInfo/AccountEmail").InnerText;
                                string strUserPass = doc.SelectSingleNode("MachineInfo/AccountPassWord").InnerText;
                                string strMachineGUID = doc.SelectSingleNode("MachineInfo/MachineGUID").InnerText;
                            }
                        }

                        // The temp file is removed only after the machine info save succeeds, so a
                        // failed save leaves the temp credentials in place where LoadState can
                        // still read them.
                        if (!SaveSecureFile(_DalvoniaPaths.MachineInfoPath, _MK, doc.InnerXml))
                        {
                            throw new Exception("Failed to save credential file");
                        }
                        // A failed delete is ignored; LoadState deletes the leftover temp file
                        // later whenever machine info exists.
                        if (ZlpIOHelper.FileExists(this._DalvoniaPaths.TempCredentialsPath))
                        {
                            try
                            {
                                ZlpIOHelper.DeleteFile(this._DalvoniaPaths.TempCredentialsPath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        // Any state other than FullyActivated is written only to the temp file,
                        // which must already exist; with no temp file the call fails even if
                        // machine info is present.
                        if (ZlpIOHelper.FileExists(_DalvoniaPaths.TempCredentialsPath))
                        {
                            string xmlstring = string.Empty;
                            lock (_machineInfoLock)
                            {
                                LoadSecureFile(_DalvoniaPaths.TempCredentialsPath, _MK, ref xmlstring);
                            }
                            if (string.IsNullOrEmpty(xmlstring))
                            {
                                throw new Exception("Failed to load temp credential file");
                            }
                            doc.LoadXml(xmlstring);
                            // Other elements of the temp file are kept; only the State text
                            // changes before the file is saved back in place.
                            doc.SelectSingleNode("MachineInfo/State").InnerText = Convert.ToInt32(state).ToString();
                            if (!SaveSecureFile(_DalvoniaPaths.TempCredentialsPath, _MK, doc.InnerXml))
                            {
                                throw new Exception("Failed to save credential file");
                            }
                        }
                        else
                        {
                            throw new Exception("No Machine info file found, Temp or Final");
                        }
                    }
                    this._State = state;
                }
                catch (System.Exception exp)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Hashes the ASCII bytes of text with SHA-256 and returns the digest as Base64. Characters
        /// outside ASCII are encoded as '?', so strings that differ only in such characters give
        /// the same hash. The 32-byte digest becomes a 44-character Base64 string ending in one
        /// '='. A null text makes GetBytes throw, and the exception reaches the caller.
        /// </summary>
        static public string GetSHA(string text)
        {
            try
            {
                // Create a SHA256 you could also use SHA1 or SHA512
                SHA256 mySHA256 = SHA256.Create();

                byte[] hashValue = mySHA256.ComputeHash(ASCIIEncoding.ASCII.GetBytes(text));

                return Convert.ToBase64String(hashValue);
            }
            catch (System.Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Builds the path of a file named ServerRun inside the job folder; nothing is checked on
        /// disk.
        /// </summary>
        public string GetServerRunFile()
        {
            return ZlpPathHelper.Combine(_DalvoniaPaths.JobFolder, "ServerRun");
        }
        /// <summary>
        /// Reads EnableServerMode, caches the answer in _bServerMode and marks the check done
        /// through _bServerModeCheckInit. Any value other than the exact string "0" counts as
        /// enabled, so "1", "false" or a null result all turn server mode on. There is no exception
        /// handling here: a non-string value makes the cast throw to the caller.
        /// </summary>
        public bool IsServerMode()
        {
            _bServerModeCheckInit = true;
            string result;
            result = (string)GetValue("AppConfig:EnableServerMode", SettingsType.FeaturesSetting);

            bool bSettingEnabled = result != "0";

            if (bSettingEnabled)
            {
                _bServerMode = true;
                return true;
            }
            else
            {
                _bServerMode = false;
                return false;
            }
        }


        /// <summary>
        /// Like most checks below, the flag is on only for the exact string "1". A missing,
        /// different or non-string value, or an exception from GetValue, gives false.
        /// </summary>
        public bool IsSystemBackup()
        {
            try
            {
                bool backupSystem = ((string)GetValue("AppConfig:SystemBackup", SettingsType.FeaturesSetting) == "1");
                return backupSystem;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// The key is read exactly as "AppConfig:ADMOnitor"; the same "1"-only rule applies.
        /// </summary>
        public bool IsADMonitor()
        {
            try
            {
                bool ADMOnitor = ((string)GetValue("AppConfig:ADMOnitor", SettingsType.FeaturesSetting) == "1");
                return ADMOnitor;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Checks for the sync executable on disk rather than a setting; the path comes from the
        /// instance returned by GetInstance(), not from this object.
        /// </summary>
        public bool IsSyncInstalled()
        {
            try
            {
                return ZlpIOHelper.FileExists(GetInstance()._DalvoniaPaths.SyncedExecPath);
            }
            catch { }

            return false;
        }
        /// <summary>
        /// Also consulted by IsShowColdForIntelli and IsShowHotForIntelli to decide storage
        /// visibility.
        /// </summary>
        public bool IsIntelli()
        {
            try
            {
                bool intelli = ((string)GetValue("AppConfig:IntelligentArchive", SettingsType.FeaturesSetting) == "1");
                return intelli;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Compares ProductName case-sensitively with "PolarBackup"; any other spelling or case
        /// returns false.
        /// </summary>
        public bool IsPolar()
        {
            try
            {
                return (string)GetValue("AppConfig:ProductName", SettingsType.FeaturesSetting) == "PolarBackup";
            }
            catch { }
            return false;
        }

        public bool IsCMDisabled()
        {
            try
            {
                return (string)GetValue("AppConfig:DisableContextMenu", SettingsType.FeaturesSetting) == "1";
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Inverted sense: markers count as disabled only when AllowBackupMarkers is exactly "0"; a
        /// missing value or any error leaves them enabled.
        /// </summary>
        public bool IsMarkersDisabled()
        {
            try
            {
                return (string)GetValue("AppConfig:AllowBackupMarkers", SettingsType.FeaturesSetting) == "0";
            }
            catch { }
            return false;
        }

        public bool SyncEnabled()
        {
            try
            {
                return (string)GetValue("AppConfig:SyncEnabled", SettingsType.FeaturesSetting) == "1";
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Returns the raw setting text without parsing; a null from GetValue passes through, and
        /// only an exception maps to an empty string. Frequency and SyncURL follow the same rule.
        /// </summary>
        public string Port()
        {
            try
            {
                return (string)GetValue("AppConfig:Port", SettingsType.FeaturesSetting);
            }
            catch { }
            return string.Empty;
        }
        public string Frequency()
        {
            try
            {
                return (string)GetValue("AppConfig:Frequency", SettingsType.FeaturesSetting);
            }
            catch { }
            return string.Empty;
        }
        public string SyncURL()
        {
            try
            {
                return (string)GetValue("AppConfig:SyncURL", SettingsType.FeaturesSetting);
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// True only when the IsZenmevio key is exactly "1".
        /// </summary>
        public bool IsGenie9Brand()
        {
            try
            {
                return (string)GetValue("AppConfig:IsZenmevio", SettingsType.FeaturesSetting) == "1";
            }
            catch { }
            return false;
        }
        public bool EnableSQLBackup()
        {
            try
            {
                return (string)GetValue("AppConfig:EnableSQLBackup", SettingsType.FeaturesSetting) == "1";
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Defaults the other way: errors return true. A readable value returns true only when
        /// ForceSSL is exactly "0", so "1" or any other text forces SSL.
        /// </summary>
        public bool EnableUnsecureBackup()
        {
            try
            {
                return (string)GetValue("AppConfig:ForceSSL", SettingsType.FeaturesSetting) == "0";
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Returns minutes. A missing (null) value makes long.Parse throw, as does non-numeric
        /// text, and both fall back to 24 × 60 = 1440. A parsed value is returned unchanged,
        /// including zero or negatives.
        /// </summary>
        public long GetDeploymentEmailCheckInterval()
        {
            try
            {
                return (long.Parse((string)GetValue("AppConfig:DeploymentEmailCheckIntervalMins", SettingsType.FeaturesSetting)));
            }
            catch { }

            return 24 * 60; // 24 hours.....(in minutes)
        }




        /// <summary>
        /// Same "1"-only rule, with the false fallback placed inside the catch.
        /// </summary>
        public bool AllowSocialLogin()
        {
            try
            {
                return (string)GetValue("AppConfig:AllowSocialLogin", SettingsType.FeaturesSetting) == "1";
            }
            catch (Exception)
            {
                return false;
            }


        }

        // Checks if the current version allows BL-type backup sets (blSets) for the given machine
        public bool IsBlockLevelBackupSetsEnabled()
        {
            try
            {
                return (string)GetValue("BlockLevel:EnableBLBackupSets", SettingsType.FeaturesSetting) == "1";
            }
            catch { }

            return false;
        }

        // Gets the number of days for which a blSet is enabled after the last successful blSet backup.
        public int GetBLBackupSetPeriod()
        {
            // A missing or non-numeric value makes int.Parse throw, and the method then returns
            // int.MaxValue, the largest possible period in days.
            try
            {
                return (int.Parse((string)GetValue("BlockLevel:BLBackupSetsPeriodDays", SettingsType.FeaturesSetting)));
            }
            catch { }
            return int.MaxValue;
        }

        public bool IsReseller()
        {
            try
            {
                return (string)GetValue("AppConfig:IsReseller", SettingsType.FeaturesSetting) == "1";
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Decides whether cold storage is shown, using the plan and the cold-storage totals in
        /// _OnlineSettings. For an intelligent-archive BlackPearl plan with no account cold storage
        /// it returns false. Because &amp;&amp; binds tighter than ||, the second test reads
        /// (intelli and single user) or single machine, so TotalColdStorageMachine == 1 hides it
        /// even when IsIntelli is false. Remaining cases show it only when TotalColdStorageAccount
        /// is non-zero. Example: intelli off, user 1, machine 2, account 5 gives true.
        /// </summary>
        public bool IsShowColdForIntelli()
        {
            try
            {
                if (IsIntelli() && this._OnlineSettings.planType == OnlineSettings.PlanType.BlackPearl)
                {
                    if (this._OnlineSettings.TotalColdStorageAccount == 0)
                        return false;
                }


                if (IsIntelli() &&
                      _OnlineSettings.TotalColdStorageUser == 1 //single user
                    || _OnlineSettings.TotalColdStorageMachine == 1)//single Machine
                {
                    return false;
                }

                return (_OnlineSettings.TotalColdStorageAccount != 0);//MultiUser
            }
            catch
            {
                return false;
            }


        }
        /// <summary>
        /// Same precedence: (intelli and TotalSpaceMachine == 1) or TotalSpaceUser == 1 returns
        /// false, so a single-user total hides it regardless of IsIntelli. Otherwise it is visible
        /// when TotalSpaceAccount is non-zero, and any exception is caught and returns false.
        /// </summary>
        public bool IsShowHotForIntelli()
        {
            try
            {
                if (IsIntelli() && this._OnlineSettings.TotalSpaceMachine == 1 || _OnlineSettings.TotalSpaceUser == 1)//(Machine or Single User)
                {
                    return false;
                }
                return (_OnlineSettings.TotalSpaceAccount != 0); //Multiuser
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Links are shown for unbranded builds, and for branded ones only when ShowAllLinks is
        /// "1".
        /// </summary>
        public bool IsShowLinkForBrand()
        {
            return this.ShowAllLinks() || !_brandingVars.IsBranded;
        }
        /// <summary>
        /// Needs both conditions: an unbranded build and ForceShowColdTab set to "1"; branding
        /// always hides the tab.
        /// </summary>
        public bool ShowColdStorageTab()
        {
            return (!_brandingVars.IsBranded && ForceShowColdTab());
        }
        public bool ForceShowColdTab()
        {
            try
            {
                return (string)GetValue("AppConfig:ForceShowColdTab", SettingsType.FeaturesSetting) == "1";
            }
            catch { }

            return false;
        }
        public bool ShowAllLinks()
        {
            try
            {
                return (string)GetValue("AppConfig:ShowAllLinks", SettingsType.FeaturesSetting) == "1";
            }
            catch { }

            return false;
        }


        #endregion

        #region Server Mode Methods
        public bool IsServerActCodeOptional()
        {
            try
            {
                return (string)GetValue("AppConfig:OptionalSrvActCode", SettingsType.FeaturesSetting) == "1";
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for a null string, so a missing value yields 0. Non-numeric or
        /// out-of-range text throws and yields -1.
        /// </summary>
        public int GetMinutesBeforeForcingUpdate()
        {
            try
            {
                return Convert.ToInt32((string)GetValue("AppConfig:MinsToForceUpdate", SettingsType.FeaturesSetting));
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// Runs InitServerCheck on the first call and then returns the cached
        /// _bLastServerAndSameUser. Later calls reuse the cached value for as long as _bServerInit
        /// stays set.
        /// </summary>
        public bool IsServerAndSameUser()
        {
            if (!_bServerInit)
            {
                InitServerCheck();
            }
            return _bLastServerAndSameUser;
        }

        /// <summary>
        /// Returns the text of the User element from the server config, read with _SK. It returns
        /// an empty string when the path or file is missing, the load fails or returns nothing, the
        /// XML is bad, or no User child exists. Only direct children of the root are scanned, and
        /// the last User element wins. Unlike InitServerCheck, the domain is not appended.
        /// </summary>
        public string GetServerInstallerName()
        {
            string retVal = string.Empty;
            string serverConfigPath = GetServerConfigPath();
            if (string.IsNullOrEmpty(serverConfigPath) || !ZlpIOHelper.FileExists(serverConfigPath))
            {
                return string.Empty;
            }

            string userStr = string.Empty;

            // When LoadSecureFile returns false the whole block is skipped and the final return
            // gives an empty string.
            if (LoadSecureFile(serverConfigPath, _SK, ref userStr))
            {

                if (string.IsNullOrEmpty(userStr))
                {
                    return string.Empty;
                }
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(userStr);
                    string user = string.Empty;
                    string domain = string.Empty;
                    var rootNode = xDoc.DocumentElement;
                    if (rootNode == null)
                    {
                        return string.Empty;
                    }
                    foreach (XmlNode node in rootNode.ChildNodes)
                    {
                        if (node.Name == "User")
                        {
                            user = node.InnerText;
                        }
                        else if (node.Name == "Domain")
                        {
                            domain = node.InnerText;
                        }
                    }

                    if (string.IsNullOrEmpty(user))
                    {
                        return string.Empty;
                    }

                    return user;
                }
                catch (Exception ex)
                {
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Computes _bLastServerAndSameUser once: true only when the user in the server config
        /// matches the current Windows user name, compared case-insensitively. _bServerInit is set
        /// first, so every early exit, including failures, still counts as initialized and
        /// IsServerAndSameUser will not retry. The configured user is qualified as user@domain when
        /// a Domain child exists. The current name is read with GetUserNameEx format 8, falling
        /// back to format 2 when that gives an empty string.
        /// </summary>
        private void InitServerCheck()
        {
            _bServerInit = true;
            string serverConfigPath = GetServerConfigPath();
            // A missing path or file is treated as "not the same user" rather than as an error.
            if (string.IsNullOrEmpty(serverConfigPath) || !ZlpIOHelper.FileExists(serverConfigPath))
            {
                _bLastServerAndSameUser = false;
                return;
            }

            string userStr = string.Empty;

            // The server config is read with _SK, while the activation and CES files here use _MK.
            if (LoadSecureFile(serverConfigPath, _SK, ref userStr))
            {

                if (string.IsNullOrEmpty(userStr))
                {
                    _bLastServerAndSameUser = false;
                    return;
                }

                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(userStr);
                    string user = string.Empty;
                    string domain = string.Empty;
                    var rootNode = xDoc.DocumentElement;
                    if (rootNode == null)
                    {
                        _bLastServerAndSameUser = false;
                        return;
                    }
                    foreach (XmlNode node in rootNode.ChildNodes)
                    {
                        if (node.Name == "User")
                        {
                            user = node.InnerText;
                        }
                        else if (node.Name == "Domain")
                        {
                            domain = node.InnerText;
                        }
                    }

                    if (string.IsNullOrEmpty(user))
                    {
                        _bLastServerAndSameUser = false;
                        return;
                    }

                    // Example: User "alice" with Domain "CORP" becomes "alice@CORP"; a user that
                    // already contains "@" or "/" is left as is.
                    if (!string.IsNullOrEmpty(domain))
                    {
                        if (!user.Contains("@") && !user.Contains("/"))
                        {
                            user = user + "@" + domain;
                        }
                    }


                    // The buffer holds 1024 characters, and userNameSize passes that capacity by
                    // reference for GetUserNameEx to read and update.
                    StringBuilder userName = new StringBuilder(1024);
                    uint userNameSize = (uint)userName.Capacity;
                    string userStr2 = string.Empty;

                    if (GetUserNameEx(8, userName, ref userNameSize) != 0)
                    {
                        //This supports AD
                        userStr2 = userName.ToString();

                        // Format 8 gave a name, so this comparison alone decides the result and
                        // format 2 is not tried.
                        if (!string.IsNullOrEmpty(userStr2))
                        {
                            if (string.Compare(user, userStr2, true) == 0)
                            {
                                _bLastServerAndSameUser = true;
                                return;
                            }
                            else
                            {
                                _bLastServerAndSameUser = false;
                                return;
                            }
                        }
                        else
                        {
                            //This fails from AD, but works from system
                            if (GetUserNameEx(2, userName, ref userNameSize) != 0)
                            {
                                // Format 8 gave an empty name, so format 2 is read instead. A name
                                // containing a backslash is split and rewritten to match the
                                // configured form. For example, "CORP\alice" becomes "alice@CORP"
                                // when the configured user contains "@", otherwise "alice". With
                                // more than one backslash, only the first two parts are used.
                                userStr2 = userName.ToString();
                                if (userStr2.Contains("\\"))
                                {
                                    var parts2 = userStr2.Split('\\');
                                    if (user.Contains("@"))
                                    {
                                        userStr2 = parts2[1] + "@" + parts2[0];
                                    }
                                    else
                                    {
                                        userStr2 = parts2[1];
                                    }
                                }
                                if (!string.IsNullOrEmpty(userStr2))
                                {
                                    if (string.Compare(user, userStr2, true) == 0)
                                    {
                                        _bLastServerAndSameUser = true;
                                        return;
                                    }
                                    else
                                    {
                                        _bLastServerAndSameUser = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    _bLastServerAndSameUser = false;
                                    return;
                                }
                            }
                            else
                            {
                                _bLastServerAndSameUser = false;
                                return;
                            }
                        }
                    }
                    else
                    {
                        // This branch repeats the logic above: non-empty buffer text is compared
                        // directly, otherwise format 2 is tried.
                        userStr2 = userName.ToString();
                        if (!string.IsNullOrEmpty(userStr2))
                        {
                            if (string.Compare(user, userStr2, true) == 0)
                            {
                                _bLastServerAndSameUser = true;
                                return;
                            }
                            else
                            {
                                _bLastServerAndSameUser = false;
                                return;
                            }
                        }
                        else
                        {
                            if (GetUserNameEx(2, userName, ref userNameSize) != 0)
                            {
                                userStr2 = userName.ToString();
                                // Same backslash rewrite as in the branch above.
                                if (userStr2.Contains("\\"))
                                {
                                    var parts2 = userStr2.Split('\\');
                                    if (user.Contains("@"))
                                    {
                                        userStr2 = parts2[1] + "@" + parts2[0];
                                    }
                                    else
                                    {
                                        userStr2 = parts2[1];
                                    }
                                }
                                if (!string.IsNullOrEmpty(userStr2))
                                {
                                    if (string.Compare(user, userStr2, true) == 0)
                                    {
                                        _bLastServerAndSameUser = true;
                                        return;
                                    }
                                    else
                                    {
                                        _bLastServerAndSameUser = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    _bLastServerAndSameUser = false;
                                    return;
                                }
                            }
                            else
                            {
                                _bLastServerAndSameUser = false;
                                return;
                            }
                        }
                    }

                }
                catch
                {
                    // Any XML or name-handling exception counts as a mismatch.
                    _bLastServerAndSameUser = false;
                    return;
                }
            }
            // Reached only when LoadSecureFile returns false.
            _bLastServerAndSameUser = false;
        }

        /// <summary>
        /// Returns the logon config path under CommonApplicationData. It tries
        /// COMPANY_NAME_GENERIC\PRODUCT_NAME_GENERIC first and COMPANY_NAME\PRODUCT_NAME second.
        /// When neither file exists it returns the generic path anyway, so the result names a
        /// location, not necessarily an existing file. Callers check existence themselves, as
        /// InitServerCheck and GetServerInstallerName do.
        /// </summary>
        public string GetServerConfigPath()
        {
            // CommonApplicationData is the machine-wide data folder, so every user account
            // resolves the same file.
            string appDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string serverConfigPath = ZlpPathHelper.Combine(appDataFolderPath, COMPANY_NAME_GENERIC);
            serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, PRODUCT_NAME_GENERIC);
            serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, LOG_ON_CONFIG_FILE);

            if (!ZlpIOHelper.FileExists(serverConfigPath))
            {
                var serverConfigPath1 = serverConfigPath;

                serverConfigPath = ZlpPathHelper.Combine(appDataFolderPath, COMPANY_NAME);
                serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, PRODUCT_NAME);
                serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, LOG_ON_CONFIG_FILE);


                if (!ZlpIOHelper.FileExists(serverConfigPath))
                {
                    // Restoring the generic candidate makes it the default location when no file
                    // exists yet.
                    serverConfigPath = serverConfigPath1;
                }

            }

            return serverConfigPath;
        }

        /// <summary>
        /// Static version of the same two-folder lookup, for the USER_EXIT_LOCK file. The generic
        /// names come from GetInstance(), while COMPANY_NAME, PRODUCT_NAME and USER_EXIT_LOCK are
        /// used without an instance.
        /// </summary>
        public static string GetExitConfigPath()
        {
            string appDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string serverConfigPath = ZlpPathHelper.Combine(appDataFolderPath, GetInstance().COMPANY_NAME_GENERIC);
            serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, GetInstance().PRODUCT_NAME_GENERIC);
            serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, USER_EXIT_LOCK);
            if (!ZlpIOHelper.FileExists(serverConfigPath))
            {
                var serverConfigPath1 = serverConfigPath;

                serverConfigPath = ZlpPathHelper.Combine(appDataFolderPath, COMPANY_NAME);
                serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, PRODUCT_NAME);
                serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, USER_EXIT_LOCK);
                

                if (!ZlpIOHelper.FileExists(serverConfigPath))
                {
                    serverConfigPath = serverConfigPath1;
                }

            }
            return serverConfigPath;
        }

        /// <summary>
        /// Same lookup order for the SERVER_ACTIVATION_LOCK file, returning the generic path when
        /// neither file exists.
        /// </summary>
        public string GetServerActivationLockPath()
        {
            string appDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string serverConfigPath = ZlpPathHelper.Combine(appDataFolderPath, COMPANY_NAME_GENERIC);
            serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, PRODUCT_NAME_GENERIC);
            serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, SERVER_ACTIVATION_LOCK);

            if (!ZlpIOHelper.FileExists(serverConfigPath))
            {
                var serverConfigPath1 = serverConfigPath;

                serverConfigPath = ZlpPathHelper.Combine(appDataFolderPath, COMPANY_NAME);
                serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, PRODUCT_NAME);
                serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, SERVER_ACTIVATION_LOCK);
                

                if (!ZlpIOHelper.FileExists(serverConfigPath))
                {
                    serverConfigPath = serverConfigPath1;
                }

            }
            return serverConfigPath;
        }

        /// <summary>
        /// Same lookup order for the BRAND_OPTIONS file, with the same generic-path fallback.
        /// </summary>
        public string GetBrandOptionsPath()
        {
            string appDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string serverConfigPath = ZlpPathHelper.Combine(appDataFolderPath, COMPANY_NAME_GENERIC);
            serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, PRODUCT_NAME_GENERIC);
            serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, BRAND_OPTIONS);
            if (!ZlpIOHelper.FileExists(serverConfigPath))
            {
                var serverConfigPath1 = serverConfigPath;

                serverConfigPath = ZlpPathHelper.Combine(appDataFolderPath, COMPANY_NAME);
                serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, PRODUCT_NAME);
                serverConfigPath = ZlpPathHelper.Combine(serverConfigPath, BRAND_OPTIONS);

                if (!ZlpIOHelper.FileExists(serverConfigPath))
                {
                    serverConfigPath = serverConfigPath1;
                }

            }
            return serverConfigPath;
        }

        #endregion

        #endregion
    }
}
