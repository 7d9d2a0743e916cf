using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using WebAppTester.Broker.Abstraction;
using WebAppTester.Entities;

namespace WebAppTester.Broker.Core;

public class AgentBrokerOptions
{
    /// <summary>
    /// Empty: the agent works offline.
    /// </summary>
    public string? BrokerUrl { get; set; }

    public TestAgentInfo Info { get; set; } = new TestAgentInfo();
}

/// <summary>
/// The agent's connection to the broker: requests and agent states that arrive are handed to the
/// handler, and the broker client sends the agent's own.
/// </summary>
public class AgentMessageManager
{
    // Messages carry the names of their types, so each request comes back as its own kind.
    internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };

    private HubConnection? _connection;

    public BrokerClient BrokerClient { get; private set; } = default!;

    public async Task StartAsync(string url, IAgentMessageHandler handler)
    {
        _connection = new HubConnectionBuilder().WithUrl(url).Build();
        _connection.On<string, string>("AgentStateChanged", (info, state) =>
            handler.HandleAgentStateChangedAsync(JsonConvert.DeserializeObject<TestAgentInfo>(info)!, Enum.Parse<TestAgentState>(state)));
        _connection.On<string, string>("Request", async request =>
        {
            var response = await handler.HandleAgentRequestAsync(JsonConvert.DeserializeObject<TestAgentRequest>(request, JsonSettings)!);
            return JsonConvert.SerializeObject(response, JsonSettings);
        });
        await _connection.StartAsync();
        BrokerClient = new BrokerClient(_connection);
    }
}

public class BrokerClient
{
    private readonly HubConnection _connection;

    public BrokerClient(HubConnection connection)
    {
        _connection = connection;
    }

    public Task RegisterAgentAsync(TestAgentInfo agentInfo)
    {
        return _connection.InvokeAsync("Register", agentInfo.Id, JsonConvert.SerializeObject(agentInfo));
    }

    /// <summary>
    /// Sends the request to the agent with that id and returns its answer.
    /// </summary>
    public async Task<TResponse?> SendRequestAsync<TResponse>(string agentId, TestAgentRequest request)
        where TResponse : TestAgentResponse
    {
        var response = await _connection.InvokeAsync<string>("SendRequest", agentId, JsonConvert.SerializeObject(request, AgentMessageManager.JsonSettings));
        return JsonConvert.DeserializeObject<TestAgentResponse>(response, AgentMessageManager.JsonSettings) as TResponse;
    }
}
