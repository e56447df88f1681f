/*
 * Contract for a server module: when it initializes relative to the database connection, how it is
 * initialized, and an automatic run that reports success.
 */
using System;
using Cobra.Common.Logging;
using Cobra.Common.UnitOfWorkManagement;

namespace WorkflowServerBL
{
    public interface IModule : IDisposable
    {
        InitializeContext InitializeCriteria { get; }

        string Name { get; }

        void InitializeModule(AutomationConfiguration configuration, ICobraLogger cobraLogger = null, object lockObject = null);

        bool AutomaticExecution(DateTime datetime, IUnitOfWorkProvider unitOfWork, ICobraLogger logger);
    }
}
