/*
 * Checks the home and device pages against the shared BrivivioStub server through the app root's
 * services. Each test signs in a brand-new user and mounts a page with ReactorTestHost. It then
 * polls with Until until the rendered text shows the expected state, and checks both the text and
 * App.Services.PageCache. GroupActionGuard and DeviceRow are tested directly on models built from
 * JSON, with no page mounted. The constructor forces the light theme before each test.
 */
using System.Text.Json;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Pages.Home;
using ZalraDex.Pages.MyDevices;
using ZalraDex.Theming;
using AppServices = ZalraDex.App.Services;

namespace ZalraDex.Tests;

/// <summary>
/// Shares a collection name with ShellTests, so xUnit never runs the two classes at the same time
/// over the same app root.
/// </summary>
[Collection(BrivivioStub.AppRoot)]
public sealed class HomeTests
{
    // The system theme is read from the Windows registry, which Linux lacks.
    public HomeTests() => ThemeService.SetTheme("light");

    /// <summary>
    /// The null-forgiving operator only silences the compiler: a JSON "null" still yields null.
    /// </summary>
    private static T Json<T>(string json) => JsonSerializer.Deserialize<T>(json)!;

    /// <summary>A fresh user on the Brivivio stand-in, signed in through the root's own session (key kept in the vault).</summary>
    private static async Task<string> SignInAppAsync()
    {
        // NextId makes the user name unique, so groups and nodes from earlier tests never show up
        // here.
        var user = "home" + BrivivioStub.Shared.State.NextId();
        BrivivioStub.Shared.State.AddUser(user, "secret");
        BrivivioStub.Shared.PointApp();
        await AppServices.Session.LoginAsync(user, "secret");
        return user;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times, 25 ms apart (about 5 s). The final assert turns a timeout into a
        // test failure instead of letting the test carry on.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>
    /// Both HomeProps callbacks are no-ops, because these tests only watch what the page renders
    /// and caches.
    /// </summary>
    private static ReactorHost MountHome() =>
        ReactorTestHost.Mount(Factories.Component<HomePage, HomeProps>(new(_ => { }, () => { })));

    [Fact]
    public async Task HomePageListsServerGroupsAndFillsTheCache()
    {
        var user = await SignInAppAsync();
        await AppServices.Home.CreateGroupAsync(new GroupDraft { GroupName = "lab", Description = "bench" });

        var host = MountHome();
        // "lab" appears last, so waiting for it means the page's load has finished.
        await Until(() => host.Texts().Contains("lab"));

        // The user's "_group" group was never created here, so sign-in on the server side already
        // supplies it.
        Assert.Contains(user + "_group", host.Texts());
        // The cache holds both groups in server order, default group first.
        Assert.Equal([user + "_group", "lab"], ((List<GroupItem>)AppServices.PageCache.Home.Groups!).Select(g => g.NameText));
        Assert.Single((List<ClientNode>)AppServices.PageCache.Home.UserNodes!);
        Assert.Equal(340, ((RegisterStatus)AppServices.PageCache.Home.RegisterStatus!).StatusId);
        host.Unmount();
    }

    [Fact]
    public async Task GroupAddedThroughTheDialogAppearsAfterTheReload()
    {
        await SignInAppAsync();
        var host = MountHome();
        // Waits for the default group to render so the dialog opens on a loaded page.
        await Until(() => host.Texts().Any(t => t.EndsWith("_group")));

        host.Find<ButtonElement>("home-add-group").Click();
        host.Find<TextBoxElement>("add-group-name").OnChange!("office");
        host.Find<ButtonElement>("add-group-save").Click();

        await Until(() => host.Texts().Contains("office"));
        // After saving, no element carries the dialog's automation name, so the dialog has closed.
        Assert.DoesNotContain(host.Elements, e => e.Modifiers.GetValueOrDefault("AutomationName") as string == "add-group-dialog");
        host.Unmount();
    }

    [Fact]
    public async Task EmptyGroupNameIsRefusedWithoutACall()
    {
        await SignInAppAsync();
        var saved = false;
        var host = ReactorTestHost.Mount(Factories.Component<AddGroupDialog, AddGroupDialogProps>(new(() => { }, () => saved = true)));

        // The name holds only spaces.
        host.Find<TextBoxElement>("add-group-name").OnChange!("  ");
        var save = host.Find<ButtonElement>("add-group-save");
        // With that name the save button is disabled.
        Assert.Equal(false, save.Modifiers.GetValueOrDefault("IsEnabled"));
        // OnClick is called directly, skipping the Click helper's enabled check, so the dialog
        // itself has to refuse.
        save.OnClick!();
        // Gives any wrongly started async save time to finish before checking.
        await Task.Delay(200);

        Assert.False(saved);
        // The server still has only the default group, so no create request went out.
        Assert.Single((await AppServices.Home.GetGroupsAsync())!);
        host.Unmount();
    }

    /// <summary>
    /// The defaults describe a user who may edit, delete and quit: wallet 10, a group that is
    /// neither default nor connected, membership and no pending node. The three fixed false
    /// arguments are never varied here.
    /// </summary>
    private static GroupActionContext Ctx(double wallet = 10, bool isDefault = false, bool connected = false,
        bool member = true, bool pending = false) =>
        new("alice", wallet, isDefault, connected, false, false, false, pending, member);

    [Fact]
    public void GroupActionGuardAllowsAndRefusesWithReasons()
    {
        var own = Json<GroupItem>("""{"id":1,"groupName":"g","createdBy":"alice"}""");
        var other = Json<GroupItem>("""{"id":2,"groupName":"h","createdBy":"bob"}""");

        // Allowed actions return true with an empty reason. Refusals return false with the
        // localized reason text.
        Assert.Equal((true, ""), GroupActionGuard.Evaluate(GroupActionGuard.ActionEdit, own, Ctx()));
        Assert.Equal((false, I18n.T("homePage.groupActions.editDisabled.walletInsufficient")),
            GroupActionGuard.Evaluate(GroupActionGuard.ActionEdit, own, Ctx(wallet: 0)));
        Assert.Equal((false, I18n.T("homePage.groupActions.editDisabled.notCreator")),
            GroupActionGuard.Evaluate(GroupActionGuard.ActionEdit, other, Ctx()));

        Assert.Equal((true, ""), GroupActionGuard.Evaluate(GroupActionGuard.ActionDelete, own, Ctx()));
        Assert.Equal((false, I18n.T("homePage.groupActions.deleteDisabled.defaultGroup")),
            GroupActionGuard.Evaluate(GroupActionGuard.ActionDelete, own, Ctx(isDefault: true)));
        Assert.Equal((false, I18n.T("homePage.groupActions.deleteDisabled.connected")),
            GroupActionGuard.Evaluate(GroupActionGuard.ActionDelete, own, Ctx(connected: true)));

        // Quitting is allowed on another user's group while the user is a member.
        Assert.Equal((true, ""), GroupActionGuard.Evaluate(GroupActionGuard.ActionQuit, other, Ctx()));
        Assert.Equal((false, I18n.T("homePage.groupActions.quitDisabled.notMember")),
            GroupActionGuard.Evaluate(GroupActionGuard.ActionQuit, other, Ctx(member: false)));
        Assert.Equal((false, I18n.T("homePage.groupActions.quitDisabled.pendingCurrentUserNode")),
            GroupActionGuard.Evaluate(GroupActionGuard.ActionQuit, other, Ctx(pending: true)));
    }

    [Fact]
    public void PendingOwnNodeIsOneNotYetDone()
    {
        var g = Json<GroupItem>("""
            {"id":3,"nodes":[{"createdBy":"bob","statusId":336},{"userName":"alice","statusId":337}]}
            """);
        // Alice's node, found by userName, has a different statusId from bob's and does not count
        // as pending. Bob's node, linked through createdBy, does.
        Assert.False(GroupActionGuard.HasPendingCurrentUserNode(g, "alice"));
        Assert.True(GroupActionGuard.HasPendingCurrentUserNode(g, "bob"));
    }

    [Fact]
    public async Task MyDevicesListsThisUsersDevicesAndFindsThisPcByMachineId()
    {
        await SignInAppAsync();
        // A fresh sign-in leaves exactly one client node for this user.
        var node = Assert.Single((await AppServices.Home.GetClientNodesAsync())!);
        // An online card draws its status dot with a WinUI brush, which needs the Windows runtime.
        await AppServices.Home.SetNodeAttrAsync(long.Parse(node.FeatureobjIdText!), "connetStatus", "offline");
        AppServices.PageCache.UpdateHome(c => c.UserNodes = null); // no warm start from other tests' online devices

        var host = ReactorTestHost.Mount(Factories.Component<MyDevicesPage, MyDevicesProps>(new(() => { })));
        // The page's load is done once the current user's Ip matches this node's address.
        await Until(() => AppServices.Users.Current.Ip == node.IpAddress);

        // The node's EffectiveMac equals this machine's id, which is how the page picks out this
        // PC.
        Assert.Equal(AppServices.MachineId.GetMachineId(), node.EffectiveMac);
        Assert.Equal(node.IdText, Assert.Single((List<ClientNode>)AppServices.PageCache.Home.UserNodes!).IdText);
        // The card for that node is labelled as the current machine.
        await Until(() => host.Texts().Contains(I18n.T("myDevices.cardCurrentMachine")));
        Assert.Contains(node.IpAddress, host.Texts());
        host.Unmount();
    }

    [Fact]
    public void DeviceFilterKeepsAllOnlineOrOffline()
    {
        var nodes = Json<List<ClientNode>>("""
            [{"MAC":"m1","nodeName":"pc-on","connetStatus":"online"},{"MAC":"m2","nodeName":"pc-off","connetStatus":"offline"},
             {"MAC":"m3","nodeName":"pc-gone","statusName":"Disconnected"}]
            """);
        // BuildRows gets no extra entries, an empty string and a predicate that always returns
        // false.
        var rows = DeviceRow.BuildRows(nodes, [], "", (_, _) => false);
        // Online rows come first. The other two come back with "pc-gone" ahead of "pc-off", not in
        // input order.
        Assert.Equal(["pc-on", "pc-gone", "pc-off"], DeviceRow.FilterRows(rows, "", "all").Select(r => r.Name));
        Assert.Equal(["pc-on"], DeviceRow.FilterRows(rows, "", "online").Select(r => r.Name));
        // A statusName of "Disconnected" counts as offline just as connetStatus "offline" does.
        Assert.Equal(["pc-gone", "pc-off"], DeviceRow.FilterRows(rows, "", "offline").Select(r => r.Name));
        // The search "OFF" matches "pc-off" whatever the case, and the other names do not contain
        // it.
        Assert.Equal(["pc-off"], DeviceRow.FilterRows(rows, "OFF", "all").Select(r => r.Name));
    }
}
