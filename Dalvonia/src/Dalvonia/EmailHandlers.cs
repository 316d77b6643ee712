using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvonia
{
    // The mail stores of each mail program that GEmailHandler collects: a folder rule with a mask,
    // for each store folder that exists on this machine.
    internal static class EmailStoreRules
    {
        internal static List<EmailPathInfo> Find(string mask, params string[] folders)
        {
            List<EmailPathInfo> rules = new List<EmailPathInfo>();
            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder))
                    continue;
                EmailPathInfo rule = new EmailPathInfo();
                rule.FullPath = LanreNor.PathHelper.AddBS(folder);
                rule.pathType = EmailPathInfo.PathType.TypeFolder;
                rule.Mask = mask;
                rules.Add(rule);
            }
            return rules;
        }

        internal static string Local(params string[] parts)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.Combine(parts));
        }
    }

    public class WindowsLiveHandler
    {
        public List<EmailPathInfo> GetWindowsLiveRules()
        {
            return EmailStoreRules.Find("*.*", EmailStoreRules.Local("Microsoft", "Windows Live Mail"));
        }
    }

    public class OutlookHandler
    {
        public List<EmailPathInfo> GetOutlookRules()
        {
            return EmailStoreRules.Find("*.pst;*.ost", EmailStoreRules.Local("Microsoft", "Outlook"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Outlook Files"));
        }
    }

    public class OEHandler
    {
        public List<EmailPathInfo> GetOutlookExpressRules()
        {
            return EmailStoreRules.Find("*.dbx", EmailStoreRules.Local("Identities"));
        }
    }
}
