/*
 * Builds the per-device recharge panel of the payment modal and runs its three actions: creating
 * an Alipay order and polling it, creating a WeChat order and showing its QR image while polling,
 * and redeeming codes onto a device. RechargeScope reads state it shares with the rest of the
 * modal, such as selCount, canSubmit, totalPrice and the gav object's fields and setters. Its
 * render methods only read that state. Its async methods write errors, messages, feedback and
 * order details back through gav setters and hand order numbers to gav.paymentFlow for polling.
 * The small scope classes each pair one list item (a code, a device, a manual entry) with a shared
 * scope and forward that item's events to it.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.App.Services;
using ZalraDex.Models;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>
/// 缴费弹窗：微信 / 支付宝支付 + 兑换码充值。
/// </summary>
internal sealed partial class PaymentModal : global::Microsoft.UI.Reactor.Core.Component
{
    private sealed partial class RechargeScope
    {
        /// <summary>
        /// Lays out a header with the device name and a total pill, optional redeem feedback, the
        /// manual input, any manual entries, a selection summary, an optional second line, and a
        /// card with the stepper and preview next to the submit button.
        /// </summary>
        internal Element RenderDevicePanel(RechargeDevice d)
        {
            // The box shows gav.manualInput and sends every edit through gav.SetManualInput; its
            // per-state colors come from ApplyManualInputResources.
            var manualBox = TextBox(gav.manualInput, gav.SetManualInput, "可手动输入兑换码，多个兑换码用逗号隔开", null)
                .Height(38)
                .Padding(10, 0, 10, 0)
                .FontSize(12)
                .CornerRadius(6)
                .Resources(ApplyManualInputResources);

            // A count of zero or less shows the hint; otherwise, for example, 3 selected codes
            // totalling 90 days show "库存已选：3 张 / 90 天".
            var selectionText = selCount <= 0
                ? "左侧 + / - 会自动选择库存兑换码，输入框可额外填入手动兑换码"
                : $"库存已选：{selCount} 张 / {selDays} 天";

            var preview = previewDate != null
                ? TextBlock("预计延期至：" + previewDate).FontSize(10.5).Foreground(Emerald600)
                : TextBlock("选择或输入兑换码后查看到期时间").FontSize(10.5).Foreground(Col.Tt("#94A3B8"));

            // When canSubmit is false, all three states use the same gray, so hover and press give
            // no visual change; canSubmit is also passed into the button options.
            var submitBackground = canSubmit ? Col.Of("#075985") : Col.Of("#CBD5E1");
            var submitHoverBackground = canSubmit ? Col.Of("#0284C7") : Col.Of("#CBD5E1");
            var submitPressedBackground = canSubmit ? Col.Of("#0369A1") : Col.Of("#CBD5E1");

            // The stepper runs from 0 to Math.Max(1, unusedCodes.Count), so its upper bound stays
            // at least 1 even with no stock. Its last argument is true while s.RedeemingCode is
            // set or no unused codes exist. In the header the name takes the star column, so a
            // long name is cut with an ellipsis while the pill keeps its auto width.
            return Border(VStack(10, new Element[]
                {
                    Grid(
                        new[] { GridSize.Star(1), GridSize.Auto },
                        new[] { GridSize.Auto },
                        new Element[]
                        {
                            TextBlock("为「" + d.Name + "」充值")
                                .FontSize(12)
                                .FontWeight(FontWeights.SemiBold)
                                .Foreground(Col.Tt("#334155"))
                                .TextTrimming(TextTrimming.CharacterEllipsis)
                                .MaxLines(1)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 0, 1, 1),
                            Pill($"共 {effectivePillCount} 张 / {effectivePillDays} 天", Sky100, Sky800)
                                .VAlign(VerticalAlignment.Center)
                                .Margin(8, 0, 0, 0)
                                .Grid(0, 1, 1, 1),
                        }),
                    When(gav.redeemFeedback.HasValue, gav.RenderRedeemFeedback),
                    manualBox,
                    When(gav.manualEntries.Count > 0, gav.RenderManualEntries),
                    TextBlock(selectionText)
                        .FontSize(10.5)
                        .Foreground(selCount > 0 ? Sky700 : Col.Tt("#94A3B8"))
                        .TextTrimming(TextTrimming.CharacterEllipsis)
                        .MaxLines(1),
                    When(line2Text.Length > 0, RenderLine2),
                    Grid(
                        new[] { GridSize.Star(1), GridSize.Auto },
                        new[] { GridSize.Star(1) },
                        new Element[]
                        {
                            Border(VStack(6, new Element[]
                                {
                                    Grid(
                                        new[] { GridSize.Star(1), GridSize.Auto },
                                        new[] { GridSize.Auto },
                                        new Element[]
                                        {
                                            TextBlock("消耗张数")
                                                .FontSize(11)
                                                .FontWeight(FontWeights.SemiBold)
                                                .Foreground(Col.Tt("#334155"))
                                                .VAlign(VerticalAlignment.Center)
                                                .Grid(0, 0, 1, 1),
                                            Stepper(selCount, 0, Math.Max(1, unusedCodes.Count), SetSelCount,
                                                    s.RedeemingCode || unusedCodes.Count == 0)
                                                .Grid(0, 1, 1, 1),
                                        }),
                                    preview,
                                }))
                                .Background(Col.Of("#FFFFFF"))
                                .BorderBrush(Col.Of("#F1F5F9"))
                                .BorderThickness(1)
                                .CornerRadius(6)
                                .Padding(12, 8)
                                .Grid(0, 0, 1, 1),
                            VButton.Primary("确认充值本设备", () => _ = SubmitRedeemAsync(),
                                    new VButtonOptions(null, null, 32, null, 6, null, true,
                                        submitBackground, submitHoverBackground, submitPressedBackground,
                                        null, null, s.RedeemingCode, 1, null, canSubmit))
                                .VAlign(VerticalAlignment.Bottom)
                                .HAlign(HorizontalAlignment.Right)
                                .Grid(0, 1, 1, 1),
                        }),
                }))
                .Background(Slate50)
                .BorderBrush(Sky100)
                .BorderThickness(1)
                .CornerRadius(10)
                .Margin(0, 8, 0, 0)
                .Padding(12, 10);
        }

        /// <summary>
        /// Sets the text box colors for its normal, hover and focused states, so the background
        /// stays white in all of them. While manualInputInvalid is true, each border state uses
        /// Rose600, so the error color survives hover and focus.
        /// </summary>
        internal void ApplyManualInputResources(ResourceBuilder r)
        {
            r.Set("TextControlBackground", Col.Of("#FFFFFF"))
                .Set("TextControlBackgroundPointerOver", Col.Of("#FFFFFF"))
                .Set("TextControlBackgroundFocused", Col.Of("#FFFFFF"))
                .Set("TextControlForeground", Col.Tt("#334155"))
                .Set("TextControlForegroundFocused", Col.Tt("#334155"))
                .Set("TextControlPlaceholderForeground", Col.Tt("#94A3B8"))
                .Set("TextControlPlaceholderForegroundFocused", Col.Tt("#94A3B8"))
                .Set("TextControlBorderBrush", manualInputInvalid ? Rose600 : Col.Of("#CBD5E1"))
                .Set("TextControlBorderBrushPointerOver", manualInputInvalid ? Rose600 : Col.Of("#94A3B8"))
                .Set("TextControlBorderBrushFocused", manualInputInvalid ? Rose600 : Sky800);
        }

        /// <summary>
        /// Shown only when line2Text is non-empty, as the panel's When call checks; its color comes
        /// from line2Color.
        /// </summary>
        internal Element RenderLine2()
        {
            return TextBlock(line2Text)
                .FontSize(10.5)
                .Foreground(line2Color)
                .TextTrimming(TextTrimming.CharacterEllipsis)
                .MaxLines(1);
        }

        /// <summary>
        /// Unlike the single-line texts in the panel, the error text wraps, so a long message is
        /// shown in full.
        /// </summary>
        internal Element RenderPayError()
        {
            return Border(TextBlock(displayPayError)
                    .FontSize(11)
                    .Foreground(Red600)
                    .TextWrapping(TextWrapping.Wrap))
                .Background(Red50)
                .BorderBrush(Red100)
                .BorderThickness(1)
                .CornerRadius(8)
                .Padding(12, 8)
                .Margin(12, 0, 12, 12);
        }

        /// <summary>
        /// Creates an Alipay order for totalPrice and opens its pay link in the browser, then
        /// starts polling by order number.
        /// </summary>
        internal async Task CreateAlipayOrderAndPollAsync()
        {
            // Returns while creating is set, so no second order starts during creation.
            if (creating)
                return;

            // Clears the previous error and message before the new attempt.
            gav.setPayError.Invoke(string.Empty);
            gav.setPaymentMessage.Invoke(string.Empty);

            // Any exception from order creation, opening the browser or starting polling is caught
            // and discarded, leaving the cleared fields empty.
            try
            {
                // totalPrice is passed here as is, while the WeChat path rounds it to two decimals
                // first.
                var order = await billing.CreateAlipayOrderAsync(totalPrice, GetBillingUserId(user), default);

                // With an empty PayUrl nothing opens, but polling still starts with the order
                // number.
                if (order.PayUrl.Length > 0)
                {
                    OpenInBrowser(order.PayUrl);
                    gav.setPaymentMessage.Invoke("支付宝支付链接已在系统默认浏览器打开，正在等待支付确认...");
                }
                else
                {
                    gav.setPaymentMessage.Invoke("订单已创建，等待支付链接");
                }

                gav.paymentFlow.StartAlipayPolling(order.OrderNo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Also returns while gav.checking is true, so no new WeChat order is made while one is
        /// being checked.
        /// </summary>
        internal async Task CreateWechatOrderAndShowQrAsync()
        {
            if (creating || gav.checking)
                return;

            gav.setPayError.Invoke(string.Empty);
            gav.setPaymentMessage.Invoke(string.Empty);

            try
            {
                // Rounds to two decimals, for example 19.996 becomes 20.
                double finalAmount = Math.Round(totalPrice, 2);

                // The description carries gav.quantity, for example "Redeem code recharge x3".
                var order = await billing.CreateWechatOrderAsync(finalAmount, $"Redeem code recharge x{gav.quantity}", false, default);

                // Stores the order number, writes the pay URL as a QR image, shows it, and marks
                // the order as checking and unpaid; polling starts only after these setters.
                gav.setOrderNo(order.OrderNo);
                gav.setQrPath(WriteQrPng(order.PayUrl));
                gav.setPayQrVisible(true);
                gav.setChecking(true);
                gav.setPaymentPaid(false);

                gav.paymentFlow.StartWechatPolling(order.OrderNo);
            }
            catch (Exception ex)
            {
                // On failure, resets the WeChat state with false and shows the exception message,
                // or a default text when the message is empty.
                gav.paymentFlow.ResetWechatPaymentState(false);
                gav.setPayError.Invoke(string.IsNullOrEmpty(ex.Message)
                    ? "创建微信支付订单失败"
                    : ex.Message);
            }
        }

        /// <summary>
        /// Combines the selected stock codes and then the valid manual entries into one list, and
        /// redeems each one to the device.
        /// </summary>
        internal async Task SubmitRedeemAsync()
        {
            if (!canSubmit || device == null)
                return;

            // MergeCode gets merge by reference and adds each code to merge.merged; stock codes go
            // in before manual ones.
            var merge = new MergeState { merged = new List<(string, int)>() };
            foreach (var code in selItems)
                MergeCode(code.Code, code.Days, ref merge);
            foreach (var entry in manualValid)
                MergeCode(entry.Code, entry.Days, ref merge);

            // Nothing to redeem gives a failure feedback and no calls.
            if (merge.merged.Count == 0)
            {
                gav.setRedeemFeedback((false, "请选择要消耗的兑换码"));
                return;
            }

            var clientId = device.ClientId;
            // Without a client id the device cannot be targeted, so it stops with a hint to log in
            // again.
            if (clientId.Length == 0)
            {
                gav.setRedeemFeedback((false, "当前账号下未找到该设备节点，请重新登录后再试"));
                return;
            }

            // Clears old feedback before the redeem calls.
            gav.setRedeemFeedback(null);

            try
            {
                // Codes are redeemed one at a time. If one call throws, codes redeemed before it
                // stay redeemed and the catch reports only that error.
                foreach (var (code, days) in merge.merged)
                    await billing.RedeemCodeToDeviceAsync(code, clientId, days, default);

                // Waits for the reload; the following billing refresh runs without being awaited.
                await gav.paymentFlow.ReloadAfterPaymentAsync(CancellationToken.None);

                _ = Billing.RefreshBillingFromClientNodesAsync(currentIp, machineId, currentNodeId, true, 300000d, default);
                // The reported count is the number of merged entries.
                Toasts.Success($"已成功消耗 {merge.merged.Count} 张兑换码", "兑换成功", PollIntervalMs, false);
                gav.setRedeemFeedback((true, $"兑换成功，已成功消耗 {merge.merged.Count} 张兑换码。"));
            }
            catch (Exception ex)
            {
                var message = string.IsNullOrEmpty(ex.Message) ? "兑换失败，请稍后重试" : ex.Message;
                Toasts.Error(message, "兑换失败", 3000, false);
                gav.setRedeemFeedback((false, message));
            }
        }
    }

    /// <summary>
    /// Links one RedeemCode to the modal scope that owns code selection.
    /// </summary>
    private sealed class CodeScope
    {
        public RedeemCode c;
        public ModalScope modal;

        internal bool MatchesCode(string x)
        {
            // Uses an ordinal, case-insensitive comparison, so "abc12" matches "ABC12".
            return string.Equals(x, c.Code, StringComparison.OrdinalIgnoreCase);
        }

        internal void Toggle()
        {
            modal.ToggleCode(c.Code);
        }

        internal Element RenderOrderNo()
        {
            return TextBlock("订单 " + c.OrderNo).FontSize(10.5).Foreground(Col.Tt("#94A3B8"));
        }

        internal void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Marks the press handled so parent elements do not also react to it, then passes the
            // code and its used flag to the modal.
            e.Handled = true;
            modal.OnCodePressed(c.Code, c.Used);
        }
    }

    /// <summary>
    /// Links one RechargeDevice to its remaining-time label and the shared RechargeScope.
    /// </summary>
    private sealed class DeviceScope
    {
        public RechargeDevice d;
        /// <summary>
        /// Holds the remaining-time text and its foreground color.
        /// </summary>
        public (string, string) remaining;
        public RechargeScope recharge;

        /// <summary>
        /// Ignores isChecked, so any change of the control selects this device by id.
        /// </summary>
        internal void OnSelectedChanged(bool isChecked)
        {
            Billing.SetSelectedDeviceId(d.Id);
        }

        internal Element RenderRemaining()
        {
            return TextBlock(remaining.Item1).FontSize(10.5).Foreground(remaining.Item2);
        }

        internal void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            Billing.SetSelectedDeviceId(d.Id);
        }

        /// <summary>
        /// Uses the shared RechargeScope, so every device panel reads the same selection state.
        /// </summary>
        internal Element RenderPanel()
        {
            return recharge.RenderDevicePanel(d);
        }
    }

    private sealed partial class ManualEntryScope
    {
        /// <summary>
        /// Links one manual code entry to the modal scope.
        /// </summary>
        public ManualCodeEntry e;
        public ModalScope modal;
    }
}
