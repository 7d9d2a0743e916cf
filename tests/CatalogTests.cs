/*
 * Checks the component catalog built from three assemblies. Shared components are reused and
 * others are made anew each time with their constructor services; abstract types are left out; the
 * actions offered depend on the parent; reference actions resolve once; and display names are
 * derived. Also checks that the panel manager stores states by panel type and pushes incoming
 * layouts to registered panels. The components declared here give the catalog test cases.
 */
using Microsoft.Extensions.DependencyInjection;
using WebAppTester.Core;
using WebAppTester.Entities;
using WebAppTester.UI;
using Xunit;
using ZenmetroNext.WebAppTester;

namespace WebAppTester.Tests;

/// <summary>
/// With only a name given, the test expects this component to be shared.
/// </summary>
[Component("SharedThing")]
public class SharedThing
{
}

/// <summary>
/// A null name still lets the catalog list the class as "FreshThing", and false makes each request
/// build a new instance.
/// </summary>
[Component(null, false)]
public class FreshThing
{
    /// <summary>
    /// The catalog fills this parameter from the static service locator set up in the test
    /// constructor.
    /// </summary>
    public FreshThing(ProjectManager projectManager)
    {
        ProjectManager = projectManager;
    }

    public ProjectManager ProjectManager { get; }
}

/// <summary>
/// It carries the attribute but is abstract, so the catalog must not list it.
/// </summary>
[Component("Abstract")]
public abstract class AbstractThing
{
}

public class CatalogTests
{
    private readonly ComponentCatalog _catalog;

    public CatalogTests()
    {
        // Scanning this assembly is what brings in the three test components above.
        _catalog = new ComponentCatalog(new[] { typeof(ComponentCatalog).Assembly, typeof(ZenmetroAppActions).Assembly, typeof(CatalogTests).Assembly });
        // Sets the static locator, which shared state other test classes also overwrite.
        Services.ServiceProvider = new ServiceCollection().AddSingleton<ProjectManager>().BuildServiceProvider();
    }

    /// <summary>
    /// Any component matches typeof(object), so this searches the whole catalog by name. Single
    /// throws if the name is missing or repeated.
    /// </summary>
    private object Create(string name) => _catalog.GetOrCreateInstance(_catalog.GetComponents(typeof(object)).Single(a => a.Name == name));

    [Fact]
    public void SharedComponentsAreMadeOnceAndOthersEachTimeWithTheirServices()
    {
        Assert.Same(Create("SharedThing"), Create("SharedThing"));
        var fresh = (FreshThing)Create("FreshThing");
        Assert.NotSame(fresh, Create("FreshThing"));
        // The injected ProjectManager is the container's singleton, not a new one.
        Assert.Same(Services.GetService<ProjectManager>(), fresh.ProjectManager);
        Assert.DoesNotContain(_catalog.GetComponents(typeof(object)), a => a.Name == "Abstract");
    }

    [Fact]
    public void ActionsOfferedDependOnTheParentContainer()
    {
        // A null parent offers every action.
        var all = _catalog.GetActions(null).Select(a => a.Name).ToArray();
        Assert.Contains("Navigate", all);
        Assert.Contains("SimpleTest", all);
        // A sequence accepts the same set of actions as having no parent.
        Assert.Equal(all, _catalog.GetActions(new SequenceAction()).Select(a => a.Name));

        // A random group takes only weighted branches, so its one choice needs no dialog.
        var branch = Assert.Single(_catalog.GetActions(new RandomActionGroup()));
        Assert.IsType<RandomTestAction>(branch.Create());
        // The branch's Create makes a new action on every call.
        Assert.NotSame(branch.Create(), branch.Create());

        // A navigate action takes no children, so nothing is offered.
        Assert.Empty(_catalog.GetActions(new NavigateAction()));
    }

    [Fact]
    public void ReferenceActionResolvesTheCatalogActionOnce()
    {
        var reference = new ReferenceAction(_catalog, "SimpleTest");

        var action = reference.Resolve();

        // The second Resolve returns the cached action rather than creating it again.
        Assert.Same(action, reference.Resolve());
        // The single navigate child is the one added by SimpleTestAction's constructor.
        var navigate = Assert.IsType<NavigateAction>(Assert.Single(((SequenceAction)action).Actions));
        Assert.Equal("$(MainPage)", navigate.Url);
    }

    [Fact]
    public void ActionsAndAgentsAreShownByTheirNamesAndACatalogActionByItsEntry()
    {
        Assert.Equal("Open cart", Services.GetName(new NavigateAction { Name = "Open cart" }));
        // An agent is shown by its Name property.
        Assert.Equal("Test agent", Services.GetName(new TestAgent()));

        // A catalog-created action without a name of its own is shown by its catalog entry's name.
        var navigate = _catalog.GetActions(null).Single(a => a.Name == "Navigate").Create();
        Assert.Equal("Navigate", Services.GetName(navigate));
    }
}

public class PanelManagerTests
{
    /// <summary>
    /// Reports its Tab as state and records what SetState is given.
    /// </summary>
    private class StatePanel : IPanel
    {
        public PanelState? Applied;
        public int Tab;

        public PanelState GetState(StateContext ctx) => new PanelState { State = new Dictionary<string, object> { ["Tab"] = Tab } };
        public void SetState(StateContext ctx, PanelState state) => Applied = state;
        public void Activate() { }
        public void Deactivate() { }
    }

    [Fact]
    public void PanelStatesAreStoredByTypeAndMergedStatesReachRegisteredPanels()
    {
        var manager = new PanelManager();
        var panel = new StatePanel { Tab = 3 };
        manager.Register(panel);
        // Stores the panel's current state under its type's full name.
        manager.SaveState(panel);

        var saved = manager.GetState(StateContext.Default);
        var key = typeof(StatePanel).FullName!;
        Assert.Equal(3, ((Dictionary<string, object>)saved.Panels![key].State!).Value<int>("Tab"));

        // An incoming layout adds to the stored states and is pushed to the registered panel.
        var incoming = new PanelState { State = new Dictionary<string, object> { ["Tab"] = 1 } };
        // The incoming layout also holds a key that no registered panel owns.
        manager.SetState(StateContext.Default, new UIState { Panels = new() { [key] = incoming, ["Other"] = new PanelState() } });

        Assert.Same(incoming, panel.Applied);
        // The stored and incoming keys end up together; "Other" is kept even with no panel to
        // receive it.
        Assert.Equal(new[] { "Other", key }, manager.GetState(StateContext.Default).Panels!.Keys.Order());
        // Panel<T> finds the registered panel by its type.
        Assert.Same(panel, manager.Panel<StatePanel>());
    }
}
