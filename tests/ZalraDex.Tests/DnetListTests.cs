/*
 * Tests the group node list page against the in-process Brivivio server and the edge stub. It
 * covers loading a group through the page's RenderScope closures, connecting and disconnecting
 * through RenderState, the pure filter, sort and link-status rules in DnetListRows, and several
 * dialogs. The page's setter closures are swapped for ones that capture values, so load and
 * connect run without rendering the page. The class shares the AppRoot collection, so xUnit does
 * not run it in parallel with other tests that repoint the app root.
 */
using System.Text.Json;
using BrivivioApi;
using EdgeStub;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using ZalraDex.Models;
using ZalraDex.Pages.DnetList;
using ZalraDex.Services.Edge;

namespace ZalraDex.Tests;

[Collection(BrivivioStub.AppRoot)]
public sealed class DnetListTests
{
    /// <summary>
    /// One server serves the whole run, and each test signs in a fresh user.
    /// </summary>
    private static BrivivioStub Stub => BrivivioStub.Shared;

    public DnetListTests() => Theming.ThemeService.SetTheme("light");

    /// <summary>
    /// Polls every 50 ms for up to 10 s, then asserts once more, so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>A signed-in user whose own group holds this machine's node and an OVC node on the edge stand-in's supernode.</summary>
    private static async Task<(BrivivioState.Group Group, long ClientId, long OvcId)> SignedInGroupAsync()
    {
        // The app's settings and API must target the shared server before the session logs in.
        Stub.PointApp();
        var user = "dnet" + Stub.State.NextId();
        Stub.State.AddUser(user, "secret");
        // After this login, the server holds a group named after the user (user_group) with
        // exactly one node, which Single below relies on.
        await App.Services.Session.LoginAsync(user, "secret");
        // The server's state is read and changed under its Lock.
        lock (Stub.State.Lock)
        {
            var group = Stub.State.Groups.Values.First(g => g.Name == user + "_group");
            var client = Stub.State.Nodes[group.Nodes.Single()];
            var ovc = Stub.State.EnsureNode(user, "0A-0C-00-00-00-01");
            foreach (var (k, v) in new[] { ("role", "OVC"), ("nodeRole", "OVC"), ("ip", "198.51.100.9"), ("port", "7654") })
                ovc.Attrs[k] = v;
            return (group, client.Id, ovc.Id);
        }
    }

    private static async Task<GroupItem> LoadAsync(DnetListPage.RenderScope scope)
    {
        GroupItem? loaded = null;
        string? error = null;
        // Each setter that load calls is replaced: the group and the error are captured, while
        // loading and refresh time are ignored.
        scope.setGroup = g => loaded = g;
        scope.setErrMsg = e => error = e;
        scope.setLoading = _ => { };
        scope.setLastRefreshAt = _ => { };
        await scope.load();
        Assert.Null(error);
        return loaded!;
    }

    // The page's render builds WinUI text weights and brushes (monitor cards), so its jobs run through its closures.
    [Fact]
    public async Task PageLoadsTheGroupAndListsItsClientNodesAsRows()
    {
        var (group, clientId, _) = await SignedInGroupAsync();
        var loaded = await LoadAsync(new DnetListPage.RenderScope { page = new DnetListPage(), groupId = group.Id });

        // The filters the page starts with: role Client, online nodes, every OS, no keyword, no user.
        var rows = DnetListRows.BuildFilteredRows(DnetListRows.BuildRows(loaded.Nodes, false, ""), "Client", true, "all", "", [], loaded.Users);
        Assert.Equal([clientId.ToString()], rows.Select(r => r.Node.IdText));
    }

    [Fact]
    public async Task ConnectFromThePageStartsTheConnectionAndMarksTheGroupConnected()
    {
        var (group, clientId, _) = await SignedInGroupAsync();
        // The edge stub uses the app's management key and bootstrap community. Setting
        // GroupRpc.Port sends the app's edge calls to the stub's port.
        using var edge = new EdgeStubServer(0, N2nConfig.MgmKey, N2nConfig.BootstrapCommunity);
        edge.Start();
        GroupRpc.Port = edge.Port;
        var scope = new DnetListPage.RenderScope { page = new DnetListPage(), groupId = group.Id };
        // The loaded group is also kept on the scope for the connect step.
        var loaded = scope.group = await LoadAsync(scope);
        string? stage = null;
        // The waits below treat a null stage, together with the connect list, as the end of each
        // step.
        scope.setConnectStage = s => stage = s;
        var view = new DnetListPage.RenderState { scope = scope, groupHash = group.GroupId, nodes = loaded.Nodes, currentNodeId = clientId.ToString() };

        // toggleConnect is false by default, so this call connects. The work finishes in the
        // background, which is why the test polls.
        view.ToggleConnect();
        await Until(() => App.Services.Connections.Current.ConnectList.Contains(group.GroupId) && stage is null);
        Assert.True(GroupRpc.GroupIsConnected(group.GroupId).Connected);

        // With toggleConnect set to true, the same call now disconnects.
        view.toggleConnect = true;
        view.ToggleConnect();
        await Until(() => !App.Services.Connections.Current.ConnectList.Contains(group.GroupId) && stage is null);
        Assert.False(GroupRpc.GroupIsConnected(group.GroupId).Connected);
    }

