/*
 * Dialog for choosing one item from a copy of the given list. Confirming is enabled only once a
 * value is chosen, and the window uses the SingleItemSelectorWindow style.
 */
using System.Collections.Generic;
using System.Windows;

namespace WebAppTester.UI
{
    public class SingleItemSelector<TItem> : BaseDialogView<TItem>, ISingleItemSelector
    {
        public SingleItemSelector(IEnumerable<TItem> items)
        {
            Items = new List<TItem>(items);
            Title = "Select an item";
            UpdateControls();
        }

        protected override void UpdateControls()
        {
            ConfirmCommand.IsEnabled = _value != null;
        }

        public static TItem Show(IEnumerable<TItem> items, string title = null)
        {
            var ins = new SingleItemSelector<TItem>(items);
            // A null title keeps the default "Select an item".
            if (title != null) ins.Title = title;
            return ins.Show();
        }

        protected override void UpdateWindow(Window window)
        {
            _window.Style = (Style)Application.Current.FindResource("SingleItemSelectorWindow");
        }

        public IList<TItem> Items { get; }
    }

}
