using Microsoft.UI.Dispatching;

namespace ZalraDex.Reactive;

/// <summary>
/// dependency-tracking substrate. state classes use <see cref="Ref{T}"/>
/// (observable mutable cell), <see cref="Computed{T}"/> (derived, lazily recomputed),
/// and <see cref="Effect"/> (re-runnable side effect dependent on signals it reads).
///
/// reading a <c>Value</c> inside an active effect records the dependency. when a source
/// changes, dependent effects are scheduled — coalesced to the next UI message-loop pass
/// via <see cref="Scheduler"/>, so a burst of updates produces a single re-render.
/// </summary>
public abstract class ReactiveBase
{
    private readonly object _gate = new();
    private readonly HashSet<Effect> _effects = new();

    internal void AddEffect(Effect effect)
    {
        lock (_gate) _effects.Add(effect);
    }

    internal void RemoveEffect(Effect effect)
    {
        lock (_gate) _effects.Remove(effect);
    }

    protected void TrackDependency() => Effect.Ambient?.Track(this);

    protected void NotifyDependents()
    {
        Effect[] snapshot;
        // snapshot under the gate, because running an effect removes and re-adds itself on its
        // sources while this loop is iterating.
        lock (_gate) snapshot = _effects.ToArray();

        foreach (var effect in snapshot)
        {
            // runs synchronously, before the deferred job. For a Computed this marks it dirty at
            // once, so a read before the flush recomputes instead of returning the stale value.
            effect.OnScheduled?.Invoke();
            // the effect itself is the key, so several sources notifying the same effect in one
            // tick yield one run.
            Scheduler.Schedule(effect, effect.Run);
        }
    }
}

/// <summary>
/// observable mutable cell. read participates in tracking; writes notify.
/// </summary>
public sealed class Ref<T> : ReactiveBase
{
    private T _value;

    public Ref(T initial = default!) => _value = initial;

    public T Value
    {
        get
        {
            TrackDependency();
            return _value;
        }
        set
        {
            // equal writes neither store nor notify.
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            NotifyDependents();
        }
    }

    /// <summary>implicit read so call-sites can pass <c>Ref</c> directly.</summary>
    public static implicit operator T(Ref<T> source) => source.Value;
}

/// <summary>
/// cached derived value. <c>Value</c> reads recompute on demand and cache
/// until an upstream signal changes. recomputation scheduled via effects so a
/// burst of upstream changes only runs the computation once.
/// </summary>
public sealed class Computed<T> : ReactiveBase
{
    private readonly Func<T> _getter;
    private readonly Effect _runner;
    private bool _dirty = true;
    private T _value;

    public Computed(Func<T> getter)
    {
        _getter = getter;
        _runner = new Effect(Recompute);
        _runner.OnScheduled = () => _dirty = true;
    }

    public T Value
    {
        get
        {
            // tracked before a possible recompute, so the outer effect depends on this Computed
            // and not directly on its upstream sources.
            TrackDependency();
            if (_dirty)
            {
                // cleared before Run. After Stop, Run returns without recomputing, so reads keep
                // returning the last cached value.
                _dirty = false;
                _runner.Run();
            }
            return _value;
        }
    }

    internal void Stop() => _runner.Dispose();

    private void Recompute()
    {
        _value = _getter();
        _dirty = false;
        NotifyDependents();
    }

    public static implicit operator T(Computed<T> source) => source.Value;
}

/// <summary>
/// side effect that re-runs when any reactive it reads changes. each run drops the
/// previous run's dependencies; <see cref="Dispose"/> stops it for good.
///
/// the ambient effect is thread-static.
/// </summary>
public sealed class Effect : IDisposable
{
    /// <summary>
    /// reads on other threads are never tracked by an effect running here.
    /// </summary>
    [ThreadStatic] private static Effect? _ambient;
    internal static Effect? Ambient => _ambient;

    private readonly Action _fn;
    private readonly HashSet<ReactiveBase> _sources = new();
    private bool _disposed;

    public Effect(Action fn) => _fn = fn;

    /// <summary>internal: invoked when an upstream signal schedules this effect.</summary>
    internal Action? OnScheduled { get; set; }

    /// <summary>runs the effect body, capturing dependency reads.</summary>
    public void Run()
    {
        if (_disposed) return;

        // detach from previous run's sources before re-collecting
        foreach (var source in _sources) source.RemoveEffect(this);
        // dependencies are rebuilt on every run, so a source read only on an earlier branch stops
        // triggering this effect.
        _sources.Clear();

        // restoring the previous ambient lets a Computed run inside an effect without taking over
        // that effect's tracking.
        var prev = _ambient;
        _ambient = this;
        try
        {
            _fn();
        }
        finally
        {
            _ambient = prev;
        }
    }

    internal void Track(ReactiveBase source)
    {
        if (_sources.Add(source)) source.AddEffect(this);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var source in _sources) source.RemoveEffect(this);
        _sources.Clear();
    }
}

/// <summary>
/// coalesces reactive work onto the UI message loop. notifications of multiple
/// signals within the same tick collapse into a single re-run of identical work;
/// side effects that must run on the deferred tick use <see cref="NextTick"/>.
/// </summary>
public static class Scheduler
{
    private static readonly object Gate = new();
    private static readonly Dictionary<object, Action> Pending = new();
    private static readonly Queue<Action> NextTickJobs = new();
    private static bool _flushRequested;

