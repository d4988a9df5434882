/*
 * Represents a group record read from JSON, with its users and nodes, and derives display and
 * sorting values from it. Fields such as id and createdAt stay as raw JsonElements so either
 * strings or numbers deserialize, and computed properties turn them into text or a millisecond
 * number. Unknown members are kept in Extra.
 */
using System.Text.Json.Serialization;

namespace ZalraDex.Models;

public sealed class GroupItem
{
    [JsonPropertyName("id")]
    public System.Text.Json.JsonElement? Id { get; set; }

    [JsonPropertyName("groupId")]
    public string? GroupId { get; set; }

    [JsonPropertyName("groupHash")]
    public string? GroupHash { get; set; }

    [JsonPropertyName("groupName")]
    public string? GroupName { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; set; }

    [JsonPropertyName("statusId")]
    public int? StatusId { get; set; }

    [JsonPropertyName("statusName")]
    public string? StatusName { get; set; }

    [JsonPropertyName("createdAt")]
    public System.Text.Json.JsonElement? CreatedAt { get; set; }

    [JsonPropertyName("nodeClientTotal")]
    public double? NodeClientTotal { get; set; }

    [JsonPropertyName("nodeClientOnline")]
    public double? NodeClientOnline { get; set; }

    [JsonPropertyName("nodeOVCTotal")]
    public double? NodeOVCTotal { get; set; }

    [JsonPropertyName("nodeOVCOnline")]
    public double? NodeOVCOnline { get; set; }

    [JsonPropertyName("nodeOVRTotal")]
    public double? NodeOVRTotal { get; set; }

    [JsonPropertyName("nodeOVROnline")]
    public double? NodeOVROnline { get; set; }

    [JsonPropertyName("gatewayTotal")]
    public double? GatewayTotal { get; set; }

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public string IconEmoji => GroupIconOption.ToEmoji(Icon);

    /// <summary>
    /// GroupName is used unless it is null or whitespace; otherwise Name, or empty text when both
    /// are absent.
    /// </summary>
    [JsonIgnore]
    public string NameText => !string.IsNullOrWhiteSpace(GroupName) ? GroupName! : Name ?? string.Empty;

    [JsonIgnore]
    public string DisplayGroupId => !string.IsNullOrEmpty(GroupId) ? GroupId! : IdText;

    [JsonIgnore]
    public string IdText
    {
        get
        {
            // JsonElement's ToString gives the value of a JSON string and the raw text of a
            // number, so "g1" and 42 both become plain text.
            if (Id is null) return string.Empty;
            return Id.Value.ToString() ?? string.Empty;
        }
    }

    [JsonIgnore]
    public string CompactGroupId
    {
        get
        {
            var value = DisplayGroupId;
            // Ids up to 20 characters pass through unchanged. Longer ones keep the first 9 and
            // last 7 characters around "...", so a 32-character id shrinks to 19.
            if (value.Length <= 20) return value;
            return value[..9] + "..." + value[^7..];
        }
    }

    [JsonPropertyName("users")]
    public List<GroupUser> Users { get; set; } = [];

    [JsonPropertyName("nodes")]
    public List<GroupNode> Nodes { get; set; } = [];

    [JsonIgnore]
    public int NodeCount => Nodes.Count;

    /// <summary>
    /// Three known status codes map to fixed labels. Any other non-empty value is shown as is, and
    /// a missing status reads as Normal.
    /// </summary>
    [JsonIgnore]
    public string StatusView => StatusName switch
    {
        "BRIVIVIO_ADDED" => "Normal",
        "BRIVIVIO_DELETE_GROUP_PROCESSING" => "Deleting",
        "BRIVIVIO_ADD_GROUP_PROCESSING" => "Adding",
        _ => !string.IsNullOrEmpty(StatusName) ? StatusName! : "Normal"
    };

    /// <summary>
    /// Upper-casing first makes the match case-insensitive, so "processing" in any case counts. A
    /// null status is treated as empty and gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsProcessing =>
        (StatusName ?? string.Empty).ToUpperInvariant().Contains("PROCESSING");

    [JsonIgnore]
    public int UserCount
    {
        get
        {
            // A non-empty user list wins. Otherwise distinct node creators are counted, using a
            // node's UserName when CreatedBy is null, so nodes by "a", "a" and "b" give 2. With no
            // named node, a group creator alone gives 1, else 0.
            if (Users is { Count: > 0 }) return Users.Count;
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in Nodes)
            {
                var creator = node.CreatedBy ?? node.UserName;
                if (!string.IsNullOrEmpty(creator)) set.Add(creator);
            }
            return set.Count > 0 ? set.Count : (string.IsNullOrEmpty(CreatedBy) ? 0 : 1);
        }
    }

    public bool ContainsUser(string? userName)
    {
        // Comparisons are ordinal and case-sensitive. A match can come from the user list, the
        // group creator, or any node's creator or user name.
        if (string.IsNullOrEmpty(userName)) return false;
        foreach (var u in Users)
            if (string.Equals(u.UserName, userName, StringComparison.Ordinal)) return true;

        if (string.Equals(CreatedBy, userName, StringComparison.Ordinal)) return true;
        foreach (var node in Nodes)
            if (string.Equals(node.CreatedBy, userName, StringComparison.Ordinal)
                || string.Equals(node.UserName, userName, StringComparison.Ordinal))
                return true;
        return false;
    }

    [JsonIgnore]
    public long CreatedAtMillis
    {
        get
        {
            // A missing or unreadable date yields long.MaxValue, so ascending sorts put such
            // groups last.
            if (CreatedAt is not { } value) return long.MaxValue;
            try
            {
                if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    var num = value.GetDouble();
                    // Numbers are returned as they are, truncated by the cast. NaN or infinity
                    // counts as missing.
                    return double.IsFinite(num) ? (long)num : long.MaxValue;
                }
                if (value.ValueKind == System.Text.Json.JsonValueKind.String &&
                    DateTimeOffset.TryParse(value.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var dto))
                    return dto.ToUnixTimeMilliseconds();
            }
            catch { }
            return long.MaxValue;
        }
    }

    /// <summary>
    /// OrderBy is stable, so groups with equal times, including all undated ones, keep their input
    /// order.
    /// </summary>
    public static List<GroupItem> SortByCreatedAt(IEnumerable<GroupItem> groups)
        => groups.OrderBy(g => g.CreatedAtMillis).ToList();
}
