/*
 * Builds the list page's toolbar, filter and sort elements and handles their pointer events, all
 * as members of RenderScope. Each handler writes page state through the matching set… callback,
 * such as keyword, OS and role codes, sort field and direction, selected link statuses, hover
 * flags and open flags for dialogs and menus. The builder methods read the same state to pick
 * colours, glyphs and highlights. Press handlers set e.Handled before changing state so the press
 * does not also reach enclosing elements. ResetFilters restores every filter to the defaults that
 * the separate Clear… helpers use one at a time.
 */
using System;
using System.Linq;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using Windows.UI.Text;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.DnetList;

internal sealed partial class DnetListPage : Component<DnetListProps>
{
    internal sealed partial class RenderScope
    {
        internal bool MatchesLinkStatus(DnetRow r)
        {
            // The row's status is turned into lower-case text before the lookup, so entries in
            // selectedLinkStatuses must be lower-case keys such as "direct" or "relay". With an
            // empty selection, Contains is false for every row.
            return selectedLinkStatuses.Contains(r.LinkStatus.ToString().ToLowerInvariant());
        }

        internal bool IsSelectedOs((string, string) o)
        {
            // Compares only the code (Item1) of the (code, label) pair against the current OS
            // selection.
            return o.Item1 == selectedOsCode;
        }

        internal void ClearOsFilter()
        {
            // "all" is the same default that ResetFilters writes, so clearing this one filter
            // matches a full reset for OS.
            setSelectedOsCode("all");
        }

        internal void ClearRoleFilter()
        {
            // Clearing the role filter returns to "Client", not to an empty value, which matches
            // the default in ResetFilters.
            setFilterRoleCode("Client");
        }

        internal void ClearKeyword()
        {
            setKeyword("");
        }

        internal void OnBackEntered(object sender, PointerRoutedEventArgs e)
        {
            setBackHover(true);
        }

        internal void OnBackExited(object sender, PointerRoutedEventArgs e)
        {
            setBackHover(false);
        }

        internal void OnBackPressed(object sender, PointerRoutedEventArgs e)
        {
            // Marking the press handled keeps it from bubbling to parent elements before the page
            // is left through the OnBack prop.
            e.Handled = true;
            page.Props.OnBack();
        }

        internal Element RestoreButton()
        {
            // The background depends on restoreHover, which only OnRestoreEntered and
            // OnRestoreExited change, so the highlight follows the pointer.
            return Border(TextBlock("恢复")
                        .FontSize(11)
                        .Foreground(Sky800)
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center))
                .Background(restoreHover ? Sky100 : "Transparent")
                .CornerRadius(4)
                .Padding(6, 2, 6, 2)
                .Margin(4, 0, 0, 0)
                .OnPointerEntered(OnRestoreEntered)
                .OnPointerExited(OnRestoreExited)
                .OnPointerPressed(OnRestorePressed);
        }

        internal void OnRestoreEntered(object sender, PointerRoutedEventArgs e)
        {
            setRestoreHover(true);
        }

        internal void OnRestoreExited(object sender, PointerRoutedEventArgs e)
        {
            setRestoreHover(false);
        }

        internal void OnRestorePressed(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            // Nothing happens if no restore action is registered on the page; otherwise it runs
            // with the "toolbar-restore" tag.
            page._restoreActiveAction?.Invoke("toolbar-restore");
        }

        internal void OnNetEntered(object sender, PointerRoutedEventArgs e)
        {
            setNetHover(true);
        }

        internal void OnNetExited(object sender, PointerRoutedEventArgs e)
        {
            setNetHover(false);
        }

        internal void OnNetPressed(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            // Opens the same IP panel that the conflict badge opens in OnIpConflictPressed.
            setIpOpen(true);
        }

