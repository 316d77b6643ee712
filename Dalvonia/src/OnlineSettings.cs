/*
 * Holds the account and machine settings received online: quotas, limits, plan and flags.
 * Alongside them are helper rules that decide speed caps, OCR eligibility and SQL backup or
 * restore availability. Several of those helpers read the Settings singleton rather than their own
 * fields, so their answers depend on its state. Small holder classes for kitting status paths,
 * branding values and server info sit beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZetaLongPaths;

namespace Dalvonia
{
    public class OnlineSettings
    {
        /// <summary>
        /// Bit flags combined in AccountFlags; NONE (0) means no flag is set.
        /// </summary>
        public enum AccountFlagsEnum
        {
            EnableExternalDrive = (1 << 0),
            Imported = (1 << 1),
            VideoStreaming = (1 << 2),
            HideUpgrade = (1 << 3),
            IsDemoAccount = (1 << 4),
            EnableBetaLange = (1 << 5),
            SignupNotConfirmed = (1 << 6),
            IsInvited = (1 << 7), //has been invited, has own plan
            HasClaimedBonus = (1 << 8), //got his 10GB on invite
            IsADFSAccount = (1 << 9), //user logged in via ADFS service
            DisableClientStorageAlert = (1 << 10),
            NONE = 0
        }

        public enum PlanType
        {
            Home = 0,
            Business = 1,
            MSP = 2,
            Reseller = 3,
            BlackPearl = 4,
            ARCHIVE_LITE = 5
        }

        public enum SubFreq
        {
            Trial = 0,
            Free = 1,
            Monthly = 2,
            Yearly = 3,
            SixMonths = 4,
            TwoYears = 5,
            ThreeYears = 6,
            FiveYears = 7
        }

        public bool IsFreeAccount = false;

        public bool IsIntelligentArchive = false;
        public bool IsOCREnabled = false;

        public bool IsMSSQLEnabled = false;
        public bool IsCappingEnabled = false;
        public bool HideUpgradeButton = false;
        public bool IsStorageDevicesLimited = false;
        public bool Mobiles = false;
        public bool IsADFSAccount = false;
        public string PolarStorageDevicesPurchaseURL = "";

        //list of ADs with lowe case drive letter and backuproot as value
        public Dictionary<string, string> PolarAllowedDrives = new Dictionary<string, string>();

        public List<string> OCRExtensions = new List<string>
        {
            ".jpg",
            ".jpeg",
            ".tif",
            ".tiff",
            ".pdf"
        };

        public string ServerURL;
        public string SignupServerURL;
        public string TempDir;
        public string LongPathFolder;
        public string MergeFolder;
        public string LogPath;
        public string Email;
        public string Password;
        public string EncryptionPassword;
        public string HashedEncryptionPassword;
        public string MachineGUID;
        public string MachineName;
        public string SystemAccount;
        public ulong UserID;
        public bool IsPremiumAccount = false;
        public string ClientName;
        public bool IsNeedUserInfo = false;
        public bool IsSearchOnlyUser = false;
        public PlanType planType = PlanType.Home;
        public ulong TotalSpaceMachine;
        public ulong UsedSpaceMachine;
        public ulong UsedSpaceUser;
        public ulong UsedSpaceAccount;
        public ulong TotalSpaceUser;
        public ulong TotalSpaceAccount;
        public ulong UsedColdStorageMachine;
        public ulong TotalColdStorageMachine;
        public ulong UsedColdStorageUser;
        public ulong TotalColdStorageUser;
        public ulong UsedColdStorageAccount;
        public ulong TotalColdStorageAccount;
        public string NoBackupZone;
        public string NoDalvoniaZone;
        public ulong MaximumFileSize;
        public int MaxTransfer;
        public int MaxDownloadedFilesPerGroup;
        public int MaxUploadedFilesPerGroup;
        public int MinUpdateRate;
        public int BufferSize;
        public long ChunkSize;
        public long MaxDownloadFileSize;
        public long MaxUploadFileSize;
        public bool Throttle;
        public long MaxSpeed;
        public ulong ShutdownWaitTime;
        public int MaxNameLength;
        public bool LogEnabled;
        public int LogLevel;
        public bool IsADUser;
        public bool IsADTemplate;
        public bool IsTrial = false;
        public bool IsAdmin;
        public bool IsColdStorageShown;
        public bool AllowNonLocalDrivesBackup;
        public int PolarAvailableDisksSlots;
        /// <summary>
        /// Built with DescendCompare in the constructor, so enumeration runs from the largest
        /// threshold down, which GetForcedCapSpeedinBytes depends on.
        /// </summary>
        public SortedDictionary<ulong, ulong> ForcedCaps; //our used space capacity / speed
        public AccountFlagsEnum AccountFlags = 0;
        public bool AllowCustomEncryption;
        public DateTime registrationEndDate;

        /// <summary>
        /// Returns the value of the first threshold, scanning from largest to smallest, that
        /// UsedColdStorageAccount exceeds. With caps {100: 5, 50: 10}, usage 70 skips 100 and
        /// returns 10, while usage 200 returns 5. Zero is returned when the job-folder file exists,
        /// capping is off, no threshold is exceeded or an error occurs.
        /// </summary>
        public ulong GetForcedCapSpeedinBytes()
        {
            // Locking the dictionary itself keeps enumeration from overlapping with code that
            // locks it while editing.
            lock (ForcedCaps)
            {
                //sort key descending
                try
                {
                    string blockFile = ZlpPathHelper.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "xzbc.dat");
                    if (ZlpIOHelper.FileExists(blockFile))
                        return 0;

                    if (IsCappingEnabled)
                    {
                        foreach (KeyValuePair<ulong, ulong> cap in ForcedCaps)
                        {
                            ulong key = cap.Key;
                            if (UsedColdStorageAccount > key)
                            {
                                return cap.Value;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                return 0;
            }
        }

        /// <summary>
        /// Only answers true when intelligent archive and OCR are both on. Directories count as OCR
        /// targets, and so does a UNC share root such as \\server\share, which becomes
        /// "server\share" with a single backslash. Any other path is judged by its lowercased,
        /// trimmed extension against OCRExtensions, whose entries include the leading dot.
        /// </summary>
        public bool IsOCRFile(string filePath)
        {
            try
            {
                if (OCRExtensions == null || OCRExtensions.Count == 0 || !IntelligentAndOCR())
                {
                    return false;
                }

                if (ZlpIOHelper.DirectoryExists(filePath))
                {
                    return true;
                }

                if (LanreNor.SharedWin32.PathIsUNC(filePath))
                {
                    string returnedURI = filePath.Replace('/', '\\').Trim('\\');
                    if (returnedURI.Count(x => x == '\\') == 1) // from root folder
                        return true;
                }

                var fileInfo = new ZlpFileInfo(filePath);
                return OCRExtensions.Contains(fileInfo.Extension.Trim().ToLower());
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        public bool IsStorageAlertsEnabled
        {
            // True unless bit 10 of AccountFlags is set.
            get { return (AccountFlags & AccountFlagsEnum.DisableClientStorageAlert) == 0; }
        }

        public bool IntelligentAndOCR()
        {
            return IsIntelligentArchive && IsOCREnabled;
        }

        public OnlineSettings()
        {
            // Chained assignments give every string an empty value and every counter zero, so no
            // field starts null except those set later below.
            ServerURL =
            SignupServerURL =
            TempDir =
            LongPathFolder =
            MergeFolder =
            LogPath =
            Email =
            Password =
            EncryptionPassword =
            MachineGUID =
            MachineName =
            SystemAccount =
            ClientName =
            NoBackupZone =
            NoDalvoniaZone = string.Empty;

            MaxTransfer =
            MaxDownloadedFilesPerGroup =
            MaxUploadedFilesPerGroup =
            MinUpdateRate =
            BufferSize =
            MaxNameLength =
            LogLevel = 0;

            ChunkSize =
            MaxDownloadFileSize =
            MaxUploadFileSize =
            MaxSpeed = 0;

            TotalSpaceMachine =
            UsedSpaceMachine =
            UsedSpaceUser =
            UsedSpaceAccount =
            TotalSpaceUser =
            TotalSpaceAccount =
            UsedColdStorageMachine =
            TotalColdStorageMachine =
            UsedColdStorageUser =
            TotalColdStorageUser =
            UsedColdStorageAccount =
            TotalColdStorageAccount = 0;

            Throttle = LogEnabled =
            IsTrial = false;

            // Admin, custom encryption and non-local drive backup default to allowed, and
            // registrationEndDate defaults to DateTime.MaxValue, i.e. no end.
            IsAdmin = true;
            planType = PlanType.Home;
            ForcedCaps = new SortedDictionary<ulong, ulong>(new DescendCompare());

            AllowCustomEncryption = true;
            AllowNonLocalDrivesBackup = true;
            registrationEndDate = DateTime.MaxValue;

            UserID = 0;
            ShutdownWaitTime = 30;
        }

        /// <summary>
        /// Needs SQL backup enabled, IsIntelli and a non-Home plan. After that, &amp;&amp; binds
        /// tighter than ||, so it passes when MSSQL is enabled on a branded build, or in server
        /// mode, or when MSSQL is installed.
        /// </summary>
        public bool IsDBBackupEnabled()
        {
            if (!Settings.GetInstance().EnableSQLBackup())
                return false;

            if (!Settings.GetInstance().IsIntelli())
                return false;

            if (Settings.GetInstance()._OnlineSettings.planType == PlanType.Home)
                return false;

            return
            (((Settings.GetInstance()._OnlineSettings.IsMSSQLEnabled && Settings.GetInstance()._brandingVars.IsBranded ||
               (Settings.GetInstance().IsServerMode() || LanreNor.MSSQLVerifier.IsMSSQLInstalled()))));
        }

        /// <summary>
        /// Unlike IsDBBackupEnabled, the plan type is not checked, and MSSQL must be installed in
        /// every case, plus either the branded MSSQL flag or server mode.
        /// </summary>
        public bool IsRestoreEnabled()
        {
            if (!Settings.GetInstance().EnableSQLBackup())
                return false;

            if (!Settings.GetInstance().IsIntelli())
                return false;

            var MSSQLFlag = Settings.GetInstance()._OnlineSettings.IsMSSQLEnabled && Settings.GetInstance()._brandingVars.IsBranded;
            return LanreNor.MSSQLVerifier.IsMSSQLInstalled() && (MSSQLFlag || Settings.GetInstance().IsServerMode());
        }

        /// <summary>
        /// Normalizes forward slashes and ignores case, then looks for a path segment starting with
        /// MSSQLSERVER. For example "D:/Data/MSSQLSERVER/db" matches; null or empty input gives
        /// false.
        /// </summary>
        public bool IsDefaultMSSQLInstance(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            path = path.Replace('/', '\\');

            return path.ToLower().Contains("\\" +
                                           "MSSQLSERVER".ToLower());
        }
    }

    public class KittingVars
    {
        private string _statusdir = "";

        private string _statusPath;

        public string StatusFilePath
        {
            get { return _statusPath; }
        }

        public string StatusDir
        {
            get { return _statusdir; }
            // Setting the directory also derives StatusFilePath as status.xml inside it; until
            // then StatusFilePath is null.
            set
            {
                _statusPath = ZlpPathHelper.Combine(value, "status.xml");
                _statusdir = value;
            }
        }

        public bool EnableStatus { get; set; }
    }

    public class BrandingVars
    {
        public enum BrandType
        {
            NotBranded = 0,
            FullyBranded = 1,
            CoBranded = 2,
        }

        public string CompanyName;
        public string ProductName;
        public string ProductExeName;
        public string BrandLinkId;
        public string RestoreExeName;
        public string LauncherExeName;
        public string PWCheckExeName;
        public string ResellerID;
        public string ResellerServiceURL;
        public bool IsBranded;
        public bool ShowSignupButton;
        public BrandType brandType;

        /// <summary>
        /// Sets the listed names to empty strings and starts unbranded with the signup button
        /// hidden.
        /// </summary>
        public BrandingVars()
        {
            CompanyName =
            ProductName =
            ResellerID =
            ProductExeName =
            RestoreExeName =
            ResellerServiceURL =
            PWCheckExeName = String.Empty;

            IsBranded = false;
            ShowSignupButton = false;
            brandType = BrandType.NotBranded;
        }

        public bool IsGenie9Brand()
        {
            // Delegates directly to Settings.IsIntelli, so it carries no branding data of its own.
            return Settings.GetInstance().IsIntelli();
        }
    }

    public class ServerInfo
    {
        public string ServerURL;
        public string SourceID;
    }
}
