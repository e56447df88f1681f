/*
 * Runs the Automation Server service: it loads and saves its XML configuration, starts the
 * service, and stops it again. StartService checks the configuration, opens the system, user and
 * appointment units of work, and logs in through the security manager. It then initializes the
 * modules in two phases, before and after the address database is opened, and finally starts two
 * timers. One timer runs every module's AutomaticExecution in turn under a shared lock. The other
 * refreshes the active flag and timestamp in the address database's AP_SETTINGS table. Progress is
 * also reported as a string value in the registry, and StopService undoes these steps in reverse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using APDatabaseManagerModuleLib;
using APModuleManagerModuleLib;
using APSecurityManagerModuleLib;
using Cobra.APUtil;
using Cobra.Common;
using Cobra.Common.Campaign.Interfaces;
using Cobra.Common.DocumentManagement.Interfaces;
using Cobra.Common.ExportManager.Interfaces;
using Cobra.Common.Permissions.Interfaces;
using Cobra.Common.SystemInfo;
using Cobra.Common.TypeContainer;
using Cobra.Common.UnitOfWorkManagement;
using Microsoft.Win32;

using WorkflowServerBL.Helper;
using WorkflowServerBL.Modules;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using Cobra.Common.Campaign;

namespace WorkflowServerBL
{
    public class AutomationServer
    {
        /// <summary>
        /// Modules 
        /// </summary>
        public IEnumerable<IModule> Modules
        {
            // Returns the internal list itself, so callers see the same module instances that
            // StartService initializes and the timer executes.
            get { return _modules; }
        }
        /// <summary>
        /// Passed to every module's InitializeModule and held around each module's automatic
        /// execution; ImportModule adopts it as its own lock, so scheduled imports and timer ticks
        /// never run at the same time.
        /// </summary>
        private readonly object _moduleLock = new object();
        /// <summary>
        /// Serializes heartbeat callbacks so two overlapping ticks never write the service state at
        /// once.
        /// </summary>
        private readonly object _timerLock = new object();
        private readonly List<IModule> _modules;
        /// <summary>
        /// Resolved against CobraMain.ProgramPath by both GetConfiguration and SaveConfiguration,
        /// so both always use the same file.
        /// </summary>
        private const string WORKFLOW_CONFIG_FILENAME = "AutomationServer.config";
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE; if it does not exist, SetRegistryKey writes nothing.
        /// </summary>
        private const string AUTOMATION_SERVER_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\services\Contoso Automation Server 2017";
        private const string WORKFLOW_SERVER_APPLICATION_ID = "{8DF3AB60-DA9F-465d-842C-BB90F0487E89}";
        /// <summary>
        /// Minutes between heartbeats that rewrite the active flag and timestamp.
        /// </summary>
        private const int IS_ALIVE_TIME_INTERVALL = 3;
        private Timer _automaticExecutionTimer;
        /// <summary>
        /// Value name that holds "Starting", "Running" or the message of the exception that stopped
        /// the start.
        /// </summary>
        private const string REGISTRY_KEY_NAME = "RunningState";
        private Timer _serviceIsAliveTimer;
        private SystemInfoBridge _sysInfoBridge;

        public AutomationServer()
        {
            // List order sets the initialization order within each phase and the execution order
            // within each timer tick.
            _modules = new List<IModule>
            {
                new DocumentManagementModule(),
                new NotificationModule(),
                new CampaignModule(),
                new ImportModule()
            };
        }

        /// <summary>
        /// Hole die Konfiguration des WorkflowServers
        /// </summary>
        public AutomationConfiguration GetConfiguration()
        {
            // A missing file and a failed deserialization both end in a new default configuration.
            // Its user and ADL file name are empty, so StartService then logs the configuration
            // message and returns false.
            var filename = Path.Combine(CobraMain.ProgramPath, WORKFLOW_CONFIG_FILENAME);
            if (File.Exists(filename))
            {
                try
                {
                    var importer = new XmlReflectionImporter();
                    // Builds the serializer from an explicit type mapping; the XmlInclude on the
                    // class brings TimerConfiguration into that mapping.
                    var serializer = new XmlSerializer(importer.ImportTypeMapping(typeof(AutomationConfiguration)));
                    using (var fileReader = new StreamReader(filename))
                    {
                        return serializer.Deserialize(fileReader) as AutomationConfiguration;

                    }
                }
                catch (Exception e)
                {
                    CobraMain.Logger.Info("Configuration deserialize error at - Exception: '{0}'", e);
                }
            }
            return new AutomationConfiguration();
        }

        public static bool HasMappedNetworkDriveAsSystemDirectory()
        {
            return UncPathHelper.IsMappedNetworkDrivePath(CobraMain.SystemPath);
        }

        /// <summary>
        /// Reads the system, user and appointment ADL files from the system path, and also the
        /// configured address ADL when one is set. It returns true if any of their server names
        /// contains "localdb" in any letter case; for example, "(localdb)\MSSQLLocalDB" matches.
        /// </summary>
        public static bool RunsOnLocalDatabase(AutomationConfiguration automationConfiguration)
        {
            var list=new List<AdlReader>();
            var userReader = new AdlReader();
            userReader.ReadAdl(Path.Combine(CobraMain.SystemPath, "Benutzer.adl"));
            list.Add(userReader);

            var systemReader = new AdlReader();
            systemReader.ReadAdl(Path.Combine(CobraMain.SystemPath, "System.adl"));
            list.Add(systemReader);

            var appointmentReader = new AdlReader();
            appointmentReader.ReadAdl(Path.Combine(CobraMain.SystemPath, "Termine.adl"));
            list.Add(appointmentReader);

            if (automationConfiguration != null && !string.IsNullOrEmpty(automationConfiguration.AdlFileName))
            {
                var addressReader = new AdlReader();
                addressReader.ReadAdl(automationConfiguration.AdlFileName);
                list.Add(addressReader);
            }

            return list.Any(reader => reader.ServerName.IndexOf("localdb", StringComparison.InvariantCultureIgnoreCase) != -1);
        }

        /// <summary>
        /// Overwrites the configuration file completely. Errors are logged and not rethrown, so the
        /// caller cannot tell whether the save succeeded.
        /// </summary>
        public void SaveConfiguration(AutomationConfiguration automationConfiguration)
        {
            try
            {
                var filename = Path.Combine(CobraMain.ProgramPath, WORKFLOW_CONFIG_FILENAME);
                var importer = new XmlReflectionImporter();
                var serializer = new XmlSerializer(importer.ImportTypeMapping(typeof(AutomationConfiguration)));
                using (TextWriter fileWriter = new StreamWriter(filename))
                {
                    serializer.Serialize(fileWriter, 
                        automationConfiguration);
                    fileWriter.Flush();
                }
            }
            catch (Exception e)
            {
                CobraMain.Logger.Info("Configuration serializer error at - Exception: '{0}'", e);
            }
        }


        /// <summary>
        /// Workflowdienst starten
        /// </summary>
        public bool StartService(AutomationConfiguration automationConfiguration = null, EventLog eventLog = null)
        {
            // Written before any check, so a start that returns false before the try block leaves
            // "Starting" in the registry.
            SetRegistryKey("Starting");
            IAPModuleManager moduleManager = null;
            IAPSecurityManager securityManager = null;
            IAPDatabaseManager databaseManager = null;
            // A mapped network drive is only logged; the start goes on.
            if (UncPathHelper.IsMappedNetworkDrivePath(CobraMain.SystemPath))
            {
                CobraMain.Logger.Info(
                    "Das cobra Systemverzeichnis ist ein Netzlaufwerk. Der Dienst kann daher nicht gestartet werden. Bitte verwenden Sie in der Winplus.sys einen UNC-SystemPfad");
            }

            if (automationConfiguration == null)
            {
                automationConfiguration = GetConfiguration();
            }
            // Marks the service inactive in AP_SETTINGS before login. Failures inside
            // SetServiceState are only logged, so they never stop the start.
            SetServiceState(automationConfiguration);
            // Without a user or an address ADL file, nothing is opened and the method falls
            // through to return false.
            if (string.IsNullOrEmpty(automationConfiguration.CobraAdministrationUser) ||
                string.IsNullOrEmpty(automationConfiguration.AdlFileName))
            {
                CobraMain.Logger.Info("The service could not be started, check the configuration file '" + WORKFLOW_CONFIG_FILENAME + "'.");

            }
            else
            {
                // Refuses to start before any unit of work or COM module is created, so there is
                // nothing to release on this path.
                if (RunsOnLocalDatabase(automationConfiguration))
                {
                    CobraMain.Logger.Info("One or more cobra databases run on localDB. cobra Automation Server does not support localDB");
                    return false;
                }

                CobraMain.Logger.Info("Try start workflow service");
                try
                {
                    var password = automationConfiguration.CobraAdministrationPassword;
                    // Builds the login argument string from the configured user and stored
                    // password; an empty password switches to the shorter form below.
                    var commandLine = String.Format("/N=\"{0}\" /P=\nXMGT5518\n{1}",
                        automationConfiguration.CobraAdministrationUser, password);

                    if (string.IsNullOrEmpty(password))
                    {
                        commandLine = String.Format("/N=\"{0}\"/P=\"\"",
                        automationConfiguration.CobraAdministrationUser);
                    }

                    var systemFullFileName = Path.Combine(CobraMain.SystemPath, "System.adl");
                    CobraMain.Logger.InfoFormat("Open system database '{0}'.", systemFullFileName);
                    // Units of work are opened as system, user, appointment; StopService closes
                    // them in the opposite order.
                    CobraMain.UnitOfWorkProvider.InitDefaultUnitOfWork(UnitOfWorkType.System, systemFullFileName);

                    var userFullFileName = Path.Combine(CobraMain.SystemPath, "Benutzer.adl");
                    CobraMain.Logger.InfoFormat("Open user database '{0}'.", userFullFileName);
                    CobraMain.UnitOfWorkProvider.InitDefaultUnitOfWork(UnitOfWorkType.User, userFullFileName);

                    var appointmentFullFileName = Path.Combine(CobraMain.SystemPath, "Termine.adl");
                    CobraMain.Logger.InfoFormat("Open user appointment database '{0}'.", appointmentFullFileName);
                    CobraMain.UnitOfWorkProvider.InitDefaultUnitOfWork(UnitOfWorkType.Appointment, appointmentFullFileName);
                    
                    CobraMain.Logger.Info("Get Module Manager");
                    // The module, security and database managers are released in the finally block
                    // on success and on failure alike.
                    moduleManager = new APModuleManagerClass();
                    CobraMain.Logger.Info("Module Manager Set");
                    securityManager = APModules.GetModule(moduleManager, APModules.ModTYPE.MOD_TYPE_SE_MANAGEMENT) as IAPSecurityManager;
                    CobraMain.Logger.Info("Security Manager Set");
                    if (securityManager != null)
                    {
                        CobraMain.Logger.Info("SecurityManager initialized");
                        securityManager.ApplicationCode = APSecurityManagerModuleLib.cApplicationCode.COBRA_ADMIN;
                        // Adds /forceLogin to the built command line before logging in.
                        securityManager.Login(commandLine + " /forceLogin");
                        // A failed login throws nothing: control passes through finally to return
                        // false, and the registry still says "Starting".
                        if (securityManager.IsSomebodyLoggedIn())
                        {
                            CobraMain.Logger.Info("Login success");
                                
                            // Runs before the permission controller is set up, which then reads
                            // CobraMain.SystemPath after any change made here.
                            if (!string.IsNullOrEmpty(automationConfiguration.SystemPath))
                            {
                                CobraMain.Logger.InfoFormat("Change system path='{0}' to system path='{1}'.", CobraMain.SystemPath,automationConfiguration.SystemPath);
                                CobraMain.SetSystemPath(WORKFLOW_SERVER_APPLICATION_ID,
                                    automationConfiguration.SystemPath);
                            }
                            CobraMain.Logger.InfoFormat("Initialize permission controller with user='{0}'.", automationConfiguration.CobraAdministrationUser);
                            CobraMain.Container.ResolveType<IPermissionController>().Init(CobraMain.SystemPath,
                                automationConfiguration.CobraAdministrationUser,
                                new List<string>());

                            // Application type and scope are set before the first module phase and
                            // again after the address database is opened.
                            CobraMain.SetApplicationType(WORKFLOW_SERVER_APPLICATION_ID, APApplicationType.AP_APPLICATION_WORKFLOWSERVER);
                            CobraMain.SetApplicationScope(WORKFLOW_SERVER_APPLICATION_ID, CobraApplicationScope.AS_WORKFLOWSERVER);

                            CobraMain.Logger.Info("Initialize modules before cobra adl database connected.");
                            // First phase: only modules whose InitializeCriteria is
                            // BeforeDatabaseConnected, such as the document management module.
                            foreach (var module in _modules.Where(m => m.InitializeCriteria == InitializeContext.BeforeDatabaseConnected))
                            {
                                CobraMain.Logger.InfoFormat("Initialize module '{0}'.",module.Name);
                                module.InitializeModule(automationConfiguration,CobraMain.Logger,_moduleLock);
                            }

                            CobraMain.Logger.InfoFormat("Open cobra address database with adl file path='{0}'.",automationConfiguration.AdlFileName);
                            // If no database manager is returned, the address database is not
                            // opened, but the start still continues.
                            databaseManager = APModules.GetModule(moduleManager, APModules.ModTYPE.MOD_TYPE_DB_MANAGEMENT) as IAPDatabaseManager;
                            if (databaseManager != null)
                            {
                                databaseManager.OpenFromFile(automationConfiguration.AdlFileName, null);
                            }

                            CobraMain.SetApplicationType(WORKFLOW_SERVER_APPLICATION_ID, APApplicationType.AP_APPLICATION_WORKFLOWSERVER);
                            CobraMain.SetApplicationScope(WORKFLOW_SERVER_APPLICATION_ID, CobraApplicationScope.AS_WORKFLOWSERVER);

                            CobraMain.Logger.Info("Set cobra system Info");
                            CobraMain.SetCobraSystemInfo(WORKFLOW_SERVER_APPLICATION_ID, CobraMain.Container.ResolveType<ICobraSystemInfo>());

                            // InitSystemConfiguration rethrows its errors, so a failure here
                            // aborts the start through the catch block below.
                            InitSystemConfiguration();

                            CobraMain.Logger.Info("Initialize modules after cobra adl database connected.");
                            // Second phase: the campaign and import modules, which need the opened
                            // address database.
                            foreach (var module in _modules.Where(m => m.InitializeCriteria == InitializeContext.AfterDatabaseConnected))
                            {
                                CobraMain.Logger.InfoFormat("Initialize module '{0}'.", module.Name);
                                module.InitializeModule(automationConfiguration, CobraMain.Logger, _moduleLock);
                            }
                            SetServiceState(automationConfiguration, true);
                            // Each tick walks all modules in list order and takes _moduleLock
                            // around each one, so modules never run at the same time. A tick that
                            // takes longer than the period can overlap the next tick on another
                            // thread, but the lock still serializes their modules. The Minutes
                            // value must be zero or more, otherwise the Timer constructor throws
                            // and the start fails in the catch block.
                            _automaticExecutionTimer = new Timer(obj =>
                            {
                                _modules.ForEach(module =>
                                {
                                    lock (_moduleLock)
                                    {
                                        var now = DateTime.Now;
                                        CobraMain.Logger.InfoFormat("Module '{0}' automatic execution started at '{1}'",
                                            module.Name, now);
                                        // The boolean returned by AutomaticExecution only picks
                                        // which log message is written; a false result has no
                                        // other effect.
                                        CobraMain.Logger.InfoFormat(
                                          module.AutomaticExecution(now, CobraMain.UnitOfWorkProvider, CobraMain.Logger)
                                                ? "Module '{0}' automatic execution was successfully."
                                                : "Module '{0}' couldn't executed automatically.", module.Name);
                                    }
                                });
                            }, null, TimeSpan.FromMinutes(automationConfiguration.Timer.Minutes),
                                TimeSpan.FromMinutes(automationConfiguration.Timer.Minutes));

                            // First heartbeat 3 minutes after start, then every 3 minutes, each
                            // writing active=True with a new timestamp.
                            _serviceIsAliveTimer = new Timer(obj =>
                            {
                                lock (_timerLock)
                                {
                                    SetServiceState(automationConfiguration, true);
                                }
                            }, null, TimeSpan.FromMinutes(IS_ALIVE_TIME_INTERVALL), TimeSpan.FromMinutes(IS_ALIVE_TIME_INTERVALL));
                            // Resets notification events left at execution state 1, so they are
                            // treated as not running after this start.
                            UpdateEventStates(automationConfiguration);
                            CobraMain.Logger.Info("Workflow service is successfully started.");
                            SetRegistryKey("Running");
                            return true;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // The exception is logged twice, at info and error level. Its message is then
                    // stored in the registry, and the full text goes to the event log only when
                    // one was passed in.
                    CobraMain.Logger.Info("The service could not be started!", exc);
                    CobraMain.Logger.Error("The service could not be started!", exc);
                    SetRegistryKey(exc.Message);
                    if (eventLog != null)
                    {
                        eventLog.WriteEntry(exc.ToString(), EventLogEntryType.Error);
                    }
                }
                finally
                {
                    APModules.SafeReleaseObject(moduleManager);
                    APModules.SafeReleaseObject(securityManager);
                    APModules.SafeReleaseObject(databaseManager);
                }
            }
            return false;
        }


        /// <summary>
        /// Creates the bridge once and reuses it on later starts. It prefers APConfig\APConfig.xml
        /// in the system directory and falls back to APConfig.xml directly in that directory.
        /// </summary>
        private void InitSystemConfiguration()
        {
            try
            {
                if (_sysInfoBridge == null)
                {
                    _sysInfoBridge = new SystemInfoBridge();
                }
                if (_sysInfoBridge != null)
                {
                    
                    var winplusPath = CobraMain.SystemPath;
                    var fileName = Path.Combine(winplusPath, "APConfig.xml");
                    var secondFileName = Path.Combine(winplusPath, @"APConfig\APConfig.xml");
                    if (File.Exists(secondFileName))
                    {
                        fileName = secondFileName;
                    }
                    CobraMain.Logger.InfoFormat("Set system config file name to:'{0}'",fileName);
                    _sysInfoBridge.SetSystemCfgFileName(fileName);
                }
            }
            catch (Exception exception)
            {
                CobraMain.Logger.Error("Error in InitSystemConfiguration", exception);
                throw;
            }
        }

        /// <summary>
        /// Workflowdienst stoppen
        /// </summary>
        public void StopService(AutomationConfiguration configuration)
        {
            // Any exception stops the remaining steps and is only logged, so later steps such as
            // closing the units of work are then skipped.
            try
            {
                CobraMain.Logger.Info("Stopping WorkFlowService.");
                // The execution timer is disposed first and a tick already running is waited
                // for, so no module runs once it is disposed.
                if (_automaticExecutionTimer != null)
                {
                    using (var tickFinished = new ManualResetEvent(false))
                    {
                        // Dispose returns true when it will signal the handle once any running
                        // callback has finished; only then does WaitOne block.
                        if (_automaticExecutionTimer.Dispose(tickFinished))
                        {
                            tickFinished.WaitOne();
                        }
                    }
                }
                if (_serviceIsAliveTimer != null)
                {
                    // The heartbeat timer is disposed without waiting, so a heartbeat that is
                    // already running can still finish its write.
                    _serviceIsAliveTimer.Dispose();
                }
                // Modules are disposed only after the execution timer is stopped, so no tick uses
                // a disposed module.
                _modules.ForEach(module => module.Dispose());
                // Writes active=False with a new timestamp into AP_SETTINGS.
                SetServiceState(configuration);
                CobraMain.UnitOfWorkProvider.CloseUnitOfWork(UnitOfWorkType.Appointment);
                CobraMain.UnitOfWorkProvider.CloseUnitOfWork(UnitOfWorkType.User);
                CobraMain.UnitOfWorkProvider.CloseUnitOfWork(UnitOfWorkType.System);
                CobraMain.Logger.Info("Workflow service stopped.");
            }
            catch (Exception exception)
            {
                CobraMain.Logger.Error("Error stopping workflow service.", exception);                
            }
        }


        /// <summary>
        /// Connects with the connection string from the address ADL file. The update runs only when
        /// a NOTIFICATION_EVENTSTATE table exists, matched by upper-case name; errors are logged
        /// and never rethrown.
        /// </summary>
        private void UpdateEventStates(AutomationConfiguration automationConfiguration)
        {
            try
            {
                CobraMain.Logger.InfoFormat("Updating NOTIFICATION_EVENTSTATE (Set Execution State to 0)");
                var adlReader = new AdlReader();
                adlReader.ReadAdl(automationConfiguration.AdlFileName);
                using (var connection = new SqlConnection(adlReader.ConnectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText =
                            @"if exists(Select * from INFORMATION_SCHEMA.TABLES where UPPER(TABLE_NAME)=N'NOTIFICATION_EVENTSTATE')
                                  UPDATE NOTIFICATION_EVENTSTATE SET EXECUTIONSTATE=0 WHERE EXECUTIONSTATE=1";
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CobraMain.Logger.Error(this, ex);
            }
        }

        /// <summary>
        /// Opens the key for writing under HKEY_LOCAL_MACHINE, so the process needs write access
        /// there; a missing key makes this a no-op.
        /// </summary>
        private void SetRegistryKey(string registryValue)
        {
            var registryKey = Registry.LocalMachine.OpenSubKey(AUTOMATION_SERVER_REGISTRY_PATH, true);
            if (registryKey != null)
            {
                registryKey.SetValue(REGISTRY_KEY_NAME, registryValue, RegistryValueKind.String);
                registryKey.Close();
            }
        }
        /// <summary>
        /// Inserts or updates two AP_SETTINGS rows, WORKFLOWSERVER_ACTIVE and
        /// WORKFLOWSERVER_TIMESTAMP, found by upper-cased property name. It stores the flag as the
        /// string "True" or "False", and every error is only logged.
        /// </summary>
        private void SetServiceState(AutomationConfiguration automationConfiguration, bool active = false)
        {
            try
            {
                CobraMain.Logger.InfoFormat("Set Service State "+active);
                var adlReader = new AdlReader();
                adlReader.ReadAdl(automationConfiguration.AdlFileName);
                using (var connection = new SqlConnection(adlReader.ConnectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // The timestamp is stored as text formatted with the German culture, so it
                        // reads day, month, year in that order and not as a sortable value.
                        var timestamp = DateTime.Now.ToString(new CultureInfo("de-de"));
                        CobraMain.Logger.InfoFormat("Set workflow service state to '{0}' at timestamp (de-de) '{1}'",active? "active" : "not active",timestamp);
                        command.CommandText =
                            @"IF EXISTS(SELECT ID FROM AP_SETTINGS WHERE UPPER(PROPERTY_NAME)='WORKFLOWSERVER_ACTIVE')
                                    BEGIN
	                                    UPDATE AP_SETTINGS SET PROPERTY_VALUE=@active WHERE UPPER(PROPERTY_NAME)='WORKFLOWSERVER_ACTIVE'
                                    END
                                    ELSE
                                    BEGIN 
	                                    INSERT INTO AP_SETTINGS(PROPERTY_NAME,PROPERTY_VALUE) VALUES('WORKFLOWSERVER_ACTIVE',@active)
                                    END

                                    IF EXISTS(SELECT ID FROM AP_SETTINGS WHERE UPPER(PROPERTY_NAME)='WORKFLOWSERVER_TIMESTAMP')
                                    BEGIN
	                                    UPDATE AP_SETTINGS SET PROPERTY_VALUE=@timestamp WHERE UPPER(PROPERTY_NAME)='WORKFLOWSERVER_TIMESTAMP'
                                    END
                                    ELSE
                                    BEGIN 
	                                    INSERT INTO AP_SETTINGS(PROPERTY_NAME,PROPERTY_VALUE) VALUES('WORKFLOWSERVER_TIMESTAMP',@timestamp)
                                    END";
                        command.Parameters.AddWithValue("@active", active?"True":"False");
                        command.Parameters.AddWithValue("@timestamp", timestamp);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                CobraMain.Logger.Error(this, ex);
            }
}
    }
}
