/*
 * Runs the startup check sequence shown before the main app opens, and calls Props.OnFinished once
 * every check has passed. Render keeps the visible state in hooks, while RunAsync works on the
 * _work record and copies each change to the screen through Push, so the async steps never read
 * hook state. A run starts when the start effect sees a non-Pending phase together with a changed
 * runTick. RestartCheck clears the guards and bumps runTick to ask for a new round. The six checks
 * run in a fixed order, each wrapped by BeginStepAsync and EndStep, and the progress bar, task
 * list, detail panel and footer are all rebuilt from the same SplashUi value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Pages.Login;
using ZalraDex.Pages.Settings;
using ZalraDex.Reactive;
using ZalraDex.Services.Api;
using ZalraDex.Services.Diagnostics;
using ZalraDex.Services.Edge;
using ZalraDex.Theming;
using Windows.UI;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.GridExtensions;

namespace ZalraDex.Pages.Splash;

/// <summary>
/// Generation counters (_confirmTick, _runTick, _copyTick) let stale async loops and timers notice
/// that a newer one replaced them, so they stop instead of overwriting newer state.
/// </summary>
internal sealed class SplashPage : Component<SplashProps>
{
    // ---- 生命周期重试状态：ui.Phase 是用户可见状态，_work 是真正做检查的工作对象 ----
    SplashUi _work = SplashUi.Initial();
    /// <summary>
    /// Stays a no-op until RunAsync stores the hook setter, so any Push made before the first run
    /// does nothing.
    /// </summary>
    Action<SplashUi> _setUi = _ => { };
    /// <summary>
    /// Set when a run starts; the start effect returns early while it is true, so repeated renders
    /// with the same phase do not launch a second RunAsync.
    /// </summary>
    bool _started;
    /// <summary>
    /// Set only right before Props.OnFinished; the delayed continuations in RunAsync and
    /// InstallAdapterAsync check it and stop once the page has handed off.
    /// </summary>
    bool _finished;
    /// <summary>
    /// Each countdown loop keeps the value it was given at start; StartNow and each new entry into
    /// Confirming increment it, which ends older loops at their next one-second check.
    /// </summary>
    int _confirmTick;
    /// <summary>
    /// Mirrors the runTick hook; RestartCheck increments it and pushes it through _setRunTick so
    /// that the start effect's dependency changes.
    /// </summary>
    int _runTick;
    /// <summary>
    /// Reassigned on every render, so RestartCheck, which can run from async code, always reaches
    /// the latest setter.
    /// </summary>
    Action<int>? _setRunTick;
    /// <summary>
    /// Generation counter for the copy link: only the timer started by the most recent copy clears
    /// the copied label.
    /// </summary>
    int _copyTick;
    /// <summary>
    /// Environment.TickCount64 value of the last titlebar left press, used to detect a double press
    /// within 400 ms; 0 means no first press is waiting.
    /// </summary>
    long _lastPressAt;
    /// <summary>
    /// Set by InstallAdapterTrigger and cleared near the end of InstallAdapterAsync, so clicks made
    /// during an install start nothing.
    /// </summary>
    bool _installBusy;

    public override Element Render()
    {
        // Visible state; RunAsync never reads it and only writes to it through _setUi.
        var (ui, setUi) = UseState(SplashUi.Initial());
        // Seeded from the saved setting; the value in effect when a run starts is the one passed
        // to RunAsync for that whole run.
        var (cloudUpdate, setCloudUpdate) = UseState(App.Services.Settings.Current.EdgeCloudUpdate);
        // Starts at 5 to match the first value that CountdownLoopAsync writes.
        var (countdown, setCountdown) = UseState(5);
        var (runTick, runTickSet) = UseState(0);
        _setRunTick = runTickSet;
        var (apiOpen, setApiOpen) = UseState(false);
        var (expandedKey, setExpandedKey) = UseState<string?>(null);
        var (copied, setCopied) = UseState<string?>(null);
        // Drag helper; HandleTitlebarPress calls it on a single left press when the window is not
        // maximized.
        var dragWindow = UseWindowDragMove();

        void ToggleCloud(bool on)
        {
            // Local state updates the switch immediately, and the settings update keeps the choice
            // for later launches.
            setCloudUpdate(on);
            App.Services.Settings.Update(s => s.EdgeCloudUpdate = on);
        }

        // 确认后的真正开始：cloudUpdate 已是最终值；runTick+1 触发启动 effect
        void StartNow()
        {
            // Incrementing here invalidates any running countdown loop, so a manual start does not
            // fire StartNow a second time when that countdown reaches zero.
            _confirmTick++;
            // Moving to Running leaves the Pending phase, which is what allows the start effect to
            // launch RunAsync.
            setUi(SplashUi.Initial() with { Phase = SplashPhase.Running });
            RestartCheck();
        }

        // 关于 / 生命周期命令
        void OpenApi() => setApiOpen(true);

        // ── 顶栏 ──
        Element Titlebar() => BuildTitlebar(dragWindow, OpenApi);
        // ── 顶部进度条 ──
        Element Progress() => BuildProgress(ui);
        // ── 中部任务列表 + 下方详情 ──
        Element TaskArea() => BuildTaskArea(ui, expandedKey, copied, setExpandedKey, setCopied);
        // ── 页脚 ──
        Element Footer() => BuildFooter(ui, RestartCheck);

        // Memo rebuilds the tree only when one of the listed values changes, so every piece of
        // state the UI reads must be in this array; ThemeService.Version is included so a theme
        // switch redraws the page.
        return Memo(ctx =>
        {
            // splash.*：语言一变立即重新渲染本页
            ReactiveHooks.UseI18n(ctx);
            // 登录页 → Splash：窗口缩成 App 矮框
            ctx.UseEffect(() => { App.Services.Window.EnterSplashSize(); return () => { }; });

            // 启动检查：非等待阶段启动一次（_started 防重）
            ctx.UseEffect(() =>
            {
                if (_started) return;
                if (ui.Phase == SplashPhase.Pending) return;
                _started = true;
                // Fire-and-forget; RunAsync captures the current setter and the current
                // cloudUpdate value, so toggling the switch during a run affects only the next
                // run.
                _ = RunAsync(setUi, cloudUpdate);
            }, ui.Phase, runTick);

            // Confirming 倒计时：进入确认态自动起算（_confirmTick 守卫过期循环）
            ctx.UseEffect(() =>
            {
                if (ui.Phase != SplashPhase.Confirming) return;
                // If the counter is 3 when Confirming is entered, this loop gets 4; a StartNow
                // click raises it to 5, and the loop stops after its current one-second delay.
                var t = ++_confirmTick;
                _ = CountdownLoopAsync(t, setCountdown, StartNow);
            }, ui.Phase);

            // Five rows hold the titlebar, header, progress bar, task area and footer, and only
            // the task area takes the leftover height; the two dialog overlays span all five rows.
            return Grid([], [GridSize.Auto, GridSize.Auto, GridSize.Auto, GridSize.Star(1), GridSize.Auto], [
                Titlebar().Grid(0, 0, 1, 1),
                BuildHeader().Grid(1, 0, 1, 1),
                Progress().Grid(2, 0, 1, 1),
                TaskArea().Grid(3, 0, 1, 1),
                Footer().Grid(4, 0, 1, 1),
                // Edge 倒计时确认卡片（Confirming 时）
                When(ui.Phase == SplashPhase.Confirming,
                    () => BuildEdgeConfirmDialog(countdown, cloudUpdate, ToggleCloud, StartNow)).Grid(0, 0, 5, 1),
                When(apiOpen, () =>
                    Component<ServerUrlDialog, ServerUrlProps>(new ServerUrlProps(true, setApiOpen))).Grid(0, 0, 5, 1)
            ]);
        }, new object?[] { Props, ui, cloudUpdate, countdown, apiOpen, expandedKey, copied, runTick, ThemeService.Version });
    }

    /// <summary>重置完成态，runTick+1 触发一轮新检查。</summary>
    void RestartCheck()
    {
        // Clearing _started lets the effect start again, and clearing _finished lets the new run
        // hand off when it passes.
        _started = false;
        _finished = false;
        _runTick++;
        // Setting the hook state triggers a re-render whose new runTick re-runs the start effect;
        // the effect still skips while the phase is Pending.
        _setRunTick?.Invoke(_runTick);
    }

    async Task RunAsync(Action<SplashUi> setUi, bool cloudUpdate)
    {
        // Stores the setter so that Push, SetTask and InstallAdapterAsync can publish _work later,
        // including after this run has ended.
        _setUi = setUi;
        // Every run begins from fresh tasks, dropping the statuses and details left over from the
        // previous round.
        _work = SplashUi.Initial() with { Phase = SplashPhase.Running };
        Push();

        // 1. 管理员权限
        await BeginStepAsync(0);
        // Only the status string "ok" counts as a pass; any other status shows the service's
        // detail text.
        var admin = await DiagnosticsService.CheckAsync("adminPrivilege");
        EndStep(0, admin.Status == "ok" ? CheckStatus.Completed : CheckStatus.Error, admin.Status == "ok" ? string.Empty : admin.Detail);

        // 2. 云端状态（api-state）
        await BeginStepAsync(1);
        // Returns an Error with a reason instead of throwing, so the sequence always continues on
        // to the next step.
        var (cloudStatus, cloudDetail) = await CheckCloudAsync();
        EndStep(1, cloudStatus, cloudDetail);

        // 3. OVC 运行状态
        await BeginStepAsync(2);
        var ovc = await DiagnosticsService.CheckAsync("ovcStatus");
        EndStep(2, ovc.Status == "ok" ? CheckStatus.Completed : CheckStatus.Error, ovc.Status == "ok" ? string.Empty : ovc.Detail);

        // 4. OVS 虚拟网卡（优先自动启用 disabled 网卡）
        await BeginStepAsync(3);
        var adapter = await CheckPage.CheckAdapterStateAsync();
        // A disabled adapter is first re-enabled. It is treated as "ok" only when that call's
        // first tuple item is true; otherwise the state stays "disabled" and the footer offers to
        // open the network settings.
        if (adapter == "disabled" && (await TapAdapterService.EnsureAdapterEnabledAsync()).Item1) adapter = "ok";
        // AdapterState drives the footer buttons: "missing" shows the reinstall button, and
        // "disabled" shows the open-network button.
        _work = _work with { AdapterState = adapter };
        Push();
        // The detail text is the disabled message only for "disabled"; every other state gets the
        // missing message.
        EndStep(3, adapter == "ok" ? CheckStatus.Completed : CheckStatus.Error,
            adapter == "disabled" ? I18n.T("splash.detail.adapterDisabled") : I18n.T("splash.detail.adapterMissing"));

        // 5. 客户端组件（Engine：edge.exe + nbping.exe）
        await BeginStepAsync(4);
        var baseDir = AppContext.BaseDirectory;
        // Checks edge.exe before nbping.exe and keeps only the first missing path, so if both
        // files are absent the detail names only edge.exe.
        var missing = new[] { Path.Combine(baseDir, "Engine", "edge.exe"), Path.Combine(baseDir, "Engine", "nbping.exe") }
            .FirstOrDefault(f => !File.Exists(f));
        EndStep(4, missing == null ? CheckStatus.Completed : CheckStatus.Error,
            missing == null ? string.Empty : I18n.T("splash.detail.edgeMissing", Path.GetFileName(missing)));

        // 6. Edge 版本（云端匹配）
        await CheckEdgeVersionAsync(cloudUpdate);

        // 完成
        var allPassed = _work.Tasks.All(t => t.Status == CheckStatus.Completed);
        // A finished run reports 100 even when some steps failed; BuildProgress then turns the bar
        // red.
        _work = _work with { Progress = 100, Phase = SplashPhase.Done, AllPassed = allPassed, EdgeUpdating = false };
        Push();
        // 全通过：完成态停 2600ms 再自动进入
        if (allPassed && !_finished)
        {
            // Two separate waits, 600 ms and then 2000 ms, with a check after each, let this run
            // return without calling OnFinished if _finished was set during the pause.
            await Task.Delay(600);
            if (_finished) return;
            await Task.Delay(2000);
            if (_finished) return;
            _finished = true;
            Props.OnFinished();
        }
    }

    async Task BeginStepAsync(int idx)
    {
        SetTask(idx, CheckStatus.Running, string.Empty, I18n.T("splash.run.checking"));
        // Progress counts the steps already finished out of six: idx 0 gives 0, idx 3 gives 50,
        // and idx 5 gives about 83.3.
        _work = _work with { Progress = idx * 100.0 / 6 };
        Push();
        // A short pause so that each step's running state is visible even when the check returns
        // at once.
        await Task.Delay(300);
    }

    /// <summary>
    /// Passing an empty string clears the running text, while detail replaces whatever detail was
    /// there before.
    /// </summary>
    void EndStep(int idx, CheckStatus status, string detail) => SetTask(idx, status, detail, string.Empty);

    internal static async Task<(CheckStatus, string)> CheckCloudAsync()
    {
        // The token cancels the request after 5 s, which surfaces as the
        // OperationCanceledException handled below.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            var state = await App.Services.Api.GetAsync<Dictionary<string, string>>("api/brivivio/api-state", null, cts.Token);
            // Passes only when the response has at least one entry and every value equals "ok",
            // ignoring case. For example, {"db":"ok","queue":"down"} fails with the detail "db:
            // ok, queue: down".
            return state is { Count: > 0 } && state.Values.All(v => string.Equals(v, "ok", StringComparison.OrdinalIgnoreCase))
                ? (CheckStatus.Completed, "")
                : (CheckStatus.Error, string.Join(", ", state!.Select(kv => kv.Key + ": " + kv.Value)));
        }
        catch (OperationCanceledException)
        {
            return (CheckStatus.Error, "timeout (5s)");
        }
        catch (Exception ex)
        {
            // Any other failure is reported with the exception message rather than thrown.
            return (CheckStatus.Error, ex.Message);
        }
    }

    async Task CheckEdgeVersionAsync(bool cloudUpdate)
    {
        await BeginStepAsync(5);
        // Reads the local version on a worker thread; null means it could not be read, and the
        // step fails.
        var local = await Task.Run(EdgeUpdateApi.GetLocalVersion);
        if (local is null) { EndStep(5, CheckStatus.Error, I18n.T("splash.update.versionParseFailed")); return; }
        // With cloud update off, the step passes without contacting the server.
        if (!cloudUpdate) { EndStep(5, CheckStatus.Completed, I18n.T("splash.update.cloudDisabled")); return; }
        var updater = new EdgeUpdateApi(App.Services.Api);
        EdgeCheckOutcome outcome;
        // A lookup that throws counts as Completed with the skipped note, so a thrown exception
        // here does not fail this step.
        try { outcome = await updater.CheckAsync(local); }
        catch (Exception) { EndStep(5, CheckStatus.Completed, I18n.T("splash.update.downloadSkipped")); return; }
        // Among the server outcomes, only "version_parse_failed" fails the step; unknown statuses
        // fall to default and pass with the skipped note.
        switch (outcome.Status)
        {
            case "latest": EndStep(5, CheckStatus.Completed, I18n.T("splash.update.alreadyLatest", local)); return;
            case "no_edge_versions": EndStep(5, CheckStatus.Completed, I18n.T("splash.update.noVersionInfo")); return;
            case "no_compatible_versions": EndStep(5, CheckStatus.Completed, I18n.T("splash.update.noCompatible")); return;
            case "version_parse_failed": EndStep(5, CheckStatus.Error, I18n.T("splash.update.versionParseFailed")); return;
            default: EndStep(5, CheckStatus.Completed, I18n.T("splash.update.downloadSkipped")); return;
            case "update_available":
                // EdgeUpdating switches the footer text and the retry label to the updating
                // wording while the install runs.
                _work = _work with { EdgeUpdating = true };
                // A null detail keeps the existing detail, so only the running text changes.
                SetTask(5, CheckStatus.Running, null, I18n.T("splash.run.preparing"));
                try
                {
                    // Stage callbacks replace the running text with the stage's label. The
                    // download callback writes a percent, for example 5,242,880 of 10,485,760
                    // bytes gives 50, and it is skipped while total is 0.
                    await updater.InstallAsync(outcome.Latest!,
                        stage => SetTask(5, CheckStatus.Running, null, stage switch
                        {
                            EdgeInstallStage.Preparing => I18n.T("splash.run.preparing"),
                            EdgeInstallStage.Verifying => I18n.T("splash.run.verifying"),
                            EdgeInstallStage.Verified => I18n.T("splash.run.verified"),
                            EdgeInstallStage.Replacing => I18n.T("splash.run.replacing"),
                            _ => I18n.T("splash.run.updating"),
                        }),
                        (downloaded, total) => { if (total > 0) SetTask(5, CheckStatus.Running, null, I18n.T("splash.run.downloading", (int)(downloaded * 100 / total))); });
                    _work = _work with { EdgeUpdating = false };
                    EndStep(5, CheckStatus.Completed, I18n.T("splash.update.updated"));
                }
                catch (EdgeUpdateException ex)
                {
                    _work = _work with { EdgeUpdating = false };
                    // The exception message is passed to I18n.T as a localization key, and the
                    // step fails with that text.
                    EndStep(5, CheckStatus.Error, I18n.T(ex.Message));
                }
                catch (Exception)
                {
                    _work = _work with { EdgeUpdating = false };
                    // Any other install failure passes the step with the skipped note instead of
                    // failing startup.
                    EndStep(5, CheckStatus.Completed, I18n.T("splash.update.downloadSkipped"));
                }
                break;
        }
    }

    void SetTask(int idx, CheckStatus? status = null, string? detail = null, string? runningText = null)
    {
        // Clones the array so the new SplashUi holds a separate Tasks instance; changing it in
        // place would also change the array that the last pushed state still shares.
        var a = (SplashTask[])_work.Tasks.Clone();
        var t = a[idx];
        // Null arguments keep the current value; pass string.Empty to clear a text.
        a[idx] = t with { Status = status ?? t.Status, Detail = detail ?? t.Detail, RunningText = runningText ?? t.RunningText };
        _work = _work with { Tasks = a };
        Push();
    }

    /// <summary>
    /// Publishes the whole current _work; any change to _work becomes visible only after a Push.
    /// </summary>
    void Push() => _setUi(_work);

    // ---- 装网卡：重装 TAP 虚拟网卡 → 4s 后重新检查 ----
    async Task InstallAdapterAsync()
    {
        // Set before SetTask so that its Push already carries the installing flag, which disables
        // both the reinstall and retry buttons.
        _work = _work with { InstallingAdapter = true };
        SetTask(3, CheckStatus.Running, string.Empty, I18n.T("splash.run.installing"));
        bool ok = false;
        try
        {
            // Progress reports drive row 3 directly: "error" and "done" settle its status, and
            // every other stage keeps it running.
            await TapAdapterService.InstallAsync(p =>
            {
                switch (p.Stage)
                {
                    case "error": SetTask(3, CheckStatus.Error, p.Detail, string.Empty); break;
                    // ok is set only by a "done" report; an install that ends without one counts
                    // as missing.
                    case "done": ok = true; SetTask(3, CheckStatus.Completed, p.Detail, string.Empty); break;
                    // An empty detail is passed as null so the last detail stays, and the message
                    // becomes the running text.
                    default: SetTask(3, CheckStatus.Running, p.Detail.Length > 0 ? p.Detail : null, p.Message); break;
                }
            });
        }
        catch (Exception ex)
        {
            SetTask(3, CheckStatus.Error, ex.Message, string.Empty);
        }
        // The result feeds the footer: "ok" hides the reinstall button, while "missing" shows it
        // again.
        _work = _work with { InstallingAdapter = false, AdapterState = ok ? "ok" : "missing" };
        _installBusy = false;
        Push();
        // Waits 4 s before re-checking, and skips the re-check if the page has already finished.
        await Task.Delay(4000);
        if (_finished) return;
        RestartCheck();
    }

    /// <summary>防止重复触发安装。</summary>
    void InstallAdapterTrigger()
    {
        // Blocks repeat clicks that arrive before the re-render disables the button.
        if (_installBusy) return;
        _installBusy = true;
        _ = InstallAdapterAsync();
    }

    async Task CountdownLoopAsync(int tick, Action<int> setCountdown, Action start)
    {
        // Shows 5, 4, 3, 2 and 1, each for one second, then starts, about 5 s in total.
        for (var n = 5; n >= 1; n--)
        {
            setCountdown(n);
            await Task.Delay(1000);
            // Stops silently once a newer loop or StartNow has changed _confirmTick.
            if (tick != _confirmTick) return;
        }
        start();
    }

    // ---- 顶栏（拖动区 + 右侧按钮：服务器设置 / 最小化 / 关闭）----

    Element BuildTitlebar(Action startWindowDrag, Action openApi)
    {
        // The empty stack is the drag area across the full 32 px bar, and the button row shares
        // the same cell, aligned to the right.
        return Grid([], [], [
            VStack(0)
                .Height(32)
                .Background(Col.Of("#FFFFFF"))
                .BorderBrush(Col.Of("#F1F5F9"))
                .BorderThickness(0, 0, 0, 1)
                .OnPointerPressed((_, e) => HandleTitlebarPress(e, startWindowDrag))
                .Grid(0, 0, 1, 1),
            HStack(0,
                    CaptionButton("\uE713", 14, "splash-open-api", null, openApi, width: 28, height: 28, cornerRadius: 6, fg: "#94A3B8", fgHover: "#075985", bgHover: "#F1F5F9"),
                    CaptionButton("\uE949", 10, "splash-minimize", I18n.T("titlebar.minimize"), MinimizeWindow, width: 46, height: 32, cornerRadius: 0, fg: "#475569", fgHover: "#475569", bgHover: "#E2E8F0"),
                    CaptionButton("\uE8BB", 10, "splash-close-button", I18n.T("titlebar.close"), () => App.Services.Window.RequestClose(),
                        width: 46, height: 32, cornerRadius: 0, fg: "#475569", fgHover: "#FFFFFF", bgHover: ThemeTokens.CloseHover))
                .HAlign(HorizontalAlignment.Right)
                .VAlign(VerticalAlignment.Center)
                .Grid(0, 0, 1, 1)
        ]);
    }

    void HandleTitlebarPress(PointerRoutedEventArgs? e, Action startWindowDrag)
    {
        if (e == null) return;
        // Only the left button counts; right and middle presses neither drag nor toggle the
        // window.
        var left = e.GetCurrentPoint(null).Properties.IsLeftButtonPressed;
        if (!left) return;
        var app = App.Services.Window.MainWindow?.AppWindow;
        if (app == null) return;
        var overlap = app.Presenter as OverlappedPresenter;
        var now = Environment.TickCount64;
        // A second press within 400 ms toggles between maximize and restore. Resetting
        // _lastPressAt to 0 means a third quick press starts a new pair instead of toggling again.
        if (now - _lastPressAt < 400)
        {
            _lastPressAt = 0;
            if (overlap != null)
            {
                if (overlap.State == OverlappedPresenterState.Maximized) overlap.Restore();
                else overlap.Maximize();
            }
            return;
        }
        _lastPressAt = now;
        // No dragging while maximized; a double press restores the window first.
        if (overlap != null && overlap.State == OverlappedPresenterState.Maximized) return;
        startWindowDrag();
    }

    void MinimizeWindow()
    {
        // Does nothing if there is no window or if its presenter is not an OverlappedPresenter.
        if (App.Services.Window.MainWindow?.AppWindow?.Presenter is OverlappedPresenter p) p.Minimize();
    }

    // 标题栏右侧按钮：字形图标 + 可选 ToolTip
    static Element CaptionButton(string glyph, double glyphSize, string automationName,
        string? tooltip, Action onClick, double width, double height, double cornerRadius,
        string fg, string fgHover, string bgHover)
    {
        // A borderless glyph button; the resources below replace the default brushes, giving a
        // transparent base with the given hover and pressed colors.
        var b = Button(Icon(FontIcon(glyph, null, glyphSize)), onClick)
            .Width(width).Height(height).Padding(0).CornerRadius(cornerRadius)
            .AutomationName(automationName)
            .Set(btn => btn.BorderThickness = new Thickness(0));   // 无边框
        // The tooltip is optional; the server-settings button passes null and is identified only
        // by its automation name.
        if (tooltip != null) b = b.ToolTip(tooltip);
        return b.Resources(r => r
            .Set("ButtonForeground", fg).Set("ButtonForegroundPointerOver", fgHover).Set("ButtonForegroundPressed", fgHover)
            .Set("ButtonBackground", Col.Of("#00FFFFFF")).Set("ButtonBackgroundPointerOver", bgHover).Set("ButtonBackgroundPressed", bgHover)
            .Set("ButtonBorderBrush", Col.Of("#00FFFFFF")).Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF")).Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));
    }

    // ---- 页头（图标 + Splash 标题 + Version/Build 小字；44×44 图标框）----

    /// <summary>
    /// 页头：图标 + 标题 + 版本与构建时间。
    /// </summary>
    static Element BuildHeader()
    {
        // A 44 by 44 icon box beside the page title and a line with the app version and the
        // executable's build time.
        return HStack(12,
                Border(ZalraDex.Components.VIcon.Glyph("\uE7F8", 20, ThemeTokens.Brand)
                        .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                    .Width(44).Height(44).CornerRadius(12).Background(Col.Of("#F0F9FF")).BorderBrush(Col.Of("#E0F2FE")).BorderThickness(1)
                    .VAlign(VerticalAlignment.Center),
                VStack(2,
                    TextBlock(I18n.T("splash.pageTitle")).SemiBold().FontSize(16).Foreground(Col.Tt("#0F172A")),
                    TextBlock($"Version {AppTheme.AppVersion} (Build {BuildTimeText()})").FontSize(11).Foreground(Col.Tt("#64748B"))
                ).VAlign(VerticalAlignment.Center)
            )
            .Padding(24, 16, 24, 16)
            .Background(Col.Of("#FFFFFF"))
            .BorderBrush(Col.Of("#E0F2FE"))
            .BorderThickness(0, 0, 0, 1);
    }

    static string BuildTimeText()
    {
        try
        {
            // Uses the running executable's last write time as the build time shown in the header.
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                var lastWrite = File.GetLastWriteTime(exePath);
                return lastWrite.ToString("yy/MM/dd HH:mm");
            }
        }
        catch { }
        // Falls back to the current time when the path is empty, the file is absent, or reading it
        // throws.
        return DateTime.Now.ToString("yy/MM/dd HH:mm");
    }

    // ---- 进度条（渐变填充 + 高光层）----

    static Element BuildProgress(SplashUi ui)
    {
        // The fill is red only for a finished run with failures; while running, and after a full
        // pass, the gradient is used.
        bool isRejected = ui.Phase == SplashPhase.Done && !ui.AllPassed;
        // Clamped so that the column weights below stay within 0 to 100.
        double p = Math.Clamp(ui.Progress, 0, 100);

        Element fillBrush = isRejected
            ? Border(VStack(0)).Background(Col.Of("#EF4444"))
            : Border(VStack(0)).Background(new LinearGradientBrush { MappingMode = Microsoft.UI.Xaml.Media.BrushMappingMode.RelativeToBoundingBox, StartPoint = new(0, 0.5), EndPoint = new(1, 0.5), GradientStops = { new GradientStop { Color = FromHex(Col.Of("#075985")), Offset = 0 }, new GradientStop { Color = FromHex(Col.Of("#38BDF8")), Offset = 1 } } });

        // The semi-transparent white layer stacked over the fill supplies the highlight.
        var fillLayer = Grid([], [], [
            fillBrush.Grid(0, 0, 1, 1),
            Border(VStack(0)).Background(Col.Of("#4DFFFFFF")).Grid(0, 0, 1, 1)]);

        // Two star columns split the width by p and 100 - p, so p 50 gives 50* and 50*. The 0.0001
        // floor keeps either column from getting a zero weight at 0 or 100.
        return Grid([GridSize.Star(Math.Max(p, 0.0001)), GridSize.Star(Math.Max(100 - p, 0.0001))], [], [
                fillLayer.Grid(0, 0, 1, 1),
                VStack(0).Grid(0, 1, 1, 1)])
            .Height(4)
            .Background(Col.Of("#F1F5F9"));
    }

    static Color FromHex(string hex)
    {
        // Accepts 6 or 8 hex digits, with or without '#'. With 8 digits the first pair is dropped
        // as alpha, so "80F0F9FF" becomes "F0F9FF", and the result is always opaque.
        var c = hex.TrimStart('#');
        if (c.Length == 8) c = c[2..];
        return Color.FromArgb(255, Convert.ToByte(c[..2], 16), Convert.ToByte(c.Substring(2, 2), 16), Convert.ToByte(c.Substring(4, 2), 16));
    }

    // ---- 任务列表 + 详情面板 ----

    Element BuildTaskArea(SplashUi ui, string? expandedKey, string? copied, Action<string?> setExpandedKey, Action<string?> setCopied)
    {
        // In Pending only the wait hint is shown; every other phase lists all tasks in a scroll
        // view.
        Element list = ui.Phase == SplashPhase.Pending
            ? WaitPill().Grid(0, 0, 1, 1)
            : VScroll.Viewer(VStack(4, ui.Tasks.Select(TaskRow).ToArray()).Padding(16)).Grid(0, 0, 1, 1);

        var detail = BuildDetailPanel(ui, expandedKey, copied, setExpandedKey, setCopied);
        Element detailPanel = detail is not null
            ? detail.Grid(1, 0, 1, 1)
            : VStack(0).Grid(1, 0, 1, 1);

        // Row 0 takes the remaining height for the list, and row 1 sizes to the detail panel or to
        // an empty stack.
        return Grid([GridSize.Star(1)], [GridSize.Star(1), GridSize.Auto], [list, detailPanel])
            .Background(Col.Of("#80F8FAFC"));
    }

    static Element WaitPill() =>
        Border(
            HStack(8,
                ZalraDex.Components.VIcon.Glyph("\uE823", 12, "#64748B"),
                TextBlock(I18n.T("splash.waitConfirm")).FontSize(12).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center)
            ).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
        )
        .Background(Col.Of("#FFFFFF"))
        .CornerRadius(16)
        .BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1)
        .Padding(14, 6, 14, 6)
        .HAlign(HorizontalAlignment.Center)
        .VAlign(VerticalAlignment.Center);

    static Element TaskRow(SplashTask task)
    {
        // One icon per status; an unknown value gets an empty placeholder.
        Element icon = task.Status switch
        {
            CheckStatus.Pending => VStack(0).Width(14).Height(14).CornerRadius(7).BorderBrush(Col.Of("#CBD5E1")).BorderThickness(2),
            CheckStatus.Running => ZalraDex.Components.VIcon.Spinner(18, ThemeTokens.Brand),
            CheckStatus.Completed => ZalraDex.Components.VIcon.Glyph("\uE73E", 18, "#10B981"),
            CheckStatus.Error => ZalraDex.Components.VIcon.Glyph("\uE711", 18, "#EF4444"),
            _ => VStack(0)
        };
        var iconBorder = Border(icon).Width(20).Height(20).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);

        // Pending labels are dimmed and errors are red; other statuses use the normal text color.
        var label = TextBlock(task.Label).FontSize(12).FontWeight(FontWeights.Medium)
            .Foreground(task.Status == CheckStatus.Pending ? "#94A3B8" : task.Status == CheckStatus.Error ? "#E11D48" : "#334155")
            .VAlign(VerticalAlignment.Center);

        // The pulsing running hint shares the cell, aligned to the right, and falls back to the
        // generic checking text when RunningText is empty.
        var content = Grid([], [], [
            HStack(12, iconBorder, label).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
            When(task.Status == CheckStatus.Running,
                    () => Component<PulseArea, PulseAreaProps>(new PulseAreaProps(
                        TextBlock(task.RunningText.Length > 0 ? task.RunningText : I18n.T("splash.run.checking")).FontSize(11).Foreground(Col.Tt("#075985")).VAlign(VerticalAlignment.Center),
                        0.5, 2000)))
                .HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1)
        ]).Padding(12, 12, 12, 12).CornerRadius(12);

        // The tint marks the row that is currently running.
        return task.Status == CheckStatus.Running
            ? content.Background(Col.Of("#80F0F9FF"))
            : content;
    }

    Element? BuildDetailPanel(SplashUi ui, string? expandedKey, string? copied, Action<string?> setExpandedKey, Action<string?> setCopied)
    {
        // If any task failed, the first one is shown. Otherwise the panel shows adapter install
        // progress while that row is running, and in every other case it returns null.
        var failed = ui.Tasks.FirstOrDefault(t => t.Status == CheckStatus.Error);
        // Requires a task keyed "virtualadapter"; First throws if the list has none.
        var adapter = ui.Tasks.First(t => t.Key == "virtualadapter");
        string key, heading, icon, text, surface, bg;
        string body;
        // The key "error" or "adapter" is what expandedKey and copied compare against, so the
        // expand and copied states belong to a panel kind, not to a particular task.
        if (failed is not null) { key = "error"; heading = I18n.T("splash.detail.title"); icon = "\uE7BA"; text = "#BE123C"; surface = "#FECDD3"; bg = "#FFF1F2"; body = failed.Detail; }
        else if (adapter.Status == CheckStatus.Running) { key = "adapter"; heading = I18n.T("splash.detail.adapterProgress"); icon = "\uE946"; text = "#0369A1"; surface = "#BAE6FD"; bg = "#F0F9FF"; body = adapter.Detail.Length > 0 ? adapter.Detail : adapter.RunningText; }
        else return null;

        bool expanded = expandedKey == key;
        // Bodies longer than 120 characters get an expand link; shorter ones fit the collapsed
        // height.
        bool overflow = body.Length > 120;   // 估算：展开控件只对较长内容出现

        // 详情操作链接
        Element section(string label, Action onClick) =>
            HyperlinkButton(new Command { Label = label, Execute = onClick }).FontSize(10).Foreground(text);

        Element headerBtns = HStack(10,
                When(overflow, () => section(expanded ? I18n.T("splash.detail.collapse") : I18n.T("splash.detail.expand"),
                    () => setExpandedKey(expanded ? null : key))),
                section(copied == key ? I18n.T("splash.detail.copied") : I18n.T("splash.detail.copy"), () =>
                {
                    CopyToClipboard(body);
                    setCopied(key);
                    // Each copy takes a new counter value, and after 2 s only the latest copy
                    // clears the copied label, so an older timer cannot reset a newer one.
                    var t = ++_copyTick;
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        if (t == _copyTick) setCopied(null);
                    });
                })
            )
            .HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Center)
            .Grid(0, 0, 1, 1);

        var scrollViewer = VScroll.Viewer(
                TextBlock(body).FontFamily("Consolas").FontSize(10).Foreground(text).TextWrapping(TextWrapping.Wrap)
            )
            .MaxHeight(expanded ? 320 : 96);

        var header = HStack(6, ZalraDex.Components.VIcon.Glyph(icon, 13, text),
            TextBlock(heading).FontSize(11).SemiBold().Foreground(text).VAlign(VerticalAlignment.Center))
            .VAlign(VerticalAlignment.Center);

        return Border(
            VStack(6, Grid([], [], [header.Grid(0, 0, 1, 1), headerBtns]), scrollViewer)
                .Padding(10, 8, 10, 8)
        )
        .CornerRadius(8)
        .BorderBrush(surface)
        .BorderThickness(1)
        .Background(bg)
        .Margin(12, 0, 12, 8);
    }

    static void CopyToClipboard(string? text)
    {
        // Null or empty text copies nothing and shows no toast.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dp.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
            // Clipboard failures are logged rather than thrown, so a failed copy does not
            // propagate into the click handler.
            App.Services.Toasts.Copied("已复制");
        }
        catch (Exception ex) { App.Services.Log.Error(ex, "复制到剪贴板失败"); }
    }

    // ---- 页脚（左：状态提示 / 右：按钮组）----

    Element BuildFooter(SplashUi ui, Action retry)
    {
        bool finished = ui.Phase == SplashPhase.Done;

        Element running = HStack(6,
            ZalraDex.Components.VIcon.Spinner(13, ThemeTokens.Brand),
            TextBlock(ui.EdgeUpdating ? I18n.T("splash.footer.updatingEngine", (int)ui.Progress) : I18n.T("splash.footer.checking", (int)ui.Progress)).FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center)
        );
        Element done = ui.Phase == SplashPhase.Done
            ? (ui.AllPassed ? HStack(6,
                ZalraDex.Components.VIcon.Glyph("\uE73E", 13, "#10B981"),
                TextBlock(I18n.T("splash.footer.starting")).FontSize(11).Foreground(Col.Tt("#059669")).VAlign(VerticalAlignment.Center)
            ) : TextBlock(I18n.T("splash.footer.failed")).FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center))
            : TextBlock(I18n.T("splash.footer.ready")).FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center);

        // Running shows the spinner with the percent; Pending and Done show the ready, starting or
        // failed text built above.
        var statusContent = ui.Phase == SplashPhase.Running ? running : done;

        var btns = new List<Element?>();
        // Reinstall appears only after a finished run reports "missing"; during the install it
        // shows the installing label, has no action and is disabled.
        if (finished && ui.AdapterState == "missing")   // 装网卡按钮（红色实心）
        {
            bool installing = ui.InstallingAdapter;
            btns.Add(SolidButton(I18n.T(installing ? "splash.adapter.installing" : "splash.adapter.reinstall"), installing ? null : InstallAdapterTrigger, bg: "#DC2626", bgHover: "#B91C1C", bgPressed: "#991B1B", automationName: "splash-adapter-reinstall",
                enabled: !installing, fg: "#FFFFFF", fgHover: "#FFFFFF"));
        }
        if (finished && ui.AdapterState == "disabled")  // 网卡被禁用：打开网络连接手动启用
        {
            btns.Add(SolidButton(I18n.T("splash.adapter.openNetwork"), OpenNetworkConnections, bg: "#F59E0B", bgHover: "#D97706", bgPressed: "#B45309",
                automationName: "splash-adapter-open-network", enabled: true, fg: "#FFFFFF", fgHover: "#FFFFFF"));
        }
        // The retry button is disabled while running or installing and enabled in Pending. After a
        // finished run it is enabled only if something failed, because a full pass proceeds on its
        // own.
        bool canRetry = true;
        string retryLabel;
        if (ui.Phase == SplashPhase.Running)
        {
            retryLabel = I18n.T(ui.EdgeUpdating ? "splash.btn.updating" : "splash.btn.checking");
            canRetry = false;
        }
        else if (ui.Phase == SplashPhase.Pending)
        {
            retryLabel = I18n.T("splash.btn.start");
        }
        else
        {
            retryLabel = I18n.T("splash.btn.recheck");
            canRetry = !ui.AllPassed;
        }
        if (ui.InstallingAdapter) canRetry = false;   // 安装阶段禁止重新检查
        btns.Add(SolidButton(retryLabel, retry, bg: "#FFFFFF", bgHover: "#F8FAFC", bgPressed: "#F1F5F9",
            automationName: "splash-retry", enabled: canRetry, fg: "#334155", fgHover: "#0F172A", border: "#E2E8F0"));

        return Grid([], [], [
                statusContent.HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                HStack(8, btns.Cast<Element>().Where(b => b != null).ToArray()).HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1)
            ])
            .Padding(16)
            .Background(Col.Of("#F8FAFC"))
            .BorderBrush(Col.Of("#E2E8F0"))
            .BorderThickness(0, 1, 0, 0);
    }

    static Element SolidButton(string label, Action? onClick, string bg, string bgHover, string bgPressed, string automationName, bool enabled,
        string fg = "#FFFFFF", string fgHover = "#FFFFFF", string? border = null)
    {
        // A null action becomes a no-op, so Button always receives a handler.
        var b = Button(label, onClick ?? (() => { }))
            .Height(36)
            .Padding(16, 0, 16, 0)
            .CornerRadius(8)
            .FontSize(12)
            .AutomationName(automationName);
        // A disabled button is both non-interactive and dimmed to 0.6 opacity.
        if (!enabled) b = b.IsEnabled(false).Opacity(0.6);
        // Without a border color, all three border states are transparent.
        return b.Resources(r => r
            .Set("ButtonBackground", bg)
            .Set("ButtonBackgroundPointerOver", bgHover)
            .Set("ButtonBackgroundPressed", bgPressed)
            .Set("ButtonForeground", fg)
            .Set("ButtonForegroundPointerOver", fgHover)
            .Set("ButtonForegroundPressed", fgHover)
            .Set("ButtonBorderBrush", border ?? "#00FFFFFF")
            .Set("ButtonBorderBrushPointerOver", border ?? "#00FFFFFF")
            .Set("ButtonBorderBrushPressed", border ?? "#00FFFFFF"));
    }

    // 网卡被禁用：打开网络连接让用户手动处理
    static void OpenNetworkConnections()
    {
        // Shell-executes ncpa.cpl, the Windows network connections panel; failures are only
        // logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ncpa.cpl") { UseShellExecute = true }); }
        catch (Exception ex) { App.Services.Log.Error(ex, "[splash] 打开网络连接设置失败"); }
    }

    // ---- Edge 倒计时确认卡片 ----

    static Element BuildEdgeConfirmDialog(int countdown, bool cloudUpdate, Action<bool> toggleCloud, Action start)
    {
        // The header row holds an icon box, the title and description, and a round badge showing
        // the seconds left.
        var header = HStack(12,
            Border(ZalraDex.Components.VIcon.Glyph("\uE753", 18, ThemeTokens.Brand)
                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                .Width(44).Height(44).CornerRadius(12).Background(ThemeTokens.Sky50).BorderBrush(Col.Of("#BAE6FD")).BorderThickness(1)
                .VAlign(VerticalAlignment.Top),
            VStack(2,
                TextBlock(I18n.T("splash.edge.title")).SemiBold().FontSize(13).Foreground(Col.Tt("#0F172A")),
                TextBlock(I18n.T("splash.edge.desc")).FontSize(11).Foreground(Col.Tt("#64748B")).TextWrapping(TextWrapping.Wrap)
            ).HAlign(HorizontalAlignment.Stretch).VAlign(VerticalAlignment.Center),
            Border(TextBlock(countdown.ToString()).FontSize(15).SemiBold().Foreground(ThemeTokens.Brand)
                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                .Width(48).Height(48).CornerRadius(24).Background(ThemeTokens.Sky50).BorderBrush(Col.Of("#BAE6FD")).BorderThickness(1)
                .VAlign(VerticalAlignment.Top)
        ).HAlign(HorizontalAlignment.Stretch);

        // The switch calls toggleCloud, which updates both the switch state and the saved setting,
        // and the caption under it follows the current value.
        var border = Grid([], [], [
            VStack(4,
                TextBlock(I18n.T("splash.edge.cloudToggle")).SemiBold().FontSize(12).Foreground(Col.Tt("#1E293B")),
                TextBlock(I18n.T(cloudUpdate ? "splash.edge.cloudOn" : "splash.edge.cloudOff")).FontSize(10).Foreground(Col.Tt("#64748B")).TextWrapping(TextWrapping.Wrap)
            )
            .HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center)
            .Grid(0, 0, 1, 1),
            VSwitch.Element(new VSwitchOptions(cloudUpdate, toggleCloud, "edge-cloud-update-switch")).HAlign(HorizontalAlignment.Right).Grid(0, 0, 1, 1)
        ])
        .Background(Col.Of("#F8FAFC"))
        .CornerRadius(10)
        .BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1)
        .Padding(14, 10, 14, 10)
        .Margin(0, 14, 0, 0);

        var countdownLabel = TextBlock(I18n.T("splash.edge.autoHint", countdown)).FontSize(11).Foreground(Col.Tt("#64748B"))
            .VAlign(VerticalAlignment.Center).HAlign(HorizontalAlignment.Left);
        // This button calls StartNow, which also cancels the countdown loop.
        var startBtn = VButton.Primary(I18n.T("splash.edge.startNow"), start, new VButtonOptions(AutomationName: "edge-confirm-start"));
        var footer = Grid([], [], [
            countdownLabel.Grid(0, 0, 1, 1),
            startBtn.HAlign(HorizontalAlignment.Right).Grid(0, 0, 1, 1)
        ]).Margin(0, 14, 0, 0);

        var content = VStack(0, header, border, footer)
            .Padding(20);

        var card = Border(content)
            .Width(560)
            .Background(Col.Of("#FFFFFF"))
            .CornerRadius(16)
            .BorderBrush(Col.Of("#E2E8F0"))
            .BorderThickness(1);

        // Shown as a masked overlay that spans all rows of the page grid.
        return VDialog.Overlay(card.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center).AutomationName("edge-confirm-dialog"), null, "edge-confirm-mask");
    }

}
