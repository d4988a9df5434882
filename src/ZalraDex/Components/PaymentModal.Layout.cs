using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using ZalraDex.Models;
using ZalraDex.Reactive;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;
using Services = ZalraDex.App.Services;

/// <summary>充值弹窗中其余各片调用而未定义的部分：布局、辅助控件与三个动作（下单 / 兑换）。</summary>
internal sealed partial class PaymentModal : Component
{
    /// <summary>Render 的 hook 值，交给 RenderUncached。</summary>
    private sealed record View(string ActiveTab, int Quantity, string PayError, string PaymentMessage, bool PayQrVisible,
        string QrPath, string OrderNo, bool Checking, bool PaymentPaid, string CodeFilter, int DaysFilter,
        List<string> SelectedCodes, List<ManualCodeEntry> ManualEntries, string ManualInput, bool LookupLoading,
        string LookupError, (bool success, string text)? RedeemFeedback);

    /// <summary>兑换码充值的计划：目标为所选设备；库存已选码、已确认的手动码与已查验的输入码各充一次。</summary>
    internal sealed record RedeemPlan(RechargeDevice? Device, List<RedeemCode> Unused, List<RedeemCode> Selected,
        List<(string Code, int Days)> Codes, int LookupDays, bool InputSelected, bool InputInvalid,
        List<ManualCodeEntry> ManualValid, List<ManualCodeEntry> ManualErrors, bool ManualLoading, bool CanSubmit)
    {
        /// <summary>
        /// This sums every entry in Codes as listed. For example, a 30-day stock code and a 7-day
        /// manual code give 37.
        /// </summary>
        public int Days => Codes.Sum(c => c.Days);
    }

    internal RedeemPlan PlanRedeem(BillingState s, List<string> selectedCodes, List<ManualCodeEntry> manualEntries,
        string manualInput, bool lookupLoading, string lookupError)
    {
        var device = s.RechargeDevices.FirstOrDefault(d => IsSelectedDevice(d, s));
        var unusedCodes = s.RedeemCodes.Where(c => !c.Used).ToList();
        // Selections with no unused stock match are dropped, because OfType skips nulls. A code
        // that became used therefore leaves the plan silently.
        var selItems = selectedCodes.Select(c => FindUnusedCode(unusedCodes, c)).OfType<RedeemCode>().ToList();
        var input = manualInput.Trim();
        // This uses MatchesManualInput rather than exact equality, so the same rule decides
        // "already picked" here, in ToggleRedeemCode and at submit.
        var inputSelected = input.Length > 0 && selectedCodes.Any(c => MatchesManualInput(c, input));
        var stockDays = input.Length == 0 ? 0 : FindUnusedCode(unusedCodes, input)?.Days ?? 0;
        // A positive _lookupDetailDays takes precedence over the matching stock code's days. The
        // result is clamped so it is never negative. For example, a lookup of 0 days with a 30-day
        // stock match gives 30.
        var lookupDays = Math.Max(0, _lookupDetailDays > 0 ? _lookupDetailDays : stockDays);
        var manualValid = manualEntries.Where(e => !e.Loading && e.Error.Length == 0 && e.Days > 0).ToList();
        var manualLoading = manualEntries.Any(e => e.Loading);
        var manualErrors = manualEntries.Where(e => !e.Loading && e.Error.Length > 0).ToList();
        var inputReady = input.Length > 0 && !inputSelected && lookupDays > 0 && lookupError.Length == 0 && !lookupLoading;
        // The && binds tighter than ||, so a lookup error marks the typed code invalid at once,
        // but zero days only does so after loading ends. This stops the red border from flashing
        // while a lookup is still running.
        var inputInvalid = input.Length > 0 && !inputSelected && (lookupError.Length > 0 || lookupDays <= 0 && !lookupLoading);
        // Any typed code that is neither picked from stock nor ready blocks submission. This
        // includes a code whose lookup is still loading.
        var inputBlocking = input.Length > 0 && !inputSelected && !inputReady;
        // The typed code is added only when it is not already a confirmed manual entry. Without
        // this check, a code typed again after being confirmed would be counted twice.
        var draftExtra = inputReady && !manualValid.Any(e => MatchesManualInput(e, input));
        var draftCode = _lookupDetailCode.Length > 0 ? _lookupDetailCode : input;
        var codes = selItems.Select(c => (c.Code, c.Days))
            .Concat(manualValid.Select(e => (e.Code, e.Days)))
            .Concat(Enumerable.Repeat((draftCode, lookupDays), draftExtra ? 1 : 0)).ToList();
        // Submission needs a device, no redeem in flight, no pending or failed manual entries, no
        // blocking typed code, and at least one code.
        var canSubmit = device is not null && !s.RedeemingCode && !manualLoading && manualErrors.Count == 0 && !inputBlocking && codes.Count > 0;
        return new RedeemPlan(device, unusedCodes, selItems, codes, lookupDays, inputSelected, inputInvalid,
            manualValid, manualErrors, manualLoading, canSubmit);
    }

