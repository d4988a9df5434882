/*
 * Builds the white, rounded, bordered cards settings pages use for one setting each: a label
 * beside a control, a label with help text beside a control, or a label stacked over wider
 * content, plus a helper that pushes a control to the right edge.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Theming;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.GridExtensions;

namespace ZalraDex.Pages.Settings;

internal static class SettingsUi
{
    /// <summary>
    /// Label and control split the width 2:3, so a 500-pixel row gives 200 to the label and 300 to
    /// the control before padding; MinHeight 40 keeps short rows even.
    /// </summary>
    public static Element Row(string label, Element control) =>
        Grid(new[] { GridSize.Star(2), GridSize.Star(3) }, Array.Empty<GridSize>(),
                VStack(0, TextBlock(label).FontSize(13).Bold().Foreground(Col.Tt("#0C4A6E"))).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                control.VAlign(VerticalAlignment.Center).Grid(0, 1, 1, 1))
            .HAlign(HorizontalAlignment.Stretch)
            .Padding(12, 9, 12, 9)
            .MinHeight(40)
            .Background(Col.Of("#FFFFFF"))
            .CornerRadius(8)
            .BorderBrush(Col.Of("#EEF2F7"))
            .BorderThickness(1);

    /// <summary>
    /// Same 2:3 split as Row with wrapping grey help under the label; with no MinHeight the card
    /// grows to fit the wrapped help.
    /// </summary>
    public static Element RowWithHelp(string label, string help, Element control) =>
        Grid(new[] { GridSize.Star(2), GridSize.Star(3) }, Array.Empty<GridSize>(),
                VStack(2,
                     TextBlock(label).FontSize(13).Bold().Foreground(Col.Tt("#0C4A6E")),
                     TextBlock(help).FontSize(12).Foreground(Col.Tt("#9CA3AF")).TextWrapping(TextWrapping.Wrap)).VAlign(VerticalAlignment.Center).Grid(0, 0, 1, 1),
                control.VAlign(VerticalAlignment.Center).Grid(0, 1, 1, 1))
            .HAlign(HorizontalAlignment.Stretch)
            .Padding(12, 9, 12, 9)
            .Background(Col.Of("#FFFFFF"))
            .CornerRadius(8)
            .BorderBrush(Col.Of("#EEF2F7"))
            .BorderThickness(1);

    /// <summary>
    /// The empty TextBlock fills the star column, so the control in the auto column lands at the
    /// right edge.
    /// </summary>
    public static Element RightAligned(Element control) =>
        // `control` sits in the same grid as the spacer, as a sibling.
        Grid(new[] { GridSize.Star(1), GridSize.Auto }, Array.Empty<GridSize>(),
                TextBlock(string.Empty).Grid(0, 0, 1, 1),
                control.VAlign(VerticalAlignment.Center).Grid(0, 1, 1, 1))
            .HAlign(HorizontalAlignment.Stretch);

    /// <summary>
    /// Label above full-width content, 10 apart, for controls too wide for the 2:3 split.
    /// </summary>
    public static Element RowStacked(string label, Element content) =>
        VStack(10,
                TextBlock(label).FontSize(13).Bold().Foreground(Col.Tt("#0C4A6E")),
                content)
            .HAlign(HorizontalAlignment.Stretch)
            .Padding(12, 9, 12, 12)
            .Background(Col.Of("#FFFFFF"))
            .CornerRadius(8)
            .BorderBrush(Col.Of("#EEF2F7"))
            .BorderThickness(1);
}
