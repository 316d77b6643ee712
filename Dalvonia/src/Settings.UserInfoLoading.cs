/*
 * Persists and restores the Settings singleton's state. The hybrid password protection flag and
 * credentials go through SaveSecureFile and LoadSecureFile with the _MK key. Account limits,
 * feature flags and forced caps are read from the user info file into _OnlineSettings.
 * LoadOnlineSettings and LoadDefaultForceCaps pull values through GetValue from the features
 * settings, and LoadOnlineSetupXML flattens onlinesetup.xml, found beside the executing assembly,
 * into _OnlineSetup. LoadUserInfo runs under _userInfoLock and reads each field in its own try
 * block, so one missing or malformed node leaves the others unaffected. BuildHybridPath and
 * EmptyDirectory are static folder helpers, and BuildHybridPath drops a marker file in the job
 * folder whenever it fails.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Configuration;
using System.Security;
using System.Reflection;


using System.Xml;

using System.Security.Cryptography.X509Certificates;
using ZetaLongPaths;
using System.Linq.Expressions;

namespace Dalvonia
{
	/// <summary>
	/// Summary description for Settings.
	/// </summary>
	public sealed partial class Settings
	{
		#region File Handling
		/// <summary>
		/// Writes a Root element with three children. The flag is stored as "1" or "0", and a null
		/// or whitespace-only name or password is stored as an empty string, which
		/// LoadHybridPasswordProtectionFile reads back as such.
		/// </summary>
		public void SaveHybridPasswordProtectionFile()
		{
			XmlDocument doc = new XmlDocument();
			XmlNode RootNode = doc.CreateElement("Root");

			XmlElement EnabledHybridPasswordProtectionElem = doc.CreateElement("EnabledHybridPasswordProtection");
			EnabledHybridPasswordProtectionElem.InnerText = _Configurations.EnabledHybridPasswordProtection?"1":"0";
			RootNode.AppendChild(EnabledHybridPasswordProtectionElem);

			XmlElement HybridPasswordProtectionUserNameElem = doc.CreateElement("HybridPasswordProtectionUserName");
			HybridPasswordProtectionUserNameElem.InnerText = string.IsNullOrWhiteSpace(_Configurations.HybridPasswordProtectionUserName)?"":_Configurations.HybridPasswordProtectionUserName;
			RootNode.AppendChild(HybridPasswordProtectionUserNameElem);

			XmlElement HybridPasswordProtectionPasswordElem = doc.CreateElement("HybridPasswordProtectionPassword");
			HybridPasswordProtectionPasswordElem.InnerText = string.IsNullOrWhiteSpace(_Configurations.HybridPasswordProtectionPassword)?"":_Configurations.HybridPasswordProtectionPassword;
			RootNode.AppendChild(HybridPasswordProtectionPasswordElem);

			doc.AppendChild(RootNode);
			SaveSecureFile(_DalvoniaPaths.HybridPasswordProtectionFilePath,_MK,doc.OuterXml);
		}

		/// <summary>
		/// Mirrors SaveHybridPasswordProtectionFile. The decrypted text is parsed outside every try
		/// block, so a parse failure reaches the caller before any field changes. After that, each
		/// missing node raises a null reference that is caught and turned into a default.
		/// </summary>
		private void LoadHybridPasswordProtectionFile()
		{
			string data = string.Empty;
			LoadSecureFile(_DalvoniaPaths.HybridPasswordProtectionFilePath,_MK,ref data);
			XmlDocument doc = new XmlDocument();
			doc.InnerXml = data;
			try
			{
				// Any text other than "0" counts as enabled, so both "1" and an unexpected value
				// like "yes" enable it.
				_Configurations.EnabledHybridPasswordProtection = doc.SelectSingleNode("Root/EnabledHybridPasswordProtection").InnerText != "0";
			}
			catch
			{
				_Configurations.EnabledHybridPasswordProtection = false;
			}
			try
			{
				_Configurations.HybridPasswordProtectionUserName = doc.SelectSingleNode("Root/HybridPasswordProtectionUserName").InnerText;
			}
			catch (Exception)
			{
				_Configurations.HybridPasswordProtectionUserName = "";
			}
			try
			{
				_Configurations.HybridPasswordProtectionPassword = doc.SelectSingleNode("Root/HybridPasswordProtectionPassword").InnerText;
			}
			catch (Exception)
			{
				_Configurations.HybridPasswordProtectionPassword = "";
			}
		}

		#endregion
		
		#region Standalone Functions
		/// <summary>
		/// Deletes every file and then every subdirectory tree inside the folder, but keeps the
		/// folder itself. A missing folder is a no-op, and an item that cannot be deleted is
		/// skipped silently so the rest are still attempted.
		/// </summary>
		public static void EmptyDirectory(string DirectoryPath)
		{
			if (!ZlpIOHelper.DirectoryExists(DirectoryPath))
				return;
			ZlpDirectoryInfo di = new ZlpDirectoryInfo(DirectoryPath);

			foreach (ZlpFileInfo fi in di.GetFiles())
			{ 
				try
				{
					fi.Delete(); 
				} 
				catch (Exception)
				{ 
				}
			}

			foreach (ZlpDirectoryInfo subdir in di.GetDirectories())
			{
				try
				{
					subdir.Delete(true);
				}
				catch (Exception)
				{ 
				}
			}
		}
		
		/// <summary>
		/// Returns true with HybridFolder set to a newly created, write-tested folder, or false
		/// with HybridFolder empty. The candidate is newFolder, then HybridFolderName, then the
		/// machine name, then the user name. For example, base D:\Share on machine M for user U
		/// gives D:\Share\&lt;HybridFolderName&gt;\M\U, which DataXMLGenerator.GetFilteredPath then
		/// maps to the path actually used.
		/// </summary>
		public static bool	BuildHybridPath(string newFolder, out string HybridFolder)
		{
			HybridFolder = string.Empty;
			// Every failure path creates this marker in the job folder if it is not already there;
			// this method never reads or removes it.
			string HybridFailedLockFile = ZlpPathHelper.Combine(GetInstance()._DalvoniaPaths.JobFolder, hybridFailedLock);
			
			newFolder = ZlpPathHelper.Combine(newFolder,GetInstance().HybridFolderName);
		
			newFolder = ZlpPathHelper.Combine(newFolder, Environment.MachineName); //build with PCname
			newFolder = ZlpPathHelper.Combine(newFolder, Environment.UserName); //and username
		
			// Converts alternate separators to the primary one before filtering, so on Windows a/b
			// becomes a\b.
			newFolder = newFolder.Replace(Path.AltDirectorySeparatorChar,Path.DirectorySeparatorChar);
			newFolder = newFolder.Replace("//","/");
		
			List<string> Dirs = DataXMLGenerator.GetFilteredPath(newFolder);
			// An empty result from GetFilteredPath fails at once; otherwise only the first entry
			// is used.
			if (Dirs.Count == 0)
			{
				if (!ZlpIOHelper.FileExists(HybridFailedLockFile))
				{
					FileStream fs = new ZlpFileInfo(HybridFailedLockFile).OpenCreate(); //Create the lock file to prevent continuous hybrid trial
					if (fs!=null)
						fs.Close();
				}
				return false;
			}
			else
			{
				newFolder = Dirs[0];
			
				// A new folder is created and then proved writable by creating and deleting
				// dummy.txt. Any exception, including the explicit one when the file does not
				// appear, ends in the failure marker and false.
				if (!ZlpIOHelper.DirectoryExists(newFolder))
				{ //not exist, means no conflict no rebuild path
					try
					{
					
						ZlpIOHelper.CreateDirectory(newFolder);
						
						FileStream fs = new ZlpFileInfo(ZlpPathHelper.Combine(newFolder,"dummy.txt")).OpenCreate();
						if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(newFolder,"dummy.txt")))
							throw new Exception("Could not write into specified directory");

						if (fs!=null)
							fs.Close();
						ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(newFolder,"dummy.txt"));
					}
					catch (Exception)
					{
						if (!ZlpIOHelper.FileExists(HybridFailedLockFile))
						{
							FileStream fs = new ZlpFileInfo(HybridFailedLockFile).OpenCreate(); //Create the lock file to prevent continuous hybrid trial
							if (fs!=null)
								fs.Close();
						}
						return false;
					}

				}
				else
					//meaning if dir is exist, then build unique and new dir from the initial one
				{
					// An existing folder is never reused. Trailing slashes are trimmed and "(0)",
					// "(1)", and so on are appended until an unused name is found, so if ...\U and
					// ...\U(0) both exist the result is ...\U(1).
					int n = 0; //counter for dir pathname extension
					string TempDir = newFolder;
					TempDir = TempDir.TrimEnd(new char[]{'\\','/'});
					do
					{
						newFolder = TempDir + "("+n.ToString()+")"; //generate path pattern
						n++;
					}while (ZlpIOHelper.DirectoryExists(newFolder)); //till dir is not exist

					// A creation error is ignored here because the write test below fails anyway
					// when the folder does not exist, which leads to the same failure handling.
					try
					{
					
						ZlpIOHelper.CreateDirectory(newFolder);
					}
					catch (Exception)
					{
					}
					try
					{
						FileStream fs = new ZlpFileInfo(ZlpPathHelper.Combine(newFolder,"dummy.txt")).OpenCreate();
						if (!ZlpIOHelper.FileExists(ZlpPathHelper.Combine(newFolder,"dummy.txt")))
							throw new Exception("Could not write into specified directory");

						if (fs!=null)
							fs.Close();

						ZlpIOHelper.DeleteFile(ZlpPathHelper.Combine(newFolder,"dummy.txt"));
					}
					catch (Exception)
					{
						if (!ZlpIOHelper.FileExists(HybridFailedLockFile))
						{
							FileStream fs = new ZlpFileInfo(HybridFailedLockFile).OpenCreate(); //Create the lock file to prevent continuous hybrid trial
							if (fs!=null)
								fs.Close();
						}
						return false;
					}

				}

				HybridFolder = newFolder;
				return true;
				
			}
		}
		#endregion

		#region Online Config
		/// <summary>
		/// OnlineSetup.xml is a global parameter setting that wouldn't changed unless specified by Admin
		/// LoadOnlineSetup it to the memory, Key of all parameters are in sent format.
		/// Some parameters use getsetting instead because it may overridden by OnlineConfig.xml
		/// </summary>
		public bool LoadOnlineSetupXML()
		{
			// Reads onlinesetup.xml from the folder holding the executing assembly. _OnlineSetup
			// is replaced only after every step succeeds, so a missing file, bad XML or a
			// duplicate element name returns false and keeps the previous dictionary.
			try
			{
				string assPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(System.Reflection.Assembly.GetExecutingAssembly().Location);
				// Load the XmlDocument with the XML.
				XmlDocument doc2 = new XmlDocument();
				doc2.Load(assPath+OSSepChar+"onlinesetup.xml");

				string raw = doc2.OuterXml;
				
				Dictionary<string,object> ParsedXML = new Dictionary<string,object>(); 
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(raw);
				//Return all xml child nodes.
				XmlNodeList nodes = doc.SelectNodes("/root");
				foreach ( XmlNode node in nodes )
				{
					ParseSubOnlineSetupXML(node.OuterXml,ref ParsedXML);
				}
				_OnlineSetup = ParsedXML;

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Fills _OnlineSettings first from the features settings and then from the arguments. Any
		/// value that fails to parse returns false at that point: fields already assigned stay
		/// updated, while later ones, including the credentials, are untouched. Only
		/// ShutdownWaitTime has its own fallback.
		/// </summary>
		public bool LoadOnlineSettings(string email,string password,string machineGUID,string machineName,string systemAccount,string encryptionPassword, string serverURL = "")
		{
			try
			{
				_OnlineSettings.ClientName = (string)GetValue("AppConfig:ClientName",SettingsType.FeaturesSetting);
				// A branded build with a reseller service URL overrides the configured server
				// page.
				if(_brandingVars.IsBranded && !string.IsNullOrEmpty(_brandingVars.ResellerServiceURL))
				{
					_OnlineSettings.ServerURL = _brandingVars.ResellerServiceURL;
				}
				else
				{
					_OnlineSettings.ServerURL = (string)GetValue("AppConfig:ServerPageName",SettingsType.FeaturesSetting);
				}
				_OnlineSettings.SignupServerURL = (string)GetValue("AppConfig:SignupServerPageName",SettingsType.FeaturesSetting);
				
				_OnlineSettings.BufferSize = int.Parse(GetValue("AppConfig:BufferSize",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.ChunkSize = long.Parse(GetValue("AppConfig:ChunkSize",SettingsType.FeaturesSetting).ToString());
				
				_OnlineSettings.LogEnabled = bool.Parse(GetValue("AppConfig:LogEnabled",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.LogLevel = int.Parse(GetValue("AppConfig:LogLevel",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.LogPath = (string)GetValue("AppConfig:LogPath",SettingsType.FeaturesSetting);

				_OnlineSettings.LongPathFolder = (string)GetValue("AppConfig:LongPathFolder",SettingsType.FeaturesSetting);
				_OnlineSettings.MaxDownloadedFilesPerGroup = int.Parse(GetValue("AppConfig:MaxFileDownloadPerGroup",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxDownloadFileSize = long.Parse(GetValue("AppConfig:DownloadMaxSize",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxNameLength = int.Parse(GetValue("AppConfig:MaxNameLength",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxSpeed = long.Parse(GetValue("AppConfig:MaxSpeed",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxTransfer = int.Parse(GetValue("AppConfig:MaxTransfer",SettingsType.FeaturesSetting).ToString());
				
				_OnlineSettings.MaxUploadedFilesPerGroup = int.Parse(GetValue("AppConfig:MaxFileUploadPerGroup",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MaxUploadFileSize = long.Parse(GetValue("AppConfig:UploadMaxSize",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.MergeFolder = (string)GetValue("AppConfig:MergeFolder",SettingsType.FeaturesSetting);
				_OnlineSettings.MinUpdateRate = int.Parse(GetValue("AppConfig:MinUpdateRate",SettingsType.FeaturesSetting).ToString());
				_OnlineSettings.TempDir = (string)GetValue("AppConfig:TempDir",SettingsType.FeaturesSetting);
				_OnlineSettings.Throttle = bool.Parse(GetValue("AppConfig:Throttle",SettingsType.FeaturesSetting).ToString());
				// IntelligentArchive is stored as a number and only 1 means on; text such as
				// "true" throws and fails the whole load.
				_OnlineSettings.IsIntelligentArchive = int.Parse(GetValue("AppConfig:IntelligentArchive",SettingsType.FeaturesSetting).ToString()) == 1;
				try
				{
					_OnlineSettings.ShutdownWaitTime = ulong.Parse(GetValue("AppConfig:ShutdownWaitTime",SettingsType.FeaturesSetting).ToString());
				}
				catch (Exception)
				{
					// Used when the value is missing or is not a non-negative integer that fits in
					// ulong.
					_OnlineSettings.ShutdownWaitTime = 30;
				}

				_OnlineSettings.Email = email;
				_OnlineSettings.Password = password;
				_OnlineSettings.MachineGUID = machineGUID;
				_OnlineSettings.MachineName = machineName;
				_OnlineSettings.SystemAccount = systemAccount;
				
				// A null or empty encryption password clears both the plain and the hashed value.
				// Otherwise the GetSHA hash is kept alongside the plain text.
				if(!string.IsNullOrEmpty(encryptionPassword))
				{
					_OnlineSettings.EncryptionPassword = encryptionPassword;
					_OnlineSettings.HashedEncryptionPassword = GetSHA(encryptionPassword);
				}
				else
				{
					_OnlineSettings.EncryptionPassword = null;
					_OnlineSettings.HashedEncryptionPassword = null;
				}


				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns the full path of SmartSelection.xml in the application base directory, or an
		/// empty string when that file is absent, so callers must test for empty rather than null.
		/// </summary>
		public string GetSmartSelectionRootPath()
		{
			string MainDirectory = AppDomain.CurrentDomain.BaseDirectory;

			if (ZlpIOHelper.FileExists(MainDirectory + OSSepChar + "SmartSelection.xml"))
			{
				return MainDirectory + OSSepChar + "SmartSelection.xml";
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Get recursive sub Node in XML and return to ParsedXML dictionary 
		/// </summary>
		/// <param name="XML"></param>
		/// <param name="ParsedXML"></param>
		private void ParseSubOnlineSetupXML(string XML,ref Dictionary<string,object> ParsedXML)
		{
			string root = string.Empty;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(XML);
			XmlNode node = doc.FirstChild;
				
				if (node.Attributes["name"]!=null)
				{
					root = node.Attributes["name"].Value;
				}
				// Flattens one level only: each direct child becomes a key named after its
				// element, with its inner text as the value. So <root><A>1</A><B>x</B></root> adds
				// A="1" and B="x". Dictionary.Add throws on a repeated child name, which aborts
				// LoadOnlineSetupXML.
				XmlNodeList subnodes = doc.SelectNodes(node.Name+"/*");
				foreach ( XmlNode subnode in subnodes )
				{
					ParsedXML.Add(subnode.Name,subnode.InnerText);
				}
		}
		/// <summary>
		/// Get recursive sub Node in XML and return to ParsedXML dictionary 
		/// </summary>
		/// <param name="XML"></param>
		/// <param name="ParsedXML"></param>
		private void ParseSubXML(string XML,ref Dictionary<string,object> ParsedXML)
		{
			string root = string.Empty;
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(XML);
			XmlNode node = doc.FirstChild;
				
				if (node.Attributes["name"]!=null)
				{
					root = node.Attributes["name"].Value;
				}
				// Each child must carry name and value attributes; the key joins the parent's name
				// attribute and the child's name with a colon. A parent named AppConfig with a
				// child named ClientName and value X adds "AppConfig:ClientName" = "X". Without a
				// parent name the key starts with ":". A child missing either attribute throws, as
				// does a repeated key.
				XmlNodeList subnodes = doc.SelectNodes(node.Name+"/*");
				foreach ( XmlNode subnode in subnodes )
				{
					ParsedXML.Add(root+":"+subnode.Attributes["name"].Value,subnode.Attributes["value"].Value);
				}
		}

		#endregion
		#region userconfig
		/// <summary>
		/// Appends the internal extension list from the features settings to the configured forced
		/// VSS extensions, then strips asterisks and spaces, lower-cases the result and splits on
		/// semicolons. Example: "*.MDB; *.pst" plus ".edb" becomes "*.MDB; *.pst;.edb", then
		/// ".mdb;.pst;.edb", giving three entries; empty segments are dropped.
		/// </summary>
		public List<string> GetForcedVSSExts()
		{
			string exts = _Configurations.ForcedVssExt;
			// If the internal list cannot be read, only the user's extensions are returned.
			try
			{
				string vss_extentions = (string) GetValue("AppConfig:InternalVssExtensions",SettingsType.FeaturesSetting);
				exts +=( exts.EndsWith(";")? vss_extentions : ";" + vss_extentions);
				
			}
			catch (Exception)
			{
				
			}

			exts = exts.Replace("*","").ToLower();
			exts = exts.Replace(" ","").ToLower();
			string [] arr = exts.Split(new char[]{';'},StringSplitOptions.RemoveEmptyEntries);
		
			return new List<string>(arr);

		}

		/// <summary>
		/// A null setting yields a list holding only ".pst", while an empty string yields an empty
		/// list, so removing the value and clearing it behave differently. Otherwise the cleanup
		/// matches GetForcedVSSExts.
		/// </summary>
		public List<string> GetForcedBlockLevelExts()
		{
			if(_Configurations.BlockLevelExt != null)
			{
				string blockExts = _Configurations.BlockLevelExt;
				blockExts = blockExts.Replace("*", "").ToLower();
				blockExts = blockExts.Replace(" ", "").ToLower();
				string[] arrayBlockExts = blockExts.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				return new List<string>(arrayBlockExts);
			}
			return new List<string> { ".pst" };
		}

		

		/// <summary>
		/// Loads nothing. It returns false only when all five non-compression lists and
		/// ForceCompressFiles are null or empty, and true if any one of them has text.
		/// </summary>
		public bool LoadNonCompressionExtensions()
		{
			if(string.IsNullOrEmpty(_Configurations.NonCompArchives)&&
				string.IsNullOrEmpty(_Configurations.NonCompAudio)&&
				string.IsNullOrEmpty(_Configurations.NonCompDocuments)&&
				string.IsNullOrEmpty(_Configurations.NonCompImages)&&
				string.IsNullOrEmpty(_Configurations.NonCompVideo)&&
				string.IsNullOrEmpty(_Configurations.ForceCompressFiles))
			{ 
				return false;
			}

			return true;
		}

		#endregion

		#region Online Setting
		public void ReloadConfig(string Key)
		{ 
	
		}

		/// <summary>
		/// Reads ForceCaps:CAP1, CAP2, and so on from the features settings until the first empty
		/// value, splitting each "key|value" into two unsigned numbers; "100|5" maps 100 to 5.
		/// Entries are ordered by DescendCompare, and a repeated key keeps the last value.
		/// </summary>
		public SortedDictionary<ulong,ulong> LoadDefaultForceCaps()
		{
			SortedDictionary<ulong,ulong> forcedCaps = new SortedDictionary<ulong,ulong>(new DescendCompare()); 
			int n = 1;
			string raw = string.Empty;
			do
			{
				raw = (string) GetValue(string.Format("ForceCaps:CAP{0}",n),SettingsType.FeaturesSetting);
				
				if (raw.Length > 0)
				{
					// A malformed entry is skipped, but the counter still advances so the scan
					// continues with the next CAP number.
					try
					{
						string[] sup = raw.Split(new char[]{'|'},StringSplitOptions.RemoveEmptyEntries);
						ulong key = Convert.ToUInt64(sup[0]);
						forcedCaps[key] = Convert.ToUInt64(sup[1]);
					}
					catch (Exception )
					{

					}
					n++;
				}
				

			}while(raw.Length>0);

			return forcedCaps;
		}
		#endregion

		/// <summary>
		/// Switches the request to the storage kind the account actually has. A cold storage
		/// request with no cold storage quota but some regular space returns false; a regular
		/// request with no regular space but some cold storage returns true. In every other case,
		/// including both quotas zero, the argument is returned unchanged.
		/// </summary>
		public static bool ValidateColdStorageitem(bool bIsColdStorage)
		{
			if (bIsColdStorage)
			{
				if (GetInstance()._OnlineSettings.TotalColdStorageAccount == 0ul)
				{
					if (GetInstance()._OnlineSettings.TotalSpaceAccount != 0ul)
					{
						return false;
					}
				}
			}
			else
			{
				if (GetInstance()._OnlineSettings.TotalSpaceAccount == 0ul)
				{
					if (GetInstance()._OnlineSettings.TotalColdStorageAccount != 0ul)
					{
						return true;
					}
				}
			}
			
			return bIsColdStorage;
		}

		#region "User Info File Settings"
		/// <summary>
		/// Refreshes _OnlineSettings from the user info file while holding _userInfoLock. Without
		/// the file, only the forced caps are reset to the feature defaults. Numeric fields with a
		/// missing or unparsable node keep their previous values, while most flags fall back to
		/// false, so the result can mix fresh and older data.
		/// </summary>
		public void LoadUserInfo()
		{
			lock (_userInfoLock)
			{
				if (!ZlpIOHelper.FileExists(_DalvoniaPaths.UserInfoPath))
				{
					try
					{
						_OnlineSettings.ForcedCaps = LoadDefaultForceCaps();
					}
					catch (Exception)
					{
					}
					return;
				}

				XmlDocument doc = new XmlDocument();
				
				try
				{
					try
					{

						string data = string.Empty;
						// Monitor lets the same thread re-enter _userInfoLock, so this inner lock
						// does not block.
						lock (_userInfoLock)
						{
							LoadSecureFile(_DalvoniaPaths.UserInfoPath, _MK, ref data);
						}
						// An empty result is turned into an exception so that the plain XML
						// fallback below is tried.
						if (string.IsNullOrEmpty(data))
						{
							throw new Exception("Failed to load temp credential file");
						}
						doc.LoadXml(data);
					}
					catch (Exception)
					{
						// Reads the file as unencrypted XML instead. If this also fails, the outer
						// catch skips every field below, and only the polar block still runs,
						// against an empty document.
						doc.Load(_DalvoniaPaths.UserInfoPath); //loading old version
					}

					try
					{
						_OnlineSettings.IsAdmin = doc.SelectSingleNode("UserInfo/IsAdmin").InnerText != "0";
					}
					catch
					{

					}

					try
					{
						_OnlineSettings.AllowNonLocalDrivesBackup = doc.SelectSingleNode("UserInfo/AllowNonLocalDrives").InnerText != "0";
					}
					catch
					{
						// When the node is absent, the features setting decides, and only the
						// exact value "1" allows non-local drives.
						string nonLocalDrivesStr = (string)GetValue("AppConfig:AllowNonLocalDrivesBackup", SettingsType.FeaturesSetting);
						_OnlineSettings.AllowNonLocalDrivesBackup = !string.IsNullOrEmpty(nonLocalDrivesStr) && nonLocalDrivesStr == "1";
					}

					try
					{
						_OnlineSettings.AllowCustomEncryption = doc.SelectSingleNode("UserInfo/AllowCustomEncryption").InnerText != "0";
					}
					catch
					{
						// The default is the opposite of the drives flag: an empty or missing
						// features value, or "1", allows custom encryption.
						string allowCustomEncryptionStr = (string)GetValue("AppConfig:AllowCustomEncryption", SettingsType.FeaturesSetting);
						_OnlineSettings.AllowCustomEncryption = string.IsNullOrEmpty(allowCustomEncryptionStr) || allowCustomEncryptionStr == "1";
					}

					XmlNode regEndDateNode = doc.SelectSingleNode("UserInfo/RegEndDate");

					try
					{
						// The node holds a Windows file time in UTC ticks. A missing node or
						// unparsable value gives DateTime.MaxValue, the latest representable date.
						_OnlineSettings.registrationEndDate = regEndDateNode != null ? DateTime.FromFileTimeUtc(Convert.ToInt64(regEndDateNode.InnerText)) : DateTime.MaxValue;
					}
					catch (Exception)
					{
						_OnlineSettings.registrationEndDate = DateTime.MaxValue;
					}
					
					try
					{
						_OnlineSettings.IsTrial = doc.SelectSingleNode("UserInfo/IsTrial").InnerText != "0";
					}
					catch
					{

						_OnlineSettings.IsTrial = false;
					}
					try
					{
						_OnlineSettings.IsFreeAccount = doc.SelectSingleNode("UserInfo/IsFreeAccount").InnerText != "0";
					}
					catch
					{
						_OnlineSettings.IsFreeAccount = false;
					}
					try
					{
						_OnlineSettings.IsPremiumAccount = doc.SelectSingleNode("UserInfo/IsPremium").InnerText != "0";
					}
					catch
					{

						_OnlineSettings.IsPremiumAccount = false;

					}
					try
					{
						_OnlineSettings.IsColdStorageShown = doc.SelectSingleNode("UserInfo/IsColdStorageShown").InnerText != "0";
					}
					catch
					{

						_OnlineSettings.IsColdStorageShown = false;

					}
					try
					{
						_OnlineSettings.TotalColdStorageUser = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalColdStorageUser").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.UsedColdStorageUser = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedColdStorageUser").InnerText);
					}
					catch
					{

					}

					try
					{
						_OnlineSettings.TotalColdStorageAccount = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalColdStorageAccount").InnerText);
					}
					catch (Exception)
					{
						
					}
					
					try
					{
						_OnlineSettings.UsedColdStorageAccount = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedColdStorageAccount").InnerText);
					}
					catch
					{

					}

					try
					{
						_OnlineSettings.TotalColdStorageMachine = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalColdStorageMachine").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.UsedColdStorageMachine = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedColdStorageMachine").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.TotalSpaceAccount = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalSpaceAccount").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.TotalSpaceUser = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalSpaceUser").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.UsedSpaceAccount = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedSpaceAccount").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.UsedSpaceMachine = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedSpaceMachine").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.TotalSpaceMachine = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/TotalSpaceMachine").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.UsedSpaceUser = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UsedSpaceUser").InnerText);
					}
					catch
					{

					}
					try
					{
						_OnlineSettings.UserID = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/UserID").InnerText);
					}
					catch
					{

					}
					// Uses whatever TotalSpaceAccount and TotalColdStorageAccount hold now, which
					// may be values kept from an earlier load if their nodes were missing; both
					// zero marks a search-only user.
					if(_OnlineSettings.TotalSpaceAccount == 0 && _OnlineSettings.TotalColdStorageAccount == 0) 
					{
						_OnlineSettings.IsSearchOnlyUser = true;
					}
					else
					{
						_OnlineSettings.IsSearchOnlyUser = false;
					}
					try
					{
						// An unreadable plan type is logged, and the previous plan type is kept.
						_OnlineSettings.planType = (OnlineSettings.PlanType)Convert.ToInt32(doc.SelectSingleNode("UserInfo/PlanType").InnerText);
					}
					catch (Exception e2)
					{
						WriteLogException("Failed reading plan type from user info", e2);
						
					}

					try
					{
						// The OCR node is consulted only when the IntelligentArchive feature is 1;
						// any other value disables OCR regardless of the file.
						if (int.Parse(GetValue("AppConfig:IntelligentArchive", SettingsType.FeaturesSetting).ToString()) == 1)
							_OnlineSettings.IsOCREnabled = doc.SelectSingleNode("UserInfo/OCR").InnerText == "1";
						else
						{
							_OnlineSettings.IsOCREnabled = false;
						}
					}
					catch (Exception)
					{
						_OnlineSettings.IsOCREnabled = false;
					}
					try
					{
						_OnlineSettings.IsMSSQLEnabled = doc.SelectSingleNode("UserInfo/MSSQL").InnerText == "1";
					}
					catch (Exception)
					{
						_OnlineSettings.IsMSSQLEnabled = false;
					}

					try
					{
						_OnlineSettings.IsCappingEnabled = doc.SelectSingleNode("UserInfo/Cap").InnerText == "1";
					}
					catch (Exception)
					{
						_OnlineSettings.IsCappingEnabled = false;
					}
					
					try
					{
						// The number is cast straight to the flags enum, so bits without a named
						// member are kept as they are.
						_OnlineSettings.AccountFlags = (OnlineSettings.AccountFlagsEnum)Convert.ToUInt64(doc.SelectSingleNode("UserInfo/AccountFlags").InnerText);
					}
					catch (Exception)
					{
                        _OnlineSettings.AccountFlags = (OnlineSettings.AccountFlagsEnum)0;
                    }

					try
					{
						_OnlineSettings.MaximumFileSize = Convert.ToUInt64(doc.SelectSingleNode("UserInfo/MaximumFileSize").InnerText);
					}
					catch (Exception)
					{
						_OnlineSettings.MaximumFileSize = 0;
					}

					try
					{
						_OnlineSettings.Mobiles = doc.SelectSingleNode("UserInfo/Mobiles").InnerText == "1";
					}
					catch (Exception)
					{
						_OnlineSettings.Mobiles = false;
					}
					try
					{
						// When ForceCaps is present, the existing dictionary is cleared and
						// refilled in place under its own lock. It reads CAP1, CAP2, and so on
						// until the first missing node, skipping malformed entries. When the node
						// is absent, the defaults from LoadDefaultForceCaps replace it; a present
						// but empty ForceCaps leaves the dictionary empty.
						XmlNode forcedCaps = doc.SelectSingleNode("UserInfo/ForceCaps");
						if (forcedCaps!=null)
						{
							lock (_OnlineSettings.ForcedCaps)
							{
								_OnlineSettings.ForcedCaps.Clear();
								XmlNode node;
								int n = 1;
								do
								{
									node = doc.SelectSingleNode(string.Format("UserInfo/ForceCaps/CAP{0}", n));
									if (node != null)
									{
										try
										{
											if (!string.IsNullOrEmpty(node.InnerText))
											{
												string[] sup = node.InnerText.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
												ulong key = Convert.ToUInt64(sup[0]);
												ulong value = Convert.ToUInt64(sup[1]);

												_OnlineSettings.ForcedCaps[key] = value;
											}
										}
										catch (Exception)
										{

										}
										n++;
									}


								} while (node != null);
							}
						}
						else
						{
							_OnlineSettings.ForcedCaps = LoadDefaultForceCaps();
						}
					}
					catch (Exception)
					{ 
					}
					
					
				}
				catch (Exception)
				{

				}

				try
				{
					// Polar values are read only when IsPolar returns true. Like the fields above,
					// they keep their previous values if unreadable, except the purchase URL,
					// which becomes empty.
					if (IsPolar()) //read only if polar enabled
					{
						try
						{
							_OnlineSettings.PolarAvailableDisksSlots = Convert.ToInt32(doc.SelectSingleNode("UserInfo/PolarAvailableDisksSlots").InnerText);
						}
						catch
						{

						}
						try
						{
							// Convert.ToBoolean accepts "True" or "False" text, not "1" or "0",
							// unlike the other flags in this file.
							_OnlineSettings.IsStorageDevicesLimited = Convert.ToBoolean(doc.SelectSingleNode("UserInfo/IsStorageDevicesLimited").InnerText);
						}
						catch
						{

						}
						try
						{
							_OnlineSettings.PolarStorageDevicesPurchaseURL = doc.SelectSingleNode("UserInfo/PolarStorageDevicesPurchaseURL").InnerText;
						}
						catch (Exception)
						{
							_OnlineSettings.PolarStorageDevicesPurchaseURL = "";
						}
						try
						{
							// PolarAllowedDrives is not cleared first, so drives from earlier
							// loads stay, and a repeated serial number overwrites its volume info.
							// A Drive without SerialNumber or VolumeInfo throws and stops the
							// remaining drives.
							XmlNode PolarAllowedDrives = doc.SelectSingleNode("UserInfo/PolarAllowedDrives");
							if (PolarAllowedDrives != null)
							{
								XmlNodeList list = doc.SelectNodes("UserInfo/PolarAllowedDrives/Drive");

								foreach (XmlNode node in list)
								{
									XmlNode SerialNumberNode = node.SelectSingleNode("SerialNumber");
									XmlNode VolumeInfoNode = node.SelectSingleNode("VolumeInfo");
									_OnlineSettings.PolarAllowedDrives[SerialNumberNode.InnerText] = VolumeInfoNode.InnerText;
								}
							}
						}
						catch
						{

						}
					}
				}
				catch (Exception)
				{
				}
			}
		}
		#endregion
	}
}
