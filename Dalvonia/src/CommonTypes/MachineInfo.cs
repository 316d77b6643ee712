/*
 * Holds one machine's account and activation record and moves it to and from an encrypted XML
 * credential file through Settings.LoadSecureFile and Settings.SaveSecureFile, keyed by
 * Settings._MK. The parameterless constructor connects the Settings singleton and the file path,
 * and it may prefill email and password from onlinesetup.xml. bloadMachineInfoFromDisk then reads
 * the main credential file, or the temporary one when the main file is absent, and
 * vSaveMachineInfo writes the whole record back to the main file. File access is serialized on
 * Settings._machineInfoLock. The nested MachineGUIDManager singleton keeps the machine GUID,
 * trying the current user's registry first, then the credential file, then a newly generated GUID.
 */
using System;
using System.IO;
using System.Xml;
using ZetaLongPaths;

namespace Dalvonia.CommonTypes
{
    public class MachineInfo
    {
        #region local Members
        /// <summary>
        /// Set only by the parameterless constructor, to the main credential path. vSaveMachineInfo
        /// always writes to this path, and bloadMachineInfoFromDisk tries it first.
        /// </summary>
        string sMachineInfoDiskFileName;

        /// <summary>
        /// The Settings singleton, captured by the parameterless constructor. The save and load
        /// methods use its paths and its _MK key, so they work on instances built that way.
        /// </summary>
        Settings oSettings;
        bool bVaultMovedToGlaicer;//set it from Settings method to make sure that we use memberVariable from here.
        #endregion

        #region public members
        /// <summary>
        /// True only when onlinesetup.xml existed in the root directory and
        /// Settings.LoadOnlineSetupXML succeeded; in that case email and password came from it.
        /// </summary>
        public bool bIsOnlineSetupLoaded;
        /// <summary>
        /// Set by vGenerateAuthenticationGUIDz; nothing in this class clears it again.
        /// </summary>
        public bool bIsAuthenticationGUIDzCreated;

        private string sAccountPassWord;
        string sFullName;
        /// <summary>
        /// Bit set of FlagsNumbers. Only the flags constructor reads it to derive the Glacier-moved
        /// bool, so assigning Flags later does not change VaultMovedToGlaicer.
        /// </summary>
        private FlagsNumbers _flags;

        #endregion

        #region Strings used for CredentialFile Writing and Reading
        string sAccountEmail;
        string _activationCode;
        string sMachineGUID;
        string sEncryptionPassWord;
        bool bIsCustomEncryption;
        bool _bIsHasPolicy;
        Settings.ActivationState _ActState;
        private bool _IsBackupPaused;
        private bool _IsSqlActivated;
        string sSystemAccount;
        string sMachineName;
        #endregion

        /// <summary>
        /// Sets only the flags and the derived bool. oSettings and the file path stay unset, so the
        /// disk methods are meant for instances from the parameterless constructor.
        /// </summary>
        public MachineInfo(FlagsNumbers flags)
        {
            _flags = flags;
            // Masks out one bit and turns a nonzero result into true. For example, flags 64|131072
            // = 131136 masks to 131072 and gives true, while flags 64 masks to 0 and gives false.
            bVaultMovedToGlaicer = Convert.ToBoolean(_flags & FlagsNumbers.VaultMovedToGlaicer);

        }

        #region Properties
        public bool VaultMovedToGlaicer
        {
            get { return bVaultMovedToGlaicer; }
            set
            {

                // Under IsIntelli the setter stores false whatever value is passed. The flags
                // constructor writes the field directly and so skips this check.
                if (Settings.GetInstance().IsIntelli())
                {
                    bVaultMovedToGlaicer = false;
                    return;
                }

                bVaultMovedToGlaicer = value;
            }
        }
        #endregion

