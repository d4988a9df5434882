/*
 * Thin typed wrapper over ApiClient for the signed-in home screen. Each method passes one request
 * for an endpoint under api/brivivio to ApiClient and returns that call's task. It keeps no state
 * and adds no retries or error handling. Reads deserialize into model types and can yield null, as
 * their nullable return types show. Most writes return the raw JsonElement, so callers parse
 * whatever the server sends. Only the device connect call is awaited here, and its result is
 * dropped.
 */
using System.Text.Json;
using ZalraDex.Models;

namespace ZalraDex.Services.Api;

/// <summary>
/// 已登录首页的组/钱包数据（ApiClient 会自动带上 access_token）。
/// 组节点应用内上下（断连 / 重连连接端点），不生成 SSH 命令、不回退浏览器。
/// </summary>
public sealed class HomeApi
{
    /// <summary>
    /// The only field; all requests go through this injected client, so the class shares whatever
    /// behaviour and lifetime that client has.
    /// </summary>
    private readonly ApiClient _client;

    public HomeApi(ApiClient client) => _client = client;

    /// <summary>
    /// Every Get call here may complete with null, so callers must check the result before using
    /// it.
    /// </summary>
    public Task<RegisterStatus?> GetRegisterStatusAsync(CancellationToken ct = default)
        => _client.GetAsync<RegisterStatus>("api/brivivio/user/register-status", ct: ct);
    /// <summary>
    /// Fetches the group list from the collection path; CreateGroupAsync posts to the same path.
    /// </summary>
    public Task<List<GroupItem>?> GetGroupsAsync(CancellationToken ct = default)
        => _client.GetAsync<List<GroupItem>>("api/brivivio/group", ct: ct);
    /// <summary>
    /// The group id travels in the query string and is escaped with Uri.EscapeDataString, so
    /// characters such as '&amp;' or spaces cannot split the parameter. The long-id calls below put
    /// numbers into the path instead.
    /// </summary>
    public Task<GroupItem?> GetGroupByFilterAsync(string groupId, CancellationToken ct = default)
        => _client.GetAsync<GroupItem>($"api/brivivio/group/filter?groupId={Uri.EscapeDataString(groupId)}", ct: ct);
    public Task<WalletData?> GetWalletAsync(CancellationToken ct = default)
        => _client.GetAsync<WalletData>("api/brivivio/wallet", ct: ct);
    /// <summary>
    /// Overload without a user name: same endpoint with no query string, while the string overload
    /// below adds an escaped userName filter.
    /// </summary>
    public Task<List<ClientNode>?> GetClientNodesAsync(CancellationToken ct = default)
        => _client.GetAsync<List<ClientNode>>("api/brivivio/node/client", ct: ct);

    /// <summary>
    /// 获取指定用户名的节点列表
    /// </summary>
    public Task<List<ClientNode>?> GetClientNodesAsync(string userName, CancellationToken ct = default)
        => _client.GetAsync<List<ClientNode>>($"api/brivivio/node/client?userName={Uri.EscapeDataString(userName)}", ct: ct);

