/*
 * Turns reconnect diagnostic events and edge runtime status changes into state for a recovery
 * overlay: the listed steps, whether recovery is stable, a pipeline indicator and an auto-dismiss
 * progress value. Start subscribes once to both event sources and captures the current
 * SynchronizationContext; the handlers then Post their work onto it, or run inline when none was
 * captured. HandleSteps reads the diagnostics snapshot from _processed onward, so each event is
 * handled once. Dismiss, RetryAsync and Reset move _processed to the current snapshot length, so
 * older events are never listed again. A completed recovery with a running edge starts a
 * background countdown that raises DismissProgress to 100 and then resets the state.
 */
using System.Diagnostics;
using ZalraDex.Services.Diagnostics;

namespace ZalraDex.Stores;

/// <summary>
/// DismissProgress is a percentage from 0 to 100 written by the countdown, and Retrying is true
/// only while RetryAsync awaits the restart.
/// </summary>
public sealed record NetworkRecoveryState(
    bool OverlayActive,
    bool RecoveryStable,
    IReadOnlyList<ReconnectStep> Steps,
    double DismissProgress,
    bool Retrying,
    bool PipelineActive = false
);

public sealed class NetworkRecoveryStore : Store<NetworkRecoveryState>
{
    /// <summary>
    /// Once the list passes this cap, the oldest steps are removed from the front, so only the
    /// newest 200 are kept.
    /// </summary>
    private const int MaxSteps = 200;
    /// <summary>
    /// With 50 ms ticks, a 2200 ms countdown gives about 44 progress updates before Reset runs.
    /// </summary>
    private const int DismissDurationMs = 2200;
    private const int DismissIntervalMs = 50;
    /// <summary>
    /// The same list instance is handed to the state by Dismiss, RetryAsync and Reset, so later
    /// additions show through that state after Publish.
    /// </summary>
    private readonly List<ReconnectStep> _steps = [];
    private SynchronizationContext? _ui;
    /// <summary>
    /// Holds 0 or 1 and is used with Interlocked so that only the first Start call subscribes the
    /// handlers.
    /// </summary>
    private int _started;
    /// <summary>
    /// Index of the first diagnostics snapshot item not yet handled.
    /// </summary>
    private int _processed;
    /// <summary>
    /// Non-null only while a countdown is running; HandleEdgeState checks it so that a running
    /// countdown is not restarted.
    /// </summary>
    private CancellationTokenSource? _dismissCts;

    public NetworkRecoveryStore()
        : base(new NetworkRecoveryState(false, false, new List<ReconnectStep>(), 0, false, false))
    {
    }

    public NetworkRecoveryState Current => State;

    public void Start()
    {
        // A second or concurrent call sees 1 and returns, so the handlers are never attached
        // twice.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // Null when Start runs on a thread without a context; in that case every handler runs on
        // the thread that raised the event.
        _ui = SynchronizationContext.Current;
        ReconnectDiagnosticsService.Changed += OnServiceChanged;
        App.Services.EdgeRuntime.StateChanged += OnEdgeStateChanged;
    }

    public void Dismiss()
    {
        StopDismiss();
        _steps.Clear();
        // All events already in the snapshot count as seen, so the next Changed lists only newer
        // ones.
        _processed = ReconnectDiagnosticsService.Snapshot().Count;
        Replace(new NetworkRecoveryState(false, false, _steps, 0, false, false));
    }

    public async Task RetryAsync()
    {
        StopDismiss();
        _steps.Clear();
        _processed = ReconnectDiagnosticsService.Snapshot().Count;
        Replace(new NetworkRecoveryState(false, false, _steps, 0, true, false));

        // The "manual" context is set before the restart, so the events it raises pass the
        // autoOverlayTrigger check in HandleSteps and can open the overlay.
        App.Services.EdgeMonitor.ClearUserStopFlag();
        ReconnectDiagnosticsService.BeginContext("manual");
        try
        {
            await App.Services.GroupConnection.RequestRestartAsync();
        }
        finally
        {
            // Retrying is cleared even when the restart throws; the exception still propagates to
            // the caller.
            Mutate(s => Replace(s with { Retrying = false }));
        }
    }

