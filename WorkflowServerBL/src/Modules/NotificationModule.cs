/*
 * Module that sets up messaging and notification services from the container and reloads event
 * states when run automatically.
 */
using System;
using System.Collections.Generic;
using Cobra.Common;
using Cobra.Common.Extensions;
using Cobra.Common.Logging;
using Cobra.Common.Messaging;
using Cobra.Common.Messaging.Interfaces;
using Cobra.Common.NotificationService.Interfaces;
using Cobra.Common.UnitOfWorkManagement;

namespace WorkflowServerBL.Modules
{
    public class NotificationModule : IModule, IDisposable
    {
        #region IModule Implementation

        public InitializeContext InitializeCriteria => InitializeContext.BeforeDatabaseConnected;
        public string Name => "NotificationModule";

        public bool AutomaticExecution(DateTime datetime, IUnitOfWorkProvider unitOfWork, ICobraLogger logger)
        {
            try
            {
                // Success means the event broker reloaded its states. Any exception is logged
                // against this module and reported as false rather than thrown.
                CobraMain.Container.ResolveType<ICobraEventBroker>().LoadEventStates();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
            }
            return false;
        }

        public void InitializeModule(AutomationConfiguration configuration, ICobraLogger cobraLogger = null, object lockObject = null)
        {
            // Messaging starts with a new empty principal list; none of the method's arguments are
            // used.
            CobraMain.Container.ResolveType<IMessagingController>().Init(new List<CobraMessagePrincipal>());
            // The returned controller is not kept; only the resolution takes effect.
            CobraMain.Container.ResolveType<INotificationServiceController>();
        }

        #endregion

        public void Dispose()
        {
        }
    }
}
