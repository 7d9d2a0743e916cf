// Stand-in for the maker's app module (not to be had): the app feature attaches and detaches and
// keeps nothing, and the "SimpleTest" catalog action only opens the test's main page.
using WebAppTester;
using WebAppTester.Core;

namespace ZenmetroNext.WebAppTester;

public class ZenmetroAppActions : ITestFeature
{
    public void Attach(WebTestContext context)
    {
    }

    public void Detach()
    {
    }
}

[Component("SimpleTest", false)]
public class SimpleTestAction : SequenceAction
{
    public SimpleTestAction()
    {
        Name = "SimpleTest";
        Actions.Add(new NavigateAction { Name = "Main page", Url = "$(MainPage)" });
    }
}
