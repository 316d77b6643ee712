using System;
using System.Collections.Generic;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    /// <summary>
    /// One byte range of a ranged (cold storage) file: where it is downloaded from and cached.
    /// </summary>
    public struct RestoreChunkInfo
    {
        public ulong RangeStart;
        public ulong RangeEnd;
        public bool IsFinished;
        public string DownloadURL;
        public string TempCacheLocation;
        public bool IsValid;
    }

    /// <summary>
    /// One file of a restore job, as listed by the server and followed through download and copy.
    /// </summary>
    public class RestoreFileInfoItem
    {
        private readonly Dictionary<ulong, RestoreChunkInfo> _chunks = new Dictionary<ulong, RestoreChunkInfo>();

        public RestoreFileInfoItem(bool bInit)
        {
        }

        public string FilePath { get; set; }
        public string RestoreLocation { get; set; }
        public string DownloadURL { get; set; }
        public string TempCacheLocation { get; set; }
        public string TempDeltaRepository { get; set; }
        public ulong FileSizeFlat { get; set; }
        public ulong FileSizeCompressed { get; set; }
        public ulong FillSize { get; set; }
        public ulong CSFileID { get; set; }
        public DateTime ModDate { get; set; }
        public DateTime BackupDate { get; set; }
        public FileFlags.FlagsNumbers Flags { get; set; }
        public int FileAttributes { get; set; }
        public bool IsRangedFile { get; set; }
        public bool UseLongPathAsDest { get; set; }
        public bool DeleteAfterCopy { get; set; }
        public bool FakeComplete { get; set; }
        public bool IsRestoreSuccess { get; set; }

        public bool IsBlockFile
        {
            get { return (Flags & FileFlags.FlagsNumbers.BlockLevel) == FileFlags.FlagsNumbers.BlockLevel; }
        }

        public bool IsBlockSource
        {
            get { return (Flags & FileFlags.FlagsNumbers.BlockSource) == FileFlags.FlagsNumbers.BlockSource; }
        }

        public bool IsFileCompressed
        {
            get { return (Flags & FileFlags.FlagsNumbers.Compressed) == FileFlags.FlagsNumbers.Compressed; }
        }

        public bool IsFileEncrypted
        {
            get { return (Flags & FileFlags.FlagsNumbers.Encrypted) == FileFlags.FlagsNumbers.Encrypted; }
        }

        public void AddOrUpdateChunkInfo(ulong offsetId, RestoreChunkInfo chunk)
        {
            chunk.IsValid = true;
            lock (_chunks)
            {
                _chunks[offsetId] = chunk;
            }
        }

        public RestoreChunkInfo GetChunkInfoFromId(ulong offsetId)
        {
            RestoreChunkInfo chunk;
            lock (_chunks)
            {
                _chunks.TryGetValue(offsetId, out chunk);
            }
            return chunk;
        }

        public void ClearChunks()
        {
            lock (_chunks)
            {
                _chunks.Clear();
            }
        }
    }
}
