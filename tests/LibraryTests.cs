/*
 * Round-trips an AutomationConfiguration through the config file, logs in and out through its
 * security modules, checks local-database detection, and builds and initializes
 * AutomationServerBL. Expectations about the code's side effects are checked through the shared
 * log file. A LogFile taken before an action makes Since() return only what that action wrote.
 * That works only because the assembly turns off test parallelization, so no other test appends to
 * the log at the same time.
 */
using System;
using System.IO;
using Cobra.ApplicationConfiguration;
using Cobra.Common;
using Cobra.Common.Utilities.Classes.ScheduleTrigger;
using Cobra.Communication;
using Xunit;

namespace WorkflowServerBL.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void SaveConfiguration_ThenGetConfiguration_GivesTheSettingsBack_AndABrokenFileTheDefault()
        {
            // GetConfiguration and SaveConfiguration take no file name, so the test works on the
            // config file in the program folder and must delete it afterwards.
            var fileName = Path.Combine(CobraMain.ProgramPath, "AutomationServer.config");
            var server = new AutomationServer();
            var start = new DateTime(2026, 1, 1, 6, 0, 0);
            var saved = new AutomationConfiguration
            {
                CobraAdministrationUser = "ADMIN",
                CobraAdministrationLongName = "Administrator",
                CobraAdministrationPassword = "geheim",
                AdlFileName = "Adressen.adl",
                SystemPath = "/srv/system",
                Timer = new TimerConfiguration { Minutes = 7 }
            };
            saved.ImportFormats.Add(new ImportFormatConfiguration
            {
                FormatFullName = "Adressimport",
                Active = true,
                Trigger = new ScheduleTrigger { Start = start, IntervalMinutes = 60 }
            });
            try
            {
                server.SaveConfiguration(saved);
                var loaded = server.GetConfiguration();
                Assert.Equal("ADMIN", loaded.CobraAdministrationUser);
                Assert.Equal("Administrator", loaded.CobraAdministrationLongName);
                Assert.Equal("geheim", loaded.CobraAdministrationPassword);
                Assert.Equal("Adressen.adl", loaded.AdlFileName);
                Assert.Equal("/srv/system", loaded.SystemPath);
                Assert.Equal(7, loaded.Timer.Minutes);
                var format = Assert.Single(loaded.ImportFormats);
                Assert.Equal("Adressimport", format.FormatFullName);
                Assert.Equal(start, format.Trigger.Start);
                Assert.Equal(60, format.Trigger.IntervalMinutes);
                // The saved format had Active set to true, yet the loaded one is expected to be
                // inactive, so Active is not expected to come back from the file.
                Assert.False(format.Active);

                // Overwriting the file with text that cannot be deserialized drives
                // GetConfiguration into its fallback path.
                File.WriteAllText(fileName, "no settings");
                // The mark is taken after the save and first load, so the deserialize error found
                // below can only come from the second GetConfiguration call.
                var log = new LogFile();
                var fallback = server.GetConfiguration();
                // The fallback is expected to be a default configuration with a five-minute timer
                // and no import formats, not a partly read one.
                Assert.Equal(5, fallback.Timer.Minutes);
                Assert.Empty(fallback.ImportFormats);
                Assert.Contains("Configuration deserialize error", log.Since());
            }
            finally
            {
                // Deleting in finally keeps a saved or broken configuration from reaching later
                // tests, even when an assertion fails.
                File.Delete(fileName);
            }
        }

        [Fact]
        public void LoginToCobra_GivesTheInteractiveUserAndLogsOutAgain()
        {
            var log = new LogFile();
            using (var configuration = new AutomationConfiguration())
            {
                // No user is set, so the expected user is the account the process runs as. The
                // security manager returns that same name as the long name and an empty encrypted
                // password.
                Assert.True(configuration.LoginToCobra(out var user, out var longName, out var encryptedPassword));
                Assert.Equal(Environment.UserName, user);
                Assert.Equal(user, longName);
                Assert.Equal("", encryptedPassword);
            }
            // Leaving the using block calls Dispose, which is expected to log the user out and
            // shut the module layer down, in that log order or any other.
            Assert.Contains($"User '{Environment.UserName}' logged out.", log.Since());
            Assert.Contains("Module layer shut down.", log.Since());
        }

        [Fact]
        public void RunsOnLocalDatabase_OnlyWhenAnAdlNamesLocalDb()
        {
            var configuration = ServiceTests.Configuration();
            Assert.False(AutomationServer.RunsOnLocalDatabase(configuration));
            // WriteAdl writes a connection string whose Data Source is the given server. The
            // service tests spell it "(localdb)", so the check is expected to work whatever the
            // letter case.
            configuration.AdlFileName = ServiceTests.WriteAdl(@"(LocalDB)\MSSQLLocalDB");
            Assert.True(AutomationServer.RunsOnLocalDatabase(configuration));
        }

        [Fact]
        public void AutomationServerBL_NeedsDatabaseConfig_AndInitializesItsModulesOnlyWithAConfiguration()
        {
            AutomationServerBL.DatabaseConfig = null;
            // Assert.Throws passes only for exactly System.Exception, so throwing a subclass would
            // fail here.
            var error = Assert.Throws<Exception>(() => new AutomationServerBL());
            Assert.Equal("database file is not set! can not connect to database", error.Message);

            // DatabaseConfig is static and stays set after this test, so later tests in the
            // process see this value.
            AutomationServerBL.DatabaseConfig = new DatabaseConfiguration();
            var log = new LogFile();
            var server = new AutomationServerBL();
            // A null configuration is expected to skip module setup entirely, so no messaging line
            // may appear.
            server.Init(null);
            Assert.Null(server.Configuration);
            Assert.DoesNotContain("Messaging started", log.Since());
            var configuration = new AutomationConfiguration();
            // Init with a configuration is expected to keep that very instance and call
            // MessagingController.Init, which logs the number of principals.
            server.Init(configuration);
            Assert.Same(configuration, server.Configuration);
            Assert.Contains("Messaging started", log.Since());
            // RaiseIsBusy invokes whatever handlers are subscribed, so the log line shows that
            // Init subscribed to the server's IsBusy event. The expected text must match the
            // logged spelling exactly.
            NetServer.Instance.RaiseIsBusy();
            Assert.Contains("NetServer is Buisy.", log.Since());
        }
    }
}
