/*
 * Fixed catalogue of group icon choices, each pairing a stored value with an icon class, label,
 * emoji and background colour. Helpers turn an icon class into an SVG name or an emoji: SvgName
 * strips the wrapper, so "icon-[streamline-color--baggage-flat]" becomes
 * "streamline-color--baggage-flat", and other strings pass through unchanged.
 */
namespace ZalraDex.Models;

/// <summary>群图标选项。</summary>
public sealed record GroupIconOption(
    string Value,
    string IconClass,
    string Label,
    string Emoji,
    string BgColor)
{
    /// <summary>
    /// Not among the Options entries, so ToEmoji maps it to the fallback 🖥.
    /// </summary>
    public const string DefaultIconClass = "icon-[streamline-sharp-color--database-server-2-flat]";

    /// <summary>
    /// ToEmoji scans this array in order and returns the emoji of the first exact IconClass match.
    /// </summary>
    public static readonly GroupIconOption[] Options =
    [
        new("home", "icon-[streamline-flex-color--home-2-flat]", "家居", "🏠", "#E8E5FF"),
        new("office", "icon-[streamline-sharp-color--office-building-2-flat]", "公司", "🏢", "#E1F5FE"),
        new("game", "icon-[streamline-plump-color--controller-1-flat]", "游戏", "🎮", "#E8F5E8"),
        new("music", "icon-[streamline-flex-color--music-note-circle-flat]", "音乐", "🎵", "#FFF3E0"),
        new("travel", "icon-[streamline-color--baggage-flat]", "旅行", "🛩", "#FFF8E1"),
        new("food", "icon-[streamline-plump-color--fork-plate-flat]", "餐厅", "🍽", "#FCE4EC"),
        new("shopping", "icon-[streamline-color--shopping-cart-3-flat]", "商场", "🛒", "#F3E5F5"),
        new("study", "icon-[streamline-plump-color--book-1-flat]", "学习", "📖", "#E0F2F1"),
    ];

    /// <summary>icon-[...] class 转 SVG 名。</summary>
    public string SvgName =>
        IconClass.StartsWith("icon-[", StringComparison.Ordinal) && IconClass.EndsWith(']')
            ? IconClass[6..^1]
            : IconClass;

    public static string ToEmoji(string iconClass)
    {
        // Null, empty and unknown classes all fall back to the same 🖥 emoji; the comparison is
        // exact and case-sensitive.
        if (string.IsNullOrEmpty(iconClass))
            return "🖥";
        foreach (var o in Options)
        {
            if (o.IconClass == iconClass)
                return o.Emoji;
        }
        return "🖥";
    }
}
