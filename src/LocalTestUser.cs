/*
 * Runs a test action as one simulated user inside a pooled browser on the local machine.
 * OpenSessionAsync must come first: it takes a browser from the pool and shows it in the host
 * container. ExecuteActionAsync then builds a test context around that browser, attaches the
 * features, runs the action and detaches them again. CloseSessionAsync hands the browser back.
 * While the action runs, BeginAction and EndAction build a tree of timed user actions through a
 * stack and notify listening features, and AddMetric renames, logs and records metrics.
 */
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI;

internal class LocalTestUser : ITestUser, ITestUserControl, IChildNodes, IWebViewOwner
{
    private readonly LocalTestAgent _agent;
    private readonly List<TestMetric> _metrics;
    private readonly Guid _id;
    private readonly Stack<UserTestAction> _actionsStack;
    private readonly List<UserTestAction> _activeActionsRoot;
    private readonly WebViewHost _webViewHost;
    private readonly IUIThread _uiThread;
    private readonly IProgressLogger _progressLogger;
    private readonly WebViewPool _webViewPool;
    private WebTestContext _context = default!;
    private Microsoft.Web.WebView2.Wpf.WebView2? _webView;
    private ITestController? _controller;
    private TestUserResult? _result;
    private CancellationTokenSource? _userCancellation;
    private Task? _userTask;

    public LocalTestUser(LocalTestAgent agent, WebViewHost webViewHost, IUIThread uiThread, IProgressLogger progressLogger, WebViewPool webViewPool)
    {
        _agent = agent;
        _uiThread = uiThread;
        _webViewPool = webViewPool;
        _metrics = new List<TestMetric>();
        _id = Guid.NewGuid();
        _actionsStack = new Stack<UserTestAction>();
        _activeActionsRoot = new List<UserTestAction>();
        _webViewHost = webViewHost;
        _progressLogger = progressLogger;
    }

    public async Task ExecuteActionAsync(ITestAction action, IEnumerable<ITestFeature> features, CancellationToken  cancellationToken)
    {
        // OpenSessionAsync must have set the controller first, and the browser it obtained is used
        // below.
        if (_controller is null)
            throw new InvalidOperationException();

        // A new source for each run lets CancelAsync stop this run independently of the caller's
        // token.
        _userCancellation = new CancellationTokenSource();

        // The WebView2 core is read on the UI thread, as the control requires.
        var coreWebView = await _uiThread.ExecuteAsync(() => Task.FromResult(_webView!.CoreWebView2));

        _context = new WebTestContext(Services.ServiceProvider, coreWebView, this, cancellationToken);

        // All features are added to the context before any is attached, so the full set is present
        // when the first one attaches.
        await _uiThread.ExecuteAsync(() =>
        {
            foreach (var feature in features)
            {
                _context.Features.Add(feature);
            }

            foreach (var feature in features)
            {
                feature.Attach(_context);
            }
        });

        // The action tree is reset so it holds only this run. Metrics are not reset and accumulate
        // across runs.
        _actionsStack.Clear();
        _activeActionsRoot.Clear();
        var startTime = DateTimeOffset.Now;

        try
        {
            // Either the caller's token or CancelAsync ends the wait; that stops the wait, not the
            // action's own work. The cancellation is swallowed so timing, detaching and result
            // building still happen.
            _userTask = action
                .ExecuteAsync(_context)
                .WaitAsync(cancellationToken)
                .WaitAsync(_userCancellation.Token);
            await _userTask;
        }
        catch (TaskCanceledException)
        { }

        // TotalTime is in seconds, counted from just before the action started, and is recorded
        // for a cancelled run too.
        AddMetric(new TestMetric(startTime, "TotalTime", "", null, (DateTimeOffset.Now - startTime).TotalSeconds));

        await _uiThread.ExecuteAsync(() =>
        {
            foreach (var feature in features)
            {
                feature.Detach();
            }
        });

        Result = CreateResult();
    }

    public async Task OpenSessionAsync(ITestController controller)
    {
        _controller = controller;

        _webView = await _webViewPool.GetAsync(this, _controller.Options.ClearCache);

        await _webViewHost.Container!.AddUserAsync(this, _webView);
    }

    public async Task CloseSessionAsync()
    {
        await _webViewPool.ReleaseAsync(_webView!);
        await _webViewHost.Container!.RemoveUserAsync(this);
        _webView = null;
    }

