/*
 * Holds, in memory only, the last API payloads for the home page and the dnet_list data for each
 * group, so they survive a page being rebuilt. It also holds refresh flags for the home and
 * devices views. The update methods run the caller's patch inside Mutate and then stamp
 * LastUpdated with Unix milliseconds. Nothing here is written to disk.
 */
namespace ZalraDex.Stores;

/// <summary>Last successful API payloads, kept outside Page lifetime.</summary>
public sealed class HomeCache
{
    public object? Groups { get; set; }
    public object? UserNodes { get; set; }
    public object? RegisterStatus { get; set; }
    public string? Ip { get; set; }
    public object? CurrentNode { get; set; }
    public double? WalletValue { get; set; }
    /// <summary>
    /// Unix milliseconds of the last UpdateHome call, and 0 before the first one.
    /// </summary>
    public long LastUpdated { get; set; }
}

/// <summary>Cached dnet_list data per group hash.</summary>
public sealed class DnetListCache
{
    public string GroupId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string GroupHash { get; set; } = string.Empty;
    public object? DynamicData { get; set; }
    public long LastUpdated { get; set; }
}

public sealed class PageCacheState
{
    public HomeCache Home { get; set; } = new();
    /// <summary>
    /// Keyed by group hash with ordinal, case-sensitive matching.
    /// </summary>
    public Dictionary<string, DnetListCache> DnetList { get; set; } = new(StringComparer.Ordinal);
    public bool HomeRefreshing { get; set; }
    public bool DevicesRefreshing { get; set; }
}

public sealed class PageCacheStore : Store<PageCacheState>
{
    public PageCacheStore()
        : base(new PageCacheState())
    {
    }

    public HomeCache Home => State.Home;

    public DnetListCache? GetDnetList(string groupHash)
    {
        // A null or empty hash returns null instead of reaching the dictionary lookup, which would
        // throw on a null key.
        if (string.IsNullOrEmpty(groupHash) || !State.DnetList.TryGetValue(groupHash, out var cache))
        {
            return null;
        }
        return cache;
    }

    public void SetDnetList(string groupHash, Action<DnetListCache> patch)
    {
        if (string.IsNullOrEmpty(groupHash))
        {
            return;
        }

        Mutate(state =>
        {
            if (!state.DnetList.TryGetValue(groupHash, out var cache))
            {
                // A new entry has only GroupHash set; GroupId and GroupName stay empty unless the
                // patch fills them in.
                cache = new DnetListCache { GroupHash = groupHash };
                state.DnetList[groupHash] = cache;
            }
            patch(cache);
            // The stamp is written after the patch, so it overrides any LastUpdated value that the
            // patch sets.
            cache.LastUpdated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        });
    }

    public void UpdateHome(Action<HomeCache> patch)
    {
        Mutate(state =>
        {
            patch(state.Home);
            state.Home.LastUpdated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        });
    }

    /// <summary>
    /// These flags only record the refresh state; nothing in this class reads them.
    /// </summary>
    public void SetHomeRefreshing(bool refreshing) =>
        Mutate(s => s.HomeRefreshing = refreshing);

    public void SetDevicesRefreshing(bool refreshing) =>
        Mutate(s => s.DevicesRefreshing = refreshing);
}
