/*
 * Builds and filters the rows of a device table. BuildRows turns each ClientNode into a DeviceRow,
 * using the GroupItem list and the comma-separated "linkGroup" extra. A group counts for a device
 * when the two share a node key (member) or when its id appears in linkGroup (link-only). Rows are
 * then sorted online first, connected next, then by name. FilterRows applies an online/offline tab
 * and a lowercase substring query to the text fields BuildRow filled in. Most text goes through
 * GetText, which yields "--" when every candidate is blank, and later checks compare against that
 * placeholder.
 */
using System.Globalization;
using System.Text.Json;
using ZalraDex.Models;

namespace ZalraDex.Pages.MyDevices;

/// <summary>设备表格行数据（与 Vue deviceTable 的一行对齐）。</summary>
internal sealed class DeviceRow
{
    /// <summary>
    /// Compared after trimming and lowercasing, so case and surrounding spaces don't matter. It is
    /// skipped when scanning groups, parsing link ids and counting connected groups.
    /// </summary>
    public const string DefaultEdgeGroup = "__brivivio.cn__";

    /// <summary>
    /// First non-blank of Mac, id, feature id and "nodeIdHash"; otherwise the device's position in
    /// the input sequence.
    /// </summary>
    public required string Key { get; init; }
    public required ClientNode Node { get; init; }
    /// <summary>
    /// Member groups come first, then link-only groups, with duplicates removed by normalized group
    /// id.
    /// </summary>
    public required IReadOnlyList<DeviceGroupRef> Groups { get; init; }
    public required string LinkGroupNames { get; init; }
    /// <summary>
    /// The first two linked groups; HiddenGroupCount counts the rest, so 5 linked groups give 2
    /// visible and 3 hidden.
    /// </summary>
    public required IReadOnlyList<DeviceGroupRef> VisibleGroups { get; init; }
    public required int HiddenGroupCount { get; init; }
    /// <summary>分组菜单可继续连接的分组。</summary>
    public required IReadOnlyList<DeviceGroupRef> ConnectedDisplayGroups { get; init; }
    /// <summary>
    /// The first mapped group whose id is in linkGroup. If none matches but linkGroup is non-empty,
    /// a ref built from the first link id, using the id as its name.
    /// </summary>
    public required DeviceGroupRef? ConnectedGroup { get; init; }
    /// <summary>连接按钮要连接到的分组（已连接的分组，否则设备已有分组之一）。</summary>
    public required DeviceGroupRef? ActionGroup { get; init; }
    /// <summary>
    /// True whenever linkGroup lists any non-default id, even if no known group carries that id.
    /// </summary>
    public required bool IsConnected { get; init; }
    /// <summary>
    /// True when the connecting callback reports any mapped group or the connected group.
    /// </summary>
    public required bool IsLoading { get; init; }
    public required bool IsOnline { get; init; }
    public required string NodeNameText { get; init; }
    public required string Name { get; init; }
    public required string Alias { get; init; }
    public required string EdgeVersion { get; init; }
    public required string Ip { get; init; }
    public required bool IsCurrentMachine { get; init; }
    public required string Role { get; init; }
    public required string Os { get; init; }
    public required string Location { get; init; }
    public required string Creator { get; init; }
    public required string LastOnlineText { get; init; }
    public required string ActivityText { get; init; }
    public required string DisabledReason { get; init; }
    /// <summary>是否还有可继续连接的分组（设备已加入的分组不算入此项）。</summary>
    public required bool HasConnectableGroups { get; init; }
    /// <summary>「继续连接」不可用时的原因（与 Vue moreDisabledReason 对齐）。</summary>
    public required string ConnectMoreDisabledReason { get; init; }

    /// <summary>
    /// A group is default if its id, GroupName or Name equals the constant.
    /// </summary>
    private static bool IsDefaultGroup(GroupItem g) =>
        Normalize(g.GroupId) == DefaultEdgeGroup ||
        Normalize(g.GroupName) == DefaultEdgeGroup ||
        Normalize(g.Name) == DefaultEdgeGroup;

