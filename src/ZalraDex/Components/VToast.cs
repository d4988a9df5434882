/*
 * Shows the toast list as a column in the top-right corner and dismisses each toast after its
 * lifetime. Render reads the items from the ToastStore through UseStore. An effect that reruns on
 * every store version starts one delayed Dismiss per toast id, using _scheduled to avoid duplicate
 * timers. BuildToast chooses a palette from the severity and draws either a one-line compact chip
 * or a full card with a close button.
 */
using ZalraDex.Reactive;
using ZalraDex.Stores;
using ZalraDex.Theming;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
namespace ZalraDex.Components;

/// <summary>全局 Toast 容器：订阅 ToastStore，把每条渲染为大卡片，自动消失；右上角纵向堆叠。</summary>
internal sealed class VToast : Component
{
    /// <summary>
    /// Memo is keyed on the store version and the theme version, so the toast list is rebuilt when
    /// either one changes.
    /// </summary>
    public override Element Render() => Factories.Memo(ctx =>
    {
        ctx.UseTheme();
        var store = App.Services.Toasts;
        var items = ctx.UseStore(store);

        // 为还没安排自动关闭的每条定一个定时器（只安排一次）
        ctx.UseEffect(() =>
        {
            // The loop walks a copy of the items, so later changes to the store's collection
            // cannot disturb it.
            foreach (var t in items.ToList())
            {
                // HashSet.Add returns false for an id that is already present, so each toast gets
                // exactly one timer even though the effect runs again on every version change.
                if (!_scheduled.Add(t.Id)) continue;
                var id = t.Id;
                // Math.Max turns a negative Life such as -500 into 0, which means immediate
                // dismissal; passed as-is, -1 would wait forever and other negatives would throw.
                // The continuation runs on the synchronization context that was current when the
                // effect ran.
                Task.Delay(Math.Max(0, t.Life)).ContinueWith(_ =>
                {
                    // Removing the id first keeps _scheduled limited to toasts whose timers are
                    // still pending.
                    _scheduled.Remove(id);
                    store.Dismiss(id);
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }, store.Version);

        // With no toasts, nothing is rendered.
        if (items.Count == 0) return Factories.Empty();

        // 不铺满全屏：只占右上角列，背后内容仍可交互
        return Factories.VStack(8, items.Select(t => BuildToast(store, t)).ToArray())
            .Width(400)
            .HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Top)
            .Margin(0, 20, 20, 0);
    }, App.Services.Toasts.Version, ThemeService.Version);

    /// <summary>
    /// This set lives on the component instance, so it survives across renders.
    /// </summary>
    private readonly HashSet<long> _scheduled = new();

    /// <summary>
    /// Despite the tuple names, border feeds the card background, fg the border brush, title the
    /// icon and summary colour, and hoverBg the close button's hover and pressed background; any
    /// unknown severity gets the blue default.
    /// </summary>
    private static Element BuildToast(ToastStore store, ToastItem t)
    {
        (string border, string fg, string title, string hoverBg, string iconGlyph) = t.Severity switch
        {
            "success" => ("#F0FDF4", "#BBF7D0", "#16A34A", "#DCFCE7", "\uE73E"),
            "warn" => ("#FEFCE8", "#FEF08A", "#CA8A04", "#FEF9C3", "\uE7BA"),
            "error" => ("#FEF2F2", "#FECACA", "#DC2626", "#FEE2E2", "\uE783"),
            _ => ("#EFF6FF", "#BFDBFE", "#2563EB", "#DBEAFE", "\uE946"),
        };

        // 精简模式：只显示一行摘要，去掉操作按钮
        if (t.Compact)
        {
            // A compact toast shows Detail when it is non-empty and otherwise Summary. The
            // background string drops the first character of Col.Of(border) and prefixes "#F2", so
            // "#F0FDF4" would become "#F2F0FDF4".
            return Factories.Border(
                    Factories.HStack(6,
                        VIcon.Glyph(iconGlyph, 12, Col.Tt(title)).VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(t.Detail.Length > 0 ? t.Detail : t.Summary)
                            .FontSize(12)
                            .Foreground(Col.Tt("#334155"))
                            .VAlign(VerticalAlignment.Center)))
                .Padding(8, 5, 10, 5)
                .Background("#F2" + Col.Of(border).Substring(1))
                .BorderBrush(Col.Of(fg))
                .BorderThickness(1)
                .CornerRadius(4)
                .HAlign(HorizontalAlignment.Left);
        }

        // Only non-empty texts become rows; if both are empty, the stack is empty.
        var rows = new List<Element>();
        if (t.Summary.Length > 0)
            rows.Add(Factories.TextBlock(t.Summary).FontSize(16).FontWeight(FontWeights.Medium)
                .Foreground(Col.Tt(title)).TextWrapping(TextWrapping.Wrap).VAlign(VerticalAlignment.Center));
        if (t.Detail.Length > 0)
            rows.Add(Factories.TextBlock(t.Detail).FontSize(14).FontWeight(FontWeights.Medium)
                .Foreground(Col.Tt("#334155")).TextWrapping(TextWrapping.Wrap).VAlign(VerticalAlignment.Center));

        // The grid columns are Auto, Star and Auto, holding the icon, the text that takes the
        // remaining width, and the close button, with no row definitions. The button's normal
        // colours are fully transparent, and clicking it dismisses the toast at once.
        return Factories.Border(
                Factories.Grid(
                        new[] { GridSize.Auto, GridSize.Star(1), GridSize.Auto },
                        Array.Empty<GridSize>(),
                        VIcon.Glyph(iconGlyph, 18, Col.Tt(title)).VAlign(VerticalAlignment.Top)
                             .Grid(0, 0),
                        Factories.VStack(8, rows.ToArray())
                             .Grid(0, 1),
                        Factories.Button(
                                    VIcon.Glyph("\uE8BB", 14, Col.Tt(title))
                                         .VAlign(VerticalAlignment.Center).HAlign(HorizontalAlignment.Center),
                                    () => store.Dismiss(t.Id))
                                 .Width(28).Height(28)
                                 .Padding(0)
                                 .CornerRadius(14)
                                 .VAlign(VerticalAlignment.Top)
                                 .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF"))
                                                   .Set("ButtonBackgroundPointerOver", Col.Of(hoverBg))
                                                   .Set("ButtonBackgroundPressed", Col.Of(hoverBg))
                                                   .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                                                   .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                                                   .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))
                                 .Grid(0, 2)))
                    .Padding(12)
                    .Background("#F2" + Col.Of(border).Substring(1))
                    .BorderBrush(Col.Of(fg))
                    .BorderThickness(1)
                    .CornerRadius(6);
    }
}