    private void OnServiceChanged()
    {
        var ctx = _ui;
        if (ctx is null)
        {
            HandleSteps();
            return;
        }

        // The queued call reads the latest snapshot when it runs, so a later post may find nothing
        // new and change nothing.
        ctx.Post(_ => HandleSteps(), null);
    }

    private void HandleSteps()
    {
        var items = ReconnectDiagnosticsService.Snapshot();
        var context = ReconnectDiagnosticsService.CurrentContext;
        // The context is read once per pass and applies to every item in the batch.
        var isSleepWake = context == "wake";
        var autoOverlayTrigger = context is "network" or "manual" or "crash";
        // A snapshot that is emptied after events were handled counts as cleared, so the overlay
        // is dismissed.
        if (items.Count == 0 && _processed > 0)
        {
            Dismiss();
            return;
        }

        // A snapshot shorter than the handled count means it was replaced, for example 3 items
        // after 10 were handled, so it is read again from index 0.
        if (items.Count < _processed)
        {
            _processed = 0;
        }

        var changed = false;
        for (var i = _processed; i < items.Count; i++)
        {
            var item = items[i];
            // The index advances before any continue, so filtered events are not visited again.
            _processed = i + 1;

            // The indicator is updated before the filters below, so sleep/wake events and unlisted
            // phases still switch it.
            if (item.Phase == "completed" || item.Status == "failed")
            {
                // Terminal event — pipeline truly finished — drop the indicator.
                SetPipelineActive(false);
            }
            else if (item.Phase is "wake_detected"
                     or "edge_check"
                     or "edge_restart"
                     or "edge_start"
                     or "group_rejoin")
            {
                // Recovery work has now actually started — light the indicator up.
                SetPipelineActive(true);
            }

            // Raw power events and edge stops are not listed as steps.
            if (item.Phase is "sleep_detected" or "wake_detected" or "edge_stop")
            {
                continue;
            }

            // Sleep/wake recovery stays silent: no steps are listed and the overlay stays closed.
            if (isSleepWake)
            {
                continue;
            }

            _steps.Add(item);
            // For example, 201 steps give RemoveRange(0, 1), which drops the oldest step.
            if (_steps.Count > MaxSteps)
            {
                _steps.RemoveRange(0, _steps.Count - MaxSteps);
            }
            changed = true;

            // Open the overlay only for network, manual or crash recovery contexts.
            if (autoOverlayTrigger
                && (item.Phase is "edge_check" or "edge_restart" or "group_rejoin"
                    || item.Status == "failed"))
            {
                OpenOverlay();
            }

            // A failure, or an edge check that is still running, marks recovery as unstable, which
            // blocks HandleEdgeState from starting the dismiss countdown.
            if (item.Status == "failed" || (item.Phase == "edge_check" && item.Status == "running"))
            {
                Mutate(s => Replace(s with { RecoveryStable = false }));
            }

            // The pattern binds to Status, so this means Phase is "completed" and Status is "ok"
            // or "skipped".
            if (item.Phase == "completed" && item.Status is "ok" or "skipped")
            {
                Mutate(s => Replace(s with { RecoveryStable = true }));
                // If the edge is not yet running, HandleEdgeState can start the countdown later,
                // when the edge reports Running.
                if (IsEdgeRunning())
                {
                    StartDismissCountdown();
                }
            }
        }

        // Stable and pipeline changes were already applied through Mutate; this notification
        // covers only newly appended steps.
        if (changed)
        {
            Publish();
        }
    }

