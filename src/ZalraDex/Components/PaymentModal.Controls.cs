/*
 * Static builders for the small controls of the payment modal's recharge panel: a day stepper, a
 * result banner, a status pill, a remaining-time formatter, header and tab buttons, the hero
 * banner, step labels and list rows. Each method returns a fresh Element tree built from Reactor
 * factories and keeps no state of its own. Values come in as arguments, and user actions go out
 * through the callbacks passed in. A caller therefore sees a change only after it re-renders with
 * the new value. The palette comes from theme constants and `Col` helpers.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Elements;
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

internal sealed partial class PaymentModal : Microsoft.UI.Reactor.Core.Component
{
    // ===== 充值面板子控件 =====

    internal static Element DaysStepper(int value, int min, int max, Action<int> onChange, bool disabled = false)
    {
        // The stepper shows `value` but never stores it; each button hands the clamped next value
        // to `onChange`, and the caller must re-render with it. A button is enabled only when the
        // stepper is not disabled and the value can still move that way. For example, with min 1
        // and max 30, value 1 disables decrement and value 30 disables increment. If the value is
        // 0 with min 1, decrement is disabled and increment calls `onChange(1)`.
        return HStack(8,
            ActionButton("\uE738", !disabled && value > min, () => onChange(Math.Max(min, value - 1))),
            Border(
                Factories.TextBlock(value.ToString())
                    .FontSize(13)
                    .FontWeight(FontWeights.Bold)
                    .Foreground(Col.Tt("#1E293B"))
                    .HAlign(HorizontalAlignment.Center)
                    .VAlign(VerticalAlignment.Center))
                .Width(32).Height(30)
                .Background(Col.Of("#FFFFFF"))
                .BorderBrush(Col.Of("#00FFFFFF"))
                .BorderThickness(1)
                .CornerRadius(0),
            ActionButton("\uE710", !disabled && value < max,
                () => onChange(Math.Min(max, value + 1)))
        );
    }

    /// <summary>
    /// `ok` picks one of two palettes, and that one choice drives the icon, text colour, background
    /// and border together. Long messages wrap instead of widening the box.
    /// </summary>
    internal static Element ResultBox(bool ok, string msg)
    {
        return Border(
            HStack(8,
                VIcon.Glyph(ok ? "\uE73E" : "\uE7BA", 16, ok ? Emerald700 : Rose700)
                    .VAlign(VerticalAlignment.Center),
                Factories.TextBlock(msg)
                    .FontSize(13)
                    .Foreground(ok ? Emerald700 : Rose700)
                    .TextWrapping(TextWrapping.Wrap)
                    .VAlign(VerticalAlignment.Center))
        ).Padding(12, 8).Background(ok ? Emerald50 : Col.Of("#FFF1F2"))
            .BorderBrush(ok ? Col.Of("#D1FAE5") : Col.Of("#FFE4E6"))
            .BorderThickness(1).CornerRadius(8);
    }

    internal static Element StatusPill(string status)
    {
        // Only these four exact lowercase strings get a specific pill. Anything else, including
        // "Active" or null, falls to the discard arm and shows the grey unknown pill.
        return status switch
        {
            "active" => Pill("正常", "#D1FAE5", Emerald700),
            "expiring" => Pill("即将到期", "#FEF3C7", Amber700),
            "expired" => Pill("已过期", "#FFE4E6", "#BE123C"),
            _ => Pill("未知", "#F1F5F9", "#64748B")
        };
    }

    /// <summary>
    /// Null yields empty text in a muted colour, so callers can render it unconditionally. Zero or
    /// negative counts as expired.
    /// </summary>
    internal static (string Text, string Color) RemainingDisplay(long? remaining)
    {
        if (remaining == null) return (string.Empty, Col.Tt("#94A3B8"));
        if (remaining <= 0) return ("已过期", Rose600);
        // Under a day, the value is shown in whole hours rounded up, with a floor of 1. For
        // example, 5000 gives ceil(1.39) = 2 hours, and 30 gives ceil(0.008) = 0, which is lifted
        // to 1.
        if (remaining < 86400) return ($"剩余 {Math.Max(1L, (long)Math.Ceiling(remaining.Value / 3600.0))}小时", Amber600);
        // Days also round up, so 86400 gives 1 day and 172801 gives ceil(2.00001) = 3 days. Fewer
        // than 3 days keeps the warning colour; 3 or more switches to green.
        var days = (long)Math.Ceiling(remaining.Value / 86400.0);
        return ($"剩余 {days} 天", days < 3 ? Amber600 : Emerald600);
    }

    internal static Element HeaderButton(string label, string? glyph, bool active, Element? badge, Action onClick)
    {
        var fg = active ? Sky800 : Col.Tt("#64748B");
        Element content = Factories.TextBlock(label).FontSize(12).FontWeight(FontWeights.SemiBold)
            .Foreground(fg).VAlign(VerticalAlignment.Center);
        // The badge is appended after the label first and the glyph is prepended second, so the
        // final order is glyph, label, badge.
        if (badge is not null) content = HStack(6, content, badge.VAlign(VerticalAlignment.Center)).VAlign(VerticalAlignment.Center);
        if (glyph is not null) content = HStack(6, VIcon.ButtonIcon(glyph, 13).VAlign(VerticalAlignment.Center), content).VAlign(VerticalAlignment.Center);

        // Every button state is given a transparent background and border and the same foreground,
        // so hover and press do not change its look. The active state shows only through the outer
        // Border: a white fill and a 1-pixel Sky600 line on the left edge alone, since thickness
        // is ordered left, top, right, bottom. Only the top corners are rounded.
        return Factories.Border(
            Button(content, onClick).Padding(12, 8).CornerRadius(0)
                .Resources(r => r
                    .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#00FFFFFF"))
                    .Set("ButtonBackgroundPressed", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF"))
                    .Set("ButtonForeground", fg)
                    .Set("ButtonForegroundPointerOver", fg)
                    .Set("ButtonForegroundPressed", fg)
                ).HAlign(HorizontalAlignment.Stretch)
                .VAlign(VerticalAlignment.Stretch))
                .Background(active ? Col.Of("#FFFFFF") : "#00FFFFFF")
                .BorderBrush(active ? Sky600 : "#00FFFFFF")
                .BorderThickness(active ? 1 : 0, 0, 0, 0)
                .CornerRadius(6, 6, 0, 0);
    }

    internal static Element Hero()
    {
        // A star column holds the icon and titles, and an auto column holds the close button, so
        // the button stays flush right at any width. The close button calls `OnCloseClick`.
        return Factories.Grid(
            new[] { GridSize.Star(1), GridSize.Auto },
            new[] { GridSize.Star(1) },
            HStack(10,
                Factories.Border(
                    VIcon.Glyph("\uE7BF", 16, "#FFFFFF")
                        .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                ).Width(30).Height(30).CornerRadius(6).Background(Col.Of("#1FFFFFFF")).BorderBrush(Col.Of("#33FFFFFF")).BorderThickness(1)
                 .VAlign(VerticalAlignment.Center),
                VStack(4,
                    Factories.TextBlock("节点续费").FontSize(17).FontWeight(FontWeights.Bold).Foreground(Col.Tt("#FFFFFF")),
                    Factories.TextBlock("购买兑换码或直接为设备充值").FontSize(13).Foreground(Col.Tt("#E0F2FE"))
                ).VAlign(VerticalAlignment.Center)
            ).Grid(row: 0, column: 0),
            VButton.Ghost("\uE8BB", new Action(OnCloseClick),
                    new VButtonOptions(null, null, null, null, null, null, false, null, "#1AFFFFFF", null, "#E0F2FE", null, false, 1, "payment-close", true))
                .VAlign(VerticalAlignment.Center)
                .Grid(row: 0, column: 1)
        ).Background(Col.Of("#075985")).Padding(14, 10, 8, 10);
    }

    internal static Element StepNum(int n)
    {
        // A 20×20 box with corner radius 10 renders as a circle around the step number.
        return Factories.Border(
            Factories.TextBlock(n.ToString()).FontSize(12).FontWeight(FontWeights.SemiBold)
                .Foreground(Sky700).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
        ).Width(20).Height(20).Background(Col.Of("#FFFFFF")).BorderBrush(Sky200).BorderThickness(1)
            .CornerRadius(10);
    }

    internal static Element RedeemStepLabel()
    {
        // Steps 1 and 2 sit side by side, joined by a glyph, and are centred inside a tinted box.
        return Factories.Border(
            HStack(12,
                HStack(6, StepNum(1), Factories.TextBlock("选择未使用兑换码").FontSize(13).FontWeight(FontWeights.Bold).Foreground(Sky800).VAlign(VerticalAlignment.Center)),
                VIcon.Glyph("\uE72A", 14, Col.Tt("#0EA5E9")).VAlign(VerticalAlignment.Center),
                HStack(6, StepNum(2), Factories.TextBlock("选择设备并确认充值").FontSize(13).FontWeight(FontWeights.Bold).Foreground(Sky800).VAlign(VerticalAlignment.Center))
            ).HAlign(HorizontalAlignment.Center)
        ).Background(Sky50).BorderBrush(Sky100).BorderThickness(1).CornerRadius(8)
            .Padding(16, 8);
    }

    internal static Element Tab(string label, bool active, Action onClick)
    {
        // Height 26 with corner radius 13 gives fully rounded ends. The active tab stays white in
        // every state, while an inactive tab lightens on hover and darkens slightly on press. Only
        // the border brushes switch with `active`; no border thickness is set here.
        return Button(
                Factories.TextBlock(label)
                    .FontSize(11)
                    .FontWeight(FontWeights.Medium)
                    .Foreground(active ? Sky700 : Col.Tt("#64748B"))
                    .VAlign(VerticalAlignment.Center),
                onClick)
            .Height(26)
            .Padding(8, 0, 8, 0)
            .CornerRadius(13)
            .Resources(r => r
                .Set("ButtonBackground", active ? Col.Of("#FFFFFF") : "#00FFFFFF")
                .Set("ButtonBackgroundPointerOver", active ? Col.Of("#FFFFFF") : Col.Of("#F8FAFC"))
                .Set("ButtonBackgroundPressed", active ? Col.Of("#FFFFFF") : Col.Of("#F1F5F9"))
                .Set("ButtonBorderBrush", active ? Sky200 : Col.Of("#E2E8F0"))
                .Set("ButtonBorderBrushPointerOver", active ? Sky200 : Col.Of("#E2E8F0"))
                .Set("ButtonBorderBrushPressed", active ? Sky200 : Col.Of("#E2E8F0")));
    }

    internal static Element RowItem(string title, string sub, Element right)
    {
        Element left;
        // An empty subtitle collapses the left side to the title alone, so no blank second line is
        // reserved.
        if (sub.Length == 0)
        {
            left = Factories.TextBlock(title).FontSize(12).FontWeight(FontWeights.SemiBold).Foreground(Col.Tt("#1E293B"));
        }
        else
        {
            left = VStack(2,
                Factories.TextBlock(title).FontSize(12).FontWeight(FontWeights.SemiBold).Foreground(Col.Tt("#1E293B")),
                Factories.TextBlock(sub).FontSize(10.5).Foreground(Col.Tt("#64748B")));
        }

        // The right element goes in an auto column, right-aligned and vertically centred. A null
        // `right` is replaced with an empty element. The bottom-only border acts as a divider
        // between stacked rows.
        return Factories.Border(
            Factories.Grid(
                new[] { GridSize.Star(1), GridSize.Auto },
                new[] { GridSize.Star(1) },
                left.Grid(row: 0, column: 0),
                (right ?? Factories.Empty()).VAlign(VerticalAlignment.Center).HAlign(HorizontalAlignment.Right)
                    .Grid(row: 0, column: 1)
            )
        ).Padding(10, 8)
         .Background(Slate50)
         .BorderBrush(Col.Of("#F1F5F9"))
         .BorderThickness(0, 0, 0, 1);
    }
}
