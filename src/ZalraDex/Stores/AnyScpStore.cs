/*
 * Keeps the anySCP host and group lists in a JSON file and each host's secret in the app vault.
 * The constructor loads the file once. Every write method changes the lists inside Mutate from the
 * Store base and then calls Save, which rewrites the whole State to AnyScpFile. Secrets are not
 * part of State; they are wrapped as small JSON blobs in the vault, filed under this service name
 * with the host id as key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Services.Storage;

namespace ZalraDex.Stores;

public sealed class AnyScpStore : Store<AnyScpData>
{
    private const string VaultServiceName = "com.brivivio.cn.anyscp.credentials";

    public AnyScpStore()
        : base(JsonFileStore.Load<AnyScpData>(AppPaths.AnyScpFile))
    {
    }

    public AnyScpData Current => State;

    /// <summary>
    /// Stamps UpdatedAt before the list changes, then replaces the first host with the same Id or
    /// appends it; the caller's own instance is stored and returned.
    /// </summary>
    public SavedHost UpsertHost(SavedHost host)
    {
        host.UpdatedAt = DateTime.Now;
        Mutate(data =>
        {
            var i = data.Hosts.FindIndex(h => h.Id == host.Id);
            if (i >= 0) data.Hosts[i] = host; else data.Hosts.Add(host);
        });
        Save();
        return host;
    }

    public bool DeleteHost(string hostId)
    {
        var removed = false;
        // The lambda sets the captured flag; RemoveAll drops every host with that id, so
        // duplicates are removed together.
        Mutate(data => removed = data.Hosts.RemoveAll(h => h.Id == hostId) > 0);
        if (removed)
        {
            Save();
            // The vault entry is removed only after the file is saved; a vault failure is logged
            // and the method still returns true.
            try { App.Services.Vault.Delete(VaultServiceName, hostId); }
            catch (Exception ex) { App.Services.Log.Error(ex, "anySCP 删除主机凭据失败"); }
        }
        return removed;
    }

    public void RecordConnection(string hostId)
    {
        Mutate(data =>
        {
            var host = data.Hosts.FirstOrDefault(h => h.Id == hostId);
            // An unknown id changes nothing, but Save below still rewrites the file.
            if (host == null) return;
            host.LastConnectedAt = DateTime.Now;
            host.ConnectionCount++;
        });
        Save();
    }

    public HostGroup UpsertGroup(HostGroup group)
    {
        group.UpdatedAt = DateTime.Now;
        Mutate(data =>
        {
            var i = data.Groups.FindIndex(g => g.Id == group.Id);
            if (i >= 0) data.Groups[i] = group; else data.Groups.Add(group);
        });
        Save();
        return group;
    }

    public bool DeleteGroup(string groupId)
    {
        var removed = false;
        Mutate(data =>
        {
            // Hosts in the removed group are kept and set to no group, in the same Mutate call as
            // the removal.
            removed = data.Groups.RemoveAll(g => g.Id == groupId) > 0;
            if (removed)
            {
                foreach (var host in data.Hosts.Where(h => h.GroupId == groupId))
                    host.GroupId = null;
            }
        });
        if (removed) Save();
        return removed;
    }

    public HostGroup? FindGroup(string? groupId)
    {
        // Null or empty ids return null without a scan; this only reads State, so nothing is
        // saved.
        return string.IsNullOrEmpty(groupId) ? null : State.Groups.FirstOrDefault(g => g.Id == groupId);
    }

    /// Credentials are stored as `{"Variant":{"field":"value"}}`.
    public void SavePassword(string hostId, string password)
        => App.Services.Vault.Set(VaultServiceName, hostId, Wrap("Password", "password", password));

    /// <summary>
    /// Both secret kinds share one service name and host id key, and Unwrap reads only the variant
    /// asked for, so once a passphrase is stored GetPassword finds no Password key and returns
    /// null.
    /// </summary>
    public void SaveKeyPassphrase(string hostId, string passphrase)
        => App.Services.Vault.Set(VaultServiceName, hostId, Wrap("KeyPassphrase", "passphrase", passphrase));

    public string? GetPassword(string hostId)
        => Unwrap(App.Services.Vault.Get(VaultServiceName, hostId), "Password", "password");

    public string? GetKeyPassphrase(string hostId)
        => Unwrap(App.Services.Vault.Get(VaultServiceName, hostId), "KeyPassphrase", "passphrase");

    /// <summary>
    /// For example Wrap("Password", "password", "abc") gives {"Password":{"password":"abc"}}.
    /// </summary>
    private static string Wrap(string variant, string field, string value)
        => System.Text.Json.JsonSerializer.Serialize(
            new Dictionary<string, Dictionary<string, string>> { [variant] = new() { [field] = value } });

    private static string? Unwrap(string? blob, string variant, string field)
    {
        if (string.IsNullOrEmpty(blob)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(blob);
            // Valid JSON of another shape gives null, and so does a plain secret such as 12345,
            // which parses as a JSON number.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                doc.RootElement.TryGetProperty(variant, out var inner) &&
                inner.TryGetProperty(field, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                return v.GetString();
        }
        catch (System.Text.Json.JsonException) { return blob; } // compatible with blobs stored as plain strings
        return null;
    }

    private void Save() => JsonFileStore.Save(AppPaths.AnyScpFile, State);
}
