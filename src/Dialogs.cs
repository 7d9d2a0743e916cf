/*
 * Wraps each item with its name for the single-item selector and returns the picked value, or
 * default when cancelled.
 */
namespace WebAppTester.UI;

public class Dialogs : IDialogs
{
    public Task<T?> ShowListDialog<T>(string title, IEnumerable<T> items, Func<T, string> name)
    {
        var selected = SingleItemSelector<SimpleItemView<T>>.Show(items.Select(a => new SimpleItemView<T>(name(a), a)), title);
        return Task.FromResult(selected is null ? default : selected.Value);
    }
}
