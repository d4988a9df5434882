/*
 * Keeps a bounded in-memory tail of connection log lines, appends each line to a per-day file and
 * raises LineAppended for live viewers. Log prefixes a millisecond timestamp.
 */
using System.Collections.Concurrent;

namespace ZalraDex.Services.Diagnostics;

/// <summary>
/// 连接链路实时日志缓冲。内存保留最近 MaxLines 行，同时追加写入日志目录的 connect-yyyyMMdd.log；
/// 新增行通过事件推送给已打开的诊断页。
/// </summary>
public static class ConnectionTrace
{
    private const int MaxLines = 1000;
    private static readonly ConcurrentQueue<string> Buffer = new();
    private static readonly object FileLock = new();

    public static string Dir { get; } = ResolveDir();
    public static string CurrentFile => Path.Combine(Dir, $"connect-{DateTime.Now:yyyyMMdd}.log");

    public static event Action<string>? LineAppended;

    private static string ResolveDir()
    {
        // 开发阶段优先仓库 log 目录；打包后无该目录则回退 LocalAppData
        var devDir = @"D:\web\brivivio-csharp\log";
        if (Directory.Exists(devDir)) return devDir;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivivioNew", "log");
    }

    public static void Log(string message)
        => LogRaw($"{DateTime.Now:HH:mm:ss.fff} {message}");

    public static void LogRaw(string rawLine)
    {
        Buffer.Enqueue(rawLine);
        // Trimming after the enqueue keeps about MaxLines. Concurrent writers may briefly
        // overshoot.
        while (Buffer.Count > MaxLines)
            Buffer.TryDequeue(out _);
        try
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(Dir);
                // The file name is recomputed on each write from the local date, so output rolls
                // to a new file each day. Write errors are ignored and the event still fires.
                File.AppendAllText(CurrentFile, rawLine + Environment.NewLine);
            }
        }
        catch { }
        LineAppended?.Invoke(rawLine);
    }

    public static string[] Snapshot(int count = 400)
    {
        var arr = Buffer.ToArray();
        // E.g. with 1000 buffered lines and count 400, this returns the newest 400 (indices 600 to
        // 999).
        return arr.Length > count ? arr[^count..] : arr;
    }
}
