// Stands in for ZetaLongPaths.ZlpDirectoryInfo of the ZetaLongPaths library:
// a directory by its path, over System.IO.
using System;
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    public class ZlpDirectoryInfo : IZlpFileSystemInfo
    {
        private readonly string _path;

        public ZlpDirectoryInfo(string path)
        {
            _path = path;
        }

        public string FullName
        {
            get { return _path; }
        }

        public string Name
        {
            get { return Path.GetFileName(ZlpPathHelper.TrimEndSeparators(_path)); }
        }

        public string Extension
        {
            get { return Path.GetExtension(_path); }
        }

        public bool Exists
        {
            get { return Directory.Exists(_path); }
        }

        public DateTime LastWriteTime
        {
            get { return Directory.GetLastWriteTime(_path); }
        }

        public DateTime CreationTime
        {
            get { return Directory.GetCreationTime(_path); }
        }

        public ZlpDirectoryInfo Parent
        {
            get
            {
                string parent = ZlpPathHelper.GetParentPath(_path);
                return parent == null ? null : new ZlpDirectoryInfo(parent);
            }
        }

        public ZlpFileSystemAttributes Attributes
        {
            get { return new ZlpFileSystemAttributes((int)File.GetAttributes(_path)); }
            set { File.SetAttributes(_path, (System.IO.FileAttributes)(int)value); }
        }

        public void Create()
        {
            Directory.CreateDirectory(_path);
        }

        public void Delete(bool recursive)
        {
            Directory.Delete(_path, recursive);
        }

        public ZlpFileInfo[] GetFiles()
        {
            return ZlpIOHelper.GetFiles(_path, "*");
        }

        public ZlpFileInfo[] GetFiles(string searchPattern)
        {
            return ZlpIOHelper.GetFiles(_path, searchPattern);
        }

        public ZlpFileInfo[] GetFiles(string searchPattern, SearchOption searchOption)
        {
            if (searchOption == SearchOption.TopDirectoryOnly)
                return GetFiles(searchPattern);
            return GetFiles(searchPattern).Concat(GetDirectories().SelectMany(d => d.GetFiles(searchPattern, searchOption))).ToArray();
        }

        public ZlpDirectoryInfo[] GetDirectories()
        {
            return ZlpIOHelper.GetDirectories(_path, "*");
        }

        // The files and folders in this folder whose names match the pattern, in the casing they have on disk.
        public IZlpFileSystemInfo[] GetFileSystemInfos(string searchPattern)
        {
            return Directory.GetFileSystemEntries(_path).Where(p => ZlpIOHelper.Matches(p, searchPattern))
                .Select(p => Directory.Exists(p) ? (IZlpFileSystemInfo)new ZlpDirectoryInfo(p) : new ZlpFileInfo(p)).ToArray();
        }

        public override string ToString()
        {
            return _path;
        }
    }
}
