/*
 * Resolves the brand image folder, reads brand and feature values, and formats arbitrary text as
 * an XPath literal. The feature getters all call GetValue with SettingsType.FeaturesSetting. They
 * turn a missing, empty or unparsable value into a default or a false result instead of an
 * exception. GetDownloadThreadsCount only reports the field that SetDownloadThreadCount stores, so
 * the setter must run first for the count to reflect a per-core figure. The class also holds
 * process-wide static state shared by every instance: two settings dictionaries, a logging switch
 * and several public lock objects.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Resources;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using System.Net.Mail;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Security.Principal;
using ZetaLongPaths;

namespace Dalvonia
{
    public sealed partial class Settings
    {
        #region Name

        // skin related setting
        public string GetBrandImagesPath()
        {
            // CommonApplicationData is the machine-wide folder for all users, so every account
            // resolves the same brand folder.
            string dataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // The generic company and product names are tried first, giving
            // dataPath\COMPANY_NAME_GENERIC\PRODUCT_NAME_GENERIC\BRAND_IMAGES.
            string brandImagesPath = ZlpPathHelper.Combine(dataPath,
                                                            COMPANY_NAME_GENERIC);
            brandImagesPath = ZlpPathHelper.Combine(brandImagesPath,
                                                             PRODUCT_NAME_GENERIC);

            brandImagesPath = ZlpPathHelper.Combine(brandImagesPath,
                                                             BRAND_IMAGES);

            if (!ZlpIOHelper.DirectoryExists(brandImagesPath))
            {
                // The generic path is kept so it can be returned when the specific folder is
                // missing too. In that case the caller gets a path that does not exist and must
                // check before reading from it.
                string temp = brandImagesPath;

                brandImagesPath = ZlpPathHelper.Combine(dataPath,
                                                        COMPANY_NAME);
                brandImagesPath = ZlpPathHelper.Combine(brandImagesPath,
                                                                 PRODUCT_NAME);

                brandImagesPath = ZlpPathHelper.Combine(brandImagesPath,
                                                        BRAND_IMAGES);

                if (!ZlpIOHelper.DirectoryExists(brandImagesPath))
                { brandImagesPath = temp; }
            }

            return brandImagesPath;
        }

        // check the brandOptions.xml and see if it has the
        // welcome screen enabled. If so, assumes this brand
        // is for AOS. If not, assumes brand is a default Dalvonia
        // for BZC
        public bool IsAOSBrand()
        {
            // No brand options file at all means the method returns false.
            string brandOptionsFullName = GetBrandOptionsPath();
            
            bool bAOS = false;

            if (ZlpIOHelper.FileExists(brandOptionsFullName))
            {
                XmlDocument BrandDoc = new XmlDocument();
                // Load is outside the try, so an unreadable or malformed file throws to the caller
                // instead of producing false.
                BrandDoc.Load(brandOptionsFullName);

                try
                {
                    XmlNode node = BrandDoc.SelectSingleNode("Brand/Config/EnableWelcomeScreen");
                    // The comparison is exact and case-sensitive: only the text "true" gives true,
                    // while "True", " true" or a missing node give false.
                    if (node != null)
                        bAOS = (node.InnerText == "true");
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return bAOS;
        }

        public int GetDownloadThreadsCount()
        {
            // Returns only what SetDownloadThreadCount last stored; settings are not read here.
            return _downloadThreadsCount;
        }

        public void SetDownloadThreadCount(int countPerCore)
        {
            // Zero is the only special case and gives a single thread. Any other value scales with
            // the logical processor count, e.g. 5 per core on 8 processors gives 40.
            if (countPerCore == 0)
                _downloadThreadsCount = 1; //to experiment

            else
                _downloadThreadsCount = Environment.ProcessorCount * countPerCore;
        }

        public int GetDownloadThreadsCountFromSettings()
        {
            // The cast assumes GetValue returns a string or null for this key.
            string maxThreadsPerCore = (string)GetValue("AppConfig:MaxDownloadThreadsPerCore", SettingsType.FeaturesSetting);

            // 5 per core is the default both when the key is missing or empty and when parsing
            // fails. For example, "abc" or "99999999999" (overflow) give 5, while "3" gives 3.
            int count = 5;

            if (!String.IsNullOrEmpty(maxThreadsPerCore))
            {
                try
                {
                    // Zero and negative numbers parse fine and are returned as they are.
                    count = Int32.Parse(maxThreadsPerCore);
                }
                catch (Exception)
                {
                    count = 5;
                }
            }

            return count;
        }

        // returns true if the local_feature.xml file contains a <AppConfig> node in which the facebook key is present with a non empty value
        public bool GetFacebookAppID(out string appID)
        {
            // The out parameter is assigned before the try so it is defined even when GetValue
            // throws.
            appID = "";

            try
            {
                appID = (string)GetValue("AppConfig:FacebookID", SettingsType.FeaturesSetting);

                return !String.IsNullOrEmpty(appID);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // returns true if the local_feature.xml file contains a <AppConfig> node in which the google keys are present with a non empty value
        public bool GetGoogleAppIDAndSecret(out string appID, out string appSecret, out string redirectURL)
        {
            // All three outs start empty so they are defined on every return path.
            appID = "";
            appSecret = "";
            redirectURL = "";

            try
            {
                appID = (string)GetValue("AppConfig:GoogleID", SettingsType.FeaturesSetting);
                appSecret = (string)GetValue("AppConfig:GoogleSecret", SettingsType.FeaturesSetting);
                redirectURL = (string)GetValue("AppConfig:GoogleRedirectURL", SettingsType.FeaturesSetting);

                // True only when all three values are non-empty. On false, some outs may still
                // hold values read before the empty one or before an exception, so callers should
                // ignore them.
                return !String.IsNullOrEmpty(appID) && !String.IsNullOrEmpty(appSecret) && !String.IsNullOrEmpty(redirectURL);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Return a valid XPath literal
        /// </summary>
        /// <param name="value">a string</param>
        /// <returns>an XPath literal, equivalent to value</returns>
        /// <example>
        ///     XPathLiteral("a test")
        ///     returns "'a test'"
        ///     
        ///     XPathLiteral("it's")
        ///     returns "\"it's\""
        /// 
        ///     XPathLiteral("Quote \" and apostrophe ' characters")
        ///     returns "concat(\"Quote \", '\"', \" and apostrophe ' characters\")
        ///     
        ///     XPathLiteral("ab'cd\"ef'\"\"'gh")
        ///     returns "concat(\"ab'cd\", '\"', \"ef'\", '\"', '\"', \"'gh\")
        ///     
        /// </example>
        public static string XPathLiteral(string value)
        {
	        // if the value contains no apostrophes
	        if (value.Contains("'") == false)
	        {
	            // put in apostrophes
                return "'" + value + "'";
	        }

            // if the value contains no quotation marks
            else if (value.Contains("\"") == false)
	        {
                // put in quotation marks
                return "\"" + value + "\"";
	        }

            // otherwise, the value contains both apostrophes and quotation marks
	        else
	        {
	            // build a string to be returned
            StringBuilder sb = new StringBuilder();
	
	            // open the concat() function
	            sb.Append("concat(");
	
	            // split the string at the quotation marks
		        String[] substrings = value.Split('"');
	
	            // for each of the substrings
		        for (int i = 0; i < substrings.Length ; i++)
		        {
			        // A comma is needed before the next '"' argument whenever something precedes
			        // it, either an earlier piece (i > 0) or this one. For a"b'c the split gives
			        // "a" and "b'c", producing concat("a", '"', "b'c"). For "x' the empty first
			        // piece adds nothing, giving concat('"', "x'").
			        bool bConcatTookPlace = i > 0;
			
			        // if the string is not empty
			        if (substrings[i] != "")
			        {
			            // if this substring is not the first
				        if (i > 0)
		                {
				            // put in a comma
			                sb.Append(", ");
			            }

			            // put quotation marks around the substring
			            sb.Append("\"");
			            // No escaping is needed inside the double-quoted piece, because the split
			            // removed every quotation mark and apostrophes are legal there.
			            sb.Append(substrings[i]);
			            sb.Append("\"");
			
			            bConcatTookPlace = true;
			        }
			
			        // if this substring is not the last one
			        if (i < substrings.Length - 1)
			        {
			            // if a previous concatenation has already taken place
			            if (bConcatTookPlace)
			            {
			                // add a comma
				            sb.Append(", ");
		                }
			
			            // add the apostrophes
			            sb.Append("'\"'");
		            }
		        }
	
	            // close the concat() function
	            sb.Append(")");
	
	            // Each quotation mark in value becomes one '"' argument between the pieces. Value
	            // must not be null, since the first Contains call would throw.
	            return sb.ToString();
	        }
        }
        #endregion

        #region Copy Buffer Size
        /// <summary>
        /// Static, so one value serves every Settings instance in the process.
        /// </summary>
        private static int _nCopyBufferSize = 2048;
        #endregion Copy Buffer Size

        #region Enumerations
        /// <summary>
        /// Enums value represents different Settings Type. values should follows FeaturesSetting.xml Node Order. True = Required
        /// </summary>
        public enum SettingsType : int
        {
            /// <summary>
            /// FeaturesSetting:RegionRestSettings:FirstRequestSettings. True
            /// </summary>
            OnlineSetup = 1,

            /// <summary>
            /// FeaturesSetting:RegionRestSettings. True
            /// </summary>
            FeaturesSetting = 2,

            /// <summary>
            /// FeaturesSetting:AppConfig. False
            /// </summary>
            ConfigSettings = 3,
            FLAGS_USER_VARS = OnlineSetup,
            FLAGS_APP_CONFIG = FeaturesSetting,
            IniFile = FeaturesSetting,
            Configurations = FeaturesSetting,
            OnlyRead = FeaturesSetting,
            MACHINE = FeaturesSetting,
            STRING = OnlineSetup,
            User = FeaturesSetting,
            AppSettings = FeaturesSetting
        }

        /// <summary>
        /// Names of the user values (OnlineSetup).
        /// </summary>
        public static class SettingsKeys
        {
            public const string Email = "Email";
            public const string Password = "Password";
        }

        /// <summary>
        /// BZC 1.0 Exit Codes
        /// </summary>
        public enum ActivationOptionsExitCodes : int
        {
            /// <summary>
            /// These are process exit codes: -1 is the only error, while both 0 and 1 mean success,
            /// so callers must not treat a nonzero code as failure.
            /// </summary>
            Error = -1,
            RestoreAndContinueSeccess = 0,
            GeneralSuccess = 1
        }

        /// <summary>
        /// Activation States
        /// </summary>
        public enum ActivationState : int
        {
            /// <summary>
            /// The explicit numbers keep each state's value fixed. New states go at the end, as
            /// PendingDataSelectionEx through PendingMigration do, so existing values never shift.
            /// </summary>
            FullyActivated = 0,
            PendingDataSelection = 1,
            PendingSettings = 2,
            NotActivated = 3,
            StateError = 4,
            PendingDataSelectionEx = 5,
            PendingSettingsEx = 6,
            PendingMigration = 7,
            AS_FULLY_ACTIVATED = FullyActivated,
            AS_WAITING_DATA_SELECTION = PendingDataSelection,
            AS_WAITING_SETTINGS_SELECTION = PendingSettings,
            AS_WAITING_ACTIVATION = NotActivated,
            AS_WAITING_INSTALLATION = 8,
            AS_WAITING_SIGNUP = 9,
            Suspended = 10,
            Locked = 11
        }

        /// <summary>
        /// The numbering follows the Windows EXTENDED_NAME_FORMAT values, hence the gaps at 4, 5
        /// and 11.
        /// </summary>
        private enum EXTENDED_NAME_FORMAT : int
        {
            NameUnknown = 0,
            NameFullyQualifiedDN = 1,
            NameSamCompatible = 2,
            NameDisplay = 3,
            NameUniqueId = 6,
            NameCanonical = 7,
            NameUserPrincipal = 8,
            NameCanonicalEx = 9,
            NameServicePrincipal = 10,
            NameDnsDomain = 12
        }
        #endregion Enumerations

        private static string OnlineLogFileName = "OnlineLog.txt";

        /// <summary>
        /// Static, so a single dictionary is shared by the whole process, as is _OnlineSetup below.
        /// </summary>
        private static Dictionary<string, object> _FeaturesSetting = new Dictionary<string, object>();

        private static Dictionary<string, object> _OnlineSetup = new Dictionary<string, object>();

        private static readonly object syncRoot = new object();
        public static bool EnableLogging = true;

        /// <summary>
        /// Used to sync writing operation on Log file
        /// </summary>
        private static object _lockObj = new object();

        /// <summary>
        /// These locks are public so code outside this class can serialize access to the same
        /// shared state; every party must lock the same object for that to hold.
        /// </summary>
        public static object _featuresLock = new object();
        public static object _userInfoLock = new object();
        public static object _cesSettingsLock = new object();
        public static object _machineInfoLock = new object();
    }
}
