/*
 * Builds the buy section of the payment modal and the grid that lays out the modal's top area. The
 * channel cards read the selected channel from the BillingState passed in and change it through
 * SetPayChannel. The order button then calls the WeChat or Alipay order method based on that same
 * selection. The component's creating flag greys out the button and replaces the status area with
 * pulsing placeholder bars. Otherwise the status area shows the QR section, the order-placed
 * section or nothing, checked in that order.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using System;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

sealed partial class PaymentModal : Component
{
    /// <summary>
    /// Everything here is rebuilt on each render from the billing state and the component's own
    /// flags, so the panel reflects the latest selection, quantity and order state.
    /// </summary>
    Element PaymentConfigSection(BillingState s)
    {
        // Builds one selectable channel card. The ml and mr margins let the two cards sit 4 + 4
        // apart across the column split. Glyph colours always apply, while the active colours
        // replace the fixed white and slate defaults only for the selected card.
        Element Channel(string channel, string title, string sub, string svgName, string glyphFg, string glyphBg, string activeBorder, string activeBg, string activeFg, double ml, double mr)
        {
            // The comparison is an exact string match, so a selection outside the two channel keys
            // leaves both cards looking inactive.
            var on = s.SelectedPayChannel == channel;
            var tc = on ? activeFg : Col.Tt("#64748B");
            return Grid(
                rows:    [GridSize.Star()],
                columns: [GridSize.Star()],
                children:
                [
                    HStack(10,
                        Border(VIcon.Svg(svgName, 14, glyphFg).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)).Width(24).Height(24).CornerRadius(12).Background(glyphBg).VAlign(),
                        VStack(2,
                            TextBlock(title).FontSize(13).FontWeight(FontWeights.Bold).Foreground(tc),
                            TextBlock(sub).FontSize(12).Foreground(tc)
                        )
                    ).VAlign()
                ]
            )
            .Height(48)
            .Background(on ? activeBg : Col.Of("#FFFFFF"))
            .BorderBrush(on ? activeBorder : Col.Of("#E2E8F0"))
            .BorderThickness(1)
            .CornerRadius(6)
            .Margin(left: ml, right: mr)
            .OnPointerPressed((_, e) =>
            {
                // Marking the press handled stops it from reaching pointer handlers on ancestor
                // elements before the channel is switched.
                e.Handled = true;
                SetPayChannel(channel);
            });
        }

        // Two equal star columns split the width evenly, and each card is placed in its own cell.
        var channelGrid = Grid(
            rows:    [GridSize.Star()],
            columns: [GridSize.Star(), GridSize.Star()],
            children:
            [
                Channel("ALIPAY", "支付宝", "跳转浏览器完成支付", "simple-icons--alipay", "#1677FF", "#1A1677FF", Sky400, Sky50, Sky700, 0, 4).Grid(0, 0, 1, 1),
                Channel("WECHAT", "微信支付", "微信扫码支付", "basil--wechat-solid", "#07C160", "#1A07C160", "#10B981", Emerald50, Emerald700, 4, 0).Grid(0, 1, 1, 1),
            ]
        );

        // The quantity input is given 1 and 99 as its bounds, together with the setQuantity
        // callback and the creating flag.
        var purchaseRow = Border(
            Grid(
                rows:    [GridSize.Star()],
                columns: [GridSize.Star(), GridSize.Star()],
                children:
                [
                    VStack(2,
                        TextBlock("购买时长/数量").FontSize(13).FontWeight(FontWeights.Bold).Foreground(Col.Tt("#334155")),
                        TextBlock($"每台设备 ¥{unitPriceText}/月").FontSize(13).Foreground(Col.Tt("#64748B"))
                    ).Grid(0, 0, 1, 1),
                    NumericInput(quantity, 1, 99, setQuantity, creating)
                        .HAlign(HorizontalAlignment.Right).VAlign()
                        .Grid(0, 1, 1, 1),
                ]
            )
        )
        .Padding(12, 8)
        .Background(Col.Of("#99F8FAFC"))
        .BorderBrush(Col.Of("#E2E8F0"))
        .BorderThickness(1)
        .CornerRadius(6);

        // Once an order exists, the label no longer shows the total and offers to buy again
        // instead.
        var placeActionText = hasPayOrder ? "重新购买兑换码" : $"购买兑换码（合计：¥{totalPriceText}）";
        Action placeAction = () =>
        {
            // Any value other than "WECHAT", including null, falls through to the Alipay order.
            if (s.SelectedPayChannel == "WECHAT")
                PlaceWechatOrderForCredits();
            else
                PlaceAlipayOrderForCredits();
        };

        // While creating is true, all three colour arguments become the same grey. Both creating
        // and its negation are also passed in their own positions.
        var createButton = VButton.Primary(placeActionText, placeAction, new VButtonOptions(
                null, null, 32, null, 6, null, true,
                creating ? Col.Of("#CBD5E1") : Col.Of("#0369A1"),
                creating ? Col.Of("#CBD5E1") : Col.Of("#075985"),
                creating ? Col.Of("#CBD5E1") : Col.Of("#0369A1"),
                null, null, creating, 1, null, !creating))
            .HAlign(HorizontalAlignment.Stretch);

        // The creating check comes first, so when creating and payQrVisible are both true the
        // placeholder bars win. The placeholder bars use PollIntervalMs as one of their pulse
        // arguments.
        var placeholder = creating
            ? Border(
                VStack(8,
                    Factories.Component<PulseBorder, PulseBorderProps>(new PulseBorderProps(128, 16, 4, null, Col.Of("#E2E8F0"), 1, PollIntervalMs, 0.5))
                        .HAlign(HorizontalAlignment.Left),
                    Factories.Component<PulseBorder, PulseBorderProps>(new PulseBorderProps(0, 36, 4, null, Col.Of("#E2E8F0"), 1, PollIntervalMs, 0.5)),
                    Factories.Component<PulseBorder, PulseBorderProps>(new PulseBorderProps(176, 16, 4, null, Col.Of("#E2E8F0"), 1, PollIntervalMs, 0.5))
                        .HAlign(HorizontalAlignment.Left)
                )
            )
            .Background(Slate50)
            .BorderBrush(Col.Of("#F1F5F9"))
            .BorderThickness(1)
            .CornerRadius(6)
            .Padding(12)
            : payQrVisible ? BuildPaymentQrSection()
            : orderPlaced ? BuildOrderPlacedSection()
            : Empty();

        // The header badge appears only when hasPayOrder is true. The children stack top to
        // bottom: header, channels, quantity row, button, status area.
        return Border(
            VStack(10,
                VStack(4,
                    HStack(8,
                        TextBlock("购买兑换码").FontSize(13).FontWeight(FontWeights.ExtraBold).Foreground(Col.Tt("#0F172A")),
                        When(hasPayOrder, () => Border(
                            TextBlock("已下单").FontSize(12).FontWeight(FontWeights.Bold).Foreground(Emerald700).VAlign()
                        )
                        .Background(Emerald50)
                        .CornerRadius(10)
                        .Padding(12, 4, 12, 4)
                        .VAlign())
                    ).VAlign(),
                    TextBlock("选择支付方式下单，支付完成后会得到兑换码。")
                        .FontSize(13).Foreground(Col.Tt("#64748B"))
                ),
                channelGrid,
                purchaseRow,
                createButton,
                placeholder
            )
        )
        .Background(Col.Of("#FFFFFF"))
        .BorderBrush(Sky200)
        .BorderThickness(1)
        .CornerRadius(16)
        .Padding(14);
    }

    Element PaymentTopSection()
    {
        // The summary fills the auto-height first row and spans both columns. The redeem input and
        // result split the second row evenly, with 6 + 6 margins between them, and the whole grid
        // has a fixed height of 464.
        return Grid(
            rows:    [GridSize.Auto, GridSize.Star()],
            columns: [GridSize.Star(), GridSize.Star()],
            children:
            [
                PaymentSummarySection().Margin(0, 0, 0, 10).Grid(0, 0, 1, 2),
                PaymentRedeemInputSection().Margin(0, 0, 6, 0).Grid(1, 0, 1, 1),
                PaymentRedeemResultSection().Margin(6, 0, 0, 0).Grid(1, 1, 1, 1),
            ]
        )
        .Height(464);
    }
}
