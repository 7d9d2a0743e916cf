/*
 * Base for view models: raises PropertyChanged with the caller's member name by default.
 * SetProperty assigns a field and notifies only when the new value differs by Equals.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WebAppTester.UI
{
    public class BaseView : INotifyPropertyChanged
    {
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            // Returns true only when the field changed, so callers can run follow-up work.
            if (!Equals(field, newValue))
            {
                field = newValue;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
