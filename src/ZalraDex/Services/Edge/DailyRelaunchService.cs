/*
 * Restarts the app once a day at 03:05. Start captures the UI thread's dispatcher and arms a timer
 * that calls Tick every minute. Tick hands over to Run once the time has passed, provided neither
 * the start-up skip date nor the last-run file marks today. Run records the date, launches a new
 * instance, then exits the current one on the UI thread.
 */
using Microsoft.UI.Dispatching;

namespace ZalraDex.Services.Edge;

/// <summary>
/// 每日 03:05 自动重启应用：
/// 进程内定时器每分钟检查，到 03:05 经 <see cref="AppRelauncher"/> 拉起新实例后退出。
/// 重启前把日期写入 <see cref="AppPaths.Root"/>\daily_relaunch.last，同一日存在记录则不再重启；
/// 启动时已过 03:05 的当日也不再重启。
/// </summary>
public static class DailyRelaunchService
{
    private const int Hour = 3;
    private const int Minute = 5;

    private static readonly object Lock = new();
    private static Timer? _timer;
    private static DispatcherQueue? _dispatcher;

    /// <summary>当日已重启的记录文件。</summary>
    private static string LastRunFile => Path.Combine(AppPaths.Root, "daily_relaunch.last");

    /// <summary>
    /// 安装每日重启调度；必须在 UI 线程调用（捕获当前线程 DispatcherQueue，
    /// 到点在 UI 线程执行 <c>App.Services.Window.ExitApp</c>）。幂等。
    /// 启动时若已过 03:05，则当日跳过，次日起按时重启。
    /// </summary>
    public static void Start()
    {
        lock (Lock)
        {
            if (_timer != null) return;

            _dispatcher = DispatcherQueue.GetForCurrentThread();

            var now = DateTime.Now;
            // Example: if started at 02:00, _skipDate stays null and the first tick at or after
            // 03:05 restarts. If started at 10:00, today becomes the skip date, so the next
            // restart comes the following day at 03:05.
            var target = now.Date.AddHours(Hour).AddMinutes(Minute);
            // 启动时已过目标时刻：当日置 SkipDate，不再补跑。
            if (now >= target)
                _skipDate = now.Date;

            _timer = new Timer(_ =>
            {
                try { Tick(); }
                catch (Exception ex) { App.Services.Log.Error(ex, "[dailyRelaunch] tick 检查失败"); }
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1));

            App.Services.Log.Info($"[dailyRelaunch] 每日 {Hour:D2}:{Minute:D2} 重启调度已启动" +
                (_skipDate != null ? "（今日已过目标时刻，跳过补跑）" : ""));
        }
    }

    /// <summary>启动时已过目标时刻的日期：该日不再重启。</summary>
    private static DateTime? _skipDate;

    private static void Tick()
    {
        var now = DateTime.Now;
        var target = now.Date.AddHours(Hour).AddMinutes(Minute);
        if (now < target) return;              // 未到点
        if (_skipDate == now.Date) return;     // 启动时已过目标时刻的当日
        // Compared as yyyy-MM-dd text against the trimmed file contents; a missing or unreadable
        // file yields null and does not block the restart.
        if (ReadLastRun() == now.ToString("yyyy-MM-dd")) return;   // 当日已跑过
        Run("catchup");
    }

    private static void Run(string source)
    {
        // 先记录「今日已跑」再重启，避免拉起的新进程当日重复重启。
        WriteLastRun(DateTime.Now.ToString("yyyy-MM-dd"));
        App.Services.Log.Info($"[dailyRelaunch] 到达每日 {Hour:D2}:{Minute:D2}，执行应用重启（{source}）");
        // The date is already written at this point, so a relaunch that fails is not tried again
        // until the next day.
        if (!AppRelauncher.Relaunch()) return;  // 拉起失败：跳过本次，避免无新实例就退出
        Thread.Sleep(200);                       // 稍候再退出当前实例
        // 定时器在线程池 → 回 UI 线程退出；无 dispatcher 时直接退出。
        if (_dispatcher != null)
            _dispatcher.TryEnqueue(() => App.Services.Window.ExitApp());
        else
            App.Services.Window.ExitApp();
    }

    private static string? ReadLastRun()
    {
        try { return File.Exists(LastRunFile) ? File.ReadAllText(LastRunFile).Trim() : null; }
        catch { return null; }
    }

    private static void WriteLastRun(string date)
    {
        try { File.WriteAllText(LastRunFile, date); }
        catch (Exception ex) { App.Services.Log.Warn($"[dailyRelaunch] 写入 lastRun 失败: {ex.Message}"); }
    }
}
