/*
 * Tests the edge connection layer against EdgeStubServer, started on a free port with the app's
 * management key and bootstrap community, and against the in-process Brivivio server. It covers
 * group connect and disconnect with their persisted context files, server-pushed events,
 * probe-driven network quality, wake handling after a clock jump, the edge runtime state machine,
 * the JSON UDP protocol, the generated edge config and the connect list store. StartEdge points
 * the static GroupRpc.Port at each new stub. Later calls therefore reach the most recently started
 * stub, or nothing once that stub is disposed.
 */
using System.Text.Json;
using EdgeStub;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;

namespace ZalraDex.Tests;

[Collection(BrivivioStub.AppRoot)]
public sealed class EdgeTests
{
    private static EdgeStubServer StartEdge(int port = 0)
    {
        var edge = new EdgeStubServer(port, N2nConfig.MgmKey, N2nConfig.BootstrapCommunity);
        edge.Start();
        // GroupRpc.Port is static, so every later GroupRpc call goes to this stub. The AppRoot
        // collection keeps other tests that use the root from running alongside.
        GroupRpc.Port = edge.Port;
        return edge;
    }

    [Fact]
    public async Task ConnectingAGroupJoinsItOnTheEdgeAndDisconnectingDropsIt()
    {
        BrivivioStub.Shared.PointApp();
        var groups = App.Services.GroupConnection;
        var nodes = new List<GroupNode> { new() { Role = "OVC", Ip = "198.51.100.7", Port = JsonSerializer.SerializeToElement(7654) } };
        var (succeeded, error) = (false, (string?)null);
        var options = new StartConnectionOptions("grp-1", "Group 1", nodes,
            OnSuccess: () => { succeeded = true; return Task.CompletedTask; }, OnError: e => error = e);

        using (StartEdge())
        {
            // With the stub up, OnSuccess runs and the edge reports the community as connected
            // with that supernode. Both the connect list and the endpoints file record the group.
            await groups.StartConnectionAsync(options);
            Assert.Null(error);
            Assert.True(succeeded);
            Assert.Equal((true, (string?)null), GroupRpc.GroupIsConnected("grp-1"));
            Assert.Equal("198.51.100.7:7654", GroupRpc.FindCommunityRow("grp-1")!["supernode"]!.GetValue<string>());
            Assert.Contains("grp-1", App.Services.Connections.Current.ConnectList);
            Assert.Equal("198.51.100.7:7654", EdgeContextFiles.LoadGroupEndpoints()["grp-1"]);

            // Disconnecting removes the group from the store, from the connected-groups file and
            // from the edge.
            await groups.DisconnectGroupAsync("grp-1");
            Assert.DoesNotContain("grp-1", App.Services.Connections.Current.ConnectList);
            Assert.DoesNotContain("grp-1", EdgeContextFiles.LoadConnectedGroups());
            Assert.False(GroupRpc.GroupIsConnected("grp-1").Connected);
        }

        // No edge answering: the group is left to the background retry, and the caller hears so.
        groups.StopRecoveryTimer();
        // The stub is disposed, so nothing answers at GroupRpc.Port. The failure reaches OnError,
        // and grp-2 stays out of the connect list.
        await groups.StartConnectionAsync(options with { DnetId = "grp-2" });
        Assert.Contains("已登记后台自动重试", error);
        Assert.DoesNotContain("grp-2", App.Services.Connections.Current.ConnectList);
        // Without an error callback (auto-connect), the failure reaches the caller.
        await Assert.ThrowsAsync<InvalidOperationException>(() => groups.StartConnectionAsync(options with { DnetId = "grp-3", OnError = null }));
        groups.StopRecoveryTimer();
    }

