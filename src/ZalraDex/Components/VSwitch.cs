/*
 * Wraps the framework ToggleSwitch as a narrow switch driven by VSwitchOptions, where the caller
 * passes the current on state and a callback that receives the new value. Element replaces the
 * switch's colours with the brand palette when on and Slate300 when off, and paints the knob white
 * in both states.
 */
using ZalraDex.Reactive;
using ZalraDex.Theming;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
namespace ZalraDex.Components;

/// <summary>
/// A null AutomationName falls back to "switch" in Element.
/// </summary>
public sealed record VSwitchOptions(
    bool IsOn,
    Action<bool> OnToggled,
    string? AutomationName = null);

/// <summary>
/// MinWidth(0) clears the control's own minimum width so that Width(40) can take effect. The
/// off-state backgrounds use Slate300 for normal, hover and pressed, so the off track does not
/// change colour under the pointer.
/// </summary>
public static class VSwitch
{
    /// <summary>真正的 ToggleSwitch（开=品牌色，关=Slate300）。</summary>
    public static Element Element(VSwitchOptions o) =>
        Factories.ToggleSwitch(Optional<bool>.Of(o.IsOn), o.OnToggled, "", "", "")
            .MinWidth(0).Width(40).VAlign(VerticalAlignment.Center)
            .Resources(r => r
                .Set("ToggleSwitchOnBackground", ThemeTokens.Brand)
                .Set("ToggleSwitchOnBackgroundPointerOver", ThemeTokens.BrandHover)
                .Set("ToggleSwitchOnBackgroundPressed", ThemeTokens.BrandPressed)
                .Set("ToggleSwitchOffBackground", ThemeTokens.Slate300)
                .Set("ToggleSwitchOffBackgroundPointerOver", ThemeTokens.Slate300)
                .Set("ToggleSwitchOffBackgroundPressed", ThemeTokens.Slate300)
                .Set("ToggleSwitchOnOuterBorderBrush", ThemeTokens.Brand)
                .Set("ToggleSwitchOffOuterBorderBrush", ThemeTokens.Slate300)
                .Set("ToggleSwitchKnobOnBackground", Col.Of("#FFFFFF"))
                .Set("ToggleSwitchKnobOffBackground", Col.Of("#FFFFFF")))
            .AutomationName(o.AutomationName ?? "switch");
}
