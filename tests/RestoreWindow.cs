using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using Xunit;

namespace Dalvonia.Tests
{
    // The restore window as DalvoniaRestore.exe's start runs it (Program.Main): the form made on an
    // STA thread with its own message loop, registered with the tray host, under the display of
    // the run (xvfb-run). The test reads the form's fields and runs its handlers on that thread.
    public class Window : IDisposable
    {
        public RestoreForm Form;
        private readonly Thread ui;

        // The cold storage job to resume and the remote restore to run are found as the start finds them.
        public Window()
        {
            Settings settings = Settings.GetInstance();
            bool continueCSJob = File.Exists(Path.Combine(settings._DalvoniaPaths.CSRestoreJobPath, "RestoreInfo.xml"));
            bool remote = File.Exists(settings._DalvoniaPaths.RemoteRestoreInfoPath);
            // Mono keeps the connection of a request whose thread is aborted (the window aborts the machine-list request
            // it asks for again) in use for good: with its two connections a server, later requests would wait for ever.
            System.Net.ServicePointManager.FindServicePoint(new Uri(settings._Configurations.OnlineServiceURL.Replace("http://", "https://"))).ConnectionLimit = 100;
            ManualResetEvent made = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Form = new RestoreForm(continueCSJob);
                Form.IsRemoteRestoreInit = remote;
                QuavaNix.QuavaNixMain.Register(Form, !remote);
                Application.Idle += (s, e) => made.Set();
                Form.Shown += (s, e) => Shown = Form.Visible;
                try
                {
                    Application.Run(Form);
                }
                catch (Exception e)
                {
                    Fault = e;
                }
                made.Set();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(made.WaitOne(60000), "the window did not start");
        }

        public void Dispose()
        {
            if (ui.IsAlive)
            {
                // As a person closes it once the list shows sorted: the sort thread hands the sort to the window's thread.
                ((Thread)((FieldInfo)Member("_tsortThread")).GetValue(Form))?.Join(30000);
                Form.BeginInvoke(new MethodInvoker(QuavaNix.QuavaNixMain.CloseApp));
            }
            ui.Join(30000);
            foreach (string timer in new[] { "_retryTimer", "_coldStorageListCheckTimer" })
                ((System.Timers.Timer)((FieldInfo)Member(timer)).GetValue(Form))?.Stop();
        }

        public bool Closed { get { return !ui.IsAlive; } }

        // Whether the window was ever on screen.
        public bool Shown;

        private static MemberInfo Member(string name)
        {
            return typeof(RestoreForm).GetMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)[0];
        }

        // A field or property of the form, read on its thread.
        public T Get<T>(string name)
        {
            MemberInfo m = Member(name);
            return On(() => (T)(m is FieldInfo ? ((FieldInfo)m).GetValue(Form) : ((PropertyInfo)m).GetValue(Form)));
        }

        public T On<T>(Func<T> f)
        {
            if (Fault != null)
                throw new Exception("a handler of the window failed", Fault);
            return (T)Form.Invoke(f);
        }

        // An exception a handler run by the test threw (a click raises it on the window's thread).
        public Exception Fault;

        private void Run(Action action)
        {
            Form.BeginInvoke(new MethodInvoker(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Fault = e is TargetInvocationException ? e.InnerException : e;
                }
            }));
        }

        // Runs a handler of the form on its thread without waiting (it may open a dialog).
        public void Do(string method, params object[] args)
        {
            MethodInfo m = (MethodInfo)Member(method);
            Run(() => m.Invoke(Form, args));
        }

        // Runs a handler of another form (a dialog) on the window's thread without waiting.
        public void Do2(Form form, string method, params object[] args)
        {
            MethodInfo m = form.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            Run(() => m.Invoke(form, args));
        }

        // Clicks a control of the form: its Click event, as the designer wired it.
        public void Click(string control)
        {
            Click(Get<Control>(control));
        }

        // A mouse click raises Click and then MouseClick.
        public void Click(Control c)
        {
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo onMouseClick = typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic);
            Run(() =>
            {
                onClick.Invoke(c, new object[] { EventArgs.Empty });
                onMouseClick.Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) });
            });
        }

        public RestoreForm.Pages Page { get { return Get<RestoreForm.Pages>("_CurrentPage"); } }

        public static void Until(Func<bool> done, string what, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public void Until(RestoreForm.Pages page)
        {
            Until(() => Page == page, page.ToString());
        }

        // The dialog the window opened (other than itself), once it shows.
        public Form Dialog(Type type = null)
        {
            Form dialog = null;
            Until(() => (dialog = On(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible && (type == null || type.IsInstanceOfType(f))))) != null,
                (type == null ? "a dialog" : type.Name) + " (open: " + string.Join(", ", On(() => Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + (f.Visible ? "" : " hidden")).ToArray())) + ")");
            return dialog;
        }

        // Follows a link of the form: its LinkClicked event.
        public void Link(string link)
        {
            LinkLabel l = Get<LinkLabel>(link);
            MethodInfo on = typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic);
            Run(() => on.Invoke(l, new object[] { new LinkLabelLinkClickedEventArgs(null) }));
        }

        // Presses the button of a dialog that has this text (or dialog result).
        public void Press(Form dialog, string text, DialogResult result = DialogResult.None)
        {
            Func<Control, IEnumerable<Control>> all = null;
            all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
            Button button = On(() => all(dialog).OfType<Button>().First(b => b.Text == text || result != DialogResult.None && b.DialogResult == result));
            Run(() => button.PerformClick());
        }

        // Answers the message box the window shows with one of its buttons; returns its text.
        public string Answer(DialogResult result)
        {
            Form box = Dialog();
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            Form.Invoke(new MethodInvoker(() => box.DialogResult = result));
            Until(() => !On(() => box.Visible), "the message box to close");
            return text;
        }
    }
}

