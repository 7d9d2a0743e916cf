/*
 * Edits the browser settings of a test and offers the project's browsers as templates. The
 * template whose Id matches the value starts out selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI
{
    public class BrowserEditorPanel : BaseTemplateEditor<TestBrowser>
    {
        /// <summary>
        /// templateSelected gets the chosen template and decides whether the template list is
        /// visible.
        /// </summary>
        public BrowserEditorPanel(TestBrowser value, Action<TestBrowser>? templateSelected = null)
            : base(templateSelected)
        {
            Title = "Browser";

            this.Value = value;

            SelectedTemplate = Templates.FirstOrDefault(a => a.Id == value.Id);
            TemplatesVisibility = templateSelected == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Read from the project each time, so it reflects whichever project is currently loaded.
        /// </summary>
        public override IList<TestBrowser>? Templates => Services.GetService<ProjectManager>().Project.Browsers;
    }
}
