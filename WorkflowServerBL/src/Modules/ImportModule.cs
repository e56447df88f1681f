/*
 * Runs configured import formats on their own schedules instead of on the server's periodic tick.
 * Each format that has a trigger gets a one-shot timer, stored under its FormatFullName in a
 * static dictionary. When the timer fires, the format runs through the import manager and a new
 * timer is created from the trigger's next due time. Timer creation and timer callbacks run under
 * one lock, which InitializeModule replaces with the server's module lock so that imports and
 * automatic execution ticks are serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Cobra.Common;
using Cobra.Common.ExportManager.Interfaces;
using Cobra.Common.Logging;
using Cobra.Common.UnitOfWorkManagement;
using Cobra.Common.Utilities.Classes.ScheduleTrigger;

namespace WorkflowServerBL.Modules
{
    public class ImportModule:IModule
    {
        /// <summary>
        /// CreateImportFormatTimers reads this stored configuration and not its own parameter, so
        /// InitializeModule must set it first.
        /// </summary>
        private AutomationConfiguration _configuration;
        private static ICobraLogger logger;
        /// <summary>
        /// Static, so every ImportModule instance shares one set of timers keyed by format full
        /// name.
        /// </summary>
        private static readonly Dictionary<string, Timer> EventTimers=new Dictionary<string, Timer>();
        /// <summary>
        /// Replaced by the server's module lock in InitializeModule; stays a private lock only when
        /// no lock object is passed.
        /// </summary>
        private static object thisLock=new object();
        /// <summary>
        /// Disposes and removes every existing timer before rebuilding the list, so calling it
        /// again never leaves two timers for one format.
        /// </summary>
        public void CreateImportFormatTimers(AutomationConfiguration configuration)
        {
            lock (thisLock)
            {
                foreach (var timer in EventTimers.Values)
                {
                    timer.Dispose();
                }
                EventTimers.Clear();

                if (_configuration != null && _configuration.ImportFormats != null)
                {
                    _configuration.ImportFormats.ForEach(CreateImportFormatTimer);
                }
            }
        }

        public InitializeContext InitializeCriteria
        {
            get
            {
                return InitializeContext.AfterDatabaseConnected;
            }
        }

        public string Name
        {
            get
            {
                return "Import";
            }
        }

        /// <summary>
        /// Fired during the modulemanager runs
        /// </summary>
        /// <param name="datetime">uses the current time</param>
        /// <param name="unitOfWork">uses application unit of work</param>
        /// <param name="cobraLogger">uses logger</param>
        public bool AutomaticExecution(DateTime datetime, IUnitOfWorkProvider unitOfWork, ICobraLogger cobraLogger)
        {
            return true;
        }

        /// <summary>
        /// Disposes the timers but leaves them in the dictionary; the next CreateImportFormatTimers
        /// call disposes them again and then clears the dictionary.
        /// </summary>
        public void Dispose()
        {
            lock (thisLock)
            {
                foreach (var timer in EventTimers.Values)
                {
                    if (timer != null)
                    {
                        timer.Dispose();
                    }
                }
            }
        }

        public void InitializeModule(AutomationConfiguration configuration, ICobraLogger cobraLogger = null, object lockObject = null)
        {
            _configuration = configuration;
            logger = cobraLogger;
            // With a null lock object, the module keeps its previous lock.
            if (lockObject != null)
            {
                thisLock = lockObject;
            }
            CreateImportFormatTimers(configuration);
        }

        /// <summary>
        /// Schedules a single run at the trigger's due time; an infinite period disables repetition,
        /// so TimerElapsed re-arms it after each run. A null Trigger leaves the format unscheduled.
        /// </summary>
        private static void CreateImportFormatTimer(ImportFormatConfiguration importFormatConfig)
        {
            try
            {
                Timer timer;
                // If two formats share a full name, the later one disposes the earlier one's timer
                // and replaces it. A null full name makes the dictionary throw, which is caught
                // and logged, so that format gets no timer.
                if (EventTimers.TryGetValue(importFormatConfig.FormatFullName, out timer))
                {
                    timer.Dispose();
                    EventTimers.Remove(importFormatConfig.FormatFullName);
                }
                if (importFormatConfig.Trigger != null)
                {
                    EventTimers.Add(importFormatConfig.FormatFullName, new Timer(TimerElapsed, importFormatConfig,
                        importFormatConfig.Trigger.GetDueTime(), Timeout.InfiniteTimeSpan));
                }
            }
            catch (Exception exc)
            {
                CobraMain.Logger.Error("Error Setting Timer", exc);
            }
        }

        /// <summary>
        /// A format name that the import manager cannot find is skipped silently. Errors from
        /// running the format are logged only when a logger was passed during initialization.
        /// </summary>
        private static void RunFormat(ImportFormatConfiguration importFormat)
        {
            if (importFormat != null)
            {
                var importManager = CobraMain.Container.ResolveType<IImportManagerController>();
                var format = importManager.FindFormat(importFormat.FormatFullName);
                if (format != null)
                {
                    try
                    {
                        importManager.RunFormat(format, null, null, null, null, false, true);
                    }
                    catch (Exception exc)
                    {
                        if (logger != null)
                        {
                            logger.Error(string.Format("Fehler beim Ausführen des Import-Formats '{0}'", format.Name),
                                exc);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs the format first and only then re-arms its timer, so the next due time is computed
        /// after the import has finished. Holding the lock keeps it from rebuilding timers while
        /// the server's module tick runs.
        /// </summary>
        private static void TimerElapsed(Object state)
        {
            try
            {
                lock (thisLock)
                {
                    var importFormat = state as ImportFormatConfiguration;
                    if (importFormat != null)
                    {
                        RunFormat(importFormat);
                        CreateImportFormatTimer(importFormat);
                    }
                }
            }
            catch (Exception exc)
            {
                CobraMain.Logger.Error(exc);
            }
        }
    }
}
