/*
 * Manages how business groups join and leave the Edge network engine, and keeps them joined. A
 * connection request runs through StartConnectionAsync. For an ordinary group it sends a direct
 * connect RPC and polls until the group reports connected. For the bootstrap group it writes the
 * node config and launches Edge. On success the group is saved to the persisted connected list and
 * to the endpoint table. Groups whose direct connect fails wait in _pendingRetryGroups until a
 * single background RecoveryLoopAsync retries them once a minute, and the Edge launches in the
 * connect, retry and restart paths start ResyncGroupsAfterRestartAsync to rejoin groups from the
 * endpoint table.
 */
using System.Linq;
using ZalraDex.Models;
using ZalraDex.Stores;
using static ZalraDex.App.Services;
using ZalraDex.Services.Diagnostics;

namespace ZalraDex.Services.Edge;

/// <summary>
/// 业务组连接编排：连接 / 断开、自动恢复上次连接的组、直连失败的后台重试与 Edge 恢复循环。
/// <see cref="Start"/> 时订阅 <see cref="EdgeEventDispatcher"/> 的远程连接 / 断开事件。
/// </summary>
public sealed class GroupConnectionService
{
    // 同一时刻只允许一个 autoConnect 任务；记录上一次发起时间做 1 分钟冷却去重。
    private readonly object _autoConnectLock = new();
    /// <summary>
    /// Starts at DateTime.MinValue, so the first non-silent InitAutoConnectAsync call is never
    /// inside the cooldown window.
    /// </summary>
    private DateTime _lastAutoConnectTime = DateTime.MinValue;
    /// <summary>
    /// Holds the auto-connect task still in flight, so that concurrent InitAutoConnectAsync callers
    /// share it. RunAutoConnectAsync resets it to null in its outer finally, and reads and writes
    /// happen under _autoConnectLock.
    /// </summary>
    private System.Threading.Tasks.Task? _autoConnectTask;
    // 连通性探测用 HTTP 客户端。短超时：探测要快速失败。
    private static readonly System.Net.Http.HttpClient Http =
        new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// A non-silent auto-connect starts at most once per 60 seconds, counted from when the last
    /// attempt began rather than when it ended.
    /// </summary>
    private static readonly TimeSpan AutoConnectCooldown = TimeSpan.FromSeconds(60);

    // 正在断开中的组，防止同一组被重复断开。
    private readonly HashSet<string> _disconnectingGroups = new();
    /// <summary>
    /// Guards _disconnectingGroups, which is a plain HashSet and is not safe for concurrent Add and
    /// Remove.
    /// </summary>
    private readonly object _disconnectLock = new();
    // 直连失败后待后台重试的组，由恢复循环周期性显式 connect 重试。值=ovc 地址，key=dnetId。
    // 另记每组连续失败的轮数。
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _pendingRetryGroups = new();
    /// <summary>
    /// Key is dnetId and the value is the number of failed retry rounds in a row. At 10 it is reset
    /// to 0 and Edge is restarted, so the count cycles rather than growing without bound.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _pendingRetryFails = new();
    /// <summary>
    /// Volatile because RecoveryLoopAsync reads it on a thread-pool thread while StartRecoveryTimer
    /// and StopRecoveryTimer write it from callers. Clearing it stops the loop only at its next
    /// check, after the current delay.
    /// </summary>
    private volatile bool _recoveryRunning;
    /// <summary>
    /// Set only by Start, so that the two event handlers are attached once. Repeated Start calls
    /// would otherwise stack duplicate subscriptions and run each remote request twice.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Group id that marks the bootstrap group. Connect requests carrying this id skip the direct
    /// connect and take the Edge launch path instead. It is also filtered out of every restore and
    /// health-check list in this class.
    /// </summary>
    private const string BootstrapDnetId = "__brivivio.cn__";
    /// <summary>
    /// Last-resort address that ResolveOvcAddr returns when neither the node table nor the stored
    /// endpoint table has one for the group.
    /// </summary>
    private const string BootstrapOvcAddr = "203.0.113.10:1234";

    /// <summary>
    /// 订阅远程连接/断开事件，只登记一次。
    /// </summary>
    public void Start()
    {
        // Not synchronized, so Start is expected to be called from a single thread during setup.
        if (_started)
        {
            return;
        }

        _started = true;
        // The returned tasks are discarded. Both HandleRemoteConnectAsync and DisconnectGroupAsync
        // catch and log their own exceptions, so nothing is left unobserved.
        EdgeEventDispatcher.RemoteConnectRequested += comm => _ = HandleRemoteConnectAsync(comm);
        EdgeEventDispatcher.RemoteDisconnectRequested += comm => _ = DisconnectGroupAsync(comm);
    }

    /// <summary>
    /// 启动连接编排核心流程：身份迁移 → 计算 OVC 地址 → 直连 / 启动 Edge → 轮询组在线 → 更新状态。
    /// </summary>
    public async System.Threading.Tasks.Task StartConnectionAsync(StartConnectionOptions opt)
    {
        try
        {
            // Bootstrap is detected purely by id equality. This choice decides whether step C runs
            // at all and whether step D may launch Edge.
            var isBootstrap = opt.DnetId == BootstrapDnetId;
            const string Tag = "[组连接]";

            ConnTrace($"== 连接组 {opt.GroupName}({opt.DnetId}) 开始 ==");

            // A. 身份迁移：导入旧版已授权身份后重启 Edge 加载它。
            if (DnetConfigStore.TryImportLegacyIdentity())
            {
                // When TryImportLegacyIdentity reports an import, any running Edge still holds the
                // old identity, so it is killed and relaunched before any connect is tried.
                ConnTrace("身份迁移完成 → 重启 Edge 加载已授权身份");
                if (EdgeProcessManager.IsEdgeRunning())
                {
                    EdgeProcessManager.ForceKillAllEdgeProcesses();
                    if (!EdgeProcessManager.WaitEdgeProcessesGone(TimeSpan.FromSeconds(3)))
                    {
                        ConnTrace("警告: 旧 edge 进程未完全退出");
                    }
                }
                // MarkIdle is called before MarkStarting so that the runtime state machine is
                // reset even when it was left in Running or Error by the killed process.
                ZalraDex.App.Services.EdgeRuntime.MarkIdle();
                ZalraDex.App.Services.EdgeRuntime.MarkStarting();
                try
                {
                    EdgeLauncher.StartEdge(DnetConfigStore.Load().NodeName);
                    ZalraDex.App.Services.EdgeRuntime.MarkRunning(BootstrapDnetId);
                }
                catch (Exception edgeError)
                {
                    ZalraDex.App.Services.EdgeRuntime.MarkError(edgeError.Message, "start_failed");
                    // The rethrow lands in the outer catch, which logs the failure and either
                    // calls OnError or rethrows to the caller. No group connect is attempted after
                    // a failed launch.
                    throw;
                }
                // Runs in the background. Groups saved in the endpoint table are rejoined after
                // the 2-second wait inside ResyncGroupsAfterRestartAsync while this connect
                // continues.
                _ = ResyncGroupsAfterRestartAsync();
            }

            // B. 计算 OVC 地址（记录地址来源，后续直连诊断可追溯）
            var ovcAddr = BuildOvcAddr(opt.Nodes) ?? "(节点表无有效 ip:port，走回退链)";
            // The ovcAddr computed above is used only in this trace line. The address actually
            // dialed comes from ResolveOvcAddr, which adds the endpoint-table and bootstrap
            // fallbacks.
            ConnTrace($"OVC 地址: {ovcAddr} | 引导组={isBootstrap} | 跳过直连={opt.SkipDirectConnect}");

            // 本机节点信息（诊断用）
            ConnTrace("本机节点: nodename="
                + (opt.CurrentNode?.IdText ?? "-")
                + " machineId=" + Users.Current.MachineID);

            // C. 非引导组 => 直连 connect
            if (!opt.SkipDirectConnect && !isBootstrap)
            {
                // For every non-bootstrap group without SkipDirectConnect this block either
                // returns on success or throws. Steps D and E are therefore reached by ordinary
                // groups only when SkipDirectConnect is true.
                var direct = ResolveOvcAddr(opt.DnetId, opt.Nodes, out var addrSource);
                ConnTrace($"[直连] 地址来源={addrSource}: {direct}");
                try
                {
                    ConnTrace($"[直连] connect {opt.DnetId} {direct}");
                    await ConnectGroupAsync(opt.DnetId, direct);
                    await AfterConnectedAsync(opt);
                    return;
                }
                catch (Exception directEx)
                {
                    ConnTrace($"[直连] 失败: {directEx.Message}");
                    // 直连失败一律转后台重试：把组登记到重连清单，由恢复循环每 60s 周期性 `connect`。
                    Log.Warn($"{Tag} {opt.GroupName} 直连未成（授权可能未就绪），转后台重试: {directEx.Message}");
                    ConnTrace("登记 60s 后台重试");
                    // Overwrites any earlier entry for the same group with the address just tried.
                    // The recovery loop retries with exactly that address, even if the node table
                    // later changes.
                    _pendingRetryGroups[opt.DnetId] = direct;
                    StartRecoveryTimer();
                    // The original exception is replaced by a message that also tells the user a
                    // retry is scheduled. With OnError set, this text is what the callback
                    // receives.
                    throw new InvalidOperationException(
                        $"{directEx.Message}；已登记后台自动重试（每 60s 一次，无需反复点击）");
                }
            }

            // D. Edge 未运行：引导组走启动链；非引导组只报错。
            if (!EdgeProcessManager.IsEdgeRunning())
            {
                // Without a running Edge, an ordinary group has nothing to join, and only the
                // bootstrap group is allowed to launch Edge here.
                if (!isBootstrap)
                {
                    throw new InvalidOperationException("网络引擎未运行，无法连接业务组");
                }
                StartEdgeForBootstrap(opt);
            }

            // E. 非引导组 => 等组在线后登记
            if (!isBootstrap)
            {
                await WaitForGroupStatusAsync(opt.DnetId);
                // ResolveOvcAddr is recomputed so that the endpoint table stores the same address
                // a direct connect would have used, falling back to the bootstrap address when
                // none is known.
                MarkGroupConnected(opt.DnetId, ResolveOvcAddr(opt.DnetId, opt.Nodes, out _));
                await AfterConnectedAsync(opt);
                return;
            }

            // F. 引导组 => 触发成功回调
            if (opt.OnSuccess != null)
            {
                // The bootstrap path does not call AfterConnectedAsync. The bootstrap group is not
                // added to the connect list, no heartbeat is sent here, and no "connected" event
                // is logged.
                await opt.OnSuccess();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"[组连接] {opt.GroupName}({opt.DnetId}) 连接失败");
            EventLog.Log("error", $"组 {opt.GroupName}({opt.DnetId}) 连接失败: {ex.Message}");
            // Callers that pass OnError get the failure only as a message string and the task
            // completes normally. Callers without it get the exception rethrown after it has been
            // logged.
            if (opt.OnError == null)
            {
                throw;
            }
            opt.OnError(ex.Message);
        }
    }

