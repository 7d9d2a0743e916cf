/*
 * Keeps the tree of test actions being edited. Top-level items sit in ActionList. An action added
 * under a selected container item is instead stored in the container's real action, and the
 * container's child views are rebuilt. AddAction asks the component catalog which actions fit
 * under the current selection: with one choice it adds that action directly, otherwise the user
 * picks from a list dialog. The selection decides whether delete is enabled and is also exposed
 * through the root-container interface.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WebAppTester.Core;

namespace WebAppTester.UI
{
    public class ActionsEditorPanel: BasePanel, IRootItemContainer
    {
        private TestActionItemView? _selectedAction;

        public ActionsEditorPanel(IEnumerable<ITestAction> actions)
        {
            Title = "Actions";
            ActionList = new ObservableCollection<TestActionItemView>();
            AddActionCommand = new Command(AddAction);
            DeleteActionCommand = new Command(DeleteAction);
            AddActionsAsync(actions);
            UpdateControls();
        }

        protected async Task AddActionsAsync(IEnumerable<ITestAction> actions) 
        {
            // Actions are added in the given order, each awaited before the next.
            foreach (var action in actions)
                await AddActionAsync(action);
        }

        public async Task<TestActionItemView> AddActionAsync(ITestAction action, IItemContainer? container = null)
        {
            var item = new TestActionItemView(action);
            // A top-level item has the panel itself as its parent.
            item.Parent = (container ?? this);
            if (container is null)
                ActionList.Add(item);
            else
            {
                // A non-null container is taken to be a tree item whose real action holds
                // children. The new item made above is not inserted into the container itself; the
                // container rebuilds its own child views.
                var containerItem = (TestActionItemView)container;
                ((ITestActionContainer)containerItem.RealAction()).Add(action);
                await containerItem.UpdateChildrenAsync();
                await containerItem.ExpandAllAsync();
            }
            await item.ExpandAllAsync();
            return item;
        }

        public async Task AddAction()
        {
            var actions = Services.GetService<IComponentCatalog>()
                .GetActions(SelectedAction?.RealAction())
                .OrderBy(a => a.Name);
            // The choices are sorted by name, so the dialog lists them alphabetically. A catalog
            // offering exactly one action for the selected container skips the dialog.
            if (actions.Count() == 1)
                await AddActionAsync(actions.First().Create(), SelectedAction);
            else
            {
                var action = await Services.GetService<IDialogs>().ShowListDialog(
                    "New action", actions, a => a.Name);
                // Null means the dialog was dismissed, and nothing is added.
                if (action is not null)
                    await AddActionAsync(action.Create(), SelectedAction);
            }
        }

        protected void UpdateControls()
        {
            DeleteActionCommand.IsEnabled = SelectedAction is not null;
        }

        public void DeleteAction()
        {
            // The selected item removes itself. With nothing selected this does nothing, which
            // matches the delete command being disabled then.
            SelectedAction?.DeleteAsync();
        }

        public Command AddActionCommand { get; }
        public Command DeleteActionCommand { get; }
        public ObservableCollection<TestActionItemView> ActionList { get; }

        public TestActionItemView? SelectedAction
        {
            get => _selectedAction;
            set
            {
                if (_selectedAction == value)
                    return;
                _selectedAction = value;
                UpdateControls();
                OnPropertyChanged();
            }
        }

        IItemView? IRootItemContainer.SelectedItem
        {
            get => SelectedAction;
            set
            {
                // The cast throws if the tree hands back an item that is not a TestActionItemView.
                SelectedAction = (TestActionItemView?)value;
            }
        }

    }
}
