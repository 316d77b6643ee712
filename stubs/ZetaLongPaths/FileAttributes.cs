// Stands in for ZetaLongPaths.Native.FileAttributes of the ZetaLongPaths library:
// the file attribute flags, with the values of System.IO.FileAttributes.
// Readonly is a second name for ReadOnly, as some callers spell it.
using System;

namespace ZetaLongPaths.Native
{
    [Flags]
    public enum FileAttributes
    {
        ReadOnly = 0x1,
        Readonly = ReadOnly,
        Hidden = 0x2,
        Directory = 0x10,
        ReparsePoint = 0x400
    }
}
