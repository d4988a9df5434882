using ZalraDex.Stores;

namespace ZalraDex.Tests;

public sealed class FoundationTests
{
    [Fact]
    public void StoreChangeReachesSubscribersWithNewVersion()
    {
        var toasts = new ToastStore();
        var seen = new List<int>();
        using var sub = toasts.Subscribe(() => seen.Add(toasts.Version));
        toasts.Error("boom");
        Assert.Equal(new[] { 1 }, seen);
        Assert.Single(toasts.Items);
    }
}
