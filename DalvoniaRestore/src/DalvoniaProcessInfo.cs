using System.Security.Principal;

namespace Dalvonia
{
    public struct DalvoniaProcessInfo
    {
        public string sessionUsername { get; set; } // Represents the username of the logged-on user

        public string sessionDomain { get; set; } // Represents the domain of the logged-on user

        public string sessionPassword { get; set; } // Represents the password of the logged-on user

        public string sessionSID { get; set; } //Represents sid of the logged-on user

        public string processPath { get; set; } // Represents the executable path of the desktop process

        public string processArgs { get; set; }

        public int SessionID { get; set; } // Represents the Session ID of the logged-on user
    }
}
