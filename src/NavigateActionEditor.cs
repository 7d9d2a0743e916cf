/*
 * Editor panel for navigate actions; it only sets the title, and the base class holds the action.
 */
using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute(null, false)]
    public class NavigateActionEditor : BaseItemEditor<NavigateAction>
    {
        public NavigateActionEditor(NavigateAction value) : base(value)
        {
            Title = "Navigate";
        }
    }
}
