/*
 * Holds the log, browser and explorer panels and acts as a document manager with a single slot.
 * Opening a document makes it ActiveContent, and the browser is shown only while nothing is open.
 * Init links project state saving and loading to the panel manager, activates the three panels and
 * starts building or loading the project in the background. The project file comes from the
 * "Project" configuration key; when no such file exists, a new project with one default web test
 * is opened.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using ZenmetroNext.WebAppTester;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI;

public class MainView : BasePanel, IDocumentManager
{
    private object? _activeContent;
    private readonly ProjectManager _projectManager;
    private readonly IProgressLogger _progressLogger;
    private readonly SelectionManager _selectionManager;
    private readonly IComponentCatalog _catalog;

    public MainView(ProjectManager projectManager, IProgressLogger progressLogger, SelectionManager selectionManager, IComponentCatalog catalog)
    {
        // Panels are created through the inherited panel manager, which also captures and restores
        // their state for the project.
        Log = _panelManager.CreatePanel<LogPanel>();
        Browser = _panelManager.CreatePanel<BrowserPanel>();
        Explorer = _panelManager.CreatePanel<ExplorerPanel>();
        _catalog = catalog;

        _projectManager = projectManager;
        _progressLogger = progressLogger;
        _selectionManager = selectionManager;

        _selectionManager.SelectionChanged += OnSelectionChanged;
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
    }

    public LogPanel Log { get; }
    public BrowserPanel Browser { get; }
    public ExplorerPanel Explorer { get; }

    public void OpenDocument(IDocumentView view, OpenDocumentFlags flags)
    {
        // Any open document is replaced, and the flags are not consulted.
        ActiveContent = view;
    }

    public void CloseDocument(object value)
    {
        // Closing takes effect only when the active document holds this same value; other calls
        // are ignored.
        if (ActiveContent is IDocumentView documentView && documentView.Value == value)
            ActiveContent = null;
    }

    public object? ActiveContent 
    {
        get => _activeContent;
        set
        {
            // The same-value guard keeps a panel from being deactivated and activated again when
            // nothing changed.
            if (_activeContent == value) return;

            // The outgoing content is deactivated, as PanelContainer does when it switches.
            if (_activeContent is IPanel activePanel)
                activePanel.Deactivate();

            _activeContent = value;

            if (_activeContent is IPanel panel)
                panel.Activate();
            OnPropertyChanged(nameof(ActiveContent));
            // BrowserVisibility is derived from the active content, so its change must be
            // announced along with it.
            OnPropertyChanged(nameof(BrowserVisibility));
        }
    }

    public Visibility BrowserVisibility => _activeContent == null? Visibility.Visible: Visibility.Collapsed;

    public override bool Init()
    {
        // Handlers are attached before the project is opened, so any state event it raises is
        // seen.
        _projectManager.SaveProjectState += OnSaveProjectState;
        _projectManager.LoadProjectState += OnLoadProjectState;

        Log.Activate();
        Browser.Activate();
        Explorer.Activate();

        // The project loads without being awaited, so init returns before the project is open; a
        // failure to load reaches the log.
        CreateProjectAsync().ContinueWith(t => _progressLogger.LogMessage(t.Exception!.GetBaseException().Message, LogLevel.Error),
            TaskContinuationOptions.OnlyOnFaulted);

        return true;
    }

    public async Task CreateProjectAsync()
    {
        var file = Services.GetService<IConfiguration>()["Project"];
        var project = new TestProject();
        // File.Exists returns false for a missing or null path, so a missing setting also leads to
        // the default project, whose FileName is then set to that same value.
        if (File.Exists(file))
            await project.LoadAsync(file);
        else
        {
            var webTest = new WebTest
            {
                Id = Guid.Parse("eb2ba1f7-eb2f-4066-b0a0-9097b7b13a8c"),
                Name = "Test 1",
                Options = new TestOptionsBuilder()
                    .UseMetrics(
                        "RequestTime", "OperationTime",
                        "ContentLoadTime", "ActionTime",
                        "WaitTime")
                    .UseFeature<ZenmetroAppActions>()
                    .Set("WebRoot", "https://$(Host)/next")
                    .Set("Host", "app-stage.example")
                    .Set("MainPage", "$(WebRoot)/IT/sampleevent/#/tickets")
                    .GroupLabels("Api", "*/api/latest/*", PatternType.Wildcard)
                    .GroupLabels("Static", "*/static/*", PatternType.Wildcard)
                    .Users(1, 20)
                    .UsersGrowTime(4)
            };

            // The Set entries refer to one another through $(...) placeholders: WebRoot is written
            // in terms of Host, MainPage in terms of WebRoot, and the test's WebRoot in terms of
            // the WebRoot entry.
            webTest.Options.WebRoot = "$(WebRoot)";
            webTest.Action = new ReferenceAction(_catalog, "SimpleTest").Resolve();

            project.Name = "New Project";
            project.FileName = file;
            project.AddTest(webTest);
        }

        _projectManager.Open(project);
    }

    private void OnLoadProjectState(object? sender, ProjectStateEventArgs e)
    {
        // A project saved without interface state leaves the current layout as it is.
        if (e.State.UserInterface is not null)
            _panelManager.SetState(StateContext.Default, e.State.UserInterface);
    }

    private void OnSaveProjectState(object? sender, ProjectStateEventArgs e)
    {
        e.State.UserInterface = _panelManager.GetState(StateContext.Default);
    }
}
