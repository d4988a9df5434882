/*
 * Base for shared state stores. Subclasses change state through Replace or Mutate, which bump
 * Version and notify every callback subscribed at that moment. Access to the subscriber set is
 * guarded by a lock, while the callbacks are handed to Scheduler.Schedule as one batch.
 */
using ZalraDex.Reactive;

namespace ZalraDex.Stores;

/// <summary>
/// 全应用共享的非 UI 状态容器。
/// 持久化由各 Store 内部负责。
/// </summary>
public abstract class Store<TState> : IDisposable where TState : class
{
    private readonly object _gate = new();
    /// <summary>
    /// As a HashSet, subscribing the same delegate twice registers it once, and either handle's
    /// Dispose removes it.
    /// </summary>
    private readonly HashSet<Action> _subscribers = new();

    protected Store(TState initialState)
    {
        State = initialState;
    }

    /// <summary>当前状态快照（通知前已是新值）。</summary>
    public TState State { get; private set; }

    /// <summary>修改序号，单调递增。初始值 0，每次状态变更 +1。</summary>
    public int Version { get; private set; }

    /// <summary>订阅状态变更，返回 Dispose 即退订的句柄。回调经 Scheduler 调度。</summary>
    public IDisposable Subscribe(Action onChanged)
    {
        lock (_gate)
            _subscribers.Add(onChanged);
        return new Subscription(this, onChanged);
    }

    protected void Replace(TState newState)
    {
        State = newState;
        NotifyChanged();
    }

    protected void Mutate(Action<TState> mutate)
    {
        mutate(State);
        NotifyChanged();
    }

    protected void NotifyChanged()
    {
        Action[] snapshot;
        Version++;
        // The set is copied under the lock, so subscribing or unsubscribing while callbacks run
        // does not affect this round.
        lock (_gate)
            snapshot = _subscribers.ToArray();

        Scheduler.Schedule(this, () =>
        {
            foreach (var fn in snapshot)
                fn();
        });
    }

    public virtual void Dispose()
    {
        lock (_gate)
            _subscribers.Clear();
    }

    private sealed class Subscription : IDisposable
    {
        private readonly Store<TState> _store;
        private readonly Action _callback;
        private int _disposed;

        public Subscription(Store<TState> store, Action callback)
        {
            _store = store;
            _callback = callback;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call removes the callback.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            lock (_store._gate)
                _store._subscribers.Remove(_callback);
        }
    }
}
