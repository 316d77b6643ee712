/*
 * Maps a network share to a drive letter for the session-launch code (MappedDrives), through the
 * Windows networking API.
 */
using System.Runtime.InteropServices;

namespace DalvoniaService
{
    public class NetworkDrive
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        private const int RESOURCETYPE_DISK = 1;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        /// <summary>
        /// Maps remotePath (\\server\share) to driveLetter ("X:") with the session's credentials;
        /// returns the Windows error code (0 on success, 85 when the letter is already in use).
        /// </summary>
        public int MapNetworkDrive(string remotePath, string driveLetter)
        {
            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_DISK;
            resource.lpLocalName = driveLetter;
            resource.lpRemoteName = remotePath;
            return WNetAddConnection2(resource, null, null, 0);
        }
    }
}
