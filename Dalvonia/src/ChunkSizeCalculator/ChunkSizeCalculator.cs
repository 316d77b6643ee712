/*
 * Chooses an upload chunk size for a file from a fixed list of 8, 16, 32, 64 and 128 MB. The
 * single instance is created with double-checked locking and builds the list once. GetChunkSize
 * returns the smallest size above one ten-thousandth of the file size.
 */
using System;
using System.Collections.Generic;

namespace ChunkSizeCalculator
{
    public class ChunkSizeCalculator
    {
        private static readonly object syncRoot = new object();
        private static volatile ChunkSizeCalculator uniqueInstance;

        public static ChunkSizeCalculator Instance()
        {
            if (uniqueInstance == null)
            {
                lock (syncRoot)
                {
                    // The volatile field plus this second check inside the lock mean only one
                    // instance is built when threads race.
                    if (uniqueInstance == null)
                        uniqueInstance = new ChunkSizeCalculator();
                }
            }
            return uniqueInstance;
        }

        private ChunkSizeCalculator()
        {
            BuildChunkSizeRepository();
        }

        private List<int> _chunkSizeRepository = null;

        public struct ChunkSizeTypes
        {
            /// <summary>
            /// These are static fields rather than constants; MB8 to MB128 are computed from MB
            /// when the type initialises.
            /// </summary>
            public static int MB = 1048576;
            public static int GB = 1073741824;

            public static int MB8 = 8  * MB;
            public static int MB16 = 16 * MB;
            public static int MB32 = 32 * MB;
            public static int MB64 = 64 * MB; 
            public static int MB128 = 128 * MB;
        }

        public class IntegerComparerAscending : IComparer<int>
        {
            public int Compare(int a, int b)
            {
                return a.CompareTo(b);
            }
        }

        private void BuildChunkSizeRepository()
        {
            _chunkSizeRepository = new List<int>() { ChunkSizeTypes.MB8, ChunkSizeTypes.MB16, ChunkSizeTypes.MB32, ChunkSizeTypes.MB64, ChunkSizeTypes.MB128};
           // Ascending order is what makes the first match in GetChunkSize the smallest fitting
           // size.
           _chunkSizeRepository.Sort(new IntegerComparerAscending());
        }

        public int GetChunkSize(ulong fileSize)
        {
            // For example, 100 GB is 107,374,182,400 bytes, which gives 10,737,418 and so 16 MB;
            // files under 83,886,080,000 bytes get 8 MB.
            ulong nthMin = fileSize / 10000;

            if(_chunkSizeRepository == null || _chunkSizeRepository.Count == 0)
                BuildChunkSizeRepository();

            if (_chunkSizeRepository == null)
                return ChunkSizeTypes.MB8;
            
            foreach (int size in _chunkSizeRepository)
            {
                if (nthMin < (ulong)size)
                    return size;
            }
            // Files of 10,000 × 128 MB (1,342,177,280,000 bytes) or more match no size and fall
            // back to 8 MB.
            return ChunkSizeTypes.MB8;
        }
    }
}
