/*
 * Holds one shared settings object that names the client's executables, folders and configuration
 * files, and builds its state at construction: secure keys first, then branding, then features,
 * then an optional logger. Numeric limits and the forced-SSL flag are read on demand from the
 * feature settings by key. When a value is missing or does not parse, they fall back to fixed
 * defaults. Configuration text is stored as a single-entry AES-encrypted zip whose password comes
 * from one of the SecureString keys; SaveSecureFile writes it, LoadSecureFile reads it back, and
 * both retry when an exception is thrown. The forced-SSL state pairs a marker file with a
 * timestamp in _Configurations; CreateForcedSSLMarker sets both, and IsForcedSSL expires them
 * after a day.
 */
using System;
using System.Text;
using System.Data;
using GenieLog;
using System.IO;
using System.Xml.Serialization;
using System.Security;
using System.Runtime.InteropServices;
using Xceed.Zip.ReaderWriter;
using Xceed.Zip;
using Xceed.Compression;
using ZetaLongPaths;
using System.Collections.Generic;
using ZetaLongPaths.Native;

namespace Dalvonia
{
    public sealed partial class Settings
    {
        #region Dalvonia Commun Vars

        #region Main Vars

        public string MainExecName = "Dalvonia.exe";
        public string DalvoniaRestoreAppName = "DalvoniaRestore.exe";
        public string DalvoniaLauncherAppName = "DalvoniaLauncher.exe";
        public string DalvoniaPWCheckAppName = "DalvoniaPasswordCheck.exe";
        public string DalvoniaServiceExeName = "DalvoniaService.exe";
        public string ADServiceExeName = "ADExplorerService.exe";
        public string DalvoniaCacheDirName = "_DalvoniaCache";
        public string HybridFolderName = "_DalvoniaHybrid";

        #endregion Main Vars

        #region Config file names

        public const string FeaturesNameEnc = "Features.xml.enc";

        public const string DPK = "dpk.enc";

        public const string DPPK = "dppk.enc";
        public const string RPK = "rpk.enc";

        public const string FeaturesName = "Features.xml";
        public const string MachineInfoFileName = "MachineInfo.xml";
        public const string TempMachineInfoFileName = "TempMachineInfo.xml";
        public const string UserInfoFileName = "UserInfo.xml";
        public const string CESConfigFileName = "CESConfig.xml";
        public const string HybridConfigFileName = "HyConf.xml";
        public const string HybridPasswordProtectionFileName = "HyCred.xml";
        public const string HybridFiltersFileName = "HyFilters.xml";
        public const string ArchiveConfigFileName = "ArchConf.xml";
        public const string DalvoniaCSRestoreDBName = "CSRestore.db";
        public const string DalvoniaCSRestoreXmlName = "RestoreInfo.xml";
        public const string BackupCacheDirectoryName = "BackupCache";
        public const string SQLBackupCacheDirectoryName = "SQLBackupCache";

        public const string ThumbsCacheFolderName = "ThumbsCache";
        public const string DeDupTempFolderName = "DeDupTemp";
        public const string FoldersTempFolderName = "FoldersCache";
        public const string OnlineTempPathName = "OnlineTemp";
        public const string xDeltaTempFolderName = "XDTemp";
        public const string RSyncTempFolderName = "SigSync";
        public const string RAWImagesCachName = "RAWTemp";
        public const string VSSCacheName = "VSSCache";
        public const string CESTempFolderName = "CSETemp";
        public const string CESSignTempName = "CSESignTemp";
        public const string DeltaBlocksTempName = "BLTemp";
        public const string hybridFailedLock = "hfail.lock";
        public const string ThemeXmlName = "theme.xml";
        public const string MSSQLDefaultInstanceName = "MSSQLSERVER";

        public const string syncedFolderName = "BigMIND Sync";

        #region Authentication

        public const string SQLServerAuthenticationFileName = "SQLServerAuthentication.xml";