    /// <summary>
    /// override the flush mechanism. without it, flushes go through the current
    /// thread's <see cref="DispatcherQueue"/>, or the thread pool if there is none.
    /// </summary>
    internal static Action<Action>? FlushQueuer { get; set; }

    /// <summary>
    /// schedule work for an effect. <paramref name="key"/> dedupes: repeated
    /// notifications for the same effect during one tick collapse into one run.
    /// </summary>
    public static void Schedule(object key, Action job)
    {
        lock (Gate) Pending[key] = job;
        RequestFlush();
    }

    /// <summary>queue an imperative side effect to run after the current effect flush.</summary>
    public static void NextTick(Action callback)
    {
        lock (Gate) NextTickJobs.Enqueue(callback);
        RequestFlush();
    }

    private static void RequestFlush()
    {
        lock (Gate)
        {
            // at most one flush is queued at a time.
            if (_flushRequested) return;
            _flushRequested = true;
        }

        if (FlushQueuer is { } queue)
        {
            queue(Flush);
            return;
        }

        // the flush goes to the requesting thread's dispatcher. A thread without one falls back to
        // the thread pool.
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        if (dispatcher != null)
        {
            _ = dispatcher.TryEnqueue(() => Flush());
        }
        else
        {
            _ = Task.Run(Flush);
        }
    }

    private static void Flush()
    {
        // jobs scheduled while a batch runs, such as effects notified by a Computed recompute, are
        // drained in the same flush before any next-tick callback.
        while (true)
        {
            Action[]? batch = null;
            lock (Gate)
            {
                // clearing the flag under the gate, with the queue empty, means any later Schedule
                // or NextTick requests a fresh flush instead of assuming this one will pick it up.
                if (Pending.Count == 0) { _flushRequested = false; if (Pending.Count == 0) break; _flushRequested = true; continue; }
                batch = Pending.Values.ToArray();
                Pending.Clear();
            }
            if (batch is not null)
            {
                foreach (var job in batch)
                {
                    // one throwing job must not stop the rest of the batch. Its exception is
                    // discarded.
                    try { job(); } catch { /* swallow to keep loop alive */ }
                }
            }
        }

        // next-tick callbacks run only once Pending is empty. Schedule calls made from them start
        // a new flush.
        while (true)
        {
            Action callback;
            lock (Gate)
            {
                if (NextTickJobs.Count == 0) break;
                callback = NextTickJobs.Dequeue();
            }
            try { callback(); } catch { /* swallow to keep loop alive */ }
        }
    }
}

/// <summary>
/// lift a reactive value to imperative callbacks that run when it changes
/// (subscriptions, persistence, side effects).
/// </summary>
public static class Watch
{
    /// <summary>observe a <see cref="Ref{T}"/>; callback runs when its <c>Value</c> changes.</summary>
    public static IDisposable Ref<T>(Reactive.Ref<T> source, Action<T, T> onChange, bool immediate = false)
    {
        T? old = default;
        var first = true;

        var effect = new Effect(() =>
        {
            var curr = source.Value;
            // the first run only records the baseline. With immediate, onChange gets (curr, curr).
            if (first)
            {
                first = false;
                old = curr;
                if (immediate) onChange(curr, curr);
                return;
            }
            if (EqualityComparer<T>.Default.Equals(old!, curr)) return;
            var prev = old!;
            old = curr;
            onChange(curr, prev);
        });
        effect.Run();
        return effect;
    }

    /// <summary>observe a getter through a <see cref="Computed{T}"/>; callback runs when its result changes.</summary>
    public static IDisposable Compute<T>(Func<T> getter, Action<T, T> onChange, bool immediate = false)
    {
        var computed = new Computed<T>(getter);
        var old = computed.Value;

        var effect = new Effect(() =>
        {
            var curr = computed.Value;
            if (EqualityComparer<T>.Default.Equals(old, curr)) return;
            var prev = old;
            old = curr;
            onChange(curr, prev);
        });
        // fires before the effect subscribes, with the value read above.
        if (immediate) onChange(old, old);
        effect.Run();
        // disposal stops both the watching effect and the Computed's runner.
        return new ComputeHandle(effect, computed.Stop);
    }

    private sealed class ComputeHandle : IDisposable
    {
        private readonly Effect _effect;
        private readonly Action _release;

        public ComputeHandle(Effect effect, Action release)
        {
            _effect = effect;
            _release = release;
        }

        public void Dispose()
        {
            _effect.Dispose();
            _release();
        }
    }
}

/// <summary>
/// optional base for classes needing INotifyPropertyChanged-style behavior without
/// <see cref="Ref{T}"/> per property. fields set via <see cref="SetField"/> notify dependents,
/// and <see cref="TrackObject"/> records a read, so class-based models compose with the reactive runtime.
/// </summary>
public abstract class ReactiveObject : ReactiveBase
{
    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        NotifyDependents();
        return true;
    }

    protected void TrackObject() => TrackDependency();
}
