/*
 * Rewrites edge.conf from the saved node settings, QUIC mode and log level, replaces any running
 * edge with a new process, and waits until the new edge's management port answers. The event
 * listener is dropped before the old edge is killed. It is subscribed again only once the new edge
 * is reachable, so it never listens to an edge that is going away.
 */
using System.Diagnostics;

namespace ZalraDex.Services.Edge;

/// <summary>Writes edge.conf for this node and (re)starts the edge on it; throws when the edge does not come up.</summary>
public static class EdgeLauncher
{
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(10);

    public static void StartEdge(string nodeName)
    {
        var cfg = DnetConfigStore.Load();
        N2nConfig.WriteConfigAtomic(N2nConfig.ConfigPath, N2nConfig.BuildConfigContent(
            nodeName, cfg.Ip, cfg.PrivKey, EdgeQuic.ConfLines(EdgeQuic.Saved), EdgeLog.Saved));

        var exe = EdgeProcessManager.EdgeExePath;
        if (!File.Exists(exe)) throw new FileNotFoundException("Error: edge not exist: " + exe, exe);

        UdpEventService.Reset();
        EdgeProcessManager.ForceKillAllEdgeProcesses();
        // The wait's result is ignored: if old processes are still alive after 3 seconds, the new
        // edge is started anyway.
        EdgeProcessManager.WaitEdgeProcessesGone(TimeSpan.FromSeconds(3));

        using var proc = Process.Start(new ProcessStartInfo(exe)
        {
            ArgumentList = { N2nConfig.ConfigPath },
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        }) ?? throw new InvalidOperationException("edge 进程启动失败");
        Log.Info($"[edge] 已启动 pid={proc.Id} -I={nodeName}");

        // Probes every 300 ms for up to 10 s. If the process exits early, the error carries its
        // exit code at once instead of waiting for the timeout.
        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (!JsonUdp.ProbeMgmtPort(GroupRpc.Port))
        {
            if (proc.HasExited) throw new InvalidOperationException($"edge 启动后即退出（退出码 {proc.ExitCode}）");
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("edge 管理端口无响应");
            Thread.Sleep(300);
        }
        UdpEventService.EnsureDebugSubscription();
    }
}
