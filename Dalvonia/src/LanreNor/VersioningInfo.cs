using System;
using System.Collections.Generic;

namespace LanreNor
{
    // One file's record in the versioning DB: its last modification date (UTC), size and flags.
    public class VersioningInfo
    {
        public DateTime m_ModDate;
        public long m_llSize;
        public ulong m_flags;

        // Newest modification date first.
        public class CompareFilesByModDateDescending : IComparer<VersioningInfo>
        {
            public int Compare(VersioningInfo x, VersioningInfo y)
            {
                return y.m_ModDate.CompareTo(x.m_ModDate);
            }
        }
    }

    // A versioning DB record together with the file's full path.
    public class VersioningInfoEx : VersioningInfo
    {
        public string m_sItemFullPath;
    }
}