        internal Element IpConflictBadge()
        {
            // The press handler is attached to the whole stack, so a click on the icon, the title
            // or the underlined action text all open the IP panel.
            return HStack(6,
                    TextBlock("\uE783")
                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .FontSize(16)
                        .Foreground(Amber500Icon)
                        .VAlign(VerticalAlignment.Center),
                    TextBlock(I18n.T("dnetList.ipConflict"))
                        .FontSize(14)
                        .SemiBold()
                        .Foreground(Amber700Text)
                        .VAlign(VerticalAlignment.Center),
                    TextBlock(I18n.T("dnetList.ipConflictAction"))
                        .FontSize(14)
                        .Foreground(Amber700Text)
                        .TextDecorations(TextDecorations.Underline)
                        .VAlign(VerticalAlignment.Center))
                .Background(Amber50Bg)
                .BorderBrush(Amber300Border)
                .BorderThickness(1)
                .CornerRadius(6)
                .Padding(8, 4, 8, 4)
                .VAlign(VerticalAlignment.Center)
                .ToolTip(I18n.T("dnetList.ipConflictTooltip"), PlacementMode.Bottom)
                .OnPointerPressed(OnIpConflictPressed);
        }

        internal void OnIpConflictPressed(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            setIpOpen(true);
        }

        internal Element JoinNowButton()
        {
            var label = I18n.T("dnetList.joinNow");
            // The options are positional; apart from the leading glyph they are passed as given,
            // and a click runs OpenFirstJoin, which only raises the join dialog's open flag.
            return VButton.Tonal(label, OpenFirstJoin,
                new VButtonOptions("\uE710", null, null, null, null, 13, false, null, null, null, null, null, false, 1, null, true));
        }

        internal void OpenFirstJoin()
        {
            setFirstJoinOpen(true);
        }

        internal void OpenNping()
        {
            setNpingOpen(true);
        }

        /// <summary>
        /// Sorting cycles through three states per field. Clicking "name" three times from unsorted
        /// gives (name, ascending), then (name, descending), then (null, ascending). Clicking a
        /// different field always starts over at ascending.
        /// </summary>
        internal void ToggleSort(string field)
        {
            if (sortField != field)
            {
                setSortField(field);
                setSortAsc(true);
                return;
            }
            if (sortAsc)
            {
                setSortAsc(false);
                return;
            }
            // Clearing the field also resets the direction to ascending, so the next click on any
            // field starts from a known state.
            setSortField(null);
            setSortAsc(true);
        }

        internal void ResetFilters()
        {
            // Selection is left first, then each filter, the sort field and the sort direction go
            // back to their defaults.
            ExitSelection(true);
            setSelectedOsCode("all");
            setFilterRoleCode("Client");
            setKeyword("");
            setSelectedUsers(Array.Empty<string>());
            setSelectedLinkStatuses(Array.Empty<string>());
            setSortField(null);
            setSortAsc(true);
        }

        internal void EditMemo(GroupNode n)
        {
            // If the id text does not parse as a long, memoTarget is left unchanged and no memo
            // editor opens; a null memo is passed on as an empty string.
            if (long.TryParse(n.FeatureobjIdText, out var id))
            {
                setMemoTarget((id, n.Memo ?? string.Empty));
            }
        }

        internal bool MatchesSelectedOs((string, string) o)
        {
            return o.Item1 == selectedOsCode;
        }

        internal void ToggleOsMenu(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            // Toggles from the osMenuOpen value captured in this render, so two presses handled
            // before a re-render would both write the same value.
            setOsMenuOpen(!osMenuOpen);
        }

        internal bool IsSelectedRole((string, string, int) o)
        {
            // Matches on the code in Item1 only; the other two tuple parts are ignored.
            return o.Item1 == filterRoleCode;
        }

        internal void ToggleRoleMenu(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            setRoleMenuOpen(!roleMenuOpen);
        }

        internal void OnKeywordChanged(string v)
        {
            setKeyword(v);
        }

