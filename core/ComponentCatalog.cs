using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using WebAppTester.Core;

namespace WebAppTester;

/// <summary>
/// Marks a type the component catalog offers; without a name the type's name is used. A shared
/// component is created once, any other each time it is asked for.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class ComponentAttribute : Attribute
{
    public ComponentAttribute(string? name = null, bool isShared = true)
    {
        Name = name;
        IsShared = isShared;
    }

    public string? Name { get; }
    public bool IsShared { get; }
}

public class ComponentDescriptor
{
    public ComponentDescriptor(Type instanceType, string name, bool isShared)
    {
        InstanceType = instanceType;
        Name = name;
        IsShared = isShared;
    }

    public Type InstanceType { get; }
    public string Name { get; }
    public bool IsShared { get; }
}

/// <summary>
/// An action the user can add, created new on each call.
/// </summary>
public class ActionDescriptor
{
    private readonly IComponentCatalog _catalog;

    public ActionDescriptor(IComponentCatalog catalog, ComponentDescriptor component)
    {
        _catalog = catalog;
        Component = component;
    }

    public ComponentDescriptor Component { get; }
    public string Name => Component.Name;

    /// <summary>
    /// The new action is named after its entry, so the trees show it by that name.
    /// </summary>
    public ITestAction Create()
    {
        var action = (ITestAction)_catalog.GetOrCreateInstance(Component);
        action.Name = Name;
        return action;
    }
}

public interface IComponentCatalog
{
    IEnumerable<ComponentDescriptor> GetComponents(Type type);

    object GetOrCreateInstance(ComponentDescriptor component);

    IEnumerable<ActionDescriptor> GetActions(ITestAction? parent);
}

public class ComponentCatalog : IComponentCatalog
{
    private readonly IList<ComponentDescriptor> _components;
    private readonly ConcurrentDictionary<ComponentDescriptor, object> _instances;

    public ComponentCatalog(IEnumerable<Assembly> assemblies)
    {
        _instances = new ConcurrentDictionary<ComponentDescriptor, object>();
        _components = assemblies
            .SelectMany(a => a.GetTypes())
            .Where(a => !a.IsAbstract)
            .Select(a => (Type: a, Attribute: a.GetCustomAttribute<ComponentAttribute>()))
            .Where(a => a.Attribute is not null)
            .Select(a => new ComponentDescriptor(a.Type, a.Attribute!.Name ?? a.Type.Name, a.Attribute.IsShared))
            .ToList();
    }

    public IEnumerable<ComponentDescriptor> GetComponents(Type type)
    {
        return _components.Where(a => type.IsAssignableFrom(a.InstanceType));
    }

    public object GetOrCreateInstance(ComponentDescriptor component)
    {
        if (component.IsShared)
            return _instances.GetOrAdd(component, Create);
        return Create(component);
    }

    private object Create(ComponentDescriptor component)
    {
        return ActivatorUtilities.CreateInstance(Services.ServiceProvider, component.InstanceType);
    }

    /// <summary>
    /// With no parent every action; under a container only the kind its Actions hold, so a
    /// random group offers just its weighted branches; nothing under an action that holds none.
    /// </summary>
    public IEnumerable<ActionDescriptor> GetActions(ITestAction? parent)
    {
        var actionType = typeof(ITestAction);
        if (parent is not null)
        {
            if (parent is not ITestActionContainer)
                return Enumerable.Empty<ActionDescriptor>();
            var listType = parent.GetType().GetProperty(nameof(ITestActionContainer.Actions))!.PropertyType;
            actionType = TypeManager.GetBaseTypes(listType).Concat(listType.GetInterfaces())
                .First(a => a.IsGenericType && a.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                .GetGenericArguments()[0];
        }
        return GetComponents(actionType).Select(a => new ActionDescriptor(this, a)).ToArray();
    }
}

public static class TypeManager
{
    /// <summary>
    /// The type itself, then each base type up to object.
    /// </summary>
    public static IEnumerable<Type> GetBaseTypes(Type type)
    {
        for (Type? current = type; current is not null; current = current.BaseType)
            yield return current;
    }
}
