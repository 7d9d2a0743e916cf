/*
 * Defines the messages that pass between the broker and an agent, and the handler an agent
 * implements to receive them. Each request names the test instance it concerns, and each kind of
 * request has its own response type carrying what the caller needs back: nothing, a new user id,
 * or a user's result. The handler also learns of agent state changes.
 */
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.Broker
{
    public enum TestAgentState
    {
        Online,
        Offline
    }

    /// <summary>
    /// A request to an agent about one test instance.
    /// </summary>
    public class TestAgentRequest
    {
        public Guid TestInstanceId { get; set; }
    }

    public class TestAgentResponse
    {
    }

    public class BeginTestRequest : TestAgentRequest
    {
        public WebTest WebTest { get; set; } = default!;
    }

    public class EndTestRequest : TestAgentRequest
    {
    }

    public class CreateUserRequest : TestAgentRequest
    {
        public string? Name { get; set; }
    }

    public class ActivateUserRequest : TestAgentRequest
    {
        public Guid UserId { get; set; }
    }

    public class CancelUserRequest : TestAgentRequest
    {
        public Guid UserId { get; set; }
    }

    public class BeginTestResponse : TestAgentResponse
    {
    }

    public class EndTestResponse : TestAgentResponse
    {
    }

    public class CreateUserResponse : TestAgentResponse
    {
        public Guid UserId { get; set; }
    }

    public class ActivateUserResponse : TestAgentResponse
    {
        public TestUserResult? Result { get; set; }
    }

    public class CancelUserResponse : TestAgentResponse
    {
        public TestUserResult? Result { get; set; }
    }
}

namespace WebAppTester.Broker.Abstraction
{
    /// <summary>
    /// Answers what the broker hands to an agent.
    /// </summary>
    public interface IAgentMessageHandler
    {
        Task HandleAgentStateChangedAsync(TestAgentInfo agentInfo, TestAgentState agentState);

        /// <summary>
        /// The response travels back with its type name. If the handler answers with a different
        /// kind from the one the sender expects, the sender's cast yields null.
        /// </summary>
        Task<TestAgentResponse> HandleAgentRequestAsync(TestAgentRequest request);
    }
}
