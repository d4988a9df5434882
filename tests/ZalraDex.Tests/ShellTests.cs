/*
 * Covers the shell around the pages: sign-in with key storage, choosing an organization, the
 * splash cloud check, the server URL dialog, the close-window prompt and update checks with their
 * schedule. Most tests drive App.Services against BrivivioStub.Shared. Those that must stop a
 * server start their own and dispose it. The schedule tests write update_schedule.json directly
 * and pass fixed times at UTC+8 to PerformScheduledCheckAsync.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Models;
using ZalraDex.Pages.Login;
using ZalraDex.Pages.Splash;
using ZalraDex.Services;
using ZalraDex.Services.Api;
using ZalraDex.Services.Storage;
using ZalraDex.Stores;
using ZalraDex.Theming;
using AppServices = ZalraDex.App.Services;

namespace ZalraDex.Tests;

[Collection(BrivivioStub.AppRoot)]
public sealed class ShellTests
{
    /// <summary>
    /// A +8 hour offset is given to every fixed schedule time, so window hours and slot days are
    /// read at that offset.
    /// </summary>
    private static readonly TimeSpan Beijing = TimeSpan.FromHours(8);
    /// <summary>
    /// The file lives under AppPaths.Root, which TestSetup moves into a per-process temp folder.
    /// </summary>
    private static string SchedulePath => Path.Combine(AppPaths.Root, "update_schedule.json");

    // The system theme is read from the Windows registry, which Linux lacks.
    public ShellTests() => ThemeService.SetTheme("light");

    // LoginFormPanel asks WinUI for a font weight (Windows runtime), so the sign-in goes through what its submit calls;
    // the API key lands in the Credential Manager (stubs/advapi32 on Linux).
    [Fact]
    public async Task SignInStoresUserAndKeyAndRefusesWrongPassword()
    {
        var stub = BrivivioStub.Shared;
        stub.PointApp();
        var user = "login" + stub.State.NextId();
        stub.State.AddUser(user, "pass1234");
        // The key is cleared first, so the null check after the failed sign-in proves that a wrong
        // password stores nothing.
        AppServices.Vault.DeleteApiKey();

        await Assert.ThrowsAnyAsync<Exception>(() => AppServices.Session.LoginAsync(user, "wrong1234"));
        Assert.Null(AppServices.Vault.GetApiKey());

        var data = await AppServices.Session.LoginAsync(user, "pass1234");
        Assert.Equal(user, AppServices.Users.Current.UserName);
        // A new user on the server belongs to one institution.
        Assert.Single(data.Institutions);
        Assert.True(AppServices.Session.IsLoggedIn());
        Assert.NotNull(await AppServices.Home.GetWalletAsync(default)); // the root's client now carries the saved key
    }

    [Fact]
    public void OrganizationPanelSetsChosenInstitutionAndRole()
    {
        // North comes first with two roles, and South has one.
        var data = new LoginData
        {
            Institutions =
            [
                new Institution { PartyGroupName = "North", Roles = [new Role { RoleTypeName = "admin" }, new Role { RoleTypeName = "user" }] },
                new Institution { PartyGroupName = "South", Roles = [new Role { RoleTypeName = "guest" }] },
            ],
        };
        var done = 0;
        var host = ReactorTestHost.Mount(Factories.Component<OrganizationPanel, OrganizationProps>(new OrganizationProps(data, () => done++, () => { })));
        // Every institution is rendered, not only the first.
        Assert.Contains("South", host.Texts());

        // Next is pressed with nothing picked, so the first institution and its first role are
        // taken.
        host.Find<ButtonElement>("org-next").Click();

        Assert.Equal(1, done);
        Assert.Equal("North", AppServices.Users.Current.Institution?.PartyGroupName);
        Assert.Equal("admin", AppServices.Users.Current.Roles?.RoleTypeName);
        host.Unmount();
    }

    [Fact]
    public async Task SplashCloudCheckReadsApiState()
    {
        // A private server is used here so that disposing it leaves the shared one running.
        var stub = await BrivivioStub.StartAsync();
        stub.PointApp();
        Assert.Equal(CheckStatus.Completed, (await SplashPage.CheckCloudAsync()).Item1);

        await stub.DisposeAsync();
        // Once that server is gone the same check reports Error.
        Assert.Equal(CheckStatus.Error, (await SplashPage.CheckCloudAsync()).Item1);
    }

    [Fact]
    public async Task ServerUrlDialogChangesApiBaseUrl()
    {
        var stub = BrivivioStub.Shared;
        // Both the settings and the API client start from the same address. A refused change can
        // then be seen leaving both alone.
        AppServices.Settings.Current.ApiBaseUrl = "http://127.0.0.1:9";
        AppServices.Api.SetBaseUrl("http://127.0.0.1:9");
        bool? editing = null;
        var host = ReactorTestHost.Mount(Factories.Component<ServerUrlDialog, ServerUrlProps>(new ServerUrlProps(true, v => editing = v)));
        // Re-queried on each call so it always reads the latest render.
        TextBoxElement Input() => host.Elements.OfType<TextBoxElement>().Single();

        Input().OnChange!("not a url");
        // The save button's automation name is its translated label, so it is found through I18n.
        host.Find<ButtonElement>(I18n("login.save")).Click();
        // An invalid URL neither calls the callback nor changes the setting.
        Assert.Null(editing);
        Assert.Equal("http://127.0.0.1:9", AppServices.Settings.Current.ApiBaseUrl);

        Input().OnChange!(stub.Url + "/");
        host.Find<ButtonElement>(I18n("login.save")).Click();
        Assert.False(editing);
        // The callback receives false, and the URL is stored without its trailing slash.
        Assert.Equal(stub.Url.TrimEnd('/'), AppServices.Settings.Current.ApiBaseUrl);
        // The API client now points at the new server and can read api-state.
        Assert.NotNull(await AppServices.Api.GetAsync<Dictionary<string, string>>("api/brivivio/api-state", (IReadOnlyDictionary<string, string>?)null));
        host.Unmount();
    }

    [Fact]
    public void CloseAsksUntilAChoiceIsRemembered()
    {
        var window = new ZalraDex.Services.Platform.WindowService();
        var asked = 0;
        window.AskCloseRequested += () => asked++;
        AppServices.Settings.Update(s => s.CloseWindowBehavior = "");

        // With an empty CloseWindowBehavior, each close request raises AskCloseRequested.
        window.RequestClose();
        window.ApplyCloseAction("minimize", remember: false);
        // A choice made with remember false is not kept, so the next close asks again (count 2).
        window.RequestClose();
        Assert.Equal(2, asked);

        window.ApplyCloseAction("hide", remember: true);
        // Once "hide" is remembered, closing no longer asks and the setting holds "hide".
        window.RequestClose();
        Assert.Equal(2, asked);
        Assert.Equal("hide", AppServices.Settings.Current.CloseWindowBehavior);
        // Settings persist on disk, so the choice is cleared for later tests.
        AppServices.Settings.Update(s => s.CloseWindowBehavior = "");
    }

    [Fact]
    public async Task UpdateCheckFindsNewerVersion()
    {
        await using var stub = await BrivivioStub.StartAsync();
        stub.PointApp();
        var store = new UpdateStore(new UpdateApi());

        await store.CheckAsync();
        // A fresh server has no newer version, so nothing is available.
        Assert.False(store.State.Available);

        stub.State.AddAppVersion("9.0.0", "notes", [1, 2, 3]);
        await store.CheckAsync();
        // After version 9.0.0 is added, the check reports it along with a download URL under
        // "files/".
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
        // The last check happened 27 minutes before now.
        JsonFileStore.Save(SchedulePath, new UpdateSchedulePersist { LastCheckTimeMs = DateTimeOffset.UtcNow.AddMinutes(-27).ToUnixTimeMilliseconds() });
        var store = new UpdateStore(new UpdateApi());

        store.NotifyWindowFocused(); // focus: 30 minutes
        // At 03:00 there is no window and no slot. 27 minutes is under the 30-minute focus
        // cooldown, so nothing is checked.
        await store.PerformScheduledCheckAsync(new DateTimeOffset(2026, 1, 2, 3, 0, 0, Beijing)); // no window, no slot
        Assert.False(store.State.Checked);
        // At 19:00 the evening window's 25-minute cooldown applies, and 27 minutes is enough.
        await store.PerformScheduledCheckAsync(new DateTimeOffset(2026, 1, 2, 19, 0, 0, Beijing)); // evening window: 25
        Assert.True(store.State.Checked);

        // a slot checks once a day: noon done today is skipped, the next day it checks and is marked
        JsonFileStore.Save(SchedulePath, new UpdateSchedulePersist
        {
            LastCheckTimeMs = DateTimeOffset.UtcNow.AddMinutes(-31).ToUnixTimeMilliseconds(),
            CheckedSlots = new() { ["noon"] = "2026-01-02" },
        });
        // A new store reloads the file written just above: the last check was 31 minutes ago and
        // the noon slot is marked for the same day.
        store = new UpdateStore(new UpdateApi());
        // 14:00 on the marked day is skipped because that day's noon slot is already done.
        await store.PerformScheduledCheckAsync(new DateTimeOffset(2026, 1, 2, 14, 0, 0, Beijing));
        Assert.False(store.State.Checked);
        // At 14:00 on the next day it checks and stores that later day under "noon".
        await store.PerformScheduledCheckAsync(new DateTimeOffset(2026, 1, 3, 14, 0, 0, Beijing));
        Assert.True(store.State.Checked);
        Assert.Equal("2026-01-03", JsonFileStore.Load<UpdateSchedulePersist>(SchedulePath).CheckedSlots["noon"]);
    }

    /// <summary>
    /// The type is named in full because this method's own name, I18n, hides it inside the class.
    /// </summary>
    private static string I18n(string key) => ZalraDex.Localization.I18n.T(key);
}
