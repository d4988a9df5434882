/*
 * Draws the session boundary. Both login paths call AuthApi, put the returned apiKey into the
 * vault, and write the user record into UserStore with the apiKey removed. IsLoggedIn reads both
 * the vault and UserStore. Logout clears user and connection state, stops the heartbeat and
 * recovery timer, then deletes the key. LogoutWithRuntimeAsync first disconnects groups and stops
 * Edge, then calls Logout.
 */
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Services.Api;
using ZalraDex.Services.Storage;

namespace ZalraDex.Stores;

/// <summary>
/// 会话边界（Login/Logout）。登录态由 vault 中的 apiKey 与当前用户名判定。
/// </summary>
public sealed class SessionStore
{
    private readonly AuthApi _auth;
    private readonly UserStore _users;
    private readonly VaultService _vault;
    private readonly MachineIdService _machineId;

    public SessionStore(AuthApi auth, UserStore users, VaultService vault, MachineIdService machineId)
    {
        _auth = auth;
        _users = users;
        _vault = vault;
        _machineId = machineId;
    }

    public bool IsLoggedIn()
    {
        // An apiKey alone is not enough: either name property must also be set, so a reset
        // UserStore reads as logged out.
        if (string.IsNullOrEmpty(_vault.GetApiKey()))
            return false;

        var user = _users.Current;
        return !string.IsNullOrEmpty(user.UserName) || !string.IsNullOrEmpty(user.Username);
    }

    /// <summary>账户密码登录成功：apiKey 落 vault，用户上下文写 UserStore。</summary>
    public async Task<LoginData> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        var u = await _auth.LoginAsync(username, password, _machineId.GetMachineId(), ct);
        if (string.IsNullOrEmpty(u.ApiKey))
            throw new ApiException("登录失败：响应中缺少 apiKey");

        // The key goes only to the vault. It is nulled on the record before UserStore gets it, and
        // the IP and current node are reset to placeholders.
        _vault.SetApiKey(u.ApiKey);
        u.ApiKey = null;
        u.Ip = "--";
        u.CurrentNode = null;
        // Unlike the WeChat path, this path stores the typed username and password on the record.
        u.Username = username;
        u.Password = password;
        _users.Set(u);
        return u;
    }

    /// <summary>微信扫码登录成功：落 vault，写 UserStore。</summary>
    public async Task<LoginData> WechatLoginAsync(string apiKey, CancellationToken ct = default)
    {
        var u = await _auth.LoginWithApiKeyAsync(apiKey, ct);
        if (string.IsNullOrEmpty(u.ApiKey))
            throw new ApiException("登录失败：响应中缺少 apiKey");

        _vault.SetApiKey(u.ApiKey);
        u.ApiKey = null;
        u.Ip = "--";
        u.CurrentNode = null;
        _users.Set(u);
        return u;
    }

    /// <summary>清用户与连接状态，停心跳与恢复定时器，删除 apiKey。
    /// 断开所有组与停止 Edge 由 <see cref="LogoutWithRuntimeAsync"/> 负责。</summary>
    public void Logout()
    {
        _users.Reset();
        // Each cleanup step has its own try, so a failure is logged and the later steps, including
        // deleting the apiKey, still run.
        try { App.Services.Connections.Reset(); } catch (Exception ex) { App.Services.Log.Error(ex, "登出清理连接状态失败"); }
        try
        {
            App.Services.Heartbeat.Stop();
            App.Services.GroupConnection.StopRecoveryTimer();
        }
        catch (Exception ex) { App.Services.Log.Error(ex, "登出停心跳失败"); }
        _vault.DeleteApiKey();
        App.Services.Log.Info("用户已登出");
    }

    /// <summary>登出 + 停止 EdgeMonitor / 断开所有组 / 杀 Edge 进程。</summary>
    public async Task LogoutWithRuntimeAsync()
    {
        try { await App.Services.GroupConnection.DisconnectAllAsync(); }
        catch (Exception ex) { App.Services.Log.Error(ex, "登出断开所有组失败"); }
        try
        {
            App.Services.EdgeMonitor.StopListening();
            Services.Edge.EdgeProcessManager.ForceKillAllEdgeProcesses();
        }
        catch (Exception ex) { App.Services.Log.Error(ex, "登出停监控/杀 Edge 失败"); }
        Logout();
    }
}
