/*
 * Pairs a value with a display name. ToString returns the name, so list controls show it, while
 * equality and the hash code depend only on the value.
 */
using WebAppTester.Entities;

namespace WebAppTester.UI
{
    public class SimpleItemView<TValue>
    {
        public SimpleItemView(TValue value)
        {
            Value = value;
            
            // A blank name from IReadOnlyName falls back to ToString, and a null value falls back
            // to an empty string.
            if (value is IReadOnlyName name && !string.IsNullOrWhiteSpace(name.Name))
                Name = name.Name;
            else
                Name = value?.ToString() ?? string.Empty;
        }

        public SimpleItemView(string name, TValue value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return Name;
        }

        public override bool Equals(object obj)
        {
            if (obj is not SimpleItemView<TValue> view) return false;

            return Equals(this.Value, view.Value);

        }

        public override int GetHashCode()
        {
            return Value?.GetHashCode() ?? 0;
        }

        public string Name { get; set; }
        public TValue Value { get; set; }
    }
}
