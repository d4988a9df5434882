/*
 * Every 15 seconds, while the user is logged in and edge is running by both runtime state and
 * process, probes edge's management port and switches the network-quality display between weak and
 * online. The failure count and weak state live in the loop and reach OnProbe by ref.
 */
using static ZalraDex.App.Services;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;

namespace ZalraDex.Services.Diagnostics;

public sealed class NetworkQualityWatcher
{
    private const int PollIntervalMs = 15_000;
    private const int ProbeTimeoutMs = 800;
    private const int WeakThreshold = 2;
    private const int DisplayThreshold = 3;

    private int _started;

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        // The caller's context is captured so display updates are posted back to the thread that
        // called Start; with no context they run on the pool thread.
        var ui = SynchronizationContext.Current;
        _ = Task.Run(() => LoopAsync(ui));
    }

    private static async Task LoopAsync(SynchronizationContext? ui)
    {
        var probeFails = 0;
        var weak = false;
        while (true)
        {
            await Task.Delay(PollIntervalMs);
            try
            {
                if (!Session.IsLoggedIn()
                    || EdgeRuntime.Snapshot().Status != EdgeStatus.Running
                    || !EdgeProcessManager.IsEdgeRunning())
                {
                    continue;
                }

                OnProbe(ui, JsonUdp.ProbeMgmtPort(JsonUdp.EdgeMgmtPort, TimeSpan.FromMilliseconds(ProbeTimeoutMs)), ref probeFails, ref weak);
            }
            catch
            {
            }
        }
    }

    internal static void OnProbe(SynchronizationContext? ui, bool ok, ref int probeFails, ref bool weak)
    {
        if (ok)
        {
            probeFails = 0;
            if (weak)
            {
                weak = false;
                Post(ui, () => NetworkQuality.ShowOnline(null));
            }
        }
        else
        {
            // The count is capped at 99. A single failure shows nothing; from the second failure
            // on, ShowWeak is posted with the current count and 3, so two failures post count 2. A
            // success resets the count and posts ShowOnline only if weak had been shown.
            probeFails = Math.Min(probeFails + 1, 99);
            // The count is copied because ref parameters cannot be captured by the lambda.
            var local = probeFails;
            if (!weak && local < WeakThreshold) return;
            weak = true;
            Post(ui, () => NetworkQuality.ShowWeak(null, local, DisplayThreshold));
        }
    }

    private static void Post(SynchronizationContext? ui, Action action)
    {
        if (ui == null)
        {
            action();
            return;
        }
        ui.Post(_ => action(), null);
    }
}
