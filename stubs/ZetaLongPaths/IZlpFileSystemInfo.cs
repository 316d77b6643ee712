// Stands in for ZetaLongPaths.IZlpFileSystemInfo of the ZetaLongPaths library:
// what a file and a directory info have in common.
using System;

namespace ZetaLongPaths
{
    public interface IZlpFileSystemInfo
    {
        string FullName { get; }
        string Name { get; }
        string Extension { get; }
        DateTime LastWriteTime { get; }
        DateTime CreationTime { get; }
        ZlpFileSystemAttributes Attributes { get; }
    }
}
