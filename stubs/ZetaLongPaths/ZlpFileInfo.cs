// Stands in for ZetaLongPaths.ZlpFileInfo of the ZetaLongPaths library:
// a file by its path, over System.IO.
using System;
using System.IO;

namespace ZetaLongPaths
{
    public class ZlpFileInfo : IZlpFileSystemInfo
    {
        private readonly string _path;

        public ZlpFileInfo(string path)
        {
            _path = path;
        }

        public ZlpFileInfo(ZlpFileInfo info)
        {
            _path = info.FullName;
        }

        public string FullName
        {
            get { return _path; }
        }

        public string Name
        {
            get { return Path.GetFileName(_path); }
        }

        public string Extension
        {
            get { return Path.GetExtension(_path); }
        }

        public bool Exists
        {
            get { return File.Exists(_path); }
        }

        public long Length
        {
            get { return new FileInfo(_path).Length; }
        }

        public DateTime LastWriteTime
        {
            get { return File.GetLastWriteTime(_path); }
        }

        public DateTime CreationTime
        {
            get { return File.GetCreationTime(_path); }
        }

        public ZlpFileSystemAttributes Attributes
        {
            get { return new ZlpFileSystemAttributes((int)File.GetAttributes(_path)); }
        }

        public void Delete()
        {
            File.Delete(_path);
        }

        public void CopyTo(string destinationFilePath, bool overwriteExisting)
        {
            File.Copy(_path, destinationFilePath, overwriteExisting);
        }

        public FileStream OpenRead()
        {
            return new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public FileStream OpenWrite()
        {
            return new FileStream(_path, FileMode.Open, FileAccess.Write, FileShare.Read);
        }

        public FileStream OpenCreate()
        {
            return new FileStream(_path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        }

        public override string ToString()
        {
            return _path;
        }
    }
}
