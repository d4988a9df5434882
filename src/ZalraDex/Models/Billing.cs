/*
 * Turns loosely shaped JSON billing responses into app models, accepting several alternative key
 * spellings for each field. BillingJson supplies the lookups: Pick returns the value of the first
 * key that is present and not null, and Str, Num, Flag and Seconds convert that value, so the
 * parsers here read through it. BillingPayload extracts status and expiry from a license response
 * or a device node. RechargeDevice reuses it for each client node to compute remaining time and a
 * device status, then orders the list. Redeem codes, payment orders and order queries are parsed
 * separately, and RedeemCodeDetail throws ApiException when a code cannot be redeemed.
 */
using System.Globalization;
using System.Text.Json;
using ZalraDex.Services.Api;

namespace ZalraDex.Models;

public static class BillingJson
{
    /// <summary>
    /// Keys are tried in order, so the first listed spelling wins when several are present. A key
    /// holding JSON null is skipped as if it were absent, and non-object input yields null.
    /// </summary>
    public static JsonElement? Pick(JsonElement e, params string[] keys)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (var key in keys)
            if (e.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Undefined && v.ValueKind != JsonValueKind.Null)
                return v;
        return null;
    }

    /// <summary>
    /// Missing keys give an empty string rather than null, and numbers come back as their raw JSON
    /// text.
    /// </summary>
    public static string Str(JsonElement e, params string[] keys) =>
        Pick(e, keys) is { } v ? v.ToString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Accepts JSON numbers and numeric strings. NumberStyles.Any with the invariant culture also
    /// lets a string such as "1,000" parse as 1000, and other value kinds give null.
    /// </summary>
    public static double? Num(JsonElement e, params string[] keys)
    {
        if (Pick(e, keys) is not { } v) return null;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.String when double.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
            _ => null
        };
    }

    /// <summary>
    /// Only true, the number 1, or the exact strings "true" and "1" count as set. "TRUE", 2 or a
    /// missing key all give false.
    /// </summary>
    public static bool Flag(JsonElement e, params string[] keys)
    {
        if (Pick(e, keys) is not { } v) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => v.GetDouble() == 1,
            JsonValueKind.String => v.GetString() is "true" or "1",
            _ => false
        };
    }

    /// <summary>Unix seconds; handles numeric strings, milliseconds, camelCase & snake_case.</summary>
    public static long? Seconds(JsonElement e, params string[] keys)
    {
        var v = Num(e, keys);
        // Zero, negative and missing values are all treated as having no timestamp.
        if (v is null or <= 0) return null;
        // A value above ten digits is taken as milliseconds: 1700000000000 becomes 1700000000,
        // while 1700000000 is kept as seconds. Fractions are floored in both cases.
        return v > 9_999_999_999 ? (long)Math.Floor(v.Value / 1000d) : (long)Math.Floor(v.Value);
    }

    /// <summary>
    /// Lets callers accept either a single object or an array whose first element is the object.
    /// Anything else, including an empty array, gives a default element whose ValueKind is
    /// Undefined.
    /// </summary>
    public static JsonElement UnwrapFirst(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object ? e :
        e.ValueKind == JsonValueKind.Array ? (e.GetArrayLength() > 0 ? e[0] : default) :
        default;

    public static string MaskCode(string? code)
    {
        var value = code ?? string.Empty;
        // A code longer than ten characters keeps its first six and last four characters, so
        // "ABCDEFGHIJKL" becomes "ABCDEF...IJKL". Shorter codes are returned unmasked, and null
        // becomes empty.
        return value.Length > 10 ? value[..6] + "..." + value[^4..] : value;
    }
}

/// <summary>App授权状态响应。</summary>
public sealed record BillingPayload(string? Status, long? ExpireTime, long? ServerTime)
{
    /// <summary>
    /// Ordinal comparison is enough because FromJson upper-cases the raw value before the lookup.
    /// </summary>
    private static readonly HashSet<string> KnownStatuses = new(StringComparer.Ordinal)
    {
        "TRIAL", "EXPIRED", "ACTIVE"
    };

    public static BillingPayload? FromJson(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // The first present status key wins and is upper-cased, so "active" is accepted as ACTIVE.
        var raw = BillingJson.Str(e, "billingStatus", "accountStatus", "licenseType", "status").ToUpperInvariant();
        // An unrecognised status is dropped to null rather than passed through.
        var status = KnownStatuses.Contains(raw) ? raw : null;
        var expire = BillingJson.Seconds(e, "expireTime", "expire_time", "expiredAt", "expired_at");
        var serverTime = BillingJson.Seconds(e, "serverTime", "server_time", "now", "currentTime", "current_time");
        // A payload needs a known status or an expiry. {"status":"pending"} with no expiry yields
        // null, while {"expireTime":1700000000000} yields Status null and ExpireTime 1700000000.
        return status is null && expire is null ? null : new BillingPayload(status, expire, serverTime);
    }
}