    [Fact]
    public async Task HeartbeatReportsTheNodeAndTakesItsBillingState()
    {
        await using var server = await BrivivioStub.StartAsync();
        var (api, _) = await server.SignInAsync(machineId: App.Services.MachineId.GetMachineId());
        // Billing is set to ACTIVE with expireTime 0 first. The EXPIRED status and the positive
        // expiry after the heartbeat can then only come from the server's reply.
        App.Services.Billing.ApplyHeartbeatPayload(JsonSerializer.SerializeToElement(new { billingStatus = "ACTIVE", expireTime = 0 }));

        await new HeartbeatService(api).SendNowAsync();

        Assert.Equal("EXPIRED", App.Services.Billing.State.Status);
        Assert.True(App.Services.Billing.State.ExpireTime > 0);
    }

    [Fact]
    public void ServerPushedDisconnectReachesTheDispatcher()
    {
        using var edge = StartEdge();
        var got = new TaskCompletionSource<string>();
        Action<string> onDisconnect = c => got.TrySetResult(c);
        EdgeEventDispatcher.RemoteDisconnectRequested += onDisconnect;
        try
        {
            UdpEventService.Reset();
            UdpEventService.EnsureDebugSubscription();
            // Publishes up to 50 times, waiting 100 ms after each, until the dispatcher hears one.
            // A publish that lands before the subscription is in place would be missed.
            for (var i = 0; i < 50 && !got.Task.IsCompleted; i++)
            {
                edge.Publish("disconnect", "grp-9");
                got.Task.Wait(100);
            }
            Assert.True(got.Task.IsCompleted, "no disconnect reached the dispatcher");
            Assert.Equal("grp-9", got.Task.Result);
        }
        finally
        {
            // Unsubscribing and resetting keep this handler and the subscription from outliving
            // the test.
            EdgeEventDispatcher.RemoteDisconnectRequested -= onDisconnect;
            UdpEventService.Reset();
        }
    }

    [Fact]
    public void NetworkQualityGoesWeakAfterTwoMissedProbesAndBackOnline()
    {
        var quality = App.Services.NetworkQuality;
        quality.Hide();
        var (fails, weak) = (0, false);
        int port;
        // The stub is started only to get a free port and is disposed at once, so probes to that
        // port go unanswered.
        using (var edge = StartEdge()) port = edge.Port;

        // fails and weak carry the probe history across calls by ref. A single miss keeps the
        // quality toast hidden.
        NetworkQualityWatcher.OnProbe(null, JsonUdp.ProbeMgmtPort(port), ref fails, ref weak);
        Assert.Equal(NetworkQualityPhase.Hidden, quality.State.Phase);
        // The second miss turns it Weak, with 2 consecutive misses against a threshold of 3.
        NetworkQualityWatcher.OnProbe(null, JsonUdp.ProbeMgmtPort(port), ref fails, ref weak);
        Assert.Equal((NetworkQualityPhase.Weak, 2, 3), (quality.State.Phase, quality.State.Consecutive, quality.State.Threshold));

        // A stub restarted on the same port answers, and the next probe sets Online.
        using (StartEdge(port))
            NetworkQualityWatcher.OnProbe(null, JsonUdp.ProbeMgmtPort(port), ref fails, ref weak);
        Assert.Equal(NetworkQualityPhase.Online, quality.State.Phase);
    }

    [Fact]
    public void QualityToastShowsOnlyWhileTheStoreShowsIt()
    {
        var quality = App.Services.NetworkQuality;
        quality.Hide();
        var host = new ReactorHost(Factories.Component<NetworkQualityToast>());
        // While hidden, the toast shows no text at all.
        Assert.DoesNotContain(host.Elements, e => e is TextBlockElement);

        quality.ShowWeak(null, 2, 3);
        // ShowWeak(null, 2, 3) renders the miss count as 2/3.
        Assert.Contains(host.Elements, e => e is TextBlockElement { Text: "管理端口响应慢：2/3" });
        quality.ShowOnline(null);
        // In the Online state, the weak-network text is not shown.
        Assert.DoesNotContain(host.Elements, e => e is TextBlockElement { Text: "网络波动较大" });
        quality.Hide();
        Assert.DoesNotContain(host.Elements, e => e is TextBlockElement);
        host.Unmount();
    }

