/*
 * Command object for WPF bindings that runs either a supplied asynchronous action or, when no
 * action was given, the overridable ExecuteWorkAsync. While a run is in progress, CanExecute is
 * false, so controls bound to the command are disabled, and IsExecuting is true. Failures go to
 * the progress logger and do not propagate. Whenever executability may change, listeners are
 * notified and a FontAwesome SVG icon is greyed out or restored to the colour it had when it was
 * assigned.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FontAwesome5;
using WebAppTester;

namespace WebAppTester.UI
{
    public class Command : BaseView, System.Windows.Input.ICommand, IDisposable, ICommand
    {
        private bool _isEnabled = true;
        private int _execCount = 0;
        private readonly Func<Task> _action;
        protected IProgressLogger _logger;
        protected FrameworkElement _icon;
        protected string _displayName;
        protected Brush _originalIconColor;

        /// <summary>
        /// Wraps a synchronous action as an already completed task, so both constructors share one
        /// execution path.
        /// </summary>
        public Command(Action action) : this(() => { action(); return Task.CompletedTask; })
        {
        }

        public Command(Func<Task> action = null)
        {
            _action = action;
            _logger = Services.GetService<IProgressLogger>();
            _isEnabled = true;
        }

        public virtual bool CanExecute(object parameter)
        {
            return _isEnabled && _execCount == 0;
        }

        /// <summary>
        /// This is async void because ICommand.Execute returns nothing. The counter goes up before
        /// the awaited work and down in finally, so an action that throws still leaves the command
        /// executable again.
        /// </summary>
        public async void Execute(object parameter)
        {
            _execCount++;
            OnPropertyChanged(nameof(IsExecuting));
            OnCanExecuteChanged();

            try
            {
                if (_action == null)
                    await ExecuteWorkAsync();
                else
                    await _action();
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception stops here.
                _logger.LogMessage(ex.Message, LogLevel.Error);
            }
            finally
            {
                _execCount--;
                OnPropertyChanged(nameof(IsExecuting));
                OnCanExecuteChanged();
            }
        }

        public event EventHandler CanExecuteChanged;

        protected void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());

            if (_icon is SvgAwesome svgIcon)
                svgIcon.Foreground = CanExecute(null) ? _originalIconColor : Brushes.Gray;
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;

                _isEnabled = value;
                OnCanExecuteChanged();
            }
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (_displayName == value) return;
                _displayName = value;
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public FrameworkElement Icon
        {
            get => _icon;
            set
            {
                if (_icon == value) return;
                _icon = value;

                // The icon's current colour is stored as the colour to restore whenever the
                // command becomes executable.
                if (_icon is SvgAwesome svgIcon)
                    _originalIconColor = svgIcon.Foreground;

                OnCanExecuteChanged();
                OnPropertyChanged(nameof(Icon));
            }
        }

        public bool IsExecuting => _execCount > 0;

        protected virtual Task ExecuteWorkAsync()
        {
            return Task.CompletedTask;
        }

        public virtual void Dispose()
        {
        }
    }
}