        #region Constructors and initial members
        public MachineInfo()
        {
            oSettings = Settings.GetInstance();
            sMachineInfoDiskFileName = oSettings._DalvoniaPaths.MachineInfoPath;
            // The online setup file is looked for directly in the root directory. When it is
            // present and loads, email and password come from Settings; otherwise both fields stay
            // null.
            if (ZlpIOHelper.FileExists(oSettings._DalvoniaPaths.RootDirectory + Path.DirectorySeparatorChar + "onlinesetup.xml"))
            {
                if (oSettings.LoadOnlineSetupXML())
                {
                    sAccountEmail = oSettings.GetValue(Settings.SettingsKeys.Email, Settings.SettingsType.STRING).ToString();
                    sAccountPassWord = oSettings.GetValue(Settings.SettingsKeys.Password, Settings.SettingsType.STRING).ToString();
                    bIsOnlineSetupLoaded = true;
                }
                else
                    bIsOnlineSetupLoaded = false;
            }
            else
                bIsOnlineSetupLoaded = false;
            // Environment defaults for the account and machine name. bloadMachineInfoFromDisk
            // overwrites them, and falls back to these same sources when the file holds empty
            // values.
            sSystemAccount = Environment.UserName;
            sMachineName = Environment.MachineName;
            IsPasswordPreHashed = false;//Default is false
            IsSqlActivated = false;//Default is false
        }
        #endregion
        #region Properties
        public string AccountPassWord
        {
            get { return sAccountPassWord; }
            set
            {
                sAccountPassWord = value;
            }
        }
        public string FullName
        {
            get { return sFullName; }
            set { sFullName = value; }
        }

        public FlagsNumbers Flags
        {
            get { return _flags; }
            set { _flags = value; }
        }

        /// <summary>
        /// Each value is a single bit from 1 to 131072, so values are combined with | and tested
        /// with &amp;.
        /// </summary>
        [Flags]
        public enum FlagsNumbers
        {
            AllowCustomEncryption = 1,
            IsCustomEncryption = 2,
            IsSoftwarePolicy = 4,
            IsPolicyUpdated = 8,
            IsAccountUpdated = 16,
            IsEnableStreaming = 32,
            IsServer = 64,
            IsHasDeleted = 128,
            IsMac = 256,
            HasMissingFiles = 512,
            IsRemoteRestore = 1024,
            IsUploadServer = 2048,
            IsAndroidDevice = 4096,
            IsiPhoneDevice = 8192,
            IsMSSQLServer = 16384,
            HasSQLBackup = 32768,
            SendLogsForceBackup = 65536,
            VaultMovedToGlaicer = 131072

        }

        /// <summary>
        /// Lines up with FlagsNumbers only by number. Names match for most bits, but 16384 is
        /// IsMSSQLServer there and IsSQLBackUp here, and 131072 is VaultMovedToGlaicer there and
        /// IsStartBackup here. A cast between the two enums therefore keeps the bits, not the
        /// meaning.
        /// </summary>
        [Flags]
        public enum FlagsNumbersIntelli
        {
            AllowCustomEncryption = 1,
            IsCustomEncryption = 2,
            IsSoftwarePolicy = 4,
            IsPolicyUpdated = 8,
            IsAccountUpdated = 16,
            IsEnableStreaming = 32,
            IsServer = 64,
            IsHasDeleted = 128,
            IsMacMachine = 256,
            HasMissingFiles = 512,
            IsRemoteRestore = 1024,
            IsUploadServer = 2048,
            IsAndroidDevice = 4096,
            IsIPhoneDevice = 8192,
            IsSQLBackUp = 16384,
            HasSQLBackup = 32768,
            SendLogsForceBackup = 65536,
            IsStartBackup = 131072,
            IsUninstall = 262144,
            CustomMachine = 524288,
            CSForceBackup = 1048576,
            IsElasticMigrated = 2097152,
            IsMachineUnderMigrate = 4194304,
            IsPasscodeEnabled = 8388608,
            IsPasscodeRemoved = 16777216
        }

