/*
 * Builds the full node-list screen for one group on every render: it reads the user, UI-state,
 * connection, billing and polling stores, derives the caller's role, the current node, join and
 * connect readiness, then filters and sorts the table rows. The derived values go into a fresh
 * RenderState, whose methods (row rendering, dropdowns, dialogs, connect toggling) read them
 * later, so every field must be set before the element tree that uses those methods is built. The
 * tree is assembled bottom-up: header, toolbar, filter summary, table or empty state, monitor
 * cards, then dialogs and overlays stacked over the whole layout. The only state it writes back to
 * the page is the billing-resume flag, which it clears after scheduling a reconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Reactive;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.DnetList;

internal sealed partial class DnetListPage : Component<DnetListProps>
{
    internal sealed partial class RenderScope
    {
        /// <summary>
        /// Runs once per render and recomputes everything from the stores, props and page fields.
        /// Nothing is cached between calls except what the page and stores keep, so the hooks below
        /// are called in the same order each time.
        /// </summary>
        internal Element Build(RenderContext ctx)
        {
            // A new RenderState is created for each render, so handlers bound to view methods see
            // this render's nodes, rows, role and group hash rather than stale values.
            var view = new RenderState();
            view.scope = this;
            ctx.UseI18n();
            var user = ctx.UseStore(App.Services.Users);
            view.uiState = ctx.UseStore(App.Services.UIState);
            view.me = user.UserName ?? string.Empty;
            view.nodes = group?.Nodes ?? new List<GroupNode>();
            var currentUser = group?.Users.FirstOrDefault(u => string.Equals(u.UserName, view.me, StringComparison.Ordinal));
            // A role set on the caller's membership wins after trimming and lower-casing, so "
            // Admin " becomes "admin". With no role, the group creator gets "owner" and everyone
            // else "user".
            view.role = !string.IsNullOrWhiteSpace(currentUser?.Role)
                ? currentUser.Role.Trim().ToLowerInvariant()
                : string.Equals(group?.CreatedBy, view.me, StringComparison.Ordinal) ? "owner" : "user";
            // Only these three lower-cased values grant admin rights; "user" and any other role
            // string do not.
            view.isAdmin = view.role is "owner" or "admin" or "ovc";
            view.machineId = null;
            // Any failure to read the machine id leaves machineId null. That skips the lookup by
            // machine below and makes machineHasNoNode and therefore notJoined false.
            try { view.machineId = App.Services.MachineId.GetMachineId(); } catch { /* no machine id */ }

            view.currentNodeId = null;
            if (user.CurrentNode is { ValueKind: JsonValueKind.Object } currentObj &&
                currentObj.TryGetProperty("featureobjId", out var fid))
            {
                // The node id may arrive as a JSON string or number. A number keeps its raw text,
                // so 42 becomes "42" and can be compared ordinally with FeatureobjIdText; any
                // other kind gives null and falls through to the machine lookup.
                view.currentNodeId = fid.ValueKind switch
                {
                    JsonValueKind.String => fid.GetString(),
                    JsonValueKind.Number => fid.GetRawText(),
                    _ => null
                };
            }
            // An id from the user store takes priority; only when it is absent is the node guessed
            // from the machine id, and a miss there leaves currentNodeId null.
            if (view.currentNodeId != null)
            {
                var matched = view.nodes.FirstOrDefault(n => string.Equals(n.FeatureobjIdText, view.currentNodeId, StringComparison.Ordinal));
                view.currentNodeId = matched?.FeatureobjIdText ?? view.currentNodeId;
            }
            else if (view.machineId != null)
            {
                // Matches this machine's id against each node's EffectiveMac with an exact ordinal
                // comparison, so a difference in case or format finds no node.
                var byMachine = view.nodes.FirstOrDefault(n => string.Equals(n.EffectiveMac, view.machineId, StringComparison.Ordinal));
                view.currentNodeId = byMachine?.FeatureobjIdText;
            }
            // A non-empty GroupHash from props overrides the loaded group's hash; with neither
            // present the hash is empty, which makes toggleConnect false below.
            view.groupHash = string.IsNullOrEmpty(page.Props.GroupHash) ? (group?.GroupHash ?? string.Empty) : page.Props.GroupHash;
            string createdBy = group?.CreatedBy ?? string.Empty;
            // displayIp is only for the header text and shows "--" when there is no IP; userIp
            // keeps the raw value or empty for row building.
            view.displayIp = string.IsNullOrEmpty(user.Ip) ? "--" : user.Ip;
            view.light = DnetListMonitor.IsLight(monitorMode);
            var conn = ctx.UseStore(App.Services.Connections);
            var bill = ctx.UseStore(App.Services.Billing);
            // The group counts as connected when its hash is in the connection store's
            // ConnectList; this single flag drives the button label, icon, style, the connect dot
            // and the effect below.
            view.toggleConnect = !string.IsNullOrEmpty(view.groupHash) && conn.ConnectList.Contains(view.groupHash);
            view.userIp = user.Ip ?? string.Empty;

            // 当前机器尚无节点且分组未在连接/恢复中：需要先加入
            bool machineHasNoNode = view.machineId != null && !view.nodes.Any(n =>
                string.Equals(n.EffectiveMac, view.machineId, StringComparison.Ordinal));
            var connStates = conn.States;
            // notJoined needs all of these: this machine has no node, the group is not connected,
            // and its connection state is either missing or neither loading nor connecting. So a
            // group still restoring is never reported as not joined.
            bool notJoined = machineHasNoNode && !conn.ConnectList.Contains(view.groupHash) &&
                (!connStates.TryGetValue(view.groupHash, out var gs) || (!gs.Loading && !gs.Connecting));
            // connState stays null when the hash is empty or unknown, and both flags below then
            // default to false.
            var connState = !string.IsNullOrEmpty(view.groupHash) && connStates.TryGetValue(view.groupHash, out var cs2) ? cs2 : null;
            bool machineInitLoading = connState?.Loading ?? false;
            bool machineBlockingConnect = connState?.Connecting ?? false;
            view.isBillingLocked = bill.Status == "EXPIRED";
            // Role is trimmed and compared case-insensitively, so a node with role " ovc " counts
            // as the OVC node that connecting requires.
            bool hasOvcNode = view.nodes.Any(n => string.Equals(n.Role?.Trim(), "OVC", StringComparison.OrdinalIgnoreCase));
            bool noPendingNode = view.nodes.Count(view.IsPendingNode) == 0;
            // Connecting is offered only when billing is not expired, an OVC node exists, no node
            // is pending, machine setup is not loading, the machine has joined and the network is
            // up. The & operators just evaluate every operand; the result is the same as with &&.
            bool readyToConnect = !view.isBillingLocked & hasOvcNode & noPendingNode && !machineInitLoading && !notJoined && !netDown;
            // The page's connectStage text is shown only while the group's connection state is
            // loading; otherwise the label falls through to the cases after it.
            string? stageText = machineInitLoading ? connectStage : null;
            // Label priority: expired billing, then the stage text, then the waiting label while a
            // restore is connecting and the group is not yet in the connect list, then connect or
            // disconnect from toggleConnect.
            string connectLabel = view.isBillingLocked ? "节点已过期"
                : stageText ?? (machineBlockingConnect && !view.toggleConnect ? "等待恢复"
                    : !view.toggleConnect ? I18n.T("dnetList.connect") : I18n.T("dnetList.disconnect"));
            // The danger style is used for an expired-billing button and for a connected group's
            // disconnect button.
            bool connectDanger = view.isBillingLocked | view.toggleConnect;
            // 机器未连接提示：具体原因
            view.errorMessage = view.isBillingLocked ? "节点已过期，续费后自动恢复网络"
                : machineInitLoading || machineBlockingConnect || loading || !string.IsNullOrEmpty(errMsg) || netDown ? ""
                : !hasOvcNode ? I18n.T("dnetList.connectUnavailable.noOvc")
                : !noPendingNode ? I18n.T("dnetList.connectUnavailable.nodeProcessing")
                : notJoined ? I18n.T("dnetList.connectUnavailable.nodeNotJoined") : "";
            // The tip shows only when connecting is blocked and a reason exists, so an empty
            // message from the transient states hides it.
            bool showNotJoinedTip = !readyToConnect && !string.IsNullOrEmpty(view.errorMessage);

            var pollingStore = ctx.UseStore(App.Services.Polling);
            var monitor = pollingStore.InfoData;
            // ConnectionEffect is registered with toggleConnect as its dependency, so it is tied
            // to changes in connected state rather than to every render.
            ctx.UseEffect(view.ConnectionEffect, view.toggleConnect);

            // StartTime is Unix seconds; zero or a negative value means no connection start, and
            // the duration formatting below receives null.
            DateTime? connectedUntil = monitor.StartTime > 0
                ? DateTimeOffset.FromUnixTimeSeconds(monitor.StartTime).LocalDateTime
                : null;
            view.userList = group?.Users ?? new List<GroupUser>();
            // 延迟成员聚合：合并进可视列表再构建行
            var effectiveNodes = DnetListRows.MergeDelayed(view.nodes, pollingStore.DelayedList);
            view.tableRows = DnetListRows.BuildRows(effectiveNodes, view.toggleConnect, view.userIp);
            // The online and offline counts use only the role filter, not the online, OS, keyword,
            // member or link filters, so the segment totals stay steady while the other filters
            // change.
            var filteredRows = DnetListRows.FilterRowsByRole(view.tableRows, filterRoleCode).ToList();
            // OVC rows always count as online whatever their ConnetStatus. For example, 5 rows
            // holding one OVC and two "online" clients give 3 online and 2 offline.
            int onlineCount = filteredRows.Count(r => r.Node.RoleNormalized == "OVC" || r.Node.ConnetStatus == "online");
            int offlineCount = filteredRows.Count - onlineCount;

            var filtered = DnetListRows.BuildFilteredRows(view.tableRows, filterRoleCode, showOnline,
                selectedOsCode, keyword, selectedUsers, view.userList);
            // Negative latency means unknown and is mapped to 9999, so latencies 30, -1 and 12
            // sort ascending as 12, 30, -1, and descending put the unknown first. Any other
            // sortField keeps the order BuildFilteredRows returned.
            IReadOnlyList<DnetRow> sortedRows = sortField switch
            {
                "peer" => sortAsc ? filtered.OrderBy(r => r.VirtualIpSort).ToList() : filtered.OrderByDescending(r => r.VirtualIpSort).ToList(),
                "latency" => sortAsc ? filtered.OrderBy(r => r.LatencySort < 0 ? 9999 : r.LatencySort).ToList() : filtered.OrderByDescending(r => r.LatencySort < 0 ? 9999 : r.LatencySort).ToList(),
                _ => filtered
            };
            // The link-status filter runs after sorting and compares the lower-cased string form
            // of each row's LinkStatus with the selected codes, which use the lower-case codes of
            // the link table further down.
            if (selectedLinkStatuses.Count > 0)
            {
                sortedRows = sortedRows.Where(r => selectedLinkStatuses.Contains(r.LinkStatus.ToString().ToLowerInvariant())).ToList();
            }

            // 操作系统下拉选项
            var detectedOs = new List<string>();
            // OS options come from all rows, not the filtered ones, so an option stays available
            // after filtering hides every row with that OS. Only the three known values are
            // collected, and each is added once.
            foreach (var r in view.tableRows)
            {
                var osN = r.Node.Os?.ToLowerInvariant();
                if (osN is "windows" or "macos" or "linux" && !detectedOs.Contains(osN))
                    detectedOs.Add(osN);
            }
            // "all" is always first; the known systems follow in a fixed order whatever order they
            // were found in.
            var osOptions = new List<(string Code, string Text)> { ("all", I18n.T("dnetList.osAll")) };
            if (detectedOs.Contains("windows")) osOptions.Add(("windows", I18n.T("dnetList.osWindows")));
            if (detectedOs.Contains("macos")) osOptions.Add(("macos", I18n.T("dnetList.osMac")));
            if (detectedOs.Contains("linux")) osOptions.Add(("linux", I18n.T("dnetList.osLinux")));

            // 角色下拉选项（带计数徽标）
            var roleOptions = new (string Code, string Text, int Count)[]
            {
                ("All", "All", view.CountByRole("All")),
                ("Client", "Client", view.CountByRole("Client")),
                ("OVC", "OVC", view.CountByRole("OVC")),
                ("OVR", "OVR", view.CountByRole("OVR")),
                ("GateWay", "GateWay", view.CountByRole("GateWay"))
            };

            // Users without a name are dropped. The rest are mapped by ToMemberOption and ordered
            // by the third tuple element descending, with ties broken by the first element in
            // ordinal order.
            var memberFilterOptions = view.userList
                .Where(u => !string.IsNullOrWhiteSpace(u.UserName))
                .Select(view.ToMemberOption)
                .OrderByDescending(u => u.Item3)
                .ThenBy(u => u.Item1, StringComparer.Ordinal)
                .ToList();

            // 当前生效的筛选条件（标签 + 清除动作）
            var activeFilters = new List<(string Label, Action Clear)>();
            // FirstOrDefault on a tuple list returns a default tuple whose Text is null, so an OS
            // code missing from the options falls back to showing the raw code.
            if (selectedOsCode != "all")
            {
                string selectedOsText = osOptions.FirstOrDefault(o => o.Code == selectedOsCode).Text ?? selectedOsCode;
                activeFilters.Add((selectedOsText, ClearOsFilter));
            }
            // Role chips are added only for OVC, OVR, GateWay or any other code; "Client" and
            // "All" produce no chip.
            if (filterRoleCode is not ("Client" or "All"))
            {
                activeFilters.Add((filterRoleCode, ClearRoleFilter));
            }
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                activeFilters.Add((keyword.Trim(), ClearKeyword));
            }
            // Each selected user gets its own chip scope, so its Remove handler is bound to that
            // user and not to the loop variable.
            foreach (var u in selectedUsers)
            {
                var chip = new UserChipScope { scope = view, user = u };
                activeFilters.Add((chip.user, chip.Remove));
            }
            // Link-status chips follow the same per-item scope pattern and show the status's
            // display text rather than its code.
            foreach (var ls in selectedLinkStatuses)
            {
                var chip = new LinkStatusChipScope { scope = view, linkStatus = ls };
                activeFilters.Add((LinkText(chip.linkStatus), chip.Remove));
            }

            // Any change from the default view counts as active: offline mode, an OS, any role
            // other than "Client", a non-blank keyword, or any selected user or link status. This
            // decides whether the reset button is shown.
            bool hasActiveFilters = !showOnline || selectedOsCode != "all" || filterRoleCode != "Client" || !string.IsNullOrWhiteSpace(keyword) || selectedUsers.Count > 0 || selectedLinkStatuses.Count > 0;

            // ============= 顶部标题栏 =============
            Element backButton = Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                [
                    Image(AssetUri("logo_icon.png")).Width(36).Height(36),
                    When(backHover, BackHoverOverlay)
                ])
                .Width(36).Height(36).CornerRadius(6)
                .OnPointerEntered(OnBackEntered)
                .OnPointerExited(OnBackExited)
                .OnPointerPressed(OnBackPressed)
                .ToolTip(I18n.T("dnetList.back"));

            // The loaded group's name is used when the group exists; before it loads, the name
            // passed in props is shown.
            Element titleBlock = VStack(2,
                HStack(8,
                    TextBlock(group != null ? group.NameText : page.Props.GroupName).FontSize(20).Bold().Foreground(Sky800).VAlign(VerticalAlignment.Center),
                    HStack(4,
                        TextBlock(I18n.T("dnetList.by")).FontSize(13).Foreground(Sky800Sub).VAlign(VerticalAlignment.Center),
                        TextBlock(createdBy).FontSize(13).Bold().Foreground(Sky800Sub).TextDecorations(Windows.UI.Text.TextDecorations.Underline).VAlign(VerticalAlignment.Center)
                    ).VAlign(VerticalAlignment.Bottom)
                ).VAlign(VerticalAlignment.Bottom),
                TextBlock(I18n.T("dnetList.id") + " " + view.groupHash).FontSize(11).Foreground(Sky800Sub)
            ).VAlign(VerticalAlignment.Center);

            Element headerLeft = HStack(12, backButton, titleBlock);

            // An animated PingDot marks active monitoring and a static dot marks light mode; the
            // badge colours and the restore button switch on the same view.light flag.
            Element monitorDot = !view.light
                ? Factories.Component<PingDot, PingDotProps>(new PingDotProps(8, Emerald400Ring, Emerald500, 0.6, 0, 1000, 1, 2, 1, 0, null))
                : Border(Empty()).Width(8).Height(8).CornerRadius(4).Background(Sky500Dot);

            // The restore button is added only in light mode, and the tooltip text depends on the
            // current monitor mode and reason.
            Element monitorBadge = HStack(8,
                    monitorDot,
                    TextBlock(view.light ? "轻量监控" : "实时监控").FontSize(12).SemiBold().Foreground(view.light ? Sky800 : Emerald700Text).VAlign(VerticalAlignment.Center),
                    When(view.light, RestoreButton))
                .Background(view.light ? Sky50Light : Emerald50Bg)
                .BorderBrush(view.light ? Sky200Badge : Emerald200Border)
                .BorderThickness(1).CornerRadius(6).Padding(10, 0, 10, 0).Height(32)
                .VAlign(VerticalAlignment.Center)
                .ToolTip(DnetListMonitor.Tooltip(monitorMode, monitorReason), PlacementMode.Top);

            Element refreshBadge = HStack(6,
                    TextBlock("\uE823").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(11).Foreground(Gray400Icon).VAlign(VerticalAlignment.Center),
                    TextBlock(view.RefreshTimeText()).FontSize(12).Foreground(Gray500Text).VAlign(VerticalAlignment.Center))
                .Background(Col.Of("#FFFFFF")).BorderBrush(Gray200Border)
                .BorderThickness(1).CornerRadius(6).Padding(10, 0, 10, 0).Height(32)
                .VAlign(VerticalAlignment.Center)
                .ToolTip("显示最近一次列表刷新时间；轻量监控下显示下一次低频刷新倒计时", PlacementMode.Top);

            // The cloud icon and its colour switch on netDown; the grey background appears only
            // while the pointer is over it.
            Element netStatus = Border(VIcon.Svg(
                    netDown ? "material-symbols--cloud-alert-sharp" : "material-symbols--cloud-done", 30,
                    netDown ? Col.Tt("#EF4444") : Col.Tt(Sky500Dot)))
                .Width(40).Height(40).CornerRadius(6)
                .Background(netHover ? Col.Of("#E5E7EB") : "Transparent")
                .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                .OnPointerEntered(OnNetEntered)
                .OnPointerExited(OnNetExited)
                .OnPointerPressed(OnNetPressed)
                .ToolTip(I18n.T("dnetList.networkStatus"));

            // A grey static dot means not connected, and a pulsing PingDot means the group is in
            // the connect list.
            Element connectDot = !view.toggleConnect
                ? Border(Empty()).Width(12).Height(12).CornerRadius(6).Background(GrayDotHalf)
                : Factories.Component<PingDot, PingDotProps>(new PingDotProps(12, Green400, Green500, 0.75, 0, 1000, 1, 2, 1, 0, null));
            // The connect dot and the copy glyph share one grid cell, and hovering swaps their
            // opacity so the glyph replaces the dot; pressing the glyph calls OnCopyIpPressed.
            Element ipIcon = Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                [
                    connectDot.Width(12).Height(12).Opacity(ipHover ? 0 : 1).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center),
                    TextBlock("\uE8C8").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(14).Foreground(Slate400)
                        .Opacity(ipHover ? 1 : 0).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                        .OnPointerPressed(view.OnCopyIpPressed)
                ]).Width(24).Height(24);

            Element ipBlock = HStack(8,
                TextBlock(view.displayIp).FontSize(18).Bold().Foreground(Sky800).OnPointerPressed(OnIpPressed).VAlign(VerticalAlignment.Center),
                ipIcon).VAlign(VerticalAlignment.Center);
            // Each of these uses When to add its element only when its condition holds: an IP
            // conflict flagged in UI state, the join prompt, the blocked-connect reason and the
            // restore-in-progress hint.
            Element ipConflictTip = When(view.uiState.IpConflict, IpConflictBadge);
            Element joinPrompt = When(notJoined, JoinNowButton);
            Element errorTip = When(showNotJoinedTip, view.NotJoinedTip);
            Element connectingHint = When(machineBlockingConnect, ConnectingHint);

            // The icon follows the same priority as the label: expired billing first, then
            // connected, then not connected.
            string connectIcon = view.isBillingLocked ? "\uE72E" : view.toggleConnect ? "\uE7E8" : "\uE71B";
            // The button stays enabled when billing is expired, when ready to connect, or when
            // connected, so a connected group can still be disconnected even if the readiness
            // checks fail.
            bool connectEnabled = view.isBillingLocked | readyToConnect | view.toggleConnect;
            var connectOptions = new VButtonOptions(connectIcon, null, null, null, null, 13, false, null, null, null, null, null,
                !view.isBillingLocked & machineInitLoading, 1, "main-connect-button", connectEnabled);
            // Both styles call the same ToggleConnect handler; only the look differs.
            Element connectButton = connectDanger
                ? VButton.Danger(connectLabel, view.ToggleConnect, connectOptions)
                : VButton.Primary(connectLabel, view.ToggleConnect, connectOptions);

            Element npingButton = Button(
                    HStack(6,
                        TextBlock("\uE9D9").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(12).Foreground(Slate500).VAlign(VerticalAlignment.Center),
                        TextBlock("Nping").FontSize(12).Foreground(Slate500).VAlign(VerticalAlignment.Center)
                    ).VAlign(VerticalAlignment.Center),
                    OpenNping)
                .Padding(10, 5, 10, 5).CornerRadius(6)
                .Background(Col.Of("#FFFFFF")).BorderBrush(Gray200Border).BorderThickness(1)
                .AutomationName("nping-badge")
                .Resources(AddNpingResources);

            // When the machine has not joined, the join prompt replaces the error tip, the
            // connecting hint and the connect button together.
            Element headerRight = HStack(8,
                monitorBadge, npingButton, refreshBadge,
                HStack(8, netStatus, ipBlock, ipConflictTip).Margin(12, 0, 0, 0),
                HStack(8, notJoined ? joinPrompt : HStack(8, errorTip, connectingHint, connectButton)).Margin(12, 0, 0, 0));

            // 续费恢复后自动重新连接
            if (page._billingResumeConnection && bill.Status == "ACTIVE")
            {
                // The flag is cleared before ToggleConnect is queued so later renders do not queue
                // it again. TryEnqueue runs the toggle on the UI thread's dispatcher queue after
                // this render rather than during it.
                page._billingResumeConnection = false;
                DispatcherQueue.GetForCurrentThread().TryEnqueue(view.ToggleConnect);
            }

            Element header = Border(
                    Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Auto, GridSize.Star(1) },
                    [
                        headerLeft.Grid(0, 0),
                        headerRight.Grid(0, 1).HAlign(HorizontalAlignment.Right)
                    ]).VAlign(VerticalAlignment.Center))
                .Background(Col.Of("#FFFFFF")).BorderBrush(Gray200Border).BorderThickness(1, 1, 0, 1).Padding(8);

            // Unix seconds from the page clock are stored on view for code that compares them with
            // timestamps.
            view.nowSeconds = ((DateTimeOffset)clockNow).ToUnixTimeSeconds();
            // Compact mode uses 33 pixel rows and comfortable mode 42; the value is kept on view
            // for row rendering.
            view.rowHeight = compactMode ? 33 : 42;
            // Eight columns, the sixth being the only star-sized one that takes the leftover
            // width. The header cells below use grid column indices 0 to 7 in this order, so
            // adding or reordering a column means updating both.
            view.tableCols = new GridSize[]
            {
                GridSize.Px(170),  // Peer IP
                GridSize.Px(120),  // 描述
                GridSize.Star(1),  // 位置
                GridSize.Px(110),  // 角色
                GridSize.Px(76),   // 状态
                GridSize.Px(100),  // 链路
                GridSize.Px(86),   // 延迟
                GridSize.Px(44)    // 操作
            };

            // ============= 工具栏 =============
            string osLabel = selectedOsCode != "all"
                ? osOptions.FirstOrDefault(o => o.Code == selectedOsCode).Text ?? selectedOsCode
                : I18n.T("dnetList.osAll");
            // Pressing anywhere on the bordered OS selector toggles the OS menu built further
            // down.
            Element osFilter = Border(
                    HStack(6,
                        VNodeIcon(selectedOsCode, Sky800),
                        TextBlock(osLabel).FontSize(13).Foreground(Sky800).VAlign(VerticalAlignment.Center),
                        TextBlock("\uE70D").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(10).Foreground(Slate500).VAlign(VerticalAlignment.Center)
                    ).HAlign(HorizontalAlignment.Left))
                .Width(130).Height(26).CornerRadius(6).Padding(8, 0, 6, 0)
                .Background(Col.Of("#FFFFFF")).BorderBrush(Gray200Border).BorderThickness(1)
                .OnPointerPressed(ToggleOsMenu);

            // For a role code not in roleOptions the default tuple's Count of 0 is shown.
            int roleCount = roleOptions.FirstOrDefault(r => r.Code == filterRoleCode).Count;
            Element roleFilter = Border(
                    HStack(6,
                        Factories.Component<StateRipple, StateRippleProps>(new StateRippleProps("#075985")),
                        TextBlock(filterRoleCode).FontSize(12).Foreground(Sky800).VAlign(VerticalAlignment.Center),
                        TextBlock(": ").FontSize(12).Foreground(Slate500).VAlign(VerticalAlignment.Center),
                        TextBlock($"{roleCount}").FontSize(12).Bold().Foreground(Sky800).VAlign(VerticalAlignment.Center),
                        TextBlock("\uE70D").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(10).Foreground(Slate500).VAlign(VerticalAlignment.Center)
                    ).HAlign(HorizontalAlignment.Left))
                .Width(118).Height(26).CornerRadius(6).Padding(8, 0, 6, 0)
                .Background(Col.Of("#FFFFFF")).BorderBrush(Gray200Border).BorderThickness(1)
                .OnPointerPressed(ToggleRoleMenu);

            // The search box shows the current keyword and reports edits through OnKeywordChanged.
            Element searchBox = VInput.Element(new VInputOptions(keyword, OnKeywordChanged, I18n.T("dnetList.searchPlaceholder"),
                    "\uE721", null, 24, 11, 30, 0, 12, false, false, null))
                .Width(190).VAlign(VerticalAlignment.Center);
            // The segments show the role-filtered online and offline counts computed earlier, not
            // the number of visible rows.
            Element onlineSegments = HStack(0, OnlineSegment(true, onlineCount, true), OnlineSegment(false, offlineCount, false)).VAlign(VerticalAlignment.Center);

            Element membersButton = VButton.Default(I18n.T("dnetList.groupMembers"), OpenMembers,
                new VButtonOptions("\uE716", null, 28, null, null, 12, false, null, null, null, null, null, false, 1, null, true));
            Element manageButton = VButton.Default(I18n.T("dnetList.manageNodesUsers"), OpenManage,
                new VButtonOptions("\uE77B", null, 28, null, null, 12, false, null, null, null, null, null, false, 1, null, true));
            // The round refresh button triggers OnActivityPressed when pressed.
            Element refreshButton = Border(
                    TextBlock("\uE72C").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(11).Foreground(Slate600)
                        .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                .Width(28).Height(28).CornerRadius(14)
                .Background(Col.Of("#FFFFFF")).BorderBrush(Gray200Border).BorderThickness(1)
                .ToolTip(I18n.T("dnetList.empty.refresh"))
                .OnPointerPressed(OnActivityPressed);

            // Filters sit on the left in the star column, and the online segments with the refresh
            // button are right-aligned in the auto column.
            Element toolbar = Grid(new[] { GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto },
                [
                    HStack(6, osFilter, roleFilter, searchBox).Grid(0, 0),
                    HStack(6, onlineSegments, refreshButton).Grid(0, 1).HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Center)
                ]);

            // ============= 筛选摘要 =============
            Element onlineChip = Border(
                    HStack(4,
                        Border(Empty()).Width(6).Height(6).CornerRadius(3).Background(showOnline ? Emerald500 : Slate400).VAlign(VerticalAlignment.Center),
                        TextBlock(I18n.T(showOnline ? "dnetList.online" : "dnetList.offline")).FontSize(12)
                            .Foreground(showOnline ? Col.Tt("#059669") : Slate600).VAlign(VerticalAlignment.Center),
                        When(!showOnline, OfflineHint)
                    ).HAlign(HorizontalAlignment.Left))
                .Background(Slate100).CornerRadius(4).Padding(7, 2, 7, 2).VAlign(VerticalAlignment.Center);

            // The online or offline chip always comes first. With no other chip, the row shows the
            // all-clients text instead, so the summary is never just a lone status chip.
            var chips = new List<Element>(activeFilters.Count + 1) { onlineChip };
            foreach (var (label, clear) in activeFilters)
                chips.Add(Chip(label, clear));
            Element chipRow = chips.Count > 1
                ? HStack(4, chips.ToArray())
                : HStack(4, onlineChip,
                    TextBlock(I18n.T("dnetList.filterSummary.allClients")).FontSize(13).Foreground(Slate400).VAlign(VerticalAlignment.Center));
            // The reset button appears only when hasActiveFilters is true, including the role
            // "All" case that has no chip.
            Element resetButton = When(hasActiveFilters, ResetButton);

            // The switch knob sits right with a dark track in compact mode and left with a light
            // track otherwise; pressing the control calls ToggleCompactMode.
            Element compactToggle = Border(
                    HStack(6,
                        TextBlock(compactMode ? I18n.T("dnetList.filterSummary.compact") : I18n.T("dnetList.filterSummary.comfortable"))
                            .FontSize(14).Foreground(Slate600).VAlign(VerticalAlignment.Center),
                        Border(
                                Border(Empty()).Width(10).Height(10).CornerRadius(5).Background(Col.Of("#FFFFFF"))
                                    .HAlign(compactMode ? HorizontalAlignment.Right : HorizontalAlignment.Left).Margin(2))
                            .Width(30).Height(16).CornerRadius(8)
                            .Background(compactMode ? Col.Of("#075985") : Col.Of("#CBD5E1"))
                            .VAlign(VerticalAlignment.Center)
                    ).HAlign(HorizontalAlignment.Left))
                .CornerRadius(6).Padding(6, 0, 6, 0).Height(28)
                .ToolTip(I18n.T("dnetList.filterSummary.compactTip"), PlacementMode.Top)
                .OnPointerPressed(ToggleCompactMode);

            // The summary shows the visible row count against all rows, for example "12 / 40" when
            // filters hide 28 of 40 rows.
            Element summaryBar = Grid(new[] { GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto },
                [
                    Border(
                            HStack(8,
                                TextBlock(I18n.T(showOnline ? "dnetList.onlineNodes" : "dnetList.offlineNodes")).FontSize(12).SemiBold().Foreground(Slate700).VAlign(VerticalAlignment.Center),
                                TextBlock($"{sortedRows.Count}").FontFamily("Consolas").FontSize(12).SemiBold().Foreground(Sky800).VAlign(VerticalAlignment.Center),
                                TextBlock($"/ {view.tableRows.Count}").FontFamily("Consolas").FontSize(11).Foreground(Slate400).VAlign(VerticalAlignment.Center),
                                Border(Empty()).Width(1).Height(16).Background(Line200).VAlign(VerticalAlignment.Center),
                                chipRow,
                                resetButton
                            ).HAlign(HorizontalAlignment.Left))
                        .Background(Col.Of("#FFFFFF")).BorderBrush(Gray200Border).BorderThickness(1).CornerRadius(6)
                        .Padding(10, 2, 10, 2).Height(28).VAlign(VerticalAlignment.Center).Margin(0, 0, 12, 0)
                        .Grid(0, 0),
                    HStack(6, membersButton, manageButton, compactToggle).Grid(0, 1).HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Center)
                ]);

            // ============= 表头 =============
            Element tableHeader = Grid(view.tableCols, new[] { GridSize.Px(40) },
                [
                    SortHeader(I18n.T("dnetList.peer"), "peer", 0),
                    HCell(I18n.T("dnetList.description"), 1),
                    HCell(I18n.T("dnetList.locationCol"), 2),
                    HSortCell(I18n.T("dnetList.owner"), 3, usersFilterOpen, ToggleUsersFilter, I18n.T("dnetList.roleExplanation")),
                    HCell(I18n.T("dnetList.status"), 4),
                    HSortCell(I18n.T("dnetList.link"), 5, linkFilterOpen, ToggleLinkFilter, null),
                    SortHeader(I18n.T("dnetList.latency"), "latency", 6),
                    HCell(I18n.T("dnetList.action"), 7)
                ])
                .Background(Col.Of("#FFFFFF")).BorderBrush(Line200).BorderThickness(0, 0, 0, 1);

            // ============= 下拉弹层 =============
            view.usersFilterDropdown = VPopover.Layer(
                Border(VStack(0, memberFilterOptions.Select(view.RenderUserFilterOption).ToArray()))
                    .Background(Col.Of("#FFFFFF")).CornerRadius(8).BorderBrush(Line200).BorderThickness(1).Width(384).Padding(4),
                CloseUsersFilter, HorizontalAlignment.Left, VerticalAlignment.Top, 132, 0, RowMenuHeight, 0, "users-filter-dropdown");

            // Each link status has a lower-case code that matches the filter comparison above,
            // plus a glyph and foreground, background and border colours for its option.
            var linkStatuses = new (string Code, string Glyph, string Fg, string Bg, string Line)[]
            {
                ("direct", "\uE8AB", Green500, "#F0FDF5", "#BBF7D0"),
                ("relay", "\uE701", "#3B82F6", "#EFF6FF", "#BFDBFE"),
                ("timeout", "\uE823", "#EF4444", "#FEF2F2", "#FECACA"),
                ("offline", "○", "#64748B", "#F8FAFC", "#E2E8F0"),
                ("local", "\uE81D", "#64748B", "#F8FAFC", "#E2E8F0"),
                ("service", "\uE753", Green500, "#F0FDF5", "#BBF7D0"),
                ("unavailable", "\uE711", "#64748B", "#F8FAFC", "#E2E8F0")
            };
            // The subtitle shows how many statuses are selected, and the clear action appears only
            // when at least one is selected.
            Element linkFilterHeader = Grid(new[] { GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto },
                [
                    HStack(8,
                        Border(
                                TextBlock("\uE9D5").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(13).Foreground(Col.Tt("#0284C7"))
                                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                            .Width(26).Height(26).CornerRadius(7).Background(Col.Of("#F0F9FF")),
                        VStack(2,
                            TextBlock(I18n.T("dnetList.linkFilterTitle")).FontSize(13).Bold().Foreground(Col.Tt("#0F172A")),
                            TextBlock(selectedLinkStatuses.Count > 0
                                    ? string.Format(I18n.T("dnetList.linkFilterSubtitleSelected"), selectedLinkStatuses.Count)
                                    : I18n.T("dnetList.linkFilterSubtitleEmpty"))
                                .FontSize(11).Foreground(Col.Tt("#94A3B8"))
                        ).VAlign(VerticalAlignment.Center)
                    ).Grid(0, 0),
                    When(selectedLinkStatuses.Count > 0, RenderLinkFilterClear).Grid(0, 1)
                ]);
            // The header block comes first, and one option per link status follows in table order.
            var linkFilterItems = new List<Element>
            {
                Border(linkFilterHeader).Padding(4, 4, 4, 10).BorderBrush(Col.Of("#F1F5F9")).BorderThickness(0, 0, 0, 1).Margin(0, 0, 0, 4)
            };
            linkFilterItems.AddRange(linkStatuses.Select(LinkStatusOption));
            view.linkFilterDropdown = VPopover.Layer(
                Border(VStack(0, linkFilterItems.ToArray()))
                    .Background(Col.Of("#FFFFFF")).CornerRadius(8).BorderBrush(Line200).BorderThickness(1).Width(272).Padding(6, 6, 6, 8),
                CloseLinkFilter, HorizontalAlignment.Left, VerticalAlignment.Top, 132, 0, 440, 0, "link-filter-dropdown");

            // ============= 列表主体 / 空态 =============
            Element body;
            // Body priority: spinner while loading, then the error with a retry, then the table,
            // then the network-down state, then the light-mode empty state, then the plain empty
            // state, and finally the no-match state with a filter reset.
            if (loading)
            {
                body = ProgressRing().HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);
            }
            else if (errMsg != null)
            {
                body = VStack(12,
                        TextBlock(errMsg).FontSize(13).Foreground("#EF4444").TextWrapping(TextWrapping.Wrap).HAlign(HorizontalAlignment.Center),
                        VButton.Default(I18n.T("dnetList.retry"), RetryWithActivity, null).HAlign(HorizontalAlignment.Center))
                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);
            }
            else if (sortedRows.Count > 0)
            {
                var rows = new List<Element>(sortedRows.Count);
                rows.AddRange(sortedRows.Select(view.RenderRow));
                // Only vertical scrolling is allowed; the table header sits outside the scroller
                // in the auto row, so it stays fixed while rows scroll.
                var scroller = VScroll.Viewer(VStack(0, rows.ToArray())).HorizontalScrollMode(Microsoft.UI.Xaml.Controls.ScrollMode.Disabled);
                body = Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Auto, GridSize.Star(1) },
                    [tableHeader.Grid(0, 0), scroller.Grid(1, 0)]);
            }
            else if (netDown)
            {
                body = VState(
                    TextBlock("\uE783").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(36).Foreground("#EF4444"),
                    I18n.T("dnetList.empty.netError"),
                    I18n.T("dnetList.empty.netErrorDetail"),
                    I18n.T("dnetList.empty.refresh"),
                    Reload);
            }
            else if (view.tableRows.Count == 0 & view.light && nextRefreshAt.HasValue)
            {
                // Rounds up and clamps at zero, so 2.3 seconds left shows 3, and a refresh time
                // already past shows 0.
                int secondsLeft = Math.Max(0, (int)Math.Ceiling((nextRefreshAt.Value - clockNow).TotalSeconds));
                body = VState(
                    TextBlock("\uE7B3").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(36).Foreground(Sky500Dot),
                    I18n.T("dnetList.empty.lightTitle"),
                    string.Format(I18n.T("dnetList.empty.lightDetail"), secondsLeft),
                    I18n.T("dnetList.empty.restoreActive"),
                    RestoreFromEmpty);
            }
            else if (view.tableRows.Count == 0)
            {
                body = VState(
                    Image(AssetUri("noData.png")).Width(96).Height(96),
                    I18n.T("dnetList.emptyText"),
                    I18n.T("dnetList.empty.emptyDetail"),
                    I18n.T("dnetList.empty.refresh"),
                    RefreshWithActivity);
            }
            else
            {
                body = VState(
                    TextBlock("\uE71E").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(36).Foreground(Slate400),
                    I18n.T("dnetList.empty.noMatched"),
                    I18n.T("dnetList.empty.noMatchedDetail"),
                    I18n.T("dnetList.empty.resetFilters"),
                    ResetFilters);
            }

            // The OS and role menus are stored on view and shown later through
            // view.RenderOsDropdown and view.RenderRoleDropdown when their open flags are set.
            view.osDropdown = VPopover.Layer(
                Border(VStack(0, osOptions.Select(OsMenuItemFor).ToArray()))
                    .Background(Col.Of("#FFFFFF")).CornerRadius(8).BorderBrush(Line200).BorderThickness(1).Width(160),
                CloseOsMenu, HorizontalAlignment.Left, VerticalAlignment.Top, 60, 0, 24, 0, "os-dropdown");
            view.roleDropdown = VPopover.Layer(
                Border(VStack(0, roleOptions.Select(RoleMenuItem).ToArray()))
                    .Background(Col.Of("#FFFFFF")).CornerRadius(8).BorderBrush(Line200).BorderThickness(1).Width(180),
                CloseRoleMenu, HorizontalAlignment.Left, VerticalAlignment.Top, 60, 0, 162, 0, "role-dropdown");

            // ============= 监控卡片 =============
            string duration = DnetMonitorCards.FormatDuration(connectedUntil, clockNow);
            // Each polling sample is mapped through SpeedPointValue; with no samples the speed
            // card receives an empty list.
            var speeds = pollingStore.DynamicData.Count > 0
                ? pollingStore.DynamicData.Select(SpeedPointValue).ToList()
                : new List<double>();
            Element monitorCards = Grid(new[] { GridSize.Star(1), GridSize.Star(1), GridSize.Star(2) }, new[] { GridSize.Star(1) },
                [
                    DnetMonitorCards.LinkStateCard(monitor.SnValue, duration).Grid(0, 0),
                    DnetMonitorCards.TrafficCard(monitor.BytesTransmitted, monitor.BytesReceived).Margin(0, 0, 8, 0).Grid(0, 1),
                    DnetMonitorCards.SpeedCard(speeds).Margin(8, 0, 0, 0).Grid(0, 2)
                ]);
            // Expanded cards show a hover overlay while the pointer is over them; collapsed mode
            // shows a single bar with formatted byte totals and a ToggleMonitor action.
            Element monitorPanel = !monitorCollapsed
                ? Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                        [monitorCards.Grid(0, 0), When(cardsHover, MonitorExpandedOverlay)])
                    .OnPointerEntered(OnCardsPointerEntered)
                    .OnPointerExited(OnCardsPointerExited)
                : DnetMonitorCards.CollapsedBar(monitor.SnValue, duration,
                    DnetListRows.FormatBytes(monitor.BytesTransmitted), DnetListRows.FormatBytes(monitor.BytesReceived), ToggleMonitor);

            Element listCard = Border(
                    Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Auto, GridSize.Auto, GridSize.Star(1) },
                    [
                        toolbar.Grid(0, 0).Margin(0, 0, 0, 6),
                        summaryBar.Grid(1, 0).Margin(0, 0, 0, 6),
                        body.Grid(2, 0)
                    ]))
                .Background(Col.Of("#FFFFFF")).BorderBrush(Gray200Border).BorderThickness(1).CornerRadius(6).Padding(10)
                .Grid(0, 0);

            // The monitor panel takes the auto row under the list card. The dropdowns are added
            // only when their open flags are set, and each reads the layer stored on view earlier
            // in this method.
            Element content = Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1), GridSize.Auto },
                [
                    listCard,
                    monitorPanel.Margin(0, 12, 0, 0).Grid(1, 0),
                    When(osMenuOpen, view.RenderOsDropdown),
                    When(roleMenuOpen, view.RenderRoleDropdown),
                    When(usersFilterOpen, view.RenderUsersFilterDropdown),
                    When(linkFilterOpen, view.RenderLinkFilterDropdown)
                ])
                .Background(Col.Of("#F3F4F6")).Padding(12);

            Element layout = Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Auto, GridSize.Star(1) },
                [header.Grid(0, 0), content.Grid(1, 0)]);

            // ============= 对话框与浮层 =============
            Element overlays = Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                [
                    When(memoTarget.HasValue, MemoDialog),
                    When(ipOpen, view.RenderEditIpDialog),
                    When(roleTarget != null, RoleDialog),
                    When(membersOpen && group != null, view.RenderMemberListDialog),
                    When(manageOpen, view.RenderManageModal),
                    When(view.uiState.AppRestarting, view.RenderRestartingMask),
                    When(rowMenu.HasValue, view.RenderRowMenuLayer),
                    When(npingOpen, view.RenderNpingModal),
                    When(drawerTarget != null, DetailsDrawer),
                    When(firstJoinOpen, view.RenderFirstJoinModal)
                ]);

            // Layout and overlays share one cell, with the overlays drawn last so they sit above
            // the page.
            return Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                [layout.Grid(0, 0), overlays.Grid(0, 0)]);
        }
    }
}
