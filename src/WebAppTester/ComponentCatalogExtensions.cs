/*
 * Finds catalog components that apply to a given object. GetCommandFor gets or creates every
 * registered command and keeps those deriving from BaseTargetCommand<T> where the object is a T,
 * yielding each one bound to the object. GetEditorFor returns a new instance of the first
 * registered editor type that implements IItemEditor<T> for a T compatible with the item, or null
 * when none does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using WebAppTester.Core;
using WebAppTester.UI;

namespace WebAppTester
{
    public static class ComponentCatalogExtensions
    {
        public static IEnumerable<ITargetCommand> GetCommandFor(this IComponentCatalog catalog, object target)
        {
            // The selection is lazy, so instances are fetched only as the caller enumerates.
            var commands = catalog.GetComponents(typeof(Command)).Select(a => (Command)catalog.GetOrCreateInstance(a));

            foreach (var command in commands)
            {
                // The base-type chain is searched, so commands that derive indirectly from
                // BaseTargetCommand<> are matched too.
                var targetType = TypeManager.GetBaseTypes(command.GetType())
                    .FirstOrDefault(a => a.IsGenericType && a.GetGenericTypeDefinition() == typeof(BaseTargetCommand<>));

                if (targetType != null)
                {
                    // The object's runtime type is tested, so DeleteCommand matches any object
                    // implementing IDelete.
                    if (targetType.GetGenericArguments()[0].IsAssignableFrom(target.GetType()))
                        yield return ((ITargetCommand)command).Bind(target);
                }
            }
        }

        public static IItemEditor? GetEditorFor<TItem>(this IComponentCatalog catalog, TItem target)
        {
            var components = catalog.GetComponents(typeof(IItemEditor));

            foreach(var component in components)
            {
                // The runtime type of the item decides the match, and the first matching component
                // in catalog order wins.
                var targetType = component.InstanceType.GetInterfaces()
                    .FirstOrDefault(a => a.IsGenericType 
                        && a.GetGenericTypeDefinition() == typeof(IItemEditor<>) 
                        && a.GetGenericArguments()[0].IsAssignableFrom(target.GetType()));

                if (targetType != null)
                    return (IItemEditor)Activator.CreateInstance(component.InstanceType, target);
            }

            // Reached when no registered editor accepts the item's type.
            return null;
        }
    }
}
