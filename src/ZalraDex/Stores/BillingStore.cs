/*
 * Keeps billing, payment and redeem-code UI state in one store and fills it from several server
 * sources: heartbeat payloads, the client node list, redeem responses and payment order queries.
 * Expiry status is computed against server time advanced by local elapsed time, so titlebar labels
 * keep moving between server syncs. Every async operation sets its loading flag and clears its
 * error before the request, writes the result or error message afterwards, and resets the flag in
 * finally. Node-list refreshes are throttled and share one in-flight task, while device loads are
 * guarded by an interlocked flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static ZalraDex.App.Services;
using ZalraDex.Models;
using ZalraDex.Services.Api;

namespace ZalraDex.Stores;

public sealed partial class BillingStore : Store<BillingState>
{
    public const string ChannelAlipay = "ALIPAY";
    public const string ChannelWechat = "WECHAT";
    /// <summary>
    /// Unit price per node, also the step and floor for payment amounts in CalculateAmount and
    /// NormalizeAlipayAmount.
    /// </summary>
    public const int PricePerNode = 5;

    private readonly BillingApi _api;
    /// <summary>
    /// A 0/1 flag set with Interlocked, so only one device load runs at a time.
    /// </summary>
    private int _devicesLoading;

    // Coalesce refreshes: calls inside the interval are skipped, and a refresh
    // already in flight is shared. Interval is 5 min.
    public const long BillingRefreshIntervalMs = 300_000;
    /// <summary>
    /// Measured in Environment.TickCount64 milliseconds, not wall-clock time. It is written only
    /// after a node request completes without an exception, so a failed request leaves it unchanged
    /// and the next call may retry at once.
    /// </summary>
    private long _lastBillingRefreshAtMs;
    /// <summary>
    /// Holds the last refresh task so that concurrent callers can await the same request instead of
    /// starting another.
    /// </summary>
    private volatile Task<bool> _billingRefreshTask;

    /// <summary>
    /// The store starts from an empty BillingState; nothing is remote until a payload or node list
    /// has been applied.
    /// </summary>
    public BillingStore(BillingApi api) : base(new BillingState())
    {
        _api = api;
    }

    public BillingState S => State;

    /// <summary>The titlebar tag shows only once the server's billing data is in.</summary>
    public bool ShouldShowTitlebarTag => State.HasRemoteBillingState;

    public long CurrentUtcSeconds
    {
        get
        {
            var s = State;
            // Server time plus whole seconds of local time since the sync. Example: ServerTime
            // 1000, synced at 50_000 ms, now 53_500 ms gives 1000 + 3500/1000 = 1003. Without a
            // sync it falls back to the local UTC clock.
            return s.ServerTime is { } t && s.ServerSyncedAtMs > 0
                ? t + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - s.ServerSyncedAtMs) / 1000
                : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }

    /// <summary>
    /// Clamped at zero, so an expired date or a missing expiry both read as 0 seconds left.
    /// </summary>
    public long RemainingSeconds =>
        State.ExpireTime is not { } expire ? 0 : Math.Max(0L, expire - CurrentUtcSeconds);

    /// <summary>
    /// Rounds partial days up: 90_000 seconds is 1.04 days and shows as 2.
    /// </summary>
    public long RemainingDays => (long)Math.Ceiling(RemainingSeconds / 86_400.0);

    /// <summary>
    /// 259_200 seconds is three days; anything under that, but still positive, is "expiring".
    /// </summary>
    public string TitlebarTone => State.Status == "EXPIRED" || RemainingSeconds <= 0
        ? "expired"
        : RemainingSeconds < 259_200 ? "expiring" : "ok";

    public string TitlebarText
    {
        get
        {
            if (!ShouldShowTitlebarTag) return string.Empty;
            // An explicit EXPIRED status wins even when the expiry date still lies in the future.
            if (State.Status == "EXPIRED" || RemainingSeconds <= 0) return "已过期";
            // Under a day, the label switches to hours, rounded up and at least 1: 5_000 seconds
            // becomes ceil(1.39) = 2 hours.
            return RemainingSeconds < 86_400
                ? $"剩余 {Math.Max(1L, (long)Math.Ceiling(RemainingSeconds / 3_600.0))}小时"
                : $"权益剩余 {RemainingDays}天";
        }
    }

    // Compact titlebar label.
    public string TitlebarCompactText
    {
        get
        {
            // Unlike TitlebarText, this label does not wait for HasRemoteBillingState, so it shows
            // values even before any server data has arrived.
            if (State.Status == "EXPIRED" || RemainingSeconds <= 0) return "0天";
            return RemainingSeconds < 86_400 ? "<1天" : $"{RemainingDays}天";
        }
    }

    public void OpenPayment() => Mutate(s => { s.PaymentVisible = true; s.PaymentError = string.Empty; });
    public void ClosePayment() => Mutate(s => s.PaymentVisible = false);

    /// <summary>
    /// Clears the order and its error, and puts the channel back to Alipay.
    /// </summary>
    public void ResetPaymentOrder() => Mutate(s =>
    {
        s.PaymentOrder = null;
        s.PaymentError = string.Empty;
        s.SelectedPayChannel = ChannelAlipay;
    });

    public void SetPayChannel(string channel) => Mutate(s => s.SelectedPayChannel = channel);
    public void SetSelectedDeviceId(string deviceId) => Mutate(s => s.SelectedDeviceId = deviceId);

    // Merge the heartbeat-normalized snapshot, deriving ACTIVE/EXPIRED when the
    // server omitted status but sent an expiry.
    public bool ApplyHeartbeatPayload(JsonElement payload)
    {
        var normalized = BillingPayload.FromJson(payload);
        if (normalized is null)
        {
            return false;
        }

        Mutate(s =>
        {
            // Only fields present in the payload overwrite state; a missing expiry keeps the
            // previous one.
            if (normalized.ExpireTime is { } expire)
            {
                s.ExpireTime = expire;
            }
            // The server time is stored before status is derived, so the expiry comparison below
            // uses the fresh value.
            if (normalized.ServerTime is { } server)
            {
                s.ServerTime = server;
                s.ServerSyncedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            // The comparison uses the stored server time as it is, not advanced by elapsed time;
            // the local clock is used only when no server time is stored.
            var serverTime = s.ServerTime ?? CurrentUtcSeconds;
            // A server-sent status is taken as is. Otherwise an expiry at or before server time
            // gives EXPIRED, and anything else gives ACTIVE, including a payload with no expiry at
            // all.
            s.Status = normalized.Status ?? (normalized.ExpireTime is { } e && e <= serverTime
                ? "EXPIRED"
                : "ACTIVE");
            s.HasRemoteBillingState = true;
        });
        return true;
    }

    // Reads the current device's expiry from the client node list, coalesced to
    // BillingRefreshIntervalMs and run off the UI thread.
    public Task<bool> RefreshBillingFromClientNodesAsync(
        string currentIp, string? machineID, string? currentNodeId,
        bool force = false, double minIntervalMs = BillingRefreshIntervalMs, CancellationToken ct = default)
    {
        // Skipped unless forced when less than minIntervalMs has passed since the last completed
        // request; with the 300_000 default, a call two minutes after a refresh returns false
        // without a request.
        if (!force && Environment.TickCount64 - Volatile.Read(ref _lastBillingRefreshAtMs) < minIntervalMs)
        {
            return Task.FromResult(false); // fresh enough — skip the request
        }

        var inFlight = _billingRefreshTask;
        // Only a task still running is shared; a finished one falls through and starts a new
        // refresh.
        if (inFlight is { IsCompleted: false })
        {
            return inFlight; // share the in-flight refresh
        }

        var task = Task.Run(async () =>
        {
            try
            {
                // Falls back to the locally computed machine id when the caller passes none.
                var resolvedMachineID = !string.IsNullOrEmpty(machineID)
                    ? machineID!
                    : ZalraDex.App.Services.MachineId.GetMachineId();
                var nodes = await _api.GetClientNodesRawAsync(ct);
                // A null IP is turned into an empty string before device matching.
                var applied = ApplyClientNodes(nodes, currentIp ?? string.Empty, resolvedMachineID, currentNodeId);
                // The timestamp is recorded even when nothing was applied, so an unmatched device
                // is not re-queried until the interval has passed.
                Volatile.Write(ref _lastBillingRefreshAtMs, Environment.TickCount64);
                return applied;
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as false rather than thrown, so callers polling
                // this never see an exception.
                ZalraDex.App.Services.Log.Warn($"计费状态回填失败（node/client）：{ex.Message}");
                return false;
            }
        }, ct);
        _billingRefreshTask = task;
        return task;
    }

    private bool ApplyClientNodes(
        List<JsonElement> nodes,
        string currentIp,
        string machineID,
        string? currentNodeId)
    {
        // Builds the device list only to find which node is the current one; memos are not needed
        // here, so null is passed.
        var current = RechargeDevice.FromNodes(nodes, currentIp, machineID, currentNodeId, null)
            .FirstOrDefault(d => d.IsCurrent);
        if (current is null)
        {
            return false; // current device not in the node list
        }
        // Finds the raw JSON for that node by comparing any of its id fields to the device id,
        // case-sensitively, so the full billing payload can be parsed.
        var raw = nodes.FirstOrDefault(n =>
            n.ValueKind == JsonValueKind.Object &&
            string.Equals(BillingJson.Str(n, "featureobjId", "id", "nodeId", "nodeID"), current.Id, StringComparison.Ordinal));
        var billing = BillingPayload.FromJson(raw);
        // A node without an expiry leaves state untouched and reports false.
        if (billing is not { ExpireTime: not null })
        {
            return false;
        }

        Mutate(s =>
        {
            // Unlike ApplyHeartbeatPayload, status is derived before ServerTime is updated, so the
            // comparison uses the previous server time.
            var serverTime = s.ServerTime ?? CurrentUtcSeconds;
            s.Status = billing.Status ?? (billing.ExpireTime is { } expire && expire <= serverTime
                ? "EXPIRED"
                : "ACTIVE");
            s.ExpireTime = billing.ExpireTime;
            if (billing.ServerTime is { } server)
            {
                s.ServerTime = server;
                s.ServerSyncedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            s.HasRemoteBillingState = true;
        });
        return true;
    }

    public async Task<IReadOnlyList<RechargeDevice>> LoadRechargeDevicesAsync(
        string currentIp, string? machineID, string? currentNodeId, bool force = false, CancellationToken ct = default)
    {
        // A call made while another load runs returns the current list immediately instead of
        // waiting for it.
        if (Interlocked.CompareExchange(ref _devicesLoading, 1, 0) != 0)
        {
            return State.RechargeDevices;
        }
        // Once the list is loaded it is served from state unless force is set.
        if (!force && State.RechargeDevicesLoaded)
        {
            // Restore the flag — no load was started this call.
            Volatile.Write(ref _devicesLoading, 0);
            return State.RechargeDevices;
        }

        Mutate(s => { s.RechargeDevicesLoading = true; s.RechargeDevicesError = string.Empty; });
        try
        {
            List<JsonElement> nodes;
            try
            {
                nodes = await _api.GetClientNodesRawAsync(ct);
                var devices = RechargeDevice.FromNodes(
                    nodes, currentIp, machineID, currentNodeId, BuildMemoLookup());
                // The device list and the current device's expiry are written in one mutation.
                // Billing state changes only when the current device carries an expiry.
                Mutate(s =>
                {
                    s.RechargeDevices = devices;
                    s.RechargeDevicesLoaded = true;
                    var current = devices.FirstOrDefault(d => d.IsCurrent);
                    if (current?.ExpireTime is not null)
                    {
                        // Derived against UtcSecondsOf(s), the state passed to the mutation, using
                        // the same rule as the heartbeat path.
                        s.Status = string.IsNullOrEmpty(current.Status)
                            ? (current.ExpireTime <= UtcSecondsOf(s) ? "EXPIRED" : "ACTIVE")
                            : current.Status;
                        s.ExpireTime = current.ExpireTime;
                        s.HasRemoteBillingState = true;
                    }
                });
                return devices;
            }
            catch (Exception ex)
            {
                Mutate(s =>
                {
                    // On failure the list is emptied and marked not loaded, so the next call
                    // fetches again; the exception is still rethrown to the caller.
                    s.RechargeDevices = new List<RechargeDevice>();
                    s.RechargeDevicesLoaded = false;
                    s.RechargeDevicesError = string.IsNullOrEmpty(ex.Message) ? "无法加载设备列表" : ex.Message;
                });
                throw;
            }
        }
        finally
        {
            // Clears both the guard flag and the visible loading flag, whether the load succeeded
            // or failed.
            Volatile.Write(ref _devicesLoading, 0);
            Mutate(s => s.RechargeDevicesLoading = false);
        }
    }

    // Walk the cached home groups and map both EffectiveMac and Ip to the
    // node's non-empty memo; the first memo for a key wins.
    private static IReadOnlyDictionary<string, string> BuildMemoLookup()
    {
        // Keys are case-insensitive, so a MAC in upper or lower case finds the same memo.
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no cached home groups the lookup is empty and devices get no memo.
        if (PageCache.Home.Groups is not List<GroupItem> groups)
        {
            return lookup;
        }
        foreach (var group in groups)
        {
            if (group.Nodes is not { Count: > 0 })
            {
                continue;
            }
            foreach (var node in group.Nodes)
            {
                // Nodes whose memo is empty or only whitespace add no entries.
                var memo = (node.Memo ?? string.Empty).Trim();
                if (memo.Length == 0)
                {
                    continue;
                }
                var mac = (node.EffectiveMac ?? string.Empty).Trim();
                // Ip is preferred; IpAddress is used only when Ip is null or empty.
                var ip = (string.IsNullOrEmpty(node.Ip) ? node.IpAddress ?? string.Empty : node.Ip).Trim();
                // Earlier nodes win: a later node with the same MAC or IP does not overwrite the
                // memo.
                if (mac.Length > 0 && !lookup.ContainsKey(mac))
                {
                    lookup[mac] = memo;
                }
                if (ip.Length > 0 && !lookup.ContainsKey(ip))
                {
                    lookup[ip] = memo;
                }
            }
        }
        return lookup;
    }

    public async Task<IReadOnlyList<RedeemCode>> LoadRedeemCodesAsync(
        int pageNum = 1, int pageSize = 100, CancellationToken ct = default)
    {
        // No loaded flag exists for codes, so each call fetches the requested page again.
        Mutate(s => { s.RedeemCodesLoading = true; s.RedeemCodesError = string.Empty; });
        try
        {
            JsonElement raw;
            try
            {
                raw = await _api.GetRedeemCodePageAsync(pageNum, pageSize, ct);
                var codes = RedeemCode.FromPage(raw);
                Mutate(s => s.RedeemCodes = codes);
                return codes;
            }
            catch (Exception ex)
            {
                Mutate(s =>
                {
                    // A failed load empties the list before rethrowing, so stale codes are not
                    // left on screen.
                    s.RedeemCodes = new List<RedeemCode>();
                    s.RedeemCodesError = string.IsNullOrEmpty(ex.Message) ? "无法加载兑换码库存" : ex.Message;
                });
                throw;
            }
        }
        finally
        {
            Mutate(s => s.RedeemCodesLoading = false);
        }
    }

    public async Task<RedeemCodeDetail> GetRedeemCodeDetailAsync(string code, CancellationToken ct = default)
    {
        var raw = await _api.GetRedeemCodeDetailAsync(code, ct);
        // Validation is left to RedeemCodeDetail.Validate, which receives the requested code
        // alongside the response.
        return RedeemCodeDetail.Validate(raw, code);
    }

    // Redeem to the current client node; the expiry comes back in the redeem
    // response (no refetch needed).
    public async Task<JsonElement> RedeemCodeToDeviceAsync(
        string code, string clientId, int days, CancellationToken ct = default)
    {
        // Null input is treated as empty and then trimmed, so whitespace-only values fail the
        // checks below.
        var cleanCode = (code ?? string.Empty).Trim();
        var cleanClient = (clientId ?? string.Empty).Trim();
        // These checks throw before any state change, so a validation error leaves RedeemingCode
        // and PaymentError untouched.
        if (cleanCode.Length == 0)
        {
            throw new ApiException("请输入兑换码");
        }
        if (cleanClient.Length == 0)
        {
            throw new ApiException("当前设备节点不存在，请重新登录后再试");
        }
        if (days <= 0)
        {
            throw new ApiException("兑换码缺少可增加天数");
        }

        Mutate(s => { s.RedeemingCode = true; s.PaymentError = string.Empty; });
        try
        {
            var raw = await _api.RedeemCodeToDeviceAsync(cleanCode, cleanClient, days, ct);
            // The response is applied as a heartbeat payload; if it cannot be parsed, state is
            // left unchanged but the raw response is still returned.
            ApplyHeartbeatPayload(raw);
            return raw;
        }
        catch (Exception ex)
        {
            // Redeem failures share PaymentError with order creation.
            Mutate(s => s.PaymentError = string.IsNullOrEmpty(ex.Message) ? "兑换失败，请稍后重试" : ex.Message);
            throw;
        }
        finally
        {
            Mutate(s => s.RedeemingCode = false);
        }
    }

    // Devices × nodes × price per node, never below one node's price.
    public static double CalculateAmount(int deviceCount = 1, int nodeCount = 1)
        => Math.Max(PricePerNode, Math.Max(1, deviceCount) * (double)Math.Max(1, nodeCount) * PricePerNode);

    // Rounds up to a multiple of ¥5; below 1 or NaN/invalid falls back to ¥5.
    public static double NormalizeAlipayAmount(double amount)
        => double.IsFinite(amount) && amount >= 1
            ? Math.Ceiling(amount / PricePerNode) * PricePerNode
            : PricePerNode;

    public async Task<PaymentOrder> CreateAlipayOrderAsync(double amount, string userId, CancellationToken ct = default)
    {
        Mutate(s => { s.CreatingOrder = true; s.PaymentError = string.Empty; });
        try
        {
            // The amount is normalized before it is sent, so the order may be for more than the
            // caller asked.
            var raw = await _api.CreateAlipayRechargeAsync(NormalizeAlipayAmount(amount), userId, ct);
            var order = PaymentOrder.FromJson(raw);
            // The parsed order is stored without a success check, unlike the WeChat path.
            Mutate(s => s.PaymentOrder = order);
            return order;
        }
        catch (Exception ex)
        {
            Mutate(s => s.PaymentError = string.IsNullOrEmpty(ex.Message) ? "创建订单失败" : ex.Message);
            throw;
        }
        finally
        {
            Mutate(s => s.CreatingOrder = false);
        }
    }

    // A paid result flips local status; callers own the poll loop.
    public async Task<OrderQueryResult> QueryAlipayOrderAsync(string orderNo, CancellationToken ct = default)
    {
        // An empty order number returns an unpaid result without a request.
        if (string.IsNullOrEmpty(orderNo))
        {
            return new OrderQueryResult(false, string.Empty);
        }
        var result = OrderQueryResult.FromJson(await _api.GetAlipayOrderAsync(orderNo, ct));
        if (result.Paid)
        {
            // Only the status changes on payment; the expiry stays until a later heartbeat or node
            // refresh supplies it.
            Mutate(s => s.Status = "ACTIVE");
        }
        return result;
    }

    public async Task<PaymentOrder> CreateWechatOrderAsync(
        double amount, string remark, bool trackInStore = true, CancellationToken ct = default)
    {
        Mutate(s => { s.CreatingOrder = true; s.PaymentError = string.Empty; });
        try
        {
            // The amount is sent as given, without the Alipay normalization.
            var raw = await _api.CreateWechatRechargeAsync(amount, remark, ct);
            var order = PaymentOrder.FromJson(BillingJson.UnwrapFirst(raw));
            // A response that parses but reports failure, or lacks an order number or QR content,
            // is turned into an ApiException so the catch below records it as PaymentError.
            if (!order.Success)
            {
                throw new ApiException(string.IsNullOrEmpty(order.Message) ? "创建微信支付订单失败" : order.Message);
            }
            if (order.OrderNo.Length == 0 || order.PayUrl.Length == 0)
            {
                throw new ApiException("WeChat payment order is missing order number or QR content");
            }
            // With trackInStore false the order is only returned, but CreatingOrder and
            // PaymentError are still updated.
            if (trackInStore)
            {
                Mutate(s => s.PaymentOrder = order);
            }
            return order;
        }
        catch (Exception ex)
        {
            Mutate(s => s.PaymentError = string.IsNullOrEmpty(ex.Message) ? "创建微信支付订单失败" : ex.Message);
            throw;
        }
        finally
        {
            Mutate(s => s.CreatingOrder = false);
        }
    }

    /// <summary>
    /// Read-only: nothing in state changes, even for a paid order; a failed query throws.
    /// </summary>
    public async Task<PaymentOrder> QueryWechatOrderAsync(string orderNo, CancellationToken ct = default)
    {
        var order = PaymentOrder.FromJson(BillingJson.UnwrapFirst(await _api.GetWechatOrderAsync(orderNo, ct)));
        if (!order.Success)
        {
            throw new ApiException(string.IsNullOrEmpty(order.Message) ? "查询支付状态失败" : order.Message);
        }
        return order;
    }

    /// <summary>
    /// Same formula as CurrentUtcSeconds, but computed from the state passed in rather than from
    /// the store's State.
    /// </summary>
    private static long UtcSecondsOf(BillingState s) =>
        s.ServerTime is { } t && s.ServerSyncedAtMs > 0
            ? t + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - s.ServerSyncedAtMs) / 1000
            : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
