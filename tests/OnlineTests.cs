using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.OnlineHandler;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    // The backup-server stand-in on the shipped server address (Features.xml Servers:SRV0, https on 127.0.0.1)
    // moved to a free port, with the certificate of stubs/XspServer/make-cert.sh, a data folder of its own and one account.
    public class Xsp : IDisposable
    {
        public const string Email = "ann@example.com", Password = "s3cret";
        public readonly string Data = Home.MakeDir("xsp");
        public readonly string Url;
        private readonly Process process;
        public bool Activated;

        public Xsp()
        {
            DalvoniaBackupManager.InitLogAndSettings();
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = new UriBuilder(Home.Settings.Servers[0].ServerURL) { Port = port }.Uri.ToString();
            Home.Settings.Servers[0].ServerURL = Url;

            string certs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            string config = Home.MakeDir("xsp-config", ".mono", "httplistener");
            File.Copy(Path.Combine(certs, "xsp.cer"), Path.Combine(config, port + ".cer"));
            File.Copy(Path.Combine(certs, "xsp.pvk"), Path.Combine(config, port + ".pvk"));
            File.WriteAllText(Path.Combine(Data, "accounts.txt"), Email + " " + Password + "\n");

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XspServer.exe") + "\" " + Url + " \"" + Data + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home.Root, "xsp-config");
            process = Process.Start(start);
            ManualResetEvent ready = new ManualResetEvent(false);
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
            process.BeginOutputReadLine();
            Assert.True(ready.WaitOne(30000), "XspServer did not start");
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }

    // The online jobs as their callers drive them, against the stand-in.
    public class OnlineTests : IClassFixture<Xsp>
    {
        private readonly Xsp xsp;
        private readonly Settings s = Home.Settings;
        private readonly List<DalvoniaErrorCodes> codes = new List<DalvoniaErrorCodes>();
        private readonly List<Dictionary<string, string>> replies = new List<Dictionary<string, string>>();
        private readonly List<UploadedFileInfo> uploaded = new List<UploadedFileInfo>();
        private readonly List<Dictionary<string, bool>> states = new List<Dictionary<string, bool>>();

        public OnlineTests(Xsp xsp)
        {
            this.xsp = xsp;
            s.LoadConfigXML(null);
            s._Configurations.OnlineServiceURL = xsp.Url;
        }

        private ActivationManager Activation()
        {
            ActivationManager a = new ActivationManager();
            a._actionComplete += (c, p) => { codes.Add(c); replies.Add(p); };
            a._actionError += (c, p) => { codes.Add(c); replies.Add(p); };
            return a;
        }

        [Fact]
        public void ServerUrlComesFromTheServerAndSignInListsTheMachines()
        {
            ActivationManager a = Activation();
            s._Configurations.OnlineServiceURL = "";
            a.GetServerURL(Xsp.Email, Xsp.Password);
            a.GetServerURLFromIP();
            a.ListMachines(Xsp.Email, Xsp.Password);
            Assert.Equal(new[] { DalvoniaErrorCodes.GET_SERVER_URL_SUCCESS, DalvoniaErrorCodes.GET_SERVER_URL_FROM_DNS_SUCCESS, DalvoniaErrorCodes.MACHINE_INFO_GET_MACHINES_LIST_NO_RECORDS }, codes.ToArray());
            Assert.Equal(xsp.Url, s._Configurations.OnlineServiceURL);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            Activation().ListMachines(Xsp.Email, "wrong");
            Assert.Equal(new[] { DalvoniaErrorCodes.ACTIVATION_ERR_WRONG_USER_OR_PASS }, codes.ToArray());
        }

        private static Dictionary<string, string> Account()
        {
            return new Dictionary<string, string> { { "Email", Xsp.Email }, { "Password", Xsp.Password }, { "ActType", "0" }, { "Email3", "" }, { "ActCode", "" } };
        }

        [Fact]
        public void ActivationAddsThisMachineToTheAccount()
        {
            ActivationManager a = Activation();
            a.Activate(Account());
            s.SetState(Settings.ActivationState.AS_FULLY_ACTIVATED);
            a.GetActivationState(null);
            a.ListMachines(Xsp.Email, Xsp.Password);
            Assert.Equal(new[] { DalvoniaErrorCodes.GET_ACTIVATION_SUCCESS_DATA_SELECTION, DalvoniaErrorCodes.GET_ACTIVATION_STATUS_ACTIVATED, DalvoniaErrorCodes.MACHINE_INFO_GET_MACHINES_LIST_NO_RECORDS }, codes.ToArray());
            string listed = replies[2]["defGUID"];
            Assert.Equal(Machine().MachineGUID, listed);
        }

        // This machine activated on the account (once for the stand-in), as the activation leaves it.
        private MachineInfo Machine()
        {
            if (!xsp.Activated)
            {
                ActivationManager a = new ActivationManager();
                a._actionComplete += (c, p) => { };
                a.Activate(Account());
                s.SetState(Settings.ActivationState.AS_FULLY_ACTIVATED);
                xsp.Activated = true;
            }
            MachineInfo m = new MachineInfo();
            m.bloadMachineInfoFromDisk();
            s.LoadOnlineSettings(m.AccountEmail, m.AccountPassWord, m.MachineGUID, m.MachineName, m.SystemAccount, m.EncryptionPassWord, "");
            return m;
        }

        // Sends a handler's request as its callers do; the reply, or null after an error event (its code in codes).
        private string Send(OnlineHandlerBase handler, MachineInfo machine = null)
        {
            string reply = null;
            handler.OnlineHandlerActionProgressEvent += p => { };
            handler.OnlineHandlerActionCompleteEvent += x => reply = x;
            handler.OnlineHandlerErrorEvent += (c, x) => codes.Add(c);
            handler.UploadFilesCompleteEvent += (f, c) => uploaded.AddRange(f);
            handler.DeDuplicationFailedEvent += (f, c, g, i, folder) => codes.AddRange(c);
            handler.OnlineHandleDeleteFilesCompleteEvent += f => states.Add(f);
            handler.OnlineHandleRenameFilesCompleteEvent += f => states.Add(f);
            handler.OnlineHandlerWebDeletedFilesCompleteEvent += f => { };
            handler.OnlineHandlerUserFlagsUpdatedEvent += f => { };
            handler.vSendOnlineHandlerRequest(machine ?? Machine());
            return reply;
        }

        // The stand-in's record of this machine.
        private XmlElement Stored()
        {
            XmlDocument account = new XmlDocument();
            account.Load(Path.Combine(xsp.Data, Xsp.Email, "account.xml"));
            return (XmlElement)account.SelectSingleNode("//Machine[@GUID='" + s._OnlineSettings.MachineGUID + "']");
        }

        [Fact]
        public void SqlMachineIsAddedAndArchived()
        {
            XmlDocument reply = new XmlDocument();
            reply.LoadXml(Send(new ActivateSQLMachine()));
            MachineInfo sql = Machine();
            sql.MachineGUID = reply.SelectSingleNode("//MachineGUID").InnerText;
            Send(new ArchiveMachine(), sql);
            s._OnlineSettings.MachineGUID = sql.MachineGUID;
            Assert.Equal("2", Stored().GetAttribute("Status"));
            Assert.Empty(codes);
        }

        [Fact]
        public void SignupCreatesTheAccountAndActivates()
        {
            Activation().Signup(new Dictionary<string, string> { { "Email", "new@example.com" }, { "Password", "pw" }, { "Name", "New" } });
            Assert.Equal(new[] { DalvoniaErrorCodes.GET_ACTIVATION_SUCCESS_DATA_SELECTION }, codes.ToArray());
        }

        [Fact]
        public void TokensAreRefused()
        {
            ActivationManager a = Activation();
            a.ActivateWithToken(Xsp.Email, Xsp.Password, "TOKEN", "policy", 0, 0);
            a.GetServerURL(Xsp.Email, Xsp.Password, "TOKEN");
            a.ListMachinesWithToken(Xsp.Email, Xsp.Password, "TOKEN");
            Assert.Null(Send(new UpdatePassword()));
            Assert.Equal(new[] { DalvoniaErrorCodes.AccessDenied, DalvoniaErrorCodes.AccessDenied, DalvoniaErrorCodes.AccessDenied, DalvoniaErrorCodes.InvalidFunctionParameter }, codes.ToArray());
        }

        [Fact]
        public void AccountManagerJobs()
        {
            Machine();
            AccountManager a = new AccountManager();
            a._actionComplete += (c, p) => { codes.Add(c); replies.Add(p); };
            a._actionError += (c, p) => { codes.Add(c); replies.Add(p); };
            a._abortFlags.Set();
            a.IsAlive();
            a.GetUserFlags(true, false, null);
            a.GetUserMachinesInfo();
            a.GetDeletedFiles();
            a.SendEncryptionPassword("enc");
            a.GetPolicy();
            Assert.False(a.IshasPolicy());
            Assert.Equal("2", Stored().GetAttribute("Flags"));
            Assert.Equal(new[] { DalvoniaErrorCodes.NoError, DalvoniaErrorCodes.NoError, DalvoniaErrorCodes.NoError, DalvoniaErrorCodes.NoError }, codes.ToArray());
        }

        [Fact]
        public void AccountChangesReachTheServer()
        {
            ResendAuthenticationEmail resend = new ResendAuthenticationEmail();
            resend.SetSettings(s);
            Audit audit = new Audit { ActionType = AuditActionTypes.ActionType.StartSQLBackup, FileName = "db.bak" };
            audit.SetSettings(s);
            UpdateMachineFlags flags = new UpdateMachineFlags { FlagNumber = 4, IsSet = true };
            RegisterStorageDevice device = new RegisterStorageDevice { NewDevices = new Dictionary<string, string> { { "SN1", "USB1" } } };
            foreach (OnlineHandlerBase handler in new OnlineHandlerBase[] { new UpdateUserState { Emails = new List<string> { Xsp.Email } }, resend, flags,
                new ResetLogFlags(), new ResetHashFlag(), new UpdateBackupDate(), device, new ReportADError { Message = "failed" }, audit, new ListActiveUsers() })
                Send(handler);
            Assert.True(flags.Success && device.Success);
            Assert.NotNull(Send(flags));
            XmlElement m = Stored();
            Assert.Equal(4, long.Parse(m.GetAttribute("Flags")) & 4);
            Assert.NotEmpty(m.GetAttribute("BackupDate"));
            Assert.Equal(new[] { "1", "1", "1" }, new[] { "StorageDevice", "DeploymentError[@Message='failed']", "Audit[@FileName='db.bak']" }.Select(x => m.SelectNodes(x).Count.ToString()));
            Assert.Empty(codes);
        }

        [Fact]
        public void ChangeEmailMovesTheAccount()
        {
            MachineInfo m = Machine();
            ChangeEmail change = new ChangeEmail();
            change.SetSettings(s);
            change.SetNewEmail("ann2@example.com");
            Assert.NotNull(Send(change, m));
            m.AccountEmail = "ann2@example.com";
            s.LoadOnlineSettings(m.AccountEmail, m.AccountPassWord, m.MachineGUID, m.MachineName, m.SystemAccount, m.EncryptionPassWord, "");
            change = new ChangeEmail();
            change.SetSettings(s);
            change.SetNewEmail(Xsp.Email);
            Assert.NotNull(Send(change, m));
            Assert.Empty(codes);
        }

        // One file or folder as the engine queues it: its .gsxml (and, for a file, the data the compressor left beside it).
        private static void Queue(string folder, string path, string data = null)
        {
            Directory.CreateDirectory(folder);
            string name = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            if (data != null)
                File.WriteAllText(name, data);
            File.WriteAllText(name + ".gsxml", "<OnlineApi><GSXml><SourcePath>" + name + "</SourcePath><DestinationPath>" + path + "</DestinationPath><UploadSize>"
                + (data ?? "").Length + "</UploadSize><UncompressedSize>" + (data ?? "").Length + "</UncompressedSize><FileHash>" + (data ?? "").GetHashCode().ToString("x")
                + "</FileHash><CallbackPath>" + path + "</CallbackPath></GSXml></OnlineApi>");
        }

        private List<string> Listed(string folder)
        {
            List<string> names = new List<string>();
            ListFilesForView view = new ListFilesForView();
            view.eventViewFilesComplete += (c, p, items) => names.AddRange(items.Select(f => f.FilePath));
            view.OnlineHandlerErrorEvent += (c, x) => codes.Add(c);
            view.SetSettings(s);
            view.GetFilesList(Machine(), folder, false, false, false, false);
            return names;
        }

        [Fact]
        public void FilesUploadedAreListedRenamedAndRemoved()
        {
            string docs = Home.MakeDir("docs"), a = Path.Combine(docs, "a.txt"), b = Path.Combine(docs, "b.txt");
            File.WriteAllText(a, "alpha");
            Queue(CoreStaticMembers.oSettings.FoldersTempFolderPath, docs);
            Assert.Equal("newfolderComplete", Send(new newfolder()));
            Queue(s._DalvoniaPaths.BackupCacheDirectory, a, "alpha");
            Send(new Upload());
            Assert.Equal(new[] { docs, a }, uploaded.Select(f => Encoding.UTF8.GetString(Convert.FromBase64String(f.sFileName))));
            Assert.Equal(new[] { a }, Listed(docs));
            Send(new Rename(new List<BackupManager.RenamedPath> { new BackupManager.RenamedPath { sOldFilePath = a, sNewFilePath = b } }));
            Assert.Equal(new[] { b }, Listed(docs));
            Send(new Delete(new List<Versioning.DeletedFile> { new Versioning.DeletedFile { sFilePath = b, sPathHash = Platform.ComputeHashEx(b).ToString() } }));
            Assert.True(Engine.Until(() => states.Count > 0)); // the handler raises its event asynchronously (BeginInvoke)
            Assert.Equal(new[] { true }, states.SelectMany(d => d.Values));
            Assert.Equal("8", Stored().SelectNodes("File").Cast<XmlElement>().Single(f => b.EndsWith(f.GetAttribute("Path"))).GetAttribute("Flag"));
            Send(new RemoveFile(new List<string> { b }));
            Assert.Empty(Listed(docs));
            Assert.Empty(codes);
        }

        [Fact]
        public void FailedFilesGoToTheServerAndComeBack()
        {
            InsertFailedBackedUpFiles insert = new InsertFailedBackedUpFiles { IsUpdate = false, TotalFailedFiles = 1 };
            insert.SetFiles(new List<InsertFailedBackedUpFiles.FailedFileInfo> { new InsertFailedBackedUpFiles.FailedFileInfo { FilePath = "/docs/locked.db", Reason = BackupManager.PendingReason.FailedUpload } });
            Send(insert);
            List<string> failed = new List<string>();
            GetFailedBackedUpFiles get = new GetFailedBackedUpFiles();
            get.eventFailedFilesComplete += (c, items) => failed.AddRange(items.Select(f => f.FilePath));
            get.OnlineHandlerErrorEvent += (c, x) => codes.Add(c);
            get.GetFilesList(Machine());
            Assert.True(insert.Success);
            Assert.Equal(new[] { "/docs/locked.db" }, failed);
            Assert.Empty(codes);
        }

        [Fact]
        public void HashUrlAndDeleteVerification()
        {
            GetHashURL hash = new GetHashURL();
            Send(hash);
            Assert.StartsWith(xsp.Url, hash.DownloadLink);
            if (CoreStaticMembers.oVersioningManager == null)
                CoreStaticMembers.oVersioningManager = new Versioning.DBVersioningManager(CoreStaticMembers.oSettings.DataBasePath, File.Exists(CoreStaticMembers.oSettings.DataBasePath));
            ulong gone = Platform.ComputeHashEx("/gone.txt");
            CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords[gone] = new VersioningInfo();
            List<ulong> missing = null;
            DeleteFix.Verify verify = new DeleteFix.Verify();
            verify.eventVerifyComplete += (c, items) => { codes.Add(c); missing = items; };
            verify.OnlineHandlerErrorEvent += (c, x) => codes.Add(c);
            verify.GetFilesList(Machine(), true);
            verify.GetFilesList(Machine(), false);
            verify.VerifyDone();
            DeleteFix.ConfirmVerify confirm = new DeleteFix.ConfirmVerify();
            confirm.CMFComplete += c => codes.Add(c);
            Send(confirm);
            Assert.Equal(new[] { DalvoniaErrorCodes.Success, DalvoniaErrorCodes.Success }, codes.ToArray());
            Assert.Contains(gone, missing);
        }

        [Fact]
        public void ServerAndNetworkErrorsReachTheHandlersErrorEvent()
        {
            MachineInfo m = Machine();
            m.AccountPassWord = "wrong";
            Send(new ActivateSQLMachine(), m);
            m = Machine();
            m.MachineGUID = "0000";
            Send(new ResetHashFlag(), m);
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            s._Configurations.OnlineServiceURL = "https://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/";
            closed.Stop();
            Send(new ListActiveUsers());
            Assert.Equal(new[] { DalvoniaErrorCodes.ACTIVATION_ERR_WRONG_USER_OR_PASS, DalvoniaErrorCodes.MachineNotFound, DalvoniaErrorCodes.NetWorkError }, codes.ToArray());
        }

        [Fact]
        public void DedupTakesAFileTheServerHoldsAndAsksForANewOne()
        {
            string docs = Home.MakeDir("dedup"), a = Path.Combine(docs, "a.txt"), copy = Path.Combine(docs, "copy.txt"), other = Path.Combine(docs, "other.txt");
            foreach (string f in new[] { a, copy, other })
                File.WriteAllText(f, f == other ? "other" : "same");
            Queue(s._DalvoniaPaths.BackupCacheDirectory, a, "same");
            Send(new Upload());
            uploaded.Clear();
            Queue(CoreStaticMembers.oSettings.DeDupTempFolderPath, copy, "same");
            Queue(CoreStaticMembers.oSettings.DeDupTempFolderPath, other, "other");
            Send(new GlobalDeDup());
            Assert.Equal(new[] { copy }, uploaded.Select(f => Encoding.UTF8.GetString(Convert.FromBase64String(f.sFileName))));
            Assert.NotEqual(DalvoniaErrorCodes.Success, Assert.Single(codes));
        }
    }
}
