/*
 * Maps a client node from JSON and derives a lowercase, de-duplicated list of keys that can
 * identify it. Identifier fields may arrive as strings or numbers, so JsonElementText reduces such
 * elements to text. Unknown members land in Extra, where helper methods read them by key.
 * NodeKeyList.Build normalizes the candidate values in a fixed order.
 */
using System.Text.Json.Serialization;

namespace ZalraDex.Models;

public sealed class ClientNode
{
    [JsonPropertyName("MAC")]
    public string? Mac { get; set; }

    [JsonPropertyName("id")]
    public System.Text.Json.JsonElement? Id { get; set; }

    [JsonPropertyName("featureobjId")]
    public System.Text.Json.JsonElement? FeatureobjId { get; set; }

    [JsonPropertyName("ipAddress")]
    public string? IpAddress { get; set; }

    [JsonPropertyName("nodeName")]
    public string? NodeName { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("nodeRole")]
    public string? NodeRole { get; set; }

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public string? EffectiveMac => Mac;

    /// <summary>
    /// Role is preferred over NodeRole whenever it is non-null, even if it is empty. The result is
    /// trimmed and upper-cased.
    /// </summary>
    [JsonIgnore]
    public string RoleNormalized => (Role ?? NodeRole ?? string.Empty).Trim().ToUpperInvariant();

    [JsonIgnore]
    public string? FeatureobjIdText
    {
        get
        {
            // The typed property is used when present; otherwise an Extra entry with the same key
            // is read.
            if (FeatureobjId is { } element)
                return JsonElementText.Of(element);
            return ExtraText("featureobjId");
        }
    }

    [JsonIgnore]
    public string? IdText => Id is { } element ? JsonElementText.Of(element) : null;

    [JsonIgnore]
    public string? Memo => ExtraText("memo");

    [JsonIgnore]
    public string? FeatureobjName => ExtraText("featureobjName");

    public string? ExtraString(string key) => ExtraText(key);

    public bool? ExtraFlag(string key)
    {
        if (Extra is null || !Extra.TryGetValue(key, out var element))
            return null;
        // Only JSON true or false count. A string such as "true", any other kind, or a missing key
        // returns null.
        if (element.ValueKind == System.Text.Json.JsonValueKind.True) return true;
        if (element.ValueKind == System.Text.Json.JsonValueKind.False) return false;
        return null;
    }

    [JsonIgnore]
    private List<string>? _nodeKeys;

    /// <summary>
    /// Built once on first read and cached, so later changes to Mac or Extra are not reflected.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> NodeKeys =>
        _nodeKeys ??= NodeKeyList.Build(
            Mac,
            null,
            IdText,
            FeatureobjIdText,
            ExtraString("nodeId"),
            ExtraString("nodeid"),
            ExtraString("featureobjIdTo"),
            ExtraString("walletAddress"),
            ExtraString("nodeIdHash"));

    private string? ExtraText(string key)
    {
        if (Extra is null || !Extra.TryGetValue(key, out var element))
            return null;
        return JsonElementText.Of(element);
    }
}

internal static class NodeKeyList
{
    public static List<string> Build(
        string? mac,
        string? macLower,
        string? id,
        string? featureobjId,
        string? extraNodeId,
        string? extraNodeid,
        string? featureobjIdTo,
        string? walletAddress,
        string? nodeIdHash)
    {
        var keys = new List<string>();
        Add(keys, mac);
        Add(keys, macLower);
        Add(keys, id);
        Add(keys, featureobjId);
        Add(keys, extraNodeId);
        Add(keys, extraNodeid);
        Add(keys, featureobjIdTo);
        Add(keys, walletAddress);
        Add(keys, nodeIdHash);
        return keys;
    }

    private static void Add(List<string> keys, string? value)
    {
        // Values are trimmed and lower-cased before the duplicate check, so " AA:BB " and "aa:bb"
        // yield one key. Null and empty values are dropped, and first-seen order is kept.
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length > 0 && !keys.Contains(normalized))
            keys.Add(normalized);
    }
}

internal static class JsonElementText
{
    public static string? Of(System.Text.Json.JsonElement element)
    {
        // Numbers keep their raw JSON text, so 1.0 stays "1.0". Booleans, objects, arrays and null
        // give null.
        return element.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => element.GetString(),
            System.Text.Json.JsonValueKind.Number => element.GetRawText(),
            _ => null
        };
    }
}
