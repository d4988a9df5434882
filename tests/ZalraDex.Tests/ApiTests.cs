using System.Text.Json;
using ZalraDex.Models;
using ZalraDex.Services.Api;

namespace ZalraDex.Tests;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so these tests and the others in AppRoot
/// never touch the shared stub and app root together.
/// </summary>
[Collection(BrivivioStub.AppRoot)]
public sealed class ApiTests
{
    private static BrivivioStub Stub => BrivivioStub.Shared;

    [Fact]
    public async Task SignInChecksPasswordAndKeyOpensLaterCalls()
    {
        Stub.State.AddUser("signin-user", "secret");
        var auth = new AuthApi(Stub.Client());
        // A wrong password surfaces as an ApiException that carries the server's message text.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => auth.LoginAsync("signin-user", "nope", "AA-01"));
        Assert.Equal("用户名或密码错误", wrong.Message);

        var login = await auth.LoginAsync("signin-user", "secret", "AA-01");
        Assert.False(string.IsNullOrEmpty(login!.ApiKey));
        Assert.Equal("signin-user", (await new HomeApi(Stub.Client(login.ApiKey)).GetWalletAsync())!.WalletName);
        // Without the key from sign-in, the same call is refused with status 401.
        var anonymous = await Assert.ThrowsAsync<ApiException>(() => new HomeApi(Stub.Client()).GetWalletAsync());
        Assert.Equal(401, anonymous.StatusCode);
    }

    [Fact]
    public async Task CreatedGroupIsListedAndJoinedNodeShowsInDetail()
    {
        var (api, login) = await Stub.SignInAsync(machineId: "AA-02");
        var home = new HomeApi(api);
        var created = await home.CreateGroupAsync(new GroupDraft { GroupName = "lab", Description = "test" });
        var id = created.GetProperty("id").GetInt64();

        var groups = await home.GetGroupsAsync();
        // Each signed-in user is expected to already own a group named after the user, listed
        // before the group created here.
        Assert.Equal(new[] { login.UserName + "_group", "lab" }, groups!.Select(g => g.NameText));

        // The machine id given at sign-in shows up as the user's only client node and its MAC.
        var node = Assert.Single((await home.GetClientNodesAsync())!);
        Assert.Equal("AA-02", node.EffectiveMac);
        await home.JoinGroupAsync(id, [node.FeatureobjIdText!]);
        var detail = await home.GetGroupDetailAsync(id);
        Assert.Equal("AA-02", Assert.Single(detail!.Nodes).EffectiveMac);
    }

    [Fact]
    public async Task UpdateChecksAnswerLatestOrTheNewerVersion()
    {
        await using var stub = await BrivivioStub.StartAsync();
        stub.State.AddAppVersion("1.3.0", "fixes", [1, 2, 3]);
        stub.State.AddEdgeVersion("3.1.0", "windows", "x86_64", [1]);
        stub.State.AddEdgeVersion("4.0.0", "linux", "arm64", [2]);
        // UpdateApi takes no client, unlike EdgeUpdateApi, so the app is pointed at this stub
        // first.
        stub.PointApp();
        Assert.Null(await new UpdateApi().CheckAsync("1.3.0"));
        var manifest = await new UpdateApi().CheckAsync("1.2.9");
        Assert.Equal(("1.3.0", "fixes"), (manifest!.Version, manifest.Notes));

        var edge = new EdgeUpdateApi(stub.Client());
        Assert.Equal("latest", (await edge.CheckAsync("3.1.0.0")).Status);
        var outcome = await edge.CheckAsync("3.0.9");
        Assert.True(outcome.HasUpdate);
        Assert.Equal("3.1.0", outcome.Latest!.Version);
        Assert.Equal("version_parse_failed", (await edge.CheckAsync("")).Status);
    }

    [Fact]
    public async Task EdgeInstallChecksMd5ThenReplacesTheEngine()
    {
        await using var stub = await BrivivioStub.StartAsync();
        var engine = File.ReadAllBytes(typeof(BrivivioApi.BrivivioServer).Assembly.Location); // a file whose FileVersion is readable here
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(BrivivioApi.BrivivioServer).Assembly.Location).FileVersion!;
        stub.State.AddEdgeVersion(version, "windows", "x86_64", engine);
        var edge = new EdgeUpdateApi(stub.Client());
        var remote = (await edge.CheckAsync("0.0.1")).Latest!;
        // Install writes the engine under the app's base directory, so the file there before the
        // test is saved and restored in finally.
        var path = Path.Combine(AppContext.BaseDirectory, "Engine", "edge.exe");
        var before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            // With its Md5 replaced, the record no longer matches the download, so install must
            // fail and leave the engine file as it was.
            var bad = await Assert.ThrowsAsync<EdgeUpdateException>(() => edge.InstallAsync(remote with { Md5 = new string('0', 32) }, _ => { }, (_, _) => { }));
            Assert.Equal("about.edgeChecksumFailed", bad.Message);
            Assert.Equal(before, File.Exists(path) ? File.ReadAllBytes(path) : null);

            var stages = new List<EdgeInstallStage>();
            await edge.InstallAsync(remote, stages.Add, (_, _) => { });
            // Progress reports each stage of the enum once, in declaration order.
            Assert.Equal(Enum.GetValues<EdgeInstallStage>(), stages);
            Assert.Equal(version, EdgeUpdateApi.GetLocalVersion());
        }
        finally
        {
            if (before is null) File.Delete(path); else File.WriteAllBytes(path, before);
            // Also removes any .old file left beside the engine. File.Delete does nothing when the
            // file is absent.
            File.Delete(path + ".old");
        }
    }

    [Fact]
    public async Task AlipayOrderStaysUnpaidUntilMarkedPaid()
    {
        var (api, _) = await Stub.SignInAsync();
        var billing = new BillingApi(api);
        var order = await billing.CreateAlipayRechargeAsync(10, "");
        var no = order.GetProperty("orderNo").GetString()!;
        Assert.False(OrderQueryResult.FromJson(await billing.GetAlipayOrderAsync(no)).Paid);
        Stub.State.MarkPaid(no);
        Assert.True(OrderQueryResult.FromJson(await billing.GetAlipayOrderAsync(no)).Paid);
    }

    [Fact]
    public async Task EnvelopeRules()
    {
        var (api, _) = await Stub.SignInAsync();
        var notFound = await Assert.ThrowsAsync<ApiException>(() => new HomeApi(api).GetGroupByFilterAsync("missing"));
        Assert.Equal("组不存在", notFound.Message);
        // A call the server answers with success but no data returns null instead of throwing.
        Assert.Null(await new AuthApi(api).DeleteWechatLoginInfoAsync("state")); // code 200, data null
        var http = await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<JsonElement>("api/brivivio/nowhere"));
        // A path the server does not know gives an ApiException whose message and status both come
        // from the HTTP 404.
        Assert.Equal(("HTTP 404", 404), (http.Message, http.StatusCode));
    }
}
