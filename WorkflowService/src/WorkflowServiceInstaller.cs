/*
 * Marked with RunInstaller(true) so install tools pick it up, this installer registers the service
 * to run under the LocalSystem account with automatic, delayed start, using the same service name
 * that WorkflowService assigns.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace WorkflowService
{
    [RunInstaller(true)]
    public class WorkflowServiceInstaller : Installer
    {
        public WorkflowServiceInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };
            ServiceInstaller serviceInstaller = new ServiceInstaller
            {
                ServiceName = "Contoso Automation Server 2017",
                StartType = ServiceStartMode.Automatic,
                DelayedAutoStart = true
            };
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