namespace Dalvonia.Tests
{
    // The backup-server stand-in holding this machine's backup: the machine activated on the account, and
    // the files of Source (Docs/a.txt in two versions, Docs/b.txt, Pics/c.jpg last changed in 2001, Docs/old.txt
    // deleted since, Cold/d.txt and Cold/e.txt in cold storage) queued as the engine queues them and sent by the
    // library's Upload handler. The window then starts signed out.
    public class Backup : IDisposable
    {
        public readonly Xsp Xsp = new Xsp();
        public readonly string Source = Home.MakeDir("machine-" + System.Guid.NewGuid().ToString("N").Substring(0, 6));
        public readonly MachineInfo Machine = new MachineInfo();

        public Backup()
        {
            Settings s = Home.Settings;
            s.LoadConfigXML(null);
            s._Configurations.OnlineServiceURL = Xsp.Url;
            Prepare();
            new ActivationManager().Activate(new Dictionary<string, string> { { "Email", Xsp.Email }, { "Password", Xsp.Password }, { "ActType", "0" }, { "Email3", "" }, { "ActCode", "" } });
            s.SetState(Settings.ActivationState.AS_FULLY_ACTIVATED);
            Machine.bloadMachineInfoFromDisk();
            s.LoadOnlineSettings(Machine.AccountEmail, Machine.AccountPassWord, Machine.MachineGUID, Machine.MachineName, Machine.SystemAccount, Machine.EncryptionPassWord, "");
            Send("Docs/a.txt", "alpha 1");
            Send("Docs/b.txt", "beta");
            Send("Pics/c.jpg", "gamma", when: new DateTime(2001, 1, 1));
            Send("Docs/a.txt", "alpha 2");
            Send("Docs/old.txt", "old");
            Send("Cold/d.txt", "delta", 262144);
            Send("Cold/e.txt", "epsilon", 262144);
            Delete delete = new Delete(new List<Versioning.DeletedFile> { new Versioning.DeletedFile { sPathHash = Platform.ComputeHashEx(Path.Combine(Source, "Docs/old.txt")).ToString() } });
            delete.OnlineHandleDeleteFilesCompleteEvent += f => { };
            delete.vSendOnlineHandlerRequest(Machine);
            File.Delete(Path.Combine(Source, "Docs/old.txt"));
            Uploaded();
            Home.Unactivate();
        }

