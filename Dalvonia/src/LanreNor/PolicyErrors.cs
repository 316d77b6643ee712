using System;

namespace LanreNor
{
    // What a new policy changes compared with the one in force (flags, combined with |).
    [Flags]
    public enum PolicyErrors
    {
        None = 0,
        Smartdata = 1,
        CustomItemsData = 2
    }
}
