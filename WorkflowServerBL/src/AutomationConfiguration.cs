/*
 * Holds the Automation Server settings that are persisted as XML: the administration login, the
 * address ADL file, an optional system path, the timer interval and the list of scheduled import
 * formats. AutomationServer loads and saves an instance of it, then passes it to StartService and
 * on to each module's InitializeModule. LoginToCobra is a separate helper that opens a login
 * session only long enough to read the current user's identity, and closes that session again.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Cobra.APUtil;
using Cobra.Common;
using Cobra.Common.UnitOfWorkManagement;
using Cobra.Common.Utilities.Classes.ScheduleTrigger;

namespace WorkflowServerBL
{
    /// <summary>
    /// One scheduled import format; only FormatFullName and Trigger are written to or read from the
    /// XML file.
    /// </summary>
    [Serializable]
    public class ImportFormatConfiguration
    {
        /// <summary>
        /// Active, Caption and Area are marked XmlIgnore, so they keep their default values after
        /// loading and must be filled at runtime if needed.
        /// </summary>
        [XmlIgnore]
        public bool Active { get; set; }
        [XmlIgnore]
        public string Caption { get; set; }
        [XmlIgnore]
        public string Area { get; set; }
        /// <summary>
        /// Key that ImportModule uses both for its timer dictionary and for looking up the format
        /// in the import manager.
        /// </summary>
        public string FormatFullName { get; set; }
        /// <summary>
        /// When this is null, ImportModule creates no timer and the format is never run
        /// automatically.
        /// </summary>
        public ScheduleTrigger Trigger { get; set; }

    }

    public class TimerConfiguration
    {
        /// <summary>
        /// A newly created or deserialized timer without a Minutes element keeps 5 minutes.
        /// </summary>
        public TimerConfiguration()
        {
            Minutes = 5;
        }

        /// <summary>
        /// Used by StartService as both the first delay and the repeat period of the automatic
        /// execution timer, so 5 means ticks at 5, 10, 15 minutes after start.
        /// </summary>
        public int Minutes { get; set; }

    }

    [Serializable]
    [XmlInclude(typeof (TimerConfiguration))]
    public partial class AutomationConfiguration:IDisposable
    {
        private TimerConfiguration _timerConfiguration = new TimerConfiguration();

        public string AdlFileName { get; set; }
        public string CobraAdministrationUser { get; set; }

        public string CobraAdministrationLongName { get; set; }

        public string CobraAdministrationPassword { get; set; }

        public string SystemPath { get; set; }

        public TimerConfiguration Timer
        {
            get
            {
                return _timerConfiguration;
            }
            set
            {
                _timerConfiguration= value;
            }
        }

        /// <summary>
        /// Sets all three outputs to empty strings first, so on failure they are empty rather than
        /// unassigned. It logs out any existing session, logs in with an empty command line and
        /// reads the user's identity. Whatever happens, the finally block logs out and releases the
        /// manager, so the session never outlives the call. It returns true only when a user is
        /// logged in after Login; exceptions are logged and give false.
        /// </summary>
        public bool LoginToCobra(out string user, out string userLongName, out string userEncryptedPassword)
        {
            user = userEncryptedPassword = userLongName = "";
            APSecurityManagerModuleLib.IAPSecurityManager securityManager = null;
            try
            {
                securityManager = APModules.GetModule(null, APModules.ModTYPE.MOD_TYPE_SE_MANAGEMENT) as APSecurityManagerModuleLib.IAPSecurityManager;
                if (securityManager != null)
                {
                    if (securityManager.IsSomebodyLoggedIn()) securityManager.Logout();
                    securityManager.ApplicationCode = APSecurityManagerModuleLib.cApplicationCode.COBRA_ADMIN;
                    securityManager.Login("");
                    {
                        if (securityManager.IsSomebodyLoggedIn())
                        {
                            user = securityManager.GetCurrentUserShortName();
                            userLongName = securityManager.GetCurrentUserLongName();
                            userEncryptedPassword = securityManager.GetCurrentUserEncryptedPassword();
                            return true;
                        }
                    }

                }
            }
            catch (Exception exc)
            {
                CobraMain.Logger.Info(exc);
            }
            finally
            {
                if (securityManager != null)
                {
                    securityManager.Logout();
                    APModules.SafeReleaseObject(securityManager);

                }
            }
            return false;
        }

        private List<ImportFormatConfiguration> _importFormats = new List<ImportFormatConfiguration>();

        public List<ImportFormatConfiguration> ImportFormats
        {
            get
            {
                return _importFormats;
            }
            set
            {
                _importFormats = value;
            }
        }

        /// <summary>
        /// Calls APModules.DoShutDown rather than releasing anything held by the instance, because
        /// the instance itself only holds plain values and lists.
        /// </summary>
        public void Dispose()
        {
            APModules.DoShutDown();
        }
    }
}
