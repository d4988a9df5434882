/*
 * Renders the home page from state seeded by PageCache.Home, so a revisit shows the last loaded
 * groups before any request. Load fetches groups, wallet, registration status and client nodes
 * together, stores them in the cache and user store, then copies them into local state. It runs on
 * mount, on refresh or retry, after every dialog save or confirmed action, and every 3 seconds
 * while registration is unfinished. The view draws a searchable three-column card grid with menu,
 * dialogs and registration progress layered over it.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Reactive;
using ZalraDex.Router;
using ZalraDex.Services.Api;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.Home;

/// <summary>首页：组卡片列表、注册进度、组操作菜单与增改弹窗；PageCache.Home 的写入方。</summary>
internal sealed class HomePage : Component<HomeProps>
{
    /// <summary>
    /// Compared against both the display id and the name of a group when MenuLayer decides whether
    /// it counts as the default group.
    /// </summary>
    private const string DefaultGroupId = "__brivivio.cn__";

    public override Element Render()
    {
        var cache = App.Services.PageCache.Home;
        var (groups, setGroups) = UseState(cache.Groups as List<GroupItem>);
        var (wallet, setWallet) = UseState(cache.WalletValue ?? 0);
        var (reg, setReg) = UseState(cache.RegisterStatus as RegisterStatus);
        var (error, setError) = UseState<string?>(null);
        var (search, setSearch) = UseState(string.Empty);
        var (showAdd, setShowAdd) = UseState(false);
        var (editing, setEditing) = UseState<GroupItem?>(null);
        var (menu, setMenu) = UseState<GroupAnchor?>(null);
        var (iconAnchor, setIconAnchor) = UseState<GroupAnchor?>(null);

        // All four requests are started before the single await, so they run concurrently. If any
        // one fails, WhenAll throws and none of the results is applied, leaving the previous state
        // on screen.
        async Task Load()
        {
            var home = App.Services.Home;
            App.Services.PageCache.SetHomeRefreshing(true);
            try
            {
                var groupsTask = home.GetGroupsAsync();
                var walletTask = home.GetWalletAsync();
                var regTask = home.GetRegisterStatusAsync();
                var nodesTask = home.GetClientNodesAsync();
                await Task.WhenAll(groupsTask, walletTask, regTask, nodesTask);
                // A null group list becomes empty and is sorted by creation time; a missing wallet
                // becomes 0.
                var list = GroupItem.SortByCreatedAt(groupsTask.Result ?? []);
                var walletValue = walletTask.Result?.WalletValue ?? 0;
                App.Services.PageCache.UpdateHome(c =>
                {
                    c.Groups = list;
                    c.UserNodes = nodesTask.Result ?? [];
                    c.WalletValue = walletValue;
                    c.RegisterStatus = regTask.Result;
                });
                // The wallet value is also copied into the user store, so readers of the current
                // user see it too.
                App.Services.Users.Update(u => u.WalletValue = walletValue);
                setGroups(list);
                setWallet(walletValue);
                setReg(regTask.Result);
                setError(null);
            }
            catch (ApiException ex) when (ex.StatusCode == 401)
            {
                // A 401 goes straight to logout without setting the error state.
                Props.OnLogout();
            }
            catch (Exception ex)
            {
                App.Services.Log.Error(ex, "[home] 组列表加载失败");
                setError(ex.Message);
            }
            finally
            {
                // Runs on every path, so the refresh button's loading spinner, driven by
                // HomeRefreshing, cannot stay on after a failure.
                App.Services.PageCache.SetHomeRefreshing(false);
            }
        }

        UseEffect(() =>
        {
            // The empty dependency array makes this a one-time load when the page mounts.
            _ = Load();
            return () => { };
        }, Array.Empty<object>());

        // 注册未完成时每 3 秒重新拉取，直到 statusId == 340
        var registering = reg is { IsWalletCreated: false };
        // registering is true only after a status has loaded and reports no wallet; a null status
        // counts as false, so no timer starts before the first load. The effect depends on
        // registering alone, so the timer is created when it turns true and disposed by the
        // cleanup when it turns false or the page unmounts.
        UseEffect(() =>
        {
            if (!registering) return () => { };
            // Timer callbacks run on thread-pool threads. The context captured here, the UI
            // thread's DispatcherQueue context when Program installed one, is used to post Load
            // back so its state setters run there. Without a context, Load runs on the timer
            // thread.
            var ui = SynchronizationContext.Current;
            // Due time and period are both 3000 ms, so the first reload comes 3 seconds after
            // registration is seen as unfinished.
            var timer = new Timer(_ => { if (ui is null) _ = Load(); else ui.Post(_ => _ = Load(), null); }, null, 3000, 3000);
            return timer.Dispose;
        }, new object[] { registering });

        void Reload() => _ = Load();

        void Open(GroupItem g)
        {
            // Groups being added or deleted cannot be opened; a warning toast names which state
            // blocks it.
            if (g.StatusView is "Adding" or "Deleting")
            {
                App.Services.Toasts.Warn(I18n.T(g.StatusView == "Adding" ? "homePage.toast.groupAdding" : "homePage.toast.groupDeleting"),
                    I18n.T("homePage.toast.warn"));
                return;
            }
            Props.OnNavigate(new AppRoute.DnetList(g.IdText, g.NameText, g.DisplayGroupId));
        }

        void Confirm(GroupItem g, bool delete)
        {
            var user = App.Services.Users.Current.DisplayName ?? string.Empty;
            // kind also forms the text keys; for example, delete gives
            // homePage.dialogs.deleteGroupTitle and homePage.dialogs.deleteGroupMessage.
            var kind = delete ? "deleteGroup" : "exitGroup";
            App.Services.Confirm.Require(
                I18n.T($"homePage.dialogs.{kind}Title"), I18n.T($"homePage.dialogs.{kind}Message"),
                I18n.T(delete ? "homePage.dialogs.delete" : "homePage.dialogs.exit"),
                delete ? ConfirmTone.Danger : ConfirmTone.Warn,
                async () =>
                {
                    try
                    {
                        // A non-numeric IdText makes long.Parse throw. The exception lands in the
                        // catch and is shown as an error toast.
                        var id = long.Parse(g.IdText);
                        if (delete) await App.Services.Home.DeleteGroupAsync(id);
                        else await App.Services.Home.QuitGroupAsync(id, user);
                        App.Services.Toasts.Success(I18n.T(delete ? "homePage.toast.success" : "homePage.toast.groupExited"));
                    }
                    catch (Exception ex)
                    {
                        App.Services.Toasts.Error(ex.Message, I18n.T("homePage.toast.error"));
                    }
                    // Reloads after success and failure alike, so the list reflects what the
                    // server now holds.
                    await Load();
                });
        }

        // 组菜单/图标弹层的锚点：页内坐标（减去侧栏宽与标题栏高）
        GroupAnchor Anchor(GroupItem g, PointerRoutedEventArgs e, double width)
        {
            // Marking the press handled keeps it from bubbling to the card's own handler.
            // Otherwise a click on the icon or menu glyph would also open the group.
            e.Handled = true;
            var pos = e.GetCurrentPoint(null).Position;
            // width shifts the popup left of the pointer, and both coordinates are clamped to at
            // least 8. Example: pointer at (500, 100), width 112 and side nav 200 give (188, 70).
            return new GroupAnchor(g, Math.Max(8, pos.X - width - App.Services.UIState.SideNavWidth), Math.Max(8, pos.Y - 30));
        }

        // The null-forgiving operators in the dependency list at the end only silence nullable
        // warnings; a null entry is passed as is.
        return Memo(ctx =>
        {
            ReactiveHooks.UseI18n(ctx);
            ReactiveHooks.UseStore(ctx, App.Services.Connections);
            var user = ReactiveHooks.UseStore(ctx, App.Services.Users).DisplayName ?? string.Empty;
            var refreshing = ReactiveHooks.UseStore(ctx, App.Services.PageCache).HomeRefreshing;

            Element Card(GroupItem g)
            {
                var key = g.DisplayGroupId;
                // Connecting is checked first, so a group that reports both connecting and
                // connected is shown as connecting.
                var (state, color) = App.Services.Connections.IsConnecting(key) ? ("connecting", "#D97706")
                    : App.Services.Connections.IsConnected(key) ? ("live", "#059669") : ("idle", "#94A3B8");
                // Groups whose icon matches no known option fall back to a fixed SVG.
                var svg = GroupIconOption.Options.FirstOrDefault(o => o.IconClass == g.Icon)?.SvgName
                          ?? "streamline-sharp-color--database-server-2-flat";
                // The three columns hold the icon, a stretching name and id column, and the menu
                // glyph. The glyph opens the menu shifted by 112, while the icon opens the picker
                // unshifted.
                var head = Grid(new[] { GridSize.Auto, GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto },
                    Border(VIcon.Svg(svg, 28, Col.Tt("#64748B"))).Padding(6).CornerRadius(8).Background(Col.Of("#F1F5F9"))
                        .AutomationName("group-icon-" + key)
                        .OnPointerPressed((_, e) => setIconAnchor(Anchor(g, e, 0))).Grid(0, 0),
                    VStack(2,
                        TextBlock(g.NameText.Length > 0 ? g.NameText : I18n.T("homePage.groupCard.unnamedGroup"))
                            .FontSize(15).Bold().Foreground(Col.Tt("#0F172A")).TextTrimming(TextTrimming.CharacterEllipsis),
                        TextBlock(g.CompactGroupId).FontFamily("Consolas").FontSize(11).Foreground(Col.Tt("#64748B"))
                    ).Margin(10, 0, 0, 0).VAlign(VerticalAlignment.Center).Grid(0, 1),
                    VIcon.Glyph("\uE712", 14, Col.Tt("#64748B")).AutomationName("group-menu-" + key)
                        .OnPointerPressed((_, e) => setMenu(Anchor(g, e, 112))).Grid(0, 2));
                return Border(VStack(8,
                        head,
                        TextBlock(string.IsNullOrWhiteSpace(g.Description) ? I18n.T("homePage.groupCard.defaultDescription") : g.Description)
                            .FontSize(12).Foreground(Col.Tt("#475569")).MaxLines(2).TextWrapping(TextWrapping.Wrap),
                        TextBlock($"{I18n.T("homePage.groupCard.clientOnline")} {g.NodeClientOnline ?? 0}/{g.NodeClientTotal ?? 0} · " +
                                  $"{I18n.T("homePage.groupCard.users")} {g.UserCount} · {I18n.T("homePage.groupCard.owner")} {g.CreatedBy ?? "--"}")
                            .FontSize(11).Foreground(Col.Tt("#64748B")),
                        TextBlock(I18n.T("homePage.groupCard." + state)).FontSize(11).SemiBold().Foreground(Col.Tt(color))))
                    .Padding(14).Margin(6).CornerRadius(10).Background(Col.Of("#FFFFFF")).BorderBrush(Col.Of("#E2E8F0")).BorderThickness(1)
                    .AutomationName("group-card-" + key)
                    .OnPointerPressed((_, e) =>
                    {
                        // A right-button press opens the menu at the pointer; any other press
                        // opens the group.
                        if (e.GetCurrentPoint(null).Properties.IsRightButtonPressed) setMenu(Anchor(g, e, 112));
                        else Open(g);
                    });
            }

            var query = search.Trim();
            // An empty or whitespace-only search shows every group. Otherwise the trimmed text is
            // matched case-insensitively against the name or display id.
            var shown = (groups ?? []).Where(g => query.Length == 0
                || g.NameText.Contains(query, StringComparison.OrdinalIgnoreCase)
                || g.DisplayGroupId.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

            // The loading text shows only while nothing has loaded and there is no error. Once
            // groups is non-null, a later failed reload keeps the old cards, so the error view
            // appears only when nothing has ever loaded. Rows are (count + 2) / 3, so 7 cards give
            // 3 rows and card 6 sits at row 2, column 0.
            Element list = groups is null && error is null
                ? TextBlock(I18n.T("homePage.loadingList")).Foreground(Col.Tt("#64748B")).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                : groups is null
                    ? VStack(12,
                        TextBlock(I18n.T("homePage.errorUnknown")).Foreground(Col.Tt("#EF4444")).HAlign(HorizontalAlignment.Center),
                        VButton.Secondary(I18n.T("homePage.retryLoad"), Reload, new VButtonOptions(AutomationName: "home-retry")).HAlign(HorizontalAlignment.Center)
                    ).VAlign(VerticalAlignment.Center)
                    : shown.Count > 0
                        ? VScroll.Viewer(Grid(new[] { GridSize.Star(1), GridSize.Star(1), GridSize.Star(1) },
                            Enumerable.Repeat(GridSize.Auto, (shown.Count + 2) / 3).ToArray(),
                            shown.Select((g, i) => Card(g).Grid(i / 3, i % 3)).ToArray()).Padding(8, 0, 8, 12))
                        : query.Length > 0
                            ? VStack(8,
                                TextBlock(I18n.T("homePage.searchNoResult", query)).Foreground(Col.Tt("#94A3B8")).HAlign(HorizontalAlignment.Center),
                                VButton.Secondary(I18n.T("homePage.searchClear"), () => setSearch(string.Empty)).HAlign(HorizontalAlignment.Center)
                            ).VAlign(VerticalAlignment.Center)
                            : VStack(0,
                                Image(Path.Combine(AppContext.BaseDirectory, "Assets", "noData.png")).Width(280).Height(160).Opacity(0.8),
                                TextBlock(I18n.T("homePage.noDataMessage")).Foreground(Col.Tt("#94A3B8")).HAlign(HorizontalAlignment.Center)
                            ).VAlign(VerticalAlignment.Center).HAlign(HorizontalAlignment.Center);

            var header = Grid(new[] { GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto },
                TextBlock(I18n.T("homePage.groupList")).FontSize(18).Bold().Foreground(Col.Tt("#075985")).VAlign(VerticalAlignment.Center).Grid(0, 0),
                HStack(8,
                    VInput.Element(new VInputOptions(search, setSearch, I18n.T("homePage.search"), "\uE721", "home-search", 28, 12)).Width(180),
                    VButton.Secondary(I18n.T("homePage.refresh"), Reload, new VButtonOptions("\uE72C", Loading: refreshing, AutomationName: "home-refresh")),
                    VButton.Primary(I18n.T("homePage.addGroup"), () => setShowAdd(true), new VButtonOptions("\uE710", AutomationName: "home-add-group"))
                ).Grid(0, 1)).Margin(14, 8, 14, 8);

            Element MenuLayer(GroupItem it)
            {
                var key = it.DisplayGroupId;
                // A group counts as default if its display id or name equals DefaultGroupId, or
                // its name is the current user's name followed by _group. registering feeds
                // IsAddingDefaultNode.
                var ctxA = new GroupActionContext(user, wallet,
                    IsDefaultGroup: key == DefaultGroupId || it.NameText == DefaultGroupId || it.NameText == user + "_group",
                    IsConnected: App.Services.Connections.IsConnected(key),
                    IsProcessing: it.IsProcessing,
                    IsAddingDefaultNode: registering,
                    IsConnecting: App.Services.Connections.IsConnecting(key),
                    HasPendingCurrentUserNode: GroupActionGuard.HasPendingCurrentUserNode(it, user),
                    IsCurrentUserInGroup: it.ContainsUser(user));
                // Each action is evaluated separately into an allowed flag and a reason, and both
                // are passed to the menu.
                var (ce, er) = GroupActionGuard.Evaluate(GroupActionGuard.ActionEdit, it, ctxA);
                var (cd, dr) = GroupActionGuard.Evaluate(GroupActionGuard.ActionDelete, it, ctxA);
                var (cq, qr) = GroupActionGuard.Evaluate(GroupActionGuard.ActionQuit, it, ctxA);
                // menu is non-null here because MenuLayer is only called when menu?.Item is set.
                return Component<GroupActionMenu, GroupActionMenuProps>(new(it, ce, er, cd, dr, cq, qr,
                    () => setEditing(it), () => Confirm(it, true), () => Confirm(it, false),
                    () => setMenu(null), menu!.X, menu.Y));
            }

            // The overlays share cell (0,0) with the content and are drawn in declaration order,
            // so later children such as registration progress sit above earlier ones.
            return Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
                Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Auto, GridSize.Star(1) },
                    header.Grid(0, 0), list.Grid(1, 0)).Grid(0, 0),
                When(menu?.Item is not null, () => MenuLayer(menu!.Item!).Grid(0, 0)),
                When(showAdd, () => Component<AddGroupDialog, AddGroupDialogProps>(new(
                    () => setShowAdd(false), () => { setShowAdd(false); Reload(); })).Grid(0, 0)),
                When(editing is not null, () => Component<EditGroupDialog, EditGroupDialogProps>(new(editing!,
                    () => setEditing(null), () => { setEditing(null); Reload(); })).Grid(0, 0)),
                When(iconAnchor?.Item is not null, () => Component<IconSelectorDialog, IconSelectorDialogProps>(new(iconAnchor!.Item!,
                    () => setIconAnchor(null), () => { setIconAnchor(null); Reload(); }, iconAnchor.X, iconAnchor.Y)).Grid(0, 0)),
                When(registering, () => Component<RegistrationProgress, RegistrationProgressProps>(new(reg!, true)).Grid(0, 0)));
        }, new object[] { groups!, wallet, reg!, error!, search, showAdd, editing!, menu!, iconAnchor!, Props });
    }
}
