/*
 * Holds the automation server's module name list and message principal list, both excluded from
 * XML serialization and created empty in the constructor, and answers whether a module name is
 * listed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Cobra.Common;
using Cobra.Common.Messaging;

namespace WorkflowServerBL
{
    public partial class AutomationConfiguration : CobraApplicationConfiguration
    {
        public override void DeserializeAppSettingsConfig()
        {
        }

        [XmlIgnore]
        public IList<string> ModulesCriteria { get; set; }
        [XmlIgnore]
        public IList<CobraMessagePrincipal> CobraMessagePrincipals { get; private set; }

        public AutomationConfiguration()
        {
            ModulesCriteria = new List<string>();
            CobraMessagePrincipals = new List<CobraMessagePrincipal>();
        }

        /// <summary>
        /// Uses the list's default string equality, so the match is case-sensitive.
        /// </summary>
        public bool Contains(string moduleName)
        {
            return ModulesCriteria.Contains(moduleName);
        }
    }
}
