/*
 * Shows and controls an Edge process monitor service as a settings page, with listening status,
 * last-check time, an event log and manual test actions. Render keeps page state in UseState hooks
 * and returns a memoized element tree that rebuilds only when one of the listed values or the
 * theme version changes. On mount, an effect subscribes to the service's Changed event. Each
 * notification is posted back to the captured synchronization context, where Refresh copies the
 * service's events and listening flag into state. Button handlers call the service and report the
 * outcome through toasts or the result panel. Static helpers build the event rows and the amber
 * action buttons.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Reactive;
using ZalraDex.Theming;

namespace ZalraDex.Pages.Settings;

/// <summary>
/// The crash-toast stamp is kept as an instance field rather than hook state, so updating it does
/// not cause a re-render.
/// </summary>
sealed class EdgeMonitorPage : Component
{
    /// <summary>
    /// Holds the Time of the last crash event that raised a toast, with MinValue meaning none yet.
    /// Refresh compares the newest event's Time with it, so repeated Changed notifications with the
    /// same crash at the head toast only once.
    /// </summary>
    DateTime _lastCrashToastTime = DateTime.MinValue;

    public override Element Render()
    {
        // Starts empty and is filled from the service by the mount effect.
        var (events, setEvents) = UseState<List<ZalraDex.Services.Diagnostics.EdgeMonitorEvent>>(new List<ZalraDex.Services.Diagnostics.EdgeMonitorEvent>());
        // Seeded from the service's current flag, so opening the page while the monitor already
        // runs shows the running state on the first render.
        var (isListening, setIsListening) = UseState(ZalraDex.App.Services.EdgeMonitor.IsListening);
        var (loading, setLoading) = UseState(false);
        var (refreshing, setRefreshing) = UseState(false);
        var (checking, setChecking) = UseState(false);
        // While null, the status card shows its fallback text instead of a timestamp.
        var (lastCheck, setLastCheck) = UseState<DateTime?>(null);
        // While null, the result panel under the manual test buttons is not rendered at all.
        var (result, setResult) = UseState<string?>(null);

        // The trailing arguments are the memo's dependencies. A state value missing from that list
        // would not rebuild the tree when it changes, and ThemeService.Version is included so a
        // theme switch re-resolves the colours.
        return Factories.Memo(ctx =>
        {
            ReactiveHooks.UseTheme(ctx);

            // Captured during render so OnChanged can marshal service notifications back onto this
            // context. When no context exists, Refresh runs on whichever thread raised the event.
            var syncCtx = System.Threading.SynchronizationContext.Current;
            // Subscribe to events on mount and cleanup on unmount.
            ctx.UseEffect(() =>
            {
                // The handler is attached before the events are read. A change that lands between
                // the two steps therefore still triggers a Refresh instead of being lost.
                ZalraDex.App.Services.EdgeMonitor.Changed += OnChanged;
                setEvents(ZalraDex.App.Services.EdgeMonitor.Events);
                // This stamps the mount time as the last check, although no check has actually run
                // yet.
                setLastCheck(DateTime.Now);
                // The cleanup detaches the handler, so an unmounted page stops receiving
                // notifications and setting state.
                return () =>
                {
                    ZalraDex.App.Services.EdgeMonitor.Changed -= OnChanged;
                };
            });

            void OnChanged()
            {
                if (syncCtx is not null)
                {
                    // Post is asynchronous, so Refresh runs later, queued on the captured context.
                    syncCtx.Post(_ => Refresh(), null);
                }
                else
                {
                    // Fallback: call directly
                    Refresh();
                }
            }

            void Refresh()
            {
                var current = ZalraDex.App.Services.EdgeMonitor.Events;
                // Only index 0 is inspected, so the list is treated as newest-first. For example,
                // with a head of a crash at 10:00:05, the first Refresh toasts and stores
                // 10:00:05. A later notification with the same head finds the times equal and does
                // not toast.
                var latest = current.Count > 0 ? current[0] : null;
                if (latest is not null &&
                    latest.Type == "edge_process_crashed" &&
                    latest.Time != _lastCrashToastTime)
                {
                    // The stamp is stored before the toast is shown, so a re-entrant Refresh would
                    // see the crash as already handled.
                    _lastCrashToastTime = latest.Time;
                    ShowToast(latest.Message, true);
                }
                setEvents(current);
                setIsListening(ZalraDex.App.Services.EdgeMonitor.IsListening);
            }

            // Chooses stop or start from the isListening value captured in this render. It then
            // reads the flag back from the service instead of assuming it flipped. Any exception
            // becomes an error toast, and the loading spinner is cleared in finally either way.
            async Task ToggleListening()
            {
                setLoading(true);
                try
                {
                    if (isListening)
                    {
                        ZalraDex.App.Services.EdgeMonitor.StopListening();
                        ShowToast(ZalraDex.Services.Repo.Tr("edge_monitor.toast.stopped"));
                    }
                    else
                    {
                        ZalraDex.App.Services.EdgeMonitor.StartListening();
                        ShowToast(ZalraDex.Services.Repo.Tr("edge_monitor.toast.started"));
                    }
                    // Re-reading the service flag means that a start call which did not take
                    // effect still leaves the page showing the stopped state.
                    setIsListening(ZalraDex.App.Services.EdgeMonitor.IsListening);
                }
                catch (Exception ex)
                {
                    ShowToast("操作失败: " + ex.Message, true);
                }
                finally { setLoading(false); }
            }

            // Runs the same service check as CheckNow but discards its (ok, detail) result. Only
            // the last-check time and listening flag are updated, and only when the call succeeds.
            async Task Refresh2()
            {
                setRefreshing(true);
                try
                {
                    await ZalraDex.App.Services.EdgeMonitor.CheckNowAsync();
                    // This is skipped when the check throws, so the previous timestamp stays on
                    // screen.
                    setLastCheck(DateTime.Now);
                    setIsListening(ZalraDex.App.Services.EdgeMonitor.IsListening);
                }
                catch (Exception ex) { ShowToast("获取状态失败: " + ex.Message, true); }
                finally { setRefreshing(false); }
            }

            // Writes the check outcome into the result panel. On failure, the exception message
            // replaces any earlier result, so the panel always shows the most recent attempt.
            async Task CheckNow()
            {
                setChecking(true);
                try
                {
                    var (ok, detail) = await ZalraDex.App.Services.EdgeMonitor.CheckNowAsync();
                    setResult("Edge进程状态: " + (ok ? "OK" : "ERROR") + "，详情: " + detail);
                }
                catch (Exception ex) { setResult("检查失败: " + ex.Message); }
                finally { setChecking(false); }
            }

            // The outer card stacks a title, a two-column status grid, the action buttons, a
            // scrollable event log capped at 256 height, and the manual test section.
            return Factories.Border(
                Factories.VStack(0,
                    Factories.TextBlock("Edge进程监听器").FontSize(24).Bold().Foreground(Col.Tt("#075985")),
                    Factories.VStack(16,
                        // Status card
                        Factories.Grid(
                            new GridSize[] { GridSize.Star(1), GridSize.Star(1) },
                            new GridSize[] { GridSize.Auto },
                            Factories.HStack(8,
                                Factories.TextBlock("监听状态:").FontSize(14).Foreground(Col.Tt("#334155")).VAlign(VerticalAlignment.Center),
                                Factories.TextBlock(isListening ? "运行中" : "已停止")
                                    .FontSize(14).Bold().Foreground(isListening ? Col.Tt("#16A34A") : Col.Tt("#DC2626")).VAlign(VerticalAlignment.Center)
                            ).HAlign(HorizontalAlignment.Left).Grid(0, 0),
                            Factories.HStack(8,
                                Factories.TextBlock("最后检查:").FontSize(14).Foreground(Col.Tt("#334155")).VAlign(VerticalAlignment.Center),
                                Factories.TextBlock(lastCheck.HasValue ? lastCheck.Value.ToString("yyyy-MM-dd HH:mm:ss") : "未知").FontSize(14).Foreground(Col.Tt("#4B5563")).VAlign(VerticalAlignment.Center)
                            ).HAlign(HorizontalAlignment.Left).Grid(0, 1)
                        ),
                        // Action buttons
                        Factories.HStack(8,
                            !isListening
                                ? VButton.Primary(
                                    "开始监听",
                                    () => { _ = ToggleListening(); },
                                    new VButtonOptions { Loading = loading }
                                )
                                : VButton.Danger(
                                    "停止监听",
                                    () => { _ = ToggleListening(); },
                                    new VButtonOptions { Loading = loading }
                                ),
                            VButton.Default(
                                "刷新状态",
                                () => { _ = Refresh2(); },
                                new VButtonOptions { Loading = refreshing }
                            ),
                            ActionBtn("设置用户停止标志", () => SetUserStop())
                        )
                    ).Margin(0, 24, 0, 0),
                    // Event log
                    Factories.VStack(12,
                        Factories.TextBlock("事件日志").FontSize(18).Bold().Foreground(Col.Tt("#0369A1")),
                        Factories.Border(
                            Factories.ScrollView(
                                events.Count > 0
                                    ? Factories.VStack(8, events.Select(EventRow).ToArray())
                                    : Factories.TextBlock("暂无事件记录").FontSize(14).Foreground(Col.Tt("#6B7280")).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                            )
                        ).Background(Col.Of("#F9FAFB")).CornerRadius(8).Padding(16).MaxHeight(256).HAlign(HorizontalAlignment.Stretch),
                        VButton.Secondary("清空日志", () => ClearLog(), new VButtonOptions { FontSize = 12, Height = 28 }).HAlign(HorizontalAlignment.Left)
                    ).Margin(0, 24, 0, 0),
                    // Manual test
                    Factories.VStack(12,
                        Factories.Border(Factories.TextBlock(string.Empty)).Height(1).Background(Col.Of("#E5E7EB")).HAlign(HorizontalAlignment.Stretch),
                        Factories.TextBlock("手动测试").FontSize(18).Bold().Foreground(Col.Tt("#0369A1")),
                        Factories.HStack(8,
                            VButton.Default(
                                "检查Edge进程",
                                () => { _ = CheckNow(); },
                                new VButtonOptions { Loading = checking }
                            ),
                            ActionBtn("模拟进程崩溃事件", () => SimulateCrash())
                        ),
                        Factories.When(result is not null, () =>
                            Factories.Border(
                                Factories.VStack(4,
                                    Factories.TextBlock("进程检查结果:").FontSize(14).Foreground(Col.Tt("#1E40AF")),
                                    Factories.TextBlock(result!).FontSize(13).Foreground(Col.Tt("#2563EB")).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap)
                                )
                            ).Background(Col.Of("#EFF6FF")).CornerRadius(4).Padding(12).HAlign(HorizontalAlignment.Stretch).Grid(0, 0)
                        )
                    ).Margin(0, 24, 0, 0)
                )
            )
            .Background(Col.Of("#FFFFFF")).CornerRadius(8).Padding(24)
            .BorderBrush(Col.Of("#E5E7EB")).BorderThickness(1)
            .HAlign(HorizontalAlignment.Stretch);
        }, events, isListening, loading, refreshing, checking, lastCheck, result, ZalraDex.Theming.ThemeService.Version);
    }

    /// <summary>
    /// Error toasts stay up for 3000 ms and success toasts for 2000 ms.
    /// </summary>
    static void ShowToast(string text, bool isError = false)
    {
        if (isError)
            ZalraDex.App.Services.Toasts.Error(text, null, 3000, false);
        else
            ZalraDex.App.Services.Toasts.Success(text, null, 2000, false);
    }

    /// <summary>
    /// The toast confirms only that the call returned. The page's own state does not change here.
    /// </summary>
    static void SetUserStop()
    {
        ZalraDex.App.Services.EdgeMonitor.SetUserStopFlag();
        ShowToast(ZalraDex.Services.Repo.Tr("edge_monitor.toast.user_stop"));
    }

    /// <summary>
    /// The page never adds the simulated event itself. It reaches the log, and the crash toast in
    /// Refresh, only if the service raises Changed.
    /// </summary>
    static void SimulateCrash()
    {
        ZalraDex.App.Services.EdgeMonitor.SimulateCrashEvent();
        ShowToast(ZalraDex.Services.Repo.Tr("edge_monitor.toast.simulated"));
    }

    /// <summary>
    /// The on-screen list keeps its items until a Changed notification makes Refresh reload them
    /// from the service.
    /// </summary>
    static void ClearLog()
    {
        ZalraDex.App.Services.EdgeMonitor.Clear();
        ShowToast(ZalraDex.Services.Repo.Tr("edge_monitor.toast.cleared"));
    }

    /// <summary>
    /// Maps each known event type to a left-border colour. Any other type, including an empty one,
    /// falls through to blue.
    /// </summary>
    static string GetEventTypeColor(string type) => type switch
    {
        "edge_process_crashed" => "#F87171",
        "edge_process_started" => "#4ADE80",
        "edge_process_stopped" => "#FACC15",
        _ => "#60A5FA"
    };

    /// <summary>
    /// Lays out the message and type in the stretching column and the timestamp in the auto-sized
    /// column. A 4-pixel left border, coloured by event type, marks each row.
    /// </summary>
    static Element EventRow(ZalraDex.Services.Diagnostics.EdgeMonitorEvent e) =>
        Factories.Grid(
            new GridSize[] { GridSize.Star(1), GridSize.Auto },
            new GridSize[] { GridSize.Auto },
            Factories.VStack(4,
                Factories.TextBlock(e.Message).FontSize(14).Foreground(Col.Tt("#1F2937")),
                Factories.TextBlock("类型: " + e.Type).FontSize(12).Foreground(Col.Tt("#6B7280"))
            ).Grid(0, 0),
            Factories.TextBlock(e.Time.ToString("yyyy-MM-dd HH:mm:ss"))
                .FontSize(12).Foreground(Col.Tt("#9CA3AF")).VAlign(VerticalAlignment.Top).Grid(0, 1)
        ).Background(Col.Of("#FFFFFF"))
         .CornerRadius(4)
         .BorderThickness(4, 0, 0, 0)
         .BorderBrush(Col.Of(GetEventTypeColor(e.Type)))
         .Padding(12);

    /// <summary>
    /// Overrides the button's theme resources for the normal, pointer-over and pressed states,
    /// giving amber shades with white text. Unlike VButton, it has no loading state, so it suits
    /// handlers that return at once.
    /// </summary>
    static Element ActionBtn(string label, Action onClick) =>
        Factories.Button(label, onClick).FontSize(13).Height(32).CornerRadius(4)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#F59E0B"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#D97706"))
                .Set("ButtonBackgroundPressed", Col.Of("#B45309"))
                .Set("ButtonForeground", Col.Tt("#FFFFFF"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                .Set("ButtonBorderBrush", Col.Of("#F59E0B"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#D97706"))
                .Set("ButtonBorderBrushPressed", Col.Of("#B45309")));
}
