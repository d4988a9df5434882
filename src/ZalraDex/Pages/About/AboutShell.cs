/*
 * Renders the About page: the app's identity (logo, version, build time, executable MD5), a client
 * self-update flow read from the shared Updates store, and a separate Edge runtime update flow
 * held in local component state. Render declares the Edge state hooks, then builds the tree inside
 * a memoized builder whose dependency list carries those states, and each section picks one branch
 * from a fixed order of states. DoCheckEdge and DoUpdateEdge are button handlers that drive the
 * same setters: a check that finds a version shows the update button, and a finished update
 * switches to the ready view and schedules a relaunch. Static helpers format sizes, hash files,
 * and build the repeated Edge rows. The content is returned inline when embedded, or wrapped in a
 * full window with a close button that uses the static Host.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using ZalraDex.Theming;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Services;
using ZalraDex.Services.Api;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.About;

/// <summary>
/// 关于 shell 组件。
/// </summary>
internal sealed class AboutShell : Component<AboutShellProps>
{
    /// <summary>
    /// Static, so the Edge version is read from disk only once per process; later instances of the
    /// page start from that first value rather than a fresh read, and only setLocalVersion after an
    /// update shows a newer one.
    /// </summary>
    private static string? _initialEdgeVersion;

    /// <summary>
    /// Style flags passed to the Win32 MessageBox when asking to confirm an Edge update.
    /// </summary>
    private const uint ConfirmUpdateMessageBoxOptions = 36;
    /// <summary>
    /// Return value of MessageBox that DoUpdateEdge treats as consent; any other result cancels the
    /// update.
    /// </summary>
    private const int MessageBoxResultYes = 6;

    /// <summary>
    /// Win32 MessageBox from user32; DoUpdateEdge calls it with a zero owner handle, and the call
    /// blocks until the user answers.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    /// <summary>供关闭按钮关闭窗口用。</summary>
    internal static ReactorHost? Host { get; set; }

    /// <summary>
    /// Builds the page from the Updates store and the Edge state below, and defines the Edge
    /// handlers as local functions so they capture those same state values and setters.
    /// </summary>
    public override Element Render()
    {
        // The ??= runs GetLocalVersion only while the static is still null, so the first render in
        // the process sets the cache. A null result means no Edge install was found and selects
        // the "missing" branch.
        var (edgeVersion, setLocalVersion) = UseState(_initialEdgeVersion ??= EdgeUpdateApi.GetLocalVersion());
        var (isCheckingEdge, setIsCheckingEdge) = UseState(false);
        var (isUpdatingEdge, setIsUpdatingEdge) = UseState(false);
        var (edgeReady, setEdgeReady) = UseState(false);
        var (hasCheckedEdge, setHasCheckedEdge) = UseState(false);
        // Latest remote Edge version found by DoCheckEdge; non-null selects the update-available
        // branch and is the argument DoUpdateEdge installs.
        var (available, setAvailable) = UseState<EdgeRemoteVersion?>(null);
        var (edgeError, setEdgeError) = UseState<string?>(null);
        var (stepText, setStepText) = UseState("");
        var (dlPct, setDlPct) = UseState(0.0);
        var (dlBytes, setDlBytes) = UseState(0L);
        // -1 means the download size is not known yet; the progress text then shows only a
        // percentage.
        var (dlTotal, setDlTotal) = UseState(-1L);

        // Captured on the UI thread during render so that progress callbacks and the delayed
        // relaunch can post their work back onto it.
        var dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

        // The dependency array passed after the builder lists the local states and the update and
        // theme version counters that this builder reads.
        return Memo(ctx =>
        {
            ctx.UseI18n();
            var updates = App.Services.Updates;
            // Snapshot of the update store's state; the flags on s pick which client-update row is
            // shown.
            var s = ctx.UseStore(updates);

            // ── 客户端 ──
            Element TopRows;
            // Client rows use a fixed priority: checking, then downloading, then ready to
            // relaunch, then an available update, and otherwise the check button or the up-to-date
            // badge.
            if (s.IsChecking)
            {
                TopRows = HStack(8,
                    ZalraDex.Components.VIcon.Spinner(14, "#0369A1"),
                    TextBlock(I18n.T("about.checking")).FontSize(12).Foreground(Col.Tt("#6B7280"))
                ).HAlign(HorizontalAlignment.Center);
            }
            else if (s.IsUpdating)
            {
                // Clamped to 1..99 so neither star column of the bar gets zero weight; progress 0
                // draws as 1/99 and 100 as 99/1.
                var pct = Math.Clamp(s.DownloadProgress, 1d, 99d);
                TopRows = VStack(4,
                    HStack(8,
                        ZalraDex.Components.VIcon.Spinner(14, "#0369A1"),
                        TextBlock("正在下载客户端...").FontSize(14).Foreground(Col.Tt("#0369A1"))
                    ).Margin(0, 0, 0, 4).HAlign(HorizontalAlignment.Center),
                    Border(
                        Grid(
                            new[] { GridSize.Star(pct), GridSize.Star(100 - pct) },
                            new[] { GridSize.Star(1) },
                            Border(Empty()).Background(Col.Of("#0369A1")).CornerRadius(3),
                            Border(Empty())
                        )
                    ).Height(6).CornerRadius(3).Background(Col.Of("#E5E7EB")),
                    Grid(new[] { GridSize.Star(1), GridSize.Star(1) }, Array.Empty<GridSize>(),
                        TextBlock("下载中...").FontSize(10).Foreground(Col.Tt("#9CA3AF")).Grid(0, 0, 1, 1),
                        TextBlock(s.TotalBytes <= 0 ? $"{(int)s.DownloadProgress}%" : $"{(int)s.DownloadProgress}% ({FormatSize(s.DownloadedBytes)} / {FormatSize(s.TotalBytes)})")
                            .FontSize(10).Foreground(Col.Tt("#9CA3AF")).HAlign(HorizontalAlignment.Right).Grid(0, 1, 1, 1)
                    ).Margin(0, 4, 0, 0)
                );
            }
            else if (updates.IsReadyToRelaunch)
            {
                // Pulsing restart button; clicking it calls InstallReadyUpdate on the store.
                TopRows = Component<PulseArea, PulseAreaProps>(
                    new PulseAreaProps(
                        VButton.Primary(I18n.T("about.readyButton"), () => updates.InstallReadyUpdate(), new VButtonOptions(
                            "\uE72C", null, 30, 190, 6, 14, false, "#16A34A", "#15803D", "#166534", null, null, false, 1d,
                            "about-restart-now", true)).HAlign(HorizontalAlignment.Center), 0.5, 2000));
            }
            else if (updates.ShowUpdateButton)
            {
                // Removes every '#' from the release notes before they are shown; if nothing is
                // left, the notes box is hidden.
                var notes = s.Notes.Replace("#", "");
                TopRows = VStack(8,
                    TextBlock($"{I18n.T("about.available")} {updates.CurrentVersion} → {s.Version}").FontSize(14).SemiBold().Foreground(Col.Tt("#0369A1")).HAlign(HorizontalAlignment.Center),
                    When(notes.Length > 0, () => Border(
                        ScrollView(TextBlock(notes).FontSize(11).Foreground(Col.Tt("#475569")).TextWrapping(TextWrapping.Wrap).TextAlignment(TextAlignment.Center)
                        ).Padding(8, 6, 8, 6)
                    ).MaxHeight(80).CornerRadius(6)
                    .Background(Col.Of("#F8FAFC")).BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1).Width(190).HAlign(HorizontalAlignment.Center)),
                    VButton.Primary(I18n.T("about.updateNow"), () => updates.StartUpdateAsync(), new VButtonOptions(
                        Icon: "\uE896", FontSize: 14, Width: 190, Height: 30, CornerRadius: 6,
                        AutomationName: "about-update-now"))
                    .HAlign(HorizontalAlignment.Center)
                );
            }
            else
            {
                // Shows the store's error text if there is any, plus the check button when no
                // check has run yet or the last one failed; otherwise a disabled, faded up-to-date
                // button.
                TopRows = VStack(8,
                    When(s.Error.Length > 0, () => TextBlock(s.Error).FontSize(12).Foreground(Col.Tt("#EF4444")).TextWrapping(TextWrapping.Wrap).HAlign(HorizontalAlignment.Center)),
                    !s.Checked || s.Error.Length != 0
                        ? VButton.Primary(I18n.T("about.checkAppUpdate"), () => updates.CheckAsync(false), new VButtonOptions(
                            Icon: "\uE721", FontSize: 14, Width: 190, Height: 30, CornerRadius: 6,
                            AutomationName: "about-check-update")).HAlign(HorizontalAlignment.Center)
                        : Button(HStack(8,
                            ZalraDex.Components.VIcon.ButtonIcon("\uE73E", 14),
                            TextBlock(I18n.T("about.upToDate")).FontSize(14)
                        ), null).Width(190).Height(30).CornerRadius(6)
                            .Resources(r => r
                                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                                .Set("ButtonBackgroundPointerOver", Col.Of("#00FFFFFF"))
                                .Set("ButtonBackgroundPressed", Col.Of("#00FFFFFF"))
                                .Set("ButtonForeground", Col.Tt("#16A34A"))
                                .Set("ButtonForegroundPointerOver", Col.Tt("#16A34A"))
                                .Set("ButtonForegroundPressed", Col.Tt("#16A34A"))
                                .Set("ButtonBorderBrush", Col.Of("#16A34A"))
                                .Set("ButtonBorderBrushPointerOver", Col.Of("#16A34A"))
                                .Set("ButtonBorderBrushPressed", Col.Of("#16A34A")))
                            .Opacity(0.6).IsEnabled(false).HAlign(HorizontalAlignment.Center)
                );
            }

            // ── Edge ──
            var edgePath = ZalraDex.Services.Edge.EdgeProcessManager.EdgeExePath;

            // Edge rows use a fixed priority: checking, updating, ready, update available, Edge
            // missing (null version), and otherwise the version card with a check button or the
            // up-to-date badge.
            Element EdgeSection;
            if (isCheckingEdge)
                EdgeSection = VStack(4,
                    HStack(8,
                        ZalraDex.Components.VIcon.Spinner(14, "#0369A1"),
                        TextBlock(I18n.T("about.edgeChecking")).FontSize(14).Foreground(Col.Tt("#0369A1"))
                    ).HAlign(HorizontalAlignment.Center)
                );
            else if (isUpdatingEdge)
            {
                // Same 1..99 clamp as the client bar, done on the truncated integer percentage.
                var pct = Math.Clamp((int)dlPct, 1, 99);
                EdgeSection = VStack(4,
                    HStack(8,
                        ZalraDex.Components.VIcon.Spinner(14, "#0369A1"),
                        TextBlock(I18n.T("about.edgeUpdating")).FontSize(14).Foreground(Col.Tt("#0369A1"))
                    ).Margin(0, 0, 0, 4).HAlign(HorizontalAlignment.Center),
                    When(stepText.Length > 0, () => TextBlock(stepText).FontSize(11).Foreground(Col.Tt("#6B7280")).HAlign(HorizontalAlignment.Center)),
                    Border(
                        Grid(
                            new[] { GridSize.Star(pct), GridSize.Star(100 - pct) },
                            new[] { GridSize.Star(1) },
                            Border(Empty()).Background(Col.Of("#0369A1")).CornerRadius(3),
                            Border(Empty())
                        )
                    ).Height(6).CornerRadius(3).Background(Col.Of("#E5E7EB")),
                    Grid(new[] { GridSize.Star(1), GridSize.Star(1) }, Array.Empty<GridSize>(),
                        TextBlock("下载中...").FontSize(10).Foreground(Col.Tt("#9CA3AF")).Grid(0, 0, 1, 1),
                        TextBlock(dlTotal <= 0 ? $"{(int)dlPct}%" : $"{(int)dlPct}% ({FormatSize(dlBytes)} / {FormatSize(dlTotal)})")
                            .FontSize(10).Foreground(Col.Tt("#9CA3AF")).HAlign(HorizontalAlignment.Right).Grid(0, 1, 1, 1)
                    ).Margin(0, 4, 0, 0)
                );
            }
            else if (edgeReady)
                EdgeSection = VStack(4,
                    Border(
                        HStack(8,
                            ZalraDex.Components.VIcon.Spinner(14, "#0EA5E9"),
                            TextBlock(I18n.T("about.edgeReady")).FontSize(12).Foreground(Col.Tt("#0369A1")).TextWrapping(TextWrapping.Wrap)
                        )
                    ).CornerRadius(8).Background(Col.Of("#F0F9FF")).BorderBrush(Col.Of("#BAE6FD")).BorderThickness(1).Padding(12, 8, 12, 8),
                    EdgeKv(edgePath, edgeVersion ?? "")
                );
            else if (available != null)
                EdgeSection = VStack(6,
                    TextBlock(string.Format(I18n.T("about.edgeAvailable"), available.Version)).FontSize(14).SemiBold().Foreground(Col.Tt("#0369A1")).HAlign(HorizontalAlignment.Center),
                    EdgeErrorCard(I18n.T("about.edgeUpdateFailed"), edgeError),
                    EdgeKv(edgePath, edgeVersion ?? ""),
                    VButton.Primary(I18n.T("about.edgeUpdateButton"), () => DoUpdateEdge(), new VButtonOptions(
                        Icon: "\uE896", FontSize: 14, Width: 190, Height: 30, CornerRadius: 6,
                        AutomationName: "about-edge-update")).HAlign(HorizontalAlignment.Center)
                );
            else if (edgeVersion == null)
                EdgeSection = TextBlock(I18n.T("about.edgeMissing")).FontSize(12).Foreground(Col.Tt("#9CA3AF")).HAlign(HorizontalAlignment.Center);
            else
                EdgeSection = VStack(6,
                    EdgeKv(edgePath, edgeVersion),
                    EdgeErrorCard(I18n.T("about.edgeOpFailed"), edgeError),
                    !hasCheckedEdge || edgeError != null
                        ? VButton.Primary(I18n.T("about.edgeCheckButton"), () => DoCheckEdge(), new VButtonOptions(
                            Icon: "\uE72C", FontSize: 14, Width: 190, Height: 30, CornerRadius: 6,
                            AutomationName: "about-edge-check")).HAlign(HorizontalAlignment.Center)
                        : Button(HStack(8,
                            ZalraDex.Components.VIcon.ButtonIcon("\uE73E", 14),
                            TextBlock(I18n.T("about.edgeUpToDate")).FontSize(14)
                        ), null).Width(190).Height(30).CornerRadius(6)
                            .Resources(r => r
                                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                                .Set("ButtonBackgroundPointerOver", Col.Of("#00FFFFFF"))
                                .Set("ButtonBackgroundPressed", Col.Of("#00FFFFFF"))
                                .Set("ButtonForeground", Col.Tt("#16A34A"))
                                .Set("ButtonForegroundPointerOver", Col.Tt("#16A34A"))
                                .Set("ButtonForegroundPressed", Col.Tt("#16A34A"))
                                .Set("ButtonBorderBrush", Col.Of("#16A34A"))
                                .Set("ButtonBorderBrushPointerOver", Col.Of("#16A34A"))
                                .Set("ButtonBorderBrushPressed", Col.Of("#16A34A")))
                            .Opacity(0.6).IsEnabled(false).HAlign(HorizontalAlignment.Center)
                );

            // ── 关闭按钮 ──
            string exePath = Environment.ProcessPath ?? "";
            // Closes the window hosting the page through the static Host; if there is no host this
            // does nothing, and exceptions from Close are only logged as warnings.
            var closeButton = Button(
                Icon(FontIcon("\uE8BB", null, 10)),
                () => { try { AboutShell.Host?.OwningWindow?.Close(); } catch (Exception ex) { App.Services.Log.Warn("[about] 关闭窗口失败：" + ex.Message); } })
                .ToolTip(I18n.T("titlebar.close"))
                .AutomationName("about-close-button")
                .Width(46).Height(32).Padding(0).CornerRadius(0)
                .Set(b => b.BorderThickness = new Microsoft.UI.Xaml.Thickness(0))
                .Resources(r => r
                    // Close: red bg on hover + white icon
                    .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                    .Set("ButtonBackgroundPointerOver", ThemeTokens.CloseHover)
                    .Set("ButtonBackgroundPressed", ThemeTokens.ClosePressed)
                    .Set("ButtonForeground", Col.Tt("#475569"))
                    .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                    .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                    .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));

            // ── 内容 ──
            var content = VStack(6,
                    // LOGO
                    Border(Image(AssetUri("BigLogo.png")).Width(70).Height(70)).Width(128).Height(128).CornerRadius(64)
                        .Margin(0, 8, 0, 0).HAlign(HorizontalAlignment.Center),
                    TextBlock("NETLINK.EXAMPLE").FontSize(24).Bold().Foreground(Col.Tt("#075985")).Margin(0, 10, 0, 0).HAlign(HorizontalAlignment.Center),
                    HStack(4,
                        TextBlock(string.Format(I18n.T("about.version"), updates.CurrentVersion)).FontSize(18).Foreground(Col.Tt("#075985")),
                        Border(TextBlock("Beta").FontSize(10).Foreground(Col.Tt("#0369A1")))
                            .Background(Col.Of("#E0F2FE")).CornerRadius(4).Padding(4, 2, 4, 2)
                    ).Margin(0, 26, 0, 0).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center),
                    TextBlock(string.Format(I18n.T("about.builtAt"), File.GetLastWriteTime(exePath).ToString("yyyy/MM/dd HH:mm")))
                        .FontSize(12).Foreground(Col.Tt("#9CA3AF")).Margin(0, -2, 0, 0).HAlign(HorizontalAlignment.Center),
                    When(exePath.Length > 0, () => Md5Row(exePath)),
                    TopRows,
                    Border(Empty()).Height(1).Background(Col.Of("#80D1D5DB")).Margin(0, 18, 0, 18),
                    EdgeSection,
                    TextBlock("VLAN客户端使用户可以连接到与其账户关联的远程网络，可自行注册获取账号。").FontSize(12).Foreground(Col.Tt("#9CA3AF")).TextWrapping(TextWrapping.Wrap).TextAlignment(TextAlignment.Center).Margin(8, 34, 8, 18),
                    TextBlock(string.Format(I18n.T("about.copyright"), DateTime.Now.Year)).FontSize(12).Foreground(Col.Tt("#9CA3AF")).HAlign(HorizontalAlignment.Center),
                    TextBlock(I18n.T("about.rights")).FontSize(12).Foreground(Col.Tt("#9CA3AF")).Margin(0, -2, 0, 24).HAlign(HorizontalAlignment.Center)
                ).Padding(Props.Embedded ? 24 : 12, 12, Props.Embedded ? 24 : 12, Props.Embedded ? 24 : 48);

            // Embedded mode returns the bare content capped at 560 wide, with no close button,
            // backdrop or scroll wrapper; its padding is 24 on every side instead of 12 on the
            // sides and 48 at the bottom.
            if (Props.Embedded)
            {
                return content.MaxWidth(560).HAlign(HorizontalAlignment.Center)
                    .RequestedTheme(ZalraDex.Theming.ThemeService.ElementTheme);
            }

            // Standalone mode puts the scrolling content and the close button in the same single
            // grid cell, so the button floats over the top-right corner.
            return Grid(Array.Empty<GridSize>(), Array.Empty<GridSize>(),
                Border(ScrollView(content)).Background(Col.Of("#E6F3F3F3")).Grid(0, 0, 1, 1),
                closeButton.HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Top).Grid(0, 0, 1, 1)
            ).Backdrop(BackdropKind.Mica).RequestedTheme(ZalraDex.Theming.ThemeService.ElementTheme);
        }, new object?[] { App.Services.Updates.Version, isCheckingEdge, isUpdatingEdge, edgeReady, hasCheckedEdge, available, edgeVersion, edgeError, stepText, dlPct, dlBytes, dlTotal, ZalraDex.Theming.ThemeService.Version });

        /// <summary>执行升级检查（由按钮触发）。</summary>
        async Task DoCheckEdge()
        {
            // The old error is cleared first so that EdgeErrorCard disappears while the new check
            // runs.
            setEdgeError(null);
            setIsCheckingEdge(true);
            try
            {
                // Passes an empty string when no local Edge version is known.
                var outcome = await App.Services.EdgeUpdate.CheckAsync(edgeVersion ?? "");
                // Set only when the check returns without an exception; after a thrown error it
                // can stay false, so the check button is shown again.
                setHasCheckedEdge(true);
                if (outcome.HasUpdate && outcome.Latest != null)
                {
                    setAvailable(outcome.Latest);
                }
                else
                {
                    setAvailable(null);
                    // Known failure statuses map to localized messages. Any other status without
                    // an update yields null, which together with hasCheckedEdge shows the disabled
                    // up-to-date button.
                    setEdgeError(outcome.Status switch
                    {
                        "no_edge_versions" => I18n.T("about.edgeNoVersions"),
                        "no_compatible_versions" => I18n.T("about.edgeNoCompatible"),
                        "version_parse_failed" => I18n.T("about.edgeParseFailed"),
                        _ => null,
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a formatted error, which keeps the check button visible for a
                // retry.
                setEdgeError(string.Format(I18n.T("about.edgeGenericError"), ex.Message));
            }
            finally
            {
                // Runs on success and on failure, so the spinner branch is always left.
                setIsCheckingEdge(false);
            }
        }

        /// <summary>执行升级（由按钮触发）。</summary>
        async Task DoUpdateEdge()
        {
            // Guards against a click after available has been cleared, since the handler reads the
            // value captured at render time.
            if (available == null) return;
            var r = MessageBox(IntPtr.Zero,
                string.Format(I18n.T("about.edgeConfirmText"), available.Version),
                I18n.T("about.edgeConfirmTitle"),
                ConfirmUpdateMessageBoxOptions);
            // Continues only when the dialog returns the Yes value.
            if (r != MessageBoxResultYes) return;

            // Resets all progress state before the install so no numbers from an earlier attempt
            // are shown; dlTotal -1 shows a bare percentage until the first report.
            setEdgeError(null);
            setIsUpdatingEdge(true);
            setStepText(I18n.T("about.edgePrepareDownload"));
            setDlPct(0);
            setDlBytes(0);
            setDlTotal(-1);

            try
            {
                await App.Services.EdgeUpdate.InstallAsync(available,
                    stage =>
                    {
                        // Stage changes map to localized step text; any stage not listed falls
                        // back to the "prepare download" text.
                        setStepText(stage switch
                        {
                            EdgeInstallStage.Downloading => I18n.T("about.edgeDownloading"),
                            EdgeInstallStage.Verifying => I18n.T("about.edgeVerifyMd5"),
                            EdgeInstallStage.Verified => I18n.T("about.edgeMd5Passed"),
                            EdgeInstallStage.Replacing => I18n.T("about.edgeReplacing"),
                            _ => I18n.T("about.edgePrepareDownload"),
                        });
                    },
                    (downloaded, total) =>
                    {
                        // Progress reports are posted through the dispatcher captured in Render
                        // rather than applied directly.
                        dispatcher.TryEnqueue(() =>
                        {
                            setDlBytes(downloaded);
                            setDlTotal(total);
                            // The percentage is updated only when the total is known; for example
                            // 52428800 of 104857600 bytes gives 50.0, and with total 0 the
                            // percentage keeps its last value.
                            if (total > 0)
                            {
                                setDlPct(downloaded * 100.0 / total);
                            }
                        });
                    });

                // Re-reads the installed version from disk so the ready view shows the new number.
                setLocalVersion(EdgeUpdateApi.GetLocalVersion());
                setAvailable(null);
                setEdgeReady(true);

                // Relaunch happens about 1.5 seconds later on the UI thread; the app exits only if
                // AppRelauncher.Relaunch returns true, otherwise it keeps running in the ready
                // state.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1500);
                    dispatcher.TryEnqueue(() =>
                    {
                        if (AppRelauncher.Relaunch())
                            App.Services.Window.ExitApp();
                    });
                });
                // The finally block still runs after this return, so isUpdatingEdge goes back to
                // false and the edgeReady branch is rendered.
                return;
            }
            catch (EdgeUpdateException ex)
            {
                // The message of an EdgeUpdateException is used as a localization key, not as
                // display text.
                setEdgeError(I18n.T(ex.Message));
            }
            catch (Exception ex)
            {
                // Any other exception shows its raw message; available is kept, so the update
                // button is still there for another attempt.
                setEdgeError(ex.Message);
            }
            finally
            {
                setIsUpdatingEdge(false);
            }
        }
    }

    /// <summary>
    /// Per-process cache of lowercase hex hashes keyed by path; only successful hashes are stored.
    /// </summary>
    private static readonly Dictionary<string, string> Md5Cache = new();

    private static string Md5Of(string path)
    {
        // Blocking I/O — only do it once per process for a given path.
        if (Md5Cache.TryGetValue(path, out var cached)) return cached;
        // Any failure to open or read the file returns "-" and is not cached, so the next render
        // tries again.
        try
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(path);
            // Hex output is lower-cased, giving 32 lowercase characters.
            var hex = Convert.ToHexString(md5.ComputeHash(stream)).ToLowerInvariant();
            Md5Cache[path] = hex;
            return hex;
        }
        catch { return "-"; }
    }

    /// <summary>
    /// Converts a byte count to megabytes with one decimal place; for example 1572864 gives "1.5
    /// MB". A negative count, such as the -1 "unknown" value, gives "-".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 0) return "-";
        return $"{bytes / 1024.0 / 1024.0:0.0} MB";
    }

    /// <summary>
    /// Hash line for the running executable; the caller shows it only when the process path is not
    /// empty.
    /// </summary>
    private static Element Md5Row(string path)
    {
        return TextBlock("MD5: " + Md5Of(path))
            .FontSize(10).Foreground(Col.Tt("#9CA3AF")).FontFamily("Consolas")
            .Margin(0, -4, 0, 0).HAlign(HorizontalAlignment.Center);
    }

    private static string AssetUri(string name)
    {
        var full = Path.Combine(AppContext.BaseDirectory, "Assets", name);
        return new Uri(full).AbsoluteUri;
    }

    /// <summary>
    /// Renders nothing when detail is null, so clearing the Edge error state hides the card.
    /// </summary>
    private static Element EdgeErrorCard(string title, string? detail) =>
        When(detail != null, () => Border(
            VStack(4,
                TextBlock(title).FontSize(12).SemiBold().Foreground(Col.Tt("#DC2626")),
                TextBlock(detail ?? "").FontSize(11).Foreground(Col.Tt("#EF4444")).TextWrapping(TextWrapping.Wrap)
            )
        ).Background(Col.Of("#FEF2F2")).BorderBrush(Col.Of("#FECACA"))
         .BorderThickness(1).CornerRadius(6).Padding(8));

    /// <summary>
    /// Edge version line and the MD5 of the Edge executable; Md5Of caches the hash by path.
    /// </summary>
    private static Element EdgeKv(string edgePath, string version)
    {
        return VStack(2,
            TextBlock(string.Format(I18n.T("about.edgeVersion"), version)).FontSize(18).Foreground(Col.Tt("#075985")),
            TextBlock("MD5: " + Md5Of(edgePath)).FontSize(10).Foreground(Col.Tt("#9CA3AF")).FontFamily("Consolas")
        ).HAlign(HorizontalAlignment.Center);
    }
}
