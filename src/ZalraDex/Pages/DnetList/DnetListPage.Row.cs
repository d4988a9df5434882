/*
 * Builds one row of the node table as a declarative element tree: each column cell is derived from
 * the row's node, then all cells go into a one-row grid laid out by tableCols, with a flash
 * overlay spanning all eight columns. Hover, selection and the open row menu live in scope, which
 * every row shares; pointer handlers write to it through its setters, and the next render reads it
 * back to pick the row background and whether the hover-only icons appear. Handlers inside cells
 * mark their pointer events handled, so a click on an icon, the memo or the owner is kept from
 * also reaching the row's own handler.
 */
using System;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using static Microsoft.UI.Reactor.Factories;
using static ZalraDex.App.Services;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Theming;

namespace ZalraDex.Pages.DnetList;

internal sealed partial class DnetListPage
{
    internal sealed partial class RenderState
    {
        internal Element TableRow(DnetRow row, int rowIndex)
        {
            var n = row.Node;
            // The key falls back from id to feature id to IP to address, and the first non-null
            // value wins. It drives hover and selection matching, the RowFlash props and the menu
            // button's automation name, so two rows sharing a key would hover and select together.
            string rowKey = n.IdText ?? n.FeatureobjIdText ?? n.IpAddress ?? n.NodeAddress;
            bool hovered = string.Equals(scope.hoveredRowId, rowKey, StringComparison.Ordinal);
            bool selected = string.Equals(scope.selectedRowId, rowKey, StringComparison.Ordinal);
            bool linked = n.IsLinkedToGroup(groupHash);
            bool isOvc = n.IsOvcNode;
            // The non-short-circuit | gives the same result as || here. Nodes that are OVC or
            // linked to the current group get the sky colour and the "info" tag variant; all
            // others are shown grey and "secondary".
            string osColor = isOvc | linked ? Sky800 : Gray400Icon;
            string addrVariant = isOvc | linked ? "info" : "secondary";
            string addr = n.NodeAddress;

            Element addrTag = HeaderText(addr, addrVariant, null, null, 12, null);
            // For container nodes the icon shares the tag's single grid cell and is pulled up and
            // to the right by negative margins, so it overlaps the tag's top-right corner instead
            // of taking space in the stack.
            Element addrCell = n.IsContainerNode
                ? Grid([GridSize.Star(1)], [GridSize.Star(1)],
                [
                    addrTag.Grid(0, 0, 1, 1),
                    ContainerVirtualNodeIcon().HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Top).Margin(0, -7, -12, 0).Grid(0, 0, 1, 1)
                ])
                : addrTag;

            Element nameCell = HStack(6,
            [
                VNodeIcon(DnetListRows.GetOsKind(n), osColor),
                addrCell,
                When(n.KcpEnabled && (isOvc || n.ConnetStatus == "online"), () =>
                    Factories.Component<PulseGlyph, PulseGlyphProps>(new PulseGlyphProps("\uE945", 12, Amber500Icon, 0.6, 1000))
                        .ToolTip(I18n.T("dnetList.utpActive"))),
                When(hovered, () =>
                    TextBlock("\uE8C8")
                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .FontSize(12)
                        .Foreground(Slate400)
                        .VAlign(VerticalAlignment.Center)
                        .ToolTip(I18n.T("dnetList.copyNodeIp"))
                        .OnPointerPressed((_, e) =>
                        {
                            // Marking the event handled keeps the row's own pointer handler from
                            // also selecting the row; the copied text is the node address, not
                            // rowKey.
                            e.Handled = true;
                            CopyText(addr);
                        }))
            ]).VAlign(VerticalAlignment.Center);

            Element memoCell = HStack(4,
            [
                Border(TextBlock(n.MemoDisplay)
                        .FontSize(12)
                        .Foreground(Slate700)
                        .TextTrimming(TextTrimming.CharacterEllipsis)
                        .MaxLines(1)
                        .VAlign(VerticalAlignment.Center)
                        .OnPointerPressed((_, e) =>
                        {
                            e.Handled = true;
                            // Both the memo text and the hover-only pencil icon below open the
                            // same memo editor for this node.
                            scope.EditMemo(n);
                        }))
                    .Background(Slate100)
                    .CornerRadius(4)
                    .Padding(7, 2, 7, 2)
                    .VAlign(VerticalAlignment.Center),
                When(hovered, () =>
                    TextBlock("\uE70F")
                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .FontSize(12)
                        .Foreground(Slate400)
                        .VAlign(VerticalAlignment.Center)
                        .ToolTip(I18n.T("dnetList.contextMenu.editMemo"))
                        .OnPointerPressed((_, e) =>
                        {
                            e.Handled = true;
                            scope.EditMemo(n);
                        }))
            ]).VAlign(VerticalAlignment.Center);

