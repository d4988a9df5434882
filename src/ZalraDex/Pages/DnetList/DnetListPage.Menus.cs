/*
 * Builds the interactive pieces of the group's node list page: filter menu items, row menu
 * buttons, edit dialogs and the details drawer. These pieces share state through RenderScope's
 * setters, and most actions that change data end by calling load(), which refetches the group
 * detail and tracks loading and error state. NetworkWatchScope is driven by a timer tick and by OS
 * connectivity events. It marks the page offline only after five seconds of continuous failure,
 * and after recovery it schedules a reconnect. FieldHeaderScope binds one column field to a header
 * press that toggles sorting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.Networking.Connectivity;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using UxButton = Microsoft.UI.Xaml.Controls.Button;

namespace ZalraDex.Pages.DnetList;

internal sealed partial class DnetListPage : Component<DnetListProps>
{
    // ===================================================================
    //  页面渲染作用域：筛选菜单 / 行菜单 / 弹窗 / 加载
    // ===================================================================
    internal sealed partial class RenderScope
    {
        // ---- 链路状态过滤：清除按钮 ----
        internal Element LinkFilterClearChip()
        {
            // A small pill that clears the link-status filter by replacing the selection with an
            // empty array, not null.
            return Border(
                    HStack(4, new Element[]
                    {
                        TextBlock("\uE711")
                            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                            .FontSize(11)
                            .Foreground(Col.Tt("#64748B"))
                            .VAlign(VerticalAlignment.Center),
                        TextBlock(I18n.T("dnetList.linkFilterClear"))
                            .FontSize(11)
                            .SemiBold()
                            .Foreground(Col.Tt("#64748B"))
                            .VAlign(VerticalAlignment.Center),
                    }).HAlign(HorizontalAlignment.Right))
                .Background(Col.Of("#FFFFFF"))
                .BorderBrush(Col.Of("#E2E8F0"))
                .BorderThickness(1)
                .CornerRadius(7)
                .Padding(9, 3, 9, 3)
                .VAlign(VerticalAlignment.Top)
                .OnPointerPressed((_, e) =>
                {
                    // Marking the press handled keeps ancestor pointer handlers from also reacting
                    // to it.
                    e.Handled = true;
                    setSelectedLinkStatuses(Array.Empty<string>());
                });
        }

        internal Element RenderLinkFilterClear() => LinkFilterClearChip();

        internal void CloseLinkFilter() => setLinkFilterOpen(false);

        internal void Reload()
        {
            // Fire-and-forget is acceptable here because load catches and logs exceptions from its
            // body itself, surfacing them through errMsg.
            _ = load();
        }

        internal void RefreshWithActivity()
        {
            // Records user activity, if the page supplied a callback, before reloading.
            // RetryWithActivity below does exactly the same.
            page._touchActivity?.Invoke();
            _ = load();
        }

        internal void RestoreFromEmpty()
        {
            // The "empty-state-restore" tag is passed to the page's restore callback, which is
            // optional.
            page._restoreActiveAction?.Invoke("empty-state-restore");
        }

        internal void RetryWithActivity()
        {
            page._touchActivity?.Invoke();
            _ = load();
        }

        // ---- os-filter 菜单项 ----
        internal Element OsMenuItem(string code, string name)
        {
            // Selection is an exact string match on the code. The pseudo-code "all" gets the
            // "cloud" icon instead of an OS-specific one.
            bool selected = selectedOsCode == code;
            return Border(
                    HStack(8, new Element[]
                    {
                        VNodeIcon(code == "all" ? "cloud" : code, selected ? Sky700 : Slate600),
                        TextBlock(name)
                            .FontSize(12)
                            .Foreground(selected ? Sky700 : Slate700)
                            .VAlign(VerticalAlignment.Center),
                    }).HAlign(HorizontalAlignment.Left))
                .Background(selected ? Sky50Light : "Transparent")
                .CornerRadius(6)
                .Padding(10, 6, 10, 6)
                .Margin(4)
                .OnPointerPressed((_, e) =>
                {
                    e.Handled = true;
                    // The code is set first and the menu closed second, so a single press both
                    // applies the filter and dismisses the menu.
                    setSelectedOsCode(code);
                    setOsMenuOpen(false);
                });
        }

        internal Element OsMenuItemFor((string Code, string Name) os) => OsMenuItem(os.Code, os.Name);

        internal void CloseOsMenu() => setOsMenuOpen(false);

        // ---- role-filter 菜单项（圆点 + 名称 + 数量） ----
        internal Element RoleMenuItem((string Code, string Name, int Count) role)
        {
            // Columns are Auto / Star / Auto: the dot and the count size to content, and the name
            // absorbs the remaining width, which pushes the count to the right edge.
            bool selected = filterRoleCode == role.Code;
            return Border(
                    Grid(
                        new[] { GridSize.Auto, GridSize.Star(1), GridSize.Auto },
                        Array.Empty<GridSize>(),
                        new Element[]
                        {
                            Factories.Component<StateRipple, StateRippleProps>(new StateRippleProps("#38BDF8"))
                                .Margin(0, 0, 6, 0)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 0, 1, 1),
                            TextBlock(role.Name)
                                .FontSize(12)
                                .Foreground(selected ? Sky700 : Slate700)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 1, 1, 1),
                            TextBlock($"{role.Count}")
                                .FontFamily("Consolas")
                                .FontSize(12)
                                .Foreground(Slate400)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 2, 1, 1),
                        }))
                .Background(selected ? Sky50Light : "Transparent")
                .CornerRadius(6)
                .Padding(10, 6, 10, 6)
                .Margin(4)
                .OnPointerPressed((_, e) =>
                {
                    e.Handled = true;
                    setFilterRoleCode(role.Code);
                    setRoleMenuOpen(false);
                });
        }

        internal void CloseRoleMenu() => setRoleMenuOpen(false);

        // ---- 监控面板折叠切换 ----
        internal void ToggleMonitor()
        {
            // The new value is derived from the render-time monitorCollapsed. It is saved in two
            // places: DnetListMonitor's own store and the shared UI state under "networkMonitor".
            var next = !monitorCollapsed;
            setMonitorCollapsed(next);
            DnetListMonitor.SaveMonitorCollapsed(next);
            App.Services.UIState.SetCollapsibleState("networkMonitor", next);
            // When the panel expands, the hover flag is reset so a stale hover from the collapsed
            // cards does not linger.
            if (!next) setCardsHover(false);
        }

        // 展开状态下的 hover 覆盖层
        internal Element MonitorExpandedOverlay() =>
            DnetMonitorCards.ExpandedOverlay(ToggleMonitor).Grid(0, 0, 1, 1);

        internal void OnCardsPointerEntered(object sender, PointerRoutedEventArgs e) => setCardsHover(true);

        internal void OnCardsPointerExited(object sender, PointerRoutedEventArgs e) => setCardsHover(false);

        // ---- 行菜单项 ----
        internal Element RowMenuItem(string iconSvg, string label, bool enabled, string? tooltip, Action onClick)
        {
            // Disabled items use a lighter grey for both the icon and the label.
            var color = enabled ? Col.Tt("#1F2937") : Col.Tt("#94A3B8");
            // Enabled items close the row menu before running onClick, so the action runs with the
            // menu already cleared. Disabled items get a no-op handler and are also switched off
            // via IsEnabled.
            var button = Button(
                    HStack(10, new Element[]
                    {
                        VIcon.Svg(iconSvg, 14, color, null).VAlign(VerticalAlignment.Center),
                        TextBlock(label)
                            .FontSize(13)
                            .Foreground(color)
                            .VAlign(VerticalAlignment.Center),
                    }).HAlign(HorizontalAlignment.Left),
                    enabled
                        ? () =>
                        {
                            setRowMenu(null);
                            onClick();
                        }
                        : () => { })
                .Background("Transparent")
                .Padding(10, 6, 10, 6)
                .CornerRadius(0)
                .HorizontalAlignment(HorizontalAlignment.Stretch)
                .HorizontalContentAlignment(HorizontalAlignment.Left)
                .IsEnabled(enabled)
                .AutomationName("row-item-" + label)
                .Resources(r => r.Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9")))
                .Set((UxButton b) => b.BorderThickness = new Thickness(0))
                .OnPointerEntered((s, _) => SetMenuHoverBackground(s, true))
                .OnPointerExited((s, _) => SetMenuHoverBackground(s, false));
            // The tooltip is attached only to disabled items with non-empty text, where it can
            // explain why the action is unavailable.
            if (!enabled && !string.IsNullOrEmpty(tooltip))
                button = button.ToolTip(tooltip);
            return button;
        }

        // ---- 退出节点确认 ----
        internal void ConfirmQuitNode(GroupNode n)
        {
            // The node and this scope are captured in a QuitNodeScope so its QuitAsync can be
            // handed to the confirm service as a bound method. The danger-toned dialog is also
            // given a callback that reloads the group.
            var quit = new QuitNodeScope { Owner = this, Node = n };
            App.Services.Confirm.Require(
                I18n.T("dnetList.confirmDialog.quitNodeHeader"),
                I18n.T("dnetList.confirmDialog.quitNodeMessage"),
                I18n.T("dnetList.confirmDialog.quit"),
                ConfirmTone.Danger,
                quit.QuitAsync,
                () => { _ = load(); },
                null);
        }

        // ---- 编辑备注弹窗 ----
        internal Element MemoDialog()
        {
            // memoTarget.Value requires memoTarget to hold a value, so this dialog may only be
            // rendered while a memo target is set.
            var id = memoTarget.Value.Item1;
            var name = memoTarget.Value.Item2;
            // Cancel just clears the target. Save clears it and then reloads so the new name
            // appears in the list.
            return Factories.Component<EditNodeNameDialog, EditNodeNameProps>(new EditNodeNameProps(
                    id, name,
                    () => setMemoTarget(null),
                    () =>
                    {
                        setMemoTarget(null);
                        _ = load();
                    }))
                .Grid(0, 0, 1, 1);
        }

        // ---- 编辑成员角色弹窗 ----
        internal Element RoleDialog()
        {
            // Same pattern as MemoDialog: roleTarget together with groupId identifies the member,
            // and saving clears the target and reloads.
            return Factories.Component<EditUserRoleDialog, EditUserRoleProps>(new EditUserRoleProps(
                    groupId, roleTarget,
                    () => setRoleTarget(null),
                    () =>
                    {
                        setRoleTarget(null);
                        _ = load();
                    }))
                .Grid(0, 0, 1, 1);
        }

        internal void CloseMembers() => setMembersOpen(false);

        internal void OnMembersChanged()
        {
            _ = load();
        }

        internal void CloseManage() => setManageOpen(false);

        internal void OnManageChanged()
        {
            _ = load();
        }

        internal void CloseRowMenu() => setRowMenu(null);

        // ---- 详情抽屉 ----
        internal Element DetailsDrawer()
        {
            // drawerTarget is asserted non-null, so the drawer must only be rendered while a
            // target is set. A missing current-user IP becomes an empty string. Both the
            // component's own close callback and the layer's dismiss clear the same target.
            var drawer = Factories.Component<RelativeIPDetails, RelativeIPDetailsProps>(new RelativeIPDetailsProps(drawerTarget!,
                App.Services.Users.Current.Ip ?? string.Empty, showTopology, setShowTopology, () => setDrawerTarget(null)));
            return VDrawer.Layer(drawer, () => setDrawerTarget(null), 400, null);
        }

        // ---- 首次加入：把本机客户端节点加入当前组 ----
        internal async Task JoinCurrentClientAsync()
        {
            // The local client node is found by comparing each node's Mac with this machine's id,
            // ignoring case.
            var nodes = await App.Services.Home.GetClientNodesAsync();
            string? machineId = null;
            try
            {
                // If the machine id lookup throws, the error is swallowed and machineId stays
                // null.
                machineId = App.Services.MachineId.GetMachineId();
            }
            catch
            {
            }
            var featureobjId = nodes
                .FirstOrDefault(n => string.Equals(n.Mac, machineId, StringComparison.OrdinalIgnoreCase))
                ?.FeatureobjIdText;
            // When no node matches, nothing is joined and the exception propagates to whoever
            // awaits this task.
            if (string.IsNullOrEmpty(featureobjId))
                throw new InvalidOperationException("找不到当前用户的客户端节点");
            // load is awaited, so the returned task completes only after the refreshed group has
            // been stored.
            await App.Services.Home.JoinGroupAsync(groupId, new[] { featureobjId });
            await load();
        }

        internal void CloseFirstJoin() => setFirstJoinOpen(false);

        // ---- 加载组详情 ----
        internal async Task load()
        {
            // The error is cleared before fetching, so a retry hides the previous message while
            // loading.
            setLoading(true);
            setErrMsg(null);
            try
            {
                // Zero is treated as an unusable id. The message shows the raw Props.GroupId
                // rather than the derived groupId.
                if (groupId == 0)
                    throw new InvalidOperationException($"invalid groupId: {page.Props.GroupId}");
                var g = await App.Services.Home.GetGroupDetailAsync(groupId);
                setGroup(g);
                setLastRefreshAt(DateTime.Now);
            }
            catch (Exception ex)
            {
                App.Services.Log.Error(ex, "dnetList.load failed");
                setErrMsg(ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the loading flag never stays set after a
                // fetch ends.
                setLoading(false);
            }
        }
    }

    // ===================================================================
    //  网络状态轮询（5s 断线容忍）
    // ===================================================================
    private sealed class NetworkWatchScope
    {
        /// <summary>
        /// Queue used to marshal connectivity events and delayed reconnect work back to the UI
        /// thread.
        /// </summary>
        public DispatcherQueue dq;
        public RenderScope scope;

        internal void OnNetTimerTick(DispatcherQueueTimer sender, object args)
        {
            CheckNetwork();
        }

        internal void OnNetworkStatusChanged(object sender)
        {
            // The status-changed event is not assumed to arrive on the UI thread. Stopping and
            // restarting the timer resets its interval, so the next check comes one full interval
            // after the change.
            dq.TryEnqueue(() =>
            {
                if (scope.page._disposed) return;
                scope.page._netTimer.Stop();
                scope.page._netTimer.Start();
            });
        }

        internal void CheckNetwork()
        {
            var page = scope.page;
            // Ticks that arrive after disposal are ignored.
            if (page._disposed) return;
            var up = false;
            try
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                // The network counts as up only when a profile exists and reports full internet
                // access. A thrown exception is logged and leaves up false, which counts as a
                // failure tick.
                up = profile is not null && profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
            }
            catch (Exception ex)
            {
                App.Services.Log.Error(ex, "network status check failed");
            }
            if (up)
            {
                // Any success resets the failure clock. State is pushed only on a down-to-up
                // transition, so repeated healthy ticks are quiet.
                page._netErrorSince = null;
                if (page._netDown)
                {
                    page._netDown = false;
                    scope.setNetDown(page._netDown);
                    // 恢复管线在跑时不重复触发，由会话层统一处理
                    if (!App.Services.NetworkRecovery.Current.PipelineActive)
                    {
                        // After a two-second delay, reconnection is posted to the UI thread.
                        // Disposal is rechecked there because the page may have closed during the
                        // wait.
                        _ = Task.Delay(2000).ContinueWith(_ => dq?.TryEnqueue(() =>
                        {
                            if (page._disposed) return;
                            _ = scope.reconnectOperationSocket();
                            _ = App.Services.GroupConnection.InitAutoConnectAsync(true);
                        }));
                    }
                }
            }
            else
            {
                // M3b：睡眠醒来/断网时 adapter 短暂失活——宽限期内不记断网
                if (ZalraDex.Services.Edge.PowerEventService.IsWakeGrace)
                {
                    // During the wake grace period the failure clock is cleared, so that time
                    // never counts toward the offline threshold.
                    page._netErrorSince = null;
                }
                else
                {
                    // ??= keeps the time of the first failure in a run. With failures seen at t=0,
                    // t=3s and t=6s, the gaps are 0 and 3000 ms (still online), then 6000 ms ≥
                    // 5000, so the page flips to offline once.
                    page._netErrorSince ??= DateTime.Now;
                    if (!page._netDown && (DateTime.Now - page._netErrorSince.Value).TotalMilliseconds >= 5000)
                    {
                        page._netDown = true;
                        scope.setNetDown(page._netDown);
                    }
                }
            }
        }
    }

    // ===================================================================
    //  列头字段点击
    // ===================================================================
    private sealed class FieldHeaderScope
    {
        /// <summary>
        /// Column identifier passed to ToggleSort when this header is pressed.
        /// </summary>
        public string field;
        public RenderScope scope;

        internal void OnPressed(object sender, PointerRoutedEventArgs e)
        {
            // The press is marked handled before toggling so parent pointer handlers do not also
            // process it.
            e.Handled = true;
            scope.ToggleSort(field);
        }
    }
}
