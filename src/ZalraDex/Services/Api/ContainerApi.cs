/*
 * Fetches the user's own and shared container lists from the container service with a bearer key,
 * turns each JSON item into a flat ContainerOption, and groups them for display. LoadAsync sends
 * two GET requests one after the other through RequestSafeAsync, which yields null on any failure.
 * ParseList then walks each "data" array, filtering shared entries by recipient and calling
 * Normalize per item. Normalize reads from a nested container_info object when present, tries
 * camelCase and snake_case names via FirstString, and derives host, status and a hardware summary.
 * Failures are collected into one semicolon-joined message rather than thrown, so callers get
 * whatever did parse along with the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using static ZalraDex.App.Services;

namespace ZalraDex.Services.Api;

/// <summary>
/// Key joins source and id, e.g. "shared:42", so the same id appearing in both lists still gets
/// distinct keys; IsRunning is null when the status is neither running nor stopped.
/// </summary>
public sealed record ContainerOption(
    string Key,
    string Source,
    string SourceLabel,
    string Id,
    string Name,
    string DisplayName,
    string Host,
    string SshUsername,
    string SshPassword,
    string ImageAlias,
    string Status,
    string StatusLabel,
    bool? IsRunning,
    string ComboName,
    string HardSummary);

/// <summary>
/// LoadAsync only builds a group when it has at least one item.
/// </summary>
public sealed record ContainerGroup(string Label, List<ContainerOption> Items);

public sealed class ContainerApi
{
    private const string BaseUrl = "https://containers.example";
    /// <summary>
    /// One client per ContainerApi instance serves both requests; a timeout surfaces as an
    /// exception that RequestSafeAsync turns into null.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// When both sources succeed the error is an empty string, because joining an empty list yields
    /// "".
    /// </summary>
    public async Task<(List<ContainerGroup> Groups, string Error)> LoadAsync(string? currentUsername)
    {
        var apiKey = Vault.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            return (new List<ContainerGroup>(), "No login apiKey found. Please sign in again and retry.");
        }

        // Each document is disposed when the method returns, after ParseList has already copied
        // every value out as strings.
        using var ownResp = await RequestSafeAsync($"{BaseUrl}/api/containers", apiKey);
        using var shareResp = await RequestSafeAsync($"{BaseUrl}/api/containers/share", apiKey);

        var errors = new List<string>();
        List<ContainerOption> own = new();
        List<ContainerOption> shared = new();

        if (ownResp is not null)
        {
            var parsed = ParseList(ownResp, source: "own", currentUsername: currentUsername);
            if (parsed.Error is not null) errors.Add($"My Containers: {parsed.Error}");
            own = parsed.Items;
        }
        else
        {
            errors.Add("My Containers: request failed");
        }

        if (shareResp is not null)
        {
            var parsed = ParseList(shareResp, source: "shared", currentUsername: currentUsername);
            if (parsed.Error is not null) errors.Add($"Shared Containers: {parsed.Error}");
            shared = parsed.Items;
        }
        else
        {
            errors.Add("Shared Containers: request failed");
        }

        var groups = new List<ContainerGroup>();
        // An empty or failed source adds no group, so the error string is the only trace of a
        // failure.
        if (own.Count > 0) groups.Add(new ContainerGroup("我的容器", own));
        if (shared.Count > 0) groups.Add(new ContainerGroup("共享容器", shared));

        return (groups, string.Join("; ", errors));
    }

    /// <summary>
    /// Returns null for a non-success status, a network error, a timeout or malformed JSON. A blank
    /// body is replaced by an empty data array, so it parses as zero items instead of failing.
    /// </summary>
    private async Task<JsonDocument?> RequestSafeAsync(string url, string apiKey)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var text = await resp.Content.ReadAsStringAsync();
            var safe = string.IsNullOrWhiteSpace(text) ? "{\"data\":[]}" : text;
            return JsonDocument.Parse(safe);
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing or non-array "data" counts as empty with no error. Any exception while enumerating
    /// or normalizing drops every item from that source and reports the exception message.
    /// </summary>
    private static (List<ContainerOption> Items, string? Error) ParseList(
        JsonDocument doc, string source, string? currentUsername)
    {
        try
        {
            var root = doc.RootElement;
            if (!root.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Array)
            {
                return (new List<ContainerOption>(), null);
            }
            var list = new List<ContainerOption>();
            foreach (var raw in dataEl.EnumerateArray())
            {
                if (source == "shared" && !IsSharedToCurrentUser(raw, currentUsername))
                    continue;
                list.Add(Normalize(raw, source));
            }
            return (list, null);
        }
        catch (Exception ex)
        {
            return (new List<ContainerOption>(), ex.Message);
        }
    }

    /// <summary>
    /// An item is kept only if it names a recipient. With no current user, any item with a sender
    /// passes. Otherwise the recipient must match and the sender must not, both case-insensitively.
    /// For example, with current user "ana", to "Ana" from "bob" is kept, while from "ANA" is not.
    /// </summary>
    private static bool IsSharedToCurrentUser(JsonElement item, string? currentUsername)
    {
        var fromUsername = Pick(item, "from_username", "fromUsername");
        var toUsername = Pick(item, "to_username", "toUsername");
        if (string.IsNullOrWhiteSpace(toUsername)) return false;
        if (string.IsNullOrEmpty(currentUsername)) return !string.IsNullOrWhiteSpace(fromUsername);
        return string.Equals(toUsername, currentUsername, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fromUsername, currentUsername, StringComparison.OrdinalIgnoreCase);
    }

    private static ContainerOption Normalize(JsonElement item, string source)
    {
        // Fields are read from container_info when it is an object, otherwise from the item
        // itself.
        var info = item.TryGetProperty("container_info", out var ci) && ci.ValueKind == JsonValueKind.Object
            ? ci
            : item;

        // Only id also falls back to the outer item; every other field is read from info alone.
        var id = FirstString(info, item, "id") ?? string.Empty;
        // With only "id": "7" present, both displayName and name become "7".
        var displayName = FirstString(info, info, "displayName", "display_name", "name") ?? id;
        var name = FirstString(info, info, "name") ?? displayName;
        var virtualIp = FirstString(info, info, "virtualIp", "virtual_ip") ?? string.Empty;
        var ipAddr = FirstString(info, info, "ipAddr", "ip_addr") ?? string.Empty;
        var sshUsername = FirstString(info, info, "sshUsername", "ssh_username", "accessUsername", "access_username") ?? string.Empty;
        var sshPassword = FirstString(info, info, "sshPassword", "ssh_password") ?? string.Empty;
        // A virtual IP is preferred, and ipAddr is used only when the virtual IP is empty.
        var host = virtualIp.Length > 0 ? virtualIp : ipAddr;
        var imageAlias = FirstString(info, info, "imageAlias", "image_alias") ?? string.Empty;
        var status = FirstString(info, info, "status") ?? string.Empty;
        // The flag counts only when it is numeric and exactly 1. A fractional or out-of-range
        // number makes GetInt32 throw, which ParseList reports as an error for the whole source.
        var isRuning = info.TryGetProperty("is_runing", out var ir) && ir.ValueKind == JsonValueKind.Number
            && ir.GetInt32() == 1;
        var combo = FirstString(info, info, "comboName", "combo_name") ?? string.Empty;
        var normalized = NormalizeStatus(status, isRuning, out var statusLabel);

        var sourceLabel = source == "shared"
            ? $"Shared by {(Pick(item, "from_username", "fromUsername")?.Length > 0
                ? Pick(item, "from_username", "fromUsername")
                : "other user")}"
            : "My Containers";

        return new ContainerOption(
            Key: $"{source}:{id}",
            Source: source,
            SourceLabel: sourceLabel,
            Id: id,
            Name: name,
            DisplayName: displayName,
            Host: host,
            SshUsername: sshUsername,
            SshPassword: sshPassword,
            ImageAlias: imageAlias,
            Status: status,
            StatusLabel: statusLabel,
            IsRunning: normalized,
            ComboName: combo,
            HardSummary: BuildHardSummary(info));
    }

    /// <summary>
    /// "running" or the numeric flag wins first, so status "stopped" with is_runing 1 yields
    /// Running/true. Any other status keeps its raw text as the label, falls back to "Unknown" when
    /// empty, and returns null.
    /// </summary>
    private static bool? NormalizeStatus(string status, bool isRuning, out string label)
    {
        if (status.Equals("running", StringComparison.OrdinalIgnoreCase) || isRuning)
        {
            label = "Running";
            return true;
        }
        if (status.Equals("stopped", StringComparison.OrdinalIgnoreCase))
        {
            label = "Stopped";
            return false;
        }
        label = status.Length > 0 ? status : "Unknown";
        return null;
    }

    private static string BuildHardSummary(JsonElement info)
    {
        // hard_config is checked only when hardConfig is absent. A non-object hardConfig returns
        // empty without trying hard_config.
        if (!info.TryGetProperty("hardConfig", out var h) && !info.TryGetProperty("hard_config", out h))
        {
            return string.Empty;
        }
        if (h.ValueKind != JsonValueKind.Object) return string.Empty;
        var parts = new List<string>();
        // cpu of any kind is rendered via ToString, while ram and store must be strings. For
        // example, {"cpu":4,"ram":"8G","store":""} gives "4C / 8G".
        if (h.TryGetProperty("cpu", out var cpu)) parts.Add(cpu.ToString() + "C");
        if (h.TryGetProperty("ram", out var ram) && ram.ValueKind == JsonValueKind.String) parts.Add(ram.GetString() ?? "");
        if (h.TryGetProperty("store", out var store) && store.ValueKind == JsonValueKind.String) parts.Add(store.GetString() ?? "");
        return string.Join(" / ", parts.Where(p => p.Length > 0));
    }

    /// <summary>
    /// Every name is tried on primary before any on fallback, so the element's priority outranks
    /// name order, and empty strings are skipped. When both arguments are the same element, the
    /// second pass repeats the first.
    /// </summary>
    private static string? FirstString(JsonElement primary, JsonElement fallback, params string[] names)
    {
        foreach (var n in names)
        {
            if (primary.ValueKind == JsonValueKind.Object
                && primary.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        foreach (var n in names)
        {
            if (fallback.ValueKind == JsonValueKind.Object
                && fallback.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
        }
        return null;
    }

    /// <summary>
    /// A whitespace-only value is non-empty, so Pick returns "" after trimming without trying later
    /// names.
    /// </summary>
    private static string Pick(JsonElement item, params string[] names)
    {
        foreach (var n in names)
        {
            if (item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrEmpty(s)) return s.Trim();
            }
        }
        return string.Empty;
    }
}
