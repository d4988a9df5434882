/*
 * Renders a payment dialog with a buy tab and a redeem-code tab, rebuilt on each render from the
 * billing store's snapshot and the component's own state. Render derives every display value in
 * one pass: the device whose IP matches the current user, the inventory codes picked on the left,
 * the manually entered codes and the live lookup of the typed text. From these it works out
 * whether redeeming can be submitted and which hint line to show. Several helpers write both a
 * private field and the matching hook setter, so handlers such as ToggleCode that read the field
 * see the newest list before the next render. An effect loads the initial data, and its cleanup
 * cancels and then disposes the polling and lookup cancellation sources.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Layouts;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.Json;
using ZalraDex.Layouts;
using ZalraDex.Models;
using ZalraDex.Models.Dtos;
using ZalraDex.Reactive;
using ZalraDex.Services.Http;
using ZalraDex.Services.Notifications;
using ZalraDex.Stores;
using ZalraDex.Theming;
using Windows.ApplicationModel.DataTransfer;

namespace ZalraDex.Components;

internal sealed partial class PaymentModal : Component
{
    /// <summary>
    /// Reads the theme and the billing store, computes all derived state, then picks the redeem or
    /// buy body from activeTab.
    /// </summary>
    protected override Element Render(RenderContext ctx)
    {
        ReactiveHooks.UseTheme(ctx);
        var billing = App.Services.Billing;
        var s = ReactiveHooks.UseStore(ctx, billing);
        var devices = s.RechargeDevices;
        var codes = s.RedeemCodes;
        var unusedCodes = codes.Where(c => !c.Used).ToList();
        // True only when a payment order exists and has a non-empty PayUrl; with no order the
        // lifted comparison null > 0 yields false.
        var hasPayOrder = s.PaymentOrder?.PayUrl.Length > 0;
        var orderPlaced = hasPayOrder;
        var creating = s.CreatingOrder;
        var isRedeemTab = activeTab == "redeem";
        // A non-empty local payError takes precedence over the store's PaymentError.
        var displayPayError = payError.Length > 0 ? payError : s.PaymentError;
        var user = App.Services.Users.Current;
        var currentIp = user.Ip;
        var machineId = MachineIdSafe();
        var currentNodeId = user.CurrentNode is { } nd ? BillingJson.Str(nd, "featureobjId", "id") : string.Empty;
        // The total uses "F2" and the unit price uses "0.##", so a unit amount of 10.50 shows as
        // "10.5" while the total shows trailing zeros.
        var totalPrice = BillingStore.CalculateAmount(1, quantity);
        var totalPriceText = totalPrice.ToString("F2");
        var unitPriceText = BillingStore.CalculateAmount(1, 1).ToString("0.##");
        // IPs are compared case-insensitively; a null device means the current IP has no recharge
        // device, which keeps canSubmit false.
        var device = devices.FirstOrDefault(d => EqCI(d.Ip, currentIp));

        // Maps the selected strings back to inventory entries, so a selection that is no longer in
        // the list adds neither count nor days.
        var selItems = selectedCodes.Select(c => codes.FirstOrDefault(x => EqCI(x.Code, c))).Where(c => c != null).Cast<RedeemCode>().ToList();
        var selCount = selItems.Count;
        var selDays = selItems.Sum(c => c.Days);

        var manualInputTrim = manualInput.Trim();
        var manualLookup = manualInputTrim.Length == 0 ? null : unusedCodes.FirstOrDefault(c => EqCI(c.Code, manualInputTrim));
        var manualSelected = manualInputTrim.Length > 0 && selectedCodes.Any(c => EqCI(c, manualInputTrim));
        // Uses _lookupDetailDays when it is positive, otherwise the days of an unused inventory
        // code matching the input, and never goes below 0.
        var lookupDays = Math.Max(0, _lookupDetailDays > 0 ? _lookupDetailDays : manualLookup?.Days ?? 0);
        var manualValid = manualEntries.Where(e => !e.Loading && e.Error.Length == 0 && e.Days > 0).ToList();
        var manualLoading = manualEntries.Any(e => e.Loading);
        var manualError = manualEntries.FirstOrDefault(e => !e.Loading && e.Error.Length > 0);
        var manualErrorCount = manualEntries.Count(e => !e.Loading && e.Error.Length > 0);
        var manualPillCount = selCount + manualValid.Count;
        var manualPillDays = selDays + manualValid.Sum(e => e.Days);
        var manualInputInvalid = manualInputTrim.Length > 0 && !manualSelected && (lookupError.Length > 0 || lookupDays <= 0 && !lookupLoading);
        // manualInputPill is set when the valid typed code is already a confirmed manual entry.
        // manualInputPillDup covers a valid typed code not yet added, which is counted once more
        // below.
        var manualInputPill = manualInputTrim.Length > 0 && !manualSelected && lookupDays > 0 && lookupError.Length == 0 && !lookupLoading && manualValid.Any(e => EqCI(e.Code, manualInputTrim));
        var manualInputPillDup = manualInputTrim.Length > 0 && !manualSelected && lookupDays > 0 && lookupError.Length == 0 && !lookupLoading && !manualInputPill;
        // Example: 2 selected codes of 30 days, 1 confirmed manual entry of 7 days and a typed
        // valid code worth 15 days not yet added give 4 pills and 82 days.
        var effectivePillCount = manualPillCount + (manualInputPillDup ? 1 : 0);
        var effectivePillDays = manualPillDays + (manualInputPillDup ? lookupDays : 0);
        // Typed text blocks submission while it is still loading, has failed, or resolved to no
        // days, unless it is already selected from inventory.
        var manualInputBlocking = manualInputTrim.Length > 0 && !manualSelected && (lookupLoading || lookupError.Length > 0 || lookupDays <= 0);
        var canSubmit = device != null && !s.RedeemingCode && !manualLoading
            && manualError is null && !manualInputBlocking && effectivePillCount > 0;

        string? previewDate = null;
        if (device is { } dv && effectivePillCount > 0 && effectivePillDays > 0)
        {
            // A null or non-positive remaining time counts as 0. Example: 86400 seconds left plus
            // 30 days previews a date 31 days from now in local time.
            var existing = dv.RemainingSeconds is { } r && r > 0 ? r : 0L;
            previewDate = DateTimeOffset.UtcNow.AddSeconds(existing + effectivePillDays * 86400L).LocalDateTime.ToString("yyyy-MM-dd");
        }

        string line2Text = string.Empty;
        var line2Color = Col.Tt("#94A3B8");
        // Only the first matching case sets the hint, in this order: manual entry errors, manual
        // loading, confirmed manual codes with empty input, inventory selection, lookup loading,
        // lookup error, lookup days. If none match, the text stays empty in grey.
        if (manualError is not null)
        {
            // Only the first failing entry's message is shown. With 3 failures the text reads
            // "code 等 3 个兑换码：message".
            line2Text = manualErrorCount <= 1 ? $"{manualError.Code}：{manualError.Error}" : $"{manualError.Code} 等 {manualErrorCount} 个兑换码：{manualError.Error}";
            line2Color = Rose500;
        }
        else if (manualLoading)
        {
            line2Text = "正在查询兑换码...";
        }
        else if (manualInputTrim.Length == 0 && manualValid.Count > 0)
        {
            line2Text = $"已确认 {manualValid.Count} 个手动兑换码 / {manualValid.Sum(e => e.Days)} 天";
            line2Color = Emerald600;
        }
        else if (manualSelected)
        {
            line2Text = "该兑换码已从左侧库存选择";
            line2Color = Emerald600;
        }
        else if (lookupLoading)
        {
            line2Text = "正在查询兑换码...";
        }
        else if (lookupError.Length > 0)
        {
            line2Text = lookupError;
            line2Color = Rose500;
        }
        else if (lookupDays > 0 && manualInputTrim.Length > 0)
        {
            line2Text = $"可增加 {lookupDays} 天权益";
            line2Color = Emerald600;
        }

        // Any codeFilter other than "used" or "unused" shows all codes, and a daysFilter of 0
        // shows all day counts.
        var filteredCodes = codes.Where(c => codeFilter switch { "unused" => !c.Used, "used" => c.Used, _ => true })
            .Where(c => daysFilter == 0 || c.Days == daysFilter).ToList();
        var dayOptions = codes.Select(c => c.Days).Where(d => d > 0).Distinct().OrderBy(d => d).ToList();
        var dayItems = new List<string> { "全部天数" };
        dayItems.AddRange(dayOptions.Select(d => $"{d} 天"));
        // Entry 0 is the "全部天数" item, so option indexes shift by one. A daysFilter missing from
        // the options gives IndexOf -1, plus 1, which is index 0.
        int daySelectedIndex = daysFilter == 0 ? 0 : dayOptions.IndexOf(daysFilter) + 1;

        ctx.UseEffect(() =>
        {
            LoadInitialAsync();
            return () =>
            {
                // Polling and lookup are cancelled before their sources are disposed.
                CancelWechatPolling(); CancelAlipayPolling(); CancelLookup();
                _wechatCts?.Dispose(); _alipayCts?.Dispose(); _lookupCts?.Dispose();
            };
        });

        // The redeem tab widens the dialog to 840, while the buy tab uses 520. Escape and a click
        // on the mask both call Close(false), and the error stripe is shown only when
        // displayPayError is non-empty.
        return VDialog.AttachEscape(VDialog.Overlay(Factories.Border(Factories.VStack(0, PaymentHeader(),
            TabBar(),
            // Content
            Factories.Border(activeTab == "redeem" ? RedeemContent() : BuyContent()).Background(Col.Of("#99F1F5F9")).Padding(14, 12, 14, 12),
            Factories.When(displayPayError.Length > 0, () => VStripe.SoftError(WifiIcon(BillingMsg.GetTag("pay_fail")), BillingMsg.Pick(BillingMsg.PayFail, displayPayError)))
        )).Background(Col.Of("#FFFFFF")).CornerRadius(8).MaxWidth(activeTab == "redeem" ? 840 : 520).MaxHeight(680)
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Stretch).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center).Margin(24, 0, 24, 0), () => Close(false), "payment-mask"), () => Close(false));
    }

    /// <summary>
    /// Writes the field and the hook state together so code that reads _selectedCodes between
    /// renders sees the same list.
    /// </summary>
    private void StoreSelectedCodes(List<string> codes)
    {
        _selectedCodes = codes;
        setSelectedCodes(codes);
    }

    private void StoreManualEntries(List<ManualCodeEntry> entries)
    {
        _manualEntries = entries;
        setManualEntries(entries);
    }

    private void StoreCopiedCode(string code)
    {
        _copiedCode = code;
        setCopiedCode(code);
    }

    /// <summary>
    /// Switching to "buy" keeps the redeem feedback; any other tab clears it to null.
    /// </summary>
    private void SelectTab(string tab)
    {
        setActiveTab(tab);
        if (tab == "buy")
        {
            return;
        }
        setRedeemFeedback(default(System.Nullable<System.ValueTuple<bool, string>>));
    }

    /// <summary>
    /// Choosing ALIPAY also resets the WeChat payment state and clears the local pay error; other
    /// channels only update the store's channel.
    /// </summary>
    private void SelectPayChannel(string channel)
    {
        App.Services.Billing.SetPayChannel(channel);
        if (channel == "ALIPAY")
        {
            ResetWechatPaymentState(false);
            setPayError(string.Empty);
        }
    }

    /// <summary>
    /// Used codes cannot be toggled. A code already selected is removed with every case-insensitive
    /// match; otherwise it is appended. Both branches build a new list.
    /// </summary>
    private void ToggleCode(string code, bool used)
    {
        if (used)
        {
            return;
        }
        System.Collections.Generic.List<string> list = (_selectedCodes.Any((string c) => string.Equals(c, code, StringComparison.OrdinalIgnoreCase))
                    ? _selectedCodes.Where((string c) => !string.Equals(c, code, StringComparison.OrdinalIgnoreCase)).ToList()
                    : new System.Collections.Generic.List<string>(_selectedCodes.Concat(new string[1] { code })));
        _setSelectedCodes(list);
    }

    /// <summary>
    /// If the clipboard call throws, the error is logged and the copied marker is never set.
    /// </summary>
    private void CopyCode(string code)
    {
        try
        {
            DataPackage dataPackage = new DataPackage();
            dataPackage.SetText(code);
            Clipboard.SetContent(dataPackage);
            _setCopiedCode(code);
            ResetCopiedLaterAsync(code);
        }
        catch (Exception ex)
        {
            App.Services.Log.Error(ex, "复制兑换码失败");
        }
    }

    /// <summary>
    /// Text containing a separator is treated as a multi-code paste. The input is cleared, any
    /// pending lookup is cancelled and reset, and the trimmed non-empty pieces become manual
    /// entries. Plain text only schedules a lookup of its trimmed value.
    /// </summary>
    private void OnManualInputChanged(string raw)
    {
        setManualInput(raw);
        if (raw.IndexOfAny(ManualCodeSeparators) >= 0)
        {
            setManualInput(string.Empty);
            CancelLookup();
            setLookupLoading(false);
            setLookupError(string.Empty);
            _lookupDetailCode = string.Empty;
            _lookupDetailDays = 0;
            string[] array = raw.Split(ManualCodeSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (array.Length != 0)
            {
                AddManualCodeEntries(array);
            }
        }
        else
        {
            ScheduleManualLookup(raw.Trim());
        }
    }

    /// <summary>
    /// Shows a spinner while the entry loads, then a green glyph when it is valid or a rose glyph
    /// otherwise. The days badge appears only for valid entries, and the border turns rose when
    /// there is an error.
    /// </summary>
    private Microsoft.UI.Reactor.Core.Element ManualCodePill(ZalraDex.Components.ManualCodeEntry e)
    {
        var okDot = !e.Loading && e.Error.Length == 0 && e.Days > 0;
        Element spin = e.Loading ? VIcon.Spinner(12, Sky600) : VIcon.Glyph(okDot ? "\uE73E" : "\uE7BA", 12, okDot ? Emerald600 : Rose600);
        return Factories.HStack(6, spin.VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
            Factories.TextBlock(e.Code).FontFamily(MonoFont).FontSize(11).Foreground(e.Error.Length > 0 ? Rose600 : Col.Tt("#334155")).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
            Factories.When(okDot, () => Factories.Border(Factories.HStack(3, VIcon.Glyph("\uE707", 8, Col.Tt("#94A3B8")), Factories.TextBlock($"{e.Days}天").FontSize(9)).Margin(7, 2, 7, 2))
                    .Background(Col.Of("#F1F5F9")).CornerRadius(9).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)),
            Factories.Button(VIcon.Glyph("\uE711", 8, Col.Tt("#94A3B8")), new System.Action(() => RemoveManualCodeEntry(e.Code))).Width(18).Height(18).Padding(0).CornerRadius(9)
                .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF")).Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9")).Set("ButtonBackgroundPressed", Col.Of("#E2E8F0")).Set("ButtonBorderBrush", Col.Of("#00FFFFFF")).Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF")).Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center).Background(Col.Of("#FFFFFF"))
            .BorderBrush(e.Error.Length > 0 ? Col.Of("#FDA4AF") : Col.Of("#E2E8F0")).BorderThickness(1)
            .CornerRadius(14).Padding(10, 4, 6, 4);
    }

    /// <summary>
    /// Sets button brushes for the normal, pointer-over and pressed states; the resource helpers
    /// below differ only in which keys and colours they set.
    /// </summary>
    private static void SkyOutlineButtonResources(ResourceBuilder r)
    {
        r.Set("ButtonBackground", Col.Of("#FFFFFF")).Set("ButtonBackgroundPointerOver", Sky50).Set("ButtonBackgroundPressed", Sky100).Set("ButtonForeground", Sky700).Set("ButtonForegroundPointerOver", Sky800).Set("ButtonBorderBrush", Sky200).Set("ButtonBorderBrushPointerOver", Sky300);
    }

    /// <summary>
    /// Starts loading the redeem code list through the billing service with the arguments 1 and
    /// 100.
    /// </summary>
    private static void ReloadRedeemCodes()
    {
        App.Services.Billing.LoadRedeemCodesAsync(1, 100);
    }

    private static void NeutralButtonResources(ResourceBuilder r)
    {
        r.Set("ButtonBackground", Col.Of("#FFFFFF")).Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9")).Set("ButtonBackgroundPressed", Col.Of("#E2E8F0")).Set("ButtonBorderBrush", Col.Of("#E2E8F0")).Set("ButtonBorderBrushPointerOver", Col.Of("#CBD5E1")).Set("ButtonBorderBrushPressed", Col.Of("#CBD5E1"));
    }

    private static void GhostButtonResources(ResourceBuilder r)
    {
        r.Set("ButtonBackground", Col.Of("#00FFFFFF")).Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9")).Set("ButtonBackgroundPressed", Col.Of("#E2E8F0")).Set("ButtonBorderBrush", Col.Of("#00FFFFFF")).Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF")).Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF"));
    }

    private static void GhostSkyButtonResources(ResourceBuilder r)
    {
        r.Set("ButtonBackground", Col.Of("#00FFFFFF")).Set("ButtonBackgroundPointerOver", Col.Of("#FFFFFF")).Set("ButtonBackgroundPressed", Col.Of("#F1F5F9")).Set("ButtonBorderBrush", Col.Of("#00FFFFFF")).Set("ButtonBorderBrushPointerOver", Col.Of("#E2E8F0")).Set("ButtonBorderBrushPressed", Col.Of("#E2E8F0")).Set("ButtonForeground", Sky700).Set("ButtonForegroundPointerOver", Sky800);
    }

    /// <summary>
    /// Marks the device whose IP matches the signed-in user.
    /// </summary>
    private static Element CurrentDeviceBadge()
    {
        return Badge("当前设备", Sky100, Sky800);
    }
}
