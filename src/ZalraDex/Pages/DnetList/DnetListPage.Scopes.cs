/*
 * Holds the per-render state of the network list page in two nested objects. RenderScope pairs
 * each piece of hook state with its setter and adds small handlers that call those setters.
 * RenderState carries values worked out once per render, such as the current user, nodes, table
 * rows, column sizes and prebuilt dropdowns, and builds the link and delay cells from them.
 * RenderState reaches hook state only through its scope field, so scope must be assigned before
 * any member reads it or calls a setter. ToggleConnect drives the connection store and the group
 * connection service, and sets a stage label in the scope that DisconnectAsync clears.
 * QuitNodeScope binds one node to its owning scope so a quit call can use both.
 */
using System.Text.Json;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.DnetList;

/// <summary>
/// The two closures of <see cref="Render"/>: the hook state (<see cref="RenderScope"/>) and the values one render
/// computes (<see cref="RenderState"/>). The other pieces of this class hold their methods.
/// </summary>
internal sealed partial class DnetListPage
{
    internal sealed partial class RenderScope
    {
        /// <summary>
        /// Owning page: ToggleConnect reads its Props.GroupName as a fallback name and sets its
        /// billing-resume flag here.
        /// </summary>
        public required DnetListPage page;
        public long groupId;
        /// <summary>
        /// Each field pairs a current value with its setter. The setters start as null! and must be
        /// assigned before any handler below calls them, or the call throws NullReferenceException.
        /// </summary>
        public GroupItem? group; public Action<GroupItem?> setGroup = null!;
        public bool loading; public Action<bool> setLoading = null!;
        public string? errMsg; public Action<string?> setErrMsg = null!;
        /// <summary>
        /// Null when no target is chosen; otherwise it holds the user id together with its current
        /// text.
        /// </summary>
        public (long Uid, string Current)? memoTarget; public Action<(long Uid, string Current)?> setMemoTarget = null!;
        public bool ipOpen; public Action<bool> setIpOpen = null!;
        public GroupUser? roleTarget; public Action<GroupUser?> setRoleTarget = null!;
        public bool membersOpen; public Action<bool> setMembersOpen = null!;
        public bool manageOpen; public Action<bool> setManageOpen = null!;
        /// <summary>
        /// Starts at DnetListMonitor.ModeActive until its setter replaces it.
        /// </summary>
        public string monitorMode = DnetListMonitor.ModeActive; public Action<string> setMonitorMode = null!;
        public string monitorReason = string.Empty; public Action<string> setMonitorReason = null!;
        public DateTime? lastRefreshAt; public Action<DateTime?> setLastRefreshAt = null!;
        public DateTime? nextRefreshAt; public Action<DateTime?> setNextRefreshAt = null!;
        /// <summary>
        /// Has no setter here. RefreshTimeText subtracts it from nextRefreshAt, so the countdown
        /// moves only as this value is refreshed.
        /// </summary>
        public DateTime clockNow;
        /// <summary>
        /// Unlike its neighbours, this field has no paired setter in this class.
        /// </summary>
        public bool ipHover;
        public bool backHover; public Action<bool> setBackHover = null!;
        public bool netHover; public Action<bool> setNetHover = null!;
        public bool netDown; public Action<bool> setNetDown = null!;
        public bool restoreHover; public Action<bool> setRestoreHover = null!;
        public string? filterRoleCode; public Action<string?> setFilterRoleCode = null!;
        /// <summary>
        /// The raw setter only changes state. SetOnlineFilter wraps it and also saves the choice
        /// through DnetListMonitor.SaveShowOnline.
        /// </summary>
        public bool showOnline; public Action<bool> setShowOnlineRaw = null!;
        /// <summary>
        /// Starts at "all".
        /// </summary>
        public string selectedOsCode = "all"; public Action<string> setSelectedOsCode = null!;
        public string keyword = string.Empty; public Action<string> setKeyword = null!;
        public IReadOnlyList<string> selectedUsers = []; public Action<IReadOnlyList<string>> setSelectedUsers = null!;
        public string? hoveredRowId; public Action<string?> setHoveredRowId = null!;
        public string? selectedRowId; public Action<string?> setSelectedRowId = null!;
        /// <summary>
        /// The row together with the pointer coordinates where its menu was opened. ExitSelection
        /// sets it to null when asked to close the menu.
        /// </summary>
        public (DnetRow Row, double X, double Y)? rowMenu; public Action<(DnetRow Row, double X, double Y)?> setRowMenu = null!;
        public bool npingOpen; public Action<bool> setNpingOpen = null!;
        public bool utpOn; public Action<bool> setUtpOn = null!;
        public string? sortField; public Action<string?> setSortField = null!;
        public bool sortAsc; public Action<bool> setSortAsc = null!;
        public bool osMenuOpen; public Action<bool> setOsMenuOpen = null!;
        public bool roleMenuOpen; public Action<bool> setRoleMenuOpen = null!;
        public bool compactMode; public Action<bool> setCompactMode = null!;
        public bool usersFilterOpen; public Action<bool> setUsersFilterOpen = null!;
        public bool linkFilterOpen; public Action<bool> setLinkFilterOpen = null!;
        public IReadOnlyList<string> selectedLinkStatuses = []; public Action<IReadOnlyList<string>> setSelectedLinkStatuses = null!;
        public bool monitorCollapsed; public Action<bool> setMonitorCollapsed = null!;
        public bool cardsHover; public Action<bool> setCardsHover = null!;
        public GroupNode? drawerTarget; public Action<GroupNode?> setDrawerTarget = null!;
        public bool showTopology; public Action<bool> setShowTopology = null!;
        public bool firstJoinOpen; public Action<bool> setFirstJoinOpen = null!;
        /// <summary>
        /// ToggleConnect sets this to a localized starting or stopping label, and DisconnectAsync
        /// resets it to null in its finally block.
        /// </summary>
        public string? connectStage; public Action<string?> setConnectStage = null!;

