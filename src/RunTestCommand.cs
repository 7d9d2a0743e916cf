/*
 * Runs the bound web test, stores its result in the project, and saves the project. It clears the
 * main view's active content, starts the run through the test runner with a fresh id, and waits
 * for it to finish. A failure while waiting is logged rather than thrown, so a result is still
 * built and stored. Afterwards the test's explorer node is refreshed if it is expanded, and the
 * elapsed seconds are logged.
 */
using FontAwesome5;
using WebAppTester.Broker.Core;
using System;
using WebAppTester.Core;
using System.Threading.Tasks;
using System.Windows.Media;

namespace WebAppTester.UI
{
    [ComponentAttribute("RunTest", true)]
    public class RunTestCommand : BaseTargetCommand<WebTest>
    {
        private readonly ITestRunner _testRunner;
        private readonly IComponentCatalog _catalog;
        private readonly PanelManager _panelManager;

        public RunTestCommand()
            : this(null)
        {
        }

        public RunTestCommand(WebTest target) : base(target)
        {
            _testRunner = Services.GetService<ITestRunner>();
            _catalog = Services.GetService<IComponentCatalog>();
            _panelManager = Services.GetService<PanelManager>();
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_Play, Brushes.Green);
            DisplayName = "Run";
        }   

        protected override async Task ExecuteWorkAsync()
        {
            // The target is read once, so every later step uses the same test even if Target
            // changes during the awaits.
            var curTarget = Target;

            var mainView = Services.GetService<MainView>();
            mainView.ActiveContent = null;

            var agent = new RemoteTestAgent(Services.GetService<ITestAgent>().Info, Services.GetService<AgentMessageManager>(), _logger);

            var controller = _testRunner.Run(curTarget, Guid.NewGuid(), null);

            try
            {
                await controller.WaitAsync();
            }
            catch(Exception ex)
            {
                _logger.LogMessage($"Run Test Failed:\n{ex}");
            }

            // The result is built even after a failed wait, so failed runs are recorded too.
            var result = await controller.CreateResultAsync();

            // The result is linked to its test by id before it is added to the project.
            result.WebTestId = curTarget.Id;

            curTarget.Project.AddResult(result);

            var explorerPanel = _panelManager.Panel<ExplorerPanel>();
            var testItem = explorerPanel.Root[0].FindItemByValue(curTarget);

            if(testItem.IsExpanded)
                testItem.UpdateChildrenAsync(false);

            await curTarget.Project.SaveAsync();

            // Subtracting the nullable times gives a nullable span, and .Value requires both
            // StartTime and EndTime to be set when the run ends.
            _logger.LogMessage($"Done: {(controller.EndTime - controller.StartTime).Value.TotalSeconds}");
        }
    }
}
