/*
 * Turns a remote restore job file into a configured restore run. The machine's account credentials
 * are loaded from disk first, then the job XML is parsed in a fixed order: parent path,
 * per-machine items, restore location, replace rule, machine path map and custom password,
 * deleted-file flag, then version or date-range options. Everything lands in a RestoreOptions
 * object, in the shared _restoreWorker and in _UserInfo. The item dictionary, keyed by machine
 * GUID, is handed to StartPopulation on a new thread. IsAllRemoteRestoreDrivesExist decides
 * whether restoring to original locations is possible; when it is not, the target falls back to a
 * new folder on the desktop. The Intelli and system-backup settings switch which XML elements are
 * required and where the GUID and flags come from.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Dalvonia.CommonTypes;
using static Dalvonia.GetFilesAndFolders;
using Transitions;
using Dalvonia.InvisibleConfig;
using ZetaLongPaths;
using LanreNor;

#endregion

namespace Dalvonia
{
   public partial class RestoreForm : Form
   {
      /// <summary>
      /// Returns true only after the population thread has been started; any exception thrown in
      /// the body is caught at the bottom, logged, and turned into false, so callers only see the
      /// boolean. Fields set on _restoreWorker and _UserInfo before a failure are left as they are.
      /// </summary>
      bool CreateRemoteRestoreJob()
      {
         try
         {
            // For system backups the mapped drives are reloaded before any path from the job is
            // checked against the local disks.
            if (Settings.GetInstance().IsSystemBackup())
            {
               InvisibleMappedDrives.GetInstance().ReloadMappedDrives(true);
            }
            #region read machine info
            Dalvonia.CommonTypes.MachineInfo theMachineInfo = new Dalvonia.CommonTypes.MachineInfo();
            // The account email and password stored on disk are the only credentials used later,
            // both for LoadOnlineSettings and for _UserInfo, so missing either one ends the job
            // here with false and no exception.
            theMachineInfo.bloadMachineInfoFromDisk();

            if (string.IsNullOrEmpty(theMachineInfo.AccountEmail) ||
                string.IsNullOrEmpty(theMachineInfo.AccountPassWord))
            {
               CoreStaticMembers.ologger.LogError("Failed reading email or password from machine info");
               return false;
            }
            #endregion
            #region Read Init File
            XmlDocument xdDoc = new XmlDocument();
            // XmlDocument.Load throws when the job file is missing or is not well-formed XML; the
            // outer catch turns that into a false return.
            xdDoc.Load(Settings.GetInstance()._DalvoniaPaths.RemoteRestoreInfoPath);

            #region Parent Path
            RestoreOptions theRestoreOptions = new RestoreOptions();
            var parentPathNode = xdDoc.SelectSingleNode("RemoteRestore/ParentPath");
            // A missing ParentPath element gives an empty string, and decoding an empty Base64
            // string yields an empty path, so both cases mean there is no parent path.
            theRestoreOptions.sCurrentViewParentPath = (parentPathNode==null) ? string.Empty : parentPathNode.InnerText;
            // The parent path is Base64-encoded UTF-8 text; any value that fails to decode is
            // dropped to empty rather than failing the whole job.
            try
            {
               //unbase64::
               theRestoreOptions.sCurrentViewParentPath =
                  Encoding.UTF8.GetString(Convert.FromBase64String(theRestoreOptions.sCurrentViewParentPath));
            }
            catch (Exception)
            {
               theRestoreOptions.sCurrentViewParentPath = string.Empty;
            }
            #endregion

            // The worker is created here because the item loop below sets its cold-storage and
            // Glacier flags while parsing.
            _restoreWorker = new RestoreWorkers { Options = theRestoreOptions };
            //second, do files//
            #region Machine/Items part
            string guid = "";
            // Outside Intelli mode a single job-wide GUID is mandatory and applies to every item;
            // in Intelli mode this stays empty and each item must carry its own MachineGUID
            // attribute.
            if (!Settings.GetInstance().IsIntelli())
            {
               var guidNode = xdDoc.SelectSingleNode("RemoteRestore/GUID");  
               if (guidNode == null || string.IsNullOrEmpty(guidNode.InnerText))
                  throw new Exception("No Machine GUID specified for restore");

               guid = guidNode.InnerText;
            }

            string sourceMachineGuid = string.Empty, token = string.Empty;
            if (Settings.GetInstance().IsSystemBackup())
            {
               var guidNode = xdDoc.SelectSingleNode("RemoteRestore/SOURCE_GUID");
               if(guidNode != null)
                  sourceMachineGuid = guidNode.InnerText;

               var theToken = xdDoc.SelectSingleNode("RemoteRestore/TOKEN");
               if(theToken != null)
                  token = theToken.InnerText;

               // Restoring from another device is signalled by a non-empty SOURCE_GUID and needs a
               // TOKEN with it; a source GUID without a token aborts the job with false. When
               // neither element is present, both worker fields are set to empty strings.
               if(!string.IsNullOrEmpty(sourceMachineGuid) && string.IsNullOrEmpty(token))
                  throw new Exception("No restore token specified to restore from a different device.");

               _restoreWorker.tvSourceMachineGUID = sourceMachineGuid;
               _restoreWorker.tvRestoreToken      = token;
            }

            // Flags arrive as a decimal integer and are cast to the enum without range checks; a
            // value that does not parse falls back to 0, and so does a missing or empty element.
            MachineInfo.FlagsNumbers theFlags = 0;
            var machineFlagsNode = xdDoc.SelectSingleNode("RemoteRestore/Flags");
            if(machineFlagsNode != null && !string.IsNullOrEmpty(machineFlagsNode.InnerText))
            {
               try
               {
                  theFlags = (MachineInfo.FlagsNumbers)Convert.ToInt32(machineFlagsNode.InnerText);
               }
               catch (Exception)
               {
                  theFlags = 0;
               }
            }

            if (!Settings.GetInstance().IsIntelli())
            {
               // Only outside Intelli mode do the job's flags replace the flags loaded from disk;
               // this value later becomes _UserInfo.MachineFlags.
               theMachineInfo.Flags = theFlags;
            }


            // Items are grouped by machine GUID, so one job can restore from several machines;
            // each group keeps the flags of the first item that created it.
            Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> dicFiles =
               new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();

            var machineItemsNode = xdDoc.SelectSingleNode("RemoteRestore/Items");
            if (machineItemsNode == null)
               throw new Exception("No items specified for restore 1");
            // SelectNodes returns an empty list, not null, when there are no Item children, so an
            // Items element with no items gets past this check and is rejected by the count check
            // after the loop instead.
            var machineItemNodes = machineItemsNode.SelectNodes("Item");
            if (machineItemNodes == null)
               throw new Exception("No Items specified for restore 2");
            foreach (XmlNode itemNode in machineItemNodes)
            {
               try
               {
                  // Each item is parsed in its own try block, so a bad item is logged and skipped
                  // while the others still count. A missing Path or IsFolder attribute makes
                  // GetNamedItem return null, and the resulting exception lands in the catch
                  // below.
                  if (itemNode.Attributes == null)
                     continue;

                  //Pathd -- base 64-ed path
                  string itemPath = Encoding.UTF8.GetString(Convert.FromBase64String(itemNode.Attributes.GetNamedItem("Path").Value));
                  if (string.IsNullOrEmpty(itemPath))
                     continue;

                  // Convert.ToBoolean accepts only "True" or "False", in any case; anything else,
                  // such as "1", throws and skips the item.
                  bool bIsFolder = Convert.ToBoolean(itemNode.Attributes.GetNamedItem("IsFolder").Value);

                  // -1 is the version kept when no version is given, the same value used below
                  // when the file version cannot be parsed.
                  int version = -1;
                  string machineGuid = guid;

                  MachineInfo.FlagsNumbers machineFlags = theFlags;
                  // In Intelli mode Version, MachineGUID and MachineFlags are all required on
                  // every item, and these per-item values override the job-wide GUID and flags.
                  // Outside Intelli mode only an optional Version attribute is read.
                  if (Settings.GetInstance().IsIntelli())
                  {
                     version = Convert.ToInt32(itemNode.Attributes.GetNamedItem("Version").Value);
                     machineGuid = itemNode.Attributes.GetNamedItem("MachineGUID").Value;
                     machineFlags = (MachineInfo.FlagsNumbers)Convert.ToInt32(itemNode.Attributes.GetNamedItem("MachineFlags").Value);
                  }
                  else if (itemNode.Attributes["Version"] != null && !string.IsNullOrEmpty(itemNode.Attributes["Version"].Value))
                  {
                     version = Convert.ToInt32(itemNode.Attributes.GetNamedItem("Version").Value);
                  }

                  //Alternativename -- base 64-ed!!
                  string alternativeName = "";
                  // AlternativeName is optional; when present it is Base64-encoded UTF-8 like
                  // Path, and an invalid encoding skips the whole item.
                  if (itemNode.Attributes.GetNamedItem("AlternativeName") != null)
                  {
                     alternativeName = Encoding.UTF8.GetString(Convert.FromBase64String(itemNode.Attributes.GetNamedItem("AlternativeName").Value));
                  }

                  // An item without a machine GUID cannot be grouped, so it is logged and skipped.
                  // Outside Intelli mode this cannot happen, because an empty job GUID already
                  // threw above.
                  if (string.IsNullOrEmpty(machineGuid))
                  {
                     CoreStaticMembers.ologger.LogError(string.Format("No machine guid specified for item {0} skipping entry", itemPath));
                     continue;
                  }


                  RestoreWorkers.RestoreItemInfo theItem = new RestoreWorkers.RestoreItemInfo
                     {
                        Folder = bIsFolder,
                        Path = itemPath,
                        Version = version,
                        AlternativeName = alternativeName
                     };

                  // add item to the appropriate machine
                  if (!dicFiles.ContainsKey(machineGuid))
                  {
                     RestoreWorkers.RestoreMachineItemInfo theItemInfo = new RestoreWorkers.RestoreMachineItemInfo();
                     theItemInfo.MachineFlags = machineFlags;
                     dicFiles[machineGuid] = theItemInfo;
                  }
                  // The group entry for a GUID is created before this line when first seen, so the
                  // Add always hits an existing entry.
                  dicFiles[machineGuid].Items.Add(theItem);

                  //coldstorage.
                  if (itemPath.StartsWith("Cold Storage") || itemPath.StartsWith("Storage"))
                  {
                     _restoreWorker.bIsColdStorageRestore = true;
                  }

                  // The flags are wrapped in a MachineInfo only to read the VaultMovedToGlaicer
                  // property. Once set, the Glacier flag is never cleared by later items, and it
                  // also forces the cold-storage flag back to true.
                  var processedMachineFlags = new MachineInfo(machineFlags);
                  if (processedMachineFlags.VaultMovedToGlaicer)
                  {
                     _restoreWorker.bIsGlacierVault = true;
                     _restoreWorker.bIsColdStorageRestore = true;
                  }
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogException("Failed parsing item");
               }

            }
            // Reaching zero groups means every item was skipped or failed to parse, so the job
            // stops here.
            if (dicFiles.Count == 0)
               throw new Exception("No items specified for restore 3");
            #endregion

            FillCurrentMachinePaths(ref _restoreWorker.Options.CurrentMachinePaths);

            #region Read restore location part
            // Any problem with the requested location leaves bLocationOK false, and the desktop
            // fallback below takes over. No location error ever fails the job.
            bool bLocationOK = false;
            try
            {
               var locNode = xdDoc.SelectSingleNode("RemoteRestore/LocationType");
               if (locNode == null)
               {
                  bLocationOK = false;
               }
               else
               {
                  // LocationType is an integer cast to the enum. Any value other than the
                  // original-locations one is treated as an alternative location.
                  theRestoreOptions.RL = (RestoreOptions.RestoreLocation)Convert.ToInt32(locNode.InnerText);

                  if (theRestoreOptions.RL == RestoreOptions.RestoreLocation.eRestoreToOriginalLocations)
                  {
                     // The original-locations choice is kept only when every path in the job can
                     // be found locally; otherwise the throw is caught below and the restore goes
                     // to the desktop.
                     if (!IsAllRemoteRestoreDrivesExist(theRestoreOptions.sCurrentViewParentPath, dicFiles))
                     {
                        throw new Exception(
                           @"Cannot restore to original location as not all drives exist or accessible. Will restore to desktop instead");
                     }
                     bLocationOK = true;
                  }
                  else
                  {
                     theRestoreOptions.RL = RestoreOptions.RestoreLocation.eRestoreToAlternativeLocation;
                     var restoreAlternativeLocationNode =
                        xdDoc.SelectSingleNode("RemoteRestore/AlternativeLocation");
                     if (restoreAlternativeLocationNode == null ||
                         string.IsNullOrEmpty(restoreAlternativeLocationNode.InnerText))
                        throw new Exception(
                           @"No alternative restore location specified. Will restore to Desktop instead");
                     theRestoreOptions.sAlternativeLocation =
                        Encoding.UTF8.GetString(
                           Convert.FromBase64String(restoreAlternativeLocationNode.InnerText));
                     // If AlternativeLocation decodes to an empty string, bLocationOK stays false
                     // and the desktop fallback is used.
                     if (!string.IsNullOrEmpty(theRestoreOptions.sAlternativeLocation))
                     {
                        // Only the first path returned by GetFilteredPath is used; an empty list
                        // triggers the fallback through the exception.
                        List<string> lF = DataXMLGenerator.GetFilteredPath(theRestoreOptions.sAlternativeLocation);
                        if (lF.Count == 0)
                           throw new Exception("Could not locate alternative path location: " +
                                               theRestoreOptions.sAlternativeLocation);
                        theRestoreOptions.sAlternativeLocation = lF[0];
                        CoreStaticMembers.ologger.LogToFile("Alternative location after parsing: " +
                                                  theRestoreOptions.sAlternativeLocation);
                        // The "Cold Storage/" prefix is stripped from the parent path only on the
                        // alternative-location branch; on the original-locations branch the parent
                        // path keeps it.
                        if (theRestoreOptions.sCurrentViewParentPath.StartsWith("Cold Storage/"))
                        {
                           theRestoreOptions.sCurrentViewParentPath =
                              theRestoreOptions.sCurrentViewParentPath.Remove(0,
                                 "Cold Storage/".Length);
                        }

                        // A resolved location that still begins with "FOLDERID_" is counted as not
                        // found, so the desktop fallback is used.
                        bLocationOK = !theRestoreOptions.sAlternativeLocation.StartsWith("FOLDERID_");
                     }
                  }
               }
            }
            catch (Exception ex)
            {
               CoreStaticMembers.ologger.LogException("Failed to verify restore location", ex);
               bLocationOK = false;
            }

            //path does not exist anymore.
            if (!bLocationOK)
            {
               // default to restore to the desktop and create a new folder
               theRestoreOptions.RL = RestoreOptions.RestoreLocation.eRestoreToAlternativeLocation;
               // The fallback is a folder on the current user's desktop named after the
               // IDS_RESTORE_APP_TITLE resource string, so a fresh folder is used for the restored
               // files.
               theRestoreOptions.sAlternativeLocation = ZlpPathHelper.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                  GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true));

               int nCount = 0;
               string sF = theRestoreOptions.sAlternativeLocation;

               // A numeric suffix is appended until a free name is found. For example, if
               // "<title>" and "<title> (1)" both exist, the loop tries "(1)", then "(2)", and
               // stops at "<title> (2)"; the suffix is always added to the base name sF, never
               // stacked.
               while (ZlpIOHelper.DirectoryExists(theRestoreOptions.sAlternativeLocation))
               {
                  ++nCount;
                  theRestoreOptions.sAlternativeLocation = string.Format("{0} ({1})", sF, nCount);
               }
            }

            #endregion
            #region Restore Replacement Option
            try
            {
               // A missing, empty or non-numeric ReplaceType falls back to replacing only newer
               // files. A numeric value is cast to the enum without a range check.
               var repTypeNode = xdDoc.SelectSingleNode("RemoteRestore/ReplaceType");
               if (repTypeNode == null || string.IsNullOrEmpty(repTypeNode.InnerText))
                  throw new Exception("No file replacement option specified");

               theRestoreOptions.RO = (RestoreOptions.ReplaceOptions)Convert.ToInt32(repTypeNode.InnerText);
            }
            catch (Exception ex)
            {
               CoreStaticMembers.ologger.LogException("Failed parsing replacement option. Will replace only if newer", ex);
               theRestoreOptions.RO = RestoreOptions.ReplaceOptions.eReplaceOnlyNewer;
            }
            #endregion

            // The download cache is BackupCacheDirectory joined with "DownloadCache" through
            // PathHelper.AddBS, and it is created if absent so that later downloads can write into
            // it.
            theRestoreOptions.sDownloadCacheFolder = _settingsObj._DalvoniaPaths.BackupCacheDirectory;
            theRestoreOptions.sDownloadCacheFolder = PathHelper.AddBS(theRestoreOptions.sDownloadCacheFolder);
            theRestoreOptions.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");
            if (!ZlpIOHelper.DirectoryExists(theRestoreOptions.sDownloadCacheFolder))
               ZlpIOHelper.CreateDirectory(theRestoreOptions.sDownloadCacheFolder);

            // The machine path map, which records where the source machine's Desktop, Documents
            // and other known folders were, is read only outside Intelli mode.
            if (!Settings.GetInstance().IsIntelli())
            {
               //replace path map tags..
               try
               {
                  // A missing MachinePaths element is logged and the map is left unfilled; the job
                  // still continues.
                  var machinePathsNode = xdDoc.SelectSingleNode("RemoteRestore/MachinePaths");
                  if (machinePathsNode == null || machinePathsNode.Attributes == null)
                     throw new Exception("No machine paths specified.");

                  // Each folder is parsed independently. A missing attribute or bad Base64 logs
                  // the error and stores an empty string for that one key, so the other folders
                  // are unaffected.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("Desktop").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftDesktop,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote desktop path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftDesktop] =
                        string.Empty;
                  }
                  // The Documents entry follows the same rule as Desktop: it is decoded from its
                  // own attribute, and an empty string is stored when that fails.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("Documents").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftDocuments,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote documents path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftDocuments] =
                        string.Empty;
                  }
                  // Music is handled the same way: on failure it is stored empty without affecting
                  // the remaining folders.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("Music").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftMusic,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote Music path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftMusic] =
                        string.Empty;
                  }
                  // Pictures follows the same per-folder rule.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("Pictures").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftPictures,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote pictures path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftPictures] =
                        string.Empty;
                  }
                  // Videos follows the same per-folder rule.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("Videos").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftVideos,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote videos path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftVideos] =
                        string.Empty;
                  }
                  // The ProgFiles64 attribute fills the x64 Program Files entry.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("ProgFiles64").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftProgramFilesX64,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote program files (x64) path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftProgramFilesX64] =
                        string.Empty;
                  }
                  // The ProgFiles86 attribute fills the x86 Program Files entry.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("ProgFiles86").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftProgramFilesX86,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote program files (x86) path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftProgramFilesX86] =
                        string.Empty;
                  }
                  // The ProgData attribute fills the ProgramData entry.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("ProgData").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftProgramData,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote ProgramData path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftProgramData] =
                        string.Empty;
                  }

                  // The Windows attribute fills the last entry of the map, again stored empty if
                  // it cannot be read.
                  try
                  {
                     string sPath = machinePathsNode.Attributes.GetNamedItem("Windows").Value;
                     theRestoreOptions.RestoreMachinePaths.Add(RestoreOptions.MachinePaths.eftWindows,
                        Encoding.UTF8.GetString(Convert.FromBase64String(sPath)));
                  }
                  catch (Exception ex)
                  {
                     CoreStaticMembers.ologger.LogException("Failed parsing remote windows path", ex);
                     theRestoreOptions.RestoreMachinePaths[RestoreOptions.MachinePaths.eftWindows] =
                        string.Empty;
                  }
               }
               catch (Exception ex)
               {
                  CoreStaticMembers.ologger.LogException("Failed parsing remote machine paths", ex);
               }
               #region Custom file encryption password
               //custom encryption password
               var pwNode = xdDoc.SelectSingleNode("RemoteRestore/PW");
               // Outside Intelli mode the PW element must exist even when there is no custom
               // password; a missing element ends the job with false. An empty element means no
               // custom encryption.
               if (pwNode == null)
                  throw new Exception("Missing password element");
               if (!string.IsNullOrEmpty(pwNode.InnerText))
               {
                  string encrypedPassword = pwNode.InnerText;

                  string sRPK = string.Empty;
                  try
                  {
                     // The key used to decrypt PW is read from rpk.enc in the application's base
                     // directory through LoadSecureFile with _RK. Any failure, or an empty result,
                     // is rethrown as a plain exception and ends the job.
                     Settings.LoadSecureFile(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "rpk.enc"),
                        Settings.GetInstance()._RK, ref sRPK);
                  }
                  catch (Exception exx)
                  {
                     CoreStaticMembers.ologger.LogException("Failed reading RPK", exx);
                     throw new Exception("Failed reading RPK");

                  }
                  if (string.IsNullOrEmpty(sRPK))
                  {
                     CoreStaticMembers.ologger.LogError("Failed reading RPK");
                     throw new Exception("Failed reading RPK");
                  }

                  //decrypt pw
                  try
                  {
                     // PW holds Base64 ciphertext that is decrypted with the RSA key loaded from
                     // its XML form; passing false selects PKCS#1 v1.5 padding rather than OAEP.
                     // The plaintext is read as UTF-8, and a bad key, bad Base64 or empty result
                     // all end the job.
                     using (RSACryptoServiceProvider rsaCSP =
                        new RSACryptoServiceProvider())
                     {
                     rsaCSP.FromXmlString(sRPK);
                     byte[] cipherbytes, plainbytes;
                     cipherbytes = Convert.FromBase64String(encrypedPassword);
                     plainbytes = rsaCSP.Decrypt(cipherbytes, false);
                     string sF = Encoding.UTF8.GetString(plainbytes);
                     if (string.IsNullOrEmpty(sF))
                     {
                        CoreStaticMembers.ologger.LogError("Failed reading RPK DX or its simply empty");
                        throw new Exception("Failed reading RPK");
                     }
                     encrypedPassword = sF;
                     }

                  }
                  catch (Exception exx)
                  {
                     CoreStaticMembers.ologger.LogException("Failed reading RPK DX", exx);
                     throw new Exception("Failed reading RPK");
                  }

                  if (string.IsNullOrEmpty(encrypedPassword))
                  {
                     CoreStaticMembers.ologger.LogError("Failed reading RPK DX or its simply empty");
                     throw new Exception("Failed reading RPK");
                  }
                  // The decrypted password is kept on the worker and copied into _UserInfo further
                  // down, but only when this flag is true.
                  _restoreWorker.IsCustomEncrypted = true;
                  _restoreWorker.EncryptionPassword = encrypedPassword;

               }
               else
               {
                  // In Intelli mode neither branch runs, so the worker's encryption fields keep
                  // whatever values they already had.
                  _restoreWorker.IsCustomEncrypted = false;
                  _restoreWorker.EncryptionPassword = "";
               }
            }
            #endregion

            #endregion

            // This runs after the job file is fully read and uses the local machine's GUID, even
            // when the items come from other machines.
            Settings.CreateNewInstance().LoadOnlineSettings(theMachineInfo.AccountEmail,
               theMachineInfo.AccountPassWord, theMachineInfo.MachineGUID, "", "", "", "");


            // The event handlers are attached before the population thread starts, so progress and
            // completion events from the worker reach this form from the start.
            _restoreWorker.SetMachineInfo(theMachineInfo);
            _restoreWorker.eventWorkerCopyComplete += CopyComplete;
            _restoreWorker.eventWorkerCopyProgress += CopyProgress;

            // handle DE-DUP
            _restoreWorker.eventWorkerXDeltaComplete += XDeltaComplete;
            _restoreWorker.eventWorkerCopyChunkComplete += CopyChunkComplete;




            _restoreWorker.IsRemoteRestore = true;
            // RestoreDeleted is optional. A missing element or a value that is not a valid boolean
            // string means deleted files are not restored.
            var deletedNode = xdDoc.SelectSingleNode("RemoteRestore/RestoreDeleted");
            if (deletedNode != null)
            {
               try
               {
                  _restoreWorker.bRestoreDeletedFiles = Convert.ToBoolean(deletedNode.InnerText);
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogException("Could not parse deleted option as a valid boolean value. Restoring non-deleted files only");
                  _restoreWorker.bRestoreDeletedFiles = false;
               }
            }
            else
            {
               _restoreWorker.bRestoreDeletedFiles = false;
            }

            //userinfo - network operations
            if (_UserInfo == null)
            {
               _UserInfo = new UserInfo();
            }
            // An existing _UserInfo is reused but cleared first, so no values from an earlier run
            // carry over.
            _UserInfo.Clear();

            _UserInfo.UserName = theMachineInfo.AccountEmail;
            _UserInfo.Password = theMachineInfo.AccountPassWord;
            // In Intelli mode the local machine's GUID is sent; otherwise it is the job-wide GUID
            // from the file. For example, a non-Intelli job with GUID "X" sets _UserInfo.GUID to
            // "X" whatever the local GUID is.
            _UserInfo.GUID = (Settings.GetInstance().IsIntelli()) ? theMachineInfo.MachineGUID : guid;
            _UserInfo.IsEncrypted = _restoreWorker.IsCustomEncrypted;
            _UserInfo.MachineFlags = theMachineInfo.Flags;
            // The password is passed only when custom encryption was detected; otherwise it is
            // left empty.
            _UserInfo.EncryptionPassword = _UserInfo.IsEncrypted ? _restoreWorker.EncryptionPassword : "";
            //userinfo

            GotoPage(Pages.PageProgress);

            bool bVersionRestore = false;
            if (!Settings.GetInstance().IsIntelli())
            {
               try
               {
                  // A missing VersionRestore element makes SelectSingleNode return null, and the
                  // resulting exception is caught, so the job falls back to the latest version. In
                  // Intelli mode the flag is never read and stays false.
                  bVersionRestore = Convert.ToBoolean(xdDoc.SelectSingleNode("RemoteRestore/VersionRestore").InnerText);
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogException("Failed parsing version restore flag. Assuming latest version");
                  bVersionRestore = false;
               }
            }


            // dicFiles.Count counts machine groups, not items, so several items from one machine
            // pass this check while items from two machines fail it and end the job with false.
            if (bVersionRestore && dicFiles.Count > 1)
            {
               throw new Exception("Multiple items specified for a single version restore. Not applicable");
            }


            if (!bVersionRestore)
            {
               #region Date range restore
               try
               {
                  var rdrNode = xdDoc.SelectSingleNode("RemoteRestore/RangeRestore");
                  if (rdrNode != null)
                  {
                     // EnableDateRange is read only when RangeRestore is present. If its value is
                     // not a valid boolean, the outer catch skips the remaining date fields and
                     // the worker keeps its earlier values.
                     _restoreWorker.EnableDateRange = Convert.ToBoolean(rdrNode.InnerText);
                     try
                     {
                        var dateSpecTypeNode = xdDoc.SelectSingleNode("RemoteRestore/RangeRestoreOption");
                        if (dateSpecTypeNode != null && !string.IsNullOrEmpty(dateSpecTypeNode.InnerText))
                        {
                           _restoreWorker.DateRangeOption = (RestoreWorkers.DateRangeOptions)Convert.ToInt32(
                              dateSpecTypeNode.InnerText);
                           // Integer casts to an enum are not range-checked, so negative values
                           // are rejected here explicitly and replaced by the modification-date
                           // option.
                           if (_restoreWorker.DateRangeOption < 0)
                           {
                              throw new Exception("Invalid resore option returned: " + _restoreWorker.DateRangeOption);
                           }
                        }
                        else
                        {
                           _restoreWorker.DateRangeOption = RestoreWorkers.DateRangeOptions.eModificationDate;
                        }
                     }
                     catch (Exception ex)
                     {
                        CoreStaticMembers.ologger.LogException(
                           "Date range option node not found or option is invalid. Default to modification date. ", ex);
                        _restoreWorker.DateRangeOption = RestoreWorkers.DateRangeOptions.eModificationDate;
                     }

                     _restoreWorker.UseExplicitDates = false;
                     try
                     {
                        var useEDNode = xdDoc.SelectSingleNode("RemoteRestore/UseExplicitDates");
                        if (useEDNode == null || string.IsNullOrEmpty(useEDNode.InnerText))
                        {
                           _restoreWorker.UseExplicitDates = false;
                        }
                        else
                        {
                           // Only the exact text "1" turns on explicit dates; "true" or any other
                           // text leaves them off.
                           _restoreWorker.UseExplicitDates = useEDNode.InnerText == "1";
                        }
                     }
                     catch (Exception ex)
                     {
                        CoreStaticMembers.ologger.LogException("Failed parsing explicit date option. ", ex);
                        _restoreWorker.UseExplicitDates = false;
                     }

                     try
                     {
                        var rsNode = xdDoc.SelectSingleNode("RemoteRestore/RangeStart");
                        if (rsNode != null && !string.IsNullOrEmpty(rsNode.InnerText) && rsNode.InnerText != "-1")
                        {
                           // RangeStart and RangeEnd are Windows file-time values, counts of
                           // 100-nanosecond ticks read as UTC. Negative numbers other than the
                           // "-1" sentinel throw and are treated as not set.
                           _restoreWorker.DateRangeStart = DateTime.FromFileTimeUtc(Convert.ToInt64(rsNode.InnerText));
                        }
                        else
                        {
                           // DateTime.MinValue here and MaxValue for the end mean no bound. For
                           // example, RangeStart "-1" with no RangeEnd gives MinValue to MaxValue,
                           // the full range.
                           _restoreWorker.DateRangeStart = DateTime.MinValue;
                        }
                     }
                     catch (Exception)
                     {
                        CoreStaticMembers.ologger.LogException("Failed parsing value for range start. Assuming not set");
                        _restoreWorker.DateRangeStart = DateTime.MinValue;
                     }

                     try
                     {
                        var reNode = xdDoc.SelectSingleNode("RemoteRestore/RangeEnd");
                        if (reNode != null && !string.IsNullOrEmpty(reNode.InnerText) && reNode.InnerText != "-1")
                        {
                           _restoreWorker.DateRangeEnd = DateTime.FromFileTimeUtc(Convert.ToInt64(reNode.InnerText));
                        }
                        else
                        {
                           _restoreWorker.DateRangeEnd = DateTime.MaxValue;
                        }
                     }
                     catch (Exception)
                     {
                        CoreStaticMembers.ologger.LogException("Failed parsing value for range end. Assuming not set");
                        _restoreWorker.DateRangeEnd = DateTime.MaxValue;
                     }

                  }
               }
               catch (Exception ex)
               {
                  CoreStaticMembers.ologger.LogException("Failed parsing date range values. Assuming full range", ex);
               }
               try
               {
                  var mtNode = xdDoc.SelectSingleNode("RemoteRestore/MultiThread");
                  // A missing MultiThread element throws here and falls back to single-threaded
                  // downloads. This flag is set only for non-version restores.
                  _restoreWorker.MultiThreadedDownload = Convert.ToBoolean(mtNode.InnerText);
               }
               catch (Exception ex)
               {
                  CoreStaticMembers.ologger.LogException("Failed parsing multi-threaded flag. Assuming single-threaded download", ex);
                  _restoreWorker.MultiThreadedDownload = false;
               }
               #endregion
            }
            else
            {
               _restoreWorker.IsVersionRestore = true;
               //version of selected file to restore
               try
               {
                  var versionNode = xdDoc.SelectSingleNode("RemoteRestore/FileVersion");
                  // A missing or non-numeric FileVersion becomes -1, as logged, "latest version".
                  _restoreWorker.FileVersion = Convert.ToInt32(versionNode.InnerText);
               }
               catch (Exception)
               {
                  CoreStaticMembers.ologger.LogException("Failed parsing version number for selected file. Assuming latest version");
                  _restoreWorker.FileVersion = -1;
               }
            }

            // The cold-storage flag is final only after the item loop, so this check has to come
            // after all parsing.
            if (_restoreWorker.bIsColdStorageRestore)
            {
               InitCSDB();
            }

            // The item dictionary is captured by the lambda and handed to StartPopulation on a new
            // thread. The method returns true as soon as that thread starts, before any file list
            // has been fetched.
            ThreadStart thStart = () => StartPopulation(dicFiles);

            Thread t = new Thread(thStart);

            t.Start();
         }
         catch (Exception ex)
         {
            CoreStaticMembers.ologger.LogException("Failed loading remote restore job from file", ex);
            return false;
         }

         return true;
      }

      /// <summary>
      /// Checks that the job's paths exist locally, so the original-locations target is only used
      /// when it can be reached. An empty dictionary returns true.
      /// </summary>
      bool IsAllRemoteRestoreDrivesExist(string parentPath, Dictionary<string,RestoreWorkers.RestoreMachineItemInfo> itemsList)
      {
         foreach (var theSource in itemsList.Values)
         {
            //no parentpath
            if (string.IsNullOrEmpty(parentPath))
            {
               foreach (var s in theSource.Items)
               {
                  //System backup virtual dirs
                  if (string.Compare(s.Path, "NETWORK", true) == 0 || 
                     string.Compare(s.Path, "Cold Storage", true)== 0 ||
                     string.Compare(s.Path,"Storage", true)==0 )
                     continue;

                  string sFound;
                  // Only ValidateOriginalPath's boolean result is used; the resolved path returned
                  // through sFound is not used here.
                  if (!ValidateOriginalPath(s.Path, out sFound))
                  {
                     return false;
                  }
               }
               continue;
            }

            //validate parent path
            string sOriginal = string.Empty;
            // The parent path does not change between groups, so with several machines the same
            // check repeats with the same result.
            if (!ValidateOriginalPath(parentPath, out sOriginal))
               return false;
         }


         return true;
      }
   }
}
