namespace Dalvonia
{
    // Which disks LocalDrivesDetection.GetAvailableDisks lists.
    public enum DiskDriveQueryType
    {
        External_Only,
        Internal_Only
    }

    // The kind of drive a path lies on (LocalDrivesEnumHandler.ForceGetDriveType).
    public enum DalvoniaDriveTypes
    {
        Local,
        Network,
        Removable
    }
}
