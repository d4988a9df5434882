/*
 * Builds a themed single-line text field from a VInputOptions record, optionally with an icon
 * drawn over its left padding. Element wraps a TextBox, sizes it, adds an Enter-to-submit handler
 * when OnSubmit is given, and styles it through ApplyFormFieldTheme, which other form components
 * also call. Read-only mode and the automation name are applied after theming.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;
using static ZalraDex.Theming.ThemeTokens;

namespace ZalraDex.Components;

public sealed record VInputOptions(string Value, Action<string> OnChange, string Placeholder,
    string? LeadingGlyph = null, string? AutomationName = null,
    double Height = 32, double FontSize = 14,
    double LeadingPadding = 38, double TrailingPadding = 0,
    double GlyphMargin = 12, bool IsReadOnly = false, bool Invalid = false,
    Action? OnSubmit = null);

public static class VInput
{
    public static Element Element(VInputOptions o)
    {
        // Without a glyph, the leading padding is capped at 12, so the default 38 that leaves room
        // for the icon shrinks to 12.
        var leading = o.LeadingGlyph is null ? Math.Min(o.LeadingPadding, 12) : o.LeadingPadding;
        // Vertical padding centres one text line in the height: with Height 32 and FontSize 14,
        // Ceiling(19.6) is 20, and (32 - 20 - 2) / 2 gives 5 on top and bottom. Math.Max keeps it
        // at 0 when the font is too large for the height.
        Element field = ApplyFormFieldTheme(TextBox(o.Value, o.OnChange, o.Placeholder)
            .MinHeight(o.Height)
            .Padding(leading, Math.Max(0, (o.Height - Math.Ceiling(o.FontSize * 1.4) - 2) / 2),
                     o.TrailingPadding, Math.Max(0, (o.Height - Math.Ceiling(o.FontSize * 1.4) - 2) / 2))
            .FontSize(o.FontSize).CornerRadius(6)
            .ApplyIf(o.OnSubmit is not null, e => e.OnKeyDown((_, e) =>
            {
                // Only Enter submits, and it is marked handled first so the key press goes no
                // further.
                if (e.Key != Windows.System.VirtualKey.Enter) return;
                e.Handled = true;
                o.OnSubmit!();
            })),
            invalid: o.Invalid)
            .ApplyIf(o.IsReadOnly, e => ((TextBoxElement)e).IsReadOnly(true))
            .AutomationName(o.AutomationName ?? o.Placeholder);
        // With a glyph, the field and the icon share grid cell 0,0, so the icon sits inside the
        // field's widened left padding.
        if (o.LeadingGlyph is null) return field;
        return Grid(field.Grid(0, 0),
            VIcon.Glyph(o.LeadingGlyph, o.FontSize, Slate400).HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center).Margin(o.GlyphMargin, 0, 0, 0)
                .Grid(0, 0));
    }

    /// <summary>
    /// Sets text control theme resources on the element. The invalid flag changes only the border,
    /// hover and focus brushes to the danger colours, and the background and text colours stay the
    /// same for every state.
    /// </summary>
    internal static Element ApplyFormFieldTheme(Element box, bool invalid = false) => box.Resources(r =>
    {
        var border = invalid ? DangerBg : Slate300;
        var hover = invalid ? DangerHover : Slate400;
        var focus = invalid ? DangerBg : Brand;
        r.Set("TextControlBorderBrush", border);
        r.Set("TextControlBorderBrushPointerOver", hover);
        r.Set("TextControlBorderBrushFocused", focus);
        r.Set("TextControlBackground", Col.Of("#FFFFFF"));
        r.Set("TextControlBackgroundPointerOver", Col.Of("#FFFFFF"));
        r.Set("TextControlBackgroundFocused", Col.Of("#FFFFFF"));
        r.Set("TextControlForeground", Slate700);
        r.Set("TextControlForegroundFocused", Slate700);
        r.Set("TextControlPlaceholderForeground", Slate500);
        r.Set("TextControlPlaceholderForegroundFocused", Slate500);
    });
}
