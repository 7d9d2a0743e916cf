/*
 * Editor for wait-for-metric actions that exposes a read-only list of metric names.
 */
using System.Collections.Generic;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute(null, false)]
    public partial class WaitForMetricActionEditor : BaseItemEditor<WaitForMetricAction>
    {
        public IList<string> MetricList
        {
            get;
        }
    }
}
