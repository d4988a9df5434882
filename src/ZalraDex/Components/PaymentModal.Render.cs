/*
 * Loads, shows and updates the state of a recharge dialog: buying redeem codes by WeChat Pay or
 * Alipay, checking single typed codes, and importing batches of codes. Render creates all hook
 * state, copies every setter into a field so that background tasks can update the view after
 * Render has returned, starts the initial load on mount, and memoizes the view. Each payment poll
 * queries its order every two seconds until it is paid, fails too often or times out. A paid order
 * then reloads codes and devices. Three token sources, one per background activity, are each
 * replaced on start and cleared on cancel, so only the newest task of each kind stays live.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Models;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;
using Services = ZalraDex.App.Services;

/// <summary>充值页：充值下单 + 核销码查看 + 兑换码管理。</summary>
internal sealed partial class PaymentModal : Component
{
    /// <summary>
    /// The delay comes before each query, so the first status check happens two seconds after
    /// polling starts.
    /// </summary>
    private const int PollIntervalMs = 2000;
    /// <summary>
    /// 300000 ms is five minutes, measured from the start of polling. The check runs after each
    /// query, so the real cut-off can run past this by about one interval plus one query.
    /// </summary>
    private const int WechatTimeoutMs = 300000;
    /// <summary>
    /// 900000 ms is fifteen minutes, timed the same way as the WeChat limit.
    /// </summary>
    private const int AlipayTimeoutMs = 900000;
    /// <summary>
    /// The counter is never reset after a good query, so five failures spread over one loop's life
    /// also end polling.
    /// </summary>
    private const int MaxQueryFailures = 5;
    /// <summary>
    /// Debounce before a typed code is queried: a new keystroke within this window cancels the
    /// pending query.
    /// </summary>
    private const int ManualLookupDelayMs = 350;
    private const int CopiedResetMs = 1200;
    private const string MonoFont = "Cascadia Mono, Consolas";

    /// <summary>
    /// Covers the ASCII comma and semicolon, their full-width forms, and both line-break
    /// characters.
    /// </summary>
    private static readonly char[] ManualCodeSeparators = { ',', '，', ';', '；', '\n', '\r' };

    /// <summary>
    /// These lookup results are written as plain fields, not through a state setter. The view only
    /// picks them up on the render triggered by the loading setter that follows them.
    /// </summary>
    private int _lookupDetailDays;
    private string _lookupDetailCode = string.Empty;
    /// <summary>
    /// Each source belongs to the task it was created for. The Cancel methods swap it out and
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? _wechatCts;
    private CancellationTokenSource? _alipayCts;
    private CancellationTokenSource? _lookupCts;
    /// <summary>
    /// Static, so it is shared by every instance. A failed read is stored as an empty string, so
    /// the read is not tried again.
    /// </summary>
    private static string? _machineIdCache;

    /// <summary>
    /// No-op defaults mean that calls made before the first render change nothing.
    /// </summary>
    private Action<string> _setActiveTab = _ => { };
    private Action<int> _setQuantity = _ => { };
    private Action<string> _setPayError = _ => { };
    private Action<string> _setPaymentMessage = _ => { };
    private Action<bool> _setPayQrVisible = _ => { };
    private Action<string> _setQrPath = _ => { };
    private Action<string> _setOrderNo = _ => { };
    private Action<bool> _setChecking = _ => { };
    private Action<bool> _setPaymentPaid = _ => { };
    private Action<string> _setCodeFilter = _ => { };
    private Action<int> _setDaysFilter = _ => { };
    private Action<List<string>> _setSelectedCodes = _ => { };
    private Action<List<ManualCodeEntry>> _setManualEntries = _ => { };
    private Action<string> _setManualInput = _ => { };
    private Action<bool> _setLookupLoading = _ => { };
    private Action<string> _setLookupError = _ => { };
    private Action<string> _setCopiedCode = _ => { };
    private Action<(bool success, string text)?> _setRedeemFeedback = _ => { };
    /// <summary>
    /// Mirrors of hook state that async code reads between renders. The values captured in a
    /// closure would be stale, so the wrapped setters in Render update these first.
    /// </summary>
    private List<string> _selectedCodes = new();
    private List<ManualCodeEntry> _manualEntries = new();
    private string _copiedCode = string.Empty;

    // 颜色在渲染时经 Col 取值，跟随主题切换
    private static string MaskColor => Col.Of("#73020617");

    private static string Sky50 => Col.Of("#F0F9FF");
    private static string Sky100 => Col.Of("#E0F2FE");
    private static string Sky200 => Col.Of("#BAE6FD");
    private static string Sky300 => Col.Of("#7DD3FC");
    private static string Sky400 => Col.Of("#38BDF8");
    private static string Sky600 => Col.Tt("#0284C7");
    private static string Sky700 => Col.Tt("#0369A1");
    private static string Sky800 => Col.Tt("#075985");
    private static string Slate50 => Col.Of("#F8FAFC");
    private static string Emerald50 => Col.Of("#ECFDF5");
    private static string Emerald100 => Col.Of("#D1FAE5");
    private static string Emerald600 => Col.Tt("#059669");
    private static string Emerald700 => Col.Tt("#047857");
    private static string Amber600 => Col.Tt("#D97706");
    private static string Amber700 => Col.Tt("#B45309");
    /// <summary>
    /// Unlike its neighbours, this is a compile-time constant and is not routed through Col.
    /// </summary>
    private const string Rose500 = "#F43F5E";
    private static string Rose600 => Col.Tt("#E11D48");
    private static string Rose700 => Col.Tt("#BE123C");
    private static string Red50 => Col.Of("#FEF2F2");
    private static string Red100 => Col.Of("#FEE2E2");
    private static string Red600 => Col.Tt("#DC2626");

    /// <summary>
    /// Hooks must be called in the same order on every render. The setter fields are reassigned
    /// each time, so background tasks always hold the latest setters.
    /// </summary>
    public override Element Render()
    {
        var (activeTab, setActiveTab) = UseState("buy");
        var (quantity, setQuantity) = UseState(1);
        var (payError, setPayError) = UseState(string.Empty);
        var (paymentMessage, setPaymentMessage) = UseState(string.Empty);
        var (payQrVisible, setPayQrVisible) = UseState(false);
        var (qrPath, setQrPath) = UseState(string.Empty);
        var (orderNo, setOrderNo) = UseState(string.Empty);
        var (checking, setChecking) = UseState(false);
        var (paymentPaid, setPaymentPaid) = UseState(false);
        var (codeFilter, setCodeFilter) = UseState("unused");
        var (daysFilter, setDaysFilter) = UseState(0);
        var (selectedCodes, setSelectedCodes) = UseState(new List<string>());
        var (manualEntries, setManualEntries) = UseState(new List<ManualCodeEntry>());
        var (manualInput, setManualInput) = UseState(string.Empty);
        var (lookupLoading, setLookupLoading) = UseState(false);
        var (lookupError, setLookupError) = UseState(string.Empty);
        var (copiedCode, setCopiedCode) = UseState(string.Empty);
        var (redeemFeedback, setRedeemFeedback) = UseState<(bool success, string text)?>(null);

        _setActiveTab = setActiveTab;
        _setQuantity = setQuantity;
        _setPayError = setPayError;
        _setPaymentMessage = setPaymentMessage;
        _setPayQrVisible = setPayQrVisible;
        _setQrPath = setQrPath;
        _setOrderNo = setOrderNo;
        _setChecking = setChecking;
        _setPaymentPaid = setPaymentPaid;
        _setCodeFilter = setCodeFilter;
        _setDaysFilter = setDaysFilter;
        // The mirror field is updated before the state setter, so code that runs right after the
        // call already sees the new list.
        _setSelectedCodes = v => { _selectedCodes = v; setSelectedCodes(v); };
        _setManualEntries = v => { _manualEntries = v; setManualEntries(v); };
        _setManualInput = setManualInput;
        _setLookupLoading = setLookupLoading;
        _setLookupError = setLookupError;
        _setCopiedCode = v => { _copiedCode = v; setCopiedCode(v); };
        _setRedeemFeedback = setRedeemFeedback;

        // 挂载时执行一次（空依赖）
        UseEffect(() =>
        {
            // Fire-and-forget. The cleanup below cancels both payment polls and any pending lookup
            // when the component unmounts.
            _ = LoadInitialAsync();
            return () =>
            {
                CancelWechatPolling();
                CancelAlipayPolling();
                CancelLookup();
            };
        }, Array.Empty<object>());

        // 最后一维是主题版本，换肤时保证重新渲染。
        return Memo(rc => RenderUncached(rc, new View(activeTab, quantity, payError, paymentMessage, payQrVisible, qrPath,
                orderNo, checking, paymentPaid, codeFilter, daysFilter, selectedCodes, manualEntries, manualInput,
                lookupLoading, lookupError, redeemFeedback)),
            activeTab, quantity, payError, paymentMessage, payQrVisible, qrPath, orderNo, checking, paymentPaid,
            codeFilter, daysFilter, selectedCodes, manualEntries, manualInput, lookupLoading, lookupError,
            copiedCode, redeemFeedback, ThemeService.Version, Services.Billing.Version);
    }

    // ---------- 生命周期副作用 ----------

    private async Task LoadInitialAsync()
    {
        // The device list and the redeem code stock load in separate try blocks, so a failure in
        // one does not stop the other. Each failure is logged and shown as a toast.
        var user = Services.Users.Current;
        try
        {
            await Services.Billing.LoadRechargeDevicesAsync(user.Ip, MachineIdSafe(), CurrentNodeIdSafe());
        }
        catch (Exception ex)
        {
            Services.Log.Error(ex, "加载设备列表失败");
            Services.Toasts.Error(ex.Message, "加载设备列表失败");
        }
        try { await Services.Billing.LoadRedeemCodesAsync(1, 100); }
        catch (Exception ex)
        {
            Services.Log.Error(ex, "加载兑换码库存失败");
            Services.Toasts.Error(ex.Message, "加载兑换码库存失败");
        }
        // 设备已加载但 selectedDeviceId 仍是旧值时，强制切到默认设备
        EnsureDefaultDevice();
    }

    /// <summary>
    /// Same as the device part of the initial load, but passes force: true and ends by checking the
    /// selection again.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        try
        {
            var user = Services.Users.Current;
            await Services.Billing.LoadRechargeDevicesAsync(user.Ip, MachineIdSafe(), CurrentNodeIdSafe(), force: true);
        }
        catch (Exception ex)
        {
            Services.Log.Error(ex, "刷新设备列表失败");
            Services.Toasts.Error(ex.Message, "刷新设备列表失败");
        }
        EnsureDefaultDevice();
    }

    /// <summary>把 selectedDeviceId 校正到设备列表的"当前设备"或第一台。</summary>
    private void EnsureDefaultDevice()
    {
        // Keeps the selection if it still matches a device. Otherwise it picks the device marked
        // current, or else the first one. Example: with devices A and B, B current, and "X"
        // selected, B is chosen. With no current device, A is chosen.
        var store = Services.Billing;
        var devices = store.S.RechargeDevices;
        if (devices.Count == 0) return;
        var selectedId = store.S.SelectedDeviceId;
        if (devices.Any(d => d.Id == selectedId)) return;
        var pick = devices.FirstOrDefault(d => d.IsCurrent) ?? devices[0];
        store.SetSelectedDeviceId(pick.Id);
    }

    /// <summary>
    /// Callers pass CancellationToken.None, so the reload finishes even though the poll that called
    /// it has just cancelled its own token. Failures here are only logged, with no toast.
    /// </summary>
    private async Task ReloadAfterPaymentAsync(CancellationToken ct)
    {
        try { await Services.Billing.LoadRedeemCodesAsync(1, 100, ct); }
        catch (Exception ex) { Services.Log.Error(ex, "支付后刷新兑换码失败"); }
        try
        {
            var user = Services.Users.Current;
            await Services.Billing.LoadRechargeDevicesAsync(user.Ip, MachineIdSafe(), CurrentNodeIdSafe(), force: true, ct: ct);
        }
        catch (Exception ex) { Services.Log.Error(ex, "支付后刷新设备权益失败"); }
        EnsureDefaultDevice();
    }

    // ---------- 微信支付轮询 ----------

    private void StartWechatPolling(string orderNo)
    {
        // Cancels any earlier loop first, so at most one WeChat poll runs. The new source is
        // stored before the loop starts.
        CancelWechatPolling();
        var cts = new CancellationTokenSource();
        _wechatCts = cts;
        _ = PollWechatAsync(orderNo, cts.Token);
    }

    private async Task PollWechatAsync(string orderNo, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollIntervalMs, ct);
                var order = await Services.Billing.QueryWechatOrderAsync(orderNo);
                // On payment: mark the order paid, stop checking, end this poll, and move to the
                // redeem tab filtered to unused codes. The reload then runs.
                if (order.Paid)
                {
                    _setPaymentPaid(true);
                    _setChecking(false);
                    CancelWechatPolling();
                    _setActiveTab("redeem");
                    _setCodeFilter("unused");
                    Services.Toasts.Success("兑换码已生成，可在库存中选择后充值", "微信支付成功", 2000);
                    await ReloadAfterPaymentAsync(CancellationToken.None);
                    break;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Services.Log.Error(ex, "查询微信支付状态失败");
                if (++failures >= MaxQueryFailures)
                {
                    _setPayError("查询支付状态失败，请稍后重试");
                    ResetWechatPaymentState(keepError: true);
                    break;
                }
            }
            // Checked after failed queries too, so repeated errors below the failure limit still
            // stop at the timeout.
            if (sw.ElapsedMilliseconds >= WechatTimeoutMs)
            {
                _setPayError("微信支付确认已超时，请重新下单或稍后在充值记录中查看。");
                ResetWechatPaymentState(keepError: true);
                break;
            }
        }
    }

    /// <summary>
    /// Ends polling and returns the dialog to its pre-order state by hiding the QR code and
    /// clearing the order number. keepError leaves the last error visible.
    /// </summary>
    private void ResetWechatPaymentState(bool keepError)
    {
        CancelWechatPolling();
        _setPayQrVisible(false);
        _setChecking(false);
        _setPaymentPaid(false);
        _setOrderNo(string.Empty);
        if (!keepError) _setPayError(string.Empty);
    }

    // ---------- 支付宝支付轮询 ----------

    private void StartAlipayPolling(string orderNo)
    {
        // Same single-loop rule as the WeChat poll, using its own token source.
        CancelAlipayPolling();
        var cts = new CancellationTokenSource();
        _alipayCts = cts;
        _ = PollAlipayAsync(orderNo, cts.Token);
    }

    /// <summary>
    /// Unlike the WeChat poll, this reports progress through the payment message and leaves the
    /// tab, the QR code and the order number unchanged. On success the message is shown before and
    /// after the reload.
    /// </summary>
    private async Task PollAlipayAsync(string orderNo, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollIntervalMs, ct);
                var order = await Services.Billing.QueryAlipayOrderAsync(orderNo);
                if (order.Paid)
                {
                    CancelAlipayPolling();
                    _setPaymentMessage("支付宝支付成功，正在刷新兑换码和设备权益...");
                    await ReloadAfterPaymentAsync(CancellationToken.None);
                    _setPaymentMessage("支付成功，兑换码已生成，请选择兑换码后充值到设备");
                    Services.Toasts.Success("兑换码已生成，可在库存中选择后充值", "支付宝支付成功", 2000);
                    break;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Services.Log.Error(ex, "查询支付宝支付状态失败");
                if (++failures >= MaxQueryFailures)
                {
                    _setPaymentMessage(string.Empty);
                    _setPayError("查询支付宝支付状态失败，请稍后重试或查看充值记录。");
                    break;
                }
            }
            // On timeout only the message is cleared and an error is set. No other payment state
            // is reset here.
            if (sw.ElapsedMilliseconds >= AlipayTimeoutMs)
            {
                _setPaymentMessage(string.Empty);
                _setPayError("支付宝支付确认已超时，请稍后在充值记录中查看订单状态。");
                break;
            }
        }
    }

    /// <summary>
    /// Interlocked.Exchange takes the source out of the field before cancelling it, so each source
    /// is cancelled once and a second call finds null.
    /// </summary>
    private void CancelWechatPolling() => Interlocked.Exchange(ref _wechatCts, null)?.Cancel();
    private void CancelAlipayPolling() => Interlocked.Exchange(ref _alipayCts, null)?.Cancel();
    private void CancelLookup() => Interlocked.Exchange(ref _lookupCts, null)?.Cancel();

    // ---------- 手动兑换码查验 ----------

    private void ScheduleManualLookup(string code)
    {
        // Every call cancels the previous lookup and clears the stored result. Example: typing
        // "AB" and then "ABC" within 350 ms cancels the "AB" query during its delay, so only "ABC"
        // reaches the service.
        CancelLookup();
        _lookupDetailCode = string.Empty;
        _lookupDetailDays = 0;
        // An empty code, or one already picked from the stock, needs no query: the loading and
        // error states are just cleared.
        if (code.Length == 0 || IsAlreadySelected(code))
        {
            _setLookupLoading(false);
            _setLookupError(string.Empty);
            return;
        }
        var cts = new CancellationTokenSource();
        _lookupCts = cts;
        _setLookupLoading(true);
        _setLookupError(string.Empty);
        _ = LookupDraftAsync(code, cts.Token);
    }

    /// <summary>
    /// Reads the mirror field, not hook state, and compares without regard to case.
    /// </summary>
    private bool IsAlreadySelected(string code)
        => _selectedCodes.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));

    private async Task LookupDraftAsync(string code, CancellationToken ct)
    {
        try
        {
            await Task.Delay(ManualLookupDelayMs, ct);
            var result = await Services.Billing.GetRedeemCodeDetailAsync(code, ct);
            _lookupDetailCode = result.Code;
            _lookupDetailDays = result.Days;
            // Loading is switched off only after both result fields are set, so the render it
            // triggers shows both.
            _setLookupLoading(false);
        }
        catch (OperationCanceledException) { /* 输入变更 */ }
        catch (Exception ex)
        {
            _lookupDetailCode = string.Empty;
            _lookupDetailDays = 0;
            _setLookupLoading(false);
            _setLookupError(string.IsNullOrEmpty(ex.Message) ? "兑换码查询失败" : ex.Message);
        }
    }

    // ---------- 兑换码导入（手动 / 粘贴批量）----------

    private void AddManualCodeEntries(string[] codes)
    {
        // Trims each code and skips blanks and duplicates, ignoring case. Duplicates are checked
        // against existing entries and earlier codes in the same batch. Example: with "AAA"
        // present and input " aaa", "BBB", "", "bbb", only BBB is added and looked up.
        var entries = _manualEntries;
        var merged = new List<ManualCodeEntry>(entries);
        var toLookup = new List<(string Id, string Code)>();
        foreach (var raw in codes)
        {
            var code = raw.Trim();
            if (code.Length == 0) continue;
            if (merged.Any(e => string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase))) continue;
            var selected = IsAlreadySelected(code);
            var error = selected ? "该兑换码已从左侧库存选择" : string.Empty;
            var id = Guid.NewGuid().ToString("N");
            // Days starts at 0. An entry is loading exactly when it has no error, so codes already
            // selected are added with an error and never queried.
            merged.Add(new ManualCodeEntry(id, code, 0, error.Length == 0, error));
            if (error.Length == 0) toLookup.Add((id, code));
        }
        // merged only grows, so an equal count means every code was skipped and no state update is
        // needed.
        if (merged.Count == entries.Count) return;       // 没有新增
        _setManualEntries(merged);

        // Lookups start only after the new list is stored, so each patch finds its entry in the
        // mirror.
        foreach (var (entryId, code) in toLookup)
            _ = LookupManualEntryAsync(entryId, code);
    }

    /// <summary>
    /// Not debounced and not cancellable. The result is matched by entry id, so a reply for an
    /// entry removed in the meantime changes nothing.
    /// </summary>
    private async Task LookupManualEntryAsync(string entryId, string code)
    {
        try
        {
            var result = await Services.Billing.GetRedeemCodeDetailAsync(code, default);
            PatchManualEntry(entryId, e => e with { Days = result.Days, Loading = false, Error = string.Empty });
        }
        catch (Exception ex)
        {
            PatchManualEntry(entryId, e => e with { Loading = false, Error = string.IsNullOrEmpty(ex.Message) ? "兑换码查询失败" : ex.Message });
        }
    }

    private void PatchManualEntry(string entryId, Func<ManualCodeEntry, ManualCodeEntry> patch)
    {
        // Rebuilds from the current mirror rather than a captured list, so patches from several
        // lookups all accumulate.
        _setManualEntries(_manualEntries.Select(e => e.Id == entryId ? patch(e) : e).ToList());
    }

    private void RemoveManualCodeEntry(string entryId)
        => _setManualEntries(_manualEntries.Where(e => e.Id != entryId).ToList());

    /// <summary>
    /// Clears the badge only if the same code is still marked as copied. Example: copying A and
    /// then B within 1.2 s leaves B's badge when A's timer fires.
    /// </summary>
    private async Task ResetCopiedLaterAsync(string code)
    {
        try
        {
            await Task.Delay(CopiedResetMs);
            if (string.Equals(_copiedCode, code, StringComparison.Ordinal)) _setCopiedCode(string.Empty);
        }
        catch { /* 取消 */ }
    }

    // ---------- 杂项 ----------

    internal static void ClosePayment() => Services.Billing.ClosePayment();

    private static string MachineIdSafe()
    {
        // A null result from GetMachineId is not cached, so the read is retried on the next call.
        if (_machineIdCache is not null) return _machineIdCache;
        try { _machineIdCache = Services.MachineId.GetMachineId(); }
        catch (Exception ex) { Services.Log.Error(ex, "读取机器码失败"); _machineIdCache = string.Empty; }
        return _machineIdCache!;
    }

    private static string CurrentNodeIdSafe()
    {
        // Returns an empty string when the user has no current node.
        var node = Services.Users.Current.CurrentNode;
        return node.HasValue ? BillingJson.Str(node.Value, "featureobjId", "id") : string.Empty;
    }

    private static string GetBillingUserId(UserInfo user)
    {
        // Tries "userId" and then "featureobjId" in Extra, taking the first non-empty string
        // value. Non-string values are ignored. Example: userId 42 (a number) with featureobjId
        // "f1" gives "f1". If neither key yields a value, it falls back to UserName, then
        // Username, then an empty string.
        if (user.Extra is { } extra)
        {
            foreach (var key in new[] { "userId", "featureobjId" })
            {
                if (extra.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    if (!string.IsNullOrEmpty(s)) return s!;
                }
            }
        }
        return user.UserName ?? user.Username ?? string.Empty;
    }

    private static string WriteQrPng(string content)
    {
        // Uses error correction level M and 20 pixels per module. The PNG goes to a fixed temp
        // file name, replaced on every call, and is returned as a file URI.
        using var generator = new QRCoder.QRCodeGenerator();
        using var data = generator.CreateQrCode(content, QRCoder.QRCodeGenerator.ECCLevel.M);
        using var qr = new QRCoder.PngByteQRCode(data);
        var bytes = qr.GetGraphic(20);
        var path = Path.Combine(Path.GetTempPath(), "brivivio-wechat-pay-qr.png");
        System.IO.File.WriteAllBytes(path, bytes);
        return new Uri(path).AbsoluteUri;
    }

    private static void OpenInBrowser(string url)
    {
        // UseShellExecute lets the OS open the URL in its default handler. Failures are only
        // logged with the URL.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Services.Log.Error(ex, $"打开支付链接失败：{url}"); }
    }

    // ---------- 渲染辅助 ----------

    /// <summary>套餐天数区间小标签。</summary>
    internal static Element TierTag(string text, string bg, string fg)
        => Border(TextBlock(text).FontSize(10.5).FontWeight(FontWeights.Medium).Foreground(Col.Tt(fg))
                .VAlign(VerticalAlignment.Center))
            .Background(Col.Of(bg))
            .CornerRadius(10)
            .Padding(8, 2, 8, 2)
            .VAlign(VerticalAlignment.Center);

    /// <summary>30×30 小图标按钮；禁用时半透明且不响应点击。</summary>
    internal static Element IconBtn(string glyph, bool enabled, Action onClick)
        => Button(VIcon.ButtonIcon(glyph, 10), enabled ? onClick : () => { })
            .Width(30).Height(30)
            .Padding(0)
            .CornerRadius(6)
            .ApplyIf(!enabled, e => e.Opacity(0.4))
            .Resources(r => r
                .Set("ButtonBackground",               Col.Of("#FFFFFF"))
                .Set("ButtonBackgroundPointerOver",    Col.Of("#F1F5F9"))
                .Set("ButtonBackgroundPressed",        Col.Of("#E2E8F0"))
                .Set("ButtonBorderBrush",              Col.Of("#E2E8F0"))
                .Set("ButtonBorderBrushPointerOver",   Col.Of("#CBD5E1"))
                .Set("ButtonBorderBrushPressed",       Col.Of("#CBD5E1"))
                .Set("ButtonForeground",               Col.Tt("#475569")));
}
