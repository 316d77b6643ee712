// Stand-in for Xceed Zip for .NET (commercial): Xceed.FileSystem.DiskFile, a file on disk.
using System.IO;

namespace Xceed.FileSystem
{
    public class DiskFile : FileSystemItem
    {
        internal readonly string FullName;

        public DiskFile(string fullName)
        {
            FullName = fullName;
        }

        public override string Name
        {
            get { return Path.GetFileName(FullName); }
        }

        public override FileAttributes Attributes
        {
            get { return File.GetAttributes(FullName); }
        }
    }
}
