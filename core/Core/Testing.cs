using Microsoft.Web.WebView2.Core;
using WebAppTester.Entities;

namespace WebAppTester.Core;

public interface ITestAction : IName
{
    bool IsActive { get; set; }

    Task ExecuteAsync(WebTestContext context);
}

public interface ITestActionContainer
{
    IEnumerable<ITestAction> Actions { get; }

    void Add(ITestAction action);

    void Remove(ITestAction action);
}

public interface IDelete
{
    bool CanDelete();

    Task DeleteAsync();
}

/// <summary>
/// Attached to one user's browser for one run.
/// </summary>
public interface ITestFeature
{
    void Attach(WebTestContext context);

    void Detach();
}

public interface ITestActionListener
{
    void BeginAction(UserTestAction action);

    void EndAction(UserTestAction action);
}

public interface IWaitListener
{
    void BeginWait();

    void EndWait();
}

/// <summary>
/// A simulated user as the controller runs it: a session, one run of the test's action, and
/// what it measured.
/// </summary>
public interface ITestUser
{
    Guid Id { get; }
    string? Name { get; set; }
    ITestController? Controller { get; }
    IReadOnlyList<TestMetric> Metrics { get; }
    TestUserResult? Result { get; }

    Task OpenSessionAsync(ITestController controller);

    Task ExecuteActionAsync(ITestAction action, IEnumerable<ITestFeature> features, CancellationToken cancellationToken);

    Task CloseSessionAsync();

    Task CancelAsync();
}

/// <summary>
/// What actions and features report to the user that runs them.
/// </summary>
public interface ITestUserControl : ITestUser
{
    event EventHandler<NewMetricEventArgs>? NewMetric;

    void AddMetric(TestMetric metric);

    void BeginAction(ITestAction action);

    void EndAction(ITestAction action, TestActionResult result);

    void BeginWait();

    void EndWait();
}

/// <summary>
/// Shows users that run elsewhere.
/// </summary>
public interface ITestUserCatalog
{
    Task AddUserAsync(ITestUser user);

    Task RemoveUserAsync(ITestUser user);
}

/// <summary>
/// Prepares what local users need before they start.
/// </summary>
public interface ITestUserResources
{
    Task PreloadAsync(int count, bool clearCache);
}

public interface IWebViewOwner
{
}

public interface IChildNodes
{
    IEnumerable<object?> ChildNodes();
}

public record NameValue(string Name, object? Value);

public class NewMetricEventArgs : EventArgs
{
    public NewMetricEventArgs(TestMetric metric)
    {
        Metric = metric;
    }

    public TestMetric Metric { get; }
}

/// <summary>
/// What a user's actions and features share during one run.
/// </summary>
public class WebTestContext
{
    public WebTestContext(IServiceProvider services, CoreWebView2 webView, ITestUserControl user, CancellationToken cancellationToken)
    {
        Services = services;
        WebView = webView;
        User = user;
        CancellationToken = cancellationToken;
        Features = new List<ITestFeature>();
    }

    public IServiceProvider Services { get; }
    public CoreWebView2 WebView { get; }
    public ITestUserControl User { get; }
    public CancellationToken CancellationToken { get; }
    public IList<ITestFeature> Features { get; }

    public TestOptions Options => User.Controller!.Options;
}
