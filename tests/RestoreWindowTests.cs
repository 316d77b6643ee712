using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    // The restore window's pages as a person uses them, against the stand-in holding a backup.
    public class RestoreWindowPagesTests : IClassFixture<Backup>
    {
        private readonly Backup backup;

        public RestoreWindowPagesTests(Backup backup)
        {
            this.backup = backup;
            Home.Settings._Configurations.OnlineServiceURL = backup.Xsp.Url;
        }

        [Fact]
        public void SignIn()
        {
            using (Window w = new Window())
            {
                w.Until(RestoreForm.Pages.PageAuth);
                Assert.Equal(1, w.On(() => w.Get<Button>("btnAuthBack").Tag));
                Steps.Type(w, Xsp.Email, "12345");
                Steps.Enter(w);
                Assert.Equal(GHelper.GetResourceString("ERR_INVALID_PASSWORD_EX"), w.Answer(DialogResult.OK));
                Steps.Type(w, Xsp.Email, "wrong-password");
                Steps.Enter(w);
                Assert.Equal(GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION"), w.Answer(DialogResult.OK));
                w.Do("PopulateMachinesError", DalvoniaErrorCodes.UserBlockedError);
                Assert.Equal(GHelper.GetResourceString("IDS_USER_BLOCKED"), w.Answer(DialogResult.OK));
                w.Do("PopulateMachinesError", DalvoniaErrorCodes.UserExpired);
                w.Press(w.Dialog(typeof(QuavaNix.Restore.AccountExpiredMessage)), GHelper.GetResourceString("ID_OK"));
                w.Link("lnkForgetPasswordRestore");
                Window.Until(() => File.ReadAllText(Steps.Opened).Contains("ID=297"), "the forgot-password page");
                Assert.Equal(RestoreForm.Pages.PageAuth, w.Page);

                Steps.Type(w, Xsp.Email, Xsp.Password);
                Steps.Enter(w);
                w.Until(RestoreForm.Pages.PageBrowse);
                Steps.Listed(w);
                w.Click("btnSignInDiff");
                w.Until(RestoreForm.Pages.PageAuth);
                w.Click("btnAuthBack");
                w.Until(RestoreForm.Pages.PageBrowse);
            }
            using (Window w = new Window())
            {
                w.Until(RestoreForm.Pages.PageAuth);
                w.Click("btnAuthBack");
                Window.Until(() => w.Closed, "the window to close");
            }
        }

        // With saved credentials the window opens on the machines; the machine list asked for again at start is no error.
        [Fact]
        public void StartWithSavedCredentials()
        {
            backup.Activate(false);
            try
            {
                using (Window w = new Window())
                {
                    w.Until(RestoreForm.Pages.PageBrowse);
                    // As at start, the list is asked for again while the request before is at one stage or another.
                    foreach (int pause in new[] { 20, 60, 120 })
                    {
                        w.Do("GetMachines");
                        Thread.Sleep(pause);
                    }
                    Window.Until(() => !w.Get<Thread>("_GetMachinesThread").IsAlive, "the machine list");
                    Thread.Sleep(500);
                    Assert.Equal(new[] { Environment.MachineName }, w.On(() => w.Get<ComboBox>("MachinesCBox").Items.Cast<QuavaNix.BrowserManage.MachineItem>().Select(m => m.ComputerName).ToArray()));
                    Assert.Empty(w.On(() => Application.OpenForms.Cast<Form>().Where(f => f != w.Form && f.Visible).ToArray()));
                }
            }
            finally
            {
                Home.Unactivate();
            }
        }

        [Fact]
        public void Browse()
        {
            using (Window w = Steps.SignedIn())
            {
                Assert.Equal(new[] { Environment.MachineName }, w.On(() => w.Get<ComboBox>("MachinesCBox").Items.Cast<QuavaNix.BrowserManage.MachineItem>().Select(m => m.ComputerName).ToArray()));
                Assert.Equal(new[] { "Cold Storage", "tmp" }, Steps.Rows(w));
                w.Click("btnRestoreViewNext");
                Assert.Equal(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED"), w.Answer(DialogResult.OK));
                Steps.Check(w, "Cold Storage", "tmp");
                w.Click("btnRestoreViewNext");
                w.Press(w.Dialog(typeof(Forms.ColdStorageNotification)), null, DialogResult.OK);
                Assert.Equal(RestoreForm.Pages.PageBrowse, w.Page);
                w.Link("lnkClearAll");

                Steps.Open(w, backup.Source + "/Docs");
                Assert.Equal(new[] { "a.txt", "b.txt" }, Steps.Rows(w));
                w.On(() => w.Get<CheckBox>("ckbShowDeleted").Checked = true);
                Steps.Listed(w);
                Window.Until(() => Steps.Rows(w).Length == 3, "the deleted file");
                Assert.Equal(new[] { "a.txt", "b.txt", "old.txt" }, Steps.Rows(w));
                w.Do("ListView1_ColumnClick", null, new ColumnClickEventArgs(0));
                Window.Until(() => Steps.Rows(w)[0] == "old.txt", "the list sorted down");
                w.Link("lnkSelectAll");
                Assert.True(w.On(() => w.Get<ListView>("myListView1").Items.Cast<ListViewItem>().All(i => i.Checked)));
                w.Link("lnkClearAll");
                Assert.Empty(w.On(() => w.Get<ListView>("myListView1").CheckedItems.Cast<ListViewItem>().ToArray()));

                LinkLabel crumb = w.On(() => w.Get<Panel>("panelNavServer").Controls.OfType<LinkLabel>().Last(l => l.Text == Path.GetFileName(backup.Source)));
                w.Click(crumb);
                Window.Until(() => w.Get<string>("_sCurrentParentPath") == backup.Source.TrimStart('/'), "the breadcrumb's folder");
                Steps.Listed(w);
                Assert.Equal(new[] { "Pics", "Docs" }, Steps.Rows(w));
                w.Click("btnRefresh");
                Steps.Listed(w);
                Assert.Equal(new[] { "Pics", "Docs" }, Steps.Rows(w));

                Steps.Open(w, "Docs");
                Steps.Versions(w, "a.txt", 1);
                w.Until(RestoreForm.Pages.PageOption);
                Assert.Equal(1, w.Get<FileVersion>("_fileVersion").VersionNumber);
                w.Click("btnRestoreOptionsBack");
                w.Until(RestoreForm.Pages.PageBrowse);
            }
        }

        [Fact]
        public void Options()
        {
            string changed = Path.Combine(backup.Source, "Docs", "b.txt");
            File.WriteAllText(changed, "changed here");
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, backup.Source + "/Docs");
                Steps.Check(w, "b.txt");
                w.Click("btnRestoreViewNext");
                w.Until(RestoreForm.Pages.PageOption);
                Assert.True(w.On(() => w.Get<RadioButton>("rbRestoreOriginal").Enabled && w.Get<RadioButton>("rbRestoreOriginal").Checked));
                w.On(() => w.Get<RadioButton>("rbAlwaysReplace").Checked = true);
                w.Click("btnRestoreOptionsNext");
                w.Until(RestoreForm.Pages.PageFinish);
                Assert.Equal("beta", File.ReadAllText(changed));
            }
            string target = Home.MakeDir("picked", Guid.NewGuid().ToString("N"));
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, backup.Source);
                Steps.Check(w, "Docs", "Pics");
                w.Click("btnRestoreViewNext");
                w.Until(RestoreForm.Pages.PageOption);
                w.Click("btnRestoreOptionsBack");
                w.Until(RestoreForm.Pages.PageBrowse);
                w.Click("btnRestoreViewNext");
                w.Until(RestoreForm.Pages.PageOption);
                w.On(() => { w.Get<RadioButton>("rbRestoreAlternateLocation").Checked = true; w.Get<TextBox>("txtBoxAlteranteLoc").Text = target; return 0; });
                w.Click("btnBrowse");
                w.Press(w.Dialog(), "OK");
                Window.Until(() => w.Get<TextBox>("txtBoxAlteranteLoc").Text == target, "the picked folder");
                w.On(() =>
                {
                    w.Get<CheckBox>("ckbEnableDateRange").Checked = true;
                    w.Get<DateTimePicker>("dateTimePickFrom").Value = new DateTime(2000, 1, 1);
                    w.Get<DateTimePicker>("dateTimePickTo").Value = new DateTime(2002, 1, 1);
                    w.Get<RadioButton>("rdbUseLastModDate").Checked = true;
                    w.Get<CheckBox>("ckbMultiThread").Checked = true;
                    return 0;
                });
                w.Click("btnRestoreOptionsNext");
                w.Until(RestoreForm.Pages.PageFinish);
                Assert.True(w.Get<RestoreWorkers>("_restoreWorker").MultiThreadedDownload);
                Assert.Equal(new Dictionary<string, string> { { "Pics/c.jpg", "gamma" } }, Steps.Files(target));
            }
        }

        // An account with SQL database backup (a business plan on an edition that has it): the restore type page, then
        // the SQL pages up to the restore into SQL Server, which is not run here.
        [Fact]
        public void RestoreTypeAndSqlPages()
        {
            DateTime full = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
            string sqlGuid = backup.SqlMachine("SQLHOST/INST", "sales", full);
            string account = Path.Combine(backup.Xsp.Data, Xsp.Email, "account.xml");
            File.WriteAllText(account, File.ReadAllText(account).Replace("PlanType=\"0\"", "PlanType=\"1\""));
            backup.Activate(false);
            using (Steps.Edition("EnableSQLBackup", "IntelligentArchive", "EnableServerMode"))
            using (Window w = new Window())
            {
                w.Until(RestoreForm.Pages.PageResType);
                w.Click("btnRestoreTypeFiles");
                w.Until(RestoreForm.Pages.PageBrowse);
                Steps.Listed(w);
                w.Click("btnBrowserClose");
                w.Until(RestoreForm.Pages.PageResType);
                w.Click("btnRestoreTypeSQL");
                w.Until(RestoreForm.Pages.PageResSQL);
                Window.Until(() => w.On(() => w.Get<DataGridView>("dgvDatabases").Rows[0].Cells[1].Value) != null, "the databases");
                Assert.Equal(sqlGuid, w.On(() => (string)w.Get<ComboBox>("cmbMachines").SelectedValue));
                Assert.Equal("SQLHOST/INST/sales", w.On(() => w.Get<DataGridView>("dgvDatabases").Rows[0].Cells[1].Value));
                w.Do("dgvDatabases_CellContentClick", null, new DataGridViewCellEventArgs(4, 0));
                Window.Until(() => RestoreForm.DicRestoreCriteria.Count == 1, "the backups of the database");
                Assert.Equal(new[] { "7.bak", "7.dif", "7.tlog" }, RestoreForm.DicRestoreCriteria["SQLHOST/INST/sales"].Select(b => Path.GetFileName(b.Path)));
                Assert.Equal(full.AddHours(3), RestoreForm.DicRestoreCriteria["SQLHOST/INST/sales"].Last().BackupTime);
                w.Do("dgvDatabases_CellClick", null, new DataGridViewCellEventArgs(0, 0));
                w.Click("btnSQLRestoreNext");
                w.Until(RestoreForm.Pages.PageResSQLOptions);
                string folder = Home.MakeDir("sql", Guid.NewGuid().ToString("N"));
                w.On(() => { w.Get<RadioButton>("rbManualPathRestore").Checked = true; w.Get<TextBox>("txtManualPathRestore").Text = folder; w.Get<TextBox>("txtBoxBackupFile").Text = folder; return 0; });
                w.Click("btnSQLRestoreOptionsDone");
                Form signIn = w.Dialog(typeof(Forms.SQLRunNow.ServerAuthentication));
                w.Press(signIn, GHelper.GetResourceString("ID_OK"));
                // The backups are downloaded into the chosen folder, then restored into the server, which is missing here.
                Form failed = w.Dialog(typeof(Forms.SimpleErrorMessage));
                Assert.Equal(new[] { "diff", "full", "log 2" }, Steps.Files(folder).Where(f => f.Key.StartsWith("Dalvonia_SQLRestore/")).Select(f => f.Value).OrderBy(v => v));
                SQLRestoreOptions options = w.Get<RestoreWorkers>("_restoreWorker").SQLOptions;
                Assert.Equal(new object[] { "SQLHOST\\INST", "sales", Dalvonia.SQLBackupManager.SharedClass.RecoveryState.Recovery }, new object[] { options.ServerName, options.DBName, options.RecoveryState });
                // Cancel (then Yes to the abort warning) ends the restore thread, whose dialogs run on that thread.
                failed.Invoke(new MethodInvoker(() => failed.DialogResult = DialogResult.Cancel));
                Form warning = null;
                Window.Until(() => (warning = w.On(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm"))) != null, "the abort warning");
                warning.Invoke(new MethodInvoker(() => warning.DialogResult = DialogResult.Yes));
                Assert.True(w.Get<Thread>("_SQLRestoreThread").Join(30000));
            }
            Home.Unactivate();
        }
    }

    // A machine backed up with a personal encryption key.
    public class RestoreWindowEncryptedTests : IClassFixture<Backup>
    {
        private readonly Backup backup;

        public RestoreWindowEncryptedTests(Backup backup)
        {
            this.backup = backup;
            Home.Settings._Configurations.OnlineServiceURL = backup.Xsp.Url;
        }

        [Fact]
        public void NextAsksForTheEncryptionKey()
        {
            backup.Machine.EncryptionPassWord = "my own key";
            new OnlineHandler.SendEncryptionPassword().vSendOnlineHandlerRequest(backup.Machine);
            using (Window w = Steps.SignedIn())
            {
                Steps.Open(w, backup.Source + "/Docs");
                Steps.Check(w, "a.txt");
                w.Click("btnRestoreViewNext");
                Form check = w.Dialog(typeof(Forms.PasswordCheck));
                TextBox key = w.On(() => check.Controls[0].Controls.OfType<TextBox>().First());
                w.On(() => key.Text = "wrong key");
                w.Press(check, GHelper.GetResourceString("ID_OK"));
                Assert.Equal(GHelper.GetResourceString("IDS_ENCRYPTION_PASSWORD_WRONG"), w.Answer(DialogResult.OK));
                w.On(() => key.Text = "my own key");
                w.Press(check, GHelper.GetResourceString("ID_OK"));
                w.Until(RestoreForm.Pages.PageOption);
                Assert.Equal("my own key", w.Get<GetFilesAndFolders.UserInfo>("_UserInfo").EncryptionPassword);
            }
            // The stand-in's data outlives the fixture: the machine is made plain again for the other classes.
            System.Xml.XmlElement stored = backup.Stored();
            stored.RemoveAttribute("EncPass");
            stored.SetAttribute("Flags", (long.Parse(stored.GetAttribute("Flags")) & ~2L).ToString());
            stored.OwnerDocument.Save(Path.Combine(backup.Xsp.Data, Xsp.Email, "account.xml"));
        }
    }
}
