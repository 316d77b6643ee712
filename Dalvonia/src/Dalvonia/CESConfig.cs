using System;

namespace Dalvonia
{
    // The external-drive copy settings kept in CESConfig.xml (SaveCESSettings / LoadCESSettings).
    public struct CESConfig
    {
        public bool CESConfigured;
        public bool CESEnabled;
        public string CESDrive;
        public string CESPass;
    }

    // HyConf.xml (SaveHybridConfig / LoadHybridConfig).
    public struct HybridConfig
    {
        public DateTime lastPurgeDate;
    }

    // ArchConf.xml (SaveArchiveConfig / LoadArchiveConfig).
    public struct ArchiveConfig
    {
        public DateTime lastArchiveUploadDate;
    }

    // Configurations.StorageType: a value above 1 includes cold storage.
    public enum StorageType
    {
        InstantStorage = 1,
        ColdStorage = 2,
        InstantAndColdStorage = 3,
        INSTANT = InstantStorage,
        COLD = ColdStorage,
        INSTANT_COLD = InstantAndColdStorage
    }

    // Configurations.AllowedConnectionsTypes: the ConnectionsType flags LAN | WiFi | 3G.
    public enum AllowedConnectionsTypes
    {
        ALL = 7
    }
}
