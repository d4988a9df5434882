/*
 * Draws a modal overlay that shows network recovery progress, and draws nothing while the recovery
 * store reports the overlay as inactive. Render reads the recovery store, the Edge runtime
 * snapshot and the live Edge process check, and reduces them to a few flags: done, error and
 * latest step. Those flags drive the title, subtitle, footer text and progress value. The static
 * builder methods then turn them into a header, a current-step card, a fixed five-column plan
 * grid, a scrolling log of recent steps and a footer with a progress bar. On error, the footer
 * also offers retry and close actions that call back into the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Edge;
using ZalraDex.Theming;
using ZalraDex.Reactive;
using ZalraDex.Stores;

namespace ZalraDex.Components;

/// <summary>
/// 网络恢复覆盖层：显示网络断开与恢复时的阶段化处理状态。
/// </summary>
internal sealed class NetworkRecoveryOverlay : Component
{
    /// <summary>
    /// Each tuple becomes one column of the plan grid, in this order. An empty phase makes
    /// PlannedState report that card as done unconditionally, so only the last two cards track real
    /// step records.
    /// </summary>
    private static readonly (string label, string phase)[] PlannedSteps =
    [
        ("发现恢复", ""),
        ("协议栈就绪", ""),
        ("确认联网", ""),
        ("启动 Edge", "edge_restart"),
        ("恢复连组", "group_rejoin"),
    ];

    /// <summary>
    /// Maps step phase keys to display labels for the header pill, the current-step card and each
    /// log entry. Several keys share a label, and a key not listed here is shown as its raw phase
    /// string by PhaseLabel.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PhaseLabels = new Dictionary<string, string>
    {
        ["edge_check"] = "确认网络稳定",
        ["edge_restart"] = "启动 Edge",
        ["edge_start"] = "启动 Edge",
        ["group_rejoin"] = "自动连组",
        ["network_disconnect"] = "网络断开",
        ["network_recovery_triggered"] = "已检测到网络恢复",
        ["network_recovering"] = "网络恢复中",
        ["network_restored"] = "网络已恢复",
        ["network_switch_detected"] = "网络变更检测",
        ["network_check"] = "确认网络稳定",
        ["completed"] = "处理完成",
        ["failed"] = "处理失败",
    };

    /// <summary>
    /// Builds the overlay inside a memo that is keyed on the recovery store version, the current
    /// Edge snapshot and the theme version, so the tree is rebuilt whenever any of those three
    /// changes.
    /// </summary>
    public override Element Render()
    {
        return Factories.Memo(ctx =>
        {
            // The theme, store and external-store hooks all run before the early return below, so
            // every render calls the same hooks in the same order whether or not the overlay is
            // shown.
            ReactiveHooks.UseTheme(ctx);
            var store = App.Services.NetworkRecovery;
            var recovery = ReactiveHooks.UseStore(ctx, store);
            // Subscribes to Edge state changes so that a status change re-renders the overlay. The
            // returned lambda detaches the same handler instance when the subscription is torn
            // down.
            ctx.UseExternalStore<EdgeRuntimeSnapshot>(
                notify =>
                {
                    void onChanged(EdgeRuntimeSnapshot _) => notify();
                    App.Services.EdgeRuntime.StateChanged += onChanged;
                    return () => App.Services.EdgeRuntime.StateChanged -= onChanged;
                },
                () => App.Services.EdgeRuntime.Snapshot(),
                null);

            // An inactive overlay renders as an empty element rather than a hidden card.
            if (!recovery.OverlayActive)
                return Factories.Empty();

            // The snapshot is read again here for the values below, rather than taken from the
            // external-store hook's result.
            var edgeSnapshot = App.Services.EdgeRuntime.Snapshot();
            // Running requires both the snapshot status and the process manager to agree that Edge
            // is up; either one alone is not enough.
            var edgeActuallyRunning = edgeSnapshot.Status == EdgeStatus.Running
                                      && EdgeProcessManager.IsEdgeRunning();
            var isError = edgeSnapshot.Status == EdgeStatus.Error;
            // A recorded completed step with status ok or skipped counts as done on its own, even
            // when the stability and Edge checks are not met.
            var allStepsDone = recovery.Steps.Any(s =>
                s.Phase == "completed"
                && s.Status is "ok" or "skipped");
            // Done means either recovery is stable while Edge is really running, or a completed
            // step has been recorded.
            var isDone = (recovery.RecoveryStable && edgeActuallyRunning) || allStepsDone;
            // Only the last six steps feed the log, the plan grid and the latest step. For
            // example, with eight steps recorded, steps three to eight are used.
            var visible = recovery.Steps.TakeLast(6).ToList();
            var latest = visible.Count > 0 ? visible[^1] : null;
            // The failed step is searched over all steps, newest first, not just the visible six.
            // A step counts as failed if either its status or its phase is failed.
            var failedStep = Enumerable.Reverse(recovery.Steps).FirstOrDefault(s =>
                s.Status == "failed" || s.Phase == "failed");

            // Title precedence is: an error status with a failed step wins, then done, then a
            // message chosen by the latest phase. A null latest step falls through to the default
            // branch.
            var title = (isError && failedStep != null)
                ? "网络恢复失败"
                : isDone
                    ? "网络已恢复"
                    : latest?.Phase switch
                    {
                        "network_switch_detected" => "检测到网络变更，正在优化路径",
                        "network_disconnect"      => "网络中断，正在等待恢复",
                        "network_recovering"      => "检测到网络信号，正在验证稳定性",
                        "network_restored"        => "网络已恢复，正在重连服务",
                        _ => "网络恢复中",
                    };
            // The failure subtitle prefers the failed step's own error text and falls back to a
            // generic instruction. In the non-done default branch, a non-empty latest message is
            // shown before the generic wait text.
            var subtitle = (isError && failedStep != null)
                ? (string.IsNullOrEmpty(failedStep.Error) ? "网络恢复流程未完成，请查看上方错误详情并手动处理。" : failedStep.Error)
                : isDone
                    ? "网络恢复后的 Edge 与自动连组流程已完成。"
                    : latest?.Phase switch
                    {
                        "network_switch_detected" => "检测到网络路径变化，正在重新选择最优路径，请稍候。",
                        "network_disconnect" => "检测到网络断开，程序将在网络恢复稳定后自动继续。",
                        "network_recovering" => "检测到网络返回，正在确认连接已稳定，避免误触发重连。",
                        "network_restored" => "网络已恢复稳定，正在重新启动 Edge 并恢复连组。",
                        _ => latest?.Message is { Length: > 0 } ? latest.Message : "请稍候，程序正在处理网络恢复流程。",
                    };
            // The error wording only appears once isDone is also true; an error that arrives
            // before completion keeps the in-progress footer text.
            var footerText = isDone
                ? (isError ? "流程已停止，请查看上方错误详情。" : "网络恢复流程已完成，蒙层即将自动关闭。")
                : "正在处理网络断开与自动恢复流程。";
            // An empty string here, meaning the latest step has no elapsed time, makes BuildHeader
            // omit the elapsed pill.
            var elapsedText = FormatElapsed(latest?.ElapsedMs);
            // While in progress, the bar grows 16 per visible step with a floor of 18. For
            // example, 0 or 1 steps give 18, 3 give 48 and 6 give 96. Once done, the store's
            // dismiss progress drives the bar instead.
            var progressPct = isDone ? recovery.DismissProgress : Math.Max(Math.Min(visible.Count, 6) * 16, 18);

            // The first grid child is a full-size translucent backdrop; the second, in the same
            // cell, is the centred 672-wide card.
            return Factories.Grid([], [], [
                    Factories.Border(Factories.Empty())
                        .Background(Col.Of("#99F1F5F9")),
                    Factories.VStack(0, [
                            BuildHeader(isDone, isError, title, subtitle, PhaseLabel(latest?.Phase), elapsedText),
                            BuildProcessingCard(isDone, isError, latest),
                            BuildPlannedGrid(visible, latest, allStepsDone),
                            BuildStepLog(visible),
                            BuildFooter(isDone, isError, footerText, progressPct, store)])
                        .Width(672)
                        .Background(Col.Of("#E6FFFFFF"))
                        .BorderBrush(Col.Of("#99E2E8F0"))
                        .BorderThickness(1)
                        .CornerRadius(20)
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center)
                        .Margin(24)])
                .MaxHeight(720);
        }, App.Services.NetworkRecovery.Version,
           App.Services.EdgeRuntime.Snapshot(),
           ThemeService.Version);
    }

    // ── 区块 ──────────────────────────────────────────────────────

    private static Element BuildHeader(bool isDone, bool isError, string title, string subtitle,
        string currentPhase, string elapsedText)
    {
        // The three children share one grid cell and stack on top of each other. While not done,
        // an 80px pale ring and an 80px spinner surround a 56px white disc holding the status
        // icon. Once done, only the disc remains.
        var icon = Factories.Grid([GridSize.Star()], [GridSize.Star()], [
            !isDone
                ? Factories.Border(Factories.Empty())
                    .Width(80).Height(80)
                    .CornerRadius(40)
                    .BorderBrush(Col.Of("#E0F2FE"))
                    .BorderThickness(4)
                    .HAlign(HorizontalAlignment.Center)
                    .VAlign(VerticalAlignment.Center)
                : Factories.Empty(),
            !isDone
                ? Factories.ProgressRing()
                    .Width(80).Height(80)
                    .Foreground(Col.Tt("#0EA5E9"))
                    .HAlign(HorizontalAlignment.Center)
                    .VAlign(VerticalAlignment.Center)
                : Factories.Empty(),
            Factories.Border(StatusIcon(isDone, isError, 24, 28, "#0284C7"))
                .Width(56).Height(56)
                .CornerRadius(28)
                .Background(Col.Of("#FFFFFF"))
                .BorderBrush(Col.Of("#F1F5F9"))
                .BorderThickness(1)
                .HAlign(HorizontalAlignment.Center)
                .VAlign(VerticalAlignment.Center),
        ]).Margin(0, 0, 0, 20);

        // The current-phase pill is always present, and the elapsed pill is added only when there
        // is elapsed text.
        var pills = Factories.HStack(8, [
                Pill("当前阶段 ", currentPhase),
                elapsedText.Length > 0 ? Pill("总耗时 ", elapsedText) : Factories.Empty()])
            .HAlign(HorizontalAlignment.Center)
            .Margin(0, 16, 0, 0);

        return Factories.VStack(0, [
                icon,
                Factories.TextBlock("Network recovery")
                    .FontSize(10)
                    .SemiBold()
                    .Foreground(Col.Tt("#64748B"))
                    .CharacterSpacing(350)
                    .HAlign(HorizontalAlignment.Center),
                Factories.TextBlock(title)
                    .FontSize(24)
                    .SemiBold()
                    .Foreground(Col.Tt("#0F172A"))
                    .HAlign(HorizontalAlignment.Center)
                    .Margin(0, 8, 0, 0),
                Factories.TextBlock(subtitle)
                    .FontSize(14)
                    .Foreground(Col.Tt("#475569"))
                    .TextWrapping(TextWrapping.Wrap)
                    .MaxWidth(512)
                    .HAlign(HorizontalAlignment.Center)
                    .Margin(0, 8, 0, 0),
                pills])
            .Padding(24, 32, 24, 16);
    }

    /// <summary>
    /// Renders a rounded chip with a muted prefix followed by an emphasised value, both vertically
    /// centred.
    /// </summary>
    private static Element Pill(string prefix, string value)
        => Factories.HStack(6, [
                Factories.TextBlock(prefix)
                    .FontSize(12)
                    .Foreground(Col.Tt("#475569"))
                    .VAlign(VerticalAlignment.Center),
                Factories.TextBlock(value)
                    .FontSize(12)
                    .FontWeight(FontWeights.Medium)
                    .Foreground(Col.Tt("#1E293B"))
                    .VAlign(VerticalAlignment.Center)])
            .Padding(12, 4, 12, 4)
            .Background(Col.Of("#80FFFFFF"))
            .BorderBrush(Col.Of("#E2E8F0"))
            .BorderThickness(1)
            .CornerRadius(12);

    /// <summary>
    /// Shows the latest step's phase label and message. With no latest step, the label reads as
    /// waiting and the message falls back to a fixed waiting line.
    /// </summary>
    private static Element BuildProcessingCard(bool isDone, bool isError, ReconnectStep? latest)
        => Factories.Border(Factories.HStack(12, [
                    Factories.Border(StatusIcon(isDone, isError, 16, 14, "#0284C7"))
                        .Width(32).Height(32)
                        .CornerRadius(16)
                        .Background(Col.Of("#FFFFFF"))
                        .VAlign(VerticalAlignment.Top),
                    Factories.VStack(0, [
                            Factories.TextBlock("当前处理")
                                .FontSize(12)
                                .Bold()
                                .Foreground(Col.Tt("#0369A1"))
                                .CharacterSpacing(180),
                            Factories.TextBlock(PhaseLabel(latest?.Phase))
                                .FontSize(14)
                                .SemiBold()
                                .Foreground(Col.Tt("#0F172A"))
                                .Margin(0, 4, 0, 0),
                            Factories.TextBlock(latest?.Message is { Length: > 0 } m ? m : "正在等待恢复流程上报进度...")
                                .FontSize(12)
                                .Foreground(Col.Tt("#475569"))
                                .TextWrapping(TextWrapping.Wrap)
                                .Margin(0, 4, 0, 0)])]))
            .Padding(16, 12, 16, 12)
            .Background(Col.Of("#B3F0F9FF"))
            .BorderBrush(Col.Of("#E0F2FE"))
            .BorderThickness(1)
            .CornerRadius(16)
            .HAlign(HorizontalAlignment.Stretch)
            .Margin(24, 0, 24, 0);

    /// <summary>
    /// Lays the planned cards into a one-row grid with one equal star column per entry in
    /// PlannedSteps. Every card except the last gets an 8px right margin as the gap.
    /// </summary>
    private static Element BuildPlannedGrid(List<ReconnectStep> visible, ReconnectStep? latest, bool hasCompletedOk)
    {
        var cards = new List<Element>();
        var i = 0;
        foreach (var (label, phase) in PlannedSteps)
        {
            // i is incremented before use, so it runs from 1 to the step count. This makes i <
            // Length true for all but the last card, and i - 1 is the zero-based column.
            i++;
            var state = PlannedState(phase, visible, latest, hasCompletedOk);
            cards.Add(PlannedCard(label, state)
                .Margin(0, 0, i < PlannedSteps.Length ? 8 : 0, 0)
                .Grid(row: 0, column: i - 1));
        }
        return Factories.Grid(Enumerable.Repeat(GridSize.Star(), PlannedSteps.Length).ToArray(), [], cards.ToArray())
            .Margin(24, 12, 24, 0);
    }

    /// <summary>
    /// Maps a state string to background, border and text colours, an icon and a status word. Any
    /// state other than done, active or failed, such as pending, uses the neutral style.
    /// </summary>
    private static Element PlannedCard(string label, string state)
    {
        var (bg, border, fg) = state switch
        {
            "done"   => ("#ECFDF5", "#A7F3D0", "#047857"),
            "active" => ("#F0F9FF", "#7DD3FC", "#0369A1"),
            "failed" => ("#FFF1F2", "#FECDD3", "#BE123C"),
            _        => ("#B3FFFFFF", "#E2E8F0", "#94A3B8"),
        };
        // An active card shows a small spinner; every other state shows a font glyph picked by
        // state.
        Element icon = state == "active"
            ? Factories.ProgressRing()
                .Width(12).Height(12)
                .Foreground(Col.Tt(fg))
                .HAlign(HorizontalAlignment.Center)
            : Factories.TextBlock(state == "done" ? "\uE73E" : state == "failed" ? "\uE711" : "\uE738")
                .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                .FontSize(14)
                .Foreground(Col.Tt(fg))
                .HAlign(HorizontalAlignment.Center);

        return Factories.VStack(0, [
                icon,
                Factories.TextBlock(label)
                    .FontSize(11)
                    .Bold()
                    .Foreground(Col.Tt(fg))
                    .TextTrimming(TextTrimming.CharacterEllipsis)
                    .MaxLines(1)
                    .HAlign(HorizontalAlignment.Center)
                    .Margin(0, 4, 0, 0),
                Factories.TextBlock(state switch { "done" => "已完成", "active" => "进行中", "failed" => "异常", _ => "等待中" })
                    .FontSize(10)
                    .Foreground(Col.Tt(fg))
                    .Opacity(0.75)
                    .HAlign(HorizontalAlignment.Center)
                    .Margin(0, 2, 0, 0)])
            .Padding(10, 8, 10, 8)
            .Background(Col.Of(bg))
            .BorderBrush(Col.Of(border))
            .BorderThickness(1)
            .CornerRadius(12)
            .VAlign(VerticalAlignment.Top);
    }

    /// <summary>
    /// Returns an empty element when no steps are visible, so the log's scroll area and top margin
    /// take no space.
    /// </summary>
    private static Element BuildStepLog(List<ReconnectStep> visible)
    {
        if (visible.Count == 0) return Factories.Empty();

        // The scroll view caps the log at 232px high, so six long entries scroll instead of
        // stretching the card.
        return Factories.ScrollView(
                Factories.VStack(8, visible.Select(StepCard).ToArray())
                    .Margin(24, 0, 24, 0))
            .MaxHeight(232)
            .Margin(0, 12, 0, 0);
    }

    /// <summary>
    /// Draws one log entry. The status picks the colours and icon, and any status other than ok,
    /// failed or running gets the neutral style.
    /// </summary>
    private static Element StepCard(ReconnectStep s)
    {
        var (bg, border) = s.Status switch
        {
            "ok"      => ("#80ECFDF5", "#99A7F3D0"),
            "failed"  => ("#80FFF1F2", "#99FECDD3"),
            "running" => ("#80F0F9FF", "#99BAE6FD"),
            _         => ("#80FFFFFF", "#E2E8F0"),
        };

        Element iconEl = s.Status switch
        {
            "ok"      => Factories.TextBlock("\uE73E").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(14).Foreground(Col.Tt("#10B981")),
            "failed"  => Factories.TextBlock("\uE711").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(14).Foreground(Col.Tt("#F43F5E")),
            "running" => Factories.ProgressRing().Width(14).Height(14).Foreground(Col.Tt("#0EA5E9")),
            _         => Factories.TextBlock("\uE738").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(14).Foreground(Col.Tt("#94A3B8")),
        };

        // The star and auto columns let the timestamp keep its full width while a long phase label
        // is trimmed with an ellipsis.
        var firstRow = Factories.Grid([GridSize.Star(), GridSize.Auto], [], [
            Factories.TextBlock(PhaseLabel(s.Phase))
                .FontSize(14)
                .FontWeight(FontWeights.Medium)
                .Foreground(Col.Tt("#1E293B"))
                .TextTrimming(TextTrimming.CharacterEllipsis)
                .MaxLines(1)
                .VAlign(VerticalAlignment.Center)
                .Grid(0, 0),
            Factories.TextBlock(FormatStepTime(s.TimestampMs))
                .FontSize(11)
                .Foreground(Col.Tt("#64748B"))
                .VAlign(VerticalAlignment.Center)
                .Grid(0, 1)]);

        var items = new List<Element>
        {
            firstRow,
            Factories.TextBlock(s.Message).FontSize(13).Foreground(Col.Tt("#475569")).TextWrapping(TextWrapping.Wrap)
                .Margin(0, 2, 0, 0),
        };

        // The elapsed line is added only when the step carries an elapsed value, and the error
        // line only when its error text is non-empty.
        if (s.ElapsedMs is { } elapsed)
            items.Add(Factories.TextBlock($"耗时 {FormatElapsed(elapsed)}")
                .FontSize(11).Foreground(Col.Tt("#64748B")).Margin(0, 4, 0, 0));

        if (!string.IsNullOrEmpty(s.Error))
            items.Add(Factories.TextBlock(s.Error)
                .FontSize(11).Foreground(Col.Tt("#F43F5E")).TextWrapping(TextWrapping.Wrap)
                .Margin(0, 4, 0, 0));

        return Factories.Border(Factories.HStack(10, [
                iconEl.VAlign(VerticalAlignment.Top).Margin(0, 2, 0, 0),
                Factories.VStack(0, items.ToArray())]))
            .Padding(14, 10, 14, 10)
            .Background(Col.Of(bg))
            .BorderBrush(Col.Of(border))
            .BorderThickness(1)
            .CornerRadius(12)
            .HAlign(HorizontalAlignment.Stretch);
    }

    /// <summary>
    /// Builds the progress bar, the footer text and, on error, the retry and close buttons. The bar
    /// and buttons read and act on the given store.
    /// </summary>
    private static Element BuildFooter(bool isDone, bool isError, string footerText,
        double progressPct, NetworkRecoveryStore store)
    {
        // The fill is left-aligned inside a fixed 448px track and its width scales with
        // progressPct. For example, 48 gives 448 * 48 / 100 = 215.04px, and negative values are
        // floored at 0.
        var progress = Factories.Border(
                Factories.Border(Factories.Empty())
                    .Height(6).CornerRadius(3)
                    .Width(Math.Max(0, 448 * progressPct / 100.0))
                    .HAlign(HorizontalAlignment.Left)
                    .Background(RecoveryGradient(isError)))
            .Width(448).Height(6).CornerRadius(3)
            .Background(Col.Of("#E2E8F0"))
            .HAlign(HorizontalAlignment.Center);

        var parts = new List<Element>
        {
            progress,
            Factories.TextBlock(footerText)
                .FontSize(12)
                .Foreground(Col.Tt("#64748B"))
                .HAlign(HorizontalAlignment.Center)
                .Margin(0, 10, 0, 0),
        };

        // Retry and close are offered whenever the Edge snapshot is in error, whether or not the
        // flow is marked done.
        if (isError)
        {
            // Retry starts RetryAsync without awaiting it; the discard drops the task. While the
            // store reports Retrying, the button is disabled and its label changes.
            parts.Add(Factories.VStack(8, [
                    Factories.Button(
                            Factories.TextBlock(store.Current.Retrying ? "正在重试..." : "重试恢复")
                                .FontSize(14)
                                .FontWeight(FontWeights.Medium)
                                .Foreground(Col.Tt("#FFFFFF")),
                            () => _ = store.RetryAsync())
                        .Padding(24, 10, 24, 10)
                        .CornerRadius(12)
                        .IsEnabled(!store.Current.Retrying)
                        .Resources(r => r
                            .Set("ButtonBackground", Col.Of("#0EA5E9"))
                            .Set("ButtonBackgroundPointerOver", Col.Of("#0284C7"))
                            .Set("ButtonBackgroundPressed", Col.Of("#0369A1"))
                            .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                            .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                            .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF"))),
                    Factories.Button(
                            Factories.TextBlock("关闭")
                                .FontSize(12)
                                .Foreground(Col.Tt("#94A3B8")),
                            store.Dismiss)
                        .Padding(8, 4, 8, 4)
                        .Resources(r => r
                            .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                            .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
                            .Set("ButtonBackgroundPressed", Col.Of("#F1F5F9"))
                            .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                            .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                            .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))])
                .HAlign(HorizontalAlignment.Center)
                .Margin(0, 16, 0, 0));
        }

        return Factories.VStack(0, parts.ToArray())
            .Padding(24, 16, 24, 32);
    }

    /// <summary>
    /// Returns a spinner sized by ringSize while not done. Once done, it returns a glyph sized by
    /// glyphSize, coloured and chosen by isError. The header and the processing card call it with
    /// different sizes.
    /// </summary>
    private static Element StatusIcon(bool isDone, bool isError,
        double glyphSize, double ringSize, string ringColor)
    {
        if (!isDone)
        {
            return Factories.ProgressRing()
                .Width(ringSize).Height(ringSize)
                .Foreground(Col.Tt(ringColor))
                .HAlign(HorizontalAlignment.Center)
                .VAlign(VerticalAlignment.Center);
        }

        return Factories.TextBlock(isError ? "\uE711" : "\uE73E")
            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
            .FontSize(glyphSize)
            .Foreground(Col.Tt(isError ? "#F43F5E" : "#10B981"))
            .HAlign(HorizontalAlignment.Center)
            .VAlign(VerticalAlignment.Center);
    }

    /// <summary>
    /// Decides a plan card's state in this priority order: global completion, empty phase, any
    /// failure, active, then any success. Only the visible six steps are consulted, so a phase
    /// whose records have left that window reads as pending.
    /// </summary>
    private static string PlannedState(string phase, List<ReconnectStep> visible,
        ReconnectStep? latest, bool hasCompletedOk)
    {
        // A recorded completed step marks every planned card done, overriding failures or running
        // steps seen below.
        if (hasCompletedOk) return "done";
        if (phase.Length == 0) return "done";

        var matched = visible.Where(s => s.Phase == phase).ToList();
        // A failed record for the phase takes priority over active or done.
        if (matched.Any(s => s.Status == "failed")) return "failed";
        // The phase is active only if it is the latest step's phase and none of its visible
        // records succeeded. For example, a running edge_restart as the latest step gives active,
        // while an ok record for it gives done.
        if (latest?.Phase == phase && matched.All(s => s.Status is not ("ok" or "skipped"))) return "active";
        if (matched.Any(s => s.Status is "ok" or "skipped")) return "done";
        // The phase has not appeared in the visible steps, or appears only with statuses other
        // than failed, ok or skipped while not being the latest.
        return "pending";
    }

    /// <summary>
    /// A null or empty phase yields the waiting label, a known key its mapped label, and anything
    /// else the raw phase text.
    /// </summary>
    private static string PhaseLabel(string? phase)
    {
        if (string.IsNullOrEmpty(phase)) return "等待中";
        return PhaseLabels.TryGetValue(phase, out var label) ? label : phase;
    }

    /// <summary>
    /// Formats milliseconds in three bands. For example, 850 gives "850 ms", 2340 gives "2.3 s",
    /// 2000 gives "2 s" and 12600 gives "13 s". Null yields an empty string, which callers treat as
    /// "no elapsed value".
    /// </summary>
    private static string FormatElapsed(double? ms)
    {
        if (ms is null) return string.Empty;
        if (ms < 1_000) return $"{ms:0} ms";
        if (ms < 10_000) return $"{ms / 1_000:0.#} s";
        return $"{ms / 1_000:0} s";
    }

    /// <summary>
    /// Timestamps are Unix milliseconds shown as local 24-hour time; zero or negative values show
    /// nothing.
    /// </summary>
    private static string FormatStepTime(long ms)
        => ms > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("HH:mm:ss")
            : string.Empty;

    /// <summary>
    /// Builds a horizontal gradient for the progress fill, using a warm pair of stops on error and
    /// three cool stops otherwise.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.LinearGradientBrush RecoveryGradient(bool isError)
    {
        var b = new Microsoft.UI.Xaml.Media.LinearGradientBrush
        {
            MappingMode = Microsoft.UI.Xaml.Media.BrushMappingMode.RelativeToBoundingBox,
            StartPoint  = new Windows.Foundation.Point(0, 0.5),
            EndPoint    = new Windows.Foundation.Point(1, 0.5),
        };
        var hexStops = isError ? new[] { "#FB7185", "#FBBF24" } : new[] { "#38BDF8", "#22D3EE", "#34D399" };
        // Stops are spread evenly from 0 to 1; three stops get offsets 0, 0.5 and 1. The
        // single-stop guard avoids dividing by zero when there is only one colour.
        for (var i = 0; i < hexStops.Length; i++)
            b.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop
            {
                Color  = FromHex(hexStops[i]),
                Offset = hexStops.Length == 1 ? 0 : (double)i / (hexStops.Length - 1),
            });
        return b;
    }

    /// <summary>
    /// Parses a "#RRGGBB" or "#AARRGGBB" string into a colour. Six digits get full alpha 255, and
    /// eight digits take alpha from the first pair; for example, "80FFFFFF" gives alpha 0x80 = 128.
    /// Input shorter than six digits after trimming throws from the range slices, and non-hex
    /// characters throw from Convert.ToByte.
    /// </summary>
    private static Windows.UI.Color FromHex(string hex)
    {
        hex = hex.TrimStart('#');
        byte a = 255;
        // Only an exact length of eight is treated as carrying alpha; after its first pair is
        // removed, the remaining six digits are read as RGB below.
        if (hex.Length == 8)
        {
            a = Convert.ToByte(hex[..2], 16);
            hex = hex[2..];
        }
        return Windows.UI.Color.FromArgb(
            a,
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex[2..4], 16),
            Convert.ToByte(hex[4..6], 16));
    }
}
