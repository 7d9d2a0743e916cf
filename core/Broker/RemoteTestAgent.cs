/*
 * Stands in for agents and users on another machine. Each operation becomes a request sent through
 * the broker client to the agent's id, tagged with the test instance id, and the typed response is
 * unpacked. A remote agent creates remote users, which keep a reference to it and ask it to run or
 * cancel the user on the far side. Sessions, start and stop are no-ops here.
 */
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.Broker.Core;

/// <summary>
/// An agent on another machine, reached through the broker.
/// </summary>
public class RemoteTestAgent : ITestAgent
{
    private readonly AgentMessageManager _messageManager;
    private readonly IProgressLogger _progressLogger;

    public RemoteTestAgent(TestAgentInfo info, AgentMessageManager messageManager, IProgressLogger progressLogger)
    {
        Info = info;
        _messageManager = messageManager;
        _progressLogger = progressLogger;
    }

    public string Name => Info.Name;
    public bool IsLocal => false;
    public TestAgentInfo Info { get; }

    /// <summary>
    /// Uses the manager's current broker client, so the manager's StartAsync must have completed
    /// first. A response of another kind comes back as null.
    /// </summary>
    internal Task<TResponse?> SendAsync<TResponse>(TestAgentRequest request)
        where TResponse : TestAgentResponse
    {
        return _messageManager.BrokerClient.SendRequestAsync<TResponse>(Info.Id, request);
    }

    public async Task<ITestUser> CreateUserAsync(Guid testInstanceId, string name)
    {
        var response = await SendAsync<CreateUserResponse>(new CreateUserRequest { TestInstanceId = testInstanceId, Name = name });
        // A null response means no CreateUserResponse came back, which is reported as the agent
        // not running this instance.
        if (response is null)
            throw new InvalidOperationException($"{Name} does not run test {testInstanceId}");
        return new RemoteTestUser(this, testInstanceId, response.UserId) { Name = name };
    }

    public async Task BeginTestAsync(IWebTest webTest, Guid testInstanceId)
    {
        _progressLogger.LogMessage($"{Name}: begin test {webTest.Name}");
        // The request is serialized with type names, so the test travels as a concrete WebTest;
        // any other IWebTest is passed to the WebTest constructor.
        await SendAsync<BeginTestResponse>(new BeginTestRequest { TestInstanceId = testInstanceId, WebTest = webTest as WebTest ?? new WebTest(webTest) });
    }

    public Task EndTestAsync(Guid testInstanceId)
    {
        return SendAsync<EndTestResponse>(new EndTestRequest { TestInstanceId = testInstanceId });
    }

    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;
}

/// <summary>
/// A user that runs on a remote agent; its run and its cancel are requests to that agent.
/// </summary>
public class RemoteTestUser : ITestUser
{
    private readonly RemoteTestAgent _agent;
    private readonly Guid _testInstanceId;

    public RemoteTestUser(RemoteTestAgent agent, Guid testInstanceId, Guid id)
    {
        _agent = agent;
        _testInstanceId = testInstanceId;
        Id = id;
    }

    public Guid Id { get; }
    public string? Name { get; set; }
    public ITestController? Controller { get; private set; }
    public TestUserResult? Result { get; private set; }
    public IReadOnlyList<TestMetric> Metrics => Result?.Metrics ?? Array.Empty<TestMetric>();

    public Task OpenSessionAsync(ITestController controller)
    {
        Controller = controller;
        return Task.CompletedTask;
    }

    public async Task ExecuteActionAsync(ITestAction action, IEnumerable<ITestFeature> features, CancellationToken cancellationToken)
    {
        // The whole action tree runs on the agent, and the action, features and token are not
        // sent, so stopping it goes through CancelAsync. A null response leaves Result null.
        var response = await _agent.SendAsync<ActivateUserResponse>(new ActivateUserRequest { TestInstanceId = _testInstanceId, UserId = Id });
        Result = response?.Result;
    }

    public Task CloseSessionAsync() => Task.CompletedTask;

    public async Task CancelAsync()
    {
        var response = await _agent.SendAsync<CancelUserResponse>(new CancelUserRequest { TestInstanceId = _testInstanceId, UserId = Id });
        // Keeps an earlier result when the cancel brings none back.
        Result = response?.Result ?? Result;
    }
}
