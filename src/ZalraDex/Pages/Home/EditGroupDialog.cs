/*
 * Renders a modal for changing a group's description while showing its name read-only. The
 * description starts from Props.Data.Description, with null becoming empty. Saving parses
 * Props.Data.IdText as a long and sends a GroupDraft with the unchanged NameText and the trimmed
 * description to UpdateGroupAsync, then calls OnSaved. Failures, including a non-numeric id, are
 * shown as error text, and the saving flag is cleared so the user can retry.
 */
using Microsoft.UI.Reactor;
using ZalraDex.Models;

namespace ZalraDex.Pages.Home;

internal sealed record EditGroupDialogProps(GroupItem Data, System.Action OnClose, System.Action OnSaved);

internal sealed class EditGroupDialog : Microsoft.UI.Reactor.Core.Component<EditGroupDialogProps>
{
    public override Microsoft.UI.Reactor.Core.Element Render()
    {
        // Theme changes bump this discarded counter only to force a re-render; the cleanup
        // unsubscribes from the static event.
        var (_, setThemeTick) = UseState(0);
        UseEffect(() =>
        {
            void H() => setThemeTick(ZalraDex.Theming.ThemeService.Version);
            ZalraDex.Theming.ThemeService.Changed += H;
            return () => ZalraDex.Theming.ThemeService.Changed -= H;
        });
        var (desc, setDesc) = UseState(Props.Data.Description ?? string.Empty);
        var (saving, setSaving) = UseState(false);
        var (error, setError) = UseState<string?>(null);
        async System.Threading.Tasks.Task SaveAsync()
        {
            setSaving(true);
            setError(null);
            try
            {
                var id = Props.Data.IdText;
                // long.Parse throws on an id such as "12a" or an empty string; that
                // FormatException is caught below like any service error.
                _ = await ZalraDex.App.Services.Home.UpdateGroupAsync(long.Parse(id), new GroupDraft
                {
                    Id = long.Parse(id),
                    GroupName = Props.Data.NameText,
                    Description = desc.Trim()
                });
                Props.OnSaved();
            }
            catch (System.Exception e)
            {
                setError(e.Message);
                setSaving(false);
            }
        }
        var content = VStack(12,
            TextBlock(ZalraDex.Localization.I18n.T("homePage.dialogs.editGroupHint")).FontSize(12).Foreground(Theming.Col.Tt("#64748B")),
            HomeDialogShared.FieldLabel("组名称"),
            Border(TextBlock(Props.Data.NameText).FontSize(14).Foreground(Theming.Col.Tt("#475569")))
                .Padding(10, 8, 10, 8).Background(Theming.Col.Of("#F1F5F9")).CornerRadius(4).HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Stretch),
            HomeDialogShared.FieldLabel("组描述"),
            ZalraDex.Components.VInput.Element(new(desc, setDesc, "", Height: 38, LeadingPadding: 12, AutomationName: "edit-group-desc")),
            When(error is not null,
                () => TextBlock(error!).FontSize(12).Foreground(Theming.Col.Tt("#EF4444")).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap))
        ).Padding(20, 20, 20, 16);

        var actions = ZalraDex.Components.VDialog.Actions(
            Props.OnClose, "取消", () => _ = SaveAsync(), "保存",
            saving, true, "edit-group-cancel", "edit-group-save");

        return ZalraDex.Components.VDialog.Overlay(
            ZalraDex.Components.VDialog.Card("编辑组", content, actions, Props.OnClose,
                new ZalraDex.Components.VDialogOptions(Width: 400, AutomationName: "edit-group-dialog")),
            Props.OnClose,
            "edit-group-mask");
    }
}
