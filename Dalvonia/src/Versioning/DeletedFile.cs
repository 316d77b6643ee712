/*
 * Holds the stored details of a deleted backed-up file (its path and path hash, compressed and
 * uncompressed sizes, content hash, cost, modification time and flag bits) as public fields that
 * callers read and write directly.
 */
using System;

namespace Dalvonia.Versioning
{
    public class DeletedFile
    {
        public string sFilePath = null;
        public string sPathHash = null;
        public Int64 lCompressedSize = 0;
        public Int64 lUnCompressedSize = 0;
        public string sFileHash = null;
        public Int64 lFileCost = 0;
        public Int64 lModificationDate = 0;
        public ulong lFileFLags = 0;

        public DeletedFile()
        {
        }

        /// <summary>
        /// Copies each argument into its field one to one, with no checks. The parameterless
        /// constructor instead leaves the strings null and the numbers zero.
        /// </summary>
        public DeletedFile(string _sFilePath,
                           string _sPathHash,
                           Int64 _lCompressedSize, 
                           Int64 _lUnCompressedSize, 
                           string _sFileHash, 
                           Int64 _lFileCost,
                           Int64 _lModificationDate,
                           ulong flags)
        {
            sFilePath = _sFilePath;
            sPathHash = _sPathHash;
            lCompressedSize = _lCompressedSize;
            lUnCompressedSize = _lUnCompressedSize;                       
            sFileHash = _sFileHash;
            lFileCost = _lFileCost;
            lModificationDate = _lModificationDate;
            lFileFLags = flags;
        }
    }
}
