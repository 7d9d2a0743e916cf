using System.Collections.Generic;
using System.Linq;

namespace WebAppTester.UI
{
    /// <summary>
    /// Checkable filter node; checking a node checks its whole subtree and keeps its ancestors in
    /// step, leaving their other children as they are.
    /// </summary>
    public class FilterItemView<TValue> : BaseView, ISelectableItem, IValue, IValue<TValue>
    {
        private bool _isSelected;
        private FilterItemView<TValue> _parent;
        private bool _isFromChild;

        public FilterItemView(TValue value, string name = null, FilterItemView<TValue> parent = null)
        {
            Value = value;
            // A null name falls back to value.ToString(), so value must then be non-null.
            Name = name ?? value.ToString();
            _parent = parent;
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;

                _isSelected = value;

                // The new state goes down to every child, unless it came up from one, which would
                // check its siblings too.
                if (ChildItems != null && !_isFromChild)
                {
                    foreach (var child in ChildItems)
                        child.IsSelected = _isSelected;
                }

                if (_parent != null)
                {
                    // Checking a child checks the parent; the parent is unchecked only once all
                    // its children are.
                    _parent._isFromChild = true;
                    if (_isSelected)
                        _parent.IsSelected = true;
                    else
                    {
                        if (_parent.IsSelected && _parent.ChildItems.All(a => !a.IsSelected))
                            _parent.IsSelected = false;
                    }
                    _parent._isFromChild = false;
                }

                OnPropertyChanged(nameof(IsSelected));
            }
        }

        /// <summary>
        /// Yields this value when checked, then the checked values of descendants, depth first.
        /// </summary>
        public IEnumerable<TValue> SelectedValues()
        {
            if (_isSelected)
                yield return Value;

            if (ChildItems != null)
            {
                foreach (var child in ChildItems)
                {
                    foreach (var value in child.SelectedValues())
                        yield return value;
                }
            }
        }

        public IList<FilterItemView<TValue>> ChildItems { get; set; }

        public string Name { get;  }
        public TValue Value { get;  }

        object IValue.Value => Value;
    }

}
