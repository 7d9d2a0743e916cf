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
            var explorer = Services.GetService<MainView>();
            explorer.ActiveContent = null;

            return Task.CompletedTask;
        }
    }
}
