/*
 * Editor for a group of random actions, with Add and Remove commands. Remove is enabled only while
 * an action is selected. Any change to the action collection is announced as a property change
 * named "@Children".
 */
using System.Collections.Specialized;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    [ComponentAttribute(null, false)]
    public partial class RandomActionEditor : BaseItemEditor<RandomActionGroup>
    {
        private RandomTestAction _selectedAction;

        public RandomActionEditor(RandomActionGroup value)
            : base(value)
        {
            Title = "Actions";

            AddCommand = new Command(Add) { DisplayName = "Add" };
            RemoveCommand = new Command(Remove) { DisplayName = "Remove" };

            Value.Actions.CollectionChanged += OnCollectionChanged;
            // Runs once here so that Remove starts disabled, because no action is selected yet.
            Update();
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("@Children");
        }

        public void Remove()
        {
            Value.Actions.Remove(SelectedAction);
            // Clearing the selection goes through the setter, which disables Remove again.
            SelectedAction = null;
        }

        protected void Update()
        {
            RemoveCommand.IsEnabled = _selectedAction != null;
        }

        public Command AddCommand
        { get; }

        public Command RemoveCommand
        { get; }

        public RandomTestAction SelectedAction
        {
            get => _selectedAction;
            set
            {
                if (_selectedAction == value)
                    return;

                _selectedAction = value;
                // Update runs before the change is announced, so the Remove state is already
                // correct when bindings react.
                Update();

                OnPropertyChanged(nameof(SelectedAction));
            }
        }
    }
}
