/*
 * Plain serializable classes for saved remote hosts and host groups, collected under AnyScpData,
 * whose two lists start empty so a new root never holds null lists. A host points at a group only
 * through its GroupId string, and nothing here checks that such a group exists.
 */
using System.Text.Json.Serialization;

namespace ZalraDex.Models;

public sealed class SavedHost
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public string AuthType { get; set; } = "password";
    public string? GroupId { get; set; }
    public string? KeyPath { get; set; }
    public string? Color { get; set; }
    public string? Notes { get; set; }
    public string? Environment { get; set; }
    public string? OsType { get; set; }
    public string? StartupCommand { get; set; }
    public string? ProxyJump { get; set; }
    public int? KeepAliveInterval { get; set; }
    public string? DefaultShell { get; set; }
    public int? FontSize { get; set; }
    public DateTime? LastConnectedAt { get; set; }
    public int ConnectionCount { get; set; }
    public string? DnetGroupId { get; set; }
    public string? DnetGroupName { get; set; }
    /// <summary>
    /// Both timestamps default to local DateTime.Now when the object is constructed;
    /// deserialization replaces them only when the JSON carries those values.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    [JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(Label) ? Label : Host;
}

public sealed class HostGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#6366f1";
    public string Icon { get; set; } = "Folder";
    public int SortOrder { get; set; }
    public string? DefaultUsername { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

public sealed class AnyScpData
{
    public List<SavedHost> Hosts { get; set; } = [];
    public List<HostGroup> Groups { get; set; } = [];
}
