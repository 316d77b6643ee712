// Stand-in for Xceed Zip for .NET (commercial): Xceed.Zip.ZippedFile, a file entry of a zip archive.
using System.IO;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    internal class ZippedFile : FileSystemItem
    {
        internal readonly string ArchivePath;
        internal readonly string EntryPath;

        internal ZippedFile(string archivePath, string entryPath)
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
            get { return FileAttributes.Normal; }
        }
    }
}
