/*
 * Holds email-related backup path descriptions and gathers them from the mail clients.
 * EmailPathInfo pairs a file or folder path with an include or exclude mask and carries static
 * helpers for parent paths, trailing backslashes, registry byte strings and OS version checks.
 * GEmailHandler rebuilds a combined list from Windows Live and Outlook and, on an OS with a major
 * version below 6, from Outlook Express.
 */
using System.Collections.Generic;
using LanreNor;
using ZetaLongPaths;

namespace Dalvonia
{
    public class EmailPathInfo
    {
        public enum PathType { TypeFile, TypeFolder };
        public string FullPath;
        public PathType pathType;

        public enum MaskType {MaskInclude, MaskExclude}
        public MaskType maskType ;
        public string Mask ;
        

        public EmailPathInfo()
        {
            FullPath = string.Empty;
            
            pathType = PathType.TypeFile;

            maskType = MaskType.MaskInclude;
            Mask = string.Empty;
        }

        /// <summary>
        /// Returns the ZetaLongPaths parent with a trailing backslash; null, empty, or a path with
        /// no parent comes back unchanged.
        /// </summary>
        public static string GetParentPath(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            string stNewPath = ZlpPathHelper.GetParentPath(stPath).ToString();
            if(string.IsNullOrEmpty(stNewPath))
            {
                return stPath;
            }

            return AddBS(stNewPath);
        }
        /// <summary>
        /// Appends a backslash only when missing, so repeated calls do not double it.
        /// </summary>
        public static string AddBS(string stPath)
        {
            if (string.IsNullOrEmpty(stPath))
                return stPath;

            if (!stPath.EndsWith("\\")) stPath += "\\";
            return stPath;
        }
        /// <summary>
        /// Drops every zero byte and maps each remaining byte to one char, so UTF-16LE text like
        /// 'A',0,'B',0 gives "AB"; characters above one byte come out split.
        /// </summary>
        public static string ReadBinaryReg(byte[] bytes)
        {
            string output = "";
            if (bytes != null && bytes.Length != 0)
            {
                foreach (byte b in bytes)
                {
                    if (b == 0)
                    {
                        continue;
                    }
                    output += ((char)b).ToString();
                }
            }
            return output;
        }

        public static bool IsWin8()
        {
            System.OperatingSystem Win2kPro_or_newer = System.Environment.OSVersion;
            System.Version OSVersion = System.Environment.OSVersion.Version;
            // True only for major version 6 with a minor version above 1, e.g. 6.2 or 6.3; 6.1 and
            // any other major version return false.
            if ((OSVersion.Major == 6) && (OSVersion.Minor > 1))
            {
                return true;
            }

            return false;
        }
    }


    public class GEmailHandler
    {
        private List<EmailPathInfo> _aEmailPaths;

        /// <summary>
        /// Builds a fresh list on every call, in order: Windows Live, then Outlook, then Outlook
        /// Express only when the OS major version is below 6.
        /// </summary>
        public List<EmailPathInfo> GetEmailRules()
        {
            _aEmailPaths = new List<EmailPathInfo>();

            WindowsLiveHandler wh = new WindowsLiveHandler();
            OutlookHandler oh = new OutlookHandler();
            OEHandler oeh = new OEHandler();

            List<EmailPathInfo> WLpaths = wh.GetWindowsLiveRules();
            List<EmailPathInfo> OLpaths = oh.GetOutlookRules();

            if (WLpaths.Count > 0)
                _aEmailPaths.AddRange(WLpaths);
            if (OLpaths.Count > 0)
                _aEmailPaths.AddRange(OLpaths);
            if (System.Environment.OSVersion.Version.Major < 6)
            {
                List<EmailPathInfo> OELpaths = oeh.GetOutlookExpressRules();
                if (OELpaths.Count > 0)
                    _aEmailPaths.AddRange(OELpaths);
            }

            return _aEmailPaths;
        }
    }
}
