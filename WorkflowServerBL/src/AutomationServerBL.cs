/*
 * Sets up the automation server. The constructor requires the static DatabaseConfig and then calls
 * Initialize, which fills missing dependencies from the container, registers the notification
 * module, logs the database setting and listens for the NetServer busy event. Init later passes
 * the configuration, logger and one static lock object to each registered module. Construction
 * must therefore come before Init, and a null configuration leaves the modules uninitialized.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Cobra.ApplicationConfiguration;
using Cobra.Common;
using Cobra.Common.Extensions;
using Cobra.Common.Logging;
using Cobra.Common.UnitOfWorkManagement;
using Cobra.Communication;
using Cobra.EM;
using WorkflowServerBL.Helper;
using WorkflowServerBL.Modules;

namespace WorkflowServerBL
{
    // ReSharper disable once InconsistentNaming
    public partial class AutomationServerBL
    {
        #region Privates
        /// <summary>
        /// Static, so every server instance hands the same lock object to its modules.
        /// </summary>
        private static object _lockObject = new object();
        private readonly IList<IModule> _modules = new List<IModule>();
        #endregion

        #region Constructors

        public AutomationServerBL()
        {
            if (DatabaseConfig == null)
            {
                throw new Exception("database file is not set! can not connect to database");
            }

            Initialize();
        }

        #endregion

        #region Public Methods

        public void Init(AutomationConfiguration configuration)
        {
            Configuration = configuration;
            if (Configuration == null) return;
            _modules.ForEach(module =>
            {
                module.InitializeModule(Configuration, Logger, _lockObject);
            });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each call adds another NotificationModule and another IsBusy handler.
        /// </summary>
        public void Initialize()
        {
            if (DatabaseManager == null)
                DatabaseManager = CobraMain.Container.ResolveType<IDatabaseClamActionManager>();
            if (UnitOfWorkManager == null)
                UnitOfWorkManager = CobraMain.Container.ResolveType<IUnitOfWorkManager>();
            if (Logger == null)
                Logger = CobraMain.Container.ResolveType<ICobraLogger>();

            _modules.Add(new NotificationModule());

            // DatabaseConfig is concatenated, so its ToString text is what gets logged.
            Logger.Info("Automation Server setup to communicate to the database using parameter : " + DatabaseConfig);
            NetServer.Instance.IsBusy += Instance_IsBusy;
            GC.KeepAlive(NetServer.Instance);
        }

        private void Instance_IsBusy()
        {
            Logger.Info("NetServer is Buisy.");
        }
        #endregion
    }
}