public sealed class RechargeDevice
{
    public bool IsCurrent { get; init; }
    public long? ExpireTime { get; init; }
    public long? RemainingSeconds { get; init; }
    private static string Key(string? value) => (value ?? string.Empty).Trim();

    public static bool IsClientNode(JsonElement node)
    {
        var role = BillingJson.Str(node, "nodeRole", "role").ToLowerInvariant();
        // A node with no role key counts as a client, and lower-casing makes the role check
        // case-insensitive.
        return role.Length == 0 || role == "client";
    }

    private static bool IsContainerNode(JsonElement node)
    {
        if (BillingJson.Flag(node, "isContainer")) return true;
        // The string check covers capitalised forms such as "TRUE", which Flag alone rejects.
        return BillingJson.Str(node, "isContainer").ToLowerInvariant() == "true";
    }

    public static List<RechargeDevice> FromNodes(
        IEnumerable<JsonElement> nodes,
        string? currentIp,
        string? machineID,
        string? currentNodeId,
        IReadOnlyDictionary<string, string>? memoLookup = null)
    {
        // One timestamp is taken for the whole batch, so every device's remaining time is measured
        // against the same instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var result = new List<RechargeDevice>();
        int i = 0;
        foreach (var node in nodes)
        {
            if (!IsClientNode(node) || IsContainerNode(node)) continue;
            // The index advances only for nodes that pass the role and container filters, so the
            // fallback names number client devices consecutively. A node later dropped for lacking
            // an id still uses up a number.
            if (FromNode(node, i++, currentIp, machineID, currentNodeId, now, memoLookup) is { } d) result.Add(d);
        }
        result.Sort((a, b) =>
        {
            // The current device sorts first. After that, devices that run out soonest come first,
            // an unknown expiry counts as long.MaxValue so it lands last, and ties are broken by
            // Name in the current culture.
            if (a.IsCurrent != b.IsCurrent) return a.IsCurrent ? -1 : 1;
            long ar = a.RemainingSeconds ?? long.MaxValue, br = b.RemainingSeconds ?? long.MaxValue;
            return ar != br ? ar.CompareTo(br) : string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
        });
        return result;
    }

