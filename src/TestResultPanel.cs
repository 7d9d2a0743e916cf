using System.Windows.Media;
using WebAppTester.Entities;

namespace WebAppTester.UI;

/// <summary>
/// The document of one result: every user's metrics on a time line, and the server log.
/// </summary>
public class TestResultPanel : BaseDocumentView<TestResult>
{
    private static readonly Brush[] _palette =
    {
        Brushes.SteelBlue, Brushes.SeaGreen, Brushes.DarkOrange, Brushes.MediumPurple, Brushes.IndianRed, Brushes.Goldenrod
    };

    private double _scale = 20;

    public TestResultPanel(TestResult value)
    {
        Value = value;
        Title = Services.GetName(value);
        Rows = ResultFlow.BuildRows(value);

        // One colour per metric name, so the same kind of time looks the same on every row.
        var names = Rows.SelectMany(a => a.Elements).Select(a => a.Metric.Name).Distinct().ToList();
        foreach (var element in Rows.SelectMany(a => a.Elements))
            element.Color = _palette[names.IndexOf(element.Metric.Name) % _palette.Length];

        ServerLog = new ServerLogPanel(value);
        Length = Rows.SelectMany(a => a.Elements).Select(a => a.End).DefaultIfEmpty().Max();
    }

    public IList<FlowRow> Rows { get; }
    public ServerLogPanel ServerLog { get; }

    /// <summary>
    /// Seconds from the result's start to its latest element's end.
    /// </summary>
    public double Length { get; }

    /// <summary>
    /// Pixels per second of the time line.
    /// </summary>
    public double Scale
    {
        get => _scale;
        set => SetProperty(ref _scale, value);
    }
}