    private Element RenderUncached(RenderContext rc, View v)
    {
        var s = rc.UseStore(Services.Billing);
        var isRedeemTab = v.ActiveTab == "redeem";
        // A null order makes the lifted comparison false, so hasPayOrder is never null.
        var hasPayOrder = s.PaymentOrder?.PayUrl.Length > 0;
        var plan = PlanRedeem(s, v.SelectedCodes, v.ManualEntries, v.ManualInput, v.LookupLoading, v.LookupError);
        // A local pay error hides the store's PaymentError until it is cleared.
        var displayPayError = v.PayError.Length > 0 ? v.PayError : s.PaymentError;

        var card = Border(VStack(0,
                Hero(),
                BuildPaySelectorBar(isRedeemTab, hasPayOrder, plan.Device, () => SelectTab("buy"), () => SelectTab("redeem")),
                Border(isRedeemTab ? RedeemContent(s, v, plan) : BuyContent(s, v, hasPayOrder))
                    .Background(Col.Of("#99F1F5F9")).Padding(14, 12, 14, 12),
                When(displayPayError.Length > 0, () => ResultBox(false, displayPayError).Margin(12, 0, 12, 12))))
            .Background(Col.Of("#FFFFFF")).CornerRadius(8).MaxWidth(isRedeemTab ? 840 : 520).MaxHeight(680)
            .HAlign(HorizontalAlignment.Stretch).VAlign(VerticalAlignment.Center).Margin(24, 0, 24, 0);
        return VDialog.AttachEscape(VDialog.Overlay(card, ClosePayment, "payment-mask"), ClosePayment);
    }

    // ---------- 购买兑换码 ----------

    private Element BuyContent(BillingState s, View v, bool hasPayOrder)
    {
        var creating = s.CreatingOrder;
        var wechat = s.SelectedPayChannel == BillingStore.ChannelWechat;
        var totalPrice = BillingStore.CalculateAmount(1, v.Quantity);
        return VStack(10,
            HStack(8,
                Tab("支付宝", !wechat, () => SelectPayChannel(BillingStore.ChannelAlipay)),
                Tab("微信支付", wechat, () => SelectPayChannel(BillingStore.ChannelWechat))),
            RowItem("购买数量", $"每个兑换码 ¥{BillingStore.CalculateAmount():0.##}",
                DaysStepper(v.Quantity, 1, 99, _setQuantity, creating)),
            VButton.Primary(hasPayOrder ? "重新购买兑换码" : $"购买兑换码（合计：¥{totalPrice:F2}）",
                () => _ = wechat ? CreateWechatOrderAndShowQrAsync(totalPrice, v.Quantity, v.Checking) : CreateAlipayOrderAndPollAsync(totalPrice),
                new VButtonOptions(Height: 32, CornerRadius: 6, SemiBold: true, Loading: creating,
                    AutomationName: "payment-buy", IsEnabled: !creating)),
            When(v.PayQrVisible, () => WechatQrPanel(v.PaymentPaid, v.Checking, v.QrPath, v.OrderNo)),
            When(!v.PayQrVisible && (hasPayOrder || v.PaymentMessage.Length > 0), () => AlipayPanel(v.PaymentMessage, SelectTab)));
    }

    // ---------- 兑换码充值 ----------

