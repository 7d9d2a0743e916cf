/*
 * A bindable name-value row: its setters raise change notifications through SetProperty, while the
 * two-argument constructor fills the fields directly and raises none.
 */
namespace WebAppTester.UI;

public class EnvironmentEntry : BaseView
{
    private string? _name;
    private string? _value;

    public EnvironmentEntry() { }

    public EnvironmentEntry(string name, string? value)
    {
        _name = name;
        _value = value;
    }

    public string? Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string? Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
}