    /// <summary>
    /// True when any key of the group's node appears among the device's keys.
    /// </summary>
    private static bool SameNode(ClientNode a, GroupNode b) =>
        b.NodeKeys.Any(key => a.NodeKeys.Contains(key));

    /// <summary>MyDevicesPanel.vue buildRows — 在线优先排序。</summary>
    public static List<DeviceRow> BuildRows(
        IEnumerable<ClientNode> devices,
        IReadOnlyList<GroupItem> groups,
        string currentIp,
        Func<ClientNode, string, bool> isGroupConnecting)
    {
        // Rows are built in input order; the running index only feeds the Key fallback.
        var rows = new List<DeviceRow>();
        var index = 0;
        foreach (var device in devices)
            rows.Add(BuildRow(device, index++, groups, currentIp, isGroupConnecting));

        // List.Sort is not stable, so rows that tie on all three criteria may change relative
        // order between builds.
        rows.Sort((a, b) =>
        {
            // Subtracting a from b puts true before false. For example, a offline and b online
            // gives 1, so b sorts first.
            var online = (b.IsOnline ? 1 : 0) - (a.IsOnline ? 1 : 0);
            if (online != 0) return online;
            var connected = (b.IsConnected ? 1 : 0) - (a.IsConnected ? 1 : 0);
            if (connected != 0) return connected;
            return string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
        });
        return rows;
    }

    /// <summary>MyDevicesPanel.vue filteredDevices（关键字 + 在线/离线 Tab）。</summary>
    public static List<DeviceRow> FilterRows(
        IReadOnlyList<DeviceRow> rows,
        string? filterText,
        string? statusFilter)
    {
        // Both inputs are normalized, so " Online " selects the online tab. Any other status value
        // applies no status filter. An empty query keeps every row that passes the status check.
        var query = Normalize(filterText);
        var status = Normalize(statusFilter);

        return rows.Where(row =>
        {
            if (status == "online" && !row.IsOnline) return false;
            if (status == "offline" && row.IsOnline) return false;
            if (query.Length == 0) return true;

            return MatchesQuery(row, query);
        }).ToList();
    }

    /// <summary>
    /// The query is already lowercase, and each field is normalized before the substring test.
    /// Fields that fell back to "--" will match a query such as "-".
    /// </summary>
    private static bool MatchesQuery(DeviceRow row, string query) =>
        Normalize(row.Name).Contains(query) ||
        Normalize(row.Ip).Contains(query) ||
        Normalize(row.Role).Contains(query) ||
        Normalize(row.Os).Contains(query) ||
        Normalize(row.Location).Contains(query) ||
        Normalize(row.NodeNameText).Contains(query) ||
        Normalize(row.Creator).Contains(query) ||
        Normalize(row.EdgeVersion).Contains(query) ||
        Normalize(row.LinkGroupNames).Contains(query) ||
        row.Groups.Any(g => Normalize(g.FullName).Contains(query));

    public static int OnlineCount(IReadOnlyList<DeviceRow> rows) =>
        rows.Count(r => r.IsOnline);

    /// <summary>MyDevicesPanel.vue connectedGroupCount — 排除 __brivivio.cn__。</summary>
    public static int ConnectedGroupCount(IEnumerable<string> connectList)
    {
        // Blank and default ids are skipped, but duplicates count each time. For example, ["a",
        // "", default, "a"] gives 2.
        var count = 0;
        foreach (var id in connectList)
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            if (Normalize(id) == DefaultEdgeGroup) continue;
            count++;
        }

