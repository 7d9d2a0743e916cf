/*
 * Runs web tests. TestRunner makes one TestController per run and keeps it in the active list
 * until its run task completes, signalling each change. The controller begins the test on each
 * agent and drops those that fail. It then starts users on a ramp, rotating over the remaining
 * agents, waits out the run time, waits for every started user and ends the test on the agents.
 * Each user opens a session with the controller, runs the action tree once with its own features,
 * and closes; remote users are listed in the user catalog meanwhile. The _users lock guards the
 * rotation, counters and sets shared by concurrent user tasks.
 */
using Microsoft.Extensions.DependencyInjection;
using WebAppTester.Entities;

namespace WebAppTester.Core;

public interface ITestController
{
    Guid Id { get; }
    DateTimeOffset? StartTime { get; }
    DateTimeOffset? EndTime { get; }
    IReadOnlyList<ITestAgent> Agents { get; }
    IReadOnlyList<ITestUser> Users { get; }
    TestOptions Options { get; }

    Task<ITestUser> CreateUserAsync();

    Task ActivateUserAsync(ITestUser user);

    Task CancelAsync();

    Task WaitAsync();

    Task<TestResult> CreateResultAsync();
}

public class TestRunner : ITestRunner
{
    private readonly IServiceProvider _services;
    private readonly ITestAgentCatalog _agentCatalog;
    private readonly List<ITestController> _activeTests = new();

    public TestRunner(IServiceProvider services, ITestAgentCatalog agentCatalog)
    {
        _services = services;
        _agentCatalog = agentCatalog;
    }

    public event EventHandler? RunStateChanged;

    public IReadOnlyCollection<ITestController> ActiveTests
    {
        get
        {
            lock (_activeTests)
                return _activeTests.ToArray();
        }
    }

    public ITestController Run(WebTest test, Guid testInstanceId, ITestAgent[]? agents)
    {
        // With no agents given, those the catalog knows at this moment are used.
        var controller = new TestController(_services, test, testInstanceId, agents ?? _agentCatalog.GetAgents().ToArray());
        lock (_activeTests)
            _activeTests.Add(controller);
        // Started first, so the listeners see the run with its start time.
        var run = controller.Start();
        RunStateChanged?.Invoke(this, EventArgs.Empty);

        // Removes the controller however the run ends, faulted or not, and signals again.
        run.ContinueWith(_ =>
        {
            lock (_activeTests)
                _activeTests.Remove(controller);
            RunStateChanged?.Invoke(this, EventArgs.Empty);
        });
        return controller;
    }
}

/// <summary>
/// One run of a test: it starts the users over time on the agents in turn, runs each once and
/// ends when they are all done and the run time has passed, or when it is cancelled.
/// </summary>
public class TestController : ITestController
{
    private readonly IServiceProvider _services;
    private readonly WebTest _test;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly List<ITestUser> _users = new();
    private readonly List<Task> _userTasks = new();
    private readonly HashSet<ITestUser> _remoteUsers = new();
    private readonly HashSet<ITestAgent> _failedAgents = new();
    /// <summary>
    /// _nextAgent rotates users over the agents and _userCount numbers them from 1; both change
    /// only under the _users lock.
    /// </summary>
    private int _nextAgent;
    private int _userCount;
    private Task? _run;

    public TestController(IServiceProvider services, WebTest test, Guid id, IReadOnlyList<ITestAgent> agents)
    {
        _services = services;
        _test = test;
        Id = id;
        Agents = agents;
    }

    public Guid Id { get; }
    public DateTimeOffset? StartTime { get; private set; }
    public DateTimeOffset? EndTime { get; private set; }
    public IReadOnlyList<ITestAgent> Agents { get; }
    public TestOptions Options => _test.Options;

    public IReadOnlyList<ITestUser> Users
    {
        get
        {
            lock (_users)
                return _users.ToArray();
        }
    }

    internal Task Start() => _run = RunAsync();

    private async Task RunAsync()
    {
        StartTime = DateTimeOffset.Now;
        var token = _cancellation.Token;
        var users = Options.Users;
        // An agent that cannot begin is left out of the run; its users go to the others.
        foreach (var agent in Agents)
        {
            try
            {
                await agent.BeginTestAsync(_test, Id);
            }
            catch (Exception ex)
            {
                Log($"Agent {agent.Name} could not begin the test: {ex.Message}");
                // CreateUserAsync reads this set under the same lock.
                lock (_users)
                    _failedAgents.Add(agent);
            }
        }
        var agents = Agents.Except(_failedAgents).ToArray();

        try
        {
            // Local users take their browsers from the pool, so the pool is filled up front.
            var resources = _services.GetService<ITestUserResources>();
            // Example: End 10 over 3 agents preloads ceil(10/3) = 4 browsers, the most one agent
            // gets from the rotation.
            if (resources is not null && agents.Any(a => a.IsLocal) && users.End > 0)
                await resources.PreloadAsync((int)Math.Ceiling((double)users.End / agents.Length), Options.ClearCache);

            // The ramp and the run time count from here, not from the preload.
            var rampStart = DateTimeOffset.Now;
            // With no agent begun, no user starts.
            var (start, end) = agents.Length == 0 ? (0, 0) : (users.Start, users.End);
            for (var i = 0; i < start; i++)
                StartUser();

            var growing = end - start;
            for (var i = 1; i <= growing; i++)
            {
                // Example: Start 2, End 6 and GrowTime 60 s give 4 users due 15, 30, 45 and 60 s
                // after rampStart. A due time already past starts the user at once. If End is not
                // above Start, nobody is added.
                var due = rampStart + users.GrowTime * i / growing;
                var wait = due - DateTimeOffset.Now;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, token);
                StartUser();
            }

            // RunTime counts from rampStart, so a ramp longer than RunTime stops waiting once the
            // last user starts.
            var runEnd = rampStart + users.RunTime - DateTimeOffset.Now;
            if (runEnd > TimeSpan.Zero)
                await Task.Delay(runEnd, token);
        }
        catch (OperationCanceledException)
        {
        }

