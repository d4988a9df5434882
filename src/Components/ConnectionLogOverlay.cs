/*
 * Shows a small panel in the bottom-right corner with the latest connection trace lines. A
 * dispatcher timer, started once when the component mounts, polls ConnectionTrace.Snapshot every
 * 300 ms and stores the result in state. The memoized view is rebuilt only when those lines,
 * ManualOpen or the theme version change. The panel is always built but stays hidden and fully
 * transparent unless ManualOpen is true, and the close button does nothing but invoke OnClose.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Reactive;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Theming;
using Windows.Foundation;
using static Microsoft.UI.Reactor.Factories;
namespace ZalraDex.Components;
/// <summary>
/// 悬浮连接日志面板：定时拉取 ConnectionTrace 快照，以等宽浅色面板展示。
/// </summary>
public sealed record ConnectionLogOverlayProps(bool ManualOpen = false, Action? OnClose = null);
internal sealed class ConnectionLogOverlay : Component<ConnectionLogOverlayProps>
{
    public override Element Render()
    {
        var (lines, setLines) = UseState(Array.Empty<string>());
        // 每 300ms 拉一次快照
        UseEffect(() =>
        {
            // The timer comes from the current thread's dispatcher queue, so Tick, and with it
            // setLines, runs on that same thread.
            var dq = DispatcherQueue.GetForCurrentThread();
            var timer = dq.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(300);
            timer.Tick += (_, _) => setLines(ConnectionTrace.Snapshot(400));
            timer.Start();
            // The empty dependency array makes this effect run once, and the returned cleanup
            // stops the timer so it no longer ticks after unmount.
            return () => timer.Stop();
        }, Array.Empty<object>());
        return Memo(ctx =>
        {
            ctx.UseTheme();
            // A null Props counts as closed with no close handler.
            var manualOpen = Props?.ManualOpen ?? false;
            var onClose = Props?.OnClose;
            // 只保留最新 12 行
            var show = lines.Length > 12 ? lines[^12..] : lines;
            var text = string.Join('\n', show);
            return Border(
                Grid(
                    columns: new[] { GridSize.Star(1) },
                    rows: new[] { GridSize.Auto, GridSize.Star(1) },
                    children: new Element[]
                    {
                        HStack(6,
                            TextBlock("连接日志").FontSize(11).Bold().Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center),
                            TextBlock("(" + ConnectionTrace.Dir + ")").FontSize(9).Foreground(Col.Tt("#94A3B8")).VAlign(VerticalAlignment.Center).TextTrimming(Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis),
                            Button(TextBlock("✕").FontSize(10).Foreground(Col.Tt("#64748B")), () => onClose?.Invoke()).MinWidth(0).MinHeight(0).Padding(2, 0, 2, 0).BorderThickness(0).Background(Col.Of("#00FFFFFF")).HAlign(HorizontalAlignment.Right)
                        ),
                        Border(
                            TextBlock(text).FontFamily("Consolas").FontSize(10).Foreground(Col.Tt("#334155")).TextWrapping(TextWrapping.Wrap)
                        ).Background(Col.Of("#F8FAFC")).Grid(1, 0, 1, 1)
                    }
                )
            )
            .Width(420)
            .Height(220)
            .Background(Col.Of("#F8FAFC"))
            .BorderBrush(Col.Of("#CBD5E1"))
            .BorderThickness(1)
            .CornerRadius(8)
            .HAlign(HorizontalAlignment.Right)
            .VAlign(VerticalAlignment.Bottom)
            .Margin(0, 0, 14, 14)
            .AutomationName("connection-log-overlay")
            .ApplyIf(!manualOpen, e => e.IsVisible(false).Opacity(0));
        }, lines, Props?.ManualOpen ?? false, ThemeService.Version);
    }
}