        /// <summary>
        /// Builds a new element on each call: a rounded, semi-transparent square with a centred
        /// icon glyph and no handlers of its own.
        /// </summary>
        internal Element BackHoverOverlay() =>
            Border(TextBlock("\uE72B").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(16).Foreground(Col.Tt("#FFFFFF"))
                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                .Background(Col.Of("#99075985")).CornerRadius(6);

        /// <summary>
        /// Marks the event handled so it stops bubbling to parent handlers. It reads the current
        /// user's IP at press time, and a null IP copies an empty string.
        /// </summary>
        internal void OnIpPressed(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            CopyText(App.Services.Users.Current.Ip ?? string.Empty);
        }

        /// <summary>
        /// Info-style header line at size 12 with the localized waiting-for-recovery message and an
        /// icon glyph.
        /// </summary>
        internal Element ConnectingHint() =>
            HeaderText(I18n.T("dnetList.connectUnavailable.waitingRecovery"), "info", "\uE895", null, 12, null);

        /// <summary>
        /// Pressing the icon marks the event handled and switches to the online filter through
        /// SetOnlineFilter, so the choice is also saved.
        /// </summary>
        internal Element OfflineHint() =>
            TextBlock("\uE711").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(11).Foreground(Slate400)
                .VAlign(VerticalAlignment.Center)
                .ToolTip(I18n.T("dnetList.viewOnline"))
                .OnPointerPressed((_, e) => { e.Handled = true; SetOnlineFilter(true); });

        /// <summary>
        /// Overrides only the pointer-over background resource of the buttons that take these
        /// resources.
        /// </summary>
        internal void AddNpingResources(ResourceBuilder r) => r.Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"));

        /// <summary>
        /// Projects a speed point to its Value so it can be passed as a method group wherever a
        /// selector is expected.
        /// </summary>
        internal static double SpeedPointValue(NodeSpeedPoint p) => p.Value;

        internal void SetOnlineFilter(bool online)
        {
            setShowOnlineRaw(online);
            DnetListMonitor.SaveShowOnline(online);
        }

        /// <summary>
        /// Always clears the selected row. The row menu closes only when closeMenu is true, so a
        /// caller can leave an open menu in place.
        /// </summary>
        internal void ExitSelection(bool closeMenu)
        {
            setSelectedRowId(null);
            if (closeMenu) setRowMenu(null);
        }

        internal Task RefreshAsync() => load();

        /// <summary>
        /// Returns the task of SilentRefreshAsync and does no other work here.
        /// </summary>
        internal Task reconnectOperationSocket() => SilentRefreshAsync();
    }