    private Element RedeemContent(BillingState s, View v, RedeemPlan plan)
    {
        var codes = s.RedeemCodes;
        // Any CodeFilter value other than "unused" or "used" shows all codes. A DaysFilter of 0
        // means no day filter.
        var filtered = codes.Where(c => v.CodeFilter switch { "unused" => !c.Used, "used" => c.Used, _ => true })
            .Where(c => v.DaysFilter == 0 || c.Days == v.DaysFilter).ToList();
        var filters = new[]
            {
                Tab("全部", v.CodeFilter == "all", () => ShowAllCodes(_setCodeFilter)),
                Tab("未使用", v.CodeFilter == "unused", () => ShowUnusedCodes(_setCodeFilter)),
                Tab("已使用", v.CodeFilter == "used", () => ShowUsedCodes(_setCodeFilter))
            }
            .Concat(codes.Select(c => c.Days).Where(d => d > 0).Distinct().OrderBy(d => d)
                .Select(d => Tab($"{d}天", v.DaysFilter == d, () => _setDaysFilter(v.DaysFilter == d ? 0 : d))))
            .Append(IconBtn("\uE72C", !s.RedeemCodesLoading, () => _ = Services.Billing.LoadRedeemCodesAsync(1, 100)));
        var left = VStack(8,
            HStack(6, filters.ToArray()),
            filtered.Count == 0
                ? RowItem(s.RedeemCodesLoading ? "正在加载兑换码..." : s.RedeemCodesError.Length > 0 ? s.RedeemCodesError : "没有符合条件的兑换码",
                    string.Empty, IconBtn("\uE894", true, () => ResetCodeFilters(_setCodeFilter)))
                : VScroll.Viewer(VStack(6, filtered.Select(c => RedeemCodeRow(c, v.SelectedCodes)).ToArray())).MaxHeight(420));

        var right = VStack(6, new[]
            {
                RowItem("选择设备", s.RechargeDevicesError,
                    IconBtn("\uE72C", !s.RechargeDevicesLoading, () => _ = RefreshDevicesAsync()))
            }
            .Concat(s.RechargeDevices.Select(d => DeviceRow(d, d.Id == plan.Device?.Id)))
            .Append(plan.Device is null ? Empty() : DevicePanel(s, v, plan, plan.Device)).ToArray());

        return VStack(10,
            RedeemStepLabel(),
            Grid([GridSize.Star(1), GridSize.Star(1)], [GridSize.Auto],
                left.Margin(0, 0, 6, 0).Grid(0, 0, 1, 1),
                right.Margin(6, 0, 0, 0).Grid(0, 1, 1, 1)));
    }

    private static Element DeviceRow(RechargeDevice d, bool selected)
    {
        var (text, color) = RemainingDisplay(d.RemainingSeconds);
        return Border(RowItem(d.IsCurrent ? d.Name + "（当前设备）" : d.Name, d.Ip,
                HStack(8, TextBlock(text).FontSize(10.5).Foreground(color).VAlign(VerticalAlignment.Center), StatusPill(d.DeviceStatus))))
            .BorderBrush(selected ? Sky400 : Col.Of("#00FFFFFF"))
            .BorderThickness(1)
            .CornerRadius(6)
            .AutomationName("payment-device-" + d.Id)
            .OnPointerPressed((_, _) => Services.Billing.SetSelectedDeviceId(d.Id));
    }

