/*
 * Holds polling results: a rolling list of speed samples capped at 200, the current traffic info,
 * a ping value and the delayed-node table. Traffic info and the delayed list each get a string
 * signature, and their setters compare it with the stored one, so identical data causes no state
 * change. ApplyDelayedList also reuses the previous row objects whose fields are unchanged, so
 * unchanged rows keep their references. Reset swaps in a fresh snapshot.
 */
using ZalraDex.Models;

namespace ZalraDex.Stores;

/// <summary>Client transfer sample shown on the instances panel.</summary>
public sealed class NodeTrafficInfo
{
    public double BytesTransmitted { get; set; }
    public double BytesReceived { get; set; }
    /// <summary>
    /// "--" is shown until a sample with a value arrives.
    /// </summary>
    public string SnValue { get; set; } = "--";
    /// <summary>
    /// Unix seconds per SetConnectionStart; 0 means no start has been captured yet.
    /// </summary>
    public long StartTime { get; set; }
}

/// <summary>Row for the delayed list table.</summary>
public sealed class DelayedNodeRow
{
    public string? NodeIdHash { get; set; }
    public string? Lancty { get; set; }
    public string? Kcp { get; set; }
    public string? Sockaddr { get; set; }
    public string? Status { get; set; }
    public string? RelayToTarget { get; set; }
    public string? LocalToRelay { get; set; }
    public string? Nexthop { get; set; }
}

public sealed class PollingStore : Store<PollingSnapshot>
{
    private const int MaxDynamicLen = 200;

    public PollingStore()
        : base(new PollingSnapshot())
    {
    }

    public PollingSnapshot Current => State;

    public void SetDynamicData(NodeSpeedPoint point)
    {
        Mutate(s =>
        {
            // A new list is built rather than editing the old one, so the previous DynamicData
            // reference stays unchanged. For example, 200 samples plus 1 gives 201, and the first
            // is removed.
            var list = new List<NodeSpeedPoint>(s.DynamicData.Count + 1);
            list.AddRange(s.DynamicData);
            list.Add(point);
            if (list.Count > MaxDynamicLen)
            {
                list.RemoveRange(0, list.Count - MaxDynamicLen);
            }
            s.DynamicData = list;
        });
    }

    public void ClearDynamicData() => Mutate(s => s.DynamicData = Array.Empty<NodeSpeedPoint>());

    /// <summary>Drops one sample by id.</summary>
    public void RemoveDynamicDataById(string id) =>
        Mutate(s => s.DynamicData = s.DynamicData.Where(p => !string.Equals(p.Id, id, StringComparison.Ordinal)).ToList());

    public void SetInfoData(NodeTrafficInfo info)
    {
        // Preserve already-captured StartTime when callers only update bytes/SN mid-flight.
        if (info.StartTime == 0)
        {
            var existing = State.InfoData;
            if (existing is not null && existing.StartTime > 0)
            {
                info.StartTime = existing.StartTime;
            }
        }

        // Equal signatures mean no visible change, so Mutate is skipped.
        var signature = ComputeInfoSignature(info);
        if (signature == State.InfoDataSignature)
        {
            return;
        }

        Mutate(s =>
        {
            s.InfoData = info;
            s.InfoDataSignature = signature;
        });
    }

    /// <summary>
    /// Capture the wall-clock start of a tunnel session.
    /// </summary>
    public void SetConnectionStart(long unixSeconds)
    {
        Mutate(s =>
        {
            s.InfoData.StartTime = unixSeconds;
            // InfoData is edited in place, and the signature is recomputed so that the next
            // SetInfoData compares against the new start.
            s.InfoDataSignature = ComputeInfoSignature(s.InfoData);
        });
    }

    public void SetPingOvc(string value) => Mutate(s => s.PingOvc = value);

    /// <summary>
    /// Returns true only when the state was replaced, so callers can tell whether anything changed.
    /// </summary>
    public bool ApplyDelayedList(IReadOnlyList<DelayedNodeRow>? list)
    {
        if (list is null)
        {
            return false;
        }

        // Preserve reference equality for rows whose signature is unchanged so
        // downstream rendering can short-circuit.
        var nextSignature = ComputeDelayedListSignature(list);
        // A list with the same content returns false without touching state, even if it is a
        // different instance.
        if (nextSignature == State.DelayedListSignature)
        {
            return false;
        }

        // Rows without a hash are not indexed; with duplicate hashes, the last row wins.
        var previousByKey = new Dictionary<string, DelayedNodeRow>(StringComparer.Ordinal);
        foreach (var row in State.DelayedList)
        {
            if (!string.IsNullOrEmpty(row.NodeIdHash))
            {
                previousByKey[row.NodeIdHash!] = row;
            }
        }

        var merged = list.Select(item =>
        {
            var key = item.NodeIdHash;
            if (string.IsNullOrEmpty(key))
            {
                return item;
            }
            if (!previousByKey.TryGetValue(key, out var prev))
            {
                return item;
            }
            // The old object is kept when every field matches, so the renderer sees the same
            // reference.
            return DelayedRowSignature(prev) == DelayedRowSignature(item) ? prev : item;
        }).ToList();

        Mutate(s =>
        {
            s.DelayedList = merged;
            s.DelayedListSignature = nextSignature;
        });
        return true;
    }

    public void ClearDelayedList()
    {
        Mutate(s =>
        {
            s.DelayedList = Array.Empty<DelayedNodeRow>();
            // An empty list also has an empty signature, so applying an empty list right after a
            // clear returns false.
            s.DelayedListSignature = string.Empty;
        });
    }

    public void Reset() => Replace(new PollingSnapshot());

    internal static string DelayedRowSignature(DelayedNodeRow item)
    {
        const char fieldSep = '|';
        // Nulls become empty strings, so a null field and an empty field give the same signature.
        return string.Join(fieldSep,
            item.NodeIdHash ?? string.Empty,
            item.Status ?? string.Empty,
            item.Lancty ?? string.Empty,
            item.Nexthop ?? string.Empty,
            item.Sockaddr ?? string.Empty,
            item.LocalToRelay ?? string.Empty,
            item.RelayToTarget ?? string.Empty,
            item.Kcp ?? string.Empty);
    }

    private static string ComputeDelayedListSignature(IReadOnlyList<DelayedNodeRow> list)
    {
        // Rows are joined by "||", so two rows give "rowA||rowB".
        return string.Join("||", list.Select(DelayedRowSignature));
    }

    private static string ComputeInfoSignature(NodeTrafficInfo info)
    {
        const char fieldSep = '|';
        // StartTime is part of the signature so a changed session start is re-rendered.
        return string.Join(fieldSep,
            info.BytesTransmitted,
            info.BytesReceived,
            info.SnValue,
            info.StartTime);
    }
}
