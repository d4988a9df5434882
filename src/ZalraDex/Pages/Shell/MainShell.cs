/*
 * Builds the main window's shell: a self-drawn 30-pixel title bar, a collapsible side navigation,
 * a route host that fades between pages, and overlays, popovers and dialogs, all stacked in one
 * root grid. Render keeps popover, dialog and user-card values in component state and reads the
 * user, UI, billing and update stores inside a memoized block. A navigation subscription turns
 * each route change into a re-render, so the login guard runs again on every change. MapRoute maps
 * each route to its page; the splash and login callbacks resize the window first and switch to
 * Home only after a one-second timer. Static helpers build the title bar, app menu, side nav and
 * edge-engine overlay, and call the shared window, session, billing and update services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Reactor.Navigation;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using static Microsoft.UI.Reactor.Factories;
using TheServices = ZalraDex.App.Services;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Reactive;
using ZalraDex.Router;
using ZalraDex.Services;
using ZalraDex.Stores;
using ZalraDex.Theming;
using ZalraDex.Pages.Splash;
using ZalraDex.Pages.Login;
using ZalraDex.Pages.Home;
using ZalraDex.Pages.DnetList;
using ZalraDex.Pages.Settings;
using ZalraDex.Pages.About;
using ZalraDex.Pages.MyDevices;

namespace ZalraDex.Pages.Shell;

// 主壳：无边框窗口的自绘标题栏 + 侧导航 + 子路由。
internal sealed class MainShell : Component
{
    /// <summary>
    /// Two left presses on the title bar strip count as a double click when their
    /// Environment.TickCount64 values differ by less than this many milliseconds.
    /// </summary>
    private const int DoubleClickWindowMs = 400;
    /// <summary>
    /// Tick count of the last single title-bar press. It is reset to 0 after a double click, so a
    /// third quick press starts a new pair instead of toggling the window again.
    /// </summary>
    private long _lastTitlebarPressAt;
    private const string OpenLogDirectoryLabel = "打开日志目录";
    /// <summary>
    /// Set from outside this class. While it or its window is null, the focus hook for updates, the
    /// title-bar drag-to-maximize and the minimize and maximize buttons do nothing.
    /// </summary>
    internal static ReactorHost? Host { get; set; }

    /// <summary>
    /// The outer UseState values live outside the Memo block and are listed in its dependency
    /// array, together with ThemeService.Version. Setting any of them, such as opening the user
    /// popover, rebuilds the memoized tree. Store and external-store hooks inside the block also
    /// subscribe it to those sources.
    /// </summary>
    public override Element Render()
    {
        // The drag starter is handed to the title bar strip, which calls it on a single left press
        // when the window is not maximized.
        var startWindowDrag = UseWindowDragMove();
        // Set to true by the window service's AskCloseRequested event and reset by the
        // close-preference dialog's two callbacks.
        var (closeAskOpen, setCloseAskOpen) = UseState(false);
        var (userPopOpen, setUserPopOpen) = UseState(false);
        // walletLoading, nodeCount and userNodeId are filled by OpenUserPopover and read by
        // BuildUserPopover. Because they are state, each step of the async load shows up in the
        // popover.
        var (walletLoading, setWalletLoading) = UseState(false);
        var (nodeCount, setNodeCount) = UseState(0);
        var (userNodeId, setUserNodeId) = UseState<string?>(null);
        var (menuOpen, setMenuOpen) = UseState(false);

        // The Memo dependency array is the last argument below. The body rebuilds the whole shell,
        // including effects keyed on their own dependency arrays.
        return Memo(ctx =>
        {
            ctx.UseI18n();
            // The returned snapshot is not used. The call only subscribes the block to user
            // changes; the user values are read later straight from TheServices.Users.Current.
            ctx.UseStore<UserInfo>(TheServices.Users);
            var ui = ctx.UseStore<UIStateSnapshot>(TheServices.UIState);
            var billing = ctx.UseStore<BillingState>(TheServices.Billing);
            var updates = ctx.UseStore<UpdateState>(TheServices.Updates);
            var menuCardRef = ctx.UseElementRef<Microsoft.UI.Xaml.Controls.Border>();
            // ThemeShadow only casts a visible shadow when the element is raised on the Z axis, so
            // the card gets a shadow and a 32-unit lift once it exists. The effect is keyed on
            // menuOpen because the card is only created when the menu opens. While the menu is
            // closed the ref is null and nothing happens.
            ctx.UseEffect(() =>
            {
                if (menuCardRef.Current != null)
                {
                    menuCardRef.Current.Shadow = new ThemeShadow();
                    menuCardRef.Current.Translation += new Vector3(0f, 0f, 32f);
                }
                return () => { };
            }, new object[] { menuOpen });
            var userCardRef = ctx.UseElementRef<Microsoft.UI.Xaml.Controls.Border>();
            // Does for the user popover card what the effect above does for the menu card, keyed
            // on userPopOpen.
            ctx.UseEffect(() =>
            {
                if (userCardRef.Current != null)
                {
                    userCardRef.Current.Shadow = new ThemeShadow();
                    userCardRef.Current.Translation += new Vector3(0f, 0f, 32f);
                }
                return () => { };
            }, new object[] { userPopOpen });

            // Navigation starts on the splash route. Every later route comes from Navigate, Reset
            // or GoBack calls in this file and in the pages' callbacks.
            var nav = ctx.UseNavigation<AppRoute>(AppRoute.Splash.Instance);

            // 登录态失效时跳回登录页。
            ctx.UseExternalStore<AppRoute>(notify =>
            {
                // Bridges the Navigated event into an external store whose snapshot is
                // CurrentRoute, so every navigation re-renders the shell. The returned lambda
                // unsubscribes the handler.
                void handler(NavigationEventArgs<AppRoute> _) => notify();
                nav.Navigated += handler;
                return () => nav.Navigated -= handler;
            }, () => nav.CurrentRoute);
            // Runs whenever the user store version or the route changes. Login and Splash are
            // excluded, so the guard does not fight the splash decision or reset the login page
            // again. Any other route while logged out shrinks the window and resets the stack to
            // Login.
            ctx.UseEffect(() =>
            {
                if (!TheServices.Session.IsLoggedIn()
                    && nav.CurrentRoute is not (AppRoute.Login or AppRoute.Splash))
                {
                    TheServices.Window.EnterLoginSize();
                    nav.Reset(AppRoute.Login.Instance);
                }
            }, new object[] { TheServices.Users.Version, nav.CurrentRoute });

            // 后台服务：托盘、连接、轮询与监控。
            ctx.UseEffect(() =>
            {
                // The empty dependency array runs this start sequence once, when the shell first
                // mounts. No cleanup is returned, so these background services keep running for
                // the life of the process, whatever the route.
                TheServices.Window.EnsureTray();
                TheServices.GroupConnection.Start();
                TheServices.NodeListPoller.Start();
                TheServices.NetworkQualityWatcher.Start();
                TheServices.NetworkRecovery.Start();
                TheServices.EdgeRestart.Start();
                TheServices.EdgeMonitor.StartListening();
                TheServices.MemoryMonitor.Start();
                ZalraDex.Services.Edge.DailyRelaunchService.Start();
                ZalraDex.Services.Edge.PowerEventService.Start();
            }, Array.Empty<object>());

            // Rewrites the tray tooltip whenever I18n.Version changes, so the text follows a
            // language switch.
            ctx.UseEffect(() => TheServices.Window.UpdateTrayTooltip(I18n.T("tray.tooltip")), new object[] { I18n.Version });

            // 关闭请求由窗口服务转发过来。
            ctx.UseEffect(() =>
            {
                // The handler is a local function, so the cleanup can remove the same delegate it
                // added.
                void onAsk() => setCloseAskOpen(true);
                TheServices.Window.AskCloseRequested += onAsk;
                return () => TheServices.Window.AskCloseRequested -= onAsk;
            }, Array.Empty<object>());

            // 自动更新调度器 + 窗口激活时通知更新服务。
            ctx.UseEffect(() =>
            {
                // The update scheduler starts even when no window is available. Only the focus
                // notification depends on Host, and it is skipped when there is no window.
                TheServices.Updates.StartScheduler();
                var win = Host?.OwningWindow;
                if (win == null) return () => { };
                EventHandler onActivated = (_, _) => TheServices.Updates.NotifyWindowFocused();
                win.Activated += onActivated;
                return () => win.Activated -= onActivated;
            }, Array.Empty<object>());

            var currentRoute = nav.CurrentRoute;
            var isLogin = currentRoute is AppRoute.Login;
            var isSplash = currentRoute is AppRoute.Splash;
            // Written on every render, so the window service always knows whether the splash route
            // is showing.
            TheServices.Window.IsSplashActive = isSplash;
            // Login and Splash fill the whole window: no title-bar row, no framed content cell and
            // no side nav.
            var isFullScreen = isLogin || isSplash;
            var isLoggedIn = TheServices.Session.IsLoggedIn();

            // NavigationHost calls MapRoute for the current route and fades between pages over
            // FadeDuration, which is 300 ms.
            Element routeContent = NavigationHost(nav, r => MapRoute(nav, r)) with
            {
                Transition = NavigationTransition.Fade(FadeDuration),
            };

            var showSideNav = !isFullScreen && isLoggedIn;
            // Collapse state is local and starts expanded. The toggle also passes it to UIState,
            // but the column width below is read from UIState.SideNavWidth, not computed from this
            // flag.
            var (navCollapsed, setNavCollapsed) = ctx.UseState(false);
            var navWidth = TheServices.UIState.SideNavWidth;
            // Example: logged in on Home gives rows of 30 px and star, and columns of navWidth and
            // star. The framed content then sits in row 1, column 1, below the title bar and to
            // the right of the nav. On Login or Splash both lists collapse to one star cell.
            var rows = isFullScreen
                ? new[] { GridSize.Star(1) }
                : new[] { GridSize.Px(30), GridSize.Star(1) };
            var columns = showSideNav
                ? new[] { GridSize.Px(navWidth), GridSize.Star(1) }
                : new[] { GridSize.Star(1) };

            // The main pages get the diagonal gradient. Every other route, Login and Splash
            // included, gets white at alpha 230, which lets the Mica backdrop show through
            // slightly.
            Brush backdrop = nav.CurrentRoute is AppRoute.Home or AppRoute.DnetList or AppRoute.MyDevices
                or AppRoute.SettingsPage or AppRoute.About or AppRoute.CheckUpdates
                ? BuildHomeBackdrop()
                : new SolidColorBrush(Color.FromArgb(230, 255, 255, 255));

            Element framedContent = Border(Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) }, routeContent.Grid(0, 0)));
            // Grid takes columns first, then rows. The .Grid(row, column) placement puts
            // routeContent in the single cell when full-screen, and otherwise puts the bordered
            // copy in the lower-right cell.
            Element contentGrid = Grid(columns, rows,
                    isFullScreen ? routeContent.Grid(0, 0) : framedContent.Grid(1, 1))
                .Background(backdrop);

            // Any one of the four flags covers the whole app with the edge status overlay.
            // BuildEdgeStatusOverlay decides which message wins.
            bool needRestartOverlay = ui.EdgeStarting || ui.EdgeStartFailed || ui.EdgeStopping || ui.AppRestarting;

            // Opens the popover at once with spinners, then loads the wallet and the node list one
            // after the other. The wallet value goes into the user store; the node count and the
            // matched node id go into shell state. The node match compares EffectiveMac to the
            // machine id, ignoring case. If the wallet call throws, the node list is not fetched
            // and the previous count stays. The finally block always clears the spinners.
            async void OpenUserPopover()
            {
                setUserPopOpen(true);
                setWalletLoading(true);
                try
                {
                    var wallet = await TheServices.Home.GetWalletAsync(default);
                    TheServices.Users.Update(u => u.WalletValue = wallet.WalletValue);
                    var nodes = await TheServices.Home.GetClientNodesAsync(default);
                    setNodeCount(nodes.Count);
                    string? nodeId = null;
                    // The inner try keeps a machine-id failure from losing the node count that was
                    // already set. The node id then ends up null.
                    try
                    {
                        var machineId = TheServices.MachineId.GetMachineId();
                        var id = nodes.FirstOrDefault(n => string.Equals(n.EffectiveMac, machineId, StringComparison.OrdinalIgnoreCase))?.Id;
                        if (id.HasValue)
                        {
                            nodeId = id.Value.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        TheServices.Log.Error(ex, "获取机器 ID 失败");
                    }
                    // A null id, from no match or a failure, shows as "--" in the node row and
                    // hides the copy icon.
                    setUserNodeId(nodeId);
                }
                catch (Exception ex)
                {
                    TheServices.Log.Error(ex, "用户信息浮层数据刷新失败");
                }
                finally
                {
                    setWalletLoading(false);
                }
            }

            // Reads the user from the store on each build. The balance, node total and node id
            // come from the shell state that OpenUserPopover fills.
            Element BuildUserPopover()
            {
                var user = TheServices.Users.Current;
                var displayName = user.DisplayName;
                // Takes the first character as the avatar letter. An empty or null display name
                // shows "?".
                var initial = string.IsNullOrEmpty(displayName) ? "?" : displayName.Substring(0, 1);

                Element orgRow = HStack(4,
                    VIcon.Glyph("\uE80F", 11, Col.Tt("#94A3B8")).VAlign(VerticalAlignment.Center),
                    TextBlock(user.Institution?.PartyGroupName ?? string.Empty).FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center));
                Element roleRow = HStack(4,
                    VIcon.Glyph("\uE730", 11, Col.Tt("#94A3B8")).VAlign(VerticalAlignment.Center),
                    TextBlock(user.Roles?.RoleTypeName ?? string.Empty).FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center));

                Element Spinner() => ProgressRing().Width(16).Height(16).Foreground(Col.Tt("#075985"));

                Element balanceValue = walletLoading
                    ? Spinner()
                    : HStack(3,
                        VIcon.Glyph("\uE8C7", 14, Col.Tt("#64748B")).VAlign(VerticalAlignment.Center),
                        TextBlock(user.WalletValue.ToString("0.##")).FontSize(14).SemiBold().Foreground(Col.Tt("#0F172A")).VAlign(VerticalAlignment.Center));
                Element nodeTotalValue = walletLoading
                    ? Spinner()
                    : HStack(3,
                        VIcon.Glyph("\uE772", 14, Col.Tt("#64748B")).VAlign(VerticalAlignment.Center),
                        TextBlock(nodeCount.ToString()).FontSize(14).SemiBold().Foreground(Col.Tt("#0F172A")).VAlign(VerticalAlignment.Center));

                // While loading the row shows "...". Otherwise long ids are shortened by
                // OriginalText and a missing id shows "--".
                var nodeText = walletLoading ? "..." : OriginalText(userNodeId ?? "--");
                Element nodeRow = HStack(4,
                        TextBlock(I18n.T("userPop.userNode") + nodeText).FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center),
                        When(!walletLoading && !string.IsNullOrEmpty(userNodeId), () =>
                            VIcon.Glyph("\uE8C8", 12, Col.Tt("#64748B"))
                                .VAlign(VerticalAlignment.Center)
                                .AutomationName("copy-user-node")
                                .OnPointerPressed((_, e) =>
                                {
                                    e.Handled = true;
                                    CopyToClipboard(userNodeId);
                                })))
                    .VAlign(VerticalAlignment.Center);

                // The billing capsule stays empty unless the billing store asks for the title-bar
                // tag. Any tone other than "expired" or "expiring" uses the green palette.
                Element capsule = Empty();
                var billingStore = TheServices.Billing;
                if (billingStore.ShouldShowTitlebarTag)
                {
                    var (borderColor, backgroundColor, foregroundColor) = billingStore.TitlebarTone switch
                    {
                        "expired" => ("#FEE2E2", "#FEF2F2", "#B91C1C"),
                        "expiring" => ("#FDE68A", "#FFFBEB", "#B45309"),
                        _ => ("#D1FAE5", "#ECFDF5", "#047857"),
                    };
                    capsule = Button(
                            Grid(new[] { GridSize.Star(1), GridSize.Auto }, Array.Empty<GridSize>(),
                                    HStack(5,
                                        VIcon.Glyph("\uE823", 10, Col.Tt(foregroundColor)).VAlign(VerticalAlignment.Center),
                                        TextBlock("服务有效期").FontSize(10).SemiBold().Foreground(Col.Tt(foregroundColor))
                                            .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1).VAlign(VerticalAlignment.Center))
                                        .Grid(0, 0),
                                    TextBlock(billingStore.TitlebarText).FontSize(12).FontWeight(FontWeights.Bold).Foreground(Col.Tt(foregroundColor))
                                        .VAlign(VerticalAlignment.Center).Grid(0, 1))
                                .VAlign(VerticalAlignment.Center),
                            () =>
                            {
                                // The popover is closed before the payment order is reset and the
                                // payment modal opens, so the popover does not stay open next to
                                // the modal.
                                setUserPopOpen(false);
                                TheServices.Billing.ResetPaymentOrder();
                                TheServices.Billing.OpenPayment();
                            })
                        .Padding(8, 5, 8, 5)
                        .CornerRadius(6)
                        .Background(Col.Of(backgroundColor))
                        .BorderBrush(Col.Of(borderColor))
                        .BorderThickness(1)
                        .AutomationName("billing-capsule")
                        .Margin(0, 0, 0, 8);
                }

                // Two borders: the outer one draws a 1-pixel grey frame with a slightly larger
                // corner radius, and the inner white card holds the ref that the shadow effect
                // raises.
                return Border(
                        VStack(0,
                                Grid(new[] { GridSize.Star(1), GridSize.Auto }, Array.Empty<GridSize>(),
                                        HStack(6,
                                                Border(TextBlock(initial).FontSize(11).SemiBold().Foreground(Col.Tt("#1A2551"))
                                                        .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                                                    .Width(24).Height(24).CornerRadius(12).Background(Col.Of("#DEE9FC"))
                                                    .VAlign(VerticalAlignment.Center),
                                                TextBlock(displayName).FontSize(13).SemiBold().Foreground(Col.Tt("#0F172A"))
                                                    .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1).VAlign(VerticalAlignment.Center))
                                            .Grid(0, 0),
                                        HStack(8, orgRow, roleRow).Grid(0, 1))
                                    .Margin(0, 0, 0, 5),
                                Grid(new[] { GridSize.Star(1), GridSize.Px(10), GridSize.Star(1) }, Array.Empty<GridSize>(),
                                        InfoTile(I18n.T("homePage.wallet.balance"), balanceValue).Grid(0, 0),
                                        InfoTile(I18n.T("userPop.nodeTotal"), nodeTotalValue).Grid(0, 2))
                                    .Margin(0, 0, 0, 8),
                                capsule,
                                HStack(0, nodeRow))
                            .Padding(9, 8, 9, 8)
                            .Background(Col.Of("#FFFFFF"))
                            .BorderBrush(Col.Of("#E2E8F0"))
                            .BorderThickness(1)
                            .CornerRadius(12)
                            .Width(318)
                            .Ref(userCardRef))
                    .Background(Col.Of("#E9EDF3"))
                    .BorderBrush(Col.Of("#D9DFE8"))
                    .BorderThickness(1)
                    .CornerRadius(13)
                    .Padding(1);
            }

            // Builds the side nav for one collapse state. The active flags come from the current
            // route: Home and DnetList both highlight the group list item.
            Element BuildSideNav(bool collapsed)
            {
                var route = nav.CurrentRoute;
                var groupsActive = route is AppRoute.Home or AppRoute.DnetList;
                var devicesActive = route is AppRoute.MyDevices;
                // -1 when the route is not a settings page, so no settings item matches any index
                // below.
                var settingsIndex = route is AppRoute.SettingsPage settingsPage ? settingsPage.PageIndex : -1;
                var aboutActive = route is AppRoute.About;
                var checkUpdatesActive = route is AppRoute.CheckUpdates;
                // Reads the edge runtime status when the nav is built. The status dot is full
                // opacity only while the status is Running, and 0.35 otherwise.
                var edgeRunning = TheServices.EdgeRuntime.Snapshot().Status == EdgeStatus.Running;

                // Uses a white font glyph unless an SVG name is given. NavItem passes the nav's
                // collapsed flag as big, so the collapsed rail shows 32-pixel tiles and the
                // expanded list shows 24-pixel ones. An active item keeps its blue tile when
                // collapsed; when expanded the tile turns transparent because the whole row is
                // blue.
                Element NavIcon(string glyph, string background, bool active, bool big, string? svg = null)
                {
                    Element icon;
                    if (svg == null)
                    {
                        icon = Icon(FontIcon(glyph, null, big ? 15 : 12))
                            .Set(fi => fi.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)));
                    }
                    else
                    {
                        icon = VIcon.Svg(svg, big ? 16 : 12, "#FFFFFF", null);
                    }
                    return Border(icon.HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                        .Width(big ? 32 : 24)
                        .Height(big ? 32 : 24)
                        .CornerRadius(big ? 8 : 6)
                        .Background(active ? (collapsed ? Col.Of("#529EFF") : Col.Of("#00FFFFFF")) : Col.Of(background));
                }

                // Label, trailing glyph and badge appear only when the nav is expanded. When
                // collapsed, the label moves into the tooltip and the content is centred.
                Element NavItem(string glyph, string iconBg, string label, bool active, Action onClick,
                    string? badge = null, string? svgIcon = null, string? trailingGlyph = null)
                {
                    return Button(
                            HStack(6,
                                    NavIcon(glyph, iconBg, active, collapsed, svgIcon),
                                    When(!collapsed, () =>
                                        TextBlock(label).FontSize(13).FontWeight(FontWeights.Medium)
                                            .Foreground(active ? Col.Tt("#FFFFFF") : Col.Tt("#1F2937"))
                                            .VAlign(VerticalAlignment.Center)
                                            .Margin(4, 0, 0, 0)),
                                    When(!collapsed && !string.IsNullOrEmpty(trailingGlyph), () =>
                                        VIcon.Glyph(trailingGlyph!, 11, active ? "#FFFFFF" : "#94A3B8")
                                            .VAlign(VerticalAlignment.Center)
                                            .Margin(2, 0, 0, 0)),
                                    When(!collapsed && !string.IsNullOrEmpty(badge), () =>
                                        TextBlock(badge!).FontSize(12)
                                            .Foreground(active ? Col.Tt("#FFFFFF") : Col.Tt("#64748B"))
                                            .VAlign(VerticalAlignment.Center)
                                            .HAlign(HorizontalAlignment.Right)))
                                .HAlign(collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch)
                                .VAlign(VerticalAlignment.Center)
                                .Margin(4, 0, 4, 0),
                            onClick)
                        .Height(42)
                        .Padding(0)
                        .CornerRadius(8)
                        .HAlign(HorizontalAlignment.Stretch)
                        .HorizontalContentAlignment(HorizontalAlignment.Stretch)
                        .Margin(collapsed ? 4 : 10, 0, collapsed ? 4 : 10, 0)
                        .Background(collapsed ? Col.Of("#00FFFFFF") : active ? Col.Of("#529EFF") : Col.Of("#00FFFFFF"))
                        .ToolTip(collapsed ? label : null)
                        .Resources(r =>
                        {
                            r.Set("ButtonBackground", collapsed ? Col.Of("#00FFFFFF") : active ? Col.Of("#529EFF") : Col.Of("#00FFFFFF"));
                            r.Set("ButtonBackgroundPointerOver", collapsed && active ? Col.Of("#00FFFFFF") : active ? Col.Of("#6CAAFF") : Col.Of("#E9EDF3"));
                            r.Set("ButtonBackgroundPressed", collapsed && active ? Col.Of("#00FFFFFF") : active ? Col.Of("#4290EF") : Col.Of("#E2E8F0"));
                            r.Set("ButtonBorderBrush", "#00FFFFFF");
                            r.Set("ButtonBorderBrushPointerOver", "#00FFFFFF");
                            r.Set("ButtonBorderBrushPressed", "#00FFFFFF");
                        });
                }

                Element SectionLabel(string text)
                {
                    // When collapsed, the section headers disappear, so the rail shows only icons.
                    if (collapsed) return Empty();
                    return TextBlock(text).FontSize(11).Foreground(Col.Tt("#94A3B8"))
                        .HAlign(HorizontalAlignment.Left)
                        .Margin(14, 12, 0, 4);
                }

                Element statusRow = HStack(8,
                        EllipseElement.Ellipse(new SolidColorBrush(Color.FromArgb(255, 34, 197, 94)), null, null)
                            .Width(7)
                            .Height(7)
                            .VAlign(VerticalAlignment.Center)
                            .Opacity(edgeRunning ? 1 : 0.35)
                            .HAlign(collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left),
                        When(!collapsed, () =>
                            TextBlock(edgeRunning ? "网络引擎运行中" : "网络引擎未运行").FontSize(11)
                                .Foreground(Col.Tt("#475569"))
                                .VAlign(VerticalAlignment.Center)))
                    .Margin(14, 0, 8, 12);

                // Flips the current collapse state, tells UIState, then updates local state. The
                // UIState call comes first, so the next render reads the updated width.
                Element toggleButton = Button(
                        Icon(FontIcon("\uE700", null, 14))
                            .Set(fi => fi.Foreground = new SolidColorBrush(FromHex(Col.Tt("#475569")))),
                        () =>
                        {
                            var next = !navCollapsed;
                            TheServices.UIState.SetSideNavCollapsed(next);
                            setNavCollapsed(next);
                        })
                    .Height(30)
                    .Width(30)
                    .Padding(0)
                    .CornerRadius(6)
                    .HorizontalContentAlignment(HorizontalAlignment.Center)
                    .VerticalContentAlignment(VerticalAlignment.Center)
                    .Background(Col.Of("#00FFFFFF"))
                    .ToolTip(collapsed ? "展开面板" : "收缩面板")
                    .HAlign(collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left)
                    .Margin(collapsed ? 0 : 10, 8, 0, 4)
                    .Resources(r => r.Set("ButtonBackground", "#00FFFFFF")
                        .Set("ButtonBackgroundPointerOver", Col.Of("#E9EDF3"))
                        .Set("ButtonBackgroundPressed", Col.Of("#E2E8F0"))
                        .Set("ButtonBorderBrush", "#00FFFFFF")
                        .Set("ButtonBorderBrushPointerOver", "#00FFFFFF")
                        .Set("ButtonBorderBrushPressed", "#00FFFFFF"));

                // Each settings item passes its page index both to the SettingsPage route and to
                // the highlight check. The indices follow their own numbering, not the order of
                // the list; for example "网络引擎" is index 6 but sits second in its section.
                Element navItems = VStack(0,
                        NavItem("\uE8A9", "#0EA5E9", "组列表", groupsActive, () => nav.Navigate(AppRoute.Home.Instance)),
                        NavItem("\uE7F8", "#06B6D4", "我的设备", devicesActive, () => nav.Navigate(AppRoute.MyDevices.Instance)),
                        NavItem("", "#0EA5E9", I18n.T("titlebar.cloudConsole"), false, OpenCloudConsole, null, "fluent--cloud-desktop-20-filled", "\uE8A7"),
                        SectionLabel("设置"),
                        NavItem("\uE713", "#6B7280", "通用", settingsIndex == 0, () => nav.Navigate(new AppRoute.SettingsPage(0))),
                        NavItem("\uE968", "#10B981", "网络引擎", settingsIndex == 6, () => nav.Navigate(new AppRoute.SettingsPage(6))),
                        NavItem("\uE7B8", "#22C55E", "诊断", settingsIndex == 1, () => nav.Navigate(new AppRoute.SettingsPage(1))),
                        NavItem("\uE81E", "#3B82F6", "路由表", settingsIndex == 3, () => nav.Navigate(new AppRoute.SettingsPage(3))),
                        NavItem("\uE730", "#8B5CF6", "ARP 表", settingsIndex == 4, () => nav.Navigate(new AppRoute.SettingsPage(4))),
                        NavItem("\uE81C", "#B45309", "事件日志", settingsIndex == 2, () => nav.Navigate(new AppRoute.SettingsPage(2))),
                        NavItem("\uE774", "#0EA5E9", "nping 设置", settingsIndex == 5, () => nav.Navigate(new AppRoute.SettingsPage(5))),
                        SectionLabel("其他"),
                        NavItem("\uE946", "#6B7280", "关于", aboutActive, () => nav.Navigate(AppRoute.About.Instance)),
                        NavItem("\uE896", "#0EA5E9", "检查更新", checkUpdatesActive, () => nav.Navigate(AppRoute.CheckUpdates.Instance)),
                        NavItem("\uE77B", "#64748B", "切换账号", false, () =>
                        {
                            // Logout is not awaited. The window shrinks and the stack resets to
                            // Login right away, while the logout task runs on.
                            TheServices.Session.LogoutWithRuntimeAsync();
                            TheServices.Window.EnterLoginSize();
                            nav.Reset(AppRoute.Login.Instance);
                        }),
                        NavItem("\uE7E8", "#DC2626", "退出程序", false, RequestExitApp))
                    .Margin(0, 2, 0, 0);

                // Three rows: toggle, scrollable items, and the status row pinned at the bottom.
                // The 30-pixel top margin keeps the nav below the title bar strip.
                return Border(
                        Grid(Array.Empty<GridSize>(), new[] { GridSize.Auto, GridSize.Star(1), GridSize.Auto },
                            toggleButton.Grid(0, 0),
                            VScroll.Viewer(navItems).Grid(1, 0),
                            statusRow.Grid(2, 0)))
                    .Width(navWidth)
                    .HAlign(HorizontalAlignment.Left)
                    .VAlign(VerticalAlignment.Stretch)
                    .Margin(0, 30, 0, 0)
                    .Background(Col.Of("#C8EFF4F9"))
                    .BorderBrush(Col.Of("#E5E5E5"))
                    .BorderThickness(0, 0, 1, 0);
            }

            // A single-cell grid, where later children draw over earlier ones: content, title bar
            // strip, brand and controls, app menu, side nav, edge overlay, user popover, dialogs
            // and toasts. The side nav comes after the menu popover in this order. The title bar
            // pieces are left out on the splash route.
            var root = Grid(
                Array.Empty<GridSize>(),
                Array.Empty<GridSize>(),
                contentGrid,
                When(!isSplash, () => TitleBarStrip(isFullScreen, startWindowDrag)),
                When(!isSplash, () => TitleBarBrand(!isFullScreen && isLoggedIn)),
                When(!isSplash, () => TitleBarControls(!isFullScreen && isLoggedIn, OpenUserPopover, () => setMenuOpen(true))),
                When(menuOpen && !isFullScreen && isLoggedIn, () => VPopover.Layer(
                    BuildAppMenu(nav, menuCardRef, () => setMenuOpen(false)),
                    () => setMenuOpen(false),
                    HorizontalAlignment.Right, VerticalAlignment.Top, 34, 45, 0, 0, "app-menu")),
                When(showSideNav, () => BuildSideNav(navCollapsed)),
                // 边缘引擎：首启进度态 / 启动失败 / 停止 / 重启覆盖全应用。
                When(needRestartOverlay, BuildEdgeStatusOverlay),
                When(userPopOpen && isLoggedIn && !isFullScreen, () => VPopover.Layer(
                    BuildUserPopover(),
                    () => setUserPopOpen(false),
                    HorizontalAlignment.Right, VerticalAlignment.Top, 34, 92, 0, 0, "user-popover")),
                // 全局关闭询问浮窗
                When(closeAskOpen, () => Factories.Component<ClosePreferenceDialog, ClosePreferenceProps>(new ClosePreferenceProps((action, remember) =>
                    {
                        setCloseAskOpen(false);
                        TheServices.Window.ApplyCloseAction(action, remember);
                    }, () => setCloseAskOpen(false)))),
                When(billing.PaymentVisible, () => Factories.Component<PaymentModal>()),
                When(updates.DialogOpen, () => Factories.Component<UpdateDialog>()),
                When(!isSplash && !isLogin && isLoggedIn, () => Factories.Component<NetworkQualityToast>()),
                When(!isSplash && !isLogin && isLoggedIn, () => Factories.Component<VpnWarningToast>()),
                When(!isSplash && !isLogin && isLoggedIn, () => Factories.Component<NetworkRecoveryOverlay>()),
                When(!isSplash && !isLogin && isLoggedIn, () => Factories.Component<EdgeRestartOverlay>()),
                Factories.Component<VConfirmDialog>(),
                Factories.Component<ConnectionLogOverlay>(),
                Factories.Component<VToast>()
            );

            // The Mica backdrop and the requested theme are applied to the root on every render.
            // ThemeService.Version in the dependency array rebuilds the tree when the theme
            // changes.
            return root.Backdrop(BackdropKind.Mica).RequestedTheme(ThemeService.ElementTheme);
        }, new object?[] { closeAskOpen, userPopOpen, walletLoading, nodeCount, userNodeId, menuOpen, ThemeService.Version });
    }

    /// <summary>
    /// Runs the action on a one-shot 1000 ms dispatcher timer. The timer is stopped inside Tick, so
    /// the action runs once. If the current thread has no dispatcher queue, the action runs at once
    /// and synchronously.
    /// </summary>
    private static void AfterExpand(Action action)
    {
        var queue = DispatcherQueue.GetForCurrentThread();
        if (queue == null)
        {
            action();
            return;
        }
        var timer = queue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1000);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            TheServices.Log.Info("[shell] 舒展动画落定，切换进入组列表");
            action();
        };
        timer.Start();
    }

    /// <summary>
    /// Maps each route to its page element. A route not listed here renders a plain "404" text with
    /// an automation name tests can find.
    /// </summary>
    private static Element MapRoute(NavigationHandle<AppRoute> nav, AppRoute route)
    {
        switch (route)
        {
            case AppRoute.Splash:
                // The splash completion callback first sizes the window for the session state. A
                // logged-in user goes to Home after the AfterExpand delay, with the heartbeat
                // started and auto-connect run with true. Otherwise the stack resets to Login at
                // once, with no delay.
                return Factories.Component<SplashPage, SplashProps>(new SplashProps(() =>
                {
                    if (TheServices.Session.IsLoggedIn())
                        TheServices.Window.RestoreMainWindowSize();
                    else
                        TheServices.Window.EnterLoginSize();
                    if (TheServices.Session.IsLoggedIn())
                    {
                        AfterExpand(() =>
                        {
                            nav.Reset(AppRoute.Home.Instance);
                            TheServices.Heartbeat.Start();
                            TheServices.GroupConnection.InitAutoConnectAsync(true);
                        });
                        return;
                    }
                    nav.Reset(AppRoute.Login.Instance);
                }));
            case AppRoute.Login:
                // After a successful login: a 2-second success toast, then the window is restored
                // to main size. Home, the heartbeat and the optional auto-connect wait for the
                // AfterExpand timer. The HomeAutoConnect flag is cleared before auto-connect
                // starts, so it is used only once.
                return Factories.Component<LoginPage, LoginRootProps>(new LoginRootProps(() =>
                {
                    TheServices.Toasts.Success(I18n.T("login.success"), null, 2000, false);
                    TheServices.Window.RestoreMainWindowSize();
                    AfterExpand(() =>
                    {
                        nav.Reset(AppRoute.Home.Instance);
                        TheServices.Heartbeat.Start();
                        if (TheServices.UIState.HomeAutoConnect)
                        {
                            TheServices.UIState.ClearHomeAutoConnect();
                            TheServices.GroupConnection.InitAutoConnectAsync(false);
                        }
                    });
                }));
            case AppRoute.Home:
                // Home gets a plain navigate callback for opening other routes, and the same
                // logout sequence as the side nav's switch-account item.
                return Factories.Component<HomePage, HomeProps>(new HomeProps(
                    r => nav.Navigate(r),
                    () =>
                    {
                        TheServices.Session.LogoutWithRuntimeAsync();
                        TheServices.Window.EnterLoginSize();
                        nav.Reset(AppRoute.Login.Instance);
                    }));
            case AppRoute.DnetList dnet:
                // The group's id, name and hash travel inside the route value itself. Back pops to
                // the previous route.
                return Factories.Component<DnetListPage, DnetListProps>(new DnetListProps(
                    dnet.GroupId, dnet.GroupName, dnet.GroupHash, () => nav.GoBack()));
            case AppRoute.SettingsPage settings:
                return BuildSettingsPage(settings.PageIndex);
            case AppRoute.About:
                return Border(VScroll.Viewer(Factories.Component<AboutShell, AboutShellProps>(new AboutShellProps(true)))
                        .Padding(0, 12, 8, 12))
                    .Background(Col.Of("#00FFFFFF"));
            case AppRoute.CheckUpdates:
                return Border(VScroll.Viewer(Factories.Component<CheckUpdatesPage>())
                        .Padding(0, 12, 8, 12))
                    .Background(Col.Of("#00FFFFFF"));
            case AppRoute.MyDevices:
                return Factories.Component<MyDevicesPage, MyDevicesProps>(new MyDevicesProps(() => nav.GoBack()));
            default:
                return TextBlock("404").AutomationName("route-not-found");
        }
    }

    /// <summary>
    /// Indices 3 and 4, the route-table and ARP items in the side nav, get a narrow padding with a
    /// right gutter. Every other settings page gets 24 by 16 padding. The content always sits in
    /// its own vertical scroll viewer.
    /// </summary>
    private static Element BuildSettingsPage(int index)
    {
        var compact = index is 3 or 4;
        var content = VScroll.Viewer(SettingsShell.BuildContent(index));
        var padded = compact ? content.Padding(0, 12, 8, 12) : content.Padding(24, 16, 24, 16);
        return Border(padded).Background(Col.Of("#00FFFFFF"));
    }

    /// <summary>
    /// Builds a new diagonal gradient on each call, from the top-left to the bottom-right corner of
    /// the element. Dark mode uses three stops and light mode four. All stops have alpha 230, so
    /// the Mica backdrop shows through slightly.
    /// </summary>
    private static Brush BuildHomeBackdrop()
    {
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
        };
        if (ThemeService.IsDark)
        {
            brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(230, 10, 37, 64), Offset = 0 });
            brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(230, 20, 48, 85), Offset = 0.5 });
            brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(230, 30, 42, 74), Offset = 1 });
        }
        else
        {
            brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(230, 219, 234, 254), Offset = 0 });
            brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(230, 224, 242, 254), Offset = 0.35 });
            brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(230, 237, 233, 254), Offset = 0.7 });
            brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(230, 240, 249, 255), Offset = 1 });
        }
        return brush;
    }

    /// <summary>
    /// A 30-pixel strip across the top of the window. A transparent brush, unlike no brush, still
    /// takes pointer presses in XAML, so the empty strip can start drags and double-clicks.
    /// </summary>
    private Element TitleBarStrip(bool transparent, Action startWindowDrag)
    {
        return VStack(0)
            .Height(30)
            .Background(ThemeService.IsDark ? Col.Of("#E6000000") : "#00FFFFFF")
            .VAlign(VerticalAlignment.Top)
            .OnPointerPressed((_, e) => HandleTitleBarPressed(e, startWindowDrag));
    }

    /// <summary>
    /// Only left presses count. A second press less than DoubleClickWindowMs after the first
    /// toggles maximize and restore, and resets the timestamp. Example: presses at ticks 1000 and
    /// 1300 toggle (300 &lt; 400), while 1000 and 1500 (500) are two separate drags. A single press
    /// records its time and starts a drag, unless the window is maximized.
    /// </summary>
    private void HandleTitleBarPressed(PointerRoutedEventArgs e, Action startWindowDrag)
    {
        // Passing null to GetCurrentPoint gives the point relative to the window. Only its button
        // state is read here.
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        var appWindow = Host?.OwningWindow?.AppWindow;
        if (appWindow == null) return;
        var presenter = appWindow.Presenter as OverlappedPresenter;
        var now = Environment.TickCount64;
        if (now - _lastTitlebarPressAt < DoubleClickWindowMs)
        {
            _lastTitlebarPressAt = 0;
            // If the presenter is not an OverlappedPresenter, a double click still resets the
            // timer but changes nothing.
            if (presenter != null)
            {
                if (presenter.State == OverlappedPresenterState.Maximized)
                    presenter.Restore();
                else
                    presenter.Maximize();
            }
            return;
        }
        _lastTitlebarPressAt = now;
        // The first press of a double click has already started a drag by the time the second
        // press toggles the window.
        if (presenter != null && presenter.State == OverlappedPresenterState.Maximized) return;
        startWindowDrag();
    }

    private static string TitlebarIconForeground => Col.Tt("#99075985");

    /// <summary>
    /// Builds the right-hand title bar row. Billing tag, cloud console button and user button
    /// appear only when showUserEntry is true. Minimize, maximize and close always appear, in that
    /// order from left to right.
    /// </summary>
    private static Element TitleBarControls(bool showUserEntry, Action openUserPopover, Action openMenu)
    {
        var items = new List<Element>();
        if (showUserEntry)
        {
            var billing = TheServices.Billing;
            if (billing.ShouldShowTitlebarTag)
            {
                // Only the "ok" tone is green here. "expiring" and "expired" both use red text,
                // though their icons differ and the popover capsule uses amber for "expiring".
                var isOk = billing.TitlebarTone == "ok";
                var toneColor = isOk ? "#16A34A" : "#DC2626";
                var capHoverBg = isOk ? "#ECFDF5" : "#FEF2F2";
                Element toneIcon = billing.TitlebarTone switch
                {
                    "expired" => VIcon.Svg("pi--exclamation-circle", 10, toneColor, null),
                    "expiring" => VIcon.Svg("pi--clock", 10, toneColor, null),
                    _ => VIcon.Svg("pi--crown", 10, toneColor, null),
                };
                items.Add(Button(
                        HStack(4,
                            toneIcon.VAlign(VerticalAlignment.Center),
                            TextBlock(billing.TitlebarCompactText).FontSize(11).SemiBold().Foreground(toneColor).VAlign(VerticalAlignment.Center)),
                        () =>
                        {
                            // Resets the payment order before opening payment, the same order of
                            // calls the popover capsule uses.
                            billing.ResetPaymentOrder();
                            billing.OpenPayment();
                        })
                    .Height(20)
                    .Padding(6, 0, 6, 0)
                    .CornerRadius(4)
                    .AutomationName("billing-titlebar-tag")
                    .ToolTip(billing.TitlebarText + "，点击续费")
                    .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF"))
                        .Set("ButtonBackgroundPointerOver", capHoverBg)
                        .Set("ButtonBackgroundPressed", capHoverBg)
                        .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                        .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                        .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF"))));
            }

            items.Add(TitlebarIconButton(
                VIcon.Svg("fluent--cloud-desktop-20-filled", 16, Col.Tt("#075985"), 0.6),
                "cloud-console-button",
                I18n.T("titlebar.cloudConsole"),
                OpenCloudConsole));

            // The display name is read once per render of the controls. The user store
            // subscription in Render rebuilds this when the user changes.
            var displayName = TheServices.Users.Current.DisplayName;
            items.Add(Button(
                    HStack(8,
                        VIcon.Svg("lets-icons--user-box-duotone", 20, Col.Tt("#075985"), 0.6),
                        TextBlock(displayName).FontSize(14).Foreground(Col.Tt("#075985")).VAlign(VerticalAlignment.Center)),
                    openUserPopover)
                .Padding(8, 0, 8, 0)
                .Height(30)
                .CornerRadius(0)
                .Margin(0, 0, 8, 0)
                .AutomationName("user-info-button")
                .ToolTip(I18n.T("titlebar.userTooltip", displayName))
                .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF"))
                    .Set("ButtonBackgroundPointerOver", ThemeTokens.TitlebarHover)
                    .Set("ButtonBackgroundPressed", ThemeTokens.TitlebarPressed)
                    .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF"))));
        }

        items.Add(CaptionButton(
            VIcon.Svg("fluent--subtract-20-filled", 14, Col.Tt("#334155"), null),
            "minimize-button",
            I18n.T("titlebar.minimize"),
            () =>
            {
                // Pattern matching against OverlappedPresenter makes the button do nothing when
                // Host, the window or the presenter is missing.
                if (Host?.OwningWindow?.AppWindow?.Presenter is OverlappedPresenter presenter)
                {
                    presenter.Minimize();
                }
            }));
        items.Add(CaptionButton("\uE922", "maximize-button", I18n.T("titlebar.maximize"), () =>
        {
            if (Host?.OwningWindow?.AppWindow?.Presenter is OverlappedPresenter presenter)
            {
                if (presenter.State == OverlappedPresenterState.Maximized)
                    presenter.Restore();
                else
                    presenter.Maximize();
            }
        }));
        // Close does not close the window directly. It calls the window service's RequestClose.
        items.Add(CaptionCloseButton());

        return HStack(0, items.ToArray())
            .HAlign(HorizontalAlignment.Right)
            .VAlign(VerticalAlignment.Top)
            .Height(30);
    }

    /// <summary>
    /// Opens a fixed web address in the default browser through shell execution. A failure to
    /// launch is logged and nothing else happens.
    /// </summary>
    private static void OpenCloudConsole()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://console.cloudlan.example") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            TheServices.Log.Error(ex, "[titlebar] 打开云控制台失败");
        }
    }

    private static void OpenLogDirectory()
    {
        try
        {
            // EnsureDir is called first, so the shell always opens an existing log directory.
            Process.Start(new ProcessStartInfo(AppPaths.EnsureDir(AppPaths.LogsDir)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            TheServices.Log.Error(ex, "[titlebar] 打开日志目录失败");
        }
    }

    /// <summary>
    /// The confirm text depends on whether the connection list has entries. ExitApp runs only if
    /// the user confirms the warning dialog.
    /// </summary>
    private static void RequestExitApp()
    {
        var hasConnections = TheServices.Connections.Current.ConnectList.Count > 0;
        var title = hasConnections ? I18n.T("exitConfirm.autoConnectTitle") : I18n.T("exitConfirm.title");
        var message = hasConnections ? I18n.T("exitConfirm.autoConnectMessage") : I18n.T("exitConfirm.message");
        TheServices.Confirm.Require(title, message, "确定", ConfirmTone.Warn, null, TheServices.Window.ExitApp, null);
    }

    /// <summary>
    /// Each menu item closes the menu before running its action, so the popover is gone before any
    /// navigation or dialog. The label is part of each automation name, so it changes with the
    /// language.
    /// </summary>
    private static Element BuildAppMenu(NavigationHandle<AppRoute> nav, ElementRef cardRef, Action closeMenu)
    {
        Element MenuItem(string glyph, string label, Action onClick, string? iconColor = null)
        {
            return Button(
                    HStack(8,
                            TextBlock(glyph).FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(14)
                                .Foreground(Col.Tt(iconColor ?? "#475569"))
                                .VAlign(VerticalAlignment.Center),
                            TextBlock(label).FontSize(13).Foreground(Col.Tt("#1E293B")).VAlign(VerticalAlignment.Center))
                        .HAlign(HorizontalAlignment.Stretch)
                        .VAlign(VerticalAlignment.Center),
                    () =>
                    {
                        closeMenu();
                        onClick();
                    })
                .Height(30)
                .Padding(12, 0, 12, 0)
                .CornerRadius(4)
                .HAlign(HorizontalAlignment.Stretch)
                .HorizontalContentAlignment(HorizontalAlignment.Stretch)
                .AutomationName("app-menu-" + label)
                .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#EEF2F7"))
                    .Set("ButtonBackgroundPressed", Col.Of("#E2E8F0"))
                    .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));
        }

        return Border(
                VStack(0,
                        MenuItem("\uE946", I18n.T("titlebar.about"), () => nav.Navigate(AppRoute.About.Instance)),
                        MenuItem("\uE74A", I18n.T("titlebar.menuItems.checkUpdates"), () => nav.Navigate(AppRoute.CheckUpdates.Instance)),
                        MenuItem("\uE713", I18n.T("titlebar.menuItems.preference"), SettingsWindowService.OpenSettings),
                        MenuItem("\uE8F1", I18n.T("titlebar.menuItems.systemEvents"), () => SettingsWindowService.OpenSettingsPage(2)),
                        MenuItem("\uE8B7", OpenLogDirectoryLabel, OpenLogDirectory),
                        MenuItem("\uE90F", I18n.T("titlebar.menuItems.diagnosticTools"), () => SettingsWindowService.OpenSettingsPage(1)),
                        Border(Empty()).Height(1).Margin(8, 4, 8, 4).Background(Col.Of("#E2E8F0")),
                        MenuItem("\uE77B", I18n.T("titlebar.menuItems.exitAccount"), () =>
                        {
                            TheServices.Session.LogoutWithRuntimeAsync();
                            TheServices.Window.EnterLoginSize();
                            nav.Reset(AppRoute.Login.Instance);
                        }),
                        MenuItem("\uE7E8", I18n.T("tray.exitApp"), RequestExitApp, "#DC2626"))
                    .Padding(4)
                    .Background(Col.Of("#FFFFFF"))
                    .BorderBrush(Col.Of("#E2E8F0"))
                    .BorderThickness(1)
                    .CornerRadius(6)
                    .Width(196)
                    .Ref(cardRef))
            .Background(Col.Of("#E9EDF3"))
            .BorderBrush(Col.Of("#D9DFE8"))
            .BorderThickness(1)
            .CornerRadius(7)
            .Padding(1);
    }

    /// <summary>
    /// Wraps a font glyph in a 10-point FontIcon and hands it to the element overload below.
    /// </summary>
    private static Element CaptionButton(string glyph, string automationName, string tooltip, Action onClick)
    {
        return CaptionButton(Icon(FontIcon(glyph, null, 10)), automationName, tooltip, onClick);
    }

    /// <summary>
    /// Same 43 by 30 caption shape as CaptionButton, but it also pins the foreground brushes for
    /// every pointer state. It keeps the default border thickness.
    /// </summary>
    private static Element TitlebarIconButton(Element iconContent, string automationName, string tooltip, Action onClick)
    {
        return Button(iconContent, onClick)
            .Width(43)
            .Height(30)
            .Padding(0)
            .CornerRadius(0)
            .AutomationName(automationName)
            .ToolTip(tooltip)
            .Resources(r => r.Set("ButtonForeground", TitlebarIconForeground)
                .Set("ButtonForegroundPointerOver", TitlebarIconForeground)
                .Set("ButtonForegroundPressed", TitlebarIconForeground)
                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", ThemeTokens.TitlebarHover)
                .Set("ButtonBackgroundPressed", ThemeTokens.TitlebarPressed)
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));
    }

    private static Element CaptionButton(Element iconContent, string automationName, string tooltip, Action onClick)
    {
        return Button(iconContent, onClick)
            .Width(43)
            .Height(30)
            .Padding(0)
            .CornerRadius(0)
            .AutomationName(automationName)
            .ToolTip(tooltip)
            .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", ThemeTokens.TitlebarHover)
                .Set("ButtonBackgroundPressed", ThemeTokens.TitlebarPressed)
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))
            .Set(b => b.BorderThickness = new Thickness(0));
    }

    /// <summary>
    /// Stacks a dark and a light copy of the close icon in one cell, with the light copy hidden.
    /// Pointer enter and exit swap their opacity, so the icon turns white over the close-hover
    /// background.
    /// </summary>
    private static Element CaptionCloseButton()
    {
        return Button(
                Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                    VIcon.Svg("fluent--dismiss-20-filled", 14, Col.Tt("#334155"), null)
                        .AutomationName("close-icon-dark")
                        .Grid(0, 0),
                    VIcon.Svg("fluent--dismiss-20-filled", 14, Col.Tt("#FFFFFF"), null)
                        .AutomationName("close-icon-light")
                        .Opacity(0)
                        .Grid(0, 0)),
                () => TheServices.Window.RequestClose())
            .Width(43)
            .Height(30)
            .Padding(0)
            .CornerRadius(0)
            .AutomationName("close-button")
            .ToolTip(I18n.T("titlebar.close"))
            .OnPointerEntered((s, _) => SetCloseLightIcon(s, true))
            .OnPointerExited((s, _) => SetCloseLightIcon(s, false))
            .Resources(r => r.Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", ThemeTokens.CloseHover)
                .Set("ButtonBackgroundPressed", ThemeTokens.ClosePressed)
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")))
            .Set(b => b.BorderThickness = new Thickness(0));
    }

    /// <summary>
    /// Pointer events arrive with an object sender. Only a FrameworkElement is walked; any other
    /// sender is ignored.
    /// </summary>
    private static void SetCloseLightIcon(object sender, bool hovered)
    {
        if (sender is FrameworkElement element)
        {
            ToggleCloseIcons(element, hovered);
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first from the button and matches the two icon copies by
    /// automation name. It only finds icons that render as Image controls, and it sets both
    /// opacities the opposite way round.
    /// </summary>
    private static void ToggleCloseIcons(DependencyObject node, bool hovered)
    {
        if (node is Microsoft.UI.Xaml.Controls.Image image)
        {
            var name = AutomationProperties.GetName(image);
            if (name == "close-icon-dark")
            {
                image.Opacity = hovered ? 0 : 1;
            }
            if (name == "close-icon-light")
            {
                image.Opacity = hovered ? 1 : 0;
            }
        }
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            ToggleCloseIcons(VisualTreeHelper.GetChild(node, i), hovered);
        }
    }

    /// <summary>
    /// The logo, title and version badge do not take hit tests, so presses on them fall through to
    /// the strip below and can still drag the window. The update control is shown only when the
    /// caller passes true.
    /// </summary>
    private static Element TitleBarBrand(bool showUpdateEntry)
    {
        return HStack(8,
                Image(AssetUri("logo_icon.png"))
                    .Width(20)
                    .Height(20)
                    .VAlign(VerticalAlignment.Center)
                    .AccessibilityHidden()
                    .IsHitTestVisible(false),
                HStack(4,
                    TextBlock("CLOUDLAN").FontSize(14).VAlign(VerticalAlignment.Center).IsHitTestVisible(false),
                    Border(TextBlock(AppTheme.AppVersion + " Beta").FontSize(12).Foreground(Col.Tt("#FFFFFF")).VAlign(VerticalAlignment.Center))
                        .Background(ThemeTokens.BrandBadge)
                        .CornerRadius(6)
                        .Padding(8, 2, 8, 2)
                        .VAlign(VerticalAlignment.Center)
                        .IsHitTestVisible(false),
                    When(showUpdateEntry, () => Factories.Component<TitlebarUpdateControl>())))
            .HAlign(HorizontalAlignment.Left)
            .VAlign(VerticalAlignment.Top)
            .Height(30)
            .Margin(12, 0, 0, 0);
    }

    /// <summary>
    /// Three cases, checked in order. During a download it shows a warning toast with the
    /// whole-number progress. If an update is ready to install, it asks to restart and install.
    /// Otherwise it checks for an update in the background and prompts from there. The async
    /// helpers are not awaited, so the method returns at once.
    /// </summary>
    internal static void CheckUpdatesFromMenu()
    {
        var updates = TheServices.Updates;
        var state = updates.State;
        if (state.IsUpdating)
        {
            TheServices.Toasts.Warn(string.Format(I18n.T("updateDialog.downloading"), (int)state.DownloadProgress), null, 3000, false);
            return;
        }
        if (updates.IsReadyToRelaunch)
        {
            TheServices.Confirm.Require(
                I18n.T("titlebar.menuItems.checkUpdates"),
                I18n.T("updateDialog.downloaded"),
                I18n.T("updateDialog.restartUpdate"),
                ConfirmTone.Warn,
                () =>
                {
                    updates.InstallReadyUpdate();
                    return Task.CompletedTask;
                },
                null,
                null);
            return;
        }

        // Starts the download. Only when it succeeds and the AutoUpdate setting is off does it ask
        // to restart and install; with AutoUpdate on no dialog is shown.
        async Task StartUpdateAsync()
        {
            if (await updates.StartUpdateAsync() && !TheServices.Settings.Current.AutoUpdate)
            {
                TheServices.Confirm.Require(
                    I18n.T("updateDialog.downloadedTitle"),
                    I18n.T("updateDialog.downloaded"),
                    I18n.T("updateDialog.restartUpdate"),
                    ConfirmTone.Warn,
                    () =>
                    {
                        updates.InstallReadyUpdate();
                        return Task.CompletedTask;
                    },
                    null,
                    null);
            }
        }

        async Task CheckAndPromptAsync()
        {
            await updates.CheckAsync(false);
            var checkedState = updates.State;
            // A non-empty Error means the check failed. Otherwise ShowUpdateButton decides between
            // the "latest" toast and the new-version prompt.
            if (checkedState.Error.Length > 0)
            {
                TheServices.Toasts.Warn(checkedState.Error, null, 3000, false);
            }
            else if (!updates.ShowUpdateButton)
            {
                TheServices.Toasts.Info(I18n.T("updateDialog.latest"), null, 3000, false);
            }
            else
            {
                // The notes have their heading marks stripped. If nothing is left, a localized
                // placeholder takes their place in the confirm body.
                var notes = StripNotes(checkedState.Notes);
                TheServices.Confirm.Require(
                    string.Format(I18n.T("updateDialog.newVersionTitle"), checkedState.Version),
                    notes.Length > 0 ? notes : I18n.T("updateDialog.noNotes"),
                    I18n.T("updateDialog.confirmUpdate"),
                    ConfirmTone.Warn,
                    () =>
                    {
                        // The download starts without waiting, so the confirm callback returns a
                        // completed task at once.
                        _ = StartUpdateAsync();
                        return Task.CompletedTask;
                    },
                    null,
                    null);
            }
        }

        _ = CheckAndPromptAsync();
    }

    /// <summary>
    /// Removes every run of '#' and the whitespace after it, wherever it appears, then trims. For
    /// example "## Fixes\n- a" becomes "Fixes\n- a", and "issue #12" becomes "issue 12". Null
    /// becomes an empty string.
    /// </summary>
    private static string StripNotes(string notes)
    {
        return Regex.Replace(notes ?? "", "#+\\s*", "").Trim();
    }

    /// <summary>
    /// Strings of 12 characters or fewer come back unchanged. Longer ones keep their first and last
    /// six characters around "...". For example "1234567890ABCDEF" (16 characters) becomes
    /// "123456...ABCDEF".
    /// </summary>
    private static string OriginalText(string txt)
    {
        if (string.IsNullOrEmpty(txt) || txt.Length <= 12)
        {
            return txt;
        }
        return txt.Substring(0, 6) + "..." + txt.Substring(txt.Length - 6);
    }

    /// <summary>
    /// Reads the UI state directly, not the snapshot in Render. Failure wins over restart, restart
    /// over stopping, and stopping over starting. For example, with EdgeStartFailed and
    /// AppRestarting both true, the failure view with the retry button is shown.
    /// </summary>
    private static Element BuildEdgeStatusOverlay()
    {
        var ui = TheServices.UIState.Current;
        var failed = ui.EdgeStartFailed;
        var restarting = !failed && ui.AppRestarting;
        var stopping = !failed && !ui.AppRestarting && ui.EdgeStopping;

        Element content;
        if (failed)
        {
            Element retryButton = Button(
                    TextBlock("重试").FontSize(13).Foreground(Col.Tt("#FFFFFF")),
                    () =>
                    {
                        // Retry clears the starting flag first, then runs auto-connect again with
                        // true, the same argument the splash path uses.
                        TheServices.UIState.ClearEdgeStarting();
                        TheServices.GroupConnection.InitAutoConnectAsync(true);
                    })
                .Padding(20, 8, 20, 8)
                .CornerRadius(8)
                .AutomationName("edge-overlay-retry")
                .Resources(r => r.Set("ButtonBackground", Col.Of("#1AFFFFFF"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#33FFFFFF"))
                    .Set("ButtonBackgroundPressed", Col.Of("#33FFFFFF"))
                    .Set("ButtonBorderBrush", Col.Of("#4DFFFFFF"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#4DFFFFFF"))
                    .Set("ButtonBorderBrushPressed", Col.Of("#4DFFFFFF"))
                    .Set("ButtonForeground", Col.Tt("#FFFFFFFF"))
                    .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFFFF"))
                    .Set("ButtonForegroundPressed", Col.Tt("#FFFFFFFF")));
            content = VStack(20,
                Border(VIcon.Glyph("\uE7BA", 24, "#FDA4AF").HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                    .Width(48)
                    .Height(48)
                    .CornerRadius(24)
                    .Background("#33F43F5E")
                    .BorderBrush("#66FB7185")
                    .BorderThickness(1),
                TextBlock("启动网络引擎失败").FontSize(15).SemiBold().Foreground(Col.Tt("#FFFFFF")),
                TextBlock("请检查虚拟网卡是否已启用后重试").FontSize(13).Foreground("#A6FFFFFF"),
                retryButton);
        }
        else
        {
            Element ring = Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                ProgressRing().Width(48).Height(48).Foreground(Col.Tt("#FFFFFF")).Grid(0, 0),
                VIcon.Glyph(restarting ? "\uE72C" : "\uE945", 16, "#E6FFFFFF")
                    .HAlign(HorizontalAlignment.Center)
                    .VAlign(VerticalAlignment.Center)
                    .Grid(0, 0));

            string title;
            string subtitle;
            if (restarting)
            {
                // A custom restart or stop message replaces the default title when it is not
                // empty. In the starting case, the custom message replaces the subtitle instead.
                title = ui.AppRestartMessage.Length > 0 ? ui.AppRestartMessage : "正在重启程序";
                subtitle = "请稍候，程序即将重新启动…";
            }
            else if (stopping)
            {
                title = ui.EdgeStopMessage.Length > 0 ? ui.EdgeStopMessage : "正在退出程序";
                subtitle = "正在停止网络引擎并清理资源…";
            }
            else
            {
                title = "正在启动网络引擎";
                subtitle = ui.EdgeStartMessage.Length > 0 ? ui.EdgeStartMessage : "正在初始化网络组件，请稍候…";
            }

            content = VStack(20,
                ring,
                TextBlock(title).FontSize(15).SemiBold().Foreground(Col.Tt("#FFFFFF")),
                TextBlock(subtitle).FontSize(13).Foreground("#A6FFFFFF"));
        }

        // A translucent dark layer placed at cell 0,0 of the root grid, so it covers the whole
        // window and blocks input to everything drawn before it.
        return Border(content.VAlign(VerticalAlignment.Center).HAlign(HorizontalAlignment.Center))
            .Background("#59020617")
            .Grid(0, 0);
    }

    private static void CopyToClipboard(string? text)
    {
        // Null or empty text does nothing and shows no toast. A failure while setting the
        // clipboard is logged instead of thrown.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            TheServices.Toasts.Copied("已复制");
        }
        catch (Exception ex)
        {
            TheServices.Log.Error(ex, "复制到剪贴板失败");
        }
    }

    private static string AssetUri(string name)
    {
        // Builds a file URI for a file in the Assets folder next to the application's base
        // directory.
        return new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", name)).AbsoluteUri;
    }

    /// <summary>
    /// Removes a leading '#'. With eight digits, it drops the first pair as the alpha channel. The
    /// colour is always made fully opaque. For example "#80112233" gives R 0x11, G 0x22, B 0x33 and
    /// alpha 255. Input shorter than six hex digits makes Substring or Convert.ToByte throw.
    /// </summary>
    private static Color FromHex(string hex)
    {
        var value = hex.TrimStart('#');
        if (value.Length == 8)
        {
            value = value.Substring(2);
        }
        return Color.FromArgb(255,
            Convert.ToByte(value.Substring(0, 2), 16),
            Convert.ToByte(value.Substring(2, 2), 16),
            Convert.ToByte(value.Substring(4, 2), 16));
    }

    /// <summary>
    /// The fade length for route changes in the NavigationHost built in Render.
    /// </summary>
    private static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// A small grey tile with a label over a value row. The user popover uses it for the balance
    /// and the node total.
    /// </summary>
    internal static Element InfoTile(string label, Element valueRow)
    {
        return VStack(2,
                TextBlock(label).FontSize(11).FontWeight(FontWeights.Medium).Foreground(Col.Tt("#64748B")),
                HStack(3, valueRow).VAlign(VerticalAlignment.Center))
            .Padding(8, 5, 8, 6)
            .Background(Col.Of("#E6EEF3"))
            .CornerRadius(8);
    }
}
