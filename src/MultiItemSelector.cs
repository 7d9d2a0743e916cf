/*
 * Offers a flat list of checkable items and exposes the checked values as Value. Setting Value
 * checks exactly the items equal to a listed value. It raises one Value change at the end rather
 * than one per item, by counting nested updates and recording changes while that count is above
 * zero.
 */
using System.Collections.Generic;
using System.Linq;

namespace WebAppTester.UI
{
    public class MultiItemSelector<TValue> : BaseView
    {
        private int _updateCount;
        private bool _isChanged;

        public MultiItemSelector(IEnumerable<TValue> items)
        {
            Items = new List<FilterItemView<TValue>>();

            foreach (var item in items)
            {
                var view = new FilterItemView<TValue>(item);
                view.PropertyChanged += OnPropertyChanged;
                Items.Add(view);
            }
        }

        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FilterItemView<TValue>.IsSelected))
            {
                if (_updateCount == 0)
                    OnPropertyChanged(nameof(Value));
                else
                    _isChanged = true;
            }
        }

        public IEnumerable<TValue> Value
        {
            get => Items.Where(a => a.IsSelected).Select(a => a.Value);
            set
            {
                _updateCount++;

                foreach (var item in Items)
                    item.IsSelected = value != null && value.Any(a => Equals(a, item.Value));

                _updateCount--;

                // Only the outermost update reports, and only when some item actually changed.
                if (_updateCount == 0 && _isChanged)
                {
                    _isChanged = false;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }


        public IList<FilterItemView<TValue>> Items { get; }
    }

}