        public enum MachineType
        {
            PC = 0,
            Vault = 1,
            Mobile = 2,
            Services = 3,
            Imports = 4,
            SQL = 5
        }
        public enum MachineSubType
        {
            Desktop = 0,
            Laptop = 1,
            Vault = 2,
            ColdVault = 3,
            Android = 4,
            IPhone = 5,
            DropBox = 6,
            Box = 7,
            Facebook = 8,
            GCloud = 9,
            GoogleDrive = 10,
            OneDrive = 11,
            Instagram = 12,
            SQLServer = 13,
            S3 = 14
        }

        /// <summary>
        /// Two names are aliases: ColdStorageOnly equals ColdVault (7) and Retired equals Archive
        /// (2). Parsing either name yields the same number.
        /// </summary>
        public enum MachineStatus
        {
            Active = 0,
            Suspend = 1,
            Archive = 2,
            PendingActivate = 3,
            PendingDelete = 4,
            Deleted = 5,
            InstantVault = 6,
            ColdVault = 7,
            DropBox = 8,
            Box = 9,
            Facebook = 10,
            GCloud = 11,
            Unchecked = 12,
            ColdStorageOnly = ColdVault,
            Retired = Archive
        }

        // The cold-storage job states that make up a cold vault's status (ColdVault = Failed | Paused | Resumed).
        public enum CSMachineStates
        {
            /// <summary>
            /// Together 1|2|4 = 7, which is the value of MachineStatus.ColdVault.
            /// </summary>
            Failed = 1,
            Paused = 2,
            Resumed = 4
        }

        public static class MachineFlag
        {
            /// <summary>
            /// 262144 is the bit just above VaultMovedToGlaicer (131072 × 2) and is kept outside
            /// the enum. In FlagsNumbersIntelli the same bit is IsUninstall.
            /// </summary>
            public const FlagsNumbers IS_NETWORK_SHARE = (FlagsNumbers)262144;
        }
        /// <summary>
        /// Numbered differently from MachineType from Mobile onward. MachineType.Mobile is 2, but 2
        /// here is Vault, and MachineType.Services (3) cast to ComputerType reads as Mobile.
        /// </summary>
        public enum ComputerType
        {
            Desktop = 0,
            Laptop = 1,
            Vault = 2,
            Mobile = 3,
            Services = 4
        }
        /// <summary>
        /// Persisted as its integer in the ActivationType element. On load, a missing element keeps
        /// the current value and unparsable text resets it to Email.
        /// </summary>
        public ActivationType ActType { get; set; }

        /// <summary>
        /// Persisted in the Email3 element. On load, a missing element keeps the current value.
        /// </summary>
        public string Email3 { get; set; }

        public enum ActivationType
        {
            Email = 0,
            Facebook = 1,
            Google = 2
        }

        public string AccountEmail
        {
            get { return sAccountEmail; }
            set { sAccountEmail = value; }
        }

        /// <summary>
        /// Persisted in the ActivationCode element. On load it is optional, and a missing element
        /// keeps the current value.
        /// </summary>
        public string ActivationCode
        {
            get { return _activationCode; }
            set { _activationCode = value; }
        }
        public string MachineGUID
        {
            get { return sMachineGUID; }
            set { sMachineGUID = value; }
        }

        public string EncryptionPassWord
        {
            get { return sEncryptionPassWord; }
            set { sEncryptionPassWord = value; }
        }
        public bool IsCustomEncryption
        {
            get { return bIsCustomEncryption; }
            set { bIsCustomEncryption = value; }
        }
        /// <summary>
        /// Persisted as the IsHasPolicy element with 1 or 0. On load, any nonzero integer reads as
        /// true.
        /// </summary>
        public bool bIsHasPolicy
        {
            get { return _bIsHasPolicy; }
            set { _bIsHasPolicy = value; }
        }
        /// <summary>
        /// Loaded from the State element. vSaveMachineInfo, however, writes AS_WAITING_ACTIVATION
        /// there rather than this value, so the next save does not record what is set here.
        /// </summary>
        public Settings.ActivationState ActState
        {
            get { return _ActState; }
            set { _ActState = value; }
        }