    /// <summary>连接成功后的共用收尾：加入连接列表、触发业务回调。</summary>
    private static async Task AfterConnectedAsync(StartConnectionOptions opt)
    {
        EventLog.Log("connect", $"组 {opt.GroupName}({opt.DnetId}) 连接成功");
        // SkipAddToConnectList suppresses only the in-memory connect list. When ConnectGroupAsync
        // succeeded it has already added the group once, so this is a second add of the same id in
        // that path.
        if (!opt.SkipAddToConnectList)
        {
            Connections.AddToConnectList(opt.DnetId);
        }
        ConnTrace("连接成功 → 立即上报连接心跳");
        // Not awaited, so the heartbeat goes out in the background and the success callback does
        // not wait for it.
        Heartbeat.SendNowAsync();
        if (opt.OnSuccess != null)
        {
            await opt.OnSuccess();
        }
    }

    /// <summary>
    /// 引导组启动链：按需写 dnetapp.conf → 校验状态机 → 启动 Edge → 后台重同步组端点。
    /// </summary>
    private static void StartEdgeForBootstrap(StartConnectionOptions opt)
    {
        // 写配置：只有引导配置已换出（LegacyImported）且用户当前登录的就是配置归属节点时，
        // 才保留磁盘上已授权的身份；否则一律用服务端返回的当前真实值重写。
        var existing = DnetConfigStore.Load();
        // A null CurrentNode counts as the same user. With no node to compare against, the
        // existing on-disk identity is not treated as foreign.
        var sameUser = opt.CurrentNode == null
                       || string.Equals(existing.NodeName, opt.CurrentNode.IdText, StringComparison.Ordinal);
        // The config is rewritten from server data unless an imported identity exists and belongs
        // to this node. When CurrentNode is null, EnsureDnetConfig returns without writing, so the
        // file on disk is kept as it is.
        if (!DnetConfigStore.LegacyImported || !sameUser)
        {
            EnsureDnetConfig(opt.CurrentNode);
        }
        else if (opt.CurrentNode is { } cur
                 && !string.IsNullOrEmpty(cur.IpAddress)
                 && !string.Equals(existing.Ip, cur.IpAddress, StringComparison.Ordinal))
        {
            // 已授权身份保留，只把 conf 的 `-a=` 同步为服务端登记的 IP，不动身份字段。
            ConnTrace(
                $"已授权身份保留，同步服务端 IP: -a={existing.Ip} → {cur.IpAddress}");
            // Only the Ip field changes. The keys and node name from the imported identity are
            // saved back unchanged.
            existing.Ip = cur.IpAddress;
            DnetConfigStore.Save(existing);
        }

        var bootStatus = ZalraDex.App.Services.EdgeRuntime.Snapshot().Status;
        // Refuses to launch when the runtime state machine does not permit a start, for example
        // while another start is in progress. The message includes the current state.
        if (!bootStatus.CanStart())
        {
            throw new InvalidOperationException($"FSM 不允许启动: 状态={bootStatus}");
        }

        // The group must list at least one node flagged IsOvcNode, or the launch is refused before
        // Edge is touched.
        var ovc = opt.Nodes.FirstOrDefault(n => n.IsOvcNode);
        if (ovc == null)
        {
            throw new InvalidOperationException("Cannot find OVC node for this group. Please refresh and try again.");
        }

        ZalraDex.App.Services.EdgeRuntime.MarkStarting();
        try
        {
            // Launches with the server-side node id when it is known, and otherwise with the
            // NodeId from the config file on disk.
            EdgeLauncher.StartEdge(opt.CurrentNode?.IdText ?? DnetConfigStore.Load().NodeId);
            ZalraDex.App.Services.EdgeRuntime.MarkRunning(BootstrapDnetId);
        }
        catch (Exception edgeError)
        {
            ZalraDex.App.Services.EdgeRuntime.MarkError(edgeError.Message, "start_failed");
            throw;
        }

        // Background rejoin of stored endpoints. This method returns before any group has been
        // reconnected.
        _ = ResyncGroupsAfterRestartAsync();
    }

    /// <summary>
    /// 重试连续失败时重启 Edge：强杀残留进程 → 等 1.5 秒 → 用磁盘配置重新拉起 → 后台重同步组端点。
    /// </summary>
    private async Task RestartEdgeForRetryAsync()
    {
        // Only reached after 10 failed retry rounds for one group. All Edge processes are killed,
        // not only the one this class launched.
        EdgeProcessManager.ForceKillAllEdgeProcesses();
        // The 1.5 second pause gives the killed processes time to exit before a new Edge binds the
        // same resources. Unlike the import path, this path does not wait for the processes to be
        // gone.
        await Task.Delay(1500);

        var cfg = DnetConfigStore.Load();
        ZalraDex.App.Services.EdgeRuntime.MarkIdle();
        ZalraDex.App.Services.EdgeRuntime.MarkStarting();
        try
        {
            // NodeName is preferred and NodeId is the fallback when NodeName is empty, which is
            // the reverse of the order used in StartEdgeForBootstrap.
            EdgeLauncher.StartEdge(string.IsNullOrEmpty(cfg.NodeName) ? cfg.NodeId : cfg.NodeName);
            ZalraDex.App.Services.EdgeRuntime.MarkRunning(BootstrapDnetId);
        }
        catch (Exception ex)
        {
            ZalraDex.App.Services.EdgeRuntime.MarkError(ex.Message, "start_failed");
            throw;
        }

        // After the restart, the pending-retry group is also rejoined here if it has an endpoint
        // stored. The retry loop still keeps its entry until a later round sees it connected.
        _ = ResyncGroupsAfterRestartAsync();
    }

