/*
 * Runs the automation modules directly against the host container and log. One test swaps in
 * services that throw, to check the error path. The others check that campaign tasks are not wired
 * up twice and how ImportModule schedules, runs and reschedules import formats. ImportModule's
 * private static EventTimers dictionary is read by reflection to see which formats hold a timer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Cobra.Common;
using Cobra.Common.Campaign.Interfaces;
using Cobra.Common.NotificationService.Interfaces;
using Cobra.Common.Utilities.Classes.ScheduleTrigger;
using WorkflowServerBL.Modules;
using Xunit;

namespace WorkflowServerBL.Tests
{
    public class ModuleTests
    {
        /// <summary>
        /// If EventTimers is renamed or made non-static, GetField returns null and the static
        /// initializer throws, which fails every test in this class.
        /// </summary>
        private static readonly Dictionary<string, Timer> EventTimers = (Dictionary<string, Timer>)typeof(ImportModule)
            .GetField("EventTimers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// One object throws from both LoadEventStates and the RunManager getter, so each module
        /// meets an exception on its first host call.
        /// </summary>
        private class FailingHost : ICobraEventBroker, ICampaignManager
        {
            public void LoadEventStates() => throw new InvalidOperationException("event broker down");
            public ICampaignRunManager RunManager => throw new InvalidOperationException("campaign manager down");
        }

        /// <summary>
        /// The trigger starts dueMilliseconds from now, so ScheduleTrigger.GetDueTime returns Start
        /// minus now (about 200 ms for 200). After that it repeats every minute.
        /// </summary>
        private static ImportFormatConfiguration Format(string name, int dueMilliseconds) => new ImportFormatConfiguration
        {
            FormatFullName = name,
            Trigger = new ScheduleTrigger { Start = DateTime.Now.AddMilliseconds(dueMilliseconds), IntervalMinutes = 1 }
        };

        [Fact]
        public void ModuleRuns_ReportFalseAndLogWhenTheHostThrows()
        {
            var eventBroker = CobraMain.Container.ResolveType<ICobraEventBroker>();
            var campaignManager = CobraMain.Container.ResolveType<ICampaignManager>();
            var failing = new FailingHost();
            // Register replaces by type key, so these calls override the container's entries for
            // every later resolve until they are restored.
            CobraMain.Container.Register<ICobraEventBroker>(failing);
            CobraMain.Container.Register<ICampaignManager>(failing);
            var log = new LogFile();
            try
            {
                Assert.False(new NotificationModule().AutomaticExecution(DateTime.Now, CobraMain.UnitOfWorkProvider, CobraMain.Logger));
                Assert.False(new CampaignModule().AutomaticExecution(DateTime.Now, CobraMain.UnitOfWorkProvider, CobraMain.Logger));
                // FileLogger writes level, message, then " | ExceptionType: message". Each module
                // is therefore expected to log Error with its own full type name and the
                // exception.
                Assert.Contains("ERROR WorkflowServerBL.Modules.NotificationModule | InvalidOperationException: event broker down", log.Since());
                Assert.Contains("ERROR WorkflowServerBL.Modules.CampaignModule | InvalidOperationException: campaign manager down", log.Since());
            }
            finally
            {
                // The saved variables have the interface types as their static types, so Register
                // infers the same keys and puts the original services back.
                CobraMain.Container.Register(eventBroker);
                CobraMain.Container.Register(campaignManager);
            }
        }

        [Fact]
        public void CampaignModule_InitializedTwice_RunsTheTasksOnceAMaintenance()
        {
            var module = new CampaignModule();
            module.InitializeModule(new AutomationConfiguration());
            // If the second initialization subscribed the task container to ExecuteTasks again,
            // one maintenance run would log the task line twice.
            module.InitializeModule(new AutomationConfiguration());
            var log = new LogFile();
            Assert.True(module.AutomaticExecution(DateTime.Now, CobraMain.UnitOfWorkProvider, CobraMain.Logger));
            Assert.Single(Regex.Matches(log.Since(), "Task container ran the campaign tasks."));
        }

        [Fact]
        public void ImportModule_RunsADueFormatAndSetsItsTimerAgain()
        {
            var configuration = new AutomationConfiguration();
            // The format only runs if ImportManagerController finds a file named Adressimport in
            // the ImportFormats folder under CobraMain.SystemPath.
            configuration.ImportFormats.Add(Format("Adressimport", 200));
            var lockObject = new object();
            var module = new ImportModule();
            var log = new LogFile();
            module.InitializeModule(configuration, CobraMain.Logger, lockObject);
            var firstTimer = EventTimers["Adressimport"];
            log.WaitFor("Import format 'Adressimport' run.");
            // Reading under the lock object handed to the module waits for any callback that holds
            // it. A replaced timer in the dictionary then shows that the run scheduled the format
            // again.
            lock (lockObject)
            {
                Assert.NotSame(firstTimer, EventTimers["Adressimport"]);
            }
            module.Dispose();
        }

        [Fact]
        public void ImportModule_RunsNoUnknownFormatAndSchedulesNoFormatWithoutTrigger()
        {
            var configuration = new AutomationConfiguration();
            configuration.ImportFormats.Add(Format("Unbekannt", 200));
            // This format has no trigger, so it is expected never to get a timer entry.
            configuration.ImportFormats.Add(new ImportFormatConfiguration { FormatFullName = "Adressimport" });
            var lockObject = new object();
            var module = new ImportModule();
            var log = new LogFile();
            module.InitializeModule(configuration, CobraMain.Logger, lockObject);
            Assert.False(EventTimers.ContainsKey("Adressimport"));
            log.WaitFor("Import format 'Unbekannt' not found.");
            lock (lockObject)
            {
                // RunFormat logs "... run." and FindFormat returns null for an unknown name, so no
                // run line may appear.
                Assert.DoesNotContain("run.", log.Since());
            }
            module.Dispose();
        }
    }
}
