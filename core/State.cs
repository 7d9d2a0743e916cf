/*
 * Saves and restores a panel's state. GetState creates a new T and lets a subclass fill it, and
 * SetState passes the given state to the subclass to apply. The dictionary helpers read typed
 * values out of saved state and merge panel states by key.
 */
using WebAppTester.Entities;

namespace WebAppTester;

public class StateContext
{
    public static StateContext Default { get; } = new StateContext();
}

public interface IStateManager<T>
{
    T GetState(StateContext ctx);

    void SetState(StateContext ctx, T state);
}

public class BaseStateObject<T> : IStateManager<T>
    where T : new()
{
    public T GetState(StateContext ctx)
    {
        // A new object is created on each call, so the caller owns the snapshot it gets back.
        var state = new T();
        GetStateWork(ctx, state);
        return state;
    }

    public void SetState(StateContext ctx, T state)
    {
        SetStateWork(ctx, state);
    }

    /// <summary>
    /// Does nothing by default, so a subclass that does not override it returns T as its
    /// constructor left it.
    /// </summary>
    protected virtual void GetStateWork(StateContext ctx, T state)
    {
    }

    protected virtual void SetStateWork(StateContext ctx, T state)
    {
    }
}

public static class DictionaryExtensions
{
    /// <summary>
    /// Default when the key is missing; otherwise the value converted to T, since a saved int
    /// comes back from JSON as a long.
    /// </summary>
    public static T? Value<T>(this IDictionary<string, object?> dictionary, string key)
    {
        if (!dictionary.TryGetValue(key, out var value) || value is null)
            return default;
        if (value is T typed)
            return typed;
        // A saved long of 3 read as int becomes 3. A value that cannot be converted, or a long too
        // large for an int, throws.
        return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    public static void Merge(this Dictionary<string, PanelState> target, Dictionary<string, PanelState> source)
    {
        // An entry from the source replaces the target's entry with the same key; keys only in the
        // target are kept.
        foreach (var item in source)
            target[item.Key] = item.Value;
    }
}
