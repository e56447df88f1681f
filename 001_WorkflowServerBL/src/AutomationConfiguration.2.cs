using System.Collections.Generic;
using System.Linq;
using Cobra.Common;
using Cobra.Common.Messaging;
using WorkflowServerBL.Constants;

namespace WorkflowServerBL
{
    public class AutomationConfiguration : CobraApplicationConfiguration
    {
        public override void DeserializeAppSettingsConfig()
        {
        }

        public IList<string> ModulesCriteria { get; set; }
        public IList<CobraMessagePrincipal> CobraMessagePrincipals { get; private set; }

        public AutomationConfiguration()
        {
            // Both lists start empty so callers never see null.
            ModulesCriteria = new List<string>();
            CobraMessagePrincipals = new List<CobraMessagePrincipal>();
        }

        /// <summary>
        /// Ordinal, case-sensitive match against the configured module names.
        /// </summary>
        public bool Contains(string moduleName)
        {
            return ModulesCriteria.Contains(moduleName);
        }
    }
}
