/*
 * Links the campaign run manager to the automation server. Initialization runs after the address
 * database is connected and hooks the task container's ExecuteTasks handler into the run manager
 * with message display turned off. On each timer tick, AutomaticExecution starts the run manager's
 * maintenance and reports success unless that throws.
 */
using System;
using Cobra.Common;
using Cobra.Common.Campaign.Interfaces;
using Cobra.Common.Logging;
using Cobra.Common.UnitOfWorkManagement;
using WorkflowServerBL.Helper;

namespace WorkflowServerBL.Modules
{
    public class CampaignModule:IModule
    {
        public InitializeContext InitializeCriteria
        {
            get
            {
                return InitializeContext.AfterDatabaseConnected;
            }
        }

        public string Name
        {
            get
            {
                return "Campaign";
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
            try
            {
                // Both the campaign manager and the run manager are resolved again on every tick;
                // any exception is logged and turns into a false result.
                CobraMain.Container.ResolveType<ICampaignManager>().RunManager.ExecuteMaintenance(false);
                return true;
            }
            catch (Exception exc)
            {
                logger.Error(this, exc);
            }
            return false;
        }

        public void InitializeModule(AutomationConfiguration configuration, ICobraLogger cobraLogger = null, object lockObject = null)
        {


            var campaignManager = CobraMain.Container.ResolveType<ICampaignManager>();
            var taskContainer = CobraMain.Container.ResolveType<ITaskContainer>();
            // Messages are turned off because the tasks run inside a service with no user to see
            // them.
            taskContainer.ShowMessages = false;
            // Removing the handler before adding it keeps exactly one subscription, even if the
            // module is initialized again on a later start.
            campaignManager.RunManager.ExecuteTasks -= taskContainer.ExecuteTasks;
            campaignManager.RunManager.ExecuteTasks += taskContainer.ExecuteTasks;
	
        }


        /// <summary>
        /// Does nothing, so the ExecuteTasks subscription stays in place after stop; the
        /// remove-then-add step in InitializeModule handles the next start.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
