/*
 * Keeps one process-wide, in-memory list of connection steps. Step appends a "running" entry.
 * Complete replaces the newest matching running entry with its final status and elapsed time.
 * Changed is raised after the lock is released, on the calling thread. BeginContext only sets
 * CurrentContext and does not touch the stored steps.
 */
namespace ZalraDex.Services.Diagnostics;

/// <summary>
/// 连接步骤诊断记录。
/// 通过 ReconnectDiagnosticsService.BeginContext() 设置上下文，
/// 各处调用 Step()/Complete() 记录步骤，界面通过 Changed 事件订阅刷新。
/// </summary>
public sealed record ReconnectStep(
    string Phase,
    string Status,
    string Message,
    string? Group = null,
    long TimestampMs = 0,
    double? ElapsedMs = null,
    string? Error = null);

public static class ReconnectDiagnosticsService
{
    /// <summary>
    /// Capped at 200 entries. Adding the 201st drops the oldest one.
    /// </summary>
    private static readonly List<ReconnectStep> Steps = [];
    private static readonly object Lock = new();

    public static event Action? Changed;

    public static string? CurrentContext { get; private set; }

    private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void BeginContext(string context)
    {
        CurrentContext = context;
    }

    public static void Step(string phase, string message, string? group = null)
    {
        lock (Lock)
        {
            Steps.Add(new ReconnectStep(phase, "running", message, group, NowMs));
            if (Steps.Count > 200)
                Steps.RemoveRange(0, Steps.Count - 200);
        }
        // Raised outside the lock, so handlers that call Snapshot do not run while the list is
        // locked.
        Changed?.Invoke();
    }

    public static void Complete(string phase, string status, string message,
        string? error = null, string? group = null)
    {
        lock (Lock)
        {
            // Searches from the newest entry back. A null group matches any group. If nothing
            // matches, no entry changes but Changed still fires.
            for (var i = Steps.Count - 1; i >= 0; i--)
            {
                var s = Steps[i];
                if (s.Phase != phase || s.Status != "running") continue;
                if (group != null && s.Group != group) continue;
                Steps[i] = s with
                {
                    Status = status,
                    Message = message,
                    Error = error,
                    ElapsedMs = NowMs - s.TimestampMs,
                };
                break;
            }
        }
        Changed?.Invoke();
    }

    public static List<ReconnectStep> Snapshot()
    {
        lock (Lock)
        {
            // Returns a copy, so callers can enumerate it while other threads add steps.
            return [.. Steps];
        }
    }

    public static void Clear()
    {
        lock (Lock)
        {
            Steps.Clear();
        }
        Changed?.Invoke();
    }
}
