using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dalvonia.WifiManager
{
    // The Wi-Fi side of the allowed-connections policy. The networks allowed are the features'
    // AppConfig:AllowedSSIDs (';' separated); with none listed, or when the machine is not on a
    // Wi-Fi network, every connection is allowed. The current network's name comes from iwgetid.
    public class WifiManager
    {
        public bool IsSSIDAllowed()
        {
            string allowed = Convert.ToString(Settings.GetInstance().GetValue("AppConfig:AllowedSSIDs"));
            if (string.IsNullOrEmpty(allowed))
                return true;
            string ssid = GetCurrentSSID();
            if (string.IsNullOrEmpty(ssid))
                return true;
            List<string> ssids = new List<string>(allowed.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            return ssids.Exists(s => string.Equals(s.Trim(), ssid, StringComparison.Ordinal));
        }

        private static string GetCurrentSSID()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("iwgetid", "-r")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode == 0 ? output.Trim() : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
