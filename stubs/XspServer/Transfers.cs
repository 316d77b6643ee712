// Stands in for the backup ("XSP") server that Timeline.Online.XSPManager and the online handlers talk to.
// The file transfers of XSPManager: chunked and whole-batch uploads, dedup check, new folders, chunk and
// multi-file downloads, delete/remove/rename; and the plain GETs of download URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace XspServer
{
    static class Transfers
    {
        static readonly string[] ChunkActions = { "PutChunkedFile", "PutData", "SendLogs", "PutCSEFile", "UploadSQLBackupFiles" };
        const ulong Compressed = 2, Encrypted = 4, XCeedCompressed = 17179869184;

        public static bool Handles(string action)
        {
            return ChunkActions.Contains(action) || new[] { "PutFullFiles", "UploadThumbs", "CheckDeDuplication", "AddPendingFiles",
                "NewFolder", "GetChunkOfFile", "DownloadMultipleFile", "Delete", "Remove", "Rename", "GetUserListFiles" }.Contains(action);
        }

        public static Reply Handle(Request r)
        {
            Family family = FamilyOf(r);
            Reply refusal;
            Account account = Program.Authenticate(r, family, out refusal);
            if (account == null)
                return refusal;
            XmlElement machine = account.Machine(r.Header("MachineGUID") ?? r.Header("GUID"));
            if (machine == null || machine.GetAttribute("Status") == "2" || machine.GetAttribute("Status") == "5")
                return new Reply(family.NoMachine, "Unknown machine");
            try
            {
                switch (r.Action)
                {
                    case "PutFullFiles":
                    case "UploadThumbs":
                        return PutFullFiles(r, account, machine);
                    case "CheckDeDuplication":
                    case "AddPendingFiles":
                        return Dedup(r, account, machine);
                    case "NewFolder":
                        return NewFolder(r, account, machine);
                    case "GetChunkOfFile":
                        return GetChunk(r, account, machine);
                    case "DownloadMultipleFile":
                        return GetFiles(r, account, machine);
                    case "Delete":
                    case "Remove":
                    case "Rename":
                        return Change(r, account, machine, family);
                    case "GetUserListFiles":
                        return ListUserFiles(r, machine);
                    default:
                        return PutChunk(r, account, machine, family);
                }
            }
            catch (IOException e)
            {
                return new Reply(family.NotFound, e.Message);
            }
        }

        static Family FamilyOf(Request r)
        {
            switch (r.Action)
            {
                case "PutFullFiles": case "UploadThumbs": return Family.FullFiles;
                case "CheckDeDuplication": case "AddPendingFiles": return Family.Dedup;
                case "NewFolder": case "GetUserListFiles": return Family.Folders;
                case "GetChunkOfFile": return Family.Chunk;
                case "DownloadMultipleFile": case "Delete": return Family.SmallFiles;
                case "Remove": case "Rename": return Family.RemoveRename;
            }
            return Family.Chunks;
        }

        static string FromBase64(string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? ""));
        }

        // One chunk of a file: written at chunkOffset; on the last chunk the file becomes a new version.
        static Reply PutChunk(Request r, Account account, XmlElement machine, Family family)
        {
            string path = PathKey.Norm(FromBase64(r.Header("fileName")));
            string part = account.PartPath(machine.GetAttribute("GUID") + "|" + r.Action + "|" + path);
            long offset = long.Parse(r.Header("chunkOffset") ?? "0");
            bool isLast = string.Equals(r.Header("isLast"), "True", StringComparison.OrdinalIgnoreCase);
            using (var stream = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Position = offset;
                stream.Write(r.Body, 0, r.Body.Length);
                if (isLast)
                    stream.SetLength(offset + r.Body.Length);
            }
            machine.SetAttribute("LastActivityDate", DateTime.UtcNow.ToFileTimeUtc().ToString());
            if (!isLast)
                return new Reply(family.Ok);

            string blob = account.NewBlob();
            File.Move(part, account.BlobPath(blob));
            long size = new FileInfo(account.BlobPath(blob)).Length;
            if (r.Action == "PutData")
            {
                string old = machine.GetAttribute("DataBlob");
                machine.SetAttribute("DataBlob", blob);
                if (!string.IsNullOrEmpty(r.Header("MachineKey")))
                    machine.SetAttribute("MachineKey", r.Header("MachineKey"));
                if (old.Length > 0)
                    File.Delete(account.BlobPath(old));
            }
            else if (r.Action == "SendLogs")
            {
                XmlElement log = account.Doc.CreateElement("Log");
                log.SetAttribute("Name", r.Header("Name") ?? path);
                log.SetAttribute("Blob", blob);
                log.SetAttribute("Date", DateTime.UtcNow.ToFileTimeUtc().ToString());
                machine.AppendChild(log);
            }
            else
            {
                Files.Add(account, machine, path, blob, size, r.Header);
            }
            account.Save();
            return new Reply(family.Ok).Space(account, machine);
        }

        static Func<string, string> Fields(XmlElement e)
        {
            return name =>
            {
                XmlElement child = e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                return child == null ? null : child.InnerText;
            };
        }

        // The body is the <ArrayOfGSFile> list (FilesXMLLength bytes), then each file's bytes at its <offset>.
        static Reply PutFullFiles(Request r, Account account, XmlElement machine)
        {
            int xmlLength = int.Parse(r.Header("FilesXMLLength"));
            var doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(r.Body, 0, xmlLength));
            var result = new StringBuilder("<Files>");
            foreach (XmlElement gs in doc.GetElementsByTagName("GSFile"))
            {
                Func<string, string> field = Fields(gs);
                long offset = long.Parse(field("offset") ?? "0"), size = long.Parse(field("fileSize") ?? "0");
                int code = Codes.Success;
                if (xmlLength + offset + size > r.Body.Length)
                {
                    code = Codes.XSPS_CANT_OPEN_FILE;
                }
                else
                {
                    string blob = account.NewBlob();
                    using (var stream = new FileStream(account.BlobPath(blob), FileMode.CreateNew))
                        stream.Write(r.Body, (int)(xmlLength + offset), (int)size);
                    Files.Add(account, machine, PathKey.Norm(FromBase64(field("fileDestination"))), blob, size, field);
                }
                result.Append("<File>" + code + "</File>");
            }
            machine.SetAttribute("LastActivityDate", DateTime.UtcNow.ToFileTimeUtc().ToString());
            account.Save();
            return new Reply(Codes.Success).Space(account, machine).Text(result.Append("</Files>").ToString());
        }

        // Per file: 0 when the account already holds bytes with this fileHash (a new version of the
        // destination is recorded over them, nothing to upload); FileNotFound when it must be uploaded.
        static Reply Dedup(Request r, Account account, XmlElement machine)
        {
            var doc = new XmlDocument();
            doc.LoadXml(r.BodyText);
            var result = new StringBuilder("<Files>");
            bool changed = false;
            foreach (XmlElement gs in doc.GetElementsByTagName("GSFile"))
            {
                Func<string, string> field = Fields(gs);
                string hash = field("fileHash");
                XmlElement held = string.IsNullOrEmpty(hash) ? null : account.Root.SelectNodes("Machine/File[not(@Thumb)]").Cast<XmlElement>()
                    .FirstOrDefault(f => f.GetAttribute("Hash") == hash && File.Exists(account.BlobPath(f.GetAttribute("Blob"))));
                if (held == null)
                {
                    result.Append("<File ID=\"\">" + Codes.FileNotFound + "</File>");
                    continue;
                }
                XmlElement f2 = Files.Add(account, machine, PathKey.Norm(FromBase64(field("fileDestination"))), held.GetAttribute("Blob"), Files.Long(held, "C_Size"), field);
                const ulong stored = Compressed | Encrypted | XCeedCompressed;
                f2.SetAttribute("Flag", ((Files.Flags(f2) & ~stored) | (Files.Flags(held) & stored)).ToString());
                f2.SetAttribute("O_Size", held.GetAttribute("O_Size"));
                result.Append("<File ID=\"" + f2.GetAttribute("ID") + "\">" + Codes.Success + "</File>");
                changed = true;
            }
            if (changed)
                account.Save();
            return new Reply(Codes.Success).Space(account, machine).Text(result.Append("</Files>").ToString());
        }

        static Reply NewFolder(Request r, Account account, XmlElement machine)
        {
            var doc = new XmlDocument();
            doc.LoadXml(r.BodyText);
            var result = new StringBuilder("<Folders>");
            foreach (XmlElement folder in doc.GetElementsByTagName("Folder"))
            {
                Func<string, string> field = Fields(folder);
                string path = PathKey.Norm(FromBase64(field("FolderPath")));
                XmlElement record = machine.SelectNodes("Folder").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Path") == path);
                if (record == null)
                {
                    record = account.Doc.CreateElement("Folder");
                    record.SetAttribute("Path", path);
                    machine.AppendChild(record);
                }
                record.SetAttribute("Flag", ((ulong.Parse(field("FolderFlags") ?? "0") & ~Files.Deleted) | Files.Folder).ToString());
                result.Append("<Folder>" + Codes.Success + "</Folder>");
            }
            account.Save();
            return new Reply(Codes.Success).Space(account, machine).Text(result.Append("</Folders>").ToString());
        }

        // The stored bytes a download names: a download URL (…/blob/<account>/<blob>) or a path,
        // the version with this hash or else the newest; this machine first, then the account's others.
        static string Resolve(Account account, XmlElement machine, string name, string hash)
        {
            if (name.StartsWith("http", StringComparison.OrdinalIgnoreCase) && name.Contains("/blob/"))
            {
                string blob = name.Substring(name.LastIndexOf('/') + 1);
                return File.Exists(account.BlobPath(blob)) ? account.BlobPath(blob) : null;
            }
            string path = PathKey.Norm(name);
            foreach (XmlElement m in new[] { machine }.Concat(account.Root.SelectNodes("Machine").Cast<XmlElement>()))
            {
                XmlElement f = Files.Find(m, path, hash);
                if (f != null && File.Exists(account.BlobPath(f.GetAttribute("Blob"))))
                    return account.BlobPath(f.GetAttribute("Blob"));
            }
            return null;
        }

        static Reply GetChunk(Request r, Account account, XmlElement machine)
        {
            string file = Resolve(account, machine, FromBase64(r.Header("fileName")), r.Header("FileHash"));
            if (file == null)
                return new Reply(Codes.GENERAL_IO_ERROR, "File not found");
            byte[] data = File.ReadAllBytes(file);
            long offset = Math.Min(long.Parse(r.Header("chunkOffset") ?? "0"), data.Length);
            long length = Math.Min(data.Length - offset, long.Parse(r.Header("chunkSize") ?? int.MaxValue.ToString()));
            var reply = new Reply(Codes.Success).With("fileSize", data.Length);
            reply.Body = new byte[length];
            Array.Copy(data, offset, reply.Body, 0, length);
            return reply;
        }

        // Answer: the <ArrayOfGSFile> list (one <GSFile> a requested file, paths in Base64 as in the
        // client's own GSFile lists, errorCode 0 or FileNotFound, offset relative to the data), "\n\n",
        // then the files' bytes.
        static Reply GetFiles(Request r, Account account, XmlElement machine)
        {
            var doc = new XmlDocument();
            doc.LoadXml(r.BodyText);
            var list = new StringBuilder("<ArrayOfGSFile>");
            var data = new MemoryStream();
            foreach (XmlElement request in doc.GetElementsByTagName("File"))
            {
                Func<string, string> field = name => XmlConvert.DecodeName(Fields(request)(name) ?? "");
                string file = Resolve(account, machine, field("Source"), field("FileHash"));
                byte[] bytes = file == null ? new byte[0] : File.ReadAllBytes(file);
                list.Append("<GSFile><fileSource>" + ToBase64(field("Source")) + "</fileSource><fileDestination>" + ToBase64(field("Destination")) + "</fileDestination>"
                    + "<fileHash>" + Escape(field("FileHash")) + "</fileHash><fileSize>" + bytes.Length + "</fileSize><offset>" + data.Length + "</offset>"
                    + "<errorCode>" + (file == null ? Codes.FileNotFound : Codes.Success) + "</errorCode>"
                    + "<fileCompressedSize>" + Escape(field("fileCompressedSize")) + "</fileCompressedSize><fileUnCompressedSize>" + Escape(field("fileUnCompressedSize")) + "</fileUnCompressedSize></GSFile>");
                data.Write(bytes, 0, bytes.Length);
            }
            byte[] head = Encoding.UTF8.GetBytes(list.Append("</ArrayOfGSFile>\n\n").ToString());
            var reply = new Reply(Codes.Success);
            reply.Body = head.Concat(data.ToArray()).ToArray();
            return reply;
        }

        static string ToBase64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        static string Escape(string s)
        {
            return System.Security.SecurityElement.Escape(s ?? "");
        }

        // Delete marks the versions of each path (and of everything under it) deleted; Remove drops them
        // and their bytes; Rename moves them to NewPath.
        static Reply Change(Request r, Account account, XmlElement machine, Family family)
        {
            var doc = new XmlDocument();
            doc.LoadXml(r.BodyText);
            foreach (XmlElement request in doc.GetElementsByTagName("File"))
            {
                string path = PathKey.Norm(r.Action == "Rename" ? request.GetAttribute("Path") : request.InnerText);
                // The purge names a file by the client's hash of its path (Delete.cs: DeletedFile.sPathHash; a rooted
                // Linux path is hashed with its leading '/').
                ulong hash = 0;
                bool byHash = r.Action == "Delete" && ulong.TryParse(request.InnerText, out hash);
                List<XmlElement> hit = machine.SelectNodes("File|Folder").Cast<XmlElement>()
                    .Where(f => f.GetAttribute("Path") == path || Files.Under(f.GetAttribute("Path"), path) || byHash && (PathKey.Matches(f.GetAttribute("Path"), hash) || PathKey.Matches("/" + f.GetAttribute("Path"), hash))).ToList();
                if (r.Action == "Delete")
                {
                    foreach (XmlElement f in hit)
                        f.SetAttribute("Flag", (Files.Flags(f) | Files.Deleted).ToString());
                }
                else if (r.Action == "Remove")
                {
                    Files.Remove(account, hit.Where(f => f.Name == "File"));
                    foreach (XmlElement f in hit.Where(f => f.Name == "Folder"))
                        machine.RemoveChild(f);
                }
                else
                {
                    string newPath = PathKey.Norm(request.GetAttribute("NewPath"));
                    foreach (XmlElement f in hit)
                        f.SetAttribute("Path", newPath + f.GetAttribute("Path").Substring(path.Length));
                }
            }
            account.Save();
            return new Reply(family.Ok, "Done").Space(account, machine);
        }

        // GetUserListOfFiles (XSPManager.NewFolders.cs, OnlineHandlerBase.GetListFiles): the body is
        // <Request><Directory>Base64</Directory><ListSubdirectories>True|False</ListSubdirectories>…; the answer
        // the newest files under Directory (deeper ones too when asked): <Files><File><FileName/><FileSize/></File></Files>.
        static Reply ListUserFiles(Request r, XmlElement machine)
        {
            var doc = new XmlDocument();
            doc.LoadXml(r.BodyText);
            Func<string, string> field = Fields(doc.DocumentElement);
            string folder = PathKey.Norm(FromBase64(field("Directory"))).TrimEnd('/');
            bool deep = string.Equals(field("ListSubdirectories"), "True", StringComparison.OrdinalIgnoreCase);
            var result = new StringBuilder("<Files>");
            foreach (XmlElement f in Files.Latest(machine).Where(f => f.GetAttribute("Thumb") == "" && (Files.Flags(f) & Files.Deleted) == 0))
            {
                string path = f.GetAttribute("Path");
                if (Files.Under(path, folder) && (deep || path.IndexOf('/', folder.Length + 1) < 0))
                    result.Append("<File><FileName>" + Escape(path) + "</FileName><FileSize>" + f.GetAttribute("O_Size") + "</FileSize></File>");
            }
            return new Reply(Codes.Success).Text(result.Append("</Files>").ToString());
        }

        // GET blob/<account>/<blob> (a file's download URL, with an optional Range) and csv/<account>/<machine GUID>.
        public static void Get(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            HttpListenerResponse response = context.Response;
            byte[] body = null;
            long start = 0;
            lock (Program.Store.Lock)
            {
                if (parts.Length >= 3 && parts[parts.Length - 3] == "blob")
                {
                    string file = Program.Store.BlobFile(parts[parts.Length - 2], parts[parts.Length - 1]);
                    if (file != null)
                        body = File.ReadAllBytes(file);
                }
                else if (parts.Length >= 3 && parts[parts.Length - 3] == "csv")
                {
                    body = Meta.Csv(parts[parts.Length - 2], parts[parts.Length - 1]);
                }
            }
            if (body == null)
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            string range = context.Request.Headers["Range"];
            long end = body.Length - 1;
            if (range != null && range.StartsWith("bytes="))
            {
                string[] bounds = range.Substring(6).Split('-');
                start = bounds[0].Length > 0 ? long.Parse(bounds[0]) : 0;
                if (bounds.Length > 1 && bounds[1].Length > 0)
                    end = Math.Min(end, long.Parse(bounds[1]));
                response.StatusCode = 206;
                response.Headers.Add("Content-Range", "bytes " + start + "-" + end + "/" + body.Length);
            }
            long length = Math.Max(0, end - start + 1);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = length;
            // In pieces: Mono's HttpListener stalls on one large write over TLS.
            for (long sent = 0; sent < length; sent += 65536)
                response.OutputStream.Write(body, (int)(start + sent), (int)Math.Min(65536, length - sent));
            response.Close();
        }
    }
}
