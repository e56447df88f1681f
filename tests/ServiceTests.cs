/*
 * Starts and stops AutomationServer as the service would. Each test checks the log lines and
 * registry state that StartService and StopService leave behind. The default configuration points
 * at Adressen.adl in the program folder, which AdlReader reads with File.ReadAllText. A started
 * service therefore needs that file to hold a valid connection string.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Cobra.Common;
using Cobra.Common.Utilities.Classes.ScheduleTrigger;
using Microsoft.Win32;
using Xunit;

namespace WorkflowServerBL.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The key lies under HKEY_LOCAL_MACHINE, so creating and deleting it needs a process with
        /// administrator rights.
        /// </summary>
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\services\Contoso Automation Server 2017";

        public static AutomationConfiguration Configuration(int timerMinutes = 5) => new AutomationConfiguration
        {
            CobraAdministrationUser = "ADMIN",
            AdlFileName = Path.Combine(CobraMain.ProgramPath, "Adressen.adl"),
            Timer = new TimerConfiguration { Minutes = timerMinutes }
        };

        public static string WriteAdl(string server)
        {
            // Every call writes the same file, so each call replaces the previous server name.
            var fileName = Path.Combine(CobraMain.ProgramPath, "LocalDb.adl");
            File.WriteAllText(fileName, $"Data Source={server};Initial Catalog=Adressen;Integrated Security=True");
            return fileName;
        }

        [Fact]
        public void StartService_LogsInOpensTheDatabasesAndInitializesAllFourModules()
        {
            // The key is created first because StartService is expected to write its RunningState
            // value into an existing service key.
            Registry.LocalMachine.CreateSubKey(ServiceKey).Close();
            var log = new LogFile();
            var server = new AutomationServer();
            try
            {
                Assert.True(server.StartService(Configuration()));
                var text = log.Since();
                Assert.Contains("User 'ADMIN' logged in.", text);
                Assert.Contains("Unit of work Appointment opened", text);
                var addressDatabase = text.IndexOf("Address database", StringComparison.Ordinal);
                // InRange from 0 also fails when a line is missing (IndexOf gives -1). Document
                // management and messaging must be logged before
                // APDatabaseManagerClass.OpenFromFile logs the address database, and Campaign and
                // Import after it.
                Assert.InRange(text.IndexOf("Initialize module 'Documentmanagement'.", StringComparison.Ordinal), 0, addressDatabase);
                Assert.InRange(text.IndexOf("Messaging started", StringComparison.Ordinal), 0, addressDatabase);
                Assert.True(text.IndexOf("Initialize module 'Campaign'.", StringComparison.Ordinal) > addressDatabase);
                Assert.True(text.IndexOf("Initialize module 'Import'.", StringComparison.Ordinal) > addressDatabase);
                using (var key = Registry.LocalMachine.OpenSubKey(ServiceKey))
                    Assert.Equal("Running", key.GetValue("RunningState"));
            }
            finally
            {
                server.StopService(Configuration());
                Registry.LocalMachine.DeleteSubKeyTree(ServiceKey);
            }
        }

        [Fact]
        public void StartService_RefusesAConfigurationWithoutUserOrAdlFile()
        {
            var withoutUser = Configuration();
            withoutUser.CobraAdministrationUser = null;
            var withoutAdl = Configuration();
            withoutAdl.AdlFileName = "";
            var log = new LogFile();
            Assert.False(new AutomationServer().StartService(withoutUser));
            Assert.False(new AutomationServer().StartService(withoutAdl));
            // Both refusals are expected to log the hint once each, so exactly two matches are
            // required.
            Assert.Equal(2, Regex.Matches(log.Since(), "check the configuration file 'AutomationServer.config'").Count);
            Assert.DoesNotContain("logged in", log.Since());
        }

        [Fact]
        public void StartService_RefusesAnAddressDatabaseOnLocalDb()
        {
            var configuration = Configuration();
            // The refusal must come before any login, so no "logged in" line may follow.
            configuration.AdlFileName = WriteAdl(@"(localdb)\MSSQLLocalDB");
            var log = new LogFile();
            Assert.False(new AutomationServer().StartService(configuration));
            Assert.Contains("does not support localDB", log.Since());
            Assert.DoesNotContain("logged in", log.Since());
        }

        [Fact]
        public void StopService_StopsTheImportTimersAndClosesTheUnitsOfWork()
        {
            var configuration = Configuration();
            configuration.ImportFormats.Add(new ImportFormatConfiguration
            {
                FormatFullName = "Adressimport",
                Trigger = new ScheduleTrigger { Start = DateTime.Now.AddSeconds(2) }
            });
            var server = new AutomationServer();
            Assert.True(server.StartService(configuration));
            var log = new LogFile();
            // The mark is taken after StartService, so only lines from stopping and the following
            // wait are checked.
            server.StopService(configuration);
            // Waiting past the two-second start means a timer left running would have fired and
            // logged the format's name.
            Thread.Sleep(2500);
            var text = log.Since();
            // CloseUnitOfWork logs "closed." only when the type was open, so each line proves
            // StartService opened that unit of work.
            foreach (var unitOfWork in new[] { "Appointment", "User", "System" })
                Assert.Contains($"Unit of work {unitOfWork} closed.", text);
            Assert.Contains("Workflow service stopped.", text);
            Assert.DoesNotContain("Adressimport", text);
        }

        [Fact]
        public void StartedService_RunsEveryModuleOnItsTimerAndLogsTheResult()
        {
            var log = new LogFile();
            var server = new AutomationServer();
            try
            {
                // With a zero-minute timer the modules are expected to run without a long wait.
                // WaitFor allows ten seconds for Import's success line.
                Assert.True(server.StartService(Configuration(timerMinutes: 0)));
                var text = log.WaitFor("Module 'Import' automatic execution was successfully.");
                foreach (var module in server.Modules)
                    Assert.Contains($"Module '{module.Name}' automatic execution was successfully.", text);
                Assert.Contains("Event states loaded.", text);
                Assert.Contains("Task container ran the campaign tasks.", text);
            }
            finally
            {
                // A fresh default configuration is passed to StopService, not the one used to
                // start.
                server.StopService(Configuration());
            }
        }
    }
}
