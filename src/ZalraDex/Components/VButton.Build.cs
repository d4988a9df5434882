/*
 * Builds every button variant through one path. A per-kind colour set is chosen, options may
 * override parts of it, and the result is written into the button's theme resources so the rest,
 * pointer-over and pressed states each get their own brush.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using ZalraDex.Theming;

namespace ZalraDex.Components;

public static partial class VButton
{
    /// <summary>The core every variant goes through: the content, the variant's colours (overridden by the
    /// options), sizing and state. A loading button shows a spinner and, like a disabled one, takes no click.</summary>
    private static Element Build(string? label, Element? content, Action onClick, VButtonKind kind, VButtonOptions? o)
    {
        o ??= new VButtonOptions();
        // 14 is the default size for both the text and the loading spinner.
        var fontSize = o.FontSize ?? 14;
        var spinner = o.Loading ? VIcon.Spinner(fontSize, SpinnerColor(kind)) : null;
        // The tuple is background, hover, pressed, foreground, border. Secondary and Social share
        // one set, and any kind not listed falls to the last arm. The zero-alpha border value
        // draws no visible border.
        var (bg, hover, pressed, fg, border) = kind switch
        {
            VButtonKind.Primary => (ThemeTokens.Brand, ThemeTokens.BrandHover, ThemeTokens.BrandPressed, "#FFFFFF", "#00FFFFFF"),
            VButtonKind.Tonal => (ThemeTokens.Sky500, ThemeTokens.BrandHover, ThemeTokens.BrandPressed, "#FFFFFF", "#00FFFFFF"),
            VButtonKind.Danger => (ThemeTokens.DangerBg, ThemeTokens.DangerHover, ThemeTokens.DangerPressed, "#FFFFFF", "#00FFFFFF"),
            VButtonKind.Secondary or VButtonKind.Social => (Col.Of("#FFFFFF"), ThemeTokens.Slate100, ThemeTokens.Slate200, ThemeTokens.Slate600, ThemeTokens.Slate300),
            VButtonKind.Ghost => ("#00FFFFFF", ThemeTokens.Slate100, ThemeTokens.Slate200, ThemeTokens.Slate600, "#00FFFFFF"),
            _ => (ThemeTokens.Sky50, ThemeTokens.Sky100, ThemeTokens.Sky100, ThemeTokens.Brand, "#00FFFFFF"),
        };
        // Foreground and border overrides replace the colour for all three states at once, while
        // backgrounds can be overridden per state in the resources below.
        fg = o.Foreground ?? fg;
        border = o.BorderBrush ?? border;
        // A null label becomes empty, and the button is disabled while Loading even when IsEnabled
        // is true.
        return ButtonWithContent(label ?? string.Empty, content, o.Icon, spinner, fontSize, onClick, o.IconSvg, kind)
            .FontSize(fontSize)
            .CornerRadius(o.CornerRadius ?? 6)
            .Opacity(o.Opacity)
            .IsEnabled(o.IsEnabled && !o.Loading)
            .ApplyIf(o.Height is not null, e => e.Height(o.Height!.Value))
            .ApplyIf(o.Width is not null, e => e.Width(o.Width!.Value))
            .ApplyIf(o.SemiBold, e => e.SemiBold())
            .ApplyIf(o.AutomationName is not null, e => e.AutomationName(o.AutomationName!))
            .Resources(r => r
                .Set("ButtonBackground", o.Background ?? bg)
                .Set("ButtonBackgroundPointerOver", o.HoverBackground ?? hover)
                .Set("ButtonBackgroundPressed", o.PressedBackground ?? pressed)
                .Set("ButtonForeground", fg)
                .Set("ButtonForegroundPointerOver", fg)
                .Set("ButtonForegroundPressed", fg)
                .Set("ButtonBorderBrush", border)
                .Set("ButtonBorderBrushPointerOver", border)
                .Set("ButtonBorderBrushPressed", border));
    }
}