    [Fact]
    public async Task AClockJumpShowsTheWakeStepsInTheRestartStoreOnlyWhenSignedInAndClosesThem()
    {
        await Task.Run(App.Services.EdgeRestart.Start);   // no UI context: the store takes the steps as they come
        // MarkIdle then MarkStarting puts the runtime in Starting, whatever state earlier tests
        // left behind.
        App.Services.EdgeRuntime.MarkIdle();
        App.Services.EdgeRuntime.MarkStarting();   // a start under way: the restart after the wake skips
        try
        {
            App.Services.Session.Logout();
            // Two ticks one minute apart read as a clock jump, which is treated as a wake.
            PowerEventService.OnTick(DateTime.UtcNow - TimeSpan.FromMinutes(1));
            PowerEventService.OnTick(DateTime.UtcNow);
            // While signed out, the jump starts no wake steps.
            Assert.False(App.Services.EdgeRestart.Current.WakeActive);

            BrivivioStub.Shared.PointApp();
            BrivivioStub.Shared.State.AddUser("waker", "secret");
            await App.Services.Session.LoginAsync("waker", "secret");
            PowerEventService.OnTick(DateTime.UtcNow - TimeSpan.FromMinutes(1));
            PowerEventService.OnTick(DateTime.UtcNow);
            var state = App.Services.EdgeRestart.Current;
            Assert.True(state.WakeActive);
            // With a start already under way, only the detection and completion steps are
            // recorded.
            Assert.Equal(["wake_detected", "completed"], state.Steps.Select(s => s.Phase));
            // WakeActive clears on its own within 10 s (200 × 50 ms).
            for (var i = 0; i < 200 && App.Services.EdgeRestart.Current.WakeActive; i++) await Task.Delay(50);
            Assert.False(App.Services.EdgeRestart.Current.WakeActive);
        }
        finally { App.Services.EdgeRuntime.MarkIdle(); }
    }

    [Fact]
    public void EdgeRuntimeMovesOnlyAlongAllowedTransitions()
    {
        var runtime = new EdgeRuntimeStore();
        var seen = new List<EdgeStatus>();
        runtime.StateChanged += s => seen.Add(s.Status);

        // From a fresh store, Running and Error are both refused. Starting is accepted, then
        // Running from Starting, then Error from Running.
        runtime.MarkRunning("x");
        runtime.MarkError("boom", "start_failed");
        runtime.MarkStarting();
        runtime.MarkRunning(N2nConfig.BootstrapCommunity);
        // Starting is refused from Running. So the phase and error come from the MarkError below,
        // while NodeId stays as MarkRunning set it.
        runtime.MarkStarting();
        runtime.MarkError("lost", "restart_failed");

        Assert.Equal([EdgeStatus.Starting, EdgeStatus.Running, EdgeStatus.Error], seen);
        Assert.Equal((N2nConfig.BootstrapCommunity, "restart_failed", "lost"),
            (runtime.Snapshot().NodeId, runtime.Snapshot().Phase, runtime.Snapshot().LastError));
    }

    [Fact]
    public void JsonUdpReturnsRowsAndErrorFramesAsValueError()
    {
        using var edge = StartEdge();
        using var udp = new JsonUdp(edge.Port);

        // One row for the bootstrap community, and the row carries no _tag field.
        var row = Assert.Single(udp.Read("communities"));
        Assert.Equal(N2nConfig.BootstrapCommunity, row["community"]!.GetValue<string>());
        Assert.Null(row["_tag"]);

        // Error frames surface as a ValueError of kind Proto carrying the edge's error text.
        var err = Assert.Throws<ValueError>(() => udp.Write("disconnect nosuch"));
        Assert.Equal(ValueErrorKind.Proto, err.Kind);
        Assert.Equal("Error: nocommunity", err.Message);

        // A client using the wrong key has its write refused with badauth.
        using var unsigned = new JsonUdp(edge.Port, key: "wrong");
        Assert.Equal("Error: badauth", Assert.Throws<ValueError>(() => unsigned.Write("connect g 198.51.100.1:1")).Message);
        // Sub for debug returns no events here.
        Assert.Empty(udp.Sub("debug"));
    }

