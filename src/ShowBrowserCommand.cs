/*
 * Command registered under "ShowBrowser" that clears the main view's active content and completes
 * at once.
 */
using FontAwesome5;
using System.Threading.Tasks;

namespace WebAppTester.UI
{
    [ComponentAttribute("ShowBrowser", true)]
    public class ShowBrowserCommand : Command
    {
        public ShowBrowserCommand() : base()
        {
            DisplayName = "Browser";
        }

        protected override Task ExecuteWorkAsync()
        {
            var mainView = Services.GetService<MainView>();
            mainView.ActiveContent = null;

            return Task.CompletedTask;
        }
    }
}
