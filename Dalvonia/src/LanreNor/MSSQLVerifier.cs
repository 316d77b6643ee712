using Microsoft.Win32;

namespace LanreNor
{
    // Tells whether SQL Server is installed on this machine, from its instance names in the registry.
    public static class MSSQLVerifier
    {
        public static bool IsMSSQLInstalled()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                    return key != null && key.GetValueNames().Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
