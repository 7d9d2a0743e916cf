/*
 * Panel that holds other panels and shows one at a time. The first panel added becomes active.
 * Switching deactivates the old panel, activates the new one, copies its title and saves state.
 * The title follows the active panel through its PropertyChanged events. Saved state records the
 * active panel as its index in Content, with -1 for none.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using WebAppTester;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    public class PanelContainer : BasePanel
    {
        private BasePanel _activePanel;

        public PanelContainer()
        {
            Content = new ObservableCollection<BasePanel>();
        }

        public void Add(BasePanel panel)
        {
            Content.Add(panel);
            panel.PropertyChanged += OnPanelChanged;
            if (ActivePanel == null)
                ActivePanel = panel;
        }

        private void OnPanelChanged(object sender, PropertyChangedEventArgs e)
        {
            var panel = (BasePanel)sender;
            // A title change from any panel other than the active one is ignored.
            if (e.PropertyName == nameof(Title) && _activePanel == panel)
                Title = _activePanel.Title;
        }

        public BasePanel ActivePanel
        {
            get => _activePanel;
            set
            {
                if (_activePanel == value) return;
                    
                if (_activePanel != null)
                    _activePanel.Deactivate();
                _activePanel = value;
                if (_activePanel != null)
                    _activePanel.Activate();
                Title = _activePanel?.Title;
                SaveState();
                OnPropertyChanged(nameof(ActivePanel));
            }
        }

        protected override void SetStateWork(StateContext ctx, Dictionary<string, object> state)
        {
            var activePanelIndex = state.Value<int>(nameof(ActivePanel));

            // The stored index is applied to Content as it is, so panels must be added in the same
            // order before state is restored.
            if (activePanelIndex != -1)
                ActivePanel = Content[activePanelIndex];

            base.SetStateWork(ctx, state);
        }

        protected override void GetStateWork(StateContext ctx, Dictionary<string, object> state)
        {
            state[nameof(ActivePanel)] = ActivePanel == null ? -1 : Content.IndexOf(ActivePanel);
            base.GetStateWork(ctx, state);
        }

        public ObservableCollection<BasePanel> Content { get; }
    }
}
