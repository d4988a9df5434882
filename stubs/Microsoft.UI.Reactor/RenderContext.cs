// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Navigation;
using Microsoft.UI.Xaml;

namespace Microsoft.UI.Reactor.Core;

/// <summary>Per-render hook access of a component: hook state lives in slots, taken in call order.</summary>
public class RenderContext
{
    private readonly List<object?> _slots = new();
    private readonly List<EffectSlot> _pending = new();
    private int _index;
    private readonly Action _rerender;

    public RenderContext(Action rerender) => _rerender = rerender;

    internal void BeginRender() => _index = 0;

    private T Slot<T>(Func<T> create)
    {
        lock (_slots)
        {
            if (_index == _slots.Count) _slots.Add(create());
            return (T)_slots[_index++]!;
        }
    }

    private sealed class StateSlot<T>(T value) { public T Value = value; }

    private sealed class EffectSlot
    {
        public object?[]? Deps;
        public Func<Action?>? Run;
        public Action? Cleanup;
    }

    private sealed class ExternalStore
    {
        public Action? Unsubscribe;
        public object? Snapshot;
    }

    /// <summary>State kept across renders; the setter re-renders (from any thread) when the value changes.</summary>
    public (T, Action<T>) UseState<T>(T initial)
    {
        var slot = Slot(() => new StateSlot<T>(initial));
        return (slot.Value, v =>
        {
            if (EqualityComparer<T>.Default.Equals(slot.Value, v)) return;
            slot.Value = v;
            _rerender();
        });
    }

    /// <summary>Runs after the render when <paramref name="deps"/> changed (no deps: once, on mount).</summary>
    public void UseEffect(Func<Action?> effect, params object?[] deps)
    {
        var slot = Slot(() => new EffectSlot());
        if (slot.Deps is not null && slot.Deps.SequenceEqual(deps)) return;
        slot.Deps = deps;
        slot.Run = effect;
        lock (_pending) _pending.Add(slot);
    }

    public void UseEffect(Action effect, params object?[] deps) => UseEffect(() => { effect(); return null; }, deps);

    public Ref<T> UseRef<T>(T initial) => Slot(() => new Ref<T>(initial));

    public NavigationHandle<TRoute> UseNavigation<TRoute>(TRoute initial) => Slot(() => new NavigationHandle<TRoute>(initial));

    /// <summary>A reference filled with the native control once it exists (never, in this stand-in).</summary>
    public ElementRef<T> UseElementRef<T>() where T : FrameworkElement => Slot(() => new ElementRef<T>());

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

    /// <summary>Runs the effects whose deps changed in the last render, each after its previous cleanup.</summary>
    internal void RunEffects()
    {
        EffectSlot[] due;
        lock (_pending) { due = _pending.ToArray(); _pending.Clear(); }
        foreach (var e in due)
        {
            e.Cleanup?.Invoke();
            e.Cleanup = e.Run!();
        }
    }

    /// <summary>Runs every cleanup and drops the store subscriptions.</summary>
    internal void Unmount()
    {
        object?[] slots;
        lock (_slots) slots = _slots.ToArray();
        foreach (var s in slots)
        {
            if (s is EffectSlot e) { e.Cleanup?.Invoke(); e.Cleanup = null; }
            else if (s is ExternalStore x) { x.Unsubscribe?.Invoke(); x.Unsubscribe = null; }
        }
    }
}
