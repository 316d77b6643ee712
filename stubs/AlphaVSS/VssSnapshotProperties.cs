// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss): VssSnapshotProperties and the exceptions the
// project catches.
using System;

namespace Alphaleonis.Win32.Vss
{
    public class VssSnapshotProperties
    {
        public VssSnapshotProperties(Guid snapshotId, Guid snapshotSetId, string originalVolumeName, string snapshotDeviceObject)
        {
            SnapshotId = snapshotId;
            SnapshotSetId = snapshotSetId;
            OriginalVolumeName = originalVolumeName;
            SnapshotDeviceObject = snapshotDeviceObject;
        }

        public Guid SnapshotId { get; private set; }
        public Guid SnapshotSetId { get; private set; }
        public string OriginalVolumeName { get; private set; }
        public string SnapshotDeviceObject { get; private set; }
    }

    public class VssException : Exception
    {
        public VssException(string message) : base(message)
        {
        }
    }

    public class VssSnapshotSetInProgressException : VssException
    {
        public VssSnapshotSetInProgressException(string message) : base(message)
        {
        }
    }

    public class VssObjectNotFoundException : VssException
    {
        public VssObjectNotFoundException(string message) : base(message)
        {
        }
    }
}
