// Stands in for the backup ("XSP") server that Timeline.Online.XSPManager and the online handlers talk to.
// The account and machine actions of XSPManager.GeneralSOAPFunction: the body is the handler's
// <Root><Settings><Action>…</Action>…</Settings></Root> (without AccountEmail/AccountPassWord), the answer
// an XML body that reaches the handlers as /OnlineApi/Response/Message/…
// Activation codes and deployment/account tokens are licence checks: they are refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace XspServer
{
    static class Meta
    {
        static readonly string[] WithoutMachine = { "Activate", "SignupAndActivate", "ListMachines", "GetUserMachinesInfo", "ListActiveAccountUsers",
            "UpdateUsersStatus", "ChangeEmail", "ResendAuthenticationEmail", "GetPolicy" };

        public static Reply Handle(Request r)
        {
            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(r.BodyText);
            }
            catch (XmlException e)
            {
                return new Reply(Codes.InvalidFunctionParameter, e.Message);
            }
            Func<string, string> field = name =>
            {
                XmlNodeList nodes = doc.GetElementsByTagName(name);
                return nodes.Count > 0 ? nodes[0].InnerText.Trim() : null;
            };

            if (field("AccountToken") != null)
                return new Reply(Codes.AccessDenied, "Account and deployment tokens are not accepted");
            switch (r.Action)
            {
                case "SignupAndActivateByToken":
                case "ListMachinesWithToken":
                case "GetServerURLByAccountToken":
                    return new Reply(Codes.AccessDenied, "Account and deployment tokens are not accepted");
                case "GetServerURLByIPAddress":
                    return ServerUrl();
                case "GetUserServerURL":
                    return Program.Store.Password(r.Header("Email")) == null ? new Reply(Codes.ObjectInexistant, "Unknown user") : ServerUrl();
                case "SignupAndActivate":
                    return Signup(field, doc);
            }

            Reply refusal;
            Account account = Program.Authenticate(r, Family.General, out refusal);
            if (account == null)
                return refusal;
            XmlElement machine = account.Machine(field("SourceMachinGUID")) ?? account.Machine(r.Header("MachineGUID") ?? field("GUID"));
            if (machine == null && !WithoutMachine.Contains(r.Action))
                return new Reply(Codes.MachineNotFound, "Unknown machine");

            Reply reply = Run(r, doc, field, account, machine);
            account.Save();
            return reply;
        }

        static Reply Run(Request r, XmlDocument doc, Func<string, string> field, Account account, XmlElement machine)
        {
            string now = DateTime.UtcNow.ToFileTimeUtc().ToString();
            switch (r.Action)
            {
                case "ListMachines":
                case "GetUserMachinesInfo":
                    return new Reply(Codes.Success).Text(Machines(account));
                case "Activate":
                    if (field("ActivationCode") != null)
                        return new Reply(Codes.AccessDenied, "Activation codes are not accepted");
                    return Activate(account, field, doc);
                case "ActivateSQLMachine":
                    {
                        XmlElement sql = account.AddMachine(Guid.NewGuid().ToString().ToUpperInvariant());
                        sql.SetAttribute("ComputerName", field("MachineName") ?? "");
                        sql.SetAttribute("ParentGUID", machine.GetAttribute("GUID"));
                        sql.SetAttribute("WinVersion", field("WinVersion") ?? "");
                        sql.SetAttribute("BuildNumber", field("BuildNumber") ?? "");
                        sql.SetAttribute("MachineType", "5");   // MachineInfo.MachineType.SQL
                        return new Reply(Codes.Success).With("MachineGUID", sql.GetAttribute("GUID"));
                    }
                case "ArchiveMachine":
                    machine.SetAttribute("Status", "2");
                    return new Reply(Codes.Success);
                case "IsMachineAlive":
                    machine.SetAttribute("LastActivityDate", now);
                    return new Reply(Codes.Success).Space(account, machine);
                case "UpdateBackupDate":
                    machine.SetAttribute("BackupDate", now);
                    return new Reply(Codes.Success);
                case "GetUserFlags":
                    {
                        long flags = Files.Long(machine, "Flags");
                        return new Reply(Codes.Success).Space(account, machine).With("Flags", flags).With("IsPasscodeRemoved", (flags & 16777216) != 0 ? "True" : "False");
                    }
                case "UpdateMachineFlags":
                    {
                        long flag = long.Parse(field("FlagNumber"));
                        bool set = string.Equals(field("IsSet"), "True", StringComparison.OrdinalIgnoreCase);
                        return SetFlags(machine, set ? flag : 0, set ? 0 : flag);
                    }
                case "ResetLogsFlags":
                    return SetFlags(machine, 0, 65536);         // MachineInfo.FlagsNumbers.SendLogsForceBackup
                case "ResetHashDeletedFlag":
                    return SetFlags(machine, 0, 128);           // MachineInfo.FlagsNumbers.IsHasDeleted
                case "SetMachineEncryption":
                    // The key's hash (Settings.GetSHA) is what the restore window checks a typed key against.
                    machine.SetAttribute("EncPass", Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(field("EncryptionPassword") ?? ""))));
                    return SetFlags(machine, 2, 0);             // MachineInfo.FlagsNumbers.IsCustomEncryption
                case "RegisterStorageDevice":
                    AddDevices(account, machine, doc);
                    return new Reply(Codes.Success);
                case "InsertDeploymentError":
                    return Record(account, machine, "DeploymentError", "Code", r.Header("ErrorCode"), "Message", r.Header("ErrorMessage"), "Date", now);
                case "InsertAudit":
                    return Record(account, machine, "Audit", "ActionType", field("ActionType"), "FileName", field("FileName"), "SQLType", field("SQLType"), "Date", now);
                case "SetADP":
                    account.Root.SetAttribute("DeploymentPassword", field("DeploymentPassword") ?? "");
                    return new Reply(Codes.Success);
                case "FinishListingFiles":
                    machine.SetAttribute("ListingFinished", now);
                    return new Reply(Codes.Success);
                // The items the machine is asked to take out of its backup: its <Marked Path="" Type="0 file|1 folder"/>
                // elements (put in account.xml by whoever marks them), paged; the confirmation drops them.
                case "ListMarkedFiles":
                    return Page(machine.SelectNodes("Marked").Cast<XmlElement>().ToList(), field,
                        m => "<File Path=\"" + Escape(m.GetAttribute("Path")) + "\" Type=\"" + Escape(m.GetAttribute("Type")) + "\" />");
                case "ConfirmMarkedFiles":
                    foreach (XmlElement marked in machine.SelectNodes("Marked").Cast<XmlElement>().ToList())
                        machine.RemoveChild(marked);
                    return new Reply(Codes.Success);
                case "ChangeEmail":
                    {
                        string newEmail = r.Header("NewEmail") ?? field("NewEmail");
                        if (string.IsNullOrEmpty(newEmail) || Program.Store.Password(newEmail) != null)
                            return new Reply(Codes.InvalidFunctionParameter, "The new email is empty or taken");
                        Program.Store.ChangeEmail(account, newEmail);
                        return new Reply(Codes.Success);
                    }
                case "ResendAuthenticationEmail":
                    return new Reply(Codes.Success, "The account is confirmed");
                case "ListActiveAccountUsers":
                    return new Reply(Codes.Success).Text("<Users><User Email=\"" + Escape(account.Email) + "\" /></Users>");
                case "UpdateUsersStatus":
                    foreach (XmlElement user in doc.GetElementsByTagName("User"))
                        if (Program.Store.Password(user.GetAttribute("Email")) == null)
                            return new Reply(Codes.ObjectInexistant, "Unknown user " + user.GetAttribute("Email"));
                    return new Reply(Codes.Success);
                case "GetCSV":
                    return new Reply(Codes.Success).Text("<DownloadLink CSVPath=\"" + Escape(Program.Prefix + "csv/" + Path.GetFileName(account.Folder) + "/" + machine.GetAttribute("GUID")) + "\" />");
                case "GetPolicy":
                    {
                        string policy = Path.Combine(account.Folder, "policy.xml");
                        return File.Exists(policy) ? new Reply(Codes.Success).Text(File.ReadAllText(policy)) : new Reply(Codes.ObjectInexistant, "No policy");
                    }
                case "GetDeletedFiles":
                    return new Reply(Codes.Success).Text("<Files>" + string.Concat(Files.Latest(machine).Where(f => (Files.Flags(f) & Files.WebDeleted) != 0)
                        .Select(f => "<File Path=\"" + Escape(f.GetAttribute("Path")) + "\" />")) + "</Files>");
                case "InsertFailedBackedUpFiles":
                case "UpdateFailedBackedUpFiles":
                    foreach (XmlElement item in doc.SelectNodes("//ArrayOfGSFile/Files"))
                    {
                        string path = item["FilePath"].InnerText.Trim();
                        XmlElement failed = machine.SelectNodes("Failed").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Path") == path);
                        if (failed == null)
                            failed = (XmlElement)machine.AppendChild(account.Doc.CreateElement("Failed"));
                        failed.SetAttribute("Path", path);
                        failed.SetAttribute("Reason", item["Reason"] != null ? item["Reason"].InnerText.Trim() : "0");
                        failed.SetAttribute("Status", item["Status"] != null ? item["Status"].InnerText.Trim() : "0");
                    }
                    return new Reply(Codes.Success);
                case "GetFailedBackedUpFiles":
                    {
                        List<XmlElement> all = machine.SelectNodes("Failed").Cast<XmlElement>().ToList();
                        int start = (int)Number(field("Index")), limit = (int)Math.Max(1, Number(field("Limit")));
                        bool more = start + limit < all.Count;
                        return new Reply(Codes.Success).Text("<FailedBackedupFiles IsThereMore=\"" + more + "\" NextMarker=\"" + Math.Min(all.Count, start + limit) + "\">"
                            + string.Concat(all.Skip(start).Take(limit).Select(e => "<File Path=\"" + Escape(e.GetAttribute("Path")) + "\" Reason=\"" + e.GetAttribute("Reason") + "\" Status=\"" + e.GetAttribute("Status") + "\" />"))
                            + "</FailedBackedupFiles>");
                    }
                case "ListFiles":
                    return ListFiles(machine, field);
                case "ListAllFiles":
                    {
                        bool cold = string.Equals(field("IsColdStorage"), "True", StringComparison.OrdinalIgnoreCase);
                        List<XmlElement> files = Visible(machine, cold).Where(f => (Files.Flags(f) & Files.Deleted) == 0).ToList();
                        return Page(files, field, f => "<File Path=\"" + Escape(f.GetAttribute("Path")) + "\" O_Size=\"" + f.GetAttribute("O_Size") + "\" M_date=\"" + f.GetAttribute("M_Date") + "\" />");
                    }
                case "Download":
                case "DownloadRange":
                case "DownloadMultipleCold":
                case "DownloadMultipleColdRange":
                    return Download(r, doc, field, account, machine);
                case "StartRestoreCold":
                    {
                        XmlElement job = Job(machine, field("JobID"));
                        if (job == null)
                            return new Reply(Codes.ObjectInexistant, "Unknown job");
                        HashSet<string> skip = new HashSet<string>((field("Skip") ?? "").Split('|'));
                        job.SetAttribute("Files", string.Join("|", job.GetAttribute("Files").Split('|').Where(id => !skip.Contains(id))));
                        job.SetAttribute("Started", now);
                        return new Reply(Codes.Success);
                    }
                case "ListCompletedCold":
                    return ListCompletedCold(account, machine, field);
                case "ListFileVersions":
                    {
                        string path = PathKey.Norm(field("Path"));
                        bool cold = string.Equals(field("IsForColdStorage"), "True", StringComparison.OrdinalIgnoreCase);
                        return new Reply(Codes.Success).Text("<Versions>" + string.Concat(Files.All(machine).Where(f => f.GetAttribute("Path") == path && f.GetAttribute("Thumb") == "" && ((Files.Flags(f) & Files.ColdStorage) != 0) == cold)
                            .Select(f => "<Version V=\"" + f.GetAttribute("V") + "\" Size=\"" + f.GetAttribute("O_Size") + "\" M_Date=\"" + f.GetAttribute("M_Date") + "\" B_Date=\"" + f.GetAttribute("B_Date") + "\" />")) + "</Versions>");
                    }
                case "ReportJobStatus":
                    return Record(account, machine, "JobStatus", "ReportType", field("ReportType"), "ReportDate", field("ReportDate"), "JobRunCount", field("JobRunCount"), "JobRunSize", field("JobRunSize"));
                case "AbortJob":
                    {
                        XmlElement job = Job(machine, field("JobID"));
                        if (job != null)
                            machine.RemoveChild(job);
                        return new Reply(Codes.Success);
                    }
            }
            return new Reply(Codes.UnExpectedError, "Action not served: " + r.Action);
        }

        static long Number(string s)
        {
            long v;
            return long.TryParse(s, out v) ? v : 0;
        }

        static string Escape(string s)
        {
            return System.Security.SecurityElement.Escape(s ?? "");
        }

        static Reply ServerUrl()
        {
            return new Reply(Codes.Success).Text("<Region><ServerURL>" + Escape(Program.Prefix) + "</ServerURL><SourcID>0</SourcID></Region>");
        }

        static Reply SetFlags(XmlElement machine, long set, long clear)
        {
            machine.SetAttribute("Flags", ((Files.Long(machine, "Flags") | set) & ~clear).ToString());
            return new Reply(Codes.Success);
        }

        static Reply Record(Account account, XmlElement machine, string name, params string[] attributes)
        {
            XmlElement e = account.Doc.CreateElement(name);
            for (int i = 0; i + 1 < attributes.Length; i += 2)
                e.SetAttribute(attributes[i], attributes[i + 1] ?? "");
            machine.AppendChild(e);
            return new Reply(Codes.Success);
        }

        // Keeps the request's <ArrayOfStorageDevices><StorageDevice><SerialNumber/><VolumeInfo/> on the machine.
        static void AddDevices(Account account, XmlElement machine, XmlDocument request)
        {
            foreach (XmlElement device in request.GetElementsByTagName("StorageDevice").Cast<XmlElement>().ToList())
            {
                string serial = device["SerialNumber"] != null ? device["SerialNumber"].InnerText : "";
                if (!machine.SelectNodes("StorageDevice").Cast<XmlElement>().Any(d => d["SerialNumber"] != null && d["SerialNumber"].InnerText == serial))
                    machine.AppendChild(account.Doc.ImportNode(device, true));
            }
        }

        static string Machines(Account account)
        {
            List<XmlElement> machines = account.Root.SelectNodes("Machine").Cast<XmlElement>().ToList();
            var xml = new StringBuilder("<Machines>");
            xml.Append("<Account PlanType=\"" + Attr(account.Root, "PlanType", "0") + "\" AccountColdCapacity=\"" + Attr(account.Root, "ColdCapacity", "0")
                + "\" UsedComputers=\"" + machines.Count(m => m.GetAttribute("Status") == "0") + "\" ComputersCapacity=\"" + Attr(account.Root, "ComputersCapacity", "-1") + "\" />");
            foreach (XmlElement m in machines)
            {
                xml.Append("<Machine GUID=\"" + Escape(m.GetAttribute("GUID")) + "\" Status=\"" + m.GetAttribute("Status") + "\" ComputerName=\"" + Escape(m.GetAttribute("ComputerName"))
                    + "\" UsedSpace=\"" + account.UsedSpace(m, false) + "\" ColdUsedSpace=\"" + account.UsedSpace(m, true) + "\" LastActivityDate=\"" + m.GetAttribute("LastActivityDate") + "\"");
                foreach (string name in new[] { "Flags", "MachineType", "EncPass" })
                    if (m.HasAttribute(name))
                        xml.Append(" " + name + "=\"" + Escape(m.GetAttribute(name)) + "\"");
                if (m.GetAttribute("DataBlob").Length > 0)
                    xml.Append(" DataURL=\"" + Escape(Program.Prefix + "blob/" + Path.GetFileName(account.Folder) + "/" + m.GetAttribute("DataBlob")) + "\" MachineKey=\"" + Escape(m.GetAttribute("MachineKey")) + "\"");
                xml.Append(" />");
            }
            return xml.Append("</Machines>").ToString();
        }

        // The account's plan values, kept in account.xml (written with these defaults, editable).
        static string Attr(XmlElement e, string name, string fallback)
        {
            if (!e.HasAttribute(name))
                e.SetAttribute(name, fallback);
            return e.GetAttribute(name);
        }

        static Reply Signup(Func<string, string> field, XmlDocument request)
        {
            string email = field("Email") ?? field("AccountEmail"), password = field("Password") ?? field("AccountPassWord");
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                return new Reply(Codes.InvalidFunctionParameter, "Email and Password are required");
            string known = Program.Store.Password(email);
            if (known != null && known != password)
                return new Reply(Codes.ACTIVATION_ERR_WRONG_USER_OR_PASS, "The account exists");
            if (known == null)
                Program.Store.AddAccount(email, password);
            Account account = Program.Store.Load(email);
            Reply reply = Activate(account, field, request);
            account.Save();
            return reply;
        }

        static Reply Activate(Account account, Func<string, string> field, XmlDocument request)
        {
            string guid = field("GUID");
            XmlElement machine = null;
            if (!string.IsNullOrEmpty(guid))
            {
                machine = account.Machine(guid) ?? account.AddMachine(guid);
                machine.SetAttribute("Status", "0");
                machine.SetAttribute("LastActivityDate", DateTime.UtcNow.ToFileTimeUtc().ToString());
                foreach (string name in new[] { "ComputerName", "WinVersion", "BuildNumber", "IsServer", "SystemAccount" })
                    if (field(name) != null)
                        machine.SetAttribute(name, field(name));
                AddDevices(account, machine, request);
            }

            string capacity = Attr(account.Root, "Capacity", "-1"), cold = Attr(account.Root, "ColdCapacity", "0");
            var xml = new StringBuilder("<root>");
            xml.Append("<User><UsedSpace>" + account.UsedSpace(null, false) + "</UsedSpace><Capacity>" + capacity + "</Capacity><ColdUsedSpace>" + account.UsedSpace(null, true)
                + "</ColdUsedSpace><ColdCapacity>" + cold + "</ColdCapacity><IsAdmin>True</IsAdmin><UserID>" + account.Root.GetAttribute("UserID") + "</UserID></User>");
            xml.Append("<Plan><SubFreq>" + Attr(account.Root, "SubFreq", "1") + "</SubFreq><Type>" + Attr(account.Root, "PlanType", "0") + "</Type><MaximumFileSize>-1</MaximumFileSize><Capacity>"
                + capacity + "</Capacity><ColdCapacity>" + cold + "</ColdCapacity></Plan>");
            xml.Append("<Account><UsedSpace>" + account.UsedSpace(null, false) + "</UsedSpace><ColdUsedSpace>" + account.UsedSpace(null, true) + "</ColdUsedSpace><AccountFlags>"
                + Attr(account.Root, "AccountFlags", "0") + "</AccountFlags></Account>");
            if (machine != null)
            {
                xml.Append("<Machines><Machine><UsedSpace>" + account.UsedSpace(machine, false) + "</UsedSpace><ColdUsedSpace>" + account.UsedSpace(machine, true)
                    + "</ColdUsedSpace><Capacity>" + capacity + "</Capacity><ColdCapacity>" + cold + "</ColdCapacity><StorageDevices>");
                foreach (XmlElement device in machine.SelectNodes("StorageDevice"))
                    xml.Append(device.OuterXml);
                xml.Append("</StorageDevices>");
                string policy = Path.Combine(account.Folder, "policy.xml");
                if (File.Exists(policy))
                {
                    var doc = new XmlDocument();
                    doc.Load(policy);
                    xml.Append(doc.DocumentElement.OuterXml);
                }
                xml.Append("</Machine></Machines>");
            }
            return new Reply(Codes.Success).With("SubErrorCode", "0").Text(xml.Append("</root>").ToString());
        }

        // Newest version of each stored file, without thumbnails and, for cold or hot lists, the other kind.
        static IEnumerable<XmlElement> Visible(XmlElement machine, bool cold)
        {
            return Files.Latest(machine).Where(f => f.GetAttribute("Thumb") == "" && ((Files.Flags(f) & Files.ColdStorage) != 0) == cold);
        }

        static Reply Page(List<XmlElement> items, Func<string, string> field, Func<XmlElement, string> format)
        {
            long limit = Math.Max(1, Number(field("Limit"))), start = Number(field("Index")) * limit;
            bool more = start + limit < items.Count;
            return new Reply(Codes.Success).Text("<Files IsThereMore=\"" + more + "\">" + string.Concat(items.Skip((int)start).Take((int)limit).Select(format)) + "</Files>");
        }

        // One level of the tree under Path: files (newest version) and folders, with paths relative to Path.
        static Reply ListFiles(XmlElement machine, Func<string, string> field)
        {
            string folder = PathKey.Norm(field("Path")).TrimEnd('/');
            bool cold = string.Equals(field("IsForColdStorage"), "True", StringComparison.OrdinalIgnoreCase);
            // The cold files are listed under the root folder "Cold Storage" (or "Storage") that the hot root shows.
            if (cold)
                folder = System.Text.RegularExpressions.Regex.Replace(folder, "^(Cold Storage|Storage)(/|$)", "");
            var entries = new SortedDictionary<string, XmlElement>(StringComparer.Ordinal);
            var folders = new Dictionary<string, ulong>();
            if (!cold && folder.Length == 0 && Visible(machine, true).Any())
            {
                entries["Cold Storage"] = null;
                folders["Cold Storage"] = Files.Folder | Files.ColdStorage;
            }
            IEnumerable<XmlElement> records = Visible(machine, cold).Concat(machine.SelectNodes("Folder").Cast<XmlElement>());
            foreach (XmlElement f in records)
            {
                string path = f.GetAttribute("Path");
                string rest = folder.Length == 0 ? path.TrimStart('/') : (Files.Under(path, folder) ? path.Substring(folder.Length + 1) : null);
                if (string.IsNullOrEmpty(rest))
                    continue;
                int slash = rest.IndexOf('/');
                if (slash >= 0 || f.Name == "Folder")
                {
                    string name = slash >= 0 ? rest.Substring(0, slash) : rest;
                    ulong flags;
                    folders.TryGetValue(name, out flags);
                    folders[name] = flags | Files.Folder | (slash < 0 ? Files.Flags(f) : 0);
                    entries[name] = null;
                }
                else
                {
                    entries[rest] = f;
                }
            }
            List<string> names = entries.Keys.ToList();
            long limit = Math.Max(1, Number(field("Limit"))), start = Number(field("Index")) * limit;
            var xml = new StringBuilder("<Files IsThereMore=\"" + (start + limit < names.Count) + "\">");
            foreach (string name in names.Skip((int)start).Take((int)limit))
            {
                XmlElement f = entries[name];
                if (f == null)
                    xml.Append("<File Path=\"" + Escape(name) + "\" Size=\"0\" M_Date=\"0\" Flag=\"" + folders[name] + "\" />");
                else
                    xml.Append("<File Path=\"" + Escape(name) + "\" Size=\"" + f.GetAttribute("O_Size") + "\" M_Date=\"" + f.GetAttribute("M_Date") + "\" Flag=\"" + f.GetAttribute("Flag") + "\" />");
            }
            return new Reply(Codes.Success).Text(xml.Append("</Files>").ToString());
        }

        // The restore lists: <Files IsHash="1"><File>hash</File>… names files (and, with IsFolder, folders:
        // everything under them) by the client's path hash; 0 names the cold root. Files named directly
        // come on page 0, the folders' contents are paged by Index/Limit. V_Number picks a version, the
        // DATE_* range the newest version in it (DATE_OPTION 0: backup date, 1: modification date).
        static Reply Download(Request r, XmlDocument doc, Func<string, string> field, Account account, XmlElement machine)
        {
            bool cold = r.Action.Contains("Cold");
            bool folder = string.Equals(field("IsFolder"), "True", StringComparison.OrdinalIgnoreCase);
            long version = Number(field("V_Number"));
            long from = Number(field("DATE_FROM")), to = Number(field("DATE_TO"));
            string dateField = field("DATE_OPTION") == "1" ? "M_Date" : "B_Date";

            List<XmlElement> versions = Files.All(machine).Where(f => f.GetAttribute("Thumb") == "" && ((Files.Flags(f) & Files.ColdStorage) != 0) == cold).ToList();
            if (r.Action.EndsWith("Range"))
                versions = versions.Where(f => (from == 0 || Files.Long(f, dateField) >= from) && (to == 0 || Files.Long(f, dateField) <= to)).ToList();
            List<XmlElement> newest = versions.GroupBy(f => f.GetAttribute("Path")).Select(g => g.OrderBy(f => Files.Long(f, "V")).Last()).ToList();
            // A block-level delta (flag 64 without 1024) comes with the newest block source of its path, the base it patches.
            newest.AddRange(newest.Where(f => (Files.Flags(f) & 1088) == 64).Select(f => versions.Where(v => v.GetAttribute("Path") == f.GetAttribute("Path") && (Files.Flags(v) & 1024) != 0)
                .OrderBy(v => Files.Long(v, "V")).LastOrDefault()).Where(v => v != null).ToList());
            List<string> folderPaths = newest.SelectMany(f => Parents(f.GetAttribute("Path"))).Distinct().ToList();

            var direct = new List<XmlElement>();
            var underFolders = new List<XmlElement>();
            foreach (XmlElement node in doc.SelectNodes("//Files/File"))
            {
                ulong hash;
                if (!ulong.TryParse(node.InnerText.Trim(), out hash))
                    continue;
                if (hash == 0 && cold)
                {
                    underFolders.AddRange(newest);
                    continue;
                }
                string path = newest.Select(f => f.GetAttribute("Path")).FirstOrDefault(p => PathKey.Matches(p, hash));
                if (path != null)
                {
                    XmlElement pick = version > 0 ? versions.FirstOrDefault(f => f.GetAttribute("Path") == path && Files.Long(f, "V") == version) : null;
                    direct.AddRange(pick != null ? new List<XmlElement> { pick } : newest.Where(f => f.GetAttribute("Path") == path).ToList());
                    continue;
                }
                string dir = folder ? folderPaths.FirstOrDefault(p => PathKey.Matches(p, hash)) : null;
                if (dir != null)
                    underFolders.AddRange(newest.Where(f => Files.Under(f.GetAttribute("Path"), dir)));
            }
            underFolders = underFolders.Distinct().Except(direct).ToList();
            long limit = Math.Max(1, Number(field("Limit"))), index = Number(field("Index"));
            List<XmlElement> page = (index == 0 ? direct : new List<XmlElement>()).Concat(underFolders.Skip((int)(index * limit)).Take((int)limit)).ToList();
            bool more = (index + 1) * limit < underFolders.Count;

            var reply = new Reply(Codes.Success);
            if (r.Header("MarkerID") != null)
                reply.With("MarkerID", r.Header("MarkerID"));
            if (cold)
            {
                XmlElement job = Job(machine, field("JobID"));
                if (job == null)
                {
                    // A new job is refused while an earlier one has files not delivered, unless the client cancels those (ForceResetCSJobs).
                    List<XmlElement> pending = machine.SelectNodes("Job").Cast<XmlElement>().Where(j => j.GetAttribute("Files").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                        .Except(j.GetAttribute("Delivered").Split('|')).Any()).ToList();
                    if (pending.Count > 0 && !string.Equals(field("ForceResetCSJobs"), "True", StringComparison.OrdinalIgnoreCase))
                        return new Reply(Codes.ColdJobsPending, "Earlier cold storage restores of this machine have not ended");
                    pending.ForEach(j => machine.RemoveChild(j));
                    job = (XmlElement)machine.AppendChild(account.Doc.CreateElement("Job"));
                    job.SetAttribute("ID", account.NextID().ToString());
                    job.SetAttribute("Files", "");
                    job.SetAttribute("Delivered", "");
                }
                HashSet<string> skip = new HashSet<string>((field("Skip") ?? "").Split('|'));
                job.SetAttribute("Files", string.Join("|", job.GetAttribute("Files").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Concat(page.Select(f => f.GetAttribute("ID"))).Where(id => !skip.Contains(id)).Distinct()));
                reply.With("JobID", job.GetAttribute("ID"));
            }
            return reply.Text("<Files IsThereMore=\"" + more + "\">" + string.Concat(page.Select(f => FileNode(account, f, !cold))) + "</Files>");
        }

        static IEnumerable<string> Parents(string path)
        {
            for (int i = path.LastIndexOf('/'); i > 0; i = path.LastIndexOf('/', i - 1))
                yield return path.Substring(0, i);
        }

        static string FileNode(Account account, XmlElement f, bool withUrl)
        {
            return "<File ID=\"" + f.GetAttribute("ID") + "\" Path=\"" + Escape(f.GetAttribute("Path")) + "\" Flag=\"" + f.GetAttribute("Flag") + "\" URL=\""
                + (withUrl ? Escape(Url(account, f)) : "") + "\" M_date=\"" + f.GetAttribute("M_Date") + "\" B_date=\"" + f.GetAttribute("B_Date") + "\" Att=\"" + f.GetAttribute("Att")
                + "\" C_Size=\"" + f.GetAttribute("C_Size") + "\" O_Size=\"" + f.GetAttribute("O_Size") + "\" />";
        }

        static string Url(Account account, XmlElement f)
        {
            return Program.Prefix + "blob/" + Path.GetFileName(account.Folder) + "/" + f.GetAttribute("Blob");
        }

        static XmlElement Job(XmlElement machine, string id)
        {
            return string.IsNullOrEmpty(id) ? null : machine.SelectNodes("Job").Cast<XmlElement>().FirstOrDefault(j => j.GetAttribute("ID") == id);
        }

        // The files of a cold restore job not delivered yet: stored bytes are ready at once (Status 1, with URL).
        static Reply ListCompletedCold(Account account, XmlElement machine, Func<string, string> field)
        {
            XmlElement job = Job(machine, field("JobID"));
            if (job == null)
                return new Reply(Codes.ObjectInexistant, "Unknown job");
            var delivered = new HashSet<string>(job.GetAttribute("Delivered").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            delivered.UnionWith((field("FileIDs") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            var xml = new StringBuilder("<Files IsThereMore=\"False\">");
            // Each ready file is listed once: the client keeps what it was given in its restore DB.
            foreach (string id in job.GetAttribute("Files").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Where(id => delivered.Add(id)).ToList())
            {
                XmlElement f = Files.All(machine).FirstOrDefault(e => e.GetAttribute("ID") == id);
                if (f != null)
                    xml.Append("<File ID=\"" + id + "\" Path=\"" + Escape(f.GetAttribute("Path")) + "\" Flag=\"" + f.GetAttribute("Flag") + "\" Status=\"1\" URL=\"" + Escape(Url(account, f)) + "\" Start=\"\" End=\"\" />");
            }
            job.SetAttribute("Delivered", string.Join("|", delivered));
            return new Reply(Codes.Success).Text(xml.Append("</Files>").ToString());
        }

        // GET csv/<account>/<machine GUID>: Path,FileHash,Size of the machine's newest files (GetCSV's link).
        public static byte[] Csv(string accountFolder, string guid)
        {
            string file = Path.Combine(Program.Store.Root, accountFolder, "account.xml");
            if (accountFolder.Contains("..") || !File.Exists(file))
                return null;
            var account = new Account { Folder = Path.GetDirectoryName(file), Doc = new XmlDocument() };
            account.Doc.Load(file);
            XmlElement machine = account.Machine(guid);
            if (machine == null)
                return null;
            var csv = new StringBuilder("Path,FileHash,Size\n");
            foreach (XmlElement f in Files.Latest(machine).Where(f => f.GetAttribute("Thumb") == ""))
                csv.Append("\"" + f.GetAttribute("Path").Replace("\"", "\"\"") + "\"," + f.GetAttribute("Hash") + "," + f.GetAttribute("O_Size") + "\n");
            return Encoding.UTF8.GetBytes(csv.ToString());
        }
    }
}
