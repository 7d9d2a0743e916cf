// Stand-in for the broker server that commands the agents of other machines: agents register, hear
// which others are online or gone, and send requests that are relayed to the addressed agent.
// Start: dotnet run --project stubs/Broker --urls http://127.0.0.1:PORT (hub at /broker).
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
// SendRequest waits on another agent's answer, so an agent may have more than one call open.
builder.Services.AddSignalR(o => o.MaximumParallelInvocationsPerClient = 8);
var app = builder.Build();
app.MapHub<BrokerHub>("/broker");
app.Run();

record AgentEntry(string ConnectionId, string InfoJson);

class BrokerHub : Hub
{
    // Agent id -> its connection and info; hubs are made per call, so the state is shared.
    static readonly ConcurrentDictionary<string, AgentEntry> _agents = new();

    public async Task Register(string agentId, string agentInfoJson)
    {
        foreach (var (id, agent) in _agents)
            if (id != agentId)
                await Clients.Caller.SendAsync("AgentStateChanged", agent.InfoJson, "Online");
        _agents[agentId] = new AgentEntry(Context.ConnectionId, agentInfoJson);
        await Clients.Others.SendAsync("AgentStateChanged", agentInfoJson, "Online");
    }

    // Requests and responses stay opaque JSON; only the target agent reads them.
    public Task<string> SendRequest(string agentId, string requestJson)
    {
        if (!_agents.TryGetValue(agentId, out var agent))
            throw new HubException($"Agent {agentId} is not online");
        return Clients.Client(agent.ConnectionId).InvokeAsync<string>("Request", requestJson, Context.ConnectionAborted);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var (id, agent) in _agents)
            if (agent.ConnectionId == Context.ConnectionId && _agents.TryRemove(id, out _))
                await Clients.Others.SendAsync("AgentStateChanged", agent.InfoJson, "Offline");
        await base.OnDisconnectedAsync(exception);
    }
}
