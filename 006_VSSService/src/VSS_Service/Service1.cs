/*
 * Windows service whose start and stop only start and stop the named-pipe server. OnStart returns
 * at once because the server loop runs on the thread pool.
 */
using ABP_VSS_Service.NamePipe;
using System.ComponentModel;
using System.ServiceProcess;
using System.Windows.Forms;

namespace VSS_Service
{
    public class Service1 : ServiceBase
    {
        private IContainer components;
        private ContextMenuStrip contextMenuStrip1;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            NamePipeController.StartServer();
        }

        protected override void OnStop()
        {
            NamePipeController.StopServer();
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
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


        /// <summary>
        /// Sets ServiceName in code; the installer's ServiceInstaller assigns the registered name
        /// separately.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // Service1
            // 
            this.ServiceName = "Service1";
        }
    }
}
