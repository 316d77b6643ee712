using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CSWindowsServiceRecoveryProperty;

namespace Dalvonia
{
    class TerminalServicesHandlers
    {
        #region WTSEnumerateSessions

        /// <summary>
        /// List user sessions
        /// </summary>
        /// <param name="serverName">Name of server</param>
        /// <returns>List of user sessions on the server</returns>
        public static List<CommonWin32.WTS_SESSION_INFO> EnumerateSessions(string serverName)
        {
            SessionLogger.LogString("EnumerateSessions -- Begin");
            List<CommonWin32.WTS_SESSION_INFO> userSessionList = new List<CommonWin32.WTS_SESSION_INFO>();

            IntPtr serverHandle = OpenServer(serverName);

            IntPtr sessionInfoPtr = IntPtr.Zero;
            int sessionCount = 0;
            int sessionInfoSize = Marshal.SizeOf(typeof(CommonWin32.WTS_SESSION_INFO));
            SessionLogger.LogString("Enumerating sessions");
            int retVal = CommonWin32.WTSEnumerateSessions(serverHandle, 0, 1, ref sessionInfoPtr, ref sessionCount);
            SessionLogger.LogString("Finished enumerating");
            long dataPtr = (long)sessionInfoPtr;
            if (serverHandle != IntPtr.Zero)
            {
                CommonWin32.CloseHandle(serverHandle);
            }
            if (retVal == 0)
            {
                SessionLogger.LogString("Failed enumerating sessions -- Windows Error: " + Marshal.GetLastWin32Error());
                if (sessionInfoPtr != IntPtr.Zero)
                    CommonWin32.WTSFreeMemory(sessionInfoPtr);
                return userSessionList;
            }
            SessionLogger.LogString(string.Format("Found {0} sessions", sessionCount));
            for (int i = 0; i < sessionCount; i++)
            {
                CommonWin32.WTS_SESSION_INFO sessionInfo = (CommonWin32.WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(dataPtr), typeof(CommonWin32.WTS_SESSION_INFO));
                dataPtr += sessionInfoSize;
                userSessionList.Add(sessionInfo);
            }

            if (sessionInfoPtr != IntPtr.Zero)
            {
                CommonWin32.WTSFreeMemory(sessionInfoPtr);
            }
            SessionLogger.LogString("EnumerateSessions -- END");

            return userSessionList;
        }

        /// <summary>
        /// Open a server for reading
        /// </summary>
        /// <param name="serverName">the name of the server</param>
        /// <returns>handle to server</returns>
        public static IntPtr OpenServer(String serverName)
        {
            if (!String.IsNullOrEmpty(serverName))
                return CommonWin32.WTSOpenServer(serverName);
            return IntPtr.Zero;
        }


        #endregion WTSEnumerateSessions

        #region WTSQuerySessionInformation

        /// <summary>
        /// Get information for specific user session
        /// </summary>
        /// <param name="serverHandle">Handle to the server</param>
        /// <param name="sessionId">ID for the session</param>
        /// <param name="infoType">Type of information to retrieve</param>
        /// <returns>Pointer to the returned information buffer</returns>
        public static IntPtr QuerySessionInformation(IntPtr serverHandle, int sessionId, CommonWin32.WTS_INFO_CLASS infoType)
        {
            uint BytesReturned = 0;
            IntPtr ppBuffer = IntPtr.Zero;
            if (!CommonWin32.WTSQuerySessionInformation(serverHandle, sessionId, infoType, out ppBuffer, out BytesReturned))
            {
                return IntPtr.Zero;
            }
            return ppBuffer;
        }

        #endregion // WTSQuerySessionInformation

        #region WTSQueryUserToken and WTSQueryUserToken

        public static bool GetSessionToken(int sessionID, out IntPtr currentToken)
        {
            return CommonWin32.WTSQueryUserToken((uint)sessionID, out currentToken);
        }

        public static bool GetTokenInformation(IntPtr currentToken, CommonWin32.TOKEN_INFORMATION_CLASS info, out IntPtr infoResPtr, out int cbSize)
        {
            infoResPtr = IntPtr.Zero;
            cbSize = 0;

            return CommonWin32.GetTokenInformation(currentToken,info,infoResPtr,cbSize,out cbSize);
        }

        #endregion
    }
}
