using System.Text.Json;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Pages.Home;
using ZalraDex.Pages.MyDevices;

namespace ZalraDex.Tests;

public sealed class HomeTests
{
    private static T Json<T>(string json) => JsonSerializer.Deserialize<T>(json)!;

    private static GroupActionContext Ctx(double wallet = 10, bool isDefault = false, bool connected = false,
        bool member = true, bool pending = false) =>
        new("alice", wallet, isDefault, connected, false, false, false, pending, member);

    [Fact]
    public void GroupActionGuardAllowsAndRefusesWithReasons()
    {
        var own = Json<GroupItem>("""{"id":1,"groupName":"g","createdBy":"alice"}""");
        var other = Json<GroupItem>("""{"id":2,"groupName":"h","createdBy":"bob"}""");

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
        Assert.False(GroupActionGuard.HasPendingCurrentUserNode(g, "alice"));
        Assert.True(GroupActionGuard.HasPendingCurrentUserNode(g, "bob"));
    }

    [Fact]
    public void DeviceFilterKeepsAllOnlineOrOffline()
    {
        var nodes = Json<List<ClientNode>>("""
            [{"MAC":"m1","nodeName":"pc-on","connetStatus":"online"},{"MAC":"m2","nodeName":"pc-off","connetStatus":"offline"}]
            """);
        var rows = DeviceRow.BuildRows(nodes, [], "", (_, _) => false);
        Assert.Equal(["pc-on", "pc-off"], DeviceRow.FilterRows(rows, "", "all").Select(r => r.Name));
        Assert.Equal(["pc-on"], DeviceRow.FilterRows(rows, "", "online").Select(r => r.Name));
        Assert.Equal(["pc-off"], DeviceRow.FilterRows(rows, "", "offline").Select(r => r.Name));
        Assert.Equal(["pc-off"], DeviceRow.FilterRows(rows, "OFF", "all").Select(r => r.Name));
    }
}
