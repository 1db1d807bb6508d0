/*
 * Installer picked up by installation tools through RunInstallerAttribute. It registers the
 * service under the ServiceName constant with automatic start under LocalSystem, then tries to
 * start it right after installation. A failed start is written to the Application event log and
 * does not fail the install.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;

namespace TALVITRO.ProcessorAgent
{
    [System.ComponentModel.RunInstallerAttribute(true)]
    public partial class ProjectInstaller : Installer
    {

        /// <summary>
        /// ServiceController at 265 looks up this same constant, so the installed name and the name
        /// used to start the service stay equal.
        /// </summary>
        const string ServiceName = "TelnoVia Pinpad Agent";
        ServiceInstaller installer;

        public ProjectInstaller()
        {
            InitializeComponent();

            Installers.Add(GetServiceInstaller());
            Installers.Add(GetServicesProcessInstaller());

            // installer is assigned only inside GetServiceInstaller at 233; subscribing before
            // that call would throw NullReferenceException.
            installer.AfterInstall += ServiceInstaller_AfterInstall;
        }

        private ServiceInstaller GetServiceInstaller()
        {
            installer = new ServiceInstaller()
            {
                ServiceName = ServiceName,
                StartType = ServiceStartMode.Automatic
            };
            return installer;
        }

        private ServiceProcessInstaller GetServicesProcessInstaller()
        {
            return new ServiceProcessInstaller()
            {
                Account = ServiceAccount.LocalSystem,
                Password = null,
                Username = null
            };
        }

        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            ServiceController controller;

            try
            {
                controller = new ServiceController(ServiceName);
                // Start only sends the start request and does not wait for the service to reach
                // Running.
                controller.Start();
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog log;
                using (log = new System.Diagnostics.EventLog("Application"))
                {
                    log.Source = "TelnoVia-Agent";
                    // Logged as Information with event id 101 and category 1.
                    log.WriteEntry("Error en ServiceInstaller_AfterInstall " + ex, System.Diagnostics.EventLogEntryType.Information, 101, 1);
                }
            }
        }
    }
}
