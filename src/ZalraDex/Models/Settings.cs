/*
 * Holds application settings with their defaults, along with the account shapes used for user
 * info, login and a polled sign-in state. Several types accept one value under two JSON names and
 * expose a property that picks between them. Unknown JSON members are kept in Extra dictionaries.
 */
using System.Text.Json.Serialization;

namespace ZalraDex.Models;

/// <summary>
/// Defaults apply when a value is absent from stored settings. Boolean properties without an
/// initializer start false.
/// </summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "system";
    public string Language { get; set; } = "zh-CN";
    public string EdgeLogLevel { get; set; } = "normal";
    public bool AutoUpdate { get; set; } = true;
    public bool EdgeCloudUpdate { get; set; } = true;
    public bool StartAutomatically { get; set; }
    public bool AutoConnectLastGroup { get; set; } = true;
    public string ApiBaseUrl { get; set; } = "https://api.service.example";
    public string CloseWindowBehavior { get; set; } = "";
    public bool AutoDiagnostic { get; set; }
    public DateTime? LastDiagnosticTime { get; set; }
    public string EdgeQuicMode { get; set; } = "off";
}

public class UserInfo
{
    [JsonPropertyName("userName")]
    public string? UserName { get; set; }

    /// <summary>
    /// Both spellings are mapped because System.Text.Json matches names case-sensitively by
    /// default. DisplayName prefers userName over username.
    /// </summary>
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("walletAddress")]
    public string? WalletAddress { get; set; }

    [JsonPropertyName("machineID")]
    public string? MachineID { get; set; }

    [JsonPropertyName("institution")]
    public Institution? Institution { get; set; }

    [JsonPropertyName("roles")]
    public Role? Roles { get; set; }

    [JsonPropertyName("institutions")]
    public List<Institution> Institutions { get; set; } = [];

    /// <summary>
    /// Defaults to "--" when the JSON omits ip.
    /// </summary>
    [JsonPropertyName("ip")]
    public string Ip { get; set; } = "--";

    [JsonPropertyName("walletValue")]
    public double WalletValue { get; set; }

    [JsonPropertyName("currentNode")]
    public System.Text.Json.JsonElement? CurrentNode { get; set; }

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public string? DisplayName => UserName ?? Username;
}

public sealed class Institution
{
    [JsonPropertyName("partyGroupId")]
    public System.Text.Json.JsonElement? PartyGroupId { get; set; }

    [JsonPropertyName("partyGroupName")]
    public string? PartyGroupName { get; set; }

    [JsonPropertyName("roles")]
    public List<Role> Roles { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

/// <summary>
/// roleTypeId stays a raw element so either a string or a number deserializes.
/// </summary>
public sealed class Role
{
    [JsonPropertyName("roleTypeId")]
    public System.Text.Json.JsonElement? RoleTypeId { get; set; }

    [JsonPropertyName("roleTypeName")]
    public string? RoleTypeName { get; set; }

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }
}

/// <summary>
/// Inherits every user field and its extension data, and adds the API key and a raw isAddingNode
/// element.
/// </summary>
public sealed class LoginData : UserInfo
{
    [JsonPropertyName("apiKey")]
    public string? ApiKey { get; set; }

    [JsonPropertyName("isAddingNode")]
    public System.Text.Json.JsonElement? IsAddingNode { get; set; }
}

public sealed class WechatPollResult
{
    [JsonPropertyName("apiKey")]
    public string? ApiKey { get; set; }

    [JsonPropertyName("APIKEY")]
    public string? ApiKeyUpper { get; set; }

    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>
    /// Prefers apiKey unless it is null or empty, then falls back to APIKEY, which may itself be
    /// null.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveApiKey => !string.IsNullOrEmpty(ApiKey) ? ApiKey : ApiKeyUpper;
}
