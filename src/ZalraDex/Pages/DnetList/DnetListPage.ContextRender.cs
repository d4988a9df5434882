/*
 * Renders the node list page for one group and rebuilds every part of it on each call. It reads
 * theme, signed-in user, config, network interfaces, public IP, billing access, UI state and
 * connection state from contexts. It then merges the user lists, filters the nodes into table
 * rows, and finds the current, own and stale nodes for this machine. Local functions capture this
 * render's values for the connect toggle, disconnect, rejoin, menus and cells. The connect flow
 * checks the billing lock first, then sets the store's loading flag, and each finish path clears
 * that flag and the stage text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;

namespace ZalraDex.Pages.DnetList;

internal sealed partial class DnetListPage : Component<DnetListProps>
{
    public override Element Render(RenderContext ctx)
    {
        var theme = ctx.UseContext(ThemeContext.Instance);
        // Light theme also turns on the refresh countdown and is passed to every table row.
        var light = theme == ElementTheme.Light;

        // Falls back to an empty name when there is no auth context or no current user.
        var me = ctx.UseContext(AuthContext.Instance)?.Me ?? string.Empty;

        // 从全局 Store（useContext）读取数据
        var snapshot       = ctx.UseContext(ConfigSnapshotContext.Instance);
        var visibleGroups  = snapshot.Config.VisibleGroups;
        var serverSettings = snapshot.Config.Server;
        var networkInfos   = ctx.UseContext(NetInterfaceInfoContext.Instance);
        var ipInfo         = ctx.UseContext(IpInfoContext.Instance);
        var currentNodeId  = serverSettings.FeatureobjId;
        // "-" stands in for a missing machine id, so MAC comparisons against it just fail to
        // match.
        var machineId      = App.Services.Polling.Current.InfoData.Mid ?? "-";
        // The lock is the inverse of the connection-control permission; OnToggleConnect reads it
        // through isBillingLocked.
        var billingLocked  = !ctx.UseContext(ProductAccessContext.Instance).CanUseConnectionControl;

        // ToDictionary throws if two visible groups share a HashText.
        var groups = visibleGroups.ToDictionary(g => g.HashText, g => g);
        // A missing GroupHash looks up the empty key, and an unknown hash leaves group null.
        var group = groups.GetValueOrDefault(Props.GroupHash ?? "");
        var groupId = Props.GroupId;
        // P2P diagnostic columns appear only for OVR or OVC roles; a null group yields false.
        var showP2pDiagnosticColumns = group?.RoleNormalized is "OVR" or "OVC";
        // Node list from props is preferred when non-empty; otherwise the store's cached list for
        // this hash is used.
        var nodes = Props.Nodes is { Count: > 0 }
            ? Props.Nodes
            : NodeListStore.Current.Get(Props.GroupHash ?? "");
        var errorMessage = Props.Error;

        var setRowMenu       = Props.SetRowMenu;
        var setSelectedRowId = Props.SetSelectedRowId;
        var hoveredRowId     = Props.HoveredRowId;
        var setHoveredRowId  = Props.SetHoveredRowId;
        var setRoleTarget    = Props.SetRoleTarget;
        var setConnectStage  = Props.SetConnectStage;
        var nextRefreshAt    = Props.NextRefreshAt;
        var lastRefreshAt    = Props.LastRefreshAt;
        var clockNow         = DateTime.Now;

        var fallbackUserList = DnetListUsers.BuildFallbackUsers(nodes, me);
        var userList = fallbackUserList;
        // Online users from props come first, then fallback users whose name matches none of them
        // case-insensitively. Example: AllUsers [alice] and fallback [Alice, bob] give [alice,
        // bob].
        if (Props.AllUsers is { Count: > 0 })
            userList = Props.AllUsers
                .Concat(userList.Where(offline => !Props.AllUsers.Any(online =>
                    string.Equals(online.UserName, offline.UserName, StringComparison.OrdinalIgnoreCase))))
                .ToList();

        userList = ApplyUsersFilter(userList);

        // 列表行数（搜索/筛选后的行数，与实际渲染行数一致）
        IReadOnlyList<DnetRow> tableRows = DnetListRows.BuildRows(
            nodes, Props.OsFilterValue, Props.RoleFilterValue, Props.UsersFilterValue, Props.LinkFilterValue);

        // Matches by feature object id first and only then by MAC against the machine id, ignoring
        // case.
        var currentNode = nodes.FirstOrDefault(n => string.Equals(n.FeatureobjIdText, currentNodeId, StringComparison.Ordinal))
            ?? nodes.FirstOrDefault(n => string.Equals(n.EffectiveMac, machineId, StringComparison.OrdinalIgnoreCase));
        // Empty when no current node is found; the link and delay cells test for non-empty before
        // treating a row as self.
        var userIp = currentNode?.IpAddress ?? string.Empty;

        // Requires both creator and MAC to match; RejoinAsync passes this node as the one to start
        // with.
        var ownNode = nodes.FirstOrDefault(n =>
            string.Equals(n.CreatedBy, me, StringComparison.Ordinal)
            && string.Equals(n.EffectiveMac, machineId, StringComparison.OrdinalIgnoreCase));

        // Collects non-OVC nodes on this machine whose numeric status is not 337; a node with no
        // numeric status also counts.
        var staleNodes = nodes.Where(n =>
        {
            if (n.IsOvcNode || !string.Equals(n.EffectiveMac, machineId, StringComparison.OrdinalIgnoreCase))
                return false;
            if (n.StatusId is { ValueKind: JsonValueKind.Number } status && status.TryGetInt32(out var statusId))
                return statusId != 337;
            return true;
        }).ToList();

        // Membership compares names case-sensitively, unlike the case-insensitive merge above.
        var isMember = userList.Any(u => string.Equals(u.UserName, me, StringComparison.Ordinal));

        var currentIp = networkInfos.FirstOrDefault(n => n.IsThisNodeId == "1");
        // A current node id of "0" shows "OVC"; otherwise the interface flagged "1" supplies the
        // IP, or empty.
        var myIp = currentNodeId == "0" ? "OVC" : currentIp?.Ip ?? string.Empty;

        // Each dropdown pairs a localized option source with the current filter value from props
        // and its setter.
        var osDropdown = ctx.UseElement(Components.SelectControl(
            GetLocalizedOsValuesSource(),
            Props.OsFilterValue,
            Props.SetOsFilter));

        var roleDropdown = ctx.UseElement(Components.SelectControl(
            GetLocalizedRoleValuesSource(),
            Props.RoleFilterValue,
            Props.SetRoleFilter));

        var usersFilterDropdown = ctx.UseElement(Components.SelectControl(
            GetLocalizedUsersFilterValuesSource(),
            Props.UsersFilterValue,
            Props.SetUsersFilter));

        var linkFilterDropdown = ctx.UseElement(Components.SelectControl(
            GetLocalizedLinkFilterValuesSource(),
            Props.LinkFilterValue,
            Props.SetLinkFilter));

        // With no matching group the role defaults to OVC, which makes isAdmin true.
        var role  = group?.RoleNormalized ?? "OVC";
        var isAdmin = role == "OVC";

        // UI state supplies the IPv6-external flag for the displayed IP; the resolver's out value
        // is discarded.
        var uiState = ctx.UseContext(UIStateContext.Instance);

        // ---- IP 显示逻辑 ----
        var displayIp = DnetListIpDisplay.Resolve(
            currentNodeId,
            myIp,
            uiState.IsIpv6External,
            ipInfo.CurrentIp,
            out _);

        // ---- 连接状态 ----
        var toggleConnect   = ctx.UseContext(ConnectStateContext.Instance);
        var isBillingLocked = billingLocked;
        // One timestamp is taken per render, so every row's expiry check uses the same instant.
        var nowSeconds      = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // ---- Effects ----
        ctx.UseEffect(toggleConnect, () =>
        {
            // Runs when toggleConnect changes and records the start time only if none is set
            // (StartTime 0). The returned cleanup does nothing.
            if (toggleConnect && App.Services.Polling.Current.InfoData.StartTime == 0)
                App.Services.Polling.SetConnectionStart(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return () => { };
        });

        // ---- 操作回调 ----
        void OnToggleConnect()
        {
            // Without a group hash the toggle does nothing.
            if (!string.IsNullOrEmpty(Props.GroupHash))
            {
                // When locked, it sets a flag to resume connecting and opens payment instead of
                // touching the connection.
                if (isBillingLocked)
                {
                    _billingResumeConnection = true;
                    App.Services.Billing.OpenPayment();
                    return;
                }

                var connections = App.Services.Connections;
                // Loading is set before branching; the disconnect finally block or the start
                // callbacks clear it.
                connections.SetConnectionLoading(Props.GroupHash, true);

                // True means currently connected, so the button disconnects.
                if (toggleConnect)
                {
                    setConnectStage(I18n.T("dnetList.connectionStage.stopping"));
                    _ = DisconnectAsync(connections);
                }
                else
                {
                    setConnectStage(I18n.T("dnetList.connectionStage.starting"));
                    // Unlike currentNode, this lookup has no MAC fallback, so it may pass null.
                    var curNode = nodes.FirstOrDefault(n => string.Equals(n.FeatureobjIdText, currentNodeId, StringComparison.Ordinal));
                    // The first callback handles success and clears loading, error and stage. The
                    // second handles failure.
                    _ = App.Services.GroupConnection.StartConnectionAsync(new StartConnectionOptions(
                        Props.GroupHash!,
                        group?.NameText ?? Props.GroupName,
                        nodes.ToList(),
                        curNode,
                        false,
                        false,
                        () => { connections.SetConnectionLoading(Props.GroupHash!, false); connections.SetConnectionError(Props.GroupHash!, null); setConnectStage(null); return Task.CompletedTask; },
                        msg =>
                        {
                            // Appends a retry hint unless the message already contains the retry
                            // marker, so the hint is never doubled. The toast shows the raw
                            // message.
                            connections.SetConnectionLoading(Props.GroupHash!, false);
                            setConnectStage(null);
                            connections.SetConnectionError(
                                Props.GroupHash!,
                                msg.Contains("已登记后台自动重试", StringComparison.OrdinalIgnoreCase)
                                    ? msg
                                    : $"{msg}；服务端授权就绪后将自动重试连接，请稍候");
                            App.Services.Toasts.Error(msg, "连接失败");
                        }));
                }
            }
        }

        async Task DisconnectAsync(ConnectionStore connections)
        {
            try
            {
                // The finally block runs even if disconnect throws. The exception then stays in
                // the discarded task.
                await App.Services.GroupConnection.DisconnectGroupAsync(Props.GroupHash!);
            }
            finally
            {
                connections.SetConnectionLoading(Props.GroupHash!, false);
                setConnectStage(null);
            }
        }

        async Task RejoinAsync()
        {
            // Quits run one after another; a failing quit throws and stops the rejoin before any
            // connection starts.
            var quitActions = staleNodes
                .Select(n => (Func<Task>)(async () => await App.Services.Home.QuitNodeAsync(groupId, n.IdText)))
                .ToList();
            foreach (var quit in quitActions)
                await quit();

            // Bridges the two callbacks into an awaitable task: success completes it, and failure
            // faults it with the message.
            var tcs = new TaskCompletionSource();
            _ = App.Services.GroupConnection.StartConnectionAsync(new StartConnectionOptions(
                Props.GroupHash!,
                group?.NameText ?? Props.GroupName,
                nodes.ToList(),
                ownNode,
                false,
                false,
                () => { tcs.TrySetResult(); return Task.CompletedTask; },
                msg => tcs.TrySetException(new Exception(msg))));
            await tcs.Task;
        }

        void HandleImg(object a, PointerRoutedEventArgs e)
        {
            // Marks the press handled so parent handlers skip it, then copies the displayed IP.
            e.Handled = true;
            CopyText(displayIp);
        }

        // Counts over the already filtered rows. "All" is the row count; "GateWay" counts CLIENT
        // rows whose OS is router, ignoring case. Any other code is upper-cased and compared, so
        // "ovr" counts OVR rows.
        int CountByRole(string code) => code switch
        {
            "All"     => tableRows.Count,
            "GateWay" => tableRows.Count(r => r.Node.RoleNormalized == "CLIENT" && string.Equals(r.Node.Os, "router", StringComparison.OrdinalIgnoreCase)),
            _         => tableRows.Count(r => r.Node.RoleNormalized == code.ToUpperInvariant()),
        };

        // A user is online if any visible row they created reports "online"; nodes hidden by
        // filters do not count.
        var userSummaries = userList
            .Select(u => (Name: u.UserName, Role: u.Role ?? string.Empty, Online: tableRows.Any(r =>
                string.Equals(r.Node.ConnetStatus, "online", StringComparison.Ordinal)
                && string.Equals(r.Node.CreatedBy, u.UserName, StringComparison.Ordinal))))
            .ToList();

        // Light theme with a scheduled refresh shows a countdown rounded up and clamped at zero.
        // For example, 4.2 s left shows 5s and an overdue refresh shows 0s. Otherwise it shows the
        // last refresh time, or the waiting text.
        string RefreshText()
        {
            if (light && nextRefreshAt.HasValue)
            {
                var seconds = Math.Max(0, (int)Math.Ceiling((nextRefreshAt.Value - clockNow).TotalSeconds));
                return $"{seconds}s 后刷新";
            }
            if (lastRefreshAt.HasValue)
                return "更新 " + lastRefreshAt.Value.ToString("HH:mm:ss");
            return "等待刷新";
        }

        // ---- 状态文本 ----
        var statusText = App.Services.Polling.Current.ConnectStage ?? (!string.IsNullOrEmpty(Props.Error) ? I18n.T("dnetList.error") : toggleConnect ? I18n.T("dnetList.online") : I18n.T("dnetList.offline"));

        var tableCols = DnetListTable.BuildProfessionalColumns(showP2pDiagnosticColumns);

        // Every row gets the same fixed height.
        var rowHeight = 64d;

        // ---- 错误提示框 ----

        Element Banner() =>
            Microsoft.UI.Reactor.Factories.HStack(6d,
                Microsoft.UI.Reactor.ElementExtensions.FontSize(
                    Microsoft.UI.Reactor.ElementExtensions.FontFamily(
                        Microsoft.UI.Reactor.Factories.TextBlock("\uE7BA"), "Segoe Fluent Icons, Segoe MDL2 Assets"),
                    16).Foreground(Red600Text).VAlign(VerticalAlignment.Center),
                Microsoft.UI.Reactor.ElementExtensions.TextTrimming(Microsoft.UI.Reactor.ElementExtensions.VAlign(Microsoft.UI.Reactor.ElementExtensions.Foreground(Microsoft.UI.Reactor.ElementExtensions.SemiBold(Microsoft.UI.Reactor.ElementExtensions.FontSize(Microsoft.UI.Reactor.Factories.TextBlock(errorMessage), 12)), Red600Text), VerticalAlignment.Center), TextTrimming.CharacterEllipsis))
                .Background(Red50Bg)
                .BorderBrush(Red100Border)
                .BorderThickness(1)
                .Padding(8, 4, 8, 4)
                .CornerRadius(6)
                .VAlign(VerticalAlignment.Center)
                .MaxWidth(280)
                .ToolTip(errorMessage, PlacementMode.Bottom);

        // 链路
        Element BuildLinkCell(DnetRow row)
        {
            var node = row.Node;
            var isSelf = !string.IsNullOrEmpty(userIp) && string.Equals(node.IpAddress, userIp, StringComparison.Ordinal);
            var isServer = node.RoleNormalized is "OVC" or "OVR";

            // Checks run in order and the first match wins. While disconnected, every row shows
            // "--".
            if (!toggleConnect)
                return HeaderText("--", "secondary", null, null, 12, null);
            if (node.IsNodeOffline)
                return HeaderText(I18n.T("dnetList.offline"), "secondary", null, null, 12, "pi--circle-off");
            // No next hop, not P2P and not self means no route; nowSeconds decides expired versus
            // timed out.
            if (string.IsNullOrEmpty(node.Nexthop) && !node.IsP2p && !isSelf)
            {
                if (node.IsNodeExpired(nowSeconds))
                    return HeaderText(I18n.T("dnetList.expired"), "warn", null, null, 12, "pi--ban");
                return HeaderText(I18n.T("dnetList.timeOut"), "danger", null, null, 12, "pi--clock");
            }
            // Ordinary peers show direct for P2P, or relay with the next-hop details as a tooltip
            // when present.
            if (!isServer && !isSelf)
            {
                if (node.IsP2p)
                    return HeaderText(I18n.T("dnetList.direct"), "success", null, null, 12, "pi--arrow-right-arrow-left");
                if (!string.IsNullOrEmpty(node.Nexthop))
                {
                    var hopInfo = DnetListRows.GetNextHopInfo(node);
                    return HeaderText(I18n.T("dnetList.relay"), "info", null, string.IsNullOrEmpty(hopInfo) ? null : hopInfo, 12, "pi--wifi");
                }
                return HeaderText("--", "info", null, null, 12, null);
            }
            if (!isServer && isSelf)
                return HeaderText(I18n.T("dnetList.location"), "secondary", null, null, 12, "pi--map-marker");
            // An online, routed OVC or OVR node gets an empty link cell.
            return Microsoft.UI.Reactor.Factories.Empty();
        }

        // 延迟
        Element BuildDelayCell(DnetRow row)
        {
            var node = row.Node;
            // The checks run as in the link cell: disconnected first, then OVC nodes always shown
            // online, then offline, then self at 0 ms.
            if (!toggleConnect)
                return Microsoft.UI.Reactor.Factories.TextBlock("--").FontSize(12).Foreground(Slate400).VAlign(VerticalAlignment.Center);
            if (node.IsOvcNode)
                return HeaderText(I18n.T("dnetList.online"), "success", null, "OVC 服务节点不参与延迟探测，在线状态以节点状态为准", 12, "material-symbols--cloud");
            if (node.IsNodeOffline)
                return HeaderText(I18n.T("dnetList.offline"), "secondary", null, null, 12, "pi--circle-off");
            if (!string.IsNullOrEmpty(userIp) && string.Equals(node.IpAddress, userIp, StringComparison.Ordinal))
                return HeaderText("0 ms", "success", null, null, 12, null);
            // A node still waiting for a latency value gets a "··· ms" placeholder badge.
            if (DnetListRows.IsWaitingLatency(node))
            {
                return Microsoft.UI.Reactor.Factories.Border(Microsoft.UI.Reactor.Factories.HStack(4d,
                        Microsoft.UI.Reactor.Factories.TextBlock("···").FontSize(11).Bold().Foreground(TagSuccessFg).VAlign(VerticalAlignment.Center),
                        Microsoft.UI.Reactor.Factories.TextBlock("ms").FontSize(12).Bold().Foreground(TagSuccessFg).VAlign(VerticalAlignment.Center)))
                    .Background(Emerald100)
                    .CornerRadius(4)
                    .Padding(6, 2, 6, 2)
                    .HAlign(HorizontalAlignment.Left)
                    .VAlign(VerticalAlignment.Center);
            }
            // Missing latency or no route shows timed out, unless the node has expired.
            if (DnetListRows.IsLanctyMissing(node) || (string.IsNullOrEmpty(node.Nexthop) && !node.IsP2p))
            {
                if (!node.IsNodeExpired(nowSeconds))
                    return HeaderText(I18n.T("dnetList.timeOut"), "danger", "\uE823", null, 12, null);
                return HeaderText(I18n.T("dnetList.expired"), "warn", "\uE783", null, 12, null);
            }
            // Delay is latency (0 when null) plus relay time. For example, 30 + 25 = 55 ms is
            // warn: under 50 is success, 50 to 149 is warn, and 150 or more is danger.
            var delay = node.LanctyValue.GetValueOrDefault() + node.RelayToTargetValue;
            var severity = delay < 50 ? "success" : delay < 150 ? "warn" : "danger";
            return HeaderText($"{delay} ms", severity, null, null, 12, null);
        }

        // ---- 构建每行 Element ----
        Element RenderRow(DnetRow row)
        {
            // The key ties selection, hover and the menu to this row.
            var rowKey = DnetListRows.BuildKey(row.Node);
            var ownerName = row.OwnerName;
            // Refs are filled once the row is realized; both menu openers return early while they
            // are null.
            var rowRef = new ElementRef();
            var menuBtnRef = new ElementRef();

            // 角色标签
            Element BuildRoleCell()
            {
                var target = userList.FirstOrDefault(u => string.Equals(u.UserName, ownerName, StringComparison.Ordinal));

                void OnRoleTagPressed(object a, PointerRoutedEventArgs e)
                {
                    e.Handled = true;
                    // Pressing the tag never bubbles. It opens the role dialog only for a known
                    // owner other than the current user.
                    if (target != null && !string.Equals(ownerName, me, StringComparison.Ordinal))
                        setRoleTarget(target);
                }

                return DnetListRows.BuildRoleTag(row.Node, OnRoleTagPressed);
            }

            void OpenRowMenu()
            {
                var btn = menuBtnRef.Current as Button;
                if (btn is null) return;
                if (btn.XamlRoot?.Content is not FrameworkElement root) return;
                // Anchors at the button's bottom-right corner in root coordinates. The menu is
                // shifted left by its width and the side-nav width, and starts 30 px above the
                // anchor. Y is capped so the menu fits within the root height, and both X and Y
                // stay at least 8.
                var anchor = btn.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(btn.ActualWidth, btn.ActualHeight));
                setRowMenu((row, Math.Max(8, anchor.X - RowMenuWidth - App.Services.UIState.SideNavWidth), Math.Max(8, Math.Min(anchor.Y - 30, root.ActualHeight - RowMenuHeight))));
            }

            void OnRowPointerPressed(object? a, PointerRoutedEventArgs e)
            {
                // A right press opens the menu at the pointer with the same clamping; any other
                // press selects the row.
                if (e.GetCurrentPoint(null).Properties.IsRightButtonPressed)
                {
                    e.Handled = true;
                    var rowVisual = rowRef.Current;
                    if (rowVisual is null) return;
                    if (rowVisual.XamlRoot?.Content is not FrameworkElement root) return;
                    var anchor = rowVisual.TransformToVisual(root).TransformPoint(e.GetCurrentPoint(rowVisual).Position);
                    setRowMenu((row, Math.Max(8, anchor.X - RowMenuWidth - App.Services.UIState.SideNavWidth), Math.Max(8, Math.Min(anchor.Y - 30, root.ActualHeight - RowMenuHeight))));
                    return;
                }

                setSelectedRowId(rowKey);
            }

            void OnRowPointerEntered(object? a, PointerRoutedEventArgs e)
            {
                setHoveredRowId(rowKey);
            }

            void OnRowPointerExited(object? a, PointerRoutedEventArgs e)
            {
                // Clears hover only if this row still holds it, so a newer row's hover set by an
                // earlier enter is not wiped.
                if (string.Equals(hoveredRowId, rowKey, StringComparison.Ordinal))
                    setHoveredRowId(null);
            }

            return DnetListRows.CreateTableRow(
                light, rowKey, row, tableCols, rowHeight,
                BuildRoleCell(), BuildLinkCell(row), BuildDelayCell(row),
                OpenRowMenu, OnRowPointerPressed, OnRowPointerEntered, OnRowPointerExited,
                rowRef, menuBtnRef);
        }

        // The button label is the polling stage when set, otherwise error, online or offline. The
        // error banner appears only for a non-empty error.
        var toolbar = Microsoft.UI.Reactor.Factories.HStack(8d,
            Microsoft.UI.Reactor.Factories.Button(statusText, OnToggleConnect),
            Microsoft.UI.Reactor.Factories.TextBlock(displayIp).FontSize(13).VAlign(VerticalAlignment.Center).OnPointerPressed(HandleImg),
            Microsoft.UI.Reactor.Factories.TextBlock(RefreshText()).FontSize(12).Foreground(Slate400).VAlign(VerticalAlignment.Center),
            string.IsNullOrEmpty(errorMessage) ? Microsoft.UI.Reactor.Factories.Empty() : Banner());

        // Shows rows matching the role filter over all filtered rows, for example "3 / 10"; a null
        // filter shows the total twice.
        var filters = Microsoft.UI.Reactor.Factories.HStack(8d,
            osDropdown,
            roleDropdown,
            usersFilterDropdown,
            linkFilterDropdown,
            Microsoft.UI.Reactor.Factories.TextBlock($"{CountByRole(Props.RoleFilterValue ?? "All")} / {CountByRole("All")}")
                .FontSize(12).Foreground(Slate400).VAlign(VerticalAlignment.Center));

        var table = Microsoft.UI.Reactor.Factories.VStack(0d, tableRows.Select(RenderRow).ToArray());

        // Lists each user as name and role, colored green when online.
        var usersPanel = Microsoft.UI.Reactor.Factories.VStack(4d, userSummaries
            .Select(s => (Element)Microsoft.UI.Reactor.Factories.TextBlock($"{s.Name} · {s.Role}")
                .FontSize(12)
                .Foreground(s.Online ? TagSuccessFg : Slate400))
            .ToArray());

        // The users panel needs both the admin role and membership. The rejoin button needs stale
        // nodes and a group hash.
        return Microsoft.UI.Reactor.Factories.VStack(12d,
            toolbar,
            filters,
            table,
            isAdmin && isMember ? usersPanel : Microsoft.UI.Reactor.Factories.Empty(),
            staleNodes.Count > 0 && !string.IsNullOrEmpty(Props.GroupHash)
                ? Microsoft.UI.Reactor.Factories.Button(I18n.T("dnetList.rejoin"), () => _ = RejoinAsync())
                : Microsoft.UI.Reactor.Factories.Empty());
    }
}
