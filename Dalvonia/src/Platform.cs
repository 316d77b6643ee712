/*
 * Static helpers that pick runtime-dependent paths and string-hash functions. Each decision starts
 * from IsMacRunning, which detects the Mono runtime. The hash methods then also consult the
 * Settings singleton to choose between invariant and ordinary hash variants.
 */
using System;

namespace Dalvonia
{
    public class Platform
    {
        public static bool IsMacRunning()
        {
            // Detects the Mono runtime by type presence, so it reports true under Mono on any
            // operating system.
            return Type.GetType("Mono.Runtime") != null;
        }

        public static bool IsWin8()
        {
            //Win 2012 server Version name is 6.2
            return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2;
        }

        public static string GetUserProfilePath()
        {
            if (IsMacRunning())
            {
                return Environment.GetEnvironmentVariable("HOME");
            }
            return Environment.GetEnvironmentVariable("USERPROFILE");
        }

        public static string GetWinPath()
        {
            if (IsMacRunning())
            {
                return "/sbin";
            }
            return Environment.GetEnvironmentVariable("windir");
        }

        /// <summary>
        /// The Mono check comes first, so under Mono the non-invariant hash is used even when
        /// IsIntelli is true. ComputeHashEx applies the same order to the s-prefixed hash
        /// functions.
        /// </summary>
        public static ulong ComputeHash(string s)
        {
            if (IsMacRunning())
                return HashGenerator.uComputeHashForString(s);

            if (Settings.GetInstance().IsIntelli())
            {
                return HashGenerator.uComputeHashForStringInvariant(s);
            }

            return HashGenerator.uComputeHashForString(s);
        }

        public static ulong ComputeHashEx(string s)
        {
            if (IsMacRunning())
                return HashGenerator.sComputeHashForString(s);

            if (Settings.GetInstance().IsIntelli())
                return HashGenerator.sComputeHashForStringInvariant(s);

            return HashGenerator.sComputeHashForString(s);
        }
    }
}