        return count;
    }

    /// <summary>与 Vue isCurrentMachineDevice — Mac 或 featureobjId 比对本机。</summary>
    public static bool IsCurrentMachineDevice(ClientNode device, string machineId, string currentFeatureId)
    {
        // A match on either the Mac or the feature id is enough. Both sides must be non-empty, so
        // two blank values never count as the same machine.
        var deviceMac = Normalize(machineId);
        var deviceFeature = Normalize(currentFeatureId);
        var devMac = Normalize(device.Mac);
        var devFeature = Normalize(device.FeatureobjIdText);
        return (deviceMac.Length > 0 && devMac.Length > 0 && deviceMac == devMac) ||
               (deviceFeature.Length > 0 && devFeature.Length > 0 && deviceFeature == devFeature);
    }

    /// <summary>
    /// Splits on commas, trims each part, and drops empty parts and the default id. Original casing
    /// and duplicates are kept: "g1, ,G2" gives ["g1", "G2"].
    /// </summary>
    public static List<string> ParseLinkGroupIds(string? value)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(value)) return list;
        foreach (var part in value.Split(','))
        {
            var id = part.Trim();
            if (id.Length == 0) continue;
            if (Normalize(id) == DefaultEdgeGroup) continue;
            list.Add(id);
        }

        return list;
    }

    /// <summary>从 PeerInfo 地址中提取主机（去掉端口与方括号），用于与本机 IP 对比。</summary>
    public static string NormalizeIpHost(string? value)
    {
        // "--" is the placeholder produced by GetText and FormatIp, so it is treated as no
        // address.
        var t = (value ?? string.Empty).Trim();
        if (t.Length == 0 || t == "--") return string.Empty;

        // [IPv6]:port 或 [IPv6]，保留方括号内 IPv6 供对比
        if (t.StartsWith('['))
        {
            // "[::1]:8080" has its bracket at 4 and yields "::1". With no closing bracket, or with
            // "[]", the brackets are only trimmed, so "[::1" also gives "::1".
            var close = t.IndexOf(']');
            if (close > 1) return t.Substring(1, close - 1);
            return t.Trim('[', ']');
        }

        var host = t.Split('/')[0];
        var schemeEnd = host.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0) host = host.Substring(schemeEnd + 3);

        // IPv6 无方括号且非 URL 时不裁剪（含多个冒号）
        if (host.Count(c => c == ':') == 1 && host.Contains('.'))
            host = host.Split(':')[0];

        return host;
    }

    /// <summary>
    /// Both sides are reduced to a bare host and compared with case-sensitive string equality. An
    /// empty side never matches, so two missing addresses are not treated as the same.
    /// </summary>
    public static bool IsSameIp(string? left, string? right)
    {
        var l = NormalizeIpHost(left);
        var r = NormalizeIpHost(right);
        return l.Length > 0 && r.Length > 0 && l == r;
    }

    private static DeviceRow BuildRow(
        ClientNode node,
        int index,
        IReadOnlyList<GroupItem> groups,
        string currentIp,
        Func<ClientNode, string, bool> isGroupConnecting)
    {
        // Link ids come from the node's "linkGroup" extra, with the default id already removed.
        var connectedIds = ParseLinkGroupIds(node.ExtraString("linkGroup"));
        var matchedGroups = new List<GroupItem>();
        var linkOnlyGroups = new List<GroupItem>();

        // 逐组遍历：跳过默认组
        foreach (var g in groups)
        {
            if (IsDefaultGroup(g)) continue;
            var nodes = g.Nodes;

            // Membership by node key wins: a group the device belongs to is never also recorded as
            // link-only.
            var inNodes = nodes.Any(n => SameNode(node, n));
            if (inNodes)
            {
                matchedGroups.Add(g);
                continue;
            }

            var gid = Normalize(g.GroupId);
            // A group with a blank id can never be link-only, because its normalized id is empty.
            if (gid.Length > 0 && connectedIds.Any(id => Normalize(id) == gid))
                linkOnlyGroups.Add(g);
        }

        var mapped = new List<DeviceGroupRef>();
        var seen = new HashSet<string>();
        foreach (var g in matchedGroups.Concat(linkOnlyGroups))
        {
            // Members are added before link-only groups, so a member entry wins a duplicate. Blank
            // ids normalize to "", so only the first group with a blank id is kept. The display
            // name falls back from GroupName to Name to the id.
            if (!seen.Add(Normalize(g.GroupId))) continue;
            var groupName = GetText(g.GroupName, g.Name, g.GroupId);
            mapped.Add(new DeviceGroupRef(g.GroupId ?? string.Empty, groupName, Shorten(groupName)));
        }

        // 「已建立连接」展示 linkGroup 中的分组，不依赖全量分组 API
        var connectedMapped = new List<DeviceGroupRef>();
        // Keeps mapped order for the linked groups that are known from the group list.
        foreach (var g in mapped)
        {
            if (connectedIds.Any(id => Normalize(id) == Normalize(g.GroupId)))
            {
                connectedMapped.Add(g);
                continue;
            }
        }

        // Any link id with no known group is still shown, using the raw id as its name.
        foreach (var id in connectedIds)
        {
            if (connectedMapped.Any(d => Normalize(d.GroupId) == Normalize(id))) continue;
            var groupName = GetText(id);
            connectedMapped.Add(new DeviceGroupRef(id, groupName, Shorten(groupName)));
        }

        DeviceGroupRef? connectedGroup = null;
        foreach (var g in mapped)
        {
            if (connectedIds.Any(id => Normalize(id) == Normalize(g.GroupId)))
            {
                connectedGroup = g;
                break;
            }
        }

        if (connectedGroup == null && connectedIds.Count > 0)
        {
            var id = connectedIds[0];
            connectedGroup = new DeviceGroupRef(id, id, Shorten(id));
        }

        // ActionGroup is null only when the device has no mapped groups and no link ids. That case
        // adds the "not joined" reason to DisabledReason.
        var actionGroup = connectedGroup ?? mapped.FirstOrDefault();
        var isConnected = connectedIds.Count > 0;
        // The callback receives the raw, un-normalized GroupId of each group.
        var loading = mapped.Any(g => isGroupConnecting(node, g.GroupId)) ||
                      (connectedGroup != null && isGroupConnecting(node, connectedGroup.GroupId));
        var online = IsOnlineOf(node);
        // Fallback order for the display name; ShortId contributes the last six characters of the
        // id.
        var name = GetText(
            node.ExtraString("computerName"),
            node.Memo,
            node.NodeName,
            node.ExtraString("name"),
            node.FeatureobjName,
            ShortId(node.IdText),
            "Unnamed device");
        // The alias ends with the resolved name, so it is empty only if the name is.
        var alias = GetText(
            node.ExtraString("alias"),
            node.ExtraString("nickName"),
            node.ExtraString("hostName"),
            node.ExtraString("remark"),
            name);
        var ip = FormatIp(node);
        // "platform" is read only when the "os" lookup yields null. GetOsType maps anything
        // unrecognized, including blank, to "linux".
        var os = GetOsType(node.ExtraString("os") ?? node.ExtraString("platform"));
        var role = GetText(node.Role, node.NodeRole, "Client");
        // The empty final candidate makes GetText return "--". ToTimestamp rejects that, so a
        // device with no time fields shows "--".
        var lastOnline = FormatRelativeTime(GetText(
            node.ExtraString("heartTime"),
            node.ExtraString("lastOnlineTime"),
            node.ExtraString("lastOnlineAt"),
            node.ExtraString("onlineTime"),
            node.ExtraString("updateTime"),
            node.ExtraString("updatedAt"),
            node.ExtraString("createTime"),
            string.Empty));

        // True if some mapped group is not yet linked. For example, groups A and B with linkGroup
        // "A" give true because of B.
        var hasConnectableGroups = mapped.Any(g =>
            connectedIds.All(id => Normalize(id) != Normalize(g.GroupId)));

        return new DeviceRow
        {
            Key = GetText(node.Mac, node.IdText, node.FeatureobjIdText, node.ExtraString("nodeIdHash"), index.ToString(CultureInfo.InvariantCulture)),
            Node = node,
            Groups = mapped,
            LinkGroupNames = connectedMapped.Count > 0
                ? string.Join(", ", connectedMapped.Select(g => g.FullName))
                : "--",
            VisibleGroups = connectedMapped.Take(2).ToList(),
            HiddenGroupCount = Math.Max(0, connectedMapped.Count - 2),
            ConnectedDisplayGroups = connectedMapped,
            ConnectedGroup = connectedGroup,
            ActionGroup = actionGroup,
            IsConnected = isConnected,
            IsLoading = loading,
            IsOnline = online,
            NodeNameText = GetText(node.NodeName),
            Name = name,
            Alias = alias,
            EdgeVersion = GetText(node.ExtraString("edgeVersion")),
            Ip = ip,
            IsCurrentMachine = IsSameIp(ip, currentIp),
            Role = role,
            Os = os,
            Location = GetText(
                ParseIpLocation(node),
                node.ExtraString("location"),
                node.ExtraString("region"),
                node.ExtraString("city"),
                node.ExtraString("institutionName"),
                node.ExtraString("partyGroupName")),
            Creator = GetText(
                node.ExtraString("createdBy"),
                node.ExtraString("creator"),
                node.ExtraString("userName"),
                node.ExtraString("owner")),
            LastOnlineText = lastOnline,
            ActivityText = isConnected && online ? "当前已建立连接" : $"上次在线 {lastOnline}",
            DisabledReason = BuildDisabledReason(role, online, loading, actionGroup is not null),
            HasConnectableGroups = hasConnectableGroups,
            ConnectMoreDisabledReason = BuildConnectMoreDisabledReason(role, online, loading, hasConnectableGroups)
        };
    }

    /// <summary>
    /// Matching conditions are joined with a full-width semicolon, so an empty string means none
    /// applied. The role is compared to "OVC" case-sensitively.
    /// </summary>
    private static string BuildDisabledReason(string role, bool online, bool isLoading, bool hasActionGroup)
    {
        var reasons = new List<string>();
        if (role == "OVC") reasons.Add("OVC 节点不支持手动连接");
        if (!hasActionGroup) reasons.Add("该设备暂未加入可连接的分组");
        if (!online) reasons.Add("节点离线不可操作");
        if (isLoading) reasons.Add("正在处理连接状态");
        return string.Join("；", reasons);
    }

    /// <summary>
    /// Same checks as BuildDisabledReason, except that having no unlinked group replaces having no
    /// action group.
    /// </summary>
    private static string BuildConnectMoreDisabledReason(
        string role,
        bool online,
        bool isLoading,
        bool hasConnectable)
    {
        var reasons = new List<string>();
        if (role == "OVC") reasons.Add("OVC 节点不支持手动连接");
        if (!hasConnectable) reasons.Add("暂无可继续连接的分组");
        if (!online) reasons.Add("节点离线不可操作");
        if (isLoading) reasons.Add("正在处理连接状态");
        return string.Join("；", reasons);
    }

    /// <summary>
    /// Returns the first value that is non-empty after trimming, trimmed. A literal "--" among the
    /// inputs is returned like any other text.
    /// </summary>
    internal static string GetText(params string?[] values)
    {
        foreach (var v in values)
        {
            var t = v?.Trim();
            if (!string.IsNullOrEmpty(t)) return t;
        }

        return "--";
    }

    /// <summary>
    /// Null becomes "", so callers can compare and test Length without null checks.
    /// </summary>
    internal static string Normalize(string? value) =>
        (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Keeps up to the last six characters: "abcdef123" gives "def123".
    /// </summary>
    private static string ShortId(string? value)
    {
        var t = (value ?? string.Empty).Trim();
        return t.Length <= 0 ? "--" : t[^Math.Min(6, t.Length)..];
    }

    /// <summary>
    /// Cuts only when the text is longer than head + tail + 3 (14 by default), so the result is
    /// never longer than the input. A 15-character text becomes 8 characters, "...", and the last
    /// 3. Null or empty gives "--".
    /// </summary>
    internal static string Shorten(string? value, int head = 8, int tail = 3)
    {
        var t = string.IsNullOrEmpty(value) ? "--" : value;
        return t.Length > head + tail + 3 ? t[..head] + "..." + t[^tail..] : t;
    }

    /// <summary>
    /// A non-blank "connetStatus" decides the result alone. Otherwise any true flag, or status text
    /// containing "online" or an unnegated "connected", marks the node online. The status chain
    /// takes the first non-null extra.
    /// </summary>
    internal static bool IsOnlineOf(ClientNode node)
    {
        var connectStatus = Normalize(node.ExtraString("connetStatus"));
        if (connectStatus.Length > 0) return connectStatus == "online";

        var status = Normalize(
            node.ExtraString("statusName") ??
            node.ExtraString("status") ??
            node.ExtraString("linkStatus") ??
            node.ExtraString("connectionStatus"));
        return node.ExtraFlag("online").GetValueOrDefault() ||
               node.ExtraFlag("isOnline").GetValueOrDefault() ||
               node.ExtraFlag("connected").GetValueOrDefault() ||
               status.Contains("online") ||
               (status.Contains("connected") && !status.Contains("disconnected") && !status.Contains("unconnected"));
    }

    /// <summary>
    /// The difference is clamped at 0, so future times read as "just now". Integer division
    /// truncates: 90,000 ms gives 1 minute. A month is 30 days and a year is 365 days.
    /// </summary>
    internal static string FormatRelativeTime(string? value)
    {
        var ts = ToTimestamp(value);
        if (ts == null) return "--";
        var diff = Math.Max(0, DateTimeOffset.Now.ToUnixTimeMilliseconds() - ts.Value);
        if (diff < 10_000) return "刚刚";
        if (diff < 60_000) return $"{diff / 1000}秒前";
        if (diff < 3_600_000) return $"{diff / 60_000}分钟前";
        if (diff < 86_400_000) return $"{diff / 3_600_000}小时前";
        if (diff < 30L * 24 * 3_600_000) return $"{diff / 86_400_000}天前";
        if (diff < 365L * 24 * 3_600_000) return $"{diff / (30L * 24 * 3_600_000)}个月前";
        return $"{diff / (365L * 24 * 3_600_000)}年前";
    }

    /// <summary>
    /// Numbers below 1e12 are taken as seconds and scaled to milliseconds, so 1,700,000,000 becomes
    /// 1.7e12. Larger numbers are taken as milliseconds already. Non-numeric text is parsed as a
    /// date.
    /// </summary>
    private static long? ToTimestamp(string? value)
    {
        var t = (value ?? string.Empty).Trim();
        if (t.Length == 0 || t == "--") return null;
        if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var num) && !double.IsNaN(num))
            return (long)(num < 1e12 ? num * 1000 : num);

        if (DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return dt.ToUnixTimeMilliseconds();
        return null;
    }

    /// <summary>
    /// Joins the string values of info1 to info3 from the "ipdata" JSON with spaces. Any parse
    /// error, a non-object root or a non-string value falls to empty, which GetText then skips.
    /// </summary>
    private static string ParseIpLocation(ClientNode node)
    {
        var raw = node.ExtraString("ipdata");
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var parts = new[]
            {
                root.TryGetProperty("info1", out var p1) ? p1.GetString() : null,
                root.TryGetProperty("info2", out var p2) ? p2.GetString() : null,
                root.TryGetProperty("info3", out var p3) ? p3.GetString() : null
            };
            return string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The port is appended unless it is blank or "0". With no address, "--" is returned with no
    /// port.
    /// </summary>
    private static string FormatIp(ClientNode node)
    {
        var ip = GetText(node.IpAddress, node.ExtraString("ip"), node.ExtraString("localIp"), node.ExtraString("privateIp"));
        var port = (node.ExtraString("port") ?? string.Empty).Trim();
        return ip != "--" && port.Length > 0 && port != "0" ? $"{ip}:{port}" : ip;
    }

    /// <summary>
    /// Mac is checked before Windows because "darwin" contains "win".
    /// </summary>
    internal static string GetOsType(string? value)
    {
        var t = Normalize(value);
        if (t.Contains("mac") || t.Contains("darwin")) return "macos";
        if (t.Contains("win")) return "windows";
        return "linux";
    }
}
