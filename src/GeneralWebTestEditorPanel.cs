/*
 * Edits a WebTest's general options: the metrics it uses and its metric label groups. The metrics
 * are chosen from the names of all catalog components of type BaseMetricFeature. Each change is
 * written straight back to Value.Options as a fresh array.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI;

public class GeneralWebTestEditorPanel : BasePanel
{
    public GeneralWebTestEditorPanel(WebTest value)
    {
        Title = "General";
        Value = value;
        Metrics = new MultiItemSelector<string>(Services.GetService<IComponentCatalog>().GetComponents(typeof(BaseMetricFeature)).Select(a => a.Name));
        Metrics.Value = value.Options.Metrics;
        Metrics.PropertyChanged += OnPropertyChanged;
        // A null LabelGroups starts as an empty list. Only adding, removing or replacing groups
        // rewrites the options; edits inside a group do not.
        LabelGroups = new ObservableCollection<MetricLabelGroup>(value.Options.LabelGroups ?? Array.Empty<MetricLabelGroup>());
        LabelGroups.CollectionChanged += OnLabelGroupChanged;
    }

    public MultiItemSelector<string> Metrics { get; }

    private void OnLabelGroupChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Value.Options.LabelGroups = LabelGroups.ToArray();
    }

    public WebTest Value { get; }
    public ObservableCollection<MetricLabelGroup> LabelGroups { get; }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MultiItemSelector<string>.Value))
        {
            if (sender == Metrics)
                Value.Options.Metrics = Metrics.Value.ToArray();
        }
    }
}
