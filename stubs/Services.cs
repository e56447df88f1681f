// Stand-in for the CRM host framework's services (not the real host): each logs what it was asked
// through CobraMain.Logger; those nothing calls a member of are empty.
using System;
using System.Collections.Generic;
using System.IO;
using Cobra.Common;
using Cobra.Common.Campaign.Interfaces;
using Cobra.Common.DocumentManagement.Interfaces;
using Cobra.Common.ExportManager.Interfaces;
using Cobra.Common.Messaging;
using Cobra.Common.Messaging.Interfaces;
using Cobra.Common.NotificationService.Interfaces;
using Cobra.Common.Permissions.Interfaces;
using Cobra.Common.SystemInfo;
using Cobra.Common.UnitOfWorkManagement;
using Cobra.DataLayer;
using Cobra.EM;

namespace Cobra.Common
{
    /// <summary>
    /// One object for every service that the project resolves but calls nothing on.
    /// </summary>
    public class EmptyStandIn : IDmsController, INotificationServiceController, ICobraSystemInfo, IUnitOfWorkManager,
        IDatabaseClamActionManager, ITariffartRepository, IConnectionProvider
    {
    }
}

namespace Cobra.ApplicationConfiguration
{
    public class DatabaseConfiguration { }
}

namespace Cobra.DataLayer
{
    public interface ITariffartRepository { }
    public interface IConnectionProvider { }
}

namespace Cobra.EM
{
    public interface IDatabaseClamActionManager { }
}

namespace Cobra.Communication
{
    public class NetServer
    {
        public static NetServer Instance { get; } = new NetServer();

        public event Action IsBusy;

        /// <summary>
        /// Raised by the host while it is busy.
        /// </summary>
        public void RaiseIsBusy() => IsBusy?.Invoke();
    }
}

namespace Cobra.Common.SystemInfo
{
    public interface ICobraSystemInfo { }

    public class SystemInfoBridge
    {
        public void SetSystemCfgFileName(string fileName) => CobraMain.Logger.Info($"System config file set to '{fileName}'.");
    }
}

namespace Cobra.Common.Permissions.Interfaces
{
    public interface IPermissionController
    {
        void Init(string systemPath, string user, List<string> permissions);
    }
}

namespace Cobra.Common.Permissions
{
    public class PermissionController : IPermissionController
    {
        public void Init(string systemPath, string user, List<string> permissions) =>
            CobraMain.Logger.Info($"Permissions initialized for user '{user}' in '{systemPath}'.");
    }
}

namespace Cobra.Common.Messaging
{
    public class CobraMessagePrincipal { }

    public class MessagingController : IMessagingController
    {
        public void Init(List<CobraMessagePrincipal> principals) =>
            CobraMain.Logger.Info($"Messaging started with {principals.Count} principals.");
    }
}

namespace Cobra.Common.Messaging.Interfaces
{
    public interface IMessagingController
    {
        void Init(List<CobraMessagePrincipal> principals);
    }
}

namespace Cobra.Common.NotificationService.Interfaces
{
    public interface INotificationServiceController { }

    public interface ICobraEventBroker
    {
        void LoadEventStates();
    }
}

namespace Cobra.Common.NotificationService
{
    public class CobraEventBroker : ICobraEventBroker
    {
        public void LoadEventStates() => CobraMain.Logger.Info("Event states loaded.");
    }
}

namespace Cobra.Common.DocumentManagement.Interfaces
{
    public interface IDmsController { }
}

namespace Cobra.Common.Campaign.Interfaces
{
    public interface ICampaignManager
    {
        ICampaignRunManager RunManager { get; }
    }

    public interface ICampaignRunManager
    {
        event EventHandler ExecuteTasks;
        void ExecuteMaintenance(bool interactive);
    }

    public interface ITaskContainer
    {
        bool ShowMessages { get; set; }
        void ExecuteTasks(object sender, EventArgs e);
    }
}

namespace Cobra.Common.Campaign
{
    public class CampaignManager : ICampaignManager, ICampaignRunManager
    {
        public ICampaignRunManager RunManager => this;

        public event EventHandler ExecuteTasks;

        public void ExecuteMaintenance(bool interactive)
        {
            CobraMain.Logger.Info("Campaign maintenance executed.");
            ExecuteTasks?.Invoke(this, EventArgs.Empty);
        }
    }

    public class TaskContainer : ITaskContainer
    {
        public bool ShowMessages { get; set; }

        public void ExecuteTasks(object sender, EventArgs e) => CobraMain.Logger.Info("Task container ran the campaign tasks.");
    }
}

namespace Cobra.Common.ExportManager.Interfaces
{
    public class ImportFormat
    {
        public string Name { get; set; }
    }

    public interface IImportManagerController
    {
        ImportFormat FindFormat(string fullName);
        void RunFormat(ImportFormat format, object source, object target, object parameters, object progress, bool interactive, bool silent);
    }
}

namespace Cobra.Common.ExportManager
{
    /// <summary>
    /// Knows the formats whose files stand in the system folder's ImportFormats folder.
    /// </summary>
    public class ImportManagerController : IImportManagerController
    {
        public ImportFormat FindFormat(string fullName)
        {
            var known = File.Exists(Path.Combine(CobraMain.SystemPath, "ImportFormats", fullName));
            CobraMain.Logger.Info($"Import format '{fullName}' " + (known ? "found." : "not found."));
            return known ? new ImportFormat { Name = fullName } : null;
        }

        public void RunFormat(ImportFormat format, object source, object target, object parameters, object progress, bool interactive, bool silent) =>
            CobraMain.Logger.Info($"Import format '{format.Name}' run.");
    }
}