        public bool IsBackupPaused
        {
            get { return _IsBackupPaused; }
            set { _IsBackupPaused = value; }
        }

        public bool IsSqlActivated
        {
            get { return _IsSqlActivated; }
            set { _IsSqlActivated = value; }
        }

        
        /// <summary>
        /// Saved under the element name IsPasswordHashed as 1 or 0. On load, only the exact text 1
        /// sets it true.
        /// </summary>
        public bool IsPasswordPreHashed { get; set; }

        public string SystemAccount
        {
            get
            {
                return sSystemAccount;
            }
            set
            {
                sSystemAccount = value;
            }
        }

        public string MachineName
        {
            get
            {
                return sMachineName;
            }
            set
            {
                sMachineName = value;
            }
        }

        #endregion


        #region Live Generation of members
        /// <summary>
        /// Takes the GUID from the MachineGUIDManager singleton, so the first call in the process
        /// may read the registry, load the credential file or create a new GUID. It clears the
        /// encryption password and turns on custom encryption but writes nothing to disk;
        /// vSaveMachineInfo must follow to persist the change.
        /// </summary>
        public void vGenerateAuthenticationGUIDz()
        {
            sMachineGUID = MachineInfo.MachineGUIDManager.GetInstance().MachineGUID;

            sEncryptionPassWord = "";
            bIsCustomEncryption = true;
            sSystemAccount = Environment.UserName;
            bIsAuthenticationGUIDzCreated = true;
        }

        public void vSaveEncryptionPassword(string password)
        {

            // Held across the whole read-modify-write, so other holders of this lock cannot write
            // between the load and the save. The inner lock on the same object is re-entrant for
            // the same thread.
            lock (Settings._machineInfoLock)
            {
                try
                {
                    XmlDocument oXmlDoc = new XmlDocument();
                    string sData = string.Empty;
                    // Edits the same file bloadMachineInfoFromDisk would read: the main file when
                    // it exists, otherwise the temporary one. The result is written back to that
                    // same path.
                    string oCredentials = (ZlpIOHelper.FileExists(oSettings._DalvoniaPaths.MachineInfoPath) ? oSettings._DalvoniaPaths.MachineInfoPath : oSettings._DalvoniaPaths.TempCredentialsPath);
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(oCredentials, oSettings._MK, ref sData);
                    }
                    if (String.IsNullOrEmpty(sData))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    oXmlDoc.LoadXml(sData);
                    // A missing EncryptionPassWord element throws here and is caught below,
                    // leaving the file unchanged. Only the file is updated; sEncryptionPassWord in
                    // memory keeps its old value.
                    oXmlDoc.SelectSingleNode("MachineInfo/EncryptionPassWord").InnerText = password;
                    Settings.SaveSecureFile(oCredentials, oSettings._MK, oXmlDoc.InnerXml);
                }
                catch (Exception)
                {
                    // Every failure ends here, including the empty-data exception above, and the
                    // method returns normally. Callers cannot tell whether the password was
                    // stored.
                    ;
                }
            }
        }

