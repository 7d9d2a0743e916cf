/*
 * Saves a project. The project is either the fixed one given at construction or, when none is
 * given, whichever project the ProjectManager currently has open. An unbound instance follows the
 * manager's ProjectChanged event, takes the new project as its target, and raises
 * CanExecuteChanged each time. It detaches from the event on Dispose.
 */
using FontAwesome5;
using System.Windows;
using System;
using System.Windows.Media;
using System.Threading.Tasks;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute("SaveProject", true)]
    public class SaveProjectCommand : BaseTargetCommand<TestProject>
    {
        private readonly ProjectManager _projectManager;

        public SaveProjectCommand() : this(null)
        { 
        }

        public SaveProjectCommand(TestProject target = null) : base(target)
        {
            _projectManager = Services.GetService<ProjectManager>();

            // Only unbound instances subscribe; Dispose unsubscribes under the matching !_isBound
            // condition. The base constructor's update ran before _projectManager was set, so a
            // project that is already open is taken here.
            if (target == null)
            {
                _projectManager.ProjectChanged += OnProjectChanged;
                UpdateTarget();
            }

            DisplayName = "Save";
            Icon = Utils.CreateIcon(EFontAwesomeIcon.Solid_Save, Utils.Color("#2196f3"));
        }

        public override void Dispose()
        {
            if (!_isBound)
                _projectManager.ProjectChanged -= OnProjectChanged;

            base.Dispose();
        }    

        private void OnProjectChanged(object? sender, EventArgs e)
        {
            UpdateTarget();
        }

        protected override void UpdateTarget()
        {
            // The instance is left untouched while _projectManager is still unset.
            if (_projectManager == null) return;

            _target = _projectManager.Project;
            // Bound controls re-query whether the command can run against the new target.
            OnCanExecuteChanged();
        }

        protected override async Task ExecuteWorkAsync()
        {
            // The target that is current at execution time is saved, so an unbound instance saves
            // whichever project was open last.
            await _target.SaveAsync();
        }
    }
}
