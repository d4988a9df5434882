/*
 * Builds the Reactor elements for the node list page's popups: the user filter options, the
 * per-row context menu, the filter dropdown placements and the dialogs and modals. Each method
 * reads state from the enclosing scope, such as selected users, the row menu target and offsets,
 * the UTP flag and the open flags. Callbacks write back only through the scope's setter delegates
 * or methods, so a change shows up on the next render. The row menu is memoized on its row, its
 * offsets, the connection state, the UTP flag and the theme version, then hosted in a popover
 * layer that the scope dismisses. Most dialog methods wrap a child component with close and change
 * callbacks and place it in grid cell 0,0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Lifecycle;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using static ZalraDex.App.Services;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Reactive;
using ZalraDex.Services;
using ZalraDex.Stores;
using ZalraDex.Theming;

namespace ZalraDex.Pages.DnetList
{
    /// <summary>
    /// 节点页（组内节点列表），用 Reactor 直接从 C# 构建 WinUI 界面。
    /// </summary>
    internal sealed partial class DnetListPage : Component<DnetListProps>
    {
        internal sealed partial class RenderState
        {
            /// <summary>
            /// Renders one entry of the users filter list. Pressing it toggles the user's name in
            /// scope.selectedUsers: the name is removed when present and appended when absent.
            /// </summary>
            internal Element RenderUserFilterOption((string Name, string Role, bool Online) user)
            {
                // Selection is tracked by name, so users that share a name are selected and
                // cleared together.
                bool selected = scope.selectedUsers.Contains(user.Name);
                // The badge letter is the name's first character, upper-cased with the invariant
                // culture ("alice" gives "A"). A null or empty name falls back to "U".
                string initial = string.IsNullOrEmpty(user.Name) ? "U" : char.ToUpperInvariant(user.Name[0]).ToString();
                // Badge colors depend on both the name and the current userList.
                var (badgeBackground, badgeForeground) = DnetListRows.GetUserBadgeColors(user.Name, userList);

                // A single 20x20 cell stacks the round badge and the optional online dot. Negative
                // margins push the dot past the badge's bottom-right edge, and it is drawn only
                // when user.Online is true.
                Element avatar = Factories.Grid(
                    new[] { GridSize.Px(20) },
                    new[] { GridSize.Px(20) },
                    new Element[]
                    {
                        Factories.Border(
                                Factories.TextBlock(initial).FontSize(10).Bold()
                                    .Foreground(badgeForeground)
                                    .HAlign(HorizontalAlignment.Center)
                                    .VAlign(VerticalAlignment.Center))
                            .Width(20)
                            .Height(20)
                            .CornerRadius(10)
                            .Background(badgeBackground)
                            .Grid(0, 0, 1, 1),
                        Factories.When(user.Online, () => Factories.Border(Factories.Empty())
                            .Width(8)
                            .Height(8)
                            .CornerRadius(4)
                            .Background(Col.Of(Green500))
                            .BorderBrush(Col.Of("#FFFFFF"))
                            .BorderThickness(2)
                            .HAlign(HorizontalAlignment.Right)
                            .VAlign(VerticalAlignment.Bottom)
                            .Margin(0, 0, -3, -4)
                            .Grid(0, 0, 1, 1)),
                    });

                Element nameText = Factories.TextBlock(user.Name).FontSize(12)
                    .Foreground(selected ? Sky700 : Slate700)
                    .VAlign(VerticalAlignment.Center);

                // The star column holds avatar and name, and the auto column keeps the role badge
                // at the right edge.
                return Factories.Border(
                        Factories.Grid(
                            new[] { GridSize.Star(1), GridSize.Auto },
                            new[] { GridSize.Auto },
                            new Element[]
                            {
                                Factories.HStack(8, new Element[] { avatar, nameText }).Grid(0, 0, 1, 1),
                                HeaderText(user.Role, DnetListRows.GetUserRoleSeverity(user.Role), null, null, 12, null)
                                    .Grid(0, 1, 1, 1)
                                    .VAlign(VerticalAlignment.Center),
                            }))
                    .Background(selected ? Sky50Light : "Transparent")
                    .CornerRadius(6)
                    .Padding(10, 6, 10, 6)
                    .Margin(4)
                    .OnPointerPressed((_, e) =>
                    {
                        // Marks the press handled so parent elements' pointer handlers don't also
                        // react to it.
                        e.Handled = true;
                        // Uses the `selected` value captured at render time and passes a new list
                        // instead of mutating the current one.
                        scope.setSelectedUsers.Invoke(selected
                            ? scope.selectedUsers.Where(x => x != user.Name).ToList()
                            : scope.selectedUsers.Append(user.Name).ToList());
                    });
            }

            internal Element RenderRow(DnetRow r, int i)
            {
                return TableRow(r, i);
            }

            /// <summary>
            /// Returns the prebuilt dropdown placed at cell 0,0 with span arguments 2,1. The role,
            /// users and link dropdown methods below use the same placement.
            /// </summary>
            internal Element RenderOsDropdown()
            {
                return osDropdown.Grid(0, 0, 2, 1);
            }

            internal Element RenderRoleDropdown()
            {
                return roleDropdown.Grid(0, 0, 2, 1);
            }

            internal Element RenderUsersFilterDropdown()
            {
                return usersFilterDropdown.Grid(0, 0, 2, 1);
            }

            internal Element RenderLinkFilterDropdown()
            {
                return linkFilterDropdown.Grid(0, 0, 2, 1);
            }

            /// <summary>
            /// Builds the context menu for one row. Items come in this order: ping, remote desktop
            /// (Windows nodes only), SSH, edit memo, details, copy ID, copy IP, the UTP switch (P2P
            /// nodes only), a separator and exit group.
            /// </summary>
            internal Element RenderRowMenu(DnetRow row)
            {
                GroupNode node = row.Node;
                // Creator check is an exact, case-sensitive match against the current user.
                bool isCreator = string.Equals(node.CreatedBy, me, StringComparison.Ordinal);
                // The remote desktop and SSH items share this key. When it is empty, both are
                // disabled and show their reason text instead.
                string lookupKey = GetContainerLookupKey(node);
                // A null OS counts as empty, and the comparison ignores case, so "Windows"
                // matches.
                string os = (node.Os ?? string.Empty).ToLowerInvariant();
                bool isWindows = os == "windows";

                // Ping targets IpAddress and falls back to Ip when IpAddress is null, empty or
                // whitespace.
                var items = new List<Element>
                {
                    scope.RowMenuItem("pi--clock", I18n.T("dnetList.contextMenu.ping"), true, null,
                        () => OpenPingTerminal(string.IsNullOrWhiteSpace(node.IpAddress) ? node.Ip : node.IpAddress)),
                };

                if (isWindows)
                {
                    items.Add(scope.RowMenuItem("pi--desktop", I18n.T("dnetList.contextMenu.openRemoteDesktop"),
                        !string.IsNullOrEmpty(lookupKey),
                        I18n.T("dnetList.contextMenu.reason.missingRemoteDesktopKey"),
                        () => OpenNodeRemoteDesktop(lookupKey)));
                }

                // The SSH window gets the lookup key as host. The group name falls back to
                // Props.GroupName when the group isn't loaded.
                items.Add(scope.RowMenuItem("pi--code", I18n.T("dnetList.contextMenu.openSsh"), !string.IsNullOrEmpty(lookupKey),
                    I18n.T("dnetList.contextMenu.reason.missingSshKey"),
                    () => AnyScpWindowService.Open(new AnyScpHostDraft { Host = lookupKey, Label = node.NodeName,
                        DnetGroupId = scope.page.Props.GroupHash, DnetGroupName = scope.group?.NameText ?? scope.page.Props.GroupName })));

                items.AddRange(new Element[]
                {
                    scope.RowMenuItem("mdi--pencil", I18n.T("dnetList.contextMenu.editMemo"), true, null, () => scope.EditMemo(node)),
                    scope.RowMenuItem("pi--info-circle", I18n.T("dnetList.contextMenu.nodeDetails"), true, null, () =>
                    {
                        // Opening details sets the drawer target and turns off the topology view
                        // in the same step.
                        scope.setDrawerTarget.Invoke(row.Node);
                        scope.setShowTopology.Invoke(false);
                    }),
                    scope.RowMenuItem("pi--copy", I18n.T("dnetList.contextMenu.copyNodeId"), true, null, () => CopyText(node.IdText)),
                    scope.RowMenuItem("pi--copy", I18n.T("dnetList.contextMenu.copyNodeIp"), true, null, () => CopyText(node.IpAddress)),
                });

                if (node.IsP2p)
                {
                    // Icon and text are dimmed when toggleConnect is false.
                    StackElement label = Factories.HStack(6, new Element[]
                    {
                        Factories.TextBlock("\uE945")
                            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                            .FontSize(12)
                            .Foreground(toggleConnect ? Slate600 : Slate400)
                            .VAlign(VerticalAlignment.Center),
                        Factories.TextBlock(I18n.T("dnetList.contextMenu.utpFastTunnel"))
                            .FontSize(12)
                            .Foreground(toggleConnect ? Slate600 : Slate400)
                            .VAlign(VerticalAlignment.Center),
                    });

                    // The click handler flips this captured value, not a live read. This works
                    // because scope.utpOn is one of the menu's memo keys, so a change re-renders
                    // the menu with the new value.
                    bool utpOn = scope.utpOn;
                    // Switch visual: a 30x16 track with a 10px knob that sits right and uses the
                    // darker track when on, and sits left on the light track when off.
                    BorderElement toggle = Factories.Border(
                            Factories.Border(Factories.Empty())
                                .Width(10)
                                .Height(10)
                                .CornerRadius(5)
                                .Background(Col.Of("#FFFFFF"))
                                .HAlign(utpOn ? HorizontalAlignment.Right : HorizontalAlignment.Left)
                                .Margin(2, 2, 2, 2))
                        .Width(30)
                        .Height(16)
                        .CornerRadius(8)
                        .Background(utpOn ? Col.Of("#075985") : Col.Of("#CBD5E1"))
                        .VAlign(VerticalAlignment.Center);

                    ButtonElement utpButton = Factories.Button(
                            Factories.Grid(
                                new[] { GridSize.Star(1), GridSize.Auto },
                                new[] { GridSize.Auto },
                                new Element[]
                                {
                                    label.Grid(0, 0, 1, 1),
                                    toggle.Grid(0, 1, 1, 1),
                                }),
                            () => scope.setUtpOn.Invoke(!utpOn))
                        .Background("Transparent")
                        .Padding(8, 3, 8, 3)
                        .CornerRadius(0)
                        .HorizontalAlignment(HorizontalAlignment.Stretch)
                        .HorizontalContentAlignment(HorizontalAlignment.Left)
                        .Resources(r => r.Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9")))
                        .Set(b => b.BorderThickness = new Thickness(0))
                        .OnPointerEntered((s, _) => SetMenuHoverBackground(s, true))
                        .OnPointerExited((s, _) => SetMenuHoverBackground(s, false));

                    // When toggleConnect is false, only a tooltip is attached; the button itself
                    // is built the same way.
                    if (!toggleConnect)
                    {
                        utpButton = utpButton.ToolTip(I18n.T("dnetList.contextMenu.reason.connectedExit"));
                    }

                    items.Add(utpButton);
                }

                // One-pixel separator that sets the exit item apart from the others.
                items.Add(Factories.Border(Factories.Empty())
                    .Background(Line200)
                    .Height(1)
                    .Margin(6, 3, 6, 3));

                // Exit is enabled only when not connected and the user is the node's creator or an
                // admin. The reason text checks connection first, so a connected admin sees the
                // connected message.
                bool canExit = !toggleConnect && (isCreator || isAdmin);
                items.Add(scope.RowMenuItem("pi--sign-out", I18n.T("dnetList.contextMenu.exitGroup"), canExit,
                    toggleConnect
                        ? I18n.T("dnetList.contextMenu.reason.connectedExit")
                        : I18n.T("dnetList.contextMenu.reason.permissionDeniedExit"),
                    () => scope.ConfirmQuitNode(node)));

                return Factories.Border(Factories.VStack(0, items.ToArray()))
                    .Background(Col.Of("#FFFFFF"))
                    .CornerRadius(8)
                    .BorderBrush(Line200)
                    .BorderThickness(1)
                    .Width(RowMenuWidth);
            }

            /// <summary>
            /// A null currentNodeId becomes an empty string. Close and done both just clear the
            /// open flag.
            /// </summary>
            internal Element RenderEditIpDialog()
            {
                string nodeId = currentNodeId ?? string.Empty;
                Action onClose = () => scope.setIpOpen.Invoke(false);
                Action onDone = () => scope.setIpOpen.Invoke(false);
                return Factories.Component<EditIpDialog, EditIpProps>(new EditIpProps(nodeId, onClose, onDone))
                    .Grid(0, 0, 1, 1);
            }

            /// <summary>
            /// Passes the group, the current user, role and admin flag, and lets the scope handle
            /// closing and member changes.
            /// </summary>
            internal Element RenderMemberListDialog()
            {
                Action onClose = scope.CloseMembers;
                Action onChanged = scope.OnMembersChanged;
                return Factories.Component<MemberListDialog, MemberListProps>(
                        new MemberListProps(scope.groupId, scope.group, me, role, isAdmin, onClose, onChanged))
                    .Grid(0, 0, 1, 1);
            }

            /// <summary>
            /// Any change reported by the modal reloads the page data through scope.load.
            /// </summary>
            internal Element RenderManageModal()
            {
                string groupName = scope.group?.NameText ?? scope.page.Props.GroupName;
                Action onClose = () => scope.setManageOpen.Invoke(false);
                Action onChanged = () => scope.load();
                return Factories.Component<NodeUserManageModal, NodeUserManageProps>(
                        new NodeUserManageProps(scope.groupId, groupName, isAdmin, me, currentNodeId, onClose, onChanged))
                    .Grid(0, 0, 1, 1);
            }

            internal Element RenderRestartingMask()
            {
                return DnetUi.RestartingMask(uiState.AppRestartMessage).Grid(0, 0, 1, 1);
            }

            internal Element RenderRowMenuLayer()
            {
                // The menu is rebuilt only when one of these keys changes: the target row, its two
                // offsets, the connection state, the UTP flag or the theme version.
                MemoElement menu = Factories.Memo(RenderRowMenuContent, new object[]
                {
                    scope.rowMenu.Value.Item1,
                    scope.rowMenu.Value.Item2,
                    scope.rowMenu.Value.Item3,
                    toggleConnect,
                    scope.utpOn,
                    ThemeService.Version,
                });
                // Dismissing the popover closes the menu through the scope, which clears the state
                // the keys above read.
                Action onDismiss = scope.CloseRowMenu;
                return VPopover.Layer(menu, onDismiss, HorizontalAlignment.Left, VerticalAlignment.Top,
                    scope.rowMenu.Value.Item3, 0, scope.rowMenu.Value.Item2, 0, "row-menu");
            }

            /// <summary>
            /// Subscribes to theme changes before building, then renders the menu for the row
            /// currently stored in scope.rowMenu.
            /// </summary>
            internal Element RenderRowMenuContent(RenderContext ctx)
            {
                ReactiveHooks.UseTheme(ctx);
                return RenderRowMenu(scope.rowMenu.Value.Item1);
            }

            internal Element RenderNpingModal()
            {
                // Copies the node list, so the modal keeps a fixed list even when the page's nodes
                // change.
                List<GroupNode> snapshot = nodes.ToList();
                Action onClose = () => scope.setNpingOpen.Invoke(false);
                return Factories.Component<NpingModal, NpingModalProps>(new NpingModalProps(snapshot, onClose));
            }

            /// <summary>
            /// Confirm joins the current client and connect runs ConnectAsync. Cancel clears the
            /// connection-loading flag, and dismiss closes the modal through the scope.
            /// </summary>
            internal Element RenderFirstJoinModal()
            {
                string groupName = scope.group?.NameText ?? scope.page.Props.GroupName;
                Func<Task> onConfirm = scope.JoinCurrentClientAsync;
                Func<Task> onConnect = ConnectAsync;
                Action onCancel = ClearConnectionLoading;
                Action onDismiss = scope.CloseFirstJoin;
                return Factories.Component<FirstJoinConnectModal, FirstJoinConnectModalProps>(
                        new FirstJoinConnectModalProps(groupName, true, onConfirm, onConnect, onCancel, onDismiss))
                    .Grid(0, 0, 1, 1);
            }

            /// <summary>
            /// Exact ordinal match of the node's FeatureobjIdText against currentNodeId, so a null
            /// currentNodeId matches only a null ID.
            /// </summary>
            internal bool IsCurrentNode(GroupNode n)
            {
                return string.Equals(n.FeatureobjIdText, currentNodeId, StringComparison.Ordinal);
            }

            /// <summary>
            /// Does nothing without a group hash. Otherwise it turns off the loading flag for this
            /// group's connection.
            /// </summary>
            internal void ClearConnectionLoading()
            {
                if (!string.IsNullOrEmpty(groupHash))
                {
                    Connections.SetConnectionLoading(groupHash, false);
                }
            }
        }
    }
}
