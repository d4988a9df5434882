/*
 * Renders a modal dialog that sets the local node's IP either to the literal value "auto" or to a
 * custom private IPv4 address, stores it as the node's "ipAddress" attribute, and then restarts
 * the app. Render keeps the mode, typed IP, saving flag and error text as component state. The two
 * mode cards switch the mode, the IP input appears only in custom mode, and Save calls Apply.
 * Apply validates through IsValidIp and writes through the home service. On success it starts a
 * background relaunch that either exits the window or clears the restarting state.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.App;
using ZalraDex.Components;
using ZalraDex.Localization;
using ZalraDex.Services;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Pages.DnetList;

internal sealed class EditIpDialog : Component<EditIpProps>
{
    public override Element Render()
    {
        var (mode, setMode) = UseState("auto");
        var (ip, setIp) = UseState(string.Empty);
        var (saving, setSaving) = UseState(false);
        var (error, setError) = UseState<string?>(null);

        async Task Apply()
        {
            // The node ID arrives as text in props; an unparsable value or 0 counts as no local
            // node and stops before any save.
            if (!long.TryParse(Props.NodeIdText, out var me) || me == 0) { setError("未找到本机节点 ID"); return; }
            var value = mode == "auto" ? "auto" : ip.Trim();
            if (mode == "custom" && !IsValidIp(value))
            {
                setError(I18n.T("editIPDialog.ipFormatError"));
                return;
            }
            // The saving flag is passed to VDialog.Actions, and any old error is cleared before
            // the call.
            setSaving(true); setError(null);
            try
            {
                await App.Services.Home.SetNodeAttrAsync(me, "ipAddress", value);
                Props.OnApplied();
                App.Services.UIState.SetAppRestarting(true, I18n.T("editIPDialog.restartingMessage"));
                // Captured here on the UI thread, since inside Task.Run a pool thread has no
                // dispatcher queue and GetForCurrentThread would return null.
                var dispatcher = DispatcherQueue.GetForCurrentThread();
                _ = Task.Run(async () =>
                {
                    // The delays give the restarting message time to appear and let the new
                    // process start before this window exits; saving stays true on this path.
                    await Task.Delay(500);
                    if (AppRelauncher.Relaunch())
                    {
                        await Task.Delay(200);
                        dispatcher?.TryEnqueue(() => App.Services.Window.ExitApp());
                    }
                    else
                    {
                        // The setting is already saved by this point; only the restarting state is
                        // undone.
                        App.Services.UIState.ClearAppRestarting();
                    }
                });
            }
            catch (Exception ex) { setError(ex.Message); setSaving(false); }
        }

        Element ModeChoice(string key, string title, string desc)
        {
            var selected = mode == key;
            var border = Border(VStack(6,
                [
                    TextBlock(title).FontSize(13).SemiBold().Foreground(selected ? Col.Tt("#0369A1") : Col.Tt("#334155")),
                    TextBlock(desc).FontSize(11).Foreground(selected ? Col.Tt("#0284C7") : Col.Tt("#94A3B8")).TextWrapping(TextWrapping.Wrap),
                ]))
                .Padding(12, 10, 12, 10)
                .Background(selected ? Col.Of("#EFF6FF") : Col.Of("#F8FAFC"))
                .BorderBrush(selected ? Col.Of("#0EA5E9") : Col.Of("#E2E8F0"))
                .BorderThickness(selected ? 2 : 1)
                .CornerRadius(8)
                .AutomationName($"edit-ip-mode-{key}");
            // The selected card gets no press handler, and an unselected card switches the mode
            // only on a left-button press.
            return selected ? border : border.OnPointerPressed((_, e) =>
            {
                if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) setMode(key);
            });
        }

        var body = VStack(12,
            [
                TextBlock(I18n.T("editIPDialog.desc"))
                    .FontSize(13).Foreground(Col.Tt("#64748B")).TextWrapping(TextWrapping.Wrap),
                TextBlock(I18n.T("editIPDialog.ipMode")).FontSize(12).SemiBold().Foreground(Col.Tt("#475569")),
                Grid(
                    [GridSize.Star(1), GridSize.Star(1)],
                    [GridSize.Auto],
                    [
                        ModeChoice("auto", I18n.T("editIPDialog.autoMode"), I18n.T("editIPDialog.autoModeDesc")).Grid(0, 0),
                        ModeChoice("custom", I18n.T("editIPDialog.customMode"), I18n.T("editIPDialog.customModeDesc")).Grid(0, 1),
                    ]),
                When(mode == "custom", () => VStack(8,
                    [
                        VInput.Element(new VInputOptions(ip, setIp, I18n.T("editIPDialog.ipPlaceholder"), AutomationName: "edit-ip-input")),
                        TextBlock(I18n.T("editIPDialog.ipHint")).FontSize(11).Foreground(Col.Tt("#94A3B8")).TextWrapping(TextWrapping.Wrap),
                    ])),
                When(error is not null, () => TextBlock(error!)
                    .FontSize(12).Foreground(Col.Tt("#EF4444")).TextWrapping(TextWrapping.Wrap)),
            ])
            .Padding(20, 20, 20, 16);

        var footer = VStack(8,
            [
                HStack(6,
                    [
                        TextBlock("\uE7BA").FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets").FontSize(12).Foreground(Col.Tt("#D97706")),
                        TextBlock(I18n.T("editIPDialog.restartWarning")).FontSize(11).Foreground(Col.Tt("#B45309")).TextWrapping(TextWrapping.Wrap),
                    ]),
                VDialog.Actions(
                    Props.OnClose,
                    I18n.T("editIPDialog.cancel"),
                    () => _ = Apply(),
                    I18n.T("editIPDialog.save"),
                    saving,
                    true,
                    "edit-ip-cancel",
                    "edit-ip-save"),
            ])
            .HAlign(HorizontalAlignment.Stretch);

        return VDialog.Overlay(
            VDialog.Card(
                I18n.T("editIPDialog.dialogTitle"),
                body,
                footer,
                Props.OnClose,
                new VDialogOptions(448, true, "edit-ip-dialog"))
        , Props.OnClose, "edit-ip-mask");
    }

    internal static bool IsValidIp(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return false;
        // Accepts only dotted quads in the private ranges 10.x.x.x, 172.16–31.x.x and 192.168.x.x,
        // with one to three digits per part; the regex does not limit each part's value.
        if (!Regex.IsMatch(ip, @"^(10(\.\d{1,3}){3}|172\.(1[6-9]|2\d|3[01])(\.\d{1,3}){2}|192\.168(\.\d{1,3}){2})$"))
            return false;
        return ip.Split('.').All(s => int.TryParse(s, out var v) && v <= 255);
    }
}
