/*
 * Starts a background loop once. Every 60 seconds the loop compares the process working set with a
 * fixed 1200 MB limit. When the set is over the limit, it forces two blocking, compacting full
 * collections around a finalizer wait, then logs the sizes before and after.
 */
using static ZalraDex.App.Services;

namespace ZalraDex.Services.Diagnostics;

public sealed class MemoryMonitorService
{
    private const long AbsLimitBytes = 1_258_291_200L; // 1200 MB
    private const int PollIntervalMs = 60_000;

    private int _started;

    public void Start()
    {
        // The interlocked exchange makes repeated Start calls launch only one loop.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = Task.Run(LoopAsync);
        Log.Info("[memory] 内存监控已启动（60s 轮询，阈值 1200MB）");
    }

    private static async Task LoopAsync()
    {
        while (true)
        {
            await Task.Delay(PollIntervalMs);
            try { CheckOnce(); }
            catch (Exception ex)
            {
                try { Log.Warn("[memory] 轮询异常: " + ex.Message); } catch { }
            }
        }
    }

    private static void CheckOnce()
    {
        var ws = Environment.WorkingSet;
        if (ws <= AbsLimitBytes) return;

        Log.Warn($"[memory] 工作集 {ToMb(ws)}MB 超过阈值，执行 GC 自愈");
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

        var after = Environment.WorkingSet;
        Log.Info($"[memory] GC 自愈完成：{ToMb(ws)}MB → {ToMb(after)}MB");
        EventLog.Log("error", $"内存超限自愈：{ToMb(ws)}MB → {ToMb(after)}MB");
    }

    /// <summary>
    /// Integer division truncates, so 1,300,000,000 bytes prints as 1239.
    /// </summary>
    private static long ToMb(long bytes) => bytes / (1024 * 1024);
}
