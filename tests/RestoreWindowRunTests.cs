using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Dalvonia.Tests
{
    // The restore window's restores, against the stand-in holding a backup.
    public class RestoreWindowRunTests : IClassFixture<Backup>
    {
        private readonly Backup backup;

        public RestoreWindowRunTests(Backup backup)
        {
            this.backup = backup;
            Home.Settings._Configurations.OnlineServiceURL = backup.Xsp.Url;
        }

        [Fact]
        public void RestoreFinishAndLog()
        {
            string target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
            int reports = backup.Stored().SelectNodes("JobStatus").Count;
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, backup.Source + "/Docs");
                Steps.Check(w, "a.txt", "b.txt");
                Steps.RestoreTo(w, target);
                w.Until(RestoreForm.Pages.PageFinish);
                Assert.Equal(new Dictionary<string, string> { { "a.txt", "alpha 2" }, { "b.txt", "beta" } }, Steps.Files(target));
                QuavaNix.RestoreProgress progress = w.On(() => w.Form.GetProgressStats());
                Assert.Equal(new object[] { QuavaNix.RestoreProgressState.Finished, 100, 2UL, 2UL, 0UL }, new object[] { progress.progressState, progress.ProgressPercentage, progress.FinishedCount, progress.TotalCount, progress.FailedCount });
                Assert.Equal(string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "2/2"), w.On(() => w.Get<Label>("lblRestoreFinishedRestored").Text));
                Window.Until(() => backup.Stored().SelectNodes("JobStatus").Count == reports + 2, "the start and stop reports");
                Assert.Equal(new[] { "1", "2 2 11" }, backup.Stored().SelectNodes("JobStatus").Cast<System.Xml.XmlElement>().Skip(reports)
                    .Select(r => r.GetAttribute("ReportType") == "1" ? "1" : "2 " + r.GetAttribute("JobRunCount") + " " + r.GetAttribute("JobRunSize")));

                w.Click("btnShowLog");
                string log = Path.Combine(Home.Settings._DalvoniaPaths.DataFolderPath, "RestoreLog.htm");
                Window.Until(() => File.Exists(log) && new FileInfo(log).Length > 0, "the restore log");
                Assert.Contains("a.txt", File.ReadAllText(log));
                w.Click("btnFinish");
                Window.Until(() => w.Closed, "the window to close");
            }
        }

        [Fact]
        public void FileInTheHybridFolderIsCopiedFromThere()
        {
            string hybrid = Home.MakeDir("hybrid", Guid.NewGuid().ToString("N")), target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
            string copy = Path.Combine(hybrid, backup.Source.TrimStart('/'), "Docs", "b.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.WriteAllText(copy, "BETA");
            File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(Path.Combine(backup.Source, "Docs", "b.txt")));
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, backup.Source + "/Docs");
                Steps.Check(w, "a.txt", "b.txt");
                w.Click("btnRestoreViewNext");
                w.Until(RestoreForm.Pages.PageOption);
                w.On(() => { w.Get<RadioButton>("rbRestoreAlternateLocation").Checked = true; w.Get<TextBox>("txtBoxAlteranteLoc").Text = target; w.Get<CheckBox>("ckbResOptHybrid").Checked = true; return 0; });
                w.Click("btnHybridChange");
                Form selector = w.Dialog(typeof(QuavaNix.HybridLocationSelector));
                w.On(() => selector.Controls[0].Controls.OfType<TextBox>().First().Text = hybrid);
                w.Press(selector, GHelper.GetResourceString("ID_OK"));
                Window.Until(() => w.Get<TextBox>("txtResOptHybridPath").Text != "", "the hybrid folder to be taken");
                w.Click("btnRestoreOptionsNext");
                w.Until(RestoreForm.Pages.PageFinish);
                Assert.Equal(new Dictionary<string, string> { { "a.txt", "alpha 2" }, { "b.txt", "BETA" } }, Steps.Files(target));
                Assert.True(File.Exists(copy));
            }
        }

        // The machine is archived while its files are restored (they are listed but not sent), and comes back.
        [Fact]
        public void DownloadErrorRetryAndClose()
        {
            string target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, backup.Source + "/Docs");
                Steps.Check(w, "b.txt");
                backup.Archive();
                Steps.RestoreTo(w, target);
                Forms.SimpleErrorMessage error = (Forms.SimpleErrorMessage)w.Dialog(typeof(Forms.SimpleErrorMessage));
                System.Timers.Timer retry = w.Get<System.Timers.Timer>("_retryTimer");
                Assert.True(retry.Enabled && retry.Interval == 300000);
                w.On(() => { w.Form.Close(); return 0; });
                Assert.False(w.On(() => w.Form.Visible));
                Assert.Equal(RestoreForm.Pages.PageProgress, w.Page);
                backup.Activate();
                w.Press(error, GHelper.GetResourceString("IDS_RETRY"));
                w.Until(RestoreForm.Pages.PageFinish);
                Assert.Equal(new Dictionary<string, string> { { "b.txt", "beta" } }, Steps.Files(target));
            }
        }

        [Fact]
        public void AbortDuringARestore()
        {
            string target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, backup.Source + "/Docs");
                Steps.Check(w, "b.txt");
                backup.Archive();
                Steps.RestoreTo(w, target);
                w.Dialog(typeof(Forms.SimpleErrorMessage));
                w.Click("btnAbortRestore");
                Assert.Equal(GHelper.GetResourceString("RESTORE_ABORT_WARNING"), w.Answer(DialogResult.Yes));
                w.Until(RestoreForm.Pages.PageFinish);
                Assert.Equal(string.Format(GHelper.GetResourceString("IDS_FILES_COUNT"), "0/1"), w.On(() => w.Get<Label>("lblRestoreFinishedRestored").Text));
                Assert.Empty(Steps.Files(target));
            }
            backup.Activate();
        }

        // A cold storage restore keeps its job and its logon start entry while files are pending; the window
        // started again after the program ended (as at logon) resumes it. Another one is aborted, on the server too.
        [Fact]
        public void ColdStorageRestoreResumesAndAborts()
        {
            string job = Path.Combine(Home.Settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml"), target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
            // The logon start key, which Windows always has.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Close();
            Func<object> run = () => Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").GetValue("Dalvonia Restore");
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, "Cold Storage/" + backup.Source.TrimStart('/') + "/Cold");
                Steps.Check(w, "d.txt", "e.txt");
                backup.Archive();
                Steps.RestoreTo(w, target);
                w.Dialog(typeof(Forms.SimpleErrorMessage));
                Assert.True(File.Exists(job));
                Assert.Contains("DalvoniaRestore.exe\" -Delay", (string)run());
            }
            backup.Activate();
            using (Window w = new Window())
            {
                w.Until(RestoreForm.Pages.PageFinish);
                Assert.Equal(new Dictionary<string, string> { { "d.txt", "delta" }, { "e.txt", "epsilon" } }, Steps.Files(target));
                Assert.False(File.Exists(job));
                Assert.Null(run());
            }

            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, "Cold Storage/" + backup.Source.TrimStart('/') + "/Cold");
                Steps.Check(w, "e.txt");
                backup.Archive();
                Steps.RestoreTo(w, Home.MakeDir("restored", Guid.NewGuid().ToString("N")));
                w.Dialog(typeof(Forms.SimpleErrorMessage));
                int jobs = backup.Stored().SelectNodes("Job").Count;
                w.Click("btnAbortRestore");
                w.Answer(DialogResult.Yes);
                w.Until(RestoreForm.Pages.PageFinish);
                Window.Until(() => w.On(() => !Application.OpenForms.OfType<QuavaNix.AbortCSJob>().Any()), "the abort on the server");
                Assert.Equal(jobs - 1, backup.Stored().SelectNodes("Job").Count);
                Assert.False(File.Exists(job));
            }
            backup.Activate();
        }

        // A cold storage restore while an earlier one of the machine has not ended (listed on the server, not fetched):
        // the window asks whether to cancel the earlier jobs; No aborts, Yes cancels them and restores.
        [Fact]
        public void EarlierColdStorageJobsAreCancelledWhenTheUserSaysSo()
        {
            string cold = "Cold Storage/" + backup.Source.TrimStart('/') + "/Cold", target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
            Run earlier = new Run(backup.Xsp, backup.Machine, RestoreOptions.RestoreLocation.Original, RestoreOptions.ReplaceOptions.ReplaceExisting);
            earlier.W.bIsColdStorageRestore = true;
            earlier.List(Run.Item(cold, true));
            int jobs = backup.Stored().SelectNodes("Job").Count;
            foreach (string answer in new[] { "IDS_NO", "IDS_YES" })
                using (Window w = Steps.SignedIn())
                {
                    Steps.Open(w, cold);
                    Steps.Check(w, "d.txt");
                    Steps.RestoreTo(w, target);
                    w.Press(w.Dialog(typeof(QuavaNix.AbortPreviousJobsNotification)), GHelper.GetResourceString(answer));
                    w.Until(RestoreForm.Pages.PageFinish);
                    Assert.Equal(answer == "IDS_NO" ? new string[0] : new[] { "d.txt" }, Steps.Files(target).Keys.ToArray());
                }
            Assert.Equal(jobs, backup.Stored().SelectNodes("Job").Count);
        }

        // Before a cold storage restore the items whose target the code rejects (a file stands where their
        // folder goes) are listed; Continue restores the rest.
        [Fact]
        public void NonRestorableItemsShownFirst()
        {
            string target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
            backup.Send("Cold/Sub/f.txt", "phi", 262144);
            File.WriteAllText(Path.Combine(target, "Sub"), "mine");
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, "Cold Storage/" + backup.Source.TrimStart('/') + "/Cold");
                Steps.Check(w, "d.txt", "Sub");
                Steps.RestoreTo(w, target);
                Form dialog = w.Dialog(typeof(QuavaNix.NonRestorableItemsDialog));
                ListView list = w.On(() => dialog.Controls[0].Controls.OfType<ListView>().First());
                Assert.Equal(new[] { Path.Combine(target, "Sub", "f.txt") + " " + GHelper.GetResourceString("IDS_ERR_INVALID_PATH") },
                    w.On(() => list.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray()));
                Assert.False(File.Exists(Path.Combine(target, "d.txt")));
                w.Press(dialog, GHelper.GetResourceString("IDS_CONTINUE"));
                w.Until(RestoreForm.Pages.PageFinish);
                Assert.Equal(new Dictionary<string, string> { { "d.txt", "delta" }, { "Sub", "mine" } }, Steps.Files(target));
            }
        }

        // A restore the server asks for (remres.xml, written by the service): the window runs it with no page shown and ends.
        [Fact]
        public void RemoteRestore()
        {
            string target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
            Func<string, string> b64 = x => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(x));
            string docs = backup.Source.TrimStart('/') + "/Docs";
            File.WriteAllText(Home.Settings._DalvoniaPaths.RemoteRestoreInfoPath, "<RemoteRestore><ParentPath>" + b64(docs) + "</ParentPath><GUID>" + backup.Machine.MachineGUID
                + "</GUID><Flags>0</Flags><Items><Item Path=\"" + b64(docs + "/b.txt") + "\" IsFolder=\"False\" /></Items><LocationType>1</LocationType><AlternativeLocation>"
                + b64(target) + "</AlternativeLocation><ReplaceType>3</ReplaceType><PW /></RemoteRestore>");
            backup.Activate(false);
            try
            {
                using (Window w = new Window())
                {
                    Window.Until(() => w.Closed, "the remote restore to end");
                    Assert.False(w.Shown);
                }
                Assert.Equal(new Dictionary<string, string> { { "b.txt", "beta" } }, Steps.Files(target));
                Assert.False(File.Exists(Home.Settings._DalvoniaPaths.RemoteRestoreInfoPath));
            }
            finally
            {
                Home.Unactivate();
            }
        }

        // The error box's kinds and their links; the passcode dialog against the stored passcode.
        [Fact]
        public void ErrorMessageLinksAndPasscode()
        {
            string opened = Steps.Opened;
            using (Window w = new Window())
            {
                foreach (var kind in new[] { Tuple.Create(Forms.SimpleErrorMessage.SimpleError.ErrorSubscription, 317), Tuple.Create(Forms.SimpleErrorMessage.SimpleError.ErrorGoPremium, 301),
                    Tuple.Create(Forms.SimpleErrorMessage.SimpleError.ConnectionError, 334), Tuple.Create(Forms.SimpleErrorMessage.SimpleError.FrameworkError, 335),
                    Tuple.Create(Forms.SimpleErrorMessage.SimpleError.UserSpecifiedError, 298) })
                {
                    ManualResetEvent shown = new ManualResetEvent(false);
                    Forms.SimpleErrorMessage box = w.On(() =>
                    {
                        Forms.SimpleErrorMessage m = new Forms.SimpleErrorMessage(kind.Item1, "text");
                        m.SetData("text", kind.Item2, "link");
                        m.Shown += (o, e) => shown.Set();
                        m.Show();
                        return m;
                    });
                    LinkLabel link = (LinkLabel)typeof(Forms.SimpleErrorMessage).GetField("lnkSubscribe", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(box);
                    Assert.True(shown.WaitOne(30000));
                    // A branded product shows no links of its own.
                    Assert.Equal(Home.Settings.IsShowLinkForBrand(), w.On(() => link.Visible));
                    w.Do2(box, "lnkSubscribe_LinkClicked", null, new LinkLabelLinkClickedEventArgs(null));
                    Window.Until(() => File.ReadAllLines(opened).LastOrDefault()?.Contains("ID=" + kind.Item2 + "&") == true, "the link " + kind.Item2);
                    w.Press(box, GHelper.GetResourceString("ID_OK"));
                    Window.Until(() => w.On(() => !box.Visible), "the box to close");
                }

                Home.Settings._Configurations.PassCode = Settings.GetSHA("1234");
                Forms.PIN pin = w.On(() => { Forms.PIN p = new Forms.PIN(); p.Show(); return p; });
                for (int miss = 1; miss <= 5; miss++)
                {
                    Steps.Digits(w, pin, "1235");
                    w.Do2(pin, "btnOK_Click", null, EventArgs.Empty);
                    if (miss < 5)
                        Assert.Equal(string.Format(GHelper.GetResourceString("IDS_INVALID_PASSCODE_WARNING"), 5 - miss), w.Answer(DialogResult.OK));
                }
                Window.Until(() => w.On(() => pin.DialogResult) == DialogResult.Abort, "the passcode dialog to give up");
                pin = w.On(() => { Forms.PIN p = new Forms.PIN(); p.Show(); return p; });
                Steps.Digits(w, pin, "1234");
                w.Do2(pin, "btnOK_Click", null, EventArgs.Empty);
                Window.Until(() => w.On(() => pin.DialogResult) == DialogResult.OK, "the passcode to be taken");
            }
        }

        // The progress of a file restore weighs downloaded bytes 70 % and copied bytes 30 %, and stays at 99 %
        // until every file is finished; records come as the pages send them (the record wrapped in an object[]).
        [Fact]
        public void ProgressArithmetic()
        {
            using (Window w = new Window())
            {
                System.Reflection.FieldInfo processed = typeof(RestoreForm).GetField("_totalSizeProcessed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                Func<ProgressInfo.ProgressType, ulong, bool, ulong> report = (type, bytes, complete) => w.On(() =>
                {
                    w.Form.GetType().GetMethod("ComputeProgress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(w.Form, new object[] { new object[] { new ProgressInfo { type = type, fileId = 1, fileName = "a.txt", ProgressSizeBytes = bytes, TotalFileSizeBytes = 1000, bComplete = complete } } });
                    return (ulong)processed.GetValue(w.Form);
                });
                w.On(() =>
                {
                    foreach (var field in new[] { Tuple.Create("_restoreWorker", (object)new RestoreWorkers()), Tuple.Create("_totalRestoreSize", (object)1000UL), Tuple.Create("_totalFilesCount", (object)1UL) })
                        typeof(RestoreForm).GetField(field.Item1, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(w.Form, field.Item2);
                    return 0;
                });
                Assert.Equal(350UL, report(ProgressInfo.ProgressType.Download, 500, false));
                Assert.Equal(700UL, report(ProgressInfo.ProgressType.Download, 1000, false));
                Assert.Equal(850UL, report(ProgressInfo.ProgressType.Copy, 500, false));
                Assert.Equal(990UL, report(ProgressInfo.ProgressType.Copy, 1000, true));
            }
        }

        // The bar's fill is the share the label shows, also when records come faster than its 200 ms animation
        // (as a resumed cold storage restore replays its progress, each record forced and sent on its own).
        [Fact]
        public void ProgressBarFollowsTheLabel()
        {
            using (Window w = new Window())
            {
                System.Reflection.MethodInfo compute = typeof(RestoreForm).GetMethod("ComputeProgress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                w.On(() =>
                {
                    foreach (var field in new[] { Tuple.Create("_restoreWorker", (object)new RestoreWorkers()), Tuple.Create("_totalRestoreSize", (object)1000UL), Tuple.Create("_totalFilesCount", (object)40UL) })
                        typeof(RestoreForm).GetField(field.Item1, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(w.Form, field.Item2);
                    return 0;
                });
                for (ulong bytes = 100; bytes <= 1000; bytes += 100)
                    w.On(() => compute.Invoke(w.Form, new object[] { new object[] { new ProgressInfo { type = ProgressInfo.ProgressType.Download, fileId = 1, fileName = "a.txt", ProgressSizeBytes = bytes, TotalFileSizeBytes = 1000, bForceRefresh = true } } }));
                Thread.Sleep(1000);
                int share = int.Parse(w.Get<Label>("lblRestoreProgress").Text.TrimEnd('%'));
                Assert.InRange(w.Get<Panel>("panelProgressBar").Width - 10 - w.Get<Panel>("panelProgressBarInner").Width * share / 100, 0, w.Get<Panel>("panelProgressBarInner").Width / 100);
            }
        }

        // Existing files at the destination: only older ones are replaced, none, or all.
        [Fact]
        public void ReplaceRules()
        {
            foreach (var rule in new[] { Tuple.Create("rbNewOnly", "beta", "mine"), Tuple.Create("rbDontReplace", "mine", "mine"), Tuple.Create("rbAlwaysReplace", "beta", "alpha 2") })
            {
                string target = Home.MakeDir("restored", Guid.NewGuid().ToString("N"));
                File.WriteAllText(Path.Combine(target, "b.txt"), "mine");
                File.SetLastWriteTimeUtc(Path.Combine(target, "b.txt"), new DateTime(2000, 1, 1));
                File.WriteAllText(Path.Combine(target, "a.txt"), "mine");
                File.SetLastWriteTimeUtc(Path.Combine(target, "a.txt"), DateTime.UtcNow.AddYears(1));
                using (Window w = Steps.SignedIn())
                {
                    Steps.Open(w, backup.Source + "/Docs");
                    Steps.Check(w, "a.txt", "b.txt");
                    w.Click("btnRestoreViewNext");
                    w.Until(RestoreForm.Pages.PageOption);
                    w.On(() => { w.Get<RadioButton>("rbRestoreAlternateLocation").Checked = true; w.Get<TextBox>("txtBoxAlteranteLoc").Text = target; w.Get<RadioButton>(rule.Item1).Checked = true; return 0; });
                    w.Click("btnRestoreOptionsNext");
                    w.Until(RestoreForm.Pages.PageFinish);
                }
                Assert.Equal(new Dictionary<string, string> { { "a.txt", rule.Item3 }, { "b.txt", rule.Item2 } }, Steps.Files(target));
            }
        }

        // A download error shows the message of its kind with its link: the connection lost, an expired
        // account, a refused password.
        [Fact]
        public void DownloadErrorMessages()
        {
            using (Window w = new Window())
            {
                foreach (var error in new[] { Tuple.Create(LanreNor.DalvoniaErrorCodes.GENERAL_CONNECTION_ERROR, "RESTORE_ERR_FAILED_CONNECTION", 334),
                    Tuple.Create(LanreNor.DalvoniaErrorCodes.AccountExpired, "IDS_ERR_ACCOUNT_EXPIRED_CONTACT", 298), Tuple.Create(LanreNor.DalvoniaErrorCodes.InvalidPassword, "ERR_ONLINE_AUTHENTICATION", -1) })
                {
                    w.Do("DownloadError", error.Item1);
                    Forms.SimpleErrorMessage box = (Forms.SimpleErrorMessage)w.Dialog(typeof(Forms.SimpleErrorMessage));
                    Assert.Equal(GHelper.GetResourceString(error.Item2), w.On(() => box.GetLastData()));
                    Assert.Equal(error.Item3, w.On(() => typeof(Forms.SimpleErrorMessage).GetField("_linkID", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(box)));
                    w.On(() => { box.Hide(); return 0; });
                }
            }
        }
    }
}
