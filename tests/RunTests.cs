/*
 * Tests the runner, the local user and the actions. A fake agent hands out users that run a
 * supplied delegate and records when each user was created. The runner tests cover ramp-up timing,
 * cancellation, an agent that cannot begin, and a failing user. The user tests check how metrics
 * are named by label group and how the action tree is recorded. The action tests check weighted
 * random choice and waiting for a metric.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using WebAppTester.Broker.Core;
using WebAppTester.Core;
using WebAppTester.Entities;
using WebAppTester.UI;
using Xunit;

namespace WebAppTester.Tests;

/// <summary>
/// An agent whose users run whatever the test gives them.
/// </summary>
public class TestAgent : ITestAgent
{
    /// <summary>
    /// Each user is paired with its creation time so the ramp-up can be timed. The list is locked
    /// because users can be created at the same time.
    /// </summary>
    public List<(RecordingUser User, DateTimeOffset Created)> Users { get; } = new();
    /// <summary>
    /// By default a user's run completes at once.
    /// </summary>
    public Func<CancellationToken, Task> Run { get; set; } = _ => Task.CompletedTask;
    public List<string> Calls { get; } = new();
    /// <summary>
    /// When set, BeginTestAsync returns a faulted task carrying this error.
    /// </summary>
    public Exception? BeginError { get; set; }
    /// <summary>
    /// Delays the return from CreateUserAsync after the user is recorded.
    /// </summary>
    public TimeSpan CreateDelay { get; set; }

    public string Name => "Test agent";
    public bool IsLocal => true;
    public TestAgentInfo Info { get; } = new TestAgentInfo { Id = "test" };

    public async Task<ITestUser> CreateUserAsync(Guid testInstanceId, string name)
    {
        var user = new RecordingUser { Name = name, Run = Run };
        lock (Users)
            Users.Add((user, DateTimeOffset.Now));
        // The user is recorded before the delay, so the timestamp is when creation started.
        await Task.Delay(CreateDelay);
        return user;
    }

    public Task BeginTestAsync(IWebTest webTest, Guid testInstanceId)
    {
        Calls.Add("begin");
        return BeginError is null ? Task.CompletedTask : Task.FromException(BeginError);
    }

    public Task EndTestAsync(Guid testInstanceId)
    {
        Calls.Add("end");
        return Task.CompletedTask;
    }

    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;
}

public class RunnerTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test starts with a fresh agent and
    /// empty records.
    /// </summary>
    private readonly TestAgent _agent = new();
    private readonly TestRunner _runner;

    public RunnerTests()
    {
        var logger = new ListLogger();
        // Runs given null for agents still reach _agent through this catalog.
        var agents = new TestAgentCatalog(new AgentMessageManager(), logger);
        agents.Register(_agent);
        // Sets the static locator used by the runner's parts; later tests read the ListLogger back
        // through it.
        Services.ServiceProvider = new ServiceCollection()
            .AddSingleton<IComponentCatalog>(new ComponentCatalog(new[] { typeof(ComponentCatalog).Assembly }))
            .AddSingleton<IProgressLogger>(logger)
            .BuildServiceProvider();
        _runner = new TestRunner(Services.ServiceProvider, agents);
    }

    /// <summary>
    /// Arguments are start users, end users, grow seconds and run seconds.
    /// </summary>
    private static WebTest Test(int start, int end, double growSeconds, double runSeconds) => new WebTest
    {
        Options = { Users = { Start = start, End = end, GrowTime = TimeSpan.FromSeconds(growSeconds), RunTime = TimeSpan.FromSeconds(runSeconds) } }
    };

    [Fact]
    public async Task StartUsersBeginAtOnceAndTheRestJoinOverTheGrowTime()
    {
        var states = new List<int>();
        var ended = new TaskCompletionSource();
        _runner.RunStateChanged += (s, e) =>
        {
            states.Add(_runner.ActiveTests.Count);
            if (_runner.ActiveTests.Count == 0)
                ended.TrySetResult();
        };
        // Two users start at once and two more join over 0.8 s, about one every 0.4 s. The asserts
        // allow slack: at least 0.35 s for the third user and 0.75 s for the fourth.
        var test = Test(2, 4, 0.8, 0);

        var controller = _runner.Run(test, Guid.NewGuid(), null);
        Assert.Same(controller, Assert.Single(_runner.ActiveTests));
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The run raises RunStateChanged once when it starts, with one active test, and once when
        // it ends, with none.
        Assert.Equal(new[] { 1, 0 }, states);
        Assert.Equal(new[] { "begin", "end" }, _agent.Calls);
        var offsets = _agent.Users.Select(a => (a.Created - controller.StartTime!.Value).TotalSeconds).ToArray();
        Assert.Equal(4, offsets.Length);
        Assert.All(offsets.Take(2), a => Assert.True(a < 0.3));
        Assert.InRange(offsets[2], 0.35, 5);
        Assert.InRange(offsets[3], 0.75, 5);
        // With a run time of zero, each user runs once.
        Assert.All(_agent.Users, a => Assert.Equal(1, a.User.Runs));
        Assert.All(_agent.Users, a => Assert.Same(controller, a.User.Controller));

        var result = await controller.CreateResultAsync();
        // Users are named "User 1" to "User N", sorted because creation can interleave.
        Assert.Equal(new[] { "User 1", "User 2", "User 3", "User 4" }, result.Users.Select(a => a.Name).Order());
        Assert.Equal(test.Id, result.WebTestId);
        Assert.True(controller.EndTime >= controller.StartTime);
    }

    [Fact]
    public async Task CancelEndsALongRunAndCancelsItsUsers()
    {
        // The run never finishes unless its token is cancelled.
        _agent.Run = token => Task.Delay(Timeout.Infinite, token);
        // A 3600 s grow time means only the start user exists during the test.
        var controller = _runner.Run(Test(1, 3, 3600, 3600), Guid.NewGuid(), new ITestAgent[] { _agent });
        // Gives the start user time to be created before cancelling.
        await Task.Delay(200);

        await controller.CancelAsync().WaitAsync(TimeSpan.FromSeconds(10));

        var user = Assert.Single(_agent.Users).User;
        // Cancelling the run reaches each user's token.
        Assert.True(user.Cancelled);
        Assert.NotNull(controller.EndTime);
        // The agent is still ended after a cancel.
        Assert.Equal(new[] { "begin", "end" }, _agent.Calls);
    }

    [Fact]
    public async Task AnAgentThatCannotBeginIsLeftOutAndTheOthersTakeItsUsers()
    {
        // This agent faults in BeginTestAsync.
        var broken = new TestAgent { BeginError = new InvalidOperationException("not online") };
        // Slows each user creation on the working agent by 50 ms.
        _agent.CreateDelay = TimeSpan.FromMilliseconds(50);

        var controller = _runner.Run(Test(3, 3, 0, 0), Guid.NewGuid(), new ITestAgent[] { broken, _agent });
        await controller.WaitAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Empty(broken.Users);
        // An agent that never began gets no end call.
        Assert.Equal(new[] { "begin" }, broken.Calls);
        Assert.Equal(new[] { "begin", "end" }, _agent.Calls);
        // All three users land on the agent that began.
        Assert.Equal(new[] { "User 1", "User 2", "User 3" }, _agent.Users.Select(a => a.User.Name).Order());
        Assert.All(_agent.Users, a => Assert.Equal(1, a.User.Runs));
        Assert.NotNull(controller.EndTime);
        // The failure to begin is logged with the error's message.
        Assert.Contains(((ListLogger)Services.GetService<IProgressLogger>()).Messages, a => a.Contains("not online"));
    }

    [Fact]
    public async Task AFailingUserIsLoggedAndTheRunGoesOn()
    {
        var runs = 0;
        // The first call throws rather than returning a faulted task. Interlocked keeps the count
        // exact when users run at the same time.
        _agent.Run = _ => Interlocked.Increment(ref runs) == 1 ? throw new InvalidOperationException("broken page") : Task.CompletedTask;

        var controller = _runner.Run(Test(2, 2, 0, 0), Guid.NewGuid(), null);
        await controller.WaitAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Contains(((ListLogger)Services.GetService<IProgressLogger>()).Messages, a => a.Contains("broken page"));
        // The failed user leaves no result, so only one of the two users appears.
        Assert.Single((await controller.CreateResultAsync()).Users);
    }
}

public class LocalTestUserTests
{
    /// <summary>
    /// A local user whose run has begun under a controller; the browser session itself needs WPF,
    /// so the controller is given the way OpenSessionAsync would give it.
    /// </summary>
    private LocalTestUser User(params MetricLabelGroup[] groups)
    {
        // Gives the user its own container and sets the static locator to it.
        var services = AgentTesting.BuildServices(new AgentBrokerOptions());
        Services.ServiceProvider = services;
        var user = (LocalTestUser)services.GetRequiredService<ITestAgent>().CreateUserAsync(Guid.NewGuid(), "User 1").Result;
        // The controller carries the label groups used to rename metrics.
        var controller = new TestController(services, new WebTest { Options = { LabelGroups = groups } }, Guid.NewGuid(), Array.Empty<ITestAgent>());
        // Sets the private field by name, so renaming that field makes GetField return null and
        // this line throw.
        typeof(LocalTestUser).GetField("_controller", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(user, controller);
        return user;
    }

    /// <summary>
    /// Every metric made here has the value 0.5.
    /// </summary>
    private static TestMetric Metric(string name, string? label) => new TestMetric(DateTimeOffset.Now, name, label, null, 0.5);

    [Fact]
    public async Task ARunRecordsTheActionTreeAndNamesMetricsByTheFirstMatchingGroup()
    {
        var user = User(
            new MetricLabelGroup { Name = "Api", Pattern = "*/api/*" },
            new MetricLabelGroup { Name = "Users", Pattern = "*/users" });
        var root = new SequenceAction { Name = "Root" };
        root.Add(new MetricAction { Name = "Load", Metric = Metric("RequestTime", "https://h/api/users") });
        root.Add(new MetricAction { Name = "Plain", Metric = Metric("Custom", null) });
        // An inactive action is skipped and does not appear among the recorded sub-actions.
        root.Add(new MetricAction { Name = "Skipped", IsActive = false });

        await user.ExecuteActionAsync(root, Array.Empty<ITestFeature>(), CancellationToken.None);

        // A metric without a label keeps its name, and TotalTime is added when the run ends.
        Assert.Equal(new[] { "RequestTime:Api", "Custom", "TotalTime" }, user.Metrics.Select(a => a.Name));
        var top = Assert.Single(user.ActiveActions);
        Assert.Same(root, top.Action);
        Assert.Equal(new[] { "Load", "Plain" }, top.SubActions!.Select(a => a.Action.Name));
        Assert.All(top.SubActions!, a => Assert.NotNull(a.EndTime));

        // The user's result spans the same times as the root action.
        Assert.Equal((top.StartTime, top.EndTime), (user.Result!.StartTime, user.Result.EndTime));
        Assert.Equal("User 1", user.Result.Name);
        Assert.Equal(3, user.Result.Metrics.Length);
    }

    [Fact]
    public async Task EndingAnotherActionThanTheOpenOneIsRefused()
    {
        var user = User();
        await user.ExecuteActionAsync(new SequenceAction(), Array.Empty<ITestFeature>(), CancellationToken.None);
        user.BeginAction(new SequenceAction { Name = "Open" });

        // EndAction with a different instance from the one begun throws.
        Assert.Throws<InvalidOperationException>(() => user.EndAction(new SequenceAction(), TestActionResult.Success));
    }
}

