/*
 * Contracts shared by the interface and the test run: log levels and a progress logger, value
 * access, running work on the browsers' thread, commands, item editors, panels with state,
 * documents, views, selection, list dialogs, test agents and the runner. Many of these are marker
 * interfaces with no members. A panel's state passes through IStateManager, so it can be saved and
 * restored.
 */
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester;

public enum LogLevel
{
    Information,
    Warning,
    Error
}

public interface IProgressLogger
{
    void LogMessage(string text, LogLevel level = LogLevel.Information, bool retain = false);
}

public interface IValue
{
    object? Value { get; }
}

public interface IValue<T>
{
    T Value { get; }
}

public interface IValueProvider
{
    object? GetValue();
}

/// <summary>
/// Runs work on the thread that owns the browsers.
/// </summary>
public interface IUIThread
{
    Task<T> ExecuteAsync<T>(Func<Task<T>> action);

    Task ExecuteAsync(Action action);
}

public interface ICommand
{
}

public interface ITargetCommand
{
    ITargetCommand Bind(object newTarget);
}

public interface ITargetCommand<T> : ITargetCommand
{
}

public interface IItemEditor
{
}

public interface IItemEditor<T> : IItemEditor
{
}

public interface IPanel : IStateManager<PanelState>
{
    void Activate();

    void Deactivate();
}

public interface IDocumentView
{
    object? Value { get; }
}

public interface IDocumentView<T> : IDocumentView
{
}

/// <summary>
/// Holds only None, which OpenDocument uses when no flags are given.
/// </summary>
[Flags]
public enum OpenDocumentFlags
{
    None = 0
}

public interface IDocumentManager
{
    void OpenDocument(IDocumentView view, OpenDocumentFlags flags = default);

    void CloseDocument(object value);
}

public enum ViewScope
{
    FullScreen
}

public interface IViewProvider
{
    object GetView(ViewScope scope);
}

public interface ISelectable
{
    bool IsSelected { get; set; }
}

public interface ISelectableItem : ISelectable
{
}

public interface IItemContainer
{
}

public interface IItemView
{
}

public interface IRootItemContainer : IItemContainer
{
    IItemView? SelectedItem { get; set; }
}

public interface IRootItemView
{
    int SortPosition { get; }
}

public interface IExplorer
{
}

public interface ISingleItemSelector
{
}

public interface IDialogs
{
    /// <summary>
    /// Lets the user pick one item; null when the dialog is cancelled.
    /// </summary>
    Task<T?> ShowListDialog<T>(string title, IEnumerable<T> items, Func<T, string> name);
}

public interface ITestAgent : IReadOnlyName
{
    bool IsLocal { get; }

    TestAgentInfo Info { get; }

    /// <summary>
    /// Users are created under a test instance id, the same id that BeginTestAsync and EndTestAsync
    /// take.
    /// </summary>
    Task<ITestUser> CreateUserAsync(Guid testInstanceId, string name);

    Task BeginTestAsync(IWebTest webTest, Guid testInstanceId);

    Task EndTestAsync(Guid testInstanceId);

    Task StartAsync();

    Task StopAsync();
}

public interface ITestRunner
{
    event EventHandler RunStateChanged;

    /// <summary>
    /// The tests now running. RunStateChanged is the event that reports a change in them.
    /// </summary>
    IReadOnlyCollection<ITestController> ActiveTests { get; }

    /// <summary>
    /// Starts the test at once; with no agents given, it runs on every agent of the catalog.
    /// </summary>
    ITestController Run(WebTest test, Guid testInstanceId, ITestAgent[]? agents);
}
