/*
 * Cancels every active test of the shared test runner. The command is enabled only while at least
 * one test is active, and it re-checks this whenever the runner's run state changes.
 */
using FontAwesome5;
using System.Linq;
using System;
using System.Windows.Media;
using System.Threading.Tasks;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute("StopTest", true)]
    public class StopTestCommand : Command
    {
        private readonly ITestRunner _testRunner;

        public StopTestCommand() : base()
        {
            _testRunner = Services.GetService<ITestRunner>();
            _testRunner.RunStateChanged += OnStateChanged;
            DisplayName = "Stop";
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_Stop, Brushes.Red);
        }

        private void OnStateChanged(object? sender, EventArgs e)
        {
            // CanExecuteChanged is raised through Utils.InvokeUI so that bound controls update
            // their enabled state on the UI side.
            Utils.InvokeUI(new Action(OnCanExecuteChanged));
        }

        public override bool CanExecute(object parameter)
        {
            // Both the base condition and at least one active test are required.
            return base.CanExecute(parameter) && _testRunner.ActiveTests.Count > 0;
        }

        protected override async Task ExecuteWorkAsync()
        {
            var tests = _testRunner.ActiveTests;

            // A snapshot is iterated, so the loop is unaffected if ActiveTests changes while a
            // cancel is awaited; the tests are cancelled one after another.
            foreach (var test in tests.ToArray())
                await test.CancelAsync();
        }
    }
}