    /// <summary>所选设备的充值面板：手动兑换码、已选张数、预计到期与确认按钮。</summary>
    private Element DevicePanel(BillingState s, View v, RedeemPlan plan, RechargeDevice d)
    {
        var input = v.ManualInput.Trim();
        var (manualErrors, manualValid, lookupDays, canSubmit) = (plan.ManualErrors, plan.ManualValid, plan.LookupDays, plan.CanSubmit);

        // The status line shows one message, by priority: manual errors, then any loading, then
        // the confirmed manual total (only with an empty box), then the stock-picked notice, then
        // the lookup error, then the lookup days.
        var (line2, line2Color) = manualErrors.Count > 0
            ? (manualErrors.Count == 1 ? $"{manualErrors[0].Code}：{manualErrors[0].Error}"
                : $"{manualErrors[0].Code} 等 {manualErrors.Count} 个兑换码：{manualErrors[0].Error}", Rose500)
            : plan.ManualLoading || v.LookupLoading ? ("正在查询兑换码...", Col.Tt("#94A3B8"))
            : input.Length == 0 && manualValid.Count > 0 ? ($"已确认 {manualValid.Count} 个手动兑换码 / {manualValid.Sum(e => e.Days)} 天", Emerald600)
            : plan.InputSelected ? ("该兑换码已从左侧库存选择", Emerald600)
            : v.LookupError.Length > 0 ? (v.LookupError, Rose500)
            : lookupDays > 0 && input.Length > 0 ? ($"可增加 {lookupDays} 天权益", Emerald600)
            : (string.Empty, Col.Tt("#94A3B8"));

        // A null or non-positive remaining time counts as 0, so an expired device extends from
        // now.
        var existing = d.RemainingSeconds is { } r && r > 0 ? r : 0L;
        // The preview adds the device's remaining time to the total days from now. Using 86400L
        // keeps the sum in long arithmetic. For example, 2 days left (172800 s) plus a 30-day code
        // shows the date 32 days ahead, in local time.
        var preview = plan.Codes.Count > 0 && plan.Days > 0
            ? TextBlock("预计延期至：" + DateTimeOffset.UtcNow.AddSeconds(existing + plan.Days * 86400L).LocalDateTime.ToString("yyyy-MM-dd"))
                .FontSize(10.5).Foreground(Emerald600)
            : TextBlock("选择或输入兑换码后查看到期时间").FontSize(10.5).Foreground(Col.Tt("#94A3B8"));
        var submitBg = canSubmit ? Col.Of("#075985") : Col.Of("#CBD5E1");

        return Border(VStack(10,
                Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
                    TextBlock("为「" + d.Name + "」充值").FontSize(12).FontWeight(FontWeights.SemiBold).Foreground(Col.Tt("#334155"))
                        .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                    Pill($"共 {plan.Codes.Count} 张 / {plan.Days} 天", Sky100, Sky800).Margin(8, 0, 0, 0).Grid(0, 1, 1, 1)),
                When(v.RedeemFeedback.HasValue, () => RedeemFeedbackPanel(v.RedeemFeedback)),
                TextBox(v.ManualInput, OnManualInputChanged, "可手动输入兑换码，多个兑换码用逗号隔开")
                    .Height(38).Padding(10, 0, 10, 0).FontSize(12).CornerRadius(6)
                    .AutomationName("payment-manual-input")
                    .Resources(res => ManualInputResources(res, plan.InputInvalid)),
                When(v.ManualEntries.Count > 0, () => ManualEntriesList(v.ManualEntries)),
                TextBlock(plan.Selected.Count == 0 ? "左侧 + / - 会自动选择库存兑换码，输入框可额外填入手动兑换码"
                        : $"库存已选：{plan.Selected.Count} 张 / {plan.Selected.Sum(c => c.Days)} 天")
                    .FontSize(10.5).Foreground(plan.Selected.Count > 0 ? Sky700 : Col.Tt("#94A3B8"))
                    .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1),
                When(line2.Length > 0, () => TextBlock(line2).FontSize(10.5).Foreground(line2Color)
                    .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1)),
                Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Star(1)],
                    Border(VStack(6,
                            RowItem("消耗张数", string.Empty, DaysStepper(plan.Selected.Count, 0, Math.Max(1, plan.Unused.Count),
                                n => SelectFirstUnusedCodes(plan.Unused, n), s.RedeemingCode || plan.Unused.Count == 0)),
                            preview))
                        .Background(Col.Of("#FFFFFF")).BorderBrush(Col.Of("#F1F5F9")).BorderThickness(1).CornerRadius(6)
                        .Padding(12, 8).Grid(0, 0, 1, 1),
                    VButton.Primary("确认充值", () => _ = SubmitRedeemAsync(plan),
                            new VButtonOptions(Height: 32, CornerRadius: 6, SemiBold: true, Background: submitBg,
                                HoverBackground: canSubmit ? Col.Of("#0284C7") : submitBg,
                                PressedBackground: canSubmit ? Col.Of("#0369A1") : submitBg,
                                Loading: s.RedeemingCode, AutomationName: "payment-redeem-submit", IsEnabled: canSubmit))
                        .VAlign(VerticalAlignment.Bottom).HAlign(HorizontalAlignment.Right).Margin(8, 0, 0, 0).Grid(0, 1, 1, 1))))
            .Background(Slate50).BorderBrush(Sky100).BorderThickness(1).CornerRadius(10)
            .Margin(0, 8, 0, 0).Padding(12, 10);
    }

    /// <summary>
    /// An invalid typed code turns the border rose in every pointer and focus state.
    /// </summary>
    private static void ManualInputResources(ResourceBuilder r, bool invalid) => r
        .Set("TextControlBackground", Col.Of("#FFFFFF"))
        .Set("TextControlBackgroundPointerOver", Col.Of("#FFFFFF"))
        .Set("TextControlBackgroundFocused", Col.Of("#FFFFFF"))
        .Set("TextControlForeground", Col.Tt("#334155"))
        .Set("TextControlForegroundFocused", Col.Tt("#334155"))
        .Set("TextControlPlaceholderForeground", Col.Tt("#94A3B8"))
        .Set("TextControlPlaceholderForegroundFocused", Col.Tt("#94A3B8"))
        .Set("TextControlBorderBrush", invalid ? Rose600 : Col.Of("#CBD5E1"))
        .Set("TextControlBorderBrushPointerOver", invalid ? Rose600 : Col.Of("#94A3B8"))
        .Set("TextControlBorderBrushFocused", invalid ? Rose600 : Sky800);

    // ---------- 交互 ----------

    private void SelectTab(string tab)
    {
        _setActiveTab(tab);
        // Moving to any tab other than "buy" clears the last redeem result, so the redeem tab
        // opens without stale feedback.
        if (tab != "buy") _setRedeemFeedback(null);
    }

    private void SelectPayChannel(string channel)
    {
        Services.Billing.SetPayChannel(channel);
        // Only a switch to Alipay clears the WeChat QR state and the pay error. Switching to
        // WeChat keeps them.
        if (channel != BillingStore.ChannelAlipay) return;
        ResetWechatPaymentState(false);
        _setPayError(string.Empty);
    }

    private void ToggleRedeemCode(RedeemCode code)
    {
        if (code.Used) return;
        // Used codes cannot be toggled. Removal drops every selection that matches this code, not
        // just the first one.
        _setSelectedCodes(_selectedCodes.Any(c => MatchesManualInput(c, code.Code))
            ? _selectedCodes.Where(c => !MatchesManualInput(c, code.Code)).ToList()
            : new List<string>(_selectedCodes) { code.Code });
    }

    private void CopyRedeemCode(RedeemCode code)
    {
        try
        {
            // Clipboard access can throw. A failure is only logged, and the copied marker is not
            // set.
            var package = new DataPackage();
            package.SetText(code.Code);
            Clipboard.SetContent(package);
            _setCopiedCode(code.Code);
            _ = ResetCopiedLaterAsync(code.Code);
        }
        catch (Exception ex)
        {
            Services.Log.Error(ex, "复制兑换码失败");
        }
    }

    private void OnManualInputChanged(string raw)
    {
        _setManualInput(raw);
        // Without a separator, the input is kept and the trimmed text is looked up as a single
        // code.
        if (raw.IndexOfAny(ManualCodeSeparators) < 0)
        {
            ScheduleManualLookup(raw.Trim());
            return;
        }
        // With a separator, the box is emptied, the pending lookup and its results are discarded,
        // and each piece becomes a manual entry.
        _setManualInput(string.Empty);
        CancelLookup();
        _setLookupLoading(false);
        _setLookupError(string.Empty);
        _lookupDetailCode = string.Empty;
        _lookupDetailDays = 0;
        // RemoveEmptyEntries together with TrimEntries turns "A, ,B " into A and B. Input made
        // only of separators adds nothing.
        var codes = raw.Split(ManualCodeSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (codes.Length > 0) AddManualCodeEntries(codes);
    }

    private static void OnCloseClick() => ClosePayment();

    // ---------- 三个动作 ----------

    /// <summary>创建支付宝订单，在浏览器打开支付页并轮询支付结果。</summary>
    internal async Task CreateAlipayOrderAndPollAsync(double totalPrice)
    {
        // A second click while an order is being created does nothing.
        if (Services.Billing.S.CreatingOrder) return;
        _setPayError(string.Empty);
        _setPaymentMessage(string.Empty);
        try
        {
            // Failures are not shown here. The existing note says the store records them.
            var order = await Services.Billing.CreateAlipayOrderAsync(totalPrice, GetBillingUserId(Services.Users.Current));
            if (order.PayUrl.Length > 0)
            {
                OpenInBrowser(order.PayUrl);
                _setPaymentMessage("支付宝支付链接已在系统默认浏览器打开，正在等待支付确认...");
            }
            else
            {
                _setPaymentMessage("订单已创建，等待支付链接");
            }
            // Polling starts even when no pay URL came back yet.
            StartAlipayPolling(order.OrderNo);
        }
        catch
        {
            // 错误已由 BillingStore 写入 PaymentError
        }
    }

    /// <summary>创建微信订单，显示二维码并轮询支付结果。</summary>
    private async Task CreateWechatOrderAndShowQrAsync(double totalPrice, int quantity, bool checking)
    {
        // This is also blocked while a previous WeChat payment is still being checked.
        if (Services.Billing.S.CreatingOrder || checking) return;
        _setPayError(string.Empty);
        _setPaymentMessage(string.Empty);
        try
        {
            // The amount is rounded to two decimals before it is sent.
            var order = await Services.Billing.CreateWechatOrderAsync(Math.Round(totalPrice, 2), $"Redeem code recharge x{quantity}", false);
            _setOrderNo(order.OrderNo);
            _setQrPath(WriteQrPng(order.PayUrl));
            _setPayQrVisible(true);
            _setChecking(true);
            _setPaymentPaid(false);
            StartWechatPolling(order.OrderNo);
        }
        catch (Exception ex)
        {
            // On failure the QR state is reset and the error is shown, with a fixed fallback text
            // when the message is empty.
            ResetWechatPaymentState(false);
            _setPayError(string.IsNullOrEmpty(ex.Message) ? "创建微信支付订单失败" : ex.Message);
        }
    }

    /// <summary>把所选兑换码逐个充值到所选设备，同码只充一次。</summary>
    internal async Task SubmitRedeemAsync(RedeemPlan plan)
    {
        // The plan was captured at render time, so CanSubmit and the device are checked again
        // before anything is sent.
        if (!plan.CanSubmit || plan.Device is not { } device) return;
        var merged = new List<(string Code, int Days)>();
        // Codes are de-duplicated with MatchesManualInput, not exact equality, and the first
        // occurrence wins. Because of the order in PlanRedeem, a stock pick beats a manual entry,
        // which beats the typed draft.
        foreach (var c in plan.Codes)
            if (!merged.Any(m => MatchesManualInput(m.Code, c.Code))) merged.Add(c);
        if (merged.Count == 0)
        {
            _setRedeemFeedback((false, "请选择要消耗的兑换码"));
            return;
        }
        // Redeeming targets ClientId, not the device Id, so a device without one cannot be
        // charged.
        if (device.ClientId.Length == 0)
        {
            _setRedeemFeedback((false, "当前账号下未找到该设备节点，请重新登录后再试"));
            return;
        }
        _setRedeemFeedback(null);
        try
        {
            // Codes are redeemed one at a time. If one fails, the earlier ones stay redeemed and
            // the catch below reports the error. The selections and manual entries are then left
            // uncleared.
            foreach (var (code, days) in merged)
                await Services.Billing.RedeemCodeToDeviceAsync(code, device.ClientId, days);
            _setSelectedCodes(new List<string>());
            _setManualEntries(new List<ManualCodeEntry>());
            // The reload is awaited before the node refresh starts. The refresh is not awaited, so
            // the toast does not wait on it.
            await ReloadAfterPaymentAsync(CancellationToken.None);
            _ = Services.Billing.RefreshBillingFromClientNodesAsync(Services.Users.Current.Ip, MachineIdSafe(), CurrentNodeIdSafe(), force: true);
            Services.Toasts.Success($"已成功消耗 {merged.Count} 张兑换码", "兑换成功", PollIntervalMs);
            _setRedeemFeedback((true, $"兑换成功，已成功消耗 {merged.Count} 张兑换码。"));
        }
        catch (Exception ex)
        {
            var message = string.IsNullOrEmpty(ex.Message) ? "兑换失败，请稍后重试" : ex.Message;
            Services.Toasts.Error(message, "兑换失败");
            _setRedeemFeedback((false, message));
        }
    }

    // ---------- 渲染辅助 ----------

    private static void AccentButtonResources(ResourceBuilder r) => r
        .Set("ButtonBackground", Sky700).Set("ButtonBackgroundPointerOver", Sky800).Set("ButtonBackgroundPressed", Sky800)
        .Set("ButtonForeground", Col.Tt("#FFFFFF")).Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
        .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
        .Set("ButtonBorderBrush", Sky700).Set("ButtonBorderBrushPointerOver", Sky800).Set("ButtonBorderBrushPressed", Sky800);

    private static void CopyButtonResources(ResourceBuilder r) => r
        .Set("ButtonBackground", Col.Of("#00FFFFFF")).Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
        .Set("ButtonBackgroundPressed", Col.Of("#E2E8F0")).Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
        .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF")).Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF"));

    /// <summary>小圆角标签；颜色由调用方按主题给出。</summary>
    private static Element VipTag(string text, string bg, string fg)
        => Border(TextBlock(text).FontSize(10.5).FontWeight(FontWeights.Medium).Foreground(fg).VAlign(VerticalAlignment.Center))
            .Background(bg).CornerRadius(10).Padding(8, 2, 8, 2).VAlign(VerticalAlignment.Center);

    private static Element Pill(string text, string bg, string fg) => TierTag(text, bg, fg);

    private static Element OrderNoTag(RedeemCode code)
        => TextBlock("订单 " + code.OrderNo).FontSize(10.5).Foreground(Col.Tt("#94A3B8")).VAlign(VerticalAlignment.Center);

    private static Element RedeemFeedbackBox(bool ok, string message) => ResultBox(ok, message);

    private static Element ActionButton(string glyph, bool enabled, Action onClick) => IconBtn(glyph, enabled, onClick);

    private static Element BuildPaySelectorColumn(string label, string glyph, bool active, Element? badge, Action onClick)
        => HeaderButton(label, glyph, active, badge, onClick);

    private static Element BuildPendingOrderBadge()
        => Border(TextBlock("已下单").FontSize(11).FontWeight(FontWeights.Bold).Foreground(Emerald700).VAlign(VerticalAlignment.Center))
            .Background(Emerald50).CornerRadius(10).Padding(8, 2, 8, 2).VAlign(VerticalAlignment.Center);

    /// <summary>手动兑换码条目：状态图标、码、天数与移除按钮。</summary>
    private Element ManualCodeRow(ManualCodeEntry e)
    {
        // This uses the same validity test as manualValid in PlanRedeem. Keep the two in step, or
        // the row icon and the plan totals will disagree.
        var ok = !e.Loading && e.Error.Length == 0 && e.Days > 0;
        var status = e.Loading ? VIcon.Spinner(12, Sky600) : VIcon.Glyph(ok ? "\uE73E" : "\uE7BA", 12, ok ? Emerald600 : Rose600);
        return Border(HStack(6,
                status.VAlign(VerticalAlignment.Center),
                TextBlock(e.Code).FontFamily(MonoFont).FontSize(11).Foreground(e.Error.Length > 0 ? Rose600 : Col.Tt("#334155"))
                    .VAlign(VerticalAlignment.Center),
                When(ok, () => TextBlock($"{e.Days}天").FontSize(10).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center)),
                Button(VIcon.Glyph("\uE711", 8, Col.Tt("#94A3B8")), () => RemoveManualCodeEntry(e.Id))
                    .Width(18).Height(18).Padding(0).CornerRadius(9).Resources(CopyButtonResources)
                    .VAlign(VerticalAlignment.Center)))
            .Background(Col.Of("#FFFFFF")).BorderBrush(e.Error.Length > 0 ? Col.Of("#FDA4AF") : Col.Of("#E2E8F0"))
            .BorderThickness(1).CornerRadius(14).Padding(10, 4, 6, 4);
    }
}
