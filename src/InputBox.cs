/*
 * Dialog that asks for one value, with a label and a title. String values get the StringEditor
 * template from application resources, and the window uses the InputBoxWindow style.
 */
using System.Windows;

namespace WebAppTester.UI
{
    public class InputBox<TValue> : BaseDialogView<TValue>
    {
        public static TValue Show(TValue curValue, string valueLabel, string title)
        {
            var ib = new InputBox<TValue>();
            ib.Value = curValue;
            ib.ValueLabel = valueLabel;
            ib.Title = title;

            // Other value types leave ContentTemplate null.
            if (typeof(TValue) == typeof(string))
                ib.ContentTemplate = (DataTemplate)Application.Current.FindResource("StringEditor");

            return ib.Show();
        }

        protected override void UpdateWindow(Window window)
        {
            _window.Style = (Style)Application.Current.FindResource("InputBoxWindow");
        }

        public DataTemplate ContentTemplate { get; set; }
        public string ValueLabel { get; set; }
    }

}
