using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace AFSService
{
    using Microsoft.Win32;
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller AFSProcessInstaller;
        private ServiceInstaller AFSServiceInstaller;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Initiates the installer.
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            //Creates the process installer instance and sets its elements.
            AFSProcessInstaller = new ServiceProcessInstaller();
            AFSProcessInstaller.Account = ServiceAccount.LocalSystem;
            AFSProcessInstaller.Password = null;
            AFSProcessInstaller.Username = null;
            //Creates the service installer and sets its elements.
            AFSServiceInstaller = new ServiceInstaller();
            AFSServiceInstaller.ServiceName = "Renlaza File Server Synchronization Service";
            AFSServiceInstaller.StartType = ServiceStartMode.Automatic;
            AFSServiceInstaller.AfterInstall += new InstallEventHandler(AFSServiceInstaller_AfterInstall);
            //Adds the process and service installers.
            this.Installers.AddRange(new Installer[] { AFSProcessInstaller, AFSServiceInstaller });
        }
        /// <summary>
        /// Metodo que inicializa el servicio automaticamente.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void AFSServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            string serviceName = "Renlaza File Server Synchronization Service";
            using (RegistryKey system = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\" + serviceName, true))
            {
                // A DelayedAutostart value of 1 makes Windows start this automatic service after
                // the other automatic services, not with them at boot.
                system.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
            }
        }
    }
}
