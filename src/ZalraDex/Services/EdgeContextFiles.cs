/*
 * Saves group state as JSON files in the data folder through JsonFileStore. Each endpoint change
 * reads the whole map, edits it and writes it back under one lock, so two updates in this process
 * cannot lose each other's entries. The list files are written whole, without the lock.
 */
using ZalraDex.Services.Storage;

namespace ZalraDex.Services;

/// <summary>The edge side's persisted context under AppPaths.Root: connected groups, last groups, group endpoints (dnetId → ovc "ip:port[,ip:port]").</summary>
public static class EdgeContextFiles
{
    private static readonly object Gate = new();

    private static string ConnectedGroupsFile => Path.Combine(AppPaths.Root, "connected_groups.json");
    private static string LastGroupsFile => Path.Combine(AppPaths.Root, "last_groups.json");
    private static string GroupEndpointsFile => Path.Combine(AppPaths.Root, "group_endpoints.json");

    public static List<string> LoadConnectedGroups() => JsonFileStore.Load<List<string>>(ConnectedGroupsFile);

    public static void SaveConnectedGroups(List<string> groups) => JsonFileStore.Save(ConnectedGroupsFile, groups);

    public static void UpdateLastGroups(List<string> groups) => JsonFileStore.Save(LastGroupsFile, groups);

    public static Dictionary<string, string> LoadGroupEndpoints() =>
        JsonFileStore.Load<Dictionary<string, string>>(GroupEndpointsFile);

    /// <summary>
    /// Adds the endpoint for dnetId, or replaces the one already stored.
    /// </summary>
    public static void UpsertGroupEndpoint(string dnetId, string ovcAddr)
    {
        lock (Gate)
        {
            var endpoints = LoadGroupEndpoints();
            endpoints[dnetId] = ovcAddr;
            JsonFileStore.Save(GroupEndpointsFile, endpoints);
        }
    }

    public static void RemoveGroupEndpoint(string dnetId)
    {
        lock (Gate)
        {
            var endpoints = LoadGroupEndpoints();
            // The file is rewritten only when the id was present.
            if (endpoints.Remove(dnetId)) JsonFileStore.Save(GroupEndpointsFile, endpoints);
        }
    }
}
