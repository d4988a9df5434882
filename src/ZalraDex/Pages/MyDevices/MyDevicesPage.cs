/*
 * Renders a device list page: it loads groups and client nodes, turns them into DeviceRow cards,
 * filters them by search text and online/offline status, and offers connect, disconnect and detail
 * actions on each card. Render keeps all page state in hooks. A mount-only effect starts Load and
 * subscribes to WebSocket messages, and each message restarts a 2-second timer that ends in a
 * reload. Loaded data goes through DeviceRow.BuildRows and FilterRows into the header, stats card
 * and card grid, all inside one memoized element. Connect and disconnect use the local group
 * connection service when the device is this machine; otherwise they send a server command and
 * poll until the link is confirmed, then refresh the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Pages.DnetList;
using ZalraDex.Reactive;
using ZalraDex.Services.Edge;
using ZalraDex.Stores;
using ZalraDex.Theming;
using Windows.ApplicationModel.DataTransfer;

namespace ZalraDex.Pages.MyDevices;
using GroupItem = ZalraDex.Models.GroupItem;

/// <summary>
/// 我的设备页：设备列表（搜索 + 状态筛选 + 刷新 + 卡片网格）、连接/断开组、
/// 详情抽屉、WS 变更监听、组选择弹窗。
/// </summary>
internal sealed class MyDevicesPage : Component<MyDevicesProps>
{
    // ============ Slate/Sky 配色色板 ============
    private static string Slate400 { get { return Col.Tt("#94A3B8"); } }
    /// <summary>
    /// The palette entries are properties, not constants, so the helper call runs again on every
    /// read rather than once at type load.
    /// </summary>
    private static string Slate500 { get { return Col.Tt("#64748B"); } }
    private static string Slate600 { get { return Col.Tt("#475569"); } }
    private static string Slate700 { get { return Col.Tt("#334155"); } }
    private static string Slate900 { get { return Col.Tt("#0F172A"); } }
    private static string Sky700 { get { return Col.Tt("#0369A1"); } }
    private static string Sky800 { get { return Col.Tt("#075985"); } }
    private static string Line { get { return Col.Of("#E2E8F0"); } }
    private static string Line200 { get { return Col.Of("#E2E8F0"); } }
    private static string Emerald700 { get { return Col.Tt("#047857"); } }
    private static string Blue600 { get { return Col.Of("#2563EB"); } }
    private static string Blue700 { get { return Col.Of("#1D4ED8"); } }
    private static string Red500 { get { return Col.Of("#EF4444"); } }
    private static string Red600 { get { return Col.Of("#DC2626"); } }   // 危险操作文字/图标

    /// <summary>i18n 短键 "myDevices.xxx"。</summary>
    private static string T(string key) { return I18n.T("myDevices." + key); }

    /// <summary>
    /// Owns the token of the newest Load run. Each Load cancels and replaces it, and the unmount
    /// cleanup cancels it, so results from a superseded run are discarded.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// One-shot debounce timer shared by every WebSocket message. Only the newest timer is kept
    /// alive; earlier ones are disposed before they fire.
    /// </summary>
    private Timer? _wsDebounce;

    /// <summary>
    /// All page state lives in the hooks below. Helper methods outside Render reach the newest
    /// refresh and search setters through the _refresh and _setSearch fields, which are reassigned
    /// on every render.
    /// </summary>
    public override Microsoft.UI.Reactor.Core.Element Render()
    {
        // The search text starts empty. The status filter starts at "all", which is one of the
        // three keys used by BuildStatusSegmented: "all", "online" and "offline".
        var (filter, setFilter) = UseState("");
        var (statusFilter, setStatusFilter) = UseState("all");
        // Null means not loaded yet. Render treats null nodes as zero rows, and BuildRows receives
        // an empty list when groups is null.
        var (groups, setGroups) = UseState<List<GroupItem>?>(null);
        var (nodes, setNodes) = UseState<List<ClientNode>?>(null);
        var (loading, setLoading) = UseState(true);
        var (errMsg, setErrMsg) = UseState<string?>(null);
        // A non-null value opens the group picker, in connect mode for connPending and disconnect
        // mode for discPending. Each is cleared by its cancel action or after a group is chosen.
        var (connPending, setConnPending) = UseState<DevicePending?>(null);
        var (discPending, setDiscPending) = UseState<DevicePending?>(null);
        // Records which device started the current connect or disconnect, so IsDeviceConnecting
        // can show a spinner on that card only. It is cleared in the finally block of both
        // operations.
        var (activeAction, setActiveAction) = UseState<DeviceAction?>(null);
        var (detailRow, setDetailRow) = UseState<DeviceRow?>(null);

        // 进页即用首页已拉的同一份设备列表（暖启动直接显示上次数据）
        if (nodes == null && App.Services.PageCache.Home.UserNodes is List<ClientNode> homeNodesList)
        {
            // Setting state during render is limited to the first pass: once nodes is non-null the
            // condition fails, so the cached list is applied once and no render loop follows.
            // Clearing loading here lets the cached cards show while Load refreshes in the
            // background.
            setNodes(homeNodesList);
            if (App.Services.PageCache.Home.Groups is List<GroupItem> homeGroups) setGroups(homeGroups);
            setLoading(false);
        }

        // 页面加载时拉取数据，WS 变更 2s debounce 刷新
        UseEffect(() =>
        {
            // The effect has an empty dependency array, so it runs once on mount. Load is fired
            // without being awaited and reports its own errors.
            _ = Load();
            // The context is captured now because the timer callback runs on a thread-pool thread;
            // posting through this context runs Load where the state setters were created.
            var ui = SynchronizationContext.Current;
            Action<JsonElement> wsHandler = payload =>
            {
                // Disposing the previous timer before creating a new one makes this a trailing
                // debounce. For example, messages at 0 s, 1.5 s and 3 s give a single Load at 5 s.
                _wsDebounce?.Dispose();
                _wsDebounce = new Timer(
                    state => ((SynchronizationContext?)state)?.Post(posted => _ = Load(), null),
                    ui, 2000, Timeout.Infinite);
            };
            // The handler ignores the payload. Any message counts as a change signal.
            App.Services.Ws.Subscribe(wsHandler, null);
            // The cleanup undoes everything the effect set up: it stops a pending debounce,
            // unsubscribes the same delegate instance, and cancels any Load still running so its
            // setters are not reached after unmount.
            return () =>
            {
                _wsDebounce?.Dispose();
                _wsDebounce = null;
                App.Services.Ws.Unsubscribe(wsHandler);
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            };
        }, Array.Empty<object>());

        // These fields are reassigned on every render so that code holding only the component
        // instance calls the newest closures, not ones captured during an earlier render.
        _refresh = Refresh;
        _setSearch = setFilter;

        // The memo body runs again only when an entry in the dependency array changes. The three
        // store hooks inside it track the user, connection and page-cache stores through ctx.
        return Factories.Memo(ctx =>
        {
            ReactiveHooks.UseI18n(ctx);
            var user = ReactiveHooks.UseStore<UserInfo>(ctx, App.Services.Users);
            var conn = ReactiveHooks.UseStore<ConnectionSnapshot>(ctx, App.Services.Connections);
            // Only DevicesRefreshing is read from this store. It drives the spinning refresh icon,
            // separately from the page-level loading flag.
            var cache = ReactiveHooks.UseStore<PageCacheState>(ctx, App.Services.PageCache);   // DevicesRefreshing → 刷新按钮原地转圈

            // A missing IP or the placeholder "--" becomes an empty string before it reaches
            // BuildRows and the header. The header turns an empty value back into "--" for
            // display.
            var ipForIncludes = string.IsNullOrEmpty(user.Ip) || user.Ip == "--" ? string.Empty : user.Ip;
            // IsDeviceConnecting is passed as a callback so BuildRows can decide the loading state
            // of each device-group pair using the current activeAction.
            var rows = nodes == null
                ? new List<DeviceRow>()
                : DeviceRow.BuildRows(nodes, groups ?? new List<GroupItem>(), ipForIncludes, IsDeviceConnecting);

            // Rows are filtered with the raw filter text, while the trimmed query only decides
            // whether the "no search result" view appears.
            var filtered = DeviceRow.FilterRows(rows, filter, statusFilter);
            var query = filter.Trim();

            // Both counters come from the unfiltered data: online devices across all rows, and
            // connected groups from the connection store's list.
            var onlineCount = DeviceRow.OnlineCount(rows);
            var connectedGroupCount = DeviceRow.ConnectedGroupCount(conn.ConnectList);

            // 页头 / 设备列表区
            var content = Factories.Grid(
                new[] { GridSize.Star(1) },
                new[] { GridSize.Auto, GridSize.Star(1) },
                BuildHeader(filter, setFilter, statusFilter, setStatusFilter, ipForIncludes, Refresh, cache.DevicesRefreshing).Grid(0, 0),
                BuildListArea(rows, filtered, query, onlineCount, connectedGroupCount,
                    loading, errMsg,
                    OpenConnectPending,
                    OpenDisconnectPending,
                    row => setDetailRow(row)).Grid(1, 0));

            // 交互面：组选择弹窗 + 详情抽屉
            var overlays = Factories.Grid(
                new[] { GridSize.Star(1) },
                new[] { GridSize.Star(1) },
                Factories.When(connPending != null, () => BuildGroupPickDialog(connPending!, true,
                    g => OnConnectSelect(connPending!, g),
                    () => setConnPending(null)).Grid(0, 0)),
                Factories.When(discPending != null, () => BuildGroupPickDialog(discPending!, false,
                    g => OnDisconnectSelect(discPending!, g),
                    () => setDiscPending(null)).Grid(0, 0)),
                Factories.When(detailRow != null, () => VDrawer.Layer(
                    Factories.Component<NodeDetailsDrawer, NodeDetailsDrawerProps>(
                        new NodeDetailsDrawerProps(
                            GroupConnectionService.ToGroupNode(detailRow!.Node),
                            () => setDetailRow(null))),
                    () => setDetailRow(null), 400, null)));

            // Overlays share the single cell with the content and are declared after it, so
            // dialogs and the drawer sit above the list.
            return Factories.Grid(
                new[] { GridSize.Star(1) },
                new[] { GridSize.Star(1) },
                content.Grid(0, 0),
                overlays.Grid(0, 0));
        }, new object[] { filter, statusFilter, groups, nodes, loading, errMsg, connPending, discPending, activeAction, detailRow, Props, ThemeService.Version });

        // 拉取组与设备列表
        async Task Load()
        {
            // Cancelling the previous run first means that, if two loads overlap, only the newest
            // one writes state. The older run sees its token cancelled after WhenAll and returns.
            _cts?.Cancel();
            _cts?.Dispose();
            var cts = new CancellationTokenSource();
            _cts = cts;
            var ct = cts.Token;

            // 有缓存时不转整页 loading，仅静默刷新
            if (!(App.Services.PageCache.Home.UserNodes is List<ClientNode>))
                setLoading(true);
            // This indicator is set on every run, including the first one without a cache, and the
            // finally block clears it in all outcomes.
            App.Services.PageCache.SetDevicesRefreshing(true);   // 静默刷新指示（按钮原地转圈），非整页 loading
            try
            {
                // Both requests start before either is awaited, so they run at the same time.
                // WhenAll throws if either fails, and the outer catch handles that.
                var groupTask = App.Services.Home.GetGroupsAsync(ct);
                var nodeTask = App.Services.Home.GetClientNodesAsync(ct);
                await Task.WhenAll(groupTask, nodeTask);
                // A load that is cancelled while its requests are in flight stops before touching
                // state, so a newer run's results are not overwritten.
                if (ct.IsCancellationRequested) return;
                // Reading Result here does not block, because WhenAll has already completed both
                // tasks successfully.
                var groupList = groupTask.Result;
                var nodeList = nodeTask.Result;
                setGroups(groupList);
                setNodes(nodeList);
                // 拉得到才覆盖缓存（拉失败不把缓存清空）
                App.Services.PageCache.UpdateHome(c => { c.UserNodes = nodeList; });

                // 按本机 machine-id 匹配设备，拿到本机真实 IP
                try
                {
                    // Finds this machine's own device by comparing EffectiveMac with the local
                    // machine id, ignoring case. The IP of that device becomes the user's IP in
                    // the header.
                    var machineId = App.Services.MachineId.GetMachineId();
                    var mine = nodeList.FirstOrDefault(n => string.Equals(n.EffectiveMac, machineId, StringComparison.OrdinalIgnoreCase));
                    if (mine != null && !string.IsNullOrEmpty(mine.IpAddress))
                    {
                        App.Services.Users.Update(u =>
                        {
                            u.Ip = mine.IpAddress;
                            // ??= keeps an existing CurrentNode. A snapshot of the matched device
                            // is written only when none was set, and its featureobjId is what
                            // GetCurrentNodeIdJson reads later.
                            u.CurrentNode ??= System.Text.Json.JsonSerializer.SerializeToElement(new
                            {
                                id = mine.IdText,
                                ipAddress = mine.IpAddress,
                                mac = mine.Mac,
                                featureobjId = mine.FeatureobjId,
                            });
                        });
                    }
                }
                catch { /* ignore */ }
            }
            catch (Exception err)
            {
                // Cancellation surfaces as an exception from WhenAll; returning here skips the
                // error message and toast, and finally still runs.
                if (ct.IsCancellationRequested) return;
                App.Services.Log.Error(err, "[myDevices] 设备数据加载失败");
                // Storing the message lets BuildListArea show it in place of the empty-list text
                // when no rows exist.
                setErrMsg(err.Message);
                Toast(T("errorPrefix"), err.Message);
            }
            finally
            {
                // A cancelled run leaves loading as it is, because the run that replaced it now
                // owns that flag.
                if (!ct.IsCancellationRequested) setLoading(false);
                App.Services.PageCache.SetDevicesRefreshing(false);   // 静默刷新结束（成功/失败/取消）
            }
        }

        // Discards the task on purpose; Load handles its own exceptions.
        void Refresh() => _ = Load();

        // Returns true only while the group is connecting. If an action is recorded, it also
        // requires the same group and the same device key. Example: group G is connecting and
        // activeAction is (G, key A); device A gets true and device B gets false. With no recorded
        // action, every device in G shows as connecting.
        bool IsDeviceConnecting(ClientNode device, string groupId)
        {
            if (!App.Services.Connections.IsConnecting(groupId)) return false;
            // 转圈只落在被点击的那台设备上：同一组可能正由别的设备连接
            var act = activeAction;
            if (act == null) return true;   // 无具体操作上下文时保持组级行为
            return act.GroupId == groupId && act.DeviceKey == DeviceKey(device);
        }

        // ============ 连接 / 断开 ============
        void OpenConnectPending(DeviceRow row)
        {
            // Offline devices get a warning toast and no picker, and the same key is used for the
            // title and the text.
            if (!row.IsOnline)
            {
                Toast(T("toast.offline"), T("toast.offline"), warn: true);
                return;
            }
            // A device with no groups opens no picker and shows no message.
            if (row.Groups.Count == 0) return;
            setConnPending(new DevicePending(row.Node, row.Groups));
        }

        // Uses all connected display groups first; only when there are none does it fall back to
        // the single ConnectedGroup or ActionGroup. Two or more candidates open the picker;
        // exactly one disconnects right away; zero does nothing.
        void OpenDisconnectPending(DeviceRow row)
        {
            // 取设备全部已连接组；无则退回 ConnectedGroup / ActionGroup
            var connectedIds = row.ConnectedDisplayGroups.ToList();
            var singleFallback = row.ConnectedGroup ?? row.ActionGroup;
            var fallback = singleFallback != null ? new List<DeviceGroupRef> { singleFallback } : new List<DeviceGroupRef>();

            var picked = connectedIds.Count > 0 ? connectedIds : fallback;
            if (picked.Count == 0) return;
            if (picked.Count > 1)
            {
                setDiscPending(new DevicePending(row.Node, picked));
                return;
            }
            _ = DisconnectDeviceFromGroup(row.Node, picked[0]);
        }

        // Checks online state again at selection time, because the device in the pending snapshot
        // may have gone offline after the dialog opened. The dialog stays open in that case.
        void OnConnectSelect(DevicePending pending, DeviceGroupRef group)
        {
            if (!DeviceRow.IsOnlineOf(pending.Device)) return;  // 离线：打开时已提示，不连接
            setConnPending(null);
            _ = ConnectDeviceToGroup(pending.Device, group);
        }

        // The picker is closed before the disconnect starts, so the card's loading state shows the
        // progress.
        void OnDisconnectSelect(DevicePending pending, DeviceGroupRef group)
        {
            setDiscPending(null);
            _ = DisconnectDeviceFromGroup(pending.Device, group);
        }

        // Returns early without a message when the group id is empty, when the group is already
        // connecting, when this machine is already connected to it, or when the device's linkGroup
        // already lists it. Otherwise it marks the action, runs the connect, and in all outcomes
        // clears loading and refreshes.
        async Task ConnectDeviceToGroup(ClientNode device, DeviceGroupRef group)
        {
            var dnetId = group.GroupId;
            if (string.IsNullOrEmpty(dnetId)) return;
            var connections = App.Services.Connections;
            if (connections.IsConnecting(dnetId) || (IsCurrentMachineDeviceFn(device) && connections.IsConnected(dnetId))) return;
            if (IsAlreadyActiveDevice(device, dnetId)) return;

            // activeAction is set before the loading flag so the next render shows the spinner on
            // this device only.
            setActiveAction(new DeviceAction(dnetId, DeviceKey(device)));
            connections.SetConnectionLoading(dnetId, true);
            try
            {
                // 本机目标组必须走完整的 StartConnectionAsync 路径（应用组凭据并加入），
                // 仅切换服务端链接不会让本机节点真正连上。
                if (IsCurrentMachineDeviceFn(device))
                {
                    // Uses the group from the loaded list when the normalized ids match, and
                    // fetches it by filter only when it is not there.
                    var groupInfo = groups?.FirstOrDefault(g => DeviceRow.Normalize(g.GroupId) == DeviceRow.Normalize(dnetId))
                                    ?? await App.Services.Home.GetGroupByFilterAsync(dnetId);
                    // StartConnectionAsync reports failure through the callback rather than by
                    // throwing. The callback stores the message, and a non-null value after the
                    // await turns into a toast.
                    string? error = null;
                    await App.Services.GroupConnection.StartConnectionAsync(new StartConnectionOptions(
                        dnetId, groupInfo.NameText, groupInfo.Nodes,
                        GroupConnectionService.ToGroupNode(device),
                        false, false, null,
                        msg => error = msg));
                    if (error != null)
                    {
                        Toast(T("toast.connectFailed"), error);
                        // This return still passes through the finally block, so loading is
                        // cleared and the list reloads.
                        return;
                    }
                }
                else
                {
                    // Other devices are switched on the server side and polled; a timeout comes
                    // back as an exception and reaches the catch below.
                    await ControlDeviceConnection(device, group, connect: true);
                }
            }
            catch (Exception err)
            {
                App.Services.Log.Error(err, $"[myDevices] 连接组 {dnetId} 失败");
                Toast(T("toast.connectFailed"), err.Message);
            }
            finally
            {
                connections.SetConnectionLoading(dnetId, false);
                setActiveAction(null);
                _refresh();
            }
        }

        // Works like ConnectDeviceToGroup, but the only guard is a group that is already
        // connecting. This machine leaves the group through the local service; any other device
        // gets a server command.
        async Task DisconnectDeviceFromGroup(ClientNode device, DeviceGroupRef group)
        {
            var dnetId = group.GroupId;
            if (string.IsNullOrEmpty(dnetId)) return;
            var connections = App.Services.Connections;
            if (connections.IsConnecting(dnetId)) return;

            setActiveAction(new DeviceAction(dnetId, DeviceKey(device)));
            connections.SetConnectionLoading(dnetId, true);
            try
            {
                // 本机目标：正常离开组，而不是仅切换服务端链接
                if (IsCurrentMachineDeviceFn(device))
                {
                    await App.Services.GroupConnection.DisconnectGroupAsync(dnetId);
                    // Returning inside try still runs finally, which clears loading, clears
                    // activeAction and refreshes.
                    return;
                }
                await ControlDeviceConnection(device, group, connect: false);
            }
            catch (Exception err)
            {
                App.Services.Log.Error(err, $"[myDevices] 断开组 {dnetId} 失败");
                Toast(T("toast.disconnectFailed"), err.Message);
            }
            finally
            {
                connections.SetConnectionLoading(dnetId, false);
                setActiveAction(null);
                _refresh();
            }
        }
    }

    // ============ 页头 ============
    private Microsoft.UI.Reactor.Core.Element BuildHeader(
        string filter, Action<string> setFilter,
        string statusFilter, Action<string> setStatusFilter,
        string ip, Action refresh, bool refreshing)
    {
        // 左：「我的 IP: <ip>」；右：搜索 + 状态筛选 + 云控制台 + 刷新
        var left = Factories.HStack(0,
                Factories.HStack(6,
                    VIcon.Glyph("\uE753", 14, Sky800).VAlign(VerticalAlignment.Center),
                    Factories.HStack(4,
                        Factories.TextBlock(I18n.T("homePage.myIP") + ":").FontSize(13).Foreground(Sky800).VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(string.IsNullOrEmpty(ip) ? "--" : ip).FontFamily("Consolas").FontSize(13).Foreground(Sky800).VAlign(VerticalAlignment.Center)
                    ).VAlign(VerticalAlignment.Center)
                ).VAlign(VerticalAlignment.Center))
            .HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Bottom);

        // The search box writes straight into the filter state, so each keystroke triggers a new
        // render and a new filtering pass over all rows.
        var right = Factories.HStack(8,
                VInput.Element(new VInputOptions(filter, setFilter, T("searchPlaceholder"), "\uE721", "my-devices-search",
                    28, 12, 38, 0, 12, false, false, null)).Width(168),
                BuildStatusSegmented(statusFilter, setStatusFilter),
                CloudConsoleButton(),
                GhostTextButton("\uE72C", T("refresh"), "my-devices-refresh", refresh, refreshing))
            .HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Bottom);

        // The left column takes the remaining width and the right column sizes to its tools, so
        // the tools stay at the right edge.
        return Factories.Grid(
            new[] { GridSize.Star(1), GridSize.Auto },
            Array.Empty<GridSize>(),
            left.Grid(0, 0).Margin(12, 0, 0, 0),
            right.Grid(0, 1).Margin(0, 0, 12, 0))
        .Height(40);
    }

    /// <summary>云控制台按钮。</summary>
    private static Microsoft.UI.Reactor.Core.Element CloudConsoleButton() =>
        Factories.Button(
            Factories.HStack(5,
                VIcon.Svg("fluent--cloud-desktop-20-filled", 16, Col.Tt("#075985"), 0.6).VAlign(VerticalAlignment.Center),
                Factories.TextBlock(I18n.T("titlebar.cloudConsole")).FontSize(12).Foreground(Col.Tt("#334155")).VAlign(VerticalAlignment.Center)),
            OpenCloudConsole)
            .Padding(9, 0, 9, 0).Height(24).CornerRadius(12)
            .AutomationName("my-devices-cloud-console")
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#E2E8F0"))
                .Set("ButtonBackgroundPressed", Col.Of("#CBD5E1"))
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));

    /// <summary>
    /// Opens the console address through the shell so the default browser handles it. Launch
    /// failures are logged and not shown to the user.
    /// </summary>
    private static void OpenCloudConsole()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://console.example") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Services.Log.Error(ex, "[myDevices] 打开云控制台失败");
        }
    }

    // 设备状态分段筛选（全部/在线/离线）
    private Microsoft.UI.Reactor.Core.Element BuildStatusSegmented(
        string statusFilter, Action<string> setStatusFilter)
    {
        // The first element of each tuple is the key compared with statusFilter and passed to
        // FilterRows; the second is the localized label.
        var options = new[]
        {
            ("all", T("filterAll")),
            ("online", T("filterOnline")),
            ("offline", T("filterOffline")),
        };
        return Factories.Border(
                Factories.Grid(
                    new[] { GridSize.Star(1), GridSize.Star(1), GridSize.Star(1) },
                    new[] { GridSize.Star(1) },
                    options.Select((o, index) =>
                    {
                        // Exactly one segment is highlighted when statusFilter holds one of the
                        // three keys; any other value leaves all three unhighlighted.
                        var active = statusFilter == o.Item1;
                        return (Microsoft.UI.Reactor.Core.Element)Factories.Border(
                                Factories.TextBlock(o.Item2).FontSize(11).Foreground(active ? Sky800 : Slate600)
                                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                            .Background(active ? "#FFFFFF" : "#00FFFFFF")
                            .CornerRadius(5)
                            .OnPointerPressed((_, e) => { e.Handled = true; setStatusFilter(o.Item1); })
                            .Grid(0, index);
                    }).ToArray()))
            .Background(Col.Of("#E2E8F0"))
            .CornerRadius(6).Width(100).Height(28).Padding(3)
            .AutomationName("my-devices-status-filter");
    }

    // ============ 列表区 ============
    private Microsoft.UI.Reactor.Core.Element BuildListArea(
        List<DeviceRow> rows, List<DeviceRow> filtered, string query,
        int onlineCount, int connectedCount,
        bool loading, string? errMsg,
        Action<DeviceRow> onConnect, Action<DeviceRow> onDisconnect, Action<DeviceRow> onDetails)
    {
        // Branch order matters. Any visible row shows the list; otherwise a non-empty query shows
        // the search-empty view; otherwise no rows at all shows the empty or error view. When rows
        // exist but the status filter hides them all with no query, nothing is drawn.
        if (filtered.Count > 0)
        {
            return VScroll.Viewer(
                    Factories.VStack(12,
                        BuildStatsCard(rows.Count, onlineCount, connectedCount),
                        BuildCardRows(filtered, onConnect, onDisconnect, onDetails))
                    .Padding(14, 12, 14, 12))
                .HorizontalScrollMode(ScrollMode.Disabled);   // 禁水平滚动
        }

        // query is the trimmed filter, so a filter made only of spaces never reaches this branch.
        if (!string.IsNullOrEmpty(query))
        {
            // 搜索无结果：搜索图标 + 提示 + [清除搜索]
            var text = query;
            return Factories.VStack(12,
                    VIcon.Glyph("\uE721", 48, "#CBD5E1").HAlign(HorizontalAlignment.Center),
                    Factories.TextBlock(I18n.T("myDevices.searchNoResult", text)).FontSize(14).Foreground(Slate400).HAlign(HorizontalAlignment.Center),
                    Factories.Button(
                        Factories.TextBlock(T("clearSearch")).FontSize(12).Foreground(Col.Tt("#0EA5E9")),
                        () => SetSearch(string.Empty))
                        .Background(Col.Of("#00FFFFFF"))
                        .Padding(4).MinWidth(0).MinHeight(0)
                        .AutomationName("clear-devices-search"))
                .VAlign(VerticalAlignment.Center).HAlign(HorizontalAlignment.Center);
        }

        if (rows.Count == 0)
        {
            // 空列表：有错误时显示错误文案，否则显示空提示
            return loading
                ? Factories.Empty()
                : Factories.VStack(0,
                        Factories.Image(AssetUri("noData.png")).Width(280).Height(160).Opacity(0.8),
                        Factories.TextBlock(string.IsNullOrWhiteSpace(errMsg) ? T("empty") : errMsg!)
                            .FontSize(13).Foreground(Slate400).HAlign(HorizontalAlignment.Center)
                            .TextWrapping(TextWrapping.Wrap).MaxWidth(320).Margin(0, 10, 0, 0))
                    .VAlign(VerticalAlignment.Center).HAlign(HorizontalAlignment.Center);
        }

        return Factories.Empty();
    }

    /// <summary>
    /// Goes through the field so the clear-search button calls the filter setter of the most recent
    /// render.
    /// </summary>
    private void SetSearch(string value)
    {
        _setSearch(value);
    }

    // ============ 统计卡片 ============
    private Microsoft.UI.Reactor.Core.Element BuildStatsCard(int total, int online, int connected)
    {
        // Total is the count of all rows, not of the filtered ones, so the counts stay the same
        // while searching.
        return Factories.Border(
                Factories.Grid(
                    new[] { GridSize.Star(1), GridSize.Auto },
                    new[] { GridSize.Auto },
                    // 左：标题 + 副标题
                    Factories.VStack(2,
                        Factories.TextBlock(T("statsTitle")).FontSize(15).Bold().Foreground(Col.Tt("#020617")),
                        Factories.TextBlock(T("statsSubtitle")).FontSize(12).Foreground(Slate500)
                            .TextWrapping(TextWrapping.Wrap)).VAlign(VerticalAlignment.Center).Grid(0, 0),
                    // 右：三个胶囊统计
                    Factories.HStack(8,
                            BuildStatChip(T("statsTotal"), total.ToString(), "#FFFFFF", Line200, "#334155"),
                            BuildStatChip(T("statsOnline"), online.ToString(), "#ECFDF5", "#D1FAE5", "#059669"),
                            BuildStatChip(T("statsConnected"), connected.ToString(), "#F0F9FF", "#E0F2FE", Sky700))
                        .VAlign(VerticalAlignment.Center).Grid(0, 1)))
            .Background(Col.Of("#D9FFFFFF"))   // rgba(255,255,255,0.85)
            .BorderBrush(Line200).BorderThickness(1).CornerRadius(12)
            .Padding(16, 12, 16, 12);
    }

    /// <summary>
    /// The caller supplies all colors, so the three chips share one layout and differ only in the
    /// given colors.
    /// </summary>
    private static Microsoft.UI.Reactor.Core.Element BuildStatChip(string label, string value, string bg, string border, string valueFg)
        => Factories.Border(
                Factories.HStack(3,
                    Factories.TextBlock(label + ":").FontSize(11).Foreground(Slate500).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(value).FontFamily("Consolas").FontSize(11).Bold().Foreground(valueFg).VAlign(VerticalAlignment.Center)))
            .Background(bg).BorderBrush(border).BorderThickness(1).CornerRadius(6)
            .Padding(10, 2, 10, 2);

    // ============ 设备卡片网格 ============
    private Microsoft.UI.Reactor.Core.Element BuildCardRows(
        List<DeviceRow> items,
        Action<DeviceRow> onConnect, Action<DeviceRow> onDisconnect, Action<DeviceRow> onDetails)
    {
        // Returns an empty element for an empty list so BuildListArea's stack keeps a valid child.
        if (items.Count == 0) return Factories.Empty();

        // 每行 3 列均分卡片（列间 10px 间距）；多行垂直堆叠
        var rows = new List<Microsoft.UI.Reactor.Core.Element>();
        // Splits items into rows of three. Example: seven items give rows of 3, 3 and 1.
        for (var i = 0; i < items.Count; i += 3)
        {
            var rowItems = items.Skip(i).Take(3).ToList();
            var colChildren = new Microsoft.UI.Reactor.Core.Element[rowItems.Count];
            for (var c = 0; c < rowItems.Count; c++)
                colChildren[c] = BuildDeviceCard(rowItems[c], onConnect, onDisconnect, onDetails).Grid(0, c * 2);
            rows.Add(Factories.Grid(
                    new[] { GridSize.Star(1), GridSize.Px(10), GridSize.Star(1), GridSize.Px(10), GridSize.Star(1) },
                    new[] { GridSize.Auto }, colChildren).HAlign(HorizontalAlignment.Stretch));
        }
        // Rows are stacked with the same 10 px spacing used between columns.
        return Factories.VStack(10, rows.Cast<Microsoft.UI.Reactor.Core.Element>().ToArray());
    }

    /// <summary>设备卡：头部（系统图标 + 名称 + IP + 分组）、操作按钮、详情行、活跃时间与详情按钮。</summary>
    private Microsoft.UI.Reactor.Core.Element BuildDeviceCard(
        DeviceRow row, Action<DeviceRow> onConnect, Action<DeviceRow> onDisconnect, Action<DeviceRow> onDetails)
    {
        // The role text is shown as it comes; empty roles still get a badge element.
        var roleBadge = Factories.Border(
                Factories.TextBlock(row.Role).FontSize(10).SemiBold().Foreground(Emerald700))
            .Background(Col.Of("#ECFDF5")).CornerRadius(999)
            .Padding(6, 1, 6, 1).VAlign(VerticalAlignment.Center);

        // 系统图标 + 在线状态绿点
        var icon = Factories.Grid(
                new[] { GridSize.Star(1) },
                new[] { GridSize.Auto, GridSize.Auto },
                Factories.Border(
                        Factories.TextBlock(OsLabel(row.Os)).FontSize(9).Bold()
                            .Foreground(row.IsOnline ? Sky700 : Slate400)
                            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center))
                    .Width(34).Height(34).CornerRadius(8)
                    .Background(row.IsOnline ? "#F0F9FF" : "#F1F5F9")
                    .BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1).Grid(0, 0),
                Factories.When(row.IsOnline, () =>
                    EllipseElement.Ellipse(Solid("#10B981"), Solid("#FFFFFF"), 2)
                        .Width(12).Height(12).HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Top)
                        .Margin(0, 0, -2, 0).Grid(0, 1)))
            .VAlign(VerticalAlignment.Center);

        // 名称（截断 + ToolTip）+ 本机药丸
        var namePart = Factories.HStack(5,
            Factories.TextBlock(row.Name).FontSize(14).Bold().Foreground(Col.Tt("#020617"))
                .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1).MaxWidth(140).VAlign(VerticalAlignment.Center)
                .ToolTip(row.Name),
            Factories.When(row.IsCurrentMachine,
                () => Factories.Border(
                        Factories.TextBlock(T("cardCurrentMachine")).FontSize(10).SemiBold().Foreground(Sky700))
                    .Background(Col.Of("#F0F9FF")).BorderBrush(Col.Of("#BAE6FD")).BorderThickness(1).CornerRadius(999)
                    .Padding(5, 1, 5, 1).VAlign(VerticalAlignment.Center)));

        // IP + 复制图标（点击复制 IP）
        var meta = Factories.HStack(6,
                Factories.TextBlock(row.Ip).FontFamily("Consolas").FontSize(12).Foreground(Slate500)
                    .TextTrimming(TextTrimming.CharacterEllipsis).VAlign(VerticalAlignment.Center),
                VIcon.Glyph("\uE8C8", 10, Slate400).VAlign(VerticalAlignment.Center)
                    .AutomationName("copy-device-ip")
                    .OnPointerPressed((_, e) => { e.Handled = true; if (row.Ip != "--") CopyText(row.Ip); }))
            .ToolTip(I18n.T("myDevices.copyIp", row.Ip));

        // 分组药丸
        var groupChildren = new List<Microsoft.UI.Reactor.Core.Element>();
        // Only VisibleGroups get pills. The remainder is counted by HiddenGroupCount, which adds a
        // single "+N" pill.
        foreach (var g in row.VisibleGroups)
        {
            // The short label is used when present; otherwise the full name.
            var groupText = string.IsNullOrEmpty(g.Label) ? g.FullName : g.Label;
            groupChildren.Add(Factories.Border(
                    Factories.TextBlock(groupText).FontSize(10).Foreground(Sky700)
                        .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1))
                .Background(Col.Of("#F0F9FF")).CornerRadius(999).Padding(6, 1, 6, 1)
                .MaxWidth(104));
        }
        if (row.HiddenGroupCount > 0)
            groupChildren.Add(Factories.Border(
                    Factories.TextBlock($"+{row.HiddenGroupCount}").FontSize(10).FontFamily("Consolas").Foreground(Slate600))
                .Background(Col.Of("#F1F5F9")).CornerRadius(999).Padding(6, 1, 6, 1));
        // Shows the no-group text only when there are neither visible pills nor a "+N" pill.
        if (groupChildren.Count == 0)
            groupChildren.Add(Factories.TextBlock(T("cardNoGroup")).FontSize(10).Foreground(Slate400).VAlign(VerticalAlignment.Center));
        var groupBlock = Factories.HStack(4, groupChildren.Cast<Microsoft.UI.Reactor.Core.Element>().ToArray()).VAlign(VerticalAlignment.Center);

        var body = Factories.Grid(
            new[] { GridSize.Auto, GridSize.Star(1), GridSize.Auto },
            Array.Empty<GridSize>(),
            icon.Grid(0, 0).Margin(0, 0, 8, 0),
            Factories.VStack(3, namePart, meta, groupBlock).Grid(0, 1),
            roleBadge.Grid(0, 2));

        // 按钮区：已连接→「连接更多」+「断开」；未连接→「开始」
        Microsoft.UI.Reactor.Core.Element btnArea;
        // Connected devices get two buttons; unconnected devices get a single start button.
        if (row.IsConnected)
        {
            // These conditions disable "connect more": loading, role "OVC", offline, or no group
            // left to connect to. The value is negated when passed as the enabled flag.
            var needsConnectMoreDisabled = row.IsLoading || row.Role == "OVC" || !row.IsOnline || !row.HasConnectableGroups;
            // Despite its name, this holds the disabling conditions for the disconnect button and
            // is negated when passed as its enabled flag.
            var canDrop = row.IsLoading || row.Role == "OVC" || !row.IsOnline;
            btnArea = Factories.Grid(
                new[] { GridSize.Star(1), GridSize.Px(8), GridSize.Star(1) },
                new[] { GridSize.Auto },
                VButton.Primary(T("btnConnectMore"), () => onConnect(row),
                        new VButtonOptions("\uE702", null, 28, null, 6, 12, false,
                            Blue600, Blue700, Blue700, null, null,
                            row.IsLoading, 1, "device-connect-more", !needsConnectMoreDisabled))
                    .ToolTip(NullIfBlank(row.ConnectMoreDisabledReason)).HAlign(HorizontalAlignment.Stretch)
                    .Grid(0, 0),
                VButton.Danger(T("btnDisconnect"), () => onDisconnect(row),
                        new VButtonOptions("\uE7E8", null, 28, null, 6, 12, false,
                            null, null, null, null, null,
                            row.IsLoading, 1, "device-disconnect", !canDrop))
                    .ToolTip(NullIfBlank(row.DisabledReason)).HAlign(HorizontalAlignment.Stretch)
                    .Grid(0, 2));
        }
        else
        {
            // Start is enabled only for an online, non-OVC, idle device that has at least one
            // group.
            var canConnect = row.IsOnline && row.Groups.Count > 0 && row.Role != "OVC" && !row.IsLoading;
            btnArea = VButton.Primary(T("btnStart"), () => onConnect(row),
                    new VButtonOptions("\uE702", null, 28, null, 6, 12, false,
                        Blue600, Blue700, Blue700, null, null,
                        row.IsLoading, 1, "device-connect", canConnect))
                .ToolTip(NullIfBlank(row.DisabledReason));
        }

        // 详情区：位置 + 别名两行
        var footer = Factories.VStack(0,
            DetailRow(T("detailLocation"), row.Location, top: true, tooltip: row.Location),
            DetailRow(T("detailAlias"), row.NodeNameText, top: false, tooltip: row.NodeNameText));

        // 左：活跃时间；右：「详情」按钮
        var detailRowChip = Factories.Grid(
            new[] { GridSize.Star(1), GridSize.Auto },
            new[] { GridSize.Auto },
            Factories.HStack(6,
                    VIcon.Glyph("\uE823", 12, Slate400).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(T("cardActivity")).FontSize(11).Foreground(Slate500).VAlign(VerticalAlignment.Center),
                    Factories.TextBlock(row.ActivityText).FontSize(11).Foreground(Slate600)
                        .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1).VAlign(VerticalAlignment.Center))
                .VAlign(VerticalAlignment.Center).Grid(0, 0),
            Factories.Button(
                    Factories.HStack(5,
                        VIcon.Glyph("\uE946", 11, Slate500).VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(T("cardDetails")).FontSize(10).VAlign(VerticalAlignment.Center)),
                    () => onDetails(row))
                .Height(22).Padding(8, 0, 8, 0).MinWidth(0).MinHeight(0).CornerRadius(5)
                .BorderBrush(Line200).BorderThickness(1).Background(Col.Of("#FFFFFF")).Foreground(Slate500)
                .Resources(r => r
                    .Set("ButtonBackgroundPointerOver", Col.Of("#F0F9FF"))
                    .Set("ButtonBackgroundPressed", Col.Of("#F0F9FF"))
                    .Set("ButtonBorderBrushPointerOver", Col.Of("#BAE6FD"))
                    .Set("ButtonForegroundPointerOver", Sky700))
                .AutomationName("device-details-" + row.Key)
                .Grid(0, 1));

        // 卡片：白底 + 细描边 + 圆角；本机卡描边为浅蓝
        return Factories.VStack(8, body, btnArea, footer, detailRowChip)
            .Background(Col.Of("#FFFFFF"))
            .BorderBrush(row.IsCurrentMachine ? "#7DD3FC" : Line).BorderThickness(1).CornerRadius(10)
            .Padding(12);
    }

    // 详情行：标签 + 右对齐的值
    private static Microsoft.UI.Reactor.Core.Element DetailRow(string label, string value, bool top = false, string? tooltip = null) =>
        Factories.Grid(new[] { GridSize.Auto, GridSize.Star(1) }, new[] { GridSize.Auto },
                Factories.TextBlock(label).FontSize(11).Foreground(Slate400).VAlign(VerticalAlignment.Center).Grid(0, 0),
                Factories.TextBlock(string.IsNullOrEmpty(value) ? "--" : value).FontSize(11).SemiBold()
                    .Foreground(Slate700).TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1)
                    .HAlign(HorizontalAlignment.Right)
                    .VAlign(VerticalAlignment.Center).Grid(0, 1).ToolTip(tooltip))
            .Padding(0, 4, 0, 4)
            .BorderBrush(Line200).BorderThickness(0, top ? 1 : 0, 0, 1);

    /// <summary>OS shorthand (Win/mac/Linux) for the compact icon chip.</summary>
    private static string OsLabel(string os) => os switch { "macos" => "mac", "linux" => "Linux", _ => "Win" };

    // ============ 组选择弹窗 ============
    private Microsoft.UI.Reactor.Core.Element BuildGroupPickDialog(
        DevicePending pending, bool isConnect,
        Action<DeviceGroupRef> confirm, Action close)
    {
        // One builder serves both modes; isConnect picks the texts and the per-row rules.
        var title = isConnect ? T("dialogConnectTitle") : T("dialogDisconnectTitle");
        var hint = isConnect ? T("dialogConnectHint") : T("dialogDisconnectHint");
        var rows = new List<Microsoft.UI.Reactor.Core.Element>();
        foreach (var g in pending.Groups)
        {
            var capturedGroup = g;
            // Reads the connecting state live from the connection store for each group,
            // independent of the activeAction device filter.
            var gConnecting = IsConnecting(capturedGroup.GroupId);
            // Only connect mode checks the device's linkGroup; in disconnect mode gInConnect is
            // always false.
            var gInConnect = isConnect &&
                             DeviceRow.ParseLinkGroupIds(pending.Device.ExtraString("linkGroup")).Any(id =>
                                 DeviceRow.Normalize(id) == DeviceRow.Normalize(capturedGroup.GroupId));
            // A row ignores clicks when the device is offline, the group is already linked
            // (connect mode), or the group is connecting.
            var disabled = !DeviceRow.IsOnlineOf(pending.Device) || gInConnect || gConnecting;
            var dOffline = !DeviceRow.IsOnlineOf(pending.Device);
            // Dimming follows different rules per mode: connect dims already-linked groups;
            // disconnect dims when the device is offline or the group is busy.
            var isDim = isConnect ? gInConnect : dOffline || gConnecting;
            Microsoft.UI.Reactor.Core.Element stateChild;
            // Disconnect rows show a red spinner or a red action label; connect rows show, in
            // priority order, a spinner, a connected label, or an arrow glyph.
            if (!isConnect)
            {
                stateChild = gConnecting
                    ? VIcon.Spinner(16, Red600).VAlign(VerticalAlignment.Center)
                    : Factories.TextBlock(T("dialogDisconnectAction")).FontSize(12).SemiBold().Foreground(Red500).VAlign(VerticalAlignment.Center);
            }
            else if (gConnecting)
            {
                stateChild = VIcon.Spinner(16, Sky700).VAlign(VerticalAlignment.Center);
            }
            else if (gInConnect)
            {
                stateChild = Factories.TextBlock(T("dialogConnected")).FontSize(12).SemiBold().Foreground(Col.Tt("#059669")).VAlign(VerticalAlignment.Center);
            }
            else
            {
                stateChild = VIcon.Glyph("\uE76B", 18, Sky700).VAlign(VerticalAlignment.Center);
            }

            // The tooltip gives the first blocking reason in the same order as the disabled check,
            // offline first. Null means no tooltip.
            var reason = isConnect
                ? (dOffline ? T("dialogReasonOffline")
                   : gInConnect ? T("dialogReasonConnected")
                   : gConnecting ? T("dialogReasonBusy") : null)
                : (dOffline ? T("dialogReasonOffline")
                   : gConnecting ? T("dialogReasonBusy") : null);
            // Disabled rows return before setting Handled, so the press is not consumed by the
            // row.
            rows.Add(
                // 整行点击 = 选定组（disabled 行不响应）
                Factories.Grid(
                        new[] { GridSize.Star(1), GridSize.Auto },
                        new[] { GridSize.Auto },
                        Factories.VStack(2,
                            Factories.TextBlock(string.IsNullOrEmpty(capturedGroup.FullName) ? capturedGroup.Label : capturedGroup.FullName)
                                .FontSize(14).SemiBold().Foreground(isDim ? Slate400 : "#1E293B")
                                .TextTrimming(TextTrimming.CharacterEllipsis).MaxLines(1),
                            Factories.TextBlock(capturedGroup.GroupId).FontFamily("Consolas").FontSize(11).Foreground(Slate400))
                        .Grid(0, 0),
                        stateChild.Grid(0, 1).Margin(12, 0, 0, 0))
                    .Padding(12, 10, 12, 10)
                    .BorderBrush(Line200).BorderThickness(1)
                    .CornerRadius(8).Background(isDim ? "#F8FAFC" : "#FFFFFF")
                    .Opacity(isConnect && gInConnect ? 0.75 : 1)
                    .ToolTip(reason)
                    .OnPointerPressed((_, e) => { if (disabled) return; e.Handled = true; confirm(capturedGroup); }));
        }

        // Sizes the list as 61 px per row plus 8 px gaps, capped at 320 px. Example: 3 groups give
        // 3×61+2×8 = 199 px; 5 groups give 305+32 = 337, limited to 320, so the list scrolls.
        var listHeight = Math.Min(pending.Groups.Count * 61 + Math.Max(pending.Groups.Count - 1, 0) * 8, 320);
        var body = Factories.VStack(0,
            Factories.TextBlock(title).FontSize(16).Bold().Foreground(Slate900),
            Factories.TextBlock(hint).FontSize(12).Foreground(Slate500)
                .TextWrapping(TextWrapping.Wrap).Margin(0, 6, 0, 0),
            VScroll.Viewer(Factories.VStack(8, rows.Cast<Microsoft.UI.Reactor.Core.Element>().ToArray()))
                .Height(listHeight).Padding(0, 0, 4, 0).Margin(0, 12, 0, 0),
            Factories.HStack(0,
                VButton.Secondary(T("dialogCancel"), close,
                    new VButtonOptions(null, null, 32, null, 6, 13, false,
                        null, null, null, null, null,
                        false, 1, null, true))
            ).HAlign(HorizontalAlignment.Right).Margin(0, 16, 0, 0));

        // The card has a fixed width and is centered; the overlay host handles the backdrop and
        // close.
        var card = Factories.Border(body.Padding(20, 18, 20, 18))
            .Width(448).Background(Col.Of("#FFFFFF")).CornerRadius(8)
            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
            .AutomationName(isConnect ? "device-connect-dialog" : "device-disconnect-dialog");

        // Passing close lets the overlay dismiss the dialog the same way the cancel button does.
        return VDialog.Overlay(card, close, null);
    }

    /// <summary>
    /// Static shortcut used by the dialog; unlike IsDeviceConnecting, it does not look at which
    /// device started the action.
    /// </summary>
    private static bool IsConnecting(string groupId) => App.Services.Connections.IsConnecting(groupId);

    // ============ static helpers ============
    // 设备唯一键：NodeKeys 中第一个非空值
    internal static string DeviceKey(ClientNode device)
    {
        // Returns the first key that is not null or whitespace, in NodeKeys order; a device with
        // none gets an empty string.
        foreach (var k in device.NodeKeys)
            if (!string.IsNullOrWhiteSpace(k)) return k!;
        return string.Empty;
    }

    /// <summary>
    /// Compares normalized ids, so two forms of the same id that DeviceRow.Normalize maps to one
    /// value still match.
    /// </summary>
    internal static bool IsAlreadyActiveDevice(ClientNode device, string groupId)
    {
        return DeviceRow.ParseLinkGroupIds(device.ExtraString("linkGroup")).Any(id =>
            DeviceRow.Normalize(id) == DeviceRow.Normalize(groupId));
    }

    /// <summary>本机定位：UserInfo.CurrentNode.featureobjId（字符串或数字）。</summary>
    internal static string? GetCurrentNodeIdJson()
    {
        // Returns null when CurrentNode is not a JSON object or has no featureobjId. A numeric id
        // is returned as its raw text, so 42 becomes "42".
        var current = App.Services.Users.Current.CurrentNode;
        if (current is not { ValueKind: JsonValueKind.Object } node)
            return null;
        if (!node.TryGetProperty("featureobjId", out var id))
            return null;
        return id.ValueKind switch
        {
            JsonValueKind.String => id.GetString(),
            JsonValueKind.Number => id.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// If reading the machine id throws, an empty string is passed on, and matching then rests on
    /// the current node id alone.
    /// </summary>
    internal static bool IsCurrentMachineDeviceFn(ClientNode device)
    {
        var mac = string.Empty;
        try { mac = App.Services.MachineId.GetMachineId(); } catch { /* ignore */ }
        return DeviceRow.IsCurrentMachineDevice(device, mac, GetCurrentNodeIdJson());
    }

    internal static void Toast(string summary, string detail, bool warn = false)
    {
        // The toast service takes the detail first and the summary second, the reverse of this
        // method's parameters.
        if (warn) App.Services.Toasts.Warn(detail, summary);
        else App.Services.Toasts.Error(detail, summary);
    }

    // 非本机设备：切换服务端链接后轮询确认状态
    internal static async Task ControlDeviceConnection(ClientNode device, DeviceGroupRef group, bool connect)
    {
        // The group is looked up by filter to get its numeric id; a non-numeric IdText throws
        // before any command is sent.
        if (!long.TryParse((await App.Services.Home.GetGroupByFilterAsync(group.GroupId)).IdText, out var groupIdLong))
            throw new InvalidOperationException("group id is not a number");

        await App.Services.Home.ControlDeviceConnectionAsync(groupIdLong, device.FeatureobjIdText, connect);

        // Polls up to 10 times with 2 s before each check, so confirmation can take up to about 20
        // s. Success means the group's presence in the device's linkGroup equals connect.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(2000);
            var updated = await App.Services.Home.GetGroupByFilterAsync(group.GroupId);
            // Matches the device by FeatureobjIdText; if the device is missing from the group's
            // node list, that attempt counts as unconfirmed.
            var latest = updated.Nodes.FirstOrDefault(n => n.FeatureobjIdText == device.FeatureobjIdText);
            if (latest != null)
            {
                var actualIds = DeviceRow.ParseLinkGroupIds(latest.LinkGroup)
                    .Select(DeviceRow.Normalize).ToHashSet();
                if (actualIds.Contains(DeviceRow.Normalize(group.GroupId)) == connect)
                    return;
            }
        }
        // Reaching this point means the command was sent but never confirmed. The caller's catch
        // logs this and shows a toast.
        throw new InvalidOperationException(connect
            ? "Connect command sent, but status was not confirmed"
            : "Disconnect command sent, but status was not confirmed");
    }

    /// <summary>
    /// Turns empty or whitespace text into null so callers show no tooltip.
    /// </summary>
    internal static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    // 复制到剪贴板（点击 IP 复制）
    private static void CopyText(string text)
    {
        // Empty text is skipped here; the card also skips the "--" placeholder before calling.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            // The success toast is shown only after the clipboard accepted the content; failures
            // are logged without a toast.
            App.Services.Toasts.Copied("已复制");
        }
        catch (Exception ex)
        {
            App.Services.Log.Error(ex, "[myDevices] 复制到剪贴板失败");
        }
    }

    // 图片资源绝对路径（Assets 目录）
    private static string AssetUri(string relative) => Path.Combine(AppContext.BaseDirectory, "Assets", relative);

    /// <summary>
    /// Takes 6 or 8 hex digits after an optional '#'. With 8 digits the first pair is alpha:
    /// "#AABBCCDD" gives alpha AA, red BB, green CC, blue DD. With 6 digits alpha is FF. Other
    /// lengths or bad digits throw from Convert or Substring.
    /// </summary>
    private static Windows.UI.Color FromHex(string hex)
    {
        var value = hex.TrimStart('#');
        var alpha = value.Length == 8 ? Convert.ToByte(value.Substring(0, 2), 16) : (byte)0xFF;
        if (value.Length == 8) value = value.Substring(2);
        return Windows.UI.Color.FromArgb(alpha,
            Convert.ToByte(value.Substring(0, 2), 16),
            Convert.ToByte(value.Substring(2, 2), 16),
            Convert.ToByte(value.Substring(4, 2), 16));
    }

    /// <summary>
    /// Creates a new brush on each call; used for the online dot and its outline on device cards.
    /// </summary>
    private static SolidColorBrush Solid(string hex) => new SolidColorBrush(FromHex(hex));

    // 页头工具按钮（刷新）：透明底，悬停浅灰；可原地转圈
    private static Microsoft.UI.Reactor.Core.Element GhostTextButton(
        string glyph, string label, string automationName, Action onClick,
        bool spinning = false) =>
        Factories.Button(
                Factories.HStack(5,
                    VIcon.Spinning(VIcon.Glyph(glyph, 12, "#334155").VAlign(VerticalAlignment.Center), spinning),
                    Factories.TextBlock(label).FontSize(12).Foreground(Col.Tt("#334155")).VAlign(VerticalAlignment.Center)),
                onClick)
            .Padding(10, 0, 10, 0).Height(28).CornerRadius(14)
            .AutomationName(automationName)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#E2E8F0"))
                .Set("ButtonBackgroundPressed", Col.Of("#CBD5E1"))
                .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
                .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF")));

    /// <summary>
    /// No-op defaults cover any call made before the first render assigns the real delegates.
    /// </summary>
    private Action _refresh = () => { };
    /// <summary>
    /// Replaced on each render with the filter setter so SetSearch reaches the live search state.
    /// </summary>
    private Action<string> _setSearch = _ => { };
}
