/*
 * Turns a Windows account name into the string form of its SID through advapi32 calls.
 * GetAccountSid first calls LookupAccountName with no buffer to learn the required sizes. It then
 * calls it again with buffers of those sizes, converts the binary SID with ConvertSidToStringSid,
 * and frees the native string with LocalFree. Every failure comes back as an empty string, never
 * an exception, and the class keeps no state.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalvonia
{
    public class WindowsAccountManager
    {
        #region Constructor
        public WindowsAccountManager()
        {
        }
        #endregion Constructor

        #region Native Source Code

        #region Native API

        /// <summary>
        /// The calls below pass a null lpSystemName, which makes Windows resolve the name on the
        /// local computer.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
            ref uint cbSid,
            StringBuilder ReferencedDomainName,
            ref uint cchReferencedDomainName,
            out SID_NAME_USE peUse
       );

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pSID,
            out IntPtr ptrSid);

        /// <summary>
        /// Releases the string buffer that ConvertSidToStringSid allocates.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);
        #endregion API

        #region Enum

        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        #endregion Enum

        /// <summary>
        /// ERROR_NO_RESULT is only ever set by this class's own code below.
        /// </summary>
        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_INVALID_FLAGS = 1004;
        private const int ERROR_NO_RESULT = 5000;

        #region Methods

        /// <summary>
        /// Get Account SID
        /// </summary>
        /// <param name="accountName">Account name</param>
        public static string GetAccountSid(string accountName)
        {
            byte[] SID = null;
            uint cbSid = 0;
            StringBuilder referencedDomainName = new StringBuilder();
            uint cchReferencedDomainName = (uint) referencedDomainName.Capacity;
            SID_NAME_USE sidUse;

            int err = NO_ERROR;
            // The first call passes a null SID and zero sizes, so Windows writes the sizes it
            // needs into cbSid and cchReferencedDomainName.
            if (!LookupAccountName(null, accountName, SID, ref cbSid, referencedDomainName, ref cchReferencedDomainName, out sidUse))
            {
                err = Marshal.GetLastWin32Error();
                // Either error code is taken as the signal to retry with buffers of the reported
                // sizes; any other error skips the retry.
                if (err == ERROR_INSUFFICIENT_BUFFER || err == ERROR_INVALID_FLAGS)
                {
                    SID = new byte[cbSid];
                    referencedDomainName.EnsureCapacity((int) cchReferencedDomainName);
                    err = NO_ERROR;
                    if (!LookupAccountName(null, accountName, SID, ref cbSid, referencedDomainName, ref cchReferencedDomainName, out sidUse))
                        err = Marshal.GetLastWin32Error();
                }
            }
            else
            {
                // A first call that succeeds without a buffer leaves no SID to convert, so the
                // method ends up returning "".
                err = ERROR_NO_RESULT;
            }

            if (err == NO_ERROR)
            {
                IntPtr ptrSid;
                if (!ConvertSidToStringSid(SID, out ptrSid))
                {
                    err = Marshal.GetLastWin32Error();
                }
                else
                {
                    // The text has the S-1-5-... form; it is copied into a managed string before
                    // the native buffer is freed.
                    string displayName = Marshal.PtrToStringAuto(ptrSid);
                    LocalFree(ptrSid);
                    return displayName;
                }
            }

            // Unknown accounts, lookup errors and conversion failures all end here.
            return "";
        }
        #endregion Methods
        #endregion Native Source Code
    }
}
