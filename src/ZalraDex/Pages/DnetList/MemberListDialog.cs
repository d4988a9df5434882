/*
 * Shows a modal overlay that lists a group's members with a search box and online counts, and lets
 * an admin promote or demote a member. Each render rebuilds the rows from Props, filters them by
 * the trimmed keyword, and lays out each row with an optional action strip under it. Four state
 * values drive the view: the search keyword, the expanded user name, the user ID of the running
 * request, and the last error text. An action calls the Home service, then collapses the row and
 * calls Props.OnChanged so the parent can refresh the group.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZalraDex;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;

namespace ZalraDex.Pages.DnetList;

internal sealed class MemberListDialog : Component<MemberListProps>
{
    public override Element Render()
    {
        // The search keyword starts empty, so the first render shows every member.
        var (keyword, setKeyword) = UseState(string.Empty);
        // Holds a user name, not an ID, and null means no row is expanded; RenderRow toggles it
        // and the list loop compares it by name.
        var (expanded, setExpanded) = UseState<string>(null);
        // Holds the UserId of the request in flight so that row's action button shows its
        // in-progress label.
        var (busyUserId, setBusyUserId) = UseState<string>(null);
        var (error, setError) = UseState<string>(null);

        // Rows are rebuilt from Props on every render and are not kept in state, so a new
        // Props.Group shows up on the next render.
        var rows = BuildRows();
        // A blank or whitespace-only keyword trims to length zero and keeps every row. For
        // example, " ad " becomes "ad", which matches the role "admin".
        string query = keyword.Trim();
        var filtered = rows.Where(r => query.Length == 0
            || Contains(r.UserName, query)
            || Contains(r.Role, query)
            || Contains(r.UserId, query)).ToList();
        // Counted over all rows, not the filtered ones, so the header totals do not change while
        // searching.
        int onlineCount = rows.Count(r => r.IsOnline);

        // Any kind other than "set" goes to the unset call. The busy marker is cleared in finally,
        // so it resets after both success and failure. On failure the exception message becomes
        // the error and the row stays expanded.
        async Task DoAction(GroupUserRow row, string kind)
        {
            setBusyUserId(row.UserId);
            setError(null);
            try
            {
                if (kind == "set")
                    await App.Services.Home.SetGroupAdminAsync(Props.GroupId, row.UserId);
                else
                    await App.Services.Home.UnsetGroupAdminAsync(Props.GroupId, row.UserId);
                // Collapses the row only after the service call succeeds, and OnChanged runs after
                // that.
                setExpanded(null);
                Props.OnChanged();
            }
            catch (Exception ex) { setError(ex.Message); }
            finally { setBusyUserId(null); }
        }

        // 顶部深色 header
        var header = Grid(columns: [1f], rows: [1f],
            DnetUi.GridTexture(52).Grid(column: 0),
            Grid(columns: [1f, GridSize.Auto], rows: [GridSize.Auto],
                HStack(8,
                    Border(
                        VIcon.Glyph("\uE716", 14, Col.Tt("#FFFFFF"))
                            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
                    ).Width(30).Height(30).CornerRadius(6)
                        .Background(Col.Of("#1FFFFFFF")).BorderBrush(Col.Of("#33FFFFFF")).BorderThickness(1, 1, 1, 1),
                    VStack(1,
                        TextBlock(I18n.T("dnetList.groupMembers")).FontSize(15).Bold().Foreground(Col.Tt("#FFFFFF")),
                        TextBlock($"{onlineCount} online / {rows.Count} total").FontSize(11).Foreground(Col.Tt("#E0F2FE"))
                    ).Grid(column: 0).VAlign(VerticalAlignment.Center)
                ),
                DnetUi.HeaderCloseButton(() => Props.OnClose(), "member-list-close").Grid(column: 1).VAlign(VerticalAlignment.Center)
            ).Padding(14, 10, 12, 10).Grid(column: 0)
        ).Background(Col.Of("#075985"));

        // 可过滤搜索框
        var searchBar = VInput.Element(new VInputOptions(
            keyword,
            setKeyword,
            I18n.T("dnetList.searchMembers"),
            "\uE721",
            "member-list-search",
            30, 12, 38, 0, 12, false, false, null
        )).Padding(14, 10, 14, 10).Background(Col.Of("#FFFFFF"));

        // Places a divider between rows and puts the action strip right under the row it belongs
        // to. For example, with three filtered rows and the second one expanded, the order is row,
        // divider, row, actions, divider, row, which is six children.
        var listChildren = new List<Element>();
        for (int i = 0; i < filtered.Count; i++)
        {
            var row = filtered[i];
            listChildren.Add(RenderRow(row, expanded, setExpanded, DoAction));
            if (expanded == row.UserName)
                listChildren.Add(RenderActions(row, busyUserId, error, DoAction));
            // The last row gets no divider after it.
            if (i < filtered.Count - 1)
                listChildren.Add(Grid().Height(1).Background(Col.Of("#E2E8F0")).Margin(14, 0, 14, 0));
        }

        // An empty filter result shows a placeholder instead of an empty scroller. Otherwise the
        // list scrolls vertically, is capped at 384 px, and has horizontal scrolling turned off.
        Element listBody = filtered.Count == 0
            ? VStack(10,
                TextBlock("\uE716").FontSize(24).Foreground(Col.Tt("#94A3B8")).HAlign(HorizontalAlignment.Center),
                TextBlock(I18n.T("dnetList.noMembersMatched")).FontSize(12).Foreground(Col.Tt("#94A3B8"))
            ).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center).Padding(12, 40, 12, 40)
            : VScroll.Viewer(
                VStack(0, listChildren.ToArray()))
                .MaxHeight(384)
                .Padding(4, 2, 4, 6)
                .HorizontalScrollMode(Microsoft.UI.Xaml.Controls.ScrollMode.Disabled);

        // The error appears at the bottom of the panel, and it also appears in the expanded row's
        // action strip.
        var panel = Border(VStack(0, header, searchBar, listBody,
                When(error != null, () => TextBlock(error).FontSize(12).Foreground(Col.Tt("#EF4444")).Padding(14, 6, 14, 0))))
            .Width(480).Background(Col.Of("#FFFFFF")).CornerRadius(8)
            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
            .AutomationName("member-list-dialog");

        // Passing OnClose to the overlay lets a click on the mask close the dialog, the same as
        // the header button.
        return VDialog.Overlay(panel, Props.OnClose, "member-list-mask");
    }

    /// <summary>
    /// Uses Props.Group.Users when it has any entries. Otherwise it falls back to the distinct node
    /// owners. Both paths sort by RolePriority ascending, then online rows first, then by name
    /// ignoring case.
    /// </summary>
    private List<GroupUserRow> BuildRows()
    {
        // Ordinal comparison means online status matches only when the name's case matches
        // exactly.
        var onlineNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in Props.Group.Nodes)
        {
            // A node is credited to CreatedBy and falls back to UserName when CreatedBy is null.
            // The fallback path at the end of this method uses the same rule.
            string name = n.CreatedBy ?? n.UserName;
            if (n.IsOnlineNode && !string.IsNullOrEmpty(name))
                onlineNames.Add(name);
        }

        // The pattern also fails for a null Users list, so null and empty both take the fallback
        // path.
        if (Props.Group.Users is { Count: > 0 })
        {
            // A null name becomes empty and an empty role becomes "user". The fifth flag is true
            // when the raw role's priority is at most the priority of "admin". Self is an ordinal
            // name match against CurrentUserName.
            return [.. Props.Group.Users.Select(u =>
                    new GroupUserRow(
                        u.UserName ?? string.Empty,
                        string.IsNullOrEmpty(u.Role) ? "user" : u.Role,
                        onlineNames.Contains(u.UserName ?? string.Empty),
                        u.UserIdText,
                        DnetUi.RolePriority(u.Role) <= DnetUi.RolePriority("admin"),
                        string.Equals(u.UserName, Props.CurrentUserName, StringComparison.Ordinal)))
                .OrderBy(r => DnetUi.RolePriority(r.Role))
                .ThenByDescending(r => r.IsOnline)
                .ThenBy(r => r.UserName, StringComparer.OrdinalIgnoreCase)];
        }

        // Fallback rows are all "user" with a null UserId, so their more button stays disabled and
        // search cannot match them by ID.
        return [.. Props.Group.Nodes
            .Select(n => n.CreatedBy ?? n.UserName)
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct(StringComparer.Ordinal)
            .Select(n => new GroupUserRow(n, "user", onlineNames.Contains(n), null, false,
                string.Equals(n, Props.CurrentUserName, StringComparison.Ordinal)))
            .OrderBy(r => DnetUi.RolePriority(r.Role))
            .ThenByDescending(r => r.IsOnline)
            .ThenBy(r => r.UserName, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Builds a row with a first-letter avatar, an online dot, the name with a self badge, status
    /// and ID, a role badge and a more button. The more button toggles the expanded name between
    /// this row and null, and a click while it is disabled changes nothing.
    /// </summary>
    private Element RenderRow(GroupUserRow row, string expanded, Action<string> setExpanded, Func<GroupUserRow, string, Task> doAction)
    {
        // 成员行左侧头像：取用户名首字符。
        string firstChar = row.UserName.Length > 0 ? row.UserName.Substring(0, 1).ToUpperInvariant() : "?";
        // The more button works only for an admin viewer, on another member's row, when that
        // member has a UserId.
        bool moreEnabled = Props.IsAdmin && !row.IsSelf && !string.IsNullOrEmpty(row.UserId);
        // The same colour fills the avatar corner dot and the small dot in the status line.
        string avatarDot = row.IsOnline ? Col.Of("#10B981") : Col.Of("#CBD5E1");

        // 头像区：首字母圆形头像 + 右下角在线状态小圆点。
        var avatar = Grid(columns: [GridSize.Px(32)], rows: [GridSize.Px(32)],
            Border(
                TextBlock(firstChar).FontSize(13).SemiBold().Foreground(Col.Tt("#FFFFFF"))
                    .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center)
            ).Width(32).Height(32).CornerRadius(16).Background(Col.Of("#075985")).Grid(column: 0),
            Grid().Width(10).Height(10).CornerRadius(5)
                .Background(avatarDot).BorderBrush(Col.Of("#FFFFFF")).BorderThickness(2, 2, 2, 2)
                .HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Bottom)
                .Margin(0, 0, -1, -1).Grid(column: 0)
        ).VAlign(VerticalAlignment.Center);

        // 用户名 + "我"徽章
        var nameHeader = HStack(5,
            TextBlock(row.UserName).FontSize(14).SemiBold().Foreground(Col.Tt("#1E293B")).MaxLines(1).TextTrimming(TextTrimming.CharacterEllipsis).VAlign(VerticalAlignment.Center),
            When(row.IsSelf,
                () => Border(
                    TextBlock(I18n.T("dnetList.me")).FontSize(10).SemiBold().Foreground(Col.Tt("#0369A1"))
                        ).Padding(5, 0, 5, 0).Background(Col.Of("#E0F2FE")).CornerRadius(3)
                        .VAlign(VerticalAlignment.Center))
        );

        // 在线状态（直接文字，无多余 badge）
        var statusLine = HStack(6,
            Grid().Width(5).Height(5).CornerRadius(2).Background(avatarDot).VAlign(VerticalAlignment.Center),
            TextBlock(I18n.T(row.IsOnline ? "dnetList.online" : "dnetList.offline")).FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center),
            TextBlock($"ID {row.UserId ?? "--"}").FontSize(11).Foreground(Col.Tt("#64748B")).VAlign(VerticalAlignment.Center)
        );

        // 角色小徽章
        string roleText = row.Role.Trim().ToLowerInvariant();
        // The role is trimmed and lower-cased before matching, so " Admin " gets the admin
        // colours; any unknown role falls to grey.
        var (roleBg, roleFg) = roleText switch
        {
            "admin" => (Col.Of("#DBEAFE"), Col.Tt("#1D4ED8")),
            "owner" => (Col.Of("#FEF3C7"), Col.Tt("#B45309")),
            _       => (Col.Of("#F1F5F9"), Col.Tt("#64748B")),
        };
        // The badge shows the normalised lower-case role text, not the raw value.
        var roleBadge = Border(
            TextBlock(roleText).FontSize(10).SemiBold().Foreground(roleFg)
        ).Padding(6, 2, 6, 2).Background(roleBg).CornerRadius(3).VAlign(VerticalAlignment.Center);

        // ⋯ 按钮
        var moreBtn = Button(
            VIcon.Svg("pi--ellipsis-v", 14, Col.Tt("#64748B")),
            () => { if (moreEnabled) setExpanded(expanded == row.UserName ? null : row.UserName); })
            .Width(26).Height(26).CornerRadius(6)
            .Resources(r => r
                .Set("ButtonBackground", "Transparent")
                .Set("ButtonBackgroundPointerOver", Col.Of("#F1F5F9"))
                .Set("ButtonBackgroundPressed", Col.Of("#E2E8F0"))
                .Set("ButtonForeground", Col.Tt("#64748B"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#334155"))
                .Set("ButtonForegroundPressed", Col.Tt("#334155"))
                .Set("ButtonBorderBrush", "Transparent")
                .Set("ButtonBorderBrushPointerOver", "Transparent")
                .Set("ButtonBorderBrushPressed", "Transparent"))
            .AutomationName($"member-more-{row.UserName}");

        // 内容行
        return Button(
            Grid(columns: [GridSize.Auto, 1f, GridSize.Auto, GridSize.Auto], rows: [GridSize.Auto],
                avatar.Grid(column: 0),
                VStack(2, nameHeader, statusLine)
                    .VAlign(VerticalAlignment.Center).Grid(column: 1),
                roleBadge.Margin(10, 0, 0, 0).Grid(column: 2),
                moreBtn.Grid(column: 3).Margin(4, 0, 0, 0).VAlign(VerticalAlignment.Center)
            ).Padding(14, 8, 12, 8)
        )
            .HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .HAlign(HorizontalAlignment.Stretch)
            .CornerRadius(0)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#F8FAFC"))
                .Set("ButtonBackgroundPressed", Col.Of("#F1F5F9"))
                .Set("ButtonBorderBrush", "Transparent")
                .Set("ButtonBorderBrushPointerOver", "Transparent")
                .Set("ButtonBorderBrushPressed", "Transparent")
                .Set("ButtonForeground", Col.Tt("#1E293B"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#1E293B"))
                .Set("ButtonForegroundPressed", Col.Tt("#1E293B")))
            .AutomationName($"member-row-{row.UserName}");
    }

    /// <summary>
    /// ResolveAdminAction chooses both the kind and the label from the viewer's role and the
    /// member's role. A null kind shows the label as plain text with no action. Otherwise a button
    /// calls doAction, and its label changes to a fixed in-progress text while busyUserId equals
    /// this row's UserId.
    /// </summary>
    private Element RenderActions(GroupUserRow row, string busyUserId, string error, Func<GroupUserRow, string, Task> doAction)
    {
        var (kind, label) = DnetUi.ResolveAdminAction(Props.CurrentRole, row.Role);
        double spacing = 8;
        // A "set" action uses blue shades and any other kind uses amber. The error text is placed
        // to the right of the button.
        return Border(HStack(spacing,
            kind == null
                ? TextBlock(label).FontSize(11).Foreground(Col.Tt("#94A3B8"))
                : Button(TextBlock(busyUserId == row.UserId ? "处理中..." : label).FontSize(12).SemiBold(), () => doAction(row, kind)).Height(24).Padding(10, 0, 10, 0).CornerRadius(4)
                    .Resources(r => r
                        .Set("ButtonBackground", kind == "set" ? Col.Of("#0369A1") : Col.Of("#D97706"))
                        .Set("ButtonBackgroundPointerOver", kind == "set" ? Col.Of("#075985") : Col.Of("#B45309"))
                        .Set("ButtonBackgroundPressed", kind == "set" ? Col.Of("#0C4A6E") : Col.Of("#92400E"))
                        .Set("ButtonForeground", Col.Tt("#FFFFFF"))
                        .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                        .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                        .Set("ButtonBorderBrush", "Transparent")
                        .Set("ButtonBorderBrushPointerOver", "Transparent")
                        .Set("ButtonBorderBrushPressed", "Transparent"))
                    .AutomationName($"member-action-{kind}-{row.UserName}"),
            When(error != null, () => TextBlock(error).FontSize(11).Foreground(Col.Tt("#EF4444"))).HAlign(HorizontalAlignment.Right)
        )).Padding(14, 0, 14, 8);
    }

    /// <summary>
    /// Null or empty values never match. Matching is ordinal and ignores case.
    /// </summary>
    private static bool Contains(string value, string keyword)
    {
        return !string.IsNullOrEmpty(value)
            && value.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

}
