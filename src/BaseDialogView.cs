/*
 * Hosts a view as the content of a modal window and hands back its edited value. Show builds a
 * window centered on the application's main window, lets subclasses adjust it through
 * UpdateWindow, and blocks in ShowDialog. Confirm or Cancel, reachable through the two commands,
 * set the dialog result and close the window. Show then returns the value only when the dialog was
 * confirmed, and the type's default otherwise.
 */
using System.Windows;

namespace WebAppTester.UI
{
    public class BaseDialogView<TValue> : BaseView
    {
        protected Window _window;
        protected TValue _value;

        public BaseDialogView()
        {
            ConfirmCommand = new Command(Confirm);
            CancelCommand = new Command(Cancel);
            Title = "";
        }

        public TValue Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value))
                    return;

                _value = value;
                // Subclasses refresh their controls before listeners are told of the change, so
                // bindings already see controls that match the new value.
                UpdateControls();
                OnPropertyChanged(nameof(Value));
            }
        }    

        protected virtual void UpdateControls()
        {
        }

        public TValue? Show()
        {
            _window = new Window();
            _window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _window.Owner = Application.Current.MainWindow;
            _window.Title = Title;

            UpdateWindow(_window);
            _window.Content = this;

            var result = _window.ShowDialog();

            // A window closed without a result gives null here, and that is treated the same as
            // Cancel.
            return result == true ? _value : default;
        }

        protected virtual void UpdateWindow(Window window)
        {
        }

        public void Confirm()
        {
            if (_window != null)
            {
                _window.DialogResult = true;
                _window.Close();
                // With the window cleared, a second Confirm or Cancel does nothing until Show
                // opens a new window.
                _window = null;
            }
        }

        public void Cancel()
        {
            if (_window != null)
            {
                _window.DialogResult = false;
                _window.Close();
                _window = null;
            }
        }

        public Command ConfirmCommand
        {
            get;
        }

        public Command CancelCommand
        {
            get;
        }

        public string Title
        {
            get;
            set;
        }
    }
}
