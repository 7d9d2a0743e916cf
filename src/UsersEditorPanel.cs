using System.Windows;
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI;

/// <summary>
/// Edits how many users a test starts with, how many it grows to, and over what time.
/// </summary>
public class UsersEditorPanel : BaseTemplateEditor<TestUsers>
{
    public UsersEditorPanel(TestUsers value, Action<TestUsers>? templateSelected = null)
        : base(templateSelected)
    {
        Title = "Users";
        Value = value;
        SelectedTemplate = Templates.FirstOrDefault(a => a.Id == value.Id);
        TemplatesVisibility = templateSelected == null ? Visibility.Collapsed : Visibility.Visible;
    }

    public override IList<TestUsers> Templates => Services.GetService<ProjectManager>().Project.Users;
}
