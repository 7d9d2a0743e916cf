/*
 * Tracks the single selected item. Setting a new item clears the old item's flag, sets the new
 * one's and raises SelectionChanged. Setting the same item again does nothing.
 */
using System;

namespace WebAppTester.UI
{
    public class SelectionManager
    {
        private ISelectable? _selectedItem = null;

        public ISelectable? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem == value)
                    return;
                if (_selectedItem is not null)
                    _selectedItem.IsSelected = false;
                _selectedItem = value;
                if (_selectedItem is not null)
                    _selectedItem.IsSelected = true;
                SelectionChanged?.Invoke(this, System.EventArgs.Empty);
            }
        }

        public event EventHandler? SelectionChanged;

    }
}