        #endregion Authentication

        public const long MinBlSize = 5242880L;

        #endregion Config file names

        #region Server config files name

        public bool _bServerInit = false;
        public bool _bLastServerAndSameUser = false;
        public bool _bServerMode = false;
        public bool _bServerModeCheckInit = false;
        /// <summary>
        /// Set once in the constructor from Path.DirectorySeparatorChar, as a one-character string.
        /// </summary>
        private string OSSepChar;

        #endregion Server config files name

        #region Serialized Objects

        public KittingVars _kittingVars = new KittingVars();

        public Configurations _Configurations;

        public OnlineSettings _OnlineSettings = new OnlineSettings();

        public BrandingVars _brandingVars = new BrandingVars();
        public DalvoniaPaths _DalvoniaPaths;
        public Dictionary<int, ServerInfo> Servers = new Dictionary<int, ServerInfo>();
        public DalvoniaErrors _DalvoniaErrors;
        public CESConfig _DalvoniaCESConfig;
        public HybridConfig hybridConfig;
        public ArchiveConfig archiveConfig;

        #endregion Serialized Objects

        #endregion Dalvonia Commun Vars

        public string SysTrayAppWindowName = string.Empty;

        #region Members
        /// <summary>
        /// Gets a list of image extensions that Dalvonia should be able to identify
        /// </summary>
        public List<string> lstRWAImagesExtensions;

        public ActivationState _State = ActivationState.NotActivated;

        /// <summary>
        /// Holds the singleton instance of the class.
        /// </summary>
        private static volatile Settings uniqueInstance;

        /// <summary>
        /// Stays null unless the constructor finds logging enabled, so any log call made earlier in
        /// construction is dropped.
        /// </summary>
        private GenieLog.Logger ologger = null;

        private int _downloadThreadsCount = 1;

        #endregion Members

        #region Secure Keys

        public SecureString _FK = null;

        public SecureString _MK = null;
        public SecureString _SK = null;
        public SecureString _DK = null;
        public SecureString _RK = null;
        public SecureString _PDK = null;

        #endregion Secure Keys

        #region Disaster recover

        private readonly string disasterFileName = "csDis.xbin";

        #endregion Disaster recover

        #region Methods

        /// <summary>
        /// All three write helpers return silently when no logger was created, so callers can log
        /// without checking first.
        /// </summary>
        public void WriteLog(string message)
        {
            if (ologger == null)
                return;

            ologger.LogToFile(message);
        }

        public void WriteLogError(string message)
        {
            if (ologger == null)
                return;

            ologger.LogError(message);
        }

        public void WriteLogException(string message, Exception ex)
        {
            if (ologger == null)
                return;

            ologger.LogException(message, ex);
        }

        public bool IsForcedSSL()
        {
            try
            {
                // A feature value of exactly 1 forces SSL outright. A missing or non-numeric value
                // throws and is swallowed, and any other number fails the test; both fall through
                // to the marker check.
                if (int.Parse((string)GetValue("AppConfig:ForceSSL",
                    SettingsType.FeaturesSetting)) == 1)
                    return true;
            }
            catch (Exception) { }

            // The marker counts for less than one day after LastForcedSSL. With the marker written
            // at 10:00 UTC, a check at 09:59 the next day (0.999 days) still tests for the file. A
            // check at 10:00 (1.0 days) deletes the file and returns false.
            if ((DateTime.UtcNow - _Configurations.LastForcedSSL).TotalDays >= 1.0)
            {
                try
                {
                    // A failed delete is ignored, because the result is false either way.
                    ZlpIOHelper.DeleteFile(_DalvoniaPaths.ForceSSLMarker);
                }
                catch (Exception) { }
                return false;
            }
            else
                return ZlpIOHelper.FileExists(_DalvoniaPaths.ForceSSLMarker);
        }

