using EdgeStub;
using ZalraDex.Services;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;

namespace ZalraDex.Tests;

public sealed class EdgeTests
{
    private static EdgeStubServer StartEdge(int port = 0)
    {
        var edge = new EdgeStubServer(port, N2nConfig.MgmKey, N2nConfig.BootstrapCommunity);
        edge.Start();
        GroupRpc.Port = edge.Port;
        return edge;
    }

    [Fact]
    public void JsonUdpReturnsRowsAndErrorFramesAsValueError()
    {
        using var edge = StartEdge();
        using var udp = new JsonUdp(edge.Port);

        var row = Assert.Single(udp.Read("communities"));
        Assert.Equal(N2nConfig.BootstrapCommunity, row["community"]!.GetValue<string>());
        Assert.Null(row["_tag"]);

        var err = Assert.Throws<ValueError>(() => udp.Write("disconnect nosuch"));
        Assert.Equal(ValueErrorKind.Proto, err.Kind);
        Assert.Equal("Error: nocommunity", err.Message);

        using var unsigned = new JsonUdp(edge.Port, key: "wrong");
        Assert.Equal("Error: badauth", Assert.Throws<ValueError>(() => unsigned.Write("connect g 198.51.100.1:1")).Message);
        Assert.Empty(udp.Sub("debug"));
    }

    [Fact]
    public void WithoutAnEdgeTheProbeFailsAndGroupStateIsAnError()
    {
        int port;
        using (var edge = StartEdge()) port = edge.Port;
        Assert.False(JsonUdp.ProbeMgmtPort(port));
        var (connected, err) = GroupRpc.GroupIsConnected("g");
        Assert.False(connected);
        Assert.NotNull(err);
    }

    [Fact]
    public void EdgeConfForANode()
    {
        var debug = N2nConfig.BuildConfigContent("node-a", "10.8.0.5", "seed-1", EdgeQuic.ConfLines(EdgeQuicMode.H3), EdgeLogLevel.Debug)
            .Split(Environment.NewLine);
        Assert.Equal(new[] { "-I=node-a", "-l=" + N2nConfig.SupernodeAddr, "-d=n2n", "-a=10.8.0.5", "-J=seed-1",
            "-c=" + N2nConfig.BootstrapCommunity, "-k=test", "-A5", "-v", "-v" }, debug[..10]);
        Assert.Equal(new[] { "--management-password=" + N2nConfig.MgmKey, "--quic", "--quic-h3", "-o=" + N2nConfig.DebugLogPath }, debug[^4..]);

        var normal = N2nConfig.BuildConfigContent("node-a", "10.8.0.5", "seed-1");
        Assert.EndsWith("--management-password=" + N2nConfig.MgmKey, normal);
        Assert.DoesNotContain("-v", normal.Split(Environment.NewLine));
    }

    [Fact]
    public void EdgeContextFilesRoundTrip()
    {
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
        var store = new ConnectionStore();
        store.Reset();
        store.AddToConnectList("g1");
        store.AddToConnectList("g2");
        store.RemoveFromConnectList("g1");
        store.SetConnectionLoading("g2", true);
        store.AddToConnectList("g3");

        var reloaded = new ConnectionStore();
        Assert.Equal(["g2", "g3"], reloaded.Current.ConnectList);
        Assert.False(reloaded.IsConnecting("g2"));
    }
}