    public event EventHandler<NewMetricEventArgs>? NewMetric;

    public void AddMetric(TestMetric metric)
    {
        // Requires an open session, because the controller's options are read. The first label
        // group that matches the label suffixes the name: a metric "Load" whose label matches
        // group "Login" becomes "Load:Login". Later groups are not tried.
        if (_controller!.Options.LabelGroups is not null)
        {
            foreach (var grp in _controller.Options.LabelGroups)
            {
                if (metric.Label is not null && grp.IsMatch(metric.Label))
                {
                    metric.Name = $"{metric.Name}:{grp.Name}";
                    break;
                }
            }
        }

        _progressLogger.LogMessage($"{Name} - Metric {metric.Name.ToUpper()} '{metric.Label}': {metric.Value}", LogLevel.Information, true);

        _metrics.Add(metric);
        NewMetric?.Invoke(this, new NewMetricEventArgs(metric));
    }

    public void BeginAction(ITestAction action)
    {
        var userAction = new UserTestAction(action, DateTimeOffset.Now);

        // With an empty stack the action becomes a new root; otherwise it becomes a child of the
        // innermost open action.
        if (_actionsStack.Count == 0)
            _activeActionsRoot.Add(userAction);
        else
        {
            var parentTestAction = _actionsStack.Peek();
            if (parentTestAction.SubActions is null)
                parentTestAction.SubActions = new List<UserTestAction>();
            parentTestAction.SubActions.Add(userAction);
        }
        _actionsStack.Push(userAction);

        foreach (var listener in _context.Features.OfType<ITestActionListener>())
            listener.BeginAction(userAction);
    }

    public void BeginWait()
    {
        foreach (var listener in _context.Features.OfType<IWaitListener>())
            listener.BeginWait();
    }

    public void EndWait()
    {
        foreach (var listener in _context.Features.OfType<IWaitListener>())
            listener.EndWait();
    }

    public void EndAction(ITestAction action, TestActionResult result)
    {
        // Begin and end calls must nest. Ending an action that is not the innermost open one
        // throws, after that entry has already been popped.
        var userAction = _actionsStack.Pop();
        if (userAction.Action != action)
            throw new InvalidOperationException();

        userAction.Result = result;
        userAction.EndTime = DateTimeOffset.Now;

        foreach (var listener in _context.Features.OfType<ITestActionListener>())
            listener.EndAction(userAction);
    }

    /// <summary>
    /// Exposes the metrics and the root actions as two named child nodes.
    /// </summary>
    IEnumerable<object?> IChildNodes.ChildNodes()
    {
        yield return new NameValue(
            "Metric", _metrics);
        yield return new NameValue(
            "Actions", _activeActionsRoot);
    }

    /// <summary>
    /// Null until a root action has started. The end time comes from that first root and stays
    /// unset until its EndAction runs.
    /// </summary>
    protected TestUserResult? CreateResult()
    {
        var rootAction = ActiveActions.FirstOrDefault();
        var startTime = rootAction?.StartTime;
        if (startTime is null) 
            return null;

        return new TestUserResult
        {
            Id = Id,
            Name = Name!,
            StartTime = startTime.Value,
            EndTime = rootAction!.EndTime,
            Metrics = Metrics.ToArray(),
        };
    }

    /// <summary>
    /// Does nothing unless a run has started. Otherwise it cancels the run, waits for it to unwind,
    /// and rebuilds the result.
    /// </summary>
    public async Task CancelAsync()
    {
        if (_userTask is null || _userCancellation is null)
            return;
        _userCancellation.Cancel();
        try
        {
            await _userTask;
        }
        catch (TaskCanceledException)
        { }
        Result = CreateResult();
    }

    public TestUserResult? Result
    {
        get
        {
            // Built lazily on first read and then cached. Each run sets it again when it ends.
            if (_result is null) 
                _result = CreateResult();
            return _result;
        }
        set => _result = value;
    }
    public Guid Id => _id;
    public ITestAgent Agent => _agent;
    public ITestController? Controller => _controller;
    public IReadOnlyList<TestMetric> Metrics => _metrics;
    public IReadOnlyList<UserTestAction> ActiveActions => _activeActionsRoot;
    public string? Name { get; set; }
}
