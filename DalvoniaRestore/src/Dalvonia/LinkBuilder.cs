/*
 * Opens the product's web pages that the window links to (forgot password, contact support,
 * upgrade, troubleshooting ...). A page is named by its link id and served by the account's
 * online service; an explicit address is opened as it is (by the desktop's opener, xdg-open, on Linux).
 */
using System;
using System.Diagnostics;

namespace Dalvonia
{
    public class LinkBuilder
    {
        /// <summary>
        /// The link id of an error that names no page of its own.
        /// </summary>
        public const int LINK_DALVONIA2_UNSPECIFIED = -1;

        private static readonly LinkBuilder _instance = new LinkBuilder();

        public static LinkBuilder GetInstance()
        {
            return _instance;
        }

        public void GoLinkId(int linkId)
        {
            Settings settings = Settings.GetInstance();
            Uri service = new Uri(settings._Configurations.OnlineServiceURL);
            GoURL(string.Format("{0}://{1}/Link?ID={2}&SourceID={3}", service.Scheme, service.Authority, linkId, settings._Configurations.LinkSourceID));
        }

        public void GoURL(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            try
            {
                // Mono's shell execute opens no address on Linux: the desktop's opener does.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
                else
                    Process.Start(url);
            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed opening " + url, ex);
            }
        }
    }
}
