using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using WebAppTester.Entities;

namespace WebAppTester.Core;

/// <summary>
/// A feature that measures one kind of time for a user; its component name is the metric's
/// name, which a test picks in its options.
/// </summary>
public abstract class BaseMetricFeature : ITestFeature
{
    protected WebTestContext? _context;

    public virtual void Attach(WebTestContext context)
    {
        _context = context;
    }

    public virtual void Detach()
    {
        _context = null;
    }

    protected void AddMetric(string name, DateTimeOffset start, DateTimeOffset end, string? label)
    {
        _context?.User.AddMetric(new TestMetric(start, name, label, null, (end - start).TotalSeconds));
    }
}

/// <summary>
/// The time of each action, labelled with the action's name.
/// </summary>
[Component("ActionTime", false)]
public class ActionTimeFeature : BaseMetricFeature, ITestActionListener
{
    public void BeginAction(UserTestAction action)
    {
    }

    public void EndAction(UserTestAction action)
    {
        AddMetric("ActionTime", action.StartTime, action.EndTime ?? DateTimeOffset.Now, action.Action.Name);
    }
}

/// <summary>
/// The time spent waiting, labelled with the action that waited.
/// </summary>
[Component("WaitTime", false)]
public class WaitTimeFeature : BaseMetricFeature, IWaitListener, ITestActionListener
{
    private DateTimeOffset _start;
    private string? _actionName;

    public void BeginAction(UserTestAction action) => _actionName = action.Action.Name;

    public void EndAction(UserTestAction action)
    {
    }

    public void BeginWait() => _start = DateTimeOffset.Now;

    public void EndWait() => AddMetric("WaitTime", _start, DateTimeOffset.Now, _actionName);
}

/// <summary>
/// The time from the start of a navigation to the page's content being loaded, labelled with
/// the page's URL.
/// </summary>
[Component("ContentLoadTime", false)]
public class ContentLoadTimeFeature : BaseMetricFeature
{
    private readonly Dictionary<ulong, (DateTimeOffset Start, string Url)> _navigations = new();

    public override void Attach(WebTestContext context)
    {
        base.Attach(context);
        context.WebView.NavigationStarting += OnNavigationStarting;
        context.WebView.DOMContentLoaded += OnContentLoaded;
    }

    public override void Detach()
    {
        _context!.WebView.NavigationStarting -= OnNavigationStarting;
        _context.WebView.DOMContentLoaded -= OnContentLoaded;
        base.Detach();
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        _navigations[e.NavigationId] = (DateTimeOffset.Now, e.Uri);
    }

    private void OnContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        if (_navigations.Remove(e.NavigationId, out var navigation))
            AddMetric("ContentLoadTime", navigation.Start, DateTimeOffset.Now, navigation.Url);
    }
}

/// <summary>
/// The time of each network request of the page, labelled with its URL, taken from the
/// browser's developer protocol.
/// </summary>
[Component("RequestTime", false)]
public class RequestTimeFeature : BaseMetricFeature
{
    private readonly Dictionary<string, (double Timestamp, DateTimeOffset Start, string Url)> _requests = new();
    private CoreWebView2DevToolsProtocolEventReceiver? _sent;
    private CoreWebView2DevToolsProtocolEventReceiver? _finished;

    public override void Attach(WebTestContext context)
    {
        base.Attach(context);
        _sent = context.WebView.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent");
        _finished = context.WebView.GetDevToolsProtocolEventReceiver("Network.loadingFinished");
        _sent.DevToolsProtocolEventReceived += OnRequestSent;
        _finished.DevToolsProtocolEventReceived += OnLoadingFinished;
        _ = context.WebView.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
    }

    public override void Detach()
    {
        _sent!.DevToolsProtocolEventReceived -= OnRequestSent;
        _finished!.DevToolsProtocolEventReceived -= OnLoadingFinished;
        base.Detach();
    }

    private void OnRequestSent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        var data = JObject.Parse(e.ParameterObjectAsJson);
        _requests[(string)data["requestId"]!] = ((double)data["timestamp"]!, DateTimeOffset.Now, (string)data["request"]!["url"]!);
    }

    private void OnLoadingFinished(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        var data = JObject.Parse(e.ParameterObjectAsJson);
        if (_requests.Remove((string)data["requestId"]!, out var request))
        {
            // The protocol's timestamps are in seconds.
            var seconds = (double)data["timestamp"]! - request.Timestamp;
            AddMetric("RequestTime", request.Start, request.Start.AddSeconds(seconds), request.Url);
        }
    }
}