            string locationTip = DnetListRows.GetLocationTooltip(row.IpdataParsed);
            var locationText = TextBlock(DnetListRows.GetLocationDisplay(row.IpdataParsed))
                .FontSize(12)
                .Foreground(Slate500)
                .TextTrimming(TextTrimming.CharacterEllipsis)
                .MaxLines(1)
                .VAlign(VerticalAlignment.Center);
            // A tooltip is attached only when the location tooltip is non-empty, so rows without
            // parsed IP data get a bare text block.
            Element locationCell = string.IsNullOrEmpty(locationTip)
                ? locationText
                : locationText.ToolTip(locationTip, Microsoft.UI.Xaml.Controls.Primitives.PlacementMode.Top);

            string ownerName = n.CreatedBy ?? string.Empty;
            Element ownerCell;
            // Three owner layouts: admins see a clickable owner that can open the role dialog; a
            // missing or empty creator shows "--"; everyone else sees plain name text.
            if (isAdmin && ownerName.Length > 0)
            {
                // canSetRole only controls whether the gear icon is visible. The click handler
                // below checks target and not-me again but not hover, so a click sets the role
                // target whenever a matching user exists.
                bool canSetRole = hovered && !string.Equals(ownerName, me, StringComparison.Ordinal);
                // The target is the first group member with this exact user name and a non-empty
                // id. It stays null when scope.group is null or nobody matches, and then the gear
                // is hidden and the click does nothing.
                GroupUser? target = scope.group?.Users.FirstOrDefault(u => u.UserName == ownerName && !string.IsNullOrEmpty(u.UserIdText));
                ownerCell = HStack(4,
                    [
                        VIcon.Svg("pi--user", 11, Slate500).VAlign(VerticalAlignment.Center),
                        TextBlock(ownerName)
                            .FontSize(13)
                            .Foreground(Slate700)
                            .TextTrimming(TextTrimming.CharacterEllipsis)
                            .MaxLines(1)
                            .VAlign(VerticalAlignment.Center),
                        When(canSetRole && target != null, () =>
                            TextBlock("\uE713")
                                .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                                .FontSize(10)
                                .Foreground(Slate500)
                                .VAlign(VerticalAlignment.Center))
                    ])
                    .HAlign(HorizontalAlignment.Left)
                    .VAlign(VerticalAlignment.Center)
                    .OnPointerPressed((_, e) =>
                    {
                        e.Handled = true;
                        if (target != null && !string.Equals(ownerName, me, StringComparison.Ordinal))
                            scope.setRoleTarget(target);
                    });
            }
            else if (ownerName.Length <= 0)
            {
                ownerCell = TextBlock("--")
                    .FontSize(13)
                    .Foreground(Slate400)
                    .VAlign(VerticalAlignment.Center);
            }
            else
            {
                ownerCell = HStack(4,
                    [
                        VIcon.Svg("pi--user", 11, Slate500).VAlign(VerticalAlignment.Center),
                        TextBlock(ownerName)
                            .FontSize(13)
                            .Foreground(Slate700)
                            .TextTrimming(TextTrimming.CharacterEllipsis)
                            .MaxLines(1)
                            .VAlign(VerticalAlignment.Center)
                    ])
                    .HAlign(HorizontalAlignment.Left)
                    .VAlign(VerticalAlignment.Center);
            }

            // A node counts as online when its normalized role is "OVC" or its status is "online";
            // this flag picks the dot, the label text, its colour and the RowFlash input.
            bool online = n.RoleNormalized == "OVC" || n.ConnetStatus == "online";
            // Both branches come out 12×12, so the status text keeps the same offset whether the
            // node is online or offline.
            Element dot = online
                ? Factories.Component<PingDot, PingDotProps>(new PingDotProps(12, Emerald400Ring, Emerald500, 0.75, 0, 1000, 1, 2, 1, 0, null))
                : Border(Empty()).Width(12).Height(12).CornerRadius(6).Background(GrayDotHalf);
            Element statusCell = HStack(6,
            [
                dot.Width(12).Height(12),
                TextBlock(I18n.T(online ? "dnetList.online" : "dnetList.offline"))
                    .FontSize(12)
                    .Foreground(online ? Emerald500 : Slate400)
                    .VAlign(VerticalAlignment.Center)
            ]).VAlign(VerticalAlignment.Center);