        // Cancelling only stops further starts; started users are still awaited and the test is
        // ended on the agents.
        Task[] userTasks;
        lock (_userTasks)
            userTasks = _userTasks.ToArray();
        await Task.WhenAll(userTasks);

        // Agents that failed to begin are not asked to end.
        foreach (var agent in agents)
        {
            try
            {
                await agent.EndTestAsync(Id);
            }
            catch (Exception ex)
            {
                Log($"Agent {agent.Name} could not end the test: {ex.Message}");
            }
        }
        // EndTime stays null until all of the above finishes; CreateResultAsync passes it on as
        // is.
        EndTime = DateTimeOffset.Now;
    }

    private void Log(string message) => _services.GetService<IProgressLogger>()?.LogMessage(message, LogLevel.Error);

    private void StartUser()
    {
        lock (_userTasks)
            _userTasks.Add(RunUserAsync());
    }

    private async Task RunUserAsync()
    {
        try
        {
            // A failure ends and logs only this user; cancellation is dropped without a log.
            var user = await CreateUserAsync();
            await ActivateUserAsync(user);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log($"User failed: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task<ITestUser> CreateUserAsync()
    {
        ITestAgent agent;
        int number;
        lock (_users)
        {
            var agents = Agents.Except(_failedAgents).ToArray();
            // Example: with agents A and B, users 1, 2 and 3 go to A, B and A. RunAsync starts no
            // user when no agent began.
            agent = agents[_nextAgent++ % agents.Length];
            number = ++_userCount;
        }
        var user = await agent.CreateUserAsync(Id, $"User {number}");
        lock (_users)
        {
            _users.Add(user);
            // Only these users are added to the user catalog while they run.
            if (!agent.IsLocal)
                _remoteUsers.Add(user);
        }
        return user;
    }

    /// <summary>
    /// Runs the user once in its own session, with features made for it alone.
    /// </summary>
    public async Task ActivateUserAsync(ITestUser user)
    {
        bool isRemote;
        lock (_users)
            isRemote = _remoteUsers.Contains(user);
        var userCatalog = isRemote ? _services.GetService<ITestUserCatalog>() : null;

        await user.OpenSessionAsync(this);
        if (userCatalog is not null)
            await userCatalog.AddUserAsync(user);
        try
        {
            await user.ExecuteActionAsync(_test.Action, CreateFeatures(), _cancellation.Token);
        }
        finally
        {
            await user.CloseSessionAsync();
            if (userCatalog is not null)
                await userCatalog.RemoveUserAsync(user);
        }
    }

    private IEnumerable<ITestFeature> CreateFeatures()
    {
        var catalog = _services.GetRequiredService<IComponentCatalog>();
        var metrics = Options.Metrics ?? Array.Empty<string>();
        // Metric features are picked by component name from Options.Metrics. The metric components
        // shown are not shared, so each user gets new instances. Options.Features are types built
        // through the service provider.
        var features = catalog.GetComponents(typeof(ITestFeature))
            .Where(a => metrics.Contains(a.Name))
            .Select(a => (ITestFeature)catalog.GetOrCreateInstance(a));
        // Materialized here, since enumerating the lazy query again would create new instances.
        return features
            .Concat(Options.Features.Select(a => (ITestFeature)ActivatorUtilities.CreateInstance(_services, a)))
            .ToArray();
    }

    public async Task CancelAsync()
    {
        _cancellation.Cancel();
        // The token does not reach remote agents, so each user is also cancelled directly.
        foreach (var user in Users)
            await user.CancelAsync();
        await WaitAsync();
    }

    /// <summary>
    /// Before Start there is nothing to wait for.
    /// </summary>
    public Task WaitAsync() => _run ?? Task.CompletedTask;

    public Task<TestResult> CreateResultAsync()
    {
        // Only users that produced a result are included; StartTime falls back to now for a run
        // never started.
        return Task.FromResult(new TestResult
        {
            WebTestId = _test.Id,
            StartTime = StartTime ?? DateTimeOffset.Now,
            EndTime = EndTime,
            Users = Users.Select(a => a.Result).OfType<TestUserResult>().ToList()
        });
    }
}

public interface ITestAgentCatalog
{
    event EventHandler Changed;

    IEnumerable<ITestAgent> GetAgents();

    void Register(ITestAgent agent);

    void Register(TestAgentInfo agentInfo);
}
