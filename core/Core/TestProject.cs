/*
 * Holds one project's tests, shared actions, browsers, user sets, environments, results and saved
 * panel state. It loads by filling the existing object from JSON and writes back to the same file.
 * ProjectManager tracks the open project, raises LoadProjectState on opening, and turns the
 * project's Saving event into SaveProjectState, so listeners can write their state in before
 * serialization.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using WebAppTester.Entities;

namespace WebAppTester.Core;

/// <summary>
/// Everything of one project, saved as one JSON file; actions, features and panel states keep
/// their own types through the type names written beside them.
/// </summary>
public class TestProject : IName
{
    /// <summary>
    /// Auto writes a type name only where the runtime type differs from the declared one, such as
    /// an action inside the ITestAction list.
    /// </summary>
    private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
    {
        TypeNameHandling = TypeNameHandling.Auto,
        Formatting = Formatting.Indented
    };

    public string Name { get; set; } = "";

    [JsonIgnore]
    public string? FileName { get; set; }

    public IList<WebTest> Tests { get; } = new List<WebTest>();
    public IList<ITestAction> Actions { get; } = new List<ITestAction>();
    public ObservableCollection<TestBrowser> Browsers { get; } = new();
    public ObservableCollection<TestUsers> Users { get; } = new();
    public ObservableCollection<TestEnvironment> Environments { get; } = new();
    public IList<TestResult>? Results { get; set; } = new List<TestResult>();
    public ProjectState State { get; set; } = new ProjectState();

    /// <summary>
    /// Raised before the file is written, so the state can be brought up to date.
    /// </summary>
    public event EventHandler? Saving;

    public void AddTest(WebTest test)
    {
        test.Project = this;
        Tests.Add(test);
    }

    public void AddResult(TestResult result)
    {
        // Results has a setter and may be null, for example after loading, so it is recreated
        // before adding.
        Results ??= new List<TestResult>();
        Results.Add(result);
    }

    public void DeleteTest(TestResult result)
    {
        Results?.Remove(result);
    }

    public async Task LoadAsync(string fileName)
    {
        var text = await File.ReadAllTextAsync(fileName);
        // Populating reuses the get-only collections, so loaded items are added to whatever they
        // already hold.
        JsonConvert.PopulateObject(text, this, _settings);
        FileName = fileName;
        // Tests read from JSON carry no link back to their project, so it is set again.
        foreach (var test in Tests)
            test.Project = this;
    }

    public async Task SaveAsync()
    {
        Saving?.Invoke(this, EventArgs.Empty);
        // FileName must have been set, by LoadAsync or the caller, before saving.
        await File.WriteAllTextAsync(FileName!, JsonConvert.SerializeObject(this, _settings));
    }
}

public class ProjectStateEventArgs : EventArgs
{
    public ProjectStateEventArgs(ProjectState state)
    {
        State = state;
    }

    public ProjectState State { get; }
}

public class ProjectManager
{
    public TestProject? Project { get; private set; }

    public event EventHandler? ProjectChanged;
    public event EventHandler<ProjectStateEventArgs>? SaveProjectState;
    public event EventHandler<ProjectStateEventArgs>? LoadProjectState;

    public void Open(TestProject project)
    {
        // Unhooks the previous project so its saves no longer raise state events.
        if (Project is not null)
            Project.Saving -= OnProjectSaving;
        Project = project;
        project.Saving += OnProjectSaving;
        ProjectChanged?.Invoke(this, EventArgs.Empty);
        LoadProjectState?.Invoke(this, new ProjectStateEventArgs(project.State));
    }

    private void OnProjectSaving(object? sender, EventArgs e)
    {
        SaveProjectState?.Invoke(this, new ProjectStateEventArgs(((TestProject)sender!).State));
    }
}