        /// <summary>
        /// Writes the marker and restarts the one-day window that IsForcedSSL checks. The timestamp
        /// is saved through SaveConfig even when writing the file throws; in that case IsForcedSSL
        /// finds no file and returns false.
        /// </summary>
        public void CreateForcedSSLMarker()
        {
            try
            {
                // With no marker path configured, the method returns before the timestamp is
                // touched, so nothing is written or saved.
                if (string.IsNullOrEmpty(_DalvoniaPaths.ForceSSLMarker))
                    return;

                var a = new ZlpFileInfo(_DalvoniaPaths.ForceSSLMarker).OpenCreate();
                a.Close();
                TextWriter outfile = new StreamWriter(_DalvoniaPaths.ForceSSLMarker, false);

                outfile.WriteLine("HGU#I!@LMMNLP^v#3");

                outfile.Close();
                a.Close();
            }
            catch (Exception) { }

            _Configurations.LastForcedSSL = DateTime.UtcNow;
            SaveConfig();
        }
        #endregion Methods

        #region Core

        #region Generic Names

        public string COMPANY_NAME_GENERIC = "CloudBackup";
        public string PRODUCT_NAME_GENERIC = "{5C79C017-0261-45D2-96AD-DEFD3E256D46}";
        public string TRAY_NAME = "Dalvonia Tray";
        public string APP_WINDOW_NAME = "{12120093-C7E2-489F-B220-8E11309B8916}";
        #endregion Generic Names
        #region Constant Names
        // Client app

        public const string COMPANY_NAME = "Zenmevio";

        public const string PRODUCT_NAME = "Dalvonia";

        public const string LOG_ON_CONFIG_FILE = "params.genc";

        public const string SERVER_ACTIVATION_LOCK = "SrvAct.genc";

        public const string USER_EXIT_LOCK = "SrvExit.bin";

        public const string BRAND_OPTIONS = "gbrd.genc";

        public const string BRAND_IMAGES = "Images";

        #endregion Constant Names

        /// <summary>
        /// Converts a whole-number percentage to a fraction, so "80" gives 0.8. A missing value, or
        /// a non-integer such as "80.5", falls back to 0.75.
        /// </summary>
        public float LowQuotaPercentage
        {
            get
            {
                float percentage;
                try
                {
                    percentage =
                        int.Parse((string)GetValue("AppConfig:LowQuotaPercentage",
                            SettingsType.FeaturesSetting)) / 100.0F;
                }
                catch
                {
                    percentage = .75F;
                }
                return percentage;
            }
        }

        /// <summary>
        /// Defaults to 336 hours (14 days) when the feature value is missing or not an integer.
        /// </summary>
        public int LowStorageWarningFrequencyHours
        {
            get
            {
                int hours;
                try
                {
                    hours =
                        int.Parse((string)GetValue("AppConfig:LowStorageWarningFrequencyHours",
                            SettingsType.FeaturesSetting));
                }
                catch
                {
                    hours = 14 * 24;
                }
                return hours;
            }
        }

        /// <summary>
        /// Falls back to long.MaxValue when the feature value is absent or unparsable, so no file
        /// size can exceed the limit.
        /// </summary>
        public long MaxFileSizeToCompress
        {
            get
            {
                long maxFileSize;
                try
                {
                    maxFileSize =
                        long.Parse((string)GetValue("AppConfig:MaxFileSizeToCompress",
                            SettingsType.FeaturesSetting));
                }
                catch
                {
                    maxFileSize = long.MaxValue;
                }
                return maxFileSize;
            }
        }

        public static bool IsServiceLog { get; set; }

        public static string GetOnlineLogFileName()
        {
            return OnlineLogFileName;
        }

        /// <summary>
        /// Null or empty names are ignored, and the previously set name is kept.
        /// </summary>
        public static void SetOnlineLogFileName(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
                return;

            OnlineLogFileName = fileName;
        }

