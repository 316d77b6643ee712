// Stands in for the backup ("XSP") server that Timeline.Online.XSPManager and the online handlers talk to.
// What it keeps, in the data folder:
//   accounts.txt            one account a line: "email password" (a test or a person writes it)
//   <account>/account.xml   the account's machines, the versions of their files, folders, jobs, lists
//   <account>/blobs/<id>    the bytes of each stored file (as uploaded: compressed/encrypted by the client)
//   <account>/parts/        uploads in progress
//   <account>/policy.xml    a policy for the account's machines, when someone puts one there
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace XspServer
{
    class Account
    {
        public string Email;
        public string Folder;
        public XmlDocument Doc;

        public XmlElement Root { get { return Doc.DocumentElement; } }

        public XmlElement Machine(string guid)
        {
            if (string.IsNullOrEmpty(guid))
                return null;
            return Root.SelectNodes("Machine").Cast<XmlElement>().FirstOrDefault(m => string.Equals(m.GetAttribute("GUID"), guid, StringComparison.OrdinalIgnoreCase));
        }

        public XmlElement AddMachine(string guid)
        {
            XmlElement m = Doc.CreateElement("Machine");
            m.SetAttribute("GUID", guid);
            m.SetAttribute("Status", "0");
            m.SetAttribute("Flags", "0");
            m.SetAttribute("LastActivityDate", DateTime.UtcNow.ToFileTimeUtc().ToString());
            Root.AppendChild(m);
            return m;
        }

        public long NextID()
        {
            long id = long.Parse(Root.GetAttribute("NextID")) + 1;
            Root.SetAttribute("NextID", id.ToString());
            return id;
        }

        public string BlobPath(string blob)
        {
            return Path.Combine(Folder, "blobs", blob);
        }

        // A new, unguessable blob name: it is also the file's download URL.
        public string NewBlob()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "blobs"));
            return Guid.NewGuid().ToString("N");
        }

        public string PartPath(string name)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "parts"));
            byte[] h = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(name));
            return Path.Combine(Folder, "parts", BitConverter.ToString(h).Replace("-", "") + ".part");
        }

        // Written whole and then swapped in, so that a reader never sees half a file.
        public void Save()
        {
            string file = Path.Combine(Folder, "account.xml");
            Doc.Save(file + ".new");
            if (File.Exists(file))
                File.Replace(file + ".new", file, null);
            else
                File.Move(file + ".new", file);
        }

        // Bytes stored for one machine (or all, machine null), hot or cold.
        public long UsedSpace(XmlElement machine, bool cold)
        {
            IEnumerable<XmlElement> files = (machine == null ? Root.SelectNodes("Machine/File") : machine.SelectNodes("File")).Cast<XmlElement>();
            return files.Where(f => ((Files.Flags(f) & Files.ColdStorage) != 0) == cold).Sum(f => Files.Long(f, "C_Size"));
        }
    }

    class Store
    {
        public readonly string Root;
        public readonly object Lock = new object();

        public Store(string root)
        {
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Root);
        }

        string AccountsFile { get { return Path.Combine(Root, "accounts.txt"); } }

        // email -> password, read again on each request so that accounts added while running count.
        Dictionary<string, string> Accounts()
        {
            var accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(AccountsFile))
                return accounts;
            foreach (string raw in File.ReadAllLines(AccountsFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                int sep = line.IndexOfAny(new[] { ' ', '\t' });
                if (sep > 0)
                    accounts[line.Substring(0, sep)] = line.Substring(sep + 1).Trim();
            }
            return accounts;
        }

        public string Password(string email)
        {
            string password;
            return email != null && Accounts().TryGetValue(email, out password) ? password : null;
        }

        public void AddAccount(string email, string password)
        {
            File.AppendAllText(AccountsFile, email + "\t" + password + Environment.NewLine);
        }

        public void ChangeEmail(Account account, string newEmail)
        {
            string[] lines = File.ReadAllLines(AccountsFile);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                int sep = line.IndexOfAny(new[] { ' ', '\t' });
                if (sep > 0 && string.Equals(line.Substring(0, sep), account.Email, StringComparison.OrdinalIgnoreCase))
                    lines[i] = newEmail + "\t" + line.Substring(sep + 1).Trim();
            }
            File.WriteAllLines(AccountsFile, lines);
            string folder = FolderOf(newEmail);
            Directory.Move(account.Folder, folder);
            account.Email = newEmail;
            account.Folder = folder;
            account.Root.SetAttribute("Email", newEmail);
            account.Save();
        }

        string FolderOf(string email)
        {
            var name = new StringBuilder();
            foreach (char c in email.ToLowerInvariant())
                name.Append(char.IsLetterOrDigit(c) || c == '.' || c == '@' || c == '-' || c == '_' ? c : '_');
            return Path.Combine(Root, name.ToString());
        }

        public Account Load(string email)
        {
            var account = new Account { Email = email, Folder = FolderOf(email), Doc = new XmlDocument() };
            string file = Path.Combine(account.Folder, "account.xml");
            if (File.Exists(file))
            {
                account.Doc.Load(file);
            }
            else
            {
                Directory.CreateDirectory(account.Folder);
                XmlElement root = account.Doc.CreateElement("Account");
                root.SetAttribute("Email", email);
                root.SetAttribute("UserID", (Math.Abs((long)PathKey.Murmur(email.ToLowerInvariant())) % 1000000000).ToString());
                root.SetAttribute("NextID", "0");
                account.Doc.AppendChild(root);
            }
            return account;
        }

        // The account a blob URL names (blob/<account folder>/<blob>), or null.
        public string BlobFile(string accountFolder, string blob)
        {
            if (accountFolder.Contains("..") || blob.Contains("..") || accountFolder.Contains("/") || blob.Contains("/"))
                return null;
            string file = Path.Combine(Root, accountFolder, "blobs", blob);
            return File.Exists(file) ? file : null;
        }
    }

    // The versions of the files of a machine: one <File> element per stored version.
    static class Files
    {
        public const ulong Folder = 1, Deleted = 8, WebDeleted = 32, ColdStorage = 262144;

        public static ulong Flags(XmlElement f)
        {
            ulong v;
            return ulong.TryParse(f.GetAttribute("Flag"), out v) ? v : 0;
        }

        public static long Long(XmlElement e, string name)
        {
            long v;
            return long.TryParse(e.GetAttribute(name), out v) ? v : 0;
        }

        public static IEnumerable<XmlElement> All(XmlElement machine)
        {
            return machine.SelectNodes("File").Cast<XmlElement>();
        }

        // The newest version of each path.
        public static List<XmlElement> Latest(XmlElement machine)
        {
            return All(machine).GroupBy(f => f.GetAttribute("Path")).Select(g => g.OrderBy(f => Long(f, "V")).Last()).ToList();
        }

        public static XmlElement Find(XmlElement machine, string path, string hash)
        {
            List<XmlElement> versions = All(machine).Where(f => f.GetAttribute("Path") == path).OrderBy(f => Long(f, "V")).ToList();
            XmlElement match = versions.LastOrDefault(f => !string.IsNullOrEmpty(hash) && f.GetAttribute("Hash") == hash);
            return match ?? versions.LastOrDefault();
        }

        public static bool Under(string path, string folder)
        {
            return folder.Length == 0 ? true : path.StartsWith(folder.TrimEnd('/') + "/", StringComparison.Ordinal);
        }

        // Records a new version of path whose bytes are in blob.
        public static XmlElement Add(Account account, XmlElement machine, string path, string blob, long storedSize, Func<string, string> field)
        {
            XmlElement f = account.Doc.CreateElement("File");
            f.SetAttribute("ID", account.NextID().ToString());
            f.SetAttribute("Path", path);
            f.SetAttribute("V", (All(machine).Where(x => x.GetAttribute("Path") == path).Select(x => Long(x, "V")).DefaultIfEmpty(0).Max() + 1).ToString());
            f.SetAttribute("Blob", blob);
            f.SetAttribute("C_Size", storedSize.ToString());
            long original = 0;
            long.TryParse(field("fileUnCompressedSize"), out original);
            if (original == 0)
                long.TryParse(field("fileSize"), out original);
            f.SetAttribute("O_Size", (original > 0 ? original : storedSize).ToString());
            f.SetAttribute("Hash", field("FileHash") ?? "");
            f.SetAttribute("Flag", field("FileFlags") ?? "0");
            f.SetAttribute("M_Date", field("ModificationDate") ?? "0");
            f.SetAttribute("C_Date", field("CreationDate") ?? "0");
            f.SetAttribute("Att", field("FileAttributes") ?? "0");
            f.SetAttribute("B_Date", DateTime.UtcNow.ToFileTimeUtc().ToString());
            if (string.Equals(field("IsThumbnail"), "True", StringComparison.OrdinalIgnoreCase))
                f.SetAttribute("Thumb", "1");
            machine.AppendChild(f);
            return f;
        }

        // Drops version records, and their bytes when no other record names them.
        public static void Remove(Account account, IEnumerable<XmlElement> files)
        {
            foreach (XmlElement f in files.ToList())
            {
                f.ParentNode.RemoveChild(f);
                string blob = f.GetAttribute("Blob");
                if (account.Root.SelectNodes("Machine/File[@Blob='" + blob + "'] | Machine[@DataBlob='" + blob + "'] | Machine/Log[@Blob='" + blob + "']").Count == 0)
                    File.Delete(account.BlobPath(blob));
            }
        }
    }
}
