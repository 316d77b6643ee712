// Stand-in for Xceed Zip for .NET (commercial): Xceed.FileSystem.AbstractFolder,
// a folder on disk or in a zip archive.
namespace Xceed.FileSystem
{
    public abstract class AbstractFolder : FileSystemItem
    {
        /// <summary>
        /// The folder's direct files and folders, or with recursive all below it.
        /// </summary>
        public abstract FileSystemItem[] GetItems(bool recursive);

        /// <summary>
        /// Takes in a copy of the item (see FileSystemItem.CopyTo).
        /// </summary>
        internal abstract void Receive(FileSystemItem item, bool replaceExistingFiles);
    }
}