    /// <summary>
    /// Builds a node with only the fields that the filters, sort and link status read.
    /// </summary>
    private static GroupNode Node(string role, string os, string status, string owner, string ip, string? memo = null) =>
        new() { Role = role, Os = os, ConnetStatus = status, CreatedBy = owner, IpAddress = ip, Memo = memo };

    [Fact]
    public void RowFiltersAndSort()
    {
        var alicePc = Node("client", "windows", "online", "alice", "10.0.0.3", "build box");
        var bobPc = Node("client", "linux", "offline", "bob", "10.0.0.2");
        var bobRouter = Node("client", "router", "online", "bob", "10.0.0.4");
        var ovc = Node("OVC", "linux", "online", "", "10.0.0.1");
        var rows = DnetListRows.BuildRows([alicePc, bobPc, bobRouter, ovc], false, "");
        GroupNode[] Pick(IEnumerable<DnetRow> r) => r.Select(x => x.Node).ToArray();

        // Client keeps every client-role node, whatever its OS, and leaves out the OVC.
        Assert.Equal([alicePc, bobPc, bobRouter], Pick(DnetListRows.FilterRowsByRole(rows, "Client")));
        // GateWay keeps only the client whose OS is router.
        Assert.Equal([bobRouter], Pick(DnetListRows.FilterRowsByRole(rows, "GateWay")));
        // Online mode true keeps online nodes of any role, including the OVC.
        Assert.Equal([alicePc, bobRouter, ovc], Pick(DnetListRows.FilterRowsByOnlineMode(rows, true)));
        Assert.Equal([bobPc], Pick(DnetListRows.FilterRowsByOnlineMode(rows, false)));
        Assert.Equal([bobPc, ovc], Pick(DnetListRows.FilterRowsByOS(rows, "linux")));
        // The keyword is trimmed and matched against the memo without regard to case. The next
        // line matches by IP.
        Assert.Equal([alicePc], Pick(DnetListRows.FilterRowsByKeyword(rows, " BUILD ")));
        Assert.Equal([bobPc], Pick(DnetListRows.FilterRowsByKeyword(rows, "10.0.0.2")));
        // Selecting a user keeps that user's nodes plus the ownerless OVC.
        Assert.Equal([alicePc, ovc], Pick(DnetListRows.FilterRowsBySelectedUsers(rows, ["alice"])));

        // Role priority of the owner first (owner before user), then online before offline.
        var users = new List<GroupUser> { new() { UserName = "bob", Role = "user" }, new() { UserName = "alice", Role = "owner" } };
        // The owner's node comes first. Among the other user's nodes, the online router comes
        // before the offline PC.
        Assert.Equal([alicePc, bobRouter, bobPc], Pick(DnetListRows.SortRowsByRoleAndOnline(DnetListRows.FilterRowsByRole(rows, "Client"), users)));
        // Client, online only and the second user together leave only the router.
        Assert.Equal([bobRouter], Pick(DnetListRows.BuildFilteredRows(rows, "Client", true, "all", "", ["bob"], users)));

        // Link status, as the link filter reads it.
        var relay = Node("client", "windows", "online", "bob", "10.0.0.5");
        relay.Nexthop = "10.0.0.1:7654";
        relay.Status = "relay";
        var direct = Node("client", "windows", "online", "bob", "10.0.0.6");
        direct.Status = "p2p";
        DnetLinkStatus Link(GroupNode n, bool connected = true) => DnetListRows.GetLinkStatus(n, connected, "10.0.0.3");
        // When the group is not connected, the node reads Unavailable even though it carries relay
        // data.
        Assert.Equal(DnetLinkStatus.Unavailable, Link(relay, connected: false));
        Assert.Equal(DnetLinkStatus.Service, Link(ovc));
        Assert.Equal(DnetLinkStatus.Local, Link(alicePc));
        Assert.Equal(DnetLinkStatus.Offline, Link(bobPc));
        // An online node with neither relay nor p2p status reads Timeout.
        Assert.Equal(DnetLinkStatus.Timeout, Link(bobRouter));
        // A relay status with a next hop gives Relay, and a p2p status gives Direct.
        Assert.Equal(DnetLinkStatus.Relay, Link(relay));
        Assert.Equal(DnetLinkStatus.Direct, Link(direct));
    }

