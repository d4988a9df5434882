/*
 * Builds parts of the recharge modal as declarative elements: the WeChat QR payment panel, the
 * notice shown after the Alipay link opens, the redeem code cards, and the bar that switches
 * between buying and redeeming codes. Small helpers sit beside them. Some change the code filters
 * through the setter callbacks passed in, some compare codes without regard to case, and one
 * replaces the selection with the leading unused codes. Mutable state is never held here. Changes
 * go out through the class setters `_setSelectedCodes` and `_setDaysFilter` or through delegates
 * from the caller, and copy feedback is read from `_copiedCode`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using ZalraDex.Models;
using ZalraDex.Stores;
using ZalraDex.Theming;

namespace ZalraDex.Components;

/// <summary>Recharge / payment modal.</summary>
internal sealed partial class PaymentModal : Component
{
    /// <summary>WeChat QR panel: title with close button, QR image, order number and payment status.</summary>
    private Element WechatQrPanel(bool paymentPaid, bool checking, string qrPath, string orderNo)
    {
        // Paid wins over checking, and checking over waiting, so a confirmed payment shows its
        // success text even if a check is still running.
        var statusText = paymentPaid ? "支付成功，正在刷新权益..." : checking ? "正在确认支付结果..." : "等待支付确认";
        // Only the paid state gets the green color; checking and waiting share the same grey.
        var statusColor = paymentPaid ? Emerald700 : Col.Tt("#475569");
        // When the state is neither paid nor checking, `Factories.Empty()` stands in for the icon,
        // so the status row keeps the same two children and just shows text.
        Element statusIcon = paymentPaid
            ? VIcon.Glyph("\uE73E", 14, Emerald600)
            : checking
                ? VIcon.Spinner(14, Col.Tt("#475569"))
                : Factories.Empty();

        // The close button in the title row calls `ResetWechatPaymentState(false)`, which leaves
        // this panel. The QR image is fixed at 148×148 inside a padded white frame.
        return Factories.Border(
                Factories.VStack(8,
                    Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)],
                        Factories.VStack(4,
                            Factories.TextBlock("微信扫码支付")
                                .FontSize(13)
                                .FontWeight(FontWeights.Bold)
                                .Foreground(Col.Tt("#0F172A")),
                            Factories.TextBlock("请使用微信扫描二维码完成支付")
                                .FontSize(13)
                                .Foreground(Col.Tt("#64748B"))),
                        VButton.Ghost("\uE8BB", () => ResetWechatPaymentState(false),
                                new VButtonOptions(null, null, null, null, null, null, false, null, null, null,
                                    Col.Tt("#94A3B8"), null, false, 1, null, true))
                            .HAlign(HorizontalAlignment.Right)
                            .VAlign(VerticalAlignment.Center)),
                    Factories.Border(
                            Factories.Image(qrPath)
                                .Width(148)
                                .Height(148))
                        .Background(Col.Of("#FFFFFF"))
                        .BorderBrush(Col.Of("#E2E8F0"))
                        .BorderThickness(1)
                        .CornerRadius(8)
                        .Padding(8)
                        .HAlign(HorizontalAlignment.Center),
                    Factories.TextBlock("订单号：" + orderNo)
                        .FontSize(13)
                        .Foreground(Col.Tt("#64748B"))
                        .HAlign(HorizontalAlignment.Center),
                    Factories.Border(
                            Factories.HStack(6,
                                    statusIcon.VAlign(VerticalAlignment.Center),
                                    Factories.TextBlock(statusText)
                                        .FontSize(13)
                                        .FontWeight(FontWeights.Medium)
                                        .Foreground(statusColor)
                                        .VAlign(VerticalAlignment.Center))
                                .HAlign(HorizontalAlignment.Center)
                                .VAlign(VerticalAlignment.Center))
                        .Background(Slate50)
                        .CornerRadius(6)
                        .Padding(12, 8)))
            .Background(Col.Of("#FFFFFF"))
            .BorderBrush(Emerald100)
            .BorderThickness(1)
            .CornerRadius(8)
            .Padding(12);
    }

    /// <summary>Notice shown after the Alipay link was opened, with a button back to the redeem tab.</summary>
    private static Element AlipayPanel(string paymentMessage, Action<string> selectPayTab) =>
        Factories.Border(
                Factories.VStack(8,
                    Factories.HStack(10,
                        VIcon.Glyph("\uE8A7", 16, Sky700),
                        Factories.VStack(4,
                            Factories.TextBlock("支付宝支付链接已打开")
                                .FontSize(13)
                                .FontWeight(FontWeights.SemiBold)
                                .Foreground(Sky800),
                            Factories.TextBlock("完成支付后，回到这里查看兑换码。")
                                .FontSize(13)
                                .Foreground(Sky600))),
                    Factories.When(paymentMessage.Length > 0, () => Factories.HStack(8,
                        VIcon.Glyph("\uE7BF", 14, Sky700)
                            .VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(paymentMessage)
                            .FontSize(13)
                            .FontWeight(FontWeights.Medium)
                            .Foreground(Sky700)
                            .TextWrapping(TextWrapping.Wrap)
                            .VAlign(VerticalAlignment.Center))),
                    Factories.Button(
                            Factories.HStack(6,
                                Factories.TextBlock("前往充值")
                                    .FontSize(13)
                                    .FontWeight(FontWeights.Bold)
                                    .VAlign(VerticalAlignment.Center),
                                VIcon.Glyph("\uE72A", 14, null)
                                    .VAlign(VerticalAlignment.Center)),
                            () => selectPayTab("redeem"))
                        .Height(40)
                        .CornerRadius(6)
                        .Resources(AccentButtonResources)
                        .HAlign(HorizontalAlignment.Left)))
            .Background(Sky50)
            .BorderBrush(Sky100)
            .BorderThickness(1)
            .CornerRadius(6)
            .Padding(12, 10);

    /// <summary>
    /// The filter helpers write fixed keys through the caller's setter: "all", "unused" or "used".
    /// </summary>
    private static void ShowAllCodes(Action<string> setCodeFilter) => setCodeFilter("all");

    private static void ShowUnusedCodes(Action<string> setCodeFilter) => setCodeFilter("unused");

    private static void ShowUsedCodes(Action<string> setCodeFilter) => setCodeFilter("used");

    /// <summary>
    /// Resetting clears both filters together, setting the status key back to "all" and the days
    /// filter to 0. Resetting only one would leave the list still narrowed by the other.
    /// </summary>
    private void ResetCodeFilters(Action<string> setCodeFilter)
    {
        setCodeFilter("all");
        _setDaysFilter(0);
    }

    /// <summary>One redeem code card: days, copy button, code and status tags; pressing the card toggles it.</summary>
    private Element RedeemCodeRow(RedeemCode code, List<string> selectedCodes)
    {
        // A used code never counts as selected, even if its text is still in `selectedCodes`.
        // Matching ignores case, so "ab12" in the list selects a card whose code is "AB12".
        var selected = !code.Used
                       && selectedCodes.Any(x => string.Equals(x, code.Code, StringComparison.OrdinalIgnoreCase));
        // Used takes precedence over selected for the background, border and text color. This
        // gives three looks: a muted used card, a sky-tinted selected card and a plain white
        // unselected one.
        var bg = code.Used ? Col.Of("#F8FAFC") : selected ? Sky50 : Col.Of("#FFFFFF");
        var border = code.Used ? Col.Of("#F1F5F9") : selected ? Sky400 : Col.Of("#E2E8F0");
        var primary = code.Used ? Col.Tt("#94A3B8") : selected ? Sky800 : Col.Tt("#334155");
        // The copied check is case-sensitive (`Ordinal`), unlike the case-insensitive selection
        // check above. `_copiedCode` must hold exactly the same string as `code.Code` for the
        // check icon to appear.
        var codeCopied = string.Equals(_copiedCode, code.Code, StringComparison.Ordinal);

        // Pressing this button calls `CopyRedeemCode`. The icon and its color switch while this
        // code is the one recorded in `_copiedCode`.
        var copyButton = Factories.Button(
                VIcon.Glyph(codeCopied ? "\uE73E" : "\uE8C8", 13,
                    codeCopied ? Emerald600 : Col.Tt("#64748B")),
                () => CopyRedeemCode(code))
            .Width(26)
            .Height(26)
            .Padding(0)
            .CornerRadius(13)
            .Resources(CopyButtonResources);

        // The grid has two auto-height rows, a stretching left column and an auto-width right
        // column. Days go top-left, the copy button top-right, the code text bottom-left and the
        // status tags bottom-right. The order-number tag is added only when `OrderNo` is
        // non-empty.
        var rowContent = Factories.Grid([GridSize.Auto, GridSize.Auto], [GridSize.Star(1), GridSize.Auto],
            // 天数标签
            Factories.HStack(6,
                    VIcon.Glyph("\uE787", 13, primary),
                    Factories.TextBlock($"{code.Days}天")
                        .FontSize(15)
                        .FontWeight(FontWeights.ExtraBold)
                        .Foreground(primary),
                    Factories.TextBlock("VIP")
                        .FontSize(10)
                        .Foreground(primary))
                .Grid(0, 0, 1, 1),

            // 复制按钮
            copyButton.Grid(0, 1, 1, 1),

            // 兑换码
            Factories.HStack(6,
                    VIcon.Glyph("\uE192", 12, primary),
                    Factories.TextBlock(code.Code)
                        .FontFamily(MonoFont)
                        .FontSize(11)
                        .Foreground(primary))
                .Grid(1, 0, 1, 1),

            // 状态标签
            Factories.HStack(6,
                    VipTag(code.Used ? "已使用" : "未使用",
                        code.Used ? "#F1F5F9" : Emerald100,
                        code.Used ? "#64748B" : Emerald700),
                    Factories.When(code.OrderNo.Length > 0, () => OrderNoTag(code)))
                .HAlign(HorizontalAlignment.Right)
                .Grid(1, 1, 1, 1));

        // Pressing anywhere on the card border calls `ToggleRedeemCode` for this code.
        return Factories.Border(rowContent)
            .Background(bg)
            .BorderBrush(border)
            .BorderThickness(1)
            .CornerRadius(10)
            .Padding(10, 8)
            .OnPointerPressed((_, _) => ToggleRedeemCode(code));
    }

    /// <summary>
    /// The caller must pass a non-null value, because `.Value` on an empty nullable throws
    /// `InvalidOperationException`. Item1 and Item2 go straight to `RedeemFeedbackBox`.
    /// </summary>
    private static Element RedeemFeedbackPanel((bool, string)? redeemFeedback) =>
        RedeemFeedbackBox(redeemFeedback.Value.Item1, redeemFeedback.Value.Item2);

    /// <summary>
    /// The manual entry list is capped at 64 pixels high and scrolls once the rows exceed that
    /// height.
    /// </summary>
    private Element ManualEntriesList(List<ManualCodeEntry> manualEntries) =>
        VScroll.Viewer(Factories.VStack(4, manualEntries.Select(e => ManualCodeRow(e)).ToArray()))
            .MaxHeight(64);

    /// <summary>
    /// A device is selected when its `Id` equals `BillingState.SelectedDeviceId`.
    /// </summary>
    private static bool IsSelectedDevice(RechargeDevice d, BillingState s) => d.Id == s.SelectedDeviceId;

    /// <summary>
    /// Returns the first unused code whose text matches without regard to case, or null when none
    /// does.
    /// </summary>
    private static RedeemCode? FindUnusedCode(List<RedeemCode> unusedCodes, string code) =>
        unusedCodes.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// All three `MatchesManualInput` overloads apply the same `OrdinalIgnoreCase` rule to a code,
    /// a plain string or a manual entry. No trimming happens here, so the second argument must
    /// already be in its final form.
    /// </summary>
    private static bool MatchesManualInput(RedeemCode c, string manualInputTrim) =>
        string.Equals(c.Code, manualInputTrim, StringComparison.OrdinalIgnoreCase);

    private static bool MatchesManualInput(string c, string manualInputTrim) =>
        string.Equals(c, manualInputTrim, StringComparison.OrdinalIgnoreCase);

    private static bool MatchesManualInput(ManualCodeEntry e, string manualInputTrim) =>
        string.Equals(e.Code, manualInputTrim, StringComparison.OrdinalIgnoreCase);

    /// <summary>Selects the first <paramref name="count"/> unused codes.</summary>
    private void SelectFirstUnusedCodes(List<RedeemCode> unusedCodes, int count)
    {
        // `max` is at least 1, so the `Math.Clamp` bounds are always valid (0 ≤ max) and it cannot
        // throw, even when the list is empty.
        var max = Math.Max(1, unusedCodes.Count);
        // `take` ends up between 0 and max. For example, count 8 with 5 unused codes gives take 5,
        // count -2 gives 0, and count 1 with 0 codes gives 1.
        var take = Math.Clamp(count, 0, max);
        // Codes come from the front of the list in its current order. When `take` exceeds the
        // number of items, `Take` returns only what exists, so an empty list yields an empty
        // selection.
        var codes = unusedCodes.Take(take).Select(c => c.Code).ToList();
        // This call replaces the whole selection rather than adding to it.
        _setSelectedCodes(codes);
    }

    /// <summary>Grey selector card: two side-by-side choice columns.</summary>
    private static Element BuildPaySelectorBar(bool isRedeemTab, bool hasPayOrder, RechargeDevice? device,
        Action selectPurchase, Action selectRedeem) =>
        Factories.Border(
                Factories.HStack(4,
                    BuildPaySelectorColumn("购买兑换码", "\uE719",
                        !isRedeemTab,
                        Factories.When(hasPayOrder, BuildPendingOrderBadge),
                        selectPurchase),
                    BuildPaySelectorColumn("兑换码充值", "\uE895",
                        isRedeemTab,
                        device is null
                            ? null
                            : VipTag(
                                device.IsCurrent ? "当前设备" : "其他设备",
                                Sky100,
                                Sky700),
                        selectRedeem)))
            .Background(Slate50)
            .BorderBrush(Col.Of("#E2E8F0"))
            .BorderThickness(0, 0, 0, 1)
            .Padding(10, 6, 10, 0);
}
