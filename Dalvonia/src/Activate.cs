/*
 * Builds an activation request that describes this machine, sends it to the online service, and
 * passes the reply back to the caller. vSendOnlineHandlerRequest subscribes to the manager's
 * completion and error events, then gives the manager two documents: a settings document first and
 * the activation document second. xDocCreateActivateActionXML builds that second document's
 * ClientXml as one string of Settings elements, which is parsed in a single step at the end. These
 * elements hold the account fields, the build number, the first active wired or wireless MAC, the
 * first IPv4 address and a set of folder paths and OS details that depends on the platform. When
 * IsPolar is set, a list of storage devices with duplicates removed is also added. Replies come
 * back through the two handlers, which forward them to this handler's own events.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;

using ZetaLongPaths;

using LanreNor;

#endregion

namespace Dalvonia
{
    /// <summary>
    /// Online handler for activation; it relies on the base class for oDalvoniaManager, the header
    /// builder and sEscapeCData.
    /// </summary>
    class Activate : OnlineHandlerBase
    {
        #region OnlineHandlerBase Members

        /// <summary>
        /// The completion and error events are invoked without a null check, so a subscriber must
        /// be attached before the request is sent.
        /// </summary>
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// The handlers are attached before the actions are prepared, so a reply that arrives
        /// during preparation still reaches them.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            ((SharedEvents)oDalvoniaManager).MetaFunctionCompleteEvent += oDalvoniaManager_MetaFunctionCompleteEvent;
            ((SharedEvents)oDalvoniaManager).ErrorOccurred += oDalvoniaManager_ErrorOccurred;

            // The activation document is passed even when its builder failed, so it may be null or
            // lack a ClientXml element.
            oDalvoniaManager.vPrepareActions(new[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateActivateActionXML(oMachineInfo) }, true);
        }

        void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Passes the manager's code and message on unchanged.
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // The raw reply is logged and forwarded without parsing, so the caller has to check
            // any error code inside it.
            CoreStaticMembers.ologger.LogToFile("Received activation responce: " + sMetaActionResult);
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        public override bool bCheckStatus(string sLockFilePath)
        {
            // The status is true when the lock file is absent and false when it is present.
            if (!ZlpIOHelper.FileExists(sLockFilePath))
            {
                return true;
            }

            return false;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Builds the activation request for this machine
        /// </summary>
        /// <param name="oMachineInfo"></param>
        /// <returns></returns>
        XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            // Stays null if the header cannot be built; in that case the method returns null.
            XmlDocument xActionDoc = null;
            // Declared outside the try so that the catch can log how much text had been built.
            StringBuilder sbClientXMLInnerXML = new StringBuilder();

            try
            {
                // The header must contain an OnlineApi/Action node, because the ClientXml element
                // is appended to it.
                xActionDoc = xmlDocBuildActionHeader(MetaActions.MetaFunction.ToString(), 1, "");

                Settings setObj = Settings.GetInstance();

                // The path is joined by plain concatenation, so RootDirectory has to end with a
                // path separator.
                FileVersionInfo fileVersionObj = FileVersionInfo.GetVersionInfo(setObj._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                // SelectSingleNode returns null when the node is missing; the AppendChild at the
                // end then throws and the catch handles it.
                XmlElement xElAction = (XmlElement)xActionDoc.SelectSingleNode("OnlineApi/Action");
                XmlElement xElClientXML = xActionDoc.CreateElement("ClientXml");

                // Elements are added as text and parsed only once at the end, so a single bad
                // value makes the whole ClientXml fail to parse.
                sbClientXMLInnerXML.Append("<Root><Settings>");
                sbClientXMLInnerXML.Append("<Action>" + DalvoniaRequestActions.Activate + "</Action>");

                CoreStaticMembers.ologger.LogToFile("GUID: " + oMachineInfo.MachineGUID);
                // Values the user enters pass through sEscapeCData before they go inside CDATA;
                // most values read from the system further down go in without it.
                sbClientXMLInnerXML.Append("<GUID><![CDATA[" + sEscapeCData(oMachineInfo.MachineGUID) + "]]></GUID>");

                // the account email lets the server link the machine to an existing account instead of relying on the GUID
                CoreStaticMembers.ologger.LogToFile("EMAIL: " + oMachineInfo.AccountEmail);
                sbClientXMLInnerXML.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");

                // The activation code is sent only in server mode or for a system backup; other
                // requests have no ActivationCode element.
                if (Settings.GetInstance().IsServerMode() || Settings.GetInstance().IsSystemBackup())
                {
                    // send activation code if this is a server OR if it's a system backup
                    CoreStaticMembers.ologger.LogToFile("ActivationCode: ***");
                    sbClientXMLInnerXML.Append("<ActivationCode><![CDATA[" + sEscapeCData(oMachineInfo.ActivationCode) + "]]></ActivationCode>");
                }
                // The password and the system account are sent in every mode.
                sbClientXMLInnerXML.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbClientXMLInnerXML.Append("<SystemAccount><![CDATA[" + sEscapeCData(oMachineInfo.SystemAccount) + "]]></SystemAccount>");

                CoreStaticMembers.ologger.LogToFile("Client Version: " + fileVersionObj.FileVersion.ToString());
                sbClientXMLInnerXML.Append("<BuildNumber><![CDATA[" + fileVersionObj.FileVersion.ToString() + "]]></BuildNumber>");

                // GetMacAddress runs once for the log and again for the XML, and each call
                // enumerates the interfaces again.
                CoreStaticMembers.ologger.LogToFile("MAC Address: " + GetMacAddress());
                sbClientXMLInnerXML.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");

                CoreStaticMembers.ologger.LogToFile("IP: " + GetIPAddress());
                // The first IPv4 address is sent inside the Proxy element.
                sbClientXMLInnerXML.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");

                CoreStaticMembers.ologger.LogToFile("Flags: 0");
                sbClientXMLInnerXML.Append("<Flags>0</Flags>");

                // LoginMethod holds the numeric value of the ActType enum, not its name.
                sbClientXMLInnerXML.Append("<LoginMethod><![CDATA[" + ((int)oMachineInfo.ActType) + "]]></LoginMethod>");
                sbClientXMLInnerXML.Append("<Email3><![CDATA[" + sEscapeCData(oMachineInfo.Email3) + "]]></Email3>");

                // A system backup always reports IsServer as 1. Otherwise the value is 1 in server
                // mode and 0 if not.
                if (!Settings.GetInstance().IsSystemBackup())
                    sbClientXMLInnerXML.Append("<IsServer><![CDATA[" + (setObj.IsServerMode() ? "1" : "0") + "]]></IsServer>");
                else
                    sbClientXMLInnerXML.Append("<IsServer><![CDATA[1]]></IsServer>");

                // A system backup sends every folder element empty but still sends the machine
                // name, OS string and computer type.
                if (Settings.GetInstance().IsSystemBackup())
                {
                    // these tags are not used when systembackup
                    sbClientXMLInnerXML.Append("<DesktopPath><![CDATA[" + "]]></DesktopPath>");
                    sbClientXMLInnerXML.Append("<DocumentsPath><![CDATA[" + "]]></DocumentsPath>");
                    sbClientXMLInnerXML.Append("<PicturesPath><![CDATA[" + "]]></PicturesPath>");
                    sbClientXMLInnerXML.Append("<VideosPath><![CDATA[" + "]]></VideosPath>");
                    sbClientXMLInnerXML.Append("<MusicPath><![CDATA[" + "]]></MusicPath>");
                    sbClientXMLInnerXML.Append("<ProgramDataPath><![CDATA[" + "]]></ProgramDataPath>");
                    sbClientXMLInnerXML.Append("<ProgramFilesX86Path><![CDATA[" + "]]></ProgramFilesX86Path>");
                    sbClientXMLInnerXML.Append("<ProgramFilesX64Path><![CDATA[" + "]]></ProgramFilesX64Path>");
                    sbClientXMLInnerXML.Append("<WindowsPath><![CDATA[" + "]]></WindowsPath>");

                    // system machine name
                    sbClientXMLInnerXML.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");

                    //send OSVersion
                    sbClientXMLInnerXML.Append("<WinVersion><![CDATA[" + vEncodeTo64(Environment.OSVersion.VersionString) + "]]></WinVersion>");

                    // store computer type
                    sbClientXMLInnerXML.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    //UNIX PLATFORMS
                    if (Platform.IsMacRunning())
                    {
                        // The IsMac marker appears only in this branch; the other branches never
                        // send it.
                        sbClientXMLInnerXML.Append("<IsMac>Mac</IsMac>");
                        sbClientXMLInnerXML.Append("<DesktopPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                        sbClientXMLInnerXML.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                        sbClientXMLInnerXML.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                        // The videos folder is taken as a Videos folder next to the documents
                        // folder. If Personal were /Users/x/Documents, the parent /Users/x gives
                        // /Users/x/Videos.
                        sbClientXMLInnerXML.Append("<VideosPath><![CDATA[" + ZlpPathHelper.Combine(ZlpPathHelper.GetParentPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal)).ToString(), "Videos") + "]]></VideosPath>");
                        sbClientXMLInnerXML.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                        sbClientXMLInnerXML.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                        sbClientXMLInnerXML.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                        sbClientXMLInnerXML.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                        sbClientXMLInnerXML.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");

                        // system machine name
                        sbClientXMLInnerXML.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");

                        //send OSVersion
                        sbClientXMLInnerXML.Append("<WinVersion><![CDATA[" + vEncodeTo64(Environment.OSVersion.VersionString) + "]]></WinVersion>");

                        // store computer type
                        sbClientXMLInnerXML.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                    }
                    else
                    {
                        //WINDOWS
                        CoreStaticMembers.ologger.LogToFile("Listing Environment Paths");
                        // On Windows the OS string comes from OSInfo instead of
                        // Environment.OSVersion, and user profile and public folder elements are
                        // added.
                        sbClientXMLInnerXML.Append("<DesktopPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                        sbClientXMLInnerXML.Append("<DocumentsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                        sbClientXMLInnerXML.Append("<PicturesPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                        // the videos folder is read through the shell API
                        string sVideosPath = string.Empty;
                        try
                        {
                            // The StringBuilder's capacity sets the size of the output buffer that
                            // receives the path.
                            StringBuilder sbVideos = new StringBuilder(32000);
                            int CSIDLMYVIDEO = 0x000e;// [ 14 - My Videos], [FolderID='MyVideo']
                            // The call's return value is ignored. The result is checked below by
                            // testing whether the directory exists.
                            Settings.SHGetFolderPath(IntPtr.Zero, CSIDLMYVIDEO, IntPtr.Zero, 0, sbVideos);
                            sVideosPath = sbVideos.ToString();
                            // A path that does not exist, or any exception, sends an empty
                            // VideosPath element rather than leaving it out.
                            if (!ZlpIOHelper.DirectoryExists(sVideosPath))
                                sVideosPath = "";
                        }
                        catch (Exception)
                        {
                            sVideosPath = "";
                        }
                        sbClientXMLInnerXML.Append("<VideosPath><![CDATA[" + sVideosPath + "]]></VideosPath>");

                        sbClientXMLInnerXML.Append("<MusicPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                        sbClientXMLInnerXML.Append("<ProgramDataPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                        sbClientXMLInnerXML.Append("<ProgramFilesX86Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                        sbClientXMLInnerXML.Append("<ProgramFilesX64Path><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                        sbClientXMLInnerXML.Append("<WindowsPath><![CDATA[" + Environment.GetFolderPath(Environment.SpecialFolder.System) + "]]></WindowsPath>");


                        // get public folder paths for music, pictures, and videos
                        string sPubicPath = DataXMlHandler.XmlProfileDataSource.GetAllUsersFolder((int)Environment.SpecialFolder.CommonMusic);
                        // Each public folder element is added only when its directory exists. If
                        // it is missing or the check throws, the element is left out entirely
                        // rather than sent empty.
                        try
                        {
                            if (ZlpIOHelper.DirectoryExists(sPubicPath))
                                sbClientXMLInnerXML.Append("<PublicMusicPath><![CDATA[" + sPubicPath + "]]></PublicMusicPath>");
                        }
                        catch (Exception exObj)
                        {
                            CoreStaticMembers.ologger.LogException("Invalid public music path: " + sPubicPath, exObj);
                        }

                        // The same variable is reused for each public folder, so each lookup
                        // overwrites the one before it.
                        sPubicPath = DataXMlHandler.XmlProfileDataSource.GetAllUsersFolder((int)Environment.SpecialFolder.CommonPictures);
                        try
                        {
                            if (ZlpIOHelper.DirectoryExists(sPubicPath))
                                sbClientXMLInnerXML.Append("<PublicPicturesPath><![CDATA[" + sPubicPath + "]]></PublicPicturesPath>");
                        }
                        catch (Exception exObj)
                        {
                            CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + sPubicPath, exObj);
                        }

                        sPubicPath = DataXMlHandler.XmlProfileDataSource.GetAllUsersFolder((int)Environment.SpecialFolder.CommonVideos);
                        try
                        {
                            if (ZlpIOHelper.DirectoryExists(sPubicPath))
                                sbClientXMLInnerXML.Append("<PublicVideosPath><![CDATA[" + sPubicPath + "]]></PublicVideosPath>");
                        }
                        catch (Exception exObj)
                        {
                            CoreStaticMembers.ologger.LogException("Invalid public videos path: " + sPubicPath, exObj);
                        }

                        sbClientXMLInnerXML.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");
                        // send Computer name
                        sbClientXMLInnerXML.Append("<ComputerName><![CDATA[" + Environment.MachineName + "]]></ComputerName>");
                        //send OSVersion
                        try
                        {
                            // Name and bit width are joined before encoding. For example, "Windows
                            // 10" with Bits 64 gives "Windows 10 64-bit", which is then encoded as
                            // Base64.
                            sbClientXMLInnerXML.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " " + OSInfo.Bits.ToString() + "-bit") + "]]></WinVersion>");
                        }
                        catch
                        {
                            // If OSInfo throws, an empty WinVersion element is sent so the element
                            // is still present.
                            sbClientXMLInnerXML.Append("<WinVersion></WinVersion>");
                        }

                        // store computer type
                        CoreStaticMembers.ologger.LogToFile("ComputerType: " + nGetMachineTypeLaptoporDesktop());
                        sbClientXMLInnerXML.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                    }
                }

                // Storage devices are listed only when IsPolar is set.
                if (setObj.IsPolar())
                {
                    // Starts loading the drive list only if it is neither loaded nor already being
                    // loaded, so two enumerations never overlap.
                    if (!LocalDrivesEnumHandler.IsListLoaded && !LocalDrivesEnumHandler.IsEnumerating)
                        LocalDrivesEnumHandler.LoadLocalDrivesList(true);

                    // Blocks the calling thread with one-second polls until enumeration ends; the
                    // loop has no limit, so the request cannot be built before then.
                    while (LocalDrivesEnumHandler.IsEnumerating)
                        Thread.Sleep(1000);

                    sbClientXMLInnerXML.Append("<ArrayOfStorageDevices>");
                    // Holds lower-cased serial numbers so that a drive seen more than once is
                    // listed only once. For example, "ABC1" and then "abc1" produce a single
                    // StorageDevice.
                    List<string> sSerialNumberList = new List<string>();
                    foreach (DiskDrive oDiskDrive in LocalDrivesEnumHandler.LocalDevicesListWithIDs)
                    {
                        // Drives with no serial number or no PNP device ID are skipped.
                        if (!string.IsNullOrEmpty(oDiskDrive.SerialNumber) && !string.IsNullOrEmpty(oDiskDrive.PNPDeviceID))
                        {
                            if (!sSerialNumberList.Contains(oDiskDrive.SerialNumber.ToLower()))
                            {
                                sbClientXMLInnerXML.Append("<StorageDevice>");
                                // The serial number and device ID are Base64 encoded, so any
                                // characters in them stay valid inside the XML.
                                sbClientXMLInnerXML.Append("<SerialNumber><![CDATA[" + vEncodeTo64(oDiskDrive.SerialNumber) + "]]></SerialNumber>");
                                sbClientXMLInnerXML.Append("<VolumeInfo><![CDATA[" + vEncodeTo64(oDiskDrive.PNPDeviceID) + "]]></VolumeInfo>");
                                sbClientXMLInnerXML.Append("</StorageDevice>");

                                sSerialNumberList.Add(oDiskDrive.SerialNumber.ToLower());
                            }
                        }
                    }
                    sbClientXMLInnerXML.Append("</ArrayOfStorageDevices>");
                }

                sbClientXMLInnerXML.Append("</Settings></Root>");

                // The whole string is parsed here. A parse error goes to the catch, and ClientXml
                // is not appended.
                xElClientXML.InnerXml = sbClientXMLInnerXML.ToString();

                xElAction.AppendChild(xElClientXML);
            }
            catch (Exception exObj)
            {
                // After a failure the document is returned as far as it was built: null if the
                // header failed, or a header with no ClientXml.
                CoreStaticMembers.ologger.LogException("Activate --- sCreateActivateActionXML Exception ::: ", exObj);
                CoreStaticMembers.ologger.LogException("Xml so far (length): " + sbClientXMLInnerXML.Length);
            }
            return xActionDoc;
        }

        int nGetMachineTypeLaptoporDesktop()
        {
            return 0;
        }

        /// <summary>
        /// Encodes the string as UTF-8 and then as Base64. For example, "Hi" gives bytes 0x48 0x69,
        /// which become "SGk=". A null input throws.
        /// </summary>
        string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Gets the Mac Address of the PC
        /// </summary>
        /// <returns></returns>
        string GetMacAddress()
        {
            // Stays empty when no interface matches or when enumeration throws.
            string sMAC = string.Empty;
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Takes the first interface, in enumeration order, that is Ethernet or
                    // Wireless80211 and is up; all other types are ignored.
                    if ((nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.OperationalStatus == OperationalStatus.Up) ||
                        (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && nic.OperationalStatus == OperationalStatus.Up))
                    {
                        sMAC = ConvertToMAC(nic.GetPhysicalAddress());
                        break;
                    }
                }
            }
            catch (Exception)
            {
                sMAC = "";
            }
            return sMAC;
        }

        /// <summary>
        /// Used to convert PhysicalAddress to string Mac with hyphen
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        string ConvertToMAC(PhysicalAddress address)
        {
            // Writes each byte as two upper-case hex digits joined by hyphens. For example, bytes
            // 00 1A 2B give "00-1A-2B". A null address gives "Not Available" and an empty byte
            // array gives "".
            string returnValue = string.Empty;
            if (address != null)
            {
                byte[] macBytes = address.GetAddressBytes();
                for (int i = 0; i < macBytes.Length; i++)
                {
                    returnValue += macBytes[i].ToString("X2");
                    if (i != macBytes.Length - 1)
                        returnValue += "-";
                }
            }
            else
                returnValue = "Not Available";
            return returnValue;
        }

        /// <summary>
        /// gets the IPV4 for the PC
        /// </summary>
        /// <returns></returns>
        string GetIPAddress()
        {
            // Resolves the local host name and returns the first IPv4 address. If there is none,
            // or the lookup throws, the result is an empty string.
            string sIP = string.Empty;
            try
            {
                foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        sIP = ip.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                sIP = "";
            }
            return sIP;
        }

        #endregion
    }
}
