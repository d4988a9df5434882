/*
 * Runs a background loop that, every 3 seconds while the edge is running, reads info, supernodes
 * and edges from its management port. It publishes traffic totals, a speed point and the peer list
 * to the store. The previous byte total is kept between polls to work out speed. It is cleared
 * when the edge is not running or a poll fails, so no speed point spans a gap.
 */
using System.Text.Json.Nodes;
using ZalraDex.Stores;

namespace ZalraDex.Services.Edge;

/// <summary>Polls the running edge for traffic, supernode latency and its peers, into <see cref="PollingStore"/>.</summary>
public sealed class NodeListPollerService
{
    private const int IntervalMs = 3000;

    private readonly PollingStore _polling;
    /// <summary>
    /// Stays 0 until Start runs; Interlocked.Exchange makes sure repeated or concurrent Start calls
    /// launch only one loop.
    /// </summary>
    private int _started;
    /// <summary>
    /// The tx+rx total and the time it was read; null means there is no baseline yet.
    /// </summary>
    private (double Bytes, DateTimeOffset At)? _last;

    public NodeListPollerService(PollingStore polling) => _polling = polling;

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (true)
        {
            await Task.Delay(IntervalMs);
            try
            {
                if (App.Services.EdgeRuntime.Snapshot().Status == EdgeStatus.Running) PollOnce();
                else _last = null;
            }
            catch (Exception ex)
            {
                _last = null;
                Log.Debug("[poller] 轮询失败: " + ex.Message);
            }
        }
    }

    internal void PollOnce()
    {
        using var udp = new JsonUdp(GroupRpc.Port);
        var info = udp.Read("info").FirstOrDefault();
        // The supernode row whose current field is 1; if there is none, the latency shows as --.
        var sn = udp.Read("supernodes").FirstOrDefault(r => Num(r, "current") == 1);
        var tx = Num(info, "tx_bytes");
        var rx = Num(info, "rx_bytes");
        _polling.SetInfoData(new NodeTrafficInfo
        {
            BytesTransmitted = tx,
            BytesReceived = rx,
            SnValue = sn?["latency"] is JsonValue lat ? lat.ToString() : "--",
        });

        var now = DateTimeOffset.UtcNow;
        // Speed is in KiB/s. For example, 2,048,000 bytes and then 2,355,200 bytes three seconds
        // later gives 307,200 / 1024 / 3 = 100. A drop in the counters is clamped to 0, and the
        // first poll only sets the baseline.
        if (_last is { } last && now > last.At)
            _polling.SetDynamicData(new NodeSpeedPoint(now.ToUnixTimeMilliseconds().ToString(),
                Math.Max(0, tx + rx - last.Bytes) / 1024 / (now - last.At).TotalSeconds, now));
        _last = (tx + rx, now);

        _polling.ApplyDelayedList(udp.Read("edges").Select(r => new DelayedNodeRow
        {
            NodeIdHash = Text(r, "desc"),
            Status = Text(r, "mode"),
            Sockaddr = Text(r, "sockaddr"),
            Lancty = Text(r, "latency"),
            Kcp = Text(r, "kcp"),
            RelayToTarget = Text(r, "relay_to_target"),
            LocalToRelay = Text(r, "local_to_relay"),
            Nexthop = Text(r, "nexthop"),
        }).ToList());
    }

    /// <summary>
    /// A missing row, a missing key and a non-numeric value all read as 0.
    /// </summary>
    private static double Num(JsonNode? row, string key) =>
        row?[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;

    private static string? Text(JsonNode row, string key) => row[key] is JsonValue v ? v.ToString() : null;
}
