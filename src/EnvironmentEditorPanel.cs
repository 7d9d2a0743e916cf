/*
 * Edits a TestEnvironment's name-value dictionary through an observable list of EnvironmentEntry
 * rows, and selects the project environment with the same Id as the template. Adding rows or
 * renaming one rewrites the whole dictionary from the rows, while editing a value writes only that
 * key. Loading a new Value refills the rows while the rewrite is held back.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI;

public class EnvironmentEditorPanel : BaseTemplateEditor<TestEnvironment>
{
    public EnvironmentEditorPanel(TestEnvironment value, Action<TestEnvironment>? templateSelected = null) 
        : base(templateSelected)
    {
        Title = "Environment";
        Entries = new ObservableCollection<EnvironmentEntry>();
        Entries.CollectionChanged += OnCollectionChanged;

        Value = value;
        SelectedTemplate = Templates.FirstOrDefault(a => a.Id ==  value.Id);
        TemplatesVisibility = templateSelected == null ? Visibility.Collapsed : Visibility.Visible;
    }

    public ObservableCollection<EnvironmentEntry> Entries { get; }
    public override IList<TestEnvironment> Templates => Services.GetService<ProjectManager>().Project.Environments;

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
        {
            foreach (EnvironmentEntry item in e.NewItems)
                item.PropertyChanged += OnPropertyChanged;
        }

        BuildDictionary();
    }

    protected override void OnValueChanged()
    {
        // Raising the counter stops BuildDictionary during the refill; without it, Entries.Clear
        // would empty Value.Values before its pairs are read back into rows.
        _updateCount++;
        Entries.Clear();
        if (Value?.Values is not null)
        {
            foreach (var item in Value.Values)
                Entries.Add(new EnvironmentEntry(item.Key, item.Value));
        }
        _updateCount--;
        base.OnValueChanged();
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A rename rebuilds the whole dictionary so the old key disappears: with a single row
        // Alpha=1, renaming Alpha to Beta leaves only Beta=1.
        if (e.PropertyName == nameof(EnvironmentEntry.Name))
        {
            BuildDictionary();
            return;
        }

        var item = (EnvironmentEntry)sender!;
        if (item.Name is not null && Value is not null)
            Value.Values[item.Name] = item.Value!;
    }

    private int _updateCount;

    protected void BuildDictionary()
    {
        if (_updateCount>0 || Value is null) return;

        Value.Values.Clear();
        // When two rows share a name, the later row's value wins.
        foreach (var item in Entries.Where(a => a.Name is not null))
            Value.Values[item.Name!] = item.Value!;
    }
}
