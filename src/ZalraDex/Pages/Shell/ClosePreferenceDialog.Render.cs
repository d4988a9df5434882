/*
 * Draws a centred card over a full-size backdrop grid, in which the user picks one of two action
 * strings, "hide" or "minimize", and can tick a remember flag. The choice is reported through
 * Props.OnSelect, or the dialog is dismissed through Props.OnCancel. Render owns the two pieces of
 * state and hands their values and setters down to Body and Footer. The option cards and the
 * checkbox write state through those setters, and the confirm button reads the values captured in
 * the current render; the other helpers only build visuals from I18n.T strings.
 */
using Microsoft.UI.Reactor;
using static Microsoft.UI.Reactor.Factories;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using ZalraDex.Localization;
using ZalraDex.Reactive;
using ZalraDex.Theming;

namespace ZalraDex.Pages.Shell;

/// <summary>
/// Props supplies the OnSelect and OnCancel callbacks; the component declares no fields, so all of
/// its state lives in the hooks in Render.
/// </summary>
internal sealed class ClosePreferenceDialog : Component<ClosePreferenceProps>
{
    public override Element Render()
    {
        // The dialog opens with "hide" preselected and remember unticked, so confirming without
        // touching anything yields OnSelect("hide", false).
        var (action, setAction) = UseState("hide");
        var (remember, setRemember) = UseState(false);
        // action, remember and ThemeService.Version are passed to Memo after the builder as the
        // values it depends on, which ties the tree to selection, checkbox and theme changes; any
        // further value the builder reads would belong in that list as well.
        return Memo(ctx =>
        {
            ctx.UseTheme();
            var root = Border(
                VStack(
                    0,
                    Header(),
                    Body(action, setAction),
                    Footer(action, remember, setRemember)
                )
            )
            .Width(432)
            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            .Background(Col.Of("#FFFFFF"))
            .CornerRadius(8)
            .BorderBrush(Col.Of("#E2E8F0"))
            .BorderThickness(1);
            // The outer grid has one star row and one star column, so it stretches to fill the
            // space it is given, and the 432-wide card, centred both ways, sits over its tinted
            // background; the automation name identifies the mask.
            return Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) }, root)
                .Background(Col.Of("#73020617"))
                .AutomationName("close-preference-mask");
        }, action, remember, ThemeService.Version);
    }

    private Element Header()
    {
        // Both children are placed in cell 0,0 of a grid with no defined rows or columns, so they
        // overlap. The icon and titles sit on the left, and the close button is pushed to the
        // right edge by its own alignment rather than by a separate column.
        return Grid(
            Array.Empty<GridSize>(),
            Array.Empty<GridSize>(),
            HStack(
                10,
                Border(
                    TextBlock("\uE949")
                        .FontSize(13)
                        .Foreground(Col.Tt("#FFFFFF"))
                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                )
                    .Width(30)
                    .Height(30)
                    .CornerRadius(6)
                    .Background(Col.Of("#1FFFFFFF"))
                    .BorderBrush(Col.Of("#33FFFFFF"))
                    .BorderThickness(1),
                VStack(
                    2,
                    TextBlock(I18n.T("closeDialog.title"))
                        .FontSize(17)
                        .FontWeight(FontWeights.Bold)
                        .Foreground(Col.Tt("#FFFFFF")),
                    TextBlock(I18n.T("closeDialog.subtitle"))
                        .FontSize(12)
                        .Foreground(Col.Tt("#E0F2FE"))
                )
            )
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center).Grid(0, 0),
            CloseHeaderButton()
                .Grid(0, 0)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Right)
        )
        .Padding(16, 10, 4, 10)
        .Background(Col.Of("#075985"));
    }

    private Element CloseHeaderButton()
    {
        // This button calls Props.OnCancel, like the footer cancel button, so dismissing from
        // either place discards the current selection and remember flag. The resource overrides
        // replace the default button brushes for the rest, hover and pressed states.
        return Button(
            Icon(FontIcon("\uE8BB", fontSize: 14)),
            () => Props.OnCancel()
        )
        .Padding(8)
        .CornerRadius(6)
        .ToolTip(I18n.T("titlebar.close"))
        .AutomationName("close-preference-close")
        .Resources(r => r
            .Set("ButtonBackground", Col.Of("#00FFFFFF"))
            .Set("ButtonBackgroundPointerOver", Col.Of("#1AFFFFFF"))
            .Set("ButtonBackgroundPressed", Col.Of("#26FFFFFF"))
            .Set("ButtonBorderBrush", Col.Of("#00FFFFFF"))
            .Set("ButtonBorderBrushPointerOver", Col.Of("#00FFFFFF"))
            .Set("ButtonBorderBrushPressed", Col.Of("#00FFFFFF"))
            .Set("ButtonForeground", Col.Tt("#E0F2FE"))
            .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFFFF"))
            .Set("ButtonForegroundPressed", Col.Tt("#FFFFFFFF"))
        );
    }

    private Element Body(string action, Action<string> setAction)
    {
        // Each card's selected flag is a plain string comparison with action. Since action is only
        // ever set to "hide" or "minimize", exactly one card is highlighted at a time.
        return VStack(
            8,
            HintCard(),
            OptionCard("hide", "\uE7B3", I18n.T("closeDialog.hideTitle"), I18n.T("closeDialog.hideDesc"), action == "hide", () => setAction("hide")),
            OptionCard("minimize", "\uE738", I18n.T("closeDialog.minimizeTitle"), I18n.T("closeDialog.minimizeDesc"), action == "minimize", () => setAction("minimize"))
        ).Padding(12, 12, 12, 8);
    }

    /// <summary>
    /// A fixed explanatory card above the options; it reads no state and handles no input.
    /// </summary>
    private Element HintCard()
    {
        return HStack(
                10,
                Border(
                    TextBlock("\uE946")
                        .FontSize(13)
                        .Foreground(Col.Tt("#0369A1"))
                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                        .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                )
                .Width(26).Height(26)
                .Background(Col.Of("#E0F2FE"))
                .CornerRadius(13),
                VStack(
                    2,
                    TextBlock(I18n.T("closeDialog.hintTitle"))
                        .FontSize(13)
                        .FontWeight(FontWeights.Bold)
                        .Foreground(Col.Tt("#0F172A")),
                    TextBlock(I18n.T("closeDialog.hintBody"))
                        .FontSize(12)
                        .Foreground(Col.Tt("#64748B"))
                        .TextWrapping(TextWrapping.Wrap)
                )
            )
            .Padding(10, 8, 10, 8)
        .Background(Col.Of("#F0F9FF"))
        .CornerRadius(8)
        .BorderBrush(Col.Of("#E0F2FE"))
        .BorderThickness(1);
    }

    /// <summary>
    /// value only feeds the automation name, so "minimize" gives "close-preference-minimize".
    /// selected switches the background, the border colour and the radio dot, and pick is the
    /// setter closure passed in from Body.
    /// </summary>
    private Element OptionCard(string value, string glyph, string title, string desc, bool selected, Action pick)
    {
        return Border(
                HStack(
                    10,
                    Radio(selected),
                    Border(
                        TextBlock(glyph)
                            .FontSize(13)
                            .Foreground(Col.Tt("#0369A1"))
                            .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                            .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center)
                    )
                    .Width(26).Height(26)
                    .Background(Col.Of("#E0F2FE"))
                    .CornerRadius(8),
                    VStack(
                        2,
                        TextBlock(title)
                            .FontSize(13)
                            .FontWeight(FontWeights.Bold)
                            .Foreground(Col.Tt("#0F172A")),
                        TextBlock(desc)
                            .FontSize(12)
                            .Foreground(Col.Tt("#64748B"))
                    )
                )
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
            )
            .Padding(10, 8, 10, 8)
        .MinHeight(50)
        .Background(Col.Of(selected ? "#F0F9FF" : "#FFFFFF"))
        .CornerRadius(8)
        .BorderBrush(Col.Of(selected ? "#38BDF8" : "#E2E8F0"))
        .BorderThickness(1)
        .AutomationName("close-preference-" + value)
        .OnPointerPressed((_, e) =>
        {
            // Only a left-button press selects the card, and right or middle presses are ignored.
            // The handler sits on the outer border, so a press anywhere on the card picks it.
            if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) pick();
        });
    }

    /// <summary>
    /// A 14 by 14 border with corner radius 7 forms a ring. When selected is true, When adds a
    /// centred 6 by 6 inner border with radius 3 as the dot, whose empty TextBlock only gives that
    /// border a child.
    /// </summary>
    private static Element Radio(bool selected)
    {
        return Border(
            When(selected, () => Border(TextBlock(string.Empty))
                .Width(6).Height(6)
                .Background(Col.Of("#0369A1"))
                .CornerRadius(3)
                .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center))
        )
        .Width(14).Height(14)
        .CornerRadius(7)
        .BorderBrush(Col.Of(selected ? "#0369A1" : "#CBD5E1"))
        .BorderThickness(2);
    }

    private Element Footer(string action, bool remember, Action<bool> setRemember)
    {
        // The first track sizes to the remember box, and the second takes the remaining width,
        // where the button pair is right-aligned. Only the top border is drawn, which separates
        // the footer from the body.
        return Grid(
            new[] { GridSize.Auto, GridSize.Star(1) },
            Array.Empty<GridSize>(),
            RememberBox(remember, setRemember).Grid(0, 0),
            HStack(
                8,
                CancelButton(),
                ConfirmButton(action, remember)
            ).HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Right).Grid(0, 1)
        )
        .Padding(12, 8, 12, 8)
        .Background(Col.Of("#F8FAFC"))
        .BorderBrush(Col.Of("#E2E8F0"))
        .BorderThickness(0, 1, 0, 0);
    }

    /// <summary>
    /// A hand-built checkbox: the 16 by 16 square is filled and shows the glyph only while remember
    /// is true.
    /// </summary>
    private Element RememberBox(bool remember, Action<bool> setRemember)
    {
        return Border(
            HStack(
                8,
                Border(
                    When(remember, () => TextBlock("\uE73E")
                        .FontSize(11)
                        .Foreground(Col.Of("#FFFFFF"))
                        .FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")
                        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
                        .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Center))
                )
                .Width(16).Height(16)
                .CornerRadius(3)
                .Background(remember ? Col.Of("#0369A1") : Col.Of("#FFFFFF"))
                .BorderBrush(remember ? Col.Of("#0369A1") : Col.Of("#94A3B8"))
                .BorderThickness(1),
                TextBlock(I18n.T("closeDialog.remember"))
                    .FontSize(12)
                    .FontWeight(FontWeights.SemiBold)
                    .Foreground(Col.Tt("#475569"))
            )
            .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
        )
        .VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)
        .AutomationName("close-preference-remember")
        .OnPointerPressed((_, e) =>
        {
            // Toggles from the remember value captured in this render, so each left press flips
            // the flag once. The handler is on the outer border, so the label is part of the hit
            // target too.
            if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) setRemember(!remember);
        });
    }

    private Element CancelButton()
    {
        // Cancel passes nothing about the choice; the parent receives only the OnCancel call.
        return Button(I18n.T("closeDialog.cancel"), () => Props.OnCancel())
            .Height(32)
            .Width(72)
            .CornerRadius(6)
            .FontSize(13)
            .FontWeight(FontWeights.Bold)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#FFFFFF"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#FFFFFF"))
                .Set("ButtonBackgroundPressed", Col.Of("#FFFFFF"))
                .Set("ButtonBorderBrush", Col.Of("#CBD5E1"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#94A3B8"))
                .Set("ButtonBorderBrushPressed", Col.Of("#94A3B8"))
                .Set("ButtonForeground", Col.Tt("#475569"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#0F172A"))
                .Set("ButtonForegroundPressed", Col.Tt("#0F172A"))
            );
    }

    private Element ConfirmButton(string action, bool remember)
    {
        // action and remember are the values captured when this render ran. Because both are Memo
        // dependencies, the button is rebuilt after each change, so confirm sends the latest pair.
        // For example, picking the second card and ticking the box sends ("minimize", true).
        return Button(I18n.T("closeDialog.confirm"), () => Props.OnSelect(action, remember))
            .Height(32)
            .Width(72)
            .CornerRadius(6)
            .FontSize(13)
            .FontWeight(FontWeights.Bold)
            .Resources(r => r
                .Set("ButtonBackground", Col.Of("#0369A1"))
                .Set("ButtonBackgroundPointerOver", Col.Of("#075985"))
                .Set("ButtonBackgroundPressed", Col.Of("#0C4A6E"))
                .Set("ButtonForeground", Col.Tt("#FFFFFF"))
                .Set("ButtonForegroundPointerOver", Col.Tt("#FFFFFF"))
                .Set("ButtonForegroundPressed", Col.Tt("#FFFFFF"))
                .Set("ButtonBorderBrush", Col.Of("#0369A1"))
                .Set("ButtonBorderBrushPointerOver", Col.Of("#075985"))
                .Set("ButtonBorderBrushPressed", Col.Of("#0C4A6E"))
            );
    }
}
