/*
 * A span on a timeline with a brush, an optional user name and a metric, where End is derived as
 * Start plus Length.
 */
using System.Windows.Media;
using WebAppTester.Entities;

namespace WebAppTester.UI;

public class FlowElement
{
    public bool IsOverlap(FlowElement other)
    {
        // Endpoints count, so spans 0–2 and 2–5 overlap because the second starts exactly at End.
        if (other.Start >= Start && other.Start <= End) return true;
        else if (other.End >= Start && other.End <= End) return true;
        else if (other.Start <= Start && other.End >= End) return true;
        else return false;
    }

    public double End => Start + Length;
    public double Start { get; set; }
    public double Length { get; set; }
    public Brush Color { get; set; }
    public string? User { get; set; }

    public TestMetric Metric { get; set; }
}
