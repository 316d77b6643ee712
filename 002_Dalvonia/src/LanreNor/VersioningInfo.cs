using System;

namespace LanreNor
{
    // One file's record in the versioning DB: its last modification date (UTC) and size.
    public class VersioningInfo
    {
        public DateTime m_ModDate;
        public long m_llSize;
    }
}
