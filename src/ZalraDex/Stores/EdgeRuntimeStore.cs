namespace ZalraDex.Stores;

/// <summary>The edge's run state: a status machine that moves only where <see cref="EdgeStatusExtensions"/> allows.</summary>
public sealed class EdgeRuntimeStore
{
    private readonly object _gate = new();
    private EdgeRuntimeSnapshot _snapshot = new() { Status = EdgeStatus.Idle, NodeId = "", Phase = "idle", LastError = "" };

    public event Action<EdgeRuntimeSnapshot>? StateChanged;

    public EdgeRuntimeSnapshot Snapshot()
    {
        lock (_gate) return _snapshot;
    }

    public void MarkIdle() =>
        Move(_ => true, s => s with { Status = EdgeStatus.Idle, Phase = "idle", LastError = "", BackoffAttempt = 0 });

    public void MarkStarting() =>
        Move(s => s.CanStart(), s => s with { Status = EdgeStatus.Starting, Phase = "starting" });

    public void MarkRunning(string id) =>
        Move(s => s.CanMarkRunning(), s => s with { Status = EdgeStatus.Running, NodeId = id, Phase = "running", LastError = "", BackoffAttempt = 0 });

    public void MarkError(string error, string phase) =>
        Move(s => s.CanFail(), s => s with { Status = EdgeStatus.Error, Phase = phase, LastError = error });

    private void Move(Func<EdgeStatus, bool> allowed, Func<EdgeRuntimeSnapshot, EdgeRuntimeSnapshot> next)
    {
        EdgeRuntimeSnapshot snap;
        lock (_gate)
        {
            if (!allowed(_snapshot.Status)) return;
            snap = _snapshot = next(_snapshot);
        }
        StateChanged?.Invoke(snap);
    }
}