        /// <summary>
        /// Rebuilds the complete MachineInfo document from the in-memory fields and replaces the
        /// main credential file. It always targets the main path, even when the record was loaded
        /// from the temporary file.
        /// </summary>
        public void vSaveMachineInfo()
        {
            lock (Settings._machineInfoLock)
            {
                try
                {
                    XmlDocument oXmlDoc = new XmlDocument();

                    XmlNode newChild = oXmlDoc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
                    oXmlDoc.AppendChild(newChild);
                    XmlElement oMachineInfo = oXmlDoc.CreateElement("MachineInfo");
                    oXmlDoc.AppendChild(oMachineInfo);

                    XmlElement oEIsBackupPaused = oXmlDoc.CreateElement("IsBackupPaused");
                    // Booleans become 1 or 0 through Convert.ToInt32; for example, a paused backup
                    // is written as 1.
                    oEIsBackupPaused.InnerText = Convert.ToInt32(this.IsBackupPaused).ToString();
                    oMachineInfo.AppendChild(oEIsBackupPaused);

                    XmlElement oEIsHasPolicy = oXmlDoc.CreateElement("IsHasPolicy");
                    oEIsHasPolicy.InnerText = Convert.ToInt32(this.bIsHasPolicy).ToString();
                    oMachineInfo.AppendChild(oEIsHasPolicy);

                    XmlElement oEState = oXmlDoc.CreateElement("State");
                    // The State element always receives the integer for AS_WAITING_ACTIVATION,
                    // whatever ActState holds.
                    oEState.InnerText = Convert.ToInt32(Settings.ActivationState.AS_WAITING_ACTIVATION).ToString();
                    oMachineInfo.AppendChild(oEState);

                    // Element names here must match the XPath strings in bloadMachineInfoFromDisk.
                    // Renaming one without the other makes that load fail, or fall back to a
                    // default for the optional elements.
                    XmlElement oEMachineGUID = oXmlDoc.CreateElement("MachineGUID");
                    oEMachineGUID.InnerText = this.MachineGUID;
                    oMachineInfo.AppendChild(oEMachineGUID);

                    XmlElement oEEncryptionPassWord = oXmlDoc.CreateElement("EncryptionPassWord");
                    oEEncryptionPassWord.InnerText = this.EncryptionPassWord;
                    oMachineInfo.AppendChild(oEEncryptionPassWord);

                    XmlElement oEAccountPassWord = oXmlDoc.CreateElement("AccountPassWord");
                    oEAccountPassWord.InnerText = this.AccountPassWord;
                    oMachineInfo.AppendChild(oEAccountPassWord);

                    XmlElement oEAccountEmail = oXmlDoc.CreateElement("AccountEmail");
                    oEAccountEmail.InnerText = this.AccountEmail;
                    oMachineInfo.AppendChild(oEAccountEmail);

                    XmlElement oESystemAccount = oXmlDoc.CreateElement("SystemAccount");
                    oESystemAccount.InnerText = sSystemAccount;
                    oMachineInfo.AppendChild(oESystemAccount);

                    XmlElement oEMachineName = oXmlDoc.CreateElement("MachineName");
                    oEMachineName.InnerText = MachineName;
                    oMachineInfo.AppendChild(oEMachineName);

                    XmlElement oFullName = oXmlDoc.CreateElement("FullName");
                    oFullName.InnerText = FullName;
                    oMachineInfo.AppendChild(oFullName);

                    XmlElement oIsPasswordHashed = oXmlDoc.CreateElement("IsPasswordHashed");
                    oIsPasswordHashed.InnerText = IsPasswordPreHashed ? "1" : "0";
                    oMachineInfo.AppendChild(oIsPasswordHashed);

                    XmlElement oIsSqlActivated = oXmlDoc.CreateElement("IsSQLActivated");
                    oIsSqlActivated.InnerText = IsSqlActivated ? "1" : "0";
                    oMachineInfo.AppendChild(oIsSqlActivated);

                    XmlElement oActType = oXmlDoc.CreateElement("ActivationType");
                    // Written as the enum's integer, e.g. Google is written as 2.
                    oActType.InnerText = ((int)ActType).ToString();
                    oMachineInfo.AppendChild(oActType);

                    XmlElement oEmail3 = oXmlDoc.CreateElement("Email3");
                    oEmail3.InnerText = Email3;
                    oMachineInfo.AppendChild(oEmail3);

                    // The activation code has its own try, so a failure on it still lets the rest
                    // of the document be saved.
                    try
                    {
                        XmlElement oActivationCode = oXmlDoc.CreateElement("ActivationCode");
                        oActivationCode.InnerText = _activationCode;
                        oMachineInfo.AppendChild(oActivationCode);
                    }
                    catch (Exception)
                    {

                    }

                    // Encrypts with oSettings._MK while the lock is held. Any exception while
                    // building or writing is swallowed by the catch below, so the caller gets no
                    // sign of a failed save.
                    Settings.SaveSecureFile(this.sMachineInfoDiskFileName, oSettings._MK, oXmlDoc.InnerXml);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Returns true once every required element has been read. A missing required element, or
        /// non-integer text in IsHasPolicy or IsBackupPaused, throws; the method then logs it and
        /// returns false, keeping whatever fields it had already set.
        /// </summary>
        public bool bloadMachineInfoFromDisk()
        {
            try
            {


                XmlDocument oxDocMachineInfo = new XmlDocument();


                // The main credential file wins when it exists; otherwise the temporary
                // credentials file is read. Empty decrypted data from either file is treated as a
                // failure.
                if (ZlpIOHelper.FileExists(sMachineInfoDiskFileName))
                {
                    string sData = string.Empty;
                    // Only the file read is under the lock; parsing happens after the lock is
                    // released.
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(sMachineInfoDiskFileName, oSettings._MK, ref sData);
                    }
                    if (String.IsNullOrEmpty(sData))
                    {
                        throw new Exception("Failed to load main credential file");
                    }
                    oxDocMachineInfo.LoadXml(sData);
                }
                else
                {
                    string sData = string.Empty;
                    lock (Settings._machineInfoLock)
                    {
                        Settings.LoadSecureFile(oSettings._DalvoniaPaths.TempCredentialsPath, oSettings._MK, ref sData);
                    }
                    if (String.IsNullOrEmpty(sData))
                    {
                        throw new Exception("Failed to load temp credential file");
                    }
                    oxDocMachineInfo.LoadXml(sData);
                }

                try
                {
                    // State is optional. A missing element or unparsable text leaves ActState at
                    // 0.
                    this.ActState = (Settings.ActivationState)Convert.ToInt32(oxDocMachineInfo.SelectSingleNode("MachineInfo/State").InnerText);
                }
                catch (Exception)
                {
                    this.ActState = 0;
                }


                // From here through MachineName every element is required: SelectSingleNode
                // returns null for a missing node, and reading InnerText then throws into the
                // outer catch.
                this.bIsHasPolicy = (Convert.ToInt32(oxDocMachineInfo.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText) == 0 ? false : true);
                CoreStaticMembers.ologger.LogToFile("bIsHasPolicy: " + this.bIsHasPolicy.ToString());
                this.IsBackupPaused = (Convert.ToInt32(oxDocMachineInfo.SelectSingleNode("MachineInfo/IsBackupPaused").InnerText) == 0 ? false : true);
                CoreStaticMembers.ologger.LogToFile("IsBackupPaused: " + this.IsBackupPaused.ToString());

                this.sMachineGUID = oxDocMachineInfo.SelectSingleNode("MachineInfo/MachineGUID").InnerText;
                CoreStaticMembers.ologger.LogToFile("sMachineGUID: " + this.sMachineGUID);

                this.sEncryptionPassWord = oxDocMachineInfo.SelectSingleNode("MachineInfo/EncryptionPassWord").InnerText;
                // Passwords are logged as six asterisks when present and as nothing when empty, so
                // the log shows only whether one is set.
                CoreStaticMembers.ologger.LogToFile("sEncryptionPassWord: " + (string.IsNullOrEmpty(this.sEncryptionPassWord) ? "" : "******"));

                this.sAccountPassWord = oxDocMachineInfo.SelectSingleNode("MachineInfo/AccountPassWord").InnerText;
                CoreStaticMembers.ologger.LogToFile("sAccountPassWord: " + (string.IsNullOrEmpty(this.sAccountPassWord) ? "" : "******"));

                this.sAccountEmail = oxDocMachineInfo.SelectSingleNode("MachineInfo/AccountEmail").InnerText;
                CoreStaticMembers.ologger.LogToFile("sAccountEmail: " + this.sAccountEmail);

                this.sSystemAccount = oxDocMachineInfo.SelectSingleNode("MachineInfo/SystemAccount").InnerText;
                CoreStaticMembers.ologger.LogToFile("sSystemAccount: " + this.sSystemAccount);

                this.sMachineName = oxDocMachineInfo.SelectSingleNode("MachineInfo/MachineName").InnerText;
                CoreStaticMembers.ologger.LogToFile("sMachineName: " + this.sMachineName);
                // An empty stored machine name or account falls back to the current environment
                // values. These are not written back unless vSaveMachineInfo runs.
                if (string.IsNullOrEmpty(this.sMachineName))
                {
                    CoreStaticMembers.ologger.LogToFile("Getting machine name from environment");
                    this.sMachineName = Environment.MachineName;
                    CoreStaticMembers.ologger.LogToFile("sMachineName: " + this.sMachineName);
                }

                if (string.IsNullOrEmpty(this.sSystemAccount))
                {
                    CoreStaticMembers.ologger.LogToFile("Getting user name from environment");
                    this.sSystemAccount = Environment.UserName;
                    CoreStaticMembers.ologger.LogToFile("sSystemAccount: " + this.sSystemAccount);
                }

                try
                {
                    // Any text other than 0 counts as activated, e.g. 1 or true. A missing element
                    // throws and falls to false.
                    this.IsSqlActivated = oxDocMachineInfo.SelectSingleNode("MachineInfo/IsSQLActivated").InnerText != "0";
                }
                catch (Exception)
                {
                    this.IsSqlActivated = false;//Default is non sql mode
                }

                try
                {
                    // Optional: a missing element keeps the value already in memory.
                    XmlNode node = oxDocMachineInfo.SelectSingleNode("MachineInfo/ActivationCode");
                    if (node != null)
                    {
                        this._activationCode = node.InnerText;
                    }
                }
                catch (Exception) {/*never mind*/}

                try
                {
                    // A missing element keeps the current value, which is false on a freshly
                    // constructed instance.
                    XmlNode node = oxDocMachineInfo.SelectSingleNode("MachineInfo/IsPasswordHashed");
                    if (node != null)
                    {
                        this.IsPasswordPreHashed = node.InnerText == "1";
                    }
                }
                catch (Exception)
                {
                    IsPasswordPreHashed = false;
                }
                try
                {
                    XmlNode node = oxDocMachineInfo.SelectSingleNode("MachineInfo/FullName");
                    if (node != null)
                        sFullName = node.InnerText;
                }
                catch
                {
                }

                try
                {
                    // A number outside the enum is cast without a check, so a value like 7 is
                    // stored as ActivationType 7.
                    XmlNode node = oxDocMachineInfo.SelectSingleNode("MachineInfo/ActivationType");
                    if (node != null)
                        ActType = (ActivationType)Convert.ToInt32(node.InnerText);
                }
                catch
                {
                    ActType = ActivationType.Email;
                }
                try
                {
                    XmlNode node = oxDocMachineInfo.SelectSingleNode("MachineInfo/Email3");
                    if (node != null)
                        Email3 = node.InnerText;
                }
                catch
                {
                    Email3 = "";
                }
                CoreStaticMembers.ologger.LogToFile("Finished loading machine info successfully");
                return true;
            }
            catch (Exception oExp)
            {
                CoreStaticMembers.ologger.LogException("Failed loading machine info", oExp);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Lock object for MachineGUIDManager.GetInstance. It is a static of the outer class, so
        /// there is one for the whole process.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// A singleton implemetation used when accesing MachineGUID from differerent points in the code
        /// used to reduce IO operations on disk.
        /// </summary>
        public class MachineGUIDManager
        {

            /// <summary>
            /// Created on the first GetInstance call and kept for the life of the process. Every
            /// call takes syncRoot, so reads and the single write of this field happen under the
            /// lock.
            /// </summary>
            private static volatile MachineGUIDManager uniqueInstance;
            public static MachineGUIDManager GetInstance()
            {
                lock (syncRoot)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new MachineGUIDManager();

                    }
                    return uniqueInstance;
                }

            }
            /// <summary>
            /// gets the current loaded MachineGUID
            /// </summary>
            public string MachineGUID
            {
                get;
                set;
            }
            /// <summary>
            /// Tries the registry first, then the credential file (copying its GUID into the
            /// registry), and finally generates a new GUID. Any exception along the way leaves
            /// MachineGUID empty.
            /// </summary>
            private MachineGUIDManager()
            {
                try
                {
                    string tmpGUID = LoadGUIDFromRegistry();

                    if (!String.IsNullOrEmpty(tmpGUID))
                    {
                        MachineGUID = tmpGUID;
                    }
                    else
                    {
                        // A separate MachineInfo is built only to read the file. Neither its
                        // constructor nor bloadMachineInfoFromDisk calls GetInstance, so building
                        // the singleton does not recurse.
                        MachineInfo machInfo = new MachineInfo();
                        if (machInfo.bloadMachineInfoFromDisk())
                        {
                            SaveGUIDToRegistry(machInfo.MachineGUID);
                            MachineGUID = machInfo.MachineGUID;
                        }
                        else
                        {
                            // Both the registry and the credential file gave nothing, so a new
                            // GUID is created and stored in the registry.
                            ResetGUID();
                        }
                    }
                }
                catch (Exception oEx)
                {
                    CoreStaticMembers.ologger.LogException("Failed loading machine GUID", oEx);
                    // An empty GUID means none could be loaded or created, and callers such as
                    // vGenerateAuthenticationGUIDz then copy the empty string.
                    MachineGUID = "";
                }
            }

            public void ResetGUID()
            {
                // The 36-character Guid text loses its four hyphens and is uppercased into 32 hex
                // characters, e.g. 0a1b…-… becomes 0A1B….
                MachineGUID = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
                SaveGUIDToRegistry(MachineGUID);
            }

            /// <summary>
            /// The in-memory GUID changes even when the registry write fails; the returned bool
            /// reports only the write.
            /// </summary>
            public bool UpdateMachineGUIDInRegistry(string guid)
            {
                bool r = SaveGUIDToRegistry(guid);
                MachineGUID = guid;
                return r;
            }

            #region Registery Work
            private string LoadGUIDFromRegistry()
            {
                try
                {
                    // Creates the key before reading it, so a first run finds the key in place
                    // under the current user's hive.
                    bool bregKey = Policy.CreateRegistryKey(Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
                    if (bregKey)
                    {
                        return Policy.ReadRegistery(Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "MGUID");
                    }

                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed reading machine GUID from registry", ex);
                }
                // An empty string means no stored GUID, which sends the constructor on to the
                // credential file.
                return "";
            }
            /// <summary>
            /// Not wrapped in try, so exceptions from Policy reach the caller. Inside the manager's
            /// constructor that means the catch that leaves MachineGUID empty.
            /// </summary>
            private bool SaveGUIDToRegistry(string MachineGUID)
            {
                bool bregKey = Policy.CreateRegistryKey(Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK");
                bool bSaveMGUIDToReg = false;
                if (bregKey)
                {
                    bSaveMGUIDToReg = Policy.WriteToRegistry(Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\GZMK", "MGUID", MachineGUID);
                    // Logs only the outcome of the write. Nothing is logged when the key could not
                    // be created, and false is returned in that case.
                    CoreStaticMembers.ologger.LogToFile("Machine GUID written to registry: " + (bSaveMGUIDToReg ? "Success" : "Failed"));
                }
                return bSaveMGUIDToReg;
            }
            #endregion
        }
    }
}
