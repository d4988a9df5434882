/*
 * Renders a modal for creating a group, with name and description inputs, a blank-name hint and an
 * error line above cancel and save actions. Both fields live in local state. Saving trims them,
 * sends a GroupDraft to App.Services.Home.CreateGroupAsync and then calls OnSaved. Any thrown
 * exception becomes the error text and clears the saving flag, and the mask or cancel button calls
 * OnClose directly.
 */
using Microsoft.UI.Reactor;

namespace ZalraDex.Pages.Home;

internal sealed record AddGroupDialogProps(System.Action OnClose, System.Action OnSaved);

internal sealed class AddGroupDialog : Microsoft.UI.Reactor.Core.Component<AddGroupDialogProps>
{
    public override Microsoft.UI.Reactor.Core.Element Render()
    {
        // The tick value is discarded; setting it from the theme-change handler only forces a new
        // Render, and the returned cleanup detaches the handler from the static event.
        var (_, setThemeTick) = UseState(0);
        UseEffect(() =>
        {
            void H() => setThemeTick(ZalraDex.Theming.ThemeService.Version);
            ZalraDex.Theming.ThemeService.Changed += H;
            return () => ZalraDex.Theming.ThemeService.Changed -= H;
        });
        var (name, setName) = UseState(string.Empty);
        var (desc, setDesc) = UseState(string.Empty);
        var (saving, setSaving) = UseState(false);
        var (error, setError) = UseState<string?>(null);
        async System.Threading.Tasks.Task SaveAsync()
        {
            // This guard repeats the flag passed to the actions, so a blank or whitespace-only
            // name never reaches the service even if save is triggered.
            if (string.IsNullOrWhiteSpace(name)) return;
            setSaving(true);
            setError(null);
            try
            {
                _ = await ZalraDex.App.Services.Home.CreateGroupAsync(new ZalraDex.Models.GroupDraft
                {
                    GroupName = name.Trim(),
                    Description = desc.Trim(),
                    FeatureobjTypeId = string.Empty
                });
                // This call sits inside the try, so an exception thrown by OnSaved is also shown
                // as the error; saving is only reset on failure.
                Props.OnSaved();
            }
            catch (System.Exception e)
            {
                setError(e.Message);
                setSaving(false);
            }
        }
        var content = VStack(12,
            TextBlock("请输入组的名称和描述。").FontSize(14).Foreground(Theming.Col.Tt("#64748B")),
            HomeDialogShared.FieldLabel("名称"),
            ZalraDex.Components.VInput.Element(new(name, setName, "", Height: 38, LeadingPadding: 12, AutomationName: "add-group-name")),
            When(string.IsNullOrWhiteSpace(name), () => TextBlock("请输入VLAN名称").FontSize(12).Foreground(Theming.Col.Tt("#EF4444"))),
            HomeDialogShared.FieldLabel("描述"),
            ZalraDex.Components.VInput.Element(new(desc, setDesc, "", Height: 38, LeadingPadding: 12, AutomationName: "add-group-desc")),
            When(error is not null,
                () => TextBlock(error!).FontSize(12).Foreground(Theming.Col.Tt("#EF4444")).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap))
        ).Padding(20, 20, 20, 16);

        var actions = ZalraDex.Components.VDialog.Actions(
            Props.OnClose, "取消", () => _ = SaveAsync(), "保存",
            saving, !string.IsNullOrWhiteSpace(name), "add-group-cancel", "add-group-save");

        return ZalraDex.Components.VDialog.Overlay(
            ZalraDex.Components.VDialog.Card("添加组", content, actions, Props.OnClose,
                new ZalraDex.Components.VDialogOptions(Width: 384, AutomationName: "add-group-dialog")),
            Props.OnClose,
            "add-group-mask");
    }
}
