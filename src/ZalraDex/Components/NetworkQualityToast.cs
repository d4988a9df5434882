/*
 * Shows a fixed-width corner card for the network quality store: hooks read the store's state, and
 * the card renders nothing while the phase is Hidden. An effect keyed on the phase schedules an
 * automatic Hide about 2.2 s after the phase becomes Online, and cancels that timer when the phase
 * changes again or the card goes away. The title, the progress line and the close button all read
 * the same state, and the close button calls Hide directly.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Reactive;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;
using static Microsoft.UI.Reactor.ElementExtensions;
using static ZalraDex.Theming.Col;

namespace ZalraDex.Components;

// Corner toast surfaced when the periodic health monitor flips the app into
// Weak / Offline / Online.
internal sealed class NetworkQualityToast : Component
{
    /// <summary>
    /// The store's Version and ThemeService.Version are passed to Memo as dependencies, so a change
    /// in either value is what makes this body build the card again.
    /// </summary>
    public override Element Render() => Memo(ctx =>
    {
        ctx.UseTheme();
        var store = App.Services.NetworkQuality;
        // The state snapshot is read through the store hook, so later code sees one consistent
        // Phase, Consecutive, Threshold and Message for this render.
        var state = ctx.UseStore(store);

        // Auto-dismiss 2.2 s after Online settles: the delay is cancelled if the
        // phase leaves Online or the card unmounts.
        ctx.UseEffect(() =>
        {
            // For every phase other than Online, the effect still returns a cleanup, here one that
            // does nothing, so the effect's contract stays the same in every case.
            if (state.Phase != NetworkQualityPhase.Online) return () => { };
            var cts = new System.Threading.CancellationTokenSource();
            // The OnlyOnRanToCompletion option means that a cancelled delay skips Hide. The
            // scheduler is captured from the current synchronization context, so Hide runs back on
            // that context and not on a pool thread.
            System.Threading.Tasks.Task.Delay(2200, cts.Token)
                .ContinueWith(_ => store.Hide(),
                              System.Threading.CancellationToken.None,
                              System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
                              System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            // This cleanup runs when the phase changes or the card unmounts. A stale Online timer
            // therefore cannot hide a newer Weak toast.
            return () => cts.Cancel();
        }, state.Phase);

        // The early return comes after all the hook calls, so every render calls the same hooks in
        // the same order.
        if (state.Phase == NetworkQualityPhase.Hidden)
            return Empty();

        // Counts are shown only when both numbers are positive. For example, Weak with Consecutive
        // 2 and Threshold 5 gives "…2/5". Weak with a zero count falls back to the observation
        // sentence, and Online gives the recovered sentence.
        var progress = (state.Phase == NetworkQualityPhase.Weak && state.Consecutive > 0 && state.Threshold > 0)
            ? $"管理端口响应慢：{state.Consecutive}/{state.Threshold}"
            : state.Phase == NetworkQualityPhase.Weak ? "已进入弱网观察，不会立即中断连接" : "网络连接已恢复";

        // A top-right corner toast: 56 from the top, 20 from the right.
        return Border(
                HStack(12,
                    Border(
                        TextBlock("\uE701").FontSize(16).Foreground(Tt("#D97706"))
                            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                        .Width(36).Height(36).CornerRadius(18)
                        .Background(Of("#FFFBEB")),
                    VStack(4,
                        Grid(
                            new[] { GridSize.Star(1), GridSize.Auto },
                            System.Array.Empty<GridSize>(),
                            TextBlock(state.Phase == NetworkQualityPhase.Online ? "网络已恢复" : "网络波动较大")
                                .FontSize(14).SemiBold().Foreground(Tt("#0F172A"))
                                .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(column: 0),
                            CloseButton(store)
                                .Grid(column: 1)
                        ),
                        TextBlock(state.Message).FontSize(12).Foreground(Tt("#475569")).TextWrapping(TextWrapping.Wrap),
                        HStack(8,
                            Border(Empty()).Width(6).Height(6).CornerRadius(3)
                                .Background(Of("#FBBF24"))
                                .VAlign(VerticalAlignment.Center),
                            TextBlock(progress).FontSize(11).Foreground(Tt("#B45309")).VAlign(VerticalAlignment.Center)
                        ).Margin(0, 4, 0, 0)
                    )
                ).Padding(16, 12, 16, 12)
            ).Width(320).Background(Of("#FFFFFF")).BorderBrush(Of("#FDE68A")).BorderThickness(1).CornerRadius(8)
            .HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Top)
            .Margin(0, 56, 20, 0);
    }, App.Services.NetworkQuality.Version, ThemeService.Version);

    // Borderless ✕ on a transparent 24×24 plate with an amber hover / pressed tint.
    private static Element CloseButton(ZalraDex.Stores.NetworkQualityStore store)
        => Button(
            TextBlock("\uE8BB").FontSize(12).Foreground(Tt("#94A3B8"))
                .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center),
            store.Hide)
        .Width(24).Height(24)
        .Padding(0)
        .VAlign(VerticalAlignment.Center)
        .Resources(r => r
            .Set("ButtonBackground",                  Of("#00FFFFFF")) // 0%-white == rgba(255,255,255,0)
            .Set("ButtonBackgroundPointerOver",       Of("#FEF3C7"))   // amber-100 hover
            .Set("ButtonBackgroundPressed",           Of("#FEF3C7"))
            .Set("ButtonBorderBrush",                 Of("#00FFFFFF"))
            .Set("ButtonBorderBrushPointerOver",      Of("#00FFFFFF"))
            .Set("ButtonBorderBrushPressed",          Of("#00FFFFFF")));
}
