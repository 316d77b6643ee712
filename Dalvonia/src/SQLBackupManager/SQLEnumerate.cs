using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Dalvonia.CommonTypes;

namespace Dalvonia.SQLBackupManager
{
    // Lists the SQL Server instances of this machine, as MACHINE\INSTANCE, from their instance names in the registry.
    public class SQLEnumerate
    {
        public List<string> findLocalServers()
        {
            List<string> servers = new List<string>();
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    if (key != null)
                    {
                        foreach (string instance in key.GetValueNames())
                        {
                            servers.Add(Environment.MachineName + "\\" + instance);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed listing local SQL Server instances", ex);
            }
            return servers;
        }
    }
}
