/*
 * Tests the diagnostic checks, route parsing, the event log, reconnect step tracking, the settings
 * pages and the edge monitor. The static constructor puts a per-process temp folder first on PATH,
 * and Answer places shell scripts there named after the Windows commands. Each script prints
 * canned output in a chosen code page and records its arguments, so a test checks both parsing and
 * the command line used. UI tests mount pages with ReactorTestHost and count posts to a
 * SynchronizationContext. The edge monitor test takes a machine-wide turn through an exclusive
 * lock on a temp file.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Pages.Settings;
using ZalraDex.Services.Edge;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Logging;

namespace ZalraDex.Tests;

public sealed class DiagnosticsTests
{
    /// <summary>
    /// The process id in the name keeps concurrent runs on one machine from overwriting each
    /// other's scripts.
    /// </summary>
    private static readonly string Bin = Path.Combine(Path.GetTempPath(), "zalradex-bin-" + Environment.ProcessId);

    static DiagnosticsTests()
    {
        Directory.CreateDirectory(Bin);
        // Prepended so the scripts take the place of any real command with the same name; the
        // change applies to the whole test process.
        Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Answer's Encoding.GetEncoding for code page 936 depends on this provider being
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Answers a Windows command: a script first on PATH prints its sample output and keeps its arguments.</summary>
    private static string Answer(string command, string output, int exitCode = 0, int codePage = 65001)
    {
        // Same name as the command with no extension, so a lookup by name on PATH finds the
        // script.
        var script = Path.Combine(Bin, command);
        // The output is stored as bytes in the given code page (65001, UTF-8, by default), so the
        // service's decoding is exercised.
        File.WriteAllBytes(script + ".out", Encoding.GetEncoding(codePage).GetBytes(output));
        // The script writes its arguments, joined by spaces, to its own path plus .args, prints
        // the .out file and exits with exitCode.
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$*\" > \"$0.args\"\ncat \"$0.out\"\nexit {exitCode}\n");
        // Owner read, write and execute; without execute permission the script cannot be started.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script + ".args";
    }

    [Fact]
    public async Task PingLatencyComesFromTheReplyAndAFailedPingIsAnError()
    {
        var args = Answer("ping", "Pinging 203.0.113.10 with 32 bytes of data:\r\nReply from 203.0.113.10: bytes=32 time<1ms TTL=57\r\n");
        var ok = await DiagnosticsService.CheckAsync("ovcStatus");
        // The reply says time<1ms, and the detail is expected to show 1ms.
        Assert.Equal(new DiagnosticItem("ovcStatus", "ok", "目标IP: 203.0.113.10, 延迟: 1ms"), ok);
        // One echo request with a 3000 ms timeout, sent to the configured target.
        Assert.Equal("-n 1 -w 3000 203.0.113.10", File.ReadAllText(args).Trim());

        // A timeout line with exit code 1 makes the check an error whose detail names the target
        // it could not reach.
        Answer("ping", "Request timed out.\r\n", exitCode: 1);
        var failed = await DiagnosticsService.CheckAsync("ovcStatus");
        Assert.Equal("error", failed.Status);
        Assert.StartsWith("Error: Cannot ping 203.0.113.10", failed.Detail);
    }

    [Fact]
    public async Task NetshAdapterRuleReadsTheN2nLine()
    {
        // English header plus one enabled adapter that is not n2n; each case appends its own n2n
        // row.
        const string header = "Admin State    State          Type             Interface Name\r\n" +
                              "-------------------------------------------------------------------------\r\n" +
                              "Enabled        Connected      Dedicated        Ethernet\r\n";
        // A disabled n2n row gives the disabled-adapter detail.
        Answer("netsh", header + "Disabled       Disconnected   Dedicated        n2n\r\n");
        Assert.Equal("n2n 虚拟网卡已安装但处于禁用状态，请在设备管理器或网络适配器中启用后重试", (await DiagnosticsService.CheckAsync("virtualadapter")).Detail);

        // Same table with localized column names, encoded in code page 936; the check must still
        // find the enabled n2n row.
        var args = Answer("netsh", "管理员状态     状态           类型             接口名称\r\n已启用         已连接         专用             n2n\r\n", codePage: 936);
        Assert.Equal(new DiagnosticItem("virtualadapter", "ok", "n2n 虚拟网卡已安装并启用"), await DiagnosticsService.CheckAsync("virtualadapter"));
        Assert.Equal("interface show interface", File.ReadAllText(args).Trim());

        // With no n2n row at all the check is an error.
        Answer("netsh", header);
        Assert.Equal("error", (await DiagnosticsService.CheckAsync("virtualadapter")).Status);
    }

    [Fact]
    public async Task TasklistRuleFindsTheEdgePid()
    {
        // One CSV line whose second quoted field is pid 4242; the uptime is expected to be
        // unknown.
        Answer("tasklist", "\"edge.exe\",\"4242\",\"Console\",\"1\",\"12,345 K\"\r\n");
        Assert.Equal(new DiagnosticItem("edgeProcess", "ok", "正在运行，pid:4242，Uptime:unknown"), await DiagnosticsService.CheckAsync("edgeProcess"));

        // The no-match message gives status error with the not-running detail.
        Answer("tasklist", "INFO: No tasks are running which match the specified criteria.\r\n");
        Assert.Equal(new DiagnosticItem("edgeProcess", "error", "未运行"), await DiagnosticsService.CheckAsync("edgeProcess"));
    }

    [Fact]
    public async Task RoutePrintParserKeepsOnlyRouteLines()
    {
        var args = Answer("route", """
            ===========================================================================
            Interface List
             16...0a 00 27 00 00 10 ......VirtualBox Host-Only Ethernet Adapter
              1...........................Software Loopback Interface 1
            ===========================================================================

            IPv4 Route Table
            ===========================================================================
            Active Routes:
            Network Destination        Netmask          Gateway       Interface  Metric
                      0.0.0.0          0.0.0.0      192.168.1.1    192.168.1.20     25
                     10.8.0.0    255.255.255.0         On-link         10.8.0.7    257
            ===========================================================================
            Persistent Routes:
              Network Address          Netmask  Gateway Address  Metric
                      0.0.0.0          0.0.0.0      192.168.1.1  Default
            """.Replace("\n", "\r\n"));

        // Only the two Active Routes rows become entries, numbered from 1. The interface list,
        // headers, separators and the Persistent Routes row are skipped.
        var routes = await RouteTableService.GetRoutesAsync();

        Assert.Equal(new[]
        {
            new RouteEntry(1, "0.0.0.0", "0.0.0.0", "192.168.1.1", "192.168.1.20", 25),
            new RouteEntry(2, "10.8.0.0", "255.255.255.0", "On-link", "10.8.0.7", 257),
        }, routes);
        // print -4 limits the route table to IPv4.
        Assert.Equal("print -4", File.ReadAllText(args).Trim());
    }
    [Fact]
    public void EventLogReadsNewestFirstAndTrimsPastItsLimit()
    {
        var log = new EventLogService();
        // Writes to the real log path of EventLogService, creating its folder first.
        Directory.CreateDirectory(Path.GetDirectoryName(log.FilePath)!);
        // 800 valid lines plus one malformed line give 801 lines before the new entry.
        var old = Enumerable.Range(0, 800).Select(i => $"{{\"timestamp\":\"2026-01-01 00:00:00\",\"type\":\"flow\",\"message\":\"m{i}\"}}");
        File.WriteAllLines(log.FilePath, old.Append("not json"));

        // The quotes in the message check that it is escaped when written and read back intact.
        log.Log("edge", "last \"quoted\"");

        // 802 lines trimmed to the newest 500 drops m0 to m301, keeping m302 to m799 (498 lines),
        // the bad line and the new entry.
        Assert.Equal(500, File.ReadAllLines(log.FilePath).Length);
        var read = log.ReadLogs();
        // The malformed line is skipped, leaving 498 + 1 = 499 records, newest first.
        Assert.Equal(499, read.Count);
        Assert.Equal(new EventRecord(read[0].Timestamp, "edge", "last \"quoted\""), read[0]);
        Assert.Equal("m302", read[^1].Message);
        Assert.Equal(new DateTime(2026, 1, 1), read[^1].Timestamp);
    }

    [Fact]
    public void ReconnectCompleteUpdatesTheRunningStepOfItsGroup()
    {
        var changes = 0;
        // Changed is static and stays subscribed, so only a lower bound on the count is checked.
        ReconnectDiagnosticsService.Changed += () => changes++;
        ReconnectDiagnosticsService.Step("test-phase", "starting a", "a");
        ReconnectDiagnosticsService.Step("test-phase", "starting b", "b");

        // Complete with group b must update only b's running step, leaving a's step running.
        ReconnectDiagnosticsService.Complete("test-phase", "failed", "b down", error: "timeout", group: "b");

        var steps = ReconnectDiagnosticsService.Snapshot().Where(s => s.Phase == "test-phase").ToList();
        Assert.Equal(("running", "starting a"), (steps[0].Status, steps[0].Message));
        Assert.Equal(("failed", "b down", "timeout"), (steps[1].Status, steps[1].Message, steps[1].Error));
        // ElapsedMs is filled in when a step completes.
        Assert.NotNull(steps[1].ElapsedMs);
        // The two Step calls and the Complete each raise Changed at least once.
        Assert.True(changes >= 3);
    }

    /// <summary>A UI context that counts the work handed to it and runs it at once.</summary>
    private sealed class CountingContext : SynchronizationContext
    {
        /// <summary>
        /// A public field, so Interlocked can update it from any thread.
        /// </summary>
        public int Posts;

        public override void Post(SendOrPostCallback d, object? state)
        {
            Interlocked.Increment(ref Posts);
            // Runs the callback inline on the posting thread, so no message loop is needed.
            d(state);
        }
    }

    [Fact]
    public void SettingsPagesHandBackgroundResultsToTheUiContext()
    {
        Answer("netsh", "");
        (Element Page, Action? Raise)[] pages =
        [
            (Microsoft.UI.Reactor.Factories.Component<EngineSettingsPage>(), null),
            (Microsoft.UI.Reactor.Factories.Component<CheckPage>(), null),
            (Microsoft.UI.Reactor.Factories.Component<ReconnectPage>(), () => ReconnectDiagnosticsService.Step("ui-test", "step")),
            (Microsoft.UI.Reactor.Factories.Component<EdgeMonitorPage>(), () => ZalraDex.App.Services.EdgeMonitor.Clear()),
        ];
        // Installed before mounting so the pages capture this context on the test thread.
        var ui = new CountingContext();
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(ui);
        try
        {
            foreach (var (page, raise) in pages)
            {
                // Posts are counted per page, so each page must post at least once on its own.
                var before = ui.Posts;
                var host = ReactorTestHost.Mount(page);
                if (raise != null)
                {
                    // Raises the service change from a new thread, so it reaches the page only
                    // through a Post to the captured context.
                    var service = new Thread(() => raise());
                    service.Start();
                    service.Join();
                }
                // Waits up to about 5 s, since background work can finish after the mount returns.
                for (var i = 0; i < 100 && ui.Posts == before; i++) Thread.Sleep(50);
                host.Unmount();
                // On failure the message names the page's component type.
                Assert.True(ui.Posts > before, ((ComponentElement)page).Type.Name);
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
    }

    [Fact]
    public async Task EdgeMonitorReportsACrashWhenTheEdgeStandInGoesAway()
    {
        // The monitor sees every process named edge on the machine: take turns with other runs of this suite, and
        // start ours once no other is left.
        using var turn = await MachineWideTurnAsync("zalradex-edge-monitor-test.lock");
        // Waits up to 30 s for any remaining edge process to exit.
        for (var i = 0; i < 300 && EdgeProcessManager.IsEdgeRunning(); i++) await Task.Delay(100);
        Assert.False(EdgeProcessManager.IsEdgeRunning(), "another process named edge runs on this machine");
        var monitor = App.Services.EdgeMonitor;
        // Starts the edge executable that sits next to the test assembly.
        using var edge = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "edge"), "--port 0")
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        try
        {
            for (var i = 0; i < 200 && !EdgeProcessManager.IsEdgeRunning(); i++) await Task.Delay(50);
            Assert.True(EdgeProcessManager.IsEdgeRunning(), "the edge stand-in did not start");
            monitor.StartListening();
            // With the user stop flag set, the crash is expected to be reported as a user stop.
            monitor.SetUserStopFlag();
            // The pause gives the monitor time to see the process running before it is killed.
            await Task.Delay(2000);
            edge.Kill();
            edge.WaitForExit();

            // Polls Events[0], the entry the assertions read, for up to 25 s.
            for (var i = 0; i < 250 && monitor.Events[0].Type != "edge_process_crashed"; i++) await Task.Delay(100);

            Assert.Equal(("edge_process_crashed", "Edge 进程已退出（用户主动停止）"), (monitor.Events[0].Type, monitor.Events[0].Message));
            // The crash must also be written to the shared event log.
            Assert.Contains(App.Services.EventLog.ReadLogs(), e => e is { Type: "edge", Message: "检测到 Edge 进程崩溃" });
        }
        finally
        {
            // Stops the monitor and kills the process even after a failed assertion.
            monitor.StopListening();
            if (!edge.HasExited) edge.Kill();
        }
    }

    /// <summary>An exclusive lock on a file in the temp folder, held by one process of the machine at a time.</summary>
    private static async Task<FileStream> MachineWideTurnAsync(string name)
    {
        // Opening with FileShare.None fails with IOException while another process holds the file.
        // It retries every 100 ms, up to 900 times (about 90 s), then the exception propagates;
        // disposing the stream ends the turn.
        for (var i = 0; ; i++)
        {
            try { return new FileStream(Path.Combine(Path.GetTempPath(), name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 900) { await Task.Delay(100); }
        }
    }

    [Fact]
    public void EverySettingsPageOpensFromTheShellMenu()
    {
        (string Menu, Type Page)[] pages =
        [
            ("GeneralSetup", typeof(GeneralSettingsPage)), ("DiagnosticTools", typeof(CheckPage)), ("EventConfig", typeof(EventPage)),
            ("RoutingTable", typeof(RoutePage)), ("ArpTable", typeof(ArpPage)), ("NpingConfig", typeof(NpingPage)),
            ("EngineSettings", typeof(EngineSettingsPage)), ("TincConfig", typeof(TincConfigPage)), ("NinfoConfig", typeof(NinfoPage)),
            ("ReconnectDiag", typeof(ReconnectPage)), ("EdgeMonitor", typeof(EdgeMonitorPage)),
        ];
        // One shell serves every menu entry; each click must bring up that entry's page component.
        var host = ReactorTestHost.Mount<SettingsShell>();
        try
        {
            foreach (var (menu, page) in pages)
            {
                // Button keys are the left title prefix followed by the menu name.
                host.Find<ButtonElement>("settingPageTitle.leftTitle." + menu).Click();
                Assert.Contains(host.Elements, e => e is ComponentElement c && c.Type == page);
            }
        }
        finally { host.Unmount(); }
    }
}
