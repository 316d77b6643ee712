using System;
using System.Runtime.InteropServices;

namespace Dalvonia
{
    /// <summary>
    /// Windows networking calls (mpr.dll) used to reconnect a mapped network drive before a restore
    /// writes to it.
    /// </summary>
    public static partial class Win32
    {
        public enum RESOURCETYPE
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1,
            RESOURCETYPE_PRINT = 2
        }

        [Flags]
        public enum CONNECTFLAGS
        {
            CONNECT_UPDATE_PROFILE = 0x1,
            CONNECT_INTERACTIVE = 0x8
        }

        public enum ERRORS
        {
            ERROR_SUCCESS = 0,
            ERROR_ALREADY_ASSIGNED = 85
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NetResource
        {
            public int dwScope;
            public RESOURCETYPE dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        public static extern ERRORS WNetAddConnection3(IntPtr hwndOwner, ref NetResource lpNetResource, string lpPassword, string lpUserName, int dwFlags);
    }
}
