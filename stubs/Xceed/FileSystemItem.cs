// Stand-in for Xceed Zip for .NET (commercial): Xceed.FileSystem.FileSystemItem,
// a file or folder on disk or in a zip archive.
using System.IO;

namespace Xceed.FileSystem
{
    public abstract class FileSystemItem
    {
        public abstract string Name { get; }

        public abstract FileAttributes Attributes { get; }

        /// <summary>
        /// Copies this item (a folder with all it holds) into the destination folder.
        /// </summary>
        public void CopyTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            destinationFolder.Receive(this, replaceExistingFiles);
        }
    }
}
