/*
 * Keeps an in-memory CredentialCache of usernames, domains and passwords for UNC paths, and
 * persists it as XML in an encrypted file. A lazily created singleton owns the cache.
 * LoadCredentials decrypts and parses the file and feeds each entry through AddCredentials, which
 * replaces any existing entry for the same path. SaveCredentials writes only the file, so the
 * cache reflects new data only after LoadCredentials or ReloadCredentials runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZetaLongPaths;
using System.Xml;
using System.Net;
using System.Runtime.CompilerServices;

namespace Dalvonia
{
    public class NetworkCredentialsManager
    {
        private static readonly object _syncLock = new object();
        private static NetworkCredentialsManager _credInstance = null;

        public static NetworkCredentialsManager Instance
        {
            get
            {
                // The lock ensures concurrent first calls create only one instance.
                lock (_syncLock)
                {
                    return _credInstance ?? (_credInstance = new NetworkCredentialsManager());
                }
            }
        }

        private CredentialCache _credCache;

        /// <summary>
        /// Returns false and stores nothing unless the path is UNC. An existing "Basic" entry for
        /// the same Uri is removed first, because CredentialCache.Add throws on a duplicate Uri and
        /// authentication type.
        /// </summary>
        public bool AddCredentials(string URI, string username, string domain, string password)
        {
            if (!LanreNor.SharedWin32.PathIsUNC(URI))
                return false;

            var uri = new Uri(URI);
            var cred = _credCache.GetCredential(uri, "Basic");
            if (cred != null)
                _credCache.Remove(uri, "Basic");

            var nCred = new NetworkCredential(username, password, domain);
            _credCache.Add(uri, "Basic", nCred);
            return true;
        }

        private NetworkCredentialsManager()
        {
            // Starts with an empty cache; nothing is read from disk until LoadCredentials is
            // called.
            ClearCredentials();
        }

        public void ReloadCredentials()
        {
            // Clearing first drops entries that are no longer in the file, which a plain
            // LoadCredentials would keep.
            ClearCredentials();
            LoadCredentials();
        }

        public void ClearCredentials()
        {
            _credCache = new CredentialCache();
        }

        public void LoadCredentials()
        {
            // A missing file or a failed decryption leaves the cache untouched.
            if (!ZlpIOHelper.FileExists(Settings.GetInstance()._DalvoniaPaths.NetworkCredsFile))
                return;

            string _out = "";
            if (!Settings.LoadSecureFile(Settings.GetInstance()._DalvoniaPaths.NetworkCredsFile, Settings.GetInstance()._MK, ref _out))
                return;

            var doc = new XmlDocument();
            doc.LoadXml(_out);

            // Each drive element must carry all four attributes, since the attribute indexer
            // returns null for a missing one. Entries with non-UNC paths are silently dropped by
            // AddCredentials.
            var nodesCount = doc.SelectNodes("/root/drive");
            foreach (XmlNode node in nodesCount)
            {
                var user = node.Attributes["username"].Value;
                var pass = node.Attributes["password"].Value;
                var dom = node.Attributes["domain"].Value;
                var uri = node.Attributes["uri"].Value;
                AddCredentials(uri, user, dom, pass);
            }
        }

        /// <summary>
        /// Skips entries lacking a username, password or URI, while an empty domain is still
        /// written. It replaces the whole file with the remaining entries and returns the
        /// secure-save result.
        /// </summary>
        public bool SaveCredentials(List<NetCreds> creds)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("root");

            foreach (var cred in creds)
            {
                if (string.IsNullOrEmpty(cred.Username) || string.IsNullOrEmpty(cred.Password) ||
                    string.IsNullOrEmpty(cred.URI))
                    continue;

                var drive = doc.CreateElement("drive");
                var uri = doc.CreateAttribute("uri");
                uri.InnerText = cred.URI;
                var user = doc.CreateAttribute("username");
                user.InnerText = cred.Username;
                var pass = doc.CreateAttribute("password");
                pass.InnerText = cred.Password;
                var dom = doc.CreateAttribute("domain");
                dom.InnerText = cred.Domain;

                drive.Attributes.Append(uri);
                drive.Attributes.Append(user);
                drive.Attributes.Append(pass);
                drive.Attributes.Append(dom);
                root.AppendChild(drive);
            }

            doc.AppendChild(root);
            return Settings.SaveSecureFile(Settings.GetInstance()._DalvoniaPaths.NetworkCredsFile,
                Settings.GetInstance()._MK, doc.InnerXml, null);
        }

        public class NetCreds
        {
            public string Username { set; get; }
            public string Password { set; get; }
            public string Domain { set; get; }
            public string URI { set; get; }
        }
    }
}