    /// <summary>创建 BRIVIVIO 组（POST /api/brivivio/group）。</summary>
    public Task<JsonElement> CreateGroupAsync(GroupDraft draft, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>("api/brivivio/group", draft, ct: ct);

    /// <summary>编辑 BRIVIVIO 组（PUT /api/brivivio/group/{id}）。</summary>
    public Task<JsonElement> UpdateGroupAsync(long id, GroupDraft draft, CancellationToken ct = default)
        => _client.PutAsync<JsonElement>($"api/brivivio/group/{id}", draft, ct);

    /// <summary>
    /// Deletes a group by numeric id with no request body; the returned JsonElement is whatever the
    /// server answers.
    /// </summary>
    public Task<JsonElement> DeleteGroupAsync(long id, CancellationToken ct = default)
        => _client.DeleteAsync<JsonElement>($"api/brivivio/group/{id}", ct: ct);

    /// <summary>编辑组图标（POST /api/brivivio/group/{id}/set-icon）。</summary>
    public Task<JsonElement> SetGroupIconAsync(long id, string icon, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>($"api/brivivio/group/{id}/set-icon", new { icon }, ct: ct);

    /// <summary>
    /// 退出/移除成员（POST /api/brivivio/group/{id}/remove）。
    /// body {"userNames":[...]}：普通成员用时传自己的 userName 表示退出（真删，非断开）。
    /// 对应组列表「退出」按钮 dialog。
    /// </summary>
    public Task<JsonElement> QuitGroupAsync(long id, string userName, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>($"api/brivivio/group/{id}/remove", new { userNames = new[] { userName } }, ct: ct);

    /// <summary>组内退出单个节点（POST /api/brivivio/group/{id}/quit）。</summary>
    public Task<JsonElement> QuitNodeAsync(long id, string nodeId, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>($"api/brivivio/group/{id}/quit", new { nodeIds = new[] { nodeId } }, ct: ct);

    /// <summary>修改设备属性（PUT /api/brivivio/node/client/{featureobjId}/attr）。</summary>
    public Task<JsonElement> SetNodeAttrAsync(long featureobjId, string attrName, string attrValue, CancellationToken ct = default)
        => _client.PutAsync<JsonElement>($"api/brivivio/node/client/{featureobjId}/attr", new { attrName, attrValue }, ct: ct);

    /// <summary>组详情（GET /api/brivivio/group/{id}）：编辑弹窗预填用。</summary>
    public Task<GroupItem?> GetGroupDetailAsync(long id, CancellationToken ct = default)
        => _client.GetAsync<GroupItem>($"api/brivivio/group/{id}", ct: ct);

    /// <summary>设备备忘（POST /api/brivivio/node/heartbeat {memo,nodeId}）。</summary>
    public Task<JsonElement> SetNodeMemoAsync(long nodeId, string memo, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>("api/brivivio/node/heartbeat", new { memo, nodeId }, ct: ct);

    /// <summary>
    /// 邀请成员入组（POST /api/brivivio/group/{id}/invite）。
    /// body {"userNames":[...]} —— 被邀者须为账户用户名；返回成员行列表。
    /// </summary>
    public Task<JsonElement> InviteUsersAsync(long id, string[] userNames, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>($"api/brivivio/group/{id}/invite", new { userNames }, ct: ct);

    /// <summary>
    /// 组内加入/重激活节点（POST /api/brivivio/group/{id}/join）。
    /// body {"nodeIds":["A-B"]} —— 对应组内 P2P「加入」按钮；返回成员行列表。
    /// 个人「加入组」仍对账号用户名用 invite。
    /// </summary>
    public Task<JsonElement> JoinGroupAsync(long id, string[] nodeIds, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>($"api/brivivio/group/{id}/join", new { nodeIds }, ct: ct);

    /// <summary>设置组管理员（POST /api/brivivio/group/{id}/admin/{userId}，body {userId}）。</summary>
    public Task<JsonElement> SetGroupAdminAsync(long id, string userId, CancellationToken ct = default)
        => _client.PostAsync<JsonElement>($"api/brivivio/group/{id}/admin/{userId}", new { userId }, ct: ct);

    /// <summary>撤销组管理员（DELETE /api/brivivio/group/{id}/admin/{userId}）。</summary>
    public Task<JsonElement> UnsetGroupAdminAsync(long id, string userId, CancellationToken ct = default)
        => _client.DeleteAsync<JsonElement>($"api/brivivio/group/{id}/admin/{userId}", ct: ct);

    /// <summary>
    /// 组内单设备连接/重连(Power)(POST /api/brivivio/group/{id}/connect)。
    /// 组 LAN 数据的唯一开关;断开 = 关转发(session 注册保留、仍显示在线),重连 = 开转发。
    /// 组内对端(含 online=false 的孤儿账户设备)都要用这个 ——
    /// 控制设备比 join 更底层。
    /// </summary>
    public async Task ControlDeviceConnectionAsync(long id, string featureobjId, bool connect, CancellationToken ct = default)
    {
        // The flag picks the command string "connect" or "disconnect". The response is read as
        // object and discarded, so callers only observe that the awaited call finished.
        // featureobjId is a string here, while SetNodeAttrAsync takes it as a long.
        await _client.PostAsync<object>($"api/brivivio/group/{id}/connect", new { featureobjId, command = connect ? "connect" : "disconnect" }, ct: ct);
    }
}
