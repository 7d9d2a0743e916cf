/*
 * Unit tests for the view-model helpers: the multi-item metric selector, check propagation in tree
 * filter nodes, overlap between flow elements, and how ResultFlow lays a result's metrics out in
 * rows. Each test builds its own objects, so no state is shared between them.
 */
using WebAppTester.Entities;
using WebAppTester.UI;
using Xunit;

namespace WebAppTester.Tests;

public class ViewModelTests
{
    [Fact]
    public void MetricSelectorTakesATestsMetricsWithOneChangeForTheWholeAssignment()
    {
        var selector = new MultiItemSelector<string>(new[] { "ActionTime", "WaitTime", "RequestTime" });
        var changes = 0;
        selector.PropertyChanged += (s, e) => changes++;

        // Assigning Value keeps only names in the item list, puts them in list order and drops
        // "Unknown", all under one change notification.
        selector.Value = new[] { "RequestTime", "ActionTime", "Unknown" };

        Assert.Equal(1, changes);
        Assert.Equal(new[] { "ActionTime", "RequestTime" }, selector.Value);

        // A single tick raises its own change.
        selector.Items[1].IsSelected = true;
        // Items[1] is WaitTime, the one left unticked, so all three names are now selected.
        Assert.Equal(2, changes);
        Assert.Equal(3, selector.Value.Count());
    }

    [Fact]
    public void CheckingAFilterNodeChecksItsSubtreeAndItsParent()
    {
        var root = new FilterItemView<string>("App", "App");
        var api = new FilterItemView<string>("App.Api", "Api", root);
        var users = new FilterItemView<string>("App.Api.Users", "Users", api);
        var web = new FilterItemView<string>("App.Web", "Web", root);
        root.ChildItems = new List<FilterItemView<string>> { api, web };
        api.ChildItems = new List<FilterItemView<string>> { users };

        root.IsSelected = true;
        // Selected values come depth first, each parent before its children.
        Assert.Equal(new[] { "App", "App.Api", "App.Api.Users", "App.Web" }, root.SelectedValues());

        // The parent stays checked while one child is.
        api.IsSelected = false;
        // Unchecking Api also clears Users, while App stays checked through Web.
        Assert.Equal(new[] { "App", "App.Web" }, root.SelectedValues());
        web.IsSelected = false;
        // Unchecking the last checked child also clears the root.
        Assert.Empty(root.SelectedValues());

        // Checking a leaf checks its ancestors, not their other children.
        users.IsSelected = true;
        Assert.Equal(new[] { "App", "App.Api", "App.Api.Users" }, root.SelectedValues());
    }

    /// <summary>
    /// Worked cases: 0–2 meets 2–5 at 2, which counts as overlap; 1–2 lies inside 0–5; 0–2 and
    /// 2.5–3.5 share no point.
    /// </summary>
    [Theory]
    [InlineData(0, 2, 2, 3, true)]
    [InlineData(2, 3, 0, 2, true)]
    [InlineData(1, 1, 0, 5, true)]
    [InlineData(0, 2, 2.5, 1, false)]
    public void FlowElementsOverlapWhenTheyShareAPointTouchingEndsIncluded(double start, double length, double otherStart, double otherLength, bool overlap)
    {
        var element = new FlowElement { Start = start, Length = length };

        Assert.Equal(overlap, element.IsOverlap(new FlowElement { Start = otherStart, Length = otherLength }));
    }

    [Fact]
    public void AResultsOverlappingMetricsOfOneUserTakeANewRow()
    {
        var start = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        TestMetric Metric(double at, double seconds) => new TestMetric(start.AddSeconds(at), "ActionTime", "", null, seconds);
        var result = new TestResult
        {
            StartTime = start,
            Users =
            {
                new TestUserResult { Name = "User 1", Metrics = new[] { Metric(5, 1), Metric(0, 2), Metric(1, 1) } },
                new TestUserResult { Name = "User 2", Metrics = new[] { Metric(0, 10) } }
            }
        };

        var rows = ResultFlow.BuildRows(result);

        // Starts are seconds after StartTime. The 0–2 metric takes User 1's row, 1–2 overlaps it
        // and opens an unnamed row, and 5–6 fits the first row again.
        Assert.Equal(new[] { "User 1", "", "User 2" }, rows.Select(a => a.Name));
        Assert.Equal(new[] { 0.0, 5.0 }, rows[0].Elements.Select(a => a.Start));
        Assert.Equal(1.0, Assert.Single(rows[1].Elements).Start);
        Assert.Equal(("User 2", 10.0), (rows[2].Elements[0].User, rows[2].Elements[0].Length));
    }
}
