/*
 * Lists the light theme's named colours and layout sizes in one static class. Each colour is an
 * expression-bodied property, so every read calls Col again instead of returning a stored string,
 * while the sizes are compile-time constants. Fills, borders and lighter shades pass their hex
 * value to Col.Of, and text colours and darker shades pass it to Col.Tt. Moving a token from one
 * group to the other means changing which of the two it calls.
 */
using System;

namespace ZalraDex.Theming;

/// <summary>
/// Shared colour and size tokens for the light theme. Colours are hex strings.
/// </summary>
public static class ThemeTokens
{
    // Brand.
    public static string Brand => Col.Of("#075985");
    public static string BrandHover => Col.Of("#0284C7");
    public static string BrandPressed => Col.Of("#0369A1");
    public static string BrandBadge => Col.Of("#93C5FD");

    // Sky scale.
    public static string Sky50 => Col.Of("#F0F9FF");
    public static string Sky100 => Col.Of("#E0F2FE");
    public static string Sky500 => Col.Of("#0EA5E9");

    // Slate (neutral greyscale).
    public static string Slate100 => Col.Of("#F1F5F9");
    public static string Slate200 => Col.Of("#E2E8F0");
    public static string Slate300 => Col.Of("#CBD5E1");
    public static string Slate400 => Col.Of("#94A3B8");
    /// <summary>
    /// Slate100 to Slate400 use Of; from Slate500 down the scale uses Tt.
    /// </summary>
    public static string Slate500 => Col.Tt("#64748B");
    public static string Slate600 => Col.Tt("#475569");
    public static string Slate700 => Col.Tt("#334155");

    // Danger.
    public static string DangerBg => Col.Of("#EF4444");
    /// <summary>
    /// Same hex as the Danger token further down, which passes it through Tt instead of Of.
    /// </summary>
    public static string DangerHover => Col.Of("#DC2626");
    public static string DangerPressed => Col.Of("#B91C1C");

    // Link.
    public static string Link => Col.Tt("#2563EB");

    // Amber (warning).
    public static string Amber50 => Col.Of("#FFFBEB");
    public static string Amber100 => Col.Of("#FEF3C7");
    public static string Amber200 => Col.Of("#FDE68A");
    public static string Amber400 => Col.Of("#FBBF24");
    /// <summary>
    /// The amber scale switches from Of to Tt at 600, as the rose scale does.
    /// </summary>
    public static string Amber600 => Col.Tt("#D97706");
    public static string Amber700 => Col.Tt("#B45309");

    // Emerald (success).
    public static string Emerald50 => Col.Of("#ECFDF5");
    public static string Emerald200 => Col.Of("#A7F3D0");
    public static string Emerald400 => Col.Of("#34D399");
    public static string Emerald500 => Col.Of("#10B981");
    /// <summary>
    /// Emerald700 is the only emerald shade routed through Tt.
    /// </summary>
    public static string Emerald700 => Col.Tt("#047857");

    // Rose.
    public static string Rose50 => Col.Of("#FFF1F2");
    public static string Rose100 => Col.Of("#FFE4E6");
    public static string Rose200 => Col.Of("#FECDD3");
    public static string Rose400 => Col.Of("#FB7185");
    public static string Rose500 => Col.Of("#F43F5E");
    public static string Rose600 => Col.Tt("#E11D48");
    public static string Rose700 => Col.Tt("#BE123C");

    // Text ladder.
    public static string TextPrimary => Col.Tt("#111827");
    /// <summary>
    /// Every step of the text ladder goes through Tt.
    /// </summary>
    public static string TextSecondary => Col.Tt("#4B5563");
    public static string TextMuted => Col.Tt("#9CA3AF");
    public static string TextFaint => Col.Tt("#A1A1AA");

    // Border.
    public static string BorderLight => Col.Of("#E4E4E7");

    // General hover fill.
    public static string HoverBackground => Col.Of("#F3F4F6");

    // Card/container surface.
    public static string Surface => Col.Of("#FFFFFF");

    // Titlebar.
    public static string TitlebarBackground => Col.Of("#EFF4F9");
    public static string TitlebarHover => Col.Of("#E9E9E9");
    public static string TitlebarPressed => Col.Of("#D9D9D9");
    public static string CloseHover => Col.Of("#C42B1C");
    public static string ClosePressed => Col.Of("#B0271A");

    // Severe/destructive text & icon.
    public static string Danger => Col.Tt("#DC2626");

    // Control height.
    public const double ControlHeight = 32;

    // Input paddings around leading/trailing glyphs.
    public const double InputLeadingPadding = 38;
    /// <summary>
    /// Leading and trailing paddings differ by 2 (38 against 40); InputGlyphMargin is a separate
    /// value and is not derived from them.
    /// </summary>
    public const double InputTrailingPadding = 40;
    public const double InputGlyphMargin = 12;

    // Radii.
    public const double RadiusSmall = 4;
    /// <summary>
    /// The radii step by 2, from 4 through 6 to 8.
    /// </summary>
    public const double RadiusMedium = 6;
    public const double RadiusLarge = 8;

    // Type scale.
    public const double FontSizeXs = 12;
    public const double FontSizeSm = 14;
    /// <summary>
    /// FontSizeBase and FontSizeSm are both 14 but are separate constants, so changing one leaves
    /// the other as it is.
    /// </summary>
    public const double FontSizeBase = 14;

}
