/*
 * Base for commands that act on a target of type TTarget, either fixed at construction or taken
 * from the current selection. An unbound command, built with a null target, follows
 * SelectionChanged and re-reads its target from the selected item or from the value that item
 * provides. A bound command keeps its target. CanExecute is true only while a target is present.
 */
using System;
using WebAppTester;

namespace WebAppTester.UI
{
    public class BaseTargetCommand<TTarget> : Command, ITargetCommand<TTarget>
    {
        protected readonly SelectionManager _selectionManager;
        protected TTarget _target;
        protected bool _isBound;

        public BaseTargetCommand(TTarget target)
        {
            _selectionManager = Services.GetService<SelectionManager>();

            if (target == null)
            {
                _selectionManager.SelectionChanged += OnSelectionChanged;
                UpdateTarget();
            }
            else
            {
                _target = target;
                _isBound = true;
                OnCanExecuteChanged();
            }
        }

        public override void Dispose()
        {
            // Only unbound commands subscribed to SelectionChanged, so only they unsubscribe.
            if (!_isBound)
                _selectionManager.SelectionChanged -= OnSelectionChanged;
            base.Dispose();
        }

        public ITargetCommand Bind(object newTarget)
        {
            // Bind builds a bound copy through reflection, so the runtime type needs a public
            // constructor that takes the target as its one argument.
            return (ITargetCommand)Activator.CreateInstance(GetType(), newTarget);
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            UpdateTarget();
        }

        protected virtual void UpdateTarget()
        {
            if (_isBound) return;

            // Cleared first so a selection that matches neither case leaves no stale target and
            // disables the command.
            _target = default;

            switch (_selectionManager.SelectedItem)
            { 
                case TTarget target:
                    _target = target; 
                    break;

                case IValueProvider provider when provider.GetValue() is TTarget target:
                    _target = target;
                    break;
            }

            OnCanExecuteChanged();
        }

        public TTarget Target => _target;

        public override bool CanExecute(object parameter)
        {
            return base.CanExecute(parameter) && _target != null;
        }
    }
}
