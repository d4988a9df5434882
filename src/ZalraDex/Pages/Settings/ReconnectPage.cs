/*
 * Shows a live list of reconnect diagnostic steps from ReconnectDiagnosticsService, with a button
 * that clears them. Render keeps the steps in component state, subscribes to the service's Changed
 * event inside an effect, and replaces the state with a fresh Snapshot each time the event fires.
 * RenderStep turns each step into a card, using StatusIcon, StatusColor, PhaseLabel and FormatTime
 * for the status mark, border colour, phase text and time. Phase and status strings that are not
 * mapped fall back to the raw phase text or to grey defaults.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Reactive;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using Layout = Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Settings;

/// <summary>集控连接恢复诊断：显示睡眠/唤醒检测、恢复步骤、错误摘要。</summary>
internal sealed class ReconnectPage : Component
{
    public override Element Render()
    {
        // Steps start empty, so the waiting text shows until the effect loads the first snapshot.
        var (steps, setSteps) = UseState<List<ReconnectStep>>(new List<ReconnectStep>());

        // The Memo is keyed on steps and ThemeService.Version, so a theme change also rebuilds the
        // view even when no new steps arrive.
        return Memo(ctx =>
        {
            ReactiveHooks.UseTheme(ctx);
            ctx.UseEffect(() =>
            {
                // The context is captured on the thread that runs the effect. A Changed event
                // raised on another thread then posts its state update back to that thread. With
                // no captured context, the setter runs directly on the raising thread.
                var sync = System.Threading.SynchronizationContext.Current;
                Action onChanged = () =>
                {
                    if (sync is not null)
                        sync.Post(_ => setSteps(ReconnectDiagnosticsService.Snapshot()), null);
                    else
                        setSteps(ReconnectDiagnosticsService.Snapshot());
                };
                ReconnectDiagnosticsService.Changed += onChanged;
                // The current snapshot is loaded right away because steps recorded before the
                // subscription raise no Changed event for this page.
                setSteps(ReconnectDiagnosticsService.Snapshot());
                // The cleanup removes the handler from the static event, so a page that is gone no
                // longer receives updates.
                return () => ReconnectDiagnosticsService.Changed -= onChanged;
            });

            // An empty list shows a centred waiting message. Otherwise each step becomes a card,
            // stacked 8 apart in snapshot order.
            Element stepsUi = steps.Count == 0
                ? Layout.TextBlock("等待重连事件...")
                .FontSize(13)
                .Foreground(Col.Tt("#9CA3AF"))
                .HAlign(HorizontalAlignment.Center)
                .Margin(0, 48, 0, 48)
                : Layout.VStack(8, steps.Select(RenderStep).ToArray());

            // The button only calls the service. The page never resets steps itself, so the list
            // changes only through the Changed handler.
            var clearBtn = VButton.Secondary("清空", () => ReconnectDiagnosticsService.Clear(),
                new VButtonOptions { Height = 28, FontSize = 12 })
                .HAlign(HorizontalAlignment.Right);

            return Border(
                Layout.VStack(0,
                    Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Auto }, clearBtn.Grid(column: 0))
                        .Margin(0, 0, 0, 16),
                    stepsUi
                )
            )
            .Background(Col.Of("#FFFFFF"))
            .CornerRadius(8)
            .Padding(24)
            .HAlign(HorizontalAlignment.Stretch);
        }, steps, ThemeService.Version);
    }

    /// <summary>
    /// A "running" status shows a small spinner instead of a glyph. Any status other than ok,
    /// failed, running or skipped gets the grey fallback glyph.
    /// </summary>
    private static Element StatusIcon(string status) => status switch
    {
        "ok" => Layout.TextBlock("\uE73E") // CheckMark
            .FontSize(13)
            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
            .Foreground(Col.Tt("#22C55E"))
            .VAlign(VerticalAlignment.Center),
        "failed" => Layout.TextBlock("\uE783")
            .FontSize(13)
            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
            .Foreground(Col.Tt("#EF4444"))
            .VAlign(VerticalAlignment.Center),
        "running" => Layout.ProgressRing()
            .Width(12).Height(12)
            .Foreground(Col.Tt("#3B82F6"))
            .VAlign(VerticalAlignment.Center),
        "skipped" => Layout.TextBlock("\uE738")
            .FontSize(13)
            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
            .Foreground(Col.Tt("#9CA3AF"))
            .VAlign(VerticalAlignment.Center),
        _ => Layout.TextBlock("\uE9CE")
            .FontSize(13)
            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
            .Foreground(Col.Tt("#9CA3AF"))
            .VAlign(VerticalAlignment.Center)
    };

    private static Element RenderStep(ReconnectStep s)
    {
        var statusIcon = StatusIcon(s.Status);

        // When Group is null or empty, an empty TextBlock takes the badge's place, so both
        // branches yield an Element.
        var header = Layout.HStack(8,
            statusIcon,
            Layout.TextBlock(PhaseLabel(s.Phase))
                .FontSize(13)
                .Foreground(Col.Tt("#1F2937"))
                .VAlign(VerticalAlignment.Center)
                .TextWrapping(TextWrapping.Wrap),
            s.Group is { Length: > 0 }
                ? Layout.Border(Layout.TextBlock(s.Group)
                    .FontSize(11)
                    .Foreground(Col.Tt("#0369A1")))
                .Background(Col.Of("#E0F2FE"))
                .CornerRadius(4)
                .Padding(8, 1, 8, 1)
                .VAlign(VerticalAlignment.Center)
                : Layout.TextBlock(string.Empty)
        ).VAlign(VerticalAlignment.Center);

        var timeText = FormatTime(s.TimestampMs);

        var headerGrid = Grid(
            new[] { GridSize.Star(1), GridSize.Auto },
            new[] { GridSize.Auto },
            header.Grid(column: 0),
            Layout.TextBlock(timeText)
                .FontSize(11)
                .Foreground(Col.Tt("#9CA3AF"))
                .HAlign(HorizontalAlignment.Right)
                .VAlign(VerticalAlignment.Center)
                .Grid(column: 1)
        ).HAlign(HorizontalAlignment.Stretch);

        // The 21 left margin equals the 13 icon width plus the 8 spacing of the header stack.
        Element detailNode = Layout.VStack(0,
            headerGrid,
            Layout.TextBlock(s.Message)
            .FontSize(12)
            .Foreground(Col.Tt("#4B5563"))
            .Margin(21, 4, 0, 0) // align left under the main header text (after icon + spacing)
            .TextWrapping(TextWrapping.Wrap)
        );

        // Each optional line wraps the existing node in a new VStack, so the lines appear in the
        // order message, error, elapsed.
        if (!string.IsNullOrEmpty(s.Error))
            detailNode = Layout.VStack(0,
                detailNode,
                Layout.TextBlock(s.Error)
                .FontSize(11)
                .Foreground(Col.Tt("#EF4444"))
                .Margin(21, 4, 0, 0)
                .TextWrapping(TextWrapping.Wrap)
            );

        // Only null hides this line; an ElapsedMs of 0 still shows "耗时 0 ms".
        if (s.ElapsedMs is not null)
            detailNode = Layout.VStack(0,
                detailNode,
                Layout.TextBlock($"耗时 {s.ElapsedMs} ms")
                .FontSize(11)
                .Foreground(Col.Tt("#9CA3AF"))
                .Margin(21, 4, 0, 0)
            );

        // The thicker left border draws a stripe in the status colour. Skipped and unknown
        // statuses share the grey stripe.
        return Border(detailNode)
            .Background(Col.Of("#F9FAFB"))
            .BorderBrush(Col.Of(StatusColor(s.Status)))
            .BorderThickness(4, 1, 1, 1)
            .CornerRadius(4)
            .Padding(12)
            .HAlign(HorizontalAlignment.Stretch);
    }

    private static string PhaseLabel(string phase) => phase switch
    {
        "wake_detected" => "唤醒检测",
        "sleep_detected" => "睡眠检测",
        "edge_stop" => "关闭 Edge",
        "network_check" => "网络检查",
        "edge_check" => "Edge 检查",
        "edge_restart" => "Edge 重启",
        "edge_start" => "启动 Edge",
        "group_rejoin" => "组重加入",
        "completed" => "完成",
        "failed" => "失败",
        _ => phase
    };

    private static string StatusColor(string status) => status switch
    {
        "ok" => "#4ADE80",
        "failed" => "#F87171",
        "running" => "#60A5FA",
        _ => "#D1D5DB"
    };

    private static string FormatTime(long ms)
    {
        // Timestamps of 0 or less give an empty string, leaving the time column blank.
        if (ms <= 0) return "";
        // Unix milliseconds are converted to local time and shown in 24-hour form. For example,
        // 1000 ms is 00:00:01 UTC, shifted by the local offset.
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        return dt.ToString("HH:mm:ss");
    }
}
