/*
 * Renders the engine settings view for choosing one of five QUIC transport modes, and checks in
 * the background whether the local version supports QUIC. Render keeps three pieces of state: the
 * mode picked in the radio list, the mode saved when the page opened, and the probe result, which
 * stays null until the check finishes. Picking a radio changes only local state, and the detail
 * text and config preview follow that pick. The setting is written only through SaveAndRestart,
 * which asks for confirmation, saves, logs, starts a new app instance and exits the current one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Services.Api;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;
using ZalraDex.Theming;
using Reactor = Microsoft.UI.Reactor;

namespace ZalraDex.Pages.Settings;

/// <summary>
/// Settings ▸ 引擎设置 子页。当前只承载「启用 QUIC 传输」分组：
/// 5 档（关闭/QUIC/H3/P2P/强制）+ 探测本地内核版本是否支持并显示对应徽标。
/// 选中变更仅改本地状态，配置写入在「保存并重启」按钮上，且必须二次确认。
/// </summary>
internal sealed class EngineSettingsPage : Component
{
    /// <summary>
    /// Builds the whole view inside a memoized element, so the tree is rebuilt only when one of the
    /// listed dependencies changes.
    /// </summary>
    public override Element Render()
    {
        // Starts from the stored mode; changed only by the radio callbacks in RadioGroup.
        var (selected, setSelected) = UseState(EdgeQuic.Saved);
        // Holds the stored mode as it was when the page opened. No setter is kept, so the code
        // here never changes it, and the dirty check always compares against this starting value.
        var (savedMode, _) = UseState(EdgeQuic.Saved);
        // Three-valued probe result: null while the check is running, true if the version is
        // supported, false if not. ProbeBadge, the hint and the enabled flags all branch on it.
        var (support, setSupport) = UseState<bool?>(null);

        // The dependency list includes I18n.Version and ThemeService.Version as well as the three
        // state values. A language or theme switch therefore rebuilds the view and re-reads every
        // I18n.T text and colour.
        return Reactor.Factories.Memo(ctx =>
        {
            // Registers the i18n hook in the memo context.
            ctx.UseI18n();

            // 异步探测本地内核版本是否支持（避免首屏同步调用卡顿）。
            ctx.UseEffect(() =>
            {
                // Captured on the rendering thread before Task.Run. Inside the pool task, Current
                // would refer to the pool thread's context, not this one.
                var sync = SynchronizationContext.Current;
                // Fire-and-forget: the task is discarded, and its only output is the setSupport
                // call.
                _ = Task.Run(() =>
                {
                    // Reads the local version and checks it off the rendering thread. The badge
                    // shows the probing text until this returns.
                    var ok = EdgeQuic.Supported(EdgeUpdateApi.GetLocalVersion());
                    // When a context was captured, the state update is posted back to it. Without
                    // one, setSupport runs directly on the pool thread.
                    if (sync != null) sync.Post(_ => setSupport(ok), null);
                    else setSupport(ok);
                });
            }, Array.Empty<object?>());

            // True only when the radio pick differs from the mode stored at open. For example,
            // opening with Off and picking H3 gives true, and picking Off again gives false.
            var dirty = selected != savedMode;

            // The unsupported hint appears only when support is false. Radios are disabled only
            // when support is false, so they stay usable while probing. The save button needs both
            // dirty and support == true, so it stays disabled while probing (null), when
            // unsupported, and when nothing has changed.
            return Reactor.ElementExtensions.Margin(Reactor.Factories.VStack(16,
                Reactor.Factories.VStack(0,
                    // 分组标题
                    Reactor.ElementExtensions.Margin(Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.groupTitle")), 12), Col.Tt("#6B7280")), 0, 0, 0, 6),
                    // 分组卡片（白底 + 边框，承载 5 档单选）
                    Reactor.ElementExtensions.BorderThickness(
                        Reactor.ElementExtensions.BorderBrush(
                            Reactor.ElementExtensions.CornerRadius(
                                Reactor.ElementExtensions.Background(
                                    Reactor.Factories.Border(
                                        Reactor.ElementExtensions.Padding(
                                            Reactor.Factories.VStack(12,
                                                HeaderRow(support),
                                                Reactor.Factories.When(support == false, () => UnsupportedHint()),
                                                RadioGroup(selected, setSelected, support),
                                                Reactor.ElementExtensions.TextWrapping(Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T(DetailKey(selected))), 11), Col.Tt("#6B7280")), TextWrapping.Wrap),
                                                ConfPreview(selected)),
                                            16, 10, 16, 10)),
                                    Col.Of("#FFFFFF")), 8), Col.Of("#E5E7EB")), 1)),
                // 底部操作：仅在有改动且已支持时可用，确认后写入并重启
                Reactor.ElementExtensions.HAlign(
                    Reactor.Factories.HStack(0,
                        VButton.Primary(I18n.T("engine.quic.saveAndRestart"),
                            () => SaveAndRestart(selected),
                            new VButtonOptions { Height = 36, Icon = "\uE72C", IsEnabled = dirty && support == true,
                                AutomationName = "engine-save-restart" })),
                    HorizontalAlignment.Right),
                // 底部备注
                Reactor.ElementExtensions.TextWrapping(Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.footerNote")), 11), Col.Tt("#9CA3AF")), TextWrapping.Wrap)), 0, 0, 0, 0);
        }, selected, savedMode, support, I18n.Version, ThemeService.Version);
    }

    // ============================================================
    // 头部
    // ============================================================
    private static Element HeaderRow(bool? support) =>
        Reactor.Factories.Grid(
            new[] { Reactor.GridSize.Star(1), Reactor.GridSize.Auto },
            System.Array.Empty<Reactor.GridSize>(),
            Reactor.GridExtensions.Grid(
                Reactor.ElementExtensions.VAlign(Reactor.Factories.HStack(10,
                        Reactor.ElementExtensions.VAlign(
                            Reactor.ElementExtensions.Background(
                                Reactor.ElementExtensions.CornerRadius(
                                    Reactor.ElementExtensions.Height(
                                        Reactor.ElementExtensions.Width(
                                            Reactor.Factories.Border(Reactor.ElementExtensions.Foreground(Reactor.Factories.Icon(Reactor.Factories.FontIcon("\uE968", fontSize: 14)), Col.Tt("#FFFFFF"))), 30), 30), 6),
                                Col.Of("#06B6D4")), VerticalAlignment.Center),
                        Reactor.ElementExtensions.VAlign(
                            Reactor.Factories.VStack(2,
                                Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.Bold(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.cardTitle")), 13)), Col.Tt("#0F172A")),
                                Reactor.ElementExtensions.TextWrapping(Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.cardSubtitle")), 11), Col.Tt("#6B7280")), TextWrapping.Wrap)), VerticalAlignment.Center)),
                    VerticalAlignment.Center), 0, 0, 1, 1),
            Reactor.GridExtensions.Grid(Reactor.ElementExtensions.Margin(Reactor.ElementExtensions.VAlign(ProbeBadge(support), VerticalAlignment.Center), 8, 0, 0, 0), 0, 1, 1, 1));

    /// <summary>
    /// Picks one of three badge styles from the probe result: grey probing text for null, a green
    /// check and label for true, and a red cross and label for false.
    /// </summary>
    private static Element ProbeBadge(bool? support) =>
        support switch
        {
            null => Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.probing")), 11), Col.Tt("#9CA3AF")),
            true => Reactor.Factories.HStack(4,
                        Reactor.ElementExtensions.Foreground(Reactor.Factories.Icon(Reactor.Factories.FontIcon("\uE73E", fontSize: 12)), Col.Tt("#16A34A")),
                        Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.badge.supported")), 11), Col.Tt("#16A34A"))),
            false => Reactor.Factories.HStack(4,
                        Reactor.ElementExtensions.Foreground(Reactor.Factories.Icon(Reactor.Factories.FontIcon("\uE711", fontSize: 12)), Col.Tt("#DC2626")),
                        Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.badge.unsupported")), 11), Col.Tt("#DC2626"))),
        };

    /// <summary>
    /// Orange upgrade hint. Render includes it only when the probe returned false.
    /// </summary>
    private static Element UnsupportedHint() =>
        Reactor.ElementExtensions.CornerRadius(
            Reactor.ElementExtensions.Background(
                Reactor.ElementExtensions.Padding(
                    Reactor.Factories.HStack(6,
                        Reactor.ElementExtensions.Foreground(Reactor.Factories.Icon(Reactor.Factories.FontIcon("\uE7BA", fontSize: 12)), Col.Tt("#EA580C")),
                        Reactor.ElementExtensions.TextWrapping(Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.upgradeHint")), 11), Col.Tt("#EA580C")), TextWrapping.Wrap)),
                    10, 10, 10, 10),
                Col.Of("#FFF7ED")), 8);

    // ============================================================
    // 档位单选（5 项，纵向列表）
    // ============================================================
    private static Element RadioGroup(EdgeQuicMode selected, Action<EdgeQuicMode> setSelected, bool? support) =>
        Reactor.Factories.VStack(10,
            new[] { EdgeQuicMode.Off, EdgeQuicMode.Quic, EdgeQuicMode.H3, EdgeQuicMode.P2p, EdgeQuicMode.Forced }
                .Select(mode => Reactor.ElementExtensions.HAlign(
                    Reactor.ElementExtensions.IsEnabled(
                        VRadio.Element(new VRadioOptions(
                            I18n.T(LabelKey(mode)),
                            selected == mode,
                            v => { if (v) setSelected(mode); },
                            "engine-quic-mode")),
                    support != false),
                    HorizontalAlignment.Left))
                .ToArray());

    // 生成的配置行预览（只读）
    private static Element ConfPreview(EdgeQuicMode mode) =>
        EdgeQuic.ConfLines(mode) is { Length: > 0 } lines
            ? Reactor.ElementExtensions.TextWrapping(Reactor.ElementExtensions.Foreground(Reactor.ElementExtensions.FontFamily(Reactor.ElementExtensions.FontSize(Reactor.Factories.TextBlock(I18n.T("engine.quic.confPreview", string.Join(" ", lines))), 11), "Consolas"), Col.Tt("#6B7280")), TextWrapping.Wrap)
            : Reactor.Factories.Empty();

    // ============================================================
    // 动作：确认 → 写入 → 重启 app
    // ============================================================
    private void SaveAndRestart(EdgeQuicMode mode) =>
        App.Services.Confirm.Require(
            I18n.T("engine.quic.confirmTitle"),
            I18n.T("engine.quic.confirmMessage"),
            I18n.T("engine.quic.confirmOk"),
            ConfirmTone.Warn,
            () =>
            {
                // The mode is stored before the relaunch, so the setting is written before a new
                // instance is started.
                EdgeQuic.Save(mode);
                // Logs under the "edge" category using the localized label of the saved mode.
                App.Services.EventLog.Log("edge", I18n.T("engine.quic.savedLog", I18n.T(LabelKey(mode))));
                // If Relaunch reports false, this throws before ExitApp. The current process keeps
                // running even though the new mode has already been saved.
                if (!Services.AppRelauncher.Relaunch()) throw new InvalidOperationException(I18n.T("engine.quic.relaunchFailed"));
                // Blocks the calling thread for 200 ms between a successful relaunch and exit.
                Thread.Sleep(200);
                // Closes the current instance after the new one has been launched.
                App.Services.Window.ExitApp();
                // The confirm callback is synchronous, so it returns an already-completed task.
                return Task.CompletedTask;
            });

    /// <summary>
    /// Maps each mode to its label key. Any value not listed, including Off, falls back to the Off
    /// key.
    /// </summary>
    private static string LabelKey(EdgeQuicMode mode) => mode switch
    {
        EdgeQuicMode.Quic => "engine.quic.mode.quic",
        EdgeQuicMode.H3 => "engine.quic.mode.h3",
        EdgeQuicMode.P2p => "engine.quic.mode.p2p",
        EdgeQuicMode.Forced => "engine.quic.mode.forced",
        _ => "engine.quic.mode.off",
    };

    /// <summary>
    /// Derives the detail key from the label key by swapping the prefix, so both keys share the
    /// same suffix. For example, P2p gives "engine.quic.mode.p2p", which becomes
    /// "engine.quic.detail.p2p".
    /// </summary>
    private static string DetailKey(EdgeQuicMode mode) =>
        LabelKey(mode).Replace("engine.quic.mode.", "engine.quic.detail.", StringComparison.Ordinal);
}
