/*
 * Panel base that holds one typed value. When the value changes it runs OnValueChanged for
 * subclasses before it announces the change, and it exposes the value untyped through the
 * non-generic document interface.
 */
using System.Windows;

namespace WebAppTester.UI
{
    public class BaseDocumentView<TValue> : BasePanel, IDocumentView<TValue>
    {
        private TValue _value;

        public BaseDocumentView()
        {
            _panelManager = Services.GetService<PanelManager>();
            _panelManager.Register(this);
        }

        public TValue Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value))
                    return;

                _value = value;
                OnValueChanged();
                OnPropertyChanged(nameof(Value));
            }
        }

        protected virtual void OnValueChanged()
        {
        }

        /// <summary>
        /// Callers that only know the non-generic interface can read the value as an object.
        /// </summary>
        object IDocumentView.Value => Value;
    }
}
