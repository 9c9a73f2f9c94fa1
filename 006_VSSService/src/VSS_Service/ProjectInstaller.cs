/*
 * Registers the service to run as LocalSystem with automatic start. After install it creates the
 * machine key and starts the service; before uninstall it deletes the key and stops the service.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace VSS_Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The key is written before the service starts, so it exists for the first run. The
        /// service is looked up by the executing assembly's name.
        /// </summary>
        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            SecureKeyManager.CreateAndSaveKey();
            ServiceController sc = new ServiceController
            {
                ServiceName = Assembly.GetExecutingAssembly().GetName().Name
            };

            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                sc.Start();
            }
            sc.Dispose();
        }

        /// <summary>
        /// Deletes the key first, then stops the service only if it is running or starting.
        /// </summary>
        private void serviceInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
            // 刪除金鑰
            SecureKeyManager.DeleteKey();
            ServiceController sc = new ServiceController
            {
                ServiceName = Assembly.GetExecutingAssembly().GetName().Name
            };

            if (sc.Status == ServiceControllerStatus.Running ||
                sc.Status == ServiceControllerStatus.StartPending)
            {
                sc.Stop();
            }
            sc.Dispose();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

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
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            var serviceProcessInstaller1 = new ServiceProcessInstaller();

            // 
            // serviceProcessInstaller1
            // 
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceProcessInstaller1.AfterInstall += serviceProcessInstaller1_AfterInstall;

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "ABP_VSS_Service";
            this.serviceInstaller1.DisplayName = "ABP_VSS_Service";
            this.serviceInstaller1.ServiceName = "ABP_VSS_Service";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += serviceInstaller1_AfterInstall;
            this.serviceInstaller1.BeforeUninstall += serviceInstaller1_BeforeUninstall;

            this.Installers.AddRange(new Installer[] {
                this.serviceInstaller1,
                serviceProcessInstaller1});
        }
    }
}