    private static RechargeDevice? FromNode(JsonElement node, int index, string? currentIp, string? machineID, string? currentNodeId, long now, IReadOnlyDictionary<string, string>? memoLookup)
    {
        var id = Key(BillingJson.Str(node, "featureobjId", "id", "nodeId", "nodeID"));
        // A node that has none of the id keys is skipped entirely.
        if (id.Length == 0) return null;
        var ip = Key(BillingJson.Str(node, "ipAddress", "ip"));
        var mac = Key(BillingJson.Str(node, "MAC"));
        var normalizedIp = Key(currentIp);
        var normalizedMac = Key(machineID);
        var normalizedNode = Key(currentNodeId);
        // Any one of three matches marks the device as current: the same IP (a "--" current IP
        // never matches), the same MAC compared exactly and case-sensitively, or the same node id.
        bool isCurrent = (normalizedIp.Length > 0 && normalizedIp != "--" && ip.Length > 0 && ip == normalizedIp) ||
                         (normalizedMac.Length > 0 && mac.Length > 0 && mac == normalizedMac) ||
                         (normalizedNode.Length > 0 && id == normalizedNode);
        // The node itself is read as a billing payload, so status and expiry use the same key
        // fallbacks as the license response. A node with neither yields null, which leaves both
        // fields empty.
        var billing = BillingPayload.FromJson(node);
        var expire = billing?.ExpireTime;
        // Remaining time is clamped at zero, so an expiry that has already passed gives 0 rather
        // than a negative value.
        var remaining = expire is { } exp ? Math.Max(0, exp - now) : (long?)null;
        // Name takes the first non-empty candidate: a memo found by MAC or IP, the node's own
        // memo, the computer name, the description, name fields that differ from the MAC, and
        // finally a placeholder numbered index+1. DeviceStatus uses the clamped time: 100000
        // seconds left is "expiring" (below 259200, three days), 0 is "expired", and no expiry is
        // "unknown".
        return new RechargeDevice
        {
            Id = id,
            ClientId = !string.IsNullOrEmpty(mac) ? mac : id,
            Mac = mac,
            Name = FirstNonEmpty(
                LookupMemo(memoLookup, mac, ip),
                BillingJson.Str(node, "memo"),
                Key(BillingJson.Str(node, "computerName")),
                Key(BillingJson.Str(node, "description")),
                ReadableName(Key(BillingJson.Str(node, "featureobjName")), mac),
                ReadableName(Key(BillingJson.Str(node, "nodeName")), mac),
                ReadableName(Key(BillingJson.Str(node, "name")), mac),
                $"设备 {index + 1}"),
            Ip = ip,
            Os = BillingJson.Str(node, "os", "platform"),
            IsCurrent = isCurrent,
            Status = billing?.Status ?? string.Empty,
            ExpireTime = expire,
            RemainingSeconds = remaining,
            DeviceStatus = remaining is null ? "unknown" : remaining <= 0 ? "expired" : remaining < 3 * 24 * 3600 ? "expiring" : "active"
        };
    }

    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => v.Length > 0) ?? string.Empty;

    private static string LookupMemo(IReadOnlyDictionary<string, string>? lookup, string mac, string ip)
    {
        if (lookup is null) return string.Empty;
        // A MAC entry wins only when its memo is non-empty. Otherwise the IP entry is tried, and
        // its value is returned even when it is empty.
        if (mac.Length > 0 && lookup.TryGetValue(mac, out var byMac) && byMac.Length > 0) return byMac;
        return ip.Length > 0 && lookup.TryGetValue(ip, out var byIp) ? byIp : string.Empty;
    }

    /// <summary>
    /// A name that just repeats the MAC, ignoring case, is rejected so the chain moves on to a more
    /// readable candidate.
    /// </summary>
    private static string ReadableName(string value, string mac) =>
        value.Length > 0 && !string.Equals(value, mac, StringComparison.OrdinalIgnoreCase) ? value : string.Empty;

    public string Id { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string Mac { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Ip { get; init; } = string.Empty;
    public string Os { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string DeviceStatus { get; init; } = "unknown";
}

public sealed class RedeemCode
{
    public bool Used { get; init; }
    public double Units { get; init; }
    public int Days { get; init; }
    public string DaysText => Days > 0 ? $"{Days}天" : "未知天数";

    public static List<RedeemCode> FromPage(JsonElement page)
    {
        // A bare array is accepted as the page itself. Select binds to the overload that passes
        // each element's position, which FromJson uses as its id fallback.
        if (page.ValueKind == JsonValueKind.Array)
            return page.EnumerateArray().Select(FromJson).Where(c => c.Code.Length > 0).ToList();
        JsonElement[]? list = null;
        if (page.ValueKind == JsonValueKind.Object)
        {
            // For a paged object, the first of items, records or list that holds an array is used.
            // Any other shape gives an empty list.
            foreach (var name in new[] { "items", "records", "list" })
                if (page.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
                {
                    list = v.EnumerateArray().ToArray();
                    break;
                }
        }
        // Entries without a code are dropped for both page shapes.
        return list is null ? new() : list.Select(FromJson).Where(c => c.Code.Length > 0).ToList();
    }

    public static RedeemCode FromJson(JsonElement item, int index = 0)
    {
        var code = BillingJson.Str(item, "code", "cdk", "redeemCode", "vcode", "exchangeCode");
        var id = BillingJson.Str(item, "id", "codeId", "redeemCodeId");
        double units = BillingJson.Num(item, "units", "quantity", "months", "duration") ?? 0;
        // The cast truncates days toward zero, so 2.9 becomes 2. A missing value gives 0, which
        // DaysText reports as unknown.
        int days = (int)(BillingJson.Num(item, "days", "dayCount", "durationDays") ?? 0);
        var statusText = BillingJson.Str(item, "statusText", "statusDesc");
        // Any one of three signals marks the code as used: a numeric status of 1 (the string "1"
        // also counts), a used flag, or a status text that contains the used marker.
        bool used = BillingJson.Num(item, "status") == 1 || BillingJson.Flag(item, "used") || statusText.Contains("已使用", StringComparison.Ordinal);
        return new RedeemCode
        {
            Id = id.Length > 0 ? id : code.Length > 0 ? code : index.ToString(),
            Code = code,
            MaskedCode = BillingJson.MaskCode(code),
            Used = used,
            Units = units,
            Days = days,
            OrderNo = BillingJson.Str(item, "orderNo", "order_no"),
            RedeemedBy = BillingJson.Str(item, "redeemedBy", "redeemed_by")
        };
    }
    public string Id { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string MaskedCode { get; init; } = string.Empty;
    public string OrderNo { get; init; } = string.Empty;
    public string RedeemedBy { get; init; } = string.Empty;
}

/// <summary>充值码预览：确认码可核销并返回服务端给出的 days。</summary>
public sealed record RedeemCodeDetail(string Code, int Days)
{
    public static RedeemCodeDetail Validate(JsonElement data, string fallbackCode)
    {
        // The response may be an object or an array whose first element is the code.
        var target = BillingJson.UnwrapFirst(data);
        if (target.ValueKind != JsonValueKind.Object)
            throw new ApiException("兑换码不存在，请检查后重试");

        var status = BillingJson.Num(target, "status");
        // Only a status of exactly 0 passes. A missing or non-numeric status is null and is also
        // rejected, with the server's statusDesc as the message when it has one.
        if (status is not 0)
        {
            var message = BillingJson.Str(target, "statusDesc").Trim();
            throw new ApiException(message.Length > 0 ? message : "兑换码当前状态不可核销");
        }

        // Fractional days are truncated, so 0.5 becomes 0 and is rejected.
        var days = (int)(BillingJson.Num(target, "days") ?? 0);
        if (days <= 0) throw new ApiException("兑换码缺少可增加天数");

        var serverCode = BillingJson.Str(target, "code").Trim();
        // The server's trimmed code is preferred, and the caller's input is used only when the
        // server returns no code.
        return new RedeemCodeDetail(serverCode.Length > 0 ? serverCode : fallbackCode, days);
    }
}

/// <summary>
/// A non-object response gives an order with Success false and all other fields empty. For an
/// object, Success stays true when the success key is absent or Flag reads it as true, and is false
/// otherwise.
/// </summary>
public sealed class PaymentOrder
{
    public bool Success { get; init; } = true;
    public string Message { get; init; } = string.Empty;
    public string OrderNo { get; init; } = string.Empty;
    /// <summary>
    /// Filled from payUrl, then the code_url forms, then qrCode, so it carries a code URL when no
    /// page URL is returned.
    /// </summary>
    public string PayUrl { get; init; } = string.Empty;
    /// <summary>
    /// Reads qrCode first and falls back to the code URL keys.
    /// </summary>
    public string QrCode { get; init; } = string.Empty;
    /// <summary>
    /// Set when a paid flag is present or the upper-cased status is in
    /// OrderQueryResult.PaidStatuses. This status lookup also tries a tradeState key.
    /// </summary>
    public bool Paid { get; init; }

    /// <summary>`success` means the call went through, never that the order is paid.</summary>
    public static PaymentOrder FromJson(JsonElement e) => e.ValueKind != JsonValueKind.Object ? new PaymentOrder { Success = false } : new PaymentOrder
    {
        Success = BillingJson.Pick(e, "success") is null || BillingJson.Flag(e, "success"),
        Message = BillingJson.Str(e, "message", "msg"),
        OrderNo = BillingJson.Str(e, "orderNo", "order_no", "outTradeNo", "out_trade_no"),
        PayUrl = BillingJson.Str(e, "payUrl", "pay_url", "codeUrl", "code_url", "qrCode"),
        QrCode = BillingJson.Str(e, "qrCode", "codeUrl", "code_url"),
        Paid = BillingJson.Flag(e, "paid", "isPaid", "paySuccess")
               || OrderQueryResult.PaidStatuses.Contains(BillingJson.Str(e, "status", "payStatus", "orderStatus", "tradeStatus", "tradeState", "state").ToUpperInvariant())
    };
}

/// <summary>订单查询结果：paid 来自支付标志或白名单成功状态；status 为转大写后的状态值。</summary>
public sealed record OrderQueryResult(bool Paid, string Status)
{
    /// <summary>
    /// Entries are upper-case and compared ordinally, so status strings must be upper-cased before
    /// lookup, as both parsers do.
    /// </summary>
    internal static readonly HashSet<string> PaidStatuses = new(StringComparer.Ordinal)
    {
        "ACTIVE", "PAID", "PAYED", "SUCCESS", "TRADE_SUCCESS", "FINISHED", "COMPLETED"
    };
    public static OrderQueryResult FromJson(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            return new OrderQueryResult(false, string.Empty);
        var s = BillingJson.Str(e, "status", "payStatus", "orderStatus", "tradeStatus", "state").ToUpperInvariant();
        // Here a true success flag also counts as paid. Status keeps the upper-cased raw value, so
        // "trade_success" becomes "TRADE_SUCCESS" and is treated as paid.
        return new OrderQueryResult(BillingJson.Flag(e, "paid", "isPaid", "success", "paySuccess") || PaidStatuses.Contains(s), s);
    }
}

/// <summary>
/// A mutable DTO whose JsonPropertyName attributes fix the camelCase wire names for
/// System.Text.Json, whatever the serializer's naming options.
/// </summary>
public sealed class GroupDraft
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public long? Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("groupName")]
    public string? GroupName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string? Description { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("featureobjTypeId")]
    public string? FeatureobjTypeId { get; set; }
}
