using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DalvoniaService.SessionInfo
{
    public class SessionInformation
    {
        public int sessionID;
        public string USERNAME;
        public string DOMAIN;
    }

    // The user sessions the service can start programs in: on this machine, the session of the user it runs as.
    public static class SessionInfo
    {
        public static List<SessionInformation> GetSessions()
        {
            return new List<SessionInformation>
            {
                new SessionInformation { sessionID = Process.GetCurrentProcess().SessionId, USERNAME = Environment.UserName, DOMAIN = Environment.UserDomainName }
            };
        }

        public static void RunProcessInSession(string exe, string args, int sessionId)
        {
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
        }
    }
}
