using System.Text.RegularExpressions;
using Newtonsoft.Json;
using WebAppTester.Core;

namespace WebAppTester.Entities;

public interface IName
{
    string Name { get; set; }
}

public interface IReadOnlyName
{
    string Name { get; }
}

public class PanelState
{
    public object? State { get; set; }
}

public class UIState
{
    public Dictionary<string, PanelState>? Panels { get; set; }
}

public class ProjectState
{
    public UIState? UserInterface { get; set; }
}

public class TestBrowser : IName
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}

/// <summary>
/// Named values that the $(Name) variables of a test resolve to before its settings.
/// </summary>
public class TestEnvironment : IName
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public IDictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
}

/// <summary>
/// Start users begin at once; the rest up to End join spread over GrowTime. The run lasts at
/// least RunTime.
/// </summary>
public class TestUsers : IName
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int Start { get; set; }
    public int End { get; set; }
    public TimeSpan GrowTime { get; set; }
    public TimeSpan RunTime { get; set; }
}

public enum PatternType
{
    Wildcard,
    Regex
}

/// <summary>
/// Metrics whose label matches the pattern are reported under the group's name.
/// </summary>
public class MetricLabelGroup : IName
{
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";
    public PatternType PatternType { get; set; }

    /// <summary>
    /// A wildcard must match the whole label: '*' stands for any run of characters, '?' for one.
    /// </summary>
    public bool IsMatch(string label)
    {
        var pattern = PatternType == PatternType.Regex
            ? Pattern
            : "^" + Regex.Escape(Pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(label, pattern);
    }
}

public class TestMetric
{
    public TestMetric(DateTimeOffset time, string name, string? label, object? data, double value)
    {
        Time = time;
        Name = name;
        Label = label;
        Data = data;
        Value = value;
    }

    public DateTimeOffset Time { get; }
    public string Name { get; set; }
    public string? Label { get; }
    public object? Data { get; }

    /// <summary>
    /// Times are in seconds.
    /// </summary>
    public double Value { get; }
}

public class WebTestLogEntry
{
    public DateTimeOffset Time { get; set; }
    public string Category { get; set; } = "";
    public LogLevel Level { get; set; }
    public string? Message { get; set; }
}

public class TestUserResult
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public TestMetric[] Metrics { get; set; } = Array.Empty<TestMetric>();
    public IList<WebTestLogEntry>? ServerLogs { get; set; }
}

public class TestResult : IReadOnlyName
{
    public Guid WebTestId { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public IList<TestUserResult> Users { get; set; } = new List<TestUserResult>();

    [JsonIgnore]
    public string Name => $"Result {StartTime:dd/MM/yyyy HH:mm:ss}";
}

public enum TestActionResult
{
    Success,
    Failed
}

/// <summary>
/// One run of an action by a user, with the actions it ran inside it.
/// </summary>
public class UserTestAction
{
    public UserTestAction(ITestAction action, DateTimeOffset startTime)
    {
        Action = action;
        StartTime = startTime;
    }

    public ITestAction Action { get; }
    public DateTimeOffset StartTime { get; }
    public DateTimeOffset? EndTime { get; set; }
    public IList<UserTestAction>? SubActions { get; set; }
    public TestActionResult Result { get; set; }
}

public class TestAgentInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
