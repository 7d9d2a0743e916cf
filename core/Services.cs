using Microsoft.Extensions.DependencyInjection;
using WebAppTester.Entities;

namespace WebAppTester;

/// <summary>
/// Static access to the program's services, for the parts that are not built by the container.
/// </summary>
public static class Services
{
    public static IServiceProvider ServiceProvider { get; set; } = default!;

    public static T GetService<T>() => ServiceProvider.GetService<T>()!;

    /// <summary>
    /// The value's own name when it has one, else its text; a null value has an empty name.
    /// </summary>
    public static string GetName(object? value)
    {
        return value switch
        {
            null => "",
            IName name => name.Name,
            IReadOnlyName name => name.Name,
            _ => value.ToString() ?? ""
        };
    }
}
