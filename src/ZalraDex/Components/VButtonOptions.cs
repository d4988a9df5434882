namespace ZalraDex.Components;

using Microsoft.UI.Xaml;

/// <summary>Cross-cutting options for <see cref="VButton"/>; only the variant content/label and the click
/// handler are positional. Sizing, colours and state live here as nullable-with-default;
/// non-null wins, null falls back to the variant's built-in default.</summary>
public sealed record VButtonOptions(
    string?  Icon             = null,
    string?  IconSvg          = null,
    double?  Height           = null,
    double?  Width            = null,
    double?  CornerRadius     = null,
    double?  FontSize         = null,
    bool     SemiBold         = false,
    string?  Background       = null,
    string?  HoverBackground  = null,
    string?  PressedBackground= null,
    string?  Foreground       = null,
    string?  BorderBrush        = null,
    bool     Loading            = false,
    double   Opacity            = 1.0,
    string?  AutomationName     = null,
    bool     IsEnabled          = true);
