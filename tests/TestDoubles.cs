using WebAppTester.Core;
using WebAppTester.Entities;
using Xunit;

// The service locator is one static, so tests that set it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebAppTester.Tests;

/// <summary>
/// Runs UI work inline. No browser exists here, so work that would hand one back gives default.
/// </summary>
public class InlineUIThread : IUIThread
{
    public Task<T> ExecuteAsync<T>(Func<Task<T>> action) => Task.FromResult(default(T)!);

    public Task ExecuteAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}

public class ListLogger : IProgressLogger
{
    public List<string> Messages { get; } = new();

    public void LogMessage(string text, LogLevel level = LogLevel.Information, bool retain = false)
    {
        lock (Messages)
            Messages.Add(text);
    }
}

/// <summary>
/// A user that writes down what it is told; its run is whatever the test gives it.
/// </summary>
public class RecordingUser : ITestUserControl
{
    public List<string> Calls { get; } = new();
    public List<TestMetric> Reported { get; } = new();
    public Func<CancellationToken, Task> Run { get; set; } = _ => Task.CompletedTask;
    public int Runs;
    public bool Cancelled;

    public Guid Id { get; } = Guid.NewGuid();
    public string? Name { get; set; }
    public ITestController? Controller { get; set; }
    public IReadOnlyList<TestMetric> Metrics => Reported;
    public TestUserResult? Result { get; private set; }

    public event EventHandler<NewMetricEventArgs>? NewMetric;

    public void AddMetric(TestMetric metric)
    {
        Reported.Add(metric);
        NewMetric?.Invoke(this, new NewMetricEventArgs(metric));
    }

    public void BeginAction(ITestAction action) => Calls.Add("begin " + action.Name);

    public void EndAction(ITestAction action, TestActionResult result) => Calls.Add("end " + action.Name);

    public void BeginWait() => Calls.Add("begin wait");

    public void EndWait() => Calls.Add("end wait");

    public Task OpenSessionAsync(ITestController controller)
    {
        Controller = controller;
        return Task.CompletedTask;
    }

    public async Task ExecuteActionAsync(ITestAction action, IEnumerable<ITestFeature> features, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Runs);
        await Run(cancellationToken);
        Result = new TestUserResult { Id = Id, Name = Name! };
    }

    public Task CloseSessionAsync() => Task.CompletedTask;

    public Task CancelAsync()
    {
        Cancelled = true;
        return Task.CompletedTask;
    }

    public WebTestContext Context() => new WebTestContext(Services.ServiceProvider, null!, this, CancellationToken.None);
}

/// <summary>
/// An action that reports a metric, or does nothing when it has none to report.
/// </summary>
public class MetricAction : BaseTestAction
{
    public TestMetric? Metric { get; set; }

    protected override Task<TestActionResult> ExecuteWorkAsync(WebTestContext context)
    {
        if (Metric is not null)
            context.User.AddMetric(Metric);
        return Task.FromResult(TestActionResult.Success);
    }
}
