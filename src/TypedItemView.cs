/*
 * Item view whose Value is typed as T and stored in the base field.
 */
namespace WebAppTester.UI
{
    public class TypedItemView<T> : ItemView, WebAppTester.IValue<T>
    {
        public T Value
        {
            get => (T)_value;
            set => base.Value = value;
        }
    }
}