    /// <summary>
    /// Captures the owning scope and one node so a quit handler can call QuitNodeAsync with the
    /// group id and the node's id. A null IdText is sent as an empty string.
    /// </summary>
    private sealed class QuitNodeScope
    {
        public required RenderScope Owner;
        public required GroupNode Node;

        internal Task QuitAsync() => App.Services.Home.QuitNodeAsync(Owner.groupId, Node.IdText ?? string.Empty);
    }

    internal sealed partial class RenderState
    {
        public RenderScope scope = null!;
        /// <summary>
        /// Alias of scope, so code written against state reads the same RenderScope.
        /// </summary>
        internal RenderScope state => scope;
        public UIStateSnapshot uiState = null!;
        public string me = string.Empty;
        public List<GroupNode> nodes = [];
        public string role = string.Empty;
        public bool isAdmin;
        public string? machineId;
        public string? currentNodeId;
        public string groupHash = string.Empty;
        public string displayIp = string.Empty;
        public bool light;
        /// <summary>
        /// True means the group is treated as connected. ToggleConnect then disconnects, and the
        /// link and delay cells show real values instead of "--".
        /// </summary>
        public bool toggleConnect;
        public string userIp = string.Empty;
        public bool isBillingLocked;
        public string errorMessage = string.Empty;
        public List<GroupUser> userList = [];
        public IReadOnlyList<DnetRow> tableRows = [];
        /// <summary>
        /// Passed to IsNodeExpired when a node with no route has to be shown as expired or as timed
        /// out.
        /// </summary>
        public long nowSeconds;
        public double rowHeight;
        public GridSize[] tableCols = [];
        public Element usersFilterDropdown = null!;
        public Element linkFilterDropdown = null!;
        public Element osDropdown = null!;
        public Element roleDropdown = null!;

        /// <summary>The user's node that is still joining or leaving (same rule as the home page's guard).</summary>
        internal bool IsPendingNode(GroupNode n)
        {
            // Only nodes created by the current user, or carrying that user's name, can be
            // pending. The comparison is ordinal, so case must match.
            if (!string.Equals(n.CreatedBy, me, StringComparison.Ordinal) && !string.Equals(n.UserName, me, StringComparison.Ordinal))
                return false;
            // StatusName is preferred over Status. Status text containing PROCESSING after
            // upper-casing counts as pending, for example "Processing_join".
            if ((n.StatusName ?? n.Status ?? string.Empty).ToUpperInvariant().Contains("PROCESSING")) return true;
            // Otherwise the node is pending only when StatusId is a JSON number that fits in Int32
            // and is not the one excluded code. A string, null or out-of-range id gives false.
            return n.StatusId is { ValueKind: JsonValueKind.Number } sid && sid.TryGetInt32(out var s) && s != 337;
        }