    [Fact]
    public void WithoutAnEdgeTheProbeFailsAndGroupStateIsAnError()
    {
        int port;
        // A stub started and then disposed leaves a port with nothing listening. The probe fails,
        // and GroupIsConnected returns an error rather than throwing.
        using (var edge = StartEdge()) port = edge.Port;
        Assert.False(JsonUdp.ProbeMgmtPort(port));
        var (connected, err) = GroupRpc.GroupIsConnected("g");
        Assert.False(connected);
        Assert.NotNull(err);
    }

    [Fact]
    public void EdgeConfForANode()
    {
        // At Debug level with H3 QUIC, the content opens with ten fixed lines, including two -v.
        // It ends with the management password, the two QUIC flags and the debug log path.
        var debug = N2nConfig.BuildConfigContent("node-a", "10.8.0.5", "seed-1", EdgeQuic.ConfLines(EdgeQuicMode.H3), EdgeLogLevel.Debug)
            .Split(Environment.NewLine);
        Assert.Equal(new[] { "-I=node-a", "-l=" + N2nConfig.SupernodeAddr, "-d=n2n", "-a=10.8.0.5", "-J=seed-1",
            "-c=" + N2nConfig.BootstrapCommunity, "-k=test", "-A5", "-v", "-v" }, debug[..10]);
        Assert.Equal(new[] { "--management-password=" + N2nConfig.MgmKey, "--quic", "--quic-h3", "-o=" + N2nConfig.DebugLogPath }, debug[^4..]);

        // With defaults there is no -v, and the management password ends the content.
        var normal = N2nConfig.BuildConfigContent("node-a", "10.8.0.5", "seed-1");
        Assert.EndsWith("--management-password=" + N2nConfig.MgmKey, normal);
        Assert.DoesNotContain("-v", normal.Split(Environment.NewLine));
    }

    [Fact]
    public void EdgeContextFilesRoundTrip()
    {
        // Endpoints are upserted per group: g1's second write replaces its first. Removing g2's
        // endpoint leaves the connected-groups file unchanged.
        EdgeContextFiles.SaveConnectedGroups(["g1", "g2"]);
        EdgeContextFiles.UpsertGroupEndpoint("g1", "198.51.100.1:7654");
        EdgeContextFiles.UpsertGroupEndpoint("g2", "198.51.100.2:7654,198.51.100.3:7654");
        EdgeContextFiles.UpsertGroupEndpoint("g1", "198.51.100.9:7654");
        EdgeContextFiles.RemoveGroupEndpoint("g2");

        Assert.Equal(["g1", "g2"], EdgeContextFiles.LoadConnectedGroups());
        Assert.Equal(new Dictionary<string, string> { ["g1"] = "198.51.100.9:7654" }, EdgeContextFiles.LoadGroupEndpoints());
    }

    [Fact]
    public void ConnectListPersistsAndStuckLoadingIsCleared()
    {
        // Reset clears whatever earlier runs persisted.
        var store = new ConnectionStore();
        store.Reset();
        store.AddToConnectList("g1");
        store.AddToConnectList("g2");
        store.RemoveFromConnectList("g1");
        // g2 is marked loading before g3 is added. The reload below shows the list kept but the
        // loading flag not kept.
        store.SetConnectionLoading("g2", true);
        store.AddToConnectList("g3");

        // A second instance reads back what the first one persisted.
        var reloaded = new ConnectionStore();
        Assert.Equal(["g2", "g3"], reloaded.Current.ConnectList);
        Assert.False(reloaded.IsConnecting("g2"));
    }
}
