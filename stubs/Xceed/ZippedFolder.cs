// Stand-in for Xceed Zip for .NET (commercial): Xceed.Zip.ZippedFolder, a folder inside a zip archive.
using System;
using System.IO;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    internal class ZippedFolder : AbstractFolder
    {
        internal readonly string ArchivePath;
        internal readonly string EntryPath;

        internal ZippedFolder(string archivePath, string entryPath)
        {
            ArchivePath = archivePath;
            EntryPath = entryPath;
        }

        public override string Name
        {
            get { return EntryPath.Substring(EntryPath.LastIndexOf('/') + 1); }
        }

        public override FileAttributes Attributes
        {
            get { return FileAttributes.Directory; }
        }

        public override FileSystemItem[] GetItems(bool recursive)
        {
            return ZipArchive.ListItems(ArchivePath, EntryPath + "/", recursive);
        }

        internal override void Receive(FileSystemItem item, bool replaceExistingFiles)
        {
            throw new NotSupportedException("Items can be copied only to the root of a zip archive.");
        }
    }
}