        /// <summary>
        /// pszPath must be a buffer allocated by the caller; Windows expects it to hold at least
        /// MAX_PATH characters.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [Out] StringBuilder pszPath);

        /// <summary>
        /// On success, pszPath points to memory that the caller must release with
        /// Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)]Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        /// <summary>
        /// userNameSize passes the buffer size in and returns the needed or written length.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);

        /// <summary>
        /// Gets the singleton instance of the class.
        /// </summary>
        /// <returns>The singleton instance of the class.</returns>
        public static Settings GetInstance()
        {
            // The lock ensures only one instance is created even when threads race on first
            // access. Every call takes the lock, not just the first.
            lock (syncRoot)
            {
                return uniqueInstance
                    ?? (uniqueInstance = new Settings());
            }
        }

        /// <summary>
        /// Runs the full constructor again, producing an object separate from the shared instance,
        /// with its own keys, features and logger. Changes made to it are not seen through
        /// GetInstance.
        /// </summary>
        public static Settings CreateNewInstance()
        {
            return new Settings();
        }

        /// <summary>
        /// The keys are built before branding and features load. The logger comes after both,
        /// because its path is taken from _DalvoniaPaths. Only then is the first message written.
        /// </summary>
        private Settings()
        {
            char chSep = System.IO.Path.DirectorySeparatorChar;
            OSSepChar = chSep.ToString();

            Xceed.Zip.ReaderWriter.Licenser.LicenseKey = "<XCEED_LICENSE_KEY>";

            //Initialize secure keys
            InitSecureKeys();

            try
            {
                // A failure while loading branding is swallowed, and construction continues with
                // whatever values were already set.
                bool bIsKit = this.LoadBrandingVars();
            }
            catch (Exception ex) { }

            LoadFeaturesXML();

            try
            {
                // If EnableLogging is off, no logger is created. If _DalvoniaPaths is still unset,
                // the exception is swallowed and no logger is created either. In both cases every
                // later WriteLog call does nothing.
                if (EnableLogging)
                {
                    LogSettings _logSettings =
                        new LogSettings(true, LogActionType.SaveToFile,
                            ZlpPathHelper.Combine(_DalvoniaPaths.LogsFolder, "Settings.log"), true, true, false);

                    ologger = new Logger("Settings", _logSettings);
                }
            }
            catch (Exception) { }

            WriteLog("Init Settings DONE");
        }

        /// <summary>
        /// Builds each key one character at a time from a literal. _SK is the key that
        /// LoadServerConfigFile passes to LoadSecureFile.
        /// </summary>
        private void InitSecureKeys()
        {
            _FK = new SecureString();
            foreach (char c in "<FK_KEY_PLACEHOLDER>")
                _FK.AppendChar(c);

            _MK = new SecureString();
            foreach (char c in "<MK_KEY_PLACEHOLDER>")
                _MK.AppendChar(c);

            _SK = new SecureString();
            foreach (char c in "<SK_KEY_PLACEHOLDER>")
                _SK.AppendChar(c);

            _DK = new SecureString();
            foreach (char c in "<DK_KEY_PLACEHOLDER>")
                _DK.AppendChar(c);

            _RK = new SecureString();
            foreach (char c in "<RK_KEY_PLACEHOLDER>")
                _RK.AppendChar(c);
        }

        /// <summary>
        /// Copies the key into an unmanaged BSTR so it can be read as a managed string. The finally
        /// block frees the BSTR even if the conversion throws.
        /// </summary>
        private static string SecureStringToString(SecureString value)
        {
            IntPtr valuePtr = Marshal.SecureStringToBSTR(value);
            try
            {
                return Marshal.PtrToStringBSTR(valuePtr);
            }
            finally
            {
                Marshal.FreeBSTR(valuePtr);
            }
        }

