using WebAppTester.Entities;
using WebAppTester.UI;
using Xunit;

namespace WebAppTester.Tests;

public class SmokeTests
{
    [Fact]
    public void PanelManagerLoads()
    {
        var manager = new PanelManager();
        var state = manager.GetState(StateContext.Default);
        Assert.NotNull(state.Panels);
    }
}
