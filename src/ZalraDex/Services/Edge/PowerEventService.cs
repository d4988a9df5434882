using ZalraDex.Services.Diagnostics;

namespace ZalraDex.Services.Edge;

/// <summary>
/// Sleep/wake of the machine, seen as a jump of the wall clock between two ticks of a timer (a timer does not run
/// while the machine sleeps). For a short grace window after a wake the network adapter may still be down.
/// </summary>
public static class PowerEventService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SleepGap = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);
    private static DateTime _lastTick = DateTime.UtcNow;
    private static DateTime _wokeAt = DateTime.MinValue;
    private static Timer? _timer;

    /// <summary>True for a short while after the machine woke from sleep.</summary>
    public static bool IsWakeGrace => DateTime.UtcNow - _wokeAt < Grace;

    /// <summary>Starts watching (once).</summary>
    public static void Start()
    {
        if (_timer is not null) return;
        _lastTick = DateTime.UtcNow;
        _timer = new Timer(_ => OnTick(DateTime.UtcNow), null, Tick, Tick);
    }

    internal static void OnTick(DateTime now)
    {
        var woke = now - _lastTick > Tick + SleepGap;
        _lastTick = now;
        if (!woke) return;
        _wokeAt = now;
        if (!App.Services.Session.IsLoggedIn()) return;
        ReconnectDiagnosticsService.BeginContext("wake");
        ReconnectDiagnosticsService.Step("wake_detected", "系统已唤醒");
        ReconnectDiagnosticsService.Complete("wake_detected", "ok", "系统已唤醒");
        _ = App.Services.GroupConnection.RequestRestartAsync();
    }
}
