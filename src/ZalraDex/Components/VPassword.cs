/*
 * Renders a password field with a show/hide toggle kept in local component state. Both the masked
 * PasswordBox and the plain TextBox are bound to the same Value and OnChange, so the text stays
 * the same when the view is switched. A fixed leading icon and a trailing ghost button sit over
 * the field in one grid cell. The shared VInput theme is applied with invalid set to false.
 */
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;
using static ZalraDex.Theming.ThemeTokens;
namespace ZalraDex.Components;
public sealed record VPasswordProps(string Value, Action<string> OnChange, string Placeholder,
    string? AutomationName = null,
    double Height = 32, double FontSize = 14,
    double LeadingPadding = 38, double TrailingPadding = 40,
    Action? OnSubmit = null);

public sealed class VPassword : Component<VPasswordProps>
{
    public override Element Render()
    {
        // The state starts false, so the password is masked on first render.
        var (show, setShow) = UseState(false);
        // The PasswordBox's built-in reveal is set to Hidden, so the ghost button is the only way
        // to show the text.
        Element inner = show
            ? ApplySubmit(TextBox(Props.Value, Props.OnChange, Props.Placeholder))
            : ApplySubmit(PasswordBox(Props.Value, Props.OnChange, Props.Placeholder)
                .PasswordRevealMode(Microsoft.UI.Xaml.Controls.PasswordRevealMode.Hidden));
        // The padding uses the same maths as VInput. The default trailing padding of 40 leaves
        // room for the 32-wide button plus its 6 margin.
        Element field = VInput.ApplyFormFieldTheme(Grid(
            inner
                .MinHeight(Props.Height)
                .Padding(Props.LeadingPadding, Math.Max(0, (Props.Height - Math.Ceiling(Props.FontSize * 1.4) - 2) / 2),
                         Props.TrailingPadding, Math.Max(0, (Props.Height - Math.Ceiling(Props.FontSize * 1.4) - 2) / 2))
                .FontSize(Props.FontSize).CornerRadius(6).Grid(0, 0),
            VIcon.Glyph("\uE72E", Props.FontSize, Slate400).HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center).Margin(12, 0, 0, 0).Grid(0, 0),
            VButton.Ghost(show ? "\uE890" : "\uE7B3", () => setShow(!show),
                    new VButtonOptions(Height: 32, Width: 32, FontSize: 32, CornerRadius: 4, Foreground: Slate500,
                        AutomationName: "password-toggle"))
                .HAlign(HorizontalAlignment.Right).VAlign(VerticalAlignment.Center).Margin(0, 0, 6, 0).Grid(0, 0)), invalid: false);
        // The automation name goes on the whole grid and falls back to the placeholder.
        return field.AutomationName(Props.AutomationName ?? Props.Placeholder);
    }

    /// <summary>
    /// The handler is attached to whichever box is currently rendered, so Enter submits in both
    /// modes.
    /// </summary>
    private Element ApplySubmit(Element e)
    {
        if (Props.OnSubmit is not null) return e.OnKeyDown(OnSubmitKeyDown);
        return e;
    }

    /// <summary>
    /// OnSubmit is read from the current Props when the key is pressed, and only Enter, marked
    /// handled, triggers it.
    /// </summary>
    private void OnSubmitKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != Windows.System.VirtualKey.Enter) return;
        args.Handled = true;
        Props.OnSubmit!();
    }
}
