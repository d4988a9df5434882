/*
 * Drives a wake-reconnect diagnostic panel: after Start subscribes to the diagnostics service and
 * edge runtime, HandleSteps reads new steps from the service log, keeping only listed phases
 * recorded while the context is "wake". Each kept step marks the panel active and restarts a
 * one-second stall watchdog. A "completed" step, or the edge reaching Running, starts a countdown
 * that animates DismissProgress to 100 and then resets. With no new step, the watchdog shows
 * manual retry after 15 s and retries automatically at 25 s. Background loops send state changes
 * back through the context captured in Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using static ZalraDex.App.Services;
using ZalraDex.Services.Diagnostics;

namespace ZalraDex.Stores;

/// <summary>重连诊断面板的状态。</summary>
public sealed record EdgeRestartState(
    bool WakeActive,
    IReadOnlyList<ReconnectStep> Steps,
    bool ShowManualRetry,
    int StalledSeconds,
    double DismissProgress,
    bool Retrying);

/// <summary>
/// 唤醒后的重连诊断：收集步骤、检测入群停滞、成功后缓慢收起。
/// </summary>
public sealed class EdgeRestartStore : Store<EdgeRestartState>
{
    /// <summary>
    /// Upper bound on kept steps; the oldest are dropped from the front.
    /// </summary>
    private const int MaxSteps = 200;
    private const int DismissDurationMs = 3200;
    /// <summary>
    /// With a 3200 ms duration this gives about 64 progress updates.
    /// </summary>
    private const int DismissIntervalMs = 50;
    private const int ManualRetryMs = 15000;
    private const int AutoRetryMs = 25000;

    private static readonly HashSet<string> ShowPhases = new HashSet<string>
    {
        "sleep_detected", "edge_stop", "wake_detected", "network_check", "edge_start", "group_rejoin", "completed", "failed"
    };

    /// <summary>
    /// Captured by Start; when null, handlers and posted updates run inline on the calling thread.
    /// </summary>
    private SynchronizationContext _ui;
    private int _started;
    /// <summary>
    /// Index into the service's step log of the next step not yet examined.
    /// </summary>
    private int _processed;
    private CancellationTokenSource _dismissCts;
    private CancellationTokenSource _stuckCts;
    /// <summary>
    /// TickCount64 of the last kept step; 0 means none yet, and the watchdog then does nothing.
    /// </summary>
    private long _lastStepTimestampMs;
    private readonly List<ReconnectStep> _steps = new List<ReconnectStep>();

    public EdgeRestartStore()
        : base(new EdgeRestartState(false, new List<ReconnectStep>(), false, 0, 0d, false)) { }

    public EdgeRestartState Current => State;

    public void Start()
    {
        // Only the first call subscribes; Start should run on the UI thread so the right context
        // is captured.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ui = SynchronizationContext.Current;
        ReconnectDiagnosticsService.Changed += OnServiceChanged;
        EdgeRuntime.StateChanged += OnEdgeStateChanged;
    }

    public void Dismiss()
    {
        StopDismiss();
        StopStuckCheck();
        _steps.Clear();
        // Marks every step already logged as seen, so they do not reappear on the next change.
        _processed = ReconnectDiagnosticsService.Snapshot().Count;
        Replace(new EdgeRestartState(false, _steps, false, 0, 0d, false));
    }

    public async Task RetryAsync()
    {
        StopDismiss();
        StopStuckCheck();
        _steps.Clear();
        _processed = ReconnectDiagnosticsService.Snapshot().Count;
        // Keeps WakeActive so the panel stays open while the restart runs.
        Replace(new EdgeRestartState(State.WakeActive, _steps, false, 0, 0d, true));
        try
        {
            await GroupConnection.RequestRestartAsync();
        }
        finally
        {
            // Clears Retrying even if the restart throws; the exception still reaches the awaiting
            // caller.
            Mutate(s => Replace(s with { Retrying = false }));
        }
    }

    private void OnServiceChanged()
    {
        var ui = _ui;
        if (ui == null)
        {
            HandleSteps();
            return;
        }
        ui.Post(_ => HandleSteps(), null);
    }

    private void HandleSteps()
    {
        var all = ReconnectDiagnosticsService.Snapshot();
        // An emptied log after steps were read means the service cleared it, so the panel closes.
        if (all.Count == 0 && _processed > 0)
        {
            Dismiss();
            return;
        }
        // A shorter but non-empty log is rescanned from the start; e.g. 10 read and 4 present
        // resets to 0 and reads all four.
        if (all.Count < _processed) _processed = 0;

        var changed = false;
        for (var i = _processed; i < all.Count; i++)
        {
            var step = all[i];
            // Advances past filtered steps too, so they are not re-checked on the next change.
            _processed = i + 1;
            if (ReconnectDiagnosticsService.CurrentContext != "wake" || !ShowPhases.Contains(step.Phase)) continue;

            _lastStepTimestampMs = Environment.TickCount64;
            Mutate(s => Replace(s with { WakeActive = true, ShowManualRetry = false, StalledSeconds = 0 }));
            StartStuckCheck();
            _steps.Add(step);
            // E.g. 201 kept steps drops the first one.
            if (_steps.Count > MaxSteps) _steps.RemoveRange(0, _steps.Count - MaxSteps);
            changed = true;
            // A later "completed" step restarts the countdown from zero.
            if (step.Phase == "completed") StartDismissCountdown();
        }
        if (changed) Publish();
    }

    private void OnEdgeStateChanged(EdgeRuntimeSnapshot snap)
    {
        var ui = _ui;
        if (ui == null)
        {
            HandleEdgeState(snap);
            return;
        }
        ui.Post(_ => HandleEdgeState(snap), null);
    }

    private void HandleEdgeState(EdgeRuntimeSnapshot snap)
    {
        if (snap.Status == EdgeStatus.Idle)
        {
            Dismiss();
            return;
        }
        // The _dismissCts check keeps a running countdown from restarting.
        if (snap.Status == EdgeStatus.Running && State.WakeActive && _steps.Count > 0 && _dismissCts == null)
            StartDismissCountdown();
    }

    /// <summary>重连成功后缓慢收起面板。</summary>
    private void StartDismissCountdown()
    {
        StopDismiss();
        Mutate(s => Replace(s with { WakeActive = true, DismissProgress = 0d }));
        _dismissCts = new CancellationTokenSource();
        var token = _dismissCts.Token;
        // Progress comes from real elapsed time, not the tick count, so delay drift does not skew
        // it; 1600 ms gives 50.
        var sw = Stopwatch.StartNew();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(DismissIntervalMs, token);
                    var progress = Math.Min(sw.ElapsedMilliseconds * 100d / DismissDurationMs, 100d);
                    if (token.IsCancellationRequested) return;
                    PostMutate(s => s with { DismissProgress = progress });
                    // The token is rechecked on the UI side, so a Dismiss or newer countdown
                    // posted earlier wins over this reset.
                    if (sw.ElapsedMilliseconds >= DismissDurationMs)
                    {
                        var ui = _ui;
                        if (ui == null) Reset();
                        else ui.Post(_ => { if (!token.IsCancellationRequested) Reset(); }, null);
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    /// <summary>检测入群停滞：先提示手动重试，超时后自动重试。</summary>
    private void StartStuckCheck()
    {
        StopStuckCheck();
        _stuckCts = new CancellationTokenSource();
        var token = _stuckCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(1000, token);
                    if (token.IsCancellationRequested) return;

                    var snap = EdgeRuntime.Snapshot();
                    // Running or Idle means the edge has settled, so no stall is counted.
                    var settled = snap.Status == EdgeStatus.Running || snap.Status == EdgeStatus.Idle;
                    if (!State.WakeActive || settled || _dismissCts != null || _lastStepTimestampMs <= 0) continue;

                    var elapsed = Environment.TickCount64 - _lastStepTimestampMs;
                    var seconds = (int)(elapsed / 1000);
                    // E.g. at 17 s the first hit shows the retry button with 17; later ticks only
                    // update StalledSeconds.
                    if (seconds >= ManualRetryMs / 1000 && !State.ShowManualRetry)
                        PostMutate(s => s with { ShowManualRetry = true, StalledSeconds = seconds });
                    else if (State.ShowManualRetry)
                        PostMutate(s => s with { StalledSeconds = seconds });

                    // RetryAsync is started through PostMutate so it runs on the UI context; the
                    // state itself is returned unchanged.
                    if (elapsed >= AutoRetryMs)
                    {
                        Log.Warn("[edgeRestart] 后台停滞超时，自动触发重试");
                        PostMutate(s =>
                        {
                            _ = RetryAsync();
                            return s;
                        });
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    /// <summary>
    /// Taking and nulling the field in one step cancels each source at most once; a null field is
    /// how other code tells no countdown is running.
    /// </summary>
    private void StopDismiss() =>
        Interlocked.Exchange(ref _dismissCts, null)?.Cancel();

    private void StopStuckCheck() =>
        Interlocked.Exchange(ref _stuckCts, null)?.Cancel();

    private void Reset()
    {
        StopDismiss();
        StopStuckCheck();
        _steps.Clear();
        _processed = ReconnectDiagnosticsService.Snapshot().Count;
        Replace(new EdgeRestartState(false, _steps, false, 0, 0d, false));
    }

    /// <summary>
    /// Builds a new record carrying the shared _steps list.
    /// </summary>
    private void Publish() => Replace(State with { Steps = _steps });

    /// <summary>
    /// Applies the update on the captured context, or inline when there is none.
    /// </summary>
    private void PostMutate(Func<EdgeRestartState, EdgeRestartState> update)
    {
        var ui = _ui;
        if (ui == null)
        {
            Mutate(s => Replace(update(s)));
            return;
        }
        ui.Post(_ => Mutate(s => Replace(update(s))), null);
    }
}
