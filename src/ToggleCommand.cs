/*
 * Command whose execution flips IsActive. The optional callback receives the new state after every
 * change, including changes made by setting IsActive directly.
 */
using System;
using System.Threading.Tasks;
using FontAwesome5;

namespace WebAppTester.UI
{
    public class ToggleCommand : Command
    {
        private bool _isActive;

        public ToggleCommand(Action<bool> onActiveChanged = null) : base()
        {
            if (onActiveChanged != null)
            {
                // The callback is driven by the change notification, so an assignment that keeps
                // the same value does not call it.
                PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(IsActive))
                            onActiveChanged(IsActive);
                    };
            }
        }

        protected override Task ExecuteWorkAsync()
        {
            IsActive = !IsActive;
            return (base.ExecuteWorkAsync());
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
    }
}
