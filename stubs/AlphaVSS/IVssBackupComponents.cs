// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss): IVssBackupComponents, the backup side of a shadow
// copy set, and its implementation. A snapshot set is a list of volumes; the snapshot of a volume
// is the volume's own path (Linux has no shadow copies), so reads through it see the live files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType
    {
        Unknown = 0,
        Full = 1,
        Incremental = 2,
        Differential = 3,
        Log = 4,
        Copy = 5,
        Other = 6
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bcDocumentXml);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        Task GatherWriterMetadataAsync();
        Guid StartSnapshotSet();
        bool IsVolumeSupported(string volumeName);
        Guid AddToSnapshotSet(string volumeName);
        Task PrepareForBackupAsync();
        Task DoSnapshotSetAsync();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
        void AbortBackup();
    }

    internal class VssBackupComponents : IVssBackupComponents
    {
        private Guid _snapshotSetId = Guid.Empty;
        private bool _bSnapshotsDone;
        private readonly Dictionary<Guid, string> _volumes = new Dictionary<Guid, string>();
        private readonly object _lock = new object();

        public void InitializeForBackup(string bcDocumentXml)
        {
        }

        public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport)
        {
        }

        public Task GatherWriterMetadataAsync()
        {
            return Task.FromResult(true);
        }

        public Guid StartSnapshotSet()
        {
            lock (_lock)
            {
                if (_snapshotSetId != Guid.Empty)
                    throw new VssSnapshotSetInProgressException("A snapshot set is already being created.");
                _snapshotSetId = Guid.NewGuid();
                _bSnapshotsDone = false;
                _volumes.Clear();
                return _snapshotSetId;
            }
        }

        // A volume is supported when it is a mounted folder that can be read.
        public bool IsVolumeSupported(string volumeName)
        {
            return !string.IsNullOrEmpty(volumeName) && Directory.Exists(volumeName);
        }

        public Guid AddToSnapshotSet(string volumeName)
        {
            lock (_lock)
            {
                if (_snapshotSetId == Guid.Empty)
                    throw new InvalidOperationException("No snapshot set was started.");
                if (!IsVolumeSupported(volumeName))
                    throw new ArgumentException("Volume not supported: " + volumeName);
                Guid id = Guid.NewGuid();
                _volumes[id] = volumeName;
                return id;
            }
        }

        public Task PrepareForBackupAsync()
        {
            return Task.FromResult(true);
        }

        public Task DoSnapshotSetAsync()
        {
            lock (_lock)
                _bSnapshotsDone = _snapshotSetId != Guid.Empty;
            return Task.FromResult(true);
        }

        // The device object of a snapshot is its volume's path without the closing separator.
        public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
        {
            lock (_lock)
            {
                string volume;
                if (!_bSnapshotsDone || !_volumes.TryGetValue(snapshotId, out volume))
                    throw new VssObjectNotFoundException("Snapshot not found: " + snapshotId);
                return new VssSnapshotProperties(snapshotId, _snapshotSetId, volume,
                    volume.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
        }

        public void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete)
        {
            lock (_lock)
            {
                if (snapshotSetId != _snapshotSetId)
                    throw new VssObjectNotFoundException("Snapshot set not found: " + snapshotSetId);
                _snapshotSetId = Guid.Empty;
                _bSnapshotsDone = false;
                _volumes.Clear();
            }
        }

        public void AbortBackup()
        {
            lock (_lock)
            {
                _snapshotSetId = Guid.Empty;
                _bSnapshotsDone = false;
                _volumes.Clear();
            }
        }

        public void Dispose()
        {
            AbortBackup();
        }
    }
}
