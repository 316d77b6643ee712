// Stand-in for Xceed Zip for .NET (commercial): Xceed.Zip.ZipArchive, a zip file on disk seen as
// a folder, over DotNetZip's Ionic.Zip.ZipFile. Each copy into it saves the zip file at once.
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    public class ZipArchive : AbstractFolder
    {
        private string _sZipFilePath;

        public ZipArchive(DiskFile zipFile)
        {
            _sZipFilePath = zipFile.FullName;
            DefaultCompressionLevel = CompressionLevel.Normal;
            DefaultCompressionMethod = CompressionMethod.Deflated;
        }

        public CompressionLevel DefaultCompressionLevel { get; set; }

        public CompressionMethod DefaultCompressionMethod { get; set; }

        /// <summary>
        /// Stored only: the archive is always written as one file.
        /// </summary>
        public bool AllowSpanning { get; set; }

        public override string Name
        {
            get { return Path.GetFileName(_sZipFilePath); }
        }

        public override FileAttributes Attributes
        {
            get { return FileAttributes.Directory; }
        }

        public override FileSystemItem[] GetItems(bool recursive)
        {
            return ListItems(_sZipFilePath, "", recursive);
        }

        /// <summary>
        /// Adds a disk file, or a disk folder with all its files, at the root of the archive.
        /// </summary>
        internal override void Receive(FileSystemItem item, bool replaceExistingFiles)
        {
            // Reads the zip file when it exists, else starts a new one.
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(_sZipFilePath))
            {
                zip.CompressionLevel = (Ionic.Zlib.CompressionLevel)(int)DefaultCompressionLevel;
                zip.CompressionMethod = (Ionic.Zip.CompressionMethod)(int)DefaultCompressionMethod;
                zip.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;

                DiskFile diskFile = item as DiskFile;
                DiskFolder diskFolder = item as DiskFolder;
                if (diskFile != null)
                {
                    AddDiskFile(zip, diskFile.FullName, "", replaceExistingFiles);
                }
                else if (diskFolder != null)
                {
                    foreach (string file in Directory.GetFiles(diskFolder.FullName, "*", SearchOption.AllDirectories))
                    {
                        string directoryInArchive = diskFolder.Name + Path.GetDirectoryName(file).Substring(diskFolder.FullName.Length);
                        AddDiskFile(zip, file, directoryInArchive.Replace('\\', '/'), replaceExistingFiles);
                    }
                }
                else
                {
                    throw new NotSupportedException("Only disk files and folders can be copied into a zip archive.");
                }

                zip.Save();
            }
        }

        private static void AddDiskFile(Ionic.Zip.ZipFile zip, string file, string directoryInArchive, bool replaceExistingFiles)
        {
            string entryName = (directoryInArchive.Length > 0 ? directoryInArchive + "/" : "") + Path.GetFileName(file);
            if (replaceExistingFiles || zip[entryName] == null)
                zip.UpdateFile(file, directoryInArchive);
        }

        /// <summary>
        /// An entry's path in the archive, with '/' between the names and none at either end.
        /// </summary>
        private static string GetEntryPath(Ionic.Zip.ZipEntry entry)
        {
            return entry.FileName.Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// The files and folders below folderPath ("" for the root, else ending with '/'): only its
        /// direct ones, or with recursive all of them. A folder need not have an entry of its own.
        /// </summary>
        internal static FileSystemItem[] ListItems(string archivePath, string folderPath, bool recursive)
        {
            List<FileSystemItem> items = new List<FileSystemItem>();
            HashSet<string> listedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(archivePath))
            {
                foreach (Ionic.Zip.ZipEntry entry in zip.Entries)
                {
                    string entryPath = GetEntryPath(entry);
                    if (entryPath.Length <= folderPath.Length || !entryPath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string[] names = entryPath.Substring(folderPath.Length).Split('/');
                    string path = folderPath;
                    for (int i = 0; i < names.Length && (recursive || i == 0); i++)
                    {
                        path += names[i];
                        bool isFolder = i < names.Length - 1 || entry.IsDirectory;
                        if (listedPaths.Add(path))
                            items.Add(isFolder ? new ZippedFolder(archivePath, path) : new ZippedFile(archivePath, path));
                        path += "/";
                    }
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Writes the entry at itemPath (a folder with all below it) into destinationFolder.
        /// </summary>
        internal static void Extract(string archivePath, string itemPath, bool isFolder, string destinationFolder, bool replaceExistingFiles)
        {
            string parentPath = itemPath.Substring(0, itemPath.LastIndexOf('/') + 1);
            if (isFolder)
                Directory.CreateDirectory(Path.Combine(destinationFolder, itemPath.Substring(parentPath.Length)));

            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(archivePath))
            {
                foreach (Ionic.Zip.ZipEntry entry in zip.Entries)
                {
                    string entryPath = GetEntryPath(entry);
                    if (!String.Equals(entryPath, itemPath, StringComparison.OrdinalIgnoreCase)
                        && !(isFolder && entryPath.StartsWith(itemPath + "/", StringComparison.OrdinalIgnoreCase)))
                        continue;

                    string target = Path.Combine(destinationFolder, entryPath.Substring(parentPath.Length).Replace('/', Path.DirectorySeparatorChar));
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    if (File.Exists(target) && !replaceExistingFiles)
                        continue;

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (FileStream stream = File.Create(target))
                    {
                        entry.Extract(stream);
                    }
                }
            }
        }
    }
}
