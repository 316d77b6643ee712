using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;
using Xunit;
using ZetaLongPaths;

namespace Dalvonia.Tests
{
    // The engine's side jobs that need no server: thumbnails, policy, hybrid filters, overlays, leftovers of an
    // interrupted run and the copy plugin.
    public class SideJobTests : IDisposable
    {
        private readonly Settings s = Home.Settings;
        private readonly IDisposable env = Engine.Environment();
        private readonly string dir = Home.MakeDir("side", Guid.NewGuid().ToString("N"));
        private readonly string config;

        public SideJobTests()
        {
            DalvoniaBackupManager.InitLogAndSettings();
            config = File.Exists(s._DalvoniaPaths.ConfigPath) ? File.ReadAllText(s._DalvoniaPaths.ConfigPath) : null;
        }

        // A policy replaces the whole configuration (SSL off where it names none): the next classes get it back.
        public void Dispose()
        {
            if (config == null)
                File.Delete(s._DalvoniaPaths.ConfigPath);
            else
                File.WriteAllText(s._DalvoniaPaths.ConfigPath, config);
            s.LoadConfigXML(null);
            env.Dispose();
        }

        // A JPEG of 800x600 whose EXIF gives the camera and the time taken.
        private string Photo(string name)
        {
            MemoryStream jpeg = new MemoryStream();
            using (Bitmap bitmap = new Bitmap(800, 600))
                bitmap.Save(jpeg, ImageFormat.Jpeg);
            byte[] tiff = { 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 2, 0, 0x10, 0x01, 2, 0, 8, 0, 0, 0, 38, 0, 0, 0, 0x32, 0x01, 2, 0, 20, 0, 0, 0, 46, 0, 0, 0, 0, 0, 0, 0 };
            byte[] exif = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff).Concat(Encoding.ASCII.GetBytes("TestCam\0" + "2021:03:04 05:06:07\0")).ToArray();
            byte[] bytes = jpeg.ToArray();
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes.Take(2).Concat(new byte[] { 0xFF, 0xE1, (byte)((exif.Length + 2) >> 8), (byte)(exif.Length + 2) }).Concat(exif).Concat(bytes.Skip(2)).ToArray());
            return path;
        }

        [Fact]
        public void ThumbnailsOfAPhotoAreSmallAndLargeWithTheirHashesAndItsExif()
        {
            s.lstRWAImagesExtensions = new List<string>();
            string photo = Photo("photo.jpg");
            ThumbnailsManager.ThumbnailsManager thumbs = new ThumbnailsManager.ThumbnailsManager(photo);
            thumbs.vGenerateThumbs();
            string thumb = Path.Combine(CoreStaticMembers.oSettings.ThumbnailsCacheFolder, Platform.ComputeHashEx(photo) + ".jpg");
            using (Bitmap image = new Bitmap(thumb + ".Sgsthumb"))
                Assert.Equal(new Size(90, 68), image.Size);
            using (Bitmap image = new Bitmap(thumb + ".Lgsthumb"))
                Assert.Equal(new Size(640, 480), image.Size);
            Func<string, string> md5 = p => string.Concat(MD5.Create().ComputeHash(File.ReadAllBytes(p)).Select(b => b.ToString("x2")));
            Assert.Equal(md5(thumb + ".Sgsthumb"), thumbs.sSmallThumbHash.ToLower());
            Assert.Equal(md5(thumb + ".Lgsthumb"), thumbs.sLargeThumbHash.ToLower());
            XmlDocument small = new XmlDocument();
            small.Load(thumb + ".Sgsthumb.gsxml");
            Assert.Equal("TestCam", small.SelectSingleNode("//ExifData/CameraType").InnerText);
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7).ToFileTime().ToString(), small.SelectSingleNode("//ExifData/DateTaken").InnerText);
            Assert.Equal(photo.TrimStart('/'), small.SelectSingleNode("//DestinationPath").InnerText.TrimStart('/'));
            Assert.Equal("True", small.SelectSingleNode("//IsThumbnail").InnerText);
            XmlDocument large = new XmlDocument();
            large.Load(thumb + ".Lgsthumb.gsxml");
            Assert.Null(large.SelectSingleNode("//ExifData"));
        }

        [Fact]
        public void RawPhotoThumbnailsComeFromThePreviewDcrawExtracts()
        {
            // A DNG (TIFF) of a 24x24 raw image whose embedded preview is 16x12 uncompressed RGB.
            const string head = "49492a00080000000e00fe000400010000000100000000010300010000001000000001010300010000000c000000020103000300" +
                "0000b60000000301030001000000010000000601030001000000020000000f01020006000000bc0000001001020004000000444e4700110104" +
                "00010000005801000015010300010000000300000016010300010000000c0000001701040001000000400200004a01040001000000c20000" +
                "0012c6010004000000010400000000000008000800080043616e6f6e000c00fe000400010000000000000000010300010000001800000001" +
                "0103000100000018000000020103000100000010000000030103000100000001000000060103000100000023800000110104000100000098" +
                "0300001501030001000000010000001601030001000000180000001701040001000000800400008d82030002000000020002008e82010004" +
                "0000000001010200000000";
            string raw = Path.Combine(dir, "shot.dng");
            File.WriteAllBytes(raw, Enumerable.Range(0, head.Length / 2).Select(i => Convert.ToByte(head.Substring(2 * i, 2), 16))
                .Concat(Enumerable.Repeat(new byte[] { 200, 50, 50 }, 16 * 12).SelectMany(b => b)).Concat(new byte[24 * 24 * 2]).ToArray());
            s.lstRWAImagesExtensions = new List<string> { ".dng" };
            s._Configurations.EnableRAWProcessing = true;
            ThumbnailsManager.ThumbnailsManager thumbs = new ThumbnailsManager.ThumbnailsManager(raw);
            thumbs.vGenerateThumbs();
            string thumb = Path.Combine(CoreStaticMembers.oSettings.ThumbnailsCacheFolder, Platform.ComputeHashEx(raw) + ".dng");
            using (Bitmap image = new Bitmap(thumb + ".Sgsthumb"))
            {
                Assert.Equal(new Size(16, 12), image.Size);
                Assert.InRange(image.GetPixel(8, 6).R, 180, 220);
            }
            Assert.False(string.IsNullOrEmpty(thumbs.sLargeThumbHash));
            Assert.Empty(Directory.GetFiles(s._DalvoniaPaths.RAWImagesCach, "shot.*"));
            // Its preview has no EXIF date: the time taken is now, as a file time.
            XmlDocument small = new XmlDocument();
            small.Load(thumb + ".Sgsthumb.gsxml");
            Assert.InRange(DateTime.FromFileTime(long.Parse(small.SelectSingleNode("//ExifData/DateTaken").InnerText)), DateTime.Now.AddMinutes(-5), DateTime.Now);
        }

        [Fact]
        public void PolicyGoesToTheSettingsTheSelectionTheHybridFiltersAndTheStartUpEntry()
        {
            string data = Home.MakeDir("policy", Guid.NewGuid().ToString("N"));
            // The start-up programs key every Windows has, in Mono's registry.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Close();
            Func<string, bool> apply = xml =>
            {
                XmlDocument policy = new XmlDocument();
                policy.LoadXml(xml);
                return new Policy().ApplyPolicy(policy);
            };
            Assert.True(apply("<Policy><Settings><BackupInterval>30</BackupInterval><AllowOnWindowsStart>1</AllowOnWindowsStart></Settings>" +
                "<Data><CustomItems><item>" + data + "/</item></CustomItems></Data><HybridFilters><Item Path=\"" + data + "\" Type=\"1\" Mask=\"*.tmp\" MaskType=\"0\" /></HybridFilters></Policy>"));
            Assert.Equal(30, s._Configurations.BackupInterval);
            Assert.True(Policy.IsRunDalvoniaOnStartup());
            XmlDocument dataXml = new XmlDocument();
            dataXml.Load(s._DalvoniaPaths.DataXMLPath);
            Assert.Equal(data, dataXml.SelectSingleNode("Data/Item/@path").Value.TrimEnd('/'));
            Assert.True(s._Configurations.EnableHybridFilters);
            HybridFiltersManager filters = new HybridFiltersManager();
            filters.Init();
            Assert.False(filters.IsFileIncludedInHybrid(Path.Combine(data, "a.tmp")));
            Assert.True(apply("<Policy><Settings><BackupInterval>60</BackupInterval><AllowOnWindowsStart>0</AllowOnWindowsStart></Settings></Policy>"));
            Assert.False(Policy.IsRunDalvoniaOnStartup());
            Assert.Equal(60, s._Configurations.BackupInterval);
        }

        [Fact]
        public void HybridFiltersTakeFilesByFolderFileAndMask()
        {
            File.WriteAllText(s._DalvoniaPaths.HybridFiltersPath, "<HybridFilters><Filter Type=\"1\" Mask=\"*.tmp\" MaskType=\"0\">/data/docs</Filter>" +
                "<Filter Type=\"1\" Mask=\"*.jpg\" MaskType=\"1\">/data/photos</Filter><Filter Type=\"0\">/data/one.bin</Filter></HybridFilters>");
            HybridFiltersManager filters = new HybridFiltersManager();
            s._Configurations.EnableHybridFilters = false;
            Assert.True(filters.IsFileIncludedInHybrid("/data/docs/b.tmp"));
            s._Configurations.EnableHybridFilters = true;
            Assert.False(filters.IsFileIncludedInHybrid("/data/docs/a.doc"));
            filters.Init();
            try
            {
                Assert.Equal(new[] { true, false, true, false, true, true },
                    new[] { "/data/docs/a.doc", "/data/docs/b.tmp", "/data/photos/c.jpg", "/data/photos/d.png", "/data/one.bin", "/elsewhere/e.tmp" }.Select(filters.IsFileIncludedInHybrid));
                File.Delete(s._DalvoniaPaths.HybridFiltersPath);
                filters = new HybridFiltersManager();
                filters.Init();
                Assert.False(filters.IsFileIncludedInHybrid("/data/docs/a.doc"));
            }
            finally
            {
                s._Configurations.EnableHybridFilters = false;
            }
        }

        [Fact]
        public void OverlayStatesAreKeptAcrossRestartsAndShellNoticesMarkTheParentFolders()
        {
            string state = Path.Combine(dir, "Overlay.dat"), file = Home.MakeFile(Path.Combine(dir, "sub", "a.txt"));
            IconOverlyHandler overlay = new IconOverlyHandler();
            overlay.vStartIconOvelyEngine(state);
            Assert.Equal(IconOverLyStatus.NotFound, overlay.enumGetFileStatus(file));
            Assert.True(overlay.bSetIconStatus(file, IconOverLyStatus.OLS_BACKEDUP));
            Assert.True(overlay.bSetIconStatus(Path.Combine(dir, "b.txt"), IconOverLyStatus.OLS_NOTBACKEDUP));
            Assert.True(overlay.bDeleteStatus(Path.Combine(dir, "b.txt")));
            overlay.vSaveOverLayStateToDisk();
            overlay.vStopOvelrayEngine();

            IconOverlyHandler previous = CoreStaticMembers.oIconOverlayhandler;
            CoreStaticMembers.oIconOverlayhandler = overlay = new IconOverlyHandler();
            try
            {
                overlay.vStartIconOvelyEngine(state);
                Assert.Equal(IconOverLyStatus.OLS_BACKEDUP, overlay.enumGetFileStatus(file));
                Assert.Equal(IconOverLyStatus.NotFound, overlay.enumGetFileStatus(Path.Combine(dir, "b.txt")));
                ShellNotifyHandler notices = new ShellNotifyHandler();
                notices.ShellNotifyTimeInterval = 100;
                notices.vStartShellNotifyHandler();
                notices.vAddItem(Path.Combine(dir, "sub"));
                Assert.True(Engine.Until(() => overlay.enumGetFileStatus(dir) == IconOverLyStatus.OLS_FOLDER_INCLOUD, 10));
                Assert.Equal(IconOverLyStatus.OLS_FOLDER_INCLOUD, overlay.enumGetFileStatus(Path.Combine(dir, "sub")));
                notices.vStopShellNotifyHandler();
            }
            finally
            {
                CoreStaticMembers.oIconOverlayhandler = previous;
            }
        }

        [Fact]
        public void RecoveryDropsTheDedupLeftoversOfAnInterruptedRunAndACopyIsCheckedBySize()
        {
            string temp = CoreStaticMembers.oSettings.DeDupTempFolderPath;
            string left = Home.MakeFile(Path.Combine(temp, "left.txt._GSxml")), kept = Home.MakeFile(Path.Combine(temp, "kept.txt.gsxml"));
            string[] names;
            DalvoniaErrorCodes[] codes;
            Assert.Contains(left, new PreviousJobRecovery().sArrCheckForPendingCheckDeDupGSXML(out names, out codes));
            Assert.False(File.Exists(left));
            Assert.True(File.Exists(kept));
            File.Delete(kept);

            string a = Home.MakeFile(Path.Combine(dir, "a"), 10), b = Home.MakeFile(Path.Combine(dir, "b"), 10), c = Home.MakeFile(Path.Combine(dir, "c"), 11);
            Assert.True(StaticHelpers.VerifyNormalCopyResult(a, b));
            Assert.False(StaticHelpers.VerifyNormalCopyResult(a, c));
            Assert.False(StaticHelpers.VerifyNormalCopyResult(a, Path.Combine(dir, "none")));
            Assert.False(StaticHelpers.VerifyNormalCopyResult(Path.Combine(dir, "none"), a));
        }

        [Fact]
        public void CopierCopiesAFileThroughItsSnapshotPathAndDescribesTheOriginal()
        {
            string original = Path.Combine(dir, "doc.txt"), snapshot = Path.Combine(dir, "snapshot.txt"), cache = Home.MakeDir("side", Guid.NewGuid().ToString("N"));
            File.WriteAllText(original, "original");
            File.WriteAllText(snapshot, "as in the snapshot");
            IBackupPlugin copier = new FilesCopier();
            XmlDocument settings = new XmlDocument();
            settings.LoadXml("<Root><Settings><CopyBufferSize>4096</CopyBufferSize><DestinationFolderPath>" + cache + "</DestinationFolderPath><PreserveSourceFileName>False</PreserveSourceFileName></Settings></Root>");
            Assert.True(copier.bSetSettings(settings));
            List<DalvoniaErrorCodes> done = new List<DalvoniaErrorCodes>();
            copier.FileProcessingCompletedEvent += (name, code, pre) => done.Add(code);
            copier.ReportedProgressEvent += delegate { };
            copier.ReportedSpeedEvent += delegate { };
            bool aborted;
            string copy = copier.vProcessFile(original, snapshot, "copy1", true, out aborted);
            Assert.False(aborted);
            Assert.Equal(Path.Combine(cache, "copy1.txt"), copy);
            Assert.Equal("as in the snapshot", File.ReadAllText(copy));
            XmlDocument meta = new XmlDocument();
            meta.Load(copy + ".gsxml");
            Assert.Equal(original, meta.SelectSingleNode("//CallbackPath").InnerText);
            Assert.Equal(string.Concat(SHA256.Create().ComputeHash(File.ReadAllBytes(original)).Select(x => x.ToString("x2"))), copier.Hash);
            Assert.Contains(DalvoniaErrorCodes.COR_SUCCESS, done);
            copy = copier.vProcessFile(new CompressorFileInfo { SourceFileInfo = new ZlpFileInfo(original), sOriginalFilePath = original }, "copy2", false, out aborted);
            Assert.Equal("original", File.ReadAllText(copy));
        }
    }
}
