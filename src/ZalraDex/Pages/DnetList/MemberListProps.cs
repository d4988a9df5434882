/*
 * Declares the props of the member list dialog and its row record, and the dialog that changes one
 * member's role. The dialog keeps the chosen role, a saving flag and an error message in hook
 * state. Saving calls the admin or the plain-user endpoint and then OnSaved; a failure shows the
 * message and clears the saving flag. Role options respond to input only while they are not
 * already selected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using static ZalraDex.App.Services;
using ZalraDex.Services.Api;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.DnetList;

/// <summary>「成员列表」对话框的属性。</summary>
internal sealed record MemberListProps(
    long GroupId,
    ZalraDex.Models.GroupItem Group,
    string CurrentUserName,
    string CurrentRole,
    bool IsAdmin,
    Action OnClose,
    Action OnChanged);

/// <summary>成员列表对话框的可渲染行数据。</summary>
internal sealed record GroupUserRow(
    string UserName,
    string Role,
    bool IsOnline,
    string UserId,
    bool IsAdminRole,
    bool IsSelf);

/// <summary>修改成员角色对话框(管理员 / 普通成员)。</summary>
internal sealed class EditUserRoleDialog : Component<EditUserRoleProps>
{
    public override Element Render()
    {
        // The initial selection comes from the member's role through Normalize, so unknown roles
        // start as "user".
        var (selected, setSelected) = UseState(Normalize(Props.User.Role));
        var (saving, setSaving) = UseState(false);
        var (error, setError) = UseState<string?>(null);

        // On success, saving stays true and only OnSaved is called; only the failure path clears
        // the flag.
        async Task SaveAsync()
        {
            setSaving(true);
            setError(null);
            try
            {
                // A missing user id throws here and is caught below, so it appears as the error
                // text.
                var userId = Props.User.UserIdText
                    ?? throw new InvalidOperationException("缺少用户 ID");
                // "admin" selects SetAdminAsync; any other value selects SetUserAsync. No
                // cancellation token is passed through.
                Func<long, string, CancellationToken, Task> action = selected == "admin" ? HomeNetworkService.SetAdminAsync : HomeNetworkService.SetUserAsync;
                await action(Props.GroupId, userId, CancellationToken.None);
                Props.OnSaved();
            }
            catch (Exception ex)
            {
                setError(ex.Message);
                setSaving(false);
            }
        }

        Element card = VStack(12,
            // 字段说明
            TextBlock(I18n.T("editUserRole.desc")).FontSize(13).Foreground(Col.Tt("#64748B")).TextWrapping(TextWrapping.Wrap),
            TextBlock(I18n.T("editUserRole.fieldLabel")).FontSize(12).SemiBold().Foreground(Col.Tt("#475569")),
            Grid(
                new[] { GridSize.Star(1), GridSize.Star(1) },
                new[] { GridSize.Auto },
                RoleOption("admin").Grid(0, 0),
                RoleOption("user").Grid(0, 1)),
            When(error != null, () => TextBlock(error).FontSize(12).Foreground(Col.Tt("#EF4444")).TextWrapping(TextWrapping.Wrap))
        ).Padding(20, 20, 20, 16);

        // Cancel calls OnClose. Save starts SaveAsync without awaiting it, and the saving flag is
        // passed to the footer.
        Element footer = VDialog.Actions(Props.OnClose,
            I18n.T("editUserRole.cancel"),
            () => _ = SaveAsync(),
            I18n.T("editUserRole.save"), saving, true,
            "edit-user-role-cancel",
            "edit-user-role-save");

        return VDialog.Overlay(
            VDialog.Card(
                I18n.T("editUserRole.dialogTitle"),
                card, footer, Props.OnClose,
                new VDialogOptions(400, true, "edit-user-role-dialog")),
            Props.OnClose,
            "edit-user-role-mask");

        Element RoleOption(string key)
        {
            var selectedOption = selected == key;
            var (glyph, accent) = key == "admin"
                ? ("\uEA18", Col.Tt("#3B82F6"))
                : ("\uE77B", Col.Tt("#6B7280"));

            var border = Border(HStack(8,
                VIcon.Glyph(glyph, 16, accent).VAlign(VerticalAlignment.Center),
                VStack(4,
                    TextBlock(DnetUi.RoleName(key)).FontSize(13).SemiBold()
                        .Foreground(selectedOption ? Col.Tt("#0369A1") : Col.Tt("#334155")),
                    TextBlock(key == "admin" ? "Set as administrator" : "Regular member")
                        .FontSize(11).Foreground(selectedOption ? Col.Tt("#0284C7") : Col.Tt("#94A3B8")).TextWrapping(TextWrapping.Wrap)
                    ).VAlign(VerticalAlignment.Center)
                ))
                .HAlign(HorizontalAlignment.Stretch)
                .Padding(12, 10, 12, 10)
                .Background(selectedOption ? Col.Of("#EFF6FF") : Col.Of("#F8FAFC"))
                .BorderBrush(selectedOption ? Col.Of("#0EA5E9") : Col.Of("#E2E8F0"))
                .BorderThickness(selectedOption ? 2 : 1)
                .CornerRadius(8)
                .AutomationName("edit-user-role-" + key);

            // The selected option gets no handler; only a left-button press on an unselected
            // option changes the choice.
            if (!selectedOption)
            {
                return border.OnPointerPressed((_, e) =>
                {
                    if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                        setSelected(key);
                });
            }
            return border;
        }

        // Null becomes "user"; other values are trimmed and lower-cased. For example, " Admin "
        // gives "admin", and "owner" gives "user".
        static string Normalize(string role)
        {
            var r = (role ?? "user").Trim().ToLowerInvariant();
            return r is "admin" or "user" ? r : "user";
        }
    }
}
