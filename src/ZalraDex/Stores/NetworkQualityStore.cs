/*
 * Holds the weak-network toast as an immutable record that each call replaces whole. Hiding resets
 * the message to empty and the count and threshold to 0.
 */
namespace ZalraDex.Stores;

public sealed record NetworkQualityState(NetworkQualityPhase Phase, string Message, int Consecutive, int Threshold);

/// <summary>The weak-network toast: shown by the network-quality watcher, hidden by the user or after going online.</summary>
public sealed class NetworkQualityStore : Store<NetworkQualityState>
{
    private static readonly NetworkQualityState Hidden = new(NetworkQualityPhase.Hidden, "", 0, 0);

    public NetworkQualityStore() : base(Hidden) { }

    /// <summary>
    /// A null message falls back to the default text; the count and threshold are stored as given.
    /// </summary>
    public void ShowWeak(string? message, int consecutive, int threshold) =>
        Replace(new NetworkQualityState(NetworkQualityPhase.Weak,
            message ?? "网络引擎管理端口响应变慢，正在观察网络质量", consecutive, threshold));

    /// <summary>
    /// The online state sets the count and threshold to 0.
    /// </summary>
    public void ShowOnline(string? message) =>
        Replace(new NetworkQualityState(NetworkQualityPhase.Online, message ?? "网络已恢复", 0, 0));

    public void Hide() => Replace(Hidden);
}
