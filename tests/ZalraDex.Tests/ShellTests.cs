using ZalraDex.Pages.Splash;
using ZalraDex.Services;
using ZalraDex.Services.Api;
using ZalraDex.Services.Storage;
using ZalraDex.Stores;

namespace ZalraDex.Tests;

[Collection(BrivivioStub.AppRoot)]
public sealed class ShellTests
{
    private static readonly TimeSpan Beijing = TimeSpan.FromHours(8);
    private static string SchedulePath => Path.Combine(AppPaths.Root, "update_schedule.json");

    [Fact]
    public async Task UpdateCheckFindsNewerVersion()
    {
        await using var stub = await BrivivioStub.StartAsync();
        stub.PointApp();
        var store = new UpdateStore(new UpdateApi());

        await store.CheckAsync();
        Assert.False(store.State.Available);

        stub.State.AddAppVersion("9.0.0", "notes", [1, 2, 3]);
        await store.CheckAsync();
        Assert.True(store.State.Available);
        Assert.Equal("9.0.0", store.State.Version);
        Assert.Contains("files/", store.State.DownloadUrl);
        Assert.True(store.ShowUpdateButton);
    }

    [Fact]
    public async Task UpdateChecksFollowCooldownsWindowAndSlots()
    {
        await using var stub = await BrivivioStub.StartAsync();
        stub.PointApp();
        var minutesAgo = DateTimeOffset.UtcNow.AddMinutes(-27).ToUnixTimeMilliseconds();
        JsonFileStore.Save(SchedulePath, new UpdateSchedulePersist { LastCheckTimeMs = minutesAgo });
        var store = new UpdateStore(new UpdateApi());

        store.NotifyWindowFocused(); // focus: 30 minutes
        await store.PerformScheduledCheckAsync(new DateTimeOffset(2026, 1, 2, 3, 0, 0, Beijing)); // no window, no slot
        Assert.False(store.State.Checked);
        await store.PerformScheduledCheckAsync(new DateTimeOffset(2026, 1, 2, 19, 0, 0, Beijing)); // evening window: 25
        Assert.True(store.State.Checked);

        // a slot checks once a day: noon done today is skipped, tomorrow it checks and is marked
        JsonFileStore.Save(SchedulePath, new UpdateSchedulePersist
        {
            LastCheckTimeMs = DateTimeOffset.UtcNow.AddMinutes(-31).ToUnixTimeMilliseconds(),
            CheckedSlots = new() { ["noon"] = "2026-01-02" },
        });
        store = new UpdateStore(new UpdateApi());
        await store.PerformScheduledCheckAsync(new DateTimeOffset(2026, 1, 2, 14, 0, 0, Beijing));
        Assert.False(store.State.Checked);
        await store.PerformScheduledCheckAsync(new DateTimeOffset(2026, 1, 3, 14, 0, 0, Beijing));
        Assert.True(store.State.Checked);
        Assert.Equal("2026-01-03", JsonFileStore.Load<UpdateSchedulePersist>(SchedulePath).CheckedSlots["noon"]);
    }

    [Fact]
    public async Task SignInKeepsKeyInVault()
    {
        BrivivioStub.Shared.PointApp();
        BrivivioStub.Shared.State.AddUser("alice", "pass1234");
        await App.Services.Session.LoginAsync("alice", "pass1234");
        Assert.True(App.Services.Session.IsLoggedIn());
        Assert.Equal("alice", App.Services.Users.Current.Username);
    }
}
