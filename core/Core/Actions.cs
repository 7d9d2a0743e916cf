using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using WebAppTester.Entities;

namespace WebAppTester.Core;

/// <summary>
/// Tells the user when the action begins and ends, so its time and place in the tree are
/// recorded; an inactive action is skipped.
/// </summary>
public abstract class BaseTestAction : ITestAction
{
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;

    public async Task ExecuteAsync(WebTestContext context)
    {
        if (!IsActive)
            return;

        var result = TestActionResult.Failed;
        context.User.BeginAction(this);
        try
        {
            result = await ExecuteWorkAsync(context);
        }
        finally
        {
            context.User.EndAction(this, result);
        }
    }

    protected abstract Task<TestActionResult> ExecuteWorkAsync(WebTestContext context);

    protected static IUIThread UIThread(WebTestContext context) => context.Services.GetRequiredService<IUIThread>();
}

/// <summary>
/// Runs its actions in order.
/// </summary>
[Component("Sequence", false)]
public class SequenceAction : BaseTestAction, ITestActionContainer
{
    // Replaced on load, so actions that a subclass adds when built are not doubled.
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public IList<ITestAction> Actions { get; private set; } = new List<ITestAction>();

    IEnumerable<ITestAction> ITestActionContainer.Actions => Actions;

    public void Add(ITestAction action) => Actions.Add(action);

    public void Remove(ITestAction action) => Actions.Remove(action);

    protected override async Task<TestActionResult> ExecuteWorkAsync(WebTestContext context)
    {
        foreach (var action in Actions.ToArray())
            await action.ExecuteAsync(context);
        return TestActionResult.Success;
    }
}

/// <summary>
/// One branch of a random group, drawn in proportion to its weight.
/// </summary>
[Component("RandomBranch", false)]
public class RandomTestAction : SequenceAction
{
    public double Weight { get; set; } = 1;
}

/// <summary>
/// Runs one of its active branches, drawn by weight.
/// </summary>
[Component("Random", false)]
public class RandomActionGroup : BaseTestAction, ITestActionContainer
{
    public ObservableCollection<RandomTestAction> Actions { get; } = new ObservableCollection<RandomTestAction>();

    IEnumerable<ITestAction> ITestActionContainer.Actions => Actions;

    public void Add(ITestAction action) => Actions.Add((RandomTestAction)action);

    public void Remove(ITestAction action) => Actions.Remove((RandomTestAction)action);

    protected override async Task<TestActionResult> ExecuteWorkAsync(WebTestContext context)
    {
        var choices = Actions.Where(a => a.IsActive && a.Weight > 0).ToArray();
        var draw = Random.Shared.NextDouble() * choices.Sum(a => a.Weight);
        foreach (var choice in choices)
        {
            draw -= choice.Weight;
            if (draw < 0 || choice == choices[^1])
            {
                await choice.ExecuteAsync(context);
                break;
            }
        }
        return TestActionResult.Success;
    }
}

/// <summary>
/// Opens a page; a relative Url is taken from the test's web root.
/// </summary>
[Component("Navigate", false)]
public class NavigateAction : BaseTestAction
{
    public string Url { get; set; } = "";

    protected override async Task<TestActionResult> ExecuteWorkAsync(WebTestContext context)
    {
        var url = context.Options.Resolve(Url);
        // Only an http(s) address is absolute: on Linux "/cart" parses as a file URI.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            url = context.Options.Resolve(context.Options.WebRoot).TrimEnd('/') + "/" + url.TrimStart('/');

        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;
        handler = (s, e) =>
        {
            context.WebView.NavigationCompleted -= handler;
            completed.TrySetResult(e.IsSuccess);
        };
        await UIThread(context).ExecuteAsync(() =>
        {
            context.WebView.NavigationCompleted += handler;
            context.WebView.Navigate(url);
        });
        var success = await completed.Task.WaitAsync(context.CancellationToken);
        return success ? TestActionResult.Success : TestActionResult.Failed;
    }
}

/// <summary>
/// Runs a script in the page.
/// </summary>
[Component("Script", false)]
public class ExecScriptAction : BaseTestAction
{
    public string Script { get; set; } = "";

    protected override async Task<TestActionResult> ExecuteWorkAsync(WebTestContext context)
    {
        await UIThread(context).ExecuteAsync(() => context.WebView.ExecuteScriptAsync(Script));
        return TestActionResult.Success;
    }
}

/// <summary>
/// Sets cookies, written as "name=value; name2=value2", for the pages of a URL.
/// </summary>
[Component("Cookies", false)]
public class SetCookiesAction : BaseTestAction
{
    public string Url { get; set; } = "";
    public string Cookies { get; set; } = "";

    protected override async Task<TestActionResult> ExecuteWorkAsync(WebTestContext context)
    {
        var uri = new Uri(context.Options.Resolve(Url));
        await UIThread(context).ExecuteAsync(() =>
        {
            var cookieManager = context.WebView.CookieManager;
            foreach (var pair in Cookies.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = pair.Split('=', 2);
                var value = context.Options.Resolve(parts.Length > 1 ? parts[1] : "");
                cookieManager.AddOrUpdateCookie(cookieManager.CreateCookie(parts[0], value, uri.Host, "/"));
            }
        });
        return TestActionResult.Success;
    }
}

/// <summary>
/// Waits until the user reports the named metric, such as the time of a request that a script
/// started.
/// </summary>
[Component("WaitForMetric", false)]
public class WaitForMetricAction : BaseTestAction
{
    public string Metric { get; set; } = "";

    protected override async Task<TestActionResult> ExecuteWorkAsync(WebTestContext context)
    {
        var reported = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A label group renames a metric to "Name:Group", which still counts as the metric.
        EventHandler<NewMetricEventArgs> handler = (s, e) =>
        {
            if (e.Metric.Name == Metric || e.Metric.Name.StartsWith(Metric + ":"))
                reported.TrySetResult();
        };
        context.User.NewMetric += handler;
        context.User.BeginWait();
        try
        {
            await reported.Task.WaitAsync(context.CancellationToken);
        }
        finally
        {
            context.User.EndWait();
            context.User.NewMetric -= handler;
        }
        return TestActionResult.Success;
    }
}

/// <summary>
/// Stands for a catalog action given by name; the action is created on first use and kept.
/// </summary>
public class ReferenceAction : ITestAction
{
    private readonly IComponentCatalog _catalog;
    private ITestAction? _action;

    public ReferenceAction(IComponentCatalog catalog, string name)
    {
        _catalog = catalog;
        ActionName = name;
    }

    public string ActionName { get; }

    [JsonIgnore]
    public string Name
    {
        get => Resolve().Name;
        set => Resolve().Name = value;
    }

    [JsonIgnore]
    public bool IsActive
    {
        get => Resolve().IsActive;
        set => Resolve().IsActive = value;
    }

    public ITestAction Resolve()
    {
        return _action ??= (ITestAction)_catalog.GetOrCreateInstance(
            _catalog.GetComponents(typeof(ITestAction)).First(a => a.Name == ActionName));
    }

    public Task ExecuteAsync(WebTestContext context) => Resolve().ExecuteAsync(context);
}
