/*
 * Builds and submits an online request that signs up and activates this machine with an account
 * token. Callers set the settings through SetSettings and the token, policy and limits through
 * SetParams before calling vSendOnlineHandlerRequest, because those stored fields feed the two XML
 * documents it passes to oDalvoniaManager. The action document is assembled as an XML string
 * holding credentials, token, policy, limits, build number, first active MAC and IPv4 address,
 * platform folder paths and, in one settings mode, de-duplicated storage device serials. The
 * manager's completion and error callbacks are forwarded unchanged to this handler's own events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Dalvonia.DataXMlHandler;
using Dalvonia.CommonTypes;
using LanreNor;
using ZetaLongPaths;
using System.Diagnostics;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;

namespace Dalvonia
{
    /// <summary>
    /// Online handler for token-based activation; it keeps no result state, and outcomes arrive
    /// only through the forwarded events.
    /// </summary>
    internal class ActivateWithToken : OnlineHandlerBase
    {
        /// <summary>
        /// Supplied by SetSettings and used only for the settings document; the action builder
        /// reads Settings.GetInstance() instead.
        /// </summary>
        private Settings thisSettings;
        private string _token;
        private string _policyName;
        /// <summary>
        /// Unsigned limits where 0 is the default; in intelli mode a 0 is sent as "-1" rather than
        /// "0".
        /// </summary>
        private UInt64 _instantLimit;
        private UInt64 _coldLimit;

        /// <summary>
        /// Handlers are attached before vPrepareActions so that a completion or error raised while
        /// the actions run reaches this object.
        /// </summary>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {

            oDalvoniaManager.MetaFunctionCompleteEvent += new LanreNor.SharedEvents.MetaFunctionsCompleteDelegate(oDalvoniaManager_MetaFunctionCompleteEvent);
            oDalvoniaManager.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oDalvoniaManager_ErrorOccurred);
            // The settings document comes first and the activation action second; both builders
            // read fields that must already be set.
            oDalvoniaManager.vPrepareActions(
                new System.Xml.XmlDocument[] {
                    xDocCreateSettingsXMLforOMCall(thisSettings,false,false),
                    xDocCreateActivateActionXML(oMachineInfo)
                }, true);
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Values are stored as given with no checks; the token and policy name later go into CDATA
        /// sections without passing through sEscapeCData.
        /// </summary>
        public void SetParams(string token, string policyName, UInt64 instantLimit, UInt64 coldLimit)
        {
            _token = token;
            _policyName = policyName;
            _instantLimit = instantLimit;
            _coldLimit = coldLimit;
        }

        /// <summary>
        /// Policy comparison is not part of this handler and always throws NotSupportedException.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Relays the manager's error code and message unchanged to OnlineHandlerErrorEvent.
        /// </summary>
        void oDalvoniaManager_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        /// <summary>
        /// Relays the manager's raw result string unchanged to OnlineHandlerActionCompleteEvent.
        /// </summary>
        void oDalvoniaManager_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            OnlineHandlerActionCompleteEvent(sMetaActionResult);
        }

        /// <summary>
        /// Reports ready only when the lock file is absent, so it returns false while the file at
        /// sLockFilePath exists.
        /// </summary>
        public override bool bCheckStatus(string sLockFilePath)
        {
            return (!ZlpIOHelper.FileExists(sLockFilePath));
        }

        #region OnlineHandler Required Members

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;

        #endregion

        #region Helper functions
        /// <summary>
        /// Gets a header document from xmlDocBuildActionHeader, builds the client payload as text,
        /// parses it into a ClientXml element and appends it under OnlineApi/Action. If anything
        /// throws, the error is logged and the document is returned as it stood, which may lack
        /// ClientXml or be null if the header call failed.
        /// </summary>
        private XmlDocument xDocCreateActivateActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument oActionDocument = null;
            StringBuilder sbActionXML = new StringBuilder();

            try
            {
                string sGUID = Guid.NewGuid().ToString();
                oActionDocument = xmlDocBuildActionHeader("MetaFunction", 1, "");

                //Find the build number
                Settings settings = Settings.GetInstance();
                // The build number is the file version of the main executable under the root
                // directory.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(settings._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                //Locate the Action Node
                XmlElement actionNode = (XmlElement)oActionDocument.SelectSingleNode("OnlineApi/Action");

                XmlElement xElemActionHolder = oActionDocument.CreateElement("ClientXml");

                //HANDLING intelli, making the limit -1 if it used to be 0 (default meaning unlimited)
                string instantLimit = _instantLimit.ToString();
                // Example: in intelli mode with _instantLimit 0 the element carries "-1"; with 500
                // it carries "500"; outside intelli mode 0 stays "0".
                if (settings.IsIntelli() && _instantLimit == 0)
                {
                    instantLimit = "-1";
                }
                //HANDLING intelli, making the limit -1 if it used to be 0 (default meaning unlimited)
                string coldLimit = _coldLimit.ToString();
                if (settings.IsIntelli() && _coldLimit == 0) //default is unchanged and meaning unlimited
                {
                    coldLimit = "-1";
                }
                sbActionXML.Append("<Root><Settings>");
                sbActionXML.Append("<Action>SignupAndActivateByToken</Action>");
                sbActionXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // Email and password pass through sEscapeCData before being wrapped; the GUID and
                // system account are inserted directly.
                sbActionXML.Append("<Email><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></Email>");
                sbActionXML.Append("<Password><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></Password>");
                sbActionXML.Append("<AccountToken><![CDATA[" + _token + "]]></AccountToken>");
                sbActionXML.Append("<PolicyName><![CDATA[" + _policyName + "]]></PolicyName>");
                sbActionXML.Append("<InstantLimit><![CDATA[" + instantLimit + "]]></InstantLimit>");
                sbActionXML.Append("<ColdLimit><![CDATA[" + coldLimit + "]]></ColdLimit>");
                sbActionXML.Append("<SystemAccount><![CDATA[" + oMachineInfo.SystemAccount + "]]></SystemAccount>");
                sbActionXML.Append("<BuildNumber><![CDATA[" + fileVersionInfo.FileVersion.ToString() + "]]></BuildNumber>");
                sbActionXML.Append("<MACAddress><![CDATA[" + GetMacAddress() + "]]></MACAddress>");
                sbActionXML.Append("<Proxy><![CDATA[" + GetIPAddress() + "]]></Proxy>");
                // Flags is always 0 and IsDeploy always 1 for this request.
                sbActionXML.Append("<Flags>0</Flags>");
                sbActionXML.Append("<IsServer><![CDATA[" + (settings.IsServerMode() ? "1" : "0") + "]]></IsServer>");
                sbActionXML.Append("<IsDeploy><![CDATA[1]]></IsDeploy>");

                // The Mac branch adds an IsMac marker and omits the public folders and
                // UserProfilePath that the other branch sends.
                if (Platform.IsMacRunning()) 
                {
                    sbActionXML.Append("<IsMac>Mac</IsMac>");
                    sbActionXML.Append("<DesktopPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sbActionXML.Append("<DocumentsPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sbActionXML.Append("<PicturesPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");
                    // The videos path is derived as a "Videos" sibling of the documents folder,
                    // e.g. "/Users/x/Documents" gives parent "/Users/x" and then
                    // "/Users/x/Videos".
                    sbActionXML.Append("<VideosPath><![CDATA[" + ZlpPathHelper.Combine(ZlpPathHelper.GetParentPath(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal)).ToString(), "Videos") + "]]></VideosPath>");
                    sbActionXML.Append("<MusicPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");

                    sbActionXML.Append("<ProgramDataPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sbActionXML.Append("<ProgramFilesX86Path><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sbActionXML.Append("<ProgramFilesX64Path><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sbActionXML.Append("<WindowsPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "]]></WindowsPath>");

                    sbActionXML.Append("<ComputerName><![CDATA[" + System.Environment.MachineName + "]]></ComputerName>");
                    // OS version text is sent Base64-encoded, as are the serials and device IDs
                    // further down.
                    sbActionXML.Append("<WinVersion><![CDATA[" + vEncodeTo64(System.Environment.OSVersion.VersionString) + "]]></WinVersion>");
                    sbActionXML.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }
                else
                {
                    // Env Way
                    sbActionXML.Append("<DesktopPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "]]></DesktopPath>");
                    sbActionXML.Append("<DocumentsPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "]]></DocumentsPath>");
                    sbActionXML.Append("<PicturesPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) + "]]></PicturesPath>");

                    string sZVideoPath = "";
                    // SHGetFolderPath way
                    try
                    {
                        int temp;
                        // A 32000-character buffer is filled by the native folder lookup; any
                        // exception is swallowed and leaves an empty VideosPath element.
                        StringBuilder szFolpath = new StringBuilder(32000);
                        temp = 14;
                        Settings.SHGetFolderPath(IntPtr.Zero, temp, IntPtr.Zero, 0, szFolpath);
                        sZVideoPath = szFolpath.ToString();
                    }
                    catch (Exception) { }
                    sbActionXML.Append("<VideosPath><![CDATA[" + sZVideoPath + "]]></VideosPath>");

                    sbActionXML.Append("<MusicPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic) + "]]></MusicPath>");
                    sbActionXML.Append("<ProgramDataPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "]]></ProgramDataPath>");
                    sbActionXML.Append("<ProgramFilesX86Path><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX86Path>");
                    sbActionXML.Append("<ProgramFilesX64Path><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "]]></ProgramFilesX64Path>");
                    sbActionXML.Append("<WindowsPath><![CDATA[" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "]]></WindowsPath>");

                    //Get Public Folders
                    string publicPath;
                    // Each public folder element is added only when its directory exists; a
                    // failure while checking is logged and that element is simply left out.
                    publicPath = DataXMlHandler.XmlProfileDataSource.GetAllUsersFolder(DataXMlHandler.XmlProfileDataSource.CSIDL_COMMON_MUSIC);
                    try
                    {
                        if (ZlpIOHelper.DirectoryExists(publicPath))
                            sbActionXML.Append("<PublicMusicPath><![CDATA[" + publicPath + "]]></PublicMusicPath>");
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public music path: " + publicPath, e);
                    }

                    publicPath = DataXMlHandler.XmlProfileDataSource.GetAllUsersFolder(DataXMlHandler.XmlProfileDataSource.CSIDL_COMMON_PICTURES);
                    try
                    {
                        if (ZlpIOHelper.DirectoryExists(publicPath))
                            sbActionXML.Append("<PublicPicturesPath><![CDATA[" + publicPath + "]]></PublicPicturesPath>");
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public pictures path: " + publicPath, e);
                    }

                    publicPath = DataXMlHandler.XmlProfileDataSource.GetAllUsersFolder(DataXMlHandler.XmlProfileDataSource.CSIDL_COMMON_VIDEO);
                    try
                    {
                        if (ZlpIOHelper.DirectoryExists(publicPath))
                            sbActionXML.Append("<PublicVideosPath><![CDATA[" + publicPath + "]]></PublicVideosPath>");
                    }
                    catch (Exception e)
                    {
                        CoreStaticMembers.ologger.LogException("Invalid public videos path: " + publicPath, e);
                    }

                    //Get User profile Folders
                    sbActionXML.Append("<UserProfilePath><![CDATA[" + Platform.GetUserProfilePath() + "]]></UserProfilePath>");


                    sbActionXML.Append("<ComputerName><![CDATA[" + System.Environment.MachineName + "]]></ComputerName>");
                    try
                    {
                        // Sends the OS name plus bitness, e.g. "<name> 64-bit", Base64-encoded; if
                        // OSInfo throws, an empty WinVersion element is written instead.
                        sbActionXML.Append("<WinVersion><![CDATA[" + vEncodeTo64(OSInfo.Name + " " + OSInfo.Bits + "-bit") + "]]></WinVersion>");
                    }
                    catch
                    {
                        sbActionXML.Append("<WinVersion></WinVersion>");
                    }
                    
                    sbActionXML.Append("<ComputerType><![CDATA[" + nGetMachineTypeLaptoporDesktop() + "]]></ComputerType>");
                }

                // In Polar mode the drive list must be complete before serials are read, so
                // enumeration is started when neither loaded nor running, then the thread polls
                // once a second for as long as enumeration reports itself running.
                if (settings.IsPolar())
                {
                    if (!LocalDrivesEnumHandler.IsListLoaded && !LocalDrivesEnumHandler.IsEnumerating)
                        LocalDrivesEnumHandler.LoadLocalDrivesList(true);

                    while (LocalDrivesEnumHandler.IsEnumerating)
                        System.Threading.Thread.Sleep(1000);
                    sbActionXML.Append("<ArrayOfStorageDevices>");
                    List<string> serialNumbers = new List<string>();
                    foreach (DiskDrive diskDrive in LocalDrivesEnumHandler.LocalDevicesListWithIDs)
                    {
                        // Drives without a serial or PNP device ID are skipped, and serials are
                        // compared lower-cased, so "ABC" and "abc" produce a single StorageDevice
                        // entry.
                        if (!string.IsNullOrEmpty(diskDrive.SerialNumber) && !string.IsNullOrEmpty(diskDrive.PNPDeviceID) && !serialNumbers.Contains(diskDrive.SerialNumber.ToLower()))
                        {
                            sbActionXML.Append("<StorageDevice>");
                                sbActionXML.Append("<SerialNumber><![CDATA[" + vEncodeTo64(diskDrive.SerialNumber) + "]]></SerialNumber>");
                                sbActionXML.Append("<VolumeInfo><![CDATA[" + vEncodeTo64(diskDrive.PNPDeviceID) + "]]></VolumeInfo>");
                            sbActionXML.Append("</StorageDevice>");
                            serialNumbers.Add(diskDrive.SerialNumber.ToLower());
                        }
                    }
                    sbActionXML.Append("</ArrayOfStorageDevices>");
                }

                sbActionXML.Append("</Settings></Root>");

                //Create the ActionDataNode Xmlnode and assign its InnerXml to the ClientData string

                xElemActionHolder.InnerXml = sbActionXML.ToString();
                actionNode.AppendChild(xElemActionHolder);
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogException("Activate --- sCreateActivateActionXML Exception ::: ", e);
                // The partial payload is logged with the Password and AccountToken values replaced
                // by "***"; Singleline lets the pattern match values containing line breaks, and
                // the backreference pairs each opening tag with its own closing tag.
                CoreStaticMembers.ologger.LogException("Xml so far: " + Regex.Replace(sbActionXML.ToString(), "<(Password|AccountToken)><!\\[CDATA\\[.*?\\]\\]></\\1>", "<$1>***</$1>", RegexOptions.Singleline));
            }

            return oActionDocument;
        }

        /// <summary>
        /// Always yields 0, so every request reports the same computer type.
        /// </summary>
        private int nGetMachineTypeLaptoporDesktop()
        {
            int type = 0;
            return type;
        }

        /// <summary>
        /// Encodes the UTF-8 bytes as Base64, e.g. "abc" becomes "YWJj"; a null argument makes
        /// GetBytes throw.
        /// </summary>
        private string vEncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Takes the first Ethernet or Wi-Fi interface that is Up, in the order the system lists
        /// them; no match or any exception yields an empty string.
        /// </summary>
        private string GetMacAddress()
        {
            string address = string.Empty;

            try
            {
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    if ((networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet && networkInterface.OperationalStatus == OperationalStatus.Up)
                        || (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && networkInterface.OperationalStatus == OperationalStatus.Up))
                    {
                        address = ConvertToMAC(networkInterface.GetPhysicalAddress());
                        break;
                    }
                }
            }
            catch (Exception)
            {
                address = string.Empty;
            }

            return address;
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits joined by hyphens, e.g. {0x00, 0x1A, 0x2B}
        /// gives "00-1A-2B"; a null address gives "Not Available" and an empty one gives "".
        /// </summary>
        private string ConvertToMAC(PhysicalAddress address)
        {
            string stringAddress = string.Empty;

            if (address != null)
            {
                byte[] bytesAddress = address.GetAddressBytes();
                for (int i = 0; i < bytesAddress.Length; i++)
                {
                    stringAddress += bytesAddress[i].ToString("X2");
                    if (i != bytesAddress.Length - 1)
                        stringAddress += "-";
                }
            }
            else
                stringAddress = "Not Available";

            return stringAddress;
        }

        /// <summary>
        /// Resolves the local host name and returns its first IPv4 address, which is sent in the
        /// Proxy element; no IPv4 entry or a lookup failure gives an empty string.
        /// </summary>
        private string GetIPAddress()
        {
            string address = string.Empty;

            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());

                foreach (IPAddress ipAddress in hostEntry.AddressList)
                {
                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        address = ipAddress.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                address = string.Empty;
            }

            return address;
        }

        #endregion
    }
}
