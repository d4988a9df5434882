/*
 * Provides a fixed, process-wide lookup from PrimeIcons icon names to one-character strings whose
 * codepoints lie in the Unicode Private Use Area, where the PrimeIcons font places its glyphs.
 * Callers look up a name and render the returned string as text in that font; any other font will
 * not draw the intended icon. The map is built once by a static initializer and is exposed only
 * through a read-only interface.
 */
namespace ZalraDex.Components;

/// <summary>
/// Maps PrimeIcons names to their glyph codepoints in the PrimeIcons font.
/// </summary>
public static class PrimeIconMap
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer, so "Check" misses where "check" hits.
    /// The indexer throws KeyNotFoundException for an unknown name, so use TryGetValue when the
    /// name comes from data. An index initializer assigns through the indexer, so a repeated key
    /// here would silently overwrite the earlier entry instead of throwing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Codepoints = new Dictionary<string, string>
    {
        ["align-justify"] = "\uE949", ["angle-down"] = "\uE930", ["angle-left"] = "\uE931",
        ["angle-right"] = "\uE932", ["angle-up"] = "\uE933", ["apple"] = "\uE987",
        ["arrow-circle-up"] = "\uE921", ["arrow-down"] = "\uE919", ["arrow-left"] = "\uE91A",
        ["arrow-right"] = "\uE91B", ["arrow-right-arrow-left"] = "\uE9FC", ["arrow-up"] = "\uE91C",
        ["ban"] = "\uE935", ["bars"] = "\uE91D", ["bolt"] = "\uE9DB", ["book"] = "\uE9BA",
        ["box"] = "\uE9D9", ["briefcase"] = "\uE97D", ["building"] = "\uE9CF",
        ["building-columns"] = "\uEA1A", ["calendar"] = "\uE927", ["chart-line"] = "\uE98B",
        ["check"] = "\uE909", ["check-circle"] = "\uE90A", ["chevron-up"] = "\uE903",
        ["circle"] = "\uE9DC", ["circle-fill"] = "\uE9DD", ["circle-off"] = "\uE912",
        ["clipboard"] = "\uEA13", ["clock"] = "\uE940", ["clone"] = "\uE955",
        ["cloud"] = "\uE945", ["cloud-upload"] = "\uE944", ["code"] = "\uE9E7",
        ["cog"] = "\uE94A", ["copy"] = "\uE957", ["crown"] = "\uEA0F", ["database"] = "\uE9E3",
        ["desktop"] = "\uE993", ["download"] = "\uE956", ["ellipsis-h"] = "\uE951",
        ["ellipsis-v"] = "\uE950", ["exclamation-circle"] = "\uE989",
        ["exclamation-triangle"] = "\uE922", ["external-link"] = "\uE93C", ["eye"] = "\uE966",
        ["eye-slash"] = "\uE965", ["file"] = "\uE958", ["file-plus"] = "\uEA17",
        ["filter"] = "\uE94C", ["filter-slash"] = "\uE9B7", ["folder"] = "\uE963",
        ["folder-open"] = "\uE964", ["folder-plus"] = "\uEA05", ["globe"] = "\uE94F",
        ["history"] = "\uE9DA", ["home"] = "\uE925", ["id-card"] = "\uE9AA", ["inbox"] = "\uE961",
        ["info-circle"] = "\uE924", ["key"] = "\uE981", ["link"] = "\uE9C1",
        ["list-check"] = "\uEA24", ["lock"] = "\uE95F", ["lock-open"] = "\uE96A",
        ["map-marker"] = "\uE968", ["microsoft"] = "\uE988", ["minus"] = "\uE90F",
        ["minus-circle"] = "\uE910", ["pencil"] = "\uE942", ["play"] = "\uE9B3",
        ["plus"] = "\uE90D", ["plus-circle"] = "\uE90E", ["power-off"] = "\uE95C",
        ["qrcode"] = "\uE9CE", ["question-circle"] = "\uE959", ["refresh"] = "\uE938",
        ["replay"] = "\uE94D", ["save"] = "\uE95B", ["search"] = "\uE908",
        ["search-minus"] = "\uE990", ["send"] = "\uE9CA", ["server"] = "\uE9E4",
        ["share-alt"] = "\uE97A", ["shield"] = "\uE9B9", ["shopping-cart"] = "\uE980",
        ["sign-in"] = "\uE970", ["sign-out"] = "\uE971", ["sitemap"] = "\uE96E",
        ["sliders-h"] = "\uE992", ["sliders-v"] = "\uE991", ["spinner"] = "\uE926",
        ["star"] = "\uE937", ["sync"] = "\uE9E6", ["table"] = "\uE969", ["ticket"] = "\uE9A9",
        ["times"] = "\uE90B", ["times-circle"] = "\uE90C", ["trash"] = "\uE93D",
        ["undo"] = "\uE994", ["upload"] = "\uE934", ["user"] = "\uE939", ["user-edit"] = "\uE98A",
        ["user-minus"] = "\uE93E", ["user-plus"] = "\uE93F", ["users"] = "\uE941",
        ["wifi"] = "\uE96F", ["window-maximize"] = "\uE93B", ["window-minimize"] = "\uE93A",
        ["wrench"] = "\uE9FF",
    };
}
