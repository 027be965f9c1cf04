using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// True when a live connection runs through the service's selector (or a group holding it)
        /// and the selector put it on the given step; the same test the traffic feed counts by.
        /// </summary>
        internal static bool AutoSvcConnThrough(AutoService svc, string step, HashSet<string> groups, AutoConn connection)
        {
            return connection.Chains.Any(groups.Contains) && svc.StepOf(connection.Chains) == step;
        }
    }
}
