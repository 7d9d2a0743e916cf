using WebAppTester.Entities;

namespace WebAppTester.UI;

/// <summary>
/// Lays a result's metrics out on a time line: each user's metrics run from their time after the
/// result's start for their value in seconds, and one that overlaps another takes a new row.
/// </summary>
public static class ResultFlow
{
    public const double RowHeight = 18;

    public static IList<FlowRow> BuildRows(TestResult result)
    {
        var rows = new List<FlowRow>();
        foreach (var user in result.Users)
        {
            var userRows = new List<FlowRow>();
            foreach (var metric in user.Metrics.OrderBy(a => a.Time))
            {
                var element = new FlowElement
                {
                    Start = (metric.Time - result.StartTime).TotalSeconds,
                    Length = metric.Value,
                    User = user.Name,
                    Metric = metric
                };
                var row = userRows.FirstOrDefault(a => !a.Elements.Any(b => b.IsOverlap(element)));
                if (row is null)
                {
                    row = new FlowRow { Name = userRows.Count == 0 ? user.Name : "", Height = RowHeight };
                    userRows.Add(row);
                }
                row.Elements.Add(element);
            }
            rows.AddRange(userRows);
        }
        return rows;
    }
}
