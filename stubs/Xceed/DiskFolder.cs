// Stand-in for Xceed Zip for .NET (commercial): Xceed.FileSystem.DiskFolder, a folder on disk.
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.Zip;

namespace Xceed.FileSystem
{
    public class DiskFolder : AbstractFolder
    {
        internal readonly string FullName;

        public DiskFolder(string fullName)
        {
            FullName = fullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public override string Name
        {
            get { return Path.GetFileName(FullName); }
        }

        public override FileAttributes Attributes
        {
            get { return File.GetAttributes(FullName); }
        }

        public override FileSystemItem[] GetItems(bool recursive)
        {
            List<FileSystemItem> items = new List<FileSystemItem>();
            foreach (string directory in Directory.GetDirectories(FullName))
            {
                DiskFolder folder = new DiskFolder(directory);
                items.Add(folder);
                if (recursive)
                    items.AddRange(folder.GetItems(true));
            }
            foreach (string file in Directory.GetFiles(FullName))
            {
                items.Add(new DiskFile(file));
            }
            return items.ToArray();
        }

        /// <summary>
        /// Extracts a file or folder of a zip archive into this folder.
        /// </summary>
        internal override void Receive(FileSystemItem item, bool replaceExistingFiles)
        {
            ZippedFile zippedFile = item as ZippedFile;
            if (zippedFile != null)
            {
                ZipArchive.Extract(zippedFile.ArchivePath, zippedFile.EntryPath, false, FullName, replaceExistingFiles);
                return;
            }

            ZippedFolder zippedFolder = item as ZippedFolder;
            if (zippedFolder != null)
            {
                ZipArchive.Extract(zippedFolder.ArchivePath, zippedFolder.EntryPath, true, FullName, replaceExistingFiles);
                return;
            }

            throw new NotSupportedException("Only items of a zip archive can be copied into a disk folder.");
        }
    }
}
