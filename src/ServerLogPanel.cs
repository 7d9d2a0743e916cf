/*
 * Shows the server log entries of every user in a test result, filtered by user, log level and a
 * dotted category tree. The constructor collects all entries into one flat list. It creates one
 * filter per user result, one per distinct level and one tree node per category prefix, all
 * selected at first. Toggling any filter raises a change of Entries, which runs Filter again over
 * the flat list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using WebAppTester.Entities;

namespace WebAppTester.UI;

public record LogEntryView(string User, WebTestLogEntry Entry);

public class ServerLogPanel : BasePanel
{
    private IList<LogEntryView> _entries;

    public ServerLogPanel(TestResult value)
    {
        Title = "Server Log";
        Value = value;

        Categories = new List<FilterItemView<string>>();
        Levels = new List<FilterItemView<LogLevel>>();
        Users = new List<FilterItemView<string>>();

        _entries = new List<LogEntryView>();
        var levelSet = new HashSet<LogLevel>();

        foreach (var userResult in value.Users)
        {
            Users.Add(Attach(new FilterItemView<string>(userResult.Name!)));
            if (userResult.ServerLogs is not null)
            {
                foreach (var entry in userResult.ServerLogs)
                {
                    _entries.Add(new LogEntryView(userResult.Name!, entry));
                    levelSet.Add(entry.Level);
                    // A category "App.Data.Sql" yields nodes valued "App", "App.Data" and
                    // "App.Data.Sql", shown as "App", "Data" and "Sql". Each node sits under the
                    // one before it and is reused when it already exists.
                    var parts = entry.Category.Split(".");

                    var items = Categories;
                    var curName = "";
                    foreach (var part in parts)
                    {
                        curName += part;

                        var item = items.FirstOrDefault(a => a.Value == curName);
                        if (item is null)
                        {
                            item = Attach(new FilterItemView<string>(curName, part));
                            item.ChildItems = new List<FilterItemView<string>>();
                            items.Add(item);
                        }

                        items = item.ChildItems;
                        curName += ".";
                    }
                }
            }
        }

        // Levels is replaced here once all entries are read, so only levels that occur get a
        // filter.
        Levels = levelSet.Select(a => Attach(new FilterItemView<LogLevel>(a))).ToList();
    }

    protected FilterItemView<T> Attach<T>(FilterItemView<T> item)
    {
        // New filters start selected, so every entry is visible at first.
        item.IsSelected = true;
        item.PropertyChanged += OnFilterPropertyChanged;
        return item;
    }

    private void OnFilterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FilterItemView<object>.IsSelected))
            OnPropertyChanged(nameof(Entries));
    }

    protected IEnumerable<LogEntryView> Filter()
    {
        var categories = Categories.SelectMany(a => a.SelectedValues()).ToArray();
        var users = Users.SelectMany(a => a.SelectedValues()).ToArray();
        var levels = Levels.SelectMany(a => a.SelectedValues()).ToArray();

        foreach (var item in _entries)
        {
            if (!levels.Contains(item.Entry.Level)) continue;
            if (!users.Contains(item.User)) continue;
            // An entry passes only if its level, its user and its full category are all among the
            // selected values.
            if (!categories.Contains(item.Entry.Category)) continue;

            yield return item;
        }
    }

    /// <summary>
    /// This is computed afresh on each read, so bindings see the current selections after the
    /// change notification.
    /// </summary>
    public IEnumerable<LogEntryView> Entries => Filter();

    public IList<FilterItemView<string>> Categories { get; }
    public IList<FilterItemView<LogLevel>> Levels { get; }
    public IList<FilterItemView<string>> Users { get; }

    public TestResult Value { get; }
}
