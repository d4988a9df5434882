/*
 * Keeps a persisted list of connected group IDs plus per-group loading, connecting and error
 * flags, starting from connectList.json when constructed. Methods that change the list call Save
 * after Mutate and skip it when nothing would change, while the per-group flag setters never save.
 * Load clears stale in-progress flags, and Save logs write failures instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using static ZalraDex.App.Services;
using ZalraDex.Services;
using ZalraDex.Services.Storage;

namespace ZalraDex.Stores;

/// <summary>
/// connectList.json 的 Store 版本。
/// </summary>
public sealed class ConnectionStore : Store<ConnectionSnapshot>
{
    /// <summary>
    /// Static, so the path under AppPaths.Root is computed once for all instances.
    /// </summary>
    private static readonly string FilePath = System.IO.Path.Combine(AppPaths.Root, "connectList.json");

    public ConnectionStore() : base(Load()) { }

    public ConnectionSnapshot Current => State;

    public bool IsConnected(string groupId) =>
        !string.IsNullOrEmpty(groupId) && State.ConnectList.Contains(groupId);

    /// <summary>
    /// A group with no entry in States counts as not connecting.
    /// </summary>
    public bool IsConnecting(string groupId) =>
        !string.IsNullOrEmpty(groupId)
        && State.States.TryGetValue(groupId, out var st)
        && (st.Loading || st.Connecting);

    public void SetConnectionLoading(string groupId, bool loading) =>
        MutateGroup(groupId, s => s.Loading = loading);

    public void SetConnectionConnecting(string groupId, bool connecting) =>
        MutateGroup(groupId, s => s.Connecting = connecting);

    public void SetConnectionError(string groupId, string error) =>
        MutateGroup(groupId, s => s.Error = error);

    /// <summary>
    /// Unlike ClearConnectionState, this keeps the group's entry and only zeroes its flags; neither
    /// saves.
    /// </summary>
    public void ResetConnectionState(string groupId) =>
        MutateGroup(groupId, s =>
        {
            s.Loading = false;
            s.Connecting = false;
            s.Error = null;
        });

    public void ClearConnectionState(string groupId) =>
        Mutate(s => s.States.Remove(groupId));

    public void AddToConnectList(string groupId)
    {
        // Empty IDs and duplicates return early, which also skips rewriting the file.
        if (string.IsNullOrEmpty(groupId) || State.ConnectList.Contains(groupId)) return;
        Mutate(s => s.ConnectList.Add(groupId));
        Save();
    }

    public void ReplaceConnectList(List<string> groups)
    {
        // A null argument becomes an empty list; Distinct keeps first occurrences in order, so
        // ["a","b","a"] becomes ["a","b"], and the copy means the caller's list is not shared.
        Mutate(s => s.ConnectList = new List<string>(groups ?? new List<string>()).Distinct().ToList());
        Save();
    }

    public void RemoveFromConnectList(string groupId)
    {
        if (string.IsNullOrEmpty(groupId) || !State.ConnectList.Contains(groupId)) return;
        Mutate(s => s.ConnectList.Remove(groupId));
        Save();
    }

    public void ClearConnectList()
    {
        if (State.ConnectList.Count == 0) return;
        Mutate(s => s.ConnectList.Clear());
        Save();
    }

    /// <summary>清掉所有连接状态和列表。</summary>
    public void Reset()
    {
        // Replaces both the list and all group states, then saves the empty snapshot.
        Replace(new ConnectionSnapshot());
        Save();
    }

    private void MutateGroup(string groupId, System.Action<GroupConnectionState> mutate) =>
        Mutate(s =>
        {
            // Creates the group's entry on first use, so the setters work for groups never seen
            // before.
            if (!s.States.TryGetValue(groupId, out var st))
            {
                st = new GroupConnectionState();
                s.States[groupId] = st;
            }
            mutate(st);
        });

    private static ConnectionSnapshot Load()
    {
        var snap = JsonFileStore.Load<ConnectionSnapshot>(FilePath);
        // Missing fields in the JSON are replaced with empty collections so later calls need no
        // null checks.
        snap.ConnectList ??= new List<string>();
        snap.States ??= new Dictionary<string, GroupConnectionState>();
        // 启动时清掉卡住的 loading/connecting。
        foreach (var st in snap.States.Values)
        {
            st.Loading = false;
            st.Connecting = false;
        }
        return snap;
    }

    private void Save()
    {
        // If the write fails, the in-memory state stays changed and only a log entry records it.
        try { JsonFileStore.Save(FilePath, State); }
        catch (System.Exception ex) { Log.Error(ex, "connectList.json 写入失败"); }
    }
}
