/*
 * Renders the detail page for one virtual LAN as a Reactor component. Render declares every piece
 * of UI state with UseState, packs the values and their setters into a RenderScope whose Build
 * method produces the element tree, and memoizes that tree against the listed state values. A
 * mount effect starts the initial load and wires window focus events, idle, blur, clock,
 * network-poll and refresh timers, and a network status handler, then returns scope.Cleanup for
 * teardown. The instance fields hold those timers, handlers and the captured window so they
 * outlive a single render. Static helpers build header chips, OS icons, link labels and
 * empty-state views, and launch ping or remote desktop for a node address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using static ZalraDex.App.Services;
using ZalraDex.Components;
using ZalraDex.Models;
using ZalraDex.Services;
using ZalraDex.Theming;
using Windows.Networking.Connectivity;
using GridLength = Microsoft.UI.Xaml.GridLength;
using GroupItem = ZalraDex.Models.GroupItem;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using ZalraDex.Localization;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// 虚拟局域网详情页：节点列表、筛选、监控计时与网络状态。
/// </summary>
internal sealed partial class DnetListPage : Component<DnetListProps>
{
    /// <summary>
    /// These colours are plain strings that never pass through Col, so they stay the same in every
    /// theme, unlike the properties below.
    /// </summary>
    private const string Emerald500 = "#10B981";
    private const string Sky500Dot = "#0EA5E9";
    private const string Emerald400Ring = "#34D399";
    private const string Green500 = "#22C55E";
    private const string Amber300Border = "#FCD34D";
    private const string Amber500Icon = "#F59E0B";
    private const string Green400 = "#4ADE80";

    private const double RowMenuWidth = 156;
    private const double RowMenuHeight = 300;

    // Theme-aware palette accessors — see Theming/Palette.cs.
    private static string Line200 => Col.Of("#E2E8F0");
    /// <summary>
    /// Each of these is a property rather than a constant, so Col runs again on every access and
    /// the result can follow the current theme. ThemeService.Version is in Render's memo
    /// dependencies so that a theme change also triggers a re-render.
    /// </summary>
    private static string Slate400 => Col.Tt("#94A3B8");
    private static string Slate500 => Col.Tt("#64748B");
    private static string Slate900 => Col.Tt("#0F172A");
    private static string Sky100 => Col.Of("#E0F2FE");
    private static string Sky700 => Col.Tt("#0284C7");
    private static string Sky50Light => Col.Of("#F0F9FF");
    private static string Sky200Badge => Col.Of("#BAE6FD");
    private static string Emerald50Bg => Col.Of("#ECFDF5");
    private static string Emerald200Border => Col.Of("#A7F3D0");
    private static string Emerald700Text => Col.Tt("#047857");
    private static string Gray200Border => Col.Of("#E5E7EB");
    private static string Gray400Icon => Col.Tt("#9CA3AF");
    private static string Gray500Text => Col.Tt("#6B7280");
    private static string GrayDot => Col.Of("#D1D5DB");
    private static string Amber50Bg => Col.Of("#FFFBEB");
    private static string Amber700Text => Col.Tt("#B45309");
    private static string Sky800 => Col.Tt("#075985");
    private static string Sky800Sub => Col.Tt("#CC075985");
    private static string GrayDotHalf => Col.Of("#809CA3AF");
    private static string Red50Bg => Col.Of("#FEF2F2");
    private static string Red100Border => Col.Of("#FEE2E2");
    private static string Red600Text => Col.Tt("#DC2626");
    private static string Amber200Border => Col.Of("#FDE68A");
    private static string RowHover => Col.Of("#F8FAFC");
    private static string RowSelected => Col.Of("#E0F2FE");
    private static string Slate100 => Col.Of("#F1F5F9");
    private static string Slate600 => Col.Tt("#475569");
    private static string Slate700 => Col.Tt("#334155");
    private static string TagSuccessBg => Col.Of("#DCFCE7");
    private static string TagSuccessFg => Col.Tt("#15803D");
    private static string TagWarnBg => Col.Of("#FEF3C7");
    private static string TagWarnFg => Col.Tt("#B45309");
    private static string TagDangerBg => Col.Of("#FEE2E2");
    private static string TagDangerFg => Col.Tt("#B91C1C");
    private static string TagContrastBg => Col.Of("#1E293B");
    private static string TagContrastFg => Col.Tt("#F8FAFC");
    private static string TagSecBg => Col.Of("#F1F5F9");
    private static string TagSecFg => Col.Tt("#64748B");
    /// <summary>tag-success 软底。</summary>
    private static string Emerald100 => Col.Of("#D1FAE5");

    /// <summary>
    /// The timers are created inside the mount effect and kept as fields so they outlive that
    /// closure. They are nullable because no timer is created when no UI dispatcher exists.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _refreshTimer;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _idleTimer;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _blurTimer;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _clockTimer;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _netTimer;
    private NetworkStatusChangedEventHandler? _netHandler;
    // 本群加入/连接流程所在窗口（捕获以消歧：勿用 Apps.ActiveWindow，它可能是别窗的详情页）
    private ReactorWindow? _window;
    /// <summary>
    /// Unlike UseState values, these are plain instance fields. They are shared by every render of
    /// this page and changing them does not cause a re-render.
    /// </summary>
    private bool _refreshBusy;
    private bool _netDown;
    private DateTime? _netErrorSince;
    private bool _disposed;
    private bool _billingResumeConnection;
    /// <summary>
    /// The mount effect points these at the RenderScope's EnterActiveMode and TouchActivity
    /// methods, so page-level code can reach the scope.
    /// </summary>
    private Action<string>? _restoreActiveAction;
    private Action? _touchActivity;
    /// <summary>
    /// _lastActivity starts at DateTime.MinValue, which means no activity has been recorded yet.
    /// </summary>
    private string _monitorMode = "active";
    private DateTime _lastActivity = DateTime.MinValue;

    /// <summary>返回该文件的 AbsoluteUri，用于 BitmapImage 赋值。</summary>
    private static string AssetUri(string name) =>
        new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", name)).AbsoluteUri;

    /// <summary>菜单项 hover 背景切换 (Slate-50 / transparent)。</summary>
    private static void SetMenuHoverBackground(object sender, bool hovered)
    {
        // Senders that are not Buttons are ignored. The hover colour is a fixed ARGB value and is
        // not routed through Col, so it does not change with the theme.
        if (sender is not Microsoft.UI.Xaml.Controls.Button b) return;
        b.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            hovered ? Windows.UI.Color.FromArgb(255,241,245,249) : Microsoft.UI.Colors.Transparent);
    }

    /// <summary>写剪贴板 + toast。空串静默跳过。</summary>
    private static void CopyText(string text)
    {
        // A null or empty string returns before the clipboard is touched, so no toast appears.
        if (string.IsNullOrEmpty(text)) return;
        // Clipboard failures are only logged. In that case the "copied" toast is skipped because
        // Toasts.Copied comes after SetContent.
        try
        {
            var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
            pkg.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
            Toasts.Copied("已复制");
        }
        catch (Exception ex) { Log.Error(ex, "复制到剪贴板失败"); }
    }

    /// <summary>
    /// Re-creates every state tuple on each render. The RenderScope built below therefore captures
    /// a snapshot of this render's values together with the setters that schedule the next render.
    /// </summary>
    public override Element Render()
    {
        var (group, setGroup) = UseState<GroupItem?>(null);
        var (loading, setLoading) = UseState(true);
        var (errMsg, setErrMsg) = UseState<string?>(null);
        var (memoTarget, setMemoTarget) = UseState<(long Uid, string Current)?>(null);
        var (ipOpen, setIpOpen) = UseState(false);
        var (roleTarget, setRoleTarget) = UseState<GroupUser?>(null);
        var (membersOpen, setMembersOpen) = UseState(false);
        var (manageOpen, setManageOpen) = UseState(false);
        var (monitorMode, setMonitorMode) = UseState("active"); // "active" | "hidden"
        var (monitorReason, setMonitorReason) = UseState("页面打开");
        var (lastRefreshAt, setLastRefreshAt) = UseState<DateTime?>(null);
        var (nextRefreshAt, setNextRefreshAt) = UseState<DateTime?>(null);
        var (clockNow, setClockNow) = UseState(DateTime.Now);
        var (ipHover, _) = UseState(false);
        // 返回按钮 hover state
        var (backHover, setBackHover) = UseState(false);
        // 网络异常按钮 hover + 持续 offline 状态
        var (netHover, setNetHover) = UseState(false);
        var (netDown, setNetDown) = UseState(false);
        // 恢复默认（uiState）按钮 hover
        var (restoreHover, setRestoreHover) = UseState(false);
        // The role filter starts on "Client" rather than null, so the first view shows only that
        // role until the user changes it.
        var (filterRoleCode, setFilterRoleCode) = UseState<string?>("Client");
        // The initial value comes from DnetListMonitor's persisted setting. It is read only when
        // the state is first created.
        var (showOnline, setShowOnlineRaw) = UseState(DnetListMonitor.LoadShowOnline());
        var (selectedOsCode, setSelectedOsCode) = UseState("all");
        var (keyword, setKeyword) = UseState("");
        var (selectedUsers, setSelectedUsers) = UseState<IReadOnlyList<string>>(Array.Empty<string>());
        var (hoveredRowId, setHoveredRowId) = UseState<string?>(null);
        var (selectedRowId, setSelectedRowId) = UseState<string?>(null);
        UseState<string?>(null);
        var (rowMenu, setRowMenu) = UseState<(DnetRow Row, double X, double Y)?>(null);
        var (npingOpen, setNpingOpen) = UseState(false);
        var (utpOn, setUtpOn) = UseState(false);
        // 表头排序: null = 后端默认; 点击列头切换.
        var (sortField, setSortField) = UseState<string?>(null);
        var (sortAsc, setSortAsc) = UseState(true);
        // 左侧筛选导轨里"操作系统"下拉菜单是否展开
        var (osMenuOpen, setOsMenuOpen) = UseState(false);
        // 左侧筛选导轨里"角色"下拉菜单
        var (roleMenuOpen, setRoleMenuOpen) = UseState(false);
        var (compactMode, setCompactMode) = UseState(false);
        // 用户筛选 Flyout 浮层展开 / 链路状态筛选 Flyout 浮层展开
        var (usersFilterOpen, setUsersFilterOpen) = UseState(false);
        var (linkFilterOpen, setLinkFilterOpen) = UseState(false);
        // 链路状态多选 (空=全部; 否则仅显示所选链路状态)
        var (selectedLinkStatuses, setSelectedLinkStatuses) = UseState<IReadOnlyList<string>>(Array.Empty<string>());
        // 监控器面板折叠状态, 初值取自持久化设置
        var (monitorCollapsed, setMonitorCollapsed) = UseState(DnetListMonitor.LoadMonitorCollapsed());
        // 成员 badge hover 弹窗状态
        var (cardsHover, setCardsHover) = UseState(false);
        // 用户资料抽屉 / 拓扑关系图弹窗
        var (drawerTarget, setDrawerTarget) = UseState<GroupNode?>(null);
        var (showTopology, setShowTopology) = UseState(false);
        var (firstJoinOpen, setFirstJoinOpen) = UseState(false);
        // 连接组网的阶段文案；空 = 未进行中。
        var (connectStage, setConnectStage) = UseState<string?>(null);
        // A GroupId that does not parse leaves groupId at 0. For example, "abc" gives 0, and the
        // scope is still built and loaded with that id.
        long.TryParse(Props.GroupId, out var groupId);
        // The scope receives both the values and the setters, so Build and its event handlers read
        // this render's state and write through the setters.
        var scope = new RenderScope
        {
            page = this, groupId = groupId,
            group = group, setGroup = setGroup, loading = loading, setLoading = setLoading, errMsg = errMsg, setErrMsg = setErrMsg,
            memoTarget = memoTarget, setMemoTarget = setMemoTarget, ipOpen = ipOpen, setIpOpen = setIpOpen,
            roleTarget = roleTarget, setRoleTarget = setRoleTarget, membersOpen = membersOpen, setMembersOpen = setMembersOpen,
            manageOpen = manageOpen, setManageOpen = setManageOpen, monitorMode = monitorMode, setMonitorMode = setMonitorMode,
            monitorReason = monitorReason, setMonitorReason = setMonitorReason, lastRefreshAt = lastRefreshAt, setLastRefreshAt = setLastRefreshAt,
            nextRefreshAt = nextRefreshAt, setNextRefreshAt = setNextRefreshAt, clockNow = clockNow, ipHover = ipHover,
            backHover = backHover, setBackHover = setBackHover, netHover = netHover, setNetHover = setNetHover,
            netDown = netDown, setNetDown = setNetDown, restoreHover = restoreHover, setRestoreHover = setRestoreHover,
            filterRoleCode = filterRoleCode, setFilterRoleCode = setFilterRoleCode, showOnline = showOnline, setShowOnlineRaw = setShowOnlineRaw,
            selectedOsCode = selectedOsCode, setSelectedOsCode = setSelectedOsCode, keyword = keyword, setKeyword = setKeyword,
            selectedUsers = selectedUsers, setSelectedUsers = setSelectedUsers, hoveredRowId = hoveredRowId, setHoveredRowId = setHoveredRowId,
            selectedRowId = selectedRowId, setSelectedRowId = setSelectedRowId, rowMenu = rowMenu, setRowMenu = setRowMenu,
            npingOpen = npingOpen, setNpingOpen = setNpingOpen, utpOn = utpOn, setUtpOn = setUtpOn,
            sortField = sortField, setSortField = setSortField, sortAsc = sortAsc, setSortAsc = setSortAsc,
            osMenuOpen = osMenuOpen, setOsMenuOpen = setOsMenuOpen, roleMenuOpen = roleMenuOpen, setRoleMenuOpen = setRoleMenuOpen,
            compactMode = compactMode, setCompactMode = setCompactMode, usersFilterOpen = usersFilterOpen, setUsersFilterOpen = setUsersFilterOpen,
            linkFilterOpen = linkFilterOpen, setLinkFilterOpen = setLinkFilterOpen,
            selectedLinkStatuses = selectedLinkStatuses, setSelectedLinkStatuses = setSelectedLinkStatuses,
            monitorCollapsed = monitorCollapsed, setMonitorCollapsed = setMonitorCollapsed, cardsHover = cardsHover, setCardsHover = setCardsHover,
            drawerTarget = drawerTarget, setDrawerTarget = setDrawerTarget, showTopology = showTopology, setShowTopology = setShowTopology,
            firstJoinOpen = firstJoinOpen, setFirstJoinOpen = setFirstJoinOpen, connectStage = connectStage, setConnectStage = setConnectStage,
        };
        // The delegate is bound to this render's scope, so each memo evaluation builds from the
        // values captured here.
        Func<RenderContext, Element> render = scope.Build;

        // The dependency array is empty, so this effect is wired once and does not re-run when
        // state changes. Its teardown is the returned scope.Cleanup.
        UseEffect(() =>
        {
            // These fields are assigned before anything else in the effect, so they are set even
            // when the no-dispatcher path returns early.
            _restoreActiveAction = scope.EnterActiveMode;
            _touchActivity = scope.TouchActivity;
            // The initial load is fire-and-forget. Loading and error state are reported through
            // the scope's setters rather than awaited here.
            _ = scope.load();
            var dq = UiDispatcher;
            // When there is no dispatcher, the method returns before any timer, window
            // subscription or network handler is created, so all of those fields stay null.
            if (dq is null) return scope.Cleanup;   // no UI thread (WinUI not running): no timers, no watches
            // This adapter ignores its window argument. The refresh timer and the network handler
            // both go through it to the scope's silent refresh.
            Task SessionLoadData(ReactorWindow? _) => scope.SilentRefreshAsync();
            // The blur timer stops itself on its first tick, which makes it one-shot, and then
            // switches the scope to light mode with reason "window-blur".
            void OnBlurTimerTick(DispatcherQueueTimer t, object a) { t.Stop(); scope.EnterLightMode("window-blur"); }
            var watch = new NetworkWatchScope { dq = dq, scope = scope };
            void RefreshNetworkState() => watch.CheckNetwork();
            ZalraDex.Services.Edge.PowerEventService.Start();

            // 进入详情后监听窗口焦点
            var win = _window ?? Apps.ActiveWindow;
            if (win is not null)
            {
                _window = win;
                win.Activated += scope.OnWindowActivated;
                win.Deactivated += scope.OnWindowDeactivated;
                win.StateChanged += scope.OnWindowStateChanged;
                // The blur timer only gets its interval and tick handler here and is not started.
                // It is created only when a window was found.
                _blurTimer = UiDispatcher?.CreateTimer();
                if (_blurTimer is not null)
                {
                    _blurTimer.Interval = DnetListMonitor.BlurLightDelay;
                    _blurTimer.Tick += OnBlurTimerTick;
                }
            }
            // The idle timer is one-shot and starts immediately. If nothing restarts it within
            // IdleTimeout, the scope enters light mode with reason "idle-timeout".
            _idleTimer = dq.CreateTimer();
            _idleTimer.Interval = DnetListMonitor.IdleTimeout;
            _idleTimer.IsRepeating = false;
            _idleTimer.Tick += (_, _) => scope.EnterLightMode("idle-timeout");
            _idleTimer.Start();
            // This repeating one-second poll lets the watch scope re-check network state even when
            // no status-change event arrives.
            _netTimer = dq.CreateTimer();
            _netTimer.Interval = TimeSpan.FromSeconds(1);
            _netTimer.Tick += watch.OnNetTimerTick;
            _netTimer.Start();

            // The refresh timer is non-repeating and re-armed in finally, so the next interval is
            // measured from the end of a refresh. If a refresh takes 3 s, the following tick comes
            // 3 s plus RefreshActiveMs after the previous one, and slow refreshes never overlap.
            _refreshTimer = UiDispatcher?.CreateTimer();
            if (_refreshTimer is not null)
            {
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(DnetListMonitor.RefreshActiveMs);
                _refreshTimer.IsRepeating = false;   // 单次, 每次 tick 后手动续期
                _refreshTimer.Tick += async (_, _) =>
                {
                    try
                    {
                        // ---- monitorMode gate (active 才实跑) ----
                        if (monitorMode != "active") { _refreshTimer?.Start(); return; }

                        // Going through SessionLoadData means a timer tick performs the same
                        // silent refresh as a network-recovery callback.
                        await SessionLoadData(null);

                        // lastRefreshAt is updated only after the awaited refresh completes
                        // without throwing.
                        setLastRefreshAt(DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps the timer alive, because the finally block still
                        // runs and re-arms it after a failed refresh.
                        Log.Error(ex, "89s timer tick");
                    }
                    finally
                    {
                        // The finally block runs on success, on failure and on the gated early
                        // return. nextRefreshAt therefore always moves to now plus the current
                        // interval before the timer restarts.
                        setNextRefreshAt(DateTime.Now.Add(_refreshTimer!.Interval));
                        _refreshTimer?.Start();
                    }
                };
                _refreshTimer.Start();
            }

            // This ticks every second into clockNow. clockNow is a memo dependency, so the page
            // re-renders once per second while mounted.
            _clockTimer = UiDispatcher?.CreateTimer();
            if (_clockTimer is not null)
            {
                _clockTimer.Interval = TimeSpan.FromSeconds(1);
                _clockTimer.Tick += (_, _) => setClockNow(DateTime.Now);
                _clockTimer.Start();
            }
            // The handler queues its work on the UI dispatcher before touching state or windows,
            // because it may be raised on a background thread.
            _netHandler = _ =>
            {
                _ = UiDispatcher?.TryEnqueue(() =>
                {
                    RefreshNetworkState();
                    var target = _window ?? Apps.ActiveWindow;
                    // A silent refresh runs only when the network reports up and a target window
                    // exists. Otherwise the state is only re-checked.
                    if (NetworkState.IsUp && target is not null)
                        _ = SessionLoadData(target);
                });
            };
            // NetworkStatusChanged is a static event, and the handler is kept in a field so the
            // same delegate instance can be removed later.
            NetworkInformation.NetworkStatusChanged += _netHandler;
            return scope.Cleanup;
        }, Array.Empty<object?>());

        // Factories.Memo rebuilds the tree only when a value in this list differs from the
        // previous render. State not listed here does not by itself force a rebuild. Props and
        // ThemeService.Version are included so a new group id or a theme switch does force one.
        return Factories.Memo(render, new object?[] {
            group, loading, errMsg, memoTarget, ipOpen, roleTarget, membersOpen, manageOpen,
            monitorMode, monitorReason, lastRefreshAt, nextRefreshAt, clockNow, ipHover,
            backHover, netHover, netDown, restoreHover, filterRoleCode,
            showOnline, selectedOsCode, keyword, selectedUsers, hoveredRowId,
            selectedRowId, rowMenu, sortField, sortAsc, osMenuOpen, roleMenuOpen,
            compactMode, usersFilterOpen, linkFilterOpen, selectedLinkStatuses,
            monitorCollapsed, cardsHover, drawerTarget, showTopology, firstJoinOpen, Props, ThemeService.Version
        });
    }

    private static string? GetContainerLookupKey(GroupNode n)
    {
        var ip = !string.IsNullOrWhiteSpace(n.IpAddress) ? n.IpAddress
            : !string.IsNullOrWhiteSpace(n.Ip) ? n.Ip : n.Memo;
        var cleaned = (ip ?? string.Empty).Trim().Split('/')[0].Trim();
        return cleaned.Length != 0 ? cleaned : null;
    }

    /// <summary>
    /// Blank input returns silently. Only strings that Uri.CheckHostName classifies as a DNS name
    /// or an IPv4/IPv6 address reach cmd.exe, and /k keeps the console open after ping ends.
    /// </summary>
    private static void OpenPingTerminal(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return;

        var host = ip.Trim();
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown) return;

        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("cmd.exe")
                {
                    Arguments = "/k ping " + host,
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "打开 Ping 终端失败");
            // Launch failures are both logged and shown as a four-second error toast with the
            // exception message.
            Toasts.Error(ex.Message, I18n.T("dnetList.toast.error"), 4000);
        }
    }

    private static void OpenNodeRemoteDesktop(string ip)
    {
        // Any whitespace or double quote rejects the address before mstsc.exe is started. A null
        // ip passes this check and produces the bare argument "/v:".
        if (ip is not null && ip.Any(c => char.IsWhiteSpace(c) || c == '"')) return;

        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("mstsc.exe")
                {
                    Arguments = "/v:" + ip
                });
            // The success toast confirms only that mstsc.exe was launched, not that a remote
            // session was established.
            Toasts.Success(
                string.Format(I18n.T("dnetList.toast.remoteDesktopConnecting"), ip),
                I18n.T("dnetList.toast.remoteDesktopOpened"),
                2600);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "打开远程桌面失败");
            Toasts.Error(ex.Message, I18n.T("dnetList.toast.remoteDesktopFailed"), 4000);
        }
    }

    /// <summary>
    /// Builds a rounded severity chip. The severity picks the background and foreground pair, and
    /// any unrecognised value falls back to the secondary palette.
    /// </summary>
    internal static Element HeaderText(string text, string severity, string? icon = null, string? tooltip = null,
                                      double fontSize = 12, string? iconSvg = null)
    {
        var (bg, fg) = severity switch
        {
            "info"     => (Sky100, Sky800),
            "success"  => (TagSuccessBg, TagSuccessFg),
            "warn"     => (TagWarnBg, TagWarnFg),
            "danger"   => (TagDangerBg, TagDangerFg),
            "contrast" => (TagContrastBg, TagContrastFg),
            _ => (TagSecBg, TagSecFg),
        };
        Element iconEl;
        // An SVG icon takes precedence over a glyph. A glyph uses the Segoe Fluent/MDL2 icon fonts
        // at size 10 in the chip's foreground colour.
        if (iconSvg is not null)
            iconEl = VIcon.Svg(iconSvg, 10, fg);
        else
            iconEl = Factories.TextBlock(icon ?? string.Empty)
                    .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                    .FontSize(10)
                    .Foreground(fg);
        // The icon and text are laid out side by side only when an icon or an SVG was supplied.
        // Otherwise the chip holds just the bold text.
        Element content = (icon is not null || iconSvg is not null)
            ? Factories.HStack(4,
                iconEl.VAlign(VerticalAlignment.Center),
                Factories.TextBlock(text).FontSize(fontSize).Bold().Foreground(fg).VAlign(VerticalAlignment.Center))
            : Factories.TextBlock(text).FontSize(fontSize).Bold().Foreground(fg);
        var chip = Factories.Border(content)
            .Background(bg).CornerRadius(4)
            .Padding(6, 2, 6, 2)
            .HAlign(HorizontalAlignment.Left)
            .VAlign(VerticalAlignment.Center);
        // The tooltip is attached only when text is given, and it opens above the chip.
        return tooltip is not null
            ? chip.ToolTip(tooltip, PlacementMode.Top)
            : chip;
    }

    /// <summary>节点操作系统图标 (windows / macos / linux / router / all，其余为 cloud)。</summary>
    internal static Element VNodeIcon(string kind, string color)
    {
        // Each kind maps to an SVG name and a size. Router uses 22 while every other kind uses 18,
        // and any unrecognised kind falls back to the cloud icon.
        var (svg, size) = kind switch
        {
            "windows"  => ("uil--windows",                      18.0),
            "macos"    => ("qlementine-icons--mac-24",         18.0),
            "linux"    => ("uim--linux",                       18.0),
            "router"   => ("material-symbols--router",        22.0),
            "all"      => ("pi--desktop",                        18.0),
            _            => ("material-symbols--cloud",         18.0),
        };
        return VIcon.Svg(svg, size, color).VAlign(VerticalAlignment.Center);
    }

    /// <summary>
    /// Container 虚拟节点小 tag: Slate-600 圆底 + 白色 cube 图标 + 1px 白边，
    /// 外层 #E2E8F0 圆环; hover 时弹出 ToolTip 显示说明文案。
    /// </summary>
    internal static Element ContainerVirtualNodeIcon() =>
        Factories.Border(
            Factories.Border(
                VIcon.Svg("mdi--cube-outline", 11, Col.Tt("#FFFFFF")).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
            )
            .Width(18).Height(18).CornerRadius(9)
            .Background(Slate600)
            .BorderBrush(Col.Of("#FFFFFF")).BorderThickness(1)
        )
        .Width(20).Height(20).CornerRadius(10)
        .Background(Col.Of("#E2E8F0"))
        .VAlign(VerticalAlignment.Center)
        .ToolTip(I18n.T("dnetList.containerNode"));

    /// <summary>链路状态 → 本地标签。</summary>
    internal static string LinkText(string value) => value switch
    {
        "direct"  => I18n.T("dnetList.direct"),
        "relay"   => I18n.T("dnetList.relay"),
        "timeout" => I18n.T("dnetList.timeOut"),
        "offline" => I18n.T("dnetList.offline"),
        "local"   => I18n.T("dnetList.location"),
        "service" => I18n.T("dnetList.linkService"),
        _         => I18n.T("dnetList.linkUnavailable"),
    };

    /// <summary>
    /// Lays out a centred empty or error state, with the visual above a title and a wrapping detail
    /// line, followed by one default button that runs the given action.
    /// </summary>
    internal static Element VState(Element visual, string title, string detail, string actionLabel, Action action)
    {
        return Factories.VStack(10,
            visual.HAlign(HorizontalAlignment.Center),
            Factories.TextBlock(title)
                .FontSize(15).SemiBold().Foreground(Slate700)
                .HAlign(HorizontalAlignment.Center),
            Factories.TextBlock(detail)
                .FontSize(12).Foreground(Slate500)
                .TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap)
                .HAlign(HorizontalAlignment.Center),
            VButton.Default(actionLabel, action).HAlign(HorizontalAlignment.Center)
        ).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);
    }

}
