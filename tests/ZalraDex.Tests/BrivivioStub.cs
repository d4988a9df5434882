using BrivivioApi;
using Microsoft.AspNetCore.Builder;
using ZalraDex.Models;
using ZalraDex.Services.Api;

namespace ZalraDex.Tests;

/// <summary>
/// The Brivivio stand-in (stubs/BrivivioApi) hosted in-process on a free loopback port, and the program's own ApiClient
/// pointed at it. <see cref="Shared"/> serves the whole run (give each test its own user); <see cref="StartAsync"/> gives
/// a fresh one where a test changes server-wide state (versions).
/// </summary>
internal sealed class BrivivioStub : IAsyncDisposable
{
    /// <summary>
    /// Started once on first use, with a blocking wait, and shared by every test that reads Shared.
    /// </summary>
    private static readonly Lazy<BrivivioStub> _shared = new(() => StartAsync().GetAwaiter().GetResult());
    private readonly WebApplication _app;

    private BrivivioStub(WebApplication app, BrivivioState state)
    {
        _app = app;
        State = state;
        // The port is free only once the server has started, so the URL is read back from its
        // addresses.
        Url = BrivivioServer.Addresses(app).First();
    }

    /// <summary>
    /// A collection name. Tests that share it never run in parallel with each other.
    /// </summary>
    public const string AppRoot = "App root pointed at a stand-in";
    public static BrivivioStub Shared => _shared.Value;
    public BrivivioState State { get; }
    public string Url { get; }

    public static async Task<BrivivioStub> StartAsync()
    {
        var state = new BrivivioState();
        return new BrivivioStub(await BrivivioServer.StartAsync(state), state);
    }

    /// <summary>An ApiClient as the root builds it, sending <paramref name="apiKey"/> (none: signed out).</summary>
    public ApiClient Client(string? apiKey = null) => new(Url, () => apiKey, () => "zh-CN");

    /// <summary>Adds a user (password "secret"; a fresh name when none is given), signs in through AuthApi from
    /// <paramref name="machineId"/>, and returns a client carrying the key.</summary>
    public async Task<(ApiClient Api, LoginData Login)> SignInAsync(string? user = null, string machineId = "00-11-22-33-44-55")
    {
        // Each call gets a fresh name unless one is given, because users persist in the shared
        // state.
        user ??= "user" + State.NextId();
        State.AddUser(user, "secret");
        // A successful reply without login data counts as a failed sign-in.
        var login = await new AuthApi(Client()).LoginAsync(user, "secret", machineId) ?? throw new InvalidOperationException("no login data");
        return (Client(login.ApiKey), login);
    }

    /// <summary>Points the root (Settings.ApiBaseUrl in memory, App.Services.Api) at this stand-in. The root is shared:
    /// tests that call this go in <c>[Collection(BrivivioStub.AppRoot)]</c>.</summary>
    public void PointApp()
    {
        // Both are set: code that reads the setting and the live ApiClient must agree on the URL.
        App.Services.Settings.Current.ApiBaseUrl = Url;
        App.Services.Api.SetBaseUrl(Url);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
