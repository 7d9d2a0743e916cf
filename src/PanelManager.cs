/*
 * Keeps the open UI panels and their saved states, keyed by each panel type's full name, so one
 * state is held per panel type. Applying a UI state merges its panel states in and pushes them to
 * every registered panel. Reading state hands out the stored dictionary itself when the target has
 * none. SaveState must be called for a panel before its latest state is included.
 */
using Microsoft.Extensions.DependencyInjection;
using WebAppTester.Core;
using WebAppTester.Entities;

namespace WebAppTester.UI;

public class PanelManager : BaseStateObject<UIState>
{
    private List<IPanel> _panels;
    private Dictionary<string, PanelState> _states;

    public PanelManager()
    {
        _panels = new List<IPanel>();
        _states = new Dictionary<string, PanelState>();
    }

    public T CreatePanel<T>()
        where T : IPanel
    {
        // Constructor arguments are resolved from the service provider. The panel is not
        // registered here.
        return (T)ActivatorUtilities.CreateInstance(Services.ServiceProvider, typeof(T));
    }

    protected override void SetStateWork(StateContext ctx, UIState state)
    {
        if (state.Panels is not null)
            _states.Merge(state.Panels);

        foreach (var item in _panels)
        {
            LoadState(item);
        } 

        base.SetStateWork(ctx, state);
    }

    protected override void GetStateWork(StateContext ctx, UIState state)
    {
        if (state.Panels is null)
            state.Panels = _states;
        base.GetStateWork(ctx, state);
    }

    public void SaveState(IPanel panel)
    {
        var state = panel.GetState(StateContext.Default);
        _states[panel.GetType().FullName!] = state;
    }

    public void LoadState(IPanel panel)
    {
        if (_states.TryGetValue(panel.GetType().FullName!, out var state))
            panel.SetState(StateContext.Default, state);
    }

    public void Register(IPanel panel)
    {
        _panels.Add(panel);
    }

    public void Unregister(IPanel panel)
    {
        _panels.Remove(panel);
    }

    public T? Panel<T>()
        where T : IPanel
    {
        // Returns the first registered panel of that type, or default when there is none.
        return _panels.OfType<T>().FirstOrDefault();
    }
}
