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
        var controller = new TestController(_services, test, testInstanceId, agents ?? _agentCatalog.GetAgents().ToArray());
        lock (_activeTests)
            _activeTests.Add(controller);
        RunStateChanged?.Invoke(this, EventArgs.Empty);

        controller.Start().ContinueWith(_ =>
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
    private int _nextAgent;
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
        try
        {
            foreach (var agent in Agents)
                await agent.BeginTestAsync(_test, Id);

            // Local users take their browsers from the pool, so the pool is filled up front.
            var resources = _services.GetService<ITestUserResources>();
            if (resources is not null && Agents.Any(a => a.IsLocal) && users.End > 0)
                await resources.PreloadAsync((int)Math.Ceiling((double)users.End / Agents.Count), Options.ClearCache);

            for (var i = 0; i < users.Start; i++)
                StartUser();

            var growing = users.End - users.Start;
            for (var i = 1; i <= growing; i++)
            {
                var due = StartTime.Value + users.GrowTime * i / growing;
                var wait = due - DateTimeOffset.Now;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, token);
                StartUser();
            }

            var runEnd = StartTime.Value + users.RunTime - DateTimeOffset.Now;
            if (runEnd > TimeSpan.Zero)
                await Task.Delay(runEnd, token);
        }
        catch (OperationCanceledException)
        {
        }

        Task[] userTasks;
        lock (_userTasks)
            userTasks = _userTasks.ToArray();
        await Task.WhenAll(userTasks);

        foreach (var agent in Agents)
            await agent.EndTestAsync(Id);
        EndTime = DateTimeOffset.Now;
    }

    private void StartUser()
    {
        lock (_userTasks)
            _userTasks.Add(RunUserAsync());
    }

    private async Task RunUserAsync()
    {
        try
        {
            var user = await CreateUserAsync();
            await ActivateUserAsync(user);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _services.GetService<IProgressLogger>()?.LogMessage($"User failed: {ex.Message}", LogLevel.Error);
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
            agent = Agents[_nextAgent++ % Agents.Count];
            number = _users.Count + 1;
        }
        var user = await agent.CreateUserAsync(Id, $"User {number}");
        lock (_users)
        {
            _users.Add(user);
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
        var features = catalog.GetComponents(typeof(ITestFeature))
            .Where(a => metrics.Contains(a.Name))
            .Select(a => (ITestFeature)catalog.GetOrCreateInstance(a));
        return features
            .Concat(Options.Features.Select(a => (ITestFeature)ActivatorUtilities.CreateInstance(_services, a)))
            .ToArray();
    }

    public async Task CancelAsync()
    {
        _cancellation.Cancel();
        foreach (var user in Users)
            await user.CancelAsync();
        await WaitAsync();
    }

    public Task WaitAsync() => _run ?? Task.CompletedTask;

    public Task<TestResult> CreateResultAsync()
    {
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
