/*
 * Mutable data holders for connection status: per-key loading, connecting and error flags, plus a
 * snapshot pairing a string list with those states.
 */
using System.Collections.Generic;
using ZalraDex.Models;

namespace ZalraDex.Stores;

public sealed class GroupConnectionState
{
    public bool Loading { get; set; }
    public bool Connecting { get; set; }
    public string? Error { get; set; }
}

public sealed class ConnectionSnapshot
{
    public List<string> ConnectList { get; set; } = new();
    /// <summary>
    /// Uses the default, case-sensitive string comparer for keys.
    /// </summary>
    public Dictionary<string, GroupConnectionState> States { get; set; } = new();
}
