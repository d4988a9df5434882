using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Logging;

namespace ZalraDex.Tests;

public sealed class DiagnosticsTests
{
    [Fact]
    public void EventLogReadsNewestFirstAndTrimsPastItsLimit()
    {
        var log = new EventLogService();
        Directory.CreateDirectory(Path.GetDirectoryName(log.FilePath)!);
        var old = Enumerable.Range(0, 800).Select(i => $"{{\"timestamp\":\"2026-01-01 00:00:00\",\"type\":\"flow\",\"message\":\"m{i}\"}}");
        File.WriteAllLines(log.FilePath, old.Append("not json"));

        log.Log("edge", "last \"quoted\"");

        Assert.Equal(500, File.ReadAllLines(log.FilePath).Length);
        var read = log.ReadLogs();
        Assert.Equal(499, read.Count);
        Assert.Equal(new EventRecord(read[0].Timestamp, "edge", "last \"quoted\""), read[0]);
        Assert.Equal("m302", read[^1].Message);
        Assert.Equal(new DateTime(2026, 1, 1), read[^1].Timestamp);
    }

    [Fact]
    public void ReconnectCompleteUpdatesTheRunningStepOfItsGroup()
    {
        var changes = 0;
        ReconnectDiagnosticsService.Changed += () => changes++;
        ReconnectDiagnosticsService.Step("test-phase", "starting a", "a");
        ReconnectDiagnosticsService.Step("test-phase", "starting b", "b");

        ReconnectDiagnosticsService.Complete("test-phase", "failed", "b down", error: "timeout", group: "b");

        var steps = ReconnectDiagnosticsService.Snapshot().Where(s => s.Phase == "test-phase").ToList();
        Assert.Equal(("running", "starting a"), (steps[0].Status, steps[0].Message));
        Assert.Equal(("failed", "b down", "timeout"), (steps[1].Status, steps[1].Message, steps[1].Error));
        Assert.NotNull(steps[1].ElapsedMs);
        Assert.True(changes >= 3);
    }
}
