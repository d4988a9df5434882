/*
 * Watches whether edge.exe is running by polling every 15 seconds and records each change in a
 * capped, newest-first event list that callers read through Events and Changed. A change from
 * running to stopped is treated as a crash. Unless the user asked for the stop, a crash requests a
 * restart through GroupConnection, and three quick crashes in a row pause automatic restarts.
 * While edge runs, each poll also probes its management port and logs only changes between
 * responsive and unresponsive. StopListening ends the loop after its current wait.
 */
using static ZalraDex.App.Services;
using ZalraDex.Services.Edge;

// 监听 edge.exe 进程：启动/崩溃事件 + 崩溃后自动重启 + 无响应判定。
namespace ZalraDex.Services.Diagnostics;

public sealed record EdgeMonitorEvent(string Type, string Message, DateTime Time);

public sealed class EdgeMonitorService
{
    private readonly object _lock = new();
    private readonly List<EdgeMonitorEvent> _events = new();
    private int _shortSessionStreak;
    /// <summary>
    /// These flags are volatile because callers write them and the polling loop reads them on a
    /// pool thread.
    /// </summary>
    private volatile bool _listening;
    private volatile bool _userStopRequested;
    private bool _mgmDown;
    /// <summary>
    /// This stays null until the first poll, so the state seen at start-up is recorded without
    /// raising a start or crash event.
    /// </summary>
    private bool? _lastRunning;
    private DateTime _lastStartUtc = DateTime.UtcNow;

    public event Action? Changed;

    public bool IsListening => _listening;

    public List<EdgeMonitorEvent> Events
    {
        // Returns a copy taken under the lock, so callers can enumerate it while polling adds
        // events.
        get { lock (_lock) return _events.ToList(); }
    }

    public void StartListening()
    {
        if (_listening) return;
        _listening = true;
        _userStopRequested = false;
        _lastRunning = null;
        _lastStartUtc = DateTime.UtcNow;
        _ = Task.Run(PollLoopAsync);
        AddEvent("monitor_started", "Edge 监听已开启");
        EventLog.Log("edge", "Edge 进程监听已开启");
    }

    public void StopListening()
    {
        if (!_listening) return;
        _listening = false;
        _userStopRequested = true;
        AddEvent("monitor_stopped", "Edge 监听已关闭");
        EventLog.Log("edge", "Edge 进程监听已关闭");
    }

    /// <summary>
    /// Marks the next observed exit as a user stop, which is logged but not restarted;
    /// PollOnceAsync clears the flag when edge is next seen starting.
    /// </summary>
    public void SetUserStopFlag() => _userStopRequested = true;
    public void ClearUserStopFlag()
    {
        _userStopRequested = false;
        // This also resets the quick-crash count, and that is the only way to lift the restart
        // pause once the count reaches three.
        _shortSessionStreak = 0;
    }

    public void Clear()
    {
        lock (_lock) _events.Clear();
        Changed?.Invoke();
    }

    public void SimulateCrashEvent()
    {
        AddEvent("edge_process_crashed", "（手动测试）模拟 Edge 崩溃事件");
        EventLog.Log("edge", "手动测试：模拟 Edge 崩溃事件");
    }

    public async Task<(bool Ok, string Detail)> CheckNowAsync()
    {
        var r = await DiagnosticsService.CheckAsync("edgeProcess");
        return (r.Status == "ok", r.Detail);
    }

    private async Task PollLoopAsync()
    {
        while (_listening)
        {
            try
            {
                await PollOnceAsync();
            }
            catch (Exception ex)
            {
                try { App.Services.Log.Warn("[edge-monitor] 轮询异常: " + ex.Message); } catch { }
            }
            await Task.Delay(15000);
        }
    }

    private async Task PollOnceAsync()
    {
        var running = EdgeProcessManager.IsEdgeRunning();
        var was = _lastRunning;
        _lastRunning = running;

        // Changes are judged only between two polls, so an exit and restart within one 15 s
        // interval goes unseen.
        if (was == true && !running)
        {
            _mgmDown = false;
            OnCrash();
        }
        else if (running && was == false)
        {
            _userStopRequested = false;
            _lastStartUtc = DateTime.UtcNow;
            AddEvent("edge_process_started", "Edge 进程已启动");
            EventLog.Log("edge", "检测到 Edge 进程启动");
        }

        if (running)
        {
            // Unresponsive and recovered events fire only when _mgmDown flips, so a port that
            // stays down is logged once.
            var mgmUp = JsonUdp.ProbeMgmtPort(JsonUdp.EdgeMgmtPort, TimeSpan.FromMilliseconds(800));
            if (!mgmUp && !_mgmDown)
            {
                _mgmDown = true;
                AddEvent("edge_mgmt_unresponsive", "Edge 管理口无响应");
                EventLog.Log("edge", "Edge 管理口无响应");
            }
            else if (mgmUp && _mgmDown)
            {
                _mgmDown = false;
                AddEvent("edge_mgmt_recovered", "Edge 管理口恢复响应");
            }
        }
        else
        {
            _mgmDown = false;
        }

        await Task.CompletedTask;
    }

    private void OnCrash()
    {
        // The window is 5 s plus one poll interval, 20 s in total. A crash first seen 12 s after
        // the recorded start raises the streak; one seen 30 s after resets it to 0.
        if (DateTime.UtcNow - _lastStartUtc < TimeSpan.FromSeconds(5) + TimeSpan.FromMilliseconds(15000))
            _shortSessionStreak++;
        else
            _shortSessionStreak = 0;

        // On the third quick crash no crash event is added and no restart is requested. The streak
        // stays at 3 or more until ClearUserStopFlag resets it, so later crashes take this path
        // too.
        if (_shortSessionStreak >= 3)
        {
            AddEvent("edge_rapid_crash_limit", "Edge 连续 3 次启动后不足 5 秒即退出，暂停自动重启");
            EventLog.Log("edge", "Edge 连续快速崩溃 3 次，暂停自动重启");
            NotifyCrashLoopOverlay();
            return;
        }

        AddEvent("edge_process_crashed", _userStopRequested ? "Edge 进程已退出（用户主动停止）" : "Edge 进程异常退出");
        EventLog.Log("edge", "检测到 Edge 进程崩溃");

        if (_userStopRequested) return;

        _ = Task.Run(async () =>
        {
            try
            {
                ReconnectDiagnosticsService.BeginContext("monitor");
                await GroupConnection.RequestRestartAsync();
            }
            catch (Exception ex)
            {
                try { App.Services.Log.Error(ex, "[edge-monitor] 自动重启失败"); } catch { }
            }
        });
    }

    private void NotifyCrashLoopOverlay()
    {
        try
        {
            ReconnectDiagnosticsService.BeginContext("crash");
            ReconnectDiagnosticsService.Step("failed", "Edge 反复崩溃，已暂停自动重启");
            ReconnectDiagnosticsService.Complete("failed", "failed", "Edge 反复崩溃，已暂停自动重启");
        }
        catch (Exception ex)
        {
            try { App.Services.Log.Warn("[edge-monitor] 熔断蒙层通知失败: " + ex.Message); } catch { }
        }
    }

    private void AddEvent(string type, string message)
    {
        lock (_lock)
        {
            _events.Insert(0, new EdgeMonitorEvent(type, message, DateTime.Now));
            // At most 50 events are kept, dropping the oldest from the end; Changed is raised
            // outside the lock.
            if (_events.Count > 50) _events.RemoveAt(_events.Count - 1);
        }
        Changed?.Invoke();
    }
}