        /// <summary>
        /// Encodes as UTF-8. GetBytes adds no byte-order mark, so "é" gives exactly the two bytes
        /// C3 A9.
        /// </summary>
        public static byte[] StrToByteArray(string str)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Stores data as the only entry of a deflated, WinZip-AES encrypted zip at filePath,
        /// replacing any existing file. Returns false without touching the disk when the key, path
        /// or data is null or empty. Otherwise it returns true only once a whole write has
        /// completed.
        /// </summary>
        public static bool SaveSecureFile(string filePath, SecureString key, string data, GenieLog.Logger ologger = null)
        {
            if ((key == null || key.Length == 0) || String.IsNullOrEmpty(filePath))
                return false;

            if (String.IsNullOrEmpty(data))
                return false;

            // ReadOnly and Hidden are cleared first so that OpenCreate can overwrite an existing
            // file. If clearing them fails, the error is ignored and any resulting problem
            // surfaces as a write exception inside the retry loop.
            if (ZlpIOHelper.FileExists(filePath))
            {
                try
                {
                    var attributes = ZlpIOHelper.GetFileAttributes(filePath);
                    if ((attributes & ZetaLongPaths.Native.FileAttributes.ReadOnly) == ZetaLongPaths.Native.FileAttributes.ReadOnly
                        || (attributes & ZetaLongPaths.Native.FileAttributes.Hidden) == ZetaLongPaths.Native.FileAttributes.Hidden)
                    {
                        attributes &= ~ZetaLongPaths.Native.FileAttributes.Hidden;
                        attributes &= ~ZetaLongPaths.Native.FileAttributes.ReadOnly;
                        ZlpIOHelper.SetFileAttributes(filePath, attributes);
                    }
                }
                catch (Exception) { }
            }

            ZipWriter zipWriter = null;
            bool bCreate = false;
            int hrcounter = 0;
            // Each failed attempt sleeps 500 ms and tries again. The counter check allows up to 21
            // attempts, about ten seconds of waiting in total, before the method gives up and
            // returns false.
            do
            {
                try
                {
                    using (MemoryStream mStream = new MemoryStream())
                    {
                        byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                        mStream.Write(dataBytes, 0, dataBytes.Length);

                        using (FileStream Stream = new ZlpFileInfo(filePath).OpenCreate())
                        {
                            ZipItemLocalHeader zipItem = new ZipItemLocalHeader();
                            zipItem.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                            zipItem.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                            // The entry is named after the target file itself, so saving to
                            // C:\Data\HyConf.xml stores an entry called \HyConf.xml.
                            zipItem.FileName = "\\" + ZlpPathHelper.GetFileNameFromFilePath(filePath);
                            zipItem.EncryptionMethod = Xceed.Zip.EncryptionMethod.WinZipAes;
                            // The key is turned into a plain string only to serve as the zip
                            // library's password.
                            zipItem.EncryptionPassword = SecureStringToString(key);

                            using (zipWriter = new ZipWriter(Stream, true))
                            {
                                zipWriter.DefaultPasswordTextEncoding = Encoding.UTF8;
                                zipWriter.WriteItemLocalHeader(zipItem);

                                byte[] buffer = new byte[_nCopyBufferSize];

                                int bytesReadCounter = 0;
                                // The data has just been written, so the stream is rewound before
                                // it is copied into the entry in buffer-sized chunks.
                                mStream.Seek(0, SeekOrigin.Begin);
                                while (true)
                                {
                                    bytesReadCounter = mStream.Read(buffer, 0, _nCopyBufferSize);
                                    if (!(bytesReadCounter > 0))
                                    {
                                        break;
                                    }
                                    zipWriter.WriteItemData(buffer, 0, bytesReadCounter);
                                    buffer = new byte[_nCopyBufferSize];
                                }

                                // bCreate is set once every chunk has been written. Errors from
                                // CloseZipFile clear it and trigger a retry.
                                bCreate = true;
                                if (zipWriter != null)
                                {
                                    zipWriter.CloseZipFile();
                                }
                            }

                            if (mStream != null)
                            {
                                try
                                {
                                    mStream.Close();
                                }
                                catch { }
                            }

                            if (Stream != null)
                            {
                                try
                                {
                                    Stream.Close();
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    bCreate = false;
                    System.Threading.Thread.Sleep(500);
                    hrcounter++;
                    if (ologger != null)
                        ologger.LogException("Failed saving credentials... retry no: " + hrcounter, ex);
                }
            } while (!bCreate && hrcounter <= 20);

            if (!bCreate)
            {
                return false;
            }

            return true; //if saved successfully
        }

        #region Server Config file handling

        /// <summary>
        /// Server configuration files are decrypted with the _SK key.
        /// </summary>
        public bool LoadServerConfigFile(string filePath, ref string Output)
        {
            return LoadSecureFile(filePath, _SK, ref Output);
        }

        /// <summary>
        /// Reads an encrypted zip in the format SaveSecureFile writes and returns the entry's UTF-8
        /// text in Output. Output is left unchanged on every false result: bad arguments, a missing
        /// file, five failed attempts or empty content.
        /// </summary>
        public static bool LoadSecureFile(string filePath, SecureString key, ref string Output)
        {
            if ((key == null || key.Length == 0) || String.IsNullOrEmpty(filePath))
                return false;

            if (!ZlpIOHelper.FileExists(filePath))
                return false;

            bool bRead = false;
            int hrCounter = 0;
            String result = String.Empty;
            String errorMessage = String.Empty;

            // Retries up to five times with no pause between attempts, logging each exception
            // through the shared instance.
            do
            {
                try
                {
                    using (FileStream Stream = new ZlpFileInfo(filePath).OpenRead())
                    {
                        string sKey = SecureStringToString(key);

                        using (ZipReader zipReader = new ZipReader(Stream, sKey))
                        {
                            zipReader.UseUnsafeCompressionMethodVersions = true;
                            String x = zipReader.EncryptionPassword;

                            // Only the first entry is read; any later entries in the archive are
                            // ignored.
                            ZipItemLocalHeader item = zipReader.ReadItemLocalHeader();

                            byte[] buffer = new byte[_nCopyBufferSize];
                            int bytesRead;
                            ulong totalBytesRead = 0;
                            MemoryStream dataStream = new MemoryStream();
                            while ((bytesRead = zipReader.ReadItemData(buffer, 0, buffer.Length)) > 0)
                            {
                                dataStream.Write(buffer, 0, bytesRead);
                                totalBytesRead += (ulong)bytesRead;
                                buffer = new byte[_nCopyBufferSize];
                            }
                            result = System.Text.Encoding.UTF8.GetString(dataStream.ToArray());

                            bRead = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    bRead = false;
                    hrCounter++;
                    errorMessage = ex.Message;
                    Settings.GetInstance().WriteLogException("Exception loading secure file", ex);
                }
            } while (!bRead && hrCounter < 5);

            // An entry that decrypts but contains no text also counts as a failure.
            if (!bRead || result.Length <= 0)
            {
                return false;
            }

            Output = result;
            return true;
        }
        #endregion Server Config file handling

        /// <summary>
        /// Returns false when streaming is off or the account uses intelligent archive. Otherwise
        /// it compares the size with the thumbSizeBytes threshold.
        /// </summary>
        public static bool NeedGenerateThumb(long imageSize)
        {
            if (!GetInstance()._Configurations.EnableStream
                || GetInstance()._OnlineSettings.IsIntelligentArchive)
                return false;

            // The cast to ulong turns a negative size into a huge value. For example, -1 becomes
            // 18446744073709551615, which yields false for any threshold below that maximum.
            return ((ulong)imageSize <= GetInstance()._Configurations.thumbSizeBytes);
        }

        public static long MaximumImageSizeToThumb { get; set; }
        #endregion Core
    }
}