        internal void ConnectionEffect()
        {
            // Stores a start time only once: while connected and while no start time is recorded
            // yet (StartTime 0), it sets the start to now in Unix seconds.
            if (toggleConnect && App.Services.Polling.Current.InfoData.StartTime == 0)
                App.Services.Polling.SetConnectionStart(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        /// <summary>
        /// Runs the role filter over tableRows again on each call, with no caching.
        /// </summary>
        internal int CountByRole(string code) => DnetListRows.FilterRowsByRole(tableRows, code).Count();

        /// <summary>
        /// A member counts as online when any table row whose node was created by that user has
        /// ConnetStatus exactly "online". A user with no rows is offline, and a null UserName
        /// matches only rows whose CreatedBy is also null.
        /// </summary>
        internal (string Name, string Role, bool Online) ToMemberOption(GroupUser u) =>
            (u.UserName ?? string.Empty, u.Role ?? string.Empty, tableRows.Any(r =>
                string.Equals(r.Node.ConnetStatus, "online", StringComparison.Ordinal)
                && string.Equals(r.Node.CreatedBy, u.UserName, StringComparison.Ordinal)));

        internal string RefreshTimeText()
        {
            // The countdown is shown only in light mode, and only while a next refresh time is
            // known.
            if (light && scope.nextRefreshAt.HasValue)
            {
                // Remaining time is rounded up and clamped at zero. For example, with next at
                // 10:00:05.2 and now at 10:00:02, 3.2 s gives 4; a time already past gives 0.
                var seconds = Math.Max(0, (int)Math.Ceiling((scope.nextRefreshAt.Value - scope.clockNow).TotalSeconds));
                return $"{seconds}s 后刷新";
            }
            // Falls back to the last refresh time as HH:mm:ss, and to a waiting text when neither
            // time is set.
            if (scope.lastRefreshAt.HasValue)
                return "更新 " + scope.lastRefreshAt.Value.ToString("HH:mm:ss");
            return "等待刷新";
        }

        internal void OnCopyIpPressed(object sender, PointerRoutedEventArgs e)
        {
            // Copies userIp captured for this render, whereas OnIpPressed reads the user store at
            // the moment of the press.
            e.Handled = true;
            CopyText(userIp);
        }

        /// <summary>
        /// Red tip showing errorMessage, trimmed with an ellipsis at 280 px wide; the full text
        /// appears in a tooltip below it.
        /// </summary>
        internal Element NotJoinedTip() =>
            HStack(6,
                    TextBlock("\uE7BA").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(16).Foreground(Red600Text).VAlign(VerticalAlignment.Center),
                    TextBlock(errorMessage).FontSize(12).SemiBold().Foreground(Red600Text).VAlign(VerticalAlignment.Center).TextTrimming(TextTrimming.CharacterEllipsis))
                .Background(Red50Bg)
                .BorderBrush(Red100Border)
                .BorderThickness(1)
                .Padding(8, 4, 8, 4)
                .CornerRadius(6)
                .VAlign(VerticalAlignment.Center)
                .MaxWidth(280)
                .ToolTip(errorMessage, PlacementMode.Bottom);

        internal void ToggleConnect()
        {
            // Without a group hash the press does nothing.
            if (string.IsNullOrEmpty(groupHash)) return;
            // When billing is locked, it flags the page to resume the connection and opens
            // payment. The loading flag and stage are left untouched.
            if (isBillingLocked)
            {
                scope.page._billingResumeConnection = true;
                App.Services.Billing.OpenPayment();
                return;
            }
            var connections = App.Services.Connections;
            // Loading is set before the branch. The disconnect path clears it in DisconnectAsync;
            // the connect path does not clear it here and hands the store to the callbacks built
            // below.
            connections.SetConnectionLoading(groupHash, true);
            if (toggleConnect)
            {
                scope.setConnectStage(I18n.T("dnetList.connectionStage.stopping"));
                // Fire-and-forget: the task is discarded, so the press handler returns at once.
                _ = DisconnectAsync(connections);
                return;
            }
            scope.setConnectStage(I18n.T("dnetList.connectionStage.starting"));
            var callbacks = new ConnectionCallbacks { connections = connections, scope = this };
            // Passes a copy of the node list and the first node that IsCurrentNode accepts. The
            // name falls back to the page's GroupName prop when the group or its NameText is null.
            _ = App.Services.GroupConnection.StartConnectionAsync(new StartConnectionOptions(
                groupHash, scope.group?.NameText ?? scope.page.Props.GroupName, nodes.ToList(), nodes.FirstOrDefault(IsCurrentNode),
                false, false, callbacks.OnConnected, callbacks.OnFailed));
        }

        private async Task DisconnectAsync(ConnectionStore connections)
        {
            // The finally block clears the loading flag and the stage even when the disconnect
            // throws; that exception then stays in the discarded task.
            try
            {
                await App.Services.GroupConnection.DisconnectGroupAsync(groupHash);
            }
            finally
            {
                connections.SetConnectionLoading(groupHash, false);
                scope.setConnectStage(null);
            }
        }

        internal Element BuildLinkCell(DnetRow row)
        {
            var node = row.Node;
            // Requires a non-empty userIp, so an empty IP never matches nodes whose IpAddress is
            // also empty.
            var isSelf = !string.IsNullOrEmpty(userIp) && string.Equals(node.IpAddress, userIp, StringComparison.Ordinal);
            var isServer = node.RoleNormalized is "OVC" or "OVR";

            // Order matters. A disconnected group shows "--", then an offline node, then a node
            // with no route that is not self (expired or timed out). Non-server peers show direct,
            // relay or "--"; the user's own non-server row shows location.
            if (!toggleConnect)
                return HeaderText("--", "secondary", null, null, 12, null);
            if (node.IsNodeOffline)
                return HeaderText(I18n.T("dnetList.offline"), "secondary", null, null, 12, "pi--circle-off");
            if (string.IsNullOrEmpty(node.Nexthop) && !node.IsP2p && !isSelf)
            {
                if (node.IsNodeExpired(nowSeconds))
                    return HeaderText(I18n.T("dnetList.expired"), "warn", null, null, 12, "pi--ban");
                return HeaderText(I18n.T("dnetList.timeOut"), "danger", null, null, 12, "pi--clock");
            }
            if (!isServer && !isSelf)
            {
                if (node.IsP2p)
                    return HeaderText(I18n.T("dnetList.direct"), "success", null, null, 12, "pi--arrow-right-arrow-left");
                if (!string.IsNullOrEmpty(node.Nexthop))
                {
                    var hopInfo = DnetListRows.GetNextHopInfo(node);
                    // The hop info is passed as the fourth argument only when it is non-empty, and
                    // as null otherwise.
                    return HeaderText(I18n.T("dnetList.relay"), "info", null, string.IsNullOrEmpty(hopInfo) ? null : hopInfo, 12, "pi--wifi");
                }
                return HeaderText("--", "info", null, null, 12, null);
            }
            if (!isServer && isSelf)
                return HeaderText(I18n.T("dnetList.location"), "secondary", null, null, 12, "pi--map-marker");
            // Server rows (OVC or OVR) that reach here, online and routed, get an empty element.
            return Empty();
        }

        internal Element BuildDelayCell(DnetRow row)
        {
            var node = row.Node;
            if (!toggleConnect)
                return TextBlock("--").FontSize(12).Foreground(Slate400).VAlign(VerticalAlignment.Center);
            // OVC nodes always show online once connected, even before the offline check; the
            // fourth argument carries the explanatory text.
            if (node.IsOvcNode)
                return HeaderText(I18n.T("dnetList.online"), "success", null, "OVC 服务节点不参与延迟探测，在线状态以节点状态为准", 12, "material-symbols--cloud");
            if (node.IsNodeOffline)
                return HeaderText(I18n.T("dnetList.offline"), "secondary", null, null, 12, "pi--circle-off");
            // The user's own row shows 0 ms.
            if (!string.IsNullOrEmpty(userIp) && string.Equals(node.IpAddress, userIp, StringComparison.Ordinal))
                return HeaderText("0 ms", "success", null, null, 12, null);
            // While latency is awaited, a green "··· ms" placeholder badge is shown.
            if (DnetListRows.IsWaitingLatency(node))
            {
                return Border(HStack(4,
                        TextBlock("···").FontSize(11).Bold().Foreground(TagSuccessFg).VAlign(VerticalAlignment.Center),
                        TextBlock("ms").FontSize(12).Bold().Foreground(TagSuccessFg).VAlign(VerticalAlignment.Center)))
                    .Background(Emerald100)
                    .CornerRadius(4)
                    .Padding(6, 2, 6, 2)
                    .HAlign(HorizontalAlignment.Left)
                    .VAlign(VerticalAlignment.Center);
            }
            // Missing latency, or no next hop and no P2P link, gives timeout for a live node and
            // expired for an expired one.
            if (DnetListRows.IsLanctyMissing(node) || (string.IsNullOrEmpty(node.Nexthop) && !node.IsP2p))
            {
                if (!node.IsNodeExpired(nowSeconds))
                    return HeaderText(I18n.T("dnetList.timeOut"), "danger", "\uE823", null, 12, null);
                return HeaderText(I18n.T("dnetList.expired"), "warn", "\uE783", null, 12, null);
            }
            // Delay is latency (0 when null) plus relay-to-target. For example, 30 + 25 = 55 is
            // warn, 49 is success, and 150 or more is danger.
            var delay = node.LanctyValue.GetValueOrDefault() + node.RelayToTargetValue;
            var severity = delay < 50 ? "success" : delay < 150 ? "warn" : "danger";
            return HeaderText($"{delay} ms", severity, null, null, 12, null);
        }
    }
}
