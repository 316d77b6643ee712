/*
 * Writes the settings object's account data and local configuration to files as XML, and reads
 * feature flags back from in-memory setting stores. SaveUserInfo runs under a lock and turns the
 * online account state into a UserInfo element tree. It hands the serialized text to
 * SaveSecureFile, but when neither account quota is positive and IsIntelli() is false it writes
 * nothing and only raises IsNeedUserInfo. SaveConfig builds a Config element tree from the
 * configuration object and passes the document to SaveXml. The feature helpers each read an
 * AppConfig: key from the features store through GetValue, then parse or compare it, and fall back
 * to a fixed value whenever that throws.
 */
using System;
using System.Xml;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Dalvonia
{
    public sealed partial class Settings
    {
        #region Public Methods

        /// <summary>
        /// Snapshots the online account state into a UserInfo element and passes the serialized
        /// text, the user-info path and _MK to SaveSecureFile. Element names here are the names
        /// stored in the saved file, and children are appended in a fixed order.
        /// </summary>
        public void SaveUserInfo()
        {
            // The whole method, including the early return, runs while holding _userInfoLock. Two
            // concurrent calls therefore build and write one after the other instead of
            // interleaving their reads of _OnlineSettings.
            lock (_userInfoLock)
            {

                // With no account quota known, nothing is saved. For example,
                // TotalColdStorageAccount = 0 and TotalSpaceAccount = 0 with IsIntelli() false
                // sets IsNeedUserInfo and returns, leaving any earlier file untouched.
                // TotalSpaceAccount = 5, or IsIntelli() true, skips this branch and writes the
                // file. Negative totals are treated the same as zero.
                if (_OnlineSettings.TotalColdStorageAccount <= 0 && _OnlineSettings.TotalSpaceAccount <= 0 && !IsIntelli())
                {
                    // This method only ever sets the flag to true; it never resets it to false.
                    _OnlineSettings.IsNeedUserInfo = true;
                    return;
                }

                //add user info data to settings so it can be loaded before next logon

                XmlDocument dom = new XmlDocument();

                // Root of the saved document. It is built detached and attached to dom only once
                // every child exists.
                XmlNode userInfo = dom.CreateElement("UserInfo");
                XmlElement isAdminNode = dom.CreateElement("IsAdmin");
                // Most booleans in this element are stored as "1" or "0" rather than True/False,
                // so IsAdmin = true becomes <IsAdmin>1</IsAdmin>.
                isAdminNode.InnerText = _OnlineSettings.IsAdmin ? "1" : "0";

                userInfo.AppendChild(isAdminNode);

                XmlElement allowNonLocalDrivesNode = dom.CreateElement("AllowNonLocalDrives");
                allowNonLocalDrivesNode.InnerText = _OnlineSettings.AllowNonLocalDrivesBackup ? "1" : "0";
                userInfo.AppendChild(allowNonLocalDrivesNode);

                XmlElement allowCustomEncryptionNode = dom.CreateElement("AllowCustomEncryption");
                allowCustomEncryptionNode.InnerText = _OnlineSettings.AllowCustomEncryption ? "1" : "0";
                userInfo.AppendChild(allowCustomEncryptionNode);

                XmlElement planTypeNode = dom.CreateElement("PlanType");
                // Cast to int so the file holds the plan type's number, not a name; a value whose
                // underlying number is 2 is written as "2".
                planTypeNode.InnerText = ((int)_OnlineSettings.planType).ToString();
                userInfo.AppendChild(planTypeNode);

                XmlElement isTrialNode = dom.CreateElement("IsTrial");
                isTrialNode.InnerText = _OnlineSettings.IsTrial ? "1" : "0";
                userInfo.AppendChild(isTrialNode);


                XmlElement regEndDateNode = dom.CreateElement("RegEndDate");
                // Stored as a Windows file time, counted in 100-nanosecond intervals from the
                // file-time epoch, so one second past the epoch gives "10000000". ToFileTimeUtc
                // throws ArgumentOutOfRangeException for earlier values such as DateTime.MinValue.
                // Nothing here catches that exception, so the method would leave before writing
                // anything.
                regEndDateNode.InnerText = (_OnlineSettings.registrationEndDate.ToFileTimeUtc()).ToString();
                userInfo.AppendChild(regEndDateNode);

                XmlElement isFreeAccountNode = dom.CreateElement("IsFreeAccount");
                isFreeAccountNode.InnerText = _OnlineSettings.IsFreeAccount ? "1" : "0";
                userInfo.AppendChild(isFreeAccountNode);

                XmlElement isPremiumNode = dom.CreateElement("IsPremium");
                isPremiumNode.InnerText = _OnlineSettings.IsPremiumAccount ? "1" : "0";
                userInfo.AppendChild(isPremiumNode);

                XmlElement isColdStorageShownNode = dom.CreateElement("IsColdStorageShown");
                isColdStorageShownNode.InnerText = _OnlineSettings.IsColdStorageShown ? "1" : "0";
                userInfo.AppendChild(isColdStorageShownNode);


                XmlElement totalColdStorageMachineNode = dom.CreateElement("TotalColdStorageMachine");
                // Quota figures come in used/total pairs at three scopes (machine, user, account),
                // first for cold storage and then for space. Each is written with its own
                // ToString.
                totalColdStorageMachineNode.InnerText = _OnlineSettings.TotalColdStorageMachine.ToString();
                userInfo.AppendChild(totalColdStorageMachineNode);

                XmlElement usedColdStorageMachineNode = dom.CreateElement("UsedColdStorageMachine");
                usedColdStorageMachineNode.InnerText = _OnlineSettings.UsedColdStorageMachine.ToString();
                userInfo.AppendChild(usedColdStorageMachineNode);


                XmlElement totalColdStorageUserNode = dom.CreateElement("TotalColdStorageUser");
                totalColdStorageUserNode.InnerText = _OnlineSettings.TotalColdStorageUser.ToString();
                userInfo.AppendChild(totalColdStorageUserNode);

                XmlElement usedColdStorageUserNode = dom.CreateElement("UsedColdStorageUser");
                usedColdStorageUserNode.InnerText = _OnlineSettings.UsedColdStorageUser.ToString();
                userInfo.AppendChild(usedColdStorageUserNode);

                // These are the two totals tested by the early return. A file written here has at
                // least one of them positive unless IsIntelli() was true or the values changed
                // after that check.
                XmlElement totalColdStorageAccountNode = dom.CreateElement("TotalColdStorageAccount");
                totalColdStorageAccountNode.InnerText = _OnlineSettings.TotalColdStorageAccount.ToString();
                userInfo.AppendChild(totalColdStorageAccountNode);

                XmlElement usedColdStorageAccountNode = dom.CreateElement("UsedColdStorageAccount");
                usedColdStorageAccountNode.InnerText = _OnlineSettings.UsedColdStorageAccount.ToString();
                userInfo.AppendChild(usedColdStorageAccountNode);


                XmlElement totalSpaceMachineNode = dom.CreateElement("TotalSpaceMachine");
                totalSpaceMachineNode.InnerText = _OnlineSettings.TotalSpaceMachine.ToString();
                userInfo.AppendChild(totalSpaceMachineNode);

                XmlElement usedSpaceMachineNode = dom.CreateElement("UsedSpaceMachine");
                usedSpaceMachineNode.InnerText = _OnlineSettings.UsedSpaceMachine.ToString();
                userInfo.AppendChild(usedSpaceMachineNode);


                XmlElement totalSpaceUserNode = dom.CreateElement("TotalSpaceUser");
                totalSpaceUserNode.InnerText = _OnlineSettings.TotalSpaceUser.ToString();
                userInfo.AppendChild(totalSpaceUserNode);

                XmlElement usedSpaceUser = dom.CreateElement("UsedSpaceUser");
                usedSpaceUser.InnerText = _OnlineSettings.UsedSpaceUser.ToString();
                userInfo.AppendChild(usedSpaceUser);

                XmlElement totalSpaceAccountNode = dom.CreateElement("TotalSpaceAccount");
                totalSpaceAccountNode.InnerText = _OnlineSettings.TotalSpaceAccount.ToString();
                userInfo.AppendChild(totalSpaceAccountNode);

                XmlElement usedSpaceAccountNode = dom.CreateElement("UsedSpaceAccount");
                usedSpaceAccountNode.InnerText = _OnlineSettings.UsedSpaceAccount.ToString();
                userInfo.AppendChild(usedSpaceAccountNode);

                // The short names OCR, MSSQL and Cap carry IsOCREnabled, IsMSSQLEnabled and
                // IsCappingEnabled. Anything matching file content to properties must use these
                // pairs.
                XmlElement isOCREnables = dom.CreateElement("OCR");
                isOCREnables.InnerText = _OnlineSettings.IsOCREnabled ? "1" : "0";
                userInfo.AppendChild(isOCREnables);

                XmlElement isMSSQLEnables = dom.CreateElement("MSSQL");
                isMSSQLEnables.InnerText = _OnlineSettings.IsMSSQLEnabled ? "1" : "0";
                userInfo.AppendChild(isMSSQLEnables);

                XmlElement isCappingEnabled = dom.CreateElement("Cap");
                isCappingEnabled.InnerText = _OnlineSettings.IsCappingEnabled ? "1" : "0";
                userInfo.AppendChild(isCappingEnabled);

                XmlElement accountFlags = dom.CreateElement("AccountFlags");
                // Cast to ulong so the flags are written as one unsigned number; a value of 1 | 4
                // is written as "5".
                accountFlags.InnerText = ((ulong)_OnlineSettings.AccountFlags).ToString();
                userInfo.AppendChild(accountFlags);

                XmlElement userID = dom.CreateElement("UserID");
                userID.InnerText = _OnlineSettings.UserID.ToString();
                userInfo.AppendChild(userID);

                // Locks the ForcedCaps collection itself while enumerating it, so code that also
                // locks it cannot change it mid-loop. This lock is taken while _userInfoLock is
                // already held.
                lock (_OnlineSettings.ForcedCaps)
                {
                    XmlNode forcedCaps = dom.CreateElement("ForceCaps");
                    // The counter starts at 1, so entries are named CAP1, CAP2 and so on in
                    // enumeration order. For example, pairs (A, 5) and (B, 7) become
                    // <CAP1>A|5</CAP1><CAP2>B|7</CAP2>. An empty collection still appends an empty
                    // ForceCaps element.
                    int i = 1;
                    foreach (var pair in _OnlineSettings.ForcedCaps)
                    {
                        XmlElement cap = dom.CreateElement(string.Format("CAP{0}", i));
                        cap.InnerText = string.Format("{0}|{1}", pair.Key, pair.Value);
                        forcedCaps.AppendChild(cap);
                        i++;
                    }
                    userInfo.AppendChild(forcedCaps);
                }

                // The three Polar values and the allowed-drives list are written only when
                // IsPolar() returns true; otherwise these elements are absent from the file.
                if (IsPolar())
                {
                    XmlElement polarAvailableDisksSlots = dom.CreateElement("PolarAvailableDisksSlots");
                    polarAvailableDisksSlots.InnerText = _OnlineSettings.PolarAvailableDisksSlots.ToString();
                    userInfo.AppendChild(polarAvailableDisksSlots);

                    XmlElement isStorageDevicesLimited = dom.CreateElement("IsStorageDevicesLimited");
                    // Written with ToString rather than the "1"/"0" form used for the other flags
                    // in this element.
                    isStorageDevicesLimited.InnerText = _OnlineSettings.IsStorageDevicesLimited.ToString();
                    userInfo.AppendChild(isStorageDevicesLimited);

                    XmlElement polarStorageDevicesPurchaseURL = dom.CreateElement("PolarStorageDevicesPurchaseURL");
                    polarStorageDevicesPurchaseURL.InnerText = _OnlineSettings.PolarStorageDevicesPurchaseURL;
                    userInfo.AppendChild(polarStorageDevicesPurchaseURL);


                    //save polar devices to userinfo
                    XmlNode polarAllowedDrives = dom.CreateElement("PolarAllowedDrives");
                    // Each allowed drive becomes a Drive element holding its serial number (the
                    // key) and volume information (the value). A pair ("X1", "Data") is written as
                    // <Drive><SerialNumber>X1</SerialNumber><VolumeInfo>Data</VolumeInfo></Drive>.
                    foreach (System.Collections.Generic.KeyValuePair<string, string> pair in _OnlineSettings.PolarAllowedDrives)
                    {
                        XmlElement drive = dom.CreateElement("Drive");
                        XmlElement serialNumber = dom.CreateElement("SerialNumber");
                        serialNumber.InnerText = pair.Key;
                        XmlElement volumeInfo = dom.CreateElement("VolumeInfo");
                        volumeInfo.InnerText = pair.Value;

                        drive.AppendChild(serialNumber);
                        drive.AppendChild(volumeInfo);
                        polarAllowedDrives.AppendChild(drive);
                    }
                    userInfo.AppendChild(polarAllowedDrives);
                }

                // Appended after the Polar block, so its position among the children depends on
                // whether IsPolar() was true.
                XmlElement maximumFileSize = dom.CreateElement("MaximumFileSize");
                maximumFileSize.InnerText = _OnlineSettings.MaximumFileSize.ToString();
                userInfo.AppendChild(maximumFileSize);

                XmlElement mobiles = dom.CreateElement("Mobiles");
                mobiles.InnerText = _OnlineSettings.Mobiles ? "1" : "0";
                userInfo.AppendChild(mobiles);

                //add userinfo to dom & save to a secure file
                dom.AppendChild(userInfo);
                // Read only after the root is attached; before that the document has no children
                // and InnerXml would be an empty string. No XML declaration node is ever added, so
                // the text starts at <UserInfo>.
                var xml = dom.InnerXml;
                // The serialized string is passed along with the user-info path and _MK, not the
                // XmlDocument itself; the last argument is null.
                SaveSecureFile(_DalvoniaPaths.UserInfoPath, _MK, xml, null);
            }
        }

        /// <summary>
        /// Serializes the configuration object into a Config element tree and hands the whole
        /// document to SaveXml with the config path. Unlike SaveUserInfo it has no precondition and
        /// takes no lock, so every call builds and passes a full document.
        /// </summary>
        public void SaveConfig()
        {
            XmlDocument dom = new XmlDocument();
            XmlNode config = dom.CreateElement("Config");


            XmlElement compressionNode = dom.CreateElement("Compression");
            // Flags in this element are written as "1" or "0"; Compression = false gives
            // <Compression>0</Compression>.
            compressionNode.InnerText = _Configurations.Compression ? "1" : "0";
            config.AppendChild(compressionNode);

            XmlElement gamemodeNode = dom.CreateElement("GameMode");
            gamemodeNode.InnerText = _Configurations.Gamemode ? "1" : "0";
            config.AppendChild(gamemodeNode);

            XmlElement enableSSLNode = dom.CreateElement("EnableSSL");
            enableSSLNode.InnerText = _Configurations.EnableSSL ? "1" : "0";
            config.AppendChild(enableSSLNode);

            XmlElement showExitMessageNode = dom.CreateElement("ShowExitMessage");
            showExitMessageNode.InnerText = _Configurations.ShowExitMessage ? "1" : "0";
            config.AppendChild(showExitMessageNode);

            XmlElement showBackgroundRunInfoBalloonNode = dom.CreateElement("ShowBackgroundRunInfoBalloon");
            showBackgroundRunInfoBalloonNode.InnerText = _Configurations.ShowBackgroundRunInfoBalloon ? "1" : "0";
            config.AppendChild(showBackgroundRunInfoBalloonNode);


            XmlElement enableMultiThreadedUploadNode = dom.CreateElement("EnableMultiThreadedUpload");
            enableMultiThreadedUploadNode.InnerText = _Configurations.EnableMultiThreadedUpload ? "1" : "0";
            config.AppendChild(enableMultiThreadedUploadNode);

            XmlElement enbaleHybridBackupNode = dom.CreateElement("EnbaleHybridBackup");
            enbaleHybridBackupNode.InnerText = _Configurations.EnbaleHybridBackup ? "1" : "0";
            config.AppendChild(enbaleHybridBackupNode);

            XmlElement enableHybridFiltersNode = dom.CreateElement("EnableHybridFilters");
            enableHybridFiltersNode.InnerText = _Configurations.EnableHybridFilters ? "1" : "0";
            config.AppendChild(enableHybridFiltersNode);

            XmlElement limitHybridBackupSizeNode = dom.CreateElement("LimitHybridBackupSize");
            limitHybridBackupSizeNode.InnerText = _Configurations.LimitHybridBackupSize ? "1" : "0";
            config.AppendChild(limitHybridBackupSizeNode);

            XmlElement cdpModeNode = dom.CreateElement("CDPMode");
            cdpModeNode.InnerText = "";
            config.AppendChild(cdpModeNode);

            XmlElement allowPauseNode = dom.CreateElement("AllowPause");
            // Several element names differ from the properties they carry. AllowPause holds
            // EnablePause and AllowAppExit holds EnableAppExit. Further down, EnableCMInclude,
            // EnableCMExclude and RunBackupNow hold EnableAddFiles, EnableRemoveFiles and
            // EnableRunBackupNow.
            allowPauseNode.InnerText = _Configurations.EnablePause ? "1" : "0";
            config.AppendChild(allowPauseNode);

            XmlElement allowAppExitNode = dom.CreateElement("AllowAppExit");
            allowAppExitNode.InnerText = _Configurations.EnableAppExit ? "1" : "0";
            config.AppendChild(allowAppExitNode);

            XmlElement enableLogNode = dom.CreateElement("EnableLog");
            enableLogNode.InnerText = _Configurations.EnableLog ? "1" : "0";
            config.AppendChild(enableLogNode);

            XmlElement enableAutoExcludeNode = dom.CreateElement("EnableAutoExclude");
            enableAutoExcludeNode.InnerText = _Configurations.EnableAutoExclude ? "1" : "0";
            config.AppendChild(enableAutoExcludeNode);

            XmlElement enableStreamNode = dom.CreateElement("EnableStream");
            enableStreamNode.InnerText = _Configurations.EnableStream ? "1" : "0";
            config.AppendChild(enableStreamNode);

            XmlElement enableColdStorageNode = dom.CreateElement("EnableColdStorage");
            enableColdStorageNode.InnerText = _Configurations.EnableColdStorage ? "1" : "0";
            config.AppendChild(enableColdStorageNode);

            XmlElement storageTypeNode = dom.CreateElement("StorageType");
            // Non-boolean values such as StorageType, BlockLevelExt and ForcedVssExt are written
            // with their own ToString, so the stored text is whatever that type produces.
            storageTypeNode.InnerText = _Configurations.StorageType.ToString();
            config.AppendChild(storageTypeNode);

            XmlElement allowHiddenFilesNode = dom.CreateElement("AllowHiddenFiles");
            allowHiddenFilesNode.InnerText = _Configurations.AllowHiddenFiles ? "1" : "0";
            config.AppendChild(allowHiddenFilesNode);

            XmlElement showHiddenFilesNode = dom.CreateElement("ShowHiddenFiles");
            showHiddenFilesNode.InnerText = _Configurations.ShowHiddenFiles ? "1" : "0";
            config.AppendChild(showHiddenFilesNode);

            XmlElement allowBackupMarkersNode = dom.CreateElement("AllowBackupMarkers");
            allowBackupMarkersNode.InnerText = _Configurations.AllowBackupMarkers ? "1" : "0";
            config.AppendChild(allowBackupMarkersNode);

            XmlElement allowBatteryModeNode = dom.CreateElement("AllowBatteryMode");
            allowBatteryModeNode.InnerText = _Configurations.AllowBatteryMode ? "1" : "0";
            config.AppendChild(allowBatteryModeNode);

            XmlElement enableContextMenuNode = dom.CreateElement("EnableContextMenu");
            enableContextMenuNode.InnerText = _Configurations.EnableContextMenu ? "1" : "0";
            config.AppendChild(enableContextMenuNode);

            XmlElement enableCMIncludeNode = dom.CreateElement("EnableCMInclude");
            enableCMIncludeNode.InnerText = _Configurations.EnableAddFiles ? "1" : "0";
            config.AppendChild(enableCMIncludeNode);

            XmlElement enableCMExcludeNode = dom.CreateElement("EnableCMExclude");
            enableCMExcludeNode.InnerText = _Configurations.EnableRemoveFiles ? "1" : "0";
            config.AppendChild(enableCMExcludeNode);

            XmlElement runBackupNowNode = dom.CreateElement("RunBackupNow");
            runBackupNowNode.InnerText = _Configurations.EnableRunBackupNow ? "1" : "0";
            config.AppendChild(runBackupNowNode);

            XmlElement blockLevelExtNode = dom.CreateElement("BlockLevelExt");
            blockLevelExtNode.InnerText = _Configurations.BlockLevelExt.ToString();
            config.AppendChild(blockLevelExtNode);

            XmlElement forcedVssExtNode = dom.CreateElement("ForcedVssExt");
            forcedVssExtNode.InnerText = _Configurations.ForcedVssExt.ToString();
            config.AppendChild(forcedVssExtNode);

            XmlElement onlineServiceURLNode = dom.CreateElement("ServicePageName");
            // Stored under the element name ServicePageName although it carries OnlineServiceURL.
            onlineServiceURLNode.InnerText = _Configurations.OnlineServiceURL;
            config.AppendChild(onlineServiceURLNode);

            XmlElement exceptionsLogServiceURLNode = dom.CreateElement("ExceptionsLogServiceURL");
            exceptionsLogServiceURLNode.InnerText = _Configurations.ExceptionsLogServiceURL;
            config.AppendChild(exceptionsLogServiceURLNode);

            XmlElement cacheFolderNode = dom.CreateElement("CacheFolder");
            cacheFolderNode.InnerText = _Configurations.CacheFolder;
            config.AppendChild(cacheFolderNode);

            XmlElement hybridBackupFolderNode = dom.CreateElement("HybridBackupFolder");
            hybridBackupFolderNode.InnerText = _Configurations.HybridBackupFolder;
            config.AppendChild(hybridBackupFolderNode);

            XmlElement linkSourceIDNode = dom.CreateElement("LinkSourceID");
            linkSourceIDNode.InnerText = _Configurations.LinkSourceID;
            config.AppendChild(linkSourceIDNode);

            XmlElement wifiSafelistNode = dom.CreateElement("WifiSafelist");
            wifiSafelistNode.InnerText = _Configurations.WifiSafelist;
            config.AppendChild(wifiSafelistNode);

            XmlElement mandatoryUpdateVersionNumberNode = dom.CreateElement("MandatoryUpdateVersionNumber");
            mandatoryUpdateVersionNumberNode.InnerText = _Configurations.MandatoryUpdateVersionNumber;
            config.AppendChild(mandatoryUpdateVersionNumberNode);

            XmlElement isDeploymentEmailVarifiedNode = dom.CreateElement("IsDeploymentEmailVarified");
            isDeploymentEmailVarifiedNode.InnerText = _Configurations.IsDeploymentEmailVarified ? "1" : "0";
            config.AppendChild(isDeploymentEmailVarifiedNode);

            XmlElement isOldVersionNode = dom.CreateElement("IsOldVersion");
            isOldVersionNode.InnerText = _Configurations.IsOldVersion ? "1" : "0";
            config.AppendChild(isOldVersionNode);

            XmlElement allowAllWifiNode = dom.CreateElement("AllowAllWifi");
            allowAllWifiNode.InnerText = _Configurations.AllowAllWifi ? "1" : "0";
            config.AppendChild(allowAllWifiNode);

            XmlElement throttleEnabledNode = dom.CreateElement("ThrottleEnabled");
            throttleEnabledNode.InnerText = _Configurations.ThrottleEnabled ? "1" : "0";
            config.AppendChild(throttleEnabledNode);

            XmlElement isThrottleEnabledNowNode = dom.CreateElement("IsThrottleEnabledNow");
            isThrottleEnabledNowNode.InnerText = _Configurations.IsThrottleEnabledNow ? "1" : "0";
            config.AppendChild(isThrottleEnabledNowNode);

            XmlElement throttleSpeedBytesNode = dom.CreateElement("ThrottleSpeedBytes");
            // Throttle, schedule and interval values are written with ToString, so the file keeps
            // their text form as those types produce it.
            throttleSpeedBytesNode.InnerText = _Configurations.ThrottleSpeedBytes.ToString();
            config.AppendChild(throttleSpeedBytesNode);

            XmlElement enableTimedThrottlingNode = dom.CreateElement("EnableTimedThrottling");
            enableTimedThrottlingNode.InnerText = _Configurations.EnableTimedThrottling ? "1" : "0";
            config.AppendChild(enableTimedThrottlingNode);

            XmlElement throttleStartTimeNode = dom.CreateElement("ThrottleStartTime");
            throttleStartTimeNode.InnerText = _Configurations.ThrottleStartTime.ToString();
            config.AppendChild(throttleStartTimeNode);

            XmlElement throttleEndTimeNode = dom.CreateElement("ThrottleEndTime");
            throttleEndTimeNode.InnerText = _Configurations.ThrottleEndTime.ToString();
            config.AppendChild(throttleEndTimeNode);

            XmlElement enableBackupIntervalNode = dom.CreateElement("EnableBackupInterval");
            enableBackupIntervalNode.InnerText = _Configurations.EnableBackupInterval ? "1" : "0";
            config.AppendChild(enableBackupIntervalNode);

            XmlElement backupIntervalNode = dom.CreateElement("BackupInterval");
            backupIntervalNode.InnerText = _Configurations.BackupInterval.ToString();
            config.AppendChild(backupIntervalNode);

            XmlElement scheduleStartTimeNode = dom.CreateElement("ScheduleStartTime");
            scheduleStartTimeNode.InnerText = _Configurations.ScheduleStartTime.ToString();
            config.AppendChild(scheduleStartTimeNode);

            XmlElement scheduleEndTimeNode = dom.CreateElement("ScheduleEndTime");
            scheduleEndTimeNode.InnerText = _Configurations.ScheduleEndTime.ToString();
            config.AppendChild(scheduleEndTimeNode);

            XmlElement scheduleDaysNode = dom.CreateElement("ScheduleDays");
            scheduleDaysNode.InnerText = _Configurations.ScheduleDays.ToString();
            config.AppendChild(scheduleDaysNode);

            XmlElement blockLevelIntervalNode = dom.CreateElement("BlockLevelInterval");
            blockLevelIntervalNode.InnerText = _Configurations.BlockLevelInterval.ToString();
            config.AppendChild(blockLevelIntervalNode);

            XmlElement allowedConnectionsTypesNode = dom.CreateElement("AllowedConnectionsTypes");
            allowedConnectionsTypesNode.InnerText = _Configurations.AllowedConnectionsTypes.ToString();
            config.AppendChild(allowedConnectionsTypesNode);

            XmlElement fullScanIntervalNode = dom.CreateElement("FullScanInterval");
            fullScanIntervalNode.InnerText = _Configurations.FullScanInterval.ToString();
            config.AppendChild(fullScanIntervalNode);

            XmlElement maxThumbImageBytesNode = dom.CreateElement("MaxThumbImageBytes");
            // MaxThumbImageBytes carries thumbSizeBytes.
            maxThumbImageBytesNode.InnerText = _Configurations.thumbSizeBytes.ToString();
            config.AppendChild(maxThumbImageBytesNode);

            XmlElement hybridSizeinGB = dom.CreateElement("HybridSizeinGB");
            hybridSizeinGB.InnerText = _Configurations.HybridSizeinGB.ToString();
            config.AppendChild(hybridSizeinGB);

            XmlElement delayStartMinutes = dom.CreateElement("DelayStartMinutes");
            delayStartMinutes.InnerText = _Configurations.DelayStartMinutes.ToString();
            config.AppendChild(delayStartMinutes);

            XmlElement enableRAWProcessing = dom.CreateElement("EnableRAWProcessing");
            enableRAWProcessing.InnerText = _Configurations.EnableRAWProcessing ? "1" : "0";
            config.AppendChild(enableRAWProcessing);

            XmlElement isColdSmartSelection = dom.CreateElement("IsColdSmartSelection");
            isColdSmartSelection.InnerText = _Configurations.IsColdSmartSelection ? "1" : "0";
            config.AppendChild(isColdSmartSelection);

            XmlElement showNoConfigToast = dom.CreateElement("ShowNoConfigToast");
            showNoConfigToast.InnerText = _Configurations.ShowNoConfigToast ? "1" : "0";
            config.AppendChild(showNoConfigToast);

            XmlElement lastTrialExpiredPopupShown = dom.CreateElement("LastTrialExpiredPopupShown");
            // Timestamps are stored as Windows file times, except that DateTime.MinValue is
            // written as "0" because ToFileTimeUtc would throw for it. A never-set value gives
            // <LastTrialExpiredPopupShown>0</LastTrialExpiredPopupShown>. A time exactly at the
            // file-time epoch also yields "0". Any other value must not lie before that epoch, or
            // ToFileTimeUtc throws.
            lastTrialExpiredPopupShown.InnerText = _Configurations.LastTrialExpiredPopupShown != DateTime.MinValue ? (_Configurations.LastTrialExpiredPopupShown.ToFileTimeUtc()).ToString() : 0.ToString();
            config.AppendChild(lastTrialExpiredPopupShown);

            XmlElement updateLevel = dom.CreateElement("UpdateLevel");
            // Cast to int so the number is stored, not the name of the level.
            updateLevel.InnerText = ((int)_Configurations.updateLevel).ToString();
            config.AppendChild(updateLevel);

            XmlElement LSCA = dom.CreateElement("LSCA");
            // The short names LSCA, LSOVR, LSUC and LSSSLF carry LastFailedClientAccess,
            // LastOldVersionFlagReceived, LastUpdateCheck and LastForcedSSL. All four follow the
            // same MinValue-to-"0" rule.
            LSCA.InnerText = _Configurations.LastFailedClientAccess != DateTime.MinValue ? (_Configurations.LastFailedClientAccess.ToFileTimeUtc()).ToString() : 0.ToString();
            config.AppendChild(LSCA);

            XmlElement LSOVR = dom.CreateElement("LSOVR");
            LSOVR.InnerText = _Configurations.LastOldVersionFlagReceived != DateTime.MinValue ? (_Configurations.LastOldVersionFlagReceived.ToFileTimeUtc()).ToString() : 0.ToString();
            config.AppendChild(LSOVR);

            XmlElement LSUC = dom.CreateElement("LSUC");
            LSUC.InnerText = _Configurations.LastUpdateCheck != DateTime.MinValue ? (_Configurations.LastUpdateCheck.ToFileTimeUtc()).ToString() : 0.ToString();
            config.AppendChild(LSUC);

            XmlElement LSSSL = dom.CreateElement("LSSSLF");
            LSSSL.InnerText = _Configurations.LastForcedSSL != DateTime.MinValue ? (_Configurations.LastForcedSSL.ToFileTimeUtc()).ToString() : 0.ToString();
            config.AppendChild(LSSSL);


            XmlElement LSFLS = dom.CreateElement("LastForcedLogsSent");
            LSFLS.InnerText = _Configurations.LastForcedLogsSent != DateTime.MinValue ? (_Configurations.LastForcedLogsSent.ToFileTimeUtc()).ToString() : 0.ToString();
            config.AppendChild(LSFLS);

            XmlElement lastSuccessScan = dom.CreateElement("LastSuccessScan");
            // Uses "-1" rather than "0" for DateTime.MinValue, so an unset scan time is written as
            // <LastSuccessScan>-1</LastSuccessScan>.
            lastSuccessScan.InnerText = _Configurations.LastSuccessScan != DateTime.MinValue ? (_Configurations.LastSuccessScan.ToFileTimeUtc()).ToString() : ((-1).ToString());
            config.AppendChild(lastSuccessScan);

            XmlElement showCESNotificationNode = dom.CreateElement("ShowCESNotification");
            showCESNotificationNode.InnerText = _Configurations.ShowCESNotification ? "1" : "0";
            config.AppendChild(showCESNotificationNode);

            XmlElement maxSpeedBytesNode = dom.CreateElement("MaxSpeedBytes");
            // MaxSpeedBytes carries nUploadSpeedMax.
            maxSpeedBytesNode.InnerText = _Configurations.nUploadSpeedMax.ToString();
            config.AppendChild(maxSpeedBytesNode);

            XmlElement EnablePassCodeNode = dom.CreateElement("EPC");
            // EPC carries the EnablePassCode flag. The PC element further down carries the
            // PassCode string itself.
            EnablePassCodeNode.InnerText = _Configurations.EnablePassCode ? "1" : "0";
            config.AppendChild(EnablePassCodeNode);

            XmlElement enableSharingNode = dom.CreateElement("EnableSharing");
            enableSharingNode.InnerText = _Configurations.EnableSharing ? "1" : "0";
            config.AppendChild(enableSharingNode);

            XmlElement enableUninstallNode = dom.CreateElement("EnableUninstall");
            enableUninstallNode.InnerText = _Configurations.EnableUninstall ? "1" : "0";
            config.AppendChild(enableUninstallNode);

            XmlElement RenameExcludedExtensionsNode = dom.CreateElement("RenameExcludedExtensions");
            RenameExcludedExtensionsNode.InnerText = _Configurations.RenameExcludedExtensions;
            config.AppendChild(RenameExcludedExtensionsNode);

            XmlElement RenameExcludeNode = dom.CreateElement("RenameExclude");
            RenameExcludeNode.InnerText = _Configurations.RenameExclude;
            config.AppendChild(RenameExcludeNode);

            XmlElement nonCompArchivesNode = dom.CreateElement("NonCompArchives");
            nonCompArchivesNode.InnerText = _Configurations.NonCompArchives;
            config.AppendChild(nonCompArchivesNode);

            XmlElement nonCompAudioNode = dom.CreateElement("NonCompAudio");
            nonCompAudioNode.InnerText = _Configurations.NonCompAudio;
            config.AppendChild(nonCompAudioNode);

            XmlElement nonCompDocumentsNode = dom.CreateElement("NonCompDocuments");
            nonCompDocumentsNode.InnerText = _Configurations.NonCompDocuments;
            config.AppendChild(nonCompDocumentsNode);

            XmlElement nonCompImagesNode = dom.CreateElement("NonCompImages");
            nonCompImagesNode.InnerText = _Configurations.NonCompImages;
            config.AppendChild(nonCompImagesNode);

            XmlElement nonCompVideoNode = dom.CreateElement("NonCompVideo");
            nonCompVideoNode.InnerText = _Configurations.NonCompVideo;
            config.AppendChild(nonCompVideoNode);

            XmlElement forceCompressFilesNode = dom.CreateElement("ForceCompressFiles");
            forceCompressFilesNode.InnerText = _Configurations.ForceCompressFiles;
            config.AppendChild(forceCompressFilesNode);

            XmlElement dontFollowJunctionsNode = dom.CreateElement("DontFollowJunctions");
            dontFollowJunctionsNode.InnerText = _Configurations.DontFollowJunctions ? "1" : "0";
            config.AppendChild(dontFollowJunctionsNode);

            XmlElement backupOnMeteredConnectionNode = dom.CreateElement("BackupOnMeteredConnection");
            backupOnMeteredConnectionNode.InnerText = _Configurations.BackupOnMeteredConnection ? "1" : "0";
            config.AppendChild(backupOnMeteredConnectionNode);

            XmlElement passCodeNode = dom.CreateElement("PC");
            passCodeNode.InnerText = _Configurations.PassCode;
            config.AppendChild(passCodeNode);

            XmlElement BrandUpgradeLinkNode = dom.CreateElement("BrandUpgradeLink");
            BrandUpgradeLinkNode.InnerText = _Configurations.BrandUpgradeLink;
            config.AppendChild(BrandUpgradeLinkNode);

            XmlElement excludeEmptyFoldersNode = dom.CreateElement("ExcludeEmptyFolders");
            excludeEmptyFoldersNode.InnerText = _Configurations.ExcludeEmptyFolders ? "1" : "0";
            config.AppendChild(excludeEmptyFoldersNode);

            XmlElement postBackupPowerActionsNode = dom.CreateElement("PostBackupPowerActions");
            postBackupPowerActionsNode.InnerText = _Configurations.PostBackupPowerActions ? "1" : "0";
            config.AppendChild(postBackupPowerActionsNode);

            XmlElement backupPowerActionsTypeNode = dom.CreateElement("BackupPowerActionsType");
            // Written with ToString, while PostBackupPowerActions just above is a "1"/"0" flag.
            backupPowerActionsTypeNode.InnerText = _Configurations.BackupPowerActionsType.ToString();
            config.AppendChild(backupPowerActionsTypeNode);

            XmlElement forceClose = dom.CreateElement("ForceClose");
            forceClose.InnerText = _Configurations.ForceClose ? "1" : "0";
            config.AppendChild(forceClose);

            // The root is attached only after every child has been added. SaveXml receives the
            // document object itself, whereas SaveUserInfo passes serialized text to
            // SaveSecureFile.
            dom.AppendChild(config);
            SaveXml(dom, _DalvoniaPaths.ConfigPath);
        }


        /// <summary>
        /// Returns true only when AppConfig:InvisibleClient parses to the integer 1. A missing key
        /// comes back from GetValue as an empty string, which Convert.ToInt32 rejects with
        /// FormatException, so the result is false. A non-string value fails the cast and also
        /// gives false, and a null string converts to 0, which is false too. Convert.ToInt32
        /// accepts surrounding whitespace, so " 1 " is true, while "0", "2" or "yes" are false.
        /// </summary>
        public bool IsInvisible()
        {
            bool result = false;
            try
            {
                result = Convert.ToInt32((string)this.GetValue("AppConfig:InvisibleClient", SettingsType.FeaturesSetting)) == 1;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Same parse-and-compare pattern for AppConfig:ForceAnimation: true only for a value that
        /// parses to 1, false for anything else or any exception.
        /// </summary>
        public bool IsForceAnimation()
        {
            bool result = false;
            try
            {
                result = Convert.ToInt32((string)this.GetValue("AppConfig:ForceAnimation", SettingsType.FeaturesSetting)) == 1;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Same pattern for AppConfig:EnableRestComm; "1" gives true, and an empty or missing value
        /// gives false.
        /// </summary>
        public bool IsRestful()
        {
            bool result = false;
            try
            {
                result = Convert.ToInt32((string)this.GetValue("AppConfig:EnableRestComm", SettingsType.FeaturesSetting)) == 1;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Compares the raw string with "1" instead of parsing it, so only the exact text "1" is
        /// true. Values such as " 1" or "01", which the parsing helpers accept, are false here. An
        /// empty result for a missing key simply fails the comparison. The catch covers a
        /// non-string value and leaves result false.
        /// </summary>
        public bool IsDeployment()
        {
            bool result = false;
            try
            {
                result = (string)this.GetValue("AppConfig:ADDeployment", SettingsType.FeaturesSetting) == "1";
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Unlike the other helpers, this one defaults to true when reading or parsing throws. A
        /// missing key, non-numeric text or a non-string value therefore all allow restore. An
        /// explicit "0", any number other than 1, or a null string (which converts to 0) deny it.
        /// </summary>
        public bool AllowRestoreFromDifferentAccount()
        {
            try
            {
                return Convert.ToInt32((string)this.GetValue("AppConfig:AllowRestoreFromDifferentAccount", SettingsType.FeaturesSetting)) == 1;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Same parse-and-compare pattern as IsInvisible, for AppConfig:DisplayMobileApps.
        /// </summary>
        public bool IsShowMobileApps()
        {
            bool result = false;
            try
            {
                result = Convert.ToInt32((string)this.GetValue("AppConfig:DisplayMobileApps", SettingsType.FeaturesSetting)) == 1;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns AppConfig:MinutesToKeepForcedLogs as an int, or 0 when the key is missing, the
        /// text is not numeric, or the value is outside the int range. For example, "30" gives 30,
        /// and "2147483648" gives 0 through OverflowException. Negative text such as "-5" passes
        /// through unchanged as -5.
        /// </summary>
        public int ForcedLogsKeepSpanInMinutes()
        {
            try
            {
                return Convert.ToInt32((string)this.GetValue("AppConfig:MinutesToKeepForcedLogs", SettingsType.FeaturesSetting));
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Same as ForcedLogsKeepSpanInMinutes but for AppConfig:SendLogsEveryMinutes. Every
        /// unreadable value yields 0, so callers cannot tell it apart from an explicitly configured
        /// zero.
        /// </summary>
        public int ForcedLogsSendSpanInMinutes()
        {
            try
            {
                return Convert.ToInt32((string)this.GetValue("AppConfig:SendLogsEveryMinutes", SettingsType.FeaturesSetting));
            }
            catch (Exception)
            {
            }
            return 0;
            
        }
        

        /// <summary>
        /// Get a value from the desired setting source
        /// SettingType enumeration chooses the source (OnlineSetup, FeaturesSetting) 
        /// </summary>
        /// <param name="Key">key for looking for value in dictionary</param>
        /// <param name="settingType">enum indication the setting type</param>
        /// <returns>the stored value, an empty string if the key is missing, or null for other setting types</returns>
        public object GetValue(string Key)
        {
            // This overload always reads from the features store; the online setup store is
            // reached only through the two-argument overload.
            return GetValue(Key, SettingsType.FeaturesSetting);
        }

        /// <summary>
        /// The OnlineSetup branch converts the value with ToString and so returns a string. The
        /// FeaturesSetting branch returns the stored object as is, which is why the helpers above
        /// cast it to string inside their try blocks. In both branches any exception from the
        /// lookup, such as one raised for a missing key, is swallowed and string.Empty returned. A
        /// null OnlineSetup value also ends there, because calling ToString on it throws.
        /// </summary>
        public object GetValue(string Key, SettingsType settingType)
        {
            switch (settingType)
            {
               
                case SettingsType.OnlineSetup:
                    try
                    {
                        return _OnlineSetup[Key].ToString();
                    }
                    catch
                    {
                        return string.Empty;
                    }
                case SettingsType.FeaturesSetting:
                    try
                    {
                        return _FeaturesSetting[Key];
                    }
                    catch
                    {
                        return string.Empty;
                    }
               
            }
            // Reached only for a settingType that neither case handles; callers then get null
            // rather than an empty string.
            return null;

        }


        public void SetValue(string Key, string Value, SettingsType settingType)
        {
        }
        #endregion

    }
}
