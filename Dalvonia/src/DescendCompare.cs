/*
 * Orders ulong keys from largest to smallest by reversing the usual comparison result.
 */
using System.Collections.Generic;

namespace Dalvonia
{
    class DescendCompare : IComparer<ulong>
    {
        public int Compare(ulong X, ulong Y)
        {
            if (X > Y)
                return -1;
            if (X < Y)
                return 1;
            return 0;
        }
    }
}