public class ActionTests
{
    public ActionTests()
    {
        // The actions here need a UI thread, which InlineUIThread provides.
        Services.ServiceProvider = new ServiceCollection().AddSingleton<IUIThread, InlineUIThread>().BuildServiceProvider();
    }

    /// <summary>
    /// Each branch holds one step named after the branch, so the step's begin call shows which
    /// branch ran.
    /// </summary>
    private static RandomTestAction Branch(string name, double weight, bool isActive = true)
    {
        var branch = new RandomTestAction { Name = name, Weight = weight, IsActive = isActive };
        branch.Add(new MetricAction { Name = name + " step" });
        return branch;
    }

    [Fact]
    public async Task ARandomGroupRunsOneActiveBranchByWeight()
    {
        // "Off" is inactive and "Zero" has weight 0, so only "Light" (1) and "Heavy" (3) can run.
        // Heavy should take about 3/4 of 400 runs, which is 300, and the assert allows 250 to 350.
        var group = new RandomActionGroup { Name = "Group" };
        group.Actions.Add(Branch("Off", 5, isActive: false));
        group.Actions.Add(Branch("Zero", 0));
        group.Actions.Add(Branch("Light", 1));
        group.Actions.Add(Branch("Heavy", 3));
        var user = new RecordingUser();

        for (var i = 0; i < 400; i++)
            await group.ExecuteAsync(user.Context());

        // Counts only the begin calls of the branch steps, grouped by step.
        var runs = user.Calls.Where(a => a.StartsWith("begin") && a.EndsWith(" step")).GroupBy(a => a).ToDictionary(a => a.Key, a => a.Count());
        Assert.Equal(new[] { "begin Heavy step", "begin Light step" }, runs.Keys.Order());
        Assert.Equal(400, runs.Values.Sum());
        Assert.InRange(runs["begin Heavy step"], 250, 350);
    }

    [Fact]
    public async Task WaitForMetricReturnsOnceTheUserReportsThatMetric()
    {
        var user = new RecordingUser();
        var wait = new WaitForMetricAction { Name = "Wait", Metric = "RequestTime" };

        // The run is started but not awaited, so metrics can be added while it waits.
        var run = wait.ExecuteAsync(user.Context());
        user.AddMetric(new TestMetric(DateTimeOffset.Now, "ContentLoadTime", null, null, 1));
        // A metric with a different name does not end the wait.
        Assert.False(run.IsCompleted);
        // A label group's rename still counts as the metric.
        user.AddMetric(new TestMetric(DateTimeOffset.Now, "RequestTime:Api", null, null, 1));
        await run.WaitAsync(TimeSpan.FromSeconds(5));

        // The outer action begins, its inner wait begins and ends, and then the outer action ends.
        Assert.Equal(new[] { "begin Wait", "begin wait", "end wait", "end Wait" }, user.Calls);
    }
}
