/*
 * Maps login operations onto ApiClient endpoints. Each call returns the envelope's data or throws
 * ApiException from ApiClient. Anonymous bodies serialize with property names exactly as written,
 * such as username and machineId.
 */
using ZalraDex.Models;

namespace ZalraDex.Services.Api;

public sealed class AuthApi
{
    private readonly ApiClient _client;

    public AuthApi(ApiClient client)
    {
        _client = client;
    }

    public Task<LoginData?> LoginAsync(string username, string password, string machineId, CancellationToken ct = default)
        => _client.PostAsync<LoginData>("api/brivivio/login", new { username, password, machineId }, null, ct);

    /// <summary>
    /// The poll code goes in the query string as randcode, not in a body.
    /// </summary>
    public Task<WechatPollResult?> CheckWechatStatusAsync(string randCode, CancellationToken ct = default)
        => _client.GetAsync<WechatPollResult>("api/brivivio/third-party-login/wechat", new[] { new KeyValuePair<string, string>("randcode", randCode) }, ct);

    public Task<LoginData?> LoginWithApiKeyAsync(string apiKey, CancellationToken ct = default)
        => _client.PostAsync<LoginData>("api/brivivio/login-apikey", new { apiKey }, null, ct);

    /// <summary>
    /// The state is sent as a query parameter on a DELETE with no body.
    /// </summary>
    public Task<object?> DeleteWechatLoginInfoAsync(string state, CancellationToken ct = default)
        => _client.DeleteAsync<object>("api/brivivio/wechat-login/delete-login-info", new[] { new KeyValuePair<string, string>("state", state) }, ct);
}
