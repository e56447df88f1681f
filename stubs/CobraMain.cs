// Stand-in for the CRM host framework (not the real host): host state, log file, container,
// units of work and schedule triggers, each doing only the plain work the project's code calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using APSecurityManagerModuleLib;
using Cobra.APUtil;
using Cobra.Common.Campaign;
using Cobra.Common.Campaign.Interfaces;
using Cobra.Common.DocumentManagement.Interfaces;
using Cobra.Common.ExportManager;
using Cobra.Common.ExportManager.Interfaces;
using Cobra.Common.Logging;
using Cobra.Common.Messaging;
using Cobra.Common.Messaging.Interfaces;
using Cobra.Common.NotificationService;
using Cobra.Common.NotificationService.Interfaces;
using Cobra.Common.Permissions;
using Cobra.Common.Permissions.Interfaces;
using Cobra.Common.SystemInfo;
using Cobra.Common.TypeContainer;
using Cobra.Common.UnitOfWorkManagement;
using Cobra.DataLayer;
using Cobra.EM;

namespace Cobra.Common
{
    public enum CobraApplicationScope { AS_WORKFLOWSERVER }

    public abstract class CobraApplicationConfiguration
    {
        public abstract void DeserializeAppSettingsConfig();
    }

    public static class CobraMain
    {
        public static readonly string ProgramPath = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly ICobraLogger Logger = new FileLogger(Path.Combine(ProgramPath, "AutomationServer.log"));
        public static readonly IUnitOfWorkProvider UnitOfWorkProvider = new UnitOfWorkProvider();
        public static readonly CobraContainer Container = new CobraContainer();

        static CobraMain()
        {
            SystemPath = ProgramPath;
            Container.Register(Logger);
            Container.Register<IPermissionController>(new PermissionController());
            Container.Register<IMessagingController>(new MessagingController());
            Container.Register<ICobraEventBroker>(new CobraEventBroker());
            Container.Register<ICampaignManager>(new CampaignManager());
            Container.Register<ITaskContainer>(new TaskContainer());
            Container.Register<IImportManagerController>(new ImportManagerController());
            Container.Register<IDmsController>(new EmptyStandIn());
            Container.Register<INotificationServiceController>(new EmptyStandIn());
            Container.Register<ICobraSystemInfo>(new EmptyStandIn());
            Container.Register<IUnitOfWorkManager>(new EmptyStandIn());
            Container.Register<IDatabaseClamActionManager>(new EmptyStandIn());
            Container.Register<ITariffartRepository>(new EmptyStandIn());
            Container.Register<IConnectionProvider>(new EmptyStandIn());
        }

        public static string SystemPath { get; private set; }
        public static APApplicationType ApplicationType { get; private set; }
        public static CobraApplicationScope ApplicationScope { get; private set; }
        public static ICobraSystemInfo SystemInfo { get; private set; }

        public static void SetSystemPath(string applicationId, string systemPath)
        {
            SystemPath = systemPath;
        }

        public static void SetApplicationType(string applicationId, APApplicationType applicationType)
        {
            ApplicationType = applicationType;
        }

        public static void SetApplicationScope(string applicationId, CobraApplicationScope applicationScope)
        {
            ApplicationScope = applicationScope;
        }

        public static void SetCobraSystemInfo(string applicationId, ICobraSystemInfo systemInfo)
        {
            SystemInfo = systemInfo;
        }
    }
}

namespace Cobra.Common.TypeContainer
{
    public class CobraContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public void Register<T>(T instance)
        {
            lock (_instances) _instances[typeof(T)] = instance;
        }

        public T ResolveType<T>()
        {
            lock (_instances)
            {
                object instance;
                if (_instances.TryGetValue(typeof(T), out instance)) return (T)instance;
            }
            throw new InvalidOperationException("Nothing is registered for " + typeof(T).FullName);
        }
    }
}

namespace Cobra.Common.Logging
{
    public interface ICobraLogger
    {
        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void Error(object message);
        void Error(object message, Exception exception);
    }

    /// <summary>
    /// Writes each call as one line: time, level, message and exception.
    /// </summary>
    public class FileLogger : ICobraLogger
    {
        private readonly string _fileName;

        public FileLogger(string fileName)
        {
            _fileName = fileName;
        }

        public void Info(object message) => Write("INFO", message, null);
        public void Info(object message, Exception exception) => Write("INFO", message, exception);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args), null);
        public void Error(object message) => Write("ERROR", message, null);
        public void Error(object message, Exception exception) => Write("ERROR", message, exception);

        private void Write(string level, object message, Exception exception)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
            if (exception != null) line += $" | {exception.GetType().Name}: {exception.Message}";
            lock (this) File.AppendAllText(_fileName, line.Replace(Environment.NewLine, " ") + Environment.NewLine);
        }
    }
}

namespace Cobra.Common.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }
    }
}

namespace Cobra.Common.UnitOfWorkManagement
{
    public enum UnitOfWorkType { System, User, Appointment }

    public interface IUnitOfWorkManager { }

    public interface IUnitOfWorkProvider
    {
        void InitDefaultUnitOfWork(UnitOfWorkType type, string adlFile);
        void CloseUnitOfWork(UnitOfWorkType type);
    }

    /// <summary>
    /// Holds the ADL of each open unit of work.
    /// </summary>
    public class UnitOfWorkProvider : IUnitOfWorkProvider
    {
        private readonly Dictionary<UnitOfWorkType, AdlReader> _open = new Dictionary<UnitOfWorkType, AdlReader>();

        public void InitDefaultUnitOfWork(UnitOfWorkType type, string adlFile)
        {
            var reader = new AdlReader();
            reader.ReadAdl(adlFile);
            lock (_open) _open[type] = reader;
            CobraMain.Logger.Info($"Unit of work {type} opened on server '{reader.ServerName}'.");
        }

        public void CloseUnitOfWork(UnitOfWorkType type)
        {
            bool wasOpen;
            lock (_open) wasOpen = _open.Remove(type);
            CobraMain.Logger.Info($"Unit of work {type} " + (wasOpen ? "closed." : "was not open."));
        }
    }
}

namespace Cobra.Common.Utilities.Classes.ScheduleTrigger
{
    public class ScheduleTrigger
    {
        public DateTime Start { get; set; }
        public int IntervalMinutes { get; set; }

        /// <summary>
        /// Time from now to the first Start + k * interval that is not past.
        /// </summary>
        public TimeSpan GetDueTime()
        {
            var now = DateTime.Now;
            if (Start >= now) return Start - now;
            if (IntervalMinutes <= 0) return Timeout.InfiniteTimeSpan;
            var interval = TimeSpan.FromMinutes(IntervalMinutes).Ticks;
            var intervalsPassed = (now - Start).Ticks / interval + 1;
            return Start.AddTicks(intervalsPassed * interval) - now;
        }
    }
}
