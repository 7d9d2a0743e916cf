/*
 * Saves a project to a temporary file and loads it into a fresh object. The test then checks that
 * nested action types, the test's back-link to its project, results and the UI layout survive the
 * round trip. It also checks the order of events on open, how sample options resolve their
 * variables, and how label groups match.
 */
using WebAppTester.Core;
using WebAppTester.Entities;
using WebAppTester.UI;
using Xunit;
using ZenmetroNext.WebAppTester;

namespace WebAppTester.Tests;

public class ProjectTests
{
    [Fact]
    public async Task SavedProjectLoadsBackWithItsTypesLinksAndLayout()
    {
        // GetTempFileName creates an empty file, which SaveAsync then fills.
        var file = Path.GetTempFileName();
        var project = new TestProject { Name = "P", FileName = file };
        var test = new WebTest { Name = "T" };
        var group = new RandomActionGroup { Name = "Pick" };
        // A weighted branch inside a random group, holding a navigate step, checks that nested
        // concrete types come back as themselves.
        group.Actions.Add(new RandomTestAction { Name = "A", Weight = 3 });
        group.Actions[0].Actions.Add(new NavigateAction { Url = "/home" });
        ((SequenceAction)test.Action).Add(group);
        project.AddTest(test);
        project.Actions.Add(new SimpleTestAction());
        // The single metric value, 1.5, is checked after loading.
        project.AddResult(new TestResult { WebTestId = test.Id, Users = { new TestUserResult { Name = "User 1", Metrics = new[] { new TestMetric(DateTimeOffset.Now, "ActionTime", "A", null, 1.5) } } } });

        // The layout is put in by whoever follows the manager's save event, as MainView does.
        var manager = new ProjectManager();
        manager.SaveProjectState += (s, e) => e.State.UserInterface = new UIState
        {
            Panels = new() { ["Tabs"] = new PanelState { State = new Dictionary<string, object> { ["ActivePanel"] = 2 } } }
        };
        // Opening the project in the manager is what lets its SaveProjectState handler add the
        // layout during project.SaveAsync.
        manager.Open(project);
        await project.SaveAsync();

        var loaded = new TestProject();
        await loaded.LoadAsync(file);

        var loadedTest = Assert.Single(loaded.Tests);
        // Loading sets each test's Project back to the object that loaded it.
        Assert.Same(loaded, loadedTest.Project);
        var loadedGroup = Assert.IsType<RandomActionGroup>(Assert.Single(((SequenceAction)loadedTest.Action).Actions));
        Assert.Equal(3, loadedGroup.Actions[0].Weight);
        Assert.Equal("/home", Assert.IsType<NavigateAction>(Assert.Single(loadedGroup.Actions[0].Actions)).Url);
        // An action that builds its own children gets them once, not again from the file.
        Assert.Single(((SequenceAction)Assert.Single(loaded.Actions)).Actions);
        // Results is nullable and is checked to hold the one saved result.
        Assert.Equal(1.5, Assert.Single(Assert.Single(loaded.Results!).Users[0].Metrics).Value);
        var state = Assert.IsType<Dictionary<string, object>>(loaded.State.UserInterface!.Panels!["Tabs"].State);
        Assert.Equal(2, state.Value<int>("ActivePanel"));
        // Value<int> gives 0 for a key that is not present.
        Assert.Equal(0, state.Value<int>("Missing"));
        File.Delete(file);
    }

    [Fact]
    public void OpeningAProjectRaisesChangeThenItsStateForTheLayout()
    {
        var manager = new ProjectManager();
        var project = new TestProject();
        var events = new List<string>();
        // Records whether Project already points at the new project when the change handlers run.
        manager.ProjectChanged += (s, e) => events.Add("changed " + (manager.Project == project));
        manager.LoadProjectState += (s, e) => events.Add("load " + (e.State == project.State));

        manager.Open(project);

        // ProjectChanged comes before LoadProjectState, and the state passed is the project's own.
        Assert.Equal(new[] { "changed True", "load True" }, events);
    }

    /// <summary>
    /// The sample project's options, built as MainView builds them.
    /// </summary>
    private static TestOptions SampleOptions()
    {
        // Users(1, 20) sets the start and end counts, and UsersGrowTime(4) becomes a four-second
        // grow time. The builder converts implicitly to TestOptions.
        TestOptions options = new TestOptionsBuilder()
            .UseMetrics("RequestTime", "OperationTime", "ContentLoadTime", "ActionTime", "WaitTime")
            .UseFeature<ZenmetroAppActions>()
            .Set("WebRoot", "https://$(Host)/next")
            .Set("Host", "app-stage.example")
            .Set("MainPage", "$(WebRoot)/IT/sampleevent/#/tickets")
            .GroupLabels("Api", "*/api/latest/*", PatternType.Wildcard)
            .GroupLabels("Static", "*/static/*", PatternType.Wildcard)
            .Users(1, 20)
            .UsersGrowTime(4);
        // WebRoot holds a variable reference, so it is resolved through the values given to Set.
        options.WebRoot = "$(WebRoot)";
        return options;
    }

    [Fact]
    public void SampleOptionsResolveTheirVariablesWithTheEnvironmentFirst()
    {
        var options = SampleOptions();

        // $(WebRoot) expands to a text that still contains $(Host), which expands in turn, so
        // resolution repeats until no known variable is left.
        Assert.Equal("https://app-stage.example/next", options.Resolve(options.WebRoot));
        Assert.Equal("https://app-stage.example/next/IT/sampleevent/#/tickets", options.Resolve("$(MainPage)"));
        Assert.Equal((1, 20, TimeSpan.FromSeconds(4)), (options.Users.Start, options.Users.End, options.Users.GrowTime));
        Assert.Equal(new[] { typeof(ZenmetroAppActions) }, options.Features);
        // An unknown variable is left exactly as written.
        Assert.Equal("$(Unknown)", options.Resolve("$(Unknown)"));

        // An environment value for Host takes precedence over the value given to Set.
        options.Environment = new TestEnvironment { Values = { ["Host"] = "localhost:5001" } };
        Assert.Equal("https://localhost:5001/next", options.Resolve(options.WebRoot));
    }

    [Theory]
    [InlineData("*/api/latest/*", PatternType.Wildcard, "https://h/next/api/latest/users", true)]
    [InlineData("*/api/latest/*", PatternType.Wildcard, "https://h/next/api/v2/users", false)]
    [InlineData("*.js", PatternType.Wildcard, "https://h/app.js?v=1", false)]
    [InlineData("https://h/?.css", PatternType.Wildcard, "https://h/a.css", true)]
    [InlineData(@"/static/.*\.css$", PatternType.Regex, "https://h/static/site.css", true)]
    [InlineData(@"^/static/", PatternType.Regex, "https://h/static/site.css", false)]
    public void LabelGroupsMatchByWildcardOverTheWholeLabelOrByRegex(string pattern, PatternType type, string label, bool match)
    {
        var group = new MetricLabelGroup { Name = "G", Pattern = pattern, PatternType = type };

        // A wildcard must cover the whole label: "*.js" fails because the label ends in "?v=1",
        // while "?" stands for exactly one character, so "h/?.css" matches "h/a.css". A regex can
        // match anywhere in the label, but "^/static/" fails because the label starts with the
        // scheme.
        Assert.Equal(match, group.IsMatch(label));
    }
}
