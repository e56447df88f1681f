/*
 * Prepares document management for the automation server. It is initialized before the address
 * database is opened, and the only thing it does is resolve the document management controller
 * from the container. Its automatic execution does no work and always reports success.
 */
using System;
using Cobra.Common;
using Cobra.Common.DocumentManagement.Interfaces;
using Cobra.Common.Logging;
using Cobra.Common.UnitOfWorkManagement;

namespace WorkflowServerBL.Modules
{
    public class DocumentManagementModule:IModule
    {
        public InitializeContext InitializeCriteria
        {
            get
            {
                return InitializeContext.BeforeDatabaseConnected;
            }
        }

        public string Name
        {
            get
            {
                return "Documentmanagement";
            }
        }

        /// <summary>
        /// Fired during the modulemanager runs
        /// </summary>
        /// <param name="datetime">uses the current time</param>
        /// <param name="unitOfWork">uses application unit of work</param>
        /// <param name="logger">uses logger</param>
        public bool AutomaticExecution(DateTime datetime, IUnitOfWorkProvider unitOfWork, ICobraLogger logger)
        {
            // Reports success without doing anything, so each timer tick only logs a success
            // message for this module.
            return true;
        }

        public void InitializeModule(AutomationConfiguration configuration,ICobraLogger cobraLogger=null ,object lockObject = null)
        {
            // The resolved controller is discarded; only the side effects of resolving it remain.
            CobraMain.Container.ResolveType<IDmsController>();
        }

        public void Dispose()
        {
        }
    }
}
