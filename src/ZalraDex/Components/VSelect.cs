/*
 * Builds a styled drop-down selector from a VSelectOptions record. Element passes the items, the
 * selected index and the change callback to the framework ComboBox factory. It then fixes the
 * height, minimum width, font size and corner radius, and applies a set of colour resource
 * overrides. No selection state is kept here: the caller supplies SelectedIndex on each render and
 * learns of changes through OnSelectionChanged.
 */
using ZalraDex.Reactive;
using ZalraDex.Theming;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
namespace ZalraDex.Components;

/// <summary>
/// Height and MinWidth fall back to 32 and 140 when omitted, and a null AutomationName becomes
/// "select" in Element.
/// </summary>
public sealed record VSelectOptions(
    string[] Items,
    int SelectedIndex,
    System.Action<int> OnSelectionChanged,
    double Height = 32,
    double MinWidth = 140,
    string? AutomationName = null);

public static class VSelect
{
    /// <summary>
    /// The resource keys override the control's theme brushes on this instance only; the three
    /// selected-item keys all use Sky100, so a selected row keeps the same highlight while hovered
    /// or pressed.
    /// </summary>
    public static Element Element(VSelectOptions o) =>
        Factories.ComboBox(o.Items, Optional<int>.Of(o.SelectedIndex), o.OnSelectionChanged)
            .Height(o.Height).MinWidth(o.MinWidth).FontSize(14).CornerRadius(6)
            .Resources(r => r
                .Set("ComboBoxBorderBrush", ThemeTokens.Slate300)
                .Set("ComboBoxBorderBrushPointerOver", ThemeTokens.Slate400)
                .Set("ComboBoxBorderBrushFocused", ThemeTokens.Brand)
                .Set("ComboBoxBackground", Col.Of("#FFFFFF"))
                .Set("ComboBoxBackgroundPointerOver", Col.Of("#FFFFFF"))
                .Set("ComboBoxBackgroundFocused", Col.Of("#FFFFFF"))
                .Set("ComboBoxForeground", ThemeTokens.Slate700)
                .Set("ComboBoxForegroundFocused", ThemeTokens.Slate700)
                .Set("ComboBoxDropDownBackground", Col.Of("#FFFFFF"))
                .Set("ComboBoxDropDownBorderBrush", ThemeTokens.Slate200)
                .Set("ComboBoxItemForeground", ThemeTokens.Slate700)
                .Set("ComboBoxItemBackgroundPointerOver", ThemeTokens.Slate100)
                .Set("ComboBoxItemBackgroundPressed", ThemeTokens.Slate200)
                .Set("ComboBoxItemBackgroundSelected", ThemeTokens.Sky100)
                .Set("ComboBoxItemBackgroundSelectedPointerOver", ThemeTokens.Sky100)
                .Set("ComboBoxItemBackgroundSelectedPressed", ThemeTokens.Sky100))
            .AutomationName(o.AutomationName ?? "select");
}
