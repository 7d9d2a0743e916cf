using System;
using System.Windows;
using System.Windows.Controls;
using AE = ICSharpCode.AvalonEdit;

namespace WebAppTester.UI
{
    /// <summary>
    /// This AvalonEdit editor exposes its text as a bindable dependency property, since Text itself
    /// cannot be bound.
    /// </summary>
    public class BindableTextEditor : AE.TextEditor
    {
        public static readonly DependencyProperty BoundTextProperty =
            DependencyProperty.Register("BoundText", typeof(string), typeof(BindableTextEditor), new PropertyMetadata((obj, args) =>
            {
                BindableTextEditor target = (BindableTextEditor)obj;
                string text = (string)args.NewValue;
                // The comparison stops an echo: text pushed from the editor back into BoundText
                // must not reset the document and caret.
                if (text != target.Text)
                    target.Text = text;
            }));

        private bool _isInit;

        public BindableTextEditor()
        {
            // Bound text has arrived by the time the editor loads; an empty one raises no change,
            // so the user's first edit must not be taken for the initial load.
            Loaded += (s, e) => _isInit = true;
        }

        public string BoundText
        {
            get
            {
                return (string)GetValue(BoundTextProperty);
            }
            set
            {
                SetValue(BoundTextProperty, value);
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // The first text change before the editor loads, from initial loading, is not written
            // back, so the model is not overwritten at startup.
            if (_isInit)
            {
                // This is a change: Update model
                if (Text != BoundText)
                {
                    BoundText = Text;
                }
            }
            else
                _isInit = true;

            base.OnTextChanged(e);
        }
    }
}