        internal Element OnlineSegment(bool online, int count, bool first)
        {
            // Each segment gets its own scope object that holds this filter scope and the
            // segment's online flag, so the shared press handler knows which segment was hit.
            var segment = new OnlineChipScope { filters = this, online = online };
            // The two segments form one joined control. The first segment draws a left border and
            // rounds its left corners (6,0,0,6). The second has no left border, so it shares the
            // first segment's right edge, and rounds its right corners (0,6,6,0). A segment is
            // highlighted when showOnline equals its own flag.
            return Border(HStack(6,
                            Border(Empty())
                                .Width(6)
                                .Height(6)
                                .CornerRadius(3)
                                .Background(online ? Emerald500 : Slate400)
                                .VAlign(VerticalAlignment.Center),
                            TextBlock(I18n.T(online ? "dnetList.online" : "dnetList.offline"))
                                .FontSize(12)
                                .SemiBold()
                                .Foreground(online ? Theming.Col.Tt("#059669") : Slate500)
                                .VAlign(VerticalAlignment.Center),
                            TextBlock($"{count}")
                                .FontFamily("Consolas")
                                .FontSize(12)
                                .Foreground(Sky800)
                                .VAlign(VerticalAlignment.Center))
                        .HAlign(HorizontalAlignment.Center))
                .Background(showOnline == online ? Sky50Light : Theming.Col.Of("#FFFFFF"))
                .BorderBrush(Gray200Border)
                .BorderThickness(first ? 1 : 0, 1, 1, 1)
                .CornerRadius(first ? 6 : 0, first ? 0 : 6, first ? 0 : 6, first ? 6 : 0)
                .Padding(8, 3, 8, 3)
                .AutomationName(online ? "segment-online" : "segment-offline")
                .OnPointerPressed(segment.OnPointerPressed);
        }

        internal void OpenMembers()
        {
            setMembersOpen(true);
        }

        internal void OpenManage()
        {
            setManageOpen(true);
        }

        internal void OnActivityPressed(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            // Records activity if a callback is registered, then starts a refresh without awaiting
            // it, so the handler returns before the refresh completes.
            page._touchActivity?.Invoke();
            _ = RefreshAsync();
        }

        internal Element ClearSelectionIcon()
        {
            return TextBlock("\uE711")
                .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                .FontSize(11)
                .Foreground(Slate400)
                .OnPointerPressed(OnClearSelectionPressed);
        }

        internal void OnClearSelectionPressed(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            // Passes true to ExitSelection, the same call ResetFilters makes first.
            ExitSelection(true);
        }

        internal Element ResetButton()
        {
            return Border(HStack(4,
                            TextBlock("\uE71E")
                                .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                                .FontSize(12)
                                .Foreground(Slate600)
                                .VAlign(VerticalAlignment.Center),
                            TextBlock(I18n.T("dnetList.filterSummary.reset"))
                                .FontSize(12)
                                .Foreground(Slate600)
                                .VAlign(VerticalAlignment.Center))
                        .HAlign(HorizontalAlignment.Left))
                .CornerRadius(4)
                .Padding(8, 3, 8, 3)
                .OnPointerPressed(OnResetPressed);
        }

        internal void OnResetPressed(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            ResetFilters();
        }

        internal void ToggleCompactMode(object sender, PointerRoutedEventArgs e)
        {
            e.Handled = true;
            setCompactMode(!compactMode);
        }

        internal Element SortHeader(string text, string field, int col)
        {
            // The header scope carries the field name so that a press goes through ToggleSort for
            // this column.
            var header = new FieldHeaderScope { scope = this, field = field };
            bool active = sortField == field;
            // One glyph marks ascending, another descending, and a third, drawn in a lighter
            // colour, shows that the column is not the active sort.
            string glyph = active ? (sortAsc ? "\uE70E" : "\uE70D") : "\uE74A";
            return HStack(4,
                    TextBlock(text)
                        .FontSize(13)
                        .SemiBold()
                        .Foreground(Slate500)
                        .VAlign(VerticalAlignment.Center),
                    TextBlock(glyph)
                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .FontSize(10)
                        .Foreground(active ? Sky700 : Slate400)
                        .VAlign(VerticalAlignment.Center))
                .Grid(0, col, 1, 1)
                .VAlign(VerticalAlignment.Center)
                .OnPointerPressed(header.OnPressed);
        }

        /// <summary>
        /// Opening or closing the users popup always closes the link-status popup, so at most one
        /// of the two is open after this call.
        /// </summary>
        internal void ToggleUsersFilter()
        {
            setUsersFilterOpen(!usersFilterOpen);
            setLinkFilterOpen(false);
        }

        internal void ToggleLinkFilter()
        {
            // Mirrors ToggleUsersFilter: link status toggles and the users popup is closed.
            setLinkFilterOpen(!linkFilterOpen);
            setUsersFilterOpen(false);
        }

