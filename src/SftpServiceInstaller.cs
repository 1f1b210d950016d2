/*
 * Registers the SFTP service with the Windows service manager at install time, running it under
 * LocalSystem with manual start and the same SftpConstants.SERVER_NAME that SftpService uses.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using ValteMex.Sftp.Shared;

namespace ValteMex.Sftp.Service
{
    [RunInstaller(true)]
    public class SftpServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller SftpServiceProcessInstaller;
        private ServiceInstaller SftpServiceInstallerObject;

        public SftpServiceInstaller()
        {
            InitializeComponent();

            // These values replace the placeholder name set in InitializeComponent, so they must
            // be assigned after that call; the name has to match the service's own ServiceName.
            SftpServiceInstallerObject.ServiceName = SftpConstants.SERVER_NAME;
            SftpServiceInstallerObject.Description = "Provides SFTP and SCP services.";
            SftpServiceInstallerObject.DisplayName = "ValteMex SFTP/SCP Server";
            SftpServiceInstallerObject.StartType = ServiceStartMode.Manual;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SftpServiceProcessInstaller = new ServiceProcessInstaller();
            SftpServiceInstallerObject = new ServiceInstaller();

            SftpServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            SftpServiceProcessInstaller.Password = null;
            SftpServiceProcessInstaller.Username = null;
            SftpServiceInstallerObject.ServiceName = "Service1";
            Installers.AddRange(new Installer[] { SftpServiceProcessInstaller, SftpServiceInstallerObject });
        }
    }
}