    [Fact]
    public void FirstJoinRetryAfterAFailedJoinJoinsAgain()
    {
        var joins = 0;
        // joins counts the calls: the first join throws and the second completes.
        var host = new ReactorHost(Factories.Component<FirstJoinConnectModal, FirstJoinConnectModalProps>(new("Group 1", false,
            () => ++joins == 1 ? Task.FromException(new InvalidOperationException("offline")) : Task.CompletedTask,
            () => Task.CompletedTask, () => { }, () => { })));
        // Buttons are found by the localised text in a text block two levels below them, not by an
        // automation name.
        void Press(string key) => host.Elements.OfType<ButtonElement>()
            .Single(b => b.ChildElements.SelectMany(c => c.ChildElements).OfType<TextBlockElement>()
                .Any(t => t.Text == ZalraDex.Localization.I18n.T("firstJoinConnect.btn." + key))).Click();

        Press("confirmJoin");
        Press("retry");
        // Retry after the failed first join calls the join action again, which makes two calls.
        Assert.Equal(2, joins);
        host.Unmount();
    }

    [Fact]
    public void EditIpRefusesPublicAndMalformedAddressesAndAcceptsPrivateOnes()
    {
        Assert.True(EditIpDialog.IsValidIp("192.168.1.20"));
        Assert.True(EditIpDialog.IsValidIp("172.20.3.4"));
        Assert.True(EditIpDialog.IsValidIp("10.1.2.3"));
        Assert.False(EditIpDialog.IsValidIp("8.8.8.8"));
        Assert.False(EditIpDialog.IsValidIp("172.32.0.1"));
        Assert.False(EditIpDialog.IsValidIp("192.168.1.2.3"));
        Assert.False(EditIpDialog.IsValidIp("192.168.1.256"));
    }

    [Fact]
    public void MemberListShowsWhoIsOnlineAndFiltersByName()
    {
        // The owner has a Connected node and the other member a Disconnected one. Roles here are
        // upper case and user ids are JSON elements.
        var group = new GroupItem
        {
            Users = [new() { UserName = "alice", Role = "OWNER", UserId = JsonSerializer.SerializeToElement(1) },
                     new() { UserName = "bob", Role = "USER", UserId = JsonSerializer.SerializeToElement(2) }],
            Nodes = [new() { CreatedBy = "alice", Status = "Connected" }, new() { CreatedBy = "bob", Status = "Disconnected" }],
        };
        var host = new ReactorHost(Factories.Component<MemberListDialog, MemberListProps>(
            new MemberListProps(1, group, "alice", "owner", true, () => { }, () => { })));
        bool Shows(string name) => host.Elements.OfType<TextBlockElement>().Any(t => t.Text == name);
        Assert.True(Shows("alice") && Shows("bob"));
        // The status labels appear in member order: online, then offline.
        Assert.Equal([ZalraDex.Localization.I18n.T("dnetList.online"), ZalraDex.Localization.I18n.T("dnetList.offline")],
            host.Texts().Where(t => t == ZalraDex.Localization.I18n.T("dnetList.online") || t == ZalraDex.Localization.I18n.T("dnetList.offline")));

        // Typing into the dialog's only text box narrows the members by name.
        host.Elements.OfType<TextBoxElement>().Single().OnChange!("ali");
        Assert.True(Shows("alice"));
        Assert.False(Shows("bob"));
        host.Unmount();
    }

    [Fact]
    public void NodeDetailsOpenOnTheNodeWithItsSubnetTopologyEntry()
    {
        var node = Node("client", "windows", "online", "alice", "10.0.0.3", "build box");
        node.Subnet = "192.168.5.0/24";
        // drawerTarget opens the details drawer on this node. The other setters do nothing, so
        // DetailsDrawer renders without a live page.
        var scope = new DnetListPage.RenderScope { page = new DnetListPage(), drawerTarget = node, setDrawerTarget = _ => { }, setShowTopology = _ => { } };
        // The subnet topology itself draws WinUI brushes (NetworkTopology.Build): only its entry is checked here.
        var details = new ReactorHost(scope.DetailsDrawer()).Texts().ToList();
        // Both the node's memo and the entry that expands the topology are shown.
        Assert.Contains("build box", details);
        Assert.Contains(ZalraDex.Localization.I18n.T("relativeIPDetails.expandTopology"), details);
    }
}
