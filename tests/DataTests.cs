using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using Dalvonia.InvisibleConfig;
using Dalvonia.Theme;
using Xunit;
using ZPath = Dalvonia.DalvoniaDataManager.ZDataObj.ZPath;

namespace Dalvonia.Tests
{
    // The data categories, profiles, theme, credentials, mapped drives and the small helpers beside Settings.
    public class DataTests : IDisposable
    {
        private readonly Settings s = Home.Settings;
        private readonly string pictures = Home.MakeDir("user", "Pictures");

        public void Dispose()
        {
            Home.Unactivate();
        }

        // The user's folders of a machine that has been activated with or without a policy.
        private IDisposable User(bool hasPolicy)
        {
            File.Copy(s._DalvoniaPaths.SmartSelectionXMLPath, s._DalvoniaPaths.Editable_SmartSelectionXMLPath, true);
            Home.MachineInfo(s._DalvoniaPaths.MachineInfoPath, 0, hasPolicy);
            return Home.Env("XDG_PICTURES_DIR", pictures, "XDG_DESKTOP_DIR", Home.MakeDir("user", "Desktop"),
                "XDG_DATA_HOME", Home.MakeDir("user", "local"));
        }

        [Fact]
        public void DataObjectsHoldTheFoldersAndMasksOfEachCategory()
        {
            string outlook = Home.MakeDir("user", "local", "Microsoft", "Outlook");
            XmlDocument policy = new XmlDocument();
            policy.LoadXml("<Policy><Extensions><Item Name='Photo'>*.raw;*.jpg</Item></Extensions></Policy>");
            using (User(true))
            {
                DalvoniaDataManager manager = new DalvoniaDataManager(policy);
                ZPath desktop = manager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Desktop).Single().DataPaths.Single();
                Assert.Equal(Path.Combine(Home.Root, "user", "Desktop"), desktop.stPath);
                Assert.True(desktop.type == ZPath.PathType.TypeFolder && desktop.bIncludeSub);
                Assert.Contains(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    manager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Documents).Single().DataPaths.Select(p => p.stPath));
                DalvoniaDataManager.ZDataObj mail = manager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Email).Single();
                Assert.Equal(outlook + "/", mail.DataPaths.Single().stPath);
                Assert.Equal("*.pst;*.ost", mail.Mask.stMask);
                DalvoniaDataManager.ZDataObj photos = manager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Photos).Single();
                Assert.Equal(".raw;.jpg", photos.Mask.stMask);
                Assert.Equal(pictures, photos.DataPaths[0].stPath);
                Assert.Equal(ZPath.PathType.TypeFolder, photos.DataPaths[0].type);
            }
        }

        [Fact]
        public void SmartCategoryMaskIsForcedOrTakenFromSmartSelectionWithoutAPolicy()
        {
            using (User(false))
            {
                DalvoniaDataManager manager = new DalvoniaDataManager(new XmlDocument());
                Assert.Equal(".jpg;.jpeg;.png;.gif;.bmp;.tif", manager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Photos).Single().Mask.stMask);
                Assert.Equal(".heic", manager.GetDataObject(DalvoniaDataManager.DalvoniaData.Data_Photos, "*.heic").Single().Mask.stMask);
            }
        }

        [Fact]
        public void SmartSelectionProfileResolvesItsFolderAliases()
        {
            using (User(false))
            {
                Profile.s_DataSource = new XmlProfileDataSource(s._DalvoniaPaths.SmartSelectionXMLPath, null);
                Profile photos = Profile.Create("Photos", false);
                Assert.Equal(1, photos.m_id);
                Assert.Equal("imagefiles", photos.m_PluginName);
                Assert.StartsWith(".jpg,.jpeg,", photos.GetMasksString());
                List<string> locations = null;
                photos.QueryLocations(ref locations);
                Assert.Contains(pictures, locations);
                Assert.Equal(pictures, XmlProfileDataSource.m_mapLocAliasToActual["FOLDERID_Pictures"]);
            }
        }

        [Fact]
        public void ThemeGivesEveryColorTheRestoreWindowUses()
        {
            foreach (ColorIds id in Enum.GetValues(typeof(ColorIds)))
                Assert.NotEqual(Color.Red, ThemeLoader.GetColor(id));
            Assert.Equal(Color.FromArgb(0, 120, 215), ThemeLoader.GetColor(ColorIds.BTN_BACK_COLOR));
            Assert.Equal(Color.FromArgb(240, 240, 240), ThemeLoader.GetColor(ColorIds.FooterBackgroundColor));
            Assert.Equal(Color.FromArgb(47, 188, 255), ThemeLoader.GetColor(ColorIds.f47_188_255_0));
        }

        [Fact]
        public void NetworkCredentialsAreSavedReloadedAndCleared()
        {
            NetworkCredentialsManager creds = NetworkCredentialsManager.Instance;
            Assert.False(creds.AddCredentials("/mnt/share", "u", "d", "p"));
            Assert.True(creds.SaveCredentials(new List<NetworkCredentialsManager.NetCreds>
            {
                new NetworkCredentialsManager.NetCreds { URI = @"\\srv\share", Username = "user", Password = "pass", Domain = "dom" },
                new NetworkCredentialsManager.NetCreds { URI = @"\\other\share", Username = "nopass" }
            }));
            creds.ReloadCredentials();
            CredentialCache cache = (CredentialCache)typeof(NetworkCredentialsManager).GetField("_credCache", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(creds);
            NetworkCredential cred = cache.GetCredential(new Uri(@"\\srv\share"), "Basic");
            Assert.Equal("user", cred.UserName);
            Assert.Equal("pass", cred.Password);
            Assert.Equal("dom", cred.Domain);
            Assert.Null(cache.GetCredential(new Uri(@"\\other\share"), "Basic"));
            creds.ClearCredentials();
            cache = (CredentialCache)typeof(NetworkCredentialsManager).GetField("_credCache", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(creds);
            Assert.Null(cache.GetCredential(new Uri(@"\\srv\share"), "Basic"));
        }

        [Fact]
        public void MappedDrivesTranslateBothWays()
        {
            File.WriteAllText(s._DalvoniaPaths.MappedDrivesFile, @"<root><drive letter='Z:\' path='//srv/share' /></root>");
            InvisibleMappedDrives drives = InvisibleMappedDrives.GetInstance();
            drives.ReloadMappedDrives(false);
            Assert.Equal("//srv/share/docs", drives.MappedDriveToUNC(@"Z:\docs"));
            Assert.Equal(@"Z:\docs", drives.UNCToMappedDrive("//SRV/share/docs"));
            Assert.Equal(@"Y:\docs", drives.MappedDriveToUNC(@"Y:\docs"));
            Assert.Equal("//srv/other/a", drives.UNCToMappedDrive("//srv/other/a"));
            File.WriteAllText(s._DalvoniaPaths.MappedDrivesFile, @"<root><drive letter='X:\' path='//srv/sh' /><drive letter='Z:\' path='//srv/share' /></root>");
            drives.ReloadMappedDrives(false);
            Assert.Equal(@"Z:\docs", drives.UNCToMappedDrive("//srv/share/docs"));
        }

        [Fact]
        public void IniFileReadsTheValueItWrote()
        {
            IniFile ini = new IniFile(Path.Combine(Home.MakeDir("ini"), "profiles.ini"));
            ini.IniWriteValue("General", "StartWithLastProfile", "1");
            ini.IniWriteValue("Profile0", "Path", "Profiles/abc.default");
            ini.IniWriteValue("General", "StartWithLastProfile", "0");
            Assert.Equal("Profiles/abc.default", ini.IniReadValue("Profile0", "Path"));
            Assert.Equal("0", ini.IniReadValue("General", "StartWithLastProfile"));
            Assert.Equal("", ini.IniReadValue("Profile0", "Name"));
        }

        [Fact]
        public void ConnectionTypesScheduleDaysAndAccountSid()
        {
            s._Configurations.BackupOnMeteredConnection = false;
            s._Configurations.AllowedConnectionsTypes = 0;
            Assert.True(new ConnectionsType().bIsConnectionTypeAllowed());
            Assert.Equal(7, s._Configurations.AllowedConnectionsTypes);
            s._Configurations.AllowedConnectionsTypes = (int)ConnectionsType.ConnectionsTypeEnum.PPPoE_3G;
            Assert.False(new ConnectionsType().bIsConnectionTypeAllowed());
            ConnectionsType lan3G = new ConnectionsType(5);
            Assert.True(lan3G.IsLAN && lan3G.Is3G && !lan3G.IsWiFi);

            DaysOfWeek days = new DaysOfWeek((int)(DaysOfWeek.enumDaysOfTheWeek.Monday | DaysOfWeek.enumDaysOfTheWeek.Friday));
            Assert.True(days.IsMonday && days.IsFriday && !days.IsSunday);
            days.IsSunday = true;
            days.IsFriday = false;
            Assert.Equal(3, days.DaysofWeek);

            Assert.Equal("S-1-22-1-0", WindowsAccountManager.GetAccountSid("root"));
            Assert.Equal("", WindowsAccountManager.GetAccountSid("no-such-user-here"));
        }

        [Fact]
        public void ChunkSizeIsTheSmallestAboveATenThousandthOfTheFile()
        {
            ChunkSizeCalculator.ChunkSizeCalculator calc = ChunkSizeCalculator.ChunkSizeCalculator.Instance();
            Assert.Equal(8 * 1048576, calc.GetChunkSize(83886079999UL));
            Assert.Equal(16 * 1048576, calc.GetChunkSize(83886080000UL));
            Assert.Equal(128 * 1048576, calc.GetChunkSize(1342177279999UL));
            Assert.Equal(8 * 1048576, calc.GetChunkSize(1342177280000UL));
        }
    }
}
