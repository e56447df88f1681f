/*
 * Starts, stops, restarts or reads the status of a Windows service by name through
 * ServiceController, waiting for the target state within a timeout given in milliseconds. If the
 * state is not reached in time, WaitForStatus throws a timeout exception.
 */
using System;
using System.ServiceProcess;

namespace WorkflowServerBL.Helper
{
    public class ServiceHelper
    {
        public static string ServiceName = "Contoso Automation Server 2017";
        public static string ServiceCaption = "Contoso Automation Server 2017";

        public static void StartService(String serviceName, int timeoutMilliseconds)
        {
            using (var service = new ServiceController(serviceName))
            {
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Start returns once the request is sent, so the wait is what blocks until
                // Running.
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }

        public static ServiceControllerStatus GetServiceStatus(String serviceName, int timeoutMilliseconds)
        {
            using (var service = new ServiceController(serviceName))
            {
                return service.Status;
            }
        }

        public static void StopService(String serviceName, int timeoutMilliseconds)
        {
            using (var service = new ServiceController(serviceName))
            {
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }

        public static void RestartService(String serviceName, int timeoutMilliseconds)
        {
            using (var service = new ServiceController(serviceName))
            {
                // Stop and start share one time budget: with 30000 ms and a stop that takes 12000
                // ms, the start wait gets 18000 ms.
                var tickCount = Environment.TickCount;
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                tickCount = Environment.TickCount - tickCount;
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - tickCount);
                // Start is issued only after the service reports Stopped, since starting a running
                // service fails.
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }
    }
}
