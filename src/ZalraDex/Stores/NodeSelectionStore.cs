/*
 * Keeps the IPs of nodes chosen for joining, loaded from a JSON file when the store is constructed
 * and saved back after each change. Saving and clearing update the state first and then write the
 * whole snapshot. RestoreSelection maps the stored IPs back onto a freshly fetched node list.
 */
using ZalraDex.Models;
using ZalraDex.Services.Storage;

namespace ZalraDex.Stores;

public sealed class NodeSelectionSnapshot
{
    public IReadOnlyList<string> SelectedNodeIps { get; set; } = [];
}

public sealed class NodeSelectionStore : Store<NodeSelectionSnapshot>
{
    public NodeSelectionStore()
        : base(JsonFileStore.Load<NodeSelectionSnapshot>(Services.AppPaths.NodeSelectionFile))
    {
    }

    public NodeSelectionSnapshot Current => State;

    /// <summary>Persist join-selected IPs (empty list clears selection).</summary>
    public void SaveSelection(IReadOnlyList<GroupNode> nodes)
    {
        // Null or empty IPs are dropped; duplicates are kept.
        Mutate(s => s.SelectedNodeIps = nodes.Select(n => n.Ip ?? string.Empty).Where(ip => !string.IsNullOrEmpty(ip)).ToList());
        JsonFileStore.Save(Services.AppPaths.NodeSelectionFile, State);
    }

    public void ClearSelection()
    {
        Mutate(s => s.SelectedNodeIps = Array.Empty<string>());
        JsonFileStore.Save(Services.AppPaths.NodeSelectionFile, State);
    }

    public IReadOnlyList<GroupNode> RestoreSelection(IReadOnlyList<GroupNode> allNodes, int? maxSelection = null)
    {
        var ips = State.SelectedNodeIps;
        if (ips.Count == 0)
        {
            return [];
        }

        var set = new HashSet<string>(ips, StringComparer.Ordinal);
        // Results follow the order of allNodes, not the saved order, so with 5 matches and
        // maxSelection 3 the first 3 of allNodes are returned.
        var matched = allNodes.Where(n => n.Ip is not null && set.Contains(n.Ip)).ToList();
        return maxSelection.HasValue && matched.Count > maxSelection.Value
            ? matched.Take(maxSelection.Value).ToList()
            : matched;
    }
}
