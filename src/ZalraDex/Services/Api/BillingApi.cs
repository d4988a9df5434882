/*
 * Sends payment, order lookup and redeem-code calls through ApiClient. Most calls return raw
 * JsonElement data, so callers read the fields themselves. Caller-supplied path segments are
 * escaped before being joined to the route.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZalraDex.Models;

namespace ZalraDex.Services.Api;

public sealed class BillingApi
{
    private readonly ApiClient _client;

    public BillingApi(ApiClient client)
    {
        _client = client;
    }

    /// <summary>
    /// The null argument binds to the headers overload, so no extra headers or query are sent.
    /// </summary>
    public Task<List<JsonElement>?> GetClientNodesRawAsync(CancellationToken ct = default)
        => _client.GetAsync<List<JsonElement>>("api/brivivio/node/client", null, ct);

    public Task<JsonElement> CreateAlipayRechargeAsync(double amount, string userId, CancellationToken ct = default)
    {
        // A dictionary is used so that userId can be added only when non-empty. Amount is written
        // as a JSON number.
        var payload = new Dictionary<string, object?>
        {
            ["amount"] = amount,
            ["clientType"] = "PC"
        };
        if (!string.IsNullOrEmpty(userId)) payload["userId"] = userId;
        return _client.PostAsync<JsonElement>("api/brivivio/alipay/recharge", payload, null, ct);
    }

    /// <summary>
    /// Escaping keeps characters such as "/" inside the order number from changing the route. "A/1"
    /// becomes "A%2F1".
    /// </summary>
    public Task<JsonElement> GetAlipayOrderAsync(string orderNo, CancellationToken ct = default)
        => _client.GetAsync<JsonElement>("api/brivivio/alipay/order/" + Uri.EscapeDataString(orderNo), null, ct);

    /// <summary>
    /// A null remark is omitted from the body by the client's serializer options.
    /// </summary>
    public Task<JsonElement> CreateWechatRechargeAsync(double amount, string remark, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>("api/brivivio/wechat-pay/recharge", new { amount, clientType = "PC", remark }, null, ct);

    public Task<JsonElement> GetWechatOrderAsync(string orderNo, CancellationToken ct = default)
        => _client.GetAsync<JsonElement>("api/brivivio/wechat-pay/order/" + Uri.EscapeDataString(orderNo), null, ct);

    /// <summary>
    /// Paging values go as query strings and default to page 1 with 100 items.
    /// </summary>
    public Task<JsonElement> GetRedeemCodePageAsync(int pageNum = 1, int pageSize = 100, CancellationToken ct = default)
        => _client.GetAsync<JsonElement>("api/brivivio/redeem-code/page", new[] { new KeyValuePair<string, string>("pageNum", pageNum.ToString()), new KeyValuePair<string, string>("pageSize", pageSize.ToString()) }, ct);

    public Task<JsonElement> GetRedeemCodeDetailAsync(string code, CancellationToken ct = default)
        => _client.GetAsync<JsonElement>("api/brivivio/redeem-code/" + Uri.EscapeDataString(code), null, ct);

    /// <summary>
    /// Days is sent as a JSON number alongside the code and the target client id.
    /// </summary>
    public Task<JsonElement> RedeemCodeToDeviceAsync(string code, string clientId, int days, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>("api/brivivio/redeem-code/redeem", new { code, clientId, days }, null, ct);
}
