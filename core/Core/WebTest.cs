/*
 * Describes a web test as an id, a name, options and one root action, and holds the options every
 * run reads. A test's options carry its settings, metrics, features, label groups, user counts,
 * environment and browser, and turn $(Name) variables in text into values. The builder fills one
 * options object through chained calls and hands it over by implicit conversion wherever a
 * TestOptions is expected.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using WebAppTester.Entities;

namespace WebAppTester.Core;

public interface IWebTest
{
    Guid Id { get; }
    string Name { get; }
    TestOptions Options { get; }
    ITestAction Action { get; }
}

public class WebTest : IWebTest, IName
{
    /// <summary>
    /// A new test starts with an empty action list to add its actions to.
    /// </summary>
    public WebTest()
    {
        Id = Guid.NewGuid();
        Name = "";
        Options = new TestOptions();
        Action = new SequenceAction { Name = "Actions" };
    }

    /// <summary>
    /// The copy shares the other test's options and action objects rather than cloning them, so a
    /// change made through either test shows in both.
    /// </summary>
    public WebTest(IWebTest other)
    {
        Id = other.Id;
        Name = other.Name;
        Options = other.Options;
        Action = other.Action;
    }

    public Guid Id { get; set; }
    public string Name { get; set; }
    public TestOptions Options { get; set; }
    public ITestAction Action { get; set; }

    /// <summary>
    /// Left out of the JSON, so a test read back from a file has no project until one is assigned.
    /// </summary>
    [JsonIgnore]
    public TestProject? Project { get; set; }
}

public class TestOptions
{
    /// <summary>
    /// Group 1 captures the name between the parentheses, which may hold only letters, digits and
    /// underscores.
    /// </summary>
    private static readonly Regex _variable = new Regex(@"\$\((\w+)\)");

    public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
    public string[]? Metrics { get; set; }
    public List<Type> Features { get; set; } = new List<Type>();
    public MetricLabelGroup[]? LabelGroups { get; set; }
    public TestUsers Users { get; set; } = new TestUsers();
    public string WebRoot { get; set; } = "";
    public bool ClearCache { get; set; }
    public TestEnvironment? Environment { get; set; }
    public TestBrowser? Browser { get; set; }

    /// <summary>
    /// Replaces each $(Name) with the environment's value, else the setting's, until none is
    /// left; an unknown name stays as it is.
    /// </summary>
    public string Resolve(string text)
    {
        // A value may itself contain variables, so each pass resolves one more level. With Host
        // set to "$(Env)" and Env to "test", "$(Host)/x" becomes "$(Env)/x", then "test/x", and
        // the third pass changes nothing and stops. The cap of 32 passes ends a cycle such as A =
        // $(B) and B = $(A), and the text then comes back with its variables still in it.
        for (var depth = 0; depth < 32; depth++)
        {
            var resolved = _variable.Replace(text, m =>
            {
                var name = m.Groups[1].Value;
                // With no environment the call yields null, so the comparison with true falls
                // through to the settings.
                if (Environment?.Values.TryGetValue(name, out var value) == true)
                    return value;
                // An unknown name returns the whole match, so it stays in the text and does not
                // keep the loop running.
                return Settings.TryGetValue(name, out value) ? value : m.Value;
            });
            if (resolved == text)
                break;
            text = resolved;
        }
        return text;
    }
}

public class TestOptionsBuilder
{
    private readonly TestOptions _options = new TestOptions();

    public TestOptionsBuilder UseMetrics(params string[] metrics)
    {
        _options.Metrics = metrics;
        return this;
    }

    public TestOptionsBuilder UseFeature<T>()
        where T : ITestFeature
    {
        _options.Features.Add(typeof(T));
        return this;
    }

    public TestOptionsBuilder Set(string name, string value)
    {
        _options.Settings[name] = value;
        return this;
    }

    public TestOptionsBuilder GroupLabels(string name, string pattern, PatternType patternType)
    {
        var group = new MetricLabelGroup { Name = name, Pattern = pattern, PatternType = patternType };
        // A null list starts empty, and each call builds a new array with the group added last,
        // keeping groups in the order they were added.
        _options.LabelGroups = (_options.LabelGroups ?? Array.Empty<MetricLabelGroup>()).Append(group).ToArray();
        return this;
    }

    public TestOptionsBuilder Users(int start, int end)
    {
        _options.Users.Start = start;
        _options.Users.End = end;
        return this;
    }

    public TestOptionsBuilder UsersGrowTime(int seconds)
    {
        _options.Users.GrowTime = TimeSpan.FromSeconds(seconds);
        return this;
    }

    /// <summary>
    /// Hands out the builder's own instance, so builder calls made after the conversion still
    /// change the options already handed out.
    /// </summary>
    public static implicit operator TestOptions(TestOptionsBuilder builder) => builder._options;
}
