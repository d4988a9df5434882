/*
 * Renders a bottom-right warning card driven by the shared VpnWarning store. It shows a title, a
 * description, status chips and a close button that calls store.Dismiss. The tunnel chip appears
 * only when ViaTunnel is set. Two effects keyed on Visible run while the card is shown: one pulses
 * the status dot and the other dismisses the store after five seconds. While Visible is false, the
 * component renders an empty element.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ZalraDex.Reactive;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>
/// Edge 与后端 UDP 通信被代理/VPN 阻断的右下角横幅，显示 5 秒后自动隐藏。
/// </summary>
internal sealed class VpnWarningToast : Component
{
    /// <summary>
    /// The trailing store version and theme version act as memo keys, so the card is rebuilt only
    /// when one of them changes.
    /// </summary>
    public override Element Render() => Memo(ctx =>
    {
        ctx.UseTheme();
        var store = App.Services.VpnWarning;
        // UseStore subscribes this component to the store. The returned state snapshot feeds both
        // the effect dependencies and the markup.
        var state = ctx.UseStore(store);
        // The ref is filled only after the status dot Border below has been mounted. Until then,
        // the pulse effect has nothing to animate.
        var dotRef = ctx.UseElementRef<Microsoft.UI.Xaml.Controls.Border>();

        // 状态圆点脉冲（2000ms，往返一次）—— 仅显示时播放
        ctx.UseEffect(() =>
        {
            // Effects must always return a cleanup, so hidden runs return a no-op.
            if (!state.Visible) { return () => { }; }
            // If the dot is not mounted yet, this showing gets no pulse, because the effect reruns
            // only when Visible changes.
            var b = dotRef.Current; if (b == null) { return () => { }; }
            // Opacity goes from 1.0 to 0.5 over 2000ms and plays once.
            var anim = PingDot.MakeAnim(b, "Opacity", 1.0, 0.5,
                new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(2000)), repeat: false);
            // AutoReverse adds a return leg of the same 2000ms, so the dot ends back at opacity
            // 1.0 after 4000ms in total.
            anim.AutoReverse = true;
            var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            sb.Children.Add(anim); sb.Begin();
            // Stopping the storyboard when Visible changes or the component unmounts keeps the
            // animation from running on a hidden card.
            return () => sb.Stop();
        }, state.Visible);

        // 显示期间 5 秒后自动隐藏；隐藏时取消计时
        ctx.UseEffect(() =>
        {
            if (!state.Visible) { return () => { }; }
            // Each showing gets its own token source, which this effect's cleanup cancels.
            var cts = new CancellationTokenSource();
            // The continuation runs only if the delay finished without cancellation. It runs on
            // the synchronization context captured here, so Dismiss happens on the UI thread. For
            // example, if the card shows at t=0 and the user closes it at t=3s, Visible turns
            // false, the cleanup cancels the token, and the cancelled delay skips Dismiss. A later
            // showing starts a fresh 5s timer.
            _ = Task.Delay(5000, cts.Token).ContinueWith(_ => store.Dismiss(),
                CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext());
            return () => cts.Cancel();
        }, state.Visible);

        // This early return comes after every hook call, so the hooks run in the same order on
        // each render whether the card is shown or hidden.
        if (!state.Visible) { return Empty(); }

        // ── 内容卡（宽 384px, 圆角 16, rose 边框, 白色半透明底）
        return Factories.VStack(0,
            // 标题行
            Factories.HStack(12,
                Factories.Border(
                    Factories.TextBlock("\uE72E").FontSize(16d).Foreground(Col.Tt("#F43F5E")).VAlign(VerticalAlignment.Center).HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center))
                    .Width(36).Height(36).CornerRadius(12)
                    .Background(Col.Of("#FFF1F2")).BorderBrush(Col.Of("#FFE4E6")).BorderThickness(1),
                Factories.VStack(0,
                    Factories.TextBlock("全局代理已阻断 Edge 通信").FontSize(14d).SemiBold().Foreground(Col.Tt("#1E293B")),
                    Factories.TextBlock("检测到 VPN/代理正在影响 Edge 与服务器的 UDP 连接，关闭后 Edge 将自动恢复。")
                        .FontSize(12d).Foreground(Col.Tt("#475569")).TextWrapping(TextWrapping.Wrap).Margin(0, 3, 0, 0),
                    // 状态标签行
                    Factories.HStack(6,
                        Factories.HStack(6,
                            Factories.Border(Factories.Empty()).Width(4).Height(4).CornerRadius(2)
                                .Background(Col.Of("#FB7185")).VAlign(VerticalAlignment.Center).Ref(dotRef),
                            Factories.TextBlock("OVC 不可达").FontSize(10d).Foreground(Col.Tt("#E11D48")).VAlign(VerticalAlignment.Center))
                            .Padding(8, 2, 8, 2).Background(Col.Of("#FFF1F2")).BorderBrush(Col.Of("#FFE4E6")).BorderThickness(1).CornerRadius(10),
                        state.ViaTunnel
                            ? Factories.HStack(4,
                                Factories.TextBlock("\uE72E").FontSize(8d).Foreground(Col.Tt("#D97706")).VAlign(VerticalAlignment.Center),
                                Factories.TextBlock("流量走 VPN 隧道").FontSize(10d).Foreground(Col.Tt("#D97706")).VAlign(VerticalAlignment.Center))
                                .Padding(8, 2, 8, 2).Background(Col.Of("#FFFBEB")).BorderBrush(Col.Of("#FEF3C7")).BorderThickness(1).CornerRadius(10)
                            : Factories.Empty()
                    ).Margin(0, 10, 0, 0))
            ).Padding(16, 14, 16, 14),
            // 分隔线
            Factories.Border(Factories.Empty()).Height(1).Background(Col.Of("#F1F5F9")),
            // 操作栏（详情文案 + 关闭按钮）
            Factories.Grid(new[] { GridSize.Star(1d), GridSize.Auto }, Array.Empty<GridSize>(),
                    Factories.TextBlock("关闭代理后可自动恢复").FontSize(11d).Foreground(Col.Tt("#94A3B8")).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                    CloseButton(store).Grid(0, 1, 1, 1))
                .Padding(16, 10, 16, 10)
        ).Width(384).Background(Col.Of("#F2FFFFFF")).BorderBrush(Col.Of("#99FECDD3")).BorderThickness(1).CornerRadius(16)
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Right).VAlign(VerticalAlignment.Bottom).Margin(0, 0, 24, 24);
    }, App.Services.VpnWarning.Version, ThemeService.Version);

    /// <summary>关闭按钮：透明底 + #F1F5F9 悬停底。</summary>
    private static Element CloseButton(ZalraDex.Stores.VpnWarningStore store) =>
        Factories.Button(
            Factories.HStack(4,
                Factories.TextBlock("\uE8BB").FontSize(10d).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center),
                Factories.TextBlock("关闭").FontSize(12d).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center)),
            new Action(store.Dismiss))
            .Padding(12, 6, 12, 6).CornerRadius(8).VAlign(VerticalAlignment.Center)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
                .Set("ButtonBackgroundPressed", Col.Of("#F1F5F9"))
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));
}
