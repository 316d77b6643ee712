/*
 * Holds a user's login and machine details in UserInfo and turns the name, password and GUID into
 * a small XML settings document. GetXMLNode is the entry point. It builds that document through
 * CreateListRequest, but returns null whether building succeeds or throws. Files is a plain record
 * of one listed item, with its name, path, size, date and a set of category flags.
 */
using System;
using System.Xml;
using static Dalvonia.CommonTypes.MachineInfo;
using static QuavaNix.BrowserManage;

namespace Dalvonia
{
    public class GetFilesAndFolders
    {
        #region UserInfo Class

        /// <summary>
        /// A plain holder of login details: every value is a public property over a private field,
        /// and the strings start empty rather than null.
        /// </summary>
        public class UserInfo
        {
            public PlanInfo PlanInfo { get; set; }

            private string _UserName = string.Empty;

            private string _Password = string.Empty;

            private string _GUID = string.Empty;

            private string _EncryptionPassword = string.Empty;

            private string _server = string.Empty;

            private bool _bIsEncrypted;

            private bool _bIsManualLogin;

            private FlagsNumbers _machineFlags;

            private MachineStatus _machineStatus;

            public UserInfo()
            {

            }

            /// <summary>
            /// Copies each field of info one by one, so later changes to info's own fields do not
            /// reach this instance; PlanInfo is assigned directly from info.
            /// </summary>
            public UserInfo(UserInfo info)
            {

                _UserName = info.UserName;
                _Password = info.Password;
                _GUID = info._GUID;
                _EncryptionPassword = info._EncryptionPassword;
                _server = info._server;
                _bIsEncrypted = info._bIsEncrypted;
                _machineFlags = info._machineFlags;
                _machineStatus = info._machineStatus;
                _bIsManualLogin = info._bIsManualLogin;

                PlanInfo = info.PlanInfo;
            }

            public string UserName
            {
                get { return _UserName; }
                set { _UserName = value; }
            }
            public string Password
            {
                get { return _Password; }
                set { _Password = value; }
            }
            public string GUID
            {
                get { return _GUID; }
                set { _GUID = value; }
            }
            public bool IsEncrypted
            {
                get { return _bIsEncrypted; }
                set { _bIsEncrypted = value; }
            }
            public bool IsManualLogin
            {
                get { return _bIsManualLogin; }
                set { _bIsManualLogin = value; }
            }
            public string EncryptionPassword
            {
                get { return _EncryptionPassword; }
                set { _EncryptionPassword = value; }
            }
            public string Server
            {
                get { return _server; }
                set { _server = value; }
            }
            public FlagsNumbers MachineFlags
            {
                get { return _machineFlags; }
                set { _machineFlags = value; }
            }
            public MachineStatus MachineStatus
            {
                get { return _machineStatus; }
                set { _machineStatus = value; }
            }

            /// <summary>
            /// Resets only the five string values to empty. The encryption and manual-login flags,
            /// machine flags, machine status and PlanInfo keep their values.
            /// </summary>
            public void Clear()
            {
                UserName = string.Empty;
                Password = string.Empty;
                GUID = string.Empty;
                EncryptionPassword = string.Empty;
                Server = string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// The request string returned by CreateListRequest is discarded, and any exception from
        /// building it, such as one from a null Info, is caught, so callers get null in every case.
        /// </summary>
        public XmlNode GetXMLNode(string path, string NexMarker, UserInfo Info)
        {
            try
            {
                CreateListRequest(Info);
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Produces an XML declaration followed by Root, which holds Settings with Username,
        /// Password, GUID and TimeStamp children in that order; OuterXml returns the whole document
        /// as one string.
        /// </summary>
        private string CreateListRequest(UserInfo Info)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode declarationNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(declarationNode);
            XmlElement getElem = doc.CreateElement("Root");
            XmlElement settingsElem = doc.CreateElement("Settings");

            XmlElement unameElem = doc.CreateElement("Username");
            // Setting InnerText escapes markup characters, so a name or password containing < or &
            // still yields well-formed XML.
            unameElem.InnerText = Info.UserName;
            settingsElem.AppendChild(unameElem);

            XmlElement passElem = doc.CreateElement("Password");
            passElem.InnerText = Info.Password;
            settingsElem.AppendChild(passElem);

            XmlElement guidElem = doc.CreateElement("GUID");
            guidElem.InnerText = Info.GUID;
            settingsElem.AppendChild(guidElem);

            XmlElement tstmpElem = doc.CreateElement("TimeStamp");
            // The timestamp is a fixed literal rather than a value read from the clock, so every
            // request built here carries the same value.
            tstmpElem.InnerText = "1333031258";
            settingsElem.AppendChild(tstmpElem);

            getElem.AppendChild(settingsElem);
            // Root is appended after the declaration; an XmlDocument accepts only one element at
            // top level, so Root becomes the document element.
            doc.AppendChild(getElem);
            return doc.OuterXml;
        }
    }

    /// <summary>
    /// Fields are plain and set directly by other code; each category flag starts false until
    /// something sets it.
    /// </summary>
    class Files
    {
        internal string Name;
        internal string Text;
        internal DateTime ModificationDate;
        internal string Type;
        internal ulong Size;
        internal bool IsFile;
        internal bool IsDesktop = false;
        internal bool IsDocuments = false;
        internal bool IsPhotos = false;
        internal bool IsVideos = false;
        internal bool IsMusic = false;
        internal bool IsNetwork = false;
        internal bool IsColdStorage = false;
        internal bool IsColdStorageRoot = false;
        internal bool IsDeleted = false;
        internal string FilePath;
    }
}
