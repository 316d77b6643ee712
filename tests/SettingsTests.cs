using System;
using System.IO;
using System.Xml;
using Xunit;

namespace Dalvonia.Tests
{
    // Settings as the engine uses it: the shared instance, its job folder files and Features.xml beside the library.
    public class SettingsTests : IDisposable
    {
        private readonly Settings s = Home.Settings;

        public void Dispose()
        {
            Home.Unactivate();
        }

        private void FreshConfig()
        {
            File.Delete(s._DalvoniaPaths.ConfigPath);
            s._Configurations = new Configurations();
            Assert.True(s.LoadConfigXML(""));
        }

        [Fact]
        public void ConfigXmlRoundTripsAndFeaturesAnswerGetValue()
        {
            FreshConfig();
            Assert.Equal("127.0.0.1", new Uri(s._Configurations.OnlineServiceURL).Host);
            Assert.Equal(60, s._Configurations.BackupInterval);
            Assert.True(s._Configurations.Gamemode);

            DateTime scan = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            s._Configurations.BackupInterval = 15;
            s._Configurations.Gamemode = false;
            s._Configurations.EnableSSL = true;
            s._Configurations.LastSuccessScan = scan;
            s._Configurations.WifiSafelist = "home;office";
            s.SaveConfig();
            s._Configurations = new Configurations();
            Assert.True(s.LoadConfigXML(""));
            Assert.Equal(15, s._Configurations.BackupInterval);
            Assert.False(s._Configurations.Gamemode);
            Assert.Equal(scan, s._Configurations.LastSuccessScan);
            Assert.Equal("home;office", s._Configurations.WifiSafelist);
            Assert.Equal("https://127.0.0.1:8085/", s._Configurations.OnlineServiceURL);

            Assert.Equal("60", s.GetValue("AppConfig:BackupInterval", Settings.SettingsType.FeaturesSetting));
            Assert.Equal("", s.GetValue("AppConfig:NoSuchKey", Settings.SettingsType.FeaturesSetting));
            Assert.Null(s.GetValue("AppConfig:BackupInterval", Settings.SettingsType.ConfigSettings));
        }

        [Fact]
        public void DeploymentXmlHashesThePasscodeAndReleasesTheOptionsItGuards()
        {
            s._Configurations = new Configurations();
            Assert.True(s.LoadConfigXML("<Settings><EnableClientPasscode>1</EnableClientPasscode><ClientPasscode>1234</ClientPasscode>" +
                "<EnableContextMenu>0</EnableContextMenu><RunBackupNow>0</RunBackupNow><EnableBackupInterval>0</EnableBackupInterval>" +
                "<ScheduleStartTime>120</ScheduleStartTime><ScheduleDays>34</ScheduleDays><AllowedConnectionsTypes>0</AllowedConnectionsTypes></Settings>", true));
            Assert.Equal(Settings.GetSHA("1234"), s._Configurations.PassCode);
            Assert.False(s._Configurations.EnableAddFiles);
            Assert.True(s._Configurations.EnableRunBackupNow);
            Assert.Equal(120, s._Configurations.ScheduleStartTime);
            Assert.Equal(-1, s._Configurations.ScheduleEndTime);
            Assert.Equal(34, s._Configurations.ScheduleDays);
            Assert.Equal(7, s._Configurations.AllowedConnectionsTypes);
        }

        [Fact]
        public void ConfigXmlWithoutStorageTypeTakesItFromTheAccountsStorage()
        {
            FreshConfig();
            s._Configurations.BackupInterval = 30;
            s.SaveConfig();
            XmlDocument doc = new XmlDocument();
            doc.Load(s._DalvoniaPaths.ConfigPath);
            doc.DocumentElement.RemoveChild(doc.SelectSingleNode("Config/StorageType"));
            doc.Save(s._DalvoniaPaths.ConfigPath);
            s._OnlineSettings = new OnlineSettings { TotalSpaceAccount = 10, TotalColdStorageAccount = 5 };
            try
            {
                Assert.True(s.LoadConfigXML(""));
                Assert.Equal((int)StorageType.InstantAndColdStorage, s._Configurations.StorageType);
                Assert.Equal(30, s._Configurations.BackupInterval);
            }
            finally
            {
                s._OnlineSettings = new OnlineSettings();
            }
        }

