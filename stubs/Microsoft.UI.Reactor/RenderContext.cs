// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
namespace Microsoft.UI.Reactor.Core;

/// <summary>Per-render hook access of a component.</summary>
public class RenderContext
{
    private readonly List<object?> _slots = new();
    private int _index;
    private readonly Action _rerender;

    public RenderContext(Action rerender) => _rerender = rerender;

    internal void BeginRender() => _index = 0;

    private T Slot<T>(Func<T> create)
    {
        if (_index == _slots.Count) _slots.Add(create());
        return (T)_slots[_index++]!;
    }

    private sealed class ExternalStore
    {
        public Action? Unsubscribe;
        public object? Snapshot;
    }

    /// <summary>Subscribes once; a notification whose snapshot changed re-renders the component.</summary>
    public T UseExternalStore<T>(Func<Action, Action> subscribe, Func<T> getSnapshot, Func<T>? getServerSnapshot = null)
    {
        var slot = Slot(() => new ExternalStore());
        slot.Snapshot = getSnapshot();
        slot.Unsubscribe ??= subscribe(() =>
        {
            if (!Equals(getSnapshot(), slot.Snapshot)) _rerender();
        });
        return (T)slot.Snapshot!;
    }
}
