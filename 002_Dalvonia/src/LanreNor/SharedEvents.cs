using System.Collections.Generic;

namespace LanreNor
{
    // The delegates that the engine's workers raise their events with.
    public static class SharedEvents
    {
        public delegate void ActionCompeleteDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void ActionErrorDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
        public delegate void ActionProgressDelegate(DalvoniaErrorCodes errorCode, Dictionary<string, string> param);
    }
}