        [Fact]
        public void SecureFileOpensOnlyWithItsKeyAndHoldsTheActivationState()
        {
            string path = Home.Job("secure.xml");
            Assert.False(Settings.SaveSecureFile(path, s._MK, ""));
            Assert.False(Settings.SaveSecureFile(path, new System.Security.SecureString(), "<a/>"));
            Assert.False(File.Exists(path));
            Assert.True(Settings.SaveSecureFile(path, s._MK, "<a>é</a>"));
            Assert.DoesNotContain("<a>", File.ReadAllText(path));
            string text = null;
            Assert.False(Settings.LoadSecureFile(path, s._SK, ref text));
            Assert.True(Settings.LoadSecureFile(path, s._MK, ref text));
            Assert.Equal("<a>é</a>", text);
            string longText = "<a>" + new string('é', 1100) + "</a>";
            Assert.True(Settings.SaveSecureFile(path, s._MK, longText) && Settings.LoadSecureFile(path, s._MK, ref text));
            Assert.Equal(longText, text);

            string machine = s._DalvoniaPaths.MachineInfoPath, temp = s._DalvoniaPaths.TempCredentialsPath;
            File.Delete(machine);
            File.Delete(temp);
            Assert.False(s.SetState(Settings.ActivationState.PendingSettings));
            Home.MachineInfo(temp, (int)Settings.ActivationState.NotActivated, false);
            Assert.True(s.SetState(Settings.ActivationState.PendingSettings));
            s.LoadState();
            Assert.Equal(Settings.ActivationState.PendingSettings, s._State);
            Assert.True(s.SetState(Settings.ActivationState.FullyActivated));
            Assert.False(File.Exists(temp));
            s._State = Settings.ActivationState.NotActivated;
            s.LoadState();
            Assert.Equal(Settings.ActivationState.FullyActivated, s._State);
        }

        [Fact]
        public void UserInfoAndOnlineSettingsLoadWhatWasSaved()
        {
            DateTime end = new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            s._OnlineSettings = new OnlineSettings { TotalSpaceAccount = 100, UsedSpaceAccount = 40, planType = OnlineSettings.PlanType.Business,
                IsTrial = true, registrationEndDate = end, MaximumFileSize = 1000, AccountFlags = OnlineSettings.AccountFlagsEnum.HideUpgrade };
            s._OnlineSettings.ForcedCaps[50] = 10;
            s.SaveUserInfo();
            s._OnlineSettings = new OnlineSettings();
            s.LoadUserInfo();
            Assert.Equal(40ul, s._OnlineSettings.UsedSpaceAccount);
            Assert.Equal(OnlineSettings.PlanType.Business, s._OnlineSettings.planType);
            Assert.True(s._OnlineSettings.IsTrial);
            Assert.Equal(end, s._OnlineSettings.registrationEndDate);
            Assert.Equal(1000ul, s._OnlineSettings.MaximumFileSize);
            Assert.Equal(OnlineSettings.AccountFlagsEnum.HideUpgrade, s._OnlineSettings.AccountFlags);
            Assert.Equal(10ul, s._OnlineSettings.ForcedCaps[50]);
            Assert.False(s._OnlineSettings.IsSearchOnlyUser);

            Assert.True(s.LoadOnlineSettings("a@b.c", "pw", "guid", "pc", "sys", "secret"));
            Assert.Equal(s.GetValue("AppConfig:ServerPageName", Settings.SettingsType.FeaturesSetting), s._OnlineSettings.ServerURL);
            Assert.Equal(8388608, s._OnlineSettings.ChunkSize);
            Assert.Equal(Settings.GetSHA("secret"), s._OnlineSettings.HashedEncryptionPassword);
            Assert.True(s.LoadOnlineSetupXML());
            Assert.Equal("http://127.0.0.1:8085/", s.GetValue("ServerPageName", Settings.SettingsType.OnlineSetup));
            s._OnlineSettings = new OnlineSettings();
        }

        [Fact]
        public void UserInfoIsNotSavedWithoutStorageAndAnOldPlainFileStillLoads()
        {
            File.Delete(s._DalvoniaPaths.UserInfoPath);
            s._OnlineSettings = new OnlineSettings();
            s.SaveUserInfo();
            Assert.True(s._OnlineSettings.IsNeedUserInfo);
            Assert.False(File.Exists(s._DalvoniaPaths.UserInfoPath));

            File.WriteAllText(s._DalvoniaPaths.UserInfoPath, "<UserInfo><PlanType>2</PlanType><TotalColdStorageAccount>5</TotalColdStorageAccount></UserInfo>");
            s.LoadUserInfo();
            Assert.Equal(OnlineSettings.PlanType.MSP, s._OnlineSettings.planType);
            Assert.Equal(5ul, s._OnlineSettings.TotalColdStorageAccount);
            Assert.False(s._OnlineSettings.IsSearchOnlyUser);
            s._OnlineSettings = new OnlineSettings();
        }

