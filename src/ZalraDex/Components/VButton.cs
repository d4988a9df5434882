using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;

namespace ZalraDex.Components;

/// <summary>Theme-aware Button recipes in several variants (Default / Primary / Tonal / Secondary /
/// Danger / Ghost / Social). A trailing <see cref="VButtonOptions"/> arg carries the sizing and
/// colour knobs.</summary>
public static partial class VButton
{
    /// <summary>Compact brand-coloured variant.</summary>
    public static Element Default(string label, Action onClick, VButtonOptions? o = null) =>
        Build(label, null, onClick, VButtonKind.Default, o);

    public static Element Default(Element content, Action onClick, VButtonOptions? o = null) =>
        Build(null, content, onClick, VButtonKind.Default, o);

    public static Element Primary(string label, Action onClick, VButtonOptions? o = null) =>
        Build(label, null, onClick, VButtonKind.Primary, o);

    public static Element Primary(Element content, Action onClick, VButtonOptions? o = null) =>
        Build(null, content, onClick, VButtonKind.Primary, o);

    public static Element Tonal(string label, Action onClick, VButtonOptions? o = null) =>
        Build(label, null, onClick, VButtonKind.Tonal, o);

    public static Element Secondary(string label, Action onClick, VButtonOptions? o = null) =>
        Build(label, null, onClick, VButtonKind.Secondary, o);

    public static Element Secondary(Element content, Action onClick, VButtonOptions? o = null) =>
        Build(null, content, onClick, VButtonKind.Secondary, o);

    public static Element Danger(string label, Action onClick, VButtonOptions? o = null) =>
        Build(label, null, onClick, VButtonKind.Danger, o);

    /// <summary>Ghost (icon-only) variant; the glyph uses the options' font size, 14 by default.</summary>
    public static Element Ghost(string glyph, Action onClick, VButtonOptions? o = null) =>
        Build(null, VIcon.ButtonIcon(glyph, o?.FontSize ?? 14), onClick, VButtonKind.Ghost, o);

    /// <summary>External-auth (provider) button. The content element is placed into the button
    /// as supplied; sizing is applied through <paramref name="o"/>.</summary>
    public static Element Social(Element content, Action onClick, VButtonOptions o) =>
        Build(null, content, onClick, VButtonKind.Social, o);

    /// <summary>Maps the resting button's foreground color to the spinner color so the
    /// spinner reads against every variant.</summary>
    private static string SpinnerColor(VButtonKind kind) => kind switch
    {
        VButtonKind.Primary
     or VButtonKind.Tonal
     or VButtonKind.Danger => "#FFFFFF",
        VButtonKind.Secondary => ThemeTokens.Slate600,     // match button foreground
        _ => ThemeTokens.Brand,
    };

    /// <summary>
    /// Precedence is fixed: explicit content, then spinner, then SVG icon, then glyph, then plain
    /// label. The kind argument only picks the SVG icon colour; nothing else here varies by
    /// variant.
    /// </summary>
    private static Element ButtonWithContent(string label, Element? content,
                                             string? iconGlyph, Element? spinner,
                                             double fontSize, Action onClick,
                                             string? iconSvg = null,
                                             VButtonKind kind = VButtonKind.Default)
    {
        // Custom content path: if the caller passed an explicit Element, drop it straight in.
        if (content is not null)
            return Factories.Button(content, onClick);

        // Otherwise compose: optional leading icon + label.
        var icon = iconSvg is null ? null : VIcon.Svg(iconSvg, fontSize, IconSvgColor(kind));
        // In the busy state the glyph is never shown, and a given SVG icon takes the spinner's
        // place, so the spinner element goes unused.
        if (spinner is not null)
        {
            // Busy: an SVG icon, when given, leads the label; otherwise the spinner does.
            const double spinnerGap = 6;
            return Factories.Button(
                HStack(spinnerGap,
                    (icon ?? spinner).VAlign(VerticalAlignment.Center),
                    TextBlock(label ?? string.Empty).FontSize(fontSize).VAlign(VerticalAlignment.Center))
                    .VAlign(VerticalAlignment.Center),
                onClick);
        }
        // Reached only when not busy. An SVG icon outranks a glyph, so a glyph passed alongside it
        // is dropped.
        if (icon is not null)
            return Factories.Button(
                HStack(6, icon.VAlign(VerticalAlignment.Center),
                          TextBlock(label ?? string.Empty).FontSize(fontSize).VAlign(VerticalAlignment.Center))
                    .VAlign(VerticalAlignment.Center),
                onClick);

        // The glyph is sized with the label's font size, so icon and text scale together.
        if (iconGlyph is not null)
            return Factories.Button(
                HStack(6, VIcon.ButtonIcon(iconGlyph, fontSize).VAlign(VerticalAlignment.Center),
                          TextBlock(label ?? string.Empty).FontSize(fontSize).VAlign(VerticalAlignment.Center))
                    .VAlign(VerticalAlignment.Center),
                onClick);

        // A null label yields an empty button; every label path above uses the same empty-string
        // fallback.
        return Factories.Button(label ?? string.Empty, onClick);
    }

    /// <summary>Default icon colour per variant — dark slate on light surfaces, white on solid.</summary>
    private static string IconSvgColor(VButtonKind kind) =>
        kind is VButtonKind.Primary or VButtonKind.Tonal or VButtonKind.Danger
            ? "#FFFFFF"
            : "#475569";
}
