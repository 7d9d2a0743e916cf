/*
 * Acts as the in-process test agent: it registers itself in the agent catalog when constructed
 * and, on StartAsync, connects to the broker if a URL is configured and registers its info there.
 * As the broker's message handler it records agents reported online and answers agent requests by
 * dispatching on request type. Most handlers find the active test controller for the requested
 * instance among the runner's tests and act on it, returning a null response when no such
 * controller exists; BeginTestRequest instead starts a new run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using WebAppTester.Broker;
using WebAppTester.Broker.Abstraction;
using WebAppTester.Broker.Core;
using WebAppTester.Core;
using WebAppTester.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace WebAppTester.UI;

public class LocalTestAgent : ITestAgent, IAgentMessageHandler
{
    readonly IServiceProvider _serviceProvider;

    readonly IOptions<AgentBrokerOptions> _options;

    readonly ITestRunner _runner;

    readonly ITestAgentCatalog _agentCatalog;

    readonly AgentMessageManager _messageManager;

    readonly IProgressLogger _progressLogger;

    /// <summary>
    /// Makes StartAsync do its work once; StopAsync only clears it, so a later StartAsync runs the
    /// broker steps again.
    /// </summary>
    bool _isStarted;

    public LocalTestAgent(IServiceProvider serviceProvider, IOptions<AgentBrokerOptions> options
        , ITestRunner testRunner, ITestAgentCatalog agentCatalog, AgentMessageManager messageManager, IProgressLogger progressLogger)
    {
        _serviceProvider = serviceProvider;
        _options = options;
        _runner = testRunner;
        _agentCatalog = agentCatalog;
        _messageManager = messageManager;
        _progressLogger = progressLogger;
        // Registration happens in the constructor, so the agent appears in the catalog as soon as
        // it is created.
        _agentCatalog.Register(this);
    }

    public string Name => "Local Agent";

    public bool IsLocal => true;

    public TestAgentInfo Info => _options.Value?.Info;

    public Task<ITestUser> CreateUserAsync(Guid testInstanceId, string name)
    {
        // ActivatorUtilities resolves LocalTestUser's other constructor arguments from the service
        // provider and passes this agent as an explicit argument.
        var user = ActivatorUtilities.CreateInstance<LocalTestUser>(_serviceProvider, this);
        user.Name = name;
        return Task.FromResult((ITestUser)user);
    }

    public Task BeginTestAsync(IWebTest webTest, Guid testInstanceId)
    {
        return Task.CompletedTask;
    }

    public Task EndTestAsync(Guid testInstanceId)
    {
        return Task.CompletedTask;
    }

    public async Task StartAsync()
    {
        if (_isStarted)
            return;

        // Without a broker URL the agent only logs a warning and still counts as started, so it
        // works offline.
        if (string.IsNullOrWhiteSpace(_options.Value?.BrokerUrl))
            _progressLogger.LogMessage("Broker not conigured, working offline", WebAppTester.LogLevel.Warning);
        else
        {
            await _messageManager.StartAsync(_options.Value.BrokerUrl, this);
            await _messageManager.BrokerClient.RegisterAgentAsync(_options.Value.Info);
        }
        _isStarted = true;
    }

    public Task StopAsync()
    {
        _isStarted = false;
        return Task.CompletedTask;
    }

    Task IAgentMessageHandler.HandleAgentStateChangedAsync(WebAppTester.Entities.TestAgentInfo agentInfo, Broker.TestAgentState agentState)
    {
        // Only Online reports are registered; other states are ignored here.
        if (agentState == Broker.TestAgentState.Online)
            _agentCatalog.Register(agentInfo);

        return Task.CompletedTask;
    }

    async Task<TestAgentResponse> IAgentMessageHandler.HandleAgentRequestAsync(TestAgentRequest request)
    {
        switch (request)
        {
            case CreateUserRequest createUser:
                return await HandleRequest(createUser);
            case BeginTestRequest beginTest:
                return await HandleRequest(beginTest);
            case EndTestRequest endTest:
                return await HandleRequest(endTest);
            case ActivateUserRequest activateUser:
                return await HandleRequest(activateUser);
            case CancelUserRequest cancelUser:
                return await HandleRequest(cancelUser);
            // Request types without a case here throw NotSupportedException.
            default:
                throw new NotSupportedException();
        }
    }

    protected ITestController FindController(Guid testInstanceId)
    {
        // Matches an active test by id whose agent list includes a LocalTestAgent, and returns
        // null when none does.
        return _runner.ActiveTests.FirstOrDefault(a => a.Id == testInstanceId && a.Agents.OfType<LocalTestAgent>().Any());
    }

    protected async Task<CreateUserResponse> HandleRequest(CreateUserRequest request)
    {
        var controller = FindController(request.TestInstanceId);
        if (controller == null)
            return null;

        var user = await controller.CreateUserAsync();
        user.Name = request.Name;

        return new CreateUserResponse { UserId = user.Id };
    }

    protected async Task<ActivateUserResponse> HandleRequest(ActivateUserRequest request)
    {
        var controller = FindController(request.TestInstanceId);
        if (controller == null)
            return null;

        // First throws if the controller has no user with this id.
        var user = controller.Users.First(a => a.Id == request.UserId);
        await controller.ActivateUserAsync(user);
        return new ActivateUserResponse { Result = user.Result };
    }

    protected async Task<CancelUserResponse> HandleRequest(CancelUserRequest request)
    {
        var controller = FindController(request.TestInstanceId);
        if (controller == null)
            return null;

        var user = controller.Users.First(a => a.Id == request.UserId);
        await user.CancelAsync();
        return new CancelUserResponse { Result = user.Result };
    }

    protected Task<BeginTestResponse> HandleRequest(BeginTestRequest request)
    {
        var webTest = new WebTest(request.WebTest);

        // The incoming user options are replaced with one hour of run time and Start and End both
        // set to 0.
        webTest.Options.Users = new TestUsers()
        {
            RunTime = TimeSpan.FromHours(1),
            Start = 0,
            End = 0
        };

        // The request's TestInstanceId is passed to Run, and the response is created as soon as
        // Run returns.
        _runner.Run(webTest, request.TestInstanceId, new ITestAgent[] { Services.GetService<ITestAgent>() });

        return Task.FromResult(new BeginTestResponse());
    }

    protected async Task<EndTestResponse> HandleRequest(EndTestRequest request)
    {
        var controller = FindController(request.TestInstanceId);
        if (controller == null)
            return null;

        // Any exception from cancelling is swallowed, so the broker still gets an EndTestResponse.
        try
        {
            await controller.CancelAsync();
        }
        catch
        {
        }

        return new EndTestResponse();
    }
}
