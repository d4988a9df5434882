/*
 * Turns raw group nodes into table rows for a network node list and decides how those rows are
 * labelled, filtered and ordered. BuildRows computes each row's sort keys, link status and parsed
 * location data once, up front. BuildFilteredRows then applies the user's role, online, OS,
 * keyword and user filters and sorts by the creator's role. MergeDelayed can run first: it
 * overlays per-node trace results onto copies of the nodes, so later latency and link checks see
 * the merged values. The remaining helpers format byte counts, relative last-online times and role
 * badges for display.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZalraDex.Models;
using ZalraDex.Stores;

namespace ZalraDex.Pages.DnetList;

internal static class DnetListRows
{
    /// <summary>
    /// 2^53 − 1, the largest integer a double holds exactly; used as a sort key that places unknown
    /// or unusable values after every real one in an ascending sort.
    /// </summary>
    public const double MaxSafe = 9_007_199_254_740_991d;

    /// <summary>
    /// Lower numbers sort first in SortRowsByRoleAndOnline; a null or unrecognised role gets 999,
    /// so such rows fall to the end.
    /// </summary>
    public static int GetRolePriority(string? role) =>
        role?.ToLowerInvariant() switch
        {
            "ovc" => 1,
            "owner" => 2,
            "admin" => 3,
            "moderator" => 4,
            "user" => 5,
            "guest" => 6,
            _ => 999,
        };

    public static string GetUserRoleSeverity(string? role) =>
        role?.ToLowerInvariant() switch
        {
            "owner" => "warn",
            "admin" or "administrator" => "info",
            "guest" => "success",
            "moderator" => "contrast",
            _ => "secondary",
        };

    /// <summary>
    /// Matches on the exact, case-sensitive user name and takes the first match; with no match the
    /// role is null, which later maps to the fallback severity and priority.
    /// </summary>
    public static string? GetUserRoleByCreatedBy(string? createdBy, IReadOnlyList<GroupUser> userList) =>
        userList.FirstOrDefault(u => u.UserName == createdBy)?.Role;

    public static (string Background, string ForeColor) GetUserBadgeColors(string? createdBy, IReadOnlyList<GroupUser> userList)
    {
        var severity = GetUserRoleSeverity(GetUserRoleByCreatedBy(createdBy, userList));
        return severity switch
        {
            "warn" => ("#FFEDD5", "#C24133"),
            "info" => ("#E0F2FE", "#075985"),
            "success" => ("#DCFCE7", "#15803D"),
            "contrast" => ("#1E293B", "#F8FAFC"),
            _ => ("#F1F5F9", "#334155"),
        };
    }

    /// <summary>
    /// An OVR next hop is labelled with the node's Sockaddr, not the Nexthop value; an empty
    /// Nexthop gives an empty label whatever the type.
    /// </summary>
    public static string GetNextHopInfo(GroupNode node)
    {
        if (string.IsNullOrEmpty(node.Nexthop))
        {
            return string.Empty;
        }

        return node.NexthopType switch
        {
            "OVR" => $"OVR: {node.Sockaddr}",
            "GateWay" => $"GateWay: {node.Nexthop}",
            _ => $"Peer: {node.Nexthop}",
        };
    }

    /// <summary>
    /// With Info3 present the order of preference is Info2, Info3, Info1; otherwise Info1, then
    /// Info2. The first non-empty entry wins, and "--" stands in when none is set.
    /// </summary>
    public static string GetLocationDisplay(DnetIpData? parsed)
    {
        if (parsed is null)
        {
            return "--";
        }

        var parts = string.IsNullOrEmpty(parsed.Info3)
            ? new[] { parsed.Info1, parsed.Info2 }
            : new[] { parsed.Info2, parsed.Info3, parsed.Info1 };
        return parts.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "--";
    }

    public static string GetLocationTooltip(DnetIpData? parsed) =>
        parsed is null ? string.Empty : string.Join(" ", new[] { parsed.Info1, parsed.Info2, parsed.Info3 }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Any OS outside the four known kinds, including null or empty, is reported as "cloud".
    /// </summary>
    public static string GetOsKind(GroupNode node)
    {
        var raw = (node.Os ?? string.Empty).ToLowerInvariant();
        return raw is "windows" or "macos" or "linux" or "router" ? raw : "cloud";
    }

    public static double GetVirtualIpSortValue(GroupNode node)
    {
        var addr = (node.IpAddress ?? node.Ip ?? string.Empty).Split(':')[0].Trim();
        var parts = addr.Split('.');
        if (parts.Length != 4)
        {
            return MaxSafe;
        }

        long num = 0;
        foreach (var part in parts)
        {
            if (!int.TryParse(part, out var octet) || octet is < 0 or > 255)
            {
                return MaxSafe;
            }

            num = num * 256 + octet;
        }

        return num;
    }

    /// <summary>
    /// The order of the checks matters because earlier cases win. OVC nodes get -2 and the local
    /// node gets 0, so both lead the list. Real measurements come next, then nodes still waiting
    /// for a result (MaxSafe − 1), then offline or unreachable nodes (MaxSafe). For a measured node
    /// with Lancty 20 and RelayToTarget 15 the key is 35.
    /// </summary>
    public static double GetLatencySortValue(GroupNode node, bool toggleConnect, string userIp)
    {
        if (!toggleConnect)
        {
            return MaxSafe;
        }
        if (node.IsOvcNode)
        {
            return -2;
        }
        if (string.Equals(node.IpAddress, userIp, StringComparison.Ordinal))
        {
            return 0;
        }
        if (node.IsNodeOffline)
        {
            return MaxSafe;
        }
        if (string.Equals(node.Status, "psp", StringComparison.OrdinalIgnoreCase) && LanctyEquals(node, -1))
        {
            return MaxSafe - 1;
        }
        if (IsLanctyMissing(node) || (string.IsNullOrEmpty(node.Nexthop) && !node.IsP2p))
        {
            return MaxSafe;
        }
        if (LanctyEquals(node, 0))
        {
            return MaxSafe - 1;
        }

        // A non-finite sum is pushed to the end instead of breaking the ordering.
        var total = (node.LanctyValue ?? 0) + node.RelayToTargetValue;
        return double.IsFinite(total) ? total : MaxSafe;
    }

    /// <summary>
    /// As in the latency key, service roles come before the local node and before the offline
    /// check, so an offline OVC or OVR node still shows as Service.
    /// </summary>
    public static DnetLinkStatus GetLinkStatus(GroupNode node, bool toggleConnect, string userIp)
    {
        if (!toggleConnect)
        {
            return DnetLinkStatus.Unavailable;
        }
        var role = node.RoleNormalized;
        if (role is "OVC" or "OVR")
        {
            return DnetLinkStatus.Service;
        }
        if (string.Equals(node.IpAddress, userIp, StringComparison.Ordinal))
        {
            return DnetLinkStatus.Local;
        }
        if (node.IsNodeOffline)
        {
            return DnetLinkStatus.Offline;
        }
        // With no next hop and no direct link there is no route, so the node is shown as timed out
        // before the Direct and Relay cases are tried.
        if (string.IsNullOrEmpty(node.Nexthop) && !node.IsP2p)
        {
            return DnetLinkStatus.Timeout;
        }
        if (node.IsP2p)
        {
            return DnetLinkStatus.Direct;
        }
        if (node.Status is { Length: > 0 })
        {
            return DnetLinkStatus.Relay;
        }
        return DnetLinkStatus.Timeout;
    }

    /// <summary>
    /// A Lancty of -1 counts as missing, and so does an empty string, JSON null or any non-number,
    /// non-string kind. A value of 0 is not missing; IsWaitingLatency treats it as pending.
    /// </summary>
    public static bool IsLanctyMissing(GroupNode node)
    {
        if (node.Lancty is not { } el)
        {
            return true;
        }
        return el.ValueKind switch
        {
            JsonValueKind.Null => true,
            JsonValueKind.String => string.IsNullOrEmpty(el.GetString()),
            JsonValueKind.Number => el.GetDouble() == -1,
            _ => true,
        };
    }

    /// <summary>
    /// A latency of 0, or -1 on a node whose status is "psp", means a measurement is still
    /// expected; these are the cases keyed MaxSafe − 1 above.
    /// </summary>
    public static bool IsWaitingLatency(GroupNode node) =>
        LanctyEquals(node, 0) ||
        (string.Equals(node.Status, "psp", StringComparison.OrdinalIgnoreCase) && LanctyEquals(node, -1));

    private static bool LanctyEquals(GroupNode node, double value) =>
        node.Lancty is { ValueKind: JsonValueKind.Number } el && el.GetDouble() == value;

    /// <summary>
    /// Returns null, never throws, for blank text, malformed JSON or a root that is not an object.
    /// Missing or non-string fields become null individually.
    /// </summary>
    public static DnetIpData? ParseIpData(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            return new DnetIpData(
                GetStringOrNull(root, "info1"),
                GetStringOrNull(root, "info2"),
                GetStringOrNull(root, "info3"),
                GetStringOrNull(root, "isp"),
                GetStringOrNull(root, "ip"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? GetStringOrNull(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return el.GetString();
    }

    /// <summary>
    /// A null node sequence yields an empty list. Each row's sort keys and status are fixed at
    /// build time, so changing toggleConnect or userIp needs a rebuild.
    /// </summary>
    public static IReadOnlyList<DnetRow> BuildRows(
        IEnumerable<GroupNode> nodes,
        bool toggleConnect,
        string userIp) =>
        (nodes ?? Array.Empty<GroupNode>()).Select(node => new DnetRow
        {
            Node = node,
            VirtualIpSort = GetVirtualIpSortValue(node),
            LatencySort = GetLatencySortValue(node, toggleConnect, userIp),
            LinkStatus = GetLinkStatus(node, toggleConnect, userIp),
            IpdataParsed = ParseIpData(node.Ipdata),
        }).ToList();

    private static readonly JsonSerializerOptions JsonOpts = ZalraDex.Services.Storage.JsonFileStore.Options;

    public static IReadOnlyList<GroupNode> MergeDelayed(
        IEnumerable<GroupNode> nodes,
        IReadOnlyList<DelayedNodeRow>? delayedRows)
    {
        // Copies a node by a JSON round trip so the merged values never alter the caller's node
        // objects; if deserialising gives null, the original node is used.
        GroupNode Clone(GroupNode node) =>
            JsonSerializer.Deserialize<GroupNode>(
                JsonSerializer.Serialize(node, JsonOpts), JsonOpts) ?? node;

        var list = (nodes ?? Array.Empty<GroupNode>()).ToList();
        if (delayedRows is not { Count: > 0 })
        {
            return list;
        }

        // When several delayed rows share a NodeIdHash, the last one wins; rows without a hash are
        // ignored.
        var delayById = new Dictionary<string, DelayedNodeRow>(StringComparer.Ordinal);
        foreach (var row in delayedRows)
        {
            if (!string.IsNullOrEmpty(row.NodeIdHash))
            {
                delayById[row.NodeIdHash] = row;
            }
        }
        if (delayById.Count == 0)
        {
            return list;
        }

        // Indexes nodes by Ip, falling back to IpAddress, so a trace's next-hop address can be
        // resolved to a node; with duplicate addresses the later node wins.
        var nodeByIp = new Dictionary<string, GroupNode>(StringComparer.Ordinal);
        foreach (var node in list)
        {
            var ip = node.Ip ?? node.IpAddress;
            if (!string.IsNullOrEmpty(ip))
            {
                nodeByIp[ip] = node;
            }
        }

        var merged = new List<GroupNode>(list.Count);
        foreach (var node in list)
        {
            // Nodes with no matching trace row are passed through unchanged and in their original
            // order.
            var key = node.Node ?? node.IdText;
            if (string.IsNullOrEmpty(key) || !delayById.TryGetValue(key, out var row))
            {
                merged.Add(node);
                continue;
            }

            var resolveNode = ResolveNexthop(row.Nexthop);
            var clone = Clone(node);
            // An unparseable latency becomes -1, which IsLanctyMissing reads as missing; Kcp and
            // RelayToTarget fall back to 0.
            clone.Lancty = MergedTraceElement(row.Lancty, -1);
            clone.Kcp = MergedTraceElement(row.Kcp, 0);
            clone.Sockaddr = row.Sockaddr ?? clone.Sockaddr;
            clone.Status = row.Status ?? clone.Status;
            clone.RelayToTarget = MergedTraceElement(row.RelayToTarget, 0);
            // Next-hop fields are always overwritten, even when the trace has no next hop, so a
            // stale route never survives the merge.
            clone.Nexthop = row.Nexthop ?? string.Empty;
            clone.NexthopOs = resolveNode?.Os ?? string.Empty;
            clone.NexthopType = resolveNode is null ? string.Empty : resolveNode.RoleNormalized;
            merged.Add(clone);
        }

        return merged;

        // Tries the address with any ":port" suffix removed, then the raw text, before giving up
        // with null.
        GroupNode? ResolveNexthop(string? nexthop)
        {
            if (string.IsNullOrEmpty(nexthop))
            {
                return null;
            }

            var ip = nexthop.Contains(':')
                ? nexthop[..nexthop.IndexOf(':')]
                : nexthop;
            return nodeByIp.TryGetValue(ip, out var byMapped)
                ? byMapped
                : nodeByIp.TryGetValue(nexthop, out var byRaw)
                    ? byRaw
                    : null;
        }
    }

    /// <summary>
    /// Parses the text as an integer and stores it as a JSON number element, the same shape the
    /// node fields hold when read from JSON.
    /// </summary>
    internal static JsonElement? MergedTraceElement(string? raw, int fallback)
    {
        var n = int.TryParse(raw, out var parsed) ? parsed : fallback;
        return JsonSerializer.SerializeToElement(n);
    }

    public static IEnumerable<DnetRow> FilterRowsByRole(IEnumerable<DnetRow> rows, string? filterRoleCode)
    {
        if (string.IsNullOrEmpty(filterRoleCode) || filterRoleCode == "All")
        {
            return rows;
        }
        // "GateWay" is not a stored role; it selects client nodes whose OS is "router", in any
        // letter case.
        if (filterRoleCode == "GateWay")
        {
            return rows.Where(r => r.Node.RoleNormalized == "CLIENT" && string.Equals(r.Node.Os, "router", StringComparison.OrdinalIgnoreCase));
        }
        return rows.Where(r => r.Node.RoleNormalized == filterRoleCode.ToUpperInvariant());
    }

    /// <summary>
    /// OVC nodes always count as online, so they appear only in the online view.
    /// </summary>
    public static IEnumerable<DnetRow> FilterRowsByOnlineMode(IEnumerable<DnetRow> rows, bool showOnline) =>
        rows.Where(r => showOnline
            ? r.Node.RoleNormalized == "OVC" || r.Node.ConnetStatus == "online"
            : r.Node.RoleNormalized != "OVC" && r.Node.ConnetStatus != "online");

    public static IEnumerable<DnetRow> FilterRowsByOS(IEnumerable<DnetRow> rows, string? osCode)
    {
        if (string.IsNullOrEmpty(osCode) || osCode == "all")
        {
            return rows;
        }

        // osCode is compared as given against the lower-cased OS, so it has to be passed in lower
        // case to match anything.
        return rows.Where(r => string.Equals((r.Node.Os ?? string.Empty).ToLowerInvariant(), osCode, StringComparison.Ordinal));
    }

    /// <summary>
    /// Case-insensitive substring search across IP, memo, ID text and creator; leading and trailing
    /// spaces in the keyword are ignored.
    /// </summary>
    public static IEnumerable<DnetRow> FilterRowsByKeyword(IEnumerable<DnetRow> rows, string? keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return rows;
        }

        var normalized = keyword.Trim().ToLowerInvariant();
        return rows.Where(r =>
        {
            var n = r.Node;
            return (n.Ip ?? n.IpAddress ?? string.Empty).ToLowerInvariant().Contains(normalized) ||
                   (n.Memo ?? string.Empty).ToLowerInvariant().Contains(normalized) ||
                   (n.IdText ?? string.Empty).ToLowerInvariant().Contains(normalized) ||
                   (n.CreatedBy ?? string.Empty).ToLowerInvariant().Contains(normalized);
        });
    }

    public static IEnumerable<DnetRow> FilterRowsBySelectedUsers(IEnumerable<DnetRow> rows, IReadOnlyList<string> selectedUsers)
    {
        if (selectedUsers.Count == 0)
        {
            return rows;
        }

        // OVC and OVR nodes stay visible whichever users are selected.
        return rows.Where(r =>
            r.Node.RoleNormalized is "OVC" or "OVR" ||
            selectedUsers.Contains(r.Node.CreatedBy ?? string.Empty));
    }

    /// <summary>
    /// Ordering is by the creator's role priority, then online before offline; OrderBy is stable,
    /// so ties keep their incoming order.
    /// </summary>
    public static IReadOnlyList<DnetRow> SortRowsByRoleAndOnline(
        IEnumerable<DnetRow> rows,
        IReadOnlyList<GroupUser> userList) =>
        rows
            .OrderBy(r => GetRolePriority(GetUserRoleByCreatedBy(r.Node.CreatedBy, userList)))
            .ThenByDescending(r => r.Node.ConnetStatus == "online")
            .ToList();

    public static IReadOnlyList<DnetRow> BuildFilteredRows(
        IEnumerable<DnetRow> rows,
        string? filterRoleCode,
        bool showOnline,
        string? osCode,
        string? keyword,
        IReadOnlyList<string> selectedUsers,
        IReadOnlyList<GroupUser> userList)
    {
        // The filters are lazy and chain one into the next; nothing is evaluated until the sort
        // materialises the list.
        var filtered = FilterRowsBySelectedUsers(
            FilterRowsByKeyword(
                FilterRowsByOS(
                    FilterRowsByOnlineMode(
                        FilterRowsByRole(rows, filterRoleCode),
                        showOnline),
                    osCode),
                keyword),
            selectedUsers);

        return SortRowsByRoleAndOnline(filtered, userList);
    }

    /// <summary>
    /// The unit index is floor(log base 1024 of bytes), so 1536 gives index 1 and "1.5 KB". Values
    /// under one byte give a negative index and "0 B". Sizes past TB stay in TB, so 1024⁵ shows as
    /// "1024 TB".
    /// </summary>
    public static string FormatBytes(double bytes)
    {
        if (bytes <= 0 || !double.IsFinite(bytes))
        {
            return "0 B";
        }

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        var i = (int)Math.Floor(Math.Log(bytes) / Math.Log(1024));
        if (i < 0)
        {
            return "0 B";
        }
        if (i >= sizes.Length)
        {
            i = sizes.Length - 1;
        }
        var value = bytes / Math.Pow(1024, i);
        return $"{Math.Round(value, 2)} {sizes[i]}";
    }

    /// <summary>
    /// An absent, zero or negative timestamp, or one outside the range DateTimeOffset accepts,
    /// returns the no-record text. A time in the future reads as just now.
    /// </summary>
    public static string FormatLastOnlineText(GroupNode node, DateTime? now = null)
    {
        var timestampMs = ParseTimestampMs(node.HeartTime);
        if (timestampMs is null or <= 0)
        {
            return "暂无记录";
        }

        DateTime target;
        try
        {
            target = DateTimeOffset.FromUnixTimeMilliseconds(timestampMs.Value).LocalDateTime;
        }
        catch (ArgumentOutOfRangeException)
        {
            return "暂无记录";
        }

        var diffMs = (now ?? DateTime.Now) - target;
        if (diffMs.TotalMilliseconds < 0)
        {
            return "刚刚";
        }

        // Years and months are counted as 365 and 30 days; below that the largest whole unit is
        // used, so 90 minutes gives "1小时前".
        if (diffMs.TotalDays >= 365)
        {
            return $"{(int)(diffMs.TotalDays / 365)}年前";
        }
        if (diffMs.TotalDays >= 30)
        {
            return $"{(int)(diffMs.TotalDays / 30)}个月前";
        }
        if (diffMs.TotalHours >= 24)
        {
            return $"{(int)diffMs.TotalDays}天前";
        }
        if (diffMs.TotalMinutes >= 60)
        {
            return $"{(int)diffMs.TotalHours}小时前";
        }
        if (diffMs.TotalSeconds >= 60)
        {
            return $"{(int)diffMs.TotalMinutes}分钟前";
        }
        if (diffMs.TotalSeconds >= 1)
        {
            return $"{(int)diffMs.TotalSeconds}秒前";
        }

        return "刚刚";
    }

    /// <summary>
    /// Takes the timestamp as a JSON number or a string, with "--" or blank meaning absent. Numbers
    /// below 10¹² are read as seconds and scaled to milliseconds, so 1700000000 becomes
    /// 1700000000000. Text that is not numeric is tried as a date.
    /// </summary>
    private static long? ParseTimestampMs(JsonElement? value)
    {
        if (value is not { } el)
        {
            return null;
        }

        var text = el.ValueKind == JsonValueKind.String ? el.GetString() : el.GetRawText();
        text ??= string.Empty;
        var trimmed = text.Trim();
        if (trimmed.Length == 0 || trimmed == "--")
        {
            return null;
        }

        if (double.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out var numeric))
        {
            if (double.IsNaN(numeric))
            {
                return null;
            }
            var n = (long)numeric;
            return n < 1_000_000_000_000 ? n * 1000 : n;
        }

        if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
        {
            return parsed.ToUnixTimeMilliseconds();
        }

        return null;
    }
}
