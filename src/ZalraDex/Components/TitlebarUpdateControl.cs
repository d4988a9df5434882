/*
 * Shows a small round titlebar button for the app's update state, and renders nothing when no
 * update should be offered. It reads the update store and the auto-update setting, then builds a
 * tooltip and an icon for one of three states: ready to relaunch, downloading, or update
 * available. While downloading, a pie-shaped fill drawn behind a download icon shows the
 * percentage. A click either installs the ready update or opens the update dialog.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ZalraDex.Localization;
using ZalraDex.Models;
using ZalraDex.Reactive;
using ZalraDex.Stores;
using ZalraDex.Theming;
using static ZalraDex.Theming.Col;
using static ZalraDex.Theming.TextPreset;

namespace ZalraDex.Components;

/// Titlebar update trigger. Memoized over the update, settings and theme versions.
sealed class TitlebarUpdateControl : Component
{
    static string Sky800 => Tt("#075985");
    static string ProgressSky700 => Tt("#0369A1");

    public override Element Render()
    {
        return Factories.Memo(ctx =>
        {
            ctx.UseTheme();
            var updates = App.Services.Updates;
            var s = ctx.UseStore(updates);
            var autoUpdate = ctx.UseStore(App.Services.Settings).AutoUpdate;
            // With auto-update on, the button appears only once an update is ready to relaunch;
            // otherwise the store's ShowUpdateButton flag decides.
            var showButton = autoUpdate ? updates.IsReadyToRelaunch : updates.ShowUpdateButton;
            if (!showButton) return Factories.Empty();

            string tooltip;
            Element content;
            if (updates.IsReadyToRelaunch)
            {
                // An empty ReadyVersion falls back to the advertised Version.
                var readyVer = s.ReadyVersion.Length > 0 ? s.ReadyVersion : s.Version;
                tooltip = string.Format(I18n.T(autoUpdate ? "updateDialog.readyTooltipAuto" : "updateDialog.readyTooltip"), readyVer);
            }
            else if (s.IsUpdating)
            {
                // The cast truncates, so 42.9 is shown as 42.
                tooltip = string.Format(I18n.T("updateDialog.downloading"), (int)s.DownloadProgress);
            }
            else
            {
                tooltip = autoUpdate && s.Available
                    ? string.Format(I18n.T("updateDialog.autoPreparing"), s.Version)
                    : $"{string.Format(I18n.T("updateDialog.newVersionTitle"), s.Version)}\n\n{(StripNotes(s.Notes) is { Length: > 0 } noteText ? noteText : I18n.T("updateDialog.noNotes"))}";
            }

            if (s.IsUpdating)
            {
                // Clamping keeps the arc within one turn.
                var pct = Math.Clamp(s.DownloadProgress, 0, 100);
                var ring = new List<Element>();
                // An arc whose end point equals its start draws nothing in path syntax, so 99.5%
                // and above draws a full ellipse instead. At 0.5% or below no fill is drawn, only
                // the icon.
                if (pct >= 99.5)
                {
                    ring.Add(EllipseElement.Ellipse(Solid(ProgressSky700))
                        .Width(18).Height(18));
                }
                else if (pct > 0.5)
                {
                    // Converts percent to radians: 25% becomes 90°, which is π/2.
                    var angle = pct * 3.6 * Math.PI / 180.0;
                    // The end point lies on a radius-9 circle centred at (9,9), measured clockwise
                    // from the top: at 25% it is (18,9). Invariant culture keeps '.' as the
                    // decimal separator in the path text.
                    var x = (9 + 9 * Math.Sin(angle)).ToString("0.##", CultureInfo.InvariantCulture);
                    var y = (9 - 9 * Math.Cos(angle)).ToString("0.##", CultureInfo.InvariantCulture);
                    // The path moves to the centre, draws a line to the top, arcs clockwise to the
                    // end point and closes. The large-arc flag is 1 above 50%, so 75% sweeps the
                    // long way round to (0,9).
                    ring.Add(new PathElement
                    {
                        PathDataString = $"M 9 9 L 9 0 A 9 9 0 {(pct > 50 ? 1 : 0)} 1 {x} {y} Z",
                        Fill = Solid(ProgressSky700),
                    }.Width(18).Height(18));
                }
                // The icon is added last, so it draws over the fill in the same single grid cell.
                ring.Add(VIcon.Svg("line-md--downloading-loop", 13, Sky800));
                content = Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)], ring.ToArray());
            }
            else
            {
                content = updates.IsReadyToRelaunch
                    ? VIcon.Svg("mdi--restart", 11, Sky800)
                    : VIcon.Svg("mdi--download", 11, Sky800);
            }

            return Factories.Button(content, () =>
                {
                    // During a download a click only opens the dialog in manual mode; in auto mode
                    // it does nothing.
                    if (s.IsUpdating)
                    {
                        if (!autoUpdate) updates.OpenDialog();
                        return;
                    }
                    if (updates.IsReadyToRelaunch)
                        updates.InstallReadyUpdate();
                    else
                        updates.OpenDialog();
                })
                .Width(18).Height(18)
                .Padding(0)
                .CornerRadius(9)
                .VAlign(VerticalAlignment.Center)
                .AutomationName("titlebar-update")
                .ToolTip(tooltip)
                .Resources(r =>
                {
                    // Overrides the button's resources for the normal, hover and pressed states,
                    // so the look does not change between them.
                    r.Set("ButtonBackground", Of("#E0F2FE"))
                     .Set("ButtonBackgroundPointerOver", Of("#BAE6FD"))
                     .Set("ButtonBackgroundPressed", Of("#BAE6FD"))
                     .Set("ButtonBorderBrush", Of("#990369A1"))
                     .Set("ButtonBorderBrushPointerOver", Of("#990369A1"))
                     .Set("ButtonBorderBrushPressed", Of("#990369A1"))
                     .Set("ButtonForeground", Sky800)
                     .Set("ButtonForegroundPointerOver", Sky800)
                     .Set("ButtonForegroundPressed", Sky800);
                });
        }, App.Services.Updates.Version, App.Services.Settings.Version, Theming.ThemeService.Version);
    }

    /// <summary>
    /// Removes every run of '#' and the whitespace after it, anywhere in the text, then trims. For
    /// example, "## Fixes\n- a" becomes "Fixes\n- a". A null input yields an empty string, never
    /// null.
    /// </summary>
    static string? StripNotes(string? notes) => Regex.Replace(notes ?? "", @"#+\s*", "").Trim();

    static Windows.UI.Color FromHex(string hex)
    {
        hex = hex.TrimStart('#');
        // With eight hex digits the first pair is alpha; otherwise alpha is 255. Only the six- and
        // eight-digit forms are parsed.
        byte a = hex.Length == 8 ? Convert.ToByte(hex[0..2], 16) : (byte)255;
        if (hex.Length == 8)
            hex = hex[2..];

        return new()
        {
            A = a,
            R = Convert.ToByte(hex[0..2], 16),
            G = Convert.ToByte(hex[2..4], 16),
            B = Convert.ToByte(hex[4..6], 16),
        };
    }

    static SolidColorBrush Solid(string hex) => new(FromHex(hex));
}
