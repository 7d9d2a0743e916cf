/*
 * Shows a test agent as a tree node that rebuilds its children each time the test runner reports a
 * run-state change. A local agent's children are the runner's active tests, each wrapped in a
 * controller node, and any other agent has none.
 */
using System.Linq;
using WebAppTester;
using FontAwesome5;

namespace WebAppTester.UI
{
    public class AgentItemView : TypedItemView<ITestAgent>, System.IDisposable
    {
        private readonly ITestRunner _runner;

        public AgentItemView(ITestAgent value)
        {
            Value = value;
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Regular_ChartBar, Utils.Color("#26a69a"));
            _runner = Services.GetService<ITestRunner>();
            // The event handler keeps this view referenced by the runner until Dispose removes it.
            _runner.RunStateChanged += OnRunStateChanged;
        }

        public void Dispose()
        {
            _runner.RunStateChanged -= OnRunStateChanged;
        }

        private void OnRunStateChanged(object sender, System.EventArgs e)
        {
            Utils.InvokeUI(async () => await UpdateChildrenAsync());
        }

        protected override System.Collections.Generic.IEnumerable<ItemView> GetChildren()
        {
            if (_value is LocalTestAgent)
                return _runner.ActiveTests.Select(a => new TestControllerItemView(a));
            else return base.GetChildren();
        }
    }
}