        [Fact]
        public void CesHybridAndArchiveConfigurationsComeBackAndHybridPathIsBuilt()
        {
            s._DalvoniaCESConfig = new CESConfig { CESConfigured = true, CESEnabled = true, CESDrive = "/media/usb", CESPass = "pw" };
            s.SaveCESSettings();
            s._DalvoniaCESConfig = new CESConfig();
            s.LoadCESSettings();
            Assert.True(s._DalvoniaCESConfig.CESEnabled && s._DalvoniaCESConfig.CESConfigured);
            Assert.Equal("/media/usb", s._DalvoniaCESConfig.CESDrive);
            Assert.Equal("pw", s._DalvoniaCESConfig.CESPass);

            DateTime when = new DateTime(2024, 1, 2, 3, 4, 5);
            s.hybridConfig.lastPurgeDate = when;
            s.archiveConfig.lastArchiveUploadDate = when.AddDays(1);
            s.SaveHybridConfig();
            s.SaveArchiveConfig();
            s.hybridConfig = new HybridConfig();
            s.archiveConfig = new ArchiveConfig();
            s.LoadHybridConfig();
            s.LoadArchiveConfig();
            Assert.Equal(when, s.hybridConfig.lastPurgeDate);
            Assert.Equal(when.AddDays(1), s.archiveConfig.lastArchiveUploadDate);

            FreshConfig();
            s._Configurations.EnabledHybridPasswordProtection = true;
            s._Configurations.HybridPasswordProtectionUserName = "user";
            s._Configurations.HybridPasswordProtectionPassword = "pass";
            s.SaveHybridPasswordProtectionFile();
            s._Configurations.HybridPasswordProtectionPassword = "";
            Assert.True(s.LoadConfigXML(""));
            Assert.Equal("user", s._Configurations.HybridPasswordProtectionUserName);
            Assert.Equal("pass", s._Configurations.HybridPasswordProtectionPassword);

            string dest = Home.MakeDir("hybrid"), first, second;
            Assert.True(Settings.BuildHybridPath(dest, out first));
            Assert.Equal(Path.Combine(dest, "_DalvoniaHybrid", Environment.MachineName, Environment.UserName), first);
            Assert.True(Directory.Exists(first));
            Assert.True(Settings.BuildHybridPath(dest, out second));
            Assert.Equal(first + "(0)", second);
        }

        [Fact]
        public void HybridPathThatResolvesNowhereFailsAndLeavesTheLock()
        {
            string lockFile = Home.Job(Settings.hybridFailedLock), path;
            File.Delete(lockFile);
            Assert.False(Settings.BuildHybridPath("relative", out path));
            Assert.Equal("", path);
            Assert.True(File.Exists(lockFile));
        }

        [Fact]
        public void ServersErrorsAndBrandingLoad()
        {
            s.LoadServers();
            Assert.Equal(s.GetValue("Servers:SRV0", Settings.SettingsType.FeaturesSetting), s.Servers[0].ServerURL + "|" + s.Servers[0].SourceID);

            File.Delete(s._DalvoniaPaths.DalvoniaErrorManagment);
            Assert.True(s.LoadErrorsXML());
            Assert.True(File.Exists(s._DalvoniaPaths.DalvoniaErrorManagment));
            DateTime when = DateTime.UtcNow;
            s._DalvoniaErrors.LastAccountExpired = when;
            s._DalvoniaErrors.LastCESDiskFull = when;
            s.SaveDalvoniaErrors();
            s._DalvoniaErrors = new DalvoniaErrors();
            Assert.True(s.LoadErrorsXML());
            Assert.Equal(when, s._DalvoniaErrors.LastAccountExpired);
            Assert.Equal(when, s._DalvoniaErrors.LastCESDiskFull);
            Assert.Equal(DateTime.MinValue, s._DalvoniaErrors.LastHomeDeletion);

            string brand = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CloudBackup", "Dalvonia", "gbrd.genc");
            Directory.CreateDirectory(Path.GetDirectoryName(brand));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gbrd.genc"), brand, true);
            Assert.True(s.LoadBrandingVars());
            Assert.True(s._brandingVars.IsBranded);
            Assert.Equal("Zenmevio", s._brandingVars.CompanyName);
            Assert.True(s._brandingVars.ShowSignupButton);
        }

        [Fact]
        public void FeatureSwitchesFollowFeaturesXmlAndTheJobFolderMarkers()
        {
            Assert.False(s.IsServerMode());
            Assert.False(s.IsSystemBackup());
            Assert.False(s.IsIntelli());
            foreach (string marker in new[] { "xvss.bin", "xwatch.bin", "xcmp.bin" })
                File.Delete(Home.Job(marker));
            Assert.True(s.EnableVSS() && s.EnableWatcher());
            Assert.False(s.DisableCompression());
            foreach (string marker in new[] { "xvss.bin", "xwatch.bin", "xcmp.bin" })
                Home.MakeFile(Home.Job(marker));
            Assert.False(s.EnableVSS() || s.EnableWatcher());
            Assert.True(s.DisableCompression());
            foreach (string marker in new[] { "xvss.bin", "xwatch.bin", "xcmp.bin" })
                File.Delete(Home.Job(marker));
        }

        [Fact]
        public void ExtensionListsAreLowerCaseDotNamesWithoutWildcards()
        {
            s._Configurations.ForcedVssExt = "*.PST; *.mdb;";
            Assert.Equal(new[] { ".pst", ".mdb" }, s.GetForcedVSSExts());
            s._Configurations.BlockLevelExt = "*.OST;*.vhd";
            Assert.Equal(new[] { ".ost", ".vhd" }, s.GetForcedBlockLevelExts());
            s._Configurations.BlockLevelExt = null;
            Assert.Equal(new[] { ".pst" }, s.GetForcedBlockLevelExts());
            s._Configurations = new Configurations();
            Assert.False(s.LoadNonCompressionExtensions());
            s._Configurations.NonCompVideo = ".mp4";
            Assert.True(s.LoadNonCompressionExtensions());
        }
    }
}
