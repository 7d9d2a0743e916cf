/*
 * Builds the wait-for-metric editor and offers as its metric choices the names of the catalog's
 * BaseMetricFeature components.
 */
using WebAppTester.Core;

namespace WebAppTester.UI
{
    public partial class WaitForMetricActionEditor
    {
        public WaitForMetricActionEditor(WaitForMetricAction value)
            : base(value)
        {
            Title = "Wait for metric";
            MetricList = Services.GetService<IComponentCatalog>().GetComponents(typeof(BaseMetricFeature)).Select(a => a.Name).ToList();
        }
    }
}
