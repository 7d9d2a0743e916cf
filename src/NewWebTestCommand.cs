/*
 * Adds a new test named "New Test" to the target project, then finds the test in the explorer
 * tree, selects it and opens it. The project node and its Tests group are expanded first, so the
 * test has a tree item to find.
 */
using FontAwesome5;
using System.Threading.Tasks;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute("NewWebTest", true)]
    public class NewWebTestCommand : BaseTargetCommand<TestProject>
    {
        public NewWebTestCommand()
            : this(null)
        {
        }

        public NewWebTestCommand(TestProject target) : base(target)
        {
            DisplayName = "New Test";
        }

        protected override async Task ExecuteWorkAsync()
        {
            var test = new WebTest();
            test.Name = "New Test";

            Target.AddTest(test);

            var explorer = Services.GetService<PanelManager>().Panel<ExplorerPanel>();
            var projItem = explorer.Root[0].FindItemByValue(Target);

            // An unexpanded project holds only its placeholder, so it is expanded first.
            await projItem.EnsureExpandedAsync();

            var groupItem = projItem.FindItemByName("Tests");

            // When EnsureExpandedAsync returns true, the group's children are reloaded before the
            // new test is looked up.
            if (await groupItem.EnsureExpandedAsync())
                await groupItem.UpdateChildrenAsync(false);

            var testItem = (WebTestItemView)groupItem.FindItemByValue(test);

            // If no tree item matches, the test stays added to the project but nothing is selected
            // or opened.
            if (testItem != null)
            {
                testItem.IsSelected = true;
                testItem.Open();
            }
        }
    }
}
