// Part of the stand-in for the ZetaLongPaths library, not a type of the library itself:
// the type of the Attributes property of ZlpFileInfo, ZlpDirectoryInfo and IZlpFileSystemInfo.
// Callers combine that property both with ZetaLongPaths.Native.FileAttributes and with
// System.IO.FileAttributes, assign it to a ZetaLongPaths.Native.FileAttributes, and pass it
// to Convert.ToInt32 or cast it to int, so it takes the operators and conversions for each.
namespace ZetaLongPaths
{
    public struct ZlpFileSystemAttributes
    {
        private readonly int _value;

        internal ZlpFileSystemAttributes(int value)
        {
            _value = value;
        }

        public static implicit operator Native.FileAttributes(ZlpFileSystemAttributes a)
        {
            return (Native.FileAttributes)a._value;
        }

        public static implicit operator int(ZlpFileSystemAttributes a)
        {
            return a._value;
        }

        public static implicit operator ZlpFileSystemAttributes(Native.FileAttributes a)
        {
            return new ZlpFileSystemAttributes((int)a);
        }

        public static Native.FileAttributes operator &(ZlpFileSystemAttributes a, Native.FileAttributes b)
        {
            return (Native.FileAttributes)a._value & b;
        }

        public static Native.FileAttributes operator |(ZlpFileSystemAttributes a, Native.FileAttributes b)
        {
            return (Native.FileAttributes)a._value | b;
        }

        public static System.IO.FileAttributes operator &(ZlpFileSystemAttributes a, System.IO.FileAttributes b)
        {
            return (System.IO.FileAttributes)a._value & b;
        }

        public static System.IO.FileAttributes operator &(System.IO.FileAttributes a, ZlpFileSystemAttributes b)
        {
            return a & (System.IO.FileAttributes)b._value;
        }
    }
}