        internal void CloseUsersFilter()
        {
            setUsersFilterOpen(false);
        }

        internal Element LinkStatusOption((string, string, string, string, string) o)
        {
            // The tuple is read as Item1 status key, Item2 icon glyph, Item3 accent colour, Item4
            // selected background and Item5 selected border.
            bool selected = selectedLinkStatuses.Contains(o.Item1);
            string label = LinkText(o.Item1);
            // Keys not in the list, including any new status, fall back to the "unavailable"
            // description.
            string description = o.Item1 switch
            {
                "direct" => I18n.T("dnetList.linkDescDirect"),
                "relay" => I18n.T("dnetList.linkDescRelay"),
                "timeout" => I18n.T("dnetList.linkDescTimeout"),
                "offline" => I18n.T("dnetList.linkDescOffline"),
                "local" => I18n.T("dnetList.linkDescLocal"),
                "service" => I18n.T("dnetList.linkDescService"),
                _ => I18n.T("dnetList.linkDescUnavailable")
            };
            // Three columns: a 3 px accent bar on the left, a stretching column for icon, label
            // and description, and an auto-sized check circle. The bar, icon and circle take the
            // accent colour only while selected.
            return Border(Grid(
                        [GridSize.Px(3), GridSize.Star(1), GridSize.Auto],
                        [GridSize.Auto],
                        new Element[]
                        {
                            Border(Empty())
                                .Width(3)
                                .CornerRadius(3, 0, 0, 3)
                                .Background(selected ? o.Item3 : "Transparent")
                                .Grid(0, 0, 1, 1),
                            HStack(8,
                                    TextBlock(o.Item2)
                                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                                        .FontSize(12)
                                        .Foreground(selected ? o.Item3 : Theming.Col.Tt("#64748B"))
                                        .VAlign(VerticalAlignment.Center),
                                    VStack(2,
                                        TextBlock(label)
                                            .FontSize(12)
                                            .Bold()
                                            .Foreground(selected ? Theming.Col.Tt("#0F172A") : Theming.Col.Tt("#334155"))
                                            .VAlign(VerticalAlignment.Center),
                                        TextBlock(description)
                                            .FontSize(10.5)
                                            .Foreground(Theming.Col.Tt("#94A3B8"))
                                            .TextTrimming(TextTrimming.CharacterEllipsis)))
                                .Grid(0, 1, 1, 1)
                                .Margin(9, 0, 0, 0),
                            Border(TextBlock("\uE73E")
                                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                                        .FontSize(9)
                                        .Foreground(Theming.Col.Tt("#FFFFFF"))
                                        .HAlign(HorizontalAlignment.Center)
                                        .VAlign(VerticalAlignment.Center))
                                .Width(20)
                                .Height(20)
                                .CornerRadius(10)
                                .Background(selected ? o.Item3 : Theming.Col.Of("#FFFFFF"))
                                .BorderBrush(selected ? o.Item3 : Theming.Col.Of("#D4D4D8"))
                                .BorderThickness(1.5)
                                .VAlign(VerticalAlignment.Center)
                                .Grid(0, 2, 1, 1)
                        }))
                .Background(selected ? o.Item4 : "Transparent")
                .BorderBrush(selected ? o.Item5 : "Transparent")
                .BorderThickness(1)
                .CornerRadius(9)
                .Padding(8, 9, 10, 9)
                .Margin(2)
                .OnPointerPressed((_, e) =>
                {
                    // Handled so the press does not reach the enclosing popup.
                    e.Handled = true;
                    // Uses the selected value captured when this option was built. Deselecting
                    // removes every entry equal to the key; selecting appends it. A new list is
                    // passed either way, so the state setter receives a new reference. For
                    // example, with ["direct"], pressing "relay" gives ["direct","relay"], and
                    // pressing "direct" then gives ["relay"].
                    setSelectedLinkStatuses(selected
                        ? selectedLinkStatuses.Where(x => x != o.Item1).ToList()
                        : selectedLinkStatuses.Append(o.Item1).ToList());
                });
        }
    }
}