        // An SQL machine on the account (as the SQL backup activates it) with the backups of one database sent as the
        // SQL backup job names them: <server>|<database>/<job>/Full/<time>/<job>.bak, .../Diff/<time>/<job>.dif,
        // .../Trans/<time>/<job>.tlog; a full backup, a log after it, a differential, a log after that. Its GUID.
        public string SqlMachine(string server, string database, DateTime full)
        {
            string reply = null;
            ActivateSQLMachine sql = new ActivateSQLMachine();
            sql.OnlineHandlerActionCompleteEvent += r => reply = r;
            sql.OnlineHandlerErrorEvent += (c, r) => Assert.True(false, "SQL activation failed: " + c);
            Machine.MachineName = "SQLHOST";
            sql.vSendOnlineHandlerRequest(Machine);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(reply);
            MachineInfo m = new MachineInfo { AccountEmail = Machine.AccountEmail, AccountPassWord = Machine.AccountPassWord, MachineGUID = doc.SelectSingleNode("//MachineGUID").InnerText };
            Func<DateTime, string> t = d => d.ToFileTimeUtc().ToString();
            string root = server + "|" + database + "/7/Full/" + t(full);
            Home.Settings.LoadOnlineSettings(m.AccountEmail, m.AccountPassWord, m.MachineGUID, "", "", "", "");
            foreach (string[] file in new[] { new[] { root + "/7.bak", "full" }, new[] { root + "/Trans/" + t(full.AddHours(1)) + "/7.tlog", "log 1" },
                new[] { root + "/Diff/" + t(full.AddHours(2)) + "/7.dif", "diff" }, new[] { root + "/Diff/" + t(full.AddHours(2)) + "/Trans/" + t(full.AddHours(3)) + "/7.tlog", "log 2" } })
            {
                string queued = Path.Combine(Home.Settings._DalvoniaPaths.BackupCacheDirectory, System.Guid.NewGuid().ToString("N"));
                File.WriteAllText(queued, file[1]);
                File.WriteAllText(queued + ".gsxml", "<OnlineApi><GSXml><SourcePath>" + queued + "</SourcePath><DestinationPath>" + file[0] + "</DestinationPath><UploadSize>"
                    + file[1].Length + "</UploadSize><UncompressedSize>" + file[1].Length + "</UncompressedSize><IsSQLBackup>True</IsSQLBackup><CallbackPath>" + queued + "</CallbackPath></GSXml></OnlineApi>");
                new Upload().vSendOnlineHandlerRequest(m);
            }
            return m.MachineGUID;
        }

        // The stand-in's record of this machine.
        public System.Xml.XmlElement Stored()
        {
            System.Xml.XmlDocument account = new System.Xml.XmlDocument();
            account.Load(Path.Combine(Xsp.Data, Xsp.Email, "account.xml"));
            return (System.Xml.XmlElement)account.SelectSingleNode("//Machine[@GUID='" + Machine.MachineGUID + "']");
        }

        // What a fixture adds to the account before this machine is activated.
        protected virtual void Prepare()
        {
        }

        // What a fixture adds after the files are sent.
        protected virtual void Uploaded()
        {
        }

        // Writes a file of Source and sends it as the engine does: a copy in the backup cache with its .gsxml.
        public void Send(string name, string data, long flags = 0, DateTime? when = null, string queue = null)
        {
            string path = Path.Combine(Source, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, data);
            File.SetLastWriteTimeUtc(path, when ?? DateTime.UtcNow);
            string queued = Path.Combine(queue ?? Home.Settings._DalvoniaPaths.BackupCacheDirectory, System.Guid.NewGuid().ToString("N"));
            File.Copy(path, queued);
            File.WriteAllText(queued + ".gsxml", "<OnlineApi><GSXml><SourcePath>" + queued + "</SourcePath><DestinationPath>" + path + "</DestinationPath><UploadSize>"
                + data.Length + "</UploadSize><UncompressedSize>" + data.Length + "</UncompressedSize><FileHash>" + data.GetHashCode().ToString("x")
                + "</FileHash><FileModificationDate>" + File.GetLastWriteTimeUtc(path).ToFileTimeUtc() + "</FileModificationDate><Flags>" + flags
                + "</Flags><CallbackPath>" + path + "</CallbackPath></GSXml></OnlineApi>");
            Upload upload = new Upload();
            upload.OnlineHandlerErrorEvent += (c, x) => Assert.True(false, "upload failed: " + c);
            upload.vSendOnlineHandlerRequest(Machine);
        }

        // The machine is archived on the account (its files are still listed but no longer sent), and activated again.
        public void Archive()
        {
            ArchiveMachine archive = new ArchiveMachine();
            archive.OnlineHandlerActionCompleteEvent += r => { };
            archive.OnlineHandlerErrorEvent += (c, r) => Assert.True(false, "archive failed: " + c);
            archive.vSendOnlineHandlerRequest(Machine);
        }

        public void Activate(bool signOut = true)
        {
            new ActivationManager().Activate(new Dictionary<string, string> { { "Email", Xsp.Email }, { "Password", Xsp.Password }, { "ActType", "0" }, { "Email3", "" }, { "ActCode", "" } });
            Home.Settings.SetState(Settings.ActivationState.AS_FULLY_ACTIVATED);
            if (signOut)
                Home.Unactivate();
        }

        public void Dispose()
        {
            Xsp.Dispose();
        }
    }
}

namespace Dalvonia.Tests
{
    // What a person does on the window's pages.
    public static class Steps
    {
        public static void Type(Window w, string user, string password)
        {
            w.On(() => { w.Get<TextBox>("txtUserName").Text = user; w.Get<TextBox>("txtPassword").Text = password; return 0; });
        }

        // Presses Enter in the password box.
        public static void Enter(Window w)
        {
            w.Do("Method_KeyDown", w.Get<TextBox>("txtPassword"), new KeyEventArgs(Keys.Enter));
        }