    // writeDnetConfig：用服务端节点信息重写 dnetapp.conf（无节点时不动）。
    private static void EnsureDnetConfig(GroupNode? currentNode)
    {
        if (currentNode == null)
        {
            return;
        }

        // Replaces the whole config. Keys missing from Extra become empty strings, the engine is
        // fixed to "n2n", and the RPC fields are always blanked.
        DnetConfigStore.Save(new DnetConfig
        {
            PubKey = ExtraText(currentNode, "publicKey") ?? ExtraText(currentNode, "pubKey") ?? "",
            PrivKey = ExtraText(currentNode, "privKey") ?? "",
            NodeName = currentNode.IdText ?? "",
            NodeId = ExtraText(currentNode, "walletAddress") ?? "",
            Ip = currentNode.IpAddress ?? "",
            Port = ExtraText(currentNode, "port") ?? "",
            NetEngine = "n2n",
            RpcUrl = "",
            RpcUser = "",
            RpcPasswd = "",
        });
    }

    /// <summary>
    /// Returns null when Extra is missing or lacks the key. Otherwise the stored value is converted
    /// to text through JsonElementText.Of, so callers can chain fallbacks with ??.
    /// </summary>
    private static string? ExtraText(GroupNode node, string key)
        => node.Extra != null && node.Extra.TryGetValue(key, out var v) ? ZalraDex.Models.JsonElementText.Of(v) : null;

    // ---------- B. 计算 OVC 地址 ----------

    // 只取 OVC 节点的 ip:port（ip 优先，回退 IpAddress），多个以逗号拼接；无有效地址返回 null。
    private static string? BuildOvcAddr(List<GroupNode> nodes)
    {
        var addrs = new List<string>();
        foreach (var n in nodes.Where(n => n.IsOvcNode))
        {
            // Ip is preferred, and IpAddress is used when Ip is null or empty.
            var ip = !string.IsNullOrEmpty(n.Ip) ? n.Ip : n.IpAddress;
            var port = n.PortText;
            // A port of "0" is treated as missing. For example, OVC nodes (ipA, 7000), (ipB, "0")
            // and (null, 7001) produce only "ipA:7000".
            if (string.IsNullOrEmpty(ip)
                || string.IsNullOrEmpty(port)
                || port == "0")
            {
                continue;                              // 缺 ip 或 port 的节点跳过
            }
            addrs.Add(ip + ":" + port);
        }
        // Several usable OVC nodes are joined with commas into one string, such as
        // "ipA:7000,ipC:7002", which is passed as a single address argument to the connect RPC.
        return addrs.Count > 0 ? string.Join(",", addrs) : null;
    }

    // 地址回退链：
    //   1. 节点表（ip:port）—— 主路径
    //   2. 持久化的端点表（连接成功时记下的 ovc 地址）—— 节点表空时的兜底
    //   3. 引导 supernode（最后兜底）
    private static string ResolveOvcAddr(
        string dnetId, List<GroupNode> nodes, out string source)
    {
        // The node table always wins, even when the endpoint table holds a different address for
        // this group from an earlier successful connect.
        var addr = BuildOvcAddr(nodes);
        if (addr != null)
        {
            source = "节点表";
            return addr;
        }
        // An entry with an empty value counts as missing, so the lookup falls through to the
        // bootstrap address.
        if (EdgeContextFiles.LoadGroupEndpoints().TryGetValue(dnetId, out var stored)
            && !string.IsNullOrEmpty(stored))
        {
            source = "端点表";
            return stored;
        }
        source = "引导supernode";
        return BootstrapOvcAddr;
    }

    // ---------- C/E: 直连 + 等组状态 + 更新 ----------

    private static async Task ConnectGroupAsync(
        string dnetId, string ovcAddr, int maxWaitSeconds = 15)
    {
        // When the RPC reports success, the method still waits for the group to report connected,
        // for up to maxWaitSeconds polls. A timeout throws, and the group is then already in the
        // in-memory connect list but not in the persisted connected list.
        if (GroupRpc.ConnectCommunity(dnetId, ovcAddr))
        {
            Connections.AddToConnectList(dnetId);
            Heartbeat.SendNowAsync();
            await WaitForGroupStatusAsync(dnetId, maxWaitSeconds);
            MarkGroupConnected(dnetId, ovcAddr);
            return;
        }
        // connectCommunity 未报成功时以 group.is_connected 复核：已连接则照常登记，否则报错。
        var (connected, err) = GroupRpc.GroupIsConnected(dnetId);
        ConnTrace($"复核: connected={connected} err={err ?? "-"}");
        if (!connected)
        {
            // The RPC's own error text is preferred, and a generic retry message is used when it
            // returns none.
            throw new InvalidOperationException(err ?? "连接失败，请重试");
        }
        Connections.AddToConnectList(dnetId);
        Heartbeat.SendNowAsync();
        MarkGroupConnected(dnetId, ovcAddr);
    }

    /// <summary>
    /// Polls once per second for up to maxSeconds rounds, so the default of 30 means about 30
    /// seconds; the retry loop passes 3. The first check happens only after a 1-second delay.
    /// </summary>
    private static async Task WaitForGroupStatusAsync(string dnetId, int maxSeconds = 30)
    {
        string? lastErr = null;
        // Records whether the group's community row ever appeared during the wait.
        // DiagnoseConnectFailure uses it to tell an unauthorized group from a slow one.
        var sawCommunityRow = false;
        for (var i = 0; i < maxSeconds; i++)
        {
            await Task.Delay(1000);
            var (connected, err) = GroupRpc.GroupIsConnected(dnetId);
            ConnTrace($"[确认] 第{i + 1}s: {(connected ? "已连接" : $"未连接 ({err ?? "-"})")}");
            if (connected)
            {
                return;
            }
            lastErr = err;
            if (!sawCommunityRow)
            {
                // Lookup errors are ignored so that a failed diagnostic read does not cut the wait
                // short. Once the row has been seen, the lookup is no longer repeated.
                try
                {
                    if (GroupRpc.FindCommunityRow(dnetId) != null)
                    {
                        sawCommunityRow = true;                 // 入网报文已发出，服务端正在处理
                        ConnTrace("[诊断] 社区行已出现（注册进行中）");
                    }
                }
                catch { }
            }
        }

        // Reached only after every poll reported not connected. The exception message is the
        // user-facing reason chosen by DiagnoseConnectFailure, not the last RPC error.
        var reason = DiagnoseConnectFailure(dnetId, sawCommunityRow);
        ConnTrace($"[确认] 超时（{maxSeconds}s），原因: {reason}，最后错误: {lastErr ?? "-"}");
        throw new InvalidOperationException(reason);
    }
    /// <summary>
    /// Picks the reason in a fixed order. A NAK for this group in the Edge debug log wins first.
    /// Next comes the bootstrap community row with sn_pong or status other than 1. Then comes a
    /// group whose own row never appeared. The timeout text is used for the rest.
    /// </summary>
    private static string DiagnoseConnectFailure(string dnetId, bool sawCommunityRow)
    {
        if (TryFindNakInDebugLog(dnetId))
        {
            return NakReasonText;
        }
        // 引导社区行存在但 sn_pong / status 未同时为 1 → 连不上 supernode 服务器。
        try
        {
            var row = GroupRpc.FindCommunityRow(BootstrapDnetId);
            if (row != null)
            {
                // The field must be a JSON value that reads as the integer 1. A missing field, a
                // string such as "1", or any other number all count as not OK.
                var snPongOk = row["sn_pong"] is System.Text.Json.Nodes.JsonValue snPongValue
                               && snPongValue.TryGetValue<int>(out var snPong) && snPong == 1;
                var statusOk = row["status"] is System.Text.Json.Nodes.JsonValue statusValue
                               && statusValue.TryGetValue<int>(out var state) && state == 1;
                // An unreachable supernode takes priority over the authorization text. When the
                // bootstrap row is absent entirely, this check is skipped.
                if (!snPongOk || !statusOk)
                {
                    return "无法连接 supernode 服务器，请检查本机网络后重试";
                }
            }
        }
        catch
        {
            // 仅防 RPC / JSON 读取异常
        }
        // 社区行从未出现 → 按未获授权处理
        if (!sawCommunityRow)
        {
            // No community row during the whole wait, and no NAK found in the log, still produces
            // the authorization message rather than the timeout message.
            return NakReasonText;
        }
        // 有过 REGISTER 但无 NAK → 可能是广播延迟/网络抖动
        return "组入网确认超时，请稍后重试";
    }

