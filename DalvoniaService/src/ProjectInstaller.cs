/*
 * Registers a Windows service that runs under the LocalSystem account and starts automatically,
 * with built-in defaults for its name, display name and description. The constructor first builds
 * the process installer and the service installer. It then looks for service.config beside the
 * running assembly. If that file exists, each non-empty element under root replaces the matching
 * default.
 */
using System;
using System.Xml;
using ZetaLongPaths;


namespace DalvoniaService
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        // Required designer variable.
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller DalvoniaService;
        public ProjectInstaller()
        {
            // This must run before the config is read, because the overrides are applied to the
            // installer objects it creates.
            InitializeComponent();


            // read the name/displayname/description
            string sFolderPath = System.Reflection.Assembly.GetExecutingAssembly().Location; // where the exe is located
            // This returns null when the location has no directory part, and then every default
            // stays as set.
            sFolderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(sFolderPath);
            if (sFolderPath == null)
                return; // cannot get the exe location

            const string configname = "service.config";
            string sPath = ZlpPathHelper.Combine(sFolderPath, configname);
            if (!ZlpIOHelper.FileExists(sPath))
                return;


            XmlDocument m_document = new XmlDocument();
            // A malformed file makes Load throw, so construction fails instead of falling back to
            // the defaults.
            m_document.Load(sPath);

            XmlNode node = m_document.SelectSingleNode("root/name");
            if (node != null && !String.IsNullOrEmpty(node.InnerText))
                DalvoniaService.ServiceName = node.InnerText;

            node = m_document.SelectSingleNode("root/displayname");
            if (node != null && !String.IsNullOrEmpty(node.InnerText))
                DalvoniaService.DisplayName = node.InnerText;

            node = m_document.SelectSingleNode("root/description");
            if (node != null && !String.IsNullOrEmpty(node.InnerText))
                DalvoniaService.Description = node.InnerText;
            node = m_document.SelectSingleNode("root/delayedstart");
            // The text is parsed as an integer first, so "1" turns delayed start on, "0" leaves it
            // off, and "true" throws a FormatException.
            if (node != null && !String.IsNullOrEmpty(node.InnerText))
                DalvoniaService.DelayedAutoStart = Convert.ToBoolean(Convert.ToInt32(node.InnerText));
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// This sets only the defaults, so config values applied later in the constructor take
        /// precedence.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.DalvoniaService = new System.ServiceProcess.ServiceInstaller();

            serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            this.DalvoniaService.Description = "Dalvonia Service, To backup and protect your system, check dalvonia.com for more info.";
            this.DalvoniaService.DisplayName = "Dalvonia Service";
            this.DalvoniaService.ServiceName = "Dalvonia 2 Service";
            this.DalvoniaService.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // Installers
            Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,this.DalvoniaService});
        }
        #endregion
    }
}
