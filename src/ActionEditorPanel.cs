/*
 * Wraps one test action for editing. Name and IsActionActive write through to the action, and when
 * the panel was built from a tree item they refresh that item too, so the tree matches the editor.
 * The custom editor comes from the caller or from the component catalog. If it raises property
 * changes, a "@Children" change makes the tree item reload its children.
 */
using System.ComponentModel;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    public class ActionEditorPanel : BasePanel
    {
        /// <summary>
        /// Null when the panel was built straight from an action, in which case no tree item is
        /// kept in step.
        /// </summary>
        private readonly TestActionItemView? _item;

        public ActionEditorPanel(TestActionItemView item, object? customEditor = null)
            : this(item.Value, customEditor)
        {
            _item = item;
        }

        public ActionEditorPanel(ITestAction action, object? customEditor = null)
        {
            Value = action;
            CustomEditor = customEditor ?? Services.GetService<IComponentCatalog>().GetEditorFor(action);
            if (CustomEditor is INotifyPropertyChanged notify)
                notify.PropertyChanged += OnEditorPropertyChanged;
        }

        private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The editor may raise changes for any property, but only "@Children" matters here.
            // Without a tree item there is nothing to reload.
            if (e.PropertyName == "@Children" && _item is not null)
                _item.UpdateChildrenAsync();
        }

        public string Name
        {
            get => Value.Name; 
            set
            {
                // Returning early on an equal value stops the tree item and listeners from
                // refreshing when nothing changed.
                if (Value.Name == value)
                    return;
                Value.Name = value;
                _item?.UpdateItem();
                OnPropertyChanged();
            }
        }

        public bool IsActionActive
        {
            get => Value.IsActive; 
            set
            {
                if (Value.IsActive == value)
                    return;
                Value.IsActive = value;
                if (_item is not null)
                    _item.IsActive = value;
                OnPropertyChanged();
            }
        }

        public object? CustomEditor { get; }

        public ITestAction Value { get; }
   }

}