            var menuBtnRef = new ElementRef();
            Element menuCell = Button(VIcon.Svg("pi--ellipsis-v", 14, Col.Tt("#64748B")), () =>
                {
                    // If the button is not yet realized or not attached to a visual tree, the
                    // click is ignored and no menu opens.
                    if (menuBtnRef.Current is not Microsoft.UI.Xaml.Controls.Button btn) return;
                    if (btn.XamlRoot?.Content is not FrameworkElement root) return;
                    // The menu is anchored to the button's bottom-right corner in root
                    // coordinates, shifted left by the menu width and the side nav width and up by
                    // 30. For example, with a corner at (900, 400), menu width 180, nav width 220,
                    // root height 600 and menu height 250, x = 500 and y = min(370, 350) = 350.
                    // Both values are floored at 8.
                    Point corner = btn.TransformToVisual(root).TransformPoint(new Point(btn.ActualWidth, btn.ActualHeight));
                    scope.setRowMenu((row,
                        Math.Max(8, corner.X - RowMenuWidth - UIState.SideNavWidth),
                        Math.Max(8, Math.Min(corner.Y - 30, root.ActualHeight - RowMenuHeight))));
                })
                .Width(30)
                .Height(26)
                .CornerRadius(6)
                .HAlign(HorizontalAlignment.Center)
                .VAlign(VerticalAlignment.Center)
                .ToolTip(I18n.T("dnetList.action"))
                .AutomationName("row-menu-" + rowKey)
                .Ref(menuBtnRef)
                .Resources(r => r
                    .Set("ButtonBackground", Col.Of("#00FFFFFF"))
                    .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
                    .Set("ButtonBackgroundPressed", Col.Of("#E2E8F0"))
                    .Set("ButtonBorderBrush", Col.Of("#00FFFFFF")));

            var rowRef = new ElementRef();
            // RowFlash is listed first and spans all eight columns so the cells draw above it.
            // Column indices 0–7 must stay in step with tableCols.
            return Grid(tableCols, [GridSize.Px(rowHeight)],
                [
                    Factories.Component<RowFlash, RowFlashProps>(new RowFlashProps(online, rowKey)).Grid(0, 0, 1, 8),
                    nameCell.Grid(0, 0, 1, 1),
                    memoCell.Grid(0, 1, 1, 1),
                    locationCell.Grid(0, 2, 1, 1),
                    ownerCell.Grid(0, 3, 1, 1),
                    statusCell.Grid(0, 4, 1, 1),
                    BuildLinkCell(row).Grid(0, 5, 1, 1),
                    BuildDelayCell(row).Grid(0, 6, 1, 1),
                    menuCell.Grid(0, 7, 1, 1)
                ])
                .Background(selected ? RowSelected : hovered ? RowHover : rowIndex % 2 == 1 ? Col.Of("#F8FAFC") : Col.Of("#FFFFFF"))
                .BorderBrush(Line200)
                .BorderThickness(0, 0, 0, 1)
                .Ref(rowRef)
                .OnPointerPressed((_, e) =>
                {
                    // Non-right presses select the row and leave the event unhandled. A right
                    // press opens the menu at the pointer, using the same offsets and clamping as
                    // the menu button.
                    if (!e.GetCurrentPoint(null).Properties.IsRightButtonPressed)
                    {
                        scope.setSelectedRowId(rowKey);
                        return;
                    }

                    e.Handled = true;
                    FrameworkElement rowElement = rowRef.Current;
                    if (rowElement == null) return;
                    if (rowElement.XamlRoot?.Content is not FrameworkElement root) return;
                    Point pos = rowElement.TransformToVisual(root).TransformPoint(e.GetCurrentPoint(rowElement).Position);
                    scope.setRowMenu((row,
                        Math.Max(8, pos.X - RowMenuWidth - UIState.SideNavWidth),
                        Math.Max(8, Math.Min(pos.Y - 30, root.ActualHeight - RowMenuHeight))));
                })
                .OnPointerEntered((_, _) => scope.setHoveredRowId(rowKey))
                .OnPointerExited((_, _) =>
                {
                    // The hover is cleared only if it still belongs to this row, so a late exit
                    // event cannot erase a hover that the next row's enter event has already set.
                    if (string.Equals(scope.hoveredRowId, rowKey, StringComparison.Ordinal))
                        scope.setHoveredRowId(null);
                });
        }
    }
}
