/*
 * Panel base for editors that receive the item to edit once, through the constructor, and expose
 * it read-only.
 */
using System.Windows;

namespace WebAppTester.UI
{
    public class BaseItemEditor<TItem> : BasePanel, IItemEditor<TItem>
    {
        public BaseItemEditor(TItem value)
        {
            Value = value;
        }

        public TItem Value
        {
            get;
        }
    }
}
