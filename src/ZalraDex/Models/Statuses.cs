/*
 * Data models deserialized with System.Text.Json for register status, wallet, group member and
 * device node payloads. Each keeps unmapped JSON properties in an Extra dictionary, so derived
 * properties can pick out loosely typed fields such as id. Fields whose JSON type varies are kept
 * as JsonElement and become text through JsonElementText.Of, or booleans and numbers through
 * GroupNode's private helpers. The JsonIgnore members derive display text, identity keys, online
 * state and expiry from the raw fields and never write back to them; only NodeKeys caches its
 * result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalraDex.Models;

/// <summary>
/// 操作记录项通用结构：{title, message, 附加键...}。
/// </summary>
public sealed class RegisterOperationLog
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// JsonExtensionData collects every property other than title, so message and any further keys
    /// land here.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// message has no typed property and is read from the extension data; the result is null when
    /// Extra is missing or lacks the key.
    /// </summary>
    [JsonIgnore]
    public string? MessageText =>
        Extra is not null && Extra.TryGetValue("message", out var el) ? JsonElementText.Of(el) : null;
}

// =====================================================================
// Registers 节点状态
// =====================================================================

/// <summary>
/// 注册状态项；statusId == 340 表示钱包已创建。
/// </summary>
public sealed class RegisterStatus
{
    [JsonPropertyName("statusId")]
    public int StatusId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>操作记录列表，展示取最后一条非空 title。</summary>
    [JsonPropertyName("operationLogs")]
    public List<RegisterOperationLog>? OperationLogs { get; set; } = new();

    /// <summary>附加字段，其中可含裸 "id"。</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public bool IsWalletCreated => StatusId == 340;

    /// <summary>
    /// RegisterStatus has no typed id property, so a bare id lands in Extra and is read back here
    /// as text.
    /// </summary>
    [JsonIgnore]
    public string? IdText =>
        Extra is not null && Extra.TryGetValue("id", out var el) ? JsonElementText.Of(el) : null;

    /// <summary>operationLogs 中最后一条非空 title。</summary>
    [JsonIgnore]
    public string? LastOperationTitle
    {
        get
        {
            // A null or empty list falls through to null.
            if (OperationLogs is { Count: > 0 })
            {
                // Scans backwards so the newest non-empty title wins; a title made only of spaces
                // still counts as non-empty.
                for (var i = OperationLogs.Count - 1; i >= 0; i--)
                {
                    var t = OperationLogs[i].Title;
                    if (!string.IsNullOrEmpty(t))
                        return t;
                }
            }
            return null;
        }
    }
}

public sealed class WalletData
{
    [JsonPropertyName("walletValue")]
    public double WalletValue { get; set; }

    [JsonPropertyName("walletName")]
    public string? WalletName { get; set; }

    [JsonPropertyName("walletId")]
    public long WalletId { get; set; }
}

// =====================================================================
// Groups 群网列表 / 节点 Node
// =====================================================================

/// <summary>群成员：用 "userId" 字段，并带 userName/userDesc/role。</summary>
public sealed class GroupUser
{
    /// <summary>
    /// Kept as JsonElement so userId can arrive as either a string or a number; UserIdText converts
    /// it to text.
    /// </summary>
    [JsonPropertyName("userId")]
    public JsonElement? UserId { get; set; }

    [JsonPropertyName("userName")]
    public string? UserName { get; set; }

    [JsonPropertyName("userDesc")]
    public string? UserDesc { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public string? UserIdText => UserId.HasValue ? JsonElementText.Of(UserId.Value) : null;
}

/// <summary>
/// 设备节点；角色判断依次取 Role、NodeRole、Type。
/// </summary>
public sealed class GroupNode
{
    /// <summary>
    /// Backing cache for NodeKeys, filled on first read and never cleared, so later changes to the
    /// key fields are not reflected.
    /// </summary>
    [JsonIgnore]
    private List<string>? _nodeKeys;

    [JsonPropertyName("MAC")]
    public string? Mac { get; set; }

    [JsonPropertyName("mac")]
    public string? MacLower { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("nodeRole")]
    public string? NodeRole { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("ipAddress")]
    public string? IpAddress { get; set; }

    [JsonPropertyName("ip")]
    public string? Ip { get; set; }

    [JsonPropertyName("featureobjName")]
    public string? FeatureobjName { get; set; }

    [JsonPropertyName("nodeName")]
    public string? NodeName { get; set; }

    [JsonPropertyName("memo")]
    public string? Memo { get; set; }

    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; set; }

    [JsonPropertyName("userName")]
    public string? UserName { get; set; }

    [JsonPropertyName("statusName")]
    public string? StatusName { get; set; }

    [JsonPropertyName("statusId")]
    public JsonElement? StatusId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("linkStatus")]
    public string? LinkStatus { get; set; }

    [JsonPropertyName("connectionStatus")]
    public string? ConnectionStatus { get; set; }

    [JsonPropertyName("online")]
    public JsonElement? Online { get; set; }

    [JsonPropertyName("isOnline")]
    public JsonElement? IsOnline { get; set; }

    [JsonPropertyName("connected")]
    public JsonElement? Connected { get; set; }

    [JsonPropertyName("isConnect")]
    public JsonElement? IsConnect { get; set; }

    [JsonPropertyName("onlineStatus")]
    public JsonElement? OnlineStatus { get; set; }

    [JsonPropertyName("id")]
    public JsonElement? Id { get; set; }

    [JsonPropertyName("connetStatus")]
    public string? ConnetStatus { get; set; }

    [JsonPropertyName("lancty")]
    public JsonElement? Lancty { get; set; }

    [JsonPropertyName("relayToTarget")]
    public JsonElement? RelayToTarget { get; set; }

    [JsonPropertyName("nexthop")]
    public string? Nexthop { get; set; }

    [JsonPropertyName("nexthopOs")]
    public string? NexthopOs { get; set; }

    [JsonPropertyName("nexthopType")]
    public string? NexthopType { get; set; }

    [JsonPropertyName("os")]
    public string? Os { get; set; }

    [JsonPropertyName("ipdata")]
    public string? Ipdata { get; set; }

    [JsonPropertyName("ipinfo")]
    public string? Ipinf { get; set; }

    [JsonPropertyName("heartTime")]
    public JsonElement? HeartTime { get; set; }

    [JsonPropertyName("kcp")]
    public JsonElement? Kcp { get; set; }

    [JsonPropertyName("isContainer")]
    public JsonElement? IsContainer { get; set; }

    [JsonPropertyName("computerName")]
    public string? ComputerName { get; set; }

    [JsonPropertyName("sockaddr")]
    public string? Sockaddr { get; set; }

    [JsonPropertyName("port")]
    public JsonElement? Port { get; set; }

    [JsonPropertyName("subnet")]
    public string? Subnet { get; set; }

    [JsonPropertyName("subnet_devices")]
    public JsonElement? SubnetDevices { get; set; }

    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; set; }

    [JsonPropertyName("edgeVersion")]
    public string? EdgeVersion { get; set; }

    [JsonPropertyName("expireTime")]
    public JsonElement? ExpireTime { get; set; }

    [JsonPropertyName("billingStatus")]
    public string? BillingStatus { get; set; }

    [JsonPropertyName("now")]
    public JsonElement? Now { get; set; }

    [JsonPropertyName("linkGroup")]
    public string? LinkGroup { get; set; }

    [JsonPropertyName("node")]
    public string? Node { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Prefers the MAC field and falls back to mac only when MAC is null or empty.
    /// </summary>
    [JsonIgnore] public string? EffectiveMac => string.IsNullOrEmpty(Mac) ? MacLower : Mac;

    /// <summary>
    /// Only null moves the chain on, so an empty Role yields "" even when NodeRole is set; for
    /// example, Role null with NodeRole " ovc " gives "OVC".
    /// </summary>
    [JsonIgnore] public string RoleNormalized => (Role ?? NodeRole ?? Type ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>featureobjId，缺省取 id（兼容字符串与数字）。</summary>
    [JsonIgnore] public string? FeatureobjIdText => ExtraText("featureobjId") ?? ExtraText("id");

    /// <summary>
    /// Public wrapper over ExtraText, so callers can read any unmapped key as text.
    /// </summary>
    public string? ExtraString(string key) => ExtraText(key);

    /// <summary>
    /// 节点身份键集合：MAC、id、featureobjId、nodeId、钱包地址等任一形式。
    /// </summary>
    [JsonIgnore] public IReadOnlyList<string> NodeKeys => _nodeKeys ??= NodeKeyList.Build(
        Mac, MacLower, IdText, FeatureobjIdText,
        ExtraString("nodeId"), ExtraString("nodeid"), ExtraString("featureobjIdTo"),
        ExtraString("walletAddress"), ExtraString("nodeIdHash"));

    /// <summary>
    /// Returns null when Extra is absent or lacks the key.
    /// </summary>
    private string? ExtraText(string key) =>
        Extra is not null && Extra.TryGetValue(key, out var el) ? JsonElementText.Of(el) : null;

    /// <summary>
    /// 节点是否在线：优先看状态文本字段（statusName/status/linkStatus/connectionStatus），
    /// 否则看布尔/数值型字段。
    /// </summary>
    [JsonIgnore]
    public bool IsOnlineNode
    {
        get
        {
            // The four text fields are checked in this order, and a match in any of them returns
            // true before the flag fields are consulted.
            string?[] strings = [StatusName, Status, LinkStatus, ConnectionStatus];
            foreach (var s in strings)
            {
                var l = s?.ToLowerInvariant();
                // Substring tests after lowercasing: "Online" and "p2p-online" match, while
                // "disconnected" and "unconnected" are excluded even though they contain
                // "connected". "offline" matches neither test.
                if (!string.IsNullOrEmpty(l) && (l.Contains("online")
                    || (l.Contains("connected") && !l.Contains("disconnected") && !l.Contains("unconnected"))))
                    return true;
            }
            // The flag fields decide only when no text field matched, and any one truthy value is
            // enough.
            return Truthy(Online) || Truthy(IsOnline) || Truthy(Connected) || Truthy(IsConnect) || Truthy(OnlineStatus);
        }
    }

    /// <summary>
    /// A missing value, or JSON false, null, object or array, counts as false. Numbers count when
    /// non-zero, so 0.0 is false and 2 is true.
    /// </summary>
    private static bool Truthy(JsonElement? el)
    {
        if (el is not { } v) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => v.GetDouble() != 0,
            JsonValueKind.String => IsTruthyString(v.GetString()),
            _ => false,
        };
    }

    /// <summary>
    /// true, online and connected match in any letter case, but "1" must match exactly; strings
    /// such as "yes" or "0" are false.
    /// </summary>
    private static bool IsTruthyString(string? s) =>
        s is { } v && (v.Equals("true", StringComparison.OrdinalIgnoreCase)
            || v.Equals("online", StringComparison.OrdinalIgnoreCase)
            || v.Equals("connected", StringComparison.OrdinalIgnoreCase)
            || v == "1");

    /// <summary>
    /// A present id element wins; otherwise the node field is used when it is non-empty.
    /// </summary>
    [JsonIgnore]
    public string? IdText =>
        Id is { } id ? JsonElementText.Of(id) : (string.IsNullOrEmpty(Node) ? null : Node);

    /// <summary>
    /// Compares the raw Role exactly and ignores NodeRole and Type, so "ovc" does not count here.
    /// </summary>
    [JsonIgnore] public bool IsOvcNode => string.Equals(Role, "OVC", StringComparison.Ordinal);
    /// <summary>status 为 "p2p"（不分大小写）。</summary>
    [JsonIgnore] public bool IsP2p => string.Equals(Status, "p2p", StringComparison.OrdinalIgnoreCase);
    /// <summary>connetStatus 为空或为 online 视为在线。</summary>
    [JsonIgnore] public bool IsConnOnline => string.IsNullOrEmpty(ConnetStatus) || ConnetStatus == "online";
    /// <summary>
    /// Exact inverse of IsConnOnline; the comparison is case-sensitive, so "Online" counts as
    /// offline.
    /// </summary>
    [JsonIgnore] public bool IsNodeOffline => !string.IsNullOrEmpty(ConnetStatus) && ConnetStatus != "online";
    /// <summary>
    /// Uses the same truthiness rules as the online flags, so true, any non-zero number or the
    /// strings accepted by IsTruthyString mark a container.
    /// </summary>
    [JsonIgnore] public bool IsContainerNode => Truthy(IsContainer);
    /// <summary>
    /// Only a JSON number equal to 1 enables it; the string "1" or JSON true leave it false.
    /// </summary>
    [JsonIgnore] public bool KcpEnabled => Kcp is { ValueKind: JsonValueKind.Number } v && v.GetDouble() == 1;
    /// <summary>lancty 数值，非数值时为 null。</summary>
    [JsonIgnore] public double? LanctyValue => NumericOrNull(Lancty);
    /// <summary>
    /// A missing or non-numeric relayToTarget reads as 0.
    /// </summary>
    [JsonIgnore] public double RelayToTargetValue => NumericOrNull(RelayToTarget) ?? 0;

    [JsonIgnore]
    public string? PortText => Port is { } pv ? JsonElementText.Of(pv) : null;

    [JsonIgnore]
    public string NodeAddress
    {
        get
        {
            // ip wins over ipAddress; with neither field present the address shows as "--".
            var addr = !string.IsNullOrEmpty(Ip) ? Ip : !string.IsNullOrEmpty(IpAddress) ? IpAddress : "--";
            var p = PortText;
            return string.IsNullOrEmpty(p) || p == "0" ? addr : $"{addr}:{p}";
        }
    }

    /// <summary>
    /// Falls back from a non-blank memo to computerName, then to the last six characters of the id
    /// or featureobjId text, so "a1b2c3d4e5f6" shows as "d4e5f6". Ids of six characters or fewer
    /// are shown whole, and no id at all gives "--".
    /// </summary>
    [JsonIgnore]
    public string MemoDisplay => !string.IsNullOrWhiteSpace(Memo)
        ? Memo!
        : !string.IsNullOrEmpty(ComputerName)
            ? ComputerName!
            : (IdText ?? FeatureobjIdText) is { Length: > 6 } id ? id[^6..] : (IdText ?? FeatureobjIdText ?? "--");

    /// <summary>在线节点且 linkGroup 逗号分割后含该群 hash。</summary>
    public bool IsLinkedToGroup(string groupHash) =>
        IsConnOnline && !string.IsNullOrEmpty(groupHash) && (LinkGroup ?? string.Empty).Split(',').Contains(groupHash);

    /// <summary>billingStatus 为 "EXPIRED"，或 expireTime 不晚于 nowSeconds。</summary>
    public bool IsNodeExpired(long nowSeconds)
    {
        // An EXPIRED billing status, in any letter case, decides alone without looking at
        // expireTime.
        if (string.Equals(BillingStatus, "EXPIRED", StringComparison.OrdinalIgnoreCase)) return true;
        var exp = UnixSeconds(ExpireTime);
        // A missing or unusable expireTime means not expired, and a time equal to nowSeconds
        // already counts as expired.
        return exp is { } e && e <= nowSeconds;
    }

    /// <summary>
    /// Accepts only a positive, finite JSON number and returns null for everything else, including
    /// numeric strings.
    /// </summary>
    public static long? UnixSeconds(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Number } e) return null;
        var v = e.GetDouble();
        if (!double.IsFinite(v) || v <= 0) return null;
        // Values above 10,000,000,000 are taken as milliseconds, so 1,700,000,000,000 becomes
        // 1,700,000,000 while 1,700,000,000 passes through unchanged. The cast truncates any
        // fraction.
        return v > 10_000_000_000d ? (long)(v / 1000) : (long)v;
    }

    /// <summary>
    /// Gives the number only when it is finite; strings, booleans and missing values give null.
    /// </summary>
    private static double? NumericOrNull(JsonElement? element) =>
        element is { ValueKind: JsonValueKind.Number } e && double.IsFinite(e.GetDouble()) ? e.GetDouble() : null;
}
