/*
 * Renders a modal overlay while a wake/restart sequence is active. It combines the EdgeRestart
 * store (steps, WakeActive, dismiss progress, retry flags) with the EdgeRuntime snapshot, which is
 * re-read whenever StateChanged fires. Render memoizes the whole tree and derives the done/error
 * flags, title, subtitle and progress from both sources. It then hands these values to the header,
 * step-log and footer builders. The footer offers a stalled-communication retry, an error retry,
 * or no buttons, and its progress bar uses a gradient built from hex strings parsed locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;
using ZalraDex.Reactive;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>
/// 电源事件后的恢复状态蒙层：覆盖任意页面，展示唤醒 → 确认网络 → 启动 Edge →
/// 自动连组的进程后执行过程、当前阶段与总耗时（通讯失败则展示错误详情与手动重试）。
/// </summary>
internal sealed class EdgeRestartOverlay : Component
{
    public override Element Render()
    {
        // The memoized tree is rebuilt only when one of the trailing dependencies changes: the
        // restart store Version, the runtime snapshot taken at render time, or the theme Version.
        var overlay = Memo(ctx =>
        {
            ctx.UseTheme();
            var store = App.Services.EdgeRestart;
            var restart = ctx.UseStore(store);
            // 跟随后台轮询器的 Edge 状态：StateChanged 触发时重新读取快照。
            ctx.UseExternalStore(
                subscribe: notify =>
                {
                    // The event argument is ignored. notify only tells the external store to call
                    // Snapshot() again, and the returned delegate detaches this same handler
                    // instance when the subscription ends.
                    Action<EdgeRuntimeSnapshot> handler = _ => notify();
                    App.Services.EdgeRuntime.StateChanged += handler;
                    return () => App.Services.EdgeRuntime.StateChanged -= handler;
                },
                getSnapshot: () => App.Services.EdgeRuntime.Snapshot());

            // The hooks above run before this early return, so they are registered on every
            // render. When no wake sequence is active, the overlay renders nothing and leaves the
            // page underneath untouched.
            if (!restart.WakeActive) return Empty();

            var edge = App.Services.EdgeRuntime.Snapshot();
            // A Running status counts only if the process check also finds Edge running. A Running
            // snapshot with no live process does not make the flow done by itself.
            var processRunning = edge.Status == EdgeStatus.Running && EdgeProcessManager.IsEdgeRunning();
            var isError = edge.Status == EdgeStatus.Error;
            var isCompleted = restart.Steps.Any(s => s.Phase == "completed" && s.Status == "ok");
            // The flow is done when any one of three conditions holds: the process is really
            // running, the status is Idle, or any step reports phase "completed" with status "ok".
            // isError and isDone can both be true, so every text choice below tests isError first.
            var isDone = processRunning || edge.Status is EdgeStatus.Idle || isCompleted;

            // Only the last six steps are shown. latest is the final visible step, which is also
            // the final step overall.
            var visible = restart.Steps.TakeLast(6).ToList();
            var latest = visible.Count > 0 ? visible[^1] : null;
            // The error is searched over the full step list, not only the visible six, so an older
            // failure still supplies the subtitle.
            var failed = restart.Steps.LastOrDefault(s => !string.IsNullOrEmpty(s.Error));
            // Title precedence is error, then done, then whether the latest phase belongs to the
            // sleep/stop side of the cycle rather than the wake side.
            var title = isError ? "Edge 恢复失败"
                : isDone ? "Edge 已恢复"
                : latest?.Phase is "sleep_detected" or "edge_stop" ? "系统进入睡眠，正在关闭 Edge" : "系统已唤醒，正在恢复 Edge";
            var subtitle = isError
                ? failed?.Error ?? "后台自动恢复未完成，请查看上方错误详情并手动处理。"
                : isDone ? "Edge 与自动连组流程已恢复完成。"
                : latest?.Message is { Length: > 0 } ? latest.Message : "请稍候，系统正在同步 Edge 进程和连组状态。";
            // The stopped-with-error wording appears only when done and error are both set. An
            // error that is not yet done still shows the in-progress text.
            var footerText = isDone ? isError ? "流程已停止，请查看上方错误详情。" : "流程完成，蒙层即将自动关闭。" : "正在处理系统电源事件与自动连组流程。";
            var elapsedText = FormatElapsed(latest?.ElapsedMs);
            // When done, the bar follows the store's DismissProgress. Otherwise it grows by 16 per
            // visible step with a floor of 18: one step gives 18, three give 48 and six give 96.
            var progressPct = isDone ? restart.DismissProgress : Math.Max(Math.Min(visible.Count, 6) * 16, 18);

            // The first grid child is a translucent layer that covers the whole page, and the
            // 576-wide card is centred on top of it.
            return Grid([], [], [
                Factories.Border(Empty()).Background(Col.Of("#99F1F5F9")),
                VStack(0,
                    BuildHeader(isDone, isError, title, subtitle, PhaseLabel(latest?.Phase), elapsedText),
                    BuildStepLog(visible),
                    BuildFooter(isDone, isError, footerText, progressPct, store))
                .Width(576)
                .Background(Col.Of("#CCFFFFFF"))
                .BorderBrush(Col.Of("#FFFFFF")).BorderThickness(1)
                .CornerRadius(24)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                .Margin(24),
            ])
                .MaxHeight(720);
        }, App.Services.EdgeRestart.Version, App.Services.EdgeRuntime.Snapshot(), ThemeService.Version);
        return overlay;
    }

    private static Element BuildHeader(bool isDone, bool isError, string title, string subtitle,
                                       string currentPhase, string elapsedText)
    {
        // When done, a glyph is shown in red for an error or green for success; while the flow is
        // still running, a spinner is shown instead.
        Element indicator = isDone
            ? TextBlock(isError ? "\uE711" : "\uE73E")
                  .FontSize(28).Foreground(Col.Tt(isError ? "#F43F5E" : "#10B981"))
                  .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            : ProgressRing()
                  .Width(28).Height(28).Foreground(Col.Tt("#0284C7"))
                  .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center);
        var indicatorCircle = Factories.Border(indicator).Width(64).Height(64).CornerRadius(32)
            .Background(Col.Of("#FFFFFF")).BorderBrush(Col.Of("#F1F5F9")).BorderThickness(1);
        // The elapsed pill is dropped when FormatElapsed returned an empty string, meaning the
        // latest step carried no elapsed time.
        var pills = HStack(8,
            Pill("当前阶段 ", currentPhase),
            elapsedText.Length > 0 ? Pill("总耗时 ", elapsedText) : Empty())
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
            .Margin(0, 16, 0, 0);

        return VStack(0,
            indicatorCircle,
            TextBlock("Edge lifecycle")
                .FontSize(10).SemiBold().Foreground(Col.Tt("#64748B")).CharacterSpacing(350)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).Margin(0, 16, 0, 0),
            TextBlock(title)
                .FontSize(24).SemiBold().Foreground(Col.Tt("#0F172A"))
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).Margin(0, 8, 0, 0),
            TextBlock(subtitle)
                .FontSize(14).Foreground(Col.Tt("#475569")).TextWrapping(TextWrapping.Wrap)
                .MaxWidth(512).HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).Margin(0, 8, 0, 0),
            pills)
            .Padding(24, 32, 24, 16);
    }

    private static Element Pill(string prefix, string value)
    {
        return HStack(6,
                TextBlock(prefix).FontSize(12).Foreground(Col.Tt("#475569"))
                    .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center),
                TextBlock(value).FontSize(12).FontWeight(FontWeights.Medium).Foreground(Col.Tt("#1E293B"))
                    .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center))
            .Padding(12, 4, 12, 4)
            .Background(Col.Of("#80FFFFFF")).BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1).CornerRadius(12);
    }

    private static Element BuildStepLog(List<ReconnectStep> visible)
    {
        // With no steps, the log area is omitted entirely and adds no margin.
        if (visible.Count == 0) return Empty();
        var logStack = VStack(8, visible.Select(StepCard).ToArray()).Margin(24, 0, 24, 0);
        // The log scrolls once its height passes 232, so six long cards cannot push the footer off
        // the card.
        return ScrollView(logStack).MaxHeight(232).Margin(0, 12, 0, 0);
    }

    private static Element StepCard(ReconnectStep s)
    {
        // Each known status gets a tinted background and border. Any other status string falls
        // back to a neutral white card.
        var (bgHex, borderHex) = s.Status switch
        {
            "ok" => ("#80ECFDF5", "#99A7F3D0"),
            "failed" => ("#80FFF1F2", "#99FECDD3"),
            "running" => ("#80F0F9FF", "#99BAE6FD"),
            _ => ("#80FFFFFF", "#E2E8F0"),
        };
        // The icon choice mirrors the colour switch above, and a running step shows a small
        // spinner instead of a glyph.
        Element status = s.Status switch
        {
            "ok" => TextBlock("\uE73E").FontSize(14).Foreground(Col.Tt("#10B981")),
            "failed" => TextBlock("\uE711").FontSize(14).Foreground(Col.Tt("#F43F5E")),
            "running" => ProgressRing().Width(14).Height(14).Foreground(Col.Tt("#0EA5E9")),
            _ => TextBlock("\uE738").FontSize(14).Foreground(Col.Tt("#94A3B8")),
        };
        // The phase label fills the star column and is trimmed to one line. The timestamp sits in
        // the auto column, so it is never pushed out.
        var body = new List<Element>
        {
            Grid(
                [GridSize.Star(1), GridSize.Auto], [],
                [
                    TextBlock(PhaseLabel(s.Phase)).FontSize(14).FontWeight(FontWeights.Medium)
                        .Foreground(Col.Tt("#1E293B"))
                        .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1)
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center).Grid(0, 0),
                    TextBlock(FormatStepTime(s.TimestampMs))
                        .FontSize(11).Foreground(Col.Tt("#64748B"))
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center).Grid(0, 1),
                ]),
            TextBlock(s.Message).FontSize(13).Foreground(Col.Tt("#475569"))
                .TextWrapping(TextWrapping.Wrap).Margin(0, 2, 0, 0),
        };
        // The elapsed and error lines are appended only when the step carries them, which keeps
        // simple steps to two lines.
        if (s.ElapsedMs is { } elapsed)
            body.Add(TextBlock($"耗时 {FormatElapsed(elapsed)}").FontSize(11)
                .Foreground(Col.Tt("#64748B")).Margin(0, 4, 0, 0));
        if (!string.IsNullOrEmpty(s.Error))
            body.Add(TextBlock(s.Error).FontSize(11).Foreground(Col.Tt("#F43F5E"))
                .TextWrapping(TextWrapping.Wrap).Margin(0, 4, 0, 0));

        return Factories.Border(
                HStack(10,
                    status.VAlign(Microsoft.UI.Xaml.VerticalAlignment.Top).Margin(0, 2, 0, 0),
                    VStack(0, [.. body])))
            .Padding(14, 10, 14, 10)
            .Background(Col.Of(bgHex)).BorderBrush(Col.Of(borderHex)).BorderThickness(1).CornerRadius(12)
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Stretch);
    }

    private static Element BuildFooter(bool isDone, bool isError, string footerText,
                                       double progressPct, EdgeRestartStore store)
    {
        // The fill width is 448 × pct / 100, floored at 0, inside a fixed 448-wide track: a pct of
        // 48 gives a fill of 215.04.
        var progressTrack = Factories.Border(
                Factories.Border(Empty()).Height(6).CornerRadius(3)
                    .Width(Math.Max(0, 448.0 * progressPct / 100.0))
                    .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left)
                    .Background(RecoveryGradient(isError)))
            .Width(448).Height(6).CornerRadius(3).Background(Col.Of("#E2E8F0"))
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center);

        // 蒙层只负责呈现后台 edge_restart 流程；手动重试(store.RetryAsync)保留为兜底按钮。
        var footerChildren = new List<Element>
        {
            progressTrack,
            TextBlock(footerText).FontSize(12).Foreground(Col.Tt("#64748B"))
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).Margin(0, 10, 0, 0),
        };
        // The one close button instance is placed in whichever footer branch is taken below and
        // calls store.Dismiss.
        var closeButton = Factories.Button(
                TextBlock("关闭").FontSize(12).Foreground(Col.Tt("#94A3B8")),
                store.Dismiss)
            .Padding(8, 4, 8, 4)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
                .Set("ButtonBackgroundPressed", Col.Of("#F1F5F9"))
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));
        // The stall branch requires ShowManualRetry and a flow that is neither done nor failed,
        // and the error branch covers any error. If neither holds, the footer shows only the bar
        // and the text.
        if (store.Current.ShowManualRetry && !isDone && !isError)
        {
            // 后台通讯超时后提供强制重启引擎的兜底按钮
            footerChildren.Add(VStack(8,
                    TextBlock($"后台通讯已超时 {store.Current.StalledSeconds}s，UDP 链路可能已中断")
                        .FontSize(12).Foreground(Col.Tt("#D97706"))
                        .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center),
                    SolidButton(
                        text: store.Current.Retrying ? "正在重启引擎..." : "强制重启引擎",
                        bg: "#F59E0B", hover: "#D97706", pressed: "#B45309",
                        onClick: () => { _ = store.RetryAsync(); },
                        enabled: !store.Current.Retrying),
                    closeButton)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).Margin(0, 16, 0, 0));
        }
        else if (isError)
        {
            // In both branches the retry button is disabled while Retrying is set, so repeated
            // clicks cannot start RetryAsync again until the flag clears. Its task is discarded
            // rather than awaited.
            footerChildren.Add(VStack(8,
                    SolidButton(
                        text: store.Current.Retrying ? "正在重试..." : "重试启动",
                        bg: "#0EA5E9", hover: "#0284C7", pressed: "#0369A1",
                        onClick: () => { _ = store.RetryAsync(); },
                        enabled: !store.Current.Retrying),
                    closeButton)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center).Margin(0, 16, 0, 0));
        }

        return VStack(0, [.. footerChildren])
            .Padding(24, 16, 24, 32);
    }

    /// <summary>
    /// Overrides the button's background resource keys for the normal, hover and pressed states and
    /// makes every border state transparent, so only the fill colour changes with pointer state.
    /// </summary>
    private static Element SolidButton(string text, string bg, string hover, string pressed,
                                       System.Action onClick, bool enabled)
    {
        return Factories.Button(
                TextBlock(text).FontSize(14).FontWeight(FontWeights.Medium).Foreground(Col.Tt("#FFFFFF")),
                onClick)
            .Padding(24, 10, 24, 10)
            .CornerRadius(12)
            .IsEnabled(enabled)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of(bg))
                .Set("ButtonBackgroundPointerOver", Col.Of(hover))
                .Set("ButtonBackgroundPressed", Col.Of(pressed))
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));
    }

    /// <summary>
    /// Maps the backend phase codes to display labels.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PhaseLabels = new Dictionary<string, string>
    {
        ["sleep_detected"] = "睡眠检测",
        ["edge_stop"] = "关闭 Edge",
        ["wake_detected"] = "唤醒检测",
        ["network_check"] = "确认网络稳定",
        ["edge_start"] = "启动 Edge",
        ["group_rejoin"] = "自动连组",
        ["completed"] = "处理完成",
        ["failed"] = "处理失败",
    };

    /// <summary>
    /// A null or empty phase shows the waiting label, and any code missing from the table is shown
    /// as the raw code.
    /// </summary>
    private static string PhaseLabel(string? phase) => string.IsNullOrEmpty(phase)
        ? "等待中"
        : PhaseLabels.TryGetValue(phase, out var label) ? label : phase;

    /// <summary>
    /// Sub-second values show as whole milliseconds, under ten seconds as seconds with one decimal,
    /// and beyond that as whole seconds: 850 gives "850 ms", 2340 gives "2.3 s" and 12400 gives "12
    /// s".
    /// </summary>
    private static string FormatElapsed(double? ms) => ms switch
    {
        null => string.Empty,
        < 1000 => $"{ms:0} ms",
        < 10_000 => $"{ms / 1000:0.#} s",
        _ => $"{ms / 1000:0} s",
    };

    /// <summary>
    /// Treats the value as Unix epoch milliseconds in local time. Zero or a negative value yields
    /// an empty string, so the header row simply leaves the time blank.
    /// </summary>
    private static string FormatStepTime(long ms) => ms > 0
        ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("HH:mm:ss")
        : string.Empty;

    /// <summary>
    /// The gradient runs left to right across the fill's own bounds, so it stretches with the
    /// current progress width rather than the full track.
    /// </summary>
    private static LinearGradientBrush RecoveryGradient(bool isError)
    {
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            StartPoint = new(0, 0.5),
            EndPoint = new(1, 0.5),
        };
        var colors = isError ? new[] { "#FB7185", "#FBBF24" } : new[] { "#38BDF8", "#22D3EE", "#34D399" };
        // Stops are spaced evenly from 0 to 1: three colours land at 0, 0.5 and 1, and two land at
        // 0 and 1. A single colour would sit at 0 instead of dividing by zero.
        for (int i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new GradientStop
            {
                Color = FromHex(colors[i]),
                Offset = colors.Length == 1 ? 0 : (double)i / (colors.Length - 1),
            });
        return brush;
    }

    /// <summary>
    /// Accepts "#RRGGBB", giving alpha 255, or "#AARRGGBB", where the first pair becomes alpha and
    /// is stripped before the colour pairs are read.
    /// </summary>
    private static Windows.UI.Color FromHex(string hex)
    {
        hex = hex.TrimStart('#');
        byte a = hex.Length == 8 ? Convert.ToByte(hex[..2], 16) : (byte)255;
        if (hex.Length == 8) hex = hex[2..];
        return new() { A = a, R = Convert.ToByte(hex[..2], 16), G = Convert.ToByte(hex[2..4], 16), B = Convert.ToByte(hex[4..6], 16) };
    }
}
