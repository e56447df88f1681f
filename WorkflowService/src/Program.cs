/*
 * Entry point that hands the Windows service host a single WorkflowService instance to run.
 */
using System.ServiceProcess;

namespace WorkflowService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new WorkflowService() });
        }
    }
}
