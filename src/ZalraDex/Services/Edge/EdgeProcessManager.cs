/*
 * Finds engine processes by name only, so it sees any process called edge, not just ones this
 * program started. It kills them with their child trees and polls until none are left.
 */
using System.Diagnostics;

namespace ZalraDex.Services.Edge;

/// <summary>The engine process: Engine/edge.exe beside the program, seen and stopped by its process name.</summary>
public static class EdgeProcessManager
{
    private const string ProcessName = "edge";

    public static string EdgeExePath => Path.Combine(AppContext.BaseDirectory, "Engine", "edge.exe");

    public static bool IsEdgeRunning()
    {
        var procs = Process.GetProcessesByName(ProcessName);
        // Only the count is needed, so each handle is released at once.
        foreach (var p in procs) p.Dispose();
        return procs.Length > 0;
    }

    public static void ForceKillAllEdgeProcesses()
    {
        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            using (p)
            {
                // A failed kill is logged, and the loop goes on to the next process.
                try { p.Kill(entireProcessTree: true); }
                catch (Exception ex) { Log.Warn($"[edge] 结束进程 {p.Id} 失败: {ex.Message}"); }
            }
        }
    }

    public static bool WaitEdgeProcessesGone(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (IsEdgeRunning())
        {
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(100);
        }
        return true;
    }
}
