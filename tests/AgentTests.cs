/*
 * Tests agent messaging two ways. A local agent handles begin, create-user and end requests
 * directly. Agents connected through a running broker hear of each other and relay requests
 * between them. Shared helpers build the agent's service container, poll a condition until a
 * deadline, and record what a handler is told. Every agent id is a fresh Guid, so agents left
 * registered on the shared broker by one test never match another test's lookups.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WebAppTester.Broker;
using WebAppTester.Broker.Abstraction;
using WebAppTester.Broker.Core;
using WebAppTester.Core;
using WebAppTester.Entities;
using WebAppTester.UI;
using Xunit;
using static WebAppTester.Tests.AgentTesting;

namespace WebAppTester.Tests;

public class LocalTestAgentTests
{
    private readonly IAgentMessageHandler _agent;
    private readonly ITestRunner _runner;

    public LocalTestAgentTests()
    {
        // The options carry no broker URL, so the agent is only driven through direct calls to its
        // handler.
        var services = BuildServices(new AgentBrokerOptions());
        // The begin-test handler finds the local agent through the static locator.
        Services.ServiceProvider = services;
        // LocalTestAgent is registered as ITestAgent, and it must also implement
        // IAgentMessageHandler or this cast throws.
        _agent = (IAgentMessageHandler)services.GetRequiredService<ITestAgent>();
        _runner = services.GetRequiredService<ITestRunner>();
    }

    [Fact]
    public async Task RequestsBeginCreateUserAndEndARun()
    {
        var id = Guid.NewGuid();
        // A begin request makes the runner start a run under the given instance id, which the
        // later requests must name.
        Assert.IsType<BeginTestResponse>(await _agent.HandleAgentRequestAsync(new BeginTestRequest { TestInstanceId = id, WebTest = new WebTest() }));
        // xUnit makes a new class instance for each test, so this runner holds only the run begun
        // here.
        var controller = Assert.Single(_runner.ActiveTests);
        Assert.Equal(id, controller.Id);

        var created = Assert.IsType<CreateUserResponse>(await _agent.HandleAgentRequestAsync(new CreateUserRequest { TestInstanceId = id, Name = "Remote user" }));
        var user = Assert.Single(controller.Users);
        Assert.Equal(user.Id, created.UserId);
        Assert.Equal("Remote user", user.Name);

        Assert.IsType<EndTestResponse>(await _agent.HandleAgentRequestAsync(new EndTestRequest { TestInstanceId = id }));
        // The end response can arrive before the run leaves ActiveTests, so the test polls instead
        // of asserting at once.
        await WaitUntil(() => _runner.ActiveTests.Count == 0);
    }

    [Fact]
    public async Task UnknownTestInstanceGetsNoResponse()
    {
        // A request that names no known test instance is answered with null, not an exception.
        Assert.Null(await _agent.HandleAgentRequestAsync(new CreateUserRequest { TestInstanceId = Guid.NewGuid(), Name = "Nobody" }));
    }
}

/// <summary>
/// IClassFixture starts one broker process that all tests in this class share.
/// </summary>
public class BrokerTests : IClassFixture<BrokerFixture>
{
    private readonly string _url;

    public BrokerTests(BrokerFixture broker)
    {
        _url = broker.Url;
    }

    [Fact]
    public async Task RequestIsRelayedAndRegistrationToldOnline()
    {
        var userId = Guid.NewGuid();
        var first = new RecordingHandler();
        // The second agent answers any request with a create-user response carrying userId, so the
        // relayed answer can be checked end to end.
        var second = new RecordingHandler { Answer = _ => new CreateUserResponse { UserId = userId } };
        var firstInfo = NewInfo("First");
        var secondInfo = NewInfo("Second");
        var firstManager = await ConnectAsync(first, firstInfo);
        await ConnectAsync(second, secondInfo);

        // The broker tells the other connections of each registration, so the first agent hears of
        // the second.
        await WaitUntil(() => first.HasHeard(secondInfo.Id, TestAgentState.Online));
        // A newcomer hears of the agents already online.
        await WaitUntil(() => second.HasHeard(firstInfo.Id, TestAgentState.Online));

        var testId = Guid.NewGuid();
        // The request goes from the first agent to the broker, then to the second agent's handler,
        // and the answer comes back the same way. WaitAsync makes a lost relay fail the test
        // instead of hanging it.
        var response = await firstManager.BrokerClient
            .SendRequestAsync<CreateUserResponse>(secondInfo.Id, new CreateUserRequest { TestInstanceId = testId, Name = "User 1" })
            .WaitAsync(WaitTime);
        Assert.Equal(userId, response?.UserId);
        // Single also proves the broker delivered the request exactly once.
        var request = Assert.IsType<CreateUserRequest>(Assert.Single(second.Requests));
        Assert.Equal((testId, "User 1"), (request.TestInstanceId, request.Name));
    }

    [Fact]
    public async Task OnlineAgentJoinsTheCatalogAsRemoteAgent()
    {
        // This container gets the broker URL and an identity, so starting its agent lets the
        // catalog learn of agents on the shared broker.
        var services = BuildServices(new AgentBrokerOptions { BrokerUrl = _url, Info = NewInfo("Local") });
        var catalog = services.GetRequiredService<ITestAgentCatalog>();
        await services.GetRequiredService<ITestAgent>().StartAsync().WaitAsync(WaitTime);

        var userId = Guid.NewGuid();
        var otherInfo = NewInfo("Other");
        await ConnectAsync(new RecordingHandler { Answer = _ => new CreateUserResponse { UserId = userId } }, otherInfo);

        // The catalog may also list agents left online by earlier tests, so the lookup filters by
        // the new agent's id.
        await WaitUntil(() => catalog.GetAgents().Any(a => a.Info?.Id == otherInfo.Id));
        var remote = Assert.IsType<RemoteTestAgent>(catalog.GetAgents().Single(a => a.Info?.Id == otherInfo.Id));
        // The catalog's agent reaches the other one through the local agent's connection.
        var user = await remote.CreateUserAsync(Guid.NewGuid(), "User 1").WaitAsync(WaitTime);
        Assert.Equal(userId, user.Id);
    }

    /// <summary>
    /// Connects first and then registers, because registration is sent over the connection that
    /// StartAsync opens. The manager is returned so a test can send requests through it.
    /// </summary>
    private async Task<AgentMessageManager> ConnectAsync(IAgentMessageHandler handler, TestAgentInfo info)
    {
        var manager = new AgentMessageManager();
        await manager.StartAsync(_url, handler).WaitAsync(WaitTime);
        await manager.BrokerClient.RegisterAgentAsync(info).WaitAsync(WaitTime);
        return manager;
    }

    private static TestAgentInfo NewInfo(string name) => new() { Id = Guid.NewGuid().ToString(), Name = name };
}

internal static class AgentTesting
{
    /// <summary>
    /// Bounds every wait in these tests, including broker round trips and polling.
    /// </summary>
    public static readonly TimeSpan WaitTime = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The services the local agent and its users are made from; the browsers are never opened.
    /// </summary>
    public static ServiceProvider BuildServices(AgentBrokerOptions options) => new ServiceCollection()
        .AddSingleton(Options.Create(options))
        .AddSingleton(Options.Create(new WebViewOptions()))
        .AddSingleton<ITestRunner, TestRunner>()
        .AddSingleton<ITestAgentCatalog, TestAgentCatalog>()
        .AddSingleton<AgentMessageManager>()
        .AddSingleton<ITestAgent, LocalTestAgent>()
        .AddSingleton<IProgressLogger, ListLogger>()
        .AddSingleton<IUIThread, InlineUIThread>()
        .AddSingleton<WebViewHost>()
        .AddSingleton<WebViewPool>()
        .BuildServiceProvider();

    /// <summary>
    /// Checks the condition before it first sleeps, so a condition that already holds returns at
    /// once. For example, a condition that becomes true after 50 ms passes on about the third or
    /// fourth check. Once the deadline passes, the assertion fails the test.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + WaitTime;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting");
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// An agent that records what the broker hands it and answers requests with Answer.
/// </summary>
internal class RecordingHandler : IAgentMessageHandler
{
    /// <summary>
    /// The default answer is null, so a handler built without Answer replies to every request with
    /// no response.
    /// </summary>
    public Func<TestAgentRequest, TestAgentResponse> Answer { get; init; } = _ => null!;
    public ConcurrentQueue<TestAgentRequest> Requests { get; } = new();
    /// <summary>
    /// Concurrent queues let broker callbacks add entries while the test thread polls them.
    /// </summary>
    public ConcurrentQueue<(string Id, TestAgentState State)> States { get; } = new();

    /// <summary>
    /// Compares id and state as a tuple, so an announcement heard more than once still counts.
    /// </summary>
    public bool HasHeard(string agentId, TestAgentState state) => States.Contains((agentId, state));

    public Task HandleAgentStateChangedAsync(TestAgentInfo agentInfo, TestAgentState agentState)
    {
        States.Enqueue((agentInfo.Id, agentState));
        return Task.CompletedTask;
    }

    public Task<TestAgentResponse> HandleAgentRequestAsync(TestAgentRequest request)
    {
        Requests.Enqueue(request);
        // The request is queued before Answer runs, so it is recorded even if Answer throws.
        return Task.FromResult(Answer(request));
    }
}
