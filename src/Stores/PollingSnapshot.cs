/*
 * Holds one polled view of node traffic info, speed points, delayed rows and a ping text, with a
 * signature string kept beside the info and the delayed list.
 */
using ZalraDex.Models;

namespace ZalraDex.Stores;

public sealed class PollingSnapshot
{
    public NodeTrafficInfo InfoData { get; set; } = new();
    public string InfoDataSignature { get; set; } = string.Empty;
    public IReadOnlyList<NodeSpeedPoint> DynamicData { get; set; } = Array.Empty<NodeSpeedPoint>();
    public IReadOnlyList<DelayedNodeRow> DelayedList { get; set; } = Array.Empty<DelayedNodeRow>();
    public string DelayedListSignature { get; set; } = string.Empty;
    /// <summary>
    /// Reads "--" until a polled value is set.
    /// </summary>
    public string PingOvc { get; set; } = "--";
}

public sealed record NodeSpeedPoint(string Id, double Value, DateTimeOffset Timestamp = default);
