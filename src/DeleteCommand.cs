/*
 * Command registered in the component catalog under "Delete". It shows a red trash icon and
 * deletes its target through the target's own DeleteAsync.
 */
using FontAwesome5;
using System.Threading.Tasks;
using System.Windows.Media;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute("Delete", true)]
    public class DeleteCommand : BaseTargetCommand<IDelete>
    {
        public DeleteCommand()
            : this(null)
        {
        }

        public DeleteCommand(IDelete target)
            : base(target) 
        {
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_Trash, Brushes.Red);
            DisplayName = "Delete";
        }

        protected override Task ExecuteWorkAsync()
        {
            // The task is passed straight through, so execution completes when the deletion does.
            return _target.DeleteAsync();
        }
    }
}
