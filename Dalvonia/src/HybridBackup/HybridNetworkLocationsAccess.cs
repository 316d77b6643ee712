using System.IO;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Dalvonia.HybridBackup
{
    // Access to a hybrid folder on a password-protected network share. Shares are mounted by the
    // system here, so connecting checks that the hybrid folder can be reached.
    public class HybridNetworkLocationsAccess
    {
        public static readonly HybridNetworkLocationsAccess INSTANCE = new HybridNetworkLocationsAccess();

        private bool _bConnected;

        private HybridNetworkLocationsAccess()
        {
        }

        // The hybrid folder of the settings, with its password-protection credentials.
        public NetworkLocationsAccessErrorCodes ConnectToRemoteNetworkLocation()
        {
            Configurations config = Settings.GetInstance()._Configurations;
            return ConnectToRemoteNetworkLocation(config.HybridBackupFolder, config.HybridPasswordProtectionPassword, config.HybridPasswordProtectionUserName, true);
        }

        public NetworkLocationsAccessErrorCodes ConnectToRemoteNetworkLocation(string folder, string password, string user, bool persistent)
        {
            if (string.IsNullOrEmpty(folder))
                return NetworkLocationsAccessErrorCodes.NotValidPath;
            if (!Directory.Exists(folder))
            {
                CoreStaticMembers.ologger.LogError("Hybrid network location is not reachable: " + folder);
                return SharedWin32.PathIsUNC(folder) ? NetworkLocationsAccessErrorCodes.AccessDenied : NetworkLocationsAccessErrorCodes.NotValidPath;
            }
            if (_bConnected)
                return NetworkLocationsAccessErrorCodes.ConnectionAlreadyExist;
            _bConnected = true;
            return NetworkLocationsAccessErrorCodes.Success;
        }

        public NetworkLocationsAccessErrorCodes DisconnectFromRemoteNetworkLocation()
        {
            return DisconnectFromRemoteNetworkLocation(Settings.GetInstance()._Configurations.HybridBackupFolder);
        }

        public NetworkLocationsAccessErrorCodes DisconnectFromRemoteNetworkLocation(string folder)
        {
            _bConnected = false;
            return NetworkLocationsAccessErrorCodes.Success;
        }
    }
}