        // Signs in with the account of the backup and waits for the machine's top folder.
        public static Window SignedIn()
        {
            Window w = new Window();
            w.Until(RestoreForm.Pages.PageAuth);
            Type(w, Xsp.Email, Xsp.Password);
            w.Click("btnLogin");
            w.Until(RestoreForm.Pages.PageBrowse);
            Listed(w);
            return w;
        }

        // Waits until the browse page is idle again.
        public static void Listed(Window w)
        {
            Window.Until(() => w.Get<Control>("btnRefresh").Enabled && w.Get<ListView>("myListView1").Items.Count + (w.Get<Control>("lblNoItems").Visible ? 1 : 0) > 0, "the folder list");
        }

        public static string[] Rows(Window w)
        {
            return w.On(() => w.Get<ListView>("myListView1").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        }

        public static DalvoniaListViewLib.MyListViewItem Row(Window w, string name)
        {
            return w.On(() => w.Get<ListView>("myListView1").Items.Cast<DalvoniaListViewLib.MyListViewItem>().First(i => i.Text == name));
        }

        // Double-clicks the folders of a path one after the other.
        public static void Open(Window w, string path)
        {
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DalvoniaListViewLib.MyListViewItem row = Row(w, name);
                w.On(() => row.Selected = true);
                w.Do("listView1_MouseDoubleClick", w.Get<object>("myListView1"), new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
                Window.Until(() => w.Get<string>("_sCurrentParentPath").EndsWith(name), name);
                Listed(w);
            }
        }

        public static void Check(Window w, params string[] names)
        {
            foreach (string name in names)
            {
                DalvoniaListViewLib.MyListViewItem row = Row(w, name);
                w.On(() => row.Checked = true);
            }
        }

        // Next on the browse page, the other folder on the options page, Start.
        public static void RestoreTo(Window w, string target)
        {
            w.Click("btnRestoreViewNext");
            w.Until(RestoreForm.Pages.PageOption);
            w.On(() => { w.Get<RadioButton>("rbRestoreAlternateLocation").Checked = true; w.Get<TextBox>("txtBoxAlteranteLoc").Text = target; return 0; });
            w.Click("btnRestoreOptionsNext");
        }

        // What lands in a folder: relative path -> content.
        public static Dictionary<string, string> Files(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => f.Substring(folder.Length + 1), File.ReadAllText);
        }

        // Clicks the "Show versions" cell of a file, picks a version in the versions dialog and restores it.
        public static void Versions(Window w, string name, int version)
        {
            DalvoniaListViewLib.MyListViewItem row = Row(w, name);
            System.Drawing.Point at = w.On(() => new System.Drawing.Point(row.Bounds.Right - w.Get<ListView>("myListView1").Columns[3].Width + 5, row.Bounds.Top + 2));
            w.Do("listView1_MouseClick", w.Get<object>("myListView1"), new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            Form dialog = w.Dialog(typeof(QuavaNix.Restore.Versions));
            ListView versions = w.On(() => dialog.Controls[0].Controls.OfType<ListView>().First());
            Window.Until(() => w.On(() => versions.Items.Count) > 0, "the versions");
            w.On(() => versions.Items.Cast<ListViewItem>().First(i => (int)i.Tag == version).Selected = true);
            w.Press(dialog, GHelper.GetResourceString("IDS_RESTORE_VERSION"));
        }

        // Turns features of the edition on (AppConfig:<name> = 1) until disposed.
        public static IDisposable Edition(params string[] names)
        {
            Dictionary<string, object> features = (Dictionary<string, object>)typeof(Settings).GetField("_FeaturesSetting", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Dictionary<string, object> before = new Dictionary<string, object>(features);
            foreach (string name in names)
                features["AppConfig:" + name] = "1";
            return new Undo(() => { features.Clear(); foreach (var f in before) features[f.Key] = f.Value; });
        }

        private class Undo : IDisposable
        {
            private readonly Action undo;

            public Undo(Action undo)
            {
                this.undo = undo;
            }

            public void Dispose()
            {
                undo();
            }
        }

        // Types a code into the four boxes of the passcode dialog.
        public static void Digits(Window w, Forms.PIN pin, string code)
        {
            w.On(() =>
            {
                for (int i = 0; i < 4; i++)
                    ((TextBox)typeof(Forms.PIN).GetField("digit" + (i + 1), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(pin)).Text = code[i].ToString();
                return 0;
            });
        }

        // A stand-in for the desktop's opener (xdg-open) that notes what it was asked to open.
        public static readonly string Opened = OpenerLog();

        private static string OpenerLog()
        {
            string bin = Home.MakeDir("bin"), log = Path.Combine(bin, "opened.txt");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$@\" >> '" + log + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            File.WriteAllText(log, "");
            return log;
        }
    }
}
