using WebAppTester.Broker.Core;
using WebAppTester.Entities;

namespace WebAppTester.Core;

/// <summary>
/// The local agent and every other agent reported online through the broker.
/// </summary>
public class TestAgentCatalog : ITestAgentCatalog
{
    private readonly List<ITestAgent> _agents = new();
    private readonly AgentMessageManager _messageManager;
    private readonly IProgressLogger _progressLogger;

    public TestAgentCatalog(AgentMessageManager messageManager, IProgressLogger progressLogger)
    {
        _messageManager = messageManager;
        _progressLogger = progressLogger;
    }

    public event EventHandler? Changed;

    public IEnumerable<ITestAgent> GetAgents()
    {
        lock (_agents)
            return _agents.ToArray();
    }

    public void Register(ITestAgent agent)
    {
        lock (_agents)
            _agents.Add(agent);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An agent already known by its id, the local one included, is not added again.
    /// </summary>
    public void Register(TestAgentInfo agentInfo)
    {
        lock (_agents)
        {
            if (_agents.Any(a => a.Info?.Id == agentInfo.Id))
                return;
            _agents.Add(new RemoteTestAgent(agentInfo, _messageManager, _progressLogger));
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
