/*
 * Exposes the server's configuration, current database name and connection, logger, unit-of-work
 * manager and database manager, plus static database settings and two services taken from the
 * container. The static DatabaseConfig must be set before an AutomationServerBL is constructed.
 */
using System.Configuration;
using Cobra.Common.Extensions;
using Cobra.ApplicationConfiguration;
using Cobra.Common;
using Cobra.Common.Logging;
using Cobra.Common.UnitOfWorkManagement;
using Cobra.DataLayer;
using Cobra.EM;

namespace WorkflowServerBL
{
    // ReSharper disable once InconsistentNaming
    public partial class AutomationServerBL
    {
        #region Publics
        public AutomationConfiguration Configuration { get; private set; }

        public string CurrentDatabaseConnection { get; private set; }

        public string CurrentDatabaseName { get; private set; }

        public static DatabaseConfiguration DatabaseConfig { get; set; }

        /// <summary>
        /// Each read resolves from the container again; nothing is stored here.
        /// </summary>
        public static ITariffartRepository TariffartRepository => CobraMain.Container.ResolveType<ITariffartRepository>();

        public static IConnectionProvider ConnectionProvider => CobraMain.Container.ResolveType<IConnectionProvider>();

        public ICobraLogger Logger { get; set; }

        public IUnitOfWorkManager UnitOfWorkManager { get; set; }

        public IDatabaseClamActionManager DatabaseManager { get; set; }
        #endregion
    }
}
