/*
 * Editor panel for script actions; it only sets the title, and the base class holds the action.
 */
using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute(null, false)]
    public class ExecScriptActionEditor : BaseItemEditor<ExecScriptAction>
    {
        public ExecScriptActionEditor(ExecScriptAction value) 
            : base(value) 
        {
            Title = "Script";
        }
    }
}
