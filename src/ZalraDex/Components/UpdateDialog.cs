/*
 * Renders the modal update dialog from the update store. The card body shows the current-to-new
 * version line, the notes with heading markers stripped in a height-capped scroll area, a progress
 * bar while downloading, and the last error when idle. The footer pairs a Cancel button with one
 * primary action chosen by state: restart when an update is ready, confirm to start the download,
 * or a disabled loading button while downloading. Confirm awaits StartUpdateAsync and, in manual
 * mode, installs right away when it reports success.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using static ZalraDex.Theming.Col;
using static ZalraDex.Theming.TextPreset;

namespace ZalraDex.Components;

/// Global update dialog. The titlebar only keeps the trigger button; all
/// progress, notes, error text, cancel/start/restart actions are owned here.
sealed class UpdateDialog : Component
{
    static string ProgressSky700 => Tt("#0369A1");

    public override Element Render()
    {
        return Factories.Memo(ctx =>
        {
            ctx.UseTheme();
            var updates = App.Services.Updates;
            var s = ctx.UseStore(updates);
            // The setting is read from State rather than through UseStore, and the settings
            // version is not among this memo's keys, unlike in the titlebar button.
            var autoUpdate = App.Services.Settings.State.AutoUpdate;

            // --- card body
            Element Body()
            {
                var rows = new List<Element>();
                // The version line appears only when the store has a target version.
                if (s.Version.Length > 0)
                    rows.Add(Factories.TextBlock(updates.CurrentVersion + " → " + s.Version)
                        .FontSize(13).Foreground(Tt("#64748B")));
                var notes = StripNotes(s.Notes);
                // Notes are capped at 208 in height and scroll inside the ScrollView when longer.
                rows.Add(Factories.VStack(6,
                    Factories.TextBlock(I18n.T("updateDialog.notesTitle")).FontSize(12).SemiBold()
                        .Foreground(Tt("#64748B")),
                    Factories.Border(Factories.ScrollView(
                            Factories.TextBlock(notes is { Length: > 0 } noteText ? noteText : I18n.T("updateDialog.noNotes"))
                                .FontSize(13).Foreground(Tt("#334155")).TextWrapping(TextWrapping.Wrap)))
                        .Padding(12)
                        .Background(Of("#F8FAFC"))
                        .CornerRadius(6)
                        .BorderThickness(1)
                        .BorderBrush(Of("#E2E8F0"))
                        .MaxHeight(208)));

                if (s.IsUpdating)
                {
                    // Clamping to 1–99 keeps both star columns at a positive weight: 0 gives 1:99
                    // and 100 gives 99:1. The text label still shows the raw truncated percentage.
                    var p = Math.Clamp(s.DownloadProgress, 1, 99);
                    rows.Add(Factories.VStack(6,
                        Factories.Grid(
                                [GridSize.Star(p), GridSize.Star(100 - p)],
                                [GridSize.Star(1)],
                                Factories.Border(Factories.Empty())
                                    .Background(Solid(ProgressSky700)).CornerRadius(4)
                                    .Grid(row: 0, column: 0, rowSpan: 1, colSpan: 1),
                                Factories.Border(Factories.Empty()).Grid(row: 0, column: 1, rowSpan: 1, colSpan: 1))
                            .Height(8).CornerRadius(4).Background(Of("#E2E8F0")),
                        Factories.Grid([GridSize.Star(1), GridSize.Star(1)], [GridSize.Star(1)],
                            Factories.TextBlock(I18n.T("updateDialog.downloadingLabel")).FontSize(13).Foreground(Tt("#334155")),
                            Factories.TextBlock($"{(int)s.DownloadProgress}%").FontSize(13).Foreground(Tt("#334155"))
                                .HAlign(HorizontalAlignment.Right).Grid(row: 0, column: 1))));
                }

                // The error is hidden while downloading, so it never appears beside the progress
                // bar.
                if (s.Error.Length > 0 && !s.IsUpdating)
                    rows.Add(Factories.Border(Factories.TextBlock(s.Error).FontSize(13)
                            .Foreground(Tt("#EF4444")).TextWrapping(TextWrapping.Wrap))
                        .Padding(12)
                        .Background(Of("#FEF2F2"))
                        .CornerRadius(6)
                        .BorderThickness(1)
                        .BorderBrush(Of("#FEE2E2")));

                return Factories.VStack(10, rows.ToArray()).Padding(16);
            }

            async Task StartUpdate()
            {
                // Install is attempted only when the start call returns true and auto-update is
                // off. In auto mode the flow stops after this call.
                var started = await updates.StartUpdateAsync();
                if (started && !autoUpdate) updates.InstallReadyUpdate();
            }

            // --- footer
            Element Footer()
            {
                // Cancel is disabled during a download.
                var later = VButton.Secondary(I18n.T("updateDialog.cancel"), () => updates.CloseDialog(),
                    new VButtonOptions(AutomationName: "update-dialog-later", IsEnabled: !s.IsUpdating));
                // A ready update takes priority over the downloading check when picking the
                // primary action.
                var action = updates.IsReadyToRelaunch
                    ? VButton.Primary(I18n.T("updateDialog.restartUpdate"), () =>
                    {
                        // The update is installed first, then the dialog is closed.
                        updates.InstallReadyUpdate();
                        updates.CloseDialog();
                    }, new VButtonOptions(AutomationName: "update-dialog-restart"))
                    : (!s.IsUpdating
                        ? VButton.Primary(I18n.T("updateDialog.confirmUpdate"), () =>
                        {
                            // The task is not awaited, so the click handler returns immediately.
                            _ = StartUpdate();
                        }, new VButtonOptions(AutomationName: "update-dialog-confirm"))
                        : VButton.Primary(I18n.T("updateDialog.downloadingButton"), () => { }, new VButtonOptions(IsEnabled: false, Loading: true, AutomationName: "update-dialog-progress")));
                return Factories.HStack(8, later, action).HAlign(HorizontalAlignment.Right);
            }

            // While updating, the overlay receives null in place of its close callback; the card's
            // own close callback always calls CloseDialog.
            return VDialog.Overlay(
                VDialog.Card(string.Format(I18n.T("updateDialog.newVersionTitle"), s.Version), Body(), Footer(),
                    () => updates.CloseDialog(), new VDialogOptions(480, true, "update-dialog")),
                s.IsUpdating ? null : () => updates.CloseDialog(),
                automationName: "update-dialog-overlay");
        }, App.Services.Updates.Version, Theming.ThemeService.Version);
    }

    /// <summary>
    /// Same stripping as in the titlebar button: runs of '#' and trailing whitespace are removed,
    /// null becomes empty, and the result is trimmed.
    /// </summary>
    static string? StripNotes(string? notes) => Regex.Replace(notes ?? "", @"#+\s*", "").Trim();

    /// <summary>
    /// Parses six- or eight-digit hex, with a leading alpha pair in the eight-digit form, and wraps
    /// the color in a brush.
    /// </summary>
    static SolidColorBrush Solid(string hex)
    {
        hex = hex.TrimStart('#');
        byte a = hex.Length == 8 ? Convert.ToByte(hex[0..2], 16) : (byte)255;
        if (hex.Length == 8) hex = hex[2..];

        return new(new Windows.UI.Color()
        {
            A = a,
            R = Convert.ToByte(hex[0..2], 16),
            G = Convert.ToByte(hex[2..4], 16),
            B = Convert.ToByte(hex[4..6], 16),
        });
    }
}