    /// <summary>
    /// 在 Edge 调试日志末尾 256KB 内查找含该组 id 的 NAK / authentication error 行（= 被拒绝）。
    /// </summary>
    private static bool TryFindNakInDebugLog(string dnetId)
    {
        try
        {
            var path = N2nConfig.DebugLogPath;
            if (!File.Exists(path))
            {
                return false;
            }
            // FileShare.ReadWrite lets the file be opened while Edge still has it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Only the last 256 KB (262144 bytes) are scanned. A 300000-byte log starts reading at
            // byte 37856, and a log of 100000 bytes is read from byte 0.
            var start = Math.Max(0L, fs.Length - 256L * 1024L);
            fs.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
            if (start > 0)
            {
                // After seeking into the middle of the file, the first line read is a fragment, so
                // it is dropped. It is not dropped when the read starts at byte 0.
                reader.ReadLine(); // 丢弃跨边界的半行
            }
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // A line matches only when it contains both a rejection marker and this group's
                // id, compared case-insensitively. A NAK logged for another group does not count.
                if ((line.Contains("REGISTER_SUPER_NAK", StringComparison.OrdinalIgnoreCase)
                        || line.Contains("authentication error", StringComparison.OrdinalIgnoreCase))
                    && line.Contains(dnetId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            // 日志不可读则视为无证据，回落到保守文案
        }
        return false;
    }

    /// <summary>
    /// Returned both when a NAK is found and when the community row never appeared, so in the
    /// user-facing text the two cases look the same.
    /// </summary>
    private const string NakReasonText =
        "服务端未认可该组的接入授权（authentication error）。新组需等待授权就绪（约 5-8 分钟），持续失败请联系管理员核查";

    // ---------- D: 更新组状态 ----------

    /// <summary>更新组连接状态 + 持久化到磁盘（对应 Electron markGroupConnected）。</summary>
    private static void MarkGroupConnected(string dnetId, string ovcAddr)
    {
        ConnTrace($"已连接列表 + {dnetId}");
        // The list is reloaded from disk each time and the id is added only if absent, so calling
        // this twice for the same group leaves one entry.
        var list = EdgeContextFiles.LoadConnectedGroups();
        if (!list.Contains(dnetId))
        {
            list.Add(dnetId);
        }
        EdgeContextFiles.SaveConnectedGroups(list);
        // The same list is written to both the connected-groups file and the last-groups record.
        // RunAutoConnectAsync reads the connected-groups file to restore groups at startup.
        EdgeContextFiles.UpdateLastGroups(list);
        // An empty address skips the endpoint update, so an existing stored address for the group
        // is kept.
        if (!string.IsNullOrEmpty(ovcAddr))
        {
            EdgeContextFiles.UpsertGroupEndpoint(dnetId, ovcAddr);
        }
        // The connection start time is reset to now on every successful connect, including a
        // reconnect of a second group, so a displayed connection duration restarts each time.
        ZalraDex.App.Services.Polling.SetConnectionStart(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    private static void RemoveConnectedGroup(string dnetId)
    {
        var list = EdgeContextFiles.LoadConnectedGroups();
        // The list files are rewritten only when the id was present. The endpoint removal and the
        // start-time reset below run either way.
        if (list.Remove(dnetId))
        {
            EdgeContextFiles.SaveConnectedGroups(list);
            EdgeContextFiles.UpdateLastGroups(list);
        }
        EdgeContextFiles.RemoveGroupEndpoint(dnetId);

        // The start time is zeroed even when other groups stay connected.
        ZalraDex.App.Services.Polling.SetConnectionStart(0);
    }

    /// <summary>
    /// 初始化自动连接：上次是否有活跃组 → 启动引擎 → 恢复连接。
    /// silent=true 时不检查冷却。
    /// 同一时刻只允许一个任务（并发调用合并到同一任务）；冷却期内非静默发起会被跳过。
    /// </summary>
    public System.Threading.Tasks.Task InitAutoConnectAsync(bool silent = false)
    {
        // The check, the cooldown stamp and the task assignment all happen under one lock, so two
        // racing calls cannot both start RunAutoConnectAsync.
        lock (_autoConnectLock)
        {
            if (_autoConnectTask != null)
            {
                return _autoConnectTask; // 并发合并：复用进行中任务
            }
            // Silent calls bypass the cooldown but still stamp _lastAutoConnectTime below, which
            // pushes back the next non-silent attempt.
            if (!silent && DateTime.UtcNow - _lastAutoConnectTime < AutoConnectCooldown)
            {
                return System.Threading.Tasks.Task.CompletedTask; // 冷却中跳过
            }
            _lastAutoConnectTime = DateTime.UtcNow;
            var task = RunAutoConnectAsync(silent);
            // RunAutoConnectAsync runs synchronously up to its first await while this lock is
            // held. Its outer finally re-enters the same lock on the same thread and sets the
            // field to null. Storing an already-completed task here would leave a stale task that
            // every later call would return.
            _autoConnectTask = task.IsCompleted ? null : task; // 同步完成时其 finally 已先行清空
            return task;
        }
    }

    private async System.Threading.Tasks.Task RunAutoConnectAsync(bool silent)
    {
        try
        {
            // A logged-out session ends the attempt silently. The cooldown stamp set by the caller
            // still applies.
            if (!ZalraDex.App.Services.Session.IsLoggedIn())
            {
                return;
            }

            // 导入旧版已授权身份后停掉 Edge，下方按需重新拉起以加载新配置。
            if (DnetConfigStore.TryImportLegacyIdentity())
            {
                // After an identity import, any running Edge is killed so that the checks below
                // see no process and relaunch it with the imported config.
                ConnTrace("检测到旧版已授权身份 → 迁移并重启 Edge");
                ZalraDex.App.Services.EdgeMonitor.SetUserStopFlag();
                EdgeProcessManager.ForceKillAllEdgeProcesses();
                EdgeProcessManager.WaitEdgeProcessesGone(TimeSpan.FromSeconds(3));
                ZalraDex.App.Services.EdgeMonitor.ClearUserStopFlag();
            }

            // Shows the "engine starting" state before any checks. The finally block or the launch
            // path below removes it again, depending on didStartEdge.
            ZalraDex.App.Services.UIState.SetEdgeStarting(true, "");
            var didStartEdge = false;
            try
            {
                // Edge 正在启动/重连中 → 本次跳过，避免重复触发。
                var sessionStatus = ZalraDex.App.Services.EdgeRuntime.Snapshot().Status;
                // Another start or reconnect is in progress, so this attempt exits, and the
                // finally block clears the starting indicator.
                if (sessionStatus == EdgeStatus.Starting || sessionStatus == EdgeStatus.Reconnecting)
                {
                    return;
                }
                // 陈年残留判定：Running 态但进程已死 → 复位 Idle 再按需启动
                if (sessionStatus == EdgeStatus.Running && !EdgeProcessManager.IsEdgeRunning())
                {
                    ZalraDex.App.Services.EdgeRuntime.MarkIdle();
                }
                if (!EdgeProcessManager.IsEdgeRunning())
                {
                    // Set before the launch so that, when AutoStartEdgeAsync throws, the finally
                    // block leaves the indicator alone. The failure message set by the catch then
                    // stays visible.
                    didStartEdge = true;
                    ZalraDex.App.Services.EdgeMonitor.ClearUserStopFlag();
                    await AutoStartEdgeAsync();
                    // The short pause after launch comes before the indicator is cleared and the
                    // recovery loop starts.
                    await Task.Delay(500);
                    ZalraDex.App.Services.UIState.ClearEdgeStarting();
                    StartRecoveryTimer();
                }
                else
                {
                    // When Edge is already running, it is checked against the server's view of
                    // this node instead of being relaunched. EnsureNodeConfigFreshAsync logs its
                    // own failures and never throws.
                    await EnsureNodeConfigFreshAsync();
                    UdpEventService.EnsureDebugSubscription();
                    StartRecoveryTimer();
                }

                // 恢复上次连接的业务组（引导组除外）。
                var lastGroups = EdgeContextFiles.LoadConnectedGroups()
                    .Where(h => h != BootstrapDnetId)
                    .ToList();
                // Groups are restored after either branch. When AutoStartEdgeAsync returns because
                // an Edge is already running, it skips the bootstrap connect, but the groups are
                // still restored here.
                if (lastGroups.Count > 0)
                {
                    await AutoConnectLastGroupsAsync(lastGroups, silent);
                }
                return;
            }
            catch (Exception ex)
            {
                // Any failure in the launch or restore path ends with a user-visible failure
                // message. The exception is logged and does not reach the caller's task.
                ZalraDex.App.Services.UIState.SetEdgeStartFailed("启动网络引擎失败，请重试");
                ZalraDex.App.Services.Log.Error(ex, "[autoConnect] 自动启动失败");
                return;
            }
            finally
            {
                // 只在本路径没启动过 Edge 时在此清除状态条文案；启动路径已自行清除。
                if (!didStartEdge)
                {
                    ZalraDex.App.Services.UIState.ClearEdgeStarting();
                }
            }
        }
        catch (Exception ex)
        {
            ZalraDex.App.Services.Log.Error(ex, "[autoConnect] 未观察异常");
        }
        finally
        {
            // The field is cleared under the lock last of all, so a new InitAutoConnectAsync call
            // can start only after this run has fully finished.
            lock (_autoConnectLock)
            {
                _autoConnectTask = null;
            }
        }
    }

    /// <summary>
    /// Edge 未运行时的自动启动：同步磁盘上的连接列表 → 找到用户自己的组与本机节点 → 以引导组发起连接（走启动链）。
    /// </summary>
    private async System.Threading.Tasks.Task AutoStartEdgeAsync()
    {
        // 磁盘上有已连接组时，用它覆盖内存连接列表
        var lastGroups = EdgeContextFiles.LoadConnectedGroups();
        if (lastGroups.Count > 0)
        {
            // The disk list replaces the in-memory connect list only when it is non-empty, so an
            // empty file never wipes a list that is already populated.
            ZalraDex.App.Services.Connections.ReplaceConnectList(lastGroups);
        }

        // 快速路径：内存连接列表非空且 Edge 已在跑 → 无需启动。
        var memGroups = ZalraDex.App.Services.Connections.Current.ConnectList;
        if (memGroups.Count > 0 && EdgeProcessManager.IsEdgeRunning())
        {
            return;
        }

        var userName = Users.Current.DisplayName;
        var groups = await Home.GetGroupsAsync();
        // An empty group list is treated as not yet loaded, and the resulting exception ends up in
        // RunAutoConnectAsync's catch.
        if (groups.Count == 0)
        {
            throw new InvalidOperationException("组数据未加载完成");
        }
        // The user's own group is found by the exact name of the display name plus "_group". When
        // no group matches, the launch fails.
        var targetGroup = groups.FirstOrDefault(g => g.NameText == userName + "_group")
                          ?? throw new InvalidOperationException("未找到目标组");

        var clientNodes = await Home.GetClientNodesAsync();
        var machineId = MachineId.GetMachineId();
        // This node is the one whose EffectiveMac equals the machine id, compared
        // case-insensitively. Unlike AutoConnectLastGroupsAsync, the role is not checked here.
        var currentNode = clientNodes.FirstOrDefault(n =>
                              string.Equals(n.EffectiveMac, machineId, StringComparison.OrdinalIgnoreCase))
                          ?? throw new InvalidOperationException("未找到当前用户节点");

        // 以引导组发起连接，成功回调里清除状态条文案。
        await StartConnectionAsync(new StartConnectionOptions(
            DnetId: "__brivivio.cn__",
            GroupName: targetGroup.NameText,
            Nodes: targetGroup.Nodes,
            CurrentNode: ToGroupNode(currentNode),
            SkipAddToConnectList: false,
            SkipDirectConnect: false,
            OnSuccess: () =>
            {
                // Clears the starting indicator on success, so the 500 ms pause in
                // RunAutoConnectAsync is not the only place it is cleared. When
                // StartConnectionAsync throws, this callback does not run.
                ZalraDex.App.Services.UIState.ClearEdgeStarting();
                return Task.CompletedTask;
            }));
    }

    /// <summary>
    /// Edge 已在跑时校验 dnetapp.conf 与服务端的本机节点是否一致；不一致则改写配置并重启 Edge。
    /// </summary>
    private async System.Threading.Tasks.Task EnsureNodeConfigFreshAsync()
    {
        try
        {
            var clientNodes = await Home.GetClientNodesAsync();
            var machineId = MachineId.GetMachineId();
            var currentNode = clientNodes.FirstOrDefault(n =>
                string.Equals(n.EffectiveMac, machineId, StringComparison.OrdinalIgnoreCase));

            // Without a server record for this machine, nothing is compared and the running Edge
            // is left as it is.
            if (currentNode == null)
            {
                // 服务器上查不到本机节点 → 没有已授权身份可校验，交由引导组/登录流程处理。
                ZalraDex.App.Services.Log.Warn("[autoConnect] node/client 未找到本机节点，跳过配置新鲜度检查");
                return;
            }

            var cfg = DnetConfigStore.Load();
            // Node names are compared exactly, including case. An IP change counts only when the
            // server reports a non-empty address.
            var sameConfigNode = string.Equals(cfg.NodeName, currentNode.IdText, StringComparison.Ordinal);
            var ipChanged = !string.IsNullOrEmpty(currentNode.IpAddress)
                            && !string.Equals(cfg.Ip, currentNode.IpAddress, StringComparison.Ordinal);

            // An imported identity that belongs to this node is never replaced. At most its IP is
            // updated, and only when the server's IP differs.
            if (DnetConfigStore.LegacyImported && sameConfigNode)
            {
                // 已授权身份：磁盘上的身份不可覆盖。
                if (!ipChanged)
                {
                    return; // 身份一致，无需改动
                }
                // 同账号但 IP 变更（极少见）：只改 -a=，保留已授权身份。
                ZalraDex.App.Services.Log.Warn(
                    $"[autoConnect] 同账号节点 IP 变更（{cfg.Ip} → {currentNode.IpAddress}），重写配置并重启 Edge");
                cfg.Ip = currentNode.IpAddress;
                DnetConfigStore.Save(cfg);
                // 下方重启 Edge
            }
            else
            {
                // 节点不同或 IP 不一致 → 用当前真实配置重写并重启。
                if (sameConfigNode && !ipChanged)
                {
                    return; // 节点身份一致且未迁移，无需改动
                }
                ZalraDex.App.Services.Log.Warn(
                    $"[autoConnect] dnetapp.conf 节点 {cfg.NodeName}/{cfg.Ip} 与本机节点 {currentNode.IdText}/{currentNode.IpAddress} 不一致，重写配置并重启 Edge");
                EnsureDnetConfig(ToGroupNode(currentNode));
            }

            // Both changed-config branches end here. The state machine is walked from Idle to
            // Starting and Edge is launched with the node's server id, or the config NodeId when
            // that is null. No process is killed first in this method.
            ZalraDex.App.Services.EdgeRuntime.MarkIdle();
            ZalraDex.App.Services.EdgeRuntime.MarkStarting();
            try
            {
                EdgeLauncher.StartEdge(currentNode.IdText ?? cfg.NodeId);
                ZalraDex.App.Services.EdgeRuntime.MarkRunning(BootstrapDnetId);
            }
            catch (Exception edgeError)
            {
                ZalraDex.App.Services.EdgeRuntime.MarkError(edgeError.Message, "start_failed");
                throw;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so RunAutoConnectAsync goes on to restore groups
            // even when the freshness check or the relaunch failed.
            ZalraDex.App.Services.Log.Error(ex, "[autoConnect] 配置新鲜度自愈失败");
        }
    }

    public async System.Threading.Tasks.Task AutoConnectLastGroupsAsync(
        List<string> lastGroups, bool silent = false)
    {
        // Groups are processed one at a time, in the order stored on disk.
        for (var i = 0; i < lastGroups.Count; i++)
        {
            var hash = lastGroups[i];

            // 阶段1：组列表获取异常 → 保留组待下次重试
            List<GroupItem>? groups = null;
            try
            {
                // The group list is fetched again for each group, so a transient fetch failure
                // affects only the group being handled in that round.
                groups = await Home.GetGroupsAsync();
            }
            catch (Exception ex)
            {
                ZalraDex.App.Services.Log.Warn($"[autoConnectLastGroups] 组列表获取失败（保留 {hash} 待重试）: {ex.Message}");
                // On a fetch failure the group is left in the connect list and the next group is
                // processed. Nothing in this method retries the skipped group.
                continue;
            }

            // 阶段2：找到组 → 同步连接
            try
            {
                // The stored id is matched against DisplayGroupId. A group that no longer exists
                // on the server throws, and the catch removes it from the connect list.
                var target = groups.FirstOrDefault(g => g.DisplayGroupId == hash)
                             ?? throw new InvalidOperationException($"未找到组 {hash}");

                var clientNodes = await Home.GetClientNodesAsync();
                var machineId = MachineId.GetMachineId();
                // Here the node must also have the CLIENT role, a condition AutoStartEdgeAsync
                // does not apply.
                var currentNode = clientNodes.FirstOrDefault(n =>
                                      string.Equals(n.EffectiveMac, machineId, StringComparison.OrdinalIgnoreCase)
                                      && n.RoleNormalized == "CLIENT")
                                  ?? throw new InvalidOperationException("未找到当前用户节点");

                // No OnError is given, so any connect failure is rethrown into the catch below.
                // When the direct connect failed, the group is removed from the connect list but
                // stays queued for the background retry.
                await StartConnectionAsync(new StartConnectionOptions(
                    DnetId: hash,
                    GroupName: target.NameText,
                    Nodes: target.Nodes,
                    CurrentNode: ToGroupNode(currentNode),
                    SkipAddToConnectList: false,
                    SkipDirectConnect: false));

                // 组间延迟，避免同时发起多个连接冲突
                if (i < lastGroups.Count - 1)
                {
                    // The 800 ms gap is inserted only after a successful connect and never after
                    // the last group.
                    await Task.Delay(800);
                }
            }
            catch (Exception ex)
            {
                // Removes the group from the in-memory connect list only. The persisted
                // connected-groups file and the endpoint table are not changed here.
                ZalraDex.App.Services.Log.Warn($"[autoConnectLastGroups] 组 {hash} 恢复失败: {ex.Message}");
                ZalraDex.App.Services.Connections.RemoveFromConnectList(hash);
            }
        }
    }

    /// <summary>
    /// 远程下发的连接请求：组已连接则忽略；否则按服务端组信息发起连接，成功后启动恢复循环。
    /// </summary>
    private async System.Threading.Tasks.Task HandleRemoteConnectAsync(string comm)
    {
        try
        {
            // The request is ignored when the group is already in the persisted connected list,
            // whatever its live state.
            if (EdgeContextFiles.LoadConnectedGroups().Contains(comm))
            {
                return;
            }

            var group = await Home.GetGroupByFilterAsync(comm);
            // The loading flag is keyed by the server's GroupId when present, and by the requested
            // id when it is missing or empty.
            var groupId = !string.IsNullOrEmpty(group.GroupId) ? group.GroupId : comm;
            ZalraDex.App.Services.Connections.SetConnectionLoading(groupId, true);
            try
            {
                await StartConnectionAsync(new StartConnectionOptions(
                    DnetId: comm,
                    GroupName: group.NameText,
                    Nodes: group.Nodes,
                    CurrentNode: null,
                    SkipAddToConnectList: false,
                    SkipDirectConnect: false,
                    OnSuccess: () =>
                    {
                        // The recovery loop is started only on success. StartRecoveryTimer returns
                        // at once when the loop is already running.
                        StartRecoveryTimer();
                        return Task.CompletedTask;
                    }));
            }
            finally
            {
                ZalraDex.App.Services.Connections.SetConnectionLoading(groupId, false);
            }
        }
        catch (Exception ex)
        {
            ZalraDex.App.Services.Log.Error(ex, $"[远程连接] 组 {comm} 连接失败");
            // The outer catch clears the loading flag by the requested id. When the server gave a
            // different GroupId, that flag was already cleared by the inner finally.
            ZalraDex.App.Services.Connections.SetConnectionLoading(comm, false);
        }
    }

    public async System.Threading.Tasks.Task DisconnectGroupAsync(string dnetId)
    {
        lock (_disconnectLock)
        {
            // A second disconnect for the same group while one is in progress returns at once. The
            // set entry is removed in the finally, so a later disconnect can run.
            if (!_disconnectingGroups.Add(dnetId))
            {
                return;
            }
        }

        try
        {
            // Removing the retry entries first stops the recovery loop from reconnecting a group
            // the user has just left.
            _pendingRetryGroups.TryRemove(dnetId, out _);
            _pendingRetryFails.TryRemove(dnetId, out _);
            // The RPC runs before local state is cleared. If it throws, the group stays in the
            // connected list, the endpoint table and the connect list, and only the error is
            // logged.
            GroupRpc.DisconnectCommunity(dnetId);
            RemoveConnectedGroup(dnetId);
            ZalraDex.App.Services.Connections.RemoveFromConnectList(dnetId);
            ZalraDex.App.Services.Connections.ResetConnectionState(dnetId);
            Heartbeat.SendNowAsync();
            ZalraDex.App.Services.Log.Info($"[组断开] {dnetId} 已断开");
            ZalraDex.App.Services.EventLog.Log("disconnect", $"组 {dnetId} 已断开");
            // Everything above runs synchronously, so the task returned to the caller is already
            // complete.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            ZalraDex.App.Services.Log.Error(ex, $"[组断开] {dnetId} 断开失败");
            ZalraDex.App.Services.EventLog.Log("error", $"组 {dnetId} 断开失败: {ex.Message}");
        }
        finally
        {
            lock (_disconnectLock)
            {
                _disconnectingGroups.Remove(dnetId);
            }
        }
    }

    public async System.Threading.Tasks.Task DisconnectAllAsync()
    {
        // The connect list is copied first because DisconnectGroupAsync removes entries from it
        // while the loop runs.
        var connectList = ZalraDex.App.Services.Connections.Current.ConnectList.ToList();
        foreach (var dnetId in connectList)
        {
            try
            {
                // Groups are disconnected one after another. DisconnectGroupAsync catches its own
                // errors, so this handler only covers exceptions raised outside that method.
                await DisconnectGroupAsync(dnetId);
            }
            catch (Exception ex)
            {
                ZalraDex.App.Services.Log.Warn($"[组断开] 全部断开时组 {dnetId} 失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 启动恢复循环（已在运行则忽略）。
    /// </summary>
    public void StartRecoveryTimer()
    {
        if (_recoveryRunning)
        {
            return;
        }
        // The flag is set before the task is queued, so a second call made right after this sees
        // it and does not start another loop.
        _recoveryRunning = true;
        _ = Task.Run(RecoveryLoopAsync);
    }

    public void StopRecoveryTimer()
    {
        // Only clears the flag. A loop sleeping in its one-minute delay exits after waking; the
        // 5-second inner loop checks the flag and exits after its current delay.
        _recoveryRunning = false;
    }

    /// <summary>
    /// 恢复循环：每 60 秒一轮。Edge 在跑时先重试待重连的组，再检测首个业务组是否掉线；
    /// 网络可达且连续确认掉线时请求重启 Edge。
    /// </summary>
    private async Task RecoveryLoopAsync()
    {
        try
        {
            while (_recoveryRunning)
            {
                // The first round runs one minute after the loop starts, not immediately.
                await Task.Delay(TimeSpan.FromMinutes(1));
                if (!_recoveryRunning)
                {
                    break;
                }
                // While no Edge process is running, the round does nothing, including no retries.
                if (!EdgeProcessManager.IsEdgeRunning())
                {
                    continue;
                }

                // 待重连组：未连接则显式 connect，成功后从清单移除并登记。
                if (_pendingRetryGroups.Count > 0)
                {
                    // ConcurrentDictionary allows removing the current entry during enumeration,
                    // which the success path relies on.
                    foreach (var (dnetId, ovcAddr) in _pendingRetryGroups)
                    {
                        try
                        {
                            // A group that is already connected is not dialed again. It falls
                            // through and is recorded the same way as a group that succeeded just
                            // now.
                            if (!GroupRpc.GroupIsConnected(dnetId).Connected)
                            {
                                // Only 3 one-second polls are allowed here, so one slow group
                                // holds up the round by about 3 seconds plus the RPC time.
                                await ConnectGroupAsync(dnetId, ovcAddr, 3);
                            }
                            _pendingRetryGroups.TryRemove(dnetId, out _);
                            _pendingRetryFails.TryRemove(dnetId, out _);
                            // Needed for the already-connected case, where ConnectGroupAsync was
                            // not called. MarkGroupConnected de-duplicates, so repeating it after
                            // a successful connect leaves one entry.
                            MarkGroupConnected(dnetId, ovcAddr);
                            ZalraDex.App.Services.Connections.AddToConnectList(dnetId);
                            Heartbeat.SendNowAsync();
                            Log.Info($"[组重试] 组 {dnetId} 已连接（授权就绪后自动恢复）");
                            EventLog.Log("connect", $"组 {dnetId} 已自动重连成功");
                        }
                        catch (Exception retryEx)
                        {
                            // Counts rounds, not attempts within a round. The first failure stores
                            // 1 and each later failure adds 1.
                            var fails = _pendingRetryFails.AddOrUpdate(dnetId, 1, (_, n) => n + 1);
                            Log.Warn($"[组重试] 组 {dnetId} 第 {fails} 轮重试失败: {retryEx.Message}");
                            // At the 10th failure in a row, which is about ten minutes at one
                            // round per minute, the count drops back to 0 and Edge is restarted.
                            // The group stays queued, so another restart follows ten failed rounds
                            // later.
                            if (fails >= 10)
                            {
                                // 连续 10 轮（约 10 分钟）失败 → 重启 Edge 清理残留
                                _pendingRetryFails[dnetId] = 0;
                                Log.Warn($"[组重试] 组 {dnetId} 连续失败，重启 Edge 清理残留后继续重试");
                                try
                                {
                                    // The restart happens inside the retry loop, so groups still
                                    // pending after this one are tried in the same round against a
                                    // freshly started Edge.
                                    await RestartEdgeForRetryAsync();
                                }
                                catch (Exception restartEx)
                                {
                                    Log.Error(restartEx, "[组重试] Edge 重启失败");
                                }
                            }
                        }
                    }
                }

                // Health checks use only the first non-bootstrap group in the connect list, so a
                // second group going down alone does not trigger a restart.
                var groups = ZalraDex.App.Services.Connections.Current.ConnectList
                    .Where(g => g != BootstrapDnetId)
                    .ToList();
                if (groups.Count == 0)
                {
                    continue;
                }
                var (connected, err) = GroupRpc.GroupIsConnected(groups[0]);
                // An RPC error means the status is unknown and is not treated as disconnected. The
                // round ends without action.
                if (err != null || connected)
                {
                    continue;
                }
                // A drop counts only while the internet is reachable. The fallback URL is tried
                // only when ProbeUrl fails, and each probe is limited to 3 seconds.
                var online = await CheckUrlAsync(ProbeUrl, 3) || await CheckUrlAsync(BaiduProbeUrl, 3);
                if (!online)
                {
                    continue;
                }

                var consecutive = 0;
                // Confirms the drop with 5-second polls. For example, two polls still disconnected
                // at about +5 s and +10 s bring consecutive to 2 and lead to a restart, while one
                // reconnect between them ends the wait.
                while (_recoveryRunning)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    // Edge exiting during the confirmation ends it, so no restart is requested for
                    // a process that is already gone.
                    if (!_recoveryRunning || !EdgeProcessManager.IsEdgeRunning())
                    {
                        break;
                    }
                    var (nowConnected, nowErr) = GroupRpc.GroupIsConnected(groups[0]);
                    if (nowErr != null)
                    {
                        break;
                    }
                    if (nowConnected)
                    {
                        consecutive = 0;
                        Log.Info($"[edge-recovery] Connection restored");
                        EventLog.Log("flow", $"组 {groups[0]} 连接已恢复");
                        break;
                    }
                    // Capped at 255. In practice the restart check at 2 is reached first.
                    consecutive = Math.Min(consecutive + 1, 255);
                    if (consecutive >= 2)
                    {
                        // Before the restart, reachability is checked once more, using ProbeUrl
                        // alone.
                        if (!await CheckUrlAsync(ProbeUrl, 3))
                        {
                            break;
                        }
                        Log.Warn($"[edge-recovery] 连接连续丢失，执行 Edge 重启");
                        EventLog.Log("flow", $"组 {groups[0]} 连接连续丢失，执行 Edge 重启");
                        Services.Diagnostics.ReconnectDiagnosticsService.BeginContext("network");
                        // RequestRestartAsync applies its own checks and may skip the restart when
                        // Edge still looks healthy. Its result is ignored here and the loop goes
                        // on.
                        await RequestRestartAsync();
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[edge-recovery] 恢复循环退出");
        }
        finally
        {
            // Any exit, including an unexpected exception, clears the flag so that a later
            // StartRecoveryTimer call can start a new loop.
            _recoveryRunning = false;
        }
    }

    /// <summary>
    /// 按需重启 Edge：正在启动/重连中或运行健康则跳过；否则重新拉起 Edge，并在后台按端点表重连各组。
    /// 返回 false 表示重启失败。
    /// </summary>
    public async Task<bool> RequestRestartAsync()
    {
        ReconnectDiagnosticsService.Step("edge_check", "检查 Edge 进程状态");
        var snapshot = ZalraDex.App.Services.EdgeRuntime.Snapshot();
        var edgeStatus = snapshot.Status;

        // Edge 正在启动/重连中 → 跳过重启。
        {
            // Returns true even though nothing was restarted. The caller sees a skip as success.
            if (edgeStatus == EdgeStatus.Starting || edgeStatus == EdgeStatus.Reconnecting)
            {
                ReconnectDiagnosticsService.Complete("edge_check", "ok", "Edge 正在启动中，无需重启");
                ReconnectDiagnosticsService.Step("completed", "重启流程结束");
                ReconnectDiagnosticsService.Complete("completed", "skipped", "其他流程正在处理");
                return true;
            }
        }

        // status==Running 且进程在跑且管理端口 5644 可达 → 无需重启
        if (snapshot.Status == EdgeStatus.Running && EdgeProcessManager.IsEdgeRunning()
            && JsonUdp.ProbeMgmtPort(JsonUdp.EdgeMgmtPort, TimeSpan.FromMilliseconds(800)))
        {
            ReconnectDiagnosticsService.Complete("edge_check", "ok", "Edge 运行正常，无需重启");
            ReconnectDiagnosticsService.Step("completed", "重启流程结束");
            ReconnectDiagnosticsService.Complete("completed", "skipped", "Edge 运行正常");
            return true;
        }

        ReconnectDiagnosticsService.Complete("edge_check", "ok", "Edge 进程异常，开始重启");

        // 重启 Edge：复位状态 → 重新拉起
        ReconnectDiagnosticsService.Step("edge_restart", "正在重启 Edge 进程");
        try
        {
            // No process is killed here. The state machine is reset from Idle and a new Edge is
            // launched with the NodeName from the config file.
            ZalraDex.App.Services.EdgeRuntime.MarkIdle();
            ZalraDex.App.Services.EdgeRuntime.MarkStarting();
            EdgeLauncher.StartEdge(DnetConfigStore.Load().NodeName);
            ZalraDex.App.Services.EdgeRuntime.MarkRunning(BootstrapDnetId);
        }
        catch (Exception ex)
        {
            ZalraDex.App.Services.EdgeRuntime.MarkError(ex.Message, "restart_failed");
            ZalraDex.App.Services.Log.Error(ex, "[edge-restart] Edge 重启失败");
            ReconnectDiagnosticsService.Complete("edge_restart", "failed", "Edge 重启失败", ex.Message);
            EventLog.Log("error", $"Edge 重启失败: {ex.Message}");
            // False is returned only when the launch itself throws. A failure while rejoining
            // groups afterwards does not change the result.
            return false;
        }
        ReconnectDiagnosticsService.Complete("edge_restart", "ok", "Edge 进程已重启");
        EventLog.Log("edge", "Edge 进程已重启");

        // 后台按磁盘端点表重连各组
        _ = ResyncGroupsAfterRestartAsync();

        // True means Edge was launched. Group rejoin runs in the background, and its outcome is
        // reported only through the diagnostics steps.
        return await Task.FromResult(true); // 组重连在后台并发执行
    }

    /// <summary>
    /// Edge 重启后恢复组端点（对应 Electron resyncGroupEndpointsAfterEdgeRestart）。
    /// 读取持久化的组端点表 → 稍候 2 秒 → 逐组直连重连。
    /// </summary>
    private static async Task ResyncGroupsAfterRestartAsync()
    {
        try
        {
            var storedEndpoints = EdgeContextFiles.LoadGroupEndpoints();
            // An empty endpoint table still closes the "completed" diagnostics step, so a restart
            // flow that started one never stays open.
            if (storedEndpoints.Count == 0)
            {
                ReconnectDiagnosticsService.Step("completed", "组重同步完成");
                ReconnectDiagnosticsService.Complete("completed", "ok", "无需要重连的组");
                return;
            }

            // The 2-second pause gives the new Edge time to come up before the first group status
            // RPC.
            await Task.Delay(2000);

            foreach (var (dnetId, ovcAddr) in storedEndpoints)
            {
                // The bootstrap group is never dialed here, even when the endpoint table holds an
                // entry for it.
                if (dnetId == BootstrapDnetId) continue;

                ReconnectDiagnosticsService.Step("group_rejoin", $"正在重连组 {dnetId}", dnetId);
                ZalraDex.App.Services.Connections.SetConnectionLoading(dnetId, true);
                try
                {
                    var (connected, _) = GroupRpc.GroupIsConnected(dnetId);
                    if (connected)
                    {
                        ReconnectDiagnosticsService.Complete("group_rejoin", "skipped", $"组已连接，跳过", group: dnetId);
                        // 组在重启后仍在网：连接起始时间为 0 则补设，已非 0 则保留现值。
                        if (ZalraDex.App.Services.Polling.Current.InfoData.StartTime == 0)
                        {
                            ZalraDex.App.Services.Polling.SetConnectionStart(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        }
                        continue;
                    }
                    // Uses the stored address as it is, not the node table, and the default
                    // 15-second wait. A failure here does not queue the group for the background
                    // retry.
                    await ConnectGroupAsync(dnetId, ovcAddr);
                    ZalraDex.App.Services.Log.Info($"[edge-resync] 组 {dnetId} 已重连");
                    ReconnectDiagnosticsService.Complete("group_rejoin", "ok", $"组 {dnetId} 已重连", group: dnetId);
                    EventLog.Log("flow", $"组 {dnetId} 已重连");
                }
                catch (Exception ex)
                {
                    ZalraDex.App.Services.Log.Warn($"[edge-resync] 组 {dnetId} 重连失败: {ex.Message}");
                    ReconnectDiagnosticsService.Complete("group_rejoin", "failed", $"组 {dnetId} 重连失败", ex.Message, dnetId);
                }
                finally
                {
                    ZalraDex.App.Services.Connections.SetConnectionLoading(dnetId, false);
                }
            }
            ReconnectDiagnosticsService.Step("completed", "组重同步完成");
            // The count includes every stored entry, counting the skipped bootstrap entry and
            // groups that failed to rejoin.
            ReconnectDiagnosticsService.Complete("completed", "ok", $"组重同步完成（{storedEndpoints.Count} 个端点）");
        }
        catch (Exception ex)
        {
            ZalraDex.App.Services.Log.Error(ex, "[edge-resync] 组重同步异常");
        }
    }

    /// <summary>URL 连通性检测（对应 C++ checkUrl / Electron checkUrl）。超时 →false，从不抛错。</summary>
    private static async System.Threading.Tasks.Task<bool> CheckUrlAsync(string url, int timeoutSeconds)
    {
        try
        {
            // The 3-second token cancels first, since it is shorter than the shared client's
            // 10-second timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            using var resp = await Http.GetAsync(url, cts.Token);
            // Only a 2xx status counts as reachable. Redirects that end in an error status, 4xx
            // and 5xx all return false.
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            // Timeouts, DNS failures and cancellations all map to false, so the recovery loop can
            // treat any failure as "offline".
            return false;
        }
    }

    private const string ProbeUrl = "https://status.probe-host.example/";
    /// <summary>
    /// The fallback probe, tried only when ProbeUrl fails in the first reachability check. The
    /// confirmation check before a restart does not use it.
    /// </summary>
    private const string BaiduProbeUrl = "https://www.baidu.com";

    /// <summary>客户端节点 → GroupNode（复用已有模型）。</summary>
    internal static GroupNode ToGroupNode(ClientNode n)
    {
        // Copies the basic identity fields. MacLower is null for a blank MAC, so blank and missing
        // MACs look the same afterwards.
        var node = new GroupNode
        {
            Mac = n.Mac,
            MacLower = string.IsNullOrWhiteSpace(n.Mac) ? null : n.Mac.ToLowerInvariant(),
            Id = n.Id,
            IpAddress = n.IpAddress,
            NodeName = n.NodeName,
            Role = n.Role,
            NodeRole = n.NodeRole,
            Extra = n.Extra,
        };

        // 扩展字段经 GroupNode.ExtraString 从 Extra 读取。
        node.Ip = node.ExtraString("ip") is { } ip && ip != "--" ? ip : n.IpAddress;
        node.Ipdata = node.ExtraString("ipdata");
        node.Ipinf = node.ExtraString("ipinfo");
        node.Os = node.ExtraString("os");
        // createdBy is preferred and userName is the fallback. Values that are blank or whitespace
        // count as missing, so a node with createdBy " " and userName "u1" gets "u1".
        node.CreatedBy = FirstNonEmptyText(node.ExtraString("createdBy"), node.ExtraString("userName"));
        node.StatusName = node.ExtraString("statusName");
        node.ConnetStatus = node.ExtraString("connetStatus");
        node.Sockaddr = node.ExtraString("sockaddr");
        node.Subnet = node.ExtraString("subnet");
        node.BillingStatus = node.ExtraString("billingStatus");
        // The string fields above are still set when Extra is null. The raw value fields below
        // need Extra itself, so they stay unset.
        if (node.Extra == null) return node; // 无扩展字段
        if (node.Extra.TryGetValue("port", out var port))
        {
            node.Port = port;
        }
        if (node.Extra.TryGetValue("lancty", out var lancty))
        {
            node.Lancty = lancty;
        }
        if (node.Extra.TryGetValue("relayToTarget", out var relayToTarget))
        {
            node.RelayToTarget = relayToTarget;
        }
        // The first key present in this order wins. A node that has both updateTime and createTime
        // gets updateTime.
        foreach (var key in new[] { "heartTime", "lastOnlineTime", "lastOnlineAt",
                     "onlineTime", "updateTime", "updatedAt", "createTime" })
        {
            if (node.Extra.TryGetValue(key, out var heartTime))
            {
                node.HeartTime = heartTime;
                break;
            }
        }
        if (node.Extra.TryGetValue("expireTime", out var expireTime))
        {
            node.ExpireTime = expireTime;
        }
        return node;
    }

    /// <summary>
    /// Returns null when every value is null, empty or whitespace.
    /// </summary>
    private static string? FirstNonEmptyText(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>写入连接追踪日志。</summary>
    private static void ConnTrace(string message) => ConnectionTrace.Log(message);
}
