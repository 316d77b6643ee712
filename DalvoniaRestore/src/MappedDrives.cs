using System;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using CSWindowsServiceRecoveryProperty;

namespace Dalvonia
{
    class MappedDrives
    {       
        private RegistryKey _pointerToRegistryKey(IntPtr hKey, bool writable, bool ownsHandle)
        {
            // Create a SafeHandles.SafeRegistryHandle from this pointer - this is a special wrapper around registry key pointers.
            var key = RegistryKey.FromHandle(new SafeRegistryHandle(hKey, true));

            return key;
        }

        public bool ConnectAllMappedDrives(IntPtr userToken, CommonWin32.PROFILEINFO profileInfo)
        {
            if(userToken == IntPtr.Zero)
            {
                return false;
            }

            IntPtr mappedDrivesKeyPtr = IntPtr.Zero;

            uint result = CSWindowsServiceRecoveryProperty.CommonWin32.RegOpenCurrentUser(0x20019, ref mappedDrivesKeyPtr);

            if (result == 0x00000000)
            {
                if (mappedDrivesKeyPtr != IntPtr.Zero)
                {
                    string networkPath = @"Network";

                    int hSubKey;
                    CSWindowsServiceRecoveryProperty.CommonWin32.RegOpenKeyEx(profileInfo.hProfile, networkPath, 0, 0x20019, out hSubKey);
                    
                    RegistryKey hNewKey = _pointerToRegistryKey((IntPtr)hSubKey, false, false);
                    
                    try
                    {
                        foreach (var subKeyName in hNewKey.GetSubKeyNames())
                        {
                            var localDrive = hNewKey.OpenSubKey(subKeyName);
                            if (localDrive != null)
                            {
                                string driveTarget = string.Format("{0}:", subKeyName);

                                string remotePath = (string)localDrive.GetValue("RemotePath");

                                try
                                {
                                    SessionLogger.LogString("Network drive found. Drive:" + driveTarget + " - Path: " + remotePath);

                                    DalvoniaService.NetworkDrive nd = new DalvoniaService.NetworkDrive();

                                    int error = nd.MapNetworkDrive(remotePath, driveTarget);

                                    if(error == 0 || error == 85)
                                    {
                                        SessionLogger.LogString("Drive mounted successfully");
                                    }
                                    else
                                    {
                                        SessionLogger.LogString("Network drive failed to mount. Error: " + error);
                                    }
                                    
                                }
                                catch (Exception driveEx)
                                {
                                    SessionLogger.LogException("Exception mounting drive", driveEx);
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        SessionLogger.LogException("Exception enumerating network drives", ex);
                    }

                    CommonWin32.CloseHandle((IntPtr)hSubKey);
                    CommonWin32.CloseHandle(mappedDrivesKeyPtr);

                    return true;
                }

                return true;
            }
            else
            {
                return true;
            }
        }

    }
}
