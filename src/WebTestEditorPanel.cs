using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI;

/// <summary>
/// The document of one web test: its general settings, actions, environment, browser and users,
/// each on its own tab. A template picked on a tab becomes the test's own.
/// </summary>
public class WebTestEditorPanel : BaseDocumentView<WebTest>
{
    public WebTestEditorPanel(WebTest value)
    {
        Value = value;
        Title = value.Name;
        var options = value.Options;

        Panels = new PanelContainer();
        Panels.Add(new GeneralWebTestEditorPanel(value));
        Panels.Add(new ActionsEditorPanel(new[] { value.Action }));
        Panels.Add(new EnvironmentEditorPanel(options.Environment ??= new TestEnvironment(), a => options.Environment = a));
        Panels.Add(new BrowserEditorPanel(options.Browser ??= new TestBrowser(), a => options.Browser = a));
        Panels.Add(new UsersEditorPanel(options.Users, a => options.Users = a));
    }

    public PanelContainer Panels { get; }

    // The tabs follow the document, so the open tab is restored with the layout.
    protected override void ActivateWork() => Panels.Activate();

    protected override void DeactivateWork() => Panels.Deactivate();
}
