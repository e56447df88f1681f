/*
 * Wraps an AutomationServer as a Windows service. On start it loads the server's configuration and
 * starts the server on a background task, passing the service's event log. If that start fails, it
 * logs an error and asks the service control manager to stop this service. On stop it fetches the
 * configuration again and stops the server with it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using WorkflowServerBL;

namespace WorkflowService
{
    public class WorkflowService : ServiceBase
    {
        private IContainer components;
        private readonly AutomationServer _automationServer = new AutomationServer();
        public WorkflowService()
        {
            InitializeComponent();
            // Runs after InitializeComponent so this name replaces the placeholder set there; it
            // must match the name the installer registers, because StartService looks the service
            // up by it.
            ServiceName = "Contoso Automation Server 2017";
        }

        /// <summary>
        /// The await returns control at once, so the service control manager sees the start as
        /// finished while StartService still runs on the thread pool.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            await Task.Run(() =>
            {
                StartService();
            });
        }

        private void StartService()
        {
            AutomationConfiguration automationConfiguration = _automationServer.GetConfiguration();
            if (!_automationServer.StartService(automationConfiguration, EventLog))
            {
                EventLog.WriteEntry(
                    "Der Dienst konnte nicht gestartet werden. Weitere Informationen siehe LOG",
                    EventLogEntryType.Error);

                // Startup no longer runs inside OnStart, so a failure is turned into a stop
                // request by service name; a service already stopped or not stoppable is left
                // alone.
                using (ServiceController serviceController = new ServiceController(ServiceName))
                {
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        if (serviceController.CanStop)
                            serviceController.Stop();
                    }
                }
            }
        }

        protected override void OnStop()
        {
            _automationServer.StopService(_automationServer.GetConfiguration());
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
            components = new Container();
            ServiceName = "Service1";
        }
    }
}
