/*
 * Declares a static ArrayList field that starts as null and is shared by every AutomationServerBL
 * instance.
 */
using System.ServiceProcess;
using Cobra.Common;
using Cobra.Common.Extensions;
using Cobra.Common.Messaging;
using Cobra.EM;

namespace WorkflowServerBL
{
    public partial class AutomationServerBL
    {
        #region Privates
        private static System.Collections.ArrayList _serverProcesses = null;
        #endregion
    }
}
