/*
 * Runs a fixed set of named health checks and turns each one into a DiagnosticItem with a key, an
 * "ok" or "error" status and a detail text. CheckAsync sends the cloud check to an HTTP call. It
 * sends every other key through CheckLocalAsync on the thread pool, where most checks run Windows
 * console tools through RunGbkAsync. RunGbkAsync reads stdout and stderr as raw bytes, and
 * DecodeWindowsOutput picks a text encoding so the regexes can match localized console output. No
 * exception from a check escapes CheckAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalraDex.Services.Edge;

// cloudPlatform 真调 /api/brivivio/api-state。
namespace ZalraDex.Services.Diagnostics;

public static class DiagnosticsService
{
    /// <summary>
    /// These are the keys CheckAsync accepts; any other key yields an "error" item naming the
    /// unknown key.
    /// </summary>
    public static readonly string[] OrderedKeys =
        ["edgeConfig", "edgePath", "cloudPlatform", "ovcStatus", "virtualadapter", "edgeProcess", "adminPrivilege", "edgeRuntime"];

    private static readonly Encoding Gbk;
    private static Encoding? _gb18030;

    /// <summary>
    /// Code page 936 can only be resolved after the code-pages provider is registered; if that
    /// fails, Gbk falls back to UTF-8 so the field is never null.
    /// </summary>
    static DiagnosticsService()
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Gbk = Encoding.GetEncoding(936);
        }
        catch
        {
            (Gbk) = (Encoding.UTF8);
        }
    }

    public static async Task<DiagnosticItem> CheckAsync(string key)
    {
        try
        {
            // Local checks block on process launches, so they run via Task.Run; the outer catch
            // turns any failure into an "error" item instead of a faulted task.
            return key == "cloudPlatform"
                ? await CheckCloudPlatformAsync()
                : await Task.Run(() => CheckLocalAsync(key));
        }
        catch (Exception ex)
        {
            return new DiagnosticItem(key, "error", "诊断执行异常: " + ex.Message);
        }
    }

    /// <summary>
    /// "edgeConfig" reports ok with the config path without checking that the file exists.
    /// </summary>
    private static async Task<DiagnosticItem> CheckLocalAsync(string key) => key switch
    {
        "edgeConfig" => new DiagnosticItem(key, "ok", N2nConfig.ConfigPath),
        "edgePath" => CheckEdgePath(),
        "ovcStatus" => await CheckOvcStatusAsync(),
        "virtualadapter" => await CheckVirtualAdapterAsync(),
        "edgeProcess" => await CheckEdgeProcessAsync(),
        "adminPrivilege" => CheckAdminPrivilege(),
        "edgeRuntime" => CheckEdgeRuntime(),
        _ => new DiagnosticItem(key, "error", "未知诊断项: " + key),
    };

    private static DiagnosticItem CheckEdgePath()
    {
        var p = EdgeProcessManager.EdgeExePath;
        return File.Exists(p) ? new DiagnosticItem("edgePath", "ok", p) : new DiagnosticItem("edgePath", "error", "Error: edge not exist: " + p + ".");
    }

    private static async Task<DiagnosticItem> CheckCloudPlatformAsync()
    {
        try
        {
            // The 5-second token bounds the request; a cancellation or any request error lands in
            // the catch and is reported as unavailable.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var state = await App.Services.Api.GetAsync<Dictionary<string, string>>("api/brivivio/api-state", null, cts.Token);
            var ok = state?.Values.Count(v => v == "ok") ?? 0;
            var detail = state == null ? "" : string.Join(";", state.Select(kv => kv.Key + "=" + kv.Value));
            // The result is healthy only when the response has at least one entry and every value
            // is exactly "ok". For example, {db=ok, mq=down} counts 1 of 2 and returns error with
            // detail "db=ok;mq=down". A null or empty response gives the fixed unavailable text.
            return state is { Count: > 0 } && ok == state.Count
                ? new DiagnosticItem("cloudPlatform", "ok", detail)
                : new DiagnosticItem("cloudPlatform", "error", string.IsNullOrEmpty(detail) ? "Error: Cloud platform unavailable" : detail);
        }
        catch (Exception ex)
        {
            return new DiagnosticItem("cloudPlatform", "error", "Error: Cloud platform unavailable (" + ex.Message + ")");
        }
    }

    private static async Task<DiagnosticItem> CheckOvcStatusAsync()
    {
        var server = "203.0.113.10:1234";
        // Only the part before the first colon is pinged, because ping takes a host, not
        // host:port.
        var host = server.Contains(':') ? server.Substring(0, server.IndexOf(':')) : server;
        var sw = Stopwatch.StartNew();
        // This sends one echo with a 3000 ms reply wait; ok means ping exited with code 0.
        var (ok, output) = await RunGbkAsync("ping", "-n 1 -w 3000 " + host);
        sw.Stop();
        if (!ok)
        {
            return new DiagnosticItem("ovcStatus", "error", $"Error: Cannot ping {host} (耗时: {sw.ElapsedMilliseconds}ms)");
        }
        // The regex matches "time=12ms" or "time<1ms" in English or Chinese output. If it finds
        // nothing, the stopwatch time is reported instead, and that time also includes process
        // start-up.
        var match = Regex.Match(output, @"(?:时间|time)[=<](\d+)ms", RegexOptions.IgnoreCase);
        var time = match.Success ? match.Groups[1].Value : sw.ElapsedMilliseconds.ToString();
        return new DiagnosticItem("ovcStatus", "ok", $"目标IP: {host}, 延迟: {time}ms");
    }

    private static async Task<DiagnosticItem> CheckVirtualAdapterAsync()
    {
        var (_, output) = await RunGbkAsync("netsh", "interface show interface");
        // The first line of the interface table that mentions n2n, in any letter case, decides the
        // result; later matching lines are ignored.
        var line = output.Split('\n').FirstOrDefault(l => l.Contains("n2n", StringComparison.OrdinalIgnoreCase));
        if (line == null) return new DiagnosticItem("virtualadapter", "error", "未检测到 n2n 虚拟网卡，请确认已安装 TAP/TUN 驱动");
        // State is read by looking for the enabled word of the Chinese or English table, so output
        // in other console languages reports disabled.
        return line.Contains("已启用") || line.Contains("Enabled", StringComparison.OrdinalIgnoreCase)
            ? new DiagnosticItem("virtualadapter", "ok", "n2n 虚拟网卡已安装并启用")
            : new DiagnosticItem("virtualadapter", "error", "n2n 虚拟网卡已安装但处于禁用状态，请在设备管理器或网络适配器中启用后重试");
    }

    private static async Task<DiagnosticItem> CheckEdgeProcessAsync()
    {
        // CSV with no header yields lines like "edge.exe","1234",... and the regex takes the PID
        // from the first such line. The exit code is ignored; only the output decides.
        var (_, output) = await RunGbkAsync("tasklist", "/FI \"IMAGENAME eq edge.exe\" /FO CSV /NH");
        var match = Regex.Match(output, "\"edge\\.exe\",\"(\\d+)\"", RegexOptions.IgnoreCase);
        return match.Success
            ? new DiagnosticItem("edgeProcess", "ok", "正在运行，pid:" + match.Groups[1].Value + "，Uptime:unknown")
            : new DiagnosticItem("edgeProcess", "error", "未运行");
    }

    private static DiagnosticItem CheckAdminPrivilege()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator)
                ? new DiagnosticItem("adminPrivilege", "ok", "程序以管理员权限运行")
                : new DiagnosticItem("adminPrivilege", "error", "请使用管理员权限运行程序");
        }
        catch (Exception ex) { return new DiagnosticItem("adminPrivilege", "error", "权限检测失败: " + ex.Message); }
    }

    private static DiagnosticItem CheckEdgeRuntime()
    {
        // Only the first process named edge is inspected, and its handle is disposed in finally on
        // every path after the null check.
        var p = Process.GetProcessesByName("edge").FirstOrDefault();
        if (p == null) return new DiagnosticItem("edgeRuntime", "error", "未运行");
        try
        {
            p.Refresh();
            var uptime = DateTime.Now - p.StartTime;
            // CPU is the lifetime average spread over all cores. For example, 40 s of CPU time
            // after 100 s of uptime on 8 cores gives 40000 / (100000 × 8) × 100 = 5.0%. Zero
            // uptime yields 0 instead of dividing by zero.
            var cpu = uptime.TotalMilliseconds > 0 ? p.TotalProcessorTime.TotalMilliseconds / (uptime.TotalMilliseconds * Environment.ProcessorCount) * 100 : 0;
            var mem = p.WorkingSet64 / 1024.0 / 1024.0;
            // Under 10 seconds a just-started label is shown instead of a duration.
            var uptimeText = uptime.TotalSeconds < 10 ? "刚启动" : FormatDuration(uptime);
            return new DiagnosticItem("edgeRuntime", "ok", $"Edge进程正在运行 - PID: {p.Id}, 运行时长: {uptimeText}, CPU: {cpu:F1}%, 内存: {mem:F0}MB");
        }
        catch (Exception ex) { return new DiagnosticItem("edgeRuntime", "error", "进程信息读取失败: " + ex.Message); }
        finally { p.Dispose(); }
    }

    private static string FormatDuration(TimeSpan t)
    {
        // Hours are total hours truncated, so 26 h 3 min 5 s prints as 26 hours 3 minutes 5
        // seconds and never wraps at a day. Under a minute, seconds are printed with one decimal.
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}小时{t.Minutes}分钟{t.Seconds}秒";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}分钟{t.Seconds}秒";
        return $"{t.TotalSeconds:F1}秒";
    }

    internal static async Task<(bool Ok, string Output)> RunGbkAsync(string fileName, string arguments, string? workingDir = null)
    {
        try
        {
            using var p = new Process();
            p.StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDir ?? Environment.CurrentDirectory,
            };
            p.Start();
            // Both pipes are read concurrently before waiting, so a child that fills one pipe
            // buffer cannot stall while this side waits for it to exit.
            var stdoutTask = ReadAllBytesAsync(p.StandardOutput.BaseStream);
            var stderrTask = ReadAllBytesAsync(p.StandardError.BaseStream);
            // A child still running after 15 s is killed and given 3 s more; the read tasks finish
            // when the pipes close.
            if (!p.WaitForExit(15000))
            {
                try { p.Kill(); } catch { }
                p.WaitForExit(3000);
            }
            // Stdout comes first, then stderr, each decoded on its own. Ok is true only for exit
            // code 0. Any failure to launch or read returns false with the exception message as
            // the output.
            var outputraw = DecodeWindowsOutput(await stdoutTask) + DecodeWindowsOutput(await stderrTask);
            return (p.ExitCode == 0, outputraw);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    private static string DecodeWindowsOutput(byte[] bytes)
    {
        // 1) 严格 UTF-8（可抛异常）；2) GBK/CP936；3) GB18030；4) Latin-1 保底。
        foreach (var enc in new[] { new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), Gbk, SafeGb18030(), Encoding.Latin1 })
        {
            // An encoding that throws DecoderFallbackException hands over to the next candidate.
            // Only the UTF-8 instance is built to throw, so valid UTF-8 output is kept as UTF-8.
            try { return enc.GetString(bytes); } catch (DecoderFallbackException) { /* 试下一个 */ }
        }
        return Encoding.UTF8.GetString(bytes);
    }

    private static Encoding SafeGb18030()
    {
        // Code page 54936 is looked up once and cached; if it is unavailable, Gbk is used in its
        // place.
        if (_gb18030 == null)
        {
            try { _gb18030 = Encoding.GetEncoding(54936); }
            catch { _gb18030 = Gbk; }
        }
        return _gb18030;
    }

    private static async Task<byte[]> ReadAllBytesAsync(Stream stream)
    {
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        int n;
        while ((n = await stream.ReadAsync(buf)) > 0) await ms.WriteAsync(buf.AsMemory(0, n));
        return ms.ToArray();
    }
}
