/*
 * Attached property Self whose coerce callback always replaces the value with the element itself.
 * On change, the element is written into the source property of the property's binding, which
 * gives a view model a reference to its control.
 */
using System.Windows;

namespace WebAppTester.UI
{
    public static class Extensions
    {
        private static void OnSelfChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var bindingExpr = (obj as FrameworkElement).GetBindingExpression(Extensions.SelfProperty);
            // Uses reflection on the resolved binding source, so the bound property must be public
            // and writable with the element.
            bindingExpr.ResolvedSource.GetType().GetProperty(bindingExpr.ResolvedSourcePropertyName).SetValue(bindingExpr.ResolvedSource, obj);
        }

        private static object OnSelfCoerceValue(DependencyObject obj, object baseValue)
        {
            return obj;
        }

        public static void SetSelf(FrameworkElement element, object value)
        {
            element.SetValue(SelfProperty, value);
        }

        public static object GetSelf(FrameworkElement element)
        {
            return element.GetValue(SelfProperty);
        }
        
        public static readonly DependencyProperty SelfProperty = DependencyProperty.RegisterAttached("Self", typeof(object), typeof(Extensions),
            new PropertyMetadata(null, OnSelfChanged, OnSelfCoerceValue));
    }
}
