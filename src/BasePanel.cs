/*
 * Base for panels that keep state between activations and offer a toolbar of commands. Each panel
 * registers with the shared PanelManager when it is constructed. Activate runs Init, which loads
 * saved state, until Init succeeds, and then marks the panel active. Deactivate saves state
 * through the manager before DeactivateWork runs. Saved state is a string-keyed dictionary that
 * subclasses fill in GetStateWork and read back in SetStateWork.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WebAppTester.Entities;

namespace WebAppTester.UI
{
    public class BasePanel : BaseView, IPanel, IStateManager<PanelState>
    {
        private string _title;
        protected PanelManager _panelManager;
        protected bool _isInit = false;

        public BasePanel()
        {
            _panelManager = Services.GetService<PanelManager>();
            _panelManager.Register(this);
            // This runs in the base constructor, so a subclass override of CreateCommands sees
            // fields set by initializers but not those set later in the subclass constructor body.
            Commands = CreateCommands().ToArray();
            // The toolbar is hidden when there are no commands; the command list is fixed at
            // construction.
            ToolBarVisibility = Commands.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public PanelState GetState(StateContext ctx)
        {
            var state = new PanelState();
            state.State = new Dictionary<string, object>();
            // GetStateWork fills the fresh dictionary in place, and that dictionary becomes the
            // returned state.
            GetStateWork(ctx, (Dictionary<string, object>)state.State);

            return state;
        }

        public void SetState(StateContext ctx, PanelState state)
        {
            // A state without a dictionary is skipped, so SetStateWork never receives null.
            if (state.State != null)
                SetStateWork(ctx, (Dictionary<string, object>)state.State);
        }

        protected virtual void GetStateWork(StateContext ctx, Dictionary<string, object> state)
        {
        }

        protected virtual void SetStateWork(StateContext ctx, Dictionary<string, object> state)
        {
        }
        
        protected virtual IEnumerable<Command> CreateCommands()
        {
            return Enumerable.Empty<Command>();
        }

        public void Deactivate()
        {
            IsActive = false;
            SaveState();
            DeactivateWork();
        }

        public void Activate()
        {
            // The result of Init is kept, so a panel whose Init returns false tries Init again on
            // its next activation.
            if (!_isInit)
                _isInit = Init();

            IsActive = true;
            ActivateWork();
        }

        public virtual bool Init()
        {
            LoadState();
            return true;
        }

        protected void SaveState()
        {
            // A panel that was never initialized saves nothing.
            if (!_isInit)
                return;

            Services.GetService<PanelManager>().SaveState(this);
        }

        protected void LoadState()
        {
            Services.GetService<PanelManager>().LoadState(this);
        }

        protected virtual void ActivateWork()
        { 
        }

        protected virtual void DeactivateWork()
        {
        }

        public Visibility ToolBarVisibility
        {
            get;
        }

        public IList<ICommand> Commands
        {
            get;
        }

        public bool IsActive { get; private set; }
    }
}