    private void OnEdgeStateChanged(EdgeRuntimeSnapshot snap)
    {
        var ctx = _ui;
        if (ctx is null)
        {
            HandleEdgeState(snap);
            return;
        }

        ctx.Post(_ => HandleEdgeState(snap), null);
    }

    private void HandleEdgeState(EdgeRuntimeSnapshot snap)
    {
        // The countdown is started only for a running edge, an open and stable overlay, and no
        // countdown already in progress.
        if (snap.Status != EdgeStatus.Running || !State.OverlayActive || !State.RecoveryStable || _dismissCts is not null)
        {
            return;
        }

        // Any failed step keeps the overlay open until the user dismisses it or retries.
        var hasFailed = _steps.Any(s => s.Status == "failed");
        if (!hasFailed)
        {
            StartDismissCountdown();
        }
    }

    private void OpenOverlay()
    {
        // A new step during a countdown cancels it and shows the overlay again with progress back
        // at 0.
        StopDismiss();
        Mutate(s => Replace(s with { OverlayActive = true, DismissProgress = 0 }));
    }

    private void SetPipelineActive(bool active)
    {
        // Equal values return early, so repeated events with the same phase do not trigger a state
        // change.
        if (State.PipelineActive == active)
        {
            return;
        }
        Mutate(s => Replace(s with { PipelineActive = active }));
    }

    private void StartDismissCountdown()
    {
        StopDismiss();
        // The overlay is also set active here, so a completed recovery can show the overlay for
        // the countdown even if no earlier step opened it.
        Mutate(s => Replace(s with { OverlayActive = true, DismissProgress = 0 }));

        _dismissCts = new CancellationTokenSource();
        var token = _dismissCts.Token;
        var sw = Stopwatch.StartNew();

        // The token is passed to Task.Run as well, so a countdown cancelled before the task starts
        // never runs.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(DismissIntervalMs, token);
                    // Progress comes from elapsed time, not from tick counts: at 1100 ms it is
                    // 1100 * 100 / 2200 = 50, and it is capped at 100.
                    var progress = Math.Min(sw.ElapsedMilliseconds * 100.0 / DismissDurationMs, 100.0);
                    // Cancellation may arrive during the computation, so it is checked again
                    // before posting.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    PostMutate(s => s with { DismissProgress = progress });
                    if (sw.ElapsedMilliseconds >= DismissDurationMs)
                    {
                        if (_ui is { } ctx)
                        {
                            // The token is checked again on the UI thread, so a countdown
                            // cancelled after this post does not wipe a newer overlay.
                            ctx.Post(_ => { if (!token.IsCancellationRequested) Reset(); }, null);
                        }
                        else
                        {
                            Reset();
                        }
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    private void StopDismiss()
    {
        // Exchange hands the source to a single caller, so concurrent calls cancel it at most
        // once.
        if (Interlocked.Exchange(ref _dismissCts, null) is { } cts)
        {
            cts.Cancel();
        }
    }

    private void Reset()
    {
        StopDismiss();
        _steps.Clear();
        // This has the same effect as Dismiss: current events are marked as seen and the state
        // goes back to closed.
        _processed = ReconnectDiagnosticsService.Snapshot().Count;
        Replace(new NetworkRecoveryState(false, false, _steps, 0, false, false));
    }

    private void Publish()
    {
        Mutate(_ => { });
    }

    private void PostMutate(Func<NetworkRecoveryState, NetworkRecoveryState> update)
    {
        var ctx = _ui;
        if (ctx is null)
        {
            Mutate(s => Replace(update(s)));
            return;
        }

        ctx.Post(_ => Mutate(s => Replace(update(s))), null);
    }

    private static bool IsEdgeRunning()
    {
        // The edge counts as running only when both the runtime snapshot and the process manager
        // agree.
        return App.Services.EdgeRuntime.Snapshot().Status == EdgeStatus.Running
               && Services.Edge.EdgeProcessManager.IsEdgeRunning();
    }
}
